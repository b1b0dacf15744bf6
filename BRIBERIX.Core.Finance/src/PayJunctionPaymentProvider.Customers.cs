/*
 * Lists and creates customers through PayJunction's customers endpoint, converting between its
 * JSON and the generic PaymentCustomer. Both methods run their HTTP call inside a callback passed
 * to Execute, together with the configured default media type, and the callback hands the response
 * body back through a captured local. Listing reports every failure as an empty list, while
 * creation reports failures by throwing.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Finance
{
    /// <summary>
    /// Implementation of IDRTPaymentProvider using PayJunction as the payment processor
    /// </summary>
    public partial class PayJunctionPaymentProvider : IDRTPaymentProvider
    {
        /// <summary>
        /// Gets all customers in the payment system
        /// </summary>
        /// <param name="limit">Maximum number of customers to return</param>
        /// <param name="offset">Starting position for pagination</param>
        /// <returns>Collection of payment customers</returns>
        public async Task<IEnumerable<PaymentCustomer>> GetCustomersAsync(int limit = 50, int offset = 0)
        {
            try
            {
                var customers = new List<PaymentCustomer>();
                // The callback assigns this captured local, so the body is still available after
                // Execute returns.
                string result = string.Empty;

                await Execute(async a =>
                {
                    // Paging is passed straight through in the query string, so the defaults give
                    // "/customers/?limit=50&offset=0".
                    var response = await a.GetAsync($"{APIURL}/customers/?limit={limit}&offset={offset}").ConfigureAwait(false);
                    result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // A non-success status or an empty body does not throw here; the method simply
                    // returns an empty list.
                    if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(result))
                    {
                        dynamic dynamicResponse = JsonConvert.DeserializeObject<dynamic>(result);
                        // Only a top-level "results" array is read; a body without one also yields
                        // an empty list.
                        if (dynamicResponse != null && dynamicResponse.results != null)
                        {
                            // Fields missing from an element become null through the
                            // null-conditional ToString, and the raw element is kept under
                            // "payJunctionCustomer" for callers that need provider fields.
                            foreach (var customer in dynamicResponse.results)
                            {
                                // Convert PayJunction customer format to generic PaymentCustomer
                                customers.Add(new PaymentCustomer
                                {
                                    CustomerId = customer.customerId?.ToString(),
                                    FirstName = customer.firstName?.ToString(),
                                    LastName = customer.lastName?.ToString(),
                                    CompanyName = customer.companyName?.ToString(),
                                    Email = customer.email?.ToString(),
                                    Phone = customer.phone?.ToString(),
                                    ProviderSpecificData = new Dictionary<string, object> {
                            { "payJunctionCustomer", customer }
                        }
                                });
                            }
                        }
                    }
                }, _config["application:defaultMediaType"]).ConfigureAwait(false);

                return customers;
            }
            catch (Exception)
            {
                // Any exception, including one raised inside Execute, also yields an empty list,
                // so callers cannot tell a failed call from zero customers.
                return new List<PaymentCustomer>();
            }
        }

        /// <summary>
        /// Creates a customer in the payment system
        /// </summary>
        /// <param name="customer">Customer to create</param>
        /// <returns>Payment customer with assigned ID</returns>
        public async Task<PaymentCustomer> CreateCustomerAsync(PaymentCustomer customer)
        {
            // A null customer argument throws at the first property read and ends up wrapped by
            // the catch below.
            try
            {
                // Create request parameters
                var requestParams = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("firstName", customer.FirstName ?? string.Empty),
            new KeyValuePair<string, string>("lastName", customer.LastName ?? string.Empty)
        };

                // Add optional parameters if they exist
                if (!string.IsNullOrEmpty(customer.CompanyName))
                {
                    requestParams.Add(new KeyValuePair<string, string>("companyName", customer.CompanyName));
                }

                if (!string.IsNullOrEmpty(customer.Email))
                {
                    requestParams.Add(new KeyValuePair<string, string>("email", customer.Email));
                }

                if (!string.IsNullOrEmpty(customer.Phone))
                {
                    requestParams.Add(new KeyValuePair<string, string>("phone", customer.Phone));
                }

                // Format request for PayJunction API
                var content = FormatRequestParameters(requestParams);
                string result = string.Empty;

                await Execute(async client =>
                {
                    var response = await client.PostAsync(APIURL + "/customers", content).ConfigureAwait(false);
                    result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // A failure status throws with the status and body, and the catch below wraps
                    // it again.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"PayJunction customer creation error: {response.StatusCode} - {result}");
                    }
                }, _config["application:defaultMediaType"]).ConfigureAwait(false);

                // Parse response and return standardized PaymentCustomer
                dynamic dynamicResponse = JsonConvert.DeserializeObject<dynamic>(result);

                // Only CustomerId comes from the response, and it is null if the body lacks
                // customerId; every other field echoes the input. The parsed response is kept
                // under "payJunctionResponse".
                return new PaymentCustomer
                {
                    CustomerId = dynamicResponse?.customerId?.ToString(),
                    FirstName = customer.FirstName,
                    LastName = customer.LastName,
                    CompanyName = customer.CompanyName,
                    Email = customer.Email,
                    Phone = customer.Phone,
                    ProviderSpecificData = new Dictionary<string, object>
            {
                { "payJunctionResponse", dynamicResponse }
            }
                };
            }
            catch (Exception ex)
            {
                // The new exception carries only the original message text, prefixed with "Failed
                // to create customer: ".
                throw new Exception("Failed to create customer: " + ex.Message);
            }
        }
    }
}
