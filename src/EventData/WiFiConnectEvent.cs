/*
 * Wraps a Wi-Fi connection record that carries only a Base64 SSID hash beside the common fields,
 * serialized under the WiFiConnect key through DataObject.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    [JsonObject]
    public class WiFiConnectEvent : EventLogDataWrapper
    {
        public const string DataPropertyName = "WiFiConnect";

        [JsonProperty(PropertyName = DataPropertyName)]
        public override EventLogData DataObject
        {
            get => Data;
            set => Data = value as WiFiConnectEventData;
        }

        [JsonIgnore]
        [XmlIgnore]
        public WiFiConnectEventData Data { get; set; } = new WiFiConnectEventData();

        [JsonObject]
        public class WiFiConnectEventData : EventLogData
        {
            /// <summary>
            /// Holds Base64 text of a hash of the SSID joined with a tenant id, not the SSID
            /// itself.
            /// </summary>
            public string SsidHashBase64 { get; set; }
        }
    }
}
