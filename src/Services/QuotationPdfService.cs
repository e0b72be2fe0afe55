using System;
using System.Text.Json;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Quotation_Generator.Models;
using Quotation_Generator.Services.Templates;

namespace Quotation_Generator.Services;

/// <summary>
/// Writes a quotation as a PDF in the chosen template. The quotation itself travels in the PDF's
/// Keywords entry, behind QuotationDataMarker, so PdfQuotationImportService can read it back.
/// </summary>
public class QuotationPdfService
{
    /// <summary>
    /// Starts the Keywords entry of every PDF this application writes; a PDF without it was made
    /// elsewhere.
    /// </summary>
    public const string QuotationDataMarker = "QuotationGenerator.Quotation:";

    private readonly BusinessProfileService _businessProfileService;

    public QuotationPdfService(BusinessProfileService businessProfileService)
    {
        _businessProfileService = businessProfileService ?? throw new ArgumentNullException(nameof(businessProfileService));
    }

    /// <summary>
    /// The saved profile supplies the watermark and the images; an image path that is not set
    /// reads as null, and the template leaves that image out.
    /// </summary>
    public void GeneratePdf(Quotation quotation, string outputPath, string templateId)
    {
        var profile = _businessProfileService.Load();
        var context = new PdfContext(
            quotation,
            profile,
            _businessProfileService.ReadAssetBytes(profile.LogoPath),
            _businessProfileService.ReadAssetBytes(profile.SignaturePath),
            _businessProfileService.ReadAssetBytes(profile.StampPath));
        var template = QuotationTemplates.Find(templateId);

        Document.Create(document => document.Page(page => template.Compose(page, context)))
            .WithMetadata(CreateMetadata(quotation))
            .GeneratePdf(outputPath);
    }

    /// <summary>
    /// The quotation as System.Text.Json, so the computed amounts that QuotationItem marks
    /// JsonIgnore are left out and recomputed on import.
    /// </summary>
    public static DocumentMetadata CreateMetadata(Quotation quotation) => new DocumentMetadata
    {
        Keywords = QuotationDataMarker + JsonSerializer.Serialize(quotation)
    };
}
