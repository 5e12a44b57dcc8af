/*
 * Lists the serial ports plus two fixed LPT entries and turns the selected entry into a live
 * terminal. Selecting a COM entry tears down the previous port, opens the new one at 9600 baud
 * 8-N-1 with DTR and RTS on, and starts a 300 ms timer that shows the modem line states. Incoming
 * data arrives on a worker thread and is posted to the UI thread. LPT entries open nothing, and
 * sending to them only writes a line to the terminal. CloseActivePort is the shared teardown used
 * on refresh, on reselection and when the window closes, and _activePort is the state they share.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace DaldeNor.Dialogs
{
    public partial class PortDiagnosticsDialog : Window
    {
        /// <summary>
        /// Set by OpenPort and cleared by CloseActivePort; a port whose Open threw stays assigned,
        /// so handlers check IsOpen as well as null.
        /// </summary>
        private SerialPort? _activePort;
        /// <summary>
        /// Runs only after a COM port has opened successfully.
        /// </summary>
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer();

        public PortDiagnosticsDialog()
        {
            InitializeComponent();
            _pollTimer.Interval = TimeSpan.FromMilliseconds(300);
            _pollTimer.Tick += PollTimer_Tick;
            // Fills the list and selects the first entry, which raises SelectionChanged and opens
            // that entry straight away.
            RefreshPorts();
            // Releases the port when the window closes, however it is closed.
            this.Closing += (s, e) => CloseActivePort();
        }

        private void RefreshPorts()
        {
            // The port is closed before Items.Clear; clearing resets the selection to null, and
            // the is-string check in the selection handler then ignores it.
            CloseActivePort();
            ListPorts.Items.Clear();

            // Distinct drops repeated names, and OrderBy sorts them as text, so COM10 comes before
            // COM3.
            var serialPorts = SerialPort.GetPortNames().Distinct().OrderBy(p => p);
            foreach (var port in serialPorts)
            {
                ListPorts.Items.Add($"COM: {port}");
            }

            // The LPT entries are always appended, so the list is never empty and the first entry
            // gets selected.
            ListPorts.Items.Add("LPT: LPT1 (0x378)");
            ListPorts.Items.Add("LPT: LPT2 (0x278)");

            if (ListPorts.Items.Count > 0)
            {
                ListPorts.SelectedIndex = 0;
            }
        }

        private void ListPorts_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ListPorts.SelectedItem is string selected)
            {
                OpenPort(selected);
            }
        }

        private void OpenPort(string portEntry)
        {
            // Each selection replaces the previous port, so at most one port is open.
            CloseActivePort();
            TxtSelectedPortName.Text = portEntry;
            TxtTerminalOutput.Clear();

            if (portEntry.StartsWith("COM: ", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "COM: COM3" loses its 5-character prefix and becomes "COM3".
                string comName = portEntry.Substring(5).Trim();
                try
                {
                    _activePort = new SerialPort(comName, 9600, Parity.None, 8, StopBits.One)
                    {
                        DtrEnable = true,
                        RtsEnable = true,
                        ReadTimeout = 200,
                        WriteTimeout = 500
                    };
                    // The handler is attached before Open so data arriving right after opening is
                    // not missed.
                    _activePort.DataReceived += ActivePort_DataReceived;
                    _activePort.Open();
                    TxtPortDetails.Text = "Stav: Otevřen a aktivní (9600 baud, 8-N-1, DTR/RTS Enabled)";
                    // The pin display starts only after Open succeeded; on an exception only the
                    // status text changes.
                    _pollTimer.Start();
                }
                catch (Exception ex)
                {
                    TxtPortDetails.Text = $"Stav: Nelze otevřít ({ex.Message})";
                }
            }
            else
            {
                TxtPortDetails.Text = "Stav: Paralelní port (LPT režim emulace)";
            }
        }

        /// <summary>
        /// Runs on a serial-port worker thread, so the text box is updated through the Dispatcher,
        /// without waiting: closing the port on the UI thread waits for this handler to end.
        /// </summary>
        private void ActivePort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (_activePort != null && _activePort.IsOpen)
                {
                    // ReadExisting takes whatever is buffered, and the string is captured before
                    // it is posted, so the UI append does not touch the port.
                    string data = _activePort.ReadExisting();
                    Dispatcher.InvokeAsync(() =>
                    {
                        TxtTerminalOutput.AppendText("[PŘIJATO] " + data + "\n");
                        TxtTerminalOutput.ScrollToEnd();
                    });
                }
            }
            catch { }
        }

        private void PollTimer_Tick(object? sender, EventArgs e)
        {
            // CTS, DSR and CD are read from the line, while DTR and RTS show the port's own
            // settings.
            if (_activePort != null && _activePort.IsOpen)
            {
                try
                {
                    PinCTS.Text = "CTS: " + (_activePort.CtsHolding ? "HIGH (Active)" : "LOW");
                    PinDSR.Text = "DSR: " + (_activePort.DsrHolding ? "HIGH (Active)" : "LOW");
                    PinCD.Text = "CD: " + (_activePort.CDHolding ? "HIGH (Active)" : "LOW");
                    PinDTR.Text = "DTR: " + (_activePort.DtrEnable ? "ON" : "OFF");
                    PinRTS.Text = "RTS: " + (_activePort.RtsEnable ? "ON" : "OFF");
                }
                catch { }
            }
        }

        private void BtnSendData_Click(object sender, RoutedEventArgs e)
        {
            string text = TxtSendData.Text;
            // Empty input is ignored; WriteLine adds the port's NewLine after the text.
            if (string.IsNullOrEmpty(text)) return;

            if (_activePort != null && _activePort.IsOpen)
            {
                try
                {
                    _activePort.WriteLine(text);
                    TxtTerminalOutput.AppendText("[ODESLÁNO] " + text + "\n");
                    TxtTerminalOutput.ScrollToEnd();
                }
                catch (Exception ex)
                {
                    TxtTerminalOutput.AppendText($"[CHYBA ODESLÁNÍ] {ex.Message}\n");
                }
            }
            else
            {
                // Reached when no port is open, that is for an LPT entry or for a COM entry whose
                // Open failed.
                TxtTerminalOutput.AppendText("[LPT EMULACE] Testovací puls odeslán: " + text + "\n");
            }
        }

        private void CloseActivePort()
        {
            _pollTimer.Stop();
            if (_activePort != null)
            {
                try
                {
                    // Unsubscribing before Close stops further handler calls; exceptions are
                    // swallowed, so the field is always cleared afterwards.
                    _activePort.DataReceived -= ActivePort_DataReceived;
                    if (_activePort.IsOpen) _activePort.Close();
                    _activePort.Dispose();
                }
                catch { }
                _activePort = null;
            }
        }

        private void BtnRefreshPorts_Click(object sender, RoutedEventArgs e) => RefreshPorts();
        /// <summary>
        /// Close raises Closing, which releases the port.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
