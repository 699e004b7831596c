/*
 * Defines the order arguments for one leg of a multi-leg arbitrage and the leg identity they point
 * to. A DiyLeg is identified by its market and code strings, which GetSecurity turns into a
 * Security; equality ignores DisplayStr.
 */
using GalvaRia.Model;

namespace GalvaRia.Business
{
    public class DiyArbitrageLegArg
    {
        public DiyLeg Leg { get; set; }
        public OrderSide OrderSide { get; set; }//根据每次行情的不同，重新计算的最小拆分腿的方向
        public int Quantity { get; set; }
        public HedgeFlag HedgeFlag { get; set; }
        public OrderCommand OrderCommand { get; set; }//根据套利的不同，手动设置的最小拆分腿的方向
        public bool IsCalculate { get; set; }
        public bool IsInitiative { get; set; }
    }

    public class DiyLeg
    {
        public string MarketStr { get; set; }
        public string CodeStr { get; set; }
        public string DisplayStr { get; set; }
        public Security GetSecurity()
        {
            return new Security(MarketStr, CodeStr);
        }
        public DiyLeg()
        {

        }
        public DiyLeg(string market, string code)
        {
            this.MarketStr = market;
            this.CodeStr = code;
        }


        #region MyRegion

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            DiyLeg point = obj as DiyLeg;
            if (point == null)
            {
                return false;
            }
            return this.MarketStr == point.MarketStr && this.CodeStr == point.CodeStr;
        }

        public override int GetHashCode()
        {
            // The hash uses MarketStr alone and falls back to CodeStr only when MarketStr is null.
            // Legs that are equal under Equals share MarketStr, so their hashes match.
            return MarketStr?.GetHashCode() ?? CodeStr?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Two null references are equal and a single null never is; for non-null legs the rule
        /// matches Equals.
        /// </summary>
        public static bool operator ==(DiyLeg lhs, DiyLeg rhs)
        {
            // 双空 → 相等
            if (lhs is null && rhs is null) return true;
            if (lhs is null || rhs is null) return false;
            return lhs.MarketStr == rhs.MarketStr && lhs.CodeStr == rhs.CodeStr;
        }
        public static bool operator !=(DiyLeg lhs, DiyLeg rhs)
        {
            return !(lhs == rhs);
        }
        #endregion
    }
}
