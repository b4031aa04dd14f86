/*
 * Checks service components against test doubles. NetworkDispatcher must turn connectivity and
 * property callbacks into single NetworkEvent codes, and IcsManager must call the sharing
 * interface only when the current state differs. IpManager must reject empty values and keep the
 * gateway unless one is given, and NetworkDeviceTool's results are checked in the adapter records
 * of machine.json. Tests that touch machine.json run inside MachineBackup, so the file is
 * restored, and they read results back through MachineBackup.Adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NETCONLib;
using NETWORKLIST;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;
using ZapyaService;

namespace ZapyaService.Tests
{
    public class RuleTests
    {
        [Fact]
        public void DispatcherRaisesOneEventByPriority()
        {
            List<NetworkEvent> events = new List<NetworkEvent>();
            NetworkDispatcher dispatcher = new NetworkDispatcher((s, e) => events.Add(e.code));
            Guid id = Guid.NewGuid();
            dispatcher.NetworkConnectivityChanged(id, NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED);
            // Subnet and internet flags together must give one CONNECTEDTOINTERNET, not one event
            // per flag.
            dispatcher.NetworkConnectivityChanged(id, NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_SUBNET | NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET);
            dispatcher.NetworkConnectivityChanged(id, NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET);
            dispatcher.NetworkConnectivityChanged(id, NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_LOCALNETWORK);
            dispatcher.NetworkPropertyChanged(id, NLM_NETWORK_PROPERTY_CHANGE.NLM_NETWORK_PROPERTY_CHANGE_CONNECTION);
            // The expected list has five events for six calls, so this combined CONNECTION and
            // ICON change must raise none.
            dispatcher.NetworkPropertyChanged(id, NLM_NETWORK_PROPERTY_CHANGE.NLM_NETWORK_PROPERTY_CHANGE_CONNECTION | NLM_NETWORK_PROPERTY_CHANGE.NLM_NETWORK_PROPERTY_CHANGE_ICON);
            Assert.Equal(new[] { NetworkEvent.DISCONNECT, NetworkEvent.CONNECTEDTOINTERNET, NetworkEvent.CONNECTEDTOINTERNET,
                NetworkEvent.CONNECTED, NetworkEvent.PROPERTY_CHANGE_CONNECTION }, events.ToArray());
            Assert.Throws<ArgumentNullException>(() => new NetworkDispatcher(null));
        }

        /// <summary>
        /// A connection whose sharing calls are counted.
        /// </summary>
        class Sharing : INetConnectionProps, INetSharingConfiguration
        {
            /// <summary>
            /// Records each sharing call in order, as "enable " plus the enum name or as "disable",
            /// for the tests to compare.
            /// </summary>
            public List<string> calls = new List<string>();
            public string Guid { get { return System.Guid.Empty.ToString(); } }
            public string Name { get { return "test"; } }
            public tagNETCON_MEDIATYPE MediaType { get { return tagNETCON_MEDIATYPE.NCM_LAN; } }
            public bool SharingEnabled { get; set; }
            public tagSHARINGCONNECTIONTYPE SharingConnectionType { get; set; }

            public void EnableSharing(tagSHARINGCONNECTIONTYPE type)
            {
                calls.Add("enable " + type);
            }

            public void DisableSharing()
            {
                calls.Add("disable");
            }

            public NetworkAdapter Adapter()
            {
                // Passes this object as both the properties and the sharing configuration, so
                // IcsManager's reads and writes all land on this fake.
                return new NetworkAdapter { iProps = this, iConfig = this };
            }
        }

        [Fact]
        public void IcsManagerEnablesAndDisablesOnlyWhenNeeded()
        {
            Sharing publicShared = new Sharing { SharingEnabled = true, SharingConnectionType = tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC };
            // Already shared as public, so enabling must succeed without any call.
            Assert.True(IcsManager.Instance.EnablePublicSharing(publicShared.Adapter()));
            Assert.Empty(publicShared.calls);

            Sharing privateShared = new Sharing { SharingEnabled = true, SharingConnectionType = tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE };
            // Shared as private, so exactly one enable with the public type is expected and no
            // disable comes before it.
            Assert.True(IcsManager.Instance.EnablePublicSharing(privateShared.Adapter()));
            Assert.Equal(new[] { "enable ICSSHARINGTYPE_PUBLIC" }, privateShared.calls);

            Sharing off = new Sharing();
            // Disabling an unshared connection makes no call, while disabling a shared one makes
            // exactly one.
            Assert.True(IcsManager.Instance.DisableSharing(off.Adapter()));
            Assert.Empty(off.calls);
            Assert.True(IcsManager.Instance.DisableSharing(publicShared.Adapter()));
            Assert.Equal(new[] { "disable" }, publicShared.calls);
        }

        [Fact]
        public void IpManagerRefusesEmptyValuesAndSetsTheGatewayOnlyWhenGiven()
        {
            using (new MachineBackup())
            {
                // The GUID comes from the Ethernet record in machine.json, the same store the
                // assertions read back.
                IpManager ip = IpManager.Create((string)MachineBackup.Adapter("Ethernet")["GUID"]);
                Assert.False(ip.SetStaticIP(""));
                Assert.False(ip.SetStaticIP("192.168.1.30", ""));
                Assert.True(ip.SetStaticIP("192.168.1.30"));
                JObject adapter = MachineBackup.Adapter("Ethernet");
                Assert.Equal("192.168.1.30", (string)adapter["IPAddress"][0]);
                Assert.Equal("192.168.1.1", (string)adapter["DefaultIPGateway"][0]);
                Assert.True(ip.SetStaticIP("192.168.1.30", "255.255.255.0", "192.168.1.254"));
                Assert.Equal("192.168.1.254", (string)MachineBackup.Adapter("Ethernet")["DefaultIPGateway"][0]);
            }
        }

        [Fact]
        public void DeviceToolDisablesAndEnablesTheVirtualWifiThroughDevcon()
        {
            using (new MachineBackup())
            {
                Assert.True(NetworkDeviceTool.DisableVirtualWifi());
                // The test expects ConfigManagerErrorCode 22 on this record after disabling and 0
                // after enabling.
                Assert.Equal(22, (int)MachineBackup.Adapter("Local Area Connection* 12")["ConfigManagerErrorCode"]);
                Assert.True(NetworkDeviceTool.EnableVirtualWifi());
                Assert.Equal(0, (int)MachineBackup.Adapter("Local Area Connection* 12")["ConfigManagerErrorCode"]);
            }
        }

        [Fact]
        public void PhysicalAdapterIdsLeaveOutAnAdapterWithNoGuid()
        {
            using (new MachineBackup())
            {
                MachineFile.Change(m =>
                {
                    ((JArray)m["Win32_NetworkAdapter"]).Add(new JObject { ["NetConnectionID"] = "Ethernet 2", ["PhysicalAdapter"] = true });
                    return true;
                });
                // Assert.Equal compares the sequences element by element, so the ids must come as
                // Ethernet, then Wi-Fi.
                Assert.Equal(new[] { "Ethernet", "Wi-Fi" }.Select(n => new Guid((string)MachineBackup.Adapter(n)["GUID"])),
                    NetworkDeviceTool.GetPhysicalAdapterIds());
            }
        }
    }
}
