/*
 * Changes the IP address, gateway, DNS servers and DHCP mode of one network adapter through its
 * WMI Win32_NetworkAdapterConfiguration instance. Create looks up the instance whose SettingID
 * matches the given GUID and returns an IpManager only when that configuration is IP-enabled. Each
 * setter then calls one or two WMI methods on it. A setter returns true only when every WMI method
 * it ran returned 0; otherwise it logs the code or exception and returns false.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

using System.Net;
using System.Net.Sockets;
using loggers;




namespace ZapyaService
{
    /// <summary>
    /// 处理DNS/IP
    /// </summary>
    class IpManager
    {
        /// <summary>
        /// The adapter configuration found by SearchEnabled; every setter invokes its WMI methods
        /// on this object.
        /// </summary>
        ManagementObject _mo = null;


        private IpManager(ManagementObject o)
        {
            _mo = o;
        }
        /// <summary>
        /// Returns null when no configuration matches or the match is not IP-enabled, so callers
        /// must check before using the setters.
        /// </summary>
        public static IpManager Create(string guid)
        {
            Guid tGuid = GuidWrapper.Parse(guid);
            ManagementObject o = SearchEnabled(tGuid);
            if (o != null)
            {
                return new IpManager(o);
            }
            return null;
        }

        protected static ManagementObject SearchEnabled(Guid guid)
        {
            try
            {
                using (ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    // The loop stops at the first configuration whose SettingID equals the GUID.
                    // If that one is not IP-enabled the result is null, and later entries are not
                    // examined.
                    foreach (ManagementObject mo in moc)
                    {
                        string settingID = (string)mo["SettingID"];
                        Guid tGuid = GuidWrapper.Parse(settingID);
                        if (guid.Equals(tGuid))
                        {
                            if ((bool)mo["IPEnabled"])
                            {
                                return mo;
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception er)
            {
                loger.Instance.Error("Search Win32_NetworkAdapterConfiguration error: " + er.Message);
            }
            return null;
        }

        /// <summary>
        /// Null or empty input returns false before any WMI call. EnableStatic takes arrays, so the
        /// single address and mask are wrapped as one-element arrays.
        /// </summary>
        protected bool SetStaticIp(string ipAddress, string subnetMask)
        {
            if (string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(subnetMask))
            {
                return false;
            }
            try
            {
                ManagementBaseObject paramsForStaticIP = _mo.GetMethodParameters("EnableStatic");
                paramsForStaticIP["IPAddress"] = new string[] { ipAddress };
                paramsForStaticIP["SubnetMask"] = new string[] { subnetMask };
                ManagementBaseObject resultForStaticIP = _mo.InvokeMethod("EnableStatic", paramsForStaticIP, null);
                if ((uint)resultForStaticIP["returnValue"] == 0)
                {
                    return true;
                }
                else
                {
                    loger.Instance.Error("SetStaticIp error: " + ( uint)resultForStaticIP["returnValue"]);
                    return false;
                }

            }
            catch (Exception er)
            {
                loger.Instance.Error("SetStaticIp ManagementObject error: " + er.Message);
                return false;
            }
        }
        public bool SetGateway(string gateway)
        {
            if (string.IsNullOrEmpty(gateway))
            {
                return false;
            }
            try
            {
                ManagementBaseObject paramsForSetGateways = _mo.GetMethodParameters("SetGateways");
                paramsForSetGateways["DefaultIPGateway"] = new string[] { gateway };
                // The single gateway is given a cost metric of 1.
                paramsForSetGateways["GatewayCostMetric"] = new int[] { 1 };
                ManagementBaseObject resultForSetGateways = _mo.InvokeMethod("SetGateways", paramsForSetGateways, null);
                if ((uint)resultForSetGateways["returnValue"] == 0)
                {
                    return true;
                }
                else
                {
                    loger.Instance.Error("SetGateway error: " + (uint)resultForSetGateways["returnValue"]);
                    return false;
                }

            }
            catch (Exception er)
            {
                loger.Instance.Error("SetStaticIp ManagementObject error: " + er.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the address and mask first and only then the gateway. If the address step fails,
        /// the gateway is not attempted. With the gateway left null, a successful address step
        /// alone returns true. The mask defaults to 255.255.255.0.
        /// </summary>
        public bool SetStaticIP(string ipAddress, string subnetMask = "255.255.255.0", string gateway = null)
        {
            try
            {
                if (!SetStaticIp(ipAddress, subnetMask))
                {
                    return false;
                }
                if (gateway != null)
                {
                    return SetGateway(gateway);
                }
                return true;
            }
            catch (Exception err)
            {
                loger.Instance.Error("SetIP error: " + err.Message);
                return false;
            }
        }

        public bool SetDns(string dnsServers)
        {
            try
            {
                ManagementBaseObject paramsForSetDNSServerSearchOrder = _mo.GetMethodParameters("SetDNSServerSearchOrder");
                // The text is split on commas without trimming: "a,b" gives two entries, while "a,
                // b" keeps a leading space on the second. A null argument throws inside the try
                // and the method returns false.
                paramsForSetDNSServerSearchOrder["DNSServerSearchOrder"] = dnsServers.Split(',');
                ManagementBaseObject resultForSetDNSServerSearchOrder = _mo.InvokeMethod("SetDNSServerSearchOrder", paramsForSetDNSServerSearchOrder, null);
                if ((uint)resultForSetDNSServerSearchOrder["returnValue"] == 0)
                {
                    return true;
                }
                else
                {
                    loger.Instance.Error("SetDns error: " + (uint)resultForSetDNSServerSearchOrder["returnValue"]);
                    return false;
                }
            }
            catch (Exception er)
            {
                loger.Instance.Error("SetDns error: " + er.Message);
                return false;
            }
        }

        public bool SetDhcp()
        {
            UInt32 returnValue = 0;
            try
            {
                // This InvokeMethod overload returns the method's return value itself, which is
                // cast to UInt32; a nonzero value is logged as an error.
                returnValue = (UInt32)_mo.InvokeMethod("EnableDHCP", null);
                if (returnValue == 0)
                {
                    return true;
                }
                else
                {
                    loger.Instance.Error("EnableDHCP error: " + returnValue);
                    return false;
                }
            }
            catch (Exception er)
            {
                loger.Instance.Error("SetDns error : " + er.Message);
            }
            return false;
        }
    }
}
