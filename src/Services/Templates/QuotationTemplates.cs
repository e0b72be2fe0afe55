/*
 * Holds the fixed list of layouts and resolves a stored id to one of them, falling back to the
 * first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quotation_Generator.Services.Templates;

/// <summary>The catalogue of available quotation layouts.</summary>
public static class QuotationTemplates
{
    public static QuotationPdfTemplate Default => All[0];

    /// <summary>
    /// Matching ignores case, so "Receipt" finds the receipt layout, and an id that matches no
    /// entry returns Default rather than null.
    /// </summary>
    public static QuotationPdfTemplate Find(string id) =>
        All.FirstOrDefault(template => string.Equals(template.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? Default;

    public static IReadOnlyList<QuotationPdfTemplate> All { get; } =
    [
        new ClassicTemplate(),
        new MinimalTemplate(),
        new SidebarTemplate(),
        new SerifTemplate(),
        new BannerTemplate(),
        new FormalTemplate(),
        new CardsTemplate(),
        new LandscapeTemplate(),
        new HeroTemplate(),
        new ReceiptTemplate(),
    ];
}
