/*
 * Declares eight read-only market capability descriptors as static properties, each built once and
 * then shared. Each descriptor pairs an identifier with a Chinese display name, a Chinese
 * description that tells callers when to use the tool and when not to, example requests, and a
 * JSON Schema for the result. The descriptions refer to one another: the scan sends today's
 * filtering to market_rank_securities, and the cross-sectional ranking sends option expiry work to
 * option_rank. Changing one tool's scope therefore usually means rewording its neighbours too.
 * Only the buying-power variant sets an internal exposure kind and account data sensitivity.
 */
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// Every descriptor here passes the category "market", CapabilityRisk.ReadOnly and false in the
/// same leading positions, so they differ only in identifier, text, examples, schema and, for one,
/// the trailing options.
/// </summary>
internal static class MarketCapabilityDescriptors
{
    /// <summary>
    /// The description promises that page and pageSize select the same page on every trading day
    /// and that collection.nextPage continues the read. The schema's required list (metric,
    /// universe, requestedDays, returnedDayCount, collection, days) must stay in line with what the
    /// implementation emits, because additionalProperties is false.
    /// </summary>
    public static CapabilityDescriptor RankHistory { get; } = new CapabilityDescriptor(
        "market_rank_history",
        "市场历史排行",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "按历史 K 线逐日计算指定合约池的分页排行，适用于‘过去 N 天每天涨幅/成交量排行’；page/pageSize 在每个交易日使用同一页，collection.nextPage 可继续读取，不会把单页上限当成全部排行。不是当前实时排行，也不负责账户买力估算。",
        Examples: new[] { "过去十天每天涨幅前十的主力合约", "看最近 20 个交易日成交量最大的合约" },
        OutputSchema: """{"type":"object","additionalProperties":false,"required":["metric","universe","requestedDays","returnedDayCount","collection","days"],"properties":{"metric":{"type":"string"},"universe":{"type":"string"},"candidateCount":{"type":["integer","null"]},"requestedDays":{"type":"integer"},"returnedDayCount":{"type":"integer"},"collection":{"type":"object","properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"days":{"type":"array"}}}""");

    /// <summary>
    /// Unlike its siblings, this descriptor passes extra positional arguments (false,
    /// CapabilityExposureKind.Internal, null) and sets DataSensitivity to Account. These match the
    /// description's statement that it reads account funds and margin and is meant only for
    /// restricted hosts. Its schema is loose, requiring no fields.
    /// </summary>
    public static CapabilityDescriptor RankHistoryBuyingPower { get; } = new CapabilityDescriptor(
        "market_rank_history_buying_power",
        "市场历史排行买力估算",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "先按历史 K 线逐日排行，再结合指定账户可用资金和保证金口径估算每个合约最多可买手数；只做估算，不下单、不替代实时风险校验。该能力涉及账户购买力口径，仅供受限宿主调用。",
        Examples: new[] { "过去 10 个交易日每天涨幅前十，以我目前资金每个合约可以买多少" },
        OutputSchema: """{"type":"object","properties":{"accountId":{"type":"string"},"available":{"type":"number"},"days":{"type":"array"}}}""",
        false,
        CapabilityExposureKind.Internal,
        null,
        DataSensitivity: CapabilityDataSensitivity.Account);

