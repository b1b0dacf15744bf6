using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BRIBERIX.Core.Helper.Agent;
using System.IO.Compression;

namespace BRIBERIX.Core.Helper.Logging
{
    public partial class BRIBERIXFileLogger : BaseLogger
    {
        /// <summary>
        /// One lock guards both the cached file name and its date, so a reader never sees a new
        /// date paired with the previous day's name.
        /// </summary>
        private static readonly object _logLock = new();
        private static string _currentLogFileName = string.Empty;
        private static DateTime _lastLogDate = DateTime.MinValue;

        /// <summary>
        /// The name is rebuilt only when the local date changes. For example, on 3 March 2025 it
        /// resolves to "03032025-BRIBERIX.log" under LoggingPath.
        /// </summary>
        public string LogFileName
        {
            get
            {
                // Reading the date outside the lock means a call racing midnight can still return
                // the previous day's file.
                var today = DateTime.Now.Date;
                lock (_logLock)
                {
                    if (_lastLogDate != today)
                    {
                        _currentLogFileName = Path.Combine(LoggingPath, $"{today:MMddyyyy}-BRIBERIX.log");
                        _lastLogDate = today;
                    }
                    return _currentLogFileName;
                }
            }
        }

        public string ApplicationStartingPath = Environment.CurrentDirectory + "\\";
        public string LoggingPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIBERIX.Core.Agent", "LOGGING");

        /// <summary>
        /// The order matters: the folder must exist before archiving, and archiving must run before
        /// the first write, or the version line would be zipped and deleted straight away.
        /// </summary>
        public BRIBERIXFileLogger()
        {
            CheckFolders();
            ArchiveExistingLogFiles();
            LogInformation(VersionHelper.GetRuntimeName() ?? "No version information");
        }

        private void CheckFolders()
        {
            try
            {
                if(!Directory.Exists(LoggingPath)) Directory.CreateDirectory(LoggingPath);
            }
            catch (Exception e)
            {
                //should not have to console log the errors, but im just making sure
                new BRIBERIXConsoleLogger().LogError("Error creating logging directory: " + LoggingPath + " - " + e.Message);
            }
        }

