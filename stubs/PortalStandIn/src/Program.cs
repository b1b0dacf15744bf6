// Stand-in for the BRIBERIX portal, a server that commands agents (and for the Global Registry, the
// executor log sink and a cache-sync peer): the endpoints the project's code calls, answered from
// state kept in memory and seeded from a JSON file. It is not the product's portal.
// Start: dotnet PortalStandIn.dll --urls http://127.0.0.1:PORT --seed seed.json
using Microsoft.AspNetCore.SignalR;
using System.Text.Json;
using System.Text.Json.Nodes;
using PortalStandIn;
using static PortalStandIn.PortalState;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSingleton(new PortalState(builder.Configuration["seed"]));
builder.Services.AddSignalR();
var app = builder.Build();
var state = app.Services.GetRequiredService<PortalState>();
var hub = app.Services.GetRequiredService<IHubContext<AgentHub>>();

// Keys: the seed's ApiKeys, as "Authorization: Bearer KEY" or, for the hub, "?apiKey=KEY". With no
// ApiKeys in the seed every call is accepted. The paths below are called without a key by the code.
string[] anonymous = ["/Agent/ping", "/Agent/health", "/Ping/registeredhub", "/health", "/Log", "/CacheSync/sync", "/CacheSync/invalidate"];
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    var key = path.StartsWith("/agentHub", StringComparison.OrdinalIgnoreCase) ? context.Request.Query["apiKey"].ToString()
        : context.Request.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer ") ? auth[7..].Trim() : "";
    if (state.ApiKeys.Count == 0 || state.ApiKeys.Contains(key) || anonymous.Contains(path.TrimEnd('/'), StringComparer.OrdinalIgnoreCase)) await next();
    else context.Response.StatusCode = StatusCodes.Status401Unauthorized;
});
app.MapHub<AgentHub>("/agentHub");

// Replies: JSON with the models' own property names; each is written under the state lock.
IResult Json(object? value) => Results.Text(JsonSerializer.Serialize(value), "application/json");
IResult Read(Func<object?> value) { lock (state.Lock) return Json(value()); }
IResult Changed(Action change) { lock (state.Lock) change(); return Results.Ok(); }
static async Task<JsonObject> Body(HttpRequest request) => await JsonNode.ParseAsync(request.Body, NodeOptions) as JsonObject ?? new JsonObject();
void Note(string what) => Console.WriteLine(what);

// Agents
app.MapGet("/Agent/ping", () => Results.Ok("pong"));
app.MapGet("/Agent/health", () => Results.Ok());
app.MapGet("/Agent/getallagents", () => Read(() => state.Agents));
app.MapGet("/Agent/getonlineagents", () => Read(() => Objects(state.Agents).Where(a => state.OnlineHashes().Contains(Str(a, "Hash")?.ToLowerInvariant() ?? "")).ToList()));
app.MapGet("/JobManager/GetAgentConfig", (string agentHash) => Read(() => Find(state.Agents, "Hash", agentHash)));
app.MapGet("/Agent/getagentinfoext", (string agentHash) => Read(() => Find(state.AgentInfos, "AgentHash", agentHash)));
app.MapPost("/Agent/saveagentinfoext", async (HttpRequest r) => { var info = await Body(r); return Changed(() =>
{
    if (Find(state.AgentInfos, "AgentHash", Str(info, "AgentHash")) is { } old) { info["Id"] = Int(old, "Id"); state.AgentInfos.Remove(old); }
    else info["Id"] = NextId(state.AgentInfos);
    state.AgentInfos.Add(info);
}); });
app.MapPost("/JobManager/SaveAgentInformation", async (HttpRequest r) => { var info = await Body(r); return Str(info, "Hash") is not { Length: > 0 } hash ? Results.BadRequest("Hash is required") : Changed(() =>
{
    var agent = state.Agent(hash);
    agent["IpAddress"] = Str(info, "IpAddress");
    agent["LastStart"] = DateTime.UtcNow;
    foreach (var field in new[] { "Name", "Version", "CompanyId", "SiteId" }) if (info[field] is JsonValue v) agent[field] = v.DeepClone();
}); });
app.MapPost("/JobManager/SaveAgentParameters", async (HttpRequest r) => { var body = await Body(r); return Changed(() => state.Agent(Str(body, "Hash") ?? "")["Parameters"] = Str(body, "Parameters")); });
app.MapGet("/Agent/getuseragents", () => Read(() => state.UserAgents));
app.MapGet("/Agent/getuseragent", (string hash) => Read(() => Find(state.UserAgents, "Hash", hash)));
app.MapPost("/Agent/saveuseragentinformation", (string hash, string? name) => Changed(() =>
{
    var user = Find(state.UserAgents, "Hash", hash);
    if (user == null) state.UserAgents.Add(user = new JsonObject { ["Id"] = NextId(state.UserAgents), ["Hash"] = hash });
    user["Name"] = name;
}));
app.MapPost("/Agent/send", async (HttpRequest r) => { await AgentHub.Relay(hub, state, await Body(r)); return Results.Ok(); });

