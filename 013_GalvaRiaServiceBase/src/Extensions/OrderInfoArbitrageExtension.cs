/*
 * Extension methods on OrderInfo that detect two-leg arbitrage orders and build display text for
 * the offset and hedge flag. Every method first calls IsTwoLegArbitrage. Orders on other
 * exchanges, or with a LegSecondOffset of Offset.None, are therefore treated as single-leg.
 */
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Extensions;

/// <summary>
/// 双边套利委托（<see cref="Exchange_F.CZCE"/>/<see cref="Exchange_F.CFFEX"/>）第二腿开平扩展。
/// </summary>
public static class OrderInfoArbitrageExtension
{
    /// <summary>
    /// 判断是否为双边套利委托（交易所 CZCE/CFFEX 且第二腿开平字段非 0）。
    /// </summary>
    public static bool IsTwoLegArbitrage(this OrderInfo order)
    {
        if (order.Exchange != Exchange_F.CZCE && order.Exchange != Exchange_F.CFFEX)
        {
            return false;
        }

        return order.LegSecondOffset != Offset.None;
    }

    /// <summary>
    /// 判断是否为混合开平：第一腿与第二腿开平方向不一致。
    /// </summary>
    public static bool IsMixedOffsetArbitrage(this OrderInfo order)
    {
        if (!IsTwoLegArbitrage(order))
        {
            return false;
        }

        // Only Open versus non-Open is compared, so two different closing offsets count as the
        // same direction. For example, an opening first leg with a closing second leg is mixed.
        var primaryOpen = order.Offset == Offset.Open;
        var secondOpen  = order.LegSecondOffset == Offset.Open;
        return primaryOpen != secondOpen;
    }

    /// <summary>
    /// 开平方向展示（常规：<c>GetEnumDescription</c>；双边：<c>开平方向&amp;第二腿开平方向</c>）。
    /// </summary>
    public static string GetOffsetDisplay(this OrderInfo order)
    {
        var primary = order.Offset.GetEnumDescription();
        if (!IsTwoLegArbitrage(order))
        {
            return primary;
        }

        // The result is the first leg's description, an ampersand, then the second leg's;
        // descriptions "A" and "B" give "A&B".
        return primary + "&" + order.LegSecondOffset.GetEnumDescription();
    }

    /// <summary>
    /// 投机套保方向展示（双边时合并第二腿）。
    /// </summary>
    public static string GetHedgeFlagDisplay(this OrderInfo order)
    {
        var primary = order.HedgeFlag.GetEnumDescription();
        if (!IsTwoLegArbitrage(order))
        {
            return primary;
        }

        return primary + "&" + order.LegSecondHedgeFlag.GetEnumDescription();
    }
}
