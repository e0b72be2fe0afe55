namespace Quotation_Generator.Models;

/// <summary>
/// A ₹30 subscription payment sent for the owner's verification, as listed in the wallet window.
/// </summary>
public class SubscriptionPaymentRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Remarks { get; set; } = string.Empty;
    public string UtrOrTransactionId { get; set; } = string.Empty;
    public DateTime SubmittedAt { get; set; }
    public PaymentRequestStatus Status { get; set; }
}
