/*
 * Checks whether a .NET network interface holds a given IPv4 address, and sets a static IP on an
 * interface by passing its Id to ServiceUtil.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ZapyaService;
using loggers;

namespace ZapyaSoftAp
{
    /// <summary>
    /// The IPv4 address of the hotspot's adapter.
    /// </summary>
    class VirtualWiFi
    {
        /// <summary>
        /// True when the interface holds that IPv4 address.
        /// </summary>
        public static bool GetZapyaIpSuccessByHlpEx(NetworkInterface nw, string ip)
        {
            if (nw == null)
            {
                return false;
            }
            try
            {
                foreach (UnicastIPAddressInformation info in nw.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork && info.Address.ToString() == ip)
                    {
                        return true;
                    }
                }
            }
            catch (Exception er)
            {
                loger.Instance.Error("GetZapyaIpSuccessByHlpEx error: " + er.Message);
            }
            return false;
        }

        public static bool SetStaticIP(NetworkInterface nw, string ip)
        {
            // Passing nw.Id with isId set sends it straight to IpManager.Create, skipping the
            // lookup by connection name; a null interface gives false.
            return nw != null && ServiceUtil.SetStaticIP(ip, nw.Id, true);
        }
    }
}
