/*
 * Answers an option-chain request for one resolved security. The request is first validated and
 * normalized into a query record, then the security is resolved, and the whole loaded chain is
 * fetched from the option analysis port. Each chain row is classified as match, no-match or
 * unevaluable against the enabled filters. Matched rows are then either cut into bounded
 * representatives per expiry and option type ("summary") or sorted and paged ("query"). The result
 * is projected into items and wrapped with collection info, warnings, the effective query and
 * context metadata. Null or non-finite numbers count as missing, not as zero, throughout
 * filtering, sorting and counting.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities;

/// <summary>
/// 获取一个指定标的或期权 security 当前已加载的全部期权链合约，评估筛选条件，并返回摘要与行权价明细。
/// </summary>
public sealed class GetOptionChainCapability
    : ClientCapabilityBase<GetOptionChainCapabilityRequest>
{
    /// <summary>
    /// Passed as maxContracts to the port. Any limit the port still applies shows up later as
    /// ScannedContractCount below TotalContractCount, which sets scanTruncated.
    /// </summary>
    private const int ScanAllContracts = 0;
    /// <summary>
    /// Enforced after blank removal and de-duplication, so 30 supplied dates with 10 duplicates
    /// pass as 20.
    /// </summary>
    private const int MaximumExpiryFilterCount = 24;
    private const int MaximumItemsPerGroup = 20;
    /// <summary>
    /// With MaximumPageSize this bounds the skip in SelectRows to (10000 - 1) * 100 = 999,900, well
    /// within int.
    /// </summary>
    private const int MaximumPage = 10_000;
    private const int MaximumPageSize = 100;

    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IOptionAnalysisPort _optionAnalysisPort;

    public override CapabilityDescriptor Descriptor { get; } = OptionAndNewsDescriptors.OptionChain;

    /// <summary>
    /// 初始化能力及其依赖端口。
    /// </summary>
    public GetOptionChainCapability(
        ISecurityResolverPort securityResolverPort,
        IOptionAnalysisPort optionAnalysisPort)
    {
        _securityResolverPort = securityResolverPort;
        _optionAnalysisPort = optionAnalysisPort;
    }

    /// <summary>
    /// 执行期权链摘要或严格过滤查询，并翻译为稳定能力结果。
    /// </summary>
    public override async Task<CapabilityResult> ExecuteAsync(
        GetOptionChainCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Normalization runs before any port call, so a malformed request never reaches the
        // resolver. Failure is non-null on every false path.
        if (!TryNormalizeQuery(request, out NormalizedOptionChainQuery query, out CapabilityResult? failure))
        {
            return failure!;
        }

        SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
            cancellationToken).ConfigureAwait(false);
        // A successful resolve with a null or bad security is still a failure. Missing error
        // details fall back to fixed code and message text.
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(
                resolved.ErrorCode ?? "security_not_found",
                resolved.Message ?? "没有找到期权或标的合约");
        }

        QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot> chain =
            await _optionAnalysisPort.GetChainAsync(
                resolved.Security!,
                maxContracts: ScanAllContracts,
                cancellationToken).ConfigureAwait(false);

        // Only the "unavailable" status aborts. Any other status other than "complete" continues,
        // and the result is then marked partial. The first source warning becomes the failure
        // message, and the chain is attached.
        if (chain.Status == "unavailable")
        {
            return CapabilityResult.Fail(
                "option_chain_unavailable",
                chain.Warnings.Count > 0 ? chain.Warnings[0] : "期权链不可用",
                chain);
        }

        // Capacity is the detail count, because matches can never exceed it.
        List<OptionChainRowSnapshot> matchedRows = new(chain.Details.Count);
        int unevaluableCount = 0;

        // Rows classified NoMatch are dropped without being counted. Only matches and unevaluable
        // rows are tracked.
        foreach (OptionChainRowSnapshot row in chain.Details)
        {
            FilterMatchResult filterResult = EvaluateFilters(row, query);
            if (filterResult == FilterMatchResult.Match)
            {
                matchedRows.Add(row);
            }
            else if (filterResult == FilterMatchResult.Unevaluable)
            {
                unevaluableCount++;
            }
        }

        OptionChainSelection selection = SelectRows(matchedRows, query);
        IReadOnlyList<OptionChainCapabilityItem> returnedRows = ProjectRows(selection.Rows);
        // Example: total 200, scanned 150, returned 140 gives both scanTruncated and
        // missingObservations true. Each adds a retry action and a warning, and each blanks the
        // total count.
        bool scanTruncated = chain.Summary.ScannedContractCount < chain.Summary.TotalContractCount;
        bool missingObservations =
            chain.Summary.ReturnedContractCount < chain.Summary.ScannedContractCount;
        CapabilityCollectionInfo collection = CreateCollection(
            query,
            selection,
            matchedRows.Count,
            unevaluableCount,
            scanTruncated,
            missingObservations);
        // The result is partial when the collection reports truncation or the source status is
        // anything but "complete".
        string attemptStatus =
            collection.Truncated
            || chain.Status != "complete"
            ? "partial"
            : "complete";
        IReadOnlyList<string> warnings = BuildWarnings(
            chain.Warnings,
            query,
            selection,
            unevaluableCount,
            scanTruncated,
            missingObservations);

        OptionChainEffectiveQuery effectiveQuery = CreateEffectiveQuery(query);
        // The zero-volume count covers only matched rows whose volume is finite and exactly 0. The
        // missing-volume count covers every chain row, matched or not. ItemsPerExpiryAndSide is
        // echoed only in summary mode.
        OptionChainCapabilitySummary summary = new(
            chain.Summary.TargetCode,
            chain.Summary.TargetMarket,
            chain.Summary.TargetName,
            chain.Summary.TotalContractCount,
            chain.Summary.ScannedContractCount,
            matchedRows.Count,
            unevaluableCount,
            returnedRows.Count,
            matchedRows.Count(row => HasFiniteValue(row.Volume) && row.Volume == 0),
            chain.Details.Count(row => !HasFiniteValue(row.Volume)),
            chain.Summary.CallCount,
            chain.Summary.PutCount,
            chain.Summary.ExpiryDates,
            selection.DetailSelection,
            query.DetailMode == "summary" ? query.ItemsPerExpiryAndSide : null);

        OptionChainCapabilityResult payload = new(
            chain.Security,
            chain.AsOf,
            attemptStatus,
            chain.Source,
            effectiveQuery,
            summary,
            collection,
            returnedRows,
            chain.MissingFields,
            warnings);

        string message = $"已获取期权链：目录 {chain.Summary.TotalContractCount} 个，扫描 {chain.Summary.ScannedContractCount} 个，匹配 {matchedRows.Count} 个，无法判定 {unevaluableCount} 个，返回 {returnedRows.Count} 条明细";
        // Coverage mirrors attemptStatus. TotalCount stays null whenever CreateCollection left it
        // null, so an incomplete scan is never reported with a total.
        CapabilityContextMetadata metadata = new()
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "option.chain",
            ScopeId = resolved.ScopeId,
            ObservedAtMs = chain.AsOf.ToUnixTimeMilliseconds(),
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = attemptStatus == "partial" ? "partial" : "complete",
            ReturnedCount = (ulong)collection.ReturnedCount,
            TotalCount = collection.TotalCount.HasValue ? (ulong)collection.TotalCount.Value : null
        };
        return CapabilityResult.Ok(message, payload, metadata);
    }

    /// <summary>
    /// Checks run in a fixed order: detail mode, items per group, paging, expiry dates, option
    /// type, ranges, then sort. The first failure is returned. Paging and group size are validated
    /// in both modes, so a summary request with PageSize 0 is still rejected.
    /// </summary>
    private static bool TryNormalizeQuery(
        GetOptionChainCapabilityRequest request,
        out NormalizedOptionChainQuery query,
        out CapabilityResult? failure)
    {
        // This satisfies the out assignment on failure paths. Callers read query only after a true
        // return.
        query = null!;
        failure = null;

        // A null mode defaults to summary. Case and surrounding spaces are ignored, so " Query "
        // becomes "query".
        string detailMode = request.DetailMode?.Trim().ToLowerInvariant() ?? "summary";
        if (detailMode is not ("summary" or "query"))
        {
            failure = CapabilityResult.Fail(
                "invalid_detail_mode",
                "DetailMode 只支持 summary 或 query。");
            return false;
        }

        if (request.ItemsPerExpiryAndSide < 1 || request.ItemsPerExpiryAndSide > MaximumItemsPerGroup)
        {
            failure = CapabilityResult.Fail(
                "invalid_items_per_group",
                $"ItemsPerExpiryAndSide 必须在 1 到 {MaximumItemsPerGroup} 之间。");
            return false;
        }

        if (request.Page < 1
            || request.Page > MaximumPage
            || request.PageSize < 1
            || request.PageSize > MaximumPageSize)
        {
            failure = CapabilityResult.Fail(
                "invalid_page",
                $"Page 必须在 1 到 {MaximumPage} 之间，PageSize 必须在 1 到 {MaximumPageSize} 之间。");
            return false;
        }

        OptionChainCapabilityFilters filters = request.Filters ?? new OptionChainCapabilityFilters();
        // A null list becomes empty, which disables the expiry filter. Blank entries are dropped
        // and the rest are trimmed and de-duplicated case-insensitively, matching how
        // EvaluateFilters compares row dates.
        string[] expiryDates = (filters.ExpiryDates
            ?.Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()) ?? [];
        if (expiryDates.Length > MaximumExpiryFilterCount)
        {
            failure = CapabilityResult.Fail(
                "too_many_expiry_dates",
                $"ExpiryDates 最多包含 {MaximumExpiryFilterCount} 个到期日。");
            return false;
        }

        if (!TryNormalizeOptionType(filters.OptionType, out string optionType))
        {
            failure = CapabilityResult.Fail(
                "invalid_option_type",
                "OptionType 只支持 all、call 或 put。");
            return false;
        }

        // ValidateRanges yields the first failing range, or null when all four are acceptable.
        failure = ValidateRanges(filters);
        if (failure is not null)
        {
            return false;
        }

        // A null sort defaults to liquidity, descending.
        if (!TryNormalizeSort(request.Sort ?? new OptionChainCapabilitySort(), out string sortBy, out bool descending))
        {
            failure = CapabilityResult.Fail(
                "invalid_sort",
                "Sort.Field 只支持 liquidity、volume、position、strike、delta、implied_volatility，Direction 只支持 asc 或 desc。");
            return false;
        }

        query = new NormalizedOptionChainQuery(
            detailMode,
            request.ItemsPerExpiryAndSide,
            expiryDates,
            optionType,
            filters.MinimumVolume,
            filters.MaximumVolume,
            filters.MinimumPosition,
            filters.MaximumPosition,
            filters.MinimumStrike,
            filters.MaximumStrike,
            filters.MinimumDelta,
            filters.MaximumDelta,
            sortBy,
            descending,
            request.Page,
            request.PageSize);
        return true;
    }

    /// <summary>
    /// The ?? chain stops at the first failure. Volume, position and strike must be non-negative
    /// and finite, and delta must lie in [-1, 1].
    /// </summary>
    private static CapabilityResult? ValidateRanges(OptionChainCapabilityFilters filters)
    {
        return ValidateRange(
                   "volume",
                   filters.MinimumVolume,
                   filters.MaximumVolume,
                   0d,
                   double.MaxValue)
               ?? ValidateRange(
                   "position",
                   filters.MinimumPosition,
                   filters.MaximumPosition,
                   0d,
                   double.MaxValue)
               ?? ValidateRange(
                   "strike",
                   filters.MinimumStrike,
                   filters.MaximumStrike,
                   0d,
                   double.MaxValue)
               ?? ValidateRange(
                   "delta",
                   filters.MinimumDelta,
                   filters.MaximumDelta,
                   -1d,
                   1d);
    }

    /// <summary>
    /// Either bound may be omitted. A supplied bound must be finite and within [lowerBound,
    /// upperBound], and minimum may equal maximum. For example, strike minimum and maximum both 3.5
    /// is valid, but 4 and 3 fails.
    /// </summary>
    private static CapabilityResult? ValidateRange(
        string name,
        double? minimum,
        double? maximum,
        double lowerBound,
        double upperBound)
    {
        if (minimum.HasValue
            && (!double.IsFinite(minimum.Value)
                || minimum < lowerBound
                || minimum > upperBound))
        {
            return CapabilityResult.Fail($"invalid_{name}_range", $"{name} 过滤值超出允许范围。");
        }

        if (maximum.HasValue
            && (!double.IsFinite(maximum.Value)
                || maximum < lowerBound
                || maximum > upperBound))
        {
            return CapabilityResult.Fail($"invalid_{name}_range", $"{name} 过滤值超出允许范围。");
        }

        return minimum.HasValue && maximum.HasValue && minimum > maximum
            ? CapabilityResult.Fail($"invalid_{name}_range", $"{name} 最小值不能大于最大值。")
            : null;
    }

    /// <summary>
    /// A null type defaults to "all". The normalized value is set even when invalid, but the caller
    /// then fails on the false return.
    /// </summary>
    private static bool TryNormalizeOptionType(string? value, out string normalized)
    {
        normalized = value?.Trim().ToLowerInvariant() ?? "all";
        return normalized is "all" or "call" or "put";
    }

    /// <summary>
    /// Descending is set before validation, so a bad direction such as "up" still assigns false.
    /// The false return makes the caller reject the request. Null field and direction default to
    /// liquidity and desc.
    /// </summary>
    private static bool TryNormalizeSort(
        OptionChainCapabilitySort sort,
        out string sortBy,
        out bool descending)
    {
        sortBy = sort.Field?.Trim().ToLowerInvariant() ?? "liquidity";
        string direction = sort.Direction?.Trim().ToLowerInvariant() ?? "desc";
        descending = direction == "desc";
        return sortBy is "liquidity" or "volume" or "position" or "strike" or "delta" or "implied_volatility"
               && direction is "asc" or "desc";
    }

    /// <summary>
    /// A definite mismatch on any filter wins over missing data. For example, a row with no expiry
    /// date but volume below the minimum is NoMatch, not Unevaluable. A row is Unevaluable only
    /// when nothing rules it out and at least one enabled filter lacks its field.
    /// </summary>
    private static FilterMatchResult EvaluateFilters(
        OptionChainRowSnapshot row,
        NormalizedOptionChainQuery query)
    {
        bool unevaluable = false;

        if (query.ExpiryDates.Count > 0)
        {
            if (string.IsNullOrWhiteSpace(row.ExpireDate))
            {
                unevaluable = true;
            }
            else if (!query.ExpiryDates.Contains(row.ExpireDate!.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return FilterMatchResult.NoMatch;
            }
        }

        if (query.OptionType != "all")
        {
            if (string.IsNullOrWhiteSpace(row.OptionType))
            {
                unevaluable = true;
            }
            else if (!string.Equals(row.OptionType, query.OptionType, StringComparison.OrdinalIgnoreCase))
            {
                return FilterMatchResult.NoMatch;
            }
        }

        FilterMatchResult volume = EvaluateRange(row.Volume, query.MinimumVolume, query.MaximumVolume);
        FilterMatchResult position = EvaluateRange(row.Position, query.MinimumPosition, query.MaximumPosition);
        FilterMatchResult strike = EvaluateRange(row.Strike, query.MinimumStrike, query.MaximumStrike);
        FilterMatchResult delta = EvaluateRange(row.Delta, query.MinimumDelta, query.MaximumDelta);

        if (volume == FilterMatchResult.NoMatch
            || position == FilterMatchResult.NoMatch
            || strike == FilterMatchResult.NoMatch
            || delta == FilterMatchResult.NoMatch)
        {
            return FilterMatchResult.NoMatch;
        }

        return !unevaluable
               && volume != FilterMatchResult.Unevaluable
               && position != FilterMatchResult.Unevaluable
               && strike != FilterMatchResult.Unevaluable
               && delta != FilterMatchResult.Unevaluable
            ? FilterMatchResult.Match
            : FilterMatchResult.Unevaluable;
    }

    /// <summary>
    /// With no bounds the result is Match even if the value is missing, so a missing field matters
    /// only for enabled filters. Bounds are inclusive: a minimum of 100 accepts a value of 100.
    /// </summary>
    private static FilterMatchResult EvaluateRange(
        double? value,
        double? minimum,
        double? maximum)
    {
        if (minimum is null && maximum is null)
        {
            return FilterMatchResult.Match;
        }

        // Null, NaN and infinity all make an enabled range unevaluable.
        if (!HasFiniteValue(value))
        {
            return FilterMatchResult.Unevaluable;
        }

        if (minimum is not null && value < minimum)
        {
            return FilterMatchResult.NoMatch;
        }

        return maximum is not null && value > maximum
            ? FilterMatchResult.NoMatch
            : FilterMatchResult.Match;
    }

    /// <summary>
    /// Summary mode groups matched rows by expiry and option type, with null keys collapsed to the
    /// empty string, which sorts first ordinally. It then takes the top N of each group by the
    /// requested sort. For example, 3 expiries times 2 sides with N = 5 yields at most 30 rows and
    /// never a next page.
    /// </summary>
    private static OptionChainSelection SelectRows(
        IReadOnlyList<OptionChainRowSnapshot> matchedRows,
        NormalizedOptionChainQuery query)
    {
        if (query.DetailMode == "summary")
        {
            OptionChainRowSnapshot[] selection = matchedRows
                .GroupBy(
                    row => new
                    {
                        ExpireDate = row.ExpireDate ?? string.Empty,
                        OptionType = row.OptionType ?? string.Empty
                    })
                .OrderBy(group => group.Key.ExpireDate, StringComparer.Ordinal)
                .ThenBy(group => group.Key.OptionType, StringComparer.Ordinal)
                .SelectMany(group => SortRows(group, query)
                    .Take(query.ItemsPerExpiryAndSide))
                .ToArray();

            return new OptionChainSelection(selection, "representatives_per_expiry_and_side", null);
        }

        // Example: page 3 with size 20 skips 40 rows. With 61 matches, 40 + 20 < 61 gives nextPage
        // 4; with 60 matches it is null. A page past the end returns no rows and no next page.
        int skip = (query.Page - 1) * query.PageSize;
        OptionChainRowSnapshot[] page = SortRows(matchedRows, query)
            .Skip(skip)
            .Take(query.PageSize)
            .ToArray();
        int? nextPage = skip + page.Length < matchedRows.Count
            ? query.Page + 1
            : null;

        return new OptionChainSelection(page, "filtered_page", nextPage);
    }

    /// <summary>
    /// Liquidity, the default case, orders by volume and then position, both in the requested
    /// direction. The trailing expiry, type, strike and security-text keys fix an order for rows
    /// with equal metrics. A missing strike sorts last within those ties.
    /// </summary>
    private static IOrderedEnumerable<OptionChainRowSnapshot> SortRows(
        IEnumerable<OptionChainRowSnapshot> rows,
        NormalizedOptionChainQuery query)
    {
        IOrderedEnumerable<OptionChainRowSnapshot> primary = query.SortBy switch
        {
            "volume" => OrderByMetric(rows, row => row.Volume, query.Descending),
            "position" => OrderByMetric(rows, row => row.Position, query.Descending),
            "strike" => OrderByMetric(rows, row => row.Strike, query.Descending),
            "delta" => OrderByMetric(rows, row => row.Delta, query.Descending),
            "implied_volatility" => OrderByMetric(rows, row => row.ImpliedVolatility, query.Descending),
            _ => ThenByMetric(
                OrderByMetric(rows, row => row.Volume, query.Descending),
                row => row.Position,
                query.Descending)
        };

        return primary
            .ThenBy(row => row.ExpireDate ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(row => row.OptionType ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(row => row.Strike.GetValueOrDefault(double.MaxValue))
            .ThenBy(row => row.OptionSecurity.ToString(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rows whose metric is missing or non-finite always go last, whatever the direction, because
    /// the 0/1 key ascends first. The default value those rows get from GetValueOrDefault therefore
    /// never mixes with real values.
    /// </summary>
    private static IOrderedEnumerable<OptionChainRowSnapshot> OrderByMetric(
        IEnumerable<OptionChainRowSnapshot> rows,
        Func<OptionChainRowSnapshot, double?> selector,
        bool descending)
    {
        IOrderedEnumerable<OptionChainRowSnapshot> ordered = rows.OrderBy(row => HasFiniteValue(selector(row)) ? 0 : 1);
        return descending
            ? ordered.ThenByDescending(row => selector(row).GetValueOrDefault())
            : ordered.ThenBy(row => selector(row).GetValueOrDefault());
    }

    /// <summary>
    /// Same placement of missing values as OrderByMetric, but applied as a secondary key under an
    /// existing ordering.
    /// </summary>
    private static IOrderedEnumerable<OptionChainRowSnapshot> ThenByMetric(
        IOrderedEnumerable<OptionChainRowSnapshot> rows,
        Func<OptionChainRowSnapshot, double?> selector,
        bool descending)
    {
        IOrderedEnumerable<OptionChainRowSnapshot> ordered = rows.ThenBy(row => HasFiniteValue(selector(row)) ? 0 : 1);
        return descending
            ? ordered.ThenByDescending(row => selector(row).GetValueOrDefault())
            : ordered.ThenBy(row => selector(row).GetValueOrDefault());
    }

    /// <summary>
    /// Each retry action names a way to get more data. TotalCount is reported only when the scan
    /// was complete, observed and fully evaluable, because otherwise the matched count could
    /// understate the true total. Page and PageSize are echoed only in query mode.
    /// </summary>
    private static CapabilityCollectionInfo CreateCollection(
        NormalizedOptionChainQuery query,
        OptionChainSelection selection,
        int matchedCount,
        int unevaluableCount,
        bool scanTruncated,
        bool missingObservations)
    {
        var retryActions = new List<string>(4);
        if (scanTruncated)
        {
            retryActions.Add("retry_incomplete_scan");
        }

        if (missingObservations)
        {
            retryActions.Add("retry_missing_observations");
        }

        if (unevaluableCount > 0)
        {
            retryActions.Add("retry_missing_filter_fields");
        }

        // Summary mode returned fewer rows than matched, so switching to query mode would expose
        // the rest.
        if (query.DetailMode == "summary" && selection.Rows.Count < matchedCount)
        {
            retryActions.Add("set_detail_mode_query");
        }

        if (selection.NextPage.HasValue)
        {
            retryActions.Add("next_page");
        }

        return new CapabilityCollectionInfo(
            scanTruncated || missingObservations || unevaluableCount > 0 ? null : matchedCount,
            selection.Rows.Count,
            retryActions.Count > 0,
            retryActions,
            Page: query.DetailMode == "query" ? query.Page : null,
            PageSize: query.DetailMode == "query" ? query.PageSize : null,
            NextPage: selection.NextPage);
    }

    /// <summary>
    /// Source warnings come first, and local warnings are appended in a fixed order.
    /// </summary>
    private static IReadOnlyList<string> BuildWarnings(
        IReadOnlyList<string> sourceWarnings,
        NormalizedOptionChainQuery query,
        OptionChainSelection selection,
        int unevaluableCount,
        bool scanTruncated,
        bool missingObservations)
    {
        var warnings = new List<string>(sourceWarnings);
        if (query.DetailMode == "summary")
        {
            warnings.Add("summary 明细是按每个到期日和方向生成的有界代表项；需要逐合约访问时使用 detailMode=query 并按 nextPage 续读。");
        }

        if (selection.NextPage.HasValue)
        {
            warnings.Add($"当前仅返回第 {query.Page} 页，可使用 nextPage={selection.NextPage.Value} 继续读取。");
        }

        // && binds tighter than ||, so this fires for an ascending volume sort or whenever a
        // maximum volume is set.
        if (query.SortBy == "volume" && !query.Descending || query.MaximumVolume.HasValue)
        {
            warnings.Add("低成交量不等于可成交性；成交量为 0 与字段缺失已严格区分，候选合约仍应通过 quote_get_bid_ask 核验盘口与价差。");
        }

        if (unevaluableCount > 0)
        {
            warnings.Add($"有 {unevaluableCount} 个合约因启用的筛选字段缺失而无法判定是否匹配，collection.totalCount 因此为空。");
        }

        if (scanTruncated || missingObservations)
        {
            warnings.Add("当前期权链存在未扫描或缺少实时行情的合约，筛选结果不能视为完整覆盖。");
        }

        return warnings;
    }

    /// <summary>
    /// Echoes the normalized values back, with direction turned into text. Group size is filled
    /// only in summary mode, and page fields only in query mode.
    /// </summary>
    private static OptionChainEffectiveQuery CreateEffectiveQuery(
        NormalizedOptionChainQuery query)
    {
        return new OptionChainEffectiveQuery(
            query.DetailMode,
            query.ExpiryDates,
            query.OptionType,
            query.MinimumVolume,
            query.MaximumVolume,
            query.MinimumPosition,
            query.MaximumPosition,
            query.MinimumStrike,
            query.MaximumStrike,
            query.MinimumDelta,
            query.MaximumDelta,
            query.SortBy,
            query.Descending ? "desc" : "asc",
            query.DetailMode == "summary" ? query.ItemsPerExpiryAndSide : null,
            query.DetailMode == "query" ? query.Page : null,
            query.DetailMode == "query" ? query.PageSize : null);
    }

    /// <summary>
    /// Values pass through unchanged except implied volatility, which is multiplied by 100, so 0.25
    /// becomes 25. A missing value stays null.
    /// </summary>
    private static IReadOnlyList<OptionChainCapabilityItem> ProjectRows(
        IEnumerable<OptionChainRowSnapshot> rows)
    {
        return rows.Select(row => new OptionChainCapabilityItem(
                row.OptionSecurity.Code.ToString(),
                row.OptionSecurity.Market.ToString(),
                row.Name,
                row.OptionType,
                row.Strike,
                row.Latest,
                row.ChangePercent,
                row.Volume,
                row.Position,
                row.ExpireDate,
                row.ImpliedVolatility is null ? null : row.ImpliedVolatility.Value * 100d,
                row.Delta,
                row.Gamma,
                row.Rho,
                row.Theta,
                row.Vega))
            .ToArray();
    }

    /// <summary>
    /// The single test for missing data used by filtering, sorting and the summary counts. Null,
    /// NaN and both infinities all fail it.
    /// </summary>
    private static bool HasFiniteValue(double? value)
    {
        return value.HasValue && double.IsFinite(value.Value);
    }

    /// <summary>
    /// Holds only validated values. ExpiryDates is already trimmed and de-duplicated, and SortBy
    /// and OptionType are lower-case.
    /// </summary>
    private sealed record NormalizedOptionChainQuery(
        string DetailMode,
        int ItemsPerExpiryAndSide,
        IReadOnlyList<string> ExpiryDates,
        string OptionType,
        double? MinimumVolume,
        double? MaximumVolume,
        double? MinimumPosition,
        double? MaximumPosition,
        double? MinimumStrike,
        double? MaximumStrike,
        double? MinimumDelta,
        double? MaximumDelta,
        string SortBy,
        bool Descending,
        int Page,
        int PageSize);

    /// <summary>
    /// NextPage is set only by query mode. DetailSelection labels which selection path produced
    /// Rows.
    /// </summary>
    private sealed record OptionChainSelection(
        IReadOnlyList<OptionChainRowSnapshot> Rows,
        string DetailSelection,
        int? NextPage);

    /// <summary>
    /// The three outcomes for a row. Unevaluable rows are counted in the summary but never returned
    /// as items.
    /// </summary>
    private enum FilterMatchResult
    {
        NoMatch,
        Match,
        Unevaluable
    }
}
