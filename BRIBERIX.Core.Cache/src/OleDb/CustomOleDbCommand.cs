using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using BRIBERIX.Core.Cache.Sql;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace BRIBERIX.Core.Cache.OleDb;

/// <summary>
/// Custom command implementation that handles SQL translation between OLEDB and SQLite
/// </summary>
public class CustomOleDbCommand : DbCommand
{
    /// <summary>
    /// Every call is forwarded to this provider command (OleDb or SQLite); only CommandText is
    /// changed on the way through.
    /// </summary>
    private readonly DbCommand _underlyingCommand;
    /// <summary>
    /// The parent connection is kept so CommandText can choose its translation from the current
    /// mode, and so DbConnection returns the wrapper rather than the provider connection.
    /// </summary>
    private readonly CustomOleDbConnection _parentConnection;

    /// <summary>
    /// Initializes a new instance of the CustomOleDbCommand class
    /// </summary>
    /// <param name="parentConnection">The parent OLEDB connection</param>
    /// <param name="underlyingCommand">The underlying database command</param>
    public CustomOleDbCommand(CustomOleDbConnection parentConnection, DbCommand underlyingCommand)
    {
        _parentConnection = parentConnection ?? throw new ArgumentNullException(nameof(parentConnection));
        _underlyingCommand = underlyingCommand ?? throw new ArgumentNullException(nameof(underlyingCommand));
    }

    /// <summary>
    /// Translates SQL statements to OLEDB-compatible SQL
    /// </summary>
    /// <param name="sql">The original SQL statement</param>
    /// <returns>The translated SQL statement</returns>
    private string TranslateToOleDb(string sql)
    {
        // Null and empty text are passed through unchanged, so assigning null still reaches the
        // provider.
        if (string.IsNullOrEmpty(sql))
            return sql;

        var translatedSql = sql;

        try
        {
            // Basic translation to ensure compatibility
            // Handle CREATE TABLE IF NOT EXISTS for OLEDB
            translatedSql = Regex.Replace(
                translatedSql, 
                @"CREATE\s+TABLE\s+IF\s+NOT\s+EXISTS\s+(\w+)", 
                "IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='$1' AND xtype='U') CREATE TABLE $1",
                RegexOptions.IgnoreCase);

            // Translate auto increment (OLEDB uses IDENTITY)
            translatedSql = Regex.Replace(
                translatedSql,
                @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY(\s+AUTOINCREMENT)?",
                "$1 INT IDENTITY(1,1) PRIMARY KEY",
                RegexOptions.IgnoreCase);

            // Translate datetime functions
            translatedSql = Regex.Replace(
                translatedSql,
                @"DATETIME\s+DEFAULT\s+CURRENT_TIMESTAMP",
                "DATETIME2 DEFAULT GETDATE()",
                RegexOptions.IgnoreCase);

            return translatedSql;
        }
        catch (Exception)
        {
            // If translation fails, return original SQL
            return sql;
        }
    }

