using System.Collections.Generic;
using System.Threading.Tasks;
using BRIBERIX.Core.Models;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Finance;

/// <summary>
/// Defines the contract for BRIBERIX payment provider implementations.
/// All payment providers must implement this interface to ensure consistent behavior.
/// </summary>
public interface IDRTPaymentProvider
{
    /// <summary>
    /// Gets the name of the payment provider.
    /// </summary>
    string ProviderName { get; }
    
    /// <summary>
    /// Gets the supported payment methods for this provider.
    /// </summary>
    IEnumerable<PaymentMethodType> SupportedPaymentMethods { get; }
    
    /// <summary>
    /// Processes a payment transaction using the specified payment request.
    /// </summary>
    /// <param name="request">The payment request containing transaction details.</param>
    /// <returns>A task that represents the asynchronous payment operation. 
    /// The task result contains the payment response with transaction status.</returns>
    Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request);
    
    /// <summary>
    /// Creates a pre-authorization for a payment using the specified payment request.
    /// </summary>
    /// <param name="request">The payment request containing authorization details.</param>
    /// <returns>A task that represents the asynchronous pre-authorization operation.
    /// The task result contains the payment response with authorization status.</returns>
    Task<PaymentResponse> CreatePreauthorizationAsync(PaymentRequest request);
    
    /// <summary>
    /// Adjusts an existing pre-authorization with new amount or details.
    /// </summary>
    /// <param name="request">The payment request containing adjustment details.</param>
    /// <param name="orderId">The order ID of the pre-authorization to adjust.</param>
    /// <returns>A task that represents the asynchronous adjustment operation.
    /// The task result contains the payment response with adjustment status.</returns>
    Task<PaymentResponse> AdjustPreauthorizationAsync(PaymentRequest request, string orderId);
    
    /// <summary>
    /// Completes a pre-authorization and charges the customer for the specified amount.
    /// </summary>
    /// <param name="orderId">The order ID of the pre-authorization to complete.</param>
    /// <param name="amount">The final amount to charge.</param>
    /// <param name="currency">The currency for the charge.</param>
    /// <returns>A task that represents the asynchronous completion operation.
    /// The task result contains the payment response with completion status.</returns>
    Task<PaymentResponse> CompletePreauthorizationAsync(string orderId, decimal amount, string currency);
    
    /// <summary>
    /// Voids a transaction by its unique identifier.
    /// </summary>
    /// <param name="transactionId">The unique identifier of the transaction to void.</param>
    /// <returns>A task that represents the asynchronous void operation.
    /// The task result contains the payment response with void status.</returns>
    Task<PaymentResponse> VoidTransactionAsync(string transactionId);
    
    /// <summary>
    /// Refunds a transaction by its unique identifier, optionally with a specific amount.
    /// </summary>
    /// <param name="transactionId">The unique identifier of the transaction to refund.</param>
    /// <param name="amount">The amount to refund. If null, performs a full refund.</param>
    /// <returns>A task that represents the asynchronous refund operation.
    /// The task result contains the payment response with refund status.</returns>
    Task<PaymentResponse> RefundTransactionAsync(string transactionId, decimal? amount = null);
    
    /// <summary>
    /// Gets a transaction by its unique identifier.
    /// </summary>
    /// <param name="transactionId">The unique identifier of the transaction to retrieve.</param>
    /// <returns>A task that represents the asynchronous get operation.
    /// The task result contains the payment transaction details.</returns>
    Task<PaymentTransaction> GetTransactionAsync(string transactionId);
    
    /// <summary>
    /// Gets a list of transactions based on the specified filters.
    /// </summary>
    /// <param name="filters">Optional filters to apply to the transaction search.</param>
    /// <returns>A task that represents the asynchronous get operation.
    /// The task result contains the collection of payment transactions.</returns>
    Task<IEnumerable<PaymentTransaction>> GetTransactionsAsync(TransactionFilters? filters = null);
    
    /// <summary>
    /// Gets the receipt for a transaction from the payment processor.
    /// </summary>
    /// <param name="transactionId">The unique identifier of the transaction.</param>
    /// <returns>A task that represents the asynchronous receipt retrieval operation.
    /// The task result contains the formatted receipt as a string.</returns>
    Task<string> GetReceiptAsync(string transactionId);
    
    /// <summary>
    /// Gets the available terminals from the payment processor.
    /// </summary>
    /// <returns>A task that represents the asynchronous terminal retrieval operation.
    /// The task result contains the json of available terminals.</returns>
    Task<object> GetTerminalsAsync();
    
    /// <summary>
    /// Gets the available smart terminals from the payment processor.
    /// </summary>
    /// <returns>A task that represents the asynchronous smart terminal retrieval operation.
    /// The task result contains the json of available smart terminals.</returns>
    Task<object> GetSmartTerminalsAsync();
    
    /// <summary>
    /// Posts a webhook to the payment processor for event notifications.
    /// </summary>
    /// <param name="url">The webhook URL to register.</param>
    /// <param name="eventName">The event name to subscribe to (e.g., "transaction.approved").</param>
    /// <returns>A task that represents the asynchronous webhook posting operation.
    /// The task result contains the webhook response from the processor.</returns>
    Task<string> PostWebHookAsync(string url, string eventName);
    
    /// <summary>
    /// Gets all configured webhooks from the payment processor.
    /// </summary>
    /// <returns>A task that represents the asynchronous webhook retrieval operation.
    /// The task result contains the list of configured webhooks.</returns>
    Task<string> GetWebHooksAsync();
    
    /// <summary>
    /// Deletes a webhook from the payment processor.
    /// </summary>
    /// <param name="webhookId">The unique identifier of the webhook to delete.</param>
    /// <returns>A task that represents the asynchronous webhook deletion operation.
    /// The task result contains the deletion response from the processor.</returns>
    Task<string> DeleteWebHookAsync(string webhookId);
    
    /// <summary>
    /// Tests the connection to the payment provider.
    /// </summary>
    /// <returns>A task that represents the asynchronous connection test operation.
    /// The task result contains the connection test response from the processor.</returns>
    Task<bool> TestConnectionAsync();
    
    /// <summary>
    /// Adjusts a settled transaction to fix tips or taxes.
    /// </summary>
    /// <param name="transactionId">The unique identifier of the transaction to adjust.</param>
    /// <param name="newAmount">The new transaction amount.</param>
    /// <param name="invoiceNumber">Optional new invoice number.</param>
    /// <returns>A task that represents the asynchronous transaction adjustment operation.
    /// The task result contains the payment response with adjustment status.</returns>
    Task<PaymentResponse> AdjustTransactionAsync(string transactionId, decimal newAmount, string? invoiceNumber = null);
    
    /// <summary>
    /// Gets all customers from the payment provider.
    /// </summary>
    /// <param name="limit">Maximum number of customers to return (default: 50)</param>
    /// <param name="offset">Number of customers to skip (default: 0)</param>
    /// <returns>A task that represents the asynchronous customer retrieval operation.
    /// The task result contains the collection of payment customers.</returns>
    Task<IEnumerable<PaymentCustomer>> GetCustomersAsync(int limit = 50, int offset = 0);
    
    /// <summary>
    /// Creates a new customer in the payment provider.
    /// </summary>
    /// <param name="customer">The customer to create.</param>
    /// <returns>A task that represents the asynchronous customer creation operation.
    /// The task result contains the created customer with provider-specific ID.</returns>
    Task<PaymentCustomer> CreateCustomerAsync(PaymentCustomer customer);
    
    /// <summary>
    /// Gets all vaults (payment methods) for a specific customer.
    /// </summary>
    /// <param name="customerId">The customer ID</param>
    /// <returns>A task that represents the asynchronous vault retrieval operation.
    /// The task result contains the collection of payment vaults.</returns>
    Task<IEnumerable<PaymentVault>> GetCustomerVaultsAsync(string customerId);
    
    /// <summary>
    /// Creates a new vault for a customer.
    /// </summary>
    /// <param name="customerId">The customer ID</param>
    /// <param name="vault">The vault to create</param>
    /// <returns>A task that represents the asynchronous vault creation operation.
    /// The task result contains the created vault with provider-specific ID.</returns>
    Task<PaymentVault> CreateCustomerVaultAsync(string customerId, PaymentVault vault);
    
    /// <summary>
    /// Charges a vault (payment method) for the specified amount.
    /// </summary>
    /// <param name="vaultId">The vault ID</param>
    /// <param name="amount">The amount to charge</param>
    /// <param name="invoiceNumber">Optional invoice number</param>
    /// <returns>A task that represents the asynchronous charge operation.
    /// The task result contains the payment response with transaction status.</returns>
    Task<PaymentResponse> ChargeVaultAsync(string vaultId, decimal amount, string? invoiceNumber = null);
    
    /// <summary>
    /// Updates a transaction status in the payment provider.
    /// </summary>
    /// <param name="transactionId">The transaction ID to update.</param>
    /// <param name="status">The new payment status (e.g., Approved, Declined, Error, Pending, Voided, Refunded, Cancelled, Processing, PartialRefund).</param>
    /// <returns>A task that represents the asynchronous transaction status update operation.
    /// The task result contains the payment response with update status.</returns>
    Task<PaymentResponse> UpdateTransactionStatusAsync(string transactionId, string status);
    
    /// <summary>
    /// Creates a subscription for a customer with a specific price/plan.
    /// </summary>
    /// <param name="customerId">The customer ID to create the subscription for.</param>
    /// <param name="priceId">The price ID or plan ID for the subscription.</param>
    /// <param name="metadata">Optional metadata to attach to the subscription.</param>
    /// <returns>A task that represents the asynchronous subscription creation operation.
    /// The task result contains the payment response with subscription details.</returns>
    Task<PaymentResponse> CreateSubscriptionAsync(string customerId, string priceId, Dictionary<string, string>? metadata = null);
    /// <summary>
    /// Cancels a subscription by its unique identifier.
    /// </summary>
    /// <param name="subscriptionId">The unique identifier of the subscription to cancel.</param>
    /// <returns>A task that represents the asynchronous subscription cancellation operation.
    /// The task result contains the payment response with cancellation status.</returns>
    Task<PaymentResponse> CancelSubscriptionAsync(string subscriptionId);
    /// <summary>
    /// Gets a subscription by its unique identifier.
    /// </summary>
    /// <param name="subscriptionId">The unique identifier of the subscription to retrieve.</param>
    /// <returns>A task that represents the asynchronous subscription retrieval operation.
    /// The task result contains the payment response with subscription details.</returns>
    Task<PaymentResponse> GetSubscriptionAsync(string subscriptionId);
}
