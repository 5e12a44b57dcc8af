using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;

namespace DaldeNor.Dialogs
{
    /// <summary>
    /// Read-only display row for a physical disk; all values are preformatted strings, empty by
    /// default.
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
    /// Display row for a logical drive; sizes are kept as text for display, and only UsagePercent
    /// stays numeric.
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
        public double UsagePercent { get; set; }
    }

    /// <summary>
    /// Display row for a network adapter; every field is text, with empty meaning no value.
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
}
