namespace Quotation_Generator.Services.Templates;

/// <summary>A coloured rectangle in a template's preview sketch, in percent of the page.</summary>
public readonly record struct SketchBlock(double X, double Y, double Width, double Height, string Color);
