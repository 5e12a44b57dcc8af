using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CYNOVIA.Core.Services
{
    public class PhysicalDiskInfo
    {
        public int Index { get; set; }
        public string Model { get; set; } = "";
        public string MediaType { get; set; } = "";
        public string InterfaceType { get; set; } = "";
        public string HealthStatus { get; set; } = "";
        public string SmartStatus { get; set; } = "Neznámý";
        public string PowerOnTimeFormatted { get; set; } = "Neznámá";
        public string TemperatureFormatted { get; set; } = "Neznámá";
        public ulong SizeBytes { get; set; }
        public string SerialNumber { get; set; } = "";
    }

    public class DiskInfo
    {
        public string Name { get; set; } = "";
        public bool IsReady { get; set; }
        public string VolumeLabel { get; set; } = "";
        public string DriveType { get; set; } = "";
        public string FileSystem { get; set; } = "";
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public long UsedBytes => TotalBytes - FreeBytes;
        public double UsagePercent => TotalBytes > 0 ? UsedBytes * 100.0 / TotalBytes : 0;
    }

    public class NetworkAdapterInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Type { get; set; } = "";
        public string Status { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public List<string> Ipv4Addresses { get; set; } = new();
        public List<string> SubnetMasks { get; set; } = new();
        public List<string> Ipv6Addresses { get; set; } = new();
        public List<string> Gateways { get; set; } = new();
        public List<string> DnsServers { get; set; } = new();
    }

    public class SystemInfoReport
    {
        public string OsDescription { get; set; } = "";
        public string OsArchitecture { get; set; } = "";
        public string ComputerName { get; set; } = "";
        public string UserName { get; set; } = "";
        public string CpuName { get; set; } = "";
        public string CpuCores { get; set; } = "";
        public List<PhysicalDiskInfo> PhysicalDisks { get; set; } = new();
        public List<DiskInfo> Disks { get; set; } = new();
        public List<NetworkAdapterInfo> NetworkAdapters { get; set; } = new();
    }

    /// <summary>
    /// The system information dialog's data. Drives and adapters come from .NET on any system;
    /// physical disks, the CPU name, CPU load and memory only from Windows (WMI and kernel32),
    /// and are empty or zero elsewhere.
    /// </summary>
    public static class SystemInfoService
    {
        private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static SystemInfoReport GetSystemInfo()
        {
            var report = new SystemInfoReport
            {
                OsDescription = RuntimeInformation.OSDescription,
                OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ComputerName = Environment.MachineName,
                UserName = Environment.UserName,
                CpuCores = Environment.ProcessorCount.ToString(),
                PhysicalDisks = GetPhysicalDisks(),
                Disks = GetDisks(),
                NetworkAdapters = GetNetworkAdapters()
            };
            if (IsWindows)
            {
                foreach (var cpu in Query("root\\CIMV2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor").Take(1))
                {
                    report.CpuName = cpu["Name"]?.ToString()?.Trim() ?? "";
                    report.CpuCores = $"{cpu["NumberOfCores"]} / {cpu["NumberOfLogicalProcessors"]}";
                }
            }
            return report;
        }

        [SupportedOSPlatform("windows")]
        private static List<ManagementObject> Query(string scope, string wql)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(scope, wql);
                return searcher.Get().Cast<ManagementObject>().ToList();
            }
            catch
            {
                return new List<ManagementObject>();
            }
        }

        /// <summary>
        /// Win32_DiskDrive, with the SMART verdict and the power-on hours (attribute 9) and
        /// temperature (attribute 194) the drive reports to WMI.
        /// </summary>
        public static List<PhysicalDiskInfo> GetPhysicalDisks()
        {
            var disks = new List<PhysicalDiskInfo>();
            if (!IsWindows) return disks;
            var predict = Query("root\\WMI", "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus");
            var data = Query("root\\WMI", "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData");
            foreach (var d in Query("root\\CIMV2", "SELECT Index, Model, MediaType, InterfaceType, Status, Size, SerialNumber, PNPDeviceID FROM Win32_DiskDrive"))
            {
                string pnp = d["PNPDeviceID"]?.ToString() ?? "";
                var disk = new PhysicalDiskInfo
                {
                    Index = Convert.ToInt32(d["Index"] ?? 0),
                    Model = d["Model"]?.ToString() ?? "",
                    MediaType = d["MediaType"]?.ToString() ?? "",
                    InterfaceType = d["InterfaceType"]?.ToString() ?? "",
                    HealthStatus = d["Status"]?.ToString() ?? "",
                    SizeBytes = Convert.ToUInt64(d["Size"] ?? 0UL),
                    SerialNumber = d["SerialNumber"]?.ToString()?.Trim() ?? ""
                };
                bool Matches(ManagementObject o) => pnp != "" && (o["InstanceName"]?.ToString() ?? "").StartsWith(pnp, StringComparison.OrdinalIgnoreCase);
                var status = predict.FirstOrDefault(Matches);
                if (status != null) disk.SmartStatus = (bool)status["PredictFailure"] ? "Hrozí selhání" : "OK";
                if (data.FirstOrDefault(Matches)?["VendorSpecific"] is byte[] smart)
                {
                    // 30 attributes of 12 bytes after a 2-byte version: id, flags (2), value, worst, raw (6).
                    for (int i = 2; i + 12 <= smart.Length; i += 12)
                    {
                        if (smart[i] == 9) disk.PowerOnTimeFormatted = $"{BitConverter.ToUInt32(smart, i + 5)} h";
                        if (smart[i] == 194) disk.TemperatureFormatted = $"{smart[i + 5]} °C";
                    }
                }
                disks.Add(disk);
            }
            return disks;
        }

        public static List<DiskInfo> GetDisks()
        {
            var disks = new List<DiskInfo>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                var disk = new DiskInfo { Name = drive.Name, DriveType = drive.DriveType.ToString() };
                try
                {
                    if (drive.IsReady)
                    {
                        disk.IsReady = true;
                        disk.VolumeLabel = drive.VolumeLabel;
                        disk.FileSystem = drive.DriveFormat;
                        disk.TotalBytes = drive.TotalSize;
                        disk.FreeBytes = drive.TotalFreeSpace;
                    }
                }
                catch { disk.IsReady = false; }
                disks.Add(disk);
            }
            return disks;
        }

        public static List<NetworkAdapterInfo> GetNetworkAdapters()
        {
            var adapters = new List<NetworkAdapterInfo>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var adapter = new NetworkAdapterInfo
                {
                    Name = nic.Name,
                    Description = nic.Description,
                    Type = nic.NetworkInterfaceType.ToString(),
                    Status = nic.OperationalStatus.ToString(),
                    MacAddress = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))
                };
                try
                {
                    var ip = nic.GetIPProperties();
                    foreach (var a in ip.UnicastAddresses)
                    {
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            adapter.Ipv4Addresses.Add(a.Address.ToString());
                            adapter.SubnetMasks.Add(a.IPv4Mask.ToString());
                        }
                        else if (a.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            adapter.Ipv6Addresses.Add(a.Address.ToString());
                        }
                    }
                    adapter.Gateways.AddRange(ip.GatewayAddresses.Select(g => g.Address.ToString()));
                    adapter.DnsServers.AddRange(ip.DnsAddresses.Select(d => d.ToString()));
                }
                catch { }
                adapters.Add(adapter);
            }
            return adapters;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length, MemoryLoad;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        private static long _lastIdle, _lastBusy;

        /// <summary>
        /// The processor load since the previous call, in percent; the first call measures from
        /// the start of the system.
        /// </summary>
        public static double GetCpuUsage()
        {
            if (!IsWindows || !GetSystemTimes(out long idle, out long kernel, out long user)) return 0;
            long total = kernel + user, idleDelta = idle - _lastIdle, totalDelta = total - _lastBusy;
            _lastIdle = idle;
            _lastBusy = total;
            return totalDelta > 0 ? Math.Clamp((totalDelta - idleDelta) * 100.0 / totalDelta, 0, 100) : 0;
        }

        public static (ulong Total, ulong Available, double UsedPercent) GetMemoryStatus()
        {
            if (!IsWindows) return (0, 0, 0);
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref status) ? (status.TotalPhys, status.AvailPhys, status.MemoryLoad) : (0, 0, 0);
        }

        public static string FormatBytes(long bytes) => Models.FileSystemItem.FormatBytes(bytes);

        public static string FormatBytes(ulong bytes) => Models.FileSystemItem.FormatBytes((long)Math.Min(bytes, long.MaxValue));
    }
}
