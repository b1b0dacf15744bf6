namespace BRIBERIX.Core.Helper.Logging;

/// <summary>
/// Level uses 1 for information, 2 for warning and 3 for error, matching the loggers that send this
/// request.
/// </summary>
public class LogRequest
{
    public string AgentHash { get; set; }
    public int Level { get; set; }
    public string Caller { get; set; }
    public string Message { get; set; }
}
