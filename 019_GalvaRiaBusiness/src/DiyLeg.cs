/*
 * Identifies one order leg by market and code strings, with a display text that plays no part in
 * equality.
 */
using GalvaRia.Model;

namespace GalvaRia.Business;

/// <summary>
/// 下单腿
/// </summary>
public class DiyLeg
{
    /// <summary>
    /// 市场
    /// </summary>
    public string MarketStr { set; get; }

    /// <summary>
    /// 代码
    /// </summary>
    public string CodeStr { set; get; }

    public string DisplayStr { set; get; }

    /// <summary>
    /// Creates a new Security from the two strings on each call.
    /// </summary>
    public Security GetSecurity()
    {
        return new Security(MarketStr, CodeStr);
    }

    public DiyLeg()
    {
    }

    public DiyLeg(string market, string code)
    {
        MarketStr = market;
        CodeStr = code;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        var other = obj as DiyLeg;
        if (other == null)
        {
            return false;
        }

        return MarketStr == other.MarketStr && CodeStr == other.CodeStr;
    }

    /// <summary>
    /// Uses MarketStr alone and falls back to CodeStr only when MarketStr is null; equal legs share
    /// the same MarketStr, so the hashes stay consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return MarketStr?.GetHashCode() ?? CodeStr?.GetHashCode() ?? 0;
    }

    public static bool operator ==(DiyLeg lhs, DiyLeg rhs)
    {
        // Casts to object so that the null checks don't call this operator again.
        if ((object)lhs == null && (object)rhs == null)
            return true;

        if ((object)lhs == null || (object)rhs == null)
            return false;

        return lhs.MarketStr == rhs.MarketStr && lhs.CodeStr == rhs.CodeStr;
    }

    public static bool operator !=(DiyLeg lhs, DiyLeg rhs)
    {
        return !(lhs == rhs);
    }
}
