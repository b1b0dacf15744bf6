/*
 * Shows how calling code drives OfflineCapableConnectionFactory: build it from a server connection
 * string and a local file path, create the offline tables, then open a connection and run a query.
 * A second method shows checking reachability and syncing later on. The third method returns the
 * same pattern, written in Visual Basic, as plain text that is neither compiled nor run.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BRIBERIX.Core.Cache.Sql
{
    /// <summary>
    /// Example usage of the offline-capable connection framework
    /// This demonstrates how to use the framework to provide seamless offline functionality
    /// </summary>
    public static class UsageExamples
    {
        /// <summary>
        /// Basic connection example - automatically handles online/offline
        /// </summary>
        public static async Task<string> BasicUsageExample(ILogger logger)
        {
            // Your original Azure SQL connection string
            string azureConnString = "Server=tcp:myserver.database.windows.net,1433;Initial Catalog=MyDatabase;Persist Security Info=False;User ID=myuser;Password=mypass;MultipleActiveResultSets=False;Encrypt=True;TrustServerCertificate=False;Connection Timeout=30;";

            // Create the offline-capable factory
            var connectionFactory = new OfflineCapableConnectionFactory(
                azureConnectionString: azureConnString,
                sqliteDbPath: "my_offline_db.db",
                logger: logger
            );

            // Initialize offline database (do this once at startup)
            string[] tablesToCache = { "Users", "Products", "Orders" };
            // This runs every time the method is called, and any failure propagates to the caller
            // before a connection is opened.
            await connectionFactory.InitializeOfflineDatabaseAsync(tablesToCache);

            // Create connection (automatically chooses online or offline)
            using var connection = connectionFactory.CreateConnection(connectivityTimeoutSeconds: 5);
            
            // Use exactly like a normal SqlConnection
            await connection.OpenAsync();

            // The command is created from the factory's connection rather than a new
            // SqlConnection, so the query runs through that connection.
            var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM Users";
            var userCount = await command.ExecuteScalarAsync();

            return $"Total users: {userCount}, Connection type: {connection.CurrentConnectionType}";
        }

        /// <summary>
        /// Periodic synchronization example
        /// </summary>
        public static async Task PeriodicSyncExample(OfflineCapableConnectionFactory factory, string[] tableNames, ILogger logger)
        {
            try
            {
                // Test if server is available
                bool isOnline = await factory.TestServerConnectivityAsync();
                // Reachability is logged before any sync, so the log records the state that led to
                // the decision.
                logger.LogInformation($"Server connectivity: {(isOnline ? "Online" : "Offline")}");

                if (isOnline)
                {
                    // Perform bidirectional sync (send local changes, then get server changes)
                    var syncResult = await factory.SynchronizeAsync(tableNames, bidirectional: true);
                    
                    // SynchronizeAsync probes the server again and returns null if the server
                    // dropped after the check above, so null has to be handled as well as
                    // IsSuccess.
                    if (syncResult != null && syncResult.IsSuccess)
                    {
                        logger.LogInformation($"Sync completed - Total records: {syncResult.TotalRecordsSynced}, Duration: {syncResult.Duration.TotalSeconds:F1}s");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a timer or loop calling this keeps
                // running after a failed sync.
                logger.LogError(ex, "Periodic synchronization failed");
            }
        }

        /// <summary>
        /// VB.NET compatible usage pattern
        /// </summary>
        public static string VBNetIntegrationExample()
        {
            // Inside this verbatim string each doubled quote stands for one quote character, so
            // the returned text holds "offline.db" and "Users" with ordinary quotes. The text
            // calls the same factory methods as the C# examples: construct once,
            // InitializeOfflineDatabaseAsync at startup, CreateConnection for each query, and
            // SynchronizeAsync with its null check.
            return @"
' VB.NET Integration Example:
' 1. Add reference to BRIBERIX.Core.Cache.dll
' 2. Replace SqlConnection with CustomConnection

Imports BRIBERIX.Core.Cache.Sql
Imports Microsoft.Extensions.Logging

Public Class DataAccess
    Private ReadOnly _connectionFactory As OfflineCapableConnectionFactory
    Private ReadOnly _logger As ILogger
    
    Public Sub New(azureConnString As String, logger As ILogger)
        _connectionFactory = New OfflineCapableConnectionFactory(azureConnString, ""offline.db"", logger)
        _logger = logger
    End Sub
    
    Public Async Function GetUsersAsync() As Task(Of DataTable)
        Using connection = _connectionFactory.CreateConnection()
            Await connection.OpenAsync()
            
            Using command = connection.CreateCommand()
                command.CommandText = ""SELECT * FROM Users""
                Using reader = Await command.ExecuteReaderAsync()
                    Dim dataTable As New DataTable()
                    dataTable.Load(reader)
                    Return dataTable
                End Using
            End Using
        End Using
    End Function
    
    Public Async Function InitializeOfflineAsync() As Task
        Dim tableNames() As String = {""Users"", ""Products"", ""Orders""}
        Await _connectionFactory.InitializeOfflineDatabaseAsync(tableNames)
    End Function
    
    Public Async Function SyncDataAsync() As Task
        Dim tableNames() As String = {""Users"", ""Products"", ""Orders""}
        Dim result = Await _connectionFactory.SynchronizeAsync(tableNames)
        If result IsNot Nothing AndAlso result.IsSuccess Then
            _logger.LogInformation($""Sync completed: {result.TotalRecordsSynced} records, {result.Duration.TotalSeconds:F1}s"")
        End If
    End Function
End Class

' Usage in your main application:
Public Async Sub Application_Startup()
    Dim logger = LoggerFactory.Create(Sub(builder) builder.AddConsole()).CreateLogger()
    Dim dataAccess As New DataAccess(""YourAzureConnectionString"", logger)
    
    ' Initialize offline database (run once)
    Await dataAccess.InitializeOfflineAsync()
    
    ' Use normal data access - automatically handles online/offline
    Dim users = Await dataAccess.GetUsersAsync()
    
    ' Periodic sync (e.g., on a timer)
    Await dataAccess.SyncDataAsync()
End Sub
";
        }
    }
}
