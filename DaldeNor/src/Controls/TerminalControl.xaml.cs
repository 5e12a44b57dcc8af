/*
 * A WPF console panel that runs typed commands either through a held SSH terminal service or, when
 * none is connected, as one-shot cmd.exe processes in a tracked working folder. Every entered
 * command goes through ExecuteCurrentCommandAsync, which records it in a capped, de-duplicated
 * history saved as JSON under the user's application data folder. That history, backed by a fixed
 * list of built-in commands, feeds the grey inline suggestion and Up/Down recall. SSH output
 * arrives on the service's OutputReceived event, is marshalled to the UI thread and stripped of
 * escape sequences before it is appended. The panel never moves itself between windows: it raises
 * close, detach and dock events, and a receiving instance takes over state through CopyStateFrom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CYNOVIA.Core.Services;

namespace DaldeNor.Controls
{
    public partial class TerminalControl : UserControl
    {
        private SshTerminalService? _sshService;
        private readonly List<string> _history = new List<string>();
        /// <summary>
        /// -1 means the user is not browsing history; any other value is the index in _history of
        /// the entry currently shown in the command box.
        /// </summary>
        private int _historyIndex = -1;

        private bool _isDetached = false;
        /// <summary>
        /// Kept so that CopyStateFrom can unsubscribe it from a source terminal, and so that
        /// SetSshService can tell whether a subscription already exists.
        /// </summary>
        private Action<string>? _outputHandler;

        // Event to request to be closed by the parent
        public event Action? CloseRequested;
        
        // Event to request to be detached into its own window
        public event Action? DetachRequested;

        public event Action? DockRequested;

        /// <summary>
        /// Setting it changes only the detach button's icon and tooltip; BtnDetach_Click reads it
        /// to choose between DockRequested and DetachRequested.
        /// </summary>
        public bool IsDetached
        {
            get => _isDetached;
            set
            {
                _isDetached = value;
                if (_isDetached)
                {
                    BtnDetach.Content = "📥";
                    BtnDetach.ToolTip = "Připnout terminál zpět do hlavního okna";
                }
                else
                {
                    BtnDetach.Content = "🗗";
                    BtnDetach.ToolTip = "Oddělit do samostatného okna";
                }
            }
        }

        public SshTerminalService? SshService => _sshService;
        public string OutputText => TxtOutput.Text;
        /// <summary>
        /// Returns the live list rather than a copy, so changes made by callers also change
        /// suggestions and what SaveHistory writes next.
        /// </summary>
        public List<string> CommandHistory => _history;

        /// <summary>
        /// Used only by the local path: each cmd.exe process starts here, and a folder that no
        /// longer exists falls back to C:\.
        /// </summary>
        public string WorkingDirectory { get; set; } = @"C:\";

        public TerminalControl()
        {
            InitializeComponent();
            // History is loaded before the first keystroke, so suggestions and Up recall work from
            // the start.
            LoadHistory();
            AppendOutput("TorsaVex Commander Cyber Console [Version 2.0]\nZadejte příkazy systému Windows nebo spusťte SSH terminál.\n\n");
            // Focus is set on Loaded, when the box is part of a shown tree and can take keyboard
            // focus.
            this.Loaded += (s, e) => TxtCommand.Focus();
        }

        private static readonly string HistoryFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DaldeNor",
            "terminal_history.json");

        /// <summary>
        /// Replaces the in-memory list only when the file holds a non-empty list. Blank and
        /// repeated entries are skipped, and then the oldest are dropped until at most 100 remain;
        /// for example, 120 distinct entries lose their first 20. Any read or parse failure leaves
        /// the history unchanged.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                if (File.Exists(HistoryFilePath))
                {
                    string json = File.ReadAllText(HistoryFilePath);
                    var loadedHistory = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
                    if (loadedHistory != null && loadedHistory.Count > 0)
                    {
                        _history.Clear();
                        foreach (var cmd in loadedHistory)
                        {
                            if (!string.IsNullOrWhiteSpace(cmd) && !_history.Contains(cmd))
                            {
                                _history.Add(cmd.Trim());
                            }
                        }
                        // Removing at index 0 keeps the newest entries, because new commands are
                        // appended at the end.
                        while (_history.Count > 100)
                        {
                            _history.RemoveAt(0);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the whole list as an indented JSON array, creating the folder first. Failures are
        /// swallowed, so the history may then last only for this session.
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                string dir = Path.GetDirectoryName(HistoryFilePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                string json = System.Text.Json.JsonSerializer.Serialize(_history, options);
                File.WriteAllText(HistoryFilePath, json);
            }
            catch { }
        }

        /// <summary>
        /// Used when the panel moves between windows. History and scroll position are copied, and
        /// an SSH source's OutputReceived subscription is taken off it: this terminal gets its own.
        /// </summary>
        public void CopyStateFrom(TerminalControl source)
        {
            if (source == null) return;

            this.WorkingDirectory = source.WorkingDirectory;
            this.TxtOutput.Text = source.TxtOutput.Text;
            this.TxtOutput.ScrollToEnd();

            _history.Clear();
            _history.AddRange(source._history);
            // The browse position is copied too, so Up and Down continue from the same entry.
            _historyIndex = source._historyIndex;

            if (source.SshService != null)
            {
                // The source's handler is removed before this terminal subscribes; otherwise both
                // terminals would append the same SSH output.
                source.SshService.OutputReceived -= source._outputHandler;
                source._outputHandler = null;
                // alreadyHeld is false here unless this terminal already holds the same service,
                // so a fresh handler is attached.
                SetSshService(source.SshService);
            }
            else
            {
                // With no service, SetSshService is not called, so the labels are copied directly.
                TxtTerminalType.Text = source.TxtTerminalType.Text;
                TxtPrompt.Text = source.TxtPrompt.Text;
            }
        }

        /// <summary>
        /// Also accepts null, which shows the local console labels and hides the external CLI
        /// button.
        /// </summary>
        public void SetSshService(SshTerminalService service)
        {
            // Checked before _sshService is overwritten, because the comparison needs the previous
            // value.
            bool alreadyHeld = ReferenceEquals(_sshService, service);
            _sshService = service;
            if (_sshService != null)
            {
                // The suffix appears only when the profile names an encoding; for example, "utf-8"
                // shows as " (UTF-8)".
                string encStr = !string.IsNullOrWhiteSpace(_sshService.Profile.EncodingName) ? $" ({_sshService.Profile.EncodingName.ToUpperInvariant()})" : "";
                TxtTerminalType.Text = $" [SSH: {_sshService.Profile.Username}@{_sshService.Profile.Host}{encStr}]";
                TxtPrompt.Text = $"{_sshService.Profile.Username} >"; // Remote prompt unknown until output arrives
                
                // The service this terminal already holds with its handler gets no second one.
                if (!alreadyHeld || _outputHandler == null) _sshService.OutputReceived += _outputHandler = (text) =>
                {
                    // Ensure UI thread safety
                    Dispatcher.Invoke(() => 
                    {
                        // The TextBox shows raw characters, so escape sequences are removed before
                        // the text is appended.
                        AppendOutput(SanitizeAnsi(text)); 
                    });
                };
                BtnOpenExternalCli.Visibility = Visibility.Visible;
            }
            else
            {
                TxtTerminalType.Text = " [Místní konzole]";
                TxtPrompt.Text = "cmd >";
                BtnOpenExternalCli.Visibility = Visibility.Collapsed;
            }
            TxtCommand.Focus();
        }

        /// <summary>
        /// The pattern removes ESC followed by any single character from @ to _ except [, and it
        /// removes CSI sequences of the form ESC [, parameter bytes 0–?, intermediate bytes from
        /// space to /, and a final byte from @ to ~. For example, "\x1B[1;32mok\x1B[0m\r\n" becomes
        /// "ok\n".
        /// </summary>
        private static string SanitizeAnsi(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            
            // Strip VT/ANSI control escape sequences: Esc[ ... m, Esc[ ... H, Esc[ ... J, Esc[...
            string cleaned = System.Text.RegularExpressions.Regex.Replace(raw, @"\x1B(?:[@-Z\\-_]|\[[0-?]*[ -/]*[@-~])", "");
            
            // Standardize carriage returns and newlines
            return cleaned.Replace("\r\r\n", "\r\n").Replace("\r\n", "\n").Replace("\r", "\n");
        }

        /// <summary>
        /// Must run on the UI thread; the SSH handler and the process path reach it through
        /// Dispatcher.Invoke.
        /// </summary>
        public void AppendOutput(string text)
        {
            TxtOutput.AppendText(text);
            TxtOutput.ScrollToEnd();
        }

        private void TxtOutput_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TxtCommand.Focus();
        }

        /// <summary>
        /// Searched in array order after history, so the first match wins: typing "git" suggests
        /// "git status".
        /// </summary>
        private static readonly string[] BuiltInCommands = new[]
        {
            "cls", "clear", "dir", "cd ..", "cd \\", "copy", "move", "del", "mkdir", "rmdir", "ipconfig /all", "ping 8.8.8.8", "ping google.com", 
            "nslookup", "netstat -ano", "tasklist", "taskkill /F /IM", "powershell", "cmd.exe", "dotnet build", "dotnet test", "dotnet run", 
            "dotnet publish -c Release", "git status", "git diff", "git log --oneline", "git pull", "git push", "git commit -m \"\"", "git add .", 
            "git branch", "ssh", "explorer .", "systeminfo", "whoami", "hostname", "curl -I", "help", "exit"
        };

        private void TxtCommand_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSuggestion();
        }

        private string _currentSuggestion = "";

        /// <summary>
        /// Searches history from the newest entry backwards, then the built-in list,
        /// case-insensitively. A match must be strictly longer than the input, so an exact match
        /// shows nothing. Example: input "git s" with no history yields "git status" and the tail
        /// "tatus".
        /// </summary>
        private void UpdateSuggestion()
        {
            string input = TxtCommand.Text;
            TxtSuggestion.Inlines.Clear();
            _currentSuggestion = "";

            if (string.IsNullOrEmpty(input)) return;

            // 1. Zkusíme najít v historii
            string? historyMatch = null;
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                string hist = _history[i];
                if (hist.Length > input.Length && hist.StartsWith(input, StringComparison.OrdinalIgnoreCase))
                {
                    historyMatch = hist;
                    break;
                }
            }

            // 2. Pokud není v historii, zkusíme vestavěné příkazy
            if (historyMatch == null)
            {
                foreach (var builtIn in BuiltInCommands)
                {
                    if (builtIn.Length > input.Length && builtIn.StartsWith(input, StringComparison.OrdinalIgnoreCase))
                    {
                        historyMatch = builtIn;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(historyMatch))
            {
                _currentSuggestion = historyMatch;
                string suggestedTail = historyMatch.Substring(input.Length);

                // The typed prefix is transparent and only takes up width, so the grey tail
                // appears right after the text the user typed.
                var prefixRun = new Run(input) { Foreground = Brushes.Transparent };
                TxtSuggestion.Inlines.Add(prefixRun);

                var suffixRun = new Run(suggestedTail) { Foreground = new SolidColorBrush(Color.FromRgb(142, 158, 181)) }; 
                TxtSuggestion.Inlines.Add(suffixRun);
            }
        }

        /// <summary>
        /// Handled in the preview phase so the TextBox does not first move the caret (Right) or
        /// focus (Tab). Right accepts only when the caret is at the end, while Tab accepts from
        /// anywhere. Accepting replaces the typed text with the stored casing.
        /// </summary>
        private void TxtCommand_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right)
            {
                if (!string.IsNullOrEmpty(_currentSuggestion) && TxtCommand.CaretIndex == TxtCommand.Text.Length)
                {
                    TxtCommand.Text = _currentSuggestion;
                    TxtCommand.CaretIndex = TxtCommand.Text.Length;
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Tab)
            {
                if (!string.IsNullOrEmpty(_currentSuggestion))
                {
                    TxtCommand.Text = _currentSuggestion;
                    TxtCommand.CaretIndex = TxtCommand.Text.Length;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Up starts at the newest entry and stops at index 0. Down past the newest entry clears
        /// the box and resets the index to -1, and Down does nothing when not browsing. Setting
        /// Text raises TextChanged, which refreshes the suggestion.
        /// </summary>
        private async void TxtCommand_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await ExecuteCurrentCommandAsync();
            }
            else if (e.Key == Key.Up)
            {
                if (_history.Count > 0)
                {
                    if (_historyIndex == -1)
                    {
                        _historyIndex = _history.Count - 1;
                    }
                    else if (_historyIndex > 0)
                    {
                        _historyIndex--;
                    }
                    
                    TxtCommand.Text = _history[_historyIndex];
                    TxtCommand.CaretIndex = TxtCommand.Text.Length;
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Down)
            {
                if (_history.Count > 0 && _historyIndex != -1)
                {
                    if (_historyIndex < _history.Count - 1)
                    {
                        _historyIndex++;
                        TxtCommand.Text = _history[_historyIndex];
                        TxtCommand.CaretIndex = TxtCommand.Text.Length;
                    }
                    else
                    {
                        _historyIndex = -1;
                        TxtCommand.Text = "";
                    }
                    e.Handled = true;
                }
            }
            // Allow Ctrl+C to send break to SSH
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                // Only intercepted while connected; otherwise the key press is left unhandled.
                if (_sshService != null && _sshService.IsConnected)
                {
                    await _sshService.SendCommandAsync("\x03"); // ASCII End of Text
                    AppendOutput("^C\n");
                    e.Handled = true;
                }
            }
        }

        private async void BtnExecute_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteCurrentCommandAsync();
        }

        private async System.Threading.Tasks.Task ExecuteCurrentCommandAsync()
        {
            string cmd = TxtCommand.Text;
            // Empty input is ignored when no service is held; with a service, the empty line still
            // goes on to be sent.
            if (string.IsNullOrWhiteSpace(cmd) && _sshService == null) return;

            TxtCommand.Clear();
            TxtSuggestion.Inlines.Clear();
            _currentSuggestion = "";
            _historyIndex = -1;

            if (!string.IsNullOrWhiteSpace(cmd))
            {
                // Remove and then Add moves a repeated command to the end, so the list holds no
                // duplicates and the newest command is last; the oldest entry is dropped past 100.
                _history.Remove(cmd);
                _history.Add(cmd);
                if (_history.Count > 100)
                {
                    _history.RemoveAt(0);
                }
                SaveHistory();
            }

            if (_sshService != null && _sshService.IsConnected)
            {
                // Send to remote SSH session directly
                await _sshService.SendCommandAsync(cmd);
            }
            else
            {
                // Run local command (cmd.exe on Windows)
                AppendOutput($"{TxtPrompt.Text} {cmd}\n");

                // Each command runs in a new shell, so a change of folder is made here and kept
                // for the commands that follow.
                var cd = System.Text.RegularExpressions.Regex.Match(cmd.Trim(), @"^(?:cd|chdir)(?:\s+/d)?(?:\s+|(?=[\\.]))(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Matches "cd" or "chdir", an optional "/d", then whitespace or a directly
                // attached backslash or dot, as in "cd..". A bare "cd" fails the match and runs in
                // cmd.exe, which prints the current folder.
                if (cd.Success)
                {
                    // Path.Combine returns a rooted argument unchanged, so "cd D:\x" switches
                    // drives. Example: from C:\Users, "cd .." resolves to C:\. Surrounding quotes
                    // are trimmed first.
                    string target = Path.GetFullPath(Path.Combine(Directory.Exists(WorkingDirectory) ? WorkingDirectory : @"C:\", cd.Groups[1].Value.Trim().Trim('"')));
                    if (Directory.Exists(target)) WorkingDirectory = target;
                    else AppendOutput("[Chyba]: Systém nemůže nalézt uvedenou cestu.\n");
                    AppendOutput("\n");
                    return;
                }
                
                // Runs on a pool thread because the reads below block until the process closes its
                // pipes; the UI thread stays free while it awaits.
                await System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = "/c " + cmd,
                            WorkingDirectory = Directory.Exists(WorkingDirectory) ? WorkingDirectory : @"C:\",
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };

                        // Process.Start can return null, in which case nothing is printed. Output
                        // appears only after the process exits, so a long-running command shows
                        // nothing until it finishes.
                        using var process = Process.Start(psi);
                        if (process != null)
                        {
                            // Stderr is read while stdout is, so a process that fills the stderr pipe
                            // first cannot stall; error text is always shown after all normal output.
                            var errRead = process.StandardError.ReadToEndAsync();
                            string outText = process.StandardOutput.ReadToEnd();
                            string errText = await errRead;
                            process.WaitForExit();

                            Dispatcher.Invoke(() =>
                            {
                                if (!string.IsNullOrEmpty(outText)) AppendOutput(outText);
                                if (!string.IsNullOrEmpty(errText)) AppendOutput("[Chyba]: " + errText);
                                AppendOutput("\n");
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Start failures, such as a missing cmd.exe, are reported in the output
                        // instead of escaping the async void caller.
                        Dispatcher.Invoke(() => AppendOutput("[Výjimka]: " + ex.Message + "\n"));
                    }
                });
            }
        }

        /// <summary>
        /// With a service, the profile goes to the service's static launcher; without one, a
        /// visible local cmd.exe opens through the shell in the working folder, and any failure is
        /// ignored.
        /// </summary>
        private void BtnOpenExternalCli_Click(object sender, RoutedEventArgs e)
        {
            if (_sshService != null)
            {
                SshTerminalService.LaunchExternalCli(_sshService.Profile);
            }
            else
            {
                // Open local cmd.exe external console
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        WorkingDirectory = Directory.Exists(WorkingDirectory) ? WorkingDirectory : @"C:\",
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch { }
            }
        }

        /// <summary>
        /// Clears only the visible output and suggestion; the command history and the SSH
        /// subscription are kept.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            TxtOutput.Clear();
            TxtSuggestion.Inlines.Clear();
            _currentSuggestion = "";
        }

        private void BtnDetach_Click(object sender, RoutedEventArgs e)
        {
            if (IsDetached)
            {
                DockRequested?.Invoke();
            }
            else
            {
                DetachRequested?.Invoke();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// After this, the held service is dropped, so later commands take the local cmd.exe path.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _sshService?.Dispose();
                _sshService = null;
            }
            catch { }
        }
    }
}
