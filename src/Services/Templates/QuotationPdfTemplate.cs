/*
 * Defines what each quotation layout supplies, and Compose runs the subclass's page layout before
 * applying the watermark.
 */
using System.Collections.Generic;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace Quotation_Generator.Services.Templates;

/// <summary>Base class for a selectable quotation PDF layout.</summary>
public abstract class QuotationPdfTemplate
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract IReadOnlyList<SketchBlock> Sketch { get; }

    protected abstract void ComposePage(PageDescriptor page, PdfContext context);

    /// <summary>
    /// Both sizes are passed to the watermark call, so a template that changes its page size should
    /// override them to keep the watermark sized to match.
    /// </summary>
    public virtual float PageWidth => PageSizes.A4.Width;
    public virtual float PageHeight => PageSizes.A4.Height;

    public void Compose(PageDescriptor page, PdfContext context)
    {
        ComposePage(page, context);
        PdfKit.ApplyWatermark(page, context.WatermarkText, PageWidth, PageHeight);
    }
}
