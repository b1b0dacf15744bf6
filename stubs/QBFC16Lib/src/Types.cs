// Stand-in for QuickBooks Desktop's QBFC16 COM library (QBFC16Lib): the interfaces and enums that
// BRIBERIX.Core.QuickBooks calls, and only those. Request objects are built by Node/Value
// (Requests.cs) and answered by CompanyFile.
namespace QBFC16Lib;

public enum ENAccountType { atAccountsPayable, atAccountsReceivable, atBank, atCostOfGoodsSold, atCreditCard, atEquity, atExpense, atFixedAsset, atIncome, atLongTermLiability, atNonPosting, atOtherAsset, atOtherCurrentAsset, atOtherCurrentLiability, atOtherExpense, atOtherIncome }
public enum ENListDelType { ldtAccount }
public enum ENTxnDelType { tdtInvoice }
public enum ENTxnDataExtType { tdetInvoice, tdetSalesOrder }
public enum ENOpenMode { omDontCare }

public interface IQBStringType { void SetValue(string val); void Unset(); }
public interface IQBIDType { void SetValue(string val); }
public interface IQBGUIDType { void SetValue(string val); }
public interface IQBBoolType { void SetValue(bool val); }
public interface IQBDateType { void SetValue(DateTime val); }
public interface IQBDateTimeType { void SetValue(DateTime val, bool asDateOnly); }
public interface IQBQuanType { void SetValue(double val); }
public interface IQBPriceType { void SetValue(double val); }
public interface IQBAmountType { void SetValue(double val); }
public interface IQBIntType { void SetValue(int val); }
public interface IQBENAccountTypeType { void SetValue(ENAccountType val); }
public interface IQBENListDelTypeType { void SetValue(ENListDelType val); }
public interface IQBENTxnDelTypeType { void SetValue(ENTxnDelType val); }
public interface IQBENTxnDataExtTypeType { void SetValue(ENTxnDataExtType val); }
public interface IBSTRList { void Add(string val); }
public interface IQBBaseRef { IQBIDType ListID { get; } IQBStringType FullName { get; } }

public interface IMsgSetRequest
{
    void ClearRequests();
    IAccountAdd AppendAccountAddRq();
    IAccountQuery AppendAccountQueryRq();
    ICreditCardChargeAdd AppendCreditCardChargeAddRq();
    ICreditCardChargeQuery AppendCreditCardChargeQueryRq();
    ICustomerQuery AppendCustomerQueryRq();
    IDataExtMod AppendDataExtModRq();
    IEstimateAdd AppendEstimateAddRq();
    IEstimateQuery AppendEstimateQueryRq();
    IInvoiceAdd AppendInvoiceAddRq();
    IInvoiceQuery AppendInvoiceQueryRq();
    IItemQuery AppendItemQueryRq();
    IItemSalesTaxQuery AppendItemSalesTaxQueryRq();
    IListDel AppendListDelRq();
    IPriceLevelQuery AppendPriceLevelQueryRq();
    ISalesOrderAdd AppendSalesOrderAddRq();
    ISalesOrderQuery AppendSalesOrderQueryRq();
    ITxnDel AppendTxnDelRq();
}
public interface IMsgSetResponse { string ToXMLString(); }

public interface IAccountQuery { IBSTRList IncludeRetElementList { get; } }
public interface ICreditCardChargeQuery { IBSTRList IncludeRetElementList { get; } }
public interface ICustomerQuery { }
public interface IEstimateQuery { IBSTRList IncludeRetElementList { get; } }
public interface IItemQuery { IBSTRList IncludeRetElementList { get; } }
public interface IItemSalesTaxQuery { IBSTRList IncludeRetElementList { get; } }
public interface IPriceLevelQuery { IBSTRList IncludeRetElementList { get; } }
public interface IInvoiceQuery { IBSTRList IncludeRetElementList { get; } IBSTRList OwnerIDList { get; } IORInvoiceQuery ORInvoiceQuery { get; } }
public interface IORInvoiceQuery { IInvoiceFilter InvoiceFilter { get; } }
public interface IInvoiceFilter { IQBIntType MaxReturned { get; } IEntityFilter EntityFilter { get; } IORDateRangeFilter ORDateRangeFilter { get; } }
public interface IEntityFilter { IOREntityFilter OREntityFilter { get; } }
public interface IOREntityFilter { IBSTRList ListIDList { get; } }
public interface IORDateRangeFilter { IModifiedDateRangeFilter ModifiedDateRangeFilter { get; } }
public interface IModifiedDateRangeFilter { IQBDateTimeType FromModifiedDate { get; } }
public interface ISalesOrderQuery { IQBBoolType IncludeLineItems { get; } IBSTRList IncludeRetElementList { get; } IBSTRList OwnerIDList { get; } IORTxnNoAccountQuery ORTxnNoAccountQuery { get; } }
public interface IORTxnNoAccountQuery { ITxnFilterNoAccount TxnFilterNoAccount { get; } }
public interface ITxnFilterNoAccount { IORDateRangeFilter ORDateRangeFilter { get; } }

