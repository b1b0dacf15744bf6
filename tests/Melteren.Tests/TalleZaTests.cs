using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using BRIBERIX.Core.Melteren.Api;
using BRIBERIX.Core.Melteren.Models;

/// <summary>
/// Starts the WSScaling_Unattended stand-in over HTTPS with a fresh self-signed certificate that
/// this user's root store trusts, and points TalleZa at it through appsettings-local.json.
/// </summary>
public sealed class MelterenStandIn : IDisposable
{
    private readonly Process _process;
    private readonly X509Certificate2 _certificate;
    public string DataPath { get; }

    public MelterenStandIn()
    {
        var dir = Directory.CreateTempSubdirectory("melteren-").FullName;
        DataPath = Path.Combine(dir, "data.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), DataPath);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(dir, "cert.pfx");
        File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx, "pw"));
        _certificate = X509CertificateLoader.LoadCertificate(made.RawData);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_certificate);
        }
        var listening = new TaskCompletionSource<string>();
        _process = new Process { StartInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "MelterenSoapStandIn.dll"),
            "--data", DataPath, "--urls", "https://127.0.0.1:0", $"--Kestrel:Certificates:Default:Path={pfx}", "--Kestrel:Certificates:Default:Password=pw"])
            { RedirectStandardOutput = true } };
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on: ") == true) listening.TrySetResult(e.Data.Split("on: ")[1].Trim()); };
        _process.Start();
        _process.BeginOutputReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("stand-in did not start");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings-local.json"), new JsonObject
        {
            ["V1_TEST_URL"] = listening.Task.Result + "/Unattended_test/WSScaling_Unattended/WSScaling_Unattended.asmx",
            ["MIBETRO_COMPANYCODE"] = "T1",
        }.ToJsonString());
        Environment.SetEnvironmentVariable("USE_LOCAL_SETTINGS", "true");
    }

    public void Dispose()
    {
        _process.Kill(true);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_certificate);
    }
}

public class TalleZaTests(MelterenStandIn standIn) : IClassFixture<MelterenStandIn>
{
    [Fact]
    public async Task CompanyLookups_ReturnTheRowsHeldForTheCompany()
    {
        var talleZa = new TalleZa();
        var customer = Assert.Single(((CustomerResult)await talleZa.GetCustomers(companyCode: "T1")).Customers);
        Assert.Equal((1001, "Harbor Paving", true, new DateTime(2024, 3, 1)), (customer.CM03CUST, customer.CM03NAME, customer.CM03COD, customer.CM03CDTE));
        var origin = Assert.Single(((OriginCodeResult)await talleZa.GetOriginCodes(companyCode: "T1")).OriginCodes);
        Assert.Equal(("NORTH", true), (origin.CD24CODE, origin.CD24ACTIVE));
        var vehicle = Assert.Single(((VehicleResults)await talleZa.GetVehicles(companyCode: "T1")).Vehicles);
        Assert.Equal((5, 14250.5, 1001, true), (vehicle.TR01LFID, vehicle.TR01LFTARE, vehicle.TR01LFCUST, vehicle.TR01LFACTIVE));
    }

    [Fact]
    public async Task DefaultCompanyLookups_UseTheCompanyCodeSetting()
    {
        var talleZa = new TalleZa();
        var container = Assert.Single(((ContainerResult)await talleZa.GetContainers()).Containers);
        Assert.Equal((3, 20, new DateTime(2024, 4, 2)), (container.TR02LFID, container.TR02LFSEARCH, container.TR02LFTDTE));
        Assert.Equal("East transfer station", Assert.Single(((FacilityCodeResult)await talleZa.GetFacilityCodes()).FacilityCodes).LM01NAME);
        Assert.Equal(42, Assert.Single(((WasteGeneratorCodeResults)await talleZa.GetWasteGeneratorCodes()).WasteGeneratorCodes).LF04CODE);
    }

    [Fact]
    public async Task Contracts_FilterByCustomer_AndDetailsByContract()
    {
        var talleZa = new TalleZa();
        Assert.Equal(2, ((ContractResult)await talleZa.GetContracts(null, null)).Contracts.Count);
        var contract = Assert.Single(((ContractResult)await talleZa.GetContracts(companyCode: "T1", customerNumber: "1002")).Contracts);
        Assert.Equal((8, false), (contract.LF10HID, contract.LF10HCASH));
        var line = Assert.Single(((ContractDetailsResult)await talleZa.GetContractDetails(contract.LF10HID)).ContractDetails);
        Assert.Equal((81, 9.75, new DateTime(2024, 2, 1), false), (line.LF10DID, line.LF10DRATE, line.LF10DEFFD, line.LF10DLEED));
    }

    [Fact]
    public async Task UnknownCompany_GivesAnEmptyResult()
    {
        var customers = (CustomerResult)await new TalleZa().GetCustomers(companyCode: "NO-SUCH");
        Assert.Empty(customers.Customers ?? []);
    }

    [Fact]
    public async Task ImportTicket_IsHeldByTheService()
    {
        var talleZa = new TalleZa();
        await talleZa.ImportTicket("T1", numb: "T-900", datein: new DateTime(2024, 6, 3), timein: new DateTime(2024, 6, 3, 14, 5, 0),
            customer: 1001, truck: "TRK-5", gross: 30100.5m, tare: 14250.5m, net: 15850m, material: "ASPH");
        Assert.Equal((1, 0), (talleZa.LastResponse.ImportTicketsResult.TicketsImported, talleZa.LastResponse.ImportTicketsResult.Exceptions));
        var held = Assert.Single(JsonNode.Parse(File.ReadAllText(standIn.DataPath))!["T1"]!["import"]!.AsArray())!;
        Assert.Equal(("T-900", "2024/06/03", "14:05", "1001", "15850"), ((string?)held["numb"], (string?)held["datein"], (string?)held["timein"], (string?)held["customer"], (string?)held["net"]));
    }

    [Fact]
    public void SoldeliaTicketXml_ReadsBackFieldsHoldingAmpersandsAndAngleBrackets()
    {
        var ticket = new BRIBERIX.Core.Models.SoldeliaTicketModel { numb = "T-901", customer = "Smith & Sons", material = "<ASPH>", Reference = "PO 7 & 8" };
        var xml = System.Xml.Linq.XElement.Parse(ticket.ToXml());
        Assert.Equal(("T-901", "Smith & Sons", "<ASPH>", "PO 7 & 8", ""), ((string?)xml.Element("numb"), (string?)xml.Element("customer"), (string?)xml.Element("material"), (string?)xml.Element("Reference"), (string?)xml.Element("truck")));
    }
}
