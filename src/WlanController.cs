/*
 * Keeps one WlanClient behind a singleton created on first use. SetProperty, Start and Stop pass
 * the host's reason code out as an int and return true only when it is 0. QueryProperty returns
 * the hosted network settings as the client gives them.
 */
using NativeWifi;

namespace ZapyaSoftAp
{
    /// <summary>
    /// The hosted network (the hotspot) through the WLAN API. Each call gives the host's reason
    /// code, 0 on success.
    /// </summary>
    public class WlanController
    {
        private static WlanController m_Instance = null;
        /// <summary>
        /// Every call made through the single instance goes through this one client.
        /// </summary>
        private WlanClient client = new WlanClient();

        public static WlanController Instance()
        {
            if (m_Instance == null)
            {
                m_Instance = new WlanController();
            }
            return m_Instance;
        }

        public WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS QueryProperty()
        {
            return client.QueryHostedNetworkSettings();
        }

        public bool SetProperty(string ssid, string key, out int reason)
        {
            reason = (int)client.SetHostedNetworkSettings(ssid, key);
            return reason == 0;
        }

        public bool Start(out int reason)
        {
            reason = (int)client.StartHostedNetwork();
            return reason == 0;
        }

        public bool Stop(out int reason)
        {
            reason = (int)client.StopHostedNetwork();
            return reason == 0;
        }
    }
}
