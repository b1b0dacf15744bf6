/*
 * Runs a job whose work is done by a single AgentDataReceiverFragment rather than by code of its
 * own. RegisterDefaultFragments adds that fragment. CreateFragmentContext hands it the agent hash,
 * a start time and the data_types and log_received_data parameters as shared data. Tick chooses
 * between sharded execution and ExecuteTraditionalJobAsync, and falls back to the latter when the
 * sharded run reports failure.
 */
using BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    /// <summary>
    /// Example job demonstrating the AgentDataReceiverFragment usage
    /// This job shows how to use the predefined communication fragment for continuous data receiving
    /// </summary>
    public class AgentDataReceiverFragmentExampleJob : BaseJobSharding
    {
        public AgentDataReceiverFragmentExampleJob(string agentHash, IConfigurationRoot configuration, ICacheService cacheService)
            : base(agentHash, configuration, cacheService)
        {
            this.Name = "AgentDataReceiverFragmentExampleJob";
        }

        /// <summary>
        /// Without an injected cache service, a new FileCacheService is created for the base class.
        /// </summary>
        public AgentDataReceiverFragmentExampleJob(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration, new FileCacheService())
        {
            this.Name = "AgentDataReceiverFragmentExampleJob";
        }

        protected override void RegisterDefaultFragments()
        {
            // Add the predefined communication receiver fragment
            AddFragment(new AgentDataReceiverFragment());

            LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogInformation(
                $"Registered {Fragments.Count} fragments for AgentDataReceiverFragmentExampleJob");
        }

        protected override FragmentContext CreateFragmentContext()
        {
            // Starts from the base context and adds entries. Each call builds a new context, so
            // job_start_time is the time of that call, not of the first tick.
            var context = base.CreateFragmentContext();

            // Add any custom context data specific to this job
            context.SetSharedData("original_agent_hash", AgentHash);
            context.SetSharedData("job_start_time", DateTime.UtcNow);

            // Share configuration with fragments (optional - fragments can read from parent job parameters)
            if (Parameters != null)
            {
                // data_types is passed as the raw comma-separated string, not split into a list.
                // When Parameters is null, neither key is set.
                var dataTypes = Parameters.GetValueOrDefault("data_types", "example_data");
                // bool.Parse throws on any value other than true or false, ignoring case, and the
                // context is then not created.
                var logReceived = bool.Parse(Parameters.GetValueOrDefault("log_received_data", "true"));

                context.SetSharedData("data_types", dataTypes);
                context.SetSharedData("log_received_data", logReceived);
            }

            return context;
        }

        public override async Task Tick()
        {
            // This logs on every call, even when IsRunning then makes the tick return before
            // StartTick.
            LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogInformation($"AgentDataReceiverFragmentExampleJob starting execution");
            if (IsRunning) return;
            StartTick();
            try
            {
                // Check if sharding should be used
                InitializeSharding();

                // Sharding is initialized on each tick before this decision. A sharded run that
                // returns false is retried once through the traditional path, while an exception
                // goes straight to the catch below.
                if (ShouldEnableSharding())
                {

                    var success = await ExecuteWithShardingAsync();
                    if (!success)
                    {
                        LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogWarning(
                            $"Sharded execution failed, falling back to traditional execution");
                        await ExecuteTraditionalJobAsync();
                    }
                }
                else
                {
                    await ExecuteTraditionalJobAsync();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogError($"Error in AgentDataReceiverFragmentExampleJob: {ex.Message}");
            }
            finally
            {
                EndTick();
            }
        }

        /// <summary>
        /// Traditional non-sharded execution
        /// </summary>
        protected override async Task ExecuteTraditionalJobAsync()
        {
            try
            {
                LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogInformation(
                    $"📨 Starting traditional execution - fragment will handle continuous monitoring");

                // A fresh context is built for each run. Only the first fragment of type
                // AgentDataReceiverFragment runs, and this path ignores any others registered.
                var context = CreateFragmentContext();

                // Execute only the communication receiver fragment
                var receiverFragment = Fragments.FirstOrDefault(f => f is AgentDataReceiverFragment);
                if (receiverFragment != null)
                {
                    var result = await receiverFragment.ExecuteAsync(context);
                    // A failed result is only logged as a warning. It is neither returned nor
                    // thrown, so Tick cannot tell that this run failed.
                    if (result.Success)
                    {
                        LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogInformation(
                            $"✅ Fragment execution completed successfully");
                    }
                    else
                    {
                        LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogWarning(
                            $"⚠️ Fragment execution failed: {result.ErrorMessage}");
                    }
                }
                else
                {
                    LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogError(
                        $"❌ AgentDataReceiverFragment not found!");
                }
            }
            catch (Exception ex)
            {
                // Exceptions here, including those from bool.Parse in CreateFragmentContext, are
                // logged and swallowed, so the catch in Tick does not see them.
                LoggingHelper<AgentDataReceiverFragmentExampleJob>.LogError($"Error in traditional execution: {ex.Message}");
            }
        }
    }
}
