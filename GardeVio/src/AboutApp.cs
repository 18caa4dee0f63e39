using System;
using System.IO;
using System.Linq;

namespace GardeVio
{
    /// <summary>The About tab's system summary.</summary>
    public static class AboutApp
    {
        /// <summary>Processor name, total memory, system drive space and OS name.</summary>
        public static (string processor, string ram, string disk, string osInfo) GetSystemInfo()
        {
            string processor = SystemInfoCollector.GetProcessorName();

            string ram;
            try
            {
                ram = SystemInfoCollector.FormatBytes(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory);
            }
            catch (Exception ex)
            {
                Logger.Log("[AboutApp] Memory info failed: " + ex.Message);
                ram = "Unknown";
            }

            string disk;
            try
            {
                string systemDir = string.IsNullOrEmpty(Environment.SystemDirectory) ? Environment.CurrentDirectory : Environment.SystemDirectory;
                string systemRoot = Path.GetPathRoot(systemDir);
                var drive = DriveInfo.GetDrives().FirstOrDefault(d => string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase));
                disk = drive != null && drive.IsReady
                    ? $"{SystemInfoCollector.FormatBytes((ulong)drive.AvailableFreeSpace)} free of {SystemInfoCollector.FormatBytes((ulong)drive.TotalSize)}"
                    : "Unknown";
            }
            catch (Exception ex)
            {
                Logger.Log("[AboutApp] Disk info failed: " + ex.Message);
                disk = "Unknown";
            }

            string osInfo = $"{SystemInfoCollector.GetOsName()} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})";
            return (processor, ram, disk, osInfo);
        }
    }
}
