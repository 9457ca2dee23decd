/*
 * Wraps an application hang record so it serializes under the AppHangEvent key through DataObject,
 * while the typed Data property stays out of JSON and XML output.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    [JsonObject]
    public class ApplicationHangEvent : EventLogDataWrapper
    {
        public const string DataPropertyName = "AppHangEvent";

        [JsonProperty(PropertyName = DataPropertyName)]
        public override EventLogData DataObject
        {
            get => Data;
            // A payload of any other EventLogData type becomes null here instead of throwing.
            set => Data = value as ApplicationHangEventData;
        }

        [JsonIgnore]
        [XmlIgnore]
        public ApplicationHangEventData Data { get; set; } = new ApplicationHangEventData();

        [JsonObject]
        public class ApplicationHangEventData : EventLogData
        {
            public string AppName { get; set; }
            public string AppVersion { get; set; }
            /// <summary>
            /// Times and the process id are kept as strings, so no parsing or formatting is applied
            /// to them here.
            /// </summary>
            public string TerminationTime { get; set; }
            public string ProcessId { get; set; }
            public string StartTime { get; set; }
            public string ApplicationPath { get; set; }
            public string ReportId { get; set; }
            public string FaultingPackageName { get; set; }
            public string FaultingPackageRelativeId { get; set; }
        }
    }
}
