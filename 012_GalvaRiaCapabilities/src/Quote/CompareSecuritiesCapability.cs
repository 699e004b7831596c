/*
 * Compares 2 to 4 securities, given either as code/market pairs or as keywords but never both.
 * Each target is resolved and its candles fetched in turn. Per-item statistics are computed, and
 * closes are indexed by time label. Every pair of successful items then gets a Pearson correlation
 * of simple returns taken over the time labels both series share. Resolution and data failures are
 * collected per item and the loop continues, but two inputs resolving to the same security abort
 * the whole call. The result carries a complete/partial/unavailable status and context metadata
 * that expires a fixed time after observation.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;
using Security = GalvaRia.Model.Security;

/// <summary>
/// 比较多个标的的区间表现与收益相关性
/// </summary>
public sealed class CompareSecuritiesCapability : ClientCapabilityBase<CompareSecuritiesCapabilityRequest>
{
    /// <summary>
    /// 300,000 ms is five minutes, added to the observation time to give ExpiresAtMs.
    /// </summary>
    private const long ComparisonEvidenceLifetimeMs = 300_000;

    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "quote_compare_securities", "比较多个合约区间表现", "quote", CapabilityRisk.ReadOnly, false,
        "比较 2 到 4 个标的在各自 K 线窗口的收益、振幅及未年化收益波动率。优先提供代码和市场。每对标的按行情时间标签交集构造相同起止的收益区间，计算 Pearson 相关性并返回样本数和区间。逐项返回标的解析与数据失败。",
        Examples: ["计算燃料油和低硫燃料油近 100 根日线的相关系数", "比较螺纹和铁矿最近 20 根日线"],
        OutputSchema: """{"type":"object","properties":{"status":{"type":"string"},"period":{"type":"string"},"requestedObservationCount":{"type":"integer"},"sameObservationCount":{"type":"boolean"},"sameDataWindow":{"type":"boolean"},"alignmentBasis":{"type":"string"},"items":{"type":"array"},"itemFailures":{"type":"array"},"returnCorrelations":{"type":"array"}}}""");

    /// <summary>
    /// 构造多标的比较能力实例
    /// </summary>
    /// <param name="securityResolverPort">标的解析端口</param>
    /// <param name="marketDataQueryPort">行情查询端口</param>
    public CompareSecuritiesCapability(ISecurityResolverPort securityResolverPort, IMarketDataQueryPort marketDataQueryPort)
    {
        _securityResolverPort = securityResolverPort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    /// <inheritdoc />
    public override async Task<CapabilityResult> ExecuteAsync(CompareSecuritiesCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // KeywordsCsv takes precedence over Keywords when both are set. After parsing, entries
        // that differ only by letter case collapse into one, so the target count reflects distinct
        // keywords.
        string[] keywords = QuoteCapabilityMath.ParseCsv(request.KeywordsCsv ?? request.Keywords).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        IReadOnlyList<CapabilityCollectionSecurityTarget>? securities = request.Securities;
        // A securities list excludes any keyword input. Every entry must be non-null and have both
        // a code and a market, otherwise the call fails before anything is resolved.
        if (securities is not null && (!string.IsNullOrWhiteSpace(request.KeywordsCsv) || !string.IsNullOrWhiteSpace(request.Keywords) ||
            securities.Any(static target => target is null || string.IsNullOrWhiteSpace(target.Code) || string.IsNullOrWhiteSpace(target.Market))))
        {
            return CapabilityResult.Fail("compare_input_invalid", "请使用代码和市场列表或关键词列表，两者择一。");
        }

        // When a securities list is present its length is the target count, and any keywords are
        // ignored (already rejected above).
        int targetCount = securities?.Count ?? keywords.Length;
        if (targetCount is < 2 or > 4)
        {
            return CapabilityResult.Fail("compare_input_invalid", "需要 2 到 4 个明确的比较标的。");
        }

        string period = string.IsNullOrWhiteSpace(request.Period) ? "1d" : request.Period.Trim();
        // A non-positive count becomes 100, and the value is then clamped to 10..500. For example,
        // 5 becomes 10 and 1000 becomes 500.
        int requestedObservationCount = Math.Clamp(request.Count <= 0 ? 100 : request.Count, 10, 500);
        var items = new List<CompareSecurityItem>();
        var observations = new List<Dictionary<string, double>>();
        var failures = new List<CapabilityCollectionItemFailure>();
        var summaries = new List<string>();
        var resolvedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Targets are processed sequentially, so items, observations and summaries stay
        // index-aligned with one another. Cancellation is checked before each target.
        for (int index = 0; index < targetCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CapabilityCollectionSecurityTarget? target = securities?[index];
            // A keyword is used only when there is no structured target. Every resolution requires
            // an unambiguous match.
            var input = new SecurityResolveRequest(target is null ? keywords[index] : null, target?.Code, target?.Market) { RequireUnambiguousMatch = true };
            SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(input, cancellationToken).ConfigureAwait(false);
            if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            {
                // A failed resolution is identified by whatever the caller supplied: the code, or
                // else the keyword. The security id is null because nothing was resolved.
                failures.Add(new CapabilityCollectionItemFailure(
                    new CapabilityCollectionSecurity(input.Code ?? input.Keyword ?? string.Empty, input.Market ?? string.Empty, null),
                    resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "标的无法解析。"));
                continue;
            }

            var identity = new CapabilityCollectionSecurity(resolved.Security.Code.ToString()!, resolved.Security.Market.ToString()!, resolved.CanonicalSecurityId);
            // Targets are deduplicated by canonical id, falling back to the security's string
            // form. A duplicate fails the entire call even if earlier items already succeeded.
            string resolvedTarget = resolved.CanonicalSecurityId ?? resolved.Security.ToString()!;
            if (!resolvedTargets.Add(resolvedTarget))
            {
                return CapabilityResult.Fail("compare_targets_not_distinct", $"有多个输入解析为同一证券 {identity.Code}/{identity.Market}。");
            }

            GalvaRia.Interface.Capabilities.Ports.CandleSeriesSnapshot? series = await _marketDataQueryPort.GetCandleSeriesAsync(resolved.Security, period, requestedObservationCount, cancellationToken).ConfigureAwait(false);
            // A single NaN or infinite close rejects the whole series for that item.
            if (series is null || series.Closes.Count == 0 || series.Closes.Any(static close => !double.IsFinite(close)))
            {
                failures.Add(new CapabilityCollectionItemFailure(identity, "history_unavailable", "该标的历史收盘价不可用。"));
                continue;
            }

            double start = series.Closes[0];
            double end = series.Closes[^1];
            // The change is the percentage move from first to last close. For example, 100 to 110
            // gives 10. A non-positive starting close yields 0.
            double change = start > 0d ? (end - start) / start * 100d : 0d;
            // Highs and lows fall back to the close extremes when the series has none.
            double high = series.Highs.Count > 0 ? series.Highs.Max() : series.Closes.Max();
            double low = series.Lows.Count > 0 ? series.Lows.Min() : series.Closes.Min();
            // Amplitude is measured relative to the low. For example, high 120 and low 100 give
            // 20. A non-positive low yields 0.
            double amplitude = low > 0d ? (high - low) / low * 100d : 0d;
            // This is the close standard deviation as a percentage of the absolute mean close.
            // Dividing by at least double.Epsilon avoids a division by zero when the mean is 0.
            double volatility = QuoteCapabilityMath.CalculateStdDev(series.Closes) / Math.Max(Math.Abs(series.Closes.Average()), double.Epsilon) * 100d;
            Dictionary<string, double>? timedCloses = IndexClosesByTime(series);
            // Window start and end labels are reported only when the closes could be indexed by
            // time; otherwise both are null.
            string? windowStart = timedCloses is null ? null : series.DateTimes[0].Trim();
            string? windowEnd = timedCloses is null ? null : series.DateTimes[^1].Trim();
            int lastIndex = series.Closes.Count - 1;
            double? returnVolatility = CalculateReturnVolatility(series.Closes);
            items.Add(new CompareSecurityItem(identity.Code, identity.Market, series.Closes.Count, lastIndex, windowStart, windowEnd, start, end, change, high, low, amplitude, volatility, returnVolatility, identity.SecurityId));
            // The added dictionary can be null when IndexClosesByTime rejected the series.
            // ComparePair and the sameDataWindow check both handle that case.
            observations.Add(timedCloses!);
            summaries.Add($"{identity.Code}/{identity.Market} 观测:{series.Closes.Count} 窗口:{windowStart ?? "未知"}~{windowEnd ?? "未知"} 收益率:{QuoteCapabilityMath.FormatPercent(change)} 振幅:{QuoteCapabilityMath.FormatPercent(amplitude)} 单周期收益波动率:{QuoteCapabilityMath.FormatPercent(returnVolatility)}");
        }

        bool sameObservationCount = items.Count >= 2 && items.Select(static item => item.ObservationCount).Distinct().Count() == 1;
        // The data window counts as the same only if every item has an index with the same size
        // and all of the first item's time labels. Any null index makes it false.
        bool sameDataWindow = observations.Count >= 2 && observations[0] is { } reference &&
            observations.All(series => series is not null && reference.Count == series.Count && reference.Keys.All(series.ContainsKey));
        IReadOnlyList<SecurityReturnCorrelation> returnCorrelations = BuildReturnCorrelations(items, observations);
        // The status is "complete" only with at least two items, no item failures, identical time
        // windows and every pair correlated. It is "partial" with at least two items otherwise,
        // and "unavailable" below two.
        string status = items.Count >= 2 && failures.Count <= 0 && sameDataWindow && returnCorrelations.All(static pair => pair.Coefficient.HasValue) ? "complete" : items.Count >= 2 ? "partial" : "unavailable";
        var result = new CompareSecuritiesCapabilityResult(period, requestedObservationCount, sameObservationCount, sameDataWindow, items, returnCorrelations, status, failures, "common_market_bar_labels");
        string summary = items.Count >= 2
            ? $"已比较 {items.Count}/{targetCount} 个标的，{returnCorrelations.Count(static pair => pair.Coefficient is not null)}/{returnCorrelations.Count} 对可计算相关性。{string.Join(" | ", summaries)}"
            : $"多标比较不可用，取得 {items.Count}/{targetCount} 个标的的行情。";
        if (failures.Count > 0)
        {
            // Failure messages are appended to the summary keyed by the failure's code, which is
            // the raw input for items that never resolved.
            summary += " " + string.Join(" ", failures.Select(static item => item.Security.Code + "：" + item.Message));
        }

        // Coverage mirrors the status, with "unavailable" reported as "unknown". Returned and
        // total counts are successful items against requested targets.
        long observedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return CapabilityResult.Ok(summary, result, new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "market.comparison",
            ObservedAtMs = observedAt,
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = status is "complete" ? "complete" : status is "partial" ? "partial" : "unknown",
            ReturnedCount = (ulong)items.Count,
            TotalCount = (ulong)targetCount,
            ExpiresAtMs = observedAt + ComparisonEvidenceLifetimeMs
        });
    }

    /// <summary>
    /// Maps each trimmed time label to its close. It returns null when the label and close counts
    /// differ, when any label is blank, or when any label repeats after trimming, so every label in
    /// the map identifies one bar.
    /// </summary>
    private static Dictionary<string, double>? IndexClosesByTime(GalvaRia.Interface.Capabilities.Ports.CandleSeriesSnapshot series)
    {
        if (series.DateTimes.Count != series.Closes.Count)
        {
            return null;
        }

        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int index = 0; index < series.Closes.Count; index++)
        {
            string time = series.DateTimes[index].Trim();
            if (time.Length == 0 || !result.TryAdd(time, series.Closes[index]))
            {
                return null;
            }
        }

        return result;
    }

    /// <summary>
    /// Computes the standard deviation of consecutive simple returns, as a non-annualized
    /// percentage. It needs at least 3 closes so that there are at least 2 returns, and any
    /// non-positive price anywhere makes the result null.
    /// </summary>
    private static double? CalculateReturnVolatility(IReadOnlyList<double> closes)
    {
        if (closes.Count < 3)
        {
            return null;
        }

        var returns = new List<double>(closes.Count - 1);
        for (int index = 1; index < closes.Count; index++)
        {
            if (SimpleReturn(closes[index - 1], closes[index]) is not { } value)
            {
                return null;
            }

            returns.Add(value);
        }

        double percent = QuoteCapabilityMath.CalculateStdDev(returns) * 100d;
        return double.IsFinite(percent) ? percent : null;
    }

    /// <summary>
    /// Returns a fraction, not a percentage. For example, 100 to 102 gives 0.02. A non-positive
    /// price on either side gives null.
    /// </summary>
    private static double? SimpleReturn(double previous, double current)
    {
        if (previous <= 0d || current <= 0d)
        {
            return null;
        }

        double result = current / previous - 1d;
        return double.IsFinite(result) ? result : null;
    }

    /// <summary>
    /// Builds one entry per unordered pair in item order, so n items produce n(n-1)/2 entries; for
    /// example, 4 items give 6. It relies on items and observations sharing indexes.
    /// </summary>
    private static IReadOnlyList<SecurityReturnCorrelation> BuildReturnCorrelations(IReadOnlyList<CompareSecurityItem> items, IReadOnlyList<Dictionary<string, double>> observations)
    {
        var result = new List<SecurityReturnCorrelation>();
        for (int first = 0; first < items.Count; first++)
        {
            for (int second = first + 1; second < items.Count; second++)
            {
                result.Add(ComparePair(items[first], observations[first], items[second], observations[second]));
            }
        }

        return result;
    }

    private static SecurityReturnCorrelation ComparePair(CompareSecurityItem first, Dictionary<string, double>? firstCloses, CompareSecurityItem second, Dictionary<string, double>? secondCloses)
    {
        if (firstCloses is null || secondCloses is null)
        {
            return Uncomputed(first, second, 0, 0, null, null, "observation_times_unavailable");
        }

        // Returns are formed between consecutive entries of the common label list, so both
        // securities use the same start and end label for every interval.
        string[] commonTimes = QuoteCapabilityMath.IntersectObservationTimes(firstCloses.Keys, secondCloses.Keys);
        var firstReturns = new List<double>();
        var secondReturns = new List<double>();
        string? returnStart = null;
        string? returnEnd = null;
        for (int index = 1; index < commonTimes.Length; index++)
        {
            string start = commonTimes[index - 1];
            string end = commonTimes[index];
            // An interval is skipped when either side's return is invalid. This keeps the two
            // return lists equal in length and aligned interval by interval.
            if (SimpleReturn(firstCloses[start], firstCloses[end]) is not { } firstReturn ||
                SimpleReturn(secondCloses[start], secondCloses[end]) is not { } secondReturn)
            {
                continue;
            }

            firstReturns.Add(firstReturn);
            secondReturns.Add(secondReturn);
            // The reported range runs from the first used interval start to the last used interval
            // end. Skipped intervals can leave gaps inside it.
            returnStart ??= start;
            returnEnd = end;
        }

        // At least two paired returns are required; with fewer, the pair is reported as uncomputed
        // with the counts reached.
        if (firstReturns.Count < 2)
        {
            return Uncomputed(first, second, commonTimes.Length, firstReturns.Count, returnStart, returnEnd, "insufficient_common_returns");
        }

        double? coefficient = CalculatePearsonCorrelation(firstReturns, secondReturns);
        return new SecurityReturnCorrelation(first.ResolvedCode, first.ResolvedMarket, second.ResolvedCode, second.ResolvedMarket, firstReturns.Count, coefficient, commonTimes.Length, returnStart, returnEnd, coefficient is null ? "constant_or_invalid_returns" : null);
    }

    /// <summary>
    /// Sample Pearson correlation of two equal-length lists. The caller guarantees at least two
    /// elements, so Average does not see an empty list.
    /// </summary>
    private static double? CalculatePearsonCorrelation(IReadOnlyList<double> first, IReadOnlyList<double> second)
    {
        double firstAverage = first.Average();
        double secondAverage = second.Average();
        double covariance = 0d;
        double firstVariance = 0d;
        double secondVariance = 0d;
        for (int index = 0; index < first.Count; index++)
        {
            double firstDelta = first[index] - firstAverage;
            double secondDelta = second[index] - secondAverage;
            covariance += firstDelta * secondDelta;
            firstVariance += firstDelta * firstDelta;
            secondVariance += secondDelta * secondDelta;
        }

        double denominator = Math.Sqrt(firstVariance * secondVariance);
        // A constant return series gives zero variance, and the denominator test then returns null
        // instead of dividing.
        if (denominator <= double.Epsilon || !double.IsFinite(denominator))
        {
            return null;
        }

        double coefficient = covariance / denominator;
        // Clamping to [-1, 1] absorbs rounding that can push a perfect correlation slightly past
        // the bound.
        return double.IsFinite(coefficient) ? Math.Clamp(coefficient, -1d, 1d) : null;
    }

    /// <summary>
    /// Builds a pair entry with a null coefficient, carrying the counts, window and reason code
    /// recorded so far.
    /// </summary>
    private static SecurityReturnCorrelation Uncomputed(CompareSecurityItem first, CompareSecurityItem second, int commonCount, int count, string? windowStart, string? windowEnd, string reason)
    {
        return new SecurityReturnCorrelation(first.ResolvedCode, first.ResolvedMarket, second.ResolvedCode, second.ResolvedMarket, count, null, commonCount, windowStart, windowEnd, reason);
    }
}
