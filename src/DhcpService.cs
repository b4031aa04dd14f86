/*
 * Answers DHCP DISCOVER and REQUEST packets from hotspot clients on a background thread. Start
 * binds a UDP socket at CmdServer.HOTSPOT_IP and hands it to Run, which loops: receive a packet,
 * build a reply with Answer, send it. Answer gets each client's address from Lease, which guards
 * the leases dictionary with the same dhcpLock that Start holds. ChangeConfig swaps the DhcpConfig
 * whose DNS servers later replies carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using loggers;

namespace ZapyaService
{
    /// <summary>
    /// The service's own DHCP server for hotspot clients, on UDP 67 at CmdServer.HOTSPOT_IP. Each
    /// client MAC keeps one address of the server's /24; the server is also the clients' router.
    /// </summary>
    static class DhcpService
    {
        private const int SERVER_PORT = 67;
        private const int CLIENT_PORT = 68;
        private const byte DHCPDISCOVER = 1;
        private const byte DHCPOFFER = 2;
        private const byte DHCPREQUEST = 3;
        private const byte DHCPACK = 5;
        /// <summary>
        /// Sent in option 51; 86400 seconds is one day. Entries are only ever added to leases, so
        /// this value only tells the client when to renew.
        /// </summary>
        private const uint LEASE_SECONDS = 86400;
        private static readonly byte[] MAGIC_COOKIE = { 99, 130, 83, 99 };

        private static Thread thread = null;
        private static DhcpConfig config = new DhcpConfig();
        /// <summary>
        /// Maps each client's hardware address, as BitConverter's dash-separated hex text, to the
        /// address it was given; a client keeps that address for the life of the process.
        /// </summary>
        private static Dictionary<string, IPAddress> leases = new Dictionary<string, IPAddress>();
        private static object dhcpLock = new object();

        /// <summary>
        /// Holding dhcpLock keeps two callers from binding two sockets, and a call while the thread
        /// is alive returns true without doing anything. If binding throws, for example because the
        /// port is taken or no local adapter holds the address, the error is logged and Start
        /// returns false.
        /// </summary>
        public static bool Start()
        {
            lock (dhcpLock)
            {
                if (IsRunning())
                {
                    return true;
                }
                try
                {
                    IPAddress serverIp = IPAddress.Parse(CmdServer.HOTSPOT_IP);
                    UdpClient udp = new UdpClient(new IPEndPoint(serverIp, SERVER_PORT));
                    udp.EnableBroadcast = true;
                    thread = new Thread(() => Run(udp, serverIp));
                    thread.IsBackground = true;
                    thread.Start();
                    loger.Instance.Info("DhcpService started at " + serverIp);
                    return true;
                }
                catch (Exception er)
                {
                    loger.Instance.Error("DhcpService.Start error: " + er.Message);
                    return false;
                }
            }
        }

        public static bool IsRunning()
        {
            return thread != null && thread.IsAlive;
        }

        public static void ChangeConfig(DhcpConfig newConfig)
        {
            // Answer reads config while building each reply, so the new DNS list applies from the
            // next reply on.
            config = newConfig;
        }

        private static void Run(UdpClient udp, IPAddress serverIp)
        {
            while (true)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try
                {
                    request = udp.Receive(ref remote);
                }
                catch (Exception er)
                {
                    loger.Instance.Error("DhcpService stopped: " + er.Message);
                    // A receive failure ends the thread, after which IsRunning is false and Start
                    // can bind again. Errors while answering are only logged and the loop goes on.
                    return;
                }
                try
                {
                    byte[] reply = Answer(request, serverIp);
                    if (reply == null)
                    {
                        continue;
                    }
                    // A client without an address yet sends from 0.0.0.0 and gets a broadcast.
                    IPEndPoint to = remote.Address.Equals(IPAddress.Any) ? new IPEndPoint(IPAddress.Broadcast, CLIENT_PORT) : remote;
                    udp.Send(reply, reply.Length, to);
                }
                catch (Exception er)
                {
                    loger.Instance.Error("DhcpService error: " + er.Message);
                }
            }
        }

        /// <summary>
        /// DISCOVER gets an OFFER and REQUEST an ACK; anything else, or a full pool, no answer.
        /// </summary>
        private static byte[] Answer(byte[] request, IPAddress serverIp)
        {
            // Drops packets shorter than the 236-byte fixed header plus the 4-byte cookie, packets
            // whose op byte is not 1 (BOOTREQUEST), and packets without the cookie at offset 236.
            if (request.Length < 240 || request[0] != 1 || !request.Skip(236).Take(4).SequenceEqual(MAGIC_COOKIE))
            {
                return null;
            }
            byte type = 0;
            // Option 0 is a one-byte pad and 255 ends the list; every other option is code,
            // length, data, so i jumps 2 + length. Example: 53,1,3 at 240 sets type to 3 (REQUEST)
            // and moves i to 243. Without option 53, type stays 0 and no reply is sent.
            int i = 240;
            while (i + 1 < request.Length && request[i] != 255)
            {
                if (request[i] == 0)
                {
                    i++;
                    continue;
                }
                if (request[i] == 53 && i + 2 < request.Length)
                {
                    type = request[i + 2];
                }
                i += 2 + request[i + 1];
            }
            if (type != DHCPDISCOVER && type != DHCPREQUEST)
            {
                return null;
            }
            // The key is the first hlen bytes (byte 2, capped at 16) of chaddr at offset 28. For
            // an Ethernet client hlen is 6, which gives text such as 00-1A-2B-3C-4D-5E.
            IPAddress address = Lease(BitConverter.ToString(request, 28, Math.Min((int)request[2], 16)), serverIp);
            if (address == null)
            {
                loger.Instance.Warn("DhcpService: no free address");
                return null;
            }
            // The header up to chaddr is the request's, with yiaddr and siaddr filled in.
            List<byte> reply = request.Take(44).ToList();
            // Op 2 marks a BOOTREPLY. The xid, flags, ciaddr, giaddr and chaddr stay as the client
            // sent them, so the client can match the reply to its request.
            reply[0] = 2;
            byte[] yiaddr = address.GetAddressBytes();
            byte[] siaddr = serverIp.GetAddressBytes();
            for (int k = 0; k < 4; k++)
            {
                reply[16 + k] = yiaddr[k];
                reply[20 + k] = siaddr[k];
            }
            // 192 zero bytes fill sname (64) and file (128), so the cookie lands at 236 and the
            // options start at 240.
            reply.AddRange(new byte[192]);
            reply.AddRange(MAGIC_COOKIE);
            // DISCOVER gets OFFER (2) and REQUEST gets ACK (5). Option 54 names this server, 1
            // gives a /24 mask and 3 makes the server the router.
            AddOption(reply, 53, new byte[] { type == DHCPDISCOVER ? DHCPOFFER : DHCPACK });
            AddOption(reply, 54, serverIp.GetAddressBytes());
            // BitConverter gives host byte order; on a little-endian host Reverse turns 86400 into
            // 00-01-51-80, the network order DHCP expects.
            AddOption(reply, 51, BitConverter.GetBytes(LEASE_SECONDS).Reverse().ToArray());
            AddOption(reply, 1, new byte[] { 255, 255, 255, 0 });
            AddOption(reply, 3, serverIp.GetAddressBytes());
            // Only IPv4 servers go into option 6, four bytes each, back to back; with none, the
            // option is left out.
            byte[] dns = config.dnsServer.Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                .SelectMany(d => d.GetAddressBytes()).ToArray();
            if (dns.Length > 0)
            {
                AddOption(reply, 6, dns);
            }
            reply.Add(255);
            return reply.ToArray();
        }

        private static void AddOption(List<byte> packet, byte code, byte[] data)
        {
            packet.Add(code);
            packet.Add((byte)data.Length);
            packet.AddRange(data);
        }

        /// <summary>
        /// The client's address, or the lowest free one of the server's /24 for a new client.
        /// </summary>
        private static IPAddress Lease(string mac, IPAddress serverIp)
        {
            lock (dhcpLock)
            {
                IPAddress address;
                if (leases.TryGetValue(mac, out address))
                {
                    return address;
                }
                byte[] bytes = serverIp.GetAddressBytes();
                for (int host = 1; host < 255; host++)
                {
                    bytes[3] = (byte)host;
                    address = new IPAddress(bytes);
                    if (!address.Equals(serverIp) && !leases.ContainsValue(address))
                    {
                        leases[mac] = address;
                        return address;
                    }
                }
                return null;
            }
        }
    }
}
