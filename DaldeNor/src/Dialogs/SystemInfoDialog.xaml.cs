/*
 * Shows a snapshot of operating system, CPU, physical disk, drive and network adapter details,
 * plus CPU, memory and uptime readings that refresh every second. After the window loads,
 * LoadStaticInfo takes one SystemInfoReport and maps its records into the three display classes
 * bound to the lists. A DispatcherTimer then calls UpdateRealtimeMetrics until the window closes.
 * The copy button builds a plain-text report from the on-screen values and fresh SystemInfoService
 * queries, then puts it on the clipboard.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using System.Linq;
using System.Windows.Threading;
using System.Text;
using CYNOVIA.Core.Services;

namespace DaldeNor.Dialogs
{
    /// <summary>
    /// Physical disk details turned into ready-made strings, so the list shows placeholders instead
    /// of zero sizes or blank serials.
    /// </summary>
    public class PhysicalDiskDisplayItem
    {
        public string Model { get; set; } = string.Empty;
        public string MediaType { get; set; } = string.Empty;
        public string InterfaceType { get; set; } = string.Empty;
        public string HealthStatus { get; set; } = string.Empty;
        public string PowerOnTimeFormatted { get; set; } = string.Empty;
        public string TemperatureFormatted { get; set; } = string.Empty;
        public string SizeFormatted { get; set; } = string.Empty;
        public string SerialNumberFormatted { get; set; } = string.Empty;
        public string SmartStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// One logical drive with byte counts already formatted as text.
    /// </summary>
    public class DiskDisplayItem
    {
        public string Name { get; set; } = string.Empty;
        public string VolumeLabel { get; set; } = string.Empty;
        public string DriveType { get; set; } = string.Empty;
        public string FileSystem { get; set; } = string.Empty;
        public string TotalBytes { get; set; } = string.Empty;
        public string FreeBytes { get; set; } = string.Empty;
        public string UsedBytes { get; set; } = string.Empty;
        /// <summary>
        /// The only numeric field, holding the service's usage percentage unchanged.
        /// </summary>
        public double UsagePercent { get; set; }
    }

    /// <summary>
    /// A network adapter, with each address list joined into one comma-separated string or a
    /// placeholder when empty.
    /// </summary>
    public class AdapterDisplayItem
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public string Ipv4 { get; set; } = string.Empty;
        public string Netmask { get; set; } = string.Empty;
        public string Ipv6 { get; set; } = string.Empty;
        public string Gateways { get; set; } = string.Empty;
        public string Dns { get; set; } = string.Empty;
    }

    public partial class SystemInfoDialog : Window
    {
        /// <summary>
        /// Drives the live metrics; it is started in Loaded and stopped in Closed.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The most recent report from LoadStaticInfo, replaced on every refresh.
        /// </summary>
        private SystemInfoReport? _lastReport;

        public SystemInfoDialog()
        {
            InitializeComponent();

            // A DispatcherTimer ticks on the UI thread, so the tick handler can set control values
            // directly.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.0)
            };
            _timer.Tick += (s, e) => UpdateRealtimeMetrics();

            // Static data is loaded first, one metrics reading is taken right away so the fields
            // are not empty for the first second, and only then does the timer start.
            Loaded += (s, e) =>
            {
                LoadStaticInfo();
                UpdateRealtimeMetrics();
                _timer.Start();
            };

            // Stopping the timer ends the ticks once the window has closed.
            Closed += (s, e) => _timer.Stop();
        }

        /// <summary>
        /// Asks the service for a full report and rebuilds all three list sources; BtnRefresh_Click
        /// calls it again to reload everything.
        /// </summary>
        private void LoadStaticInfo()
        {
            // Kept in a field as well, although the copy report runs its own fresh queries.
            _lastReport = SystemInfoService.GetSystemInfo();

            TxtOsName.Text = _lastReport.OsDescription;
            TxtOsArch.Text = _lastReport.OsArchitecture;
            TxtHostName.Text = _lastReport.ComputerName;
            TxtUserName.Text = _lastReport.UserName;
            
            TxtCpuModel.Text = $"CPU: {_lastReport.CpuName}";
            // The label text is part of the value, so the copy report repeats it after its own
            // caption.
            TxtCpuCores.Text = $"Jádra / Vlákna: {_lastReport.CpuCores}";

            // Fyzické disky & SMART
            var physicalItems = _lastReport.PhysicalDisks.Select(p => new PhysicalDiskDisplayItem
            {
                Model = p.Model,
                MediaType = p.MediaType,
                InterfaceType = p.InterfaceType,
                HealthStatus = p.HealthStatus,
                PowerOnTimeFormatted = p.PowerOnTimeFormatted,
                TemperatureFormatted = p.TemperatureFormatted,
                SizeFormatted = p.SizeBytes > 0 ? SystemInfoService.FormatBytes(p.SizeBytes) : "Neznámá",
                SerialNumberFormatted = string.IsNullOrWhiteSpace(p.SerialNumber) ? "--" : p.SerialNumber,
                SmartStatus = p.SmartStatus
            }).ToList();
            // Each call assigns a new list, which replaces the earlier rows.
            ListPhysicalDisks.ItemsSource = physicalItems;

            // Jednotky a oddíly
            var diskItems = _lastReport.Disks.Select(d => new DiskDisplayItem
            {
                Name = d.Name,
                VolumeLabel = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "" : $"({d.VolumeLabel})",
                DriveType = d.DriveType,
                FileSystem = d.FileSystem,
                TotalBytes = SystemInfoService.FormatBytes(d.TotalBytes),
                FreeBytes = SystemInfoService.FormatBytes(d.FreeBytes),
                UsedBytes = SystemInfoService.FormatBytes(d.UsedBytes),
                UsagePercent = d.UsagePercent
            }).ToList();
            // Drives that are not ready are listed too, with whatever values the service reports
            // for them.
            ListDisks.ItemsSource = diskItems;

            // Síťové adaptéry
            var adapterItems = _lastReport.NetworkAdapters.Select(a => new AdapterDisplayItem
            {
                Name = a.Name,
                Description = a.Description,
                Type = a.Type,
                Status = a.Status,
                MacAddress = a.MacAddress,
                Ipv4 = a.Ipv4Addresses.Count > 0 ? string.Join(", ", a.Ipv4Addresses) : "Nenastavena",
                Netmask = a.SubnetMasks.Count > 0 ? string.Join(", ", a.SubnetMasks) : "Není",
                Ipv6 = a.Ipv6Addresses.Count > 0 ? string.Join(", ", a.Ipv6Addresses) : "Není",
                Gateways = a.Gateways.Count > 0 ? string.Join(", ", a.Gateways) : "Není",
                Dns = a.DnsServers.Count > 0 ? string.Join(", ", a.DnsServers) : "Není"
            }).ToList();
            // Adapter strings use the same placeholders as the copy report.
            ListAdapters.ItemsSource = adapterItems;
        }

        /// <summary>
        /// Called once per timer tick; any exception while reading or formatting is swallowed, and
        /// the fields keep their previous values.
        /// </summary>
        private void UpdateRealtimeMetrics()
        {
            try
            {
                // CPU zatížení
                double cpu = SystemInfoService.GetCpuUsage();
                PbCpu.Value = cpu;
                TxtCpuPercent.Text = $"{cpu:0.0} %";

                // RAM
                var (totalPhys, availPhys, usedPercent) = SystemInfoService.GetMemoryStatus();
                // The guard stops the unsigned subtraction from wrapping around: with 16 GiB total
                // and 4 GiB free this gives 12 GiB, and if free is equal to or above total it
                // gives 0.
                ulong usedPhys = totalPhys > availPhys ? totalPhys - availPhys : 0;
                // The bar and percentage label use the service's own percentage, not one computed
                // from the two byte counts.
                PbRam.Value = usedPercent;
                TxtRamPercent.Text = $"{usedPercent:0} %";
                TxtRamUsedTotal.Text = $"Využití: {SystemInfoService.FormatBytes(usedPhys)} / {SystemInfoService.FormatBytes(totalPhys)}";
                TxtRamAvail.Text = $"Volná paměť: {SystemInfoService.FormatBytes(availPhys)}";

                // Uptime
                var uptimeSpan = TimeSpan.FromMilliseconds(Environment.TickCount64);
                // TickCount64 counts milliseconds since system start; for example 90,061,000 ms
                // shows as "1 dní, 01:01:01".
                TxtUptime.Text = $"{uptimeSpan.Days} dní, {uptimeSpan.Hours:D2}:{uptimeSpan.Minutes:D2}:{uptimeSpan.Seconds:D2}";
            }
            catch
            {
                // Potichu ignorujeme chyby snímání
            }
        }

        /// <summary>
        /// Reloads the static lists and takes one metrics reading without waiting for the next
        /// tick.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadStaticInfo();
            UpdateRealtimeMetrics();
        }

        /// <summary>
        /// The header, CPU and RAM lines copy what the text blocks show now; the disk and adapter
        /// sections query SystemInfoService again at copy time.
        /// </summary>
        private void BtnCopyReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("==================================================");
                sb.AppendLine("         TORSAVEX COMMANDER – SYSTÉMOVÝ REPORT      ");
                sb.AppendLine("==================================================");
                sb.AppendLine($"Datum a čas:          {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"Počítač:              {Environment.MachineName}");
                sb.AppendLine($"Přihlášený uživatel:  {Environment.UserName}");
                sb.AppendLine($"Operační systém:      {TxtOsName.Text} ({TxtOsArch.Text})");
                sb.AppendLine($"Doba běhu (Uptime):   {TxtUptime.Text}");
                sb.AppendLine();

                sb.AppendLine("--- PROCESOR (CPU) & PAMĚŤ (RAM) ---");
                sb.AppendLine($"Model CPU:            {TxtCpuModel.Text}");
                sb.AppendLine($"Jádra / Vlákna:       {TxtCpuCores.Text}");
                sb.AppendLine($"Aktuální zátěž CPU:   {TxtCpuPercent.Text}");
                sb.AppendLine($"Operační paměť:       {TxtRamUsedTotal.Text} ({TxtRamPercent.Text})");
                sb.AppendLine();

                sb.AppendLine("--- FYZICKÉ DISKY & SMART DIAGNOSTIKA ---");
                // Unlike the on-screen list, an empty serial number is written as-is here, without
                // the "--" placeholder.
                foreach (var p in SystemInfoService.GetPhysicalDisks())
                {
                    sb.AppendLine($"Disk #{p.Index}: {p.Model} [{p.MediaType}, {p.InterfaceType}]");
                    sb.AppendLine($"  Stav disku & SMART:  {p.HealthStatus} ({p.SmartStatus})");
                    sb.AppendLine($"  Doba běhu:           {p.PowerOnTimeFormatted}");
                    sb.AppendLine($"  Teplota:             {p.TemperatureFormatted}");
                    sb.AppendLine($"  Kapacita:            {(p.SizeBytes > 0 ? SystemInfoService.FormatBytes(p.SizeBytes) : "Neznámá")}");
                    sb.AppendLine($"  Sériové číslo:       {p.SerialNumber}");
                    sb.AppendLine();
                }

                sb.AppendLine("--- DISKOVÉ JEDNOTKY & ODDÍLY ---");
                foreach (var d in SystemInfoService.GetDisks())
                {
                    // Drives that are not ready get a short line without sizes.
                    if (d.IsReady)
                    {
                        sb.AppendLine($"Jednotka {d.Name} [{d.VolumeLabel}] ({d.DriveType}, {d.FileSystem}): Volno {SystemInfoService.FormatBytes(d.FreeBytes)} z {SystemInfoService.FormatBytes(d.TotalBytes)} ({d.UsagePercent:0.0} % zaplněno)");
                    }
                    else
                    {
                        sb.AppendLine($"Jednotka {d.Name} ({d.DriveType}): nepřipraveno");
                    }
                }
                sb.AppendLine();

                sb.AppendLine("--- SÍŤOVÁ ROZHRANÍ & IP ADRESY ---");
                foreach (var a in SystemInfoService.GetNetworkAdapters())
                {
                    sb.AppendLine($"Adaptér: {a.Name} ({a.Description})");
                    sb.AppendLine($"  Stav:     {a.Status} ({a.Type})");
                    sb.AppendLine($"  MAC:      {a.MacAddress}");
                    sb.AppendLine($"  IPv4:     {(a.Ipv4Addresses.Count > 0 ? string.Join(", ", a.Ipv4Addresses) : "Nenastavena")}");
                    sb.AppendLine($"  Maska:    {(a.SubnetMasks.Count > 0 ? string.Join(", ", a.SubnetMasks) : "Není")}");
                    sb.AppendLine($"  IPv6:     {(a.Ipv6Addresses.Count > 0 ? string.Join(", ", a.Ipv6Addresses) : "Není")}");
                    sb.AppendLine($"  Brána:    {(a.Gateways.Count > 0 ? string.Join(", ", a.Gateways) : "Není")}");
                    sb.AppendLine($"  DNS:      {(a.DnsServers.Count > 0 ? string.Join(", ", a.DnsServers) : "Není")}");
                    sb.AppendLine();
                }

                // Any failure while building the text or writing to the clipboard goes to the
                // catch below.
                Clipboard.SetText(sb.ToString());
                CyberMessageBox.Show(this, "Systémový report byl úspěšně zkopírován do schránky.", "Kopírování dokončeno", CyberDialogType.Info);
            }
            catch (Exception ex)
            {
                // Shows the exception message in an error dialog; the clipboard is left as it was.
                CyberMessageBox.Show(this, $"Nepodařilo se zkopírovat report: {ex.Message}", "Chyba", CyberDialogType.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
