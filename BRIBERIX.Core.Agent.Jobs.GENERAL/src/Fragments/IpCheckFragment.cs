/*
 * Checks whether an IP address is reachable by ping, by TCP connect, or by both, as a fragment
 * that may run on an agent other than the one that started the job. ExecuteAsync reads its inputs
 * from shared data, hands the probe to CheckIpAsync, which dispatches to CheckPingAsync and/or
 * CheckTcpPortAsync, and then publishes the resulting dictionary to shared data and to the cache
 * keyed by shard group. Probe failures are recorded inside that dictionary rather than thrown, so
 * the fragment reports Success even when the address is unreachable. Success is false on a stop
 * signal, a missing IP, or an exception raised outside the probe.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Fragment that checks the reachability of a specified IP address
    /// Can be distributed to other agents for parallel IP checking
    /// </summary>
    public class IpCheckFragment : BaseFragmentCommand
    {
        /// <summary>
        /// Distributable marks this fragment as eligible to run on agents other than the one that
        /// created it.
        /// </summary>
        public override FragmentType Type => FragmentType.Distributable;

        public override string FragmentId { get; } = $"ip_check_{Guid.NewGuid():N}";

        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Log the execution attempt
            LoggingHelper<IpCheckFragment>.LogInformation(
                $"[FRAGMENT 1] CanExecuteAsync: true (Agent: {context.AgentHash.Substring(0, 8)}...)");

            // Always grants execution; Task.FromResult is already complete, so the await does not
            // yield.
            return await Task.FromResult(true);
        }

        public override bool CanExecuteOnAgent(string agentHash)
        {
            // Allow execution on any agent
            return true;
        }

        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Captured before the try block so the finally block measures every path, including
            // early returns.
            var fragmentStartTime = DateTime.UtcNow;
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                // With no stored original hash the default is an empty string, so any non-empty
                // AgentHash counts as remote execution.
                var originalAgentHash = context.GetSharedData<string>("original_agent_hash", "");
                var isRemoteExecution = context.AgentHash != originalAgentHash;

                LoggingHelper<IpCheckFragment>.LogInformation(
                    $"[FRAGMENT 1] Starting IP check fragment {FragmentId} on agent {context.AgentHash} (Original: {originalAgentHash.Substring(0, Math.Min(8, originalAgentHash.Length))}...)");

                if (isRemoteExecution)
                {
                    LoggingHelper<IpCheckFragment>.LogInformation(
                        $"[FRAGMENT 1] 🚀 SUCCESSFULLY executing on REMOTE agent {context.AgentHash.Substring(0, 8)}... (distributed execution)");
                }
                else
                {
                    LoggingHelper<IpCheckFragment>.LogInformation(
                        $"[FRAGMENT 1] ✅ Executing on LOCAL agent {context.AgentHash.Substring(0, 8)}...");
                }

                // The stop flag is read only once, before the probe; a flag set later does not
                // interrupt a check in progress.
                if (context.GetSharedData<bool>("shouldStop", false) == true)
                {
                    result.ErrorMessage = "Fragment stopped due to stop signal";
                    return result;
                }

                // Get the IP to check from shared data
                var ipToCheck = context.GetSharedData<string>("ip_to_check", "");
                // A missing key and an empty value are both rejected here.
                if (string.IsNullOrEmpty(ipToCheck))
                {
                    result.ErrorMessage = "No IP address provided to check";
                    return result;
                }

                LoggingHelper<IpCheckFragment>.LogInformation(
                    $"[FRAGMENT 1] Checking IP: {ipToCheck}");

                // Perform the actual IP check
                var ipCheckResult = await CheckIpAsync(ipToCheck, context);

                // Store the result in shared data for other fragments/aggregation
                context.SetSharedData("ip_check_result", ipCheckResult);

                // Also update cache for distributed access
                var cacheKey = $"ip_check_result_{context.ShardGroupId}";
                // All fragments in the same shard group write to the same key, for example
                // "ip_check_result_g1" for group "g1", and the entry expires after five minutes.
                await context.CacheService.SetAsync(cacheKey, ipCheckResult, TimeSpan.FromMinutes(5));

                // Mark as successful and add output data
                result.Success = true;
                // Success means the check ran; whether the address answered is in the dictionary's
                // "is_reachable" entry.
                result.OutputData["ip_check_result"] = ipCheckResult;
                result.OutputData["cache_key"] = cacheKey;

                LoggingHelper<IpCheckFragment>.LogInformation(
                    $"IpCheckFragment executed successfully. IP: {ipToCheck}, Status: {ipCheckResult["status"]}, ResponseTime: {ipCheckResult["response_time_ms"]}ms");
            }
            catch (Exception ex)
            {
                LoggingHelper<IpCheckFragment>.LogError(
                    $"Error in IP check fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on every exit, including the early returns and the catch, so timing fields
                // are always filled.
                result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
                result.CompletedAt = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Performs the actual IP address check using ping and optional port check
        /// </summary>
        private async Task<Dictionary<string, object>> CheckIpAsync(string ipAddress, FragmentContext context)
        {
            // These three fields are present in every outcome, including the exception path.
            var ipCheckResult = new Dictionary<string, object>
            {
                ["ip_address"] = ipAddress,
                ["timestamp"] = DateTime.UtcNow,
                ["fragment_id"] = FragmentId
            };

            var startTime = DateTime.UtcNow;

            try
            {
                // Defaults apply when shared data lacks a key: "ping", port 80 and 5000 ms.
                var checkMethod = context.GetSharedData<string>("check_method", "ping");
                var tcpPort = context.GetSharedData<int>("tcp_port", 80);
                var timeoutMs = context.GetSharedData<int>("timeout_ms", 5000);

                LoggingHelper<IpCheckFragment>.LogInformation(
                    $"Checking IP {ipAddress} using method: {checkMethod}");

                bool isReachable = false;
                var checkDetails = new Dictionary<string, object>();

                // ToLower makes the method case-insensitive ("TCP" works), while "check_method"
                // below stores the original casing.
                switch (checkMethod.ToLower())
                {
                    case "ping":
                        var pingResult = await CheckPingAsync(ipAddress, timeoutMs);
                        isReachable = pingResult.isReachable;
                        checkDetails = pingResult.details;
                        break;

                    case "tcp":
                        var tcpResult = await CheckTcpPortAsync(ipAddress, tcpPort, timeoutMs);
                        isReachable = tcpResult.isReachable;
                        checkDetails = tcpResult.details;
                        break;

                    case "both":
                        // Run both ping and TCP checks; reachable if either succeeds
                        var pingCheck = await CheckPingAsync(ipAddress, timeoutMs);
                        // The TCP check starts only after the ping finishes, so "both" can take
                        // roughly twice timeoutMs, about ten seconds with the defaults.
                        var tcpCheck = await CheckTcpPortAsync(ipAddress, tcpPort, timeoutMs);
                        
                        // Either probe succeeding is enough, and both detail dictionaries are
                        // nested under their own keys.
                        isReachable = pingCheck.isReachable || tcpCheck.isReachable;
                        checkDetails = new Dictionary<string, object>
                        {
                            ["ping_result"] = pingCheck.details,
                            ["tcp_result"] = tcpCheck.details,
                            ["combined_success"] = isReachable
                        };
                        break;

                    default:
                        // This exception is caught by the catch below, so an unknown method yields
                        // an error dictionary instead of propagating.
                        throw new ArgumentException($"Unknown check method: {checkMethod}. Use 'ping', 'tcp', or 'both'");
                }

                // Measured across the whole probe, so for "both" it includes both checks; it is
                // not the ping round-trip time.
                var responseTime = DateTime.UtcNow - startTime;

                ipCheckResult["status"] = isReachable ? "success" : "error";
                ipCheckResult["is_reachable"] = isReachable;
                ipCheckResult["response_time_ms"] = responseTime.TotalMilliseconds;
                ipCheckResult["check_method"] = checkMethod;
                ipCheckResult["check_details"] = checkDetails;

                if (!isReachable)
                {
                    ipCheckResult["error_message"] = $"IP {ipAddress} is not reachable via {checkMethod}";
                    ipCheckResult["error_type"] = "connectivity_failure";
                    
                    LoggingHelper<IpCheckFragment>.LogWarning($"IP {ipAddress} is not reachable");
                }
                else
                {
                    LoggingHelper<IpCheckFragment>.LogInformation(
                        $"IP check successful - Status: reachable, Time: {responseTime.TotalMilliseconds:F0}ms");
                }
            }
            catch (Exception ex)
            {
                // This path sets no "check_method" or "check_details", so readers must not assume
                // those keys exist.
                var responseTime = DateTime.UtcNow - startTime;
                
                ipCheckResult["status"] = "error";
                ipCheckResult["error_message"] = ex.Message;
                ipCheckResult["error_type"] = "general_exception";
                ipCheckResult["response_time_ms"] = responseTime.TotalMilliseconds;
                ipCheckResult["is_reachable"] = false;

                LoggingHelper<IpCheckFragment>.LogError(
                    $"General exception checking IP {ipAddress}: {ex.Message}");
            }

            return ipCheckResult;
        }

        /// <summary>
        /// Checks IP reachability using ping
        /// </summary>
        private async Task<(bool isReachable, Dictionary<string, object> details)> CheckPingAsync(string ipAddress, int timeoutMs)
        {
            var details = new Dictionary<string, object>();

            try
            {
                using var ping = new Ping();
                // Errors from SendPingAsync, such as an unresolvable host, are caught below and
                // reported as a "ping_status" of "Exception".
                var reply = await ping.SendPingAsync(ipAddress, timeoutMs);

                details["ping_status"] = reply.Status.ToString();
                details["round_trip_time"] = reply.RoundtripTime;
                // Buffer and Options can be null, and the null-coalescing falls back to 0 so each
                // key is always present.
                details["buffer_size"] = reply.Buffer?.Length ?? 0;
                details["ttl"] = reply.Options?.Ttl ?? 0;

                var success = reply.Status == IPStatus.Success;
                
                if (!success)
                {
                    details["error_message"] = $"Ping failed with status: {reply.Status}";
                }

                LoggingHelper<IpCheckFragment>.LogInformation(
                    $"Ping result for {ipAddress}: {reply.Status}, RTT: {reply.RoundtripTime}ms");

                return (success, details);
            }
            catch (Exception ex)
            {
                details["error_message"] = ex.Message;
                details["ping_status"] = "Exception";

                LoggingHelper<IpCheckFragment>.LogError($"Ping exception for {ipAddress}: {ex.Message}");
                
                return (false, details);
            }
        }

        /// <summary>
        /// Checks IP reachability using TCP connection
        /// </summary>
        private async Task<(bool isReachable, Dictionary<string, object> details)> CheckTcpPortAsync(string ipAddress, int port, int timeoutMs)
        {
            var details = new Dictionary<string, object>
            {
                ["tcp_port"] = port,
                ["timeout_ms"] = timeoutMs
            };

            try
            {
                using var tcpClient = new TcpClient();
                
                var connectTask = tcpClient.ConnectAsync(ipAddress, port);
                // Races the connect against a delay of timeoutMs; whichever task finishes first
                // decides the branch.
                var completedTask = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));

                // A connect task that completes without leaving the client connected also falls
                // through to the else branch.
                if (completedTask == connectTask && tcpClient.Connected)
                {
                    details["connection_status"] = "Connected";
                    details["local_endpoint"] = tcpClient.Client.LocalEndPoint?.ToString() ?? "";
                    details["remote_endpoint"] = tcpClient.Client.RemoteEndPoint?.ToString() ?? "";
                    
                    LoggingHelper<IpCheckFragment>.LogInformation(
                        $"TCP connection successful to {ipAddress}:{port}");
                    
                    return (true, details);
                }
                else
                {
                    details["connection_status"] = "Timeout";
                    details["error_message"] = $"TCP connection to {ipAddress}:{port} timed out after {timeoutMs}ms";
                    
                    LoggingHelper<IpCheckFragment>.LogWarning(
                        $"TCP connection timeout to {ipAddress}:{port}");
                    
                    return (false, details);
                }
            }
            catch (Exception ex)
            {
                // Errors thrown while starting or awaiting the connect land here, so the method
                // never throws to its caller.
                details["connection_status"] = "Exception";
                details["error_message"] = ex.Message;

                LoggingHelper<IpCheckFragment>.LogError(
                    $"TCP connection exception to {ipAddress}:{port}: {ex.Message}");
                
                return (false, details);
            }
        }
    }
}
