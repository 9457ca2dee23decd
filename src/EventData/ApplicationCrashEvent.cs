/*
 * Carries an application crash record for JSON output. The base-class DataObject is the member
 * that gets serialized, under the AppCrashEvent key, and it only exposes the typed Data property,
 * which both JSON and XML serialization skip. As a result, reading and writing DataObject always
 * goes through Data, and the payload appears once in the output.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    [JsonObject]
    public class ApplicationCrashEvent : EventLogDataWrapper
    {
        public const string DataPropertyName = "AppCrashEvent";

        [JsonProperty(PropertyName = DataPropertyName)]
        public override EventLogData DataObject
        {
            get => Data;
            // The as-cast turns any EventLogData that is not an ApplicationCrashEventData into
            // null, so assigning a different payload type clears Data rather than throwing.
            set => Data = value as ApplicationCrashEventData;
        }

        [JsonIgnore]
        [XmlIgnore]
        public ApplicationCrashEventData Data { get; set; } = new ApplicationCrashEventData();

        [JsonObject]
        public class ApplicationCrashEventData : EventLogData
        {
            public string AppName { get; set; }
            public string AppVersion { get; set; }
            public string ModuleName { get; set; }
            public string ModuleVersion { get; set; }
            public uint ExceptionCode { get; set; }

            public string FaultOffsetStr { get; set; }
            public string FaultingProcessName { get; set; }
            public string FaultingProcessVersion { get; set; }
            public string FaultingProcessDescription { get; set; }
            public string FaultingProcessProductName { get; set; }
            public string FaultingProcessProductVersion { get; set; }
            public string FaultingProcessProductCode { get; set; }
            public string FaultingModuleName { get; set; }
            public string FaultingModuleVersion { get; set; }
            public string FaultingModuleDescription { get; set; }
            public string FaultingModuleProductName { get; set; }
            public string FaultingModuleProductVersion { get; set; }
            public string FaultingModuleProductCode { get; set; }
            public string ExceptionCodeString { get; set; }
            public string Base64Icon { get; set; }
        }
    }
}
