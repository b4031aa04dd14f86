/*
 * Enables and disables network adapter devices. Devices are found by walking WMI
 * Win32_NetworkAdapter instances and testing each one with a MatchDelegate against an optional
 * argument. Changes are made by running a devcon executable stored next to this assembly with the
 * device's PNP instance ID. The device is then looked up again by that ID, and a zero
 * ConfigManagerErrorCode means it is enabled. The Wi-Fi helpers pick the virtual Wi-Fi adapter by
 * text in its PNP ID and reach the physical wireless interfaces through the NativeWifi WlanClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using loggers;
using System.Diagnostics;
using System.Threading;
using NativeWifi;

namespace ZapyaService
{
    public class NetworkDeviceTool
    {
        /// <summary>
        /// Predicate over one WMI adapter object. x carries the value to compare against and is
        /// null for the predicates that ignore it.
        /// </summary>
        delegate bool MatchDelegate(ManagementObject o, object x);

        /// <summary>
        /// Returns the processor AddressWidth as text, such as "32" or "64"; with several
        /// processors the last one read wins. A failure is written to the console and yields an
        /// empty string.
        /// </summary>
        static string Distinguish64or32System()
        {
            try
            {
                string info = string.Empty;

                ConnectionOptions oConn = new ConnectionOptions();
                ManagementScope oMs = new ManagementScope("\\\\localhost", oConn);

                ObjectQuery oQuery = new ObjectQuery("select AddressWidth from Win32_Processor");

                using (ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery))
                using (ManagementObjectCollection oReturnCollection = oSearcher.Get())
                {
                    foreach (ManagementObject oReturn in oReturnCollection)
                    {
                        info = oReturn["AddressWidth"].ToString();
                    }
                }

                return info;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return string.Empty;
            }
        }
        private static bool RunDevcon(string arg, out string output)
        {
            output = "";
            int exitCode = 0;
            string fileName = "devcon_win7_x64_r.exe";
            // Only "32" selects the x86 build. "64", an empty string from a failed query or any
            // other value keeps the x64 build.
            string systemInfo = Distinguish64or32System();
            if (systemInfo == "32")
            {
                fileName = "devcon_win7_x86_r.exe";
            }
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Keeps the trailing separator so the file name can be appended directly.
            int index = path.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            path = path.Substring(0, index + 1);
            path = path + fileName;

            loger.Instance.Debug("run cmd " + path + " " + arg);
            // Success means exit code 0; output receives the tool's text.
            exitCode = ScriptTool.RunExe(path, arg, out output);
            return exitCode == 0;
        }


        /// <summary>
        /// Returns the first adapter the predicate accepts, or null when none matches or the query
        /// throws.
        /// </summary>
        private static ManagementObject GetDeviceManagementObject(MatchDelegate match, object x)
        {
            try
            {
                ManagementClass classWin32_NetworkAdapter = new ManagementClass("Win32_NetworkAdapter");
                ManagementObjectCollection colWin32_NetworkAdapter = classWin32_NetworkAdapter.GetInstances();
                foreach (ManagementObject objWin32_NetworkAdapter in colWin32_NetworkAdapter)
                {
                    if (match(objWin32_NetworkAdapter, x))
                    {
                        return objWin32_NetworkAdapter;
                    }
                }
            }
            catch (Exception er)
            {
                loger.Instance.Error("GetDeviceManagementObject(MatchDelegate,object): " + er.ToString());
            }
            return null;
        }
        private static List<ManagementObject> GetDeviceManagementObjects(MatchDelegate match, object x)
        {
            List<ManagementObject> mos = new List<ManagementObject>();
            try
            {
                ManagementClass classWin32_NetworkAdapter = new ManagementClass("Win32_NetworkAdapter");
                ManagementObjectCollection colWin32_NetworkAdapter = classWin32_NetworkAdapter.GetInstances();
                foreach (ManagementObject objWin32_NetworkAdapter in colWin32_NetworkAdapter)
                {
                    if (match(objWin32_NetworkAdapter, x))
                    {
                        mos.Add(objWin32_NetworkAdapter);
                    }
                }
            }
            catch (Exception er)
            {
                loger.Instance.Error("GetDeviceManagementObjects(MatchDelegate,object): " + er.ToString());
                // A failure discards anything already matched, so callers get either every match
                // or an empty list.
                mos.Clear();
            }
            mos.TrimExcess();
            return mos;
        }

        private static bool MatchPNPDeviceID(ManagementObject mo, object x)
        {
            string searchPNPDeviceID = NetworkDeviceTool.PNPDeviceID(mo);
            string PNPDeviceID = (string)x;
            if (searchPNPDeviceID == null)
            {
                return false;
            }
            // Substring test, so an x that is part of a longer ID also matches;
            // GetDeviceManagementObject then returns the first such adapter.
            return searchPNPDeviceID.Contains(PNPDeviceID);
        }

        private static bool MatchGuid(ManagementObject mo, object x)
        {
            string searchGuid = (string)mo["GUID"];
            string id = (string)x;
            if (searchGuid == null)
            {
                return false;
            }
            // Comparing parsed Guid values ignores differences in letter case and string format.
            // If either string fails to parse, the result is false.
            try
            {

                Guid g1 = new Guid(searchGuid);
                Guid g2 = new Guid(id);
                return g1.Equals(g2);
            }
            catch
            {
                return false;
            }
        }

        private static bool MatchDisabledPhysicalWifi(ManagementObject mo, object x)
        {
            // Accepts a physical adapter that DeviceEnabled reports as not enabled. The code
            // checks no adapter type beyond PhysicalAdapter. A missing or null property makes a
            // read or cast throw, which gives false.
            try
            {
                bool physicalAdapter = (bool)mo["PhysicalAdapter"];
                if (DeviceEnabled(mo))
                {
                    return false;
                }
                if (physicalAdapter == false)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        private static bool MatchPhysicalAdapter(ManagementObject mo, object x)
        {
            try
            {
                bool physicalAdapter = (bool)mo["PhysicalAdapter"];
                if (physicalAdapter == false)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool DeviceEnabled(ManagementObject mo)
        {
            // Any nonzero Configuration Manager error code counts as not enabled, not only the
            // code for a disabled device.
            UInt32 code = (UInt32)mo["ConfigManagerErrorCode"];
            if (code != 0)
            {
                return false;
            }
            return true;
        }

        private static string PNPDeviceID(ManagementObject mo)
        {
            return (string)mo["PNPDeviceID"];
        }
        private static string GUID(ManagementObject mo)
        {
            return (string)mo["GUID"];
        }

        private static void EnableDevice(string pnpId)
        {
            string output = "";
            // The @ prefix makes devcon treat the quoted text as a device instance ID. The exit
            // code is not checked here; Enable and Disable judge the result by fetching the device
            // again after the one-second pause.
            RunDevcon(" enable @\"" + pnpId + "\"", out output);
            loger.Instance.Info(output);
            Thread.Sleep(1000);
        }

        private static void DisableDevice(string pnpId)
        {
            string output = "";
            RunDevcon(" disable @\"" + pnpId + "\"", out output);
            loger.Instance.Info(output);
            Thread.Sleep(1000);
        }

        private static bool Enable(ManagementObject mo)
        {
            if (mo == null)
            {
                return false;
            }
            if (DeviceEnabled(mo))
            {
                return true;
            }
            string pnpId = PNPDeviceID(mo);
            EnableDevice(pnpId);
            // A newly fetched object is used so that the ConfigManagerErrorCode read next comes
            // from a fresh query; null means the device was not found again.
            mo = NetworkDeviceTool.GetDeviceManagementObject(
                new MatchDelegate(NetworkDeviceTool.MatchPNPDeviceID),
                NetworkDeviceTool.PNPDeviceID(mo));
            if (mo == null)
            {
                return false;
            }
            return DeviceEnabled(mo);
        }

        private static bool Disable(ManagementObject mo)
        {
            if (mo == null)
            {
                return false;
            }
            if (!DeviceEnabled(mo))
            {
                return true;
            }
            string pnpId = PNPDeviceID(mo);
            DisableDevice(pnpId);
            // Mirror of Enable: true when the fetched device no longer reports a zero error code.
            mo = NetworkDeviceTool.GetDeviceManagementObject(
                new MatchDelegate(NetworkDeviceTool.MatchPNPDeviceID),
                NetworkDeviceTool.PNPDeviceID(mo));
            if (mo == null)
            {
                return false;
            }
            return !DeviceEnabled(mo);
        }

        /// <summary>
        /// An unknown GUID gives a null object, which Enable(ManagementObject) turns into false.
        /// </summary>
        public static bool Enable(Guid id)
        {
            ManagementObject mo = NetworkDeviceTool.GetDeviceManagementObject(
                new MatchDelegate(NetworkDeviceTool.MatchGuid),
                id.ToString());
            return Enable(mo);
        }

        public static bool Disable(Guid id)
        {
            ManagementObject mo = NetworkDeviceTool.GetDeviceManagementObject(
                new MatchDelegate(NetworkDeviceTool.MatchGuid),
                id.ToString());
            return Disable(mo);
        }


        #region specific function
        private static bool MatchVirtualWifi(ManagementObject mo, object x)
        {
            string searchPNPDeviceID = PNPDeviceID(mo);
            if (searchPNPDeviceID == null)
            {
                return false;
            }
            // Any ID containing VWIFIMP_WFD is rejected even though it also contains VWIFIMP.
            string[] words = new string[]
            {
                "VWIFIMP_SAP",
                "VWIFIMP",
            };
            foreach (string w in words)
            {
                if (searchPNPDeviceID.Contains(w) && !searchPNPDeviceID.Contains("VWIFIMP_WFD"))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool EnableVirtualWifi()
        {
            ManagementObject mo = NetworkDeviceTool.GetDeviceManagementObject(
                new MatchDelegate(NetworkDeviceTool.MatchVirtualWifi),
                null);
            // Acts only on the first matching adapter.
            return (mo != null) && Enable(mo);
        }

        public static bool DisableVirtualWifi()
        {
            ManagementObject mo = NetworkDeviceTool.GetDeviceManagementObject(
                new MatchDelegate(NetworkDeviceTool.MatchVirtualWifi),
                null);
            return (mo != null) && Disable(mo);
        }

        /// <summary>
        /// Tries to enable every physical adapter that reports itself not enabled and ignores each
        /// result. It then reports success when WlanClient lists at least one wireless interface.
        /// </summary>
        public static bool EnablePhysicalWifi()
        {
            {
                List<ManagementObject> mos = NetworkDeviceTool.GetDeviceManagementObjects(
                    new NetworkDeviceTool.MatchDelegate(NetworkDeviceTool.MatchDisabledPhysicalWifi),
                    null);
                foreach (ManagementObject mo in mos)
                {
                    Enable(mo);
                }
            }
            {
                WlanClient client = new WlanClient();
                return client.Interfaces.Length > 0;
            }
        }

        public static bool DisablePhysicalWifi()
        {
            WlanClient client = new WlanClient();
            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                Disable(wlanIface.InterfaceGuid);
            }
            // Interfaces is read again after the loop, so the result is true only when that read
            // finds no wireless interface.
            return client.Interfaces.Length < 1;
        }

        public static ManagementObject GetVirtualWifiMo()
        {
            ManagementObject mo = NetworkDeviceTool.GetDeviceManagementObject(new MatchDelegate(NetworkDeviceTool.MatchVirtualWifi), null);
            return mo;
        }

        /// <summary>
        /// Returns a default Guid when no virtual Wi-Fi adapter is found.
        /// </summary>
        public static Guid GetVirtualWifiAdapterId()
        {
            ManagementObject mo = NetworkDeviceTool.GetDeviceManagementObject(new MatchDelegate(NetworkDeviceTool.MatchVirtualWifi), null);
            if (mo != null)
            {
                string id = (string)mo["GUID"];
                return GuidWrapper.Parse(id);
            }
            return new Guid();
        }

        /// <summary>
        /// Every physical adapter that reports a GUID is included, enabled or not; one with no GUID
        /// is left out.
        /// </summary>
        public static List<Guid> GetPhysicalAdapterIds()
        {
            List<ManagementObject> lists = GetDeviceManagementObjects(
                new MatchDelegate(MatchPhysicalAdapter),
                null);
            List<Guid> ids = new List<Guid>();
            string id = "";
            foreach (ManagementObject mo in lists)
            {
                id = (string)mo["GUID"];
                if (id == null)
                {
                    continue;
                }
                ids.Add(GuidWrapper.Parse(id));
            }

            ids.TrimExcess();
            return ids;
        }
        #endregion
    }
}
