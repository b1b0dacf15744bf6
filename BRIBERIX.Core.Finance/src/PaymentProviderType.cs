namespace BRIBERIX.Core.Finance;

/// <summary>
/// Defines the available payment provider types supported by the system.
/// </summary>
public enum PaymentProviderType
{
    /// <summary>
    /// PayJunction payment gateway.
    /// </summary>
    PayJunction,
    
    /// <summary>
    /// Fiserv payment gateway.
    /// </summary>
    Fiserv,
    
    /// <summary>
    /// Stripe payment gateway.
    /// </summary>
    Stripe,
    
    /// <summary>
    /// Square payment gateway.
    /// </summary>
    Square,
    
    /// <summary>
    /// PayPal payment gateway; the last member, so appending here keeps existing numeric values
    /// unchanged.
    /// </summary>
    PayPal
}
