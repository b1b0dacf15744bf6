using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Xml.Linq;
using BRIBERIX.Core.Agent.Jobs.QuickBooks;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.QuickBooks;
using Microsoft.Extensions.Configuration;
using SqlServerStandIn;

namespace QuickBooks.Tests;

/// <summary>Keeps the log lines of this test process; portal posts fail (no portal configured) and are only logged.</summary>
public class LogRecorder : BaseLogger
{
    public static readonly LogRecorder Lines = Start();
    public readonly ConcurrentQueue<string> All = new();

    private static LogRecorder Start()
    {
        var recorder = new LogRecorder();
        LoggingHelper.UseAsyncDispatch = false;
        LoggingHelper.AddBaseLogger(recorder);
        return recorder;
    }

    public override void LogInformation(string message) => All.Enqueue(message);
    public override void LogError(string message) => All.Enqueue(message);
}

public class JobTests
{
    private static readonly IConfigurationRoot Configuration = new ConfigurationBuilder().Build();

    public JobTests() => _ = LogRecorder.Lines;

    [Fact]
    public async Task ListCustomersJobLogsEachCustomerOfTheCompanyFile()
    {
        var job = new ListCustomersJob("agent-qb", Configuration) { Parameters = new() { ["companyFileName"] = CompanyFiles.New() } };
        await job.Tick();
        Assert.Contains("Customer: Acme, ListID: C1", LogRecorder.Lines.All);
        Assert.Contains("Customer: Birch, ListID: C2", LogRecorder.Lines.All);
    }

    [Fact]
    public async Task InsertInvoiceJobInvoicesTodaysRowsOnce_NotAfterAnErrorReply()
    {
        var db = Path.Combine(Directory.CreateTempSubdirectory("qb-sql").FullName, "Scale.db");
        using var sql = new TdsServer(db, "Scale");
        var connectionString = $"Server=127.0.0.1,{sql.Start()};Database=Scale;User ID=sa;Password=x;Encrypt=False";
        // Seqnums are new each run: the job's hash cache (./InvoiceHashes) outlives the test.
        var run = Guid.NewGuid().ToString("N")[..8];
        string today = DateTime.Now.ToString("yyyyMMdd"), yesterday = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
        using (var connection = new SqlConnection(connectionString))
        {
            connection.Open();
            new SqlCommand("CREATE TABLE Tickets (seqnum varchar(20), dateout varchar(8), weight decimal(10,2), trantype char(1))", connection).ExecuteNonQuery();
            foreach (var (seq, date, weight, type) in new[] { ("1", today, 10m, "C"), ("2", today, 2.5m, "C"), ("3", today, 7m, "D"), ("4", yesterday, 9m, "C") })
            {
                var insert = new SqlCommand("INSERT INTO Tickets VALUES (@s, @d, @w, @t)", connection);
                insert.Parameters.AddWithValue("@s", run + seq);
                insert.Parameters.AddWithValue("@d", date);
                insert.Parameters.AddWithValue("@w", weight);
                insert.Parameters.AddWithValue("@t", type);
                insert.ExecuteNonQuery();
            }
        }
        var company = CompanyFiles.New();
        async Task<List<string>> Tick(string customerListId)
        {
            var job = new InsertInvoiceJob("agent-qb", Configuration)
            {
                Parameters = new() { ["tableName"] = "Tickets", ["companyFileName"] = company, ["customerListId"] = customerListId, ["connectionString"] = connectionString }
            };
            await job.Tick();
            using var invoice = new Invoice(company);
            return XElement.Parse(invoice.GetInvoicesXml()).Descendants("Subtotal").Select(s => s.Value).ToList();
        }

        Assert.Empty(await Tick("C9"));
        Assert.Contains(LogRecorder.Lines.All, l => l.StartsWith($"Error creating invoice for record {run}1"));
        Assert.Equal(["23.30", "5.83"], await Tick("C1"));
        Assert.Equal(2, (await Tick("C1")).Count);
    }
}
