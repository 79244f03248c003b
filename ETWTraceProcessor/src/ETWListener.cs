/*
 * Base for listeners that open an ETW trace, block in ProcessTrace on a long-running task, and
 * pass each record through the parser to one handler. A derived class supplies the
 * EVENT_TRACE_LOGFILE to ProcessTracesAsync. The open handle is kept in a field so that
 * cancellation, the finally block, Cleanup and Dispose can all close it. The atomic exchange in
 * CloseTrace lets only one of them reach the native CloseTrace.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ETWTraceProcessor.Models;
using ETWTraceProcessor.Parser;

namespace ETWTraceProcessor
{
    public abstract class ETWListener : IDisposable
    {
        private readonly EventHandler<EtwEventArgs> _onEtwEventReceived;
        private ulong _traceHandle;
        /// <summary>
        /// Incremented with Interlocked because callbacks run on the ProcessTrace thread; visible
        /// to derived classes.
        /// </summary>
        protected long _eventsProcessed;

        protected ETWListener(EventHandler<EtwEventArgs> onEtwEventReceived)
        {
            _onEtwEventReceived = onEtwEventReceived;
        }

        public abstract Task StartListeningAsync(CancellationToken cancellationToken = default);

        protected async Task ProcessTracesAsync(EtwNativeMethods.EVENT_TRACE_LOGFILE logfile, CancellationToken token)
        {
            ulong handle = EtwNativeMethods.OpenTrace(ref logfile);
            if (handle == ulong.MaxValue) // INVALID_PROCESSTRACE_HANDLE
            {
                // Read straight after the call, because OpenTrace is declared with SetLastError
                // and a later interop call could overwrite the value.
                int error = Marshal.GetLastWin32Error();
                throw new Win32Exception(error, $"Failed to open trace. Error: {error}");
            }

            // Stored before ProcessTrace starts, so the cancellation registration below has a
            // handle to close.
            _traceHandle = handle;
            try
            {
                uint result;
                // ProcessTrace blocks until the trace ends; closing the handle makes it return
                using (token.Register(CloseTrace))
                {
                    // LongRunning gives the blocking native call its own thread instead of a pool
                    // thread. CancellationToken.None means the call always runs once the trace is
                    // open.
                    result = await Task.Factory.StartNew(
                        () => EtwNativeMethods.ProcessTrace(new[] { handle }, 1, IntPtr.Zero, IntPtr.Zero),
                        CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }

                // Keeps the callback delegate reachable until ProcessTrace has returned, so native
                // code never calls into a collected delegate.
                GC.KeepAlive(logfile.EventCallback);
                // Checked before the result, so a trace closed by cancellation surfaces as
                // OperationCanceledException and not as a Win32Exception for the status returned
                // after the close.
                token.ThrowIfCancellationRequested();
                if (result != EtwConstants.ERROR_SUCCESS)
                {
                    throw new Win32Exception((int)result, $"ProcessTrace failed. Error: {result}");
                }
            }
            finally
            {
                // Runs on success, failure and cancellation. A repeated close does nothing,
                // because CloseTrace zeroes the field first.
                CloseTrace();
            }
        }

        protected virtual unsafe void EventCallback(IntPtr pEventRecord)
        {
            try
            {
                Interlocked.Increment(ref _eventsProcessed);
                var decodedEvent = CDFDotNetParser.ParseCdfNetEvent((EtwNativeMethods.EVENT_RECORD*)pEventRecord);
                _onEtwEventReceived?.Invoke(this, new EtwEventArgs(decodedEvent));
            }
            catch (Exception ex)
            {
                // An exception must not cross back into the native caller
                Logger.LogError($"Error handling event: {ex.Message}");
            }
        }

        public virtual void Cleanup()
        {
            CloseTrace();
        }

        public void Dispose()
        {
            Cleanup();
        }

        private void CloseTrace()
        {
            // Swapping in 0 atomically means that when the token callback, the finally block and
            // Dispose race, only one of them gets the nonzero handle.
            ulong handle = Interlocked.Exchange(ref _traceHandle, 0);
            if (handle != 0)
            {
                EtwNativeMethods.CloseTrace(handle);
            }
        }
    }
}
