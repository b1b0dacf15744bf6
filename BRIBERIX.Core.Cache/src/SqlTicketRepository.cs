/*
 * Creates, on first construction, a SQL Server table of sequence-number blocks and a stored
 * procedure that hands them out, then calls that procedure once per request to return one block.
 * The constructor runs the schema script before any request can be made, so it needs a reachable
 * database and rights to create objects. Apart from the connection string, no state is kept
 * between calls: each method opens and disposes its own connection. The manager class calls
 * RequestSequenceBlock whenever its cached block is missing or used up.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using BRIBERIX.Core.Helper;

namespace BRIBERIX.Core.Cache
{
    /// <summary>
    /// Repository class for managing ticket data using SQL Server.
    /// </summary>
    public class SqlTicketRepository : ISqlTicketRepository
    {
        private readonly string _connectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlTicketRepository"/> class.
        /// </summary>
        /// <param name="connectionString">The database connection string.</param>
        public SqlTicketRepository(string connectionString)
        {
            _connectionString = connectionString;
            // Opening the connection happens here, so an unreachable server or a bad connection
            // string makes the constructor throw rather than the first request.
            EnsureDatabaseObjectsExist();
        }

        private void EnsureDatabaseObjectsExist()
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                // The existence check makes this script safe to run on every construction: an
                // existing table and its rows are left untouched. For the same reason, a changed
                // column list here is never applied to a database that already has the table.
                var checkTableExistsQuery = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'SequenceNumberBlocks')
                BEGIN
                    CREATE TABLE SequenceNumberBlocks (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        AgentIdHash NVARCHAR(1000) NOT NULL,
                        StartSeqNum INT NOT NULL,
                        EndSeqNum INT NOT NULL,
                        AssignedDate DATETIME NOT NULL,
                        IsUsed BIT NOT NULL DEFAULT 0
                    );
                END";
                using (var command = new SqlCommand(checkTableExistsQuery, connection))
                {
                    command.ExecuteNonQuery();
                }

                // CREATE PROCEDURE has to be the first statement of its batch, so it is wrapped in
                // EXEC of a string. Only the procedure's existence is checked, so editing the body
                // here has no effect on databases where it already exists. Any single quote added
                // inside the body would have to be doubled.
                var checkProcExistsQuery = @"
                IF NOT EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'usp_RequestSequenceBlock')
                BEGIN
                    EXEC('
                    CREATE PROCEDURE usp_RequestSequenceBlock
                        @AgentIdHash NVARCHAR(1000)
                    AS
                    BEGIN
                        SET XACT_ABORT ON;
                        DECLARE @StartSeqNum NVARCHAR(100);
                        DECLARE @EndSeqNum NVARCHAR(100);
                        DECLARE @NumericPortion BIGINT;
                        DECLARE @BlockSize INT;

                        SET @BlockSize = 100;

                        BEGIN TRANSACTION;

                        SELECT TOP 1 @StartSeqNum = StartSeqNum, @EndSeqNum = EndSeqNum
                        FROM SequenceNumberBlocks WITH (UPDLOCK, HOLDLOCK)
                        WHERE AgentIdHash = @AgentIdHash AND IsUsed = 0
                        ORDER BY AssignedDate DESC;

                        IF @StartSeqNum IS NOT NULL
                        BEGIN
                            UPDATE SequenceNumberBlocks
                            SET IsUsed = 1
                            WHERE AgentIdHash = @AgentIdHash AND StartSeqNum = @StartSeqNum AND EndSeqNum = @EndSeqNum;
                            COMMIT TRANSACTION;

                            SELECT @StartSeqNum AS StartSeqNum, @EndSeqNum AS EndSeqNum;
                            RETURN;
                        END

                        SELECT TOP 1 @StartSeqNum = EndSeqNum
                        FROM SequenceNumberBlocks WITH (UPDLOCK, HOLDLOCK)
                        WHERE TRY_CAST(EndSeqNum AS BIGINT) IS NOT NULL
                        ORDER BY TRY_CAST(EndSeqNum AS BIGINT) DESC;

                        IF @StartSeqNum IS NULL
                        BEGIN
                            SELECT TOP 1 @StartSeqNum = seqnum 
                            FROM scalecom 
                            WHERE TRY_CAST(seqnum AS BIGINT) IS NOT NULL
                            ORDER BY TRY_CAST(seqnum AS BIGINT) DESC;

                            IF @StartSeqNum IS NULL
                                SET @NumericPortion = 1;
                        END

                        IF @StartSeqNum IS NOT NULL
                        BEGIN
                            SET @NumericPortion = CAST(@StartSeqNum AS BIGINT) + 1;
                        END

                        SET @EndSeqNum = CAST(@NumericPortion + @BlockSize - 1 AS NVARCHAR(100));

                        INSERT INTO SequenceNumberBlocks (AgentIdHash, StartSeqNum, EndSeqNum, AssignedDate, IsUsed)
                        VALUES (@AgentIdHash, CAST(@NumericPortion AS NVARCHAR(100)), @EndSeqNum, GETDATE(), 1);
                        COMMIT TRANSACTION;

                        SELECT CAST(@NumericPortion AS NVARCHAR(100)) AS StartSeqNum,
                               @EndSeqNum AS EndSeqNum;
                    END
                    ');
                END";
                using (var command = new SqlCommand(checkProcExistsQuery, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Requests a sequence number block for the specified agent ID hash.
        /// </summary>
        /// <param name="agentIdHash">The hashed agent ID.</param>
        /// <returns>The sequence number block.</returns>
        public SequenceNumberBlock RequestSequenceBlock(string agentIdHash)
        {
            // The procedure first hands back an unused block already assigned to this agent and
            // marks it used; only otherwise does it append a new block of 100 after the highest
            // EndSeqNum, falling back to the highest seqnum in scalecom, or starting at 1.
            // Example: highest end 500 gives 501..600. The procedure reads and appends in one
            // transaction, holding an update lock on the blocks table, so two agents asking at
            // once get consecutive blocks, never the same one.
            SequenceNumberBlock? sequenceBlock = null;

            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_RequestSequenceBlock", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // AddWithValue with a string sends NVARCHAR, which matches the procedure's
                    // @AgentIdHash parameter.
                    command.Parameters.AddWithValue("@AgentIdHash", agentIdHash);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read. On each of its two paths, the procedure ends
                        // with a single one-row SELECT, either the reused block or the newly
                        // inserted one.
                        if (reader.Read())
                        {
                            // The procedure returns both ends as text, so they are parsed here.
                            // Text that is not a valid Int32, for example a value past 2147483647,
                            // makes int.Parse throw instead of returning a block.
                            sequenceBlock = new SequenceNumberBlock
                            {
                                Start = int.Parse(reader.GetString(0) ?? "0"),
                                End = int.Parse(reader.GetString(1) ?? "0")
                            };
                        }
                    }
                }
            }

            // The block stays null only when the procedure returned no row at all.
            if (sequenceBlock == null)
            {
                // This exception, like any SqlException raised above, goes to the caller.
                // SequenceNumberManager wraps every such failure in its own exception, keeping
                // this one as the inner exception.
                throw new Exception("Failed to retrieve a sequence number block from the SQL server.");
            }

            return sequenceBlock;
        }
    }
}
