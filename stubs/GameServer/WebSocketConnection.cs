/*
 * Stand-in for the game server (not in the project): the WebSocket side of one client connection,
 * written by hand after RFC 6455 because HttpListener's WebSocket upgrade does not work under
 * Mono. Accept reads the HTTP upgrade request and answers 101 with the Sec-WebSocket-Accept hash.
 * Receive unmasks the client's frames, joins fragments into one text message, answers ping
 * frames with pong and a close frame with close. Send writes one unmasked text frame at a time.
 * Every frame, both ways, goes to Logged (direction, control frame name or null, text or null).
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GameServer
{
    sealed class WebSocketConnection : IDisposable
    {
        readonly TcpClient client;
        readonly Stream stream;
        readonly object sendGate = new object();
        public Action<string, string, string> Logged;

        WebSocketConnection(TcpClient client) { this.client = client; stream = client.GetStream(); }

        /// <summary>Returns null, after answering 400, when the request is not a WebSocket upgrade.</summary>
        public static WebSocketConnection Accept(TcpClient client)
        {
            var connection = new WebSocketConnection(client);
            var head = new MemoryStream();
            while (head.Length < 16384)
            {
                int b = connection.stream.ReadByte();
                if (b < 0) return null;
                head.WriteByte((byte)b);
                byte[] h = head.GetBuffer(); long n = head.Length;
                if (n >= 4 && h[n - 4] == '\r' && h[n - 3] == '\n' && h[n - 2] == '\r' && h[n - 1] == '\n') break;
            }
            string key = null; bool upgrade = false;
            foreach (string line in Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
                if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase)) upgrade = value.Equals("websocket", StringComparison.OrdinalIgnoreCase);
            }
            if (!upgrade || key == null)
            {
                connection.WriteRaw(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                connection.Dispose();
                return null;
            }
            string accept;
            using (var sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            connection.WriteRaw(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            return connection;
        }

        /// <summary>The next text message, or null once the client closes or the connection drops.</summary>
        public string Receive()
        {
            var message = new MemoryStream();
            while (true)
            {
                byte[] head = ReadExactly(2);
                if (head == null) return null;
                bool fin = (head[0] & 0x80) != 0, masked = (head[1] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                byte[] extended = length == 126 ? ReadExactly(2) : length == 127 ? ReadExactly(8) : new byte[0];
                if (extended == null) return null;
                if (extended.Length > 0) { length = 0; foreach (byte b in extended) length = length << 8 | b; }
                byte[] mask = masked ? ReadExactly(4) : null;
                byte[] payload = length > int.MaxValue ? null : ReadExactly((int)length);
                if (payload == null || masked && mask == null) return null;
                if (masked) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                if (opcode == 8)
                {
                    Logged?.Invoke("in", "close", null);
                    SendFrame(8, payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0], "close");
                    return null;
                }
                if (opcode == 9) { Logged?.Invoke("in", "ping", null); SendFrame(10, payload, "pong"); continue; }
                if (opcode == 10) { Logged?.Invoke("in", "pong", null); continue; }
                message.Write(payload, 0, payload.Length);
                if (!fin) continue;
                string text = Encoding.UTF8.GetString(message.ToArray());
                Logged?.Invoke("in", null, text);
                return text;
            }
        }

        public void Send(string text) => SendFrame(1, Encoding.UTF8.GetBytes(text), null, text);

        void SendFrame(int opcode, byte[] payload, string control, string text = null)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= ushort.MaxValue) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(127); for (int shift = 56; shift >= 0; shift -= 8) frame.WriteByte((byte)((long)payload.Length >> shift)); }
            frame.Write(payload, 0, payload.Length);
            lock (sendGate)
            {
                WriteRaw(frame.ToArray());
                Logged?.Invoke("out", control, text);
            }
        }

        void WriteRaw(byte[] bytes) { stream.Write(bytes, 0, bytes.Length); stream.Flush(); }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        public void Dispose() { try { client.Close(); } catch (Exception) { } }
    }
}
