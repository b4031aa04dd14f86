/*
 * Runs one DHCP exchange against the in-process DhcpService over loopback. A discover must bring
 * an offer from 127.0.0.x that carries mask, router and DNS options, and a request from the same
 * hardware address must bring an ack for the same address. Request builds the client packets and
 * Options parses the server's replies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using ZapyaService;

namespace ZapyaService.Tests
{
    public class DhcpServiceTests
    {
        /// <summary>
        /// Builds a BOOTP request with op 1, hardware type 1 and address length 6, the MAC at
        /// offset 28 and the DHCP magic cookie at 236. Bytes 240–243 stay zero, so the message-type
        /// option (53, length 1, type) starts at 244 and is followed by the end code 255, for the
        /// 248 bytes passed to Send.
        /// </summary>
        static byte[] Request(byte type, byte[] mac)
        {
            byte[] packet = new byte[244];
            packet[0] = 1;
            packet[1] = 1;
            packet[2] = 6;
            mac.CopyTo(packet, 28);
            new byte[] { 99, 130, 83, 99 }.CopyTo(packet, 236);
            return packet.Concat(new byte[] { 53, 1, type, 255 }).ToArray();
        }

        static Dictionary<byte, byte[]> Options(byte[] reply)
        {
            Dictionary<byte, byte[]> options = new Dictionary<byte, byte[]>();
            // Walks code, length and value from offset 240 until the end code 255; a repeated code
            // keeps its last value.
            for (int i = 240; reply[i] != 255; i += 2 + reply[i + 1])
            {
                options[reply[i]] = reply.Skip(i + 2).Take(reply[i + 1]).ToArray();
            }
            return options;
        }

        [Fact]
        public void DiscoverGetsAnOfferAndRequestAnAck()
        {
            CmdServer.HOTSPOT_IP = "127.0.0.1";
            Assert.True(DhcpService.Start());
            DhcpConfig config = new DhcpConfig();
            config.dnsServer.Add(IPAddress.Parse("192.0.2.53"));
            DhcpService.ChangeConfig(config);
            byte[] mac = { 0x02, 0, 0, 0, 0, 0x01 };
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                client.Send(Request(1, mac), 248, new IPEndPoint(IPAddress.Loopback, 67));
                byte[] offer = client.Receive(ref from);
                Assert.Equal(2, offer[0]);
                // The offered address is read from the reply at offset 16.
                IPAddress offered = new IPAddress(offer.Skip(16).Take(4).ToArray());
                Assert.Equal("127.0.0", string.Join(".", offered.GetAddressBytes().Take(3)));
                Assert.NotEqual(IPAddress.Loopback, offered);
                Dictionary<byte, byte[]> options = Options(offer);
                Assert.Equal(new byte[] { 2 }, options[53]);
                Assert.Equal(new byte[] { 255, 255, 255, 0 }, options[1]);
                Assert.Equal(IPAddress.Loopback.GetAddressBytes(), options[3]);
                Assert.Equal(new byte[] { 192, 0, 2, 53 }, options[6]);

                client.Send(Request(3, mac), 248, new IPEndPoint(IPAddress.Loopback, 67));
                byte[] ack = client.Receive(ref from);
                Assert.Equal(new byte[] { 5 }, Options(ack)[53]);
                Assert.Equal(offered, new IPAddress(ack.Skip(16).Take(4).ToArray()));
            }
        }
    }
}
