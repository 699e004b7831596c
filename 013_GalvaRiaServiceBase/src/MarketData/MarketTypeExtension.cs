/*
 * Sorts a Market into named groups by testing it against fixed sets of the static values in
 * Markets. Most predicates pass an explicit list to IsOneOf. The rest join other predicates here
 * with ||, so groups are built in layers: IsFutureOrSpot is built from IsHomeFutures and
 * IsNotHomeFutures, and those in turn from IsOnlyChinaFutures, IsArbitrageMarket,
 * IsHongKongFutures and IsCMERealtimeMarket. The class holds no state, and its methods need no
 * call order. Because the groups are nested, adding a market to a base predicate widens every
 * predicate built on it.
 */
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData;

public static class MarketTypeExtension
{
    /// <summary>
    /// CME实时行情市场
    /// </summary>
    public static bool IsCMERealtimeMarket(this Market market)
    {
        // The same four markets also feed ShouldHiddenFiveQuotation, IsNotHomeFutures and
        // IsForeignExchange, so changing this set changes all three.
        return market.IsOneOf(Markets.UCTF, Markets.UNXF, Markets.UCXF, Markets.UMEF);
    }

    /// <summary>
    /// 是否需要隐藏五档
    /// </summary>
    public static bool ShouldHiddenFiveQuotation(this Market market)
    {
        // A market can match through the explicit list or through any of four group predicates.
        // ShangHaiFutures, CommodityIndex, SHOption and the two energy option markets are in none
        // of them and return false. UDFM returns true through IsArbitrageMarket, and UUAM through
        // IsDiyArbitrageMarket.
        return market.IsOneOf(Markets.DaLianFutures, Markets.DaLianAvgFutures, Markets.ZhengZhouFutures, Markets.ForeignFutures, Markets.SpecialFutures, Markets.GuangZhouFutures, Markets.LondonIce, Markets.IndexFuture, Markets.IndexOption, Markets.DLOption, Markets.DLSOption, Markets.ZZOption, Markets.ZZSOption, Markets.GZOption, Markets.PreciousMetal) || market.IsHongKongFutures() || market.IsArbitrageMarket() || market.IsCMERealtimeMarket() || market.IsDiyArbitrageMarket();
    }

    /// <summary>
    /// 是否是恒生指数期货
    /// </summary>
    public static bool IsHongKongFutures(this Market market)
    {
        // These five Hang Seng futures markets are reused by ShouldHiddenFiveQuotation,
        // IsNotHomeFutures and IsForeignExchange.
        return market.IsOneOf(Markets.HongKongFutures, Markets.HongKongFuturesStock, Markets.HongKongFuturesIndex, Markets.HongKongFuturesInterestRate, Markets.HongKongFuturesOtherMarket);
    }

    /// <summary>
    /// 是否支持领跌指标
    /// </summary>
    public static bool CanSupportLeadIndex(this Market market)
    {
        // These are the first three entries of IsIndexMarket; the other index markets listed there
        // return false here.
        return market.IsOneOf(Markets.ShanghaiIndex, Markets.ShenzhenIndex, Markets.UZZI);
    }

    /// <summary>
    /// 是否是香港三个市场(指数, 股票，基金)
    /// </summary>
    public static bool IsOneOfHongkong(this Market market)
    {
        // Besides the index, fund and stock entries, the twelve include warrants, bull/bear
        // certificates and the USK/UZK markets, and IsEquityStockMarket counts all of them as
        // equities.
        return market.IsOneOf(Markets.HongkongIndex, Markets.HongkongFund, Markets.HongkongStock, Markets.HongkongStockG, Markets.HongkongW, Markets.HongkongD, Markets.HongkongB, Markets.USKI, Markets.USKM, Markets.USKG, Markets.UZKI, Markets.UZKM);
    }

    /// <summary>
    /// 是上海或者深圳A股
    /// </summary>
    public static bool IsOneOfShanghaiShenzhenStockA(this Market market)
    {
        // These four are exactly the first four entries of IsChinaStock, so any market true here
        // is also true there; IsLatestValEqualZeroUnSupportMarket reuses this set too.
        return market.IsOneOf(Markets.ShanghaiStockA, Markets.ShenzhenStockA, Markets.ShanghaiRisk, Markets.QuitArrange);
    }

