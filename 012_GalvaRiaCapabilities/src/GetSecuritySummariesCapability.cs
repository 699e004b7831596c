/*
 * Reads the latest quote summaries for up to 100 targets and returns them as one paged collection
 * result. The targets come either from the current watch list or from an explicit list.
 * ExecuteAsync validates the request first. FreezeTargetsAsync then deduplicates, caps and
 * resolves the targets one at a time and fixes a scope id from them. One batch call to the quote
 * port fetches the summaries, and each resolved target becomes either an item or a failure.
 * CreateItem turns non-finite numbers into nulls and lists every null field by name, and only the
 * successful items are paged; failures are returned whole.
 */
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;

namespace GalvaRia.Capabilities;

/// <summary>
/// The only instance state is the three injected ports, so every call builds its own frozen target
/// set and result.
/// </summary>
public sealed class GetSecuritySummariesCapability : ClientCapabilityBase<GetSecuritySummariesCapabilityRequest>
{
    /// <summary>
    /// Caps pageSize and the size of an explicit list. It also caps how many distinct targets are
    /// kept after deduplication, so a longer watch list is cut to its first 100 distinct entries.
    /// </summary>
    private const int MaximumTargetCount = 100;
    private const string SourceId = "galvaria.quote-collection";
    private readonly IWatchListService _watchListService;
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteSummaryPort _quoteSummaryPort;

    /// <summary>
    /// Each distinct target ends as exactly one item or one failure, and at most 100 are kept, so
    /// items plus itemFailures never exceed 100, matching the schema's maxItems.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } =
        new(
            Id: "quote_get_security_summaries",
            DisplayName: "集合行情摘要",
            Category: "quote",
            Risk: CapabilityRisk.ReadOnly,
            RequiresConfirmation: false,
            Description: "一次读取调用开始时冻结的当前自选或最多 100 个明确标的的最新行情摘要，逐项返回行情有效时点、成交量、成交额、涨跌基准、触板状态和缺失字段。自选涨跌排名仍使用 market_rank_securities；单个标的仍使用 quote_get_security_summary。",
            Examples:
            [
                "列出自选中每个标的的最新价、涨跌和触板状态",
                "同时查看沪金、沪银和原油的完整当前行情"
            ],
            OutputSchema: """
                {
                  "type": "object",
                  "additionalProperties": false,
                  "required": ["status", "asOf", "source", "scopeIdentity", "coverage", "collection", "items", "itemFailures", "warnings"],
                  "properties": {
                    "status": { "type": "string", "enum": ["complete", "partial", "unavailable"] },
                    "asOf": { "type": "string" },
                    "source": { "type": "string" },
                    "scopeIdentity": { "type": "object" },
                    "coverage": { "type": "object" },
                    "collection": { "type": "object" },
                    "items": { "type": "array", "maxItems": 100 },
                    "itemFailures": { "type": "array", "maxItems": 100 },
                    "warnings": { "type": "array", "items": { "type": "string" } }
                  }
                }
                """,
            ExposureKind: CapabilityExposureKind.AtomicTool,
            Evidence: new EvidenceCapabilityDescriptor(
                StateKinds: ["market.quote.collection"],
                PossibleSourceGrades: ["aggregated"],
                PossibleCoverages: ["complete", "partial", "no_match", "unknown"],
                SupportedMarkets: ["CN", "GLOBAL"],
                SupportedInstrumentTypes: ["security", "fund", "index", "future", "option", "bond", "forex"]),
            DataSensitivity: CapabilityDataSensitivity.Public);

