using System.Data.SqlClient;
using System.Xml.Linq;
using BRIBERIX.Core.Agent.Jobs.IXNONIX;
using BRIBERIX.Core.Agent.Jobs.RALVONEX;
using BRIBERIX.Core.Agent.Jobs.WELRITIX;
using BRIBERIX.Core.Agent.Runtime;
using Microsoft.Extensions.Configuration;
using SqlServerStandIn;

namespace IDoc.Tests;

/// <summary>
/// One scale site per test: a temp folder and a SQLite file served by the SQL Server stand-in on a
/// free loopback port, holding the tables the jobs expect.
/// </summary>
public sealed class Site : IDisposable
{
    private readonly TdsServer _sql;
    public string Dir { get; } = Directory.CreateTempSubdirectory("idoc").FullName;
    public string ConnectionString { get; }

    public Site(params string[] tables)
    {
        _sql = new TdsServer(Path.Combine(Dir, "scale.db"), "ScaleDb");
        ConnectionString = $"Server=127.0.0.1,{_sql.Start()};Database=ScaleDb;User ID=sa;Password=x;Encrypt=False";
        foreach (var table in tables) Exec(table);
    }

    /// <summary>CREATE TABLE with an INT IDENTITY key and text columns.</summary>
    public static string Table(string name, string key, string columns) =>
        $"CREATE TABLE [dbo].[{name}] ({key} INT IDENTITY(1,1) PRIMARY KEY, {string.Join(", ", columns.Split(' ').Select(c => c + " NVARCHAR(100)"))})";

    public void Exec(string sql, params object[] values)
    {
        using var connection = new SqlConnection(ConnectionString);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue($"@p{i}", values[i]);
        command.ExecuteNonQuery();
    }

    public List<Dictionary<string, string>> Rows(string sql)
    {
        using var connection = new SqlConnection(ConnectionString);
        connection.Open();
        using var reader = new SqlCommand(sql, connection).ExecuteReader();
        var rows = new List<Dictionary<string, string>>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader[i].ToString()!, StringComparer.OrdinalIgnoreCase));
        return rows;
    }

    /// <summary>Creates the job as the agent does ((agentHash, configuration), JobId, Name, Parameters) and ticks it once.</summary>
    public async Task Tick<T>(Dictionary<string, string> parameters) where T : BaseJob
    {
        var job = (T)Activator.CreateInstance(typeof(T), "agent-idoc", new ConfigurationBuilder().Build())!;
        job.JobId = 8;
        job.Name = typeof(T).Name;
        job.Parameters = parameters;
        await job.Tick();
    }

    /// <summary>Writes an inbound file into Dir/folder and returns that folder.</summary>
    public string Drop(string folder, string name, string xml)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Dir, folder)).FullName;
        File.WriteAllText(Path.Combine(dir, name), xml);
        return dir;
    }

    public string[] Files(string folder) =>
        Directory.Exists(Path.Combine(Dir, folder)) ? Directory.GetFiles(Path.Combine(Dir, folder)).Select(f => Path.GetFileName(f)).ToArray() : [];

    public void Dispose()
    {
        _sql.Dispose();
        SqlConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}

public class IDocJobTests
{
    // ORDERS as the RALVONEX/WELRITIX importers fill it, and as the IXNONIX jobs fill and read it.
    private static readonly string ScaleOrders = Site.Table("ORDERS", "ORDERIDNO", "CREATEDBY CREATEDATE EDITDATE EDITUSER ORDERNO CARCODE CARDESC TRACTOR ACTIVE TRMATER CARIDNO MATIDNO TRAILERIDFLD VOLUMELIMIT tolerance documentid locationid docrefno LOWLIMIT DATEIN DATEOUT COMPLETEDDATE TIMEIN TIMEOUT plantcode localplantid");
    private static readonly string HazOrders = Site.Table("ORDERS", "ORDERIDNO", "ORDERNO ORDERID BADGEID RECIDNO RECIDTYPE PLANT SHIPCOND VEHICLEI CARNO CARRIER CARARV MATCODE MATDESC CUSTNAME CUSTCITY COUNTRY CUSTPO LOADAMT MAXWGT LOADFLAG COMMENTS CUSTNO ACTIVE");
    private static readonly string OrderTransfer = Site.Table("ordertransfer", "ordtransid", "orderno grosswgt transnet volumelimit tolerance documentid locationid docrefno underlimit seqnum");
    private static readonly string Scale = Site.Table("SCALE", "ORDERIDNO", "ORDERNO TRANTYPE ORDERID MATCODE LOADAMT UOM TRANSNET GROSSWGT DATEOUT TIMEOUT vehiclei trailer s1 s2 s3");

