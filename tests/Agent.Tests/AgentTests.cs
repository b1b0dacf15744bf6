using System.Runtime.CompilerServices;
using BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments;
using BRIBERIX.Core.Agent.Runtime.Commands;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using General.Tests;
using Microsoft.Extensions.Configuration;

/// <summary>
/// The portal stand-in on a free loopback port, seeded with two agents of one site: agent A runs
/// TenantConfigurationExampleJob and AgentDataSenderExampleJob (to B), agent B runs
/// AgentDataReceiverExampleJob. Each agent is its own process with its own hash and cache folder.
/// </summary>
public sealed class Site : IDisposable
{
    public const string Key = "local-test-key";
    public static readonly string Address = $"http://127.0.0.1:{Proc.FreePort()}";
    public readonly string A = $"agent-a-{Environment.ProcessId}", B = $"agent-b-{Environment.ProcessId}";
    /// <summary>The tests' own hub client: not agent A, whose connections also get the fragment results B sends A.</summary>
    public readonly string Client = $"hub-client-{Environment.ProcessId}";
    public readonly string Folder = Directory.CreateTempSubdirectory("agent-tests").FullName;
    public readonly Proc Portal, AgentA, AgentB;

    /// <summary>ApiHelper reads the portal's address and key once per process, so they are set before any test.</summary>
    [ModuleInitializer]
    public static void SetPortal()
    {
        Environment.SetEnvironmentVariable("BRIBERIX_ApiBaseAddress", Address);
        Environment.SetEnvironmentVariable("BRIBERIX_AdminApiKey", Key);
    }

    public Site()
    {
        var seed = Path.Combine(Folder, "seed.json");
        File.WriteAllText(seed, $$"""
        {
          "ApiKeys": ["{{Key}}"],
          "Companies": [{ "Id": 1, "Name": "Test Company" }],
          "Sites": [{ "Id": 1, "Name": "Test Site" }],
          "Agents": [{ "Id": 1, "Hash": "{{A}}", "CompanyId": 1, "SiteId": 1 }, { "Id": 2, "Hash": "{{B}}", "CompanyId": 1, "SiteId": 1 }],
          "Jobs": [
            { "Id": 1, "Name": "Tenant configuration example", "InterfaceFullName": "BRIBERIX.Core.Agent.Jobs.GENERAL.TenantConfigurationExampleJob", "AssignedAgents": ["{{A}}"] },
            { "Id": 2, "Name": "Sender", "InterfaceFullName": "BRIBERIX.Core.Agent.Jobs.GENERAL.AgentDataSenderExampleJob",
              "Parameters": { "target_agent_hash": "{{B}}", "send_interval_seconds": "2" }, "AssignedAgents": ["{{A}}"] },
            { "Id": 3, "Name": "Receiver", "InterfaceFullName": "BRIBERIX.Core.Agent.Jobs.GENERAL.AgentDataReceiverExampleJob",
              "Parameters": { "data_types": "example_data" }, "AssignedAgents": ["{{B}}"] }
          ],
          "TenantConfigurations": [{ "Id": 1, "Company": 1, "Site": 1, "Key": "timeout_seconds", "Value": "45", "IsActive": true }]
        }
        """);
        Portal = new Proc(null, "PortalStandIn.dll", new(), "--urls", Address, "--seed", seed);
        Assert.True(Portal.WaitFor("listening on"));
        AgentA = Agent(A);
        AgentB = Agent(B);
        Assert.True(AgentA.WaitFor("connected to") && AgentB.WaitFor("connected to"));
    }

    /// <summary>An agent process under this hash, pointed at the stand-in by environment settings.</summary>
    public Proc Agent(string hash, params string[] args) => new(null, "BRIBERIX.Core.Agent.Jobs.dll", new()
    {
        ["BRIBERIX_ApiBaseAddress"] = Address,
        ["BRIBERIX_LoggingServerAddress"] = Address,
        ["BRIBERIX_AgentHash"] = hash,
        ["BRIBERIX_CacheSettings__Directory"] = Path.Combine(Folder, hash)
    }, args);

