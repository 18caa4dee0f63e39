using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GardeVio
{
    /// <summary>
    /// Gathers the system facts shown on the About tab and attached to alert emails, one group per
    /// AppSettings Attach* toggle. It uses APIs that work everywhere (Environment, DriveInfo,
    /// NetworkInterface, Screen, ComputerInfo) and WMI only for what nothing else gives (the
    /// graphics adapter); a value that cannot be read shows as "Unknown".
    /// </summary>
    public class SystemInfoCollector
    {
        private const string Unknown = "Unknown";

        /// <summary>Time since the system started, e.g. "3d 4h 12m".</summary>
        public string GetSystemUptime()
        {
            // TickCount counts milliseconds since start; as unsigned it covers 49.7 days.
            var uptime = TimeSpan.FromMilliseconds((uint)Environment.TickCount);
            return uptime.TotalDays >= 1
                ? $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m"
                : $"{uptime.Hours}h {uptime.Minutes}m";
        }

        /// <summary>
        /// The system-information section of an alert email (HTML): one table per group the
        /// settings ask for, or "" when none is enabled.
        /// </summary>
        public string BuildSystemInfoHtml(AppSettings settings)
        {
            var sb = new StringBuilder();
            if (settings.AttachOperatingSystemInfo) AppendGroup(sb, "Operating System", GetOperatingSystemInfo());
            if (settings.AttachSystemHardwareInfo) AppendGroup(sb, "System Hardware", GetSystemHardwareInfo());
            if (settings.AttachCpuMemoryInfo) AppendGroup(sb, "CPU & Memory", GetCpuMemoryInfo());
            if (settings.AttachStorageDrivesInfo) AppendGroup(sb, "Storage Drives", GetStorageDrivesInfo());
            if (settings.AttachDisplayGraphicsInfo) AppendGroup(sb, "Display & Graphics", GetDisplayGraphicsInfo());
            if (settings.AttachNetworkSystemActivityInfo) AppendGroup(sb, "Network & System Activity", GetNetworkSystemActivityInfo());
            return sb.ToString();
        }

        public List<KeyValuePair<string, string>> GetOperatingSystemInfo()
        {
            return new List<KeyValuePair<string, string>>
            {
                Pair("Operating system", GetOsName()),
                Pair("Version", Environment.OSVersion.VersionString),
                Pair("Architecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"),
                Pair("System folder", Environment.SystemDirectory),
                Pair(".NET runtime", Environment.Version.ToString())
            };
        }

        public List<KeyValuePair<string, string>> GetSystemHardwareInfo()
        {
            return new List<KeyValuePair<string, string>>
            {
                Pair("Computer name", Environment.MachineName),
                Pair("Domain", Environment.UserDomainName),
                Pair("Manufacturer", ReadBiosValue("SystemManufacturer")),
                Pair("Model", ReadBiosValue("SystemProductName"))
            };
        }

        public List<KeyValuePair<string, string>> GetCpuMemoryInfo()
        {
            var list = new List<KeyValuePair<string, string>>
            {
                Pair("Processor", GetProcessorName()),
                Pair("Logical processors", Environment.ProcessorCount.ToString())
            };
            try
            {
                var info = new Microsoft.VisualBasic.Devices.ComputerInfo();
                list.Add(Pair("Total memory", FormatBytes(info.TotalPhysicalMemory)));
                list.Add(Pair("Available memory", FormatBytes(info.AvailablePhysicalMemory)));
            }
            catch (Exception ex)
            {
                Logger.Log("[SystemInfoCollector] Memory info failed: " + ex.Message);
                list.Add(Pair("Total memory", Unknown));
            }
            return list;
        }

        public List<KeyValuePair<string, string>> GetStorageDrivesInfo()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)) continue;
                    list.Add(Pair(drive.Name,
                        $"{FormatBytes((ulong)drive.AvailableFreeSpace)} free of {FormatBytes((ulong)drive.TotalSize)} ({drive.DriveFormat})"));
                }
                catch (Exception ex)
                {
                    Logger.Log($"[SystemInfoCollector] Drive {drive.Name} skipped: {ex.Message}");
                }
            }
            if (list.Count == 0) list.Add(Pair("Drives", Unknown));
            return list;
        }

        public List<KeyValuePair<string, string>> GetDisplayGraphicsInfo()
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                foreach (var screen in Screen.AllScreens)
                    list.Add(Pair(screen.Primary ? "Primary display" : "Display",
                        $"{screen.Bounds.Width} x {screen.Bounds.Height}, {screen.BitsPerPixel}-bit"));
            }
            catch (Exception ex)
            {
                Logger.Log("[SystemInfoCollector] Screen info failed: " + ex.Message);
            }

            // The adapter name is only available through WMI.
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementObject mo in searcher.Get())
                        list.Add(Pair("Graphics adapter", mo["Name"]?.ToString() ?? Unknown));
            }
            catch (Exception ex)
            {
                Logger.Log("[SystemInfoCollector] Graphics adapter (WMI) failed: " + ex.Message);
                list.Add(Pair("Graphics adapter", Unknown));
            }
            return list;
        }

        public List<KeyValuePair<string, string>> GetNetworkSystemActivityInfo()
        {
            var list = new List<KeyValuePair<string, string>>
            {
                Pair("User", Environment.UserDomainName + "\\" + Environment.UserName),
                Pair("Uptime", GetSystemUptime())
            };
            try
            {
                list.Add(Pair("Running processes", Process.GetProcesses().Length.ToString()));
            }
            catch (Exception ex)
            {
                Logger.Log("[SystemInfoCollector] Process count failed: " + ex.Message);
            }
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var addresses = nic.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(a => a.Address.ToString());
                    list.Add(Pair(nic.Name, string.Join(", ", addresses) + $" ({nic.NetworkInterfaceType})"));
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[SystemInfoCollector] Network info failed: " + ex.Message);
            }
            return list;
        }

        /// <summary>The processor name Windows records under HKLM; "Unknown" where it is not there.</summary>
        public static string GetProcessorName()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    string name = key?.GetValue("ProcessorNameString") as string;
                    if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[SystemInfoCollector] Processor name failed: " + ex.Message);
            }
            return Unknown;
        }

        /// <summary>The Windows product name from the registry, else the runtime's OS description.</summary>
        public static string GetOsName()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string product = key?.GetValue("ProductName") as string;
                    if (!string.IsNullOrWhiteSpace(product)) return product;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[SystemInfoCollector] OS name failed: " + ex.Message);
            }
            return Environment.OSVersion.ToString();
        }

        public static string FormatBytes(ulong bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return $"{value:0.#} {units[unit]}";
        }

        private static string ReadBiosValue(string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    string value = key?.GetValue(name) as string;
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[SystemInfoCollector] BIOS value {name} failed: {ex.Message}");
            }
            return Unknown;
        }

        private static KeyValuePair<string, string> Pair(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        private static void AppendGroup(StringBuilder sb, string title, List<KeyValuePair<string, string>> rows)
        {
            sb.Append("<h3>").Append(WebUtility.HtmlEncode(title)).Append("</h3><table cellpadding=\"4\">");
            foreach (var row in rows)
                sb.Append("<tr><td><b>").Append(WebUtility.HtmlEncode(row.Key)).Append("</b></td><td>")
                  .Append(WebUtility.HtmlEncode(row.Value)).Append("</td></tr>");
            sb.Append("</table>");
        }
    }
}
