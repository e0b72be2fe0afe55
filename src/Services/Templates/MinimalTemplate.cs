/*
 * Lays out a quotation as an A4 QuestPDF page with white backgrounds and thin rules. ComposePage
 * reads everything it needs from the PdfContext, which carries the quotation, the optional logo
 * and the terms already parsed. It builds a header, a content column and a footer. The items
 * table, contact lines, terms, totals, signature and footer come from PdfKit, and this class only
 * passes in colours, font sizes and flags. The Meta helper stacks each label above its value in
 * the right-hand column of the parties row.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Quotation_Generator.Services.Templates;

/// <summary>Modern Minimal: pure-white page, thin slate rules, calibrated spacing and no filled boxes.</summary>
public sealed class MinimalTemplate : QuotationPdfTemplate
{
    /// <summary>
    /// Accent is passed into every PdfKit call that takes one, and also colours the title and the
    /// rule under the header.
    /// </summary>
    private const string Accent = "#0F172A";
    /// <summary>
    /// Line colours the table hairlines, the totals rules and the footer.
    /// </summary>
    private const string Line = "#E2E8F0";

    public override string Id => "minimal";
    public override string Name => "Modern Minimal";
    public override string Description => "Clean white page with thin rules and no filled boxes. Light and print-friendly.";

    /// <summary>
    /// The initializer runs once per instance, so the eleven blocks are built one time rather than
    /// on each read.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } = new SketchBlock[]
    {
        new SketchBlock(8, 8, 30, 5, "#0F172A"),
        new SketchBlock(62, 8, 30, 8, "#0F172A"),
        new SketchBlock(8, 20, 84, 1, "#0F172A"),
        new SketchBlock(8, 28, 40, 14, "#E2E8F0"),
        new SketchBlock(60, 28, 32, 14, "#E2E8F0"),
        new SketchBlock(8, 52, 84, 2, "#0F172A"),
        new SketchBlock(8, 58, 84, 1, "#CBD5E1"),
        new SketchBlock(8, 65, 84, 1, "#CBD5E1"),
        new SketchBlock(8, 72, 84, 1, "#CBD5E1"),
        new SketchBlock(60, 82, 32, 12, "#E2E8F0"),
        new SketchBlock(8, 100, 44, 18, "#F1F5F9")
    };

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;

        page.Size(PageSizes.A4);
        page.Margin(40);
        page.PageColor(White);
        page.DefaultTextStyle(x => x.FontSize(9).FontColor(Ink));

        page.Header().Column(header =>
        {
            header.Item().Row(row =>
            {
                // Without a logo, both the 54-point slot and the 12-point gap are skipped, so the
                // business name starts at the left margin.
                if (context.Logo != null)
                {
                    // FitArea scales the image to fit the 54×54 box, and WithRasterDpi sets the
                    // resolution it is rasterized at.
                    row.ConstantItem(54).Height(54).AlignMiddle().Image(context.Logo).FitArea().WithRasterDpi(144);
                    row.ConstantItem(12);
                }

                // This column takes whatever width is left after the constant items, which is the
                // logo slot, the gap and the 160-point title column.
                row.RelativeItem().Column(name =>
                {
                    name.Item().Text(quotation.BusinessName).Bold().FontSize(17);
                    // A null, empty or whitespace tagline adds no row, so no blank line is left
                    // under the name.
                    if (!string.IsNullOrWhiteSpace(quotation.BusinessTagline))
                        name.Item().Text(quotation.BusinessTagline).FontSize(8.5f).FontColor(Muted);
                });

                row.ConstantItem(160).Column(title =>
                {
                    title.Item().AlignRight().Text("QUOTATION").Bold().FontSize(22).FontColor(Accent);
                    title.Item().AlignRight().Text(quotation.QuotationNumber).FontSize(9).FontColor(Muted);
                });
            });
            // The 1.5-point-tall item filled with Accent draws the rule under the header, and
            // PaddingTop(10) separates it from the text above.
            header.Item().PaddingTop(10).Height(1.5f).Background(Accent);
        });

        page.Content().PaddingTop(16).Column(column =>
        {
            column.Spacing(16);

            column.Item().Row(row =>
            {
                // With the margins and two 16-point gaps removed, the width is split 1.5 : 1.5 :
                // 1. For about 483 points, that gives roughly 181, 181 and 121.
                row.RelativeItem(1.5f).Column(from =>
                {
                    from.Item().Text("FROM").FontSize(7).Bold().FontColor(Muted);
                    from.Item().PaddingTop(3).Text(PdfKit.WithLineOneComma(quotation.BusinessAddress));
                    PdfKit.ContactLines(from, quotation.BusinessPhone, PdfKit.BusinessOthers(quotation), 9f, Muted, Black, false, false, false, null);
                    // The GSTIN line is drawn only when a value is present.
                    if (!string.IsNullOrWhiteSpace(quotation.BusinessGstin))
                        from.Item().Text("GSTIN: " + quotation.BusinessGstin).FontColor(Muted);
                });

                row.ConstantItem(16);

                row.RelativeItem(1.5f).Column(to =>
                {
                    to.Item().Text("BILLED TO").FontSize(7).Bold().FontColor(Muted);
                    to.Item().PaddingTop(3).Text(quotation.CustomerName).Bold().FontSize(11);
                    to.Item().Text(PdfKit.WithLineOneComma(quotation.CustomerAddress));
                    // This call matches the FROM block except that its first bool argument is
                    // true.
                    PdfKit.ContactLines(to, quotation.CustomerPhone, PdfKit.CustomerOthers(quotation), 9f, Muted, Black, true, false, false, null);
                });

                row.ConstantItem(16);

                row.RelativeItem().Column(meta =>
                {
                    Meta(meta, "QUOTATION NO.", quotation.QuotationNumber);
                    Meta(meta, "DATE", PdfKit.Date(quotation.QuotationDate));
                    Meta(meta, "VALID UPTO", PdfKit.Date(quotation.ValidUpto));
                });
            });

            // Minimal owns its table look: white-on-white with hairlines only
            column.Item().Element(container => PdfKit.ItemsTable(container, quotation, new TableStyle
            {
                HeaderBackground = White,
                HeaderForeground = Accent,
                RowBackground = White,
                AltRowBackground = White,
                LineColor = Line,
                Lines = TableLines.Horizontal,
                BodyFontSize = 10.5f,
                CellPadding = 8
            }));

            column.Item().Row(row =>
            {
                row.RelativeItem().Column(left =>
                {
                    left.Spacing(3);

                    // The heading is drawn only when parsing found at least one term, so an empty
                    // terms field leaves no orphan title.
                    if (context.Terms.Count > 0)
                    {
                        left.Item().Text("TERMS & CONDITIONS").FontSize(7.5f).Bold().FontColor(Muted);
                        PdfKit.TermsList(left, context.Terms, Accent, 7.5f);
                    }

                    if (!string.IsNullOrWhiteSpace(quotation.Notes))
                        left.Item().PaddingTop(6).Text(text =>
                        {
                            text.Span("Notes: ").Bold();
                            text.Span(quotation.Notes);
                        });
                });

                row.ConstantItem(24);

                // The totals column is fixed at 220 points. After the 24-point gap, the terms
                // column gets the rest, about 515 − 244 = 271 points.
                row.ConstantItem(220).Column(right =>
                {
                    PdfKit.TotalsLines(right, context, Muted, Line, Accent, 9f);
                    // The signature comes after the totals in this column, so it is drawn below
                    // them.
                    PdfKit.SignatureBlock(right, context, Accent, 120f);
                });
            });
        });

        page.Footer().Element(container => PdfKit.PageFooter(container, Line, Accent, true));
    }

    /// <summary>
    /// PaddingBottom(5) spaces one label/value pair from the next.
    /// </summary>
    private static void Meta(ColumnDescriptor column, string label, string value)
    {
        column.Item().PaddingBottom(5).Column(meta =>
        {
            meta.Item().Text(label).FontSize(7).Bold().FontColor(Muted);
            meta.Item().Text(value).Bold().FontSize(10);
        });
    }
}
