/*
 * Tests for VfsManager.TransferItemAsync and its helpers. Files and folders are copied or moved
 * between local folders, FTP, SFTP, zip archives and an ISO image. Overwrite and error prompts are
 * answered per call or through a shared context that remembers an "all" answer across calls. A
 * shorter existing target is resumed. Other tests count the files and bytes of a selection, and
 * check that deletion goes to the recycle bin unless it is permanent. The remote tests need the
 * servers described by TestServers.
 */
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;
using CYNOVIA.Core.VFS;
using Xunit;

namespace CYNOVIA.Core.Tests
{
    public class TransferTests
    {
        /// <summary>
        /// Lists the folder and picks the item by name. Single throws if the name is missing or
        /// appears twice.
        /// </summary>
        private static async Task<FileSystemItem> Item(IFileSystemProvider provider, string folder, string name) =>
            (await provider.GetItemsAsync(folder)).Single(i => i.Name == name);

        /// <summary>
        /// Reads the file through the provider, so it works the same for local, remote and archive
        /// paths.
        /// </summary>
        private static async Task<string> Read(IFileSystemProvider provider, string path)
        {
            using var reader = new StreamReader(await provider.OpenReadAsync(path));
            return await reader.ReadToEndAsync();
        }

        [Fact]
        public async Task LocalToFtpAndBackAndMoveOnServer()
        {
            using var dir = new TempDir();
            dir.File("up/a.txt", "payload");
            var local = new LocalFileSystemProvider();
            var ftp = RemoteProviderTests.Connect("ftp", out var profile);
            string remote = TestServers.NewRemoteDir(profile);
            await ftp.CreateDirectoryAsync(remote + "/moved");

            // A local file is uploaded into the remote folder under its own name.
            await VfsManager.TransferItemAsync(local, await Item(local, dir.Path + "/up", "a.txt"), ftp, remote);
            Assert.Equal("payload", await Read(ftp, remote + "/a.txt"));

            string down = Path.Combine(dir.Path, "down");
            Directory.CreateDirectory(down);
            await VfsManager.TransferItemAsync(ftp, await Item(ftp, remote, "a.txt"), local, down);
            Assert.Equal("payload", File.ReadAllText(Path.Combine(down, "a.txt")));

            // A second provider on the same server is the move target, so the move happens between
            // two provider instances. The source file must then be gone from the first.
            var second = VfsManager.CreateProvider("/", profile);
            await VfsManager.TransferItemAsync(ftp, await Item(ftp, remote, "a.txt"), second, remote + "/moved", isMove: true);
            Assert.False(await ftp.ExistsAsync(remote + "/a.txt"));
            Assert.Equal("payload", await Read(ftp, remote + "/moved/a.txt"));
        }

        [Fact]
        public async Task FolderTreeToSftp()
        {
            using var dir = new TempDir();
            dir.File("tree/one.txt", "1");
            dir.File("tree/inner/two.txt", "2");
            var local = new LocalFileSystemProvider();
            var sftp = RemoteProviderTests.Connect("sftp", out var profile);
            string remote = TestServers.NewRemoteDir(profile);
            await sftp.CreateDirectoryAsync(remote);

            // Transferring a folder copies its whole tree, including the nested inner/two.txt.
            await VfsManager.TransferItemAsync(local, await Item(local, dir.Path, "tree"), sftp, remote);

            Assert.Equal("1", await Read(sftp, remote + "/tree/one.txt"));
            Assert.Equal("2", await Read(sftp, remote + "/tree/inner/two.txt"));
        }

