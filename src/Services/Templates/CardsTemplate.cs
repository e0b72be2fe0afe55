/*
 * Lays out a quotation as an A4 PDF of white cards on a grey page, with each line item drawn as
 * its own card instead of a table row. Id, Name, Description and Sketch describe the template, and
 * ComposePage builds the page from the PdfContext. ComposePage draws three regions in turn: a
 * header card beside an indigo title pill, a content column (billed-to card, item cards, then
 * terms and totals), and a footer. Contact lines, terms, totals, signature and footer come from
 * shared PdfKit helpers.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Quotation_Generator.Models;

namespace Quotation_Generator.Services.Templates;

/// <summary>
/// Template F — "Item Cards".
/// </summary>
public sealed class CardsTemplate : QuotationPdfTemplate
{
    /// <summary>
    /// Accent for bars, headings, the title pill and rules; Sketch repeats these colours as literal
    /// hex strings, so changing a constant here does not change the preview.
    /// </summary>
    private const string Indigo = "#4F46E5";
    private const string SoftIndigo = "#E0E7FF";
    private const string PageGrey = "#F3F4F6";

    public override string Id { get; } = "cards";
    public override string Name { get; } = "Item Cards";
    public override string Description { get; } = "Grey page of white cards with accent bars. Each item is a card, not a table row.";

    /// <summary>
    /// A fixed preview built independently of ComposePage: it always shows three item cards and a
    /// terms card, whatever a real quotation contains.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } = new[]
    {
        // Grey page backdrop.
        new SketchBlock(0, 0, 100, 141, "#F3F4F6"),
        // Header card: white with indigo accent bar and a short indigo title pill.
        new SketchBlock(6, 6, 56, 20, "#FFFFFF"),
        new SketchBlock(6, 6, 2, 20, "#4F46E5"),
        new SketchBlock(66, 6, 28, 20, "#4F46E5"),
        // Billed-to card with indigo left rule on white.
        new SketchBlock(6, 30, 88, 14, "#FFFFFF"),
        new SketchBlock(6, 30, 2, 14, "#4F46E5"),
        // Three item cards sharing one indigo left rule.
        new SketchBlock(6, 50, 88, 11, "#FFFFFF"),
        new SketchBlock(6, 64, 88, 11, "#FFFFFF"),
        new SketchBlock(6, 78, 88, 11, "#FFFFFF"),
        new SketchBlock(6, 50, 2, 39, "#4F46E5"),
        // Totals card — soft indigo fill.
        new SketchBlock(54, 96, 40, 18, "#E0E7FF"),
        // Terms card.
        new SketchBlock(6, 96, 44, 26, "#FFFFFF"),
    };

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var q = context.Quotation;

        page.Size(PageSizes.A4);
        // Margin and the sizes below are QuestPDF points.
        page.Margin(26);
        page.PageColor(PageGrey);
        page.DefaultTextStyle(x => x.FontSize(9).FontColor(Ink));

        // ── Header card: indigo left bar, logo outside the invoice title pill.
        page.Header().Row(row =>
        {
            // The business card takes all header width left after the 10-point gap and the
            // 150-point title pill.
            row.RelativeItem(1)
                .BorderLeft(4).BorderColor(Indigo)
                .Background(White)
                .Padding(10)
                .Row(business =>
                {
                    // Both the 58-point logo box and its 10-point spacer are added only when a
                    // logo exists, so without one the name starts at the card's padding.
                    if (context.Logo != null)
                    {
                        // FitArea keeps the logo's aspect ratio inside the square, and
                        // WithRasterDpi(144) sets the resolution it is rasterized at.
                        business.ConstantItem(58).Height(58).AlignMiddle()
                            .Image(context.Logo).FitArea().WithRasterDpi(144);
                        business.ConstantItem(10);
                    }
                    business.RelativeItem().Column(name =>
                    {
                        name.Item().Text(q.BusinessName).Bold().FontSize(13);
                        if (!string.IsNullOrWhiteSpace(q.BusinessTagline))
                            name.Item().Text(q.BusinessTagline).Italic().FontColor(Muted);
                        // Newlines in the address become spaces so it renders as a single wrapped
                        // line in the header.
                        name.Item().Text(PdfKit.WithLineOneComma(q.BusinessAddress).Replace("\n", " ")).FontSize(8);
                        // GSTIN, when present, is appended after whatever entries BusinessOthers
                        // returns.
                        var others = PdfKit.BusinessOthers(q);
                        if (!string.IsNullOrWhiteSpace(q.BusinessGstin))
                            others.Add("GSTIN: " + q.BusinessGstin);
                        PdfKit.ContactLines(name, q.BusinessPhone, others, 7.5f, Muted, Black, true, false, false, null);
                    });
                });

            row.ConstantItem(10);

            row.ConstantItem(150).Background(Indigo).Padding(10).Column(title =>
            {
                title.Item().Text("QUOTATION").Bold().FontSize(17).FontColor(White);
                title.Item().PaddingTop(4).Text(q.QuotationNumber).Bold().FontColor(SoftIndigo);
                title.Item().Text($"Date: {PdfKit.Date(q.QuotationDate)}").FontColor(White);
                title.Item().Text($"Valid upto: {PdfKit.Date(q.ValidUpto)}").FontColor(White);
            });
        });

        // With 12 or fewer items ScaleToFit shrinks the content when it would overflow; at 13
        // items or more it is left unscaled.
        IContainer content = page.Content().PaddingTop(10);
        // Short quotes are scaled down to fit the page.
        if (q.Items.Count <= 12)
            content = content.ScaleToFit();

        content.Column(column =>
            {
            // Sets the 5-point gap between every card in the column, including the items.
            column.Spacing(5);

            // Billed-to card: indigo left rule, white body.
            column.Item().BorderLeft(4).BorderColor(Indigo).Background(White).Padding(8).Column(to =>
            {
                to.Item().Text("BILLED TO").Bold().FontSize(7.5f).FontColor(Indigo);
                to.Item().Text(q.CustomerName).Bold().FontSize(11);
                to.Item().Text(PdfKit.WithLineOneComma(q.CustomerAddress));
                PdfKit.ContactLines(to, q.CustomerPhone, PdfKit.CustomerOthers(q), 9f, Muted, Black, true, false, false, null);
            });

            column.Item().Text("ITEMS").Bold().FontSize(8).FontColor(Indigo);

            // Items become cards — one per row.
            // Each card carries a narrow indigo left bar to anchor it.
            foreach (var item in q.Items)
            {
                column.Item()
                    .BorderLeft(3).BorderColor(Indigo)
                    .Background(White)
                    .PaddingVertical(6)
                    .PaddingHorizontal(10)
                    .Row(row =>
                {
                    // Serial number sits in a fixed 28-point column so descriptions line up across
                    // cards.
                    row.ConstantItem(28).Text(item.SlNo.ToString()).Bold().FontSize(13).FontColor(Indigo);

                    row.RelativeItem().Column(detail =>
                    {
                        // A null description is drawn as empty text instead of being passed on as
                        // null.
                        detail.Item().Text(item.Description ?? string.Empty).Bold().FontSize(12).FontColor(Black);
                        // N2 gives two decimals with grouping in the current culture, e.g. 1234.5
                        // becomes 1,234.50; 0.## drops trailing zeros, so 18 shows as 18 and 12.5
                        // as 12.5.
                        detail.Item().PaddingTop(2)
                            .Text($"Qty {item.Quantity}   ×   ₹ {item.UnitPrice:N2}   ·   Tax {item.TaxPercent:0.##}%" +
                                  $"   ·   Discount ₹ {item.AppliedDiscount:N2}")
                            .FontSize(9.5f).FontColor(Black);
                    });

                    // The item's Amount is printed as stored; nothing on this page recomputes it
                    // from quantity, price, tax or discount.
                    row.ConstantItem(125).AlignRight().AlignMiddle()
                        .Text($"₹ {item.Amount:N2}").Bold().FontSize(13).FontColor(Black);
                });
            }

            // Totals and terms side by side.
            column.Item().PaddingTop(2).Row(row =>
            {
                row.RelativeItem().Background(White).Padding(8).Column(left =>
                {
                    left.Spacing(3);
                    // The terms heading and list appear only when there are terms, and notes only
                    // when non-blank; with neither, this white box holds only its padding.
                    if (context.Terms.Count > 0)
                    {
                        left.Item().Text("TERMS & CONDITIONS").Bold().FontSize(8).FontColor(Indigo);
                        PdfKit.TermsList(left, context.Terms, Indigo, 7.3f);
                    }
                    if (!string.IsNullOrWhiteSpace(q.Notes))
                    {
                        left.Item().PaddingTop(4).Text(text =>
                        {
                            text.Span("Notes: ").Bold().FontColor(Indigo);
                            text.Span(q.Notes);
                        });
                    }
                });

                row.ConstantItem(10);

                // Totals and the signature stack in a fixed 200-point column, with a 5-point gap
                // between them.
                row.ConstantItem(200).Column(right =>
                {
                    right.Item().Background(SoftIndigo).Padding(8).Column(totals =>
                        PdfKit.TotalsLines(totals, context, Ink, "#C7D2FE", Indigo, 9f));

                    right.Item().PaddingTop(5).Background(White).Padding(5).Column(signature =>
                        PdfKit.SignatureBlock(signature, context, Indigo, 120f));
                });
            });
        });

        // The footer is drawn entirely by PdfKit.PageFooter, using a light grey and the indigo
        // accent.
        page.Footer().Element(container => PdfKit.PageFooter(container, "#D1D5DB", Indigo, false));
    }
}
