/*
 * Shows one file panel: a list of entries from a file-system provider (local, archive, ISO, FTP or
 * SFTP), with tabs, a path box, a filter box, drive buttons, inline rename, drag and drop, mouse
 * and keyboard marking, sorting and a quick-info pane. NavigateToAsync is the central path: it
 * picks or creates a provider and fetches items. Only after a successful fetch does it store them
 * in _allItems, update the path box and the active tab, and sort; SortItems then calls
 * ApplyFilter, which refills DisplayedItems, the ListView's source. Selection has two layers, the
 * IsSelected check mark on each item and the ListView's own highlight, and SelectedItems prefers
 * the check marks. Delete, connection dialogs, panel swapping and group selection are raised as
 * events for the host, while tabs, sort state and provider are saved and restored through
 * GetPanelState and RestorePanelStateAsync and exchanged between two panels by SwapStateWith.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.Collections.ObjectModel;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.VFS;

using DaldeNor.Dialogs;

namespace DaldeNor.Controls
{
    public partial class FilePanelControl : UserControl
    {
        /// <summary>
        /// Registered with a default of false; every change of value runs OnIsActivePanelChanged,
        /// so setting it from a binding or from code restyles the border with no further call.
        /// </summary>
        public static readonly DependencyProperty IsActivePanelProperty =
            DependencyProperty.Register("IsActivePanel", typeof(bool), typeof(FilePanelControl), new PropertyMetadata(false, OnIsActivePanelChanged));

        public bool IsActivePanel
        {
            // The getter unboxes the stored value; the property system always holds a bool here
            // because the registration type is bool.
            get { return (bool)GetValue(IsActivePanelProperty); }
            set { SetValue(IsActivePanelProperty, value); }
        }

        /// <summary>
        /// Static callback required by the property system: the sender is checked for this control
        /// type before the new value, unboxed as bool, is passed to the instance method.
        /// </summary>
        private static void OnIsActivePanelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FilePanelControl panel)
            {
                panel.UpdateActiveVisuals((bool)e.NewValue);
            }
        }

        /// <summary>
        /// Public so the host can also restyle a panel directly. Each brush lookup falls back to a
        /// fixed brush when the resource key is missing, a null MainBorder makes the call do
        /// nothing, and any exception while restyling is swallowed so a styling problem cannot
        /// break panel activation.
        /// </summary>
        public void UpdateActiveVisuals(bool isActive)
        {
            try
            {
                if (MainBorder != null)
                {
                    if (isActive)
                    {
                        // Active panel: cyan neon border
                        MainBorder.BorderBrush = TryFindResource("NeonCyanBrush") as Brush ?? Brushes.Cyan;
                        MainBorder.BorderThickness = new Thickness(1.5);
                    }
                    else
                    {
                        // Inactive panel: subtle frosted border
                        MainBorder.BorderBrush = TryFindResource("BorderGlassBrush") as Brush ?? Brushes.Transparent;
                        MainBorder.BorderThickness = new Thickness(1.0);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The focused row of the ListView, or null when nothing is focused or the selected object
        /// is not a FileSystemItem.
        /// </summary>
        public FileSystemItem SelectedItem => FileList.SelectedItem as FileSystemItem;
        /// <summary>
        /// Operations such as drag, delete and copy act on this list. It is rebuilt on every read,
        /// is never null and never contains the parent link. Example: if two items are checked and
        /// a third row is highlighted, only the two checked items are returned, because tier 1
        /// wins; tier 1 reads _allItems, so checked items hidden by the filter are included too.
        /// </summary>
        public List<FileSystemItem> SelectedItems
        {
            get
            {
                // 1. Priority: explicit checkbox selection (IsSelected marked items)
                var checkedItems = _allItems.Where(i => i.IsSelected && !i.IsParentLink).ToList();
                if (checkedItems.Count > 0) return checkedItems;

                // 2. Fallback: ListView multi-selection highlight (Shift/Ctrl + Left Click)
                var selected = FileList.SelectedItems.Cast<FileSystemItem>().Where(i => !i.IsParentLink).ToList();
                if (selected.Count > 0) return selected;

                // 3. Last resort: single selected focused row
                if (SelectedItem != null && !SelectedItem.IsParentLink) return new List<FileSystemItem> { SelectedItem };

                return new List<FileSystemItem>();
            }
        }

        /// <summary>
        /// Starts as a local provider; it is replaced only after a successful fetch in
        /// NavigateToAsync and by SwapStateWith, so a failed navigation keeps the previous one.
        /// </summary>
        public IFileSystemProvider CurrentProvider { get; private set; } = new LocalFileSystemProvider();
        /// <summary>
        /// Bound as the ListView's ItemsSource in the constructor; only ApplyFilter clears and
        /// refills it, always from _allItems.
        /// </summary>
        public ObservableCollection<FileSystemItem> DisplayedItems { get; } = new ObservableCollection<FileSystemItem>();

        /// <summary>
        /// Raised by ActivateItemAsync for an entry that is neither a folder, parent link, archive
        /// nor ISO, before any local shell open.
        /// </summary>
        public event Action<FileSystemItem>? ItemOpened;
        /// <summary>
        /// Raised from UpdateSelectionStats with the focused row, so it fires after selection
        /// changes and also after mark toggles.
        /// </summary>
        public event Action<FileSystemItem>? ItemSelected;
        public event Action? PathChanged;
        public event Action? RequestFtp;
        public event Action? RequestSftp;
        public event Action? PanelActivated;
        public event Action? FindFilesRequested;
        public event Action? SelectGroupRequested;
        public event Action? DeselectGroupRequested;
        public event Action? InvertSelectionRequested;

        /// <summary>
        /// Full, unfiltered listing in the current sort order, with the parent link first when
        /// present. SortItems replaces the list object instead of reordering it, so a reference
        /// taken before a sort does not see the new order.
        /// </summary>
        private List<FileSystemItem> _allItems = new();
        /// <summary>
        /// Each tab stores its title, path, provider and connection profile; the provider is null
        /// for the default tab and for local tabs rebuilt by RestorePanelStateAsync, and
        /// NavigateToAsync fills it in after the first load.
        /// </summary>
        private readonly List<PanelTabItem> _tabs = new();
        /// <summary>
        /// Index into _tabs of the tab that NavigateToAsync updates after each successful load;
        /// every change to it or to _tabs is followed by RenderTabs.
        /// </summary>
        private int _activeTabIndex = 0;
        /// <summary>
        /// A click on the row that is already the focused row starts this one-shot timer; when it
        /// fires and _renameCandidate is still that row and still focused, inline rename starts. A
        /// double click, or a press on any other row or on empty space, stops it and clears the
        /// candidate.
        /// </summary>
        private DispatcherTimer? _renameClickTimer = null;
        private FileSystemItem? _renameCandidate = null;
        /// <summary>
        /// Non-null exactly while the rename overlay is open; it blocks the click-to-rename logic
        /// and names the item that CommitRenameAsync renames.
        /// </summary>
        private FileSystemItem? _renamingItem = null;
        private const int RenameClickDelayMs = 650;
        /// <summary>
        /// Press position in window coordinates (GetPosition(null)); MouseMove measures the drag
        /// distance against it in the same coordinates.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// True only when the last left press landed inside a ListViewItem, so pressing on the
        /// scroll bar or a column header and then moving does not start a drag.
        /// </summary>
        private bool _dragFromRow;
        /// <summary>
        /// Set when a left press on an already selected row is marked handled so the ListView keeps
        /// its selection; the matching button-up applies the click instead.
        /// </summary>
        private FileSystemItem? _deferredClickItem = null;
        /// <summary>
        /// Source of the newest navigation; starting another cancels this one, and every later
        /// check of the older token makes the older navigation return without touching the list.
        /// </summary>
        private System.Threading.CancellationTokenSource? _navCts = null;

        /// <summary>
        /// Right-button painting: the first right press toggles a row and stores the resulting
        /// state in _rmbTargetSelectionState, then each new row the pointer crosses while the
        /// button is held gets that same state. _lastRmbHoverItem stops the state being reapplied
        /// while the pointer stays on one row.
        /// </summary>
        private bool _isRmbDragging = false;
        private bool _rmbTargetSelectionState = true;
        private FileSystemItem? _lastRmbHoverItem = null;

        /// <summary>
        /// One of "Name", "Extension", "Size", "Date" or "Attr"; reapplied after every navigation
        /// and saved in the panel state together with _sortAscending.
        /// </summary>
        private string _lastSortColumn = "Name";
        private bool _sortAscending = true;

        public FilePanelControl()
        {
            InitializeComponent();
            // Only the path text is set here; nothing is loaded until the host or a tab switch
            // calls NavigateToAsync.
            TxtPath.Text = "C:\\";
            FileList.ItemsSource = DisplayedItems;

            // Monitor keyboard/mouse focus to update active indicators automatically
            FileList.SelectionChanged += (s, e) =>
            {
                // Every highlight change refreshes the counters and raises ItemSelected through
                // UpdateSelectionStats.
                UpdateSelectionStats();
                // Activation is raised only while the list holds focus, so selection set from code
                // on the other, unfocused panel (during navigation or a swap) does not make that
                // panel active.
                if (FileList.IsKeyboardFocusWithin || FileList.IsFocused)
                {
                    PanelActivated?.Invoke();
                }
            };

            // Several of these handlers can fire for one click or focus move, so the host receives
            // PanelActivated more than once and its handler must tolerate repeats.
            this.PreviewMouseDown += (s, e) => PanelActivated?.Invoke();
            this.GotFocus += (s, e) => PanelActivated?.Invoke();
            FileList.GotFocus += (s, e) => PanelActivated?.Invoke();
            FileList.PreviewMouseDown += (s, e) => PanelActivated?.Invoke();
            TxtPath.GotFocus += (s, e) => PanelActivated?.Invoke();
            TxtFilter.GotFocus += (s, e) => PanelActivated?.Invoke();

            // Creates the default tab without loading it; the first listing comes from a later
            // NavigateToAsync call.
            InitTabs();

            // Lazy/Deferred loading of drive list in background after startup to speed up launch
            this.Loaded += (s, e) =>
            {
                // The drive scan runs when the control is first shown rather than in the
                // constructor, and is skipped when buttons already exist.
                if (DrivesPanel.Children.Count == 0)
                {
                    RefreshDrives();
                }
            };
        }

        /// <summary>
        /// Clears the buttons on the UI thread, then enumerates drives on a worker thread. Drives
        /// that are not ready are skipped, and an exception for one drive skips only that drive; an
        /// exception from the enumeration itself ends the scan silently. Each button is created on
        /// the UI thread through Dispatcher.Invoke, so buttons appear one by one in enumeration
        /// order, and clicking one navigates to that drive's root.
        /// </summary>
        public void RefreshDrives()
        {
            DrivesPanel.Children.Clear();
            Task.Run(() =>
            {
                try
                {
                    foreach (var drive in System.IO.DriveInfo.GetDrives())
                    {
                        try
                        {
                            if (!drive.IsReady) continue;
                            // Example: a drive named "D:\" gives the label "[D:]", while the
                            // navigation target and tooltip use the full root directory path.
                            string driveName = drive.Name.TrimEnd('\\');
                            string driveRoot = drive.RootDirectory.FullName;
                            // Name, root and free space are read before the Invoke, so these drive
                            // queries run on the worker thread and only the button creation runs
                            // on the UI thread.
                            long free = drive.AvailableFreeSpace;

                            // Invoke blocks the worker until the button is added, which keeps the
                            // buttons in the same order as GetDrives returned them.
                            Dispatcher.Invoke(() =>
                            {
                                var btnStyle = TryFindResource("GlowButtonStyle") as Style;
                                var btn = new Button
                                {
                                    Content = $"[{driveName}]",
                                    Style = btnStyle,
                                    Padding = new Thickness(6, 2, 6, 2),
                                    Margin = new Thickness(1, 0, 1, 0),
                                    ToolTip = $"{driveRoot} ({FileSystemItem.FormatBytes(free)} free)"
                                };
                                // The handler is async; any error during that navigation is
                                // reported by NavigateToAsync itself.
                                btn.Click += async (s, e) => await NavigateToAsync(driveRoot);
                                DrivesPanel.Children.Add(btn);
                            });
                        }
                        catch { }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Adds a local C:\ tab only when no tab exists, with no provider; that tab gets its
        /// provider on the first successful navigation.
        /// </summary>
        private void InitTabs()
        {
            if (_tabs.Count == 0)
            {
                _tabs.Add(new PanelTabItem { Title = "C:\\", Path = "C:\\" });
            }
            RenderTabs();
        }

        /// <summary>
        /// Rebuilds every tab visual from _tabs on each call; it must run after any change to _tabs
        /// or _activeTabIndex, because the handlers it attaches capture tab indexes that are only
        /// valid for the list as it is now.
        /// </summary>
        private void RenderTabs()
        {
            TabsPanel.Children.Clear();
            for (int i = 0; i < _tabs.Count; i++)
            {
                var tab = _tabs[i];
                // A per-iteration copy of i, so each tab's click, close and menu handlers capture
                // their own index rather than the loop variable's final value.
                int tabIndex = i;
                bool isActive = i == _activeTabIndex;

                var border = new System.Windows.Controls.Border
                {
                    Background = isActive ? (TryFindResource("NeonGradientCyanBlue") as Brush ?? new SolidColorBrush(Color.FromRgb(0, 242, 254))) : (TryFindResource("ButtonBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromArgb(180, 20, 30, 48))),
                    BorderBrush = TryFindResource("BorderGlassBrush") as Brush ?? Brushes.Transparent,
                    BorderThickness = new Thickness(1, 1, 1, 0),
                    CornerRadius = new CornerRadius(5, 5, 0, 0),
                    Margin = new Thickness(0, 0, 4, 0),
                    Padding = new Thickness(10, 4, 8, 4),
                    Cursor = Cursors.Hand
                };

                var sp = new StackPanel { Orientation = Orientation.Horizontal };

                // Tab label
                var lbl = new TextBlock
                {
                    Text = ((tab.Provider?.ProviderType == FileSystemType.Ftp || tab.Provider?.ProviderType == FileSystemType.Sftp) ? "🌐 " : "📁 ") + tab.Title,
                    Foreground = isActive ? Brushes.White : (TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black),
                    FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                sp.Children.Add(lbl);

                // Close button (X) - only shown when there is more than 1 tab
                if (_tabs.Count > 1)
                {
                    // Created only when more than one tab exists, so the last tab has no close
                    // button; CloseTab also refuses to remove it.
                    var closeBtn = new Button
                    {
                        Content = "✕",
                        Background = Brushes.Transparent,
                        Foreground = isActive ? Brushes.White : (TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(2, 0, 0, 0),
                        Margin = new Thickness(6, 0, 0, 0),
                        FontSize = 10,
                        Cursor = Cursors.Hand
                    };
                    closeBtn.Click += (s, e) =>
                    {
                        // Marks the Click as handled so it does not bubble to the tab's ancestors.
                        e.Handled = true;
                        CloseTab(tabIndex);
                    };
                    sp.Children.Add(closeBtn);
                }

                // Tab Context Menu
                var ctxMenu = new ContextMenu();
                // The disconnect entry is offered only for tabs whose provider is FTP or SFTP.
                if (tab.Provider?.ProviderType == FileSystemType.Ftp || tab.Provider?.ProviderType == FileSystemType.Sftp)
                {
                    var disconnectItem = new MenuItem { Header = "🔌 Odpojit síťové spojení" };
                    disconnectItem.Click += (s, e) => DisconnectTab(tabIndex);
                    ctxMenu.Items.Add(disconnectItem);
                    ctxMenu.Items.Add(new Separator());
                }

                var dupItem = new MenuItem { Header = "📑 Duplikovat záložku" };
                // The duplicate receives the same provider instance as the source tab, not a new
                // connection, and opens as a new, active tab.
                dupItem.Click += async (s, e) => await AddNewTabAsync(tab.Title, tab.Path, tab.Provider);
                ctxMenu.Items.Add(dupItem);

                // Disabled when only one tab exists, matching the missing close button.
                var closeItem = new MenuItem { Header = "✕ Zavřít záložku", IsEnabled = _tabs.Count > 1 };
                closeItem.Click += (s, e) => CloseTab(tabIndex);
                ctxMenu.Items.Add(closeItem);

                border.ContextMenu = ctxMenu;

                border.Child = sp;
                // Clicking any tab, including the active one, switches to it and reloads its
                // listing.
                border.MouseLeftButtonDown += async (s, e) =>
                {
                    await SwitchTabAsync(tabIndex);
                };

                TabsPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The provider is disposed if it is IDisposable, and
        /// errors from disposal are swallowed. With other tabs open the tab is removed by CloseTab;
        /// as the only tab it stays, and the navigation to C:\ lets NavigateToAsync choose a
        /// provider for that path and write it into the tab.
        /// </summary>
        public void DisconnectTab(int index)
        {
            if (index < 0 || index >= _tabs.Count) return;
            var tab = _tabs[index];
            try { (tab.Provider as IDisposable)?.Dispose(); } catch { }
            if (_tabs.Count > 1)
            {
                CloseTab(index);
            }
            else
            {
                // Revert to local C:\
                _ = NavigateToAsync("C:\\");
            }
        }

        /// <summary>
        /// Ignores out-of-range indexes. The tab strip is redrawn before the load so the highlight
        /// moves at once; the tab's stored provider is passed on (null for an unloaded local tab),
        /// and a successful load rewrites that tab's title, path and provider.
        /// </summary>
        private async Task SwitchTabAsync(int index)
        {
            if (index >= 0 && index < _tabs.Count)
            {
                _activeTabIndex = index;
                RenderTabs();
                var tab = _tabs[_activeTabIndex];
                await NavigateToAsync(tab.Path, tab.Provider);
            }
        }

        /// <summary>
        /// Closing disposes that tab's provider. Closing a tab before the active one moves the
        /// active index down with it; if the index now points past the end, it moves to the new
        /// last tab. The active tab is then reloaded.
        /// </summary>
        private void CloseTab(int index)
        {
            if (_tabs.Count > 1 && index >= 0 && index < _tabs.Count)
            {
                var tab = _tabs[index];
                try { (tab.Provider as IDisposable)?.Dispose(); } catch { }
                _tabs.RemoveAt(index);
                // Example: tabs A, B, C with C active at index 2. Closing A gives B, C and index
                // 1, still C. Closing C itself leaves index 2 past the end, so it moves to 1,
                // which is B.
                if (index < _activeTabIndex) _activeTabIndex--;
                if (_activeTabIndex >= _tabs.Count)
                {
                    _activeTabIndex = _tabs.Count - 1;
                }
                RenderTabs();
                // The reload is not awaited; errors are reported inside NavigateToAsync.
                _ = SwitchTabAsync(_activeTabIndex);
            }
        }

        public bool HasNetworkConnection => CurrentProvider.ProviderType == FileSystemType.Ftp || CurrentProvider.ProviderType == FileSystemType.Sftp;

        /// <summary>
        /// Carries the source paths and this panel's current directory as the target; the host does
        /// the actual copy, and nothing is copied here.
        /// </summary>
        public event Action<List<string>, string>? FilesDropped;

        // --- INLINE RENAME LOGIC ---
        private void FileList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The second press of a double click stops any pending rename timer, so the double
            // click opens the item instead of entering rename mode.
            if (e.ClickCount == 2)
            {
                CancelRenameTimer();
                return; // Double click matches MouseDoubleClick; ignore here
            }

            // Recorded before any early return, so a drag can start from any row; a press on the
            // scroll bar or a column header starts none.
            _dragStartPoint = e.GetPosition(null);
            // The `is { }` pattern also tests the hit result for null before the parent
            // ListViewItem is looked up.
            _dragFromRow = VisualTreeHelper.HitTest(FileList, e.GetPosition(FileList)) is { } rowHit && FindVisualParent<ListViewItem>(rowHit.VisualHit) != null;

            // While a rename box is open, presses do not start a new rename or defer a click.
            if (_renamingItem != null) return;

            // Check if clicking on a row that has already been clicked/selected
            var pos = e.GetPosition(FileList);
            // The press is hit-tested against the list to find the row under the pointer; clicks
            // on the parent link row are treated like clicks on empty space.
            var hit = VisualTreeHelper.HitTest(FileList, pos);
            var listViewItem = hit != null ? FindVisualParent<ListViewItem>(hit.VisualHit) : null;
            if (listViewItem?.DataContext is FileSystemItem clickedItem && !clickedItem.IsParentLink)
            {
                // Any of the three selection layers counts: a row that is only checked, only
                // highlighted or the focused row all defer the click.
                bool wasSelected = FileList.SelectedItems.Contains(clickedItem) || FileList.SelectedItem == clickedItem || clickedItem.IsSelected;
                if (wasSelected)
                {
                    e.Handled = true; // Suppress focus stealing so other panel doesn't steal highlight
                    // The deferred item is applied in the button-up handler, because the press was
                    // marked handled and the ListView never received it.
                    _deferredClickItem = clickedItem;

                    // Windows Explorer Rule: Only start rename if item was ALREADY the single selected focused row
                    bool isSingleFocusedRow = FileList.SelectedItem == clickedItem;
                    if (isSingleFocusedRow)
                    {
                        // A press on the same focused row restarts the wait of RenameClickDelayMs.
                        // When the tick fires it stops and clears the timer first, then renames
                        // only if the row is still the candidate and still the focused row, so
                        // selecting another row during the wait prevents the rename.
                        _renameClickTimer?.Stop();
                        _renameCandidate = clickedItem;
                        _renameClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RenameClickDelayMs) };
                        _renameClickTimer.Tick += (s, ev) =>
                        {
                            _renameClickTimer.Stop();
                            _renameClickTimer = null;
                            if (_renameCandidate == clickedItem && FileList.SelectedItem == clickedItem)
                            {
                                StartInlineRename(clickedItem);
                            }
                            _renameCandidate = null;
                        };
                        _renameClickTimer.Start();
                    }
                    else
                    {
                        // A press on a row that is selected but not the single focused row still
                        // defers the click, yet cancels any pending rename.
                        CancelRenameTimer();
                    }
                }
                else
                {
                    // Pressing an unselected row cancels a pending rename so an earlier tick
                    // cannot open a rename on the wrong row.
                    CancelRenameTimer();
                }
            }
            else
            {
                // Pressing empty space, a header or the parent link also cancels a pending rename.
                CancelRenameTimer();
            }
        }

        private void FileList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // With Ctrl or Shift held the selection is left as the ListView already had it; only a
            // plain click collapses it to the pressed row.
            if (_deferredClickItem != null)
            {
                // A plain click on an already selected row makes it the single focused row.
                if (Keyboard.Modifiers == ModifierKeys.None)
                    FileList.SelectedItem = _deferredClickItem;

                // Cleared in every case so the next release does not reapply an old click.
                _deferredClickItem = null;
            }
        }

        /// <summary>
        /// Right-button painting runs first and returns, so a right drag never starts a left drag.
        /// If the right button is found released while painting is still flagged, for example after
        /// a release outside the list, the painting state is reset here before the left-drag check.
        /// </summary>
        private void FileList_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed && _isRmbDragging)
            {
                // Only a new row changes state, and the parent link is never marked; the hovered
                // row also becomes the focused row so the cursor follows the pointer.
                Point currentPos = e.GetPosition(FileList);
                var hit = VisualTreeHelper.HitTest(FileList, currentPos);
                if (hit != null)
                {
                    var listViewItem = FindVisualParent<ListViewItem>(hit.VisualHit);
                    if (listViewItem != null)
                    {
                        if (listViewItem.DataContext is FileSystemItem currentItem && !currentItem.IsParentLink)
                        {
                            if (currentItem != _lastRmbHoverItem)
                            {
                                _lastRmbHoverItem = currentItem;
                                currentItem.IsSelected = _rmbTargetSelectionState;
                                FileList.SelectedItem = currentItem;
                                UpdateSelectionStats();
                            }
                        }
                    }
                }
                return;
            }
            else if (_isRmbDragging && e.RightButton == MouseButtonState.Released)
            {
                _isRmbDragging = false;
                _lastRmbHoverItem = null;
            }

            // A left drag needs a press recorded on a row and movement beyond the system minimum
            // drag distance in either axis, both measured in window coordinates.
            if (e.LeftButton == MouseButtonState.Pressed && _dragFromRow)
            {
                Point pos = e.GetPosition(null);
                Vector diff = _dragStartPoint - pos;
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // The items dragged are the same ones SelectedItems would give to other
                    // commands: checked items first, then highlighted rows, then the focused row.
                    var itemsToDrag = SelectedItems.Where(i => !i.IsParentLink).ToList();
                    if (itemsToDrag.Count == 0 && SelectedItem != null && !SelectedItem.IsParentLink)
                    {
                        itemsToDrag.Add(SelectedItem);
                    }

                    if (itemsToDrag.Count > 0)
                    {
                        // Other DaldeNor panels read the item list and SourcePanel. A FileDrop
                        // list is added only for local files, since remote or archive paths mean
                        // nothing to other applications.
                        DataObject dragData = new DataObject("DaldeNorFiles", itemsToDrag);
                        // SourcePanel lets DragOver and Drop on this same panel recognise and
                        // refuse the drag.
                        dragData.SetData("SourcePanel", this);

                        // If it's a local file system, also set standard FileDrop so we can drop onto Windows Explorer!
                        if (CurrentProvider.ProviderType == FileSystemType.Local)
                        {
                            var dropList = new System.Collections.Specialized.StringCollection();
                            foreach (var item in itemsToDrag) dropList.Add(item.FullPath);
                            dragData.SetFileDropList(dropList);
                        }

                        // DoDragDrop blocks until the drop completes or is cancelled, and only a
                        // copy is offered to the target.
                        DragDrop.DoDragDrop(FileList, dragData, DragDropEffects.Copy);
                    }
                }
            }
        }

        /// <summary>
        /// Refuses drops from this same panel by comparing the SourcePanel reference; accepts this
        /// program's item list or a shell file list as a copy and refuses anything else. The event
        /// is always marked handled so the ListView's own handling does not change the effect.
        /// </summary>
        private void FileList_DragOver(object sender, DragEventArgs e)
        {
            // Prevent dropping on the same panel
            if (e.Data.GetDataPresent("SourcePanel") && e.Data.GetData("SourcePanel") == this)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (e.Data.GetDataPresent("DaldeNorFiles") || e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void FileList_Drop(object sender, DragEventArgs e)
        {
            // Prevent dropping on the same panel
            if (e.Data.GetDataPresent("SourcePanel") && e.Data.GetData("SourcePanel") == this)
            {
                // Checked again at drop time; a drop from this panel is swallowed without raising
                // FilesDropped.
                e.Handled = true;
                return;
            }

            // The program's own format is read first, since a drag from a local panel carries both
            // it and a file-drop list; each form becomes a list of full paths for FilesDropped.
            if (e.Data.GetDataPresent("DaldeNorFiles"))
            {
                var items = e.Data.GetData("DaldeNorFiles") as List<FileSystemItem>;
                if (items != null)
                {
                    var paths = items.Select(i => i.FullPath).ToList();
                    FilesDropped?.Invoke(paths, CurrentProvider.CurrentDirectory);
                }
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null)
                {
                    FilesDropped?.Invoke(paths.ToList(), CurrentProvider.CurrentDirectory);
                }
            }
        }
        /// <summary>
        /// Uses the given provider or has VfsManager create one for the path and profile. The tab
        /// is appended, made active and drawn before the load, and a successful navigation then
        /// overwrites the title with one derived from the loaded directory; if the load fails the
        /// tab keeps the title given here.
        /// </summary>
        public async Task AddNewTabAsync(string title, string path, IFileSystemProvider? specificProvider = null, ConnectionProfile? profile = null)
        {
            var prov = specificProvider ?? VfsManager.CreateProvider(path, profile);
            var tab = new PanelTabItem { Title = title, Path = path, Provider = prov, Profile = profile };
            _tabs.Add(tab);
            _activeTabIndex = _tabs.Count - 1;
            RenderTabs();
            await NavigateToAsync(path, prov, profile);
        }

        private void BtnNewTab_Click(object sender, RoutedEventArgs e)
        {
            // Example: "C:\Data\Logs\" trims to "C:\Data\Logs" and gives the title "Logs"; "C:\"
            // trims to "C:", GetFileName gives an empty name and the title falls back to "C:\".
            string current = CurrentProvider.CurrentDirectory;
            string name = System.IO.Path.GetFileName(current.TrimEnd('\\', '/'));
            // The new tab shares CurrentProvider and opens at the current location; nothing is
            // reloaded because the same listing is already shown.
            _tabs.Add(new PanelTabItem { Title = string.IsNullOrEmpty(name) ? current : name, Path = current, Provider = CurrentProvider });
            _activeTabIndex = _tabs.Count - 1;
            RenderTabs();
        }

        /// <summary>
        /// True from the start of a navigation until the newest one finishes; a superseded
        /// navigation does not clear it.
        /// </summary>
        public bool IsNavigating { get; private set; }

        /// <summary>
        /// Every load passes through here. It fills in an empty path, decides whether the path is
        /// remote, normalises it, cancels the previous navigation, picks a provider and fetches the
        /// items, remote ones through a retrying progress dialog when a new connection is made. The
        /// list, path box, tab and CurrentProvider change only after a successful fetch, so a
        /// failed or cancelled load keeps the previous listing; with suppressErrors no error dialog
        /// is shown.
        /// </summary>
        public async Task NavigateToAsync(string path, IFileSystemProvider? specificProvider = null, ConnectionProfile? profile = null, bool suppressErrors = false)
        {
            // The dialog owner falls back to the main window when this control is not yet inside a
            // window; it may still be null.
            Window? win = Window.GetWindow(this) ?? Application.Current?.MainWindow;

            // An empty path becomes the profile's initial remote path or "/" for profiles, "/"
            // when the given or current provider is remote, and C:\ otherwise.
            if (string.IsNullOrWhiteSpace(path))
            {
                if (profile != null)
                {
                    path = string.IsNullOrWhiteSpace(profile.InitialRemotePath) ? "/" : profile.InitialRemotePath;
                }
                else if (specificProvider?.ProviderType == FileSystemType.Ftp || specificProvider?.ProviderType == FileSystemType.Sftp)
                {
                    path = "/";
                }
                else if (this.CurrentProvider?.ProviderType == FileSystemType.Ftp || this.CurrentProvider?.ProviderType == FileSystemType.Sftp)
                {
                    path = "/";
                }
                else
                {
                    path = @"C:\";
                }
            }

            // A path is remote when the profile or given provider is FTP or SFTP. With neither
            // given, a path typed while a remote listing is shown stays remote unless
            // IsLocalDriveOrPath accepts it, which is what lets a typed local path leave a remote
            // connection.
            bool isRemote = profile?.Protocol == FileSystemType.Ftp || profile?.Protocol == FileSystemType.Sftp ||
                            specificProvider?.ProviderType == FileSystemType.Ftp || specificProvider?.ProviderType == FileSystemType.Sftp ||
                            (profile == null && specificProvider == null && this.CurrentProvider != null && (this.CurrentProvider.ProviderType == FileSystemType.Ftp || this.CurrentProvider.ProviderType == FileSystemType.Sftp) && !LocalFileSystemProvider.IsLocalDriveOrPath(path));

            if (isRemote)
            {
                // Remote paths that are not full URLs get forward slashes, a leading slash and no
                // doubled slashes. Example: "pub\\files" becomes "pub//files", then "/pub//files",
                // then "/pub/files".
                if (!path.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase))
                {
                    path = path.Replace('\\', '/');
                    if (!path.StartsWith("/")) path = "/" + path;
                    while (path.Contains("//")) path = path.Replace("//", "/");
                }
            }
            else
            {
                // Do NOT normalize archive/ISO prefixed paths like C:\path\file.zip#InternalDir
                // as it would strip the '#' character.
                if (!path.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase) &&
                    !path.Contains("#"))
                {
                    path = LocalFileSystemProvider.NormalizeLocalPath(path);
                }
            }

            // The old navigation is cancelled before the new one is registered; the local cts is
            // compared in the finally block to see whether this call is still the newest.
            _navCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _navCts = cts;
            var ct = cts.Token;

            IsNavigating = true;
            // Capture focus and selection states BEFORE loading the new items
            string? prevSelectedName = SelectedItem?.Name;
            // Captured by name and index rather than by object, so marks and the cursor can be
            // matched against the freshly loaded items.
            int prevSelectedIndex = FileList.SelectedIndex;
            var selectedNames = new HashSet<string>(_allItems.Where(i => i.IsSelected).Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
            // Note: we keep DisplayedItems visible during background loading to prevent instant freezing on cancelled requests

            string? oldPath = CurrentProvider?.CurrentDirectory;

            try
            {
                TxtStatus.Text = "Připojování...";

                IFileSystemProvider targetProvider;
                // Provider choice: the given provider if it reports it can handle the path; else
                // the current remote connection for a remote path with no profile; else a new
                // provider from VfsManager, which for a profile means a new connection.
                if (specificProvider != null && specificProvider.CanHandle(path))
                {
                    targetProvider = specificProvider;
                }
                else if (isRemote && profile == null && this.CurrentProvider != null && (this.CurrentProvider.ProviderType == FileSystemType.Ftp || this.CurrentProvider.ProviderType == FileSystemType.Sftp) && this.CurrentProvider.CanHandle(path))
                {
                    targetProvider = this.CurrentProvider;
                }
                else
                {
                    targetProvider = VfsManager.CreateProvider(path, profile);
                }

                // Set inside the dialog callback in the remote branch; it stays null if that
                // callback never completes a fetch.
                List<FileSystemItem>? fetchedItems = null;

                if (targetProvider.ProviderType == FileSystemType.Ftp || targetProvider.ProviderType == FileSystemType.Sftp)
                {
                    // A different provider or any profile means a new connection, which goes
                    // through the progress dialog with up to 3 attempts; reusing the current
                    // connection fetches directly without a dialog.
                    if (targetProvider != this.CurrentProvider || profile != null)
                    {
                        // Fetch items through the connecting dialog, which retries and can be cancelled
                        Func<CancellationToken, IProgress<string>, Task> fetchTask = async (dialogCt, progress) =>
                        {
                            // The linked token stops the fetch both when a newer navigation starts
                            // and when the dialog's own cancel fires; it is disposed in the
                            // finally so each attempt releases it.
                            var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, dialogCt);
                            try
                            {
                                progress.Report("Získávání seznamu souborů...");
                                fetchedItems = await targetProvider.GetItemsAsync(path, linked.Token);
                            }
                            finally { linked.Dispose(); }
                        };

                        string displayHost = profile != null ? $"{profile.Protocol}://{profile.Host}:{profile.Port} ({profile.Username})" : $"{targetProvider.ProviderType}://{path}";
                        var (success, ex) = await ConnectingProgressDialog.ExecuteWithRetryAsync(win!, displayHost, fetchTask, 3);

                        // A newer navigation took over while the dialog was open, so this result
                        // is dropped without any message.
                        if (ct.IsCancellationRequested) return;

                        // A null exception means the user cancelled. With suppressErrors set, a
                        // real error also ends with the cancelled status text and no dialog.
                        if (!success)
                        {
                            if (ex != null && !suppressErrors)
                            {
                                TxtStatus.Text = "Chyba: " + ex.Message;
                                CyberMessageBox.Show(win, $"Nepodařilo se připojit k síťovému serveru:\n\n{displayHost}\n\nDetaily chyby:\n{ex.Message}", "Chyba síťového spojení", CyberDialogType.Error);
                            }
                            else
                            {
                                TxtStatus.Text = "Připojení bylo zrušeno.";
                            }
                            return;
                        }
                    }
                    else
                    {
                        TxtStatus.Text = "Načítání složky...";
                        fetchedItems = await targetProvider.GetItemsAsync(path, ct);
                    }
                }
                else
                {
                    fetchedItems = await targetProvider.GetItemsAsync(path, ct);
                }

                // Checked again after the direct fetches, which can finish after a newer
                // navigation has started.
                if (ct.IsCancellationRequested) return;

                // A null listing leaves the panel unchanged; IsNavigating is still reset in the
                // finally block.
                if (fetchedItems == null)
                {
                    return;
                }

                // Success! Now apply to grid
                var replacedProvider = this.CurrentProvider;
                this.CurrentProvider = targetProvider;
                _allItems = fetchedItems;
                // The display path depends on the provider type. Example: an archive provider for
                // "C:\a\b.zip" at its root shows "C:\a\b.zip#", and inside folder "docs" shows
                // "C:\a\b.zip#docs", with the archive path normalised first.
                string disp = CurrentProvider.CurrentDirectory;
                if (CurrentProvider.ProviderType == FileSystemType.Local)
                {
                    disp = LocalFileSystemProvider.NormalizeLocalPath(disp);
                }
                else if (CurrentProvider.ProviderType == FileSystemType.Archive && CurrentProvider is ArchiveFileSystemProvider ap)
                {
                    string apPath = LocalFileSystemProvider.NormalizeLocalPath(ap.ArchiveFilePath);
                    disp = string.IsNullOrEmpty(ap.InternalPath) ? apPath + "#" : apPath + "#" + ap.InternalPath;
                }
                else if (CurrentProvider.ProviderType == FileSystemType.Iso && CurrentProvider is IsoFileSystemProvider ip)
                {
                    string ipPath = LocalFileSystemProvider.NormalizeLocalPath(ip.IsoFilePath);
                    disp = string.IsNullOrEmpty(ip.InternalPath) ? ipPath + "#" : ipPath + "#" + ip.InternalPath;
                }
                else if (CurrentProvider.ProviderType == FileSystemType.Ftp || CurrentProvider.ProviderType == FileSystemType.Sftp)
                {
                    // Remote display paths get the same slash rules as requested remote paths, so
                    // "/" and "//" both show as "/".
                    disp = disp.Replace('\\', '/');
                    if (!disp.StartsWith("/")) disp = "/" + disp;
                    while (disp.Contains("//")) disp = disp.Replace("//", "/");
                }
                else
                {
                    // Other provider types are normalised only when the path looks local; anything
                    // else is shown as the provider reports it.
                    if (LocalFileSystemProvider.IsLocalDriveOrPath(disp))
                    {
                        disp = LocalFileSystemProvider.NormalizeLocalPath(disp);
                    }
                }
                TxtPath.Text = disp;

                // Update active tab
                ConnectionProfile? effectiveProfile = profile ??
                                                      (this.CurrentProvider as FtpFileSystemProvider)?.Profile ??
                                                      (this.CurrentProvider as SftpFileSystemProvider)?.Profile ??
                                                      (_tabs.Count > _activeTabIndex && _activeTabIndex >= 0 ? _tabs[_activeTabIndex].Profile : null);

                // Remote tab titles use the profile's name, or "FTP"/"SFTP" without one. Example:
                // profile "Work" at "/var/www" gives "[Work] www", and at "/" gives "[Work]".
                if (CurrentProvider.ProviderType == FileSystemType.Ftp || CurrentProvider.ProviderType == FileSystemType.Sftp)
                {
                    string displayConnName = effectiveProfile?.Name ?? (CurrentProvider.ProviderType == FileSystemType.Ftp ? "FTP" : "SFTP");
                    string dirName = System.IO.Path.GetFileName(disp.TrimEnd('\\', '/'));
                    if (string.IsNullOrEmpty(dirName) || disp == "/")
                        dirName = $"[{displayConnName}]";
                    else
                        dirName = $"[{displayConnName}] {dirName}";

                    // With no tab at all, a tab is created for this location; otherwise the active
                    // tab takes over the new title, path, provider and profile.
                    if (_tabs.Count == 0)
                    {
                        _tabs.Add(new PanelTabItem { Title = dirName, Path = disp, Provider = CurrentProvider, Profile = effectiveProfile });
                        _activeTabIndex = 0;
                        RenderTabs();
                    }
                    else if (_activeTabIndex >= 0 && _activeTabIndex < _tabs.Count)
                    {
                        _tabs[_activeTabIndex].Title = dirName;
                        _tabs[_activeTabIndex].Path = disp;
                        _tabs[_activeTabIndex].Provider = CurrentProvider!;
                        _tabs[_activeTabIndex].Profile = effectiveProfile;
                        RenderTabs();
                    }
                }
                else
                {
                    // Local and archive titles use the last path segment; a drive root such as
                    // "C:\" has none, so the whole path becomes the title.
                    string dirName = System.IO.Path.GetFileName(disp.TrimEnd('\\', '/'));
                    if (string.IsNullOrEmpty(dirName)) dirName = disp;

                    if (_tabs.Count == 0)
                    {
                        _tabs.Add(new PanelTabItem { Title = dirName, Path = disp, Provider = CurrentProvider, Profile = effectiveProfile });
                        _activeTabIndex = 0;
                        RenderTabs();
                    }
                    else if (_activeTabIndex >= 0 && _activeTabIndex < _tabs.Count)
                    {
                        _tabs[_activeTabIndex].Title = dirName;
                        _tabs[_activeTabIndex].Path = disp;
                        _tabs[_activeTabIndex].Provider = CurrentProvider;
                        _tabs[_activeTabIndex].Profile = effectiveProfile;
                        RenderTabs();
                    }
                }

                // An archive, ISO or remote provider left behind holds its file or connection open
                // until disposed.
                if (replacedProvider != targetProvider && replacedProvider is ArchiveFileSystemProvider or IsoFileSystemProvider or FtpFileSystemProvider or SftpFileSystemProvider && !_tabs.Any(t => t.Provider == replacedProvider))
                    ((IDisposable)replacedProvider).Dispose();

                // Reapply current in-memory sort order to the newly loaded items directly (avoids double layout flicker)
                SortItems(_lastSortColumn, _sortAscending);

                // A newer navigation may have started while the tab strip was rebuilt; its results
                // win, so this one stops before restoring selection.
                if (ct.IsCancellationRequested) return;

                // Restore checkbox selection states (IsSelected checkboxes) when the same folder was reloaded
                bool isSameFolder = string.Equals(path?.TrimEnd('/', '\\'), (oldPath ?? "").TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);
                if (isSameFolder && selectedNames.Count > 0)
                {
                    foreach (var item in DisplayedItems)
                    {
                        if (selectedNames.Contains(item.Name))
                        {
                            item.IsSelected = true;
                        }
                    }
                }

                // The cursor goes back to the row with the same name; if that row is gone, to the
                // same index clamped to the new list (index 10 in a 6-row list becomes 5), else to
                // the first row.
                if (isSameFolder && !string.IsNullOrEmpty(prevSelectedName))
                {
                    var match = DisplayedItems.FirstOrDefault(i => string.Equals(i.Name, prevSelectedName, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        FileList.SelectedItem = match;
                        FileList.ScrollIntoView(match);
                    }
                    else if (prevSelectedIndex >= 0 && DisplayedItems.Count > 0)
                    {
                        int safeIdx = Math.Min(prevSelectedIndex, DisplayedItems.Count - 1);
                        FileList.SelectedIndex = safeIdx;
                        FileList.ScrollIntoView(DisplayedItems[safeIdx]);
                    }
                    else if (DisplayedItems.Count > 0)
                    {
                        FileList.SelectedIndex = 0;
                        FileList.ScrollIntoView(DisplayedItems[0]);
                    }
                }
                else
                {
                    // A different folder always opens with the first row focused, which is the
                    // parent link when one is listed.
                    if (DisplayedItems.Count > 0)
                    {
                        FileList.SelectedIndex = 0;
                        FileList.ScrollIntoView(DisplayedItems[0]);
                    }
                }

                // Raised after the list, path box and tab are updated, so handlers read the new
                // location.
                PathChanged?.Invoke();

                // Directory counts exclude the parent link, and only file sizes are summed; the
                // following UpdateSelectionStats call replaces this text when marks were restored.
                long totalBytes = _allItems.Where(i => !i.IsDirectory).Sum(i => i.Size);
                int files = _allItems.Count(i => !i.IsDirectory);
                int dirs = _allItems.Count(i => i.IsDirectory && !i.IsParentLink);
                TxtStatus.Text = $"{files} souborů, {dirs} složek ({FileSystemItem.FormatBytes(totalBytes)})";

                UpdateSelectionStats();
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation thrown by a provider only updates the status text.
                TxtStatus.Text = "Operace zrušena.";
            }
            catch (System.Exception ex)
            {
                // Any other failure keeps the previous listing; the error dialog is skipped when
                // the caller asked for quiet loading, as at startup.
                if (!suppressErrors)
                {
                    TxtStatus.Text = "Chyba: " + ex.Message;
                    CyberMessageBox.Show(win, $"Nepodařilo se otevřít složku:\n{path}\n\nChyba: {ex.Message}", "Chyba načítání", CyberDialogType.Error);
                }
                else
                {
                    TxtStatus.Text = "Složka není dostupná.";
                }
            }
            finally
            {
                // Only the navigation that is still the newest clears IsNavigating, so a
                // superseded call ending late does not mark a running navigation as finished.
                if (_navCts == cts)
                {
                    IsNavigating = false;
                }
            }
        }

        public async Task RefreshAsync(bool suppressErrors = false)
        {
            // Reloads the current directory with the current provider and no profile, so a remote
            // refresh fetches directly without a connection dialog and keeps marks and the cursor.
            await NavigateToAsync(CurrentProvider.CurrentDirectory, CurrentProvider, null, suppressErrors);
        }

        public PanelState GetPanelState()
        {
            // Connection profiles are saved only for FTP and SFTP tabs; local and archive tabs are
            // saved as title and path.
            var state = new PanelState
            {
                CurrentPath = CurrentProvider.CurrentDirectory,
                ActiveTabIndex = _activeTabIndex,
                SortColumn = _lastSortColumn,
                SortAscending = _sortAscending,
                SelectedFileName = SelectedItem?.Name,
                Tabs = _tabs.Select((t, idx) => new TabState
                {
                    Title = t.Title,
                    Path = t.Path,
                    Profile = (t.Provider?.ProviderType == FileSystemType.Ftp || t.Provider?.ProviderType == FileSystemType.Sftp) ? t.Profile : null,
                    IsActive = idx == _activeTabIndex
                }).ToList()
            };

            // Save column widths
            if (FileList.View is GridView gridView && gridView.Columns.Count >= 5)
            {
                // Widths are read by column position 0 to 4 and only when at least five columns
                // exist; RestorePanelStateAsync reads them back by the same positions.
                state.ColWidthName = gridView.Columns[0].Width;
                state.ColWidthExt = gridView.Columns[1].Width;
                state.ColWidthSize = gridView.Columns[2].Width;
                state.ColWidthDate = gridView.Columns[3].Width;
                state.ColWidthAttr = gridView.Columns[4].Width;
            }

            return state;
        }

        /// <summary>
        /// Without saved tabs the panel simply opens C:\. Otherwise the tabs are rebuilt: tabs with
        /// a profile get a new provider now, and others have none until loaded. The active index
        /// and sort are restored, the active tab is loaded with errors suppressed, and then the
        /// focused file and column widths are reapplied.
        /// </summary>
        public async Task RestorePanelStateAsync(PanelState state)
        {
            if (state == null || state.Tabs == null || state.Tabs.Count == 0)
            {
                await NavigateToAsync(@"C:\");
                return;
            }

            _tabs.Clear();
            foreach (var ts in state.Tabs)
            {
                string rawPath = string.IsNullOrWhiteSpace(ts.Path) ? @"C:\" : ts.Path;
                // Paths without a profile, URL scheme or '#' are treated as local and normalised.
                bool looksLikeLocal = ts.Profile == null &&
                                      !rawPath.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) &&
                                      !rawPath.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase) &&
                                      !rawPath.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) &&
                                      !rawPath.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase) &&
                                      !rawPath.Contains("#");

                if (looksLikeLocal)
                {
                    rawPath = LocalFileSystemProvider.NormalizeLocalPath(rawPath);
                }

                string? title = ts.Title;
                if (ts.Profile == null)
                {
                    if (!rawPath.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) &&
                        !rawPath.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase) &&
                        !rawPath.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) &&
                        !rawPath.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase) &&
                        !rawPath.Contains("#"))
                    {
                        rawPath = LocalFileSystemProvider.NormalizeLocalPath(rawPath);
                    }
                    // Titles with a forward slash or at most three characters, such as a drive
                    // name, are normalised the same way as local paths.
                    if (!string.IsNullOrWhiteSpace(title) && (title.Contains("/") || title.Length <= 3))
                    {
                        title = LocalFileSystemProvider.NormalizeLocalPath(title);
                    }
                }
                else
                {
                    // Remote paths that are not URLs get the same slash rules as in
                    // NavigateToAsync: forward slashes, a leading slash and no doubled slashes.
                    if (!rawPath.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) &&
                        !rawPath.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase) &&
                        !rawPath.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) &&
                        !rawPath.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase))
                    {
                        rawPath = rawPath.Replace('\\', '/');
                        if (!rawPath.StartsWith("/")) rawPath = "/" + rawPath;
                        while (rawPath.Contains("//")) rawPath = rawPath.Replace("//", "/");
                    }
                }

                IFileSystemProvider? prov = null;
                if (ts.Profile != null)
                {
                    // Only the provider object is created here; the connection is made when the
                    // tab is loaded.
                    prov = VfsManager.CreateProvider(rawPath, ts.Profile);
                }

                _tabs.Add(new PanelTabItem
                {
                    Title = string.IsNullOrWhiteSpace(title) ? rawPath : title,
                    Path = rawPath,
                    Provider = prov,
                    Profile = ts.Profile
                });
            }

            // Every saved tab is added, so this default tab appears only if the loop added none.
            if (_tabs.Count == 0)
            {
                _tabs.Add(new PanelTabItem { Title = @"C:\", Path = @"C:\" });
            }

            // The saved index is clamped to the rebuilt tabs: 5 with three tabs becomes 2, and -1
            // becomes 0.
            _activeTabIndex = Math.Max(0, Math.Min(state.ActiveTabIndex, _tabs.Count - 1));
            _lastSortColumn = string.IsNullOrWhiteSpace(state.SortColumn) ? "Name" : state.SortColumn;
            _sortAscending = state.SortAscending;

            RenderTabs();
            var activeTab = _tabs[_activeTabIndex];
            // Errors are suppressed so a saved folder or server that is no longer reachable does
            // not raise a dialog at startup.
            await NavigateToAsync(activeTab.Path, activeTab.Provider, activeTab.Profile, true);

            // Restore selection
            if (!string.IsNullOrEmpty(state.SelectedFileName))
            {
                // Runs after the load, replacing the default first-row selection with the saved
                // file when it is still listed.
                SelectItemByName(state.SelectedFileName);
            }

            // Restore column widths
            if (FileList.View is GridView gridView && gridView.Columns.Count >= 5)
            {
                // Widths of 10 or less are ignored, so a missing or collapsed saved width does not
                // hide a column.
                if (state.ColWidthName > 10) gridView.Columns[0].Width = state.ColWidthName;
                if (state.ColWidthExt > 10) gridView.Columns[1].Width = state.ColWidthExt;
                if (state.ColWidthSize > 10) gridView.Columns[2].Width = state.ColWidthSize;
                if (state.ColWidthDate > 10) gridView.Columns[3].Width = state.ColWidthDate;
                if (state.ColWidthAttr > 10) gridView.Columns[4].Width = state.ColWidthAttr;
            }
        }

        /// <summary>
        /// Exchanges tabs, active tab, sort state, provider and loaded items between two panels
        /// without reloading either one. Each panel keeps its own filter text, and check marks move
        /// with the items because the item objects themselves move.
        /// </summary>
        public void SwapStateWith(FilePanelControl other)
        {
            if (other == null || this == other) return;

            // 1. Swap Tabs
            var tempTabs = _tabs.ToList();
            // Both tab lists are copied before either is cleared, since _tabs is readonly and its
            // contents are moved instead of the lists being swapped.
            var otherTabsList = other._tabs.ToList();

            _tabs.Clear();
            foreach (var t in otherTabsList) _tabs.Add(t);

            other._tabs.Clear();
            foreach (var t in tempTabs) other._tabs.Add(t);

            // 2. Swap Active Tab Indexes
            int tempIdx = _activeTabIndex;
            _activeTabIndex = other._activeTabIndex;
            other._activeTabIndex = tempIdx;

            // 3. Swap Sort Column & Order
            string tempSortCol = _lastSortColumn;
            bool tempSortAsc = _sortAscending;
            _lastSortColumn = other._lastSortColumn;
            _sortAscending = other._sortAscending;
            other._lastSortColumn = tempSortCol;
            other._sortAscending = tempSortAsc;

            // 4. Swap Providers
            var tempProvider = CurrentProvider;
            // The loaded lists move as objects, so the other panel shows exactly what this one
            // had, marks included.
            var tempAllItems = _allItems;

            CurrentProvider = other.CurrentProvider;
            _allItems = other._allItems;

            other.CurrentProvider = tempProvider;
            other._allItems = tempAllItems;

            // 5. Update Tabs UI & Filters
            RenderTabs();
            other.RenderTabs();

            // Update path text boxes
            string myDisp = CurrentProvider.CurrentDirectory;
            // Local directories and anything starting with a drive letter and colon are normalised
            // before being shown; remote paths are shown as the provider reports them.
            if (CurrentProvider.ProviderType == FileSystemType.Local ||
                (myDisp.Length >= 2 && char.IsLetter(myDisp[0]) && myDisp[1] == ':'))
            {
                myDisp = LocalFileSystemProvider.NormalizeLocalPath(myDisp);
            }
            TxtPath.Text = myDisp;

            string otherDisp = other.CurrentProvider.CurrentDirectory;
            if (other.CurrentProvider.ProviderType == FileSystemType.Local ||
                (otherDisp.Length >= 2 && char.IsLetter(otherDisp[0]) && otherDisp[1] == ':'))
            {
                otherDisp = LocalFileSystemProvider.NormalizeLocalPath(otherDisp);
            }
            other.TxtPath.Text = otherDisp;

            ApplyFilter();
            other.ApplyFilter();

            // 6. Sort items on new providers
            SortItems(_lastSortColumn, _sortAscending);
            // Each panel re-sorts with the sort state it just received, which also reapplies its
            // filter.
            other.SortItems(other._lastSortColumn, other._sortAscending);
            UpdateSelectionStats();
            other.UpdateSelectionStats();
        }

        private void ApplyFilter()
        {
            // Rebuilds the visible rows from _allItems in their current order. The match is a
            // case-insensitive substring test on Name, and the parent link is always kept; an
            // empty or all-whitespace filter shows everything. Example: "log" keeps
            // "Changelog.txt" and "LOGS". Hidden items keep their marks.
            DisplayedItems.Clear();
            var filter = TxtFilter.Text.Trim();
            var items = string.IsNullOrEmpty(filter) ? _allItems : _allItems.Where(i => i.IsParentLink || i.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var item in items) DisplayedItems.Add(item);
        }

        private void UpdateSelectionStats()
        {
            // Marks are counted over _allItems, including items hidden by the filter; folder sizes
            // are not included in the total.
            var selected = _allItems.Where(i => i.IsSelected && !i.IsParentLink).ToList();
            if (selected.Count > 0)
            {
                int files = selected.Count(i => !i.IsDirectory);
                int dirs = selected.Count(i => i.IsDirectory);
                long size = selected.Where(i => !i.IsDirectory).Sum(i => i.Size);
                // Example: two marked files of 1 KB each plus one marked folder show counts of 2
                // files and 1 folder with 2 KB.
                string itemCountText = dirs > 0 ? $"{files} soub., {dirs} slož." : $"{files} souborů";
                TxtSelectionStats.Text = $"⭐ Vybráno: {itemCountText} ({FileSystemItem.FormatBytes(size)})";
                TxtStatus.Text = $"Vybráno {selected.Count} z {_allItems.Count(i => !i.IsParentLink)} položek ({FileSystemItem.FormatBytes(size)})";
            }
            else
            {
                // Without marks, a multi-row highlight shows its count and file size total but
                // leaves the status text as it is.
                var focused = FileList.SelectedItems.Cast<FileSystemItem>().Where(i => !i.IsParentLink).ToList();
                if (focused.Count > 1)
                {
                    long size = focused.Where(i => !i.IsDirectory).Sum(i => i.Size);
                    TxtSelectionStats.Text = $"{focused.Count} vybráno ({FileSystemItem.FormatBytes(size)})";
                }
                else
                {
                    // With nothing marked and at most one row highlighted, the counters show zero
                    // selected and the status shows the whole directory's totals.
                    long totalSize = _allItems.Where(i => !i.IsDirectory).Sum(i => i.Size);
                    int files = _allItems.Count(i => !i.IsDirectory);
                    int dirs = _allItems.Count(i => i.IsDirectory && !i.IsParentLink);
                    TxtSelectionStats.Text = "0 vybráno (" + FileSystemItem.FormatBytes(0) + ")";
                    TxtStatus.Text = $"{files} souborů, {dirs} složek ({FileSystemItem.FormatBytes(totalSize)})";
                }
            }

            // ItemSelected fires on every stats update while a row is focused, including after
            // mark toggles.
            if (SelectedItem != null) ItemSelected?.Invoke(SelectedItem);
        }

        public void SelectAll()
        {
            // Only visible rows are marked, so items hidden by the filter stay as they were.
            foreach (var item in DisplayedItems)
            {
                if (!item.IsParentLink) item.IsSelected = true;
            }
            UpdateSelectionStats();
        }

        public void DeselectAll()
        {
            // Unlike SelectAll and InvertSelection, this clears marks on every loaded item, hidden
            // or not, and also removes the ListView highlight.
            foreach (var item in _allItems)
            {
                item.IsSelected = false;
            }
            FileList.UnselectAll();
            UpdateSelectionStats();
        }

        public void InvertSelection()
        {
            // Only visible rows are inverted; the parent link is never marked.
            foreach (var item in DisplayedItems)
            {
                if (!item.IsParentLink) item.IsSelected = !item.IsSelected;
            }
            UpdateSelectionStats();
        }

        public void SelectItemByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Searches only the visible rows, case-insensitively.
            var match = DisplayedItems.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                FileList.SelectedItem = match;
                FileList.ScrollIntoView(match);
                // UpdateLayout after ScrollIntoView makes the row's container exist under
                // virtualization, so ContainerFromItem can return it and the row itself gets
                // focus; otherwise the list gets focus.
                FileList.UpdateLayout();
                if (FileList.ItemContainerGenerator.ContainerFromItem(match) is ListViewItem lvi)
                {
                    lvi.Focus();
                }
                else
                {
                    FileList.Focus();
                }
            }
        }

        public void FocusPanel()
        {
            // Focuses the first row when nothing is focused, then gives keyboard focus to that
            // row's container, falling back to the list itself when no container can be produced.
            if (FileList.SelectedItem == null && DisplayedItems.Count > 0)
            {
                FileList.SelectedIndex = 0;
            }

            if (FileList.SelectedItem != null)
            {
                FileList.ScrollIntoView(FileList.SelectedItem);
                FileList.UpdateLayout();
                if (FileList.ItemContainerGenerator.ContainerFromItem(FileList.SelectedItem) is ListViewItem lvi)
                {
                    lvi.Focus();
                    Keyboard.Focus(lvi);
                    return;
                }
            }

            FileList.Focus();
            Keyboard.Focus(FileList);
        }
        public void ToggleMarkCurrentItemAndAdvance()
        {
            // Falls back to the first non-parent row when nothing is focused; if the focused row
            // is the parent link, nothing is toggled and the cursor does not move.
            var current = SelectedItem ?? DisplayedItems.FirstOrDefault(i => !i.IsParentLink);
            if (current != null && !current.IsParentLink)
            {
                current.IsSelected = !current.IsSelected;
                int index = DisplayedItems.IndexOf(current);
                // The cursor moves to the next row; on the last row it stays there. Example: with
                // five rows and the cursor on index 4, the mark toggles and index 4 stays focused.
                if (index + 1 < DisplayedItems.Count)
                {
                    FileList.SelectedIndex = index + 1;
                    FileList.ScrollIntoView(DisplayedItems[index + 1]);
                }
                else
                {
                    FileList.SelectedItem = current;
                }
                UpdateSelectionStats();
            }
        }
        public void SelectByWildcard(string pattern, bool select)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return;
            // Several patterns may be separated by ';', '|' or ','; empty pieces are dropped.
            var patterns = pattern.Split(new[] { ';', '|', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            // When splitting leaves nothing, for example ";;", the trimmed input itself is used as
            // a single pattern.
            if (patterns.Count == 0) patterns.Add(pattern.Trim());
            // Each pattern becomes an anchored, case-insensitive regex with everything escaped
            // except '*' (any run) and '?' (one character). Example: "*.txt;a?c" gives "^.*\.txt$"
            // and "^a.c$", so "abc" matches but "abcd" does not.
            var regexes = patterns.Select(p => new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
            foreach (var item in _allItems)
            {
                // Applies to all loaded items, including those hidden by the filter; select false
                // removes marks instead.
                if (!item.IsParentLink && regexes.Any(rx => rx.IsMatch(item.Name))) item.IsSelected = select;
            }
            UpdateSelectionStats();
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewColumnHeader header && header.Column != null)
            {
                // Determine sort key by comparing with actual GridView columns
                var gridView = FileList.View as GridView;
                // The column's position picks the sort key, so reordered or renamed headers still
                // sort by their column index.
                int colIdx = gridView != null ? gridView.Columns.IndexOf(header.Column) : -1;

                var sortKey = colIdx switch
                {
                    0 => "Name",
                    1 => "Extension",
                    2 => "Size",
                    3 => "Date",
                    4 => "Attr",
                    _ => "Name"
                };

                // Fallback: match by header text language if column index mismatch or custom column
                if (colIdx < 0)
                {
                    // Used only when the clicked column is not found in the GridView: the header
                    // text is matched against several label spellings, and anything unmatched
                    // keeps the Name key.
                    string headerText = header.Column.Header?.ToString() ?? "";
                    if (headerText.Contains("Příp") || headerText.Contains("Ext") || headerText.Contains("Typ") || headerText.Contains("Erw") || headerText.Contains("Rozsz")) sortKey = "Extension";
                    else if (headerText.Contains("Velikost") || headerText.Contains("Size") || headerText.Contains("Größe") || headerText.Contains("Rozmiar")) sortKey = "Size";
                    else if (headerText.Contains("Změněno") || headerText.Contains("Datum") || headerText.Contains("Date") || headerText.Contains("Zeit")) sortKey = "Date";
                    else if (headerText.Contains("Atribut") || headerText.Contains("Attr") || headerText.Contains("Práva")) sortKey = "Attr";
                }

                // Clicking the current sort column reverses the direction; a new column always
                // starts ascending.
                if (_lastSortColumn == sortKey)
                {
                    _sortAscending = !_sortAscending;
                }
                else
                {
                    _lastSortColumn = sortKey;
                    _sortAscending = true;
                }

                SortItems(sortKey, _sortAscending);
            }
        }

        private void SortItems(string columnKey, bool ascending)
        {
            // The parent link is taken out and put back first, so it stays the top row in every
            // sort order.
            var parent = _allItems.FirstOrDefault(i => i.IsParentLink);
            var others = _allItems.Where(i => !i.IsParentLink).ToList();

            IOrderedEnumerable<FileSystemItem> sorted;
            switch (columnKey)
            {
                // In every key, folders come before files in both directions because directories
                // are always ordered first. Extensions compare case-insensitively, using the
                // item's Extension or, when empty, the name's extension without its dot; folders
                // get an empty key, so they end up ordered by name.
                case "Extension":
                    sorted = ascending
                        ? others.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.IsDirectory ? "" : (string.IsNullOrEmpty(i.Extension) ? Path.GetExtension(i.Name).TrimStart('.') : i.Extension), StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                        : others.OrderByDescending(i => i.IsDirectory).ThenByDescending(i => i.IsDirectory ? "" : (string.IsNullOrEmpty(i.Extension) ? Path.GetExtension(i.Name).TrimStart('.') : i.Extension), StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);
                    break;
                case "Size":
                    // Size ties fall back to name order; folders are ordered by their own Size
                    // values within the folder group.
                    sorted = ascending
                        ? others.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Size).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                        : others.OrderByDescending(i => i.IsDirectory).ThenByDescending(i => i.Size).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);
                    break;
                case "Date":
                    // Date and attribute sorts have no name tiebreak, so equal values keep their
                    // previous relative order, since OrderBy is a stable sort.
                    sorted = ascending
                        ? others.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.LastModifiedTime)
                        : others.OrderByDescending(i => i.IsDirectory).ThenByDescending(i => i.LastModifiedTime);
                    break;
                case "Attr":
                    sorted = ascending
                        ? others.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Permissions)
                        : others.OrderByDescending(i => i.IsDirectory).ThenByDescending(i => i.Permissions);
                    break;
                default: // Name
                    sorted = ascending
                        ? others.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                        : others.OrderByDescending(i => i.IsDirectory).ThenByDescending(i => i.Name, StringComparer.OrdinalIgnoreCase);
                    break;
            }

            // A new list replaces _allItems; ApplyFilter then copies it into the visible rows.
            _allItems = new List<FileSystemItem>();
            if (parent != null) _allItems.Add(parent);
            _allItems.AddRange(sorted);

            ApplyFilter();
        }

        private void FileList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The press is hit-tested to find the row under the pointer.
            var pos = e.GetPosition(FileList);
            var hit = VisualTreeHelper.HitTest(FileList, pos);
            if (hit != null)
            {
                var listViewItem = FindVisualParent<ListViewItem>(hit.VisualHit);
                if (listViewItem != null)
                {
                    if (listViewItem.DataContext is FileSystemItem item)
                    {
                        // Toggle checkbox selection and cursor row highlight on click
                        if (!item.IsParentLink)
                        {
                            // Right press toggles the row's mark and starts painting with the new
                            // state, so dragging over further rows marks or unmarks them the same
                            // way.
                            item.IsSelected = !item.IsSelected;
                            _rmbTargetSelectionState = item.IsSelected;
                            _lastRmbHoverItem = item;
                            _isRmbDragging = true;
                            FileList.SelectedItem = item;
                            UpdateSelectionStats();
                        }
                        // Handled for every item row, including the parent link, so the ListView
                        // does not also process the right press.
                        e.Handled = true;
                    }
                }
            }
        }

        private void FileList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends painting; MouseMove resets the same state if this release is missed.
            _isRmbDragging = false;
            _lastRmbHoverItem = null;
        }

        /// <summary>
        /// Walks up the visual tree starting with the element itself and returns the first match,
        /// or null at the root.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T parent) return parent;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        private void FileList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl + Scroll = Change FileList font size
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+wheel adjusts the list font size in steps of 1 between 10 and 18, starting
                // from 12 when the resource is missing. Example: at 18 a further scroll up stays
                // at 18. The value is written into application resources, so every element using
                // that resource dynamically, including the other panel, changes with it.
                e.Handled = true;
                double currentSize = (double)(TryFindResource("FileListFontSize") ?? 12.0);
                if (e.Delta > 0)
                {
                    currentSize = Math.Min(18.0, currentSize + 1.0);
                }
                else
                {
                    currentSize = Math.Max(10.0, currentSize - 1.0);
                }
                if (Application.Current != null)
                {
                    Application.Current.Resources["FileListFontSize"] = currentSize;
                }
            }
        }

        private async void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A pending rename timer and any open rename box are closed first so the double click
            // opens the item and cannot also start a rename.
            CancelRenameTimer();
            CancelRename();

            var item = SelectedItem;
            if (item != null) await ActivateItemAsync(item);
        }

        /// <summary>
        /// Raised by the Delete key; the host decides what is deleted, normally from SelectedItems.
        /// </summary>
        public event Action? DeleteRequested;
        public event Action? SwapPanelsRequested;
        /// <summary>
        /// Raised by an unmodified Tab; the host moves focus to the other panel.
        /// </summary>
        public event Action? TabSwitchRequested;
        public event Action? QuickInfoRequested;

        /// <summary>
        /// The Preview handler catches Tab, Space and the numeric-keypad group keys before the
        /// ListView uses them for focus, selection or text search. KeyDown repeats the same keys
        /// as a fallback.
        /// </summary>
        private void FileList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System, so the real key is read from SystemKey, which
            // lets Alt+F7 be recognised.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Counts Ctrl when it is among the held modifiers, or when the device reports Ctrl
            // alone.
            bool isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || e.KeyboardDevice.Modifiers == ModifierKeys.Control;
            bool isAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || e.KeyboardDevice.Modifiers == ModifierKeys.Alt;

            if (key == Key.F7 && isAlt)
            {
                e.Handled = true;
                FindFilesRequested?.Invoke();
                return;
            }

            // Tab is only intercepted with no modifiers, so Shift+Tab and Ctrl+Tab keep their
            // default behaviour.
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                TabSwitchRequested?.Invoke();
                return;
            }

            // The group keys work only without Ctrl or Alt; plus and minus on both the numeric
            // keypad and the main keyboard are accepted.
            if (!isAlt && !isCtrl)
            {
                if (key == Key.Add || key == Key.OemPlus)
                {
                    e.Handled = true;
                    SelectGroupRequested?.Invoke();
                    return;
                }
                else if (key == Key.Subtract || key == Key.OemMinus)
                {
                    e.Handled = true;
                    DeselectGroupRequested?.Invoke();
                    return;
                }
                else if (key == Key.Multiply)
                {
                    e.Handled = true;
                    // Inversion happens here and the event is raised as well, so the host is told
                    // the marks changed.
                    InvertSelection();
                    InvertSelectionRequested?.Invoke();
                    return;
                }
                else if (key == Key.Space)
                {
                    e.Handled = true;
                    // Marked handled here, so the ListView does not use Space for its own
                    // selection.
                    ToggleMarkCurrentItemAndAdvance();
                    return;
                }
            }
        }

        private async void FileList_KeyDown(object sender, KeyEventArgs e)
        {
            // Same key reading as the preview handler; keys the preview handler already marked
            // handled do not reach this one.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || e.KeyboardDevice.Modifiers == ModifierKeys.Control;
            bool isAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || e.KeyboardDevice.Modifiers == ModifierKeys.Alt;

            if (key == Key.F7 && isAlt)
            {
                e.Handled = true;
                FindFilesRequested?.Invoke();
                return;
            }

            if (!isAlt && !isCtrl)
            {
                if (key == Key.Add || key == Key.OemPlus)
                {
                    e.Handled = true;
                    SelectGroupRequested?.Invoke();
                    return;
                }
                else if (key == Key.Subtract || key == Key.OemMinus)
                {
                    e.Handled = true;
                    DeselectGroupRequested?.Invoke();
                    return;
                }
                else if (key == Key.Multiply)
                {
                    e.Handled = true;
                    InvertSelection();
                    InvertSelectionRequested?.Invoke();
                    return;
                }
            }

            // The remaining checks use e.Key rather than key, so Alt combinations reported as
            // Key.System do not trigger them.
            if (e.Key == Key.Enter)
            {
                var item = SelectedItem;
                if (item != null)
                {
                    e.Handled = true;
                    // Enter opens the focused row; with no focused row the key is left unhandled.
                    await ActivateItemAsync(item);
                }
            }
            else if (e.Key == Key.Back)
            {
                e.Handled = true;
                // Backspace goes up one level through GoUpAsync.
                await GoUpAsync();
            }
            else if (e.Key == Key.Space)
            {
                e.Handled = true;
                ToggleMarkCurrentItemAndAdvance();
            }
            else if (e.Key == Key.Delete)
            {
                e.Handled = true;
                DeleteRequested?.Invoke();
            }
            else if (e.Key == Key.A && isCtrl)
            {
                e.Handled = true;
                SelectAll();
            }
            else if (e.Key == Key.D && isCtrl)
            {
                e.Handled = true;
                DeselectAll();
            }
            else if (e.Key == Key.R && isCtrl)
            {
                e.Handled = true;
                // The refresh is not awaited; errors appear as a dialog because suppressErrors is
                // false.
                _ = RefreshAsync(false);
            }
            else if (e.Key == Key.U && isCtrl)
            {
                e.Handled = true;
                SwapPanelsRequested?.Invoke();
            }
            else if ((e.Key == Key.O || e.Key == Key.Q) && isCtrl)
            {
                e.Handled = true;
                // Ctrl+O and Ctrl+Q both ask the host to toggle quick info.
                QuickInfoRequested?.Invoke();
            }
            else if (e.Key == Key.F && isCtrl)
            {
                e.Handled = true;
                RequestFtp?.Invoke();
            }
            else if (e.Key == Key.Insert)
            {
                e.Handled = true;
                ToggleMarkCurrentItemAndAdvance();
            }
        }

        public async Task ActivateItemAsync(FileSystemItem item)
        {
            // The parent link, folders, archives and ".iso" files are all opened by navigating to
            // their path; VfsManager picks the provider for it. Any other entry raises ItemOpened,
            // and local files that still exist are also opened with their shell-associated
            // program, with failures to start ignored.
            if (item.IsParentLink)
            {
                await NavigateToAsync(item.FullPath);
            }
            else if (item.IsDirectory)
            {
                await NavigateToAsync(item.FullPath);
            }
            else if (item.IsArchive || item.FullPath.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
            {
                await NavigateToAsync(item.FullPath);
            }
            else
            {
                ItemOpened?.Invoke(item);
                if (CurrentProvider.ProviderType == FileSystemType.Local && File.Exists(item.FullPath))
                {
                    try { Process.Start(new ProcessStartInfo { FileName = item.FullPath, UseShellExecute = true }); }
                    catch { }
                }
            }
        }

        public async Task GoUpAsync()
        {
            // Prefers the listed parent link. At an archive or ISO root, where no parent link is
            // listed, it leaves to the folder holding the file, for example "C:\x\a.zip" to
            // "C:\x"; otherwise nothing happens.
            FileSystemItem? parent = _allItems.FirstOrDefault(i => i.IsParentLink);
            if (parent != null)
            {
                await NavigateToAsync(parent.FullPath);
            }
            else if (CurrentProvider is ArchiveFileSystemProvider ap)
            {
                // At root of archive, go to parent directory of archive file itself
                string parentDir = LocalFileSystemProvider.NormalizeLocalPath(Path.GetDirectoryName(ap.ArchiveFilePath) ?? "C:\\");
                // GetDirectoryName returns null for a root path, in which case C:\ is used.
                await NavigateToAsync(parentDir);
            }
            else if (CurrentProvider is IsoFileSystemProvider ip)
            {
                string parentDir = LocalFileSystemProvider.NormalizeLocalPath(Path.GetDirectoryName(ip.IsoFilePath) ?? "C:\\");
                await NavigateToAsync(parentDir);
            }
        }

        private async void BtnUp_Click(object sender, RoutedEventArgs e) => await GoUpAsync();
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void TxtPath_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The trimmed path box text is navigated to; an empty box falls back to the
                // default path rules in NavigateToAsync.
                await NavigateToAsync(TxtPath.Text.Trim());
            }
        }

        /// <summary>
        /// Each keystroke re-filters the items already loaded; nothing is fetched.
        /// </summary>
        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void BtnFtp_Click(object sender, RoutedEventArgs e)
        {
            // Activation is raised first so the host opens the connection in this panel.
            PanelActivated?.Invoke(); // Update focus/highlight active panel automatically before dialogue!
            RequestFtp?.Invoke();
        }

        private void BtnSftp_Click(object sender, RoutedEventArgs e)
        {
            PanelActivated?.Invoke(); // Update focus/highlight active panel automatically before dialogue!
            RequestSftp?.Invoke();
        }

        private async void BtnOpenArchive_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Otevřít archiv nebo ISO",
                Filter = @"Všechny archivy a obrazy|*.zip;*.rar;*.7z;*.tar;*.gz;*.tgz;*.bz2;*.xz;*.arj;*.cab;*.iso|ZIP archivy (*.zip)|*.zip|RAR archivy (*.rar)|*.rar|7-Zip (*.7z)|*.7z|ISO obrazy (*.iso)|*.iso|Všechny soubory (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                // The chosen file path is navigated to like any other path, which lets VfsManager
                // choose an archive or ISO provider for it.
                await NavigateToAsync(dlg.FileName);
            }
        }

        // --- QUICK INFO MODE LOGIC ---
        public bool IsQuickInfoMode { get; private set; } = false;
        /// <summary>
        /// Cancels the running folder scan or checksum when quick info is turned off or another
        /// item is shown.
        /// </summary>
        private System.Threading.CancellationTokenSource? _quickInfoScanCts = null;

        /// <summary>
        /// A null argument toggles the mode; a value forces it. The list and info pane swap
        /// visibility, nothing is loaded here, and the host must call ShowQuickInfoForItemAsync for
        /// content. Turning the mode off cancels any scan in progress.
        /// </summary>
        public void ToggleQuickInfoMode(bool? forceState = null)
        {
            IsQuickInfoMode = forceState ?? !IsQuickInfoMode;
            FileList.Visibility = IsQuickInfoMode ? Visibility.Collapsed : Visibility.Visible;
            QuickInfoContainer.Visibility = IsQuickInfoMode ? Visibility.Visible : Visibility.Collapsed;
            if (!IsQuickInfoMode && _quickInfoScanCts != null)
            {
                _quickInfoScanCts.Cancel();
            }
        }

        private void BtnCloseQuickInfo_Click(object sender, RoutedEventArgs e)
        {
            ToggleQuickInfoMode(false);
        }

        /// <summary>
        /// Does nothing unless quick info is on and an item is given. The previous scan is
        /// cancelled first, then common fields are filled and the parent-link, folder or file
        /// branch runs; the optional provider lets the host show an item from another panel's
        /// provider.
        /// </summary>
        public async Task ShowQuickInfoForItemAsync(FileSystemItem? item, IFileSystemProvider? provider = null)
        {
            if (!IsQuickInfoMode || item == null) return;

            _quickInfoScanCts?.Cancel();
            _quickInfoScanCts = new System.Threading.CancellationTokenSource();
            var ct = _quickInfoScanCts.Token;

            var prov = provider ?? CurrentProvider;

            TxtQiName.Text = item.Name;
            TxtQiPath.Text = item.FullPath;
            TxtQiSize.Text = $"{FileSystemItem.FormatBytes(item.Size)} ({item.Size:N0} B)";
            // Missing timestamps show "--".
            TxtQiModified.Text = item.LastModifiedTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "--";
            TxtQiCreated.Text = item.CreationTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "--";
            TxtQiAttr.Text = item.Permissions;

            if (item.IsParentLink)
            {
                TxtQiIcon.Text = "📁";
                TxtQiTypeBadge.Text = "NADŘAZENÁ SLOŽKA";
                QiDirectoryStatsPanel.Visibility = Visibility.Collapsed;
                QiFilePreviewPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // For folders the stats panel shows placeholders at once; the real numbers are written
            // only if this scan is not cancelled.
            if (item.IsDirectory)
            {
                TxtQiIcon.Text = "📁";
                TxtQiTypeBadge.Text = "SLOŽKA (ADRESÁŘ)";
                QiDirectoryStatsPanel.Visibility = Visibility.Visible;
                QiFilePreviewPanel.Visibility = Visibility.Collapsed;

                ProgressBarFolderScan.Visibility = Visibility.Visible;
                TxtFolderTotalSize.Text = "Počítám celkovou velikost...";
                TxtFolderFilesCount.Text = "Procházím...";
                TxtFolderDirsCount.Text = "Procházím...";
                TxtFolderLargestFile.Text = "--";
                TxtFolderScanStatus.Text = "Stav: Rekurzivní procházení stromu složek...";

                try
                {
                    // The scan runs on a worker thread; if the token is already cancelled before
                    // it starts, Task.Run throws OperationCanceledException, which is caught
                    // below.
                    await Task.Run(async () =>
                    {
                        long totalBytes = 0;
                        long totalFiles = 0;
                        long totalDirs = 0;
                        string largestFileName = "--";
                        long largestFileSize = 0;

                        // Local folders are walked to full depth with an explicit stack instead of
                        // recursion, counting every subfolder and file. Example: a folder holding
                        // file x of 5 bytes and subfolder A with files of 1 and 3 bytes gives 1
                        // folder, 3 files, 9 bytes, largest x.
                        if (prov.ProviderType == FileSystemType.Local && System.IO.Directory.Exists(item.FullPath))
                        {
                            var stack = new Stack<string>();
                            stack.Push(item.FullPath);

                            while (stack.Count > 0)
                            {
                                // A cancelled scan returns without touching the UI, because a
                                // newer call owns the panel.
                                if (ct.IsCancellationRequested) return;
                                var currentDir = stack.Pop();
                                try
                                {
                                    // An unreadable folder throws inside this try and is skipped,
                                    // along with everything below it, while the walk continues.
                                    var dirInfo = new System.IO.DirectoryInfo(currentDir);
                                    foreach (var sub in dirInfo.EnumerateDirectories())
                                    {
                                        if (ct.IsCancellationRequested) return;
                                        totalDirs++;
                                        stack.Push(sub.FullName);
                                    }
                                    foreach (var f in dirInfo.EnumerateFiles())
                                    {
                                        if (ct.IsCancellationRequested) return;
                                        totalFiles++;
                                        totalBytes += f.Length;
                                        if (f.Length > largestFileSize)
                                        {
                                            largestFileSize = f.Length;
                                            largestFileName = f.Name + " (" + FileSystemItem.FormatBytes(f.Length) + ")";
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            // Non-local folders are not walked: only their direct children from
                            // the provider are counted.
                            var items = await prov.GetItemsAsync(item.FullPath, ct);
                            if (items != null)
                            {
                                foreach (var subItem in items)
                                {
                                    if (!subItem.IsParentLink)
                                    {
                                        if (subItem.IsDirectory) totalDirs++;
                                        else
                                        {
                                            totalFiles++;
                                            totalBytes += subItem.Size;
                                            if (subItem.Size > largestFileSize)
                                            {
                                                largestFileSize = subItem.Size;
                                                largestFileName = subItem.Name + " (" + FileSystemItem.FormatBytes(subItem.Size) + ")";
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Results are posted to the UI thread, and only when the scan was not
                        // cancelled.
                        if (!ct.IsCancellationRequested)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                ProgressBarFolderScan.Visibility = Visibility.Collapsed;
                                TxtFolderTotalSize.Text = $"{FileSystemItem.FormatBytes(totalBytes)} ({totalBytes:N0} B)";
                                TxtFolderFilesCount.Text = $"{totalFiles:N0} souborů";
                                TxtFolderDirsCount.Text = $"{totalDirs:N0} podsložek";
                                TxtFolderLargestFile.Text = largestFileName;
                                TxtFolderScanStatus.Text = "Stav: Kompletně změřeno a spočteno (100 %)";
                            });
                        }
                    }, ct);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Errors from the provider or the posting end the scan with the message in the
                    // status line.
                    ProgressBarFolderScan.Visibility = Visibility.Collapsed;
                    TxtFolderScanStatus.Text = "Chyba při měření: " + ex.Message;
                }
            }
            else
            {
                // Files get a preview: an image thumbnail for local image files, otherwise a text
                // snippet, and in both cases a SHA-256 computed in the background.
                TxtQiIcon.Text = item.IsArchive ? "📦" : "📄";
                TxtQiTypeBadge.Text = item.IsArchive ? "ARCHIV" : "SOUBOR";
                QiDirectoryStatsPanel.Visibility = Visibility.Collapsed;
                QiFilePreviewPanel.Visibility = Visibility.Visible;

                ImgQiPreview.Visibility = Visibility.Collapsed;
                TxtQiSnippet.Visibility = Visibility.Collapsed;
                TxtQiChecksum.Text = "SHA-256: Počítám...";

                // The extension is compared lower-case with a leading dot.
                string ext = item.Extension.ToLowerInvariant();
                bool isImage = ext is ".png" or ".jpg" or ".bmp" or ".gif" or ".ico" or ".jpeg" or ".webp";
                if (isImage && prov.ProviderType == FileSystemType.Local && System.IO.File.Exists(item.FullPath))
                {
                    try
                    {
                        var bi = new System.Windows.Media.Imaging.BitmapImage();
                        bi.BeginInit();
                        // OnLoad reads the whole image during EndInit so the file is not held open
                        // afterwards, and DecodePixelWidth decodes it scaled to 300 pixels wide;
                        // Freeze makes the bitmap read-only.
                        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bi.UriSource = new Uri(item.FullPath);
                        bi.DecodePixelWidth = 300;
                        bi.EndInit();
                        bi.Freeze();
                        ImgQiPreview.Source = bi;
                        ImgQiPreview.Visibility = Visibility.Visible;
                        TxtQiPreviewTitle.Text = $"🖼 Náhled obrázku ({bi.PixelWidth}x{bi.PixelHeight}):";
                    }
                    catch { ImgQiPreview.Visibility = Visibility.Collapsed; }
                }
                else
                {
                    // Attempt text snippet loader
                    try
                    {
                        // Text snippets are only for local files under 50 MB and are read
                        // synchronously on the calling thread; at most the first 25 lines are
                        // shown, and any read error leaves the snippet hidden.
                        if (prov.ProviderType == FileSystemType.Local && System.IO.File.Exists(item.FullPath) && item.Size < 50 * 1024 * 1024)
                        {
                            using (var fs = System.IO.File.OpenRead(item.FullPath))
                            using (var reader = new System.IO.StreamReader(fs))
                            {
                                var lines = new List<string>();
                                for (int i = 0; i < 25 && !reader.EndOfStream; i++)
                                {
                                    lines.Add(reader.ReadLine() ?? "");
                                }
                                TxtQiSnippet.Text = string.Join(Environment.NewLine, lines);
                                TxtQiSnippet.Visibility = Visibility.Visible;
                                TxtQiPreviewTitle.Text = $"📝 Ukázka textu (prvních {lines.Count} řádků):";
                            }
                        }
                    }
                    catch { }
                }

                // Compute checksum
                _ = Task.Run(() =>
                {
                    // The checksum is computed on a worker thread only for local files under 100
                    // MB; other files get a skipped message instead.
                    try
                    {
                        if (prov.ProviderType == FileSystemType.Local && System.IO.File.Exists(item.FullPath) && item.Size < 100 * 1024 * 1024)
                        {
                            using var sha256 = System.Security.Cryptography.SHA256.Create();
                            using (var fs = System.IO.File.OpenRead(item.FullPath))
                            {
                                var hash = sha256.ComputeHash(fs);
                                // The hash is shown as lower-case hexadecimal without separators.
                                string hashStr = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                                // The result is posted only if this item is still the one shown; a
                                // newer call has cancelled the token otherwise.
                                if (!ct.IsCancellationRequested)
                                {
                                    Dispatcher.InvokeAsync(() => TxtQiChecksum.Text = "SHA-256: " + hashStr);
                                }
                            }
                        }
                        else
                        {
                            Dispatcher.InvokeAsync(() => TxtQiChecksum.Text = "SHA-256: (Přeskočeno pro velké/vzdálené soubory)");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are shown only while this item is still current.
                        if (!ct.IsCancellationRequested) Dispatcher.InvokeAsync(() => TxtQiChecksum.Text = "SHA-256: Chyba – " + ex.Message);
                    }
                }, ct);
            }
        }
        private void CancelRenameTimer()
        {
            // Stops and discards the timer and its candidate, so a tick already queued finds no
            // timer and no candidate.
            _renameClickTimer?.Stop();
            _renameClickTimer = null;
            _renameCandidate = null;
        }

        public void StartInlineRename(FileSystemItem item)
        {
            // The parent link cannot be renamed, nor can entries inside an archive or ISO.
            if (item == null || item.IsParentLink) return;

            if (CurrentProvider.ProviderType == FileSystemType.Archive ||
                CurrentProvider.ProviderType == FileSystemType.Iso)
            {
                return; // Can't rename virtual/archive paths
            }

            // A virtualised row may have no container; the list scrolls to it and forces layout,
            // and if a container still cannot be produced the rename is not started.
            var listViewItem = FileList.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
            if (listViewItem == null)
            {
                FileList.ScrollIntoView(item);
                FileList.UpdateLayout();
                listViewItem = FileList.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (listViewItem == null) return;
            }

            // Set before positioning, so the click handlers see a rename in progress even if
            // positioning then fails and cancels it.
            _renamingItem = item;

            // Position text box precisely over the first column
            // Compute absolute coordinates of listViewItem relative to RenameOverlayCanvas
            Point relativePos;
            try
            {
                // TransformToAncestor throws when the overlay canvas is not an ancestor of the
                // row, in which case the rename is abandoned.
                relativePos = listViewItem.TransformToAncestor(RenameOverlayCanvas).Transform(new Point(0, 0));
            }
            catch
            {
                CancelRename();
                return;
            }

            // The box starts 28 pixels into the row and is at least 180 wide and 20 high. Example:
            // a 400-pixel row gives 400 - 28 - 8 = 364; a 150-pixel row gives 180.
            double left = relativePos.X + 28;
            double top = relativePos.Y;
            double boxWidth = Math.Max(180, listViewItem.ActualWidth - 28 - 8);
            double height = Math.Max(20, listViewItem.ActualHeight);

            Canvas.SetLeft(RenameOverlayBorder, left);
            Canvas.SetTop(RenameOverlayBorder, top);
            RenameOverlayBorder.Width = boxWidth;
            RenameOverlayBorder.Height = height;
            RenameOverlayBorder.Visibility = Visibility.Visible;
            // The canvas takes clicks only while the box is shown; CancelRename turns this off
            // again.
            RenameOverlayCanvas.IsHitTestVisible = true;

            TxtInlineRename.Text = item.Name;
            TxtInlineRename.Focus();

            // Select all text before extension (or whole name if folder)
            if (!item.IsDirectory)
            {
                // Files get their name without the extension selected. Example: "report.final.pdf"
                // has extension ".pdf", so the first 12 characters "report.final" are selected; a
                // name with no extension is selected whole, and ".gitignore" counts entirely as
                // extension, so nothing is selected.
                string ext = System.IO.Path.GetExtension(item.Name);
                int selectLen = string.IsNullOrEmpty(ext) ? item.Name.Length : item.Name.Length - ext.Length;
                TxtInlineRename.Select(0, selectLen);
            }
            else
            {
                TxtInlineRename.SelectAll();
            }
        }

        private void TxtInlineRename_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter commits; the commit runs without being awaited.
                _ = CommitRenameAsync();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelRename();
            }
        }

        private void TxtInlineRename_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus commits an open rename. CancelRename clears _renamingItem before moving
            // focus back to the list, so the focus change it causes does not commit a second time.
            if (_renamingItem != null)
            {
                _ = CommitRenameAsync();
            }
        }

        private async Task CommitRenameAsync()
        {
            // The item and text are read first, then the box is closed before any await, so later
            // focus changes find no rename to commit.
            var item = _renamingItem;
            if (item == null) return;

            string newName = TxtInlineRename.Text.Trim();
            CancelRename();

            // An empty name or an exactly unchanged name does nothing; a change of letter case
            // alone, such as "a.txt" to "A.txt", is still sent to the provider.
            if (string.IsNullOrEmpty(newName) || string.Equals(newName, item.Name, StringComparison.Ordinal))
            {
                return;
            }

            var invalidChars = System.IO.Path.GetInvalidFileNameChars();
            // Names containing characters that are invalid in file names are refused with a
            // warning, and nothing is renamed.
            if (newName.IndexOfAny(invalidChars) >= 0)
            {
                Dialogs.CyberMessageBox.Show(Window.GetWindow(this), $"Název '{newName}' obsahuje nepovolené znaky.", "Přejmenování", Dialogs.CyberDialogType.Warning);
                return;
            }

            try
            {
                // The new path keeps the item's folder; if the item's path has no folder part, the
                // current directory is used.
                string dir = System.IO.Path.GetDirectoryName(item.FullPath) ?? CurrentProvider.CurrentDirectory;
                string newFullPath = System.IO.Path.Combine(dir, newName);
                // After the provider renames, the listing is reloaded and the renamed entry is
                // focused by its new name.
                await CurrentProvider.RenameAsync(item.FullPath, newFullPath);
                await RefreshAsync();

                // Re-select renamed item
                SelectItemByName(newName);
            }
            catch (Exception ex)
            {
                // Any failure from the provider or the reload is shown in an error dialog; the
                // listing may then still show the old name.
                Dialogs.CyberMessageBox.Show(Window.GetWindow(this), "Přejmenování selhalo:\n" + ex.Message, "Chyba", Dialogs.CyberDialogType.Error);
            }
        }

        private void CancelRename()
        {
            // Cleared first so LostFocus, caused by the focus change below, does not commit.
            _renamingItem = null;
            if (RenameOverlayBorder != null)
            {
                RenameOverlayBorder.Visibility = Visibility.Collapsed;
                // The overlay stops taking clicks so they reach the list again; the list then gets
                // focus back for keyboard use.
                RenameOverlayCanvas.IsHitTestVisible = false;
            }
            FileList.Focus();
        }
    }
}
