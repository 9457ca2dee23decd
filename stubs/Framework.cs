// Stand-in for the agent framework's common assemblies (logging, plug-in annotations, helpers and
// the agent interface). Only the members the Event Log Crawler plug-in calls are here.
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Threading;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Error(string message, params object[] args);
        void Warning(string message, params object[] args);
        void Info(string message, params object[] args);
        void Debug(string message, params object[] args);
        void Trace(string message, params object[] args);
    }

    /// <summary>
    /// Writes "time LEVEL [name] message" lines to standard output.
    /// </summary>
    public class ConsoleLog : ILog
    {
        private readonly string _name;

        public ConsoleLog(string name)
        {
            _name = name;
        }

        public void Error(string message, params object[] args) => Write("ERROR", message, args);
        public void Warning(string message, params object[] args) => Write("WARN", message, args);
        public void Info(string message, params object[] args) => Write("INFO", message, args);
        public void Debug(string message, params object[] args) => Write("DEBUG", message, args);
        public void Trace(string message, params object[] args) => Write("TRACE", message, args);

        private void Write(string level, string message, object[] args)
        {
            string text = args != null && args.Length > 0 ? string.Format(message, args) : message;
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{_name}] {text}");
        }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Helper
{
    public static class ValidationUtils
    {
        public static void ThrowIfArgumentNull(object value, string name, string message)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name, message);
            }
        }
    }

    /// <summary>
    /// Opens and reads the event log, giving up when the token is cancelled.
    /// </summary>
    public static class EventLogUtility
    {
        public static EventLogReader CreateReader(EventLogQuery query, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new EventLogReader(query);
        }

        public static EventRecord ReadEvent(EventLogReader reader, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return reader.ReadEvent();
        }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Interfaces.AgentEvents;

    public enum AgentState
    {
        Stopped,
        Starting,
        Running,
        Stopping,
    }

    public interface IAgent
    {
        AgentState State { get; }

        /// <summary>
        /// Folder where plug-ins keep their caches and queues.
        /// </summary>
        string DataPath { get; }

        void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        object FindPluginByType(Type type);
        IEnumerable<object> FindPluginsByType(Type type);
        void NotifyPluginStateChanged();
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    public class EventManagerArgs : EventArgs
    {
    }

    public enum PowerBroadcastStatusChange
    {
        PBT_APMSUSPEND = 4,
        PBT_APMRESUMESUSPEND = 7,
    }

    public class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastStatusChange Status { get; set; }
    }
}
