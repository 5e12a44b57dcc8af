using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;
using DaldeNor.Controls;
using DaldeNor.Dialogs;
using DaldeNor.Services;

namespace DaldeNor
{
    /// <summary>
    /// Hosts both file panels, the docked terminal, the menu and the F-key bar, and starts every
    /// job from them. File operations and network connections live in the other parts of this
    /// class.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Always either LeftPanel or RightPanel. OtherPanel and ActiveSide compare against it by
        /// reference.
        /// </summary>
        private FilePanelControl _activePanel;
        private TerminalWindow? _terminalWindow;
        /// <summary>
        /// While true, window activation skips the automatic refresh of both panels.
        /// </summary>
        private bool _operationRunning;

        private FilePanelControl LeftPanel => Panels.LeftPanel;
        private FilePanelControl RightPanel => Panels.RightPanel;
        private FilePanelControl ActivePanel => _activePanel;
        private FilePanelControl OtherPanel => _activePanel == LeftPanel ? RightPanel : LeftPanel;
        /// <summary>
        /// This string is stored in the settings and in workspaces. Only the exact value "Right"
        /// selects the right panel when it is read back.
        /// </summary>
        private string ActiveSide => _activePanel == RightPanel ? "Right" : "Left";

        public MainWindow()
        {
            InitializeComponent();
            // This must be set before anything reads ActivePanel or OtherPanel. Before Loaded it
            // points to the left panel.
            _activePanel = LeftPanel;
            var settings = SettingsManager.Instance.Current;
            if (settings.StartMaximized) WindowState = WindowState.Maximized;
            TxtHardwareStatus.Text = HardwareAccelerationHelper.GetHardwareStatusSummary();

            // Each panel is wired with the other as its partner, so tab switching, swap and quick
            // info work from either side.
            WirePanel(LeftPanel, RightPanel);
            WirePanel(RightPanel, LeftPanel);

            DockedTerminal.CloseRequested += () =>
            {
                // The terminal is disposed before it is hidden. Showing it again goes through
                // ShowTerminal, which opens SSH anew.
                DockedTerminal.Dispose();
                ShowTerminal(false);
            };
            DockedTerminal.DetachRequested += DetachTerminal;

            Loaded += async (s, e) =>
            {
                // Both panels are restored before the active side is chosen, so the focused panel
                // already shows its restored folder.
                await LeftPanel.RestorePanelStateAsync(settings.LastLeftPanel!);
                await RightPanel.RestorePanelStateAsync(settings.LastRightPanel!);
                // Any saved value other than "Right", including none, activates the left panel.
                SetActivePanel(settings.LastActiveSide == "Right" ? RightPanel : LeftPanel);
                ActivePanel.FocusPanel();
            };
            Activated += async (s, e) =>
            {
                // Not while an operation works on the panels' providers.
                if (!SettingsManager.Instance.Current.AutoRefreshOnWindowActivated || !IsLoaded || _operationRunning) return;
                await LeftPanel.RefreshAsync(true);
                await RightPanel.RefreshAsync(true);
            };
            // The theme's title bar colours reach this window once its handle exists; the start's
            // ApplySettings ran before it did.
            SourceInitialized += (s, e) => ThemeManager.ApplyWindowCaptionColor(this, ThemeManager.HasLightCaption(SettingsManager.Instance.Current.ThemeMode));
            Closing += MainWindow_Closing;
        }

        private void WirePanel(FilePanelControl panel, FilePanelControl other)
        {
            panel.PanelActivated += () => SetActivePanel(panel);
            panel.TabSwitchRequested += () =>
            {
                SetActivePanel(other);
                other.FocusPanel();
            };
            panel.SwapPanelsRequested += () => panel.SwapStateWith(other);
            panel.QuickInfoRequested += async () =>
            {
                // The other panel switches its quick info mode first. The item is then described
                // with the source panel's provider, because the item belongs to that provider.
                other.ToggleQuickInfoMode();
                await other.ShowQuickInfoForItemAsync(panel.SelectedItem, panel.CurrentProvider);
            };
            // Every selection change on one panel updates the quick info shown on its partner.
            panel.ItemSelected += async item => await other.ShowQuickInfoForItemAsync(item, panel.CurrentProvider);
            panel.SelectGroupRequested += () => SelectGroup(panel, true);
            panel.DeselectGroupRequested += () => SelectGroup(panel, false);
            WireFileOperations(panel);
            WireNetwork(panel);
        }

        private void SetActivePanel(FilePanelControl panel)
        {
            _activePanel = panel;
            // Both flags are set on each call, so exactly one panel is marked active.
            LeftPanel.IsActivePanel = panel == LeftPanel;
            RightPanel.IsActivePanel = panel == RightPanel;
        }

        private void SelectGroup(FilePanelControl panel, bool select)
        {
            // Cancelling, or entering a blank mask, leaves the selection unchanged. The mask is
            // trimmed before use.
            var input = new InputDialog(select ? "Vybrat skupinu" : "Zrušit výběr skupiny", "Maska souborů (např. *.txt):", "*.*") { Owner = this };
            if (input.ShowDialog() == true && !string.IsNullOrWhiteSpace(input.InputText))
                panel.SelectByWildcard(input.InputText.Trim(), select);
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // The panel state is saved first. Then the detached terminal window is closed and the
            // docked terminal is disposed.
            var settings = SettingsManager.Instance.Current;
            settings.LastLeftPanel = LeftPanel.GetPanelState();
            settings.LastRightPanel = RightPanel.GetPanelState();
            settings.LastActiveSide = ActiveSide;
            SettingsManager.Instance.Save();
            _terminalWindow?.Close();
            DockedTerminal.Dispose();
        }

