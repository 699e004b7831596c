/*
 * Reads historical candles for one resolved security and returns them as numbered, field-trimmed
 * evidence. ExecuteAsync checks the period and the ordinal selection, resolves the target through
 * the resolver port and fetches bars from the market-data port. It sorts the bars by parsed time,
 * numbers them from 1 and projects them through ProjectCandleBar. It then returns either the whole
 * window or only the requested ordinals. IsCompleteHistoryCoverage decides whether the fetched
 * window covers what was asked, and that decision drives the coverage label and the total count in
 * the returned metadata.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;
using Security = GalvaRia.Model.Security;

/// <summary>读取指定合约和周期的历史 K 线。</summary>
public sealed class GetHistoryBarsCapability(
    ISecurityResolverPort securityResolverPort,
    IMarketDataQueryPort marketDataQueryPort) :
    ClientCapabilityBase<GetHistoryBarsCapabilityRequest>
{
    /// <summary>
    /// Turns the keyword, code and market into one security; its result also supplies the canonical
    /// security id and scope id echoed in the output.
    /// </summary>
    private readonly ISecurityResolverPort _securityResolverPort = securityResolverPort;
    /// <summary>
    /// Supplies the candle bars, and is queried only after the period and ordinal checks pass and
    /// the security resolves.
    /// </summary>
    private readonly IMarketDataQueryPort _marketDataQueryPort = marketDataQueryPort;

    /// <summary>能力描述。</summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "security_get_history_bars",
        "读取历史 K 线",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "读取单个明确合约的原始历史 K 线（OHLC、成交量、成交额、持仓量），支持分钟线等周期、日期范围和字段裁剪，用于趋势、技术结构、支撑位与阻力位分析；外部 AI 调用不能省略目标，内部调用仍可使用当前聚焦合约。不负责指标计算、跨合约排行或实时盘口。",
        ["读取螺纹主力最近 60 根日线", "获取 PVC 主力最近 100 根 5 分钟 K 线"],
        /*lang=json,strict*/ "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"resolvedCode\",\"resolvedMarket\",\"securityId\",\"scopeId\",\"period\",\"count\",\"selectedOrdinals\",\"collection\",\"bars\"],\"properties\":{\"resolvedCode\":{\"type\":\"string\"},\"resolvedMarket\":{\"type\":\"string\"},\"securityId\":{\"type\":\"string\"},\"scopeId\":{\"type\":\"string\"},\"period\":{\"type\":\"string\"},\"count\":{\"type\":\"integer\",\"minimum\":1},\"selectedOrdinals\":{\"type\":\"array\",\"maxItems\":16,\"items\":{\"type\":\"integer\",\"minimum\":1}},\"collection\":{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"totalCount\",\"returnedCount\",\"truncated\",\"continuation\"],\"properties\":{\"totalCount\":{\"type\":\"integer\",\"minimum\":0},\"returnedCount\":{\"type\":\"integer\",\"minimum\":0},\"truncated\":{\"type\":\"boolean\"},\"continuation\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}}}},\"bars\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"ordinal\",\"dateTime\"],\"properties\":{\"ordinal\":{\"type\":\"integer\",\"minimum\":1},\"dateTime\":{\"type\":\"string\"},\"open\":{\"type\":[\"number\",\"null\"]},\"high\":{\"type\":[\"number\",\"null\"]},\"low\":{\"type\":[\"number\",\"null\"]},\"close\":{\"type\":[\"number\",\"null\"]},\"volume\":{\"type\":[\"number\",\"null\"]},\"amount\":{\"type\":[\"number\",\"null\"]},\"position\":{\"type\":[\"number\",\"null\"]}}}}}}",
        true,
        CapabilityExposureKind.AtomicTool,
        new EvidenceCapabilityDescriptor(
            ["market.history"],
            ["aggregated"],
            ["complete", "partial"],
            ["CN", "GLOBAL"],
            ["security", "fund", "index", "future", "option", "bond", "forex"]),
        CapabilityDataSensitivity.Public);

    /// <summary>执行 K 线读取。</summary>
    public override async Task<CapabilityResult> ExecuteAsync(
        GetHistoryBarsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The period is checked before any port call, so an unsupported period fails without
        // fetching anything; the parsed value is later formatted back into the period text sent to
        // the data port and echoed in the result.
        if (!PeriodParser.TryParse(request.Period, out var period))
        {
            return CapabilityResult.Fail(
                "invalid_candle_period",
                $"不支持的 K 线周期: {request.Period}");
        }

        // A null ordinal array counts as zero here; the limit of 16 matches maxItems for
        // selectedOrdinals in the descriptor's output schema.
        if ((request.Ordinals?.Length ?? 0) > 16)
        {
            return CapabilityResult.Fail(
                "too_many_history_ordinals",
                "一次最多精确选择 16 个 K 线序号");
        }

        var periodText = PeriodParser.Format(period);
        var resolved = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(
                request.Keyword,
                request.Code,
                request.Market,
                true),
            cancellationToken).ConfigureAwait(false);
        // A failed resolution or a null or bad security stops the call; the resolver's own error
        // code and message pass through when present, otherwise security_not_found is used.
        if (!resolved.Success ||
            Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(
                resolved.ErrorCode ?? "security_not_found",
                resolved.Message ?? "没有找到可读取历史 K 线的目标合约");
        }

        // This bounded value, not the raw request count, is what gets fetched and what
        // IsCompleteHistoryCoverage later compares the returned length against.
        var requestedCount = QuoteCapabilityMath.Clamp(request.Count, 1, 500);
        var candles = await _marketDataQueryPort.GetCandleBarsAsync(
            resolved.Security!,
            periodText,
            requestedCount,
            request.StartDate,
            request.EndDate,
            cancellationToken).ConfigureAwait(false);
        // Failing on null or empty here guarantees that allItems below is non-empty, which First()
        // and Last() further down rely on.
        if (candles is null || candles.Count == 0)
        {
            return CapabilityResult.Fail(
                "candle_unavailable",
                "未能获取历史 K 线数据");
        }

        var requestedFields = QuoteCapabilityMath.ParseCsv(request.Fields);
        // Bars are ordered by parsed time, unparseable times go last via MaxValue, and SourceIndex
        // keeps source order among ties; ordinals are assigned after sorting. Example: source bars
        // at 10:05, an unparseable time and 10:00 become ordinal 1 at 10:00, 2 at 10:05 and 3 for
        // the unparseable one.
        var allItems = candles
            .Select((bar, sourceIndex) => new
            {
                Bar = bar,
                SourceIndex = sourceIndex,
                EvidenceTime = QuoteCapabilityMath.ParseEvidenceTime(
                    bar.DateTime)
            })
            .OrderBy(item => item.EvidenceTime ?? DateTimeOffset.MaxValue)
            .ThenBy(item => item.SourceIndex)
            .Select((item, index) => ProjectCandleBar(
                item.Bar,
                index + 1,
                requestedFields))
            .ToArray();
        // Duplicates are dropped and the ordinals sorted, so a request for 5,2,5 returns bars 2
        // and 5 in that order.
        var selectedOrdinals = (request.Ordinals ?? [])
            .Distinct()
            .OrderBy(ordinal => ordinal)
            .ToArray();
        // Casting to int? lets FirstOrDefault yield null when all ordinals are valid, keeping that
        // case distinct from an invalid ordinal of 0; any ordinal outside 1..window length fails
        // the whole call.
        var invalidOrdinal = selectedOrdinals.Cast<int?>()
            .FirstOrDefault(ordinal =>
                ordinal is < 1 ||
                ordinal > allItems.Length);
        if (invalidOrdinal is not null)
        {
            return CapabilityResult.Fail(
                "history_ordinal_out_of_range",
                $"K 线序号 {invalidOrdinal.Value} " +
                $"超出本次实际窗口 1..{allItems.Length}");
        }

        // Ordinals are 1-based positions in the sorted window; with no ordinals the full window is
        // returned.
        var outputItems = selectedOrdinals.Length == 0
            ? allItems
            : selectedOrdinals
                .Select(ordinal => allItems[ordinal - 1])
                .ToArray();

        // Truncated here means only that an ordinal subset was taken, not that the source returned
        // fewer bars than asked; the continuation hint tells callers to omit ordinals to get the
        // full window.
        var truncated = outputItems.Length < allItems.Length;
        var totalCount = allItems.Length;
        var returnedCount = outputItems.Length;
        var collectionTruncated = truncated;
        IReadOnlyList<string> continuation = truncated
            ? ["omit_ordinals_for_full_window"]
            : [];
        var collection = new CapabilityCollectionInfo(
            totalCount,
            returnedCount,
            collectionTruncated,
            continuation);
        // Window bounds come from the first and last sorted bars; an unparseable last time leaves
        // periodEnd null, which makes coverage incomplete and leaves effective time and revision
        // null.
        var periodStart = QuoteCapabilityMath.ParseEvidenceTime(
            allItems.First().DateTime);
        var periodEnd = QuoteCapabilityMath.ParseEvidenceTime(
            allItems.Last().DateTime);
        var coverageComplete = periodStart.HasValue &&
            periodEnd.HasValue &&
            IsCompleteHistoryCoverage(
                request,
                requestedCount,
                allItems.Length,
                periodStart.Value,
                periodEnd.Value);
        var resolvedCode = resolved.Security!.Code!.ToString()!;
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The last bar's time is capped at the current clock, so a bar stamped in the future still
        // gives an effective time no later than observedAtMs.
        var effectiveAtMs = periodEnd is null
            ? (long?)null
            : Math.Min(
                periodEnd.Value.ToUnixTimeMilliseconds(),
                observedAtMs);
        var message = selectedOrdinals.Length == 0
            ? $"{resolvedCode} {periodText} 返回 {outputItems.Length} 根 K 线"
            : $"{resolvedCode} {periodText} 窗口共 {allItems.Length} 根，" +
              $"精确返回序号 {string.Join(",", selectedOrdinals)}";
        // Count and totals describe the full sorted window, while bars carries only the selected
        // output items.
        var evidence = new GetHistoryBarsCapabilityResult(
            resolvedCode,
            resolved.Security!.Market.ToString()!,
            resolved.CanonicalSecurityId,
            resolved.ScopeId,
            periodText,
            allItems.Length,
            selectedOrdinals,
            collection,
            outputItems);
        var periodStartUnixTimeMs =
            periodStart?.ToUnixTimeMilliseconds();
        var periodEndUnixTimeMs = periodEnd?.ToUnixTimeMilliseconds();
        // Coverage is complete only when the window covers the request and no ordinal subset was
        // taken; TotalCount is set whenever the window covers the request, even if the output is a
        // subset. The evidence expires five minutes after observation.
        var metadata = new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "market.history",
            SourceId = "galvaria.quote",
            ProvenanceKind = "licensed_aggregator",
            ScopeId = resolved.ScopeId,
            ObservedAtMs = observedAtMs,
            EffectiveAtMs = effectiveAtMs,
            SourceRevision = periodEndUnixTimeMs is null
                ? null
                : $"history:{periodEndUnixTimeMs.Value}",
            PeriodStartMs = periodStartUnixTimeMs,
            PeriodEndMs = periodEndUnixTimeMs,
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = coverageComplete && !truncated
                ? "complete"
                : "partial",
            ReturnedCount = (ulong)outputItems.Length,
            TotalCount = coverageComplete ? (ulong)allItems.Length : null,
            ExpiresAtMs = observedAtMs +
                (long)TimeSpan.FromMinutes(5).TotalMilliseconds
        };
        return CapabilityResult.Ok(message, evidence, metadata);
    }

    /// <summary>
    /// If either date parses, both must parse and the window must start at or before the requested
    /// start and end at or after the requested end, so a one-sided range is never complete. Without
    /// dates, completeness means the source returned exactly the bounded count: 60 asked and 60
    /// returned is complete, 58 is not.
    /// </summary>
    private static bool IsCompleteHistoryCoverage(
        GetHistoryBarsCapabilityRequest request,
        int requestedCount,
        int returnedCount,
        DateTimeOffset periodStart,
        DateTimeOffset periodEnd)
    {
        var requestedStart = QuoteCapabilityMath.ParseEvidenceTime(
            request.StartDate);
        var requestedEnd = QuoteCapabilityMath.ParseEvidenceTime(
            request.EndDate);
        if (requestedStart is not null || requestedEnd is not null)
        {
            return requestedStart is not null &&
                requestedEnd is not null &&
                periodStart <= requestedStart.Value &&
                periodEnd >= requestedEnd.Value;
        }

        return returnedCount == requestedCount;
    }

    private static HistoryBarItem ProjectCandleBar(
        CandleBarSnapshot bar,
        int ordinal,
        IReadOnlyCollection<string> fields)
    {
        // An empty field list keeps every value; field names compare case-insensitively.
        bool Has(string name) =>
            fields.Count == 0 ||
            fields.Contains(name, StringComparer.OrdinalIgnoreCase);

        // Ordinal and dateTime are always filled, matching the bar fields the schema requires;
        // position is kept when either position or openInterest is requested.
        return new HistoryBarItem(
            ordinal,
            bar.DateTime,
            Has("open") ? bar.Open : null,
            Has("high") ? bar.High : null,
            Has("low") ? bar.Low : null,
            Has("close") ? bar.Close : null,
            Has("volume") ? bar.Volume : null,
            Has("amount") ? bar.Amount : null,
            Has("position") || Has("openInterest") ? bar.Position : null);
    }
}
