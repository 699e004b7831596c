/*
 * Calculates one technical indicator for a single resolved security and reports how the last close
 * of the window compares with it. The steps run in a fixed order: resolve the target, fetch its
 * candle series, pass the closes, highs, lows and parameter string to the calculation port, then
 * build the result. A failed resolution or an empty series returns a failed result before any
 * calculation runs. Price comparisons are produced only for MA and EMA. They also need a usable
 * time label and a finite close on the last bar.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;
using Security = GalvaRia.Model.Security;

public sealed class CalculateIndicatorCapability : ClientCapabilityBase<CalculateIndicatorCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;
    private readonly IIndicatorCalculationPort _indicatorCalculationPort;

    /// <summary>
    /// The output schema string describes the JSON field names that
    /// CalculateIndicatorCapabilityResult serializes to. The capability is declared read-only.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "indicator_calculate",
        "计算技术指标",
        "indicator",
        CapabilityRisk.ReadOnly,
        false,
        "针对单个明确合约的历史 K 线计算 MA、MACD、RSI、KDJ 等技术指标；外部 AI 调用不能省略目标，内部调用仍可使用当前聚焦合约。同时返回计算窗口末根 K 线的 windowEndBarTime 标签、referenceClose 与均线大小关系；这些关系不代表实时盘口或上穿/下穿事件。不用于跨合约选股或基本面分析。",
        [
            "计算螺纹主力 MA5 和 MA20",
            "计算 PVC 主力日线 RSI(14)"
        ],
        "{\"type\":\"object\",\"properties\":{\"resolvedCode\":{\"type\":\"string\"},\"resolvedMarket\":{\"type\":\"string\"},\"indicator\":{\"type\":\"string\"},\"summary\":{\"type\":\"string\"},\"windowEndBarTime\":{\"type\":[\"string\",\"null\"]},\"windowTimeSemantics\":{\"type\":\"string\"},\"referenceClose\":{\"type\":[\"number\",\"null\"]},\"values\":{\"type\":\"object\"},\"priceComparisons\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"indicatorKey\":{\"type\":\"string\"},\"indicatorValue\":{\"type\":\"number\"},\"relation\":{\"enum\":[\"above\",\"below\",\"equal\"]},\"summary\":{\"type\":\"string\"}}}}}}",
        true,
        default(CapabilityExposureKind),
        null,
        default(CapabilityDataSensitivity));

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
        // The request's keyword, code and market go to the resolver together. A failure, or a
        // security that fails Security.IsNullOrBad, returns the resolver's own error code and
        // message when present, or the fallback code "security_not_found".
        SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
            cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到可计算指标的目标合约");

        CandleSeriesSnapshot candles = await _marketDataQueryPort.GetCandleSeriesAsync(resolved.Security, request.Period, request.Count, cancellationToken).ConfigureAwait(false);
        // Rejecting an empty Closes list also guarantees that the index Closes.Count - 1 used
        // below is in range.
        if (candles == null || candles.Closes.Count == 0)
            return CapabilityResult.Fail("candle_unavailable", "未能获取 K 线数据");

        // A null, empty or whitespace-only indicator name falls back to "MA" before it reaches the
        // calculation port.
        string indicator = string.IsNullOrWhiteSpace(request.Indicator) ? "MA" : request.Indicator;
        IndicatorCalculationSnapshot calculation = _indicatorCalculationPort.Calculate(indicator, candles.Closes, candles.Highs, candles.Lows, request.Parameters);
        // The label uses the indicator name returned by the calculation, not the requested one.
        // For example, code rb2410, period 1d, indicator MA and parameters "5,20" give "rb2410 1d
        // MA(5,20)".
        string id = $"{resolved.Security.Code} {request.Period} {calculation.Indicator}";
        if (!string.IsNullOrWhiteSpace(request.Parameters)) id += $"({request.Parameters})";

        // The last time label is used only when DateTimes has exactly one entry per close and that
        // entry is non-blank. Otherwise the value is null, which also suppresses all comparisons
        // below.
        string? windowEndBarTime =
            candles.DateTimes.Count == candles.Closes.Count && !string.IsNullOrWhiteSpace(candles.DateTimes[candles.DateTimes.Count - 1])
                ? candles.DateTimes[candles.DateTimes.Count - 1]
                : null;
        // A NaN or infinite last close becomes null rather than a number, so it is never compared
        // or reported as referenceClose.
        double? lastClose = double.IsFinite(candles.Closes[candles.Closes.Count - 1])
            ? candles.Closes[candles.Closes.Count - 1]
            : null;
        var comparisons = new List<IndicatorPriceComparison>();
        // Only indicator names exactly equal to "MA" or "EMA" (case-sensitive) qualify. Every
        // other indicator returns an empty comparison list.
        if (windowEndBarTime != null && lastClose.HasValue &&
            (calculation.Indicator == "MA" || calculation.Indicator == "EMA"))
        {
            foreach (System.Collections.Generic.KeyValuePair<string, double?> value in calculation.Values)
            {
                // Null or non-finite indicator values, such as an MA whose period is longer than
                // the series, are skipped rather than compared.
                if (!value.Value.HasValue || !double.IsFinite(value.Value.Value)) continue;
                double close = lastClose.Value;
                double reference = value.Value.Value;
                // Equality is exact floating-point equality. For example, a close of 3650 against
                // an MA5 of 3642.4 yields "above".
                string relation = close > reference ? "above" : close < reference ? "below" : "equal";
                string relationText = relation == "above" ? "高于" : relation == "below" ? "低于" : "等于";
                comparisons.Add(new IndicatorPriceComparison(
                    value.Key,
                    reference,
                    relation,
                    "计算窗口末根K线的close" + relationText + value.Key + "；这是同一时点的大小关系，不代表实时盘口或穿越事件。"));
            }
        }

        // The success message prefixes the port's summary with the label built above. The
        // structured result carries the same values plus the window time, the last close and the
        // comparisons.
        return CapabilityResult.Ok(
            $"{id}: {calculation.Summary}",
            new CalculateIndicatorCapabilityResult(
                resolved.Security.Code.ToString(),
                resolved.Security.Market.ToString(),
                request.Period,
                calculation.Indicator,
                calculation.Parameters,
                calculation.Summary,
                calculation.Values,
                windowEndBarTime,
                "windowEndBarTime 是来源K线标签；日线可能标记夜盘所属的后续交易日，不是行情发生时间或数据截至时间。referenceClose 是该根K线的最新close，K线可能仍在形成。当前行情时间需引用报价来源。",
                lastClose,
                comparisons));
    }
}