    /// <summary>
    /// 是否股票市场：沪深、港股和美股（含 Bats 与 USTM）
    /// </summary>
    public static bool IsEquityStockMarket(this Market market)
    {
        // Index markets can match through IsOneOfHongkong and IsOneOfUsa: HongkongIndex and
        // UsaIndex return true, while ShanghaiIndex, which is absent from IsChinaStock, returns
        // false.
        return market.IsChinaStock() || market.IsOneOfHongkong() || market.IsOneOfUsa()
            || market.IsOneOf(Markets.UsaBatsNyse, Markets.UsaBatsNsdq, Markets.USTM);
    }

    /// <summary>
    /// 是否属于沪深市场的股票
    /// </summary>
    public static bool IsChinaStock(this Market market)
    {
        // Covers A and B shares, the risk-warning and delisting boards, funds and CDRs of both
        // exchanges; bonds and indexes are excluded.
        return market.IsOneOf(Markets.ShanghaiStockA, Markets.ShenzhenStockA, Markets.ShanghaiRisk, Markets.QuitArrange, Markets.ShanghaiStockB, Markets.ShenzhenStockB, Markets.ShanghaiFund, Markets.ShenzhenFund, Markets.ShenzhenCDR, Markets.ShanghaiCDR);
    }

    /// <summary>
    /// Is a future or spot
    /// </summary>
    public static bool IsFutureOrSpot(this Market market)
    {
        // IsHomeFutures covers Chinese futures, the commodity index and arbitrage markets, and
        // IsNotHomeFutures covers the rest. ShangHaiGold counts here only through the second
        // branch, and PreciousMetal is in neither branch, so it returns false.
        return market.IsHomeFutures() || market.IsNotHomeFutures();
    }

    /// <summary>
    /// 是期权或者套利(期权是ETF期权,期货期权不属于)
    /// </summary>
    public static bool IsOptionOrArbitrageMarket(this Market market)
    {
        // UUAM is not covered, because only IsDiyArbitrageMarket matches it.
        return market.IsOption() || market.IsArbitrageMarket();
    }

    public static bool IsOption(this Market market)
    {
        // These are nine markets. IsCloudTransformedOptionMarket (two) and IsProOrderOption
        // (seven) split them with no overlap, so keeping that split means adding any new option
        // market to exactly one of those methods as well.
        return market.IsOneOf(Markets.DLOption, Markets.DLSOption, Markets.SHANGFOption, Markets.SHOption, Markets.ZZOption, Markets.ZZSOption, Markets.IndexOption, Markets.SHENFOption, Markets.GZOption);
    }

    /// <summary>
    /// 能源市场的期权被改造为标准化期权
    /// </summary>
    public static bool IsCloudTransformedOptionMarket(this Market market)
    {
        // These two markets are the part of IsOption that IsProOrderOption leaves out.
        return market.IsOneOf(Markets.SHANGFOption, Markets.SHENFOption);
    }

    /// <summary>
    /// 应该走专业委托的期权
    /// </summary>
    public static bool IsProOrderOption(this Market market)
    {
        // Matches every IsOption market except SHANGFOption and SHENFOption.
        return market.IsOneOf(Markets.DLOption, Markets.DLSOption, Markets.SHOption, Markets.ZZOption, Markets.ZZSOption, Markets.IndexOption, Markets.GZOption);
    }

    /// <summary>
    /// 是否是期货相关的市场
    /// </summary>
    public static bool IsFuturesSelf(this Market market)
    {
        // PreciousMetal is listed explicitly because IsFutureOrSpot returns false for it. The
        // trailing list adds index and fund markets, so ShanghaiFund and VIX return true, while
        // UKIndex and NewThreeBoardIndex return false.
        return market.IsFutureOrSpot() || market.IsOneOfForeign() || market == Markets.PreciousMetal || market.IsOption() || market.IsFuturesIndex() || market.IsOneOf(Markets.ShanghaiIndex, Markets.ShenzhenIndex, Markets.UZZI, Markets.HongkongIndex, Markets.UsaIndex, Markets.ShanghaiFund, Markets.ShenzhenFund, Markets.VIX);
    }

    public static bool IsOnlyChinaFutures(this Market market)
    {
        // Covers exchange-listed futures only. IsHomeFutures, IsChinaFutures and IsDomesticFuture
        // add arbitrage markets, the commodity index or gold on top of this set.
        return market.IsOneOf(Markets.IndexFuture, Markets.ShangHaiFutures, Markets.DaLianFutures, Markets.DaLianAvgFutures, Markets.ZhengZhouFutures, Markets.GuangZhouFutures);
    }

