/*
 * Wraps an IBlockchainRepository so that its failures are logged, and adds a local JSON file that
 * holds readings whose block creation failed. CreateBlockWithOfflineSupport tries CreateBlock and,
 * on any exception, appends the reading to that file. SyncOfflineBlocks later replays the file
 * through CreateBlock and then either rewrites it with only the readings that still fail or
 * deletes it. Both buffer paths hold the static _offlineBufferLock, so loads and saves of the file
 * do not interleave, even across instances. The other public methods pass straight through to the
 * repository and log and rethrow failures, except ValidateScaleData, which turns a failure into
 * false.
 */
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Models.Blockchain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Blockchain
{
    public class ScaleBlockchain
    {
        // Shared lock for offline buffer operations
        private static readonly SemaphoreSlim _offlineBufferLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Location of the JSON buffer file; while saving, a sibling path with ".tmp" appended is
        /// written first.
        /// </summary>
        private readonly string _offlineBufferPath;
        private readonly IBlockchainRepository _blockchainRepository;
        
        /// <summary>
        /// Both arguments are optional: with neither, readings go to a new HttpBlockchainRepository
        /// and the buffer file is offline_scale_data.json in the application base directory.
        /// </summary>
        public ScaleBlockchain(string offlineBufferPath = null, IBlockchainRepository blockchainRepository = null)
        {
            _blockchainRepository = blockchainRepository ?? new HttpBlockchainRepository();
            _offlineBufferPath = offlineBufferPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline_scale_data.json");
            
            // Ensure directory exists
            _directoryLock.Wait();
            try
            {
                // A bare file name gives an empty directory, so creation is skipped; otherwise the
                // parent folder is created under the static _directoryLock, which every instance
                // shares.
                string directory = Path.GetDirectoryName(_offlineBufferPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            finally
            {
                _directoryLock.Release();
            }
        }

        /// <summary>
        /// Create a new block in the blockchain with scale data
        /// </summary>
        public async Task<string> CreateBlock(ScaleData scaleData)
        {
            try
            {
                return await _blockchainRepository.CreateBlockAsync(scaleData);
            }
            catch (Exception ex)
            {
                // The exception is rethrown unchanged after logging, which is how
                // CreateBlockWithOfflineSupport and SyncOfflineBlocks learn that a reading was not
                // stored.
                LoggingHelper<ScaleBlockchain>.LogError($"Error creating blockchain block: {ex.Message}", true);
                throw;
            }
        }

        /// <summary>
        /// Create a block with offline support - buffer if network fails
        /// </summary>
        public async Task<string> CreateBlockWithOfflineSupport(ScaleData scaleData)
        {
            try
            {
                // Every exception type sends the reading to the buffer, not only network errors,
                // and CreateBlock has already logged it by the time this catch runs.
                return await CreateBlock(scaleData);
            }
            catch (Exception)
            {
                // Network failed, buffer the data offline
                await _offlineBufferLock.WaitAsync();
                try
                {
                    // Holding the lock turns load, append and save into one step, so a concurrent
                    // sync or a second buffering call cannot write an older list over this one.
                    await BufferOfflineData(scaleData);
                }
                finally
                {
                    _offlineBufferLock.Release();
                }
                
                // A null return means the reading was buffered and has no block hash yet. If
                // loading or saving the buffer fails, that exception reaches the caller instead.
                return null;
            }
        }
        
        /// <summary>
        /// Align offline blocks when connection is restored
        /// </summary>
        public async Task SyncOfflineBlocks()
        {
            // This existence check runs before the lock is taken, so a missing file returns at
            // once; a file created just after the check waits for the next sync.
            if (!await FileExists(_offlineBufferPath))
                return;
                
            await _offlineBufferLock.WaitAsync();
            try
            {
                // Load offline buffer
                var buffer = await LoadOfflineBuffer();
                
                // An empty list returns early and leaves the file in place instead of deleting it.
                if (buffer.Count == 0)
                    return;
                    
                // Process each buffered item
                var remainingBlocks = new List<ScaleData>();
                // Readings are replayed in file order, and one failure does not stop the loop;
                // with three buffered readings where only the second fails, the file is rewritten
                // holding just the second.
                foreach (var data in buffer)
                {
                    try
                    {
                        await CreateBlock(data);
                    }
                    catch (Exception ex)
                    {
                        // Still failing, keep in buffer
                        LoggingHelper<ScaleBlockchain>.LogError($"Failed to sync offline block: {ex.Message}", true);
                        remainingBlocks.Add(data);
                    }
                }
                
                // Update buffer with remaining failed items
                if (remainingBlocks.Count > 0)
                {
                    // Readings synced in this pass are dropped because only remainingBlocks is
                    // written; if the save throws, the exception reaches the caller.
                    await SaveOfflineBuffer(remainingBlocks);
                }
                else
                {
                    // All buffered data synced, delete the buffer file
                    await DeleteFileIfExists(_offlineBufferPath);
                }
            }
            finally
            {
                // Released on every exit, including the early return for an empty buffer and any
                // exception from loading or saving.
                _offlineBufferLock.Release();
            }
        }
        
        /// <summary>
        /// Verify the integrity of the blockchain
        /// </summary>
        public async Task<BlockchainVerificationResult> VerifyChain()
        {
            try
            {
                return await _blockchainRepository.VerifyChainAsync();
            }
            catch (Exception ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error verifying blockchain: {ex.Message}", true);
                throw;
            }
        }
        
        /// <summary>
        /// Get scale data by block hash
        /// </summary>
        public async Task<ScaleData> GetScaleData(string blockHash)
        {
            try
            {
                var block = await _blockchainRepository.GetBlockByHashAsync(blockHash);
                // If the repository returns null for the hash, the result is null rather than an
                // exception.
                return block?.Data;
            }
            catch (Exception ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error retrieving scale data: {ex.Message}", true);
                throw;
            }
        }
        
        /// <summary>
        /// Get scale data by date range
        /// </summary>
        public async Task<IEnumerable<ScaleData>> GetScaleDataByDateRange(DateTime startDate, DateTime endDate)
        {
            try
            {
                var blocks = await _blockchainRepository.GetBlocksByDateRangeAsync(startDate, endDate);
                // ToList runs the projection inside the try, so any exception it raises is logged
                // and rethrown here rather than appearing later when the caller enumerates; a
                // block with null Data becomes a null entry.
                return blocks.Select(b => b.Data).ToList();
            }
            catch (Exception ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error retrieving scale data by date range: {ex.Message}", true);
                throw;
            }
        }
        
        /// <summary>
        /// Get blocks by date range
        /// </summary>
        public async Task<IEnumerable<ScaleBlock>> GetBlocksByDateRange(DateTime startDate, DateTime endDate)
        {
            try
            {
                // Unlike GetScaleDataByDateRange, the repository's sequence is returned as it is,
                // without being materialised here.
                return await _blockchainRepository.GetBlocksByDateRangeAsync(startDate, endDate);
            }
            catch (Exception ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error retrieving blocks by date range: {ex.Message}", true);
                throw;
            }
        }
        
        /// <summary>
        /// Get all blocks from the blockchain
        /// </summary>
        public async Task<IEnumerable<ScaleBlock>> GetAllBlocks()
        {
            try
            {
                return await _blockchainRepository.GetAllBlocksAsync();
            }
            catch (Exception ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error retrieving all blocks: {ex.Message}", true);
                throw;
            }
        }
        
        /// <summary>
        /// Get blockchain stats
        /// </summary>
        public async Task<object> GetBlockchainStats()
        {
            try
            {
                // The result is whatever object the repository returns; this layer does not
                // inspect its shape.
                return await _blockchainRepository.GetBlockchainStatsAsync();
            }
            catch (Exception ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error retrieving blockchain stats: {ex.Message}", true);
                throw;
            }
        }
        
        /// <summary>
        /// Validate scale data
        /// </summary>
        public async Task<bool> ValidateScaleData(ScaleData scaleData)
        {
            try
            {
                // Any exception is logged and reported as false, so a false result can mean either
                // rejected data or a check that could not run.
                return await _blockchainRepository.ValidateScaleDataAsync(scaleData);
            }
            catch (Exception ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error validating scale data: {ex.Message}", true);
                return false;
            }
        }
        
        /// <summary>
        /// Set API key for authentication
        /// </summary>
        public void SetApiKey(string apiKey)
        {
            // Not wrapped in logging, so any exception from the repository goes straight to the
            // caller.
            _blockchainRepository.SetApiKey(apiKey);
        }
        
        // Shared lock for directory operations
        private static readonly SemaphoreSlim _directoryLock = new SemaphoreSlim(1, 1);
        
        // Private helper methods
        
        private async Task<List<ScaleData>> LoadOfflineBuffer()
        {
            // A missing file counts as an empty buffer; both callers hold _offlineBufferLock, so
            // this class does not change the file between this check and the read.
            if (!await FileExists(_offlineBufferPath))
                return new List<ScaleData>();
                
            try
            {
                using var fileStream = new FileStream(_offlineBufferPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new StreamReader(fileStream);
                string json = await reader.ReadToEndAsync();
                // A JSON null deserializes to null and is replaced with an empty list, while
                // malformed JSON throws a JsonException, which this catch does not handle and
                // which also reaches the caller.
                return JsonSerializer.Deserialize<List<ScaleData>>(json) ?? new List<ScaleData>();
            }
            catch (IOException ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error reading offline buffer: {ex.Message}", true);
                // An unreadable file is passed on to the caller rather than treated as empty, so
                // the earlier readings are not overwritten.
                throw;
            }
        }
        
        /// <summary>
        /// Writes the whole list and replaces the earlier content, so callers must pass the
        /// complete buffer they want kept.
        /// </summary>
        private async Task SaveOfflineBuffer(List<ScaleData> buffer)
        {
            // Writing to this side file first means a failed write leaves the existing buffer file
            // untouched.
            string tempPath = _offlineBufferPath + ".tmp";
            
            try
            {
                // Write to a temporary file first
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(fileStream))
                {
                    await writer.WriteAsync(JsonSerializer.Serialize(buffer));
                }
                
                // Then move it to the final location (atomic operation)
                File.Move(tempPath, _offlineBufferPath, true);
            }
            catch (Exception ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error saving offline buffer: {ex.Message}", true);
                
                // Clean up temp file if it still exists
                if (File.Exists(tempPath))
                {
                    // Errors while deleting the temp file are swallowed so that the original save
                    // exception is the one rethrown.
                    try { File.Delete(tempPath); } catch { }
                }
                
                throw;
            }
        }
        
        private async Task BufferOfflineData(ScaleData data)
        {
            // Reads, appends and rewrites the full file; callers must hold _offlineBufferLock, or
            // two calls could each load the same list and one reading would be lost.
            var buffer = await LoadOfflineBuffer();
            buffer.Add(data);
            await SaveOfflineBuffer(buffer);
        }
        
        private Task<bool> FileExists(string path)
        {
            try
            {
                // File.Exists is synchronous, and its result is wrapped in a completed task so
                // callers can await it like the other helpers.
                return Task.FromResult(File.Exists(path));
            }
            catch (IOException ex)
            {
                LoggingHelper<ScaleBlockchain>.LogError($"Error checking file existence: {ex.Message}", true);
                return Task.FromResult(false);
            }
        }
        
        private Task DeleteFileIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return Task.CompletedTask;
            }
            catch (IOException ex)
            {
                // Deletion errors are logged and swallowed, so a sync whose readings all succeeded
                // still completes; the file then remains and its readings are sent again on the
                // next sync.
                LoggingHelper<ScaleBlockchain>.LogError($"Error deleting file: {ex.Message}", true);
                return Task.CompletedTask;
            }
        }
    }
}
