using BRIBERIX.Core.Finance;
using static Gateways;

public class PaymentServiceTests(Gateways gateways) : IClassFixture<Gateways>
{
    [Theory]
    [InlineData(PaymentProviderType.PayJunction)]
    [InlineData(PaymentProviderType.Fiserv)]
    [InlineData(PaymentProviderType.Stripe)]
    public async Task EachProvider_RunsPaymentsHoldsVoidsRefundsCustomersAndVaults(PaymentProviderType type)
    {
        var service = gateways.Service();
        var sale = await service.ProcessPaymentAsync(Card(25m, "INV-1"), type);
        Assert.True(sale.IsSuccess, sale.Message);
        var hold = await service.CreatePreauthorizationAsync(Card(40m, "INV-2"), type);
        Assert.True(hold.IsSuccess, hold.Message);
        var completed = await service.CompletePreauthorizationAsync(hold.TransactionId!, 35.5m, "USD", type);
        Assert.True(completed.IsSuccess, completed.Message);
        var released = await service.CreatePreauthorizationAsync(Card(10m, "INV-3"), type);
        Assert.True((await service.VoidTransactionAsync(released.TransactionId!, type)).IsSuccess);
        var refund = await service.RefundTransactionAsync(sale.TransactionId!, 5m, type);
        Assert.True(refund.IsSuccess, refund.Message);
        Assert.Equal(35.5m, (await service.GetTransactionsAsync(null, type)).Single(t => t.TransactionId == hold.TransactionId).Amount);
        Assert.Equal(25m, (await service.GetTransactionAsync(sale.TransactionId!, type))!.Amount);

        // Fiserv keeps customers as card profiles: the first card makes the customer.
        var provider = service.GetProvider(type);
        var customerId = type == PaymentProviderType.Fiserv ? "" : (await provider.CreateCustomerAsync(new PaymentCustomer { FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.com" })).CustomerId!;
        if (type != PaymentProviderType.Fiserv) Assert.Contains(await provider.GetCustomersAsync(), c => c.CustomerId == customerId && c.LastName == "Lovelace");
        var vault = await provider.CreateCustomerVaultAsync(customerId, new PaymentVault { CardNumber = "5555555555554444", ExpiryMonth = "11", ExpiryYear = "2031" });
        var stored = Assert.Single(await provider.GetCustomerVaultsAsync(vault.CustomerId!));
        Assert.Equal("4444", stored.LastFour);
        var charge = await provider.ChargeVaultAsync(stored.VaultId!, 12m, "INV-4");
        Assert.True(charge.IsSuccess, charge.Message);
    }

    [Theory]
    [InlineData(PaymentProviderType.PayJunction, "AUTHORIZATION_DECLINED")]
    [InlineData(PaymentProviderType.Fiserv, "AUTHORIZATION_DECLINED")]
    [InlineData(PaymentProviderType.Stripe, "card_declined")]
    public async Task EachProvider_ReportsDeclinesAndRefusedFollowUps(PaymentProviderType type, string declineCode)
    {
        var service = gateways.Service();
        var overLimit = await service.ProcessPaymentAsync(Card(5000m), type);
        Assert.False(overLimit.IsSuccess);
        Assert.Equal(declineCode, overLimit.ErrorCode);
        var sale = await service.ProcessPaymentAsync(Card(20m), type);
        Assert.False((await service.RefundTransactionAsync(sale.TransactionId!, 30m, type)).IsSuccess);
        var hold = await service.CreatePreauthorizationAsync(Card(15m), type);
        Assert.True((await service.VoidTransactionAsync(hold.TransactionId!, type)).IsSuccess);
        Assert.False((await service.CompletePreauthorizationAsync(hold.TransactionId!, 15m, "USD", type)).IsSuccess);
    }

    [Theory]
    [InlineData(PaymentProviderType.PayJunction, "TRANSACTION", "ST-1")]
    [InlineData(PaymentProviderType.Fiserv, "", "C032UQ0001")]
    [InlineData(PaymentProviderType.Stripe, "payment_intent.succeeded", "tmr_1")]
    public async Task EachProvider_ListsItsTerminalsAndKeepsWebHooks(PaymentProviderType type, string eventName, string terminal)
    {
        var service = gateways.Service();
        Assert.Contains(terminal, Newtonsoft.Json.JsonConvert.SerializeObject(await service.GetSmartTerminalsAsync(type)));
        var hook = $"http://127.0.0.1:9/{type}-hook";
        var posted = await service.PostWebHookAsync(hook, eventName, type);
        if (type == PaymentProviderType.Fiserv)
        {
            Assert.Contains("not supported", posted);
            return;
        }
        Assert.Contains(hook, await service.GetWebHooksAsync(type));
        var id = (string)Newtonsoft.Json.Linq.JObject.Parse(posted!)[type == PaymentProviderType.Stripe ? "id" : "webhookId"]!;
        await service.DeleteWebHookAsync(id, type);
        Assert.DoesNotContain(hook, await service.GetWebHooksAsync(type));
    }

    [Fact]
    public async Task StripeSubscriptions_AreActiveOnlyForACustomerWithACard()
    {
        var stripe = gateways.Service().GetProvider(PaymentProviderType.Stripe);
        var customer = await stripe.CreateCustomerAsync(new PaymentCustomer { FirstName = "Grace", LastName = "Hopper" });
        Assert.Equal("SUBSCRIPTION_INCOMPLETE", (await stripe.CreateSubscriptionAsync(customer.CustomerId!, "price_monthly")).ErrorCode);
        await stripe.CreateCustomerVaultAsync(customer.CustomerId!, new PaymentVault { CardNumber = "4242424242424242", ExpiryMonth = "1", ExpiryYear = "2032" });
        var subscription = await stripe.CreateSubscriptionAsync(customer.CustomerId!, "price_monthly");
        Assert.True(subscription.IsSuccess, subscription.Message);
        Assert.True((await stripe.CancelSubscriptionAsync(subscription.TransactionId!)).IsSuccess);
        Assert.Equal("canceled", (await stripe.GetSubscriptionAsync(subscription.TransactionId!)).Status);
    }

    [Fact]
    public async Task WrongCredentials_FailTheConnectionTestOfEveryProvider()
    {
        var service = gateways.Service(("PayJunction:Account:Pass", "wrong"), ("Fiserv:Account:Pass", "wrong"), ("Stripe:SecretKey", "sk_wrong"));
        foreach (var type in service.GetAvailableProviders()) Assert.False(await service.TestConnectionAsync(type), type.ToString());
        Assert.Equal("PAYJUNCTION_API_ERROR", (await service.ProcessPaymentAsync(Card(5m), PaymentProviderType.PayJunction)).ErrorCode);
    }
}
