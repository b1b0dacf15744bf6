/*
 * Demonstrates the caching layer on a Users table. A repository derived from
 * CachedOleDbRepositoryBase maps rows to User objects through the cached read helpers. It sends
 * inserts, updates and deletes through the non-query helper, which clears the Users cache after
 * rows change. Static examples show setting up the factory and offline database, a
 * connectivity-gated periodic sync, and a VB.NET equivalent returned as text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Cache.OleDb
{
    public class ExampleCachedOleDbRepository : CachedOleDbRepositoryBase
    {
        public ExampleCachedOleDbRepository(CustomOleDbConnection connection, OleDbCacheManager cacheManager) 
            : base(connection, cacheManager)
        {
        }

        /// <summary>
        /// Columns are read by ordinal, so this relies on SELECT * returning Id, Name, Email and
        /// CreatedDate in that order; a NULL Name or Email makes GetString throw.
        /// </summary>
        public async Task<List<User>> GetUsersAsync()
        {
            return await ExecuteCachedQueryAsync("SELECT * FROM Users", "Users", reader => new User
            {
                Id = reader.GetInt32(0),
                Name = reader.GetString(1),
                Email = reader.GetString(2),
                CreatedDate = reader.GetDateTime(3)
            });
        }

        public async Task<User> GetUserByIdAsync(int userId)
        {
            // The single ? is bound by position, and the name @userId plays no part in matching.
            var users = await ExecuteCachedQueryAsync("SELECT * FROM Users WHERE Id = ?", "Users", reader => new User
            {
                Id = reader.GetInt32(0),
                Name = reader.GetString(1),
                Email = reader.GetString(2),
                CreatedDate = reader.GetDateTime(3)
            }, new[] { new System.Data.OleDb.OleDbParameter("@userId", userId) });
            
            // Null when no row has that Id; if several rows match, the first is returned.
            return users.Count > 0 ? users[0] : null;
        }

        public async Task<int> CreateUserAsync(string name, string email)
        {
            // CreatedDate comes from the database's NOW(), so only two parameters are bound, and
            // the return value is the number of rows inserted.
            return await ExecuteNonQueryWithCacheAsync(
                "INSERT INTO Users (Name, Email, CreatedDate) VALUES (?, ?, NOW())",
                "Users",
                new[] 
                { 
                    new System.Data.OleDb.OleDbParameter("@name", name),
                    new System.Data.OleDb.OleDbParameter("@email", email)
                }
            );
        }

        public async Task<int> UpdateUserAsync(int userId, string name, string email)
        {
            // Parameter order must follow the ? markers: name, email, then the Id used in WHERE.
            return await ExecuteNonQueryWithCacheAsync(
                "UPDATE Users SET Name = ?, Email = ? WHERE Id = ?",
                "Users",
                new[] 
                { 
                    new System.Data.OleDb.OleDbParameter("@name", name),
                    new System.Data.OleDb.OleDbParameter("@email", email),
                    new System.Data.OleDb.OleDbParameter("@userId", userId)
                }
            );
        }

        public async Task<int> DeleteUserAsync(int userId)
        {
            // Returns 0 when no user has that Id, and in that case the Users cache is not cleared.
            return await ExecuteNonQueryWithCacheAsync(
                "DELETE FROM Users WHERE Id = ?",
                "Users",
                new[] { new System.Data.OleDb.OleDbParameter("@userId", userId) }
            );
        }

        public async Task<int> GetUserCountAsync()
        {
            // An empty or NULL scalar result comes back as 0, the default of int.
            return await ExecuteCachedScalarAsync<int>("SELECT COUNT(*) FROM Users", "Users");
        }

        // Add a method to get DataTable with caching
        public async Task<System.Data.DataTable> GetUsersDataTableAsync()
        {
            // The table is served from the cache manager or loaded from the source, according to
            // the same cache decision as the other reads.
            return await GetCachedDataTableAsync("SELECT * FROM Users", "Users");
        }

        // Cache management
        public async Task RefreshUsersCacheAsync()
        {
            // Awaited here, unlike the background refresh that the read paths start after going to
            // the source.
            await RefreshCacheAsync("Users");
        }

        public async Task<CacheStatus> GetUsersCacheStatusAsync()
        {
            return await GetCacheStatusAsync("Users");
        }
    }

    /// <summary>
    /// Name and Email start as empty strings, so a new User has no null text unless one is
    /// assigned.
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
    }

    // --- OleDb Usage Examples ---

    public static class OleDbUsageExamples
    {
        public static async Task<string> BasicUsageExample()
        {
            // Example OleDb connection string (replace with your own)
            var oleDbConnString = "Provider=SQLOLEDB;Data Source=myserver;Initial Catalog=MyDatabase;User ID=myuser;Password=mypass;";
            // The explicit SQLite path overrides the factory default.
            // InitializeOfflineDatabaseAsync then fills that file from the source for the three
            // listed tables before any connection is used.
            var factory = new OfflineCapableOleDbConnectionFactory(oleDbConnString, "my_offline_db.db");
            string[] tableNames = { "Users", "Products", "Orders" };
            await factory.InitializeOfflineDatabaseAsync(tableNames);

            using var connection = factory.CreateConnection(connectivityTimeoutSeconds: 5);
            await connection.OpenAsync();
            // This command runs directly on the connection, outside the cached helpers, so no
            // cache decision or refresh is involved; the result string reports
            // CurrentConnectionType alongside the count.
            var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM Users";
            var userCount = await command.ExecuteScalarAsync();

            return $"Total users: {userCount}, Connection type: {connection.CurrentConnectionType}";
        }

        public static async Task PeriodicSyncExample(OfflineCapableOleDbConnectionFactory factory, string[] tableNames)
        {
            try
            {
                // Returns without syncing when the source is unreachable. SynchronizeAsync repeats
                // its own connectivity check, so a source lost in between gives an unsuccessful
                // result rather than an exception.
                var isOnline = await factory.TestSourceConnectivityAsync();
                if (isOnline)
                {
                    var syncResult = await factory.SynchronizeAsync(tableNames, bidirectional: true);
                    // Comparing with true treats a null result the same as a failed one.
                    if (syncResult?.IsSuccess == true)
                    {
                        // success
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the InvalidOperationException thrown by SynchronizeAsync,
                // is wrapped once more with this message.
                throw new InvalidOperationException("Periodic synchronization failed", ex);
            }
        }

        public static string VBNetIntegrationExample()
        {
            // The VB.NET code is only returned as text and never run; each doubled quote in the
            // verbatim string becomes a single quote in the result.
            return @"
' VB.NET Integration Example for OleDb:
' 1. Add reference to BRIBERIX.Core.Cache.dll
' 2. Replace OleDbConnection with CustomOleDbConnection

Imports BRIBERIX.Core.Cache.OleDb

Public Class OleDbDataAccess
    Private ReadOnly _connectionFactory As OfflineCapableOleDbConnectionFactory
    
    Public Sub New(oleDbConnString As String)
        _connectionFactory = New OfflineCapableOleDbConnectionFactory(oleDbConnString, ""offline.db"")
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
            ' Log success
        End If
    End Function
End Class

' Usage in your main application:
Public Async Sub Application_Startup()
    Dim dataAccess As New OleDbDataAccess(""YourOleDbConnectionString"")
    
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
