using QBFC16Lib;
using System.Dynamic;
using System.Xml;

namespace BRIBERIX.Core.QuickBooks;
/// <summary>
/// Provides functionality to interact with and manage invoice records in QuickBooks via the QBFC SDK.
/// </summary>
/// <remarks>The Invoice class enables retrieval, creation, and deletion of invoice transactions in a QuickBooks
/// company file. It supports customizing the fields returned in invoice queries, and allows adding invoices with line
/// items, custom fields, and other transaction details. All COM objects are managed internally to ensure proper
/// resource cleanup. This class is suitable for applications that require automated access to QuickBooks invoice data,
/// such as accounting integrations or reporting tools. Thread safety is provided for cached queries, but callers
/// should synchronize access if modifying shared state. Always dispose of instances to release QuickBooks
/// resources.</remarks>
public class Invoice : IDisposable
{
    private readonly Session _session;
    private static readonly IReadOnlyList<string> DefaultFields = new List<string>
    {
        "TxnID", "TimeCreated", "TimeModified", "EditSequence", "TxnNumber",
        "CustomerRef", "ClassRef", "ARAccountRef", "TemplateRef", "TxnDate",
        "RefNumber", "BillAddress", "ShipAddress", "IsPending", "IsFinanceCharge",
        "PONumber", "TermsRef", "DueDate", "SalesRepRef", "Subtotal",
        "ItemSalesTaxRef", "SalesTaxPercentage", "SalesTaxTotal", "AppliedAmount",
        "BalanceRemaining", "Memo", "IsPaid", "CustomerMsgRef", "IsToBeEmailed",
        "CustomerSalesTaxCodeRef", "Other", "ExchangeRate", "ExternalGUID",
        "InvoiceLineRet"
    };

    private List<string>? _fields;
    /// <summary>
    /// Holds the result of GetInvoices until an add, a delete or ClearCache sets it back to null.
    /// </summary>
    private List<object>? _cachedInvoices;
    private bool _disposed;
    private readonly object _lockObject = new();

    /// <summary>
    /// Initializes a new instance of the Invoice class and establishes a connection to the specified QuickBooks
    /// company file.
    /// </summary>
    /// <param name="companyFileName">The full path to the QuickBooks company file (.QBW) to open. Cannot be null, empty, or consist only of white-space
    /// characters.</param>
    /// <param name="killExistingProcesses">Specifies whether to terminate any existing QuickBooks processes that access the specified company file
    /// before opening the connection. Set to <see langword="true"/> to force closure of other instances; otherwise,
    /// <see langword="false"/>.</param>
    /// <exception cref="ArgumentException">Thrown if <paramref name="companyFileName"/> is null, empty, or consists only of white-space characters.</exception>
    public Invoice(string companyFileName, bool killExistingProcesses = false)
    {
        if (string.IsNullOrWhiteSpace(companyFileName))
            throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

        _session = new Session();
        // The connection is opened as part of construction, so every instance holds an open
        // session until it is disposed.
        _session.OpenConnection(companyFileName, killExistingProcesses);
        FieldsOverride = [];
    }

    /// <summary>
    /// Gets or sets the list of fields associated with this instance.
    /// </summary>
    /// <remarks>If the value is not set or is assigned <see langword="null"/>, the property defaults to a
    /// new list containing a set of predefined field names.</remarks>
    public List<string> Fields
    {
        get
        {
            if (_fields is null)
            {
                // A copy is made so that edits to Fields never change the shared static default
                // list.
                _fields = [.. DefaultFields];
            }
            return _fields;
        }
        // Assigning null restores a fresh copy of the defaults instead of storing null.
        set => _fields = value ?? [.. DefaultFields];
    }

    /// <summary>
    /// Gets or sets the list of field names that will override the default fields used in queries.
    /// </summary>
    public List<string> FieldsOverride { get; set; }

    /// <summary>
    /// Gets the current session associated with the application.
    /// </summary>
    public Session Session => _session;

