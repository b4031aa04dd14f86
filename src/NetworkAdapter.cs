using System.Net.NetworkInformation;
using NETCONLib;

namespace ZapyaService
{
    /// <summary>
    /// One ICS connection with its properties, its sharing configuration and, when one matches,
    /// its .NET interface.
    /// </summary>
    class NetworkAdapter
    {
        public INetConnection iConn;
        public INetConnectionProps iProps;
        public INetSharingConfiguration iConfig;
        public NetworkInterface nwInterface;
    }
}