// Ping (the mothership): the agent's row upserted as PingDbHelper does it in the database variant.
IResult Ping(JsonObject ping, bool leaving, bool unregistered) => Str(ping, "Hash") is not { Length: > 0 } hash || Str(ping, "Name") is not { Length: > 0 } name ? Results.BadRequest() : Changed(() =>
{
    var agent = state.Agent(hash);
    agent[leaving ? "LastEnd" : "LastStart"] = DateTime.UtcNow;
    // An agent already registered to a company and site keeps its name and flags.
    var registered = Int(agent, "CompanyId") > 0 && Int(agent, "SiteId") > 0;
    if (!(unregistered && registered)) agent["Name"] = unregistered ? name + " (UNREGISTERED)" : name;
    agent["Version"] = Str(ping, "Version");
    if (unregistered && !registered) { agent["CompanyId"] = 0; agent["SiteId"] = 0; SetAgentParameter(agent, "UnregisteredDevice", "true"); }
    else if (Int(ping, "CompanyId") > 0 && Int(ping, "SiteId") > 0) { agent["CompanyId"] = Int(ping, "CompanyId"); agent["SiteId"] = Int(ping, "SiteId"); }
    SetAgentParameter(agent, "lastPing", DateTime.UtcNow.ToString("o"));
});
app.MapPost("/Ping/pingmothership", async (HttpRequest r) => Ping(await Body(r), false, false));
app.MapPost("/Ping/registeredhub", async (HttpRequest r) => Ping(await Body(r), false, true));
app.MapPost("/Ping/tellmothershipweareleaving", async (HttpRequest r) => Ping(await Body(r), true, false));

// API keys
app.MapGet("/ApiKey/validate", (string apiKey) => Json(new { isActive = state.ApiKeys.Contains(apiKey) }));
app.MapGet("/ApiKey/isactive", (string apiKey) => Json(new { isActive = state.ApiKeys.Contains(apiKey) }));
app.MapGet("/ApiKey/getallactive", () => Read(() => state.ApiKeys));

// Companies, sites, tenant configuration
app.MapGet("/Company/GetAllCompanies", () => Read(() => state.Companies));
app.MapGet("/Site/GetAllSites", () => Read(() => state.Sites));
app.MapGet("/TenantConfiguration/GetConfigurations", (int companyId, int siteId) =>
    Read(() => Objects(state.TenantConfigurations).Where(c => Int(c, "Company") == companyId && Int(c, "Site") == siteId).ToList()));

