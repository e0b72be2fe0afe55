using Quotation_Generator.Models;

namespace Quotation_Generator.Services.Templates;

/// <summary>Everything a PDF template needs, resolved once so templates stay pure renderers.</summary>
public sealed class PdfContext
{
    /// <summary>
    /// Terms and the taxable amount are worked out here once, so every template renders the same
    /// figures.
    /// </summary>
    public PdfContext(Quotation quotation, BusinessProfile profile, byte[]? logo, byte[]? signature, byte[]? stamp)
    {
        // Quotation and profile are required and throw when null; logo, signature and stamp may be
        // null.
        Quotation = quotation ?? throw new ArgumentNullException(nameof(quotation));
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        Logo = logo;
        Signature = signature;
        Stamp = stamp;
        Terms = PdfKit.ParseTerms(quotation.TermsAndConditions);
        // This is clamped at zero so a discount larger than the subtotal never gives negative tax.
        // For example, subtotal 1000 with discount 1200 gives 0.
        TaxableAmount = Math.Max(0m, quotation.Subtotal - quotation.DiscountAmount);
    }

    public Quotation Quotation { get; }
    public BusinessProfile Profile { get; }
    public byte[]? Logo { get; }
    public byte[]? Signature { get; }
    public byte[]? Stamp { get; }

    /// <summary>Terms split into number + text so templates can style the two parts distinctly.</summary>
    public IReadOnlyList<(string Number, string Text)> Terms { get; }

    /// <summary>Amount GST is computed on (subtotal less invoice-level discount).</summary>
    public decimal TaxableAmount { get; }

    /// <summary>Trimmed watermark text; empty when disabled.</summary>
    public string WatermarkText => Profile.WatermarkText?.Trim() ?? string.Empty;
}