    public GetSecuritySummariesCapability(
        IWatchListService watchListService,
        ISecurityResolverPort securityResolverPort,
        IQuoteSummaryPort quoteSummaryPort)
    {
        _watchListService = watchListService;
        _securityResolverPort = securityResolverPort;
        _quoteSummaryPort = quoteSummaryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        GetSecuritySummariesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A bad request returns a Fail result, but an unavailable collection further on still
        // returns Ok with status "unavailable" in its payload.
        if (!TryValidateRequest(request, out var failure))
        {
            return failure;
        }

        var frozen = await FreezeTargetsAsync(request.Selector, cancellationToken).ConfigureAwait(false);
        // Only FrozenQuoteTargetSet.Unavailable sets CommonFailure, which happens when the
        // watch-list query fails; no quotes are fetched then.
        if (frozen.CommonFailure is not null)
        {
            return CreateUnavailableResult(frozen, frozen.CommonFailure, request);
        }

        IReadOnlyDictionary<Model.Security, QuoteSummarySnapshot> summaries;
        try
        {
            // Fetches all resolved securities in one batch; the results are later looked up by
            // Model.Security, so a match depends on that type's equality.
            summaries = await _quoteSummaryPort.GetSummariesAsync(
                    frozen.ResolvedTargets.Select(item => item.Security).ToArray(),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it rather than an empty result.
            throw;
        }
        catch (Exception)
        {
            // Any other error counts as "no summaries". Every resolved target then becomes a
            // quote_unavailable failure, and with no items the status becomes unavailable.
            summaries = new Dictionary<Model.Security, QuoteSummarySnapshot>();
        }
        // Taken after the fetch and used both as the payload's asOf and as the metadata's
        // observation time.
        var asOf = DateTimeOffset.UtcNow;

        // Resolution failures come first, and quote failures are appended after them in
        // resolved-target order.
        var failures = frozen.ResolutionFailures.ToList();
        var items = new List<CollectionQuoteSummaryItem>();
        foreach (var target in frozen.ResolvedTargets)
        {
            if (!summaries.TryGetValue(target.Security, out var summary))
            {
                failures.Add(new CapabilityCollectionItemFailure(target.Identity, "quote_unavailable", "该标的当前行情不可用"));
                continue;
            }
            items.Add(CreateItem(target.Identity, summary));
        }

        // Zero-based offset, e.g. page 3 with pageSize 20 gives 40. TryValidateRequest has already
        // ruled out overflow, so this checked multiplication does not throw here.
        var offset = checked((request.Page - 1) * request.PageSize);
        // A page past the end yields an empty page rather than an error.
        var pageItems = offset >= items.Count
            ? Array.Empty<CollectionQuoteSummaryItem>()
            : items.Skip(offset).Take(request.PageSize).ToArray();
        // With 45 items and pageSize 20, page 2 has offset 20 and 20 items, and 40 < 45 gives
        // true. Page 3 has offset 40 and 5 items, and 45 < 45 gives false.
        var hasNextPage = offset + pageItems.Length < items.Count;
        // The status is Unavailable only when nothing succeeded and something failed. An empty
        // watch list has neither, so it ends Complete, as does a page past the end when there are
        // no failures.
        var status = items.Count == 0 && failures.Count > 0
            ? CapabilityCollectionQueryResult.Unavailable
            : failures.Count > 0 || hasNextPage
                ? CapabilityCollectionQueryResult.Partial
                : CapabilityCollectionQueryResult.Complete;
        // The counts run from before deduplication (requested) through resolved and returned items
        // to failures, so a reader can see where targets dropped out.
        var coverage = new CapabilityCollectionCoverage(
            frozen.RequestedCount,
            frozen.ResolvedTargets.Count,
            items.Count,
            failures.Count,
            0);
        // The total count is every successful item; the page count is only this page's slice.
        var page = new CapabilityCollectionInfo(
            items.Count,
            pageItems.Length,
            hasNextPage,
            hasNextPage ? ["next_page"] : Array.Empty<string>(),
            request.Page,
            request.PageSize,
            hasNextPage ? request.Page + 1 : null);
        var warnings = new List<string>();
        if (failures.Count > 0)
        {
            // Missing targets are never filled with zero values, and the warning says so to the
            // reader of the result.
            warnings.Add("部分目标无法解析或当前没有行情；不得以零值补齐。");
        }
        if (hasNextPage)
        {
            warnings.Add("集合已分页；当前页不得表述为全部行情明细。");
        }
        var payload = new QuoteCollectionCapabilityResult(
            status,
            asOf,
            "galvaria-quote-collection",
            new CapabilityCollectionScopeIdentity(
                frozen.ScopeId,
                frozen.SelectorKind,
                frozen.RequestedCount,
                frozen.FrozenCount),
            coverage,
            page,
            pageItems,
            failures,
            warnings);
        var message = status == CapabilityCollectionQueryResult.Unavailable ? "集合行情不可用" : $"已读取 {pageItems.Length} 项行情摘要";
        // CreateContextMetadata reads its coverage and counts from the payload, so the payload
        // must be fully built first.
        return CapabilityResult.Ok(message, payload, CreateContextMetadata(payload));
    }

    private static bool TryValidateRequest(
        GetSecuritySummariesCapabilityRequest request,
        out CapabilityResult failure)
    {
        // Assigned up front because every out parameter must be set, including on the success
        // path.
        failure = null!;
        var selector = request.Selector;
        // This check must come before any use of selector.Kind or selector.Securities.
        if (selector is null)
        {
            failure = CapabilityResult.Fail("invalid_collection_selector", "selector 不能为空");
            return false;
        }
        // Trimmed and lower-cased, so " WatchList " is accepted. FreezeTargetsAsync normalizes the
        // kind the same way.
        var kind = selector.Kind.Trim().ToLowerInvariant();
        if (kind is not ("watchlist" or "explicit"))
        {
            failure = CapabilityResult.Fail("invalid_collection_selector", "selector.kind 只支持 watchlist 或 explicit");
            return false;
        }
        if (request.Page < 1 || request.PageSize is < 1 or > MaximumTargetCount)
        {
            failure = CapabilityResult.Fail("invalid_collection_page", "page 或 pageSize 超出允许范围");
            return false;
        }
        if (kind == "watchlist" && selector.Securities.Count > 0)
        {
            failure = CapabilityResult.Fail("invalid_collection_selector", "watchlist 选择器不能同时提供 securities");
            return false;
        }
        // Counted before deduplication, so 101 entries are rejected even if some of them repeat.
        if (kind == "explicit" && (selector.Securities.Count == 0 || selector.Securities.Count > MaximumTargetCount ||
                                   selector.Securities.Any(item => string.IsNullOrWhiteSpace(item.Code) || string.IsNullOrWhiteSpace(item.Market))))
        {
            failure = CapabilityResult.Fail("invalid_collection_selector", "explicit 选择器必须提供 1 到 100 个有效 securities");
            return false;
        }
        try
        {
            // Rejects page and pageSize pairs whose offset overflows int, such as a very large
            // page number. This lets ExecuteAsync compute the same offset without a try.
            _ = checked((request.Page - 1) * request.PageSize);
        }
        catch (OverflowException)
        {
            failure = CapabilityResult.Fail("invalid_collection_page", "分页偏移超出允许范围");
            return false;
        }
        return true;
    }

    private async Task<FrozenQuoteTargetSet> FreezeTargetsAsync(
        CapabilityCollectionSelector selector,
        CancellationToken cancellationToken)
    {
        var kind = selector.Kind.Trim().ToLowerInvariant();
        IReadOnlyList<CapabilityCollectionSecurityTarget> requested;
        if (kind == "watchlist")
        {
            // WaitAsync lets the caller's token end the wait even though QueryAsync takes no
            // token.
            var watchList = await _watchListService.QueryAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            if (watchList.IsStale)
            {
                // A stale result is swapped for the already loaded snapshot. The success check
                // below then applies to whichever snapshot is kept.
                watchList = _watchListService.GetLoadedSnapshot();
            }
            if (!watchList.IsSuccess)
            {
                return FrozenQuoteTargetSet.Unavailable(kind, "watchlist_query_failed", watchList.ErrorMessage ?? "自选列表不可用");
            }
            requested = watchList.Securities
                .Select(item => new CapabilityCollectionSecurityTarget { Code = item.Code.ToString(), Market = item.Market.ToString() })
                .ToArray();
        }
        else
        {
            requested = selector.Securities.ToArray();
        }

        // The key is the trimmed "market:code" compared without case, so "sh:600000" and "
        // SH:600000 " collapse to the first one seen. The cap of 100 applies after deduplication.
        var uniqueTargets = requested
            .DistinctBy(item => item.Market.Trim() + ":" + item.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .Take(MaximumTargetCount)
            .ToArray();
        var resolvedTargets = new List<ResolvedQuoteTarget>();
        var failures = new List<CapabilityCollectionItemFailure>();
        foreach (var target in uniqueTargets)
        {
            // Targets are resolved one after another, and cancellation is checked before each
            // resolve call.
            cancellationToken.ThrowIfCancellationRequested();
            var resolved = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(null, target.Code.Trim(), target.Market.Trim(), false),
                cancellationToken).ConfigureAwait(false);
            if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
            {
                // A failed target is identified by its trimmed input code and market, with no
                // canonical id; a resolved target below uses the resolver's code, market and
                // canonical id.
                failures.Add(new CapabilityCollectionItemFailure(
                    new CapabilityCollectionSecurity(target.Code.Trim(), target.Market.Trim(), null),
                    resolved.ErrorCode ?? "security_not_found",
                    resolved.Message ?? "标的无法解析"));
                continue;
            }
            resolvedTargets.Add(new ResolvedQuoteTarget(
                resolved.Security!,
                new CapabilityCollectionSecurity(
                    resolved.Security!.Code.ToString(),
                    resolved.Security.Market.ToString(),
                    resolved.CanonicalSecurityId)));
        }

        // Built from the deduplicated targets, not the resolved ones, so the scope id does not
        // depend on which targets resolved.
        var scopeFingerprint = CreateScopeFingerprint(kind, uniqueTargets);
        var scopeId = CapabilityScopeIds.Collection("quote", scopeFingerprint)
            ?? throw new InvalidOperationException("集合行情 scope 指纹无效");
        return new FrozenQuoteTargetSet(
            kind,
            requested.Count,
            uniqueTargets.Length,
            scopeId,
            resolvedTargets,
            failures,
            null);
    }

    /// <summary>
    /// Every numeric field is normalized before the missing-field check, so NaN or infinity counts
    /// as missing. The missing list follows the same field order as the item.
    /// </summary>
    private static CollectionQuoteSummaryItem CreateItem(
        CapabilityCollectionSecurity identity,
        QuoteSummarySnapshot summary)
    {
        var lastPrice = NormalizeFinite(summary.LastPrice);
        var changeAmount = NormalizeFinite(summary.ChangeAmount);
        var changePercent = NormalizeFinite(summary.ChangePercent);
        var open = NormalizeFinite(summary.Open);
        var high = NormalizeFinite(summary.High);
        var low = NormalizeFinite(summary.Low);
        var volume = NormalizeFinite(summary.Volume);
        var amount = NormalizeFinite(summary.Amount);
        var position = NormalizeFinite(summary.Position);
        var previousClose = NormalizeFinite(summary.PreviousClose);
        var previousSettlement = NormalizeFinite(summary.PreviousSettlement);
        var changeReferencePrice = NormalizeFinite(summary.ChangeReferencePrice);
        var upperLimit = NormalizeFinite(summary.UpperLimit);
        var lowerLimit = NormalizeFinite(summary.LowerLimit);
        var missing = new List<string>();
        AddMissing(missing, "name", summary.Name);
        AddMissing(missing, "lastPrice", lastPrice);
        AddMissing(missing, "changeAmount", changeAmount);
        AddMissing(missing, "changePercent", changePercent);
        AddMissing(missing, "open", open);
        AddMissing(missing, "high", high);
        AddMissing(missing, "low", low);
        AddMissing(missing, "volume", volume);
        AddMissing(missing, "amount", amount);
        AddMissing(missing, "position", position);
        AddMissing(missing, "previousClose", previousClose);
        AddMissing(missing, "previousSettlement", previousSettlement);
        AddMissing(missing, "changeReferencePrice", changeReferencePrice);
        AddMissing(missing, "changeReferenceKind", summary.ChangeReferenceKind);
        AddMissing(missing, "effectiveAt", summary.EffectiveAt);
        AddMissing(missing, "upperLimit", upperLimit);
        AddMissing(missing, "lowerLimit", lowerLimit);
        AddMissing(missing, "priceLimitStatus", summary.PriceLimitStatus);
        return new CollectionQuoteSummaryItem(
            identity,
            summary.Name,
            lastPrice,
            changeAmount,
            changePercent,
            open,
            high,
            low,
            volume,
            amount,
            position,
            previousClose,
            previousSettlement,
            changeReferencePrice,
            summary.ChangeReferenceKind,
            summary.EffectiveAt,
            upperLimit,
            lowerLimit,
            summary.PriceLimitStatus,
            missing);
    }

    /// <summary>
    /// Only null counts as missing; an empty name string does not.
    /// </summary>
    private static void AddMissing(List<string> missing, string field, object? value)
    {
        if (value is null)
        {
            missing.Add(field);
        }
    }

    /// <summary>
    /// Any NaN or infinite value becomes null, and a finite value is returned unchanged.
    /// </summary>
    private static double? NormalizeFinite(double? value) => value is { } finite && double.IsFinite(finite) ? finite : null;

    private static CapabilityContextMetadata CreateContextMetadata(QuoteCollectionCapabilityResult payload)
    {
        // A Complete result with ReturnedCount zero is reported as "no_match". Unavailable maps to
        // "unknown", as does any other status.
        var coverage = payload.Status switch
        {
            CapabilityCollectionQueryResult.Complete when payload.Collection.ReturnedCount == 0 => "no_match",
            CapabilityCollectionQueryResult.Complete => "complete",
            CapabilityCollectionQueryResult.Partial => "partial",
            _ => "unknown"
        };
        return new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "market.quote.collection",
            ScopeId = payload.ScopeIdentity.Id,
            ObservedAtMs = payload.AsOf.ToUnixTimeMilliseconds(),
            Source = CapabilityContextSource.OriginQuery,
            Freshness = CapabilityContextFreshness.Fresh,
            Coverage = coverage,
            ReturnedCount = (ulong)payload.Collection.ReturnedCount,
            TotalCount = (ulong)payload.Collection.TotalCount,
            SourceId = SourceId,
            ProvenanceKind = CapabilityEvidenceProvenanceKinds.LicensedAggregator
        };
    }