// Jobs
JsonObject? Job(int? id) => Objects(state.Jobs).FirstOrDefault(j => Int(j, "Id") == id);
IResult OnJob(int? id, Action<JsonObject> change) { lock (state.Lock) { if (Job(id) is not { } job) return Results.NotFound(); change(job); } return Results.Ok(); }
void Assign(JsonObject job, string? hash) { if (!Assigned(job).Any(h => Same(h?.GetValue<string>(), hash))) Assigned(job).Add(hash); }
app.MapGet("/JobManager/GetJobs", () => Read(() => state.Jobs));
app.MapGet("/JobManager/GetJob", (int jobId) => Read(() => Job(jobId)));
app.MapGet("/JobManager/GetJobsByAgent", (string agentHash) => Read(() => Objects(state.Jobs).Where(j => Assigned(j).Any(h => Same(h?.GetValue<string>(), agentHash))).ToList()));
app.MapGet("/JobManager/GetLatestAgentVersion", () => Read(() => state.LatestAgentVersion));
app.MapPost("/JobManager/CreateJob", async (HttpRequest r) => { var job = await Body(r); lock (state.Lock) { job["Id"] = NextId(state.Jobs); SetJobParameters(job, JobParameters(job)); state.Jobs.Add(job); return Json(job); } });
app.MapPost("/JobManager/DeleteJob", async (HttpRequest r) => { var id = Int(await Body(r), "JobId"); return OnJob(id, job => state.Jobs.Remove(job)); });
app.MapPost("/JobManager/AddNextJob", async (HttpRequest r) => { var b = await Body(r); return OnJob(Int(b, "NextJobId"), job => Assign(job, Str(b, "AgentHash"))); });
app.MapPost("/JobManager/AddAgentToJob", async (HttpRequest r) => { var b = await Body(r); return OnJob(Int(b, "JobId"), job => Assign(job, Str(b, "AgentHash"))); });
app.MapPost("/JobManager/RemoveAgentFromJob", async (HttpRequest r) => { var b = await Body(r); return OnJob(Int(b, "JobId"), job =>
    Assigned(job).Where(h => Same(h?.GetValue<string>(), Str(b, "AgentHash"))).ToList().ForEach(h => Assigned(job).Remove(h))); });
app.MapPost("/JobManager/SaveJobParameter", async (HttpRequest r) => { var b = await Body(r); return OnJob(Int(b, "JobId"), job =>
{
    var parameters = JobParameters(job);
    parameters[Str(b, "Key") ?? ""] = Str(b, "Value") ?? "";
    SetJobParameters(job, parameters);
}); });

// Logs: the portal's /LoggingHelper/Log and the executor's /Log (BaseLoggingServerAddress) with /health.
IResult Log(JsonObject entry) { Note($"LOG [{Int(entry, "Level")}] {Str(entry, "AgentHash")} {Str(entry, "Caller")}: {Str(entry, "Message")}"); return Changed(() => state.Logs.Add(entry)); }
app.MapPost("/LoggingHelper/Log", async (HttpRequest r) => Log(await Body(r)));
app.MapPost("/Log", async (HttpRequest r) => Log(await Body(r)));
app.MapGet("/health", () => Json(new { status = "healthy" }));

// Pump: the agent's company, site, com port and scale, as PumpDbHelper reads them in the database variant.
JsonObject? AgentRow(string hash) => Find(state.Agents, "Hash", hash);
app.MapGet("/Pump/GetCompanyCount", (string agentHash) => Read(() => Objects(state.Companies).Count(c => Int(c, "Id") == Int(AgentRow(agentHash), "CompanyId"))));
app.MapGet("/Pump/GetSiteCount", (string agentHash) => Read(() => Objects(state.Sites).Count(s => Int(s, "Id") == Int(AgentRow(agentHash), "SiteId"))));
app.MapGet("/Pump/GetComPortCount", (string agentHash) => Read(() => Objects(state.ComPorts).Count(c => Same(Str(c, "AgentHash"), agentHash))));
app.MapGet("/Pump/GetScaleCount", (string agentHash) => Read(() => Objects(state.Scales).Count(c => Same(Str(c, "AgentHash"), agentHash))));
app.MapGet("/Pump/GetComPort", (string agentHash) => Read(() => Find(state.ComPorts, "AgentHash", agentHash)));
app.MapGet("/Pump/GetScale", (string agentHash) => Read(() => Find(state.Scales, "AgentHash", agentHash)));
app.MapPost("/Pump/PostScale", async (HttpRequest r) => { var scale = await Body(r); lock (state.Lock)
{
    if (Objects(state.Scales).FirstOrDefault(s => Int(s, "Id") == Int(scale, "Id")) is not { } old) return Results.NotFound();
    old["LastReadValue"] = Str(scale, "LastReadValue"); old["LastReadDateTime"] = Str(scale, "LastReadDateTime");
} Note($"SCALE {Int(scale, "Id")}: {Str(scale, "LastReadValue")}"); return Results.Ok(); });

