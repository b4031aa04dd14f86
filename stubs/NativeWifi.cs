// Stand-in for the managed WLAN API (NativeWifi) and wlanapi's hosted network, over
// stubs/machine.json: the enabled physical wireless adapters, their interface options, and the
// hosted network with Windows' rules for SSID, key and the virtual Wi-Fi adapter.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Stubs;

namespace NativeWifi
{
    public enum WLAN_INTF_OPCODE
    {
        wlan_intf_opcode_autoconf_enabled = 1,
        wlan_intf_opcode_background_scan_enabled = 2,
        wlan_intf_opcode_media_streaming_mode = 3,
        wlan_intf_opcode_radio_state = 4
    }

    public enum WLAN_HOSTED_NETWORK_REASON
    {
        wlan_hosted_network_reason_success = 0,
        wlan_hosted_network_reason_bad_parameters = 2,
        wlan_hosted_network_reason_ap_start_failed = 19
    }

    public class WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
    {
        public string SSID;
    }

    public class WlanClient
    {
        public class WlanInterface
        {
            private readonly JObject adapter;

            internal WlanInterface(JObject adapter)
            {
                this.adapter = adapter;
            }

            public Guid InterfaceGuid { get { return new Guid((string)adapter["GUID"]); } }
            public string InterfaceName { get { return (string)adapter["NetConnectionID"]; } }

            public void SetInterfaceInt(WLAN_INTF_OPCODE opCode, int value)
            {
                MachineFile.ChangeAdapter((string)adapter["GUID"], a => a["WlanOptions"][opCode.ToString()] = value);
            }
        }

        public WlanInterface[] Interfaces
        {
            get
            {
                return MachineFile.Adapters()
                    .Where(a => (bool)a["Wireless"] && (bool)a["PhysicalAdapter"] && MachineFile.Enabled(a))
                    .Select(a => new WlanInterface(a))
                    .ToArray();
            }
        }

        public WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS QueryHostedNetworkSettings()
        {
            return new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS { SSID = (string)MachineFile.Load()["HostedNetwork"]["SSID"] };
        }

        public WLAN_HOSTED_NETWORK_REASON SetHostedNetworkSettings(string ssid, string key)
        {
            if (string.IsNullOrEmpty(ssid) || ssid.Length > 32 || key == null || key.Length < 8 || key.Length > 63)
            {
                return WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_bad_parameters;
            }
            MachineFile.Change(m =>
            {
                m["HostedNetwork"]["SSID"] = ssid;
                return m["HostedNetwork"]["Key"] = key;
            });
            return WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success;
        }

        /// <summary>
        /// The hosted network runs on the virtual Wi-Fi adapter, so it fails to start when that
        /// adapter is missing or disabled.
        /// </summary>
        public WLAN_HOSTED_NETWORK_REASON StartHostedNetwork()
        {
            JObject virtualWifi = MachineFile.Adapters().FirstOrDefault(a => ((string)a["PNPDeviceID"]).Contains("VWIFIMP_SAP"));
            if (virtualWifi == null || !MachineFile.Enabled(virtualWifi))
            {
                return WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_ap_start_failed;
            }
            MachineFile.Change(m => m["HostedNetwork"]["Started"] = true);
            return WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success;
        }

        public WLAN_HOSTED_NETWORK_REASON StopHostedNetwork()
        {
            MachineFile.Change(m => m["HostedNetwork"]["Started"] = false);
            return WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success;
        }
    }
}
