using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DWSpectrumCleanupTool.Utils
{
    /// <summary>
    /// File-system helpers that report failure through return values rather than exceptions.
    /// </summary>
    public static class FileSystemHelper
    {
        /// <summary>
        /// Test if a directory is writable by attempting to create and delete a test file
        /// </summary>
        public static bool TestDirectoryWritable(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // A random name keeps the probe clear of any file already in the folder.
                var testFile = Path.Combine(directoryPath, Path.GetRandomFileName());
                File.WriteAllText(testFile, "Test");

                var content = File.ReadAllText(testFile);
                File.Delete(testFile);

                // Reading back confirms the write really landed rather than only that no exception
                // was thrown.
                return content == "Test";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get file size in bytes, returns 0 if file doesn't exist or error
        /// </summary>
        public static long GetFileSize(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    var fileInfo = new FileInfo(filePath);
                    return fileInfo.Length;
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Get directory size by filtering for specific file extensions (e.g., [".avi", ".mkv", ".mp4"])
        /// If maxDepth is specified, only scans that many levels deep (optimization for media folders)
        /// </summary>
        public static long GetDirectorySize(string directoryPath, string[]? extensionFilter = null, int? maxDepth = null)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    return 0;
                }

                long totalSize = 0;

                // If maxDepth is specified, use depth-limited enumeration for speed
                IEnumerable<string> files;
                if (maxDepth.HasValue)
                {
                    files = EnumerateFilesWithMaxDepth(directoryPath, maxDepth.Value);
                }
                else
                {
                    var dirInfo = new DirectoryInfo(directoryPath);
                    // Without a depth limit one inaccessible subfolder makes GetFiles throw, and
                    // the whole size falls back to 0.
                    files = dirInfo.GetFiles("*", SearchOption.AllDirectories).Select(f => f.FullName);
                }

                foreach (var filePath in files)
                {
                    try
                    {
                        var file = new FileInfo(filePath);

                        // If extension filter is specified, only count matching files
                        if (extensionFilter == null || extensionFilter.Any(ext =>
                            file.Extension.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Extensions are compared with the leading dot, so filters must look
                            // like ".mp4"; a pattern such as "*.mp4" never matches.
                            totalSize += file.Length;
                        }
                    }
                    catch
                    {
                        // Skip files we can't access
                        continue;
                    }
                }

                return totalSize;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Format bytes to human-readable size
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Stops at TB, so larger values stay in TB: 1536 bytes gives "1.5 KB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Convert an original file path to backup path by stripping the drive letter
        /// Example: "C:\Windows\logs" becomes "C\Windows\logs"
        /// </summary>
        public static string ConvertToBackupPath(string originalPath)
        {
            // Paths shorter than three characters, including a bare "C:", are returned unchanged.
            if (string.IsNullOrEmpty(originalPath) || originalPath.Length < 3)
                return originalPath;

            // Check if path starts with drive letter (e.g., "C:")
            if (originalPath.Length >= 2 && originalPath[1] == ':')
            {
                var driveLetter = originalPath[0];
                // Keeping the letter as a folder lets files from different drives sit side by side
                // under one backup root.
                return driveLetter + originalPath.Substring(2); // "C" + "\Windows\logs"
            }

            return originalPath;
        }

        /// <summary>
        /// Copy a single file to the backup location, preserving path structure
        /// </summary>
        public static bool CopyFileToBackup(string sourceFile, string backupRootPath, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                if (!File.Exists(sourceFile))
                {
                    errorMessage = "Source file does not exist";
                    return false;
                }

                // Convert source path to backup path structure
                var relativePath = ConvertToBackupPath(sourceFile);
                // Path.Combine would discard the root if relativePath were still rooted; a UNC
                // path starting with "\\" stays rooted and would land outside the backup root.
                var destFile = Path.Combine(backupRootPath, relativePath);

                // Create destination directory if it doesn't exist
                var destDir = Path.GetDirectoryName(destFile);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Copy the file
                File.Copy(sourceFile, destFile, overwrite: true);

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copy file to backup with async streaming for better performance on large files
        /// </summary>
        public static async Task<(bool success, string errorMessage)> CopyFileToBackupAsync(
            string sourceFile,
            string backupRootPath)
        {
            try
            {
                if (!File.Exists(sourceFile))
                {
                    return (false, "Source file does not exist");
                }

                // Convert source path to backup path structure
                var relativePath = ConvertToBackupPath(sourceFile);
                var destFile = Path.Combine(backupRootPath, relativePath);

                // Create destination directory if it doesn't exist
                var destDir = Path.GetDirectoryName(destFile);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Use async FileStream operations with large buffers for better performance
                const int BufferSize = 1024 * 1024; // 1MB buffer

                // FileShare.Read lets other readers keep the source open while it is copied.
                await using var sourceStream = new FileStream(
                    sourceFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    BufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);

                // FileMode.Create overwrites an earlier backup of the same file.
                await using var destStream = new FileStream(
                    destFile,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);

                // Copy with async operations
                await sourceStream.CopyToAsync(destStream, BufferSize);

                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Copy directory to backup location, preserving structure (synchronous)
        /// </summary>
        public static bool CopyDirectoryToBackup(string sourceDir, string backupRootPath, out string errorMessage,
            string[]? extensionFilter = null, string[]? excludeFolders = null)
        {
            errorMessage = null;

            try
            {
                if (!Directory.Exists(sourceDir))
                {
                    errorMessage = "Source directory does not exist";
                    return false;
                }

                // Convert source path to backup path structure
                var relativePath = ConvertToBackupPath(sourceDir);
                var destDir = Path.Combine(backupRootPath, relativePath);

                // Create backup directory
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Copy files
                foreach (var sourceFile in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
                {
                    // Skip excluded folders
                    if (excludeFolders != null)
                    {
                        var shouldSkip = false;
                        foreach (var excluded in excludeFolders)
                        {
                            // Matches a whole folder name between the platform's separators, so
                            // "Cache" excludes "\Cache\" (or "/Cache/") but not "\MyCache\".
                            if (sourceFile.Contains(Path.DirectorySeparatorChar + excluded + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                                sourceFile.EndsWith(Path.DirectorySeparatorChar + excluded, StringComparison.OrdinalIgnoreCase))
                            {
                                shouldSkip = true;
                                break;
                            }
                        }
                        if (shouldSkip) continue;
                    }

                    // Skip files that don't match extension filter
                    if (extensionFilter != null)
                    {
                        var ext = Path.GetExtension(sourceFile);
                        if (!extensionFilter.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                    }

                    // The first file's error is kept and the copy goes on, so the method returns
                    // false for an incomplete backup.
                    if (!CopyFileToBackup(sourceFile, backupRootPath, out var fileError))
                    {
                        errorMessage ??= fileError;
                    }
                    // Continue on errors - some files might be locked
                }

                return errorMessage == null;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copy directory to backup location with async operations and progress reporting
        /// </summary>
        public static async Task<(bool success, string errorMessage)> CopyDirectoryToBackupAsync(
            string sourceDir,
            string backupRootPath,
            string[]? extensionFilter = null,
            string[]? excludeFolders = null,
            IProgress<string>? progress = null,
            int? maxDepth = null)
        {
            try
            {
                if (!Directory.Exists(sourceDir))
                {
                    return (false, "Source directory does not exist");
                }

                // Convert source path to backup path structure
                var relativePath = ConvertToBackupPath(sourceDir);
                var destDir = Path.Combine(backupRootPath, relativePath);

                // Create backup directory
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Copy files
                var fileCount = 0;
                string firstError = null;

                // Files are enumerated lazily; a folder that becomes inaccessible mid-walk throws
                // out of the loop and the whole copy reports failure.
                IEnumerable<string> files;
                if (maxDepth.HasValue)
                {
                    files = EnumerateFilesWithMaxDepth(sourceDir, maxDepth.Value);
                }
                else
                {
                    files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories);
                }

                foreach (var sourceFile in files)
                {
                    // Skip excluded folders
                    if (excludeFolders != null)
                    {
                        bool shouldSkip = false;
                        foreach (var excluded in excludeFolders)
                        {
                            if (sourceFile.Contains(Path.DirectorySeparatorChar + excluded + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                                sourceFile.EndsWith(Path.DirectorySeparatorChar + excluded, StringComparison.OrdinalIgnoreCase))
                            {
                                shouldSkip = true;
                                break;
                            }
                        }
                        if (shouldSkip) continue;
                    }

                    // Skip files that don't match extension filter
                    if (extensionFilter != null)
                    {
                        var ext = Path.GetExtension(sourceFile);
                        if (!extensionFilter.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                    }

                    // Use async copy for better performance; the first file's error is kept and
                    // the copy goes on.
                    var (copied, fileError) = await CopyFileToBackupAsync(sourceFile, backupRootPath);
                    if (!copied)
                    {
                        firstError ??= fileError;
                    }

                    fileCount++;
                    // Reporting every tenth file keeps UI updates cheap; Yield returns control
                    // briefly so the caller's context can process messages.
                    if (fileCount % 10 == 0) // Report progress every 10 files
                    {
                        progress?.Report(sourceFile);
                        await Task.Yield(); // Allow UI to remain responsive
                    }
                    // Continue on errors - some files might be locked
                }

                // "Completed" is sent only when the last batch was not already reported, and never
                // when nothing was copied.
                if (fileCount % 10 != 0 && fileCount > 0) // Final progress if not already reported
                {
                    progress?.Report("Completed");
                }

                return (firstError == null, firstError);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Efficiently enumerate files with maximum recursion depth (for faster media folder backups)
        /// </summary>
        private static IEnumerable<string> EnumerateFilesWithMaxDepth(string rootPath, int maxDepth)
        {
            return EnumerateFilesWithMaxDepthRecursive(rootPath, rootPath, maxDepth, 0);
        }

        /// <summary>
        /// Depth 0 is the root folder itself, so maxDepth 0 yields only the root's own files and 1
        /// adds one level of subfolders.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesWithMaxDepthRecursive(string rootPath, string currentPath, int maxDepth, int currentDepth)
        {
            // Add files in current directory
            IEnumerable<string> currentFiles;
            try
            {
                currentFiles = Directory.EnumerateFiles(currentPath);
            }
            catch
            {
                // Skip directories we can't access
                yield break;
            }

            foreach (var file in currentFiles)
            {
                yield return file;
            }

            // If we haven't reached max depth, recurse into subdirectories
            if (currentDepth < maxDepth)
            {
                IEnumerable<string> subdirs;
                try
                {
                    subdirs = Directory.EnumerateDirectories(currentPath);
                }
                catch
                {
                    // Files already yielded from this folder stand; only its subfolders are
                    // skipped.
                    yield break;
                }

                foreach (var subdir in subdirs)
                {
                    foreach (var file in EnumerateFilesWithMaxDepthRecursive(rootPath, subdir, maxDepth, currentDepth + 1))
                    {
                        yield return file;
                    }
                }
            }
        }
    }
}
