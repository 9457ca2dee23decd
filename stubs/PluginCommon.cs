// Stand-in for the agent's plug-in common assembly: the plug-in base class, inventory notices,
// data models, plug-in interfaces, policies and the plug-in cache. Only the members the Event Log
// Crawler plug-in calls are here.
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading;
using AsmResolver;
using AsmResolver.PE;
using AsmResolver.PE.Win32Resources.Icon;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;

namespace Torritix.Genoa.Agent.Plugin.Common
{
    /// <summary>
    /// A plug-in the agent starts and stops. Between the two a worker calls OnPluginProcess every
    /// ThreadSleepTime milliseconds, or sooner when WakeUpEvent is set.
    /// </summary>
    public abstract class BaseAgentPlugin
    {
        private Thread _worker;
        private volatile bool _stopping;

        protected BaseAgentPlugin(IAgent agent, string logName)
        {
            Agent = agent;
            Log = new ConsoleLog(logName);
        }

        protected IAgent Agent { get; }
        protected ILog Log { get; }
        protected int ThreadSleepTime { get; set; } = 1000;
        protected AutoResetEvent WakeUpEvent { get; } = new AutoResetEvent(false);
        protected abstract string PluginDescription { get; }

        public abstract AgentPluginInfo GetAgentPluginInfo();
        protected abstract void OnPluginStarting();
        protected abstract void OnPluginStopping();
        protected abstract void OnPluginProcess();

        public void Start()
        {
            OnPluginStarting();
            _stopping = false;
            _worker = new Thread(() =>
            {
                while (!_stopping)
                {
                    WakeUpEvent.WaitOne(ThreadSleepTime);
                    if (!_stopping)
                    {
                        OnPluginProcess();
                    }
                }
            }) { IsBackground = true };
            _worker.Start();
        }

        public void Stop()
        {
            _stopping = true;
            WakeUpEvent.Set();
            _worker?.Join();
            OnPluginStopping();
        }
    }

    public class PluginIdentity
    {
        public PluginIdentity(string guid, string apiVersion)
        {
            Guid = guid;
            ApiVersion = apiVersion;
        }

        public string Guid { get; }
        public string ApiVersion { get; }
    }

    public static class PluginLookup
    {
        public static readonly PluginIdentity EventLog = new PluginIdentity("{2d4da0c2-c664-473a-b38a-fca978e9d6ff}", "1.0");
    }

    /// <summary>
    /// Stands in for the channel to the inventory plug-in: each notice is logged with its payload.
    /// </summary>
    public class InventoryNotifier
    {
        private readonly string _pluginGuid;
        private readonly Func<ILog> _logCtx;

        /// <summary>
        /// In this stub the agent and plug-in info go unused. A notice only reaches the log
        /// returned by logCtx, tagged with pluginGuid.
        /// </summary>
        public InventoryNotifier(IAgent agent, AgentPluginInfo info, string pluginGuid, Func<ILog> logCtx)
        {
            _pluginGuid = pluginGuid;
            _logCtx = logCtx;
        }

