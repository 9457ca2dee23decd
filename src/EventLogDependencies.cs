/*
 * Defines a plain class carrying one read-write boolean property, EventLog.
 */
namespace Torritix.Genoa.Agent.Plugin.EventLog
{
    public class EventLogDependencies
    {
        public bool EventLog { get; set; }
    }
}
