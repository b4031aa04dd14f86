using System;
using System.Collections.Generic;
using NETWORKLIST;

namespace ZapyaService
{
    /// <summary>
    /// Picks the connections to share: the public one (internet) and the private one (hotspot).
    /// </summary>
    static class ConnectionManager
    {
        public static NetConnectionProperty GetPublicConnection()
        {
            return GetPublicConnection(IcsManager.Instance.GetAvailableAdapters());
        }

        /// <summary>
        /// A connected physical adapter, one connected to the internet first; null if none.
        /// </summary>
        private static NetConnectionProperty GetPublicConnection(List<NetworkAdapter> adapters)
        {
            List<Guid> physicalIds = NetworkDeviceTool.GetPhysicalAdapterIds();
            NetConnectionProperty connected = null;
            foreach (NetworkAdapter na in adapters)
            {
                Guid id = GuidWrapper.Parse(na.iProps.Guid);
                INetworkConnection conn = NetworkListCollector.Instance.GetConnection(id);
                if (!physicalIds.Contains(id) || conn == null || !conn.IsConnected)
                {
                    continue;
                }
                if (conn.IsConnectedToInternet)
                {
                    return new NetConnectionProperty(na, conn);
                }
                if (connected == null)
                {
                    connected = new NetConnectionProperty(na, conn);
                }
            }
            return connected;
        }

        /// <summary>
        /// The private connection is the virtual Wi-Fi adapter's; either side is null when not
        /// found.
        /// </summary>
        public static void GetIcsConnections(ref NetConnectionProperty ncPublic, ref NetConnectionProperty ncPrivate)
        {
            List<NetworkAdapter> adapters = IcsManager.Instance.GetAvailableAdapters();
            ncPublic = GetPublicConnection(adapters);
            ncPrivate = null;
            Guid privateId = NetworkDeviceTool.GetVirtualWifiAdapterId();
            foreach (NetworkAdapter na in adapters)
            {
                if (GuidWrapper.Parse(na.iProps.Guid).Equals(privateId))
                {
                    ncPrivate = new NetConnectionProperty(na, NetworkListCollector.Instance.GetConnection(privateId));
                }
            }
        }
    }
}