    /// <summary>
    /// Translates SQL statements to SQLite-compatible SQL
    /// </summary>
    /// <param name="sql">The original SQL statement</param>
    /// <returns>The translated SQL statement</returns>
    private string TranslateToSQLite(string sql)
    {
        if (string.IsNullOrEmpty(sql))
            return sql;

        var translatedSql = sql;

        try
        {
            // Remove dbo. schema prefix (SQLite doesn't use schemas)
            translatedSql = Regex.Replace(translatedSql, @"\[dbo\]\.", "", RegexOptions.IgnoreCase);
            translatedSql = Regex.Replace(translatedSql, @"dbo\.", "", RegexOptions.IgnoreCase);

            // Translate TOP clause (SQL Server specific) into a LIMIT at the end of its own query
            translatedSql = CustomCommand.ApplyTopAsLimit(translatedSql);

            // Translate ISNULL to IFNULL (SQLite equivalent)
            translatedSql = Regex.Replace(
                translatedSql, 
                @"ISNULL\s*\(", 
                "IFNULL(",
                RegexOptions.IgnoreCase);

            // Translate GETDATE() and GETUTCDATE()
            translatedSql = Regex.Replace(
                translatedSql, 
                @"GETDATE\s*\(\s*\)", 
                "datetime('now')",
                RegexOptions.IgnoreCase);

            // Both server clock functions become datetime('now'), which SQLite evaluates in UTC.
            translatedSql = Regex.Replace(
                translatedSql, 
                @"GETUTCDATE\s*\(\s*\)", 
                "datetime('now')",
                RegexOptions.IgnoreCase);

            // Translate NEWID() to UUID alternative
            translatedSql = Regex.Replace(
                translatedSql, 
                @"NEWID\s*\(\s*\)", 
                "lower(hex(randomblob(16)))",
                RegexOptions.IgnoreCase);

            // Translate CHARINDEX to INSTR
            translatedSql = Regex.Replace(
                translatedSql, 
                @"CHARINDEX\s*\(\s*([^,]+)\s*,\s*([^)]+)\s*\)", 
                "INSTR($2, $1)",
                RegexOptions.IgnoreCase);

            // Translate LEN to LENGTH
            translatedSql = Regex.Replace(
                translatedSql, 
                @"LEN\s*\(", 
                "LENGTH(",
                RegexOptions.IgnoreCase);

            // Translate SUBSTRING to SUBSTR
            translatedSql = Regex.Replace(
                translatedSql, 
                @"SUBSTRING\s*\(", 
                "SUBSTR(",
                RegexOptions.IgnoreCase);

            // Rewrite CREATE TABLE IF NOT EXISTS in SQL Server syntax when the connection is online
            if (!_parentConnection.IsOfflineMode)
            {
                // This block only runs when the connection is online, but this method is only
                // called when it is offline, so at the moment this branch does not run.
                var createTableMatch = Regex.Match(
                    translatedSql,
                    @"CREATE\s+TABLE\s+IF\s+NOT\s+EXISTS\s+(\w+)\s*\(([^;]+)\)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                
                if (createTableMatch.Success)
                {
                    var tableName = createTableMatch.Groups[1].Value;
                    var columns = createTableMatch.Groups[2].Value;
                    
                    var newCreateTable = $@"IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = '{tableName}')
                            CREATE TABLE {tableName} ({columns})";
                    
                    // The exact matched text is replaced, so an identical second occurrence would
                    // be rewritten as well.
                    translatedSql = translatedSql.Replace(createTableMatch.Value, newCreateTable);
                }
            }

            // Handle data type mappings for all statement types
            // NVARCHAR(MAX) -> TEXT
            translatedSql = Regex.Replace(translatedSql, @"\bNVARCHAR\s*\(\s*MAX\s*\)", "TEXT", RegexOptions.IgnoreCase);
            // NVARCHAR(n) -> TEXT  
            translatedSql = Regex.Replace(translatedSql, @"\bNVARCHAR\s*\(\s*\d+\s*\)", "TEXT", RegexOptions.IgnoreCase);
            // VARCHAR(MAX) -> TEXT
            translatedSql = Regex.Replace(translatedSql, @"\bVARCHAR\s*\(\s*MAX\s*\)", "TEXT", RegexOptions.IgnoreCase);
            // VARCHAR(n) -> TEXT
            translatedSql = Regex.Replace(translatedSql, @"\bVARCHAR\s*\(\s*\d+\s*\)", "TEXT", RegexOptions.IgnoreCase);
            // NTEXT -> TEXT
            translatedSql = Regex.Replace(translatedSql, @"\bNTEXT\b", "TEXT", RegexOptions.IgnoreCase);
            // Ensure TEXT stays as TEXT (SQLite supports TEXT)
            translatedSql = Regex.Replace(translatedSql, @"\bTEXT\b(?!\s*\()", "TEXT", RegexOptions.IgnoreCase);
            
            // BIGINT -> INTEGER (BIGINT not supported in SQLite)
            translatedSql = Regex.Replace(translatedSql, @"\bBIGINT\b", "INTEGER", RegexOptions.IgnoreCase);
            // SMALLINT -> INTEGER
            translatedSql = Regex.Replace(translatedSql, @"\bSMALLINT\b", "INTEGER", RegexOptions.IgnoreCase);
            // TINYINT -> INTEGER
            translatedSql = Regex.Replace(translatedSql, @"\bTINYINT\b", "INTEGER", RegexOptions.IgnoreCase);
            
            // DATETIME2 -> TEXT (SQLite stores dates as text)
            translatedSql = Regex.Replace(translatedSql, @"\bDATETIME2?\b(?!\s*\(\s*')", "TEXT", RegexOptions.IgnoreCase);
            // SMALLDATETIME -> TEXT
            translatedSql = Regex.Replace(translatedSql, @"\bSMALLDATETIME\b", "TEXT", RegexOptions.IgnoreCase);
            // UNIQUEIDENTIFIER -> TEXT (UUIDs as text in SQLite)
            translatedSql = Regex.Replace(translatedSql, @"\bUNIQUEIDENTIFIER\b", "TEXT", RegexOptions.IgnoreCase);

            // Remove SQL Server specific brackets around identifiers
            translatedSql = Regex.Replace(translatedSql, @"\[([^\]]+)\]", "$1", RegexOptions.IgnoreCase);
            
            // Handle SET NOCOUNT ON/OFF
            translatedSql = Regex.Replace(translatedSql, @"SET\s+NOCOUNT\s+(ON|OFF)", "", RegexOptions.IgnoreCase);

            // Type rewrites run on every statement, including queries, so a column or alias named
            // like a type (TEXT, DATETIME) is affected too.
            return translatedSql;
        }
        catch (Exception)
        {
            // If translation fails, return original SQL
            return sql;
        }
    }

    /// <summary>
    /// Gets or sets the text command to run
    /// </summary>
    public override string CommandText
    {
        get => _underlyingCommand.CommandText;
        // Translation happens once, at assignment, using the mode in force at that time; the
        // getter returns the translated text, not what the caller assigned.
        set => _underlyingCommand.CommandText = _parentConnection.IsOfflineMode 
            ? TranslateToSQLite(value) 
            : TranslateToOleDb(value);
    }

    /// <summary>
    /// Gets or sets the time to wait while executing the command
    /// </summary>
    public override int CommandTimeout
    {
        get => _underlyingCommand.CommandTimeout;
        set => _underlyingCommand.CommandTimeout = value;
    }

    /// <summary>
    /// Gets or sets how the CommandText property is interpreted
    /// </summary>
    public override CommandType CommandType
    {
        get => _underlyingCommand.CommandType;
        set => _underlyingCommand.CommandType = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the command object should be visible in a customized interface control
    /// </summary>
    public override bool DesignTimeVisible
    {
        get => _underlyingCommand.DesignTimeVisible;
        set => _underlyingCommand.DesignTimeVisible = value;
    }

    /// <summary>
    /// Gets or sets how command results are applied to the DataRow when used by the Update method
    /// </summary>
    public override UpdateRowSource UpdatedRowSource
    {
        get => _underlyingCommand.UpdatedRowSource;
        set => _underlyingCommand.UpdatedRowSource = value;
    }

    /// <summary>
    /// Gets or sets the DbConnection used by this command
    /// </summary>
    protected override DbConnection DbConnection
    {
        get => _parentConnection;
        // The command stays tied to its wrapper connection; reassigning it always throws.
        set => throw new NotSupportedException("Cannot change connection on CustomOleDbCommand");
    }

    /// <summary>
    /// Gets the collection of DbParameters
    /// </summary>
    protected override DbParameterCollection DbParameterCollection
        => _underlyingCommand.Parameters;

    /// <summary>
    /// Gets or sets the DbTransaction within which this DbCommand object executes
    /// </summary>
    protected override DbTransaction? DbTransaction
    {
        // The transaction is passed straight through, so it must be the provider transaction that
        // BeginDbTransaction returned.
        get => _underlyingCommand.Transaction;
        set => _underlyingCommand.Transaction = value;
    }

    /// <summary>
    /// Cancels the execution of a command
    /// </summary>
    public override void Cancel()
    {
        _underlyingCommand.Cancel();
    }

    /// <summary>
    /// Executes a SQL statement against the connection and returns the number of rows affected
    /// </summary>
    /// <returns>The number of rows affected</returns>
    public override int ExecuteNonQuery()
    {
        return _underlyingCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Executes a SQL statement against the connection and returns the number of rows affected
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the operation</param>
    /// <returns>A task representing the number of rows affected</returns>
    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        return await _underlyingCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Executes the query and returns the first column of the first row in the result set returned by the query
    /// </summary>
    /// <returns>The first column of the first row in the result set</returns>
    public override object? ExecuteScalar()
    {
        return _underlyingCommand.ExecuteScalar();
    }

    /// <summary>
    /// Executes the query and returns the first column of the first row in the result set returned by the query
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the operation</param>
    /// <returns>A task representing the first column of the first row in the result set</returns>
    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        return await _underlyingCommand.ExecuteScalarAsync(cancellationToken);
    }

    /// <summary>
    /// Creates a prepared version of the command on the data source
    /// </summary>
    public override void Prepare()
    {
        _underlyingCommand.Prepare();
    }

    /// <summary>
    /// Creates a new instance of a DbParameter object
    /// </summary>
    /// <returns>A DbParameter object</returns>
    protected override DbParameter CreateDbParameter()
    {
        // Parameters come from the provider command, so their type matches whichever database is
        // active.
        return _underlyingCommand.CreateParameter();
    }

    /// <summary>
    /// Sends the CommandText to the Connection and builds a DbDataReader
    /// </summary>
    /// <param name="behavior">One of the CommandBehavior values</param>
    /// <returns>A DbDataReader object</returns>
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        return _underlyingCommand.ExecuteReader(behavior);
    }

    /// <summary>
    /// An asynchronous version of ExecuteDbDataReader
    /// </summary>
    /// <param name="behavior">One of the CommandBehavior values</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation</param>
    /// <returns>A task representing the operation</returns>
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        return await _underlyingCommand.ExecuteReaderAsync(behavior, cancellationToken);
    }

    /// <summary>
    /// Releases the unmanaged resources and optionally releases the managed resources
    /// </summary>
    /// <param name="disposing">True to release both managed and unmanaged resources</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _underlyingCommand?.Dispose();
        }
        base.Dispose(disposing);
    }
}
