/*
 * Resolves 2 to 20 requested securities, reads the same candle field for each, and keeps only the
 * time labels every usable series shares, optionally with a per-row ratio between two chosen
 * securities. ExecuteAsync validates first, resolves targets one at a time, then fetches histories
 * concurrently under a semaphore. It then builds one date-to-value map per usable series, which
 * drives the intersection rows, per-security summaries, status and warnings. Resolution failures
 * and empty or failed histories become item failures instead of aborting the call. The scope id is
 * a hash of the target keys and request parameters, so identical requests share it.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using System.Security.Cryptography;
using System.Text;

namespace GalvaRia.Capabilities.Quote;
using Security = GalvaRia.Model.Security;

public sealed class GetAlignedSeriesCapability : ClientCapabilityBase<GetAlignedSeriesCapabilityRequest>
{
    /// <summary>
    /// Enforced in TryValidate together with the lower bound of two securities.
    /// </summary>
    private const int MaximumSecurityCount = 20;
    /// <summary>
    /// Upper bound on concurrent GetCandleBarsAsync calls, applied through the SemaphoreSlim in
    /// ExecuteAsync.
    /// </summary>
    private const int MaximumParallelism = 8;

    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "quote_get_aligned_series",
        DisplayName: "多标的对齐历史序列",
        Category: "quote",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "一次读取 2 到 20 个明确标的的同周期历史字段，在数据生产边界按原始时间标签求交集，并可确定性计算一个证券对的逐日比值。返回各自样本数、共同样本数、窗口、缺失日期和零分母状态；不向模型注入多份未对齐 K 线。聚合收益与相关性仍使用 quote_compare_securities。",
        Examples: ["对齐沪金和沪银近 30 个交易日收盘价并计算每日比值", "列出三个品种共同日期的逐日收盘价"],
        OutputSchema: """
        {"type":"object","additionalProperties":false,"required":["status","asOf","source","scopeIdentity","coverage","period","field","requestedObservationCount","commonSampleCount","securities","rows","itemFailures","warnings"],"properties":{"status":{"type":"string","enum":["complete","partial","unavailable"]},"asOf":{"type":"string"},"source":{"type":"string"},"scopeIdentity":{"type":"object"},"coverage":{"type":"object"},"period":{"type":"string"},"field":{"type":"string"},"requestedObservationCount":{"type":"integer"},"commonSampleCount":{"type":"integer"},"windowStart":{"type":["string","null"]},"windowEnd":{"type":["string","null"]},"ratioNumeratorIndex":{"type":["integer","null"]},"ratioDenominatorIndex":{"type":["integer","null"]},"securities":{"type":"array","maxItems":20},"rows":{"type":"array","maxItems":500},"itemFailures":{"type":"array","maxItems":20},"warnings":{"type":"array","items":{"type":"string"}}}}
        """,
        Evidence: new EvidenceCapabilityDescriptor(
            StateKinds: ["market.history.aligned"],
            PossibleSourceGrades: ["derived"],
            PossibleCoverages: ["complete", "partial", "unknown"],
            SupportedMarkets: ["CN", "GLOBAL"],
            SupportedInstrumentTypes: ["security", "fund", "index", "future", "option", "bond", "forex"]));

    public GetAlignedSeriesCapability(ISecurityResolverPort securityResolverPort, IMarketDataQueryPort marketDataQueryPort)
    {
        _securityResolverPort = securityResolverPort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        GetAlignedSeriesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // On success period and field come back normalized: defaults are applied, the period is in
        // canonical form and the field is lowercase. Everything below uses these values, not the
        // raw request fields.
        if (!TryValidate(request, out var period, out var field, out var validationFailure))
        {
            return validationFailure!;
        }

        // Empty strings become null after trimming, and TargetKey gives the same key for the
        // trimmed target as for the raw entry. Because TryValidate already rejected duplicate
        // keys, DistinctBy keeps the request's count and order here.
        var targets = request.Securities
            .Select(item => new CapabilityResolvableSecurityTarget
            {
                Keyword = NullIfEmpty(item.Keyword?.Trim()),
                Code = NullIfEmpty(item.Code?.Trim()),
                Market = NullIfEmpty(item.Market?.Trim())
            })
            .DistinctBy(TargetKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var resolved = new List<ResolvedTarget>();
        var failures = new List<CapabilityCollectionItemFailure>();
        // Resolution runs sequentially. A target that cannot be resolved is recorded under its
        // code, or its keyword when no code was given, and is left out of all later steps.
        foreach (var requestedTarget in targets)
        {
            var resolve = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(
                requestedTarget.Keyword,
                requestedTarget.Code,
                requestedTarget.Market), cancellationToken).ConfigureAwait(false);
            if (!resolve.Success || Security.IsNullOrBad(resolve.Security))
            {
                failures.Add(new CapabilityCollectionItemFailure(
                    new CapabilityCollectionSecurity(requestedTarget.Code ?? requestedTarget.Keyword ?? string.Empty, requestedTarget.Market ?? string.Empty, null),
                    resolve.ErrorCode ?? "security_not_found",
                    resolve.Message ?? "标的无法解析"));
                continue;
            }
            // The key is kept so FindAvailablePosition can map a request index to its series after
            // failed targets drop out.
            resolved.Add(new ResolvedTarget(
                TargetKey(requestedTarget),
                resolve.Security!,
                new CapabilityCollectionSecurity(resolve.Security!.Code.ToString(), resolve.Security.Market.ToString(), resolve.CanonicalSecurityId)));
        }

        using var gate = new SemaphoreSlim(MaximumParallelism);
        var seriesTasks = resolved.Select(async target =>
        {
            // Select is lazy, so each lambda starts only when Task.WhenAll enumerates it. The wait
            // caps the number of in-flight market data calls at MaximumParallelism.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var bars = await _marketDataQueryPort.GetCandleBarsAsync(
                    target.Security,
                    period,
                    Math.Clamp(request.Count, 1, 500),
                    request.StartDate,
                    request.EndDate,
                    cancellationToken).ConfigureAwait(false);
                // A null result becomes an empty list, which the failure pass below treats as
                // unavailable history.
                return new SeriesResult(target, bars ?? [], null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of being reported as a
                // per-security failure.
                throw;
            }
            catch (Exception)
            {
                // Any other error is turned into an item failure, so one bad series does not fail
                // the whole request.
                return new SeriesResult(target, [], "history_unavailable");
            }
            finally
            {
                // Release is in finally so a throwing or cancelled fetch cannot leave a permit
                // held and stall the remaining tasks.
                gate.Release();
            }
        });
        // WhenAll returns results in the order of resolved, not in completion order.
        var results = await Task.WhenAll(seriesTasks).ConfigureAwait(false);

        foreach (var item in results.Where(item => item.ErrorCode is not null || item.Bars.Count == 0))
        {
            failures.Add(new CapabilityCollectionItemFailure(item.Target.Identity, item.ErrorCode ?? "history_unavailable", "该标的历史序列不可用"));
        }

        // Invariant: seriesMaps[i] belongs to available[i]. Summaries, row values and ratio
        // positions all index both lists by this shared position.
        var available = results.Where(item => item.ErrorCode is null && item.Bars.Count > 0).ToArray();
        // Bars with blank time labels are dropped, and labels are trimmed and compared ordinally.
        // When a label repeats, the last bar wins. A null or non-finite field keeps its date key
        // with a null value.
        var seriesMaps = available.Select(item => item.Bars
            .Where(bar => !string.IsNullOrWhiteSpace(bar.DateTime))
            .GroupBy(bar => bar.DateTime.Trim(), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => SelectField(group.Last(), field), StringComparer.Ordinal))
            .ToList();
        // Sorting uses ordinal string order of the raw labels, not parsed times.
        var unionDates = seriesMaps.SelectMany(map => map.Keys).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToArray();
        // commonDates holds only labels present in every usable series. Dropped securities do not
        // narrow it.
        var commonDates = QuoteCapabilityMath.IntersectObservationTimes(seriesMaps.Select(map => map.Keys)).ToArray();
        // Reported as requestedObservationCount. Rows are not cut to this number here.
        var rowLimit = Math.Clamp(request.Count, 1, 500);
        // Example: if A has d1,d2,d3 and B has d2,d3,d4, the union is d1..d4 and the common dates
        // are d2,d3. A's missingDates is [d4] and B's is [d1]. First and last use the same ordinal
        // order as the union.
        var securitySummaries = available.Select((item, index) => new AlignedSeriesSecuritySummary(
            item.Target.Identity,
            seriesMaps[index].Count,
            seriesMaps[index].Keys.OrderBy(value => value, StringComparer.Ordinal).FirstOrDefault(),
            seriesMaps[index].Keys.OrderBy(value => value, StringComparer.Ordinal).LastOrDefault(),
            unionDates.Except(seriesMaps[index].Keys, StringComparer.Ordinal).ToArray())).ToList();

        var ratioRequested = request.RatioNumeratorIndex.HasValue && request.RatioDenominatorIndex.HasValue;
        // The indices refer to request.Securities, whose range TryValidate checked. The result is
        // a position in available, or -1 when that security failed resolution or had no history.
        var numeratorPosition = ratioRequested ? FindAvailablePosition(available, request.Securities[request.RatioNumeratorIndex!.Value]) : -1;
        var denominatorPosition = ratioRequested ? FindAvailablePosition(available, request.Securities[request.RatioDenominatorIndex!.Value]) : -1;
        var rows = commonDates.Select(date =>
        {
            // The indexer cannot miss, because each common date is a key in every map. The value
            // itself may still be null.
            var values = available.Select((item, index) => new AlignedSeriesValue(item.Target.Identity, seriesMaps[index][date])).ToList();
            var (ratio, status) = CalculateRatio(values, ratioRequested, numeratorPosition, denominatorPosition);
            return new AlignedSeriesRow(date, values, ratio, status);
        }).ToList();

        // Partial covers any failed item, any date not shared by all series, or any null value
        // inside a kept row.
        var hasIncomplete = failures.Count > 0
            || commonDates.Length < unionDates.Length
            || rows.Any(row => row.Values.Any(value => value.Value is null));
        // Unavailable wins over partial. For example, one usable series out of three is
        // unavailable even though it has rows of its own.
        var status = available.Length < 2 || commonDates.Length == 0 ? "unavailable" : hasIncomplete ? "partial" : "complete";
        // Built from the deduplicated targets in request order, so listing the same securities in
        // another order gives a different scope id.
        var fingerprint = CreateFingerprint(targets, period, field, request);
        var scopeId = CapabilityScopeIds.Collection("aligned-history", fingerprint);
        // asOf is the time the response was built, not the time of the latest bar.
        var responseObservedAt = DateTimeOffset.UtcNow;
        var warnings = new List<string>();
        // Each warning repeats in words a state that the rows or ratio statuses already carry.
        if (commonDates.Length < unionDates.Length)
        {
            warnings.Add("各标的存在不同交易日期；rows 只包含严格日期交集，missingDates 保留差异。");
        }
        if (ratioRequested && (numeratorPosition < 0 || denominatorPosition < 0))
        {
            warnings.Add("比值分子或分母证券不可用，ratio 为 null 且 ratioStatus 为 missing_security。");
        }
        if (rows.Any(row => row.RatioStatus == "zero_denominator"))
        {
            warnings.Add("部分比值分母为零，对应 ratio 为 null。");
        }

        // Coverage reports requested, resolved, usable and failed counts. The scope identity
        // reports requested versus distinct targets.
        var output = new AlignedSeriesCapabilityResult(
            status,
            responseObservedAt,
            "galvaria-aligned-history",
            new CapabilityCollectionScopeIdentity(
                scopeId,
                "explicit",
                request.Securities.Count,
                targets.Length),
            new CapabilityCollectionCoverage(
                request.Securities.Count,
                resolved.Count,
                available.Length,
                failures.Count,
                0),
            period,
            field,
            rowLimit,
            commonDates.Length,
            commonDates.FirstOrDefault(),
            commonDates.LastOrDefault(),
            request.RatioNumeratorIndex,
            request.RatioDenominatorIndex,
            securitySummaries,
            rows,
            failures,
            warnings);
        var message = status == "unavailable"
            ? "对齐序列不可用"
            : $"已对齐 {available.Length} 个标的的 {commonDates.Length} 个共同时间点";
        // TotalCount is given only for complete results. Lineage refs include only usable
        // securities that have a canonical id.
        return CapabilityResult.Ok(message, output, new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "market.history.aligned",
            ScopeId = scopeId,
            ObservedAtMs = responseObservedAt.ToUnixTimeMilliseconds(),
            Coverage = status == "complete" ? "complete" : status == "partial" ? "partial" : "unknown",
            ReturnedCount = (ulong)rows.Count,
            TotalCount = status == "complete" ? (ulong)rows.Count : null,
            Source = "derived",
            SourceId = "galvaria.deterministic",
            ProvenanceKind = "deterministic_calculation",
            LineageEvidenceRefs = available.Select(item => item.Target.Identity.SecurityId).OfType<string>().ToArray(),
            Freshness = "fresh"
        });
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. The period must parse before the
    /// field check, and security shape is checked before duplicate keys and ratio indices.
    /// </summary>
    private static bool TryValidate(
        GetAlignedSeriesCapabilityRequest request,
        out string period,
        out string field,
        out CapabilityResult? failure)
    {
        period = string.IsNullOrWhiteSpace(request.Period) ? "1d" : request.Period.Trim();
        field = string.IsNullOrWhiteSpace(request.Field) ? "close" : request.Field.Trim().ToLowerInvariant();
        failure = null;
        if (!PeriodParser.TryParse(period, out var parsedPeriod))
        {
            failure = CapabilityResult.Fail("invalid_candle_period", $"不支持的 K 线周期: {period}");
            return false;
        }
        // Round-tripping through the parser stores the canonical spelling of the period, which
        // feeds the fetch, the output and the fingerprint.
        period = PeriodParser.Format(parsedPeriod);
        if (field is not ("open" or "high" or "low" or "close" or "volume" or "position"))
        {
            failure = CapabilityResult.Fail("invalid_aligned_field", "field 只支持 open/high/low/close/volume/position");
            return false;
        }
        // Each entry needs either a keyword or both a code and a market.
        if (request.Securities.Count is < 2 or > MaximumSecurityCount
            || request.Securities.Any(item => string.IsNullOrWhiteSpace(item.Keyword) && (string.IsNullOrWhiteSpace(item.Code) || string.IsNullOrWhiteSpace(item.Market))))
        {
            failure = CapabilityResult.Fail("invalid_aligned_securities", "必须提供 2 到 20 个有效证券");
            return false;
        }
        // Duplicates are rejected with the same case-insensitive key used later, so a ratio index
        // can only point to one series.
        if (request.Securities.Select(TargetKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != request.Securities.Count)
        {
            failure = CapabilityResult.Fail("duplicate_aligned_security", "对齐序列中的证券必须唯一，避免比值索引产生歧义");
            return false;
        }
        // The indices must be both set or both unset, in range and different. A null index makes
        // the `is < 0` tests false, so an absent pair passes.
        if (request.RatioNumeratorIndex.HasValue != request.RatioDenominatorIndex.HasValue
            || request.RatioNumeratorIndex is < 0 || request.RatioNumeratorIndex >= request.Securities.Count
            || request.RatioDenominatorIndex is < 0 || request.RatioDenominatorIndex >= request.Securities.Count
            || (request.RatioNumeratorIndex.HasValue && request.RatioNumeratorIndex == request.RatioDenominatorIndex))
        {
            failure = CapabilityResult.Fail("invalid_ratio_pair", "比值索引必须成对提供、指向两个不同且存在的证券");
            return false;
        }
        return true;
    }

    /// <summary>
    /// NaN and infinities are turned into null, so they count as missing values and never reach the
    /// ratio.
    /// </summary>
    private static double? SelectField(CandleBarSnapshot bar, string field)
    {
        var value = field switch
        {
            "open" => (double?)bar.Open,
            "high" => bar.High,
            "low" => bar.Low,
            "close" => bar.Close,
            "volume" => bar.Volume,
            "position" => bar.Position,
            _ => null
        };
        return value is null || !double.IsFinite(value.Value) ? null : value;
    }

    /// <summary>
    /// Statuses are checked in order: no ratio requested gives (null, null), then missing_security,
    /// then missing_value, then zero_denominator, then non_finite or ok. For example, 2.0 / 4.0
    /// gives (0.5, "ok"), and a result that overflows to infinity gives (null, "non_finite").
    /// </summary>
    private static (double? Ratio, string? Status) CalculateRatio(
        IReadOnlyList<AlignedSeriesValue> values,
        bool ratioRequested,
        int numeratorPosition,
        int denominatorPosition)
    {
        if (!ratioRequested)
        {
            return (null, null);
        }
        if (numeratorPosition < 0 || denominatorPosition < 0)
        {
            return (null, "missing_security");
        }
        var numerator = values[numeratorPosition].Value;
        var denominator = values[denominatorPosition].Value;
        if (numerator is null || denominator is null)
        {
            return (null, "missing_value");
        }
        if (denominator.Value == 0d)
        {
            return (null, "zero_denominator");
        }
        var ratio = numerator.Value / denominator.Value;
        return double.IsFinite(ratio) ? (ratio, "ok") : (null, "non_finite");
    }

    private static string CreateFingerprint(
        IEnumerable<CapabilityResolvableSecurityTarget> securities,
        string period,
        string field,
        GetAlignedSeriesCapabilityRequest request)
    {
        // Example input: "keyword:A|security:M:C1|1d|close|30|||" when no start or end dates and
        // no ratio indices are given.
        var value = string.Join('|', securities.Select(TargetKey))
            + $"|{period}|{field}|{request.Count}|{request.StartDate}|{request.EndDate}|{request.RatioNumeratorIndex}|{request.RatioDenominatorIndex}";
        // Keeps the first 24 uppercase hex characters of the SHA-256 digest, that is 96 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..24];
    }

    /// <summary>
    /// Linear scan with the same case-insensitive key comparison as validation. It returns -1 when
    /// the target is not among the usable series.
    /// </summary>
    private static int FindAvailablePosition(IReadOnlyList<SeriesResult> available, CapabilityResolvableSecurityTarget requested)
    {
        var requestedKey = TargetKey(requested);
        for (var index = 0; index < available.Count; index++)
        {
            if (string.Equals(available[index].Target.Key, requestedKey, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// A keyword takes precedence over market and code. " X1 " maps to "keyword:X1", while no
    /// keyword with market "M" and code "C1" maps to "security:M:C1".
    /// </summary>
    private static string TargetKey(CapabilityResolvableSecurityTarget target) => string.IsNullOrWhiteSpace(target.Keyword)
        ? "security:" + target.Market?.Trim() + ":" + target.Code?.Trim()
        : "keyword:" + target.Keyword.Trim();

    private sealed record ResolvedTarget(
        string Key,
        Security Security,
        CapabilityCollectionSecurity Identity);

    /// <summary>
    /// ErrorCode is set only when the fetch threw. An empty Bars list with a null ErrorCode still
    /// counts as a failure.
    /// </summary>
    private sealed record SeriesResult(
        ResolvedTarget Target,
        IReadOnlyList<CandleBarSnapshot> Bars,
        string? ErrorCode);
}
