/*
 * Fetches a file list from the URL given as the first argument and downloads each listed file into
 * a downloads subfolder of the given folder, printing percent progress on one console line. It
 * then copies that subfolder under backup and writes a log with a summary. Main runs these steps
 * in order. It returns 0 only when every listed file downloaded and the backup succeeded, 1 on any
 * failure, and 2 when arguments are missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DWSpectrumCleanupTool.Utils;

namespace CleanupUtils.Example
{
    /// <summary>
    /// Downloads every file of a list into a folder, measures and backs them up, and logs the run.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Usage: dotnet run --project example -- &lt;list-url&gt; &lt;folder&gt;
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // Fewer than two arguments ends the run with exit code 2 before the logger is built.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- <list-url> <folder>");
                return 2;
            }

            var listUrl = args[0];
            var folder = Path.GetFullPath(args[1]);
            var logger = new Logger(Path.Combine(folder, "logs"));
            // An unwritable folder stops the run with exit code 1 before the working folder is
            // changed.
            if (!FileSystemHelper.TestDirectoryWritable(folder))
            {
                logger.LogError($"{folder} is not writable");
                Console.WriteLine($"{folder} is not writable");
                return 1;
            }

            // Working inside the folder keeps the backup's source relative, so it lands under
            // backup/downloads rather than at its rooted path.
            Directory.SetCurrentDirectory(folder);
            logger.LogSection("Download");

            List<string> files;
            try
            {
                files = await DownloadHelper.GetAvailableFilesAsync(listUrl);
            }
            catch (Exception ex)
            {
                // Without a list the run ends here with 1, so no download or backup is attempted.
                logger.LogError("No file list", ex);
                Console.WriteLine(ex.Message);
                return 1;
            }

            var downloaded = 0;
            foreach (var fileName in files)
            {
                var destination = Path.Combine("downloads", fileName);
                // The leading carriage return makes each percent overwrite the same console line,
                // and the size or failed line below overwrites the last percent.
                var progress = new InlineProgress<int>(percent => Console.Write($"\r{fileName}: {percent}%"));
                // A failed download is logged and left out of the count, but the loop goes on to
                // the remaining files.
                if (await DownloadHelper.DownloadFileAsync(DownloadHelper.GetFileUrl(listUrl, fileName), destination, progress))
                {
                    downloaded++;
                    var size = FileSystemHelper.FormatFileSize(FileSystemHelper.GetFileSize(destination));
                    Console.WriteLine($"\r{fileName}: {size}");
                    logger.LogSuccess($"Downloaded {fileName} ({size})");
                }
                else
                {
                    Console.WriteLine($"\r{fileName}: failed");
                    logger.LogError($"Download of {fileName} failed");
                }
            }

            // The total is measured over the downloads folder as a whole, not summed from this
            // run's downloads.
            var total = FileSystemHelper.FormatFileSize(FileSystemHelper.GetDirectorySize("downloads"));
            Console.WriteLine($"downloads: {total}");

            logger.LogSection("Backup");
            var (success, error) = await FileSystemHelper.CopyDirectoryToBackupAsync("downloads", "backup",
                progress: new InlineProgress<string>(file => Console.WriteLine($"backup: {file}")));
            if (success)
            {
                logger.LogSuccess("Backed up downloads");
            }
            else
            {
                logger.LogError($"Backup failed: {error}");
            }

            logger.LogSummary("Summary", $"Files listed: {files.Count}", $"Downloaded: {downloaded}",
                $"Total size: {total}", $"Backup: {(success ? "done" : error)}");
            Console.WriteLine($"log: {logger.GetLogFilePath()}");
            // With 5 files listed, 5 downloaded and the backup done, the result is 0; 4 of 5, or a
            // failed backup, gives 1.
            return downloaded == files.Count && success ? 0 : 1;
        }

        /// <summary>
        /// Reports on the caller's thread at once; Progress&lt;T&gt; would post to the thread pool
        /// and could print after the line that follows.
        /// </summary>
        private sealed class InlineProgress<T> : IProgress<T>
        {
            private readonly Action<T> report;

            public InlineProgress(Action<T> report)
            {
                this.report = report;
            }

            /// <summary>
            /// The callback runs on the reporting thread before Report returns, so output keeps the
            /// order of the calls.
            /// </summary>
            public void Report(T value)
            {
                report(value);
            }
        }
    }
}
