/*
 * Round-trip tests for the persistent managers. Each test writes through one manager and reads
 * back through a freshly constructed one, which can only see what was saved to disk. The tests
 * cover workspaces, settings with the last session, connection profiles, the Total Commander
 * importer for settings, FTP connections and plugins, and plugin detection from file extensions or
 * DLL exports. These tests share on-disk state, so each one clears the stored list first, and test
 * parallelization is disabled for the assembly.
 */
using System.Text;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Plugins.TotalCommander;
using CYNOVIA.Core.Services;
using Xunit;

namespace CYNOVIA.Core.Tests
{
    public class ManagersTests
    {
        /// <summary>
        /// Builds a panel whose single active tab has the same path as the panel, so a test can
        /// check either CurrentPath or Tabs[0].Path.
        /// </summary>
        private static PanelState Panel(string path) => new() { CurrentPath = path, Tabs = { new TabState { Path = path, IsActive = true } } };

        [Fact]
        public void WorkspacesAreKeptOnDisk()
        {
            var manager = new WorkspaceManager();
            // Clearing first means the saved list afterwards holds only what this test adds, which
            // the count of 2 below depends on.
            manager.Workspaces.Clear();
            manager.AddOrUpdateWorkspace("Práce", Panel("C:\\a"), Panel("C:\\b"), "Left");
            // This name differs from "Práce" only in letter case, so it updates that workspace
            // instead of adding a third. The lookup below finds it under the first spelling but
            // with the second call's panels and side.
            manager.AddOrUpdateWorkspace("PRÁCE", Panel("C:\\c"), Panel("C:\\d"), "Right");
            manager.AddOrUpdateWorkspace("Doma", Panel("C:\\e"), Panel("C:\\f"), "Left");

            var work = new WorkspaceManager().Workspaces.Single(w => w.Name == "Práce");
            Assert.Equal(("C:\\c", "C:\\d", "Right"), (work.LeftPanel.CurrentPath, work.RightPanel.Tabs[0].Path, work.ActiveSide));
            // The count of 2 checks that the case-insensitive update did not create a duplicate on
            // disk.
            Assert.Equal(2, new WorkspaceManager().Workspaces.Count);

            // Rename and remove take effect on disk without an explicit Save, as the next fresh
            // manager shows.
            manager.RenameWorkspace(work.Id, "Kancelář");
            manager.RemoveWorkspace(manager.Workspaces.Single(w => w.Name == "Doma").Id);
            Assert.Equal(new[] { "Kancelář" }, new WorkspaceManager().Workspaces.Select(w => w.Name));
        }

        [Fact]
        public void SettingsAndLastSessionAreKeptOnDisk()
        {
            // The singleton is captured before the test changes anything, so the finally block can
            // write its values back over the "de" language and the D:\work panel saved here.
            var shared = SettingsManager.Instance;
            var manager = new SettingsManager();
            // A new manager starts from the stored defaults: Czech language, dark theme, 12-point
            // font, 30 s keep-alive, 15 s timeout, and zip archives at Optimal compression.
            Assert.Equal(("cs", "Dark", "Cyan", 12, 30, 15, "zip", "Optimal"),
                (manager.Current.Language, manager.Current.ThemeMode, manager.Current.ThemeAccent, manager.Current.FontSize,
                 manager.Current.NetworkKeepAliveSeconds, manager.Current.NetworkTimeoutSeconds, manager.Current.DefaultArchiveFormat, manager.Current.DefaultCompressionLevel));
            manager.Current.Language = "de";
            manager.Current.LastRightPanel = Panel("D:\\work");
            manager.Current.LastActiveSide = "Right";
            manager.Save();
            try
            {
                var saved = new SettingsManager().Current;
                Assert.Equal(("de", "D:\\work", "Right"), (saved.Language, saved.LastRightPanel!.Tabs[0].Path, saved.LastActiveSide));
            }
            finally { shared.Save(); }
        }

