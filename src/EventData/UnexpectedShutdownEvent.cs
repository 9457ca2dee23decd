/*
 * Describes an unexpected shutdown record, serialized under the UnexpectedShutdownEvent key via
 * DataObject, with the typed payload in Data. The payload carries bugcheck details, power and
 * sleep state, and an UnexpectedShutdownType value drawn from the nested enum and stored as a
 * ushort.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    public class UnexpectedShutdownEvent : EventLogDataWrapper
    {
        /// <summary>
        /// Numbering starts at 1, so HardReset is 2 and RandomRestart is 3; a stored
        /// UnexpectedShutdownType of 0 means no type was assigned.
        /// </summary>
        public enum UnexpectedShutdownTypes : ushort
        {
            BugCheck = 1,
            HardReset,
            RandomRestart
        };

        public const string DataPropertyName = "UnexpectedShutdownEvent";

        [JsonProperty(PropertyName = DataPropertyName)]
        public override EventLogData DataObject
        {
            get => Data;
            set => Data = value as UnexpectedShutdownEventData;
        }

        [JsonIgnore][XmlIgnore]
        public UnexpectedShutdownEventData Data { get; set; } = new UnexpectedShutdownEventData();

        public class UnexpectedShutdownEventData : EventLogData
        {
            public uint BugcheckCode { get; set; }
            public string BugcheckParameter1Str { get; set; }
            public string BugcheckParameter2Str { get; set; }
            public string BugcheckParameter3Str { get; set; }
            public string BugcheckParameter4Str { get; set; }
            public uint SleepInProgress { get; set; }

            /// <summary>
            /// Kept out of JSON output; its value survives there only through the shutdown type
            /// chosen from it.
            /// </summary>
            [JsonIgnore]
            public ulong PowerButtonTimestamp { get; set; }
            public uint BootAppStatus { get; set; }
            public uint Checkpoint { get; set; }
            public bool ConnectedStandbyInProgress { get; set; }
            public uint SystemSleepTransitionsToOn { get; set; }
            public uint CsEntryScenarioInstanceId { get; set; }
            public bool BugCheckInfoFromEfi { get; set; }
            public uint CheckpointStatus { get; set; }

            /// <summary>
            /// Stored as a plain ushort rather than the enum, so JSON carries the number.
            /// </summary>
            public ushort UnexpectedShutdownType { get; set; }

            public string BugcheckCodeString { get; set; }
            public string BootAppStatusString { get; set; }
        }
    }
}
