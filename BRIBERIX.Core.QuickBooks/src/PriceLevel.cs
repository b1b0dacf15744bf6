using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QBFC16Lib;

namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// Provides simplified access to QuickBooks Price Level operations
    /// </summary>
    public class PriceLevel : IDisposable
    {
        private bool _disposed;
        private readonly Session _session;
        private List<dynamic> _cachedPriceLevels;
        private readonly object _lockObject = new();

        /// <summary>
        /// Default fields to include in price level queries
        /// </summary>
        private static readonly IReadOnlyList<string> DefaultFields = new List<string>
        {
            "ListID",
            "TimeCreated",
            "TimeModified",
            "EditSequence",
            "Name",
            "IsActive",
            "PriceLevelType",
            "PriceLevelFixedPercentage",
            "ItemRef",
            "ItemRefListID",
            "ItemRefFullName",
            "DiscountPercentage",
            "DiscountAmount",
            "MarkupPercentage",
            "MarkupAmount",
            "PriceLevelPerItem",
            "PriceLevelPerItemListID",
            "PriceLevelPerItemFullName",
            "PriceLevelPerItemPrice",
            "PriceLevelPerItemDiscountPercentage",
            "PriceLevelPerItemDiscountAmount",
            "PriceLevelPerItemMarkupPercentage",
            "PriceLevelPerItemMarkupAmount"
        };

        /// <summary>
        /// Gets the default fields to include in price level queries
        /// </summary>
        public List<string> Fields => [.. DefaultFields];

        /// <summary>
        /// Gets or sets custom fields to include in price level queries
        /// </summary>
        /// <remarks>
        /// When set, these fields will override the default fields in queries
        /// </remarks>
        public List<string> FieldsOverride { get; set; }

        /// <summary>
        /// Gets the session used for QuickBooks operations
        /// </summary>
        public Session Session => _session;

        /// <summary>
        /// Initializes a new instance of the PriceLevel class
        /// </summary>
        /// <param name="companyFileName">Path to the QuickBooks company file</param>
        /// <param name="killExistingProcesses">Whether to terminate existing QuickBooks processes</param>
        /// <exception cref="ArgumentException">Thrown when companyFileName is null or empty</exception>
        public PriceLevel(
            string companyFileName,
            bool killExistingProcesses = false)
        {
            // Validation happens before any session is created, so a bad argument leaves nothing
            // to dispose.
            if (string.IsNullOrWhiteSpace(companyFileName))
                throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

            _session = new Session();
            // The connection is opened in the constructor and held until Dispose, so every
            // instance owns a live QuickBooks session.
            _session.OpenConnection(companyFileName, killExistingProcesses);

            // Initialize with no fields override, to use defaults
            FieldsOverride = new List<string>();
        }

        /// <summary>
        /// Asynchronously gets a specific price level by name
        /// </summary>
        /// <param name="name">The price level name to search for</param>
        /// <param name="cancellationToken">Token for cancellation</param>
        /// <returns>A Task representing the price level query operation</returns>
        public async Task<dynamic> GetPriceLevelAsync(
            string name,
            CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Price level name cannot be null or empty", nameof(name));

            // The existence check loads and caches every price level, so the lookup after it reads
            // the cached list and does not send a second query.
            if (await IsPriceLevelAsync(name, cancellationToken))
            {
                var levels = await GetPriceLevelsAsync(cancellationToken);
                // Names are compared ordinally and case-sensitively, so "Retail" will not match
                // "retail".
                return levels.FirstOrDefault(c => c.Name.Value.ToString() == name);
            }

            // Null means no price level has this exact name.
            return null;
        }

        /// <summary>
        /// Synchronously gets a specific price level by name
        /// </summary>
        /// <param name="name">The price level name to search for</param>
        /// <returns>The matching price level or null if not found</returns>
        public dynamic GetPriceLevel(string name)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Price level name cannot be null or empty", nameof(name));

            if (IsPriceLevel(name))
            {
                // Same rule as the async lookup: exact, case-sensitive match against the cached
                // list.
                return GetPriceLevels().FirstOrDefault(c => c.Name.Value.ToString() == name);
            }

            // Null means no price level has this exact name.
            return null;
        }

        /// <summary>
        /// Gets all price levels as a dynamic object
        /// </summary>
        public dynamic GetPriceLevelDynamic()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            // Each call sends a new query; this method never reads or fills the cache.
            dynamic d = new DynamicXml(GetPriceLevelXml());
            return d;
        }

        /// <summary>
        /// Asynchronously gets a list of all price levels
        /// </summary>
        /// <param name="cancellationToken">Token for cancellation</param>
        public async Task<List<dynamic>> GetPriceLevelsAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            // The cache holds a single list and is returned as that same instance, so every caller
            // shares one list. Changes to FieldsOverride have no effect on this result until
            // ClearCache is called.
            if (_cachedPriceLevels != null)
                return _cachedPriceLevels;

            var list = new List<dynamic>();
            // The query runs on a worker thread. A cancellation seen before it starts surfaces as
            // a cancelled task, not as the InvalidOperationException below.
            dynamic listObj = await Task.Run(() => GetPriceLevelDynamic(), cancellationToken);

            try
            {
                foreach (var p in listObj.PriceLevelRet)
                {
                    lock (list)
                    {
                        list.Add(p);
                    }
                }

                // Cache the result
                lock (_lockObject)
                {
                    // The list is fully built before it is published, so other readers never see a
                    // partially filled cache.
                    _cachedPriceLevels = list;
                }
            }
            catch (Exception ex)
            {
                // Failures while walking the dynamic result are wrapped so callers see one
                // exception type. The cache is left untouched when this happens.
                throw new InvalidOperationException("Failed to get price levels", ex);
            }

            return list;
        }

        /// <summary>
        /// Synchronously gets a list of all price levels
        /// </summary>
        public List<dynamic> GetPriceLevels()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            if (_cachedPriceLevels != null)
                return _cachedPriceLevels;

            var list = new List<dynamic>();
            dynamic listObj = GetPriceLevelDynamic();

            try
            {
                foreach (var p in listObj.PriceLevelRet)
                {
                    list.Add(p);
                }

                // Cache the result
                lock (_lockObject)
                {
                    // The list is published only after every entry has been added.
                    _cachedPriceLevels = list;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to get price levels", ex);
            }

            return list;
        }

        /// <summary>
        /// Asynchronously gets the XML representation of a price level query
        /// </summary>
        /// <param name="cancellationToken">Token for cancellation</param>
        public async Task<string> GetPriceLevelXmlAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            // The shared message request is reset first so that only this one PriceLevelQuery is
            // sent, not requests appended by earlier calls on the same session.
            _session.ResetMessageRequest();
            IPriceLevelQuery q = _session.MessageRequest.AppendPriceLevelQueryRq();

            // Use the overridden fields if they exist, otherwise use default fields
            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;

            foreach (string field in fieldsToInclude)
            {
                q.IncludeRetElementList.Add(field);
            }

            // Only the round trip to QuickBooks runs on the thread pool; the request is built on
            // the calling thread. The token only stops the task from starting and does not
            // interrupt a DoAction call already in progress.
            return await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
        }

        /// <summary>
        /// Synchronously gets the XML representation of a price level query
        /// </summary>
        public string GetPriceLevelXml()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            _session.ResetMessageRequest();
            IPriceLevelQuery q = _session.MessageRequest.AppendPriceLevelQueryRq();

            // Use the overridden fields if they exist, otherwise use default fields
            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;

            foreach (string field in fieldsToInclude)
            {
                q.IncludeRetElementList.Add(field);
            }

            return _session.DoAction().ToXMLString();
        }

        /// <summary>
        /// Asynchronously gets the ListID (unique identifier) for a price level
        /// </summary>
        /// <param name="name">The price level name to search for</param>
        /// <param name="cancellationToken">Token for cancellation</param>
        public async Task<string> GetListIdAsync(string name, CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Price level name cannot be null or empty", nameof(name));

            if (await IsPriceLevelAsync(name, cancellationToken))
            {
                var levels = await GetPriceLevelsAsync(cancellationToken);
                // First is used rather than FirstOrDefault because the existence check just above
                // found a match in the cached list.
                return levels.First(c => c.Name.Value.ToString() == name).ListID.Value.ToString();
            }

            // A missing price level gives an empty string, not null, so callers should test with
            // string.IsNullOrEmpty.
            return string.Empty;
        }

        /// <summary>
        /// Synchronously gets the ListID (unique identifier) for a price level
        /// </summary>
        /// <param name="name">The price level name to search for</param>
        public string GetListId(string name)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Price level name cannot be null or empty", nameof(name));

            if (IsPriceLevel(name))
            {
                // Relies on IsPriceLevel having matched this name in the cached list, so First
                // finds an entry here.
                return GetPriceLevels().First(c => c.Name.Value.ToString() == name).ListID.Value.ToString();
            }

            // Empty string for a name that does not exist, matching the async version.
            return string.Empty;
        }

        /// <summary>
        /// Asynchronously checks if a price level exists
        /// </summary>
        /// <param name="name">The price level name to check</param>
        /// <param name="cancellationToken">Token for cancellation</param>
        /// <returns>True if the price level exists, false otherwise</returns>
        public async Task<bool> IsPriceLevelAsync(
            string name,
            CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Price level name cannot be null or empty", nameof(name));

            var levels = await GetPriceLevelsAsync(cancellationToken);
            // The first call loads all price levels from QuickBooks and later calls read the
            // cache, so a level added after that point is not seen until ClearCache is called.
            return levels.Any(c => c.Name.Value.ToString() == name);
        }

        /// <summary>
        /// Synchronously checks if a price level exists
        /// </summary>
        /// <param name="name">The price level name to check</param>
        /// <returns>True if the price level exists, false otherwise</returns>
        public bool IsPriceLevel(string name)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Price level name cannot be null or empty", nameof(name));

            // Same caching rule as the async check: after the first load, the result reflects the
            // cached list.
            return GetPriceLevels().Any(c => c.Name.Value.ToString() == name);
        }

        /// <summary>
        /// Asynchronously saves the current price level query results to an XML file
        /// </summary>
        /// <param name="filePath">Optional file path. If not specified, a GUID-based filename is generated</param>
        /// <param name="cancellationToken">Token for cancellation</param>
        /// <returns>The path to the saved file</returns>
        public async Task<string> SavePriceLevelsXmlFileAsync(
            string? filePath = null,
            CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            try
            {
                // A relative name is generated when no path is given, so the file lands in the
                // process's current working directory. A new GUID is used each time, so repeated
                // calls do not overwrite each other.
                filePath ??= $"{Guid.NewGuid()}_pricelevels.xml";
                string xml = await GetPriceLevelXmlAsync(cancellationToken);
                // This always sends a fresh query and bypasses the cache, so the file reflects the
                // company data at the time of the call.
                await File.WriteAllTextAsync(filePath, xml, cancellationToken);
                return filePath;
            }
            catch (Exception ex)
            {
                // The I/O error or query error is kept as the inner exception.
                throw new InvalidOperationException("Failed to save price levels XML file", ex);
            }
        }

        /// <summary>
        /// Synchronously saves the current price level query results to an XML file
        /// </summary>
        /// <param name="filePath">Optional file path. If not specified, a GUID-based filename is generated</param>
        /// <returns>The path to the saved file</returns>
        public string SavePriceLevelsXmlFile(string? filePath = null)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PriceLevel));

            try
            {
                // Same naming rule as the async version: a GUID-based file name in the current
                // directory.
                filePath ??= $"{Guid.NewGuid()}_pricelevels.xml";
                // Queries QuickBooks directly rather than reading the cached list.
                File.WriteAllText(filePath, GetPriceLevelXml());
                return filePath;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save price levels XML file", ex);
            }
        }

        /// <summary>
        /// Clears the cached price level data
        /// </summary>
        /// <remarks>
        /// Call this method if price levels might have changed in QuickBooks
        /// and you need to refresh the cached data
        /// </remarks>
        public void ClearCache()
        {
            // The next lookup sends a new query and builds a new list. Lists already handed out
            // keep their old contents.
            _cachedPriceLevels = null;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the resources used by the PriceLevel instance
        /// </summary>
        /// <param name="disposing">True to release managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls are ignored, so the session is released only once.
            if (_disposed)
                return;

            if (disposing)
            {
                // The session is disposed only on the explicit Dispose path, because there is no
                // finalizer.
                _session?.Dispose();
            }

            _disposed = true;
        }
    }
}
