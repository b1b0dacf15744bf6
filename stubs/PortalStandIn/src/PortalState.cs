// Stand-in for the BRIBERIX portal (a server that commands agents): its state, kept in memory,
// seeded from a JSON file (seed.example.json shows the format) and changed by the agents' calls.
// It is not the product's portal; it holds only what the project's code reads and writes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PortalStandIn;

/// <summary>
/// Everything the portal stand-in knows. Seed lists are JSON objects with the property names of the
/// project's models (AgentConfigurationModel, JobModel, CompanyModel, SiteModel, TenantConfigurationModel,
/// ComPortModel, ScaleModel); every access goes through <see cref="Lock"/>.
/// </summary>
public class PortalState
{
    /// <summary>Case-insensitive property names, as the callers' deserializers mostly are.</summary>
    public static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    public readonly object Lock = new();
    public readonly HashSet<string> ApiKeys = new(StringComparer.Ordinal);
    public string LatestAgentVersion = "";
    public readonly JsonArray Agents, AgentInfos, UserAgents, Companies, Sites, Jobs, TenantConfigurations, ComPorts, Scales;
    /// <summary>Messages posted to /Agent/send and log entries, in arrival order.</summary>
    public readonly List<JsonObject> Messages = new(), Logs = new();
    /// <summary>Global Registry: agents by device hash, and regional scan locks by lock type.</summary>
    public readonly Dictionary<string, JsonObject> Registry = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonObject> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Blockchain: the chain (genesis first) and blocks made offline, waiting for a sync.</summary>
    public readonly List<JsonObject> Blocks = new(), OfflineBlocks = new();
    /// <summary>Cache entries received from farm peers (/CacheSync).</summary>
    public readonly Dictionary<string, JsonObject> CacheEntries = new();
    /// <summary>Uploaded files by server path, and chunks of uploads not yet complete.</summary>
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly Dictionary<string, SortedDictionary<int, byte[]>> Chunks = new();
    /// <summary>Hub connections and the agent hashes each registered (lower case).</summary>
    public readonly Dictionary<string, HashSet<string>> Connections = new();
    /// <summary>Direct messages relayed and not yet answered: who asked (the message's Caller) and whom.</summary>
    public readonly List<(string Caller, string Target, DateTime At)> Pending = new();

    public PortalState(string? seedPath)
    {
        var seed = seedPath == null ? new JsonObject() : JsonNode.Parse(File.ReadAllText(seedPath), NodeOptions)!.AsObject();
        foreach (var key in seed["ApiKeys"]?.AsArray() ?? new JsonArray()) ApiKeys.Add(key!.GetValue<string>());
        LatestAgentVersion = seed["LatestAgentVersion"]?.GetValue<string>() ?? "";
        // Each object's own property names are written as the models spell them (first letter upper case),
        // because some callers deserialize case-sensitively (GetJobs, GetJobsByAgent, GetScale).
        JsonArray List(string name) => new(Objects(seed[name]?.AsArray() ?? new JsonArray()).Select(o => (JsonNode?)new JsonObject(
            o.Select(p => KeyValuePair.Create(char.ToUpperInvariant(p.Key[0]) + p.Key[1..], p.Value?.DeepClone())), NodeOptions)).ToArray());
        Agents = List("Agents"); AgentInfos = List("AgentInfos"); UserAgents = List("UserAgents");
        Companies = List("Companies"); Sites = List("Sites"); Jobs = List("Jobs");
        TenantConfigurations = List("TenantConfigurations"); ComPorts = List("ComPorts"); Scales = List("Scales");
        // The models hold these as strings; a seed may write them as JSON.
        foreach (var agent in Objects(Agents)) if (agent["Parameters"] is JsonObject p) agent["Parameters"] = p.ToJsonString();
        foreach (var config in Objects(TenantConfigurations)) if (config["Value"] is JsonNode v && v.GetValueKind() != JsonValueKind.String) config["Value"] = v.ToJsonString();
        foreach (var job in Objects(Jobs)) SetJobParameters(job, JobParameters(job));
        Blocks.Add(NewBlock("0", new JsonObject { ["ScaleId"] = "genesis" }, "0", 0));
    }

    /// <summary>The objects of a list.</summary>
    public static IEnumerable<JsonObject> Objects(JsonArray list) => list.OfType<JsonObject>();

    /// <summary>A string property, or null.</summary>
    public static string? Str(JsonNode? node, string name) =>
        node?[name] is JsonValue v ? (v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString()) : null;

    /// <summary>An integer property, or null.</summary>
    public static int? Int(JsonNode? node, string name) => int.TryParse(Str(node, name), out var i) ? i : null;

