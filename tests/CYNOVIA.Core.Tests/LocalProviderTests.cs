/*
 * Tests for the local file provider. The first test lists a temporary folder and checks the
 * provider's listing rules. The first item is a link to the parent folder, the provider remembers
 * the folder it listed, folders are flagged, extensions are filled in, and dot-named files appear
 * only when the shared ShowHiddenFiles setting allows. The second test checks the static path
 * helpers, which normalize drive paths but leave archive marks and slash-rooted paths alone.
 */
using CYNOVIA.Core.Services;
using CYNOVIA.Core.VFS;
using Xunit;

namespace CYNOVIA.Core.Tests
{
    public class LocalProviderTests
    {
        [Fact]
        public async Task ListingStartsWithParentLinkAndFollowsHiddenSetting()
        {
            // TempDir deletes the folder and everything in it when the test ends, so these files
            // need no cleanup.
            using var dir = new TempDir();
            dir.File("sub/x.txt");
            dir.File("pic.png");
            dir.File(".secret");
            var provider = new LocalFileSystemProvider();
            // This is the shared settings singleton, which other tests read too. The flag is set
            // to false here and set back to false in the finally block.
            var settings = SettingsManager.Instance.Current;
            settings.ShowHiddenFiles = false;

            var items = await provider.GetItemsAsync(dir.Path);

            // The listing must begin with the parent link, whose FullPath is the parent of the
            // listed folder.
            Assert.True(items[0].IsParentLink);
            Assert.Equal(Path.GetDirectoryName(dir.Path), items[0].FullPath);
            Assert.Equal(dir.Path, provider.CurrentDirectory);
            Assert.Contains(items, i => i.Name == "sub" && i.IsDirectory);
            Assert.Equal(".png", items.Single(i => i.Name == "pic.png").Extension);
            // With ShowHiddenFiles off, the test expects a name that starts with a dot to count as
            // hidden.
            Assert.DoesNotContain(items, i => i.Name == ".secret");

            // The same provider is listed again after the setting changes, so the filter is
            // applied on each call and not cached.
            settings.ShowHiddenFiles = true;
            try
            {
                Assert.Contains(await provider.GetItemsAsync(dir.Path), i => i.Name == ".secret");
            }
            finally { settings.ShowHiddenFiles = false; }
        }

        [Fact]
        public void PathRulesKeepArchiveMarksAndRemotePaths()
        {
            // A bare drive letter gets a trailing backslash. Forward slashes in a drive path
            // become backslashes, and the "#docs" part after the archive name is kept.
            Assert.Equal("C:\\", LocalFileSystemProvider.NormalizeLocalPath("C:"));
            Assert.Equal("D:\\data\\a.zip#docs", LocalFileSystemProvider.NormalizeLocalPath("D:/data/a.zip#docs"));
            // A path starting with "/" is returned unchanged and is not treated as local, so a
            // remote path such as "/pub" keeps its form.
            Assert.Equal("/tmp/x", LocalFileSystemProvider.NormalizeLocalPath("/tmp/x"));
            Assert.True(LocalFileSystemProvider.IsLocalDriveOrPath("C:\\Windows"));
            Assert.False(LocalFileSystemProvider.IsLocalDriveOrPath("/pub"));
        }
    }
}
