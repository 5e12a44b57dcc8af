/*
 * Lists saved workspaces from the shared WorkspaceManager, most recently used first, and lets the
 * user load, save, rename or delete them. Each change made through the manager is followed by
 * RefreshList, which reloads the workspaces and rebuilds the single ObservableCollection bound to
 * the grid. Loading hands the chosen profile back through SelectedWorkspace and sets DialogResult
 * to true. Saving stores the panel states that were passed to the constructor under a name the
 * user enters.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;

namespace DaldeNor.Dialogs
{
    /// <summary>
    /// A read-only wrapper that exposes a WorkspaceProfile in the forms the grid binds to.
    /// </summary>
    public class WorkspaceViewItem
    {
        public WorkspaceProfile Profile { get; set; }
        public string Id => Profile.Id;
        public string Name => Profile.Name;
        public string LastUsedAtFormatted => Profile.LastUsedAt.ToString("yyyy-MM-dd HH:mm");
        
        public string LeftSummary
        {
            get
            {
                // A panel with a null Tabs list counts as one tab, which gives for example "[1
                // záložek] C:\".
                int tabsCount = Profile.LeftPanel.Tabs?.Count ?? 1;
                string path = Profile.LeftPanel.CurrentPath;
                return $"[{tabsCount} záložek] {path}";
            }
        }

        public string RightSummary
        {
            get
            {
                int tabsCount = Profile.RightPanel.Tabs?.Count ?? 1;
                string path = Profile.RightPanel.CurrentPath;
                return $"[{tabsCount} záložek] {path}";
            }
        }

        public WorkspaceViewItem(WorkspaceProfile profile) { Profile = profile; }
    }

    public partial class WorkspacesDialog : Window
    {
        public WorkspaceProfile SelectedWorkspace { get; private set; }
        private readonly ObservableCollection<WorkspaceViewItem> _items = new ObservableCollection<WorkspaceViewItem>();
        private readonly PanelState _currentLeftState;
        private readonly PanelState _currentRightState;
        private readonly string _currentActiveSide;

        /// <summary>
        /// The panel states may be null. Loading, renaming and deleting still work then, but saving
        /// shows an error.
        /// </summary>
        public WorkspacesDialog(PanelState currentLeft = null, PanelState currentRight = null, string currentActiveSide = "Left")
        {
            InitializeComponent();
            _currentLeftState = currentLeft;
            _currentRightState = currentRight;
            _currentActiveSide = currentActiveSide;
            // The list is filled before binding. ItemsSource then holds this same collection, so
            // later refreshes update the grid without rebinding.
            RefreshList();
            GridWorkspaces.ItemsSource = _items;
        }

        private void RefreshList()
        {
            // The manager is asked to load its workspaces again before they are copied, so the
            // list matches the manager after every change.
            WorkspaceManager.Instance.LoadWorkspaces();
            _items.Clear();
            foreach (var w in WorkspaceManager.Instance.Workspaces.OrderByDescending(x => x.LastUsedAt))
            {
                _items.Add(new WorkspaceViewItem(w));
            }
        }

        private void BtnLoadWorkspace_Click(object sender, RoutedEventArgs e) => LoadSelected();
        private void GridWorkspaces_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => LoadSelected();

        private void LoadSelected()
        {
            if (GridWorkspaces.SelectedItem is WorkspaceViewItem selected)
            {
                SelectedWorkspace = selected.Profile;
                // The time is stamped and saved before closing, so this workspace sorts to the top
                // the next time the list is built.
                SelectedWorkspace.LastUsedAt = System.DateTime.Now;
                WorkspaceManager.Instance.SaveWorkspaces();
                DialogResult = true;
                Close();
            }
            else
            {
                CyberMessageBox.Show(this, "Vyberte prosím pracovní prostor ze seznamu.", "Upozornění", CyberDialogType.Warning);
            }
        }

        private void BtnSaveCurrent_Click(object sender, RoutedEventArgs e)
        {
            // Both states are required because a saved workspace holds both panels plus the active
            // side.
            if (_currentLeftState == null || _currentRightState == null)
            {
                CyberMessageBox.Show(this, "Nelze získat aktuální stav panelů.", "Chyba", CyberDialogType.Error);
                return;
            }

            var input = new InputDialog("Uložit pracovní prostor", "Zadejte název nového pracovního prostoru:", "Můj pracovní prostor")
            {
                Owner = this
            };

            // Cancelling or entering a blank or whitespace-only name ends without saving and
            // without any message. A saved name is trimmed.
            if (input.ShowDialog() == true && !string.IsNullOrWhiteSpace(input.InputText))
            {
                WorkspaceManager.Instance.AddOrUpdateWorkspace(input.InputText.Trim(), _currentLeftState, _currentRightState, _currentActiveSide);
                RefreshList();
                CyberMessageBox.Show(this, $"Pracovní prostor '{input.InputText.Trim()}' byl úspěšně uložen.", "Uloženo", CyberDialogType.Info);
            }
        }

        private void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            if (GridWorkspaces.SelectedItem is WorkspaceViewItem selected)
            {
                var input = new InputDialog("Přejmenovat pracovní prostor", "Zadejte nový název:", selected.Name)
                {
                    Owner = this
                };

                if (input.ShowDialog() == true && !string.IsNullOrWhiteSpace(input.InputText))
                {
                    // The workspace is addressed by its Id, not by the name shown in the grid.
                    WorkspaceManager.Instance.RenameWorkspace(selected.Id, input.InputText.Trim());
                    RefreshList();
                }
            }
            else
            {
                CyberMessageBox.Show(this, "Vyberte prostor k přejmenování.", "Upozornění", CyberDialogType.Warning);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (GridWorkspaces.SelectedItem is WorkspaceViewItem selected)
            {
                if (CyberMessageBox.Confirm(this, $"Opravdu smazat pracovní prostor '{selected.Name}'?", "Smazat prostor", CyberDialogType.Question))
                {
                    // This runs only after confirmation; declining leaves the list unchanged.
                    WorkspaceManager.Instance.RemoveWorkspace(selected.Id);
                    RefreshList();
                }
            }
            else
            {
                CyberMessageBox.Show(this, "Vyberte prostor ke smazání.", "Upozornění", CyberDialogType.Warning);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
