/*
 * Stores cache entries as one JSON file per key in a cache directory, each wrapped with an
 * absolute expiration time, and can keep plain-text key index files beside them. Set writes to a
 * uniquely named temporary file and then moves it over the final .cache file. Get reads that file
 * and returns the data if it has not expired; otherwise it schedules the file's deletion in the
 * background. Each instance gets a hexadecimal caller identifier, which names its own key index
 * file and is passed to a CacheCleanupService. That cleanup runs at construction, every 30 minutes
 * on a timer, on demand, and when the service is disposed. Set, Invalidate and the background
 * index writers all share the in-memory key set; the writers copy it before writing sorted keys to
 * disk.
 */
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using static BRIBERIX.Core.Helper.Logging.LoggingHelper<BRIBERIX.Core.Cache.FileCacheService>;


namespace BRIBERIX.Core.Cache;

public class FileCacheService : ICacheService, IDisposable
{
    /// <summary>
    /// Shared index name: every instance using this directory reads and writes the same file,
    /// unlike the per-caller file built from the identifier.
    /// </summary>
    private const string CACHE_KEYS_FILENAME = "cachedKeys.txt";

    private readonly string cacheDirectory;
    private readonly ILogger<FileCacheService>? _logger;
    /// <summary>
    /// Compact JSON with default settings; the same options write in Set and read in Get, so
    /// entries round-trip.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// When false, no index files are loaded or written and _knownKeys stays empty; the .cache
    /// files themselves behave the same either way.
    /// </summary>
    private readonly bool _maintainLegacyCacheFile;
    /// <summary>
    /// Keys this instance has set or loaded from index files; Set adds and Invalidate removes only
    /// when index maintenance is on, and a reported change is what triggers an index rewrite.
    /// </summary>
    private readonly ConcurrentHashSet<string> _knownKeys;


    /// <summary>
    /// Eight hex characters produced once per instance; a tick timestamp goes into the hash, so
    /// instances built at different ticks normally get different values.
    /// </summary>
    private readonly string _callerIdentifier;
    /// <summary>
    /// For identifier 0000ABCD this is cachedKeys_0000ABCD.txt, kept in the cache directory next to
    /// the shared index.
    /// </summary>
    private readonly string _callerSpecificCacheKeysFile;
    /// <summary>
    /// Fires PeriodicCleanup first 30 minutes after construction and then every 30 minutes; Dispose
    /// stops it.
    /// </summary>
    private readonly System.Threading.Timer _cleanupTimer;
    private readonly CacheCleanupService _cleanupService;
    /// <summary>
    /// _disposed is set under this lock in Dispose and read without it by the timer callback and
    /// TriggerCleanup, which then skip their work.
    /// </summary>
    private readonly object _disposeLock = new();
    private bool _disposed = false;