    public static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The first object of a list whose property equals the value (ignoring case).</summary>
    public static JsonObject? Find(JsonArray list, string name, string? value) => Objects(list).FirstOrDefault(o => Same(Str(o, name), value));

    /// <summary>The next free Id of a list.</summary>
    public static int NextId(JsonArray list) => Objects(list).Select(o => Int(o, "Id") ?? 0).DefaultIfEmpty(0).Max() + 1;

    /// <summary>The agent with this hash, created (with the next Id) when the portal has not seen it.</summary>
    public JsonObject Agent(string hash)
    {
        var agent = Find(Agents, "Hash", hash);
        if (agent == null) Agents.Add(agent = new JsonObject { ["Id"] = NextId(Agents), ["Hash"] = hash, ["Parameters"] = "{}" });
        return agent;
    }

    /// <summary>Sets one entry of an agent's Parameters (a JSON object kept as a string).</summary>
    public static void SetAgentParameter(JsonObject agent, string key, string value)
    {
        var parameters = JsonNode.Parse(Str(agent, "Parameters") is { Length: > 0 } s ? s : "{}") as JsonObject ?? new JsonObject();
        parameters[key] = value;
        agent["Parameters"] = parameters.ToJsonString();
    }

    /// <summary>A job's parameters (from Parameters, or ParametersJson), every value as a string.</summary>
    public static Dictionary<string, string> JobParameters(JsonObject job)
    {
        var node = job["Parameters"] as JsonObject ?? (Str(job, "ParametersJson") is { } text ? JsonNode.Parse(text) as JsonObject : null);
        return node?.ToDictionary(p => p.Key, p => Str(node, p.Key) ?? "") ?? new Dictionary<string, string>();
    }

    /// <summary>Writes a job's parameters in both forms JobModel reads: Parameters and ParametersJson.</summary>
    public static void SetJobParameters(JsonObject job, Dictionary<string, string> parameters)
    {
        job["Parameters"] = new JsonObject(parameters.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value)));
        job["ParametersJson"] = job["Parameters"]!.ToJsonString();
    }

    /// <summary>The hashes a job is assigned to.</summary>
    public static JsonArray Assigned(JsonObject job) => job["AssignedAgents"] as JsonArray ?? (JsonArray)(job["AssignedAgents"] = new JsonArray());

    /// <summary>Agent hashes with at least one hub connection registered for them.</summary>
    public HashSet<string> OnlineHashes() => Connections.Values.SelectMany(h => h).ToHashSet();

    /// <summary>
    /// A block hashed over PreviousHash, Timestamp, Data and Nonce, as the project's own chain does.
    /// </summary>
    public static JsonObject NewBlock(string previousHash, JsonNode? data, string? hash = null, long nonce = 1)
    {
        var block = new JsonObject { ["PreviousHash"] = previousHash, ["Timestamp"] = DateTime.UtcNow.ToString("o"), ["Data"] = data?.DeepClone(), ["Nonce"] = nonce };
        block["Hash"] = hash ?? BlockHash(block);
        return block;
    }

    public static string BlockHash(JsonObject block) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        new JsonObject { ["PreviousHash"] = block["PreviousHash"]?.DeepClone(), ["Timestamp"] = block["Timestamp"]?.DeepClone(), ["Data"] = block["Data"]?.DeepClone(), ["Nonce"] = block["Nonce"]?.DeepClone() }.ToJsonString())));

    /// <summary>Hashes of the blocks (after genesis) whose link or hash does not hold.</summary>
    public List<string> InvalidBlocks() => Enumerable.Range(1, Math.Max(0, Blocks.Count - 1))
        .Where(i => Str(Blocks[i], "PreviousHash") != Str(Blocks[i - 1], "Hash") || Str(Blocks[i], "Hash") != BlockHash(Blocks[i]))
        .Select(i => Str(Blocks[i], "Hash")!).ToList();

    /// <summary>
    /// The agent that sent a SendResultToCaller reply addressed to <paramref name="addressee"/> with
    /// <paramref name="caller"/> as its Caller: the target of the direct message that addressee asked
    /// (the message's Caller) and that is not answered yet, the one named by the reply's Caller first;
    /// with no such message, the reply's Caller itself.
    /// </summary>
    public string ReplyingAgent(string addressee, string? caller)
    {
        Pending.RemoveAll(p => p.At < DateTime.UtcNow.AddMinutes(-10));
        var index = Pending.FindIndex(p => Same(p.Caller, addressee) && Same(p.Target, caller));
        if (index < 0) index = Pending.FindIndex(p => Same(p.Caller, addressee));
        if (index < 0) return caller ?? addressee;
        var target = Pending[index].Target;
        Pending.RemoveAt(index);
        return target;
    }
}
