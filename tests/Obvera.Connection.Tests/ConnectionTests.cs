/*
 * The client's connection chain: probe quality rules, the choice between two addresses against
 * WebSocket servers on loopback, the endpoint rule, and the routes file with the launcher's region
 * hint. LoopbackServer is a bare WebSocket server: "normal" answers every ping at once, "silent"
 * upgrades and never answers, "deny" answers the upgrade with 403, and "closed" listens nowhere.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Obvera.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The cases pin the edges. An open time of 1500 passes and 1501 fails, four replies of 180
        /// pass and four of 181 fail, and three replies fail however quick. Replies of 130, 130,
        /// 230, 230 pass while 80, 100, 100, 181 fail, so no single per-reply limit decides.
        /// </summary>
        [Theory]
        [InlineData(1500, new double[] { 180, 180, 180, 180 }, true)]
        [InlineData(1501, new double[] { 180, 180, 180, 180 }, false)]
        [InlineData(100, new double[] { 181, 181, 181, 181 }, false)]
        [InlineData(100, new double[] { 130, 130, 230, 230 }, true)]
        [InlineData(100, new double[] { 80, 100, 100, 181 }, false)]
        [InlineData(100, new double[] { 100, 100, 100 }, false)]
        public void NormalNeedsEveryReplyWithinTheBounds(double open, double[] replies, bool normal)
        {
            Assert.Equal(normal, new ProbeQuality(open, replies).Normal);
        }

        /// <summary>
        /// The cases show the ranking with its margins. A normal probe beats an abnormal one, and
        /// between abnormal probes four replies beat three. Between normal probes, a median lower
        /// by 21 wins but one lower by 19 does not. At equal medians, a spread narrower by 40 wins
        /// but one narrower by 10 does not.
        /// </summary>
        [Theory]
        [InlineData(100, new double[] { 100, 100, 100, 100 }, 2000, new double[] { 50, 50, 50, 50 }, true)]
        [InlineData(100, new double[] { 500, 500, 500, 500 }, 100, new double[] { 50, 50, 50 }, true)]
        [InlineData(100, new double[] { 79, 79, 79, 79 }, 100, new double[] { 100, 100, 100, 100 }, true)]
        [InlineData(100, new double[] { 81, 81, 81, 81 }, 100, new double[] { 100, 100, 100, 100 }, false)]
        [InlineData(100, new double[] { 100, 100, 100, 100 }, 100, new double[] { 80, 100, 100, 120 }, true)]
        [InlineData(100, new double[] { 100, 100, 100, 100 }, 100, new double[] { 95, 100, 100, 105 }, false)]
        public void BetterThanRanksNormalThenLostThenMedianThenSpread(double open, double[] replies, double preferredOpen, double[] preferredReplies, bool better)
        {
            Assert.Equal(better, new ProbeQuality(open, replies).BetterThan(new ProbeQuality(preferredOpen, preferredReplies)));
        }

        /// <summary>
        /// Slot 0 stands for no usable connection, -1 for a refusal; a null other gives no second address.
        /// </summary>
        [Theory]
        [InlineData("normal", "normal", 1)]
        [InlineData("silent", "normal", 2)]
        [InlineData("closed", "normal", 2)]
        [InlineData("silent", "closed", 0)]
        [InlineData("deny", "normal", -1)]
        [InlineData("silent", "deny", -1)]
        [InlineData("normal", null, 1, true)]
        [InlineData("normal", "normal", 1, false, false)]
        public async Task ChooseAsyncKeepsTheBetterUsableAddress(string preferred, string? other, int slot, bool parallel = false, bool probe = true)
        {
            using LoopbackServer first = new LoopbackServer(preferred), second = new LoopbackServer(other ?? "closed");
            // Slot 1 is the preferred address and slot 2 the other; when both are normal, the
            // preferred one keeps slot 1. With a null other the second server still exists,
            // closed, but its URL is not passed.
            Task<WindowsConnection> choice = WindowsConnection.ChooseAsync(first.Url, 1, other == null ? null : second.Url, parallel, probe, CancellationToken.None);
            // A 403 from either address is expected to end the choice with
            // UnauthorizedAccessException, even when the other address answers normally.
            if (slot < 0) { await Assert.ThrowsAsync<UnauthorizedAccessException>(() => choice); return; }
            using WindowsConnection winner = await choice;
            // A null result, as when one server stays silent and the other is closed, reads as
            // slot 0.
            Assert.Equal(slot, winner?.Slot ?? 0);
        }

        [Theory]
        [InlineData("wss://play.example/ws", true)]
        [InlineData("ws://127.0.0.1:8765/ws", true)]
        [InlineData("ws://localhost:8765/ws", true)]
        [InlineData("ws://play.example/ws", false)]
        [InlineData("https://play.example/ws", false)]
        [InlineData("play.example", false)]
        public void OnlyWssOrLocalWsIsAllowed(string url, bool allowed)
        {
            Assert.Equal(allowed, WorldSocket.IsAllowedEndpoint(url));
        }

        /// <summary>
        /// hintAge is how many milliseconds ago the launcher measured region; a null region sets
        /// no hint.
        /// </summary>
        [Theory]
        [InlineData(null, null, 0, "ws://127.0.0.1:8765/ws", false, false)]
        [InlineData("\n \n", "RU", 1000, "ws://127.0.0.1:8765/ws", false, false)]
        [InlineData("ws://a.test/ws\n\n ws://b.test/ws \nws://c.test/ws", "RU", 1000, "ws://a.test/ws", true, false)]
        [InlineData("ws://a.test/ws\nws://b.test/ws", "UA", 1000, "ws://b.test/ws", true, false)]
        [InlineData("ws://a.test/ws\nws://b.test/ws", "RU", 400000, "ws://b.test/ws", true, true)]
        public void LoadReadsTheRoutesFileAndTheFreshRegionHint(string? file, string? region, int hintAge, string expected, bool dual, bool parallel)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Going by the cases, no file or only blank lines leaves the fallback address and
                // a single route, and blank and space-padded lines are skipped. A fresh RU hint
                // keeps the first route and a UA hint takes the second. A hint measured 400000 ago
                // gives the second route with parallel probing.
                if (file != null) File.WriteAllText(Path.Combine(folder, WindowsRoutes.FileName), file);
                // The hint is "region|tick", where the tick is the current Environment.TickCount
                // less hintAge, taken as uint; unchecked lets a negative result wrap instead of
                // throwing.
                Environment.SetEnvironmentVariable("DALNOLIA_REGION_HINT", region == null ? null : region + "|" + unchecked((uint)(Environment.TickCount - hintAge)));
                using WindowsRoutes routes = WindowsRoutes.Load(folder, "ws://127.0.0.1:8765/ws");
                Assert.Equal((expected, dual, parallel), (routes.Default, routes.Dual, routes.Parallel));
            }
            finally
            {
                // The variable belongs to the whole process, so it is cleared for the tests that
                // follow.
                Environment.SetEnvironmentVariable("DALNOLIA_REGION_HINT", null);
                Directory.Delete(folder, true);
            }
        }

        sealed class LoopbackServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which is read back for the URL.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly Uri Url;

            public LoopbackServer(string kind)
            {
                listener.Start();
                Url = new Uri("ws://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/ws");
                // A closed server binds its port first so the URL names a real port, then stops,
                // so connections to it are refused.
                if (kind == "closed") listener.Stop();
                else _ = AcceptAsync(kind);
            }

            async Task AcceptAsync(string kind)
            {
                while (true)
                {
                    TcpClient client;
                    // Accept throws once Dispose or the closed kind has stopped the listener,
                    // which ends the loop.
                    try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                    // Each connection runs on its own task, so a silent one cannot hold up the
                    // next accept.
                    _ = Task.Run(() => ServeAsync(client, kind));
                }
            }

            static async Task ServeAsync(TcpClient client, string kind)
            {
                using (client)
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        string head = "";
                        while (!head.EndsWith("\r\n\r\n")) head += (char)(await ReadAsync(stream, 1))[0];
                        if (kind == "deny") { await WriteAsync(stream, Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n")); return; }
                        string key = Regex.Match(head, @"Sec-WebSocket-Key: *(\S+)").Groups[1].Value;
                        // The accept value is the Base64 SHA-1 of the client's key joined with the
                        // fixed GUID from the WebSocket standard; without it the client refuses
                        // the upgrade.
                        using (SHA1 sha = SHA1.Create())
                            await WriteAsync(stream, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " +
                                Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))) + "\r\n\r\n"));
                        while (true)
                        {
                            // The client's frames are masked, and its pings are shorter than 126 bytes.
                            byte[] frame = await ReadAsync(stream, 2), mask = await ReadAsync(stream, 4), body = await ReadAsync(stream, frame[1] & 127);
                            for (int i = 0; i < body.Length; i++) body[i] ^= mask[i % 4];
                            Match ping = Regex.Match(Encoding.UTF8.GetString(body), "\"pingId\":(\\d+)");
                            // A silent server keeps reading so the connection stays open, but it
                            // never sends a pong.
                            if (kind != "normal" || !ping.Success) continue;
                            byte[] pong = Encoding.UTF8.GetBytes("{\"type\":\"pong\",\"pingId\":" + ping.Groups[1].Value + "}");
                            byte[] reply = new byte[pong.Length + 2];
                            // 0x81 marks a final text frame; server frames go unmasked, and the
                            // pong's length fits the single length byte.
                            reply[0] = 0x81; reply[1] = (byte)pong.Length; pong.CopyTo(reply, 2);
                            await WriteAsync(stream, reply);
                        }
                    }
                    catch (Exception) { }
                }
            }

            static async Task<byte[]> ReadAsync(Stream stream, int count)
            {
                byte[] data = new byte[count];
                for (int read = 0; read < count; )
                {
                    int n = await stream.ReadAsync(data, read, count - read);
                    // A closed stream throws, and the catch in ServeAsync turns that into closing
                    // the connection.
                    if (n == 0) throw new EndOfStreamException();
                    read += n;
                }
                return data;
            }

            static Task WriteAsync(Stream stream, byte[] data) => stream.WriteAsync(data, 0, data.Length);

            public void Dispose() => listener.Stop();
        }
    }
}
