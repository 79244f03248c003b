/*
 * Allocates one zeroed block: a 120-byte EVENT_TRACE_PROPERTIES header followed by room for a
 * 1024-character session name. SetParameters fills the header by treating the block as an array of
 * 32-bit words. The memory lives until Dispose frees it and sets PropBuffer to zero.
 */
using System;
using System.Runtime.InteropServices;

namespace ETWTraceProcessor
{
    /// <summary>
    /// Owns an unmanaged EVENT_TRACE_PROPERTIES buffer, with room after it for the session name.
    /// </summary>
    public unsafe class EventTracePropertiesWrapper : IDisposable
    {
        private const int PropertiesSize = 120;
        private const int MaxSessionNameChars = 1024;
        /// <summary>
        /// 120 + 1024 * 2 = 2168 bytes, because names are UTF-16.
        /// </summary>
        private const int BufferSize = PropertiesSize + MaxSessionNameChars * 2;
        private const uint WNODE_FLAG_TRACED_GUID = 0x00020000;
        private const uint SystemTimeClock = 2;

        public IntPtr PropBuffer { get; private set; } = (IntPtr)NativeMemory.AllocZeroed(BufferSize);

        public void SetParameters(uint logFileMode, uint maximumFileSize, uint bufferSize, uint minimumBuffers,
            uint maximumBuffers, uint flushTimer)
        {
            // Index n addresses byte offset 4n, so p[29] is byte 116. Fields not written here stay
            // zero from the allocation.
            var p = (uint*)PropBuffer;
            p[0] = BufferSize;              // Wnode.BufferSize
            p[10] = SystemTimeClock;        // Wnode.ClientContext
            p[11] = WNODE_FLAG_TRACED_GUID; // Wnode.Flags
            p[12] = bufferSize;
            p[13] = minimumBuffers;
            p[14] = maximumBuffers;
            p[15] = maximumFileSize;
            p[16] = logFileMode;
            p[17] = flushTimer;
            p[29] = PropertiesSize;         // LoggerNameOffset
        }

        public void Dispose()
        {
            NativeMemory.Free((void*)PropBuffer);
            PropBuffer = IntPtr.Zero;
        }
    }
}
