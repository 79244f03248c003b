/*
 * Flag and status values passed to the advapi32 trace calls in EtwNativeMethods, or compared with
 * their results.
 */
namespace ETWTraceProcessor
{
    public static class EtwConstants
    {
        public const uint PROCESS_TRACE_MODE_REAL_TIME = 0x00000100;
        public const uint PROCESS_TRACE_MODE_RAW_TIMESTAMP = 0x00001000;
        public const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;

        public const uint EVENT_TRACE_CONTROL_STOP = 1;

        public const uint ERROR_SUCCESS = 0;
    }
}
