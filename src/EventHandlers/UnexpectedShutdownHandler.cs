/*
 * Turns Kernel-Power event 41 records from the System log into UnexpectedShutdownEvent objects.
 * ParseEvent first requires at least 14 properties. It then parses properties 0 and 5 to 13 into
 * payload fields, formats properties 1 to 4 as hex bugcheck parameters, and looks up text for the
 * bugcheck and boot status codes. Finally it computes the time bias and picks the shutdown type.
 * Any property that fails to parse throws rather than returning null.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using Torritix.Genoa.Agent.Plugin.EventLog.Common;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    public class UnexpectedShutdownHandler : EventLogHandler
    {
        protected override int EventId => 41;
        protected override string ProviderName => "Microsoft-Windows-Kernel-Power";
        protected override string EventLocation => "System";

        // Override if a different sanity check of event validity is required.
        // By default we'll sanity check that the eventId and provider name are correct
        public override bool IsValid(EventRecord eventRecord)
        {
            // Greater than 13 means at least 14 properties, enough for the highest index read,
            // which is 13.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 13;
        }

        public override EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
                return null;

            // Each Parse call throws on text outside its type's format or range, so one bad value
            // aborts the whole record.
            var record = new UnexpectedShutdownEvent
            {
                Data = new UnexpectedShutdownEvent.UnexpectedShutdownEventData
                {
                    Version = 6,
                    EventTime = eventRecord.TimeCreated ?? default(DateTime),
                    OriginalRecordId = eventRecord.RecordId,
                    BugcheckCode = UInt32.Parse(eventRecord.Properties[0].Value.ToString()),
                    SleepInProgress = uint.Parse(eventRecord.Properties[5].Value.ToString()),
                    PowerButtonTimestamp = ulong.Parse(eventRecord.Properties[6].Value.ToString()),
                    BootAppStatus = UInt32.Parse(eventRecord.Properties[7].Value.ToString()),
                    Checkpoint = UInt32.Parse(eventRecord.Properties[8].Value.ToString()),
                    ConnectedStandbyInProgress = Boolean.Parse(eventRecord.Properties[9].Value.ToString()),
                    SystemSleepTransitionsToOn = UInt32.Parse(eventRecord.Properties[10].Value.ToString()),
                    CsEntryScenarioInstanceId = UInt32.Parse(eventRecord.Properties[11].Value.ToString()),
                    BugCheckInfoFromEfi = Boolean.Parse(eventRecord.Properties[12].Value.ToString()),
                    CheckpointStatus = UInt32.Parse(eventRecord.Properties[13].Value.ToString()),
                    Severity = eventRecord.LevelDisplayName
                },

                NeedsFurtherAnalysis = false
            };

            var p1 = UInt64.Parse(eventRecord.Properties[1].Value.ToString());
            var p2 = UInt64.Parse(eventRecord.Properties[2].Value.ToString());
            var p3 = UInt64.Parse(eventRecord.Properties[3].Value.ToString());
            var p4 = UInt64.Parse(eventRecord.Properties[4].Value.ToString());

            // The x8 format pads to at least 8 hex digits but does not truncate: 255 gives
            // 0x000000ff, and 0x1122334455 stays 10 digits.
            record.Data.BugcheckParameter1Str = $"0x{p1:x8}";
            record.Data.BugcheckParameter2Str = $"0x{p2:x8}";
            record.Data.BugcheckParameter3Str = $"0x{p3:x8}";
            record.Data.BugcheckParameter4Str = $"0x{p4:x8}";

            record.Data.BugcheckCodeString = BugCheckCodes.GetErrorString(record.Data.BugcheckCode);

            // UTC offset in minutes
            record.Data.EventTimeBias = Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(record.Data.EventTime).TotalMinutes);
            // After negation, the bias is the number of minutes to add to local time to get UTC: a
            // local offset of UTC+2 (120 minutes) stores -120.
            record.Data.EventTimeBias *= -1; // Flip the sign to match windows convention

            // From Boot App Status
            if (record.Data.BootAppStatus != 0)
            {
                // Looked up only for a non-zero status, so the string stays null when boot status
                // is 0.
                record.Data.BootAppStatusString = NtStatusCodes.GetErrorString(record.Data.BootAppStatus);
            }

            // The order sets priority: a bugcheck code wins even if the power button timestamp is
            // set, a timestamp alone means HardReset, and neither means RandomRestart. For
            // example, code 0 with timestamp 5 gives 2.
            if (record.Data.BugcheckCode != 0)
            {
                record.Data.UnexpectedShutdownType = (ushort)UnexpectedShutdownEvent.UnexpectedShutdownTypes.BugCheck;
            }
            else if (record.Data.PowerButtonTimestamp != 0)
            {
                record.Data.UnexpectedShutdownType = (ushort)UnexpectedShutdownEvent.UnexpectedShutdownTypes.HardReset;
            }
            else
            {
                record.Data.UnexpectedShutdownType = (ushort)UnexpectedShutdownEvent.UnexpectedShutdownTypes.RandomRestart;
            }

           return record;
        }
    }
}
