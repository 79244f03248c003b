/*
 * Progress payload: the percent done and the running count of processed events, both fixed at
 * construction.
 */
using System;

namespace ETWTraceProcessor.Models
{
    public class FileParsingProgressEventArgs : EventArgs
    {
        public FileParsingProgressEventArgs(int percent, long eventsProcessed)
        {
            Percent = percent;
            EventsProcessed = eventsProcessed;
        }

        public int Percent { get; }
        public long EventsProcessed { get; }
    }
}