    private const string Control = """
        <EDI_DC40 SEGMENT="1"><TABNAM>EDI_DC40</TABNAM><DOCNUM>0000000000451234</DOCNUM><DIRECT>1</DIRECT><MESTYP>SHPORD</MESTYP>
        <SNDPOR>SAPP01</SNDPOR><SNDPRT>LS</SNDPRT><SNDPRN>P01CLNT100</SNDPRN><RCVPOR>SCALEPORT</RCVPOR><RCVPRT>KU</RCVPRT><RCVPRN>SCALE</RCVPRN></EDI_DC40>
        """;

    private static string Delivery(string vbeln) => $"""
        <E1EDL20 SEGMENT="1"><VBELN>{vbeln}</VBELN><VSTEL>HU01</VSTEL>
        <E1EDL24 SEGMENT="1"><POSNR>000010</POSNR><ARKTX>Ammonium nitrate</ARKTX><NTGEW>24.5</NTGEW><E1EDL26 SEGMENT="1"><UEBTO>2.0</UEBTO><UNTTO>1.5</UNTTO></E1EDL26></E1EDL24>
        <E1EDL37 SEGMENT="1"><EXIDV>HU1</EXIDV><NTGEW>0</NTGEW><EXIDV2>0</EXIDV2></E1EDL37></E1EDL20>
        """;

    private static string Delvry03(string vbeln) => $"""<DELVRY03><IDOC BEGIN="1">{Control}{Delivery(vbeln)}</IDOC></DELVRY03>""";

    private static string HazDelivery(string qualf, string quantity) => $"""
        <ZDELTRANS_HAZ><IDOC BEGIN="1"><EDI_DC40 SEGMENT="1"><DOCNUM>77</DOCNUM></EDI_DC40>
        <E1EDL20 SEGMENT="1"><VBELN>80005678</VBELN><VSBED>02</VSBED><E1EDL18 SEGMENT="1"><QUALF>{qualf}</QUALF></E1EDL18>
        <E1ADRM1 SEGMENT="1"><PARTNER_Q>AG</PARTNER_Q><PARTNER_ID>100200</PARTNER_ID><NAME1>Acme Farms</NAME1><POSTL_COD1>35801</POSTL_COD1><CITY1>Huntsville</CITY1><COUNTRY1>US</COUNTRY1></E1ADRM1>
        <E1ADRM1 SEGMENT="1"><PARTNER_Q>WE</PARTNER_Q><PARTNER_ID>100300</PARTNER_ID><NAME1>Acme Depot</NAME1><POSTL_COD1>35758</POSTL_COD1><CITY1>Madison</CITY1><COUNTRY1>US</COUNTRY1></E1ADRM1>
        <E1EDL24 SEGMENT="1"><POSNR>000010</POSNR><MATNR>UAN32</MATNR><ARKTX>UAN 32 solution</ARKTX><LFIMG>{quantity}</LFIMG>
        <Z1EDLCARRIER SEGMENT="1"><LIFNR>CAR9</LIFNR><NAME1>Road Haulage</NAME1></Z1EDLCARRIER></E1EDL24></E1EDL20></IDOC></ZDELTRANS_HAZ>
        """;

