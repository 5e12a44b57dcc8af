using System;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;

namespace CYNOVIA.Core.Services
{
    public static partial class HardwareAccelerationHelper
    {
        /// <summary>
        /// Reads the first video controller through WMI. Without one the GPU is reported as not
        /// available and the default name stays.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void DetectGpuInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                string? name = searcher.Get().Cast<ManagementObject>()
                    .Select(o => o["Name"]?.ToString())
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
                IsGpuAvailable = name != null;
                if (name != null) GpuName = name + " (DirectX)";
            }
            catch
            {
                IsGpuAvailable = false;
            }
        }
    }
}
