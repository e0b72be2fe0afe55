/*
 * Lays out a quotation as one QuestPDF page, reading from the context's Quotation, Logo and Terms.
 * The header holds an optional logo, the business name with an optional tagline, and a fixed
 * title. The content column stacks four blocks: a filled summary panel, the two party panels side
 * by side, the items table, and a bottom row with terms and notes on the left and totals plus
 * signature on the right. The PdfKit helpers handle formatting and repeated blocks, and Stat adds
 * each summary figure to the panel row.
 */
using Quotation_Generator.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Quotation_Generator.Services.Templates;

/// <summary>Summary first: a green summary panel right under the header, details below.</summary>
public sealed class HeroTemplate : QuotationPdfTemplate
{
    /// <summary>
    /// The colour constants are used by the header, summary panel, party boxes, table style and
    /// footer, so changing one recolours every one of those places.
    /// </summary>
    private const string Green = "#065F46";
    private const string Leaf = "#10B981";
    private const string Pale = "#ECFDF5";
    private const string PaleLine = "#A7F3D0";

    public override string Id => "hero";
    public override string Name => "Summary First";
    public override string Description => "Leads with a big green summary panel (total, number, dates); items and details follow.";

    /// <summary>
    /// The block list is fixed and is built once per instance, because it is a get-only property
    /// with an initializer.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } =
    [
        new(8, 8, 36, 5, "#065F46"),
        new(64, 8, 28, 5, "#10B981"),
        new(8, 18, 84, 26, "#065F46"),
        new(12, 24, 30, 10, "#FFFFFF"),
        new(48, 24, 14, 6, "#A7F3D0"),
        new(66, 24, 14, 6, "#A7F3D0"),
        new(8, 50, 40, 12, "#ECFDF5"),
        new(52, 50, 40, 12, "#ECFDF5"),
        new(8, 68, 84, 4, "#D1FAE5"),
        new(8, 75, 84, 1, "#A7F3D0"),
        new(8, 81, 84, 1, "#A7F3D0"),
        new(8, 87, 84, 1, "#A7F3D0"),
        new(52, 96, 40, 18, "#ECFDF5"),
        new(8, 96, 40, 20, "#F1F5F9"),
    ];

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;

        page.Size(PageSizes.A4);
        page.Margin(30);
        page.PageColor(White);
        page.DefaultTextStyle(style => style.FontSize(9).FontColor(Ink));

        page.Header().Row(row =>
        {
            // With no logo, both the 48-wide image cell and the 10-wide spacer are left out, so
            // the name column starts at the left edge.
            if (context.Logo is not null)
            {
                // FitArea scales the image into the 48 by 48 box and keeps its aspect ratio, and
                // WithRasterDpi sets the resolution used when the image is rasterized.
                row.ConstantItem(48).Height(48).AlignMiddle().Image(context.Logo).FitArea().WithRasterDpi(144);
                row.ConstantItem(10);
            }

            row.RelativeItem().AlignMiddle().Column(name =>
            {
                name.Item().Text(quotation.BusinessName).FontSize(14).Bold().FontColor(Green);
                // A tagline that is null, empty or only whitespace adds no line.
                if (!string.IsNullOrWhiteSpace(quotation.BusinessTagline))
                {
                    name.Item().Text(quotation.BusinessTagline).FontSize(8.5f).Italic().FontColor(Muted);
                }
            });

            // The title cell has a fixed width of 120, and the name column takes whatever width
            // remains in the row.
            row.ConstantItem(120).AlignMiddle().AlignRight().Text("QUOTATION").FontSize(16).Bold().FontColor(Leaf);
        });

