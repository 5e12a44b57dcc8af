using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Plugins.TotalCommander;

namespace CYNOVIA.Core.Services
{
    /// <summary>
    /// Takes over what a Total Commander installation has set: general settings from
    /// wincmd.ini, FTP connections from wcx_ftp.ini and the plugins wincmd.ini registers. A
    /// missing or unreadable file gives success false and a message, never an exception.
    /// </summary>
    public static class TotalCommanderImporter
    {
        // Language file name parts (WCMD_xxx.LNG) and the codes LocalizationManager knows.
        private static readonly (string Part, string Code)[] Languages =
        {
            ("CZ", "cs"), ("SK", "sk"), ("DEU", "de"), ("FRA", "fr"), ("ITA", "it"), ("POR", "pt"), ("ESP", "es-MX"),
            ("RUS", "ru"), ("UKR", "uk"), ("CHN", "zh"), ("JPN", "ja"), ("VIE", "vi"), ("ENG", "en")
        };

        private static readonly string[] PluginSections = { "PackerPlugins", "ListerPlugins", "ContentPlugins", "FileSystemPlugins" };

        /// <summary>
        /// Sections of an ini file, names and keys in any case. Lines before the first section
        /// and comments (';') are skipped.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string>? current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out current))
                        sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (current != null && !line.StartsWith(";") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return sections;
        }

        private static string? Get(Dictionary<string, Dictionary<string, string>> ini, string section, string key) =>
            ini.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : null;

        public static (AppSettings Settings, bool Success, string Message) ImportGeneralSettings(string path, AppSettings settings)
        {
            Dictionary<string, Dictionary<string, string>> ini;
            try { ini = ReadIni(path); }
            catch (Exception ex) { return (settings, false, "Soubor nastavení nelze načíst: " + ex.Message); }

            var taken = new List<string>();
            string? hidden = Get(ini, "Configuration", "ShowHiddenSystem");
            if (hidden != null)
            {
                settings.ShowHiddenFiles = settings.ShowSystemFiles = hidden == "1";
                taken.Add("zobrazení skrytých a systémových souborů");
            }
            string? editor = Get(ini, "Configuration", "Editor");
            if (!string.IsNullOrWhiteSpace(editor))
            {
                settings.DefaultExternalEditor = Environment.ExpandEnvironmentVariables(editor.StartsWith('"') ? editor.Split('"')[1] : editor);
                taken.Add("externí editor");
            }
            string? language = Get(ini, "Configuration", "LanguageIni");
            if (language != null)
            {
                string file = Path.GetFileNameWithoutExtension(language).ToUpperInvariant();
                var match = Languages.FirstOrDefault(l => file == "WCMD_" + l.Part);
                if (match.Code != null || language == "")
                {
                    settings.Language = match.Code ?? "en";
                    taken.Add("jazyk rozhraní");
                }
            }

            return taken.Count == 0
                ? (settings, true, "V souboru nebylo nalezeno žádné nastavení k převzetí.")
                : (settings, true, "Převzato: " + string.Join(", ", taken) + ".");
        }

        /// <summary>
        /// Each connection section of wcx_ftp.ini, as listed in [connections] or any section with
        /// a host. The stored passwords are scrambled, so the profiles come without them.
        /// </summary>
        public static (List<ConnectionProfile> Connections, bool Success, string Message) ImportFtpConnections(string path)
        {
            var result = new List<ConnectionProfile>();
            Dictionary<string, Dictionary<string, string>> ini;
            try { ini = ReadIni(path); }
            catch (Exception ex) { return (result, false, "Soubor připojení nelze načíst: " + ex.Message); }

            IEnumerable<string> names = ini.TryGetValue("connections", out var list)
                ? list.Values
                : ini.Keys.Where(k => ini[k].ContainsKey("host"));
            foreach (var name in names)
            {
                string? host = Get(ini, name, "host");
                if (string.IsNullOrWhiteSpace(host)) continue;
                bool ftps = host.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase);
                host = host.Contains("://") ? host.Substring(host.IndexOf("://") + 3) : host;
                int port = 21;
                int colon = host.LastIndexOf(':');
                if (colon > 0 && int.TryParse(host.Substring(colon + 1), out int parsed))
                {
                    port = parsed;
                    host = host.Substring(0, colon);
                }
                result.Add(new ConnectionProfile
                {
                    Name = name,
                    Protocol = FileSystemType.Ftp,
                    Host = host.TrimEnd('/'),
                    Port = port,
                    Username = Get(ini, name, "username") ?? "",
                    InitialRemotePath = string.IsNullOrWhiteSpace(Get(ini, name, "directory")) ? "/" : Get(ini, name, "directory")!,
                    UseEncryption = ftps
                });
            }
            return (result, true, result.Count == 0
                ? "V souboru nebylo nalezeno žádné FTP připojení."
                : $"Importováno {result.Count} FTP připojení. Hesla je třeba zadat znovu.");
        }

        /// <summary>
        /// Registers in TcPluginManager every plugin named in wincmd.ini's plugin sections
        /// ("zip=31,C:\plugins\zip.wcx" or "0=C:\plugins\view.wlx").
        /// </summary>
        public static (List<TcPluginInfo> Plugins, bool Success, string Message) ImportPluginsFromWincmdIni(string path)
        {
            var result = new List<TcPluginInfo>();
            Dictionary<string, Dictionary<string, string>> ini;
            try { ini = ReadIni(path); }
            catch (Exception ex) { return (result, false, "Soubor wincmd.ini nelze načíst: " + ex.Message); }

            foreach (var section in PluginSections.Where(ini.ContainsKey))
            {
                foreach (var (key, value) in ini[section])
                {
                    if (key.Contains("_detect", StringComparison.OrdinalIgnoreCase)) continue;
                    int comma = value.IndexOf(',');
                    string file = comma > 0 && int.TryParse(value.Substring(0, comma), out _) ? value.Substring(comma + 1) : value;
                    var plugin = TcPluginManager.Instance.DetectAndRegisterPlugin(Environment.ExpandEnvironmentVariables(file.Trim()));
                    if (plugin != null && !result.Contains(plugin)) result.Add(plugin);
                }
            }
            return (result, true, result.Count == 0
                ? "V souboru wincmd.ini nebyly nalezeny žádné pluginy."
                : $"Zaregistrováno {result.Count} pluginů.");
        }
    }
}
