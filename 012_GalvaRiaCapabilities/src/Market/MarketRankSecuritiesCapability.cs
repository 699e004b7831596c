/*
 * Ranks the contracts of a resolved universe by one metric and returns one page of results, either
 * as a single ordered list or as separate gainer and loser lists. ExecuteAsync checks the request,
 * bounds the paging values and resolves the candidate contracts. For options universes that
 * qualify, the port returns candidates already ordered. It then tries a realtime snapshot ranking
 * first and falls back to fetching candle bars per contract only when that attempt returns null.
 * Both paths share the projection helpers, which sort, page and describe completeness. Both also
 * share CreateRankingEvidence, which stamps the result with an expiry and a SHA-256 scope id built
 * from the normalized request.
 */
using System.Security.Cryptography;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using System.Globalization;
using System.Text;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// 市场扫描排行 Capability：按 K 线窗口计算合约级涨跌幅、振幅、成交量、成交倍数或持仓量变化。
/// PE、PB 等基本面指标需要独立估值数据源，当前版本明确拒绝而非返回伪排名。
/// </summary>
public sealed class MarketRankSecuritiesCapability(
    IMarketUniversePort marketUniversePort,
    IMarketDataQueryPort marketDataQueryPort,
    IMarketRealtimeQuotePort marketRealtimeQuotePort)
    : ClientCapabilityBase<MarketRankSecuritiesCapabilityRequest>
{
    /// <summary>
    /// Realtime evidence is added to the observation time to set ExpiresAtMs: 300,000 ms, so five
    /// minutes after the snapshot query.
    /// </summary>
    private const long RealtimeRankingEvidenceLifetimeMs = 300_000;
    /// <summary>
    /// The candle-bar path gets a shorter one-minute expiry, added to the observation time in the
    /// same way.
    /// </summary>
    private const long HistoryBarsRankingEvidenceLifetimeMs = 60_000;

    public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.RankSecurities;

    /// <summary>
    /// Validation runs before any port call and returns the first failing rule. For example, an
    /// unsupported metric is reported even if Direction or MinVolume is also invalid.
    /// </summary>
    public override async Task<CapabilityResult> ExecuteAsync(
        MarketRankSecuritiesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // This is checked first because every later rule and both ranking paths assume a supported
        // metric.
        if (!MarketCapabilityMath.IsSupportedRankMetric(request.Metric))
        {
            return CapabilityResult.Fail(
                "unsupported_rank_metric",
                "不支持该排行指标；可用 changePercent、amplitudePercent、volume、volumeMultiplier、openInterestChange、volatilityPercent，PE/PB 等基本面指标需使用估值数据源");
        }

        // Two-sided mode splits results by the sign of the value into gainers and losers. That
        // split is only accepted for changePercent and only in value mode, because absolute
        // ordering would merge the two signs.
        var bothSides = MarketCapabilityMath.IsBothSides(request.Direction);
        var absolute = MarketCapabilityMath.IsAbsoluteRankMode(request.RankMode);
        if (bothSides && !MarketCapabilityMath.IsChangePercentMetric(request.Metric))
        {
            return CapabilityResult.Fail(
                "two_sided_rank_requires_change_percent",
                "双向涨跌概览仅支持 changePercent 指标");
        }

        if (bothSides && absolute)
        {
            return CapabilityResult.Fail(
                "two_sided_rank_requires_value_mode",
                "双向涨跌概览仅支持 value 排序，不能使用 absolute");
        }

        // A null MinVolume means no volume filter; the relational pattern is false for null, so
        // only an actual negative number fails.
        if (request.MinVolume is < 0)
        {
            return CapabilityResult.Fail("invalid_min_volume", "成交量过滤值不能为负数");
        }

        // Accepts English or Chinese spellings and yields a canonical camelCase value, or null
        // when no filter is wanted. Any other text fails here.
        if (!TryNormalizePriceLimitFilter(request.PriceLimitStatus, out var priceLimitFilter))
        {
            return CapabilityResult.Fail(
                "invalid_price_limit_status",
                "涨跌停状态只支持 limitUp、limitDown、atLimit、notAtLimit、涨停、跌停、触板或未触板");
        }

        // Only TryExecuteRealtimeAsync tests this filter. The candle-bar loop below echoes it in
        // the output but never reads it.
        if (priceLimitFilter is not null
            && !MarketCapabilityMath.IsChangePercentMetric(request.Metric))
        {
            return CapabilityResult.Fail(
                "price_limit_filter_requires_change_percent",
                "涨跌停状态过滤只能用于实时 changePercent 排行");
        }

        // The bar count has a floor of two because the candle loop needs at least a latest and a
        // previous bar for every contract.
        var count = MarketCapabilityMath.Clamp(request.Count, 2, 250);
        var page = MarketCapabilityMath.Clamp(request.Page, 1, 10_000);
        var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 50);
        var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 500);
        // Asks the universe port for one contract more than will be scanned, so that an overflow
        // can be detected. For example, maxContracts 100 resolves up to 101, and 101 results mean
        // the pool was cut. At the 500 ceiling no extra is requested.
        var resolveLimit = maxContracts < 500 ? maxContracts + 1 : maxContracts;
        var ascending = MarketCapabilityMath.IsAscending(request.Direction);
        // Server-side ordering is used only when it can match the local ordering: an options
        // universe, realtime-eligible, value mode and single-sided. The metric and direction are
        // passed so the first resolveLimit candidates are already the best-ranked ones.
        var useServerRankedOptions =
            IsOptionsUniverse(request.Universe)
            && MarketCapabilityMath.ShouldUseRealtimeRank(request)
            && !absolute
            && !bothSides;
        var universe = useServerRankedOptions
            ? await marketUniversePort.ResolveRankedUniverseAsync(
                request.Universe,
                resolveLimit,
                request.Metric,
                ascending,
                null,
                null,
                cancellationToken: cancellationToken).ConfigureAwait(false)
            : await marketUniversePort.ResolveUniverseAsync(
                request.Universe,
                maxCount: resolveLimit,
                keyword: null,
                exchange: null,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        // An empty pool fails before any quote or bar query is made.
        if (universe.Count == 0)
        {
            return CapabilityResult.Fail("universe_empty", "没有可参与排行的合约池");
        }

        // Either more than maxContracts came back, or the ceiling was reached without a probe
        // contract. For example, with maxContracts 500 and 500 returned, the pool may be larger,
        // so it is treated as truncated.
        var candidateTruncated = universe.Count > maxContracts
                              || (maxContracts == 500 && universe.Count == maxContracts);
        // Drops the extra probe contract so that at most maxContracts contracts are scanned.
        var targets = universe.Take(maxContracts).ToArray();

        // A non-null realtime result, success or failure, is final. Null means realtime data was
        // unusable and the filters allow the candle-bar fallback.
        if (MarketCapabilityMath.ShouldUseRealtimeRank(request))
        {
            var realtime = await TryExecuteRealtimeAsync(
                request,
                targets,
                candidateTruncated,
                page,
                pageSize,
                useServerRankedOptions,
                priceLimitFilter,
                cancellationToken).ConfigureAwait(false);
            if (realtime is not null)
            {
                return realtime;
            }
        }

        // Fallback path: one sequential bar query per target. Each skipped contract lands in
        // exactly one counter, and those counters feed the diagnostics and the continuation hints.
        var ranks = new List<MarketRankItem>();
        var filteredOutCount = 0;
        var missingObservationCount = 0;
        var unevaluableFilterCount = 0;
        foreach (var info in targets)
        {
            var bars = await marketDataQueryPort.GetCandleBarsAsync(
                info.Security,
                request.Period,
                count,
                null,
                null,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Fewer than two bars cannot produce a window metric, so the contract counts as a
            // missing observation rather than as filtered.
            if (bars is null || bars.Count < 2)
            {
                missingObservationCount++;
                continue;
            }

            // A volume filter that cannot be evaluated is counted separately from one that fails.
            // This lets the collection info suggest retry_missing_filter_metric instead of hiding
            // the contract as filtered out.
            if (request.MinVolume.HasValue && !bars[^1].Volume.HasValue)
            {
                unevaluableFilterCount++;
                continue;
            }
            // The volume filter looks only at the latest bar of the window.
            if (!MarketCapabilityMath.PassesMinimumVolume(bars[^1].Volume, request.MinVolume))
            {
                filteredOutCount++;
                continue;
            }

            // NaN or infinite results, for example from a zero base price, are treated like
            // missing data so that they never reach the sort.
            var value = MarketCapabilityMath.CalculateAggregateMetric(request.Metric, bars);
            if (!value.HasValue || !double.IsFinite(value.Value))
            {
                missingObservationCount++;
                continue;
            }

            // The latest and previous bars travel with the item for projection. The Count check
            // always passes here because shorter series were skipped above.
            ranks.Add(new MarketRankItem(
                info,
                value.Value,
                request.Metric,
                bars[^1],
                bars.Count >= 2 ? bars[^2] : null));
        }

        // Fails only when nothing at all could be ranked. Filtering everything out also ends here.
        if (ranks.Count == 0)
        {
            return CapabilityResult.Fail("rank_unavailable", "没有足够的 K 线数据可生成排行");
        }

        // One timestamp serves both queriedAt and the evidence expiry, so the two stay consistent.
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (bothSides)
        {
            var bothProjection = ProjectTwoSidedRanking(
                ranks,
                page,
                pageSize,
                candidateTruncated,
                missingObservationCount,
                unevaluableFilterCount);
            // Evidence is partial if either side has a continuation hint.
            var bothTruncated = bothProjection.GainersCollection.Truncated
                || bothProjection.LosersCollection.Truncated;
            // outputsComplete is false in every response this class builds. Completeness is
            // conveyed by the collection info instead.
            return CapabilityResult.Ok(
                $"{request.Universe} 涨跌概览：扫描 {targets.Length} 个，纳入排行 {ranks.Count} 个，"
                + $"过滤 {filteredOutCount} 个，筛选字段缺失 {unevaluableFilterCount} 个，"
                + $"行情缺失 {missingObservationCount} 个"
                + $"（上涨 {bothProjection.RisingCount}、下跌 {bothProjection.FallingCount}、"
                + $"平盘 {bothProjection.UnchangedCount}）；仅支持合约级排行，未提供板块归因",
                new
                {
                    metric = request.Metric,
                    universe = request.Universe,
                    direction = "both",
                    rankMode = "value",
                    page,
                    pageSize,
                    filters = new
                    {
                        minVolume = request.MinVolume,
                        priceLimitStatus = priceLimitFilter,
                    },
                    aggregationMode = "history-bars",
                    queriedAt = FormatQueriedAt(observedAtMs),
                    diagnostics = new
                    {
                        scanned = targets.Length,
                        candidateCount = candidateTruncated ? null : (int?)targets.Length,
                        candidatesTruncated = candidateTruncated,
                        ranked = ranks.Count,
                        filteredOut = filteredOutCount,
                        unevaluableFilter = unevaluableFilterCount,
                        missingObservations = missingObservationCount,
                    },
                    summary = new
                    {
                        eligible = ranks.Count,
                        risingCount = bothProjection.RisingCount,
                        fallingCount = bothProjection.FallingCount,
                        unchangedCount = bothProjection.UnchangedCount,
                    },
                    aggregationScope = "contract",
                    outputsComplete = false,
                    gainersCollection = bothProjection.GainersCollection,
                    losersCollection = bothProjection.LosersCollection,
                    gainers = bothProjection.Gainers,
                    losers = bothProjection.Losers,
                },
                CreateRankingEvidence(
                    request,
                    observedAtMs,
                    bothTruncated,
                    bothProjection.Gainers.Length + bothProjection.Losers.Length,
                    bothProjection.GainersCollection.TotalCount + bothProjection.LosersCollection.TotalCount,
                    HistoryBarsRankingEvidenceLifetimeMs));
        }

        // Single-sided path: the sort honours the direction and absolute mode, and the missing and
        // unevaluable counts decide whether a total can be reported.
        var projection = ProjectRanking(ranks, ascending, absolute, page, pageSize, candidateTruncated, missingObservationCount, unevaluableFilterCount);
        return CapabilityResult.Ok(
            $"{request.Universe} {request.Metric} 排行第 {page} 页，返回 {projection.Items.Length} 个",
            new
            {
                metric = request.Metric,
                universe = request.Universe,
                direction = ascending ? "asc" : "desc",
                rankMode = absolute ? "absolute" : "value",
                filters = new
                {
                    minVolume = request.MinVolume,
                    priceLimitStatus = priceLimitFilter,
                },
                aggregationMode = "history-bars",
                queriedAt = FormatQueriedAt(observedAtMs),
                diagnostics = new
                {
                    scanned = targets.Length,
                    candidateCount = candidateTruncated ? null : (int?)targets.Length,
                    candidatesTruncated = candidateTruncated,
                    ranked = ranks.Count,
                    filteredOut = filteredOutCount,
                    unevaluableFilter = unevaluableFilterCount,
                    missingObservations = missingObservationCount,
                },
                aggregationScope = "contract",
                outputsComplete = false,
                collection = projection.Collection,
                items = projection.Items,
            },
            CreateRankingEvidence(
                request,
                observedAtMs,
                projection.Collection.Truncated,
                projection.Items.Length,
                projection.Collection.TotalCount,
                HistoryBarsRankingEvidenceLifetimeMs));
    }

    /// <summary>
    /// Returns null to request the candle-bar fallback. That happens only when no snapshots came
    /// back and no filter was requested, or when nothing was rankable with neither a volume nor a
    /// price-limit filter. Whenever a filter was requested, it returns a result so that the filter
    /// is not silently ignored. The ranked value is always the snapshot's RisePercent.
    /// </summary>
    private async Task<CapabilityResult?> TryExecuteRealtimeAsync(
        MarketRankSecuritiesCapabilityRequest request,
        IReadOnlyList<MarketSecuritySnapshot> targets,
        bool candidateTruncated,
        int page,
        int pageSize,
        bool useServerRankedOptions,
        string? priceLimitFilter,
        CancellationToken cancellationToken)
    {
        var snapshots = await marketRealtimeQuotePort.GetSnapshotsAsync(targets, cancellationToken)
            .ConfigureAwait(false);
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // An empty reply cannot be replaced by candle data when a price-limit filter is present,
        // because only snapshots carry limit status. So with any filter requested, this fails
        // instead of returning null.
        if (snapshots.Count == 0)
        {
            return request.MinVolume.HasValue || priceLimitFilter is not null
                ? CapabilityResult.Fail(
                    "realtime_unavailable",
                    "无法取得包含筛选字段的实时行情，未执行实时过滤排行")
                : null;
        }

        // Targets must have distinct security strings, ignoring case, or ToDictionary throws. The
        // same case-insensitive comparison is used for the sets below.
        var targetsByKey = targets.ToDictionary(
            static item => item.Security.ToString(),
            StringComparer.OrdinalIgnoreCase);
        var ranks = new List<MarketRankItem>();
        var rankedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filteredKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unevaluableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each snapshot is skipped if its security is not a target, if its rise percent is missing
        // or non-finite, or if that security was already seen. A key enters rankedKeys before the
        // filters run, so filtered and unevaluable contracts still count as observed.
        foreach (var snapshot in snapshots)
        {
            var key = snapshot.Security.ToString();
            if (!targetsByKey.TryGetValue(key, out var info)
                || !snapshot.RisePercent.HasValue
                || double.IsNaN(snapshot.RisePercent.Value)
                || double.IsInfinity(snapshot.RisePercent.Value)
                || !rankedKeys.Add(key))
            {
                continue;
            }

            // A requested price-limit filter with no status on the snapshot is recorded as
            // unevaluable, not as a mismatch.
            if (priceLimitFilter is not null && snapshot.PriceLimitStatus is null)
            {
                unevaluableKeys.Add(key);
                continue;
            }

            // With no filter, MatchesPriceLimitFilter returns true, so this only rejects real
            // mismatches.
            if (!MatchesPriceLimitFilter(snapshot.PriceLimitStatus, priceLimitFilter))
            {
                filteredKeys.Add(key);
                continue;
            }

            if (request.MinVolume.HasValue && !snapshot.Volume.HasValue)
            {
                unevaluableKeys.Add(key);
                continue;
            }

            if (!MarketCapabilityMath.PassesMinimumVolume(snapshot.Volume, request.MinVolume))
            {
                filteredKeys.Add(key);
                continue;
            }

            // Copies the universe entry and replaces the name only when the snapshot supplies a
            // non-blank one.
            var enriched = info with
            {
                Name = string.IsNullOrWhiteSpace(snapshot.Name) ? info.Name : snapshot.Name,
            };
            ranks.Add(new MarketRankItem(
                enriched,
                snapshot.RisePercent.Value,
                request.Metric,
                new CandleBarSnapshot(
                    DateTime: snapshot.EffectiveAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
                    Open: snapshot.Open,
                    High: snapshot.High,
                    Low: snapshot.Low,
                    Close: snapshot.Latest,
                    Volume: snapshot.Volume,
                    Position: snapshot.Position,
                    Amount: null),
                null,
                snapshot));
        }

        var bothSides = MarketCapabilityMath.IsBothSides(request.Direction);
        var absolute = MarketCapabilityMath.IsAbsoluteRankMode(request.RankMode);
        var ascending = MarketCapabilityMath.IsAscending(request.Direction);
        // Targets without a usable snapshot count as missing. For example, 10 targets with 7
        // distinct usable snapshots give 3, and the result is held at zero or above.
        var unmatchedCount = Math.Max(0, targets.Count - rankedKeys.Count);
        // With a price-limit filter present, an empty ranking continues to an empty page rather
        // than failing. Without one, a volume filter fails and no filter falls back to candle
        // bars.
        if (ranks.Count == 0 && priceLimitFilter is null)
        {
            return request.MinVolume.HasValue
                ? CapabilityResult.Fail(
                    "rank_unavailable",
                    "没有满足成交量过滤条件且包含涨跌幅的实时行情")
                : null;
        }

        // The two-sided realtime output mirrors the candle-bar version but adds candidateOrdering.
        // It passes the unmatched count as missing observations.
        if (bothSides)
        {
            var bothProjection = ProjectTwoSidedRanking(
                ranks,
                page,
                pageSize,
                candidateTruncated,
                unmatchedCount,
                unevaluableKeys.Count);
            var bothTruncated = bothProjection.GainersCollection.Truncated
                || bothProjection.LosersCollection.Truncated;
            return CapabilityResult.Ok(
                $"{request.Universe} 实时涨跌概览：扫描 {targets.Count} 个，纳入排行 {ranks.Count} 个，"
                + $"过滤 {filteredKeys.Count} 个，筛选字段缺失 {unevaluableKeys.Count} 个，"
                + $"行情缺失 {unmatchedCount} 个"
                + $"（上涨 {bothProjection.RisingCount}、下跌 {bothProjection.FallingCount}、"
                + $"平盘 {bothProjection.UnchangedCount}）；仅支持合约级排行，未提供板块归因",
                new
                {
                    metric = request.Metric,
                    universe = request.Universe,
                    direction = "both",
                    rankMode = "value",
                    page,
                    pageSize,
                    filters = new
                    {
                        minVolume = request.MinVolume,
                        priceLimitStatus = priceLimitFilter,
                    },
                    aggregationMode = "realtime",
                    queriedAt = FormatQueriedAt(observedAtMs),
                    candidateOrdering = useServerRankedOptions
                        ? "server-ranked"
                        : "universe-order",
                    diagnostics = new
                    {
                        scanned = targets.Count,
                        candidateCount = candidateTruncated ? null : (int?)targets.Count,
                        candidatesTruncated = candidateTruncated,
                        ranked = ranks.Count,
                        filteredOut = filteredKeys.Count,
                        unevaluableFilter = unevaluableKeys.Count,
                        missingObservations = unmatchedCount,
                    },
                    summary = new
                    {
                        eligible = ranks.Count,
                        risingCount = bothProjection.RisingCount,
                        fallingCount = bothProjection.FallingCount,
                        unchangedCount = bothProjection.UnchangedCount,
                    },
                    aggregationScope = "contract",
                    outputsComplete = false,
                    gainersCollection = bothProjection.GainersCollection,
                    losersCollection = bothProjection.LosersCollection,
                    gainers = bothProjection.Gainers,
                    losers = bothProjection.Losers,
                },
                CreateRankingEvidence(
                    request,
                    observedAtMs,
                    bothTruncated,
                    bothProjection.Gainers.Length + bothProjection.Losers.Length,
                    bothProjection.GainersCollection.TotalCount + bothProjection.LosersCollection.TotalCount,
                    RealtimeRankingEvidenceLifetimeMs));
        }

        // The single-sided realtime projection uses the same sort and paging as the candle-bar
        // path.
        var projection = ProjectRanking(
            ranks,
            ascending,
            absolute,
            page,
            pageSize,
            candidateTruncated,
            unmatchedCount,
            unevaluableKeys.Count);
        // Besides the aggregationMode and the five-minute evidence lifetime, this differs from the
        // candle-bar response by reporting whether candidates arrived server-ranked.
        return CapabilityResult.Ok(
            $"{request.Universe} 实时涨幅排行第 {page} 页，返回 {projection.Items.Length} 个",
            new
            {
                metric = request.Metric,
                universe = request.Universe,
                direction = ascending ? "asc" : "desc",
                rankMode = absolute ? "absolute" : "value",
                filters = new
                {
                    minVolume = request.MinVolume,
                    priceLimitStatus = priceLimitFilter,
                },
                aggregationMode = "realtime",
                queriedAt = FormatQueriedAt(observedAtMs),
                candidateOrdering = useServerRankedOptions
                    ? "server-ranked"
                    : "universe-order",
                diagnostics = new
                {
                    scanned = targets.Count,
                    candidateCount = candidateTruncated ? null : (int?)targets.Count,
                    candidatesTruncated = candidateTruncated,
                    ranked = ranks.Count,
                    filteredOut = filteredKeys.Count,
                    unevaluableFilter = unevaluableKeys.Count,
                    missingObservations = unmatchedCount,
                },
                aggregationScope = "contract",
                outputsComplete = false,
                collection = projection.Collection,
                items = projection.Items,
            },
            CreateRankingEvidence(
                request,
                observedAtMs,
                projection.Collection.Truncated,
                projection.Items.Length,
                projection.Collection.TotalCount,
                RealtimeRankingEvidenceLifetimeMs));
    }

    /// <summary>
    /// Renders the observation time in the host's local time zone with its offset, in a form such
    /// as 2000-01-01 09:30:00 +08:00.
    /// </summary>
    private static string FormatQueriedAt(long observedAtMs)
        => DateTimeOffset.FromUnixTimeMilliseconds(observedAtMs)
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Coverage is Partial when the projection has any continuation hint, and Complete otherwise.
    /// An unknown total stays null, and the expiry is the observation time plus the path's
    /// lifetime.
    /// </summary>
    private static CapabilityContextMetadata CreateRankingEvidence(
        MarketRankSecuritiesCapabilityRequest request,
        long observedAtMs,
        bool incomplete,
        int returnedCount,
        int? totalCount,
        long lifetimeMs)
        => new()
        {
            StateKind = MarketCapabilityContextStateKinds.Ranking,
            ScopeId = CreateRankingScopeId(request),
            ObservedAtMs = observedAtMs,
            Source = "origin_query",
            Freshness = CapabilityContextFreshness.Fresh,
            Coverage = incomplete ? CapabilityEvidenceCoverages.Partial : CapabilityEvidenceCoverages.Complete,
            ReturnedCount = (ulong)returnedCount,
            TotalCount = totalCount.HasValue ? (ulong)totalCount.Value : null,
            SourceId = "galvaria.quote",
            ProvenanceKind = "licensed_aggregator",
            ExpiresAtMs = observedAtMs + lifetimeMs,
        };

    /// <summary>
    /// Builds a stable scope id from the raw request values rather than the bounded ones. For
    /// example, PageSize 80 and PageSize 50 yield different ids even though both return 50 items.
    /// Text fields are trimmed and lower-cased, numbers use invariant formatting, and the parts are
    /// joined with newlines before hashing.
    /// </summary>
    private static string CreateRankingScopeId(MarketRankSecuritiesCapabilityRequest request)
    {
        ReadOnlySpan<string> parameters =
        [
            (request.Universe ?? string.Empty).Trim().ToLowerInvariant(),
            (request.Metric ?? string.Empty).Trim().ToLowerInvariant(),
            (request.Direction ?? string.Empty).Trim().ToLowerInvariant(),
            (request.RankMode ?? string.Empty).Trim().ToLowerInvariant(),
            (request.Period ?? string.Empty).Trim().ToLowerInvariant(),
            request.Count.ToString(CultureInfo.InvariantCulture),
            request.Page.ToString(CultureInfo.InvariantCulture),
            request.PageSize.ToString(CultureInfo.InvariantCulture),
            request.MaxContracts.ToString(CultureInfo.InvariantCulture),
            request.MinVolume?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
            NormalizePriceLimitFilterForScope(request.PriceLimitStatus),
        ];
        var material = string.Join('\n', parameters);
        // The hash is written as lowercase hex and prefixed with the state kind, so every id takes
        // the form projection:<kind>:sha256:<hex>.
        var digest = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        return $"projection:{MarketCapabilityContextStateKinds.Ranking}:sha256:{digest}";
    }


    /// <summary>
    /// Gainers are values above zero, highest first, and losers are values below zero, most
    /// negative first. Zero values appear in neither list and are counted only as unchanged. The
    /// same page applies to each side independently. For example, page 2 with size 20 gives each
    /// side offset 20 and ranks 21 to 40.
    /// </summary>
    private static TwoSidedRankingProjection ProjectTwoSidedRanking(
        IReadOnlyList<MarketRankItem> ranks,
        int page,
        int pageSize,
        bool candidateTruncated,
        int missingObservationCount,
        int unevaluableFilterCount)
    {
        var offset = (page - 1) * pageSize;
        var gainers = ranks
            .Where(item => item.MetricValue > 0d)
            .OrderByDescending(item => item.MetricValue)
            .ToArray();
        var losers = ranks
            .Where(item => item.MetricValue < 0d)
            .OrderBy(item => item.MetricValue)
            .ToArray();
        var gainerItems = gainers
            .Skip(offset)
            .Take(pageSize)
            .Select((item, index) => MarketCapabilityMath.ProjectMarketOverviewRankItem(item, offset + index + 1))
            .ToArray();
        var loserItems = losers
            .Skip(offset)
            .Take(pageSize)
            .Select((item, index) => MarketCapabilityMath.ProjectMarketOverviewRankItem(item, offset + index + 1))
            .ToArray();
        return new TwoSidedRankingProjection(
            gainerItems,
            loserItems,
            CreateRankingCollection(
                gainers.Length,
                gainerItems.Length,
                candidateTruncated,
                missingObservationCount,
                unevaluableFilterCount,
                page,
                pageSize),
            CreateRankingCollection(
                losers.Length,
                loserItems.Length,
                candidateTruncated,
                missingObservationCount,
                unevaluableFilterCount,
                page,
                pageSize),
            ranks.Count(item => item.MetricValue > 0d),
            ranks.Count(item => item.MetricValue < 0d),
            ranks.Count(item => item.MetricValue == 0d));
    }

    /// <summary>
    /// Sorts once, then slices the page and numbers items by their overall 1-based position, not
    /// their position within the page.
    /// </summary>
    private static RankingProjection ProjectRanking(
        IReadOnlyList<MarketRankItem> ranks,
        bool ascending,
        bool absolute,
        int page,
        int pageSize,
        bool candidateTruncated,
        int missingObservationCount,
        int unevaluableFilterCount)
    {
        var sorted = MarketCapabilityMath.SortRankItems(ranks, ascending, absolute).ToArray();
        var offset = (page - 1) * pageSize;
        var items = sorted
            .Skip(offset)
            .Take(pageSize)
            .Select((item, index) => MarketCapabilityMath.ProjectRankItem(item, offset + index + 1))
            .ToArray();
        return new RankingProjection(items, CreateRankingCollection(
            sorted.Length,
            items.Length,
            candidateTruncated,
            missingObservationCount,
            unevaluableFilterCount,
            page,
            pageSize));
    }

    /// <summary>
    /// Derives the paging metadata shared by every projection. The total is reported only when no
    /// candidates were cut and none were missing or unevaluable, because otherwise the true count
    /// is unknown.
    /// </summary>
    private static CapabilityCollectionInfo CreateRankingCollection(
        int availableCount,
        int returnedCount,
        bool candidateTruncated,
        int missingObservationCount,
        int unevaluableFilterCount,
        int page,
        int pageSize)
    {
        // Holds the next page number, despite its name. For example, with 45 available, page 2 of
        // size 20 returns 20, and 20 + 20 < 45 gives 3. Page 3 returns 5, and 40 + 5 is not below
        // 45, so it gives null.
        var hasNextPage = ((page - 1) * pageSize + returnedCount < availableCount)
            ? page + 1
            : (int?)null;
        var continuationHints = new List<string>(capacity: 4);
        if (candidateTruncated)
        {
            continuationHints.Add("increase_max_contracts");
        }

        if (missingObservationCount > 0)
        {
            continuationHints.Add("retry_missing_observations");
        }

        if (unevaluableFilterCount > 0)
        {
            continuationHints.Add("retry_missing_filter_metric");
        }

        if (hasNextPage is not null)
        {
            continuationHints.Add("next_page");
        }

        // Truncated is true whenever any hint exists. So even the last page is marked truncated if
        // candidates were cut or observations were missing.
        return new CapabilityCollectionInfo(
            TotalCount: candidateTruncated
                || missingObservationCount > 0
                || unevaluableFilterCount > 0 ? null : availableCount,
            ReturnedCount: returnedCount,
            Truncated: continuationHints.Count > 0,
            Continuation: continuationHints,
            Page: page,
            PageSize: pageSize,
            NextPage: hasNextPage);
    }

    /// <summary>
    /// Uses string.Empty as the marker for unrecognized input, so false comes with an empty out
    /// value. Null, blank or "all" succeed with null, meaning no filter.
    /// </summary>
    private static bool TryNormalizePriceLimitFilter(string? value, out string? normalized)
    {
        normalized = value?.Trim().ToLowerInvariant() switch
        {
            null or "" or "all" or "全部" => null,
            "limitup" or "涨停" => "limitUp",
            "limitdown" or "跌停" => "limitDown",
            "atlimit" or "触板" or "涨跌停" => "atLimit",
            "notatlimit" or "未触板" => "notAtLimit",
            _ => string.Empty,
        };
        return normalized != string.Empty;
    }

    /// <summary>
    /// Recognized values map to their canonical form, or to empty when no filter is wanted.
    /// Unrecognized ones keep their trimmed raw text, although ExecuteAsync rejects those before
    /// any scope is built.
    /// </summary>
    private static string NormalizePriceLimitFilterForScope(string? value)
        => TryNormalizePriceLimitFilter(value, out var normalized)
            ? normalized ?? string.Empty
            : value?.Trim() ?? string.Empty;

    /// <summary>
    /// atLimit accepts either canonical limit status. Other filters need an exact, case-sensitive
    /// match, so a status outside the canonical spellings never matches.
    /// </summary>
    private static bool MatchesPriceLimitFilter(string? status, string? filter)
        => filter switch
        {
            null => true,
            "atLimit" => status is "limitUp" or "limitDown",
            _ => string.Equals(status, filter, StringComparison.Ordinal),
        };

    /// <summary>
    /// Decides whether the universe port may return candidates already ordered for a realtime
    /// ranking.
    /// </summary>
    private static bool IsOptionsUniverse(string? universe)
    {
        var normalized = universe?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "options" or "option" or "期权";
    }

    /// <summary>
    /// Holds the page of projected items together with its collection info.
    /// </summary>
    private sealed record RankingProjection(
        object[] Items,
        CapabilityCollectionInfo Collection);

    /// <summary>
    /// Holds both pages and their collection info, plus the counts across every ranked contract:
    /// above zero, below zero and exactly zero.
    /// </summary>
    private sealed record TwoSidedRankingProjection(
        object[] Gainers,
        object[] Losers,
        CapabilityCollectionInfo GainersCollection,
        CapabilityCollectionInfo LosersCollection,
        int RisingCount,
        int FallingCount,
        int UnchangedCount);
}
