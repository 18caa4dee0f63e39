using System;
using System.Collections.Generic;
using System.IO;

namespace GardeVioService
{
    /// <summary>
    /// Service log: timestamped lines appended to GardeVioService.log in ProgramData\GardeVio,
    /// the file the app's About tab opens. Safe to call from any thread; a failed write is dropped.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static string LogFilePath
        {
            get
            {
                string programData = Environment.GetEnvironmentVariable("ProgramData")
                    ?? @"C:\ProgramData";
                return Path.Combine(programData, "GardeVio", "GardeVioService.log");
            }
        }

        public static void Log(string message)
        {
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            lock (_lock)
            {
                try
                {
                    string path = LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>Returns the last <paramref name="count"/> lines of the log, oldest first.</summary>
        public static List<string> GetRecentLogs(int count)
        {
            lock (_lock)
            {
                try
                {
                    string path = LogFilePath;
                    if (!File.Exists(path)) return new List<string>();
                    var lines = File.ReadAllLines(path);
                    int start = Math.Max(0, lines.Length - count);
                    return new List<string>(new ArraySegment<string>(lines, start, lines.Length - start));
                }
                catch (Exception ex)
                {
                    return new List<string> { $"Failed to read service log: {ex.Message}" };
                }
            }
        }
    }
}
