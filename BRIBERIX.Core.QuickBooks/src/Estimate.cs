/*
 * Creates and reads QuickBooks estimates through the QBFC session opened when the object is built,
 * against the given company file. Each request method resets that one shared session message
 * request, appends a single estimate add or query, runs it with DoAction and gets the response as
 * XML. Query results can be returned as raw XML, as a DynamicXml object, or as a list of the
 * EstimateRet entries inside it. Add and AddAsync also append the response to a log file and
 * return the new TxnID. The async variants run the blocking DoAction call on the thread pool. Once
 * Dispose has run, the request methods throw ObjectDisposedException.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QBFC16Lib;

namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// Represents a way to query info from QuickBooks.
    /// </summary>
    public class Estimate : IDisposable
    {
        #region Private Members

        /// <summary>
        /// One session serves the whole lifetime of the object, and every request resets its
        /// message request first, so only one request can be built on it at a time.
        /// </summary>
        private readonly Session _session;
        private List<object>? _cachedEstimates;
        /// <summary>
        /// Set once by Dispose(bool) and checked at the start of each request method.
        /// </summary>
        private bool _disposed;
        private readonly object _lockObject = new object();

        /// <summary>
        /// Element names passed to IncludeRetElementList whenever FieldsOverride is empty; Fields
        /// hands out a new copy each time, so callers cannot change this list.
        /// </summary>
        private static readonly IReadOnlyList<string> DefaultFields = new List<string>
        {
            "TxnID", "TimeCreated", "TimeModified", "EditSequence", "TxnNumber",
            "CustomerRef", "ClassRef", "TemplateRef", "TxnDate", "RefNumber",
            "BillAddress", "ShipAddress", "IsActive", "PONumber", "TermsRef",
            "DueDate", "SalesRepRef", "Subtotal", "ItemSalesTaxRef", "SalesTaxPercentage",
            "SalesTaxTotal", "AppliedAmount", "BalanceRemaining", "Memo", "IsPaid",
            "CustomerMsgRef", "IsToBePrinted", "IsToBeEmailed", "CustomerSalesTaxCodeRef",
            "Other", "ExchangeRate", "EstimateLineRet"
        };

        #endregion

        #region Constants

        /// <summary>
        /// These are the dictionary keys that Add and AddAsync read from each line item; a
        /// dictionary holding the TaxID key is used for the estimate-level sales tax item instead
        /// of becoming a line.
        /// </summary>
        public const string ESTIMATE_LINEITEM_DESCRIPTION = "Desc";
        public const string ESTIMATE_LINEITEM_FULLNAME = "FullName";
        public const string ESTIMATE_LINEITEM_LISTID = "ListID";
        public const string ESTIMATE_LINEITEM_PRICE = "Price";
        public const string ESTIMATE_LINEITEM_QUANTITY = "Quantity";
        public const string ESTIMATE_LINEITEM_TAXID = "TaxID";
        /// <summary>
        /// A relative path, so the log lands in the process's current working directory; entries
        /// are appended and the file is never truncated here.
        /// </summary>
        private const string ESTIMATE_LOGFILE = "_estimate_cw.log";

        #endregion

        #region Constructor

        /// <summary>
        /// Throws ArgumentException for a null, empty or whitespace file name before any connection
        /// is attempted.
        /// </summary>
        public Estimate(string companyFileName)
        {
            if (string.IsNullOrWhiteSpace(companyFileName))
                throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

            _session = new Session();
            // The connection is opened here, once; an exception from OpenConnection leaves the
            // constructor and no Estimate is returned.
            _session.OpenConnection(companyFileName, false);
            // Starts empty, so queries use DefaultFields until a caller assigns a non-empty list.
            FieldsOverride = new List<string>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Get the default fields list
        /// </summary>
        public List<string> Fields => new(DefaultFields);

        /// <summary>
        /// Array of field names to request.
        /// </summary>
        public List<string> FieldsOverride { get; set; }

        /// <summary>
        /// Gets the QuickBooks session.
        /// </summary>
        public Session Session => _session;

        #endregion

        #region Public Methods
        
        /// <summary>
        /// Adds an estimate asynchronously
        /// </summary>
        /// <param name="customerListId"></param>
        /// <param name="lineItems"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task<string> AddAsync(string customerListId, List<Dictionary<string, string>> lineItems, CancellationToken cancellationToken = default)
        {
            // Validation throws directly, before the try block, so these exceptions reach the
            // caller unwrapped.
            if (_disposed)
                throw new ObjectDisposedException(nameof(Estimate));

            if (string.IsNullOrWhiteSpace(customerListId))
                throw new ArgumentException("Customer List ID cannot be null or empty", nameof(customerListId));

            if (lineItems == null || !lineItems.Any())
                throw new ArgumentException("Line items cannot be null or empty", nameof(lineItems));

            try
            {
                // Clears any earlier request so the estimate add is the only request sent by
                // DoAction.
                _session.ResetMessageRequest();
                IEstimateAdd estimateAdd = _session.MessageRequest.AppendEstimateAddRq();
                estimateAdd.CustomerRef.ListID.SetValue(customerListId);

                // Deal with our hacked in TaxID if one exists
                Dictionary<string, string>? taxItem = lineItems.FirstOrDefault(v => v.ContainsKey(ESTIMATE_LINEITEM_TAXID));
                // Only the first dictionary with a TaxID key counts; e.g. items
                // [{TaxID:"80000001-123"}, {FullName:"Labor"}] set the sales tax item to that
                // ListID and produce one line. A blank TaxID value sets nothing.
                if (taxItem is not null && !string.IsNullOrWhiteSpace(taxItem[ESTIMATE_LINEITEM_TAXID]))
                {
                    estimateAdd.ItemSalesTaxRef.ListID.SetValue(taxItem[ESTIMATE_LINEITEM_TAXID]);
                }

                // Now, and do all other line items!
                foreach (var lineItem in lineItems.Where(li => !li.ContainsKey(ESTIMATE_LINEITEM_TAXID)))
                {
                    // Every dictionary without a TaxID key becomes one estimate line; dictionaries
                    // with the key, even with a blank value, never become lines.
                    IEstimateLineAdd estimateLineAdd = estimateAdd.OREstimateLineAddList.Append().EstimateLineAdd;

                    // FullName and ListID are checked independently, so both may be set on the
                    // same ItemRef.
                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_FULLNAME, out string? fullName) && !string.IsNullOrWhiteSpace(fullName))
                    {
                        estimateLineAdd.ItemRef.FullName.SetValue(fullName);
                    }

                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_LISTID, out string? listId) && !string.IsNullOrWhiteSpace(listId))
                    {
                        estimateLineAdd.ItemRef.ListID.SetValue(listId);
                    }

                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_QUANTITY, out string? quantity) && !string.IsNullOrWhiteSpace(quantity))
                    {
                        // TryParse uses the current culture; a value it cannot parse, such as
                        // "abc", leaves Quantity unset rather than failing the add.
                        if (double.TryParse(quantity, out double qty))
                        {
                            estimateLineAdd.Quantity.SetValue(qty);
                        }
                    }

                    // Price is written to the line's Rate; as with Quantity, an unparseable value
                    // is skipped.
                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_PRICE, out string? price) && !string.IsNullOrWhiteSpace(price))
                    {
                        if (double.TryParse(price, out double priceValue))
                        {
                            estimateLineAdd.ORRate.Rate.SetValue(priceValue);
                        }
                    }

                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_DESCRIPTION, out string? description) && !string.IsNullOrWhiteSpace(description))
                    {
                        estimateLineAdd.Desc.SetValue(description);
                    }
                }

                // Only the blocking DoAction call runs on the thread pool; the token is passed to
                // Task.Run.
                string response = await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
                // The cache is cleared as soon as a response arrives, before the response is
                // checked, so it is cleared even when the add did not succeed.
                ClearCache();

                // Each log entry is the customer ListID on one line followed by the full response
                // XML.
                await File.AppendAllTextAsync(ESTIMATE_LOGFILE, customerListId + Environment.NewLine + response + Environment.NewLine, cancellationToken);
                dynamic responseDynamic = new DynamicXml(response);

                try
                {
                    // Reads the TxnID element of the parsed response; if it is absent the dynamic
                    // access throws and the catch below reports the status message.
                    return responseDynamic.TxnID.Value.ToString();
                }
                catch (Exception ex)
                {
                    // This exception is caught by the outer catch and wrapped once more, so the
                    // status text sits in the inner exception.
                    throw new InvalidOperationException($"Failed to add estimate. Status: {responseDynamic.EstimateAddRs?.statusMessage?.Value}", ex);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, the log write or the validation inside the
                // request, reaches the caller as InvalidOperationException with the original as
                // inner exception.
                throw new InvalidOperationException("Failed to add estimate", ex);
            }
        }
        /// <summary>
        /// Adds an estimate
        /// </summary>
        /// <param name="customerListId"></param>
        /// <param name="lineItems"></param>
        /// <param name="responseXml"></param>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public string Add(string customerListId, List<Dictionary<string, string>> lineItems, out string responseXml)
        {
            // Same checks as AddAsync, thrown unwrapped before any request is built.
            if (_disposed)
                throw new ObjectDisposedException(nameof(Estimate));

            if (string.IsNullOrWhiteSpace(customerListId))
                throw new ArgumentException("Customer List ID cannot be null or empty", nameof(customerListId));

            if (lineItems == null || !lineItems.Any())
                throw new ArgumentException("Line items cannot be null or empty", nameof(lineItems));

            try
            {
                // Builds the same request as AddAsync, line by line, so the two methods must be
                // changed together.
                _session.ResetMessageRequest();
                IEstimateAdd estimateAdd = _session.MessageRequest.AppendEstimateAddRq();
                estimateAdd.CustomerRef.ListID.SetValue(customerListId);

                // Deal with our hacked in TaxID if one exists
                Dictionary<string, string>? taxItem = lineItems.FirstOrDefault(v => v.ContainsKey(ESTIMATE_LINEITEM_TAXID));
                if (taxItem is not null && !string.IsNullOrWhiteSpace(taxItem[ESTIMATE_LINEITEM_TAXID]))
                {
                    estimateAdd.ItemSalesTaxRef.ListID.SetValue(taxItem[ESTIMATE_LINEITEM_TAXID]);
                }

                // Now, and do all other line items!
                foreach (var lineItem in lineItems.Where(li => !li.ContainsKey(ESTIMATE_LINEITEM_TAXID)))
                {
                    IEstimateLineAdd estimateLineAdd = estimateAdd.OREstimateLineAddList.Append().EstimateLineAdd;

                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_FULLNAME, out string? fullName) && !string.IsNullOrWhiteSpace(fullName))
                    {
                        estimateLineAdd.ItemRef.FullName.SetValue(fullName);
                    }

                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_LISTID, out string? listId) && !string.IsNullOrWhiteSpace(listId))
                    {
                        estimateLineAdd.ItemRef.ListID.SetValue(listId);
                    }

                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_QUANTITY, out string? quantity) && !string.IsNullOrWhiteSpace(quantity))
                    {
                        if (double.TryParse(quantity, out double qty))
                        {
                            estimateLineAdd.Quantity.SetValue(qty);
                        }
                    }

                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_PRICE, out string? price) && !string.IsNullOrWhiteSpace(price))
                    {
                        if (double.TryParse(price, out double priceValue))
                        {
                            estimateLineAdd.ORRate.Rate.SetValue(priceValue);
                        }
                    }

                    if (lineItem.TryGetValue(ESTIMATE_LINEITEM_DESCRIPTION, out string? description) && !string.IsNullOrWhiteSpace(description))
                    {
                        estimateLineAdd.Desc.SetValue(description);
                    }
                }

                // responseXml is assigned before logging and parsing, but the catch below replaces
                // it on any failure.
                responseXml = _session.DoAction().ToXMLString();
                // Cleared before the response is checked, as in AddAsync.
                ClearCache();

                File.AppendAllText(ESTIMATE_LOGFILE, customerListId + Environment.NewLine + responseXml + Environment.NewLine);

                dynamic responseDynamic = new DynamicXml(responseXml);

                try
                {
                    // Throws when the response has no TxnID, which the catch turns into an
                    // exception carrying the status message.
                    return responseDynamic.TxnID.Value.ToString();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to add estimate. Status: {responseDynamic.EstimateAddRs?.statusMessage?.Value}", ex);
                }
            }
            catch (Exception ex)
            {
                // An out parameter must be assigned before leaving by exception, so a failed add
                // yields an empty string; the raw response is then only in the log file, if it was
                // written.
                responseXml = string.Empty;
                throw new InvalidOperationException("Failed to add estimate", ex);
            }
        }

        /// <summary>
        /// Gets a list of all the estimates asynchronously.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task<List<object>> GetEstimatesAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Estimate));

            var estimates = new List<object>();

            // The whole query, including building the request on the shared session, runs on the
            // thread pool; exceptions from it are thrown outside the try and are not wrapped.
            dynamic estimatesDynamic = await Task.Run(() => GetEstimatesDynamic(), cancellationToken);

            try
            {
                // Enumerates the EstimateRet members of the parsed response; a failure while
                // enumerating is wrapped as InvalidOperationException.
                foreach (var invoice in estimatesDynamic.EstimateRet)
                {
                    lock (estimates)
                    {
                        estimates.Add(invoice);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to get estimates", ex);
            }
            return estimates;
        }
        /// <summary>
        /// Gets a list of all the estimates.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public List<object> GetEstimates()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Estimate));

            var estimates = new List<object>();

            // Runs the query synchronously; exceptions from it propagate unwrapped.
            dynamic estimatesDynamic = GetEstimatesDynamic();

            try
            {
                // Each EstimateRet entry is added as an object, in the order the response
                // enumerates them.
                foreach (var invoice in estimatesDynamic.EstimateRet)
                {
                    estimates.Add(invoice);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to get estimates", ex);
            }
            return estimates;
        }

        /// <summary>
        /// Gets estimates as dynamic dictionary
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public object GetEstimatesDynamic()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Estimate));

            // Parses the XML returned by GetEstimatesXml, so FieldsOverride applies here too.
            return new DynamicXml(GetEstimatesXml());
        }

        /// <summary>
        /// Gets estimates XML asynchronously
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public async Task<string> GetEstimatesXmlAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Estimate));

            // The request is built on the calling thread; only DoAction is moved to the thread
            // pool below.
            _session.ResetMessageRequest();
            IEstimateQuery estimateQuery = _session.MessageRequest.AppendEstimateQueryRq();

            // A non-empty FieldsOverride replaces the defaults entirely; e.g. ["TxnID",
            // "RefNumber"] asks QuickBooks to return only those two elements per estimate.
            List<string> fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                estimateQuery.IncludeRetElementList.Add(field);
            }

            // Returns the response XML exactly as DoAction produced it, with no status check.
            return await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
        }

        /// <summary>
        /// Gets estimates XML
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public string GetEstimatesXml()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Estimate));

            // Resets the shared request first, so a query never carries a leftover add request.
            _session.ResetMessageRequest();
            IEstimateQuery estimateQuery = _session.MessageRequest.AppendEstimateQueryRq();

            // Same field choice as GetEstimatesXmlAsync.
            List<string> fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                estimateQuery.IncludeRetElementList.Add(field);
            }

            // No status check is made, so an error response is returned as ordinary XML.
            return _session.DoAction().ToXMLString();
        }

        /// <summary>
        /// Clears the estimates cache
        /// </summary>
        public void ClearCache()
        {
            // Has no disposed check, so it can be called after Dispose.
            _cachedEstimates = null;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Disposes the estimate
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup path, which disposes the session.
            Dispose(true);
            // Tells the garbage collector that no finalizer needs to run for this object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the estimate
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless; only the first one disposes the session.
            if (_disposed) return;

            if (disposing)
            {
                // The session is disposed only when disposing is true, that is, when Dispose() is
                // called.
                _session?.Dispose();
            }

            // From here on, every method that checks this flag throws ObjectDisposedException.
            _disposed = true;
        }

        #endregion
    }
}
