/*
 * Resolves path strings and connection profiles into file system providers, and moves or copies
 * items between local folders, archives, ISO images and FTP/SFTP servers. TransferItemAsync sorts
 * each request by the source and target provider types into one of five dedicated routes, and
 * anything else falls through to the recursive stream copy in TransferStreamAsync. Routes that
 * must repack or re-upload data stage files in a temp folder unique to the call, and a finally
 * block removes it. Overwrite and error answers live in TransferConflictContext and
 * ErrorActionContext objects, so an "all" answer given once carries over to later items when the
 * caller passes the same context to each call. CalculateTotalTransferSizeAsync counts files and
 * bytes beforehand so progress can be shown against a known total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;

namespace CYNOVIA.Core.VFS
{
    /// <summary>
    /// Callback used for yes/no prompts before slow or space-hungry archive work; the transfer code
    /// turns a false result into an OperationCanceledException.
    /// </summary>
    public delegate Task<bool> ConfirmOperationHandler(string title, string message);

    /// <summary>
    /// Holds only static members and keeps no state of its own; all shared state between calls
    /// travels in the context objects the caller passes in.
    /// </summary>
    public class VfsManager
    {
        /// <summary>
        /// Creates the appropriate IFileSystemProvider based on the given path string or connection profile.
        /// </summary>
        public static IFileSystemProvider CreateProvider(string path, ConnectionProfile profile = null)
        {
            // A remote profile decides the provider only when the path is not local. A local path
            // combined with an FTP/SFTP profile still runs through the checks below and opens a
            // local, ISO or archive provider.
            if (profile != null &&
                (profile.Protocol == FileSystemType.Ftp || profile.Protocol == FileSystemType.Sftp) &&
                (!LocalFileSystemProvider.IsLocalDriveOrPath(path)))
            {
                // The profile's protocol picks the provider type. The path itself is not read in
                // this branch.
                return profile.Protocol == FileSystemType.Ftp
                    ? new FtpFileSystemProvider(profile)
                    : new SftpFileSystemProvider(profile);
            }

            // The empty path and the two pseudo-locations "Drives" and "MyComputer" are handled by
            // the local provider. This check also keeps a null path away from the StartsWith calls
            // below.
            if (string.IsNullOrWhiteSpace(path) || path == "Drives" || path == "MyComputer")
            {
                return new LocalFileSystemProvider();
            }

            // Detect URI-based remote paths
            if (path.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase))
            {
                // A supplied FTP profile wins over any credentials or host written in the URI.
                if (profile != null && profile.Protocol == FileSystemType.Ftp)
                {
                    return new FtpFileSystemProvider(profile);
                }

                var uri = new Uri(path);
                var userInfo = uri.UserInfo.Split(':', 2);
                // With no user part, UserInfo is empty, Split returns one empty string, and the
                // login falls back to "anonymous" with an empty password.
                string username = userInfo[0].Length > 0 ? userInfo[0] : "anonymous";
                string password = userInfo.Length > 1 ? userInfo[1] : "";

                var connectionProfile = new ConnectionProfile
                {
                    Protocol = FileSystemType.Ftp,
                    Host = uri.Host,
                    Port = uri.Port > 0 ? uri.Port : 21,
                    Username = username,
                    Password = password,
                    InitialRemotePath = uri.AbsolutePath,
                    UseEncryption = path.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase)
                };

                // The provider gets a profile built on the fly, so it is not linked to any saved
                // profile.
                return new FtpFileSystemProvider(connectionProfile);
            }

            if (path.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase))
            {
                // As in the FTP branch, a supplied SFTP profile takes precedence over whatever the
                // URI holds.
                if (profile != null && profile.Protocol == FileSystemType.Sftp)
                {
                    return new SftpFileSystemProvider(profile);
                }

                var uri = new Uri(path);
                // Same parsing rules as the FTP branch: a missing user gives "root", and the
                // password is everything after the first ':'.
                var userInfo = uri.UserInfo.Split(':', 2);
                string username = userInfo[0].Length > 0 ? userInfo[0] : "root";
                string password = userInfo.Length > 1 ? userInfo[1] : "";

                // The port falls back to 22 when the URI gives none. No encryption flag is set
                // because SFTP runs over SSH.
                var connectionProfile = new ConnectionProfile
                {
                    Protocol = FileSystemType.Sftp,
                    Host = uri.Host,
                    Port = uri.Port > 0 ? uri.Port : 22,
                    Username = username,
                    Password = password,
                    InitialRemotePath = uri.AbsolutePath
                };

                return new SftpFileSystemProvider(connectionProfile);
            }

            // Normalize path for local and archive handling
            string normalizedPath = LocalFileSystemProvider.NormalizeLocalPath(path);
            // An existing folder is local even when its name holds '#' or an archive extension.
            if (Directory.Exists(normalizedPath)) return new LocalFileSystemProvider();

            // Check for ISO path format (SomeFile.iso#InternalFolder)
            if (normalizedPath.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Contains(".iso#", StringComparison.OrdinalIgnoreCase))
            {
                // The split happens at the first '#' only. "D:\img.iso#boot/x" gives the image
                // "D:\img.iso" and the internal path "boot/x", and a bare "D:\img.iso" opens at
                // the image root with "". This branch comes before the archive test, so ".iso#"
                // paths never reach the archive provider.
                string isoFilePath = normalizedPath.Contains("#") ? normalizedPath.Split(new[] { '#' }, 2)[0] : normalizedPath;
                string internalPath = normalizedPath.Contains("#") ? normalizedPath.Split(new[] { '#' }, 2)[1] : "";
                return new IsoFileSystemProvider(isoFilePath, internalPath);
            }

            // Check if path is inside an archive.
            if (normalizedPath.Contains("#") || ArchiveFileSystemProvider.IsArchiveFile(normalizedPath))
            {
                // Any '#' sends the path to the archive provider, even when the extension is not a
                // known archive type. "C:\a.zip#docs" gives the file "C:\a.zip" and the internal
                // folder "docs".
                string archiveFilePath = normalizedPath.Contains("#") ? normalizedPath.Split(new[] { '#' }, 2)[0] : normalizedPath;
                string internalPath = normalizedPath.Contains("#") ? normalizedPath.Split(new[] { '#' }, 2)[1] : "";

                // A plain archive file with no '#' opens at its root, because the internal path is
                // "".
                return new ArchiveFileSystemProvider(archiveFilePath, internalPath);
            }

            // Everything else is handled by the local provider, including paths that do not exist
            // yet.
            return new LocalFileSystemProvider();
        }

        // ====================================================================
        // ASYNC TRANSFER PROTOCOLS ENGINE
        // ====================================================================

        /// <summary>
        /// Combines a remote directory path with an item name using the right separator for the provider.
        /// </summary>
        private static string CombineTargetPath(IFileSystemProvider targetProvider, string targetDirectory, string itemName)
        {
            // Remote targets are joined with '/'. A null or empty directory and "/" all give
            // "/name", and "/pub/" gives "/pub/name".
            if (targetProvider.ProviderType == FileSystemType.Ftp || targetProvider.ProviderType == FileSystemType.Sftp)
            {
                var dir = (targetDirectory ?? "/").TrimEnd('/');
                if (string.IsNullOrEmpty(dir)) dir = "/";
                return dir == "/" ? "/" + itemName : dir + "/" + itemName;
            }
            // Local targets are normalized first and then joined with the platform separator
            // through Path.Combine.
            return Path.Combine(LocalFileSystemProvider.NormalizeLocalPath(targetDirectory), itemName);
        }

        /// <summary>
        /// Builds a forward-slash internal path for a target archive entry.
        /// </summary>
        private static string BuildTargetEntryPath(ArchiveFileSystemProvider targetArch, string itemRelativePath)
        {
            // InternalPath "/docs/" becomes "docs", so "sub\a.txt" maps to "docs/sub/a.txt". With
            // an empty or null InternalPath the result is just "sub/a.txt".
            var basePath = targetArch.InternalPath?.Trim('/') ?? "";
            var normalized = itemRelativePath.TrimStart('/').Replace('\\', '/');
            return string.IsNullOrEmpty(basePath) ? normalized : basePath + "/" + normalized;
        }

        /// <summary>
        /// Shows confirmation if source size > 2 GB (will require temp space).
        /// Returns true if operation should proceed, false if cancelled.
        /// </summary>
        private static async Task<bool> ConfirmLargeSizeIfNeeded(long estimatedBytes, string operationDesc, ConfirmOperationHandler? confirm)
        {
            // Sizes below the provider's threshold proceed without a prompt. A missing confirm
            // handler also means proceed, so callers without a UI never block.
            if (estimatedBytes < ArchiveFileSystemProvider.LargeOperationThresholdBytes) return true;
            if (confirm == null) return true;

            // The size text uses binary units. Anything at or above 1,073,741,824 bytes shows in
            // GB with one decimal, e.g. 1,610,612,736 gives "1.5 GB"; smaller sizes show whole MB,
            // e.g. 524,288,000 gives "500 MB". The decimal separator follows the current culture.
            var sizeStr = estimatedBytes >= 1024 * 1024 * 1024
                ? $"{(double)estimatedBytes / (1024 * 1024 * 1024):F1} GB"
                : $"{(double)estimatedBytes / (1024 * 1024):F0} MB";

            // The Czech prompt joins the caller's description, the estimated temp space and a
            // continue-or-cancel question. The handler's answer is returned as it is.
            return await confirm(
                "Velká operace",
                $"{operationDesc}\n\n" +
                $"Odhadovaný dočasný prostor na disku: {sizeStr}\n\n" +
                "Chcete pokračovat, nebo zrušit operaci?");
        }

        /// <summary>
        /// Shows repack warning for non-ZIP archives, including estimated size.
        /// Returns true if operation should proceed, false if cancelled.
        /// </summary>
        private static async Task<bool> ConfirmRepackIfNeeded(ArchiveFileSystemProvider arch, string operationDesc, ConfirmOperationHandler? confirm)
        {
            // The extension test is case-insensitive and checks the archive's own file path. ZIP
            // needs no prompt because entries are added in place.
            if (arch.ArchiveFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return true; // ZIP supports add natively, no repack

            // With no confirm handler the repack goes ahead silently.
            if (confirm == null) return true;

            // The extension keeps its dot and is upper-cased, e.g. ".7Z", before it goes into the
            // message.
            var ext = Path.GetExtension(arch.ArchiveFilePath).ToUpperInvariant();
            // RAR and 7z get a note that a new archive is written under the same name. All other
            // non-ZIP formats get a general note that the whole archive is repacked.
            var formatNote = arch.ArchiveFilePath.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ||
                             arch.ArchiveFilePath.EndsWith(".7z",  StringComparison.OrdinalIgnoreCase)
                ? $"Formát {ext} nepodporuje přímou editaci. Archiv bude přebalen jako nový archiv (stejný název)."
                : $"Formát {ext} vyžaduje přebalení celého archivu.";

            // The message spells out the repack order: extract to temp, build the new archive,
            // delete the old one, rename the new one.
            return await confirm(
                "Přebalení archivu",
                $"{operationDesc}\n\n{formatNote}\n\n" +
                "Postup: stávající archiv se rozbalí do tmp složky → vytvoří se nový archiv → původní se smaže → nový se přejmenuje na původní název.\n\n" +
                "Operace může trvat déle. Pokračovat?");
        }

        /// <summary>
        /// Queries existence of target file and triggers overwrite handler to get user decision.
        /// </summary>
        private static async Task<FileOverwriteDecision> ResolveConflict(
            FileSystemItem sourceItem, string targetFilePath, IFileSystemProvider targetProvider,
            TransferConflictContext? conflictContext, OverwritePromptHandler? onOverwritePrompt)
        {
            // Without a caller context a fresh one is made, so an "all" answer given here is
            // forgotten after this call.
            conflictContext ??= new TransferConflictContext();

            // An earlier OverwriteAll or SkipAll answers every later conflict in the batch without
            // prompting again.
            if (conflictContext.GlobalDecision.HasValue)
                return conflictContext.GlobalDecision.Value;

            if (onOverwritePrompt != null)
            {
                var userDecision = await onOverwritePrompt(sourceItem, targetFilePath, targetProvider);
                // Only the two "all" answers are stored. A single Overwrite or Skip applies to
                // this file alone.
                if (userDecision == FileOverwriteDecision.OverwriteAll || userDecision == FileOverwriteDecision.SkipAll)
                    conflictContext.GlobalDecision = userDecision;
                return userDecision;
            }

            // With no prompt handler, conflicting files are overwritten.
            return FileOverwriteDecision.Overwrite;
        }

        /// <summary>
        /// Main public entry point to transfer a FileSystemItem from one provider to another.
        /// </summary>
        public static async Task TransferItemAsync(
            IFileSystemProvider sourceProvider,
            FileSystemItem sourceItem,
            IFileSystemProvider targetProvider,
            string targetDirectory,
            bool isMove = false,
            IProgress<OperationProgress>? progress = null,
            CancellationToken ct = default,
            bool allowResume = true,
            TransferConflictContext? conflictContext = null,
            OverwritePromptHandler? onOverwritePrompt = null,
            ConfirmOperationHandler? onConfirm = null,
            ErrorActionContext? errorContext = null,
            ErrorPromptHandler? onErrorPrompt = null)

        {
            // Both connections are checked before any route is chosen, so a dropped FTP/SFTP
            // session is handled before temp folders or prompts appear.
            await sourceProvider.EnsureConnectionAliveAsync(ct);
            await targetProvider.EnsureConnectionAliveAsync(ct);

            // These four flags steer the route choice. ISO is neither remote nor archive, so an
            // ISO source only has its own route when the target is an archive (Case 4); ISO to
            // local or remote goes through the generic stream copy.
            bool isSourceArchive = sourceProvider.ProviderType == FileSystemType.Archive;
            bool isTargetArchive = targetProvider.ProviderType == FileSystemType.Archive;
            bool isTargetRemote  = targetProvider.ProviderType == FileSystemType.Ftp || targetProvider.ProviderType == FileSystemType.Sftp;
            bool isSourceRemote  = sourceProvider.ProviderType == FileSystemType.Ftp  || sourceProvider.ProviderType == FileSystemType.Sftp;

            // ----------------------------------------------------------------
            // Case 1: archive → FTP/SFTP  (extract to tmp, then upload)
            // ----------------------------------------------------------------
            if (isSourceArchive && isTargetRemote)
            {
                // The type pattern guards the cast. A provider that reports Archive but is a
                // different class skips this route and is tested against the later cases.
                if (sourceProvider is ArchiveFileSystemProvider srcArchFtp)
                {
                    // The estimate covers the extracted size of this one item. Declining throws
                    // OperationCanceledException with a Czech message, which the caller sees as a
                    // normal cancel.
                    if (!await ConfirmLargeSizeIfNeeded(srcArchFtp.EstimateExtractedSize([sourceItem]), $"Rozbalení '{sourceItem.Name}' z archivu a nahrání na FTP/SFTP.", onConfirm))
                        throw new OperationCanceledException("Operace zrušena uživatelem.");
                    await TransferArchiveToRemoteAsync(srcArchFtp, sourceItem, targetProvider, targetDirectory, isMove, progress, ct);
                    return;
                }
            }

            // ----------------------------------------------------------------
            // Case 2: archive → archive (extract + repack)
            // ----------------------------------------------------------------
            if (isSourceArchive && isTargetArchive)
            {
                // Both sides must be archive providers. The size prompt runs first and the repack
                // prompt second, and declining either one cancels before any extraction starts.
                if (sourceProvider is ArchiveFileSystemProvider srcArchArch &&
                    targetProvider is ArchiveFileSystemProvider tgtArchArch)
                {
                    if (!await ConfirmLargeSizeIfNeeded(srcArchArch.EstimateExtractedSize([sourceItem]), $"Kopírování '{sourceItem.Name}' mezi archivy.", onConfirm))
                        throw new OperationCanceledException("Operace zrušena uživatelem.");
                    if (!await ConfirmRepackIfNeeded(tgtArchArch, $"Přidání '{sourceItem.Name}' do archivu.", onConfirm))
                        throw new OperationCanceledException("Operace zrušena uživatelem.");
                    await TransferArchiveToArchiveAsync(srcArchArch, sourceItem, tgtArchArch, isMove, progress, ct);
                    return;
                }
            }

            // ----------------------------------------------------------------
            // Case 3: archive → local folder  (extract directly — fast path)
            // ----------------------------------------------------------------
            if (isSourceArchive && !isTargetRemote && !isTargetArchive)
            {
                // This route covers every target that is neither remote nor an archive, and target
                // paths are built as local paths.
                if (sourceProvider is ArchiveFileSystemProvider srcArchLocal)
                {
                    // Declining the size prompt cancels before anything is written to the target.
                    if (!await ConfirmLargeSizeIfNeeded(srcArchLocal.EstimateExtractedSize([sourceItem]), $"Rozbalení '{sourceItem.Name}' z archivu.", onConfirm))
                        throw new OperationCanceledException("Operace zrušena uživatelem.");
                    // Folders are extracted whole by TransferArchiveDirToLocalAsync, which does no
                    // per-file conflict check.
                    if (sourceItem.IsDirectory)
                    {
                        await TransferArchiveDirToLocalAsync(srcArchLocal, sourceItem, targetDirectory, isMove, progress, ct);
                    }
                    else
                    {
                        // A single file lands directly in the normalized target folder under its
                        // own name.
                        var targetFilePath = Path.Combine(
                            LocalFileSystemProvider.NormalizeLocalPath(targetDirectory),
                            sourceItem.Name);

                        // Conflict check
                        if (File.Exists(targetFilePath))
                        {
                            var conflictDecision = await ResolveConflict(
                                sourceItem, targetFilePath, targetProvider, conflictContext, onOverwritePrompt);
                            // Cancel aborts the whole transfer, Skip and SkipAll leave this file
                            // alone, and Overwrite or OverwriteAll go on to extraction.
                            if (conflictDecision == FileOverwriteDecision.Cancel) throw new OperationCanceledException();
                            if (conflictDecision == FileOverwriteDecision.Skip ||
                                conflictDecision == FileOverwriteDecision.SkipAll) return;
                        }

                        // The entry is written straight to its final path, with no temp copy.
                        await srcArchLocal.ExtractEntryAsync(sourceItem.FullPath, targetFilePath, progress, ct);
                        // On a move, the entry is removed from the archive only after extraction
                        // has finished without throwing.
                        if (isMove)
                            await sourceProvider.DeleteFileAsync(sourceItem.FullPath, ct);
                    }
                    return;
                }
            }

            // ----------------------------------------------------------------
            // Case 4: FTP/SFTP/ISO → archive  (download then AddFilesToArchive)
            // ----------------------------------------------------------------
            if ((isSourceRemote || sourceProvider.ProviderType == FileSystemType.Iso) && isTargetArchive)
            {
                // Remote and ISO sources get only the repack prompt; no size prompt is shown for
                // this route.
                if (targetProvider is ArchiveFileSystemProvider tgtArchFtp)
                {
                    if (!await ConfirmRepackIfNeeded(tgtArchFtp, $"Přidání '{sourceItem.Name}' do archivu.", onConfirm))
                        throw new OperationCanceledException("Operace zrušena uživatelem.");
                    // The download, archive update and optional source delete all happen inside
                    // the helper.
                    await TransferRemoteToArchiveAsync(sourceProvider, sourceItem, tgtArchFtp, isMove, progress, ct);
                    return;
                }
            }

            // ----------------------------------------------------------------
            // Case 5: local → archive  (native ZIP add or repack)
            // ----------------------------------------------------------------
            if (!isSourceRemote && !isSourceArchive && isTargetArchive)
            {
                // Case 4 already took ISO and remote sources, so the source here is a local item.
                if (targetProvider is ArchiveFileSystemProvider tgtArchLocalSrc)
                {
                    // ZIP targets skip the repack prompt and other formats ask first; a refusal
                    // cancels.
                    if (!await ConfirmRepackIfNeeded(tgtArchLocalSrc, $"Přidání '{sourceItem.Name}' do archivu.", onConfirm))
                        throw new OperationCanceledException("Operace zrušena uživatelem.");
                    await TransferLocalToArchiveAsync(sourceItem, tgtArchLocalSrc, isMove, progress, ct);
                    return;
                }
            }

            // ----------------------------------------------------------------
            // Fallback: generic stream-to-stream copy
            // ----------------------------------------------------------------
            await TransferStreamAsync(sourceProvider, sourceItem, targetProvider, targetDirectory, isMove, progress, ct, allowResume, conflictContext, onOverwritePrompt, errorContext, onErrorPrompt);
        }

        // ====================================================================
        // CASE 1: Archive → FTP/SFTP
        // ====================================================================

        private static async Task TransferArchiveToRemoteAsync(
            ArchiveFileSystemProvider srcArch,
            FileSystemItem sourceItem,
            IFileSystemProvider targetProvider,
            string targetDirectory,
            bool isMove,
            IProgress<OperationProgress>? progress,
            CancellationToken ct)
        {
            // The GUID makes the temp folder unique, so parallel transfers do not share files.
            var tmpDir = Path.Combine(Path.GetTempPath(), $"mycmd_arch2ftp_{Guid.NewGuid()}");
            try
            {
                // The folder is created inside try, so the finally block removes it even if
                // extraction fails.
                Directory.CreateDirectory(tmpDir);

                // Step 1: extract from archive to local tmp
                progress?.Report(new OperationProgress { OperationName = "Rozbalování z archivu...", CurrentItemName = sourceItem.Name });
                // The extractor returns a list of tuples; only the first element, the local path
                // of each extracted item, is read below.
                var extracted = await srcArch.ExtractItemsToDirectoryAsync([sourceItem], tmpDir, progress, ct);

                // Total bytes for progress reporting
                long totalBytes = extracted.Sum(e => File.Exists(e.localPath) ? new FileInfo(e.localPath).Length : 0);
                // doneBytes and the stopwatch span every file in the batch, so the reported speed
                // is an average over the whole upload.
                long doneBytes = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();

                // Step 2: upload each extracted file to FTP/SFTP with correct relative path
                foreach (var (localPath, _) in extracted)
                {
                    // Cancellation is checked between files. Inside a file, the token is passed to
                    // each read and write.
                    ct.ThrowIfCancellationRequested();
                    // Entries with no file on disk, such as folder entries, are skipped and do not
                    // affect the byte count.
                    if (!File.Exists(localPath)) continue;

                    // Compute the path relative to tmpDir — this gives the correct structure
                    // e.g. tmpDir/documents/report.pdf  →  documents/report.pdf
                    string relPath = localPath.Substring(tmpDir.Length)
                        .TrimStart(Path.DirectorySeparatorChar, '/')
                        .Replace('\\', '/');

                    // For example, target "/pub/" and relative path "documents/report.pdf" give
                    // "/pub/documents/report.pdf".
                    string remoteFilePath = CombineRemotePath(targetDirectory, relPath);

                    // Ensure parent directory exists on remote
                    string remoteParent = GetRemoteParentDir(remoteFilePath);
                    // A parent is created only when the file sits below the target folder.
                    // "/pub/documents" differs from "/pub" and so is created; a file directly in
                    // "/pub" needs none.
                    if (!string.Equals(remoteParent, targetDirectory.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    {
                        // Any failure here is swallowed because the folder may already exist. A
                        // real problem will surface when the file is opened for writing.
                        try { await targetProvider.CreateDirectoryAsync(remoteParent, ct); }
                        catch { /* may already exist */ }
                    }

                    // These using declarations dispose both streams at the end of each loop pass,
                    // which closes the remote upload before the next file starts.
                    await using var inStream  = File.OpenRead(localPath);
                    await using var outStream = await targetProvider.OpenWriteAsync(remoteFilePath, ct);
                    // The buffer is 81,920 bytes, the same chunk size the other copy loops in this
                    // class use.
                    byte[] buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = await inStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await outStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                        doneBytes += bytesRead;
                        // The speed stays 0 for the first 0.1 s so early readings do not spike.
                        // After that it is bytes done divided by elapsed seconds, e.g. 10,000,000
                        // bytes after 2 s gives 5,000,000 bytes per second.
                        progress?.Report(new OperationProgress
                        {
                            OperationName = "Nahrávání na FTP/SFTP...",
                            CurrentItemName = relPath,
                            TotalBytes = totalBytes,
                            BytesTransferred = doneBytes,
                            SpeedBytesPerSec = sw.Elapsed.TotalSeconds > 0.1 ? (long)(doneBytes / sw.Elapsed.TotalSeconds) : 0
                        });
                    }
                }

                // Step 3: delete from archive if move
                if (isMove)
                {
                    // On a move, the archive entry is deleted only after every file has been
                    // uploaded.
                    progress?.Report(new OperationProgress { OperationName = "Mazání z archivu...", CurrentItemName = sourceItem.Name });
                    await DeleteItemFromArchive(srcArch, sourceItem, progress, ct);
                }
            }
            finally
            {
                // The finally block runs on success, failure and cancel alike, so the temp copy
                // never outlives the call.
                progress?.Report(new OperationProgress { OperationName = "Čištění dočasných souborů...", CurrentItemName = "" });
                // Cleanup errors are swallowed so they cannot hide the exception that ended the
                // transfer.
                try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            }
        }

        // ====================================================================
        // CASE 2: Archive → Archive
        // ====================================================================

        private static async Task TransferArchiveToArchiveAsync(
            ArchiveFileSystemProvider srcArch,
            FileSystemItem sourceItem,
            ArchiveFileSystemProvider tgtArch,
            bool isMove,
            IProgress<OperationProgress>? progress,
            CancellationToken ct)
        {
            // A separate GUID-named temp folder holds the extracted copy only until the target
            // archive has been updated.
            var tmpDir = Path.Combine(Path.GetTempPath(), $"mycmd_arch2arch_{Guid.NewGuid()}");
            try
            {
                Directory.CreateDirectory(tmpDir);

                progress?.Report(new OperationProgress { OperationName = "Rozbalování ze zdrojového archivu...", CurrentItemName = sourceItem.Name });
                // Extraction keeps the item's own name as the top folder, so relative paths below
                // start with it.
                var extracted = await srcArch.ExtractItemsToDirectoryAsync([sourceItem], tmpDir, progress, ct);

                // Each extracted file is mapped to an entry under the target's internal path.
                // "tmp\docs\a.txt" with InternalPath "backup" gives "backup/docs/a.txt". Paths
                // that are not files are dropped.
                var toAdd = extracted
                    .Where(e => File.Exists(e.localPath))
                    .Select(e => {
                        // Compute real relative path within the extracted dir
                        string relPath = e.localPath.Substring(tmpDir.Length)
                            .TrimStart(Path.DirectorySeparatorChar, '/')
                            .Replace('\\', '/');
                        string targetEntry = BuildTargetEntryPath(tgtArch, relPath);
                        return (localPath: e.localPath, targetEntryPath: targetEntry);
                    })
                    .ToList();

                progress?.Report(new OperationProgress { OperationName = "Přidávání do cílového archivu...", CurrentItemName = sourceItem.Name });
                // All files go into the target archive in a single call, so a repacked format is
                // rebuilt once per transfer rather than once per file.
                await tgtArch.AddFilesToArchiveAsync(toAdd, progress, ct);

                // The source entry is removed only after the target archive has been written, so a
                // failed add leaves the source intact.
                if (isMove)
                {
                    progress?.Report(new OperationProgress { OperationName = "Mazání ze zdrojového archivu...", CurrentItemName = sourceItem.Name });
                    await DeleteItemFromArchive(srcArch, sourceItem, progress, ct);
                }
            }
            finally
            {
                progress?.Report(new OperationProgress { OperationName = "Čištění dočasných souborů...", CurrentItemName = "" });
                // Temp cleanup failures are ignored for the same reason as in Case 1.
                try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            }
        }

        // ====================================================================
        // CASE 4: FTP/SFTP → Archive
        // ====================================================================

        private static async Task TransferRemoteToArchiveAsync(
            IFileSystemProvider srcProvider,
            FileSystemItem sourceItem,
            ArchiveFileSystemProvider tgtArch,
            bool isMove,
            IProgress<OperationProgress>? progress,
            CancellationToken ct)
        {
            // The list is filled by the recursive download helper and then handed to the archive
            // in one batch.
            var tmpDir = Path.Combine(Path.GetTempPath(), $"mycmd_ftp2arch_{Guid.NewGuid()}");
            var downloadedFiles = new List<(string localPath, string targetEntryPath)>();
            try
            {
                // Created inside try so that finally always cleans it up.
                Directory.CreateDirectory(tmpDir);

                // Download the item (or its contents if a folder) to tmp
                await DownloadRemoteItemToLocalAsync(srcProvider, sourceItem, tmpDir, downloadedFiles, tgtArch, progress, ct);

                progress?.Report(new OperationProgress { OperationName = "Přidávání do archivu...", CurrentItemName = sourceItem.Name });
                // The archive is updated once, after the whole tree has been downloaded.
                await tgtArch.AddFilesToArchiveAsync(downloadedFiles, progress, ct);

                // The source is deleted only after the archive update has finished without
                // throwing.
                if (isMove)
                {
                    progress?.Report(new OperationProgress { OperationName = "Mazání ze serveru...", CurrentItemName = sourceItem.Name });
                    // Folders are removed recursively on the source, files one by one.
                    if (sourceItem.IsDirectory)
                        await srcProvider.DeleteDirectoryAsync(sourceItem.FullPath, true, ct);
                    else
                        await srcProvider.DeleteFileAsync(sourceItem.FullPath, ct);
                }
            }
            finally
            {
                progress?.Report(new OperationProgress { OperationName = "Čištění dočasných souborů...", CurrentItemName = "" });
                try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            }
        }

        // ====================================================================
        // CASE 5: Local → Archive
        // ====================================================================

        private static async Task TransferLocalToArchiveAsync(
            FileSystemItem sourceItem,
            ArchiveFileSystemProvider tgtArch,
            bool isMove,
            IProgress<OperationProgress>? progress,
            CancellationToken ct)
        {
            // Collect local files directly (no temp needed, they're already local)
            var pairsToAdd = new List<(string localPath, string targetEntryPath)>();
            // No temp copy is needed. The pairs point at the original files, and the entry names
            // are built from the target's internal path.
            CollectLocalFilesForArchive(sourceItem, tgtArch, pairsToAdd);

            progress?.Report(new OperationProgress { OperationName = "Přidávání do archivu...", CurrentItemName = sourceItem.Name });
            // A single batch call again, so formats that must be repacked are rebuilt only once.
            await tgtArch.AddFilesToArchiveAsync(pairsToAdd, progress, ct);

            // The originals are deleted directly through System.IO, not through a provider, and
            // only after the archive call has returned.
            if (isMove)
            {
                // Delete local originals after successful archive update
                if (sourceItem.IsDirectory && Directory.Exists(sourceItem.FullPath))
                    Directory.Delete(sourceItem.FullPath, true);
                else if (File.Exists(sourceItem.FullPath))
                    File.Delete(sourceItem.FullPath);
            }
        }

        // ====================================================================
        // CASE 3: Archive Dir → Local
        // ====================================================================

        private static async Task TransferArchiveDirToLocalAsync(
            ArchiveFileSystemProvider srcArch,
            FileSystemItem dirItem,
            string targetDirectory,
            bool isMove,
            IProgress<OperationProgress>? progress,
            CancellationToken ct)
        {
            // The folder is recreated under its own name. Extraction already puts each entry
            // below the folder's name, so it runs in the target directory itself.
            var destDir = Path.Combine(LocalFileSystemProvider.NormalizeLocalPath(targetDirectory), dirItem.Name);
            // Creating the folder here means it exists even if extraction writes no files into it.
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            // The target directory, not destDir, is passed on, because the extractor adds the
            // folder's name itself; passing destDir would nest it twice.
            await srcArch.ExtractItemsToDirectoryAsync([dirItem], LocalFileSystemProvider.NormalizeLocalPath(targetDirectory), progress, ct);

            // On a move, the whole folder is removed from the archive after extraction.
            if (isMove)
                await DeleteItemFromArchive(srcArch, dirItem, progress, ct);
        }

        // ====================================================================
        // HELPERS
        // ====================================================================

        /// <summary>
        /// Generic stream-to-stream async copy with resume support and overwrite prompting.
        /// </summary>
        private static async Task TransferStreamAsync(
            IFileSystemProvider sourceProvider, FileSystemItem sourceItem, IFileSystemProvider targetProvider,
            string targetDirectory, bool isMove, IProgress<OperationProgress>? progress, CancellationToken ct,
            bool allowResume, TransferConflictContext? conflictContext, OverwritePromptHandler? onOverwritePrompt,
            ErrorActionContext? errorContext = null, ErrorPromptHandler? onErrorPrompt = null)
        {
            // Folders are handled by recursing into their children with this same method. Files
            // take the copy path in the else branch.
            if (sourceItem.IsDirectory)
            {
                // Use CombineTargetPath to identify target sub-directory correctly
                var targetSubDir = CombineTargetPath(targetProvider, targetDirectory, sourceItem.Name);

                // Fast path: same FTP/SFTP host+port+username → server-side rename (instant move)
                if (isMove &&
                    sourceProvider is FtpFileSystemProvider srcFtpDir &&
                    targetProvider is FtpFileSystemProvider tgtFtpDir &&
                    string.Equals(srcFtpDir.Profile.Host, tgtFtpDir.Profile.Host, StringComparison.OrdinalIgnoreCase) &&
                    srcFtpDir.Profile.Port == tgtFtpDir.Profile.Port &&
                    string.Equals(srcFtpDir.Profile.Username, tgtFtpDir.Profile.Username, StringComparison.OrdinalIgnoreCase))
                {
                    // The rename is tried only when both providers are FtpFileSystemProvider
                    // instances on the same host (compared case-insensitively), the same port and
                    // the same user. Any exception falls through to the normal copy-and-delete.
                    try
                    {
                        await targetProvider.RenameAsync(sourceItem.FullPath, targetSubDir, ct);
                        // After a successful rename, the full size is reported as done so progress
                        // totals still add up.
                        progress?.Report(new OperationProgress
                        {
                            OperationName = "Moving",
                            CurrentItemName = sourceItem.Name,
                            TotalBytes = sourceItem.Size,
                            BytesTransferred = sourceItem.Size
                        });
                        return;
                    }
                    catch { /* fall through to regular move */ }
                }

                // The target folder is created before its children are transferred into it.
                await targetProvider.CreateDirectoryAsync(targetSubDir, ct);

                // The listing is read once, before recursing, so items created during the transfer
                // are not picked up.
                var innerItems = await sourceProvider.GetItemsAsync(sourceItem.FullPath, ct);
                foreach (var innerItem in innerItems)
                {
                    ct.ThrowIfCancellationRequested();
                    // Parent links ("..") are skipped. Recursion passes the same conflict and
                    // error contexts, so an "all" answer covers the whole tree.
                    if (!innerItem.IsParentLink)
                        await TransferStreamAsync(sourceProvider, innerItem, targetProvider, targetSubDir,
                            isMove, progress, ct, allowResume, conflictContext, onOverwritePrompt, errorContext, onErrorPrompt);
                }

                // A move deletes the folder only when nothing is left in it, so files that were
                // skipped, ignored on error or not listed (hidden) stay with their folder.
                if (isMove && !(sourceProvider.ProviderType == FileSystemType.Local
                        ? Directory.EnumerateFileSystemEntries(sourceItem.FullPath).Any()
                        : (await sourceProvider.GetItemsAsync(sourceItem.FullPath, ct)).Any(i => !i.IsParentLink)))
                    await sourceProvider.DeleteDirectoryAsync(sourceItem.FullPath, true, ct);
            }
            else
            {
                // For files the target is the target directory plus the source name, joined with
                // the target provider's separator rules.
                var targetFilePath = CombineTargetPath(targetProvider, targetDirectory, sourceItem.Name);

                // Fast path: same FTP/SFTP host+port+username → server-side rename (instant move)
                if (isMove &&
                    sourceProvider is FtpFileSystemProvider srcFtp &&
                    targetProvider is FtpFileSystemProvider tgtFtp &&
                    string.Equals(srcFtp.Profile.Host, tgtFtp.Profile.Host, StringComparison.OrdinalIgnoreCase) &&
                    srcFtp.Profile.Port == tgtFtp.Profile.Port &&
                    string.Equals(srcFtp.Profile.Username, tgtFtp.Profile.Username, StringComparison.OrdinalIgnoreCase))
                {
                    // The file rename follows the same rules as the folder rename above, and any
                    // failure falls back to streaming.
                    try
                    {
                        await targetProvider.RenameAsync(sourceItem.FullPath, targetFilePath, ct);
                        progress?.Report(new OperationProgress
                        {
                            OperationName = "Moving",
                            CurrentItemName = sourceItem.Name,
                            TotalBytes = sourceItem.Size,
                            BytesTransferred = sourceItem.Size
                        });
                        return;
                    }
                    catch { /* fall through to regular move */ }
                }

                // Conflict check & Resolution
                var targetExists = await targetProvider.ExistsAsync(targetFilePath, ct);
                // The target provider is asked whether the file exists; only then is the user
                // prompted.
                if (targetExists)
                {
                    var conflictDecision = await ResolveConflict(
                        sourceItem, targetFilePath, targetProvider, conflictContext, onOverwritePrompt);

                    // Cancel ends the whole operation, including any parent folder recursion,
                    // because the exception is not caught here.
                    if (conflictDecision == FileOverwriteDecision.Cancel)
                        throw new OperationCanceledException("Operace přenosu souborů byla zrušena uživatelem.");

                    // A skipped file is still reported as fully transferred so that batch progress
                    // reaches its total.
                    if (conflictDecision == FileOverwriteDecision.Skip || conflictDecision == FileOverwriteDecision.SkipAll)
                    {
                        progress?.Report(new OperationProgress
                        {
                            OperationName = "Skipping",
                            CurrentItemName = $"[Přeskočeno] {sourceItem.Name}",
                            TotalBytes = sourceItem.Size,
                            BytesTransferred = sourceItem.Size
                        });
                        return;
                    }
                }

                // The stopwatch starts before the retry wrapper, so its speed figures include time
                // spent on failed attempts.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The total comes from the source item's metadata, not from the opened stream.
                long totalBytes = sourceItem.Size;
                long startOffset = 0;

                // Resume only applies to local targets. This check runs after the conflict prompt,
                // so an existing shorter file is continued from its end rather than rewritten.
                if (allowResume && targetProvider.ProviderType == FileSystemType.Local && File.Exists(targetFilePath))
                {
                    var localInfo = new FileInfo(targetFilePath);
                    // For example, a 1,000,000-byte source with a 400,000-byte local file resumes
                    // at 400,000. An empty file, or one as large as or larger than the source,
                    // gives offset 0 and a full write.
                    if (localInfo.Length > 0 && localInfo.Length < totalBytes)
                        startOffset = localInfo.Length;
                }

                // Do NOT send a .part file — stream directly to the final destination path.
                var copySuccess = await ExecuteWithRetryAsync(async () =>
                {
                    // The source is opened inside the retried action, so each retry starts with a
                    // fresh stream.
                    var inStream = await sourceProvider.OpenReadAsync(sourceItem.FullPath, ct);

                    await using (inStream)
                    {
                        if (startOffset > 0)
                        {
                            // Seekable sources jump straight to the offset.
                            if (inStream.CanSeek)
                            {
                                inStream.Seek(startOffset, SeekOrigin.Begin);
                            }
                            else
                            {
                                // Other sources are read and discarded in 81,920-byte chunks. An
                                // offset of 200,000 reads 81,920, then 81,920, then 36,160 bytes.
                                byte[] skipBuffer = new byte[81920];
                                long skipped = 0;
                                while (skipped < startOffset)
                                {
                                    int toRead = (int)Math.Min(skipBuffer.Length, startOffset - skipped);
                                    int read = await inStream.ReadAsync(skipBuffer, 0, toRead, ct);
                                    // A source that ends before the offset stops the skip loop
                                    // early instead of spinning forever.
                                    if (read <= 0) break;
                                    skipped += read;
                                }
                            }
                        }

                        Stream outStream;
                        // The special open is used only when resuming into a local file; all other
                        // cases write through the provider.
                        if (startOffset > 0 && targetProvider.ProviderType == FileSystemType.Local)
                        {
                            // The bytes before the offset are kept and the file is cut back to
                            // it, so a retry rewrites the tail instead of appending it again;
                            // opening through the provider would truncate everything.
                            outStream = new FileStream(targetFilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 81920, true);
                            outStream.SetLength(startOffset);
                            outStream.Seek(startOffset, SeekOrigin.Begin);
                        }
                        else
                        {
                            // For every other case the provider opens the target from the start.
                            outStream = await targetProvider.OpenWriteAsync(targetFilePath, ct);
                        }

                        await using (outStream)
                        {
                            byte[] buffer = new byte[81920];
                            // The counter starts at the offset, so progress shows the whole file
                            // and not just the resumed part.
                            long bytesTransferred = startOffset;

                            // A single progress object is updated in place and reported after each
                            // chunk, instead of allocating one per chunk.
                            var opProgress = new OperationProgress
                            {
                                OperationName = isMove ? "Moving" : (startOffset > 0 ? "Resuming" : "Copying"),
                                CurrentItemName = (startOffset > 0 ? "[Navazování] " : "") + sourceItem.Name,
                                TotalBytes = totalBytes,
                                BytesTransferred = bytesTransferred
                            };

                            int bytesRead;
                            // Each read and write gets the token, so cancel takes effect within
                            // one chunk.
                            while ((bytesRead = await inStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                            {
                                await outStream.WriteAsync(buffer, 0, bytesRead, ct);
                                bytesTransferred += bytesRead;

                                if (progress != null)
                                {
                                    opProgress.BytesTransferred = bytesTransferred;
                                    var elapsed = sw.Elapsed.TotalSeconds;
                                    // The speed counts only the bytes sent in this session. Offset
                                    // 400,000 and 1,400,000 bytes done after 2 s give 500,000
                                    // bytes per second.
                                    opProgress.SpeedBytesPerSec = elapsed > 0 ? ((bytesTransferred - startOffset) / elapsed) : 0;
                                    progress.Report(opProgress);
                                }
                            }

                            // The flush runs before disposal so a buffered write error surfaces
                            // inside the retry wrapper, where the user can retry or ignore it.
                            await outStream.FlushAsync(ct);
                        }
                    }
                }, sourceItem, isMove ? "Přesun" : "Kopírování", errorContext, onErrorPrompt);

                // A copy whose error was ignored returns false, so the source is kept and nothing
                // is lost on a move.
                if (isMove && copySuccess)
                {
                    // Remove read-only attribute before deleting source files on Windows
                    if (sourceProvider.ProviderType == FileSystemType.Local && File.Exists(sourceItem.FullPath))
                    {
                        // Only the ReadOnly and System bits are cleared; other attributes such as
                        // Hidden stay set.
                        var attrs = File.GetAttributes(sourceItem.FullPath);
                        if ((attrs & (FileAttributes.ReadOnly | FileAttributes.System)) != 0)
                            File.SetAttributes(sourceItem.FullPath, attrs & ~(FileAttributes.ReadOnly | FileAttributes.System));
                    }

                    // The source delete has its own retry prompt with a separate label. If it is
                    // ignored, the copy stays in place and the source remains too.
                    await ExecuteWithRetryAsync(() => sourceProvider.DeleteFileAsync(sourceItem.FullPath, ct),
                        sourceItem, "Smazání zdrojového souboru (přesun)", errorContext, onErrorPrompt);
                }
            }
        }

        // ====================================================================
        // RETRY HANDLER
        // ====================================================================

        private static async Task<bool> ExecuteWithRetryAsync(
            Func<Task> action, FileSystemItem item, string operationName,
            ErrorActionContext? context, ErrorPromptHandler? onPrompt)
        {
            // Without a caller context, an IgnoreAll answer lasts only for this one call.
            context ??= new ErrorActionContext();

            // The loop ends only on success, ignore, cancel or a rethrown error.
            while (true)
            {
                try
                {
                    await action();
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation bypasses the prompt and propagates at once.
                    throw;
                }
                catch (Exception ex)
                {
                    // Once IgnoreAll is set, later failures in the batch return false without any
                    // prompt.
                    if (context.GlobalDecision == ErrorActionDecision.IgnoreAll)
                        return false;

                    if (onPrompt != null)
                    {
                        // The prompt receives the exception, the item and the operation label.
                        var decision = await onPrompt(ex, item, operationName);
                        if (decision == ErrorActionDecision.IgnoreAll)
                        {
                            // IgnoreAll is stored in the shared context so later items skip their
                            // prompts.
                            context.GlobalDecision = ErrorActionDecision.IgnoreAll;
                        }
                        // Retry runs the whole action again from the start, reopening any streams
                        // it uses.
                        if (decision == ErrorActionDecision.Retry)
                            continue;

                        // Both ignore answers report failure to the caller without throwing.
                        if (decision == ErrorActionDecision.Ignore || decision == ErrorActionDecision.IgnoreAll)
                            return false;

                        // Cancel turns the error into an OperationCanceledException so outer loops
                        // stop.
                        if (decision == ErrorActionDecision.Cancel)
                            throw new OperationCanceledException("Operace zrušena uživatelem kvůli chybě.");
                    }
                    else
                    {
                        // With no prompt handler, the original exception is rethrown unchanged.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Public delete for a single item with the same retry, ignore and cancel handling as
        /// transfers; an ignored failure just ends the call.
        /// </summary>
        public static async Task ExecuteDeleteWithRetryAsync(
            IFileSystemProvider provider, FileSystemItem item, bool permanent, CancellationToken ct,
            ErrorActionContext? errorContext = null, ErrorPromptHandler? onErrorPrompt = null)
        {
            await ExecuteWithRetryAsync(async () =>
            {
                // A local delete that is not permanent goes to the recycle bin when the setting
                // asks for it.
                if (!permanent && provider.ProviderType == FileSystemType.Local && SettingsManager.Instance.Current.DeleteToRecycleBin)
                {
                    // Files and folders both go to the recycle bin through this single call, and
                    // nothing else runs.
                    LocalFileSystemProvider.MoveToRecycleBin(item.FullPath);
                    return;
                }
                if (item.IsDirectory)
                {
                    // Folders are deleted recursively through the provider.
                    await provider.DeleteDirectoryAsync(item.FullPath, true, ct);
                }
                else
                {
                    // Remove read-only attribute before deleting on Windows
                    if (provider.ProviderType == FileSystemType.Local && File.Exists(item.FullPath))
                    {
                        // Read-only or System attributes are cleared first so the local delete is
                        // not refused.
                        var attrs = File.GetAttributes(item.FullPath);
                        if ((attrs & (FileAttributes.ReadOnly | FileAttributes.System)) != 0)
                            File.SetAttributes(item.FullPath, attrs & ~(FileAttributes.ReadOnly | FileAttributes.System));
                    }
                    await provider.DeleteFileAsync(item.FullPath, ct);
                }
            }, item, "Mazání", errorContext, onErrorPrompt);
        }

        /// <summary>
        /// Recursively collects all local files inside an item (file or directory) for adding to an archive.
        /// </summary>
        private static void CollectLocalFilesForArchive(
            FileSystemItem sourceItem, ArchiveFileSystemProvider tgtArch,
            List<(string localPath, string targetEntryPath)> result)
        {
            // The target's internal path is trimmed of slashes so it can be joined with "/" below.
            var basePath = tgtArch.InternalPath?.Trim('/') ?? "";

            // A folder path that does not exist on disk falls to the file test below.
            if (sourceItem.IsDirectory && Directory.Exists(sourceItem.FullPath))
            {
                var dirInfo  = new DirectoryInfo(sourceItem.FullPath);
                // The prefix length is the parent path plus a separator, so the folder's own name
                // stays in each entry. Adding "C:\a\docs" yields "docs/x.txt", and "C:\docs" too:
                // a drive root's own separator is not counted twice.
                var basePathLen = (dirInfo.Parent?.FullName.TrimEnd(Path.DirectorySeparatorChar).Length ?? dirInfo.FullName.Length - dirInfo.Name.Length - 1) + 1;

                // Every file in all subfolders is collected; empty subfolders produce no entries.
                foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
                {
                    // With InternalPath "backup", the file "C:\a\docs\sub\x.txt" gives
                    // "docs/sub/x.txt" and then "backup/docs/sub/x.txt".
                    string rel = file.FullName.Substring(basePathLen).Replace('\\', '/');
                    var targetEntry = string.IsNullOrEmpty(basePath) ? rel : basePath + "/" + rel;
                    result.Add((file.FullName, targetEntry));
                }
            }
            else if (File.Exists(sourceItem.FullPath))
            {
                // A single file goes to the archive's base folder under its own name.
                var targetEntry = string.IsNullOrEmpty(basePath)
                    ? sourceItem.Name
                    : basePath + "/" + sourceItem.Name;
                // A path that is neither an existing folder nor an existing file adds nothing.
                result.Add((sourceItem.FullPath, targetEntry));
            }
        }

        /// <summary>
        /// Recursively downloads a remote item to a local temp directory, returning paths+targetEntries for archive addition.
        /// </summary>
        private static async Task DownloadRemoteItemToLocalAsync(
            IFileSystemProvider srcProvider, FileSystemItem sourceItem,
            string tmpDir, List<(string localPath, string targetEntryPath)> result,
            ArchiveFileSystemProvider tgtArch,
            IProgress<OperationProgress>? progress, CancellationToken ct,
            string? rootDir = null)
        {
            // The root is fixed on the first call and passed down, so every entry path is taken
            // relative to the top temp folder.
            rootDir ??= tmpDir;

            if (sourceItem.IsDirectory)
            {
                // The remote folder is listed first and then mirrored locally. "/pub/docs" becomes
                // "tmp\docs".
                var children = await srcProvider.GetItemsAsync(sourceItem.FullPath, ct);
                var subDir = Path.Combine(tmpDir, sourceItem.Name);
                Directory.CreateDirectory(subDir);

                foreach (var child in children)
                {
                    ct.ThrowIfCancellationRequested();
                    // Parent links are skipped so the recursion never climbs back up.
                    if (!child.IsParentLink)
                        await DownloadRemoteItemToLocalAsync(srcProvider, child, subDir, result, tgtArch, progress, ct, rootDir);
                }
            }
            else
            {
                // The file is saved under its remote name inside the current local folder.
                var localDest = Path.Combine(tmpDir, sourceItem.Name);

                // The counters and stopwatch are per file, so the reported speed is for this file
                // alone.
                long doneBytes = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();

                await using var inStream  = await srcProvider.OpenReadAsync(sourceItem.FullPath, ct);
                // File.Create overwrites any existing file of the same name in the temp folder.
                await using var outStream = File.Create(localDest);
                byte[] buf = new byte[81920];
                int n;
                while ((n = await inStream.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                {
                    await outStream.WriteAsync(buf, 0, n, ct);
                    doneBytes += n;
                    // Speed is reported as 0 until 0.1 s has passed, the same rule the
                    // archive-to-remote upload uses.
                    progress?.Report(new OperationProgress
                    {
                        OperationName = "Stahování z FTP/SFTP...",
                        CurrentItemName = sourceItem.Name,
                        TotalBytes = sourceItem.Size,
                        BytesTransferred = doneBytes,
                        SpeedBytesPerSec = sw.Elapsed.TotalSeconds > 0.1 ? (long)(doneBytes / sw.Elapsed.TotalSeconds) : 0
                    });
                }

                // Compute target entry path relative to tmpDir root
                // e.g. tmpDir/report.pdf  →  report.pdf  (or archiveRoot/report.pdf)
                // e.g. tmpDir/subdir/file  →  subdir/file
                string localRel = localDest.Substring(rootDir.Length)
                    .TrimStart(Path.DirectorySeparatorChar)
                    .Replace('\\', '/');
                // With target InternalPath "backup", the local "docs/a.txt" becomes
                // "backup/docs/a.txt".
                string targetEntry = BuildTargetEntryPath(tgtArch, localRel);
                // Every call in the recursion appends to the same list, which the caller then adds
                // to the archive in one batch.
                result.Add((localDest, targetEntry));
            }
        }

        /// <summary>
        /// Deletes an item from inside an archive.
        /// </summary>
        private static async Task DeleteItemFromArchive(
            ArchiveFileSystemProvider arch, FileSystemItem item,
            IProgress<OperationProgress>? progress, CancellationToken ct)
        {
            // Folders are removed recursively from the archive and single files by entry path.
            if (item.IsDirectory)
                await arch.DeleteDirectoryAsync(item.FullPath, true, ct);
            else
                await arch.DeleteFileAsync(item.FullPath, ct);
        }

        /// <summary>Combines a remote directory path with a relative entry path using forward slashes.</summary>
        internal static string CombineRemotePath(string dir, string relativePath)
        {
            // ("/pub/", "/a/b") gives "/pub/a/b", and a directory of "/" or "" gives "/a/b"
            // because the trimmed base is empty.
            var baseDir = dir.TrimEnd('/');
            var rel   = relativePath.TrimStart('/');
            return baseDir + "/" + rel;
        }

        /// <summary>Returns the parent directory of a remote path using forward slashes.</summary>
        internal static string GetRemoteParentDir(string remotePath)
        {
            // "/pub/a.txt" gives "/pub". "/a.txt", with its slash at index 0, and "a.txt", with
            // none, both give "/".
            int last = remotePath.LastIndexOf('/');
            return last <= 0 ? "/" : remotePath.Substring(0, last);
        }

        /// <summary>
        /// Calculates total count of files and aggregate size in bytes of a collection of FileSystemItems.
        /// Also triggers folder scanning callback to keep UI user interface feedback updated.
        /// </summary>
        public static async Task<(int FilesCount, long BytesCount)> CalculateTotalTransferSizeAsync(
            IFileSystemProvider provider, IEnumerable<FileSystemItem> items, Action<string, int, long>? onScanFolder = null, CancellationToken ct = default)
        {
            // The totals are built up across the whole item list and any nested folders.
            int filesCount = 0;
            long bytesCount = 0;

            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                // Parent links are skipped so nothing is counted twice.
                if (item.IsParentLink) continue;

                // File sizes come from item metadata, so no disk or server access is needed for
                // plain files.
                if (!item.IsDirectory)
                {
                    filesCount++;
                    bytesCount += item.Size;
                    // The callback gets the file's folder and the running totals; a path with no
                    // folder part is passed as it is.
                    onScanFolder?.Invoke(Path.GetDirectoryName(item.FullPath) ?? item.FullPath, filesCount, bytesCount);
                }
                else
                {
                    // The folder is announced before scanning so the UI can show which folder is
                    // being scanned.
                    onScanFolder?.Invoke(item.FullPath, filesCount, bytesCount);

                    // Local folders are walked with an explicit stack rather than recursion, so
                    // deep trees do not grow the call stack.
                    if (provider.ProviderType == FileSystemType.Local && Directory.Exists(item.FullPath))
                    {
                        var stack = new Stack<string>();
                        stack.Push(item.FullPath);
                        while (stack.Count > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            var currentDir = stack.Pop();
                            // Each folder popped from the stack is reported with the running
                            // totals.
                            onScanFolder?.Invoke(currentDir, filesCount, bytesCount);
                            // Folders that cannot be read are skipped silently, and counting
                            // continues with the rest.
                            try
                            {
                                var dirInfo = new DirectoryInfo(currentDir);
                                foreach (var sub in dirInfo.EnumerateDirectories())
                                    stack.Push(sub.FullName);
                                foreach (var f in dirInfo.EnumerateFiles())
                                {
                                    ct.ThrowIfCancellationRequested();
                                    filesCount++;
                                    bytesCount += f.Length;
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // Other providers recurse through their listings, and the recursive call
                        // skips parent links itself.
                        var remoteChildren = await provider.GetItemsAsync(item.FullPath, ct);
                        // A null listing adds nothing to the totals.
                        if (remoteChildren != null)
                        {
                            // The same callback and token are passed down, so scanning feedback
                            // and cancel work at every depth.
                            var (subCount, subSize) = await CalculateTotalTransferSizeAsync(provider, remoteChildren, onScanFolder, ct);
                            filesCount += subCount;
                            bytesCount += subSize;
                        }
                    }
                }
            }
            // The file count and byte total are returned together as a named tuple.
            return (filesCount, bytesCount);
        }
    }
}
