/*
 * Plugin state: collection high-water mark, last event time, policy iteration and pending events,
 * with events serialized through a custom converter.
 */
using System;
using System.Collections.Generic;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.EventLog.Common;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using Newtonsoft.Json;

namespace Torritix.Genoa.Agent.Plugin.EventLog.Utilities
{
    public sealed class EventLogPluginData : IPolicyReceiverPluginData
    {
        public DateTime HighWaterMark { get; set; }
        public DateTime LastEventTime { get; set; }
        /// <summary>
        /// The converter handles the polymorphic wrapper types in this list.
        /// </summary>
        [JsonConverter(typeof(EventLogDataConverter))]
        public List<EventLogDataWrapper> EventsToReport { get; set; }
        public long PolicyIteration { get; set; }
        public EventLogPluginData()
        {
            // Starts as an empty list so Query's AddRange has a target.
            EventsToReport = new List<EventLogDataWrapper>();
        }
    }
}
