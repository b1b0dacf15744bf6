/*
 * Reads a CSV file of cash records and inserts each row into the dbo.CASH table. Tick takes
 * csvFilePath and connectionString from Parameters and stops with a logged error if either is
 * blank or the file is missing. It then streams CashRecord objects from CsvHelper and runs one
 * parameterized INSERT per record on a single open connection. A failed insert is logged with its
 * CASH_LOGNUM and the loop moves on; other errors end the run, and EndTick is called either way.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using CsvHelper;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using CsvHelper.Configuration;
using System.Globalization;

namespace BRIBERIX.Core.Agent.Jobs.MELTEREN
{
    public class InsertCashDataJob : BaseJob
    {
        public InsertCashDataJob(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
        {
            // The hash is stored in this class's own read-only AgentHash property.
            AgentHash = agentHash;
        }

        public override event IAgentJob.JobTriggeredEventHandler? JobTriggered;

        public string AgentHash { get; }

        public override async Task Tick()
        {
            // This is logged on every call, even when the tick is skipped just below.
            LoggingHelper<InsertCashDataJob>.LogInformation($"InsertCashDataJob is running.", true);
            if (IsRunning)
                return;

            StartTick(true);
            try
            {
                // Fetch parameters from Parameters
                string? csvFilePath = Parameters?["csvFilePath"]; 
                // Blank and missing values both end the tick here, and the finally block still
                // calls EndTick.
                if (string.IsNullOrWhiteSpace(csvFilePath))
                {
                    LoggingHelper<InsertCashDataJob>.LogError("CSV file path is not specified.", false);
                    return;
                }

                // The path is checked before the connection string, so a bad path is reported
                // first.
                if (!File.Exists(csvFilePath))
                {
                    LoggingHelper<InsertCashDataJob>.LogError($"CSV file not found at path: {csvFilePath}", false);
                    return;
                }

                string? connectionString = Parameters?["connectionString"]; 
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    LoggingHelper<InsertCashDataJob>.LogError("Database connection string is not specified.", false);
                    return;
                }

                // Read CSV and insert data
                using (var reader = new StreamReader(csvFilePath))
                using (var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)))
                using (var connection = new SqlConnection(connectionString))
                {
                    // One connection stays open for the whole file and is reused by every INSERT.
                    connection.Open();
                    // GetRecords yields lazily, so each CSV row is parsed when the loop reaches
                    // it. A parse error goes to the outer catch and stops the remaining rows,
                    // while rows already inserted stay in the table.
                    var records = csv.GetRecords<CashRecord>();
                    foreach (var record in records)
                    {
                        var commandText = @"INSERT INTO [dbo].[CASH] (CASH_TERMID, CASH_LOGNUM, CASH_CUST, CASH_SITE, CASH_CHEK, CASH_DATE, CASH_INVC, CASH_AMNT, CASH_TYPE, CASH_EXC1, CASH_EXC2, CASH_REFN, CASH_CURR, CASH_BATCH, CASH_USERID)
                                             VALUES (@termId, @logNum, @cust, @site, @chek, @date, @invc, @amnt, @type, @exc1, @exc2, @refn, @curr, @batch, @userId)";
                        using (var command = new SqlCommand(commandText, connection))
                        {
                            // The (object?) cast lets ?? replace a null with DBNull.Value, which
                            // ADO.NET needs to send SQL NULL. AddWithValue infers each parameter's
                            // SQL type from the value's .NET type.
                            command.Parameters.AddWithValue("@termId", (object?)record.CashTermId ?? DBNull.Value);
                            command.Parameters.AddWithValue("@logNum", (object?)record.CashLogNum ?? DBNull.Value);
                            command.Parameters.AddWithValue("@cust", (object?)record.CashCust ?? DBNull.Value);
                            command.Parameters.AddWithValue("@site", (object?)record.CashSite ?? DBNull.Value);
                            command.Parameters.AddWithValue("@chek", (object?)record.CashChek ?? DBNull.Value);
                            command.Parameters.AddWithValue("@date", (object?)record.CashDate ?? DBNull.Value);
                            command.Parameters.AddWithValue("@invc", (object?)record.CashInvc ?? DBNull.Value);
                            command.Parameters.AddWithValue("@amnt", (object?)record.CashAmnt ?? DBNull.Value);
                            command.Parameters.AddWithValue("@type", (object?)record.CashType ?? DBNull.Value);
                            command.Parameters.AddWithValue("@exc1", (object?)record.CashExc1 ?? DBNull.Value);
                            command.Parameters.AddWithValue("@exc2", (object?)record.CashExc2 ?? DBNull.Value);
                            command.Parameters.AddWithValue("@refn", (object?)record.CashRefn ?? DBNull.Value);
                            command.Parameters.AddWithValue("@curr", (object?)record.CashCurr ?? DBNull.Value);
                            command.Parameters.AddWithValue("@batch", (object?)record.CashBatch ?? DBNull.Value);
                            command.Parameters.AddWithValue("@userId", (object?)record.CashUserId ?? DBNull.Value);

                            try
                            {
                                // Each insert runs and completes on its own, so a failure here
                                // skips only this record.
                                await command.ExecuteNonQueryAsync();
                                LoggingHelper<InsertCashDataJob>.LogInformation($"Inserted record with CASH_LOGNUM: {record.CashLogNum}", true);
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper<InsertCashDataJob>.LogError($"Error inserting record with CASH_LOGNUM: {record.CashLogNum}. Error: {ex.Message}", true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse, file and connection errors land here; rows inserted before the error
                // remain.
                LoggingHelper<InsertCashDataJob>.LogError($"Error occurred during CSV data processing: {ex.Message}", false);
            }
            finally
            {
                EndTick(true);
            }
        }

        /// <summary>
        /// CsvHelper maps CSV headers to these property names under the default configuration, e.g.
        /// a CashLogNum header. The nullable types let a field end up null, which the INSERT then
        /// sends as DBNull.
        /// </summary>
        private class CashRecord
        {
            public string? CashTermId { get; set; }
            public int? CashLogNum { get; set; }
            public int? CashCust { get; set; }
            public int? CashSite { get; set; }
            public string? CashChek { get; set; }
            public DateTime? CashDate { get; set; }
            public string? CashInvc { get; set; }
            public decimal? CashAmnt { get; set; }
            public string? CashType { get; set; }
            public int? CashExc1 { get; set; }
            public decimal? CashExc2 { get; set; }
            public string? CashRefn { get; set; }
            public int? CashCurr { get; set; }
            public int? CashBatch { get; set; }
            public string? CashUserId { get; set; }
        }
    }
}