    public static bool IsSupportSecondPeriod(this Market market)
    {
        // Holds the same six markets as IsOnlyChinaFutures plus CommodityIndex; arbitrage markets
        // return false.
        return market.IsOneOf(Markets.ShangHaiFutures, Markets.DaLianFutures, Markets.DaLianAvgFutures, Markets.ZhengZhouFutures, Markets.CommodityIndex, Markets.GuangZhouFutures, Markets.IndexFuture);
    }

    public static bool IsChinaFutures(this Market market)
    {
        // Equals IsHomeFutures plus ShangHaiGold, which enters through IsDomesticFuture:
        // ShangHaiGold is true here but false for IsHomeFutures.
        return market.IsDomesticFuture() || market == Markets.CommodityIndex || market.IsArbitrageMarket();
    }

    public static bool IsHomeFutures(this Market market)
    {
        // 国内期货
        return market.IsOnlyChinaFutures() || market == Markets.CommodityIndex || market.IsArbitrageMarket();
    }

    /// <summary>
    /// 国际期货和国际贵金属
    /// </summary>
    public static bool IsNotHomeFutures(this Market market)
    {
        // 国际期货
        return market.IsOneOf(Markets.ShangHaiGold, Markets.ForeignFutures, Markets.YYLXFuture, Markets.LondonIce, Markets.SpecialFutures) || market.IsHongKongFutures() || market.IsCMERealtimeMarket();
    }

    /// <summary>
    /// Matches what IsNotHomeFutures matches, minus ShangHaiGold and YYLXFuture; YYLXFuture is
    /// parsed from the same code as LondonIce, which stays listed. The three IsOneOfForeign markets
    /// return false here.
    /// </summary>
    public static bool IsForeignExchange(this Market market)
    {
        // 外汇市场
        return market.IsOneOf(Markets.ForeignFutures, Markets.LondonIce, Markets.SpecialFutures) || market.IsHongKongFutures() || market.IsCMERealtimeMarket();
    }

    public static bool IsFuturesIndex(this Market market)
    {
        // Holds only ShenWanIndex; CommodityIndex reaches IsFuturesSelf through IsFutureOrSpot
        // instead.
        return market.IsOneOf(Markets.ShenWanIndex);
    }

    /// <summary>
    /// 指数市场（沪深、创业板、港股、美股、英股、新三板指数）；期货指数、商品指数等不在其中
    /// </summary>
    public static bool IsIndexMarket(this Market market)
    {
        // NewThreeBoardIndex also belongs to IsOneOfNewThree, so it matches both predicates.
        return market.IsOneOf(Markets.ShanghaiIndex, Markets.ShenzhenIndex, Markets.UZZI, Markets.HongkongIndex, Markets.UsaIndex, Markets.UKIndex, Markets.NewThreeBoardIndex);
    }

    public static bool IsIndexFuture(this Market market)
    {
        return market.IsOneOf(Markets.IndexFuture);
    }

    public static bool IsZhengZhouFutures(this Market market)
    {
        return market.IsOneOf(Markets.ZhengZhouFutures);
    }

    public static bool IsSpot(this Market market)
    {
        // ShangHaiGold is also included by IsGoldMarket and IsDomesticFuture.
        return market.IsOneOf(Markets.ShangHaiGold);
    }

    public static bool IsOneOfUsa(this Market market)
    {
        // UsaIndex is included here; the Bats markets and USTM are added separately in
        // IsEquityStockMarket.
        return market.IsOneOf(Markets.UsaAmes, Markets.UsaIndex, Markets.UsaNasdaqQ, Markets.UsaNasdaqS, Markets.UsaNyse, Markets.UsaUnyc);
    }

    public static bool IsOneOfForeign(this Market market)
    {
        // None of these three are in IsForeignExchange; IsFuturesSelf reaches them only through
        // this method.
        return market.IsOneOf(Markets.BasicForeignExchange, Markets.ReverseForeignExchange, Markets.CrossForeignExchange);
    }

    /// <summary>
    /// 是否属于贵金属市场
    /// </summary>
    public static bool IsGoldMarket(this Market market)
    {
        // ShangHaiGold also matches IsFutureOrSpot through IsNotHomeFutures, while PreciousMetal
        // lies outside it.
        return market.IsOneOf(Markets.PreciousMetal, Markets.ShangHaiGold);
    }

