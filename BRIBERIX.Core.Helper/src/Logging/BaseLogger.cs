using System.Diagnostics;

namespace BRIBERIX.Core.Helper.Logging;

/// <summary>
/// Base of the BRIBERIX loggers: finds the caller's name and formats a log line. Its own log
/// methods write nowhere; each sink overrides them.
/// </summary>
public class BaseLogger : IDRTLogger
{
    /// <summary>
    /// Caller name for the current async flow; when set it is used instead of the stack.
    /// </summary>
    public static AsyncLocal<string?> OverrideCaller { get; } = new();

    /// <summary>
    /// The override, else the full name of the first type on the stack outside the logging classes.
    /// </summary>
    public string GetCallerName()
    {
        if (!string.IsNullOrEmpty(OverrideCaller.Value)) return OverrideCaller.Value;
        foreach (var frame in new StackTrace().GetFrames())
        {
            var type = frame.GetMethod()?.DeclaringType;
            // Async methods and lambdas run in compiler-generated nested types ("<...>"): name the outer type.
            while (type?.DeclaringType != null && type.Name.StartsWith('<')) type = type.DeclaringType;
            if (type == null || type.Namespace == typeof(BaseLogger).Namespace || type.Namespace?.StartsWith("System") == true) continue;
            return type.FullName ?? type.Name;
        }
        return "Unknown";
    }

    /// <summary>
    /// One log line: "{date}:{time} [LEVEL] [{host}] [{caller}]: message" and a line break.
    /// </summary>
    public string FormatLogMessage(string message, string level)
        => $"{DateTime.Now.ToShortDateString()}:{DateTime.Now.ToShortTimeString()} [{level}] [{Environment.MachineName}] [{GetCallerName()}]: {message}{Environment.NewLine}";

    public virtual void LogInformation(string message) { }

    public virtual void LogWarning(string message) { }

    public virtual void LogError(string message) { }
}
