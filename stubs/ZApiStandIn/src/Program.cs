// Stand-in for the Z.AI API (https://api.z.ai/api/paas/v4/) that 013 ZApiService calls: chat
// completions, video generation and video status. It is not Z.AI's model: a chat reply repeats the
// user messages, or, when the system message asks for JSON about "Frame N (Base64): ..." frames,
// describes those frames (count, image type and size, whether consecutive frames differ); token
// counts are the words of the messages and of the reply. A video job stays "processing" until its
// second status poll and is "completed" from then on. Each bearer key is an account that starts
// with no balance (answered with Z.AI's "Insufficient balance" error) until
// POST /standin/recharge?tokens=N is called with that key; every call spends tokens from it.
// Run it with: dotnet ZApiStandIn.dll --urls http://127.0.0.1:5080
// and set the services' "zapiBaseUrl" to http://127.0.0.1:5080/api/paas/v4/
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var balances = new ConcurrentDictionary<string, long>();
var videos = new ConcurrentDictionary<string, (string Prompt, int Polls)>();
var ids = 0;

string Key(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..].Trim() : "";
int Words(string s) => s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
IResult Refused(string key) => key.Length == 0
    ? Results.Json(new { error = new { code = "1000", message = "Authentication failed: missing API key" } }, statusCode: 401)
    : Results.Json(new { error = new { code = "1113", message = "Insufficient balance or no resource package. Please recharge." } }, statusCode: 429);
bool Spend(string key, long tokens) =>
    key.Length > 0 && balances.TryGetValue(key, out var left) && left >= tokens && balances.TryUpdate(key, left - tokens, left);

app.MapPost("/standin/recharge", (HttpRequest r, long tokens) =>
    Key(r) is var key && key.Length > 0 ? Results.Json(new { balance = balances.AddOrUpdate(key, tokens, (_, b) => b + tokens) }) : Refused(key));

app.MapPost("/api/paas/v4/chat/completions", async (HttpRequest r) =>
{
    var body = (await JsonNode.ParseAsync(r.Body)).AsObject();
    var messages = body["messages"].AsArray().Select(m => (Role: (string)m["role"], Content: (string)m["content"] ?? "")).ToList();
    var system = string.Join("\n", messages.Where(m => m.Role == "system").Select(m => m.Content));
    var user = messages.Where(m => m.Role == "user").Select(m => m.Content).ToList();
    var frames = Regex.Matches(string.Join("\n", user), @"Frame (\d+) \(Base64\): ([A-Za-z0-9+/=]+)")
        .Select(m => Convert.FromBase64String(m.Groups[2].Value)).ToList();
    var reply = system.Contains("JSON") && frames.Count > 0 ? DescribeFrames(frames) : string.Join("\n", user);
    int prompt = messages.Sum(m => Words(m.Content)), completion = Words(reply);
    if (!Spend(Key(r), prompt + completion)) return Refused(Key(r));
    return Results.Json(new
    {
        id = $"chatcmpl-{Interlocked.Increment(ref ids)}",
        model = (string)body["model"],
        choices = new[] { new { index = 0, finish_reason = "stop", message = new { role = "assistant", content = reply } } },
        usage = new { prompt_tokens = prompt, completion_tokens = completion, total_tokens = prompt + completion },
    });
});

app.MapPost("/api/paas/v4/videos", async (HttpRequest r) =>
{
    var body = await JsonNode.ParseAsync(r.Body);
    var prompt = (string)body["prompt"] ?? "";
    if (prompt.Length == 0) return Results.Json(new { error = new { code = "1214", message = "prompt is required" } }, statusCode: 400);
    if (!Spend(Key(r), (int?)body["num_frames"] ?? ((int?)body["duration"] ?? 5) * ((int?)body["fps"] ?? 8))) return Refused(Key(r));
    var id = $"video-{Interlocked.Increment(ref ids)}";
    videos[id] = (prompt, 0);
    return Results.Json(new { id, status = "processing" });
});

app.MapGet("/api/paas/v4/videos/{id}", (HttpRequest r, string id) =>
{
    if (Key(r).Length == 0) return Refused("");
    if (!videos.TryGetValue(id, out var job)) return Results.Json(new { error = new { code = "1211", message = $"video {id} not found" } }, statusCode: 404);
    videos[id] = job = (job.Prompt, job.Polls + 1);
    return job.Polls < 2
        ? Results.Json(new { id, status = "processing" })
        : Results.Json(new { id, status = "completed", videos = new[] { new { url = $"{r.Scheme}://{r.Host}/videos/{id}.mp4" } } });
});

app.Run();

// A JSON analysis of the frames: what each holds (PNG with its size, JPEG, or raw bytes) and
// whether any frame differs from the one before it.
static string DescribeFrames(List<byte[]> frames)
{
    var objects = frames.Select((f, i) => $"frame {i + 1}: " + (
        f.Length >= 24 && f[0] == 0x89 && f[1] == 'P' && f[2] == 'N' && f[3] == 'G'
            ? $"PNG image {(f[16] << 24) | (f[17] << 16) | (f[18] << 8) | f[19]}x{(f[20] << 24) | (f[21] << 16) | (f[22] << 8) | f[23]}"
            : f.Length >= 2 && f[0] == 0xFF && f[1] == 0xD8 ? $"JPEG image of {f.Length} bytes" : $"{f.Length} bytes of unknown data")).ToList();
    var moved = frames.Skip(1).Select((f, i) => !f.AsSpan().SequenceEqual(frames[i])).Any(d => d);
    return new JsonObject
    {
        ["hasSecurityConcerns"] = false,
        ["detectedObjects"] = new JsonArray(objects.Select(o => (JsonNode)o).ToArray()),
        ["summary"] = $"{frames.Count} frame(s) analysed; " + (moved ? "the picture changes between frames." : "no change between frames."),
        ["securityAlerts"] = new JsonArray(),
        ["movementDetected"] = moved,
        ["frameCount"] = frames.Count,
        ["analysisTimestamp"] = DateTime.UtcNow.ToString("o"),
    }.ToJsonString();
}
