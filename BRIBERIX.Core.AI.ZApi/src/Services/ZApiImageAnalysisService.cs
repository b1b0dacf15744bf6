/*
 * Turns raw camera frame bytes into an ImageAnalysisResult by writing each frame as Base64 text
 * into one chat prompt and sending it through ZApiHelper.GetTextResponseAsync, with a system
 * message that asks for a JSON reply. ParseJsonResponse tries to read that reply as an
 * ImageAnalysisResult. When it returns null, a keyword scan of the raw reply builds a generic
 * result instead. Exceptions raised inside the main try block are logged and returned as a result
 * that carries an error alert, not rethrown. AnalyzeSingleFrameAsync wraps one frame in a list and
 * takes the same path.
 */
using BRIBERIX.Core.AI.ZApi.Helpers;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models.Integrations;

namespace BRIBERIX.Core.AI.ZApi.Services;

/// <summary>
/// Service for analyzing camera frames using Z.AI for security and object detection.
/// This is the core AI component that processes image data for security monitoring.
/// </summary>
public class ZApiImageAnalysisService
{
    private readonly ZApiHelper _zApiHelper;

    public ZApiImageAnalysisService(ZApiHelper zApiHelper)
    {
        _zApiHelper = zApiHelper;
    }

    /// <summary>
    /// Analyze camera frames for security concerns and object detection
    /// </summary>
    /// <param name="frames">List of frame data (byte arrays)</param>
    /// <returns>Analysis result with detected objects and security alerts</returns>
    public async Task<ImageAnalysisResult> AnalyzeCameraFramesAsync(List<byte[]> frames)
    {
        // An empty list returns here without calling the service, so FrameCount stays 0 and
        // SecurityAlerts keeps its empty default. This check sits outside the try, so a null list
        // throws to the caller.
        if (!frames.Any())
        {
            return new ImageAnalysisResult
            {
                HasSecurityConcerns = false,
                DetectedObjects = new List<string>(),
                Summary = "No frames provided for analysis."
            };
        }

        // Everything below runs inside this try. Exceptions rethrown by ZApiHelper, such as HTTP
        // errors from ZApiService, end up in the catch at the bottom and become an error result.
        try
        {
            // Create system prompt for security analysis
            var systemMessage = @"You are an expert computer vision and security analyst analyzing camera frames from a surveillance system. Your job is to provide detailed, specific analysis of what you see in the image.

CRITICAL: You must respond ONLY with a valid JSON object. Do not include any other text before or after the JSON.

Analyze the image for:
1. Specific objects: cars, trucks, people, animals, buildings, doors, windows, trees, signs, etc.
2. People: count, clothing, activities, positions, direction of movement
3. Vehicles: type, color, license plates if visible, direction of movement
4. Environmental details: lighting (day/night), weather, time of day
5. Security concerns: unauthorized access, suspicious behavior, open doors/windows, unusual activity
6. Movement: any motion, direction, speed

IMPORTANT: Be very specific about what you see. Instead of saying ""objects detected"", say exactly what objects: ""red car parked near building"", ""person in blue shirt walking left"", ""open door on building"", etc.

Respond with ONLY this JSON format:
{
  ""hasSecurityConcerns"": true/false,
  ""detectedObjects"": [""specific object 1"", ""specific object 2"", ""specific object 3""],
  ""summary"": ""detailed description of what was observed"",
  ""securityAlerts"": [""specific security concern 1"", ""specific security concern 2""],
  ""movementDetected"": true/false,
  ""frameCount"": 1,
  ""analysisTimestamp"": ""2025-08-14T11:34:23Z""
}

Example of good detectedObjects: [""red sedan parked in parking lot"", ""person in white shirt walking towards building"", ""open garage door"", ""security camera mounted on wall""]
Example of good summary: ""Camera shows parking lot with one red sedan parked near the main building. A person in a white shirt is walking towards the building entrance. The garage door appears to be open. No immediate security concerns detected.""

Be specific and detailed in your analysis.";

            // Prepare frame data for analysis
            var frameDescriptions = new List<string>();
            // Frames are numbered from 1 in the prompt, so three frames are labelled "Frame 1" to
            // "Frame 3". Base64 turns every 3 bytes into 4 characters, so a 30,000 byte frame adds
            // 40,000 characters to the prompt.
            for (int i = 0; i < frames.Count; i++)
            {
                var frameBase64 = Convert.ToBase64String(frames[i]);
                frameDescriptions.Add($"Frame {i + 1} (Base64): {frameBase64}");
            }

            // Frames are joined with a "---" line between blank lines. With a single frame, no
            // separator appears.
            var frameText = string.Join("\n\n---\n\n", frameDescriptions);

            // All frames travel as plain text in a single user message, after the system message.
            var prompt = $"Analyze these camera frames and identify objects, movement, and security concerns:\n\n{frameText}";

            // Get AI analysis
            var response = await _zApiHelper.GetTextResponseAsync(prompt, systemMessage);

            // Try to parse the JSON response
            try
            {
                // A non-null parse result is returned as it is, so FrameCount and
                // AnalysisTimestamp are whatever the model wrote, not frames.Count or the current
                // time. A null result falls through to the keyword fallback, where any occurrence
                // of "security" or "threat" in the reply sets HasSecurityConcerns, whatever words
                // surround it.
                var analysisResult = ParseJsonResponse(response);
                if (analysisResult != null)
                {
                    return analysisResult;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ZApiImageAnalysisService>.LogWarning("Failed to parse JSON response from ZApi: " + ex.Message, false);
            }

            // Fallback: Basic text parsing if JSON parsing fails
            return new ImageAnalysisResult
            {
                HasSecurityConcerns = response.ToLower().Contains("security") || response.ToLower().Contains("threat"),
                DetectedObjects = new List<string> { "Objects detected in camera view" },
                Summary = "AI analysis completed. Review the response for detected objects and security concerns.",
                SecurityAlerts = new List<string>(),
                MovementDetected = response.ToLower().Contains("movement") || response.ToLower().Contains("motion"),
                FrameCount = frames.Count,
                AnalysisTimestamp = DateTime.UtcNow.ToString()
            };
        }
        catch (Exception ex)
        {
            // The error result goes back to the caller, so callers must read SecurityAlerts to
            // tell a failed call from a quiet scene.
            LoggingHelper<ZApiImageAnalysisService>.LogError("Error in ZApiImageAnalysisService: " + ex.Message, false);

            // Return a more specific error message based on the exception type
            var errorMessage = ex.Message;
            // Substring checks on the exception message choose a friendlier text. The balance
            // check runs first, so it wins when both match, and any other message passes through
            // unchanged.
            if (ex.Message.Contains("Insufficient balance") || ex.Message.Contains("no resource package"))
            {
                errorMessage = "Z.AI account has insufficient balance. Please recharge the account to continue using AI analysis.";
            }
            else if (ex.Message.Contains("404"))
            {
                errorMessage = "Z.AI API endpoint not found. Please check the API configuration.";
            }

            // On failure HasSecurityConcerns and MovementDetected are false, and the error text is
            // the single entry in SecurityAlerts.
            return new ImageAnalysisResult
            {
                HasSecurityConcerns = false,
                DetectedObjects = new List<string>(),
                Summary = "Failed to analyze frames with AI service.",
                SecurityAlerts = new List<string> { $"Error analyzing with AI: {errorMessage}" },
                MovementDetected = false,
                FrameCount = frames.Count,
                AnalysisTimestamp = DateTime.UtcNow.ToString()
            };
        }
    }

    /// <summary>
    /// Analyze a single frame
    /// </summary>
    /// <param name="frame">Frame data as byte array</param>
    /// <returns>Analysis result for the single frame</returns>
    public async Task<ImageAnalysisResult> AnalyzeSingleFrameAsync(byte[] frame)
    {
        // Wrapping the frame in a list means the empty-list, parse and error handling are the same
        // as for many frames, so the error path reports FrameCount 1.
        return await AnalyzeCameraFramesAsync(new List<byte[]> { frame });
    }

    /// <summary>
    /// Parse JSON response from ZApi
    /// </summary>
    private ImageAnalysisResult? ParseJsonResponse(string response)
    {
        // Any exception during extraction or deserialization is logged together with the raw
        // reply, and null is returned.
        try
        {
            LoggingHelper<ZApiImageAnalysisService>.LogInformation("Attempting to parse ZApi response: " + response, false);

            // Look for JSON object in the response
            var jsonStart = response.IndexOf('{');
            // The span runs from the first '{' to the last '}', which drops prose around the
            // object. For example, Sure: {"summary":"x"} done becomes {"summary":"x"}. If the
            // reply holds two separate objects, the span covers both, deserialization throws, and
            // the catch returns null.
            var jsonEnd = response.LastIndexOf('}');

            // jsonEnd must come after jsonStart. A reply with no braces, or with only a '}' before
            // the first '{', is logged and gives null.
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var jsonText = response.Substring(jsonStart, jsonEnd - jsonStart + 1);
                LoggingHelper<ZApiImageAnalysisService>.LogInformation("Extracted JSON text: " + jsonText, false);

                // Case-insensitive matching works alongside the JsonPropertyName attributes on
                // ImageAnalysisResult, and trailing commas in the model's JSON are accepted. Keys
                // the reply leaves out keep the property defaults.
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true
                };

                var result = System.Text.Json.JsonSerializer.Deserialize<ImageAnalysisResult>(jsonText, options);

                if (result != null)
                {
                    LoggingHelper<ZApiImageAnalysisService>.LogInformation($"Successfully parsed JSON response with {result.DetectedObjects.Count} detected objects", false);
                    return result;
                }
            }
            else
            {
                LoggingHelper<ZApiImageAnalysisService>.LogWarning("No JSON object found in response", false);
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<ZApiImageAnalysisService>.LogWarning("JSON parsing failed: " + ex.Message, false);
            LoggingHelper<ZApiImageAnalysisService>.LogWarning("Raw response was: " + response, false);
        }

        return null;
    }
}

/// <summary>
/// Result of frame analysis
/// </summary>
public class ImageAnalysisResult
{
    /// <summary>
    /// Property names map to the camelCase keys that the system prompt asks the model to return.
    /// The list and string initializers mean a key missing from the JSON leaves an empty value
    /// rather than null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("hasSecurityConcerns")]
    public bool HasSecurityConcerns { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("detectedObjects")]
    public List<string> DetectedObjects { get; set; } = new List<string>();

    [System.Text.Json.Serialization.JsonPropertyName("summary")]
    public string Summary { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("securityAlerts")]
    public List<string> SecurityAlerts { get; set; } = new List<string>();

    [System.Text.Json.Serialization.JsonPropertyName("movementDetected")]
    public bool MovementDetected { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("frameCount")]
    public int FrameCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("analysisTimestamp")]
    public string AnalysisTimestamp { get; set; } = string.Empty;
}
