/*
 * Shows the current license state and lets the user copy the instance ID, open the order or
 * extension page in a browser, or activate a key. The status is read once from the LicenseManager
 * singleton in the constructor, and the Loaded handler then picks one of three layouts from that
 * status and from whether the dialog is a startup nag. For a startup nag the continue button can
 * be locked behind a 10-second countdown driven by a one-second DispatcherTimer. Continue, Enter,
 * Escape and a successful activation all close the dialog with DialogResult true, and IsActivated
 * tells an activation apart from a plain dismissal.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CYNOVIA.Core.Services;

namespace DaldeNor.Dialogs
{
    public partial class LicenseDialog : Window
    {
        /// <summary>
        /// Ticks once a second only after StartCountdown starts it; the continue handler and a
        /// successful activation stop it.
        /// </summary>
        private readonly DispatcherTimer _countdownTimer;
        /// <summary>
        /// Captured once in the constructor, so the Loaded layout reflects the status at
        /// construction, not any later change.
        /// </summary>
        private readonly LicenseType _status;
        /// <summary>
        /// True when the dialog is shown automatically; it decides whether the continue button is
        /// delayed.
        /// </summary>
        private readonly bool _isStartupNag;
        /// <summary>
        /// Only an initial value; StartCountdown resets it to 10 on every start.
        /// </summary>
        private int _secondsRemaining = 10;

        /// <summary>
        /// Set only after ActivateKeyAsync succeeds; DialogResult is true for both continuing and
        /// activating, so callers read this to learn which one happened.
        /// </summary>
        public bool IsActivated { get; private set; }

        public LicenseDialog(bool isStartupNag = false)
        {
            _isStartupNag = isStartupNag;
            // Must run before the named controls such as TxtInstanceId are used, because they are
            // created here.
            InitializeComponent();
            var lm = LicenseManager.Instance;
            _status = lm.GetStatus();
            TxtInstanceId.Text = lm.Current.InstanceId;

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += CountdownTimer_Tick;

            // The texts and buttons are chosen in Loaded, after the window is displayed, and they
            // overwrite whatever the XAML set.
            this.Loaded += LicenseDialog_Loaded;
            this.PreviewKeyDown += LicenseDialog_PreviewKeyDown;

            // Dragging from any unhandled left press moves the borderless window; the Pressed
            // check matters because DragMove throws when the left button is not down.
            this.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                    this.DragMove();
            };
        }

        private void LicenseDialog_Loaded(object sender, RoutedEventArgs e)
        {
            var lm = LicenseManager.Instance;

            // Expiring-soon never counts down, even at startup; continue is enabled at once and
            // only its caption differs.
            if (_status == LicenseType.FullExpiringSoon)
            {
                int days = lm.GetDaysRemaining();
                // ExpiryDate is nullable; a missing date is shown as "--".
                string expiry = lm.Current.ExpiryDate?.ToString("yyyy-MM-dd") ?? "--";

                TxtHeaderTitle.Text = "Upozornění – Blíží se konec platnosti licence";
                TxtHeaderIcon.Text = "⏳";
                TxtInfoMessage.Text = $"Vaše licence FULL vyprší za {days} dní (dne {expiry}). Pro nepřerušený provoz si můžete licenci prodloužit o další rok za 49 Kč (2 €).";
                BtnExtendLicense.Visibility = Visibility.Visible;
                BtnContinue.Content = _isStartupNag ? "Pokračovat do aplikace (Enter)" : "Zavřít (Enter)";
                BtnContinue.IsEnabled = true;
                BtnContinue.IsDefault = true;
                return;
            }

            // An expired license shows the extend button in both cases, but only a startup nag has
            // to wait out the countdown.
            if (_status == LicenseType.FullExpired)
            {
                TxtHeaderTitle.Text = "Platnost licence FULL vypršela";
                TxtHeaderIcon.Text = "⚠️";
                TxtInfoMessage.Text = "Platnost vaší předchozí roční licence vypršela. Aplikace nyní pokračuje v bezplatném režimu FREE. Můžete si licenci kdykoliv obnovit za 49 Kč.";
                BtnExtendLicense.Visibility = Visibility.Visible;
                if (_isStartupNag)
                {
                    StartCountdown();
                    return;
                }
                BtnContinue.Content = "Zavřít (Enter)";
                BtnContinue.IsEnabled = true;
                BtnContinue.IsDefault = true;
                return;
            }

            // Any other status leaves the XAML defaults for the extend button and only chooses
            // between the countdown and an immediately enabled close button.
            if (_isStartupNag)
            {
                StartCountdown();
                return;
            }
            BtnContinue.Content = "Zavřít (Enter)";
            BtnContinue.IsEnabled = true;
            BtnContinue.IsDefault = true;
        }

        private void StartCountdown()
        {
            // Example: starts at 10 and shows "10s"; ticks 1–9 show 9s down to 1s, and the tenth
            // tick reaches 0 and enables the button, about ten seconds later.
            _secondsRemaining = 10;
            BtnContinue.Content = $"Pokračovat ({_secondsRemaining}s)";
            BtnContinue.IsEnabled = false;
            _countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            // Decrementing before the test makes the label show the new value and unlocks the
            // button on the tick that reaches 0.
            _secondsRemaining--;
            if (_secondsRemaining > 0)
            {
                BtnContinue.Content = $"Pokračovat ({_secondsRemaining}s)";
                return;
            }
            _countdownTimer.Stop();
            BtnContinue.Content = "Pokračovat do aplikace (Enter)";
            BtnContinue.IsEnabled = true;
            BtnContinue.IsDefault = true;
        }

        private void LicenseDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels through the window before the text box sees the key, so
            // without the focus check Enter in the key box would close the dialog instead of
            // reaching TxtKeyInput_KeyDown and activating.
            if (e.Key == Key.Enter && BtnContinue.IsEnabled && !TxtKeyInput.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                BtnContinue_Click(BtnContinue, new RoutedEventArgs());
                return;
            }
            // Escape also only works once continue is enabled, so neither key skips the countdown.
            if (e.Key == Key.Escape && BtnContinue.IsEnabled)
            {
                e.Handled = true;
                BtnContinue_Click(BtnContinue, new RoutedEventArgs());
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Stops the countdown so it cannot tick on a closed window.
            _countdownTimer.Stop();
            // Setting DialogResult requires a window shown with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCopyId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard failures are swallowed, and the status text is then left as it was.
                Clipboard.SetText(LicenseManager.Instance.Current.InstanceId);
                TxtActivationStatus.Text = "✅ ID Instance bylo zkopírováno do schránky.";
                // Looks up a theme brush and falls back to a fixed colour when the resource is
                // absent; the other status updates use the same pattern.
                TxtActivationStatus.Foreground = (System.Windows.Media.Brush?)TryFindResource("NeonGreenBrush") ?? System.Windows.Media.Brushes.LightGreen;
            }
            catch { }
        }

        private void BtnOrder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes false here and true from the extend button; LicenseManager builds the URL
                // from that flag.
                string url = LicenseManager.Instance.GetOrderUrl(false);
                // UseShellExecute true hands the URL to the shell so the default browser opens it;
                // failures are shown in an error box.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CyberMessageBox.Show(this, "Nepodařilo se otevřít prohlížeč: " + ex.Message, "Chyba", CyberDialogType.Error);
            }
        }

        private void BtnExtendLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = LicenseManager.Instance.GetOrderUrl(true);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CyberMessageBox.Show(this, "Nepodařilo se otevřít prohlížeč: " + ex.Message, "Chyba", CyberDialogType.Error);
            }
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // The key is trimmed, so whitespace-only input is rejected with a warning and no call
            // is made.
            string key = TxtKeyInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                TxtActivationStatus.Text = "⚠️ Zadejte prosím aktivační klíč.";
                TxtActivationStatus.Foreground = (System.Windows.Media.Brush?)TryFindResource("NeonAmberBrush") ?? System.Windows.Media.Brushes.Orange;
                return;
            }

            // Disabled for the duration of the await so a second activation cannot start; it is
            // re-enabled whatever the outcome.
            BtnActivate.IsEnabled = false;
            TxtActivationStatus.Text = "Ověřuji licenční klíč a stahuji údaje z objednávky...";
            TxtActivationStatus.Foreground = (System.Windows.Media.Brush?)TryFindResource("NeonCyanBrush") ?? System.Windows.Media.Brushes.Cyan;

            var (success, message, expiryDate) = await LicenseManager.Instance.ActivateKeyAsync(key, null, null);

            BtnActivate.IsEnabled = true;

            if (success)
            {
                // Stops the countdown so it cannot re-enable continue or tick after the dialog
                // closes.
                _countdownTimer.Stop();
                IsActivated = true;
                TxtActivationStatus.Text = "✅ " + message;
                TxtActivationStatus.Foreground = (System.Windows.Media.Brush?)TryFindResource("NeonGreenBrush") ?? System.Windows.Media.Brushes.LightGreen;

                // The success box is modal, so the dialog closes only after the user dismisses it.
                CyberMessageBox.Show(this, $"{message}\n\nPlatnost licence: do {expiryDate:yyyy-MM-dd}\nDěkujeme za podporu aplikace TorsaVex Commander!", "Aktivace úspěšná", CyberDialogType.Info);
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                // On failure the dialog stays open with the message so the user can correct the
                // key.
                TxtActivationStatus.Text = "❌ " + message;
                TxtActivationStatus.Foreground = (System.Windows.Media.Brush?)TryFindResource("NeonPinkBrush") ?? System.Windows.Media.Brushes.Red;
            }
        }

        private void TxtKeyInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter in the key box activates rather than continues; the async handler returns
                // to this caller at its first await.
                BtnActivate_Click(BtnActivate, new RoutedEventArgs());
            }
        }
    }
}
