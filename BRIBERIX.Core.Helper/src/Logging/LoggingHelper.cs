using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Hash;
using System.Collections.Concurrent;

namespace BRIBERIX.Core.Helper.Logging;

/// <summary>
/// A static fan-out to the registered BaseLoggers and the built-in sinks. With UseAsyncDispatch on,
/// messages go to a single background worker.
/// </summary>
public class LoggingHelper
{
    private enum LogLevelInternal { Information, Warning, Error }

    private sealed class LogWorkItem
    {
        public LogLevelInternal Level { get; init; }
        public string Message { get; init; } = string.Empty;
        public bool ConsoleOnly { get; init; }
        public bool IncludeStackTrace { get; init; }
        public string? CallerName { get; init; }
    }

    private static readonly ConcurrentQueue<LogWorkItem> _queue = new();
    private static readonly SemaphoreSlim _queueSignal = new(0);
    private static readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The value 0 or 1 is set by CompareExchange, so at most one worker loop ever starts.
    /// </summary>
    private static int _workerStarted = 0;

    /// <summary>
    /// The list is not synchronized. Adding or removing loggers while the worker is enumerating it
    /// can throw, and that throw is swallowed by the catch around the dispatch.
    /// </summary>
    public static List<BaseLogger> BaseLoggers { get; set; } = new();

    public static void AddBaseLogger(BaseLogger logger)
    {
        if(logger != null && !BaseLoggers.Contains(logger))
        {
            BaseLoggers.Add(logger);
        }
    }

    public static void RemoveBaseLogger(BaseLogger logger)
    {
        if(logger != null)
        {
            BaseLoggers.Remove(logger);
        }
    }

    public static void ClearBaseLoggers()
    {
        BaseLoggers.Clear();
    }

    public static bool Verbose { get; set; } = true;
    public static BRIBERIXConsoleLogger ConsoleLogger { get; private set; }
    public static BRIBERIXDatabaseLogger DatabaseLogger { get; private set; }
    public static BRIBERIXFileLogger FileLogger { get; private set; }
    public static BRIBERIXWebApiLogger WebApiLogger { get; private set; }
    public static BRIBERIXSignalRLogger SignalRLogger { get; private set; }
    public static BRIBERIXExecutorLogger ExecutorLogger { get; set; }
    
    private static int _errorCount = 0;
    public static int ErrorCount => Volatile.Read(ref _errorCount);
    public static void ResetErrorCount() => Interlocked.Exchange(ref _errorCount, 0);
    
    private static readonly ThreadLocal<bool> _isInSignalRLogging = new(() => false);
    
    public static bool UseAsyncDispatch { get; set; } = true; // can be configured later

    /// <summary>
    /// Each sink is built in its own try block, so one failure does not stop the others. FileLogger
    /// is built second so the later failures have somewhere to be written.
    /// </summary>
    static LoggingHelper()
    {
        try { ConsoleLogger = new BRIBERIXConsoleLogger(); } catch(Exception) { }
        // If this constructor throws, FileLogger is still null, so the error is lost.
        try { FileLogger = new BRIBERIXFileLogger(); } catch(Exception ex) { FileLogger?.LogError(ex.Message); }
        try { DatabaseLogger = new BRIBERIXDatabaseLogger(HashHelper.GenerateUniqueAgentHash()); } catch(Exception ex) { FileLogger?.LogError(ex.Message); }
        try { WebApiLogger = new BRIBERIXWebApiLogger(HashHelper.GenerateUniqueAgentHash()); } catch(Exception ex) { FileLogger?.LogError(ex.Message); }
        try { SignalRLogger = new BRIBERIXSignalRLogger(HashHelper.GenerateUniqueAgentHash()); } catch(Exception ex) { FileLogger?.LogError(ex.Message); }
        try { ExecutorLogger = new BRIBERIXExecutorLogger(HashHelper.GenerateUniqueAgentHash(), ApiHelper.BaseLoggingServerAddress); } catch(Exception ex) { FileLogger?.LogError(ex.Message); }
    }

    private static void EnsureWorker()
    {
        if(!UseAsyncDispatch) return;
        if(Interlocked.CompareExchange(ref _workerStarted, 1, 0) == 0)
        {
            _ = Task.Run(async () => await WorkerLoop(), CancellationToken.None);
        }
    }

    private static async Task WorkerLoop()
    {
        while(!_cts.IsCancellationRequested)
        {
            try
            {
                // The one-second timeout makes the loop check for cancellation regularly even when
                // nothing has been queued.
                await _queueSignal.WaitAsync(TimeSpan.FromSeconds(1), _cts.Token).ConfigureAwait(false);
            }
            catch(OperationCanceledException) { break; }
            // Drain queue
            while(_queue.TryDequeue(out var work))
            {
                try
                {
                    DispatchWorkItem(work);
                }
                catch { }
            }
        }
    }

    private static void DispatchWorkItem(LogWorkItem work)
    {
        // Apply caller override if provided
        // Asynchronous path: ensure correct caller is visible to the BaseLogger by using AsyncLocal override.
        try
        {
            // The override is set only on the worker's flow, and it is cleared in the finally
            // block so the next item does not inherit the caller.
            if(work.CallerName != null) BaseLogger.OverrideCaller.Value = work.CallerName;
            switch(work.Level)
            {
                case LogLevelInternal.Information:
                    InternalLogInformation(work.Message, work.ConsoleOnly);
                    break;
                case LogLevelInternal.Warning:
                    InternalLogWarning(work.Message, work.ConsoleOnly);
                    break;
                case LogLevelInternal.Error:
                    InternalLogError(work.Message, work.ConsoleOnly, work.IncludeStackTrace);
                    break;
            }
        }
        finally
        {
            if(work.CallerName != null) BaseLogger.OverrideCaller.Value = null;
        }
    }

