/*
 * Tests for VfsManager.CreateProvider and the non-local providers. The first test checks which
 * provider type a path or URL produces and how a URL fills the connection profile. The live tests
 * connect to the FTP and SFTP servers described by TestServers. They check writing, reading,
 * listing, renaming, reconnecting after Dispose, and refusing to reconnect when AutoReconnect is
 * off, and one runs FTP work on a single-thread context that must not hang. Other tests check that
 * bad key files or encodings fail on first use, and that a DiscUtils-built ISO image can be listed
 * and read but not modified.
 */
using System.Text;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;
using CYNOVIA.Core.VFS;
using DiscUtils.Iso9660;
using Xunit;

namespace CYNOVIA.Core.Tests
{
    public class RemoteProviderTests
    {
        [Fact]
        public void CreateProviderPicksTheFileSystem()
        {
            using var dir = new TempDir();
            // "Drives" is a pseudo path handled by the local provider.
            Assert.IsType<LocalFileSystemProvider>(VfsManager.CreateProvider(dir.Path));
            Assert.IsType<LocalFileSystemProvider>(VfsManager.CreateProvider("Drives"));
            // A .zip path selects the archive provider even though the file does not exist. The
            // part after '#' becomes InternalPath.
            Assert.IsType<ArchiveFileSystemProvider>(VfsManager.CreateProvider(Path.Combine(dir.Path, "a.zip")));
            var inner = Assert.IsType<ArchiveFileSystemProvider>(VfsManager.CreateProvider(Path.Combine(dir.Path, "a.zip#dir")));
            Assert.Equal("dir", inner.InternalPath);
            // For an ISO, IsoFilePath is the part before '#', so "b.iso#" names the image root.
            var iso = Assert.IsType<IsoFileSystemProvider>(VfsManager.CreateProvider(Path.Combine(dir.Path, "b.iso#")));
            Assert.Equal(Path.Combine(dir.Path, "b.iso"), iso.IsoFilePath);
            // A '#' inside the name of an existing folder must not be read as an archive mark. The
            // folder is created first so the path exists when it is classified.
            Directory.CreateDirectory(Path.Combine(dir.Path, "C# projects"));
            Assert.IsType<LocalFileSystemProvider>(VfsManager.CreateProvider(Path.Combine(dir.Path, "C# projects")));

            // The URL gives user, password, port and path. The ftps scheme sets UseEncryption.
            var ftp = Assert.IsType<FtpFileSystemProvider>(VfsManager.CreateProvider("ftps://joe:pw@example.test:2121/pub"));
            Assert.Equal(("example.test", 2121, "joe", "pw", "/pub", true),
                (ftp.Profile.Host, ftp.Profile.Port, ftp.Profile.Username, ftp.Profile.Password, ftp.Profile.InitialRemotePath, ftp.Profile.UseEncryption));
            // SFTP defaults to port 22 when none is given. Without a user, FTP falls back to
            // "anonymous" and SFTP to "root".
            var sftp = Assert.IsType<SftpFileSystemProvider>(VfsManager.CreateProvider("sftp://ann@example.test/home"));
            Assert.Equal((22, "ann"), (sftp.Profile.Port, sftp.Profile.Username));
            Assert.Equal("anonymous", Assert.IsType<FtpFileSystemProvider>(VfsManager.CreateProvider("ftp://example.test/pub")).Profile.Username);
            Assert.Equal("root", Assert.IsType<SftpFileSystemProvider>(VfsManager.CreateProvider("sftp://example.test/home")).Profile.Username);

            var profile = TestServers.Ftp();
            // When a profile is passed, a slash-rooted path belongs to that server, and the
            // provider keeps the same profile object. A drive path still goes to the local
            // provider.
            Assert.Same(profile, Assert.IsType<FtpFileSystemProvider>(VfsManager.CreateProvider("/pub", profile)).Profile);
            Assert.IsType<LocalFileSystemProvider>(VfsManager.CreateProvider("C:\\data", profile));
        }

        public static TheoryData<string> Protocols => new() { "ftp", "sftp" };

        /// <summary>
        /// The URL carries only the host, so the port and credentials come from the supplied
        /// profile.
        /// </summary>
        public static IFileSystemProvider Connect(string protocol, out ConnectionProfile profile)
        {
            profile = protocol == "ftp" ? TestServers.Ftp() : TestServers.Sftp();
            return VfsManager.CreateProvider(protocol + "://" + profile.Host, profile);
        }

