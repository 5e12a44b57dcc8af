/*
 * Shows the progress of a file operation and lets the user cancel it through a
 * CancellationTokenSource shared with the caller. InitializeTotals sets the file and byte totals
 * that feed the overall bar and counters. SetScanningFolder reports folder scanning,
 * SetCurrentFile marks the start of each file, and Report, as the IProgress callback, receives
 * byte counts and speed. Every update goes through Dispatcher.Invoke, so a worker thread can call
 * these methods and waits until the UI has applied the change. The Cancel button only signals the
 * token, and stopping the work is left to the code that watches it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using CYNOVIA.Core.Models;

namespace DaldeNor.Dialogs
{
    public partial class TransferProgressDialog : Window, IProgress<OperationProgress>
    {
        /// <summary>
        /// Owned by the caller; the dialog only calls Cancel on it, so the running operation must
        /// observe its token.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// These stay 0 until InitializeTotals runs. While _totalBytes is 0, Report falls back to
        /// each report's own TotalBytes for the overall bar.
        /// </summary>
        private long _totalBytes = 0;
        private int _totalFiles = 0;
        private int _currentFileIndex = 0;
        private long _cumulativeBytes = 0;

        public TransferProgressDialog(CancellationTokenSource cts, string title = "Průběh diskové operace...")
        {
            InitializeComponent();
            TxtTitle.Text = title;
            _cts = cts;
            _stopwatch.Start();
        }

        public void InitializeTotals(int totalFiles, long totalBytes)
        {
            // Both totals are clamped to at least 1, so an empty operation shows "0 z 1" and the
            // overall percentage never divides by zero.
            _totalFiles = Math.Max(1, totalFiles);
            _totalBytes = Math.Max(1, totalBytes);
            
            Dispatcher.Invoke(() =>
            {
                TxtTotalProgressLabel.Text = $"Celkem: (0 z {_totalFiles:N0} souborů, 0 B z {FileSystemItem.FormatBytes(_totalBytes)})";
                TxtTotalRemaining.Text = $"Celkem zbývá: {FileSystemItem.FormatBytes(_totalBytes)} ({_totalFiles:N0} souborů) • Čas: počítám...";
            });
        }

        public void SetScanningFolder(string currentFolder, int filesFoundSoFar = 0, long bytesFoundSoFar = 0)
        {
            Dispatcher.Invoke(() =>
            {
                TxtScanningFolder.Text = $"🔍 Procházím: {currentFolder}";
                if (filesFoundSoFar > 0 || bytesFoundSoFar > 0)
                {
                    TxtCurrentFileLabel.Text = $"Nalezeno: {filesFoundSoFar:N0} souborů ({FileSystemItem.FormatBytes(bytesFoundSoFar)})";
                }
            });
        }

        /// <summary>
        /// fileIndex is shown as given, so index 3 of 10 files reads "3 z 10". It also feeds the
        /// remaining-file count in Report.
        /// </summary>
        public void SetCurrentFile(int fileIndex, string itemName, long fileSize = 0)
        {
            // This is written on the calling thread before the Invoke, so the next Report already
            // sees the new index.
            _currentFileIndex = fileIndex;
            
            Dispatcher.Invoke(() =>
            {
                TxtScanningFolder.Text = $"📁 Zpracovávám: {itemName}";
                
                // Update the current file label with index and size
                TxtCurrentFileLabel.Text = $"Soubor [{_currentFileIndex} z {_totalFiles}]: {System.IO.Path.GetFileName(itemName)} ({FileSystemItem.FormatBytes(fileSize)})";
                
                // Update the current file progress bar (resetting to 0% for new file)
                ProgressBarCurrent.Value = 0;
                TxtCurrentFileRemaining.Text = $"Zbývá: {FileSystemItem.FormatBytes(fileSize)}";

                // Update total queue tracker
                TxtTotalProgressLabel.Text = $"Celkem ({_currentFileIndex} z {_totalFiles:N0} souborů, {FileSystemItem.FormatBytes(_cumulativeBytes)} z {FileSystemItem.FormatBytes(_totalBytes)})";
            });
        }

        public void Report(OperationProgress value)
        {
            Dispatcher.Invoke(() =>
            {
                if (!string.IsNullOrEmpty(value.CurrentItemName))
                {
                    TxtScanningFolder.Text = $"📁 Zpracovávám: {value.CurrentItemName}";
                }

                // The same BytesTransferred drives both bars. It is measured against
                // value.TotalBytes for the current file and against _totalBytes for the overall
                // total, and SetCurrentFile shows it as the cumulative byte count.
                _cumulativeBytes = value.BytesTransferred;

                // Update current file percentage progress
                if (value.TotalBytes > 0 && value.BytesTransferred >= 0)
                {
                    int pct = value.Percentage;
                    ProgressBarCurrent.Value = pct;
                    
                    long fileRem = Math.Max(0, value.TotalBytes - value.BytesTransferred);
                    TxtCurrentFileRemaining.Text = $"Zbývá souboru: {FileSystemItem.FormatBytes(fileRem)} ({pct} %)";
                }

                // Calculate overall progress using cumulative bytes across ALL files
                long effectiveTotal = _totalBytes > 0 ? _totalBytes : value.TotalBytes;
                if (effectiveTotal > 0)
                {
                    // The value is clamped to 0–100 and then truncated. For example, 250 of 1000
                    // bytes gives 25 %, and a count past the total still shows 100 %.
                    double overallPct = Math.Min(100.0, Math.Max(0.0, value.BytesTransferred * 100.0 / effectiveTotal));
                    int overallPctInt = (int)overallPct;
                    
                    ProgressBarTotal.Value = overallPctInt;
                    TxtTotalPercent.Text = $"{overallPctInt}%";
                    
                    long totalRemBytes = Math.Max(0, effectiveTotal - value.BytesTransferred);
                    // Index 0 is treated as 1. With 10 files, indexes 0 and 1 both leave 9 files,
                    // and index 3 leaves 7.
                    int remFilesCount = Math.Max(0, _totalFiles - Math.Max(1, _currentFileIndex));
                    
                    // Estimate time remaining (ETA)
                    if (value.SpeedBytesPerSec > 0)
                    {
                        double etaSecs = totalRemBytes / value.SpeedBytesPerSec;
                        // The 359999 s cap keeps a very low speed from showing more than 99:59:59.
                        TimeSpan ts = TimeSpan.FromSeconds(Math.Min(359999, etaSecs));
                        // Hours are counted in full: 3725 s shows as 01:02:05.
                        string etaStr = $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
                        TxtTotalRemaining.Text = $"Celkem zbývá: {FileSystemItem.FormatBytes(totalRemBytes)} ({remFilesCount:N0} souborů) • Odhadovaný čas: {etaStr}";
                        TxtSpeed.Text = $"⚡ Rychlost: {value.FormattedSpeed}";
                    }
                    else
                    {
                        // With no speed, no ETA is shown and the speed label keeps its previous
                        // text.
                        TxtTotalRemaining.Text = $"Celkem zbývá: {FileSystemItem.FormatBytes(totalRemBytes)} ({remFilesCount:N0} souborů)";
                    }
                }
            });
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            // This runs on the UI thread, so the label is set directly. The handler does not close
            // the window.
            TxtScanningFolder.Text = "⛔ Operace byla zrušena uživatelem. Dokončuji bezpečné zastavení...";
        }
    }
}
