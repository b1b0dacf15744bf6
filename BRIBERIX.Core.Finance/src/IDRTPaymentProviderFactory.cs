using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Finance;

/// <summary>
/// Factory interface for creating BRIBERIX payment provider instances.
/// </summary>
public interface IDRTPaymentProviderFactory
{
    /// <summary>
    /// Creates a payment provider instance based on the specified provider type.
    /// </summary>
    /// <param name="providerType">The type of payment provider to create.</param>
    /// <returns>A configured instance of the specified payment provider.</returns>
    /// <exception cref="ArgumentException">Thrown when the provider type is not supported.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the provider cannot be initialized.</exception>
    IDRTPaymentProvider CreateProvider(PaymentProviderType providerType);
    
    /// <summary>
    /// Creates a provider using the supplied configuration rather than the one resolved from
    /// application settings. Use this overload when the caller holds its own credentials or
    /// settings for the gateway. The exceptions listed on the other overload are not declared here,
    /// so callers should not assume the same failure behavior.
    /// </summary>
    IDRTPaymentProvider CreateProvider(PaymentProviderType providerType, PaymentProviderConfiguration configuration);
    
    /// <summary>
    /// Gets a list of available payment provider types.
    /// </summary>
    /// <returns>An enumerable collection of available provider types.</returns>
    IEnumerable<PaymentProviderType> GetAvailableProviders();
    
    /// <summary>
    /// Gets the default payment provider type based on configuration.
    /// </summary>
    /// <returns>The default payment provider type.</returns>
    PaymentProviderType GetDefaultProvider();
}
