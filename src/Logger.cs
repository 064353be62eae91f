using System;
using System.IO;
using System.Text;

namespace DWSpectrumCleanupTool.Utils
{
    /// <summary>
    /// Writes one timestamped log file per instance; every write goes through Log under a lock.
    /// </summary>
    public class Logger
    {
        private readonly string logFilePath;
        private readonly object lockObject = new object();

        public Logger(string logDirectory)
        {
            // Ensure log directory exists
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            // Create log file with timestamp
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // Second-level timestamps mean two loggers made in the same second share a file and
            // append to it together.
            logFilePath = Path.Combine(logDirectory, $"CleanupLog_{timestamp}.txt");

            // Write header
            Log("=".PadRight(80, '='));
            Log("DW Spectrum Squeaky Clean Removal Tool - Log");
            Log($"Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            Log("=".PadRight(80, '='));
            Log("");
        }

        /// <summary>
        /// Write a log message with timestamp
        /// </summary>
        public void Log(string message)
        {
            // The lock serializes appends from several threads in this process; other processes
            // are not covered.
            lock (lockObject)
            {
                try
                {
                    var timestampedMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
                    // Each call opens, appends and closes the file, so lines are on disk at once
                    // and survive a crash.
                    File.AppendAllText(logFilePath, timestampedMessage + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // Silently fail if we can't write to log
                }
            }
        }

        /// <summary>
        /// Log an error with exception details
        /// </summary>
        public void LogError(string message, Exception ex = null)
        {
            Log($"ERROR: {message}");
            if (ex != null)
            {
                Log($"  Exception: {ex.Message}");
                // Only the outer exception is logged; inner exceptions are not written.
                Log($"  Stack Trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Log a warning
        /// </summary>
        public void LogWarning(string message)
        {
            Log($"WARNING: {message}");
        }

        /// <summary>
        /// Log success
        /// </summary>
        public void LogSuccess(string message)
        {
            Log($"SUCCESS: {message}");
        }

        /// <summary>
        /// Log a section header
        /// </summary>
        public void LogSection(string sectionName)
        {
            Log("");
            Log("-".PadRight(80, '-'));
            Log(sectionName);
            Log("-".PadRight(80, '-'));
        }

        /// <summary>
        /// Log a summary section
        /// </summary>
        public void LogSummary(string title, params string[] lines)
        {
            Log("");
            Log("=".PadRight(80, '='));
            Log(title);
            Log("=".PadRight(80, '='));
            foreach (var line in lines)
            {
                Log(line);
            }
            Log("=".PadRight(80, '='));
            Log("");
        }

        /// <summary>
        /// Get the log file path
        /// </summary>
        public string GetLogFilePath()
        {
            return logFilePath;
        }
    }
}
