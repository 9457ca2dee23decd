/*
 * Turns Windows "Application Error" crash records (event 1000 in the Application log) into
 * ApplicationCrashEvent data. IsValid screens each record, and ParseEvent calls it again before
 * mapping record properties to fields by position. ParseEvent then adds a decoded exception-code
 * string and a UTC bias, and enriches the data with icon and version details read from the
 * faulting process and module files. Missing files and file-read errors are logged, and the event
 * is still returned. Logging goes through the static LogCtx delegate, which must be assigned
 * before ParseEvent logs or fetches an icon.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.EventLog.Common;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    /// <summary>
    /// Crash handler used by EventLogCrawler both as a member of its static handler chain and as a
    /// source of search queries.
    /// </summary>
    public class ApplicationCrashHandler : EventLogHandler
    {
        /// <summary>
        /// Records whose first property equals this value are rejected by IsValid.
        /// </summary>
        protected string BadModuleInfo => "bad_module_info";
        /// <summary>
        /// Static and shared by every instance; the EventLogCrawler constructor assigns it, and a
        /// later crawler overwrites it.
        /// </summary>
        public static Func<ILog> LogCtx { get; set; }
        /// <summary>
        /// Invokes LogCtx on each access, so the ?. calls below only guard against the delegate
        /// returning null, not against LogCtx itself being unset.
        /// </summary>
        private ILog log => LogCtx();
        // ReSharper disable once InconsistentNaming

        protected override int EventId => 1000;

        protected override string ProviderName => "Application Error";

        protected override string EventLocation => "Application";

        /// <summary>
        /// Requires at least 11 properties because ParseEvent reads indices 0 to 10 without bounds
        /// checks; index 11 is optional and checked separately.
        /// </summary>
        public override bool IsValid(EventRecord eventRecord)
        {
            return (base.IsValid(eventRecord) && eventRecord.Properties.Count >= 11) && (eventRecord.Properties[0].Value.ToString() != BadModuleInfo);
        }

        /// <summary>
        /// Returns null for records IsValid rejects; otherwise always returns data with
        /// NeedsFurtherAnalysis false, so the crawler starts no follow-up analysis for crashes.
        /// </summary>
        public override EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                return null;
            }
            // Properties are positional: 0 app name, 1 app version, 3 module name, 4 module
            // version, 6 exception code, 7 fault offset; 2 and 5 are not read. The code at 6 is
            // parsed as bare hex, so "c0000005" becomes 3221225477, and a value with a "0x" prefix
            // or over 32 bits throws out of ParseEvent.
            var appCrashEventLog = new ApplicationCrashEvent
                                    {
                                        Data = new ApplicationCrashEvent.ApplicationCrashEventData
                                              {
                                                  Version = 6,
                                                  EventTime = eventRecord.TimeCreated.GetValueOrDefault(),
                                                  Severity = eventRecord.LevelDisplayName,
                                                  OriginalRecordId = eventRecord.RecordId,
                                                  AppName = eventRecord.Properties[0].Value.ToString(),
                                                  AppVersion = eventRecord.Properties[1].Value.ToString(),
                                                  ModuleName = eventRecord.Properties[3].Value.ToString(),
                                                  ModuleVersion = eventRecord.Properties[4].Value.ToString(),
                                                  ExceptionCode = uint.Parse(eventRecord.Properties[6].Value.ToString(),
                                                 System.Globalization.NumberStyles.AllowHexSpecifier),
                                                  FaultOffsetStr = "0x" + eventRecord.Properties[7].Value?.ToString()
                                              },
                                        NeedsFurtherAnalysis = false
                                    };
            // The textual name is looked up from the numeric code parsed above.
            appCrashEventLog.Data.ExceptionCodeString = NtStatusCodes.GetErrorString(appCrashEventLog.Data.ExceptionCode);
            // Local offset in minutes at the event's own time, so daylight saving is respected.
            // For example, UTC-5 gives -300, which the next line turns into 300.
            appCrashEventLog.Data.EventTimeBias = Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(appCrashEventLog.Data.EventTime).TotalMinutes);
            appCrashEventLog.Data.EventTimeBias *= -1; // invert this value so that it matches the likes of MDM logs

            //FaultingProcessToken - from the rolled up SEM runtime event log
            var faultingProcessName = eventRecord.Properties[10]?.Value?.ToString();
            // Process enrichment runs only when property 10 holds a non-blank path.
            if (!string.IsNullOrWhiteSpace(faultingProcessName))
            {
                // Used only in log messages, so the full path stays out of the logs.
                var fileName = Path.GetFileName(faultingProcessName);
                appCrashEventLog.Data.FaultingProcessName = faultingProcessName;
                appCrashEventLog.Data.Base64Icon = AppIcon.GetIcon(faultingProcessName, log);
                try
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(faultingProcessName);
                    // Falls back to the app version from the record when the file carries no
                    // FileVersion.
                    appCrashEventLog.Data.FaultingProcessVersion = versionInfo.FileVersion ?? appCrashEventLog.Data.AppVersion;
                    appCrashEventLog.Data.FaultingProcessDescription = versionInfo.FileDescription;
                    appCrashEventLog.Data.FaultingProcessProductName = versionInfo.ProductName;
                    appCrashEventLog.Data.FaultingProcessProductVersion = versionInfo.ProductVersion;
                }
                catch (FileNotFoundException)
                {
                    // A missing file only loses the enrichment fields; the event is still
                    // returned.
                    log?.Debug("Unable to locate info for file \"" + fileName + "\"");
                }
                catch (Exception e)
                {
                    // Any other failure is logged at error level and likewise does not stop the
                    // event from being returned.
                    log?.Error($"{nameof(ParseEvent)}: Exception occurred while obtaining info for file \"{fileName}\": {e.Message}");
                    log?.Trace("ParseEvent: Stack Trace: " + e.StackTrace);
                }
            }

            //FaultingModuleToken - from the rolled up SEM runtime event log
            var faultingModuleName = eventRecord.Properties.Count > 11 ? eventRecord.Properties[11]?.Value?.ToString() : null;
            // Property 11 is read only when more than 11 properties exist, since IsValid
            // guarantees only 11.
            if (!string.IsNullOrWhiteSpace(faultingModuleName))
            {
                var fileName = Path.GetFileName(faultingModuleName);
                appCrashEventLog.Data.FaultingModuleName = faultingModuleName;
                try
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(faultingModuleName);
                    // Unlike the process version, this has no fallback and stays null when the
                    // module has no FileVersion.
                    appCrashEventLog.Data.FaultingModuleVersion = versionInfo.FileVersion;
                    appCrashEventLog.Data.FaultingModuleDescription = versionInfo.FileDescription;
                    appCrashEventLog.Data.FaultingModuleProductName = versionInfo.ProductName;
                    appCrashEventLog.Data.FaultingModuleProductVersion = versionInfo.ProductVersion;
                }
                catch (FileNotFoundException)
                {
                    log?.Debug("Unable to locate info for module \"" + fileName + "\"");
                }
                catch (Exception e)
                {
                    log?.Error($"{nameof(ParseEvent)}: Exception occurred while obtaining info for module \"{fileName}\": {e.Message}");
                    log?.Trace("ParseEvent: Stack Trace: " + e.StackTrace);
                }
            }

            return appCrashEventLog;
        }
    }
}
