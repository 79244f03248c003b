/*
 * A static logging front end. Init creates the log folder, registers a text trace listener on the
 * log file under the name IncidentLog, stores the verbose switch and starts Logging.IncidentLog.
 * After that, the Log methods forward each message with the caller's member name, which the
 * compiler fills in. Dispose stops that log and removes every listener registered under the name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace ETWTraceProcessor
{
    public class Logger
    {
        private static string _logFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Obrotro",
            "Logs",
            "AOTListenerService");

        private static string _logFilePath;
        /// <summary>
        /// False until Init sets it, so LogVerbose drops messages before Init runs and after
        /// Init(false).
        /// </summary>
        private static bool _isVerboseLoggingEnabled = false;

        private const string TraceListenerName = "IncidentLog";

        private const string LogFileName = "AOTListenerService.log";

        public static void Init(bool isVerboseLoggingEnabled = false)
        {
            if (!Directory.Exists(_logFolderPath))
            {
                Directory.CreateDirectory(_logFolderPath);
            }

            Trace.Listeners.Add(new TextWriterTraceListener(GetLogFilePath(), TraceListenerName));

            _isVerboseLoggingEnabled = isVerboseLoggingEnabled;
            Logging.IncidentLog.Start();
        }

        public static void LogInfo(string message, [CallerMemberName] string methodName = "")
        {
            Logging.IncidentLog.AddInfo(methodName, message);
        }

        public static void LogError(string message, [CallerMemberName] string methodName = "")
        {
            Logging.IncidentLog.AddError(methodName, message);
        }

        public static void LogWarning(string message, [CallerMemberName] string methodName = "")
        {
            Logging.IncidentLog.AddWarning(methodName, message);
        }

        public static void LogVerbose(string message, [CallerMemberName] string methodName = "")
        {
            if (!_isVerboseLoggingEnabled)
            {
                return;
            }
            Logging.IncidentLog.AddVerbose(methodName, message);
        }

        public static void Dispose()
        {
            Logging.IncidentLog.Stop();
            // The name indexer returns the first matching listener, or null when none is left. The
            // loop therefore repeats until all listeners with that name are gone, which covers
            // repeated Init calls.
            while (Trace.Listeners[TraceListenerName] is TraceListener listener)
            {
                Trace.Listeners.Remove(listener);
                listener.Close();
            }
        }

        private static string GetLogFilePath()
        {
            // The path is built and the size checked only on the first call; later calls return
            // the cached path, so rotation happens at most once per process.
            if (string.IsNullOrEmpty(_logFilePath))
            {
                _logFilePath = Path.Combine(_logFolderPath, LogFileName);

                var fileInfo = new FileInfo(_logFilePath);
                // If the file size exceeds 5MB (5 * 1024 * 1024 bytes), rename and create a new file
                if (File.Exists(_logFilePath) && fileInfo.Length > 5 * 1024 * 1024)
                {
                    // Delete existing old files
                    var oldFiles = Directory.GetFiles(_logFolderPath, "*.old");
                    // Every *.old file in the folder is deleted first, so only the log just
                    // renamed (AOTListenerService.log becoming AOTListenerService.log.old) remains
                    // as a backup.
                    foreach (var file in oldFiles)
                    {
                        File.Delete(file);
                    }

                    File.Move(_logFilePath, $"{_logFilePath}.old");
                }
            }

            return _logFilePath;
        }
    }
}
