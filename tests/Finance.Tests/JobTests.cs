using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using BRIBERIX.Core.Agent.Jobs.MELTEREN;
using Microsoft.Extensions.Configuration;
using SqlServerStandIn;

public class JobTests(Gateways gateways) : IClassFixture<Gateways>
{
    [Fact]
    public async Task PingProviderDeviceJob_PassesAgainstEachStandInAndFailsOnARefusedConnection()
    {
        foreach (var provider in new[] { "PayJunction", "fiserv", "STRIPE" })
            await new PingProviderDeviceJob("agent-f", gateways.Settings()) { Parameters = new() { ["paymentProvider"] = provider, ["terminalId"] = "T1" } }.Tick();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var refused = $"http://127.0.0.1:{closed}/cardconnect/rest";
        await new PingProviderDeviceJob("agent-f", gateways.Settings(("Fiserv:Account:GatewayURL", refused))) { Parameters = new() { ["paymentProvider"] = "Fiserv" } }.Tick();

        var lines = Gateways.Log.Lines.ToList();
        foreach (var provider in new[] { "PayJunction", "fiserv", "STRIPE" }) Assert.Contains($"SUCCESS: Connection test to {provider} passed.", lines);
        // Errors are logged with a stack trace after the message.
        Assert.Contains(lines, l => l.StartsWith("FAILED: Connection test to Fiserv failed."));
        Assert.Contains(lines, l => l.StartsWith($"FISERV CONFIG: GatewayURL: {refused}"));
    }

    [Fact]
    public async Task InsertCashDataJob_InsertsEachCsvRowIntoCash()
    {
        var dir = Directory.CreateTempSubdirectory("finance-cash-").FullName;
        using var sql = new TdsServer(Path.Combine(dir, "cash.sqlite"), "ScaleDb");
        var connectionString = $"Server=127.0.0.1,{sql.Start()};Database=ScaleDb;User ID=sa;Password=x;Encrypt=False";
        using (var connection = new SqlConnection(connectionString))
        {
            connection.Open();
            new SqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CASH.sql")), connection).ExecuteNonQuery();
        }
        var csv = Path.Combine(dir, "cash.csv");
        File.WriteAllLines(csv, [
            "CashTermId,CashLogNum,CashCust,CashSite,CashChek,CashDate,CashInvc,CashAmnt,CashType,CashExc1,CashExc2,CashRefn,CashCurr,CashBatch,CashUserId",
            "T01,501,1001,3,CHK-9,2026-03-02 10:15:00,INV-77,25.50,CK,0,0.00,REF-1,1,12,clerk",
            "T01,502,1002,3,,2026-03-02 11:00:00,,12.25,CA,,,,1,12,"]);

        await new InsertCashDataJob("agent-f", new ConfigurationBuilder().Build()) { Parameters = new() { ["csvFilePath"] = csv, ["connectionString"] = connectionString } }.Tick();

        using var check = new SqlConnection(connectionString);
        check.Open();
        using var reader = new SqlCommand("SELECT CASH_LOGNUM, CASH_AMNT, CASH_INVC, CASH_EXC1 FROM [dbo].[CASH] ORDER BY CASH_LOGNUM", check).ExecuteReader();
        var rows = new List<(int, decimal, object, object)>();
        while (reader.Read()) rows.Add((reader.GetInt32(0), reader.GetDecimal(1), reader[2], reader[3]));
        Assert.Equal([(501, 25.50m, (object)"INV-77", (object)0), (502, 12.25m, "", DBNull.Value)], rows);
    }
}
