/*
 * Summarises a resolved security's candle window into return, high, low, amplitude, average price
 * and volatility, and adds the previous close read from the quote summary port. ExecuteAsync
 * resolves the target, fetches a close, high and low series, reads the summary, computes the
 * figures and returns them with a one-line text and evidence metadata. The previous close is only
 * reported and never used in the window figures; startPrice is always the window's first close.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// 目标合约历史窗口统计的横向能力边界。
/// </summary>
public sealed class GetRangeStatsCapability(
    ISecurityResolverPort securityResolverPort,
    IMarketDataQueryPort marketDataQueryPort,
    IQuoteSummaryPort quoteSummaryPort)
    : ClientCapabilityBase<GetRangeStatsCapabilityRequest>
{
    /// <summary>
    /// 区间统计能力的稳定名称、说明和参数契约。
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "quote_get_range_stats",
        "查询合约区间统计",
        "quote",
        CapabilityRisk.ReadOnly,
        false,
        "对单个明确合约的历史 K 线窗口汇总收益率、最高最低、振幅、均价和波动率，并单独返回当前行情的 previousClose。startPrice 始终是统计窗口第一根 K 线的收盘价，不是上一交易日收盘价；外部 AI 调用不能省略目标，内部调用仍可使用当前聚焦合约。不返回逐根 K 线，也不用于横截面排行。",
        ["统计螺纹主力最近 100 根 5 分钟的区间表现", "看一下铁矿主力近 20 日日线振幅"],
        """{"type":"object","properties":{"resolvedCode":{"type":"string"},"resolvedMarket":{"type":"string"},"startPrice":{"type":"number","description":"统计窗口第一根 K 线收盘价，不是上一交易日收盘价"},"previousClose":{"type":"number","description":"上一交易日收盘价"},"returnPercent":{"type":"number"},"amplitudePercent":{"type":"number"},"volatilityPercent":{"type":"number"}}}""",
        RequiresExplicitSecurityTarget: true,
        Evidence: new EvidenceCapabilityDescriptor(
            ["market.history"],
            ["aggregated"],
            ["complete", "partial"],
            ["CN", "GLOBAL"],
            ["security", "fund", "index", "future", "option", "bond", "forex"]));

    /// <summary>
    /// 统计目标合约最近窗口的收益区间。
    /// </summary>
    /// <param name="request">证券目标、周期和 K 线数量；缺少目标时外部调用必须失败。</param>
    /// <param name="context">当前执行上下文，本能力不读取。</param>
    /// <param name="cancellationToken">取消请求。</param>
    /// <returns>目标合约、统计窗口和昨收快照。</returns>
    public override async Task<CapabilityResult> ExecuteAsync(
        GetRangeStatsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A failed resolution or a bad security returns the resolver's code and message,
        // defaulting to security_not_found.
        var resolved = await securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
            cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || GalvaRia.Model.Security.IsNullOrBad(resolved.Security))
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到可统计的目标合约");

        // Period and count are passed to the port as given; an empty close list fails, which
        // guards the Closes[0] and Closes[^1] reads below.
        var candles = await marketDataQueryPort.GetCandleSeriesAsync(resolved.Security!, request.Period, request.Count, cancellationToken).ConfigureAwait(false);
        if (candles is null || candles.Closes.Count is 0)
            return CapabilityResult.Fail("candle_unavailable", "未能获取区间统计所需的 K 线数据");

        var summary = await quoteSummaryPort.GetSummaryAsync(resolved.Security!, cancellationToken).ConfigureAwait(false);
        // A missing summary or a non-finite previous close becomes null.
        var previousClose = NormalizeFinite(summary?.PreviousClose);
        var startPrice = candles.Closes[0];
        var endPrice = candles.Closes[^1];
        // High and low fall back to the closes when those series are empty.
        var periodHigh = candles.Highs.Count > 0 ? candles.Highs.Max() : candles.Closes.Max();
        var periodLow = candles.Lows.Count > 0 ? candles.Lows.Min() : candles.Closes.Min();
        // Example: a high of 110 and a low of 100 give 10% amplitude, and a start close of 200
        // with an end close of 210 gives a 5% return; a non-positive denominator yields 0 instead.
        var periodAmplitude = periodLow > 0 ? (periodHigh - periodLow) / periodLow * 100d : 0d;
        var periodReturn = startPrice > 0 ? (endPrice - startPrice) / startPrice * 100d : 0d;
        var averagePrice = candles.Closes.Average();
        // Volatility is the standard deviation of the closes as a percent of the absolute average
        // close; the double.Epsilon floor avoids dividing by zero when the average is 0.
        var periodVolatility = QuoteCapabilityMath.CalculateStdDev(candles.Closes) / Math.Max(Math.Abs(averagePrice), double.Epsilon) * 100d;
        var text = $"{resolved.Security!.Code} {request.Period} 最近{candles.Closes.Count}根" +
            $" | 区间起点: {QuoteCapabilityMath.FormatNumber(startPrice, 4)} | 昨收: {QuoteCapabilityMath.FormatNumber(previousClose, 4)} | 终点: {QuoteCapabilityMath.FormatNumber(endPrice, 4)} | 收益率: {QuoteCapabilityMath.FormatPercent(periodReturn)} | 最高: {QuoteCapabilityMath.FormatNumber(periodHigh, 4)} | 最低: {QuoteCapabilityMath.FormatNumber(periodLow, 4)} | 振幅: {QuoteCapabilityMath.FormatSigned(periodAmplitude, 2)}%" +
            $" | 均价: {QuoteCapabilityMath.FormatNumber(averagePrice, 4)} | 波动率: {QuoteCapabilityMath.FormatSigned(periodVolatility, 2)}%";
        var observedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Timestamps are used only when DateTimes lines up one-to-one with Closes; otherwise both
        // window bounds stay null.
        var periodStart = candles.DateTimes.Count == candles.Closes.Count
            ? QuoteCapabilityMath.ParseEvidenceTime(candles.DateTimes[0])
            : null;
        var periodEnd = candles.DateTimes.Count == candles.Closes.Count
            ? QuoteCapabilityMath.ParseEvidenceTime(candles.DateTimes[^1])
            : null;
        // Complete requires a positive requested count, exactly that many closes and both window
        // bounds parsed.
        var complete = request.Count > 0 && candles.Closes.Count == request.Count && periodStart.HasValue && periodEnd.HasValue;
        // Capped at the current clock so a future-stamped last bar cannot give an effective time
        // later than the observation.
        var effectiveAt = periodEnd.HasValue ? Math.Min(periodEnd.Value.ToUnixTimeMilliseconds(), observedAt) : (long?)null;
        var capabilityResult = new GetRangeStatsCapabilityResult(
            resolved.Security!.Code.ToString(),
            resolved.Security.Market.ToString(),
            request.Period,
            candles.Closes.Count,
            startPrice,
            endPrice,
            periodReturn,
            periodHigh,
            periodLow,
            periodAmplitude,
            averagePrice,
            periodVolatility,
            previousClose);
        // TotalCount is set only when coverage is complete, and the evidence expires five minutes
        // after observation.
        var metadata = new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "market.range",
            ScopeId = resolved.ScopeId,
            ObservedAtMs = observedAt,
            EffectiveAtMs = effectiveAt,
            PeriodStartMs = periodStart?.ToUnixTimeMilliseconds(),
            PeriodEndMs = periodEnd?.ToUnixTimeMilliseconds(),
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = complete ? "complete" : "partial",
            ReturnedCount = (ulong)candles.Closes.Count,
            TotalCount = complete ? (ulong)candles.Closes.Count : null,
            SourceId = "galvaria.quote",
            ProvenanceKind = "licensed_aggregator",
            SourceRevision = periodEnd is null ? null : "range:" + periodEnd.Value.ToUnixTimeMilliseconds(),
            ExpiresAtMs = observedAt + TimeSpan.FromMinutes(5).Ticks / TimeSpan.TicksPerMillisecond
        };
        return CapabilityResult.Ok(text, capabilityResult, metadata);
    }

    /// <summary>
    /// NaN and infinities become null so they are reported as absent rather than as numbers.
    /// </summary>
    private static double? NormalizeFinite(double? value) =>
        value is null || !double.IsFinite(value.Value) ? null : value.Value;
}
