using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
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
    /// Copy, move, drag and drop, new folder, delete, view and edit, pack and unpack, and find
    /// files: each runs through VfsManager with the progress dialog and the shared prompts.
    /// </summary>
    public partial class MainWindow
    {
        private void WireFileOperations(FilePanelControl panel)
        {
            // Shift held at the moment of the request makes the delete permanent.
            panel.DeleteRequested += () => _ = DeleteSelectionAsync(Keyboard.Modifiers == ModifierKeys.Shift);
            panel.FilesDropped += (paths, targetDirectory) => _ = DropAsync(panel, paths, targetDirectory);
            panel.ItemOpened += item => _ = OpenRemoteItemAsync(panel, item);
            panel.FindFilesRequested += () => _ = FindFilesAsync();
        }

        private bool HandleFileKey(Key key, bool shift)
        {
            switch (key)
            {
                // Shift+F3 to Shift+F7 are not handled here, while F8 takes Shift to mean a
                // permanent delete.
                case Key.F3 when !shift: _ = OpenInEditorAsync(true); return true;
                case Key.F4 when !shift: _ = OpenInEditorAsync(false); return true;
                case Key.F5 when !shift: _ = CopyOrMoveAsync(false); return true;
                case Key.F6 when !shift: _ = CopyOrMoveAsync(true); return true;
                case Key.F7 when !shift: _ = NewFolderAsync(); return true;
                case Key.F8: _ = DeleteSelectionAsync(shift); return true;
                default: return false;
            }
        }

        private static bool IsRemote(IFileSystemProvider provider) => provider.ProviderType is FileSystemType.Ftp or FileSystemType.Sftp;

        // === Prompts shared by all items of one operation ===

        private Task<FileOverwriteDecision> AskOverwriteAsync(FileSystemItem source, string targetPath, IFileSystemProvider targetProvider)
        {
            // The answer is the button index, cast to the enum, so the button order must follow
            // the enum order; a closed dialog gives a negative index, which means Cancel.
            int answer = Dispatcher.Invoke(() => CyberMessageBox.Ask(this, $"Cílový soubor již existuje:\n{targetPath}\n\nZdroj: {source.Name} ({FileSystemItem.FormatBytes(source.Size)})",
                "Soubor existuje", CyberDialogType.Question, "Přepsat", "Přepsat vše", "Přeskočit", "Přeskočit vše", "Zrušit"));
            return Task.FromResult(answer < 0 ? FileOverwriteDecision.Cancel : (FileOverwriteDecision)answer);
        }

        private Task<ErrorActionDecision> AskErrorAsync(Exception error, FileSystemItem item, string operationName)
        {
            // Same mapping as above: button order equals enum order, and a negative answer means
            // Cancel.
            int answer = Dispatcher.Invoke(() => CyberMessageBox.Ask(this, $"{operationName}: {item.Name}\n\n{error.Message}",
                "Chyba operace", CyberDialogType.Error, "Opakovat", "Ignorovat", "Ignorovat vše", "Zrušit"));
            return Task.FromResult(answer < 0 ? ErrorActionDecision.Cancel : (ErrorActionDecision)answer);
        }

        private Task<bool> ConfirmAsync(string title, string message) =>
            Task.FromResult(Dispatcher.Invoke(() => CyberMessageBox.Confirm(this, message, title, CyberDialogType.Question)));

        /// <summary>
        /// Runs one operation under its own progress dialog; its Cancel button ends the work, and
        /// both panels are reloaded afterwards. The operation flag, which holds off the refresh on
        /// activation, stays set until the reload is done; an operation that asks first sets it
        /// before its question.
        /// </summary>
        private async Task RunWithProgressAsync(string title, Func<TransferProgressDialog, CancellationToken, Task> work)
        {
            using var cts = new CancellationTokenSource();
            // Taken before the work, which may move the providers' current folders.
            string leftDirectory = LeftPanel.CurrentProvider.CurrentDirectory, rightDirectory = RightPanel.CurrentProvider.CurrentDirectory;
            var dialog = new TransferProgressDialog(cts, title) { Owner = this };
            dialog.Show();
            _operationRunning = true;
            try
            {
                await work(dialog, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                CyberMessageBox.Show(this, ex.Message, title, CyberDialogType.Error);
            }
            finally
            {
                dialog.Close();
                // Listing folders during the work moves a provider's current folder, so each
                // panel reloads the folder it showed before.
                await LeftPanel.NavigateToAsync(leftDirectory, LeftPanel.CurrentProvider, null, true);
                await RightPanel.NavigateToAsync(rightDirectory, RightPanel.CurrentProvider, null, true);
                _operationRunning = false;
            }
        }

        private Task TransferAsync(IFileSystemProvider source, List<FileSystemItem> items, IFileSystemProvider target, string targetDirectory, bool isMove)
        {
            if (items.Count == 0) return Task.CompletedTask;
            // One context per operation, so "Přepsat vše" or "Ignorovat vše" holds for all later
            // items.
            var conflicts = new TransferConflictContext();
            var errors = new ErrorActionContext();
            return RunWithProgressAsync(isMove ? "Přesouvání souborů..." : "Kopírování souborů...", async (dialog, ct) =>
            {
                // Sizes are scanned first so the dialog can show overall progress.
                var (files, bytes) = await VfsManager.CalculateTotalTransferSizeAsync(source, items, dialog.SetScanningFolder, ct);
                dialog.InitializeTotals(files, bytes);
                for (int i = 0; i < items.Count; i++)
                {
                    dialog.SetCurrentFile(i + 1, items[i].FullPath, items[i].Size);
                    await VfsManager.TransferItemAsync(source, items[i], target, targetDirectory, isMove, dialog, ct, true,
                        conflicts, AskOverwriteAsync, ConfirmAsync, errors, AskErrorAsync);
                }
            });
        }

        private Task CopyOrMoveAsync(bool isMove)
        {
            return TransferAsync(ActivePanel.CurrentProvider, ActivePanel.SelectedItems, OtherPanel.CurrentProvider, OtherPanel.CurrentProvider.CurrentDirectory, isMove);
        }

        /// <summary>
        /// Items dragged from the other panel come with its provider; files dropped from outside
        /// the app are local.
        /// </summary>
        private async Task DropAsync(FilePanelControl target, List<string> paths, string targetDirectory)
        {
            var source = target == LeftPanel ? RightPanel : LeftPanel;
            // Items are matched by FullPath in the other panel; no match means the files came from
            // outside the app.
            var items = source.DisplayedItems.Where(i => paths.Contains(i.FullPath)).ToList();
            IFileSystemProvider provider = source.CurrentProvider;
            if (items.Count == 0)
            {
                // A fresh local provider for dropped files; paths that no longer exist are
                // skipped.
                provider = new LocalFileSystemProvider();
                foreach (var path in paths)
                    if (await provider.GetItemAsync(path) is FileSystemItem item) items.Add(item);
            }
            // A drop always copies, never moves.
            await TransferAsync(provider, items, target.CurrentProvider, targetDirectory, false);
        }

        private async Task NewFolderAsync()
        {
            var input = new InputDialog(LocalizationManager.GetString("Menu_NewFolder", "Nová složka"), "Název nové složky:", "Nová složka") { Owner = this };
            if (input.ShowDialog() != true || string.IsNullOrWhiteSpace(input.InputText)) return;
            var provider = ActivePanel.CurrentProvider;
            string dir = provider.CurrentDirectory, name = input.InputText.Trim();
            // Remote paths are joined with '/': "/pub/" and "x" give "/pub/x".
            string path = IsRemote(provider) ? dir.TrimEnd('/') + "/" + name : Path.Combine(dir, name);
            try
            {
                await provider.CreateDirectoryAsync(path);
                await ActivePanel.RefreshAsync();
                ActivePanel.SelectItemByName(name);
            }
            catch (Exception ex)
            {
                CyberMessageBox.Show(this, ex.Message, "Složku nelze vytvořit", CyberDialogType.Error);
            }
        }

        private Task DeleteSelectionAsync(bool permanent)
        {
            var items = ActivePanel.SelectedItems;
            if (items.Count == 0) return Task.CompletedTask;
            var provider = ActivePanel.CurrentProvider;
            // The bin is offered only for a local, non-permanent delete with the setting on; the
            // prompt's wording follows this.
            bool toRecycleBin = !permanent && provider.ProviderType == FileSystemType.Local && SettingsManager.Instance.Current.DeleteToRecycleBin;
            string title = LocalizationManager.GetString(permanent ? "Menu_PermanentDelete" : "Menu_Delete", "Smazat");
            // Up to ten names are listed: 13 items show ten names and "... a dalších 3".
            string list = string.Join("\n", items.Take(10).Select(i => i.Name)) + (items.Count > 10 ? $"\n... a dalších {items.Count - 10}" : "");
            _operationRunning = true;
            if (!CyberMessageBox.Confirm(this, $"{(toRecycleBin ? "Přesunout do koše" : "Trvale smazat")} {items.Count} položek?\n\n{list}", title, CyberDialogType.Warning))
            {
                _operationRunning = false;
                return Task.CompletedTask;
            }
            var errors = new ErrorActionContext();
            return RunWithProgressAsync(title, async (dialog, ct) =>
            {
                // Folders add 0 to the byte total, since their listed size is 0.
                dialog.InitializeTotals(items.Count, items.Sum(i => i.Size));
                for (int i = 0; i < items.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    dialog.SetCurrentFile(i + 1, items[i].FullPath, items[i].Size);
                    await VfsManager.ExecuteDeleteWithRetryAsync(provider, items[i], permanent, ct, errors, AskErrorAsync);
                }
            });
        }

        /// <summary>
        /// F3 views in the internal editor, read-only. F4 edits there, or in the external editor
        /// when the settings say so; a remote or archived file goes to the external editor as a
        /// temporary copy.
        /// </summary>
        private async Task OpenInEditorAsync(bool readOnly)
        {
            var item = ActivePanel.SelectedItem;
            if (item == null || item.IsDirectory) return;
            var provider = ActivePanel.CurrentProvider;
            var settings = SettingsManager.Instance.Current;
            // Viewing always uses the internal editor, and editing does too when the settings ask
            // for it or no external editor is set.
            if (readOnly || settings.UseInternalEditorForSourceCode || string.IsNullOrWhiteSpace(settings.DefaultExternalEditor))
            {
                // A local file is opened by path, so no provider is passed.
                new CodeEditorWindow(item.FullPath, provider.ProviderType == FileSystemType.Local ? null : provider, readOnly) { Owner = this }.Show();
                return;
            }
            string? localPath = provider.ProviderType == FileSystemType.Local ? item.FullPath : await CopyToTempAsync(provider, item);
            if (localPath == null) return;
            try
            {
                // The path is quoted so that spaces survive; without the shell,
                // DefaultExternalEditor must name a program.
                Process.Start(new ProcessStartInfo(settings.DefaultExternalEditor, $"\"{localPath}\"") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                CyberMessageBox.Show(this, ex.Message, "Externí editor nelze spustit", CyberDialogType.Error);
            }
        }

        private async Task<string?> CopyToTempAsync(IFileSystemProvider provider, FileSystemItem item)
        {
            try
            {
                // Each copy gets its own temporary folder, so files with the same name do not
                // collide.
                string tempDir = Directory.CreateTempSubdirectory("DaldeNor_").FullName;
                await VfsManager.TransferItemAsync(provider, item, new LocalFileSystemProvider(), tempDir);
                return Path.Combine(tempDir, item.Name);
            }
            catch (Exception ex)
            {
                CyberMessageBox.Show(this, ex.Message, "Soubor nelze otevřít", CyberDialogType.Error);
                return null;
            }
        }

        /// <summary>
        /// The panel starts local files itself; any other file is copied to a temporary folder
        /// and started from there.
        /// </summary>
        private async Task OpenRemoteItemAsync(FilePanelControl panel, FileSystemItem item)
        {
            if (panel.CurrentProvider.ProviderType == FileSystemType.Local) return;
            string? localPath = await CopyToTempAsync(panel.CurrentProvider, item);
            if (localPath == null) return;
            // The shell opens the copy with the program registered for its type.
            try { Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true }); }
            catch (Exception ex) { CyberMessageBox.Show(this, ex.Message, "Soubor nelze otevřít", CyberDialogType.Error); }
        }

        /// <summary>
        /// Packs the local selection into the other panel's folder, as zip or tar.gz by the
        /// settings.
        /// </summary>
        private Task PackAsync()
        {
            var items = ActivePanel.SelectedItems;
            if (items.Count == 0) return Task.CompletedTask;
            if (ActivePanel.CurrentProvider.ProviderType != FileSystemType.Local || OtherPanel.CurrentProvider.ProviderType != FileSystemType.Local)
            {
                CyberMessageBox.Show(this, "Balit lze jen místní soubory do místní složky.", LocalizationManager.GetString("Menu_Pack", "Zabalit"), CyberDialogType.Warning);
                return Task.CompletedTask;
            }
            bool tar = SettingsManager.Instance.Current.DefaultArchiveFormat.Equals("tar.gz", StringComparison.OrdinalIgnoreCase);
            // One item gives its name without extension ("report.txt" gives "report"); several
            // give the folder's name, which is empty at a drive root, so "archiv" is used.
            string baseName = items.Count == 1 ? Path.GetFileNameWithoutExtension(items[0].Name) : Path.GetFileName(ActivePanel.CurrentProvider.CurrentDirectory.TrimEnd('\\', '/'));
            var input = new InputDialog(LocalizationManager.GetString("Menu_Pack", "Zabalit"), "Název archivu:", (string.IsNullOrEmpty(baseName) ? "archiv" : baseName) + (tar ? ".tar.gz" : ".zip")) { Owner = this };
            _operationRunning = true;
            if (input.ShowDialog() != true || string.IsNullOrWhiteSpace(input.InputText))
            {
                _operationRunning = false;
                return Task.CompletedTask;
            }
            string archivePath = Path.Combine(OtherPanel.CurrentProvider.CurrentDirectory, input.InputText.Trim());
            var paths = items.Select(i => i.FullPath).ToList();
            return RunWithProgressAsync(LocalizationManager.GetString("Menu_Pack", "Zabalit"), (dialog, ct) => tar
                ? ArchiveFileSystemProvider.CreateTarArchiveAsync(archivePath, paths, dialog, dialog.SetScanningFolder, ct)
                : ArchiveFileSystemProvider.CreateZipArchiveAsync(archivePath, paths, dialog, dialog.SetScanningFolder, ct));
        }

        private Task UnpackAsync()
        {
            var item = ActivePanel.SelectedItem;
            // The archive only needs to be selected; the target folder must be local.
            if (item == null || !item.IsArchive || OtherPanel.CurrentProvider.ProviderType != FileSystemType.Local)
            {
                CyberMessageBox.Show(this, "Vyberte místní archiv; rozbalí se do místní složky protějšího panelu.", LocalizationManager.GetString("Menu_Unpack", "Rozbalit"), CyberDialogType.Warning);
                return Task.CompletedTask;
            }
            string target = OtherPanel.CurrentProvider.CurrentDirectory;
            return RunWithProgressAsync(LocalizationManager.GetString("Menu_Unpack", "Rozbalit"), async (dialog, ct) =>
            {
                using var archive = new ArchiveFileSystemProvider(item.FullPath);
                await archive.ExtractAllAsync(target, dialog, dialog.SetScanningFolder, ct);
            });
        }

        /// <summary>
        /// Searches below the active panel's folder through its provider for names matching the
        /// mask ("*.txt;*.md") and lists the paths found.
        /// </summary>
        private async Task FindFilesAsync()
        {
            var input = new InputDialog("Hledat soubory", "Maska (např. *.txt; více masek odděl středníkem):", "*.*") { Owner = this };
            if (input.ShowDialog() != true || string.IsNullOrWhiteSpace(input.InputText)) return;
            var masks = input.InputText.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(m => new Regex("^" + Regex.Escape(m).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase)).ToList();
            var panel = ActivePanel;
            var provider = panel.CurrentProvider;
            string root = provider.CurrentDirectory;
            var found = new List<string>();
            // A queue, so folders are searched level by level.
            var folders = new Queue<string>(new[] { root });
            try
            {
                while (folders.Count > 0)
                {
                    // A folder that cannot be listed is reported and the walk goes on.
                    try
                    {
                        foreach (var item in await provider.GetItemsAsync(folders.Dequeue()))
                        {
                            if (item.IsParentLink) continue;
                            // Folders whose names match are listed too, and are still searched.
                            if (masks.Any(m => m.IsMatch(item.Name))) found.Add(item.FullPath);
                            if (item.IsDirectory) folders.Enqueue(item.FullPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Error lines are counted in the total shown in the title.
                        found.Add("[Chyba]: " + ex.Message);
                    }
                }
            }
            finally
            {
                // The listings moved the provider's current folder; the panel goes back to its own.
                await panel.NavigateToAsync(root, provider, null, true);
            }
            CyberMessageBox.Show(this, found.Count == 0 ? "Nic nenalezeno." : string.Join("\n", found), $"Nalezeno v {root}: {found.Count}", CyberDialogType.Info);
        }

        private void MenuCopy_Click(object sender, RoutedEventArgs e) => _ = CopyOrMoveAsync(false);
        private void MenuMove_Click(object sender, RoutedEventArgs e) => _ = CopyOrMoveAsync(true);
        private void MenuNewFolder_Click(object sender, RoutedEventArgs e) => _ = NewFolderAsync();
        private void MenuDelete_Click(object sender, RoutedEventArgs e) => _ = DeleteSelectionAsync(false);
        private void MenuPermanentDelete_Click(object sender, RoutedEventArgs e) => _ = DeleteSelectionAsync(true);
        private void MenuPack_Click(object sender, RoutedEventArgs e) => _ = PackAsync();
        private void MenuUnpack_Click(object sender, RoutedEventArgs e) => _ = UnpackAsync();
        private void MenuQuickView_Click(object sender, RoutedEventArgs e) => _ = OpenInEditorAsync(true);
        private void MenuEditCode_Click(object sender, RoutedEventArgs e) => _ = OpenInEditorAsync(false);
        private void MenuFindFiles_Click(object sender, RoutedEventArgs e) => _ = FindFilesAsync();
    }
}
