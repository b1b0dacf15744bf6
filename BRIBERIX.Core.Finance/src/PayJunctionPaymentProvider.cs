/*
 * Authorizes a card payment without capturing it and voids an existing transaction through
 * PayJunction's transactions endpoint. Both methods build form parameters, pass them through
 * FormatRequestParameters, send them with the shared _httpClient to a path under APIURL, read the
 * body as a string, and map the outcome to a PaymentResponse. The transactionId returned by the
 * authorization is the value VoidTransactionAsync puts into its request path. Neither method lets
 * an exception escape; HTTP errors, declines and thrown exceptions each come back as a
 * PaymentResponse with IsSuccess false and a distinct ErrorCode.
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
        /// Sends "capture" as "N", so a successful call only holds the amount on the card. The
        /// request's PaymentMethod is copied onto every result, including the HTTP error and
        /// exception paths.
        /// </summary>
        private async Task<PaymentResponse> ProcessCardAuthorizationAsync(PaymentRequest request)
        {
            // Any exception thrown in this block, including from formatting Postal or from the
            // HTTP call, becomes an AUTHORIZATION_FAILED response.
            try
            {
                // The tip, tax, shipping and discount fields are always sent as zero, so the
                // amount authorized is amountBase alone; "F2" formats with the invariant culture,
                // e.g. 12.5 becomes "12.50".
                var requestParams = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("amountBase", request.Amount.ToString("F2", CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("amountTax", "0.00"),
                    new KeyValuePair<string, string>("amountTip", "0.00"),
                    new KeyValuePair<string, string>("amountShipping", "0.00"),
                    new KeyValuePair<string, string>("amountDiscount", "0.00"),
                    new KeyValuePair<string, string>("cardNumber", request.CardNumber),
                    new KeyValuePair<string, string>("cardExpMonth", request.ExpiryMonth),
                    new KeyValuePair<string, string>("cardExpYear", request.ExpiryYear),
                    new KeyValuePair<string, string>("cardCvv", request.SecurityCode),
                    new KeyValuePair<string, string>("invoiceNumber", request.InvoiceNumber ?? string.Empty),
                    new KeyValuePair<string, string>("postalCode", request.Postal.ToString()),
                    new KeyValuePair<string, string>("capture", "N") // Authorization only
                };

                var content = FormatRequestParameters(requestParams);
                var response = await _httpClient.PostAsync(APIURL + "/transactions", content);
                var result = await response.Content.ReadAsStringAsync();

                // A non-2xx status skips JSON parsing entirely, and the raw body is kept both in
                // Message and in ProviderSpecificData.
                if (!response.IsSuccessStatusCode)
                {
                    return new PaymentResponse
                    {
                        IsSuccess = false,
                        Message = $"PayJunction API error: {response.StatusCode} - {result}",
                        ErrorCode = "PAYJUNCTION_API_ERROR",
                        TransactionDate = DateTime.UtcNow,
                        PaymentMethod = request.PaymentMethod,
                        ProviderSpecificData = new Dictionary<string, object>
                        {
                            ["payJunctionStatus"] = response.StatusCode.ToString(),
                            ["payJunctionResponse"] = result
                        }
                    };
                }

                // The body is parsed without a fixed type, and each member read goes through ?.,
                // so an empty or "null" body yields a null status and a declined result instead of
                // an exception.
                dynamic dynamicResponse = JsonConvert.DeserializeObject(result);
                // Only the exact status string "APPROVED" counts as success. Any other value, or a
                // missing one, is reported as DECLINED with ErrorCode AUTHORIZATION_DECLINED even
                // though the HTTP call succeeded.
                var isSuccess = dynamicResponse?.status == "APPROVED";
                // TransactionId and ProviderTransactionId both receive this same provider value,
                // and it is null when the body has no transactionId.
                var transactionId = dynamicResponse?.transactionId?.ToString();
                
                return new PaymentResponse
                {
                    IsSuccess = isSuccess,
                    TransactionId = transactionId,
                    ProviderTransactionId = transactionId,
                    Amount = request.Amount,
                    Currency = request.Currency,
                    Status = isSuccess ? "AUTHORIZED" : "DECLINED",
                    Message = dynamicResponse?.responseMessage?.ToString() ?? "Authorization processed",
                    ErrorCode = isSuccess ? null : "AUTHORIZATION_DECLINED",
                    TransactionDate = DateTime.UtcNow,
                    PaymentMethod = request.PaymentMethod,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["payJunctionResponse"] = dynamicResponse
                    }
                };
            }
            catch (Exception ex)
            {
                return new PaymentResponse
                {
                    IsSuccess = false,
                    Message = ex.Message,
                    ErrorCode = "AUTHORIZATION_FAILED",
                    TransactionDate = DateTime.UtcNow,
                    PaymentMethod = request.PaymentMethod
                };
            }
        }

        /// <summary>
        /// Cancels a transaction by sending a PUT with action=void to
        /// /transactions/{transactionId}. Its results carry TransactionId but no PaymentMethod or
        /// Amount, because only the id is passed in.
        /// </summary>
        public async Task<PaymentResponse> VoidTransactionAsync(string transactionId)
        {
            try
            {
                var requestParams = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("action", "void")
                };

                var content = FormatRequestParameters(requestParams);
                // The id is appended to the path as given, so a null or empty transactionId
                // addresses the bare transactions path.
                var response = await _httpClient.PutAsync(APIURL + "/transactions/" + transactionId, content);
                var result = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new PaymentResponse
                    {
                        IsSuccess = false,
                        TransactionId = transactionId,
                        Message = $"PayJunction void error: {response.StatusCode} - {result}",
                        ErrorCode = "VOID_FAILED",
                        TransactionDate = DateTime.UtcNow,
                        ProviderSpecificData = new Dictionary<string, object>
                        {
                            ["payJunctionStatus"] = response.StatusCode.ToString(),
                            ["payJunctionResponse"] = result
                        }
                    };
                }

                dynamic dynamicResponse = JsonConvert.DeserializeObject(result);
                // As with authorization, a void counts as done only when status is "APPROVED".
                // Otherwise Status is VOID_FAILED, but ErrorCode is left unset on this path.
                var isSuccess = dynamicResponse?.status == "APPROVED";
                
                return new PaymentResponse
                {
                    IsSuccess = isSuccess,
                    TransactionId = transactionId,
                    Status = isSuccess ? "VOIDED" : "VOID_FAILED",
                    Message = dynamicResponse?.responseMessage?.ToString() ?? "Transaction voided successfully",
                    TransactionDate = DateTime.UtcNow,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["payJunctionResponse"] = dynamicResponse
                    }
                };
            }
            catch (Exception ex)
            {
                return new PaymentResponse
                {
                    IsSuccess = false,
                    TransactionId = transactionId,
                    Message = ex.Message,
                    ErrorCode = "VOID_FAILED",
                    TransactionDate = DateTime.UtcNow
                };
            }
        }
    }
}
