// Stand-in for QuestPDF, which no registry here serves: the layout engine behind the fluent calls.
// One measure-then-draw pass; content that does not fit goes on to a new page, breaking between
// column items or table rows. Drawing is handed on to PdfSharpCore.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

/// <summary>What every element sees while it is measured or drawn.</summary>
internal sealed record LayoutContext(XGraphics Graphics, TextStyle Style, int PageNumber, int TotalPages);

internal abstract class Element
{
    protected const double Epsilon = 0.01;

    /// <summary>The size the element needs when it is given this width.</summary>
    public abstract XSize Measure(LayoutContext context, double width);

    public abstract void Draw(LayoutContext context, XRect box);

    /// <summary>
    /// Splits off the part that fits into the height. With force (the top of a page) some part is
    /// always taken, so no page stays empty; an element that cannot break is taken whole.
    /// </summary>
    public virtual (Element? Fit, Element? Remainder) Split(LayoutContext context, double width, double height, bool force) =>
        force || Measure(context, width).Height <= height + Epsilon ? (this, null) : (null, this);
}

/// <summary>
/// A slot for one child. The plain slot passes its child through; the wrappers below add one
/// effect each and break across pages where their child breaks.
/// </summary>
internal class Slot : Element, IContainer
{
    public Element? Child { get; set; }

    protected virtual bool Breaks => true;
    protected virtual double InnerWidth(double width) => width;
    protected virtual double InnerHeight(double height) => height;
    protected virtual LayoutContext Inner(LayoutContext context) => context;

    public override XSize Measure(LayoutContext context, double width) =>
        Child?.Measure(Inner(context), InnerWidth(width)) ?? new XSize(0, 0);

    public override void Draw(LayoutContext context, XRect box) => Child?.Draw(Inner(context), box);

    public override (Element? Fit, Element? Remainder) Split(LayoutContext context, double width, double height, bool force)
    {
        if (!Breaks || Child is null)
            return base.Split(context, width, height, force);

        var (fit, rest) = Child.Split(Inner(context), InnerWidth(width), InnerHeight(height), force);
        return (fit is null ? null : With(fit), rest is null ? null : With(rest));
    }

