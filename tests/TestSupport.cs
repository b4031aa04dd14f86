/*
 * Provides shared test plumbing. Client exchanges one fixed-size packet with the command port
 * using CmdServer's own encoding, and ServerFixture starts one CmdServer for the "server"
 * collection. MachineBackup snapshots machine.json and writes it back on dispose, while Listening
 * and WaitFor let tests poll until the server accepts connections.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;
using ZapyaService;

// Tests share singletons, the command port and machine.json: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZapyaService.Tests
{
    /// <summary>
    /// A client of the command port, speaking the service's packet format.
    /// </summary>
    class Client : IDisposable
    {
        /// <summary>
        /// Connects in the field initializer, so constructing a Client throws SocketException when
        /// nothing listens, which Listening relies on.
        /// </summary>
        private readonly TcpClient tcp = new TcpClient("127.0.0.1", CmdServer.SERVICE_PORT);

        public static JObject Send(object request)
        {
            using (Client c = new Client())
            {
                return c.Exchange(Packet(JObject.FromObject(request)));
            }
        }

        public static byte[] Packet(JObject request)
        {
            byte[] buf;
            CmdServer.JObjectToBytes(request, out buf);
            return buf;
        }

        public void Write(byte[] packet)
        {
            tcp.GetStream().Write(packet, 0, packet.Length);
        }

        public JObject Exchange(byte[] packet)
        {
            NetworkStream stream = tcp.GetStream();
            // Each read waits at most 60 seconds before failing.
            stream.ReadTimeout = 60000;
            Write(packet);
            byte[] reply = new byte[CmdServer.PKT_LEN];
            // A closed connection ends the read with the reply unfilled.
            for (int got = 0, n = 1; got < reply.Length && n > 0; got += n)
            {
                n = stream.Read(reply, got, reply.Length - got);
            }
            JObject obj;
            Assert.True(CmdServer.BytesToJObject(reply, out obj));
            return obj;
        }

        public void Dispose()
        {
            tcp.Close();
        }

        public static bool Listening()
        {
            try
            {
                new Client().Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart (about ten seconds), then asserts the condition
            // once more so that a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }

    /// <summary>
    /// The command server started as the service starts it, for the tests of one collection.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private readonly CmdServer server = new CmdServer();

        /// <summary>
        /// Waits until the port accepts connections, so the collection's first test does not race
        /// the listener.
        /// </summary>
        public ServerFixture()
        {
            server.Start();
            Client.WaitFor(Client.Listening);
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("server")] share one ServerFixture, started once and
    /// disposed after their last test.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Puts machine.json back as it was when disposed.
    /// </summary>
    class MachineBackup : IDisposable
    {
        /// <summary>
        /// Reads the whole file when the backup is made, so Dispose puts back that text however the
        /// tests rewrote it.
        /// </summary>
        private readonly string saved = File.ReadAllText(MachineFile.FilePath);

        public static JObject Adapter(string name)
        {
            return Find(MachineFile.Load(), name);
        }

        /// <summary>
        /// Returns the first adapter whose NetConnectionID equals the name, or null if none does.
        /// </summary>
        public static JObject Find(JObject machine, string name)
        {
            foreach (JObject a in machine["Win32_NetworkAdapter"])
            {
                if ((string)a["NetConnectionID"] == name)
                {
                    return a;
                }
            }
            return null;
        }

        public void Dispose()
        {
            File.WriteAllText(MachineFile.FilePath, saved);
        }
    }
}
