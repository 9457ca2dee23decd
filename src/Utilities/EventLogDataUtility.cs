/*
 * Binds the shared plugin-data utility base to EventLogPluginData under this plugin's cache
 * identifier; all behaviour comes from the base class.
 */
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.EventLog.Utilities
{
    public sealed class EventLogDataUtility : BasePluginDataUtility<EventLogPluginData>, IEventLogDataUtility
    {
        protected override string PluginCacheIdentifier => "Event Log Crawler Plugin";
        public EventLogDataUtility(IAgent p_agent, ILog p_log) :
            base(p_agent, p_log)
        {
        }
    }
}
