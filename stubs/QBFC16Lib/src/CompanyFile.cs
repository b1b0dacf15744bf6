// Stand-in for QuickBooks Desktop's QBFC16 COM library (QBFC16Lib): the company file. The file holds
// <QBCompany> with one …Ret element per list entry and transaction (CustomerRet, ItemServiceRet,
// AccountRet, InvoiceRet, …); an empty file is an empty company. Each request set is answered from
// it and what it adds or deletes is written back, so replies come from what was added before.
using System.Globalization;
using System.Xml.Linq;

namespace QBFC16Lib;

internal static class CompanyFile
{
    private static readonly object Gate = new();

    /// <summary>The lists a reference may point into, by the start of their element names.</summary>
    private static readonly Dictionary<string, string[]> RefLists = new()
    {
        ["CustomerRef"] = ["CustomerRet"], ["PayeeEntityRef"] = ["CustomerRet", "VendorRet", "EmployeeRet", "OtherNameRet"],
        ["AccountRef"] = ["AccountRet"], ["ItemRef"] = ["Item"], ["ItemSalesTaxRef"] = ["ItemSalesTaxRet"], ["ClassRef"] = ["ClassRet"],
        ["SalesRepRef"] = ["SalesRepRet"], ["TemplateRef"] = ["TemplateRet"], ["TermsRef"] = ["StandardTermsRet", "DateDrivenTermsRet"],
    };

    private sealed class QBError(int code, string message) : Exception(message) { public int Code => code; }

    /// <summary>Answers the requests in order; as with QuickBooks' default, an error stops the rest of the set.</summary>
    internal static XElement Answer(string path, XElement requests)
    {
        lock (Gate)
        {
            var text = File.ReadAllText(path);
            var company = string.IsNullOrWhiteSpace(text) ? new XElement("QBCompany") : XElement.Parse(text);
            var changed = false;
            company.Changed += (_, _) => changed = true;
            var responses = new XElement("QBXMLMsgsRs");
            var requestId = 0;
            foreach (var rq in requests.Elements())
            {
                var name = rq.Name.LocalName[..^2];
                var rs = new XElement(name + "Rs", new XAttribute("requestID", requestId++));
                responses.Add(rs);
                try
                {
                    var found = Run(company, name, rq, rs);
                    Status(rs, found ? 0 : 1, found ? "Status OK" : "A query request did not find a matching object in QuickBooks");
                }
                catch (QBError e)
                {
                    Status(rs, e.Code, e.Message);
                    break;
                }
            }
            if (changed) company.Save(path);
            return responses;
        }
    }

    private static void Status(XElement rs, int code, string message) => rs.Add(new XAttribute("statusCode", code),
        new XAttribute("statusSeverity", code > 1 ? "Error" : "Info"), new XAttribute("statusMessage", message));

    private static bool Run(XElement company, string name, XElement rq, XElement rs)
    {
        if (name.EndsWith("Query"))
        {
            rs.Add(Query(company, name[..^5], rq));
            return rs.HasElements;
        }
        rs.Add(name switch
        {
            "ListDel" or "TxnDel" => Delete(company, name, rq),
            "DataExtMod" => DataExtMod(company, rq.Element(name)!),
            _ => Add(company, name[..^3], rq.Element(name)!),
        });
        return true;
    }

