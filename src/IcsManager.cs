/*
 * Manages Windows Internet Connection Sharing through a NETCONLib sharing manager COM object,
 * which a lazily created single instance holds. GetAvailableAdapters enumerates every connection
 * and keeps those whose properties and sharing configuration can be read and whose media type is
 * not NCM_NONE. It pairs each one with its .NET NetworkInterface by GUID. The enable and disable
 * methods take NetworkAdapter values from that list and act on their stored sharing configuration.
 * When the COM enable call throws, they fall back to the native ZapyaDll.OpenICSNative helper.
 * Errors are logged and come back as false, null or an empty list rather than being thrown, so
 * callers must check results.
 */
using NETWORKLIST;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using NETCONLib;


namespace ZapyaService
{
    class IcsManager
    {
        #region singleton part
        /// <summary>
        /// The COM sharing manager that every query in this class goes through; the constructor
        /// creates it once per instance.
        /// </summary>
        private NetSharingManager m_Nsm;

        public static IcsManager Instance
        {
            // Builds the instance on first use. If the constructor throws, the error is logged,
            // manager stays null and this getter returns null, so callers must check for null; the
            // next access tries to build it again.
            get
            {
                if (manager == null)
                {
                    try
                    {
                        manager = new IcsManager();
                    }
                    catch (Exception er)
                    {
                        loggers.loger.Instance.Error("IcsManager Instance: " + er.ToString());
                    }
                }
                return manager;
            }
        }

        /// <summary>
        /// Drops the shared instance so the next Instance access builds a new IcsManager with a new
        /// sharing manager; references that callers already hold are not touched by this call.
        /// </summary>
        public void Close()
        {
            manager = null;
        }

        protected IcsManager()
        {
            if (m_Nsm == null)
            {
                m_Nsm = new NetSharingManager();
            }
        }
        private static IcsManager manager = null;
        #endregion

        #region ====> protected methods
        /// <summary>
        /// Returns null when the connection is null or the COM call throws; GetAvailableAdapters
        /// logs and skips any connection for which this is null.
        /// </summary>
        private INetConnectionProps GetConnectionProps(INetConnection iNetConn)
        {
            if (iNetConn == null)
            {
                return null;
            }
            try
            {
                return m_Nsm.get_NetConnectionProps(iNetConn);
            }
            catch (Exception er)
            {
                loggers.loger.Instance.Error(er.ToString());
                return null;
            }
        }

        /// <summary>
        /// Same null-on-failure pattern for the sharing configuration object, which the enable and
        /// disable methods later act on.
        /// </summary>
        private INetSharingConfiguration GetConnectionSharingConfiguration(INetConnection iNetConn)
        {
            if (iNetConn == null)
            {
                return null;
            }
            try
            {
                return m_Nsm.get_INetSharingConfigurationForINetConnection(iNetConn);
            }
            catch (Exception er)
            {
                loggers.loger.Instance.Error(er.ToString());
                return null;
            }
        }

