/*
 * Covers three kinds of card work against the PayJunction REST API: storing a card in a customer
 * vault, charging that vault, and capturing or voiding a transaction. Each method builds a list of
 * name/value pairs, passes it through FormatRequestParameters, sends it to a path under APIURL,
 * and reads the reply as JSON through dynamic access. Vault creation sends through the shared
 * Execute helper and throws on failure. The charge and status update methods call _httpClient
 * directly and turn every failure into a PaymentResponse with IsSuccess false. The three
 * subscription methods do no I/O and return a fixed failure.
 */
using BRIBERIX.Core.Models.Finance;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Finance
{
    public partial class PayJunctionPaymentProvider : IDRTPaymentProvider
    {
        /// <summary>
        /// Create a secure customer vault with stored card details.
        /// This allows us to store card information securely and charge the card multiple times without exposing sensitive data.
        /// </summary>
        /// <param name="customerId">Customer ID for the vault</param>
        /// <param name="vault">Vault information including card details</param>
        /// <returns>Vault creation result with vault ID</returns>
        public async Task<PaymentVault> CreateCustomerVaultAsync(string customerId, PaymentVault vault)
        {
            // Any failure here, whether from the HTTP call, the status check or JSON parsing,
            // reaches the caller as an exception and not as a result object.
            try
            {
                // Only card number and expiry month and year are sent; CardType, LastFour and
                // IsDefault stay local and are copied into the result below.
                var requestParams = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("cardNumber", vault.CardNumber),
                    new KeyValuePair<string, string>("cardExpMonth", vault.ExpiryMonth),
                    new KeyValuePair<string, string>("cardExpYear", vault.ExpiryYear)
                };

                var content = FormatRequestParameters(requestParams);
                // Starts empty so the variable is definitely assigned; the lambda fills it, and it
                // is parsed only after Execute has been awaited.
                string result = string.Empty;

                // Call our HTTP Execute method
                await Execute(async (client) =>
                {
                    // The customer ID goes into the URL path, so /customers/42/vaults is posted
                    // for customer "42". The client comes from Execute, which also gets the media
                    // type from configuration key application:defaultMediaType.
                    var response = await client.PostAsync($"{APIURL}/customers/{customerId}/vaults", content).ConfigureAwait(false);
                    // The body is read before the status check so that an error message can
                    // include what PayJunction returned.
                    result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    
                    if (!response.IsSuccessStatusCode)
                    {
                        // Raised inside the lambda with the status code and raw body; the catch
                        // below prefixes this message.
                        throw new Exception($"PayJunction vault creation error: {response.StatusCode} - {result}");
                    }
                }, _config["application:defaultMediaType"]).ConfigureAwait(false);

                // Parse the JSON response
                dynamic dynamicResponse = JsonConvert.DeserializeObject(result);

                // Map the PayJunction response to our PaymentVault model
                var vaultResult = new PaymentVault()
                {
                    VaultId = dynamicResponse?.vaultId?.ToString(),
                    CustomerId = customerId,
                    CardNumber = vault.CardNumber,
                    ExpiryMonth = vault.ExpiryMonth,
                    ExpiryYear = vault.ExpiryYear,
                    CardType = vault.CardType,
                    LastFour = vault.LastFour,
                    IsDefault = vault.IsDefault,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["payJunctionResponse"] = dynamicResponse
                    }
                };

                // VaultId is null when the reply has no vaultId field. The card details come from
                // the input vault, not from the reply, and the parsed reply is kept in
                // ProviderSpecificData.
                return vaultResult;
            }
            catch (Exception ex)
            {
                // Only the message of the caught exception is carried over, so a rejected call
                // arrives as "Failed to create vault: PayJunction vault creation error: ...".
                throw new Exception("Failed to create vault: " + ex.Message);
            }
        }

        /// <summary>
        /// Charge a stored vault by its ID.
        /// This allows us to charge a card that was previously stored in a vault without re-entering card details.
        /// </summary>
        /// <param name="vaultId">Vault ID containing stored card</param>
        /// <param name="amount">Amount to charge</param>
        /// <param name="invoiceNumber">Optional invoice number for tracking</param>
        /// <returns>Payment transaction result</returns>
        public async Task<PaymentResponse> ChargeVaultAsync(string vaultId, decimal amount, string? invoiceNumber = null)
        {
            try
            {
                // The amount is formatted to two decimal places, so 12.345 is sent as "12.35" and
                // 5 as "5.00". The invariant culture is used, so the decimal separator is always
                // a period whatever the current culture.
                var requestParams = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("action", "CHARGE"),
                    new KeyValuePair<string, string>("vaultId", vaultId),
                    new KeyValuePair<string, string>("amountBase", amount.ToString("F2", CultureInfo.InvariantCulture))
                };
                
                // The invoice number is sent only when it is non-null and non-empty; an empty
                // string is left out just as null is.
                if (!string.IsNullOrEmpty(invoiceNumber))
                {
                    requestParams.Add(new KeyValuePair<string, string>("invoiceNumber", invoiceNumber));
                }

                var content = FormatRequestParameters(requestParams);
                // Unlike vault creation, this call uses _httpClient directly and not Execute.
                var response = await _httpClient.PostAsync($"{APIURL}/transactions", content);
                var result = await response.Content.ReadAsStringAsync();
                
                // An HTTP error status returns a failed response with code VAULT_CHARGE_FAILED.
                // The status code and raw body are kept so the caller can inspect the rejection.
                if (!response.IsSuccessStatusCode)
                {
                    return new PaymentResponse
                    {
                        IsSuccess = false,
                        Amount = amount,
                        Message = $"PayJunction vault charge error: {response.StatusCode} - {result}",
                        ErrorCode = "VAULT_CHARGE_FAILED",
                        TransactionDate = DateTime.UtcNow,
                        ProviderSpecificData = new Dictionary<string, object>
                        {
                            ["payJunctionStatus"] = response.StatusCode.ToString(),
                            ["payJunctionResponse"] = result,
                            ["vaultId"] = vaultId
                        }
                    };
                }

                // Parse the JSON response
                dynamic dynamicResponse = JsonConvert.DeserializeObject(result);

                // Only a status of exactly "APPROVED" counts as success. Any other value, or a
                // reply without a status, leads to the DECLINED branch below.
                var isSuccess = dynamicResponse?.status == "APPROVED";
                // The same PayJunction ID fills both TransactionId and ProviderTransactionId.
                var transactionId = dynamicResponse?.transactionId?.ToString();

                // The currency is always reported as USD, whatever was charged. A declined charge
                // gets code VAULT_CHARGE_DECLINED, which keeps it apart from the transport or HTTP
                // failures reported as VAULT_CHARGE_FAILED.
                var paymentResult = new PaymentResponse()
                {
                    IsSuccess = isSuccess,
                    TransactionId = transactionId,
                    ProviderTransactionId = transactionId,
                    Amount = amount,
                    Currency = "USD",
                    Status = isSuccess ? "APPROVED" : "DECLINED",
                    Message = dynamicResponse?.responseMessage?.ToString() ?? "Vault charge processed",
                    ErrorCode = isSuccess ? null : "VAULT_CHARGE_DECLINED",
                    TransactionDate = DateTime.UtcNow,
                    PaymentMethod = PaymentMethodType.CreditCard,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["payJunctionResponse"] = dynamicResponse,
                        ["vaultId"] = vaultId
                    }
                };

                // Approved and declined outcomes both return here; only exceptions go to the catch
                // below.
                return paymentResult;
            }
            catch (Exception ex)
            {
                // Network errors, JSON parse errors and other exceptions are turned into a failed
                // response instead of being rethrown, so callers must check IsSuccess.
                return new PaymentResponse
                {
                    IsSuccess = false,
                    Amount = amount,
                    Message = ex.Message,
                    ErrorCode = "VAULT_CHARGE_FAILED",
                    TransactionDate = DateTime.UtcNow,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["vaultId"] = vaultId
                    }
                };
            }
        }

        /// <summary>
        /// Update the status of a transaction (Capture or Void).
        /// Used for capturing pre-authorized transactions or voiding existing transactions.
        /// </summary>
        /// <param name="transactionId">PayJunction transaction ID</param>
        /// <param name="status">New status (CAPTURE or VOID)</param>
        /// <returns>Status update result</returns>
        public async Task<PaymentResponse> UpdateTransactionStatusAsync(string transactionId, string status)
        {
            try
            {
                // The status is uppercased, so "void" is sent as "VOID". A null status throws
                // here, and the catch below returns that as a failed response.
                var requestParams = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("status", status.ToUpper()),
                    new KeyValuePair<string, string>("transactionId", transactionId),
                };

                var content = FormatRequestParameters(requestParams);
                // Uses PUT on the transaction's own URL, and the transaction ID is also sent in
                // the body.
                var response = await _httpClient.PutAsync($"{APIURL}/transactions/{transactionId}", content);
                var result = await response.Content.ReadAsStringAsync();
                
                // An HTTP error status returns code STATUS_UPDATE_FAILED with the status code, raw
                // body and requested status attached.
                if (!response.IsSuccessStatusCode)
                {
                    return new PaymentResponse
                    {
                        IsSuccess = false,
                        TransactionId = transactionId,
                        Message = $"PayJunction status update error: {response.StatusCode} - {result}",
                        ErrorCode = "STATUS_UPDATE_FAILED",
                        TransactionDate = DateTime.UtcNow,
                        ProviderSpecificData = new Dictionary<string, object>
                        {
                            ["payJunctionStatus"] = response.StatusCode.ToString(),
                            ["payJunctionResponse"] = result,
                            ["requestedStatus"] = status
                        }
                    };
                }

                // Parse the JSON response
                dynamic dynamicResponse = JsonConvert.DeserializeObject(result);

                // Success means PayJunction now reports the requested status. Requesting "capture"
                // succeeds only if the reply's status is "CAPTURE"; any other reply status gives
                // UPDATE_FAILED.
                var isSuccess = dynamicResponse?.status == status.ToUpper();

                // ErrorCode is left unset even when isSuccess is false, so a mismatched reply can
                // only be told apart by Status and IsSuccess.
                var paymentResult = new PaymentResponse()
                {
                    IsSuccess = isSuccess,
                    TransactionId = transactionId,
                    Status = isSuccess ? status.ToUpper() : "UPDATE_FAILED",
                    Message = dynamicResponse?.responseMessage?.ToString() ?? "Transaction status updated successfully",
                    TransactionDate = DateTime.UtcNow,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["payJunctionResponse"] = dynamicResponse,
                        ["requestedStatus"] = status
                    }
                };

                return paymentResult;
            }
            catch (Exception ex)
            {
                // Exceptions become a failed response that keeps the requested status but drops
                // the reply, since none may have been read.
                return new PaymentResponse
                {
                    IsSuccess = false,
                    TransactionId = transactionId,
                    Message = ex.Message,
                    ErrorCode = "STATUS_UPDATE_FAILED",
                    TransactionDate = DateTime.UtcNow,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["requestedStatus"] = status
                    }
                };
            }
        }

        // PayJunction doesn't support subscriptions based on documentation provided
        public async Task<PaymentResponse> CreateSubscriptionAsync(string customerId, string priceId, Dictionary<string, string>? metadata = null)
        {
            // Runs synchronously and ignores all arguments; callers get a completed task with
            // IsSuccess false and code SUBSCRIPTIONS_NOT_SUPPORTED.
            return new PaymentResponse()
            {
                IsSuccess = false,
                Message = "Subscriptions are not supported by PayJunction",
                ErrorCode = "SUBSCRIPTIONS_NOT_SUPPORTED",
                TransactionDate = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns the same fixed failure as CreateSubscriptionAsync, whatever ID is given.
        /// </summary>
        public async Task<PaymentResponse> CancelSubscriptionAsync(string subscriptionId)
        {
            return new PaymentResponse()
            {
                IsSuccess = false,
                Message = "Subscriptions are not supported by PayJunction",
                ErrorCode = "SUBSCRIPTIONS_NOT_SUPPORTED",
                TransactionDate = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns the same fixed failure and makes no lookup, so no subscription data is ever
        /// returned.
        /// </summary>
        public async Task<PaymentResponse> GetSubscriptionAsync(string subscriptionId)
        {
            return new PaymentResponse()
            {
                IsSuccess = false,
                Message = "Subscriptions are not supported by PayJunction",
                ErrorCode = "SUBSCRIPTIONS_NOT_SUPPORTED",
                TransactionDate = DateTime.UtcNow
            };
        }
    }
}
