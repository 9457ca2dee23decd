/*
 * Tests of what each event handler's ParseEvent builds from a record made by the Records helpers,
 * and when it returns null, plus the query text from GetSearchString. Handlers read static
 * members: a log callback, the device manager whose tenant is added before hashing, the system
 * information manager and the crash dump analysis. The constructor resets the log callbacks and
 * both device managers before each test, since some tests set them to an empty tenant or null.
 * NetworkProfileHandler.SystemInfoMgr and SystemCrashEvent.CrashDumpAnalysis are set only by the
 * tests that use them.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using DCF.Common;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.EventLog.Common;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers;
using Xunit;

namespace EventLogPlugin.Tests
{
    /// <summary>
    /// What each handler reads from a record, and the branches where it gives nothing.
    /// </summary>
    public class HandlerTests
    {
        /// <summary>
        /// Appended to each SSID or BSSID before hashing, so the expected hashes are built the same
        /// way.
        /// </summary>
        private const string Tenant = "tenant-7";

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test and undoes
        /// the static changes an earlier test made.
        /// </summary>
        public HandlerTests()
        {
            ILog log = new ConsoleLog("TEST");
            ApplicationCrashHandler.LogCtx = () => log;
            ApplicationHangHandler.LogCtx = () => log;
            WiFiConnectHandler.LogCtx = () => log;
            WirelessSecurityHandler.LogCtx = () => log;
            WiFiConnectHandler.DeviceManager = new DeviceManager(Tenant);
            WirelessSecurityHandler.DeviceManager = new DeviceManager(Tenant);
        }

        [Fact]
        public void AppCrash_ReadsTheRecordTheStatusNameAndTheProcessFile()
        {
            // The plug-in's own assembly serves as the faulting process file, so the version and
            // product name below come from a real file, and no icon is expected from it.
            string path = typeof(Torritix.Genoa.Agent.Plugin.EventLog.EventLogPlugin).Assembly.Location;

            var crash = (ApplicationCrashEvent)new ApplicationCrashHandler().ParseEvent(Records.AppCrash("crash.exe", path).Dated(DateTime.Now));

            Assert.Equal("crash.exe", crash.Data.AppName);
            Assert.Equal("app.dll", crash.Data.ModuleName);
            // The text c0000005 is read as hex and named through the NT status table. The offset
            // 1a2b comes back with a 0x prefix.
            Assert.Equal(0xC0000005, crash.Data.ExceptionCode);
            Assert.Equal("STATUS_ACCESS_VIOLATION", crash.Data.ExceptionCodeString);
            Assert.Equal("0x1a2b", crash.Data.FaultOffsetStr);
            Assert.Equal("1.0.0.0", crash.Data.FaultingProcessVersion);
            Assert.Equal("EventLogPlugin", crash.Data.FaultingProcessProductName);
            Assert.Null(crash.Data.Base64Icon);
        }

        [Fact]
        public void AppCrashAndHang_RejectBadModuleInfoAndTooFewProperties()
        {
            // A record whose first value is bad_module_info gives no event.
            Assert.Null(new ApplicationCrashHandler().ParseEvent(Records.AppCrash("bad_module_info")));
            // Ten values are too few for a crash record, where eleven are read. Eight are too few
            // for a hang record.
            Assert.Null(new ApplicationCrashHandler().ParseEvent(Records.Make(1000, "Application Error", "Application", "a.exe", "1", "2", "3", "4", "5", "c0000005", "7", "8", "9")));
            Assert.Null(new ApplicationHangHandler().ParseEvent(Records.Make(1002, "Application Hang", "Application", "a.exe", "1", "2", "3", "4", "5", "6", "7")));
        }

        [Fact]
        public void AppHang_ReadsTheRecord()
        {
            var hang = (ApplicationHangEvent)new ApplicationHangHandler().ParseEvent(Records.AppHang("hang.exe").Dated(DateTime.Now));

            Assert.Equal("hang.exe", hang.Data.AppName);
            // The process id stays as the record's hex text, with no 0x prefix added, unlike the
            // fault offset.
            Assert.Equal("1a2c", hang.Data.ProcessId);
            Assert.Equal(@"C:\app.exe", hang.Data.ApplicationPath);
            Assert.Equal("relative", hang.Data.FaultingPackageRelativeId);
        }

        [Fact]
        public void SystemCrash_SplitsTheBugcheckAndAnalysesAnExistingDump()
        {
            // The dump named in the record must exist for further analysis to be needed. Here it
            // holds the text PAGEDU64.
            string dump = Path.GetTempFileName();
            File.WriteAllText(dump, "PAGEDU64");
            SystemCrashEvent.CrashDumpAnalysis = new CrashDumpAnalysis();

            // Bugcheck text with a code and four parameters. The code 0x9F is named through the
            // bugcheck table, and each parameter is kept as its own text.
            var crash = (SystemCrashEvent)new SystemCrashHandler().ParseEvent(SystemCrash("0x0000009f (0x0000000000000003, 0xffffe00012345678, 0x0000000000000000, 0xffffe00087654321)", dump));

            Assert.Equal(0x9Fu, crash.Data.BugcheckCode);
            Assert.Equal("DRIVER_POWER_STATE_FAILURE", crash.Data.BugcheckCodeString);
            Assert.Equal("0x0000000000000003", crash.Data.BugcheckParameter1Str);
            Assert.Equal("0xffffe00087654321", crash.Data.BugcheckParameter4Str);
            Assert.True(crash.NeedsFurtherAnalysis);
            // A default token cannot be cancelled. Result blocks until the analysis of the dump
            // above finishes.
            Assert.True(crash.PerformFurtherAnalysis(default).Result);
        }

        [Fact]
        public void SystemCrash_TextThatDoesNotSplitIntoTenPartsLeavesTheBugcheckUnset()
        {
            // Only two parameters are given, so the text doesn't split into ten parts, every
            // bugcheck field keeps its default and no further analysis is asked for.
            var crash = (SystemCrashEvent)new SystemCrashHandler().ParseEvent(SystemCrash("0x0000009f (0x3, 0x4)", "missing.dmp"));

            Assert.Equal(0u, crash.Data.BugcheckCode);
            Assert.Null(crash.Data.BugcheckParameter1Str);
            Assert.False(crash.NeedsFurtherAnalysis);
        }

        /// <summary>
        /// The bugcheck is checked first. 159 (0x9F) gives BugCheck whatever the power button value
        /// is. With bugcheck 0, a nonzero power button time gives HardReset, and with both at zero
        /// the type is RandomRestart.
        /// </summary>
        [Theory]
        [InlineData("159", "0", UnexpectedShutdownEvent.UnexpectedShutdownTypes.BugCheck)]
        [InlineData("0", "133790000000000000", UnexpectedShutdownEvent.UnexpectedShutdownTypes.HardReset)]
        [InlineData("0", "0", UnexpectedShutdownEvent.UnexpectedShutdownTypes.RandomRestart)]
        public void UnexpectedShutdown_TypeFollowsBugcheckThenPowerButton(string bugcheck, string powerButton, UnexpectedShutdownEvent.UnexpectedShutdownTypes type)
        {
            var shutdown = (UnexpectedShutdownEvent)new UnexpectedShutdownHandler().ParseEvent(Shutdown(bugcheck, powerButton, "0"));

            Assert.Equal((ushort)type, shutdown.Data.UnexpectedShutdownType);
        }

        [Fact]
        public void UnexpectedShutdown_NamesOnlyANonzeroBootStatus()
        {
            // 3221225473 is 0xC0000001, named STATUS_UNSUCCESSFUL. The second value, 255, is
            // printed as an eight-digit parameter, 0x000000ff.
            var failed = (UnexpectedShutdownEvent)new UnexpectedShutdownHandler().ParseEvent(Shutdown("159", "0", "3221225473"));
            var clean = (UnexpectedShutdownEvent)new UnexpectedShutdownHandler().ParseEvent(Shutdown("159", "0", "0"));

            Assert.Equal("STATUS_UNSUCCESSFUL", failed.Data.BootAppStatusString);
            Assert.Equal("0x000000ff", failed.Data.BugcheckParameter1Str);
            Assert.Equal("DRIVER_POWER_STATE_FAILURE", failed.Data.BugcheckCodeString);
            // A boot status of 0 is left unnamed.
            Assert.Null(clean.Data.BootAppStatusString);
        }

        [Fact]
        public void WiFiConnect_HashesTheSsidWithTheTenantAndNeedsATenant()
        {
            // The fifth value, HomeNet, is the SSID. It is hashed with the tenant appended.
            var connect = (WiFiConnectEvent)new WiFiConnectHandler().ParseEvent(WiFi(8001, "{guid}", "desc", "mode", "profile", "HomeNet", "a", "b", "c", "d"));
            Assert.Equal(Base64Hash.Hash("HomeNet" + Tenant), connect.Data.SsidHashBase64);

            // An empty tenant makes the handler return null. The constructor restores the tenant
            // for later tests.
            WiFiConnectHandler.DeviceManager = new DeviceManager("");
            Assert.Null(new WiFiConnectHandler().ParseEvent(WiFi(8001, "{guid}", "desc", "mode", "profile", "HomeNet", "a", "b", "c", "d")));
        }

        [Fact]
        public void WirelessSecurity_HashesSsidAndTheConnectedBssid()
        {
            var connected = Guid.NewGuid();
            // Registers a BSSID in the WLanQuery stub for a new interface GUID, which the record
            // carries as its second value.
            WLanQuery.Connect(connected, "00:11:22:33:44:55");

            var known = (WirelessSecurityEvent)new WirelessSecurityHandler().ParseEvent(WiFi(11005, "desc", connected.ToString(), "0x3", "HomeNet"));
            // An interface with no BSSID gives an empty string, and a blank SSID does too. Each
            // gives an empty hash field, not the hash of the tenant alone.
            var unknown = (WirelessSecurityEvent)new WirelessSecurityHandler().ParseEvent(WiFi(11005, "desc", Guid.NewGuid().ToString(), "0x3", " "));

            Assert.Equal(Base64Hash.Hash("HomeNet" + Tenant), known.Data.SsidHashBase64);
            Assert.Equal(Base64Hash.Hash("00:11:22:33:44:55" + Tenant), known.Data.BssidHashBase64);
            Assert.Equal("", unknown.Data.SsidHashBase64);
            Assert.Equal("", unknown.Data.BssidHashBase64);
        }

        [Fact]
        public void WirelessSecurity_DropsOldRecordsAndRecordsWithoutATenant()
        {
            // A record 61 seconds old is dropped, so only records about a minute old or newer are
            // parsed.
            var old = WiFi(11005, "desc", Guid.NewGuid().ToString(), "0x3", "HomeNet").Dated(DateTime.Now.AddSeconds(-61));
            Assert.Null(new WirelessSecurityHandler().ParseEvent(old));
            Assert.Null(new WirelessSecurityHandler().ParseEvent(WiFi(11005, "desc", Guid.NewGuid().ToString(), "0x3")));

            WirelessSecurityHandler.DeviceManager = null;
            Assert.Null(new WirelessSecurityHandler().ParseEvent(WiFi(11005, "desc", Guid.NewGuid().ToString(), "0x3", "HomeNet")));
        }

        [Fact]
        public void NetworkProfile_RefreshesAdaptersOnConnectAndNeedsSystemInfo()
        {
            var systemInfo = new CountingSystemInfo();
            NetworkProfileHandler.SystemInfoMgr = systemInfo;

            Assert.Null(new NetworkProfileHandler().ParseEvent(Records.NetworkProfile("1")));
            new NetworkProfileHandler().ParseEvent(Records.NetworkProfile("0"));
            Assert.Null(new NetworkProfileHandler().ParseEvent(Records.Make(10000, "Microsoft-Windows-NetworkProfile", "Microsoft-Windows-NetworkProfile/Operational", "Net", "desc", "{guid}", "1", "1")));
            Assert.Equal(1, systemInfo.Queries);

            NetworkProfileHandler.SystemInfoMgr = null;
            Assert.Throws<NullReferenceException>(() => new NetworkProfileHandler().ParseEvent(Records.NetworkProfile("1")));
        }

        [Fact]
        public void WindowsErrorReport_ReadsAppCrashReportsOnly()
        {
            // The helper's default report type is APPCRASH, the same value the query text filters
            // on. The exception code 0xC0000409 is the stack buffer overrun status.
            var report = (WindowsErrorReportEvent)new WindowsErrorReportHandler().ParseEvent(Records.WindowsErrorReport("wer.exe").Dated(DateTime.Now));

            Assert.Equal("wer.exe", report.Data.AppName);
            Assert.Equal(0xC0000409, report.Data.ExceptionCode);
            Assert.Equal(@"C:\WER\folder", report.Data.WerFolder);
            // Any report type other than APPCRASH gives null.
            Assert.Null(new WindowsErrorReportHandler().ParseEvent(Records.WindowsErrorReport("wer.exe", "APPHANG")));
        }

        /// <summary>
        /// Each handler selects one event id from one provider in one log. Only the error report
        /// handler adds a data filter.
        /// </summary>
        [Theory]
        [InlineData(typeof(ApplicationCrashHandler), "Application", 1000, "Application Error", "")]
        [InlineData(typeof(ApplicationHangHandler), "Application", 1002, "Application Hang", "")]
        [InlineData(typeof(SystemCrashHandler), "System", 1001, "Microsoft-Windows-WER-SystemErrorReporting", "")]
        [InlineData(typeof(UnexpectedShutdownHandler), "System", 41, "Microsoft-Windows-Kernel-Power", "")]
        [InlineData(typeof(WiFiConnectHandler), "Microsoft-Windows-WLAN-AutoConfig/Operational", 8001, "Microsoft-Windows-WLAN-AutoConfig", "")]
        [InlineData(typeof(WirelessSecurityHandler), "Microsoft-Windows-WLAN-AutoConfig/Operational", 11005, "Microsoft-Windows-WLAN-AutoConfig", "")]
        [InlineData(typeof(NetworkProfileHandler), "Microsoft-Windows-NetworkProfile/Operational", 10000, "Microsoft-Windows-NetworkProfile", "")]
        [InlineData(typeof(WindowsErrorReportHandler), "Application", 1001, "Windows Error Reporting", "Data =\"APPCRASH\"")]
        public void QueryText_SelectsTheHandlersEventFromItsLogSinceTheMark(Type handlerType, string path, int id, string provider, string extra)
        {
            var handler = (EventLogHandler)Activator.CreateInstance(handlerType);

            // A null mark gives a live query with no time bound. A mark one minute back gives a
            // bound of about 60000 ms, and the upper end of the range allows for delay between the
            // two DateTime.Now reads.
            string live = handler.GetSearchString(null, null);
            string since = handler.GetSearchString(DateTime.Now.AddMinutes(-1), null);

            foreach (string text in new[] { live, since })
            {
                Assert.StartsWith($"<Select Path=\"{path}\">", text);
                Assert.Contains($"EventID={id}", text);
                Assert.Contains($"Provider[@Name=\"{provider}\"]", text);
                Assert.Contains(extra, text);
            }

            Assert.DoesNotContain("timediff", live);
            Assert.InRange(double.Parse(Regex.Match(since, @"timediff\(@SystemTime\) &lt;= ([\d.]+)").Groups[1].Value), 60000, 65000);
            Assert.Contains("file:///tmp/events.xml", handler.GetSearchString(null, "/tmp/events.xml"));
        }

        /// <summary>
        /// The values are the bugcheck text, the dump path and a report id, in that order.
        /// </summary>
        private static System.Diagnostics.Eventing.Reader.EventRecord SystemCrash(string bugcheck, string dump) =>
            Records.Make(1001, "Microsoft-Windows-WER-SystemErrorReporting", "System", bugcheck, dump, "report");

        /// <summary>
        /// The first value is the bugcheck. The second, 255, becomes parameter 1. The power button
        /// time is the seventh value and the boot status the eighth.
        /// </summary>
        private static System.Diagnostics.Eventing.Reader.EventRecord Shutdown(string bugcheck, string powerButton, string bootStatus) =>
            Records.Make(41, "Microsoft-Windows-Kernel-Power", "System", bugcheck, "255", "0", "0", "0", "0", powerButton, bootStatus, "0", "false", "0", "0", "false", "0");

        private static System.Diagnostics.Eventing.Reader.EventRecord WiFi(int id, params string[] data) =>
            Records.Make(id, "Microsoft-Windows-WLAN-AutoConfig", "Microsoft-Windows-WLAN-AutoConfig/Operational", data).Dated(DateTime.Now);

        /// <summary>
        /// Counts QueryNetworkAdapters calls so the test can tell which records trigger a refresh.
        /// </summary>
        private sealed class CountingSystemInfo : ISystemInfoMgr
        {
            public int Queries { get; private set; }

            public void QueryNetworkAdapters() => Queries++;
        }
    }
}
