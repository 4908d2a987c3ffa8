/*
 * Opens a client WebSocket by hand: a TCP connection, TLS for wss:// checked by the caller's
 * validator (or the system's rules without one), the HTTP/1.1 upgrade request, and the server's
 * answer. 101 with the matching Sec-WebSocket-Accept gives the socket; 401 and 403 mean the server
 * refused this client and throw UnauthorizedAccessException; any other answer throws
 * WebSocketException. ClientWebSocket is not used because on net48 it takes no per-connection
 * certificate callback, and on Mono it reports a refused upgrade like any other failure.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Obvera;

static class WindowsHandshake
{
    /// <summary>
    /// BufferSize is used for both directions; the answer's header may take up to HeaderLimit
    /// bytes.
    /// </summary>
    const int BufferSize = 16 * 1024, HeaderLimit = 8 * 1024;
    const string AcceptSuffix = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public static async Task<WebSocket> OpenAsync(Uri address, CancellationToken token, RemoteCertificateValidationCallback validator)
    {
        bool secure = address.Scheme == "wss";
        TcpClient tcp = new TcpClient();
        // Cancelling closes the TCP connection, which ends whichever step is waiting.
        using (token.Register(tcp.Close))
        {
            try
            {
                await tcp.ConnectAsync(address.DnsSafeHost, address.Port);
                Stream stream = tcp.GetStream();
                if (secure)
                {
                    SslStream tls = new SslStream(stream, false, validator);
                    await tls.AuthenticateAsClientAsync(address.DnsSafeHost);
                    stream = tls;
                }
                string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                byte[] request = Encoding.ASCII.GetBytes("GET " + address.PathAndQuery + " HTTP/1.1\r\nHost: " + address.Authority +
                    "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
                await stream.WriteAsync(request, 0, request.Length, token);
                string[] lines = (await ReadHeaderAsync(stream, token)).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The status line reads "HTTP/1.1 101 Switching Protocols".
                string[] status = lines[0].Split(' ');
                string code = status.Length > 1 ? status[1] : "";
                if (code == "401" || code == "403") throw new UnauthorizedAccessException("The server refused the connection (" + code + ").");
                if (code != "101") throw new WebSocketException("The server answered " + lines[0]);
                string expected;
                using (SHA1 sha = SHA1.Create()) expected = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptSuffix)));
                bool accepted = false;
                foreach (string line in lines)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Accept", StringComparison.OrdinalIgnoreCase))
                        accepted = line.Substring(colon + 1).Trim() == expected;
                }
                if (!accepted) throw new WebSocketException("The server's upgrade answer does not match the request.");
                return WebSocket.CreateClientWebSocket(stream, null, BufferSize, BufferSize, TimeSpan.FromSeconds(30), false, WebSocket.CreateClientBuffer(BufferSize, BufferSize));
            }
            catch (Exception)
            {
                tcp.Close();
                throw;
            }
        }
    }

    /// <summary>
    /// Reads one byte at a time up to the blank line, so no byte of the first frame is taken from
    /// the stream.
    /// </summary>
    static async Task<string> ReadHeaderAsync(Stream stream, CancellationToken token)
    {
        StringBuilder header = new StringBuilder();
        byte[] one = new byte[1];
        while (header.Length < 4 || header[header.Length - 4] != '\r' || header[header.Length - 3] != '\n' || header[header.Length - 2] != '\r' || header[header.Length - 1] != '\n')
        {
            if (header.Length >= HeaderLimit) throw new WebSocketException("The server's upgrade answer is too long.");
            if (await stream.ReadAsync(one, 0, 1, token) == 0) throw new WebSocketException("The server closed the connection during the upgrade.");
            header.Append((char)one[0]);
        }
        return header.ToString(0, header.Length - 4);
    }
}
