using System.Formats.Tar;
using CYNOVIA.Core.Services;
using CYNOVIA.Core.VFS;
using SharpCompress.Writers.SevenZip;
using Xunit;

namespace CYNOVIA.Core.Tests
{
    /// <summary>
    /// Paths inside an archive take the form "&lt;archive file&gt;#&lt;inner path&gt;". An empty
    /// inner path is the archive root.
    /// </summary>
    public class ArchiveProviderTests
    {
        private static async Task<string> ReadEntry(ArchiveFileSystemProvider archive, string path)
        {
            using var reader = new StreamReader(await archive.OpenReadAsync(path));
            return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// The parent link is dropped and names are sorted, so the assertions do not depend on
        /// listing order.
        /// </summary>
        private static async Task<string[]> Names(ArchiveFileSystemProvider archive, string path) =>
            (await archive.GetItemsAsync(path)).Where(i => !i.IsParentLink).Select(i => i.Name).OrderBy(n => n).ToArray();

        [Fact]
        public async Task ZipBrowseReadExtractAddAndDelete()
        {
            using var dir = new TempDir();
            string zip = dir.Zip();
            using var archive = new ArchiveFileSystemProvider(zip);

            var root = await archive.GetItemsAsync(zip + "#");
            // The first item at the root is the parent link. It leads out of the archive to the
            // folder that holds it.
            Assert.Equal(dir.Path, root[0].FullPath);
            Assert.Equal(new[] { "docs", "top.txt" }, await Names(archive, zip + "#"));
            var docs = await archive.GetItemsAsync(zip + "#docs");
            // Inside a folder, the parent link leads back to the archive root "zip#".
            Assert.Equal(zip + "#", docs[0].FullPath);
            Assert.Equal(new[] { "a.txt", "sub" }, await Names(archive, zip + "#docs"));
            Assert.Equal("beta", await ReadEntry(archive, zip + "#docs/sub/b.txt"));

            string outDir = Path.Combine(dir.Path, "out");
            // Extracting the children of docs puts them directly under outDir, without a docs
            // level.
            var extracted = await archive.ExtractItemsToDirectoryAsync(docs.Where(i => !i.IsParentLink), outDir);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(outDir, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(outDir, "sub", "b.txt")));
            Assert.All(extracted, e => Assert.True(File.Exists(e.localPath)));

            await archive.AddFilesToArchiveAsync(new[] { (dir.File("new.txt", "fresh"), "docs/new.txt") });
            Assert.Equal("fresh", await ReadEntry(archive, zip + "#docs/new.txt"));

            await archive.DeleteFileAsync(zip + "#top.txt");
            await archive.DeleteDirectoryAsync(zip + "#docs");
            Assert.Empty(await Names(archive, zip + "#"));
        }

        [Fact]
        public async Task TarIsRepackedOnAddAndDelete()
        {
            using var dir = new TempDir();
            // Not in a using block: the source tree is deleted right after packing, so only the
            // tar holds the data.
            var src = new TempDir();
            src.File("docs/a.txt", "alpha");
            src.File("top.txt", "top");
            string tar = Path.Combine(dir.Path, "t.tar");
            // Without the base directory, entries sit at the tar root as docs/a.txt and top.txt.
            TarFile.CreateFromDirectory(src.Path, tar, false);
            src.Dispose();
            using var archive = new ArchiveFileSystemProvider(tar);

            Assert.Equal(new[] { "a.txt" }, await Names(archive, tar + "#docs"));
            await archive.AddFilesToArchiveAsync(new[] { (dir.File("n.txt", "new"), "docs/n.txt") });
            Assert.Equal("new", await ReadEntry(archive, tar + "#docs/n.txt"));
            // The existing entry must survive the repack that adding a file causes.
            Assert.Equal("alpha", await ReadEntry(archive, tar + "#docs/a.txt"));

            await archive.DeleteDirectoryAsync(tar + "#docs");
            Assert.Equal(new[] { "top.txt" }, await Names(archive, tar + "#"));
        }

        [Fact]
        public async Task SevenZipOpensAgainAfterRepack()
        {
            using var dir = new TempDir();
            string sevenZip = Path.Combine(dir.Path, "s.7z");
            // The writer and the file are closed before the provider opens the archive.
            using (var fs = File.Create(sevenZip))
            using (var writer = new SevenZipWriter(fs, new SevenZipWriterOptions()))
                writer.Write("docs/a.txt", new MemoryStream("alpha"u8.ToArray()), null);
            using var archive = new ArchiveFileSystemProvider(sevenZip);

            Assert.Equal(new[] { "a.txt" }, await Names(archive, sevenZip + "#docs"));
            await archive.AddFilesToArchiveAsync(new[] { (dir.File("n.txt", "new"), "docs/n.txt") });
            Assert.Equal(new[] { "a.txt", "n.txt" }, await Names(archive, sevenZip + "#docs"));
            Assert.Equal("alpha", await ReadEntry(archive, sevenZip + "#docs/a.txt"));

            await archive.DeleteFileAsync(sevenZip + "#docs/a.txt");
            Assert.Equal(new[] { "n.txt" }, await Names(archive, sevenZip + "#docs"));
        }

