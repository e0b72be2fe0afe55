/*
 * Converts decimals to display text for WPF bindings and parses edited text back, treating blank
 * input as zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Quotation_Generator.Converters
{
    public sealed class DecimalTextConverter : IValueConverter
    {
        /// <summary>
        /// Uses at most two decimal places, so 3.456 shows as "3.46" and 7 as "7"; a non-decimal
        /// value shows "0".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is decimal decimalValue ? decimalValue.ToString("0.##", culture) : "0";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value?.ToString()?.Trim() ?? string.Empty;
            if (text.Length == 0)
            {
                return 0m;
            }

            // Unparseable text returns Binding.DoNothing, so the bound source keeps its previous
            // value.
            return decimal.TryParse(text, NumberStyles.Number, culture, out var parsed)
                ? parsed
                : Binding.DoNothing;
        }
    }
}
