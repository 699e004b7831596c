/*
 * Compares two to four contracts over the same candle window. A comma-separated keyword list is
 * normalised, and each keyword is resolved to a security and its candle series fetched, one
 * keyword at a time in list order. Per-contract return, range and volatility percentages become
 * CompareSecurityItem rows plus a one-line text summary. Keywords that fail to resolve or return
 * no closes are skipped rather than failing the call, so the minimum of two is checked both before
 * and after the loop.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;

public sealed class CompareSecuritiesCapability
    : ClientCapabilityBase<CompareSecuritiesCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;

    private readonly IMarketDataQueryPort _marketDataQueryPort;

    public override CapabilityDescriptor Descriptor { get; } =
        new(
            "quote.compare-securities",
            "比较多个合约区间表现",
            "quote",
            CapabilityRisk.Safe,
            false,
            "比较 2 到 4 个明确合约在同一历史 K 线周期和窗口内的收益率、振幅与波动率；至少需要两个有效目标。不用于全市场排行、逐笔成交或基本面比较。",
            [
                "比较鸡蛋、玉米、红枣近一周走势",
                "比较螺纹和铁矿最近 20 根日线"
            ],
            OutputSchema:
                """
                {"type":"object","properties":{"items":{"type":"array"}}}
                """);

    public CompareSecuritiesCapability(
        ISecurityResolverPort securityResolverPort,
        IMarketDataQueryPort marketDataQueryPort)
    {
        _securityResolverPort = securityResolverPort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        CompareSecuritiesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // KeywordsCsv wins over Keywords when both are set. Entries are trimmed, empty ones
        // dropped, duplicates removed ignoring case, and only the first four are kept, e.g. "egg,
        // Corn,corn,,rebar,ore,pvc" becomes [egg, Corn, rebar, ore].
        var keywords = (request.KeywordsCsv ?? request.Keywords ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList();

        // Checked before any port call, so fewer than two distinct keywords costs no lookups.
        if (keywords.Count < 2)
        {
            return CapabilityResult.Fail("compare_input_invalid", "至少需要两个合约才能比较");
        }

        var items = new List<CompareSecurityItem>();
        var summaryParts = new List<string>();

        foreach (var keyword in keywords)
        {
            var resolved = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(keyword, null, null, UseCurrentWhenMissing: true),
                cancellationToken).ConfigureAwait(false);

            // Unresolved keywords are dropped silently and never appear in the summary.
            if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            {
                continue;
            }

            var snapshot = await _marketDataQueryPort.GetCandleSeriesAsync(
                resolved.Security!,
                request.Period,
                request.Count,
                cancellationToken).ConfigureAwait(false);

            if (snapshot is null || snapshot.Closes.Count == 0)
            {
                continue;
            }

            var first = snapshot.Closes.First();
            var last = snapshot.Closes.Last();
            // Percent change from first to last close, e.g. 100 to 105 gives 5; a non-positive
            // first close yields 0 instead of dividing by it.
            var change = first > 0d ? (last - first) / first * 100d : 0d;
            // High and low fall back to the close extremes when the snapshot carries no high or
            // low series.
            var high = snapshot.Highs.Count > 0 ? snapshot.Highs.Max() : snapshot.Closes.Max();
            var low = snapshot.Lows.Count > 0 ? snapshot.Lows.Min() : snapshot.Closes.Min();
            // Range as a percent of the low, e.g. high 110 and low 100 gives 10; 0 when low is not
            // positive.
            var amplitude = low > 0d ? (high - low) / low * 100d : 0d;
            // CalculateStdDev of the closes relative to the absolute mean close, times 100;
            // double.Epsilon keeps the divisor above zero when the mean is 0.
            var volatility = QuoteCapabilityMath.CalculateStdDev(snapshot.Closes)
                             / Math.Max(Math.Abs(snapshot.Closes.Average()), double.Epsilon)
                             * 100d;

            items.Add(
                new CompareSecurityItem(
                    resolved.Security.Code.ToString(),
                    resolved.Security.Market.ToString(),
                    snapshot.Closes.Count,
                    first,
                    last,
                    change,
                    high,
                    low,
                    amplitude,
                    volatility));
            summaryParts.Add(
                $"{resolved.Security.Code} 收益率:{QuoteCapabilityMath.FormatPercent(change)} 振幅:{QuoteCapabilityMath.FormatSigned(amplitude)}% 波动率:{QuoteCapabilityMath.FormatSigned(volatility)}%");
        }

        // Skipped keywords can leave fewer than two rows even though the input check passed.
        if (items.Count < 2)
        {
            return CapabilityResult.Fail("compare_unavailable", "没有足够的有效合约数据可供比较");
        }

        // The summary joins one segment per kept contract with " | ", in keyword order.
        return CapabilityResult.Ok(
            string.Join(" | ", summaryParts),
            new CompareSecuritiesCapabilityResult(items));
    }
}
