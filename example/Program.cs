// Example host: starts the telemetry service stand-in, the agent stand-in with its plug-ins and the
// real EventLogPlugin, then reads commands from standard input, one a line.
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Threading;
using DCF.Common;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.EventLog;

// The data folder and tenant id are required; an optional third argument sets the telemetry port.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <data folder> <tenant id> [port]");
    return 1;
}

// The telemetry listener is built first because the REST manager below is given its URL. It falls
// back to port 5080 when no port is given, and int.Parse throws on a port that is not a number.
using var telemetry = new TelemetryService(args.Length > 2 ? int.Parse(args[2]) : 5080);
var agent = new AgentHost(args[0]);
agent.Add(new DeviceManager(args[1]));
agent.Add(new RestManager(telemetry.Url));
agent.Add(new SystemInfoManager());
agent.Add(new CrashDumpAnalysis());
agent.Add(new AgentDataHandler());
// The plug-in is kept in a local so that policy commands can call it directly. The agent's Start
// and Stop reach it only as a BaseAgentPlugin.
var plugin = new EventLogPlugin(agent);
agent.Add(plugin);
agent.Start();

// Each policy command pre-increments this, so the first policy carries iteration 1 and every later
// one a higher number.
long iteration = 0;
string line;
// ReadLine returns null at the end of input, which ends the loop just as "stop" does, so
// agent.Stop still runs.
while ((line = Console.ReadLine()) != null)
{
    // Removing empty entries lets several spaces separate words, and a blank line gives no words
    // and is skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    if (words[0] == "stop")
    {
        break;
    }

    switch (words[0])
    {
        // Because of the when clauses, a known command with the wrong number of words falls to
        // default and is reported as unknown; for example, "policy" with no file.
        case "policy" when words.Length == 2:
            plugin.OnSetPolicies(new PluginPolicy { Policy = File.ReadAllText(words[1]), PolicyVersion = "2.1", PolicyIteration = ++iteration }, false);
            break;
        case "events" when words.Length == 2:
            // Import writes each event into the in-memory log, and each write also raises every
            // enabled watcher whose query matches.
            Console.WriteLine($"Wrote {EventLogService.Import(words[1])} events from {words[1]}");
            break;
        case "wlan" when words.Length == 3:
            WLanQuery.Connect(Guid.Parse(words[1]), words[2]);
            break;
        case "suspend":
            // Raise runs the handlers registered under this id synchronously on the input thread,
            // and does nothing when none are registered.
            agent.Raise(AgentHost.PowerBroadcastEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.PBT_APMSUSPEND });
            break;
        case "resume":
            agent.Raise(AgentHost.PowerBroadcastEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.PBT_APMRESUMESUSPEND });
            break;
        case "wait" when words.Length == 2:
            // The input thread sleeps, so the upload and watcher threads run meanwhile.
            // double.Parse uses the current culture.
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
            break;
        default:
            Console.WriteLine($"Unknown command, skipped: {line}");
            break;
    }
}

// Stop runs the plug-ins' Stop in reverse order of adding.
agent.Stop();
return 0;
