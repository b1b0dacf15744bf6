/*
 * Demonstrates a data access layer built on a factory that hands out connections able to run
 * online or offline. DatabaseExample holds one factory and one fixed list of table names. Each
 * query method asks the factory for its own connection, opens it, runs one command or a batch, and
 * lets a using declaration dispose it when the method returns. Initialization and synchronization
 * instead pass the table list straight to the factory. Program.Main calls the methods in a set
 * order: offline setup first, then a status check, reads and writes, synchronization and finally
 * maintenance, logging each outcome at debug level or above.
 */
using BRIBERIX.Core.Cache.OleDb;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;

namespace BRIBERIX.Core.Cache.Sql.Examples
{
    /// <summary>
    /// Example database access layer that demonstrates usage of the offline-capable connection factory
    /// </summary>
    public class DatabaseExample
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// Shared by every method; none of them keeps a connection on this instance, so no open
        /// connection or transaction is carried from one call to the next.
        /// </summary>
        private readonly OfflineCapableConnectionFactory _connectionFactory;
        /// <summary>
        /// The same four names feed both InitializeOfflineDatabaseAsync and SynchronizeAsync, so a
        /// table missing from this array is neither prepared nor synchronized by this class.
        /// </summary>
        private readonly string[] _tableNames = { "Users", "Products", "Orders", "OrderDetails" };

        /// <summary>
        /// Initializes the database example with connection settings and logging
        /// </summary>
        /// <param name="azureConnectionString">Azure SQL Database connection string</param>
        /// <param name="logger">Logger for database operations</param>
        public DatabaseExample(string azureConnectionString, Microsoft.Extensions.Logging.ILogger logger)
        {
            // The logger is checked before the factory is built, so a null logger throws here and
            // no factory is created.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Only the server connection string, a cache file name and the logger are fixed here;
            // the connectivity timeout is chosen per call to CreateConnection instead.
            _connectionFactory = new OfflineCapableConnectionFactory(
                azureConnectionString,
                "business_cache.db",
                _logger);
        }

        /// <summary>
        /// Initializes the database and prepares offline tables
        /// </summary>
        /// <returns>Task</returns>
        public async Task InitializeAsync()
        {
            try
            {
                _logger.LogInformation("Initializing offline database...");
                // Main calls this before any query, and all four table names are passed in a
                // single call.
                await _connectionFactory.InitializeOfflineDatabaseAsync(_tableNames);
                _logger.LogInformation("Offline database initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize offline database");
                // Unlike most methods here, this one rethrows after logging, so a failed setup
                // jumps straight to Main's catch and skips every later step.
                throw;
            }
        }

        /// <summary>
        /// Gets user count using automatic online/offline detection
        /// </summary>
        /// <returns>Number of users</returns>
        public async Task<int> GetActiveUserCountAsync()
        {
            // Passes a 5-second connectivity timeout for this connection; the using declaration
            // disposes it when the method returns, after the scalar has been read.
            using var connection = _connectionFactory.CreateConnection(connectivityTimeoutSeconds: 5);
            await connection.OpenAsync();

            // Logs the connection type reported for this call, so the log shows which store
            // answered each query.
            _logger.LogDebug($"Querying users using {connection.CurrentConnectionType}");

            var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM Users WHERE Active = 1";

            var result = await command.ExecuteScalarAsync();
            // A null scalar becomes 0, and Convert.ToInt32 also accepts wider numeric types, so a
            // count returned as the long 42 still yields 42.
            return Convert.ToInt32(result ?? 0);
        }

        /// <summary>
        /// Creates a new user with offline capability
        /// </summary>
        /// <param name="name">User name</param>
        /// <param name="email">User email</param>
        /// <returns>True if successful</returns>
        public async Task<bool> CreateUserAsync(string name, string email)
        {
            try
            {
                using var connection = _connectionFactory.CreateConnection();
                await connection.OpenAsync();

                var command = connection.CreateCommand();
                // Values are sent as named parameters, not spliced into the text; CreatedDate
                // comes from the @created parameter rather than from a database default.
                command.CommandText = @"
                    INSERT INTO Users (Name, Email, Active, CreatedDate) 
                    VALUES (@name, @email, 1, @created)";

                var nameParam = command.CreateParameter();
                nameParam.ParameterName = "@name";
                nameParam.Value = name;
                command.Parameters.Add(nameParam);

                var emailParam = command.CreateParameter();
                emailParam.ParameterName = "@email";
                emailParam.Value = email;
                command.Parameters.Add(emailParam);

                var createdParam = command.CreateParameter();
                createdParam.ParameterName = "@created";
                // UtcNow is used, so CreatedDate holds UTC time whatever the machine's time zone
                // is.
                createdParam.Value = DateTime.UtcNow;
                command.Parameters.Add(createdParam);

                var rowsAffected = await command.ExecuteNonQueryAsync();
                _logger.LogInformation($"Created user '{name}' using {connection.CurrentConnectionType}");

                // Returns true only when at least one row was written; any exception, including
                // one from opening the connection, is logged and turned into false instead of
                // rethrown.
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to create user: {name}");
                return false;
            }
        }

