/*
 * Lays out a quotation as an A4 landscape PDF page with QuestPDF. The header holds the business
 * details and a title box, followed by three equal panels for the customer, contact and dates,
 * then the item table, then a bottom row with terms and notes, totals and signature. ComposePage
 * reads the quotation, optional logo and terms from the PdfContext. It hands the repeated pieces
 * to PdfKit helpers and styles them with the plum constants. Sketch describes the same arrangement
 * as coloured blocks.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using Quotation_Generator.Models;

namespace Quotation_Generator.Services.Templates;

/// <summary>
/// A4 landscape layout: three panels across the top, a roomy item table, and a
/// three-column bottom block with terms, totals and signature.
/// </summary>
public sealed class LandscapeTemplate : QuotationPdfTemplate
{
    /// <summary>
    /// Palette roles: Plum for accents, labels and the title box; DeepPlum for headings, table
    /// header, totals and footer; SoftPlum for panel fills and alternate rows; PlumLine for
    /// borders, rules and the quotation number.
    /// </summary>
    private const string Plum = "#7E22CE";
    private const string DeepPlum = "#581C87";
    private const string SoftPlum = "#FAF5FF";
    private const string PlumLine = "#E9D5FF";

    public override string Id => "landscape";
    public override string Name => "Landscape Wide";
    public override string Description =>
        "Wide A4 landscape page: three panels on top, a roomy item table, and " +
        "terms, totals and signature side by side.";

    /// <summary>
    /// These must report the same landscape size that ComposePage passes to page.Size, so width is
    /// greater than height here.
    /// </summary>
    public override float PageWidth => PageSizes.A4.Landscape().Width;
    public override float PageHeight => PageSizes.A4.Landscape().Height;

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;

        page.Size(PageSizes.A4.Landscape());
        page.Margin(26);
        page.PageColor(White);
        page.DefaultTextStyle(s => s.FontSize(8.5f).FontColor(Ink));

        page.Header().Column(header =>
        {
            header.Item().Row(row =>
            {
                // The logo is optional: without it, both the 62pt image slot and the 12pt gap are
                // skipped, and the business column starts at the left margin.
                if (context.Logo != null)
                {
                    row.ConstantItem(62).Height(62).AlignMiddle().Image(context.Logo)
                        .FitArea().WithRasterDpi(144);
                    row.ConstantItem(12);
                }

                row.RelativeItem().Column(business =>
                {
                    business.Item().Text(quotation.BusinessName).FontSize(17).Bold().FontColor(DeepPlum);
                    if (!string.IsNullOrWhiteSpace(quotation.BusinessTagline))
                        business.Item().Text(quotation.BusinessTagline).Italic().FontColor(Muted);
                    // Newlines become spaces so the header address stays on one line, whereas the
                    // billed-to panel keeps the customer address's line breaks.
                    business.Item().Text(PdfKit.WithLineOneComma(quotation.BusinessAddress).Replace("\n", " "));
                    var others = PdfKit.BusinessOthers(quotation);
                    // GSTIN is appended after whatever BusinessOthers returned, and only when it
                    // is not blank.
                    if (!string.IsNullOrWhiteSpace(quotation.BusinessGstin))
                        others.Add($"GSTIN: {quotation.BusinessGstin}");
                    PdfKit.ContactLines(business, quotation.BusinessPhone, others, 8f, Muted,
                        Black, boldPhone: true);
                });

                // The title box has a fixed 200pt width, so the business column's RelativeItem
                // takes whatever width is left in the header row.
                row.ConstantItem(200).Background(Plum).PaddingVertical(8).PaddingHorizontal(10).Column(title =>
                {
                    title.Item().AlignCenter().Text("QUOTATION").FontSize(20).Bold().FontColor(White);
                    title.Item().AlignCenter().Text(quotation.QuotationNumber).FontColor(PlumLine);
                });
            });
            header.Item().PaddingTop(8).Height(2).Background(Plum);
        });

        page.Content().PaddingTop(10).Column(column =>
        {
            column.Spacing(10);

            // Each of the three panels has the default relative weight of 1, so they share the row
            // width equally after the two 8pt gaps.
            column.Item().Row(row =>
            {
                row.RelativeItem().Background(SoftPlum).Border(1).BorderColor(PlumLine).Padding(8).Column(to =>
                {
                    to.Item().Text("BILLED TO").Bold().FontSize(7.5f).FontColor(Plum);
                    to.Item().Text(quotation.CustomerName).Bold().FontSize(11);
                    to.Item().Text(PdfKit.WithLineOneComma(quotation.CustomerAddress));
                });
                row.ConstantItem(8);
                row.RelativeItem().Background(SoftPlum).Border(1).BorderColor(PlumLine).Padding(8).Column(contact =>
                {
                    contact.Item().Text("CUSTOMER CONTACT").Bold().FontSize(7.5f).FontColor(Plum);
                    PdfKit.ContactLines(contact, quotation.CustomerPhone, PdfKit.CustomerOthers(quotation), 9f,
                        Ink, Black, false, false, true, Black);
                });
                row.ConstantItem(8);
                row.RelativeItem().Background(SoftPlum).Border(1).BorderColor(PlumLine).Padding(8).Column(meta =>
                {
                    meta.Item().Text("QUOTATION DETAILS").Bold().FontSize(7.5f).FontColor(Plum);
                    meta.Item().Text($"Date: {PdfKit.Date(quotation.QuotationDate)}");
                    meta.Item().Text($"Valid upto: {PdfKit.Date(quotation.ValidUpto)}");
                });
            });

            // The table itself comes from PdfKit.ItemsTable; this style supplies grid lines and
            // White/SoftPlum alternating rows at a larger body font than the page default.
            column.Item().Element(container => PdfKit.ItemsTable(container, quotation,
                new TableStyle
                {
                    HeaderBackground = DeepPlum,
                    HeaderForeground = White,
                    RowBackground = White,
                    AltRowBackground = SoftPlum,
                    LineColor = PlumLine,
                    Lines = TableLines.Grid,
                    BodyFontSize = 10.5f,
                    CellPadding = 6
                }));

            // Terms (weight 1.6) and totals (weight 1) split what remains after two 16pt gaps and
            // the 170pt signature. With a content width of about 790pt, that leaves 588pt, giving
            // roughly 362pt and 226pt.
            column.Item().Row(row =>
            {
                row.RelativeItem(1.6f).Column(left =>
                {
                    left.Spacing(2);
                    // The heading is printed only when terms exist, so a quotation without terms
                    // shows just the notes, or leaves the column empty.
                    if (context.Terms.Count > 0)
                    {
                        left.Item().Text("TERMS & CONDITIONS").Bold().FontSize(8).FontColor(Plum);
                        PdfKit.TermsList(left, context.Terms, Plum, 7.2f);
                    }
                    if (!string.IsNullOrWhiteSpace(quotation.Notes))
                    {
                        // Spans keep the bold label and the note text in one wrapping paragraph.
                        left.Item().PaddingTop(4).Text(text =>
                        {
                            text.Span("Notes: ").Bold().FontColor(Plum);
                            text.Span(quotation.Notes);
                        });
                    }
                });

                row.ConstantItem(16);
                row.RelativeItem().Background(SoftPlum).Padding(10).Column(totals =>
                {
                    PdfKit.TotalsLines(totals, context, Muted, PlumLine, DeepPlum, 9f);
                });

                row.ConstantItem(16);
                row.ConstantItem(170).Column(signature =>
                {
                    PdfKit.SignatureBlock(signature, context, DeepPlum, 120f);
                });
            });
        });

        page.Footer().Element(container => PdfKit.PageFooter(container, PlumLine, DeepPlum));
    }

    /// <summary>
    /// A coarse preview of this layout, built once per instance: header bars, three panels, a table
    /// header and two rows, then the three bottom blocks. One row uses a literal hex colour instead
    /// of a palette constant.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } = new[]
    {
        new SketchBlock(0, 35, 100, 71, "#FFFFFF"),
        new SketchBlock(4, 39, 60, 8, DeepPlum),
        new SketchBlock(72, 39, 24, 8, Plum),
        new SketchBlock(4, 50, 29, 12, SoftPlum),
        new SketchBlock(35, 50, 29, 12, SoftPlum),
        new SketchBlock(66, 50, 30, 12, SoftPlum),
        new SketchBlock(4, 65, 92, 4, Plum),
        new SketchBlock(4, 70, 92, 3, "#F3E8FF"),
        new SketchBlock(4, 74, 92, 3, SoftPlum),
        new SketchBlock(4, 82, 40, 18, SoftPlum),
        new SketchBlock(46, 82, 25, 18, PlumLine),
        new SketchBlock(73, 82, 23, 18, SoftPlum)
    };
}
