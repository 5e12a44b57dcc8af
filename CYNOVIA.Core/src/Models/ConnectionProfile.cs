using System;

namespace CYNOVIA.Core.Models
{
    /// <summary>
    /// A saved or typed FTP/SFTP connection. UseEncryption means explicit FTPS; PrivateKeyPath
    /// logs in to SFTP with a key instead of the password.
    /// </summary>
    public class ConnectionProfile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public FileSystemType Protocol { get; set; } = FileSystemType.Ftp;
        public string Host { get; set; } = "";
        public int Port { get; set; } = 21;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string InitialRemotePath { get; set; } = "/";
        public bool UseEncryption { get; set; }
        public string EncodingName { get; set; } = "";
        public string PrivateKeyPath { get; set; } = "";
    }
}
