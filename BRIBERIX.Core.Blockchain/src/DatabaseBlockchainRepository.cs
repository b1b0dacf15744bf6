/*
 * Keeps a hash-linked chain of scale readings both in a List in memory and in a SQL Server table
 * reached through Entity Framework Core. The constructor blocks until the table exists and the
 * list is filled from it, adding a genesis block when nothing loads. Every public method that
 * touches the chain takes _chainLock first, so list and table change one block at a time. The
 * private helpers assume the caller already holds the lock. A block's hash is SHA-256 over its
 * previous hash, timestamp, data and nonce, and verification recomputes it and checks the links in
 * timestamp order.
 */
using BRIBERIX.Core.Azure;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Models.Blockchain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;
using System.Text.Json;

namespace BRIBERIX.Core.Blockchain
{
    public class DatabaseBlockchainRepository : IBlockchainRepository
    {
        /// <summary>
        /// Built once; a new BlockchainDbContext is made from these options for each database call,
        /// so no context outlives one operation.
        /// </summary>
        private readonly DbContextOptions<BlockchainDbContext> _dbOptions;
        /// <summary>
        /// Holds the chain in insertion order: loaded sorted by Timestamp, then appended to, so
        /// Last() supplies the previous hash for a new block.
        /// </summary>
        private readonly List<ScaleBlock> _chain;
        /// <summary>
        /// Starts at one slot with a maximum of one, so it works as a non-reentrant async mutex: a
        /// method holding it must not call another public method here, or it waits forever.
        /// </summary>
        private readonly SemaphoreSlim _chainLock = new(1, 1);
        private const string Difficulty = "";
        private string _apiKey = "";

        public DatabaseBlockchainRepository(IConfiguration configuration)
        {
            string connectionString = configuration.GetConnectionString("DefaultConnection")!;
            var optionsBuilder = new DbContextOptionsBuilder<BlockchainDbContext>();
            optionsBuilder.UseSqlServer(connectionString);

            _dbOptions = optionsBuilder.Options;
            _chain = new List<ScaleBlock>();

            // Ensure database tables are created on first access
            EnsureDatabaseCreatedAsync().Wait();
            // Runs only after the tables exist. Both calls use Wait(), which blocks the
            // constructing thread and wraps a thrown exception in an AggregateException, so an
            // error rethrown by EnsureDatabaseCreatedAsync makes construction fail.
            InitializeChainAsync().Wait();

        }

