// Part of the payment gateway stand-ins (not a card network): the approval rule the three share.
namespace PaymentGatewaysStandIn;

public static class Cards
{
    /// <summary>Largest amount approved in one transaction.</summary>
    public static decimal Limit { get; set; } = 1000m;

    /// <summary>True when the number passes the Luhn check digit.</summary>
    public static bool Valid(string? number)
    {
        if (string.IsNullOrEmpty(number) || number.Length < 12 || !number.All(char.IsDigit)) return false;
        var sum = 0;
        for (var i = 0; i < number.Length; i++)
        {
            var d = number[number.Length - 1 - i] - '0';
            sum += i % 2 == 1 ? (d * 2 > 9 ? d * 2 - 9 : d * 2) : d;
        }
        return sum % 10 == 0;
    }

    /// <summary>Null when the charge is approved, else why it is declined.</summary>
    public static string? Decline(string? number, string? month, string? year, decimal amount)
    {
        if (!Valid(number)) return "Invalid card number";
        if (!int.TryParse(month, out var m) || m is < 1 or > 12 || !int.TryParse(year, out var y)) return "Invalid expiration date";
        if (new DateTime(y < 100 ? 2000 + y : y, m, 1).AddMonths(1) <= DateTime.UtcNow) return "Expired card";
        if (amount <= 0) return "Invalid amount";
        return amount > Limit ? "Insufficient funds" : null;
    }

    /// <summary>The card brand from the first digit.</summary>
    public static string Brand(string number) => number[0] switch { '3' => "amex", '4' => "visa", '5' => "mastercard", '6' => "discover", _ => "unknown" };
}
