using System;
using System.Net.Http;

namespace IxteTor.SocksProxy
{
    public static class HttpClientHandlerExtensions
    {
        /// <summary>
        /// 为 HttpClientHandler 设置 SOCKS 代理
        /// </summary>
        /// <param name="handler">HttpClientHandler 实例</param>
        /// <param name="host">SOCKS 服务器地址</param>
        /// <param name="port">SOCKS 服务器端口</param>
        /// <param name="version">SOCKS 版本</param>
        /// <param name="username">代理认证用户名</param>
        /// <param name="password">代理认证密码</param>
        /// <param name="followLifetime">是否随 HttpClientHandler 的生命周期释放资源</param>
        /// <param name="idleTimeout">如果不随 HttpClientHandler 释放,闲置多久后自动清理(仅在 followLifetime=false 时有效)</param>
        public static HttpClientHandler UseSocksProxy(
            this HttpClientHandler handler,
            string host,
            int port,
            SocksWebProxy.SocksVersion version = SocksWebProxy.SocksVersion.Socks5,
            string username = null,
            string password = null,
            bool followLifetime = true,
            TimeSpan? idleTimeout = null)
        {
            // Follow mode and auto cleanup are mutually exclusive: a relay is either released with
            // its handler or swept by the idle timer, never both.
            var options = new SocksWebProxyOptions
            {
                EnableAutoCleanup = !followLifetime
            };

            // The timeout is ignored in follow mode, since the sweep skips relays whose options
            // have auto cleanup off.
            if (idleTimeout.HasValue && !followLifetime)
            {
                options.IdleTimeout = idleTimeout.Value;
            }

            // Passing the handler only in follow mode lets the proxy tie its relay's lifetime to
            // the handler's collection.
            handler.Proxy = SocksWebProxy.GetProxy(
                host,
                port,
                version,
                username,
                password,
                options,
                followLifetime ? handler : null);

            return handler;
        }
    }
}
