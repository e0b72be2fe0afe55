/*
 * Lays out a quotation as one narrow, centred column on A4, in this order: business header,
 * quotation details, customer block, a two-line entry per item, totals, terms and signature, with
 * ruled lines between the sections. Short quotations are scaled to fit the page, while longer ones
 * flow onto more pages with a counter in the footer. The private Dashes and Pair helpers draw the
 * rules and label-value lines used throughout, alongside shared PdfKit helpers.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using Quotation_Generator.Models;
using static Quotation_Generator.Services.Templates.PdfKit;
using static QuestPDF.Helpers.Colors;

namespace Quotation_Generator.Services.Templates;

/// <summary>"Receipt Style" — narrow centred column with ruled separators,
/// like a till receipt. Pure black and white.</summary>
public sealed class ReceiptTemplate : QuotationPdfTemplate
{
    /// <summary>
    /// In points, this is narrower than the roughly 555 points left on A4 between the 20-point side
    /// margins, so white space stays on both sides.
    /// </summary>
    private const float ColumnWidth = 470f;

    public override string Id => "receipt";
    public override string Name => "Receipt Style";
    public override string Description =>
        "Narrow centred column with ruled separators, like a till receipt. Pure black and white.";

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;
        page.Size(PageSizes.A4);
        page.MarginVertical(26);
        page.MarginHorizontal(20);
        page.PageColor(White);
        page.DefaultTextStyle(style => style.FontSize(9).FontColor(Black));

        var content = page.Content().AlignCenter().Width(ColumnWidth);
        // With 12 or fewer items, ScaleToFit shrinks the whole column to fit the available space
        // instead of breaking across pages; with 13 or more, text keeps its normal size and
        // paginates.
        if (quotation.Items.Count <= 12)
        {
            content = content.ScaleToFit();
        }
        content.Column(column =>
        {
            column.Spacing(1);

            if (context.Logo is not null)
            {
                column.Item().AlignCenter().Height(38).Image(context.Logo).FitArea().WithRasterDpi(144);
            }
            column.Item().AlignCenter().Text(quotation.BusinessName.ToUpperInvariant()).FontSize(11).Bold();
            if (!string.IsNullOrWhiteSpace(quotation.BusinessTagline))
            {
                column.Item().AlignCenter().Text(quotation.BusinessTagline);
            }
            // Line-one comma formatting plus the newline replacement put the business address on
            // one centred line, whereas the customer address below keeps its line breaks.
            column.Item().AlignCenter().Text(WithLineOneComma(quotation.BusinessAddress).Replace("\n", " "));
            // The two booleans sit in the positions the customer call names inline and centered,
            // so the business contacts are centred and not inline.
            ContactLines(column, quotation.BusinessPhone, BusinessOthers(quotation),
                9f, Black, Black, false, true);
            if (!string.IsNullOrWhiteSpace(quotation.BusinessGstin))
            {
                column.Item().AlignCenter().Text($"GSTIN: {quotation.BusinessGstin}");
            }

            Dashes(column, '-');
            column.Item().AlignCenter().Text("*** QUOTATION ***").FontSize(11).Bold();
            Pair(column, "No.", quotation.QuotationNumber);
            Pair(column, "Date", Date(quotation.QuotationDate));
            Pair(column, "Valid upto", Date(quotation.ValidUpto));

            Dashes(column, '-');
            column.Item().Text("BILL TO").Bold();
            column.Item().Text(quotation.CustomerName);
            column.Item().Text(WithLineOneComma(quotation.CustomerAddress));
            ContactLines(column, quotation.CustomerPhone, CustomerOthers(quotation),
                9f, Black, Black, inline: true, centered: false);

            Dashes(column, '-');
            foreach (var item in quotation.Items)
            {
                // Each item takes two lines: a bold numbered description, then an indented detail
                // row with the amount right-aligned.
                column.Item().PaddingTop(3).Text($"{item.SlNo}. {item.Description}").FontSize(11).Bold();
                column.Item().Row(row =>
                {
                    // For example, quantity 2, unit price 1500, tax 12.5 and discount 0 read "2 x
                    // 1,500.00  Tax 12.5%  Disc 0.00" under an en-US culture, because 0.## drops
                    // trailing zeros.
                    row.RelativeItem().PaddingLeft(14)
                        .Text($"{item.Quantity} x {item.UnitPrice:N2}  Tax {item.TaxPercent:0.##}%" +
                              $"  Disc {item.AppliedDiscount:N2}")
                        .FontSize(9.5f);
                    row.ConstantItem(105).AlignRight()
                        .Text(item.Amount.ToString("N2")).FontSize(11).Bold();
                });
            }

            Dashes(column, '-');
            Pair(column, "Subtotal", Money(quotation.Subtotal));
            Pair(column, "Discount", Money(quotation.DiscountAmount));
            Pair(column, "Taxable", Money(context.TaxableAmount));
            Pair(column, "Tax", Money(quotation.TaxAmount));
            Dashes(column, '=');
            column.Item().Row(row =>
            {
                row.RelativeItem().Text("TOTAL").FontSize(11).Bold();
                row.ConstantItem(150).AlignRight().Text(Money(quotation.GrandTotal)).FontSize(11).Bold();
            });
            Dashes(column, '=');

            if (context.Terms.Count > 0)
            {
                column.Item().PaddingTop(3).Text("TERMS & CONDITIONS").Bold();
                // Rounding up puts any odd term in the left column: 5 terms give 3 left and 2
                // right, and 1 term leaves the right column empty.
                var half = (context.Terms.Count + 1) / 2;
                column.Item().Row(row =>
                {
                    row.RelativeItem().Column(left => TermsList(left,
                        context.Terms.Take(half).ToList(), Black, 6.8f));
                    row.ConstantItem(12);
                    row.RelativeItem().Column(right => TermsList(right,
                        context.Terms.Skip(half).ToList(), Black, 6.8f));
                });
            }
            if (!string.IsNullOrWhiteSpace(quotation.Notes))
            {
                column.Item().PaddingTop(3).Text($"NOTE: {quotation.Notes}").FontSize(8.5f);
            }

            Dashes(column, '-');
            SignatureBlock(column, context, Black, ruleWidth: 140);
        });

        // The footer sits outside the scaled content, so page numbers keep their size, and
        // TotalPages counts the pages the content actually spans.
        page.Footer().AlignCenter().Text(text =>
        {
            text.Span("Page ");
            text.CurrentPageNumber();
            text.Span(" / ");
            text.TotalPages();
        });
    }

    /// <summary>A solid rule spanning the receipt column; doubled for '='.</summary>
    private static void Dashes(ColumnDescriptor column, char character)
    {
        // Any character other than '=' draws a single 1-point rule, and the 3-point vertical
        // padding spaces it from neighbouring lines.
        column.Item().PaddingVertical(3).Column(rule =>
        {
            rule.Item().Height(1).Background(Black);
            if (character == '=')
            {
                // Ledger-style double rule: a second line just below the first.
                rule.Item().PaddingTop(2).Height(1).Background(Black);
            }
        });
    }

    private static void Pair(ColumnDescriptor column, string label, string value)
    {
        // The label takes the remaining width and the value sits right-aligned in a fixed
        // 200-point slot, so values line up across all pairs.
        column.Item().Row(row =>
        {
            row.RelativeItem().Text(label);
            row.ConstantItem(200).AlignRight().Text(value);
        });
    }

    /// <summary>
    /// Coordinates are percent of the page; most blocks start at 28 with width 44 and end at 72, so
    /// they sit centred like the printed column.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } =
    [
        new(28, 8, 44, 4, "#111827"),
        new(32, 15, 36, 2, "#6B7280"),
        new(32, 19, 36, 2, "#6B7280"),
        new(28, 25, 44, 1, "#9CA3AF"),
        new(28, 30, 44, 3, "#111827"),
        new(28, 36, 44, 2, "#6B7280"),
        new(28, 42, 44, 1, "#9CA3AF"),
        new(28, 47, 44, 2, "#111827"),
        new(32, 51, 40, 2, "#6B7280"),
        new(28, 57, 44, 2, "#111827"),
        new(32, 61, 40, 2, "#6B7280"),
        new(28, 67, 44, 1, "#9CA3AF"),
        new(46, 72, 26, 2, "#111827"),
        new(46, 77, 26, 2, "#111827"),
        new(28, 83, 44, 3, "#111827"),
        new(28, 92, 44, 12, "#F3F4F6"),
    ];
}