// Blockchain: one chain, hashed and verified here.
app.MapPost("/Blockchain/CreateBlock", async (HttpRequest r) => { var data = await Body(r); lock (state.Lock)
{ var block = NewBlock(Str(state.Blocks[^1], "Hash")!, data); state.Blocks.Add(block); return Json(Str(block, "Hash")); } });
app.MapPost("/Blockchain/CreateBlockOffline", async (HttpRequest r) => { var data = await Body(r); lock (state.Lock)
{ var block = NewBlock("", data); state.OfflineBlocks.Add(block); return Json(Str(block, "Hash")); } });
app.MapPost("/Blockchain/SyncOfflineBlocks", () => Changed(() =>
{
    foreach (var offline in state.OfflineBlocks) state.Blocks.Add(NewBlock(Str(state.Blocks[^1], "Hash")!, offline["Data"]));
    state.OfflineBlocks.Clear();
}));
app.MapGet("/Blockchain/VerifyBlockchain", () => { lock (state.Lock) { var invalid = state.InvalidBlocks(); return Json(new { isValid = invalid.Count == 0, invalidBlocks = invalid }); } });
app.MapGet("/Blockchain/GetAllBlocks", () => Read(() => state.Blocks));
app.MapGet("/Blockchain/GetBlockByHash", (string hash) => Read(() => state.Blocks.FirstOrDefault(b => Same(Str(b, "Hash"), hash))));
app.MapGet("/Blockchain/GetBlocksByDateRange", (DateTime startDate, DateTime endDate) => Read(() => state.Blocks.Where(b =>
    DateTime.Parse(Str(b, "Timestamp")!).ToUniversalTime() is var t && t >= startDate && t <= endDate).ToList()));
app.MapGet("/Blockchain/GetStats", () => { lock (state.Lock) { var invalid = state.InvalidBlocks(); var times = state.Blocks.Select(b => DateTime.Parse(Str(b, "Timestamp")!).ToUniversalTime()).ToList();
    return Json(new { totalBlocks = state.Blocks.Count, latestBlock = times.Max(), isChainValid = invalid.Count == 0, earliestBlock = times.Min(), invalidBlocks = invalid }); } });

// Cache sync from farm peers (016 DistributedCacheSyncService posts here).
app.MapPost("/CacheSync/sync", async (HttpRequest r) => { var entry = await Body(r); Note($"CACHESYNC sync {Str(entry, "Key")} from {Str(entry, "SourceServer")}"); return Changed(() => state.CacheEntries[Str(entry, "Key") ?? ""] = entry); });
app.MapPost("/CacheSync/invalidate", async (HttpRequest r) => { var entry = await Body(r); Note($"CACHESYNC invalidate {Str(entry, "Key")} from {Str(entry, "SourceServer")}"); return Changed(() => state.CacheEntries.Remove(Str(entry, "Key") ?? "")); });