    private static Dictionary<string, string> SapIn(Site site, string inbox, bool withSqlValues = true)
    {
        var parameters = new Dictionary<string, string> { ["InFilePath"] = inbox, ["ConnectionString"] = site.ConnectionString, ["BillingCustomer"] = "AG" };
        if (withSqlValues)
            foreach (var (key, value) in new[] { ("RECIDNO", "5"), ("RECIDTYPE", "T"), ("BADGEID", "B1"), ("PLANT", "HV"), ("MAXWGT", "40000"), ("LOADFLAG", "L"), ("COMMENTS", "hazmat"), ("ACTIVE", "1") })
                parameters["SQL_" + key] = value;
        return parameters;
    }

    [Fact]
    public async Task RalvonexIn_ImportsDeliveryIntoOrders_AndFilesItInProcessed()
    {
        using var site = new Site(ScaleOrders);
        var inbox = site.Drop("in", "80001234.xml", Delvry03("80001234"));
        await site.Tick<RALVONEX_IDOC_IN_JOB>(new() { ["InFilePath"] = inbox, ["ConnectionString"] = site.ConnectionString });

        var row = Assert.Single(site.Rows("SELECT * FROM [dbo].[ORDERS]"));
        Assert.Equal(("80001234", "Ammonium nitrate", "24.5", "1.5", "2.0", "0000000000451234", "HU01", "HUNTS", "1", "INT"),
            (row["ORDERNO"], row["TRMATER"], row["VOLUMELIMIT"], row["tolerance"], row["LOWLIMIT"], row["documentid"], row["locationid"], row["plantcode"], row["ACTIVE"], row["CREATEDBY"]));
        Assert.Empty(site.Files("in/NEXT"));
        Assert.EndsWith("_80001234.xml", Assert.Single(site.Files("in/PROCESSED")));
    }

    [Fact]
    public async Task RalvonexOut_WritesOutboundIdocFromTransferRow_SwapsPartners_AndFilesSourceInSent()
    {
        using var site = new Site(ScaleOrders, OrderTransfer);
        var parameters = new Dictionary<string, string> { ["InFilePath"] = site.Drop("in", "80001234.xml", Delvry03("80001234")), ["ConnectionString"] = site.ConnectionString };
        await site.Tick<RALVONEX_IDOC_IN_JOB>(parameters);
        site.Exec("INSERT INTO [dbo].[ordertransfer] (orderno, grosswgt, transnet, documentid, seqnum) VALUES (@p0, @p1, @p2, @p3, @p4)", "80001234 ", " 24980 ", "24000", "HU-0042", "7");
        await site.Tick<RALVONEX_IDOC_OUT_JOB>(parameters);

        using var stream = File.OpenRead(Assert.Single(Directory.GetFiles(Path.Combine(site.Dir, "in/OUT"), "*_80001234.xml")));
        var idoc = XDocument.Load(stream).Root!.Element("IDOC")!;
        string Value(string path) => path.Split('/').Aggregate(idoc, (e, name) => e.Element(name)!).Value;
        Assert.Equal(("2", "Z_ZBLK_ZZBLK", "SCALEPORT", "SCALE", "SAPP01", "P01CLNT100", "KU", "LS"),
            (Value("EDI_DC40/DIRECT"), Value("EDI_DC40/MESTYP"), Value("EDI_DC40/SNDPOR"), Value("EDI_DC40/SNDPRN"), Value("EDI_DC40/RCVPOR"), Value("EDI_DC40/RCVPRN"), Value("EDI_DC40/SNDPRT"), Value("EDI_DC40/RCVPRT")));
        Assert.Equal(("80001234", "HU-0042", "24980", "7"), (Value("E1EDL20/VBELN"), Value("E1EDL20/E1EDL37/EXIDV"), Value("E1EDL20/E1EDL37/NTGEW"), Value("E1EDL20/E1EDL37/EXIDV2")));
        Assert.Empty(site.Files("in/PROCESSED"));
        Assert.Single(site.Files("in/SENT"));
        Assert.Empty(site.Rows("SELECT * FROM [dbo].[ordertransfer]"));
    }

