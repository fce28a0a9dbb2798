/*
 * Accepts HTTP proxy requests on a loopback port and carries each client over its own SOCKS
 * connection to the host it asks for. Start binds the listener and begins the accept loop, and
 * each accepted client is handled by a task that is not awaited. That task parses the request
 * line, opens a SOCKS connection and runs the SOCKS5, SOCKS4 or SOCKS4a exchange for the target
 * host and port. It then relays bytes both ways until each side closes. Stop cancels the token
 * shared by all of these, stops the listener and waits for the accept loop. An error in one client
 * is written to the console and ends only that client's connection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxteTor.SocksProxy
{
    internal class HttpToSocksProxy
    {
        /// <summary>
        /// The port the listener binds. Port exposes it so the caller can build the proxy address.
        /// </summary>
        private readonly int _httpPort;
        private readonly string _socksHost;
        private readonly int _socksPort;
        private readonly SocksWebProxy.SocksVersion _socksVersion;
        private readonly string _username;
        private readonly string _password;
        /// <summary>
        /// Bound to IPAddress.Loopback, so it accepts connections only from the same machine.
        /// </summary>
        private readonly TcpListener _listener;
        /// <summary>
        /// One token shared by the accept loop and every client handler, so the single Cancel in
        /// Stop reaches all of them.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        /// <summary>
        /// Set by Start. While it is null, Stop skips the wait.
        /// </summary>
        private Task _listenTask;

        public int Port => _httpPort;

        public HttpToSocksProxy(int httpPort, string socksHost, int socksPort,
            SocksWebProxy.SocksVersion version, string username, string password)
        {
            _httpPort = httpPort;
            _socksHost = socksHost;
            _socksPort = socksPort;
            _socksVersion = version;
            _username = username;
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, httpPort);
            _cts = new CancellationTokenSource();
        }

        public void Start()
        {
            // The listener must be started before the accept loop calls AcceptTcpClientAsync.
            _listener.Start();
            _listenTask = ListenAsync(_cts.Token);
        }

        public void Stop()
        {
            // Cancelling before stopping the listener matters. The pending accept then fails with
            // the token already cancelled, so the filtered catch ends the loop instead of logging
            // the error and accepting again.
            _cts.Cancel();
            _listener.Stop();
            // Blocks until the accept loop returns. Client handler tasks are not awaited here.
            _listenTask?.Wait();
        }

        private async Task ListenAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // This call takes no token, so cancelling alone does not wake it; stopping the
                    // listener in Stop does.
                    var client = await _listener.AcceptTcpClientAsync();
                    // Not awaited, so the loop can accept the next client at once.
                    // HandleClientAsync catches its own errors while the token is not cancelled.
                    _ = HandleClientAsync(client, cancellationToken);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // After cancellation, an exception here is the expected end of the loop.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other accept error is logged and the loop keeps accepting.
                    Console.WriteLine($"接受客户端连接错误: {ex.Message}");
                }
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
        {
            // Disposing the client closes its socket once the tunnel ends or fails.
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var buffer = new byte[8192];
                    // The request line is parsed from this first read of at most 8192 bytes. For
                    // plain HTTP, this same buffer is what gets rewritten and sent on, and later
                    // bytes go through the relay.
                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

                    // 解析 HTTP 请求
                    var request = Encoding.ASCII.GetString(buffer, 0, bytesRead);
                    var firstLine = request.Split('\n')[0].Split(' ');
                    var method = firstLine[0];
                    var url = firstLine[1];
                    Uri uri;
                    if (url.StartsWith("http://"))
                    {
                        uri = new Uri(url);
                    }
                    else
                    {
                        uri = new Uri("http://" + url);
                    }

                    // 连接到 SOCKS 服务器
                    using (var socksClient = new TcpClient())
                    {
                        // A separate SOCKS connection is opened for every client, and the target
                        // host and port are fixed at this point.
                        await socksClient.ConnectAsync(_socksHost, _socksPort);
                        var socksStream = socksClient.GetStream();

                        // SOCKS建连
                        switch (_socksVersion)
                        {
                            // SOCKS5 needs method negotiation, with any authentication, before the
                            // CONNECT request. SOCKS4 and 4a send a single request, and the flag
                            // tells Socks4ConnectAsync whether the SOCKS server may resolve the
                            // name.
                            case SocksWebProxy.SocksVersion.Socks5:
                                await Socks5HandshakeAsync(socksStream, cancellationToken);
                                await Socks5ConnectAsync(socksStream, uri.Host, uri.Port, cancellationToken);
                                break;
                            case SocksWebProxy.SocksVersion.Socks4:
                                await Socks4ConnectAsync(socksStream, uri.Host, uri.Port, false, cancellationToken);
                                break;
                            case SocksWebProxy.SocksVersion.Socks4a:
                                await Socks4ConnectAsync(socksStream, uri.Host, uri.Port, true, cancellationToken);
                                break;
                        }

                        // 发送HTTP请求
                        if (method == "CONNECT")
                        {
                            // HTTPS CONNECT 请求
                            var response = "HTTP/1.1 200 Connection established\r\n\r\n";
                            // Reaching this point means the SOCKS connect succeeded, so the client
                            // learns the tunnel is up only then. After the blank line ends this
                            // reply, bytes pass through unchanged. The bytes of the CONNECT
                            // request itself are not sent to the target.
                            var responseBytes = Encoding.ASCII.GetBytes(response);
                            await stream.WriteAsync(responseBytes, 0, responseBytes.Length, cancellationToken);
                        }
                        else
                        {
                            // HTTP 请求: the tunnel leads to this request's host alone, so the
                            // request asks the server to close the connection after its response,
                            // and the client sends a later request, for any host, on a new one.
                            var lineEnd = Array.IndexOf(buffer, (byte)'\n', 0, bytesRead) + 1;
                            var close = Encoding.ASCII.GetBytes("Connection: close\r\n");
                            await socksStream.WriteAsync(buffer, 0, lineEnd, cancellationToken);
                            await socksStream.WriteAsync(close, 0, close.Length, cancellationToken);
                            await socksStream.WriteAsync(buffer, lineEnd, bytesRead - lineEnd, cancellationToken);
                        }

                        // 双向数据转发
                        await Task.WhenAll(
                            ForwardDataAsync(stream, socksStream, cancellationToken),
                            ForwardDataAsync(socksStream, stream, cancellationToken)
                        );
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // The using still closes the client. Errors raised after cancellation are not
                    // logged here.
                    Console.WriteLine($"处理客户端请求错误: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The greeting offers either method 0x00 alone or both 0x00 and 0x02, and the server's
        /// two-byte reply names the method it chose.
        /// </summary>
        private async Task Socks5HandshakeAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            // 发送握手请求
            byte[] auth;
            if (string.IsNullOrEmpty(_username))
            {
                auth = new byte[] { 0x05, 0x01, 0x00 }; // 无需认证
            }
            else
            {
                auth = new byte[] { 0x05, 0x02, 0x00, 0x02 }; // 用户名/密码认证
            }
            await stream.WriteAsync(auth, 0, auth.Length, cancellationToken);

            // 读取服务器响应
            var response = new byte[2];
            await ReadExactlyAsync(stream, response, response.Length, cancellationToken);

            // 如果服务器选择用户名/密码认证
            if (response[1] == 0x02 && !string.IsNullOrEmpty(_username))
            {
                // Username/password sub-request: version 1, length byte, name, length byte,
                // password. For "ab" and "xyz" it is 8 bytes: 01 02 'a' 'b' 03 'x' 'y' 'z'.
                var userBytes = Encoding.ASCII.GetBytes(_username);
                var passBytes = Encoding.ASCII.GetBytes(_password ?? string.Empty);
                var authReq = new byte[3 + userBytes.Length + passBytes.Length];

                authReq[0] = 0x01; // 认证版本
                authReq[1] = (byte)userBytes.Length;
                Array.Copy(userBytes, 0, authReq, 2, userBytes.Length);
                authReq[2 + userBytes.Length] = (byte)passBytes.Length;
                Array.Copy(passBytes, 0, authReq, 3 + userBytes.Length, passBytes.Length);

                await stream.WriteAsync(authReq, 0, authReq.Length, cancellationToken);

                var authResponse = new byte[2];
                await ReadExactlyAsync(stream, authResponse, authResponse.Length, cancellationToken);

                // Status 0 means accepted; any other status ends the handshake.
                if (authResponse[1] != 0x00)
                {
                    throw new Exception("SOCKS5认证失败");
                }
            }
            else if (response[1] != 0x00)
            {
                // Reached when the server picked something other than 0x00, for example 0xFF for
                // no acceptable method. It is also reached when it picked 0x02 but no username is
                // set.
                throw new Exception("SOCKS5握手失败");
            }
        }

        /// <summary>
        /// Address type 3 sends the host as a name, so the SOCKS server resolves it. The size is 4
        /// header bytes, one length byte, the name and 2 port bytes: "ab.cd" gives 12 bytes.
        /// </summary>
        private async Task Socks5ConnectAsync(NetworkStream stream, string host, int port, CancellationToken cancellationToken)
        {
            var hostBytes = Encoding.ASCII.GetBytes(host);
            var request = new byte[7 + hostBytes.Length];

            request[0] = 0x05; // SOCKS版本
            request[1] = 0x01; // CONNECT命令
            request[2] = 0x00; // 保留字段
            request[3] = 0x03; // 域名类型
            request[4] = (byte)hostBytes.Length;
            hostBytes.CopyTo(request, 5);
            // Port in network byte order: 443 gives 443 >> 8 = 0x01, then 443 & 0xFF = 0xBB.
            request[request.Length - 2] = (byte)(port >> 8);
            request[request.Length - 1] = (byte)(port & 0xFF);

            await stream.WriteAsync(request, 0, request.Length, cancellationToken);

            // 读取服务器响应: version, reply code, reserved and address type first.
            var response = new byte[4];
            await ReadExactlyAsync(stream, response, response.Length, cancellationToken);

            if (response[1] != 0x00)
            {
                throw new Exception($"SOCKS5连接失败，错误代码: {response[1]}");
            }

            // The bound address is read and dropped, so no byte of the reply reaches the tunnel:
            // IPv4 4 bytes, IPv6 16, a domain its length byte and the name; then 2 port bytes.
            var addressLength = response[3] == 0x04 ? 16 : 4;
            if (response[3] == 0x03)
            {
                // The response buffer is reused to hold the single name-length byte. For a 9-byte
                // name, this is followed by a read of 11 more bytes.
                await ReadExactlyAsync(stream, response, 1, cancellationToken);
                addressLength = response[0];
            }
            await ReadExactlyAsync(stream, new byte[addressLength + 2], addressLength + 2, cancellationToken);
        }

        /// <summary>
        /// The username serves as the SOCKS4 user id, and the password is not sent.
        /// </summary>
        private async Task Socks4ConnectAsync(NetworkStream stream, string host, int port, bool useSocks4a, CancellationToken cancellationToken)
        {
            byte[] userIdBytes;
            if (string.IsNullOrEmpty(_username))
            {
                // 使用空的用户ID
                userIdBytes = new byte[1] { 0x00 }; // null 终止符
            }
            else
            {
                // 将用户名转换为ASCII字节并添加null终止符
                userIdBytes = Encoding.ASCII.GetBytes(_username + "\0");
            }
            // Stays empty unless a SOCKS4a name is sent, so the request length is then just 8 plus
            // the user id.
            byte[] hostBytes = Array.Empty<byte>();

            // 获取IP地址
            byte[] addrBytes;
            // An IP literal is never sent as a name, even in 4a mode. It goes through the local
            // lookup below, which returns the literal.
            if (useSocks4a && !IPAddress.TryParse(host, out _))
            {
                // SOCKS4a: 使用特殊IP地址(0.0.0.x)表示需要远程解析
                addrBytes = new byte[] { 0, 0, 0, 1 };
                hostBytes = Encoding.ASCII.GetBytes(host + "\0");
            }
            else
            {
                // 解析IP地址: the first IPv4 one, since the field holds four bytes.
                var ipAddress = (await Dns.GetHostAddressesAsync(host))
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                    ?? throw new Exception($"SOCKS4需要IPv4地址: {host}");
                addrBytes = ipAddress.GetAddressBytes();
            }

            // 构建SOCKS4请求
            var request = new byte[8 + userIdBytes.Length + hostBytes.Length];
            // The 8 fixed bytes are VN, CD, 2 port bytes and 4 address bytes. With no username and
            // 4a host "ab.cd", the request is 8 + 1 + 6 = 15 bytes.
            int offset = 0;

            // VN - SOCKS版本(4)
            request[offset++] = 0x04;

            // CD - 命令码(1表示CONNECT)
            request[offset++] = 0x01;

            // 端口(大端序)
            request[offset++] = (byte)(port >> 8);
            request[offset++] = (byte)(port & 0xFF);

            // IP地址
            Array.Copy(addrBytes, 0, request, offset, 4);
            offset += 4;

            // 用户ID
            Array.Copy(userIdBytes, 0, request, offset, userIdBytes.Length);
            offset += userIdBytes.Length;

            // 如果是SOCKS4a且需要解析域名
            if (hostBytes.Length > 0)
            {
                // The SOCKS4a host name comes after the user id, each with its own zero
                // terminator.
                Array.Copy(hostBytes, 0, request, offset, hostBytes.Length);
            }

            // 发送请求
            await stream.WriteAsync(request, 0, request.Length, cancellationToken);

            // 读取响应
            var response = new byte[8];
            // The reply is always 8 bytes: VN, CD, port and address. Only CD is checked.
            await ReadExactlyAsync(stream, response, response.Length, cancellationToken);

            // 检查响应状态
            // VN=0, CD=91(拒绝), 92(无法连接目标), 93(用户ID错误)
            if (response[1] != 0x5A)
            {
                // Only 0x5A (90), request granted, lets the tunnel proceed.
                throw new Exception($"SOCKS4{(useSocks4a ? "a" : "")}连接失败，错误代码: {response[1]}");
            }
        }

        /// <summary>
        /// Reads exactly count bytes into the start of buffer, since a reply may arrive in parts;
        /// a connection closed before then throws.
        /// </summary>
        private static async Task ReadExactlyAsync(NetworkStream stream, byte[] buffer, int count, CancellationToken cancellationToken)
        {
            // Example: with count 2 and reads returning 1 byte then 1 byte, offset goes 0, 1, 2
            // and the loop ends.
            for (int offset = 0, read; offset < count; offset += read)
            {
                read = await stream.ReadAsync(buffer, offset, count - offset, cancellationToken);
                // A zero-byte read means the peer closed, and without this check the loop would
                // never finish.
                if (read == 0)
                {
                    throw new Exception("SOCKS服务器关闭了连接");
                }
            }
        }

        /// <summary>
        /// Copies one direction until its source ends or fails. HandleClientAsync runs one copy
        /// each way and waits for both. Errors are swallowed so that one side closing does not
        /// fault that wait.
        /// </summary>
        private async Task ForwardDataAsync(NetworkStream source, NetworkStream destination, CancellationToken cancellationToken)
        {
            var buffer = new byte[8192];
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    // Zero bytes means the source closed its sending side, so this direction
                    // stops.
                    if (bytesRead == 0) break;
                    await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // 正常取消
            }
            catch (Exception)
            {
                // 连接关闭等异常,直接结束转发
            }
        }
    }
}
