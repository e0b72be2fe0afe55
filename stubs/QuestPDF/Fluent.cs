// Stand-in for QuestPDF, which no registry here serves: the fluent calls the quotation templates
// make, each building one element of QuestPDF.Drawing's layout.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = new();
    private DocumentMetadata _metadata = new();

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    public Document WithMetadata(DocumentMetadata metadata)
    {
        _metadata = metadata;
        return this;
    }

    /// <summary>Lays out every page first, so the total page count is known while drawing.</summary>
    public void GeneratePdf(string filePath)
    {
        using var pdf = new PdfDocument();
        pdf.Info.Keywords = _metadata.Keywords ?? string.Empty;

        var measure = XGraphics.CreateMeasureContext(new XSize(1, 1), XGraphicsUnit.Point, XPageDirection.Downwards);
        var laidOut = _pages
            .SelectMany(page => page.Paginate(new LayoutContext(measure, page.Style, 0, 0)).Select(content => (page, content)))
            .ToList();

        for (int i = 0; i < laidOut.Count; i++)
        {
            var (page, content) = laidOut[i];
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            page.Draw(new LayoutContext(graphics, page.Style, i + 1, laidOut.Count), content);
        }

        pdf.Save(filePath);
    }
}

/// <summary>
/// One page layout, repeated for as many pages as its content needs: the header, content and
/// footer sit inside the margins; the background and foreground cover the whole sheet.
/// </summary>
public sealed class PageDescriptor
{
    private readonly Slot _header = new(), _content = new(), _footer = new(), _background = new(), _foreground = new();
    private double _left, _top, _right, _bottom;
    private string _color = "#FFFFFF";

    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal TextStyle Style { get; private set; } = TextStyle.Default;

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => _left = _top = _right = _bottom = value;
    public void MarginVertical(float value) => _top = _bottom = value;
    public void MarginHorizontal(float value) => _left = _right = value;
    public void MarginLeft(float value) => _left = value;
    public void MarginTop(float value) => _top = value;
    public void MarginRight(float value) => _right = value;
    public void MarginBottom(float value) => _bottom = value;
    public void PageColor(string color) => _color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);

    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;
    public IContainer Background() => _background;
    public IContainer Foreground() => _foreground;

    private double ContentWidth => PageSize.Width - _left - _right;

    internal IEnumerable<Element> Paginate(LayoutContext context)
    {
        double height = PageSize.Height - _top - _bottom
                        - _header.Measure(context, ContentWidth).Height
                        - _footer.Measure(context, ContentWidth).Height;
        // When content is too tall for an empty page, this stub takes it whole and draws it past
        // the bottom margin, because the first Split on each page is forced. QuestPDF instead
        // throws a layout exception.
        Element? rest = _content;
        while (rest is not null)
        {
            (var fit, rest) = rest.Split(context, ContentWidth, height, force: true);
            yield return fit!;
        }
    }

    internal void Draw(LayoutContext context, Element content)
    {
        var sheet = new XRect(0, 0, PageSize.Width, PageSize.Height);
        double headerHeight = _header.Measure(context, ContentWidth).Height;
        double footerHeight = _footer.Measure(context, ContentWidth).Height;

        context.Graphics.DrawRectangle(Paint.Brush(_color), sheet);
        _background.Draw(context, sheet);
        _header.Draw(context, new XRect(_left, _top, ContentWidth, headerHeight));
        content.Draw(context, new XRect(_left, _top + headerHeight, ContentWidth,
            PageSize.Height - _top - _bottom - headerHeight - footerHeight));
        _footer.Draw(context, new XRect(_left, PageSize.Height - _bottom - footerHeight, ContentWidth, footerHeight));
        _foreground.Draw(context, sheet);
    }
}

public sealed class ColumnDescriptor
{
    internal Column Column { get; } = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Slot();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal Row Row { get; } = new();

    public IContainer ConstantItem(float width) => Add(Row.Kind.Constant, width);
    public IContainer RelativeItem(float weight = 1) => Add(Row.Kind.Relative, weight);
    public IContainer AutoItem() => Add(Row.Kind.Auto, 0);

    private Slot Add(Row.Kind kind, double size)
    {
        var slot = new Slot();
        Row.Items.Add((kind, size, slot));
        return slot;
    }
}

public class TableCellDescriptor
{
    internal List<Element> Cells { get; } = new();

    public IContainer Cell()
    {
        var slot = new Slot();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TableDescriptor : TableCellDescriptor
{
    internal TableColumnsDefinitionDescriptor Columns { get; } = new();
    internal TableCellDescriptor HeaderCells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<(bool Relative, double Size)> Columns { get; } = new();

    public void ConstantColumn(float width) => Columns.Add((false, width));
    public void RelativeColumn(float weight = 1) => Columns.Add((true, weight));
}

public sealed class TextDescriptor
{
    internal TextBlock Block { get; } = new();

    public TextSpanDescriptor Span(string text) => Add(_ => text);
    public TextSpanDescriptor CurrentPageNumber() => Add(context => context.PageNumber.ToString());
    public TextSpanDescriptor TotalPages() => Add(context => context.TotalPages.ToString());

    private TextSpanDescriptor Add(Func<LayoutContext, string> text)
    {
        var span = new TextSpan { Text = text };
        Block.Spans.Add(span);
        return new TextSpanDescriptor(Block, span);
    }
}

/// <summary>Styles one span; the alignment calls set the whole text block's alignment.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextBlock _block;
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextBlock block, TextSpan span)
    {
        _block = block;
        _span = span;
    }

