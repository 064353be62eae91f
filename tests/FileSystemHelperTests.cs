/*
 * These tests check FileSystemHelper on real files inside a TempFolder. They cover a writability
 * probe that creates missing folders, measuring sizes by extension and depth, formatting sizes for
 * display, and copying files and folders into a backup root that rebuilds each source's path below
 * it. The sync methods report failure through an out string and the async ones through a (success,
 * error) tuple. Several tests run both forms on the same input to show they give the same answer.
 * BackedUp lists what ended up under a folder's backup copy so it can be compared.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DWSpectrumCleanupTool.Utils;
using Xunit;

namespace CleanupUtils.Tests
{
    public class FileSystemHelperTests
    {
        [Fact]
        public void AMissingFolderIsCreatedAndFoundWritable()
        {
            using var folder = new TempFolder();
            var target = Path.Combine(folder.Path, "new", "deeper");

            // Neither "new" nor "deeper" exists, so a true result also means both levels were
            // created.
            Assert.True(FileSystemHelper.TestDirectoryWritable(target));

            // The probe file is gone again.
            Assert.Empty(Directory.GetFileSystemEntries(target));

            // A user's own test.txt is left as it was.
            var own = Path.Combine(target, "test.txt");
            File.WriteAllText(own, "mine");
            Assert.True(FileSystemHelper.TestDirectoryWritable(target));
            Assert.Equal("mine", File.ReadAllText(own));
            // Exactly one entry remains, the user's file, so the probe neither left its own file
            // behind nor replaced this one.
            Assert.Single(Directory.GetFileSystemEntries(target));
        }

        [Fact]
        public void AFolderThatCannotBeMadeIsNotWritable()
        {
            using var folder = new TempFolder();
            var plainFile = folder.Write("plain.txt", 1);

            // A folder cannot be created under a regular file, so the probe must return false
            // rather than throw.
            Assert.False(FileSystemHelper.TestDirectoryWritable(Path.Combine(plainFile, "sub")));
        }

        [Fact]
        public void MeasuresFilesAndFoldersByExtensionAndDepth()
        {
            using var folder = new TempFolder();
            var clip = folder.Write("media/a.mp4", 100);
            folder.Write("media/notes.txt", 10);
            // The upper-case ".MP4" is counted in the filtered totals below, so the extension
            // match ignores case.
            folder.Write("media/sub/b.MP4", 1000);
            folder.Write("media/sub/deep/c.mp4", 5000);
            var media = Path.Combine(folder.Path, "media");
            var videos = new[] { ".mp4" };

            Assert.Equal(100, FileSystemHelper.GetFileSize(clip));
            // The unfiltered total is 100 + 10 + 1000 + 5000 = 6110. The ".mp4" filter drops the
            // 10-byte notes.txt for 6100. maxDepth 0 keeps only the top level, 100. maxDepth 1
            // adds sub, 1100, and still leaves out deep's 5000.
            Assert.Equal(6110, FileSystemHelper.GetDirectorySize(media));
            Assert.Equal(6100, FileSystemHelper.GetDirectorySize(media, videos));
            Assert.Equal(100, FileSystemHelper.GetDirectorySize(media, videos, maxDepth: 0));
            Assert.Equal(1100, FileSystemHelper.GetDirectorySize(media, videos, maxDepth: 1));
            // 1536 / 1024 = 1.5, shown with one decimal and the KB unit.
            Assert.Equal("1.5 KB", FileSystemHelper.FormatFileSize(1536));
        }

        [Fact]
        public void MissingPathsMeasureZeroAndSizesStopAtTerabytes()
        {
            using var folder = new TempFolder();
            var missing = Path.Combine(folder.Path, "missing");

            // A missing file and a missing folder both measure 0 rather than throwing.
            Assert.Equal(0, FileSystemHelper.GetFileSize(missing));
            Assert.Equal(0, FileSystemHelper.GetDirectorySize(missing));
            // 2048L << 40 is 2048 terabytes. TB is the largest unit, so the number keeps growing
            // past 1024.
            Assert.Equal("2048 TB", FileSystemHelper.FormatFileSize(2048L << 40));
        }

        [Fact]
        public void BacksUpAFileUnderItsPathWithTheDriveAsAFolder()
        {
            using var folder = new TempFolder();
            var source = folder.Write("logs/run.log", 42);
            var backupRoot = Path.Combine(folder.Path, "backup");

            // The source path is relative to the current folder, so the copy lands at the backup
            // root combined with that same path.
            Assert.True(FileSystemHelper.CopyFileToBackup(source, backupRoot, out var error));

            Assert.Null(error);
            Assert.Equal(42, new FileInfo(Path.Combine(backupRoot, source)).Length);
            // The colon after the drive letter is dropped, so a rooted path can sit as folders
            // under the backup root. A bare "C:" comes back unchanged.
            Assert.Equal(@"C\Windows\logs", FileSystemHelper.ConvertToBackupPath(@"C:\Windows\logs"));
            Assert.Equal("C:", FileSystemHelper.ConvertToBackupPath("C:"));
        }

        [Fact]
        public async Task BacksUpAFileAsynchronouslyAndRefusesAMissingOne()
        {
            using var folder = new TempFolder();
            var source = folder.Write("logs/run.log", 42);
            var missing = Path.Combine(folder.Path, "logs", "missing.log");
            var backupRoot = Path.Combine(folder.Path, "backup");

            var (success, error) = await FileSystemHelper.CopyFileToBackupAsync(source, backupRoot);
            var missingAsync = await FileSystemHelper.CopyFileToBackupAsync(missing, backupRoot);
            var missingCopied = FileSystemHelper.CopyFileToBackup(missing, backupRoot, out var missingError);

            Assert.True(success);
            Assert.Null(error);
            Assert.Equal(42, new FileInfo(Path.Combine(backupRoot, source)).Length);
            // The async form reports a missing source with the same message as the out parameter
            // of the sync form.
            Assert.Equal((false, "Source file does not exist"), missingAsync);
            Assert.False(missingCopied);
            Assert.Equal("Source file does not exist", missingError);
        }

        [Fact]
        public void BacksUpAFolderByExtensionSkippingExcludedFolders()
        {
            using var folder = new TempFolder();
            folder.Write("media/a.mp4", 1);
            folder.Write("media/a.txt", 1);
            folder.Write("media/Cache/f.mp4", 1);
            // "Cache" is excluded but "MyCache" is copied, so exclusion matches whole folder
            // names, not substrings. a.txt is left out by the extension filter. In ordinal order
            // "MyCache/g.mp4" comes first because 'M' sorts before 'a'.
            folder.Write("media/MyCache/g.mp4", 1);
            var media = Path.Combine(folder.Path, "media");
            var backupRoot = Path.Combine(folder.Path, "backup");

            var ok = FileSystemHelper.CopyDirectoryToBackup(media, backupRoot, out var error,
                new[] { ".mp4" }, new[] { "Cache" });

            Assert.True(ok);
            Assert.Null(error);
            Assert.Equal(new[] { "MyCache/g.mp4", "a.mp4" }, BackedUp(backupRoot, media));
        }

        [Fact]
        public async Task BacksUpAFolderAsynchronouslyToADepthWithProgress()
        {
            using var folder = new TempFolder();
            for (var i = 0; i < 10; i++)
            {
                folder.Write($"media/clip{i}.mp4", 1);
            }
            folder.Write("media/a.txt", 1);
            folder.Write("media/Cache/f.mp4", 1);
            folder.Write("media/MyCache/g.mp4", 1);
            folder.Write("media/MyCache/deep/h.mp4", 1);
            var media = Path.Combine(folder.Path, "media");
            var backupRoot = Path.Combine(folder.Path, "backup");
            var progress = new SyncProgress<string>();

            var (success, error) = await FileSystemHelper.CopyDirectoryToBackupAsync(media, backupRoot,
                new[] { ".mp4" }, new[] { "Cache" }, progress, maxDepth: 1);

            Assert.True(success);
            Assert.Null(error);
            var copied = BackedUp(backupRoot, media);
            // The 11 files are the ten clips plus MyCache/g.mp4. deep/h.mp4 is past maxDepth 1,
            // Cache/f.mp4 is excluded and a.txt fails the extension filter.
            Assert.Equal(11, copied.Length);
            Assert.Contains("MyCache/g.mp4", copied);
            Assert.DoesNotContain("Cache/f.mp4", copied);
            // The tenth file's path, then "Completed" for the short last batch.
            Assert.Equal(2, progress.Reports.Count);
            Assert.EndsWith(".mp4", progress.Reports[0]);
            Assert.Equal("Completed", progress.Reports[1]);
        }

        [Fact]
        public async Task ALockedFileFailsTheFolderBackupButTheRestIsCopied()
        {
            using var folder = new TempFolder();
            folder.Write("media/a.mp4", 1);
            var locked = folder.Write("media/b.mp4", 1);
            var media = Path.Combine(folder.Path, "media");
            var backupRoot = Path.Combine(folder.Path, "backup");

            // FileShare.None keeps b.mp4 from being opened for reading, so both backup forms fail
            // and name that file in their error.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var copied = FileSystemHelper.CopyDirectoryToBackup(media, backupRoot, out var error);
                var (success, asyncError) = await FileSystemHelper.CopyDirectoryToBackupAsync(media, backupRoot);

                Assert.False(copied);
                Assert.Contains("b.mp4", error);
                Assert.False(success);
                Assert.Contains("b.mp4", asyncError);
            }
            // This check runs after the lock is released and shows a.mp4 in the backup while b.mp4
            // is not.
            Assert.Equal(new[] { "a.mp4" }, BackedUp(backupRoot, media));
        }

        [Fact]
        public async Task BackingUpAMissingFolderFails()
        {
            using var folder = new TempFolder();
            var missing = Path.Combine(folder.Path, "missing");

            // A missing source folder fails with a fixed message, and both forms return the same
            // one.
            var copied = FileSystemHelper.CopyDirectoryToBackup(missing, folder.Path, out var error);
            var copiedAsync = await FileSystemHelper.CopyDirectoryToBackupAsync(missing, folder.Path);

            Assert.False(copied);
            Assert.Equal("Source directory does not exist", error);
            Assert.Equal((false, "Source directory does not exist"), copiedAsync);
        }

        /// <summary>
        /// The files under a source folder's copy in the backup, relative to it and sorted.
        /// </summary>
        private static string[] BackedUp(string backupRoot, string sourceDir)
        {
            // Combining the two works only because TempFolder paths are relative. Replacing
            // backslashes and sorting ordinally make the lists match on any platform.
            var copy = Path.Combine(backupRoot, sourceDir);
            return Directory.GetFiles(copy, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(copy, file).Replace('\\', '/'))
                .OrderBy(file => file, System.StringComparer.Ordinal)
                .ToArray();
        }
    }
}
