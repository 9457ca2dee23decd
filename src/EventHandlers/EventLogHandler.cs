/*
 * Base for handlers that each target one event id and provider. Subclasses override EventId,
 * ProviderName and EventLocation, and the base builds XPath queries from them and checks records
 * against them. GetSearchQuery wraps the select text from GetSearchString in a QueryList. It
 * targets a file when a filename is given and the System log otherwise; with a high-water mark,
 * the select also keeps only events no older than that mark. Subclasses override IsValid to add
 * property-count checks, and ParseEvent to turn a record into an EventLogDataWrapper (the base
 * version returns null).
 */
using System;
using Torritix.Genoa.Agent.Plugin.EventLog.EventData;
using System.Diagnostics.Eventing.Reader;
using Torritix.Client.Framework.Helper;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventHandlers
{
    public abstract class EventLogHandler
    {
        // Usually this is where you NAIL the EventId
        protected virtual int EventId { get; }
        // Usually this is where you NAIL the event provider name
        protected virtual string ProviderName { get; } = string.Empty;
        
        // These define where the event is getting pulled from.
        protected virtual string EventLocation { get; } = string.Empty;
        /// <summary>
        /// The {0} placeholder is left for string.Format to fill with the path, while EventId and
        /// ProviderName are interpolated each time the property is read.
        /// </summary>
        protected virtual string SelectString => "<Select Path=\"{0}\"> " +
                                         " *[System" +
                                         "    [" +
                                         $"     EventID={EventId}" +
                                         "      and" +
                                         $"      Provider[@Name=\"{ProviderName}\"]" +
                                         "    ]" +
                                         "  ]" +
                                         "</Select>";

        protected virtual string HighWaterMarkSelectString => "<Select Path=\"{0}\">" +
                                                   "*  [System" +
                                                   "    [" +
                                                   $"     EventID={EventId}" +
                                                   "      and" +
                                                   $"      Provider[@Name=\"{ProviderName}\"]" +
                                                   "      and" +
                                                   "       TimeCreated[timediff(@SystemTime) &lt;= {1}]" +
                                                   "    ]" +
                                                   "  ]" +
                                                   "</Select>";

        protected string GetLocation(string filename)
        {
            if (filename != null)
            {
                return "file://" + filename;
            }

            return EventLocation;
        }

        // Actually gets or creates EventLogQueries
        public EventLogQuery GetSearchQuery(DateTime? highWaterMark = null, string filename = null)
        {
            var eventLogQuery =
                $"<QueryList><Query Id=\"0\" Path=\"{GetLocation(filename)}\">{GetSearchString(highWaterMark, filename)}</Query></QueryList>";

            if (filename != null)
                return new EventLogQuery(filename, PathType.FilePath, eventLogQuery);

            return new EventLogQuery("System", PathType.LogName, eventLogQuery);
        }

        public string GetSearchString(DateTime? highWaterMark, string filename)
        {
            if (highWaterMark == null)
            {
                return string.Format(SelectString, GetLocation(filename));
            }

            // Uses local time, so the high-water mark must be local time too; a mark 90 seconds
            // old yields 90000.
            var timeSinceHighWaterMark = DateTime.Now - highWaterMark;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, HighWaterMarkSelectString, GetLocation(filename),
                timeSinceHighWaterMark.Value.TotalMilliseconds);
        }

        // Override if a different sanity check of event validity is required.
        // By default we'll sanity check that the eventId and provider name are correct
        public virtual bool IsValid(EventRecord eventRecord)
        {
            // Implicit Requirements Checks. 
            ValidationUtils.ThrowIfArgumentNull(eventRecord, "eventRecord", "Missing eventRecord to validate");

            return (eventRecord.Id == EventId && eventRecord.ProviderName == ProviderName);
        }

        public virtual EventLogDataWrapper ParseEvent(EventRecord eventRecord)
        {
            return null;
        }
    }
}
