/*
 * Exposes single-stock capital-flow reading as a market dataset capability. The request's Dataset
 * picks one of two catalog routes through Map, and the base class trims the name and looks it up.
 * It then calls CollectParameters to turn the request into named query values before validation
 * and the port query.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.MarketDataset;

public sealed class EquityQueryCapitalFlowCapabilityRequest
{
    [Required]
    [Description("snapshot=当日资金流向快照；history=历史资金流向序列（需 interval、startMs、endMs）")]
    public string Dataset { get; set; } = string.Empty;

    [Required]
    [Description("带交易所后缀的完整 A 股代码，例如 600519.SH、300033.SZ、430047.BJ")]
    public string Symbol { get; set; } = string.Empty;

    [Description("history 必填：1m=分钟（窗口最多 7 天）或 1d=日（窗口最多 1 年）")]
    public string? Interval { get; set; }

    [Description("history 必填：起点 Unix 毫秒整数，与 endMs 成对")]
    public long? StartMs { get; set; }

    [Description("history 必填：终点 Unix 毫秒整数，不得早于 startMs")]
    public long? EndMs { get; set; }
}

public sealed class EquityQueryCapitalFlowCapability : MarketDatasetCapabilityBase<EquityQueryCapitalFlowCapabilityRequest>
{
    public override CapabilityDescriptor Descriptor { get; } = CreateDescriptor(
        "equity_query_capital_flow",
        "A 股主力资金流向",
        "equity",
        "只读读取单只 A 股的主力资金流向：snapshot 返回当日快照，history 返回 1m/1d 历史序列。需要当前客户端登录态；未登录或权限不足时明确失败，不返回空数据。",
        ["贵州茅台今天主力资金净流入多少", "300033.SZ 最近一个月每日主力资金流向"]);

    /// <summary>
    /// Dataset names are matched case-sensitively after trimming, so "Snapshot" is rejected, and a
    /// name not listed here fails before the port is queried.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["snapshot"] = "equity.capital-flow.snapshot",
        ["history"] = "equity.capital-flow.history"
    };

    public EquityQueryCapitalFlowCapability(IMarketDatasetPort port) : base(port)
    {
    }

    protected override IReadOnlyDictionary<string, string> Datasets => Map;

    protected override string? GetDataset(EquityQueryCapitalFlowCapabilityRequest request) => request.Dataset;

    protected override void CollectParameters(EquityQueryCapitalFlowCapabilityRequest request, string route, IDictionary<string, object?> values)
    {
        // Each value is added only when present, so a snapshot request normally carries just
        // symbol. Interval, start and end appear only when set, and any check that history has
        // them happens afterwards in the route-based validation step.
        AddText(values, "symbol", request.Symbol);
        AddText(values, "interval", request.Interval);
        AddNumber(values, "start", request.StartMs);
        AddNumber(values, "end", request.EndMs);
    }
}
