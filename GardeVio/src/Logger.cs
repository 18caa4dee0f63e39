using System;
using System.IO;

namespace GardeVio
{
    /// <summary>
    /// The app's debug log: timestamped lines appended to GardeVio.log under %AppData%\GardeVio,
    /// written only while debug logging is switched on. Safe to call from any thread; a failed
    /// write is dropped so logging never breaks the caller.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static bool IsEnabled { get; set; }

        public static string LogFilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GardeVio", "GardeVio.log");

        /// <summary>The service's own log file (written by the GardeVio service).</summary>
        public static string ServiceLogFilePath => GardeVioService.Logger.LogFilePath;

        public static void Log(string message)
        {
            if (!IsEnabled) return;
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>
        /// Moves the log to GardeVio.log.1 (replacing an older one) once it is larger than
        /// <paramref name="maxBytes"/>, so the next line starts a fresh file.
        /// </summary>
        public static void RollLogIfNeeded(long maxBytes)
        {
            lock (_lock)
            {
                try
                {
                    var info = new FileInfo(LogFilePath);
                    if (!info.Exists || info.Length <= maxBytes) return;
                    string rolled = LogFilePath + ".1";
                    if (File.Exists(rolled)) File.Delete(rolled);
                    File.Move(LogFilePath, rolled);
                }
                catch { }
            }
        }
    }
}
