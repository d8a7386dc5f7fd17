/*
 * Checks OscController against real loopback UDP sockets. The first test sends a message to a peer
 * socket and compares the exact OSC bytes, then sends a reply back to the controller's input port.
 * The second test sends a hand-built bundle and expects each message inside it to reach the
 * handler separately. Handlers are registered through Connect and complete a TaskCompletionSource,
 * so the test can await with a timeout.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OSC;
using Rug.Osc.Core;
using Xunit;

namespace Tests
{
    public class OscTests
    {
        /// <summary>
        /// Binds port 0 so the OS picks a free port; the socket closes on return, leaving that port
        /// for Connect to bind.
        /// </summary>
        static int FreeUdpPort()
        {
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        [Fact]
        public async Task SendsOscToTargetAndHandsReceivedMessageToHandler()
        {
            using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int inPort = FreeUdpPort();
            using var osc = new OscController();
            var got = new TaskCompletionSource<(int, OscMessage)>();
            // The handler's port argument is expected to be the controller's local input port.
            osc.Connect("c1", "127.0.0.1", inPort, ((IPEndPoint)peer.Client.LocalEndPoint).Port, null, (id, ip, port, m) => got.TrySetResult((port, m)));

            await osc.SendAsync("c1", "/mixer/fader", 3, 0.5f, "on", true);
            var sent = await peer.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            // OSC pads strings with NULs to a multiple of 4 bytes: "/mixer/fader" is 12 bytes plus
            // 4 NULs, and ",ifsT" is 5 plus 3. The int 3 is big-endian, 0.5f is 3F 00 00 00, "on"
            // gets 2 NULs, and T (true) has no payload bytes.
            byte[] expected = [.. Encoding.ASCII.GetBytes("/mixer/fader\0\0\0\0,ifsT\0\0\0"), 0, 0, 0, 3, 0x3F, 0, 0, 0, .. Encoding.ASCII.GetBytes("on\0\0")];
            Assert.Equal(expected, sent.Buffer);

            byte[] reply = new OscMessage("/reply", 7, "x").ToByteArray();
            await peer.SendAsync(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, inPort));
            var (p, m) = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal((inPort, "/reply", 2, 7, "x"), (p, m.Address, m.Count, m[0], m[1]));
        }

        [Fact]
        public async Task BundleReachesHandlerAsSingleMessages()
        {
            int inPort = FreeUdpPort();
            using var osc = new OscController();
            var addresses = new List<string>();
            var done = new TaskCompletionSource();
            // The lock guards the list because the handler runs off the test thread.
            osc.Connect("c2", "*", inPort, 9, null, (id, ip, port, m) => { lock (addresses) { addresses.Add(m.Address); if (addresses.Count == 2) done.TrySetResult(); } });

            var bundle = new MemoryStream();
            bundle.Write(Encoding.ASCII.GetBytes("#bundle\0"));
            // The 8-byte time tag, left all zero here.
            bundle.Write(new byte[8]);
            foreach (var msg in new[] { new OscMessage("/a", 1), new OscMessage("/b") })
            {
                // Each element is preceded by its length as a big-endian int32.
                byte[] b = msg.ToByteArray(), size = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(size, b.Length);
                bundle.Write(size);
                bundle.Write(b);
            }
            using var peer = new UdpClient();
            await peer.SendAsync(bundle.ToArray(), (int)bundle.Length, new IPEndPoint(IPAddress.Loopback, inPort));
            await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(["/a", "/b"], addresses);

            // A "*" registration names no destination host.
            await Assert.ThrowsAsync<InvalidOperationException>(() => osc.SendAsync("c2", "/x"));
        }
    }
}
