/*
 * Three states of a payment request: pending, approved or rejected.
 */
namespace Quotation_Generator.Models
{
    public enum PaymentRequestStatus
    {
        Pending,
        Approved,
        Rejected
    }
}