    [Fact]
    public async Task MultiItemDelivery_InsertsEveryItem_AndTheOutboundIdocKeepsThemAll()
    {
        using var site = new Site(ScaleOrders, OrderTransfer);
        const string secondItem = """</E1EDL24><E1EDL24 SEGMENT="1"><POSNR>000020</POSNR><ARKTX>Urea</ARKTX><NTGEW>12.0</NTGEW><E1EDL26 SEGMENT="1"><UEBTO>1.0</UEBTO><UNTTO>0.5</UNTTO></E1EDL26></E1EDL24>""";
        var parameters = new Dictionary<string, string> { ["InFilePath"] = site.Drop("in", "80001234.xml", Delvry03("80001234").Replace("</E1EDL24>", secondItem)), ["ConnectionString"] = site.ConnectionString };
        await site.Tick<RALVONEX_IDOC_IN_JOB>(parameters);
        var welritixInbox = site.Drop("win", "d1.xml", $"""<IDOC BEGIN="1">{Control}{Delivery("80009999").Replace("</E1EDL24>", secondItem)}</IDOC>""");
        await site.Tick<WELRITIX_IDOC_IN_JOB>(new() { ["InFilePath"] = welritixInbox, ["ConnectionString"] = site.ConnectionString });

        Assert.Equal(new[] { ("80001234", "Ammonium nitrate", "24.5", "1.5", "2.0"), ("80001234", "Urea", "12.0", "0.5", "1.0"), ("80009999", "Ammonium nitrate", "24.5", "1.5", "2.0"), ("80009999", "Urea", "12.0", "0.5", "1.0") },
            site.Rows("SELECT * FROM [dbo].[ORDERS] ORDER BY ORDERIDNO").Select(r => (r["ORDERNO"], r["TRMATER"], r["VOLUMELIMIT"], r["tolerance"], r["LOWLIMIT"])));

        site.Exec("INSERT INTO [dbo].[ordertransfer] (orderno, grosswgt, documentid, seqnum) VALUES (@p0, @p1, @p2, @p3)", "80001234", "36600", "HU-0043", "8");
        await site.Tick<RALVONEX_IDOC_OUT_JOB>(parameters);
        var idoc = XDocument.Load(Assert.Single(Directory.GetFiles(Path.Combine(site.Dir, "in/OUT")))).Root!.Element("IDOC")!;
        Assert.Equal(new[] { "000010", "000020" }, idoc.Element("E1EDL20")!.Elements("E1EDL24").Select(e => e.Element("POSNR")!.Value));
    }

    [Fact]
    public async Task RalvonexOut_FileInProcessedThatIsNoDelivery_GoesToError_TheOrdersStillGoOut_AndAnOrderWithoutItsDeliveryWaits()
    {
        using var site = new Site(ScaleOrders, OrderTransfer);
        var parameters = new Dictionary<string, string> { ["InFilePath"] = site.Drop("in", "80001234.xml", Delvry03("80001234")), ["ConnectionString"] = site.ConnectionString };
        await site.Tick<RALVONEX_IDOC_IN_JOB>(parameters);
        site.Drop("in/PROCESSED", "readme.txt", "Deliveries received from SAP.");
        // The first order's delivery is not in PROCESSED, so its search reads every file there.
        site.Exec("INSERT INTO [dbo].[ordertransfer] (orderno, grosswgt, documentid, seqnum) VALUES (@p0, @p1, @p2, @p3), (@p4, @p5, @p6, @p7)", "80005555", "100", "HU-1", "1", "80001234", "24980", "HU-0042", "7");
        await site.Tick<RALVONEX_IDOC_OUT_JOB>(parameters);

        Assert.EndsWith("_80001234.xml", Assert.Single(site.Files("in/OUT")));
        Assert.EndsWith("_readme.txt", Assert.Single(site.Files("in/ERROR")));
        Assert.Empty(site.Files("in/PROCESSED"));
        // No file was written for 80005555, so its row stays for a later tick.
        Assert.Equal("80005555", Assert.Single(site.Rows("SELECT * FROM [dbo].[ordertransfer]"))["orderno"]);
    }

