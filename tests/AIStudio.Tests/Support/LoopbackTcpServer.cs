using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace AIStudio.Tests.Support
{
    /// <summary>
    /// A TCP server on a free loopback port that serves each accepted connection on its own until
    /// it is disposed.
    /// </summary>
    public abstract class LoopbackTcpServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public int Port { get; }

        protected LoopbackTcpServer()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = ServeAsync(client);
            }
        }

        protected abstract Task ServeAsync(TcpClient client);

        public void Dispose() => _listener.Stop();
    }
}