    private Slot With(Element child)
    {
        var copy = (Slot)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Padding : Slot
{
    public double Left { get; init; }
    public double Top { get; init; }
    public double Right { get; init; }
    public double Bottom { get; init; }

    protected override double InnerWidth(double width) => Math.Max(0, width - Left - Right);
    protected override double InnerHeight(double height) => height - Top - Bottom;

    public override XSize Measure(LayoutContext context, double width)
    {
        var inner = base.Measure(context, width);
        return new XSize(inner.Width + Left + Right, inner.Height + Top + Bottom);
    }

    public override void Draw(LayoutContext context, XRect box) =>
        base.Draw(context, new XRect(box.X + Left, box.Y + Top,
            Math.Max(0, box.Width - Left - Right), Math.Max(0, box.Height - Top - Bottom)));
}

internal sealed class Background : Slot
{
    public string Color { get; init; } = "#FFFFFF";

    public override void Draw(LayoutContext context, XRect box)
    {
        context.Graphics.DrawRectangle(Paint.Brush(Color), box);
        base.Draw(context, box);
    }
}

/// <summary>Lines drawn inside the edges of the box, over the child.</summary>
internal sealed class Border : Slot
{
    public double Left { get; init; }
    public double Top { get; init; }
    public double Right { get; init; }
    public double Bottom { get; init; }
    public string Color { get; set; } = "#000000";

    public override void Draw(LayoutContext context, XRect box)
    {
        base.Draw(context, box);
        var brush = Paint.Brush(Color);
        var graphics = context.Graphics;
        if (Left > 0) graphics.DrawRectangle(brush, box.X, box.Y, Left, box.Height);
        if (Top > 0) graphics.DrawRectangle(brush, box.X, box.Y, box.Width, Top);
        if (Right > 0) graphics.DrawRectangle(brush, box.Right - Right, box.Y, Right, box.Height);
        if (Bottom > 0) graphics.DrawRectangle(brush, box.X, box.Bottom - Bottom, box.Width, Bottom);
    }
}

internal sealed class StyleSlot : Slot
{
    public required Func<TextStyle, TextStyle> Change { get; init; }

    protected override LayoutContext Inner(LayoutContext context) => context with { Style = Change(context.Style) };
}

/// <summary>A fixed width, a fixed height, or both.</summary>
internal sealed class Constrained : Slot
{
    public double? Width { get; init; }
    public double? Height { get; init; }

    protected override bool Breaks => Height is null;
    protected override double InnerWidth(double width) => Width is { } fixedWidth ? Math.Min(fixedWidth, width) : width;

    public override XSize Measure(LayoutContext context, double width)
    {
        var inner = base.Measure(context, width);
        return new XSize(Width is null ? inner.Width : InnerWidth(width), Height ?? inner.Height);
    }

    public override void Draw(LayoutContext context, XRect box) =>
        base.Draw(context, new XRect(box.X, box.Y, InnerWidth(box.Width), Height ?? box.Height));
}

/// <summary>
/// Places the child at its own size inside the box: 0 is left or top, 0.5 the middle, 1 right or
/// bottom; an axis left null keeps the box's extent.
/// </summary>
internal sealed class Alignment : Slot
{
    public double? Horizontal { get; init; }
    public double? Vertical { get; init; }

    protected override bool Breaks => Vertical is null;

    public override void Draw(LayoutContext context, XRect box)
    {
        var size = Measure(context, box.Width);
        double width = Horizontal is null ? box.Width : Math.Min(size.Width, box.Width);
        double height = Vertical is null ? box.Height : Math.Min(size.Height, box.Height);
        base.Draw(context, new XRect(
            box.X + (box.Width - width) * (Horizontal ?? 0),
            box.Y + (box.Height - height) * (Vertical ?? 0),
            width, height));
    }
}

/// <summary>Items stacked top to bottom, each as wide as the column.</summary>
internal sealed class Column : Element
{
    public List<Element> Items { get; init; } = new();
    public double Spacing { get; set; }

    public override XSize Measure(LayoutContext context, double width)
    {
        double usedWidth = 0, height = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var size = Items[i].Measure(context, width);
            usedWidth = Math.Max(usedWidth, size.Width);
            height += size.Height + (i > 0 ? Spacing : 0);
        }

        return new XSize(usedWidth, height);
    }

    public override void Draw(LayoutContext context, XRect box)
    {
        double y = box.Y;
        foreach (var item in Items)
        {
            double height = item.Measure(context, box.Width).Height;
            item.Draw(context, new XRect(box.X, y, box.Width, height));
            y += height + Spacing;
        }
    }

    public override (Element? Fit, Element? Remainder) Split(LayoutContext context, double width, double height, bool force)
    {
        var fitted = new List<Element>();
        double used = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            double gap = fitted.Count > 0 ? Spacing : 0;
            double itemHeight = Items[i].Measure(context, width).Height;
            if (used + gap + itemHeight <= height + Epsilon)
            {
                fitted.Add(Items[i]);
                used += gap + itemHeight;
                continue;
            }

            var (fit, rest) = Items[i].Split(context, width, height - used - gap, force && fitted.Count == 0);
            if (fit is not null)
                fitted.Add(fit);

            var remaining = Items.Skip(i + 1).ToList();
            if (rest is not null)
                remaining.Insert(0, rest);

            return (fitted.Count > 0 ? new Column { Items = fitted, Spacing = Spacing } : null,
                remaining.Count > 0 ? new Column { Items = remaining, Spacing = Spacing } : null);
        }

        return (this, null);
    }
}

/// <summary>
/// Items left to right: constant items keep their width, auto items take their content's width,
/// and relative items share what is left by weight. Every item is as tall as the row.
/// </summary>
internal sealed class Row : Element
{
    public enum Kind { Constant, Relative, Auto }

    public List<(Kind Kind, double Size, Slot Slot)> Items { get; } = new();

    private double[] Widths(LayoutContext context, double width)
    {
        var widths = new double[Items.Count];
        double left = width - Items.Where(item => item.Kind == Kind.Constant).Sum(item => item.Size);
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == Kind.Constant)
                widths[i] = Items[i].Size;
        }

        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == Kind.Auto)
            {
                widths[i] = Items[i].Slot.Measure(context, Math.Max(0, left)).Width;
                left -= widths[i];
            }
        }

        double weights = Items.Where(item => item.Kind == Kind.Relative).Sum(item => item.Size);
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == Kind.Relative)
                widths[i] = weights > 0 ? Math.Max(0, left) * Items[i].Size / weights : 0;
        }

        return widths;
    }

    public override XSize Measure(LayoutContext context, double width)
    {
        var widths = Widths(context, width);
        double height = 0;
        for (int i = 0; i < Items.Count; i++)
            height = Math.Max(height, Items[i].Slot.Measure(context, widths[i]).Height);

        return new XSize(Items.Any(item => item.Kind == Kind.Relative) ? width : widths.Sum(), height);
    }

    public override void Draw(LayoutContext context, XRect box)
    {
        var widths = Widths(context, box.Width);
        double x = box.X;
        for (int i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(context, new XRect(x, box.Y, widths[i], box.Height));
            x += widths[i];
        }
    }
}

