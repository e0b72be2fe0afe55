using System;
using System.Text.Json;
using PdfSharpCore.Pdf.IO;
using Quotation_Generator.Models;

namespace Quotation_Generator.Services;

/// <summary>
/// Reads back the quotation that QuotationPdfService stored in a PDF's metadata.
/// </summary>
public class PdfQuotationImportService
{
    /// <summary>
    /// Returns null for a PDF that carries no quotation of this application, or whose quotation
    /// does not parse. A file that is not a PDF at all throws from the reader.
    /// </summary>
    public Quotation? Import(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.InformationOnly);
        var keywords = document.Info.Keywords ?? string.Empty;
        if (!keywords.StartsWith(QuotationPdfService.QuotationDataMarker, StringComparison.Ordinal))
            return null;

        try
        {
            return JsonSerializer.Deserialize<Quotation>(keywords[QuotationPdfService.QuotationDataMarker.Length..]);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
