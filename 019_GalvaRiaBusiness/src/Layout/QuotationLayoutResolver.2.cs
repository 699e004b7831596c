/*
 * Picks the quotation page layout key for a security from its market, with one security overridden
 * by its code and SHSZ as the fallback for any market not in the table. The table maps the listed
 * futures, options, commodity index, Hong Kong futures and several U-prefixed markets to
 * IndexFuture, while stocks, funds, bonds, forex and indices get their own keys. It is built with
 * a collection initializer, which calls Add, so listing the same market twice throws when the
 * class is first used.
 */
using System.Collections.Generic;

using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.Layout
{
    /// <summary>
    /// 行情布局解析器
    /// 根据证券市场 + 数据类型，确定行情页面应使用的布局名称
    /// </summary>
    public static class QuotationLayoutResolver
    {
        /// <summary>
        /// Market → 行情布局 pageId 映射（快速路径）
        /// </summary>
        private static readonly IReadOnlyDictionary<Market, string> MarketToQuotationLayoutKey = new Dictionary<Market, string>
        {
            // === 特殊指数 ===
            { Markets.ShanghaiIndex, QuotationLayoutKeys.INDEX },
            { Markets.ShenzhenIndex, QuotationLayoutKeys.INDEX },
            { Markets.UZZI, QuotationLayoutKeys.INDEX },

            // === 板块 ===
            { Markets.JalsavanIndex, QuotationLayoutKeys.Block },
            { Markets.JalsavanTreeIndustry, QuotationLayoutKeys.Block },

            // === 基金 ===
            { Markets.ShanghaiFund, QuotationLayoutKeys.Fund },
            { Markets.ShenzhenFund, QuotationLayoutKeys.Fund },

            // === 全球指数 ===
            { Markets.UsaIndex, QuotationLayoutKeys.@global },
            { Markets.HongkongIndex, QuotationLayoutKeys.@global },
            { Markets.UCMI, QuotationLayoutKeys.@global },

            // === 期货（全部共用 IndexFuture） ===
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

            // === 贵金属 ===
            { Markets.PreciousMetal, QuotationLayoutKeys.LondonGold },

            // === 期权 ===
            { Markets.DLOption, QuotationLayoutKeys.IndexFuture },
            { Markets.ZZOption, QuotationLayoutKeys.IndexFuture },
            { Markets.SHOption, QuotationLayoutKeys.IndexFuture },
            { Markets.GZOption, QuotationLayoutKeys.IndexFuture },
            { Markets.SHANGFOption, QuotationLayoutKeys.IndexFuture },
            { Markets.SHENFOption, QuotationLayoutKeys.IndexFuture },
            { Markets.IndexOption, QuotationLayoutKeys.IndexFuture },

            // === 商品指数 ===
            { Markets.CommodityIndex, QuotationLayoutKeys.IndexFuture },

            // === 港股类期货 ===
            { Markets.HongKongFutures, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFuturesIndex, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFuturesStock, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFuturesInterestRate, QuotationLayoutKeys.IndexFuture },
            { Markets.HongKongFuturesOtherMarket, QuotationLayoutKeys.IndexFuture },

            // === 港股 ===
            { Markets.HongkongStock, QuotationLayoutKeys.hongkong },
            { Markets.HongkongStockG, QuotationLayoutKeys.hongkong },
            { Markets.HongkongW, QuotationLayoutKeys.hongkong },
            { Markets.HongkongD, QuotationLayoutKeys.hongkong },
            { Markets.HongkongB, QuotationLayoutKeys.hongkong },
            { Markets.HongkongFund, QuotationLayoutKeys.hongkong },

            // === 美股 ===
            { Markets.UsaAmes, QuotationLayoutKeys.USA },
            { Markets.UsaNasdaqQ, QuotationLayoutKeys.USA },
            { Markets.UsaNasdaqS, QuotationLayoutKeys.USA },
            { Markets.UsaNyse, QuotationLayoutKeys.USA },

            // === 英股 ===
            { Markets.UKQBYG, QuotationLayoutKeys.UK },
            { Markets.UsaUnyc, QuotationLayoutKeys.USA },

            // === 外汇 ===
            { Markets.foreign_exchange, QuotationLayoutKeys.Exchange },
            { Markets.BasicForeignExchange, QuotationLayoutKeys.Exchange },
            { Markets.ReverseForeignExchange, QuotationLayoutKeys.Exchange },
            { Markets.CrossForeignExchange, QuotationLayoutKeys.Exchange },

            // === 现货黄金 ===
            { Markets.ShangHaiGold, QuotationLayoutKeys.GoldSpot },

            // === 债券 ===
            { Markets.ShanghaiBond, QuotationLayoutKeys.Bonds },
            { Markets.ShenzhenBond, QuotationLayoutKeys.Bonds },

            // === 新三板 ===
            { Markets.NewThreeBoardA, QuotationLayoutKeys.NewThreeBoard },
            { Markets.NewThreeBoardB, QuotationLayoutKeys.NewThreeBoard },
            { Markets.NewThreeBoardT, QuotationLayoutKeys.NewThreeBoardT },
            { Markets.NewThreeBoardIndex, QuotationLayoutKeys.NewThreeBoardIndex },
            {Markets.UZFM,QuotationLayoutKeys.IndexFuture },
            {Markets.UDFM,QuotationLayoutKeys.IndexFuture },
            {Markets.UGAM,QuotationLayoutKeys.IndexFuture },
            {Markets.UUAM,QuotationLayoutKeys.IndexFuture },
            {Markets.USAM,QuotationLayoutKeys.IndexFuture },
            {Markets.UNAM,QuotationLayoutKeys.IndexFuture },

            { Markets.VIX,QuotationLayoutKeys.@global }
            ,

        };
        



        /// <summary>
        /// 默认布局名
        /// </summary>
        public static string GetPageNameBySecurity(Security security)
        {
            // This check runs before the market lookup, so the one matching security gets its own
            // layout whatever its market maps to. It matches on the security's string form, so it
            // depends on what Security.ToString returns.
            if (security.ToString() == "URFI883900")
            {
                // No table entry maps to this key, so this branch is the only way this method
                // returns it.
                return QuotationLayoutKeys.YesterdayUpperBlock;
            }

            // Example: a security in Markets.ShanghaiFund returns Fund, one in Markets.SHOption
            // returns IndexFuture, and one whose market has no entry falls through to SHSZ.
            // Supporting a new market only needs a table entry.
            if (MarketToQuotationLayoutKey.TryGetValue(security.Market, out var layoutKey))
                return layoutKey;

            // 兜底
            return QuotationLayoutKeys.SHSZ;
        }
    }
}
