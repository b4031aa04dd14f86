/*
 * Keeps Windows Internet Connection Sharing running between a public and a private network
 * connection. Public calls such as OpenIcs, CloseIcs, StopMonitor and QueryIcsStatus only queue
 * event codes and update IcsState, and one background worker in MessageDispatcher takes the events
 * off the queue one at a time and routes them through NetworkEventProcess. Network change events
 * from NetworkMonitor go through the same queue, but the lower codes are dropped while monitoring
 * is off. Handlers check the cached public/private pair with IsNeedRepair and rebuild sharing
 * through IcsLite when needed. IcsLite counts consecutive failures and stops monitoring once they
 * pass the limit. OpenIcs must run first, because it starts the worker and events are dropped
 * while the worker is idle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using ZapyaSoftAp;
using LOGGER = loggers.loger;

namespace ZapyaService
{
    class IcsController
    {
        /// <summary>
        /// Created eagerly, so the constructor's registration with NetworkMonitor happens on first
        /// use of the class and Instance always returns this one object.
        /// </summary>
        static IcsController m_Instance = new IcsController();

        /// <summary>
        /// Status code returned by GetCurICSState and read by QueryIcsStatus; both the
        /// caller-facing methods and the worker write it, and it starts as closed.
        /// </summary>
        private int IcsState = CmdClient.ICS_CLOSED;

        /// <summary>
        /// Cached connections that repairs and status checks work on; IcsAuto and OpenIcsSync
        /// refill both, and Close sets them back to null.
        /// </summary>
        private NetConnectionProperty m_ncpPublic;
        private NetConnectionProperty m_ncpPrivate;
        /// <summary>
        /// True between StartMointorSync and StopMonitorSync; while false, NetworkEventProcess
        /// drops the lower event codes and DetectNetwork does nothing.
        /// </summary>
        private bool bMonitored;
        private static readonly string PRIVATE_IP_ADDRESS = "192.168.137.1";
        private static readonly int MUTEX_WAIT_TIME = 30000;

        /// <summary>
        /// The only thread that runs handlers, so two events are never handled at the same time;
        /// OpenIcs starts it.
        /// </summary>
        private BackgroundWorker messageDispatchThread
            = new BackgroundWorker();
        private Queue<NetworkEventArgs> eventQueue = new Queue<NetworkEventArgs>();
        /// <summary>
        /// Auto-reset signal raised by Enqueue; several Sets before a wait collapse into a single
        /// wake-up.
        /// </summary>
        private AutoResetEvent eventNotifier = new AutoResetEvent(false);
        /// <summary>
        /// Guards eventQueue, which both callers and the worker use.
        /// </summary>
        private object eventLock = new Object();

        /// <summary>
        /// Counts consecutive IcsLite failures; a success or a new OpenIcsSync resets it.
        /// </summary>
        private int _icsTryCnt = 0;
        /// <summary>
        /// Set by the worker around each handled event so WaitEventDone can poll it from another
        /// thread.
        /// </summary>
        private bool bEventRunning = false;

        private IcsController()
        {
            // Events arrive on NetworkMonitor's side and are only queued here; handling happens on
            // the worker.
            NetworkMonitor.Instance.RegEventHandler(
                new NetworkDispatcher(NetworkEventAsync));

            messageDispatchThread.DoWork += MessageDispatcher;
        }

        /// <summary>
        /// Runs at the end of CloseIcsSync and forgets both connections, marks the state closed and
        /// closes the list collector and IcsManager.
        /// </summary>
        private void Close()
        {
            m_ncpPublic = null;
            m_ncpPrivate = null;
            IcsState = CmdClient.ICS_CLOSED;
            NetworkListCollector.Instance.Close();
            IcsManager.Instance.Close();
            
        }

        /// <summary>
        /// Events are queued only while the worker runs; before OpenIcs starts it, or after
        /// MessageDispatcher leaves its loop, the event is silently dropped.
        /// </summary>
        private void Enqueue(NetworkEventArgs e)
        {
            lock (eventLock)
            {
                if (messageDispatchThread.IsBusy)
                {
                    eventQueue.Enqueue(e);
                    eventNotifier.Set();
                }
            }
        }

        /// <summary>
        /// Pending events are thrown away so a new open, close or stop request isn't preceded by
        /// stale work.
        /// </summary>
        private void ClearQueue()
        {
            lock (eventLock)
            {
                if (eventQueue.Count > 0)
                {
                    eventQueue.Clear();
                }
            }
        }

        /// <summary>
        /// When the queue is empty it returns false with a NONE placeholder, so the out argument is
        /// never null.
        /// </summary>
        private bool Dequeue(out NetworkEventArgs e)
        {
            e = new NetworkEventArgs(Guid.Empty, NetworkEvent.NONE);
            lock (eventLock)
            {
                if (eventQueue.Count > 0)
                {
                    e = eventQueue.Dequeue();
                    return true;
                }
            }
            return false;
        }

        private void NetworkEventAsync(object sender, NetworkEventArgs arg)
        {
            Enqueue(arg);
        }

        /// <summary>
        /// Catches everything, so one failing handler is logged and the dispatcher loop keeps
        /// running.
        /// </summary>
        private void NetworkEventSync(object sender, DoWorkEventArgs arg)
        {

            try
            {
                NetworkEventProcess((NetworkEventArgs)arg.Argument);
            }
            catch (Exception e)
            {
                LOGGER.Instance.Error("NetworkEventSync error: " + e.ToString());
            }

        }

        /// <summary>
        /// A null connection returns false, so with no cached public connection DetectNetwork sees
        /// nothing to fix. Otherwise sharing counts as off when it is disabled or the adapter isn't
        /// in the public sharing role.
        /// </summary>
        bool IsSharingDisabled(NetConnectionProperty ncPublic)
        {
            //检测PUBLIC是否有Sharing
            if (ncPublic == null)
            {
                return false;
            }
            if (!ncPublic.adapter.iConfig.SharingEnabled)         // is sharing disabled?
            {
                LOGGER.Instance.Warn("IsSharingDisabled PUBLIC SHARING DISABLED");
                return true;
            }
            if (ncPublic.adapter.iConfig.SharingConnectionType != NETCONLib.tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
            {
                LOGGER.Instance.Warn("IsSharingDisabled PUBLIC SharingConnectionType  is not PUBLIC");
                return true;
            }
            return false;

        }
        /// <summary>
        /// Routes one event code to its handler; the handlers' bool results are discarded here.
        /// </summary>
        private void NetworkEventProcess(NetworkEventArgs arg)
        {
            if (arg == null)
            {
                LOGGER.Instance.Info("illegal arg");
                return;
            }

            if (arg.code != NetworkEvent.DETECT)
            {
                LOGGER.Instance.Info("zapyaservice networkmonitor receive events: " + arg.code);
            }


            // Without monitoring, only codes ordered at or above OPEN_ICS in the enum get through,
            // so the command events still run while the lower codes are ignored.
            if (!bMonitored && arg.code < NetworkEvent.OPEN_ICS)
            {             
                    return;
            }

            switch (arg.code)
            {
                case NetworkEvent.DISCONNECT:
                    HandleDisconnect(arg.nwId);
                    break;
                case NetworkEvent.CONNECTED:
                    HandleConnected(arg.nwId);
                    break;
                case NetworkEvent.CONNECTEDTOINTERNET:
                    HandleConnectedToInternet(arg.nwId);
                    break;

                case NetworkEvent.ADDED:
                    HandleNetworkAdded(arg.nwId);
                    break;
                case NetworkEvent.DELETED:
                    HandleNetworkDeleted(arg.nwId);
                    break;
                case NetworkEvent.PROPERTY_CHANGE_CONNECTION:
                    HandlePropertyChangeConnection(arg.nwId);
                    break;
                // QueryIcsStatus queues DETECT on every poll, so status polling also drives this
                // sharing check.
                case NetworkEvent.DETECT:
                    DetectNetwork();
                    break;
                case NetworkEvent.OPEN_ICS:
                    OpenIcsSync();
                    break;
                case NetworkEvent.CLOSE_ICS:
                    CloseIcsSync();
                    break;
                case NetworkEvent.STOP_MONITOR:
                    StopMonitorSync();
                    break;
                case NetworkEvent.START_MONITOR:
                    StartMointorSync();
                    break;
            }
        }

        public static IcsController Instance
        {
            get
            {
                return m_Instance;
            }
        }

        /// <summary>
        /// Returns false for a missing connection instead of throwing.
        /// </summary>
        bool IsNetwork(NetConnectionProperty nc, Guid nwid)
        {
            if (nc == null)
            {
                return false;
            }
            return nc.IsNetwork(nwid);
        }

        /// <summary>
        /// Builds a log line such as "PUBLIC: NO" for a null connection, or "PUBLIC: adapter
        /// name,network name,INTERNET,adapter guid"; if a property read throws, only the prefix
        /// "PUBLIC: " is returned.
        /// </summary>
        protected string CurrentConnectionStatus(string prefix,
           NetConnectionProperty ncProp)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(prefix + ": ");
            if (ncProp == null)
            {
                sb.Append("NO");
            }
            else
            {
                // Internet access is checked before local connectivity, so a connection with both
                // reports INTERNET.
                string status = "NO NETWORK";
                try
                {
                    if (ncProp.iNetConn.IsConnectedToInternet)
                    {
                        status = "INTERNET";
                    }
                    else if (ncProp.iNetConn.IsConnected)
                    {
                        status = "LOCAL";
                    }
                    sb.AppendFormat("{0:s},{1:s},{2:s},{3:s}",
                        ncProp.adapter.iProps.Name.ToString(),
                        ncProp.iNetwork.GetName().ToString(),
                        status,
                        ncProp.adapter.iProps.Guid.ToString());
                }
                catch(Exception e)
                {
                    LOGGER.Instance.Error("CurrentConnectionStatus error: " + e.ToString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handles each DETECT event. Only a public adapter whose sharing is off or in the wrong
        /// role triggers IcsAuto, and every other case reports success.
        /// </summary>
        private bool DetectNetwork()
        {
            if (!bMonitored)
            {
                return true;
            }
            if (IsSharingDisabled(m_ncpPublic))
            {
                LOGGER.Instance.Info("DetectNetwork : detect state changed,try repair");
                return IcsAuto();
            }
            return true;
        }

        /// <summary>
        /// If the lost network is the public one, a fresh public connection is fetched and repaired
        /// together with the cached private one. If it is the private one, the cached pair is
        /// repaired as it is, and for any other network IcsAuto refetches both first.
        /// </summary>
        private bool HandleDisconnect(Guid nwId)
        {
            LOGGER.Instance.Info("HandleDisconnect");
            if (IsNetwork(m_ncpPublic, nwId))
            {
                var ncPublic = ConnectionManager.GetPublicConnection();
                // With no public connection available, the old cached one is kept and nothing is
                // repaired.
                if (ncPublic == null)
                {
                    return true;
                }
                m_ncpPublic = ncPublic;
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsLite(m_ncpPublic, m_ncpPrivate);
                }

            }
            else if (IsNetwork(m_ncpPrivate, nwId))
            {
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsLite(m_ncpPublic, m_ncpPrivate);
                }
            }
            else
            {
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsAuto();
                }
               
            }

            return true;
        }

        /// <summary>
        /// The network id isn't used; any newly connected network just triggers a recheck of the
        /// cached pair.
        /// </summary>
        private bool HandleConnected(Guid nwId)
        {
            LOGGER.Instance.Info("HandleConnected");

            return IsNeedRepair(m_ncpPublic, m_ncpPrivate) ? IcsAuto() : true;
        }

        /// <summary>
        /// Returns true without a repair only when IsNeedRepair is false and the public connection
        /// is absent or reports internet access; otherwise it returns the result of IcsAuto.
        /// </summary>
        private bool HandleConnectedToInternet(Guid nwId)
        {
            LOGGER.Instance.Info("HandleConnectedToInternet");

            return (!IsNeedRepair(m_ncpPublic, m_ncpPrivate)
                && ((m_ncpPublic == null || m_ncpPublic.IsConnectedToInternet())))
                || IcsAuto();
        }

        /// <summary>
        /// Added and deleted networks reuse the connected and disconnected paths.
        /// </summary>
        private bool HandleNetworkAdded(Guid nwId)
        {
            LOGGER.Instance.Info("HandleNetworkAdded");
            return HandleConnected(nwId);
        }

        private bool HandleNetworkDeleted(Guid nwId)
        {
            LOGGER.Instance.Info("HandleNetworkDeleted");
            return HandleDisconnect(nwId);
        }

        /// <summary>
        /// For the public network this matches HandleDisconnect; a property change on any other
        /// network goes through IcsAuto, which refetches both connections.
        /// </summary>
        private bool HandlePropertyChangeConnection(Guid nwId)
        {
            LOGGER.Instance.Info("HandlePropertyChangeConnection");
            if (IsNetwork(m_ncpPublic, nwId))
            {
                var ncPublic = ConnectionManager.GetPublicConnection();
                if (ncPublic == null)
                {
                    return true;
                }
                m_ncpPublic = ncPublic;
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsLite(m_ncpPublic, m_ncpPrivate);
                }
            }
            else
            {
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsAuto();
                }

            }
            return true;
        }

        /// <summary>
        /// Both cached connections are refreshed from ConnectionManager before the check, so the
        /// repair works on the current adapters and not on stale ones.
        /// </summary>
        private bool IcsAuto()
        {
            ConnectionManager.GetIcsConnections(ref m_ncpPublic, ref m_ncpPrivate);
            return IsNeedRepair(m_ncpPublic, m_ncpPrivate) ? IcsLite(m_ncpPublic, m_ncpPrivate) : true;
        }

        private bool IsIpAddr(NetworkInterface nwFace, IPAddress ip)
        {
            if (nwFace == null)
            {
                return false;
            }
            return VirtualWiFi.GetZapyaIpSuccessByHlpEx(nwFace, ip.ToString());
        }

        /// <summary>
        /// Compares the hosted network's current SSID with the one stored in
        /// ServiceUtil.HostedInfo; a mismatch is logged and reported as a change.
        /// </summary>
        private bool IsHotSpotChanged()
        {
            string ssidCurrent = WlanController.Instance().QueryProperty().SSID;
            if (ssidCurrent != ServiceUtil.HostedInfo.Ssid)
            {
                LOGGER.Instance.Info(
                    "CURRENT SSID: " + ssidCurrent
                    + "<--> ZAPYA SSID: " + ServiceUtil.HostedInfo.Ssid);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit decides. Missing connections need repair,
        /// a changed hotspot SSID means no repair, and then wrong private sharing, private role,
        /// private address, public sharing or public role each need repair. For example, with both
        /// connections known and a different SSID, the result is false even when sharing is off.
        /// </summary>
        private bool IsNeedRepair(NetConnectionProperty ncPublic, NetConnectionProperty ncPrivate)
        {
            try
            {
                if (ncPublic == null
                    || ncPrivate == null)
                {
                    LOGGER.Instance.Warn("NO PUBLIC/PRIVATE");
                    return true;
                }
                // Placed before every sharing check, so while the SSID differs nothing gets
                // repaired.
                if (IsHotSpotChanged())
                {
                    LOGGER.Instance.Warn("HOTSPOT OCCUPIED"); 
                    return false;
                }
                if (!ncPrivate.adapter.iConfig.SharingEnabled)        // is sharing disabled?
                {
                    LOGGER.Instance.Warn("PRIVATED SHARING DISABLED");
                    return true;
                }
                if (ncPrivate.adapter.iConfig.SharingConnectionType != NETCONLib.tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE)
                {
                    LOGGER.Instance.Warn("PRIVATE SharingConnectionType  is not PRIVATE");
                    return true;
                }

                // The private adapter must also hold PRIVATE_IP_ADDRESS; enabled sharing on its
                // own doesn't count as working.
                if (!IsIpAddr(ncPrivate.adapter.nwInterface, IPAddress.Parse(PRIVATE_IP_ADDRESS)))
                {
                    LOGGER.Instance.Warn("PRIVATED IP CHANGED");
                    return true;
                }

                if (!ncPublic.adapter.iConfig.SharingEnabled)      // is sharing disabled?
                {
                    LOGGER.Instance.Warn("PUBLIC SHARING DISABLED");
                    return true;
                }
                if (ncPublic.adapter.iConfig.SharingConnectionType != NETCONLib.tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
                {
                    LOGGER.Instance.Warn("PUBLIC SharingConnectionType  is not PUBLIC");
                    return true;
                }
              
                return false;
            }
            catch (Exception e)
            {
                // An error while checking calls for a repair, so it is never taken for working
                // sharing; IcsLite's try count bounds the repairs.
                LOGGER.Instance.Error("IsNeedRepair Error: " + e.Message);
                return true;
            }
        }
        /// <summary>
        /// A stricter check used by OpenIcsSync. Once IsNeedRepair passes, both connections are
        /// known to be non-null, and a public side that is connected while the private side isn't
        /// also calls for a repair.
        /// </summary>
        private bool IsNeedRepairAgain(NetConnectionProperty ncPublic, NetConnectionProperty ncPrivate)
        {
            if (IsNeedRepair(ncPublic, ncPrivate))
            {
                return true;

            }
            try
            {
                // Reads live connection flags; if reading them throws, the catch below also
                // reports that a repair is needed.
                if (ncPublic.iNetConn.IsConnected 
                    && !ncPrivate.iNetConn.IsConnected)
                {
                    LOGGER.Instance.Warn("PRIVATED SHARING IS NOT CONNECTED");
                    return true;
                }



                return false;
            }
            catch (Exception e)
            {
                LOGGER.Instance.Error("IsNeedRepairAgain Error: " + e.Message);
                return true;
            }
        }
        
        /// <summary>
        /// Rebuilds sharing from scratch: all sharing is disabled, and after a 3 s pause the
        /// private side is enabled before the public side. If either enable fails, the method
        /// returns false and skips the DHCP and address steps.
        /// </summary>
        private bool IcsConnections(NetConnectionProperty ncPublic, NetConnectionProperty ncPrivate)
        {
            LOGGER.Instance.Info("TRY REPAIR");
            IcsManager.Instance.DisableAllSharing();
            Thread.Sleep(3000);
            if (!IcsManager.Instance.EnablePrivateSharing(ncPrivate.adapter))
            {
                LOGGER.Instance.Warn("ENABLE PRIVATE SHARING FAILED");
                return false;
            }
            if (!IcsManager.Instance.EnablePublicSharing(ncPublic.adapter))
            {
                LOGGER.Instance.Warn("ENABLE PUBLIC SHARING FAILED");
                return false;
            }

            //需要传入一个客户端的配置信息，主要是DNSSERVER
            DhcpConfig config = new DhcpConfig();
            config.dnsServer.AddRange(ncPublic.adapter.nwInterface.GetIPProperties().DnsAddresses.ToList());

            DhcpService.ChangeConfig(config);
            Thread.Sleep(1000);

            // If the private adapter lacks the fixed address after sharing is enabled, it is set
            // statically; if that fails, the whole repair fails.
            if (!IsIpAddr(ncPrivate.adapter.nwInterface, IPAddress.Parse(PRIVATE_IP_ADDRESS)))
            {
                LOGGER.Instance.Warn("NEED SET STATIC IP");
                if (!VirtualWiFi.SetStaticIP(ncPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS))
                {
                    LOGGER.Instance.Warn("SET STATIC IP FAILED");
                    return false;
                }
            }
            LOGGER.Instance.Info("REPAIR SUCCESS");
            return true;

        }

        /// <summary>
        /// Tries are allowed while the count is 0 through 3. Four failures in a row take it from 0
        /// to 4, so the check after the fourth failure fails and IcsLite stops monitoring.
        /// </summary>
        private bool IsCanTry()
        {
            if (_icsTryCnt <= 3)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void ClearTryCnt()
        {
            _icsTryCnt = 0;
        }

        private void IncrementTryCnt()
        {
            _icsTryCnt++;
        }

        /// <summary>
        /// Guards one repair. Missing connections or a spent try count fail at once with ICS_FAIL
        /// and leave the count unchanged; otherwise IcsConnections runs and its outcome updates
        /// both the count and IcsState.
        /// </summary>
        private bool IcsLite(NetConnectionProperty ncPublic, NetConnectionProperty ncPrivate)
        {
            bool bRet = false;

            if (ncPublic == null || ncPrivate == null)
            {
                LOGGER.Instance.Warn("IcsLite PUBLIC/PRIVATE IS NULL,ICS FAILED");
                IcsState = CmdClient.ICS_FAIL;

                return false;
            }

            if(!IsCanTry())
            {
                LOGGER.Instance.Error("ics 连续失败超过3次,不再尝试");

                IcsState = CmdClient.ICS_FAIL;

                return false;
            }
            try
            {
                bRet = IcsConnections(ncPublic, ncPrivate);
            }
            catch (Exception e)
            {
                bRet = false;
                LOGGER.Instance.Error(e.ToString());
            }
            finally
            {
                 //只要新建连接失败，则设置IP为静态，
                if(ncPrivate!= null && !VirtualWiFi.GetZapyaIpSuccessByHlpEx(ncPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS))
                {
                    // Runs after success and failure alike, and also when IcsConnections threw
                    // part way through.
                    VirtualWiFi.SetStaticIP(ncPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS);
                }
            }

            if(!bRet)
            {
                IncrementTryCnt();
                // Once the count passes the limit, monitoring stops and network events no longer
                // lead to repairs; only OpenIcsSync clears the count so repairs can start again.
                if (!IsCanTry())
                {
                    LOGGER.Instance.Error("ics 连续失败超过3次");

                    StopMonitorSync();
                }

                IcsState = CmdClient.ICS_FAIL;
            }
            else
            {
                ClearTryCnt();//成功，清空次数
 
                IcsState = CmdClient.ICS_OPEN;
            }
           

            return bRet;           
        }

        /// <summary>
        /// Monitoring starts only when a private connection is known; otherwise the call does
        /// nothing and bMonitored stays false.
        /// </summary>
        protected void StartMointorSync()
        {
            if (!bMonitored)
            {
                if (m_ncpPrivate != null)
                {
                    bMonitored = true;
                    NetworkMonitor.Instance.StartMonitor();
                }

            }
        }

        /// <summary>
        /// Set by StartHotSpot and StopHotSpot and read by CloseIcsSync to choose between disabling
        /// all sharing and only the public adapter's.
        /// </summary>
        public bool IsHotSpotEnabled { get; private set; }

        public void StopHotSpot()
        {
            IsHotSpotEnabled = false;
        }

        public void StartHotSpot()
        {
            IsHotSpotEnabled = true;
        }

        /// <summary>
        /// Queued like any other event, so it has no effect while the worker isn't running.
        /// </summary>
        public void StartMointor()
        {
            var e = new NetworkEventArgs(Guid.Empty, NetworkEvent.START_MONITOR);
            Enqueue(e);
        }

        protected void StopMonitorSync()
        {
            if (bMonitored)
            {
                bMonitored = false;
                NetworkMonitor.Instance.StopMonitor();
            }
        }

        /// <summary>
        /// Pending events are cleared first, so nothing queued earlier runs before the stop.
        /// </summary>
        public void StopMonitor()
        {
                                           LOGGER.Instance.Error("StopMonitor: ");

            ClearQueue();
            var e = new NetworkEventArgs(Guid.Empty, NetworkEvent.STOP_MONITOR);
            Enqueue(e);
        }
        /// <summary>
        /// Returns success at once when the cached pair already shares correctly. Otherwise it
        /// resets the try count, prepares the services, refetches both connections and repairs only
        /// when IsNeedRepairAgain calls for it. After a successful IcsLite, it waits 7 s and
        /// rechecks with IsNeedRepair to decide the result.
        /// </summary>
        private bool OpenIcsSync()
        {
            bool bRet = false;
                       LOGGER.Instance.Info("TRY OPEN ICS");
            //根据当前状况设置状态，若连接已经共享，则返回成功
            if (!IsNeedRepair(m_ncpPublic, m_ncpPrivate))
            {
                            LOGGER.Instance.Info("OpenIcsSync: ICS already open successed.");
                IcsState = CmdClient.ICS_OPEN;
                StartMointorSync();
                return true;
            }
            ClearTryCnt();  //开始处理，清空次数


            IcsState = CmdClient.ICS_OPENING;

            // An early return here comes before the try block, so monitoring isn't started when
            // service setup fails.
            if (!DiagnosticTool.InitializeIcsEnvLite())
            {
                IcsState = CmdClient.ICS_FAIL;
                LOGGER.Instance.Error("OpenIcsSync()，initialize ics related services failed");
                return false;
            }

            try
            {
                // Replaces both cached connections, so the status lines below log the freshly
                // fetched pair.
                ConnectionManager.GetIcsConnections(ref m_ncpPublic, ref m_ncpPrivate);
                LOGGER.Instance.Info(CurrentConnectionStatus("PUBLIC", m_ncpPublic));
                LOGGER.Instance.Info(CurrentConnectionStatus("PRIVATE", m_ncpPrivate));

                // The stricter check runs first so a setup that already works isn't rebuilt; a
                // rebuild is then judged with the plain IsNeedRepair.
                if (!IsNeedRepairAgain(m_ncpPublic, m_ncpPrivate))
                {
                    bRet = true;
                }
                else if (IcsLite(m_ncpPublic, m_ncpPrivate))
                {
                    Thread.Sleep(1000 * 7);
                    if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                    {
                        bRet = false;
                    }
                    else
                    {
                        bRet = true;
                    }

                }

            }
            catch (Exception e)
            {
                LOGGER.Instance.Error("OpenIcs error: " + e.ToString());
            }
            finally
            { 
                // Runs whatever the outcome. If IcsLite had stopped monitoring after too many
                // failures, this starts it again, but IcsLite keeps refusing until the try count
                // is cleared.
                StartMointorSync();   
            }

            if (bRet)
            {
                LOGGER.Instance.Info("OPEN ICS SUCCEED");
                IcsState = CmdClient.ICS_OPEN;
            }
            else
            {
                LOGGER.Instance.Info("OPEN ICS FAILED");
                IcsState = CmdClient.ICS_FAIL;
            }
            return bRet;
        }

        /// <summary>
        /// Returns ICS_OPENING at once, and the real result shows up later in IcsState. The worker
        /// is started before Enqueue because Enqueue drops events while it is idle, and
        /// RunWorkerAsync marks it busy straight away.
        /// </summary>
        public int OpenIcs()
        {
            if (!messageDispatchThread.IsBusy)
            {
                LOGGER.Instance.Error("zapyaservice networkmonitor start");
                messageDispatchThread.RunWorkerAsync();
            }

            ClearQueue();
            IcsState = CmdClient.ICS_OPENING;  //434需要返回这个值用于显示状态
            var e = new NetworkEventArgs(Guid.Empty, NetworkEvent.OPEN_ICS);
            Enqueue(e);
            return CmdClient.ICS_OPENING;
        }

        /// <summary>
        /// Monitoring stops first, so later network events don't rebuild sharing. Then it disables
        /// all sharing when the hotspot is marked enabled, and otherwise only the public adapter's.
        /// The finally block sets the private address and calls Close, so the state ends as
        /// ICS_CLOSED even when disabling throws.
        /// </summary>
        private void CloseIcsSync()
        {
            IcsState = CmdClient.ICS_CLOSING;
            LOGGER.Instance.Info("TRY CLOSE ICS");
            try
            {
                StopMonitorSync();
                if (IsHotSpotEnabled)
                {
                    IcsManager.Instance.DisableAllSharing();
                }

                else if (m_ncpPublic != null)
                {
                    IcsManager.Instance.DisableSharing(m_ncpPublic.adapter);
                }
            }
            catch (Exception e)
            {
                LOGGER.Instance.Error("CloseIcs error: " + e.ToString()); 
            }
            finally
            {
                if (m_ncpPrivate != null && !VirtualWiFi.SetStaticIP(m_ncpPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS))
                {
                    LOGGER.Instance.Warn("CloseIcsSync() SetPrivateStaticIp SET STATIC IP FAILED");
                }

                Close();  //清空connect连接状态，更新状态位为ICS_CLOSED
            }
        }

        public int CloseIcs()
        {
            LOGGER.Instance.Debug("***** Close ics");
            ClearQueue();
            var e = new NetworkEventArgs(Guid.Empty, NetworkEvent.CLOSE_ICS);
            Enqueue(e);
            // The state is set after queuing. If the worker isn't running, the event is dropped
            // and the state stays closing, which QueryIcsStatus reports as closed once monitoring
            // is off.
            IcsState = CmdClient.ICS_CLOSING;
            return CmdClient.ICS_CLOSING;
        }

        public NetworkInterface GetPublicNetwork()
        {
            if (m_ncpPublic != null)
                return m_ncpPublic.adapter.nwInterface;
            return null;
        }

        /// <summary>
        /// Checks run in order and the first match wins. A pending close with monitoring off reads
        /// as closed, while closing, opening and closed are returned as stored. Stopped ICS or DHCP
        /// services give ICS_FAIL, and after that the cached connections and their flags decide.
        /// For example, a stored ICS_OPEN with both services running, both connections cached, the
        /// public side connected and both sharing flags on gives ICS_OPEN.
        /// </summary>
        public int QueryIcsStatus()
        {
            int ret = CmdClient.ICS_FAIL;
            try
            {
                if (IcsState == CmdClient.ICS_CLOSING && !bMonitored)
                {
                    ret = CmdClient.ICS_CLOSED;
                    LOGGER.Instance.Debug("IcsState == CmdClient.ICS_CLOSING && !bMonitored");
                }
                else if (IcsState == CmdClient.ICS_CLOSING || IcsState == CmdClient.ICS_OPENING || IcsState == CmdClient.ICS_CLOSED)
                {
                    ret = IcsState;
                }
                else if (!IcsService.IsRunning())
                {
                    ret = CmdClient.ICS_FAIL;
                }
                else if (!DhcpService.IsRunning())
                {
                    ret = CmdClient.ICS_FAIL;
                }
                else if (m_ncpPublic == null && m_ncpPrivate == null)
                {
                    ret = CmdClient.INVALID_CURRENT_CONNECTION;
                }
                else if (m_ncpPublic == null && m_ncpPrivate != null)
                {
                    ret = 5;
                }
                else if (m_ncpPublic != null && m_ncpPrivate == null)
                {
                    ret = CmdClient.INVALID_CURRENT_CONNECTION;
                }
                else if (m_ncpPublic != null && m_ncpPrivate != null)
                {
                    // Only the public side's connection state is read here; the private side is
                    // judged by its sharing flag alone.
                    if (!m_ncpPublic.iNetConn.IsConnected)
                    {
                        ret = 7;
                    }
                    else if (!m_ncpPublic.adapter.iConfig.SharingEnabled)// is sharing disabled?
                    {
                        ret = CmdClient.ICS_CLOSED;
                    }
                    else if (!m_ncpPrivate.adapter.iConfig.SharingEnabled)  // is sharing disabled?
                    {
                        ret = CmdClient.ICS_CLOSED;
                        LOGGER.Instance.Error("PRIVATE SHARE DISABLED/ADAPTER CHANGED");
                    }
                    else
                    {
                        ret = CmdClient.ICS_OPEN;
                    }
                }

                // Each poll that gets this far also queues a DETECT event; it is skipped if any
                // earlier check threw.
                Enqueue(new NetworkEventArgs(Guid.Empty, NetworkEvent.DETECT));
            }
            catch (Exception e)
            {
                ret = CmdClient.ICS_FAIL;
                
                LOGGER.Instance.Error("QueryIcsStatus() error: "
                            + e.ToString() );
            }

            if (ret == CmdClient.ICS_OPENING || ret == CmdClient.ICS_CLOSING)
            {
                LOGGER.Instance.Info("QueryIcsStatus() IcsState: " + IcsState);
            }

            return ret;
        }

        /// <summary>
        /// Looks processes up by a fixed name; any match counts as running.
        /// </summary>
        bool IsClientRunning()
        {
            string proName = "Zapya";
                Process[] cliPros = Process.GetProcessesByName(proName);
                if (cliPros.Length < 1)
                {
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Waits up to 300 ms per round. After 1000 rounds with no event (about 300 s) it checks
        /// whether the client process is still alive. If the client is gone, it closes sharing here
        /// and the loop ends.
        /// </summary>
        private void MessageDispatcher(object sender, DoWorkEventArgs e)
        {
            int timeoutCount = 0;

            while (true)
            {
                NetworkEventArgs arg;
                try
                {
                    // Dequeue runs after timeouts as well as after signals, so events left over
                    // when several Sets collapsed into one wake-up are still drained, one per
                    // round.
                    if (!eventNotifier.WaitOne(300))
                    {
                        timeoutCount++;
                        if (timeoutCount > 1000)
                        {
                            LOGGER.Instance.Error("client detect timeout");
                            if (IsClientRunning())
                            {
                                timeoutCount = 0;
                            }
                            else
                            {
                                // No event is handled after this loop, so the close runs here.
                                CloseIcsSync();
                                LOGGER.Instance.Error("client abnormal exit");
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Any signal resets the idle count, so the client check only happens after
                        // a full quiet stretch.
                        timeoutCount = 0;
                    }

                    if (Dequeue(out arg))
                    {
                        bEventRunning = true;
                        NetworkEventSync(null, new DoWorkEventArgs(arg));
                        bEventRunning = false;

                    }
                }
                catch (Exception err)
                {
                        // Exceptions outside the handler are logged and the loop goes on to its
                        // next round.
                        LOGGER.Instance.Info("client monitor abnormal: " + err.ToString());
                }
            }
        }

        /// <summary>
        /// Polls bEventRunning every 100 ms, up to seconds × 10 times; for seconds = 2 that is 20
        /// checks, about 2 s. A value of 0 or less returns false without checking.
        /// </summary>
        public bool WaitEventDone(int seconds)
        {
            int i = 0;
            while (i < seconds * 10)
            {
                i ++;
                if (!bEventRunning)
                {
                    return true;
                }
                Thread.Sleep(100);
            }

            return false;
        }


        /// <summary>
        /// Returns the stored state as it is, without the service and connection checks that
        /// QueryIcsStatus does.
        /// </summary>
        public int GetCurICSState()
        {
            return IcsState;
        }
    }
}
