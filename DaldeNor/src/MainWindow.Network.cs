using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;
using CYNOVIA.Core.VFS;
using DaldeNor.Controls;
using DaldeNor.Dialogs;

namespace DaldeNor
{
    /// <summary>
    /// FTP/SFTP connections through the site manager, each opened in a new tab of the panel
    /// that asked, and the SSH shell of an SFTP tab in the terminal.
    /// </summary>
    public partial class MainWindow
    {
        private void WireNetwork(FilePanelControl panel)
        {
            panel.RequestFtp += () => _ = ConnectAsync(panel, FileSystemType.Ftp);
            panel.RequestSftp += () => _ = ConnectAsync(panel, FileSystemType.Sftp);
        }

        private bool HandleNetworkKey(Key key, bool shift)
        {
            if (key != Key.F10 || shift) return false;
            _ = ConnectAsync(ActivePanel, FileSystemType.Ftp);
            return true;
        }

        private async Task ConnectAsync(FilePanelControl panel, FileSystemType protocol)
        {
            var dialog = new ConnectionDialog(protocol) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.SelectedProfile is not ConnectionProfile profile) return;
            SetActivePanel(panel);
            await panel.AddNewTabAsync($"[{profile.Name}]", profile.InitialRemotePath, null, profile);
        }

        /// <summary>
        /// On an SFTP tab the terminal gets an SSH shell for that connection; a failure is told
        /// in the terminal, which stays a local console.
        /// </summary>
        private async void OpenSshForActiveTab(TerminalControl terminal)
        {
            if (ActivePanel.CurrentProvider is not SftpFileSystemProvider sftp || terminal.SshService?.IsConnected == true) return;
            SshTerminalService? service = null;
            try
            {
                service = new SshTerminalService(sftp.Profile);
                await service.ConnectAsync();
                terminal.SetSshService(service);
            }
            catch (Exception ex)
            {
                service?.Dispose();
                terminal.AppendOutput($"[SSH] Nelze se připojit k {sftp.Profile.Host}: {ex.Message}\nPokračuje místní konzole.\n");
            }
        }

        private void MenuSiteManager_Click(object sender, RoutedEventArgs e) => _ = ConnectAsync(ActivePanel, FileSystemType.Ftp);
        private void MenuQuickFtp_Click(object sender, RoutedEventArgs e) => _ = ConnectAsync(ActivePanel, FileSystemType.Ftp);
        private void MenuQuickSftp_Click(object sender, RoutedEventArgs e) => _ = ConnectAsync(ActivePanel, FileSystemType.Sftp);
    }
}
