/*
 * Wraps a Windows Error Reporting crash record, serialized under the WindowsErrorReportEvent key
 * through DataObject, while the typed Data property stays out of JSON and XML output.
 */
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    [ExcludeFromCodeCoverage]
    [JsonObject]
    public class WindowsErrorReportEvent : EventLogDataWrapper
    {
        public const string DataPropertyName = "WindowsErrorReportEvent";

        [JsonProperty(PropertyName = DataPropertyName)]
        public override EventLogData DataObject
        {
            get => Data;
            set => Data = value as WindowsErrorReportEventData;
        }

        [JsonIgnore]
        [XmlIgnore]
        public WindowsErrorReportEventData Data { get; set; } = new WindowsErrorReportEventData();

        [JsonObject]
        public class WindowsErrorReportEventData : EventLogData
        {
            public string AppName { get; set; }
            public string AppVersion { get; set; }
            public string ModuleName { get; set; }
            public string ModuleVersion { get; set; }
            /// <summary>
            /// Numeric form of the code; the handler reads it from bare hexadecimal text, so
            /// c0000005 becomes 3221225477.
            /// </summary>
            public uint ExceptionCode { get; set; }
            /// <summary>
            /// Kept as the raw text from the event, not parsed.
            /// </summary>
            public string ExceptionOffset { get; set; }
            public string WerFolder { get; set; }
        }
    }
}