        [Fact]
        public void ConnectionsAreKeptOnDisk()
        {
            // Unlike the workspaces, connections are written only when Save is called, after the
            // second profile has been added and removed.
            var manager = new ConnectionManager();
            manager.Connections.Clear();
            var profile = new ConnectionProfile { Name = "Server", Protocol = FileSystemType.Sftp, Host = "host.test", Port = 2222, PrivateKeyPath = "/keys/id" };
            manager.Add(profile);
            // This profile sets no Protocol or Port. It sits at index 1 and is removed before
            // Save, so it never reaches disk.
            manager.Add(new ConnectionProfile { Name = "Jiný", Host = "other.test" });
            manager.Remove(manager.Connections[1]);
            manager.Save();

            var saved = Assert.Single(new ConnectionManager().Connections);
            Assert.Equal((profile.Id, FileSystemType.Sftp, 2222, "/keys/id"), (saved.Id, saved.Protocol, saved.Port, saved.PrivateKeyPath));
        }

        [Fact]
        public void TotalCommanderSettingsAndConnectionsImport()
        {
            using var dir = new TempDir();
            // ShowHiddenSystem=1 has to switch on both hidden and system files. From a quoted
            // Editor value only the quoted path is kept, without the -multiInst argument. The
            // language file name is mapped to "de".
            string wincmd = dir.File("wincmd.ini", "[Configuration]\nShowHiddenSystem=1\nEditor=\"C:\\Tools\\edit.exe\" -multiInst\nLanguageIni=WCMD_DEU.LNG\n");
            var settings = new AppSettings();
            // The importer returns a (settings, success, message) tuple. It fills the passed
            // object in place, and the message serves as the assertion text if the import fails.
            var (returned, success, message) = TotalCommanderImporter.ImportGeneralSettings(wincmd, settings);
            Assert.True(success, message);
            Assert.Same(settings, returned);
            Assert.Equal((true, true, "C:\\Tools\\edit.exe", "de"), (settings.ShowHiddenFiles, settings.ShowSystemFiles, settings.DefaultExternalEditor, settings.Language));

            // The [connections] section lists the section names by number, and each named section
            // holds the details. "host:port" is split into host and port.
            string ftpIni = dir.File("wcx_ftp.ini", "[connections]\n1=Firma\n2=Bezpečné\n[Firma]\nhost=ftp.firma.test:2121\nusername=jan\npassword=XYZ123\ndirectory=/pub\n[Bezpečné]\nhost=ftps://secure.test\n");
            var (connections, ok, _) = TotalCommanderImporter.ImportFtpConnections(ftpIni);
            Assert.True(ok);
            // The test expects an empty Password even though the ini holds one.
            Assert.Equal(("ftp.firma.test", 2121, "jan", "", "/pub", false),
                (connections[0].Host, connections[0].Port, connections[0].Username, connections[0].Password, connections[0].InitialRemotePath, connections[0].UseEncryption));
            Assert.Equal(("secure.test", 21, true), (connections[1].Host, connections[1].Port, connections[1].UseEncryption));

            // A missing file is reported through Success being false, not by an exception, for all
            // three import methods.
            string missing = Path.Combine(dir.Path, "none.ini");
            Assert.False(TotalCommanderImporter.ImportGeneralSettings(missing, new AppSettings()).Success);
            Assert.False(TotalCommanderImporter.ImportFtpConnections(missing).Success);
            Assert.False(TotalCommanderImporter.ImportPluginsFromWincmdIni(missing).Success);
        }

        /// <summary>A minimal 64-bit DLL image whose export table names the given functions.</summary>
        private static byte[] DllExporting(params string[] names)
        {
            // rva is the address the section is mapped to, and raw is its offset in the file. The
            // headers fit in the first 0x200 bytes and the section follows.
            const int rva = 0x1000, raw = 0x200;
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            // 40 zero bytes are reserved for the table header, whose count and array address are
            // patched in below once they are known.
            w.Write(new byte[40]);
            // For ("FsFindFirst", "FsInit"), namesArray is 0x1000+40 = 0x1028 and the strings
            // start at 0x1028+2*4 = 0x1030. The pointers written are 0x1030 and 0x1030+12 =
            // 0x103C, because each name takes its length plus a zero byte.
            int namesArray = rva + 40;
            int strings = namesArray + 4 * names.Length;
            foreach (var n in names) { w.Write(strings); strings += n.Length + 1; }
            foreach (var n in names) { w.Write(Encoding.ASCII.GetBytes(n)); w.Write((byte)0); }
            var section = data.ToArray();
            // The name count goes at offset 24 of the section and the address of the pointer array
            // at offset 32.
            BitConverter.GetBytes(names.Length).CopyTo(section, 24);
            BitConverter.GetBytes(namesArray).CopyTo(section, 32);

            // The image is sized to hold the header area plus the section. The header writer below
            // only fills the fixed fields at the offsets the format requires.
            var image = new byte[raw + section.Length];
            var h = new BinaryWriter(new MemoryStream(image));
            h.Write((ushort)0x5A4D); h.Seek(0x3C, SeekOrigin.Begin); h.Write(0x40);
            h.Seek(0x40, SeekOrigin.Begin); h.Write(0x00004550);
            h.Write((ushort)0x8664); h.Write((ushort)1); h.Write(new byte[12]); h.Write((ushort)240); h.Write((ushort)0x2022);
            h.Write((ushort)0x20B); h.Write(new byte[22]); h.Write(0x180000000L); h.Write(0x1000); h.Write(0x200);
            h.Write(new byte[16]); h.Write(0x2000); h.Write(raw); h.Write(new byte[4]); h.Write((ushort)2); h.Write(new byte[38]); h.Write(16);
            h.Write(rva); h.Write(section.Length); h.Write(new byte[120]);
            // The section table entry gives the section's size, its address rva and its file
            // offset raw, so the reader can translate rva back to a file position.
            h.Write(Encoding.ASCII.GetBytes(".edata\0\0")); h.Write(section.Length); h.Write(rva); h.Write(section.Length); h.Write(raw);
            h.Write(new byte[12]); h.Write(0x40000040);
            section.CopyTo(image, raw);
            return image;
        }