        [Fact]
        public async Task TarGzIsBrowsedAndKeepsItsEntriesWhenAddedTo()
        {
            using var dir = new TempDir();
            dir.File("src/tree/inner/c.txt", "gamma");
            string tgz = Path.Combine(dir.Path, "p.tar.gz");
            // A folder is stored under its own name, "tree", and a file under "one.txt", both at
            // the archive root.
            await ArchiveFileSystemProvider.CreateTarArchiveAsync(tgz, new[] { Path.Combine(dir.Path, "src", "tree"), dir.File("src/one.txt", "one") });
            // A path ending in "#" makes VfsManager return an archive provider.
            var archive = (ArchiveFileSystemProvider)VfsManager.CreateProvider(tgz + "#");

            Assert.Equal(new[] { "one.txt", "tree" }, await Names(archive, tgz + "#"));
            Assert.Equal(new[] { "c.txt" }, await Names(archive, tgz + "#tree/inner"));
            Assert.Equal("gamma", await ReadEntry(archive, tgz + "#tree/inner/c.txt"));
            Assert.Equal(new[] { "inner" }, await Names(archive, tgz + "#tree"));

            dir.File("add/folder/f.txt", "folder file");
            dir.File("add/n.txt", "new");
            var local = new LocalFileSystemProvider();
            int confirmations = 0;
            foreach (var item in (await local.GetItemsAsync(Path.Combine(dir.Path, "add"))).Where(i => !i.IsParentLink))
                await VfsManager.TransferItemAsync(local, item, archive, tgz + "#tree", onConfirm: (_, _) => { confirmations++; return Task.FromResult(true); });

            // The add folder holds two entries, folder and n.txt, and each transfer is expected to
            // ask once.
            Assert.Equal(2, confirmations);
            // Adding into tree leaves the rest of the archive, including one.txt, in place.
            Assert.Equal(new[] { "one.txt", "tree" }, await Names(archive, tgz + "#"));
            Assert.Equal(new[] { "folder", "inner", "n.txt" }, await Names(archive, tgz + "#tree"));
            Assert.Equal("gamma", await ReadEntry(archive, tgz + "#tree/inner/c.txt"));
            Assert.Equal("folder file", await ReadEntry(archive, tgz + "#tree/folder/f.txt"));
            Assert.Equal("new", await ReadEntry(archive, tgz + "#tree/n.txt"));
        }

        [Fact]
        public async Task PackedArchivesExtractBack()
        {
            using var dir = new TempDir();
            string folder = Path.GetDirectoryName(dir.File("src/tree/inner/c.txt", "gamma"))!;
            string single = dir.File("src/one.txt", "one");
            string tree = Path.Combine(dir.Path, "src", "tree");

            // Both formats are packed from the same folder and file, and must extract to the same
            // layout.
            foreach (var name in new[] { "p.zip", "p.tar.gz" })
            {
                string archivePath = Path.Combine(dir.Path, name);
                if (name.EndsWith(".zip"))
                    await ArchiveFileSystemProvider.CreateZipArchiveAsync(archivePath, new[] { tree, single });
                else
                    await ArchiveFileSystemProvider.CreateTarArchiveAsync(archivePath, new[] { tree, single });

                string outDir = Path.Combine(dir.Path, "x_" + name);
                using var archive = new ArchiveFileSystemProvider(archivePath);
                await archive.ExtractAllAsync(outDir);
                Assert.Equal("gamma", File.ReadAllText(Path.Combine(outDir, "tree", "inner", "c.txt")));
                Assert.Equal("one", File.ReadAllText(Path.Combine(outDir, "one.txt")));
            }
        }
    
        [Fact]
        public async Task ZipFollowsTheCompressionLevelSetting()
        {
            using var dir = new TempDir();
            // 20000 segments with non-ASCII letters and varying numbers give text that compresses,
            // so the two levels produce different sizes.
            string text = string.Concat(Enumerable.Range(0, 20000).Select(i => $"řádek {i % 97} {i * 7919 % 1000} "));
            string[] files = { dir.File("a.txt", text), dir.File("b.txt", text.ToUpperInvariant()) };
            // This is a shared singleton. The finally block restores "Optimal" so other tests see
            // the default level.
            var settings = SettingsManager.Instance.Current;
            var sizes = new Dictionary<string, long>();
            try
            {
                foreach (var level in new[] { "Fastest", "Smallest" })
                {
                    settings.DefaultCompressionLevel = level;
                    string zip = Path.Combine(dir.Path, level + ".zip");
                    await ArchiveFileSystemProvider.CreateZipArchiveAsync(zip, files);
                    sizes[level] = new FileInfo(zip).Length;
                    using var archive = new ArchiveFileSystemProvider(zip);
                    Assert.Equal(text, await ReadEntry(archive, zip + "#a.txt"));
                    Assert.Equal(text.ToUpperInvariant(), await ReadEntry(archive, zip + "#b.txt"));
                }
            }
            finally { settings.DefaultCompressionLevel = "Optimal"; }
            // The message shows both sizes if Smallest does not beat Fastest.
            Assert.True(sizes["Smallest"] < sizes["Fastest"], $"{sizes["Smallest"]} < {sizes["Fastest"]}");
        }
    }
}
