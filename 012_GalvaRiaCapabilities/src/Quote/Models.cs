/*
 * Defines the six quote capability descriptors and two helpers used by the quote capabilities. One
 * helper maps a request to query options, and the other turns a failed security resolution into a
 * failed CapabilityResult.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
namespace GalvaRia.Capabilities.Quote;
internal static class QuoteMicrostructureDescriptors
{
    /// <summary>
    /// One schema serves all six descriptors. It lists no required properties, so every field is
    /// optional at the schema level.
    /// </summary>
    private const string RequestSchema = "{\"type\":\"object\",\"properties\":{\"keyword\":{\"type\":\"string\"},\"code\":{\"type\":\"string\"},\"market\":{\"type\":\"string\"},\"startTime\":{\"type\":\"string\"},\"endTime\":{\"type\":\"string\"},\"windowMinutes\":{\"type\":\"integer\"},\"includeDetails\":{\"type\":\"boolean\"},\"detailLimit\":{\"type\":\"integer\"}}}";
    /// <summary>
    /// Every descriptor shares the quote category, read-only risk, the same schema and a single
    /// example phrase.
    /// </summary>
    private static CapabilityDescriptor Create(string id, string name, string description, string example) => new(id, name, "quote", CapabilityRisk.ReadOnly, false, description, new[] { example }, RequestSchema);
    public static CapabilityDescriptor BidAsk { get; } = Create("quote_get_bid_ask", "买卖盘五档", "读取单个合约当前买一至卖五和主动买卖汇总；适用于盘口、买卖压力和价差问题。不包含逐笔成交、历史 K 线或官方资金流。", "看一下当前合约买卖盘");
    public static CapabilityDescriptor TradeHistory { get; } = Create("quote_get_trade_history", "成交明细", "读取单个合约当前交易时段的成交明细和摘要；适用于逐笔成交、主动买卖和短时段成交结构。不用于历史 K 线或全市场排行。", "看一下燃油2609成交明细");
    public static CapabilityDescriptor BigOrders { get; } = Create("quote_get_big_orders", "大单统计", "按 GalvaRia 客户端大单阈值统计单个合约的主买、主卖和散单；这是组件公式代理指标，不等同于交易所官方资金流或机构真实持仓。", "看一下当前合约大单");
    public static CapabilityDescriptor PriceVolumeDistribution { get; } = Create("quote_get_price_volume_distribution", "价量分布", "按成交价位统计单个合约的多空成交量、成交次数和均价；适用于价位分布问题，不等同于买卖盘五档或逐笔成交列表。", "分析当前合约多空价量");
    public static CapabilityDescriptor PriceVolumeStatistics { get; } = Create("quote_get_price_volume_statistics", "价量统计", "统计单个合约的多空均价和多换、空换、双开、双平等开平结构；适用于成交开平分析，不用于官方净资金流或历史趋势。", "查看当前合约价量统计");
    /// <summary>
    /// Each descriptor is created once by a static initializer, so every capability instance
    /// exposes the same descriptor object.
    /// </summary>
    public static CapabilityDescriptor AnalyzeFunding { get; } = Create("quote.analyze-funding", "资金面分析", "组合单个合约的实时行情、买卖盘、成交明细、大单、价量分布和价量统计，生成资金面代理分析；缺少分支时返回部分结果。结果不等同于交易所官方净资金流。", "帮我看下现在燃油2609的资金面");
}
internal static class QuoteMicrostructureCapabilityHelpers
{
    /// <summary>
    /// Arguments map to the options constructor by position, so reordering either side can swap
    /// same-typed values such as StartTime and EndTime without a compile error.
    /// </summary>
    public static QuoteDataQueryOptions ToOptions(QuoteMicrostructureCapabilityRequestBase request) => new(request.StartTime, request.EndTime, request.WindowMinutes, request.IncludeDetails, request.DetailLimit);
    /// <summary>
    /// A null ErrorCode or Message is replaced by a fixed default, so Fail never receives null for
    /// either.
    /// </summary>
    public static CapabilityResult Failure(SecurityResolveResult resolved) => CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到目标合约");
}
