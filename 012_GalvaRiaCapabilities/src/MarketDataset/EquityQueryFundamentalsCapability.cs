/*
 * Exposes A-share financial statements, single-period indicators and batch valuation snapshots as
 * one market dataset capability with five routes, chosen by the request's Dataset. The base class
 * resolves the dataset through Map. This class then copies every request field that has a value
 * into the query values, whatever the route. Route-specific requirements are left to the shared
 * validation step that follows.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.MarketDataset;

public sealed class EquityQueryFundamentalsCapabilityRequest
{
    [Required]
    [Description("balance_sheet=资产负债表；cash_flow=现金流量表；income=利润表（三表需 period）；indicators=财务指标（需 report）；valuation=估值快照（需 symbols）")]
    public string Dataset { get; set; } = string.Empty;

    [Description("三表与 indicators 必填：带交易所后缀的完整 A 股代码，例如 600519.SH")]
    public string? Symbol { get; set; }

    [MaxLength(100)]
    [Description("valuation 必填：1..100 个带后缀的完整 A 股代码")]
    public string[]? Symbols { get; set; }

    [Description("三表必填：annual=年报；quarterly=季报")]
    public string? Period { get; set; }

    [Range(1, 20)]
    [Description("三表可选：最近 1..20 期，与 startMs/endMs 互斥")]
    public long? Limit { get; set; }

    [Description("三表可选：报告期区间起点 Unix 毫秒整数，与 endMs 成对，区间最多 10 年")]
    public long? StartMs { get; set; }

    [Description("三表可选：报告期区间终点 Unix 毫秒整数")]
    public long? EndMs { get; set; }

    [Description("indicators 必填：报告期 yyyy-1..4，例如 2025-4 表示年报")]
    public string? Report { get; set; }
}

public sealed class EquityQueryFundamentalsCapability : MarketDatasetCapabilityBase<EquityQueryFundamentalsCapabilityRequest>
{
    public override CapabilityDescriptor Descriptor { get; } = CreateDescriptor(
        "equity_query_fundamentals",
        "A 股财务报表与估值",
        "equity",
        "只读读取 A 股资产负债表、现金流量表、利润表、单期财务指标或批量估值快照，保留上游字段口径。需要当前客户端登录态；未登录或权限不足时明确失败。",
        ["600519.SH 最近 5 年年报利润表", "比较 600519.SH 和 000858.SZ 的当前估值"]);

    /// <summary>
    /// The three statement datasets and indicators share the financials prefix, while valuation
    /// maps to a separate snapshot route; keys are exact and case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["balance_sheet"] = "equity.financials.balance-sheet",
        ["cash_flow"] = "equity.financials.cash-flow",
        ["income"] = "equity.financials.income",
        ["indicators"] = "equity.financials.indicators",
        ["valuation"] = "equity.valuation.snapshot"
    };

    public EquityQueryFundamentalsCapability(IMarketDatasetPort port) : base(port)
    {
    }

    protected override IReadOnlyDictionary<string, string> Datasets => Map;

    protected override string? GetDataset(EquityQueryFundamentalsCapabilityRequest request) => request.Dataset;

    protected override void CollectParameters(EquityQueryFundamentalsCapabilityRequest request, string route, IDictionary<string, object?> values)
    {
        AddText(values, "symbol", request.Symbol);
        // Symbols is sent as one comma-joined string, so ["600519.SH", "000858.SZ"] becomes
        // "600519.SH,000858.SZ"; a null or empty array adds nothing.
        AddList(values, "symbols", request.Symbols);
        AddText(values, "period", request.Period);
        // Limit and the start/end pair are both forwarded when set; any exclusivity between them
        // is not checked in this method.
        AddNumber(values, "limit", request.Limit);
        AddNumber(values, "start", request.StartMs);
        AddNumber(values, "end", request.EndMs);
        AddText(values, "report", request.Report);
    }
}