public interface IAccountAdd { IQBBoolType IsActive { get; } IQBStringType AccountNumber { get; } IQBENAccountTypeType AccountType { get; } IQBStringType Name { get; } IQBStringType Desc { get; } }
public interface IListDel { IQBENListDelTypeType ListDelType { get; } IQBIDType ListID { get; } }
public interface ITxnDel { IQBIDType TxnID { get; } IQBENTxnDelTypeType TxnDelType { get; } }
public interface IDataExtMod { IQBStringType DataExtName { get; } IQBStringType DataExtValue { get; } IQBGUIDType OwnerID { get; } IORListTxn ORListTxn { get; } }
public interface IORListTxn { ITxnDataExt TxnDataExt { get; } }
public interface ITxnDataExt { IQBENTxnDataExtTypeType TxnDataExtType { get; } IQBIDType TxnID { get; } IQBIDType TxnLineID { get; } }

public interface IORRatePriceLevel { IQBPriceType Rate { get; } }
public interface IORRate { IQBPriceType Rate { get; } }
public interface IInvoiceAdd { IQBBaseRef CustomerRef { get; } IQBStringType PONumber { get; } IQBDateType TxnDate { get; } IQBBoolType IsToBeEmailed { get; } IQBStringType FOB { get; } IQBBaseRef TemplateRef { get; } IQBBaseRef SalesRepRef { get; } IORInvoiceLineAddList ORInvoiceLineAddList { get; } }
public interface IORInvoiceLineAddList { IORInvoiceLineAdd Append(); }
public interface IORInvoiceLineAdd { IInvoiceLineAdd InvoiceLineAdd { get; } }
public interface IInvoiceLineAdd { IQBBaseRef ItemRef { get; } IQBQuanType Quantity { get; } IORRatePriceLevel ORRatePriceLevel { get; } IQBStringType Desc { get; } }
public interface ISalesOrderAdd { IQBBoolType IsToBePrinted { get; } IQBBaseRef CustomerRef { get; } IQBBaseRef ClassRef { get; } IQBStringType PONumber { get; } IQBStringType Other { get; } IQBBaseRef TermsRef { get; } IQBBaseRef SalesRepRef { get; } IQBDateType TxnDate { get; } IQBStringType FOB { get; } IQBBaseRef TemplateRef { get; } IQBStringType RefNumber { get; } IORSalesOrderLineAddList ORSalesOrderLineAddList { get; } }
public interface IORSalesOrderLineAddList { IORSalesOrderLineAdd Append(); }
public interface IORSalesOrderLineAdd { ISalesOrderLineAdd SalesOrderLineAdd { get; } }
public interface ISalesOrderLineAdd { IQBBaseRef ItemRef { get; } IQBQuanType Quantity { get; } IORRatePriceLevel ORRatePriceLevel { get; } IQBStringType Desc { get; } }
public interface IEstimateAdd { IQBBaseRef CustomerRef { get; } IQBBaseRef ItemSalesTaxRef { get; } IOREstimateLineAddList OREstimateLineAddList { get; } }
public interface IOREstimateLineAddList { IOREstimateLineAdd Append(); }
public interface IOREstimateLineAdd { IEstimateLineAdd EstimateLineAdd { get; } }
public interface IEstimateLineAdd { IQBBaseRef ItemRef { get; } IQBQuanType Quantity { get; } IORRate ORRate { get; } IQBStringType Desc { get; } }
public interface ICreditCardChargeAdd { IQBBaseRef AccountRef { get; } IQBDateType TxnDate { get; } IQBStringType RefNumber { get; } IQBStringType Memo { get; } IQBBaseRef PayeeEntityRef { get; } IExpenseLineAddList ExpenseLineAddList { get; } }
public interface IExpenseLineAddList { IExpenseLineAdd Append(); }
public interface IExpenseLineAdd { IQBAmountType Amount { get; } IQBBaseRef ClassRef { get; } IQBBaseRef SalesRepRef { get; } IQBBaseRef CustomerRef { get; } IQBBaseRef AccountRef { get; } IQBStringType Memo { get; } }
