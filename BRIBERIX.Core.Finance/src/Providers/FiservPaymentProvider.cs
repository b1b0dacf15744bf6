using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using BRIBERIX.Core.Models.Finance.FiservApiModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIBERIX.Core.Finance.Providers;

/// <summary>
/// Implementation of IDRTPaymentProvider using Fiserv: the CardPointe card gateway at ApiUrl
/// (JSON, Basic auth with Username/Password, the merchant id on every call; respstat "A" is an
/// approval) and the terminal API at TerminalApiUrl (the auth key as Authorization, devices by HSN).
/// </summary>
public class FiservPaymentProvider : IDRTPaymentProvider
{
    private readonly PaymentProviderConfiguration _configuration;
    private readonly HttpClient _gateway = new();
    private readonly HttpClient _terminal = new();

    /// <summary>
    /// Creates the provider for the account settings BRIBERIXPaymentProviderFactory reads.
    /// </summary>
    public FiservPaymentProvider(PaymentProviderConfiguration configuration)
    {
        _configuration = configuration;
        _gateway.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{configuration.Username}:{configuration.Password}")));
        _terminal.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", configuration.ApiKey);
    }

    /// <inheritdoc />
    public string ProviderName => "Fiserv";

    /// <inheritdoc />
    public IEnumerable<PaymentMethodType> SupportedPaymentMethods => new[] { PaymentMethodType.CreditCard, PaymentMethodType.DebitCard, PaymentMethodType.SmartTerminal };

    private string MerchantId => _configuration.MerchantId;

