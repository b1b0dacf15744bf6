/*
 * Runs refunds, transaction lookups, receipts, terminal listings, payment requests and webhook
 * management against the PayJunction REST API over HTTP, as one part of a partial provider class.
 * Except the refund, each call goes through Execute. Execute builds a new HttpClient per request
 * from configuration: basic credentials, the X-PJ-Application-Key header and an Accept media type.
 * The PayJunction-specific methods return raw bodies or deserialized models and let exceptions
 * propagate. The interface methods wrap them and turn any exception into a fallback value instead.
 * Form bodies are built by FormatRequestParameters, which drops empty values.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Stripe;
using BRIBERIX.Core.Models.Finance.PayJunctionApiModels;

namespace BRIBERIX.Core.Finance
{
    public partial class PayJunctionPaymentProvider : IDRTPaymentProvider
    {
        /// <summary>
        /// Refunds through the shared _httpClient field rather than Execute, so no per-call
        /// credentials, key header or Accept header are added here. It never throws: HTTP errors,
        /// parse errors and network failures all come back as a PaymentResponse with IsSuccess
        /// false. When amount is null, no amountBase field is sent and the response reports Amount
        /// as 0.
        /// </summary>
        public async Task<PaymentResponse> RefundTransactionAsync(string transactionId, decimal? amount = null)
        {
            try
            {
                var requestParams = new List<KeyValuePair<string, string>>
                {
                    new("action", "refund")
                };

                if (amount.HasValue)
                {
                    // Invariant culture keeps a period as the decimal separator on any server
                    // culture, and F2 fixes two places, so 12.5 is sent as "12.50".
                    requestParams.Add(new("amountBase", amount.Value.ToString("F2", CultureInfo.InvariantCulture)));
                }

                var content = FormatRequestParameters(requestParams);
                var response = await _httpClient.PutAsync($"{APIURL}/transactions/{transactionId}", content);
                var result = await response.Content.ReadAsStringAsync();

                // On a non-success status the raw body and status code are kept in
                // ProviderSpecificData so the caller can inspect the provider's error; Status is
                // left unset on this path.
                if (!response.IsSuccessStatusCode)
                {
                    return new PaymentResponse
                    {
                        IsSuccess = false,
                        TransactionId = transactionId,
                        Amount = amount ?? 0,
                        Message = $"PayJunction refund error: {response.StatusCode} - {result}",
                        ErrorCode = "REFUND_FAILED",
                        TransactionDate = DateTime.UtcNow,
                        ProviderSpecificData = new Dictionary<string, object>
                        {
                            ["payJunctionStatus"] = response.StatusCode.ToString(),
                            ["payJunctionResponse"] = result
                        }
                    };
                }

                // Parsed as dynamic JSON, and only a status of exactly "APPROVED" counts as
                // success. An empty body deserializes to null, which the null-conditional accesses
                // turn into a failed result with Status REFUND_FAILED. The message is the
                // provider's responseMessage, or a fixed text when that field is missing.
                dynamic dynamicResponse = JsonConvert.DeserializeObject<dynamic>(result);

                return new PaymentResponse
                {
                    IsSuccess = dynamicResponse?.status == "APPROVED",
                    TransactionId = transactionId,
                    Amount = amount ?? 0,
                    Status = dynamicResponse?.status == "APPROVED" ? "REFUNDED" : "REFUND_FAILED",
                    Message = dynamicResponse?.responseMessage?.ToString() ?? "Transaction refunded successfully",
                    TransactionDate = DateTime.UtcNow,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["payJunctionResponse"] = dynamicResponse
                    }
                };
            }
            catch (Exception ex)
            {
                // Reached by network failures and by JSON parse errors. Status and
                // ProviderSpecificData stay unset here, unlike the two paths above.
                return new PaymentResponse
                {
                    IsSuccess = false,
                    TransactionId = transactionId,
                    Amount = amount ?? 0,
                    Message = ex.Message,
                    ErrorCode = "REFUND_FAILED",
                    TransactionDate = DateTime.UtcNow
                };
            }
        }

        
        /// <summary>
        /// Reads one transaction through Execute with the configured defaults. A non-success
        /// status, an empty body, a body that deserializes to null and any exception all yield
        /// null.
        /// </summary>
        public async Task<PaymentTransaction> GetTransactionAsync(string transactionId)
        {
            try
            {
                // Request the single transaction from the /transactions/{id} endpoint
                string transactionJson = null;
                await Execute(async (a) =>
                {
                    var transResponse = await a.GetAsync($"{APIURL}/transactions/{transactionId}").ConfigureAwait(false);
                    // On a non-success status transactionJson stays null, so the check below turns
                    // it into a null result.
                    if (transResponse.IsSuccessStatusCode)
                    {
                        transactionJson = await transResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);

                // A transaction that is not returned is reported as not found (null), the same
                // result as any error.
                if (string.IsNullOrEmpty(transactionJson))
                {
                    return null;
                }

                var transaction = JsonConvert.DeserializeObject<TransactionResult>(transactionJson);

                if (transaction == null)
                {
                    return null;
                }

                // The TryParse result is ignored, so a missing or unparseable AmountBase maps to
                // 0. NumberStyles.Number accepts thousands separators, so "1,234.56" becomes
                // 1234.56.
                decimal.TryParse(transaction.AmountBase, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount);
                
                // This mapping matches the one in GetTransactionsAsync and must be changed in both
                // places. A missing Created date is reported as the current UTC time.
                return new PaymentTransaction
                {
                    TransactionId = transaction.TransactionId?.ToString(),
                    ProviderTransactionId = transaction.TransactionId?.ToString(),
                    Amount = amount,
                    Currency = "USD", // PayJunction default
                    Status = transaction.Status,
                    InvoiceNumber = transaction.InvoiceNumber,
                    TransactionDate = transaction.Created ?? DateTime.UtcNow,
                    PaymentMethod = PaymentMethodType.SmartTerminal, // PayJunction uses smart terminals
                    IsSettled = transaction.Settlement?.Settled ?? false,
                    Description = transaction.Action,
                    ProviderSpecificData = new Dictionary<string, object>
                    {
                        ["payJunctionTransaction"] = transaction
                    }
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps every result of a single /transactions response into a PaymentTransaction. A null
        /// response or null Results gives an empty list, and any exception from the request or from
        /// parsing also gives an empty list.
        /// </summary>
        public async Task<IEnumerable<PaymentTransaction>> GetTransactionsAsync(TransactionFilters filters = null)
        {
            try
            {
                // Use existing PayJunction API method
                var payJunctionTransactions = await GetPayJunctionTransactionsAsync();
                var transactions = new List<PaymentTransaction>();

                if (payJunctionTransactions?.Results != null)
                {
                    foreach (var transaction in payJunctionTransactions.Results)
                    {
                        // As in GetTransactionAsync, an amount that cannot be parsed is reported
                        // as 0 rather than skipped.
                        decimal.TryParse(transaction.AmountBase, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount);
                        
                        transactions.Add(new PaymentTransaction
                        {
                            TransactionId = transaction.TransactionId?.ToString(),
                            ProviderTransactionId = transaction.TransactionId?.ToString(),
                            Amount = amount,
                            Currency = "USD", // PayJunction default
                            Status = transaction.Status,
                            InvoiceNumber = transaction.InvoiceNumber,
                            TransactionDate = transaction.Created ?? DateTime.UtcNow,
                            PaymentMethod = PaymentMethodType.SmartTerminal, // PayJunction uses smart terminals
                            IsSettled = transaction.Settlement?.Settled ?? false,
                            Description = transaction.Action,
                            ProviderSpecificData = new Dictionary<string, object>
                            {
                                ["payJunctionTransaction"] = transaction
                            }
                        });
                    }
                }

                return transactions;
            }
            catch (Exception)
            {
                return new List<PaymentTransaction>();
            }
        }

        /// <summary>
        /// The inner call returns the response body whatever the HTTP status, so an error body can
        /// come back as the receipt text; only exceptions become an empty string.
        /// </summary>
        public async Task<string> GetReceiptAsync(string transactionId)
        {
            try
            {
                return await GetPayJunctionReceiptAsync(transactionId);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Falls back to an empty terminal model on any exception, so callers get an object either
        /// way and cannot tell a failure from an account with no terminals.
        /// </summary>
        public async Task<dynamic> GetTerminalsAsync()
        {
            try
            {
                return await GetPayJunctionTerminalsAsync();
            }
            catch (Exception)
            {
                return new PJTerminalResponseModel();
            }
        }
        
        public async Task<dynamic> GetSmartTerminalsAsync()
        {
            try
            {
                return await GetPayJunctionSmartTerminalsAsync();
            }
            catch (Exception)
            {
                return new PJSmartTerminalResponseModel();
            }
        }
        
        /// <summary>
        /// Exceptions are returned as JSON with status and message fields. The webhook list and
        /// delete wrappers below use a different shape with a single error field, so callers
        /// parsing these strings must handle both.
        /// </summary>
        public async Task<string> PostWebHookAsync(string url, string eventName)
        {
            try
            {
                return await PostPayJunctionWebHookAsync(url, eventName);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
            }
        }

        public async Task<string> GetWebHooksAsync()
        {
            try
            {
                return await GetPayJunctionWebHooksAsync();
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }
        
        public async Task<string> DeleteWebHookAsync(string webhookId)
        {
            try
            {
                return await DeletePayJunctionWebHookAsync(webhookId);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }
        
        /// <summary>
        /// True only when the request completes with a success status; any exception, including
        /// header or credential setup failures inside Execute, gives false.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                bool isConnected = false;
                await Execute(async (a) =>
                {
                    var response = await a.GetAsync($"{APIURL}/test").ConfigureAwait(false);
                    isConnected = response.IsSuccessStatusCode;
                }, _config["application:defaultMediaType"]).ConfigureAwait(false);
                return isConnected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks a smart terminal to collect a payment and returns the raw response body whatever
        /// the status code. There is no catch here, so exceptions rethrown by Execute reach the
        /// caller.
        /// </summary>
        public async Task<string> RequestPaymentAsync(PJRequestChargeRecordModel requestChargeRecordModel)
        {
            string result = string.Empty;

            await Execute(async (a) =>
            {
                // Null invoice number or callback URL become empty strings, which
                // FormatRequestParameters then drops from the body. The amount uses invariant
                // default formatting, without the two-decimal format used for refunds.
                var requestParams = new List<KeyValuePair<string, string>>
                                    {
                                        new("terminalId", requestChargeRecordModel.TerminalId),
                                        new("amountBase", requestChargeRecordModel.Amount.ToString(CultureInfo.InvariantCulture)),
                                        new("invoiceNumber", requestChargeRecordModel.InvoiceNumber ?? string.Empty),
                                        new("callbackUrl", requestChargeRecordModel.CallbackUrl ?? string.Empty),
                                    };

                var content = FormatRequestParameters(requestParams);

                // The smart terminal id goes in the path, while terminalId travels as a separate
                // form field.
                var response = await a.PostAsync($"{APIURL}/smartterminals/{requestChargeRecordModel.SmartTerminalId}/request-payment", content).ConfigureAwait(false);

                result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }, _config["application:defaultMediaType"]).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Starts from an empty model so an empty body still returns an object. A non-success body
        /// is still deserialized into the model, and exceptions propagate.
        /// </summary>
        public async Task<PJTransactionResponseModel> GetPayJunctionTransactionsAsync()
        {
            PJTransactionResponseModel transactions = new PJTransactionResponseModel();
            await Execute(async (a) =>
            {
                var transResponse = await a.GetAsync($"{APIURL}/transactions").ConfigureAwait(false);
                var transResponseString = await transResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!String.IsNullOrEmpty(transResponseString))
                {
                    transactions = JsonConvert.DeserializeObject<PJTransactionResponseModel>(transResponseString);
                }
            }).ConfigureAwait(false);

            return transactions;
        }

        /// <summary>
        /// Same pattern as the transaction list: an empty body keeps the freshly created model, and
        /// errors are not caught here.
        /// </summary>
        public async Task<PJTerminalResponseModel> GetPayJunctionTerminalsAsync()
        {
            PJTerminalResponseModel terminals = new PJTerminalResponseModel();
            await Execute(async (a) =>
            {
                var terminalResponse = await a.GetAsync($"{APIURL}/terminals").ConfigureAwait(false);
                var terminalResponseString = await terminalResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!String.IsNullOrEmpty(terminalResponseString))
                {
                    terminals = JsonConvert.DeserializeObject<PJTerminalResponseModel>(terminalResponseString);
                }
            }).ConfigureAwait(false);

            return terminals;
        }

        public async Task<PJSmartTerminalResponseModel> GetPayJunctionSmartTerminalsAsync()
        {
            PJSmartTerminalResponseModel terminals = new PJSmartTerminalResponseModel();
            await Execute(async (a) =>
            {
                var terminalResponse = await a.GetAsync($"{APIURL}/smartterminals").ConfigureAwait(false);
                var terminalResponseString = await terminalResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Unlike the other two list methods, an empty body produces a model with an empty
                // Results list, so callers can enumerate Results without a null check on this
                // path.
                if (!String.IsNullOrEmpty(terminalResponseString))
                {
                    terminals = JsonConvert.DeserializeObject<PJSmartTerminalResponseModel>(terminalResponseString);
                }
                else
                {
                    terminals = new PJSmartTerminalResponseModel
                    {
                        Results = new List<Result>()
                    };
                }
            }).ConfigureAwait(false);

            return terminals;
        }

        /// <summary>
        /// Returns the raw body for any status, so error responses reach the caller as ordinary
        /// text.
        /// </summary>
        public async Task<string> GetPayJunctionWebHooksAsync()
        {
            string result = string.Empty;

            await Execute(async (a) =>
            {
                var response = await a.GetAsync($"{APIURL}/webhooks").ConfigureAwait(false);

                result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }, _config["application:defaultMediaType"]).ConfigureAwait(false);

            return result;
        }

        public async Task<string> DeletePayJunctionWebHookAsync(string webhookId)
        {
            string result = string.Empty;

            await Execute(async (a) =>
            {
                var response = await a.DeleteAsync($"{APIURL}/webhooks/{webhookId}").ConfigureAwait(false);

                result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }, _config["application:defaultMediaType"]).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Requests the latest thermal receipt with the HTML media type from configuration as the
        /// Accept header, instead of the default media type.
        /// </summary>
        public async Task<string> GetPayJunctionReceiptAsync(string transactionId)
        {
            string result = string.Empty;

            await Execute(async (a) =>
            {
                var receiptResponse = await a.GetAsync($"{APIURL}/transactions/{transactionId}/receipts/latest/thermal").ConfigureAwait(false);

                result = await receiptResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
            }, _config["application:mediaTypeHtml"]).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// An empty url or eventName is dropped by FormatRequestParameters, so the request is sent
        /// without that field rather than with a blank value.
        /// </summary>
        public async Task<string> PostPayJunctionWebHookAsync(string url, string eventName)
        {
            string result = string.Empty;

            await Execute(async (a) =>
            {
                var requestParams = new List<KeyValuePair<string, string>>
                {
                    new("url", url),
                    new("event", eventName)
                };

                var content = FormatRequestParameters(requestParams);

                var response = await a.PostAsync($"{APIURL}/webhooks", content).ConfigureAwait(false);

                result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }, _config["application:defaultMediaType"]).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Core of every Execute call. It sets the process-wide ServicePointManager protocol flags
        /// on each call, then builds a new handler and client for this request only. The action
        /// must finish all reads before its task completes, because the client and its handler are
        /// disposed once it returns. Errors are written to debug output and rethrown, so the
        /// wrapping methods decide the fallback value.
        /// </summary>
        public async Task Execute(Func<HttpClient, Task> action, string mediaType, string apiUser, string apiPassword, string apiKey)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                var handler = new HttpClientHandler
                {
                    Credentials = new NetworkCredential(apiUser, apiPassword)
                };

                using (HttpClient client = new HttpClient(handler))
                {
                    client.DefaultRequestHeaders.Add("X-PJ-Application-Key", apiKey);
                    // An empty media type makes this header value constructor throw; the catch
                    // below logs that and rethrows it.
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));

                    await action(client).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("PayJunction API Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Fills every setting from configuration, and a missing key becomes an empty string.
        /// </summary>
        public async Task Execute(Func<HttpClient, Task> action)
        {
            await Execute(action, _config["application:defaultMediaType"] ?? string.Empty, _config["account:user"] ?? string.Empty, _config["account:pass"] ?? string.Empty, _config["application:applicationKeyValue"] ?? string.Empty).ConfigureAwait(false);
        }

        /// <summary>
        /// Lets the caller choose the Accept media type, while credentials and the application key
        /// still come from configuration.
        /// </summary>
        public async Task Execute(Func<HttpClient, Task> action, string mediaType)
        {
            await Execute(action, mediaType, _config["account:user"] ?? string.Empty, _config["account:pass"] ?? string.Empty, _config["application:applicationKeyValue"] ?? string.Empty).ConfigureAwait(false);
        }

        /// <summary>
        /// Only values are checked: null or empty ones are removed so optional fields are left out
        /// rather than sent blank. For example, terminalId "T1" with an empty invoiceNumber encodes
        /// as "terminalId=T1".
        /// </summary>
        public FormUrlEncodedContent FormatRequestParameters(IList<KeyValuePair<string, string>> requestParams)
        {
            var final = requestParams.Where(x => !string.IsNullOrEmpty(x.Value));

            return new FormUrlEncodedContent(final);
        }
    }
}
