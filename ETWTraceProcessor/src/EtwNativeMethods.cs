/*
 * Maps the trace structures with explicit offsets and fixed sizes, so fields the code never names
 * still take up their bytes. It also declares the session calls (StartTrace, EnableTrace,
 * ControlTrace) and the consuming calls (OpenTrace, ProcessTrace, CloseTrace). Handles travel as
 * ulong. Every call except OpenTrace returns its Win32 status as a uint. OpenTrace instead signals
 * failure with an all-ones handle and leaves the code in the last error.
 */
using System;
using System.Runtime.InteropServices;

namespace ETWTraceProcessor
{
    /// <summary>
    /// Declarations of Windows' ETW API (advapi32.dll) in its 64-bit layout; only the fields the project reads or sets are named.
    /// </summary>
    public static class EtwNativeMethods
    {
        private const string Advapi32 = "advapi32.dll";

        /// <summary>
        /// Native code calls this with a pointer to an EVENT_RECORD. The delegate is a managed
        /// object, so the caller must keep it alive while the trace is processed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void EventRecordCallback(IntPtr pEventRecord);

        /// <summary>
        /// The size of 4 keeps the record's later offsets right, even though only the processor
        /// byte is read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        public struct ETW_BUFFER_CONTEXT
        {
            [FieldOffset(0)] public byte ProcessorNumber;
        }

        [StructLayout(LayoutKind.Explicit, Size = 80)]
        public struct EVENT_HEADER
        {
            [FieldOffset(8)] public int ThreadId;
            [FieldOffset(12)] public int ProcessId;
            [FieldOffset(16)] public long TimeStamp;
        }

        [StructLayout(LayoutKind.Explicit, Size = 112)]
        public struct EVENT_RECORD
        {
            [FieldOffset(0)] public EVENT_HEADER EventHeader;
            [FieldOffset(80)] public ETW_BUFFER_CONTEXT BufferContext;
            /// <summary>
            /// Length in bytes of the payload at UserData.
            /// </summary>
            [FieldOffset(86)] public ushort UserDataLength;
            [FieldOffset(96)] public IntPtr UserData;
        }

        [StructLayout(LayoutKind.Explicit, Size = 280)]
        public struct TRACE_LOGFILE_HEADER
        {
            [FieldOffset(0)] public uint BufferSize;
            [FieldOffset(12)] public uint NumberOfProcessors;
            [FieldOffset(16)] public long EndTime;
            [FieldOffset(36)] public uint BuffersWritten;
            [FieldOffset(44)] public uint PointerSize;
            [FieldOffset(48)] public uint EventsLost;
            [FieldOffset(264)] public long StartTime;
            [FieldOffset(276)] public uint BuffersLost;
        }

        /// <summary>
        /// CharSet.Unicode with LPWStr marshals both names as UTF-16 pointers. The 8-byte step
        /// between them matches 64-bit pointers only, so this layout holds only in a 64-bit
        /// process.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 448, CharSet = CharSet.Unicode)]
        public struct EVENT_TRACE_LOGFILE
        {
            [FieldOffset(0)] [MarshalAs(UnmanagedType.LPWStr)] public string LogFileName;
            [FieldOffset(8)] [MarshalAs(UnmanagedType.LPWStr)] public string LoggerName;
            [FieldOffset(28)] public uint ProcessTraceMode;
            [FieldOffset(120)] public TRACE_LOGFILE_HEADER LogfileHeader;
            /// <summary>
            /// A delegate field is marshaled as a native function pointer that OpenTrace keeps,
            /// which is why ETWListener holds the delegate alive.
            /// </summary>
            [FieldOffset(424)] public EventRecordCallback EventCallback;
            [FieldOffset(432)] public uint IsKernelTrace;
            [FieldOffset(440)] public IntPtr Context;
        }

        [DllImport(Advapi32, EntryPoint = "OpenTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ulong OpenTrace(ref EVENT_TRACE_LOGFILE logfile);

        /// <summary>
        /// Takes an array of handleCount handles; zero start and end times mean the whole trace. It
        /// blocks until the trace ends or its handle is closed.
        /// </summary>
        [DllImport(Advapi32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint ProcessTrace(ulong[] handleArray, uint handleCount, IntPtr startTime, IntPtr endTime);

        [DllImport(Advapi32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint CloseTrace(ulong traceHandle);

        [DllImport(Advapi32, EntryPoint = "StartTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint StartTrace(out ulong sessionHandle, string sessionName, IntPtr properties);

        [DllImport(Advapi32, EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint ControlTrace(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);

        [DllImport(Advapi32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint EnableTrace(uint enable, uint enableFlag, uint enableLevel, ref Guid providerGuid, ulong sessionHandle);
    }
}
