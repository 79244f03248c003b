/*
 * One decoded trace event as the parser fills it. It holds header values (process, thread, CPU,
 * time) and the module, class, level, message and source location read from the payload.
 */
namespace ETWTraceProcessor.Models
{
    public class DecodedEvent
    {
        public int ProcessID { get; set; }
        public int ThreadID { get; set; }
        /// <summary>
        /// Held as formatted text, not as a DateTime.
        /// </summary>
        public string Time { get; set; }
        public int CPU { get; set; }
        public string ProcessName { get; set; }
        public int SessionID { get; set; }
        public string ModName { get; set; }
        public string TraceClass { get; set; }
        public int TraceLevel { get; set; }
        public string Message { get; set; }
        public string FunctionName { get; set; }
        public string SourceFile { get; set; }
        public int LineNumber { get; set; }
        public string Comment { get; set; }
    }
}