// Files (FileUploader / FileDownloader are given these URLs): whole files, or chunks joined when the last arrives.
app.MapPost("/File/Upload", async (HttpRequest r, string? path, string? finalFileName, string? batchId, int? chunkNumber, int? totalChunks) =>
{
    var file = (await r.ReadFormAsync()).Files["file"];
    if (file == null) return Results.BadRequest("file is required");
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    string Key(string name) => string.IsNullOrEmpty(path) ? name : path.TrimEnd('/', '\\') + "/" + name;
    lock (state.Lock)
    {
        if (batchId == null) state.Files[Key(file.FileName)] = bytes.ToArray();
        else
        {
            if (!state.Chunks.TryGetValue(batchId, out var chunks)) state.Chunks[batchId] = chunks = new();
            chunks[chunkNumber ?? chunks.Count + 1] = bytes.ToArray();
            if (chunks.Count < totalChunks) return Results.Ok();
            state.Files[Key(finalFileName ?? batchId)] = chunks.Values.SelectMany(c => c).ToArray();
            state.Chunks.Remove(batchId);
        }
    }
    Note($"FILE stored {Key(finalFileName ?? file.FileName)}");
    return Results.Ok();
});
app.MapGet("/File/Download", (string path, bool? moveFile) =>
{
    lock (state.Lock)
    {
        if (!state.Files.TryGetValue(path, out var content)) return Results.NotFound();
        if (moveFile == true) state.Files.Remove(path);
        return Results.File(content, "application/octet-stream");
    }
});

// Global Registry ({RegistryUrl}/GlobalRegistry/…, 001 GlobalRegistryClient).
const string GR = "/GlobalRegistry/";
bool Online(JsonObject a) => DateTime.TryParse(Str(a, "LastHeartbeat"), out var t) && t.ToUniversalTime() > DateTime.UtcNow.AddMinutes(-5);
List<JsonObject> RegistryAgents(Func<JsonObject, bool> where) => state.Registry.Values.Where(where).ToList();
app.MapPost(GR + "registeragent", async (HttpRequest r) =>
{
    var info = (await Body(r))["AgentInfo"] as JsonObject;
    if (Str(info, "DeviceHash") is not { Length: > 0 } hash) return Json(new { Success = false, Message = "AgentInfo.DeviceHash is required" });
    info!["LastHeartbeat"] = DateTime.UtcNow.ToString("o");
    lock (state.Lock) state.Registry[hash] = info;
    Note($"REGISTRY registered {hash}");
    return Json(new { Success = true, Message = "Registered", AssignedDeviceHash = hash, NetworkId = Str(info, "NetworkId") ?? "" });
});
app.MapPut(GR + "updateagent", async (string deviceHash, HttpRequest r) => { var info = await Body(r); lock (state.Lock)
{
    if (!state.Registry.TryGetValue(deviceHash, out var old)) return Results.NotFound();
    info["LastHeartbeat"] = old["LastHeartbeat"]?.DeepClone();
    state.Registry[deviceHash] = info;
} return Results.Ok(); });
app.MapPost(GR + "sendheartbeat", async (string deviceHash, HttpRequest r) => { var beat = await Body(r); lock (state.Lock)
{
    if (!state.Registry.TryGetValue(deviceHash, out var agent)) return Results.NotFound();
    agent["LastHeartbeat"] = DateTime.UtcNow.ToString("o");
    agent["HealthMetrics"] = beat["HealthMetrics"]?.DeepClone();
} Note($"REGISTRY heartbeat {deviceHash}"); return Results.Ok(); });
app.MapDelete(GR + "unregisteragent", (string deviceHash) => { lock (state.Lock) return state.Registry.Remove(deviceHash) ? Results.Ok() : Results.NotFound(); });
app.MapPost(GR + "discoveragents", () => Read(() => new { Success = true, Message = "", Agents = RegistryAgents(_ => true), TotalCount = state.Registry.Count }));
app.MapGet(GR + "getagent", (string deviceHash) => { lock (state.Lock) return state.Registry.TryGetValue(deviceHash, out var a) ? Json(a) : Results.NotFound(); });
app.MapGet(GR + "getnetworkagents", (string networkId) => Read(() => RegistryAgents(a => Same(Str(a, "NetworkId"), networkId))));
app.MapGet(GR + "getnetworktopology", (string networkId) => Read(() => new
{
    MappingTime = DateTime.UtcNow,
    Nodes = RegistryAgents(a => Same(Str(a, "NetworkId"), networkId)).ToDictionary(a => Str(a, "DeviceHash")!, a => new { AgentHash = Str(a, "DeviceHash"), IpAddress = Str(a, "IpAddress") ?? "", IsOnline = Online(a), Port = Int(a, "Port") ?? 0 }),
    Connections = Array.Empty<object>()
}));
app.MapGet(GR + "findroute", (string source, string target) => Read(() => RegistryAgents(a => Same(Str(a, "DeviceHash"), source) || Same(Str(a, "DeviceHash"), target)).Count < (Same(source, target) ? 1 : 2)
    ? null : new { SourceDeviceHash = source, TargetDeviceHash = target, RouteHops = new[] { source, target }, PreferredProtocol = "SignalR", LastUsed = DateTime.UtcNow, IsActive = true }));
