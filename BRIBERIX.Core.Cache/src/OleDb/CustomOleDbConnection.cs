using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Microsoft.Data.Sqlite;
using SqlConnection = Microsoft.Data.SqlClient.SqlConnection;

namespace BRIBERIX.Core.Cache.OleDb;

/// <summary>
/// Custom connection implementation that automatically switches between OLEDB and SQLite 
/// based on network connectivity, with ORM-like capabilities
/// </summary>
public class CustomOleDbConnection : DbConnection
{
    /// <summary>
    /// This holds an OleDbConnection when online and a SqliteConnection when offline; it is
    /// replaced when connectivity changes.
    /// </summary>
    private DbConnection? _underlyingConnection;
    private readonly string _oleDbConnString;
    private readonly string _sqliteConnString;
    private readonly int _connectivityTimeoutSeconds;
    private bool _isOffline = false;

    /// <summary>
    /// Initializes a new instance of the CustomOleDbConnection class
    /// </summary>
    /// <param name="oleDbConnString">The OLEDB connection string</param>
    /// <param name="sqliteDbPath">The SQLite database file path</param>
    /// <param name="connectivityTimeoutSeconds">Connection timeout in seconds (default: 5)</param>
    public CustomOleDbConnection(string oleDbConnString, string? sqliteDbPath = null, int connectivityTimeoutSeconds = 5)
    {
        _oleDbConnString = oleDbConnString ?? throw new ArgumentNullException(nameof(oleDbConnString));
        // Without a path, the SQLite file local_cache.db is created relative to the working
        // directory.
        _sqliteConnString = $"Data Source={sqliteDbPath ?? "local_cache.db"};";
        _connectivityTimeoutSeconds = connectivityTimeoutSeconds;

        // Check connectivity immediately to ensure connection is pre-configured
        CheckConnectivity();
        // The mode is fixed here by a blocking open; if the server is unreachable, constructing
        // the connection takes up to the connectivity timeout.
        InitializeConnection();
    }

    /// <summary>
    /// Gets a value indicating whether the connection is currently using offline SQLite mode
    /// </summary>
    public bool IsOfflineMode => _isOffline;

    /// <summary>
    /// Gets the current connection type being used
    /// </summary>
    public string CurrentConnectionType => _isOffline ? "SQLite" : "OleDb";

    /// <summary>
    /// Verifies network connectivity by attempting to open the OLEDB connection
    /// </summary>
    private void CheckConnectivity()
    {
        try
        {
            // Actually open the connection since OLEDB uses lazy connection
            var openTask = Task.Run(() =>
            {
                using var testConnection = new OleDbConnection(_oleDbConnString);
                // Offline is declared when Open throws or does not finish within the connectivity
                // timeout; any exception, including a bad connection string, counts as offline.
                testConnection.Open();
                testConnection.Close();
            });
            _isOffline = !openTask.Wait(TimeSpan.FromSeconds(_connectivityTimeoutSeconds));
        }
        catch (Exception)
        {
            _isOffline = true;
        }
    }

    /// <summary>
    /// Initializes the underlying database connection based on connectivity status
    /// </summary>
    private void InitializeConnection()
    {
        if (!_isOffline)
        {
            _underlyingConnection = new OleDbConnection(_oleDbConnString);
        }
        else
        {
            _underlyingConnection = new SqliteConnection(_sqliteConnString);
            // Ensure SQLite database file exists and is accessible
            EnsureSqliteDatabase();
        }
    }

