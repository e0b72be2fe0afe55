/*
 * Draws a quotation page with QuestPDF: a sidebar column painted in the page background carries
 * the business, customer and quotation details, while the content area to its right holds the
 * title, items table, totals, optional terms and notes, and signature. ComposePage sets the page
 * geometry and content flow and hands the sidebar to BuildSidebar, which uses SideSection for
 * group headings and SideValue for label-value lines. The table, totals, terms, signature and
 * footer come from PdfKit helpers, called with this template's colours.
 */
using Quotation_Generator.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Quotation_Generator.Services.Templates;

/// <summary>
/// A navy column on the left holds every column of details; the items
/// get the wide right side. Best when the address, GSTIN and two
/// phone numbers make the header too tall across the top.
/// </summary>
public sealed class SidebarTemplate : QuotationPdfTemplate
{
    private const float SidebarWidth = 178f;
    private const string Side = "#1E3A5F";
    private const string SideText = "#E2E8F0";
    private const string SideLabel = "#93C5FD";

    public override string Id => "sidebar";
    public override string Name => "Navy Sidebar";
    public override string Description =>
        "Coloured left column with all the details; the wide right side holds the items and totals.";

    protected override void ComposePage(PageDescriptor page, PdfContext context)
    {
        var quotation = context.Quotation;

        page.Size(PageSizes.A4);
        // The left margin reserves the sidebar width plus a 24-point gap (178 + 24 = 202), so
        // content never overlaps the painted column; changing SidebarWidth moves both together.
        page.MarginLeft(SidebarWidth + 24);
        page.MarginRight(28);
        page.MarginTop(28);
        page.MarginBottom(24);
        page.PageColor(White);
        page.DefaultTextStyle(style => style.FontSize(9).FontColor(Ink));

        // Putting the sidebar in the background layer repeats it on every page and keeps it out of
        // the content flow; the empty relative item just fills the rest of the row.
        page.Background().Row(row =>
        {
            row.ConstantItem(SidebarWidth).Height(PageHeight).Background(Side)
                .Padding(16)
                .Element(container => BuildSidebar(container, context));
            row.RelativeItem();
        });

        page.Content().Column(column =>
        {
            column.Spacing(14);

            column.Item().Row(row =>
            {
                row.RelativeItem().Text("QUOTATION").FontSize(26).Bold().FontColor(Side);
                row.ConstantItem(150).AlignRight().AlignBottom()
                    .Text(quotation.QuotationNumber).FontSize(10).Bold().FontColor(Muted);
            });

            column.Item().Height(2).Background(Side);

            // The items table uses horizontal rules only, alternating row shades and compact
            // 9.5-point body text to fit the narrower right side.
            column.Item().Element(container => PdfKit.ItemsTable(container, quotation,
                new TableStyle
                {
                    HeaderBackground = Side,
                    HeaderForeground = White,
                    RowBackground = White,
                    AltRowBackground = "#F1F5F9",
                    LineColor = "#E2E8F0",
                    Lines = TableLines.Horizontal,
                    Compact = true,
                    BodyFontSize = 9.5f,
                    CellPadding = 6
                }));

            column.Item().AlignRight().Width(220).Column(totals =>
                PdfKit.TotalsLines(totals, context, Muted, SideText, Side, 9));

            // The terms heading is written only when there is at least one term, so an empty list
            // leaves no orphan heading.
            if (context.Terms.Count > 0)
            {
                column.Item().Column(terms =>
                {
                    terms.Spacing(3);
                    terms.Item().Text("TERMS & CONDITIONS").FontSize(8).Bold().FontColor(Side);
                    PdfKit.TermsList(terms, context.Terms, Side, 7.5f);
                });
            }

            // Blank or whitespace-only notes add nothing.
            if (!string.IsNullOrWhiteSpace(quotation.Notes))
            {
                column.Item().BorderLeft(3).BorderColor(Side).PaddingLeft(8)
                    .Text(text =>
                    {
                        text.Span("Notes: ").Bold();
                        text.Span(quotation.Notes);
                    });
            }

            column.Item().AlignRight().Width(190).Column(signature =>
                PdfKit.SignatureBlock(signature, context, Side, 120));
        });

        page.Footer().Element(container => PdfKit.PageFooter(container, SideText, Side));
    }

