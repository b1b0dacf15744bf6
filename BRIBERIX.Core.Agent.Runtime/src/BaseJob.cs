using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using System.Reflection;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Network.WebSocket;

namespace BRIBERIX.Core.Agent.Runtime;

/// <summary>
/// Base class for agent jobs that is designed to help keep track of job state and to provide a state for passing parameters to the implementing job class
/// </summary>
public class BaseJob : IAgentJob, IDisposable
{
    /// <summary>
    /// Gets or sets a value indicating whether this job instance is running.
    /// </summary>
    public bool IsRunning { get; set; }

    /// <summary>
    /// Gets or sets the ExitEvent ManualResetEvent for this job instance.
    /// </summary>
    public ManualResetEvent ExitEvent { get; set; }

    /// <summary>
    /// Gets or sets the CancellationTokenSource for this job instance
    /// </summary>
    public CancellationTokenSource CancellationTokenSource { get; set; }

    /// <summary>
    /// Gets or sets the CancellationToken for this job instance
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Gets or sets the Name of this job instance
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the Description of this job instance
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the Job ID for this job instance
    /// </summary>
    public int JobId { get; set; }

    /// <summary>
    /// Gets or sets the Agent Hash for this job instance
    /// </summary>
    public string AgentHash { get; set; }

    /// <summary>
    /// Gets or sets the configuration for this job instance
    /// </summary>
    public IConfigurationRoot Configuration { get; set; }

    /// <summary>
    /// Gets or sets the JobTask Task for this job instance
    /// </summary>
    public Task JobTask { get; set; }

    /// <summary>
    /// Gets or sets the last tick time for this job instance
    /// </summary>
    public int LastTickTime { get; set; }

