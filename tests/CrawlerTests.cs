/*
 * Tests for EventLogCrawler that need no live event log. Query lists are built from a policy and a
 * mark time, and the size of each query's window is read back from its text. EventFile writes
 * records to a temporary XML file, and Run sends them through Query with a fresh agent folder,
 * queue and cache object. Other tests round-trip the cache through JSON and check the two
 * code-name tables. Nothing here depends on the machine's own logs, so the same records give the
 * same result everywhere.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.Common.Policy.EventLog;
using Torritix.Genoa.Agent.Plugin.EventLog;
using Torritix.Genoa.Agent.Plugin.EventLog.Common;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers;
using Torritix.Genoa.Agent.Plugin.EventLog.Utilities;
using Xunit;

namespace EventLogPlugin.Tests
{
    /// <summary>
    /// The crawler's queries and its parsing rules, the cache's JSON and the code tables.
    /// </summary>
    public class CrawlerTests
    {
        private static readonly ILog Log = new ConsoleLog("TEST");

        [Fact]
        public void SearchQueries_CapTheMarkAtMaxCollectionDaysForEachEnabledCategory()
        {
            // Only two categories are on, so exactly two search queries are expected.
            var policy = new EventLogPolicy_V2_1 { MaxCollectionDays = 7, EnableApplicationCrash = true, EnableWiFiConnect = true };

            // The mark is 30 days back. With MaxCollectionDays at 7, the window shrinks to 7 days,
            // or about 604,800,000 ms in the query text.
            var capped = EventLogCrawler.GetSearchQueries(policy, DateTime.Now.AddDays(-30));
            // Zero is taken as no cap, so the second call keeps the full 30-day window from the
            // mark.
            policy.MaxCollectionDays = 0;
            var uncapped = EventLogCrawler.GetSearchQueries(policy, DateTime.Now.AddDays(-30));

            Assert.Equal(new[] { "Application Crash Events", "WiFi Connect Events" }, capped.Select(q => q.Item1));
            // The range gives slack because DateTime.Now is read here and again inside the
            // crawler.
            Assert.InRange(Window(capped[0].Item2.Query).TotalDays, 6.99, 7.01);
            // Index 1 is the WiFi Connect query, by the order asserted above, and its window stays
            // at about 30 days.
            Assert.InRange(Window(uncapped[1].Item2.Query).TotalDays, 29.99, 30.01);
        }

        [Fact]
        public void NotificationQueries_AlwaysHoldTheNetworkProfileQuery()
        {
            var none = EventLogCrawler.GetNotificationQueries(new EventLogPolicy_V2_1()).ToList();
            var all = EventLogCrawler.GetNotificationQueries(new EventLogPolicy_V2_1
            {
                EnableApplicationCrash = true, EnableApplicationHang = true, EnableSystemCrash = true,
                EnableUnexpectedShutdown = true, EnableWiFiConnect = true, EnableWirelessSecurity = true,
            }).ToList();

            // With every category off, a single query is left, the one for event 10000, which
            // HandlerTests ties to NetworkProfileHandler.
            Assert.Contains("EventID=10000", Assert.Single(none).Query);
            // Six enabled categories plus the network profile query that is always added make
            // seven.
            Assert.Equal(7, all.Count);
        }

        [Fact]
        public void Query_SkipsARecordRepeatingTheLastNameWithinFiveMinutes()
        {
            // Records at +0, +4, +5 and +6 minutes. The +4 one repeats same.exe less than five
            // minutes after +0 and is dropped. The +5 one is reported, so a repeat is timed from
            // the record at start, not from +4, and a gap of exactly five minutes counts as new.
            // The +6 one has another name.
            DateTime start = DateTime.Now.AddHours(-1);
            string file = EventFile(
                ("Application Error", 1000, start, Crash("same.exe")),
                ("Application Error", 1000, start.AddMinutes(4), Crash("same.exe")),
                ("Application Error", 1000, start.AddMinutes(5), Crash("same.exe")),
                ("Application Error", 1000, start.AddMinutes(6), Crash("other.exe")));

            // A null handler leaves the choice to the crawler. The file path makes the query read
            // the XML file instead of a live log.
            var data = Run(EventLogCrawler.ApplicationCrashHandler.GetSearchQuery(null, file), null);

            Assert.Equal(new[] { start, start.AddMinutes(5), start.AddMinutes(6) }, data.EventsToReport.Select(e => e.DataObject.EventTime));
        }

        [Fact]
        public void Query_UsesTheCallersHandlerInsteadOfTheStaticChain()
        {
            // The report's values are taken from the Records helper, so the file holds the same
            // data a live record would.
            string file = EventFile(("Windows Error Reporting", 1001, DateTime.Now, Records.WindowsErrorReport("wer.exe").Properties.Select(p => (string)p.Value).ToArray()));
            var query = new WindowsErrorReportHandler().GetSearchQuery(null, file);

            // Passing the handler makes the crawler parse with it. With null, the crawler's own
            // handling reports nothing for this record.
            var withHandler = Run(query, new WindowsErrorReportHandler());
            var withoutHandler = Run(query, null);

            Assert.IsType<WindowsErrorReportEvent>(Assert.Single(withHandler.EventsToReport));
            Assert.Empty(withoutHandler.EventsToReport);
        }

        [Fact]
        public void Cache_EveryWrapperKindIsReadBackTyped()
        {
            // One wrapper of each of the seven kinds, each with one field set, so a lost type or
            // field shows up.
            var written = new EventLogPluginData
            {
                PolicyIteration = 3,
                EventsToReport =
                {
                    new ApplicationCrashEvent { Data = { AppName = "crash.exe" } },
                    new ApplicationHangEvent { Data = { AppName = "hang.exe" } },
                    new SystemCrashEvent { Data = { BugcheckCode = 0x9F } },
                    new UnexpectedShutdownEvent { Data = { UnexpectedShutdownType = 2 } },
                    new WiFiConnectEvent { Data = { SsidHashBase64 = "ssid" } },
                    new WindowsErrorReportEvent { Data = { WerFolder = "folder" } },
                    new WirelessSecurityEvent { Data = { BssidHashBase64 = "bssid" } },
                },
            };

            var read = JsonConvert.DeserializeObject<EventLogPluginData>(JsonConvert.SerializeObject(written));

            // EventsToReport is read back through casts to concrete types, so this checks that the
            // JSON keeps each item's concrete type.
            Assert.Equal(written.EventsToReport.Select(e => e.GetType()), read.EventsToReport.Select(e => e.GetType()));
            // Equal JSON before and after means no field was dropped in the round trip.
            Assert.Equal(JsonConvert.SerializeObject(written), JsonConvert.SerializeObject(read));
            Assert.Equal("crash.exe", ((ApplicationCrashEvent)read.EventsToReport[0]).Data.AppName);
            Assert.Equal("bssid", ((WirelessSecurityEvent)read.EventsToReport[6]).Data.BssidHashBase64);
        }

        [Fact]
        public void Codes_NameKnownCodesAndNotUnknownOnes()
        {
            Assert.Equal("STATUS_STACK_BUFFER_OVERRUN", NtStatusCodes.GetErrorString(0xC0000409));
            Assert.Null(NtStatusCodes.GetErrorString(0xC0DEC0DE));
            Assert.Equal("IRQL_NOT_LESS_OR_EQUAL", BugCheckCodes.GetErrorString(0x0A));
            Assert.Equal("PAGE_FAULT_IN_NONPAGED_AREA", BugCheckCodes.GetErrorString(0x50));
            // Zero has no bugcheck name, and any code missing from a table gives null rather than
            // an exception.
            Assert.Null(BugCheckCodes.GetErrorString(0));
        }

        /// <summary>
        /// Each call gets its own agent folder under a new GUID, so caches and queue files from
        /// other tests or runs can't leak in.
        /// </summary>
        private static EventLogPluginData Run(System.Diagnostics.Eventing.Reader.EventLogQuery query, EventLogHandler handler)
        {
            var agent = new AgentHost(Path.Combine(Path.GetTempPath(), "evtlog-" + Guid.NewGuid()));
            var queue = new GenoaQueue(agent, Log, "CrawlerTestQueue");
            var data = new EventLogPluginData();
            // data and queue go by ref, so the events Query adds are read from the same data
            // object afterwards.
            new EventLogCrawler(() => Log).Query("test", ref data, query, ref queue, CancellationToken.None, handler);
            return data;
        }

        private static TimeSpan Window(string query) =>
            TimeSpan.FromMilliseconds(double.Parse(Regex.Match(query, @"timediff\(@SystemTime\) &lt;= ([\d.]+)").Groups[1].Value));

        /// <summary>
        /// Eleven values in record order. HandlerTests shows that the fourth, seventh and eighth
        /// are read as module, exception code and fault offset.
        /// </summary>
        private static string[] Crash(string app) =>
            new[] { app, "1.0", "0", "app.dll", "1.0", "0", "c0000005", "1a2b", "0", "0", "" };

        /// <summary>
        /// Times are written in UTC round-trip format and the channel is always Application. Data
        /// values go in without XML escaping, so they must be plain text.
        /// </summary>
        private static string EventFile(params (string Provider, int Id, DateTime Time, string[] Data)[] events)
        {
            string path = Path.Combine(Path.GetTempPath(), $"events-{Guid.NewGuid():N}.xml");
            File.WriteAllText(path, "<Events>" + string.Concat(events.Select(e =>
                $"<Event><System><Provider Name=\"{e.Provider}\"/><EventID>{e.Id}</EventID><Level>2</Level>" +
                $"<TimeCreated SystemTime=\"{e.Time.ToUniversalTime():o}\"/><Channel>Application</Channel></System>" +
                $"<EventData>{string.Concat(e.Data.Select(d => $"<Data>{d}</Data>"))}</EventData></Event>")) + "</Events>");
            return path;
        }
    }
}
