using System.Xml.Serialization;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    /// <summary>
    /// Subclasses override DataObject to expose their typed Data under their own JSON name.
    /// </summary>
    public class EventLogDataWrapper
    {
        public virtual EventLogData DataObject { get; set; }

        // For the perfan plugin to pipe in events it needs further analysis on to discover
        // if it's reporting an anomaly.
        [JsonIgnore][XmlIgnore]
        public bool NeedsFurtherAnalysis { get; set; }

        /// <summary>
        /// The default reports that no anomaly was found.
        /// </summary>
        public virtual Task<bool> PerformFurtherAnalysis(CancellationToken token)
        {
            // Anomaly not found.
            return Task.FromResult(false);
        }
    }
}
