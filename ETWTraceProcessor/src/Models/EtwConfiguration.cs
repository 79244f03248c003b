/*
 * Session buffer settings with their defaults, and the providers to enable in the session.
 */
using System;
using System.Collections.Generic;

namespace ETWTraceProcessor.Models
{
    public class EtwConfiguration
    {
        public uint BufferSizeKB { get; set; } = 64;
        public uint MinBuffers { get; set; } = 4;
        public uint MaxBuffers { get; set; } = 16;
        public uint FlushTimerSeconds { get; set; } = 1;
        /// <summary>
        /// Starts empty rather than null, so callers can Add without creating the list.
        /// </summary>
        public List<EtwProvider> Providers { get; set; } = new List<EtwProvider>();
    }

    public class EtwProvider
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public uint Keywords { get; set; }
        public uint Level { get; set; }
        public bool Enabled { get; set; }
    }
}
