// Stand-in for the WLAN API query: the BSSID that each wireless interface is connected to, as the
// host connected it.
using System;
using System.Collections.Concurrent;
using Torritix.Client.Framework.Common;

namespace DCF.Common
{
    public static class WLanQuery
    {
        private static readonly ConcurrentDictionary<Guid, string> Connections = new ConcurrentDictionary<Guid, string>();

        public static void Connect(Guid interfaceGuid, string bssid)
        {
            Connections[interfaceGuid] = bssid;
        }

        public static string GetBssid(Guid interfaceGuid, ILog log)
        {
            if (Connections.TryGetValue(interfaceGuid, out string bssid))
            {
                return bssid;
            }

            log?.Debug($"WLAN interface {interfaceGuid} is not connected");
            return string.Empty;
        }
    }
}
