/*
 * Runs a single-strategy backtest on one security. The request is checked first: the strategy and
 * parameter string go through StrategyCapabilityMath, then the bar period, bar count, capital, fee
 * and date bounds are checked locally. Only after that are the security resolved and candles
 * fetched through the two ports. The backtest itself uses the normalized strategy and parameters,
 * not the raw request values. The response holds a text summary and a structured payload in which
 * the trades and equity curve are cut to their most recent entries, while full counts are reported
 * alongside.
 */
using System.ComponentModel;
using System.Globalization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Strategy;
using Security = GalvaRia.Model.Security;

public sealed class StrategyBacktestCapabilityRequest
{
    public string? Keyword { get; set; }
    public string? Code { get; set; }
    public string? Market { get; set; }
    [Description("策略标识：ma_cross、breakout、rsi_reversion。")] public string Strategy { get; set; } = "ma_cross";
    [Description("逗号分隔的正整数字符串。ma_cross 为短均线,长均线，收盘价与 MA20 交叉用 1,20。breakout 为突破窗口,退出窗口。rsi_reversion 为周期,下限,上限。不接受 JSON。")] public string Parameters { get; set; } = "5,20";
    public string Period { get; set; } = "1d";
    /// <summary>
    /// Not clamped: values outside 30–500 make ExecuteAsync fail with invalid_backtest_request.
    /// </summary>
    public int Count { get; set; } = 120;
    [Description("回测样本起始日期 yyyyMMdd 或 yyyy-MM-dd，可选；为空时取最近 N 根")]
    public string? StartDate { get; set; }
    [Description("回测样本结束日期 yyyyMMdd 或 yyyy-MM-dd，可选；研究回放建议填上一交易日以使用已结算数据")]
    public string? EndDate { get; set; }
    /// <summary>
    /// Both money settings are checked in ExecuteAsync: capital must be finite and at least 1, and
    /// the fee rate must be finite and in [0, 1).
    /// </summary>
    public double InitialCapital { get; set; } = 1000000;
    public double FeeRate { get; set; } = 0.0001;
}

public sealed class StrategyBacktestCapability(ISecurityResolverPort securityResolverPort, IMarketDataQueryPort marketDataQueryPort) : ClientCapabilityBase<StrategyBacktestCapabilityRequest>
{
    public override CapabilityDescriptor Descriptor { get; } = StrategyCapabilityDescriptors.Backtest;

    public override async Task<CapabilityResult> ExecuteAsync(
        StrategyBacktestCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // From here on, the out values strategy and parameters replace request.Strategy and
        // request.Parameters, so the run and the response both carry the validated form.
        if (!StrategyCapabilityMath.TryValidateBacktestParameters(request.Strategy, request.Parameters, out string strategy, out string parameters)) return CapabilityResult.Fail("invalid_strategy_parameters", "请提供支持的策略与逗号分隔参数。均线交叉示例：ma_cross，1,20。");
        // Tick and trend periods are rejected even when they parse. When either date is absent its
        // nullable value is null, so start > end is false and an open-ended range passes. Only two
        // present dates in the wrong order fail.
        if (!PeriodParser.TryParse(request.Period, out Period period) || period == Periods.tick || period == Periods.trend || request.Count < 30 || request.Count > 500 || !double.IsFinite(request.InitialCapital) || request.InitialCapital < 1 || !double.IsFinite(request.FeeRate) || request.FeeRate < 0 || request.FeeRate >= 1 || !TryParseDate(request.StartDate, out var start) || !TryParseDate(request.EndDate, out var end) || start > end) return CapabilityResult.Fail("invalid_backtest_request", "请检查 K 线周期、数量（30–500）、日期范围、本金和费率。");
        var resolved = await securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security)) return CapabilityResult.Fail("security_not_found", "没有找到可回测的目标合约");
        // The port receives the original period and date strings; the parsed period and dates
        // above are used only for validation.
        var candles = await marketDataQueryPort.GetCandleBarsAsync(resolved.Security, request.Period, request.Count, request.StartDate, request.EndDate, cancellationToken).ConfigureAwait(false);
        // Asking for at least 30 bars does not guarantee getting them, so the returned list is
        // checked again before running.
        if (candles is null || candles.Count < 30) return CapabilityResult.Fail("candle_unavailable", "回测至少需要 30 根 K 线数据");
        var result = StrategyCapabilityMath.RunStrategyBacktest(candles, strategy, parameters, request.InitialCapital, request.FeeRate);
        // Example: 45 trades give tradeCount 45 and returnedTradeCount 30, and only the 30 most
        // recent trades are included. The equity curve is cut to its last 120 points in the same
        // way, and continuation "latest" marks these as tail slices.
        return CapabilityResult.Ok(
            StrategyCapabilityMath.BuildStrategyBacktestMessage(resolved.Security.Code.ToString(), strategy, parameters, result),
            new
        {
            code = resolved.Security.Code.ToString(),
            market = resolved.Security.Market.ToString(),
            strategy,
            parameters,
            feeRate = request.FeeRate,
            startTime = candles[0].DateTime,
            endTime = candles[^1].DateTime,
            request.Period,
            barCount = candles.Count,
            summary = StrategyCapabilityMath.ProjectBacktestSummary(result),
            collection = new
            {
                tradeCount = result.Trades.Count,
                returnedTradeCount = Math.Min(result.Trades.Count, 30),
                equityPointCount = result.EquityCurve.Count,
                returnedEquityPointCount = Math.Min(result.EquityCurve.Count, 120),
                continuation = "latest"
            },
            trades = result.Trades.TakeLast(30).Select(StrategyCapabilityMath.ProjectTrade).ToArray(),
            equityCurve = result.EquityCurve.TakeLast(120).Select(item => new { dateTime = item.DateTime, equity = item.Equity }).ToArray()
        });
    }

    /// <summary>
    /// A null value means an open bound and returns true with a null date. Any other text must
    /// match one of the two exact formats under the invariant culture, so an empty or blank string
    /// fails instead of being treated as absent.
    /// </summary>
    private static bool TryParseDate(string? value, out DateOnly? date)
    {
        date = null;
        if (value is null) return true;
        if (!DateOnly.TryParseExact(value, ["yyyyMMdd", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return false;
        date = parsed;
        return true;
    }
}
