using BRIBERIX.Core.Data;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Agent.Pumps;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Models.Windows.Desktop;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

/// <summary>
/// 017's contexts as their factories make them from appsettings.json (DefaultConnection /
/// EhubConnection on the SQL Server stand-in), and 020's database helpers on CoreContext.
/// </summary>
[Collection("stand-ins")]
public class CoreDataTests(StandIns standIns)
{
    static readonly Lazy<bool> Schema = new(() => { using var context = new CoreContextFactory().CreateDbContext([]); return context.Database.EnsureCreated(); });
    static CoreContext Core() { _ = Schema.Value; return new CoreContextFactory().CreateDbContext([]); }

    [Fact]
    public void EhubContextFactory_CreatesTheEhubSchemaOnEhubConnection()
    {
        using var ehub = new EhubContextFactory().CreateDbContext([]);
        Assert.True(ehub.Database.EnsureCreated());
        ehub.ApplicationAudits.AddRange(new EhubApplicationAudit { UserName = "op", TableName = "ehub_ticket" }, new EhubApplicationAudit { UserName = "op2", TableName = "ehub_ticket" });
        ehub.SaveChanges();
        using var again = new EhubContextFactory().CreateDbContext([]);
        // Two new rows of one table go in as one MERGE; each gets back its own key and database time.
        Assert.All(ehub.ApplicationAudits.Local, a => Assert.Equivalent(a, again.ApplicationAudits.Find(a.ApplicationAuditId)));
        Assert.All(again.ApplicationAudits, a => Assert.True(a.ActionDatetime > DateTime.UtcNow.AddMinutes(-5)));
    }

    [Fact]
    public void CoreContext_SeedsTheSameRowsOnEveryModelBuildAndNoActivePlaceholderKey()
    {
        // Each start or migration builds the model afresh; two builds must not differ, seed data included.
        static IModel Model() { using var context = new CoreContext(new DbContextOptionsBuilder<CoreContext>().UseSqlServer(Settings.Sql(Settings.SqlPort)).EnableServiceProviderCaching(false).Options); return context.GetService<IDesignTimeModel>().Model; }
        using var core = Core();
        Assert.Empty(core.GetService<IMigrationsModelDiffer>().GetDifferences(Model().GetRelationalModel(), Model().GetRelationalModel()));
        // The seeded placeholder key authenticates nothing.
        Assert.DoesNotContain("YOUR_API_KEY", core.ApiKeys.Where(k => k.IsActive).Select(k => k.ApiKey));
    }

    [Fact]
    public async Task PingDbHelper_UpsertsTheAgentRow()
    {
        var hash = Guid.NewGuid().ToString("N");
        using (var context = Core())
        {
            var ping = new PingDbHelper(context);
            await ping.PingMotherShip(new PingRequest { Hash = hash, Name = "Lane 1", Version = "1.0" });
            await ping.RegisterUnregisteredDevice(new PingRequest { Hash = hash, Name = "Lane 1" });
            await ping.PingMotherShip(new PingRequest { Hash = hash, Name = "Lane 1", Version = "1.1", CompanyId = 3, SiteId = 4 });
            await ping.TellMotherShipWeAreLeaving(new PingRequest { Hash = hash, Name = "Lane 1", Version = "1.1" });
        }
        using var read = Core();
        var agent = read.AgentConfigurations.Single(a => a.Hash == hash);
        Assert.Equal(("Lane 1", "1.1", 3, 4), (agent.Name, agent.Version, agent.CompanyId, agent.SiteId));
        Assert.Equal(("true", "false"), (agent.GetParameter("UnregisteredDevice"), agent.GetParameter("PhasedOut")));
        Assert.NotNull(agent.GetParameter("lastPing"));
        Assert.True(agent.LastEnd >= agent.LastStart);
    }

    [Fact]
    public async Task PumpDbHelper_StoresTheScaleReading()
    {
        const string hash = "agent-db-pump";
        using (var context = Core())
        {
            var (company, site) = (new CompanyModel { Name = "C" }, new SiteModel { Name = "S" });
            context.AddRange(company, site);
            context.SaveChanges();
            context.AgentConfigurations.Add(new AgentConfigurationModel { Hash = hash, Name = "pump", CompanyId = company.Id, SiteId = site.Id });
            context.ComPorts.Add(new ComPortModel { PortName = standIns.ScalePort, BaudRate = 9600, DataBits = 8, Parity = "None", StopBits = 1, CompanyId = company.Id, SiteId = site.Id, AgentHash = hash });
            context.Scales.Add(new ScaleModel { Model = "M", CompanyId = company.Id, SiteId = site.Id, AgentHash = hash });
            context.SaveChanges();
        }
        using var stop = new CancellationTokenSource();
        var scale = standIns.Weigh("ST GS 12.5 kg\r\n", stop.Token);
        using (var context = Core())
        using (var pump = new PumpDbHelper(context, hash)) pump.Cycle();
        stop.Cancel();
        await scale;
        using var read = Core();
        Assert.Equal("12.5 kg", read.Scales.Single(s => s.AgentHash == hash).LastReadValue);
    }
}