    /// <summary>
    /// Asynchronously deletes a transaction identified by the specified transaction identifier from the associated
    /// data store.
    /// </summary>
    /// <param name="txnId">The unique identifier of the transaction to delete. Cannot be null, empty, or consist only of white-space
    /// characters.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous delete operation.</param>
    /// <returns>A task that represents the asynchronous delete operation. The task result contains the response returned by
    /// the deletion request.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed when this method is called.</exception>
    /// <exception cref="ArgumentException">Thrown if the transaction identifier is null, empty, or consists only of white-space characters.</exception>
    public async Task<string> DeleteAsync(string txnId, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));
        if (string.IsNullOrWhiteSpace(txnId))
            throw new ArgumentException("Transaction ID cannot be null or empty", nameof(txnId));

        try
        {
            // The session's message request is shared by every operation of this instance.
            // Resetting it keeps requests from earlier calls from being sent again.
            _session.ResetMessageRequest();
            ITxnDel ciItemDel = _session.MessageRequest.AppendTxnDelRq();
            ciItemDel.TxnID.SetValue(txnId);
            ciItemDel.TxnDelType.SetValue(ENTxnDelType.tdtInvoice);
            // The token is only observed before the delegate starts. Once DoAction is running it
            // completes regardless of cancellation.
            var response = await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
            // Any cached invoice list may still hold the deleted invoice, so it is dropped.
            ClearCache();
            return response;
        }
        catch (Exception ex)
        {
            // Failures from the SDK call are wrapped with the TxnID. Argument and dispose checks
            // run before the try, so they surface unwrapped.
            throw new InvalidOperationException($"Failed to delete invoice with TxnID: {txnId}", ex);
        }
    }

    /// <summary>
    /// Deletes the transaction identified by the specified transaction ID.
    /// </summary>
    /// <param name="txnId">The unique identifier of the transaction to delete. Cannot be null, empty, or consist only of white-space
    /// characters.</param>
    /// <returns>A string containing the XML response from the transaction deletion operation.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="txnId"/> is null, empty, or consists only of white-space characters.</exception>
    public string Delete(string txnId)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));
        if (string.IsNullOrWhiteSpace(txnId))
            throw new ArgumentException("Transaction ID cannot be null or empty", nameof(txnId));

        try
        {
            // The session's message request is shared, so it is reset before building this delete
            // request.
            _session.ResetMessageRequest();
            ITxnDel ciItemDel = _session.MessageRequest.AppendTxnDelRq();
            ciItemDel.TxnID.SetValue(txnId);
            ciItemDel.TxnDelType.SetValue(ENTxnDelType.tdtInvoice);
            var response = _session.DoAction().ToXMLString();
            // Any cached invoice list may still hold the deleted invoice, so it is dropped.
            ClearCache();
            return response;
        }
        catch (Exception ex)
        {
            // Failures from the SDK call are wrapped with the TxnID. Argument and dispose checks
            // run before the try, so they surface unwrapped.
            throw new InvalidOperationException($"Failed to delete invoice with TxnID: {txnId}", ex);
        }
    }

    /// <summary>
    /// Adds a new invoice asynchronously using the specified customer and transaction details.
    /// </summary>
    /// <remarks>After the invoice is added, the cache is cleared to ensure data consistency. If custom fields
    /// are provided, they are added to the invoice as well.</remarks>
    /// <param name="customerListId">The unique identifier of the customer for whom the invoice is being created. Cannot be null or empty.</param>
    /// <param name="lineItems">A list of dictionaries, each representing a line item on the invoice. Each dictionary should include keys such as
    /// "FullName", "Quantity", "Price", and "Desc". Cannot be null or empty.</param>
    /// <param name="purchaseOrderNumber">An optional purchase order number to associate with the invoice. Defaults to an empty string.</param>
    /// <param name="invoiceTemplateListId">An optional unique identifier for the invoice template to use. Defaults to an empty string.</param>
    /// <param name="customFields">An optional list of custom fields to include with the invoice. In each tuple the first item is the
    /// custom field name and the third item is its value. If <see langword="null"/>, no custom fields are added.</param>
    /// <param name="salesRep">An optional sales representative name to associate with the invoice. Defaults to an empty string.</param>
    /// <param name="fob">An optional F.O.B. (Free On Board) value for the invoice. Defaults to an empty string.</param>
    /// <param name="date">An optional date for the invoice, in a string format that can be parsed as a date. If empty or not
    /// parseable, no transaction date is set.</param>
    /// <param name="isToBeMailed">A value indicating whether the invoice should be emailed to the customer. Set to <see langword="true"/> to
    /// mark the invoice to be emailed; otherwise, <see langword="false"/>.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A string containing the result of the invoice addition operation, typically including transaction
    /// details or an error message if the operation fails.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed when this method is called.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="customerListId"/> is null or empty, or if <paramref name="lineItems"/> is null or
    /// contains no items.</exception>
    /// <exception cref="InvalidOperationException">Thrown if the invoice could not be added due to an unexpected error during the operation,
    /// or if a custom field could not be set on the added invoice; the message then names its TxnID.</exception>
    public async Task<string> AddAsync(
        string customerListId,
        List<Dictionary<string, string>> lineItems,
        string purchaseOrderNumber = "",
        string invoiceTemplateListId = "",
        List<Tuple<string, string, string>>? customFields = null,
        string salesRep = "",
        string fob = "",
        string date = "",
        bool isToBeMailed = false,
        CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));
        if (string.IsNullOrWhiteSpace(customerListId))
            throw new ArgumentException("Customer ListID cannot be null or empty", nameof(customerListId));
        if (lineItems is null || !lineItems.Any())
            throw new ArgumentException("Line items cannot be null or empty", nameof(lineItems));

        // Set once the add has returned the new invoice's id.
        string? txnId = null;
        try
        {
            // The shared message request is reset, so only this add request is sent.
            _session.ResetMessageRequest();
            var invoiceAdd = _session.MessageRequest.AppendInvoiceAddRq();
            invoiceAdd.CustomerRef.ListID.SetValue(customerListId);

            if (!string.IsNullOrWhiteSpace(purchaseOrderNumber))
            {
                invoiceAdd.PONumber.SetValue(purchaseOrderNumber);
            }

            if (!string.IsNullOrWhiteSpace(date))
            {
                // A date that does not parse is ignored, so QuickBooks applies its own default
                // transaction date.
                if (DateTime.TryParse(date, out DateTime parsedDate))
                {
                    invoiceAdd.TxnDate.SetValue(parsedDate);
                }
            }

            // This flag is always sent, so false is stated explicitly rather than left to the
            // company default.
            invoiceAdd.IsToBeEmailed.SetValue(isToBeMailed);

            if (!string.IsNullOrWhiteSpace(fob))
            {
                invoiceAdd.FOB.SetValue(fob);
            }

            foreach (var lineItem in lineItems)
            {
                // A line item without a usable FullName is skipped rather than rejected. If every
                // item is skipped, the request is sent with no lines even though lineItems was
                // non-empty.
                if (!lineItem.ContainsKey("FullName") || string.IsNullOrWhiteSpace(lineItem["FullName"]))
                {
                    continue;
                }

                var invoiceLineAdd = invoiceAdd.ORInvoiceLineAddList.Append().InvoiceLineAdd;
                invoiceLineAdd.ItemRef.FullName.SetValue(lineItem["FullName"]);

                // Quantity is parsed with the current culture. A value that does not parse is left
                // off the line instead of raising an error.
                if (lineItem.ContainsKey("Quantity") && !string.IsNullOrEmpty(lineItem["Quantity"]) &&
                    double.TryParse(lineItem["Quantity"], out var quantity))
                {
                    invoiceLineAdd.Quantity.SetValue(quantity);
                }

                // A Price that is null or does not parse leaves the rate unset. TryParse returns
                // false for null.
                if (lineItem.ContainsKey("Price") && double.TryParse(lineItem["Price"], out var price))
                {
                    invoiceLineAdd.ORRatePriceLevel.Rate.SetValue(price);
                }

                // Desc is written whenever the key exists, even when its value is empty.
                if (lineItem.ContainsKey("Desc"))
                {
                    invoiceLineAdd.Desc.SetValue(lineItem["Desc"]);
                }
            }

            if (!string.IsNullOrWhiteSpace(invoiceTemplateListId))
            {
                invoiceAdd.TemplateRef.ListID.SetValue(invoiceTemplateListId);
            }

            if (!string.IsNullOrWhiteSpace(salesRep))
            {
                invoiceAdd.SalesRepRef.FullName.SetValue(salesRep);
            }

            // The token is only observed before the delegate starts. A request already sent to
            // QuickBooks is not stopped by cancellation.
            var response = await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
            // The cache is cleared right after the add and before the custom field requests. A
            // later failure in those requests still leaves the cache cleared.
            ClearCache();

            if (customFields is not null && customFields.Any())
            {
                var doc = new XmlDocument();
                doc.LoadXml(response);
                // The first TxnID anywhere in the add response is taken as the new invoice's id.
                // Custom fields can only be written after the add, because the invoice must exist
                // and this id is only known from the response.
                txnId = doc.SelectSingleNode("//TxnID")?.InnerText;

                // If the add response holds no TxnID, the custom fields are skipped silently and
                // the add response is returned on its own.
                if (!string.IsNullOrEmpty(txnId))
                {
                    foreach (var customField in customFields)
                    {
                        // Each custom field goes out as its own request, so the message request is
                        // reset on every pass. Without the reset, earlier modify requests would be
                        // sent again.
                        _session.ResetMessageRequest();
                        var dataExtMod = _session.MessageRequest.AppendDataExtModRq();
                        dataExtMod.DataExtName.SetValue(customField.Item1);
                        dataExtMod.DataExtValue.SetValue(customField.Item3);
                        dataExtMod.OwnerID.SetValue("0");
                        dataExtMod.ORListTxn.TxnDataExt.TxnDataExtType.SetValue(ENTxnDataExtType.tdetInvoice);
                        dataExtMod.ORListTxn.TxnDataExt.TxnID.SetValue(txnId);
                        // The responses are joined with newlines. With custom fields present, the
                        // returned string is several XML documents in a row, not one parseable
                        // document.
                        response += Environment.NewLine + await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
                    }
                }
            }

            return response;
        }
        catch (Exception ex)
        {
            // After the add has returned its id the invoice exists, so the error says so and a
            // caller does not add it again.
            throw new InvalidOperationException(txnId is null ? "Failed to add invoice" : $"Invoice {txnId} was added, but its custom fields were not all set", ex);
        }
    }

    /// <summary>
    /// Adds a new invoice with the specified customer, line items, and optional details.
    /// </summary>
    /// <param name="customerListId">The unique identifier of the customer for whom the invoice is created. Cannot be null or empty.</param>
    /// <param name="lineItems">A list of line items to include on the invoice. Each item is represented as a dictionary of field-value pairs. At
    /// least one line item is required.</param>
    /// <param name="purchaseOrderNumber">The optional purchase order number to associate with the invoice. Can be an empty string if not applicable.</param>
    /// <param name="invoiceTemplateListId">The optional unique identifier for the invoice template to use. Can be an empty string to use the default
    /// template.</param>
    /// <param name="customFields">An optional list of custom fields to include with the invoice. In each tuple the first item is the
    /// field name and the third item is its value.</param>
    /// <param name="salesRep">The optional name of the sales representative associated with the invoice.</param>
    /// <param name="fob">The optional F.O.B. (free on board) information for the invoice.</param>
    /// <param name="date">The optional date to assign to the invoice. If omitted or not parseable, no transaction date is set.</param>
    /// <param name="isToBeMailed">true to mark the invoice to be emailed to the customer; otherwise, false.</param>
    /// <returns>A string containing the response from the QuickBooks API, typically in XML format, which includes the result of
    /// the invoice creation operation.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the invoice operation is attempted after the object has been disposed.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="customerListId"/> is null or empty, or if <paramref name="lineItems"/> is null or
    /// contains no items.</exception>
    public string Add(
        string customerListId,
        List<Dictionary<string, string>> lineItems,
        string purchaseOrderNumber = "",
        string invoiceTemplateListId = "",
        List<Tuple<string, string, string>>? customFields = null,
        string salesRep = "",
        string fob = "",
        string date = "",
        bool isToBeMailed = false)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));
        if (string.IsNullOrWhiteSpace(customerListId))
            throw new ArgumentException("Customer ListID cannot be null or empty", nameof(customerListId));
        if (lineItems is null || !lineItems.Any())
            throw new ArgumentException("Line items cannot be null or empty", nameof(lineItems));

        // Set once the add has returned the new invoice's id.
        string? txnId = null;
        try
        {
            _session.ResetMessageRequest();
            var invoiceAdd = _session.MessageRequest.AppendInvoiceAddRq();
            invoiceAdd.CustomerRef.ListID.SetValue(customerListId);

            if (!string.IsNullOrWhiteSpace(purchaseOrderNumber))
            {
                invoiceAdd.PONumber.SetValue(purchaseOrderNumber);
            }

            if (!string.IsNullOrWhiteSpace(date))
            {
                // A date that does not parse is ignored, so no TxnDate is sent.
                if (DateTime.TryParse(date, out DateTime parsedDate))
                {
                    invoiceAdd.TxnDate.SetValue(parsedDate);
                }
            }

            // This flag is always sent, so false is stated explicitly.
            invoiceAdd.IsToBeEmailed.SetValue(isToBeMailed);

            if (!string.IsNullOrWhiteSpace(fob))
            {
                invoiceAdd.FOB.SetValue(fob);
            }

            foreach (var lineItem in lineItems)
            {
                // A line item without a usable FullName is skipped rather than rejected. If every
                // item is skipped, the request is sent with no lines.
                if (!lineItem.ContainsKey("FullName") || string.IsNullOrWhiteSpace(lineItem["FullName"]))
                {
                    continue;
                }

                var invoiceLineAdd = invoiceAdd.ORInvoiceLineAddList.Append().InvoiceLineAdd;
                invoiceLineAdd.ItemRef.FullName.SetValue(lineItem["FullName"]);

                if (lineItem.ContainsKey("Quantity") && !string.IsNullOrEmpty(lineItem["Quantity"]) &&
                    double.TryParse(lineItem["Quantity"], out var quantity))
                {
                    invoiceLineAdd.Quantity.SetValue(quantity);
                }

                // A Price that is null or does not parse leaves the rate unset.
                if (lineItem.ContainsKey("Price") && double.TryParse(lineItem["Price"], out var price))
                {
                    invoiceLineAdd.ORRatePriceLevel.Rate.SetValue(price);
                }

                if (lineItem.ContainsKey("Desc"))
                {
                    invoiceLineAdd.Desc.SetValue(lineItem["Desc"]);
                }
            }

            if (!string.IsNullOrWhiteSpace(invoiceTemplateListId))
            {
                invoiceAdd.TemplateRef.ListID.SetValue(invoiceTemplateListId);
            }

            if (!string.IsNullOrWhiteSpace(salesRep))
            {
                invoiceAdd.SalesRepRef.FullName.SetValue(salesRep);
            }

            var response = _session.DoAction().ToXMLString();
            ClearCache();

            if (customFields is not null && customFields.Any())
            {
                var doc = new XmlDocument();
                doc.LoadXml(response);
                // The first TxnID anywhere in the add response is taken as the new invoice's id.
                // Custom fields need this id, so they are written only after the add.
                txnId = doc.SelectSingleNode("//TxnID")?.InnerText;

                if (!string.IsNullOrEmpty(txnId))
                {
                    foreach (var customField in customFields)
                    {
                        // Each custom field goes out as its own request, so the message request is
                        // reset on every pass. Without the reset, earlier requests would be
                        // resent.
                        _session.ResetMessageRequest();
                        var dataExtMod = _session.MessageRequest.AppendDataExtModRq();
                        dataExtMod.DataExtName.SetValue(customField.Item1);
                        dataExtMod.DataExtValue.SetValue(customField.Item3);
                        dataExtMod.OwnerID.SetValue("0");
                        dataExtMod.ORListTxn.TxnDataExt.TxnDataExtType.SetValue(ENTxnDataExtType.tdetInvoice);
                        dataExtMod.ORListTxn.TxnDataExt.TxnID.SetValue(txnId);
                        // The responses are joined with newlines. With custom fields present, the
                        // returned string is several XML documents in a row, not one parseable
                        // document.
                        response += Environment.NewLine + _session.DoAction().ToXMLString();
                    }
                }
            }

            return response;
        }
        catch (Exception ex)
        {
            // After the add has returned its id the invoice exists, so the error says so and a
            // caller does not add it again.
            throw new InvalidOperationException(txnId is null ? "Failed to add invoice" : $"Invoice {txnId} was added, but its custom fields were not all set", ex);
        }
    }

    /// <summary>
    /// Immediately releases all resources used by the current instance and suppresses finalization by the garbage
    /// collector.
    /// </summary>
    /// <remarks>After calling Dispose, the object should not be used. This method is idempotent; subsequent
    /// calls have no effect. Use this method to ensure prompt cleanup of unmanaged resources when the instance is no
    /// longer needed.</remarks>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Retrieves all invoice information in a dynamic format.
    /// </summary>
    /// <returns>A dynamic object containing invoice information.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the associated Invoice object has already been disposed.</exception>
    public object GetInvoiceDynamic()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));
        // Every call runs a fresh, unfiltered query. This method does not read or fill the cache.
        return new DynamicXml(GetInvoicesXml());
    }
    /// <summary>
    /// Retrieves a list of invoice records from the data source.
    /// </summary>
    /// <remarks>The returned list is cached after the first invocation to optimize performance for repeated
    /// calls. This method is thread-safe. To ensure the latest data, call ClearCache() before invoking this method
    /// again.</remarks>
    /// <returns>A list of objects representing invoices. The list is cached after the first call; subsequent calls return the
    /// cached data unless the cache is cleared.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the method is called after the object has been disposed.</exception>
    /// <exception cref="InvalidOperationException">Thrown if the invoice data cannot be retrieved from the data source.</exception>
    public List<object> GetInvoices()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));
        // The first null check avoids taking the lock once the cache is filled. The second check
        // inside the lock keeps two threads from both running the query.
        if (_cachedInvoices is null)
        {
            lock (_lockObject)
            {
                if (_cachedInvoices is null)
                {
                    // The list is filled before it is assigned, so a thread that finds the field
                    // non-null without the lock only ever sees the whole list.
                    List<object> invoices = [];
                    try
                    {
                        // The query runs on the calling thread while the lock is held. Other
                        // callers of GetInvoices wait for it to finish.
                        dynamic response = GetInvoiceDynamic();
                        foreach (var invoice in response.InvoiceRet)
                        {
                            invoices.Add(invoice);
                        }
                        _cachedInvoices = invoices;
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("Failed to retrieve invoices", ex);
                    }
                }
            }
        }
        return _cachedInvoices;
    }

    /// <summary>
    /// Asynchronously retrieves all invoice records from the data source.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of invoice objects
    /// retrieved from the data source. The list will be empty if no invoices are available.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the operation is attempted after the underlying resources have been disposed.</exception>
    /// <exception cref="OperationCanceledException">Thrown if the operation is cancelled via the provided cancellation token.</exception>
    /// <exception cref="InvalidOperationException">Thrown if an error occurs while retrieving invoices from the data source.</exception>
    public async Task<List<object>> GetInvoicesAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));
        var invoices = new List<object>();
        try
        {
            // The query and XML parsing run synchronously on the calling thread. Only the walk
            // over the results is moved to the thread pool, and the cache is neither read nor
            // filled here.
            dynamic response = GetInvoiceDynamic();
            await Task.Run(() =>
            {
                foreach (var invoice in response.InvoiceRet)
                {
                    // Cancellation is checked once per invoice, so a cancel stops the copy
                    // partway. The partial list is never returned, because the exception
                    // propagates.
                    cancellationToken.ThrowIfCancellationRequested();
                    lock (invoices)
                    {
                        invoices.Add(invoice);
                    }
                }
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to retrieve invoices asynchronously", ex);
        }
        return invoices;
    }

    /// <summary>
    /// Retrieves the XML data of a single invoice for the entity with the specified list identifier.
    /// </summary>
    /// <param name="listID">The list identifier of the entity whose invoice is retrieved. Must not be null, empty, or consist only of white-space
    /// characters.</param>
    /// <returns>A string containing the XML response of the invoice query for the specified list identifier.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the method is called after the object has been disposed.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="listID"/> is null, empty, or consists only of white-space characters.</exception>
    public string GetInvoiceXmlByListID(string listID)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));
        if (string.IsNullOrWhiteSpace(listID))
            throw new ArgumentException("ListID cannot be null or empty", nameof(listID));

        _session.ResetMessageRequest();
        var invoiceQuery = _session.MessageRequest.AppendInvoiceQueryRq();
        // Only one invoice is requested for the customer. If the customer has several invoices,
        // the rest are not returned.
        invoiceQuery.ORInvoiceQuery.InvoiceFilter.MaxReturned.SetValue(1);
        invoiceQuery.ORInvoiceQuery.InvoiceFilter.EntityFilter.OREntityFilter.ListIDList.Add(listID);

        // An empty FieldsOverride falls back to Fields. The constructor sets FieldsOverride to an
        // empty list, so queries use the default field list until a caller adds names to the
        // override.
        var fields = FieldsOverride.Any() ? FieldsOverride : Fields;
        foreach (var field in fields)
        {
            invoiceQuery.IncludeRetElementList.Add(field);
        }

        // Owner "0" asks the query to also return custom field values stored under that owner. It
        // matches the OwnerID written by Add and AddAsync.
        invoiceQuery.OwnerIDList.Add("0");
		return _session.DoAction().ToXMLString();
    }

    /// <summary>
    /// Retrieves an XML string containing invoice data, optionally filtered by year.
    /// </summary>
    /// <param name="year">An optional four-digit year used to filter invoices by their modified date. If specified, only invoices modified on
    /// or after January 1st of the given year are included; otherwise, all invoices are returned.</param>
    /// <returns>A string containing XML data representing the invoices that match the specified filter criteria.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the method is called after the object has been disposed.</exception>
    public string GetInvoicesXml(string year = "")
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Invoice));

        _session.ResetMessageRequest();
        var invoiceQuery = _session.MessageRequest.AppendInvoiceQueryRq();

        if (!string.IsNullOrWhiteSpace(year))
        {
            // The year is parsed with the current culture. Day and month are both "01", so "2023"
            // becomes January 1, 2023 under either day-month order. A year that does not parse is
            // ignored, and every invoice is returned.
            if (DateTime.TryParse("01-01-" + year, out DateTime beginDate))
            {
                invoiceQuery.ORInvoiceQuery.InvoiceFilter.ORDateRangeFilter.ModifiedDateRangeFilter.FromModifiedDate.SetValue(beginDate, true);
            }
        }

        // An empty FieldsOverride falls back to Fields, which starts as a copy of the default
        // list.
        var fields = FieldsOverride.Any() ? FieldsOverride : Fields;
        foreach (var field in fields)
        {
            invoiceQuery.IncludeRetElementList.Add(field);
        }

        invoiceQuery.OwnerIDList.Add("0");
        return _session.DoAction().ToXMLString();
    }

    /// <summary>
    /// Clears the cached invoices.
    /// </summary>
    public void ClearCache() => _cachedInvoices = null;

    /// <summary>
    /// Releases the unmanaged resources used by the Invoice and optionally releases the managed resources.
    /// </summary>
    /// <remarks>Call this method from your class's Dispose method to release unmanaged resources such as COM
    /// objects held by the Invoice instance. After calling this method, the Invoice instance should no longer be
    /// used.</remarks>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls return here, which makes Dispose safe to call more than once.
        if (_disposed) return;
        if (disposing)
        {
            // The instance created this session in its constructor, so it disposes of it. Callers
            // that used the Session property must not use it after this point.
            _session?.Dispose();
        }
        _disposed = true;
    }
}
