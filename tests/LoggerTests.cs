/*
 * This test writes one entry of each kind through Logger into a fresh logs folder, then reads the
 * file back. It checks the file's timestamped name, that every line starts with a bracketed
 * timestamp, and the exact message text in order. The constructor writes a header framed by "="
 * rules with a "Started:" line.
 */
using System;
using System.IO;
using System.Linq;
using DWSpectrumCleanupTool.Utils;
using Xunit;

namespace CleanupUtils.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesATimestampedRunLog()
        {
            using var folder = new TempFolder();
            var logDirectory = Path.Combine(folder.Path, "logs");
            var rule = new string('=', 80);
            var dashes = new string('-', 80);
            Exception failure;
            try
            {
                // The exception is thrown and caught so it carries a stack trace that names this
                // test method, which the check on messages[7] depends on.
                throw new InvalidOperationException("disk full");
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            var logger = new Logger(logDirectory);
            logger.LogError("copy failed", failure);
            logger.LogError("quota reached");
            logger.LogWarning("file locked");
            logger.LogSuccess("backed up");
            logger.LogSection("Backup");
            logger.LogSummary("Done", "2 files", "1 error");

            var path = logger.GetLogFilePath();
            Assert.Equal(logDirectory, Path.GetDirectoryName(path));
            Assert.Matches(@"^CleanupLog_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.txt$", Path.GetFileName(path));
            var lines = File.ReadAllLines(path);
            Assert.All(lines, line => Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] ", line));
            // The sample string is used only for its length. Every timestamp has the same fixed
            // width, as the regex above shows.
            var messages = lines.Select(line => line.Substring("[2026-01-01 00:00:00] ".Length)).ToArray();
            Assert.Equal(rule, messages[0]);
            Assert.StartsWith("Started: ", messages[2]);
            Assert.Equal(new[] { rule, "" }, messages[3..5]);
            Assert.Equal(new[] { "ERROR: copy failed", "  Exception: disk full" }, messages[5..7]);
            Assert.StartsWith("  Stack Trace: ", messages[7]);
            Assert.Contains(nameof(WritesATimestampedRunLog), messages[7]);
            // A section is a blank line and then the title between dash lines. A summary is a
            // blank line, then the title between "=" rules, each detail line, a closing rule and a
            // blank line.
            Assert.Equal(new[]
            {
                "ERROR: quota reached",
                "WARNING: file locked",
                "SUCCESS: backed up",
                "", dashes, "Backup", dashes,
                "", rule, "Done", rule, "2 files", "1 error", rule, "",
            }, messages[8..]);
        }
    }
}
