/*
 * Static helpers the service uses to run the hotspot and its surroundings. They start and stop the
 * hosted network through WlanController and notify IcsController, set an adapter's IP through
 * IpManager, repair the setup, launch an update package, open the DHCP server's UDP ports in the
 * firewall and enable the shutdown privilege. HostedInfo is shared state: it is written when the
 * hosted network starts and left unchanged when it stops. Most methods catch and log their own
 * exceptions, returning false where they return a value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using NativeWifi;
using NetFwTypeLib;
using ZapyaSoftAp;
using loggers;

namespace ZapyaService
{
    /// <summary>
    /// The hotspot as last started: its SSID and the adapter that carries it.
    /// </summary>
    public class HostedNetworkInfo
    {
        public string Ssid = "";
        public string Name = "";
        public string Mac = "";
    }

    static class ServiceUtil
    {
        /// <summary>
        /// Filled only after StartHostednetwork succeeds, with the given SSID and with the virtual
        /// Wi-Fi adapter's connection name and MAC from WMI.
        /// </summary>
        public static HostedNetworkInfo HostedInfo = new HostedNetworkInfo();
        /// <summary>
        /// One name serves both firewall paths: the Vista rule and each XP open port carry it, and
        /// CloseDHCPPorts removes the rule by it.
        /// </summary>
        private static readonly string DHCP_RULE_NAME = "ZapyaService DHCP";
        /// <summary>
        /// These are the server and client ports DhcpService uses; string.Join makes them the
        /// rule's "67,68".
        /// </summary>
        private static readonly int[] DHCP_PORTS = { 67, 68 };

        public static long CurrentTimeMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// OpenICS and CloseICS pass IcsController's result code straight through.
        /// </summary>
        public static int OpenICS()
        {
            return IcsController.Instance.OpenIcs();
        }

        public static int CloseICS()
        {
            return IcsController.Instance.CloseIcs();
        }

        #region ====> hotspot
        /// <summary>
        /// errCode is the host's reason when setting or starting the hosted network fails, for
        /// example 19 when the virtual Wi-Fi adapter cannot start it.
        /// </summary>
        public static bool StartHostednetwork(string ssid, string password, out int errCode)
        {
            // Because of the || below, Start runs only when SetProperty succeeded, so errCode
            // holds the code of whichever call failed.
            errCode = 0;
            try
            {
                // A virtual adapter that fails to enable only gets a warning; SetProperty and
                // Start then decide the outcome.
                if (!NetworkDeviceTool.EnableVirtualWifi())
                {
                    loger.Instance.Warn("StartHostednetwork: virtual wifi not enabled");
                }
                WlanController wlan = WlanController.Instance();
                if (!wlan.SetProperty(ssid, password, out errCode) || !wlan.Start(out errCode))
                {
                    loger.Instance.Error("StartHostednetwork failed, reason: " + errCode);
                    return false;
                }
                ManagementObject mo = NetworkDeviceTool.GetVirtualWifiMo();
                HostedInfo.Ssid = ssid;
                HostedInfo.Name = (string)mo["NetConnectionID"];
                HostedInfo.Mac = (string)mo["MACAddress"];
                // IcsController is told only after the network has started and HostedInfo has been
                // filled.
                IcsController.Instance.StartHotSpot();
                return true;
            }
            catch (Exception er)
            {
                loger.Instance.Error("StartHostednetwork error: " + er.ToString());
                return false;
            }
        }

        public static bool StopHostednetwork()
        {
            int reason = 0;
            try
            {
                // When Stop fails, the reason is logged and IcsController.StopHotSpot is not
                // called.
                if (!WlanController.Instance().Stop(out reason))
                {
                    loger.Instance.Error("StopHostednetwork failed, reason: " + reason);
                    return false;
                }
                IcsController.Instance.StopHotSpot();
                return true;
            }
            catch (Exception er)
            {
                loger.Instance.Error("StopHostednetwork error: " + er.ToString());
                return false;
            }
        }

        public static bool SetWlanIntf(string interfaceName, int opCode, int data)
        {
            try
            {
                // The first interface whose name matches exactly gets the setting, with opCode
                // cast to WLAN_INTF_OPCODE and data as the value. No match, or a throw, gives
                // false.
                foreach (WlanClient.WlanInterface wlanIface in new WlanClient().Interfaces)
                {
                    if (wlanIface.InterfaceName == interfaceName)
                    {
                        wlanIface.SetInterfaceInt((WLAN_INTF_OPCODE)opCode, data);
                        return true;
                    }
                }
                loger.Instance.Error("SetWlanIntf: no wlan interface " + interfaceName);
            }
            catch (Exception er)
            {
                loger.Instance.Error("SetWlanIntf error: " + er.ToString());
            }
            return false;
        }
        #endregion

        #region ====> adapters
        /// <summary>
        /// The adapter is named by its connection name (NetConnectionID), or by its id when isId is
        /// set. Returns null when none matches.
        /// </summary>
        private static IpManager CreateIpManager(string interfaceName, bool isId)
        {
            // With isId set, the string goes to IpManager.Create as it is. Otherwise every
            // Win32_NetworkAdapter instance is scanned, and the first whose NetConnectionID equals
            // the name supplies its GUID.
            if (isId)
            {
                return IpManager.Create(interfaceName);
            }
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapter");
            foreach (ManagementObject mo in mc.GetInstances())
            {
                if ((string)mo["NetConnectionID"] == interfaceName)
                {
                    return IpManager.Create((string)mo["GUID"]);
                }
            }
            loger.Instance.Error("no adapter named " + interfaceName);
            return null;
        }

        public static bool SetStaticIP(string ip, string interfaceName, bool isId)
        {
            try
            {
                IpManager ipManager = CreateIpManager(interfaceName, isId);
                // When no adapter matches, the null check returns false without calling IpManager.
                return ipManager != null && ipManager.SetStaticIP(ip);
            }
            catch (Exception er)
            {
                loger.Instance.Error("SetStaticIP error: " + er.ToString());
                return false;
            }
        }

        public static bool SetDynamicIP(string interfaceName)
        {
            try
            {
                IpManager ipManager = CreateIpManager(interfaceName, false);
                // Unlike SetStaticIP, this method takes the adapter only by its connection name.
                return ipManager != null && ipManager.SetDhcp();
            }
            catch (Exception er)
            {
                loger.Instance.Error("SetDynamicIP error: " + er.ToString());
                return false;
            }
        }

        /// <summary>
        /// Re-creates the hotspot's environment step by step; a failing step is logged and the
        /// next one still runs.
        /// </summary>
        public static void AutoRepair()
        {
            // Sharing is disabled before the hosted network stops. Virtual Wi-Fi is then disabled
            // and enabled, and the ICS service is stopped and started, so each pair cycles the
            // same part. The lambda wraps DisableAllSharingPowered to fit Func<bool>, so that step
            // logs True whenever it does not throw.
            RepairStep("disable all sharing", () =>
            {
                IcsManager.Instance.DisableAllSharingPowered();
                return true;
            });
            RepairStep("stop hostednetwork", StopHostednetwork);
            RepairStep("disable virtual wifi", NetworkDeviceTool.DisableVirtualWifi);
            RepairStep("enable virtual wifi", NetworkDeviceTool.EnableVirtualWifi);
            RepairStep("enable physical wifi", NetworkDeviceTool.EnablePhysicalWifi);
            RepairStep("stop ics service", IcsService.StopService);
            RepairStep("start ics service", IcsService.StartService);
        }

        private static void RepairStep(string name, Func<bool> step)
        {
            try
            {
                // The step's bool is appended to the text, giving for example "AutoRepair: stop
                // ics service False". A throw is logged with its message instead, and AutoRepair
                // moves on to the next step.
                loger.Instance.Info("AutoRepair: " + name + " " + step());
            }
            catch (Exception er)
            {
                loger.Instance.Error("AutoRepair: " + name + " error: " + er.Message);
            }
        }
        #endregion

        /// <summary>
        /// Starts the package and does not wait: it replaces this service.
        /// </summary>
        public static bool InstallUpdate(string path)
        {
            // A null, empty or missing path returns false without starting anything.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                loger.Instance.Error("InstallUpdate: no package " + path);
                return false;
            }
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(path);
                info.UseShellExecute = false;
                // The process is neither kept nor waited on, so true means only that it started.
                Process.Start(info);
                loger.Instance.Info("InstallUpdate: started " + path);
                return true;
            }
            catch (Exception er)
            {
                loger.Instance.Error("InstallUpdate error: " + er.ToString());
                return false;
            }
        }

        #region ====> firewall
        /// <summary>
        /// Vista and later: one inbound rule lets UDP 67 and 68 in for the DHCP server.
        /// </summary>
        public static void OpenDHCPPorts()
        {
            try
            {
                // Each call adds an inbound UDP allow rule for ports 67 and 68 to the firewall
                // policy; CloseDHCPPorts removes it by DHCP_RULE_NAME.
                INetFwPolicy2 policy = new NetFwPolicy2();
                INetFwRule rule = new NetFwRule();
                rule.Name = DHCP_RULE_NAME;
                rule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                rule.LocalPorts = string.Join(",", DHCP_PORTS);
                rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                rule.Enabled = true;
                policy.Rules.Add(rule);
                loger.Instance.Info("OpenDHCPPorts: UDP " + rule.LocalPorts + " opened");
            }
            catch (Exception er)
            {
                loger.Instance.Error("OpenDHCPPorts error: " + er.ToString());
            }
        }

        public static void CloseDHCPPorts()
        {
            try
            {
                INetFwPolicy2 policy = new NetFwPolicy2();
                policy.Rules.Remove(DHCP_RULE_NAME);
                loger.Instance.Info("CloseDHCPPorts: UDP ports closed");
            }
            catch (Exception er)
            {
                loger.Instance.Error("CloseDHCPPorts error: " + er.ToString());
            }
        }

        /// <summary>
        /// XP: the ports are opened globally in the current profile.
        /// </summary>
        public static void OpenDHCPPortsXP()
        {
            try
            {
                // The XP firewall takes one open port per number, so 67 and 68 are each added to
                // the current profile's global list under the same name.
                INetFwMgr mgr = new NetFwMgr();
                foreach (int port in DHCP_PORTS)
                {
                    INetFwOpenPort openPort = new NetFwOpenPort();
                    openPort.Name = DHCP_RULE_NAME;
                    openPort.Port = port;
                    openPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                    openPort.Enabled = true;
                    mgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(openPort);
                }
                loger.Instance.Info("OpenDHCPPortsXP: UDP ports opened");
            }
            catch (Exception er)
            {
                loger.Instance.Error("OpenDHCPPortsXP error: " + er.ToString());
            }
        }

        public static void CloseDHCPPortsXP()
        {
            try
            {
                INetFwMgr mgr = new NetFwMgr();
                foreach (int port in DHCP_PORTS)
                {
                    // XP open ports are removed by number and protocol rather than by name.
                    mgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Remove(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
                }
                loger.Instance.Info("CloseDHCPPortsXP: UDP ports closed");
            }
            catch (Exception er)
            {
                loger.Instance.Error("CloseDHCPPortsXP error: " + er.ToString());
            }
        }
        #endregion

        #region ====> shutdown privilege
        /// <summary>
        /// Matches TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES entry. Pack = 1 keeps Count, Luid
        /// and Attr back to back (4 + 8 + 4 = 16 bytes), and Count = 1 declares that single entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        private const int SE_PRIVILEGE_ENABLED = 0x00000002;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, ref long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokPriv1Luid newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        /// <summary>
        /// Enables the process's shutdown privilege; where that can't be had, it logs and returns
        /// false.
        /// </summary>
        public static bool EnableShutdownPower()
        {
            try
            {
                IntPtr token = IntPtr.Zero;
                TokPriv1Luid tp;
                tp.Count = 1;
                tp.Luid = 0;
                tp.Attr = SE_PRIVILEGE_ENABLED;
                // The && chain runs each call only when the one before it succeeded. It opens this
                // process's token for adjusting and querying, looks up the shutdown privilege's
                // LUID into tp.Luid, then enables it. A bufferLength of 0 with null pointers asks
                // for no copy of the previous state.
                bool ok = OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token)
                    && LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid)
                    && AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                loger.Instance.Info("EnableShutdownPower: " + ok);
                return ok;
            }
            catch (Exception er)
            {
                loger.Instance.Error("EnableShutdownPower error: " + er.Message);
                return false;
            }
        }
        #endregion
    }
}
