using BRIBERIX.Core.Helper.Logging;
using System.Threading;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;

namespace BRIBERIX.Core.Agent.Runtime;

/// <summary>
/// Base in-memory command for real-time reporting.
/// </summary>
public class BaseRealtimeCommand : IAgentRealtimeCommand
{
    private bool _disposed = false;

    public int Id { get; set; } = 0;
    public bool IsRunning { get; set; } = false;
    public string Name { get; set; } = string.Empty;

    public ManualResetEvent? ExitEvent { get; set; }
    public CancellationTokenSource? CancellationTokenSource { get; set; }
    public CancellationToken? CancellationToken { get; set; }
    public int? LastTickTime { get; set; }
    /// <summary>
    /// Nullable: null means no stop has been requested yet. Stop() sets it to true.
    /// </summary>
    public bool? ShouldStop { get; set; }

    public Action? OnCommandStart { get; set; }
    public Action? OnCommandCompleted { get; set; }

    public string? ResultJson { get; set; }
    /// <summary>
    /// Indicates whether the command is responsible for sending its own response back to the caller.
    /// </summary>
    public bool SelfSendsResponse { get; set; } = true;
    
    /// <summary>
    /// Hash of the agent that initiated this command
    /// </summary>
    public string? CallingAgentHash { get; set; }

    /// <summary>Optional periodic work; default no-op. Override to perform work each loop.</summary>
    public virtual async Task Tick()
    {
        await Task.CompletedTask;
        return;
    }

    /// <summary>
    /// Hash needed for responses to this Command
    /// </summary>
    public int DirectJobHash
    {
        get
        {
            // The input string is "name:id", for example "Ping:3". The same name and id give the
            // same value within one process.
            return GetHash(Name, Id);
        }
    }

    internal int GetHash(string name, int id)
    {
        string stringToHash = $"{name}:{id}";
        
        int hashCode = stringToHash.GetHashCode();
        return hashCode;
    }
    
    protected void RaiseCommandStart()
    {
        // Handler exceptions are swallowed so that a faulty callback cannot abort the command's
        // own flow.
        try { OnCommandStart?.Invoke(); } catch { }
    }
    protected void RaiseCommandCompleted()
    {
        try { OnCommandCompleted?.Invoke(); } catch { }
    }

    /// <summary>
    /// Signal this command to stop execution
    /// </summary>
    public void Stop()
    {
        LoggingHelper<BaseRealtimeCommand>.LogInformation($"Stop() called on {Name}.", true);
        ShouldStop = true;
        // Sets the flag and also cancels the token, so both polling code and token-aware awaits
        // see the stop.
        CancellationTokenSource?.Cancel();
    }
    
    /// <summary>
    /// Sends the result to the calling agent, preferring <paramref name="activeHash"/> over <see cref="CallingAgentHash"/>.
    /// </summary>
    public virtual void SendResultToCaller(string jsonResult, string? activeHash = null)
    {
        try
        {
            // `??` falls through only on null. An empty activeHash is not replaced by
            // CallingAgentHash, so the send is skipped.
            var target = activeHash ?? CallingAgentHash ?? string.Empty;
            LoggingHelper<BaseRealtimeCommand>.LogInformation($"Sending result to caller: {target}", true);
            
            // For realtime commands, we prefer agent hash over username
            if (string.IsNullOrEmpty(target))
            {
                LoggingHelper<BaseRealtimeCommand>.LogWarning("No valid caller hash provided, skipping result send.", false);
                return;
            }
            
            // Blocks until the send finishes. A send failure arrives wrapped in an
            // AggregateException and is logged below.
            HttpHelper.Send(new SendAgentMessageRequest
            {
                AgentHash = target,
                Message = jsonResult,
                Caller = Name,
                Level = 0,
                Method = "SendResultToCaller",
            }).Wait();
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseRealtimeCommand>.LogError($"Error sending result to caller: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Dispose pattern
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated Dispose calls do nothing. With disposing false, no resources are released.
        if (!_disposed)
        {
            if (disposing)
            {
                // Dispose managed resources
                CancellationTokenSource?.Dispose();
                ExitEvent?.Dispose();
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// Dispose the command resources
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

}