        /// <summary>
        /// Synchronizes offline data with Azure SQL
        /// </summary>
        /// <returns>True if synchronization completed</returns>
        public async Task<bool> SynchronizeDataAsync()
        {
            try
            {
                _logger.LogInformation("Starting synchronization...");

                // Synchronization is requested in both directions for all four tables in a single
                // call.
                var result = await _connectionFactory.SynchronizeAsync(_tableNames, bidirectional: true);

                // A null result and a result whose IsSuccess is false both reach the else branch
                // and return false.
                if (result != null && result.IsSuccess)
                {
                    // Duration is formatted with one decimal place, so a 12.46-second run is
                    // logged as 12.5.
                    _logger.LogInformation($"Synchronization completed successfully. " +
                        $"Total records synced: {result.TotalRecordsSynced}, " +
                        $"Duration: {result.Duration.TotalSeconds:F1} seconds");
                    return true;
                }
                else
                {
                    _logger.LogWarning("Synchronization returned null - may be offline");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions stop here, so callers such as PerformMaintenanceAsync only ever see
                // true or false.
                _logger.LogError(ex, "Synchronization failed");
                return false;
            }
        }

        /// <summary>
        /// Performs maintenance tasks like refreshing connectivity and synchronizing
        /// </summary>
        /// <returns>Task</returns>
        public async Task PerformMaintenanceAsync()
        {
            try
            {
                _logger.LogInformation("Starting database maintenance...");

                // Create a test connection to refresh connectivity
                using var testConnection = _connectionFactory.CreateConnection(connectivityTimeoutSeconds: 3);
                // The 3-second timeout given when this connection was created bounds the test, and
                // its result alone decides whether synchronization is attempted.
                bool isOnline = await testConnection.TestConnectivityAsync();

                // SynchronizeDataAsync catches its own exceptions and its true or false result is
                // ignored here, so a failed synchronization still ends in the completed message.
                if (isOnline)
                {
                    // Try to synchronize when online
                    await SynchronizeDataAsync();
                }
                else
                {
                    _logger.LogInformation("Offline mode - skipping synchronization");
                }

                _logger.LogInformation("Database maintenance completed");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a maintenance failure never propagates to
                // the caller.
                _logger.LogError(ex, "Database maintenance failed");
            }
        }

        /// <summary>
        /// Retrieves top products with OLEDB automatically falling back to SQLite if needed
        /// </summary>
        /// <param name="count">Number of top products to retrieve</param>
        /// <returns>DataTable with product information</returns>
        public async Task<DataTable> GetTopProductsAsync(int count = 10)
        {
            using var connection = _connectionFactory.CreateConnection(connectivityTimeoutSeconds: 5);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            // count is an int, so interpolation can only insert a number; count 5 gives SELECT TOP
            // 5, and rows are ranked by how many order details each active product has.
            command.CommandText = $@"
                SELECT TOP {count} 
                    p.ProductId,
                    p.Name,
                    p.Price,
                    COUNT(od.OrderDetailId) as OrderCount,
                    SUM(od.Quantity) as TotalQuantity
                FROM Products p
                LEFT JOIN OrderDetails od ON p.ProductId = od.ProductId
                WHERE p.Active = 1
                GROUP BY p.ProductId, p.Name, p.Price
                ORDER BY COUNT(od.OrderDetailId) DESC";

            using var reader = await command.ExecuteReaderAsync();
            var dataTable = new DataTable();
            // DataTable.Load reads the whole result set, so every row is already in memory when
            // the reader and then the connection are disposed at method exit.
            dataTable.Load(reader);

            _logger.LogDebug($"Retrieved {dataTable.Rows.Count} top products using {connection.CurrentConnectionType}");

            return dataTable;
        }

        /// <summary>
        /// Checks connection status and provides feedback
        /// </summary>
        /// <returns>Connection status information</returns>
        public async Task<string> CheckConnectionStatusAsync()
        {
            // This connection is never opened; only its mode flag is read before and after the
            // refresh.
            using var connection = _connectionFactory.CreateConnection();

            var initialState = connection.IsOfflineMode ? "Offline" : "Online";

            // Test actual connectivity
            await connection.RefreshConnectivityAsync();

            var currentState = connection.IsOfflineMode ? "Offline" : "Online";
            var status = $"Connection status: {currentState}";

            // The two states differ only when the refresh switched modes: Offline at creation and
            // Online afterwards gives "Connection status: Online (changed from Offline)".
            if (initialState != currentState)
            {
                status += $" (changed from {initialState})";
            }

            _logger.LogInformation(status);
            return status;
        }

        /// <summary>
        /// Performs a bulk insert with transaction support
        /// </summary>
        /// <param name="orders">List of orders to insert</param>
        /// <returns>Number of successfully inserted orders</returns>
        public async Task<int> BulkInsertOrdersAsync(List<(int UserId, DateTime OrderDate, decimal Total)> orders)
        {
            // Counts only the inserts that report at least one affected row, which may be fewer
            // than the orders passed in.
            int insertedCount = 0;

            using var connection = _connectionFactory.CreateConnection();
            await connection.OpenAsync();

            // Every insert below shares this one transaction, so on any exception the rows already
            // written are rolled back together rather than kept.
            using var transaction = await connection.BeginTransactionAsync();

            try
            {
                foreach (var order in orders)
                {
                    // A fresh command is built for each order, and the transaction is set on it
                    // before it runs so that its insert joins the batch.
                    var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = @"
                        INSERT INTO Orders (UserId, OrderDate, Total, Status) 
                        VALUES (@userId, @orderDate, @total, 'Pending')";

                    var userIdParam = command.CreateParameter();
                    userIdParam.ParameterName = "@userId";
                    userIdParam.Value = order.UserId;
                    command.Parameters.Add(userIdParam);

                    var orderDateParam = command.CreateParameter();
                    orderDateParam.ParameterName = "@orderDate";
                    orderDateParam.Value = order.OrderDate;
                    command.Parameters.Add(orderDateParam);

                    var totalParam = command.CreateParameter();
                    totalParam.ParameterName = "@total";
                    totalParam.Value = order.Total;
                    command.Parameters.Add(totalParam);

                    var result = await command.ExecuteNonQueryAsync();
                    if (result > 0) insertedCount++;
                }

                await transaction.CommitAsync();
                _logger.LogInformation($"Bulk inserted {insertedCount} orders using {connection.CurrentConnectionType}");
            }
            catch (Exception ex)
            {
                // Rolls back and then rethrows the original exception, so insertedCount is never
                // returned for a failed batch.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Bulk insert failed, transaction rolled back");
                throw;
            }

            // Only reached after a commit; an empty list commits an empty transaction and returns
            // 0.
            return insertedCount;
        }
    }