    [Fact]
    public async Task WelritixIn_ImportsIdocRootedDelivery()
    {
        using var site = new Site(ScaleOrders);
        var inbox = site.Drop("in", "d1.xml", $"""<IDOC BEGIN="1">{Control}{Delivery("80009999")}</IDOC>""");
        await site.Tick<WELRITIX_IDOC_IN_JOB>(new() { ["InFilePath"] = inbox, ["ConnectionString"] = site.ConnectionString });

        var row = Assert.Single(site.Rows("SELECT * FROM [dbo].[ORDERS]"));
        Assert.Equal(("80009999", "Ammonium nitrate", "24.5", "1.5", "2.0", "HU01"), (row["ORDERNO"], row["TRMATER"], row["VOLUMELIMIT"], row["tolerance"], row["LOWLIMIT"], row["locationid"]));
        Assert.Single(site.Files("in/PROCESSED"));
    }

    [Fact]
    public async Task MalformedFile_GoesToError_WithNoRow()
    {
        using var site = new Site(ScaleOrders);
        // A DELVRY07 envelope is not the IDOC root the WELRITIX importer reads.
        var inbox = site.Drop("in", "wrapped.xml", $"""<DELVRY07><IDOC BEGIN="1">{Control}{Delivery("80009999")}</IDOC></DELVRY07>""");
        await site.Tick<WELRITIX_IDOC_IN_JOB>(new() { ["InFilePath"] = inbox, ["ConnectionString"] = site.ConnectionString });

        Assert.Empty(site.Rows("SELECT * FROM [dbo].[ORDERS]"));
        Assert.EndsWith("_wrapped.xml", Assert.Single(site.Files("in/ERROR")));
        Assert.Empty(site.Files("in/PROCESSED"));
    }

    [Fact]
    public async Task FailedInsert_FilesTheDeliveryInError()
    {
        // No ORDERS table, so each importer's insert fails.
        using var site = new Site();
        var inbox = site.Drop("in", "80001234.xml", Delvry03("80001234"));
        await site.Tick<RALVONEX_IDOC_IN_JOB>(new() { ["InFilePath"] = inbox, ["ConnectionString"] = site.ConnectionString });
        site.Drop("in", "d1.xml", $"""<IDOC BEGIN="1">{Control}{Delivery("80009999")}</IDOC>""");
        await site.Tick<WELRITIX_IDOC_IN_JOB>(new() { ["InFilePath"] = inbox, ["ConnectionString"] = site.ConnectionString });

        Assert.Equal(2, site.Files("in/ERROR").Length);
        Assert.Empty(site.Files("in/PROCESSED"));
    }

    [Fact]
    public async Task IxnonixSapIn_Ori_InsertsOrderWithBillingCustomerAndSqlValues()
    {
        using var site = new Site(HazOrders);
        var inbox = site.Drop("in", "ori.xml", HazDelivery("ORI", "24000"));
        await site.Tick<IXNONIX_SAP_IN_JOB>(SapIn(site, inbox));

        var row = Assert.Single(site.Rows("SELECT * FROM [dbo].[ORDERS]"));
        Assert.Equal(("80005678", "000010", "02", "CAR9", "Road Haulage", "UAN32", "UAN 32 solution", "24000"),
            (row["ORDERNO"], row["ORDERID"], row["SHIPCOND"], row["CARNO"], row["CARRIER"], row["MATCODE"], row["MATDESC"], row["LOADAMT"]));
        Assert.Equal(("Acme Farms", "Huntsville", "US", "35801", "100200"), (row["CUSTNAME"], row["CUSTCITY"], row["COUNTRY"], row["CUSTPO"], row["CUSTNO"]));
        Assert.Equal(("5", "T", "B1", "HV", "40000", "L", "hazmat", "1"), (row["RECIDNO"], row["RECIDTYPE"], row["BADGEID"], row["PLANT"], row["MAXWGT"], row["LOADFLAG"], row["COMMENTS"], row["ACTIVE"]));
        Assert.EndsWith("_ori.xml", Assert.Single(site.Files("in/PROCESSED")));
    }