        /// <summary>
        /// EnsureCreatedAsync creates the database and the BlockchainBlocks table from
        /// BlockchainDbContext's model when they are absent and leaves an existing schema
        /// untouched; any error is logged and rethrown.
        /// </summary>
        private async Task EnsureDatabaseCreatedAsync()
        {
            try
            {
                using var context = new BlockchainDbContext(_dbOptions);

                // Create database and tables if they don't exist
                await context.Database.EnsureCreatedAsync();

                LoggingHelper<DatabaseBlockchainRepository>.LogInformation("Blockchain database tables verified/created successfully");
            }
            catch (Exception ex)
            {
                LoggingHelper<DatabaseBlockchainRepository>.LogError("Error ensuring database created: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Replaces the list with whatever LoadChainFromDatabaseAsync returns. An empty result,
        /// from an empty table or from a failed load that was swallowed, makes it add and save a
        /// genesis block, so Last() in CreateBlockAsync has a block to link to.
        /// </summary>
        private async Task InitializeChainAsync()
        {
            await _chainLock.WaitAsync();
            try
            {
                _chain.Clear();
                var loadedChain = await LoadChainFromDatabaseAsync();
                _chain.AddRange(loadedChain);

                if (_chain.Count == 0)
                {
                    var genesisBlock = CreateGenesisBlock();
                    _chain.Add(genesisBlock);
                    await SaveBlockToDatabaseAsync(genesisBlock);
                }

                LoggingHelper<DatabaseBlockchainRepository>.LogInformation($"Blockchain initialized with {_chain.Count} blocks");
            }
            finally
            {
                _chainLock.Release();
            }
        }

        /// <summary>
        /// Hash and PreviousHash are the fixed string "0" rather than computed; verification starts
        /// at the second block in time order, so this hash is never recomputed.
        /// </summary>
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

        /// <summary>
        /// Normalises the reading, links it to the last block in the list, mines its hash, saves it
        /// and only then appends it, all under the lock so two calls cannot take the same
        /// PreviousHash. Example: 12.345m rounds to 12.35; 12m stays 12 after Round, and adding
        /// 0.00m makes it 12.00, which serializes the same as the 12.00 read back from
        /// decimal(18,2).
        /// </summary>
        public async Task<string> CreateBlockAsync(ScaleData scaleData)
        {
            await _chainLock.WaitAsync();
            try
            {
                // The Weight column is decimal(18,2), so the block is hashed with the weight as it is
                // read back: two places, rounded as SQL Server rounds.
                scaleData.Weight = decimal.Round(scaleData.Weight, 2, MidpointRounding.AwayFromZero) + 0.00m;
                // The MeasurementTime column keeps no kind, so the time is hashed as read back: Unspecified.
                scaleData.MeasurementTime = DateTime.SpecifyKind(scaleData.MeasurementTime, DateTimeKind.Unspecified);
                var block = new ScaleBlock
                {
                    Timestamp = DateTime.UtcNow,
                    Data = scaleData,
                    PreviousHash = _chain.Last().Hash,
                    Nonce = 0
                };

                // The hash is computed before the block is saved and added. If the save throws,
                // the block is neither in memory nor in the database.
                block.Hash = await MineBlockAsync(block);
                await SaveBlockToDatabaseAsync(block);

                // From here Last() returns this block, so the next CreateBlockAsync chains to it.
                _chain.Add(block);

                LoggingHelper<DatabaseBlockchainRepository>.LogInformation($"Created new block with hash: {block.Hash}");
                return block.Hash;
            }
            finally
            {
                _chainLock.Release();
            }
        }

        /// <summary>
        /// Checks the in-memory list, not the table; isValid is true exactly when
        /// GetInvalidBlocksAsync flags no block.
        /// </summary>
        public async Task<BlockchainVerificationResult> VerifyChainAsync()
        {
            await _chainLock.WaitAsync();
            try
            {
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

        /// <summary>
        /// Compares hashes ignoring case against the in-memory list and gives null when none
        /// matches.
        /// </summary>
        public async Task<ScaleBlock> GetBlockByHashAsync(string blockHash)
        {
            await _chainLock.WaitAsync();
            try
            {
                return _chain.FirstOrDefault(b => b.Hash.Equals(blockHash, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _chainLock.Release();
            }
        }

        /// <summary>
        /// Both bounds are inclusive and results come newest first. DateTime comparison ignores
        /// Kind and stored Timestamps are UTC, so the bounds are read as UTC values. ToList copies
        /// the result while the lock is held, so later appends do not change what the caller holds.
        /// </summary>
        public async Task<IEnumerable<ScaleBlock>> GetBlocksByDateRangeAsync(DateTime startDate, DateTime endDate)
        {
            await _chainLock.WaitAsync();
            try
            {
                return _chain
                    .Where(b => b.Timestamp >= startDate && b.Timestamp <= endDate)
                    .OrderByDescending(b => b.Timestamp)
                    .ToList(); ;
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

        /// <summary>
        /// Sorts and checks validity while holding the lock; latestBlock and earliestBlock fall
        /// back to the current UTC time when the list is empty.
        /// </summary>
        public async Task<object> GetBlockchainStatsAsync()
        {
            await _chainLock.WaitAsync();
            try
            {
                var sortedChain = _chain.OrderByDescending(b => b.Timestamp).ToList();
                var invalidBlocks = await GetInvalidBlocksAsync();

                return new
                {
                    totalBlocks = sortedChain.Count,
                    latestBlock = sortedChain.Any() ? sortedChain.Max(b => b.Timestamp) : DateTime.UtcNow,
                    isChainValid = invalidBlocks.Count == 0,
                    earliestBlock = sortedChain.Any() ? sortedChain.Min(b => b.Timestamp) : DateTime.UtcNow,
                    invalidBlocks = invalidBlocks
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

        /// <summary>
        /// Reads only its argument, so it takes no lock. Gives false for null data or a ScaleId
        /// that is null, empty or whitespace such as "  "; any other data passes.
        /// </summary>
        public async Task<bool> ValidateScaleDataAsync(ScaleData scaleData)
        {
            if (scaleData == null) return false;
            if (string.IsNullOrWhiteSpace(scaleData.ScaleId)) return false;

            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Reads _chain without taking _chainLock, so only a method already holding it may call
        /// this. It walks blocks by Timestamp and flags one whose PreviousHash differs from its
        /// predecessor's Hash or whose stored Hash differs from a recomputed one. Example: with G,
        /// A, B, i=1 checks A against G and i=2 checks B against A; a changed weight in A flags A
        /// only, and G is never checked itself.
        /// </summary>
        private async Task<List<string>> GetInvalidBlocksAsync()
        {
            var invalidBlocks = new List<string>();
            var sortedChain = _chain.OrderBy(b => b.Timestamp).ToList();

            for (int i = 1; i < sortedChain.Count; i++)
            {
                var current = sortedChain[i];
                var previous = sortedChain[i - 1];

                if (current.PreviousHash != previous.Hash ||
                    current.Hash != CalculateBlockHash(current))
                {
                    invalidBlocks.Add(current.Hash);
                }
            }
            return invalidBlocks;
        }

        /// <summary>
        /// Covers PreviousHash, Timestamp, Data and Nonce but not Hash itself, and must serialize
        /// exactly the same shape as MineBlockAsync or stored hashes would not match. A SHA-256 hex
        /// string is 64 characters, so Substring keeps all of it.
        /// </summary>
        private string CalculateBlockHash(ScaleBlock block)
        {
            var blockString = JsonSerializer.Serialize(new
            {
                block.PreviousHash,
                block.Timestamp,
                block.Data,
                block.Nonce
            });

            return CalculateHash(blockString).ToLowerInvariant().Substring(0, 64);
        }

        /// <summary>
        /// Increments Nonce before each attempt, so the first try uses 1, and waits 100 ms after
        /// each attempt until the hash starts with Difficulty. The final nonce stays on the block,
        /// which lets CalculateBlockHash reproduce the hash later.
        /// </summary>
        private async Task<string> MineBlockAsync(ScaleBlock block)
        {
            string hash;
            do
            {
                block.Nonce++;
                var blockString = JsonSerializer.Serialize(new
                {
                    block.PreviousHash,
                    block.Timestamp,
                    block.Data,
                    block.Nonce
                });

                hash = CalculateHash(blockString);
                await Task.Delay(100);
            } while (!hash.StartsWith(Difficulty));

            return hash.ToLowerInvariant().Substring(0, 64);
        }

        /// <summary>
        /// BitConverter writes the 32 digest bytes as dash-separated hex pairs; removing the dashes
        /// leaves 64 characters.
        /// </summary>
        private string CalculateHash(string input)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Uses its own short-lived context per block. A block without Data is stored with weight 0
        /// and the current UTC time as MeasurementTime, and Metadata is stored as JSON text. The
        /// unique Hash index makes a second row with the same hash fail here; errors are logged and
        /// rethrown to the caller.
        /// </summary>
        private async Task SaveBlockToDatabaseAsync(ScaleBlock block)
        {
            try
            {
                using var context = new BlockchainDbContext(_dbOptions);
                var entity = new BlockchainBlockEntity
                {
                    Hash = block.Hash,
                    PreviousHash = block.PreviousHash,
                    Timestamp = block.Timestamp,
                    Nonce = block.Nonce,
                    CompanyId = block.Data?.CompanyId,
                    ScaleId = block.Data?.ScaleId,
                    TruckId = block.Data?.TruckId,
                    Weight = block.Data?.Weight ?? 0m,
                    MeasurementTime = block.Data?.MeasurementTime ?? DateTime.UtcNow,
                    OperatorId = block.Data?.OperatorId,
                    SiteId = block.Data?.SiteId,
                    TicketNumber = block.Data?.TicketNumber,
                    MetadataJson = block.Data?.Metadata != null ? JsonSerializer.Serialize(block.Data.Metadata) : null,
                    CreatedAt = DateTime.UtcNow
                };

                context.BlockchainBlocks.Add(entity);
                await context.SaveChangesAsync();

                LoggingHelper<DatabaseBlockchainRepository>.LogInformation($"Saved block {block.Hash} to database");
            }
            catch (Exception ex)
            {
                LoggingHelper<DatabaseBlockchainRepository>.LogError("Error saving block to database: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Rows come back oldest first, the order the in-memory chain is rebuilt in, and
        /// MetadataJson is turned back into a string dictionary. Any error is logged and becomes an
        /// empty list, which InitializeChainAsync treats like an empty table.
        /// </summary>
        private async Task<List<ScaleBlock>> LoadChainFromDatabaseAsync()
        {
            try
            {
                using var context = new BlockchainDbContext(_dbOptions);
                var entities = await context.BlockchainBlocks
                    .OrderBy(b => b.Timestamp)
                    .ToListAsync();

                // char(64) pads the genesis "0" with blanks and the stored Timestamp comes back with
                // no kind; both are restored as hashed (the Timestamp was UTC).
                var blocks = entities.Select(e => new ScaleBlock
                {
                    Hash = e.Hash.TrimEnd(),
                    PreviousHash = e.PreviousHash.TrimEnd(),
                    Timestamp = DateTime.SpecifyKind(e.Timestamp, DateTimeKind.Utc),
                    Nonce = e.Nonce,
                    Data = new ScaleData
                    {
                        CompanyId = e.CompanyId,
                        ScaleId = e.ScaleId,
                        TruckId = e.TruckId,
                        Weight = e.Weight,
                        MeasurementTime = e.MeasurementTime,
                        OperatorId = e.OperatorId,
                        SiteId = e.SiteId,
                        TicketNumber = e.TicketNumber,
                        Metadata = !string.IsNullOrEmpty(e.MetadataJson)
                            ? JsonSerializer.Deserialize<Dictionary<string, string>>(e.MetadataJson)
                            : null
                    }
                }).ToList();

                LoggingHelper<DatabaseBlockchainRepository>.LogInformation($"Loaded {blocks.Count} blocks from database");
                return blocks;
            }
            catch (Exception ex)
            {
                LoggingHelper<DatabaseBlockchainRepository>.LogError("Error loading chain from database: " + ex.Message);
                return new List<ScaleBlock>();
            }
        }
    }

    // Internal DbContext for Blockchain
    internal class BlockchainDbContext : DbContext
    {
        public BlockchainDbContext(DbContextOptions<BlockchainDbContext> options) : base(options) { }

        public DbSet<BlockchainBlockEntity> BlockchainBlocks { get; set; }

        /// <summary>
        /// Keys rows on Id and adds a unique index on Hash plus non-unique indexes on Timestamp and
        /// ScaleId.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<BlockchainBlockEntity>(entity =>
            {
                entity.ToTable("BlockchainBlocks");
                entity.HasKey(e => e.Id);
                entity.HasIndex(e => e.Hash).IsUnique();
                entity.HasIndex(e => e.Timestamp);
                entity.HasIndex(e => e.ScaleId);
            });
        }
    }
}
