using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Quotation_Generator.Services.Templates
{
    /// <summary>
    /// Shared building blocks for every quotation PDF template: page setup, text styles,
    /// the line-item table, totals and terms renderers. Colors and sizes are kept as strings
    /// or plain numbers so a template just combines these pieces differently.
    /// </summary>
    public static class PdfKit
    {
        // Reference colors (#17365D for the business name / navy rules).
        public const string Navy = "#17365D";
        public const string Ink = "#1F2937"; // dark gray body text
        public const string Black = "#000000";
        public const string Muted = "#64748B"; // small gray text
        public const string Border = "#CBD5E1"; // thin rules
        public const string White = "#FFFFFF";

        /// <summary>
        /// The group separators follow the current culture's N2 format, not a lakh grouping.
        /// </summary>
        public static string Money(decimal value) => $"₹ {value:N2}";
        public static string Date(DateTime value) => value.ToString("dd-MM-yyyy");

        private static readonly string[] SmallNumbers =
        [
            "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
            "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen",
            "Seventeen", "Eighteen", "Nineteen"
        ];
        private static readonly string[] Tens =
        [
            "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"
        ];

        /// <summary>
        /// Line-1 comma convention for address fields: when a stored address is two or more
        /// lines, the first line ends with a comma (added if typed without one); a single-line
        /// address stays unpunctuated.
        /// </summary>
        public static string WithLineOneComma(string? address)
        {
            // Blank and whitespace-only lines are removed first, so "Line1\n\nLine2" counts as two
            // lines and gets the comma.
            string[] lines = (address ?? string.Empty)
                .Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();

            if (lines.Length == 0)
                return string.Empty;

            // A first line that already ends with a comma is left alone, so running this twice
            // never adds a second comma.
            if (lines.Length > 1 && !lines[0].EndsWith(','))
                lines[0] += ",";

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Business secondary-contact lines, in fixed order: Email, then Website.
        /// </summary>
        public static List<string> BusinessOthers(Models.Quotation quotation)
        {
            List<string> others = new();

            if (!string.IsNullOrWhiteSpace(quotation.BusinessEmail))
                others.Add("Email: " + quotation.BusinessEmail);

            if (!string.IsNullOrWhiteSpace(quotation.BusinessWebsite))
                others.Add("Website: " + quotation.BusinessWebsite);

            return others;
        }

        /// <summary>
        /// Customer secondary-contact lines: Email only (no website — customers have none).
        /// </summary>
        public static List<string> CustomerOthers(Models.Quotation quotation)
        {
            List<string> others = new();

            if (!string.IsNullOrWhiteSpace(quotation.CustomerEmail))
                others.Add("Email: " + quotation.CustomerEmail);

            return others;
        }

        /// <summary>
        /// One phone line: a phone icon followed by the "–"-prefixed number, optionally
        /// followed on the same line by <paramref name="trailingText"/> (for inline detail
        /// lines). The dash and number use the phone color; <paramref name="boldPhone"/>
        /// bolds them.
        /// </summary>
        public static void PhoneLine(this IContainer container, string phone, string? trailingText,
            float fontSize, string textColor, string phoneColor, string iconColor,
            bool boldPhone = false, bool centered = false)
        {
            // For example, at 10pt the line is 12pt high and the icon 12.5pt, so the box is
            // 12.5pt. The text is then padded down by 0.25pt to center it against the icon.
            float lineHeight = fontSize * 1.2f;
            float iconSize = fontSize * 1.25f;
            float boxHeight = Math.Max(lineHeight, iconSize);

            // Phone glyph; {COLOR} is replaced with the icon color.
            const string phoneIconSvg =
                """
                <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 24 24">
                  <path fill="{COLOR}" d="M6.62 10.79c1.44 2.83 3.76 5.15 6.59 6.59l2.2-2.2c.28-.28.67-.37 1.04-.25 1.2.4 2.49.62 3.78.62.55 0 1 .45 1 1V20c0 .55-.45 1-1 1C10.28 21 3 13.72 3 4.77c0-.55.45-1 1-1h3.45c.55 0 1 .45 1 1 0 1.29.22 2.58.62 3.78.12.37.03.76-.25 1.04z"/>
                </svg>
                """;
            string iconSvg = phoneIconSvg.Replace("{COLOR}", iconColor);

            if (centered)
                container = container.AlignCenter();

            container.Row(row =>
            {
                // Vertically centered icon box; the text keeps a fixed line height so it stays
                // centered on the icon regardless of glyph metrics.
                (centered ? row.AutoItem().Width(iconSize) : row.ConstantItem(iconSize))
                    .Height(boxHeight).AlignMiddle().Height(iconSize).Svg(iconSvg);

                // AutoItem sizes the column to its content, so a centered text block inside it
                // stays centered on the page rather than in the leftover row space.
                (centered ? row.AutoItem() : row.RelativeItem()).PaddingTop((boxHeight - lineHeight) / 2f).Text(text =>
                {
                    string lead = "– " + phone;

                    if (boldPhone)
                        text.Span(lead).FontSize(fontSize).FontColor(phoneColor).Bold();
                    else
                        text.Span(lead).FontSize(fontSize).FontColor(phoneColor);

                    if (!string.IsNullOrEmpty(trailingText))
                        text.Span(trailingText).FontSize(fontSize).FontColor(textColor);
                });
            });
        }

        /// <summary>
        /// One block of contact lines (phone, secondary contacts).
        /// <para>
        /// Stacked mode: the phone line, then each secondary line on its own line — "Email: …"
        /// (and "Website: …" for the business).
        /// </para>
        /// <para>
        /// Inline mode: everything that exists joins into a single line — the phone (with its
        /// own "–" prefix and color) first, then each secondary separated by a "|" divider.
        /// When there is no phone, the other details fall back to a plain dash-less line.
        /// </para>
        /// </summary>
        public static void ContactLines(ColumnDescriptor column, string? phone,
            IReadOnlyList<string> others, float fontSize = 9f, string textColor = Muted, string iconColor = Black,
            bool inline = false, bool centered = false, bool boldPhone = false, string? phoneColor = null)
        {
            void PlainLine(string text)
            {
                IContainer line = column.Item();

                if (centered)
                    line = line.AlignCenter();

                line.Text(text).FontSize(fontSize).FontColor(textColor);
            }

            bool hasPhone = !string.IsNullOrWhiteSpace(phone);

            // The phone number gets its own color when one is given, otherwise the text
            // color; the icon color is separate still.
            string numberColor = phoneColor ?? textColor;

            if (inline)
            {
                // The leading divider is added only when a phone will come before it. Without a
                // phone, the joined line starts with the first detail itself. For example, a phone
                // with two others gives "– 98…  |  Email: …  |  Website: …".
                string? joined = others.Count == 0
                    ? null
                    : (hasPhone ? "  |  " : string.Empty) + string.Join("  |  ", others);

                if (hasPhone)
                {
                    // The phone is trimmed here, while hasPhone was tested on the untrimmed value.
                    // A phone made only of whitespace never reaches this point.
                    PhoneLine(column.Item(), phone!.Trim(), joined, fontSize, textColor,
                        numberColor, iconColor, boldPhone, centered);
                }
                else if (joined != null)
                {
                    PlainLine(joined);
                }

                return;
            }

            if (hasPhone)
            {
                PhoneLine(column.Item(), phone!.Trim(), null, fontSize, textColor, numberColor,
                    iconColor, boldPhone, centered);
            }

            // Secondary contacts always render as plain stacked lines — never joined inline.
            foreach (string other in others)
                PlainLine(other);
        }

        /// <summary>
        /// Parses a numbered T&C text blob ("1. …" / "2) …") into numbered entries. Lines
        /// without a leading number continue the previous entry.
        /// </summary>
        public static List<(string Number, string Text)> ParseTerms(string? termsText)
        {
            List<(string Number, string Text)> terms = new();

            if (string.IsNullOrWhiteSpace(termsText))
                return terms;

            // Blank lines are dropped before matching. A line holding only spaces survives the
            // split, and it is appended as a continuation that adds only a space.
            foreach (string rawLine in termsText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // The number and its "." or ")" may be separated by spaces. Both forms are stored
                // as "N)" so the list shows one marker style: "3." and "3 )" both become "3)".
                Match match = Regex.Match(rawLine.Trim(), @"^(\d+)\s*[\.)]\s*(.*)$", RegexOptions.CultureInvariant);

                if (match.Success)
                {
                    terms.Add((match.Groups[1].Value + ")", match.Groups[2].Value.Trim()));
                    continue;
                }

                if (terms.Count > 0)
                {
                    var last = terms[^1];
                    terms[^1] = (last.Number, last.Text + " " + rawLine.Trim());
                }
                else
                {
                    // If text appears before the first numbered line, it becomes an entry with an
                    // empty number. Later unnumbered lines are then appended to that entry.
                    terms.Add((string.Empty, rawLine.Trim()));
                }
            }

            return terms;
        }

        /// <summary>
        /// Spells a rupee amount out in words, in the Indian grouping style used for
        /// lakhs and crores — e.g. "Rupees Twenty-Four Thousand and Eighty-One Paise Only".
        /// </summary>
        public static string AmountInWords(decimal amount)
        {
            // The sign is dropped, so a negative amount reads the same as its positive value.
            // Rounding away from zero turns 0.005 into 0.01, so half a paisa counts as one paisa.
            amount = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);

            long rupees = (long)decimal.Truncate(amount);
            // Amount was already rounded to two places, so the fraction times 100 is a whole
            // number from 0 to 99. For example, 24081.006 rounds to 24081.01, giving 24081 rupees
            // and 1 paisa.
            int paise = (int)Math.Round((amount - rupees) * 100m);

            // Zero rupees reads "Rupees Zero". The paise part is added only when it is nonzero, so
            // 0.50 gives "Rupees Zero and Fifty Paise Only".
            string words = "Rupees " + NumberToWords(rupees);

            if (paise > 0)
                words += " and " + NumberToWords(paise) + " Paise";

            return words + " Only";
        }

        private static string NumberToWords(long number)
        {
            // Every caller passes a value that is zero or more: rupees come from an absolute value
            // and paise from 0 to 99. The value indexes the array directly, so a negative number
            // would throw.
            if (number < 20)
                return SmallNumbers[number];

            if (number < 100)
                return Tens[number / 10] + (number % 10 > 0 ? "-" + SmallNumbers[number % 10] : string.Empty);

            // The Hundred branch adds no "and": 105 reads "One Hundred Five".
            if (number < 1_000)
                return SmallNumbers[number / 100] + " Hundred" + (number % 100 > 0 ? " " + NumberToWords(number % 100) : string.Empty);

            // Scales are tried largest first, and the quotient is spelled recursively.
            // 12,34,56,789 gives "One Hundred Twenty-Three Crore Forty-Five Lakh Sixty-Seven
            // Thousand Seven Hundred Eighty-Nine". Crore is the largest scale, so a quotient of
            // 100 crore or more is itself spelled with Lakh and Thousand.
            long[] scaleValues = [10_000_000, 100_000, 1_000];
            string[] scaleNames = ["Crore", "Lakh", "Thousand"];

            for (int i = 0; i < scaleValues.Length; i++)
            {
                long scale = scaleValues[i];

                if (number >= scale)
                    return NumberToWords(number / scale) + " " + scaleNames[i] + (number % scale > 0 ? " " + NumberToWords(number % scale) : string.Empty);
            }

            // This line is never reached for inputs of 1,000 or more, because the Thousand scale
            // always matches.
            return string.Empty;
        }

        /// <summary>
        /// Renders the line-item table. <see cref="TableStyle"/> switches the grid lines,
        /// colors and sizes — same columns/data either way.
        /// </summary>
        public static void ItemsTable(IContainer container, Models.Quotation quotation, TableStyle style)
        {
            // The full layout always shows the Discount column. The compact layout drops it only
            // when no item has a positive discount. The column definitions, the header and every
            // row all test this same flag, so the cell counts stay in step.
            bool showDiscount = !style.Compact || quotation.Items.Any(item => item.AppliedDiscount > 0);

            // Column widths scale up with the font so long descriptions don't wrap mid-sentence.
            float scale = Math.Max(1f, style.BodyFontSize / 9f);

            container.Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn((style.Compact ? 24 : 31) * scale); // SL.NO
                    columns.RelativeColumn(3.4f); // Description
                    columns.ConstantColumn((style.Compact ? 54 : 58) * scale); // Qty
                    columns.ConstantColumn((style.Compact ? 60 : 64) * scale); // Unit Price
                    columns.ConstantColumn((style.Compact ? 34 : 45) * scale); // Tax %
                    if (showDiscount)
                        columns.ConstantColumn((style.Compact ? 50 : 60) * scale); // Discount (hidden when all items have none)
                    columns.ConstantColumn((style.Compact ? 72 : 76) * scale); // Amount
                });

                table.Header(header =>
                {
                    header.Cell().Element(c => HeaderCell(c, style)).AlignCenter().AlignMiddle().Text("SL.\nNO.");
                    header.Cell().Element(c => HeaderCell(c, style)).AlignLeft().AlignMiddle().Text("DESCRIPTION");
                    header.Cell().Element(c => HeaderCell(c, style)).AlignCenter().AlignMiddle().Text("QTY.");
                    header.Cell().Element(c => HeaderCell(c, style)).AlignCenter().AlignMiddle().Text("UNIT PRICE\n(₹)");
                    header.Cell().Element(c => HeaderCell(c, style)).AlignCenter().AlignMiddle().Text("TAX\n(%)");
                    if (showDiscount)
                        header.Cell().Element(c => HeaderCell(c, style)).AlignCenter().AlignMiddle().Text("DISCOUNT\n(₹)");
                    header.Cell().Element(c => HeaderCell(c, style)).AlignCenter().AlignMiddle().Text("AMOUNT\n(₹)");
                });

                // Each row needs exactly one cell per defined column, in the same order as the
                // columns. QuestPDF fills cells left to right, so a skipped cell would shift every
                // following cell.
                for (int i = 0; i < quotation.Items.Count; i++)
                {
                    var item = quotation.Items[i];
                    // Colors alternate starting from the first row: rows 0, 2, 4 use RowBackground
                    // and rows 1, 3, 5 use AltRowBackground.
                    string background = i % 2 == 0 ? style.RowBackground : style.AltRowBackground;

                    table.Cell().Element(c => BodyCell(c, style, background)).AlignCenter().AlignMiddle().Text(item.SlNo.ToString()).Bold();
                    table.Cell().Element(c => BodyCell(c, style, background)).AlignMiddle().Text(item.Description ?? string.Empty).Bold();
                    table.Cell().Element(c => BodyCell(c, style, background)).AlignCenter().AlignMiddle().Text(string.IsNullOrWhiteSpace(item.Quantity) ? string.Empty : item.Quantity).Bold();
                    table.Cell().Element(c => BodyCell(c, style, background)).AlignRight().AlignMiddle().Text(item.UnitPrice.ToString("N2"));
                    table.Cell().Element(c => BodyCell(c, style, background)).AlignCenter().AlignMiddle().Text(item.TaxPercent.ToString("0.##"));
                    if (showDiscount)
                        table.Cell().Element(c => BodyCell(c, style, background)).AlignCenter().AlignMiddle().Text(item.AppliedDiscount.ToString("N2"));
                    table.Cell().Element(c => BodyCell(c, style, background)).AlignRight().AlignMiddle().Text(item.Amount.ToString("N2")).Bold();
                }
            });
        }

        private static IContainer HeaderCell(IContainer container, TableStyle style)
        {
            IContainer cell = container.Background(style.HeaderBackground);

            if (style.Lines == TableLines.Grid)
                cell = cell.Border(1f).BorderColor(style.HeaderLineColor ?? style.LineColor);
            else if (style.Lines == TableLines.Horizontal)
                cell = cell.BorderBottom(1.2f).BorderColor(style.HeaderForeground);

            return cell
                .PaddingVertical(style.CellPadding + 1f)
                .PaddingHorizontal(4f)
                .DefaultTextStyle(text => text.Bold().FontColor(style.HeaderForeground).FontSize(style.HeaderFontSize));
        }

        private static IContainer BodyCell(IContainer container, TableStyle style, string background)
        {
            IContainer cell = container.Background(background);

            if (style.Lines == TableLines.Grid)
                cell = cell.Border(1f).BorderColor(style.LineColor);
            else if (style.Lines == TableLines.Horizontal)
                cell = cell.BorderBottom(0.6f).BorderColor(style.LineColor);

            return cell
                .PaddingVertical(style.CellPadding)
                .PaddingHorizontal(4f)
                .DefaultTextStyle(text => text.FontColor(Black).FontSize(style.BodyFontSize));
        }

        /// <summary>
        /// Totals block: Subtotal → Discount → Taxable Amount → Tax, then the grand total
        /// below a colored rule. <paramref name="labelColor"/> colors the subtotal/
        /// discount/taxable labels; <paramref name="lineColor"/> colors the separator rules.
        /// </summary>
        public static void TotalsLines(ColumnDescriptor column, PdfContext context,
            string labelColor, string lineColor, string grandColor, float fontSize = 9f)
        {
            var quotation = context.Quotation;

            void Line(string label, decimal value)
            {
                column.Item().BorderBottom(0.6f).BorderColor(lineColor).PaddingVertical(4).Row(row =>
                {
                    row.RelativeItem().Text(label).FontSize(fontSize).FontColor(labelColor);
                    row.ConstantItem(100).AlignRight().Text(Money(value)).FontSize(fontSize);
                });
            }

            Line("Subtotal", quotation.Subtotal);
            Line("Discount", quotation.DiscountAmount);
            // The taxable amount comes from the context, while the other lines come from the
            // quotation.
            Line("Taxable Amount", context.TaxableAmount);
            Line("Tax", quotation.TaxAmount);

            column.Item().PaddingTop(6).BorderTop(1.5f).BorderColor(grandColor).PaddingTop(5).Row(row =>
            {
                row.RelativeItem().Text("GRAND TOTAL").FontSize(fontSize + 1f).FontColor(grandColor).Bold();
                row.ConstantItem(120).AlignRight().Text(Money(quotation.GrandTotal)).FontSize(fontSize + 3f).FontColor(grandColor).Bold();
            });
        }

        /// <summary>
        /// Terms & Conditions list: the numbered conditions, each with its number in its own
        /// cell BEFORE the text (bold, in <paramref name="numberColor"/>, slightly smaller
        /// than the text).
        /// </summary>
        public static void TermsList(ColumnDescriptor column, IReadOnlyList<(string Number, string Text)> terms,
            string numberColor, float fontSize = 7.5f)
        {
            // The number cell is fixed at 18pt, so every entry's text starts at the same x no
            // matter how many digits its marker has.
            foreach (var (number, text) in terms)
            {
                column.Item().Row(row =>
                {
                    // "19)" (two digits + ")") is wider than "9)", so the number cell is
                    // sized to the widest possible marker and every condition's text
                    // starts at the same x.
                    row.ConstantItem(18)
                        .Text(number)
                        .Bold()
                        .FontColor(numberColor)
                        .FontSize(fontSize - 0.3f);

                    // Every condition is fully justified (the tail line stays
                    // left-aligned) so all lines share one square right margin.
                    row.RelativeItem()
                        .Text(text)
                        .FontSize(fontSize)
                        .LineHeight(1.12f)
                        .Justify();
                });
            }
        }

        /// <summary>
        /// Per-page footer. The default is a quiet rule with "Quotation" on the left
        /// and a right-aligned "Page X of Y"; <paramref name="centered"/> instead draws a single
        /// "— page —" dash tag centered.
        /// </summary>
        public static void PageFooter(IContainer container, string lineColor, string labelColor, bool centered = false)
        {
            if (centered)
            {
                container.PaddingTop(6).AlignCenter().Text(text =>
                {
                    // The centered footer shows only the current page number, with no total.
                    text.Span("— ").FontColor(Muted);
                    text.CurrentPageNumber().FontColor(Ink);
                    text.Span(" —").FontColor(Muted);
                });
                return;
            }

            container.PaddingTop(6).BorderTop(1).BorderColor(lineColor).Row(row =>
            {
                row.RelativeItem().AlignLeft().Text("Quotation").Bold().FontColor(labelColor);

                row.RelativeItem().AlignRight().Text(text =>
                {
                    text.Span("Page ").FontColor(Muted);
                    text.CurrentPageNumber().FontColor(Ink);
                    text.Span(" of ").FontColor(Muted);
                    text.TotalPages().FontColor(Ink);
                });
            });
        }

        /// <summary>
        /// Signature column: "For {business name}", the saved signature image (when one
        /// is set), a rule, the "Authorized Signatory" label — and, when one is set, the
        /// company stamp, rotated, centered below it.
        /// <paramref name="accentColor"/> colors the business name and the rule.
        /// </summary>
        public static void SignatureBlock(ColumnDescriptor column, PdfContext context,
            string accentColor, float ruleWidth = 120f)
        {
            // Captured once rather than re-reading the context property at every use site below.
            var signatureBytes = context.Signature;
            var stampBytes = context.Stamp;

            column.Item().PaddingTop(5).Column(signature =>
            {
                signature.Spacing(2);

                signature.Item().AlignCenter().Text("For " + context.Quotation.BusinessName).FontSize(8).FontColor(accentColor).Bold();

                if (signatureBytes != null)
                {
                    signature.Item().Height(42).AlignMiddle().AlignCenter().Image(signatureBytes).FitArea().WithRasterDpi(144);
                }
                else
                {
                    // Without a signature image, this spacer keeps a gap above the rule so the
                    // block does not collapse.
                    signature.Item().Height(24);
                }

                signature.Item().AlignCenter().Width(ruleWidth).Height(1).Background(accentColor);

                signature.Item().AlignCenter().Text("Authorized Signatory").FontSize(7.2f).FontColor(Muted);

                // The stamp: scaled to fit and tilted 5°. The box is sized to the rotated
                // footprint and the content shifted down to make up for the rotation.
                if (stampBytes != null)
                {
                    const float stampMaxWidth = 115f;
                    const float stampMaxHeight = 50f;
                    float stampWidth = stampMaxWidth;
                    float stampHeight = stampMaxHeight;

                    try
                    {
                        using var stampStream = new MemoryStream(stampBytes);
                        var stampFrame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                            stampStream,
                            System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                        // If the stamp cannot be decoded or has zero size, the full 115×50 slot is
                        // kept, and FitArea still scales the image inside it.
                        if (stampFrame.PixelWidth > 0 && stampFrame.PixelHeight > 0)
                        {
                            // Uniform scale into the 115×50 slot, like a FitArea image.
                            float scale = Math.Min(stampMaxWidth / stampFrame.PixelWidth,
                                stampMaxHeight / stampFrame.PixelHeight);
                            stampWidth = stampFrame.PixelWidth * scale;
                            stampHeight = stampFrame.PixelHeight * scale;
                        }
                    }
                    catch
                    {
                        // Undecodable image — fall back to the slot dimensions above.
                    }

                    const double angleRadians = 5.0 * Math.PI / 180d;
                    const float overlapUp = 7f; // nudges the stamp up toward the signature
                    float cosA = (float)Math.Cos(angleRadians);
                    float sinA = (float)Math.Sin(angleRadians);
                    // This is the bounding box of a rectangle turned 5°. For 115×25, it is about
                    // 116.7 wide and 34.9 high. The drop, 115·sin5° ≈ 10.0, is how far the turned
                    // corner rises above the box, so the content is shifted down by that amount
                    // less the 7pt overlap.
                    float rotatedWidth = stampWidth * cosA + stampHeight * sinA;
                    float rotatedHeight = stampHeight * cosA + stampWidth * sinA;
                    float rotationDrop = stampWidth * sinA;

                    signature.Item().AlignCenter().Width(rotatedWidth).Height(rotatedHeight)
                        .OffsetY(rotationDrop - overlapUp)
                        .Rotate(-5f)
                        .Width(stampWidth).Height(stampHeight)
                        .Image(stampBytes)
                        .FitArea().WithRasterDpi(144);
                }
            });
        }

        /// <summary>
        /// Optional diagonal "DRAFT"-style watermark, drawn on every page as a foreground
        /// layer (it is unconstrained, so it bleeds toward the corners rather than being
        /// clipped to text width).
        /// </summary>
        public static void ApplyWatermark(PageDescriptor page, string? watermarkText, float pageWidth, float pageHeight)
        {
            if (string.IsNullOrWhiteSpace(watermarkText))
                return;

            page.Foreground().Element(container => BuildWatermark(container, watermarkText.Trim(), pageWidth, pageHeight));
        }

        private static void BuildWatermark(IContainer container, string text, float pageWidth, float pageHeight)
        {
            // The angle follows the page diagonal, so the text runs corner to corner for any page
            // size. On A4 portrait (595×842), this is about 54.8°.
            float angle = (float)(Math.Atan2(pageHeight, pageWidth) * 180d / Math.PI);
            float diagonal = (float)Math.Sqrt(pageWidth * pageWidth + pageHeight * pageHeight) * 0.80f;

            // The width of each character is estimated as 0.62 of the font size. For the A4
            // diagonal of about 825pt, "DRAFT" would give about 266pt, so it is clamped to 150. A
            // very long text is held at 24pt, and ScaleToFit shrinks it further if it still
            // overflows.
            float fontSize = Math.Clamp(diagonal / (Math.Max(1, text.Length) * 0.62f), 24f, 150f);
            float boxHeight = fontSize * 1.4f;

            // Rotate pivots on the box's top-left corner, so that corner is placed where the
            // rotated box's center lands on the page's center.
            double radians = angle * Math.PI / 180d;
            float offsetX = pageWidth / 2f - (float)(diagonal / 2f * Math.Cos(radians) + boxHeight / 2f * Math.Sin(radians));
            float offsetY = pageHeight / 2f - (float)(boxHeight / 2f * Math.Cos(radians) - diagonal / 2f * Math.Sin(radians));

            container
                .Unconstrained()
                .OffsetX(offsetX)
                .OffsetY(offsetY)
                .Rotate(-angle)
                .Width(diagonal)
                .Height(boxHeight)
                .AlignCenter()
                .AlignMiddle()
                .ScaleToFit()
                .Text(text.Replace(' ', '\u00A0'))
                .FontSize(fontSize)
                .FontColor("#0F0F0F0F") // faint, mostly transparent ink so it never reads as body text
                .Bold();
        }
    }
}
