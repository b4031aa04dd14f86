/*
 * Runs a local command server that lets other processes on the same machine drive hotspot, ICS, IP
 * address and update operations through ServiceUtil and IcsController. Start changes to the
 * assembly's folder, hooks power events and launches Run on its own thread. Run opens the DHCP
 * firewall ports, listens on the loopback port and gives each accepted client to a thread-pool
 * worker, HandleCmdFromClient. That worker reads fixed-size packets and passes each one to
 * DataReceived, which decodes the JSON, dispatches on its CMD value and writes back a packet in
 * the same format. Stop clears the shared isRunning flag and closes the listener so the accept
 * loop ends.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Configuration.Install;   //注册服务
using System.ServiceProcess;
using System.Net.NetworkInformation;
using NetFwTypeLib; // 防火墙
using System.Diagnostics;
using NETWORKLIST;
namespace ZapyaService
{
    /// <summary>
    /// All framing and JSON key constants are public statics, so a client must use the same
    /// PKT_LEN, PRO_MAGIC and key strings, or its packets are rejected or misread.
    /// </summary>
    public class CmdServer
    {

        /// <summary>
        /// Must run before any commands are served; the worker thread it starts only exits once
        /// Stop clears isRunning.
        /// </summary>
        public void Start()
        {
            loggers.loger.Instance.Info("CmdServer.Start()");
            String path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            int pos = path.LastIndexOf(Path.DirectorySeparatorChar);
            String dir = path.Substring(0, pos);
            // Changes the working directory to the folder of the running assembly, so relative
            // paths such as log or package files resolve there rather than in the directory the
            // host process started in.
            Directory.SetCurrentDirectory(dir);
            loggers.loger.Instance.Info(Directory.GetCurrentDirectory());
            // The delegate is kept in a field so Stop can remove this same instance from the
            // static SystemEvents event.
            this.powerHandler = new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            Microsoft.Win32.SystemEvents.PowerModeChanged += this.powerHandler;
            // Set before the thread starts, so Run's loops see true on their first check.
            this.isRunning = true;
            this.thread = new Thread(new ThreadStart(Run));
            this.thread.Start();
        }

        /// <summary>
        /// Order matters: the flag is cleared before the listener socket is closed, so the
        /// AcceptTcpClient call that throws on the closed socket lands in Run's catch, which then
        /// sees isRunning false and leaves.
        /// </summary>
        public void Stop()
        {
            loggers.loger.Instance.Info("CmdServer.Stop()");
            Microsoft.Win32.SystemEvents.PowerModeChanged -= this.powerHandler;
            ServiceUtil.CloseICS();
            this.isRunning = false;
            if (this.server != null)
            {
                try
                {
                    this.server.Server.Close();
                }
                catch (System.Exception e) { }
                finally
                {
                    this.server = null;
                }

                // Gives Run up to three seconds to close the DHCP ports and exit; this waiting
                // only happens if a listener was still set.
                for (int i = 3; i > 0; i--)
                {
                    if (this.thread.IsAlive)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
        }

        /// <summary>
        /// On suspend, ICS is closed before the machine sleeps; resume and status changes only log
        /// or do nothing.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Suspend:
                    long startTimeMs = ServiceUtil.CurrentTimeMillis();
                    loggers.loger.Instance.Debug("will sleep " + startTimeMs);
                    ServiceUtil.CloseICS();
                    long lastTimeMs = ServiceUtil.CurrentTimeMillis();
                    loggers.loger.Instance.Debug("end sleep handler" );
                    break;
                case Microsoft.Win32.PowerModes.Resume:
                    loggers.loger.Instance.Debug("wake up from sleep");
                    break;
                case Microsoft.Win32.PowerModes.StatusChange:
                    break;
            }
        }

        /// <summary>
        /// Packet layout: bytes 0-3 hold PRO_MAGIC and bytes 4-7 the payload length in bytes, both
        /// in the machine's byte order via BitConverter, then the JSON text in UTF-16
        /// little-endian. Returns false with json set to null only when the magic differs;
        /// JObject.Parse throws on malformed text instead.
        /// </summary>
        public static bool BytesToJObject(byte[] buf, out JObject json)
        {
            json = new JObject();
            Stream ms = new MemoryStream(buf);
            int magic = BitConverter.ToInt32(buf, 0);
            if (magic != PRO_MAGIC)
            {
                json = null;
                return false;
            }
            int len = BitConverter.ToInt32(buf, 4);
            // len counts bytes, not characters: a 10-character JSON string is stored as 20 bytes,
            // so GetString decodes buf[8..27].
            string str = Encoding.Unicode.GetString(buf, 8, len);
            json = JObject.Parse(str);
            return true;
        }

        /// <summary>
        /// Always produces a full PKT_LEN buffer; bytes after the payload stay zero. The
        /// MemoryStream wraps the fixed array and cannot grow, so at most PKT_LEN - 8 = 4088
        /// payload bytes (2044 UTF-16 characters) fit before Write throws.
        /// </summary>
        public static bool JObjectToBytes(JObject obj, out byte[] buf)
        {
            buf = new byte[PKT_LEN];
            Stream ms = new MemoryStream(buf);
            byte[] magicBytes = BitConverter.GetBytes(PRO_MAGIC);
            ms.Write(magicBytes, 0, magicBytes.Length);
            // ToString gives the indented form of the JSON, so whitespace also counts toward the
            // 4088-byte limit.
            string jsonStr = obj.ToString();
            byte[] tempBytes = Encoding.Unicode.GetBytes(jsonStr);
            byte[] lenBytes = BitConverter.GetBytes(tempBytes.Length);
            ms.Write(lenBytes, 0, lenBytes.Length);
            ms.Write(tempBytes, 0, tempBytes.Length);
            return true;
        }

        /// <summary>
        /// Handles one decoded packet and writes one reply packet to the same stream. Exceptions
        /// from casts or ServiceUtil calls are not caught here; they reach HandleCmdFromClient,
        /// which ends that connection.
        /// </summary>
        private void DataReceived(byte[] buf, NetworkStream stream)
        {
            JObject obj = null;
            byte[] buffer;
            // This error reply is only used for the two early exits below; successful parsing
            // switches to newObj.
            JObject responseObj = new JObject();
            responseObj.Add(RESULT_KEY, RESULT_ERR);
            if (!BytesToJObject(buf, out obj))
            {
                responseObj.Add(MSG_KEY, "parse packet error");
                JObjectToBytes(responseObj, out buffer);
                // A whole PKT_LEN packet is always written, matching the fixed size the client
                // reads.
                stream.Write(buffer, 0, PKT_LEN);
                return;
            }
            JToken jtCmd ;
            if (!obj.TryGetValue(CMD_KEY, out jtCmd))
            {
                responseObj.Add(MSG_KEY, "no CMD");
                JObjectToBytes(responseObj, out buffer);
                stream.Write(buffer, 0, PKT_LEN);
                return;
            }
            bool success = false;
            JObject newObj = new JObject();
            // The explicit cast throws if CMD is not convertible to an integer, which closes the
            // connection in the caller.
            int cmd = (int)jtCmd;
            // Status queries are left out of this log line; every other command is logged.
            if (cmd != CMD_QUERY_ICS_STATUS)
            {
                loggers.loger.Instance.Info("DATA RECEIVED====>" + cmd);
            }
            if ( cmd == CMD_START_HOTSPOT)
            {
                // A missing SSID or PASS key gives null here rather than an exception.
                string ssid = (string)obj[SSID_KEY];
                string password = (string)obj[PASS_KEY];
                int err_code = 0;
                loggers.loger.Instance.Info("cmd: start hostspot");
                success = ServiceUtil.StartHostednetwork(ssid, password, out err_code);
                if (success)
                {
                    newObj.Add(RESULT_KEY, RESULT_OK);
                    
                    newObj.Add(MAC_KEY, ServiceUtil.HostedInfo.Mac);
                    newObj.Add(INTERFACE_NAME_KEY, ServiceUtil.HostedInfo.Name);
                    newObj.Add(MSG_KEY, "start hostednetwork ok");
                    loggers.loger.Instance.Info("start hostspot success");
                }
                else
                {
                    // StartHostednetwork's error code 19 gets its own result value,
                    // RESULT_ERR_FAILED_TO_START (2), so a client can tell it apart from the
                    // generic RESULT_ERR (1).
                    if (err_code == 19)
                    {
                        newObj.Add(RESULT_KEY, RESULT_ERR_FAILED_TO_START);
                        newObj.Add(MSG_KEY, "driver failed to start hostednetwork. see zapyaservice.log");
                    }
                    else
                    {
                        newObj.Add(RESULT_KEY, RESULT_ERR);
                        newObj.Add(MSG_KEY, "start hostednetwork failed. see zapyaservice.log");
                    }
                    
                    loggers.loger.Instance.Error("start hostspot failed");
                }
            }
            else if (cmd == CMD_STOP_HOTSPOT)
            {
                loggers.loger.Instance.Info("cmd: stop hostspot");
                success = ServiceUtil.StopHostednetwork();
                newObj.Add(RESULT_KEY, success ? RESULT_OK : RESULT_ERR);
                if (success)
                {
                    newObj.Add(MSG_KEY, "stop hostednetwork ok");
                    loggers.loger.Instance.Info("stop hostspot success");
                }
                else
                {
                    newObj.Add(MSG_KEY, "stop hostednetwork error");
                    loggers.loger.Instance.Error("stop hostspot failed");
                }

            }
            else if ( cmd == CMD_RESET_NETWORK )
            {
                // No work is done for this command; it always reports RESULT_OK.
                success = true;
                newObj.Add(RESULT_KEY, success ? RESULT_OK : RESULT_ERR);
                if (success)
                {
                    newObj.Add(MSG_KEY, "reset network ok");
                }
                else
                {
                    newObj.Add(MSG_KEY, "reset network error");
                }
            }
            else if (cmd == CMD_OPEN_ICS)
            {
                int code = ServiceUtil.OpenICS();
                newObj.Add(SUB_CODE, code);
                // OpenICS reports success as 0, while CloseICS below reports success as 1; both
                // raw codes are passed back under CODE.
                if (code == 0)
                {
                    newObj.Add(RESULT_KEY, RESULT_OK);
                    newObj.Add(MSG_KEY, "OpenICS ok");
                }
                else
                {
                    newObj.Add(RESULT_KEY, RESULT_ERR);
                    newObj.Add(MSG_KEY, "OpenICS error see ZapyaDLL.log");
                }
            }
            else if (cmd == CMD_CLOSE_ICS)
            {
                int code = ServiceUtil.CloseICS();
                newObj.Add(SUB_CODE, code);
                if ( code == 1 )
                {
                    newObj.Add(RESULT_KEY, RESULT_OK);
                    newObj.Add(MSG_KEY, "CloseICS ok");
                }
                else
                {
                    newObj.Add(RESULT_KEY, RESULT_ERR);
                    newObj.Add(MSG_KEY, "CloseICS error see ZapyaDLL.log");
                }
            }
            else if ( cmd == CMD_INSTALL_UPDATE )
            {
                
                string path = (string)obj[UPDATE_PKG_PATH];
                // A reply of RESULT_OK only says the package install was started, as the message
                // text shows.
                success = ServiceUtil.InstallUpdate(path);
                
                if (success)
                {
                    newObj.Add(RESULT_KEY, RESULT_OK);
                    newObj.Add(MSG_KEY, "will install update package");
                }
                else
                {
                    newObj.Add(RESULT_KEY, RESULT_ERR);
                    newObj.Add(MSG_KEY, "install update package error");
                }
            }
            else if (cmd == CMD_SET_STATIC_IP)
            {
                string ip = (string)obj[IP_ADDRESS];
                string interfaceName = (string)obj[INTERFACE_NAME_KEY];
                // The third argument is always false for requests coming from clients.
                success = ServiceUtil.SetStaticIP(ip, interfaceName,false);
                if (success)
                {
                    newObj.Add(RESULT_KEY, RESULT_OK);
                    newObj.Add(MSG_KEY, "SetStaticIP() ok");
                }
                else
                {
                    newObj.Add(RESULT_KEY, RESULT_ERR);
                    newObj.Add(MSG_KEY, "SetStaticIP() error");
                }
            }else if (cmd == CMD_SET_DYNAMIC_IP)
            {
                string interfaceName = (string)obj[INTERFACE_NAME_KEY];
                success = ServiceUtil.SetDynamicIP(interfaceName);
                if (success)
                {
                    newObj.Add(RESULT_KEY, RESULT_OK);
                    newObj.Add(MSG_KEY, "SetDynamicIP() ok");
                }
                else
                {
                    newObj.Add(RESULT_KEY, RESULT_ERR);
                    newObj.Add(MSG_KEY, "SetDynamicIP() error");
                }
            }else if( cmd == CMD_SET_WLAN_INTF)
            {
                string interfaceName = (string)obj[INTERFACE_NAME_KEY];
                // OP_CODE and OP_DATA must be present and numeric; a missing key makes the int
                // cast throw instead of producing a default.
                int opCode = (int)obj[OP_CODE];
                int data = (int)obj[OP_DATA];
                success = ServiceUtil.SetWlanIntf(interfaceName, opCode, data);
                if (success)
                {
                    newObj.Add(RESULT_KEY, RESULT_OK);
                    newObj.Add(MSG_KEY, "SetWlanIntf() ok");
                }
                else
                {
                    newObj.Add(RESULT_KEY, RESULT_ERR);
                    newObj.Add(MSG_KEY, "SetWlanIntf() error");
                }
            }else if( cmd == CMD_START_MONITOR )
            {
                // Start, stop and repair always report RESULT_OK because their calls return
                // nothing to check.
                IcsController.Instance.StartMointor();
                newObj.Add(RESULT_KEY, RESULT_OK);
                newObj.Add(MSG_KEY, "StartMonitor() end");
            }else if( cmd == CMD_STOP_MONITOR)
            {
                IcsController.Instance.StopMonitor();
                newObj.Add(RESULT_KEY, RESULT_OK);
                newObj.Add(MSG_KEY, "StopMonitor() end");
            }else if ( cmd== CMD_AUTO_REPAIR)
            {
                ServiceUtil.AutoRepair();
                newObj.Add(RESULT_KEY, RESULT_OK);
                newObj.Add(MSG_KEY, "ResetEnvironment() end");
            }else if( cmd == CMD_QUERY_ICS_STATUS )
            {
                // The status number is returned under CODE while RESULT stays RESULT_OK.
                int status = IcsController.Instance.QueryIcsStatus();
                newObj.Add(RESULT_KEY, RESULT_OK);
                newObj.Add(SUB_CODE, status);
                newObj.Add(MSG_KEY, "QueryIcsStatus() end");
            }else
            {
                newObj.Add(RESULT_KEY, RESULT_ERR);
                newObj.Add(MSG_KEY, "not implement");
            }
            // If the request contains NO_RESULT_FLAG with any value, the command still runs but no
            // reply is written; the stream is flushed either way.
            if (!obj.TryGetValue(CMD_NO_RESULT, out jtCmd))
            {
                JObjectToBytes(newObj, out buffer);
                stream.Write(buffer, 0, PKT_LEN);
            }
            stream.Flush();
        }

        /// <summary>
        /// 处理客户端发送的命令
        /// </summary>
        private void HandleCmdFromClient(Object arg)
        {
            // Runs on a thread-pool thread, once per accepted connection, and serves packets one
            // after another until the client closes or an error occurs.
            loggers.loger.Instance.Debug("HandleCmdFromClient() Enter");
            TcpClient client = (TcpClient)arg;
            NetworkStream stream = null;
            try
            {
                stream = client.GetStream();
            }
            catch (System.Exception ex)
            {
            }
            // GetStream throws on a closed or unconnected client; that exception is swallowed and
            // leads here. This path returns without closing the client.
            if (stream == null)
            {
                loggers.loger.Instance.Error("stream is null");
                return;
            }
            while (true)
            {
                try
                {
                    byte[] buf = new byte[PKT_LEN];
                    int cnt = stream.Read(buf, 0, PKT_LEN);
                    // A packet may arrive in several segments: read on until it is whole or the
                    // client closes.
                    for (int n = cnt; n > 0 && cnt < PKT_LEN; cnt += n)
                    {
                        n = stream.Read(buf, cnt, PKT_LEN - cnt);
                    }
                    // cnt is 0 only when the first Read returned 0, meaning the client closed
                    // cleanly. If the client closes partway through a packet, for example after
                    // 1000 of 4096 bytes, the inner loop stops with cnt 1000 and the part-filled,
                    // zero-padded buffer is still passed on to DataReceived.
                    if (cnt <= 0)
                    {
                        client.Close();
                        return;
                    }
                    DataReceived(buf, stream);
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    loggers.loger.Instance.Error(e.ErrorCode + "," + e.Message);
                    break;
                }
                catch (System.Exception e)
                {
                    loggers.loger.Instance.Error(e.Message);
                    break;
                }
            }
            client.Close();
            loggers.loger.Instance.Debug("HandleCmdFromClient() Exit");
        }

        public static string SERVICE_NAME = "ZapyaService";
        public static int SERVICE_PORT = 7980;
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public static string HOTSPOT_IP = "192.168.137.1";

        /// <summary>
        /// Body of the worker thread. The outer loop rebuilds the listener after any failure until
        /// isRunning is false, then closes the DHCP ports it opened at the top.
        /// </summary>
        private void Run()
        {
            try
            {
                loggers.loger.Instance.Info("CmdServer.Run() Start");
                int majorOSVersion = System.Environment.OSVersion.Version.Major;
                // Major version 6 or above selects the DHCP port helpers; older systems use the XP
                // variants, and the matching close call below chooses by the same test.
                if (majorOSVersion >= 6)
                {
                    ServiceUtil.OpenDHCPPorts();
                }
                else
                {
                    ServiceUtil.OpenDHCPPortsXP();
                }

                ServiceUtil.EnableShutdownPower();
                while (isRunning)
                {
                    try
                    {
                        // Bound to loopback only, so just processes on this machine can connect.
                        IPAddress myIP = System.Net.IPAddress.Parse("127.0.0.1");
                        loggers.loger.Instance.Info("Start to bind");
                        server = new TcpListener(myIP, SERVICE_PORT);
                        server.Start();
                        loggers.loger.Instance.Info("Start to receive");
                        while (isRunning)
                        {
                            // Blocks until a client connects; Stop closing the socket makes this
                            // throw, which is how the loop is left during shutdown.
                            TcpClient client = server.AcceptTcpClient();
                            loggers.loger.Instance.Debug("accept connection ");
                            // Each client is served on its own pool thread, so several connections
                            // can be handled at once while this thread goes back to accepting.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(this.HandleCmdFromClient), client);
                        }
                    }
                    catch (System.Exception e)
                    {
                        if (server != null)
                        {
                            try
                            {
                                // Closes the socket left by the failed attempt before the next
                                // loop creates a new listener on the same port.
                                server.Server.Close();
                            }
                            catch { }
                        }
                        loggers.loger.Instance.Error(e.ToString() + e.StackTrace);
                        loggers.loger.Instance.Error("try rebind...");
                        // The 500 ms pause keeps repeated bind failures, such as the port being in
                        // use, from looping without pause.
                        System.Threading.Thread.Sleep(500);
                    }
                }
                if (majorOSVersion >= 6)
                {
                    ServiceUtil.CloseDHCPPorts();
                }
                else
                {
                    ServiceUtil.CloseDHCPPortsXP();
                }
                loggers.loger.Instance.Info("CmdServer.Run() Stop");
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message + ex.StackTrace);
            }

        }//end of Run()

        /// <summary>
        /// Required in the first four bytes of every packet; BytesToJObject rejects any packet that
        /// does not start with it.
        /// </summary>
        public static int PRO_MAGIC = 0x2A2B;
        /// <summary>
        /// Fixed size of every packet in both directions; reads and writes always use the full
        /// length.
        /// </summary>
        public static int PKT_LEN = 4096;
        public static string CMD_KEY = "CMD";
        /// <summary>
        /// Presence of this key in a request suppresses the reply.
        /// </summary>
        public static string CMD_NO_RESULT = "NO_RESULT_FLAG";
        /// <summary>
        /// Command numbers, matched against the CMD value in DataReceived; any other number gets
        /// RESULT_ERR with "not implement".
        /// </summary>
        public static int CMD_START_HOTSPOT = 1;
        public static int CMD_STOP_HOTSPOT = 2;
        public static int CMD_OPEN_ICS = 3;
        public static int CMD_CLOSE_ICS = 4;
        public static int CMD_INSTALL_UPDATE = 5;
        public static int CMD_SET_STATIC_IP = 6;
        public static int CMD_SET_DYNAMIC_IP = 7;
        public static int CMD_SET_WLAN_INTF = 8;
        public static int CMD_RESET_NETWORK = 9;
        public static int CMD_START_MONITOR = 10;
        public static int CMD_STOP_MONITOR = 11;
        public static int CMD_AUTO_REPAIR = 12;
        public static int CMD_QUERY_ICS_STATUS = 13;


        /// <summary>
        /// Result values put under RESULT in replies.
        /// </summary>
        public static string RESULT_KEY = "RESULT";
        public static int RESULT_OK = 0;
        public static int RESULT_ERR = 1;
        public static int RESULT_ERR_FAILED_TO_START = 2;
        public static string MSG_KEY = "MSG";
        public static string SUB_CODE = "CODE";
        public static string SSID_KEY = "SSID";
        public static string PASS_KEY = "PASS";
        public static string MAC_KEY = "MAC";
        public static string INTERFACE_NAME_KEY = "INTERFACE";
        public static string UPDATE_PKG_PATH = "UPDATE_PATH";
        public static string IP_ADDRESS = "IP_ADDR";
        public static string OP_CODE = "op";
        public static string OP_DATA = "data";

        /// <summary>
        /// Set by Run and cleared by Stop from another thread; Stop closes its socket to unblock
        /// AcceptTcpClient.
        /// </summary>
        TcpListener server = null;
        Thread thread = null;
        Microsoft.Win32.PowerModeChangedEventHandler powerHandler;
        /// <summary>
        /// Shared between the thread that calls Start and Stop and the Run thread; clearing it is
        /// the only way Run's loops end.
        /// </summary>
        private bool isRunning = true;

    }

}
