/*
 * Charge request data with init-only properties, set once in an object initializer and fixed
 * afterwards.
 */
namespace BRIBERIX.Core.Models.Finance.PayJunctionApiModels;

public class PJRequestChargeRecordModel
{
    public string SmartTerminalId { get; init; }
    public string TerminalId { get; init; }
    public double Amount { get; init; }
    public string InvoiceNumber { get; init; }
    public string CallbackUrl { get; init; }
}
