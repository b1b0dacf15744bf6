namespace BRIBERIX.Core.Network.WebSocket;

/// <summary>
/// The agent's WebSocket side, as the runtime hands it on (SatelliteAgentMode) and as
/// <see cref="IWebSocketProvider"/> names its message event.
/// </summary>
public class AgentWebSocketManager
{
    /// <summary>
    /// Handles a message received over the WebSocket connection.
    /// </summary>
    /// <param name="message">The message text.</param>
    public delegate void MessageReceivedHandler(string message);
}
