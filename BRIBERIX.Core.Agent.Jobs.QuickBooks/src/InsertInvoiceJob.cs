/*
 * Turns today's rows from a SQL table into invoices through the Invoice class, once per row. Tick
 * reads the job parameters, loads the rows, and adds one invoice for each row. A file-backed cache
 * stores a hash of each row's seqnum and date. This keeps later ticks from invoicing the same row
 * again. The cache entry is written only after the invoice call succeeds, so rows that failed are
 * tried again on the next tick.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.QuickBooks;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;

namespace BRIBERIX.Core.Agent.Jobs.QuickBooks
{
    public class InsertInvoiceJob : BaseJob
    {
        /// <summary>
        /// File-backed store of the hashes of rows already invoiced; it is created once per job
        /// instance and shared by every tick.
        /// </summary>
        private FileCacheService _cacheService;
        private const string CACHE_KEY_PREFIX = "InvoiceHash_";

        public InsertInvoiceJob(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration)
        {
            _cacheService = new FileCacheService("InvoiceHashes");
        }

        public override async Task Tick()
        {
            LoggingHelper<InsertInvoiceJob>.LogInformation("InsertInvoiceJob is running.", true);

            // This return comes before StartTick and outside the try, so EndTick is not called for
            // an overlapping tick.
            if (IsRunning) return;

            StartTick();

            try
            {
                // Get parameters from the job configuration
                var tableName = Parameters?["tableName"];
                var companyFileName = Parameters?["companyFileName"];
                var customerListId = Parameters?["customerListId"];
                var connectionString = Parameters?["connectionString"];
                // The three column names fall back to defaults, but the table, company file,
                // customer and connection string have no defaults.
                var seqnumColumn = GetParameter("seqnumColumn", "seqnum");
                var dateoutColumn = GetParameter("dateoutColumn", "dateout");
                var weightColumn = GetParameter("weightColumn", "weight");

                if (string.IsNullOrWhiteSpace(tableName) || 
                    string.IsNullOrWhiteSpace(companyFileName) || 
                    string.IsNullOrWhiteSpace(customerListId) ||
                    string.IsNullOrWhiteSpace(connectionString))
                {
                    LoggingHelper<InsertInvoiceJob>.LogError("Missing required parameters: tableName, companyFileName, customerListId, or connectionString", true);
                    return;
                }

                // Get records from the specified table
                var records = await GetRecordsFromTable(tableName, connectionString, seqnumColumn, dateoutColumn, weightColumn);
                // A null result means the query failed and was already logged, so it is handled
                // the same as an empty table.
                if (records == null || !records.Any())
                {
                    LoggingHelper<InsertInvoiceJob>.LogInformation("No records found in table.", true);
                    return;
                }

                // Process each record
                foreach (var record in records)
                {
                    // The stop flag is checked between rows, so a row that has started always
                    // finishes its invoice call.
                    if (ShouldStop)
                    {
                        LoggingHelper<InsertInvoiceJob>.LogInformation("Job is stopping.", true);
                        break;
                    }

                    // Each row has its own try, so an exception on one row is logged and the loop
                    // moves on to the next row.
                    try
                    {
                        // Create hash of record properties and check cache
                        var hash = CreateHash(record.seqnum, record.dateout);
                        var cacheKey = $"{CACHE_KEY_PREFIX}{hash}";
                        
                        if (_cacheService.Get<bool>(cacheKey))
                        {
                            LoggingHelper<InsertInvoiceJob>.LogInformation($"Record {record.seqnum} already processed, skipping.", true);
                            continue;
                        }

                        // Prepare line items
                        var lineItems = new List<Dictionary<string, string>>();
                        
                        // Each invoice has a single line. When the weight is null, the quantity
                        // becomes "0.00" and the description shows an empty weight.
                        lineItems.Add(new Dictionary<string, string>
                        {
                            { "FullName", "Material1" },
                            { "Quantity", record.weight?.ToString() ?? "0.00" },
                            { "Price", "2.33" },
                            { "Desc",$"Weight: {record.weight}, Date: {record.dateout}"}
                        });

                        // A new Invoice is opened and disposed for each row.
                        using (var invoice = new Invoice(companyFileName, true))
                        {
                            // The dateout value is sent in month/day/year order.
                            var response = invoice.Add(
                                customerListId: customerListId,
                                lineItems: lineItems,
                                date: record.dateout.ToString("MM/dd/yyyy"),
                                isToBeMailed: false
                            );

                            // Check if the response contains an error
                            if (response.Contains("Error") || response.Contains("Exception"))
                            {
                                // Failure is detected by looking for "Error" or "Exception" in the
                                // response text. This skips the cache write, so the row is retried
                                // on a later tick.
                                LoggingHelper<InsertInvoiceJob>.LogError($"Error creating invoice for record {record.seqnum}: {response}", true);
                                continue;
                            }


                            // Cache the successful processing for 30 days
                            _cacheService.Set(cacheKey, true, TimeSpan.FromDays(30));
                            LoggingHelper<InsertInvoiceJob>.LogInformation($"Successfully created invoice for record {record.seqnum}", true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Nothing is cached here either, so a row that throws is retried on a
                        // later tick.
                        LoggingHelper<InsertInvoiceJob>.LogError($"Error processing record {record.seqnum}: {ex.Message}", true);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<InsertInvoiceJob>.LogError($"Error in InsertInvoiceJob: {ex.Message}", true);
            }
            finally
            {
                // Runs after every path that reached StartTick, including the early returns for
                // missing parameters or no rows.
                EndTick();
            }
        }

        /// <summary>
        /// Loads the rows whose date column equals today's local date as yyyyMMdd text and whose
        /// trantype is 'C'. It returns null when the connection or query fails.
        /// </summary>
        private async Task<List<dynamic>> GetRecordsFromTable(
            string tableName, 
            string connectionString, 
            string seqnumColumn, 
            string dateoutColumn, 
            string weightColumn)
        {
            var records = new List<dynamic>();
            
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    
                    var today = DateTime.Now.ToString("yyyyMMdd");
                    // Identifiers cannot be passed as parameters, so they are bracket-quoted. Only
                    // the date value is sent as a parameter.
                    var command = new SqlCommand(
                        $"SELECT {QuoteIdentifier(seqnumColumn)}, {QuoteIdentifier(dateoutColumn)}, {QuoteIdentifier(weightColumn)} FROM {QuoteIdentifier(tableName)} WHERE {QuoteIdentifier(dateoutColumn)} = @today and trantype='C'",
                        connection);
                    
                    command.Parameters.AddWithValue("@today", today);
                    
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The date text must be eight digits. Inserting dashes at positions 4
                            // and 7 turns yyyyMMdd into yyyy-MM-dd, which Convert.ToDateTime then
                            // parses.
                            records.Add(new
                            {
                                seqnum = reader[seqnumColumn].ToString(),
                                dateout = Convert.ToDateTime(reader[dateoutColumn].ToString().Insert(4,"-").Insert(7,"-")),
                                weight = reader[weightColumn] == DBNull.Value ? null : (decimal?)Convert.ToDecimal(reader[weightColumn])
                            });
                        }
                    }
                }
                
                return records;
            }
            catch (Exception ex)
            {
                LoggingHelper<InsertInvoiceJob>.LogError($"Error querying table {tableName}: {ex.Message}", true);
                return null;
            }
        }

        /// <summary>
        /// Quotes each dot-separated part in square brackets. Brackets already present are stripped
        /// first, and any inner ']' is doubled. So "dbo.Sales" becomes "[dbo].[Sales]", "[x]" stays
        /// "[x]", and "a]b" becomes "[a]]b]".
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            return string.Join(".", identifier.Split('.')
                .Select(part => "[" + part.Trim().TrimStart('[').TrimEnd(']').Replace("]", "]]") + "]"));
        }

        /// <summary>
        /// Builds the cache key suffix from the SHA-256 of "seqnum_yyyyMMdd". The same seqnum on
        /// the same day always maps to the same key, whatever the weight.
        /// </summary>
        private string CreateHash(string seqnum, DateTime dateout)
        {
            using (var sha256 = SHA256.Create())
            {
                // Create a unique string from seqnum and dateout
                var input = $"{seqnum}_{dateout:yyyyMMdd}";
                
                // Convert to bytes and compute hash
                var bytes = Encoding.UTF8.GetBytes(input);
                // The 32 hash bytes encode to 44 Base64 characters. Replacing '/' with '_' and '+'
                // with '-' keeps the key usable by the file cache.
                var hashBytes = sha256.ComputeHash(bytes);
                
                // Convert hash to URL-safe string
                return Convert.ToBase64String(hashBytes)
                    .Replace("/", "_")
                    .Replace("\\", "_")
                    .Replace(":", "_")
                    .Replace("*", "_")
                    .Replace("?", "_")
                    .Replace("\"", "_")
                    .Replace("<", "_")
                    .Replace(">", "_")
                    .Replace("|", "_")
                    .Replace("+", "-");
            }
        }
    }
}
