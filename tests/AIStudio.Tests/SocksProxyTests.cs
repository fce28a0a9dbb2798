using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AIStudio.Stubs;
using AIStudio.Tests.Support;
using IxteTor.SocksProxy;
using Xunit;

namespace AIStudio.Tests
{
    /// <summary>
    /// Starts the SOCKS servers once for the class: ssh -D for every version, microsocks for
    /// user/password and, bound to 127.0.0.2 for its outgoing side, for telling a tunnelled
    /// request from a direct one.
    /// </summary>
    public sealed class SocksServers : IDisposable
    {
        public EchoHttpServer Target { get; } = new EchoHttpServer();
        public SshSocksServer Ssh { get; } = new SshSocksServer();
        public ServerProcess Microsocks { get; }
        public ServerProcess MicrosocksWithAuth { get; }

        public SocksServers()
        {
            var port = ServerProcess.FreePort();
            Microsocks = new ServerProcess(port, "microsocks", "-i", "127.0.0.1", "-p", port.ToString(), "-b", "127.0.0.2");
            port = ServerProcess.FreePort();
            MicrosocksWithAuth = new ServerProcess(port, "microsocks", "-i", "127.0.0.1", "-p", port.ToString(), "-u", "alice", "-P", "secret");
        }

        public void Dispose()
        {
            // Stops the relays while the thread pool still runs; their own clean-up at process
            // exit can wait forever under Mono.
            SocksWebProxy.CleanupAll();
            Microsocks.Dispose();
            MicrosocksWithAuth.Dispose();
            Ssh.Dispose();
            Target.Dispose();
        }
    }

    public class SocksProxyTests : IClassFixture<SocksServers>
    {
        private readonly SocksServers _servers;

        public SocksProxyTests(SocksServers servers)
        {
            _servers = servers;
        }

        private static HttpClientHandler Handler(int port, SocksWebProxy.SocksVersion version = SocksWebProxy.SocksVersion.Socks5,
            string user = null, string password = null) =>
            new HttpClientHandler().UseSocksProxy("127.0.0.1", port, version, user, password);

        private async Task<string> GetAsync(HttpClientHandler handler, string host = "127.0.0.1", string path = "/")
        {
            using var client = new HttpClient(handler, false) { Timeout = TimeSpan.FromSeconds(10) };
            return await client.GetStringAsync($"http://{host}:{_servers.Target.Port}{path}");
        }

        [Theory]
        [InlineData(SocksWebProxy.SocksVersion.Socks4, "127.0.0.1")]
        [InlineData(SocksWebProxy.SocksVersion.Socks4a, "localhost")]
        [InlineData(SocksWebProxy.SocksVersion.Socks5, "localhost")]
        public async Task EachVersionReachesTheTargetWithTheRequestIntact(SocksWebProxy.SocksVersion version, string host)
        {
            var echo = await GetAsync(Handler(_servers.Ssh.Port, version), host, "/path?x=1");

            var requestLine = echo.Split('\n')[1];
            Assert.StartsWith("GET ", requestLine);
            Assert.Contains("/path?x=1 HTTP/1.1", requestLine);
        }

        [Fact]
        public async Task Socks5ReplyWithAnIPv6AddressInPartsLeavesTheTunnelIntact()
        {
            using var socks = new Ipv6ReplySocksServer();

            var echo = await GetAsync(Handler(socks.Port), path: "/v6");

            Assert.StartsWith("127.0.0.1\n", echo);
            Assert.Contains("/v6 HTTP/1.1", echo.Split('\n')[1]);
        }

        [Fact]
        public void AKeptAliveRelayConnectionCarriesNoRequestToAnotherHost()
        {
            // The API stand-in keeps a connection open after a 404 unless the request asks it to
            // close.
            using var api = new ProviderApiServer();
            var handler = Handler(_servers.Microsocks.Port);
            var relay = handler.Proxy.GetProxy(new Uri("http://example.invalid/"));
            var client = new TcpClient(relay.Host, relay.Port);
            try
            {
                // Like HttpClient, the next request goes on the same connection unless the
                // response closes it.
                if (Exchange(client, "POST", api.BaseUrl + "none").Contains("Connection: close"))
                {
                    client.Dispose();
                    client = new TcpClient(relay.Host, relay.Port);
                }
                var second = Exchange(client, "GET", $"http://127.0.0.1:{_servers.Target.Port}/second");

                Assert.StartsWith("HTTP/1.1 200", second);
                Assert.Contains("/second HTTP/1.1", second);
            }
            finally
            {
                client.Dispose();
                GC.KeepAlive(handler);
            }
        }

