using QBFC16Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// Provides operations for managing QuickBooks ItemSalesTax entities.
    /// </summary>
    public class ItemSalesTax : IDisposable
    {
        private readonly Session _session;
        private List<dynamic>? _cachedSalesTaxes;
        private bool _disposed;
        private readonly object _lockObject = new object();

        // Default fields to query for sales taxes
        private static readonly IReadOnlyList<string> DefaultFields = new List<string>
        {
            "ListID",
            "TimeCreated",
            "TimeModified",
            "EditSequence",
            "Name",
            "IsActive",
            "IsUsedOnPurchaseTransaction",
            "IsUsedOnSalesTransaction",
            "TaxRate",
            "TaxVendorRef",
            "TaxAccountRef",
            "TaxReturnLineRef",
            "TaxReturnLineName",
            "TaxReturnLineType",
            "TaxReturnLineTypeID",
            "TaxReturnLineTypeName",
            "TaxReturnLineTypeDescription",
            "TaxReturnLineTypeAmount",
            "TaxReturnLineTypeAmountType",
            "TaxReturnLineTypeAmountTypeID",
            "TaxReturnLineTypeAmountTypeName",
            "TaxReturnLineTypeAmountTypeDescription",
            "TaxReturnLineTypeAmountTypeAmount",
            "TaxReturnLineTypeAmountTypeAmountType",
            "TaxReturnLineTypeAmountTypeAmountTypeID",
            "TaxReturnLineTypeAmountTypeAmountTypeName",
            "TaxReturnLineTypeAmountTypeAmountTypeDescription",
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemSalesTax"/> class.
        /// </summary>
        /// <param name="companyFileName">The name of the QuickBooks company file.</param>
        /// <exception cref="ArgumentException">Thrown when the company file name is empty.</exception>
        public ItemSalesTax(string companyFileName)
        {
            if (string.IsNullOrWhiteSpace(companyFileName))
                throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

            // The connection is opened in the constructor, so a failure here throws before the
            // object exists and nothing needs disposing.
            _session = new Session();
            _session.OpenConnection(companyFileName, false);

            // Starts empty so queries use the defaults until a caller sets fields.
            FieldsOverride = new List<string>();
        }

        /// <summary>
        /// Gets the default fields used for sales tax queries.
        /// </summary>
        public List<string> Fields => new List<string>(DefaultFields);

        /// <summary>
        /// Gets or sets the fields to include in query responses.
        /// If empty, uses the default fields.
        /// </summary>
        public List<string> FieldsOverride { get; set; }

        /// <summary>
        /// Gets the underlying QuickBooks session.
        /// </summary>
        public Session Session => _session;

        #region Async Methods

        /// <summary>
        /// Retrieves all sales tax items from QuickBooks asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>A collection of sales tax objects.</returns>
        public async Task<List<dynamic>> GetItemSalesTaxesAsync(
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            // Return cached results if available
            if (_cachedSalesTaxes != null)
                return _cachedSalesTaxes;

            var salesTaxesList = new List<dynamic>();

            // Query sales taxes on background thread
            dynamic result = await Task.Run(() => GetItemsSalesTaxesDynamic(), cancellationToken);

            try
            {
                // The loop runs through the dynamic binder, so a response without ItemSalesTaxRet
                // or with a single non-enumerable element fails here and is rethrown as
                // InvalidOperationException below; nothing is cached in that case.
                foreach (var salesTax in result.ItemSalesTaxRet)
                {
                    lock (salesTaxesList)
                    {
                        salesTaxesList.Add(salesTax);
                    }
                }

                // Cache the results
                lock (_lockObject)
                {
                    // The cache is set only after every item is copied, so a failed read leaves
                    // the previous state (null) and the next call queries again.
                    _cachedSalesTaxes = salesTaxesList;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get sales tax items", ex);
            }

            return salesTaxesList;
        }

        /// <summary>
        /// Gets the QuickBooks list ID for a named sales tax record asynchronously.
        /// </summary>
        /// <param name="name">The name to look up.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The ListID if found; otherwise, an empty string.</returns>
        public async Task<string> GetListIdAsync(
            string name,
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Sales tax name cannot be null or empty", nameof(name));

            // An unknown name returns an empty string rather than throwing, so callers must test
            // for it.
            if (await IsItemSalesTaxAsync(name, cancellationToken))
            {
                var taxes = await GetItemSalesTaxesAsync(cancellationToken);
                // Name matching is exact and case-sensitive; First cannot throw here only because
                // IsItemSalesTaxAsync just found the name in the same cached list.
                return taxes.First(c => c.Name.Value.ToString() == name).ListID.Value.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Saves the sales tax XML response to a file asynchronously.
        /// </summary>
        /// <param name="filePath">Optional file path; if not provided, creates a GUID-named file.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The path of the saved file.</returns>
        public async Task<string> SaveItemSalesTaxesXmlFileAsync(
            string filePath = null,
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            try
            {
                // A generated name is relative, so the file lands in the current working
                // directory; an existing file at a given path is overwritten.
                filePath ??= $"{Guid.NewGuid()}_itemsalestax.xml";
                var xml = await GetItemsSalesTaxesXmlAsync(cancellationToken);
                await File.WriteAllTextAsync(filePath, xml, cancellationToken);
                return filePath;
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation and IO errors, is wrapped, so callers see
                // InvalidOperationException rather than OperationCanceledException.
                throw new InvalidOperationException($"Failed to save sales tax items XML file", ex);
            }
        }

        public async Task<string> GetItemsSalesTaxesXmlAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException("ItemSalesTax");

            // Resetting first keeps queries from earlier calls on the shared session out of this
            // request, so DoAction sends exactly one ItemSalesTaxQuery.
            _session.ResetMessageRequest();
            IItemSalesTaxQuery queryRq = _session.MessageRequest.AppendItemSalesTaxQueryRq();

            // An empty override falls back to the defaults; any non-empty override replaces them
            // entirely and is not merged with them.
            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                queryRq.IncludeRetElementList.Add(field);
            }

            // Run the actual DoAction call on a background thread
            return await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
        }

        #endregion

        #region Synchronous Methods

        /// <summary>
        /// Retrieves all sales tax items from QuickBooks synchronously.
        /// </summary>
        /// <returns>A collection of sales tax objects.</returns>
        public List<dynamic> GetItemSalesTaxes()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            // Return cached results if available
            if (_cachedSalesTaxes != null)
                return _cachedSalesTaxes;

            var salesTaxesList = new List<dynamic>();
            dynamic result = GetItemsSalesTaxesDynamic();

            try
            {
                foreach (var salesTax in result.ItemSalesTaxRet)
                {
                    salesTaxesList.Add(salesTax);
                }

                // Cache the results
                lock (_lockObject)
                {
                    _cachedSalesTaxes = salesTaxesList;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get sales tax items", ex);
            }

            return salesTaxesList;
        }

        /// <summary>
        /// Gets the QuickBooks list ID for a named sales tax record.
        /// </summary>
        /// <param name="name">The name to look up.</param>
        /// <returns>The ListID if found; otherwise, an empty string.</returns>
        public string GetListId(string name)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Sales tax name cannot be null or empty", nameof(name));

            if (IsItemSalesTax(name))
            {
                // First relies on IsItemSalesTax having found the name in the same cached list;
                // both compare the name exactly and case-sensitively.
                return GetItemSalesTaxes().First(c => c.Name.Value.ToString() == name).ListID.Value.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Saves the sales tax XML response to a file.
        /// </summary>
        /// <param name="filePath">Optional file path; if not provided, creates a GUID-named file.</param>
        /// <returns>The path of the saved file.</returns>
        public string SaveItemSalesTaxesXmlFile(string filePath = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            try
            {
                // A generated name is relative to the current working directory, and an existing
                // file at a given path is overwritten.
                filePath ??= $"{Guid.NewGuid()}_itemsalestax.xml";
                File.WriteAllText(filePath, GetItemsSalesTaxesXml());
                return filePath;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to save sales tax items XML file", ex);
            }
        }

        /// <summary>
        /// Checks if a sales tax name exists, asynchronously.
        /// </summary>
        /// <param name="name">The sales tax name to check.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the sales tax name exists; otherwise, false.</returns>
        public async Task<bool> IsItemSalesTaxAsync(
            string name,
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Sales tax name cannot be null or empty", nameof(name));

            var taxes = await GetItemSalesTaxesAsync(cancellationToken);
            return taxes.Any(c => c.Name.Value.ToString() == name);
        }

        /// <summary>
        /// Checks if a sales tax exists with the specified name.
        /// </summary>
        /// <param name="name">The sales tax name to check.</param>
        /// <returns>True if the sales tax name exists; otherwise, false.</returns>
        public bool IsItemSalesTax(string name)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Sales tax name cannot be null or empty", nameof(name));

            return GetItemSalesTaxes().Any(c => c.Name.Value.ToString() == name);
        }

        public object GetItemsSalesTaxesDynamic()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            // Each call queries QuickBooks again; caching happens only in GetItemSalesTaxes and
            // its async form.
            return new DynamicXml(GetItemsSalesTaxesXml());
        }

        public string GetItemsSalesTaxesXml()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ItemSalesTax));

            // Same reset as the async path: without it each call would append another query to the
            // session's message set.
            _session.ResetMessageRequest();
            IItemSalesTaxQuery queryRq = _session.MessageRequest.AppendItemSalesTaxQueryRq();

            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                queryRq.IncludeRetElementList.Add(field);
            }

            // Returns the whole response set as XML, including status attributes, not just the
            // returned items.
            return _session.DoAction().ToXMLString();
        }

        #endregion

        /// <summary>
        /// Clears the cached sales tax results.
        /// </summary>
        public void ClearCache()
        {
            // Clearing makes the next Get call query QuickBooks again.
            _cachedSalesTaxes = null;
        }

        /// <summary>
        /// Disposes of resources used by the ItemSalesTax instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose is a no-op, so the session is disposed only once.
            if (_disposed)
                return;

            if (disposing)
            {
                // The session is owned by this instance and disposed with it; the Session property
                // hands out the same object, which is unusable afterwards.
                _session?.Dispose();
            }

            _disposed = true;
        }
    }
}