        /// <summary>
        /// Zips every top-level .log file into one timestamped archive, then deletes the originals.
        /// Failures are reported to the console only, because the file log is not usable yet.
        /// </summary>
        private void ArchiveExistingLogFiles()
        {
            try
            {
                if (!Directory.Exists(LoggingPath))
                    return;

                // Only "*.log" files are matched, so the archive-name check inside both loops
                // never matches.
                var logFiles = Directory.GetFiles(LoggingPath, "*.log", SearchOption.TopDirectoryOnly);
                if (logFiles.Length == 0)
                {
                    new BRIBERIXConsoleLogger().LogInformation("No existing log files found to archive.");
                    return;
                }

                // The second-resolution timestamp keeps each start's archive separate. Two starts
                // within the same second would collide, and ZipArchiveMode.Create would throw into
                // the outer catch.
                var archiveFileName = $"archived-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
                var archiveFilePath = Path.Combine(LoggingPath, archiveFileName);

                new BRIBERIXConsoleLogger().LogInformation($"Archiving {logFiles.Length} log files to {archiveFileName}");

                var archivedFiles = new HashSet<string>();

                // Create a zip archive and add all existing log files to it
                using (var archive = ZipFile.Open(archiveFilePath, ZipArchiveMode.Create))
                {
                    // A file that fails to be added is logged and skipped. The delete loop below
                    // skips it as well, so it stays on disk.
                    foreach (var logFile in logFiles)
                    {
                        try
                        {
                            // Get just the filename without the path for the archive entry
                            var entryName = Path.GetFileName(logFile);
                            
                            // Skip if this is already an archive file
                            if (entryName.StartsWith("archived-logs-") && entryName.EndsWith(".zip"))
                            {
                                continue;
                            }
                            
                            // Add file to the archive
                            archive.CreateEntryFromFile(logFile, entryName, CompressionLevel.Optimal);
                            archivedFiles.Add(logFile);
                            new BRIBERIXConsoleLogger().LogInformation($"Added {entryName} to archive");
                        }
                        catch (Exception fileEx)
                        {
                            new BRIBERIXConsoleLogger().LogError($"Error adding {logFile} to archive: {fileEx.Message}");
                        }
                    }
                }
                
                // Delete the original log files after successful archiving
                int deletedCount = 0;
                // This counts only files that were actually deleted, so the statistics describe
                // what left the disk.
                long totalOriginalSize = 0;
                
                foreach (var logFile in logFiles)
                {
                    try
                    {
                        var entryName = Path.GetFileName(logFile);
                        
                        // Skip if this is already an archive file
                        if (entryName.StartsWith("archived-logs-") && entryName.EndsWith(".zip"))
                        {
                            continue;
                        }
                        
                        // Keep files that never made it into the archive
                        if (!archivedFiles.Contains(logFile))
                        {
                            continue;
                        }
                        
                        // Track file size for reporting
                        var fileInfo = new FileInfo(logFile);
                        totalOriginalSize += fileInfo.Length;
                        
                        // Delete the file
                        File.Delete(logFile);
                        deletedCount++;
                        
                        new BRIBERIXConsoleLogger().LogInformation($"Deleted archived log file: {entryName}");
                    }
                    catch (Exception fileEx)
                    {
                        new BRIBERIXConsoleLogger().LogError($"Error deleting {logFile}: {fileEx.Message}");
                    }
                }
                
                // Log archive statistics
                var archiveFileInfo = new FileInfo(archiveFilePath);
                // The ratio is the archive size as a percentage of the original: 250 KB from 1000
                // KB gives 25.0%. With no bytes deleted it is 0, which avoids dividing by zero.
                var compressionRatio = totalOriginalSize > 0 ? (double)archiveFileInfo.Length / totalOriginalSize * 100 : 0;
                
                new BRIBERIXConsoleLogger().LogInformation($"Log archiving completed:");
                new BRIBERIXConsoleLogger().LogInformation($"  - Files archived: {deletedCount}");
                new BRIBERIXConsoleLogger().LogInformation($"  - Original size: {FormatBytes(totalOriginalSize)}");
                new BRIBERIXConsoleLogger().LogInformation($"  - Archive size: {FormatBytes(archiveFileInfo.Length)}");
                new BRIBERIXConsoleLogger().LogInformation($"  - Compression ratio: {compressionRatio:F1}%");
                // This can come out negative when the archive is larger than the files removed,
                // for example when deletions failed.
                new BRIBERIXConsoleLogger().LogInformation($"  - Space saved: {FormatBytes(totalOriginalSize - archiveFileInfo.Length)}");
            }
            catch (Exception ex)
            {
                new BRIBERIXConsoleLogger().LogError($"Error during log file archiving: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1, so 600 bytes becomes "0.6 KB"
        /// and 2,097,152 becomes "2.0 MB". The loop never stops at the top suffix, so a value of
        /// 1024 TB or more would index past "TB".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int counter = 0;
            decimal number = bytes;
            
            while (Math.Round(number / 1024) >= 1)
            {
                number = number / 1024;
                counter++;
            }
            
            return $"{number:n1} {suffix[counter]}";
        }

        /// <summary>
        /// Each call creates a new file with second resolution, and FileMode.Create overwrites any
        /// file with the same name from the same second.
        /// </summary>
        private void WriteToFallbackLog(string message)
        {
            try
            {
                // Create a fallback log file in the same directory
                var fallbackPath = Path.Combine(LoggingPath, $"fallback-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                using (var fileStream = new FileStream(fallbackPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(fileStream, Encoding.UTF8))
                {
                    writer.Write($"[FALLBACK LOG] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}");
                }
            }
            catch (Exception ex)
            {
                // As an absolute last resort, console log can make itself known in this situation
                new BRIBERIXConsoleLogger().LogError($"Failed to write to fallback log: {ex.Message}");
            }
        }

        /// <summary>
        /// The caller name is read but not used in the written line. Every level passes 3 to
        /// WriteToLogFile.
        /// </summary>
        public override void LogError(string message)
        {
            var callerName = GetCallerName();
            var formattedMessage = FormatLogMessage(message, "ERROR");
            WriteToLogFile(formattedMessage, 3);
        }

        public override void LogInformation(string message)
        {
            var callerName = GetCallerName();
            var formattedMessage = FormatLogMessage(message, "INFORMATION");
            WriteToLogFile(formattedMessage, 3);
        }

        public override void LogWarning(string message)
        {
            var callerName = GetCallerName();
            var formattedMessage = FormatLogMessage(message, "WARNING");
            WriteToLogFile(formattedMessage, 3);
        }
    }
}
