/*
 * Presents an archive file as a directory tree that can be browsed and edited, using paths of the
 * form "archive#inner/path". Most reads share one archive handle, which EnsureArchiveOpen opens on
 * first use and _lock guards. GetItemsAsync also moves InternalPath under that lock. Each write
 * first closes the handle. A zip is then edited in place. Any other format is rebuilt: the kept
 * entries are extracted to a temporary folder, the new files are added, and a new archive replaces
 * the old one. The handle is reopened afterward. The static Create methods build new zip or tar.gz
 * files from local paths and use no instance state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using SharpCompress.Readers;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;

namespace CYNOVIA.Core.VFS
{
    /// <summary>
    /// Each instance is bound to one archive file. ArchiveFilePath is set only in the constructor.
    /// InternalPath changes whenever GetItemsAsync lists another folder.
    /// </summary>
    public class ArchiveFileSystemProvider : IFileSystemProvider, IDisposable
    {
        public FileSystemType ProviderType => FileSystemType.Archive;
        public string ArchiveFilePath { get; private set; }
        /// <summary>
        /// For ArchiveFilePath "C:\a.zip" and InternalPath "docs/img" this gives
        /// "C:\a.zip#docs/img". At the root it gives "C:\a.zip#".
        /// </summary>
        public string CurrentDirectory => ArchiveFilePath + "#" + InternalPath;
        public string InternalPath { get; private set; } = string.Empty;

        /// <summary>
        /// 2L * 1024 * 1024 * 1024 is 2,147,483,648 bytes. The long suffix keeps the product from
        /// overflowing int, whose maximum is one less than this.
        /// </summary>
        public const long LargeOperationThresholdBytes = 2L * 1024 * 1024 * 1024;

        /// <summary>
        /// This is the stream that _archive reads from. For a tgz it is a MemoryStream holding the
        /// whole decompressed tar. It is set, disposed and cleared together with _archive, always
        /// under _lock.
        /// </summary>
        private Stream? _archiveStream;
        /// <summary>
        /// Null means the handle is closed. EnsureArchiveOpen reopens it on demand, and Dispose and
        /// both write paths close it.
        /// </summary>
        private IArchive? _archive;
        /// <summary>
        /// This is a Monitor lock, which the same thread can enter again. That lets methods already
        /// holding it call EnsureArchiveOpen and Dispose, which lock it again without deadlocking.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Nothing is opened here. A missing or unreadable archive first shows up when a member
        /// calls EnsureArchiveOpen.
        /// </summary>
        public ArchiveFileSystemProvider(string archivePath, string internalPath = "")
        {
            ArchiveFilePath = LocalFileSystemProvider.NormalizeLocalPath(archivePath);
            InternalPath = NormalizeInternalPath(internalPath);
        }

        /// <summary>
        /// Opens the shared handle only when it is closed. When it is already open, this returns at
        /// once without checking the file again.
        /// </summary>
        private void EnsureArchiveOpen()
        {
            lock (_lock)
            {
                if (_archive != null) return;
                // The existence check runs each time a closed handle is reopened, including right
                // after a write. A file deleted since the last open therefore raises
                // FileNotFoundException here.
                if (!File.Exists(ArchiveFilePath)) throw new FileNotFoundException("Archive file not found: " + ArchiveFilePath);

                // _archive is always null at this point. Only a stream left over from an earlier
                // attempt, where the handler threw after the file was opened, is released before a
                // new one is opened.
                _archive?.Dispose();
                _archiveStream?.Dispose();

                // FileShare.ReadWrite lets other handles read or write the file while this one
                // stays open. The write paths still close this handle first, because they open the
                // file with FileShare.None.
                _archiveStream = File.Open(ArchiveFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                
                string ext = GetNormalizedExtension(ArchiveFilePath);
                // GunzipToMemory disposes the file stream, so from here on the handle reads only
                // the in-memory tar.
                if (ext == ".tgz") _archiveStream = GunzipToMemory(_archiveStream);
                // The handler is picked by extension. Rar and 7z are told by their content,
                // because a repack rewrites them as zip content under the same name. Any unlisted
                // extension that IsArchiveFile accepts, such as ".bz2" or ".cab", is opened with
                // the zip handler.
                _archive = ext switch
                {
                    ".zip" => SharpCompress.Archives.Zip.ZipArchive.OpenArchive(_archiveStream, null),
                    ".rar" or ".7z" => ArchiveFactory.OpenArchive(_archiveStream, null),
                    ".tar" or ".tgz" => SharpCompress.Archives.Tar.TarArchive.OpenArchive(_archiveStream, null),
                    ".gz" => SharpCompress.Archives.GZip.GZipArchive.OpenArchive(_archiveStream, null),
                    _ => SharpCompress.Archives.Zip.ZipArchive.OpenArchive(_archiveStream, null) // Default fallback to ZIP handler
                };
            }
        }

        /// <summary>
        /// Besides the IDisposable role, the write paths call this to release the file. The
        /// instance stays usable afterward, because the next read reopens the handle.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _archive?.Dispose();
                _archiveStream?.Dispose();
                _archive = null;
                _archiveStream = null;
            }
        }

        // === IFileSystemProvider Implementation ===

        public bool CanHandle(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (path.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return path.Contains("#") || IsArchiveFile(path);
        }

        /// <summary>
        /// The check uses the normalized extension. "a.tar.gz" becomes ".tgz" and "a.tar.bz2"
        /// becomes ".bz2", so both match. Only the suffix is tested; the file's content is not.
        /// </summary>
        public static bool IsArchiveFile(string path)
        {
            string ext = GetNormalizedExtension(path);
            return ext switch
            {
                ".zip" or ".rar" or ".tar" or ".tgz" or ".txz" or ".bz2" or ".arj" or ".cab" or ".7z" or ".gz" or ".xz" or ".tbz2" => true,
                _ => false
            };
        }

        /// <summary>
        /// Only a ".zip" suffix picks the in-place update paths. Any other format, including one
        /// EnsureArchiveOpen opens with the zip handler, is rebuilt through
        /// RepackArchiveWithChanges.
        /// </summary>
        private bool IsZip => ArchiveFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This is true for every format, because formats other than zip are updated by rebuilding
        /// the whole archive.
        /// </summary>
        public bool CanUpdate => true;

        private static string GetNormalizedExtension(string path)
        {
            // Compound tar suffixes map to their outer compression extension, except "a.tar.gz",
            // which gives ".tgz" like "a.tgz": both are opened as the tar inside the gzip.
            if (path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)) return ".tgz";
            if (path.EndsWith(".tar.bz2", StringComparison.OrdinalIgnoreCase)) return ".bz2";
            if (path.EndsWith(".tar.xz", StringComparison.OrdinalIgnoreCase)) return ".xz";
            // Other paths get their last extension in lower case. For example, "B.ZIP" gives
            // ".zip", and a name without a dot gives "".
            return Path.GetExtension(path).ToLowerInvariant();
        }

        /// <summary>
        /// Decompresses a tar.gz into memory and closes the file, so the tar inside can be opened.
        /// </summary>
        private static Stream GunzipToMemory(Stream gzipFile)
        {
            var tar = new MemoryStream();
            using (var gz = new GZipStream(gzipFile, CompressionMode.Decompress)) gz.CopyTo(tar);
            tar.Position = 0;
            return tar;
        }

        /// <summary>
        /// Turns backslashes into slashes and strips slashes at both ends. For example,
        /// "\docs\a.txt/" gives "docs/a.txt". Null, empty or whitespace input gives "".
        /// </summary>
        private string NormalizeInternalPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            path = path.Replace('\\', '/').Trim('/');
            return path;
        }

        /// <summary>
        /// Splits only at the first "#", so a "#" inside an entry name survives. For example,
        /// "C:\a.zip#/docs\x#1.txt" gives "docs/x#1.txt". A path without "#" is normalized whole
        /// and used as the key.
        /// </summary>
        private string ExtractEntryKey(string fullPath)
        {
            if (fullPath.Contains("#"))
            {
                var parts = fullPath.Split('#', 2);
                return NormalizeInternalPath(parts[1]);
            }
            return NormalizeInternalPath(fullPath);
        }

        /// <summary>
        /// Returns the absolute target, or null when relativePath would leave baseDirectory. For
        /// base "D:\out" and "..\x" the result "D:\x" does not start with "D:\out\", so the result
        /// is null. The separator is appended first so that "D:\out2\x" is not accepted as inside
        /// "D:\out". The comparison is ordinal and case-sensitive.
        /// </summary>
        private static string? ResolvePathInside(string baseDirectory, string relativePath)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!Path.EndsInDirectorySeparator(fullBase)) fullBase += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, relativePath));
            return fullPath.StartsWith(fullBase, StringComparison.Ordinal) ? fullPath : null;
        }

        /// <summary>
        /// Adds up the declared sizes of all file entries. Directory entries count for nothing, and
        /// an empty archive gives 0.
        /// </summary>
        public long EstimateTotalExtractedSize()
        {
            lock (_lock)
            {
                EnsureArchiveOpen();
                return _archive?.Entries.Where(e => !e.IsDirectory).Sum(e => e.Size) ?? 0L;
            }
        }

        /// <summary>
        /// File items add the Size they carried from the listing, without looking the entry up
        /// again. Directory items add every file entry below them. Parent links are ignored.
        /// </summary>
        public long EstimateExtractedSize(IEnumerable<FileSystemItem> items)
        {
            lock (_lock)
            {
                EnsureArchiveOpen();
                if (_archive == null) return 0L;

                long total = 0;
                foreach (var item in items)
                {
                    if (item.IsParentLink) continue;
                    string key = ExtractEntryKey(item.FullPath);

                    if (item.IsDirectory)
                    {
                        // For key "docs" the prefix is "docs/". It matches "docs/a.txt" and
                        // "Docs/b/c.txt", but not "docs2/x". An empty key gives "/", which no
                        // trimmed entry key starts with, so such an item adds nothing.
                        string prefix = key.TrimEnd('/') + "/";
                        foreach (var entry in _archive.Entries)
                        {
                            if (entry.Key != null && !entry.IsDirectory)
                            {
                                string en = entry.Key.Replace('\\', '/').Trim('/');
                                if (en.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                    total += entry.Size;
                            }
                        }
                    }
                    else
                    {
                        total += item.Size;
                    }
                }
                return total;
            }
        }

        /// <summary>
        /// Lists exactly one folder level: a ".." link first, then one item for each direct child.
        /// Setting InternalPath here is the side effect that CurrentDirectory reflects. If ct is
        /// already cancelled, Task.Run ends the task without running the body.
        /// </summary>
        public Task<List<FileSystemItem>> GetItemsAsync(string path, CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                var items = new List<FileSystemItem>();

                lock (_lock)
                {
                    // Parse path
                    if (path.Contains("#"))
                    {
                        // Only the text after the first "#" becomes InternalPath. The archive part
                        // of the path is ignored, so the listing always comes from
                        // ArchiveFilePath.
                        var parts = path.Split('#', 2);
                        // InternalPath is set under the lock, so a listing running at the same
                        // time cannot change it before this one has listed.
                        InternalPath = NormalizeInternalPath(parts[1]);
                    }
                    else
                    {
                        InternalPath = "";
                    }

                    EnsureArchiveOpen();
                    if (_archive == null) throw new InvalidOperationException("Could not open archive.");

                    // Up link
                    string parentPath;
                    FileSystemType parentType;
                    // At the archive root, ".." leaves the archive for the folder that contains
                    // it, as a local path. "C:\\" is the fallback when there is no parent
                    // directory.
                    if (string.IsNullOrEmpty(InternalPath))
                    {
                        // Go to parent folder of the archive
                        parentPath = LocalFileSystemProvider.NormalizeLocalPath(Path.GetDirectoryName(ArchiveFilePath) ?? "C:\\");
                        parentType = FileSystemType.Local;
                    }
                    else
                    {
                        int lastSlash = InternalPath.LastIndexOf('/');
                        // For "docs/img" the parent is "archive#docs". For "docs" there is no
                        // slash (-1), so the parent is "archive#", the root.
                        parentPath = lastSlash > 0 ? ArchiveFilePath + "#" + InternalPath.Substring(0, lastSlash) : ArchiveFilePath + "#";
                        parentType = FileSystemType.Archive;
                    }

                    items.Add(new FileSystemItem
                    {
                        Name = "..",
                        FullPath = parentPath,
                        IsDirectory = true,
                        IsParentLink = true,
                        SourceType = parentType,
                        FileTypeDescription = "Parent Directory",
                        IconKey = "folder_up"
                    });

                    // Folders are often implied only by deeper keys such as "docs/img/a.png". This
                    // set makes sure each child folder is emitted once, compared
                    // case-insensitively, whether it comes from such a key or from a directory
                    // entry.
                    var subDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string currentPrefix = string.IsNullOrEmpty(InternalPath) ? "" : InternalPath + "/";

                    foreach (var entry in _archive.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (entry.Key == null) continue;

                        string entryKey = entry.Key.Replace('\\', '/').Trim('/');
                        if (string.IsNullOrEmpty(entryKey)) continue;

                        // Keys outside the current folder are dropped. The rest lose the folder
                        // prefix. With InternalPath "docs", "docs/img/a.png" becomes "img/a.png".
                        // A "docs/" directory entry becomes empty and is skipped below.
                        if (!string.IsNullOrEmpty(currentPrefix))
                        {
                            if (!entryKey.StartsWith(currentPrefix, StringComparison.OrdinalIgnoreCase))
                                continue;
                            entryKey = entryKey.Substring(currentPrefix.Length);
                        }

                        if (string.IsNullOrEmpty(entryKey)) continue;

                        // A slash left in the key means the entry lies deeper. Only its first
                        // segment is shown, as a folder. Its dates come from the first entry found
                        // under that folder.
                        int nextSlash = entryKey.IndexOf('/');
                        if (nextSlash >= 0)
                        {
                            string subDirName = entryKey.Substring(0, nextSlash);
                            if (!subDirs.Contains(subDirName))
                            {
                                subDirs.Add(subDirName);
                                string fullSubDir = string.IsNullOrEmpty(InternalPath) ? subDirName : InternalPath + "/" + subDirName;
                                items.Add(new FileSystemItem
                                {
                                    Name = subDirName,
                                    FullPath = ArchiveFilePath + "#" + fullSubDir,
                                    IsDirectory = true,
                                    CreationTime = entry.CreatedTime,
                                    LastModifiedTime = entry.LastModifiedTime,
                                    SourceType = FileSystemType.Archive,
                                    FileTypeDescription = "Archive Folder",
                                    IconKey = "folder"
                                });
                            }
                        }
                        else
                        {
                            // A directory entry with no slash left is a direct child folder. It
                            // goes through the same set, so it is not duplicated when deeper keys
                            // have already produced it.
                            if (entry.IsDirectory)
                            {
                                if (!subDirs.Contains(entryKey))
                                {
                                    subDirs.Add(entryKey);
                                    string fullSubDir = string.IsNullOrEmpty(InternalPath) ? entryKey : InternalPath + "/" + entryKey;
                                    items.Add(new FileSystemItem
                                    {
                                        Name = entryKey,
                                        FullPath = ArchiveFilePath + "#" + fullSubDir,
                                        IsDirectory = true,
                                        CreationTime = entry.CreatedTime,
                                        LastModifiedTime = entry.LastModifiedTime,
                                        SourceType = FileSystemType.Archive,
                                        FileTypeDescription = "Archive Folder",
                                        IconKey = "folder"
                                    });
                                }
                            }
                            else
                            {
                                // A direct file child. The description is built from the
                                // extension, so "a.txt" gives "TXT File (in archive)" and a file
                                // without an extension gives " File (in archive)". CompressedSize
                                // falls back to Size when the handler reports 0 or less.
                                string fullFile = string.IsNullOrEmpty(InternalPath) ? entryKey : InternalPath + "/" + entryKey;
                                string ext = Path.GetExtension(entryKey).TrimStart('.');
                                items.Add(new FileSystemItem
                                {
                                    Name = entryKey,
                                    FullPath = ArchiveFilePath + "#" + fullFile,
                                    Extension = ext,
                                    Size = entry.Size,
                                    CompressedSize = entry.CompressedSize > 0 ? entry.CompressedSize : entry.Size,
                                    IsDirectory = false,
                                    CreationTime = entry.CreatedTime,
                                    LastModifiedTime = entry.LastModifiedTime,
                                    SourceType = FileSystemType.Archive,
                                    FileTypeDescription = ext.ToUpperInvariant() + " File (in archive)",
                                    IconKey = "file"
                                });
                            }
                        }
                    }
                }

                return items;
            }, ct);
        }

        /// <summary>
        /// Returns the whole entry copied into a MemoryStream at position 0, and the caller owns
        /// it. The entry stream is closed before the lock is released, so the caller never reads
        /// through the shared handle.
        /// </summary>
        public Task<Stream> OpenReadAsync(string path, CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                string entryKey = ExtractEntryKey(path);
                lock (_lock)
                {
                    EnsureArchiveOpen();
                    // The key must match exactly, case-sensitively, after the entry key is
                    // normalized the same way. A folder that exists only because of deeper keys
                    // has no entry here and raises FileNotFoundException.
                    var entry = _archive?.Entries.FirstOrDefault(e => e.Key?.Replace('\\', '/').Trim('/') == entryKey);
                    if (entry == null) throw new FileNotFoundException($"Entry '{entryKey}' not found in archive {ArchiveFilePath}");

                    var ms = new MemoryStream();
                    using (var entryStr = entry.OpenEntryStream())
                    {
                        entryStr.CopyTo(ms);
                        ms.Position = 0;
                        return (Stream)ms;
                    }
                }
            }, ct);
        }

        /// <summary>
        /// Writes one entry to a local file. The destination is overwritten, and its parent folder
        /// is created when it is missing. The lock is held for the whole copy.
        /// </summary>
        public async Task ExtractEntryAsync(string entryKey, string destinationFilePath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            await Task.Run(() =>
            {
                string normKey = ExtractEntryKey(entryKey);
                lock (_lock)
                {
                    EnsureArchiveOpen();
                    var entry = _archive?.Entries.FirstOrDefault(e => e.Key?.Replace('\\', '/').Trim('/') == normKey);
                    if (entry == null) throw new FileNotFoundException($"Entry '{normKey}' not found");

                    string? destDir = Path.GetDirectoryName(destinationFilePath);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    using (var entryStr = entry.OpenEntryStream())
                    using (var fs = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
                    {
                        entryStr.CopyTo(fs);
                    }
                }
            }, ct);
        }

        /// <summary>
        /// Runs in two passes. First it turns the selected items into (entry key, local relative
        /// path) pairs, then it copies them. It returns the local path and entry key of each file
        /// written. Entries that cannot be found, and paths that would leave destinationDirectory,
        /// are skipped and left out of the result.
        /// </summary>
        public async Task<List<(string localPath, string entryKey)>> ExtractItemsToDirectoryAsync(IEnumerable<FileSystemItem> items, string destinationDirectory, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            var result = new List<(string, string)>();
            await Task.Run(() =>
            {
                lock (_lock)
                {
                    EnsureArchiveOpen();
                    if (_archive == null) throw new InvalidOperationException("Nelze otevřít archiv.");

                    if (!Directory.Exists(destinationDirectory))
                        Directory.CreateDirectory(destinationDirectory);

                    // Pairing keys with relative paths first gives the total byte count before any
                    // copying starts, so progress can report a fixed TotalBytes.
                    var filesToExtract = new List<(string Key, string RelPath)>();

                    foreach (var item in items)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (item.IsParentLink) continue;

                        string key = ExtractEntryKey(item.FullPath);
                        if (item.IsDirectory)
                        {
                            string prefix = key.TrimEnd('/') + "/";
                            foreach (var entry in _archive.Entries)
                            {
                                if (entry.Key != null && !entry.IsDirectory)
                                {
                                    string ek = entry.Key.Replace('\\', '/').Trim('/');
                                    if (ek.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // key has no trailing slash, so cutting key.Length
                                        // characters leaves a leading "/" that TrimStart removes.
                                        // For item "docs" and entry "docs/img/a.png" this gives
                                        // rel "img/a.png" and the local path "docs\img\a.png".
                                        string rel = ek.Substring(key.Length).TrimStart('/');
                                        filesToExtract.Add((ek, Path.Combine(item.Name, rel.Replace('/', Path.DirectorySeparatorChar))));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A single file lands directly under the destination, under its listed
                            // Name, without its archive folders.
                            filesToExtract.Add((key, item.Name));
                        }
                    }

                    // Each pair's entry is looked up again to read its declared size. Keys with no
                    // matching entry add nothing to the total.
                    long total = filesToExtract.Select(f => _archive.Entries.FirstOrDefault(e => e.Key?.Replace('\\', '/').Trim('/') == f.Key)).Where(e => e != null).Sum(e => e!.Size);
                    long processed = 0;
                    var sw = Stopwatch.StartNew();

                    foreach (var file in filesToExtract)
                    {
                        ct.ThrowIfCancellationRequested();
                        var entry = _archive.Entries.FirstOrDefault(e => e.Key?.Replace('\\', '/').Trim('/') == file.Key);
                        if (entry == null) continue;

                        string? localDest = ResolvePathInside(destinationDirectory, file.RelPath);
                        if (localDest == null) continue;
                        string? dir = Path.GetDirectoryName(localDest);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        using (var entryStr = entry.OpenEntryStream())
                        using (var fs = new FileStream(localDest, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            byte[] buffer = new byte[65536];
                            int bytesRead;
                            while ((bytesRead = entryStr.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                fs.Write(buffer, 0, bytesRead);
                                processed += bytesRead;
                                // Progress is reported after every chunk of up to 64 KiB. Speed
                                // stays 0 until 0.1 s has passed, so that tiny elapsed times do
                                // not give huge rates. For example, 50 MiB after 2 s gives 25
                                // MiB/s.
                                progress?.Report(new OperationProgress { OperationName = "Rozbalování z archivu...", CurrentItemName = file.RelPath, BytesTransferred = processed, TotalBytes = total, SpeedBytesPerSec = sw.Elapsed.TotalSeconds > 0.1 ? (long)(processed / sw.Elapsed.TotalSeconds) : 0 });
                            }
                        }
                        result.Add((localDest, file.Key));
                    }
                }
            }, ct);
            // The list is filled inside the task, and it is returned only after the task has
            // finished.
            return result;
        }

        /// <summary>
        /// Extracts every file entry under destinationDirectory, keeping the archive's folder
        /// layout. Existing files are overwritten.
        /// </summary>
        public async Task ExtractAllAsync(string destinationDirectory, IProgress<OperationProgress>? progress = null, Action<string, int, long>? onScan = null, CancellationToken ct = default)
        {
            await Task.Run(async () =>
            {
                // Special case: .tar.gz or .tgz archives
                if (ArchiveFilePath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || 
                    ArchiveFilePath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(destinationDirectory))
                        Directory.CreateDirectory(destinationDirectory);
                    
                    // Use native .NET Core GZipStream and TarFile.ExtractToDirectory for direct extraction
                    using var fileStream = File.OpenRead(ArchiveFilePath);
                    // For .tar.gz and .tgz, the file is read straight from disk and decompressed
                    // as it streams. The shared handle and the lock are not used. No progress is
                    // reported, and existing files are overwritten (the true argument).
                    using var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress);
                    TarFile.ExtractToDirectory(gzipStream, destinationDirectory, true);
                    return;
                }

                lock (_lock)
                {
                    EnsureArchiveOpen();
                    if (_archive == null) throw new InvalidOperationException("Nelze otevřít archiv.");

                    // Directory entries are left out because folders are created from the file
                    // paths below. Keyless entries are also left out, so the total counts only
                    // bytes that will be written.
                    var entries = _archive.Entries.Where(e => !e.IsDirectory && !string.IsNullOrEmpty(e.Key)).ToList();
                    long total = entries.Sum(e => e.Size);
                    long processed = 0;
                    var sw = Stopwatch.StartNew();

                    for (int i = 0; i < entries.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var entry = entries[i];
                        if (string.IsNullOrEmpty(entry.Key)) continue;

                        string rel = entry.Key.Replace('\\', '/').Trim('/');

                        // Entries whose path would leave the destination are skipped and add
                        // nothing to processed.
                        string? dest = ResolvePathInside(destinationDirectory, rel.Replace('/', Path.DirectorySeparatorChar));
                        if (dest == null) continue;
                        string? dir = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        using (var entryStr = entry.OpenEntryStream())
                        using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            byte[] buffer = new byte[65536];
                            int bytesRead;
                            while ((bytesRead = entryStr.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                fs.Write(buffer, 0, bytesRead);
                                processed += bytesRead;
                                progress?.Report(new OperationProgress { OperationName = "Rozbalování archivu...", CurrentItemName = entry.Key, BytesTransferred = processed, TotalBytes = total, SpeedBytesPerSec = sw.Elapsed.TotalSeconds > 0.1 ? (long)(processed / sw.Elapsed.TotalSeconds) : 0 });
                            }
                        }
                    }
                }
            }, ct);
        }

        // === WRITABLE OPERATIONS ===

        public async Task AddFilesToArchiveAsync(IEnumerable<(string LocalPath, string EntryPath)> files, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            // The sequence is copied into a list first, because it is read again inside the task.
            // An empty list returns before the handle is closed.
            var fileList = files.ToList();
            if (fileList.Count == 0) return;

            await Task.Run(() =>
            {
                lock (_lock)
                {
                    // The shared handle must be released before the file is rewritten, because
                    // both writers open the file exclusively or replace it.
                    Dispose();

                    if (IsZip)
                    {
                        AddToZipUpdate(fileList, progress, ct);
                    }
                    else
                    {
                        RepackArchiveWithChanges(fileList, null, progress, ct);
                    }

                    // Reopening right after the write means later reads see the new content. If
                    // the write throws, the handle stays closed until the next read reopens it.
                    EnsureArchiveOpen();
                }
            }, ct);
        }

        public async Task DeleteEntriesAsync(IEnumerable<string> entryKeys, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            // Keys are normalized and compared case-insensitively, so "arc#Docs\" and "docs" count
            // as one key. An empty set returns without touching the file.
            var keySet = new HashSet<string>(entryKeys.Select(k => NormalizeInternalPath(ExtractEntryKey(k))), StringComparer.OrdinalIgnoreCase);
            if (keySet.Count == 0) return;

            await Task.Run(() =>
            {
                lock (_lock)
                {
                    Dispose();

                    if (IsZip)
                    {
                        DeleteFromZipUpdate(keySet, progress, ct);
                    }
                    else
                    {
                        RepackArchiveWithChanges(null, keySet, progress, ct);
                    }

                    EnsureArchiveOpen();
                }
            }, ct);
        }

        /// <summary>
        /// Adds each existing local file as a zip entry, replacing an entry of the same name.
        /// Missing local files are skipped.
        /// </summary>
        private void AddToZipUpdate(List<(string LocalPath, string EntryPath)> fileList, IProgress<OperationProgress>? progress, CancellationToken ct)
        {
            // The total counts only local files that exist now, matching the files the loop below
            // will actually copy.
            long total = fileList.Sum(f => File.Exists(f.LocalPath) ? new FileInfo(f.LocalPath).Length : 0);
            long processed = 0;
            var sw = Stopwatch.StartNew();

            // When there is no archive yet, Create mode builds a new one at that path. The 256 KiB
            // buffer is only the FileStream buffer size.
            ZipArchiveMode mode = File.Exists(ArchiveFilePath) ? ZipArchiveMode.Update : ZipArchiveMode.Create;
            using (var fs = new FileStream(ArchiveFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 262144))
            using (var archive = new System.IO.Compression.ZipArchive(fs, mode))
            {
                foreach (var (localPath, entryPath) in fileList)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!File.Exists(localPath)) continue;

                    string normEntry = entryPath.Replace('\\', '/');

                    // Remove existing entry case-insensitively if exists
                    var existing = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), normEntry, StringComparison.OrdinalIgnoreCase));
                    // The match ignores case and slash direction. Adding "Docs/A.txt" therefore
                    // replaces "docs\a.txt" instead of adding a second entry.
                    existing?.Delete();

                    // Because of "using var" inside the loop, the entry stream and the source file
                    // close at the end of each iteration, before the next entry is created.
                    using var entryStream = archive.CreateEntry(normEntry, CompressionLevel.Optimal).Open();
                    using var srcFs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
                    byte[] buffer = new byte[65536];
                    int bytesRead;
                    while ((bytesRead = srcFs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        entryStream.Write(buffer, 0, bytesRead);
                        processed += bytesRead;
                        if (progress != null)
                        {
                            progress.Report(new OperationProgress { OperationName = "Přidávání do archivu...", CurrentItemName = normEntry, BytesTransferred = processed, TotalBytes = total, SpeedBytesPerSec = sw.Elapsed.TotalSeconds > 0.1 ? (long)(processed / sw.Elapsed.TotalSeconds) : 0 });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes every entry whose normalized name equals a key, and every entry that lies under
        /// a key used as a folder. For key "docs", this removes "docs", "docs/" and "docs/a.txt",
        /// but not "docs2.txt".
        /// </summary>
        private void DeleteFromZipUpdate(HashSet<string> keySet, IProgress<OperationProgress>? progress, CancellationToken ct)
        {
            using (var fs = new FileStream(ArchiveFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new System.IO.Compression.ZipArchive(fs, ZipArchiveMode.Update))
            {
                // The matches are collected into a list before any deletion, because deleting
                // while enumerating archive.Entries would change the collection during the loop.
                var toDelete = archive.Entries.Where(e => keySet.Contains(NormalizeInternalPath(e.FullName)) || keySet.Any(k => NormalizeInternalPath(e.FullName).StartsWith(k.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))).ToList();
                foreach (var entry in toDelete)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(new OperationProgress { OperationName = "Mazání z archivu...", CurrentItemName = entry.FullName });
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Rebuilds the archive with entries removed and files added. Either list may be null. The
        /// original is replaced only after the new archive has been written completely, so a
        /// failure before that leaves it untouched.
        /// </summary>
        private void RepackArchiveWithChanges(List<(string LocalPath, string EntryPath)>? filesToAdd, HashSet<string>? entriesToDelete, IProgress<OperationProgress>? progress, CancellationToken ct)
        {
            // A fresh GUID makes each rebuild use its own temporary folder under the system temp
            // path.
            string tmpDir = Path.Combine(Path.GetTempPath(), "mycmd_repack_" + Guid.NewGuid());
            // The new archive is built next to the original, under the same name plus
            // ".repack.tmp". The move below then stays on the same volume.
            string tmpNewArchive = ArchiveFilePath + ".repack.tmp";

            try
            {
                Directory.CreateDirectory(tmpDir);

                // Extract existing entries to tmpDir
                if (File.Exists(ArchiveFilePath))
                {
                    // With no archive file yet, the rebuild starts from an empty folder, so only
                    // the added files end up in the result.
                    ExtractArchiveToTmpForRepack(tmpDir, entriesToDelete, progress, ct);
                }

                // Add new files to tmpDir
                if (filesToAdd != null)
                {
                    foreach (var (localPath, entryPath) in filesToAdd)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (!File.Exists(localPath)) continue;

                        string normEntry = entryPath.Replace('\\', '/').TrimStart('/');
                        string destTmp = Path.Combine(tmpDir, normEntry.Replace('/', Path.DirectorySeparatorChar));
                        string? destDir = Path.GetDirectoryName(destTmp);
                        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                            Directory.CreateDirectory(destDir);

                        // Copying with overwrite lets an added file replace an extracted entry at
                        // the same path.
                        File.Copy(localPath, destTmp, true);
                    }
                }

                // Zip/Tar up tmpDir into tmpNewArchive
                CreatePackedArchiveFromDirectory(tmpDir, tmpNewArchive, progress, ct);

                // Replace original
                File.Delete(ArchiveFilePath);
                // The original is deleted before the move, because File.Move without an overwrite
                // flag fails when the target exists.
                File.Move(tmpNewArchive, ArchiveFilePath);
            }
            finally
            {
                // Cleanup errors are swallowed, so they cannot hide the exception or the result of
                // the rebuild.
                try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
                try { if (File.Exists(tmpNewArchive)) File.Delete(tmpNewArchive); } catch { }
            }
        }

        /// <summary>
        /// Opens its own handle, separate from the shared one that the caller has just closed, and
        /// picks the handler the same way EnsureArchiveOpen does. Every file entry not marked for
        /// deletion is written under tmpDir.
        /// </summary>
        private void ExtractArchiveToTmpForRepack(string tmpDir, HashSet<string>? entriesToDelete, IProgress<OperationProgress>? progress, CancellationToken ct)
        {
            string ext = GetNormalizedExtension(ArchiveFilePath);
            using var fs = ext == ".tgz" ? GunzipToMemory(File.OpenRead(ArchiveFilePath)) : File.OpenRead(ArchiveFilePath);
            IArchive archive = ext switch
            {
                ".zip" => SharpCompress.Archives.Zip.ZipArchive.OpenArchive(fs, null),
                ".rar" or ".7z" => ArchiveFactory.OpenArchive(fs, null),
                ".tar" or ".tgz" => SharpCompress.Archives.Tar.TarArchive.OpenArchive(fs, null),
                ".gz" => SharpCompress.Archives.GZip.GZipArchive.OpenArchive(fs, null),
                _ => SharpCompress.Archives.Zip.ZipArchive.OpenArchive(fs, null)
            };

            using (archive)
            {
                foreach (var entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // Directory entries are not copied. A folder therefore survives the rebuild
                    // only through files stored under it.
                    if (entry.IsDirectory || entry.Key == null) continue;

                    string normKey = NormalizeInternalPath(entry.Key);
                    if (string.IsNullOrEmpty(normKey)) continue;

                    // If scheduled for deletion, skip extraction
                    if (entriesToDelete != null && entriesToDelete.Any(d => normKey == d || normKey.StartsWith(d.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // Entries whose path would leave tmpDir are dropped from the rebuilt archive.
                    string? destTmp = ResolvePathInside(tmpDir, normKey.Replace('/', Path.DirectorySeparatorChar));
                    if (destTmp == null) continue;
                    string? destDir = Path.GetDirectoryName(destTmp);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    using (var entryStream = entry.OpenEntryStream())
                    using (var fsDest = new FileStream(destTmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        entryStream.CopyTo(fsDest);
                        progress?.Report(new OperationProgress { OperationName = "Přebalování archivu...", CurrentItemName = normKey });
                    }
                }
            }
        }

        /// <summary>
        /// The output format follows ArchiveFilePath alone. .tar.gz and .tgz give a gzipped tar,
        /// .tar gives a plain tar, and every other extension gives a zip.
        /// </summary>
        private void CreatePackedArchiveFromDirectory(string tmpDir, string newArchivePath, IProgress<OperationProgress>? progress, CancellationToken ct)
        {
            bool isTarGz = ArchiveFilePath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || ArchiveFilePath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);
            bool isTar = ArchiveFilePath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase);

            var files = new System.IO.DirectoryInfo(tmpDir).GetFiles("*", SearchOption.AllDirectories);
            // This assumes tmpDir has no trailing separator, which holds for the Path.Combine
            // result passed in. For tmpDir "/tmp/r" and file "/tmp/r/docs/a.txt" the cut gives
            // "docs/a.txt".
            int prefixLen = tmpDir.Length + 1;

            if (isTarGz)
            {
                // The using declarations dispose in reverse order: the TarWriter first, which ends
                // the tar, then the gzip stream, then the file. Changing that order would cut the
                // archive short.
                using var fs = File.Create(newArchivePath);
                using var gz = new GZipStream(fs, CompressionLevel.Optimal, leaveOpen: false);
                using var tw = new TarWriter(gz);
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    string rel = file.FullName.Substring(prefixLen).Replace('\\', '/');
                    tw.WriteEntry(file.FullName, rel);
                    progress?.Report(new OperationProgress { OperationName = "Vytváření archivu...", CurrentItemName = rel });
                }
            }
            else if (isTar)
            {
                using var fs = File.Create(newArchivePath);
                using var tw = new TarWriter(fs);
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    string rel = file.FullName.Substring(prefixLen).Replace('\\', '/');
                    tw.WriteEntry(file.FullName, rel);
                    progress?.Report(new OperationProgress { OperationName = "Vytváření archivu...", CurrentItemName = rel });
                }
            }
            else // .zip or others
            {
                // Entries are compressed at Optimal level. Folders appear only as parts of file
                // names.
                using var fs = File.Create(newArchivePath);
                using var zip = new System.IO.Compression.ZipArchive(fs, ZipArchiveMode.Create);
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    string rel = file.FullName.Substring(prefixLen).Replace('\\', '/');
                    zip.CreateEntryFromFile(file.FullName, rel, CompressionLevel.Optimal);
                    progress?.Report(new OperationProgress { OperationName = "Vytváření archivu...", CurrentItemName = rel });
                }
            }
        }

        /// <summary>
        /// The key is taken from entryPath after the "#", and the file is added through the same
        /// path as AddFilesToArchiveAsync. An existing zip entry of that name is replaced; in other
        /// formats the copied file overwrites it during the rebuild.
        /// </summary>
        public Task UpdateEntryFromFileAsync(string entryPath, string localFilePath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            string key = ExtractEntryKey(entryPath);
            return AddFilesToArchiveAsync(new[] { (localFilePath, key) }, progress, ct);
        }

        /// <summary>
        /// The method is not async, so the exception is thrown at the call itself rather than
        /// stored in a returned task.
        /// </summary>
        public Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default)
        {
            throw new NotSupportedException("Použijte AddFilesToArchiveAsync pro přidávání souborů do archivu.");
        }

        /// <summary>
        /// Nothing is written. The listing builds folders only from entry keys, so a folder
        /// "created" here does not show until a file is added under it.
        /// </summary>
        public Task CreateDirectoryAsync(string path, CancellationToken ct = default)
        {
            return Task.CompletedTask; // Archives store directories implicitly
        }

        /// <summary>
        /// DeleteEntriesAsync also treats the key as a folder prefix, so a path naming a folder
        /// removes everything under it too.
        /// </summary>
        public async Task DeleteFileAsync(string path, CancellationToken ct = default)
        {
            await DeleteEntriesAsync(new[] { path }, null, ct);
        }

        /// <summary>
        /// Entry keys are collected under the lock. The awaited deletion happens after the lock is
        /// released, because C# does not allow await inside a lock block. For "arc#docs" the prefix
        /// is "docs/", and "docs" itself is also matched.
        /// </summary>
        public async Task DeleteDirectoryAsync(string path, bool recursive = true, CancellationToken ct = default)
        {
            string prefix = NormalizeInternalPath(ExtractEntryKey(path)).TrimEnd('/') + "/";
            var keys = new List<string>();
            lock (_lock)
            {
                EnsureArchiveOpen();
                if (_archive == null) return;
                foreach (var entry in _archive.Entries)
                {
                    if (entry.Key != null)
                    {
                        string ek = NormalizeInternalPath(entry.Key);
                        if (ek.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || ek == prefix.TrimEnd('/'))
                            keys.Add(ek);
                    }
                }
            }
            // A folder with no entries, for example one only implied by the listing, changes
            // nothing, and the archive file is not rewritten.
            if (keys.Count > 0)
            {
                await DeleteEntriesAsync(keys, null, ct);
            }
        }

        /// <summary>
        /// The exception is thrown synchronously, at the call.
        /// </summary>
        public Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default)
        {
            throw new NotSupportedException("Přejmenování v archivu není podporováno — použijte kopírování + smazání.");
        }

        /// <summary>
        /// The answer is true for any path, without opening the archive.
        /// </summary>
        public Task<bool> ExistsAsync(string path, CancellationToken ct = default)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and returns an already finished task. Only an
        /// entry whose normalized key matches exactly is found. A folder implied only by deeper
        /// keys gives null. CompressedSize is reported as the handler gives it, without the
        /// fallback that the listing uses.
        /// </summary>
        public Task<FileSystemItem?> GetItemAsync(string path, CancellationToken ct = default)
        {
            string key = ExtractEntryKey(path);
            lock (_lock)
            {
                EnsureArchiveOpen();
                var entry = _archive?.Entries.FirstOrDefault(e => e.Key?.Replace('\\', '/').Trim('/') == key);
                if (entry != null)
                {
                    return Task.FromResult<FileSystemItem?>(new FileSystemItem
                    {
                        Name = Path.GetFileName(key),
                        FullPath = ArchiveFilePath + "#" + key,
                        Size = entry.Size,
                        CompressedSize = entry.CompressedSize,
                        IsDirectory = entry.IsDirectory,
                        LastModifiedTime = entry.LastModifiedTime,
                        SourceType = FileSystemType.Archive
                    });
                }
            }
            return Task.FromResult<FileSystemItem?>(null);
        }

        /// <summary>
        /// "Copy" means extracting the entry to the local destinationPath, which is overwritten.
        /// </summary>
        public Task CopyFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            return ExtractEntryAsync(sourcePath, destinationPath, progress, ct);
        }

        /// <summary>
        /// The exception is thrown synchronously, at the call.
        /// </summary>
        public Task MoveFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            throw new NotSupportedException();
        }

        // === PACKING ARCHIVES ===

        public static async Task CreateZipArchiveAsync(string archivePath, IEnumerable<string> fileOrDirPaths, IProgress<OperationProgress>? progress = null, Action<string, int, long>? onScanFolder = null, CancellationToken ct = default)
        {
            // First it scans the inputs into a flat list of files with entry names and sizes. Then
            // it writes a new zip at archivePath, overwriting any existing file. Paths that are
            // neither a file nor a folder are ignored. With no files at all, an empty zip is still
            // written.
            await Task.Run(() =>
            {
                var filesToAdd = new List<(string FullPath, string RelativeName, long Size)>();
                long totalSize = 0;

                foreach (var path in fileOrDirPaths)
                {
                    ct.ThrowIfCancellationRequested();
                    // A single file is stored under its bare name, without its folders.
                    if (File.Exists(path))
                    {
                        var fi = new FileInfo(path);
                        filesToAdd.Add((fi.FullName, fi.Name, fi.Length));
                        totalSize += fi.Length;
                        // onScanFolder gets the folder being scanned, the number of files found so
                        // far, and their total size.
                        onScanFolder?.Invoke(Path.GetDirectoryName(fi.FullName) ?? "", filesToAdd.Count, totalSize);
                    }
                    else if (Directory.Exists(path))
                    {
                        var di = new DirectoryInfo(path);
                        // Relative names keep the selected folder's own name. "C:\data\photos"
                        // with parent "C:\data" (7 chars + 1) gives "photos/x.jpg", and "C:\photos"
                        // with parent "C:\" (its separator counted once) too. A drive root has no
                        // parent, so its entries start below the root.
                        int basePathLen = di.Parent != null ? di.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1 : di.FullName.Length;

                        // An explicit stack walks the tree without recursion. Folders are
                        // therefore visited in last-pushed-first order, not alphabetically.
                        var stack = new Stack<DirectoryInfo>();
                        stack.Push(di);
                        while (stack.Count > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            var current = stack.Pop();
                            onScanFolder?.Invoke(current.FullName, filesToAdd.Count, totalSize);
                            // A folder that cannot be enumerated is skipped quietly, including any
                            // files after the point where enumeration failed.
                            try
                            {
                                foreach (var sub in current.EnumerateDirectories())
                                {
                                    stack.Push(sub);
                                }
                                foreach (var fileInCurrent in current.EnumerateFiles())
                                {
                                    ct.ThrowIfCancellationRequested();
                                    string rel = fileInCurrent.FullName.Substring(basePathLen).Replace('\\', '/');
                                    filesToAdd.Add((fileInCurrent.FullName, rel, fileInCurrent.Length));
                                    totalSize += fileInCurrent.Length;
                                }
                            }
                            catch { }
                        }
                    }
                }

                HardwareAccelerationHelper.Initialize();
                // The processor count sets both the parallel read limit and the batch size, and it
                // also appears in the progress label.
                int cpuCount = Environment.ProcessorCount;
                // The level chosen in the settings: "Fastest", "Smallest" or anything else for
                // Optimal.
                var level = SettingsManager.Instance.Current.DefaultCompressionLevel switch
                {
                    "Fastest" => CompressionLevel.Fastest,
                    "Smallest" => CompressionLevel.SmallestSize,
                    _ => CompressionLevel.Optimal
                };

                // FileMode.Create truncates an existing file at archivePath. The 256 KiB buffer is
                // only the write buffer of the FileStream.
                using var fs = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 262144);
                using var archive = new System.IO.Compression.ZipArchive(fs, ZipArchiveMode.Create);

                long processed = 0;
                var sw = Stopwatch.StartNew();

                // With more than one file, reads run in parallel batches, while all writes to the
                // ZipArchive stay on this one thread, in scan order.
                if (filesToAdd.Count > 1)
                {
                    var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = cpuCount, CancellationToken = ct };
                    // The batch size is twice the core count, but at least 8. For example, 4 cores
                    // give 8 and 12 cores give 24.
                    int batchSize = Math.Max(cpuCount * 2, 8);
                    int batchStart = 0;

                    while (batchStart < filesToAdd.Count)
                    {
                        ct.ThrowIfCancellationRequested();
                        var batch = filesToAdd.Skip(batchStart).Take(batchSize).ToList();
                        // Each parallel read writes only its own index, so the array needs no
                        // locking, and the entries keep the batch order.
                        var bufferedChunks = new (string FullFilePath, string EntryName, long Size, byte[] Data)[batch.Count];

                        System.Threading.Tasks.Parallel.For(0, batch.Count, parallelOptions, idx =>
                        {
                            var f = batch[idx];

                            try
                            {
                                // Files under 64 MiB are read whole into memory. Peak memory is
                                // therefore about the batch size times 64 MiB; for example, 16 ×
                                // 64 MiB = 1 GiB.
                                if (f.Size < 64 * 1024 * 1024)
                                {
                                    using var readFs = new FileStream(f.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 131072);
                                    using var destMs = new MemoryStream((int)Math.Min(f.Size, 8192));

                                    readFs.CopyTo(destMs);
                                    bufferedChunks[idx] = (f.FullPath, f.RelativeName, f.Size, destMs.ToArray());
                                }
                                else
                                {
                                    bufferedChunks[idx] = (f.FullPath, f.RelativeName, f.Size, Array.Empty<byte>());
                                }
                            }
                            catch
                            {
                                // A failed read is left with empty data, so the file is read again
                                // by the streaming path below. If that read also fails, the
                                // exception is raised there.
                                bufferedChunks[idx] = (f.FullPath, f.RelativeName, f.Size, Array.Empty<byte>());
                            }
                        });

                        foreach (var chunk in bufferedChunks)
                        {
                            ct.ThrowIfCancellationRequested();
                            var entry = archive.CreateEntry(chunk.EntryName, level);

                            // Empty data marks a file that was large, failed to read, or has zero
                            // bytes. Such files are streamed from disk in 128 KiB chunks instead.
                            if (chunk.Data.Length > 0)
                            {
                                using var entryStream = entry.Open();
                                entryStream.Write(chunk.Data, 0, chunk.Data.Length);
                                // For buffered files, progress adds the size recorded at scan
                                // time. For streamed files, it adds the bytes actually read.
                                processed += chunk.Size;
                            }
                            else
                            {
                                using var entryStream = entry.Open();
                                using var readFs = new FileStream(chunk.FullFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 131072);
                                byte[] buf = new byte[131072];
                                int br;
                                while ((br = readFs.Read(buf, 0, buf.Length)) > 0)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    entryStream.Write(buf, 0, br);
                                    processed += br;
                                }
                            }

                            double elapsed = sw.Elapsed.TotalSeconds;
                            progress?.Report(new OperationProgress
                            {
                                OperationName = $"Komprese ({cpuCount} CPU jader)...",
                                CurrentItemName = chunk.EntryName,
                                BytesTransferred = processed,
                                TotalBytes = totalSize,
                                SpeedBytesPerSec = elapsed > 0.1 ? (long)(processed / elapsed) : 0
                            });
                        }

                        batchStart += batchSize;
                    }
                }
                else if (filesToAdd.Count == 1)
                {
                    // A single file skips the batching and streams straight into its entry,
                    // reporting progress after each chunk.
                    var f = filesToAdd[0];

                    using var entryStream = archive.CreateEntry(f.RelativeName, level).Open();
                    using var readFs = new FileStream(f.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 131072);
                    byte[] buf = new byte[131072];
                    int br;
                    while ((br = readFs.Read(buf, 0, buf.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        entryStream.Write(buf, 0, br);
                        processed += br;

                        double elapsed = sw.Elapsed.TotalSeconds;
                        progress?.Report(new OperationProgress
                        {
                            OperationName = $"Komprese ({cpuCount} CPU jader)...",
                            CurrentItemName = f.RelativeName,
                            BytesTransferred = processed,
                            TotalBytes = totalSize,
                            SpeedBytesPerSec = elapsed > 0.1 ? (long)(processed / elapsed) : 0
                        });
                    }
                }
            }, ct);
        }

        /// <summary>
        /// Scans the inputs the same way as CreateZipArchiveAsync. It then always writes a
        /// gzip-compressed tar at Optimal level, whatever extension archivePath has. No files gives
        /// an empty tar.gz.
        /// </summary>
        public static async Task CreateTarArchiveAsync(string archivePath, IEnumerable<string> fileOrDirPaths, IProgress<OperationProgress>? progress = null, Action<string, int, long>? onScanFolder = null, CancellationToken ct = default)
        {
            await Task.Run(() =>
            {
                HardwareAccelerationHelper.Initialize();
                int cpuCount = Environment.ProcessorCount;

                var filesToAdd = new List<(string FullPath, string RelativeName, long Size)>();
                long totalSize = 0;

                foreach (var path in fileOrDirPaths)
                {
                    ct.ThrowIfCancellationRequested();
                    if (File.Exists(path))
                    {
                        var fi = new FileInfo(path);
                        filesToAdd.Add((fi.FullName, fi.Name, fi.Length));
                        totalSize += fi.Length;
                        onScanFolder?.Invoke(Path.GetDirectoryName(fi.FullName) ?? "", filesToAdd.Count, totalSize);
                    }
                    else if (Directory.Exists(path))
                    {
                        var di = new DirectoryInfo(path);
                        int basePathLen = di.Parent != null ? di.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1 : di.FullName.Length;

                        var stack = new Stack<DirectoryInfo>();
                        stack.Push(di);
                        while (stack.Count > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            var current = stack.Pop();
                            onScanFolder?.Invoke(current.FullName, filesToAdd.Count, totalSize);
                            try
                            {
                                foreach (var sub in current.EnumerateDirectories())
                                {
                                    stack.Push(sub);
                                }
                                foreach (var fileInCurrent in current.EnumerateFiles())
                                {
                                    ct.ThrowIfCancellationRequested();
                                    string rel = fileInCurrent.FullName.Substring(basePathLen).Replace('\\', '/');
                                    filesToAdd.Add((fileInCurrent.FullName, rel, fileInCurrent.Length));
                                    totalSize += fileInCurrent.Length;
                                }
                            }
                            catch { }
                        }
                    }
                }

                // FileMode.Create overwrites any existing file at archivePath. The 256 KiB value
                // is only the FileStream buffer size.
                using var fs = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 262144);
                // Use native .NET GZipStream with optimal compression!
                using var gz = new GZipStream(fs, CompressionLevel.Optimal, leaveOpen: false);
                // The using declarations dispose the TarWriter before the gzip stream and the gzip
                // stream before the file. That order ends the tar and flushes the compressed data.
                using var tw = new TarWriter(gz);

                long processed = 0;
                var sw = Stopwatch.StartNew();

                for (int i = 0; i < filesToAdd.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var f = filesToAdd[i];

                    tw.WriteEntry(f.FullPath, f.RelativeName);
                    // WriteEntry reads the file from disk itself. Progress therefore moves by the
                    // size recorded at scan time, once per file.
                    processed += f.Size;

                    double elapsed = sw.Elapsed.TotalSeconds;
                    progress?.Report(new OperationProgress
                    {
                        OperationName = $"Komprese TAR.GZ ({cpuCount} jader CPU)...",
                        CurrentItemName = f.RelativeName,
                        BytesTransferred = processed,
                        TotalBytes = totalSize,
                        SpeedBytesPerSec = elapsed > 0.1 ? (long)(processed / elapsed) : 0
                    });
                }
            }, ct);
        }
    }
}
