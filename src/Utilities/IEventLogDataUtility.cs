using System;

namespace Torritix.Genoa.Agent.Plugin.EventLog.Utilities
{
    /// <summary>
    /// Access to the plugin's cached state, read and changed under the utility's lock and saved on
    /// request.
    /// </summary>
    public interface IEventLogDataUtility
    {
        void UpdatePluginData(Action<EventLogPluginData> update);

        T ReadPluginData<T>(Func<EventLogPluginData, T> read);

        void SecureSavePluginCache();
    }
}
