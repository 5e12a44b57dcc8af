using System;
using System.IO;
using System.Text.Json;
using CYNOVIA.Core.Models;

namespace CYNOVIA.Core.Services
{
    /// <summary>
    /// Loads and saves settings.json in the same folder as license.json. The connection,
    /// workspace and plugin lists use the same folder through ReadJson and WriteJson.
    /// </summary>
    public class SettingsManager
    {
        public static SettingsManager Instance { get; } = new SettingsManager();

        internal static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaldeNor");

        public AppSettings Current { get; private set; }

        public SettingsManager()
        {
            Current = ReadJson<AppSettings>("settings.json") ?? new AppSettings();
        }

        public void Save() => WriteJson("settings.json", Current);

        /// <summary>
        /// A missing or unreadable file gives null, so the caller starts from defaults.
        /// </summary>
        internal static T? ReadJson<T>(string fileName) where T : class
        {
            try
            {
                string path = Path.Combine(AppDataDir, fileName);
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
            }
            catch
            {
                return null;
            }
        }

        internal static void WriteJson<T>(string fileName, T value)
        {
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(Path.Combine(AppDataDir, fileName), JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
