/*
 * Renders a quotation as an A4 QuestPDF page in a teal palette. The page has a full-width header
 * band with the title, optional logo and business details, then billing and date boxes, the items
 * table, terms, notes, totals and signature, and a coloured footer with page numbering.
 * ComposePage drives the layout from the context's Quotation, Logo, Terms and TaxableAmount, and
 * hands shared pieces to PdfKit. BigMeta and SummaryLine build small repeated rows.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using Quotation_Generator.Models;

namespace Quotation_Generator.Services.Templates;

public sealed class BannerTemplate : QuotationPdfTemplate
{
    private const string Teal = "#0F766E";
    private const string DeepTeal = "#134E4A";
    private const string Mint = "#CCFBF1";
    private const string SoftMint = "#F0FDFA";
    /// <summary>
    /// Horizontal padding in points applied inside each band, since the page itself has no margin;
    /// on A4 (about 595 points wide) it leaves roughly 531 points for content.
    /// </summary>
    private const float Side = 32f;

    public override string Id => "banner";
    public override string Name => "Bold Banner";

    public override string Description =>
        "Edge-to-edge teal banner with a huge QUOTATION title, solid colour tiles and a colour footer.";

    /// <summary>
    /// Coloured blocks describing the template, built from the same palette constants as the
    /// rendered page; a colour changed in the layout should be changed here too to keep the two
    /// consistent.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } =
    [
        new(0, 0, 100, 34, Teal),
        new(8, 8, 52, 10, White), new(74, 8, 18, 16, White),
        new(0, 34, 100, 8, DeepTeal),
        new(8, 48, 40, 18, Mint), new(52, 48, 40, 18, Teal),
        new(8, 72, 84, 5, Teal), new(8, 79, 84, 4, SoftMint), new(8, 85, 84, 4, Mint),
        new(52, 96, 40, 12, Teal),
        new(0, 134, 100, 7, DeepTeal)
    ];

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;
        page.Size(PageSizes.A4);
        // A zero margin lets the header and footer backgrounds reach the paper edges; each band
        // supplies its own inner spacing through Side.
        page.Margin(0);
        page.PageColor(White);
        page.DefaultTextStyle(style => style.FontSize(9).FontColor(Ink));

        // QuestPDF repeats the header on every page, so the teal title band and business strip
        // appear above each page of a long items table.
        page.Header().Column(header =>
        {
            header.Item().Background(Teal).PaddingHorizontal(Side).PaddingTop(24).PaddingBottom(20).Row(row =>
            {
                row.RelativeItem().Column(title =>
                {
                    title.Item().Text("QUOTATION").Bold().FontSize(36).FontColor(White);
                    title.Item().Text("No. " + quotation.QuotationNumber).FontSize(11).FontColor(Mint);
                });

                // The logo cell exists only when a logo was supplied; without it the relative
                // title column takes the full band width.
                if (context.Logo is not null)
                {
                    row.ConstantItem(78).Height(78).Background(White).Padding(4).AlignCenter().AlignMiddle()
                        .Image(context.Logo).FitArea().WithRasterDpi(144);
                }
            });

            header.Item().Background(DeepTeal).PaddingHorizontal(Side).PaddingVertical(8).Column(business =>
            {
                business.Item().Text(quotation.BusinessName).Bold().FontSize(12).FontColor(White);
                // The tagline (if non-blank) and the address are flattened onto one line: newlines
                // in the address become spaces and the parts are joined by a padded bar, e.g.
                // tagline T and address A give "T   |   A".
                var details = new List<string>();
                if (!string.IsNullOrWhiteSpace(quotation.BusinessTagline))
                {
                    details.Add(quotation.BusinessTagline);
                }

                details.Add(PdfKit.WithLineOneComma(quotation.BusinessAddress).Replace("\n", " "));
                business.Item().Text(string.Join("   |   ", details)).FontSize(7.5f).FontColor(Mint);
                // GSTIN, when present, is appended after the other business contact lines.
                var lines = PdfKit.BusinessOthers(quotation);
                if (!string.IsNullOrWhiteSpace(quotation.BusinessGstin))
                {
                    lines.Add("GSTIN: " + quotation.BusinessGstin);
                }

                PdfKit.ContactLines(business, quotation.BusinessPhone, lines, 7.5f, Mint, "#FBBF24", inline: true);
            });
        });

        page.Content().PaddingHorizontal(Side).PaddingTop(16).Column(column =>
        {
            column.Spacing(12);
            // Fixed widths here are a 12-point gap plus a 190-point date box, so on A4 the billing
            // box gets about 531 − 202 = 329 points.
            column.Item().Row(row =>
            {
                row.RelativeItem().Background(SoftMint).Padding(10).Column(to =>
                {
                    to.Item().Text("BILLED TO").Bold().FontSize(8).FontColor(Teal);
                    to.Item().PaddingTop(2).Text(quotation.CustomerName).Bold().FontSize(11);
                    to.Item().Text(PdfKit.WithLineOneComma(quotation.CustomerAddress));
                    PdfKit.ContactLines(to, quotation.CustomerPhone, PdfKit.CustomerOthers(quotation), 9f, Muted, inline: true);
                });
                row.ConstantItem(12);
                row.ConstantItem(190).Background(Teal).Padding(10).Column(meta =>
                {
                    BigMeta(meta, "DATE", PdfKit.Date(quotation.QuotationDate));
                    BigMeta(meta, "VALID UPTO", PdfKit.Date(quotation.ValidUpto));
                });
            });

            column.Item().Element(container => PdfKit.ItemsTable(container, quotation, new TableStyle
            {
                HeaderBackground = Teal,
                HeaderForeground = White,
                RowBackground = White,
                AltRowBackground = SoftMint,
                LineColor = Mint,
                Lines = TableLines.None,
                BodyFontSize = 10.5f,
                CellPadding = 7
            }));

            column.Item().Row(row =>
            {
                row.RelativeItem().Column(left =>
                {
                    left.Spacing(3);
                    // The terms heading is skipped entirely when there are no terms, so an empty
                    // list leaves no orphan title.
                    if (context.Terms.Count > 0)
                    {
                        left.Item().Text("TERMS & CONDITIONS").Bold().FontSize(8.5f).FontColor(Teal);
                        PdfKit.TermsList(left, context.Terms, Teal, 7.5f);
                    }

                    if (!string.IsNullOrWhiteSpace(quotation.Notes))
                    {
                        left.Item().PaddingTop(6).Background(Mint).Padding(6).Text(text =>
                        {
                            text.Span("NOTES  ").Bold().FontColor(DeepTeal);
                            text.Span(quotation.Notes);
                        });
                    }
                });

                // An 18-point gap and a 215-point totals column leave about 298 points for terms
                // and notes on A4.
                row.ConstantItem(18);
                row.ConstantItem(215).Column(right =>
                {
                    right.Item().Background(Teal).Padding(10).Column(summary =>
                    {
                        SummaryLine(summary, "Subtotal", PdfKit.Money(quotation.Subtotal));
                        SummaryLine(summary, "Discount", PdfKit.Money(quotation.DiscountAmount));
                        // Taxable comes from the context rather than the quotation, so it shows
                        // whatever the caller computed before rendering.
                        SummaryLine(summary, "Taxable", PdfKit.Money(context.TaxableAmount));
                        SummaryLine(summary, "Tax", PdfKit.Money(quotation.TaxAmount));
                        summary.Item().PaddingTop(6).BorderTop(1).BorderColor(Mint).PaddingTop(5).Row(total =>
                        {
                            total.RelativeItem().Text("TOTAL").Bold().FontSize(11).FontColor(White);
                            // The total's value cell is 120 points wide instead of SummaryLine's
                            // 100, leaving room for the larger 13-point figure.
                            total.ConstantItem(120).AlignRight().Text(PdfKit.Money(quotation.GrandTotal)).Bold().FontSize(13).FontColor(White);
                        });
                    });
                    PdfKit.SignatureBlock(right, context, DeepTeal, 120f);
                });
            });
        });

        // The footer also repeats on every page; QuestPDF fills in the current page number and
        // total page count at layout time.
        page.Footer().Background(DeepTeal).PaddingHorizontal(Side).PaddingVertical(8).Row(row =>
        {
            row.RelativeItem().Text("Quotation").Bold().FontColor(White);
            row.RelativeItem().AlignRight().Text(text =>
            {
                text.Span("Page ").FontColor(Mint);
                text.CurrentPageNumber().FontColor(White);
                text.Span(" of ").FontColor(Mint);
                text.TotalPages().FontColor(White);
            });
        });
    }

    /// <summary>
    /// Stacks a small mint label above a large white value; used for the two dates in the teal box.
    /// </summary>
    private static void BigMeta(ColumnDescriptor column, string label, string value)
    {
        column.Item().PaddingBottom(4).Column(meta =>
        {
            meta.Item().Text(label).Bold().FontSize(7.5f).FontColor(Mint);
            meta.Item().Text(value).Bold().FontSize(15).FontColor(White);
        });
    }

    /// <summary>
    /// One summary row: the label fills the remaining width and the value is right-aligned in a
    /// fixed 100-point cell, so all figures line up.
    /// </summary>
    private static void SummaryLine(ColumnDescriptor column, string label, string value)
    {
        column.Item().PaddingVertical(2).Row(row =>
        {
            row.RelativeItem().Text(label).FontColor(Mint);
            row.ConstantItem(100).AlignRight().Text(value).FontColor(White);
        });
    }
}
