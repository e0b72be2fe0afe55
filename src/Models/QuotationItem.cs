/*
 * Holds one quotation line and derives its money values: the free-text quantity is parsed to a
 * number, multiplied by unit price, reduced by a capped discount, then taxed, each step rounded to
 * two places. Derived values are recomputed on every read and skipped by JSON. Setters normalise
 * input, ignore equal assignments, and announce the edited property plus every derived one so
 * bound views refresh.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quotation_Generator.Models;

public class QuotationItem : INotifyPropertyChanged
{
    // Quantity accepts a unit after the number ("1 No", "2 Nos"); the unit
    // doesn't enter the amount.
    private static readonly Regex LeadingNumberRegex = new(
        @"^\s*(?<number>[0-9]+(?:,[0-9]{2,3})*(?:\.[0-9]+)?|\.[0-9]+)",
        RegexOptions.CultureInvariant);

    private int _slNo;
    private string _description = string.Empty;
    private string _quantity = "0";
    private decimal _unitPrice;
    private decimal _taxPercent;
    private decimal _discount;

    public int SlNo
    {
        get => _slNo;
        set
        {
            if (_slNo != value)
            {
                _slNo = value;
                OnPropertyChanged(nameof(SlNo));
            }
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            var normalized = value ?? string.Empty;
            if (_description != normalized)
            {
                _description = normalized;
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    public string Quantity
    {
        get => _quantity;
        set
        {
            var normalized = value ?? string.Empty;
            if (_quantity != normalized)
            {
                _quantity = normalized;
                OnPropertyChanged(nameof(Quantity));
                // NumericQuantity is read from this text, so it changes whenever the text does.
                OnPropertyChanged(nameof(NumericQuantity));
                NotifyCalculatedProperties();
            }
        }
    }

    public decimal UnitPrice
    {
        get => _unitPrice;
        set
        {
            // Negatives clamp to zero before the comparison, so setting -5 while the price is
            // already 0 raises no event.
            var normalized = Math.Max(0m, value);
            if (_unitPrice != normalized)
            {
                _unitPrice = normalized;
                OnPropertyChanged(nameof(UnitPrice));
                NotifyCalculatedProperties();
            }
        }
    }

    public decimal TaxPercent
    {
        get => _taxPercent;
        set
        {
            var normalized = Math.Max(0m, value);
            if (_taxPercent != normalized)
            {
                _taxPercent = normalized;
                OnPropertyChanged(nameof(TaxPercent));
                NotifyCalculatedProperties();
            }
        }
    }

    public decimal Discount
    {
        get => _discount;
        set
        {
            var normalized = Math.Max(0m, value);
            if (_discount != normalized)
            {
                _discount = normalized;
                OnPropertyChanged(nameof(Discount));
                NotifyCalculatedProperties();
            }
        }
    }

    [JsonIgnore]
    public decimal NumericQuantity
    {
        get
        {
            // Captures a leading number whose commas group two or three digits: '1,50,000.5 Nos'
            // gives '1,50,000.5', then 150000.5 once the commas are stripped. Text not starting
            // with a digit or dot, such as '-2', gives 0.
            var match = LeadingNumberRegex.Match(_quantity);
            if (!match.Success)
            {
                return 0m;
            }

            var numberText = match.Groups["number"].Value.Replace(",", string.Empty);
            // The commas are already gone, so only a decimal point is allowed; a value too large
            // for decimal fails the parse and also returns 0.
            return decimal.TryParse(
                numberText,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var quantity)
                ? quantity
                : 0m;
        }
    }

    /// <summary>
    /// Rounds half away from zero: quantity 2.5 at 10.99 is 27.475, kept as 27.48.
    /// </summary>
    [JsonIgnore]
    public decimal BaseAmount => RoundMoney(NumericQuantity * UnitPrice);

    /// <summary>
    /// With base 100 and discount 150, only 100 applies, so the taxable amount is 0 and never
    /// negative.
    /// </summary>
    [JsonIgnore]
    public decimal AppliedDiscount => Math.Min(RoundMoney(Discount), BaseAmount);

    [JsonIgnore]
    public decimal TaxableAmount => BaseAmount - AppliedDiscount;

    /// <summary>
    /// Tax on 27.48 at 18 percent is 4.9464, rounded to 4.95; Amount is then 32.43.
    /// </summary>
    [JsonIgnore]
    public decimal TaxAmount => RoundMoney(TaxableAmount * TaxPercent / 100m);

    [JsonIgnore]
    public decimal Amount => TaxableAmount + TaxAmount;

    /// <summary>
    /// Amount is non-negative with at most two decimals, since every term is rounded. So 1234.56
    /// splits into '1,234' under comma grouping and '56', and 7.05 gives '7' and '05'.
    /// </summary>
    [JsonIgnore]
    public string AmountWholePart => decimal.Truncate(Amount).ToString("N0", CultureInfo.CurrentCulture);

    [JsonIgnore]
    public string AmountDecimalDigits =>
        ((Amount - decimal.Truncate(Amount)) * 100m).ToString("00", CultureInfo.InvariantCulture);

    private static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private void NotifyCalculatedProperties()
    {
        OnPropertyChanged(nameof(BaseAmount));
        OnPropertyChanged(nameof(AppliedDiscount));
        OnPropertyChanged(nameof(TaxableAmount));
        OnPropertyChanged(nameof(TaxAmount));
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(AmountWholePart));
        OnPropertyChanged(nameof(AmountDecimalDigits));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
