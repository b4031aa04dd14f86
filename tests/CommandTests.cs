using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;
using ZapyaService;

namespace ZapyaService.Tests
{
    /// <summary>
    /// The jobs, each sent as a client sends it to the started command server.
    /// </summary>
    [Collection("server")]
    public class CommandTests
    {
        /// <summary>
        /// The name under which the tests expect the virtual Wi-Fi adapter, both in machine.json
        /// and in the hotspot reply's INTERFACE.
        /// </summary>
        const string HOTSPOT = "Local Area Connection* 12";
        /// <summary>
        /// This is the same folder and file name that loger writes to, taken here from the assembly
        /// that holds CmdServer.
        /// </summary>
        static readonly string LOG = Path.Combine(Path.GetDirectoryName(typeof(CmdServer).Assembly.Location), "zapyaservice.log");

        [Fact]
        public void ProtocolErrorsAreAnswered()
        {
            byte[] badMagic = Client.Packet(new JObject { ["CMD"] = 9 });
            // Zeroing the first byte spoils the packet's leading bytes, so the server answers
            // "parse packet error" instead of running CMD 9.
            badMagic[0] = 0;
            using (Client c = new Client())
            {
                Assert.Equal("parse packet error", (string)c.Exchange(badMagic)["MSG"]);
            }
            // A body that parses but has no CMD is answered "no CMD".
            Assert.Equal("no CMD", (string)Client.Send(new { X = 1 })["MSG"]);
            JObject unknown = Client.Send(new { CMD = 99 });
            // An unknown CMD such as 99 gives RESULT 1 with "not implement".
            Assert.Equal(1, (int)unknown["RESULT"]);
            Assert.Equal("not implement", (string)unknown["MSG"]);
            // A request with NO_RESULT_FLAG gets no reply: the next reply is the next request's.
            using (Client c = new Client())
            {
                c.Write(Client.Packet(new JObject { ["CMD"] = 9, ["NO_RESULT_FLAG"] = 1 }));
                Thread.Sleep(300);
                // Had CMD 9 been answered, its "reset network ok" would be the first reply on this
                // socket, and Exchange would read it instead of "not implement".
                Assert.Equal("not implement", (string)c.Exchange(Client.Packet(new JObject { ["CMD"] = 99 }))["MSG"]);
            }
            // A packet that arrives in two segments is read whole.
            byte[] packet = Client.Packet(new JObject { ["CMD"] = 9 });
            using (Client c = new Client())
            {
                // Writing the first 12 bytes and then pausing makes the server see a partial
                // packet on its first read. The CMD 9 reply shows it waited for the rest before
                // parsing.
                c.Write(packet.Take(12).ToArray());
                Thread.Sleep(300);
                Assert.Equal("reset network ok", (string)c.Exchange(packet.Skip(12).ToArray())["MSG"]);
            }
        }

        [Fact]
        public void ResetNetworkRepliesOk()
        {
            // CMD 9 is checked only by its reply; no machine state is read afterwards.
            JObject reply = Client.Send(new { CMD = 9 });
            Assert.Equal(0, (int)reply["RESULT"]);
            Assert.Equal("reset network ok", (string)reply["MSG"]);
        }

        [Fact]
        public void HotspotStartsOnTheVirtualWifiAndStops()
        {
            using (new MachineBackup())
            {
                JObject reply = Client.Send(new { CMD = 1, SSID = "Test-AP", PASS = "12345678" });
                Assert.Equal(0, (int)reply["RESULT"]);
                Assert.Equal(HOTSPOT, (string)reply["INTERFACE"]);
                // The reply's MAC must be the one recorded for that adapter in machine.json.
                Assert.Equal((string)MachineBackup.Adapter(HOTSPOT)["MACAddress"], (string)reply["MAC"]);
                Assert.Equal("Test-AP", (string)MachineFile.Load()["HostedNetwork"]["SSID"]);
                // CMD 2 stops the hosted network again, leaving it stopped for the next test.
                Assert.Equal("stop hostednetwork ok", (string)Client.Send(new { CMD = 2 })["MSG"]);
            }
        }

