/*
 * Adds up each item's already rounded values, so GrandTotal equals the sum of the items' Amount;
 * an empty sequence gives all zeros.
 */
using System.Collections.Generic;

namespace Quotation_Generator.Models;

public readonly record struct QuotationTotals(
    decimal Subtotal,
    decimal Discount,
    decimal TaxableAmount,
    decimal Tax)
{
    public decimal GrandTotal => TaxableAmount + Tax;

    public static QuotationTotals Calculate(IEnumerable<QuotationItem> items)
    {
        decimal subtotal = 0, discount = 0, taxable = 0, tax = 0;
        foreach (var item in items)
        {
            subtotal += item.BaseAmount;
            discount += item.AppliedDiscount;
            taxable += item.TaxableAmount;
            tax += item.TaxAmount;
        }

        return new QuotationTotals(subtotal, discount, taxable, tax);
    }
}
