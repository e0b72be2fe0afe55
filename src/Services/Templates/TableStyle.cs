namespace Quotation_Generator.Services.Templates;

/// <summary>
/// Color/line tokens for the shared items table; templates only choose how that grid is drawn.
/// </summary>
public sealed record TableStyle
{
    public string HeaderBackground { get; init; } = Navy;
    public string HeaderForeground { get; init; } = White;
    public string RowBackground { get; init; } = White;
    /// <summary>
    /// The alternate row color gives banded rows by default; a template can set it equal to the row
    /// color to remove the bands.
    /// </summary>
    public string AltRowBackground { get; init; } = "#F1F5F9";
    public string LineColor { get; init; } = Border;
    /// <summary>
    /// This is left null by default so it can mean no separate header line color.
    /// </summary>
    public string? HeaderLineColor { get; init; }
    public TableLines Lines { get; init; } = TableLines.Grid;
    public bool Compact { get; init; }
    public float HeaderFontSize { get; init; } = 8.2f;
    public float BodyFontSize { get; init; } = 10.5f;
    public float CellPadding { get; init; } = 7;
}
