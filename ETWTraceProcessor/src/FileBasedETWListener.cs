/*
 * Replays a list of ETL files through the shared ETW event pipeline and reports progress for each
 * one. StartListeningAsync handles the paths in list order: it checks each file, logs a summary
 * read from its header, then has ProcessEventsAsync read it twice. The first pass only counts
 * records into _totalEvents. The second routes each record through EventCallback, which raises
 * ProgressUpdated with _eventsProcessed measured against that total, so both counters are reset
 * before each file. Cleanup runs after every file, whether it finished, failed or was cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ETWTraceProcessor.Models;

namespace ETWTraceProcessor
{
    public class FileBasedETWListener : ETWListener, IDisposable
    {
        /// <summary>
        /// Record count from the counting pass over the current file, used as the divisor for
        /// progress percentages.
        /// </summary>
        private long _totalEvents;
        private List<string> _etlFiles;

        public event EventHandler<FileParsingProgressEventArgs> ProgressUpdated;

        public FileBasedETWListener(EventHandler<EtwEventArgs> onEtwEventReceived, List<string> etlFiles)
            : base(onEtwEventReceived)
        {
            // A null list fails here, at construction; an empty list passes here and is rejected
            // only when StartListeningAsync runs.
            _etlFiles = etlFiles ?? throw new ArgumentNullException(nameof(etlFiles));
        }

        public override async Task StartListeningAsync(CancellationToken cancellationToken = default)
        {
            if (_etlFiles == null || _etlFiles.Count == 0)
            {
                throw new ArgumentException("ETL file paths cannot be null or empty", nameof(_etlFiles));
            }

            // Each path is checked just before it is processed. With files A and B where B is
            // missing, A is fully parsed and cleaned up before the FileNotFoundException for B.
            foreach (var etlFilePath in _etlFiles)
            {
                if (string.IsNullOrEmpty(etlFilePath))
                {
                    throw new ArgumentException("ETL file path cannot be null or empty", "etlFile");
                }

                if (!File.Exists(etlFilePath))
                {
                    throw new FileNotFoundException($"ETL file not found: {etlFilePath}");
                }

                // Failures while reading the header don't throw out of GetEtlFileSummary; they are
                // captured in the summary's ErrorMessage and parsing goes on.
                Logger.LogInfo(GetEtlFileSummary(etlFilePath).ToString());

                Logger.LogInfo($"Starting ETL file parsing: {etlFilePath}");
                // Converts bytes to megabytes, e.g. 5,242,880 bytes / 1,048,576 = 5.00 MB.
                Logger.LogInfo($"File size: {new FileInfo(etlFilePath).Length / (1024.0 * 1024.0):F2} MB");

                try
                {
                    await ProcessEventsAsync(etlFilePath, cancellationToken);

                    Logger.LogInfo($"\nETL parsing completed. Total events processed: {_eventsProcessed:N0}");
                }
                catch (OperationCanceledException)
                {
                    Logger.LogError("\nETL parsing was cancelled by user.");
                    // Rethrowing stops the remaining files in the list from being processed; the
                    // finally block still runs Cleanup first.
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error parsing ETL file: {ex.Message}");
                    throw;
                }
                finally
                {
                    Cleanup();
                }
            }
        }

        /// <summary>
        /// Opens the trace only to read the log file header, which OpenTrace fills into logfile
        /// through the ref parameter; no events are handled. Path errors throw, but every later
        /// failure is caught and returned in ErrorMessage alongside the path and size already set.
        /// </summary>
        private EtlFileSummary GetEtlFileSummary(string etlFilePath)
        {
            if (string.IsNullOrEmpty(etlFilePath))
            {
                throw new ArgumentException("ETL file path cannot be null or empty", nameof(etlFilePath));
            }

            if (!File.Exists(etlFilePath))
            {
                throw new FileNotFoundException($"ETL file not found: {etlFilePath}");
            }

            var summary = new EtlFileSummary
            {
                FilePath = etlFilePath,
                FileSize = new FileInfo(etlFilePath).Length
            };

            try
            {
                var logfile = new EtwNativeMethods.EVENT_TRACE_LOGFILE
                {
                    LogFileName = etlFilePath,
                    ProcessTraceMode = 0,
                    EventCallback = (IntPtr pEvent) =>
                    {
                        // We don't need to process events for summary - just file info
                    }
                };

                ulong handle = EtwNativeMethods.OpenTrace(ref logfile);

                if (handle == ulong.MaxValue) // INVALID_PROCESSTRACE_HANDLE
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "Failed to open ETL file for summary");
                }

                try
                {
                    // Extract file information from log file header
                    summary.StartTime = DateTime.FromFileTime(logfile.LogfileHeader.StartTime);
                    summary.EndTime = DateTime.FromFileTime(logfile.LogfileHeader.EndTime);
                    // Both times are FILETIME values converted to local time, so e.g. a start of
                    // 10:00:00 and an end of 10:05:30 give a Duration of 00:05:30.
                    summary.Duration = summary.EndTime - summary.StartTime;
                    summary.BufferSize = logfile.LogfileHeader.BufferSize;
                    summary.NumberOfBuffers = logfile.LogfileHeader.BuffersWritten;
                    summary.EventsLost = logfile.LogfileHeader.EventsLost;
                    summary.PointerSize = logfile.LogfileHeader.PointerSize;
                    summary.ProcessorCount = logfile.LogfileHeader.NumberOfProcessors;
                    summary.IsKernelTrace = logfile.IsKernelTrace != 0;
                }
                finally
                {
                    EtwNativeMethods.CloseTrace(handle);
                }
            }
            catch (Exception ex)
            {
                summary.ErrorMessage = $"Failed to read ETL file summary: {ex.Message}";
            }

            return summary;
        }

        private async Task ProcessEventsAsync(string etlFilePath, CancellationToken cancellationToken)
        {
            try
            {
                // A first pass counts the file's events, so that progress has a total to divide by
                _totalEvents = 0;
                _eventsProcessed = 0;
                // The counting pass only increments _totalEvents and omits the raw-timestamp flag
                // the main pass uses. Both passes take the same token, so cancellation can stop
                // either one.
                await ProcessTracesAsync(new EtwNativeMethods.EVENT_TRACE_LOGFILE
                {
                    LogFileName = etlFilePath,
                    ProcessTraceMode = EtwConstants.PROCESS_TRACE_MODE_EVENT_RECORD,
                    EventCallback = (IntPtr pEvent) => _totalEvents++
                }, cancellationToken);

                // Setup logfile structure for ETL file
                var logfile = new EtwNativeMethods.EVENT_TRACE_LOGFILE
                {
                    LogFileName = etlFilePath,
                    ProcessTraceMode = EtwConstants.PROCESS_TRACE_MODE_EVENT_RECORD |
                                       EtwConstants.PROCESS_TRACE_MODE_RAW_TIMESTAMP,
                    EventCallback = this.EventCallback,
                    Context = IntPtr.Zero
                };

                await ProcessTracesAsync(logfile, cancellationToken);
            }
            catch (Exception ex)
            {
                // Failures during cancellation are rethrown without this log line;
                // StartListeningAsync reports them as a cancellation instead.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Logger.LogError($"Error in event processing: {ex.Message}");
                }
                throw;
            }
        }

        protected override void EventCallback(IntPtr pEventRecord)
        {
            // Base handling comes first and progress is reported after it, once for every record
            // in the main pass.
            base.EventCallback(pEventRecord);
            ReportProgress();
        }

        private void ReportProgress()
        {
            try
            {
                // Computed in double and capped at 100, e.g. 2,500 of 10,000 gives 25.0, which is
                // reported as 25.
                var progressPercent = Math.Min(100.0, (_eventsProcessed / (double)_totalEvents) * 100);

                ProgressUpdated?.Invoke(this, new FileParsingProgressEventArgs(
                    (int)progressPercent,
                    _eventsProcessed));

                // Logs only when the running count is an exact multiple, e.g. at 10,000 and 20,000
                // but not at 10,001.
                if (_eventsProcessed % 10000 == 0) // Log every 10k events
                {
                    Logger.LogInfo($"Processed {_eventsProcessed:N0} events ({progressPercent:F1}%)...");
                }
            }
            catch (Exception ex)
            {
                // Errors, including any thrown by a ProgressUpdated handler, are logged and not
                // rethrown, so they never leave EventCallback.
                Logger.LogError($"Error reporting progress: {ex.Message}");
            }
        }
    }
}
