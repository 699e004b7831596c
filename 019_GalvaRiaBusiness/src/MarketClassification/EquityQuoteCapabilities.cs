/*
 * Decides, per market and user permission, whether equity quotes carry Level-2 data or are
 * delayed, and how many order-book levels to show; a null permission counts as no entitlement.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.MarketClassification;

/// <summary>
/// 股票行情能力判断器：集中处理 L2 与延时行情能力判断及档位深度计算。深度 0 表示不支持该市场档位。
/// </summary>
public static class EquityQuoteCapabilities {
    public static bool HasLevel2(Market market, IUserPermission permission) => market.IsEquityStockMarket() && market != Markets.USTM && (
        market.IsChinaStock() ? permission?.IsLevel2 == true :
        market.IsOneOfHongkong() ? permission?.IsHongkongLevel2 == true : false);

    public static bool IsDelayed(Market market, IUserPermission permission) => market.IsEquityStockMarket() && (
        market.IsOneOfHongkong() ? permission?.IsHongkongLevel2 != true :
        market.IsOneOfUsa() || market.IsOneOf(Markets.UsaBatsNyse, Markets.UsaBatsNsdq) ? permission?.IsUSARealtimeVip != true : false);

    /// <summary>
    /// Depth trace: a Hong Kong market gives 10 with IsHongkongLevel2 and 1 without it; a China
    /// stock gives 10 or 5; USTM is fixed at 5; non-equity markets give 0.
    /// </summary>
    public static int GetOrderBookDepth(Market market, IUserPermission permission) => market.IsEquityStockMarket() ? (
        market == Markets.USTM ? 5 :
        market.IsChinaStock() ? (HasLevel2(market, permission) ? 10 : 5) :
        market.IsOneOfHongkong() ? (HasLevel2(market, permission) ? 10 : 1) : 1) : 0;
}
