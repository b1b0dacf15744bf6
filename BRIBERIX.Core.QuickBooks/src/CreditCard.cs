using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// Provides functionality to interact with Credit Card transactions in QuickBooks.
    /// Offers both read and write operations with synchronous and asynchronous variants.
    /// </summary>
    public class CreditCard : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Field names passed to IncludeRetElementList to limit what the charge query returns;
        /// Fields starts as a copy, so editing it never changes this shared list.
        /// </summary>
        private static readonly IReadOnlyList<string> DefaultFields = new List<string>
        {
            "TxnID",
            "TimeCreated",
            "TimeModified",
            "EditSequence",
            "TxnNumber",
            "AccountRef",
            "PayeeEntityRef",
            "TxnDate",
            "Amount",
            "Memo",
            "IsPaid",
            "CurrencyRef",
            "ExchangeRate",
            "ExternalGUID",
            "ExpenseLineRet"
        };

        private readonly Session _session;
        private List<string> _fields;
        private List<object> _cachedCreditCards;
        private bool _disposed;
        private readonly object _lockObject = new();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the CreditCard class.
        /// </summary>
        /// <param name="companyFileName">Path to the QuickBooks company file</param>
        /// <param name="killExistingProcesses">Whether to kill existing QuickBooks processes</param>
        public CreditCard(string companyFileName, bool killExistingProcesses = false)
        {
            // Validated before the session is created so no connection is opened for a bad path.
            if (string.IsNullOrWhiteSpace(companyFileName))
                throw new ArgumentException("Company file name cannot be null or empty", nameof(companyFileName));

            _session = new Session();
            // The connection is opened in the constructor, so a failure here throws before the
            // object exists and nothing is left to dispose.
            _session.OpenConnection(companyFileName, killExistingProcesses);
            // Starts empty so the query falls back to Fields until a caller supplies an override.
            FieldsOverride = new List<string>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the list of fields to include in credit card queries.
        /// </summary>
        public List<string> Fields
        {
            get
            {
                // Lazily copies DefaultFields on first read so each instance edits its own list.
                if (_fields == null)
                {
                    _fields = new List<string>(DefaultFields);
                }
                return _fields;
            }
            // Assigning null restores a fresh copy of the defaults instead of storing null.
            set => _fields = value ?? new List<string>(DefaultFields);
        }

        /// <summary>
        /// Gets or sets a list of fields to override the default fields.
        /// If specified, these fields will be used instead of the default fields.
        /// </summary>
        public List<string> FieldsOverride { get; set; }

        /// <summary>
        /// Gets the underlying QuickBooks session.
        /// </summary>
        public Session Session => _session;

        #endregion

        #region Async Methods

        /// <summary>
        /// Asynchronously gets credit card data from QuickBooks as a dynamic object.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the operation</param>
        /// <returns>DynamicXml object containing the credit card data</returns>
        public async Task<dynamic> GetCreditCardsDynamicAsync(CancellationToken cancellationToken = default)
        {
            // Each public entry point checks _disposed first because the session is released on
            // dispose.
            if (_disposed)
                throw new ObjectDisposedException(nameof(CreditCard));

            return new DynamicXml(await GetCreditCardsXmlAsync(cancellationToken));
        }

        /// <summary>
        /// Synchronously gets credit card data from QuickBooks as a dynamic object.
        /// </summary>
        /// <returns>DynamicXml object containing the credit card data</returns>
        public dynamic GetCreditCardsDynamic()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CreditCard));

            return new DynamicXml(GetCreditCardsXml());
        }

        /// <summary>
        /// Asynchronously gets credit card data from QuickBooks as an XML string.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the operation</param>
        /// <returns>XML string containing the credit card data</returns>
        public async Task<string> GetCreditCardsXmlAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CreditCard));

            // The request set on the shared session is cleared first so requests appended by
            // earlier calls are not sent again with this query.
            _session.ResetMessageRequest();
            var ccQuery = _session.MessageRequest.AppendCreditCardChargeQueryRq();

            // A non-empty FieldsOverride replaces Fields entirely rather than merging with it; an
            // empty override list falls back to Fields, which itself falls back to DefaultFields.
            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                ccQuery.IncludeRetElementList.Add(field);
            }

            // Task.Run moves the blocking SDK round trip off the caller's thread; the query itself
            // is assembled synchronously above.
            return await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
        }

        /// <summary>
        /// Synchronously gets credit card data from QuickBooks as an XML string.
        /// </summary>
        /// <returns>XML string containing the credit card data</returns>
        public string GetCreditCardsXml()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CreditCard));

            _session.ResetMessageRequest();
            var ccQuery = _session.MessageRequest.AppendCreditCardChargeQueryRq();

            var fieldsToInclude = FieldsOverride.Any() ? FieldsOverride : Fields;
            foreach (var field in fieldsToInclude)
            {
                ccQuery.IncludeRetElementList.Add(field);
            }

            return _session.DoAction().ToXMLString();
        }

        #endregion

        #region Write Methods

        /// <summary>
        /// Asynchronously creates a new credit card charge in QuickBooks.
        /// </summary>
        /// <param name="accountName">Name of the credit card account</param>
        /// <param name="date">Transaction date</param>
        /// <param name="reference">Reference number</param>
        /// <param name="amount">Transaction amount</param>
        /// <param name="memo">Transaction memo</param>
        /// <param name="payeeFullName">Full name of the payee</param>
        /// <param name="e_account">Expense account</param>
        /// <param name="e_memo">Expense line memo</param>
        /// <param name="e_customer">Expense line customer</param>
        /// <param name="e_class">Expense line class</param>
        /// <param name="e_employee">Expense line employee</param>
        /// <param name="cancellationToken">Cancellation token for the operation</param>
        /// <returns>XML response from QuickBooks</returns>
        public async Task<string> CreateCreditCardChargeAsync(
            string accountName,
            string date,
            string reference,
            string amount,
            string memo,
            string payeeFullName,
            string e_account,
            string e_memo,
            string e_customer,
            string e_class,
            string e_employee,
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CreditCard));

            if (string.IsNullOrWhiteSpace(accountName))
                throw new ArgumentException("Account name cannot be null or empty", nameof(accountName));
            if (string.IsNullOrWhiteSpace(date))
                throw new ArgumentException("Date cannot be null or empty", nameof(date));
            if (string.IsNullOrWhiteSpace(amount))
                throw new ArgumentException("Amount cannot be null or empty", nameof(amount));
            if (string.IsNullOrWhiteSpace(payeeFullName))
                throw new ArgumentException("Payee full name cannot be null or empty", nameof(payeeFullName));

            try
            {
                // Clears the shared session's request set so only this add request is sent;
                // concurrent calls on one instance would overwrite each other's request because
                // nothing here takes _lockObject.
                _session.ResetMessageRequest();
                var ccAdd = _session.MessageRequest.AppendCreditCardChargeAddRq();

                ccAdd.AccountRef.FullName.SetValue(accountName);
                // A date that fails DateTime.TryParse is silently dropped, so no TxnDate is set
                // and the request goes out without one instead of throwing; the null/whitespace
                // check above is the only rejection.
                if (DateTime.TryParse(date, out DateTime parsedDate))
                {
                    ccAdd.TxnDate.SetValue(parsedDate);
                }

                if (!string.IsNullOrWhiteSpace(reference))
                {
                    ccAdd.RefNumber.SetValue(reference);
                }

                if (!string.IsNullOrWhiteSpace(memo))
                {
                    ccAdd.Memo.SetValue(memo);
                }

                // Exactly one expense line is appended per charge, and the whole amount is placed
                // on it.
                var ccExpense = ccAdd.ExpenseLineAddList.Append();
                // An amount that does not parse as a double fails the request; parsing uses the
                // current culture and refuses group separators, so "1,50" is not read as 150 on a
                // machine whose decimal separator is a period.
                if (double.TryParse(amount, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsedAmount))
                {
                    ccExpense.Amount.SetValue(parsedAmount);
                }
                else
                {
                    throw new ArgumentException("Amount is not a valid number", nameof(amount));
                }

                if (!string.IsNullOrWhiteSpace(e_class))
                {
                    ccExpense.ClassRef.FullName.SetValue(e_class);
                }

                if (!string.IsNullOrWhiteSpace(e_employee))
                {
                    // The employee value is written to the expense line's SalesRepRef.
                    ccExpense.SalesRepRef.FullName.SetValue(e_employee);
                }

                if (!string.IsNullOrWhiteSpace(e_customer))
                {
                    ccExpense.CustomerRef.FullName.SetValue(e_customer);
                }

                if (!string.IsNullOrWhiteSpace(e_memo))
                {
                    ccExpense.Memo.SetValue(e_memo);
                }

                if (!string.IsNullOrWhiteSpace(e_account))
                {
                    ccExpense.AccountRef.FullName.SetValue(e_account);
                }

                // The payee is set last, but the order of SetValue calls does not affect the
                // request, which is sent only by DoAction.
                ccAdd.PayeeEntityRef.FullName.SetValue(payeeFullName);

                // The request is built on the calling thread and only DoAction runs on the pool;
                // the token can stop the task before it starts but cannot interrupt a DoAction
                // already in progress.
                var response = await Task.Run(() => _session.DoAction().ToXMLString(), cancellationToken);
                // Runs only after DoAction returns, so a failed add leaves any cached data in
                // place.
                ClearCache();

                return response;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to create credit card charge", ex);
            }
        }

        /// <summary>
        /// Synchronously creates a new credit card charge in QuickBooks.
        /// For parameter descriptions, see the async version.
        /// </summary>
        public string CreateCreditCardCharge(
            string accountName,
            string date,
            string reference,
            string amount,
            string memo,
            string payeeFullName,
            string e_account,
            string e_memo,
            string e_customer,
            string e_class,
            string e_employee)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CreditCard));

            if (string.IsNullOrWhiteSpace(accountName))
                throw new ArgumentException("Account name cannot be null or empty", nameof(accountName));
            if (string.IsNullOrWhiteSpace(date))
                throw new ArgumentException("Date cannot be null or empty", nameof(date));
            if (string.IsNullOrWhiteSpace(amount))
                throw new ArgumentException("Amount cannot be null or empty", nameof(amount));
            if (string.IsNullOrWhiteSpace(payeeFullName))
                throw new ArgumentException("Payee full name cannot be null or empty", nameof(payeeFullName));

            try
            {
                _session.ResetMessageRequest();
                var ccAdd = _session.MessageRequest.AppendCreditCardChargeAddRq();

                ccAdd.AccountRef.FullName.SetValue(accountName);
                if (DateTime.TryParse(date, out DateTime parsedDate))
                {
                    ccAdd.TxnDate.SetValue(parsedDate);
                }

                if (!string.IsNullOrWhiteSpace(reference))
                {
                    ccAdd.RefNumber.SetValue(reference);
                }

                if (!string.IsNullOrWhiteSpace(memo))
                {
                    ccAdd.Memo.SetValue(memo);
                }

                var ccExpense = ccAdd.ExpenseLineAddList.Append();
                if (double.TryParse(amount, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsedAmount))
                {
                    ccExpense.Amount.SetValue(parsedAmount);
                }
                else
                {
                    throw new ArgumentException("Amount is not a valid number", nameof(amount));
                }

                if (!string.IsNullOrWhiteSpace(e_class))
                {
                    ccExpense.ClassRef.FullName.SetValue(e_class);
                }

                if (!string.IsNullOrWhiteSpace(e_employee))
                {
                    ccExpense.SalesRepRef.FullName.SetValue(e_employee);
                }

                if (!string.IsNullOrWhiteSpace(e_customer))
                {
                    ccExpense.CustomerRef.FullName.SetValue(e_customer);
                }

                if (!string.IsNullOrWhiteSpace(e_memo))
                {
                    ccExpense.Memo.SetValue(e_memo);
                }

                if (!string.IsNullOrWhiteSpace(e_account))
                {
                    ccExpense.AccountRef.FullName.SetValue(e_account);
                }

                ccAdd.PayeeEntityRef.FullName.SetValue(payeeFullName);

                var response = _session.DoAction().ToXMLString();
                ClearCache();

                return response;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to create credit card charge", ex);
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Clears any cached credit card data.
        /// </summary>
        public void ClearCache()
        {
            // Only resets the field; the query methods read from the session directly.
            _cachedCreditCards = null;
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guard makes repeated Dispose calls harmless.
            if (_disposed) return;

            if (disposing)
            {
                // The session is released only on an explicit Dispose, not from a finalizer path.
                _session?.Dispose();
            }

            _disposed = true;
        }

        #endregion
    }
}