        /// <summary>
        /// Linear search for the interface whose Id, parsed as a GUID, equals tGuid; returns null
        /// when none matches, including for an empty array.
        /// </summary>
        private System.Net.NetworkInformation.NetworkInterface GetNetworkInterface(System.Net.NetworkInformation.NetworkInterface[] nwInterfaces, Guid tGuid)
        {
            foreach (System.Net.NetworkInformation.NetworkInterface nw in nwInterfaces)
            {
                if (tGuid.Equals(new Guid(nw.Id)))
                {
                    return nw;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the COM collection into a list. A failure while enumerating is logged and
        /// whatever was gathered so far is returned, so the result may be partial or empty but is
        /// not null.
        /// </summary>
        private List<INetConnection> EnumEveryConnection()
        {
            List<INetConnection> conns = new List<INetConnection>();
            try
            {
                INetSharingEveryConnectionCollection nsecc = m_Nsm.EnumEveryConnection;
                foreach (INetConnection iConn in nsecc)
                {
                    conns.Add(iConn);
                }
            }
            catch (Exception er)
            {
                loggers.loger.Instance.Error(er.ToString());
            }
            conns.TrimExcess();
            return conns;
        }

        #endregion
        #region ====> public methods

        public List<NetworkAdapter> GetAvailableAdapters()
        {
            List<INetConnection> conns = EnumEveryConnection();
            List<NetworkAdapter> nwAdapters = new List<NetworkAdapter>();
            // Starts as an empty array so that, if GetAllNetworkInterfaces throws, adapters are
            // still listed, each with a null nwInterface.
            System.Net.NetworkInformation.NetworkInterface[] nwInterfaces = new NetworkInterface[] { };
            try
            {
                nwInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception er)
            {
                loggers.loger.Instance.Error("GetAvailableAdapters(): " + er.ToString());
            }
            foreach (INetConnection iConn in conns)
            {
                NetworkAdapter na = new NetworkAdapter();
                na.iConn = iConn;
                na.iProps = GetConnectionProps(iConn);
                if (na.iProps == null)
                {
                    loggers.loger.Instance.Error("get iProps failed");
                    continue;
                }
                // Connections with no media type are dropped without logging.
                if (na.iProps.MediaType == tagNETCON_MEDIATYPE.NCM_NONE)
                {
                    continue;
                }
                na.iConfig = GetConnectionSharingConfiguration(iConn);
                if (na.iConfig == null)
                {
                    loggers.loger.Instance.Error("get iConfig failed");
                    continue;
                }
                // nwInterface stays null when no .NET interface has the same GUID as the
                // connection.
                na.nwInterface = GetNetworkInterface(nwInterfaces, new Guid(na.iProps.Guid));
                nwAdapters.Add(na);
            }
            nwAdapters.TrimExcess();
            return nwAdapters;
        }

        /// <summary>
        /// Fallback that the private EnableSharing calls after the COM call throws. Only the name
        /// argument matching csType is filled and the other is passed as an empty string. When the
        /// configuration does not already report the requested type, the helper must return 6 for
        /// public or 5 for private. Any other csType leaves ok false.
        /// </summary>
        private bool OpenICSNative(NetworkAdapter ncProp, tagSHARINGCONNECTIONTYPE csType)
        {
            bool ok = false;
            string name_public = "";
            string name_private = "";
            if (csType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
            {
                name_public = ncProp.iProps.Name;
            }
            else
            {
                name_private = ncProp.iProps.Name;
            }
            loggers.loger.Instance.Info("OpenICSNative: [PUBLIC--" + name_public + "] [PRIVATE--" + name_private + "]");
            try
            {
                int r = ZapyaDll.OpenICSNative.Invoke(name_public, name_private);

                // A configuration that already reports sharing of the requested kind counts as
                // success, whatever code the helper returned.
                if(ncProp.iConfig.SharingEnabled && ncProp.iConfig.SharingConnectionType == csType)
                {
                    ok = true;
                }
                else if (csType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
                {
                    ok = (r == 6);
                }
                else if(csType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE)
                {
                    ok = (r == 5);
                }
            }
            catch (Exception e)
            {
                ok = false;
                loggers.loger.Instance.Error(e.ToString());
            }

            return ok;
        }

        private bool EnableSharing(NetworkAdapter ncProp, tagSHARINGCONNECTIONTYPE csType)
        {
            int cnt = 1;
            bool ok = false;
            loggers.loger.Instance.Info("ENABLE SHARING: " + ncProp.iProps.Name + " -- " + csType);
            // cnt starts at 1, so the body runs once. On success the trailing break exits. After
            // an exception the code waits 3 seconds, tries the native fallback, and the loop then
            // ends either way.
            while (cnt-- > 0)
            {
                try
                {
                    ncProp.iConfig.EnableSharing(csType);
                    ok = true;
                }
                catch (Exception e)
                {
                    loggers.loger.Instance.Error("EnableSharing Error: " + e.ToString());
                    System.Threading.Thread.Sleep(3000);
                    if (OpenICSNative(ncProp, csType))
                    {
                        ok = true;
                        break;
                    }
                    continue;
                }
                break;
            }
            loggers.loger.Instance.Info("ENABLE SHARING ====> DONE");
            return ok;
        }

        /// <summary>
        /// Configures both sides in one native call, passing the two connection names. Only a
        /// return code of 0 counts as success here. As cnt starts at 1 the call is made once. An
        /// exception is logged, followed by a 1-second pause, and the method returns false. The
        /// SharingEnabled values logged afterwards are only logged and do not affect the result.
        /// </summary>
        public bool EnableSharing(NetworkAdapter ncPub, NetworkAdapter ncPri)
        {
            int cnt = 1;
            bool ok = false;
            int r = 0;
            string pub_name = ncPub.iProps.Name;
            string pri_name = ncPri.iProps.Name;
            loggers.loger.Instance.Info("ENABLE PUBLIC SHARING: " + pub_name);
            loggers.loger.Instance.Info("ENABLE PRIVATE SHARING: " + pri_name);
            while (cnt-- > 0)
            {
                try
                {
                    r = ZapyaDll.OpenICSNative.Invoke(pub_name, pri_name);
                    if(r == 0)
                    {
                        ok = true;
                        break;
                    }
                }
                catch(Exception e)
                {
                    loggers.loger.Instance.Error(e.ToString());
                    System.Threading.Thread.Sleep(1000);
                    ok = false;
                    continue;
                }
                break;
            }
            loggers.loger.Instance.Info(pub_name + " enable result: " + ncPub.iConfig.SharingEnabled);
            loggers.loger.Instance.Info(pri_name + " enable result: " + ncPri.iConfig.SharingEnabled);
            loggers.loger.Instance.Info("ENABLE ALL SHARING ====> DONE");
            return ok;
        }

        public bool EnablePublicSharing(NetworkAdapter ncProp)
        {
            if (ncProp == null || ncProp.iConfig == null)
            {
                return false;
            }
            // Only a connection already sharing as public is skipped; one sharing as private goes
            // on to be switched to public.
            if (ncProp.iConfig.SharingEnabled && ncProp.iConfig.SharingConnectionType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
            {
                return true;
            }
            return EnableSharing(ncProp, tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
        }
        public bool EnablePrivateSharing(NetworkAdapter ncProp)
        {
            if (ncProp == null || ncProp.iConfig == null)
            {
                return false;
            }
            // Any enabled sharing counts here, whatever its type, so a connection already sharing
            // as public also returns true without change.
            if (ncProp.iConfig.SharingEnabled)
            {
                return true;
            }
            return EnableSharing(ncProp, tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
        }

        /// <summary>
        /// Calls DisableSharing without checking the current state; cnt starting at 1 means one
        /// attempt, and a logged failure is followed by a 1-second pause.
        /// </summary>
        private bool _DisableSharing(NetworkAdapter ncProp)
        {
            if (ncProp == null || ncProp.iConfig == null)
            {
                return false;
            }
            int cnt = 1;
            bool ok = false;
            loggers.loger.Instance.Info("DISABLE SHARING: " + ncProp.iProps.Name);
            while (cnt-- > 0)
            {
                try
                {
                    ncProp.iConfig.DisableSharing();
                    ok = true;
                }
                catch (Exception e)
                {
                    loggers.loger.Instance.Error(e.ToString());
                    ok = false;
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                break;
            }
            loggers.loger.Instance.Info("DISABLE SHARING ====> DONE");
            return ok;
        }
        /// <summary>
        /// Returns true at once when sharing is already off, so only enabled connections reach the
        /// COM call.
        /// </summary>
        public bool DisableSharing(NetworkAdapter ncProp)
        {
            if (ncProp == null || ncProp.iConfig == null)
            {
                return false;
            }
            if (!ncProp.iConfig.SharingEnabled)
            {
                return true;
            }
            return _DisableSharing(ncProp);
        }

        /// <summary>
        /// Turns sharing off on every listed adapter through _DisableSharing, including adapters
        /// already reporting it disabled; the result for each adapter is ignored.
        /// </summary>
        public void DisableAllSharingPowered()
        {
            List<NetworkAdapter> nwAdapters = GetAvailableAdapters();
            if (nwAdapters == null)
            {
                loggers.loger.Instance.Warn("Adapter List is null");
                return;
            }
            foreach (NetworkAdapter na in nwAdapters)
            {
                _DisableSharing(na);
            }
        }
        /// <summary>
        /// Goes through DisableSharing instead, so adapters whose sharing is already off are
        /// skipped.
        /// </summary>
        public void DisableAllSharing()
        {
            List<NetworkAdapter> nwAdapters = GetAvailableAdapters();
            if (nwAdapters == null)
            {
                loggers.loger.Instance.Warn("Adapter List is null");
                return;
            }
            foreach (NetworkAdapter na in nwAdapters)
            {
                DisableSharing(na);
            }
        }
        #endregion
    }
}
