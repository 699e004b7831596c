/*
 * Constants for decimal digit counts for price, money and greek values, plus a placeholder for
 * empty values.
 */
namespace GalvaRia.Trade.Widgets.Common.Formatting
{
    public static class TradeFieldDefaults
    {
        public const int DefaultPriceDigits = 2;
        public const int MoneyDigits = 2;
        public const int GreekDigits = 4;
        public const string EmptyPlaceholder = "--";
    }
}
