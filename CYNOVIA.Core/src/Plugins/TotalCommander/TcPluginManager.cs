using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using CYNOVIA.Core.Services;

namespace CYNOVIA.Core.Plugins.TotalCommander
{
    public class TcPluginInfo
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string TypeName { get; set; } = "";
    }

    /// <summary>
    /// The registered Total Commander plugins, kept in tc_plugins.json beside the settings. The
    /// type comes from the extension, or for a .dll from the plugin functions it exports.
    /// </summary>
    public class TcPluginManager
    {
        private const string FileName = "tc_plugins.json";

        public static TcPluginManager Instance { get; } = new TcPluginManager();

        public List<TcPluginInfo> Plugins { get; private set; } = new();

        private static readonly (string Extension, string Export, string TypeName)[] Types =
        {
            (".wcx", "OpenArchive", "Archivační (WCX)"),
            (".wlx", "ListLoad", "Prohlížecí (WLX)"),
            (".wdx", "ContentGetValue", "Obsahový (WDX)"),
            (".wfx", "FsInit", "Souborový systém (WFX)")
        };

        public TcPluginManager()
        {
            Load();
        }

        public void Load() => Plugins = SettingsManager.ReadJson<List<TcPluginInfo>>(FileName) ?? new List<TcPluginInfo>();

        public void Save() => SettingsManager.WriteJson(FileName, Plugins);

        /// <summary>
        /// Adds the plugin at the path, or returns the one already registered for it; null when
        /// no plugin type is found.
        /// </summary>
        public TcPluginInfo? DetectAndRegisterPlugin(string path)
        {
            string? typeName = DetectTypeName(path);
            if (typeName == null) return null;
            var existing = Plugins.FirstOrDefault(p => string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            var plugin = new TcPluginInfo { Name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/')), FilePath = path, TypeName = typeName };
            Plugins.Add(plugin);
            return plugin;
        }

        public void RemovePlugin(string id) => Plugins.RemoveAll(p => p.Id == id);

        private static string? DetectTypeName(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext.EndsWith("64")) ext = ext.Substring(0, ext.Length - 2);
            var byExtension = Types.FirstOrDefault(t => t.Extension == ext);
            if (byExtension.TypeName != null) return byExtension.TypeName;
            if (ext != ".dll" || !File.Exists(path)) return null;
            try
            {
                var exports = ReadExportNames(path);
                return Types.FirstOrDefault(t => exports.Contains(t.Export)).TypeName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The names in the export table of a Windows DLL.
        /// </summary>
        private static HashSet<string> ReadExportNames(string path)
        {
            using var pe = new PEReader(File.OpenRead(path));
            var names = new HashSet<string>(StringComparer.Ordinal);
            var directory = pe.PEHeaders.PEHeader?.ExportTableDirectory;
            if (directory == null || directory.Value.RelativeVirtualAddress == 0) return names;
            var table = pe.GetSectionData(directory.Value.RelativeVirtualAddress).GetReader();
            table.Offset = 24;
            int count = table.ReadInt32();
            table.Offset = 32;
            var nameTable = pe.GetSectionData(table.ReadInt32()).GetReader();
            for (int i = 0; i < count; i++)
            {
                var name = pe.GetSectionData(nameTable.ReadInt32()).GetReader();
                var chars = new List<char>();
                for (byte b; name.RemainingBytes > 0 && (b = name.ReadByte()) != 0;) chars.Add((char)b);
                names.Add(new string(chars.ToArray()));
            }
            return names;
        }
    }
}
