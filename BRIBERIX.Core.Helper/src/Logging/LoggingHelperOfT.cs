namespace BRIBERIX.Core.Helper.Logging;

/// <summary>
/// Typed logger facade that forces the log category to the generic type name.
/// Example usage: LoggingHelper&lt;My.Namespace.MyType&gt;.LogInformation("Started").
/// </summary>
public static class LoggingHelper<T>
{
    // Cache category once
    private static readonly string Category = typeof(T).FullName ?? typeof(T).Name;

    /// <summary>
    /// The previous override is restored in the finally block, so nested typed calls keep the outer
    /// category.
    /// Callers also name consoleOnly toConsole, useConsole or showInConsole. The flags
    /// preventFlood, enablePersistence, isUserRequested, logToSignalR and persistDb name behaviours
    /// this logger does not have and change nothing.
    /// </summary>
    public static void LogInformation(string message, bool consoleOnly = false, bool toConsole = false, bool useConsole = false, bool showInConsole = false, bool preventFlood = false, bool enablePersistence = false, bool isUserRequested = false, bool logToSignalR = false, bool persistDb = false)
    {
        var prev = BaseLogger.OverrideCaller.Value;
        BaseLogger.OverrideCaller.Value = Category;
        // In async mode the category reaches the queued item through the caller captured at
        // enqueue time.
        try { LoggingHelper.LogInformation(message, consoleOnly || toConsole || useConsole || showInConsole); }
        finally { BaseLogger.OverrideCaller.Value = prev; }
    }

    public static void LogWarning(string message, bool consoleOnly = false, bool toConsole = false, bool useConsole = false, bool showInConsole = false, bool preventFlood = false, bool enablePersistence = false, bool isUserRequested = false, bool logToSignalR = false, bool persistDb = false)
    {
        var prev = BaseLogger.OverrideCaller.Value;
        BaseLogger.OverrideCaller.Value = Category;
        try { LoggingHelper.LogWarning(message, consoleOnly || toConsole || useConsole || showInConsole); }
        finally { BaseLogger.OverrideCaller.Value = prev; }
    }

    public static void LogError(string message, bool consoleOnly = false, bool toConsole = false, bool useConsole = false, bool showInConsole = false, bool preventFlood = false, bool enablePersistence = false, bool isUserRequested = false, bool logToSignalR = false, bool persistDb = false)
    {
        var prev = BaseLogger.OverrideCaller.Value;
        BaseLogger.OverrideCaller.Value = Category;
        try { LoggingHelper.LogError(message, consoleOnly || toConsole || useConsole || showInConsole); }
        finally { BaseLogger.OverrideCaller.Value = prev; }
    }
}
