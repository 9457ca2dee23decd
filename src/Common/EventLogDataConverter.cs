/*
 * Turns a JSON array of event-log entries into a List<EventLogDataWrapper> whose items are typed
 * by the data property each entry carries. ReadJson finds the first known property name on an
 * entry, CreateWrapper builds the matching wrapper, and the runtime type of that wrapper's
 * DataObject tells ToObject what to build. Entries without a known property are dropped. Writing
 * passes the value straight to the serializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Torritix.Genoa.Agent.Plugin.EventLog.EventData;

namespace Torritix.Genoa.Agent.Plugin.EventLog.Common
{
    public partial class EventLogDataConverter : JsonConverter
    {
        /// <summary>
        /// Order matters: an entry holding several of these names resolves to the first one listed.
        /// Each name needs a matching case in CreateWrapper, or entries with it are skipped.
        /// </summary>
        private static readonly string[] properties =
        {
            ApplicationCrashEvent.DataPropertyName,
            ApplicationHangEvent.DataPropertyName,
            SystemCrashEvent.DataPropertyName,
            UnexpectedShutdownEvent.DataPropertyName,
            WiFiConnectEvent.DataPropertyName,
            WindowsErrorReportEvent.DataPropertyName,
            WirelessSecurityEvent.DataPropertyName,
        };


        public override bool CanRead { get => true; }

        public override bool CanWrite { get => true; }

        public override bool CanConvert(Type objectType)
        {
            // Only the exact list type matches; arrays or other collections of wrappers are not
            // handled by this converter.
            return objectType == typeof(List<EventLogDataWrapper>);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields a null list, not an empty one.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var wrappers = new List<EventLogDataWrapper>();
            // Non-object array elements are ignored by Children<JObject>().
            foreach (JObject item in JArray.Load(reader).Children<JObject>())
            {
                // The property name that the item holds picks its wrapper class, and the wrapper's
                // own Data type reads the payload, so DataObject comes back typed.
                string propertyName = properties.FirstOrDefault(name => item[name] != null);
                EventLogDataWrapper wrapper = CreateWrapper(propertyName);
                if (wrapper == null)
                {
                    // No known property gives a null name, hence a null wrapper, so the entry is
                    // silently left out.
                    continue;
                }

                // DataObject must already be non-null after construction, since GetType() on null
                // would throw.
                wrapper.DataObject = (EventLogData)item[propertyName].ToObject(wrapper.DataObject.GetType(), serializer);
                wrappers.Add(wrapper);
            }

            return wrappers;
        }

        private static EventLogDataWrapper CreateWrapper(string propertyName)
        {
            switch (propertyName)
            {
                case ApplicationCrashEvent.DataPropertyName:
                    return new ApplicationCrashEvent();
                case ApplicationHangEvent.DataPropertyName:
                    return new ApplicationHangEvent();
                case SystemCrashEvent.DataPropertyName:
                    return new SystemCrashEvent();
                case UnexpectedShutdownEvent.DataPropertyName:
                    return new UnexpectedShutdownEvent();
                case WiFiConnectEvent.DataPropertyName:
                    return new WiFiConnectEvent();
                case WindowsErrorReportEvent.DataPropertyName:
                    return new WindowsErrorReportEvent();
                case WirelessSecurityEvent.DataPropertyName:
                    return new WirelessSecurityEvent();
                default:
                    return null;
            }
        }
    }
}
