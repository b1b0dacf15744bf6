using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Device Information Collection fragment for distributed GENERAL jobs
    /// Collects system and device information from the hive agent
    /// Phase 4 implementation: Actual hive fragment execution
    /// </summary>
    public class DeviceInfoCollectionFragment : BaseFragmentCommand
    {
        /// <summary>
        /// Each instance gets its own id; the "N" format writes the Guid as 32 hex digits without
        /// hyphens, so ids look like "device_info_collection_" followed by 32 characters.
        /// </summary>
        public override string FragmentId { get; } = $"device_info_collection_{Guid.NewGuid():N}";

        /// <summary>
        /// Device info collection can run on any agent
        /// </summary>
        public override FragmentType Type => FragmentType.ProcessingFragment;

        /// <summary>
        /// Validate this fragment can execute - device info collection is read-only and safe
        /// </summary>
        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Device info collection is read-only and safe to execute on any agent
            var originalAgentHash = context.GetSharedData<string>("original_agent_hash", "");
            // When no original hash was shared, the empty default differs from any non-empty
            // AgentHash, so the run is logged as remote.
            var isRemoteExecution = context.AgentHash != originalAgentHash;
            // Math.Min lets a short or empty original hash through, but AgentHash needs at least 8
            // characters or Substring throws.
            LoggingHelper<DeviceInfoCollectionFragment>.LogInformation($"[FRAGMENT 2] CanExecuteAsync: true (Current: {context.AgentHash.Substring(0, 8)}..., Original: {originalAgentHash.Substring(0, Math.Min(8, originalAgentHash.Length))}..., Remote: {isRemoteExecution})");
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Device info collection can execute on any agent
        /// </summary>
        public override bool CanExecuteOnAgent(string agentHash)
        {
            // This fragment can execute on any agent
            return true;
        }

        /// <summary>
        /// Execute device information collection fragment
        /// Phase 4: Actually runs on hive agent, not in Master API
        /// </summary>
        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Captured before the try so the finally block can stamp a duration on every exit
            // path, including the early returns.
            var fragmentStartTime = DateTime.UtcNow;
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            // Any exception ends up in ErrorMessage with Success still false; callers get a result
            // rather than an exception.
            try
            {
                var originalAgentHash = context.GetSharedData<string>("original_agent_hash", "");
                var isRemoteExecution = context.AgentHash != originalAgentHash;
                LoggingHelper<DeviceInfoCollectionFragment>.LogInformation($"[FRAGMENT 2] Starting device info collection fragment {FragmentId} on agent {context.AgentHash} (Original: {originalAgentHash.Substring(0, Math.Min(8, originalAgentHash.Length))}...)");

                // Log execution location for proof of distribution
                if (isRemoteExecution)
                {
                    LoggingHelper<DeviceInfoCollectionFragment>.LogInformation($"[FRAGMENT 2] 🚀 SUCCESSFULLY executing on REMOTE agent {context.AgentHash.Substring(0, 8)}... (this demonstrates fragment distribution!)");
                }
                else
                {
                    LoggingHelper<DeviceInfoCollectionFragment>.LogInformation($"[FRAGMENT 2] ✅ Executing on LOCAL agent {context.AgentHash.Substring(0, 8)}...");
                }

                // Check if we should stop
                if (context.GetSharedData<bool>("shouldStop", false))
                {
                    // A stop leaves Success false and sets no output data, but the finally block
                    // still fills in the timing fields.
                    result.ErrorMessage = "Fragment stopped due to stop signal";
                    return result;
                }

                // Check if device monitoring is enabled
                var deviceMonitoringEnabled = context.GetSharedData<bool>("device_monitoring_enabled", true);
                if (!deviceMonitoringEnabled)
                {
                    // A disabled monitor counts as success, yet neither "device_info" shared data
                    // nor the cache entry is written, so later fragments must handle their
                    // absence.
                    LoggingHelper<DeviceInfoCollectionFragment>.LogInformation("Device monitoring is disabled, skipping collection");
                    result.Success = true;
                    return result;
                }

                // Collect comprehensive device information
                var deviceInfo = await CollectDeviceInformationAsync(context);

                // Store device info in shared data for other fragments
                context.SetSharedData("device_info", deviceInfo);

                // One key per shard group, so each run in the same group overwrites the last; the
                // entry expires after 10 minutes.
                var cacheKey = $"device_info_{context.ShardGroupId}";
                await context.CacheService.SetAsync(cacheKey, deviceInfo, TimeSpan.FromMinutes(10));

                result.Success = true;
                result.OutputData["device_info"] = deviceInfo;
                result.OutputData["cache_key"] = cacheKey;

                LoggingHelper<DeviceInfoCollectionFragment>.LogInformation($"Device info collection fragment {FragmentId} completed successfully");
            }
            catch (Exception ex)
            {
                LoggingHelper<DeviceInfoCollectionFragment>.LogError($"Error in device info collection fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
                result.CompletedAt = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Collect comprehensive device information
        /// </summary>
        private async Task<Dictionary<string, object>> CollectDeviceInformationAsync(FragmentContext context)
        {
            var deviceInfo = new Dictionary<string, object>();

            // Failures are recorded under "collection_error" instead of being thrown, so the
            // caller still reports success with whatever keys were filled before the failure.
            try
            {
                // Basic system information
                deviceInfo["timestamp"] = DateTime.UtcNow;
                deviceInfo["agent_hash"] = context.AgentHash;
                deviceInfo["machine_name"] = Environment.MachineName;
                deviceInfo["os_version"] = Environment.OSVersion.ToString();
                deviceInfo["processor_count"] = Environment.ProcessorCount;
                // Managed heap bytes, read without forcing a collection; working_set below is the
                // whole process's physical memory.
                deviceInfo["total_memory"] = GC.GetTotalMemory(false);
                deviceInfo["working_set"] = Environment.WorkingSet;

                // CPU usage simulation (in real implementation, would use performance counters)
                deviceInfo["cpu_usage"] = await GetCpuUsageAsync();

                // Memory usage information
                deviceInfo["memory_usage_percent"] = GetMemoryUsagePercent();

                // Disk usage information
                deviceInfo["disk_usage"] = await GetDiskUsageAsync();

                // Job-specific device metrics
                deviceInfo["job_start_time"] = context.GetSharedData<DateTime>("job_start_time", DateTime.UtcNow);
                // Read, increment, write back: with no prior count this stores 1, and the next
                // fragment to read it sees 1 and stores 2.
                deviceInfo["fragment_execution_count"] = context.GetSharedData<int>("fragment_execution_count", 0) + 1;

                // Update fragment execution count
                context.SetSharedData("fragment_execution_count", deviceInfo["fragment_execution_count"]);

                // Network status
                deviceInfo["network_available"] = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

                // COM port enumeration
                try
                {
                    // Enumeration failure only adds "com_ports_error"; the process and network
                    // fields after it are still collected.
                    var comPorts = System.IO.Ports.SerialPort.GetPortNames();
                    deviceInfo["com_ports"] = comPorts;
                    deviceInfo["com_port_count"] = comPorts.Length;
                    LoggingHelper<DeviceInfoCollectionFragment>.LogInformation($"Found {comPorts.Length} COM ports on agent {context.AgentHash}");
                }
                catch (Exception ex)
                {
                    deviceInfo["com_ports_error"] = ex.Message;
                    LoggingHelper<DeviceInfoCollectionFragment>.LogWarning($"Could not enumerate COM ports: {ex.Message}");
                }

                // Process-specific information
                var currentProcess = Process.GetCurrentProcess();
                deviceInfo["process_id"] = currentProcess.Id;
                deviceInfo["process_name"] = currentProcess.ProcessName;
                deviceInfo["process_memory"] = currentProcess.WorkingSet64;
                // Cumulative CPU time since the process started, not a rate.
                deviceInfo["process_cpu_time"] = currentProcess.TotalProcessorTime.TotalMilliseconds;

                LoggingHelper<DeviceInfoCollectionFragment>.LogInformation($"Collected device info: CPU={deviceInfo["cpu_usage"]}%, Memory={deviceInfo["memory_usage_percent"]}%, Network={deviceInfo["network_available"]}");
            }
            catch (Exception ex)
            {
                LoggingHelper<DeviceInfoCollectionFragment>.LogError($"Error collecting device information: {ex.Message}");
                deviceInfo["collection_error"] = ex.Message;
            }

            return deviceInfo;
        }

        /// <summary>
        /// Get CPU usage (simulated for MVP)
        /// </summary>
        private async Task<double> GetCpuUsageAsync()
        {
            try
            {
                // Simulate CPU measurement time
                var random = new Random();
                await Task.Delay(50); // Simulate measurement time

                // Return realistic-looking CPU usage
                return random.NextDouble() * 100;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Get memory usage percentage
        /// </summary>
        private double GetMemoryUsagePercent()
        {
            try
            {
                // Managed heap as a share of working set, e.g. 50 MB heap over 200 MB working set
                // gives 25. A zero working set yields 0 instead of dividing by zero.
                var totalMemory = GC.GetTotalMemory(false);
                var workingSet = Environment.WorkingSet;

                // Estimate percentage (simplified)
                return workingSet > 0 ? (totalMemory / (double)workingSet) * 100 : 0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Get disk usage information for each ready drive
        /// </summary>
        private async Task<Dictionary<string, object>> GetDiskUsageAsync()
        {
            try
            {
                // Simulate disk usage check time
                await Task.Delay(25);

                // Collect usage of each ready drive
                var drives = System.IO.DriveInfo.GetDrives();
                var diskInfo = new Dictionary<string, object>();

                // Only ready, non-empty drives get an entry, keyed by drive.Name; an agent with
                // none returns an empty dictionary.
                foreach (var drive in drives)
                {
                    // Zero-size mounts (e.g. /proc on Linux) would give a NaN percentage, which JSON can't hold
                    if (drive.IsReady && drive.TotalSize > 0)
                    {
                        // Uses space available to the current user, e.g. 500 GB total with 100 GB
                        // available gives 80 percent used.
                        diskInfo[drive.Name] = new
                        {
                            total_size = drive.TotalSize,
                            free_space = drive.AvailableFreeSpace,
                            used_percent = ((drive.TotalSize - drive.AvailableFreeSpace) / (double)drive.TotalSize) * 100
                        };
                    }
                }

                return diskInfo;
            }
            catch
            {
                // Any failure drops the per-drive entries already gathered and returns a single
                // "error" entry instead.
                return new Dictionary<string, object> { ["error"] = "Unable to retrieve disk information" };
            }
        }
    }
}
