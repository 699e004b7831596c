/*
 * Two read-only quote capabilities that resolve one security through the resolver port and stop
 * early with the resolver's error code, or a fallback code, when nothing usable comes back. Each
 * then builds a pipe-separated text line and a typed result. GetRangeStatsCapability reduces a
 * candle series of the requested period and count to return, high, low, amplitude, average and
 * volatility. It adds the quote summary's previous close as a separate field.
 * GetSecuritySummaryCapability skips candles and passes the quote summary's fields through after
 * dropping non-finite values.
 */
using System.ComponentModel;
using System.Text;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// The descriptor says startPrice is the first bar's close, not the previous session close. The
/// code keeps that split by taking start from the series and previousClose from the quote port.
/// </summary>
public sealed class GetRangeStatsCapability : ClientCapabilityBase<GetRangeStatsCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;
    private readonly IQuoteSummaryPort _quoteSummaryPort;

    public GetRangeStatsCapability(
        ISecurityResolverPort securityResolverPort,
        IMarketDataQueryPort marketDataQueryPort,
        IQuoteSummaryPort quoteSummaryPort)
    {
        _securityResolverPort = securityResolverPort;
        _marketDataQueryPort = marketDataQueryPort;
        _quoteSummaryPort = quoteSummaryPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        "quote.get-range-stats",
        "查询合约区间统计",
        "quote",
        CapabilityRisk.ReadOnly,
        false,
        "对单个合约的历史 K 线窗口汇总收益率、最高最低、振幅、均价和波动率，并单独返回当前行情的 previousClose。startPrice 始终是统计窗口第一根 K 线的收盘价，不是上一交易日收盘价；目标省略时可使用当前聚焦合约。不返回逐根 K 线，也不用于横截面排行。",
        ["统计当前合约最近 100 根 5 分钟的区间表现", "看一下铁矿主力近 20 日日线振幅"],
        """
        {"type":"object","properties":{"resolvedCode":{"type":"string"},"resolvedMarket":{"type":"string"},"startPrice":{"type":"number","description":"统计窗口第一根 K 线收盘价，不是上一交易日收盘价"},"previousClose":{"type":"number","description":"上一交易日收盘价"},"returnPercent":{"type":"number"},"amplitudePercent":{"type":"number"},"volatilityPercent":{"type":"number"}}}
        """);

    public override async Task<CapabilityResult> ExecuteAsync(
        GetRangeStatsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(
            request.Keyword,
            request.Code,
            request.Market,
            true), cancellationToken).ConfigureAwait(false);

        // The failure prefers the resolver's own error code and message, so callers see why
        // resolution failed. The fallbacks fill in only when the resolver left them null.
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(
                resolved.ErrorCode ?? "security_not_found",
                resolved.Message ?? "没有找到可统计的目标合约");
        }

        var series = await _marketDataQueryPort.GetCandleSeriesAsync(
            resolved.Security,
            request.Period,
            request.Count,
            cancellationToken).ConfigureAwait(false);

        // An empty close list must stop here, because First, Last, Max and Average below throw on
        // an empty sequence.
        if (series == null || series.Closes.Count == 0)
        {
            return CapabilityResult.Fail("candle_unavailable", "未能获取区间统计所需的 K 线数据");
        }

        // The quote only feeds previousClose, so a null quote does not fail the call. The field
        // becomes null and prints as --.
        var quote = await _quoteSummaryPort.GetSummaryAsync(resolved.Security, cancellationToken)
            .ConfigureAwait(false);
        var previousClose = NormalizeFinite(quote?.PreviousClose);

        var start = series.Closes.First();
        var end = series.Closes.Last();
        // Highs and lows fall back to the closes when the series carries none, so a close-only
        // series still yields a range.
        var high = series.Highs.Count > 0 ? series.Highs.Max() : series.Closes.Max();
        var low = series.Lows.Count > 0 ? series.Lows.Min() : series.Closes.Min();
        // Amplitude is the range over the low: high 110 and low 100 give (110-100)/100*100 = 10. A
        // non-positive low gives 0 instead of dividing by it.
        var amplitude = low > 0 ? (high - low) / low * 100d : 0d;
        // Return runs from the first close to the last: 100 to 105 gives 5. A non-positive start
        // gives 0.
        var returnPercent = start > 0 ? (end - start) / start * 100d : 0d;
        var average = series.Closes.Average();
        var stdDev = QuoteCapabilityMath.CalculateStdDev(series.Closes);
        // Volatility is the population standard deviation as a percent of the mean close. Closes
        // 99 and 101 give mean 100 and deviation 1, so 1. The epsilon floor keeps a zero mean from
        // dividing by zero.
        var volatility = stdDev / Math.Max(Math.Abs(average), double.Epsilon) * 100d;

        // Amplitude and volatility go through FormatSigned, so zero or positive values print with
        // a leading +. All numbers here use invariant culture.
        var text = $"{resolved.Security.Code} {request.Period} 最近{series.Closes.Count}根"
                   + $" | 区间起点: {QuoteCapabilityMath.FormatNumber(start, 4)}"
                   + $" | 昨收: {QuoteCapabilityMath.FormatNumber(previousClose, 4)}"
                   + $" | 终点: {QuoteCapabilityMath.FormatNumber(end, 4)}"
                   + $" | 收益率: {QuoteCapabilityMath.FormatPercent(returnPercent)}"
                   + $" | 最高: {QuoteCapabilityMath.FormatNumber(high, 4)}"
                   + $" | 最低: {QuoteCapabilityMath.FormatNumber(low, 4)}"
                   + $" | 振幅: {QuoteCapabilityMath.FormatSigned(amplitude, 2)}%"
                   + $" | 均价: {QuoteCapabilityMath.FormatNumber(average, 4)}"
                   + $" | 波动率: {QuoteCapabilityMath.FormatSigned(volatility, 2)}%";

        return CapabilityResult.Ok(text, new GetRangeStatsCapabilityResult(
            resolved.Security.Code.ToString(),
            resolved.Security.Market.ToString(),
            request.Period,
            series.Closes.Count,
            start,
            end,
            returnPercent,
            high,
            low,
            amplitude,
            average,
            volatility,
            previousClose));
    }

    /// <summary>
    /// Turns NaN and infinities into null, so the text prints -- and the result carries no
    /// non-finite value.
    /// </summary>
    private static double? NormalizeFinite(double? value)
    {
        return value.HasValue && double.IsFinite(value.Value)
            ? value.Value
            : null;
    }
}