        [Theory]
        [MemberData(nameof(Protocols))]
        public async Task RemoteFileOperationsAndReconnect(string protocol)
        {
            var provider = Connect(protocol, out var profile);
            string root = TestServers.NewRemoteDir(profile);
            // One call creates both "sub" and "deep", so missing intermediate folders are created.
            await provider.CreateDirectoryAsync(root + "/sub/deep");

            // The file is written with backslashes and read with slashes, so both separators must
            // reach the same remote file.
            await using (var w = await provider.OpenWriteAsync(root + "\\sub\\a.txt"))
                await w.WriteAsync(Encoding.UTF8.GetBytes("hello"));
            using (var r = new StreamReader(await provider.OpenReadAsync(root + "/sub/a.txt")))
                Assert.Equal("hello", await r.ReadToEndAsync());

            var listing = await provider.GetItemsAsync(root + "/sub");
            // As with local folders, the parent link leads one level up and the listed folder
            // becomes CurrentDirectory.
            Assert.True(listing[0].IsParentLink);
            Assert.Equal(root, listing[0].FullPath);
            Assert.Equal(root + "/sub", provider.CurrentDirectory);
            var file = listing.Single(i => i.Name == "a.txt");
            Assert.Equal((5L, ".txt", root + "/sub/a.txt"), (file.Size, file.Extension, file.FullPath));
            Assert.True(listing.Single(i => i.Name == "deep").IsDirectory);

            await provider.RenameAsync(root + "/sub/a.txt", root + "/sub/b.txt");
            Assert.True(await provider.ExistsAsync(root + "/sub/b.txt"));
            Assert.False(await provider.ExistsAsync(root + "/sub/a.txt"));

            ((IDisposable)provider).Dispose();
            // After Dispose the provider is still usable: with AutoReconnect on by default, this
            // listing reconnects.
            Assert.Contains(await provider.GetItemsAsync(root), i => i.Name == "sub");
            var settings = SettingsManager.Instance.Current;
            // With AutoReconnect off, a disposed provider must fail with IOException instead of
            // reconnecting. The finally block turns the setting back on for later tests.
            settings.AutoReconnect = false;
            try
            {
                ((IDisposable)provider).Dispose();
                await Assert.ThrowsAsync<IOException>(() => provider.GetItemsAsync(root));
            }
            finally { settings.AutoReconnect = true; }

            // Once AutoReconnect is back on, the same provider reconnects again and deletes the
            // folders it created.
            await provider.DeleteDirectoryAsync(root + "/sub");
            Assert.DoesNotContain(await provider.GetItemsAsync(root), i => i.Name == "sub");
            await provider.DeleteDirectoryAsync(root);
            ((IDisposable)provider).Dispose();
        }

        [Fact]
        public async Task FtpReadAndDisposeEndOnAOneThreadContext()
        {
            // The work runs on OneThreadContext, where every continuation is queued to one thread.
            // Run returns false after 20 s if the reads, writes or Dispose block waiting for that
            // thread.
            var provider = Connect("ftp", out var profile);
            string root = TestServers.NewRemoteDir(profile);
            await provider.CreateDirectoryAsync(root);

            string? text = null;
            // text is assigned inside the async lambda and checked only after Run has returned
            // true.
            Assert.True(OneThreadContext.Run(async () =>
            {
                using (var writer = new StreamWriter(await provider.OpenWriteAsync(root + "/a.txt")))
                    await writer.WriteAsync("ui");
                using (var reader = new StreamReader(await provider.OpenReadAsync(root + "/a.txt")))
                    text = await reader.ReadToEndAsync();
                ((IDisposable)provider).Dispose();
            }, TimeSpan.FromSeconds(20)));
            Assert.Equal("ui", text);
        }

        [Fact]
        public async Task BadKeyFileOrEncodingFailsTheConnectionNotTheProvider()
        {
            // A missing key file must not fail CreateProvider. It fails the first operation with
            // FileNotFoundException, and the message names the path.
            var sftp = TestServers.Sftp();
            sftp.PrivateKeyPath = Path.Combine(Path.GetTempPath(), "missing_" + Guid.NewGuid().ToString("N"));
            var provider = VfsManager.CreateProvider("sftp://" + sftp.Host, sftp);
            var error = await Assert.ThrowsAsync<FileNotFoundException>(() => provider.GetItemsAsync("/"));
            Assert.Contains(sftp.PrivateKeyPath, error.Message);

            // An unknown encoding name likewise surfaces as ArgumentException from the first
            // listing.
            var ftp = TestServers.Ftp();
            ftp.EncodingName = "no-such-encoding";
            provider = VfsManager.CreateProvider("ftp://" + ftp.Host, ftp);
            await Assert.ThrowsAsync<ArgumentException>(() => provider.GetItemsAsync("/"));
        }

        /// <summary>An image with readme.txt and docs/guide.txt.</summary>
        public static string BuildIso(TempDir dir)
        {
            // Joliet is enabled in the builder. The second file's backslash path creates the
            // "docs" directory in the image.
            var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = "TEST" };
            builder.AddFile("readme.txt", Encoding.UTF8.GetBytes("iso readme"));
            builder.AddFile("docs\\guide.txt", Encoding.UTF8.GetBytes("guide text"));
            string iso = Path.Combine(dir.Path, "image.iso");
            builder.Build(iso);
            return iso;
        }

        [Fact]
        public async Task IsoImageIsListedAndRead()
        {
            using var dir = new TempDir();
            string iso = BuildIso(dir);
            using var provider = (IsoFileSystemProvider)VfsManager.CreateProvider(iso);

            // At the image root the parent link is the folder holding the .iso file. The order of
            // the remaining items is not assumed, so the test sorts them.
            var root = await provider.GetItemsAsync(iso);
            Assert.Equal(dir.Path, root[0].FullPath);
            Assert.Equal(new[] { "docs", "readme.txt" }, root.Skip(1).Select(i => i.Name).OrderBy(n => n));
            // Inside the image, the parent of "#docs" is the image root "iso#", and the full paths
            // of items below it use '/' after the '#'.
            var docs = await provider.GetItemsAsync(iso + "#docs");
            Assert.Equal(iso + "#", docs[0].FullPath);
            var guide = docs.Single(i => i.Name == "guide.txt");
            // The size of 10 is the length of "guide text".
            Assert.Equal((10L, iso + "#docs/guide.txt"), (guide.Size, guide.FullPath));
            using var reader = new StreamReader(await provider.OpenReadAsync(guide.FullPath));
            Assert.Equal("guide text", await reader.ReadToEndAsync());
            // The ISO provider is read-only, so deletion throws NotSupportedException.
            await Assert.ThrowsAsync<NotSupportedException>(() => provider.DeleteFileAsync(guide.FullPath));
        }
    }
}
