/*
 * Starts the command server and checks what starting and stopping change. The working directory
 * must become the assembly's folder and exactly one inbound UDP firewall rule for ports 67 and 68
 * must appear. Stop must remove that rule and close the command port.
 */
using System.IO;
using System.Linq;
using NetFwTypeLib;
using Xunit;
using ZapyaService;

namespace ZapyaService.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void StartOpensTheDhcpPortsAndStopClosesThem()
        {
            CmdServer server = new CmdServer();
            server.Start();
            Client.WaitFor(Client.Listening);
            Assert.Equal(Path.GetDirectoryName(typeof(CmdServer).Assembly.Location), Directory.GetCurrentDirectory());
            INetFwRule rule = new NetFwPolicy2().Rules.Single();
            Assert.Equal("67,68", rule.LocalPorts);
            Assert.Equal((int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, rule.Protocol);
            Assert.Equal(NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN, rule.Direction);
            server.Stop();
            Assert.Empty(new NetFwPolicy2().Rules);
            Assert.False(Client.Listening());
        }
    }
}
