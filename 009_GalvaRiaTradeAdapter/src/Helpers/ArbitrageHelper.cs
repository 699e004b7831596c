using GalvaRia.Model;

namespace GalvaRia.TradeAdapter.Helpers
{
    /// <summary>
    /// Shape rules for exchange combination (spread) contracts, written "PREFIX leg1&amp;leg2",
    /// e.g. "SP a2401&amp;a2405": leg 0 is the first code, leg 1 the second.
    /// </summary>
    public static class ArbitrageHelper
    {
        public static bool IsCombineSymbol(this string symbol)
        {
            return TrySplitLegs(symbol, out _, out _);
        }

        /// <summary>
        /// 0 when legSymbol is the first leg of combSymbol, 1 when it is the second, -1 otherwise.
        /// </summary>
        public static int GetLegID(string combSymbol, string legSymbol)
        {
            if (!TrySplitLegs(combSymbol, out var leg1, out var leg2) || string.IsNullOrWhiteSpace(legSymbol))
            {
                return -1;
            }
            var leg = legSymbol.Trim();
            if (string.Equals(leg1, leg, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return string.Equals(leg2, leg, StringComparison.OrdinalIgnoreCase) ? 1 : -1;
        }

        /// <summary>
        /// Splits a two-leg flag string: "0&amp;1" or two characters such as "01" give leg1 "0" and
        /// leg2 "1"; any other shape (one flag, blank) is not two-legged.
        /// </summary>
        public static bool TryGetLegFlags(string flags, out string leg1, out string leg2)
        {
            leg1 = string.Empty;
            leg2 = string.Empty;
            var value = flags?.Trim('\0', ' ') ?? string.Empty;
            var parts = value.Split('&');
            if (parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0)
            {
                leg1 = parts[0];
                leg2 = parts[1];
                return true;
            }
            if (value.Length == 2)
            {
                leg1 = value.Substring(0, 1);
                leg2 = value.Substring(1, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A two-leg order is a combination symbol with a second-leg offset set (not None): leg 1
        /// takes Offset, leg 2 LegSecondOffset.
        /// </summary>
        public static bool TryResolveTwoLegOffset(SendOrderArg arg, out Offset leg1, out Offset leg2)
        {
            leg1 = arg?.Offset ?? default;
            leg2 = leg1;
            if (!IsTwoLegOrder(arg))
            {
                return false;
            }
            leg2 = arg!.LegSecondOffset;
            return true;
        }

        /// <summary>
        /// Same shape rule as TryResolveTwoLegOffset: leg 1 takes HedgeFlag, leg 2 LegSecondHedgeFlag.
        /// </summary>
        public static bool TryResolveTwoLegHedge(SendOrderArg arg, out HedgeFlag leg1, out HedgeFlag leg2)
        {
            leg1 = arg?.HedgeFlag ?? default;
            leg2 = leg1;
            if (!IsTwoLegOrder(arg))
            {
                return false;
            }
            leg2 = arg!.LegSecondHedgeFlag;
            return true;
        }

        private static bool IsTwoLegOrder(SendOrderArg? arg)
        {
            return arg != null && IsCombineSymbol(arg.Symbol) && arg.LegSecondOffset != Offset.None;
        }

        private static bool TrySplitLegs(string symbol, out string leg1, out string leg2)
        {
            leg1 = string.Empty;
            leg2 = string.Empty;
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return false;
            }
            var body = symbol.Trim();
            var space = body.LastIndexOf(' ');
            if (space >= 0)
            {
                body = body.Substring(space + 1);
            }
            var legs = body.Split('&');
            if (legs.Length != 2 || legs[0].Length == 0 || legs[1].Length == 0)
            {
                return false;
            }
            leg1 = legs[0];
            leg2 = legs[1];
            return true;
        }
    }
}
