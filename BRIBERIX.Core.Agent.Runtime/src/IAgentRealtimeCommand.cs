/*
 * Declares the contract for a long-running agent command that can be ticked, stopped and disposed,
 * and that carries its cancellation, start and completion callbacks, JSON result and the hash of
 * the calling agent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Runtime
{
    public interface IAgentRealtimeCommand : IDisposable
    {
        int Id { get; set; }
        bool IsRunning { get; set; }
        /// <summary>
        /// A ManualResetEvent stays signaled after being set until it is reset, so every thread
        /// waiting on it is released.
        /// </summary>
        ManualResetEvent ExitEvent { get; set; }
        CancellationTokenSource CancellationTokenSource { get; set; }
        CancellationToken? CancellationToken { get; set; }
        string Name { get; set; }
        int? LastTickTime { get; set; }
        bool? ShouldStop { get; set; }
        Action OnCommandStart { get; set; }
        Action OnCommandCompleted { get; set; }
        string ResultJson { get; set; }

        string CallingAgentHash { get; set; }
        bool SelfSendsResponse { get; set; }

        Task Tick();
        void Stop();

        // Send result directly to the agent that initiated this command
        void SendResultToCaller(string jsonResult, string callerHash = null);
    }
}
