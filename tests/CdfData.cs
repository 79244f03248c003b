/*
 * Builds test inputs for the listener and parser tests. It produces CDF.NET payload bytes,
 * one-line text events that carry them, and temporary trace files holding such lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>
    /// CDF.NET events as CDFDotNetParser reads them, and trace files in the ETW stand-in's text form.
    /// </summary>
    internal static class CdfData
    {
        public const string Header = "header 134416368000000000 134416368600000000 65536 12 0 8 4";
        public static readonly long TimeStamp = new DateTime(2026, 12, 13, 12, 0, 0).ToFileTime();

        /// <summary>
        /// The layout is a 2-byte session value of 1, the UTF-16 module name with its terminator, a
        /// 4-byte trace class, and a 4-byte level of 4. Then come the UTF-16 message, a terminator
        /// and the metadata. The tests read these back as SessionID 1, ModName store.dll and
        /// TraceLevel 4.
        /// </summary>
        public static byte[] UserData(string message, string metadata = "", int traceClass = 2)
        {
            var data = new List<byte>(BitConverter.GetBytes((short)1));
            data.AddRange(Encoding.Unicode.GetBytes("store.dll\0"));
            data.AddRange(BitConverter.GetBytes(traceClass));
            data.AddRange(BitConverter.GetBytes(4));
            data.AddRange(Encoding.Unicode.GetBytes(message + "\0" + metadata));
            return data.ToArray();
        }

        public static string EventLine(Guid provider, int level, string message, string metadata = "") =>
            $"event {provider} {level} {Environment.ProcessId} 7 {TimeStamp} 2 {Convert.ToHexString(UserData(message, metadata))}";

        public static string TraceFile(params string[] lines)
        {
            // A fresh GUID name keeps each file unique; the files are not deleted afterwards.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".etl");
            File.WriteAllLines(path, lines);
            return path;
        }
    }
}