    /// <summary>
    /// Ensures the SQLite database is properly initialized
    /// </summary>
    private void EnsureSqliteDatabase()
    {
        try
        {
            // If we're using SQLite, ensure the database file can be created/accessed
            if (_underlyingConnection is SqliteConnection sqliteConn)
            {
                // Just creating the connection will initialize the file
                using var tempConn = new SqliteConnection(_sqliteConnString);
                // Opening once creates the file if it is missing, so a path that cannot be opened
                // fails at construction with InvalidOperationException instead of on first use.
                tempConn.Open();
                tempConn.Close();
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to initialize SQLite database", ex);
        }
    }

    /// <summary>
    /// Tests whether the OLEDB data source can currently be reached
    /// </summary>
    /// <returns>True if the OLEDB connection could be opened, false otherwise</returns>
    public async Task<bool> TestConnectivityAsync()
    {
        try
        {
            // This only reports reachability; it never changes _isOffline or the underlying
            // connection. An open that does not finish within the connectivity timeout counts
            // as unreachable.
            await Task.Run(() =>
            {
                using var testConn = new OleDbConnection(_oleDbConnString);
                testConn.Open();
                // Close the connection since we're just testing
                testConn.Close();
            }).WaitAsync(TimeSpan.FromSeconds(_connectivityTimeoutSeconds));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Forces connectivity check and potentially switches between modes
    /// </summary>
    public async Task RefreshConnectivityAsync()
    {
        var wasOffline = _isOffline;
        // The check runs synchronously despite the async name.
        CheckConnectivity();
        
        // If connectivity status changed, reinitialize connection
        if (wasOffline != _isOffline)
        {
            // Switching modes disposes the old connection, so open state, transactions and
            // commands created on it are lost; commands keep their already translated text.
            _underlyingConnection?.Dispose();
            InitializeConnection();
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Creates a new command for the connection
    /// </summary>
    /// <returns>A new custom command instance</returns>
    public new DbCommand CreateCommand()
    {
        var underlyingCommand = _underlyingConnection?.CreateCommand();
        if (underlyingCommand == null)
            throw new InvalidOperationException("Underlying connection not initialized");
            
        // The wrapper is returned so every command text passes through translation.
        return new CustomOleDbCommand(this, underlyingCommand);
    }

    /// <summary>
    /// Creates a command for execution (required by DbConnection)
    /// </summary>
    /// <returns>A new custom command instance</returns>
    protected override DbCommand CreateDbCommand()
    {
        return CreateCommand();
    }

    /// <summary>
    /// Starts a database transaction
    /// </summary>
    /// <param name="isolationLevel">The isolation level of the transaction</param>
    /// <returns>A database transaction object</returns>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
        var transaction = _underlyingConnection?.BeginTransaction(isolationLevel);
        if (transaction == null)
        {
            throw new InvalidOperationException("Underlying connection not initialized");
        }
        return transaction;
    }

    /// <summary>
    /// Gets or sets the string used to open the connection
    /// </summary>
    public override string ConnectionString
    {
        // Setting this changes only the live provider connection; the stored strings used when
        // modes switch stay the same.
        get => _underlyingConnection?.ConnectionString ?? string.Empty;
        set
        {
            if (_underlyingConnection != null)
                _underlyingConnection.ConnectionString = value;
        }
    }

    /// <summary>
    /// Gets the name of the current database after a connection is opened
    /// </summary>
    public override string Database => _underlyingConnection?.Database ?? string.Empty;

    /// <summary>
    /// Gets the name of the database server to which to connect
    /// </summary>
    public override string DataSource => _underlyingConnection?.DataSource ?? string.Empty;

    /// <summary>
    /// Gets a string that represents the version of the server to which the object is connected
    /// </summary>
    public override string ServerVersion => _underlyingConnection?.ServerVersion ?? string.Empty;

    /// <summary>
    /// Gets the current state of the connection
    /// </summary>
    public override ConnectionState State => (ConnectionState?)_underlyingConnection?.State ?? ConnectionState.Closed;

    /// <summary>
    /// Opens a database connection with the settings specified by the ConnectionString
    /// </summary>
    public override void Open()
    {
        _underlyingConnection?.Open();
    }

    /// <summary>
    /// Opens a database connection asynchronously with the settings specified by the ConnectionString
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        // Already open connections are skipped, so calling OpenAsync twice does no harm.
        if (_underlyingConnection != null && _underlyingConnection.State != ConnectionState.Open)
            await _underlyingConnection.OpenAsync(cancellationToken);
    }

    /// <summary>
    /// Closes the connection to the database
    /// </summary>
    public override void Close()
    {
        _underlyingConnection?.Close();
    }

    /// <summary>
    /// Closes the connection to the database asynchronously
    /// </summary>
    /// <returns>A task representing the asynchronous operation</returns>
    public override async Task CloseAsync()
    {
        if (_underlyingConnection != null)
            await _underlyingConnection.CloseAsync();
    }

    /// <summary>
    /// Changes the current database for an open connection
    /// </summary>
    /// <param name="databaseName">The name of the database to use in place of the current database</param>
    public override void ChangeDatabase(string databaseName)
    {
        _underlyingConnection?.ChangeDatabase(databaseName);
    }

    /// <summary>
    /// Releases the unmanaged resources and optionally releases the managed resources
    /// </summary>
    /// <param name="disposing">True to release both managed and unmanaged resources</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _underlyingConnection?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Asynchronously releases the unmanaged resources and optionally releases the managed resources
    /// </summary>
    /// <returns>A task representing the asynchronous dispose operation</returns>
    public override async ValueTask DisposeAsync()
    {
        if (_underlyingConnection != null)
            await _underlyingConnection.DisposeAsync();
        await base.DisposeAsync();
    }
}