    private static XElement Add(XElement company, string type, XElement add)
    {
        var now = Now();
        var isList = type == "Account";
        var ret = new XElement(type + "Ret", new XElement(isList ? "ListID" : "TxnID", NewId(company)),
            new XElement("TimeCreated", now), new XElement("TimeModified", now), new XElement("EditSequence", Sequence()));
        if (isList)
        {
            var name = Need(add, "Name");
            if (company.Elements(type + "Ret").Any(e => (string?)e.Element("Name") == name))
                throw new QBError(3100, $"The name \"{name}\" of the list element is already in use.");
            ret.Add(new XElement("Name", name), new XElement("FullName", name), add.Elements().Where(e => e.Name != "Name"), new XElement("Balance", "0.00"));
        }
        else
        {
            foreach (var field in add.Elements())
                ret.Add(field.Name.LocalName.EndsWith("LineAdd") ? Line(company, type, field) : Field(company, type, field));
            if (ret.Element("TxnDate") is null) ret.Add(new XElement("TxnDate", DateTime.Today.ToString("yyyy-MM-dd")));
            var total = ret.Elements().Where(e => e.Name.LocalName.EndsWith("LineRet")).Sum(l => (decimal?)l.Element("Amount") ?? 0);
            ret.Add(new XElement(type == "CreditCardCharge" ? "Amount" : "Subtotal", Money(total)));
            if (type == "Invoice") ret.Add(new XElement("BalanceRemaining", Money(total)), new XElement("IsPaid", total == 0 ? "true" : "false"));
        }
        company.Add(ret);
        return new XElement(ret);
    }

    /// <summary>An …LineAdd becomes its …LineRet with a TxnLineID, and an Amount of quantity times rate.</summary>
    private static XElement Line(XElement company, string type, XElement lineAdd)
    {
        var line = new XElement(lineAdd.Name.LocalName[..^3] + "Ret", new XElement("TxnLineID", NewId(company)),
            lineAdd.Elements().Select(f => Field(company, type, f)));
        if (line.Element("Amount") is null && (decimal?)line.Element("Rate") is decimal rate)
            line.Add(new XElement("Amount", Money(((decimal?)line.Element("Quantity") ?? 1) * rate)));
        return line;
    }

    /// <summary>A reference must name an entry of its list, by ListID or else FullName; the reply carries both.</summary>
    private static XElement? Field(XElement company, string type, XElement field)
    {
        if (!RefLists.TryGetValue(field.Name.LocalName, out var lists)) return new XElement(field);
        string? id = (string?)field.Element("ListID"), fullName = (string?)field.Element("FullName");
        if (id is null && fullName is null) return null;
        var target = company.Elements().FirstOrDefault(e => lists.Any(l => e.Name.LocalName.StartsWith(l)) &&
            (id is not null ? (string?)e.Element("ListID") == id : ((string?)e.Element("FullName") ?? (string?)e.Element("Name")) == fullName))
            ?? throw new QBError(3140, $"There is an invalid reference to QuickBooks {field.Name.LocalName[..^3]} \"{id ?? fullName}\" in the {type}. QuickBooks error message: Invalid argument. The specified record does not exist in the list.");
        return new XElement(field.Name, new XElement("ListID", (string?)target.Element("ListID")),
            new XElement("FullName", (string?)target.Element("FullName") ?? (string?)target.Element("Name")));
    }

    /// <summary>
    /// The entries of one kind ("Item" is every item kind), filtered by the customer ListIDs of an
    /// EntityFilter, FromModifiedDate and MaxReturned. Only the IncludeRetElement fields come back;
    /// line items only with IncludeLineItems, custom fields (DataExtRet) only for a listed OwnerID.
    /// </summary>
    private static IEnumerable<XElement> Query(XElement company, string type, XElement rq)
    {
        var include = rq.Elements("IncludeRetElement").Select(e => e.Value).ToHashSet();
        var owners = rq.Elements("OwnerID").Select(e => e.Value).ToHashSet();
        var entities = rq.Descendants("EntityFilter").Elements("ListID").Select(e => e.Value).ToHashSet();
        var from = (DateTime?)rq.Descendants("FromModifiedDate").FirstOrDefault();
        var lines = (bool?)rq.Element("IncludeLineItems") ?? false;
        bool Keep(XElement f) => f.Name == "DataExtRet" ? owners.Contains((string?)f.Element("OwnerID") ?? "")
            : (lines || !f.Name.LocalName.EndsWith("LineRet")) && (include.Count == 0 || include.Contains(f.Name.LocalName));
        return company.Elements()
            .Where(e => type == "Item" ? e.Name.LocalName.StartsWith("Item") : e.Name == type + "Ret")
            .Where(e => entities.Count == 0 || entities.Contains((string?)e.Element("CustomerRef")?.Element("ListID") ?? ""))
            .Where(e => from is null || (DateTime)e.Element("TimeModified")! >= from)
            .Take((int?)rq.Descendants("MaxReturned").FirstOrDefault() ?? int.MaxValue)
            .Select(e => new XElement(e.Name, e.Elements().Where(Keep).Select(f => f.Name.LocalName.EndsWith("LineRet")
                ? new XElement(f.Name, f.Elements().Where(c => c.Name != "DataExtRet" || Keep(c))) : f)))
            .ToList();
    }

