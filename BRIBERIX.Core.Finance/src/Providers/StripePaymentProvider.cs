using Newtonsoft.Json;
using Stripe;

namespace BRIBERIX.Core.Finance.Providers;

/// <summary>
/// Implementation of IDRTPaymentProvider using Stripe through Stripe.net: a card becomes a
/// PaymentMethod and each payment a PaymentIntent (manual capture for pre-authorizations);
/// customers, their cards (vaults), refunds, webhook endpoints, terminal readers and
/// subscriptions map onto Stripe's own objects. ApiKey is the secret key and ApiUrl the API base.
/// </summary>
public class StripePaymentProvider : IDRTPaymentProvider
{
    private readonly StripeClient _client;

    /// <summary>
    /// Creates the provider for the account settings BRIBERIXPaymentProviderFactory reads.
    /// </summary>
    public StripePaymentProvider(PaymentProviderConfiguration configuration)
    {
        _client = new StripeClient(apiKey: configuration.ApiKey, apiBase: string.IsNullOrEmpty(configuration.ApiUrl) ? null : configuration.ApiUrl.TrimEnd('/'));
    }

    /// <inheritdoc />
    public string ProviderName => "Stripe";

    /// <inheritdoc />
    public IEnumerable<PaymentMethodType> SupportedPaymentMethods => new[] { PaymentMethodType.CreditCard, PaymentMethodType.DebitCard, PaymentMethodType.DigitalWallet };

    private static long Cents(decimal amount) => (long)Math.Round(amount * 100m);

    /// <summary>
    /// Runs a Stripe call; ok tells from the intent whether it succeeded. A StripeException (a
    /// decline among them) gives Stripe's error code, any other exception {code}_FAILED.
    /// </summary>
    private static async Task<PaymentResponse> RespondAsync(string? transactionId, string code, Func<Task<PaymentIntent>> call, Func<PaymentIntent, bool> ok, string okStatus)
    {
        try
        {
            var intent = await call();
            var success = ok(intent);
            return new PaymentResponse
            {
                IsSuccess = success,
                TransactionId = intent.Id,
                ProviderTransactionId = intent.LatestChargeId ?? intent.Id,
                Amount = (intent.AmountReceived > 0 ? intent.AmountReceived : intent.Amount) / 100m,
                Currency = intent.Currency?.ToUpperInvariant(),
                Status = success ? okStatus : intent.Status,
                Message = intent.Status,
                ErrorCode = success ? null : code + "_DECLINED",
                TransactionDate = DateTime.UtcNow,
                PaymentMethod = PaymentMethodType.CreditCard,
                ProviderSpecificData = new Dictionary<string, object> { ["stripePaymentIntent"] = intent }
            };
        }
        catch (Exception ex)
        {
            var error = (ex as StripeException)?.StripeError;
            return new PaymentResponse
            {
                IsSuccess = false,
                TransactionId = error?.PaymentIntent?.Id ?? transactionId,
                Message = ex.Message,
                ErrorCode = error?.Code ?? code + "_FAILED",
                Status = error?.DeclineCode,
                TransactionDate = DateTime.UtcNow
            };
        }
    }

    private async Task<PaymentIntent> CreateIntentAsync(PaymentRequest request, string captureMethod)
    {
        var card = await new PaymentMethodService(_client).CreateAsync(new PaymentMethodCreateOptions
        {
            Type = "card",
            Card = new PaymentMethodCardOptions { Number = request.CardNumber, ExpMonth = long.Parse(request.ExpiryMonth), ExpYear = long.Parse(request.ExpiryYear), Cvc = request.SecurityCode },
            BillingDetails = new PaymentMethodBillingDetailsOptions { Address = new AddressOptions { PostalCode = request.Postal } }
        });
        return await new PaymentIntentService(_client).CreateAsync(new PaymentIntentCreateOptions
        {
            Amount = Cents(request.Amount),
            Currency = request.Currency.ToLowerInvariant(),
            PaymentMethod = card.Id,
            AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions { Enabled = true, AllowRedirects = "never" },
            CaptureMethod = captureMethod,
            Confirm = true,
            Description = request.InvoiceNumber,
            Metadata = request.InvoiceNumber == null ? null : new Dictionary<string, string> { ["invoiceNumber"] = request.InvoiceNumber }
        });
    }