        [Fact]
        public void HotspotEnablesADisabledVirtualWifiThroughDevcon()
        {
            using (new MachineBackup())
            {
                MachineFile.Change(m => MachineBackup.Find(m, HOTSPOT)["ConfigManagerErrorCode"] = 22);
                Assert.Equal(0, (int)Client.Send(new { CMD = 1, SSID = "Test-AP", PASS = "12345678" })["RESULT"]);
                Assert.Equal(0, (int)MachineBackup.Adapter(HOTSPOT)["ConfigManagerErrorCode"]);
            }
        }

        [Fact]
        public void HotspotFailuresGiveTheirResult()
        {
            using (new MachineBackup())
            {
                // A 3-character PASS is under the 8-character minimum, so SetHostedNetworkSettings
                // gives bad parameters and the job answers RESULT 1.
                Assert.Equal(1, (int)Client.Send(new { CMD = 1, SSID = "Test-AP", PASS = "123" })["RESULT"]);
                // Reason 19: the host has no virtual Wi-Fi adapter to start the hosted network on.
                MachineFile.Change(m =>
                {
                    MachineBackup.Find(m, HOTSPOT).Remove();
                    // This value only satisfies Change's Func<JObject, T> signature and is thrown
                    // away.
                    return true;
                });
                // A start failure answers RESULT 2, which keeps it apart from the settings failure
                // above.
                Assert.Equal(2, (int)Client.Send(new { CMD = 1, SSID = "Test-AP", PASS = "12345678" })["RESULT"]);
            }
        }

        [Fact]
        public void IcsOpensInTheBackgroundAndCloses()
        {
            // CMD 3 answers at once with ICS_OPENING in CODE while sharing goes on in the
            // background.
            Assert.Equal(CmdClient.ICS_OPENING, (int)Client.Send(new { CMD = 3 })["CODE"]);
            // CMD 13 reads the current state, which may already have moved past opening, so any
            // value from ICS_OPENING to 7 is accepted.
            Assert.InRange((int)Client.Send(new { CMD = 13 })["CODE"], CmdClient.ICS_OPENING, 7);
            Assert.Equal(0, (int)Client.Send(new { CMD = 10 })["RESULT"]);
            Assert.Equal(0, (int)Client.Send(new { CMD = 11 })["RESULT"]);
            // CMD 4 likewise answers ICS_CLOSING at once, and WaitFor then polls CMD 13 until it
            // reports ICS_CLOSED.
            Assert.Equal(CmdClient.ICS_CLOSING, (int)Client.Send(new { CMD = 4 })["CODE"]);
            Client.WaitFor(() => (int)Client.Send(new { CMD = 13 })["CODE"] == CmdClient.ICS_CLOSED);
        }

        [Fact]
        public void WatchdogClosesIcsWhenTheClientIsGone()
        {
            // The log keeps growing across tests, so only text written after this offset is
            // searched.
            int start = File.ReadAllText(LOG).Length;
            Assert.Equal(CmdClient.ICS_OPENING, (int)Client.Send(new { CMD = 3 })["CODE"]);
            // No packet is sent while waiting: each one starts the idle time of about 300 s again.
            string log = "";
            // With 360 tries one second apart, the loop waits up to 6 minutes, more than the idle
            // time of about 300 s. It stops early once the line appears.
            for (int i = 0; i < 360 && !log.Contains("client abnormal exit"); i++)
            {
                Thread.Sleep(1000);
                log = File.ReadAllText(LOG).Substring(start);
            }
            Assert.Contains("client abnormal exit", log);
            // Closing sharing is logged after the abnormal exit is detected.
            Assert.Contains("TRY CLOSE ICS", log);
        }

