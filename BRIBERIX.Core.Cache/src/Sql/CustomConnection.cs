/*
 * Wraps a single underlying database connection and forwards the standard DbConnection members to
 * it. That connection is SQL Server when a short probe open succeeds and a SQLite file when the
 * probe fails. The probe runs once in the constructor and again through RefreshConnectivityAsync
 * or HandleConnectionFailure. Either of those swaps in a fresh, unopened underlying connection
 * when the mode flips, so callers must open it again. HandleConnectionFailure only moves from
 * online to offline, guarded by a lock and a 30-second gap since the last probe, so within one
 * instance only RefreshConnectivityAsync can return to SQL Server. Commands are handed out wrapped
 * in CustomCommand, with a reference back to this connection.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Cache.Sql
{
    public class CustomConnection : DbConnection
    {
        /// <summary>
        /// Replaced rather than reconfigured on each mode change, and the old instance is disposed
        /// first, so references to it held elsewhere stop working.
        /// </summary>
        private DbConnection _underlyingConnection;
        private readonly string? _azureConnString;
        private readonly string _sqliteConnString;
        private readonly ILogger? _logger;
        private readonly int _connectivityTimeoutSeconds;
        private bool _isOffline = false;
        /// <summary>
        /// UTC time of the last probe, set whether it succeeded or failed, and compared against the
        /// 30-second interval before a failover is attempted.
        /// </summary>
        private DateTime _lastConnectivityCheck = DateTime.MinValue;
        private readonly TimeSpan _connectivityRecheckInterval = TimeSpan.FromSeconds(30);
        private readonly object _connectionLock = new object();

        public CustomConnection(string? azureConnString,
            string? sqliteDbPath = null,
            ILogger? logger = null,
            int connectivityTimeoutSeconds = 5)
        {
            // A null server connection string throws here, even for offline use. A null SQLite
            // path falls back to local_cache.db, relative to the process's current directory.
            _azureConnString = azureConnString ?? throw new ArgumentNullException(nameof(azureConnString));
            _sqliteConnString = $"Data Source={sqliteDbPath ?? "local_cache.db"};";
            _logger = logger;
            _connectivityTimeoutSeconds = connectivityTimeoutSeconds;

            // The probe must run before InitializeConnection, which reads _isOffline to choose the
            // provider.
            CheckConnectivity();
            InitializeConnection();
        }

        public bool IsOfflineMode => _isOffline;
        public string CurrentConnectionType => _isOffline ? "SQLite" : "SQL Server";

        private void CheckConnectivity()
        {
            try
            {
                _logger?.LogDebug("Checking Azure SQL connectivity...");

                // The probe copies the configured string but sets both the connect and command
                // timeouts to the constructor's value (default 5 seconds), so an unreachable
                // server fails fast instead of waiting for the usual default.
                var testConnStringBuilder = new SqlConnectionStringBuilder(_azureConnString)
                {
                    ConnectTimeout = _connectivityTimeoutSeconds,
                    CommandTimeout = _connectivityTimeoutSeconds
                };

                // A throwaway connection keeps the probe from touching the underlying connection.
                // Any exception, including one from a malformed connection string, counts as
                // offline.
                using (var testConn = new SqlConnection(testConnStringBuilder.ConnectionString))
                {
                    testConn.Open();
                    testConn.Close();
                    _isOffline = false;
                    _lastConnectivityCheck = DateTime.UtcNow;
                    _logger?.LogInformation("Azure SQL connectivity confirmed - using online mode");
                }
            }
            catch (Exception ex)
            {
                _isOffline = true;
                _lastConnectivityCheck = DateTime.UtcNow;
                _logger?.LogWarning(ex, "Azure SQL connectivity failed - switching to offline SQLite mode");
            }
        }

        private void InitializeConnection()
        {
            // The new connection is created closed; nothing here opens it.
            if (!_isOffline)
            {
                _underlyingConnection = new SqlConnection(_azureConnString);
            }
            else
            {
                _underlyingConnection = new SqliteConnection(_sqliteConnString);
                EnsureSqliteDatabase();
            }
        }

        private void EnsureSqliteDatabase()
        {
            try
            {
                // Create database if it doesn't exist
                if (_underlyingConnection is SqliteConnection sqliteConn)
                {
                    // Opening a SqliteConnection creates the database file when it is missing. The
                    // error is rethrown so that a failed creation aborts construction or the mode
                    // switch.
                    using var tempConn = new SqliteConnection(_sqliteConnString);
                    tempConn.Open();
                    tempConn.Close();
                    _logger?.LogDebug("SQLite database initialized");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to initialize SQLite database");
                throw;
            }
        }

        /// <summary>
        /// Runs the same probe asynchronously but only reports the result; it changes neither the
        /// mode nor the last-check time.
        /// </summary>
        public async Task<bool> TestConnectivityAsync()
        {
            try
            {
                var testConnStringBuilder = new SqlConnectionStringBuilder(_azureConnString)
                {
                    ConnectTimeout = _connectivityTimeoutSeconds,
                    CommandTimeout = _connectivityTimeoutSeconds
                };

                using (var testConn = new SqlConnection(testConnStringBuilder.ConnectionString))
                {
                    await testConn.OpenAsync();
                    await testConn.CloseAsync();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public async Task RefreshConnectivityAsync()
        {
            bool wasOffline = _isOffline;
            CheckConnectivity();

            // The connection is rebuilt only when the mode changes, so a refresh that keeps the
            // mode also keeps the current connection and its open state.
            if (wasOffline != _isOffline)
            {
                _underlyingConnection?.Dispose();
                InitializeConnection();
                _logger?.LogInformation($"Connection mode changed from {(wasOffline ? "offline" : "online")} to {(_isOffline ? "offline" : "online")}");
            }
        }

        internal bool HandleConnectionFailure(Exception ex)
        {
            // Only process failures if we're currently online
            if (!_isOffline && IsSqlServerConnectionFailure(ex))
            {
                lock (_connectionLock)
                {
                    // Double-check pattern to avoid multiple failovers
                    if (!_isOffline && ShouldCheckConnectivity())
                    {
                        _logger?.LogWarning(ex, "SQL Server connection failure detected, attempting failover to SQLite");

                        try
                        {
                            // Force immediate connectivity recheck
                            _lastConnectivityCheck = DateTime.MinValue;
                            CheckConnectivity();

                            // If the server answers again, the mode stays online, the current
                            // connection is kept and false is returned.
                            if (_isOffline)
                            {
                                // Switch to SQLite
                                _underlyingConnection?.Dispose();
                                InitializeConnection();
                                _logger?.LogInformation("Successfully failed over to SQLite mode");
                                return true;
                            }
                        }
                        catch (Exception recheckEx)
                        {
                            _logger?.LogError(recheckEx, "Failed to failover to SQLite");
                        }
                    }
                }
            }

            return false;
        }

        private bool IsSqlServerConnectionFailure(Exception ex)
        {
            if (ex == null) return false;

            // Matches lowercase substrings of the top-level message only; inner exceptions and
            // error numbers are not inspected.
            var message = ex.Message?.ToLowerInvariant();
            if (message == null) return false;

            var isFailure = message.Contains("cannot open database") ||
                            message.Contains("server was not found") ||
                            message.Contains("network-related") ||
                            message.Contains("transport-level error") ||
                            message.Contains("connection was forcibly closed") ||
                            message.Contains("instance-specific error") ||
                            message.Contains("login failed") ||
                            message.Contains("login timeout expired") ||
                            message.Contains("user does not have permission") ||
                            message.Contains("timeout expired") ||
                            message.Contains("connection timeout") ||
                            message.Contains("sqlexception") ||
                            message.Contains("could not open a connection") ||
                            message.Contains("the server was not found or was not accessible");

            if (isFailure)
            {
                _logger?.LogWarning($"SQL Server failure detected - Error: {ex.Message}");
            }

            return isFailure;
        }

        private bool ShouldCheckConnectivity()
        {
            // More than 30 seconds must have passed since the last probe.
            return DateTime.UtcNow - _lastConnectivityCheck > _connectivityRecheckInterval;
        }

        // Implement DbConnection abstract methods
        public override string? ConnectionString
        {
            get => _underlyingConnection?.ConnectionString ?? string.Empty;
            set
            {
                if (_underlyingConnection != null)
                    _underlyingConnection.ConnectionString = value;
            }
        }

        public override string? Database => _underlyingConnection?.Database ?? string.Empty;
        public override string? DataSource => _underlyingConnection?.DataSource ?? string.Empty;
        public override string? ServerVersion => _underlyingConnection?.ServerVersion ?? string.Empty;
        public override ConnectionState State => _underlyingConnection?.State ?? ConnectionState.Closed;

        /// <summary>
        /// Unlike OpenAsync, this does not check whether the connection is already open.
        /// </summary>
        public override void Open() => _underlyingConnection?.Open();

        public override async Task OpenAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Skipping an already open connection lets callers invoke OpenAsync before every
            // operation.
            if (_underlyingConnection != null && _underlyingConnection.State != ConnectionState.Open)
                await _underlyingConnection.OpenAsync(cancellationToken);
        }

        public override void Close() => _underlyingConnection?.Close();

        public override async Task CloseAsync()
        {
            if (_underlyingConnection != null)
                await _underlyingConnection.CloseAsync();
        }

        /// <summary>
        /// Hides the non-virtual DbConnection.CreateCommand. CreateDbCommand forwards here, so
        /// callers holding a DbConnection reference also get a CustomCommand.
        /// </summary>
        public DbCommand CreateCommand()
        {
            var baseCmd = _underlyingConnection?.CreateCommand()
                ?? throw new InvalidOperationException("Underlying connection not initialized");
            return new CustomCommand(this, baseCmd, _logger);
        }

        protected override DbCommand CreateDbCommand()
        {
            return this.CreateCommand();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            var transaction = _underlyingConnection?.BeginTransaction(isolationLevel);
            if (transaction == null)
            {
                throw new InvalidOperationException("Underlying connection not initialized");
            }
            return transaction;
        }

        public override void ChangeDatabase(string databaseName) => _underlyingConnection?.ChangeDatabase(databaseName);

        /// <summary>
        /// Only the current underlying connection is disposed here; earlier ones were disposed when
        /// the mode switched.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _underlyingConnection?.Dispose();
            }
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            if (_underlyingConnection != null)
                await _underlyingConnection.DisposeAsync();
            await base.DisposeAsync();
        }
    }
}
