namespace BRIBERIX.Core.Helper.Agent;

/// <summary>
/// Values of SendAgentMessageRequest.Level, the same scale the loggers send (1 information).
/// </summary>
public static class MessageLevel
{
    public const int INFORMATIONAL = 1;
}