    /// <summary>
    /// Initialize cache service with simple cache directory
    /// </summary>
    public FileCacheService(ILogger<FileCacheService>? logger = null, bool maintainLegacyCacheFile = true)
    {
        // All three constructors follow the same order: identifier, cleanup service, directory
        // creation, key loading, initial cleanup, timer. The identifier must exist before the
        // cleanup service is built, because it is passed in. The directory must exist before keys
        // are loaded or cleanup runs.
        _logger = logger;
        cacheDirectory = CacheDirectoryManager.GetSafeCacheDirectory(null);
        _maintainLegacyCacheFile = maintainLegacyCacheFile;
        _knownKeys = new ConcurrentHashSet<string>();
        _jsonOptions = new JsonSerializerOptions { WriteIndented = false };

        _callerIdentifier = GenerateCallerIdentifier();
        _callerSpecificCacheKeysFile = $"cachedKeys_{_callerIdentifier}.txt";


        _cleanupService = new CacheCleanupService(cacheDirectory, _callerIdentifier);



        CacheDirectoryManager.EnsureCacheDirectoryExists(cacheDirectory);

        if (_maintainLegacyCacheFile)
        {
            LoadLegacyCacheKeys();
        }

        _cleanupService.PerformCleanup();

        // PeriodicCleanup runs on a thread-pool thread, concurrently with whatever other threads
        // are doing with this instance.
        _cleanupTimer = new System.Threading.Timer(PeriodicCleanup, null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));

    }

    public FileCacheService(IConfiguration configuration, ILogger<FileCacheService>? logger = null, bool maintainLegacyCacheFile = true)
    {
        _logger = logger;
        // A null configuration and a missing CacheSettings:Directory entry both pass null on, the
        // same input the parameterless constructor uses.
        var configDir = configuration?["CacheSettings:Directory"];

        cacheDirectory = CacheDirectoryManager.GetSafeCacheDirectory(configDir);

        _maintainLegacyCacheFile = maintainLegacyCacheFile;
        _knownKeys = new ConcurrentHashSet<string>();
        _jsonOptions = new JsonSerializerOptions { WriteIndented = false };

        _callerIdentifier = GenerateCallerIdentifier();
        _callerSpecificCacheKeysFile = $"cachedKeys_{_callerIdentifier}.txt";

        _cleanupService = new CacheCleanupService(cacheDirectory, _callerIdentifier);

        CacheDirectoryManager.EnsureCacheDirectoryExists(cacheDirectory);

        if (_maintainLegacyCacheFile)
        {
            LoadLegacyCacheKeys();
        }

        _cleanupService.PerformCleanup();

        _cleanupTimer = new System.Threading.Timer(PeriodicCleanup, null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));
    }

    public FileCacheService(string cacheDirectoryPath, ILogger<FileCacheService>? logger = null, bool maintainLegacyCacheFile = true)
    {
        _logger = logger;
        // The path is used exactly as given, without GetSafeCacheDirectory, and is created below
        // if missing.
        cacheDirectory = cacheDirectoryPath;
        _maintainLegacyCacheFile = maintainLegacyCacheFile;
        _knownKeys = new ConcurrentHashSet<string>();
        _jsonOptions = new JsonSerializerOptions { WriteIndented = false };

        _callerIdentifier = GenerateCallerIdentifier();
        _callerSpecificCacheKeysFile = $"cachedKeys_{_callerIdentifier}.txt";

        _cleanupService = new CacheCleanupService(cacheDirectory, _callerIdentifier);

        CacheDirectoryManager.EnsureCacheDirectoryExists(cacheDirectory);

        if (_maintainLegacyCacheFile)
        {
            LoadLegacyCacheKeys();
        }

        _cleanupService.PerformCleanup();

        _cleanupTimer = new System.Threading.Timer(PeriodicCleanup, null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));
    }
    public T Get<T>(string key)
    {
        // Maps the key to <directory>/<sanitized key>.cache, the same path Set writes.
        string filePath = GetCacheFilePath(key);

        try
        {
            // FileShare.Read lets other Get calls open the file at the same time but refuses
            // writers while it is open.
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new StreamReader(fileStream);

            var content = reader.ReadToEnd();
            // A malformed file throws a JsonException, which reaches the last catch: it is logged,
            // default is returned and the file stays in place.
            var cachedItem = JsonSerializer.Deserialize<CachedItem<T>>(content, _jsonOptions);

            // A null item makes the lifted comparison false, so null and expired entries both fall
            // through to deletion; DateTime.Now matches the local time Set stores.
            if (cachedItem?.ExpirationTime > DateTime.Now)
            {
                return cachedItem.Data;
            }

            // Deletion is queued and not awaited, so the file may still exist when this method
            // returns default.
            TryDeleteFileAsync(filePath);
        }
        catch (FileNotFoundException)
        {
            // File doesn't exist - this is expected for cache misses
        }
        catch (DirectoryNotFoundException)
        {
            // Cache directory doesn't exist - this is expected if cache has been cleared
        }
        catch (IOException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // those two catches must stay above this one; any other IO error, such as a sharing
            // violation, is reported here as a lock.
            LoggingHelper<FileCacheService>.LogInformation($"Cache file {key} is currently locked, returning default", true);
        }
        catch (UnauthorizedAccessException)
        {
            LoggingHelper<FileCacheService>.LogWarning($"Access denied to cache file {key}");
        }
        catch (Exception ex)
        {
            LoggingHelper<FileCacheService>.LogWarning($"Error reading cache file {key}: {ex.Message}");
        }

        // Misses, expiry, locks and errors all end here: null for reference types, zero for value
        // types, so callers cannot tell a stored default from a miss.
        return default(T);
    }
    public List<string> GetCachedQueries()
    {
        try
        {
            // Build a list of cached query keys by scanning cache files directly
            var cacheFiles = Directory.GetFiles(cacheDirectory, "*.cache");
            var queryKeys = new List<string>();

            // Names come from file names, so they are sanitized forms: a key set as "user:42" is
            // listed as "user_42". Temp files end in .tmp.<guid> and index files in .txt, so the
            // pattern leaves them out. No file is opened, so expired entries still on disk are
            // listed too.
            foreach (var file in cacheFiles)
            {
                // Extract the key from the file name (remove .cache extension)
                var key = Path.GetFileNameWithoutExtension(file);

                if (!string.IsNullOrEmpty(key))
                {
                    queryKeys.Add(key);
                }
            }

            return queryKeys;
        }
        catch (DirectoryNotFoundException)
        {
            // Return empty list instead of letting the exception propagate
            return new List<string>();
        }
        catch (UnauthorizedAccessException)
        {
            LoggingHelper<FileCacheService>.LogWarning("Access denied when scanning cache directory");
            return new List<string>();
        }
        catch (Exception ex)
        {
            LoggingHelper<FileCacheService>.LogWarning($"Error scanning cache directory: {ex.Message}");
            return new List<string>();
        }
    }

    public void Invalidate(string key)
    {
        string filePath = GetCacheFilePath(key);
        // The delete and any index rewrite both run in the background, so neither has finished
        // when this returns.
        TryDeleteFileAsync(filePath);

        // Only a key this instance knows triggers an index rewrite; for any other key the index
        // files keep it until a later rewrite.
        if (_maintainLegacyCacheFile && _knownKeys.Remove(key))
        {
            UpdateLegacyCacheFileAsync();
        }
    }

    public void Set<T>(string key, T value, TimeSpan expiration)
    {
        string finalFilePath = GetCacheFilePath(key);
        // One GUID-named temp path is chosen per call and reused by every retry; concurrent Set
        // calls for the same key never share a temp file, and the last move to finish wins.
        string tempFilePath = GetTempFilePath(key);

        // Expiration is stored as absolute local time: 10 minutes set at 12:00 stores 12:10. A
        // zero or negative expiration yields an entry Get already treats as expired.
        var cachedItem = new CachedItem<T>
        {
            Data = value,
            ExpirationTime = DateTime.Now.Add(expiration)
        };
        // Retry logic for file operations
        const int maxRetries = 3;
        // After a failure, attempts 1 and 2 sleep 100 ms and 200 ms. A failure on attempt 3 is
        // logged and rethrown, so Set can block for about 300 ms plus IO time and can throw.
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                // FileMode.Create truncates a leftover temp file from an earlier attempt, and
                // FileShare.None keeps other handles out until writing ends.
                using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(fileStream))
                {
                    var content = JsonSerializer.Serialize(cachedItem, _jsonOptions);
                    writer.Write(content);
                    // StreamWriter buffers text, so it must be flushed into the FileStream before
                    // the disk flush below has anything to write.
                    writer.Flush();

                    // Ensure data is written to disk before atomic move
                    fileStream.Flush(true);
                }

                // Atomic operation: Move temp file to final location
                File.Move(tempFilePath, finalFilePath, overwrite: true);

                // The key is recorded only after the move succeeds. The index files are rewritten
                // only when the key is new, so repeated Sets of one key do not rewrite them.
                if (_maintainLegacyCacheFile && _knownKeys.Add(key))
                {
                    UpdateLegacyCacheFileAsync();
                }

                return; // Success
            }
            catch (UnauthorizedAccessException ex)
            {
                if (attempt == maxRetries)
                {
                    LoggingHelper<FileCacheService>.LogError($"Access denied setting cache key {key} after {maxRetries} attempts: {ex.Message}");
                    throw;
                }

                LoggingHelper<FileCacheService>.LogWarning($"Access denied setting cache key {key} (attempt {attempt}/{maxRetries}): {ex.Message}. Retrying in {100 * attempt}ms...");
                // The partial temp file is queued for deletion before the sleep; the next attempt
                // recreates it with FileMode.Create either way.
                TryDeleteFileAsync(tempFilePath);
                Thread.Sleep(100 * attempt);
            }
            catch (IOException ex)
            {
                if (attempt == maxRetries)
                {
                    LoggingHelper<FileCacheService>.LogError($"IO error setting cache key {key} after {maxRetries} attempts: {ex.Message}");
                    throw;
                }

                LoggingHelper<FileCacheService>.LogWarning($"IO error setting cache key {key} (attempt {attempt}/{maxRetries}): {ex.Message}. Retrying in {100 * attempt}ms...");
                TryDeleteFileAsync(tempFilePath);
                Thread.Sleep(100 * attempt);
            }
            catch (Exception ex)
            {
                // Here the temp file is queued for deletion before the attempt count is checked,
                // so a final rethrown failure also schedules its removal; serialization errors
                // land in this catch.
                TryDeleteFileAsync(tempFilePath);

                if (attempt == maxRetries)
                {
                    LoggingHelper<FileCacheService>.LogError($"Error setting cache key {key} after {maxRetries} attempts: {ex.Message}");
                    throw;
                }

                LoggingHelper<FileCacheService>.LogWarning($"Error setting cache key {key} (attempt {attempt}/{maxRetries}): {ex.Message}. Retrying in {100 * attempt}ms...");
                Thread.Sleep(100 * attempt);
            }
        }
    }

    public async Task SetAsync<T>(string key, T value, TimeSpan expiration)
    {
        // Runs the blocking Set, retry sleeps included, on a thread-pool thread; an exception
        // rethrown by Set's last attempt surfaces when the task is awaited.
        await Task.Run(() => Set(key, value, expiration));
    }

    private string GetCacheFilePath(string key)
    {
        var fileName = SanitizeKey(key);
        // For key "report:q1/eu" this gives <cacheDirectory>/report_q1_eu.cache; keys that differ
        // only in replaced characters share one file.
        return Path.Combine(cacheDirectory, fileName + ".cache");
    }

    private string GetTempFilePath(string key)
    {
        var fileName = SanitizeKey(key);
        // The N format writes the GUID as 32 hex digits without dashes, so these names never match
        // the *.cache listing pattern.
        return Path.Combine(cacheDirectory, $"{fileName}.tmp.{Guid.NewGuid():N}");
    }

    private string SanitizeKey(string key)
    {
        // Null and empty keys come back unchanged, so both map to a file named just .cache.
        if (string.IsNullOrEmpty(key)) return key;

        // Remove invalid file name characters
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = key;

        // Path.GetInvalidFileNameChars is platform-specific: on Windows it includes ':', while on
        // Unix-like systems it holds only '/' and the null character. The separate colon
        // replacement below gives the same mapping on both.
        foreach (var invalidChar in invalidChars)
        {
            sanitized = sanitized.Replace(invalidChar, '_');
        }

        // Also replace colons which might cause issues
        sanitized = sanitized.Replace(':', '_');

        return sanitized;
    }

    private void TryDeleteFileAsync(string filePath)
    {
        // Queues the delete on the thread pool and returns at once; callers never see the outcome,
        // and failures appear only in the log.
        _ = Task.Run(async () =>
        {
            // Up to five attempts, waiting 50, 100, 150 and 200 ms after access-denied or IO
            // errors; any other exception ends the loop at once.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    // A file that is already gone counts as success, and FileNotFoundException
                    // below covers one removed between the check and the delete.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    return; // Success
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt == 5)
                    {
                        LoggingHelper<FileCacheService>.LogInformation($"Could not delete cache file after {5} attempts (access denied): {filePath}", true);
                        if (File.Exists(filePath))
                        {
                            try
                            {
                                // After the last access-denied failure the attributes are reset to
                                // Normal, which clears read-only, and the method returns without
                                // another delete.
                                File.SetAttributes(filePath, FileAttributes.Normal); // Reset file attributes
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper<FileCacheService>.LogInformation($"Error resetting file attributes for {filePath}: {ex.Message}", true);
                            }
                        }
                        return;
                    }
                    await Task.Delay(50 * attempt); // Increasing delay
                }
                catch (FileNotFoundException)
                {
                    return; // File already deleted
                }
                catch (IOException)
                {
                    if (attempt == 5)
                    {
                        LoggingHelper<FileCacheService>.LogInformation($"Could not delete cache file after {5} attempts (IO error): {filePath}", true);
                        return;
                    }
                    await Task.Delay(50 * attempt); // Retry for IO errors too
                }
                catch (Exception ex)
                {
                    LoggingHelper<FileCacheService>.LogInformation($"Unexpected error deleting cache file {filePath}: {ex.Message}", true);
                    return;
                }
            }
        });
    }
    /// <summary>
    /// Returns the keys of all cache files in the cache directory
    /// </summary>
    public List<string> LoadAndReturnCacheKeys()
    {
        // Same result as GetCachedQueries: sanitized names of .cache files on disk, not the
        // in-memory key set.
        return GetCachedQueries();
    }

    public string GetCallerIdentifier()
    {
        return _callerIdentifier;
    }

    public string GetCallerSpecificCacheKeysFile()
    {
        return _callerSpecificCacheKeysFile;
    }

    /// <summary>
    /// Manually trigger cache cleanup (for testing or maintenance)
    /// </summary>
    public void TriggerCleanup()
    {
        // After disposal this does nothing; cleanup exceptions are logged, not thrown.
        if (_disposed) return;

        try
        {
            LoggingHelper<FileCacheService>.LogInformation("Manual cache cleanup triggered", true);
            _cleanupService.PerformCleanup();
        }
        catch (Exception ex)
        {
            LoggingHelper<FileCacheService>.LogWarning("Error during manual cleanup: " + ex.Message);
        }
    }

    /// <summary>
    /// Get cache directory statistics (for monitoring/debugging)
    /// </summary>
    public CacheDirectoryStats GetCacheDirectoryStats()
    {
        return _cleanupService.GetCacheDirectoryStats(_callerIdentifier);
    }
    /// <summary>
    /// Loads all cache keys from both caller-specific and legacy cache files
    /// </summary>

