using System;

namespace BTEBlock {
    /// <summary>
    /// One latency measurement for a region. Milliseconds is nullable, so a reading can carry no
    /// time value; Sent and Received hold the counts.
    /// </summary>
    public sealed class LatencyReading {
        public string RegionId;
        public string Target;
        public App.Automation.ItemKind State;
        public long? Milliseconds;
        public int Received;
        public int Sent;
        public DateTime MeasuredUtc;
    }
}
