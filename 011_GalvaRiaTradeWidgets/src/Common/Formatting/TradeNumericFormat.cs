/*
 * Turns nullable doubles, decimals and ints into display strings according to a TradeFieldKind,
 * and picks one of three brushes by the sign of a number. Doubles are first checked for null, NaN
 * and infinity, which all show as "--", and are then converted to decimal. From there, every kind
 * is formatted by FormatCore using decimal arithmetic and the invariant culture. Fixed-point kinds
 * then have trailing fractional zeros, and any bare decimal point, removed by TrimTrailingZeros.
 */
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Model;
using System;
using System.Globalization;

namespace GalvaRia.Trade.Widgets.Common.Formatting
{
    public static class TradeNumericFormat
    {
        private static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;

        public static string Format(double? value, TradeFieldKind kind, Security security = null)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                return "--";
            }

            // Convert.ToDecimal keeps at most 15 significant digits. Values outside the decimal
            // range become 0 through NormalizeFromDouble, so 1e30 prints "0".
            return FormatCore(NormalizeFromDouble(value.Value), kind, security);
        }

        public static string Format(decimal? value, TradeFieldKind kind, Security security = null)
        {
            return value.HasValue ? FormatCore(value.Value, kind, security) : "--";
        }

        public static string Format(int value, TradeFieldKind kind, Security security = null)
        {
            return FormatCore(value, kind, security);
        }

        public static IBrush ResolvePnLBrush(decimal value, IBrush positiveBrush, IBrush negativeBrush, IBrush neutralBrush)
        {
            if (value > 0m)
            {
                return positiveBrush;
            }

            if (value < 0m)
            {
                return negativeBrush;
            }

            return neutralBrush;
        }

        public static IBrush ResolvePnLBrush(double value, IBrush positiveBrush, IBrush negativeBrush, IBrush neutralBrush)
        {
            // NaN and infinity count as neutral rather than as positive or negative.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return neutralBrush;
            }

            return ResolvePnLBrush(NormalizeFromDouble(value), positiveBrush, negativeBrush, neutralBrush);
        }

        private static string FormatCore(decimal value, TradeFieldKind kind, Security security)
        {
            // Price and PriceDiff use digits derived from the security. Ratio is scaled by 100
            // before the percent sign is added, while Percent is taken as already scaled, so 0.25
            // gives "25%" for Ratio but "0.25%" for Percent. Kinds not listed fall back to two
            // digits.
            return kind switch
            {
                TradeFieldKind.Price => FormatFixed(value, ResolvePriceDigits(security)),
                TradeFieldKind.PriceDiff => FormatFixed(value, ResolvePriceDigits(security)),
                TradeFieldKind.Volume => FormatVolume(value),
                TradeFieldKind.Money => FormatFixed(value, 2),
                TradeFieldKind.PnL => FormatFixed(value, 2),
                TradeFieldKind.Ratio => FormatFixed(value * 100m, 2) + "%",
                TradeFieldKind.Percent => FormatFixed(value, 2) + "%",
                TradeFieldKind.Greek => FormatFixed(value, 4),
                _ => FormatFixed(value, 2)
            };
        }

        private static int ResolvePriceDigits(Security security)
        {
            // No security, or one that Security.IsNullOrBad rejects, gives two decimal places.
            if (security == null || Security.IsNullOrBad(security))
            {
                return 2;
            }

            return (int)CodeDecimalHelper.ResolveDisplayDigits(security);
        }

        private static string FormatFixed(decimal value, int digits)
        {
            // F-format always emits the decimal point when digits is above zero, so the trimming
            // step is what turns "12.50" into "12.5".
            return TrimTrailingZeros(value.ToString("F" + digits.ToString(), InvariantCulture));
        }

        private static string TrimTrailingZeros(string formatted)
        {
            // For "3.00", end walks back past both zeros to the dot, and the dot is then dropped
            // too, giving "3". A string with no dot, such as F0 output, is returned unchanged.
            var dotIndex = formatted.IndexOf('.');
            if (dotIndex < 0)
            {
                return formatted;
            }

            var end = formatted.Length - 1;
            while (end > dotIndex && formatted[end] == '0')
            {
                end--;
            }

            if (end == dotIndex)
            {
                end--;
            }

            return formatted.Substring(0, end + 1);
        }

        private static string FormatVolume(decimal value)
        {
            // Rounds to whole units with halves going away from zero, so 2.5 gives "3" and -2.5
            // gives "-3".
            var rounded = Math.Round(value, 0, MidpointRounding.AwayFromZero);
            return rounded.ToString("F0", InvariantCulture);
        }

        private static decimal NormalizeFromDouble(double value)
        {
            try
            {
                return Convert.ToDecimal(value);
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }
    }

}