    public void Dispose()
    {
        AgentA.Dispose();
        AgentB.Dispose();
        Portal.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public class AgentTests(Site site) : IClassFixture<Site>
{
    [Fact]
    public void AssignedJob_RunsOnItsAgentWithTenantConfiguration_AndReportsToThePortal()
    {
        Assert.True(site.Portal.WaitFor($"OnJobStart to {site.A}", "Job is starting."));
        Assert.True(site.Portal.WaitFor($"OnJobCompleted to {site.A}", "Job is completing."));
        Assert.True(site.Portal.WaitFor("Tenant configuration keys for Tenant configuration example: timeout_seconds"));
    }

    [Fact]
    public async Task DirectCommands_SentToTheOtherAgent_AreAnswered()
    {
        await using var client = new AgentSignalRClient(Site.Key, site.Client);

        var queen = (await client.SendDirectCommandAsync(site.B, "AreYouQueen", null, 30000)).Single();
        Assert.Equal(true, queen["success"]);
        Assert.Equal(site.B, queen["agent_hash"]);
        Assert.Equal(false, queen["is_queen"]);

        var printer = (await client.SendDirectCommandAsync(site.B, "GetDefaultTicketPrinter", null, 30000)).Single();
        Assert.Equal("success", printer["status"]);
        Assert.True(printer.ContainsKey("defaultPrinter"));
    }

    [Fact]
    public void SendDataToAgent_FromOneAgent_RaisesDataReceivedOnTheOther()
    {
        Assert.True(site.Portal.WaitFor("Data received - Type: example_data, From: agent-a-"));
        Assert.True(site.AgentA.WaitFor("Data sent successfully (Message #1)"));
    }

    [Fact]
    public async Task FragmentSentToTheOtherAgent_RunsThereWithItsSharedData_AndItsResultComesBack()
    {
        var fragment = new DataProcessingFragment();
        var context = new FragmentContext { JobId = 5, ShardGroupId = "group-5", SharedData = { ["shard_count"] = 0 } };
        Assert.True(await FragmentDistributionHelper.SendFragmentToAgentAsync(fragment, context, site.B, site.A, new MemoryCacheService(), new ConfigurationBuilder().Build()));
        Assert.True(site.Portal.WaitFor($"SendResultToCaller to {site.A}", fragment.FragmentId, "\"processed_items\":0", $"\"ExecutingAgentHash\":\"{site.B}\""));
    }

    [Fact]
    public async Task AlertFragment_HandedToAnOnlineAgent_MailsFromThere()
    {
        using var smtp = new Smtp();
        var cache = new MemoryCacheService();
        cache.Set("udp_discovered_agents", new List<string> { site.B }, TimeSpan.FromMinutes(5));
        cache.Set($"agent_info_{site.B}", new { AgentHash = site.B }, TimeSpan.FromMinutes(5));
        var local = $"agent-d-{Environment.ProcessId}";
        var context = new FragmentContext { AgentHash = local, CacheService = cache, ShardGroupId = "alert", SharedData = smtp.Parameters("web@site.example").ToDictionary(p => p.Key, p => (object)p.Value) };
        context.SharedData["original_agent_hash"] = local;
        context.SharedData["error_analysis"] = new Dictionary<string, object> { ["should_send_alert"] = true, ["email_to_send_to"] = "web@site.example", ["url"] = "http://127.0.0.1:9/",
            ["error_summary"] = "HTTP 500 error", ["error_severity"] = "critical", ["response_time_ms"] = 812 };

        var result = await new EmailAlertFragment().ExecuteAsync(context);
        Assert.Equal(site.B, result.OutputData["remote_agent"]);
        Assert.True(site.AgentB.WaitFor($"Direct message BaseDirectCommand from {site.B}"));
        Assert.True(SpinWait.SpinUntil(() => smtp.Mails.Length > 0, 60000));
        var mail = Assert.Single(smtp.Mails);
        Assert.Contains("Subject: URL Monitor Alert - CRITICAL - http://127.0.0.1:9/", mail);
        Assert.Contains("Response Time: 812ms", mail);
    }

    /// <summary>Nothing listens on the SMTP port: agent B's run fails, so the original falls back to sending here, which fails too.</summary>
    [Fact]
    public async Task AlertFragments_WhoseRemoteRunFails_FallBackToSendingHere_AndReportTheFailure()
    {
        var cache = new MemoryCacheService();
        cache.Set("udp_discovered_agents", new List<string> { site.B }, TimeSpan.FromMinutes(5));
        cache.Set($"agent_info_{site.B}", new { AgentHash = site.B }, TimeSpan.FromMinutes(5));
        var local = $"agent-e-{Environment.ProcessId}";
        FragmentContext Context(Dictionary<string, object> errorAnalysis) => new()
        {
            AgentHash = local, CacheService = cache, ShardGroupId = "alert-failed", SharedData =
            {
                ["original_agent_hash"] = local, ["error_analysis"] = errorAnalysis, ["smtp_server"] = "127.0.0.1", ["smtp_port"] = Proc.FreePort().ToString(),
                ["smtp_username"] = "alerts", ["smtp_password"] = "secret", ["smtp_enable_ssl"] = "false"
            }
        };

        var url = await new EmailAlertFragment().ExecuteAsync(Context(new() { ["should_send_alert"] = true, ["email_to_send_to"] = "web@site.example", ["url"] = "http://127.0.0.1:9/",
            ["error_summary"] = "HTTP 500 error", ["error_severity"] = "critical", ["response_time_ms"] = 812 }));
        Assert.True(site.Portal.WaitFor($"SendResultToCaller to {site.B}", "\"Success\":false", "\"execution_mode\":\"remote\""));
        var ip = await new IpEmailAlertFragment().ExecuteAsync(Context(new() { ["should_send_alert"] = true, ["email_to_send_to"] = "net@site.example", ["ip_address"] = "127.0.0.1",
            ["error_summary"] = "TCP connection refused", ["error_severity"] = "critical", ["check_method"] = "tcp" }));
        Assert.True(site.Portal.WaitFor($"SendResultToCaller to {site.B}", "\"Success\":false", "\"execution_mode\":\"remote\"", "ip_email_result_alert-failed"));

        Assert.All([url, ip], result =>
        {
            Assert.False(result.Success);
            Assert.Equal("local", result.OutputData["execution_mode"]);
            Assert.Equal("SMTP send failed", ((EmailResult)result.OutputData["email_result"]).ErrorMessage);
        });
    }

    [Fact]
    public async Task Dispatch_AnswersAnUnknownCommandWithAnError_AndDropsAMalformedMessage()
    {
        await using var client = new AgentSignalRClient(Site.Key, site.Client);
        var unknown = (await client.SendDirectCommandAsync(site.B, "NoSuchCommand", null, 30000)).Single();
        Assert.Equal(false, unknown["success"]);
        Assert.Equal("Unknown direct command type NoSuchCommand", unknown["error"]);

        await HttpHelper.Send(new SendAgentMessageRequest { AgentHash = site.B, Caller = site.A, Method = "ReceiveDirectMessage", Level = 1, Message = "not json" });
        Assert.True(site.AgentB.WaitFor("Malformed direct message dropped: not json"));
    }

    [Fact]
    public void JobNamedOnTheCommandLine_RunsItsTicksAndEnds_AnUnknownJobFails()
    {
        var hash = $"agent-c-{Environment.ProcessId}";
        using (var agent = site.Agent(hash, "--job", "BRIBERIX.Core.Agent.Jobs.GENERAL.TenantConfigurationExampleJob", "verbose=false", "--ticks", "2"))
        {
            agent.WaitForExit();
            Assert.Equal(0, agent.ExitCode);
        }
        Assert.True(site.Portal.WaitFor($"OnJobCompleted to {hash}"));
        Assert.Equal(2, site.Portal.Lines($"OnJobStart to {hash}").Count);

        using var unknown = site.Agent($"agent-d-{Environment.ProcessId}", "--job", "No.Such.Job");
        unknown.WaitForExit();
        Assert.Equal(1, unknown.ExitCode);
    }
}
