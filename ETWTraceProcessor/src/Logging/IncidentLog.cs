/*
 * Formats each entry as local time to the millisecond, level, method and message, and writes it
 * with Trace.WriteLine, so it reaches whatever listeners Trace has. Start turns on AutoFlush so
 * each line is flushed as it is written, and Stop flushes once more. Calls made before Start are
 * still written, but without the automatic flush.
 */
using System;
using System.Diagnostics;

namespace Logging
{
    /// <summary>
    /// Writes one line an entry (time, level, method, message) to the trace listeners, flushed at once.
    /// </summary>
    public static class IncidentLog
    {
        public static void Start()
        {
            Trace.AutoFlush = true;
        }

        public static void Stop()
        {
            Trace.Flush();
        }

        public static void AddInfo(string method, string message) => Add("INFO", method, message);

        public static void AddError(string method, string message) => Add("ERROR", method, message);

        public static void AddWarning(string method, string message) => Add("WARNING", method, message);

        public static void AddVerbose(string method, string message) => Add("VERBOSE", method, message);

        private static void Add(string level, string method, string message)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {method}: {message}");
        }
    }
}
