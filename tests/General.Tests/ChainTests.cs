using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BRIBERIX.Core.Agent.Jobs.GENERAL;
using SqlServerStandIn;

namespace General.Tests;

/// <summary>
/// The fragment chains, each run by TestAgentVerificationJob from its "fragments" parameter, with
/// the job's parameters as their shared data; each fragment's result goes to a caller agent.
/// </summary>
public class FragmentChainTests
{
    private static async Task<Dictionary<string, JsonNode>> Run(string fragments, Dictionary<string, string> parameters, string agentHash = "agent-chain-0001", TestAgentVerificationJob? job = null, int? results = null)
    {
        var caller = $"caller-{Guid.NewGuid():N}";
        var received = new ConcurrentQueue<string>();
        await using var peer = await Agent.Peer(caller, received);
        parameters["fragments"] = fragments;
        job ??= Agent.Job<TestAgentVerificationJob>(agentHash, parameters);
        job.CallerHash = caller;
        await job.Tick();
        var expected = results ?? fragments.Split(',', StringSplitOptions.RemoveEmptyEntries).Length + 1;
        await Agent.Until(() => received.Count >= expected, 10);
        // A chain brings all its results; a run given its count waits as long for them and may get fewer.
        Assert.True(results != null || received.Count >= expected, $"{received.Count} of {expected} results");
        return received.Select(r => JsonNode.Parse(r)!).ToDictionary(r => ((string)r["FragmentId"]!)[..((string)r["FragmentId"]!).LastIndexOf('_')]);
    }

    private static bool Success(JsonNode result) => (bool)result["Success"]!;

    [Fact]
    public async Task VerificationJob_RunsItsTestFragment()
    {
        var results = await Run("", new() { ["test_mode"] = "false" });
        Assert.Equal("False", (string?)Assert.Single(results.Values)["OutputData"]!["test_mode"]);
    }

    [Fact]
    public async Task OfflineAgentAlert_MailsTheAgentsThePortalListsOffline_OncePerOfflinePeriod()
    {
        using var smtp = new Smtp();
        var parameters = smtp.Parameters("ops@site.example");
        var job = Agent.Job<TestAgentVerificationJob>("agent-monitor-0001", parameters);
        const string chain = "GetAllAgentsFragment,AgentStatusCheckFragment,AgentOfflineEmailAlertFragment";
        var results = await Run(chain, parameters, job: job);
        Assert.True(Success(results["agent_offline_email_alert"]));
        var mail = Assert.Single(smtp.Mails);
        Assert.Contains("Subject: Agent Monitor Alert - 1 Agent Offline", mail);
        Assert.Contains("To: ops@site.example", mail);
        Assert.Matches(@"Offline Duration: 3\d minutes", mail);

        results = await Run(chain, parameters, job: job);
        Assert.Equal("No new notifications (throttled)", (string?)results["agent_offline_email_alert"]["OutputData"]!["email_result"]!["Subject"]);
        Assert.Single(smtp.Mails);
    }

    [Fact]
    public async Task IpAlert_MailsWhenTheLoopbackPortIsClosed_NotWhenOpen()
    {
        using var smtp = new Smtp();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Dictionary<string, string> Parameters() => new(smtp.Parameters("net@site.example")) { ["ip_to_check"] = "127.0.0.1", ["check_method"] = "tcp", ["tcp_port"] = port.ToString(), ["timeout_ms"] = "2000" };
        const string chain = "IpCheckFragment,IpErrorDetectionFragment,IpEmailAlertFragment";

        var open = await Run(chain, Parameters());
        Assert.Equal(false, (bool?)open["ip_email_alert"]["OutputData"]!["email_sent"]);
        Assert.Empty(smtp.Mails);

        listener.Stop();
        var closed = await Run(chain, Parameters());
        Assert.Equal(true, (bool?)closed["ip_email_alert"]["OutputData"]!["email_sent"]);
        Assert.Contains($"Subject: IP Monitor Alert - CRITICAL - 127.0.0.1", Assert.Single(smtp.Mails));
    }

