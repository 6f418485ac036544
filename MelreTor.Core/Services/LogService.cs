using System;
using System.IO;
using System.Linq;

namespace MelreTor.Core.Services
{
    public class LogService
    {
        public static long MaxLogFileSizeBytes { get; set; } = 10 * 1024 * 1024; // 10MB default
        public static int MaxLogAgeDays { get; set; } = 30; // Cleanup logs older than 30 days (configurable)
        public static int MaxRotationFiles { get; set; } = 5; // Max number of rotation files per day (e.g., .1, .2, etc.)

        public static string LogDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Smart Service CLOUD",
            "Logs"
        );

        public static void Log(string category, string message, bool verbose = false)
        {
            Log($"{category}: {message}", verbose);
        }

        public static void Log(string message, bool verbose = false)
        {
            var logDate = DateTime.Now;
            // Twelve-hour time with a culture-dependent AM/PM marker.
            var timeNow = logDate.ToString("h:mm:ss tt");
            var logStatement = $"({timeNow}) " + message;

            var logPath = LogDirectory;
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            // The day and month names follow the current culture; GetCurrentLogFileSize builds the
            // same string and must stay in step.
            string dateString = logDate.ToString("ddd MMM dd yyyy");
            var logFileName = GetLogFileName(logPath, dateString, verbose);
            File.AppendAllText(logFileName, logStatement + Environment.NewLine);

            // Periodically cleanup old logs (every ~100 calls to avoid overhead)
            if (DateTime.Now.Millisecond % 100 == 0)
            {
                // Runs only when the current millisecond is a multiple of 100, which is 10 of the
                // 1000 possible values, so cleanup cost is spread thinly over calls.
                CleanupOldLogFiles(logPath);
            }
        }

        private static string GetLogFileName(string logPath, string dateString, bool verbose = false)
        {
            if (verbose)
            {
                // Verbose lines go to their own file and have their own rotation numbers.
                dateString += "-verbose";
            }

            string logFileName = Path.Combine(logPath, dateString + ".txt");

            // Check if file exists and is within size limit
            if (!File.Exists(logFileName) || new FileInfo(logFileName).Length < MaxLogFileSizeBytes)
            {
                return logFileName;
            }

            // File is too large, find next available rotation suffix
            for (int i = 1; i <= MaxRotationFiles; i++)
            {
                var rotatedFileName = Path.Combine(logPath, $"{dateString}.{i}.txt");
                if (!File.Exists(rotatedFileName) || new FileInfo(rotatedFileName).Length < MaxLogFileSizeBytes)
                {
                    return rotatedFileName;
                }
            }

            // All rotation slots are full, reuse the last one
            return Path.Combine(logPath, $"{dateString}.{MaxRotationFiles}.txt");
        }

        private static void CleanupOldLogFiles(string logPath)
        {
            try
            {
                var cutoffDate = DateTime.Now.AddDays(-MaxLogAgeDays);
                var logFiles = Directory.GetFiles(logPath, "*.txt")
                    .Select(f => new FileInfo(f))
                    .Where(f => f.CreationTime < cutoffDate)
                    .ToList();

                foreach (var file in logFiles)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception)
                    {
                        // Silently ignore deletion failures - logging is best-effort
                    }
                }
            }
            catch (Exception)
            {
                // Silently ignore cleanup failures - logging is best-effort
            }
        }

        /// <summary>
        /// Manually trigger cleanup of old log files
        /// </summary>
        public static void CleanupLogs()
        {
            CleanupOldLogFiles(LogDirectory);
        }

        /// <summary>
        /// Get the size of the current log file in bytes
        /// </summary>
        public static long GetCurrentLogFileSize()
        {
            var logDate = DateTime.Now;
            string dateString = logDate.ToString("ddd MMM dd yyyy");
            // Only the main file counts; verbose and numbered files are left out.
            var logFileName = Path.Combine(LogDirectory, dateString + ".txt");

            if (!File.Exists(logFileName))
                return 0;

            return new FileInfo(logFileName).Length;
        }
    }
}
