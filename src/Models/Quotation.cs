/*
 * Plain data record for one quotation: business and customer details, dates, line items, terms and
 * the four money totals. Every member has a public setter, so System.Text.Json can write it out
 * and read it back in full.
 */
using System.Collections.ObjectModel;

namespace Quotation_Generator.Models;

/// <summary>
/// One customer quotation as exported to PDF; it travels inside the PDF as JSON so an import can
/// restore it.
/// </summary>
public class Quotation
{
    public string BusinessName { get; set; } = string.Empty;
    public string BusinessTagline { get; set; } = string.Empty;
    public string BusinessAddress { get; set; } = string.Empty;
    public string BusinessPhone { get; set; } = string.Empty;
    public string BusinessEmail { get; set; } = string.Empty;
    public string BusinessWebsite { get; set; } = string.Empty;
    public string BusinessGstin { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;

    public string QuotationNumber { get; set; } = string.Empty;
    /// <summary>
    /// An unset date stays at DateTime.MinValue, and that is the value that gets serialized.
    /// </summary>
    public DateTime QuotationDate { get; set; }
    public DateTime ValidUpto { get; set; }
    public string Reference { get; set; } = string.Empty;

    public ObservableCollection<QuotationItem> Items { get; set; } = new ObservableCollection<QuotationItem>();

    public string TermsAndConditions { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// The totals are stored, not derived: nothing here recomputes them from Items, so whoever
    /// fills the quotation must keep them consistent.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrandTotal { get; set; }
}
