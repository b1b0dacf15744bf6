/*
 * The job periodically sends a generated dictionary to one target agent through
 * AgentCommunicationHelper.SendDataToAgentAsync. Each tick re-reads the target hash, data type and
 * interval from Parameters. It then skips when no target is set or when fewer than the interval's
 * seconds have passed since the last successful send, and otherwise sends with a 30-second
 * timeout. Only a successful send advances _lastSendTime and _messageCount, so a failed send is
 * tried again on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    public class AgentDataSenderExampleJob : BaseJob
    {
        private string _targetAgentHash;
        private string _dataType;
        private int _sendIntervalSeconds;
        /// <summary>
        /// Starting at DateTime.MinValue makes the elapsed time huge on the first tick, so the
        /// first configured tick always sends.
        /// </summary>
        private DateTime _lastSendTime;
        private int _messageCount;

        public AgentDataSenderExampleJob(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration)
        {
            Name = "AgentDataSenderExampleJob";
            _lastSendTime = DateTime.MinValue;
            _messageCount = 0;
        }

        public override async Task Tick()
        {
            // Use fire-and-forget mode to indicate whether tick should return immediately, or should continue to execute
            // example true means "tick execute and return immediately" false means "tick execute and wait for completion"
            if (CheckFireAndForget()) return;

            StartTick(true);
            try
            {
                // Read configuration parameters
                _targetAgentHash = Parameters?.GetValueOrDefault("target_agent_hash", "");
                _dataType = Parameters?.GetValueOrDefault("data_type", "example_data");
                // int.Parse throws for non-numeric values; the catch logs it and EndTick still
                // runs in finally.
                _sendIntervalSeconds = int.Parse(Parameters?.GetValueOrDefault("send_interval_seconds", "30") ?? "30");

                // Check if we have a target agent
                if (string.IsNullOrEmpty(_targetAgentHash))
                {
                    LoggingHelper<AgentDataSenderExampleJob>.LogWarning(
                        "⚠️ No target_agent_hash configured. Skipping data send.", true);
                    // Returning inside try still runs the finally block, so EndTick is called.
                    return;
                }

                // Check if enough time has passed since last send
                var timeSinceLastSend = (DateTime.UtcNow - _lastSendTime).TotalSeconds;
                // Example: with an interval of 30, a last send 12 s ago returns here, while one 31
                // s ago goes on to send.
                if (timeSinceLastSend < _sendIntervalSeconds)
                {
                    return; // Not time to send yet
                }

                // Prepare data to send
                LoggingHelper<AgentDataSenderExampleJob>.LogInformation(
                    $"📤 Sending {_dataType} to agent {_targetAgentHash.Substring(0, Math.Min(8, _targetAgentHash.Length))}...", true);

                var dataToSend = GenerateExampleData();

                // Attempt to send data to devices communication (await)
                var success = await AgentCommunicationHelper.SendDataToAgentAsync(
                    senderAgentHash: AgentHash,
                    targetAgentHash: _targetAgentHash,
                    dataType: _dataType,
                    data: dataToSend,
                    timeoutMs: 30000 // 30 second timeout
                );

                if (success)
                {
                    // Updated only on success, so the interval is measured from the last
                    // successful send.
                    _messageCount++;
                    _lastSendTime = DateTime.UtcNow;
                    
                    LoggingHelper<AgentDataSenderExampleJob>.LogInformation(
                        $"✅ Data sent successfully (Message #{_messageCount})", true);
                }
                else
                {
                    LoggingHelper<AgentDataSenderExampleJob>.LogError(
                        $"❌ Failed to send data to agent", true);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataSenderExampleJob>.LogError($"Error in AgentDataSenderExampleJob: {ex.Message}", false);
            }
            finally
            {
                EndTick(true);
            }
        }

        /// <summary>
        /// Generates example data to send to the target agent
        /// </summary>
        private Dictionary<string, object> GenerateExampleData()
        {
            return new Dictionary<string, object>
            {
                ["timestamp"] = DateTime.UtcNow,
                ["sender_agent"] = AgentHash.Substring(0, Math.Min(8, AgentHash.Length)),
                ["message_number"] = _messageCount + 1,
                ["data_type"] = _dataType,
                ["sample_value"] = new Random().Next(1, 1000),
                ["status"] = "active",
                ["metadata"] = new Dictionary<string, object>
                {
                    ["job_name"] = Name,
                    ["send_interval"] = _sendIntervalSeconds,
                    ["uptime_seconds"] = (DateTime.UtcNow - _lastSendTime).TotalSeconds
                }
            };
        }
    }
}
