/*
 * Round-trips quotation data through PDF metadata. A one-page QuestPDF document is written with
 * the metadata from QuotationPdfService.CreateMetadata. PdfQuotationImportService.Import then
 * either rebuilds the quotation or returns null. Each test instance writes to its own temporary
 * file, which Dispose deletes.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Quotation_Generator.Models;
using Quotation_Generator.Services;
using Xunit;

namespace QuotationGenerator.Tests;

/// <summary>
/// The inputs are written with the Document and metadata calls that the export makes; the
/// templates themselves cannot render on Linux (see shared/NOTES.md).
/// </summary>
public class PdfQuotationImportServiceTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"quotation-{Guid.NewGuid():N}.pdf");

    /// <summary>
    /// File.Delete does not throw for a missing file, so a test that never wrote the PDF still
    /// disposes cleanly.
    /// </summary>
    public void Dispose() => File.Delete(_path);

    private void WritePdf(DocumentMetadata? metadata)
    {
        var document = Document.Create(container => container.Page(page => page.Content().Text("Quotation")));
        if (metadata is not null)
            document = document.WithMetadata(metadata);
        document.GeneratePdf(_path);
    }

    [Fact]
    public void ExportedQuotationComesBackWhole()
    {
        var quotation = new Quotation
        {
            BusinessName = "Sharma Electricals",
            CustomerName = "Ravi Kumar",
            CustomerAddress = "45 Park Street\nKolkata",
            QuotationNumber = "QT-0042",
            QuotationDate = new DateTime(2026, 12, 14),
            ValidUpto = new DateTime(2026, 12, 29),
            Reference = "Phone enquiry",
            TermsAndConditions = "1. Prices in ₹.",
            Notes = "Delivery within 7 days.",
            Items =
            {
                new QuotationItem { SlNo = 1, Description = "LED panel 18W", Quantity = "2 Nos", UnitPrice = 149.99m, TaxPercent = 18m, Discount = 10m },
                new QuotationItem { SlNo = 2, Description = "Copper wire", Quantity = "1,000 m", UnitPrice = 1.25m, TaxPercent = 5m },
            },
            GrandTotal = 1654.68m
        };
        // The page itself shows only the word Quotation, so everything asserted below must come
        // back from the metadata.
        WritePdf(QuotationPdfService.CreateMetadata(quotation));

        var imported = new PdfQuotationImportService().Import(_path);

        Assert.NotNull(imported);
        Assert.Equal("Ravi Kumar", imported.CustomerName);
        Assert.Equal("45 Park Street\nKolkata", imported.CustomerAddress);
        Assert.Equal("QT-0042", imported.QuotationNumber);
        Assert.Equal(new DateTime(2026, 12, 29), imported.ValidUpto);
        Assert.Equal("Phone enquiry", imported.Reference);
        Assert.Equal("1. Prices in ₹.", imported.TermsAndConditions);
        Assert.Equal("Delivery within 7 days.", imported.Notes);
        // The grand total equals the sum of the two line amounts below: 342.18 + 1312.50 =
        // 1654.68.
        Assert.Equal(1654.68m, imported.GrandTotal);
        Assert.Collection(imported.Items,
            first =>
            {
                Assert.Equal("LED panel 18W", first.Description);
                Assert.Equal("2 Nos", first.Quantity);
                // 2 x 149.99 = 299.98, less the discount of 10 gives 289.98, and adding 18% tax of
                // 52.20 gives 342.18.
                Assert.Equal(342.18m, first.Amount);
            },
            second =>
            {
                Assert.Equal(2, second.SlNo);
                Assert.Equal("1,000 m", second.Quantity);
                // The quantity text "1,000 m" reads as one thousand: 1,000 x 1.25 = 1250, and
                // adding 5% tax of 62.50 gives 1312.50.
                Assert.Equal(1312.50m, second.Amount);
            });
    }

    [Fact]
    public void PdfWithoutQuotationDataOrWithADamagedOneGivesNull()
    {
        var service = new PdfQuotationImportService();

        WritePdf(null);
        Assert.Null(service.Import(_path));

        // Keywords without the quotation marker are ignored.
        WritePdf(new DocumentMetadata { Keywords = "invoice, 2026" });
        Assert.Null(service.Import(_path));

        // The marker followed by truncated JSON also gives null rather than an exception.
        WritePdf(new DocumentMetadata { Keywords = QuotationPdfService.QuotationDataMarker + "{\"CustomerName\": \"Ravi" });
        Assert.Null(service.Import(_path));
    }
}
