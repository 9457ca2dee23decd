/*
 * Checks the plug-in's policy rules: iteration skipping, invalid and null policies, the version
 * and queue-settings check, and the disabled state. It also checks how the upload queue trims,
 * batches and drops records. Upload tests enqueue into RawDataList before applying the policy, so
 * the first upload starts from a known queue, and they read what the telemetry service received
 * through the host.
 */
using System;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.EventLog;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers;
using System.Diagnostics.Eventing.Reader;
using Xunit;

namespace EventLogPlugin.Tests
{
    /// <summary>
    /// The policy rules of the plug-in and the upload callbacks it hands the queue.
    /// </summary>
    public class PluginRuleTests
    {
        [Fact]
        public void Policy_RepeatedIterationIsSkippedUnlessForced()
        {
            using var host = new PluginHost().Start();
            host.Apply(PluginHost.Policy(categories: false), 5);
            int mark = Output.Mark;

            host.Apply(PluginHost.Policy(enabled: false), 5);
            // Same iteration without force, so the disabling policy is logged as skipped and the
            // plug-in stays active.
            Assert.Contains("Skipping policy process", Output.Since(mark));
            Assert.Equal(Resources.ManagerStateActive, host.State);

            host.Apply(PluginHost.Policy(enabled: false), 5, force: true);
            Assert.Equal(Resources.ManagerStateDisabled, host.State);
        }

        [Fact]
        public void Policy_InvalidOneIsDroppedAndNullOneLeavesNoPolicy()
        {
            using var host = new PluginHost().Start();
            host.Apply(PluginHost.Policy(categories: false), 1);

            // Waits for the drop line in place of the usual end marker; the unparseable policy
            // changes neither the cached iteration nor the state.
            host.Apply("{ not json", 2, until: "dropping policy");
            Assert.Equal(1, host.ReadCache().PolicyIteration);
            Assert.Equal(Resources.ManagerStateActive, host.State);

            // Checked without waiting, so a null policy sets No Policy before OnSetPolicies
            // returns.
            host.Plugin.OnSetPolicies(null, false);
            Assert.Equal(Resources.ManagerStateNoPolicy, host.State);
        }

        [Fact]
        public void IsValid_RejectsOtherVersionsBadTextAndMissingQueueSettings()
        {
            // Not started: IsValid needs only the constructed plug-in.
            using var host = new PluginHost();
            string sound = PluginHost.Policy();

            Assert.True(host.Plugin.IsValid(new PluginPolicy { Policy = sound, PolicyVersion = "2.1" }));
            Assert.False(host.Plugin.IsValid(new PluginPolicy { Policy = sound, PolicyVersion = "2.0" }));
            Assert.False(host.Plugin.IsValid(new PluginPolicy { Policy = "{ not json", PolicyVersion = "2.1" }));
            // Queue settings are required only when the policy is enabled, as the same text with
            // Enabled false passes.
            Assert.False(host.Plugin.IsValid(new PluginPolicy { Policy = "{ \"Enabled\": true }", PolicyVersion = "2.1" }));
            Assert.True(host.Plugin.IsValid(new PluginPolicy { Policy = "{ \"Enabled\": false }", PolicyVersion = "2.1" }));
        }

        [Fact]
        public void Policy_DisabledLeavesTheQueueStopped()
        {
            using var host = new PluginHost().Start();
            host.Apply(PluginHost.Policy(categories: false, interval: 3600), 1);
            host.Apply(PluginHost.Policy(enabled: false), 2);

            // Passed true, yet nothing may arrive within two seconds, because the disabled policy
            // leaves the queue stopped.
            host.Plugin.RawDataList.Enqueue(Record("disabled.exe", DateTime.Now), true);

            Assert.False(Wait.Until(() => host.Received.Length > 0, 2));
        }

        [Fact]
        public void Upload_TrimKeepsTheLowWatermarkNewest()
        {
            using var host = new PluginHost().Start();
            for (int age = 5; age >= 1; age--)
            {
                host.Plugin.RawDataList.Enqueue(Record($"trim-{age}.exe", DateTime.Now.AddMinutes(-age)), false);
            }

            // Five records exceed the high watermark of 3, so the queue is cut to the 2 newest,
            // the low watermark. That sends trim-1 and trim-2, while trim-3 to trim-5 never
            // arrive.
            host.Apply(PluginHost.Policy(categories: false, high: 3, low: 2), 1);

            Assert.True(Wait.Until(() => host.Received.Length > 0));
            string body = host.Received[0];
            Assert.Contains("trim-1.exe", body);
            Assert.Contains("trim-2.exe", body);
            Assert.DoesNotContain("trim-3.exe", body);
            Assert.False(Wait.Until(() => host.Bodies.Contains("trim-5.exe"), 2));
        }

