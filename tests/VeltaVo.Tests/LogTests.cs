/*
 * Checks that LogManager.Log drops lines stamped more than 24 hours ago while keeping newer lines,
 * undated lines and the new entry.
 */
using System;
using System.IO;
using VeltaVo.Core;
using Xunit;

namespace VeltaVo.Tests
{
    public class LogTests
    {
        [Fact]
        public void Log_PrunesLinesOlderThan24Hours()
        {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
            // Builds stamps in the bracketed yyyy-MM-dd HH:mm:ss form used by the seeded lines.
            string stamp(double hoursAgo) => DateTime.Now.AddHours(-hoursAgo).ToString("yyyy-MM-dd HH:mm:ss");
            File.WriteAllLines(logPath, new[]
            {
                $"[{stamp(25)}] old line",
                $"[{stamp(23)}] recent line",
                "   at a stack trace line with no date",
            });

            LogManager.Log("new line");

            string log = File.ReadAllText(logPath);
            Assert.DoesNotContain("old line", log);
            Assert.Contains("recent line", log);
            Assert.Contains("stack trace line", log);
            Assert.Contains("] new line", log);
        }
    }
}
