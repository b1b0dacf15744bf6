/*
 * Runs a collect, validate, process, aggregate and store pipeline over generated data items,
 * either once or repeatedly, and either in this process or through the base class's fragment
 * execution. Tick guards against re-entry, brackets the work with StartTick and EndTick, reads the
 * mode and interval from Parameters, and calls ExecuteWithShardingAsync once per cycle. When
 * IsSharded is true, each successful fragment's "processing_result" output is deserialized into a
 * ProcessingResult and the results are merged; otherwise the in-process pipeline runs. Both paths
 * end in StoreResultsAsync, which writes the result and metrics to the cache under keys built from
 * JobId. Counters set during collection and processing feed GetShardingStatus.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Runtime
{
    /// <summary>
    /// Example sharding-enabled data processing job that demonstrates distributed processing capabilities.
    /// This job processes large datasets by splitting them into fragments that can be executed across multiple agents.
    /// </summary>
    public class ExampleDataProcessingShardingJob : BaseJobSharding
    {
        /// <summary>
        /// Its Count is reported as FragmentsCompleted in GetShardingStatus.
        /// </summary>
        private readonly ConcurrentDictionary<string, ProcessingResult> _fragmentResults = new();
        private readonly object _progressLock = new();
        /// <summary>
        /// Set by CollectDataAsync to the item count divided by 100, rounded up.
        /// </summary>
        private int _totalDataChunks = 0;
        /// <summary>
        /// Denominator for ProcessingProgress and the IsComplete check in GetShardingStatus.
        /// </summary>
        private int _totalDataItems = 0;
        /// <summary>
        /// Incremented once per processed item in ProcessDataAsync, not once per chunk, and
        /// compared against _totalDataItems for progress.
        /// </summary>
        private int _processedChunks = 0;

        public ExampleDataProcessingShardingJob(
            string agentHash,
            IConfigurationRoot configuration,
            ICacheService cacheService)
            : base(agentHash, configuration, cacheService)
        {
            Name = "ExampleDataProcessingSharding";
            Description = "Example sharding job for distributed data processing operations";
        }

        /// <summary>
        /// Creates its own MemoryCacheService, so results written by StoreResultsAsync land in that
        /// instance.
        /// </summary>
        public ExampleDataProcessingShardingJob(
            string agentHash,
            IConfigurationRoot configuration)
            : base(agentHash, configuration, new MemoryCacheService())
        {
            Name = "ExampleDataProcessingSharding";
            Description = "Example sharding job for distributed data processing operations";
        }

        /// <summary>
        /// Main job execution method called by the agent
        /// </summary>
        public override async Task Tick()
        {
            // Logged before the IsRunning check, so it also appears when the tick returns early.
            LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation("ExampleDataProcessingShardingJob starting", true);
            
            // Prevent multiple simultaneous executions
            if (IsRunning)
                return;

            // The early return above happens before StartTick, so EndTick in the finally block
            // runs only for ticks that actually started, including those that hit a fatal error.
            StartTick();
            try
            {
                // Initialize sharding capabilities
                InitializeSharding();

                // Check for continuous mode
                bool continuousMode = false;
                // GetBooleanParameter dereferences Parameters directly, so it is only called when
                // Parameters is set. Either key enables the mode, and a value must parse as a
                // bool: "true" or "True" enables it, while "1" fails to parse and counts as false.
                if (Parameters != null)
                    continuousMode = GetBooleanParameter("continuous") || GetBooleanParameter("continuous_mode");

                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Continuous mode: {continuousMode}");

                // Execute the job based on mode
                if (continuousMode)
                {
                    // A missing or non-numeric value, or null Parameters, falls back to 300; for
                    // example "60" gives sixty one-second waits between cycles.
                    var processingInterval = int.TryParse(Parameters?.GetValueOrDefault("processing_interval_seconds", "300"), out var interval) 
                        ? interval : 300;

                    LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Starting continuous data processing with {processingInterval}s intervals");

                    // A failed cycle is only logged, and the loop keeps running until ShouldStop
                    // is set.
                    while (!ShouldStop)
                    {
                        try
                        {
                            var success = await ExecuteWithShardingAsync();
                            
                            if (!success)
                            {
                                LoggingHelper<ExampleDataProcessingShardingJob>.LogWarning("Data processing cycle failed");
                            }

                            // Wait for the next processing cycle
                            for (int i = 0; i < processingInterval && !ShouldStop; i++)
                            {
                                // Waiting in one-second steps means ShouldStop is checked every
                                // second, so a stop request ends the wait within about a second
                                // instead of after the full interval. A zero or negative interval
                                // skips the wait entirely.
                                await Task.Delay(1000);
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error in continuous data processing cycle: " + ex.Message);
                            // The exception is logged and the loop retries after the pause, so a
                            // single failing cycle does not end continuous mode.
                            await Task.Delay(10000); // Wait 10 seconds before retrying
                        }
                    }
                }
                else
                {
                    // Single execution mode
                    LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation("Executing single data processing cycle");
                    
                    // Runs exactly one cycle; the outcome is logged but not returned.
                    var success = await ExecuteWithShardingAsync();
                    
                    if (success)
                    {
                        LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation("Data processing completed successfully");
                    }
                    else
                    {
                        LoggingHelper<ExampleDataProcessingShardingJob>.LogWarning("Data processing failed");
                    }
                }

                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation("ExampleDataProcessingShardingJob completed");
            }
            catch (Exception ex)
            {
                // Not rethrown, so Tick completes normally even after a fatal error.
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Fatal error in ExampleDataProcessingShardingJob: " + ex.Message);
            }
            finally
            {
                EndTick();
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation("ExampleDataProcessingShardingJob EndTick completed");
            }
        }

        /// <summary>
        /// Execute the traditional (non-sharded) version of the job
        /// </summary>
        protected override async Task ExecuteTraditionalJobAsync()
        {
            // Runs the same in-process pipeline as the non-sharded branch, and because that method
            // rethrows, failures reach this method's caller.
            await ExecuteTraditionalProcessingAsync();
        }

        /// <summary>
        /// Execute the job using sharding capabilities
        /// </summary>
        protected override async Task<bool> ExecuteWithShardingAsync()
        {
            LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Starting data processing job {Name} (IsSharded: {IsSharded})");

            try
            {
                // IsSharded is read after InitializeSharding has run in Tick, and it picks between
                // fragment execution and the in-process pipeline.
                if (IsSharded)
                {
                    // Execute fragments
                    var shardResult = await ExecuteShardsAsync();
                    
                    // Process and aggregate fragment results
                    await ProcessShardResultsAsync(shardResult);
                    
                    // True if at least one fragment succeeded; an empty result list or all-failed
                    // fragments give false. Aggregation errors are swallowed inside
                    // ProcessShardResultsAsync, so they do not change this value.
                    return shardResult.FragmentResults.Any(r => r.Success);
                }
                else
                {
                    // Execute traditional processing
                    await ExecuteTraditionalProcessingAsync();
                    // Exceptions rethrown by the pipeline are caught below and turned into false.
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error in data processing job " + Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Register default job fragments - this method should be overridden by specific implementations
        /// to define how their work can be divided into fragments
        /// </summary>
        protected override void RegisterDefaultFragments()
        {
            LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Registering data processing fragments for job {Name}");
            
            LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation("Fragment registration skipped - custom fragments need to be implemented");
        }

        private async Task ExecuteTraditionalProcessingAsync()
        {
            LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Executing traditional data processing for job {Name}");

            // Each step consumes the previous step's output, so the counts logged after
            // collection, validation and processing can only stay the same or shrink. Any step's
            // exception is logged and rethrown.
            try
            {
                // Step 1: Collect data
                var rawData = await CollectDataAsync();
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Collected {rawData.Count} data items");

                // Step 2: Validate data
                var validData = await ValidateDataAsync(rawData);
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Validated {validData.Count} data items");

                // Step 3: Process data
                var processedData = await ProcessDataAsync(validData);
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Processed {processedData.Count} data items");

                // Step 4: Aggregate results
                var aggregatedResult = await AggregateResultsAsync(processedData);
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Aggregated results: {aggregatedResult.Summary}");

                // Step 5: Store results
                await StoreResultsAsync(aggregatedResult);
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error in traditional data processing: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Only fragments that succeeded and carry a "processing_result" entry contribute; the
        /// entry's ToString value is parsed as JSON, and a null string falls back to "{}", which
        /// yields a ProcessingResult with default values. Errors are logged and not rethrown, so
        /// storing the final result is skipped when aggregation fails.
        /// </summary>
        private async Task ProcessShardResultsAsync(Runtime.JobFragments.ShardExecutionResult shardResult)
        {
            try
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Processing shard results for job {Name}");
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Total fragments: {shardResult.FragmentResults.Count}, " +
                    $"Successful: {shardResult.FragmentResults.Count(r => r.Success)}, " +
                    $"Failed: {shardResult.FragmentResults.Count(r => !r.Success)}");

                // Aggregate results from all successful fragments
                var allResults = new List<ProcessingResult>();

                foreach (var fragmentResult in shardResult.FragmentResults)
                {
                    if (fragmentResult.Success && fragmentResult.OutputData.ContainsKey("processing_result"))
                    {
                        var resultJson = fragmentResult.OutputData["processing_result"].ToString();
                        // Deserialization uses default JsonSerializer options, so JSON property
                        // names must match the ProcessingResult property names exactly, including
                        // case.
                        var processingResult = JsonSerializer.Deserialize<ProcessingResult>(resultJson ?? "{}");
                        
                        if (processingResult != null)
                        {
                            allResults.Add(processingResult);
                        }
                    }
                }

                // Create final aggregated result
                var finalResult = await AggregateFragmentResultsAsync(allResults);

                // Store final result
                await StoreResultsAsync(finalResult);

                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Completed processing shard results. Final result: {finalResult.Summary}");
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error processing shard results: " + ex.Message);
            }
        }

        #region Placeholder Implementation Methods

        /// <summary>
        /// Generates batch_size items, or 1000 when the value is missing or unparsable, with values
        /// in [0, 100), categories Category_1 to Category_5 because Next's upper bound is
        /// exclusive, and timestamps within the last 24 hours. Each item's Source is the
        /// data_source value, which defaults to "database". Generation stops early once ShouldStop
        /// is set.
        /// </summary>
        private async Task<List<DataItem>> CollectDataAsync()
        {
            var data = new List<DataItem>();

            try
            {
                var dataSource = Parameters?.GetValueOrDefault("data_source", "database");
                var batchSize = int.TryParse(Parameters?.GetValueOrDefault("batch_size", "1000"), out var size) ? size : 1000;

                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Collecting data from {dataSource} with batch size {batchSize}");

                // Placeholder data generation
                for (int i = 0; i < batchSize && !ShouldStop; i++)
                {
                    data.Add(new DataItem
                    {
                        Id = Guid.NewGuid().ToString(),
                        Value = Random.Shared.NextDouble() * 100,
                        Category = $"Category_{Random.Shared.Next(1, 6)}",
                        Timestamp = DateTime.UtcNow.AddMinutes(-Random.Shared.Next(0, 1440)), // Last 24 hours
                        Source = dataSource
                    });

                    // Simulate processing time and memory usage
                    if (i % 100 == 0)
                    {
                        // Runs when i is 0, 100, 200 and so on, so 1000 items cause 10 short
                        // delays.
                        await Task.Delay(10); // Small delay to simulate real work
                    }
                }

                // Integer ceiling division by 100: 1000 items give 10, 250 give 3, and 0 give 0.
                _totalDataChunks = (data.Count + 99) / 100; // Estimate chunks for progress tracking
                _totalDataItems = data.Count;
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Collected {data.Count} data items in {_totalDataChunks} chunks");
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error collecting data: " + ex.Message);
                throw;
            }

            return data;
        }

        /// <summary>
        /// Keeps items with a non-empty Id and Category, a non-negative Value and a Timestamp
        /// within the last 30 days. Items from CollectDataAsync meet all four conditions, so with
        /// that input only a stop request shortens the list.
        /// </summary>
        private async Task<List<DataItem>> ValidateDataAsync(List<DataItem> rawData)
        {
            var validData = new List<DataItem>();

            try
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Validating {rawData.Count} data items");

                foreach (var item in rawData)
                {
                    if (ShouldStop)
                        break;

                    // Placeholder validation logic
                    if (!string.IsNullOrEmpty(item.Id) && 
                        item.Value >= 0 && 
                        !string.IsNullOrEmpty(item.Category) &&
                        item.Timestamp > DateTime.UtcNow.AddDays(-30))
                    {
                        validData.Add(item);
                    }
                }

                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Validated {validData.Count} out of {rawData.Count} data items");
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error validating data: " + ex.Message);
                throw;
            }

            return validData;
        }

        /// <summary>
        /// ProcessedValue is Value times 1.1 and NormalizedValue is Value / 100 capped at 1.0; for
        /// example 50 becomes 55 and 0.5. Each item is stamped with this agent's AgentHash.
        /// </summary>
        private async Task<List<ProcessedDataItem>> ProcessDataAsync(List<DataItem> validData)
        {
            var processedData = new List<ProcessedDataItem>();

            try
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Processing {validData.Count} validated data items");

                foreach (var item in validData)
                {
                    if (ShouldStop)
                        break;

                    // Placeholder processing logic
                    var processed = new ProcessedDataItem
                    {
                        OriginalId = item.Id,
                        ProcessedValue = item.Value * 1.1, // Apply some transformation
                        NormalizedValue = Math.Min(item.Value / 100.0, 1.0), // Normalize to 0-1
                        Category = item.Category,
                        ProcessedAt = DateTime.UtcNow,
                        ProcessingAgent = AgentHash
                    };

                    processedData.Add(processed);

                    // Simulate processing time
                    _processedChunks++;
                    // The counter is a field, so this fires on every 100th item counted across all
                    // calls on this instance, not per call; each time it pauses 50 ms and logs the
                    // running total.
                    if (_processedChunks % 100 == 0)
                    {
                        await Task.Delay(50);
                        LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Processed {_processedChunks} items");
                    }
                }

                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Completed processing {processedData.Count} data items");
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error processing data: " + ex.Message);
                throw;
            }

            return processedData;
        }

        /// <summary>
        /// Average, Max and Min throw on an empty sequence, so each one is guarded and yields 0
        /// when there is no data. ProcessingStartTime is set five minutes before now, which makes
        /// the ProcessingDuration stored in the metrics about five minutes.
        /// </summary>
        private async Task<AggregatedResult> AggregateResultsAsync(List<ProcessedDataItem> processedData)
        {
            try
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Aggregating {processedData.Count} processed items");

                var result = new AggregatedResult
                {
                    TotalItems = processedData.Count,
                    AverageValue = processedData.Any() ? processedData.Average(p => p.ProcessedValue) : 0,
                    MaxValue = processedData.Any() ? processedData.Max(p => p.ProcessedValue) : 0,
                    MinValue = processedData.Any() ? processedData.Min(p => p.ProcessedValue) : 0,
                    CategoryCounts = processedData.GroupBy(p => p.Category)
                        .ToDictionary(g => g.Key, g => g.Count()),
                    ProcessingStartTime = DateTime.UtcNow.AddMinutes(-5), // Placeholder
                    ProcessingEndTime = DateTime.UtcNow,
                    ProcessingAgent = AgentHash
                };

                // F2 formats to two decimals, for example "Processed 3 items, Avg: 55.00, Range:
                // 11.00-99.00".
                result.Summary = $"Processed {result.TotalItems} items, " +
                               $"Avg: {result.AverageValue:F2}, " +
                               $"Range: {result.MinValue:F2}-{result.MaxValue:F2}";

                return result;
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error aggregating results: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Statistics are taken over all fragments' values flattened together, so every value
        /// weighs equally: fragment values [10, 20] and [30] average 20, not the 22.5 obtained by
        /// averaging the fragment means. Category counts are summed per key, so {X:2} and {X:3,
        /// Y:1} give {X:5, Y:1}. The time span runs from the earliest StartTime to the latest
        /// EndTime, and both default to now when the list is empty.
        /// </summary>
        private async Task<AggregatedResult> AggregateFragmentResultsAsync(List<ProcessingResult> fragmentResults)
        {
            try
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Aggregating results from {fragmentResults.Count} fragments");

                var totalItems = fragmentResults.Sum(r => r.ItemsProcessed);
                var allValues = fragmentResults.SelectMany(r => r.ProcessedValues).ToList();

                var result = new AggregatedResult
                {
                    TotalItems = totalItems,
                    AverageValue = allValues.Any() ? allValues.Average() : 0,
                    MaxValue = allValues.Any() ? allValues.Max() : 0,
                    MinValue = allValues.Any() ? allValues.Min() : 0,
                    CategoryCounts = fragmentResults
                        .SelectMany(r => r.CategoryCounts)
                        .GroupBy(kvp => kvp.Key)
                        .ToDictionary(g => g.Key, g => g.Sum(kvp => kvp.Value)),
                    ProcessingStartTime = fragmentResults.Any() ? fragmentResults.Min(r => r.StartTime) : DateTime.UtcNow,
                    ProcessingEndTime = fragmentResults.Any() ? fragmentResults.Max(r => r.EndTime) : DateTime.UtcNow,
                    ProcessingAgent = AgentHash
                };

                result.Summary = $"Aggregated {result.TotalItems} items from {fragmentResults.Count} fragments, " +
                               $"Avg: {result.AverageValue:F2}, Range: {result.MinValue:F2}-{result.MaxValue:F2}";

                return result;
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error aggregating fragment results: " + ex.Message);
                throw;
            }
        }

        private async Task StoreResultsAsync(AggregatedResult result)
        {
            // Writes two cache entries keyed by JobId: the aggregated result, which expires after
            // 2 hours, then the metrics, which expire after 1 day. FragmentCount comes from the
            // base class's Fragments collection.
            try
            {
                // Store result in cache for retrieval
                await CacheService.SetAsync($"processing_result_{JobId}", result, TimeSpan.FromHours(2));
                
                // Store metrics
                var metrics = new ProcessingMetrics
                {
                    JobId = JobId.ToString(),
                    JobName = Name,
                    TotalItems = result.TotalItems,
                    ProcessingDuration = result.ProcessingEndTime - result.ProcessingStartTime,
                    AverageValue = result.AverageValue,
                    IsSharded = IsSharded,
                    FragmentCount = Fragments.Count,
                    CompletedAt = DateTime.UtcNow
                };

                // Any failure here or in the first write is only logged, so a cache error does not
                // fail the processing cycle.
                await CacheService.SetAsync($"processing_metrics_{JobId}", metrics, TimeSpan.FromDays(1));
                
                LoggingHelper<ExampleDataProcessingShardingJob>.LogInformation($"Stored processing results and metrics for job {Name}");
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleDataProcessingShardingJob>.LogError("Error storing results: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Gets current job progress for monitoring
        /// </summary>
        public override object GetShardingStatus()
        {
            // Wraps the base status together with this job's counters. ProcessingProgress is
            // processed items × 100 / collected items, so 250 of 1000 gives 25.0, and it is 0
            // before any items are collected. IsComplete is also true when both counters are 0.
            var baseStatus = base.GetShardingStatus();
            
            return new
            {
                BaseStatus = baseStatus,
                DataProcessing = new
                {
                    TotalDataChunks = _totalDataChunks,
                    ProcessedChunks = _processedChunks,
                    ProcessingProgress = _totalDataItems > 0 ? (_processedChunks * 100.0 / _totalDataItems) : 0,
                    FragmentsCompleted = _fragmentResults.Count,
                    IsComplete = _processedChunks >= _totalDataItems
                }
            };
        }
        
        #region Helper Methods
        
        /// <summary>
        /// Helper method to get boolean value from parameter
        /// </summary>
        private bool GetBooleanParameter(string key)
        {
            // True only when the key exists and its value parses as true, ignoring case.
            // Parameters must not be null, which is why Tick checks it before calling this.
            return Parameters.TryGetValue(key, out var value) && bool.TryParse(value, out var boolValue) && boolValue;
        }
        
        #endregion
    }

    #region Data Models

    /// <summary>
    /// Raw item produced by CollectDataAsync and filtered by ValidateDataAsync.
    /// </summary>
    public class DataItem
    {
        public string Id { get; set; } = string.Empty;
        public double Value { get; set; }
        public string Category { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        public string Source { get; set; } = string.Empty;
    }

    /// <summary>
    /// Output of ProcessDataAsync, which carries the original item's Id and Category forward.
    /// </summary>
    public class ProcessedDataItem
    {
        public string OriginalId { get; set; } = string.Empty;
        public double ProcessedValue { get; set; }
        public double NormalizedValue { get; set; }
        public string Category { get; set; } = string.Empty;
        public DateTime ProcessedAt { get; set; }
        public string ProcessingAgent { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cached under processing_result_{JobId}; Summary is filled in after the other fields are set.
    /// </summary>
    public class AggregatedResult
    {
        public int TotalItems { get; set; }
        public double AverageValue { get; set; }
        public double MaxValue { get; set; }
        public double MinValue { get; set; }
        public Dictionary<string, int> CategoryCounts { get; set; } = new();
        public DateTime ProcessingStartTime { get; set; }
        public DateTime ProcessingEndTime { get; set; }
        public string ProcessingAgent { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
    }

    /// <summary>
    /// Shape expected in a fragment's "processing_result" output; its values are merged by
    /// AggregateFragmentResultsAsync.
    /// </summary>
    public class ProcessingResult
    {
        public List<double> ProcessedValues { get; set; } = new();
        public int ItemsProcessed { get; set; }
        public Dictionary<string, int> CategoryCounts { get; set; } = new();
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string FragmentId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cached under processing_metrics_{JobId}, with JobId stored as a string.
    /// </summary>
    public class ProcessingMetrics
    {
        public string JobId { get; set; } = string.Empty;
        public string JobName { get; set; } = string.Empty;
        public int TotalItems { get; set; }
        public TimeSpan ProcessingDuration { get; set; }
        public double AverageValue { get; set; }
        public bool IsSharded { get; set; }
        public int FragmentCount { get; set; }
        public DateTime CompletedAt { get; set; }
    }

    #endregion
}
