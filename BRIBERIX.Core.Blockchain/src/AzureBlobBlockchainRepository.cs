/*
 * Keeps a chain of hashed blocks of scale data, with one JSON blob per block in a storage
 * container, and a copy in memory that serves every read. The constructor loads all blobs, orders
 * them by timestamp and adds a genesis block when none exist. New blocks link to the last
 * in-memory block, are mined, saved, then appended. Each public method that touches the chain
 * holds _chainLock for its whole body, and the private helpers that read _chain expect the caller
 * to hold it already.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Models.Blockchain;
using BRIBERIX.Core.Azure;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Blockchain;

public class AzureBlobBlockchainRepository : IBlockchainRepository
{
    private readonly Blob _blob;
    /// <summary>
    /// In-memory chain, kept in the order blocks were loaded or appended. Last() is taken as the
    /// tip, so that order matters.
    /// </summary>
    private readonly List<ScaleBlock> _chain;
    /// <summary>
    /// Capacity of one, so it serialises access to _chain. It is not reentrant, so helpers called
    /// under it must not wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _chainLock;
    private const string Difficulty = "";
    private const string ContainerName = "briberix-block";
    private string _apiKey;

    public AzureBlobBlockchainRepository(IConfiguration configuration)
    {
        _blob = new Blob(configuration, ContainerName);
        _chain = new List<ScaleBlock>();
        _chainLock = new SemaphoreSlim(1, 1);
        
        // Blocks until the load finishes, so the instance is never used half-loaded. A failure
        // surfaces here wrapped in an AggregateException.
        InitializeChainAsync().Wait();
    }

    private async Task InitializeChainAsync()
    {
        await _chainLock.WaitAsync();
        try
        {
            // Reset chain
            _chain.Clear();

            // Load blockchain from Azure Storage
            var loadedChain = await LoadChainFromLedgerAsync();
            // Loaded blocks arrive sorted by ascending Timestamp, so the newest becomes
            // _chain.Last() and is the parent of the next block.
            _chain.AddRange(loadedChain);

            // If chain is empty, create new chain
            if (_chain.Count == 0)
            {
                // The genesis block is saved as a blob named after its Hash "0". Since it is then
                // loaded like any other block, a later start finds a non-empty chain and skips
                // this branch.
                var genesisBlock = CreateGenesisBlock();
                _chain.Add(genesisBlock);
                await SaveBlockToLedgerAsync(genesisBlock);
            }
        }
        finally
        {
            _chainLock.Release();
        }
    }

    private ScaleBlock CreateGenesisBlock()
    {
        return new ScaleBlock
        {
            Hash = "0",
            PreviousHash = "0",
            Timestamp = DateTime.UtcNow,
            Data = new ScaleData { ScaleId = "genesis" },
            Nonce = 0
        };
    }

    public async Task<string> CreateBlockAsync(ScaleData scaleData)
    {
        await _chainLock.WaitAsync();
        try
        {
            // PreviousHash comes from the current tip while the lock is held, so two concurrent
            // calls cannot link to the same parent.
            var block = new ScaleBlock
            {
                Timestamp = DateTime.UtcNow,
                Data = scaleData,
                PreviousHash = _chain.Last().Hash,
                Nonce = 0
            };

            // The block is mined before it is saved or added, so the stored Nonce matches the
            // stored Hash. If the save throws, the block is never added to _chain.
            block.Hash = await MineBlockAsync(block);
            await SaveBlockToLedgerAsync(block);
            _chain.Add(block);
            
            return block.Hash;
        }
        finally
        {
            _chainLock.Release();
        }
    }

    public async Task<BlockchainVerificationResult> VerifyChainAsync()
    {
        await _chainLock.WaitAsync();
        try
        {
            // Called with _chainLock already held, so it reads a stable chain.
            var invalidBlocks = await GetInvalidBlocksAsync();

            return new BlockchainVerificationResult
            {
                isValid = invalidBlocks.Count == 0,
                invalidBlocks = invalidBlocks
            };
        }
        finally
        {
            _chainLock.Release();
        }
    }

    public async Task<ScaleBlock> GetBlockByHashAsync(string blockHash)
    {
        await _chainLock.WaitAsync();
        try
        {
            // The match ignores case. Returns null when no block has that hash.
            return _chain.FirstOrDefault(b => b.Hash.Equals(blockHash, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _chainLock.Release();
        }
    }

    public async Task<IEnumerable<ScaleBlock>> GetBlocksByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        await _chainLock.WaitAsync();
        try
        {
            // Both ends of the range are inclusive, and results are newest first. ToList runs
            // before the lock is released, so the caller never enumerates _chain itself.
            return _chain
                .Where(b => b.Timestamp >= startDate && b.Timestamp <= endDate)
                .OrderByDescending(b => b.Timestamp)
                .ToList();
        }
        finally
        {
            _chainLock.Release();
        }
    }

    public async Task<IEnumerable<ScaleBlock>> GetAllBlocksAsync()
    {
        await _chainLock.WaitAsync();
        try
        {
            return _chain.OrderByDescending(b => b.Timestamp).ToList();
        }
        finally
        {
            _chainLock.Release();
        }
    }

    public async Task<object> GetBlockchainStatsAsync()
    {
        await _chainLock.WaitAsync();
        try
        {
            var sortedChain = _chain.OrderByDescending(b => b.Timestamp).ToList();
            var invalidBlocks = await GetInvalidBlocksAsync();

            return new
            {
                TotalBlocks = sortedChain.Count,
                LastBlockDate = sortedChain.Any() ? sortedChain.Max(b => b.Timestamp) : DateTime.UtcNow,
                IsChainValid = invalidBlocks.Count == 0,
                FirstBlockDate = sortedChain.Any() ? sortedChain.Min(b => b.Timestamp) : DateTime.UtcNow,
                InvalidBlocks = invalidBlocks
            };
        }
        finally
        {
            _chainLock.Release();
        }
    }
    
    public void SetApiKey(string apiKey)
    {
        _apiKey = apiKey;
    }

    public async Task<bool> ValidateScaleDataAsync(ScaleData scaleData)
    {
        // Only the presence of a non-blank ScaleId is checked. Nothing else in the data is
        // inspected.
        if (scaleData == null) return false;
        if (string.IsNullOrWhiteSpace(scaleData.ScaleId)) return false;

        await Task.CompletedTask;
        return true;
    }

    #region Private Methods

    private async Task<List<string>> GetInvalidBlocksAsync()
    {
        var invalidBlocks = new List<string>();
        // Blocks are compared in timestamp order, not in _chain order.
        var sortedChain = _chain.OrderBy(b => b.Timestamp).ToList();

        // Starts at index 1, so the earliest block, normally genesis, is never checked. For blocks
        // A, B, C, B is checked against A and C against B.
        for (int i = 1; i < sortedChain.Count; i++)
        {
            var currentBlock = sortedChain[i];
            var previousBlock = sortedChain[i - 1];

            // A block is flagged if its link to the previous block breaks or if its stored hash no
            // longer matches its recomputed content. The flagged block's own hash is recorded.
            if (currentBlock.PreviousHash != previousBlock.Hash ||
                currentBlock.Hash != CalculateBlockHash(currentBlock))
            {
                invalidBlocks.Add(currentBlock.Hash);
            }
        }

        return invalidBlocks;
    }

    private string CalculateBlockHash(ScaleBlock block)
    {
        // Uses the same four fields in the same order as MineBlockAsync, so an untouched block
        // recomputes to its stored Hash.
        var hashContent = new
        {
            block.PreviousHash,
            block.Timestamp,
            block.Data,
            block.Nonce
        };

        var dataString = JsonSerializer.Serialize(hashContent);
        // A SHA-256 digest is 32 bytes, which is 64 hex characters, so the substring keeps the
        // whole hash.
        return CalculateHash(dataString).ToLowerInvariant().Substring(0, 64);
    }

    private async Task<string> MineBlockAsync(ScaleBlock block)
    {
        string hash;
        do
        {
            // Nonce is incremented before the first hash, so a mined block starts at Nonce 1. It
            // is written to the block itself, so it is stored and later verified.
            block.Nonce++;
            var blockString = JsonSerializer.Serialize(new
            {
                block.PreviousHash,
                block.Timestamp,
                block.Data,
                block.Nonce
            });
            hash = CalculateHash(blockString);
            
            // Adds 100 ms per attempt, and this runs while _chainLock is held, blocking all other
            // chain operations.
            await Task.Delay(100);
        } while (!hash.StartsWith(Difficulty));

        return hash.ToLowerInvariant().Substring(0, 64);
    }

    private string CalculateHash(string input)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
        // BitConverter gives "AB-CD-..."; removing the dashes and lowercasing yields "abcd...".
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }

    private async Task SaveBlockToLedgerAsync(ScaleBlock block)
    {
        var blockJson = JsonSerializer.Serialize(block);
        // The blob name is the block hash, so a block whose hash matches an existing blob uses
        // that name again.
        var blobPath = $"{block.Hash}.json";
        string tempFilePath = Path.GetTempFileName();

        try
        {
            await File.WriteAllTextAsync(tempFilePath, blockJson);
            await _blob.UploadFileAsync(tempFilePath, blobPath);
        }
        catch (Exception ex)
        {
            // The original exception is kept as InnerException.
            throw new Exception($"Failed to save block to ledger: {ex.Message}", ex);
        }
        finally
        {
            if (File.Exists(tempFilePath))
            {
                try
                {
                    File.Delete(tempFilePath);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }
        }
    }

    private async Task<List<ScaleBlock>> LoadChainFromLedgerAsync()
    {
        var files = await _blob.ListFilesAsync(null);
        var blockList = new List<ScaleBlock>();
        // Allows at most eight downloads at once. The loop waits for a slot before starting each
        // task, and the task frees it in finally, even on failure.
        var semaphore = new SemaphoreSlim(8);
        var tasks = new List<Task>();

        foreach (var file in files)
        {
            await semaphore.WaitAsync();
            
            var task = Task.Run(async () =>
            {
                try
                {
                    using var stream = await _blob.DownloadFileAsync(file);
                    using var reader = new StreamReader(stream);
                    var json = await reader.ReadToEndAsync();
                    
                    var block = JsonSerializer.Deserialize<ScaleBlock>(json);
                    // List<T> is not thread-safe, and downloads finish in any order, so adds are
                    // serialised here.
                    lock (blockList)
                    {
                        blockList.Add(block);
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            });

            tasks.Add(task);
        }

        // Any download or parse failure is rethrown here and propagates out of the constructor.
        await Task.WhenAll(tasks);
        // Sorting restores timestamp order, since completion order is arbitrary.
        return blockList.OrderBy(b => b.Timestamp).ToList();
    }

    #endregion
}
