using System.Xml.Linq;
using QBFC16Lib;

namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// Provides access to QuickBooks items including retrieval, inspection, and XML export operations.
    /// </summary>
    public class Item : IDisposable
    {
        #region Fields
        private readonly Session _session;
        private List<dynamic>? _cachedItems;
        private bool _disposed;
        private readonly object _lockObject = new();
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the Item class.
        /// </summary>
        /// <param name="companyFileName">The path to the QuickBooks company file.</param>
        /// <param name="killExistingProcesses">Whether to terminate existing QuickBooks connections.</param>
        /// <exception cref="ArgumentException">Thrown when companyFileName is null or empty.</exception>
        /// <exception cref="InvalidOperationException">Thrown when connection to QuickBooks fails.</exception>
        public Item(string companyFileName, bool killExistingProcesses = false)
        {
            if (string.IsNullOrWhiteSpace(companyFileName))
                throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

            _session = new Session();
            // The connection is opened in the constructor, so an instance is only usable if this
            // call succeeds. If it throws, the session is never disposed, because the caller gets
            // no instance to dispose.
            _session.OpenConnection(companyFileName, killExistingProcesses);
            // An empty override means the default fields are used when querying.
            FieldsOverride = new List<string>();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets a copy of the default item fields that are included when querying items.
        /// </summary>
        public List<string> Fields => new(DefaultFields);

        /// <summary>
        /// Gets or sets the additional fields to include when querying items.
        /// Useful for including custom fields or overriding default fields.
        /// </summary>
        public List<string> FieldsOverride { get; set; }

        /// <summary>
        /// Gets the session instance used for QuickBooks communication.
        /// </summary>
        public Session Session => _session;
        #endregion

        #region Public Methods
        /// <summary>
        /// Asynchronously retrieves an item by name.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        /// <returns>The item object, or null if not found.</returns>
        /// <exception cref="ArgumentException">Thrown when name is null or empty.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public async Task<dynamic?> GetItemAsync(string name, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            ValidateName(name, nameof(name));

            // This scans the cached list twice, once for the existence check and once for
            // FirstOrDefault. Both scans read the same cached list, so the check does not change
            // the result; it only costs an extra pass.
            var exists = await IsItemAsync(name, cancellationToken);
            if (exists)
            {
                var items = await GetItemsAsync(cancellationToken);
                // Names are compared with ordinal, case-sensitive equality, and the first match
                // wins. For example, "Labor" does not match "labor", and if two entries share a
                // name, the earlier one in the response is returned.
                return items.FirstOrDefault(c => c.Name.Value.ToString() == name);
            }

            return null;
        }

        /// <summary>
        /// Retrieves an item by name.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <returns>The item object, or null if not found.</returns>
        /// <exception cref="ArgumentException">Thrown when name is null or empty.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public dynamic? GetItem(string name)
        {
            ThrowIfDisposed();
            ValidateName(name, nameof(name));

            var exists = IsItem(name);
            // Same name rule as the async version: exact, case-sensitive match, and the first
            // entry wins.
            return exists ? GetItems().FirstOrDefault(c => c.Name.Value.ToString() == name) : null;
        }

        /// <summary>
        /// Asynchronously retrieves all items from QuickBooks.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        /// <returns>A list of all items.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when an error occurs while retrieving items.</exception>
        public async Task<List<dynamic>> GetItemsAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();

            // Returns the cached list itself, not a copy, so callers that change it also change
            // what later lookups see. There is no refresh or expiry here; only ClearCache forces a
            // new query to the company file.
            if (_cachedItems != null)
                return _cachedItems;

            var list = new List<dynamic>();

            // Execute on thread pool to avoid blocking
            var listObj = await Task.Run(() => GetItemsDynamic(), cancellationToken);

            try
            {
                // Every item kind in the response is read (ItemServiceRet, ItemInventoryRet,
                // ItemNonInventoryRet, ItemOtherChargeRet, …), each …Ret element as its own entry,
                // so the cache and every name lookup cover all items the query returns.
                foreach (var item in XElement.Parse((string)listObj.ToXmlString()).Descendants("ItemQueryRs").Elements().Select(e => new DynamicXml(e.ToString())))
                {
                    // Nothing else can see list while this loop runs, so this lock serializes
                    // nothing; the shared state is only published under _lockObject below.
                    lock (list)
                    {
                        list.Add(item);
                    }
                }

                // The cache is set only after the whole response has been read, so a failure
                // partway through leaves the previous cache value in place.
                lock (_lockObject)
                {
                    _cachedItems = list;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to get items", ex);
            }
            return list;
        }

        /// <summary>
        /// Retrieves all items from QuickBooks.
        /// </summary>
        /// <returns>A list of all items.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when an error occurs while retrieving items.</exception>
        public List<dynamic> GetItems()
        {
            ThrowIfDisposed();

            if (_cachedItems != null)
                return _cachedItems;

            var list = new List<dynamic>();
            dynamic listObj = GetItemsDynamic();

            try
            {
                foreach (var item in XElement.Parse((string)listObj.ToXmlString()).Descendants("ItemQueryRs").Elements().Select(e => new DynamicXml(e.ToString())))
                {
                    list.Add(item);
                }

                lock (_lockObject)
                {
                    _cachedItems = list;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to get items", ex);
            }
            return list;
        }

        /// <summary>
        /// Retrieves all items as a dynamic object for flexible data access.
        /// </summary>
        /// <returns>A dynamic object containing all items.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public dynamic GetItemsDynamic()
        {
            ThrowIfDisposed();
            var xml = GetItemsXml();
            return new DynamicXml(xml);
        }

        /// <summary>
        /// Asynchronously retrieves items as XML string.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        /// <returns>XML string containing all items.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public async Task<string> GetItemsXmlAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();

            // The session holds one shared request, so it is reset before each query. Two calls
            // that overlap on the same instance would both build and send that single request, and
            // nothing here serializes them.
            _session.ResetMessageRequest();
            var q = _session.MessageRequest.AppendItemQueryRq();

            // FieldsOverride replaces the defaults entirely rather than adding to them. If it
            // leaves out Name or ListID, the lookups by name and GetListId will fail when they
            // read those members.
            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                q.IncludeRetElementList.Add(field);
            }

            // Only DoAction and serialization run off the calling thread; building the request
            // above happens synchronously.
            return await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
        }

        /// <summary>
        /// Retrieves items as XML string.
        /// </summary>
        /// <returns>XML string containing all items.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public string GetItemsXml()
        {
            ThrowIfDisposed();

            _session.ResetMessageRequest();
            var q = _session.MessageRequest.AppendItemQueryRq();

            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                q.IncludeRetElementList.Add(field);
            }

            return _session.DoAction().ToXMLString();
        }

        /// <summary>
        /// Asynchronously gets the QuickBooks ListID for an item.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        /// <returns>The ListID string, or empty string if not found.</returns>
        /// <exception cref="ArgumentException">Thrown when name is null or empty.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public async Task<string> GetListIdAsync(string name, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            ValidateName(name, nameof(name));

            var exists = await IsItemAsync(name, cancellationToken);
            if (exists)
            {
                var items = await GetItemsAsync(cancellationToken);
                // First cannot throw here because IsItemAsync has just found a match in the same
                // cached list, unless the cache is cleared and refetched between the two calls.
                return items.First(c => c.Name.Value.ToString() == name).ListID.Value.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the QuickBooks ListID for an item.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <returns>The ListID string, or empty string if not found.</returns>
        /// <exception cref="ArgumentException">Thrown when name is null or empty.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public string GetListId(string name)
        {
            ThrowIfDisposed();
            ValidateName(name, nameof(name));

            // A missing name returns an empty string instead of null or an exception, so callers
            // must check for string.Empty.
            return IsItem(name) ? GetItems().First(c => c.Name.Value.ToString() == name).ListID.Value.ToString() : string.Empty;
        }

        /// <summary>
        /// Asynchronously checks if an item exists.
        /// </summary>
        /// <param name="name">The name of the item to check.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        /// <returns>True if the item exists; otherwise, false.</returns>
        /// <exception cref="ArgumentException">Thrown when name is null or empty.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public async Task<bool> IsItemAsync(string name, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            ValidateName(name, nameof(name));

            var items = await GetItemsAsync(cancellationToken);
            return items.Any(c => c.Name.Value.ToString() == name);
        }

        /// <summary>
        /// Checks if an item exists.
        /// </summary>
        /// <param name="name">The name of the item to check.</param>
        /// <returns>True if the item exists; otherwise, false.</returns>
        /// <exception cref="ArgumentException">Thrown when name is null or empty.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public bool IsItem(string name)
        {
            ThrowIfDisposed();
            ValidateName(name, nameof(name));

            return GetItems().Any(c => c.Name.Value.ToString() == name);
        }

        /// <summary>
        /// Asynchronously saves items to an XML file.
        /// </summary>
        /// <param name="filePath">The path to save the XML file. If null, a generated file name is used.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        /// <returns>The path to the saved XML file.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when an error occurs while saving the file.</exception>
        public async Task<string> SaveItemsXmlFileAsync(string? filePath = null, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();

            try
            {
                // Without a path, a new GUID-named file is created in the current working
                // directory on every call, so repeated calls never overwrite one another.
                filePath ??= $"{Guid.NewGuid()}_items.xml";

                // This always queries the company file again and ignores the cache, so the saved
                // file can differ from what the lookups return.
                var xml = await GetItemsXmlAsync(cancellationToken);
                // Any failure, including cancellation, is wrapped in InvalidOperationException, so
                // callers do not see OperationCanceledException directly.
                await File.WriteAllTextAsync(filePath, xml, cancellationToken);

                return filePath;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save items XML file", ex);
            }
        }

        /// <summary>
        /// Saves items to an XML file.
        /// </summary>
        /// <param name="filePath">The path to save the XML file. If null, a generated file name is used.</param>
        /// <returns>The path to the saved XML file.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when an error occurs while saving the file.</exception>
        public string SaveItemsXmlFile(string? filePath = null)
        {
            ThrowIfDisposed();

            try
            {
                filePath ??= $"{Guid.NewGuid()}_items.xml";

                // As with the async version, the XML comes from a new query, not from the cached
                // list.
                File.WriteAllText(filePath, GetItemsXml());
                return filePath;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save items XML file", ex);
            }
        }

        /// <summary>
        /// Clears the cached items list to force fresh data retrieval on next request.
        /// </summary>
        public void ClearCache()
        {
            // This is not taken under _lockObject, so a fetch already in progress can still
            // repopulate the cache afterwards.
            _cachedItems = null;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Releases all resources used by the Item instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call does nothing, so the session is disposed at most once.
            if (_disposed)
                return;

            if (disposing)
            {
                // Disposing the session ends the connection opened in the constructor. After that,
                // every public method except ClearCache throws ObjectDisposedException.
                _session?.Dispose();
            }

            _disposed = true;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The default items fields that are included when querying items.
        /// </summary>
        private static readonly IReadOnlyList<string> DefaultFields = new List<string>
        {
                "ListID",
                "TimeCreated",
                "TimeModified",
                "EditSequence",
                "Name",
                "FullName",
                "IsActive",
                "ParentRef",
                "Sublevel",
                "ManufacturerPartNumber",
                "UnitOfMeasureSetRef",
                "IsTaxIncluded",
                "SalesTaxCodeRef",
                "SalesDesc",
                "SalesPrice",
                "IncomeAccountRef",
                "PurchaseDesc",
                "PurchaseCost",
                "PurchaseTaxCodeRef",
                "COGSAccountRef",
                "PrefVendorRef",
                "AssetAccountRef",
                "ReorderPoint",
                "Max",
                "QuantityOnHand",
                "TotalValue",
                "AverageCost",
                "QuantityOnOrder",
                "QuantityOnSalesOrder",
                "ExternalGUID",
                "ItemInventoryAssemblyLine",
                "ItemInventoryLine",
                "ItemNonInventoryLine",
                "ItemOtherChargeLine",
                "ItemPaymentLine",
                "ItemSalesTaxLine",
                "ItemServiceLine",
                "ItemDiscountLine",
                "ItemFixedAssetLine",
                "ItemGroupLine",
                "ItemSubtotalLine",
        };

        /// <summary>
        /// Throws ObjectDisposedException if the instance has been disposed.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Item));
        }

        /// <summary>
        /// Validates that a name parameter is not null or empty.
        /// </summary>
        /// <param name="name">The name to validate.</param>
        /// <param name="paramName">The name of the parameter for exception messages.</param>
        /// <exception cref="ArgumentException">Thrown when name is null or empty.</exception>
        private static void ValidateName(string name, string paramName)
        {
            // Rejects whitespace-only names as well, so "   " throws instead of simply finding no
            // match.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Item name cannot be null or empty", paramName);
        }
        #endregion
    }
}
