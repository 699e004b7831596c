/*
 * Picks the quotation layout key for a security. One security is matched by its text before
 * anything else; otherwise its market is looked up in a fixed table, and any market missing from
 * the table falls back to the SHSZ layout. The table is built once when the class is first used
 * and is only read afterwards, so the result depends on nothing but the security passed in.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System.Collections.Generic;

namespace GalvaRia.Business.Layout;

/// <summary>
/// 根据证券信息解析对应的行情布局 Key。
/// </summary>
public static class QuotationLayoutResolver
{
    /// <summary>
    /// Several markets share a layout: ShangHaiFutures, DaLianFutures, SHOption and CommodityIndex
    /// all resolve to IndexFuture, and HongkongStock and HongkongFund both resolve to hongkong. The
    /// collection initializer calls Add, so listing a market twice throws while the type
    /// initializes, which then makes every call into this class fail. Lookup goes through Market's
    /// own equality, so two Market values count as the same entry only when that equality says so.
    /// </summary>
    private static readonly IReadOnlyDictionary<Market, string> MarketToQuotationLayoutKey =
        new Dictionary<Market, string>
        {
            { Markets.ShanghaiIndex, QuotationLayoutKeys.INDEX },
            { Markets.ShenzhenIndex, QuotationLayoutKeys.INDEX },
            { Markets.UZZI, QuotationLayoutKeys.INDEX },
            { Markets.JalsavanIndex, QuotationLayoutKeys.Block },
            { Markets.JalsavanTreeIndustry, QuotationLayoutKeys.Block },
            { Markets.ShanghaiFund, QuotationLayoutKeys.Fund },
            { Markets.ShenzhenFund, QuotationLayoutKeys.Fund },
            { Markets.UsaIndex, QuotationLayoutKeys.global },
            { Markets.HongkongIndex, QuotationLayoutKeys.global },
            { Markets.UCMI, QuotationLayoutKeys.global },
            { Markets.IndexFuture, QuotationLayoutKeys.IndexFuture },
            { Markets.ShangHaiFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.DaLianFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.DaLianAvgFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.ZhengZhouFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.GuangZhouFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.ForeignFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.UCTF, QuotationLayoutKeys.IndexFuture },
            { Markets.UNXF, QuotationLayoutKeys.IndexFuture },
            { Markets.UCXF, QuotationLayoutKeys.IndexFuture },
            { Markets.UMEF, QuotationLayoutKeys.IndexFuture },
            { Markets.ZZSOption, QuotationLayoutKeys.IndexFuture },
            { Markets.SpecialFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.LondonIce, QuotationLayoutKeys.IndexFuture },
            { Markets.PreciousMetal, QuotationLayoutKeys.LondonGold },
            { Markets.DLOption, QuotationLayoutKeys.IndexFuture },
            { Markets.ZZOption, QuotationLayoutKeys.IndexFuture },
            { Markets.SHOption, QuotationLayoutKeys.IndexFuture },
            { Markets.GZOption, QuotationLayoutKeys.IndexFuture },
            { Markets.SHANGFOption, QuotationLayoutKeys.IndexFuture },
            { Markets.SHENFOption, QuotationLayoutKeys.IndexFuture },
            { Markets.IndexOption, QuotationLayoutKeys.IndexFuture },
            { Markets.CommodityIndex, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFuturesIndex, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFuturesStock, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFuturesInterestRate, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFuturesOtherMarket, QuotationLayoutKeys.IndexFuture },
            { Markets.HongkongStock, QuotationLayoutKeys.hongkong },
            { Markets.HongkongStockG, QuotationLayoutKeys.hongkong },
            { Markets.HongkongW, QuotationLayoutKeys.hongkong },
            { Markets.HongkongD, QuotationLayoutKeys.hongkong },
            { Markets.HongkongB, QuotationLayoutKeys.hongkong },
            { Markets.HongkongFund, QuotationLayoutKeys.hongkong },
            { Markets.UsaAmes, QuotationLayoutKeys.USA },
            { Markets.UsaNasdaqQ, QuotationLayoutKeys.USA },
            { Markets.UsaNasdaqS, QuotationLayoutKeys.USA },
            { Markets.UsaNyse, QuotationLayoutKeys.USA },
            { Markets.UKQBYG, QuotationLayoutKeys.UK },
            { Markets.UsaUnyc, QuotationLayoutKeys.USA },
            { Markets.foreign_exchange, QuotationLayoutKeys.Exchange },
            { Markets.BasicForeignExchange, QuotationLayoutKeys.Exchange },
            { Markets.ReverseForeignExchange, QuotationLayoutKeys.Exchange },
            { Markets.CrossForeignExchange, QuotationLayoutKeys.Exchange },
            { Markets.ShangHaiGold, QuotationLayoutKeys.GoldSpot },
            { Markets.ShanghaiBond, QuotationLayoutKeys.Bonds },
            { Markets.ShenzhenBond, QuotationLayoutKeys.Bonds },
            { Markets.NewThreeBoardA, QuotationLayoutKeys.NewThreeBoard },
            { Markets.NewThreeBoardB, QuotationLayoutKeys.NewThreeBoard },
            { Markets.NewThreeBoardT, QuotationLayoutKeys.NewThreeBoardT },
            { Markets.NewThreeBoardIndex, QuotationLayoutKeys.NewThreeBoardIndex },
            { Markets.UZFM, QuotationLayoutKeys.IndexFuture },
            { Markets.UDFM, QuotationLayoutKeys.IndexFuture },
            { Markets.UGAM, QuotationLayoutKeys.IndexFuture },
            { Markets.UUAM, QuotationLayoutKeys.IndexFuture },
            { Markets.USAM, QuotationLayoutKeys.IndexFuture },
            { Markets.UNAM, QuotationLayoutKeys.IndexFuture },
            { Markets.VIX, QuotationLayoutKeys.global }
        };

    public static string GetPageNameBySecurity(Security security)
    {
        //指数代码转成证券后因ex是指数导致显示的不是创业板指
        if (security.ToString() == "URFI883900")
            return QuotationLayoutKeys.YesterdayUpperBlock;
        // For example, a security whose Market is Markets.VIX gets QuotationLayoutKeys.global
        // here.
        if (MarketToQuotationLayoutKey.TryGetValue(security.Market, out var key))
            return key;

        // Any Markets value not listed in the table lands here, so a market that needs its own
        // layout shows the SHSZ one until an entry is added.
        return QuotationLayoutKeys.SHSZ;
    }
}