private void LoadLegacyCacheKeys()
{
    // First, try to load from caller-specific file
    string callerSpecificFile = Path.Combine(cacheDirectory, _callerSpecificCacheKeysFile);
    // Both files feed the same set, so a key present in both is counted once; the total logged
    // below is the set size after both loads.
    LoadKeysFromFile(callerSpecificFile, "caller-specific cache file");

    // Then, load from legacy shared file
    string legacyFile = Path.Combine(cacheDirectory, CACHE_KEYS_FILENAME);
    LoadKeysFromFile(legacyFile, "legacy cache file");

    LoggingHelper<FileCacheService>.LogInformation($"Loaded {_knownKeys.Count} total keys from cache files (caller ID: {_callerIdentifier})", true);
}

private void LoadKeysFromFile(string filePath, string fileDescription)
{
    try
    {
        if (!File.Exists(filePath))
            return;

        // FileShare.ReadWrite lets the index be opened even while another handle has it open for
        // writing.
        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fileStream);

        string? line;
        int addedCount = 0;

        // Each non-blank line, trimmed, is one key; a read error is caught below and leaves the
        // keys loaded so far in place.
        while ((line = reader.ReadLine()) != null)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                if (_knownKeys.Add(line.Trim()))
                {
                    addedCount++;
                }
            }
        }

        LoggingHelper<FileCacheService>.LogInformation($"Loaded keys from {fileDescription}: {filePath}", true);
    }
    catch (Exception ex)
    {
        LoggingHelper<FileCacheService>.LogWarning($"Could not load {fileDescription} {filePath}: {ex.Message}");
    }
}
    /// <summary>
    /// Updates the cache keys files with current known keys using atomic writes
    /// Now updates both caller-specific and legacy files, and also scans actual files
    /// to ensure accuracy
    /// </summary>
    private void UpdateLegacyCacheFileAsync()
    {
        // Set and Invalidate already test this flag before calling; the check here covers every
        // caller path.
        if (!_maintainLegacyCacheFile)
            return;

        // Both files are rewritten one after the other in a single background task that nobody
        // awaits. Quick successive Set calls each start their own task, and the last move to
        // finish decides the contents.
        _ = Task.Run(async () =>
        {

            await UpdateCacheKeysFile(_callerSpecificCacheKeysFile, "caller-specific");


            await UpdateCacheKeysFile(CACHE_KEYS_FILENAME, "legacy");
        });
    }

    private async Task UpdateCacheKeysFile(string fileName, string fileDescription)
    {
        string keysFilePath = Path.Combine(cacheDirectory, fileName);
        // The temp path is chosen once, so all three tries write to and delete the same file.
        string tempFilePath = Path.Combine(cacheDirectory, $"{fileName}.tmp.{Guid.NewGuid():N}");

        // Simple retry logic for atomic writes
        for (int retry = 0; retry < 3; retry++)
        {
            try
            {
                // Keys are copied into a local set first, so the written file reflects one
                // enumeration of _knownKeys.
                var allKeys = new HashSet<string>(_knownKeys.ToList());

                // For legacy file, also scan the cache directory to catch any orphaned files
                if (fileName == CACHE_KEYS_FILENAME)
                {
                    try
                    {
                        // Only the shared legacy file is merged with sanitized names of .cache
                        // files on disk, including files written by other instances. "user:42" can
                        // therefore appear both as itself and as "user_42". A failed scan falls
                        // back to the known keys alone.
                        var cacheFiles = Directory.GetFiles(cacheDirectory, "*.cache");
                        foreach (var file in cacheFiles)
                        {
                            var fileNameOnly = Path.GetFileNameWithoutExtension(file);
                            if (!string.IsNullOrEmpty(fileNameOnly))
                            {
                                allKeys.Add(fileNameOnly);
                            }
                        }
                    }
                    catch
                    {
                        // If we can't scan the directory, just use the known keys
                    }
                }

                using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(fileStream))
                {
                    // Keys are sorted with the default string comparer, so the same key set always
                    // produces the same file.
                    foreach (var key in allKeys.OrderBy(k => k))
                    {
                        writer.WriteLine(key);
                    }
                    writer.Flush();

                    // Ensure data is written to disk before atomic move
                    fileStream.Flush(true);
                }

                // Atomic operation: Move temp file to final location
                File.Move(tempFilePath, keysFilePath, overwrite: true);

                LoggingHelper<FileCacheService>.LogInformation($"Updated {fileDescription} cache keys file: {fileName} (caller ID: {_callerIdentifier})", true);
                break; // Success
            }
            catch (Exception) when (retry < 2)
            {
                // The when filter sends failures on retries 0 and 1 here to wait and loop. A
                // failure on retry 2 fails the filter and falls to the next catch, which logs and
                // stops without throwing.
                try { File.Delete(tempFilePath); } catch { }
                await Task.Delay(100 * (int)Math.Pow(2, retry)); // Exponential backoff: 100ms, 200ms
            }
            catch (Exception ex)
            {
                try { File.Delete(tempFilePath); } catch { }
                LoggingHelper<FileCacheService>.LogWarning($"Failed to update {fileDescription} cache keys file {fileName}: {ex.Message}");
                break;
            }
        }
    }
    /// <summary>
    /// Generate a unique identifier for this caller instance
    /// Combines process ID, thread ID, assembly location, and timestamp
    /// </summary>
    private string GenerateCallerIdentifier()
    {
        // The thread ID is that of the constructing thread, and the UTC tick count makes instances
        // created on different ticks hash differently.
        try
        {
            // Get various identifying information for this caller
            var processId = Environment.ProcessId;
            var threadId = Thread.CurrentThread.ManagedThreadId;
            var assemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var timestamp = DateTime.UtcNow.Ticks;

            // Combine these to create a unique identifier
            var combined = $"{processId}_{threadId}_{assemblyLocation}_{timestamp}";

            // Hash it to create a shorter, clean identifier
            var hashCode = combined.GetHashCode();
            // string.GetHashCode is randomized per process on .NET, so the same inputs give a
            // different identifier each run. Math.Abs leaves a non-negative int, so X8 yields
            // exactly eight digits: 255 becomes 000000FF. For int.MinValue, Math.Abs throws
            // OverflowException and the catch below takes over.
            var identifier = Math.Abs(hashCode).ToString("X8"); // 8-character hex string

            LoggingHelper<FileCacheService>.LogInformation($"Generated caller identifier: {identifier} for process {processId}, thread {threadId}", true);

            return identifier;
        }
        catch (Exception ex)
        {
            // Fallback to a simple GUID if we can't generate our normal identifier
            var fallback = Guid.NewGuid().ToString("N")[..8];
            // The fallback is the first eight of the GUID's 32 lowercase hex digits: the same
            // length as the normal identifier, but in lowercase.
            LoggingHelper<FileCacheService>.LogWarning("Error generating caller identifier, using fallback: " + fallback + ". Error: " + ex.Message);
            return fallback;
        }
    }
    /// <summary>
    /// Periodic cleanup callback
    /// </summary>
    private void PeriodicCleanup(object? state)
    {
        // Runs on a thread-pool thread; the catch keeps cleanup exceptions inside the callback,
        // where an unhandled exception would end the process.
        if (_disposed) return;

        try
        {
            LoggingHelper<FileCacheService>.LogInformation("Starting periodic cache cleanup", true);
            _cleanupService.PerformCleanup();
        }
        catch (Exception ex)
        {
            LoggingHelper<FileCacheService>.LogWarning("Error during periodic cleanup: " + ex.Message);
        }
    }
    /// <summary>
    /// Disposable pattern implementation
    /// </summary>
    public void Dispose()
    {
        // Dispose(true) stops the timer and runs a final cleanup; SuppressFinalize then keeps the
        // finalizer from running.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
        // The unlocked check skips the lock once disposed, and the check inside the lock lets only
        // one caller run the disposal steps.
        if (!_disposed)
        {
            lock (_disposeLock)
            {
                if (!_disposed)
                {
                    // The finalizer passes false, so there only the flag is set and the timer and
                    // cleanup service are left untouched.
                    if (disposing)
                    {
                        try
                        {
                            // Stop periodic cleanup
                            _cleanupTimer?.Dispose();

                            // Perform final cleanup
                            _cleanupService.PerformCleanup();

                            LoggingHelper<FileCacheService>.LogInformation("FileCacheService disposed (caller ID: " + _callerIdentifier + ")", true);
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<FileCacheService>.LogWarning("Error during FileCacheService disposal: " + ex.Message);
                        }
                    }

                    // The flag is set even when a step inside the try threw, so disposal is not
                    // attempted twice.
                    _disposed = true;
                }
            }
        }
    }

    ~FileCacheService()
    {
        Dispose(false);
    }
}
/// <summary>
/// Returned by GetCacheDirectoryStats; apart from TotalSizeFormatted and ToString these are plain
/// settable values.
/// </summary>
public class CacheDirectoryStats
{
    public int TotalFiles { get; set; }
    public int CacheFiles { get; set; }
    public int TempFiles { get; set; }
    public int CacheKeyFiles { get; set; }
    public int OtherFiles { get; set; }
    public long TotalSizeBytes { get; set; }
    public string TotalSizeFormatted => FormatBytes(TotalSizeBytes);
    public string CacheDirectory { get; set; } = string.Empty;
    public string CallerIdentifier { get; set; } = string.Empty;

    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        decimal size = bytes;

        // Divides by 1024 while the rounded quotient is at least 1. decimal.Round rounds half to
        // even, so 512 bytes (0.5) stays "512.0 B", while 600 bytes (about 0.59) rounds to 1 and
        // becomes "0.6 KB". 1536 bytes gives "1.5 KB".
        while (decimal.Round(size / 1024) >= 1)
        {
            size /= 1024;
            order++;
        }

        // The n1 format writes one decimal place with the current culture's separators.
        return $"{size:n1} {sizes[order]}";
    }

    public override string ToString()
    {
        return $"Cache Stats - Total: {TotalFiles} files ({TotalSizeFormatted}), " +
               $"Cache: {CacheFiles}, Temp: {TempFiles}, Keys: {CacheKeyFiles}, Other: {OtherFiles} " +
               $"[{CallerIdentifier}]";
    }
}
