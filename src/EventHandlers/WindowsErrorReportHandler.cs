/*
 * Turns Windows Error Reporting event 1001 records from the Application log into
 * WindowsErrorReportEvent objects, keeping only APPCRASH reports. The overridden select strings
 * add an EventData filter so the log query itself drops other report types. IsValid checks the
 * third property again before parsing.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class WindowsErrorReportHandler : EventLogHandler
    {
        protected override int EventId => 1001;
        protected override string ProviderName => "Windows Error Reporting";
        protected override string EventLocation => "Application";
        protected const string AppCrash = "APPCRASH";

        /// <summary>
        /// Written as an interpolated string, so {{0}} and {{1}} become literal {0} and {1}
        /// placeholders for the base class's string.Format, while EventId and ProviderName are
        /// filled in directly.
        /// </summary>
        protected override string SelectString => $"<Select Path=\"{{0}}\">  *[System    [     EventID={EventId}      and      Provider[@Name=\"{ProviderName}\"]    ]  ]  and   *[EventData   [Data =\"APPCRASH\"]  ]</Select>";
        protected override string HighWaterMarkSelectString => $"<Select Path=\"{{0}}\">  *[System    [     EventID={EventId}      and      Provider[@Name=\"{ProviderName}\"]      and       TimeCreated[timediff(@SystemTime) &lt;= {{1}}]    ]  ]  and   *[EventData   [Data =\"APPCRASH\"]  ]</Select>";

        public override bool IsValid(EventRecord eventRecord)
        {
            // The count of 17 covers index 16, the highest property read in ParseEvent.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count >= 17 && eventRecord.Properties[2].Value.ToString() == AppCrash;
        }

        public override EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
                return null;

            // The exception code property is parsed as bare hexadecimal, so text such as c0000005
            // parses, but a leading 0x throws a FormatException.
            var record = new WindowsErrorReportEvent
            {
                Data = new WindowsErrorReportEvent.WindowsErrorReportEventData
                {
                    Version = 3,
                    EventTime = eventRecord.TimeCreated ?? default(DateTime),
                    OriginalRecordId = eventRecord.RecordId,
                    AppName = eventRecord.Properties[5].Value.ToString(),
                    Severity = eventRecord.LevelDisplayName,
                    AppVersion = eventRecord.Properties[6].Value.ToString(),
                    ModuleName = eventRecord.Properties[8].Value.ToString(),
                    ModuleVersion = eventRecord.Properties[9].Value.ToString(),
                    ExceptionCode = uint.Parse(eventRecord.Properties[11].Value.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier),
                    ExceptionOffset = eventRecord.Properties[12].Value.ToString(),
                    WerFolder = eventRecord.Properties[16].Value.ToString()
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