        [Fact]
        public void PluginsAreDetectedImportedAndKept()
        {
            using var dir = new TempDir();
            // The plugin manager is a shared singleton. Its list is cleared so the final counts
            // only include plugins registered by this test.
            var manager = TcPluginManager.Instance;
            manager.Plugins.Clear();
            string fsDll = Path.Combine(dir.Path, "cloud.dll");
            File.WriteAllBytes(fsDll, DllExporting("FsFindFirst", "FsInit"));
            string plainDll = Path.Combine(dir.Path, "plain.dll");
            File.WriteAllBytes(plainDll, DllExporting("DllMain"));

            // These paths are never created, so the test expects .wcx64, .wlx and .wdx to be
            // recognized by extension alone.
            Assert.Equal("Archivační (WCX)", manager.DetectAndRegisterPlugin("C:\\p\\zip.wcx64")!.TypeName);
            Assert.Equal("Prohlížecí (WLX)", manager.DetectAndRegisterPlugin("C:\\p\\view.wlx")!.TypeName);
            Assert.Equal("Obsahový (WDX)", manager.DetectAndRegisterPlugin("C:\\p\\info.wdx")!.TypeName);
            // A .dll is classified by its exported names. FsFindFirst and FsInit make it a
            // file-system plugin, a DLL exporting only DllMain is rejected with null, and so is an
            // unrelated extension.
            Assert.Equal("Souborový systém (WFX)", manager.DetectAndRegisterPlugin(fsDll)!.TypeName);
            Assert.Null(manager.DetectAndRegisterPlugin(plainDll));
            Assert.Null(manager.DetectAndRegisterPlugin("C:\\p\\readme.txt"));

            // Remove, Save, Clear and Load form a disk round trip. The plugin Name is the file
            // name without its extension.
            manager.RemovePlugin(manager.Plugins.Single(p => p.Name == "view").Id);
            manager.Save();
            manager.Plugins.Clear();
            manager.Load();
            Assert.Equal(new[] { "cloud", "info", "zip" }, manager.Plugins.Select(p => p.Name).OrderBy(n => n));

            // A packer entry holds a number before the path, and the lister's "0_detect" line is a
            // detect string, not a plugin. The file-system plugin points at the cloud.dll already
            // registered above.
            string wincmd = dir.File("wincmd.ini", "[PackerPlugins]\n7z=95,C:\\plugins\\7zip.wcx\n[ListerPlugins]\n0=C:\\plugins\\img.wlx\n0_detect=\"EXT=\"\"PNG\"\"\"\n[FileSystemPlugins]\nCloud=" + fsDll + "\n");
            var (imported, success, _) = TotalCommanderImporter.ImportPluginsFromWincmdIni(wincmd);
            Assert.True(success);
            Assert.Equal(new[] { "7zip", "cloud", "img" }, imported.Select(p => p.Name).OrderBy(n => n));
            // The count of 5 is the three kept plugins plus 7zip and img. The test expects cloud,
            // which has the same path, not to be registered a second time.
            Assert.Equal(5, manager.Plugins.Count);
        }
    }
}