        [Fact]
        public void Upload_BatchStaysWithinTheThresholdButAlwaysTakesItsFirstRecord()
        {
            using var host = new PluginHost().Start();
            host.Plugin.RawDataList.Enqueue(Record("older.exe", DateTime.Now.AddMinutes(-2)), false);
            host.Plugin.RawDataList.Enqueue(Record("newer.exe", DateTime.Now.AddMinutes(-1)), false);

            // A one-byte threshold is smaller than any record, yet each batch still takes one, so
            // the two records go out in two uploads, newest first.
            host.Apply(PluginHost.Policy(categories: false, threshold: 1), 1);

            Assert.True(Wait.Until(() => host.Received.Length >= 2));
            Assert.Contains("newer.exe", host.Received[0]);
            Assert.DoesNotContain("older.exe", host.Received[0]);
            Assert.Contains("older.exe", host.Received[1]);
        }

        [Fact]
        public void Upload_EachDeliveredBatchLeavesOnlyItsOwnEventsPending()
        {
            using var host = new PluginHost().Start();
            // A one-byte threshold gives one event per batch, and a three-second interval leaves
            // time to inspect the cache between the two uploads.
            host.Apply(PluginHost.Policy(categories: false, threshold: 1, interval: 3), 1);
            // Dated five and six seconds ahead so both fall after the query start and carry times
            // that tell them apart.
            DateTime first = DateTime.Now.AddSeconds(5);
            EventLogService.Write(Records.WindowsErrorReport("first-batch.exe").Dated(first));
            EventLogService.Write(Records.WindowsErrorReport("second-batch.exe").Dated(first.AddSeconds(1)));
            var handler = new WindowsErrorReportHandler();

            Assert.Equal(2, host.Plugin.Query("Windows Error Report Events", handler.GetSearchQuery(DateTime.Now), handler));

            Assert.True(Wait.Until(() => host.Received.Length == 1));
            // Whichever record the first upload carried, its time becomes LastEventTime, while the
            // other stays alone in the pending list until the second upload.
            var sent = host.Received[0].Contains("first-batch.exe") ? first : first.AddSeconds(1);
            Assert.True(Wait.Until(() => host.ReadCache().LastEventTime == sent, 2));
            Assert.NotEqual(sent, Assert.Single(host.ReadCache().EventsToReport).DataObject.EventTime);
            Assert.True(Wait.Until(() => host.Received.Length == 2 && host.ReadCache().EventsToReport.Count == 0));
        }

        [Fact]
        public void Upload_RecordThatIsNotAJsonObjectGoesToBadRecords()
        {
            using var host = new PluginHost().Start();
            // A string payload is not a JSON object, so it is logged as corrupted and dropped,
            // while the valid record queued after it is still uploaded.
            host.Plugin.RawDataList.Enqueue(new GenoaRecord { Guid = Guid.NewGuid(), CreatedTimeStamp = DateTime.Now, Payload = "not an object" }, false);
            host.Plugin.RawDataList.Enqueue(Record("good.exe", DateTime.Now.AddMinutes(-1)), false);
            int mark = Output.Mark;

            host.Apply(PluginHost.Policy(categories: false), 1);

            Assert.True(Wait.Until(() => host.Bodies.Contains("good.exe")));
            Assert.Contains("has corrupted data, dropping record", Output.Since(mark));
            Assert.DoesNotContain("not an object", host.Bodies);
        }

        /// <summary>
        /// The creation time doubles as the event time, so the age a test gives sets both.
        /// </summary>
        private static GenoaRecord Record(string app, DateTime created) => new GenoaRecord
        {
            Guid = Guid.NewGuid(),
            CreatedTimeStamp = created,
            Payload = new ApplicationCrashEvent { Data = new ApplicationCrashEvent.ApplicationCrashEventData { AppName = app, EventTime = created } },
        };
    }
}
