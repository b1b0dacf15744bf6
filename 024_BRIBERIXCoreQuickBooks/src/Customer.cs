using QBFC16Lib;

namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// Provides access to QuickBooks customers.
    /// </summary>
    public class Customer : IDisposable
    {
        #region Fields
        private readonly Session _session;
        private List<dynamic>? _cachedCustomers;
        private bool _disposed;
        private readonly object _lockObject = new();

        /// <summary>
        /// The default customer fields that are included when querying customers.
        /// </summary>
        private static readonly IReadOnlyList<string> DefaultFields = new List<string>
        {
            "ListID", "TimeCreated", "TimeModified", "EditSequence", "Name", "FullName", "IsActive",
            "ParentRef", "Sublevel", "CompanyName", "FirstName", "LastName", "BillAddress", "Phone",
            "Email", "Balance", "TotalBalance"
        };
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the Customer class.
        /// </summary>
        /// <param name="companyFileName">The path to the QuickBooks company file.</param>
        /// <param name="killExistingProcesses">Whether to terminate existing QuickBooks connections.</param>
        /// <exception cref="ArgumentException">Thrown when companyFileName is null or empty.</exception>
        public Customer(string companyFileName, bool killExistingProcesses = false)
        {
            if (string.IsNullOrWhiteSpace(companyFileName))
                throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

            _session = new Session();
            _session.OpenConnection(companyFileName, killExistingProcesses);
            FieldsOverride = new List<string>();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets a copy of the default customer fields that are included when querying customers.
        /// </summary>
        public List<string> Fields => new(DefaultFields);

        /// <summary>
        /// Gets or sets the fields that replace the default fields when querying customers.
        /// </summary>
        public List<string> FieldsOverride { get; set; }

        /// <summary>
        /// Gets the session instance used for QuickBooks communication.
        /// </summary>
        public Session Session => _session;
        #endregion

        #region Public Methods
        /// <summary>
        /// Retrieves all customers from QuickBooks; the list is cached until ClearCache.
        /// </summary>
        /// <returns>A list of CustomerRet entries.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when an error occurs while retrieving customers.</exception>
        public List<dynamic> GetCustomers()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Customer));

            if (_cachedCustomers != null)
                return _cachedCustomers;

            var list = new List<dynamic>();
            dynamic listObj = new DynamicXml(GetCustomersXml());

            try
            {
                // Status code 1 is QuickBooks' answer when no customer matches: an empty list, not an error.
                if (listObj.CustomerQueryRs.statusCode.Value != "1")
                {
                    foreach (var customer in listObj.CustomerRet)
                    {
                        list.Add(customer);
                    }
                }

                lock (_lockObject)
                {
                    _cachedCustomers = list;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to get customers", ex);
            }
            return list;
        }

        /// <summary>
        /// Retrieves customers as XML string.
        /// </summary>
        /// <returns>XML string containing all customers.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance has been disposed.</exception>
        public string GetCustomersXml()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Customer));

            _session.ResetMessageRequest();
            ICustomerQuery q = _session.MessageRequest.AppendCustomerQueryRq();

            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                q.IncludeRetElementList.Add(field);
            }

            return _session.DoAction().ToXMLString();
        }

        /// <summary>
        /// Clears the cached customers list to force fresh data retrieval on next request.
        /// </summary>
        public void ClearCache()
        {
            _cachedCustomers = null;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Releases all resources used by the Customer instance.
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
            if (_disposed)
                return;

            if (disposing)
            {
                _session?.Dispose();
            }

            _disposed = true;
        }
        #endregion
    }
}
