using System.Collections.Generic;
using CYNOVIA.Core.Models;

namespace CYNOVIA.Core.Services
{
    /// <summary>
    /// The saved FTP/SFTP connections, kept in connections.json beside the settings.
    /// </summary>
    public class ConnectionManager
    {
        private const string FileName = "connections.json";

        public List<ConnectionProfile> Connections { get; }

        public ConnectionManager()
        {
            Connections = SettingsManager.ReadJson<List<ConnectionProfile>>(FileName) ?? new List<ConnectionProfile>();
        }

        /// <summary>
        /// A profile with the Id of a saved one replaces it.
        /// </summary>
        public void Add(ConnectionProfile profile)
        {
            Connections.RemoveAll(c => c.Id == profile.Id);
            Connections.Add(profile);
        }

        public void Remove(ConnectionProfile profile) => Connections.RemoveAll(c => c.Id == profile.Id);

        public void Save() => SettingsManager.WriteJson(FileName, Connections);
    }
}
