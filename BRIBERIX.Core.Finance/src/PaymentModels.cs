namespace BRIBERIX.Core.Finance;

/// <summary>
/// One provider's account settings, filled by BRIBERIXPaymentProviderFactory from the provider's own keys.
/// </summary>
public class PaymentProviderConfiguration
{
    /// <summary>Base address of the provider's gateway API.</summary>
    public string ApiUrl { get; set; } = string.Empty;
    /// <summary>Base address of the provider's terminal API (Fiserv).</summary>
    public string TerminalApiUrl { get; set; } = string.Empty;
    /// <summary>API key (Fiserv terminal auth key, Stripe secret key, PayJunction application key).</summary>
    public string ApiKey { get; set; } = string.Empty;
    /// <summary>API secret, where the provider has one.</summary>
    public string ApiSecret { get; set; } = string.Empty;
    /// <summary>Account user name.</summary>
    public string Username { get; set; } = string.Empty;
    /// <summary>Account password.</summary>
    public string Password { get; set; } = string.Empty;
    /// <summary>Merchant id (Fiserv).</summary>
    public string MerchantId { get; set; } = string.Empty;
    /// <summary>Hardware serial number of the terminal (Fiserv).</summary>
    public string HSN { get; set; } = string.Empty;
    /// <summary>Application key (PayJunction X-PJ-Application-Key).</summary>
    public string ApplicationKey { get; set; } = string.Empty;
    /// <summary>Publishable key (Stripe).</summary>
    public string PublishableKey { get; set; } = string.Empty;
}

/// <summary>
/// A card payment or pre-authorization to send to a provider.
/// </summary>
public class PaymentRequest
{
    /// <summary>Amount in the currency's major unit.</summary>
    public decimal Amount { get; set; }
    /// <summary>ISO currency code.</summary>
    public string Currency { get; set; } = "USD";
    /// <summary>Card number.</summary>
    public string CardNumber { get; set; } = string.Empty;
    /// <summary>Card expiry month (MM).</summary>
    public string ExpiryMonth { get; set; } = string.Empty;
    /// <summary>Card expiry year (YYYY or YY).</summary>
    public string ExpiryYear { get; set; } = string.Empty;
    /// <summary>Card security code.</summary>
    public string SecurityCode { get; set; } = string.Empty;
    /// <summary>Invoice number to carry on the transaction.</summary>
    public string? InvoiceNumber { get; set; }
    /// <summary>Billing postal code.</summary>
    public string Postal { get; set; } = string.Empty;
    /// <summary>How the customer pays.</summary>
    public PaymentMethodType PaymentMethod { get; set; } = PaymentMethodType.CreditCard;
}

/// <summary>
/// A provider's answer to a payment operation.
/// </summary>
public class PaymentResponse
{
    /// <summary>True when the provider approved the operation.</summary>
    public bool IsSuccess { get; set; }
    /// <summary>Transaction id to use in later calls.</summary>
    public string? TransactionId { get; set; }
    /// <summary>The provider's own id for the transaction.</summary>
    public string? ProviderTransactionId { get; set; }
    /// <summary>Amount of the operation.</summary>
    public decimal Amount { get; set; }
    /// <summary>ISO currency code.</summary>
    public string? Currency { get; set; }
    /// <summary>Outcome, e.g. APPROVED, AUTHORIZED, DECLINED, VOIDED, REFUNDED.</summary>
    public string? Status { get; set; }
    /// <summary>The provider's message.</summary>
    public string? Message { get; set; }
    /// <summary>Error code when IsSuccess is false.</summary>
    public string? ErrorCode { get; set; }
    /// <summary>When the answer was made.</summary>
    public DateTime TransactionDate { get; set; }
    /// <summary>How the customer paid.</summary>
    public PaymentMethodType PaymentMethod { get; set; }
    /// <summary>The provider's raw reply and extra values.</summary>
    public Dictionary<string, object>? ProviderSpecificData { get; set; }
}

/// <summary>
/// A transaction as the provider reports it.
/// </summary>
public class PaymentTransaction
{
    /// <summary>Transaction id.</summary>
    public string? TransactionId { get; set; }
    /// <summary>The provider's own id.</summary>
    public string? ProviderTransactionId { get; set; }
    /// <summary>Amount.</summary>
    public decimal Amount { get; set; }
    /// <summary>ISO currency code.</summary>
    public string? Currency { get; set; }
    /// <summary>The provider's status.</summary>
    public string? Status { get; set; }
    /// <summary>Invoice number.</summary>
    public string? InvoiceNumber { get; set; }
    /// <summary>Description or action.</summary>
    public string? Description { get; set; }
    /// <summary>When the transaction was made.</summary>
    public DateTime TransactionDate { get; set; }
    /// <summary>How the customer paid.</summary>
    public PaymentMethodType PaymentMethod { get; set; }
    /// <summary>True once settled.</summary>
    public bool IsSettled { get; set; }
    /// <summary>The provider's raw record.</summary>
    public Dictionary<string, object>? ProviderSpecificData { get; set; }
}

/// <summary>
/// A card stored with the provider for a customer.
/// </summary>
public class PaymentVault
{
    /// <summary>Vault id to charge.</summary>
    public string? VaultId { get; set; }
    /// <summary>Owning customer.</summary>
    public string? CustomerId { get; set; }
    /// <summary>Card number (masked when read back).</summary>
    public string? CardNumber { get; set; }
    /// <summary>Expiry month.</summary>
    public string? ExpiryMonth { get; set; }
    /// <summary>Expiry year.</summary>
    public string? ExpiryYear { get; set; }
    /// <summary>Card brand.</summary>
    public string? CardType { get; set; }
    /// <summary>Last four digits.</summary>
    public string? LastFour { get; set; }
    /// <summary>True for the customer's default card.</summary>
    public bool IsDefault { get; set; }
    /// <summary>The provider's raw record.</summary>
    public Dictionary<string, object?>? ProviderSpecificData { get; set; }
}

/// <summary>
/// A customer record held by the provider.
/// </summary>
public class PaymentCustomer
{
    /// <summary>The provider's customer id.</summary>
    public string? CustomerId { get; set; }
    /// <summary>First name.</summary>
    public string? FirstName { get; set; }
    /// <summary>Last name.</summary>
    public string? LastName { get; set; }
    /// <summary>Company name.</summary>
    public string? CompanyName { get; set; }
    /// <summary>Email.</summary>
    public string? Email { get; set; }
    /// <summary>Phone.</summary>
    public string? Phone { get; set; }
    /// <summary>The provider's raw record.</summary>
    public Dictionary<string, object>? ProviderSpecificData { get; set; }
}

/// <summary>
/// Filters for GetTransactionsAsync; the providers list all transactions they return.
/// </summary>
public class TransactionFilters
{
}
