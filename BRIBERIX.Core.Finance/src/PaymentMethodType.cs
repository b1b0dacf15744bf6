namespace BRIBERIX.Core.Finance;

/// <summary>
/// Defines the types of payment methods supported by the payment system.
/// </summary>
public enum PaymentMethodType
{
    /// <summary>
    /// Credit card payment method.
    /// </summary>
    CreditCard,
    
    /// <summary>
    /// Debit card payment method.
    /// </summary>
    DebitCard,
    
    /// <summary>
    /// Smart terminal payment method (e.g., EMV terminals with chip readers).
    /// </summary>
    SmartTerminal,
    
    /// <summary>
    /// Digital wallet payment method (e.g., Apple Pay, Google Pay).
    /// </summary>
    DigitalWallet,
    
    /// <summary>
    /// Bank transfer payment method.
    /// </summary>
    BankTransfer,
    
    /// <summary>
    /// Alternative payment method (e.g., cryptocurrency, buy now pay later).
    /// </summary>
    AlternativePayment,
    
    /// <summary>
    /// Unattended payment method (e.g., kiosks, self-service terminals).
    /// </summary>
    Unattended
}
