// Stand-in for the agent program that loads the plug-in, for the other plug-ins it hands in
// (device manager, REST manager, system info, crash dump analysis, agent data handler) and for the
// telemetry service the uploads go to.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

namespace Torritix.Genoa.Agent
{
    public class AgentHost : IAgent
    {
        public const string PowerBroadcastEventId = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";
        private readonly List<object> _plugins = new List<object>();
        private readonly ConcurrentDictionary<string, EventHandler<EventManagerArgs>> _events = new ConcurrentDictionary<string, EventHandler<EventManagerArgs>>();
        private readonly ILog _log = new ConsoleLog("AGENT");

        public AgentHost(string dataPath)
        {
            DataPath = Path.GetFullPath(dataPath);
            Directory.CreateDirectory(DataPath);
        }

        public string DataPath { get; }
        public AgentState State { get; private set; } = AgentState.Stopped;

        public void Add(object plugin) => _plugins.Add(plugin);

        public object FindPluginByType(Type type) => _plugins.FirstOrDefault(type.IsInstanceOfType);

        public IEnumerable<object> FindPluginsByType(Type type) => _plugins.Where(type.IsInstanceOfType).ToList();

        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler) =>
            _events.AddOrUpdate(eventId, handler, (_, existing) => existing + handler);

        public void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler) =>
            _events.AddOrUpdate(eventId, (EventHandler<EventManagerArgs>)null, (_, existing) => existing - handler);

        public void Raise(string eventId, EventManagerArgs args)
        {
            if (_events.TryGetValue(eventId, out EventHandler<EventManagerArgs> handler))
            {
                handler?.Invoke(this, args);
            }
        }

        public void Start()
        {
            State = AgentState.Running;
            _plugins.OfType<BaseAgentPlugin>().ToList().ForEach(plugin => plugin.Start());
        }

        public void Stop()
        {
            State = AgentState.Stopping;
            _plugins.OfType<BaseAgentPlugin>().Reverse().ToList().ForEach(plugin => plugin.Stop());
            State = AgentState.Stopped;
        }

        public void NotifyPluginStateChanged()
        {
            foreach (BaseAgentPlugin plugin in _plugins.OfType<BaseAgentPlugin>())
            {
                var info = plugin.GetAgentPluginInfo();
                _log.Info($"{info.PluginName}: {info.PluginState}");
            }
        }
    }

    public class DeviceManager : IDeviceManager
    {
        public DeviceManager(string tenantId)
        {
            TenantId = tenantId;
        }

        public string TenantId { get; }
    }

    public class RestManager : IRestManager
    {
        public RestManager(string serviceUrl)
        {
            ServiceUrl = serviceUrl;
        }

        public string ServiceUrl { get; }
    }

    public class SystemInfoManager : ISystemInfoMgr
    {
        private readonly ILog _log = new ConsoleLog("SYSINFO");

        public void QueryNetworkAdapters()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                _log.Info($"Network adapter {adapter.Name}: {adapter.NetworkInterfaceType}, {adapter.OperationalStatus}");
            }
        }
    }

    public class CrashDumpAnalysis : ICrashDumpAnalysis
    {
        private readonly ILog _log = new ConsoleLog("CRASHDUMP");

        /// <summary>
        /// A file that starts with MDMP (minidump) or PAGEDU64/PAGEDUMP (kernel dump) is a dump.
        /// </summary>
        public bool Analyze(string crashDumpLocation)
        {
            var header = new byte[8];
            using (FileStream file = File.OpenRead(crashDumpLocation))
            {
                file.ReadAtLeast(header, header.Length, false);
            }

            string signature = Encoding.ASCII.GetString(header);
            bool isDump = signature.StartsWith("MDMP", StringComparison.Ordinal) || signature == "PAGEDU64" || signature == "PAGEDUMP";
            _log.Info($"{crashDumpLocation}: {(isDump ? "crash dump " + signature.TrimEnd('\0') : "not a crash dump")}");
            return isDump;
        }
    }

    public class AgentDataHandler : IAgentDataHandler
    {
    }

    /// <summary>
    /// The telemetry service: an HTTP listener on the loopback address that prints each request's
    /// path and body and answers 200.
    /// </summary>
    public sealed class TelemetryService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TelemetryService(int port)
        {
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }
        public ConcurrentQueue<string> Bodies { get; } = new ConcurrentQueue<string>();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }

                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    string body = await reader.ReadToEndAsync();
                    Console.WriteLine($"TELEMETRY {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {body}");
                    Bodies.Enqueue(body);
                }

                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