    /// <summary>
    /// Example application that demonstrates usage of the database access layer
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Main entry point for the example application
        /// </summary>
        /// <param name="args">Command line arguments</param>
        /// <returns>Task</returns>
        public static async Task Main(string[] args)
        {
            // Setup logging
            using var loggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
                builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug));
            var logger = loggerFactory.CreateLogger<DatabaseExample>();

            // Connection string (replace with your actual Azure SQL connection string)
            var connectionString = @"Server=tcp:yourserver.database.windows.net,1433;Initial Catalog=YourDatabase;Persist Security Info=False;User ID=yourusername;Password=yourpassword;MultipleActiveResultSets=False;Encrypt=True;TrustServerCertificate=False;Connection Timeout=5;";

            // Initialize the database example
            var example = new DatabaseExample(connectionString, logger);

            try
            {
                logger.LogInformation("=== BRIBERIX.Core.Cache.Sql Example Application ===");

                // Initialize database
                await example.InitializeAsync();

                // Check initial connection status
                await example.CheckConnectionStatusAsync();

                // Query active users
                var userCount = await example.GetActiveUserCountAsync();
                logger.LogInformation($"Active users: {userCount}");

                // Create a test user
                await example.CreateUserAsync("Test User", "test@example.com");

                // Get top products
                var topProducts = await example.GetTopProductsAsync(5);
                logger.LogInformation($"Retrieved {topProducts.Rows.Count} top products");

                // Attempt synchronization (will work when online)
                await example.SynchronizeDataAsync();

                // Perform maintenance
                await example.PerformMaintenanceAsync();

                logger.LogInformation("Example completed successfully");
            }
            catch (Exception ex)
            {
                // Exceptions escaping InitializeAsync, CheckConnectionStatusAsync,
                // GetActiveUserCountAsync or GetTopProductsAsync end the sequence here;
                // CreateUserAsync, SynchronizeDataAsync and PerformMaintenanceAsync catch their
                // own.
                logger.LogError(ex, "Example application failed");
            }

            Console.WriteLine("Press any key to exit...");
            // Waits for a key press before Main returns, which keeps the console output visible.
            Console.ReadKey();
        }
    }
}
