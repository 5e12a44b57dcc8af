/*
 * Lists and changes local disk contents through System.IO, passing every incoming path through
 * NormalizeLocalPath first. GetItemsAsync lists either the ready drives (for the drive-list
 * pseudo-paths) or one folder. Either way it sets CurrentDirectory to "Drives" or to the folder's
 * normalized full path, and it filters hidden and system entries by the shared settings. CanHandle
 * leaves URLs, '#' paths and archive files to other providers. NormalizeLocalPath and
 * IsLocalDriveOrPath are public statics, and the ISO provider uses NormalizeLocalPath for its
 * image path. MoveToRecycleBin is a static operation outside the interface that picks the Windows
 * or the freedesktop trash at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;

namespace CYNOVIA.Core.VFS
{
    /// <summary>
    /// The local disks. "", "Drives" and "MyComputer" list the drives; any other path lists that
    /// folder, always starting with a ".." link. Hidden and system files follow the settings.
    /// </summary>
    public class LocalFileSystemProvider : IFileSystemProvider
    {
        public FileSystemType ProviderType => FileSystemType.Local;
        public string CurrentDirectory { get; private set; } = "";

        /// <summary>
        /// Matches a letter and a colon, followed by a slash, a backslash or the end: "C:", "c:/x"
        /// and "C:\x" match, but "C:x" does not.
        /// </summary>
        private static readonly Regex DrivePath = new(@"^[A-Za-z]:([\\/]|$)");

        /// <summary>
        /// "C:" gives "C:\" and "c:/data/" gives "c:\data". '#' is kept, and paths without a drive
        /// letter (UNC, Linux, the pseudo-paths) only lose surrounding blanks.
        /// </summary>
        public static string NormalizeLocalPath(string path)
        {
            // Blank input gives "", which IsDriveList reads as the drive list.
            if (string.IsNullOrWhiteSpace(path)) return "";
            path = path.Trim();
            // UNC paths such as "\\server\share" return here, so their leading double backslash is
            // never collapsed.
            if (!DrivePath.IsMatch(path)) return path;
            // Trace: "c:/data//x/" becomes "c:\data\\x\", then "c:\data\x\", then "c:\data\x".
            path = path.Replace('/', '\\');
            while (path.Contains("\\\\")) path = path.Replace("\\\\", "\\");
            path = path.TrimEnd('\\');
            // Only a bare drive ends at two characters, so "C:" becomes the root "C:\".
            return path.Length == 2 ? path + "\\" : path;
        }

        /// <summary>
        /// A drive path, a UNC path or a drive-list pseudo-path. "/pub" is not one, so a remote
        /// pane keeps its provider for it.
        /// </summary>
        public static bool IsLocalDriveOrPath(string path)
        {
            // Unlike IsDriveList, a blank path counts as not local here.
            if (string.IsNullOrWhiteSpace(path)) return false;
            path = path.Trim();
            return DrivePath.IsMatch(path) || path.StartsWith("\\\\") || path == "Drives" || path == "MyComputer";
        }

        private static bool IsDriveList(string path) => string.IsNullOrWhiteSpace(path) || path == "Drives" || path == "MyComputer";

        public bool CanHandle(string path)
        {
            // These exclusions come first, so a rooted path such as "C:\a.zip" goes to the archive
            // provider rather than this one.
            if (path.Contains("://") || path.Contains('#') || ArchiveFileSystemProvider.IsArchiveFile(path)) return false;
            // Path.IsPathRooted also admits paths such as "/home/user" that the drive-letter test
            // rejects.
            return IsDriveList(path) || IsLocalDriveOrPath(path) || Path.IsPathRooted(path);
        }

        public Task<List<FileSystemItem>> GetItemsAsync(string path, CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                var items = new List<FileSystemItem>();
                // Only ready drives are listed, since DriveInfo.TotalSize throws for a drive that
                // is not ready.
                if (IsDriveList(path))
                {
                    // All three aliases are stored as "Drives", and this listing has no ".."
                    // entry.
                    CurrentDirectory = "Drives";
                    foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                    {
                        items.Add(new FileSystemItem
                        {
                            Name = drive.Name,
                            FullPath = drive.RootDirectory.FullName,
                            IsDirectory = true,
                            Size = drive.TotalSize,
                            SourceType = FileSystemType.Local,
                            FileTypeDescription = drive.DriveType.ToString(),
                            IconKey = "drive"
                        });
                    }
                    return items;
                }

                var dir = new DirectoryInfo(NormalizeLocalPath(path));
                // The throw comes before CurrentDirectory changes, so a failed navigation keeps
                // the previous folder.
                if (!dir.Exists) throw new DirectoryNotFoundException("Složka neexistuje: " + dir.FullName);
                // FullName resolves relative segments: "C:\data\..\x" is stored as "C:\x".
                CurrentDirectory = NormalizeLocalPath(dir.FullName);

                // A drive root such as "C:\" has no Parent, so its ".." leads to the drive list.
                items.Add(new FileSystemItem
                {
                    Name = "..",
                    FullPath = dir.Parent?.FullName ?? "Drives",
                    IsDirectory = true,
                    IsParentLink = true,
                    SourceType = FileSystemType.Local,
                    FileTypeDescription = "Parent Directory",
                    IconKey = "folder_up"
                });

                // Settings are read once per listing, so a change applies from the next listing
                // on.
                var settings = SettingsManager.Instance.Current;
                foreach (var info in dir.EnumerateFileSystemInfos())
                {
                    // Checked for each entry, since the token passed to Task.Run only stops a task
                    // that has not yet started.
                    ct.ThrowIfCancellationRequested();
                    // Either attribute alone hides an entry whose setting is off.
                    if (!settings.ShowHiddenFiles && info.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                    if (!settings.ShowSystemFiles && info.Attributes.HasFlag(FileAttributes.System)) continue;
                    items.Add(ToItem(info));
                }
                return items;
            }, ct);
        }

        /// <summary>
        /// Permissions gives four flags in the order read-only, archive, hidden, system: a
        /// read-only archived file gives "ra--". A ".txt" file is described as "TXT File", and a
        /// file without an extension as " File".
        /// </summary>
        private static FileSystemItem ToItem(FileSystemInfo info)
        {
            bool isDir = info is DirectoryInfo;
            var a = info.Attributes;
            return new FileSystemItem
            {
                Name = info.Name,
                FullPath = info.FullName,
                Extension = isDir ? "" : info.Extension,
                Size = info is FileInfo fi ? fi.Length : 0,
                IsDirectory = isDir,
                CreationTime = info.CreationTime,
                LastModifiedTime = info.LastWriteTime,
                SourceType = FileSystemType.Local,
                FileTypeDescription = isDir ? "Folder" : info.Extension.TrimStart('.').ToUpperInvariant() + " File",
                IconKey = isDir ? "folder" : "file",
                Permissions = (a.HasFlag(FileAttributes.ReadOnly) ? "r" : "-") + (a.HasFlag(FileAttributes.Archive) ? "a" : "-") +
                              (a.HasFlag(FileAttributes.Hidden) ? "h" : "-") + (a.HasFlag(FileAttributes.System) ? "s" : "-")
            };
        }

        /// <summary>
        /// Files are tested before folders; a path that is neither gives null, and the task is
        /// already complete.
        /// </summary>
        public Task<FileSystemItem?> GetItemAsync(string path, CancellationToken ct = default)
        {
            path = NormalizeLocalPath(path);
            FileSystemInfo? info = File.Exists(path) ? new FileInfo(path) : Directory.Exists(path) ? new DirectoryInfo(path) : null;
            return Task.FromResult(info == null ? null : ToItem(info));
        }

        /// <summary>
        /// FileShare.ReadWrite lets other processes keep the file open for writing while it is
        /// read; the stream uses an 81920-byte buffer and asynchronous I/O.
        /// </summary>
        public Task<Stream> OpenReadAsync(string path, CancellationToken ct = default) =>
            Task.FromResult<Stream>(new FileStream(NormalizeLocalPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, true));

        /// <summary>
        /// FileMode.Create truncates an existing file, and FileShare.None keeps others out until
        /// the stream is closed.
        /// </summary>
        public Task<Stream> OpenWriteAsync(string path, CancellationToken ct = default) =>
            Task.FromResult<Stream>(new FileStream(NormalizeLocalPath(path), FileMode.Create, FileAccess.Write, FileShare.None, 81920, true));

        public Task CreateDirectoryAsync(string path, CancellationToken ct = default)
        {
            // Missing parent folders are created, and an existing folder is no error.
            Directory.CreateDirectory(NormalizeLocalPath(path));
            return Task.CompletedTask;
        }

        public Task DeleteFileAsync(string path, CancellationToken ct = default)
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(NormalizeLocalPath(path));
            return Task.CompletedTask;
        }

        /// <summary>
        /// With recursive false, Directory.Delete throws for a folder that is not empty.
        /// </summary>
        public Task DeleteDirectoryAsync(string path, bool recursive = true, CancellationToken ct = default) =>
            Task.Run(() => Directory.Delete(NormalizeLocalPath(path), recursive), ct);

        public Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default)
        {
            oldPath = NormalizeLocalPath(oldPath);
            newPath = NormalizeLocalPath(newPath);
            // Folders are tested first; anything else goes to File.Move, which throws if the
            // source does not exist.
            if (Directory.Exists(oldPath)) Directory.Move(oldPath, newPath);
            else File.Move(oldPath, newPath);
            return Task.CompletedTask;
        }

        public Task<bool> ExistsAsync(string path, CancellationToken ct = default)
        {
            path = NormalizeLocalPath(path);
            return Task.FromResult(File.Exists(path) || Directory.Exists(path));
        }

        public Task CopyFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default) =>
            Task.Run(() => File.Copy(NormalizeLocalPath(sourcePath), NormalizeLocalPath(destinationPath), true), ct);

        public Task MoveFileAsync(string sourcePath, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken ct = default) =>
            Task.Run(() => File.Move(NormalizeLocalPath(sourcePath), NormalizeLocalPath(destinationPath), true), ct);

        /// <summary>
        /// Sends a file or folder to the Windows recycle bin, or elsewhere to the freedesktop
        /// trash folder with its .trashinfo record.
        /// </summary>
        public static void MoveToRecycleBin(string path)
        {
            path = NormalizeLocalPath(path);
            // Checked before anything moves, because the path is gone afterwards.
            bool isDir = Directory.Exists(path);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var recycle = Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin;
                // OnlyErrorDialogs shows no progress or confirmation UI, only error dialogs.
                var ui = Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs;
                if (isDir) Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, ui, recycle);
                else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, ui, recycle);
                return;
            }
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
            // An unset or empty XDG_DATA_HOME falls back to ~/.local/share, so the trash is
            // ~/.local/share/Trash.
            if (dataHome == "") dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            string files = Path.Combine(dataHome, "Trash", "files"), info = Path.Combine(dataHome, "Trash", "info");
            // Both trash folders are created if missing; an existing folder is left as is.
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(info);
            // TrimEnd('/') makes "/home/u/dir/" give "dir" rather than "".
            string name = Path.GetFileName(path.TrimEnd('/'));
            // Name clashes in the trash files folder get a counter: with "a.txt" taken, the next
            // tries are "a.txt.2", then "a.txt.3".
            for (int i = 2; File.Exists(Path.Combine(files, name)) || Directory.Exists(Path.Combine(files, name)); i++)
                name = Path.GetFileName(path.TrimEnd('/')) + "." + i;
            // The record is named after the final trash name. Its Path is percent-encoded with the
            // slashes restored, so "/home/u/my file" is written as "/home/u/my%20file".
            // DeletionDate is local time with no offset.
            File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
                $"[Trash Info]\nPath={Uri.EscapeDataString(Path.GetFullPath(path)).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
            // The item moves under the same name its .trashinfo record was written for.
            if (isDir) Directory.Move(path, Path.Combine(files, name));
            else File.Move(path, Path.Combine(files, name));
        }
    }
}
