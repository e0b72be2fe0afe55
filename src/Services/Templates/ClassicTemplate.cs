/*
 * Lays out a one-page quotation PDF with QuestPDF in a single A4 page design: a coloured header
 * band, two side-by-side info cards, the items table, a row with the optional terms beside the
 * totals and signature, optional notes and a shared footer. ComposePage reads the quotation, logo,
 * terms and taxable amount from the PdfContext and hands each region to a static helper. Every
 * helper either appends items to the content column or fills the container it was given. Shared
 * pieces such as the items table, phone line, signature block and footer come from PdfKit.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Quotation_Generator.Services.Templates;

/// <summary>
/// Classic layout: navy header band, coloured BILL TO and QUOTATION DETAILS cards, a striped
/// items table with a navy header, and the totals box sitting beside the terms.
/// </summary>
public sealed class ClassicTemplate : QuotationPdfTemplate
{
    /// <summary>
    /// Accent colours, each paired with a matching Soft* background. Cards and total rows take one
    /// accent and one soft tone together so a label and its panel stay in the same hue.
    /// </summary>
    private const string Blue = "#2563EB";
    private const string Cyan = "#0891B2";
    private const string Teal = "#0F766E";
    private const string Green = "#059669";
    private const string Purple = "#6D28D9";
    private const string Orange = "#D97706";
    private const string Pink = "#DB2777";
    private const string Red = "#DC2626";
    private const string PageBackground = "#F8FAFC";
    private const string SoftBlue = "#EFF6FF";
    private const string SoftPurple = "#F5F3FF";
    private const string SoftTeal = "#ECFDF5";
    private const string SoftOrange = "#FFF7ED";
    /// <summary>
    /// Used only as the icon colour argument of the header's phone line.
    /// </summary>
    private const string HeaderPhoneIconColor = "#FBBF24";

    public override string Id => "classic";
    public override string Name => "Classic Corporate";
    public override string Description =>
        "Navy header band, coloured BILL TO and DETAILS cards, striped table, totals beside the terms.";

    /// <summary>
    /// Ten fixed coloured blocks exposed through the Sketch override. The array is built once per
    /// instance, and every read of the property returns that same array.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } = new[]
    {
        new SketchBlock(6, 6, 88, 24, "#17365D"),
        new SketchBlock(6, 34, 42, 20, "#DBEAFE"),
        new SketchBlock(52, 34, 42, 20, "#EDE9FE"),
        new SketchBlock(6, 58, 88, 5, "#17365D"),
        new SketchBlock(6, 65, 88, 4, "#E2E8F0"),
        new SketchBlock(6, 71, 88, 4, "#F1F5F9"),
        new SketchBlock(6, 77, 88, 4, "#E2E8F0"),
        new SketchBlock(6, 86, 50, 28, "#EDE9FE"),
        new SketchBlock(60, 86, 34, 20, "#059669"),
        new SketchBlock(60, 110, 34, 12, "#CBD5E1")
    };

    /// <summary>
    /// The order of calls inside the content column sets the vertical order on the page: cards,
    /// then table, then terms and totals row, then notes.
    /// </summary>
    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;

        page.Size(PageSizes.A4);
        page.Margin(28);
        page.PageColor(PageBackground);
        // Applies to all text that does not set its own size or colour. The header and the cards
        // override these values in many places.
        page.DefaultTextStyle(style => style
            .FontSize(8.5f)
            .FontColor(Ink));

        // QuestPDF renders a page header on every page, so the header band repeats if the content
        // spills onto another page.
        page.Header().Element(container =>
            BuildHeader(
                container,
                quotation,
                context.Logo));

        page.Content()
            .PaddingTop(12)
            .Column(column =>
        {
            // Nine points of space between each top-level block, including the optional notes.
            column.Spacing(9);

            BuildCustomerAndQuotationDetails(
                column,
                quotation);

            BuildItemsTable(
                column,
                quotation);

            column.Item()
                .Row(row =>
                {
                    // With no terms, both the terms panel and its 10-point gap are skipped. The
                    // totals column is then the row's only item.
                    if (context.Terms.Count > 0)
                    {
                        // As the only relative item, its 1.72 weight does not change its size. It
                        // takes all the width left after the 10-point gap and the 190-point
                        // summary column.
                        row.RelativeItem(1.72f)
                            .AlignTop()
                            .Element(container =>
                                BuildTermsAndConditions(
                                    container,
                                    context.Terms));

                        row.ConstantItem(10);
                    }

                    // The summary column is a fixed 190 points wide whether or not terms are
                    // present. The signature block is stacked under the totals in this same
                    // column.
                    row.ConstantItem(190)
                        .AlignTop()
                        .Column(summaryAndSignature =>
                        {
                            summaryAndSignature.Item()
                                .Element(container =>
                                    BuildFinancialSummary(
                                        container,
                                        quotation,
                                        context.TaxableAmount));

                            PdfKit.SignatureBlock(summaryAndSignature, context, Navy, 120);
                        });
                });

            // Whitespace-only notes are treated as absent, so no empty pink strip is drawn.
            if (!string.IsNullOrWhiteSpace(quotation.Notes))
            {
                BuildNotes(column, quotation.Notes);
            }
        });

        page.Footer().Element(container => PdfKit.PageFooter(
            container,
            Border,
            Navy));
    }

    /// <summary>
    /// Fills the given container and returns that same container. The caller in ComposePage ignores
    /// the return value.
    /// </summary>
    private static IContainer BuildHeader(
        IContainer container,
        Models.Quotation quotation,
        byte[]? logoBytes)
    {
        // Height(94) applies inside the 12-point padding, so the navy band is 94 + 2 × 12 = 118
        // points tall. The logo, the business column and the title column are each 94 high to fill
        // it.
        container
            .Background(Navy)
            .Padding(12)
            .Height(94)
            .Row(row =>
        {
            // When there is no logo, an empty 94-wide item is still added. This keeps the business
            // details at the same horizontal position and width either way.
            if (logoBytes is not null)
            {
                // FitArea scales the image to fit the 86-point inner box left by the 4-point
                // padding, keeping its aspect ratio. WithRasterDpi caps raster resolution at 144.
                row.ConstantItem(94)
                    .Height(94)
                    .Background(White)
                    .Padding(4)
                    .AlignCenter()
                    .AlignMiddle()
                    .Image(logoBytes)
                    .FitArea()
                    .WithRasterDpi(144);
            }
            else
            {
                row.ConstantItem(94);
            }

            row.ConstantItem(10);

            // The business column gets whatever width remains after the fixed items: 94 logo, two
            // 10-point gaps and the 122-point title column.
            row.RelativeItem()
                .Height(94)
                .Column(business =>
                {
                    // The font size is first picked from the name's length. ScaleToFit then
                    // shrinks the result further if it still overflows the 24-point-high line.
                    business.Item()
                        .Height(24)
                        .AlignCenter()
                        .AlignMiddle()
                        .ScaleToFit()
                        .Text(quotation.BusinessName)
                        .Bold()
                        .FontSize(GetBusinessNameFontSize(quotation.BusinessName))
                        .FontColor(White)
                        .AlignCenter();

                    // Counts the header lines that will be drawn. The 1 is the address, which is
                    // always added. For example, a tagline with a GSTIN and no contact gives 3 and
                    // 8-point spacing, while all four present gives 4 and 4-point spacing.
                    var detailsCount =
                        1 +
                        (string.IsNullOrWhiteSpace(quotation.BusinessTagline) ? 0 : 1) +
                        (HasBusinessContact(quotation) ? 1 : 0) +
                        (string.IsNullOrWhiteSpace(quotation.BusinessGstin) ? 0 : 1);

                    var detailSpacing = detailsCount <= 3 ? 8 : 4;

                    // Height 67 plus the 24-point name line and the 3-point strip below add up to
                    // exactly the 94-point column height. ScaleToFit shrinks the details block if
                    // its lines do not fit.
                    business.Item()
                        .Height(67)
                        .AlignMiddle()
                        .ScaleToFit()
                        .Column(details =>
                        {
                            details.Spacing(detailSpacing);

                            if (!string.IsNullOrWhiteSpace(
                                quotation.BusinessTagline))
                            {
                                details.Item()
                                    .Text(quotation.BusinessTagline)
                                    .Italic()
                                    .FontSize(10)
                                    .FontColor("#D9E9FF");
                            }

                            // The address line is added unconditionally, even when the address is
                            // empty.
                            details.Item()
                                .Text(
                                    PdfKit.WithLineOneComma(quotation.BusinessAddress))
                                .FontSize(8.5f)
                                .FontColor("#E2E8F0");

                            // Email and website are joined with the same separator the phone line
                            // uses. For example, both present gives "Email: a  |  Website: b".
                            var contactInfo = new List<string>();

                            if (!string.IsNullOrWhiteSpace(quotation.BusinessEmail))
                            {
                                contactInfo.Add(
                                    $"Email: {quotation.BusinessEmail}");
                            }

                            if (!string.IsNullOrWhiteSpace(quotation.BusinessWebsite))
                            {
                                contactInfo.Add(
                                    $"Website: {quotation.BusinessWebsite}");
                            }

                            var remainingContactInfo = contactInfo.Count == 0
                                ? null
                                : string.Join("  |  ", contactInfo);

                            // A phone number puts everything on one PhoneLine, with the other
                            // contacts appended after a leading separator. Without a phone, the
                            // joined email and website become a plain text line of the same size
                            // and colour.
                            if (!string.IsNullOrWhiteSpace(quotation.BusinessPhone))
                            {
                                details.Item().PhoneLine(
                                    quotation.BusinessPhone,
                                    remainingContactInfo is null ? null : "  |  " + remainingContactInfo,
                                    7f,
                                    "#D7E2F0",
                                    "#D7E2F0",
                                    HeaderPhoneIconColor,
                                    false,
                                    false);
                            }
                            else if (remainingContactInfo is not null)
                            {
                                details.Item()
                                    .Text(remainingContactInfo)
                                    .FontSize(7)
                                    .FontColor("#D7E2F0");
                            }

                            if (!string.IsNullOrWhiteSpace(
                                quotation.BusinessGstin))
                            {
                                details.Item()
                                    .Text(
                                        $"GSTIN: {quotation.BusinessGstin}")
                                    .FontSize(7)
                                    .FontColor("#D7E2F0");
                            }
                        });

                    // A thin orange strip closes the business column under the details.
                    business.Item()
                        .Height(3)
                        .Background(Orange);
                });

            row.ConstantItem(10);

            // The QUOTATION badge and the quotation number stack at the top of a fixed 122-point
            // column on the right.
            row.ConstantItem(122)
                .Height(94)
                .AlignTop()
                .Column(title =>
                {
                    title.Item()
                        .Background(Cyan)
                        .PaddingHorizontal(11)
                        .PaddingVertical(6)
                        .AlignCenter()
                        .Text("QUOTATION")
                        .Bold()
                        .FontSize(14)
                        .FontColor(White);

                    title.Item()
                        .PaddingTop(4)
                        .AlignCenter()
                        .Text(quotation.QuotationNumber)
                        .Bold()
                        .FontSize(8)
                        .FontColor("#DDF7FF");
                });
        });

        return container;
    }

    /// <summary>
    /// True when any of phone, email or website is non-blank. This matches the cases in which
    /// BuildHeader emits a contact line, which keeps detailsCount in step with the lines actually
    /// drawn.
    /// </summary>
    private static bool HasBusinessContact(Models.Quotation quotation)
    {
        return !string.IsNullOrWhiteSpace(quotation.BusinessPhone) ||
               !string.IsNullOrWhiteSpace(quotation.BusinessEmail) ||
               !string.IsNullOrWhiteSpace(quotation.BusinessWebsite);
    }

    /// <summary>
    /// Sizes by trimmed length, while the untrimmed name is what gets drawn. A null name counts as
    /// length 0 and gets 18. For example, a 40-character name gets 16 and a 70-character name gets
    /// 11.5.
    /// </summary>
    private static float GetBusinessNameFontSize(string businessName)
    {
        var length = businessName?.Trim().Length ?? 0;

        return length switch
        {
            <= 34 => 18f,
            <= 42 => 16f,
            <= 54 => 14f,
            <= 68 => 12.5f,
            _ => 11.5f
        };
    }

    /// <summary>
    /// Two equal-width cards separated by a 10-point gap. A reference strip follows below them only
    /// when the reference is non-blank.
    /// </summary>
    private static void BuildCustomerAndQuotationDetails(
        ColumnDescriptor column,
        Models.Quotation quotation)
    {
        column.Item().Row(row =>
        {
            row.RelativeItem().Element(container =>
                InfoCard(
                    container,
                    Blue,
                    SoftBlue,
                    "BILL TO",
                    card => BuildBillToContent(
                        card,
                        quotation)));

            row.ConstantItem(10);

            row.RelativeItem().Element(container =>
                InfoCard(
                    container,
                    Purple,
                    SoftPurple,
                    "QUOTATION DETAILS",
                    card => BuildQuotationDetailsContent(
                        card,
                        quotation)));
        });

        if (!string.IsNullOrWhiteSpace(quotation.Reference))
        {
            column.Item()
                .PaddingTop(5)
                .PaddingBottom(2)
                .Background(SoftOrange)
                .Border(1)
                .BorderColor(Border)
                .Padding(7)
                .Text(text =>
                {
                    text.Span("Reference: ")
                        .Bold()
                        .FontColor(Orange);

                    text.Span(quotation.Reference)
                        .FontColor(Ink);
                });
        }
    }

    /// <summary>
    /// The name and address are always added. The phone and email follow the same rule as the
    /// header: phone with an email suffix on one PhoneLine, or the email alone as plain text, or
    /// nothing.
    /// </summary>
    private static void BuildBillToContent(
        ColumnDescriptor card,
        Models.Quotation quotation)
    {
        card.Item()
            .PaddingTop(2)
            .Text(quotation.CustomerName)
            .Bold()
            .FontSize(9);

        card.Item()
            .Text(PdfKit.WithLineOneComma(quotation.CustomerAddress))
            .FontSize(8);

        var hasPhone = !string.IsNullOrWhiteSpace(quotation.CustomerPhone);

        var suffix = !string.IsNullOrWhiteSpace(
            quotation.CustomerEmail)
            ? $"Email: {quotation.CustomerEmail}"
            : null;

        if (hasPhone)
        {
            card.Item().PhoneLine(
                quotation.CustomerPhone,
                suffix is null ? null : "  |  " + suffix,
                8f,
                Ink,
                Black,
                Black);
        }
        else if (suffix is not null)
        {
            card.Item()
                .Text(suffix)
                .FontSize(8);
        }
    }

    /// <summary>
    /// Both dates use a day-month-four-digit-year pattern with dashes. The validity date is drawn
    /// in red so the expiry stands out from the issue date.
    /// </summary>
    private static void BuildQuotationDetailsContent(
        ColumnDescriptor card,
        Models.Quotation quotation)
    {
        card.Item()
            .PaddingTop(2)
            .Text(
                $"Quotation No.: {quotation.QuotationNumber}")
            .Bold()
            .FontSize(9);

        card.Item()
            .Text(text =>
            {
                text.Span("Date: ")
                    .FontSize(8);

                text.Span(
                        $"{quotation.QuotationDate:dd-MM-yyyy}")
                    .FontSize(8)
                    .Bold()
                    .FontColor(Black);
            });

        card.Item()
            .Text(text =>
            {
                text.Span("Valid Upto: ")
                    .FontSize(8);

                text.Span(
                        $"{quotation.ValidUpto:dd-MM-yyyy}")
                    .FontSize(8)
                    .Bold()
                    .FontColor(Red);
            });
    }

    /// <summary>
    /// Draws the coloured heading bar, then passes the same column to the callback. The card
    /// content therefore shares the 3-point spacing and sits under the heading inside one bordered,
    /// padded panel. Returns the container it was given.
    /// </summary>
    private static IContainer InfoCard(
        IContainer container,
        string accent,
        string background,
        string heading,
        Action<ColumnDescriptor> buildContent)
    {
        container
            .Border(1)
            .BorderColor(Border)
            .Background(background)
            .Padding(8)
            .Column(column =>
            {
                column.Spacing(3);

                column.Item()
                    .Background(accent)
                    .PaddingVertical(4)
                    .PaddingHorizontal(7)
                    .Text(heading)
                    .Bold()
                    .FontSize(8.5f)
                    .FontColor(White);

                buildContent(column);
            });

        return container;
    }

    /// <summary>
    /// Delegates all table drawing to PdfKit. It passes a navy header row, alternating white and
    /// light grey body rows, and full grid lines.
    /// </summary>
    private static void BuildItemsTable(
        ColumnDescriptor column,
        Models.Quotation quotation)
    {
        column.Item().Element(container =>
            PdfKit.ItemsTable(
                container,
                quotation,
                new TableStyle
                {
                    HeaderBackground = Navy,
                    HeaderForeground = White,
                    RowBackground = White,
                    AltRowBackground = "#F1F5F9",
                    LineColor = Border,
                    HeaderLineColor = White,
                    Lines = TableLines.Grid
                }));
    }

    /// <summary>
    /// A two-column table: labels take the remaining width and amounts a fixed 82 points. The
    /// taxable amount comes from the context, not the quotation, while the other figures are read
    /// straight off the quotation.
    /// </summary>
    private static IContainer BuildFinancialSummary(
        IContainer container,
        Models.Quotation quotation,
        decimal taxableAmount)
    {
        container
            .Border(1)
            .BorderColor(Border)
            .Background(White)
            .Padding(7)
            .Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn();
                    columns.ConstantColumn(82);
                });

                // Each TotalRow call adds one label cell and one amount cell, filling both
                // columns. The call order is therefore the row order from top to bottom.
                TotalRow(table, "Subtotal", quotation.Subtotal, SoftBlue, Blue);
                TotalRow(table, "Discount", quotation.DiscountAmount, SoftOrange, Orange);
                TotalRow(table, "Taxable Amount", taxableAmount, SoftPurple, Purple);
                TotalRow(table, "Tax", quotation.TaxAmount, SoftTeal, Teal);

                // The grand total row is built inline rather than through TotalRow. It uses a
                // green fill, a 2-point orange top rule, slightly larger bold white text and no
                // cell borders.
                table.Cell()
                    .Background(Green)
                    .BorderTop(2)
                    .BorderColor(Orange)
                    .PaddingVertical(7)
                    .PaddingHorizontal(7)
                    .Text("GRAND TOTAL")
                    .Bold()
                    .FontSize(9.2f)
                    .FontColor(White);

                table.Cell()
                    .Background(Green)
                    .BorderTop(2)
                    .BorderColor(Orange)
                    .PaddingVertical(7)
                    .PaddingHorizontal(7)
                    .AlignRight()
                    .Text($"₹ {quotation.GrandTotal:N2}")
                    .Bold()
                    .FontSize(9.2f)
                    .FontColor(White);
            });

        return container;
    }

    /// <summary>
    /// Adds exactly two cells, so the two-column summary table stays aligned as one full row per
    /// call. The N2 format gives two decimals with the current culture's group separators. For
    /// example, 1234.5 becomes "₹ 1,234.50" under an English culture.
    /// </summary>
    private static void TotalRow(
        TableDescriptor table,
        string label,
        decimal amount,
        string background,
        string accent)
    {
        table.Cell()
            .Background(background)
            .Border(1)
            .BorderColor(Border)
            .PaddingVertical(5)
            .PaddingHorizontal(7)
            .Text(label)
            .Bold()
            .FontSize(8)
            .FontColor(accent);

        table.Cell()
            .Background(background)
            .Border(1)
            .BorderColor(Border)
            .PaddingVertical(5)
            .PaddingHorizontal(7)
            .AlignRight()
            .Text($"₹ {amount:N2}")
            .FontSize(8);
    }

    /// <summary>
    /// Each term becomes its own row: an 18-point column for the label, then the justified text in
    /// the remaining width. An empty list only draws the heading bar, though ComposePage skips the
    /// panel in that case. Returns the container it was given.
    /// </summary>
    private static IContainer BuildTermsAndConditions(
        IContainer container,
        IReadOnlyList<(string Label, string Text)> terms)
    {
        container
            .Border(1)
            .BorderColor("#D8B4FE")
            .Background(SoftPurple)
            .Padding(7)
            .Column(termsColumn =>
            {
                termsColumn.Spacing(2);

                termsColumn.Item()
                    .Background(Purple)
                    .PaddingVertical(4)
                    .PaddingHorizontal(6)
                    .Text("TERMS & CONDITIONS")
                    .Bold()
                    .FontSize(8.6f)
                    .FontColor(White);

                foreach (var term in terms)
                {
                    termsColumn.Item().Row(row =>
                    {
                        row.ConstantItem(18)
                            .Text(term.Label)
                            .Bold()
                            .Italic()
                            .FontSize(7.2f)
                            .FontColor(Purple);

                        row.RelativeItem()
                            .Text(term.Text)
                            .Italic()
                            .FontSize(7.5f)
                            .FontColor(Ink)
                            .LineHeight(1.12f)
                            .Justify();
                    });
                }
            });

        return container;
    }

    /// <summary>
    /// A single text line with a bold pink NOTES prefix and the notes run inline after it. It is
    /// marked by a 4-point pink left border on a white background.
    /// </summary>
    private static void BuildNotes(
        ColumnDescriptor column,
        string notes)
    {
        column.Item()
            .BorderLeft(4)
            .BorderColor(Pink)
            .Background(White)
            .PaddingLeft(8)
            .PaddingVertical(5)
            .Text(text =>
            {
                text.Span("NOTES  ")
                    .Bold()
                    .FontColor(Pink);

                text.Span(notes)
                    .FontColor(Ink);
            });
    }
}
