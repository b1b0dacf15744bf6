/*
 * Changes the amount of an existing PayJunction transaction by sending a form-encoded PUT to its
 * transactions endpoint and mapping the outcome into a PaymentResponse. When no invoice number is
 * passed, it first looks one up through GetTransactionAsync, then falls back to a generated one.
 * HTTP errors, non-approved statuses and exceptions all come back as unsuccessful responses
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Finance
{
    public partial class PayJunctionPaymentProvider : IDRTPaymentProvider
    {
        /// <summary>
        /// Adjusts an existing transaction amount via PayJunction API.
        /// </summary>
        public async Task<PaymentResponse> AdjustTransactionAsync(string transactionId, decimal newAmount, string invoiceNumber = null)
        {
            try
            {
                if (string.IsNullOrEmpty(invoiceNumber))
                {
                    // The lookup only runs when the caller gave no invoice number; a null
                    // transaction leaves it empty, and a thrown exception ends in the catch block.
                    var transaction = await GetTransactionAsync(transactionId);
                    if (transaction != null)
                    {
                        invoiceNumber = transaction.InvoiceNumber;
                    }
                }

                // The fallback is the current UTC tick count in hex, so a tick value of 255 would
                // give "ADJ-FF".
                if (string.IsNullOrEmpty(invoiceNumber)) invoiceNumber = $"ADJ-{DateTime.UtcNow.Ticks:X}";

                // Invariant culture with F2 keeps a period separator and two decimals whatever the
                // server locale, so 12.5 is sent as "12.50".
                var requestParams = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("amountBase", newAmount.ToString("F2", CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("transactionId", transactionId),
                    new KeyValuePair<string, string>("invoiceNumber", invoiceNumber)
                };

                var content = FormatRequestParameters(requestParams);
                var response = await _httpClient.PutAsync(APIURL + "/transactions/" + transactionId, content);
                var result = await response.Content.ReadAsStringAsync();

                // On a non-success status the body is not parsed as JSON; the raw text and status
                // code go into Message and ProviderSpecificData.
                if (!response.IsSuccessStatusCode)
                {
                    return new PaymentResponse
                    {
                        IsSuccess = false,
                        TransactionId = transactionId,
                        Amount = newAmount,
                        Message = $"PayJunction adjustment error: {response.StatusCode} - {result}",
                        ErrorCode = "ADJUSTMENT_FAILED",
                        TransactionDate = DateTime.UtcNow,
                        ProviderSpecificData = new Dictionary<string, object>
                        {
                            ["payJunctionStatus"] = response.StatusCode.ToString(),
                            ["payJunctionResponse"] = result
                        }
                    };
                }

                dynamic dynamicResponse = JsonConvert.DeserializeObject(result);
                // Only a status of exactly "APPROVED" counts as success; a missing status, or a
                // null parse result from an empty body, yields false through the null-conditional
                // access.
                bool isSuccess = dynamicResponse?.status == "APPROVED";

                return new PaymentResponse
                {
                    IsSuccess = isSuccess,
                    TransactionId = transactionId,
                    Amount = newAmount,
                    Status = isSuccess ? "ADJUSTED" : "ADJUSTMENT_FAILED",
                    Message = dynamicResponse?.responseMessage?.ToString() ?? "Transaction adjusted successfully",
                    TransactionDate = DateTime.UtcNow,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["payJunctionResponse"] = dynamicResponse
                    }
                };
            }
            catch (Exception ex)
            {
                // This branch also covers network failures and JSON parse errors, and carries no
                // ProviderSpecificData.
                return new PaymentResponse
                {
                    IsSuccess = false,
                    TransactionId = transactionId,
                    Amount = newAmount,
                    Message = ex.Message,
                    ErrorCode = "ADJUSTMENT_FAILED",
                    TransactionDate = DateTime.UtcNow
                };
            }
        }
    }
}