    /// <summary>
    /// The description sets out the split between data sources: daily change uses live snapshots
    /// and every other metric uses historical bars. It also says priceLimitStatus comes from
    /// comparing limit prices with the last price, not from the change percentage. direction=both
    /// gives gainers and losers their own collections, and queriedAt is query completion time, not
    /// quote time. The item schema repeats the same object three times, for items, gainers and
    /// losers. Any field change must therefore be made in all three copies, including the
    /// priceLimitStatus enum that allows null.
    /// </summary>
    public static CapabilityDescriptor RankSecurities { get; } = new CapabilityDescriptor(
        "market_rank_securities",
        "市场横截面排行",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "对期货、证券等合约池做可分页横截面排行；日线涨跌幅可用实时快照，其余指标使用历史 K 线，并支持成交量严格大于过滤。实时 changePercent 排行可按 priceLimitStatus 精确筛选涨停、跌停、触板或未触板，状态来自行情源上下限价与最新价核对，不按涨跌幅猜测。direction=asc 可读取低值排行，direction=both 的涨跌榜各有独立 collection；每个排行项同时返回可计算的 metricValue 和显式携带单位的 metricDisplayValue。queriedAt 是工具完成查询的本地时间，不是行情有效时点；候选池触顶、行情缺失或筛选字段缺失时总量保持未知。不用于期权到期筛选，后者使用 option_rank。",
        Examples: new[] { "今天期货市场整体涨跌怎么样", "今天有哪些期货合约已经涨停", "成交量大于 1000 的期货涨幅前 30" },
        OutputSchema: """{"type":"object","properties":{"source":{"type":"string"},"queriedAt":{"type":"string","description":"工具完成查询的本地时间，不是行情有效时点"},"direction":{"type":"string","enum":["desc","asc","both"]},"coverage":{"type":"object"},"collection":{"type":["object","null"],"properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"gainersCollection":{"type":["object","null"],"properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"losersCollection":{"type":["object","null"],"properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"breadth":{"type":"object"},"evidenceBoundary":{"type":"object"},"items":{"type":"array","items":{"type":"object","required":["rank","code","name","market","metricValue","metricDisplayValue"],"properties":{"rank":{"type":"integer"},"code":{"type":"string"},"name":{"type":"string"},"market":{"type":"string"},"metric":{"type":"string"},"metricValue":{"type":"number"},"metricDisplayValue":{"type":"string"},"upperLimit":{"type":["number","null"]},"lowerLimit":{"type":["number","null"]},"priceLimitStatus":{"type":["string","null"],"enum":["limitUp","limitDown","notAtLimit",null]}}}},"gainers":{"type":"array","items":{"type":"object","required":["rank","code","name","market","metricValue","metricDisplayValue"],"properties":{"rank":{"type":"integer"},"code":{"type":"string"},"name":{"type":"string"},"market":{"type":"string"},"metric":{"type":"string"},"metricValue":{"type":"number"},"metricDisplayValue":{"type":"string"},"upperLimit":{"type":["number","null"]},"lowerLimit":{"type":["number","null"]},"priceLimitStatus":{"type":["string","null"],"enum":["limitUp","limitDown","notAtLimit",null]}}}},"losers":{"type":"array","items":{"type":"object","required":["rank","code","name","market","metricValue","metricDisplayValue"],"properties":{"rank":{"type":"integer"},"code":{"type":"string"},"name":{"type":"string"},"market":{"type":"string"},"metric":{"type":"string"},"metricValue":{"type":"number"},"metricDisplayValue":{"type":"string"},"upperLimit":{"type":["number","null"]},"lowerLimit":{"type":["number","null"]},"priceLimitStatus":{"type":["string","null"],"enum":["limitUp","limitDown","notAtLimit",null]}}}}}}""");

    /// <summary>
    /// changeBasis is fixed to window_first_close, meaning change runs from the window's first
    /// close to its last close, not today's move. Its collection schema has no page, pageSize or
    /// nextPage, in line with the description's promise to return every match within the query
    /// boundary rather than a ranked TopN.
    /// </summary>
    public static CapabilityDescriptor Scan { get; } = new CapabilityDescriptor(
        "market_scan",
        "市场条件扫描",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "在指定合约池的历史 K 线窗口上按首尾收盘价区间涨跌幅（非今日涨幅，今日筛选使用实时 market_rank_securities）、振幅、波动率、成交量放大倍数或均线条件筛选，返回当前查询边界内全部命中项，并显式声明候选覆盖、行情缺失和续查动作；不按 TopN 排序。",
        Examples: new[] { "扫描近20根日线区间涨幅超过 2% 的主力合约", "筛选站上 MA20 且成交量放大 1.5 倍的期货", "扫描我的自选里近20根日线区间涨幅超过 2% 的品种（Universe 传 自选）" },
        OutputSchema: """{"type":"object","additionalProperties":false,"required":["status","universe","coverage","matchedCount","collection","elapsedMs","items"],"properties":{"status":{"type":"string","enum":["complete","partial"]},"universe":{"type":"string"},"period":{"type":"string"},"requestedBarCount":{"type":"integer"},"changeBasis":{"const":"window_first_close"},"coverage":{"type":"object"},"matchedCount":{"type":"integer"},"collection":{"type":"object","properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}}}},"elapsedMs":{"type":"number"},"items":{"type":"array"}}}""");

