// Stand-in for the agent's interface assembly: the agent data handler contract and the data models
// that plug-ins report and post.
using System;
using System.Collections.Generic;

namespace Torritix.Genoa.Agent.Interfaces
{
    public interface IAgentDataHandler
    {
    }
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
        public bool PoliciesEnforced { get; set; }
    }

    public enum AgentDataType
    {
        PER_DEVICE_TELEMETRY_DATA,
    }

    public interface IAgentData
    {
        AgentDataType DataType { get; set; }
        string EventData { get; set; }
        int EventId { get; set; }
        string PluginId { get; set; }
        DateTime EventTime { get; set; }
    }

    public class AgentData : IAgentData
    {
        public AgentDataType DataType { get; set; }
        public string EventData { get; set; }
        public int EventId { get; set; }
        public string PluginId { get; set; }
        public DateTime EventTime { get; set; }
    }

    public class AgentDataPost
    {
        public AgentDataPost(List<IAgentData> dataList)
        {
            DataList = dataList;
        }

        public List<IAgentData> DataList { get; set; }
    }
}
