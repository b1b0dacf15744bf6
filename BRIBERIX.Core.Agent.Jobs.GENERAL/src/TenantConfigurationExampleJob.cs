using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.Extensions;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    /// <summary>
    /// Example job demonstrating how to use tenant configurations
    /// This job shows various ways to access and use tenant-specific configurations
    /// </summary>
    public class TenantConfigurationExampleJob : BaseJob
    {
        public TenantConfigurationExampleJob(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
        {
            Name = nameof(TenantConfigurationExampleJob);
            Description = "Demonstrates tenant configuration usage patterns";
        }

        /// <summary>
        /// The tick method that gets called periodically
        /// </summary>
        public override async Task Tick()
        {
            // Skips the tick when the base decides it must not run; the reason lives in
            // CheckFireAndForget.
            if (CheckFireAndForget())
                return;

            // Paired with EndTick in finally so the throttle is always released.
            StartTick(throttle: true);

            try
            {
                LogJobInformation("Starting TenantConfigurationExampleJob execution");

                // Method 1: Access tenant configurations directly from IAgentJob interface
                // Since BaseJob implements IAgentJob, you can call these methods directly
                this.LogTenantConfigKeys(); // Log all available tenant config keys for debugging

                // Example 1: Get simple string configuration
                await DemonstrateBasicConfiguration();

                // Example 2: Get complex object configuration
                await DemonstrateComplexConfiguration();

                // Example 3: Job-specific configuration (shadows general config)
                await DemonstrateJobSpecificConfiguration();

                // Example 4: Using configuration for conditional logic
                await DemonstrateConditionalLogic();

                // Example 5: Configuration validation and fallbacks
                await DemonstrateConfigurationValidation();

                LogJobInformation("TenantConfigurationExampleJob completed successfully");
            }
            catch (Exception ex)
            {
                // The first failing step ends the tick; later steps are skipped.
                LogJobError("Error in TenantConfigurationExampleJob: " + ex.Message);
            }
            finally
            {
                EndTick(throttle: true);
            }
        }

        /// <summary>
        /// Demonstrates basic configuration retrieval
        /// </summary>
        private async Task DemonstrateBasicConfiguration()
        {
            LogJobInformation("=== Basic Configuration Example ===");

            // Get simple configuration with default fallback
            string apiEndpoint = this.GetTenantConfigString("api_endpoint", "https://default-api.example.com");
            LogJobInformation($"API Endpoint: {apiEndpoint}");

            // The default 30 is used only when the key is absent; its range is checked later in
            // the validation step.
            int timeoutSeconds = this.GetTenantConfigInt("timeout_seconds", 30);
            LogJobInformation($"Timeout: {timeoutSeconds} seconds");

            bool enableLogging = this.GetTenantConfigBool("enable_detailed_logging", false);
            LogJobInformation($"Detailed logging enabled: {enableLogging}");

            // Example with different data types
            double retryMultiplier = this.GetTenantConfigDouble("retry_multiplier", 1.5);
            LogJobInformation($"Retry multiplier: {retryMultiplier}");

            // DateTime.MinValue marks that no date was set.
            DateTime lastProcessed = this.GetTenantConfigDateTime("last_processed_date", DateTime.MinValue);
            LogJobInformation($"Last processed: {lastProcessed}");

            // Simulate API call with dynamic endpoint
            await SimulateApiCall(apiEndpoint, timeoutSeconds, enableLogging);
        }

        /// <summary>
        /// Demonstrates complex object configuration retrieval
        /// </summary>
        private async Task DemonstrateComplexConfiguration()
        {
            LogJobInformation("=== Complex Configuration Example ===");

            // Get complex objects from configuration
            var databaseSettings = this.GetTenantConfigObject<DatabaseSettings>("database_settings");
            // A missing or unreadable object comes back null and is skipped.
            if (databaseSettings != null)
            {
                LogJobInformation($"Database Host: {databaseSettings.Host}");
                LogJobInformation($"Database Port: {databaseSettings.Port}");
                LogJobInformation($"Connection Timeout: {databaseSettings.ConnectionTimeout}");
                LogJobInformation($"Enable SSL: {databaseSettings.EnableSsl}");
            }

            // Get configuration as lists
            var processingRules = this.GetTenantConfigStringList("processing_rules");
            if (processingRules.Any())
            {
                LogJobInformation($"Processing rules: {string.Join(", ", processingRules)}");
            }

            // Get dictionary configuration
            var fieldMappings = this.GetTenantConfigDictionary("field_mappings");
            if (fieldMappings.Any())
            {
                LogJobInformation($"Field mappings: {string.Join(", ", fieldMappings.Select(kv => $"{kv.Key}={kv.Value}"))}");
            }

            await Task.Delay(100); // Simulate async work
        }

        /// <summary>
        /// Demonstrates job-specific configuration (overrides general configuration)
        /// </summary>
        private async Task DemonstrateJobSpecificConfiguration()
        {
            LogJobInformation("=== Job-Specific Configuration Example ===");

            // Job-specific configuration automatically takes precedence over general configuration
            // For example: "TenantConfigurationExampleJob.batch_size" overrides "general.batch_size"
            int batchSize = this.GetTenantConfigInt("TenantConfigurationExampleJob.batch_size", 100);
            int maxRetries = this.GetTenantConfigInt("TenantConfigurationExampleJob.max_retries", 3);
            bool enableParallelProcessing = this.GetTenantConfigBool("TenantConfigurationExampleJob.enable_parallel", false);

            LogJobInformation($"Job-specific batch size: {batchSize}");
            LogJobInformation($"Job-specific max retries: {maxRetries}");
            LogJobInformation($"Job-specific parallel processing: {enableParallelProcessing}");

            // Simulate batch processing with job-specific settings
            await SimulateBatchProcessing(batchSize, enableParallelProcessing);
        }

        /// <summary>
        /// Demonstrates using configuration for conditional logic
        /// </summary>
        private async Task DemonstrateConditionalLogic()
        {
            LogJobInformation("=== Conditional Logic Example ===");

            // Use boolean configuration to control feature flags
            if (this.HasTenantConfig("enable_advanced_features") &&
                this.GetTenantConfigBool("enable_advanced_features", false))
            {
                LogJobInformation("Advanced features enabled - executing advanced logic");
                await ExecuteAdvancedLogic();
            }
            else
            {
                LogJobInformation("Advanced features disabled - executing basic logic");
                await ExecuteBasicLogic();
            }

            // Use string configuration for different tenant types
            string tenantType = this.GetTenantConfigString("tenant_type", "standard");
            // Case-insensitive, so "Premium" matches; any unknown value, including the default
            // "standard", runs the standard logic.
            switch (tenantType.ToLower())
            {
                case "premium":
                    await ExecutePremiumLogic();
                    break;
                case "enterprise":
                    await ExecuteEnterpriseLogic();
                    break;
                default:
                    await ExecuteStandardLogic();
                    break;
            }
        }

        /// <summary>
        /// Demonstrates configuration validation and fallback strategies
        /// </summary>
        private async Task DemonstrateConfigurationValidation()
        {
            LogJobInformation("=== Configuration Validation Example ===");

            // Validate required configurations
            string[] requiredConfigs = { "api_endpoint", "timeout_seconds" };
            var missingConfigs = new List<string>();

            foreach (var config in requiredConfigs)
            {
                // Presence only; a key with a bad value still counts as present.
                if (!this.HasTenantConfig(config))
                {
                    missingConfigs.Add(config);
                }
            }

            if (missingConfigs.Any())
            {
                LogJobWarning($"Missing required configurations: {string.Join(", ", missingConfigs)}");
            }

            // Validate configuration values
            int timeout = this.GetTenantConfigInt("timeout_seconds", 30);
            // Accepted range is 1 to 300 seconds; 0, negatives and e.g. 600 are replaced by 30.
            if (timeout <= 0 || timeout > 300)
            {
                LogJobWarning($"Invalid timeout value: {timeout}. Using default value of 30 seconds.");
                // The corrected timeout is local to this method and does not reach other steps.
                timeout = 30;
            }

            // Complex validation for complex configurations
            var databaseSettings = this.GetTenantConfigObject<DatabaseSettings>("database_settings");
            // Null settings are left as they are; only present but invalid settings are replaced.
            if (databaseSettings != null && !IsValidDatabaseSettings(databaseSettings))
            {
                LogJobWarning("Invalid database settings detected. Using default settings.");
                databaseSettings = GetDefaultDatabaseSettings();
            }

            await Task.Delay(100); // Simulate async work
        }

        /// <summary>
        /// Simulates an API call with the given configuration
        /// </summary>
        private async Task SimulateApiCall(string endpoint, int timeout, bool enableLogging)
        {
            if (enableLogging)
            {
                LogJobInformation($"Making API call to {endpoint} with {timeout}s timeout");
            }

            await Task.Delay(100); // Simulate API call

            if (enableLogging)
            {
                LogJobInformation("API call completed successfully");
            }
        }

        /// <summary>
        /// Simulates batch processing with given configuration
        /// </summary>
        private async Task SimulateBatchProcessing(int batchSize, bool enableParallel)
        {
            LogJobInformation($"Processing in batches of {batchSize} (parallel: {enableParallel})");
            await Task.Delay(200); // Simulate batch processing
        }

        /// <summary>
        /// Simulates advanced logic execution
        /// </summary>
        private async Task ExecuteAdvancedLogic()
        {
            LogJobInformation("Executing advanced logic with enhanced features");
            await Task.Delay(150);
        }

        /// <summary>
        /// Simulates basic logic execution
        /// </summary>
        private async Task ExecuteBasicLogic()
        {
            LogJobInformation("Executing basic logic");
            await Task.Delay(100);
        }

        /// <summary>
        /// Simulates premium tenant logic
        /// </summary>
        private async Task ExecutePremiumLogic()
        {
            LogJobInformation("Executing premium tenant logic");
            await Task.Delay(120);
        }

        /// <summary>
        /// Simulates enterprise tenant logic
        /// </summary>
        private async Task ExecuteEnterpriseLogic()
        {
            LogJobInformation("Executing enterprise tenant logic");
            await Task.Delay(180);
        }

        /// <summary>
        /// Simulates standard tenant logic
        /// </summary>
        private async Task ExecuteStandardLogic()
        {
            LogJobInformation("Executing standard tenant logic");
            await Task.Delay(100);
        }

        /// <summary>
        /// Validates database settings
        /// </summary>
        private bool IsValidDatabaseSettings(DatabaseSettings settings)
        {
            // Requires a non-empty host and positive port and timeout; EnableSsl is not checked.
            return !string.IsNullOrEmpty(settings.Host) &&
                   settings.Port > 0 &&
                   settings.ConnectionTimeout > 0;
        }

        /// <summary>
        /// Returns default database settings
        /// </summary>
        private DatabaseSettings GetDefaultDatabaseSettings()
        {
            // Fallback used when tenant database settings fail validation.
            return new DatabaseSettings
            {
                Host = "localhost",
                Port = 1433,
                ConnectionTimeout = 30,
                EnableSsl = false
            };
        }

        /// <summary>
        /// Example class for complex configuration
        /// </summary>
        public class DatabaseSettings
        {
            public string Host { get; set; } = string.Empty;
            public int Port { get; set; }
            public int ConnectionTimeout { get; set; }
            public bool EnableSsl { get; set; }
        }
    }
}
