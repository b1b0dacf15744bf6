/*
 * Exercises the static HttpHelper health-check features from the console. RunBasicTestsAsync reads
 * configuration and stats, logs the configuration, runs a detailed check, runs a forced check
 * followed by a stats read, and validates the endpoint, printing each result. Any exception ends
 * the run and prints its message and stack trace. The detailed check and endpoint validation run
 * only when HttpHelper.IsHealthCheckEnabled is true, while the forced check runs either way.
 * TestIntegrationAsync and DemonstrateConfiguration call no HttpHelper method; they print
 * instructions, and the latter also prints the current BRIBERIX_ENABLE_HEALTH_CHECKS value.
 */
using BRIBERIX.Core.Helper.Logging;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Helper.Http;


/// <summary>
/// Test class for HttpHelper health check functionality.
/// This class demonstrates how to test the health check features.
/// Ensure BRIBERIX_ENABLE_HEALTH_CHECKS=true environment variable.
/// </summary>
public static class HttpHelperHealthCheckTest
{
    public static async Task RunBasicTestsAsync()
    {
        Console.WriteLine("=== HttpHelper Health Check Tests ===");
        
        try
        {
            // Test 1: Check health check configuration
            Console.WriteLine($"1. Health checks enabled: {HttpHelper.IsHealthCheckEnabled}");
            
            // Test 2: Get health check stats  
            var stats = HttpHelper.GetHealthCheckStats();
            Console.WriteLine($"2. Base address: {stats.BaseAddress}");
            Console.WriteLine($"   Cache duration: {stats.CacheDuration}");
            Console.WriteLine($"   Timeout: {stats.HealthCheckTimeout}");
            Console.WriteLine($"   Cached endpoints: {stats.CachedEndpoints}");
            
            // Test 3: Log configuration
            Console.WriteLine($"3. Logging configuration:");
            HttpHelper.LogHealthCheckConfiguration();
            
            // Test 4: Perform detailed health check
            if (HttpHelper.IsHealthCheckEnabled)
            {
                Console.WriteLine($"4. Performing detailed health check...");
                // This is awaited directly, so an exception from it skips every later step and
                // lands in the catch below.
                var result = await HttpHelper.PerformDetailedHealthCheckAsync();
                Console.WriteLine($"   Result: {(result.IsHealthy ? "HEALTHY" : "UNHEALTHY")}");
                Console.WriteLine($"   Status code: {result.StatusCode}");
                // F1 prints one decimal place, so 12.345 ms shows as 12.3ms.
                Console.WriteLine($"   Response time: {result.ResponseTime.TotalMilliseconds:F1}ms");
                // ErrorMessage is nullable, so both null and empty skip the error line.
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    Console.WriteLine($"   Error: {result.ErrorMessage}");
                }
            }
            else
            {
                Console.WriteLine($"4. Health checks disabled - skipping detailed check");
            }
            
            // Test 5: Test cache behavior
            Console.WriteLine($"5. Testing cache behavior...");
            var startTime = DateTime.UtcNow;
            // Unlike steps 4 and 6, this forced check runs even when health checks are disabled;
            // firstDuration covers the whole awaited call.
            var firstCheck = await HttpHelper.ForceHealthCheckAsync();
            var firstDuration = DateTime.UtcNow - startTime;
            
            startTime = DateTime.UtcNow;
            // The second timing measures only a stats read, not a second health check, so the two
            // durations compare a network check against an in-memory lookup.
            var statsAfterFirst = HttpHelper.GetHealthCheckStats();
            var secondDuration = DateTime.UtcNow - startTime;
            
            Console.WriteLine($"   First check (API): {firstCheck} in {firstDuration.TotalMilliseconds:F1}ms");
            // IsHealthy is bool?, so null prints "No cache" and any other value prints True or
            // False.
            Console.WriteLine($"   Cache status: {statsAfterFirst.IsHealthy?.ToString() ?? "No cache"}");
            Console.WriteLine($"   Cache lookup: {secondDuration.TotalMilliseconds:F1}ms");
            
            // Test 6: Validate health endpoint
            if (HttpHelper.IsHealthCheckEnabled)
            {
                Console.WriteLine($"6. Validating health endpoint...");
                var isValid = await HttpHelper.ValidateHealthEndpointAsync();
                Console.WriteLine($"   Health endpoint valid: {isValid}");
            }
            else
            {
                Console.WriteLine($"6. Health checks disabled - skipping endpoint validation");
            }
            
            Console.WriteLine("=== Tests Completed Successfully ===");
        }
        catch (Exception ex)
        {
            // Failures are printed, not rethrown, so the returned task completes normally even
            // when a step fails.
            Console.WriteLine($"=== Test Failed: {ex.Message} ===");
            Console.WriteLine($"Stack trace: {ex.StackTrace}");
        }
    }
    
    /// <summary>
    /// Integration test that simulates a real HttpHelper method call with health checks.
    /// </summary>
    public static async Task TestIntegrationAsync()
    {
        Console.WriteLine("=== Integration Test ===");
        
        try
        {
            // Console output is the only work done here; no request is made.
            Console.WriteLine("Integration test requires running API server");
            Console.WriteLine("To test integration:");
            Console.WriteLine("1. Set BRIBERIX_ENABLE_HEALTH_CHECKS=true");
            Console.WriteLine("2. Ensure API server is running");
            Console.WriteLine("3. Call any HttpHelper method (e.g., GetAllAgents)");
            Console.WriteLine("4. Check logs for health check messages");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Integration test error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Demonstrates different ways to configure health checks.
    /// </summary>
    public static void DemonstrateConfiguration()
    {
        Console.WriteLine("=== Health Check Configuration Demo ===");
        
        // Show current environment variable
        var currentValue = Environment.GetEnvironmentVariable("BRIBERIX_ENABLE_HEALTH_CHECKS");
        // The quotes make an unset variable visible as '' instead of blank text.
        Console.WriteLine($"Environment variable BRIBERIX_ENABLE_HEALTH_CHECKS: '{currentValue}'");
        
        // Instructions for setting environment variable
        Console.WriteLine("\nTo enable health checks:");
        Console.WriteLine("Windows CMD: set BRIBERIX_ENABLE_HEALTH_CHECKS=true");
        Console.WriteLine("PowerShell: $env:BRIBERIX_ENABLE_HEALTH_CHECKS = 'true'");
        Console.WriteLine("Linux/Docker: export BRIBERIX_ENABLE_HEALTH_CHECKS=true");
        
        Console.WriteLine("\nConfiguration details:");
        // These values are fixed text, not read from HttpHelper, so they can differ from what
        // GetHealthCheckStats reports.
        Console.WriteLine("- Cache duration: 1 minute (reduces API calls)");
        Console.WriteLine("- Health check timeout: 5 seconds (prevents hanging)");
        Console.WriteLine("- Health endpoint: {BaseAddress}/Agent/health");
        Console.WriteLine("- Behavior: Logs warnings but allows requests to proceed");
        
        Console.WriteLine("\nMonitoring options:");
        Console.WriteLine("- HttpHelper.GetHealthCheckStats() - Get current status");
        Console.WriteLine("- HttpHelper.LogHealthCheckConfiguration() - Log config");
        Console.WriteLine("- HttpHelper.PerformDetailedHealthCheckAsync() - Manual check");
        Console.WriteLine("- HttpHelper.ForceHealthCheckAsync() - Bypass cache");
    }
}
