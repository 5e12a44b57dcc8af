using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DaldeNor.Dialogs
{
    /// <summary>
    /// Shows a connection attempt with its status line and a Cancel button, and retries a failed
    /// attempt up to the given count.
    /// </summary>
    public partial class ConnectingProgressDialog : Window
    {
        private readonly CancellationTokenSource _cts = new();

        private ConnectingProgressDialog(string displayHost)
        {
            InitializeComponent();
            TxtHost.Text = displayHost;
            // Closing the window in any way cancels the running attempt.
            Closing += (s, e) => _cts.Cancel();
        }

        /// <summary>
        /// Returns success, or the last error; no error means the user cancelled.
        /// </summary>
        public static async Task<(bool Success, Exception? Error)> ExecuteWithRetryAsync(Window? owner, string displayHost, Func<CancellationToken, IProgress<string>, Task> work, int attempts)
        {
            var dialog = new ConnectingProgressDialog(displayHost);
            // WPF refuses as Owner a window that has not been shown, so a hidden owner is left
            // out.
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            // Created on the UI thread, so reports from the work are posted back to it.
            var progress = new Progress<string>(text => dialog.TxtStatus.Text = text);
            Exception? lastError = null;
            dialog.Show();
            try
            {
                // Zero or a negative count still makes one attempt.
                for (int attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
                {
                    ((IProgress<string>)progress).Report($"Připojování... (pokus {attempt} z {attempts})");
                    try
                    {
                        await work(dialog._cts.Token, progress);
                        return (true, null);
                    }
                    catch (Exception ex) when (!dialog._cts.IsCancellationRequested)
                    {
                        lastError = ex;
                        ((IProgress<string>)progress).Report($"Pokus {attempt} selhal: {ex.Message}");
                        // One second between attempts, none after the last; ContinueWith swallows
                        // the delay's cancellation, and the check below handles it.
                        if (attempt < attempts) await Task.Delay(1000, dialog._cts.Token).ContinueWith(_ => { });
                    }
                    catch (Exception)
                    {
                        return (false, null);
                    }
                    if (dialog._cts.IsCancellationRequested) return (false, null);
                }
                return (false, lastError);
            }
            finally
            {
                // Closing raises Closing and cancels the token, which does nothing once the work
                // has ended.
                dialog.Close();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => _cts.Cancel();
    }
}
