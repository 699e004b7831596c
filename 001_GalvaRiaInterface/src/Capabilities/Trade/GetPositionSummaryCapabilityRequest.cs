namespace GalvaRia.Interface.Capabilities.Trade;


/// <summary>读取持仓摘要的能力请求。</summary>
public sealed class GetPositionSummaryCapabilityRequest
{
    /// <summary>证券账户标识；为空时使用默认交易账户。</summary>
    public string? AccountId { get; set; }

    /// <summary>证券代码过滤。</summary>
    public string? Symbol { get; set; }

    /// <summary>读取模式；默认强制登录后刷新，合法值为 live_required（受保护交易只允许 live_required）。</summary>
    public string FreshnessMode { get; set; } = "live_required";
}
