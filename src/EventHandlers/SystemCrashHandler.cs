using System;
using System.Diagnostics.Eventing.Reader;
using Torritix.Genoa.Agent.Plugin.EventLog.Common;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    /// <summary>
    /// Handles bugcheck event 1001 from WER-SystemErrorReporting in the System log. Property 0 is
    /// the bugcheck text and property 1 is the dump path.
    /// </summary>
    public class SystemCrashHandler : EventLogHandler
    {
        protected override int EventId => 1001;
        protected override string ProviderName => "Microsoft-Windows-WER-SystemErrorReporting";
        protected override string EventLocation => "System";

        public override bool IsValid(EventRecord eventRecord)
        {
            return base.IsValid(eventRecord) && eventRecord.Properties.Count >= 2;
        }

        public override EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
                return null;

            // If TimeCreated is missing, the event time falls back to DateTime.MinValue.
            var record = new SystemCrashEvent
            {
                Data = new SystemCrashEvent.SystemCrashEventData
                {
                    Version = 5,
                    EventTime = eventRecord.TimeCreated ?? default(DateTime),
                    Severity = eventRecord.LevelDisplayName,
                    OriginalRecordId = eventRecord.RecordId,
                    BugcheckInfo = eventRecord.Properties[0].Value.ToString(),
                    CrashDumpLocation = eventRecord.Properties[1].Value.ToString()
                }
            };

            // UTC offset in minutes
            record.Data.EventTimeBias = Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(record.Data.EventTime).TotalMinutes);
            // For example, UTC+2 gives 120 and is stored as -120, while UTC-5 is stored as 300.
            record.Data.EventTimeBias *= -1; // Flip the sign to match windows convention

            // The BugcheckInfo string contains all the bugcheck
            // parameters in a single string. So we have to parse them out
            // That way we can add them dynamically to the json if there are any.
            var bugcheckSeparators = new[] { ' ', ',', '(', ')' };
            // Each separator in a run produces an empty entry, so the code lands at index 0 and
            // the four parameters at indexes 2, 4, 6 and 8. Any other count leaves the bugcheck
            // fields unset.
            var split = record.Data.BugcheckInfo.Split(bugcheckSeparators);

            // There has to be exactly this many array items returned if we can correctly parse the string
            if (split.Length == 10)
            {
                // Substring(2) drops the "0x" prefix before the hex parse. Text that is not hex
                // throws out of ParseEvent.
                record.Data.BugcheckCode = uint.Parse(split[0].Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                record.Data.BugcheckCodeString = BugCheckCodes.GetErrorString(record.Data.BugcheckCode);

                // The "0x" is put back so each parameter keeps its hex text as reported.
                record.Data.BugcheckParameter1Str = "0x" + split[2].Substring(2);
                record.Data.BugcheckParameter2Str = "0x" + split[4].Substring(2);
                record.Data.BugcheckParameter3Str = "0x" + split[6].Substring(2);
                record.Data.BugcheckParameter4Str = "0x" + split[8].Substring(2);
            }

            // The record is flagged only when the dump file exists and a crash-dump analyser has
            // been registered.
            record.NeedsFurtherAnalysis =
                !String.IsNullOrWhiteSpace(record.Data.CrashDumpLocation) &&
                System.IO.File.Exists(record.Data.CrashDumpLocation) &&
                SystemCrashEvent.CrashDumpAnalysis != null;

            return record;
        }
    }
}
