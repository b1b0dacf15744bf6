using BRIBERIX.Core.Helper.Http;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Helper.Logging;

public class BRIBERIXWebApiLogger : BaseLogger
{
    public string AgentHash { get; }
    
    /// <summary>
    /// This is rebuilt on every read, the same way as in the SignalR logger.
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
    
    /// <summary>
    /// Constructing this logger overwrites the process-wide HttpHelper.API_KEY, which affects every
    /// HttpHelper caller.
    /// </summary>
    public BRIBERIXWebApiLogger(string agentHash)
    {
        AgentHash = agentHash;
        InitializeApiKey();
    }
    
    private void InitializeApiKey()
    {
        // A missing "ApiKey" setting stores an empty key rather than null.
        HttpHelper.API_KEY = Configuration["ApiKey"] ?? string.Empty;
    }
    
    /// <summary>
    /// This is fire-and-forget, and all failures are dropped. A message can be lost without any
    /// trace.
    /// </summary>
    private void LogInternal(string message, int level)
    {
        var caller = GetCallerName();
        // Run in background to avoid blocking and deadlocks
        Task.Run(async () =>
        {
            try
            {
                await HttpHelper.Log(new LogRequest
                {
                    Caller = caller,
                    AgentHash = AgentHash,
                    Level = level,
                    Message = message
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Intentionally swallow exceptions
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