    private static string Amount(decimal amount) => amount.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sends one call to baseUrl/path; a non-2xx reply throws with its status and body, and a reply
    /// that is not JSON (the gateway's greeting, an empty body) comes back as {"text": body}.
    /// </summary>
    private static async Task<JToken> SendAsync(HttpClient client, HttpMethod method, string baseUrl, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, $"{baseUrl.TrimEnd('/')}/{path}");
        if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Fiserv error: {response.StatusCode} - {text}");
        return text.StartsWith('{') || text.StartsWith('[') ? JToken.Parse(text) : new JObject { ["text"] = text };
    }

    private Task<JToken> GatewayAsync(HttpMethod method, string path, object? body = null) => SendAsync(_gateway, method, _configuration.ApiUrl, path, body);

    /// <summary>
    /// Runs a gateway call and maps its reply: respstat "A" gives okStatus, any other gives
    /// {code}_DECLINED, and an exception {code}_FAILED.
    /// </summary>
    private static async Task<PaymentResponse> RespondAsync(string? transactionId, string code, string okStatus, Func<Task<JToken>> call)
    {
        try
        {
            var reply = await call();
            var ok = (string?)reply["respstat"] == "A";
            decimal.TryParse((string?)reply["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
            return new PaymentResponse
            {
                IsSuccess = ok,
                TransactionId = (string?)reply["retref"] ?? transactionId,
                ProviderTransactionId = (string?)reply["retref"],
                Amount = amount,
                Currency = (string?)reply["currency"] ?? "USD",
                Status = ok ? okStatus : "DECLINED",
                Message = (string?)reply["resptext"],
                ErrorCode = ok ? null : code + "_DECLINED",
                TransactionDate = DateTime.UtcNow,
                PaymentMethod = PaymentMethodType.CreditCard,
                ProviderSpecificData = new Dictionary<string, object> { ["fiservResponse"] = reply }
            };
        }
        catch (Exception ex)
        {
            return new PaymentResponse { IsSuccess = false, TransactionId = transactionId, Message = ex.Message, ErrorCode = code + "_FAILED", TransactionDate = DateTime.UtcNow };
        }
    }

    /// <summary>
    /// The answer for an operation Fiserv has no call for.
    /// </summary>
    private static Task<PaymentResponse> NotSupported(string what, string code) => Task.FromResult(new PaymentResponse
    {
        IsSuccess = false,
        Message = $"{what} are not supported by Fiserv",
        ErrorCode = code + "_NOT_SUPPORTED",
        TransactionDate = DateTime.UtcNow
    });

    private Task<PaymentResponse> AuthorizeAsync(PaymentRequest request, string capture, string okStatus) => RespondAsync(null, "AUTHORIZATION", okStatus, () => GatewayAsync(HttpMethod.Put, "auth", new
    {
        merchid = MerchantId,
        account = request.CardNumber,
        expiry = request.ExpiryMonth.PadLeft(2, '0') + request.ExpiryYear[^2..],
        cvv2 = request.SecurityCode,
        amount = Amount(request.Amount),
        currency = request.Currency,
        orderid = request.InvoiceNumber,
        postal = request.Postal,
        ecomind = "E",
        capture
    }));

    /// <summary>Authorizes and captures the card at once.</summary>
    public Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request) => AuthorizeAsync(request, "Y", "APPROVED");

    /// <summary>Authorizes the card without capture.</summary>
    public Task<PaymentResponse> CreatePreauthorizationAsync(PaymentRequest request) => AuthorizeAsync(request, "N", "AUTHORIZED");

    /// <summary>The gateway has no call to change a hold; the final amount is given on completion.</summary>
    public Task<PaymentResponse> AdjustPreauthorizationAsync(PaymentRequest request, string orderId) => NotSupported("Pre-authorization adjustments", "ADJUSTMENT");

    /// <summary>Captures the hold orderId (a retref) for amount.</summary>
    public Task<PaymentResponse> CompletePreauthorizationAsync(string orderId, decimal amount, string currency) =>
        RespondAsync(orderId, "CAPTURE", "CAPTURED", () => GatewayAsync(HttpMethod.Put, "capture", new { merchid = MerchantId, retref = orderId, amount = Amount(amount) }));

    /// <summary>Voids the transaction (a retref).</summary>
    public Task<PaymentResponse> VoidTransactionAsync(string transactionId) =>
        RespondAsync(transactionId, "VOID", "VOIDED", () => GatewayAsync(HttpMethod.Put, "void", new { merchid = MerchantId, retref = transactionId }));

    /// <summary>Refunds the transaction, in full when amount is null; TransactionId is the refund's retref.</summary>
    public Task<PaymentResponse> RefundTransactionAsync(string transactionId, decimal? amount = null) =>
        RespondAsync(transactionId, "REFUND", "REFUNDED", () => GatewayAsync(HttpMethod.Put, "refund", new { merchid = MerchantId, retref = transactionId, amount = amount.HasValue ? Amount(amount.Value) : null }));

    private static PaymentTransaction ToTransaction(JToken t, string amountKey)
    {
        decimal.TryParse((string?)t[amountKey], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
        return new PaymentTransaction
        {
            TransactionId = (string?)t["retref"],
            ProviderTransactionId = (string?)t["retref"],
            Amount = amount,
            Currency = (string?)t["currency"] ?? "USD",
            Status = (string?)t["setlstat"],
            InvoiceNumber = (string?)t["orderid"] ?? (string?)t["orderId"],
            Description = (string?)t["resptext"],
            TransactionDate = DateTime.UtcNow,
            PaymentMethod = PaymentMethodType.CreditCard,
            IsSettled = (string?)t["setlstat"] == "Accepted",
            ProviderSpecificData = new Dictionary<string, object> { ["fiservTransaction"] = t }
        };
    }

    /// <summary>Inquires one transaction; null when unknown or on error.</summary>
    public async Task<PaymentTransaction> GetTransactionAsync(string transactionId)
    {
        try
        {
            var reply = await GatewayAsync(HttpMethod.Get, $"inquire/{transactionId}/{MerchantId}");
            return reply["setlstat"] == null ? null! : ToTransaction(reply, "amount");
        }
        catch (Exception)
        {
            return null!;
        }
    }

    /// <summary>Today's settlement batches, flattened; empty on error.</summary>
    public async Task<IEnumerable<PaymentTransaction>> GetTransactionsAsync(TransactionFilters? filters = null)
    {
        try
        {
            var batches = await GatewayAsync(HttpMethod.Get, $"settlestat?merchid={MerchantId}&date={DateTime.Now:MMdd}");
            return batches.SelectMany(b => b["txns"] ?? new JArray()).Select(t => ToTransaction(t, "setlamount")).ToList();
        }
        catch (Exception)
        {
            return new List<PaymentTransaction>();
        }
    }

    /// <summary>The gateway has no receipt call; empty as for an unavailable receipt.</summary>
    public Task<string> GetReceiptAsync(string transactionId) => Task.FromResult(string.Empty);

    /// <summary>The merchant's devices from the terminal API; an empty model on error.</summary>
    public async Task<object> GetTerminalsAsync()
    {
        try
        {
            var reply = await SendAsync(_terminal, HttpMethod.Post, _configuration.TerminalApiUrl, "v3/listTerminals", new { merchantId = MerchantId });
            return System.Text.Json.JsonSerializer.Deserialize<FiserveTerminalResponseModel>(reply.ToString(Formatting.None)) ?? new FiserveTerminalResponseModel();
        }
        catch (Exception)
        {
            return new FiserveTerminalResponseModel();
        }
    }

    /// <summary>Fiserv's devices are smart terminals: the same list.</summary>
    public Task<object> GetSmartTerminalsAsync() => GetTerminalsAsync();

    private static Task<string> NoWebHooks() => Task.FromResult(JsonConvert.SerializeObject(new { status = "error", message = "Webhooks are not supported by Fiserv" }));

    /// <inheritdoc />
    public Task<string> PostWebHookAsync(string url, string eventName) => NoWebHooks();

    /// <inheritdoc />
    public Task<string> GetWebHooksAsync() => NoWebHooks();

    /// <inheritdoc />
    public Task<string> DeleteWebHookAsync(string webhookId) => NoWebHooks();

    /// <summary>
    /// The gateway must accept the credentials and, when an HSN is set, the terminal API must
    /// connect to that device.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            await GatewayAsync(HttpMethod.Get, "");
            if (!string.IsNullOrEmpty(_configuration.HSN))
                await SendAsync(_terminal, HttpMethod.Post, _configuration.TerminalApiUrl, "v2/connect", new { merchantId = MerchantId, hsn = _configuration.HSN, force = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The gateway has no call to change a settled transaction.</summary>
    public Task<PaymentResponse> AdjustTransactionAsync(string transactionId, decimal newAmount, string? invoiceNumber = null) => NotSupported("Transaction adjustments", "ADJUSTMENT");

    /// <summary>The gateway has no customer list; customers are the profiles made with their first card.</summary>
    public Task<IEnumerable<PaymentCustomer>> GetCustomersAsync(int limit = 50, int offset = 0) => Task.FromResult<IEnumerable<PaymentCustomer>>(new List<PaymentCustomer>());

    /// <summary>A Fiserv profile needs a card: throws, as a failed creation does.</summary>
    public Task<PaymentCustomer> CreateCustomerAsync(PaymentCustomer customer) =>
        throw new Exception("Failed to create customer: Fiserv creates the customer profile with its first card (CreateCustomerVaultAsync)");

    /// <summary>The cards of profile customerId; VaultId is "profileid/acctid". Empty on error.</summary>
    public async Task<IEnumerable<PaymentVault>> GetCustomerVaultsAsync(string customerId)
    {
        try
        {
            var accounts = await GatewayAsync(HttpMethod.Get, $"profile/{customerId}//{MerchantId}");
            return accounts.Select(a => new PaymentVault
            {
                VaultId = $"{a["profileid"]}/{a["acctid"]}",
                CustomerId = customerId,
                CardNumber = (string?)a["token"],
                ExpiryMonth = ((string?)a["expiry"])?[..2],
                ExpiryYear = ((string?)a["expiry"])?[2..],
                CardType = (string?)a["accttype"],
                LastFour = ((string?)a["token"])?[^4..],
                IsDefault = (string?)a["defaultacct"] == "Y",
                ProviderSpecificData = new Dictionary<string, object?> { ["fiservProfile"] = a }
            }).ToList();
        }
        catch (Exception)
        {
            return new List<PaymentVault>();
        }
    }

    /// <summary>Stores the card in profile customerId, or in a new profile when customerId is empty.</summary>
    public async Task<PaymentVault> CreateCustomerVaultAsync(string customerId, PaymentVault vault)
    {
        try
        {
            var isNew = string.IsNullOrEmpty(customerId);
            var reply = await GatewayAsync(HttpMethod.Put, "profile", new
            {
                merchid = MerchantId,
                account = vault.CardNumber,
                expiry = vault.ExpiryMonth?.PadLeft(2, '0') + vault.ExpiryYear?[^2..],
                profile = isNew ? null : customerId,
                profileupdate = isNew ? null : "Y",
                defaultacct = vault.IsDefault || isNew ? "Y" : "N"
            });
            if ((string?)reply["respstat"] != "A") throw new Exception($"Fiserv profile error: {reply["resptext"]}");
            return new PaymentVault
            {
                VaultId = $"{reply["profileid"]}/{reply["acctid"]}",
                CustomerId = (string?)reply["profileid"],
                CardNumber = (string?)reply["token"],
                ExpiryMonth = vault.ExpiryMonth,
                ExpiryYear = vault.ExpiryYear,
                CardType = (string?)reply["accttype"],
                LastFour = vault.CardNumber?[^4..],
                IsDefault = (string?)reply["defaultacct"] == "Y",
                ProviderSpecificData = new Dictionary<string, object?> { ["fiservResponse"] = reply }
            };
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to create vault: " + ex.Message);
        }
    }

    /// <summary>Authorizes and captures the stored card vaultId ("profileid/acctid").</summary>
    public Task<PaymentResponse> ChargeVaultAsync(string vaultId, decimal amount, string? invoiceNumber = null) =>
        RespondAsync(null, "VAULT_CHARGE", "APPROVED", () => GatewayAsync(HttpMethod.Put, "auth", new { merchid = MerchantId, profile = vaultId, amount = Amount(amount), orderid = invoiceNumber, capture = "Y" }));

    /// <summary>CAPTURE captures a hold and VOID voids; the gateway has no call for other statuses.</summary>
    public Task<PaymentResponse> UpdateTransactionStatusAsync(string transactionId, string status) => status?.ToUpperInvariant() switch
    {
        "CAPTURE" => RespondAsync(transactionId, "STATUS_UPDATE", "CAPTURE", () => GatewayAsync(HttpMethod.Put, "capture", new { merchid = MerchantId, retref = transactionId })),
        "VOID" => RespondAsync(transactionId, "STATUS_UPDATE", "VOID", () => GatewayAsync(HttpMethod.Put, "void", new { merchid = MerchantId, retref = transactionId })),
        _ => NotSupported($"Status {status} updates", "STATUS_UPDATE")
    };

    /// <inheritdoc />
    public Task<PaymentResponse> CreateSubscriptionAsync(string customerId, string priceId, Dictionary<string, string>? metadata = null) => NotSupported("Subscriptions", "SUBSCRIPTIONS");

    /// <inheritdoc />
    public Task<PaymentResponse> CancelSubscriptionAsync(string subscriptionId) => NotSupported("Subscriptions", "SUBSCRIPTIONS");

    /// <inheritdoc />
    public Task<PaymentResponse> GetSubscriptionAsync(string subscriptionId) => NotSupported("Subscriptions", "SUBSCRIPTIONS");
}