        /// <summary>
        /// The F-keys work wherever the focus is in the window; Shift picks the permanent delete.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl and Alt combinations are left to the focused control. Only plain keys and
            // Shift+key are handled here.
            if (Keyboard.Modifiers != ModifierKeys.None && Keyboard.Modifiers != ModifierKeys.Shift) return;
            bool shift = Keyboard.Modifiers == ModifierKeys.Shift;
            // F10 arrives as a system key, because it would otherwise open the menu.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.F9 && !shift)
            {
                ShowTerminal(DockedTerminal.Visibility != Visibility.Visible);
                e.Handled = true;
            }
            else if (key == Key.F12 && !shift)
            {
                MenuSettings_Click(sender, e);
                e.Handled = true;
            }
            else
            {
                // File keys are tried first. The network handler only sees keys the file handler
                // did not take.
                e.Handled = HandleFileKey(key, shift) || HandleNetworkKey(key, shift);
            }
        }

        // === Terminal ===

        private void ShowTerminal(bool show)
        {
            // The splitter is hidden along with the terminal. A zero row height gives the panels
            // the full height; when shown, the terminal row is 260 pixels.
            DockedTerminal.Visibility = TerminalSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            TerminalRow.Height = show ? new GridLength(260) : new GridLength(0);
            // The working directory follows only a local active panel. For other providers the
            // previous directory stays.
            if (show && ActivePanel.CurrentProvider.ProviderType == FileSystemType.Local)
                DockedTerminal.WorkingDirectory = ActivePanel.CurrentProvider.CurrentDirectory;
            if (show) OpenSshForActiveTab(DockedTerminal);
        }

        private void DetachTerminal()
        {
            var window = new TerminalWindow { Owner = this };
            bool docked = false;
            // State is copied before the docked terminal is hidden, so the session moves into the
            // new window.
            window.Terminal.CopyStateFrom(DockedTerminal);
            window.DockRequested += () =>
            {
                // Set when the session moves back into the docked terminal. Closed then must not
                // dispose it.
                docked = true;
                DockedTerminal.CopyStateFrom(window.Terminal);
                ShowTerminal(true);
            };
            // Closed without docking back: the SSH session ends with the window.
            window.Closed += (s, e) =>
            {
                if (!docked) window.Terminal.Dispose();
                _terminalWindow = null;
            };
            _terminalWindow = window;
            // This hides the docked terminal without disposing it.
            ShowTerminal(false);
            window.Show();
        }

        // === Menu ===

        private void MenuExit_Click(object sender, RoutedEventArgs e) => Close();
        private void MenuSelectAll_Click(object sender, RoutedEventArgs e) => ActivePanel.SelectAll();
        private void MenuDeselectAll_Click(object sender, RoutedEventArgs e) => ActivePanel.DeselectAll();
        private void MenuInvertSelection_Click(object sender, RoutedEventArgs e) => ActivePanel.InvertSelection();
        private void MenuTerminal_Click(object sender, RoutedEventArgs e) => ShowTerminal(DockedTerminal.Visibility != Visibility.Visible);

        private async void MenuRefresh_Click(object sender, RoutedEventArgs e) => await RefreshPanelsAsync();

        private async Task RefreshPanelsAsync()
        {
            // The panels refresh one after the other, left first.
            await LeftPanel.RefreshAsync();
            await RightPanel.RefreshAsync();
        }

        private async void MenuSettings_Click(object sender, RoutedEventArgs e)
        {
            // Panels refresh only when the dialog is confirmed.
            if (new SettingsDialog(SettingsManager.Instance) { Owner = this }.ShowDialog() == true)
                await RefreshPanelsAsync();
        }

        private async void MenuWorkspaces_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the current layout, so it can be stored as a workspace.
            var dialog = new WorkspacesDialog(LeftPanel.GetPanelState(), RightPanel.GetPanelState(), ActiveSide) { Owner = this };
            // Cancelling, or confirming with no selection, leaves both panels as they are.
            if (dialog.ShowDialog() != true || dialog.SelectedWorkspace == null) return;
            var workspace = dialog.SelectedWorkspace;
            await LeftPanel.RestorePanelStateAsync(workspace.LeftPanel);
            await RightPanel.RestorePanelStateAsync(workspace.RightPanel);
            SetActivePanel(workspace.ActiveSide == "Right" ? RightPanel : LeftPanel);
            ActivePanel.FocusPanel();
        }

        private void MenuLicense_Click(object sender, RoutedEventArgs e) => new LicenseDialog { Owner = this }.ShowDialog();
        private void MenuSystemInfo_Click(object sender, RoutedEventArgs e) => new SystemInfoDialog { Owner = this }.ShowDialog();
        private void MenuPortDiagnostics_Click(object sender, RoutedEventArgs e) => new PortDiagnosticsDialog { Owner = this }.ShowDialog();
        private void MenuCertificates_Click(object sender, RoutedEventArgs e) => new CertificateGeneratorDialog { Owner = this }.ShowDialog();
        private void MenuTcPlugins_Click(object sender, RoutedEventArgs e) => new TcPluginsDialog { Owner = this }.ShowDialog();

        private void MenuAbout_Click(object sender, RoutedEventArgs e) =>
            CyberMessageBox.Show(this, $"DaldeNor – dvoupanelový správce souborů\nJádro CYNOVIA.Core\n\n{HardwareAccelerationHelper.GetHardwareStatusSummary()}",
                LocalizationManager.GetString("Menu_About", "O aplikaci"), CyberDialogType.Info);
    }
}