app.MapGet(GR + "getbridgeagents", () => Read(() => RegistryAgents(a => Str(a, "IsBridge") == "true")));
app.MapGet(GR + "getregistrystats", () => Read(() =>
{
    var agents = RegistryAgents(_ => true);
    var networks = agents.Select(a => Str(a, "NetworkId") ?? "").Distinct().ToList();
    return new { TotalAgents = agents.Count, OnlineAgents = agents.Count(Online), TotalNetworks = networks.Count, ActiveNetworks = agents.Where(Online).Select(a => Str(a, "NetworkId") ?? "").Distinct().Count(),
        TotalBridges = agents.Count(a => Str(a, "IsBridge") == "true"), LastUpdated = DateTime.UtcNow };
}));
app.MapGet(GR + "ping", () => Results.Ok("pong"));
app.MapGet(GR + "gethealthstatus", () => Json(new { IsHealthy = true, Status = "Healthy", LastChecked = DateTime.UtcNow, Metrics = new { TotalAgents = state.Registry.Count } }));
JsonObject? HeldLock(string type) => state.Locks.TryGetValue(type, out var l) && DateTime.Parse(Str(l, "ExpiresAt")!).ToUniversalTime() > DateTime.UtcNow ? l : null;
app.MapPost(GR + "claimlock", async (HttpRequest r) => { var claim = await Body(r); var type = Str(claim, "LockType") ?? "RegionalScan"; lock (state.Lock)
{
    if (HeldLock(type) is { } held && !Same(Str(held, "LockedByDeviceHash"), Str(claim, "DeviceHash"))) return Json(new { success = false, lockedBy = Str(held, "LockedByDeviceHash") });
    var minutes = Int(claim, "DurationMinutes") ?? 0;
    state.Locks[type] = new JsonObject { ["IsLocked"] = true, ["LockedByDeviceHash"] = Str(claim, "DeviceHash"), ["LockedAt"] = DateTime.UtcNow.ToString("o"),
        ["ExpiresAt"] = DateTime.UtcNow.AddMinutes(minutes).ToString("o"), ["LockType"] = type, ["DurationMinutes"] = minutes };
    return Json(new { success = true });
} });
app.MapGet(GR + "getlockstatus", (string lockType) => { lock (state.Lock) return Json(HeldLock(lockType) ?? new JsonObject { ["IsLocked"] = false, ["LockType"] = lockType }); });
app.MapDelete(GR + "releaselock", (string lockType, string deviceHash) => { lock (state.Lock)
{
    if (HeldLock(lockType) is { } held && !Same(Str(held, "LockedByDeviceHash"), deviceHash)) return Results.Conflict();
    state.Locks.Remove(lockType);
    return Results.Ok();
} });

app.Lifetime.ApplicationStarted.Register(() => Note($"PortalStandIn listening on {string.Join(", ", app.Urls)}"));
app.Run();
