namespace BRIBERIX.Core.Network.WebSocket;

/// <summary>
/// A message between agents over the WebSocket server: what to do, who sent it, who it is for
/// (empty for all) and its content. The server reads it with System.Text.Json.
/// </summary>
public class GenericWebSocketMessageModel
{
    /// <summary>
    /// What the message asks for, e.g. "FRAGMENT_MESSAGE".
    /// </summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Hash of the sending agent; the server tracks each client under it.
    /// </summary>
    public string AgentHashFrom { get; set; } = string.Empty;

    /// <summary>
    /// Hash of the target agent, or empty to reach every agent.
    /// </summary>
    public string AgentHashTo { get; set; } = string.Empty;

    /// <summary>
    /// The content; for FRAGMENT_MESSAGE a <see cref="FragmentMessageModel"/> in JSON.
    /// </summary>
    public string Message { get; set; } = string.Empty;
}
