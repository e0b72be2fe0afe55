/*
 * Lays out one A4 quotation page as a stack of bands inside a single framed column, using
 * QuestPDF. The bands run in order: title bar, seller and quotation-details row, bill-to block,
 * grid-ruled items table, then a closing row. That row holds the amount in words, terms and notes
 * on the left, and the money rows, grand total and signature on the right. Each band draws one
 * horizontal rule rather than a full box, so the outer frame supplies the sides. FormRow builds
 * the label/value lines for both the details column and the totals column, and PdfKit formats the
 * values.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Quotation_Generator.Services.Templates;

/// <summary>
/// Black-and-white ruled form inside an outer frame - the tax-invoice / government
/// document look. Uses the grid-lines table and the amount-in-words line.
/// </summary>
public sealed class FormalTemplate : QuotationPdfTemplate
{
    /// <summary>
    /// One dark color is used for the outer frame, every inner rule and the table grid, so the
    /// whole form reads as a single ruled sheet.
    /// </summary>
    private const string Ruling = "#111827";
    /// <summary>
    /// Shade fills the title bar, the table header and the grand-total band.
    /// </summary>
    private const string Shade = "#E5E7EB";

    public override string Id => "formal";
    public override string Name => "Formal Boxed";

    public override string Description =>
        "Black-and-white ruled form in an outer frame, with amount in words. Tax-invoice style.";

    /// <summary>
    /// The second block sits one unit inside the first on every side, so the dark first block shows
    /// only as a thin outline around the white page.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } =
    [
        new(5, 5, 90, 131, Ruling), new(6, 6, 88, 129, White),
        new(6, 6, 88, 6, Shade),
        new(6, 14, 50, 16, "#F3F4F6"), new(58, 14, 36, 16, "#F3F4F6"),
        new(6, 33, 88, 10, "#F3F4F6"), new(6, 46, 88, 4, Shade), new(6, 52, 88, 4, "#F9FAFB"), new(6, 58, 88, 4, "#F9FAFB"),
        new(6, 70, 50, 24, "#F3F4F6"), new(58, 70, 36, 24, "#F3F4F6"),
        new(6, 98, 50, 14, "#F9FAFB"), new(58, 98, 36, 14, "#F3F4F6")
    ];

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;

        page.Size(PageSizes.A4);
        page.Margin(24);
        page.PageColor(White);
        page.DefaultTextStyle(s => s.FontSize(8.5f).FontColor(Black));

        // The 1.2-point border on the content column is the outer frame, slightly heavier than the
        // 1-point inner rules.
        page.Content().Border(1.2f).BorderColor(Ruling).Column(column =>
        {
            column.Item().Background(Shade).BorderBottom(1).BorderColor(Ruling)
                .PaddingVertical(5).AlignCenter().Text("QUOTATION").Bold().FontSize(14);
        
            column.Item().BorderBottom(1).BorderColor(Ruling).Row(row =>
            {
                // Seller - logo (if any) then Business Name / Address / Contact / GSTIN.
                row.RelativeItem(1.7f).Padding(8).Row(seller =>
                {
                    // Without a logo, the business text takes the whole seller cell. With one, a
                    // 62-point square image and a 10-point empty gap come first; FitArea scales
                    // the image into that square.
                    if (context.Logo is not null)
                    {
                        seller.ConstantItem(62).Height(62).AlignMiddle()
                            .Image(context.Logo).FitArea().WithRasterDpi(144);
                        seller.ConstantItem(10);
                    }
                    seller.RelativeItem().Column(business =>
                    {
                        business.Item().Text(quotation.BusinessName).Bold().FontSize(12);
                        if (!string.IsNullOrWhiteSpace(quotation.BusinessTagline))
                            business.Item().Text(quotation.BusinessTagline).Italic();
                        business.Item().Text(PdfKit.WithLineOneComma(quotation.BusinessAddress));
                        PdfKit.ContactLines(business, quotation.BusinessPhone, PdfKit.BusinessOthers(quotation));
                        if (!string.IsNullOrWhiteSpace(quotation.BusinessGstin))
                            business.Item().Text($"GSTIN: {quotation.BusinessGstin}").Bold();
                    });
                });

                // At the default weight of 1 against the seller's 1.7, this column gets 1/2.7 of
                // the width, about 37 percent. Its left border is the vertical divider.
                row.RelativeItem().BorderLeft(1).BorderColor(Ruling).Column(meta =>
                {
                    FormRow(meta, "Quotation No.", quotation.QuotationNumber);
                    FormRow(meta, "Date", PdfKit.Date(quotation.QuotationDate));
                    // Valid Upto is the last line, and the row's own bottom rule already runs
                    // directly beneath it, so it skips its underline.
                    FormRow(meta, "Valid Upto", PdfKit.Date(quotation.ValidUpto), underline: false);
                });
            });

            column.Item().BorderBottom(1).BorderColor(Ruling).Padding(8).Column(to =>
            {
                to.Item().Text("BILL TO").Bold().FontSize(7.5f);
                to.Item().Text(quotation.CustomerName).Bold().FontSize(11);
                to.Item().Text(PdfKit.WithLineOneComma(quotation.CustomerAddress));
                PdfKit.ContactLines(to, quotation.CustomerPhone, PdfKit.CustomerOthers(quotation),
                    boldPhone: true);
            });

            // Both row backgrounds are white, so there is no alternate shading. Grid lines give
            // every cell its own ruling, as on a printed form.
            column.Item().Element(container => PdfKit.ItemsTable(container, quotation,
                new TableStyle
                {
                    HeaderBackground = Shade,
                    HeaderForeground = Black,
                    RowBackground = White,
                    AltRowBackground = White,
                    LineColor = Ruling,
                    Lines = TableLines.Grid,
                    BodyFontSize = 10.5f
                }));

            // The weights 1.5 and 1 split this row 60/40 between the words-and-terms cell and the
            // totals cell.
            column.Item().BorderTop(1).BorderColor(Ruling).Row(row =>
            {
                row.RelativeItem(1.5f).BorderRight(1).BorderColor(Ruling).Padding(8).Column(left =>
                {
                    left.Spacing(3);
                    left.Item().Text("AMOUNT IN WORDS").Bold().FontSize(7.5f);
                    left.Item().Text(PdfKit.AmountInWords(quotation.GrandTotal)).Italic();

                    // The terms heading appears only when at least one term exists.
                    if (context.Terms.Count > 0)
                    {
                        left.Item().PaddingTop(6).Text("TERMS & CONDITIONS").Bold().FontSize(7.5f);
                        PdfKit.TermsList(left, context.Terms, Black, 7.3f);
                    }

                    if (!string.IsNullOrWhiteSpace(quotation.Notes))
                    {
                        // Label and note share one Text, so a long note wraps as a single
                        // paragraph after the bold label.
                        left.Item().PaddingTop(4).Text(text =>
                        {
                            text.Span("Notes: ").Bold();
                            text.Span(quotation.Notes);
                        });
                    }
                });

                row.RelativeItem().Column(right =>
                {
                    FormRow(right, "Subtotal", PdfKit.Money(quotation.Subtotal));
                    FormRow(right, "Discount", PdfKit.Money(quotation.DiscountAmount));
                    FormRow(right, "Taxable Amount", PdfKit.Money(context.TaxableAmount));
                    FormRow(right, "Tax", PdfKit.Money(quotation.TaxAmount));
                    right.Item().Background(Shade).BorderTop(1).BorderColor(Ruling).Padding(5).Row(total =>
                    {
                        total.RelativeItem().Text("GRAND TOTAL").Bold();
                        // The 88-point amount cell matches FormRow's value width, so every figure
                        // in the totals column lines up on the right.
                        total.ConstantItem(88).AlignRight().Text(PdfKit.Money(quotation.GrandTotal)).Bold().FontSize(10);
                    });
                    right.Item().BorderTop(1).BorderColor(Ruling).Padding(6).Column(signature =>
                    {
                        PdfKit.SignatureBlock(signature, context, Black, 110f);
                    });
                });
            });
        });

        // The footer occupies the page's footer slot below the content, so it sits outside the
        // ruled frame.
        page.Footer().Element(container => PdfKit.PageFooter(container, Ruling, Black));
    }

    /// <summary>
    /// The label fills the remaining width, and the value sits in a fixed 88-point cell on the
    /// right.
    /// </summary>
    private static void FormRow(ColumnDescriptor column, string label, string value, bool underline = true)
    {
        // The item is held as an IContainer so the optional bordered wrapper can replace it. The
        // bottom rule therefore lies outside the padding and spans the full column width.
        IContainer element = column.Item();
        if (underline)
        {
            element = element.BorderBottom(1).BorderColor(Ruling);
        }

        element.PaddingVertical(4).PaddingHorizontal(6).Row(row =>
        {
            row.RelativeItem().Text(label).Bold();
            row.ConstantItem(88).AlignRight().Text(value);
        });
    }
}
