// Stand-in for QuestPDF, which no registry here serves: the types the quotation templates name,
// laid out and drawn by this folder's own code through PdfSharpCore.
namespace QuestPDF.Infrastructure;

/// <summary>A slot that takes exactly one child; every fluent call fills it and returns the next slot.</summary>
public interface IContainer
{
}

/// <summary>Receives the pages of a document.</summary>
public interface IDocumentContainer
{
    void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
}

/// <summary>
/// A text style in which every value left unset falls back to the style around it: the page's
/// default, then any DefaultTextStyle above the text.
/// </summary>
public sealed record TextStyle
{
    internal static readonly TextStyle Default = new() { Size = 12, Color = "#000000", IsBold = false, IsItalic = false };

    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal bool? IsBold { get; init; }
    internal bool? IsItalic { get; init; }

    public TextStyle FontSize(float value) => this with { Size = value };
    public TextStyle FontColor(string color) => this with { Color = color };
    public TextStyle Bold() => this with { IsBold = true };
    public TextStyle Italic() => this with { IsItalic = true };

    /// <summary>This style's values, with the unset ones taken from the surrounding style.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Size = Size ?? parent.Size,
        Color = Color ?? parent.Color,
        IsBold = IsBold ?? parent.IsBold,
        IsItalic = IsItalic ?? parent.IsItalic
    };
}

/// <summary>The PDF's document information entries.</summary>
public sealed class DocumentMetadata
{
    public string? Keywords { get; set; }
}