/// <summary>
/// Cells fill the defined columns left to right, one row after another; the header rows come
/// first on every page the table reaches.
/// </summary>
internal sealed class Table : Element
{
    public List<(bool Relative, double Size)> Columns { get; init; } = new();
    public List<Element> HeaderCells { get; init; } = new();
    public List<Element> Cells { get; init; } = new();

    private double[] Widths(double width)
    {
        double left = width - Columns.Where(column => !column.Relative).Sum(column => column.Size);
        double weights = Columns.Where(column => column.Relative).Sum(column => column.Size);
        return Columns
            .Select(column => column.Relative ? (weights > 0 ? Math.Max(0, left) * column.Size / weights : 0) : column.Size)
            .ToArray();
    }

    private List<Element[]> Rows(List<Element> cells) => cells.Chunk(Math.Max(1, Columns.Count)).ToList();

    private static double RowHeight(LayoutContext context, Element[] row, double[] widths) =>
        row.Select((cell, i) => cell.Measure(context, i < widths.Length ? widths[i] : 0).Height).DefaultIfEmpty(0).Max();

    public override XSize Measure(LayoutContext context, double width)
    {
        var widths = Widths(width);
        double height = Rows(HeaderCells).Concat(Rows(Cells)).Sum(row => RowHeight(context, row, widths));
        return new XSize(width, height);
    }

    public override void Draw(LayoutContext context, XRect box)
    {
        var widths = Widths(box.Width);
        double y = box.Y;
        foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
        {
            double height = RowHeight(context, row, widths);
            double x = box.X;
            for (int i = 0; i < row.Length && i < widths.Length; i++)
            {
                row[i].Draw(context, new XRect(x, y, widths[i], height));
                x += widths[i];
            }

            y += height;
        }
    }

    public override (Element? Fit, Element? Remainder) Split(LayoutContext context, double width, double height, bool force)
    {
        var widths = Widths(width);
        var rows = Rows(Cells);
        double used = Rows(HeaderCells).Sum(row => RowHeight(context, row, widths));
        int count = 0;
        while (count < rows.Count)
        {
            double rowHeight = RowHeight(context, rows[count], widths);
            if (used + rowHeight > height + Epsilon && !(force && count == 0))
                break;

            used += rowHeight;
            count++;
        }

        if (count == rows.Count)
            return (this, null);

        Table Part(IEnumerable<Element[]> part) =>
            new() { Columns = Columns, HeaderCells = HeaderCells, Cells = part.SelectMany(row => row).ToList() };

        return (count > 0 ? Part(rows.Take(count)) : null, Part(rows.Skip(count)));
    }
}

internal sealed class TextSpan
{
    public required Func<LayoutContext, string> Text { get; init; }
    public TextStyle Style { get; set; } = new();
}

/// <summary>Spans wrapped into lines at spaces; a word wider than the line breaks between letters.</summary>
internal sealed class TextBlock : Element
{
    private static readonly Regex Words = new(@"[^ \t]+[ \t]*|[ \t]+", RegexOptions.CultureInvariant);

    public List<TextSpan> Spans { get; } = new();
    public double Align { get; set; }

    private sealed record Piece(string Text, XFont Font, string Color, double Width, double InkWidth);

    private sealed class Line
    {
        public List<Piece> Pieces { get; } = new();
        public double Width => Pieces.Sum(piece => piece.Width);
        public double InkWidth => Pieces.Count == 0 ? 0 : Width - Pieces[^1].Width + Pieces[^1].InkWidth;
        public double Height { get; private set; }
        public double Ascent { get; private set; }

        public void Fit(XFont font)
        {
            double height = font.GetHeight();
            Height = Math.Max(Height, height);
            Ascent = Math.Max(Ascent, height * font.CellAscent / font.CellSpace);
        }
    }

    private List<Line> Layout(LayoutContext context, double width)
    {
        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var style = span.Style.Over(context.Style);
            var font = Paint.Font(style);
            var paragraphs = span.Text(context).Replace("\r\n", "\n").Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0)
                    lines.Add(new Line());

