// Stand-in for QuickBooks Desktop's QBFC16 COM library (QBFC16Lib): the request objects. A request
// set is an XML element holding one <…Rq> element per appended request; every aggregate the
// caller reaches (CustomerRef, InvoiceFilter, a line) is a child element made when a value is
// first set under it, and the OR… choices add no element of their own, as in qbXML.
using System.Globalization;
using System.Xml.Linq;

namespace QBFC16Lib;

internal sealed class MsgSetRequest : IMsgSetRequest
{
    internal XElement Requests { get; } = new("QBXMLMsgsRq");

    public void ClearRequests() => Requests.RemoveNodes();

    /// <summary>Appends &lt;nameRq&gt;; adds and mods carry their fields in an inner &lt;name&gt;, queries and deletes directly.</summary>
    private Node Rq(string name, bool inner = false)
    {
        var rq = Node.AddTo(Requests, new XElement(name + "Rq"));
        return new Node(inner ? Node.AddTo(rq, new XElement(name)) : rq);
    }

    public IAccountAdd AppendAccountAddRq() => Rq("AccountAdd", true);
    public IAccountQuery AppendAccountQueryRq() => Rq("AccountQuery");
    public ICreditCardChargeAdd AppendCreditCardChargeAddRq() => Rq("CreditCardChargeAdd", true);
    public ICreditCardChargeQuery AppendCreditCardChargeQueryRq() => Rq("CreditCardChargeQuery");
    public ICustomerQuery AppendCustomerQueryRq() => Rq("CustomerQuery");
    public IDataExtMod AppendDataExtModRq() => Rq("DataExtMod", true);
    public IEstimateAdd AppendEstimateAddRq() => Rq("EstimateAdd", true);
    public IEstimateQuery AppendEstimateQueryRq() => Rq("EstimateQuery");
    public IInvoiceAdd AppendInvoiceAddRq() => Rq("InvoiceAdd", true);
    public IInvoiceQuery AppendInvoiceQueryRq() => Rq("InvoiceQuery");
    public IItemQuery AppendItemQueryRq() => Rq("ItemQuery");
    public IItemSalesTaxQuery AppendItemSalesTaxQueryRq() => Rq("ItemSalesTaxQuery");
    public IListDel AppendListDelRq() => Rq("ListDel");
    public IPriceLevelQuery AppendPriceLevelQueryRq() => Rq("PriceLevelQuery");
    public ISalesOrderAdd AppendSalesOrderAddRq() => Rq("SalesOrderAdd", true);
    public ISalesOrderQuery AppendSalesOrderQueryRq() => Rq("SalesOrderQuery");
    public ITxnDel AppendTxnDelRq() => Rq("TxnDel");
}

internal sealed class MsgSetResponse(XElement responses) : IMsgSetResponse
{
    public string ToXMLString() => "<?xml version=\"1.0\" ?>" + Environment.NewLine + new XElement("QBXML", responses);
}

