using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.VFS;

namespace CYNOVIA.Core.Services
{
    /// <summary>
    /// An interactive SSH shell for the terminal panel. Output arrives through OutputReceived,
    /// decoded with the profile's encoding (UTF-8 when none is set).
    /// </summary>
    public class SshTerminalService : IDisposable
    {
        public ConnectionProfile Profile { get; }
        public event Action<string>? OutputReceived;
        public bool IsConnected => _shell != null && _client.IsConnected;

        private readonly SshClient _client;
        private ShellStream? _shell;
        private readonly Encoding _encoding;
        private CancellationTokenSource? _readCts;

        public SshTerminalService(ConnectionProfile profile)
        {
            Profile = profile;
            var info = SftpFileSystemProvider.CreateConnectionInfo(profile);
            _encoding = info.Encoding;
            _client = new SshClient(info);
        }

        public async Task ConnectAsync(CancellationToken ct = default)
        {
            await _client.ConnectAsync(ct);
            _shell = _client.CreateShellStream("xterm", 120, 40, 960, 640, 65536);
            _readCts = new CancellationTokenSource();
            _ = Task.Run(() => ReadLoopAsync(_shell, _readCts.Token));
        }

        private async Task ReadLoopAsync(ShellStream shell, CancellationToken ct)
        {
            var decoder = _encoding.GetDecoder();
            var buffer = new byte[8192];
            var chars = new char[_encoding.GetMaxCharCount(buffer.Length)];
            try
            {
                int read;
                while (!ct.IsCancellationRequested && (read = await shell.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    int count = decoder.GetChars(buffer, 0, read, chars, 0);
                    if (count > 0) OutputReceived?.Invoke(new string(chars, 0, count));
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends a command line; the lone "\x03" of Ctrl+C goes out raw, without a line end.
        /// </summary>
        public async Task SendCommandAsync(string text)
        {
            if (_shell == null) return;
            byte[] data = _encoding.GetBytes(text == "\x03" ? text : text + "\n");
            await _shell.WriteAsync(data, 0, data.Length);
            await _shell.FlushAsync();
        }

        /// <summary>
        /// Opens the system's ssh client in its own console for the profile.
        /// </summary>
        public static void LaunchExternalCli(ConnectionProfile profile)
        {
            string key = string.IsNullOrWhiteSpace(profile.PrivateKeyPath) ? "" : $"-i \"{profile.PrivateKeyPath}\" ";
            Process.Start(new ProcessStartInfo("ssh", $"{key}-p {(profile.Port > 0 ? profile.Port : 22)} {profile.Username}@{profile.Host}") { UseShellExecute = true });
        }

        public void Dispose()
        {
            _readCts?.Cancel();
            _shell?.Dispose();
            _shell = null;
            try { _client.Disconnect(); } catch { }
            _client.Dispose();
        }
    }
}