    /// <summary>
    /// Used only when the target set could not be built at all. All counts are zero except one
    /// failure, and that failure's message is also the only warning.
    /// </summary>
    private static CapabilityResult CreateUnavailableResult(
        FrozenQuoteTargetSet frozen,
        CapabilityCollectionItemFailure failure,
        GetSecuritySummariesCapabilityRequest request)
    {
        var asOf = DateTimeOffset.UtcNow;
        var payload = new QuoteCollectionCapabilityResult(
            CapabilityCollectionQueryResult.Unavailable,
            asOf,
            "galvaria-quote-collection",
            new CapabilityCollectionScopeIdentity(frozen.ScopeId, frozen.SelectorKind, 0, 0),
            new CapabilityCollectionCoverage(0, 0, 0, 1, 0),
            new CapabilityCollectionInfo(0, 0, false, Array.Empty<string>(), request.Page, request.PageSize, null),
            Array.Empty<CollectionQuoteSummaryItem>(),
            [failure],
            [failure.Message]);
        return CapabilityResult.Ok("集合行情不可用", payload, CreateContextMetadata(payload));
    }

    private static string CreateScopeFingerprint(
        string selectorKind,
        IEnumerable<CapabilityCollectionSecurityTarget> securities)
    {
        // The kind prefix gives watchlist and explicit scopes different ids for the same
        // securities. Entries are sorted ignoring case, so the input order does not change the id.
        var canonical = selectorKind + "|" + string.Join('|', securities
            .Select(item => item.Market.Trim() + ":" + item.Code.Trim())
            .OrderBy(item => item, StringComparer.OrdinalIgnoreCase));
        // Keeps the first 24 hex characters of the SHA-256 digest, which are 96 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).AsSpan(0, 24).ToString();
    }