        [Fact]
        public async Task ArchiveSourcesAndTargets()
        {
            using var dir = new TempDir();
            string zip = dir.Zip();
            var source = (ArchiveFileSystemProvider)VfsManager.CreateProvider(zip + "#");
            var docs = await Item(source, zip + "#", "docs");

            // Case 1: zip folder to FTP
            var ftp = RemoteProviderTests.Connect("ftp", out var profile);
            string remote = TestServers.NewRemoteDir(profile);
            await ftp.CreateDirectoryAsync(remote);
            // The "docs" folder from the zip arrives with its subfolder, so docs/sub/b.txt exists
            // on the server.
            await VfsManager.TransferItemAsync(source, docs, ftp, remote);
            Assert.Equal("beta", await Read(ftp, remote + "/docs/sub/b.txt"));

            // Case 4: FTP file into a zip folder
            string target = dir.Zip("target.zip");
            var targetZip = (ArchiveFileSystemProvider)VfsManager.CreateProvider(target + "#docs");
            // The target folder is listed once before anything is transferred into it.
            await targetZip.GetItemsAsync(target + "#docs");
            await VfsManager.TransferItemAsync(ftp, await Item(ftp, remote + "/docs", "a.txt"), targetZip, target + "#docs");
            Assert.Equal("alpha", await Read(targetZip, target + "#docs/a.txt"));

            // Case 2: zip to zip, into the target's current folder
            await VfsManager.TransferItemAsync(source, await Item(source, zip + "#", "top.txt"), targetZip, target + "#docs");
            Assert.Equal("top", await Read(targetZip, target + "#docs/top.txt"));

            // Case 5: a local file into the zip
            await VfsManager.TransferItemAsync(new LocalFileSystemProvider(), await Item(new LocalFileSystemProvider(), Path.GetDirectoryName(dir.File("loc/l.txt", "local"))!, "l.txt"), targetZip, target + "#docs");
            Assert.Equal("local", await Read(targetZip, target + "#docs/l.txt"));

            // ISO to zip takes the provider-reading path
            using var iso = new IsoFileSystemProvider(RemoteProviderTests.BuildIso(dir));
            // The ISO provider is not an archive provider, so the item is read through the
            // provider's streams.
            await VfsManager.TransferItemAsync(iso, await Item(iso, iso.IsoFilePath + "#", "readme.txt"), targetZip, target + "#docs");
            Assert.Equal("iso readme", await Read(targetZip, target + "#docs/readme.txt"));
        }

