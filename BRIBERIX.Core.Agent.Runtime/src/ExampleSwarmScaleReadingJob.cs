using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.SwarmManagement;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;
using System.IO.Ports;

namespace BRIBERIX.Core.Agent.Runtime
{
    /// <summary>
    /// Example swarm job that demonstrates how to scale reading operations across satellites
    /// </summary>
    public class ExampleSwarmScaleReadingJob : BaseJobSwarming
    {
        /// <summary>
        /// Keyed by scale id. Filled by local reads and by satellite results, and read by status
        /// queries.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScaleReading> _scaleReadings;
        private readonly object _resultsLock = new object();
        /// <summary>
        /// The expected total and the received count are reset together in
        /// CreateSwarmJobDefinition.
        /// </summary>
        private int _totalReadingsExpected = 0;
        private int _readingsReceived = 0;
        
        /// <summary>
        /// Supported device types for this job
        /// </summary>
        protected override List<string> SupportedDeviceTypes => 
            new List<string> { "SCALE", "WEIGHT_SENSOR", "LOAD_CELL", "TRUCK_SCALE", "FLOOR_SCALE" };
        
        /// <summary>
        /// Maximum devices per satellite (scale readings can be parallelized)
        /// </summary>
        protected override int MaxDevicesPerSatellite => 5;
        
        /// <summary>
        /// Initializes a new instance of the ExampleSwarmScaleReadingJob class.
        /// </summary>
        public ExampleSwarmScaleReadingJob(string agentHash, IConfigurationRoot configuration, ICacheService cacheService) 
            : base(agentHash, configuration, cacheService)
        {
            Name = "ExampleSwarmScaleReading";
            Description = "Example swarm job for distributed scale reading operations";
            _scaleReadings = new ConcurrentDictionary<string, ScaleReading>();
        }
        
        /// <summary>
        /// Initializes a new instance with memory cache
        /// </summary>
        public ExampleSwarmScaleReadingJob(string agentHash, IConfigurationRoot configuration) 
            : this(agentHash, configuration, new MemoryCacheService())
        {
        }

        public override async Task Tick()
        {
            LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"ExampleSwarmScaleReadingJob starting", true);
            
            // Skip while IsRunning reports a tick in progress, so ticks never overlap. This return
            // comes before the try, so EndTick is not called for a skipped tick.
            if (IsRunning)
                return;
            
            // EndTick sits in the finally below, so a failing cycle still ends the tick.
            StartTick(true);

