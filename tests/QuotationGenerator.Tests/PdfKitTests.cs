/*
 * Pins down the text helpers the PDF templates use: amounts in words with lakh and crore grouping,
 * numbered terms, first-line commas in addresses, and template lookup by id.
 */
using Quotation_Generator.Services.Templates;
using Xunit;

namespace QuotationGenerator.Tests;

public class PdfKitTests
{
    [Theory]
    [InlineData(0, "Rupees Zero Only")]
    [InlineData(0.5, "Rupees Zero and Fifty Paise Only")]
    [InlineData(0.005, "Rupees Zero and One Paise Only")]
    [InlineData(-105, "Rupees One Hundred Five Only")]
    [InlineData(24081.01, "Rupees Twenty-Four Thousand Eighty-One and One Paise Only")]
    [InlineData(123456789, "Rupees Twelve Crore Thirty-Four Lakh Fifty-Six Thousand Seven Hundred Eighty-Nine Only")]
    [InlineData(12345678900, "Rupees One Thousand Two Hundred Thirty-Four Crore Fifty-Six Lakh Seventy-Eight Thousand Nine Hundred Only")]
    public void AmountInWordsUsesIndianGrouping(decimal amount, string expected)
    {
        Assert.Equal(expected, PdfKit.AmountInWords(amount));
    }

    [Fact]
    public void TermsAreNumberedEntriesWithContinuationLines()
    {
        // The forms '1.', '2 )' and '3.' with no space all become 'N)'. An unnumbered line gets an
        // empty label, blank lines are skipped, and an indented line joins the entry before it
        // with one space.
        var terms = PdfKit.ParseTerms("Read carefully\r\n1. Prices are final.\n\n2 ) Payment in advance\n   within 7 days.\n3.Delivery extra.");

        Assert.Equal(
            new[] { ("", "Read carefully"), ("1)", "Prices are final."), ("2)", "Payment in advance within 7 days."), ("3)", "Delivery extra.") },
            terms);
        Assert.Empty(PdfKit.ParseTerms("  "));
    }

    [Fact]
    public void FirstAddressLineGetsOneCommaOnlyWhenMoreLinesFollow()
    {
        Assert.Equal("12 MG Road,\nBengaluru", PdfKit.WithLineOneComma(" 12 MG Road \r\n\r\nBengaluru"));
        // An existing comma on the first line is not doubled.
        Assert.Equal("12 MG Road,\nBengaluru", PdfKit.WithLineOneComma("12 MG Road,\nBengaluru"));
        // A whitespace-only line after the first does not count as a further line, so no comma is
        // added.
        Assert.Equal("12 MG Road", PdfKit.WithLineOneComma("12 MG Road\n  "));
        Assert.Equal(string.Empty, PdfKit.WithLineOneComma(null));
    }

    [Fact]
    public void TemplateIdsAreFoundIgnoringCaseAndUnknownOnesFallBack()
    {
        Assert.Equal(10, QuotationTemplates.All.Select(template => template.Id).Distinct().Count());
        Assert.Equal("banner", QuotationTemplates.Find("BANNER").Id);
        Assert.Same(QuotationTemplates.Default, QuotationTemplates.Find("no-such-template"));
        // Lookup ignores case. An unknown id falls back to Default, and a null id to the first
        // entry in All.
        Assert.Same(QuotationTemplates.All[0], QuotationTemplates.Find(null!));
    }
}
