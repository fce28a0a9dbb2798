using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace IxteTor.SocksProxy
{
    /// <summary>
    /// One shared relay per host, port, version, username and password; IWebProxy points every
    /// request at that loopback relay.
    /// </summary>
    public class SocksWebProxy : IWebProxy, IDisposable
    {
        private static readonly ConcurrentDictionary<string, SocksWebProxy> _proxyCache = new();
        private static Timer _cleanupTimer;
        private static readonly object _cleanupLock = new();
        private static readonly ConditionalWeakTable<HttpMessageHandler, HandlerTracker> _handlerTrackers = new();
        private static readonly object _trackerLock = new();

        public enum SocksVersion { Socks4, Socks4a, Socks5 }

        private readonly object _lock = new();
        private readonly string _socksHost;
        private readonly int _socksPort;
        private readonly SocksVersion _socksVersion;
        private readonly string _username;
        private readonly string _password;
        private readonly HttpToSocksProxy _httpProxy;
        private readonly ICredentials _credentials;
        private readonly SocksWebProxyOptions _options;
        private DateTime _lastUsedTime;
        private bool _disposed;
        private int _handlerCount;

        public ICredentials Credentials
        {
            get => _credentials;
            set => throw new NotSupportedException("Changing credentials is not supported");
        }

        static SocksWebProxy()
        {
            // Relays own listening sockets, so they are stopped when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => CleanupAll();
        }

        public static SocksWebProxy GetProxy(
            string host,
            int port,
            SocksVersion version = SocksVersion.Socks5,
            string username = null,
            string password = null,
            SocksWebProxyOptions options = null,
            HttpMessageHandler handler = null)
        {
            string key = GetCacheKey(host, port, version, username, password);

            // The lock keeps a tracker's finalizer or the idle sweep from releasing a relay between
            // the lookup and its use by the caller; it also lets only one factory run at a time,
            // so no relay is started that is never stored.
            lock (_trackerLock)
            {
                var proxy = _proxyCache.GetOrAdd(key, _ =>
                {
                    var newProxy = new SocksWebProxy(host, port, version, username, password,
                        options ?? SocksWebProxyOptions.Default);

                    if (newProxy._options.EnableAutoCleanup)
                    {
                        EnsureCleanupTimer(newProxy._options.CleanupInterval);
                    }

                    return newProxy;
                });

                // 只有在跟随模式下才注册handler
                if (handler != null && !proxy._options.EnableAutoCleanup)
                {
                    // GetValue attaches one tracker per handler, and each tracker counts as one
                    // user of the relay; the relay is removed and disposed when the last
                    // handler that uses it is collected.
                    _handlerTrackers.GetValue(handler, h => new HandlerTracker(proxy, key));
                }

                // Handing out a relay counts as use, so the idle sweep does not stop it now.
                proxy.UpdateLastUsedTime();
                return proxy;
            }
        }

        public Uri GetProxy(Uri destination)
        {
            CheckDisposed();
            UpdateLastUsedTime();
            // Every destination, HTTPS included, goes to the relay; reading the proxy counts as
            // use for the idle timer.
            return new Uri($"http://127.0.0.1:{_httpProxy.Port}");
        }

        public bool IsBypassed(Uri host)
        {
            CheckDisposed();
            return false;
        }

        private SocksWebProxy(string socksHost, int socksPort, SocksVersion version,
            string username, string password, SocksWebProxyOptions options)
        {
            _socksHost = socksHost;
            _socksPort = socksPort;
            _socksVersion = version;
            _username = username;
            _password = password;
            _options = options;
            _lastUsedTime = DateTime.UtcNow;

            // 创建并启动HTTP代理
            _httpProxy = new HttpToSocksProxy(GetAvailablePort(), socksHost, socksPort, version, username, password);
            _httpProxy.Start();
        }
        private void UpdateLastUsedTime()
        {
            _lastUsedTime = DateTime.UtcNow;
        }

        private static void CleanupUnusedProxies()
        {
            // Relays are picked and removed under the lock GetProxy holds, so none is handed out
            // or added meanwhile; a round that finds the lock taken is left to the next tick, and
            // the removed relays are stopped after the lock is released.
            if (!Monitor.TryEnter(_trackerLock)) return;
            var removed = new List<SocksWebProxy>();
            try
            {
                var now = DateTime.UtcNow;
                foreach (var kvp in _proxyCache.ToList())
                {
                    var proxy = kvp.Value;
                    if (proxy._options.EnableAutoCleanup &&
                        (now - proxy._lastUsedTime) > proxy._options.IdleTimeout)
                    {
                        if (_proxyCache.TryRemove(kvp.Key, out var oldProxy))
                        {
                            removed.Add(oldProxy);
                        }
                    }
                }

                // The timer stops once nothing is cached; the next auto cleanup relay restarts it.
                if (_proxyCache.IsEmpty)
                {
                    StopCleanup();
                }
            }
            finally
            {
                Monitor.Exit(_trackerLock);
            }
            removed.ForEach(proxy => proxy.Dispose());
        }

        private static string GetCacheKey(string host, int port, SocksVersion version, string username, string password)
        {
            return $"{host}:{port}:{version}:{username}:{password}";
        }

        private static int GetAvailablePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SocksWebProxy));
            }
        }

        private static void EnsureCleanupTimer(TimeSpan interval)
        {
            lock (_cleanupLock)
            {
                // Only the first auto cleanup relay's interval sets the timer period; later
                // intervals are ignored while it runs.
                _cleanupTimer ??= new Timer(
                    _ => CleanupUnusedProxies(),
                    null,
                    interval,
                    interval);
            }
        }

        private static void StopCleanup()
        {
            lock (_cleanupLock)
            {
                _cleanupTimer?.Dispose();
                _cleanupTimer = null;
            }
        }

        public static void CleanupAll()
        {
            foreach (var proxy in _proxyCache.ToList())
            {
                proxy.Value?.Dispose();
            }
            _proxyCache.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            lock(_lock)
            {
                if (!_disposed)
                {
                    if (disposing)
                    {
                        // Stopping the relay touches managed objects, so it is skipped when called
                        // from the finalizer.
                        _httpProxy?.Stop();
                    }
                    _disposed = true;
                }
            }

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SocksWebProxy()
        {
            Dispose(false);
        }

        public static int GetProxyCount() => _proxyCache.Count;


        private class HandlerTracker
        {
            // A strong reference: a weak one can be finalized before this tracker, which then
            // could no longer reach its relay. The cache holds the relay anyway.
            private readonly SocksWebProxy _proxy;
            private readonly string _cacheKey;

            public HandlerTracker(SocksWebProxy proxy, string cacheKey)
            {
                _proxy = proxy;
                _cacheKey = cacheKey;
                proxy._handlerCount++;
            }

            ~HandlerTracker()
            {
                // 当HttpMessageHandler被释放时，尝试清理对应的代理: only the last handler's
                // tracker removes the relay, and only while the cache still holds this relay.
                lock (_trackerLock)
                {
                    if (--_proxy._handlerCount == 0 &&
                        _proxyCache.TryGetValue(_cacheKey, out var cached) && cached == _proxy &&
                        _proxyCache.TryRemove(_cacheKey, out _))
                    {
                        _proxy.Dispose();
                    }
                }
            }
        }
    }
}