            try
            {
                // Initialize swarm coordination
                InitializeSharding();
                
                // Check if this is continuous monitoring mode
                bool continuousMode = false;
                if (Parameters != null)
                {
                    // Either key turns on continuous mode. A missing key or a non-boolean value
                    // leaves it off.
                    continuousMode = ParseBoolParameter("continuous") || 
                                   ParseBoolParameter("continuous_mode");
                }
                
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Continuous mode: {continuousMode}");
                
                if (continuousMode)
                {
                    // Get reading interval for continuous monitoring
                    int readingInterval = int.TryParse(Parameters?.GetValueOrDefault("reading_interval_seconds", "30"), out var interval) ? interval : 30;
                    
                    // A missing or non-numeric reading_interval_seconds gives 30.
                    LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Starting continuous scale reading with {readingInterval}s intervals");
                    
                    // Continuous monitoring loop
                    while (!ShouldStop)
                    {
                        try
                        {
                            await ExecuteScaleReadingCycleAsync();
                            
                            // Wait for next interval
                            for (int i = 0; i < readingInterval && !ShouldStop; i++)
                            {
                                // Sleeping in 1-second steps checks ShouldStop each second, so a
                                // stop request waits about a second rather than the full interval.
                                await Task.Delay(1000);
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error in continuous scale reading cycle: {ex.Message}");
                            // After the pause the loop condition is checked again, so a stop
                            // request still ends the loop.
                            await Task.Delay(5000); // Brief pause before retry
                        }
                    }
                }
                else
                {
                    LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Executing single scale reading cycle");
                    await ExecuteScaleReadingCycleAsync();
                }
                
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"ExampleSwarmScaleReadingJob completed");
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Fatal error in ExampleSwarmScaleReadingJob: {ex.Message}");
            }
            finally
            {
                EndTick(true);
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"ExampleSwarmScaleReadingJob EndTick completed");
            }
        }
        
        /// <summary>
        /// Execute scale reading cycle with swarm coordination if beneficial
        /// </summary>
        private async Task ExecuteScaleReadingCycleAsync()
        {
            // Each cycle summarises only the readings it takes itself
            _scaleReadings.Clear();

            if (UseSwarmCoordination && SwarmController != null)
            {
                // Execute with swarm coordination
                var success = await ExecuteWithSwarmCoordinationAsync();
                // Only a false result falls back to local reading. An exception from the swarm
                // path propagates to Tick instead.
                if (!success)
                {
                    LoggingHelper<ExampleSwarmScaleReadingJob>.LogWarning("Swarm coordination failed, falling back to traditional execution");
                    await ExecuteTraditionalJobAsync();
                }
            }
            else
            {
                // Execute traditionally
                await ExecuteTraditionalJobAsync();
            }
        }
        
        /// <summary>
        /// Execute scale reading job using traditional single-agent approach
        /// </summary>
        protected override async Task ExecuteTraditionalJobAsync()
        {
            LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Executing traditional scale reading job {Name}");

            try
            {
                // Discover local scales
                var localScales = await DiscoverLocalScalesAsync();
                
                // With no scales, nothing is processed or cached for this cycle.
                if (!localScales.Any())
                {
                    LoggingHelper<ExampleSwarmScaleReadingJob>.LogWarning("No local scales found for traditional execution");
                    return;
                }
                
                foreach (var scaleId in localScales)
                {
                    if (ShouldStop)
                    {
                        // Breaking here still goes on to process the readings gathered so far.
                        break;
                    }
                    
                    try
                    {
                        var reading = await ReadScaleAsync(scaleId);
                        // A later reading of the same scale replaces the earlier one.
                        _scaleReadings[scaleId] = reading;
                        
                        LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Read scale {scaleId}: {reading.Weight} {reading.Unit}");
                    }
                    catch (Exception ex)
                    {
                        // One failing scale is logged and the remaining scales are still read.
                        LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error reading scale {scaleId}: {ex.Message}");
                    }
                }
                
                // Process all readings
                await ProcessScaleReadingsAsync();
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error in traditional scale reading execution: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Create swarm job definition with scale-specific parameters
        /// </summary>
        protected override SwarmJobDefinition CreateSwarmJobDefinition(Dictionary<string, List<string>> deviceMap)
        {
            // Calculate total expected readings
            _totalReadingsExpected = deviceMap.Values.Sum(devices => devices.Count);
            // Example: {A:[s1,s2], B:[s3]} gives an expected total of 3. The received count
            // restarts at 0 with each new definition.
            _readingsReceived = 0;
            
            var jobDefinition = base.CreateSwarmJobDefinition(deviceMap);
            jobDefinition.JobName = "ScaleReadingOperation";
            jobDefinition.Timeout = TimeSpan.FromMinutes(2); // Shorter timeout for scale readings
            
            // Add scale-specific parameters
            jobDefinition.Parameters["operation"] = "read_weight";
            // All parameter values are passed as strings.
            jobDefinition.Parameters["timeout_seconds"] = "30";
            jobDefinition.Parameters["retry_count"] = "3";
            jobDefinition.Parameters["expected_readings"] = _totalReadingsExpected.ToString();
            
            return jobDefinition;
        }
        
        /// <summary>
        /// Process successful scale reading from satellite
        /// </summary>
        protected override async Task ProcessSuccessfulSatelliteResultAsync(string satelliteHash, JobExecutionResult result)
        {
            try
            {
                if (result.OutputData.ContainsKey("scale_readings"))
                {
                    var readingsJson = result.OutputData["scale_readings"].ToString();
                    // The output is read as a JSON object mapping scale id to reading. Null text
                    // becomes "{}" and yields no readings.
                    var satelliteReadings = JsonSerializer.Deserialize<Dictionary<string, ScaleReading>>(readingsJson ?? "{}");
                    
                    lock (_resultsLock)
                    {
                        foreach (var reading in satelliteReadings)
                        {
                            _scaleReadings[reading.Key] = reading.Value;
                            // Counted per entry, so a scale id sent twice counts twice but is
                            // stored once.
                            _readingsReceived++;
                        }
                    }
                    
                    LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Processed {satelliteReadings.Count} scale readings from satellite {satelliteHash}");
                }
                
                // Check if all readings are complete
                if (_readingsReceived >= _totalReadingsExpected)
                {
                    // Because the test is >=, every result after the count is reached processes
                    // again. With an expected total of 0, the first result triggers processing.
                    LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"All scale readings received ({_readingsReceived}/{_totalReadingsExpected})");
                    await ProcessScaleReadingsAsync();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error processing satellite scale readings from {satelliteHash}: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Process failed scale reading from satellite
        /// </summary>
        protected override async Task ProcessFailedSatelliteResultAsync(string satelliteHash, JobExecutionResult result)
        {
            LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Satellite {satelliteHash} failed scale reading: {result.ErrorMessage}");
            
            // Recovery only logs and waits. No devices are re-queued.
            await HandleFailedSatelliteAsync(satelliteHash);
        }
        
        /// <summary>
        /// Discover scales connected locally
        /// </summary>
        private async Task<List<string>> DiscoverLocalScalesAsync()
        {
            var scales = new List<string>();
            
            try
            {
                // Simulate scale discovery
                // In a real implementation, this would interface with actual scale hardware
                var comPorts = SerialPort.GetPortNames();
                
                foreach (var port in comPorts)
                {
                    // Simulate checking if a scale is connected on this port
                    if (await IsScaleConnectedAsync(port))
                    {
                        // Example: port COM3 becomes id SCALE_COM3.
                        scales.Add($"SCALE_{port}");
                    }
                }
                
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Discovered {scales.Count} local scales");
            }
            catch (Exception ex)
            {
                // On error the scales found so far are returned, possibly none, which the caller
                // treats as no scales.
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error discovering local scales: {ex.Message}");
            }
            
            return scales;
        }
        
        /// <summary>
        /// Check if scale is connected on specified port
        /// </summary>
        private async Task<bool> IsScaleConnectedAsync(string port)
        {
            try
            {
                // Simulate scale detection
                await Task.Delay(100); // Simulate check time
                // Only port names containing "COM" qualify. Next(0, 3) returns 0, 1 or 2, so one
                // check in three reports a scale.
                return port.Contains("COM") && Random.Shared.Next(0, 3) == 0; // 33% chance
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Read weight from scale
        /// </summary>
        private async Task<ScaleReading> ReadScaleAsync(string scaleId)
        {
            try
            {
                // Simulate scale reading
                await Task.Delay(500); // Simulate reading time
                
                // NextDouble is in [0, 1), so the weight is in [0, 1000) before rounding to two
                // decimals.
                var weight = Random.Shared.NextDouble() * 1000; // 0-1000 lbs
                var unit = "lbs";
                // Next(0, 10) > 1 keeps 2 through 9, which is 8 of the 10 values.
                var stable = Random.Shared.Next(0, 10) > 1; // 80% stable readings
                
                return new ScaleReading
                {
                    ScaleId = scaleId,
                    Weight = Math.Round(weight, 2),
                    Unit = unit,
                    IsStable = stable,
                    Timestamp = DateTime.UtcNow,
                    Quality = stable ? "Good" : "Unstable"
                };
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error reading scale {scaleId}: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// Process all collected scale readings
        /// </summary>
        private async Task ProcessScaleReadingsAsync()
        {
            try
            {
                // Total and average use stable readings only. DefaultIfEmpty(0) makes the average
                // 0 when none is stable, where Average would throw on an empty sequence. Example:
                // stable 100 and 300 plus unstable 50 give a total of 400 and an average of 200.
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Processing {_scaleReadings.Count} scale readings");
                
                // Create summary
                var summary = new ScaleReadingSummary
                {
                    TotalScales = _scaleReadings.Count,
                    StableReadings = _scaleReadings.Values.Count(r => r.IsStable),
                    UnstableReadings = _scaleReadings.Values.Count(r => !r.IsStable),
                    TotalWeight = _scaleReadings.Values.Where(r => r.IsStable).Sum(r => r.Weight),
                    AverageWeight = _scaleReadings.Values.Where(r => r.IsStable).Select(r => r.Weight).DefaultIfEmpty(0).Average(),
                    ProcessedAt = DateTime.UtcNow
                };
                
                // Store results in cache
                await CacheService.SetAsync($"scale_readings_{JobId}", _scaleReadings, TimeSpan.FromHours(1));
                // Both keys carry JobId and expire after one hour.
                await CacheService.SetAsync($"scale_summary_{JobId}", summary, TimeSpan.FromHours(1));
                
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Scale Reading Summary - Total: {summary.TotalScales}, " +
                                      $"Stable: {summary.StableReadings}, Total Weight: {summary.TotalWeight:F2} lbs, " +
                                      $"Average: {summary.AverageWeight:F2} lbs");
                
                // Check for alerts or anomalies
                await CheckForAlertsAsync(summary);
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error processing scale readings: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Check for weight alerts or unusual conditions
        /// </summary>
        private async Task CheckForAlertsAsync(ScaleReadingSummary summary)
        {
            try
            {
                // Check for high weight threshold
                var maxWeightThreshold = double.TryParse(Parameters?.GetValueOrDefault("max_weight_alert", "5000"), out var maxWeight) ? maxWeight : 5000;
                
                // The threshold applies to the summed stable weight, not to each scale. A missing
                // or invalid max_weight_alert gives 5000.
                if (summary.TotalWeight > maxWeightThreshold)
                {
                    LoggingHelper<ExampleSwarmScaleReadingJob>.LogWarning($"HIGH WEIGHT ALERT: Total weight {summary.TotalWeight:F2} lbs exceeds threshold {maxWeightThreshold} lbs");
                }
                
                // Check for instability
                var maxUnstablePercent = double.TryParse(Parameters?.GetValueOrDefault("max_unstable_percent", "20"), out var maxUnstable) ? maxUnstable : 20;
                // Example: 3 unstable of 10 is 30%, above the default 20, so it warns; 2 of 10 is
                // exactly 20 and does not. With zero scales this is 0/0, NaN, which never compares
                // greater, so no warning.
                var unstablePercent = ((double)summary.UnstableReadings / summary.TotalScales) * 100;
                
                if (unstablePercent > maxUnstablePercent)
                {
                    LoggingHelper<ExampleSwarmScaleReadingJob>.LogWarning($"UNSTABLE READINGS ALERT: {unstablePercent:F1}% of readings are unstable (threshold: {maxUnstablePercent}%)");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error checking for alerts: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle failed satellite by attempting recovery
        /// </summary>
        private async Task HandleFailedSatelliteAsync(string failedSatelliteHash)
        {
            try
            {
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Attempting recovery for failed satellite {failedSatelliteHash}");
                
                // For this example, we'll just log the recovery attempt
                await Task.Delay(1000); // Simulate recovery process
                
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogInformation($"Recovery attempt completed for satellite {failedSatelliteHash}");
            }
            catch (Exception ex)
            {
                LoggingHelper<ExampleSwarmScaleReadingJob>.LogError($"Error in satellite recovery: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Get swarm job status
        /// </summary>
        public override object GetSwarmStatus()
        {
            var baseStatus = base.GetSwarmStatus();
            
            // Example: 3 of 4 readings received gives 75.0. With an expected total of 0 the
            // progress is 0, avoiding a division.
            return new
            {
                BaseStatus = baseStatus,
                ScaleReadingProgress = new
                {
                    TotalReadingsExpected = _totalReadingsExpected,
                    ReadingsReceived = _readingsReceived,
                    ProgressPercentage = _totalReadingsExpected > 0 ? (_readingsReceived * 100.0) / _totalReadingsExpected : 0,
                    StableReadings = _scaleReadings.Values.Count(r => r.IsStable),
                    UnstableReadings = _scaleReadings.Values.Count(r => !r.IsStable)
                }
            };
        }
         
        
        /// <summary>
        /// Parse boolean parameter
        /// </summary>
        private bool ParseBoolParameter(string key)
        {
            // Parameters must be non-null; Tick checks this before calling. bool.TryParse accepts
            // "true" or "false" in any case. "1", "yes" or a missing key count as false.
            return Parameters.TryGetValue(key, out var value) && 
                   bool.TryParse(value, out var result) && result;
        }
    }
    
    /// <summary>
    /// Represents a scale reading
    /// </summary>
    public class ScaleReading
    {
        public string ScaleId { get; set; } = string.Empty;
        public double Weight { get; set; }
        /// <summary>
        /// These defaults remain when a satellite's JSON omits the field.
        /// </summary>
        public string Unit { get; set; } = "lbs";
        public bool IsStable { get; set; }
        public DateTime Timestamp { get; set; }
        public string Quality { get; set; } = "Unknown";
    }
    
    /// <summary>
    /// Summary of scale readings
    /// </summary>
    public class ScaleReadingSummary
    {
        public int TotalScales { get; set; }
        public int StableReadings { get; set; }
        public int UnstableReadings { get; set; }
        public double TotalWeight { get; set; }
        public double AverageWeight { get; set; }
        public DateTime ProcessedAt { get; set; }
    }
}