                foreach (Match word in Words.Matches(paragraphs[p]))
                    Place(context, lines, word.Value, font, style.Color!, width);

                lines[^1].Fit(font);
            }
        }

        return lines;
    }

    private static void Place(LayoutContext context, List<Line> lines, string word, XFont font, string color, double width)
    {
        double Measure(string text) => text.Length == 0 ? 0 : context.Graphics.MeasureString(text, font).Width;

        var line = lines[^1];
        if (line.Pieces.Count > 0 && line.Width + Measure(word.TrimEnd()) > width + Epsilon)
        {
            if (word.Trim().Length == 0)
                return;

            line = new Line();
            lines.Add(line);
        }

        while (word.Length > 1 && line.Width + Measure(word.TrimEnd()) > width + Epsilon)
        {
            int count = 1;
            while (count < word.Length && line.Width + Measure(word[..(count + 1)]) <= width + Epsilon)
                count++;

            string part = word[..count];
            line.Pieces.Add(new Piece(part, font, color, Measure(part), Measure(part)));
            line.Fit(font);
            word = word[count..];
            line = new Line();
            lines.Add(line);
        }

        line.Pieces.Add(new Piece(word, font, color, Measure(word), Measure(word.TrimEnd())));
        line.Fit(font);
    }

    /// <summary>
    /// TextBlock has no Split of its own. A paragraph that does not fit moves to the next page
    /// whole, or, when it starts a page, is drawn whole even past the bottom margin. QuestPDF
    /// carries the remaining lines over to the next page instead.
    /// </summary>
    public override XSize Measure(LayoutContext context, double width)
    {
        var lines = Layout(context, width);
        return new XSize(lines.Max(line => line.InkWidth), lines.Sum(line => line.Height));
    }

    public override void Draw(LayoutContext context, XRect box)
    {
        double y = box.Y;
        foreach (var line in Layout(context, box.Width))
        {
            double x = box.X + (box.Width - line.InkWidth) * Align;
            foreach (var piece in line.Pieces)
            {
                context.Graphics.DrawString(piece.Text, piece.Font, Paint.Brush(piece.Color), x, y + line.Ascent, XStringFormats.BaseLineLeft);
                x += piece.Width;
            }

            y += line.Height;
        }
    }
}

/// <summary>An image scaled to fit its box, keeping its proportions, and centred in it.</summary>
internal sealed class ImageElement : Element
{
    public required byte[] Bytes { get; init; }

    public override XSize Measure(LayoutContext context, double width)
    {
        var info = SixLabors.ImageSharp.Image.Identify(Bytes);
        return info is null || info.Width == 0 ? new XSize(0, 0) : new XSize(width, width * info.Height / info.Width);
    }

    public override void Draw(LayoutContext context, XRect box)
    {
        using var image = XImage.FromStream(() => new MemoryStream(Bytes));
        double scale = Math.Min(box.Width / image.PixelWidth, box.Height / image.PixelHeight);
        double width = image.PixelWidth * scale, height = image.PixelHeight * scale;
        context.Graphics.DrawImage(image, box.X + (box.Width - width) / 2, box.Y + (box.Height - height) / 2, width, height);
    }
}

internal static class Paint
{
    /// <summary>A font on this machine that has the rupee sign.</summary>
    private static readonly string FontFamily = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";

    /// <summary>
    /// Every span gets the same family, chosen by operating system, because the style here carries
    /// only size, colour, bold and italic. QuestPDF's text style also names a font family.
    /// </summary>
    public static XFont Font(TextStyle style)
    {
        var fontStyle = (style.IsBold == true ? XFontStyle.Bold : XFontStyle.Regular)
                        | (style.IsItalic == true ? XFontStyle.Italic : XFontStyle.Regular);
        return new XFont(FontFamily, style.Size ?? 12, fontStyle, new XPdfFontOptions(PdfFontEncoding.Unicode));
    }

    /// <summary>"#RRGGBB", or "#AARRGGBB" with its alpha first.</summary>
    public static XSolidBrush Brush(string color)
    {
        string hex = color.TrimStart('#');
        uint value = Convert.ToUInt32(hex, 16);
        int alpha = hex.Length > 6 ? (int)(value >> 24) : 255;
        return new XSolidBrush(XColor.FromArgb(alpha, (int)(value >> 16) & 0xFF, (int)(value >> 8) & 0xFF, (int)value & 0xFF));
    }
}
