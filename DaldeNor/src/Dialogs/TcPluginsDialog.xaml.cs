/*
 * Lets the user manage Total Commander plugins in a grid bound to a local observable copy of the
 * plugin manager's list. Adding a file goes through the manager, and importing a wincmd.ini goes
 * through the importer; either way the copy is then updated. Removal updates both the manager and
 * the copy. Saving replaces the manager's list with the copy's contents and persists it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CYNOVIA.Core.Plugins.TotalCommander;
using CYNOVIA.Core.Services;

namespace DaldeNor.Dialogs
{
    public partial class TcPluginsDialog : Window
    {
        /// <summary>
        /// Observable copy, so adding and removing rows updates the grid without rebinding.
        /// </summary>
        private readonly ObservableCollection<TcPluginInfo> _plugins;

        public TcPluginsDialog()
        {
            InitializeComponent();

            // Načtení dat o pluginech z aktuálního úložiště
            TcPluginManager.Instance.Load();
            // Load must run before the copy is taken; the copy is a snapshot and does not follow
            // later changes to the manager's list.
            _plugins = new ObservableCollection<TcPluginInfo>(TcPluginManager.Instance.Plugins);
            GridPlugins.ItemsSource = _plugins;
        }

        private void BtnAddPlugin_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Vyberte plugin Total Commanderu",
                Filter = "Všechny pluginy TC (*.wcx;*.wlx;*.wdx;*.wfx;*.dll)|*.wcx;*.wlx;*.wdx;*.wfx;*.wcx64;*.wlx64;*.wdx64;*.wfx64;*.dll|Archivační pluginy (*.wcx)|*.wcx;*.wcx64|Prohlížecí pluginy (*.wlx)|*.wlx;*.wlx64|Obsahové pluginy (*.wdx)|*.wdx;*.wdx64|Systémové pluginy (*.wfx)|*.wfx;*.wfx64|Všechny soubory (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                // A null result means nothing was registered, so no row is added and no message is
                // shown here.
                var plugin = TcPluginManager.Instance.DetectAndRegisterPlugin(dlg.FileName);
                if (plugin != null)
                {
                    _plugins.Add(plugin);
                    CyberMessageBox.Show(this, $"Plugin '{plugin.Name}' ({plugin.TypeName}) byl úspěšně zaregistrován.", "Plugin přidán", CyberDialogType.Info);
                }
            }
        }

        private void BtnImportWincmd_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Vyberte soubor wincmd.ini z Total Commanderu",
                Filter = "Konfigurace Total Commanderu (wincmd.ini)|wincmd.ini;*.ini|Všechny soubory (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                var (pluginsList, success, msg) = TotalCommanderImporter.ImportPluginsFromWincmdIni(dlg.FileName);
                if (success)
                {
                    // The importer's returned list is not used; after a successful import the grid
                    // is rebuilt from the manager's list instead.
                    _plugins.Clear();
                    foreach (var p in TcPluginManager.Instance.Plugins)
                    {
                        _plugins.Add(p);
                    }
                    CyberMessageBox.Show(this, msg, "Import pluginů", CyberDialogType.Info);
                }
                else
                {
                    CyberMessageBox.Show(this, msg, "Chyba importu", CyberDialogType.Error);
                }
            }
        }

        private void BtnRemovePlugin_Click(object sender, RoutedEventArgs e)
        {
            var selected = GridPlugins.SelectedItem as TcPluginInfo;
            if (selected != null)
            {
                if (CyberMessageBox.Confirm(this, $"Opravdu odebrat plugin '{selected.Name}'?", "Odebrat plugin", CyberDialogType.Question))
                {
                    // The manager drops the plugin by Id right away, before Save, and the row is
                    // removed from the grid as well.
                    TcPluginManager.Instance.RemovePlugin(selected.Id);
                    _plugins.Remove(selected);
                }
            }
            else
            {
                CyberMessageBox.Show(this, "Vyberte nejprve plugin v seznamu k odebrání.", "Upozornění", CyberDialogType.Warning);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Přenesení editovaných a upravených pluginů zpět do manageru a uložení
            TcPluginManager.Instance.Plugins.Clear();
            // Clear followed by AddRange makes the manager hold exactly the grid's items, in grid
            // order.
            TcPluginManager.Instance.Plugins.AddRange(_plugins);
            TcPluginManager.Instance.Save();

            // Setting DialogResult to true tells a caller of ShowDialog that the list was saved.
            DialogResult = true;
            Close();
        }
    }
}