    [Fact]
    public async Task IxnonixSapIn_ChaReplacesTheOrder_DelRemovesIt()
    {
        using var site = new Site(HazOrders);
        var parameters = SapIn(site, site.Drop("in", "d.xml", HazDelivery("ORI", "24000")));
        await site.Tick<IXNONIX_SAP_IN_JOB>(parameters);
        site.Drop("in", "d.xml", HazDelivery("CHA", "18500"));
        await site.Tick<IXNONIX_SAP_IN_JOB>(parameters);
        Assert.Equal("18500", Assert.Single(site.Rows("SELECT * FROM [dbo].[ORDERS]"))["LOADAMT"]);

        site.Drop("in", "d.xml", HazDelivery("DEL", "18500"));
        await site.Tick<IXNONIX_SAP_IN_JOB>(parameters);
        Assert.Empty(site.Rows("SELECT * FROM [dbo].[ORDERS]"));
        Assert.Equal(3, site.Files("in/PROCESSED").Length);
    }

    [Fact]
    public async Task IxnonixSapIn_MissingSqlParameters_TakeTheirDefaults()
    {
        using var site = new Site(HazOrders);
        await site.Tick<IXNONIX_SAP_IN_JOB>(SapIn(site, site.Drop("in", "ori.xml", HazDelivery("ORI", "24000")), withSqlValues: false));

        var row = Assert.Single(site.Rows("SELECT * FROM [dbo].[ORDERS]"));
        Assert.Equal(("0", "0", "0", "0", "0", "0", "", "0"), (row["RECIDNO"], row["RECIDTYPE"], row["BADGEID"], row["PLANT"], row["MAXWGT"], row["LOADFLAG"], row["COMMENTS"], row["ACTIVE"]));
    }

    [Fact]
    public async Task IxnonixProcessSapIn_InsertsOneOrderPerPartner_AndArchivesTheFile()
    {
        using var site = new Site(HazOrders);
        var folder = site.Drop("drop", "haz.xml", HazDelivery("ORI", "24000"));
        await site.Tick<IXNONIXProcessSapIn>(new() { ["FolderPath"] = folder, ["ConnectionString"] = site.ConnectionString });

        var rows = site.Rows("SELECT * FROM [dbo].[ORDERS] ORDER BY CUSTNO");
        Assert.Equal(new[] { ("80005678", "100200", "Acme Farms", "999999", "L"), ("80005678", "100300", "Acme Depot", "999999", "L") },
            rows.Select(r => (r["ORDERNO"], r["CUSTNO"], r["CUSTNAME"], r["MAXWGT"], r["LOADFLAG"])));
        Assert.Empty(site.Files("drop/TOPROCESS"));
        Assert.EndsWith("_haz.xml", Assert.Single(site.Files("drop/PROCESSED")));
    }

    [Fact]
    public async Task IxnonixYmIn_ReadsTheFile_AndFilesItInProcessed()
    {
        using var site = new Site();
        var inbox = site.Drop("in", "ym.xml", HazDelivery("ORI", "24000"));
        await site.Tick<IXNONIX_YM_IN_JOB>(new() { ["InFilePath"] = inbox, ["ConnectionString"] = site.ConnectionString });

        Assert.Empty(site.Files("in/NEXT"));
        Assert.EndsWith("_ym.xml", Assert.Single(site.Files("in/PROCESSED")));
    }

