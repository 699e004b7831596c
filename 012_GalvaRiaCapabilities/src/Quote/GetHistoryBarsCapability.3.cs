/*
 * Returns raw historical candles for one resolved contract, optionally trimmed to requested
 * fields. The target is resolved from keyword, code and market, with fallback to the current
 * contract. The bar count goes through Clamp with bounds 1 and 500 and is sent with the optional
 * date range. Each returned bar is then projected by ProjectCandleBar, so unrequested values
 * become null.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetHistoryBarsCapability
    : ClientCapabilityBase<GetHistoryBarsCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;

    private readonly IMarketDataQueryPort _marketDataQueryPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "security.get-history-bars",
            "读取历史 K 线",
            "market",
            CapabilityRisk.Safe,
            false,
            "读取单个合约的原始历史 K 线（OHLC、成交量、持仓量），支持周期、日期范围和字段裁剪；目标省略时可使用当前聚焦合约。不负责指标计算、跨合约排行或实时盘口。",
            [
                "读取螺纹主力最近 60 根日线",
                "获取 PVC 主力最近 100 根 5 分钟 K 线"
            ],
            OutputSchema:
                """
                {"type":"object","properties":{"resolvedCode":{"type":"string"},"resolvedMarket":{"type":"string"},"bars":{"type":"array"}}}
                """);

    public GetHistoryBarsCapability(
        ISecurityResolverPort securityResolverPort,
        IMarketDataQueryPort marketDataQueryPort)
    {
        _securityResolverPort = securityResolverPort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        GetHistoryBarsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(
                request.Keyword,
                request.Code,
                request.Market,
                UseCurrentWhenMissing: true),
            cancellationToken).ConfigureAwait(false);

        // Resolver error code and message are passed through when present, with local defaults
        // otherwise.
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(
                resolved.ErrorCode ?? "security_not_found",
                resolved.Message ?? "没有找到可读取历史 K 线的目标合约");
        }

        var count = QuoteCapabilityMath.Clamp(request.Count, 1, 500);
        var snapshot = await _marketDataQueryPort.GetCandleBarsAsync(
            resolved.Security!,
            request.Period,
            count,
            request.StartDate,
            request.EndDate,
            cancellationToken).ConfigureAwait(false);

        // An empty bar list fails the call instead of returning an empty result.
        if (snapshot is null || snapshot.Count == 0)
        {
            return CapabilityResult.Fail("candle_unavailable", "未能获取历史 K 线数据");
        }

        // Field names are parsed once and shared by every bar's projection.
        var requestedFields = QuoteCapabilityMath.ParseCsv(request.Fields);

        var bars = snapshot
            .Select(bar => ProjectCandleBar(bar, requestedFields))
            .ToArray();

        // Count and message use bars.Length, which equals the snapshot count because projection
        // keeps every bar.
        return CapabilityResult.Ok(
            $"{resolved.Security.Code} {request.Period} 返回 {bars.Length} 根 K 线",
            new GetHistoryBarsCapabilityResult(
                resolved.Security.Code.ToString(),
                resolved.Security.Market.ToString(),
                request.Period,
                bars.Length,
                bars));
    }

    /// <summary>
    /// An empty field list keeps every value; otherwise a value is kept only when its name is
    /// listed, matched ignoring case. DateTime is always kept, and Position answers to either
    /// "position" or "openInterest". So a parsed list of [close, openInterest] leaves only
    /// DateTime, Close and Position set.
    /// </summary>
    private static HistoryBarItem ProjectCandleBar(
        CandleBarSnapshot bar,
        IReadOnlyCollection<string> fields)
    {
        bool Has(string name) =>
            fields.Count == 0 || fields.Contains(name, StringComparer.OrdinalIgnoreCase);

        return new HistoryBarItem(
            bar.DateTime,
            Has("open") ? bar.Open : null,
            Has("high") ? bar.High : null,
            Has("low") ? bar.Low : null,
            Has("close") ? bar.Close : null,
            Has("volume") ? bar.Volume : null,
            Has("position") || Has("openInterest") ? bar.Position : null);
    }
}