        [Fact]
        public void InstallUpdateStartsThePackage()
        {
            // The package is a shell script made executable with chmod, so this test needs a
            // Unix-like host with /bin/sh.
            string script = Path.Combine(Path.GetTempPath(), "zapya-update.sh");
            string written = script + ".done";
            // Removing a leftover marker keeps WaitFor from passing on a file written by an
            // earlier run. File.Delete does not throw when the file is absent.
            File.Delete(written);
            File.WriteAllText(script, "#!/bin/sh\necho updated > '" + written + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            // CMD 5 replies before the package has run. The script's marker file then shows that
            // it was actually started.
            Assert.Equal("will install update package", (string)Client.Send(new { CMD = 5, UPDATE_PATH = script })["MSG"]);
            Client.WaitFor(() => File.Exists(written));
            // An UPDATE_PATH that does not exist answers RESULT 1.
            Assert.Equal(1, (int)Client.Send(new { CMD = 5, UPDATE_PATH = script + ".missing" })["RESULT"]);
        }

        [Fact]
        public void StaticAndDynamicIpChangeTheAdapter()
        {
            using (new MachineBackup())
            {
                Assert.Equal("SetStaticIP() ok", (string)Client.Send(new { CMD = 6, IP_ADDR = "192.168.137.1", INTERFACE = HOTSPOT })["MSG"]);
                JObject adapter = MachineBackup.Adapter(HOTSPOT);
                Assert.Equal("192.168.137.1", (string)adapter["IPAddress"][0]);
                Assert.False((bool)adapter["DHCPEnabled"]);
                // CMD 7 goes through EnableDHCP, which sets DHCPEnabled back to true.
                Assert.Equal("SetDynamicIP() ok", (string)Client.Send(new { CMD = 7, INTERFACE = HOTSPOT })["MSG"]);
                Assert.True((bool)MachineBackup.Adapter(HOTSPOT)["DHCPEnabled"]);
                // An adapter name that matches nothing answers RESULT 1, and so does an empty
                // IP_ADDR on the next line.
                Assert.Equal(1, (int)Client.Send(new { CMD = 6, IP_ADDR = "192.168.137.1", INTERFACE = "no such adapter" })["RESULT"]);
                Assert.Equal(1, (int)Client.Send(new { CMD = 6, IP_ADDR = "", INTERFACE = HOTSPOT })["RESULT"]);
            }
        }

        [Fact]
        public void WlanInterfaceOptionIsSet()
        {
            using (new MachineBackup())
            {
                // op 2 is wlan_intf_opcode_background_scan_enabled, so data 0 is stored under that
                // name in the adapter's WlanOptions, which the next assertion reads.
                Assert.Equal("SetWlanIntf() ok", (string)Client.Send(new { CMD = 8, INTERFACE = "Wi-Fi", op = 2, data = 0 })["MSG"]);
                Assert.Equal(0, (int)MachineBackup.Adapter("Wi-Fi")["WlanOptions"]["wlan_intf_opcode_background_scan_enabled"]);
                Assert.Equal(1, (int)Client.Send(new { CMD = 8, INTERFACE = "no such adapter", op = 2, data = 0 })["RESULT"]);
            }
        }

        [Fact]
        public void AutoRepairRunsEachStep()
        {
            using (new MachineBackup())
            {
                Assert.Equal(0, (int)Client.Send(new { CMD = 12 })["RESULT"]);
                // Contains checks only that each step is present, not their order. It searches the
                // whole log, so lines from an earlier run would also match.
                string log = File.ReadAllText(LOG);
                foreach (string step in new[] { "disable all sharing", "stop hostednetwork True", "disable virtual wifi True",
                    "enable virtual wifi True", "enable physical wifi True", "stop ics service", "start ics service" })
                {
                    Assert.Contains("AutoRepair: " + step, log);
                }
            }
        }
    }
}