    [Fact]
    public async Task IxnonixSapOut_ExportsEachActiveOrdersScaleTransactionOnce()
    {
        using var site = new Site(HazOrders, Scale);
        site.Exec("INSERT INTO [dbo].[ORDERS] (ORDERNO, ACTIVE) VALUES (@p0, '1'), (@p1, '')", "80005678", "80005679");
        site.Exec("INSERT INTO [dbo].[SCALE] (ORDERNO, TRANTYPE, ORDERID, MATCODE, LOADAMT, UOM, TRANSNET, GROSSWGT, DATEOUT, TIMEOUT, vehiclei, trailer, s1, s2, s3) VALUES (@p0, 'C', '000010', 'UAN32', '24000', 'KG', '23850', '38900', '20261214', '101500', 'AB12CDE', 'TR-7', 'S-1', '', 'S-3')", "80005678");
        var parameters = new Dictionary<string, string> { ["OutFilePath"] = Path.Combine(site.Dir, "out"), ["ConnectionString"] = site.ConnectionString };
        await site.Tick<IXNONIX_SAP_OUT_JOB>(parameters);

        var file = Assert.Single(Directory.GetFiles(Path.Combine(site.Dir, "out")));
        Assert.Equal("80005678.xml", Path.GetFileName(file));
        var root = XDocument.Load(file).Root!;
        var item = root.Element("E1EDL24")!;
        Assert.Equal(("80005678", "23850", "24000", "20261214", "101500"), (root.Element("VBELN")!.Value, root.Element("NTGEW")!.Value, root.Element("BTGEW")!.Value, root.Element("PODAT")!.Value, root.Element("POTIM")!.Value));
        Assert.Equal(("000010", "UAN32", "KG", "38900", "S-1,S-3", "AB12CDE", "TR-7"),
            (item.Element("POSNR")!.Value, item.Element("MATNR")!.Value, item.Element("MEINS")!.Value, item.Element("BRGEW")!.Value, item.Element("SEALS")!.Value, item.Element("Numberplate")!.Value, item.Element("TrailerNo")!.Value));

        File.Delete(file);
        await site.Tick<IXNONIX_SAP_OUT_JOB>(parameters);
        Assert.Empty(Directory.GetFiles(Path.Combine(site.Dir, "out")));
        Assert.Equal("1", Assert.Single(site.Rows("SELECT ORDERIDNO FROM ORDERS_PROCESSED"))["ORDERIDNO"]);
    }

    [Fact]
    public async Task IxnonixSapOut_OrderWithoutWrittenFile_StaysUnreported_UntilItsFileIsWritten()
    {
        using var site = new Site(HazOrders, Scale);
        site.Exec("INSERT INTO [dbo].[ORDERS] (ORDERNO, ACTIVE) VALUES (@p0, '1')", "80005678");
        var outFolder = Path.Combine(site.Dir, "out");
        var parameters = new Dictionary<string, string> { ["OutFilePath"] = outFolder, ["ConnectionString"] = site.ConnectionString };
        // Not weighed yet: no SCALE row, so no file.
        await site.Tick<IXNONIX_SAP_OUT_JOB>(parameters);
        Assert.Empty(Directory.GetFiles(outFolder));
        Assert.Empty(site.Rows("SELECT ORDERIDNO FROM ORDERS_PROCESSED"));

        // Weighed, but the file can't be saved: a folder holds its name.
        site.Exec("INSERT INTO [dbo].[SCALE] (ORDERNO, TRANTYPE, ORDERID, MATCODE, LOADAMT, UOM, TRANSNET, GROSSWGT) VALUES (@p0, 'C', '000010', 'UAN32', '24000', 'KG', '23850', '38900')", "80005678");
        Directory.CreateDirectory(Path.Combine(outFolder, "80005678.xml"));
        await site.Tick<IXNONIX_SAP_OUT_JOB>(parameters);
        Assert.Empty(site.Rows("SELECT ORDERIDNO FROM ORDERS_PROCESSED"));

        Directory.Delete(Path.Combine(outFolder, "80005678.xml"));
        await site.Tick<IXNONIX_SAP_OUT_JOB>(parameters);
        Assert.Equal("80005678", XDocument.Load(Assert.Single(Directory.GetFiles(outFolder))).Root!.Element("VBELN")!.Value);
        Assert.Equal("1", Assert.Single(site.Rows("SELECT ORDERIDNO FROM ORDERS_PROCESSED"))["ORDERIDNO"]);
    }
}