    /// <summary>
    /// Gets or sets the parameters for this job instance
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; }
    
    /// <summary>
    /// Gets or sets the tenant configuration for this job instance
    /// </summary>
    public Dictionary<string, object> TenantConfiguration { get; set; }

    /// <summary>
    /// Gets or sets the order in which this job should be executed relative to other jobs
    /// </summary>
    public int Order { get; set; } = 0;

    /// <summary>
    /// Gets or sets whether this job should be fired and forgotten
    /// </summary>
    public bool FireAndForget { get; set; } = false;

    /// <summary>
    /// Gets or sets the number of times this job should be ran
    /// </summary>
    public int RunCount { get; set; } = 0;

    /// <summary>
    /// Gets or sets the delay after this job has been completed
    /// </summary>
    public int WaitTime { get; set; } = 0;

    /// <summary>
    ///  this is used to log the start and end of the job
    /// </summary>
    internal System.Diagnostics.Stopwatch Stopwatch { get; set; }


    /// <summary>
    /// Job queued for this agent after each completed run. Zero or less queues nothing.
    /// </summary>
    public int NextJobId { get; set; }

    /// <summary>
    /// WebSocket provider for this job instance
    /// </summary>
    public IWebSocketProvider? WebSocketProvider { get; set; }
    /// <summary>
    /// Set by Dispose and ForceKill, and the periodic notification loop stops while it is true.
    /// Nothing here resets it to false.
    /// </summary>
    public bool ShouldStop { get; set; } = false;
    public DateTime LastHeartbeatUtc { get; set; }
    /// <summary>
    /// Invoked synchronously inside EndTick after the stopwatch stops and before the completion
    /// message is queued.
    /// </summary>
    public Action OnJobCompleted { get; set; }
    /// <summary>
    /// Invoked synchronously inside StartTick after IsRunning is set and before the start message
    /// is queued.
    /// </summary>
    public Action OnJobStart { get; set; }
    /// <summary>
    /// True until StartTick reads the "verbose" parameter, so log calls made before the first start
    /// are always written.
    /// </summary>
    private bool _jobVerbose = true;

    /// <summary>
    /// Constructor for the BaseJob class
    /// </summary>
    /// <param name="agentHash"></param>
    /// <param name="configuration"></param>
    public BaseJob(string agentHash, IConfigurationRoot configuration)
    {
        // This instance owns the event and token source created here, and Dispose releases both.
        // Parameters stays null until assigned, which the parameter helpers allow for.
        ExitEvent = new ManualResetEvent(false);
        IsRunning = false;
        Name = string.Empty;
        AgentHash = agentHash;
        Configuration = configuration;
        CancellationTokenSource = new CancellationTokenSource();
        CancellationToken = CancellationTokenSource.Token;
        JobTask = null;
        LastHeartbeatUtc = DateTime.UtcNow;
        TenantConfiguration = new Dictionary<string, object>();
    }

    /// <summary>
    /// Constructor for the BaseJob class
    /// </summary>
    /// <param name="isRunning"></param>
    /// <param name="exitEvent"></param>
    /// <param name="name"></param>
    /// <param name="agentHash"></param>
    /// <param name="configuration"></param>
    public BaseJob(bool isRunning, ManualResetEvent exitEvent, string name, string agentHash, IConfigurationRoot configuration)
    {
        IsRunning = isRunning;
        // The handle passed in is kept as is, not copied, and Dispose later disposes it. A caller
        // sharing one ExitEvent across several jobs will find it disposed once any of them is
        // disposed.
        ExitEvent = exitEvent;
        Name = name;
        AgentHash = agentHash;
        Configuration = configuration;
        CancellationTokenSource = new CancellationTokenSource();
        CancellationToken = CancellationTokenSource.Token;
        JobTask = null;
        LastHeartbeatUtc = DateTime.UtcNow;
        TenantConfiguration = new Dictionary<string, object>();
    }

    /// <summary>
    /// Event that is triggered when a job is executed
    /// </summary>
    public virtual event IAgentJob.JobTriggeredEventHandler JobTriggered;

    /// <summary>
    /// Method to be implemented by the derived class for the tick event
    /// </summary>
    public virtual Task Tick()
    {
        // An override that does not call this leaves LastHeartbeatUtc at its previous value.
        LastHeartbeatUtc = DateTime.UtcNow;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Method to check if the job should be fired and forgotten
    /// </summary>
    /// <returns></returns>
    public bool CheckFireAndForget()
    {
        // RunCount is raised only by EndTick, so a fire-and-forget job returns false on its first
        // check and true from then on. A job that is still running also returns true. In both
        // cases the removal request is queued in the background, and the caller gets its answer
        // without waiting for it.
        if ((FireAndForget && RunCount > 0) || IsRunning)
        {
            LoggingHelper<BaseJob>.LogInformation($"Removing [[{Name ?? string.Empty}]] from JobId {JobId} - We are set to fire and forget.");
            
            // Fire and forget the removal from job to avoid blocking
            _ = Task.Run(async () =>
            {
                try
                {
                    await RemoveAgentFromJobAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LoggingHelper<BaseJob>.LogError($"Failed to remove agent from job in CheckFireAndForget: {ex.Message}", true);
                }
            });
            
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Method to start the job, starts timing and sends start and periodic notifications.
    /// </summary>
    /// <param name="throttle"></param>
    public void StartTick(bool throttle = true)
    {
        //try and get verbose from the job parameters
        if (Parameters?.ContainsKey("verbose") == true && bool.TryParse(Parameters["verbose"], out bool verboseValue))
        {
            // bool.TryParse accepts "true" or "false" in any letter case with surrounding spaces.
            // Values such as "1" or "yes" fail and fall back to verbose logging.
            _jobVerbose = verboseValue;
            LoggingHelper<BaseJob>.LogInformation($"Job verbose logging set to: {verboseValue} for job [[{Name ?? string.Empty}]]", true);
        }
        else
        {
            // Default to true if not specified
            _jobVerbose = true;
            LoggingHelper<BaseJob>.LogInformation($"Job verbose logging defaulted to: true for job [[{Name ?? string.Empty}]]", true);
        }
        
        // The stopwatch is created before IsRunning is set, and IsRunning is set before the
        // periodic task starts, because that task's loop exits at once if IsRunning is still
        // false.
        Stopwatch = Stopwatch.StartNew();
        IsRunning = true;
        // OnJobStart below runs synchronously on the caller's thread. If it throws, the job stays
        // marked as running, with no start message and no periodic task.
        LoggingHelper<BaseJob>.LogInformation($"Job [[{Name}]] executed at {DateTime.Now} by {AgentHash}");
        
        // Notify execution service that job is starting
        OnJobStart?.Invoke();
        
        // API_KEY is static and shared by every job in the process, so it is set again right
        // before each send. The admin key is used whenever the configuration has no "ApiKey"
        // entry.
        HttpHelper.API_KEY = Configuration["ApiKey"] ?? BRIBERIX.Core.Helper.Api.ApiHelper.ADMIN_API_KEY;
        // Sent in the background, so StartTick never waits for it and a failure is only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await HttpHelper.Send(new SendAgentMessageRequest()
                {
                    AgentHash = AgentHash,
                    Message = $"Job is starting.",
                    Level = MessageLevel.INFORMATIONAL,
                    Caller = "BaseJob-StartTick()",
                    Method = "OnJobStart"
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LoggingHelper<BaseJob>.LogError($"Failed to send start [[{Name ?? string.Empty}]] message: {ex.Message}", true);
            }
        });

        // Start periodic notification task
        _ = Task.Run(() => RunPeriodicJobNotification(CancellationToken));
    }

    /// <summary>
    /// Runs periodic job notifications while the job is active
    /// </summary>
    /// <param name="token">Cancellation token to stop the periodic job notification</param>
    private async Task RunPeriodicJobNotification(CancellationToken token)
    {
        try
        {
            // The token source is created once per instance and never recreated. After Dispose or
            // ForceKill has cancelled it, a later StartTick gets no periodic messages because the
            // delay throws at once. The first "running" message comes only after one full delay,
            // for example 30 s into a normal run.
            while (IsRunning && !token.IsCancellationRequested && !ShouldStop)
            {
                // Check if an update is in progress - use faster polling
                bool isUpdating = IsUpdateInProgress();
                
                // Use 5 seconds during updates, 30 seconds during normal operation
                int delaySeconds = isUpdating ? 5 : 30;
                
                // Wait for the specified delay, but check if we should stop frequently
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token).ConfigureAwait(false);
                
                // Check if we should still be running after the delay
                if (!IsRunning || token.IsCancellationRequested || ShouldStop)
                {
                    break;
                }

                // Send periodic notification
                HttpHelper.API_KEY = Configuration["ApiKey"] ?? BRIBERIX.Core.Helper.Api.ApiHelper.ADMIN_API_KEY;
                // A failed send leaves the loop through the general catch below, so no further
                // "running" messages are sent for this run.
                await HttpHelper.Send(new SendAgentMessageRequest()
                {
                    AgentHash = AgentHash,
                    Message = $"Job is running.",
                    Level = MessageLevel.INFORMATIONAL,
                    Caller = "BaseJob-RunPeriodicJob()",
                    Method = "OnJobStart" // Using same method as start for consistency
                }).ConfigureAwait(false);
            }
            
            LoggingHelper<BaseJob>.LogInformation($"Periodic notification stopped for job [[{Name}]] (IsRunning: {IsRunning}, ShouldStop: {ShouldStop}, Cancelled: {token.IsCancellationRequested})");
        }
        catch (TaskCanceledException)
        {
            // This is expected when the job is being stopped
            LoggingHelper<BaseJob>.LogInformation($"Periodic notification cancelled for job [[{Name}]]");
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseJob>.LogError($"Error in periodic notification for job [[{Name}]]: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks if an update is currently in progress
    /// </summary>
    /// <returns>True if an update is in progress, false otherwise</returns>
    private bool IsUpdateInProgress()
    {
        try
        {
            // Use reflection to check the static field
            var jobManagerType = Type.GetType("BRIBERIX.Core.Agent.Jobs.JobManager, BRIBERIX.Core.Agent.Jobs");
            // The type and field are found by name at run time. If either is renamed or the
            // assembly is not loaded, this returns false and the normal 30 s interval is used.
            if (jobManagerType != null)
            {
                var field = jobManagerType.GetField("WE_ARE_UPDATING", BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null)
                {
                    // If the field holds another type, the cast throws; that is caught below and
                    // treated as no update in progress.
                    return (bool)(field.GetValue(null) ?? false);
                }
            }
        }
        catch (Exception ex)
        {
            // If we can't check the update status, just log and continue with normal timing
            LoggingHelper<BaseJob>.LogWarning($"Could not check update status [[{Name ?? string.Empty}]]: {ex.Message}");
        }
        
        return false;
    }

    /// <summary>
    /// Method to end the job, signals the manualresetevent and queues any next jobs.
    /// </summary>
    /// <param name="throttle"></param>
    public void EndTick(bool throttle = true)
    {
        // Only the first EndTick after a start does any work, and later calls before the next
        // StartTick are ignored. RunCount therefore rises by exactly one per run.
        if (IsRunning)
        {
            try
            {
                // Cleared first so the periodic notification loop stops at its next check instead
                // of sending another "running" message.
                IsRunning = false;
                RunCount++;
                
                // Check for fire and forget after the job has ran
                if (FireAndForget)
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await RemoveAgentFromJobAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<BaseJob>.LogError($"Failed to remove agent from job [[{Name ?? string.Empty}]]: {ex.Message}", true);
                        }
                    });

                // The stopwatch is null when the job was built with isRunning true and reaches
                // EndTick without a StartTick.
                Stopwatch?.Stop();
                LoggingHelper<BaseJob>.LogInformation($"BaseJob.EndTick: Job [[{Name}]] completed in {Stopwatch?.ElapsedMilliseconds} milliseconds for {AgentHash}");
                
                // Notify execution service that job has completed
                OnJobCompleted?.Invoke();
                
                HttpHelper.API_KEY = Configuration["ApiKey"] ?? BRIBERIX.Core.Helper.Api.ApiHelper.ADMIN_API_KEY;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await HttpHelper.Send(new SendAgentMessageRequest()
                        {
                            AgentHash = AgentHash,
                            Message = $"Job is completing.",
                            Level = MessageLevel.INFORMATIONAL,
                            Caller = "BaseJob-EndTick()",
                            Method = "OnJobCompleted"
                        }).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<BaseJob>.LogError($"Failed to send completion [[{Name ?? string.Empty}]] message: {ex.Message}", true);
                    }
                });
            }
            finally
            {
                // Isolate SafeWaitHandle disposal errors from critical job execution
                try
                {
                    // This block runs even if OnJobCompleted or the logging above throws. Waiters
                    // on ExitEvent are still released and follow-up jobs are still queued before
                    // the exception leaves EndTick.
                    ExitEvent?.Set();
                }
                catch (ObjectDisposedException ex) when (ex.Message.Contains("SafeWaitHandle"))
                {
                    // Ignore SafeWaitHandle disposal errors during shutdown
                    LoggingHelper<BaseJob>.LogWarning($"Ignoring SafeWaitHandle disposal error in EndTick: {ex.Message}");
                }
                catch (ObjectDisposedException)
                {
                    // ExitEvent already disposed, ignore
                }
                // Reset only after the elapsed time has been logged above. The next StartTick
                // creates a new stopwatch anyway.
                Stopwatch?.Reset();
                
                if (NextJobId > 0)
                {
                    LoggingHelper<BaseJob>.LogInformation($"Adding Job: {NextJobId}:[[{Name ?? string.Empty}]] to agent: {AgentHash}");
                    _ = Task.Run(async () => 
                    {
                        try
                        {
                            await AddNextJob().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<BaseJob>.LogError($"Failed to add next job [[{Name ?? string.Empty}]]: {ex.Message}", true);
                        }
                    });
                }

                if (Parameters?.TryGetValue("nextJobIdList", out string? nextJobIdList) == true)
                {
                    try
                    {
                        // Entries are trimmed, and anything that is not an integer is dropped, so
                        // "12, abc, 7" queues jobs 12 and 7. Duplicates are kept, so "5,5" sends
                        // two requests for job 5.
                        var jobIds = nextJobIdList
                            .Split(',')
                            .Select(id => int.TryParse(id.Trim(), out int parsedId) ? parsedId : (int?)null)
                            .Where(id => id.HasValue)
                            .Select(id => id.Value)
                            .ToList();

                        foreach (var jobId in jobIds)
                        {
                            LoggingHelper<BaseJob>.LogInformation($"Adding Job: {jobId}:[[{Name ?? string.Empty}]] to agent: {AgentHash}");
                            int currentJobId = jobId; // Capture the current value for the closure
                            // Each job goes out in its own background request, so the order in
                            // which the server receives them is not fixed.
                            _ = Task.Run(async () => 
                            {
                                try
                                {
                                    await HttpHelper.AddNextJob(AgentHash, currentJobId).ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    LoggingHelper<BaseJob>.LogError($"Failed to add job {currentJobId}:[[{Name ?? string.Empty}]] {ex.Message}", true);
                                }
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // Also reached when Parameters is null.
                    Console.WriteLine("No jobs found in the nextJobIdList parameter.");
                }
            }
        }
    }

    private async Task AddNextJob()
    {
        LoggingHelper<BaseJob>.LogInformation($"Adding Next Job: {NextJobId} to agent: {AgentHash}");
        await HttpHelper.AddNextJob(AgentHash, NextJobId).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks if a file is locked (in use by another process)
    /// </summary>
    /// <param name="filePath">Path to the file to check</param>
    /// <returns>True if the file is locked, false otherwise</returns>
    public static bool IsFileLocked(string filePath)
    {
        try
        {
            // FileShare.None fails whenever any other handle is open on the file.
            // FileNotFoundException and DirectoryNotFoundException are IOExceptions too, so a
            // missing file counts as locked. UnauthorizedAccessException is not caught and reaches
            // the caller.
            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                stream.Close();
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Removes the agent instance assigned to this job
    /// </summary>
    public async Task RemoveAgentFromJobAsync()
    {
        LoggingHelper<BaseJob>.LogInformation($"Removing [[{Name ?? string.Empty}]] from JobId {JobId} for agent {AgentHash}");
        await HttpHelper.RemoveAgentFromJobAsync(AgentHash,JobId).ConfigureAwait(false);
    }


    /// <summary>
    /// Gets a parameter value from the Parameters dictionary with case-insensitive matching
    /// </summary>
    /// <param name="key">The parameter key to look for (case-insensitive)</param>
    /// <param name="defaultValue">Default value to return if key is not found</param>
    /// <returns>The parameter value or default value if not found</returns>
    public string GetParameter(string key, string defaultValue = "")
    {
        if (Parameters == null || string.IsNullOrEmpty(key))
            return defaultValue;

        // Case-insensitive lookup
        var matchingKey = Parameters.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        // Keys are scanned in enumeration order, so if several differ only by case, the first one
        // enumerated wins. A null or empty key always returns defaultValue.
        return matchingKey != null ? Parameters[matchingKey] : defaultValue;
    }

    /// <summary>
    /// Tries to get a parameter value from the Parameters dictionary with case-insensitive matching
    /// </summary>
    /// <param name="key">The parameter key to look for (case-insensitive)</param>
    /// <param name="value">The parameter value if found</param>
    /// <returns>True if the parameter was found, false otherwise</returns>
    public bool TryGetParameter(string key, out string value)
    {
        // Set before any check, so callers get an empty string on every miss.
        value = string.Empty;
        
        if (Parameters == null || string.IsNullOrEmpty(key))
            return false;

        // Case-insensitive lookup
        var matchingKey = Parameters.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        if (matchingKey != null)
        {
            value = Parameters[matchingKey];
            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Method to log job-specific information with verbose control
    /// </summary>
    /// <param name="message"></param>
    /// <param name="consoleOnly"></param>
    public void LogJobInformation(string message, bool consoleOnly = false)
    {
        // Information and warnings are dropped while verbose is off, while the LogJobError methods
        // ignore the setting.
        if (_jobVerbose)
        {
            LoggingHelper<BaseJob>.LogInformation(message, consoleOnly);
        }
    }

    /// <summary>
    /// Method to log job-specific warnings with verbose control
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="message"></param>
    /// <param name="consoleOnly"></param>
    public void LogJobWarning<T>(string message, bool consoleOnly = false)
    {
        if (_jobVerbose)
        {
            LoggingHelper<T>.LogWarning(message, consoleOnly);
        }
    }

    /// <summary>
    /// Method to log job-specific information with verbose control for specific type
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="message"></param>
    /// <param name="consoleOnly"></param>
    public void LogJobInformation<T>(string message, bool consoleOnly = false)
    {
        if (_jobVerbose)
        {
            LoggingHelper<T>.LogInformation(message, consoleOnly);
        }
    }

    /// <summary>
    /// Method to log job-specific errors (always logged regardless of verbose setting)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="message"></param>
    /// <param name="consoleOnly"></param>
    public static void LogJobError<T>(string message, bool consoleOnly = false)
    {
        // Static, so it never reads the verbose setting.
        LoggingHelper<T>.LogError(message, consoleOnly);
    }

    /// <summary>
    /// Method to log job-specific warning with verbose control
    /// </summary>
    /// <param name="message"></param>
    /// <param name="consoleOnly"></param>
    public void LogJobWarning(string message, bool consoleOnly = false)
    {
        if (_jobVerbose)
        {
            LoggingHelper<BaseJob>.LogWarning(message, consoleOnly);
        }
    }

    /// <summary>
    /// Method to log job-specific errors (always logged regardless of verbose setting)
    /// </summary>
    /// <param name="message"></param>
    /// <param name="consoleOnly"></param>
    public static void LogJobError(string message, bool consoleOnly = false)
    {
        LoggingHelper<BaseJob>.LogError(message, consoleOnly);
    }

    /// <summary>
    /// Dispose this job instance and clean up resources
    /// </summary>
    public virtual void Dispose()
    {
        try
        {
            // Dispose does not go through EndTick, so no completion message is sent, RunCount is
            // unchanged and no follow-up jobs are queued.
            LoggingHelper<BaseJob>.LogInformation($"Disposing BaseJob [[{Name ?? string.Empty}]]");
            
            // Stop the job
            this.ShouldStop = true;
            this.IsRunning = false;
            
            // Cancel the cancellation token source
            try
            {
                CancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore
            }
            
            // Wait a bit for any running async operations to complete
            System.Threading.Thread.Sleep(100);
            
            // The token source is disposed only after the sleep. The sleep blocks the thread
            // calling Dispose for 100 ms.
            try
            {
                CancellationTokenSource?.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore
            }
            
            try
            {
                // Set before the event is disposed so threads blocked on it are released rather
                // than left waiting.
                ExitEvent?.Set(); // Signal any waiting threads
            }
            catch (ObjectDisposedException ex) when (ex.Message.Contains("SafeWaitHandle"))
            {
                // Ignore SafeWaitHandle disposal errors during execution service shutdown
                LoggingHelper<BaseJob>.LogWarning($"Ignoring SafeWaitHandle disposal error during Set(): {ex.Message}");
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore
            }
            
            try
            {
                // The first filter depends on the exception message text. Any other
                // ObjectDisposedException falls through to the silent catch.
                ExitEvent?.Dispose();
            }
            catch (ObjectDisposedException ex) when (ex.Message.Contains("SafeWaitHandle"))
            {
                // Ignore SafeWaitHandle disposal errors during execution service shutdown
                LoggingHelper<BaseJob>.LogWarning($"Ignoring SafeWaitHandle disposal error during Dispose(): {ex.Message}");
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore
            }
            
            LoggingHelper<BaseJob>.LogInformation($"BaseJob [[{Name ?? string.Empty}]] disposed successfully");
        }
        catch (ObjectDisposedException ex) when (ex.Message.Contains("SafeWaitHandle"))
        {
            // Ignore SafeWaitHandle disposal errors during execution service shutdown
            LoggingHelper<BaseJob>.LogWarning($"Ignoring SafeWaitHandle disposal error: {ex.Message}");
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseJob>.LogError($"Error during BaseJob [[{Name ?? string.Empty}]] disposal: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Force kill this job instance for quick app shutdown
    /// </summary>
    public virtual void ForceKill()
    {
        try
        {
            // Unlike Dispose, nothing is disposed and nothing sleeps. The event stays signalled
            // and the token stays cancelled.
            LoggingHelper<BaseJob>.LogWarning($"[ForceKill] Forcing job stop for [[{Name ?? string.Empty}]] (JobId: {JobId})", true);
            
            // Stop the job immediately without waiting
            this.ShouldStop = true;
            this.IsRunning = false;
            
            // Cancel the cancellation token source immediately
            try
            {
                CancellationTokenSource?.Cancel();
            }
            catch
            {
                // Ignore any exceptions during cancellation
            }
            
            // Signal exit event immediately but handle SafeWaitHandle errors
            try
            {
                ExitEvent?.Set();
            }
            catch (ObjectDisposedException ex) when (ex.Message.Contains("SafeWaitHandle"))
            {
                // Ignore SafeWaitHandle disposal errors during force kill
                LoggingHelper<BaseJob>.LogWarning($"[ForceKill] Ignoring SafeWaitHandle disposal error: {ex.Message}");
            }
            catch
            {
                // Ignore any other exceptions for force kill
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseJob>.LogError($"[ForceKill] Error forcing job stop for [[{Name ?? string.Empty}]]: {ex.Message}", true);
        }
    }

}