        /// <summary>
        /// Sends a request with an empty JSON body and reads the response's head and its
        /// Content-Length body.
        /// </summary>
        private static string Exchange(TcpClient client, string method, string url)
        {
            var stream = client.GetStream();
            stream.ReadTimeout = 10000;
            var request = Encoding.ASCII.GetBytes($"{method} {url} HTTP/1.1\r\nHost: {new Uri(url).Authority}\r\nContent-Length: 2\r\n\r\n{{}}");
            stream.Write(request, 0, request.Length);

            var reader = new StreamReader(stream, Encoding.ASCII);
            var head = new StringBuilder();
            for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
            {
                head.Append(line).Append('\n');
            }
            var length = head.ToString().Split('\n')
                .Where(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(h => int.Parse(h.Substring(15).Trim())).Single();
            var body = new char[length];
            reader.ReadBlock(body, 0, length);
            return head + new string(body);
        }

        [Fact]
        public async Task UserAndPasswordAreCheckedForEveryPassword()
        {
            var port = _servers.MicrosocksWithAuth.Port;
            Assert.Contains("GET http://", await GetAsync(Handler(port, user: "alice", password: "secret")));

            // A wrong password after a right one must get its own relay and be refused.
            await Assert.ThrowsAnyAsync<Exception>(() => GetAsync(Handler(port, user: "alice", password: "wrong")));
        }

        [Fact]
        public async Task ConnectTunnelCarriesBytesBothWays()
        {
            var handler = Handler(_servers.Microsocks.Port);
            var relay = handler.Proxy.GetProxy(new Uri("https://example.invalid/"));
            using var client = new TcpClient();
            await client.ConnectAsync(relay.Host, relay.Port);
            var stream = client.GetStream();
            stream.ReadTimeout = 10000;
            var target = $"127.0.0.1:{_servers.Target.Port}";
            var connect = Encoding.ASCII.GetBytes($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n\r\n");
            await stream.WriteAsync(connect, 0, connect.Length);

            var reader = new StreamReader(stream, Encoding.ASCII);
            Assert.Contains("200", reader.ReadLine());
            Assert.Equal("", reader.ReadLine());

            var request = Encoding.ASCII.GetBytes("GET /tunnel HTTP/1.1\r\nHost: t\r\n\r\n");
            await stream.WriteAsync(request, 0, request.Length);
            string line;
            while ((line = reader.ReadLine()) != null && !line.Contains("GET /tunnel HTTP/1.1")) { }
            Assert.NotNull(line);
            GC.KeepAlive(handler);
        }

        [Fact]
        public void SameServerAndCredentialsShareARelay()
        {
            var port = _servers.MicrosocksWithAuth.Port;
            var first = Handler(port, user: "alice", password: "secret");
            var second = Handler(port, user: "alice", password: "secret");
            var other = Handler(port, user: "alice", password: "other");

            Assert.Same(first.Proxy, second.Proxy);
            Assert.NotSame(first.Proxy, other.Proxy);
            GC.KeepAlive(first);
            GC.KeepAlive(second);
            GC.KeepAlive(other);
        }

        /// <summary>
        /// Runs the action on a thread of its own, which leaves no stale reference to the handlers
        /// it made on the test's stack.
        /// </summary>
        private static void OnOwnThread(Action action)
        {
            var thread = new Thread(() => action());
            thread.Start();
            thread.Join();
        }

        /// <summary>
        /// Collects garbage and runs finalizers until the condition holds, for a few seconds at
        /// most (under load Mono may need more than one round), then once more for what the last
        /// round freed.
        /// </summary>
        private static bool CollectUntil(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Thread.Sleep(20);
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return condition();
        }

        [Fact]
        public async Task FollowModeReleasesTheRelayOnlyWithTheLastHandler()
        {
            // The tracked handlers are made and dropped on threads of their own and never send a
            // request: under Mono a thread that ran one (a thread-pool thread, say) can keep its
            // handler reachable. Requests go through a plain handler pointed at the relay.
            var kept = new HttpClientHandler[1];
            var dropped = new WeakReference(null);
            SocksWebProxy relay = null;
            // A user name of its own gives this test a relay of its own; microsocks needs none.
            OnOwnThread(() => kept[0] = Handler(_servers.Microsocks.Port, user: "follow"));
            OnOwnThread(() =>
            {
                var handler = Handler(_servers.Microsocks.Port, user: "follow");
                dropped.Target = handler;
                relay = (SocksWebProxy)handler.Proxy;
            });
            Assert.True(CollectUntil(() => !dropped.IsAlive));

            // Microsocks connects out from 127.0.0.2, so that address proves the SOCKS server
            // carried the request.
            Assert.StartsWith("127.0.0.2\n", await GetAsync(new HttpClientHandler { Proxy = relay }));

            kept[0] = null;
            Assert.True(CollectUntil(() => IsDisposed(relay)));
        }

        [Fact]
        public async Task AutoCleanupStopsAnIdleRelay()
        {
            var options = new SocksWebProxyOptions
            {
                EnableAutoCleanup = true,
                IdleTimeout = TimeSpan.FromMilliseconds(200),
                CleanupInterval = TimeSpan.FromMilliseconds(100)
            };
            var relay = SocksWebProxy.GetProxy("127.0.0.1", _servers.Microsocks.Port, username: "idle", options: options, handler: new HttpClientHandler());

            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline && !IsDisposed(relay))
            {
                await Task.Delay(100);
            }
            Assert.True(IsDisposed(relay), $"relays still cached: {SocksWebProxy.GetProxyCount()}");
        }

        private static bool IsDisposed(SocksWebProxy relay)
        {
            try
            {
                relay.IsBypassed(new Uri("http://example.invalid/"));
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }
    }
}
