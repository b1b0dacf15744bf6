using System.Xml.Linq;
using BRIBERIX.Core.QuickBooks;
using QBFC16Lib;

namespace QuickBooks.Tests;

/// <summary>
/// A company file for the QBFC16Lib stand-in: its lists as …Ret elements, here two customers, a
/// service item, an inventory item, a sales tax item and a price level.
/// </summary>
public static class CompanyFiles
{
    public static string New()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("qb-company").FullName, "Company.QBW");
        new XElement("QBCompany", Entry("CustomerRet", "C1", "Acme"), Entry("CustomerRet", "C2", "Birch"),
            Entry("ItemServiceRet", "I1", "Material1"), Entry("ItemInventoryRet", "I2", "Gravel"), Entry("ItemSalesTaxRet", "T1", "State Tax"),
            Entry("PriceLevelRet", "P1", "Wholesale")).Save(file);
        return file;
    }

    private static XElement Entry(string kind, string id, string name) =>
        new(kind, new XElement("ListID", id), new XElement("Name", name), new XElement("FullName", name), new XElement("IsActive", "true"));
}

public class QuickBooksTests
{
    private static List<Dictionary<string, string>> Line(string quantity, string price, string desc = "load") =>
        [new() { ["FullName"] = "Material1", ["Quantity"] = quantity, ["Price"] = price, ["Desc"] = desc }];

    [Fact]
    public void AccountIsAddedListedAndDeleted_ADuplicateNameIsRefused()
    {
        using var account = new Account(CompanyFiles.New());
        var id = account.AddAccount("1010", ENAccountType.atBank, "Operating", "Checking", "main");
        dynamic added = account.GetAccountsDynamic();
        Assert.Equal(id, added.AccountRet.ListID.Value);
        Assert.Equal("Operating NOTE: main", added.AccountRet.Desc.Value);

        var refused = Assert.Throws<InvalidOperationException>(() => account.AddAccount("1011", ENAccountType.atBank, "", "Checking", ""));
        Assert.Contains("already in use", refused.InnerException!.Message);

        account.DeleteAccountById(id);
        Assert.DoesNotContain(id, account.GetAccountsXml());
    }

    [Fact]
    public void InvoiceIsAddedWithItsCustomFieldListedAndDeleted()
    {
        using var invoice = new Invoice(CompanyFiles.New());
        invoice.Add("C1", Line("2", "2.33"), customFields: [Tuple.Create("Truck", "", "T-9")]);
        dynamic added = invoice.GetInvoices().Single();
        Assert.Equal("4.66", added.Subtotal.Value);
        Assert.Contains("T-9", invoice.GetInvoiceXmlByListID("C1"));

        string txnId = added.TxnID.Value;
        Assert.Contains("statusCode=\"0\"", invoice.Delete(txnId));
        Assert.DoesNotContain(txnId, invoice.GetInvoicesXml());
    }

    [Fact]
    public void InvoicesAskedForByTwoThreadsAtOnceComeBackWhole()
    {
        var file = CompanyFiles.New();
        var company = XElement.Load(file);
        for (var i = 0; i < 300; i++)
            company.Add(new XElement("InvoiceRet", new XElement("TxnID", $"X{i}"), new XElement("TimeModified", "2026-01-01T00:00:00+00:00"),
                new XElement("CustomerRef", new XElement("ListID", "C1")), new XElement("Subtotal", "1.00")));
        company.Save(file);
        using var invoice = new Invoice(file);
        for (var round = 0; round < 5; round++)
        {
            invoice.ClearCache();
            using var start = new Barrier(2);
            int Count() { start.SignalAndWait(); return invoice.GetInvoices().Count; }
            var other = Task.Run(Count);
            Assert.Equal(300, Count());
            Assert.Equal(300, other.Result);
        }
    }

    [Fact]
    public void EstimateAddReturnsTheNewEstimatesId()
    {
        using var estimate = new Estimate(CompanyFiles.New());
        var lines = Line("3", "10");
        lines.Add(new() { [Estimate.ESTIMATE_LINEITEM_TAXID] = "T1" });
        var id = estimate.Add("C1", lines, out _);
        dynamic added = estimate.GetEstimates().Single();
        Assert.Equal(added.TxnID.Value, id);
        Assert.Equal("State Tax", added.ItemSalesTaxRef.FullName.Value);
    }

    [Fact]
    public async Task SalesOrderIsAddedOnceWithItsAssetAndCustomField_AnAssetAlsoWithoutCustomFields()
    {
        using var salesOrder = new SalesOrder(CompanyFiles.New());
        var lines = Line("1", "5");
        lines[0]["asset"] = "A-7";
        salesOrder.Add("C1", "", lines, "PO-1", "", [Tuple.Create("Color", "", "Red")]);
        var orders = XElement.Parse(salesOrder.GetSalesOrdersXml()).Descendants("SalesOrderRet").ToList();
        Assert.Single(orders);
        Assert.Equal("A-7", orders[0].Element("SalesOrderLineRet")!.Element("DataExtRet")!.Element("DataExtValue")!.Value);
        Assert.Equal("Red", orders[0].Element("DataExtRet")!.Element("DataExtValue")!.Value);

        lines[0]["asset"] = "A-8";
        await salesOrder.AddAsync("C1", "", lines, "PO-2", "");
        orders = XElement.Parse(salesOrder.GetSalesOrdersXml()).Descendants("SalesOrderRet").ToList();
        Assert.Equal("A-8", orders[1].Element("SalesOrderLineRet")!.Element("DataExtRet")!.Element("DataExtValue")!.Value);
    }

    [Fact]
    public void CreditCardChargeIsAddedAgainstItsAccountsAndListed()
    {
        var file = CompanyFiles.New();
        using (var account = new Account(file))
        {
            account.AddAccount("2010", ENAccountType.atCreditCard, "", "Visa", "");
            account.AddAccount("6010", ENAccountType.atExpense, "", "Fuel", "");
        }
        using var card = new CreditCard(file);
        card.CreateCreditCardCharge("Visa", "2026-12-01", "R1", "45.10", "diesel", "Acme", "Fuel", "", "", "", "");
        dynamic charge = card.GetCreditCardsDynamic().CreditCardChargeRet;
        Assert.Equal("45.10", charge.Amount.Value);
        Assert.Equal("Acme", charge.PayeeEntityRef.FullName.Value);
    }

    [Fact]
    public void ItemSalesTaxAndPriceLevelAreFoundByName()
    {
        var file = CompanyFiles.New();
        using var item = new Item(file);
        using var tax = new ItemSalesTax(file);
        using var level = new PriceLevel(file);
        Assert.Equal("I1", item.GetListId("Material1"));
        Assert.Equal("I2", item.GetListId("Gravel"));
        Assert.False(item.IsItem("Material2"));
        Assert.Equal("T1", tax.GetListId("State Tax"));
        Assert.Equal("P1", level.GetListId("Wholesale"));
    }
}
