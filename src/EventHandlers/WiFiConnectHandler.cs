/*
 * Builds WiFiConnectEvent records from WLAN-AutoConfig event 8001 in its Operational channel. The
 * SSID from the fifth event property is joined with the device's tenant id and hashed. Without a
 * DeviceManager and tenant id, no record is produced and an error is logged.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.EventLog.Common;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    public class WiFiConnectHandler : EventLogHandler
    {

        public static Func<ILog> LogCtx { get; set; }
        /// <summary>
        /// Calls the static factory on every use; if LogCtx itself is unset this throws, so the
        /// null-conditional calls below only cover a factory that returns null.
        /// </summary>
        private ILog log => LogCtx();

        public static IDeviceManager DeviceManager { get; set; }

        protected override int EventId => 8001;
        protected override string ProviderName => "Microsoft-Windows-WLAN-AutoConfig";
        protected override string EventLocation => ProviderName + "/Operational";

        public override bool IsValid(EventRecord eventRecord)
        {
            return base.IsValid(eventRecord) && eventRecord.Properties.Count >= 9;
        }

        public override EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
                return null;

            if (null == DeviceManager || string.IsNullOrEmpty(DeviceManager.TenantId))
            {
                log?.Error("Unable to create WiFi Connect Event due to missing Tenant ID");
                return null;
            }

            // The tenant id is appended to the SSID before hashing, so the same network name
            // hashes differently for each tenant.
            var ssidHash = Base64Hash.Hash(eventRecord.Properties[4].Value.ToString() + DeviceManager.TenantId);

            var record = new WiFiConnectEvent
            {
                Data = new WiFiConnectEvent.WiFiConnectEventData
                {
                    Version = 5,
                    EventTime = eventRecord.TimeCreated ?? default(DateTime),
                    Severity = eventRecord.LevelDisplayName,
                    OriginalRecordId = eventRecord.RecordId,
                    SsidHashBase64 = ssidHash
                },

                NeedsFurtherAnalysis = false
            };

            // UTC offset in minutes
            record.Data.EventTimeBias = Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(record.Data.EventTime).TotalMinutes);
            record.Data.EventTimeBias *= -1; // Flip the sign to match windows convention

            return record;
        }
    }
}
