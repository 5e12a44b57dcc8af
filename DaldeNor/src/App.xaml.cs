using System.Threading.Tasks;
using System.Windows;
using CYNOVIA.Core.Services;
using DaldeNor.Dialogs;
using DaldeNor.Services;

namespace DaldeNor
{
    public partial class App : Application
    {
        /// <summary>
        /// The start: hardware helper, settings, language and theme, the licence terms once
        /// (declining ends the app), the instance registered in the background, the licence nag
        /// unless the licence is Full, then the main window.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            HardwareAccelerationHelper.Initialize();
            var settings = SettingsManager.Instance.Current;
            LocalizationAppService.Initialize();
            LocalizationAppService.ApplyLanguage(settings.Language);
            ThemeManager.ApplySettings(settings);

            var license = LicenseManager.Instance;
            if (!license.Current.EulaAccepted)
            {
                string eula = await license.FetchEulaTextAsync();
                if (CyberMessageBox.Ask(null, eula, "Licenční podmínky", CyberDialogType.Question, "Souhlasím", "Nesouhlasím") != 0)
                {
                    Shutdown();
                    return;
                }
                license.AcceptEula();
            }
            _ = Task.Run(() => license.RegisterInstanceOnlineAsync());

            if (license.GetStatus() != LicenseType.Full)
            {
                new LicenseDialog(true).ShowDialog();
            }

            var main = new MainWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }
    }
}