    /// <summary>ListDel removes a list entry by ListID, TxnDel a transaction by TxnID.</summary>
    private static IEnumerable<XElement> Delete(XElement company, string name, XElement rq)
    {
        var key = name == "ListDel" ? "ListID" : "TxnID";
        var (type, id) = (Need(rq, name + "Type"), Need(rq, key));
        var target = company.Elements(type + "Ret").FirstOrDefault(e => (string?)e.Element(key) == id)
            ?? throw new QBError(3120, $"Object \"{id}\" specified in the request cannot be found.");
        target.Remove();
        return [new XElement(name + "Type", type), new XElement(key, id), new XElement("TimeDeleted", Now()),
            new XElement(target.Element(key == "ListID" ? "FullName" : "RefNumber") ?? new XElement("FullName"))];
    }

    /// <summary>Sets one custom field on a transaction, or on one of its lines when TxnLineID is given.</summary>
    private static XElement DataExtMod(XElement company, XElement mod)
    {
        var txnExt = mod.Element("TxnDataExt") ?? throw new QBError(3000, "Only transaction custom fields (TxnDataExt) can be modified.");
        var (type, id, lineId) = (Need(txnExt, "TxnDataExtType"), Need(txnExt, "TxnID"), (string?)txnExt.Element("TxnLineID"));
        var txn = company.Elements(type + "Ret").FirstOrDefault(e => (string?)e.Element("TxnID") == id)
            ?? throw new QBError(3120, $"Object \"{id}\" specified in the request cannot be found.");
        var target = lineId is null ? txn : txn.Elements().FirstOrDefault(e => (string?)e.Element("TxnLineID") == lineId)
            ?? throw new QBError(3120, $"Object \"{lineId}\" specified in the request cannot be found.");
        var (owner, name) = (Need(mod, "OwnerID"), Need(mod, "DataExtName"));
        target.Elements("DataExtRet").Where(e => (string?)e.Element("OwnerID") == owner && (string?)e.Element("DataExtName") == name).Remove();
        var ext = new XElement("DataExtRet", new XElement("OwnerID", owner), new XElement("DataExtName", name),
            new XElement("DataExtType", "STR255TYPE"), new XElement("DataExtValue", Need(mod, "DataExtValue")));
        target.Add(ext);
        txn.SetElementValue("TimeModified", Now());
        txn.SetElementValue("EditSequence", Sequence());
        return new XElement(ext);
    }

    private static string Need(XElement parent, string name) => (string?)parent.Element(name)
        ?? throw new QBError(3000, $"The request has no {name}, which it requires.");

    private static string NewId(XElement company)
    {
        var next = (long?)company.Attribute("nextId") ?? 0x80000001L;
        company.SetAttributeValue("nextId", next + 1);
        return $"{next:X}-{DateTimeOffset.Now.ToUnixTimeSeconds()}";
    }

    private static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
    private static string Sequence() => DateTimeOffset.Now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
    private static string Money(decimal amount) => amount.ToString("F2", CultureInfo.InvariantCulture);
}
