using System;
using System.Windows;
using System.Windows.Controls;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;
using Microsoft.Win32;

namespace DaldeNor.Dialogs
{
    /// <summary>
    /// The site manager: the saved connections of ConnectionManager and a form for one profile.
    /// SelectedProfile holds the connection to open once ShowDialog returns true.
    /// </summary>
    public partial class ConnectionDialog : Window
    {
        private readonly ConnectionManager _connections = new();
        private string? _editedId;

        public ConnectionProfile? SelectedProfile { get; private set; }

        public ConnectionDialog(FileSystemType protocol = FileSystemType.Ftp)
        {
            InitializeComponent();
            ListConnections.ItemsSource = _connections.Connections;
            CmbProtocol.SelectedIndex = protocol == FileSystemType.Sftp ? 1 : 0;
            TxtRemotePath.Text = "/";
        }

        private FileSystemType SelectedProtocol => CmbProtocol.SelectedIndex == 1 ? FileSystemType.Sftp : FileSystemType.Ftp;

        /// <summary>
        /// The port follows the protocol while it still holds the other protocol's default.
        /// </summary>
        private void CmbProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The event can fire while the XAML is still loading, before TxtPort exists.
            if (TxtPort == null) return;
            bool sftp = SelectedProtocol == FileSystemType.Sftp;
            // Switching to SFTP with "21" gives "22" and back; a custom port such as "2121" is
            // kept.
            if (string.IsNullOrWhiteSpace(TxtPort.Text) || TxtPort.Text == (sftp ? "21" : "22")) TxtPort.Text = sftp ? "22" : "21";
            ChkFtps.IsEnabled = !sftp;
            TxtKeyFile.IsEnabled = sftp;
        }

        private void ListConnections_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListConnections.SelectedItem is not ConnectionProfile p) return;
            // Remembered so that a later ReadForm keeps this profile's Id.
            _editedId = p.Id;
            TxtName.Text = p.Name;
            CmbProtocol.SelectedIndex = p.Protocol == FileSystemType.Sftp ? 1 : 0;
            TxtHost.Text = p.Host;
            TxtPort.Text = p.Port.ToString();
            TxtUser.Text = p.Username;
            TxtPassword.Password = p.Password;
            TxtKeyFile.Text = p.PrivateKeyPath;
            TxtRemotePath.Text = p.InitialRemotePath;
            CmbEncoding.Text = p.EncodingName;
            ChkFtps.IsChecked = p.UseEncryption;
        }

        private void ListConnections_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ListConnections.SelectedItem != null) BtnConnect_Click(sender, e);
        }

        /// <summary>
        /// The form as a profile, or null (with a message) when the server is missing.
        /// </summary>
        private ConnectionProfile? ReadForm()
        {
            if (string.IsNullOrWhiteSpace(TxtHost.Text))
            {
                CyberMessageBox.Show(this, "Zadejte adresu serveru.", "Chybí server", CyberDialogType.Warning);
                return null;
            }
            bool sftp = SelectedProtocol == FileSystemType.Sftp;
            var profile = new ConnectionProfile
            {
                Name = string.IsNullOrWhiteSpace(TxtName.Text) ? TxtHost.Text.Trim() : TxtName.Text.Trim(),
                Protocol = SelectedProtocol,
                Host = TxtHost.Text.Trim(),
                Port = int.TryParse(TxtPort.Text.Trim(), out int port) && port > 0 ? port : sftp ? 22 : 21,
                Username = TxtUser.Text.Trim(),
                Password = TxtPassword.Password,
                PrivateKeyPath = sftp ? TxtKeyFile.Text.Trim() : "",
                InitialRemotePath = string.IsNullOrWhiteSpace(TxtRemotePath.Text) ? "/" : TxtRemotePath.Text.Trim(),
                EncodingName = CmbEncoding.Text.Trim(),
                UseEncryption = !sftp && ChkFtps.IsChecked == true
            };
            // Without an edited profile the new one keeps the Id it was created with.
            if (_editedId != null) profile.Id = _editedId;
            return profile;
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            SelectedProfile = ReadForm();
            if (SelectedProfile != null) DialogResult = true;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var profile = ReadForm();
            if (profile == null) return;
            _connections.Add(profile);
            _connections.Save();
            // Later saves from the form reuse this Id.
            _editedId = profile.Id;
            ListConnections.Items.Refresh();
            ListConnections.SelectedItem = profile;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (ListConnections.SelectedItem is not ConnectionProfile p) return;
            if (!CyberMessageBox.Confirm(this, $"Smazat uložené připojení '{p.Name}'?", "Smazat připojení", CyberDialogType.Question)) return;
            _connections.Remove(p);
            _connections.Save();
            // After a delete the form counts as a new profile again.
            _editedId = null;
            ListConnections.Items.Refresh();
        }

        private void BtnBrowseKey_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "Vyberte soukromý SSH klíč", Filter = "Všechny soubory (*.*)|*.*" };
            if (dialog.ShowDialog() == true) TxtKeyFile.Text = dialog.FileName;
        }
    }
}