    private static void BuildSidebar(IContainer container, PdfContext context)
    {
        var quotation = context.Quotation;

        container.Column(side =>
        {
            side.Spacing(4);

            // The logo sits on a padded white square so it stands out against the dark column;
            // FitArea keeps it inside 86 by 86 points at its own aspect ratio.
            if (context.Logo is not null)
            {
                side.Item().Width(86).Height(86).Background(White).Padding(4)
                    .AlignCenter().AlignMiddle()
                    .Image(context.Logo).FitArea().WithRasterDpi(144);
            }

            side.Item().PaddingTop(8).Text(quotation.BusinessName).Bold().FontSize(12).FontColor(White);
            // The tagline and GSTIN are optional, while the name, address and contact lines are
            // always emitted, even when empty.
            if (!string.IsNullOrWhiteSpace(quotation.BusinessTagline))
                side.Item().Text(quotation.BusinessTagline).FontSize(8).Italic().FontColor(SideText);
            side.Item().PaddingTop(4).Text(PdfKit.WithLineOneComma(quotation.BusinessAddress)).FontSize(8).FontColor(SideText);
            PdfKit.ContactLines(side, quotation.BusinessPhone, PdfKit.BusinessOthers(quotation), 7.5f, SideText, "#FBBF24");
            if (!string.IsNullOrWhiteSpace(quotation.BusinessGstin))
                side.Item().Text("GSTIN: " + quotation.BusinessGstin).FontSize(7.5f).FontColor(SideText);

            SideSection(side, "BILLED TO");
            side.Item().Text(quotation.CustomerName).Bold().FontSize(10).FontColor(White);
            side.Item().Text(PdfKit.WithLineOneComma(quotation.CustomerAddress)).FontSize(8).FontColor(SideText);
            PdfKit.ContactLines(side, quotation.CustomerPhone, PdfKit.CustomerOthers(quotation), 7.5f, SideText, "#FBBF24", true);

            SideSection(side, "QUOTATION DETAILS");
            SideValue(side, "No.", quotation.QuotationNumber);
            SideValue(side, "Date", PdfKit.Date(quotation.QuotationDate));
            SideValue(side, "Valid upto", PdfKit.Date(quotation.ValidUpto));
        });
    }

    /// <summary>
    /// Each group heading gets 12 points of space above it and a thin underline in the label
    /// colour.
    /// </summary>
    private static void SideSection(ColumnDescriptor side, string title)
    {
        side.Item().PaddingTop(12).BorderBottom(1).BorderColor(SideLabel).PaddingBottom(2)
            .Text(title).FontSize(7.5f).Bold().FontColor(SideLabel);
    }

    /// <summary>
    /// The label and value share one text line, so a long value wraps under its label within the
    /// sidebar width.
    /// </summary>
    private static void SideValue(ColumnDescriptor side, string label, string value)
    {
        side.Item().Text(text =>
        {
            text.Span(label + ": ").FontSize(8).FontColor(SideLabel);
            text.Span(value).FontSize(8.5f).Bold().FontColor(White);
        });
    }

    /// <summary>
    /// The block colours repeat Side, SideLabel and the table's shades as literal strings, so a
    /// colour change above must be repeated here.
    /// </summary>
    public override IReadOnlyList<SketchBlock> Sketch { get; } =
    [
        new(0, 0, 30, 141, "#1E3A5F"),
        new(5, 8, 20, 14, "#FFFFFF"),
        new(5, 28, 20, 3, "#93C5FD"), new(5, 60, 20, 3, "#93C5FD"),
        new(38, 8, 54, 7, "#1E3A5F"),
        new(38, 24, 54, 5, "#1E3A5F"),
        new(38, 31, 54, 4, "#E2E8F0"),
        new(38, 37, 54, 4, "#F1F5F9"),
        new(38, 43, 54, 4, "#E2E8F0"),
        new(38, 56, 30, 18, "#E0F2FE"),
        new(38, 80, 54, 20, "#F1F5F9")
    ];
}