        public void NotifyInventoryPlugin(InventoryNotification notification)
        {
            _logCtx()?.Info($"Inventory notification from {_pluginGuid}: {notification.type} {JsonConvert.SerializeObject(notification.NotificationPayload)}");
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    public class PluginPolicy
    {
        public string Policy { get; set; }
        public string PolicyVersion { get; set; }
        public long PolicyIteration { get; set; }
    }

    public enum InventoryNotificationType
    {
        NONE,
        POLICY_INFORMATION,
        DEPENDENCY_STATUS,
    }

    public class InventoryNotification
    {
        public InventoryNotificationType type { get; set; }
        public object NotificationPayload { get; set; }
    }

    public class ChangedInfo
    {
        public ChangedInfo(string name, object oldValue, object newValue)
        {
            Name = name;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string Name { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public class UniqueId
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    public class PayloadData
    {
        public PayloadData(UniqueId payloadId)
        {
            PayloadId = payloadId;
        }

        public UniqueId PayloadId { get; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IDeviceManager
    {
        string TenantId { get; }
    }

    public interface ISystemInfoMgr
    {
        void QueryNetworkAdapters();
    }

    public interface ICrashDumpAnalysis
    {
        bool Analyze(string crashDumpLocation);
    }

    public interface IRestManager
    {
        string ServiceUrl { get; }
    }

    public interface IEventLogMgr
    {
        int Query(string queryName, EventLogQuery query, object handler = null);
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy
{
    public interface IReceivesPolicy
    {
        void OnSetPolicies(object newPolicies, bool forceApply);
        bool IsValid(PluginPolicy rawPolicy);
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.EventLog
{
    public class EventLogPolicy_V2_1
    {
        public bool Enabled { get; set; }
        public uint SecondsPerDepCheck { get; set; }
        public int MaxCollectionDays { get; set; }
        public bool EnableApplicationCrash { get; set; }
        public bool EnableApplicationHang { get; set; }
        public bool EnableSystemCrash { get; set; }
        public bool EnableUnexpectedShutdown { get; set; }
        public bool EnableWiFiConnect { get; set; }
        public bool EnableWirelessSecurity { get; set; }
        public GenoaQueueSettings EventLogQueue { get; set; }
    }

    public class EventLogPolicyManagement
    {
        public const string SupportedVersion = "2.1";
        private readonly ILog _log;

        private EventLogPolicyManagement(ILog log)
        {
            _log = log;
        }

        public static EventLogPolicyManagement GetInstance(ILog log) => new EventLogPolicyManagement(log);

        /// <summary>
        /// Returns the policy as version 2.1, or null (logged) when it doesn't parse, has another
        /// version, or is enabled without sound queue settings.
        /// </summary>
        public EventLogPolicy_V2_1 ValidateAndMigrate(PluginPolicy rawPolicy)
        {
            if (rawPolicy?.PolicyVersion != SupportedVersion)
            {
                _log?.Error($"Event log policy version {rawPolicy?.PolicyVersion} is not supported");
                return null;
            }

            EventLogPolicy_V2_1 policy;
            try
            {
                policy = JsonConvert.DeserializeObject<EventLogPolicy_V2_1>(rawPolicy.Policy ?? string.Empty);
            }
            catch (JsonException ex)
            {
                _log?.Error($"Event log policy does not parse: {ex.Message}");
                return null;
            }

            GenoaQueueSettings queue = policy?.EventLogQueue;
            if (policy == null || (policy.Enabled && (queue == null || string.IsNullOrWhiteSpace(queue.Api)
                || queue.LowWatermark <= 0 || queue.HighWatermark < queue.LowWatermark
                || queue.MemoryThresholdInBytes <= 0 || queue.UploadIntervalSeconds <= 0)))
            {
                _log?.Error("Event log policy is empty or its queue settings are not sound");
                return null;
            }

            return policy;
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public interface IPolicyReceiverPluginData
    {
        long PolicyIteration { get; set; }
    }

    /// <summary>
    /// Holds a plug-in's cached data, loaded from and saved to a JSON file in the agent's data
    /// folder, and read or changed under a lock.
    /// </summary>
    public abstract class BasePluginDataUtility<T> where T : class, new()
    {
        private readonly object _sync = new object();
        private readonly ILog _log;
        private readonly string _path;
        private readonly T _data;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            _log = log;
            Directory.CreateDirectory(agent.DataPath);
            _path = Path.Combine(agent.DataPath, PluginCacheIdentifier + ".json");
            _data = Load();
        }

        protected abstract string PluginCacheIdentifier { get; }

        public void UpdatePluginData(Action<T> update)
        {
            lock (_sync)
            {
                update(_data);
            }
        }

        public TResult ReadPluginData<TResult>(Func<T, TResult> read)
        {
            lock (_sync)
            {
                return read(_data);
            }
        }

        /// <summary>
        /// Writes a temporary file and moves it over the cache, so a failed write never leaves a
        /// half-written cache behind.
        /// </summary>
        public void SecureSavePluginCache()
        {
            lock (_sync)
            {
                string temp = _path + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(_data, Formatting.Indented));
                File.Move(temp, _path, true);
            }
        }

        private T Load()
        {
            if (!File.Exists(_path))
            {
                return new T();
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(_path)) ?? new T();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                _log?.Error($"Failed to read plugin cache {_path}: {ex.Message}");
                return new T();
            }
        }
    }

    public static class AppIcon
    {
        /// <summary>
        /// Returns the executable's first icon group as a Base64 .ico file, or null (logged) when
        /// the file has no icon or can't be read.
        /// </summary>
        public static string GetIcon(string path, ILog log)
        {
            try
            {
                PEImage image = PEImage.FromFile(path);
                IconGroup group = image.Resources == null ? null : IconResource.FromDirectory(image.Resources, IconType.Icon)?.Groups.FirstOrDefault();
                if (group == null)
                {
                    log?.Debug($"No icon in \"{path}\"");
                    return null;
                }

                List<byte[]> images = group.Icons.Select(icon => icon.PixelData.WriteIntoArray()).ToList();
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write((ushort)0);
                    writer.Write((ushort)1);
                    writer.Write((ushort)images.Count);
                    int offset = 6 + 16 * images.Count;
                    for (int i = 0; i < images.Count; i++)
                    {
                        IconEntry icon = group.Icons[i];
                        writer.Write(icon.Width);
                        writer.Write(icon.Height);
                        writer.Write(icon.ColorCount);
                        writer.Write((byte)0);
                        writer.Write(icon.Planes);
                        writer.Write(icon.BitsPerPixel);
                        writer.Write(images[i].Length);
                        writer.Write(offset);
                        offset += images[i].Length;
                    }

                    images.ForEach(writer.Write);
                    writer.Flush();
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                log?.Debug($"Unable to read the icon of \"{path}\": {ex.Message}");
                return null;
            }
        }
    }
}