    public TextSpanDescriptor FontSize(float value) => Style(_span.Style.FontSize(value));
    public TextSpanDescriptor FontColor(string color) => Style(_span.Style.FontColor(color));
    public TextSpanDescriptor Bold() => Style(_span.Style.Bold());
    public TextSpanDescriptor Italic() => Style(_span.Style.Italic());
    /// <summary>
    /// The factor is ignored: each line is as tall as its largest font's own height. QuestPDF
    /// scales the line spacing by this factor.
    /// </summary>
    public TextSpanDescriptor LineHeight(float factor) => this;

    public TextSpanDescriptor AlignLeft() => Align(0);
    public TextSpanDescriptor AlignCenter() => Align(0.5);
    public TextSpanDescriptor AlignRight() => Align(1);
    /// <summary>
    /// In this stub the text keeps the block's current alignment. QuestPDF would stretch each full
    /// line to both edges.
    /// </summary>
    public TextSpanDescriptor Justify() => this;

    private TextSpanDescriptor Style(TextStyle style)
    {
        _span.Style = style;
        return this;
    }

    private TextSpanDescriptor Align(double align)
    {
        _block.Align = align;
        return this;
    }
}

public sealed class ImageDescriptor
{
    internal ImageDescriptor()
    {
    }

    /// <summary>
    /// This changes nothing in this stub: the image is always measured at the full width and then
    /// shrunk and centred to fit the box it is given. In QuestPDF this call selects the scaling
    /// mode.
    /// </summary>
    public ImageDescriptor FitArea() => this;
    /// <summary>
    /// The DPI is ignored and the image bytes are drawn as given. QuestPDF resamples raster images
    /// to this resolution.
    /// </summary>
    public ImageDescriptor WithRasterDpi(int dpi) => this;
}

public static class ContainerExtensions
{
    private static T Add<T>(this IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        return element;
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);
    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static IContainer Padding(this IContainer container, float value) =>
        container.Add(new Padding { Left = value, Top = value, Right = value, Bottom = value });
    public static IContainer PaddingVertical(this IContainer container, float value) =>
        container.Add(new Padding { Top = value, Bottom = value });
    public static IContainer PaddingHorizontal(this IContainer container, float value) =>
        container.Add(new Padding { Left = value, Right = value });
    public static IContainer PaddingTop(this IContainer container, float value) => container.Add(new Padding { Top = value });
    public static IContainer PaddingBottom(this IContainer container, float value) => container.Add(new Padding { Bottom = value });
    public static IContainer PaddingLeft(this IContainer container, float value) => container.Add(new Padding { Left = value });

    public static IContainer Background(this IContainer container, string color) => container.Add(new Background { Color = color });

    public static IContainer Border(this IContainer container, float value) =>
        container.Add(new Border { Left = value, Top = value, Right = value, Bottom = value });
    public static IContainer BorderTop(this IContainer container, float value) => container.Add(new Border { Top = value });
    public static IContainer BorderBottom(this IContainer container, float value) => container.Add(new Border { Bottom = value });
    public static IContainer BorderLeft(this IContainer container, float value) => container.Add(new Border { Left = value });
    public static IContainer BorderRight(this IContainer container, float value) => container.Add(new Border { Right = value });

    /// <summary>Colours the border that the previous call drew.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (container is Border border)
            border.Color = color;
        return container;
    }

    public static IContainer Width(this IContainer container, float value) => container.Add(new Constrained { Width = value });
    public static IContainer Height(this IContainer container, float value) => container.Add(new Constrained { Height = value });

    public static IContainer AlignLeft(this IContainer container) => container.Add(new Alignment { Horizontal = 0 });
    public static IContainer AlignCenter(this IContainer container) => container.Add(new Alignment { Horizontal = 0.5 });
    public static IContainer AlignRight(this IContainer container) => container.Add(new Alignment { Horizontal = 1 });
    public static IContainer AlignTop(this IContainer container) => container.Add(new Alignment { Vertical = 0 });
    public static IContainer AlignMiddle(this IContainer container) => container.Add(new Alignment { Vertical = 0.5 });
    public static IContainer AlignBottom(this IContainer container) => container.Add(new Alignment { Vertical = 1 });

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler) =>
        container.Add(new StyleSlot { Change = handler });

    // Accepted and passed through: the content keeps its place, size and angle.
    public static IContainer ScaleToFit(this IContainer container) => container.Add(new Slot());
    public static IContainer Unconstrained(this IContainer container) => container.Add(new Slot());
    public static IContainer Rotate(this IContainer container, float angle) => container.Add(new Slot());
    public static IContainer OffsetX(this IContainer container, float value) => container.Add(new Slot());
    public static IContainer OffsetY(this IContainer container, float value) => container.Add(new Slot());

    /// <summary>Accepted; a vector image draws nothing here.</summary>
    public static void Svg(this IContainer container, string svg)
    {
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        container.Add(descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        container.Add(descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        container.Add(new Table
        {
            Columns = descriptor.Columns.Columns,
            HeaderCells = descriptor.HeaderCells.Cells,
            Cells = descriptor.Cells
        });
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var descriptor = new TextDescriptor();
        container.Add(descriptor.Block);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        container.Add(descriptor.Block);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] imageData)
    {
        container.Add(new ImageElement { Bytes = imageData });
        return new ImageDescriptor();
    }
}
