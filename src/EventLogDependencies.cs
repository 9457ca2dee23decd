using DCF.Common;
using Torritix.Genoa.Agent.Plugin.Common;

using Torritix.Genoa.Agent.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.EventLog
{
    public class EventLogDependencies
    {
        /// <summary>
        /// Defaults to false, so no dependency unless explicitly set.
        /// </summary>
        public bool EventLog { get; set; }
    }
}
