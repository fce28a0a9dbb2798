/*
 * Starts real programs as loopback servers for tests. ServerProcess launches a program, drains its
 * output and blocks until a TCP connect to the given port succeeds. SshSocksServer writes keys and
 * an sshd config into a fresh temporary folder, starts sshd through ServerProcess, then starts an
 * ssh client whose -D listener is the SOCKS port. Dispose stops ssh before sshd, then deletes the
 * folder. The assembly attribute turns off parallel test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AIStudio.Tests.Support
{
    /// <summary>
    /// A program from the machine's packages, started on a loopback port and killed on dispose.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        private readonly Process _process;

        public int Port { get; }

        public ServerProcess(int port, string fileName, params string[] arguments)
        {
            Port = port;
            var info = new ProcessStartInfo(fileName, string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = Process.Start(info);
            // Both streams are redirected and read asynchronously into empty handlers, so the
            // child's output pipes keep being emptied while nobody looks at them.
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            WaitForPort(port);
        }

        /// <summary>
        /// Binding to port 0 makes the system choose an unused port, which is read back and
        /// released at once for the caller to hand to a program.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 100 ms for up to 15 seconds, and the first successful connect means the
        /// program is listening. If the process exits first, this throws with its exit code instead
        /// of waiting out the deadline.
        /// </summary>
        private void WaitForPort(int port)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                if (_process.HasExited)
                    throw new InvalidOperationException($"{_process.StartInfo.FileName} exited with {_process.ExitCode}");
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException($"{_process.StartInfo.FileName} did not listen on {port}");
        }

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException if the process has already exited, and the
                // catch below covers that. WaitForExit caps the wait at 5 seconds.
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            _process.Dispose();
        }
    }

    /// <summary>
    /// OpenSSH's dynamic forwarding (SOCKS4, 4a and 5): a throwaway sshd on loopback and an ssh
    /// client logged in to it with a throwaway key.
    /// </summary>
    public sealed class SshSocksServer : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aistudio-ssh-" + Guid.NewGuid().ToString("N"));
        private readonly ServerProcess _sshd;
        private readonly ServerProcess _ssh;

        public int Port => _ssh.Port;

        public SshSocksServer()
        {
            Directory.CreateDirectory(_dir);
            Directory.CreateDirectory("/run/sshd");
            // The empty passphrase lets the key be used under BatchMode without a prompt.
            Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {_dir}/host_key");
            Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {_dir}/client_key");
            // The client's public key is the only authorized key, so ssh logs in as the current
            // user with client_key.
            File.Copy($"{_dir}/client_key.pub", $"{_dir}/authorized_keys");
            var sshdPort = ServerProcess.FreePort();
            // StrictModes no makes sshd skip its ownership and permission checks on the key files
            // and folder. The trailing empty entry ends the file with a newline.
            File.WriteAllText($"{_dir}/sshd_config", string.Join("\n",
                $"Port {sshdPort}", "ListenAddress 127.0.0.1", $"HostKey {_dir}/host_key",
                $"AuthorizedKeysFile {_dir}/authorized_keys", $"PidFile {_dir}/sshd.pid",
                "StrictModes no", "PasswordAuthentication no", "UsePAM no", "PermitRootLogin yes",
                "AllowTcpForwarding yes", ""));
            _sshd = new ServerProcess(sshdPort, "/usr/sbin/sshd", "-D", "-e", "-f", $"{_dir}/sshd_config");
            var socksPort = ServerProcess.FreePort();
            // -N runs no remote command. Host key checking is off and known hosts go to /dev/null
            // because the host key is new on every run. BatchMode makes ssh fail rather than
            // prompt.
            _ssh = new ServerProcess(socksPort, "ssh", "-N", "-D", $"127.0.0.1:{socksPort}", "-i", $"{_dir}/client_key",
                "-o", "StrictHostKeyChecking=no", "-o", "UserKnownHostsFile=/dev/null", "-o", "BatchMode=yes",
                "-p", sshdPort.ToString(), $"{Environment.UserName}@127.0.0.1");
        }

        private static void Run(string fileName, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            process.WaitForExit();
        }

        public void Dispose()
        {
            _ssh?.Dispose();
            _sshd?.Dispose();
            // An IOException while deleting the folder is ignored, so Dispose does not throw from
            // cleanup.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
