/*
 * Shows the application settings in a form, previews appearance and language changes live, and
 * either saves them or rolls them back. The constructor snapshots the current settings, fills the
 * controls from them and only then attaches the preview handlers. While the dialog is open,
 * changes reach ThemeManager and LocalizationManager but not the stored settings. BtnSave_Click
 * copies the controls into `_settingsManager.Current`, saves, and sets DialogResult so the Closing
 * handler skips its revert. Any other way of closing restores the language and theme from the
 * snapshot. The two import buttons read INI files through TotalCommanderImporter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.Services;
using DaldeNor.Services;

namespace DaldeNor.Dialogs
{
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// Owner of the live settings object; BtnSave_Click edits its `Current` in place and then
        /// calls `Save`.
        /// </summary>
        private readonly SettingsManager _settingsManager;
        /// <summary>
        /// Separate copy of the settings as they were when the dialog opened, used only by the
        /// Closing handler to undo live previews.
        /// </summary>
        private readonly AppSettings _originalSettings;

        /// <summary>
        /// Order matters: the snapshot is taken before any control can change anything, and the
        /// handlers are attached after LoadSettingsIntoForm so filling the form does not start
        /// previews.
        /// </summary>
        public SettingsDialog(SettingsManager settingsManager)
        {
            InitializeComponent();
            _settingsManager = settingsManager;
            
            // Zachování kopie pro případné obnovení (Revert)
            var settingsJson = System.Text.Json.JsonSerializer.Serialize(_settingsManager.Current);
            // A JSON round trip gives an independent instance, so later edits to `Current` cannot
            // change the snapshot; a null result falls back to a default AppSettings.
            _originalSettings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(settingsJson) ?? new AppSettings();

            // Načtení hodnot z konfigurace do UI formuláře
            LoadSettingsIntoForm();

            // Připojení živých náhledů (Live Preview binding on change)
            CmbThemeMode.SelectionChanged += (s, e) => ApplyLivePreview();
            // ApplyLivePreview also returns early until the window is loaded, so selection events
            // raised during construction have no effect.
            CmbAccent.SelectionChanged += (s, e) => ApplyLivePreview();
            CmbFontSize.SelectionChanged += (s, e) => ApplyLivePreview();
            // Check boxes use Click rather than Checked, which user clicks raise but setting
            // IsChecked from code does not.
            ChkAlternatingRows.Click += (s, e) => ApplyLivePreview();
            ChkInverseSelection.Click += (s, e) => ApplyLivePreview();
            CmbRowPalette.SelectionChanged += (s, e) => ApplyLivePreview();

            // Live preview jazyka
            CmbLanguage.SelectionChanged += (s, e) =>
            {
                // The IsLoaded test ignores selection changes made before the window is shown; a
                // null Tag string falls back to "cs".
                if (this.IsLoaded && CmbLanguage.SelectedItem is ComboBoxItem item && item.Tag != null)
                {
                    LocalizationManager.SetLanguage(item.Tag.ToString() ?? "cs");
                }
            };

            // Zrušení uložení -> obnovení původního vzhledu a jazyka
            this.Closing += (s, e) =>
            {
                // DialogResult is null when the window is closed with its close button and false
                // on a cancel; both restore the snapshot. BtnSave_Click sets it to true before
                // closing.
                if (!this.DialogResult.GetValueOrDefault(false))
                {
                    // Language is restored first, then every appearance value from the snapshot is
                    // applied in one call.
                    LocalizationManager.SetLanguage(_originalSettings.Language);
                    DaldeNor.Services.ThemeManager.ApplySettings(_originalSettings);
                }
            };
        }

        /// <summary>
        /// Copies `_settingsManager.Current` into the controls. Combo boxes are matched on the item
        /// Tag. Font size maps 11→index 0, 13→2, anything ≥14→3, and every other value→1, so a
        /// stored 16 shows as the largest entry and is saved back as 14.
        /// </summary>
        private void LoadSettingsIntoForm()
        {
            var s = _settingsManager.Current;

            // Jazyk
            foreach (ComboBoxItem item in CmbLanguage.Items)
            {
                // Case-insensitive match on Tag; if no item matches, the language and accent boxes
                // keep whatever was selected before.
                if (item.Tag?.ToString()?.Equals(s.Language, StringComparison.OrdinalIgnoreCase) == true)
                {
                    CmbLanguage.SelectedItem = item;
                    break;
                }
            }

            // Vzhled
            foreach (ComboBoxItem item in CmbThemeMode.Items)
            {
                if (item.Tag?.ToString()?.Equals(s.ThemeMode, StringComparison.OrdinalIgnoreCase) == true)
                {
                    CmbThemeMode.SelectedItem = item;
                    break;
                }
            }
            // Only the theme mode gets a forced default, the first item, when the stored value
            // matches no Tag.
            if (CmbThemeMode.SelectedItem == null) CmbThemeMode.SelectedIndex = 0;

            ChkStartMaximized.IsChecked = s.StartMaximized;
            ChkAutoRefresh.IsChecked = s.AutoRefreshOnWindowActivated;

            foreach (ComboBoxItem item in CmbAccent.Items)
            {
                if (item.Tag?.ToString()?.Equals(s.ThemeAccent, StringComparison.OrdinalIgnoreCase) == true)
                {
                    CmbAccent.SelectedItem = item;
                    break;
                }
            }

            // Velikost písma
            if (s.FontSize == 11) CmbFontSize.SelectedIndex = 0;
            else if (s.FontSize == 13) CmbFontSize.SelectedIndex = 2;
            else if (s.FontSize >= 14) CmbFontSize.SelectedIndex = 3;
            else CmbFontSize.SelectedIndex = 1;

            ChkAlternatingRows.IsChecked = s.EnableAlternatingRowColors;
            // A row palette is recognised only by its primary colour string; any unknown value
            // shows as index 0.
            ChkInverseSelection.IsChecked = s.UseInverseSelection;

            // Barevné palety
            if (s.RowColorPrimary == "#06080E")
                CmbRowPalette.SelectedIndex = 1;
            else if (s.RowColorPrimary == "#0D1117")
                CmbRowPalette.SelectedIndex = 2;
            else if (s.RowColorPrimary == "#050810")
                CmbRowPalette.SelectedIndex = 3;
            else
                CmbRowPalette.SelectedIndex = 0;

            // Panel
            ChkShowHidden.IsChecked = s.ShowHiddenFiles;
            // Each check box mirrors one boolean setting and is written back unchanged in
            // BtnSave_Click.
            ChkShowSystem.IsChecked = s.ShowSystemFiles;
            ChkRecycleBin.IsChecked = s.DeleteToRecycleBin;

            // Sítě
            TxtKeepAlive.Text = s.NetworkKeepAliveSeconds.ToString();
            // Numbers are shown as text here and checked only when saving.
            TxtTimeout.Text = s.NetworkTimeoutSeconds.ToString();
            ChkAutoReconnect.IsChecked = s.AutoReconnect;
            // Stored as-is; this dialog gives the flag no other meaning.
            ChkAcceptSelfSigned.IsChecked = s.AcceptSelfSignedCertificates;

            // Archivace
            CmbDefaultFormat.SelectedIndex = s.DefaultArchiveFormat.ToLowerInvariant() == "tar.gz" ? 1 : 0;
            // Exact, case-sensitive comparison; any other stored value, including an empty one,
            // selects the middle entry.
            if (s.DefaultCompressionLevel == "Fastest") CmbCompressionLevel.SelectedIndex = 0;
            else if (s.DefaultCompressionLevel == "Smallest") CmbCompressionLevel.SelectedIndex = 2;
            else CmbCompressionLevel.SelectedIndex = 1;

            // Editor
            ChkUseInternalEditor.IsChecked = s.UseInternalEditorForSourceCode;
            ChkCreateBackupBak.IsChecked = s.EditorCreateBackupBakOnSave;
            // Path chosen by BtnBrowseEditor_Click or typed in; trimmed when saved.
            TxtExternalEditor.Text = s.DefaultExternalEditor;
        }

        /// <summary>
        /// Builds a full appearance state from the current controls and applies it through
        /// ThemeManager without touching the stored settings.
        /// </summary>
        private void ApplyLivePreview()
        {
            if (!this.IsLoaded) return;

            // With no selected item or no Tag, the preview uses "Dark" and "Cyan".
            string themeMode = (CmbThemeMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Dark";
            string accent = (CmbAccent.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Cyan";
            // Same index-to-size table as BtnSave_Click; an index of -1 (nothing selected) falls
            // to 12.
            int fontSize = CmbFontSize.SelectedIndex switch
            {
                0 => 11,
                2 => 13,
                3 => 14,
                _ => 12
            };
            bool alternating = ChkAlternatingRows.IsChecked == true;
            bool inverse = ChkInverseSelection.IsChecked == true;

            string pRow1, pRow2, pHover, pSelected;
            // Each palette index gives four colour strings, in the same order as the table in
            // BtnSave_Click; the two tables must stay identical or the preview will differ from
            // what gets saved.
            switch (CmbRowPalette.SelectedIndex)
            {
                case 1: // Midnight Black
                    pRow1 = "#06080E"; pRow2 = "#0C101B"; pHover = "#162033"; pSelected = "#12233C"; break;
                case 2: // Deep Charcoal
                    pRow1 = "#0D1117"; pRow2 = "#161B22"; pHover = "#1F2837"; pSelected = "#182C4A"; break;
                case 3: // Cyber Navy
                    pRow1 = "#050810"; pRow2 = "#142035"; pHover = "#1F3150"; pSelected = "#1A3B66"; break;
                default: // Electric Blue
                    pRow1 = "#0A0E17"; pRow2 = "#101826"; pHover = "#1C2B44"; pSelected = "#162A4A"; break;
            }

            // Inverse selection is passed last, after the four palette colours.
            ThemeManager.ApplyTheme(themeMode, accent, fontSize, alternating, pRow1, pRow2, pHover, pSelected, inverse);
        }

        /// <summary>
        /// Lets the user pick an executable for the external editor field.
        /// </summary>
        private void BtnBrowseEditor_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Vyberte spustitelný soubor textového editoru (např. Code.exe, notepad++.exe)",
                Filter = "Spustitelné programy (*.exe)|*.exe|Všechny soubory (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool; only an explicit true changes the text box.
            if (dialog.ShowDialog() == true)
            {
                TxtExternalEditor.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Opens the file picker in a subfolder of the roaming application data folder and imports
        /// general settings from the chosen INI file.
        /// </summary>
        private void BtnImportTcSettings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Vyberte soubor Total Commander nastavení (wincmd.ini)",
                Filter = "Konfigurace Total Commander (*.ini)|wincmd.ini;*.ini|Všechny soubory (*.*)|*.*",
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\GHISLER"
            };

            if (dialog.ShowDialog() == true)
            {
                var currentSettings = _settingsManager.Current;
                var (newSettings, success, message) = TotalCommanderImporter.ImportGeneralSettings(dialog.FileName, currentSettings);
                if (success)
                {
                    // The form is filled again from `_settingsManager.Current` and previewed;
                    // nothing here calls Save, so the import is stored only if the user then
                    // presses Save.
                    LoadSettingsIntoForm();
                    ApplyLivePreview();
                    CyberMessageBox.Show(this, message, "Import z Total Commanderu", CyberDialogType.Info);
                }
                else
                {
                    // On failure the importer's message is shown as a warning and the form stays
                    // unchanged.
                    CyberMessageBox.Show(this, message, "Import z Total Commanderu", CyberDialogType.Warning);
                }
            }
        }

        /// <summary>
        /// Imports connection entries from an INI file and stores them in the connection list
        /// straight away.
        /// </summary>
        private void BtnImportTcFtp_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Vyberte soubor Total Commander FTP (wcx_ftp.ini)",
                Filter = "Konfigurace Total Commander FTP (*.ini)|wcx_ftp.ini;*.ini|Všechny soubory (*.*)|*.*",
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\GHISLER"
            };

            if (dialog.ShowDialog() == true)
            {
                var (connections, success, message) = TotalCommanderImporter.ImportFtpConnections(dialog.FileName);
                // A successful import with zero connections skips the connection store and shows
                // the message as Info.
                if (success && connections.Count > 0)
                {
                    // A new ConnectionManager receives every imported entry, then saves once; this
                    // does not depend on whether the settings dialog is later saved or cancelled.
                    var cm = new ConnectionManager();
                    foreach (var conn in connections)
                    {
                        cm.Add(conn);
                    }
                    cm.Save();
                    CyberMessageBox.Show(this, message, "Import z Total Commanderu", CyberDialogType.Info);
                }
                else
                {
                    // The message type follows only the success flag.
                    CyberMessageBox.Show(this, message, "Import z Total Commanderu", success ? CyberDialogType.Info : CyberDialogType.Warning);
                }
            }
        }

        /// <summary>
        /// Writes every control back into `_settingsManager.Current`, persists it, applies language
        /// and theme, then closes with a true DialogResult.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var s = _settingsManager.Current;

            // 1. Jazyk
            if (CmbLanguage.SelectedItem is ComboBoxItem langItem && langItem.Tag != null)
            {
                // A combo box with no selection leaves the stored language unchanged; the same
                // holds for theme mode and accent.
                s.Language = langItem.Tag.ToString() ?? "cs";
            }

            // 2. Vzhled a sestavení
            if (CmbThemeMode.SelectedItem is ComboBoxItem themeItem && themeItem.Tag != null)
            {
                s.ThemeMode = themeItem.Tag.ToString() ?? "Dark";
            }
            s.StartMaximized = ChkStartMaximized.IsChecked == true;
            s.AutoRefreshOnWindowActivated = ChkAutoRefresh.IsChecked == true;

            if (CmbAccent.SelectedItem is ComboBoxItem accentItem && accentItem.Tag != null)
            {
                s.ThemeAccent = accentItem.Tag.ToString() ?? "Cyan";
            }
            // Index 0→11, 2→13, 3→14; index 1 or no selection gives 12.
            s.FontSize = CmbFontSize.SelectedIndex switch
            {
                0 => 11,
                2 => 13,
                3 => 14,
                _ => 12
            };
            s.EnableAlternatingRowColors = ChkAlternatingRows.IsChecked == true;
            
            // Konkrétní tuny barev z vybrané palety
            switch (CmbRowPalette.SelectedIndex)
            {
                // Sets all four row colours together so the primary colour alone can identify the
                // palette when the form is next loaded.
                case 1: // Midnight Black
                    s.RowColorPrimary = "#06080E";
                    s.RowColorSecondary = "#0C101B";
                    s.RowColorHover = "#162033";
                    s.RowColorSelected = "#12233C";
                    break;
                case 2: // Deep Charcoal
                    s.RowColorPrimary = "#0D1117";
                    s.RowColorSecondary = "#161B22";
                    s.RowColorHover = "#1F2837";
                    s.RowColorSelected = "#182C4A";
                    break;
                case 3: // Cyber Navy
                    s.RowColorPrimary = "#050810";
                    s.RowColorSecondary = "#142035";
                    s.RowColorHover = "#1F3150";
                    s.RowColorSelected = "#1A3B66";
                    break;
                default: // Electric Blue (výchozí)
                    s.RowColorPrimary = "#0A0E17";
                    s.RowColorSecondary = "#101826";
                    s.RowColorHover = "#1C2B44";
                    s.RowColorSelected = "#162A4A";
                    break;
            }
            s.UseInverseSelection = ChkInverseSelection.IsChecked == true;

            // 3. Soubory
            s.ShowHiddenFiles = ChkShowHidden.IsChecked == true;
            s.ShowSystemFiles = ChkShowSystem.IsChecked == true;
            s.DeleteToRecycleBin = ChkRecycleBin.IsChecked == true;

            // 4. Sítě
            int.TryParse(TxtKeepAlive.Text.Trim(), out int keepAlive);
            // TryParse leaves 0 when parsing fails, so text such as "abc", "0" or "-5" gives 30,
            // while " 45 " is trimmed to 45.
            s.NetworkKeepAliveSeconds = keepAlive > 0 ? keepAlive : 30;
            
            int.TryParse(TxtTimeout.Text.Trim(), out int timeout);
            // The same rule with a fallback of 15 seconds.
            s.NetworkTimeoutSeconds = timeout > 0 ? timeout : 15;

            s.AutoReconnect = ChkAutoReconnect.IsChecked == true;
            s.AcceptSelfSignedCertificates = ChkAcceptSelfSigned.IsChecked == true;

            // 5. Archivace
            s.DefaultArchiveFormat = CmbDefaultFormat.SelectedIndex == 1 ? "tar.gz" : "zip";
            // Index 0 gives "Fastest", index 2 "Smallest", any other index "Optimal"; these
            // strings match what LoadSettingsIntoForm compares against.
            s.DefaultCompressionLevel = CmbCompressionLevel.SelectedIndex == 0 ? "Fastest" : 
                                        CmbCompressionLevel.SelectedIndex == 2 ? "Smallest" : "Optimal";

            // 6. Editor
            s.UseInternalEditorForSourceCode = ChkUseInternalEditor.IsChecked == true;
            s.EditorCreateBackupBakOnSave = ChkCreateBackupBak.IsChecked == true;
            // An empty field is stored as an empty string.
            s.DefaultExternalEditor = TxtExternalEditor.Text.Trim();

            // The settings are saved before language and theme are applied, and DialogResult is
            // set before closing so the Closing handler does not restore the snapshot.
            _settingsManager.Save();
            LocalizationManager.SetLanguage(s.Language);
            DaldeNor.Services.ThemeManager.ApplySettings(s);
            // The confirmation text comes from the newly set language, with an empty fallback for
            // the lookup.
            CyberMessageBox.Show(this, LocalizationManager.GetString("Btn_Save", "") + " OK", "Settings", CyberDialogType.Info);
            this.DialogResult = true;
            this.Close();
        }
    }
}
