using System;
using System.Diagnostics.Eventing.Reader;
using DCF.Common;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.EventLog.Common;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    /// <summary>
    /// Handles WLAN-AutoConfig event 11005. The SSID and BSSID are hashed together with the tenant
    /// id, and events older than MAX_SECONDS are dropped.
    /// </summary>
    public class WirelessSecurityHandler : EventLogHandler
    {
        /// <summary>
        /// The limit is in seconds and is compared with the event's age against local now.
        /// </summary>
        private const int MAX_SECONDS = 60;

        public static Func<ILog> LogCtx { get; set; }
        private ILog log => LogCtx();

        public static IDeviceManager DeviceManager { get; set; }

        protected override int EventId => 11005;
        protected override string ProviderName => "Microsoft-Windows-WLAN-AutoConfig";
        protected override string EventLocation => ProviderName + "/Operational";

        public override bool IsValid(EventRecord eventRecord)
        {
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 3;
        }

        public override EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
                return null;

            // Without a tenant id the hashes would not be tenant-specific, so the event is
            // dropped.
            if (null == DeviceManager || string.IsNullOrEmpty(DeviceManager.TenantId))
            {
                log?.Error("Unable to create Wireless Security Event due to missing Tenant ID");
                return null;
            }

            var ssid = eventRecord.Properties[3].Value.ToString();
            // An empty or whitespace SSID gives an empty string instead of a hash of the tenant id
            // alone.
            var ssidHash = string.IsNullOrWhiteSpace(ssid) ? "" : Base64Hash.Hash(ssid + DeviceManager.TenantId);

            // Can't use WMI to pull out info for 2 reasons:
            //      1) BSSID arrives via event with chars reversed, impossible to handle without a massive timewaster
            //      2) Even if you have BSSID correct using where clause against BSSID returns nothing
            // So we have to talk directly to wlan api
            string bssid = WLanQuery.GetBssid(new Guid(eventRecord.Properties[1].Value.ToString()), log);
            // The same rule applies to the BSSID. An empty lookup result stays empty and is not
            // hashed.
            string bssidHash = string.IsNullOrWhiteSpace(bssid) ? "" : Base64Hash.Hash(bssid + DeviceManager.TenantId);

            var record = new WirelessSecurityEvent
            {
                Data = new WirelessSecurityEvent.WirelessSecurityEventData
                {
                    Version = 5,
                    EventTime = eventRecord.TimeCreated ?? default(DateTime),
                    OriginalRecordId = eventRecord.RecordId,
                    Severity = eventRecord.LevelDisplayName,
                    SsidHashBase64 = ssidHash,
                    BssidHashBase64 = bssidHash,
                },

                NeedsFurtherAnalysis = false
            };

            // UTC offset in minutes
            record.Data.EventTimeBias = Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(record.Data.EventTime).TotalMinutes);
            record.Data.EventTimeBias *= -1; // Flip the sign to match windows convention

            // This event can pop during a resume, but there is a delay between resume and network acquisition.
            // At the time WirelessSecurityEvent hits beacon the network is going to be incorrect. So all data
            // spit out it going to be wrong.
            // Since this isn't straight forward to look at. Lets throw away results that come from connections made
            // more then MAX_SECONDS ago. This is unfortunate if DTI start before MAX_SECONDS and reports becomes coveted
            // and then completes a bit later then MAX_SECONDS.   
            TimeSpan age = DateTime.Now - record.Data.EventTime;
            // For example, an event 75 seconds old is dropped and one 60 seconds old is kept. A
            // missing TimeCreated becomes MinValue, so that event is always dropped.
            if (age.TotalSeconds > MAX_SECONDS)
            {
                log?.Debug($"Skipping wireless security connection notification since the event is {age.TotalSeconds} seconds old");
                record = null;
            }            

            return record;
        }
    }
}