        page.Content().PaddingTop(12).Column(column =>
        {
            column.Spacing(12);

            // Prominent summary panel.
            column.Item().Background(Green).Padding(14).Row(row =>
            {
                // The weights are relative, so the total (1.8) and the three Stat items (1 each)
                // share 4.8 units, which gives the total 1.8/4.8 = 37.5% of the panel's inner
                // width.
                row.RelativeItem(1.8f).Column(total =>
                {
                    total.Item().Text("GRAND TOTAL").FontSize(8).Bold().FontColor(PaleLine);
                    total.Item().Text(PdfKit.Money(quotation.GrandTotal)).FontSize(24).Bold().FontColor(White);
                });

                // The order of these calls sets the left-to-right order of the figures.
                Stat(row, "QUOTATION NO.", quotation.QuotationNumber);
                Stat(row, "DATE", PdfKit.Date(quotation.QuotationDate));
                Stat(row, "VALID UPTO", PdfKit.Date(quotation.ValidUpto));
            });

            // From / To.
            column.Item().Row(row =>
            {
                row.RelativeItem().BorderTop(2).BorderColor(Leaf).Background(Pale).Padding(8).Column(prepared =>
                {
                    prepared.Item().Text("PREPARED FOR").FontSize(7.5f).Bold().FontColor(Green);
                    prepared.Item().Text(quotation.CustomerName).FontSize(11).Bold();
                    prepared.Item().Text(PdfKit.WithLineOneComma(quotation.CustomerAddress));
                    // Both panels use the same contact helper and differ only in the phone, the
                    // other contacts and the final flag.
                    PdfKit.ContactLines(prepared, quotation.CustomerPhone, PdfKit.CustomerOthers(quotation), 9, Muted, Black, true);
                });

                // This is a fixed 12-wide gutter, and the two relative panels split the rest of
                // the width equally.
                row.ConstantItem(12);

                row.RelativeItem().BorderTop(2).BorderColor(Leaf).Background(Pale).Padding(8).Column(prepared =>
                {
                    prepared.Item().Text("PREPARED BY").FontSize(7.5f).Bold().FontColor(Green);
                    prepared.Item().Text(PdfKit.WithLineOneComma(quotation.BusinessAddress));
                    PdfKit.ContactLines(prepared, quotation.BusinessPhone, PdfKit.BusinessOthers(quotation), 9, Muted, Black, false);

                    // The GSTIN line appears only when the value is not blank.
                    if (!string.IsNullOrWhiteSpace(quotation.BusinessGstin))
                    {
                        prepared.Item().Text("GSTIN: " + quotation.BusinessGstin).Bold();
                    }
                });
            });

            // RowBackground and AltRowBackground are both White, so body rows have no banding and
            // only horizontal lines separate them.
            column.Item().Element(container => PdfKit.ItemsTable(container, quotation, new TableStyle
            {
                HeaderBackground = "#D1FAE5",
                HeaderForeground = Green,
                RowBackground = White,
                AltRowBackground = White,
                LineColor = PaleLine,
                Lines = TableLines.Horizontal,
                BodyFontSize = 10.5f,
                CellPadding = 7,
            }));

            column.Item().Row(row =>
            {
                row.RelativeItem().Column(left =>
                {
                    left.Spacing(3);
                    // The heading and list appear only when there is at least one term, so an
                    // empty list shows just the notes, if any.
                    if (context.Terms.Count > 0)
                    {
                        left.Item().Text("TERMS & CONDITIONS").FontSize(8).Bold().FontColor(Green);
                        PdfKit.TermsList(left, context.Terms, Leaf, 7.4f);
                    }

                    if (!string.IsNullOrWhiteSpace(quotation.Notes))
                    {
                        // The label and the notes go into one text block, so the notes wrap on the
                        // same line as the bold label.
                        left.Item().PaddingTop(4).Text(text =>
                        {
                            text.Span("Notes: ").Bold().FontColor(Green);
                            text.Span(quotation.Notes);
                        });
                    }
                });

                row.ConstantItem(20);

                // The right column has a fixed width of 210 after a 20-wide gutter, and the left
                // column takes the rest.
                row.ConstantItem(210).Column(right =>
                {
                    // The totals come first, with the signature block below them in the same
                    // column.
                    PdfKit.TotalsLines(right, context, Muted, PaleLine, Green, 9);
                    PdfKit.SignatureBlock(right, context, Green, 120);
                });
            });
        });

        page.Footer().Element(container => PdfKit.PageFooter(container, PaleLine, Green));
    }

    /// <summary>
    /// Adds one equal-weight column with a left rule, showing a small label above its value.
    /// </summary>
    private static void Stat(RowDescriptor row, string label, string value)
    {
        row.RelativeItem().BorderLeft(1).BorderColor(Leaf).PaddingLeft(10).AlignMiddle().Column(stat =>
        {
            stat.Item().Text(label).FontSize(7).Bold().FontColor(PaleLine);
            stat.Item().Text(value).FontSize(10).Bold().FontColor(White);
        });
    }
}
