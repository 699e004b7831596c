/*
 * Declares a JSON result shape for a security summary and a capability that computes a named
 * technical indicator over one contract's candle series. CalculateIndicatorCapability resolves the
 * target with fallback to the current contract and fetches its close, high and low series. It
 * hands these, with the raw parameter string, to the indicator port. It returns the port's
 * indicator name, parameters, summary and values along with the resolved code, market and period.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// Each property is serialised under its camelCase JSON name; quote values are nullable doubles so
/// absent fields can be null rather than zero.
/// </summary>
public sealed record GetSecuritySummaryCapabilityResult(
    [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("lastPrice")] double? LastPrice,
    [property: JsonPropertyName("changeAmount")] double? ChangeAmount,
    [property: JsonPropertyName("changePercent")] double? ChangePercent,
    [property: JsonPropertyName("open")] double? Open,
    [property: JsonPropertyName("high")] double? High,
    [property: JsonPropertyName("low")] double? Low,
    [property: JsonPropertyName("volume")] double? Volume,
    [property: JsonPropertyName("position")] double? Position,
    [property: JsonPropertyName("previousClose")] double? PreviousClose);

public sealed class CalculateIndicatorCapability
    : ClientCapabilityBase<CalculateIndicatorCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;

    private readonly IMarketDataQueryPort _marketDataQueryPort;

    private readonly IIndicatorCalculationPort _indicatorCalculationPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "indicator.calculate",
            "计算技术指标",
            "indicator",
            CapabilityRisk.Safe,
            false,
            "针对单个合约的历史 K 线计算 MA、MACD、RSI、KDJ 等技术指标；目标省略时可使用当前聚焦合约。只返回指标计算结果，不用于实时盘口、跨合约选股或基本面分析。",
            [
                "计算当前合约 MA5 和 MA20",
                "计算 PVC 主力日线 RSI(14)"
            ],
            OutputSchema:
                """
                {"type":"object","properties":{"resolvedCode":{"type":"string"},"resolvedMarket":{"type":"string"},"indicator":{"type":"string"},"summary":{"type":"string"}}}
                """);

    public CalculateIndicatorCapability(
        ISecurityResolverPort securityResolverPort,
        IMarketDataQueryPort marketDataQueryPort,
        IIndicatorCalculationPort indicatorCalculationPort)
    {
        _securityResolverPort = securityResolverPort;
        _marketDataQueryPort = marketDataQueryPort;
        _indicatorCalculationPort = indicatorCalculationPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        CalculateIndicatorCapabilityRequest request,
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

        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            // Resolver errors are forwarded as given, with defaults only for a missing code or
            // message.
            return CapabilityResult.Fail(
                resolved.ErrorCode ?? "security_not_found",
                resolved.Message ?? "没有找到可计算指标的目标合约");
        }

        // request.Count is passed as given; no bound is applied in this method.
        var snapshot = await _marketDataQueryPort.GetCandleSeriesAsync(
            resolved.Security!,
            request.Period,
            request.Count,
            cancellationToken).ConfigureAwait(false);

        // Only closes are tested for emptiness; highs and lows go to the port as returned.
        if (snapshot is null || snapshot.Closes.Count == 0)
        {
            return CapabilityResult.Fail("candle_unavailable", "未能获取 K 线数据");
        }

        // Blank or whitespace-only names, not just null, fall back to MA.
        var indicatorName = string.IsNullOrWhiteSpace(request.Indicator) ? "MA" : request.Indicator;
        var indicator = _indicatorCalculationPort.Calculate(
            indicatorName,
            snapshot.Closes,
            snapshot.Highs,
            snapshot.Lows,
            request.Parameters);

        // The message uses the indicator name returned by the port rather than indicatorName, plus
        // the raw request parameters, giving e.g. "CODE PERIOD RSI(14): summary" when Parameters
        // is "14".
        var message = $"{resolved.Security.Code} {request.Period} {indicator.Indicator}";
        if (!string.IsNullOrWhiteSpace(request.Parameters))
        {
            message = $"{message}({request.Parameters})";
        }

        // The result carries indicator.Parameters from the port, not the request.Parameters string
        // shown in the message.
        return CapabilityResult.Ok(
            $"{message}: {indicator.Summary}",
            new CalculateIndicatorCapabilityResult(
                resolved.Security.Code.ToString(),
                resolved.Security.Market.ToString(),
                request.Period,
                indicator.Indicator,
                indicator.Parameters,
                indicator.Summary,
                indicator.Values));
    }
}
