using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Network.WebSocket
{
    /// <summary>
    /// Defines the interface for WebSocket communication providers that can send and receive messages.
    /// </summary>
    public interface IWebSocketProvider
    {
        /// <summary>
        /// Gets a value indicating whether this instance is configured as a WebSocket server.
        /// </summary>
        bool? IsServer { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is configured as a WebSocket client.
        /// </summary>
        bool? IsClient { get; }

        /// <summary>
        /// Sends a message asynchronously through the WebSocket connection.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task SendAsync(GenericWebSocketMessageModel message);

        /// <summary>
        /// Sends a message asynchronously through the WebSocket connection.
        /// </summary>
        /// <param name="action">The action to perform.</param>
        /// <param name="agentHashFrom">The agent's unique hash identifier.</param>
        /// <param name="message">The message to send.</param>
        /// <param name="agentHashTo">Optional target agent hash. If empty, message is broadcast to all agents.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task SendAsync(string action, string agentHashFrom, string message, string agentHashTo = "");

        /// <summary>
        /// Event that is raised when a message is received from the WebSocket connection.
        /// </summary>
        event AgentWebSocketManager.MessageReceivedHandler OnMessageReceived;

        /// <summary>
        /// Gets a list of currently connected WebSocket clients (only applicable for server instances).
        /// </summary>
        /// <returns>List of agent hashes for connected clients, or empty list if not a server.</returns>
        List<string> GetConnectedClients();
    }
}
