using System.Globalization;

namespace GalvaRia.TradeAdapter.Helpers
{
    /// <summary>
    /// Number reading for SDK text fields (invariant culture, so "12.5" reads the same on every
    /// machine) and a division that guards against a zero divisor.
    /// </summary>
    public static class AdapterStringExtensions
    {
        public static double ToDouble(this string value, double defaultValue = 0d)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        public static int ToInt(this string value, int defaultValue = 0)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        public static long ToLong(this string value, long defaultValue = 0)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// numerator / denominator, or defaultValue when the denominator is 0.
        /// </summary>
        public static double Divide(this double numerator, double denominator, double defaultValue)
        {
            return denominator == 0 ? defaultValue : numerator / denominator;
        }
    }
}
