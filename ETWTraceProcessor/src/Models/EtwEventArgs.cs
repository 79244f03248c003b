/*
 * Carries one decoded event to listener handlers; it cannot be changed after construction.
 */
using System;

namespace ETWTraceProcessor.Models
{
    public class EtwEventArgs : EventArgs
    {
        public EtwEventArgs(DecodedEvent decodedEvent)
        {
            Event = decodedEvent;
        }

        public DecodedEvent Event { get; }
    }
}
