/*
 * Turns "Application Hang" records (event 1002 in the Application log) into ApplicationHangEvent
 * data by copying nine positional properties as strings and adding a UTC bias.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    public class ApplicationHangHandler : EventLogHandler
    {
        /// <summary>
        /// Static and shared; assigned by the EventLogCrawler constructor.
        /// </summary>
        public static Func<ILog> LogCtx { get; set; }
        private ILog log => LogCtx();

        protected override int EventId => 1002;

        protected override string ProviderName => "Application Hang";

        protected override string EventLocation => "Application";

        /// <summary>
        /// Requires at least 9 properties because ParseEvent reads indices 0 to 8 directly.
        /// </summary>
        public override bool IsValid(EventRecord eventRecord)
        {
            return base.IsValid(eventRecord) && !(eventRecord.Properties.Count < 9);
        }

        /// <summary>
        /// Returns null for rejected records; otherwise returns data with NeedsFurtherAnalysis
        /// false.
        /// </summary>
        public override EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                return null;
            }
            // Every property is copied as its ToString() text with no parsing, so a null Value at
            // any index from 0 to 8 throws here.
            var appHangEventLog = new ApplicationHangEvent
                                    {
                                        Data = new ApplicationHangEvent.ApplicationHangEventData
                                              {
                                                  Version = 1,
                                                  EventTime = eventRecord.TimeCreated.GetValueOrDefault(),
                                                  Severity = eventRecord.LevelDisplayName,
                                                  OriginalRecordId = eventRecord.RecordId,
                                                  AppName = eventRecord.Properties[0].Value.ToString(),
                                                  AppVersion = eventRecord.Properties[1].Value.ToString(),
                                                  ProcessId = eventRecord.Properties[2].Value.ToString(),
                                                  StartTime = eventRecord.Properties[3].Value.ToString(),
                                                  TerminationTime = eventRecord.Properties[4].Value.ToString(),
                                                  ApplicationPath = eventRecord.Properties[5].Value.ToString(),
                                                  ReportId = eventRecord.Properties[6].Value.ToString(),
                                                  FaultingPackageName = eventRecord.Properties[7].Value.ToString(),
                                                  FaultingPackageRelativeId = eventRecord.Properties[8].Value.ToString()
                                              },
                                        NeedsFurtherAnalysis = false
                                    };
            // Unlike the crash handler, the bias is not inverted, so UTC+2 is stored as 120 and
            // UTC-5 as -300.
            appHangEventLog.Data.EventTimeBias = Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(appHangEventLog.Data.EventTime).TotalMinutes);
          return appHangEventLog;
        }
    }
}
