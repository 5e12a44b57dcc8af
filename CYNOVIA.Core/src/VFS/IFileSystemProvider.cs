using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CYNOVIA.Core.Models;

namespace CYNOVIA.Core.VFS
{
    /// <summary>
    /// One file system a panel can browse: local disks, an archive, an ISO image or a remote
    /// server. CurrentDirectory follows the last GetItemsAsync call.
    /// </summary>
    public interface IFileSystemProvider
    {
        FileSystemType ProviderType { get; }
        string CurrentDirectory { get; }

        bool CanHandle(string path);
        Task<List<FileSystemItem>> GetItemsAsync(string path, CancellationToken ct = default);
        Task<FileSystemItem?> GetItemAsync(string path, CancellationToken ct = default);
        Task<Stream> OpenReadAsync(string path, CancellationToken ct = default);
        Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default);
        Task CreateDirectoryAsync(string path, CancellationToken ct = default);
        Task DeleteFileAsync(string path, CancellationToken ct = default);
        Task DeleteDirectoryAsync(string path, bool recursive = true, CancellationToken ct = default);
        Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default);
        Task<bool> ExistsAsync(string path, CancellationToken ct = default);
        Task CopyFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default);
        Task MoveFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default);

        /// <summary>
        /// Remote providers reconnect a dropped session here; the others have nothing to do.
        /// </summary>
        Task EnsureConnectionAliveAsync(CancellationToken ct = default) => Task.CompletedTask;
    }
}