public sealed class GetSecuritySummaryCapability : ClientCapabilityBase<GetSecuritySummaryCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteSummaryPort _quoteSummaryPort;

    public GetSecuritySummaryCapability(
        ISecurityResolverPort securityResolverPort,
        IQuoteSummaryPort quoteSummaryPort)
    {
        _securityResolverPort = securityResolverPort;
        _quoteSummaryPort = quoteSummaryPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        "quote.get-security-summary",
        "获取合约行情摘要",
        "quote",
        CapabilityRisk.ReadOnly,
        false,
        "读取单个合约的最新行情摘要（最新价、昨收、涨跌、开高低、成交量、持仓量等）。previousClose 是行情源上一交易日收盘价，不要用历史区间的 startPrice 代替。优先传 keyword；仅在确知合约代码和市场时才传 code + market。它不替代历史 K 线、盘口明细、资金面复合分析或市场排行。",
        ["查一下当前合约最新行情", "看下纯碱主力现在的行情"],
        """
        {"type":"object","properties":{"resolvedCode":{"type":"string"},"resolvedMarket":{"type":"string"},"lastPrice":{"type":"number"},"previousClose":{"type":"number"},"changePercent":{"type":"number"}}}
        """);

    public override async Task<CapabilityResult> ExecuteAsync(
        GetSecuritySummaryCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolvedSecurity = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(
            request.Keyword,
            request.Code,
            request.Market,
            true), cancellationToken).ConfigureAwait(false);

        if (!resolvedSecurity.Success || Model.Security.IsNullOrBad(resolvedSecurity.Security))
        {
            return CapabilityResult.Fail(
                resolvedSecurity.ErrorCode ?? "security_not_found",
                resolvedSecurity.Message ?? "没有找到可查询的目标合约");
        }

        // The null-forgiving operator relies on the check above to rule out a null security.
        var security = resolvedSecurity.Security!;
        var quote = await _quoteSummaryPort.GetSummaryAsync(security, cancellationToken).ConfigureAwait(false);
        // Unlike the range capability, a missing quote is a failure here, because every reported
        // figure comes from it.
        if (quote == null)
        {
            return CapabilityResult.Fail("quote_unavailable", "未能获取实时行情数据");
        }

        // Falls back to the code when the quote has no name. The same display name goes into both
        // the text and the result.
        var displayName = quote.Name ?? security.Code.ToString();
        var text = new StringBuilder();
        text.Append($"{displayName}({security.Code})");

        // Each field is normalized on its own, so one non-finite value shows as -- without hiding
        // the rest.
        var price = NormalizeFinite(quote.LastPrice);
        var change = NormalizeFinite(quote.ChangeAmount);
        var changePercent = NormalizeFinite(quote.ChangePercent);
        var open = NormalizeFinite(quote.Open);
        var high = NormalizeFinite(quote.High);
        var low = NormalizeFinite(quote.Low);

        double? volume = NormalizeFinite(quote.Volume);
        double? position = NormalizeFinite(quote.Position);
        var preClose = NormalizeFinite(quote.PreviousClose);

        text.Append(" | 最新价: ").Append(FormatNumber(price, 4));
        text.Append(" | 涨跌: ").Append(FormatSigned(change, 4));
        text.Append(" | 涨跌幅: ").Append(FormatPercent(changePercent));
        text.Append(" | 开: ").Append(FormatNumber(open, 4));
        text.Append(" | 高: ").Append(FormatNumber(high, 4));
        text.Append(" | 低: ").Append(FormatNumber(low, 4));
        text.Append(" | 昨收: ").Append(FormatNumber(preClose, 4));
        text.Append(" | 成交量: ").Append(FormatNumber(volume, 0));
        text.Append(" | 持仓量: ").Append(FormatNumber(position, 0));

        var code = security.Code.ToString();
        var market = security.Market.ToString();

        return CapabilityResult.Ok(text.ToString(), new GetSecuritySummaryCapabilityResult(
            code,
            market,
            code,
            displayName,
            price,
            change,
            changePercent,
            open,
            high,
            low,
            volume,
            position,
            preClose));
    }

    private static double? NormalizeFinite(double? value)
    {
        return value.HasValue && double.IsFinite(value.Value)
            ? value.Value
            : null;
    }

    /// <summary>
    /// No culture is passed, unlike QuoteCapabilityMath.FormatNumber, so the current culture picks
    /// the decimal separator.
    /// </summary>
    private static string FormatNumber(double? value, int decimals)
    {
        return value.HasValue
            ? value.Value.ToString($"F{decimals}")
            : "--";
    }

    /// <summary>
    /// Only strictly positive values get a + sign, so zero prints bare. Negatives keep the sign
    /// ToString adds. For example, 1.5 with 4 decimals gives +1.5000.
    /// </summary>
    private static string FormatSigned(double? value, int decimals)
    {
        if (!value.HasValue)
        {
            return "--";
        }

        return (value.Value > 0d ? "+" : string.Empty) + value.Value.ToString($"F{decimals}");
    }

    /// <summary>
    /// -1.234 gives -1.23%, while null gives -- with no percent sign.
    /// </summary>
    private static string FormatPercent(double? value)
    {
        return value.HasValue ? $"{FormatSigned(value, 2)}%" : "--";
    }
}