    [Fact]
    public async Task UrlAlert_MailsTheFailedCheckGiven()
    {
        using var smtp = new Smtp();
        var results = await Run("ErrorDetectionFragment,EmailAlertFragment", new(smtp.Parameters("web@site.example"))
        {
            ["url_check_result"] = """{"url":"http://127.0.0.1:9/","status":"success","http_status_code":404,"response_time_ms":812}"""
        });
        Assert.Equal(true, (bool?)results["error_detection"]["OutputData"]!["error_analysis"]!["has_error"]);
        var mail = Assert.Single(smtp.Mails);
        Assert.Contains("Subject: URL Monitor Alert - WARNING - http://127.0.0.1:9/", mail);
        Assert.Contains("Response Time: 812ms", mail);
    }

    [Fact]
    public async Task ComplianceThenBilling_BillsTheRecordsGiven()
    {
        var results = await Run("ComplianceAnalysisFragment,BillingProcessingFragment", new()
        {
            ["contract_id"] = "C-17", ["compliance_type"] = "dot_regulations", ["consumed_records"] = "100", ["billing_type"] = "weight_based"
        });
        Assert.Equal(0.9, (double)results["compliance_analysis"]["OutputData"]!["compliance_score"]!, 3);
        // 100 records at 0.50, times 1 + (0.9 - 0.5) * 0.2
        Assert.Equal(54.00m, (decimal)results["billing_processing"]["OutputData"]!["total_amount"]!);
    }

    [Fact]
    public async Task ComplianceThenBilling_ZeroRecordsBillNothing()
    {
        var results = await Run("ComplianceAnalysisFragment,BillingProcessingFragment", new() { ["contract_id"] = "C-18", ["consumed_records"] = "0" });
        Assert.True(Success(results["billing_processing"]), (string?)results["billing_processing"]["ErrorMessage"]);
        Assert.Equal(0m, (decimal)results["billing_processing"]["OutputData"]!["total_amount"]!);
    }

    [Fact]
    public async Task DatabaseVerificationThenMaintenance_RunOnTheSqlServer()
    {
        using var sql = new TdsServer(Path.Combine(Directory.CreateTempSubdirectory("general-sql").FullName, "scale.db"), "ScaleDb");
        var port = sql.Start(0);
        var results = await Run("DatabaseConnectionVerificationFragment,DatabaseMaintenanceExecutionFragment", new()
        {
            ["sql_connection_string"] = $"Server=127.0.0.1,{port};Database=ScaleDb;User ID=sa;Password=x;Encrypt=False", ["database_name"] = "ScaleDb",
            ["update_statistics"] = "true", ["rebuild_indexes"] = "true", ["check_database_integrity"] = "true"
        });
        Assert.True(Success(results["db_connection_verify"]), (string?)results["db_connection_verify"]["ErrorMessage"]);
        Assert.True(Success(results["db_maintenance_exec"]), (string?)results["db_maintenance_exec"]["ErrorMessage"]);
        Assert.Equal("[\"Update Statistics\",\"Rebuild Fragmented Indexes (0 indexes)\",\"Database Integrity Check\"]",
            results["db_maintenance_exec"]["OutputData"]!["maintenance_result"]!["operations"]!.ToJsonString());
    }

    [Fact]
    public async Task DeviceInfoAndProcessingFragments_Succeed()
    {
        var results = await Run("DeviceInfoCollectionFragment,DataProcessingFragment,EnhancedDataProcessingFragment,ShardCoordinationFragment,EnhancedShardCoordinationFragment",
            new() { ["shard_count"] = "7", ["enable_consensus"] = "true", ["processing_mode"] = "parallel", ["data_type"] = "scale_data" });
        Assert.All(results.Values, r => Assert.True(Success(r), $"{r["FragmentId"]}: {r["ErrorMessage"]}"));
        Assert.Equal(7, (int)results["enhanced_shard_coordination"]["OutputData"]!["shard_count"]!);
        Assert.Contains("Starting coordination for 7 shards, consensus: True", Agent.Lines);
        Assert.NotNull(results["device_info_collection"]["OutputData"]!["device_info"]);
    }

    /// <summary>Elsewhere, with no other agent online in the portal, it does not run at all.</summary>
    [Fact]
    public async Task HardwareSpecificTest_RunsOnlyOnScaleAgents()
    {
        Assert.True(Success((await Run("HardwareSpecificTestFragment", new(), "SCALE_agent-0001"))["hardware_specific_test"]));
        Assert.DoesNotContain("hardware_specific_test", (await Run("HardwareSpecificTestFragment", new(), "agent-office-0001", results: 2)).Keys);
    }
}
