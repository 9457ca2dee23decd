using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;

using Torritix.Genoa.Agent.Plugin.EventLog.EventData;

namespace Torritix.Genoa.Agent.Plugin.EventLog.Common
{
    public partial class EventLogDataConverter : JsonConverter
    {
        /// <summary>
        /// These are the JSON property names that identify each wrapper type, one per event kind.
        /// </summary>
        private static readonly string[] properties =
        {
            "AppCrashEvent",
            "AppHangEvent",
            "SysCrashEvent",
            "UnexpectedShutdownEvent",
            "WiFiConnect",
            "WindowsErrorReportEvent",
            WirelessSecurityEvent.DataPropertyName,
        };


        public override bool CanRead { get => true; }

        public override bool CanWrite { get => true; }

        public override bool CanConvert(Type objectType)
        {
            // Only the exact List of EventLogDataWrapper type matches, so other collection types
            // or derived lists are not handled by this converter.
            return objectType == typeof(List<EventLogDataWrapper>);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writing goes straight to the serializer, so each item's own attributes decide its
            // JSON key and shape.
            serializer.Serialize(writer, value);
        }
    }
}
