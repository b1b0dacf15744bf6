using System.Text.Json;

namespace BRIBERIX.Core.Network.WebSocket;

/// <summary>
/// The content of a FRAGMENT_MESSAGE: the server sends it on only to the agent it names.
/// </summary>
public class FragmentMessageModel
{
    /// <summary>
    /// Hash of the agent that is to receive the fragment message.
    /// </summary>
    public string TargetAgentHash { get; set; } = string.Empty;

    /// <summary>
    /// Reads a fragment message from its JSON.
    /// </summary>
    /// <param name="json">The JSON text of the message.</param>
    /// <returns>The fragment message.</returns>
    public static FragmentMessageModel FromJson(string json)
    {
        return JsonSerializer.Deserialize<FragmentMessageModel>(json) ?? new FragmentMessageModel();
    }
}
