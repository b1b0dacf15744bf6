using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Text;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Cache
{
    /// <summary>
    /// Comprehensive cache cleanup service that handles orphaned and stale cache files
    /// </summary>
    public class CacheCleanupService
    {
        /// <summary>
        /// Folder every cleanup pass scans; it is only read, never created here, so a missing
        /// folder turns PerformCleanup into a no-op.
        /// </summary>
        private readonly string _cacheDirectory;
        /// <summary>
        /// Suffix of this caller's own key list file, "cachedKeys_&lt;id&gt;.txt", which the
        /// key-file pass must leave alone.
        /// </summary>
        private readonly string _callerIdentifier;

        public CacheCleanupService(string cacheDirectory, string callerIdentifier)
        {
            _cacheDirectory = cacheDirectory;
            _callerIdentifier = callerIdentifier;
        }

        /// <summary>
        /// Performs comprehensive cache cleanup including orphaned files and old cache files
        /// </summary>
        public void PerformCleanup()
        {
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                    return;

                // The four passes run in a fixed order and each catches its own errors, so one
                // failing pass does not stop the ones after it.
                LoggingHelper<CacheCleanupService>.LogInformation("Starting comprehensive cache cleanup");

                // 1. Clean up orphaned temporary files
                CleanupTempFiles();

                // 2. Clean up expired cache files
                CleanupExpiredCacheFiles();

                // 3. Clean up orphaned cache key files of other callers
                CleanupOrphanedProcessCacheKeyFiles();

                // 4. Clean up very old cache files (fallback cleanup)
                CleanupOrphanedCacheFiles();

                LoggingHelper<CacheCleanupService>.LogInformation("Comprehensive cache cleanup completed");
            }
            catch (Exception ex)
            {
                // Only failures outside the passes reach here; cleanup never throws to its caller.
                LoggingHelper<CacheCleanupService>.LogWarning("Error during comprehensive cache cleanup: " + ex.Message);
            }
        }

        /// <summary>
        /// Clean up orphaned temporary files from failed atomic operations
        /// </summary>
        private void CleanupTempFiles()
        {
            try
            {
                // Matches names with ".tmp." inside them, such as "x.cache.tmp.1234", and not the
                // "test_*.tmp" probe files, which have no dot after "tmp".
                var tempFiles = Directory.GetFiles(_cacheDirectory, "*.tmp.*");
                // The five-minute grace keeps a temp file that a write still in progress is about
                // to rename from being deleted under it.
                var cutoffTime = DateTime.Now.AddMinutes(-5); // Temp files older than 5 minutes
                var cleanedCount = 0;

                foreach (var tempFile in tempFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(tempFile);
                        if (fileInfo.LastWriteTime < cutoffTime)
                        {
                            File.Delete(tempFile);
                            cleanedCount++;
                        }
                    }
                    catch
                    {
                        // Ignore individual file cleanup errors
                    }
                }

                if (cleanedCount > 0)
                {
                    LoggingHelper<CacheCleanupService>.LogInformation($"Cleaned up {cleanedCount} orphaned temp files");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<CacheCleanupService>.LogWarning("Error cleaning temp files: " + ex.Message);
            }
        }

        /// <summary>
        /// Clean up cache files that have passed their expiration time
        /// </summary>
        private void CleanupExpiredCacheFiles()
        {
            try
            {
                // Any file that still fails to parse falls through to the 24-hour age check in the
                // catch below.
                var cacheFiles = Directory.GetFiles(_cacheDirectory, "*.cache");
                var cleanedCount = 0;
                var now = DateTime.Now;

                foreach (var cacheFile in cacheFiles)
                {
                    try
                    {
                        // Read just the expiration time without full deserialization for performance
                        using (var fileStream = new FileStream(cacheFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                        using (var reader = new StreamReader(fileStream))
                        {
                            var json = reader.ReadToEnd();
                            // The whole file is read and parsed, so the cost grows with entry size
                            // even though only ExpirationTime is used.
                            using var doc = JsonDocument.Parse(json);

                            if (doc.RootElement.TryGetProperty("ExpirationTime", out var expirationElement))
                            {
                                // GetString throws when ExpirationTime is not a JSON string, which
                                // sends the file to the age fallback. A string that fails to
                                // parse, or a missing property, leaves the file for the 7-day
                                // pass.
                                if (DateTime.TryParse(expirationElement.GetString(), out var expiration))
                                {
                                    // Compared as local time against DateTime.Now; a stored value
                                    // with an offset or 'Z' is converted to local time by TryParse
                                    // first.
                                    if (expiration <= now)
                                    {
                                        File.Delete(cacheFile);
                                        cleanedCount++;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // If we can't parse the file, it might be corrupted - check file age as fallback
                        try
                        {
                            var fileInfo = new FileInfo(cacheFile);
                            // Example: a file that cannot be read and was last written 30 hours
                            // ago is deleted, while one written 2 hours ago is kept.
                            if (fileInfo.LastWriteTime < DateTime.Now.AddHours(-24)) // Files older than 24 hours
                            {
                                File.Delete(cacheFile);
                                cleanedCount++;
                            }
                        }
                        catch
                        {
                            // Ignore cleanup errors for individual files
                        }
                    }
                }

                if (cleanedCount > 0)
                {
                    LoggingHelper<CacheCleanupService>.LogInformation($"Cleaned up {cleanedCount} expired cache files");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<CacheCleanupService>.LogWarning("Error cleaning expired cache files: " + ex.Message);
            }
        }

        /// <summary>
        /// Clean up cache key files that belong to other callers
        /// </summary>
        private void CleanupOrphanedProcessCacheKeyFiles()
        {
            try
            {
                // Only the key list files that the caller-suffix test and the timeouts below apply
                // to.
                var cacheKeyFiles = Directory.GetFiles(_cacheDirectory, "cachedKeys_*.txt");
                var cleanedCount = 0;
                // Taken once per pass; an empty set makes every other caller's file fall back to
                // the 24-hour timeout.
                var runningProcessIds = GetRunningProcessIds();

                foreach (var file in cacheKeyFiles)
                {
                    try
                    {
                        var fileName = Path.GetFileNameWithoutExtension(file);

                        // Skip the current process's file
                        if (fileName.EndsWith(_callerIdentifier))
                            continue;

                        // Extract the caller identifier from filename
                        var callerIdentifier = fileName.Substring("cachedKeys_".Length);

                        // If this is a process-based identifier, use the shorter timeout
                        if (IsProcessBasedIdentifier(callerIdentifier, runningProcessIds))
                        {
                            var fileInfo = new FileInfo(file);
                            // If file is older than 10 minutes, delete it
                            if (fileInfo.LastWriteTime < DateTime.Now.AddMinutes(-10))
                            {
                                File.Delete(file);
                                cleanedCount++;
                            }
                        }
                        else
                        {
                            // For non-process-based identifiers, use longer timeout as fallback
                            var fileInfo = new FileInfo(file);
                            if (fileInfo.LastWriteTime < DateTime.Now.AddHours(-24)) // Files older than 24 hours
                            {
                                File.Delete(file);
                                cleanedCount++;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore individual file cleanup errors
                    }
                }

                if (cleanedCount > 0)
                {
                    LoggingHelper<CacheCleanupService>.LogInformation($"Cleaned up {cleanedCount} orphaned process cache key files");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<CacheCleanupService>.LogWarning("Error cleaning orphaned process cache key files: " + ex.Message);
            }
        }

        /// <summary>
        /// Clean up very old cache files (fallback cleanup method)
        /// </summary>
        private void CleanupOrphanedCacheFiles()
        {
            try
            {
                // A last sweep for entries the expiry pass kept, for example ones with no
                // ExpirationTime or an unparsable one.
                var cutoffTime = DateTime.Now.AddDays(-7); // Files older than 7 days
                var cacheFiles = Directory.GetFiles(_cacheDirectory, "*.cache");
                var cleanedCount = 0;

                foreach (var file in cacheFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        // Double-check that it's truly old (both access and write time)
                        if (fileInfo.LastAccessTime < cutoffTime && fileInfo.LastWriteTime < cutoffTime)
                        {
                            File.Delete(file);
                            cleanedCount++;
                        }
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }

                if (cleanedCount > 0)
                {
                    LoggingHelper<CacheCleanupService>.LogInformation($"Cleaned up {cleanedCount} very old cache files (7+ days)");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<CacheCleanupService>.LogWarning("Error cleaning very old cache files: " + ex.Message);
            }
        }

        /// <summary>
        /// Get list of currently running process IDs
        /// </summary>
        private HashSet<int> GetRunningProcessIds()
        {
            try
            {
                // Can throw when the process list cannot be read; the empty set returned below
                // then makes every file use the long timeout.
                return new HashSet<int>(Process.GetProcesses().Select(p => p.Id));
            }
            catch
            {
                return new HashSet<int>();
            }
        }

        /// <summary>
        /// Check if a caller identifier should be treated as process-based
        /// </summary>
        private bool IsProcessBasedIdentifier(string callerIdentifier, HashSet<int> runningProcessIds)
        {
            // Caller identifiers are hashes (FileCacheService.GenerateCallerIdentifier) and carry
            // no process id, so no file can be tied to a running process; every other caller's
            // file keeps the longer timeout.
            try
            {
                // If we can't find any running processes, don't treat it as process-based
                if (runningProcessIds.Count == 0)
                    return false; // Fail safe - don't clean up

                return false;
            }
            catch
            {
                return false; // Fail safe - don't clean up
            }
        }

        /// <summary>
        /// Get cache directory statistics for monitoring
        /// </summary>
        public CacheDirectoryStats GetCacheDirectoryStats(string callerIdentifier)
        {
            // Starts with all counts at zero; it is returned like that when the folder is missing
            // or listing it fails.
            var stats = new CacheDirectoryStats();

            try
            {
                if (!Directory.Exists(_cacheDirectory))
                    return stats;

                var files = Directory.GetFiles(_cacheDirectory);
                stats.TotalFiles = files.Length;
                stats.CacheFiles = files.Count(f => f.EndsWith(".cache"));
                // A file can be counted in more than one bucket, such as "a.tmp.cache", so
                // OtherFiles can come out negative.
                stats.TempFiles = files.Count(f => f.Contains(".tmp."));
                stats.CacheKeyFiles = files.Count(f => Path.GetFileName(f).StartsWith("cachedKeys"));
                // Example: 10 files, of which 6 cache, 2 temp and 1 key list, give 1 other.
                stats.OtherFiles = stats.TotalFiles - stats.CacheFiles - stats.TempFiles - stats.CacheKeyFiles;

                // Calculate total size
                foreach (var file in files)
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // A file that vanishes after the listing is skipped, so the total can be
                        // below the true sum.
                        stats.TotalSizeBytes += info.Length;
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }

                stats.CacheDirectory = _cacheDirectory;
                stats.CallerIdentifier = callerIdentifier;
            }
            catch (Exception ex)
            {
                LoggingHelper<CacheCleanupService>.LogWarning("Error getting cache directory stats: " + ex.Message);
            }

            return stats;
        }
    }
}
