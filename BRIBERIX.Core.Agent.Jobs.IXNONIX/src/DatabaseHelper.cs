/*
 * Makes sure an ORDERS_PROCESSED table, with an identity key and an integer order column, exists.
 * It creates the table only when INFORMATION_SCHEMA has no table of that name in any schema, so
 * repeated calls leave an existing table alone. The caller owns the connection: it is opened here
 * if needed and closed afterwards unless closeConnection is false.
 */
using BRIBERIX.Core.Helper.Logging;
using System.Data;
using System.Data.SqlClient;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{
    public class DatabaseHelper
    {
        public static void VerifyAndCreateOrdersProcessedTable(
            SqlConnection connection,
            bool closeConnection = true
        )
        {
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                // SQL command to check if the table exists, and if not, create it
                string createTableQuery = @"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES 
                               WHERE TABLE_NAME = 'ORDERS_PROCESSED')
                BEGIN
                    CREATE TABLE ORDERS_PROCESSED (
                        ID INT IDENTITY(1,1) PRIMARY KEY,
                        ORDERIDNO INT NOT NULL
                    );
                END";

                using (SqlCommand command = new SqlCommand(createTableQuery, connection))
                {
                    command.ExecuteNonQuery();
                }

                LoggingHelper<DatabaseHelper>.LogInformation(
                    "Table verification and creation process completed successfully."
                );
            }
            catch (Exception ex)
            {
                // The error is only logged and the method returns normally, so the caller gets no
                // signal that the check or creation failed.
                LoggingHelper<DatabaseHelper>.LogError($"An error occurred: {ex.Message}");
            }
            finally
            {
                // Passing closeConnection as false lets the caller keep using the same open
                // connection after the check.
                if (connection.State == ConnectionState.Open && closeConnection)
                {
                    connection.Close();
                }
            }
        }
    }
}