    /// <summary>Charges the card at once.</summary>
    public Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request) =>
        RespondAsync(null, "PAYMENT", () => CreateIntentAsync(request, "automatic"), i => i.Status == "succeeded", "APPROVED");

    /// <summary>Holds the amount on the card (manual capture).</summary>
    public Task<PaymentResponse> CreatePreauthorizationAsync(PaymentRequest request) =>
        RespondAsync(null, "AUTHORIZATION", () => CreateIntentAsync(request, "manual"), i => i.Status == "requires_capture", "AUTHORIZED");

    /// <summary>Raises the held amount of orderId to request.Amount (Stripe can only increment a hold).</summary>
    public Task<PaymentResponse> AdjustPreauthorizationAsync(PaymentRequest request, string orderId) =>
        RespondAsync(orderId, "ADJUSTMENT", () => new PaymentIntentService(_client).IncrementAuthorizationAsync(orderId, new PaymentIntentIncrementAuthorizationOptions { Amount = Cents(request.Amount) }), i => i.Status == "requires_capture", "ADJUSTED");

    /// <summary>Captures amount of the hold orderId.</summary>
    public Task<PaymentResponse> CompletePreauthorizationAsync(string orderId, decimal amount, string currency) =>
        RespondAsync(orderId, "CAPTURE", () => new PaymentIntentService(_client).CaptureAsync(orderId, new PaymentIntentCaptureOptions { AmountToCapture = Cents(amount) }), i => i.Status == "succeeded", "CAPTURED");

    /// <summary>Cancels the uncaptured intent.</summary>
    public Task<PaymentResponse> VoidTransactionAsync(string transactionId) =>
        RespondAsync(transactionId, "VOID", () => new PaymentIntentService(_client).CancelAsync(transactionId), i => i.Status == "canceled", "VOIDED");

    /// <summary>Refunds the intent, in full when amount is null.</summary>
    public async Task<PaymentResponse> RefundTransactionAsync(string transactionId, decimal? amount = null)
    {
        try
        {
            var refund = await new RefundService(_client).CreateAsync(new RefundCreateOptions { PaymentIntent = transactionId, Amount = amount.HasValue ? Cents(amount.Value) : null });
            var ok = refund.Status == "succeeded";
            return new PaymentResponse
            {
                IsSuccess = ok,
                TransactionId = transactionId,
                ProviderTransactionId = refund.Id,
                Amount = refund.Amount / 100m,
                Currency = refund.Currency?.ToUpperInvariant(),
                Status = ok ? "REFUNDED" : refund.Status,
                Message = refund.Status,
                ErrorCode = ok ? null : "REFUND_DECLINED",
                TransactionDate = DateTime.UtcNow,
                ProviderSpecificData = new Dictionary<string, object> { ["stripeRefund"] = refund }
            };
        }
        catch (Exception ex)
        {
            return new PaymentResponse { IsSuccess = false, TransactionId = transactionId, Message = ex.Message, ErrorCode = (ex as StripeException)?.StripeError?.Code ?? "REFUND_FAILED", TransactionDate = DateTime.UtcNow };
        }
    }

    private static PaymentTransaction ToTransaction(PaymentIntent i) => new()
    {
        TransactionId = i.Id,
        ProviderTransactionId = i.LatestChargeId ?? i.Id,
        Amount = (i.AmountReceived > 0 ? i.AmountReceived : i.Amount) / 100m,
        Currency = i.Currency?.ToUpperInvariant(),
        Status = i.Status,
        InvoiceNumber = i.Metadata?.GetValueOrDefault("invoiceNumber"),
        Description = i.Description,
        TransactionDate = i.Created,
        PaymentMethod = PaymentMethodType.CreditCard,
        IsSettled = i.Status == "succeeded",
        ProviderSpecificData = new Dictionary<string, object> { ["stripePaymentIntent"] = i }
    };

    /// <summary>One intent; null when unknown or on error.</summary>
    public async Task<PaymentTransaction> GetTransactionAsync(string transactionId)
    {
        try
        {
            return ToTransaction(await new PaymentIntentService(_client).GetAsync(transactionId));
        }
        catch (Exception)
        {
            return null!;
        }
    }

    /// <summary>The latest 100 intents; empty on error.</summary>
    public async Task<IEnumerable<PaymentTransaction>> GetTransactionsAsync(TransactionFilters? filters = null)
    {
        try
        {
            return (await new PaymentIntentService(_client).ListAsync(new PaymentIntentListOptions { Limit = 100 })).Data.Select(ToTransaction).ToList();
        }
        catch (Exception)
        {
            return new List<PaymentTransaction>();
        }
    }

    /// <summary>The receipt address of the intent's latest charge; empty when unavailable.</summary>
    public async Task<string> GetReceiptAsync(string transactionId)
    {
        try
        {
            var intent = await new PaymentIntentService(_client).GetAsync(transactionId, new PaymentIntentGetOptions { Expand = new List<string> { "latest_charge" } });
            return intent.LatestCharge?.ReceiptUrl ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>The account's Terminal readers; an empty list on error.</summary>
    public async Task<object> GetTerminalsAsync()
    {
        try
        {
            return (await new Stripe.Terminal.ReaderService(_client).ListAsync()).Data;
        }
        catch (Exception)
        {
            return new List<Stripe.Terminal.Reader>();
        }
    }

    /// <summary>Stripe's readers are its smart terminals: the same list.</summary>
    public Task<object> GetSmartTerminalsAsync() => GetTerminalsAsync();

    private static async Task<string> WebHookAsync(Func<Task<object>> call)
    {
        try
        {
            return JsonConvert.SerializeObject(await call());
        }
        catch (Exception ex)
        {
            return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
        }
    }

    /// <summary>Registers a webhook endpoint for eventName.</summary>
    public Task<string> PostWebHookAsync(string url, string eventName) =>
        WebHookAsync(async () => await new WebhookEndpointService(_client).CreateAsync(new WebhookEndpointCreateOptions { Url = url, EnabledEvents = new List<string> { eventName } }));

    /// <summary>The registered webhook endpoints.</summary>
    public Task<string> GetWebHooksAsync() => WebHookAsync(async () => (await new WebhookEndpointService(_client).ListAsync()).Data);

    /// <summary>Deletes a webhook endpoint.</summary>
    public Task<string> DeleteWebHookAsync(string webhookId) => WebHookAsync(async () => await new WebhookEndpointService(_client).DeleteAsync(webhookId));

    /// <summary>The secret key must read the account balance.</summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            await new BalanceService(_client).GetAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Stripe has no call to change a captured payment.</summary>
    public Task<PaymentResponse> AdjustTransactionAsync(string transactionId, decimal newAmount, string? invoiceNumber = null) => Task.FromResult(new PaymentResponse
    {
        IsSuccess = false,
        TransactionId = transactionId,
        Message = "Adjusting a captured payment is not supported by Stripe",
        ErrorCode = "ADJUSTMENT_NOT_SUPPORTED",
        TransactionDate = DateTime.UtcNow
    });

    private static PaymentCustomer ToCustomer(Customer c)
    {
        var name = c.Name?.Split(' ', 2) ?? Array.Empty<string>();
        return new PaymentCustomer
        {
            CustomerId = c.Id,
            FirstName = name.ElementAtOrDefault(0),
            LastName = name.ElementAtOrDefault(1),
            CompanyName = c.Metadata?.GetValueOrDefault("companyName"),
            Email = c.Email,
            Phone = c.Phone,
            ProviderSpecificData = new Dictionary<string, object> { ["stripeCustomer"] = c }
        };
    }

    /// <summary>Customers limit from offset (of the latest 100); empty on error.</summary>
    public async Task<IEnumerable<PaymentCustomer>> GetCustomersAsync(int limit = 50, int offset = 0)
    {
        try
        {
            var page = await new CustomerService(_client).ListAsync(new CustomerListOptions { Limit = Math.Min(100, limit + offset) });
            return page.Data.Skip(offset).Take(limit).Select(ToCustomer).ToList();
        }
        catch (Exception)
        {
            return new List<PaymentCustomer>();
        }
    }

    /// <summary>Creates the customer; throws on failure.</summary>
    public async Task<PaymentCustomer> CreateCustomerAsync(PaymentCustomer customer)
    {
        try
        {
            return ToCustomer(await new CustomerService(_client).CreateAsync(new CustomerCreateOptions
            {
                Name = $"{customer.FirstName} {customer.LastName}".Trim(),
                Email = customer.Email,
                Phone = customer.Phone,
                Metadata = string.IsNullOrEmpty(customer.CompanyName) ? null : new Dictionary<string, string> { ["companyName"] = customer.CompanyName }
            }));
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to create customer: " + ex.Message);
        }
    }

    private static PaymentVault ToVault(Stripe.PaymentMethod p, string customerId) => new()
    {
        VaultId = p.Id,
        CustomerId = customerId,
        CardNumber = "************" + p.Card?.Last4,
        ExpiryMonth = p.Card?.ExpMonth.ToString(),
        ExpiryYear = p.Card?.ExpYear.ToString(),
        CardType = p.Card?.Brand,
        LastFour = p.Card?.Last4,
        ProviderSpecificData = new Dictionary<string, object?> { ["stripePaymentMethod"] = p }
    };

    /// <summary>The customer's cards; empty on error.</summary>
    public async Task<IEnumerable<PaymentVault>> GetCustomerVaultsAsync(string customerId)
    {
        try
        {
            return (await new CustomerPaymentMethodService(_client).ListAsync(customerId, new CustomerPaymentMethodListOptions { Type = "card" })).Data.Select(p => ToVault(p, customerId)).ToList();
        }
        catch (Exception)
        {
            return new List<PaymentVault>();
        }
    }

    /// <summary>Creates the card and attaches it to the customer; throws on failure.</summary>
    public async Task<PaymentVault> CreateCustomerVaultAsync(string customerId, PaymentVault vault)
    {
        try
        {
            var methods = new PaymentMethodService(_client);
            var card = await methods.CreateAsync(new PaymentMethodCreateOptions
            {
                Type = "card",
                Card = new PaymentMethodCardOptions { Number = vault.CardNumber, ExpMonth = long.Parse(vault.ExpiryMonth!), ExpYear = long.Parse(vault.ExpiryYear!) }
            });
            var result = ToVault(await methods.AttachAsync(card.Id, new PaymentMethodAttachOptions { Customer = customerId }), customerId);
            result.IsDefault = vault.IsDefault;
            return result;
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to create vault: " + ex.Message);
        }
    }

    /// <summary>Charges the stored card vaultId for its customer.</summary>
    public Task<PaymentResponse> ChargeVaultAsync(string vaultId, decimal amount, string? invoiceNumber = null) =>
        RespondAsync(null, "VAULT_CHARGE", async () =>
        {
            var card = await new PaymentMethodService(_client).GetAsync(vaultId);
            return await new PaymentIntentService(_client).CreateAsync(new PaymentIntentCreateOptions
            {
                Amount = Cents(amount),
                Currency = "usd",
                Customer = card.CustomerId,
                PaymentMethod = vaultId,
                AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions { Enabled = true, AllowRedirects = "never" },
                Confirm = true,
                OffSession = true,
                Description = invoiceNumber,
                Metadata = invoiceNumber == null ? null : new Dictionary<string, string> { ["invoiceNumber"] = invoiceNumber }
            });
        }, i => i.Status == "succeeded", "APPROVED");

    /// <summary>CAPTURE captures and VOID cancels an uncaptured intent; Stripe has no call for other statuses.</summary>
    public Task<PaymentResponse> UpdateTransactionStatusAsync(string transactionId, string status) => status?.ToUpperInvariant() switch
    {
        "CAPTURE" => RespondAsync(transactionId, "STATUS_UPDATE", () => new PaymentIntentService(_client).CaptureAsync(transactionId), i => i.Status == "succeeded", "CAPTURE"),
        "VOID" => RespondAsync(transactionId, "STATUS_UPDATE", () => new PaymentIntentService(_client).CancelAsync(transactionId), i => i.Status == "canceled", "VOID"),
        _ => Task.FromResult(new PaymentResponse { IsSuccess = false, TransactionId = transactionId, Message = $"Status {status} updates are not supported by Stripe", ErrorCode = "STATUS_UPDATE_NOT_SUPPORTED", TransactionDate = DateTime.UtcNow })
    };

    private static async Task<PaymentResponse> SubscriptionAsync(string? subscriptionId, string okStatus, Func<Task<Subscription>> call)
    {
        try
        {
            var subscription = await call();
            var ok = subscription.Status == okStatus;
            return new PaymentResponse
            {
                IsSuccess = ok,
                TransactionId = subscription.Id,
                Status = subscription.Status,
                Message = subscription.Status,
                ErrorCode = ok ? null : "SUBSCRIPTION_" + subscription.Status?.ToUpperInvariant(),
                TransactionDate = DateTime.UtcNow,
                ProviderSpecificData = new Dictionary<string, object> { ["stripeSubscription"] = subscription }
            };
        }
        catch (Exception ex)
        {
            return new PaymentResponse { IsSuccess = false, TransactionId = subscriptionId, Message = ex.Message, ErrorCode = (ex as StripeException)?.StripeError?.Code ?? "SUBSCRIPTION_FAILED", TransactionDate = DateTime.UtcNow };
        }
    }

    /// <summary>Subscribes the customer to priceId.</summary>
    public Task<PaymentResponse> CreateSubscriptionAsync(string customerId, string priceId, Dictionary<string, string>? metadata = null) =>
        SubscriptionAsync(null, "active", () => new SubscriptionService(_client).CreateAsync(new SubscriptionCreateOptions { Customer = customerId, Items = new List<SubscriptionItemOptions> { new() { Price = priceId } }, Metadata = metadata }));

    /// <summary>Cancels the subscription.</summary>
    public Task<PaymentResponse> CancelSubscriptionAsync(string subscriptionId) =>
        SubscriptionAsync(subscriptionId, "canceled", () => new SubscriptionService(_client).CancelAsync(subscriptionId));

    /// <summary>Reads the subscription; IsSuccess while it is active.</summary>
    public Task<PaymentResponse> GetSubscriptionAsync(string subscriptionId) =>
        SubscriptionAsync(subscriptionId, "active", () => new SubscriptionService(_client).GetAsync(subscriptionId));
}
