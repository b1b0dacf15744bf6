namespace BRIBERIX.Core.Helper.Logging;

/// <summary>
/// Writes formatted log lines to the console.
/// </summary>
public class BRIBERIXConsoleLogger : BaseLogger
{
    public override void LogInformation(string message) => Console.Write(FormatLogMessage(message, "INFORMATION"));

    public override void LogWarning(string message) => Console.Write(FormatLogMessage(message, "WARNING"));

    public override void LogError(string message) => Console.Write(FormatLogMessage(message, "ERROR"));
}