    /// <summary>
    /// 是否属于债券市场
    /// </summary>
    public static bool IsOneofBonds(this Market market)
    {
        return market.IsOneOf(Markets.ShanghaiBond, Markets.ShenzhenBond);
    }

    public static bool IsOneOfStockB(this Market market)
    {
        return market.IsOneOf(Markets.ShanghaiStockB, Markets.ShenzhenStockB);
    }

    /// <summary>
    /// 是否属于新三板
    /// </summary>
    public static bool IsOneOfNewThree(this Market market)
    {
        return market.IsOneOf(Markets.NewThreeBoardA, Markets.NewThreeBoardB, Markets.NewThreeBoardIndex, Markets.NewThreeBoardT);
    }

    /// <summary>
    /// 是否属于新三板
    /// </summary>
    public static bool IsOneOfNewThreeOrBeiJing(this Market market)
    {
        // Same as IsOneOfNewThree with USTM added.
        return market.IsOneOf(Markets.USTM, Markets.NewThreeBoardA, Markets.NewThreeBoardB, Markets.NewThreeBoardIndex, Markets.NewThreeBoardT);
    }

    /// <summary>
    /// 套利市场
    /// </summary>
    public static bool IsArbitrageMarket(this Market market)
    {
        // UUAM is kept apart in IsDiyArbitrageMarket, so callers that want both must test each.
        // This set feeds IsHomeFutures, IsChinaFutures, ShouldHiddenFiveQuotation and
        // IsOptionOrArbitrageMarket.
        return market.IsOneOf(Markets.UDFM, Markets.UZFM, Markets.UGAM, Markets.USAM, Markets.UNAM);
    }

    /// <summary>
    /// DIY套利市场
    /// </summary>
    public static bool IsDiyArbitrageMarket(this Market market)
    {
        // This uses == rather than IsOneOf, so the match depends on Market's equality operator.
        return market == Markets.UUAM;
    }

    /// <summary>
    /// 基金市场
    /// </summary>
    public static bool IsOneOfFund(this Market market)
    {
        return market.IsOneOf(Markets.ShanghaiFund, Markets.ShenzhenFund);
    }

    public static bool IsNotOneOf(this Market market, params Market[] markets)
    {
        // Negates IsOneOf on the same arguments; with no arguments it returns the opposite of
        // IsOneOf's answer for an empty list.
        return !market.IsOneOf(markets);
    }

    public static bool IsDomesticFuture(this Market market)
    {
        // ShangHaiGold plus IsOnlyChinaFutures, without the arbitrage or commodity-index markets.
        return market == Markets.ShangHaiGold || market.IsOnlyChinaFutures();
    }

    public static bool IsDaLianFutureLevel2Market(this Market market)
    {
        // Holds Dalian futures and average-price futures, both Dalian option markets and the
        // Dalian arbitrage market UDFM. The Zhengzhou and Guangzhou groups below follow the same
        // futures, options and arbitrage pattern.
        return market.IsOneOf(Markets.DaLianFutures, Markets.DaLianAvgFutures, Markets.DLOption, Markets.DLSOption, Markets.UDFM);
    }

    public static bool IsZhengZhouFutureLevel2Market(this Market market)
    {
        return market.IsOneOf(Markets.ZhengZhouFutures, Markets.ZZOption, Markets.ZZSOption, Markets.UZFM);
    }

    public static bool IsGuangZhouFutureLevel2Market(this Market market)
    {
        return market.IsOneOf(Markets.GuangZhouFutures, Markets.GZOption, Markets.UGAM);
    }

    public static bool IsIndexFutureLevel2Market(this Market market)
    {
        // Unlike the three exchange groups above, this group has no arbitrage market.
        return market.IsOneOf(Markets.IndexFuture, Markets.IndexOption);
    }

    public static bool NeedsBidQuotation(this Market market)
    {
        return market.IsOneOf(Markets.ShanghaiStockA, Markets.USTM, Markets.ShanghaiStockB, Markets.ShanghaiRisk, Markets.ShenzhenStockA, Markets.ShenzhenStockB, Markets.StockOff, Markets.ShanghaiCDR, Markets.QuitArrange);
    }

