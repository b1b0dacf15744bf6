using System.Collections.Concurrent;
using QBFC16Lib;

namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// Represents a QuickBooks account with methods to manage account data
    /// </summary>
    public class Account : IDisposable
    {
        private readonly Session _session;
        private List<string>? _fields;
        private List<object>? _cachedAccounts;
        private bool _disposed;
        private readonly object _lockObject = new();

        /// <summary>
        /// Default fields to include in account queries
        /// </summary>
        private static readonly IReadOnlyList<string> DefaultFields = new List<string>
        {
            "ListID", "Name", "FullName", "AccountNumber", "AccountType", "Desc",
            "IsActive", "ParentRef", "TimeCreated", "TimeModified", "EditSequence",
            "SpecialAccountType", "Balance", "TotalBalance", "Sublevel", "TaxLineInfoRet",
            "CurrencyRef", "DataExtRet"
        };

        /// <summary>
        /// Initializes a new instance of the Account class
        /// </summary>
        /// <param name="companyFileName">The QuickBooks company file name</param>
        /// <param name="killExistingProcesses">Whether to kill existing QuickBooks processes</param>
        /// <exception cref="ArgumentException">Thrown when companyFileName is null or empty</exception>
        public Account(string companyFileName, bool killExistingProcesses = false)
        {
            // Checked before the session is created, so a blank name never opens a connection.
            if (string.IsNullOrWhiteSpace(companyFileName))
                throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

            _session = new Session();
            // The connection is opened in the constructor, so every method can assume an open
            // session unless the object is disposed.
            _session.OpenConnection(companyFileName, killExistingProcesses);
            // Starts empty so queries use Fields until an override is added.
            FieldsOverride = new List<string>();
        }

        /// <summary>
        /// Gets or sets the fields to include in queries
        /// </summary>
        public List<string> Fields
        {
            // The defaults are copied on first read, so adding to or removing from Fields never
            // changes the shared DefaultFields list.
            get => _fields ??= new List<string>(DefaultFields);
            // Assigning null restores a fresh copy of the defaults instead of leaving the list
            // null.
            set => _fields = value ?? new List<string>(DefaultFields);
        }

        /// <summary>
        /// Gets or sets the fields that override the default fields
        /// </summary>
        public List<string> FieldsOverride { get; set; }

        /// <summary>
        /// Gets the QuickBooks session
        /// </summary>
        public Session Session => _session;

        /// <summary>
        /// Asynchronously adds a new account to QuickBooks
        /// </summary>
        /// <param name="accountNumber">The account number</param>
        /// <param name="accountType">The type of account</param>
        /// <param name="description">The account description</param>
        /// <param name="name">The account name</param>
        /// <param name="note">Additional notes for the account</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The ListID of the new account</returns>
        /// <exception cref="ArgumentException">Thrown when required parameters are invalid</exception>
        /// <exception cref="InvalidOperationException">Thrown when account creation fails</exception>
        /// <exception cref="ObjectDisposedException">Thrown when object is disposed</exception>
        public async Task<string> AddAccountAsync(
            string accountNumber,
            ENAccountType accountType,
            string description,
            string name,
            string note,
            CancellationToken cancellationToken = default)
        {
            // The disposed check comes first, so a disposed object reports ObjectDisposedException
            // even when the arguments are also invalid.
            if (_disposed) throw new ObjectDisposedException(nameof(Account));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Account name cannot be null or empty", nameof(name));
            if (string.IsNullOrWhiteSpace(accountNumber))
                throw new ArgumentException("Account number cannot be null or empty", nameof(accountNumber));

            try
            {
                // Starts a fresh request set so this add is the only request sent by the DoAction
                // below.
                _session.ResetMessageRequest();
                var rqs = _session.MessageRequest.AppendAccountAddRq();

                rqs.IsActive.SetValue(true);
                rqs.AccountNumber.SetValue(accountNumber);
                rqs.AccountType.SetValue(accountType);
                // Names longer than 29 characters are cut to their first 29. A 35-character name
                // is sent as its first 29 characters, so two long names that share those 29
                // characters arrive as the same name.
                rqs.Name.SetValue(name.Length > 29 ? name.Substring(0, 29) : name);
                
                if (!string.IsNullOrWhiteSpace(description))
                {
                    // The note is kept only when a description is present; a note given alone is
                    // dropped. For example, "Rent" with note "Q1" becomes "Rent NOTE: Q1".
                    var fullDescription = string.IsNullOrWhiteSpace(note) 
                        ? description 
                        : $"{description} NOTE: {note}";
                    rqs.Desc.SetValue(fullDescription);
                }

                // The token is only honoured before the work starts. Once DoAction is running it
                // is not interrupted, and the method waits for it to finish.
                var xmlString = await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
                // The cache is cleared as soon as the request has run, before the reply is read,
                // so it is dropped even when the reply carries no new ListID.
                ClearCache();

                dynamic response = new DynamicXml(xmlString);
                try
                {
                    // If the reply has no AccountRet, the dynamic lookup throws. The handler then
                    // reads the status message from AccountAddRs to build the error. Callers see
                    // that error wrapped again by the outer catch, so the status text is on the
                    // inner exception.
                    return response.AccountRet.ListID.Value.ToString();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to add account. Status: {response.AccountAddRs.statusMessage.Value}", 
                        ex);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to add account", ex);
            }
        }

        /// <summary>
        /// Synchronously adds a new account to QuickBooks
        /// </summary>
        /// <param name="accountNumber">The account number</param>
        /// <param name="accountType">The type of account</param>
        /// <param name="description">The account description</param>
        /// <param name="name">The account name</param>
        /// <param name="note">Additional notes for the account</param>
        /// <returns>The ListID of the new account</returns>
        /// <exception cref="ArgumentException">Thrown when required parameters are invalid</exception>
        /// <exception cref="InvalidOperationException">Thrown when account creation fails</exception>
        /// <exception cref="ObjectDisposedException">Thrown when object is disposed</exception>
        public string AddAccount(
            string accountNumber,
            ENAccountType accountType,
            string description,
            string name,
            string note)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Account));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Account name cannot be null or empty", nameof(name));
            if (string.IsNullOrWhiteSpace(accountNumber))
                throw new ArgumentException("Account number cannot be null or empty", nameof(accountNumber));

            try
            {
                _session.ResetMessageRequest();
                var rqs = _session.MessageRequest.AppendAccountAddRq();

                rqs.IsActive.SetValue(true);
                rqs.AccountNumber.SetValue(accountNumber);
                rqs.AccountType.SetValue(accountType);
                rqs.Name.SetValue(name.Length > 29 ? name.Substring(0, 29) : name);
                
                if (!string.IsNullOrWhiteSpace(description))
                {
                    var fullDescription = string.IsNullOrWhiteSpace(note) 
                        ? description 
                        : $"{description} NOTE: {note}";
                    rqs.Desc.SetValue(fullDescription);
                }

                // Runs on the calling thread and blocks until the company file answers.
                var xmlString = _session.DoAction().ToXMLString();
                ClearCache();

                dynamic response = new DynamicXml(xmlString);
                try
                {
                    // Same reply handling as the async version: a missing AccountRet raises an
                    // error carrying the status message, which the outer catch wraps again.
                    return response.AccountRet.ListID.Value.ToString();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to add account. Status: {response.AccountAddRs.statusMessage.Value}", 
                        ex);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to add account", ex);
            }
        }

        /// <summary>
        /// Asynchronously deletes an account by its QuickBooks ID
        /// </summary>
        /// <param name="qbId">The QuickBooks ID of the account</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <exception cref="ArgumentException">Thrown when qbId is null or empty</exception>
        /// <exception cref="InvalidOperationException">Thrown when deletion fails</exception>
        /// <exception cref="ObjectDisposedException">Thrown when object is disposed</exception>
        public async Task DeleteAccountByIdAsync(string qbId, CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Account));
            if (string.IsNullOrWhiteSpace(qbId))
                throw new ArgumentException("QuickBooks ID cannot be null or empty", nameof(qbId));

            try
            {
                _session.ResetMessageRequest();
                var rqs = _session.MessageRequest.AppendListDelRq();
                // The list type tells the delete that the ID belongs to an account, not another
                // kind of list item.
                rqs.ListDelType.SetValue(ENListDelType.ldtAccount);
                rqs.ListID.SetValue(qbId);

                // As with the add, cancellation applies only before DoAction starts.
                await Task.Run(() => _session.DoAction(), cancellationToken);
                // Reached only when DoAction returns without throwing. A failed delete leaves the
                // cache as it was.
                ClearCache(); // Clear cache after deletion
            }
            catch (Exception ex)
            {
                // Any failure, from building the request or from the delete itself, is reported
                // with the ID that was asked for.
                throw new InvalidOperationException($"Failed to delete account with ID: {qbId}", ex);
            }
        }

        /// <summary>
        /// Synchronously deletes an account by its QuickBooks ID
        /// </summary>
        /// <param name="qbId">The QuickBooks ID of the account</param>
        /// <exception cref="ArgumentException">Thrown when qbId is null or empty</exception>
        /// <exception cref="InvalidOperationException">Thrown when deletion fails</exception>
        /// <exception cref="ObjectDisposedException">Thrown when object is disposed</exception>
        public void DeleteAccountById(string qbId)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Account));
            if (string.IsNullOrWhiteSpace(qbId))
                throw new ArgumentException("QuickBooks ID cannot be null or empty", nameof(qbId));

            try
            {
                _session.ResetMessageRequest();
                var rqs = _session.MessageRequest.AppendListDelRq();
                rqs.ListDelType.SetValue(ENListDelType.ldtAccount);
                rqs.ListID.SetValue(qbId);

                _session.DoAction();
                ClearCache(); // Clear cache after deletion
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to delete account with ID: {qbId}", ex);
            }
        }

        /// <summary>
        /// Disposes the account and its resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the list of accounts as a dynamic object
        /// </summary>
        /// <returns>Dynamic XML representation of accounts</returns>
        /// <exception cref="ObjectDisposedException">Thrown when object is disposed</exception>
        public dynamic GetAccountsDynamic()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Account));
            // The disposed check is repeated inside GetAccountsXml, so this result is built only
            // from a live session.
            return new DynamicXml(GetAccountsXml());
        }

        /// <summary>
        /// Gets the list of accounts as XML string
        /// </summary>
        /// <returns>XML string representation of accounts</returns>
        /// <exception cref="ObjectDisposedException">Thrown when object is disposed</exception>
        public string GetAccountsXml()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Account));
            // Clears earlier requests so the query below is sent alone.
            _session.ResetMessageRequest();
            var rqs = _session.MessageRequest.AppendAccountQueryRq();
            // A non-empty FieldsOverride replaces Fields entirely. An empty override falls back to
            // Fields, which is the default list unless it was set.
            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                // Only these elements are asked for, so fields left out of the list are absent
                // from the returned XML.
                rqs.IncludeRetElementList.Add(field);
            }
            // Nothing here catches errors, so query failures reach the caller unwrapped. The save
            // methods wrap them.
            var response = _session.DoAction();
            return response.ToXMLString();
        }

        /// <summary>
        /// Asynchronously saves the accounts XML to a file
        /// </summary>
        /// <param name="filePath">Optional file path, defaults to a new GUID filename</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <exception cref="ObjectDisposedException">Thrown when object is disposed</exception>
        /// <exception cref="InvalidOperationException">Thrown when file operation fails</exception>
        public async Task SaveAccountsXmlFileAsync(string? filePath = null, CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Account));
            
            try
            {
                // With no path given, a GUID-based name in the current working directory is used,
                // so repeated saves never overwrite each other.
                filePath ??= $"{Guid.NewGuid()}_accounts.xml";
                // The query runs inside the try, so both query and file failures surface as
                // InvalidOperationException.
                var xml = GetAccountsXml();
                await File.WriteAllTextAsync(filePath, xml, cancellationToken);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save accounts XML file", ex);
            }
        }

        /// <summary>
        /// Synchronously saves the accounts XML to a file
        /// </summary>
        /// <param name="filePath">Optional file path, defaults to a new GUID filename</param>
        /// <exception cref="ObjectDisposedException">Thrown when object is disposed</exception>
        /// <exception cref="InvalidOperationException">Thrown when file operation fails</exception>
        public void SaveAccountsXmlFile(string? filePath = null)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Account));
            
            try
            {
                // Same default naming as the async version: a unique file in the current working
                // directory.
                filePath ??= $"{Guid.NewGuid()}_accounts.xml";
                File.WriteAllText(filePath, GetAccountsXml());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save accounts XML file", ex);
            }
        }

        /// <summary>
        /// Clears the cached accounts data
        /// </summary>
        public void ClearCache()
        {
            _cachedAccounts = null;
        }

        /// <summary>
        /// Disposes the account with optional disposal of managed resources
        /// </summary>
        /// <param name="disposing">Whether to dispose managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so the session is disposed at most once.
            if (_disposed) return;

            if (disposing)
            {
                // The session is released only on an explicit Dispose, not when called with
                // disposing set to false.
                _session?.Dispose();
            }

            // Set even when disposing is false, so every public method afterwards throws
            // ObjectDisposedException.
            _disposed = true;
        }
    }
}
