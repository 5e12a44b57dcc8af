/*
 * Reads an ISO 9660 image without ever writing to it, through one DiscUtils CDReader that is
 * opened on first use and kept until Dispose. A path such as "image.iso#docs/sub" is reduced to a
 * key ("docs/sub": the part after '#', with forward slashes and no outer slashes). That key
 * becomes the reader's backslash-rooted form for each lookup. The reader and its stream are shared
 * state, so every method that touches them takes the same lock. A listing stores its key as
 * InternalPath, and every write member throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DiscUtils.Iso9660;
using CYNOVIA.Core.Models;

namespace CYNOVIA.Core.VFS
{
    /// <summary>
    /// An ISO 9660 image, read-only, through DiscUtils. Paths take the form "image.iso#dir/sub"
    /// as in the archive provider.
    /// </summary>
    public class IsoFileSystemProvider : IFileSystemProvider, IDisposable
    {
        public FileSystemType ProviderType => FileSystemType.Iso;
        public string IsoFilePath { get; }
        public string InternalPath { get; private set; }
        public string CurrentDirectory => IsoFilePath + "#" + InternalPath;

        private Stream? _isoStream;
        private CDReader? _reader;
        private readonly object _lock = new();

        public IsoFileSystemProvider(string isoFilePath, string internalPath = "")
        {
            // Local rules apply, so "c:/img/x.iso" is stored as "c:\img\x.iso"; this string is the
            // prefix of every FullPath built here.
            IsoFilePath = LocalFileSystemProvider.NormalizeLocalPath(isoFilePath);
            InternalPath = NormalizeInternalPath(internalPath);
        }

        /// <summary>
        /// null gives "", and "\docs\sub\" gives "docs/sub"; the image root is the key "".
        /// </summary>
        private static string NormalizeInternalPath(string? path) => (path ?? "").Replace('\\', '/').Trim('/');

        /// <summary>
        /// "D:\x.iso#\docs\a.txt" splits once at the first '#', leaving "\docs\a.txt", which
        /// becomes "docs/a.txt"; any later '#' stays in the key, and a string without '#' is
        /// treated as a key itself.
        /// </summary>
        private static string EntryKey(string path) => NormalizeInternalPath(path.Contains('#') ? path.Split('#', 2)[1] : path);

        /// <summary>
        /// "\docs\readme.txt;1" gives "readme.txt": the ISO 9660 version suffix is dropped.
        /// </summary>
        private static string EntryName(string readerPath)
        {
            string name = readerPath.Replace('\\', '/').TrimEnd('/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            // Only a ';' after the first character is taken as the version separator.
            int version = name.LastIndexOf(';');
            return version > 0 ? name.Substring(0, version) : name;
        }

        /// <summary>
        /// "docs/a.txt" gives "\docs\a.txt", and the root key "" gives "\".
        /// </summary>
        private static string ReaderPath(string key) => "\\" + key.Replace('/', '\\');

        private CDReader Reader()
        {
            // The image file is opened once and reused by every later call until Dispose clears
            // both fields.
            if (_reader != null) return _reader;
            // FileShare.Read lets other readers open the image while it is held here.
            _isoStream = File.Open(IsoFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return _reader = new CDReader(_isoStream, true);
        }

        /// <summary>
        /// Matches both the bare image ("x.ISO") and paths inside it ("x.iso#docs"), ignoring case.
        /// </summary>
        public bool CanHandle(string path) =>
            path.Contains(".iso#", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);

        private FileSystemItem ToItem(CDReader reader, string key, bool isDir)
        {
            // The name is the key's last segment: "docs/a.txt" gives "a.txt".
            string rp = ReaderPath(key), name = key.Substring(key.LastIndexOf('/') + 1);
            return new FileSystemItem
            {
                Name = name,
                FullPath = IsoFilePath + "#" + key,
                Extension = isDir ? "" : Path.GetExtension(name),
                Size = isDir ? 0 : reader.GetFileLength(rp),
                IsDirectory = isDir,
                LastModifiedTime = reader.GetLastWriteTime(rp),
                SourceType = FileSystemType.Iso,
                FileTypeDescription = isDir ? "ISO Folder" : "File (in ISO)",
                IconKey = isDir ? "folder" : "file"
            };
        }

        public Task<List<FileSystemItem>> GetItemsAsync(string path, CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    var reader = Reader();
                    // The image's own path, without '#', lists its root.
                    string key = path.Contains('#') ? EntryKey(path) : "";
                    // Child keys are prefix plus entry name, so "docs" with entry "a.txt" gives
                    // "docs/a.txt", and the root gives "a.txt".
                    string prefix = key == "" ? "" : key + "/";
                    int slash = key.LastIndexOf('/');
                    var items = new List<FileSystemItem>
                    {
                        new FileSystemItem
                        {
                            // Key "docs/sub" (slash 4) links up to "x.iso#docs"; key "docs" (slash
                            // -1) links to "x.iso#", the image root; the root links to the folder
                            // holding the image, as a Local item so the pane leaves the image.
                            Name = "..",
                            FullPath = key == "" ? Path.GetDirectoryName(IsoFilePath) ?? "" : IsoFilePath + "#" + (slash > 0 ? key.Substring(0, slash) : ""),
                            IsDirectory = true,
                            IsParentLink = true,
                            SourceType = key == "" ? FileSystemType.Local : FileSystemType.Iso,
                            FileTypeDescription = "Parent Directory",
                            IconKey = "folder_up"
                        }
                    };
                    // Folders come before files, and both have their version suffix stripped by
                    // EntryName.
                    foreach (var dir in reader.GetDirectories(ReaderPath(key)))
                        items.Add(ToItem(reader, prefix + EntryName(dir), true));
                    foreach (var file in reader.GetFiles(ReaderPath(key)))
                        items.Add(ToItem(reader, prefix + EntryName(file), false));
                    // Set only after both listings succeed, so a reader error leaves the previous
                    // InternalPath.
                    InternalPath = key;
                    return items;
                }
            }, ct);
        }

        public Task<FileSystemItem?> GetItemAsync(string path, CancellationToken ct = default)
        {
            // Runs synchronously under the lock and returns a finished task; files are tested
            // before folders, and a key that is neither gives null.
            lock (_lock)
            {
                var reader = Reader();
                string key = EntryKey(path);
                if (reader.FileExists(ReaderPath(key))) return Task.FromResult<FileSystemItem?>(ToItem(reader, key, false));
                return Task.FromResult(reader.DirectoryExists(ReaderPath(key)) ? ToItem(reader, key, true) : null);
            }
        }

        /// <summary>
        /// The file is copied into memory, so the stream does not share the image's handle.
        /// </summary>
        public Task<Stream> OpenReadAsync(string path, CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    var ms = new MemoryStream();
                    // The whole entry is copied while the lock is held, so memory use equals the
                    // file's size.
                    using (var s = Reader().OpenFile(ReaderPath(EntryKey(path)), FileMode.Open)) s.CopyTo(ms);
                    // The stream is rewound so the caller reads from the first byte.
                    ms.Position = 0;
                    return (Stream)ms;
                }
            }, ct);
        }

        public Task<bool> ExistsAsync(string path, CancellationToken ct = default)
        {
            lock (_lock)
            {
                string rp = ReaderPath(EntryKey(path));
                // Exists matches files and folders alike.
                return Task.FromResult(Reader().Exists(rp));
            }
        }

        public async Task CopyFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default)
        {
            await using var source = await OpenReadAsync(sourcePath, ct);
            // The destination is a local file path; File.Create replaces an existing file there.
            await using var target = File.Create(destinationPath);
            await source.CopyToAsync(target, ct);
        }

        private static Exception ReadOnly() => new NotSupportedException("Obraz ISO je pouze pro čtení.");
        /// <summary>
        /// An expression-bodied throw raises the exception at the call itself, not through a
        /// faulted Task.
        /// </summary>
        public Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default) => throw ReadOnly();
        public Task CreateDirectoryAsync(string path, CancellationToken ct = default) => throw ReadOnly();
        public Task DeleteFileAsync(string path, CancellationToken ct = default) => throw ReadOnly();
        public Task DeleteDirectoryAsync(string path, bool recursive = true, CancellationToken ct = default) => throw ReadOnly();
        public Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default) => throw ReadOnly();
        public Task MoveFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default) => throw ReadOnly();

        public void Dispose()
        {
            // Taking the lock keeps Dispose from closing the reader during a listing or a read;
            // the nulled fields make a later call reopen the image.
            lock (_lock)
            {
                _reader?.Dispose();
                _isoStream?.Dispose();
                _reader = null;
                _isoStream = null;
            }
        }
    }
}
