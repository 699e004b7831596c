using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using GalvaRia.Model;

namespace GalvaRia.Trade.Widgets.Common.Formatting
{
    /// <summary>
    /// Avalonia value converter for formatting numerical values in Trade widget columns.
    /// Use in XAML bindings to apply a specific TradeFieldKind format to any numeric binding.
    /// Supports optional Security instance to properly format prices with market-specific precision.
    /// </summary>
    public sealed class TradeNumericConverter : IValueConverter
    {
        /// <summary>
        /// The field kind used to format the numeric value.
        /// </summary>
        public TradeFieldKind Kind { get; set; } = TradeFieldKind.Money;

        /// <summary>
        /// Optional security used for price formatting (digit resolution).
        /// If not set, falls back to 2 decimal digits (standard numeric formatting).
        /// </summary>
        public Security Security { get; set; }

        /// <summary>
        /// Convert numeric value (double/decimal/int) to formatted string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A Security passed as the binding parameter overrides the Security property.
            var security = parameter as Security ?? Security;
            // Long is routed through decimal so large values keep every digit. Any type not listed
            // here falls back to TryFormatGeneric.
            return value switch
            {
                null => Format(null, security),
                decimal d => TradeNumericFormat.Format(d, Kind, security),
                double d => TradeNumericFormat.Format(d, Kind, security),
                float f => TradeNumericFormat.Format((double)f, Kind, security),
                int i => TradeNumericFormat.Format(i, Kind, security),
                long l => TradeNumericFormat.Format((decimal)l, Kind, security),
                _ => TryFormatGeneric(value, security)
            };
        }

        /// <summary>
        /// One-way binding for display-only purposes; nothing is converted back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning DoNothing leaves the source value untouched when the binding is two-way.
            return BindingOperations.DoNothing;
        }

        private string Format(double? value, Security security)
        {
            return TradeNumericFormat.Format(value, Kind, security);
        }

        private string TryFormatGeneric(object value, Security security)
        {
            try
            {
                // Uses the invariant culture, so a numeric string such as "1.5" parses the same in
                // every locale.
                var converted = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return TradeNumericFormat.Format(converted, Kind, security);
            }
            catch
            {
                // A value that cannot be converted shows the placeholder instead of throwing
                // inside the binding.
                return "--";
            }
        }
    }
}
