// Stand-in for the remote Melteren "WSScaling_Unattended" ASMX service (SOAP 1.1) that TalleZa
// (BRIBERIX.Core.Melteren.Api) calls. It answers the eight Get… lookups as DataSet diffgrams built from the rows
// the data file holds for the request's company code, and ImportTickets by storing the tickets
// under that company in the same file. Run it with:
//   dotnet MelterenSoapStandIn.dll --data data.json --urls https://127.0.0.1:8443
//     --Kestrel:Certificates:Default:Path=cert.pfx --Kestrel:Certificates:Default:Password=...
// The data file is { "<company code>": { "<table>": [ { "<column>": value, … } ] } }.
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

var app = WebApplication.CreateBuilder(args).Build();
var dataPath = app.Configuration["data"] ?? throw new ArgumentException("--data <file> is required");
var data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ws = "http://www.melteren.com/";
// The table each lookup answers from, named as the service names its rows.
var tables = new Dictionary<string, string>
{
    ["GetCustomers"] = "CM03", ["GetOriginCodes"] = "arprefs", ["GetContracts"] = "LF10H", ["GetContractDetails"] = "LF10D",
    ["GetContainers"] = "TR02LF", ["GetFacilityCodes"] = "LM01", ["GetVehicles"] = "TR01LF", ["GetWasteGeneratorCodes"] = "LF04",
};

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    var call = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default)).Root.Element(soap + "Body").Elements().First();
    var op = call.Name.LocalName;
    var company = (string)(call.Element(ws + "companyCode") ?? call.Element(ws + "sLoginComp")) ?? "";
    var result = new XElement(ws + (op + "Result"));
    lock (data)
    {
        if (tables.TryGetValue(op, out var table))
        {
            var rows = (data[company]?[table] as JsonArray ?? []).Select(r => r.AsObject());
            // Contract details are the price lines whose LINK is the asked contract.
            if (op == "GetContractDetails")
                rows = rows.Where(r => r["LF10D_LINK"]?.ToString() == (string)call.Element(ws + "contractId"));
            var dataSet = new DataSet("NewDataSet");
            var dataTable = dataSet.Tables.Add(table);
            foreach (var row in rows)
            {
                var dataRow = dataTable.NewRow();
                foreach (var (column, value) in row)
                {
                    if (!dataTable.Columns.Contains(column))
                        dataTable.Columns.Add(column, value?.GetValueKind() switch
                        {
                            JsonValueKind.True or JsonValueKind.False => typeof(bool),
                            JsonValueKind.Number => value.AsValue().TryGetValue<int>(out _) ? typeof(int) : typeof(double),
                            _ => typeof(string),
                        });
                    dataRow[column] = value == null ? DBNull.Value : JsonSerializer.Deserialize(value, dataTable.Columns[column].DataType);
                }
                dataTable.Rows.Add(dataRow);
            }
            using var schema = new StringWriter();
            using var diffgram = new StringWriter();
            dataSet.WriteXmlSchema(schema);
            dataSet.WriteXml(diffgram, XmlWriteMode.DiffGram);
            result.Add(XElement.Parse(schema.ToString()), XElement.Parse(diffgram.ToString()));
        }
        else if (op == "ImportTickets")
        {
            // Rows of the diffgram's data element, each column a child element.
            XNamespace diffgr = "urn:schemas-microsoft-com:xml-diffgram-v1";
            var tickets = call.Element(ws + "tickets")?.Element(diffgr + "diffgram")?.Elements().Elements() ?? [];
            var held = (data[company] ??= new JsonObject()).AsObject()["import"] ??= new JsonArray();
            var exceptions = new List<string>();
            foreach (var ticket in tickets)
            {
                var numb = (string)ticket.Element("numb");
                if (string.IsNullOrEmpty(numb) || held.AsArray().Any(t => (string)t["numb"] == numb))
                    exceptions.Add($"Ticket '{numb}' has no number or is already imported for company '{company}'");
                else
                    held.AsArray().Add(new JsonObject(ticket.Elements().Select(c => KeyValuePair.Create(c.Name.LocalName, (JsonNode)c.Value))));
            }
            File.WriteAllText(dataPath, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            result.Add(new XElement(ws + "ExceptionList", exceptions.Select(e => new XElement(ws + "string", e))),
                new XElement(ws + "TicketsImported", tickets.Count() - exceptions.Count), new XElement(ws + "Exceptions", exceptions.Count));
        }
        else
            return Envelope(new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", $"Unknown operation {op}")), 500);
    }
    return Envelope(new XElement(ws + (op + "Response"), result));
});

IResult Envelope(XElement body, int status = 200) => Results.Content(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
    new XElement(soap + "Body", body)).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", statusCode: status);

app.Run();
