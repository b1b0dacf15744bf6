/*
 * Demonstrates the offline-capable OleDb setup through console output. RunExampleAsync builds a
 * connection factory and initializes the local SQLite file for three tables. It then configures a
 * cache manager over the same connection string and file, opens one connection, and runs four
 * demos in a fixed order. The factory and cache manager are passed into the demos: the opened
 * connection serves the query and repository demos, and the sync demo uses the factory alone.
 * GetVBNetIntegrationCode only returns equivalent Visual Basic source as text.
 */
using System.Data.Common;
using System.Data.OleDb;

namespace BRIBERIX.Core.Cache.OleDb.Examples
{
    /// <summary>
    /// Example showing how to integrate OleDb data access with the business offline caching system
    /// </summary>
    public class OleDbDatabaseExample
    {
        /// <summary>
        /// Example 1: Basic usage with OfflineCapableOleDbConnectionFactory
        /// </summary>
        public static async Task RunExampleAsync()
        {
            // Configure OleDb connection string (e.g., SQL Server, Access, Excel, etc.)
            var oleDbConnectionString = "Provider=SQLOLEDB;Data Source=localhost;Initial Catalog=MyDatabase;User ID=myuser;Password=mypass;";
            // This is a relative path, so the SQLite file is resolved against the process's
            // current working directory; the factory and the cache manager both receive this same
            // path.
            var sqliteDbPath = "offline_cache.db";

            // One handler covers setup and every demo, so the first exception skips all later
            // demos.
            try
            {
                // Create connection factory
                var connectionFactory = new OfflineCapableOleDbConnectionFactory(
                    oleDbConnectionString, 
                    sqliteDbPath);

                // Initialize offline database with specific tables
                var tableNames = new[] { "Users", "Products", "Orders" };
                Console.WriteLine("Initializing offline database...");
                // Awaited before any connection is created or opened, so the demos start only
                // after initialization has finished.
                await connectionFactory.InitializeOfflineDatabaseAsync(tableNames);
                Console.WriteLine("Offline database initialized successfully!");

                // Configure cache behavior
                var cacheConfig = new CacheConfiguration
                {
                    EnableAutoRefresh = true,
                    RefreshInterval = TimeSpan.FromHours(1), // Refresh cache every hour
                    MaxCacheAge = TimeSpan.FromHours(4), // Don't use cache if older than 4 hours
                    CacheOnRead = true, // Cache data when reading from the source
                    PreferCacheWhenOnline = false, // Always prefer the source when online
                    Tables = new List<TableCacheConfig>
                    {
                        new TableCacheConfig { TableName = "Users", CacheQuery = "SELECT * FROM Users" },
                        new TableCacheConfig { TableName = "Products", CacheQuery = "SELECT * FROM Products" }
                    }
                };

                // Create cache manager
                var cacheManager = new OleDbCacheManager(oleDbConnectionString, sqliteDbPath, cacheConfig);

                // Use connection with automatic caching and failover
                using var connection = connectionFactory.CreateConnection(connectivityTimeoutSeconds: 5); // 5 second timeout for source
                // The connection is created with a five-second source timeout and must be opened
                // before the demos use it. The using declaration disposes it when the try block is
                // left.
                await connection.OpenAsync();

                // CurrentConnectionType is read only after OpenAsync has completed.
                Console.WriteLine($"Connected using: {connection.CurrentConnectionType}");

                // Example queries with caching
                await BasicQueryExample(connection, cacheManager);
                // The repository demo reuses the same open connection and cache manager as the
                // basic query demo.
                await RepositoryExample(connection, cacheManager);
                await CacheManagementExample(cacheManager);
                // Synchronization runs last and receives the same three table names given to
                // initialization, including Orders, which the cache configuration does not list.
                await SynchronizationExample(connectionFactory, tableNames);
            }
            catch (Exception ex)
            {
                // Only Message is printed; the stack trace and any inner exception are not shown.
                Console.WriteLine($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Example of basic caching integration
        /// </summary>
        private static async Task BasicQueryExample(CustomOleDbConnection connection, OleDbCacheManager cacheManager)
        {
            Console.WriteLine("\n=== Basic Query Example ===");

            // Traditional way - query source directly
            using (var command = connection.CreateCommand())
            {
                // The plain command goes straight through the connection, and its scalar result is
                // printed as returned, with no conversion.
                command.CommandText = "SELECT COUNT(*) FROM Users";
                var userCount = await command.ExecuteScalarAsync();
                Console.WriteLine($"Total users: {userCount}");
            }

            // Now with caching - automatically returns cached data when offline
            var cachedUserCount = await connection.ExecuteScalarWithCacheAsync(
                "SELECT COUNT(*) FROM Users", 
                "Users",
                cacheManager);

            // The cached variant takes the same query plus the table name Users and the cache
            // manager, so the two printed counts can be compared.
            Console.WriteLine($"Cached user count: {cachedUserCount}");
        }

        /// <summary>
        /// Example of repository pattern with caching
        /// </summary>
        private static async Task RepositoryExample(CustomOleDbConnection connection, OleDbCacheManager cacheManager)
        {
            Console.WriteLine("\n=== Repository Example ===");

            // The repository receives the already opened connection and the shared cache manager;
            // this method disposes neither.
            var repository = new ExampleCachedOleDbRepository(connection, cacheManager);

            // Repository methods automatically handle caching and failover
            var users = await repository.GetUsersAsync();
            Console.WriteLine($"Retrieved {users.Count} users from cache/database");

            var userCount = await repository.GetUserCountAsync();
            Console.WriteLine($"User count: {userCount}");

            // Check cache status
            var cacheStatus = await repository.GetUsersCacheStatusAsync();
            // Status and LastCached are printed after the two reads above have run through the
            // repository.
            Console.WriteLine($"Cache status: {cacheStatus.Status}, Last cached: {cacheStatus.LastCached}");
        }

        /// <summary>
        /// Example of cache management
        /// </summary>
        private static async Task CacheManagementExample(OleDbCacheManager cacheManager)
        {
            Console.WriteLine("\n=== Cache Management Example ===");

            // Get status of all caches
            var allStatuses = await cacheManager.GetAllCacheStatusAsync();
            // One line is printed per returned status, with table name, status and record count;
            // an empty result prints nothing.
            foreach (var status in allStatuses)
            {
                Console.WriteLine($"Table: {status.TableName}, Status: {status.Status}, " +
                    $"Records: {status.RecordCount}");
            }

            // Manually refresh specific table cache
            Console.WriteLine("Refreshing Users cache...");
            // Users is refreshed first, then Products is cleared; each call is awaited, so the two
            // never overlap.
            await cacheManager.RefreshCacheForTableAsync("Users");

            // Clear cache for a table
            Console.WriteLine("Clearing Products cache...");
            await cacheManager.ClearCacheAsync("Products");
        }

        /// <summary>
        /// Example of manual synchronization
        /// </summary>
        private static async Task SynchronizationExample(
            OfflineCapableOleDbConnectionFactory connectionFactory, 
            string[] tableNames)
        {
            Console.WriteLine("\n=== Synchronization Example ===");

            // Check if source is available
            var isOnline = await connectionFactory.TestSourceConnectivityAsync();
            Console.WriteLine($"Source connectivity: {(isOnline ? "Online" : "Offline")}");

            // Synchronization is attempted only when the connectivity test reports the source
            // reachable; otherwise the method ends after printing Offline.
            if (isOnline)
            {
                // Perform synchronization
                Console.WriteLine("Performing synchronization...");
                // bidirectional: true is passed explicitly, and failure is read from the returned
                // result rather than from an exception.
                var result = await connectionFactory.SynchronizeAsync(tableNames, bidirectional: true);

                if (result.IsSuccess)
                {
                    // Duration is printed in seconds to two decimals; for example, 3.456 seconds
                    // prints as 3.46.
                    Console.WriteLine($"Synchronization successful! " +
                        $"Synced {result.TotalRecordsSynced} records in {result.Duration.TotalSeconds:F2} seconds");
                }
                else
                {
                    Console.WriteLine($"Synchronization failed: {result.ErrorMessage}");
                }
            }
        }

        /// <summary>
        /// Example integration code for VB.Net applications
        /// </summary>
        public static string GetVBNetIntegrationCode()
        {
            // This is a C# verbatim string, so each doubled quote inside becomes one quote in the
            // returned VB text. For example, ""Users"" yields "Users". The text is only returned,
            // never compiled or run.
            return @"
' VB.NET Integration Example:
' 1. Add reference to BRIBERIX.Core.Cache.dll
' 2. Replace your existing OleDbConnection usage

Imports BRIBERIX.Core.Cache.OleDb

Public Class OleDbDataService
    Private ReadOnly _factory As OfflineCapableOleDbConnectionFactory
    Private ReadOnly _cacheManager As OleDbCacheManager
    
    Public Sub New(connectionString As String)
        _factory = New OfflineCapableOleDbConnectionFactory(connectionString, ""offline.db"")
        
        ' Configure caching
        Dim cacheConfig As New CacheConfiguration With {
            .EnableAutoRefresh = True,
            .RefreshInterval = TimeSpan.FromHours(1),
            .MaxCacheAge = TimeSpan.FromHours(4),
            .CacheOnRead = True,
            .Tables = New List(Of TableCacheConfig) From {
                New TableCacheConfig With {.TableName = ""Users"", .CacheQuery = ""SELECT * FROM Users""},
                New TableCacheConfig With {.TableName = ""Products"", .CacheQuery = ""SELECT * FROM Products""}
            }
        }
        
        _cacheManager = New OleDbCacheManager(connectionString, ""offline.db"", cacheConfig)
    End Sub
    
    Public Async Function GetUsersAsync() As Task(Of DataTable)
        Using connection = _factory.CreateConnection()
            Await connection.OpenAsync()
            Return Await connection.ExecuteDataTableWithCacheAsync(""SELECT * FROM Users"", ""Users"", _cacheManager)
        End Using
    End Function
    
    Public Async Function GetUserCountAsync() As Task(Of Integer)
        Using connection = _factory.CreateConnection()
            Await connection.OpenAsync()
            Dim result = Await connection.ExecuteScalarWithCacheAsync(""SELECT COUNT(*) FROM Users"", ""Users"", _cacheManager)
            Return If(result IsNot Nothing, Convert.ToInt32(result), 0)
        End Using
    End Function
    
    Public Async Function InitializeOfflineAsync() As Task
        Dim tableNames() As String = {""Users"", ""Products"", ""Orders""}
        Await _factory.InitializeOfflineDatabaseAsync(tableNames)
    End Function
    
    Public Async Function SyncDataAsync() As Task
        Dim tableNames() As String = {""Users"", ""Products"", ""Orders""}
        Dim result = Await _factory.SynchronizeAsync(tableNames)
        If result IsNot Nothing AndAlso result.IsSuccess Then
            Console.WriteLine($""Synced {result.TotalRecordsSynced} records"")
        End If
    End Function
End Class

' Usage in your application:
Public Async Sub Application_Startup()
    Dim dataService As New OleDbDataService(""YourOleDbConnectionString"")
    
    ' Initialize offline database (run once)
    Await dataService.InitializeOfflineAsync()
    
    ' Use normal data access - automatically handles online/offline
    Dim users = Await dataService.GetUsersAsync()
    Dim userCount = Await dataService.GetUserCountAsync()
    
    ' Periodic sync (e.g., on a timer)
    Await dataService.SyncDataAsync()
End Sub
";
        }
    }
}