    /// <summary>
    /// The schema requires a status of complete or partial together with matchedCount,
    /// returnedCount and factorFields. The description ties these to paged output with nextPage,
    /// and keeps the tool out of live order-book, option-expiry and single-condition scans, which
    /// belong to other tools.
    /// </summary>
    public static CapabilityDescriptor FactorSelect { get; } = new CapabilityDescriptor(
        "market_factor_select",
        "市场多因子选合约",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "在历史 K 线上按多周期因子条件和可选评分公式筛选合约，分页返回全部命中结果，并显式声明命中总量、候选覆盖、行情缺失和 nextPage；不用于实时盘口、期权到期筛选或单一条件快速扫描。",
        Examples: new[] { "按日线涨幅、量比和站上 MA20 做多因子选合约" },
        OutputSchema: """{"type":"object","additionalProperties":false,"required":["status","universe","periods","coverage","matchedCount","returnedCount","collection","factorFields","items"],"properties":{"status":{"type":"string","enum":["complete","partial"]},"universe":{"type":"string"},"periods":{"type":"array"},"coverage":{"type":"object"},"matchedCount":{"type":"integer"},"returnedCount":{"type":"integer"},"collection":{"type":"object","properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"factorFields":{"type":"array"},"items":{"type":"array"}}}""");

    /// <summary>
    /// The description limits "explanation" to price and volume triggers (change, amplitude,
    /// volatility, volume expansion) and rules out news or fundamentals as causes. Its schema
    /// requires no fields.
    /// </summary>
    public static CapabilityDescriptor ExplainMovers { get; } = new CapabilityDescriptor(
        "market_explain_movers",
        "解释市场异动",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "按历史窗口综合价格变动、振幅、波动率和成交量放大倍数找出异动合约，分页返回并解释触发指标；这是量价异常归因，不是新闻或基本面因果解释。",
        Examples: new[] { "解释今天异动最大的主力合约", "找出最近波动和放量同时靠前的品种" },
        OutputSchema: """{"type":"object","properties":{"coverage":{"type":"object"},"collection":{"type":"object","properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"items":{"type":"array"}}}""");

    /// <summary>
    /// The description requires at least two explicitly named contracts and keeps the tool apart
    /// from live ranking and from similarity analysis. The result schema only declares an items
    /// array.
    /// </summary>
    public static CapabilityDescriptor CompareRankHistory { get; } = new CapabilityDescriptor(
        "market_compare_rank_history",
        "比较历史排名变化",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "比较至少两个明确合约在历史窗口内的日排名变化，适用于‘谁的排名上升/下降’；不返回当前实时排名，也不做价格走势相似度分析。",
        Examples: new[] { "比较螺纹和黄金最近排名变化", "比较 PVC、烧碱过去 10 天的涨幅排名" },
        OutputSchema: """{"type":"object","properties":{"items":{"type":"array"}}}""");

    /// <summary>
    /// The search is anchored on one named target's historical return series. The description
    /// disclaims any fundamental, sector or correlation conclusion, so callers should not present
    /// matches as related contracts.
    /// </summary>
    public static CapabilityDescriptor FindSimilarPatterns { get; } = new CapabilityDescriptor(
        "market_find_similar_patterns",
        "查找相似走势",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "以一个明确目标合约的历史收益序列为基准，在指定合约池中按历史走势相似度分页查找候选；不代表基本面、行业或相关性结论，也不是当前涨幅排行。",
        Examples: new[] { "找和螺纹主力最近 60 根日线走势相似的合约" },
        OutputSchema: """{"type":"object","properties":{"target":{"type":"string"},"coverage":{"type":"object"},"collection":{"type":"object","properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"items":{"type":"array"}}}""");
}
