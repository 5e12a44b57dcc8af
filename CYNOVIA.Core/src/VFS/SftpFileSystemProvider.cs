/*
 * Browses and changes files on an SFTP server through one SSH.NET SftpClient per connection
 * profile. The client is built lazily and connected by EnsureConnectionAliveAsync, which each
 * member that talks to the server awaits first; copy and move reach it through other members.
 * Incoming paths go through the FTP provider's NormalizeRemotePath, and listings use its
 * parent-link helper and record CurrentDirectory. Timeouts and keep-alive come from the shared
 * settings. Once a session has connected, a dropped one is reconnected only when AutoReconnect is
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;

namespace CYNOVIA.Core.VFS
{
    /// <summary>
    /// An SFTP server through SSH.NET, logged in with the password or, when PrivateKeyPath is
    /// set, with that key. Paths follow the same rules as the FTP provider.
    /// </summary>
    public class SftpFileSystemProvider : IFileSystemProvider, IDisposable
    {
        public ConnectionProfile Profile { get; }
        public FileSystemType ProviderType => FileSystemType.Sftp;
        /// <summary>
        /// Starts as the profile's initial remote path, normalized, and is replaced after each
        /// successful listing.
        /// </summary>
        public string CurrentDirectory { get; private set; }

        // Built on first use, so a missing key file or an unknown encoding fails the connection,
        // not the provider's creation; a failed build is tried again on the next use.
        private readonly Lazy<SftpClient> _lazyClient;
        /// <summary>
        /// Reading this property builds the client on first access.
        /// </summary>
        private SftpClient _client => _lazyClient.Value;
        /// <summary>
        /// Separates a first connection from a reconnect, which AutoReconnect governs.
        /// </summary>
        private bool _wasConnected;

        public SftpFileSystemProvider(ConnectionProfile profile)
        {
            Profile = profile;
            CurrentDirectory = FtpFileSystemProvider.NormalizeRemotePath(profile.InitialRemotePath);
            // With PublicationOnly, threads that race on first use may each build a client, and
            // only one is kept.
            _lazyClient = new Lazy<SftpClient>(() =>
            {
                var client = new SftpClient(CreateConnectionInfo(profile));
                var s = SettingsManager.Instance.Current;
                // OperationTimeout limits each SFTP request; ConnectionInfo.Timeout covers
                // connecting.
                client.OperationTimeout = TimeSpan.FromSeconds(s.NetworkTimeoutSeconds);
                // A zero or negative setting leaves the library's keep-alive default in place.
                if (s.NetworkKeepAliveSeconds > 0) client.KeepAliveInterval = TimeSpan.FromSeconds(s.NetworkKeepAliveSeconds);
                return client;
            }, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Shared with the SSH terminal: key login when PrivateKeyPath is set, else the password;
        /// the network timeout and the profile's text encoding.
        /// </summary>
        internal static ConnectionInfo CreateConnectionInfo(ConnectionProfile profile)
        {
            // A blank PrivateKeyPath selects password login, with a null password sent as "".
            // Otherwise PrivateKeyFile reads the key file at this point, so a missing or
            // unreadable key throws here.
            AuthenticationMethod auth = string.IsNullOrWhiteSpace(profile.PrivateKeyPath)
                ? new PasswordAuthenticationMethod(profile.Username, profile.Password ?? "")
                : new PrivateKeyAuthenticationMethod(profile.Username, new PrivateKeyFile(profile.PrivateKeyPath));
            // A port of 0 or below falls back to 22, the SSH default.
            var info = new ConnectionInfo(profile.Host, profile.Port > 0 ? profile.Port : 22, profile.Username, auth)
            {
                Timeout = TimeSpan.FromSeconds(SettingsManager.Instance.Current.NetworkTimeoutSeconds)
            };
            if (!string.IsNullOrWhiteSpace(profile.EncodingName))
            {
                // Registering CodePagesEncodingProvider makes legacy code pages available on .NET;
                // GetEncoding then throws for a name it does not know.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                info.Encoding = Encoding.GetEncoding(profile.EncodingName);
            }
            return info;
        }

        public bool CanHandle(string path) => FtpFileSystemProvider.CanHandleRemote(path, "sftp", "ssh");

        public async Task EnsureConnectionAliveAsync(CancellationToken ct = default)
        {
            // A live session needs no work.
            if (_client.IsConnected) return;
            // Before the first connection this never throws; after a drop it throws unless
            // AutoReconnect is on.
            if (_wasConnected && !SettingsManager.Instance.Current.AutoReconnect)
                throw new IOException("Spojení se serverem bylo přerušeno: " + Profile.Host);
            // If ConnectAsync throws, _wasConnected keeps its old value.
            await _client.ConnectAsync(ct);
            _wasConnected = true;
        }

        /// <summary>
        /// Nine flags map to letters by position, with i % 3 choosing r, w or x, so a folder with
        /// mode 755 gives "drwxr-xr-x".
        /// </summary>
        private static FileSystemItem ToItem(ISftpFile f, string dir) => new FileSystemItem
        {
            Name = f.Name,
            FullPath = VfsManager.CombineRemotePath(dir, f.Name),
            Extension = f.IsDirectory ? "" : Path.GetExtension(f.Name),
            Size = f.IsDirectory ? 0 : f.Length,
            IsDirectory = f.IsDirectory,
            LastModifiedTime = f.LastWriteTime,
            SourceType = FileSystemType.Sftp,
            FileTypeDescription = f.IsDirectory ? "Folder" : "SFTP File",
            IconKey = f.IsDirectory ? "folder" : "file",
            Permissions = (f.IsDirectory ? "d" : "-") + string.Concat(new[]
            {
                f.OwnerCanRead, f.OwnerCanWrite, f.OwnerCanExecute, f.GroupCanRead, f.GroupCanWrite, f.GroupCanExecute,
                f.OthersCanRead, f.OthersCanWrite, f.OthersCanExecute
            }.Select((allowed, i) => allowed ? "rwx"[i % 3] : '-'))
        };

        public async Task<List<FileSystemItem>> GetItemsAsync(string path, CancellationToken ct = default)
        {
            path = FtpFileSystemProvider.NormalizeRemotePath(path);
            await EnsureConnectionAliveAsync(ct);
            var items = new List<FileSystemItem>();
            // Every folder except "/" gets the synthetic ".." entry first.
            if (path != "/") items.Add(FtpFileSystemProvider.RemoteParentLink(path, FileSystemType.Sftp));
            await foreach (var f in _client.ListDirectoryAsync(path, ct))
            {
                // The server's own "." and ".." entries are dropped, so the synthetic link is the
                // only "..".
                if (f.Name != "." && f.Name != "..") items.Add(ToItem(f, path));
            }
            // Set only after the whole listing has been read, so a failed listing keeps the old
            // value.
            CurrentDirectory = path;
            return items;
        }

        public async Task<FileSystemItem?> GetItemAsync(string path, CancellationToken ct = default)
        {
            path = FtpFileSystemProvider.NormalizeRemotePath(path);
            await EnsureConnectionAliveAsync(ct);
            // Two round trips: an existence check, then the attribute fetch; a missing path gives
            // null.
            if (!await _client.ExistsAsync(path, ct)) return null;
            // The parent folder is passed so that FullPath is rebuilt from it and the entry name.
            return ToItem(await _client.GetAsync(path, ct), VfsManager.GetRemoteParentDir(path));
        }

        public async Task<Stream> OpenReadAsync(string path, CancellationToken ct = default)
        {
            await EnsureConnectionAliveAsync(ct);
            return await _client.OpenAsync(FtpFileSystemProvider.NormalizeRemotePath(path), FileMode.Open, FileAccess.Read, ct);
        }

        public async Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default)
        {
            await EnsureConnectionAliveAsync(ct);
            // FileMode.Create makes a new file or truncates an existing one.
            return await _client.OpenAsync(FtpFileSystemProvider.NormalizeRemotePath(path), FileMode.Create, FileAccess.Write, ct);
        }

        public async Task CreateDirectoryAsync(string path, CancellationToken ct = default)
        {
            path = FtpFileSystemProvider.NormalizeRemotePath(path);
            await EnsureConnectionAliveAsync(ct);
            // Missing parent folders are created first, as FTP does.
            string current = "";
            // "/a/b/c" checks "/a", then "/a/b", then "/a/b/c", creating each one missing; "/" has
            // no segments and does nothing.
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                current += "/" + part;
                if (!await _client.ExistsAsync(current, ct)) await _client.CreateDirectoryAsync(current, ct);
            }
        }

        public async Task DeleteFileAsync(string path, CancellationToken ct = default)
        {
            await EnsureConnectionAliveAsync(ct);
            await _client.DeleteFileAsync(FtpFileSystemProvider.NormalizeRemotePath(path), ct);
        }

        /// <summary>
        /// SFTP removes only empty folders, so the content goes first.
        /// </summary>
        public async Task DeleteDirectoryAsync(string path, bool recursive = true, CancellationToken ct = default)
        {
            path = FtpFileSystemProvider.NormalizeRemotePath(path);
            await EnsureConnectionAliveAsync(ct);
            if (recursive)
            {
                // Listing through GetItemsAsync also sets CurrentDirectory to each folder it
                // visits.
                foreach (var item in await GetItemsAsync(path, ct))
                {
                    // The synthetic parent entry must be skipped, or the recursion would climb
                    // into the parent and delete it.
                    if (item.IsParentLink) continue;
                    if (item.IsDirectory) await DeleteDirectoryAsync(item.FullPath, true, ct);
                    else await _client.DeleteFileAsync(item.FullPath, ct);
                }
            }
            // With recursive false, the folder must already be empty for the server to remove it.
            await _client.DeleteDirectoryAsync(path, ct);
        }

        public async Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default)
        {
            await EnsureConnectionAliveAsync(ct);
            await _client.RenameFileAsync(FtpFileSystemProvider.NormalizeRemotePath(oldPath), FtpFileSystemProvider.NormalizeRemotePath(newPath), ct);
        }

        public async Task<bool> ExistsAsync(string path, CancellationToken ct = default)
        {
            await EnsureConnectionAliveAsync(ct);
            return await _client.ExistsAsync(FtpFileSystemProvider.NormalizeRemotePath(path), ct);
        }

        public async Task CopyFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            // Both streams use the same session, so the data travels down and back up; source and
            // destination are on this server.
            await using var source = await OpenReadAsync(sourcePath, ct);
            await using var target = await OpenWriteAsync(destinationPath, ct);
            await source.CopyToAsync(target, ct);
        }

        /// <summary>
        /// A move is a server-side rename, so no file data is transferred.
        /// </summary>
        public Task MoveFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default) =>
            RenameAsync(sourcePath, destinationPath, ct);

        public void Dispose()
        {
            // Checking IsValueCreated keeps Dispose from building a client only to disconnect it;
            // any error while disconnecting is ignored.
            if (_lazyClient.IsValueCreated) try { _client.Disconnect(); } catch { }
        }
    }
}
