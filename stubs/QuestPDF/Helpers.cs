// Stand-in for QuestPDF, which no registry here serves: page sizes in points, and the colour
// class that a template imports.
namespace QuestPDF.Helpers;

public sealed class PageSize
{
    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }

    /// <summary>The same sheet turned on its side.</summary>
    public PageSize Landscape() => new(Height, Width);
}

public static class PageSizes
{
    /// <summary>210 × 297 mm.</summary>
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

/// <summary>Named by a template's using static; none of its colours is called.</summary>
public static class Colors
{
}
