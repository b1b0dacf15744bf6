using System.Text.Json.Serialization;

namespace BRIBERIX.Core.Models.Integrations;

/// <summary>
/// Z.ai GLM-4.5 Chat API request model
/// </summary>
public class ZApiChatRequest
{
    [JsonPropertyName("model")]
    public string Model { get; set; } = "glm-4.5-flash";

    [JsonPropertyName("messages")]
    public List<ZApiMessage> Messages { get; set; } = new();

    [JsonPropertyName("request_id")]
    public string? RequestId { get; set; }

    [JsonPropertyName("do_sample")]
    public bool DoSample { get; set; } = true;

    /// <summary>
    /// Defaults to false, so a single complete response is expected unless a caller enables
    /// streaming.
    /// </summary>
    [JsonPropertyName("stream")]
    public bool Stream { get; set; } = false;

    /// <summary>
    /// With DoSample true these sampling defaults apply: temperature 0.95 and top_p 0.6.
    /// </summary>
    [JsonPropertyName("temperature")]
    public double Temperature { get; set; } = 0.95;

    [JsonPropertyName("top_p")]
    public double TopP { get; set; } = 0.6;

    /// <summary>
    /// Null leaves thinking out of the request settings; when set, Enabled defaults to true.
    /// </summary>
    [JsonPropertyName("thinking")]
    public ZApiThinking? Thinking { get; set; }

    [JsonPropertyName("max_tokens")]
    public int? MaxTokens { get; set; }

    [JsonPropertyName("tools")]
    public List<ZApiTool>? Tools { get; set; }
}

/// <summary>
/// Z.ai API thinking configuration for GLM-4.5
/// </summary>
public class ZApiThinking
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// Z.ai API video generation request model
/// </summary>
public class ZApiVideoRequest
{
    [JsonPropertyName("model")]
    public string Model { get; set; } = "cogvideox-3";

    [JsonPropertyName("prompt")]
    public string Prompt { get; set; } = string.Empty;

    [JsonPropertyName("negative_prompt")]
    public string? NegativePrompt { get; set; }

    /// <summary>
    /// Defaults to a 1920 by 1080 output size.
    /// </summary>
    [JsonPropertyName("width")]
    public int Width { get; set; } = 1920;

    [JsonPropertyName("height")]
    public int Height { get; set; } = 1080;

    /// <summary>
    /// With the defaults, 5 seconds at 8 fps gives 40 frames when NumFrames is left null.
    /// </summary>
    [JsonPropertyName("duration")]
    public int Duration { get; set; } = 5; // seconds

    [JsonPropertyName("fps")]
    public int Fps { get; set; } = 8; // frames per second

    /// <summary>
    /// Nullable, so frame count can be left for the service to take from duration and fps.
    /// </summary>
    [JsonPropertyName("num_frames")]
    public int? NumFrames { get; set; }

    [JsonPropertyName("num_videos")]
    public int NumVideos { get; set; } = 1;

    [JsonPropertyName("seed")]
    public int? Seed { get; set; }
}

/// <summary>
/// Z.ai chat message: a role ("system", "user", "assistant") and its text
/// </summary>
public class ZApiMessage
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Z.ai API tool definition, sent in ZApiChatRequest.Tools
/// </summary>
public class ZApiTool
{
}

/// <summary>
/// Z.ai Chat API response model
/// </summary>
public class ZApiChatResponse
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("choices")]
    public List<ZApiChoice>? Choices { get; set; }

    [JsonPropertyName("usage")]
    public ZApiUsage? Usage { get; set; }
}

/// <summary>
/// One answer of a chat response
/// </summary>
public class ZApiChoice
{
    [JsonPropertyName("message")]
    public ZApiMessage? Message { get; set; }
}

/// <summary>
/// Token counts of a chat response
/// </summary>
public class ZApiUsage
{
    [JsonPropertyName("total_tokens")]
    public int TotalTokens { get; set; }
}

/// <summary>
/// Z.ai API video generation response model; Videos is filled once Status is "completed"
/// </summary>
public class ZApiVideoResponse
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("videos")]
    public List<ZApiVideo>? Videos { get; set; }
}

/// <summary>
/// One generated video
/// </summary>
public class ZApiVideo
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
}