/// <summary>One request aggregate: each property names the child element it fills.</summary>
internal sealed class Node : IAccountAdd, IAccountQuery, ICreditCardChargeAdd, ICreditCardChargeQuery, ICustomerQuery,
    IDataExtMod, IEstimateAdd, IEstimateQuery, IInvoiceAdd, IInvoiceQuery, IItemQuery, IItemSalesTaxQuery, IListDel,
    IPriceLevelQuery, ISalesOrderAdd, ISalesOrderQuery, ITxnDel, IQBBaseRef, IORInvoiceQuery, IInvoiceFilter, IEntityFilter,
    IOREntityFilter, IORDateRangeFilter, IModifiedDateRangeFilter, IORTxnNoAccountQuery, ITxnFilterNoAccount, IORListTxn,
    ITxnDataExt, IORRatePriceLevel, IORRate, IORInvoiceLineAddList, IORInvoiceLineAdd, IInvoiceLineAdd, IORSalesOrderLineAddList,
    IORSalesOrderLineAdd, ISalesOrderLineAdd, IOREstimateLineAddList, IOREstimateLineAdd, IEstimateLineAdd, IExpenseLineAddList,
    IExpenseLineAdd
{
    private readonly Node? _parent;
    private readonly string _name = "";
    private XElement? _element;

    internal Node(XElement element) => _element = element;
    private Node(Node parent, string name) => (_parent, _name) = (parent, name);

    internal static XElement AddTo(XElement parent, XElement child) { parent.Add(child); return child; }
    internal XElement Element => _element ??= _parent!.Element.Element(_name) ?? AddTo(_parent.Element, new XElement(_name));
    private Node N(string name) => new(this, name);
    private Value V(string name) => new(this, name);
    private BstrList L(string name) => new(this, name);
    private Node Line(string name) => new(AddTo(Element, new XElement(name)));

    public IBSTRList IncludeRetElementList => L("IncludeRetElement");
    public IBSTRList OwnerIDList => L("OwnerID");
    public IBSTRList ListIDList => L("ListID");
    public IQBBoolType IncludeLineItems => V("IncludeLineItems");
    public IORInvoiceQuery ORInvoiceQuery => this;
    public IInvoiceFilter InvoiceFilter => N("InvoiceFilter");
    public IQBIntType MaxReturned => V("MaxReturned");
    public IEntityFilter EntityFilter => N("EntityFilter");
    public IOREntityFilter OREntityFilter => this;
    public IORDateRangeFilter ORDateRangeFilter => this;
    public IModifiedDateRangeFilter ModifiedDateRangeFilter => N("ModifiedDateRangeFilter");
    public IQBDateTimeType FromModifiedDate => V("FromModifiedDate");
    public IORTxnNoAccountQuery ORTxnNoAccountQuery => this;
    public ITxnFilterNoAccount TxnFilterNoAccount => N("TxnFilterNoAccount");

    public IQBENListDelTypeType ListDelType => V("ListDelType");
    public IQBENTxnDelTypeType TxnDelType => V("TxnDelType");
    public IQBIDType ListID => V("ListID");
    public IQBIDType TxnID => V("TxnID");
    public IQBIDType TxnLineID => V("TxnLineID");
    public IQBStringType FullName => V("FullName");
    public IQBStringType DataExtName => V("DataExtName");
    public IQBStringType DataExtValue => V("DataExtValue");
    public IQBGUIDType OwnerID => V("OwnerID");
    public IORListTxn ORListTxn => this;
    public ITxnDataExt TxnDataExt => N("TxnDataExt");
    public IQBENTxnDataExtTypeType TxnDataExtType => V("TxnDataExtType");

    public IQBBoolType IsActive => V("IsActive");
    public IQBStringType AccountNumber => V("AccountNumber");
    public IQBENAccountTypeType AccountType => V("AccountType");
    public IQBStringType Name => V("Name");
    public IQBStringType Desc => V("Desc");

    public IQBBaseRef CustomerRef => N("CustomerRef");
    public IQBBaseRef AccountRef => N("AccountRef");
    public IQBBaseRef PayeeEntityRef => N("PayeeEntityRef");
    public IQBBaseRef ItemRef => N("ItemRef");
    public IQBBaseRef ItemSalesTaxRef => N("ItemSalesTaxRef");
    public IQBBaseRef ClassRef => N("ClassRef");
    public IQBBaseRef TermsRef => N("TermsRef");
    public IQBBaseRef SalesRepRef => N("SalesRepRef");
    public IQBBaseRef TemplateRef => N("TemplateRef");
    public IQBDateType TxnDate => V("TxnDate");
    public IQBStringType RefNumber => V("RefNumber");
    public IQBStringType PONumber => V("PONumber");
    public IQBStringType FOB => V("FOB");
    public IQBStringType Other => V("Other");
    public IQBStringType Memo => V("Memo");
    public IQBBoolType IsToBeEmailed => V("IsToBeEmailed");
    public IQBBoolType IsToBePrinted => V("IsToBePrinted");
    public IQBQuanType Quantity => V("Quantity");
    public IQBPriceType Rate => V("Rate");
    public IQBAmountType Amount => V("Amount");
    public IORRatePriceLevel ORRatePriceLevel => this;
    public IORRate ORRate => this;

    public IORInvoiceLineAddList ORInvoiceLineAddList => this;
    IORInvoiceLineAdd IORInvoiceLineAddList.Append() => Line("InvoiceLineAdd");
    public IInvoiceLineAdd InvoiceLineAdd => this;
    public IORSalesOrderLineAddList ORSalesOrderLineAddList => this;
    IORSalesOrderLineAdd IORSalesOrderLineAddList.Append() => Line("SalesOrderLineAdd");
    public ISalesOrderLineAdd SalesOrderLineAdd => this;
    public IOREstimateLineAddList OREstimateLineAddList => this;
    IOREstimateLineAdd IOREstimateLineAddList.Append() => Line("EstimateLineAdd");
    public IEstimateLineAdd EstimateLineAdd => this;
    public IExpenseLineAddList ExpenseLineAddList => this;
    IExpenseLineAdd IExpenseLineAddList.Append() => Line("ExpenseLineAdd");
}

/// <summary>One value of an aggregate, written as qbXML text (invariant numbers, ISO dates, enum names without their prefix).</summary>
internal sealed class Value(Node owner, string name) : IQBStringType, IQBIDType, IQBGUIDType, IQBBoolType, IQBDateType,
    IQBDateTimeType, IQBQuanType, IQBPriceType, IQBAmountType, IQBIntType, IQBENAccountTypeType, IQBENListDelTypeType,
    IQBENTxnDelTypeType, IQBENTxnDataExtTypeType
{
    private void Set(string? text) => owner.Element.SetElementValue(name, text);
    private void Set(Enum val) { var s = val.ToString(); Set(s[s.TakeWhile(char.IsLower).Count()..]); }

    public void SetValue(string val) => Set(val);
    public void SetValue(bool val) => Set(val ? "true" : "false");
    public void SetValue(int val) => Set(val.ToString(CultureInfo.InvariantCulture));
    public void SetValue(double val) => Set(val.ToString(CultureInfo.InvariantCulture));
    public void SetValue(DateTime val) => Set(val.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    public void SetValue(DateTime val, bool asDateOnly) => Set(val.ToString(asDateOnly ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
    public void SetValue(ENAccountType val) => Set(val);
    public void SetValue(ENListDelType val) => Set(val);
    public void SetValue(ENTxnDelType val) => Set(val);
    public void SetValue(ENTxnDataExtType val) => Set(val);
    public void Unset() => owner.Element.Element(name)?.Remove();
}

internal sealed class BstrList(Node owner, string name) : IBSTRList
{
    public void Add(string val) => owner.Element.Add(new XElement(name, val));
}
