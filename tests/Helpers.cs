/*
 * Builds the agent for the event log plug-in tests and the means to watch it. PluginHost registers
 * the supporting plug-ins, a TelemetryService on a free loopback port whose URL RestManager is
 * given, and the plug-in itself. Output captures console text, Wait polls a condition and Records
 * builds event log entries. A test constructs a host, calls Start and delivers a policy with
 * Apply. It then checks uploads through Received or Bodies, the saved cache through ReadCache and
 * log text after an Output mark. Parallel runs are disabled for the assembly, because Output is
 * one process-wide buffer behind a global Console.SetOut and would mix the lines of concurrent
 * tests.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy.EventLog;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.EventLog;
using Torritix.Genoa.Agent.Plugin.EventLog.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EventLogPlugin.Tests
{
    /// <summary>
    /// The agent with its stand-in plug-ins, a telemetry service on a free loopback port and the
    /// real plug-in, started as the agent starts it.
    /// </summary>
    internal sealed class PluginHost : IDisposable
    {
        public const string Tenant = "tenant-1";
        /// <summary>
        /// Null when the host is built unreachable; Received and Bodies dereference it, so tests of
        /// such a host must not read them.
        /// </summary>
        private readonly TelemetryService _telemetry;

        /// <summary>
        /// A null dataPath gives each host its own temporary folder named with a new GUID, while
        /// passing an earlier host's folder makes this one read that host's saved cache. With
        /// reachable false the port is still reserved and handed to RestManager, but nothing
        /// listens on it, so uploads fail.
        /// </summary>
        public PluginHost(string dataPath = null, bool reachable = true, Type missing = null)
        {
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "evtlog-" + Guid.NewGuid());
            int port = FreePort();
            _telemetry = reachable ? new TelemetryService(port) : null;
            Agent = new AgentHost(DataPath);
            object[] plugins =
            {
                new DeviceManager(Tenant), new RestManager($"http://127.0.0.1:{port}/"), new SystemInfoManager(),
                new CrashDumpAnalysis(), new AgentDataHandler(),
            };
            // IsInstanceOfType drops every plug-in assignable to the missing type, so passing an
            // interface removes whichever instance implements it; a null type keeps all five.
            foreach (object plugin in plugins.Where(p => missing == null || !missing.IsInstanceOfType(p)))
            {
                Agent.Add(plugin);
            }

            Plugin = new Torritix.Genoa.Agent.Plugin.EventLog.EventLogPlugin(Agent);
            Agent.Add(Plugin);
        }

        public string DataPath { get; }
        public AgentHost Agent { get; }
        public Torritix.Genoa.Agent.Plugin.EventLog.EventLogPlugin Plugin { get; }
        /// <summary>
        /// ToArray snapshots the bodies received so far; Bodies joins them with newlines so one
        /// Contains call searches every upload.
        /// </summary>
        public string[] Received => _telemetry.Bodies.ToArray();
        public string Bodies => string.Join("\n", Received);
        public string State => Plugin.GetAgentPluginInfo().PluginState;

        public PluginHost Start()
        {
            Agent.Start();
            return this;
        }

        /// <summary>
        /// Serializes a version 2.1 policy. Here categories switches all six event categories
        /// together, interval is the upload period in seconds, high and low are the queue
        /// watermarks, threshold is the byte limit of a batch and depCheck is the dependency check
        /// period in seconds.
        /// </summary>
        public static string Policy(bool enabled = true, bool categories = true, int interval = 1, int high = 500, int low = 300, int threshold = 1000000, uint depCheck = 300)
        {
            return JsonConvert.SerializeObject(new EventLogPolicy_V2_1
            {
                Enabled = enabled,
                SecondsPerDepCheck = depCheck,
                MaxCollectionDays = 7,
                EnableApplicationCrash = categories,
                EnableApplicationHang = categories,
                EnableSystemCrash = categories,
                EnableUnexpectedShutdown = categories,
                EnableWiFiConnect = categories,
                EnableWirelessSecurity = categories,
                EventLogQueue = new GenoaQueueSettings
                {
                    Api = "api/telemetry", HighWatermark = high, LowWatermark = low, MemoryThresholdInBytes = threshold, UploadIntervalSeconds = interval,
                },
            });
        }

        /// <summary>
        /// Delivers the policy and waits until the plug-in logs that it has finished processing it.
        /// </summary>
        public void Apply(string policy, long iteration = 1, bool force = false, string until = "ProcessPluginPolicy - End")
        {
            // The mark is taken before delivery so only lines logged for this policy count;
            // without it, the end line of an earlier Apply would end the wait at once.
            int mark = Output.Mark;
            Plugin.OnSetPolicies(new PluginPolicy { Policy = policy, PolicyVersion = "2.1", PolicyIteration = iteration }, force);
            // Fails the test if the marker is not logged within Wait's default 20 seconds; callers
            // expecting a rejected policy pass another marker, such as the drop line.
            Assert.True(Wait.Until(() => Output.Since(mark).Contains(until)));
        }

        /// <summary>
        /// A fresh EventLogDataUtility reads the plug-in data on each call, and the identity
        /// selector returns the whole cache object.
        /// </summary>
        public EventLogPluginData ReadCache() => new EventLogDataUtility(Agent, new ConsoleLog("TEST")).ReadPluginData(cache => cache);

        public void Dispose()
        {
            // Some tests stop the agent themselves, so Stop is called only while it is still
            // running.
            if (Agent.State == Torritix.Client.Framework.Interfaces.AgentState.Running)
            {
                Agent.Stop();
            }

            _telemetry?.Dispose();
        }

        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port; the listener is stopped
        /// straight away so the telemetry service can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Checks the condition before each 50 ms sleep and returns false once it is still false
        /// past the deadline, so it runs at least once even with zero seconds. With seconds 2 it is
        /// polled about 40 times. Tests pair a false result with a short limit to assert that
        /// something did not happen.
        /// </summary>
        public static bool Until(Func<bool> condition, double seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }
    }

    /// <summary>
    /// Everything the logs write to standard output, so tests can look for what the plug-in logged.
    /// </summary>
    internal static class Output
    {
        private static readonly StringBuilder Text = new StringBuilder();

        /// <summary>
        /// Runs on the first use of Output and redirects the console for the whole process; text
        /// written before that is not captured, and nothing here clears the buffer.
        /// </summary>
        static Output()
        {
            Console.SetOut(TextWriter.Synchronized(new StringWriter(Text)));
        }

        public static int Mark
        {
            get
            {
                // StringBuilder is not thread-safe and plug-in threads keep logging, so reads lock
                // Console.Out, the synchronized writer set here, to avoid seeing a write half
                // done.
                lock (Console.Out)
                {
                    return Text.Length;
                }
            }
        }

        public static string Since(int mark)
        {
            lock (Console.Out)
            {
                // The buffer only grows, so any earlier mark stays in range; with mark 120 and
                // length 200 this returns the last 80 characters.
                return Text.ToString(mark, Text.Length - mark);
            }
        }
    }

    internal static class Records
    {
        /// <summary>
        /// Every record gets level 2, and the data strings become its properties in the order
        /// given.
        /// </summary>
        public static EventRecord Make(int id, string provider, string log, params string[] data) => new EventRecord
        {
            Id = id,
            ProviderName = provider,
            LogName = log,
            Level = 2,
            Properties = data.Select(value => new EventProperty(value)).ToList(),
        };

        public static EventRecord AppCrash(string appName, string processPath = "") =>
            Make(1000, "Application Error", "Application", appName, "1.2.3.4", "0", "app.dll", "5.6.7.8", "0", "c0000005", "1a2b", "0", "0", processPath);

        public static EventRecord AppHang(string appName) =>
            Make(1002, "Application Hang", "Application", appName, "2.0", "1a2c", "start", "60", @"C:\app.exe", "report", "package", "relative");

        /// <summary>
        /// The application name is the sixth property and the report type the third.
        /// </summary>
        public static EventRecord WindowsErrorReport(string appName, string type = "APPCRASH") =>
            Make(1001, "Windows Error Reporting", "Application", "0", "5", type, "0", "0", appName, "3.0", "0", "mod.dll", "4.0", "0", "c0000409", "00ff", "0", "0", "0", @"C:\WER\folder");

        /// <summary>
        /// The first property carries a new GUID so each call gives a distinct name; connected is
        /// the sixth property.
        /// </summary>
        public static EventRecord NetworkProfile(string connected) =>
            Make(10000, "Microsoft-Windows-NetworkProfile", "Microsoft-Windows-NetworkProfile/Operational", "Net " + Guid.NewGuid(), "desc", "{guid}", "1", "1", connected);

        /// <summary>
        /// Sets TimeCreated on the record itself and returns it, so the call chains after a Records
        /// factory.
        /// </summary>
        public static EventRecord Dated(this EventRecord record, DateTime time)
        {
            record.TimeCreated = time;
            return record;
        }
    }
}
