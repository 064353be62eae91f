/*
 * Fetches a newline-separated list of file names from a URL, builds each file's URL from the
 * folder of that list, and streams a chosen file to disk with optional percentage progress. Every
 * request goes through one static HttpClient. GetAvailableFilesAsync signals failure by throwing a
 * wrapping exception, while DownloadFileAsync returns false and removes a destination file it had
 * already opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace DWSpectrumCleanupTool.Utils
{
    public static class DownloadHelper
    {
        private static readonly HttpClient httpClient = new();

        /// <summary>
        /// Download the file list from a given URL
        /// </summary>
        public static async Task<List<string>> GetAvailableFilesAsync(string listUrl)
        {
            var files = new List<string>();

            try
            {
                var content = await httpClient.GetStringAsync(listUrl);
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF
                // lists alike; lines holding only spaces survive the split and are dropped by the
                // trim check below.
                var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    var fileName = line.Trim();
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        files.Add(fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException, so callers see one exception
                // type but lose no detail.
                throw new Exception($"Failed to download file list: {ex.Message}", ex);
            }

            return files;
        }

        /// <summary>
        /// Download a file with progress reporting and proper stream handling
        /// </summary>
        public static async Task<bool> DownloadFileAsync(string fileUrl, string destinationPath,
            IProgress<int>? progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // Set once the destination is opened (and truncated); a failure before that leaves a
            // file already there untouched.
            var fileOpened = false;
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is read in
                // 8192-byte chunks instead of being buffered whole in memory.
                using var response = await httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header the total is -1 and no percentages are reported,
                // not even the final 100.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var canReportProgress = totalBytes != -1 && progress != null;

                // Ensure destination directory exists
                var destinationDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None,
                    bufferSize: 8192, useAsync: true);
                fileOpened = true;

                var totalBytesRead = 0L;
                var buffer = new byte[8192];
                var isMoreToRead = true;

                do
                {
                    var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

                    // A zero-byte read marks end of stream; 100 is reported once, then continue
                    // re-tests the loop condition, which is now false.
                    if (bytesRead == 0)
                    {
                        isMoreToRead = false;
                        if (canReportProgress)
                        {
                            progress?.Report(100);
                        }
                        continue;
                    }

                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);

                    totalBytesRead += bytesRead;

                    if (canReportProgress)
                    {
                        // Multiplying before dividing keeps integer precision: 4,096 of 16,384
                        // bytes gives 409,600 / 16,384 = 25.
                        var percentage = (int)((totalBytesRead * 100) / totalBytes);
                        progress!.Report(percentage);
                    }
                }
                while (isMoreToRead);

                return true;
            }
            catch (Exception)
            {
                // Clean up partial file on error
                if (fileOpened && File.Exists(destinationPath))
                {
                    try { File.Delete(destinationPath); } catch { }
                }
                // Cancellation also lands here, so a cancelled download returns false rather than
                // throwing.
                return false;
            }
        }

        /// <summary>
        /// Build the full download URL for a file
        /// </summary>
        public static string GetFileUrl(string listUrl, string fileName)
        {
            // For "server/files/list.txt" and "a.zip" this gives "server/files/a.zip"; with no '/'
            // the prefix is empty and only fileName is returned.
            var baseUrl = listUrl.Substring(0, listUrl.LastIndexOf('/') + 1);
            return baseUrl + fileName;
        }
    }
}
