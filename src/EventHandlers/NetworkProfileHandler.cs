/*
 * Reacts to network profile event 10000 by asking the static system info manager to query network
 * adapters when the sixth event property is non-zero. It produces no event record and returns null
 * on every path that returns.
 */
using System.Diagnostics.Eventing.Reader;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    public class NetworkProfileHandler : EventLogHandler
    {
        protected override int EventId => 10000;
        protected override string ProviderName => "Microsoft-Windows-NetworkProfile";
        protected override string EventLocation => ProviderName + "/Operational";

        public static ISystemInfoMgr SystemInfoMgr { get; set; }
        
        public override bool IsValid(EventRecord eventRecord)
        {
            return base.IsValid(eventRecord) && eventRecord.Properties.Count >= 6;
        }

        public override EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                return null;
            }

            if (null == SystemInfoMgr)
            {
                // A missing SystemInfoMgr is treated as a setup error and throws, unlike a failed
                // validity check, which just returns null.
                throw new System.NullReferenceException("Missing System Info Plugin");
            }

            // int.Parse throws on non-numeric text, so a malformed property ends the parse with an
            // exception.
            var connect = int.Parse(eventRecord.Properties[5].Value.ToString());
            if (connect != 0)
            {
                SystemInfoMgr.QueryNetworkAdapters();
            }

            return null;
        }
    }
}
