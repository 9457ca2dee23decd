/*
 * Drives the event log plug-in through a started PluginHost, one scenario per test. The scenarios
 * cover start-up with and without supporting plug-ins, policy changes, catch-up of records already
 * in the log, live records and direct queries. They also cover failed uploads, power suspend and
 * resume, dependency checks, stop, and a second host resuming from the first one's cache. The
 * event log and the Output buffer are shared by every test, so each test tags its records with a
 * GUID-based application name and reads only log text after its own mark.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.EventLog;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers;
using Xunit;

namespace EventLogPlugin.Tests
{
    /// <summary>
    /// One test a job, through the plug-in as the agent starts it.
    /// </summary>
    public class PluginJobTests
    {
        [Fact]
        public void Start_FindsPluginsSetsNoPolicyAndRaisesStarted()
        {
            using var host = new PluginHost();
            bool started = false;
            host.Plugin.PluginStarted += (_, _) => started = true;
            // Marked before Start so the inventory line found comes from this start.
            int mark = Output.Mark;

            host.Start();

            // Checked without waiting, so PluginStarted has to fire before Start returns.
            Assert.True(started);
            Assert.Equal(Resources.ManagerStateNoPolicy, host.State);
            Assert.Contains("Inventory notification from {2d4da0c2-c664-473a-b38a-fca978e9d6ff}: NONE", Output.Since(mark));
        }

        /// <summary>
        /// Each supporting plug-in left out leaves its own message as the state in place of No
        /// Policy; without a device manager the state is Unknown.
        /// </summary>
        [Theory]
        [InlineData(typeof(ISystemInfoMgr), "No System Info plugin was found.")]
        [InlineData(typeof(ICrashDumpAnalysis), "No Crash Dump Analysis plugin was found.")]
        [InlineData(typeof(IAgentDataHandler), "No Agent Data Handler plugin was found.")]
        [InlineData(typeof(IDeviceManager), "Unknown")]
        public void Start_WithAMissingPlugin_KeepsThatPluginsState(Type missing, string state)
        {
            using var host = new PluginHost(missing: missing).Start();

            Assert.Equal(state, host.State);
        }

        [Fact]
        public void Policy_EnabledPolicyIsAppliedAndDisabledOneTurnsItOff()
        {
            using var host = new PluginHost().Start();

            host.Apply(PluginHost.Policy(categories: false), 1);
            Assert.Equal(Resources.ManagerStateActive, host.State);
            host.Apply(PluginHost.Policy(enabled: false), 2);
            Assert.Equal(Resources.ManagerStateDisabled, host.State);
            // The cache keeps the iteration of the disabling policy, so a disabled policy still
            // counts as processed.
            Assert.Equal(2, host.ReadCache().PolicyIteration);
        }

        [Fact]
        public void CatchUp_RecordsWrittenBeforeThePolicyAreUploaded()
        {
            string app = $"catchup-{Guid.NewGuid():N}.exe";
            EventLogService.Write(Records.AppCrash(app));
            using var host = new PluginHost().Start();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The policy is applied under de-DE, whose number and date formats differ from the
            // invariant ones. The culture is restored in finally so later tests on this thread run
            // under the original one.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");

            try
            {
                host.Apply(PluginHost.Policy());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.True(Wait.Until(() => host.Bodies.Contains(app)));
            // Once the upload is accepted, the pending list empties and LastEventTime moves off
            // its default.
            Assert.True(Wait.Until(() => host.ReadCache().EventsToReport.Count == 0));
            Assert.NotEqual(default, host.ReadCache().LastEventTime);
        }

        [Fact]
        public void Live_RecordWrittenAfterThePolicyIsUploaded()
        {
            using var host = new PluginHost().Start();
            host.Apply(PluginHost.Policy());
            string app = $"live-{Guid.NewGuid():N}.exe";

            EventLogService.Write(Records.AppHang(app));
            // The system crash record's second property points at this file in the data folder,
            // and the dump has to be reported exactly once: a single log line names its path
            // together with the text written to it.
            string dump = Path.Combine(host.DataPath, "MEMORY.DMP");
            File.WriteAllText(dump, "PAGEDU64");
            int mark = Output.Mark;
            EventLogService.Write(Records.Make(1001, "Microsoft-Windows-WER-SystemErrorReporting", "System", "0x0000009f (0x3, 0x0, 0x0, 0x0)", dump, "report"));

            Assert.True(Wait.Until(() => host.Bodies.Contains(app) && host.Bodies.Contains(dump)));
            Assert.Contains("AppHangEvent", host.Bodies);
            Assert.Single(Output.Since(mark).Split('\n'), line => line.Contains($"{dump}: crash dump PAGEDU64"));
        }

        [Fact]
        public void Query_WithAWindowsErrorReportHandler_QueuesAndReportsTheCrash()
        {
            using var host = new PluginHost().Start();
            // With categories off and an hour between uploads, the record is expected in the cache
            // only through this Query, and still pending when checked.
            host.Apply(PluginHost.Policy(categories: false, interval: 3600));
            string app = $"wer-{Guid.NewGuid():N}.exe";
            EventLogService.Write(Records.WindowsErrorReport(app));
            var handler = new WindowsErrorReportHandler();

            int count = host.Plugin.Query("Windows Error Report Events", handler.GetSearchQuery(DateTime.Now.AddMinutes(-1)), handler);

            // At least one rather than exactly one, because the minute-long window can also match
            // error reports written by other tests.
            Assert.True(count >= 1);
            Assert.Contains(host.ReadCache().EventsToReport, e => e is WindowsErrorReportEvent reported && reported.Data.AppName == app);
            // Suspend writes the queue to EventLogQueue.json in the data folder, which is where
            // the queued crash is looked for.
            host.Agent.Raise(AgentHost.PowerBroadcastEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.PBT_APMSUSPEND });
            Assert.Contains(app, File.ReadAllText(Path.Combine(host.DataPath, "EventLogQueue.json")));
        }

        [Fact]
        public void Query_RejectsAHandlerThatIsNotAnEventLogHandler()
        {
            using var host = new PluginHost().Start();

            // The query itself is well formed, so the exception comes from the handler argument
            // being a string.
            Assert.Throws<ArgumentException>(() => host.Plugin.Query("x", new WindowsErrorReportHandler().GetSearchQuery(), "not a handler"));
        }

        [Fact]
        public void Upload_ReplyOtherThan200KeepsTheRecords()
        {
            // Nothing listens on the reserved port, so every upload attempt fails.
            using var host = new PluginHost(reachable: false).Start();
            host.Apply(PluginHost.Policy(categories: false, interval: 1));
            int mark = Output.Mark;
            var handler = new WindowsErrorReportHandler();
            string app = $"kept-{Guid.NewGuid():N}.exe";
            EventLogService.Write(Records.WindowsErrorReport(app));

            host.Plugin.Query("Windows Error Report Events", handler.GetSearchQuery(DateTime.Now.AddMinutes(-1)), handler);

            // Split yields one more piece than there are matches, so more than two pieces means at
            // least two upload callbacks were logged.
            Assert.True(Wait.Until(() => Output.Since(mark).Split("HandlePayloadCallback").Length > 2));
            Assert.Contains(host.ReadCache().EventsToReport, e => ((WindowsErrorReportEvent)e).Data.AppName == app);
            // No batch was delivered, so the record stays pending and LastEventTime keeps its
            // default.
            Assert.Equal(default, host.ReadCache().LastEventTime);
        }

        [Fact]
        public void Power_SuspendSavesTheQueueAndResumeLoadsItBack()
        {
            using var host = new PluginHost().Start();
            host.Apply(PluginHost.Policy(categories: false, interval: 3600));
            string queueFile = Path.Combine(host.DataPath, "EventLogQueue.json");
            string app = $"suspended-{Guid.NewGuid():N}.exe";
            // Queued straight into the plug-in's queue. The second argument is false here and true
            // at the end, where the test then waits for an upload despite the hour interval.
            host.Plugin.RawDataList.Enqueue(new GenoaRecord { Guid = Guid.NewGuid(), CreatedTimeStamp = DateTime.Now, Payload = Crash(app) }, false);

            host.Agent.Raise(AgentHost.PowerBroadcastEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.PBT_APMSUSPEND });
            Assert.Contains(app, File.ReadAllText(queueFile));
            // Suspend also saves the cache with a high water mark set.
            Assert.NotEqual(DateTime.MinValue, host.ReadCache().HighWaterMark);
            host.Agent.Raise(AgentHost.PowerBroadcastEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.PBT_APMRESUMESUSPEND });

            // Resume deletes the saved file. The suspended record still reaching the telemetry
            // service after the later enqueue shows the queue came back into memory.
            Assert.False(File.Exists(queueFile));
            host.Plugin.RawDataList.Enqueue(new GenoaRecord { Guid = Guid.NewGuid(), CreatedTimeStamp = DateTime.Now, Payload = Crash("wake.exe") }, true);
            Assert.True(Wait.Until(() => host.Bodies.Contains(app)));
        }

        [Fact]
        public void DependencyCheck_ReportsOnlyWhenAvailabilityChanges()
        {
            using var host = new PluginHost().Start();
            int mark = Output.Mark;

            host.Apply(PluginHost.Policy(categories: false, depCheck: 1));

            // More than three pieces means at least three checks were scheduled, yet exactly one
            // status line may carry the change from false to true: only a change in availability
            // is reported.
            Assert.True(Wait.Until(() => Output.Since(mark).Split("Next dependency check").Length > 3));
            string log = Output.Since(mark);
            Assert.Single(log.Split('\n'), line => line.Contains("DEPENDENCY_STATUS") && line.Contains("\"OldValue\":false,\"NewValue\":true"));
        }

        [Fact]
        public void DependencyCheck_StopDuringALongCheckLetsItEndWithoutRearming()
        {
            using var host = new PluginHost().Start();
            // SlowValue makes one read of this System log record take three seconds, long enough
            // to call Stop while that read runs.
            var slow = new SlowValue();
            EventLogService.Write(new EventRecord { Id = 7, ProviderName = "slow", LogName = "System", Level = 2, Properties = { new EventProperty(slow) } });
            // Armed only after the write so that only a later read pays the delay; Armed back at 0
            // shows a reader has reached the value.
            slow.Armed = 1;
            int mark = Output.Mark;
            host.Apply(PluginHost.Policy(categories: false));
            Assert.True(Wait.Until(() => slow.Armed == 0));

            host.Agent.Stop();

            Assert.True(Wait.Until(() => slow.Done));
            // Leaves time for a check that would rearm to log before the count is taken.
            Thread.Sleep(500);
            // A single piece means no next dependency check line at all since the mark, so the
            // check cut short by Stop scheduled no other.
            Assert.Single(Output.Since(mark).Split("Next dependency check"));
        }

        [Fact]
        public void Stop_StopsWatchersSavesCacheAndRaisesStopped()
        {
            using var host = new PluginHost().Start();
            host.Apply(PluginHost.Policy());
            bool stopped = false;
            host.Plugin.PluginStopped += (_, _) => stopped = true;
            int mark = Output.Mark;

            host.Agent.Stop();
            // Written after Stop; the watchers must no longer pick records up, so no Received new
            // line may follow the mark.
            EventLogService.Write(Records.AppHang($"after-stop-{Guid.NewGuid():N}.exe"));

            // Checked without waiting, so PluginStopped fires and the high water mark is saved
            // before Agent.Stop returns.
            Assert.True(stopped);
            Assert.Equal(Resources.ManagerStateStopped, host.State);
            Assert.DoesNotContain("Received new", Output.Since(mark));
            Assert.NotEqual(DateTime.MinValue, host.ReadCache().HighWaterMark);
        }

        [Fact]
        public void PluginInfo_NamesTheCrawler()
        {
            using var host = new PluginHost().Start();

            var info = host.Plugin.GetAgentPluginInfo();

            Assert.Equal("Event Log Crawler Plugin", info.PluginName);
            Assert.Equal("{2d4da0c2-c664-473a-b38a-fca978e9d6ff}", info.PluginGuid);
            Assert.Equal("1.0.0.0", info.PluginVersion);
            Assert.Equal(Resources.PluginDescriptionEventLog, info.PluginDescription);
            Assert.Equal("No Policy", info.PluginState);
        }

        [Fact]
        public void Cache_ANewPluginOnTheSameFolderResumesFromTheSavedHighWaterMark()
        {
            string dataPath;
            string before = $"before-{Guid.NewGuid():N}.exe";
            EventLogService.Write(Records.AppCrash(before));
            using (var first = new PluginHost().Start())
            {
                dataPath = first.DataPath;
                first.Apply(PluginHost.Policy());
                Assert.True(Wait.Until(() => first.Bodies.Contains(before)));
            }

            // Dated ahead so it stays inside the window however long the catch-up takes to start.
            string after = $"after-{Guid.NewGuid():N}.exe";
            EventLogService.Write(Records.AppCrash(after).Dated(DateTime.Now.AddSeconds(2)));
            // Built on the first host's folder; iteration 1 is read back before this host gets any
            // policy, showing the cache was loaded from disk.
            using var second = new PluginHost(dataPath).Start();
            Assert.Equal(1, second.ReadCache().PolicyIteration);
            second.Apply(PluginHost.Policy(), 1);

            Assert.True(Wait.Until(() => second.Bodies.Contains(after)));
            // Bodies come only from this host's own telemetry service, so the absence of the
            // earlier name shows the catch-up resumed after the saved high water mark rather than
            // rereading the log.
            Assert.DoesNotContain(before, second.Bodies);
        }

        /// <summary>
        /// A record value that, once armed, makes the next reader over the System log take three
        /// seconds, as a slow event log read does.
        /// </summary>
        private sealed class SlowValue
        {
            /// <summary>
            /// An int so Interlocked.Exchange can swap it; the test sets it to 1 and the first
            /// formatting after that resets it to 0.
            /// </summary>
            public int Armed;
            /// <summary>
            /// Volatile because a reader thread sets it while the test thread polls it.
            /// </summary>
            public volatile bool Done;

            public override string ToString()
            {
                // Exchange hands the delay to a single caller even if several readers format the
                // value at once.
                if (Interlocked.Exchange(ref Armed, 0) == 1)
                {
                    Thread.Sleep(3000);
                    Done = true;
                }

                return "slow";
            }
        }

        /// <summary>
        /// Builds a crash payload dated now for records queued by hand.
        /// </summary>
        private static ApplicationCrashEvent Crash(string app) =>
            new ApplicationCrashEvent { Data = new ApplicationCrashEvent.ApplicationCrashEventData { AppName = app, EventTime = DateTime.Now } };
    }
}
