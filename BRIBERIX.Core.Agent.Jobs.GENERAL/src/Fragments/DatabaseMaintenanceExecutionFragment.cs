/*
 * Runs SQL Server maintenance on a database named in the shared fragment context, but only after
 * an earlier step has stored a successful connection_verification_result there. ExecuteAsync reads
 * the connection string, database name, operation flags and timeout from shared data and calls
 * ExecuteDatabaseMaintenanceAsync, which opens one connection, switches to the database, runs each
 * enabled operation in a fixed order and reads final size and object counts. That method reports
 * failures inside its result dictionary instead of throwing. ExecuteAsync then publishes the same
 * dictionary to shared data, to the cache for ten minutes, and to the fragment output.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Lightweight fragment for executing database maintenance operations
    /// This fragment focuses purely on execution without connection setup
    /// </summary>
    public class DatabaseMaintenanceExecutionFragment : BaseFragmentCommand
    {
        /// <summary>
        /// Same FragmentType value as DataProcessingFragment, so the type alone does not tell the
        /// two apart.
        /// </summary>
        public override FragmentType Type => FragmentType.DataProcessing;

        /// <summary>
        /// Get-only and set once per instance at construction; the N format appends 32 hex digits
        /// to the prefix.
        /// </summary>
        public override string FragmentId { get; } = $"db_maintenance_exec_{Guid.NewGuid():N}";

        public DatabaseMaintenanceExecutionFragment()
        {
        }

        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Taken before the try so the finally block times every exit, including the early
            // returns.
            var fragmentStartTime = DateTime.UtcNow;
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                // Check if this is being executed on a different agent than where it was planned
                var originalAgentHash = context.GetSharedData<string>("original_agent_hash", null) ?? "";
                // A missing original_agent_hash becomes an empty string, so any non-empty
                // AgentHash then counts as remote. The flag only chooses the log message; those
                // log lines take the first eight characters of AgentHash, and a shorter hash makes
                // Substring throw into the catch below.
                var isRemoteExecution = context.AgentHash != originalAgentHash;
                
                LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation(
                    $"[FRAGMENT 2] Starting database maintenance execution fragment {FragmentId} on agent {context.AgentHash}");
                
                if (isRemoteExecution)
                {
                    LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation(
                        $"[FRAGMENT 2] 🚀 SUCCESSFULLY executing on REMOTE agent {context.AgentHash.Substring(0, 8)}... (distributed execution)");
                }
                else
                {
                    LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation(
                        $"[FRAGMENT 2] ✅ Executing on LOCAL agent {context.AgentHash.Substring(0, 8)}...");
                }

                // Cancellation is checked only here, before any database work; the maintenance
                // method takes no token.
                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get connection information from the dedicated connection fragment
                var connectionResult = context.GetSharedData<Dictionary<string, object>>("connection_verification_result", null);
                
                // The (bool) cast needs a success entry holding a bool; a missing key or another
                // type throws and ends up in the catch below with that exception's message.
                if (connectionResult == null || !(bool)connectionResult["success"])
                {
                    result.ErrorMessage = "Database connection verification failed - cannot proceed with maintenance";
                    return result;
                }

                // Get maintenance configuration
                var connectionString = context.GetSharedData<string>("sql_connection_string", null) ?? "";
                var databaseName = context.GetSharedData<string>("database_name", null) ?? "";
                // All operation flags default to false, so with none set the run only opens the
                // connection and reads the final statistics.
                var shrinkDatabase = context.GetSharedData<bool>("shrink_database", false);
                var updateStatistics = context.GetSharedData<bool>("update_statistics", false);
                var rebuildIndexes = context.GetSharedData<bool>("rebuild_indexes", false);
                var cleanupTempObjects = context.GetSharedData<bool>("cleanup_temp_objects", false);
                var checkDatabaseIntegrity = context.GetSharedData<bool>("check_database_integrity", false);
                // A missing timeout reads as 0, which becomes a CommandTimeout of 0 seconds;
                // SqlClient treats that as no time limit.
                var timeoutMinutes = context.GetSharedData<int>("maintenance_timeout_minutes", 0);

                LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation(
                    $"[FRAGMENT 2] Starting maintenance on database: {databaseName} - " +
                    $"Shrink: {shrinkDatabase}, Stats: {updateStatistics}, Indexes: {rebuildIndexes}, " +
                    $"Cleanup: {cleanupTempObjects}, Integrity: {checkDatabaseIntegrity}");

                // Perform the actual maintenance operations
                var maintenanceResult = await ExecuteDatabaseMaintenanceAsync(
                    connectionString, databaseName, shrinkDatabase, updateStatistics, 
                    rebuildIndexes, cleanupTempObjects, checkDatabaseIntegrity, timeoutMinutes);

                // Store results in shared data for distribution
                context.SetSharedData("maintenance_execution_result", maintenanceResult);
                
                // Store results in cache
                var cacheKey = $"db_maintenance_result_{context.ShardGroupId}";
                // The key depends only on ShardGroupId, e.g. group g1 gives
                // db_maintenance_result_g1, so runs in the same group use one key; the entry
                // expires after ten minutes.
                await context.CacheService.SetAsync(cacheKey, maintenanceResult, TimeSpan.FromMinutes(10));
                
                // The dictionary always holds a bool under success, set false at creation and
                // reassigned on every exit path of the maintenance method.
                result.Success = (bool)maintenanceResult["success"];
                result.OutputData["maintenance_result"] = maintenanceResult;
                result.OutputData["cache_key"] = cacheKey;

                if (result.Success)
                {
                    LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation(
                        $"DatabaseMaintenanceExecutionFragment executed successfully. " +
                        $"Database: {databaseName}, Operations: {maintenanceResult["operations_completed"]}, " +
                        $"Time: {maintenanceResult["total_time_ms"]}ms");
                }
                else
                {
                    // On failure the maintenance method has put the exception message under
                    // error_message; the fallback text covers a null there.
                    result.ErrorMessage = maintenanceResult["error_message"]?.ToString() ?? "Unknown maintenance error";
                    LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogError($"Database maintenance execution failed: {result.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                // Reached by cast errors on shared data, cache failures or the log Substring; SQL
                // failures during maintenance arrive as a dictionary instead.
                LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogError($"Error in database maintenance execution fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on the cancelled and failed-verification returns too, so every result
                // carries timing.
                result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
                result.CompletedAt = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Same verification test as ExecuteAsync, so a fragment accepted here passes that check in
        /// ExecuteAsync unless shared data changes between the calls; the flags and connection
        /// string are not checked.
        /// </summary>
        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            var connectionResult = context.GetSharedData<Dictionary<string, object>>("connection_verification_result", null);
            var canExecute = connectionResult != null && (bool)connectionResult["success"];
            
            LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation(
                $"[FRAGMENT 2] CanExecuteAsync: {canExecute} (Agent: {context.AgentHash.Substring(0, 8)}...)");
            
            // Task.FromResult is already complete, so the await returns at once.
            return await Task.FromResult(canExecute);
        }

        /// <summary>
        /// Always true; placement never restricts this fragment.
        /// </summary>
        public override bool CanExecuteOnAgent(string agentHash)
        {
            // This functionality can be executed on any agent with database maintenance capabilities
            // No specific agent requirements for maintenance operations
            return true;
        }

        /// <summary>
        /// Execute the actual database maintenance operations using the established connection
        /// </summary>
        private async Task<Dictionary<string, object>> ExecuteDatabaseMaintenanceAsync(
            string connectionString, 
            string databaseName, 
            bool shrinkDatabase, 
            bool updateStatistics,
            bool rebuildIndexes,
            bool cleanupTempObjects,
            bool checkDatabaseIntegrity,
            int timeoutMinutes)
        {
            // Initial entries; error_message, error_type, end_time and total_time_ms are added on
            // whichever exit path runs, and the size and count keys only when the final query
            // reads a row.
            var maintenanceResult = new Dictionary<string, object>
            {
                ["database_name"] = databaseName,
                ["start_time"] = DateTime.UtcNow,
                ["fragment_id"] = FragmentId,
                ["success"] = false,
                ["operations_completed"] = 0,
                ["operations"] = new List<string>()
            };

            // Same list instance as the dictionary entry, so each Add below shows up in the
            // returned result.
            var operations = (List<string>)maintenanceResult["operations"];
            // Example: 15 minutes gives 900 seconds, applied to each maintenance command
            // separately, not to the whole run.
            var timeoutSeconds = timeoutMinutes * 60;

            try
            {
                LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation($"Starting database maintenance operations on: {databaseName}");

                using var connection = new SqlConnection(connectionString);
                // A failure to open or to switch database skips all operations and lands in the
                // SqlException or general catch at the end. The ChangeDatabase call below makes
                // every later command, including DB_ID() and the sys views, refer to databaseName.
                await connection.OpenAsync();

                // Use the specific database
                connection.ChangeDatabase(databaseName);

                // 1. Update Statistics
                if (updateStatistics)
                {
                    // Each operation has its own try: a failure is only logged as a warning, is
                    // left out of operations, and neither stops later operations nor marks the run
                    // as failed.
                    try
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Updating database statistics...");
                        using var command = connection.CreateCommand();
                        // sp_updatestats works on the current database, the one selected by
                        // ChangeDatabase.
                        command.CommandText = "EXEC sp_updatestats";
                        command.CommandTimeout = timeoutSeconds;
                        await command.ExecuteNonQueryAsync();
                        operations.Add("Update Statistics");
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Statistics updated successfully");
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogWarning($"Failed to update statistics: {ex.Message}");
                    }
                }

                // 2. Rebuild Indexes (identify and rebuild fragmented indexes)
                if (rebuildIndexes)
                {
                    try
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Rebuilding fragmented indexes (>30% fragmentation)...");
                        using var command = connection.CreateCommand();
                        // Builds one batch of ALTER INDEX REBUILD statements for indexes whose
                        // average fragmentation is above 30%, read in LIMITED scan mode; index_id
                        // > 0 skips heaps, the sys.tables join keeps only user tables, and
                        // QUOTENAME brackets every name. The batch runs only when at least one
                        // index matched, and the last SELECT returns the count. Example: four user
                        // indexes at 45% give four statements and a scalar of 4.
                        command.CommandText = @"
                            DECLARE @sql NVARCHAR(MAX) = ''
                            DECLARE @indexCount INT = 0
                            
                            SELECT @sql = @sql + 'ALTER INDEX ' + QUOTENAME(i.name) + ' ON ' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + '.' + QUOTENAME(t.name) + ' REBUILD;' + CHAR(13),
                                   @indexCount = @indexCount + 1
                            FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') ps
                            INNER JOIN sys.indexes i ON ps.object_id = i.object_id AND ps.index_id = i.index_id
                            INNER JOIN sys.tables t ON i.object_id = t.object_id
                            WHERE ps.avg_fragmentation_in_percent > 30 AND i.index_id > 0
                            
                            IF @indexCount > 0
                                EXEC sp_executesql @sql
                            
                            SELECT @indexCount AS IndexesRebuilt";
                        command.CommandTimeout = timeoutSeconds;
                        // ExecuteScalar returns that count as an object; it only goes into the
                        // operation text, e.g. Rebuild Fragmented Indexes (4 indexes).
                        var indexesRebuilt = await command.ExecuteScalarAsync();
                        operations.Add($"Rebuild Fragmented Indexes ({indexesRebuilt} indexes)");
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation($"Rebuilt {indexesRebuilt} fragmented indexes successfully");
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogWarning($"Failed to rebuild indexes: {ex.Message}");
                    }
                }

                // 3. Cleanup Temporary Objects (clear system and procedure caches)
                if (cleanupTempObjects)
                {
                    try
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Cleaning up system cache...");
                        using var cacheCommand = connection.CreateCommand();
                        // FREESYSTEMCACHE('ALL') and FREEPROCCACHE clear caches for the whole
                        // server instance, not only this database.
                        cacheCommand.CommandText = "DBCC FREESYSTEMCACHE('ALL') WITH NO_INFOMSGS";
                        cacheCommand.CommandTimeout = timeoutSeconds;
                        await cacheCommand.ExecuteNonQueryAsync();
                        operations.Add("Cleanup System Cache");
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("System cache cleaned successfully");

                        // Shares the try with the system cache step: if this second command fails,
                        // Cleanup System Cache stays in operations and Cleanup Procedure Cache is
                        // missing.
                        using var procCommand = connection.CreateCommand();
                        procCommand.CommandText = "DBCC FREEPROCCACHE WITH NO_INFOMSGS";
                        procCommand.CommandTimeout = timeoutSeconds;
                        await procCommand.ExecuteNonQueryAsync();
                        operations.Add("Cleanup Procedure Cache");
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Procedure cache cleaned successfully");
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogWarning($"Failed to cleanup temporary objects: {ex.Message}");
                    }
                }

                // 4. Shrink Database (shrink log and data files)
                if (shrinkDatabase)
                {
                    try
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Shrinking database...");
                        using var command = connection.CreateCommand();
                        // Closing brackets in the name are doubled so it stays one bracketed
                        // identifier, e.g. a]b becomes [a]]b]. The 10 is the percentage of free
                        // space the shrink leaves in the files.
                        command.CommandText = $"DBCC SHRINKDATABASE([{databaseName.Replace("]", "]]")}], 10) WITH NO_INFOMSGS";
                        command.CommandTimeout = timeoutSeconds;
                        await command.ExecuteNonQueryAsync();
                        operations.Add("Shrink Database");
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Database shrunk successfully");
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogWarning($"Failed to shrink database: {ex.Message}");
                    }
                }

                // 5. Check Database Integrity (DBCC CHECKDB)
                if (checkDatabaseIntegrity)
                {
                    try
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Checking database integrity (this may take a while)...");
                        using var command = connection.CreateCommand();
                        // Same bracket escaping as the shrink step; NO_INFOMSGS suppresses
                        // informational output.
                        command.CommandText = $"DBCC CHECKDB([{databaseName.Replace("]", "]]")}]) WITH NO_INFOMSGS";
                        command.CommandTimeout = timeoutSeconds;
                        await command.ExecuteNonQueryAsync();
                        operations.Add("Database Integrity Check");
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation("Database integrity check completed successfully");
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogWarning($"Failed to check database integrity: {ex.Message}");
                    }
                }

                // 6. Get Final Statistics
                using (var command = connection.CreateCommand())
                {
                    // sys.database_files 'size' is counted in 8 KB pages; example: 128000 pages *
                    // 8 / 1024 = 1000 MB. The counts come from the current database after
                    // ChangeDatabase.
                    command.CommandText = @"
                        SELECT 
                            (SELECT SUM(CAST(size AS BIGINT)) FROM sys.database_files) * 8 / 1024 AS size_mb,
                            (SELECT COUNT(*) FROM sys.tables) AS table_count,
                            (SELECT COUNT(*) FROM sys.indexes WHERE index_id > 0) AS index_count";
                    command.Parameters.AddWithValue("@databaseName", databaseName);
                    // Fixed at 30 seconds, independent of the maintenance timeout.
                    command.CommandTimeout = 30;

                    // This block has no try of its own: a failure here goes to the outer catch, so
                    // the whole result reports failure and operations_completed stays 0 even
                    // though the operations list already names the steps that ran.
                    using var reader = await command.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                    {
                        // SUM over BIGINT gives a bigint, read with GetInt64; COUNT(*) gives int,
                        // read with GetInt32.
                        maintenanceResult["final_database_size_mb"] = reader.GetInt64(0);
                        maintenanceResult["table_count"] = reader.GetInt32(1);
                        maintenanceResult["index_count"] = reader.GetInt32(2);
                    }
                }

                // Reached whenever the connection and final query worked, even if every enabled
                // operation failed on its own; operations_completed counts only the successful
                // ones, e.g. three enabled with one failing gives 2. With no flags set it is 0 and
                // still a success.
                maintenanceResult["success"] = true;
                maintenanceResult["operations_completed"] = operations.Count;
                maintenanceResult["error_message"] = "";
                maintenanceResult["error_type"] = "";

                maintenanceResult["end_time"] = DateTime.UtcNow;
                // Measured from start_time, set when the dictionary was created, so it includes
                // connection setup.
                var totalTime = (DateTime)maintenanceResult["end_time"] - (DateTime)maintenanceResult["start_time"];
                maintenanceResult["total_time_ms"] = totalTime.TotalMilliseconds;

                LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogInformation(
                    $"Database maintenance completed successfully - Database: {databaseName}, Operations: {operations.Count}, " +
                    $"Time: {totalTime.TotalMilliseconds:F0}ms, Final Size: {maintenanceResult["final_database_size_mb"]}MB");
            }
            catch (SqlException sqlEx)
            {
                // Covers SQL errors from opening the connection, ChangeDatabase or the final
                // query; Class is the error severity.
                maintenanceResult["success"] = false;
                maintenanceResult["error_message"] = sqlEx.Message;
                maintenanceResult["error_type"] = "sql_exception";
                maintenanceResult["sql_error_number"] = sqlEx.Number;
                maintenanceResult["sql_error_severity"] = sqlEx.Class;
                maintenanceResult["sql_error_state"] = sqlEx.State;

                maintenanceResult["end_time"] = DateTime.UtcNow;
                var totalTime = (DateTime)maintenanceResult["end_time"] - (DateTime)maintenanceResult["start_time"];
                maintenanceResult["total_time_ms"] = totalTime.TotalMilliseconds;

                LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogError(
                    $"SQL exception during database maintenance on {databaseName}: {sqlEx.Message} (Number: {sqlEx.Number})");
            }
            catch (Exception ex)
            {
                // Non-SQL failures, such as a malformed connection string rejected by the
                // SqlConnection constructor or an empty one rejected when opening.
                maintenanceResult["success"] = false;
                maintenanceResult["error_message"] = ex.Message;
                maintenanceResult["error_type"] = "general_exception";

                maintenanceResult["end_time"] = DateTime.UtcNow;
                var totalTime = (DateTime)maintenanceResult["end_time"] - (DateTime)maintenanceResult["start_time"];
                maintenanceResult["total_time_ms"] = totalTime.TotalMilliseconds;

                LoggingHelper<DatabaseMaintenanceExecutionFragment>.LogError(
                    $"General exception during database maintenance on {databaseName}: {ex.Message}");
            }

            // Every exit path has set success, error_message, error_type, end_time and
            // total_time_ms, so ExecuteAsync can read them without checks.
            return maintenanceResult;
        }
    }
}
