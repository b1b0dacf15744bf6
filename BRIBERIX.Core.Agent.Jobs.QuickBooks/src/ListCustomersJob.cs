/*
 * Logs the name and list ID of each customer read from a QuickBooks company file named by the
 * job's companyFileName parameter. Tick skips overlapping runs, brackets its work with StartTick
 * and EndTick, and logs failures rather than rethrowing them.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.QuickBooks;
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.QuickBooks
{
    public class ListCustomersJob : BaseJob
    {
        public ListCustomersJob(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration) { }

        public override async Task Tick()
        {
            LoggingHelper<ListCustomersJob>.LogInformation("ListCustomersJob is running.", true);
            // This return sits before StartTick and outside the try, so a skipped tick never
            // reaches the finally's EndTick.
            if (IsRunning) return;
            StartTick();

            try
            {
                // Get the company file name from job parameters
                string companyFileName = Parameters?["companyFileName"];
                // A null Parameters collection also gives null here, so it too ends the tick with
                // an error log, and the finally still calls EndTick.
                if (string.IsNullOrWhiteSpace(companyFileName))
                {
                    LoggingHelper<ListCustomersJob>.LogError("Missing required parameter: companyFileName");
                    return;
                }

                // Customer is disposed when this block exits, including on the early return for an
                // empty list.
                using (var customer = new Customer(companyFileName))
                {
                    var customers = customer.GetCustomers();
                    if (customers == null || !customers.Any())
                    {
                        LoggingHelper<ListCustomersJob>.LogInformation("No customers found in QuickBooks.");
                        return;
                    }

                    foreach (dynamic cust in customers)
                    {
                        try
                        {
                            // Members of a dynamic value are bound at runtime, and a null at any
                            // step gives "Unknown". A failed lookup throws into the per-customer
                            // catch, so the loop moves on to the next record.
                            object name = cust?.Name?.Value?.ToString() ?? "Unknown";
                            object listId = cust?.ListID?.Value?.ToString() ?? "Unknown";
                            LoggingHelper<ListCustomersJob>.LogInformation($"Customer: {name}, ListID: {listId}");
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<ListCustomersJob>.LogError("Error processing customer: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ListCustomersJob>.LogError("Error in ListCustomersJob: " + ex.Message);
            }
            finally
            {
                EndTick();
            }
        }
    }
}
