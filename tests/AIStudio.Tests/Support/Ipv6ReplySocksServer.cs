using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AIStudio.Tests.Support
{
    /// <summary>
    /// A loopback SOCKS5 server without authentication that answers CONNECT as a server whose
    /// outgoing side is IPv6 does: the reply carries a 16-byte bound address, and it is sent in
    /// two parts. It then carries bytes both ways.
    /// </summary>
    public sealed class Ipv6ReplySocksServer : LoopbackTcpServer
    {
        protected override async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var target = new TcpClient())
            {
                try
                {
                    var stream = client.GetStream();
                    var buffer = new byte[262];
                    await ReadAsync(stream, buffer, 3);
                    await stream.WriteAsync(new byte[] { 5, 0 }, 0, 2);
                    // CONNECT with a domain name: version, command, reserved, type 3, length.
                    await ReadAsync(stream, buffer, 5);
                    var length = buffer[4];
                    await ReadAsync(stream, buffer, length + 2);
                    var port = buffer[length] << 8 | buffer[length + 1];
                    await target.ConnectAsync(Encoding.ASCII.GetString(buffer, 0, length), port);

                    var reply = new byte[22];
                    reply[0] = 5;
                    reply[3] = 4;
                    IPAddress.IPv6Loopback.GetAddressBytes().CopyTo(reply, 4);
                    await stream.WriteAsync(reply, 0, 3);
                    await Task.Delay(50);
                    await stream.WriteAsync(reply, 3, reply.Length - 3);

                    var targetStream = target.GetStream();
                    await Task.WhenAny(stream.CopyToAsync(targetStream), targetStream.CopyToAsync(stream));
                }
                catch (Exception)
                {
                }
            }
        }

        private static async Task ReadAsync(NetworkStream stream, byte[] buffer, int count)
        {
            for (int offset = 0, read; offset < count; offset += read)
            {
                if ((read = await stream.ReadAsync(buffer, offset, count - offset)) == 0)
                    throw new InvalidOperationException("closed");
            }
        }
    }
}
