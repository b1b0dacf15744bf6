/*
 * Wraps a provider DbCommand so that it reports a CustomConnection as its connection and rewrites
 * SQL text as it is assigned. When the connection reports offline mode, the text is turned into
 * SQLite syntax (LIMIT, IFNULL, datetime('now'), TEXT and INTEGER types). Otherwise a few
 * SQLite-style table definitions are turned into SQL Server syntax. Most properties, the
 * parameters and the transaction are forwarded to the wrapped command. Each execute method runs
 * the wrapped command; on an exception it asks the connection to handle the failure and, if that
 * returns true, builds a fresh command on the connection with the same text, type and parameters
 * and runs it once.
 */
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace BRIBERIX.Core.Cache.Sql
{
    /// <summary>
    /// The connection is fixed at construction and cannot be replaced afterwards; everything else a
    /// DbCommand exposes is forwarded or overridden here.
    /// </summary>
    public class CustomCommand : DbCommand
    {
        /// <summary>
        /// Does all real execution and holds the text, parameters, timeout and transaction; this
        /// wrapper keeps no separate copy of them.
        /// </summary>
        private readonly DbCommand _underlyingCommand;
        /// <summary>
        /// Read for IsOfflineMode whenever text is assigned, asked to handle execution failures,
        /// and used to create the retry command.
        /// </summary>
        private readonly CustomConnection _parentConnection;
        /// <summary>
        /// May be null; every log call is null-conditional, so without a logger nothing is written
        /// and nothing throws.
        /// </summary>
        private readonly ILogger? _logger;

        /// <summary>
        /// Both the connection and the wrapped command are required and throw ArgumentNullException
        /// when null; only the logger may be omitted.
        /// </summary>
        public CustomCommand(CustomConnection parentConnection, DbCommand underlyingCommand, ILogger? logger = null)
        {
            _parentConnection = parentConnection ?? throw new ArgumentNullException(nameof(parentConnection));
            _underlyingCommand = underlyingCommand ?? throw new ArgumentNullException(nameof(underlyingCommand));
            _logger = logger;
        }

        /// <summary>
        /// Applies three rewrites in order. For example "Id INTEGER PRIMARY KEY AUTOINCREMENT"
        /// becomes "Id INT IDENTITY(1,1) PRIMARY KEY", and "CREATE TABLE IF NOT EXISTS Users"
        /// becomes a CREATE TABLE guarded by a sysobjects check for a user table named Users. Text
        /// matching none of the patterns comes back unchanged.
        /// </summary>
        private string TranslateToSqlServer(string sql)
        {
            // Null and empty text go straight back, so the regex calls never receive them.
            if (string.IsNullOrEmpty(sql))
                return sql;

            string translatedSql = sql;

            try
            {
                // Handle CREATE TABLE IF NOT EXISTS (if any legacy queries still use this format)
                translatedSql = Regex.Replace(translatedSql,
                    @"CREATE\s+TABLE\s+IF\s+NOT\s+EXISTS\s+(\w+)",
                    match => $"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='{match.Groups[1].Value}' AND xtype='U') CREATE TABLE {match.Groups[1].Value}",
                    RegexOptions.IgnoreCase);

                // Handle INTEGER PRIMARY KEY AUTOINCREMENT (if any legacy queries still use this format)
                translatedSql = Regex.Replace(translatedSql,
                    @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY(\s+AUTOINCREMENT)?",
                    "$1 INT IDENTITY(1,1) PRIMARY KEY",
                    RegexOptions.IgnoreCase);

                // Handle CURRENT_TIMESTAMP
                translatedSql = Regex.Replace(translatedSql,
                    @"DATETIME\s+DEFAULT\s+CURRENT_TIMESTAMP",
                    "DATETIME2 DEFAULT GETDATE()",
                    RegexOptions.IgnoreCase);

                return translatedSql;
            }
            catch (Exception ex)
            {
                // Any exception from a rewrite discards every partial change and the original text
                // is returned, so the command still runs with exactly what the caller wrote.
                _logger?.LogWarning(ex, "Failed to translate SQL to SQL Server format: {Sql}", sql);
                return sql;
            }
        }

        /// <summary>
        /// Moves each SELECT TOP n into a LIMIT n at the end of that SELECT: before a closing
        /// parenthesis, a semicolon or a compound operator. A compound member is wrapped in a
        /// subquery so the LIMIT stays with it.
        /// </summary>
        internal static string ApplyTopAsLimit(string sql)
        {
            // Group 1 captures only the digits of the row count, which become the LIMIT value.
            var topPattern = new Regex(@"SELECT\s+TOP\s+(\d+)", RegexOptions.IgnoreCase);
            // The \G anchor makes this match only at the exact scan position, so a compound
            // keyword counts only where the scan reaches it at depth zero; \b keeps longer words
            // such as UNIONS from matching.
            var compoundPattern = new Regex(@"\G\b(UNION|INTERSECT|EXCEPT)\b", RegexOptions.IgnoreCase);
            // Each pass rewrites one TOP and then searches again from the same position, so a TOP
            // nested inside the rewritten body, such as one in a subquery, is handled on a later
            // pass.
            var match = topPattern.Match(sql);
            while (match.Success)
            {
                var start = match.Index;
                // The scan starts right after "SELECT TOP n" and walks forward to find where this
                // SELECT's body stops.
                var end = start + match.Length;
                var depth = 0;
                // A SELECT directly preceded by UNION, UNION ALL, INTERSECT or EXCEPT is a later
                // compound member, so it is wrapped even when nothing follows it; in "... UNION
                // SELECT TOP 3 B FROM U" this holds for the second SELECT.
                var compound = Regex.IsMatch(sql.Substring(0, start), @"\b(UNION(\s+ALL)?|INTERSECT|EXCEPT)\s*$", RegexOptions.IgnoreCase);
                var inQuote = false;
                while (end < sql.Length)
                {
                    var c = sql[end];
                    // A single quote toggles string state, so parentheses, semicolons and keywords
                    // inside a literal are ignored; a doubled quote toggles twice and leaves the
                    // state as it was.
                    if (c == '\'')
                        inQuote = !inQuote;
                    else if (!inQuote)
                    {
                        // At depth zero a closing parenthesis belongs to an enclosing subquery and
                        // a semicolon ends the statement, so the body stops before either; "IN
                        // (SELECT TOP 1 Id FROM X)" becomes "IN (SELECT Id FROM X LIMIT 1)".
                        if (depth == 0 && (c == ')' || c == ';'))
                            break;
                        // A compound keyword at depth zero also ends the body and marks this
                        // SELECT as a compound member that needs wrapping.
                        if (depth == 0 && compoundPattern.IsMatch(sql, end))
                        {
                            compound = true;
                            break;
                        }
                        // Parentheses opened inside the body, such as function calls or
                        // subqueries, must close again before a ')' can end it.
                        if (c == '(') depth++;
                        else if (c == ')') depth--;
                    }
                    end++;
                }
                // Trailing whitespace is trimmed so the LIMIT follows the last token directly, and
                // the whitespace before the next keyword stays outside the body.
                var bodyEnd = end;
                while (bodyEnd > start && char.IsWhiteSpace(sql[bodyEnd - 1]))
                    bodyEnd--;
                // The captured group holds only digits, so the LIMIT never carries anything but a number.
                var body = "SELECT" + sql.Substring(start + match.Length, bodyEnd - start - match.Length) + " LIMIT " + match.Groups[1].Value;
                // Wrapping keeps the LIMIT bound to this member alone. In "SELECT TOP 2 A FROM T
                // UNION SELECT TOP 3 B FROM U", the first pass stops at UNION and yields "SELECT *
                // FROM (SELECT A FROM T LIMIT 2) UNION ...". The second pass sees the preceding
                // UNION and yields "SELECT * FROM (SELECT B FROM U LIMIT 3)".
                if (compound)
                    body = "SELECT * FROM (" + body + ")";
                // Only the span from the SELECT to the trimmed body end is replaced; the text
                // before it and the terminator after it are kept.
                sql = sql.Substring(0, start) + body + sql.Substring(bodyEnd);
                // The rewritten body no longer contains this TOP, so rescanning from start cannot
                // match it again, and the loop ends once no TOP remains.
                match = topPattern.Match(sql, start);
            }
            return sql;
        }

        /// <summary>
        /// Each rewrite works on the output of the one before, so moving a step changes what later
        /// patterns see. For example CHARINDEX('a', Name) becomes INSTR(Name, 'a'), because the two
        /// functions take their arguments in opposite order.
        /// </summary>
        private string TranslateToSQLite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;

            string translatedSql = sql;

            try
            {
                // Handle [dbo] schema removal - SQLite doesn't use schemas
                translatedSql = Regex.Replace(translatedSql,
                    @"\[dbo\]\.",
                    "",
                    RegexOptions.IgnoreCase);
                // The bracketed form needs its own pattern and runs first: in "[dbo]." the text
                // after dbo is "].", which this unbracketed pattern does not match.
                translatedSql = Regex.Replace(translatedSql,
                    @"dbo\.",
                    "",
                    RegexOptions.IgnoreCase);

                // Handle SELECT TOP N -> SELECT ... LIMIT N
                // Each TOP is removed and its LIMIT is placed at the end of its own SELECT. For
                // example, "SELECT TOP 5 Name FROM dbo.Users" becomes "SELECT Name FROM Users LIMIT 5".
                translatedSql = ApplyTopAsLimit(translatedSql);

                // Handle ISNULL -> IFNULL
                translatedSql = Regex.Replace(translatedSql,
                    @"ISNULL\s*\(",
                    "IFNULL(",
                    RegexOptions.IgnoreCase);

                // Handle GETDATE() -> datetime('now')
                translatedSql = Regex.Replace(translatedSql,
                    @"GETDATE\s*\(\s*\)",
                    "datetime('now')",
                    RegexOptions.IgnoreCase);

                // Handle GETUTCDATE() -> datetime('now')
                translatedSql = Regex.Replace(translatedSql,
                    @"GETUTCDATE\s*\(\s*\)",
                    "datetime('now')",
                    RegexOptions.IgnoreCase);

                // Handle NEWID() -> lower(hex(randomblob(16)))
                translatedSql = Regex.Replace(translatedSql,
                    @"NEWID\s*\(\s*\)",
                    "lower(hex(randomblob(16)))",
                    RegexOptions.IgnoreCase);

                // Handle CHARINDEX -> INSTR
                translatedSql = Regex.Replace(translatedSql,
                    @"CHARINDEX\s*\(\s*([^,]+)\s*,\s*([^)]+)\s*\)",
                    "INSTR($2, $1)",
                    RegexOptions.IgnoreCase);

                // Handle LEN() -> LENGTH()
                translatedSql = Regex.Replace(translatedSql,
                    @"LEN\s*\(",
                    "LENGTH(",
                    RegexOptions.IgnoreCase);

                // Handle SUBSTRING -> SUBSTR
                translatedSql = Regex.Replace(translatedSql,
                    @"SUBSTRING\s*\(",
                    "SUBSTR(",
                    RegexOptions.IgnoreCase);

                // Convert CREATE TABLE IF NOT EXISTS to SQL Server syntax when not in offline mode
                if (!_parentConnection.IsOfflineMode)
                {
                    // Runs only when the connection reports it is not offline. Singleline lets the
                    // column list span lines, and the greedy [^;]+ makes the column group run to
                    // the last ')' before any semicolon.
                    var createTableMatch = Regex.Match(translatedSql, @"CREATE\s+TABLE\s+IF\s+NOT\s+EXISTS\s+(\w+)\s*\(([^;]+)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (createTableMatch.Success)
                    {
                        var tableName = createTableMatch.Groups[1].Value;
                        var columns = createTableMatch.Groups[2].Value;
                        var sqlServerVersion = $@"IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = '{tableName}')
                            CREATE TABLE {tableName} ({columns})";

                        // Replace swaps every occurrence of the exact matched text, not only the
                        // first match position.
                        translatedSql = translatedSql.Replace(createTableMatch.Value, sqlServerVersion);
                    }
                }

                // ===== Query parameter type conversions =====

                // Replace NVARCHAR(MAX), NVARCHAR(n) -> TEXT
                translatedSql = Regex.Replace(translatedSql, @"\bNVARCHAR\s*\(\s*MAX\s*\)", "TEXT", RegexOptions.IgnoreCase);
                // The \b anchors keep these patterns from matching inside longer words; VARCHAR is
                // not found within NVARCHAR, because the N before it leaves no word boundary,
                // which is why each spelling has its own patterns.
                translatedSql = Regex.Replace(translatedSql, @"\bNVARCHAR\s*\(\s*\d+\s*\)", "TEXT", RegexOptions.IgnoreCase);

                // Replace VARCHAR(MAX), VARCHAR(n) -> TEXT
                translatedSql = Regex.Replace(translatedSql, @"\bVARCHAR\s*\(\s*MAX\s*\)", "TEXT", RegexOptions.IgnoreCase);
                // Any sized or MAX type left here is a plain VARCHAR; for example VARCHAR(50) and
                // VARCHAR( MAX ) both become TEXT.
                translatedSql = Regex.Replace(translatedSql, @"\bVARCHAR\s*\(\s*\d+\s*\)", "TEXT", RegexOptions.IgnoreCase);

                // Replace NTEXT -> TEXT
                translatedSql = Regex.Replace(translatedSql, @"\bNTEXT\b", "TEXT", RegexOptions.IgnoreCase);

                // Replace TEXT keyword (standalone, not inside parentheses like TEXT(100))
                // This catches cases where TEXT is used as a parameter type
                translatedSql = Regex.Replace(translatedSql, @"\bTEXT\b(?!\s*\()", "TEXT", RegexOptions.IgnoreCase);

                // Replace BIGINT -> INTEGER (SQLite auto-handles larger integers)
                translatedSql = Regex.Replace(translatedSql, @"\bBIGINT\b", "INTEGER", RegexOptions.IgnoreCase);

                // Replace SMALLINT -> INTEGER
                translatedSql = Regex.Replace(translatedSql, @"\bSMALLINT\b", "INTEGER", RegexOptions.IgnoreCase);

                // Replace TINYINT -> INTEGER
                translatedSql = Regex.Replace(translatedSql, @"\bTINYINT\b", "INTEGER", RegexOptions.IgnoreCase);

                // Replace DATETIME -> TEXT (since we store dates as TEXT in SQLite)
                translatedSql = Regex.Replace(translatedSql, @"\bDATETIME2?\b(?!\s*\()", "TEXT", RegexOptions.IgnoreCase);

                // Replace SMALLDATETIME -> TEXT
                translatedSql = Regex.Replace(translatedSql, @"\bSMALLDATETIME\b", "TEXT", RegexOptions.IgnoreCase);

                // Replace UNIQUEIDENTIFIER -> TEXT
                translatedSql = Regex.Replace(translatedSql, @"\bUNIQUEIDENTIFIER\b", "TEXT", RegexOptions.IgnoreCase);

                // Remove square brackets (SQL Server identifier quoting)
                // Must be done AFTER identifier replacements so [Text] becomes [TEXT] then TEXT
                translatedSql = Regex.Replace(translatedSql, @"\[([^\]]+)\]", "$1", RegexOptions.IgnoreCase);

                // Handle SET NOCOUNT ON/OFF (not supported in SQLite)
                translatedSql = Regex.Replace(translatedSql,
                    @"SET\s+NOCOUNT\s+(ON|OFF)",
                    "",
                    RegexOptions.IgnoreCase);

                // Both the original and the translated text are logged so the two can be compared.
                _logger?.LogDebug("SQL translated for SQLite: {Original} -> {Translated}", sql, translatedSql);
                return translatedSql;
            }
            catch (Exception ex)
            {
                // As in the SQL Server path, any failure returns the untouched original rather
                // than a partly rewritten string.
                _logger?.LogWarning(ex, "Failed to translate SQL for SQLite, using original: {Sql}", sql);
                return sql;
            }
        }

        /// <summary>
        /// The dialect is chosen from the connection's offline flag at the moment of assignment,
        /// and only the translated text is stored, so reading returns that form. While offline,
        /// assigning "SELECT TOP 5 Name FROM dbo.Users" stores and returns "SELECT Name FROM Users
        /// LIMIT 5".
        /// </summary>
        public override string CommandText
        {
            get => _underlyingCommand.CommandText;
            set => _underlyingCommand.CommandText = _parentConnection.IsOfflineMode ? TranslateToSQLite(value) : TranslateToSqlServer(value);
        }

        /// <summary>
        /// Timeout, command type, visibility and update source are plain pass-throughs to the
        /// wrapped command.
        /// </summary>
        public override int CommandTimeout
        {
            get => _underlyingCommand.CommandTimeout;
            set => _underlyingCommand.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => _underlyingCommand.CommandType;
            set => _underlyingCommand.CommandType = value;
        }

        public override bool DesignTimeVisible
        {
            get => _underlyingCommand.DesignTimeVisible;
            set => _underlyingCommand.DesignTimeVisible = value;
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get => _underlyingCommand.UpdatedRowSource;
            set => _underlyingCommand.UpdatedRowSource = value;
        }

        /// <summary>
        /// Reading Connection returns the wrapping connection rather than the provider's own;
        /// reassigning it always throws.
        /// </summary>
        protected override DbConnection DbConnection
        {
            get => _parentConnection;
            set => throw new NotSupportedException("Cannot change connection on CustomCommand");
        }

        /// <summary>
        /// Parameters live on the wrapped command, and CreateDbParameter also asks it, so parameter
        /// objects are of the provider's own type.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection => _underlyingCommand.Parameters;

        protected override DbTransaction? DbTransaction
        {
            get => _underlyingCommand.Transaction;
            set => _underlyingCommand.Transaction = value;
        }

        public override void Cancel()
        {
            _underlyingCommand.Cancel();
        }

        /// <summary>
        /// All execute methods share this pattern: run the wrapped command; on any exception, log
        /// it and ask the connection whether to retry. True leads to one retry on a new command,
        /// and false rethrows the original exception.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            try
            {
                var result = _underlyingCommand.ExecuteNonQuery();
                _logger?.LogDebug("ExecuteNonQuery completed successfully. Rows affected: {Result}", result);
                return result;
            }
            catch (Exception ex)
            {
                // CommandText here is the stored text, already translated.
                _logger?.LogError(ex, "ExecuteNonQuery failed for command: {CommandText}", CommandText);

                if (_parentConnection.HandleConnectionFailure(ex))
                {
                    _logger?.LogInformation("Retrying ExecuteNonQuery after failover to SQLite");
                    // The retry uses a new command created from the connection after
                    // HandleConnectionFailure returned, not the wrapped command that failed.
                    var retryCommand = _parentConnection.CreateCommand();
                    // The copied text is the already translated text read back from the wrapped
                    // command.
                    retryCommand.CommandText = CommandText;
                    retryCommand.CommandType = CommandType;
                    // Copy parameters from the original command
                    foreach (DbParameter param in Parameters)
                    {
                        // Only name, value and DbType are carried over onto parameters created by
                        // the retry command.
                        var newParam = retryCommand.CreateParameter();
                        newParam.ParameterName = param.ParameterName;
                        newParam.Value = param.Value;
                        newParam.DbType = param.DbType;
                        retryCommand.Parameters.Add(newParam);
                    }
                    // An exception from the retry is not caught here and reaches the caller; there
                    // is no second retry.
                    return retryCommand.ExecuteNonQuery();
                }

                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Same failure path as ExecuteNonQuery, awaiting both the first run and the retry with the
        /// caller's cancellation token.
        /// </summary>
        public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        {
            try
            {
                var result = await _underlyingCommand.ExecuteNonQueryAsync(cancellationToken);
                _logger?.LogDebug("ExecuteNonQueryAsync completed successfully. Rows affected: {Result}", result);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "ExecuteNonQueryAsync failed for command: {CommandText}", CommandText);

                if (_parentConnection.HandleConnectionFailure(ex))
                {
                    _logger?.LogInformation("Retrying ExecuteNonQueryAsync after failover to SQLite");
                    var newCommand = _parentConnection.CreateCommand();
                    newCommand.CommandText = CommandText;
                    newCommand.CommandType = CommandType;
                    // Copy parameters from the original command
                    foreach (DbParameter param in Parameters)
                    {
                        var newParam = newCommand.CreateParameter();
                        newParam.ParameterName = param.ParameterName;
                        newParam.Value = param.Value;
                        newParam.DbType = param.DbType;
                        newCommand.Parameters.Add(newParam);
                    }
                    return await newCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                throw;
            }
        }

        /// <summary>
        /// Same retry pattern; the scalar from whichever run succeeds, which may be null, is
        /// returned as is.
        /// </summary>
        public override object? ExecuteScalar()
        {
            try
            {
                var result = _underlyingCommand.ExecuteScalar();
                _logger?.LogDebug("ExecuteScalar completed successfully. Result: {Result}", result);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "ExecuteScalar failed for command: {CommandText}", CommandText);

                if (_parentConnection.HandleConnectionFailure(ex))
                {
                    _logger?.LogInformation("Retrying ExecuteScalar after failover to SQLite");
                    var retryCommand = _parentConnection.CreateCommand();
                    retryCommand.CommandText = CommandText;
                    retryCommand.CommandType = CommandType;
                    // Copy parameters from the original command
                    foreach (DbParameter param in Parameters)
                    {
                        var newParam = retryCommand.CreateParameter();
                        newParam.ParameterName = param.ParameterName;
                        newParam.Value = param.Value;
                        newParam.DbType = param.DbType;
                        retryCommand.Parameters.Add(newParam);
                    }
                    return retryCommand.ExecuteScalar();
                }

                throw;
            }
        }

        /// <summary>
        /// Async form of ExecuteScalar with the same single retry, passing the same cancellation
        /// token to the retry.
        /// </summary>
        public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
        {
            try
            {
                var result = await _underlyingCommand.ExecuteScalarAsync(cancellationToken);
                _logger?.LogDebug("ExecuteScalarAsync completed successfully. Result: {Result}", result);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "ExecuteScalarAsync failed for command: {CommandText}", CommandText);

                if (_parentConnection.HandleConnectionFailure(ex))
                {
                    _logger?.LogInformation("Retrying ExecuteScalarAsync after failover to SQLite");
                    var newCommand = _parentConnection.CreateCommand();
                    newCommand.CommandText = CommandText;
                    newCommand.CommandType = CommandType;
                    // Copy parameters from the original command
                    foreach (DbParameter param in Parameters)
                    {
                        var newParam = newCommand.CreateParameter();
                        newParam.ParameterName = param.ParameterName;
                        newParam.Value = param.Value;
                        newParam.DbType = param.DbType;
                        newCommand.Parameters.Add(newParam);
                    }
                    return await newCommand.ExecuteScalarAsync(cancellationToken);
                }

                throw;
            }
        }

        public override void Prepare()
        {
            _underlyingCommand.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return _underlyingCommand.CreateParameter();
        }

        /// <summary>
        /// On the retry path the reader comes from the new command, and the caller's behavior flags
        /// are passed through unchanged.
        /// </summary>
        protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        {
            try
            {
                var reader = await _underlyingCommand.ExecuteReaderAsync(behavior, cancellationToken);
                _logger?.LogDebug("ExecuteDbDataReaderAsync completed successfully");
                return reader;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "ExecuteDbDataReaderAsync failed for command: {CommandText}", CommandText);

                if (_parentConnection.HandleConnectionFailure(ex))
                {
                    _logger?.LogInformation("Retrying ExecuteDbDataReaderAsync after failover to SQLite");
                    var newCommand = _parentConnection.CreateCommand();
                    newCommand.CommandText = CommandText;
                    newCommand.CommandType = CommandType;
                    // Copy parameters from the original command
                    foreach (DbParameter param in Parameters)
                    {
                        var newParam = newCommand.CreateParameter();
                        newParam.ParameterName = param.ParameterName;
                        newParam.Value = param.Value;
                        newParam.DbType = param.DbType;
                        newCommand.Parameters.Add(newParam);
                    }
                    return await newCommand.ExecuteReaderAsync(behavior, cancellationToken);
                }

                throw;
            }
        }

        // Override the specific synchronous methods that DbCommand uses
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            try
            {
                // Only opening the reader is inside the try; failures while reading rows from a
                // returned reader are not retried here.
                var reader = _underlyingCommand.ExecuteReader(behavior);
                _logger?.LogDebug("ExecuteDbDataReader completed successfully");
                return reader;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "ExecuteDbDataReader failed for command: {CommandText}", CommandText);

                if (_parentConnection.HandleConnectionFailure(ex))
                {
                    _logger?.LogInformation("Retrying ExecuteDbDataReader after failover to SQLite");
                    var retryCommand = _parentConnection.CreateCommand();
                    retryCommand.CommandText = CommandText;
                    retryCommand.CommandType = CommandType;
                    // Copy parameters from the original command
                    foreach (DbParameter param in Parameters)
                    {
                        var newParam = retryCommand.CreateParameter();
                        newParam.ParameterName = param.ParameterName;
                        newParam.Value = param.Value;
                        newParam.DbType = param.DbType;
                        retryCommand.Parameters.Add(newParam);
                    }
                    return retryCommand.ExecuteReader(behavior);
                }

                throw;
            }
        }

        /// <summary>
        /// Only a disposing call releases the wrapped command; with disposing false, only the base
        /// cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _underlyingCommand?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The wrapped command is disposed asynchronously first, then the base class disposal runs.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await _underlyingCommand.DisposeAsync();
            await base.DisposeAsync();
        }
    }
}
