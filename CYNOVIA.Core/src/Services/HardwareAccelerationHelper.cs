using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace CYNOVIA.Core.Services
{
    public static partial class HardwareAccelerationHelper
    {
        /// <summary>
        /// Checked once without the lock and again inside it, so concurrent callers run the setup
        /// only once. The flag is set only after the lock is held.
        /// </summary>
        private static bool _initialized = false;
        private static readonly object _initLock = new();

        public static int CpuLogicalCores => Environment.ProcessorCount;

        // Public read-only properties to reflect DirectX GPU acceleration status in UI Header and Settings
        public static string GpuName { get; private set; } = "GPU akcelerace (DirectX)";
        /// <summary>
        /// These defaults stay in place unless DetectGpuInfo changes them. That call is only made
        /// on Windows.
        /// </summary>
        public static bool IsGpuAvailable { get; private set; } = true;

        public static void Initialize()
        {
            if (_initialized) return;
            lock (_initLock)
            {
                if (_initialized) return;
                try
                {
                    // 1. Optimize ThreadPool limits to maximize CPU thread parallel processing.
                    // High minimum threads count enables instant instantiation of parallel worker tasks during multi-core scanners.
                    int minThreads = Math.Max(32, Environment.ProcessorCount * 4);
                    ThreadPool.SetMinThreads(minThreads, minThreads);
                    ThreadPool.SetMaxThreads(Math.Max(128, Environment.ProcessorCount * 16), Math.Max(128, Environment.ProcessorCount * 16));

                    // 2. Enable .NET Core 8 multi-core JIT compilation optimization profiles
                    try
                    {
                        string profileRoot = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".profile");
                        if (!System.IO.Directory.Exists(profileRoot)) System.IO.Directory.CreateDirectory(profileRoot);
                        System.Runtime.ProfileOptimization.SetProfileRoot(profileRoot);
                        System.Runtime.ProfileOptimization.StartProfile("AppMultiCore.profile");
                    }
                    catch { }

                    // 3. Detect GPU info when running on Windows
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        DetectGpuInfo();
                    }
                }
                catch { }
                // Set even when a step above failed, so a failed setup is not retried in this
                // process.
                _initialized = true;
            }
        }

        public static string GetHardwareStatusSummary()
        {
            return $"⚡ {CpuLogicalCores} CPU jader (Multi-core) • {GpuName}";
        }
    }
}
