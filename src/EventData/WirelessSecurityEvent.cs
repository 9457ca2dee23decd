using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    /// <summary>
    /// Represents an Wlan Show Security event
    /// </summary>
    [JsonObject]
    public class WirelessSecurityEvent : EventLogDataWrapper
    {
        /// <summary>
        /// This is the JSON property name for the payload. Renaming it changes the output.
        /// The converter's list of property names uses this constant, so renaming it changes the
        /// JSON key in both places together.
        /// </summary>
        public const string DataPropertyName = "WirelessSecurityEvent";

        /// <summary>
        /// Gets or sets the EventLogData data.
        /// </summary>
        [JsonProperty(PropertyName = DataPropertyName)]
        public override EventLogData DataObject
        {
            get => Data;
            // The as cast stores null when the value is any other EventLogData type, so assigning
            // the wrong subtype silently clears Data.
            set => Data = value as WirelessSecurityEventData;
        }

        #region Ignored Properties

        /// <summary>
        /// Data is excluded from JSON because DataObject already writes the same object under
        /// DataPropertyName. Serializing both would emit it twice.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public WirelessSecurityEventData Data { get; set; } = new WirelessSecurityEventData();

        #endregion

        /// <summary>
        /// Represents the SSID data for a Wlan Show Security event
        /// </summary>
        [JsonObject]
        public class WirelessSecurityEventData : EventLogData
        {

            /// <summary>
            /// Represents SSID and BSSID hashed data 
            /// An empty string means the SSID was blank, not that it was hashed.
            /// </summary>
            public string SsidHashBase64 { get; set; }
            /// <summary>
            /// Both values are expected to be Base64 text of a hash rather than the raw identifier.
            /// An empty string means no BSSID was found.
            /// </summary>
            public string BssidHashBase64 { get; set; }
        }
    }
}
