/*
 * A loopback HTTP server for the proxy tests. It reads one request per connection, first the
 * headers and then as many body bytes as Content-Length gives, and answers 200 with the peer's
 * address on the first line followed by the raw request.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AIStudio.Tests.Support
{
    /// <summary>
    /// A loopback HTTP target that answers every request with the caller's address on the first
    /// line and then the request exactly as it arrived.
    /// </summary>
    public sealed class EchoHttpServer : LoopbackTcpServer
    {
        protected override async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var received = new StringBuilder();
                    var buffer = new byte[8192];
                    int headerEnd, read;
                    // Reads until the blank line that ends the headers. If the client closes the
                    // connection first, it ends without a reply.
                    while ((headerEnd = received.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
                    {
                        if ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) == 0) return;
                        received.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    }
                    var headers = received.ToString(0, headerEnd);
                    var lengthAt = headers.IndexOf("\r\nContent-Length:", StringComparison.OrdinalIgnoreCase);
                    // 17 is the length of "\r\nContent-Length:", so the value starts right after
                    // it. With no such header the body length is 0.
                    var length = lengthAt < 0 ? 0 : int.Parse(headers.Substring(lengthAt + 17).Split('\r')[0].Trim());
                    // Compares bytes, not characters. With 60 header characters and Content-Length
                    // 2, reading stops at 66 bytes or when the client closes.
                    while (Encoding.UTF8.GetByteCount(received.ToString()) < headerEnd + 4 + length &&
                           (read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        received.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    }

                    var body = Encoding.UTF8.GetBytes(((IPEndPoint)client.Client.RemoteEndPoint).Address + "\n" + received);
                    // Connection: close limits each connection to one exchange.
                    var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(body, 0, body.Length);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
