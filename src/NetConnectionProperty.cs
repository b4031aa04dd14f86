using System;
using NETWORKLIST;

namespace ZapyaService
{
    /// <summary>
    /// An ICS adapter with its Network List Manager connection, which may be null when the adapter
    /// has none.
    /// </summary>
    class NetConnectionProperty
    {
        public NetworkAdapter adapter;
        public INetworkConnection iNetConn;
        public INetwork iNetwork;

        public NetConnectionProperty(NetworkAdapter adapter, INetworkConnection iNetConn)
        {
            this.adapter = adapter;
            this.iNetConn = iNetConn;
            this.iNetwork = (iNetConn == null) ? null : iNetConn.GetNetwork();
        }

        public bool IsNetwork(Guid nwId)
        {
            return iNetwork != null && iNetwork.GetNetworkId().Equals(nwId);
        }

        public bool IsConnectedToInternet()
        {
            return iNetConn != null && iNetConn.IsConnectedToInternet;
        }
    }
}
