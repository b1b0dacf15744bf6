using BRIBERIX.Core.Helper.Http;

namespace BRIBERIX.Core.Helper.Logging;

/// <summary>
/// Posts each formatted message to the executor's /Log endpoint in the background. With no base
/// URL configured nothing is sent.
/// </summary>
public class BRIBERIXExecutorLogger : BaseLogger
{
    public BRIBERIXExecutorLogger(string agentHash, string baseUrl)
    {
        AgentHash = agentHash;
        BaseUrl = baseUrl;
    }

    public string AgentHash { get; }
    public string BaseUrl { get; }

    /// <summary>
    /// ExecutorHttpHelper.Log swallows and reports its own failures, so nothing reaches the caller.
    /// </summary>
    private void LogInternal(string message, int level)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return;
        var request = new LogRequest { AgentHash = AgentHash, Level = level, Caller = GetCallerName(), Message = message };
        _ = Task.Run(() => ExecutorHttpHelper.Log(request, BaseUrl));
    }

    public override void LogInformation(string message)
        => LogInternal(FormatLogMessage(message, "INFORMATION"), level: 1);

    public override void LogWarning(string message)
        => LogInternal(FormatLogMessage(message, "WARNING"), level: 2);

    public override void LogError(string message)
        => LogInternal(FormatLogMessage(message, "ERROR"), level: 3);
}
