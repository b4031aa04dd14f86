using System.Collections.Generic;
using System.Net;

namespace ZapyaService
{
    /// <summary>
    /// What the DHCP server hands its clients beside their address.
    /// </summary>
    class DhcpConfig
    {
        public List<IPAddress> dnsServer = new List<IPAddress>();
    }
}
