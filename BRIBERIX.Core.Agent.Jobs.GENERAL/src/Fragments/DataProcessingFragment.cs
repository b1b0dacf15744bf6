/*
 * Simulates a data-processing job step: it reads a mode, a comma-separated list of data types and
 * a shard count from the shared fragment context, fakes work with random delays and random item
 * counts, and reports item totals, timing, throughput, a random quality score and a shard
 * efficiency as output data. ExecuteAsync fills in defaults and hands off to
 * ExecuteDistributedProcessingAsync, which picks one of three mode methods and then derives the
 * timing metrics from their totals. All randomness comes from one Random per instance.
 * SendResultToCaller is separate: it posts an already-serialized result to another agent over HTTP
 * and is not called from here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Agent;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Sample fragment demonstrating distributed data processing
    /// Shows how fragments can coordinate processing across multiple agents
    /// </summary>
    public class DataProcessingFragment : IJobFragment
    {
        /// <summary>
        /// Reports the DataProcessing kind to the runtime; the database maintenance fragment below
        /// reports the same kind.
        /// </summary>
        public FragmentType Type => FragmentType.DataProcessing;

        /// <summary>
        /// Initialized empty, then replaced in the constructor; the public setter lets a caller
        /// overwrite it, and the current value is what ExecuteAsync copies into its result and
        /// logs.
        /// </summary>
        public string FragmentId { get; set; } = string.Empty;
        public string ParentJobId { get; set; } = string.Empty;

        /// <summary>
        /// One generator per instance, shared by every mode method for both delay lengths and item
        /// counts.
        /// </summary>
        private readonly Random _random;

        public DataProcessingFragment()
        {
            // The N format gives 32 hex digits with no hyphens, appended to the data_processing_
            // prefix.
            FragmentId = $"data_processing_{Guid.NewGuid():N}";
            _random = new Random();
        }

        public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Starts as a failure; only the item count check further down can set Success to true,
            // and a cancellation or exception leaves it false with ErrorMessage filled.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<DataProcessingFragment>.LogInformation($"Starting distributed data processing fragment {FragmentId}", false);

                // Check if task was cancelled
                if (context.CancellationToken.IsCancellationRequested)
                {
                    // Cancellation is checked only here; once processing starts, the simulated
                    // delays do not observe the token.
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Simulate distributed data processing
                var agentHash = context.GetSharedData<string>("original_agent_hash", null) ?? "";
                // Mode and data types fall back to defaults only when the lookup yields null; an
                // empty data_types string still splits into one empty entry, which is processed as
                // one type.
                var processingMode = context.GetSharedData<string>("processing_mode", null) ?? "distributed";
                var dataTypes = context.GetSharedData<string>("data_types", null) ?? "sensor_data,scale_data";
                // shard_count is an int, as the jobs write it; a missing value falls back to 3
                // shards.
                var shardCount = context.GetSharedData<int>("shard_count", 3);

                // With the defaults, two data types times three shards give six simulated batches.
                var processingResults = await ExecuteDistributedProcessingAsync(agentHash, processingMode, dataTypes, shardCount);

                result.OutputData["processed_items"] = processingResults.ProcessedItems;
                result.OutputData["processing_time_ms"] = processingResults.ProcessingTimeMs;
                result.OutputData["throughput_per_second"] = processingResults.ThroughputPerSecond;
                result.OutputData["quality_score"] = processingResults.QualityScore;
                result.OutputData["shard_efficiency"] = processingResults.ShardEfficiency;
                // Every batch adds at least 10 items, so this is false only when no batch ran, as
                // with a shardCount of zero.
                result.Success = processingResults.ProcessedItems > 0;

                LoggingHelper<DataProcessingFragment>.LogInformation(
                    $"Data processing fragment {FragmentId} completed. " +
                    $"Processed {processingResults.ProcessedItems} items in {processingResults.ProcessingTimeMs}ms");
            }
            catch (Exception ex)
            {
                // Errors from the processing step were already logged there before being rethrown,
                // so they appear in the log twice.
                LoggingHelper<DataProcessingFragment>.LogError($"Error in data processing fragment {FragmentId}: {ex.Message}", false);
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Stricter than ExecuteAsync: it requires a non-empty original_agent_hash and
        /// processing_mode, although ExecuteAsync substitutes defaults when they are missing.
        /// </summary>
        public async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Check if required data is available
            var agentHash = context.GetSharedData<string>("original_agent_hash", null);
            var processingMode = context.GetSharedData<string>("processing_mode", null);
            
            // The 1 ms delay only makes the method yield; the answer depends solely on the two
            // checks.
            await Task.Delay(1);
            return !string.IsNullOrEmpty(agentHash) && !string.IsNullOrEmpty(processingMode);
        }

        /// <summary>
        /// Always true, so agent placement never restricts this fragment.
        /// </summary>
        public bool CanExecuteOnAgent(string agentHash)
        {
            // This functionality can be executed on any agent with data processing capabilities
            // No specific agent requirements for data processing
            return true;
        }

        /// <summary>
        /// Send fragment result to caller agent using existing HTTP infrastructure
        /// </summary>
        public void SendResultToCaller(string jsonResult, string callerHash = null)
        {
            // A null or empty callerHash returns silently, without logging or sending.
            if (string.IsNullOrEmpty(callerHash)) return;
            
            try
            {
                LoggingHelper<DataProcessingFragment>.LogInformation($"Sending data processing results to caller {callerHash}");

                // Wait blocks the calling thread until the send finishes; a failure surfaces as an
                // AggregateException, which the catch below handles like any other exception.
                HttpHelper.Send(new SendAgentMessageRequest()
                {
                    AgentHash = callerHash,
                    Message = jsonResult,
                    Caller = "DataProcessingFragment",
                    Level = 0,
                    Method = "SendResultToCaller"
                }).Wait();
            }
            catch (Exception e)
            {
                LoggingHelper<DataProcessingFragment>.LogError($"Error sending results to caller {callerHash}: {e.Message}", false);
            }
        }

        // Simulated processing methods

        private async Task<ProcessingResults> ExecuteDistributedProcessingAsync(string agentHash, string mode, string dataTypes, int shardCount)
        {
            var results = new ProcessingResults();
            var startTime = DateTime.UtcNow;

            try
            {
                // Matching ignores case, so Parallel and PARALLEL pick the parallel branch; any
                // unknown mode falls through to distributed, the same as the default.
                switch (mode.ToLower())
                {
                    case "distributed":
                        results = await ProcessDistributedModeAsync(dataTypes, shardCount);
                        break;
                    case "parallel":
                        results = await ProcessParallelModeAsync(dataTypes, shardCount);
                        break;
                    case "sequential":
                        results = await ProcessSequentialModeAsync(dataTypes, shardCount);
                        break;
                    default:
                        results = await ProcessDistributedModeAsync(dataTypes, shardCount);
                        break;
                }

                // Calculate performance metrics
                results.ProcessingTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                // Time covers the whole mode call including its simulated delays; throughput
                // scales items per millisecond to seconds, e.g. 300 items in 1500 ms gives 300 /
                // 1500 * 1000 = 200 items/sec. If no time elapsed it stays 0.
                if (results.ProcessingTimeMs > 0)
                {
                    results.ThroughputPerSecond = (results.ProcessedItems / results.ProcessingTimeMs) * 1000.0;
                }
                
                // Efficiency divides the total over all data types by shardCount alone; see
                // CalculateShardEfficiency.
                results.ShardEfficiency = CalculateShardEfficiency(results.ProcessedItems, shardCount);

                LoggingHelper<DataProcessingFragment>.LogInformation(
                    $"Distributed processing completed in {mode} mode. " +
                    $"Throughput: {results.ThroughputPerSecond:F2} items/sec, " +
                    $"Quality: {results.QualityScore:F2}%");
            }
            catch (Exception ex)
            {
                LoggingHelper<DataProcessingFragment>.LogError($"Error in distributed processing: {ex.Message}", false);
                // Rethrows after logging so ExecuteAsync records the message in ErrorMessage.
                throw;
            }

            return results;
        }

        private async Task<ProcessingResults> ProcessDistributedModeAsync(string dataTypes, int shardCount)
        {
            var results = new ProcessingResults();
            // Split keeps surrounding spaces; they are trimmed only for the log text.
            var types = dataTypes.Split(',');

            // Simulate distributed processing across shards
            foreach (var dataType in types)
            {
                // Shards run one after another within each type, so total time is the sum of all
                // delays, 50 to 199 ms per shard.
                for (int shard = 0; shard < shardCount; shard++)
                {
                    await Task.Delay(_random.Next(50, 200)); // Simulate processing time
                    
                    // Next's upper bound is exclusive, so each shard adds 10 to 99 items.
                    var itemsProcessed = _random.Next(10, 100);
                    results.ProcessedItems += itemsProcessed;
                    
                    LoggingHelper<DataProcessingFragment>.LogInformation(
                        $"Shard {shard} processed {itemsProcessed} items of {dataType.Trim()}");
                }
            }

            // NextDouble is in [0, 1), so the score lies between 85 and 95, rounded to two
            // decimals.
            results.QualityScore = Math.Round(85.0 + (_random.NextDouble() * 10.0), 2);
            return results;
        }

        private async Task<ProcessingResults> ProcessParallelModeAsync(string dataTypes, int shardCount)
        {
            var results = new ProcessingResults();
            var types = dataTypes.Split(',');
            
            // Simulate parallel processing by processing all shards simultaneously
            var tasks = types.Select(async dataType =>
            {
                var typeResults = new ProcessingResults();
                // All shards of a type start at once, and all types run at once through the outer
                // Select, so elapsed time is close to the longest single delay. Enumerable.Range
                // throws for a negative shardCount, which reaches ExecuteAsync as an error.
                var shardTasks = Enumerable.Range(0, shardCount).Select(async shard =>
                {
                    await Task.Delay(_random.Next(30, 150)); // Faster parallel processing
                    // Each shard contributes 15 to 119 items.
                    return _random.Next(15, 120);
                });

                var shardResults = await Task.WhenAll(shardTasks);
                typeResults.ProcessedItems = shardResults.Sum();
                
                LoggingHelper<DataProcessingFragment>.LogInformation(
                    $"Parallel processing completed for {dataType.Trim()}: {typeResults.ProcessedItems} items");
                
                return typeResults;
            });

            // Waiting on every type task before summing makes the total include all shards of all
            // types.
            var allResults = await Task.WhenAll(tasks);
            results.ProcessedItems = allResults.Sum(r => r.ProcessedItems);
            // Score lies between 80 and 95.
            results.QualityScore = Math.Round(80.0 + (_random.NextDouble() * 15.0), 2);
            
            return results;
        }

        private async Task<ProcessingResults> ProcessSequentialModeAsync(string dataTypes, int shardCount)
        {
            var results = new ProcessingResults();
            var types = dataTypes.Split(',');

            foreach (var dataType in types)
            {
                for (int shard = 0; shard < shardCount; shard++)
                {
                    // Same shape as distributed mode but with 100 to 299 ms delays and 20 to 149
                    // items per shard.
                    await Task.Delay(_random.Next(100, 300)); // Slower sequential processing
                    
                    var itemsProcessed = _random.Next(20, 150);
                    results.ProcessedItems += itemsProcessed;
                    
                    LoggingHelper<DataProcessingFragment>.LogInformation(
                        $"Sequential processing: Shard {shard} processed {itemsProcessed} items of {dataType.Trim()}");
                }
            }

            // Score lies between 90 and 98.
            results.QualityScore = Math.Round(90.0 + (_random.NextDouble() * 8.0), 2);
            return results;
        }

        private double CalculateShardEfficiency(int processedItems, int shardCount)
        {
            // Guards the division below; zero shards yields 0 rather than a division error.
            if (shardCount == 0) return 0.0;
            
            var expectedItemsPerShard = 100.0; // Expected items per shard
            var actualItemsPerShard = (double)processedItems / shardCount;
            // Capped at 100. Example: 180 items over 3 shards is 60 per shard, 60 / 100 * 100 =
            // 60%; 450 items over 3 shards is 150 per shard, capped to 100%. With two data types
            // the total already spans both, which pushes values toward the cap.
            var efficiency = Math.Min(100.0, (actualItemsPerShard / expectedItemsPerShard) * 100.0);
            
            return Math.Round(efficiency, 2);
        }

        // Supporting data classes
        private class ProcessingResults
        {
            /// <summary>
            /// Mode methods fill only ProcessedItems and QualityScore;
            /// ExecuteDistributedProcessingAsync adds the time, throughput and efficiency
            /// afterwards.
            /// </summary>
            public int ProcessedItems { get; set; }
            public double ProcessingTimeMs { get; set; }
            public double ThroughputPerSecond { get; set; }
            public double QualityScore { get; set; }
            public double ShardEfficiency { get; set; }
        }
    }
}
