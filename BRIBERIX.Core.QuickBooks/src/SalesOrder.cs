/*
 * Wraps one QuickBooks connection and uses it to add sales orders and to query existing ones as
 * XML through the QBFC request and response objects. Each operation clears the session's single
 * message request, appends one request, fills it and runs it, so all methods share that request
 * object and calls on one instance must not overlap. Adding takes one or two round trips: the
 * order itself first, then, if an asset or custom field values were given, data extension
 * modifications that point at the TxnID returned by the first. The query methods differ only in an
 * optional modified-date filter and in whether the call runs on the thread pool. After Dispose,
 * the add, query and save methods throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using QBFC16Lib;

namespace BRIBERIX.Core.QuickBooks;

/// <summary>
/// Provides functionality for creating and managing Sales Orders in QuickBooks.
/// </summary>
public class SalesOrder : IDisposable
{
    /// <summary>
    /// Opened in the constructor and owned by this instance, since Dispose disposes it. Its
    /// MessageRequest is the one request buffer that every method resets and reuses.
    /// </summary>
    private readonly Session _session;
    private List<object> _cachedSalesOrders;
    /// <summary>
    /// Set once by Dispose(bool) and checked at the start of the add, query and save methods, so
    /// they fail at once instead of using a disposed session.
    /// </summary>
    private bool _disposed;
    private readonly object _lockObject = new();

    /// <summary>
    /// Default fields to retrieve for sales orders.
    /// </summary>
    private static readonly IReadOnlyList<string> DefaultFields = new List<string> 
    { 
        "TxnID", "TimeCreated", "TimeModified", "EditSequence", "TxnNumber",
        "CustomerRef", "ClassRef", "TxnDate", "RefNumber", "BillAddress",
        "ShipAddress", "IsPending", "IsFullyReceived", "PONumber",
        "TermsRef", "DueDate", "SalesRepRef", "Subtotal", "ItemSalesTaxRef",
        "SalesTaxPercentage", "SalesTaxTotal", "AppliedAmount", "BalanceRemaining",
        "Memo", "IsPaid", "CustomerMsgRef", "IsToBePrinted", "IsToBeEmailed",
        "CustomerSalesTaxCodeRef", "Other", "ExchangeRate", "ExternalGUID",
        "SalesOrderLineRet"
    };

    /// <summary>
    /// Creates a new SalesOrder instance and connects to QuickBooks.
    /// </summary>
    /// <param name="companyFileName">Path to the QuickBooks company file</param>
    /// <param name="killExistingProcesses">Whether to close existing QuickBooks processes</param>
    /// <exception cref="ArgumentException">Thrown when companyFileName is null or empty</exception>
    public SalesOrder(string companyFileName, bool killExistingProcesses = false)
    {
        // Whitespace-only names are rejected too, before any connection is attempted.
        if (string.IsNullOrWhiteSpace(companyFileName))
            throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

        _session = new Session();
        // The connection is opened here, so a constructed instance is already connected and the
        // add and query methods need no separate open call.
        _session.OpenConnection(companyFileName, killExistingProcesses);
        // Starts empty, so the query methods fall back to the default fields until a caller
        // supplies a non-empty list.
        FieldsOverride = new List<string>();
    }

    /// <summary>
    /// Gets the default fields to retrieve for sales orders.
    /// </summary>
    public List<string> Fields => new(DefaultFields);

    /// <summary>
    /// Gets or sets custom fields to override the default fields.
    /// </summary>
    public List<string> FieldsOverride { get; set; }

    /// <summary>
    /// Gets the underlying session for QuickBooks operations.
    /// </summary>
    public Session Session => _session;

    /// <summary>
    /// Asynchronously adds a new sales order to QuickBooks.
    /// </summary>
    public async Task<string> AddAsync(
        string customerListId,
        string customerName,
        List<Dictionary<string, string>> lineItems,
        string orderNumber,
        string templateName,
        List<Tuple<string, string, string>> customFields = null,
        string salesRep = "",
        string fob = "",
        string date = "",
        string refNumber = "",
        string classString = "",
        string other = "",
        string terms = "",
        string rep = "",
        bool printLater = false,
        CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        // At least one customer identifier is required. When both are given, both ListID and
        // FullName are written to CustomerRef.
        if (string.IsNullOrEmpty(customerListId) && string.IsNullOrEmpty(customerName))
            throw new ArgumentException("Must supply either customerListId or customerName");

        // Set once the add has returned the new sales order's id.
        string? txnId = null;
        try
        {
            // Clears whatever a previous call left in the shared request, so this message holds
            // only the new add.
            _session.ResetMessageRequest();
            // The add request is the only request in this message. Its header fields below are
            // filled only for non-empty arguments, so empty strings leave those fields out of the
            // request.
            var rqHeader = _session.MessageRequest.AppendSalesOrderAddRq();
            // Always written, so a false printLater explicitly marks the order as not to be
            // printed.
            rqHeader.IsToBePrinted.SetValue(printLater);

            if (!string.IsNullOrEmpty(customerListId))
            {
                rqHeader.CustomerRef.ListID.SetValue(customerListId);
            }
            if (!string.IsNullOrEmpty(classString))
            {
                rqHeader.ClassRef.FullName.SetValue(classString);
            }
            if (!string.IsNullOrEmpty(customerName))
            {
                rqHeader.CustomerRef.FullName.SetValue(customerName);
            }
            if (!string.IsNullOrEmpty(orderNumber))
            {
                rqHeader.PONumber.SetValue(orderNumber);
            }
            if (!string.IsNullOrEmpty(other))
            {
                rqHeader.Other.SetValue(other);
            }
            if (!string.IsNullOrEmpty(terms))
            {
                // Failures while setting terms, rep, date and template are wrapped with a message
                // naming the field, and the outer catch wraps them once more.
                try
                {
                    rqHeader.TermsRef.FullName.SetValue(terms);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set terms reference", ex);
                }
            }
            if (!string.IsNullOrEmpty(rep))
            {
                try
                {
                    rqHeader.SalesRepRef.FullName.SetValue(rep);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set sales rep reference", ex);
                }
            }
            if (!string.IsNullOrEmpty(date))
            {
                try
                {
                    // DateTime.Parse uses the current culture, so a date written with two leading
                    // numbers can be read day-first or month-first depending on the machine.
                    rqHeader.TxnDate.SetValue(DateTime.Parse(date));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set transaction date", ex);
                }
            }
            if (!string.IsNullOrEmpty(fob))
            {
                rqHeader.FOB.SetValue(fob);
            }
            if (!string.IsNullOrWhiteSpace(templateName))
            {
                try
                {
                    // The template name is cleared before it is set. A blank or whitespace
                    // templateName leaves the template reference untouched.
                    rqHeader.TemplateRef.FullName.Unset();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to unset template reference", ex);
                }
                try
                {
                    rqHeader.TemplateRef.FullName.SetValue(templateName);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set template reference", ex);
                }
            }
            // rep and salesRep both write SalesRepRef.FullName. This one comes after rep, so when
            // both are given the salesRep value is written last.
            if (!string.IsNullOrEmpty(salesRep))
            {
                rqHeader.SalesRepRef.FullName.SetValue(salesRep);
            }

            // Holds the asset number to attach once the order exists. If several lines carry one,
            // each overwrites the last, so only the final non-empty value is sent.
            string asset = string.Empty;
            // A null or empty list sends an order with no lines.
            if (lineItems?.Any() ?? false)
            {
                foreach (Dictionary<string, string> li in lineItems)
                {
                    // Every dictionary adds one line. A dictionary without an item name still adds
                    // a line, which then carries only a description.
                    ISalesOrderLineAdd lineItem = rqHeader.ORSalesOrderLineAddList.Append().SalesOrderLineAdd;
                    if (li.ContainsKey("FullName") && !string.IsNullOrWhiteSpace(li["FullName"]))
                    {
                        lineItem.ItemRef.FullName.SetValue(li["FullName"]);
                        // Quantity and Price must be present and parse as doubles, in the current
                        // culture, whenever FullName is set. A missing key or a bad number throws,
                        // and the whole add fails before anything is sent.
                        lineItem.Quantity.SetValue(double.Parse(li["Quantity"]));
                        lineItem.ORRatePriceLevel.Rate.SetValue(double.Parse(li["Price"]));
                        if (li.ContainsKey("asset") && !string.IsNullOrEmpty(li["asset"]))
                        {
                            // An asset is only picked up from lines that name an item.
                            asset = li["asset"];
                        }
                    }
                    // Desc is read on every line, so each dictionary needs a Desc key; without
                    // one, the indexer throws KeyNotFoundException.
                    lineItem.Desc.SetValue(li["Desc"]);
                }
            }
            if (!string.IsNullOrEmpty(refNumber))
            {
                rqHeader.RefNumber.SetValue(refNumber);
            }

            // Execute the request
            string response = await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
            // The add response is parsed to find the new order's id. The first TxnID element in
            // the document is taken, and if none is present txnId stays null.
            XmlDocument doc = new();
            doc.LoadXml(response);
            // From here on, a failure is reported as a partial add rather than a failed one,
            // because the order already exists.
            txnId = doc.SelectSingleNode("//TxnID")?.InnerText;
            // Cleared so the second DoAction sends only the data extension requests.
            _session.ResetMessageRequest();

            // Handle asset data extension
            if (!string.IsNullOrEmpty(asset))
            {
                try
                {
                    // The asset goes into the data extension named Asset No. with owner 0. It is
                    // tied to the order by its TxnID, and to a line by the first TxnLineID element
                    // found in the add response.
                    IDataExtMod dataExtMod = _session.MessageRequest.AppendDataExtModRq();
                    dataExtMod.DataExtName.SetValue("Asset No.");
                    dataExtMod.DataExtValue.SetValue(asset);
                    dataExtMod.OwnerID.SetValue("0");
                    dataExtMod.ORListTxn.TxnDataExt.TxnDataExtType.SetValue(ENTxnDataExtType.tdetSalesOrder);
                    dataExtMod.ORListTxn.TxnDataExt.TxnID.SetValue(doc.SelectSingleNode("//TxnID")?.InnerText);
                    var lineTxnId = doc.SelectSingleNode("//TxnLineID")?.InnerText;
                    dataExtMod.ORListTxn.TxnDataExt.TxnLineID.SetValue(lineTxnId);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Failed to set asset data extension", ex);
                }
            }

            // Handle custom fields. An asset alone also comes here, so that its request is sent.
            if ((customFields?.Any() ?? false) || !string.IsNullOrEmpty(asset))
            {
                // customFields may be null when only an asset is pending. The empty collection
                // then lets the loop finish at once, and the asset request is still sent below.
                foreach (Tuple<string, string, string> customField in customFields ?? [])
                {
                    // Item1 is the data extension name and Item3 its value, and Item2 is not read.
                    // Entries with an empty value are skipped, so no request is appended for them.
                    if (string.IsNullOrEmpty(customField.Item3))
                        continue;

                    try
                    {
                        IDataExtMod dataExtMod = _session.MessageRequest.AppendDataExtModRq();
                        dataExtMod.DataExtName.SetValue(customField.Item1);
                        dataExtMod.DataExtValue.SetValue(customField.Item3);
                        dataExtMod.OwnerID.SetValue("0");
                        dataExtMod.ORListTxn.TxnDataExt.TxnDataExtType.SetValue(ENTxnDataExtType.tdetSalesOrder);
                        // Custom fields are written at order level, with no TxnLineID, against the
                        // same TxnID as the asset.
                        dataExtMod.ORListTxn.TxnDataExt.TxnID.SetValue(doc.SelectSingleNode("//TxnID")?.InnerText);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"Failed to set custom field {customField.Item1}", ex);
                    }
                }
                
                // This is the only place the appended asset and custom field requests are sent.
                response += Environment.NewLine + await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
            }

            // Runs only after every request has succeeded, so a failed add leaves the field as it
            // was.
            ClearCache();
            // The returned text is the add response, followed by a newline and the data extension
            // response when a second call was made. It is therefore a single XML document only
            // when there was no second call.
            return response;
        }
        catch (Exception ex)
        {
            // Every failure, including the InvalidOperationExceptions thrown above, is wrapped
            // once more, so callers should look at InnerException for the cause. After the add
            // has returned its id the order exists, so the error says so and a caller does not
            // add it again.
            throw new InvalidOperationException(txnId is null ? "Failed to add sales order" : $"Sales order {txnId} was added, but its asset or custom fields were not all set", ex);
        }
    }

    /// <summary>
    /// Synchronous version of AddAsync.
    /// </summary>
    public string Add(
        string customerListId,
        string customerName,
        List<Dictionary<string, string>> lineItems,
        string orderNumber,
        string templateName,
        List<Tuple<string, string, string>> customFields = null,
        string salesRep = "",
        string fob = "",
        string date = "",
        string refNumber = "",
        string classString = "",
        string other = "",
        string terms = "",
        string rep = "",
        bool printLater = false)
    {
        // Same steps and checks as AddAsync, but both DoAction calls run on the calling thread and
        // there is no cancellation token.
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        if (string.IsNullOrEmpty(customerListId) && string.IsNullOrEmpty(customerName))
            throw new ArgumentException("Must supply either customerListId or customerName");

        // Set once the add has returned the new sales order's id.
        string? txnId = null;
        try
        {
            _session.ResetMessageRequest();
            var rqHeader = _session.MessageRequest.AppendSalesOrderAddRq();
            rqHeader.IsToBePrinted.SetValue(printLater);

            if (!string.IsNullOrEmpty(customerListId))
            {
                rqHeader.CustomerRef.ListID.SetValue(customerListId);
            }
            if (!string.IsNullOrEmpty(classString))
            {
                rqHeader.ClassRef.FullName.SetValue(classString);
            }
            if (!string.IsNullOrEmpty(customerName))
            {
                rqHeader.CustomerRef.FullName.SetValue(customerName);
            }
            if (!string.IsNullOrEmpty(orderNumber))
            {
                rqHeader.PONumber.SetValue(orderNumber);
            }
            if (!string.IsNullOrEmpty(other))
            {
                rqHeader.Other.SetValue(other);
            }
            if (!string.IsNullOrEmpty(terms))
            {
                try
                {
                    rqHeader.TermsRef.FullName.SetValue(terms);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set terms reference", ex);
                }
            }
            if (!string.IsNullOrEmpty(rep))
            {
                try
                {
                    rqHeader.SalesRepRef.FullName.SetValue(rep);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set sales rep reference", ex);
                }
            }
            if (!string.IsNullOrEmpty(date))
            {
                try
                {
                    rqHeader.TxnDate.SetValue(DateTime.Parse(date));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set transaction date", ex);
                }
            }
            if (!string.IsNullOrEmpty(fob))
            {
                rqHeader.FOB.SetValue(fob);
            }
            if (!string.IsNullOrWhiteSpace(templateName))
            {
                try
                {
                    rqHeader.TemplateRef.FullName.Unset();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to unset template reference", ex);
                }
                try
                {
                    rqHeader.TemplateRef.FullName.SetValue(templateName);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set template reference", ex);
                }
            }
            if (!string.IsNullOrEmpty(salesRep))
            {
                rqHeader.SalesRepRef.FullName.SetValue(salesRep);
            }

            // As in the async version, only the last non-empty asset on a line with an item name
            // is kept.
            string asset = string.Empty;
            if (lineItems?.Any() ?? false)
            {
                foreach (Dictionary<string, string> li in lineItems)
                {
                    ISalesOrderLineAdd lineItem = rqHeader.ORSalesOrderLineAddList.Append().SalesOrderLineAdd;
                    if (li.ContainsKey("FullName") && !string.IsNullOrWhiteSpace(li["FullName"]))
                    {
                        lineItem.ItemRef.FullName.SetValue(li["FullName"]);
                        lineItem.Quantity.SetValue(double.Parse(li["Quantity"]));
                        lineItem.ORRatePriceLevel.Rate.SetValue(double.Parse(li["Price"]));
                        if (li.ContainsKey("asset") && !string.IsNullOrEmpty(li["asset"]))
                        {
                            asset = li["asset"];
                        }
                    }
                    lineItem.Desc.SetValue(li["Desc"]);
                }
            }
            if (!string.IsNullOrEmpty(refNumber))
            {
                rqHeader.RefNumber.SetValue(refNumber);
            }

            // Execute the request
            string response = _session.DoAction().ToXMLString();
            XmlDocument doc = new();
            doc.LoadXml(response);
            txnId = doc.SelectSingleNode("//TxnID")?.InnerText;
            _session.ResetMessageRequest();

            // Handle asset data extension
            if (!string.IsNullOrEmpty(asset))
            {
                try
                {
                    IDataExtMod dataExtMod = _session.MessageRequest.AppendDataExtModRq();
                    dataExtMod.DataExtName.SetValue("Asset No.");
                    dataExtMod.DataExtValue.SetValue(asset);
                    dataExtMod.OwnerID.SetValue("0");
                    dataExtMod.ORListTxn.TxnDataExt.TxnDataExtType.SetValue(ENTxnDataExtType.tdetSalesOrder);
                    dataExtMod.ORListTxn.TxnDataExt.TxnID.SetValue(doc.SelectSingleNode("//TxnID")?.InnerText);
                    var lineTxnId = doc.SelectSingleNode("//TxnLineID")?.InnerText;
                    dataExtMod.ORListTxn.TxnDataExt.TxnLineID.SetValue(lineTxnId);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Failed to set asset data extension", ex);
                }
            }

            // Handle custom fields. An asset alone also comes here, so that its request is sent.
            if ((customFields?.Any() ?? false) || !string.IsNullOrEmpty(asset))
            {
                foreach (Tuple<string, string, string> customField in customFields ?? [])
                {
                    if (string.IsNullOrEmpty(customField.Item3))
                        continue;

                    try
                    {
                        IDataExtMod dataExtMod = _session.MessageRequest.AppendDataExtModRq();
                        dataExtMod.DataExtName.SetValue(customField.Item1);
                        dataExtMod.DataExtValue.SetValue(customField.Item3);
                        dataExtMod.OwnerID.SetValue("0");
                        dataExtMod.ORListTxn.TxnDataExt.TxnDataExtType.SetValue(ENTxnDataExtType.tdetSalesOrder);
                        dataExtMod.ORListTxn.TxnDataExt.TxnID.SetValue(doc.SelectSingleNode("//TxnID")?.InnerText);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"Failed to set custom field {customField.Item1}", ex);
                    }
                }
                
                // The asset and custom field requests are sent here.
                response += Environment.NewLine + _session.DoAction().ToXMLString();
            }

            ClearCache();
            return response;
        }
        catch (Exception ex)
        {
            // As in AddAsync, the message tells a caller whether the order had already been
            // created before the failure.
            throw new InvalidOperationException(txnId is null ? "Failed to add sales order" : $"Sales order {txnId} was added, but its asset or custom fields were not all set", ex);
        }
    }

    /// <summary>
    /// Gets sales orders as a dynamic XML object.
    /// </summary>
    public dynamic GetSalesOrdersDynamic()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        // Runs the synchronous query and passes the raw response text to DynamicXml. The result is
        // typed dynamic, so member access is resolved at run time.
        return new DynamicXml(GetSalesOrdersXml());
    }

    /// <summary>
    /// Asynchronously retrieves sales orders as an XML string.
    /// </summary>
    public async Task<string> GetSalesOrdersXmlAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        // Each query replaces any request left on the shared session, so it must not overlap
        // another call on this instance.
        _session.ResetMessageRequest();
        var query = _session.MessageRequest.AppendSalesOrderQueryRq();
        query.IncludeLineItems.SetValue(true);
        
        // A non-empty FieldsOverride replaces the defaults entirely rather than being merged with
        // them. Setting FieldsOverride to null makes Any throw ArgumentNullException.
        List<string> fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
        foreach (string field in fieldsToInclude)
        {
            query.IncludeRetElementList.Add(field);
        }
        
        // Owner 0 matches the OwnerID that Add writes, so the asset number and custom fields it
        // set are requested along with each order.
        query.OwnerIDList.Add("0");
        // The token is only observed before the work starts. Once DoAction is running, cancelling
        // does not stop it.
        return await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
    }

    /// <summary>
    /// Retrieves sales orders as an XML string.
    /// </summary>
    public string GetSalesOrdersXml()
    {
        // Builds the same query as GetSalesOrdersXmlAsync and runs it on the calling thread.
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        _session.ResetMessageRequest();
        var query = _session.MessageRequest.AppendSalesOrderQueryRq();
        query.IncludeLineItems.SetValue(true);
        
        List<string> fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
        foreach (string field in fieldsToInclude)
        {
            query.IncludeRetElementList.Add(field);
        }
        
        query.OwnerIDList.Add("0");
        return _session.DoAction().ToXMLString();
    }

    /// <summary>
    /// Asynchronously retrieves sales orders from a specific year as an XML string.
    /// </summary>
    public async Task<string> GetSalesOrdersXmlWithDateParamAsync(string year, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        _session.ResetMessageRequest();
        var query = _session.MessageRequest.AppendSalesOrderQueryRq();
        query.IncludeLineItems.SetValue(true);
        // The string 01-01- plus the year gives the first of January whether the culture reads day
        // or month first. The filter is on modification date, so older orders edited in or after
        // that year are included. A non-numeric year makes Parse throw before any request is sent.
        if (!string.IsNullOrWhiteSpace(year))
            query.ORTxnNoAccountQuery.TxnFilterNoAccount.ORDateRangeFilter.ModifiedDateRangeFilter.FromModifiedDate
                .SetValue(DateTime.Parse($"01-01-{year}"), true);
        
        List<string> fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
        foreach (string field in fieldsToInclude)
        {
            query.IncludeRetElementList.Add(field);
        }
        
        query.OwnerIDList.Add("0");
        return await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
    }

    /// <summary>
    /// Retrieves sales orders from a specific year as an XML string.
    /// </summary>
    public string GetSalesOrdersXmlWithDateParam(string year)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        _session.ResetMessageRequest();
        var query = _session.MessageRequest.AppendSalesOrderQueryRq();
        query.IncludeLineItems.SetValue(true);
        // A blank year adds no filter, so the result matches GetSalesOrdersXml.
        if (!string.IsNullOrWhiteSpace(year))
            query.ORTxnNoAccountQuery.TxnFilterNoAccount.ORDateRangeFilter.ModifiedDateRangeFilter.FromModifiedDate
                .SetValue(DateTime.Parse($"01-01-{year}"), true);
        
        List<string> fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
        foreach (string field in fieldsToInclude)
        {
            query.IncludeRetElementList.Add(field);
        }
        
        query.OwnerIDList.Add("0");
        return _session.DoAction().ToXMLString();
    }

    /// <summary>
    /// Asynchronously retrieves sales orders from a specific date as an XML string.
    /// </summary>
    public async Task<string> GetSalesOrdersXmlFromDateAsync(string fromDate, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        _session.ResetMessageRequest();
        var query = _session.MessageRequest.AppendSalesOrderQueryRq();
        query.IncludeLineItems.SetValue(true);
        // fromDate is parsed in the current culture and used as a lower bound on modification
        // date, not on transaction date. A blank value means no filter.
        if (!string.IsNullOrWhiteSpace(fromDate))
            query.ORTxnNoAccountQuery.TxnFilterNoAccount.ORDateRangeFilter.ModifiedDateRangeFilter.FromModifiedDate
                .SetValue(DateTime.Parse(fromDate), true);

        List<string> fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
        foreach (string field in fieldsToInclude)
        {
            query.IncludeRetElementList.Add(field);
        }
        
        query.OwnerIDList.Add("0");
        return await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
    }

    /// <summary>
    /// Retrieves sales orders from a specific date as an XML string.
    /// </summary>
    public string GetSalesOrdersXmlFromDate(string fromDate)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        _session.ResetMessageRequest();
        var query = _session.MessageRequest.AppendSalesOrderQueryRq();
        query.IncludeLineItems.SetValue(true);
        // Same culture-dependent parsing and blank-means-unfiltered rule as the async version.
        if (!string.IsNullOrWhiteSpace(fromDate))
            query.ORTxnNoAccountQuery.TxnFilterNoAccount.ORDateRangeFilter.ModifiedDateRangeFilter.FromModifiedDate
                .SetValue(DateTime.Parse(fromDate), true);

        List<string> fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
        foreach (string field in fieldsToInclude)
        {
            query.IncludeRetElementList.Add(field);
        }
        
        query.OwnerIDList.Add("0");
        return _session.DoAction().ToXMLString();
    }

    /// <summary>
    /// Asynchronously saves the fetched sales orders as an XML file.
    /// </summary>
    public async Task SaveSalesOrdersXmlFileAsync(string filePath = null, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        try
        {
            // With no path, the file gets a new GUID name relative to the current working
            // directory, so every such call creates a fresh file. A given path that already exists
            // is overwritten.
            filePath ??= $"{Guid.NewGuid()}_salesorders.xml";
            string xml = await GetSalesOrdersXmlAsync(cancellationToken);
            await File.WriteAllTextAsync(filePath, xml, cancellationToken);
        }
        catch (Exception ex)
        {
            // Query and write errors are wrapped alike, so the cause is in InnerException.
            throw new InvalidOperationException("Failed to save sales orders XML file", ex);
        }
    }

    /// <summary>
    /// Saves the fetched sales orders as an XML file.
    /// </summary>
    public void SaveSalesOrdersXmlFile(string filePath = null)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SalesOrder));
        
        try
        {
            filePath ??= $"{Guid.NewGuid()}_salesorders.xml";
            // The query runs before the file is opened, so a failed query leaves no file behind.
            File.WriteAllText(filePath, GetSalesOrdersXml());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to save sales orders XML file", ex);
        }
    }

    /// <summary>
    /// Clears the cached sales orders data.
    /// </summary>
    public void ClearCache()
    {
        // Called by Add and AddAsync after a successful add.
        _cachedSalesOrders = null;
    }

    public void Dispose()
    {
        // Follows the standard dispose pattern. Because of the flag checked below, repeated calls
        // do nothing.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second call returns here, so the session is disposed at most once.
        if (_disposed) return;

        if (disposing)
        {
            // The session is only disposed on the explicit Dispose path, not when disposing is
            // false.
            _session?.Dispose();
        }

        // Set even when disposing is false, so later calls to the add, query and save methods
        // throw.
        _disposed = true;
    }
}
