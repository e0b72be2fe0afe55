/*
 * Fixes how item and quotation amounts are worked out. The number is read from the start of the
 * free-text quantity, and the discount comes off before tax. Each line is rounded to paise, and
 * QuotationTotals adds the rounded lines.
 */
using Quotation_Generator.Models;
using Xunit;

namespace QuotationGenerator.Tests;

public class QuotationAmountsTests
{
    [Fact]
    public void ItemAmountIsRoundedPerLineWithTheDiscountBeforeTax()
    {
        var item = new QuotationItem { Quantity = "2 Nos", UnitPrice = 149.99m, Discount = 10m, TaxPercent = 18m };

        Assert.Equal(2m, item.NumericQuantity);
        Assert.Equal(299.98m, item.BaseAmount);
        Assert.Equal(289.98m, item.TaxableAmount);
        // 18% of 289.98 is 52.1964, which rounds to 52.20.
        Assert.Equal(52.20m, item.TaxAmount);
        Assert.Equal(342.18m, item.Amount);
    }

    [Theory]
    [InlineData("1,000", 1000)]
    [InlineData("1,00,000.5 kg", 100000.5)]
    [InlineData(".5", 0.5)]
    [InlineData("Nos 2", 0)]
    public void QuantityTextReadsOnlyItsLeadingNumber(string quantity, decimal expected)
    {
        Assert.Equal(expected, new QuotationItem { Quantity = quantity }.NumericQuantity);
    }

    [Fact]
    public void DiscountAboveTheBaseAmountStopsAtZeroAndNegativesAreStoredAsZero()
    {
        var item = new QuotationItem { Quantity = "1", UnitPrice = 100m, Discount = 250m, TaxPercent = 18m };

        // The applied discount is capped at the base amount of 100, so the line comes to zero
        // instead of going negative.
        Assert.Equal(100m, item.AppliedDiscount);
        Assert.Equal(0m, item.Amount);

        item.UnitPrice = -5m;
        Assert.Equal(0m, item.UnitPrice);
    }

    [Fact]
    public void TotalsAddTheRoundedLineAmounts()
    {
        var items = new[]
        {
            new QuotationItem { Quantity = "3", UnitPrice = 0.125m, TaxPercent = 0m },
            new QuotationItem { Quantity = "2 Nos", UnitPrice = 149.99m, Discount = 10m, TaxPercent = 18m },
        };

        var totals = QuotationTotals.Calculate(items);

        // 3 x 0.125 = 0.375 rounds away from zero to 0.38.
        Assert.Equal(300.36m, totals.Subtotal);
        Assert.Equal(10m, totals.Discount);
        Assert.Equal(290.36m, totals.TaxableAmount);
        Assert.Equal(52.20m, totals.Tax);
        Assert.Equal(342.56m, totals.GrandTotal);
        Assert.Equal(items.Sum(item => item.Amount), totals.GrandTotal);
        // With no items, every total stays at its default of zero.
        Assert.Equal(default(QuotationTotals), QuotationTotals.Calculate(Array.Empty<QuotationItem>()));
    }
}
