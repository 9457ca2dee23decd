// Stand-in for the Windows event log service and the System.Diagnostics.Eventing.Reader API over it.
// Records live in memory; queries are matched per <Select Path="..."> (or as a plain XPath on the
// query's path) against each record rendered as Windows event XML.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2,
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            PathType = pathType;
            Query = query;
            Selects = EventLogService.Selects(this);
        }

        public string Path { get; }
        public PathType PathType { get; }
        public string Query { get; }

        /// <summary>
        /// The (path, XPath) pairs the query selects, parsed once for every record it is matched against.
        /// </summary>
        internal IReadOnlyList<(string Path, string XPath)> Selects { get; }
    }

    public class EventProperty
    {
        public EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message)
        {
        }
    }

    public class EventRecord : IDisposable
    {
        public int Id { get; set; }
        public string ProviderName { get; set; }
        public string LogName { get; set; }
        public byte? Level { get; set; }
        public DateTime? TimeCreated { get; set; }
        public long? RecordId { get; set; }
        public IList<EventProperty> Properties { get; set; } = new List<EventProperty>();

        public string LevelDisplayName
        {
            get
            {
                switch (Level)
                {
                    case 1: return "Critical";
                    case 2: return "Error";
                    case 3: return "Warning";
                    case 5: return "Verbose";
                    default: return "Information";
                }
            }
        }

        /// <summary>
        /// No provider message templates are installed, so the description is the event's data.
        /// </summary>
        public string FormatDescription() => string.Join(" ", Properties.Select(p => p.Value));

        /// <summary>
        /// The record holds no handle to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        public EventRecordWrittenEventArgs(EventRecord eventRecord)
        {
            EventRecord = eventRecord;
        }

        public EventRecord EventRecord { get; }
        public Exception EventException { get; }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> _records;

        public EventLogReader(EventLogQuery query)
        {
            EventLogService.Validate(query);
            IEnumerable<EventRecord> source = query.PathType == PathType.FilePath
                ? EventLogService.ReadFile(query.Path)
                : EventLogService.Snapshot();
            _records = new Queue<EventRecord>(source.Where(record => EventLogService.Matches(query, record)));
        }

        public EventRecord ReadEvent() => _records.Count > 0 ? _records.Dequeue() : null;

        public void Dispose()
        {
            _records.Clear();
        }
    }

    public class EventLogWatcher : IDisposable
    {
        private bool _enabled;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            Query = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        internal EventLogQuery Query { get; }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (value)
                {
                    EventLogService.Validate(Query);
                }

                _enabled = value;
                EventLogService.Watch(this, value);
            }
        }

        internal void Raise(EventRecord record) => EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record));

        public void Dispose()
        {
            Enabled = false;
        }
    }

    /// <summary>
    /// The event logs themselves: written records, numbered in order, and the enabled watchers.
    /// </summary>
    public static class EventLogService
    {
        private static readonly object Sync = new object();
        private static readonly List<EventRecord> Records = new List<EventRecord>();
        private static readonly List<EventLogWatcher> Watchers = new List<EventLogWatcher>();
        private static long _lastRecordId;

        /// <summary>
        /// Stores the record with the next record id (and now as its time when it has none), then
        /// raises every enabled watcher whose query it matches.
        /// </summary>
        public static void Write(EventRecord record)
        {
            List<EventLogWatcher> watchers;
            lock (Sync)
            {
                record.RecordId = ++_lastRecordId;
                record.TimeCreated = record.TimeCreated ?? DateTime.Now;
                Records.Add(record);
                watchers = Watchers.ToList();
            }

            foreach (EventLogWatcher watcher in watchers.Where(w => Matches(w.Query, record)))
            {
                watcher.Raise(record);
            }
        }

        /// <summary>
        /// Writes the events of a file in Windows' event XML and returns how many there were.
        /// </summary>
        public static int Import(string xmlFile)
        {
            List<EventRecord> records = ReadFile(xmlFile);
            records.ForEach(Write);
            return records.Count;
        }

        internal static List<EventRecord> Snapshot()
        {
            lock (Sync)
            {
                return Records.ToList();
            }
        }

        internal static void Watch(EventLogWatcher watcher, bool enabled)
        {
            lock (Sync)
            {
                Watchers.Remove(watcher);
                if (enabled)
                {
                    Watchers.Add(watcher);
                }
            }
        }

        internal static List<EventRecord> ReadFile(string path)
        {
            var records = new List<EventRecord>();
            foreach (XElement evt in XDocument.Load(path).Descendants().Where(e => e.Name.LocalName == "Event"))
            {
                XElement system = Child(evt, "System");
                string time = (string)Child(system, "TimeCreated")?.Attribute("SystemTime");
                records.Add(new EventRecord
                {
                    Id = (int)Child(system, "EventID"),
                    ProviderName = (string)Child(system, "Provider")?.Attribute("Name"),
                    LogName = (string)Child(system, "Channel"),
                    Level = (byte?)(int?)Child(system, "Level"),
                    TimeCreated = time == null
                        ? (DateTime?)null
                        : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToLocalTime(),
                    Properties = (Child(evt, "EventData")?.Elements() ?? Enumerable.Empty<XElement>())
                        .Where(e => e.Name.LocalName == "Data")
                        .Select(e => new EventProperty(e.Value))
                        .ToList(),
                });
            }

            return records;
        }

        /// <summary>
        /// A record matches when any Select of a QueryList (or the plain XPath of the query) names
        /// its log and its XPath holds for the record. Records read from a file match on XPath
        /// alone.
        /// </summary>
        internal static bool Matches(EventLogQuery query, EventRecord record)
        {
            XPathNavigator navigator = ToXml(record).CreateNavigator();
            double age = (DateTime.Now - record.TimeCreated.GetValueOrDefault()).TotalMilliseconds;
            foreach ((string path, string xpath) in query.Selects)
            {
                if (query.PathType == PathType.LogName && !string.Equals(path, record.LogName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // timediff(@SystemTime) is the event's age in milliseconds.
                string expression = xpath.Replace("timediff(@SystemTime)", age.ToString("F0", CultureInfo.InvariantCulture));
                if ((bool)navigator.Evaluate($"boolean({expression})"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// As the service does when a reader opens or a watcher is enabled: a query whose XPath does
        /// not parse is refused.
        /// </summary>
        internal static void Validate(EventLogQuery query)
        {
            foreach ((string _, string xpath) in query.Selects)
            {
                try
                {
                    XPathExpression.Compile($"boolean({xpath.Replace("timediff(@SystemTime)", "0")})");
                }
                catch (XPathException ex)
                {
                    throw new EventLogException("The specified query is invalid. " + ex.Message);
                }
            }
        }

        internal static IReadOnlyList<(string Path, string XPath)> Selects(EventLogQuery query)
        {
            if (!query.Query.TrimStart().StartsWith("<QueryList", StringComparison.Ordinal))
            {
                return new[] { (query.Path, query.Query) };
            }

            return XDocument.Parse(query.Query).Descendants("Select")
                .Select(select => ((string)select.Attribute("Path"), select.Value))
                .ToList();
        }

        private static XDocument ToXml(EventRecord record)
        {
            return new XDocument(
                new XElement("Event",
                    new XElement("System",
                        new XElement("Provider", new XAttribute("Name", record.ProviderName ?? string.Empty)),
                        new XElement("EventID", record.Id),
                        new XElement("Level", record.Level ?? 0),
                        new XElement("TimeCreated", new XAttribute("SystemTime", record.TimeCreated.GetValueOrDefault().ToUniversalTime().ToString("o"))),
                        new XElement("EventRecordID", record.RecordId),
                        new XElement("Channel", record.LogName ?? string.Empty)),
                    new XElement("EventData", record.Properties.Select(p => new XElement("Data", p.Value)))));
        }

        private static XElement Child(XElement parent, string name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    }
}
