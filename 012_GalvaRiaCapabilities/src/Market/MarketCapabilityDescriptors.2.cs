/*
 * Defines eight read-only market capability descriptors, each built once when the class is first
 * used and then shared. Every descriptor passes the same arguments in the same order: an id
 * string, a Chinese display name, the "market" category, CapabilityRisk.ReadOnly, false, a Chinese
 * description, example requests and a JSON Schema object naming top-level properties. The
 * descriptions mark the scope of each capability against its siblings and against option.rank, so
 * overlapping requests can be told apart.
 */
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Market;

internal static class MarketCapabilityDescriptors
{
    /// <summary>
    /// Ranks a contract pool day by day over historical K-lines, for questions like the top N by
    /// gain or volume on each of the past N days; it is not a live ranking and does no buying-power
    /// estimate.
    /// </summary>
    public static CapabilityDescriptor RankHistory { get; } = new(
        "market.rank-history",
        "市场历史排行",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "按历史 K 线逐日计算指定合约池的排行，适用于‘过去 N 天每天涨幅/成交量前 N’；不是当前实时排行，也不负责账户买力估算。",
        ["过去十天每天涨幅前十的主力合约", "看最近 20 个交易日成交量最大的合约"],
        "{\"type\":\"object\",\"properties\":{\"days\":{\"type\":\"array\"},\"universeCount\":{\"type\":\"integer\"}}}"
    );

    /// <summary>
    /// Does the same daily ranking, then estimates the maximum lots per contract from an account's
    /// available funds and margin basis. It places no orders and does not replace real-time risk
    /// checks.
    /// </summary>
    public static CapabilityDescriptor RankHistoryBuyingPower { get; } = new(
        "market.rank-history-buying-power",
        "市场历史排行买力估算",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "先按历史 K 线逐日排行，再结合指定账户可用资金和保证金口径估算每个合约最多可买手数；只做估算，不下单、不替代实时风险校验。",
        ["过去 10 个交易日每天涨幅前十，以我目前资金每个合约可以买多少"],
        "{\"type\":\"object\",\"properties\":{\"accountId\":{\"type\":\"string\"},\"available\":{\"type\":\"number\"},\"days\":{\"type\":\"array\"}}}"
    );

    /// <summary>
    /// Ranks across contracts at one point in time. Daily change may use live snapshots, while
    /// other metrics come from K-lines, and volume filters are strictly greater-than.
    /// </summary>
    public static CapabilityDescriptor RankSecurities { get; } = new(
        "market.rank-securities",
        "市场横截面排行",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "对期货、证券等合约池做横截面排行；日线涨跌幅可用实时快照，其余指标使用历史 K 线，并支持成交量严格大于过滤。不用于期权到期日/成交量/持仓量双榜，后者使用 option.rank。",
        ["今天涨幅前十的主力合约", "成交量大于 1000 的期货涨幅前 30"],
        "{\"type\":\"object\",\"properties\":{\"source\":{\"type\":\"string\"},\"items\":{\"type\":\"array\"}}}"
    );

    /// <summary>
    /// Returns every contract that matches the scan filters, unsorted and not cut to a TopN, unlike
    /// the ranking descriptors.
    /// </summary>
    public static CapabilityDescriptor Scan { get; } = new(
        "market.scan",
        "市场条件扫描",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "在指定合约池的历史 K 线窗口上按涨跌幅、振幅、波动率、成交量放大倍数或均线条件筛选，返回全部命中项；不按 TopN 排序。",
        ["扫描涨幅超过 2% 的主力合约", "筛选站上 MA20 且成交量放大 1.5 倍的期货"],
        "{\"type\":\"object\",\"properties\":{\"matchedCount\":{\"type\":\"integer\"},\"elapsedMs\":{\"type\":\"number\"},\"items\":{\"type\":\"array\"}}}"
    );

    /// <summary>
    /// Handles combined multi-period factor conditions with an optional scoring formula;
    /// single-condition scans belong to market.scan.
    /// </summary>
    public static CapabilityDescriptor FactorSelect { get; } = new(
        "market.factor-select",
        "市场多因子选合约",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "在历史 K 线上按多周期因子条件和可选评分公式筛选合约，适用于复杂条件组合；不用于实时盘口、期权到期筛选或单一条件快速扫描。",
        ["按日线涨幅、量比和站上 MA20 做多因子选合约"],
        "{\"type\":\"object\",\"properties\":{\"factorFields\":{\"type\":\"array\"},\"items\":{\"type\":\"array\"}}}"
    );

    /// <summary>
    /// Explains price-and-volume anomalies only, not news or fundamentals.
    /// </summary>
    public static CapabilityDescriptor ExplainMovers { get; } = new(
        "market.explain-movers",
        "解释市场异动",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "按历史窗口综合价格变动、振幅、波动率和成交量放大倍数找出异动合约，并解释触发指标；这是量价异常归因，不是新闻或基本面因果解释。",
        ["解释今天异动最大的主力合约", "找出最近波动和放量同时靠前的品种"],
        "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\"}}}"
    );

    /// <summary>
    /// Needs at least two named contracts and compares how their daily ranks change.
    /// </summary>
    public static CapabilityDescriptor CompareRankHistory { get; } = new(
        "market.compare-rank-history",
        "比较历史排名变化",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "比较至少两个明确合约在历史窗口内的日排名变化，适用于‘谁的排名上升/下降’；不返回当前实时排名，也不做价格走势相似度分析。",
        ["比较螺纹和黄金最近排名变化", "比较 PVC、烧碱过去 10 天的涨幅排名"],
        "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\"}}}"
    );

    /// <summary>
    /// Compares return series against one named target contract; the result implies no fundamental
    /// link and no correlation.
    /// </summary>
    public static CapabilityDescriptor FindSimilarPatterns { get; } = new(
        "market.find-similar-patterns",
        "查找相似走势",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "以一个明确目标合约的历史收益序列为基准，在指定合约池中按历史走势相似度查找候选；不代表基本面、行业或相关性结论，也不是当前涨幅排行。",
        ["找和螺纹主力最近 60 根日线走势相似的合约"],
        "{\"type\":\"object\",\"properties\":{\"target\":{\"type\":\"string\"},\"items\":{\"type\":\"array\"}}}"
    );
}
