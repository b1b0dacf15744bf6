/*
 * Runs as a scheduled job that checks tenant configuration by logging its item count and keys,
 * then reading a string, an int and a bool value, a key-existence test and a job-prefixed key,
 * each read given a fallback value. Each tick that passes the fire-and-forget check is bracketed
 * by StartTick and EndTick, and errors are logged rather than rethrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.Extensions;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    /// <summary>
    /// Test job to verify tenant configuration system is working
    /// </summary>
    public class TenantConfigurationTestJob : BaseJob
    {
        public TenantConfigurationTestJob(string agentHash, IConfigurationRoot configuration) 
            : base(agentHash, configuration)
        {
            Name = "TenantConfigurationTestJob";
            Description = "Tests tenant configuration system functionality";
        }

        public override async Task Tick()
        {
            // A true result skips the tick before StartTick, so no EndTick is needed on that path.
            if (CheckFireAndForget())
                return;

            StartTick();

            try
            {
                LogJobInformation("=== Tenant Configuration Test Job ===");

                // Test basic tenant configuration access
                if (TenantConfiguration == null)
                {
                    // Returning here still passes through the finally block, so EndTick runs even
                    // when the configuration is missing.
                    LogJobError("TenantConfiguration is null - system not working correctly");
                    return;
                }

                LogJobInformation($"TenantConfiguration initialized with {TenantConfiguration.Count} items");

                // Log all configuration keys
                this.LogTenantConfigKeys();

                // Test different types of configuration access
                var testString = this.GetTenantConfigString("test_string", "default_value");
                var testInt = this.GetTenantConfigInt("test_int", 42);
                var testBool = this.GetTenantConfigBool("test_bool", true);

                LogJobInformation($"Test string config: {testString}");
                LogJobInformation($"Test int config: {testInt}");
                LogJobInformation($"Test bool config: {testBool}");

                // Test key existence
                var hasTestConfig = this.HasTenantConfig("test_string");
                LogJobInformation($"Has 'test_string' config: {hasTestConfig}");

                // Test with job-specific prefix
                var jobSpecificValue = this.GetTenantConfigString("TenantConfigurationTestJob.specific_setting", "job_default");
                // The key read above is the job name, a dot, then the setting name.
                LogJobInformation($"Job-specific config: {jobSpecificValue}");

                LogJobInformation("Tenant Configuration Test Job completed successfully");
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception does not leave Tick.
                LogJobError($"Error in TenantConfigurationTestJob: {ex.Message}");
            }
            finally
            {
                EndTick();
            }
        }
    }
}