    public static void LogInformation(string message, bool consoleOnly = false)
    {
        if(!Verbose) return;

        if(UseAsyncDispatch)
        {
            EnsureWorker();
            // Capture caller at the point of the original API call by simulating earlier frame depth
            var caller = BaseLogger.OverrideCaller.Value ?? new BaseLogger().GetCallerName();
            _queue.Enqueue(new LogWorkItem { Level = LogLevelInternal.Information, Message = message, ConsoleOnly = consoleOnly, CallerName = caller });
            _queueSignal.Release();
        }
        else InternalLogInformation(message, consoleOnly);
    }

    private static void InternalLogInformation(string message, bool consoleOnly)
    {
        try
        {
            foreach(var baseLogger in BaseLoggers)
            {
                try { if (baseLogger == null) { continue; } baseLogger.LogInformation(message); } catch { }
            }
            // consoleOnly sends the message to the console and SignalR. Otherwise it goes to the
            // file, SignalR and the executor sink. Registered BaseLoggers get every message either
            // way.
            if(consoleOnly)
            {
                ConsoleLogger?.LogInformation(message);
                // This guard blocks re-entry into SignalR from within the same synchronous call on
                // one thread.
                if(!_isInSignalRLogging.Value)
                {
                    try { _isInSignalRLogging.Value = true; SignalRLogger?.LogInformation(message); } catch { }
                    finally { _isInSignalRLogging.Value = false; }
                }
            }
            else
            {
                FileLogger?.LogInformation(message);
                if(!_isInSignalRLogging.Value)
                {
                    try { _isInSignalRLogging.Value = true; SignalRLogger?.LogInformation(message); } catch { }
                    finally { _isInSignalRLogging.Value = false; }
                }
                ExecutorLogger?.LogInformation(message);
            }
        }
        catch { }
    }

    public static void LogWarning(string message, bool consoleOnly = false)
    {
        if(!Verbose) return;

        if(UseAsyncDispatch)
        {
            EnsureWorker();
            var caller = BaseLogger.OverrideCaller.Value ?? new BaseLogger().GetCallerName();
            _queue.Enqueue(new LogWorkItem { Level = LogLevelInternal.Warning, Message = message, ConsoleOnly = consoleOnly, CallerName = caller });
            _queueSignal.Release();
        }
        else InternalLogWarning(message, consoleOnly);
    }

    private static void InternalLogWarning(string message, bool consoleOnly)
    {
        try
        {
            foreach(var baseLogger in BaseLoggers)
            {
                try { if (baseLogger == null) { continue; } baseLogger.LogWarning(message); } catch { }
            }
            if(consoleOnly)
            {
                ConsoleLogger?.LogWarning(message);
                if(!_isInSignalRLogging.Value)
                {
                    try { _isInSignalRLogging.Value = true; SignalRLogger?.LogWarning(message); } catch { }
                    finally { _isInSignalRLogging.Value = false; }
                }
            }
            else
            {
                FileLogger?.LogWarning(message);
                if(!_isInSignalRLogging.Value)
                {
                    try { _isInSignalRLogging.Value = true; SignalRLogger?.LogWarning(message); } catch { }
                    finally { _isInSignalRLogging.Value = false; }
                }
                ExecutorLogger?.LogWarning(message);
            }
        }
        catch { }
    }

    /// <summary>
    /// Errors bypass Verbose and always increase ErrorCount, even when the message is later
    /// dropped.
    /// </summary>
    public static void LogError(string message, bool consoleOnly = false)
    {
        // Increment error tracking
        Interlocked.Increment(ref _errorCount);

        if(UseAsyncDispatch)
        {
            EnsureWorker();
            // The stack trace is taken here, so it shows the original call and not the worker.
            // IncludeStackTrace is then false so the trace is not added a second time.
            var formatted = ComposeErrorMessage(message, includeStackTrace: true);
            var caller = BaseLogger.OverrideCaller.Value ?? new BaseLogger().GetCallerName();
            _queue.Enqueue(new LogWorkItem { Level = LogLevelInternal.Error, Message = formatted, ConsoleOnly = consoleOnly, IncludeStackTrace = false, CallerName = caller }); // stack trace already included
            _queueSignal.Release();
        }
        else InternalLogError(message, consoleOnly, includeStackTrace: true);
    }

    private static void InternalLogError(string message, bool consoleOnly, bool includeStackTrace)
    {
        try
        {
            var formatted = includeStackTrace ? ComposeErrorMessage(message, true) : message;
            foreach(var baseLogger in BaseLoggers)
            {
                try { if (baseLogger == null) { continue; } baseLogger.LogError(formatted); } catch { }
            }
            if(consoleOnly)
            {
                ConsoleLogger?.LogError(formatted);
                if(!_isInSignalRLogging.Value)
                {
                    try { _isInSignalRLogging.Value = true; SignalRLogger?.LogError(formatted); } catch { }
                    finally { _isInSignalRLogging.Value = false; }
                }
            }
            else
            {
                FileLogger?.LogError(formatted);
                if(!_isInSignalRLogging.Value)
                {
                    try { _isInSignalRLogging.Value = true; SignalRLogger?.LogError(formatted); } catch { }
                    finally { _isInSignalRLogging.Value = false; }
                }
                ExecutorLogger?.LogError(formatted);
            }
        }
        catch { }
    }

    private static string ComposeErrorMessage(string message, bool includeStackTrace)
    {
        if(!includeStackTrace) return message;
        try
        {
            return message + "\n[Stack Trace]:\n" + Environment.StackTrace;
        }
        catch { return message; }
    }
}
