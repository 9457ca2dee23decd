/*
 * Collects Windows event log entries chosen by a received policy and uploads them in batches
 * through a background record queue. Startup looks up peer plugins and sets a state, which policy
 * processing later moves to Active or Disabled. Each applied enabled policy re-registers live
 * watchers, runs catch-up searches from a persisted high-water mark, restarts the queue and starts
 * a periodic event log availability check. New entries go both to a cached pending list and to the
 * queue, and a successful upload removes them from that list and advances the last event time.
 * Suspend, resume and stop persist the queue and the cache.
 */
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.Common.Policy.EventLog;
using Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers;
using Torritix.Genoa.Agent.Plugin.EventLog.Utilities;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Genoa.Agent.Plugin.EventLog
{
    [PluginAttribute("{2d4da0c2-c664-473a-b38a-fca978e9d6ff}", "Event Log Crawler Plugin", Version = "1.0")]
    [PluginRequires(Id = "{5BAA2148-66DD-4460-BFA3-E6EA38BED598}", Version = "1.0")]
    [PluginRequires(Id = "{6D5932FF-4BB6-47E7-B486-D233E7991ABC}", Version = "1.0")]
    [PluginRequires(Id = "{E1BD7937-B421-43D2-B44A-2275B00BCDEF}", Version = "1.0")]
    [PluginRequires(Id = "{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}", Version = "1.0")]
    public sealed class EventLogPlugin : BaseAgentPlugin, IEventLogMgr, IReceivesPolicy
    {
        /// <summary>
        /// Lock for _managerState and _eventLogPolicy. SetManagerState, GetAgentPluginInfo, Query
        /// and ProcessPolicy take it when they read or replace these fields.
        /// </summary>
        private readonly object _syncObject = new object();
        /// <summary>
        /// File version of the executing assembly, read once in the constructor and reported as the
        /// plugin version.
        /// </summary>
        private readonly string _pluginFileVersion;
        /// <summary>
        /// Starts as Stopped, the enum's zero value, and is only changed through SetManagerState.
        /// </summary>
        private ManagerState _managerState;
        private ISystemInfoMgr _systemInfoMgr;
        private ICrashDumpAnalysis _crashDumpAnalysisMgr;

        private IDeviceManager _deviceManager;
        /// <summary>
        /// Looked up at start. If it is missing, only the state changes to NoRestManagerPlugin and
        /// startup goes on.
        /// </summary>
        private IRestManager _restManager;
        private IEventLogDataUtility _eventLogDataUtility;

        /// <summary>
        /// Created in the constructor. Its token source is cancelled through a callback registered
        /// on _tokenSource, so cancelling the plugin also cancels crawler work.
        /// </summary>
        private readonly EventLogCrawler _eventLogCrawler;
        /// <summary>
        /// Latest validated policy. It is null until ProcessPolicy accepts one, and Query and
        /// RegisterNotifications do nothing while it is null or disabled.
        /// </summary>
        private EventLogPolicy_V2_1 _eventLogPolicy;
        /// <summary>
        /// Token source attached to plugin
        /// </summary>
        private CancellationTokenSource _tokenSource;

        /// <summary>
        /// One-shot timer for the dependency check, plus the event that tells its callback to stop
        /// re-arming. StartDepCheckTimer replaces both together and StopDepCheckTimer clears both
        /// together.
        /// </summary>
        private Timer _checkDepTimer;
        private ManualResetEvent _checkDepTimerStopEvent;
        /// <summary>
        /// Last known event log availability. CheckDependencies compares each new result against it
        /// and notifies inventory only when the value changes.
        /// </summary>
        private readonly EventLogDependencies _evtLogDeps = new EventLogDependencies();

        /// <summary>
        /// GenoaQueue to store all the telemetry records
        /// </summary>
        public GenoaQueue RawDataList;

        private IGenoaRestProvider _restProvider;

        /// <summary>
        /// Sends plugin info, policy and dependency notifications. Every use goes through ?., so
        /// those calls are skipped until OnPluginStarting creates it.
        /// </summary>
        private InventoryNotifier _notifier;

        /// <summary>
        /// Triggers when Event Log Plugin is started
        /// </summary>
        public event EventHandler PluginStarted;

        /// <summary>
        /// Triggers when Event Log Plugin is Stopped
        /// </summary>
        public event EventHandler PluginStopped;

        public EventLogPlugin(IAgent agent)
            : base(agent, "EVTLOG")
        {
            _tokenSource = new CancellationTokenSource();
            // The crawler gets a delegate instead of the logger, so each call it makes reads the
            // current value of Log.
            _eventLogCrawler = new EventLogCrawler(() => Log);
            _eventLogCrawler.NewEventLogEntry += ProcessNewEventLogEntry;
            // When the plugin token is cancelled, the crawler's own token source is cancelled too.
            // If the plugin token were already cancelled, the registration would run the callback
            // at once.
            _tokenSource.Token.Register(_eventLogCrawler.TokenSource.Cancel);

            try
            {
                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                _pluginFileVersion = fileInfo.FileVersion;
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(EventLogPlugin)}: Message: {ex.Message}");
                Log?.Trace($"{nameof(EventLogPlugin)}: Stack Trace: {ex.StackTrace}");
                // The error is logged and rethrown, so a plugin whose file version cannot be read
                // is never constructed.
                throw;
            }

            // Suspend and resume notifications arrive through OnPowerBroadcastEvent. The same id
            // is unregistered at the end of OnPluginStopping.
            Agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        }

        protected override void OnPluginProcess()
        {
        }

        protected override void OnPluginStarting()
        {
            // The state moves away from Stopped here so the check further down can tell whether
            // any dependency lookup replaced it.
            SetManagerState(ManagerState.Starting);

            try
            {
                // The queue and the helpers are built before the lookups, so they exist even when
                // a dependency is missing.
                RawDataList = new GenoaQueue(Agent, Log, queueDescription : "EventLogQueue");

                _restProvider = new GenoaRestProvider(Agent, Log);
                _eventLogDataUtility = new EventLogDataUtility(Agent, Log);
                _notifier = new InventoryNotifier(Agent, GetAgentPluginInfo(), PluginLookup.EventLog.Guid, () => Log);

                // Found peer plugins are handed to static properties of the handler classes. A
                // missing one only changes the state and is logged, and startup continues.
                _deviceManager = (IDeviceManager)Agent.FindPluginByType(typeof(IDeviceManager));
                if (_deviceManager != null)
                {
                    WiFiConnectHandler.DeviceManager = _deviceManager;
                    WirelessSecurityHandler.DeviceManager = _deviceManager;
                }
                else
                {
                    SetManagerState(ManagerState.NoDeviceManagerPlugin);
                    Log?.Error("Failed to locate the Device Manager plugin");
                }

                _restManager = (IRestManager)Agent.FindPluginByType(typeof(IRestManager));
                if (_restManager == null)
                {
                    SetManagerState(ManagerState.NoRestManagerPlugin);
                    Log?.Error("Failed to locate the REST Manager plugin");
                }

                _systemInfoMgr = (ISystemInfoMgr)Agent.FindPluginByType(typeof(ISystemInfoMgr));
                if (_systemInfoMgr != null)
                {
                    NetworkProfileHandler.SystemInfoMgr = _systemInfoMgr;
                }
                else
                {
                    SetManagerState(ManagerState.NoSystemInfoPlugin);
                    Log?.Error("Failed to locate the System Info Manager plugin");
                }

                _crashDumpAnalysisMgr = (ICrashDumpAnalysis)Agent.FindPluginByType(typeof(ICrashDumpAnalysis));
                if (_crashDumpAnalysisMgr != null)
                {
                    // The crash dump analysis plugin is stored in a static property of
                    // SystemCrashEvent, so every crash event shares the same instance.
                    EventData.SystemCrashEvent.CrashDumpAnalysis = _crashDumpAnalysisMgr;
                }
                else
                {
                    SetManagerState(ManagerState.NoCrashDumpAnalysisPlugin);
                    Log?.Error("Failed to locate the Crash Dump Analysis plugin");
                }

                if (!Agent.FindPluginsByType(typeof(IAgentDataHandler)).Any())
                {
                    Log?.Error("OnPluginStarting - No Agent Data Handlers");
                    SetManagerState(ManagerState.NoAgentDataHandlerPlugin);
                }

                // Each missing dependency overwrites the state, so the last one found wins. For
                // example, missing System Info and Crash Dump Analysis plugins leave
                // NoCrashDumpAnalysisPlugin. Only when nothing was missing does the state become
                // NoPolicy, waiting for OnSetPolicies.
                if (_managerState == ManagerState.Starting)
                {
                    SetManagerState(ManagerState.NoPolicy);
                }

                // Reports plugin info, including the state just set, to inventory before
                // PluginStarted is raised.
                NotifyInventory();

                PluginStarted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                // A failure is logged and swallowed. PluginStarted is then not raised, and the
                // state stays at whatever was last set.
                Log?.Error("Failure during plugin start");
                Log?.Error(e.ToString());
            }
        }

        /// <summary>
        /// Handles the agent's power broadcast events. Statuses other than suspend and resume fall
        /// through the switch and are ignored.
        /// </summary>
        private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
        {
            PowerBroadcastEventArgs pbe = e as PowerBroadcastEventArgs;
            if (pbe == null)
            {
                Log?.Error($"{nameof(OnPowerBroadcastEvent)}: args is not valid.");
                return;
            }

            Log?.Debug($"{nameof(OnPowerBroadcastEvent)}: Status = {pbe.Status}");

            switch (pbe.Status)
            {
                case PowerBroadcastStatusChange.PBT_APMSUSPEND:
                    Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Plugin is entering into suspension. Saving Cache.");

                    // On suspend, the queued records are written to disk and HighWaterMark is set
                    // to now and saved. The next catch-up search built from HighWaterMark then
                    // starts at the suspend time.
                    try
                    {
                        RawDataList.SaveDataToDisk();
                        _eventLogDataUtility.UpdatePluginData((cache) =>
                        {
                            cache.HighWaterMark = DateTime.Now;
                        });
                        _eventLogDataUtility.SecureSavePluginCache();
                    }
                    catch (Exception ex)
                    {
                        Log?.Error($"{nameof(OnPowerBroadcastEvent)}: Failed saving plugin cache during suspension. Exception: {ex.Message}");
                        Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Stack Trace: {ex.StackTrace}");
                    }

                    break;

                case PowerBroadcastStatusChange.PBT_APMRESUMESUSPEND:
                    Log.Trace($"{nameof(OnPowerBroadcastEvent)}: Plugin is resumimg. Loading Cache.");

                    try
                    {
                        // Reloads the records saved at suspend into the queue and removes the disk
                        // copy. On error the failure is logged and the queue keeps whatever it
                        // already holds.
                        RawDataList.LoadDataAndDeleteFromDisk();
                    }
                    catch (Exception ex)
                    {
                        Log?.Error($"{nameof(OnPowerBroadcastEvent)}: Failed load plugin cache on resume. Exception: {ex.Message}");
                        Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Stack Trace: {ex.StackTrace}");
                    }

                    break;
            }
        }

        protected override void OnPluginStopping()
        {
            Log?.Trace($"{nameof(OnPluginStopping)}: Stopping plugin.");

            try
            {
                // Order matters here. The dependency timer stops first, then cancellation halts
                // crawler work and any pending policy processing. Only after that are the watchers
                // removed, the queue thread stopped and HighWaterMark saved.
                StopDepCheckTimer();
                _tokenSource?.Cancel();

                if (_eventLogCrawler != null)
                {
                    _eventLogCrawler.NewEventLogEntry -= ProcessNewEventLogEntry;
                    _eventLogCrawler.UnregisterEventLogWatchers();
                }
                RawDataList.StopThread(true);
                _eventLogDataUtility.UpdatePluginData((cache) =>
                {
                    cache.HighWaterMark = DateTime.Now;
                });
                _eventLogDataUtility.SecureSavePluginCache();

                // Inventory is notified of the stop only while the agent itself is still running.
                if (Agent.State == AgentState.Running)
                {
                    NotifyInventory();
                }

                PluginStopped?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Log?.Error("Failure during plugin stop");
                Log?.Error(e.ToString());
            }
            // These two steps sit outside the try, so they run even when a step above throws, and
            // the state always ends as Stopped.
            Agent.UnregisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
            SetManagerState(ManagerState.Stopped);
        }

        /// <summary>
        /// Fields are copied under the lock, so the state and the version form one snapshot.
        /// PluginEnabled and PoliciesEnforced are reported as true whatever the policy says.
        /// </summary>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            AgentPluginInfo agentPluginInfo = new AgentPluginInfo();

            lock (_syncObject)
            {
                agentPluginInfo.PluginName = "Event Log Crawler Plugin";
                agentPluginInfo.PluginGuid = PluginLookup.EventLog.Guid;
                agentPluginInfo.PluginVersion = _pluginFileVersion;
                agentPluginInfo.PluginDescription = Resources.PluginDescriptionEventLog;
                agentPluginInfo.PluginApiVersion = PluginLookup.EventLog.ApiVersion;
                agentPluginInfo.PluginState = GetManagerStateString(_managerState);
                agentPluginInfo.PluginEnabled = true;
                agentPluginInfo.PoliciesEnforced = true;
            }

            return agentPluginInfo;
        }

        protected override string PluginDescription
        {
            get
            {
                return Resources.PluginDescriptionEventLog;
            }
        }

        /// <summary>
        /// Returns right after queuing the work. The policy is processed on a thread-pool task, so
        /// the caller cannot observe whether it was applied.
        /// </summary>
        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            PluginPolicy newPluginPolicy;

            try
            {
                if (newPolicies == null)
                {
                    Log?.Error("OnSetPolicies - newPolicies is null");
                    SetManagerState(ManagerState.NoPolicy);
                    return;
                }

                // Any object that is not a PluginPolicy moves the state to NoPolicy, the same as a
                // null argument.
                newPluginPolicy = newPolicies as PluginPolicy;
                if (newPluginPolicy != null)
                {
                    // With the plugin token passed in, a task not yet started does not run once
                    // the plugin is stopping. Cancellation raised inside ProcessPolicy for that
                    // same token ends as a debug log instead of a faulted task.
                    Task.Run(() =>
                    {
                        try
                        {
                            ProcessPolicy(newPluginPolicy, forceApply);
                            NotifyInventory();
                        }
                        catch (OperationCanceledException ex) when (ex.CancellationToken == _tokenSource.Token)
                        {
                            Log?.Debug("Canceled operation to process policy.");
                        }
                    }, _tokenSource.Token);

                    Log?.Info("OnSetPolicies - newPolicies set");
                }
                else
                {
                    SetManagerState(ManagerState.NoPolicy);
                    Log?.Error("OnSetPolicies - newPolicies is wrong type");
                }
            }
            catch (OperationCanceledException)
            {
                Log?.Debug("Canceled before processing received policy.");
            }
            catch (Exception ex)
            {
                Log?.Error($"OnSetPolicies: Exception: {ex.Message}");
                Log?.Trace($"OnSetPolicies: Stack Trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Only validates and migrates. The resulting policy is discarded, and nothing is applied
        /// or stored.
        /// </summary>
        public bool IsValid(PluginPolicy rawPolicy)
        {
            return EventLogPolicyManagement.GetInstance(Log).ValidateAndMigrate(rawPolicy) != null;
        }

        /// <summary>
        /// Runs a one-off search through the crawler, queues the matching events, advances and
        /// saves HighWaterMark, and returns the number found. It returns 0 when there is no policy
        /// or the policy is disabled.
        /// </summary>
        public int Query(string queryName, EventLogQuery query, object handler = null)
        {
            ValidationUtils.ThrowIfArgumentNull(query, nameof(query), "Missing event log query"); // usage error
            // The handler parameter is typed object, so its type is checked here before the cast
            // in the crawler call.
            if (handler != null && !(handler is EventLogHandler))
            {
                throw new ArgumentException("\"handler\" must be derived from EventLogHandler", nameof(handler));
            }

            int count = 0;
            try
            {
                lock (_syncObject)
                {
                    if (_eventLogPolicy == null)
                    {
                        Log?.Info("Skipping query since there is no policy yet");
                        return 0;
                    }

                    if (!_eventLogPolicy.Enabled)
                    {
                        Log?.Debug("Skipping query since the policy is not enabled");
                        return 0;
                    }
                }

                _eventLogDataUtility.UpdatePluginData((cache) =>
                {
                    // The crawler runs inside UpdatePluginData and receives both the cache and
                    // RawDataList by ref, so it may change either one. The result leaves the
                    // lambda through the captured count.
                    count = _eventLogCrawler.Query(queryName, ref cache, query, ref RawDataList, _tokenSource.Token, (EventLogHandler)handler);
                });
                // HighWaterMark moves to now after the search, marking the time up to which events
                // have been gathered.
                _eventLogDataUtility.UpdatePluginData((cache) =>
                {
                    cache.HighWaterMark = DateTime.Now;
                });
                _eventLogDataUtility.SecureSavePluginCache();

                try
                {
                    // WakeUpEvent is signalled after the records are queued. A failure to signal
                    // is only logged and does not change the returned count.
                    WakeUpEvent?.Set();
                }
                catch (Exception ex)
                {
                    Log?.Error($"{nameof(Query)}: Failed to set upload event. Exception: {ex.Message}");
                    Log?.Trace($"{nameof(Query)}: Stack Trace: {ex.StackTrace}");
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == _tokenSource.Token)
            {
                // Cancellation by the plugin's own token is rethrown so ProcessPolicy can end. Any
                // other exception is logged, and whatever count was already captured is returned.
                Log?.Debug("Canceled querying event log...");
                throw;
            }
            catch (Exception ex)
            {
                Log?.Error("Failure while querying events during startup");
                Log?.Error(ex.ToString());
            }

            return count;
        }

        /// <summary>
        /// Adds a live watcher through the crawler. Like Query, it does nothing without an enabled
        /// policy, and failures are logged instead of thrown.
        /// </summary>
        public void RegisterNotifications(EventLogQuery eventLogQuery, EventLogHandler eventLogHandler = null)
        {
            try
            {
                if (_eventLogPolicy == null)
                {
                    Log?.Info("Skipping registration since there is no policy yet");
                    return;
                }

                if (!_eventLogPolicy.Enabled)
                {
                    Log?.Debug("Skipping registration since the policy is not enabled");
                    return;
                }
                _eventLogCrawler.Register(eventLogQuery, eventLogHandler);
            }
            catch (Exception e)
            {
                Log?.Error("Failure while registering for new event notifications");
                Log?.Error(e.ToString());
            }
        }

        /// <summary>
        /// Raised by the crawler for each new entry. The null checks sit outside the try, so
        /// missing data throws back to the crawler instead of being logged here.
        /// </summary>
        private void ProcessNewEventLogEntry(object sender, NotificationEventArgs args)
        {
            ValidationUtils.ThrowIfArgumentNull(args, nameof(args), "Missing new event object");
            ValidationUtils.ThrowIfArgumentNull(args.EventLogData, nameof(args.EventLogData), "Missing new event object");
            try
            {
                // The entry stays in the cached EventsToReport list until an upload containing it
                // succeeds. It is also queued as a record for the next batch.
                _eventLogDataUtility.UpdatePluginData((cache) =>
                {
                    cache.EventsToReport.Add(args.EventLogData);
                });
                RawDataList.Enqueue(new GenoaRecord()
                {
                    Guid = Guid.NewGuid(),
                    CreatedTimeStamp = DateTime.Now,
                    Payload = args.EventLogData
                }, false);
                _eventLogDataUtility.UpdatePluginData((cache) =>
                {
                    cache.HighWaterMark = DateTime.Now;
                });
                _eventLogDataUtility.SecureSavePluginCache();
            }
            catch (Exception e)
            {
                Log?.Error("Failure while processing event notification");
                Log?.Error(e.ToString());
            }
        }

        private void StartDepCheckTimer(uint intervalInMs)
        {
            // Any running timer is stopped first, so at most one dependency check loop exists at a
            // time.
            StopDepCheckTimer();
            // The callback keeps its own timer and stop event, so a check still running after
            // StopDepCheckTimer has cleared the fields (or a new timer has replaced them) ends on
            // its own stop event.
            ManualResetEvent stopEvent = _checkDepTimerStopEvent = new ManualResetEvent(false);
            Timer timer = null;
            // This is a one-shot timer: it is started with dueTime 0 once it is held, so the first
            // check runs right away, and each callback re-arms itself for one more interval.
            // Checks therefore never overlap, even if one runs longer than the interval.
            timer = _checkDepTimer = new Timer(state =>
            {
                // The stop event is tested without waiting after the check. Once StopDepCheckTimer
                // has set it, the callback returns without scheduling another run.
                CheckDependencies();
                if (!stopEvent.WaitOne(0))
                {
                    Log?.Trace($"Next dependency check will occur on/after {DateTime.Now.AddMilliseconds(intervalInMs)}.");
                    _ = timer.Change(intervalInMs, Timeout.Infinite);
                }
            }, null, Timeout.Infinite, Timeout.Infinite);
            _ = timer.Change(0, Timeout.Infinite);
        }

        private void StopDepCheckTimer()
        {
            if (_checkDepTimer == null)
            {
                return;
            }

            _ = _checkDepTimerStopEvent.Set();
            // Dispose with a wait handle signals when any running callback has finished. The wait
            // is capped at one second so that stopping cannot hang on a slow event log read. Both
            // handles are released once no callback can use them; a callback still running keeps
            // its stop event, and the timer signals the wait handle when that callback ends.
            ManualResetEvent waiting = new ManualResetEvent(false);
            // Disposing with a wait handle makes the timer signal that handle after any running
            // callback ends. If the one-second wait times out, the handles are left undisposed
            // here.
            _checkDepTimer.Dispose(notifyObject: waiting);
            if (waiting.WaitOne(1000))
            {
                waiting.Dispose();
                _checkDepTimerStopEvent.Dispose();
            }
            _checkDepTimer = null;
            _checkDepTimerStopEvent = null;
        }

        /// <summary>
        /// Probes the System log by reading one event at Level=2 (Error). A read that succeeds
        /// counts as available, even when it returns no record.
        /// </summary>
        private void CheckDependencies()
        {
            Log?.Debug($"{nameof(CheckDependencies)} (begin)");

            bool evtLogAvailable = false;
            try
            {
                EventLogQuery query = new EventLogQuery("System", PathType.LogName, "*[System/Level=2]");
                using (EventLogReader eventLogReader = EventLogUtility.CreateReader(query, _tokenSource.Token))
                {
                    using (EventRecord rec = EventLogUtility.ReadEvent(eventLogReader, _tokenSource.Token))
                    {
                        if (rec != null)
                        {
                            Log?.Debug($"{nameof(CheckDependencies)}: Successfully retrieved a record");
                        }
                        evtLogAvailable = true;
                    }
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == _tokenSource.Token)
            {
                // A cancel from the plugin token returns before the comparison, so a shutdown
                // neither marks the log unavailable nor notifies inventory.
                return;
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(CheckDependencies)}: Exception occurred during Event Log examination: {ex.Message}");
                Log?.Trace($"{nameof(CheckDependencies)}: Stack Trace: {ex.StackTrace}");
            }

            // Example: the stored value is true and the read fails. Inventory then receives old
            // true and new false, and false is stored. A second failure in a row sends nothing.
            if (evtLogAvailable != _evtLogDeps.EventLog)
            {
                InventoryNotification info = new InventoryNotification()
                {
                    type = InventoryNotificationType.DEPENDENCY_STATUS,
                    NotificationPayload = new ChangedInfo("Event Log", _evtLogDeps.EventLog, evtLogAvailable),
                };
                _notifier?.NotifyInventoryPlugin(info);

                _evtLogDeps.EventLog = evtLogAvailable;
            }

            if (_evtLogDeps.EventLog)
            {
                Log?.Trace($"{nameof(CheckDependencies)}: Event log is available");
            }
            else
            {
                Log?.Warning($"{nameof(CheckDependencies)}: Event log is unavailable");
            }

            Log?.Debug($"{nameof(CheckDependencies)} (end)");
        }
    
        /// <summary>
        /// Logs and stores a state only when it differs from the current one, then tells the agent.
        /// NoDeviceManagerPlugin and NoRestManagerPlugin have no log case here but are still stored
        /// and still notify the agent.
        /// </summary>
        private void SetManagerState(ManagerState state)
        {
            lock (_syncObject)
            {
                if (_managerState != state)
                {
                    switch (state)
                    {
                        case ManagerState.Active:
                            Log?.Info(Resources.logMsgManagerStateActive);
                            break;
                        case ManagerState.Starting:
                            Log?.Info(Resources.logMsgManagerStateStarting);
                            break;
                        case ManagerState.Stopped:
                            Log?.Info(Resources.logMsgManagerStateStopped);
                            break;
                        case ManagerState.NoAgentDataHandlerPlugin:
                            Log?.Info(Resources.logMsgNoAgentDataHandlerPlugin);
                            break;
                        case ManagerState.NoCrashDumpAnalysisPlugin:
                            Log?.Info(Resources.logMsgNoCrashDumpAnalysisPlugin);
                            break;
                        case ManagerState.NoSystemInfoPlugin:
                            Log?.Info(Resources.logMsgNoSystemInfoPlugin);
                            break;
                        case ManagerState.NoPolicy:
                            Log?.Info(Resources.logMsgManagerStateNoPolicy);
                            break;
                        case ManagerState.Disabled:
                            Log?.Info(Resources.logMsgManagerStateDisabled);
                            break;
                    }
                    _managerState = state;
                    Agent.NotifyPluginStateChanged();
                }
            }
        }

        /// <summary>
        /// Maps a state to its display text. States with no case here, such as
        /// NoDeviceManagerPlugin and NoRestManagerPlugin, get the default unknown text.
        /// </summary>
        private static string GetManagerStateString(ManagerState state)
        {
            switch (state)
            {
                case ManagerState.Active:
                    return Resources.ManagerStateActive;
                case ManagerState.Stopped:
                    return Resources.ManagerStateStopped;
                case ManagerState.Starting:
                    return Resources.ManagerStateStarting;
                case ManagerState.NoAgentDataHandlerPlugin:
                    return Resources.logMsgNoAgentDataHandlerPlugin;
                case ManagerState.NoCrashDumpAnalysisPlugin:
                    return Resources.logMsgNoCrashDumpAnalysisPlugin;
                case ManagerState.NoSystemInfoPlugin:
                    return Resources.logMsgNoSystemInfoPlugin;
                case ManagerState.NoPolicy:
                    return Resources.ManagerStateNoPolicy;
                case ManagerState.Disabled:
                    return Resources.ManagerStateDisabled;
                default:
                    return Resources.ManagerStateUnknown;
            }
        }

        private void ProcessPolicy(PluginPolicy newPluginPolicy, bool forceApplyPolicies)
        {
            Log?.Debug("ProcessPluginPolicy - Begin");

            try
            {
                Log?.Info($"ProcessPolicy - Processing policy PolicyVersion: {newPluginPolicy.PolicyVersion}, PolicyIteration: {newPluginPolicy.PolicyIteration}");
                long policyIteration = _eventLogDataUtility.ReadPluginData(cache => cache.PolicyIteration);
                // A policy is applied when its iteration is newer than the cached one, when no
                // policy is in effect, or when forceApplyPolicies is set. Example: cached 5,
                // incoming 5, state Active, not forced, so it is skipped; an incoming 6 would be
                // applied.
                if (newPluginPolicy.PolicyIteration > policyIteration || _managerState == ManagerState.NoPolicy || forceApplyPolicies)
                {
                    if (string.IsNullOrWhiteSpace(newPluginPolicy.Policy))
                    {
                        Log?.Error("ProcessPluginPolicy - Policy is null or empty unable to process");
                    }
                    else
                    {
                        Log?.Info($"ProcessPolicy - Processing policy: {newPluginPolicy.Policy}");
                        // Validation returns null for a policy it cannot accept. The current
                        // policy, state, watchers and queue are then left unchanged.
                        EventLogPolicy_V2_1 tmpPolicy = EventLogPolicyManagement.GetInstance(Log).ValidateAndMigrate(newPluginPolicy);
                        if (tmpPolicy == null)
                        {
                            Log?.Error("ProcessPluginPolicy - Failed to validate/migrate policy, dropping policy.");
                            return;
                        }

                        lock (_syncObject)
                        {
                            _eventLogPolicy = tmpPolicy;
                        }

                        // Recording the iteration makes a later delivery of the same iteration
                        // skip processing unless it is forced or the state is NoPolicy.
                        _eventLogDataUtility.UpdatePluginData((cache) =>
                        {
                            cache.PolicyIteration = newPluginPolicy.PolicyIteration;
                        });

                        // The state follows the new policy's Enabled flag before any watchers,
                        // queue or timer are changed.
                        SetManagerState(_eventLogPolicy.Enabled ? ManagerState.Active : ManagerState.Disabled);

                        bool enabled = _eventLogPolicy.Enabled; // grab a reference now as _eventLogPolicy.Enabled might be changed in the later actions
                        _eventLogDataUtility.SecureSavePluginCache();
                        // Watchers from the previous policy are unregistered here whether or not
                        // the new policy is enabled.
                        _eventLogCrawler.UnregisterEventLogWatchers();
                        // The queue is always stopped here, and it is restarted with the new queue
                        // settings only when the policy is enabled.
                        ConfigureAndStartGenoaQueue();

                        if (enabled)
                        {
                            // A stop that arrived during the steps above throws here, before any
                            // registration or search begins.
                            _tokenSource.Token.ThrowIfCancellationRequested();

                            // retrieve all events since last time
                            bool firstTime = false;
                            // DateTime.MinValue means no HighWaterMark has been recorded yet.
                            // QueryHighWaterMark then seeds it from LastEventTime, the newest
                            // delivered event time.
                            if (_eventLogDataUtility.ReadPluginData(cache => cache.HighWaterMark) == DateTime.MinValue)
                            {
                                firstTime = true;
                                Log?.Info("ProcessPolicy - Need to query for the last event time");
                            }
                            else
                            {
                                Log?.Info($"{nameof(ProcessPolicy)} - LastEventTime: {_eventLogDataUtility.ReadPluginData(cache => cache.HighWaterMark)}");
                            }

                            if (firstTime)
                            {
                                QueryHighWaterMark();

                                Log?.Info($"LastEventTime is : {_eventLogDataUtility.ReadPluginData(cache => cache.HighWaterMark)}");
                            }

                            // we are going to query the time since the last time we were running. Since this happens continuously, it should
                            // actually _only_ capture the events that happened during this policy change (or start up).
                            IEnumerable<EventLogQuery> registrationQueries = null;
                            List<Tuple<string, EventLogQuery>> searchQueries = null;
                            // Both query sets are built under the lock from the same policy and
                            // the same HighWaterMark, before any Query call. Each Query below
                            // resets HighWaterMark to now, but the search ranges stay as built
                            // here.
                            lock (_syncObject)
                            {
                                registrationQueries = EventLogCrawler.GetNotificationQueries(_eventLogPolicy);
                                searchQueries = EventLogCrawler.GetSearchQueries(_eventLogPolicy, _eventLogDataUtility.ReadPluginData(cache => cache.HighWaterMark), Log);
                            }

                            Log?.Info("ProcessPolicy - Registering for event log notifications");
                            foreach (EventLogQuery query in registrationQueries)
                            {
                                RegisterNotifications(query);
                            }

                            Log?.Info("ProcessPolicy - Querying events that may have occurred while the service unavailable");
                            foreach (Tuple<string, EventLogQuery> search in searchQueries)
                            {
                                Query(search.Item1, search.Item2);
                            }

                            // Seconds become milliseconds: for example, SecondsPerDepCheck of 300
                            // gives 300000. The first check runs at once.
                            StartDepCheckTimer(_eventLogPolicy.SecondsPerDepCheck * 1000);
                        }
                        else
                        {
                            Log?.Trace("ProcessPolicy - Policy disabled, killing dependency check timer.");
                            StopDepCheckTimer();
                            ThreadSleepTime = Timeout.Infinite;
                        }

                        // Inventory receives the policy as it was received, not the migrated one,
                        // for enabled and disabled policies alike.
                        InventoryNotification info = new InventoryNotification()
                        {
                            type = InventoryNotificationType.POLICY_INFORMATION,
                            NotificationPayload = newPluginPolicy,
                        };
                        _notifier?.NotifyInventoryPlugin(info);
                    }
                }
                else
                {
                    Log?.Info("ProcessPolicy - Skipping policy process");
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == _tokenSource.Token)
            {
                // Plugin cancellation is rethrown to the task started in OnSetPolicies. Other
                // errors are logged, and steps already taken, such as the stored policy and state,
                // stay in place.
                Log?.Debug("Canceled processing event log...");
                throw;
            }
            catch (Exception ex)
            {
                Log?.Error("ProcessPluginPolicy - Error {0}", ex.Message);
                Log?.Trace(ex.StackTrace);
            }

            Log?.Debug("ProcessPluginPolicy - End");
        }

        /// <summary>
        /// Wires the queue's three callbacks: trim, batch build and upload. The queue is always
        /// stopped first and is started again only for an enabled policy.
        /// </summary>
        private void ConfigureAndStartGenoaQueue()
        {
            RawDataList.StopThread(false);

            if (_eventLogPolicy.Enabled)
            {
                // Trim sorts the list newest first, keeps the first LowWatermark records and
                // disposes the rest. Example: 120 records with LowWatermark 100 lose the 20
                // oldest.
                TrimDataCallback removeOutDatedData = (rawDataList, queueSize) =>
                {

                    rawDataList.Sort((x, y) => y.CreatedTimeStamp.CompareTo(x.CreatedTimeStamp));
                    List<GenoaRecord> discardRecords = rawDataList.GetRange(queueSize.LowWatermark, (rawDataList.Count - queueSize.LowWatermark));
                    rawDataList.RemoveRange(queueSize.LowWatermark, rawDataList.Count - queueSize.LowWatermark);

                    discardRecords.ForEach(r => r?.Dispose());
                    discardRecords.Clear();
                    rawDataList.TrimExcess();

                    return true;
                };

                // Builds one batch from the queue's records. A header item with a new id and
                // version 1 is placed before the event payloads.
                GeneratePayloadCallback generatePayload = (rawDataList, memoryThresholdInBytes) =>
                {
                    GenoaAggregatedPayload output = new GenoaAggregatedPayload()
                    {
                        //The payload type and version will have to specified when changes are made to the payload
                    };

                    //Sort the data first
                    List<GenoaRecord> sortedRecords = new List<GenoaRecord>(rawDataList);
                    // A copy is sorted newest first, so the order of the queue's own list is not
                    // touched.
                    sortedRecords.Sort((x, y) => y.CreatedTimeStamp.CompareTo(x.CreatedTimeStamp));

                    int seenMemory = 0;
                    ICollection<object> messages = new List<object>()
                    {
                        new PayloadData(new UniqueId()
                        {
                            Id = Guid.NewGuid(),
                            Version = 1
                        })
                    };
                    foreach (GenoaRecord record in sortedRecords)
                    {
                        try
                        {
                            // The size is the character count of the compact JSON, which is
                            // compared against the byte threshold.
                            int payloadSize = JObject.FromObject(record.Payload).ToString(Newtonsoft.Json.Formatting.None).Length;
                            // Records are taken until the next one would pass the threshold, but
                            // while the batch is still empty any size is taken. Example: threshold
                            // 1000 and sizes 600, 300, 200. The 600 and 300 are added, then 1100
                            // exceeds the threshold and the loop stops. A lone 1500 record still
                            // goes out alone.
                            if ((payloadSize + seenMemory) <= memoryThresholdInBytes || !output.AggregatedRecords.Any())
                            {
                                output.AggregatedRecords.Add(record);
                                messages.Add(record.Payload);
                                seenMemory += payloadSize;
                            }
                            else
                            {
                                Log?.Trace($"Hit memory threshold at {seenMemory}. Attempted to append {payloadSize}. MemoryThreshold: {memoryThresholdInBytes}");
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A record whose payload cannot be serialized goes into BadRecords and
                            // is skipped. The loop continues with the next record, and the size
                            // total is unchanged.
                            Log?.Error($"{nameof(ConfigureAndStartGenoaQueue)}: {record.Guid} has corrupted data, dropping record. Exception: {ex.Message}");
                            Log?.Trace($"{nameof(ConfigureAndStartGenoaQueue)}: Stack Trace: {ex.StackTrace}");
                            output.BadRecords.Add(record);
                            continue;
                        }
                    }

                    // Only the sorted copy is cleared. The chosen records stay in the batch and in
                    // the queue.
                    sortedRecords.Clear();
                    sortedRecords.TrimExcess();

                    output.Payload = messages;
                    return output;
                };

                // Upload wraps the whole batch, header included, as one telemetry item and posts
                // it to the given api.
                HandlePayloadCallback handlePayload = (api, aggregatedPayload) =>
                {
                    AgentDataPost agentEventLogDataPost = new AgentDataPost(new List<IAgentData>
                        {
                            new AgentData
                            {
                                DataType = AgentDataType.PER_DEVICE_TELEMETRY_DATA,
                                EventData = JsonConvert.SerializeObject(aggregatedPayload.Payload,Newtonsoft.Json.Formatting.None),
                                EventId=1000000,
                                PluginId="8799",
                                EventTime = DateTime.Now
                            }
                        });

                    // EventData already holds a JSON string, so the outer serialization nests it
                    // as an escaped string value.
                    string postdata = JsonConvert.SerializeObject(agentEventLogDataPost);

                    postdata = postdata.Replace("Â®", "®");

                    Log?.Trace(aggregatedPayload.GenerateDescription("HandlePayloadCallback:"));
                    IRestResponse response = _restProvider.ExecuteRequest(
                                                                            api,
                                                                            null,
                                                                            Method.POST,
                                                                            null,
                                                                            ref postdata);

                    // Only an HTTP 200 counts as delivered. In that case LastEventTime advances to
                    // the newest event time of this batch, and this batch's events leave the
                    // pending list. Any other status, or a null response, returns false, and the
                    // queue keeps the records for another attempt.
                    if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // Events are matched by their JSON, so records read back from disk match too.
                        var delivered = new HashSet<string>(aggregatedPayload.Payload.Select(x => JsonConvert.SerializeObject(x)));
                        _eventLogDataUtility.UpdatePluginData((cache) =>
                        {
                            var reported = cache.EventsToReport.Where(x => delivered.Contains(JsonConvert.SerializeObject(x))).ToList();
                            // Example: if the delivered pending events have times 10:00 and 10:05,
                            // LastEventTime becomes 10:05. If none of the pending events match,
                            // LastEventTime keeps its old value.
                            cache.LastEventTime = reported.OrderByDescending(x => x.DataObject.EventTime).FirstOrDefault()?.DataObject.EventTime ?? cache.LastEventTime;
                            cache.EventsToReport.RemoveAll(reported.Contains);
                        });
                        _eventLogDataUtility.SecureSavePluginCache();
                        return true;
                    }

                    //Once we used the original payload, null it out
                    agentEventLogDataPost.DataList.ForEach(agentData => agentData.EventData = null);
                    agentEventLogDataPost.DataList.Clear();
                    agentEventLogDataPost.DataList.TrimExcess();
                    agentEventLogDataPost.DataList = null;
                    agentEventLogDataPost = null;

                    return false;
                };

                // The queue size limits come from the policy's EventLogQueue settings.
                RawDataList.StartThread(_eventLogPolicy.EventLogQueue, removeOutDatedData, generatePayload, handlePayload);
            }
        }
    

        /// <summary>
        /// Copies LastEventTime into HighWaterMark without reading any events. It returns false and
        /// logs if the cache update throws.
        /// </summary>
        private bool QueryHighWaterMark()
        {
            try
            {
                _eventLogDataUtility.UpdatePluginData((cache) =>
                {
                    cache.HighWaterMark = cache.LastEventTime;
                });
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(QueryHighWaterMark)}: Failed to retrieve last event time. {ex.Message}");
                Log?.Trace($"{nameof(QueryHighWaterMark)}: Stack Trace: {ex.StackTrace}");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Sends a fresh plugin info snapshot to inventory with type NONE. Nothing is sent while
        /// _notifier is null.
        /// </summary>
        private void NotifyInventory()
        {
            AgentPluginInfo info = GetAgentPluginInfo();
            InventoryNotification inventoryNotification = new InventoryNotification()
            {
                type = InventoryNotificationType.NONE,
                NotificationPayload = info
            };

            _notifier?.NotifyInventoryPlugin(inventoryNotification);
        }

        /// <summary>
        /// Stopped is 0, the default value, so a new plugin reads as Stopped until OnPluginStarting
        /// sets Starting. The No* values mark a missing peer plugin, data handler or policy, as
        /// found during startup or policy processing.
        /// </summary>
        public enum ManagerState
        {
            Stopped = 0,
            Starting = 1,
            Active = 2,
            NoAgentDataHandlerPlugin = 3,
            NoCrashDumpAnalysisPlugin = 4,
            NoSystemInfoPlugin = 5,
            NoDeviceManagerPlugin = 6,
            NoRestManagerPlugin = 7,
            NoPolicy = 8,
            Disabled = 9,
        }
    }
}
