/*
 * Checks that a SQL Server database is reachable and present before dependent fragments run.
 * ExecuteAsync reads the connection string and database name from shared data, and
 * VerifyDatabaseConnectionAsync opens a connection and runs two queries, collecting everything
 * into a dictionary. That dictionary is written to the context's shared data as
 * connection_verification_result and to the cache under a key built from the shard group id. The
 * key is also returned in the output so later fragments can find the entry. The dictionary's
 * success flag becomes the fragment's Success, and connection and query errors come back as
 * dictionary entries rather than exceptions.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Cache;
using System.Data.SqlClient;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Fragment that verifies database connection before allowing dependent fragments to execute
    /// </summary>
    public class DatabaseConnectionVerificationFragment : BaseFragmentCommand
    {
        /// <summary>
        /// Getter-only with an initializer, so each instance keeps one freshly generated id for its
        /// lifetime.
        /// </summary>
        public override string FragmentId { get; } = $"db_connection_verify_{Guid.NewGuid():N}";
        public override FragmentType Type => FragmentType.Network;

        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Captured before any work so that ExecutionTime, set in the finally block, covers
            // validation, connection and cache writes, including early returns.
            var fragmentStartTime = DateTime.UtcNow;
            var result = new FragmentResult { FragmentId = FragmentId, Success = false };

            try
            {
                // Determine whether this is executing on a remote agent
                var originalAgentHash = context.GetSharedData<string>("original_agent_hash") ?? "";
                // A missing original_agent_hash becomes empty, so any non-empty agent hash counts
                // as remote; this flag only affects which log line is written.
                var isRemoteExecution = context.AgentHash != originalAgentHash;

                LoggingHelper<DatabaseConnectionVerificationFragment>.LogInformation($"[FRAGMENT 1] Starting database connection verification fragment {FragmentId} on agent {context.AgentHash}", false);

                if (isRemoteExecution)
                {
                    // The agent hash must be at least eight characters here. A shorter one makes
                    // Substring throw, which ends in the catch below as a failed result.
                    LoggingHelper<DatabaseConnectionVerificationFragment>.LogInformation($"[FRAGMENT 1] 🚀 SUCCESSFULLY executing on REMOTE agent {context.AgentHash.Substring(0, 8)}... (distributed execution)", false);
                }
                else
                {
                    LoggingHelper<DatabaseConnectionVerificationFragment>.LogInformation($"[FRAGMENT 1] ✅ Executing on LOCAL agent {context.AgentHash.Substring(0, 8)}...", false);
                }

                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get SQL connection string and database name from context
                var connectionString = context.GetSharedData<string>("sql_connection_string") ?? "";
                var databaseName = context.GetSharedData<string>("database_name") ?? "";

                // Both values are required. These early returns skip the connection attempt and
                // the cache write, and leave nothing in shared data.
                if (string.IsNullOrEmpty(connectionString))
                {
                    result.ErrorMessage = "No SQL connection string provided";
                    return result;
                }

                if (string.IsNullOrEmpty(databaseName))
                {
                    result.ErrorMessage = "No database name provided";
                    return result;
                }

                LoggingHelper<DatabaseConnectionVerificationFragment>.LogInformation($"[FRAGMENT 1] Verifying connection to database: {databaseName}", false);

                // Test the database connection
                var connectionResult = await VerifyDatabaseConnectionAsync(connectionString, databaseName);

                // Store connection verification result in context
                context.SetSharedData("connection_verification_result", connectionResult);

                // Store in cache for other fragments
                var cacheKey = $"db_connection_result_{context.ShardGroupId}";
                // The entry is written whether verification succeeded or failed, so readers must
                // check its success entry. It expires after five minutes, and every run in the
                // same shard group writes to this same key.
                await context.CacheService.SetAsync(cacheKey, connectionResult, TimeSpan.FromMinutes(5));

                // The success entry is seeded as false and only ever set to a boolean, so this
                // cast holds on every path.
                result.Success = (bool)connectionResult["success"];
                result.OutputData["connection_result"] = connectionResult;
                result.OutputData["cache_key"] = cacheKey;

                if (result.Success)
                {
                    LoggingHelper<DatabaseConnectionVerificationFragment>.LogInformation($"DatabaseConnectionVerificationFragment executed successfully. Database: {databaseName}, Server: {connectionResult["server_version"]}, ConnectionTime: {connectionResult["connection_time_ms"]}ms", false);
                }
                else
                {
                    result.ErrorMessage = connectionResult["error_message"]?.ToString() ?? "Unknown connection error";
                    LoggingHelper<DatabaseConnectionVerificationFragment>.LogError($"Database connection verification failed: {result.ErrorMessage}", false);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<DatabaseConnectionVerificationFragment>.LogError($"Error in database connection verification fragment {FragmentId}: {ex.Message}", false);
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on every path, including the early returns and the catch, so each returned
                // result carries its timing.
                result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
                result.CompletedAt = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Returns true without looking at shared data; missing connection settings are reported by
        /// ExecuteAsync instead.
        /// </summary>
        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // This fragment can always execute (it's an entry point fragment)
            LoggingHelper<DatabaseConnectionVerificationFragment>.LogInformation($"[FRAGMENT 1] CanExecuteAsync: true (Agent: {context.AgentHash.Substring(0, 8)}...)", false);
            return await Task.FromResult(true);
        }

        public override bool CanExecuteOnAgent(string agentHash)
        {
            // This fragment can be executed on any agent
            return true;
        }

        /// <summary>
        /// Verifies database connection and accessibility
        /// </summary>
        private async Task<Dictionary<string, object>> VerifyDatabaseConnectionAsync(string connectionString, string databaseName)
        {
            // The dictionary starts with success false, so any return before the final assignment
            // reports failure. Which further keys exist depends on how far the checks got.
            var connectionResult = new Dictionary<string, object>
            {
                ["database_name"] = databaseName,
                ["timestamp"] = DateTime.UtcNow,
                ["fragment_id"] = FragmentId,
                ["success"] = false
            };

            try
            {
                LoggingHelper<DatabaseConnectionVerificationFragment>.LogInformation($"Attempting to connect to database: {databaseName}", false);

                // The using declaration keeps the connection open across both queries and closes
                // it when the method returns, including the early return for a missing database.
                using var connection = new SqlConnection(connectionString);
                var startTime = DateTime.UtcNow;
                await connection.OpenAsync();
                // Measures only OpenAsync, not the queries that follow.
                var connectionTime = DateTime.UtcNow - startTime;

                // Store connection timing and basic info
                connectionResult["connection_time_ms"] = connectionTime.TotalMilliseconds;
                connectionResult["server_version"] = connection.ServerVersion;
                connectionResult["database_server"] = connection.DataSource;
                connectionResult["connection_state"] = connection.State.ToString();

                // Verify database exists and is accessible
                using (var command = connection.CreateCommand())
                {
                    // DB_ID returns NULL when the named database does not exist or is not visible
                    // to the login, which is the not-found case below. The name is passed as a
                    // parameter rather than concatenated into the text.
                    command.CommandText = "SELECT DB_ID(@databaseName), DB_NAME(), @@VERSION, GETDATE()";
                    command.Parameters.AddWithValue("@databaseName", databaseName);
                    command.CommandTimeout = 30;

                    using var reader = await command.ExecuteReaderAsync();
                    // If no row comes back, nothing is recorded here and execution continues to
                    // the second query.
                    if (await reader.ReadAsync())
                    {
                        // Check if the database specified exists
                        var databaseId = reader.GetValue(0);
                        if (databaseId == null || databaseId == DBNull.Value)
                        {
                            connectionResult["success"] = false;
                            connectionResult["error_message"] = $"Database '{databaseName}' not found or not accessible";
                            connectionResult["error_type"] = "database_not_found";
                            return connectionResult;
                        }

                        connectionResult["database_id"] = databaseId;
                        connectionResult["current_database"] = reader.GetString(1);
                        connectionResult["sql_server_version"] = reader.GetString(2);
                        connectionResult["server_time"] = reader.GetDateTime(3);
                    }
                }

                // Get additional database information
                using (var command = connection.CreateCommand())
                {
                    // size_mb sums the database's file sizes, which sys.master_files counts in 8
                    // KB pages, and converts the total to MB. For example, 12800 pages give 12800
                    // * 8 / 1024 = 100 MB. The BIGINT cast keeps the sum from overflowing int for
                    // large databases.
                    command.CommandText = @"
                            SELECT 
                                d.name,
                                d.database_id,
                                d.state_desc,
                                d.recovery_model_desc,
                                d.collation_name,
                                (SELECT SUM(CAST(mf.size AS BIGINT)) FROM sys.master_files mf WHERE mf.database_id = d.database_id) * 8 / 1024 AS size_mb
                            FROM sys.databases d 
                            WHERE d.name = @databaseName";
                    command.Parameters.AddWithValue("@databaseName", databaseName);
                    command.CommandTimeout = 30;

                    using var reader = await command.ExecuteReaderAsync();
                    // If sys.databases returns no row for the name, database_state,
                    // recovery_model, collation and database_size_mb stay absent from the
                    // dictionary.
                    if (await reader.ReadAsync())
                    {
                        connectionResult["database_state"] = reader.GetString(2);
                        connectionResult["recovery_model"] = reader.GetString(3);
                        connectionResult["collation"] = reader.GetString(4);
                        connectionResult["database_size_mb"] = reader.GetInt64(5);
                    }
                }

                // Success is set only after both queries have run. The error keys are cleared to
                // empty strings so they exist on success too.
                connectionResult["success"] = true;
                connectionResult["error_message"] = "";
                connectionResult["error_type"] = "";

                LoggingHelper<DatabaseConnectionVerificationFragment>.LogInformation($"Database connection successful - Database: {databaseName}, State: {connectionResult["database_state"]}, Size: {connectionResult["database_size_mb"]}MB, Time: {connectionTime.TotalMilliseconds:F0}ms", false);
            }
            catch (SqlException sqlEx)
            {
                // SQL client errors also record the error number, severity class and state, so
                // callers can tell causes apart beyond the message.
                connectionResult["success"] = false;
                connectionResult["error_message"] = sqlEx.Message;
                connectionResult["error_type"] = "sql_exception";
                connectionResult["sql_error_number"] = sqlEx.Number;
                connectionResult["sql_error_severity"] = sqlEx.Class;
                connectionResult["sql_error_state"] = sqlEx.State;

                LoggingHelper<DatabaseConnectionVerificationFragment>.LogError($"SQL exception connecting to database {databaseName}: {sqlEx.Message} (Number: {sqlEx.Number})", false);
            }
            catch (InvalidOperationException ioEx)
            {
                // Kept separate so that error_type distinguishes it from SQL errors; no extra
                // fields are recorded.
                connectionResult["success"] = false;
                connectionResult["error_message"] = ioEx.Message;
                connectionResult["error_type"] = "invalid_operation";

                LoggingHelper<DatabaseConnectionVerificationFragment>.LogError($"Invalid operation connecting to database {databaseName}: {ioEx.Message}", false);
            }
            catch (Exception ex)
            {
                // Anything else ends here, for example an argument error from a malformed
                // connection string or a cast error from an unexpected column type.
                connectionResult["success"] = false;
                connectionResult["error_message"] = ex.Message;
                connectionResult["error_type"] = "general_exception";

                LoggingHelper<DatabaseConnectionVerificationFragment>.LogError($"General exception connecting to database {databaseName}: {ex.Message}", false);
            }

            // Every path returns the dictionary instead of throwing, so ExecuteAsync can always
            // read its success entry.
            return connectionResult;
        }
    }
}
