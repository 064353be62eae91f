/*
 * These tests check DownloadHelper against a TestServer over real HTTP on 127.0.0.1. They cover
 * fetching and cleaning the file list, building a file's URL beside the list, and downloading to
 * disk with percent progress, HTTP failure and cancellation. Each test starts its own server and
 * temp folder and disposes both at its end. SyncProgress records reports while the download runs,
 * so the assertions can read them as soon as the await returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DWSpectrumCleanupTool.Utils;
using Xunit;

namespace CleanupUtils.Tests
{
    public class DownloadHelperTests
    {
        private static byte[] MakeBytes(int length)
        {
            // Multiplying by 7 and truncating to a byte gives a varied pattern, so a shifted or
            // cut-short copy would not compare equal; for example i = 37 gives 259, stored as 3.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
        }

        [Fact]
        public async Task FetchesTheListDroppingBlankLinesAndSpaces()
        {
            // The list mixes CRLF and LF endings, an empty line, a spaces-only line and padding
            // around a name with an inner space. The expected result drops the blank lines and
            // trims the ends but keeps the inner space.
            var list = Encoding.UTF8.GetBytes("a.bin\r\nb.bin\n\n   \r\n  c d.txt \n");
            using var server = TestServer.Serving(new() { ["/files/list.txt"] = list });

            var files = await DownloadHelper.GetAvailableFilesAsync(server.Url + "files/list.txt");

            Assert.Equal(new[] { "a.bin", "b.bin", "c d.txt" }, files);
        }

        [Fact]
        public async Task AMissingListThrowsWithTheCauseInside()
        {
            using var server = TestServer.Serving(new());

            // ThrowsAsync<Exception> passes only for exactly Exception, not a subclass. So the
            // HttpRequestException from the 404 must arrive wrapped, not thrown bare.
            var error = await Assert.ThrowsAsync<Exception>(
                () => DownloadHelper.GetAvailableFilesAsync(server.Url + "files/list.txt"));

            Assert.StartsWith("Failed to download file list:", error.Message);
            Assert.IsType<HttpRequestException>(error.InnerException);
        }

        [Fact]
        public async Task DownloadsAListedFileBesideTheListWithProgress()
        {
            var body = MakeBytes(50000);
            using var server = TestServer.Serving(new() { ["/files/a.bin"] = body });
            using var folder = new TempFolder();
            // The "downloads" folder does not exist yet, so the download has to create missing
            // parent folders for the file to be written.
            var destination = Path.Combine(folder.Path, "downloads", "a.bin");
            var progress = new SyncProgress<int>();

            // The file URL replaces the last segment of the list URL: ".../files/list.txt" with
            // "a.bin" becomes ".../files/a.bin", as asserted below.
            var url = DownloadHelper.GetFileUrl(server.Url + "files/list.txt", "a.bin");
            var ok = await DownloadHelper.DownloadFileAsync(url, destination, progress);

            Assert.Equal(server.Url + "files/a.bin", url);
            Assert.True(ok);
            Assert.Equal(body, File.ReadAllBytes(destination));
            Assert.Equal(100, progress.Reports.Last());
            // Comparing the reports with a sorted copy of themselves proves the percentages never
            // go down.
            Assert.Equal(progress.Reports.OrderBy(p => p), progress.Reports);
        }

        [Fact]
        public async Task WithoutContentLengthNothingIsReported()
        {
            var body = MakeBytes(3000);
            using var server = new TestServer(async context =>
            {
                // Chunked sending leaves out Content-Length, so there is no total to turn into a
                // percentage. The body must still be saved whole, but no progress is reported.
                context.Response.SendChunked = true;
                await context.Response.OutputStream.WriteAsync(body);
            });
            using var folder = new TempFolder();
            var destination = Path.Combine(folder.Path, "a.bin");
            var progress = new SyncProgress<int>();

            Assert.True(await DownloadHelper.DownloadFileAsync(server.Url + "a.bin", destination, progress));

            Assert.Equal(body, File.ReadAllBytes(destination));
            Assert.Empty(progress.Reports);
        }

        [Fact]
        public async Task AnHttpErrorReturnsFalseAndWritesNothing()
        {
            using var server = TestServer.Serving(new());
            using var folder = new TempFolder();
            var destination = Path.Combine(folder.Path, "a.bin");

            // Unlike the list fetch, a 404 here makes DownloadFileAsync return false instead of
            // throwing.
            Assert.False(await DownloadHelper.DownloadFileAsync(server.Url + "a.bin", destination));

            Assert.False(File.Exists(destination));

            // A file already there is kept, as nothing was downloaded to replace it.
            var kept = Path.Combine(folder.Path, "kept.bin");
            File.WriteAllText(kept, "good");
            Assert.False(await DownloadHelper.DownloadFileAsync(server.Url + "kept.bin", kept));
            Assert.Equal("good", File.ReadAllText(kept));
        }

        [Fact]
        public async Task ACancelledDownloadReturnsFalseAndDeletesThePartFile()
        {
            // The server sends half the body and holds the rest until the test is over, so the
            // download is cancelled with a part file on disk.
            var release = new TaskCompletionSource();
            using var server = new TestServer(async context =>
            {
                // The declared length is twice what is sent, so the client knows a total and can
                // report progress while it waits for the rest.
                context.Response.ContentLength64 = 16384;
                await context.Response.OutputStream.WriteAsync(MakeBytes(8192));
                await context.Response.OutputStream.FlushAsync();
                await release.Task;
            });
            using var folder = new TempFolder();
            var destination = Path.Combine(folder.Path, "a.bin");
            using var cancellation = new CancellationTokenSource();
            var partFileSeen = false;
            // At the first report, the callback records whether the part file is on disk, then
            // cancels the download.
            var progress = new SyncProgress<int>(_ =>
            {
                partFileSeen = File.Exists(destination);
                cancellation.Cancel();
            });

            var ok = await DownloadHelper.DownloadFileAsync(server.Url + "a.bin", destination, progress, cancellation.Token);
            // This runs only after the download has returned, and it lets the held handler finish.
            release.SetResult();

            Assert.False(ok);
            Assert.True(partFileSeen);
            Assert.False(File.Exists(destination));
        }
    }
}
