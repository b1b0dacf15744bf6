using BRIBERIX.Core.Helper.Logging;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Helper.Http
{
    public class ExecutorHttpHelper
    {
        /// <summary>
        /// Read on every request, so a change takes effect on the next call; null, empty or blank
        /// means no Authorization header is sent.
        /// </summary>
        public static string? API_KEY { get; set; }

        // Performance optimization: Control bandwidth monitoring via environment variable
        private static readonly bool _bandwidthMonitoringEnabled =
            Environment.GetEnvironmentVariable("BRIBERIX_DISABLE_BANDWIDTH_MONITORING")?.ToLower() != "true";

        /// <summary>
        /// One client is shared by all calls so connections are reused; its handler and timeout are
        /// fixed once here, and changing the environment variable later has no effect on it.
        /// </summary>
        private static readonly HttpClient SharedClient = CreateHttpClientStatic();
        
        // SignalR Loop Prevention: ThreadLocal recursion guard per thread
        private static readonly ThreadLocal<bool> _isLogging = new ThreadLocal<bool>(() => false);

        /// <summary>
        /// Creates HTTP client with SignalR-compatible configuration
        /// </summary>
        private static HttpClient CreateHttpClientStatic()
        {
            var baseHandler = new HttpClientHandler();

            // Performance optimization: Only wrap handler if bandwidth monitoring is enabled
            HttpMessageHandler finalHandler = _bandwidthMonitoringEnabled
                ? new BandwidthMonitoringHandler(HttpHelper.BandwidthMonitor) { InnerHandler = baseHandler }
                : baseHandler;

            // Create HTTP client
            var client = new HttpClient(finalHandler);

            // SignalR Loop Prevention: Increase HTTP timeout to accommodate SignalR broadcast latency
            client.Timeout = TimeSpan.FromSeconds(10);

            return client;
        }

        /// <summary>
        /// Creates an HTTP request with API_KEY authentication header
        /// NOTE: API_KEY validation is handled by Executor - BRIBERIX Core only adds header if configured
        /// </summary>
        private static HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string requestUrl)
        {
            var request = new HttpRequestMessage(method, requestUrl);
            
            // Add Bearer token if API_KEY is configured - Executor handles validation
            if (!string.IsNullOrEmpty(API_KEY))
            {
                var sanitizedApiKey = API_KEY.Trim();
                // Trimming removes only leading and trailing whitespace, so a CR or LF inside the
                // key still rejects it; such a key is logged and the request goes out with no
                // Authorization header rather than failing.
                if (!string.IsNullOrEmpty(sanitizedApiKey) && !sanitizedApiKey.Contains('\n') && !sanitizedApiKey.Contains('\r'))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sanitizedApiKey);
                }
                else
                {
                    LoggingHelper<ExecutorHttpHelper>.LogError("API_KEY contains invalid characters or is malformed", persistDb: false);
                }
            }
            
            return request;
        }

        /// <summary>
        /// Checks if the executor is healthy by calling the /health endpoint
        /// </summary>
        /// <returns>True if the executor is healthy, false otherwise</returns>
        public static async Task<bool> IsHealthy(string executorBaseUrl)
        {
            try
            {
                var _httpClient = SharedClient;
                // The base URL is joined as given, so a trailing slash yields a double slash
                // before "health".
                var requestUrl = $"{executorBaseUrl}/health";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await _httpClient.SendAsync(httpRequest).ConfigureAwait(false);
                
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var healthResponse = JsonSerializer.Deserialize<HealthResponse>(json);
                    
                    // The status is matched case-insensitively; a missing status, a JSON null body
                    // or any other value counts as unhealthy.
                    return healthResponse?.Status?.ToLowerInvariant() == "healthy";
                }
            }
            catch (Exception)
            {
                // Silently fail for health checks to avoid log spam during initialization
            }
            
            // Reached for non-success status codes and for any exception, including timeouts,
            // network errors and malformed JSON.
            return false;
        }

        /// <summary>
        /// Sends one log entry as JSON; every failure is written to console and debug output and
        /// swallowed, so callers never see an exception.
        /// </summary>
        public static async Task Log(LogRequest request, string executorBaseUrl)
        {
            try
            {
                var _httpClient = SharedClient;
                var requestUrl = $"{executorBaseUrl}/Log";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Post, requestUrl);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(httpRequest).ConfigureAwait(false);
                // A non-success status throws here and is reported through the general error
                // handler below, never back to the caller.
                response.EnsureSuccessStatusCode();
            }
            // Handle TaskCanceledException with inner timeout exception (common in container scaling scenarios)
            catch (TaskCanceledException tcEx) when (tcEx.InnerException is TimeoutException || tcEx.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                LogTimeoutError($"Timeout logging data to executor: {tcEx.Message}");
            }
            // SignalR Loop Prevention: Handle HTTP timeout gracefully with console fallback
            catch (TimeoutException timeoutEx)
            {
                LogTimeoutError($"Timeout logging data to executor: {timeoutEx.Message}");
            }
            catch (Exception ex)
            {
                // Errors are written only to console and debug output, never sent to the executor,
                // so a failing executor cannot trigger further log posts from here.
                LogExecutorError($"Error logging data to executor: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs timeout errors with loop prevention - uses console/debug output instead of Executor logging
        /// </summary>
        private static void LogTimeoutError(string message)
        {
            // The flag is per thread, so only re-entry on the same thread is blocked; a second
            // thread reporting a failure at the same moment still writes its own message.
            if (_isLogging.Value) 
            {
                System.Diagnostics.Debug.WriteLine($"[SIGNALR-LOOP-PREVENTION] Blocked recursive log: {message}");
                return; 
            }

            try
            {
                _isLogging.Value = true;
                var currenthostname = Environment.MachineName;
                var fullMessage = $"{DateTime.Now.ToShortDateString()}:{DateTime.Now.ToShortTimeString()} [WARNING] [{currenthostname}] [ExecutorHttpHelper]: [EXECUTOR-TIMEOUT] {message}{Environment.NewLine}";
                
                // Write to console (visible in container logs)
                Console.WriteLine(fullMessage);
                
                // Also write to debug output
                System.Diagnostics.Debug.WriteLine(fullMessage);
            }
            catch
            {
                // Ignore logging errors to prevent cascading failures
                System.Diagnostics.Debug.WriteLine($"[EXECUTOR-ERROR] {message}");
            }
            finally
            {
                // Cleared in finally so a throwing write cannot leave the guard stuck on, which
                // would silence every later message on this thread.
                _isLogging.Value = false;
            }
        }

        /// <summary>
        /// Logs general executor errors with loop prevention - uses console/debug output instead of Executor logging
        /// </summary>
        private static void LogExecutorError(string message)
        {
            // SignalR Loop Prevention: Check recursion guard before logging
            if (_isLogging.Value) 
            {
                System.Diagnostics.Debug.WriteLine($"[SIGNALR-LOOP-PREVENTION] Blocked recursive log: {message}");
                return; // Break the loop - don't create more logs
            }

            try
            {
                // Set recursion guard flag
                _isLogging.Value = true;
                
                var currenthostname = Environment.MachineName;
                var fullMessage = $"{DateTime.Now.ToShortDateString()}:{DateTime.Now.ToShortTimeString()} [ERROR] [{currenthostname}] [ExecutorHttpHelper]: [EXECUTOR-ERROR] {message}{Environment.NewLine}";
                
                // Write to console (visible in container logs)
                Console.WriteLine(fullMessage);
                
                // Also write to debug output
                System.Diagnostics.Debug.WriteLine(fullMessage);
            }
            catch
            {
                // Ignore logging errors to prevent cascading failures
                System.Diagnostics.Debug.WriteLine($"[EXECUTOR-ERROR] {message}");
            }
            finally
            {
                // Always clear recursion guard
                _isLogging.Value = false;
            }
        }

        // Health check response DTO matching the Executor API response
        private class HealthResponse
        {
            [JsonPropertyName("status")]
            public string Status { get; set; } = string.Empty;
            [JsonPropertyName("timestamp")]
            public DateTime Timestamp { get; set; }
            [JsonPropertyName("service")]
            public string Service { get; set; } = string.Empty;
            [JsonPropertyName("stats")]
            public object? Stats { get; set; }
        }
    }
}
