/*
 * Static helpers for looking up a process name, parsing GUID text and mapping numeric trace class
 * codes to names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ETWTraceProcessor
{
    public class Utility
    {
        /// <summary>
        /// Returns null instead of throwing when Process.GetProcessById throws ArgumentException or
        /// InvalidOperationException, e.g. for an id with no running process.
        /// </summary>
        public static string GetProcessName(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    return process.ProcessName;
                }
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public static Guid ParseGuid(string guid)
        {
            // Commas become hyphens, so "11111111,2222,3333,4444,555555555555" parses as the usual
            // hyphenated form.
            guid = guid.Replace(',', '-');
            return new Guid(guid);
        }

        private static readonly Dictionary<string, string> AOTTraceClassNames = new Dictionary<string, string>
        {
            {"0", "ALWAYS"},
            {"1", "CRITICAL"},
            {"2", "ERROR"},
            {"3", "WARN"},
            {"4", "INFO"},
            {"5", "VERBOSE"},
        };


        public static string GetAOTTraceClassName(string className)
        {
            if (AOTTraceClassNames.ContainsKey(className))
            {
                return AOTTraceClassNames[className];
            }
            // Codes outside "0" to "5" come back unchanged, e.g. "7" returns "7".
            return className;
        }
    }
}
