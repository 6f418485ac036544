/*
 * Checks three LogService behaviours against a throwaway config directory: a plain entry lands in
 * the day's .txt file, a verbose entry goes only to the "-verbose" file, and once the day file
 * reaches the size cap the next entry goes to a ".1" file. The environment variable and the size
 * cap are global, so both are saved first and restored in the finally block.
 */
using System;
using System.IO;
using MelreTor.Core.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreTor.Tests
{
    public class LogServiceTests
    {
        [Fact]
        public void Log_AppendsToTheDaysFile_VerboseToItsOwn_AndRotatesWhenFull()
        {
            var oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var oldMax = LogService.MaxLogFileSizeBytes;
            var home = Path.Combine(Path.GetTempPath(), "melretor-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // Set before any LogService call, so every path the test reads sits under the
            // temporary home.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            try
            {
                var day = Path.Combine(LogService.LogDirectory, DateTime.Now.ToString("ddd MMM dd yyyy"));

                LogService.Log("Import", "first line");
                var line = Assert.Single(File.ReadAllLines(day + ".txt"));
                Assert.Matches(@"^\(\d{1,2}:\d{2}:\d{2} .*\) Import: first line$", line);

                LogService.Log("Import", "verbose line", verbose: true);
                Assert.EndsWith("Import: verbose line", Assert.Single(File.ReadAllLines(day + "-verbose.txt")));
                // Still one line, so the verbose entry never reached the plain file.
                Assert.Single(File.ReadAllLines(day + ".txt"));

                // A cap equal to the file's current length makes it count as full, so the next
                // plain entry is written to ".1" instead.
                LogService.MaxLogFileSizeBytes = new FileInfo(day + ".txt").Length;
                LogService.Log("Import", "rotated line");
                Assert.Single(File.ReadAllLines(day + ".txt"));
                Assert.EndsWith("Import: rotated line", Assert.Single(File.ReadAllLines(day + ".1.txt")));
            }
            finally
            {
                LogService.MaxLogFileSizeBytes = oldMax;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
                Directory.Delete(home, true);
            }
        }
    }
}
