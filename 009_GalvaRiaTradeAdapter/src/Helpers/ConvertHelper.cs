using System.Globalization;
using System.Text.RegularExpressions;
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter.Helpers
{
    /// <summary>
    /// Conversions between counter fields and model values shared by the adapters.
    /// </summary>
    public static class ConvertHelper
    {
        // Futures options: product letters, 3 or 4 month digits, C or P (with or without dashes),
        // then the strike, e.g. m2405-C-3000, SR405C5000, IO2406-P-3500.
        private static readonly Regex OptionSymbolRegex = new(@"^[A-Za-z]+\d{3,4}-?[CP]-?\d+(\.\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Exchange id as the counter sends it ("SHFE", "czce", …); unknown or numeric text gives None.
        /// </summary>
        public static Exchange_F GetExchange(string exchangeId)
        {
            var value = exchangeId?.Trim();
            if (string.IsNullOrEmpty(value) || char.IsDigit(value[0]))
            {
                return Exchange_F.NONE;
            }
            return Enum.TryParse<Exchange_F>(value, true, out var exchange) && Enum.IsDefined(exchange) ? exchange : Exchange_F.NONE;
        }

        /// <summary>
        /// Joins a counter date (yyyyMMdd or yyyy-MM-dd) and time (HH:mm:ss); text that does not
        /// parse gives default(DateTime).
        /// </summary>
        public static DateTime ConvertDateTime(string date, string time)
        {
            var text = $"{date?.Trim()} {time?.Trim()}".Trim();
            string[] formats = { "yyyyMMdd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyyMMdd", "yyyy-MM-dd" };
            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
            {
                return value;
            }
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value : default;
        }

        public static bool IsOptionSymbol(string symbol)
        {
            return !string.IsNullOrWhiteSpace(symbol) && OptionSymbolRegex.IsMatch(symbol.Trim());
        }

        /// <summary>
        /// The host's code table (TradeAdapterRuntime.GetCodeModel) decides first. Without an entry,
        /// CZCE codes keep letters plus the last three digits (SR2405 → SR405) and other exchanges
        /// keep the code as it is.
        /// </summary>
        public static string GetTradeCode(string code, Exchange_F exchange)
        {
            if (string.IsNullOrEmpty(code))
            {
                return code;
            }
            var codeModel = TradeAdapterRuntime.GetCodeModel?.Invoke(code, exchange);
            if (codeModel != null && !string.IsNullOrEmpty(codeModel.TradeCode))
            {
                return codeModel.TradeCode;
            }
            if (exchange != Exchange_F.CZCE)
            {
                return code;
            }
            var match = Regex.Match(code, @"^([A-Za-z]+)(\d{3,4})(.*)$");
            return match.Success && match.Groups[2].Length == 4
                ? match.Groups[1].Value + match.Groups[2].Value.Substring(1) + match.Groups[3].Value
                : code;
        }
    }
}
