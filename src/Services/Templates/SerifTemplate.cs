/*
 * Builds a formal A4 quotation PDF with QuestPDF from the quotation, logo and terms held in the
 * PdfContext. The page has three parts. The header shows a centred logo, the business name,
 * tagline, address and contacts, then a gold double rule. The content shows a ruled title,
 * customer and reference details, the items table, and a lower row with terms and notes beside the
 * totals and signature. The footer comes from PdfKit. Sketch is a fixed list of SketchBlock values
 * drawn in the same palette.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Quotation_Generator.Models;

namespace Quotation_Generator.Services.Templates;

public sealed class SerifTemplate : QuotationPdfTemplate
{
    /// <summary>
    /// The palette constants are shared by the header, the meta rows, the table style and Sketch;
    /// Rule is the thin separator colour.
    /// </summary>
    private const string Gold = "#A16207";
    private const string Dark = "#292524";
    private const string Paper = "#FFFEFA";
    private const string Rule = "#D6D3D1";

    public override string Id => "serif";
    public override string Name => "Elegant Serif";
    public override string Description => "Centred letterhead with gold double rules and italic accents; a formal, traditional look.";

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;

        page.Size(PageSizes.A4);
        page.Margin(40);
        page.PageColor(Paper);
        page.DefaultTextStyle(style => style.FontSize(10).FontColor(Dark));

        page.Header().Column(header =>
        {
            header.Spacing(2);
            // The logo is optional. FitArea scales it inside a 46-point-high centred box and keeps
            // its aspect ratio.
            if (context.Logo is not null)
            {
                header.Item().AlignCenter().Height(46).Image(context.Logo).FitArea().WithRasterDpi(144);
            }

            header.Item().PaddingTop(4).AlignCenter().Text(quotation.BusinessName.ToUpperInvariant()).FontSize(18).Bold();
            if (!string.IsNullOrWhiteSpace(quotation.BusinessTagline))
            {
                header.Item().AlignCenter().Text(quotation.BusinessTagline).FontSize(10).Italic().FontColor("#57534E");
            }

            // Newlines are replaced with spaces, so the address prints on one centred line after
            // PdfKit.WithLineOneComma has formatted it.
            header.Item().AlignCenter().Text(PdfKit.WithLineOneComma(quotation.BusinessAddress).Replace("\n", " ")).FontSize(9);
            // The list returned by BusinessOthers is extended in place. The GSTIN is added only
            // when it is not blank.
            var otherParts = PdfKit.BusinessOthers(quotation);
            if (!string.IsNullOrWhiteSpace(quotation.BusinessGstin))
            {
                otherParts.Add($"GSTIN: {quotation.BusinessGstin}");
            }

            PdfKit.ContactLines(header, quotation.BusinessPhone, otherParts, 8.5f, "#57534E", Black, true, true);

            // The two gold bars are 1.5 and 0.6 points thick with 2 points between them, which
            // gives the double rule its thick-over-thin look.
            header.Item().PaddingTop(6).Height(1.5f).Background(Gold);
            header.Item().PaddingTop(2).Height(0.6f).Background(Gold);
        });

        var content = page.Content().PaddingTop(10);
        // When there are 12 or fewer items, the whole content is scaled down to fit one page. With
        // 13 or more items it is not scaled and flows onto more pages as usual.
        if (quotation.Items.Count <= 12)
        {
            content = content.ScaleToFit();
        }
        content.Column(column =>
        {
            column.Spacing(10);

            column.Item().Row(row =>
            {
                // The 7-point top padding drops each thin rule towards the middle of the 15-point
                // title, so the rules flank the word.
                row.RelativeItem().PaddingTop(7).Height(0.6f).Background(Rule);
                row.ConstantItem(150).AlignCenter().Text("QUOTATION").FontSize(15).Bold().FontColor(Gold);
                row.RelativeItem().PaddingTop(7).Height(0.6f).Background(Rule);
            });

            column.Item().Row(row =>
            {
                row.RelativeItem().Column(to =>
                {
                    to.Item().Text("Quotation for").Italic().FontColor(Gold);
                    to.Item().Text(quotation.CustomerName).FontSize(12).Bold();
                    to.Item().Text(PdfKit.WithLineOneComma(quotation.CustomerAddress));
                    PdfKit.ContactLines(to, quotation.CustomerPhone, PdfKit.CustomerOthers(quotation), 9, Dark, Black, true, false);
                });

                // The reference details take a fixed 190-point column. Each value is right-aligned
                // in 95 points, leaving the label the rest.
                row.ConstantItem(190).Column(meta =>
                {
                    MetaRow(meta, "Quotation No.", quotation.QuotationNumber);
                    MetaRow(meta, "Date", PdfKit.Date(quotation.QuotationDate));
                    MetaRow(meta, "Valid Upto", PdfKit.Date(quotation.ValidUpto));
                });
            });

            column.Item().Element(container => PdfKit.ItemsTable(container, quotation, new TableStyle
            {
                HeaderBackground = Paper,
                HeaderForeground = Dark,
                RowBackground = Paper,
                AltRowBackground = "#F5F5F4",
                LineColor = Rule,
                Lines = TableLines.Horizontal,
                HeaderFontSize = 8.5f,
                BodyFontSize = 11,
                CellPadding = 5
            }));

            column.Item().Row(row =>
            {
                row.RelativeItem().Column(left =>
                {
                    left.Spacing(3);
                    // The terms heading is drawn only when there is at least one term, so it never
                    // appears above an empty list.
                    if (context.Terms.Count > 0)
                    {
                        left.Item().Text("Terms & Conditions").Bold().Italic().FontSize(11).FontColor(Gold);
                        PdfKit.TermsList(left, context.Terms, Gold, 8);
                    }

                    if (!string.IsNullOrWhiteSpace(quotation.Notes))
                    {
                        left.Item().PaddingTop(4).Text(text =>
                        {
                            text.Span("Note: ").Bold().Italic().FontColor(Gold);
                            text.Span(quotation.Notes);
                        });
                    }
                });

                // An empty 20-point item keeps a gap between the notes column and the 225-point
                // totals column.
                row.ConstantItem(20);
                row.ConstantItem(225).Column(right =>
                {
                    PdfKit.TotalsLines(right, context, labelColor: "#57534E", lineColor: Rule, grandColor: Gold);
                    PdfKit.SignatureBlock(right, context, accentColor: Dark, ruleWidth: 140);
                });
            });
        });

        page.Footer().Element(container => PdfKit.PageFooter(container, Rule, Gold, true));
    }

    /// <summary>
    /// Adds one label-value line with a thin bottom border. The italic muted label fills the free
    /// width and the bold value sits right-aligned in 95 points.
    /// </summary>
    private static void MetaRow(ColumnDescriptor column, string label, string value)
    {
        column.Item().BorderBottom(0.6f).BorderColor(Rule).PaddingVertical(2).Row(row =>
        {
            row.RelativeItem().Text(label).Italic().FontColor("#57534E");
            row.ConstantItem(95).AlignRight().Text(value).Bold();
        });
    }

    /// <summary>
    /// Uses a getter-only auto-property, so the list is built once per template instance and
    /// returns the same values on every read.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } =
    [
        new(40, 7, 20, 12, "#D6D3D1"),
        new(22, 22, 56, 5, Dark), new(30, 29, 40, 3, "#A8A29E"),
        new(8, 36, 84, 1, Gold), new(8, 38, 84, 1, Gold), new(34, 44, 32, 4, Gold),
        new(8, 54, 36, 14, "#E7E5E4"), new(60, 54, 32, 14, "#E7E5E4"),
        new(8, 76, 84, 1, Dark), new(8, 83, 84, 1, Rule), new(8, 90, 84, 1, Rule),
        new(8, 106, 44, 14, "#E7E5E4"), new(62, 106, 30, 10, "#E7E5E4")
    ];
}
