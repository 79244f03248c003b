/*
 * Header facts about one .etl file, or the error met while reading it.
 */
using System;

namespace ETWTraceProcessor.Models
{
    public class EtlFileSummary
    {
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get; set; }
        public uint BufferSize { get; set; }
        public uint NumberOfBuffers { get; set; }
        public uint EventsLost { get; set; }
        public uint PointerSize { get; set; }
        public uint ProcessorCount { get; set; }
        public bool IsKernelTrace { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// A non-empty ErrorMessage replaces the whole summary with the path and the error.
        /// Otherwise the times use the round-trip O format and the size gets thousands separators.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                return $"{FilePath}: {ErrorMessage}";
            }

            return $"ETL file summary: {FilePath}, {FileSize:N0} bytes, start {StartTime:O}, end {EndTime:O}, " +
                   $"duration {Duration}, buffer size {BufferSize}, buffers {NumberOfBuffers}, events lost {EventsLost}, " +
                   $"pointer size {PointerSize}, processors {ProcessorCount}, kernel trace {IsKernelTrace}";
        }
    }
}
