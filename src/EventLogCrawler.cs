/*
 * Collects Windows event-log records and converts them into EventLogDataWrapper objects through a
 * fixed set of static handlers. Two paths share ProcessEventLogData. Query reads a bounded query,
 * waits for any pending further-analysis tasks, then enqueues the results and appends them to
 * plugin data. Register attaches EventLogWatchers whose callbacks parse live records and raise
 * NewEventLogEntry. Both paths share the last-queued state for duplicate suppression and the
 * _queryTasks list of analysis tasks. The constructor must run before parsing, because it wires
 * the logger delegate into four of the static handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers;
using Torritix.Genoa.Agent.Plugin.Common.Policy.EventLog;
using Torritix.Genoa.Agent.Plugin.EventLog.Utilities;

namespace Torritix.Genoa.Agent.Plugin.EventLog
{
    /// <summary>
    /// Carries one parsed record to NewEventLogEntry subscribers.
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        public EventLogDataWrapper EventLogData { get; set; }

        public NotificationEventArgs(EventLogDataWrapper eventLogData)
        {
            EventLogData = eventLogData;
        }
    }

    public class EventLogCrawler
    {
        /// <summary>
        /// Raised by OnNewEventRecordWritten after any further analysis has finished, on whichever
        /// thread resumes the callback.
        /// </summary>
        public event EventHandler<NotificationEventArgs> NewEventLogEntry;

        //static input handler, use the object directly.
        public static readonly ApplicationCrashHandler ApplicationCrashHandler = new ApplicationCrashHandler();
        public static readonly ApplicationHangHandler ApplicationHangHandler = new ApplicationHangHandler();
        public static readonly NetworkProfileHandler NetworkProfileHandler = new NetworkProfileHandler();
        public static readonly SystemCrashHandler SystemCrashHandler = new SystemCrashHandler();
        public static readonly UnexpectedShutdownHandler UnexpectedShutdownHandler = new UnexpectedShutdownHandler();
        public static readonly WiFiConnectHandler WiFiConnectHandler = new WiFiConnectHandler();
        public static readonly WirelessSecurityHandler WirelessSecurityHandler = new WirelessSecurityHandler();

        /// <summary>
        /// Analysis tasks started by either path; Query drains and waits on them, so a bounded
        /// query also waits on analyses started by live callbacks.
        /// </summary>
        private readonly List<Task> _queryTasks;
        /// <summary>
        /// Also used as its own lock by Register and UnregisterEventLogWatchers.
        /// </summary>
        private readonly List<EventLogWatcher> _eventLogWatcherList;
        /// <summary>
        /// Duplicate window in minutes: a record with the same first property created less than
        /// this long after the last queued one is skipped.
        /// </summary>
        private int _analysisRangeMin = 5;
        /// <summary>
        /// Name and creation time of the last record that went through the static handler chain;
        /// read by the duplicate check. Both are read and written together under _lastQueuedLock.
        /// </summary>
        private string _lastQueuedEventName;
        private DateTime _lastQueuedTimestamp;
        private readonly object _lastQueuedLock = new object();

        /// <summary>
        /// Resolves the logger through the delegate on every use.
        /// </summary>
        private ILog _notificationLog => _logCtx();

        private readonly Func<ILog> _logCtx;
        /// <summary>
        /// Holds only the handler from the most recent Register call, and every watcher's callback
        /// reads it; registering with another handler therefore changes parsing for earlier
        /// watchers too.
        /// </summary>
        private EventLogHandler _notificationHandler;

        /// <summary>
        /// Cancels live-callback processing only; Query uses the token its caller passes in.
        /// </summary>
        public readonly CancellationTokenSource TokenSource;

        /// <summary>
        /// Calls the delegate once to reject one that returns null. It then assigns the delegate to
        /// the static LogCtx of the crash, hang, WiFi and wireless handlers, replacing any delegate
        /// set by an earlier crawler.
        /// </summary>
        public EventLogCrawler(Func<ILog> logCtx)
        {
            if (logCtx == null)
            {
                throw new ArgumentNullException(nameof(logCtx), "The lambda was null.");
            }

            if (logCtx() == null)
            {
                throw new ArgumentException("The lambda returns null. It must return a valid Log object.", nameof(logCtx));
            }

            _logCtx = logCtx;
            _queryTasks = new List<Task>();
            _eventLogWatcherList = new List<EventLogWatcher>();
            TokenSource = new CancellationTokenSource();

            ApplicationCrashHandler.LogCtx = _logCtx;
            ApplicationHangHandler.LogCtx = _logCtx;
            WiFiConnectHandler.LogCtx = _logCtx;
            WirelessSecurityHandler.LogCtx = _logCtx;
        }

        /// <summary>
        /// Disables each watcher before unsubscribing and disposing it. A failure on one watcher is
        /// logged and the loop continues, and the list is cleared even if some disposals failed.
        /// </summary>
        public void UnregisterEventLogWatchers()
        {
            lock (_eventLogWatcherList)
            {
                foreach (var evtLogWatcher in _eventLogWatcherList)
                {
                    try
                    {
                        evtLogWatcher.Enabled = false;
                        evtLogWatcher.EventRecordWritten -= OnNewEventRecordWritten;
                        evtLogWatcher.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _notificationLog.Error("UnregisterEventLogWatchers: Failed to dispose of event log watcher: " + ex.Message);
                        _notificationLog.Trace("UnregisterEventLogWatchers: Stack Trace: " + ex.StackTrace);
                    }
                }

                _eventLogWatcherList.Clear();
            }
        }

        /// <summary>
        /// Builds a labelled query for each enabled event kind, starting at highWaterMark. A
        /// positive MaxCollectionDays caps how far back the mark may reach: with 30 days and a mark
        /// 45 days old, the mark becomes now minus 30 days. A value of zero or less applies no cap.
        /// The network profile handler is not included here.
        /// </summary>
        public static List<Tuple<string, EventLogQuery>> GetSearchQueries(EventLogPolicy_V2_1 policy, DateTime highWaterMark,
            ILog log = null, string filename = null)
        {
            ValidationUtils.ThrowIfArgumentNull(policy, nameof(policy), "Missing policy");
            log?.Info($"GetSearchQueries - highWaterMark: {highWaterMark}, MaxCollectionDays: {policy.MaxCollectionDays}");
            var now = DateTime.Now;
            if (policy.MaxCollectionDays > 0)
            {
                if ((now - highWaterMark).TotalDays > policy.MaxCollectionDays)
                {
                    highWaterMark = now - new TimeSpan(policy.MaxCollectionDays, 0, 0, 0);
                    log?.Info($"GetSearchQueries - Water mark exceeds MaxCollectionDays, setting to: {highWaterMark}");
                }
            }

            var queries = new List<Tuple<string, EventLogQuery>>();
            if (policy.EnableApplicationCrash) queries.Add(new Tuple<string, EventLogQuery>("Application Crash Events", ApplicationCrashHandler.GetSearchQuery(highWaterMark, filename)));
            if (policy.EnableApplicationHang) queries.Add(new Tuple<string, EventLogQuery>("Application Hang Events", ApplicationHangHandler.GetSearchQuery(highWaterMark, filename)));
            if (policy.EnableSystemCrash) queries.Add(new Tuple<string, EventLogQuery>("System Crash Events", SystemCrashHandler.GetSearchQuery(highWaterMark, filename)));
            if (policy.EnableUnexpectedShutdown) queries.Add(new Tuple<string, EventLogQuery>("Unexpected Shutdown Events", UnexpectedShutdownHandler.GetSearchQuery(highWaterMark, filename)));
            if (policy.EnableWiFiConnect) queries.Add(new Tuple<string, EventLogQuery>("WiFi Connect Events", WiFiConnectHandler.GetSearchQuery(highWaterMark, filename)));
            if (policy.EnableWirelessSecurity) queries.Add(new Tuple<string, EventLogQuery>("Wireless Security Events", WirelessSecurityHandler.GetSearchQuery(highWaterMark, filename)));

            return queries;
        }

        /// <summary>
        /// Live-watch queries take no start time. The network profile query is added whatever the
        /// policy says, and the others follow only when enabled.
        /// </summary>
        public static IEnumerable<EventLogQuery> GetNotificationQueries(EventLogPolicy_V2_1 policy)
        {
            ValidationUtils.ThrowIfArgumentNull(policy, nameof(policy), "Missing policy");
            var queries = new List<EventLogQuery> { NetworkProfileHandler.GetSearchQuery() };

            if (policy.EnableApplicationCrash) queries.Add(ApplicationCrashHandler.GetSearchQuery());
            if (policy.EnableApplicationHang) queries.Add(ApplicationHangHandler.GetSearchQuery());
            if (policy.EnableSystemCrash) queries.Add(SystemCrashHandler.GetSearchQuery());
            if (policy.EnableUnexpectedShutdown) queries.Add(UnexpectedShutdownHandler.GetSearchQuery());
            if (policy.EnableWiFiConnect) queries.Add(WiFiConnectHandler.GetSearchQuery());
            if (policy.EnableWirelessSecurity) queries.Add(WirelessSecurityHandler.GetSearchQuery());

            return queries;
        }

        /// <summary>
        /// Parses every record before waiting on any analysis, so parsing is not blocked by slow
        /// analyses. Each parsed result is queued to rawDataList and appended to managerData, and
        /// the method returns how many records were parsed. A null handler means the static handler
        /// chain is used.
        /// </summary>
        public int Query(string queryName, ref EventLogPluginData managerData, EventLogQuery eventLogQuery, ref GenoaQueue rawDataList,
            CancellationToken cancellationToken, EventLogHandler handler = null)
        {
            ValidationUtils.ThrowIfArgumentNull(rawDataList, nameof(rawDataList), "Missing raw list object");
            ValidationUtils.ThrowIfArgumentNull(eventLogQuery, nameof(eventLogQuery), "Missing event log query object");
            ValidationUtils.ThrowIfArgumentNull(managerData, nameof(managerData), "Missing manager data object");
            var queryStartTime = DateTime.Now;
            using (var reader = EventLogUtility.CreateReader(eventLogQuery, cancellationToken))
            {
                var dataList = new List<EventLogDataWrapper>();
                var eventRecord = EventLogUtility.ReadEvent(reader, cancellationToken);
                while (eventRecord != null)
                {
                    // The analysis task is discarded here, because ProcessEventLogData has already
                    // added it to _queryTasks.
                    EventLogDataWrapper eventLogData = ProcessEventLogData(_notificationLog, eventRecord, cancellationToken, out _, handler);

                    if (eventLogData != null)
                    {
                        dataList.Add(eventLogData);
                    }
                    eventRecord = reader.ReadEvent();
                }

                var totalTime = DateTime.Now - queryStartTime;
                _notificationLog.Debug($"Initially processed {dataList.Count} {queryName} entries in {totalTime.TotalSeconds} seconds");

                Task[] tasks = null;

                // Snapshots unfinished tasks and clears the list under the lock. Completed tasks
                // are dropped, and tasks added after this point wait for the next Query.
                lock (_queryTasks)
                {
                    if (_queryTasks != null && _queryTasks.Any())
                    {
                        tasks = _queryTasks.Where(t => !t.IsCompleted).ToArray();
                        _queryTasks.Clear();
                    }
                }
                if (tasks != null)
                {
                    var tasksLength = tasks.Length;
                    if (tasksLength > 0)
                    {
                        _notificationLog.Info($"Waiting on {tasksLength} {queryName} events to perform detailed analysis");
                        try
                        {
                            Task.WaitAll(tasks, cancellationToken); //note: this method can also throw an OperationCanceledException if the cancellation token in the command processor is cancelled
                        }
                        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
                        {
                            // Rethrowing skips the enqueue below, so records parsed in this call
                            // are neither queued nor added to managerData.
                            _notificationLog.Info($"{tasksLength} {queryName} detailed analysis cancelled");
                            throw;
                        }
                    }
                }
                // Each record gets its own new Guid and current timestamp when enqueued.
                foreach (var data in dataList)
                {
                    // Enqueue the raw payload
                    rawDataList.Enqueue(new GenoaRecord
                    {
                        CreatedTimeStamp = DateTime.Now,
                        Guid = Guid.NewGuid(),
                        Payload = data
                    }, false);
                }
                // A null EventsToReport is skipped silently; the queue above still receives the
                // records.
                managerData.EventsToReport?.AddRange(dataList);
                totalTime = DateTime.Now - queryStartTime;
                // Log the event summary
                _notificationLog.Info($"Finished processing {dataList.Count} {queryName} entries in {totalTime.TotalSeconds} seconds");
                return dataList.Count;
            }
        }

        /// <summary>
        /// Subscribes before enabling so no record is missed. If enabling throws, the watcher is
        /// disposed and never added to the list.
        /// </summary>
        public void Register(EventLogQuery eventLogQuery, EventLogHandler handler = null)
        {
            ValidationUtils.ThrowIfArgumentNull(eventLogQuery, nameof(eventLogQuery), "Missing event log query object");
            _notificationHandler = handler;
            var eventLogWatcher = new EventLogWatcher(eventLogQuery);
            eventLogWatcher.EventRecordWritten += OnNewEventRecordWritten;
            try
            {
                eventLogWatcher.Enabled = true;
            }
            catch
            {
                eventLogWatcher.Dispose();
                throw;
            }

            lock (_eventLogWatcherList)
            {
                _eventLogWatcherList.Add(eventLogWatcher);
            }
        }

        /// <summary>
        /// Being async void, nothing can observe an escaping exception, so the body is wrapped in
        /// catches that log everything.
        /// </summary>
        public async void OnNewEventRecordWritten(object obj, EventRecordWrittenEventArgs arg)
        {
            try
            {
                // A cancelled token lands in the filtered catch below and is logged at debug level
                // only.
                TokenSource.Token.ThrowIfCancellationRequested();

                if (arg?.EventRecord == null)
                {
                    return;
                }

                // The record is disposed inside ProcessEventLogData, so only the returned data is
                // used after this call.
                var eventLogData = ProcessEventLogData(_notificationLog, arg.EventRecord, TokenSource.Token, out Task<bool> analysis, _notificationHandler);
                if (eventLogData == null)
                {
                    return;
                }

                if (eventLogData.NeedsFurtherAnalysis)
                {
                    try
                    {
                        // The analysis ProcessEventLogData started is awaited, not run again. A
                        // cancelled analysis is swallowed and the record is still raised below.
                        await analysis;
                    }
                    catch (OperationCanceledException)
                    {
                        // Only SystemCrashEvent cancellations are logged; others pass silently and
                        // the event is still raised.
                        if (eventLogData is SystemCrashEvent)
                        {
                            _notificationLog.Info("Further analysis for SystemCrashEvent was cancelled");
                        }
                    }
                }

                // These branches only log; network profile data is raised without a log line.
                if (eventLogData is ApplicationCrashEvent)
                {
                    _notificationLog.Info("Received new ApplicationCrashEvent");
                }
                else if (eventLogData is ApplicationHangEvent)
                {
                    _notificationLog.Info("Received new ApplicationHangEvent");
                }
                else if (eventLogData is SystemCrashEvent)
                {
                    _notificationLog.Info("Received new SystemCrashEvent");
                }
                else if (eventLogData is UnexpectedShutdownEvent)
                {
                    _notificationLog.Info("Received new UnexpectedShutdownEvent");
                }
                else if (eventLogData is WiFiConnectEvent)
                {
                    _notificationLog.Info("Received new WiFiConnectEvent");
                }
                else if (eventLogData is WirelessSecurityEvent)
                {
                    _notificationLog.Info("Received new WirelessSecurityEvent");
                }

                NewEventLogEntry?.Invoke(this, new NotificationEventArgs(eventLogData));
            }
            catch (OperationCanceledException e) when (e.CancellationToken == TokenSource.Token)
            {
                _notificationLog.Debug("OnNewEventRecordWritten: Canceled processing a newly written event record...");
            }
            catch (Exception ex)
            {
                _notificationLog.Error("OnNewEventRecordWritten: An exception occurred while processing a newly written event record: " + ex.Message);
                _notificationLog.Trace("OnNewEventRecordWritten: Stack Trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Parses one record with the given handler or else the static chain. Returns null for
        /// duplicates and for records no handler accepts. The record is disposed before returning,
        /// so callers must not touch it afterwards. Any further-analysis task started here is
        /// registered for Query to wait on and handed back in analysisTask.
        /// </summary>
        private EventLogDataWrapper ProcessEventLogData(ILog log, EventRecord eventRecord, CancellationToken externalToken, out Task<bool> analysisTask, EventLogHandler handler = null)
        {
            // Assigned first so every return path, including the duplicate and validation exits,
            // leaves the out parameter set.
            analysisTask = null;
            ValidationUtils.ThrowIfArgumentNull(log, nameof(log), "Missing log object");
            ValidationUtils.ThrowIfArgumentNull(eventRecord, nameof(eventRecord), "Missing event record object");

            // Disposes the record on every exit, including the early duplicate return.
            using (eventRecord)
            {
                log.Debug($"Event ID: {eventRecord.Id}");
                log.Debug("Publisher: " + eventRecord.ProviderName);
                log.Debug($"Time: {eventRecord.TimeCreated}");
                try
                {
                    // FormatDescription can throw EventLogException when the description cannot be
                    // rendered; it is caught so logging never aborts parsing.
                    log.Debug("Description: " + eventRecord.FormatDescription());
                }
                catch (EventLogException)
                {
                    log.Debug("Failed to collect event description");
                }

                EventLogDataWrapper eventLogData = null;
                bool isSameAsPrevious;
                lock (_lastQueuedLock)
                {
                    isSameAsPrevious = IsSameAsPreviousEvent(eventRecord, _lastQueuedEventName, _lastQueuedTimestamp, _analysisRangeMin);
                }
                // The duplicate check also applies when an explicit handler is given, but only the
                // static branch below updates the last-queued values.
                if (isSameAsPrevious)
                {
                    log.Trace($"Event is the same as the last one within {_analysisRangeMin} min, not processing it.");
                    return null;
                }
                //get the result from the handler rather than through the static list.
                if (handler != null)
                {
                    if (handler.IsValid(eventRecord))
                    {
                        eventLogData = handler.ParseEvent(eventRecord);
                    }
                }
                //statically get the objects.
                else
                {
                    lock (_lastQueuedLock)
                    {
                        // Updated before any handler is tried, so even records that no handler
                        // accepts become the baseline for the next duplicate check. Assumes
                        // property 0 exists.
                        _lastQueuedEventName = eventRecord.Properties[0].Value.ToString();
                        _lastQueuedTimestamp = eventRecord.TimeCreated.GetValueOrDefault();
                    }

                    // The first handler whose IsValid accepts the record wins, so the order of
                    // this chain decides which handler parses overlapping records.
                    if (ApplicationCrashHandler.IsValid(eventRecord))
                    {
                        eventLogData = ApplicationCrashHandler.ParseEvent(eventRecord);
                    }
                    else if (ApplicationHangHandler.IsValid(eventRecord))
                    {
                        eventLogData = ApplicationHangHandler.ParseEvent(eventRecord);
                    }
                    else if (NetworkProfileHandler.IsValid(eventRecord))
                    {
                        eventLogData = NetworkProfileHandler.ParseEvent(eventRecord);
                    }
                    else if (SystemCrashHandler.IsValid(eventRecord))
                    {
                        eventLogData = SystemCrashHandler.ParseEvent(eventRecord);
                    }
                    else if (UnexpectedShutdownHandler.IsValid(eventRecord))
                    {
                        eventLogData = UnexpectedShutdownHandler.ParseEvent(eventRecord);
                    }
                    else if (WiFiConnectHandler.IsValid(eventRecord))
                    {
                        eventLogData = WiFiConnectHandler.ParseEvent(eventRecord);
                    }
                    else if (WirelessSecurityHandler.IsValid(eventRecord))
                    {
                        eventLogData = WirelessSecurityHandler.ParseEvent(eventRecord);
                    }

                }

                // Analysis starts only for flagged data. A non-null task is recorded for Query to
                // wait on and is also returned through the out parameter.
                if (eventLogData != null && eventLogData.NeedsFurtherAnalysis)
                {
                    analysisTask = eventLogData.PerformFurtherAnalysis(externalToken);
                    if (analysisTask != null)
                    {
                        lock (_queryTasks)
                        {
                            _queryTasks.Add(analysisTask);
                        }
                    }
                }

                return eventLogData;
            }
        }

        /// <summary>
        /// Example: the previous record is "app.exe" at 10:00. Another "app.exe" at 10:03 gives 3,
        /// which is below 5, so it is a duplicate. One at 10:05 gives 5, which is not below 5, so
        /// it is processed. An earlier time gives a negative span and counts as a duplicate. An
        /// empty previous name never matches.
        /// </summary>
        private static bool IsSameAsPreviousEvent(EventRecord eventRecord, string previousEventName, DateTime previousEventTime, int analysisRangeMin)
        {
            if (string.IsNullOrEmpty(previousEventName))
            {
                return false;
            }
            if (eventRecord.Properties[0].Value.ToString() == previousEventName)
            {
                return (eventRecord.TimeCreated.GetValueOrDefault() - previousEventTime).TotalMinutes < analysisRangeMin;
            }
            return false;
        }
    }
}