    /// <summary>
    /// 是否是默认的市场
    /// </summary>
    public static bool IsDeafaultPage(this Market market)
    {
        // Several entries are parsed from the same code as another entry here: USHA and
        // ShanghaiStockA both come from "USHA", and USZA and ShenzhenStockA both from "USZA".
        return market.IsOneOf(Markets.UsaUnyi, Markets.QuitArrange, Markets.ShanghaiRisk, Markets.UsaUnqi, Markets.XinSanBan, Markets.ShenzhenStockA, Markets.UKIndex, Markets.USHA, Markets.USHT, Markets.ShanghaiStockB, Markets.StockOff, Markets.ShanghaiCDR, Markets.ShanghaiStockA, Markets.ShenzhenCDR, Markets.USZA, Markets.Special, Markets.USHI, Markets.YYLXFuture, Markets.ShenzhenStockB, Markets.USZI);
    }

    /// <summary>
    /// 有没有订阅过设置的默认市场
    /// </summary>
    public static bool IsNeedReveal(this Market market)
    {
        // True only when the market is in neither list. UIFI is in neither and returns true;
        // ShanghaiStockA is a default page and returns false.
        return !market.IsDeafaultPage() && !market.HasConfigedMarket();
    }

    /// <summary>
    /// 有没有订阅过设置的默认市场
    /// </summary>
    public static bool HasConfigedMarket(this Market market)
    {
        // The answer comes only from this fixed list; no subscription data is read.
        return market.IsOneOf(Markets.foreign_exchange, Markets.NewThreeBoardIndex, Markets.UsaUnyc, Markets.SpecialFutures, Markets.ShanghaiIndex, Markets.NewThreeBoardB, Markets.BasicForeignExchange, Markets.ZhengZhouFutures, Markets.HongkongFund, Markets.CrossForeignExchange, Markets.HongkongStockG, Markets.SHOption, Markets.HongkongW, Markets.SHANGFOption, Markets.GZOption, Markets.HongkongStock, Markets.USTM, Markets.NewThreeBoardA, Markets.HongkongB, Markets.UsaNyse, Markets.ReverseForeignExchange, Markets.IndexFuture, Markets.HongkongD, Markets.UKQBYG, Markets.DaLianFutures, Markets.DaLianAvgFutures, Markets.ShangHaiGold, Markets.CommodityIndex, Markets.JalsavanTreeIndustry, Markets.UsaAmes, Markets.PreciousMetal, Markets.ZZOption, Markets.ZZSOption, Markets.UsaNasdaqQ, Markets.HongkongIndex, Markets.UsaNasdaqS, Markets.UsaIndex, Markets.JalsavanIndex, Markets.DLOption, Markets.DLSOption, Markets.ShangHaiFutures, Markets.ForeignFutures, Markets.IndexOption, Markets.UZZI, Markets.ShenzhenBond, Markets.ShanghaiBond, Markets.ShenzhenFund, Markets.NewThreeBoardT, Markets.ShanghaiFund, Markets.SHENFOption, Markets.LondonIce, Markets.ShenzhenIndex, Markets.ShenWanIndex, Markets.HongKongFutures, Markets.HongKongFuturesIndex, Markets.HongKongFuturesStock, Markets.HongKongFuturesInterestRate, Markets.HongKongFuturesOtherMarket, Markets.USKI, Markets.USKM, Markets.USKG, Markets.UZKI, Markets.UZKM, Markets.UZFM, Markets.UDFM, Markets.UGAM, Markets.USAM, Markets.UNAM, Markets.GuangZhouFutures, Markets.UGFI, Markets.UCTF, Markets.UNXF, Markets.UCXF, Markets.UMEF, Markets.VIX);
    }

    /// <summary>
    /// 最新价为0的行情市场
    /// </summary>
    public static bool IsLatestValEqualZeroUnSupportMarket(this Market market)
    {
        // The explicit list is IsOnlyChinaFutures plus ShangHaiGold, CommodityIndex and VIX; every
        // option market and the four Shanghai/Shenzhen A-share markets are added on top.
        return market.IsOneOf(Markets.ShangHaiGold, Markets.IndexFuture, Markets.ShangHaiFutures, Markets.DaLianFutures, Markets.DaLianAvgFutures, Markets.ZhengZhouFutures, Markets.CommodityIndex, Markets.VIX, Markets.GuangZhouFutures) || market.IsOption() || market.IsOneOfShanghaiShenzhenStockA();
    }
}