        [Fact]
        public async Task ZipToLocalAnswersSkipAndOverwrite()
        {
            using var dir = new TempDir();
            string zip = dir.Zip();
            var source = (ArchiveFileSystemProvider)VfsManager.CreateProvider(zip + "#");
            string outDir = Path.GetDirectoryName(dir.File("out/top.txt", "old"))!;
            var top = await Item(source, zip + "#", "top.txt");
            var local = new LocalFileSystemProvider();

            // Skip leaves the existing "old" text. Overwrite then replaces it with the zip's
            // "top".
            await VfsManager.TransferItemAsync(source, top, local, outDir, onOverwritePrompt: (_, _, _) => Task.FromResult(FileOverwriteDecision.Skip));
            Assert.Equal("old", File.ReadAllText(Path.Combine(outDir, "top.txt")));
            await VfsManager.TransferItemAsync(source, top, local, outDir, onOverwritePrompt: (_, _, _) => Task.FromResult(FileOverwriteDecision.Overwrite));
            Assert.Equal("top", File.ReadAllText(Path.Combine(outDir, "top.txt")));

            // No prompt handler is passed, and the test expects the extracted folder to be written
            // out regardless.
            await VfsManager.TransferItemAsync(source, await Item(source, zip + "#", "docs"), local, outDir);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(outDir, "docs", "sub", "b.txt")));
        }

        [Fact]
        public async Task ResumeAndSharedOverwriteAnswer()
        {
            using var dir = new TempDir();
            var local = new LocalFileSystemProvider();
            dir.File("src/big.txt", "0123456789");
            dir.File("src/other.txt", "new");
            string dst = Path.GetDirectoryName(dir.File("dst/big.txt", "XYZ"))!;
            dir.File("dst/other.txt", "old");
            var context = new TransferConflictContext();
            int prompts = 0;
            // The handler counts its calls, to show that the shared context stores OverwriteAll
            // after the first answer.
            OverwritePromptHandler prompt = (_, _, _) => { prompts++; return Task.FromResult(FileOverwriteDecision.OverwriteAll); };

            foreach (var name in new[] { "big.txt", "other.txt" })
                await VfsManager.TransferItemAsync(local, await Item(local, dir.Path + "/src", name), local, dst, conflictContext: context, onOverwritePrompt: prompt);

            // One prompt covers both files, because the context remembers OverwriteAll for
            // other.txt.
            Assert.Equal(1, prompts);
            // The test expects the shorter target to be resumed, not replaced. "XYZ" already has 3
            // bytes, so only source bytes 3 to 9 ("3456789") are appended, giving "XYZ3456789".
            // The equal-length other.txt is replaced by "new".
            Assert.Equal("XYZ3456789", File.ReadAllText(Path.Combine(dst, "big.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "other.txt")));

            // A resumed copy that fails after writing and is retried writes its tail once.
            File.WriteAllText(Path.Combine(dst, "big.txt"), "XYZ");
            // FailOnce throws at the first progress report, after part of the tail is written, and
            // the error prompt answers Retry. The result must still be "XYZ3456789", so the retry
            // starts from the right offset and does not append the tail twice.
            await VfsManager.TransferItemAsync(local, await Item(local, dir.Path + "/src", "big.txt"), local, dst,
                progress: new FailOnce(), onOverwritePrompt: prompt, onErrorPrompt: (_, _, _) => Task.FromResult(ErrorActionDecision.Retry));
            Assert.Equal("XYZ3456789", File.ReadAllText(Path.Combine(dst, "big.txt")));
        }

        /// <summary>The first progress report fails, as a dropped link would after the first chunk.</summary>
        private sealed class FailOnce : IProgress<OperationProgress>
        {
            /// <summary>
            /// The flag makes only the first report throw, so the retried copy can finish.
            /// </summary>
            private bool _failed;
            public void Report(OperationProgress value)
            {
                if (_failed) return;
                _failed = true;
                throw new IOException("link dropped");
            }
        }

        [Fact]
        public async Task FolderMoveKeepsFilesThatWereNotMoved()
        {
            using var dir = new TempDir();
            var local = new LocalFileSystemProvider();
            dir.File("src/tree/a.txt", "a");
            dir.File("src/tree/b.txt", "new b");
            dir.File("src/tree/.hidden", "h");
            string dst = Path.GetDirectoryName(dir.File("dst/tree/b.txt", "old b"))!;

            // The move answers Skip for b.txt, which already exists in the target tree.
            await VfsManager.TransferItemAsync(local, await Item(local, dir.Path + "/src", "tree"), local, Path.GetDirectoryName(dst)!, isMove: true,
                onOverwritePrompt: (_, _, _) => Task.FromResult(FileOverwriteDecision.Skip));

            Assert.Equal("a", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.False(File.Exists(Path.Combine(dir.Path, "src", "tree", "a.txt")));
            // The skipped b.txt and the dot-named .hidden both remain in the source with their
            // content, so the move must not delete the source folder while it still holds them.
            Assert.Equal("new b", File.ReadAllText(Path.Combine(dir.Path, "src", "tree", "b.txt")));
            Assert.Equal("h", File.ReadAllText(Path.Combine(dir.Path, "src", "tree", ".hidden")));
        }

        [Fact]
        public async Task ErrorPromptAnswers()
        {
            using var dir = new TempDir();
            var local = new LocalFileSystemProvider();
            string dst = Path.GetDirectoryName(dir.File("dst/keep.txt"))!;
            string missing = Path.Combine(dir.Path, "missing.txt");
            // The item is built by hand for a file that does not exist, so every copy starts with
            // an error.
            var item = new FileSystemItem { Name = "missing.txt", FullPath = missing, Size = 4, SourceType = FileSystemType.Local };
            Task Copy(ErrorActionContext? ctx, ErrorPromptHandler handler) =>
                VfsManager.TransferItemAsync(local, item, local, dst, errorContext: ctx, onErrorPrompt: handler);

            // The Retry handler creates the file before answering, so the retried copy succeeds
            // with "late".
            await Copy(null, (_, _, _) => { File.WriteAllText(missing, "late"); return Task.FromResult(ErrorActionDecision.Retry); });
            Assert.Equal("late", File.ReadAllText(Path.Combine(dst, "missing.txt")));
            File.Delete(missing);
            File.Delete(Path.Combine(dst, "missing.txt"));

            // Ignore skips the file without throwing, and nothing is written.
            await Copy(null, (_, _, _) => Task.FromResult(ErrorActionDecision.Ignore));
            Assert.False(File.Exists(Path.Combine(dst, "missing.txt")));

            var shared = new ErrorActionContext();
            int prompts = 0;
            // The shared context remembers IgnoreAll, so the second copy is not prompted: one
            // prompt for two failures.
            for (int i = 0; i < 2; i++)
                await Copy(shared, (_, _, _) => { prompts++; return Task.FromResult(ErrorActionDecision.IgnoreAll); });
            Assert.Equal(1, prompts);

            // Cancel ends the transfer with an OperationCanceledException or a subclass of it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Copy(null, (_, _, _) => Task.FromResult(ErrorActionDecision.Cancel)));
        }

        [Fact]
        public async Task TotalsCountFoldersOnDiskAndInArchives()
        {
            using var dir = new TempDir();
            dir.File("tree/a.txt", "12345");
            dir.File("tree/sub/b.txt", "123");
            var local = new LocalFileSystemProvider();
            var scanned = new List<string>();
            // The selection is the folder listing, with its parent link. a.txt has 5 bytes and
            // sub/b.txt 3, giving 2 files and 8 bytes. Each folder scanned is reported to the
            // callback, including the nested "sub".
            var (files, bytes) = await VfsManager.CalculateTotalTransferSizeAsync(local, (await local.GetItemsAsync(dir.Path)).ToList(), (f, _, _) => scanned.Add(f));
            Assert.Equal((2, 8L), (files, bytes));
            Assert.Contains(Path.Combine(dir.Path, "tree", "sub"), scanned);

            string zip = dir.Zip();
            var archive = new ArchiveFileSystemProvider(zip);
            // The zip holds "top", "alpha" and "beta": 3 files of 3+5+4 = 12 bytes.
            Assert.Equal((3, 12L), await VfsManager.CalculateTotalTransferSizeAsync(archive, await archive.GetItemsAsync(zip + "#")));
        }

        [Fact]
        public async Task DeleteGoesToRecycleBinUnlessPermanent()
        {
            using var dir = new TempDir();
            var local = new LocalFileSystemProvider();
            var settings = SettingsManager.Instance.Current;
            // The recycle bin is checked at $XDG_DATA_HOME/Trash/files. The ! assumes the variable
            // is set.
            string trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Trash", "files");
            // The random name keeps this file from colliding with anything already in the trash
            // folder.
            string name = "bin_" + Guid.NewGuid().ToString("N")[..6] + ".txt";
            dir.File(name, "soft");
            dir.File("tree/x.txt");
            dir.File("hard.txt");

            settings.DeleteToRecycleBin = true;
            await VfsManager.ExecuteDeleteWithRetryAsync(local, await Item(local, dir.Path, name), false, default);
            Assert.False(File.Exists(Path.Combine(dir.Path, name)));
            Assert.Equal("soft", File.ReadAllText(Path.Combine(trash, name)));

            // With the permanent flag set, the folder is removed even though DeleteToRecycleBin is
            // on, and it must not appear in the trash.
            await VfsManager.ExecuteDeleteWithRetryAsync(local, await Item(local, dir.Path, "tree"), true, default);
            Assert.False(Directory.Exists(Path.Combine(dir.Path, "tree")));
            Assert.False(Directory.Exists(Path.Combine(trash, "tree")));

            // With the setting off, a non-permanent delete also bypasses the bin. The finally
            // block restores the setting to true.
            settings.DeleteToRecycleBin = false;
            try
            {
                await VfsManager.ExecuteDeleteWithRetryAsync(local, await Item(local, dir.Path, "hard.txt"), false, default);
                Assert.False(File.Exists(Path.Combine(dir.Path, "hard.txt")));
                Assert.False(File.Exists(Path.Combine(trash, "hard.txt")));
            }
            finally { settings.DeleteToRecycleBin = true; }
        }
    }
}
