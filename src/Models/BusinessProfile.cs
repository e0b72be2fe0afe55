namespace Quotation_Generator.Models;

/// <summary>
/// The business details printed on every quotation, stored as JSON by BusinessProfileService.
/// Every value starts empty, so callers can trim without a null check.
/// </summary>
public class BusinessProfile
{
    public string BusinessName { get; set; } = string.Empty;
    public string BusinessTagline { get; set; } = string.Empty;
    public string BusinessAddress { get; set; } = string.Empty;
    public string BusinessPhone { get; set; } = string.Empty;
    public string BusinessEmail { get; set; } = string.Empty;
    public string BusinessWebsite { get; set; } = string.Empty;
    public string BusinessGstin { get; set; } = string.Empty;
    public string QuotationNumberPrefix { get; set; } = string.Empty;
    public string WatermarkText { get; set; } = string.Empty;
    public string DefaultTermsAndConditions { get; set; } = string.Empty;

    /// <summary>
    /// Asset paths are relative to the profile folder, as SaveOptionalAsset returns them.
    /// </summary>
    public string LogoPath { get; set; } = string.Empty;
    public string SignaturePath { get; set; } = string.Empty;
    public string StampPath { get; set; } = string.Empty;
}
