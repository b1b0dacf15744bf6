/*
 * Runs a sharded test job that reports which agents are available, checks each one's online
 * status, and then executes its fragments either through sharding or in local traditional mode.
 * RegisterDefaultFragments builds the fragment list from AgentVerificationTestFragment plus any
 * fragment types named in the "fragments" parameter, created by reflection, and
 * CreateFragmentContext seeds shared data those fragments can read: the agent hash, a start time
 * and a test-mode flag. Tick drives the phases in order and falls back to traditional execution
 * when sharded execution reports failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    /// <summary>
    /// Test job for enhanced agent verification system validation
    /// </summary>
    public class TestAgentVerificationJob : BaseJobSharding
    {
        public TestAgentVerificationJob(string agentHash, IConfigurationRoot configuration, ICacheService cacheService) 
            : base(agentHash, configuration, cacheService)
        {
        }

        /// <summary>
        /// Without an injected cache service, a FileCacheService is created and handed to the base
        /// class.
        /// </summary>
        public TestAgentVerificationJob(string agentHash, IConfigurationRoot configuration) 
            : base(agentHash, configuration, new FileCacheService(null, true))
        {
        }

        /// <summary>
        /// Registers test fragments specifically for agent verification testing
        /// </summary>
        protected override void RegisterDefaultFragments()
        {
            // Register a simple test fragment that reports agent verification results
            AddFragment(new AgentVerificationTestFragment());

            // The "fragments" parameter names further fragments of this part to run after it, in
            // order, e.g. "IpCheckFragment,IpErrorDetectionFragment,IpEmailAlertFragment"; the
            // job's parameters reach them as shared data.
            foreach (var name in GetParameter("fragments").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Looks the name up in the assembly and namespace of
                // AgentVerificationTestFragment, so "IpCheckFragment" resolves only if a type of
                // that exact, case-sensitive name lives beside it.
                var type = typeof(AgentVerificationTestFragment).Assembly.GetType($"{typeof(AgentVerificationTestFragment).Namespace}.{name}");
                // Names that resolve to no type, or to a type that does not implement
                // IJobFragment, are logged and skipped, leaving the rest of the list in effect.
                if (type == null || !typeof(IJobFragment).IsAssignableFrom(type))
                {
                    LoggingHelper<TestAgentVerificationJob>.LogWarning($"Unknown fragment '{name}' in parameter fragments");
                    continue;
                }
                // Takes the first public constructor and passes each parameter's declared default
                // value, so a parameterless constructor is called with an empty argument array.
                var constructor = type.GetConstructors()[0];
                AddFragment((IJobFragment)constructor.Invoke(constructor.GetParameters().Select(p => p.DefaultValue).ToArray()));
            }
            
            LoggingHelper<TestAgentVerificationJob>.LogInformation($"Registered {Fragments.Count} test fragments for TestAgentVerificationJob");
        }

        protected override FragmentContext CreateFragmentContext()
        {
            var context = base.CreateFragmentContext();
            
            // Test-specific context data
            context.SetSharedData("original_agent_hash", AgentHash);
            // Stamped in UTC each time a context is built.
            context.SetSharedData("job_start_time", DateTime.UtcNow);
            
            // Add test parameters to context from job parameters
            if (Parameters != null)
            {
                // A missing test_mode parameter reads as "true"; bool.Parse accepts "true" or
                // "false" in any letter case and throws FormatException for other text such as
                // "yes" or "1".
                var testMode = bool.Parse(Parameters.GetValueOrDefault("test_mode", "true"));
                context.SetSharedData("test_mode", testMode);
                LoggingHelper<TestAgentVerificationJob>.LogInformation($"Test mode enabled: {testMode}");
            }
            else
            {
                // Set default test values
                LoggingHelper<TestAgentVerificationJob>.LogInformation("No parameters provided - using test mode defaults");
                context.SetSharedData("test_mode", true);
            }
            
            return context;
        }

        public async override Task Tick()
        {
            LoggingHelper<TestAgentVerificationJob>.LogInformation("TestAgentVerificationJob starting - testing enhanced agent verification", true);
            
            // When IsRunning is true the tick returns before StartTick, after only the starting
            // message above has been logged, so EndTick is not reached on that path.
            if (IsRunning)
                return;

            StartTick();

            try
            {
                // Phase 1: Demonstrate working agent availability system
                LoggingHelper<TestAgentVerificationJob>.LogInformation("=== TEST 1: INSTANT Agent Availability Verification (No Database Calls) ===", true);
                // This list drives the per-agent status checks of the next phase.
                var availableAgents = await GetAvailableAgentsAsync();
                LoggingHelper<TestAgentVerificationJob>.LogInformation($"INSTANT verification found {availableAgents.Count} agents active within last 5 minutes", true);

                // Phase 2: Demonstrate individual agent status checking
                LoggingHelper<TestAgentVerificationJob>.LogInformation("=== TEST 2: INSTANT Individual Agent Status Check ===", true);
                foreach (var agentHash in availableAgents)
                {
                    var isOnline = await IsAgentOnlineAsync(agentHash);
                    // Substring(0, 8) throws for a hash shorter than eight characters, and the
                    // catch below then ends the whole tick.
                    LoggingHelper<TestAgentVerificationJob>.LogInformation($"INSTANT check - Agent {agentHash.Substring(0, 8)}... recently active: {isOnline}", true);
                }

                // Phase 3: Test fragment distribution with instant agent validation
                LoggingHelper<TestAgentVerificationJob>.LogInformation("=== TEST 3: Fragment Distribution with INSTANT Agent Verification ===", true);
                
                // Initialize sharding to enable fragment distribution
                InitializeSharding();
                
                // InitializeSharding is called on every tick that gets this far, before
                // ShouldEnableSharding chooses the path.
                if (ShouldEnableSharding())
                {
                    LoggingHelper<TestAgentVerificationJob>.LogInformation("Sharding enabled - testing fragment distribution to INSTANTLY verified online agents", true);
                    var success = await ExecuteWithShardingAsync();
                    
                    // A false result from sharded execution reruns the job locally in traditional
                    // mode.
                    if (!success)
                    {
                        LoggingHelper<TestAgentVerificationJob>.LogWarning("Sharded execution failed, falling back to traditional execution");
                        await ExecuteTraditionalJobAsync();
                    }
                }
                else
                {
                    LoggingHelper<TestAgentVerificationJob>.LogInformation("Sharding not enabled - executing traditional mode", true);
                    await ExecuteTraditionalJobAsync();
                }
                
                LoggingHelper<TestAgentVerificationJob>.LogInformation("=== TEST COMPLETED: INSTANT agent verification test finished successfully ===", true);
            }
            catch (Exception ex)
            {
                // Errors from any phase are logged only, and the finally block still calls
                // EndTick.
                LoggingHelper<TestAgentVerificationJob>.LogError($"Error in TestAgentVerificationJob: {ex.Message}");
            }
            finally
            {
                EndTick();
            }
        }

        /// <summary>
        /// Executes the job in traditional mode
        /// </summary>
        protected override async Task ExecuteTraditionalJobAsync()
        {
            // The traditional path here only waits 100 ms and logs; its own catch keeps errors
            // from reaching Tick.
            try
            {
                LoggingHelper<TestAgentVerificationJob>.LogInformation("Executing TestAgentVerificationJob in traditional mode", true);
                
                // Simple test execution
                await Task.Delay(100); // Simulate some work
                
                LoggingHelper<TestAgentVerificationJob>.LogInformation("Traditional execution completed successfully", true);
            }
            catch (Exception ex)
            {
                LoggingHelper<TestAgentVerificationJob>.LogError($"Error in traditional execution: {ex.Message}");
            }
        }
    }
}
