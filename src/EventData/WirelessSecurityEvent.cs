using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    [JsonObject]
    public class WirelessSecurityEvent : EventLogDataWrapper
    {
        /// <summary>
        /// This is the JSON property name for the payload. Renaming it changes the output.
        /// </summary>
        public const string DataPropertyName = "WirelessSecurity";

        [JsonProperty(PropertyName = DataPropertyName)]
        public override EventLogData DataObject
        {
            get => Data;
            set => Data = value as WirelessSecurityEventData;
        }

        [JsonIgnore]
        [XmlIgnore]
        public WirelessSecurityEventData Data { get; set; } = new WirelessSecurityEventData();

        [JsonObject]
        public class WirelessSecurityEventData : EventLogData
        {
            /// <summary>
            /// An empty string means the SSID was blank, not that it was hashed.
            /// </summary>
            public string SsidHashBase64 { get; set; }
            /// <summary>
            /// An empty string means no BSSID was found.
            /// </summary>
            public string BssidHashBase64 { get; set; }
        }
    }
}
