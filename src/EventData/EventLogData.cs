/*
 * Base payload shared by the event types: schema version, event time, source record id, time bias
 * and severity text.
 */
using System;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    public class EventLogData
    {
        public int Version { get; set; } = 1;
        public DateTime EventTime { get; set; }
        public long? OriginalRecordId { get; set; }
        public int EventTimeBias { get; set; }

        public string Severity { get; set; }
    }
}
