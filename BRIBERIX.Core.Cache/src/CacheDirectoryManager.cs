using System;
using System.Collections.Generic;
using System.IO;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Cache
{
    /// <summary>
    /// Picks a writable cache folder and prepares it; every member is static and holds no state.
    /// </summary>
    public class CacheDirectoryManager
    {
        /// <summary>
        /// Detects if the application is running as a Windows service
        /// </summary>
        public static bool IsRunningAsService()
        {
            // Windows heuristic: a non-interactive session counts as a service only when one of
            // the account or folder checks below also matches.
            try
            {
                // Check if Environment.UserInteractive is false (typical for services)
                if (Environment.UserInteractive)
                    return false;

                // Check if running under SYSTEM, LOCAL SERVICE, or NETWORK SERVICE account
                var username = Environment.UserName?.ToLower();
                // Environment.UserName is matched after ToLower, so case does not matter.
                if (username == "system" || username == "local service" || username == "network service")
                    return true;

                // Check if current directory is typical for services
                var currentDir = Environment.CurrentDirectory?.ToLower();
                // Loose match: any working directory path containing "windows" counts, not only
                // the system folder.
                if (currentDir?.Contains("system32") == true || currentDir?.Contains("windows") == true)
                    return true;

                return false;
            }
            catch
            {
                // If we can't determine, assume it's not a service
                return false;
            }
        }

        /// <summary>
        /// Gets a safe cache directory that works for both interactive and service execution contexts
        /// </summary>
        public static string GetSafeCacheDirectory(string configuredPath = null)
        {
            // If a specific path is configured, try to use it first
            if (!string.IsNullOrEmpty(configuredPath))
            {
                // Proven by a real write and delete, since Directory.Exists alone says nothing
                // about write access.
                try
                {
                    // Test if we can create and write to the configured path
                    if (!Directory.Exists(configuredPath))
                    {
                        Directory.CreateDirectory(configuredPath);
                    }

                    // A GUID file name keeps concurrent probes from colliding with each other or
                    // with cache files.
                    var testFile = Path.Combine(configuredPath, $"test_{Guid.NewGuid():N}.tmp");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);

                    LoggingHelper<CacheDirectoryManager>.LogInformation("Using configured cache directory: " + configuredPath);
                    return configuredPath;
                }
                catch (Exception ex)
                {
                    // Falls through to the built-in candidate list instead of failing.
                    LoggingHelper<CacheDirectoryManager>.LogWarning("Cannot use configured cache directory " + configuredPath + ": " + ex.Message);
                }
            }

            // The candidate order depends on this; the first candidate that can be created and
            // written to wins.
            var isService = IsRunningAsService();

            // Define potential cache directories in order of preference
            var candidateDirectories = new List<(string Path, string Description, bool WorksForServices)>();

            // WorksForServices only changes the log text; it never filters candidates.
            if (isService)
            {
                // For services, prioritize service-friendly locations
                candidateDirectories.AddRange(new[]
                {
                    (@"C:\Windows\ServiceProfiles\LocalService\AppData\Local\BRIBERIX.Core.Cache", "LocalService profile cache directory", true),
                    (@"C:\Windows\ServiceProfiles\NetworkService\AppData\Local\BRIBERIX.Core.Cache", "NetworkService profile cache directory", true)
                });

                candidateDirectories.AddRange(new[]
                {
                    (@"C:\ProgramData\BRIBERIX.Core.Cache", "explicit ProgramData cache directory", true),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIBERIX.Core.Cache"),
                     "system-wide cache directory", true),
                    (@"C:\Windows\Temp\BRIBERIX.Core.Cache", "Windows system temp cache directory", true),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIBERIX.Core.Cache"),
                     "user-specific cache directory", false), // May not work for all service accounts
                    (Path.Combine(Path.GetTempPath(), "BRIBERIX.Core.Cache"), "temporary cache directory (data may not persist)", false) // Last resort
                });

                LoggingHelper<CacheDirectoryManager>.LogInformation("Detected service execution context - prioritizing service-friendly cache locations");
            }
            else
            {
                // For interactive applications, user-specific locations are preferred
                candidateDirectories.AddRange(new[]
                {
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIBERIX.Core.Cache"),
                     "user-specific cache directory", false),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIBERIX.Core.Cache"),
                     "system-wide cache directory", true),
                    (Path.Combine(Path.GetTempPath(), "BRIBERIX.Core.Cache"), "temporary cache directory (data may not persist)", false)
                });

                LoggingHelper<CacheDirectoryManager>.LogInformation("Detected interactive execution context - prioritizing user-specific cache locations");
            }

            // Try each candidate directory
            foreach (var candidate in candidateDirectories)
            {
                try
                {
                    // GetFolderPath can return an empty string for an account that has no such
                    // folder; that candidate is skipped.
                    if (string.IsNullOrEmpty(candidate.Path))
                        continue;

                    // Test if we can create the directory
                    if (!Directory.Exists(candidate.Path))
                    {
                        Directory.CreateDirectory(candidate.Path);
                    }

                    // Test write access
                    var testFile = Path.Combine(candidate.Path, $"test_{Guid.NewGuid():N}.tmp");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);

                    var suffix = candidate.WorksForServices ? " (service-friendly)" : " (may not work for all service accounts)";
                    LoggingHelper<CacheDirectoryManager>.LogInformation($"Using {candidate.Description}: {candidate.Path}{suffix}");
                    return candidate.Path;
                }
                catch (Exception ex)
                {
                    LoggingHelper<CacheDirectoryManager>.LogWarning($"Cannot use {candidate.Description} {candidate.Path}: {ex.Message}");
                    // Errors are logged and the loop moves to the next candidate, so one failing
                    // location never aborts the selection.
                    continue;
                }
            }

            // Final fallback: try to create an emergency cache directory in the temp directory
            var emergencyPath = Path.Combine(Path.GetTempPath(), "BRIBERIX.Core.Cache.Emergency");
            // Unlike the candidates, this path gets no write probe, so it is returned as soon as
            // it exists.
            try
            {
                if (!Directory.Exists(emergencyPath))
                {
                    Directory.CreateDirectory(emergencyPath);
                }
                LoggingHelper<CacheDirectoryManager>.LogError("All cache directory options failed, using emergency path: " + emergencyPath);
                return emergencyPath;
            }
            catch (Exception ex)
            {
                // Absolute last resort: use the current working directory
                var currentDirPath = Path.Combine(Directory.GetCurrentDirectory(), "BRIBERIX.Core.Cache.Emergency");
                LoggingHelper<CacheDirectoryManager>.LogError("Emergency path also failed, using current directory: " + currentDirPath + ". Error: " + ex.Message);
                return currentDirPath;
            }
        }

        /// <summary>
        /// Attempts to create the cache directory with proper error handling
        /// </summary>
        public static void EnsureCacheDirectoryExists(string cacheDirectory)
        {
            // Idempotent: an existing folder is left unchanged and nothing is logged.
            try
            {
                if (!Directory.Exists(cacheDirectory))
                {
                    Directory.CreateDirectory(cacheDirectory);
                    LoggingHelper<CacheDirectoryManager>.LogInformation("Created cache directory: " + cacheDirectory);
                }
            }
            catch (Exception ex)
            {
                // If we can't create the directory, check if it exists anyway
                if (!Directory.Exists(cacheDirectory))
                {
                    LoggingHelper<CacheDirectoryManager>.LogError("Failed to create cache directory " + cacheDirectory + ": " + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks if the cache directory has proper write permissions and attempts to fix common issues
        /// </summary>
        public static void CheckAndRepairCacheDirectoryPermissions(string cacheDirectory)
        {
            try
            {
                // If directory doesn't exist, create it
                if (!Directory.Exists(cacheDirectory))
                {
                    LoggingHelper<CacheDirectoryManager>.LogInformation("Cache directory " + cacheDirectory + " does not exist, creating it");
                    EnsureCacheDirectoryExists(cacheDirectory);
                    return;
                }

                // Test write permissions
                var testFile = Path.Combine(cacheDirectory, $"permission_test_{Guid.NewGuid():N}.tmp");
                // Only UnauthorizedAccessException leads to the alternative lookup; other I/O
                // errors are just logged.
                try
                {
                    File.WriteAllText(testFile, "permission test");
                    File.Delete(testFile);
                    LoggingHelper<CacheDirectoryManager>.LogInformation("Cache directory " + cacheDirectory + " has proper write permissions");
                }
                catch (UnauthorizedAccessException)
                {
                    LoggingHelper<CacheDirectoryManager>.LogWarning("Cache directory " + cacheDirectory + " has permission issues - attempting to repair");

                    // Try to get a more accessible cache directory
                    var alternativePath = GetSafeCacheDirectory();
                    if (alternativePath != cacheDirectory)
                    {
                        LoggingHelper<CacheDirectoryManager>.LogInformation("Switching to more accessible cache directory: " + alternativePath);
                        // Note: We can't automatically switch the cache directory here as it's already initialized
                        // The service configuration should handle this during initialization
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper<CacheDirectoryManager>.LogWarning("Unexpected error testing cache directory permissions: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<CacheDirectoryManager>.LogError("Error checking cache directory permissions: " + ex.Message);
            }
        }
    }
}
