using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Helper.Logging
{
    /// <summary>
    /// Forwards formatted messages to the agent message endpoint without blocking the caller.
    /// </summary>
    public class BRIBERIXSignalRLogger : BaseLogger
    {
        // Async-local flag to detect recursive logging attempts
        private static readonly AsyncLocal<bool> _isLogging = new();
        
        /// <summary>
        /// Each read builds a new configuration from appsettings.json in the working directory, and
        /// throws if that file is missing.
        /// </summary>
        public static IConfigurationRoot Configuration
        {
            get
            {
                var builder = new ConfigurationBuilder()
                    .AddJsonFile("appsettings.json");
                return builder.Build();
            }
        }
        
        public BRIBERIXSignalRLogger(string agentHash)
        {
            AgentHash = agentHash;
        }
        public string AgentHash { get; }
        
        /// <summary>
        /// The flag is async-local and is set inside Task.Run, so it catches a logging call that
        /// re-enters from the send it guards, on whatever thread that send resumes.
        /// </summary>
        private void LogInternal(string message, int level)
        {
            // Skip if we're already in the process of sending a log message (prevents recursive logging)
            if (_isLogging.Value)
            {
                Console.WriteLine($"[SIGNALR-LOOP-PREVENTION] Blocked recursive log: {message}");
                return;
            }
            
            var caller = GetCallerName();
            // Run in background to avoid blocking and deadlocks
            Task.Run(async () =>
            {
                try
                {
                    _isLogging.Value = true;
                    await HttpHelper.SendAgentMessage(new SendAgentMessageRequest
                    {
                        Caller = caller,
                        AgentHash = AgentHash,
                        Level = level,
                        Message = message
                    }).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Log the HTTP failure but don't attempt to log it to avoid recursion
                    Console.WriteLine($"[SIGNALR-ERROR] SignalR logging failed: {ex.Message}");
                }
                finally
                {
                    _isLogging.Value = false;
                }
            });
        }
        
        public override void LogInformation(string message) 
            => LogInternal(FormatLogMessage(message, "INFORMATION"), level: 1);
            
        public override void LogWarning(string message) 
            => LogInternal(FormatLogMessage(message, "WARNING"), level: 2);
            
        public override void LogError(string message) 
            => LogInternal(FormatLogMessage(message, "ERROR"), level: 3);
    }
}