    /// <summary>
    /// Pairs the resolved security used as the quote lookup key with the identity reported back to
    /// the caller.
    /// </summary>
    private sealed record ResolvedQuoteTarget(Model.Security Security, CapabilityCollectionSecurity Identity);

    /// <summary>
    /// RequestedCount is the count before deduplication, and FrozenCount is the count after
    /// deduplication and the cap.
    /// </summary>
    private sealed record FrozenQuoteTargetSet(
        string SelectorKind,
        int RequestedCount,
        int FrozenCount,
        string ScopeId,
        IReadOnlyList<ResolvedQuoteTarget> ResolvedTargets,
        IReadOnlyList<CapabilityCollectionItemFailure> ResolutionFailures,
        CapabilityCollectionItemFailure? CommonFailure)
    {
        public static FrozenQuoteTargetSet Unavailable(string selectorKind, string code, string message)
        {
            // Every unavailable set shares one fixed scope id, because there are no targets to
            // fingerprint.
            var scopeId = CapabilityScopeIds.Collection("quote", "UNAVAILABLE")!;
            var failure = new CapabilityCollectionItemFailure(new CapabilityCollectionSecurity(string.Empty, string.Empty, null), code, message);
            return new FrozenQuoteTargetSet(
                selectorKind,
                0,
                0,
                scopeId,
                Array.Empty<ResolvedQuoteTarget>(),
                Array.Empty<CapabilityCollectionItemFailure>(),
                failure);
        }
    }
}
