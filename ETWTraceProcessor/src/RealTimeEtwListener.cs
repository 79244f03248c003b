/*
 * Runs a named real-time ETW session and feeds its events through the shared pipeline.
 * StartListeningAsync calls the steps in a fixed order: stop any leftover session with the same
 * name, start a new one from the configured buffer settings, enable each enabled provider on the
 * new handle, then consume events in real-time mode. Cleanup always runs afterwards and stops the
 * session both by name and by handle. The cancellation token is kept in a field so the per-event
 * callback can drop events once cancellation is requested.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ETWTraceProcessor.Models;

namespace ETWTraceProcessor
{
    public class RealTimeEtwListener : ETWListener, IDisposable
    {
        private const string SESSION_NAME = "AOTRealTimeSession";
        /// <summary>
        /// Set by StartTrace and reset to 0 by Cleanup; 0 means there is no session to stop by
        /// handle.
        /// </summary>
        private ulong _sessionHandle;
        private EventTracePropertiesWrapper _traceProperties;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Counts every record delivered, including those dropped after cancellation; it is updated
        /// with Interlocked.
        /// </summary>
        private long _eventsReceived;
        private EtwConfiguration _configuration;

        public RealTimeEtwListener(EventHandler<EtwEventArgs> onEtwEventReceived, EtwConfiguration configuration = null)
            : base(onEtwEventReceived)
        {
            // A null configuration falls back to a default EtwConfiguration.
            _configuration = configuration ?? new EtwConfiguration();
        }

        public override async Task StartListeningAsync(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            try
            {
                // Stop any existing session first
                await StopExistingSessionAsync();

                // Start the trace session
                StartEtwSession();

                // Enable providers
                EnableProviders();

                // Process events
                await ProcessEventsAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error starting ETW listener: {ex.Message}");
                // A failure at any step is logged and rethrown, and the finally block still runs
                // Cleanup, so a session started before the failing step gets stopped.
                throw;
            }
            finally
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Stops a session by name, passing 0 as the handle, so a new session with the same name
        /// can start. A non-success result is ignored without logging, and exceptions are logged
        /// rather than thrown.
        /// </summary>
        private async Task StopExistingSessionAsync()
        {
            try
            {
                // Try to stop existing session
                using var tempProperties = new EventTracePropertiesWrapper();
                tempProperties.SetParameters(
                    256,
                    50,
                    16,
                    12,
                    32,
                    1);

                uint result = EtwNativeMethods.ControlTrace(0, SESSION_NAME, tempProperties.PropBuffer, EtwConstants.EVENT_TRACE_CONTROL_STOP);
                if (result == EtwConstants.ERROR_SUCCESS)
                {
                    Logger.LogInfo("Stopped existing ETW session.");
                    // The 500 ms wait applies only after a successful stop.
                    await Task.Delay(500); // Give it time to stop
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Warning: Could not stop existing session: {ex.Message}");
            }
        }

        private void StartEtwSession()
        {
            _traceProperties = new EventTracePropertiesWrapper();
            _traceProperties.SetParameters(
                256,
                0,
                _configuration.BufferSizeKB,
                _configuration.MinBuffers,
                _configuration.MaxBuffers,
                _configuration.FlushTimerSeconds);

            // A nonzero result becomes a Win32Exception that carries that code.
            uint result = EtwNativeMethods.StartTrace(out _sessionHandle, SESSION_NAME, _traceProperties.PropBuffer);
            if (result != EtwConstants.ERROR_SUCCESS)
            {
                throw new Win32Exception((int)result, $"Failed to start ETW session. Error: {result}");
            }

            Logger.LogInfo($"ETW session '{SESSION_NAME}' started successfully. Handle: {_sessionHandle}");
        }

        private void EnableProviders()
        {
            // The logged count includes disabled providers, which the loop below skips.
            Logger.LogInfo($"Enabling {_configuration.Providers.Count} ETW providers...");

            foreach (var provider in _configuration.Providers.Where(p => p.Enabled))
            {
                try
                {
                    Guid guid = provider.Guid;
                    // The first argument, 1, turns the provider on. provider.Guid is copied into a
                    // local because EnableTrace takes it by ref.
                    uint result = EtwNativeMethods.EnableTrace(
                        1,
                        provider.Keywords,
                        provider.Level,
                        ref guid,
                        _sessionHandle);

                    if (result == EtwConstants.ERROR_SUCCESS)
                    {
                        Logger.LogInfo($"Provider '{provider.Name}' enabled successfully.");
                    }
                    else
                    {
                        // A failed provider is logged and skipped, and the remaining providers are
                        // still enabled.
                        Logger.LogInfo($"Failed to enable provider '{provider.Name}'. Error: {result}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Exception enabling provider '{provider.Name}': {ex.Message}");
                }
            }
        }

        private async Task ProcessEventsAsync()
        {
            try
            {
                var logfile = new EtwNativeMethods.EVENT_TRACE_LOGFILE
                {
                    LoggerName = SESSION_NAME,
                    ProcessTraceMode = EtwConstants.PROCESS_TRACE_MODE_EVENT_RECORD |
                                                  EtwConstants.PROCESS_TRACE_MODE_RAW_TIMESTAMP |
                                                  EtwConstants.PROCESS_TRACE_MODE_REAL_TIME,
                    EventCallback = this.EventCallback,
                    Context = IntPtr.Zero
                };

                await ProcessTracesAsync(logfile, _cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in event processing: {ex.Message}");
                throw;
            }
        }

        protected override void EventCallback(IntPtr pEventRecord)
        {
            try
            {
                Interlocked.Increment(ref _eventsReceived);
                // Once cancellation is requested, records are still counted but are no longer
                // passed to the base handler.
                if (_cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                base.EventCallback(pEventRecord);
            }
            catch (Exception ex)
            {
                // Exceptions are logged here so they do not propagate out of the callback.
                Logger.LogError($"Error in event callback: {ex.Message}");
            }
        }

        public override void Cleanup()
        {
            try
            {
                base.Cleanup();

                // Blocks until the stop by name finishes, including its 500 ms wait when a session
                // was actually stopped.
                StopExistingSessionAsync().Wait();

                // Stop the ETW session
                if (_sessionHandle != 0)
                {
                    if (_traceProperties != null)
                    {
                        EtwNativeMethods.ControlTrace(_sessionHandle, SESSION_NAME,
                            _traceProperties.PropBuffer, EtwConstants.EVENT_TRACE_CONTROL_STOP);
                    }

                    // Resetting the handle makes a second Cleanup skip this stop.
                    _sessionHandle = 0;
                }

                // Dispose of the properties wrapper
                _traceProperties?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error during cleanup: {ex.Message}");
            }
        }
    }
}
