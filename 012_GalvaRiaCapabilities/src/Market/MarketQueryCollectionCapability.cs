/*
 * Returns one page of quotes for a catalog collection. First the request is validated, and then
 * the collection key and sort field are matched against the catalog from IMarketCollectionPort.
 * That port also supplies the sorted page of member securities. Quote fields come separately from
 * IQuoteSummaryPort and are merged per security, and any field that is absent or non-finite is
 * listed as missing rather than filled in. The result is marked partial when any member lacks a
 * quote or more pages remain. It is wrapped in volatile-state metadata that expires five minutes
 * after observation.
 */
using GalvaRia.Capabilities;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Market;
using Security = GalvaRia.Model.Security;

/// <summary>
/// 市场实时行情集合分页能力。集合身份与成员之外的行情字段分别来自不同只读源端口。
/// </summary>
public sealed class MarketQueryCollectionCapability : ClientCapabilityBase<MarketQueryCollectionCapabilityRequest> {
  /// <summary>
  /// Supplies both the catalog used for key and sort checks and the paged member lists.
  /// </summary>
  private readonly IMarketCollectionPort _marketCollectionPort;
  /// <summary>
  /// Supplies per-security quote summaries for the members of one page.
  /// </summary>
  private readonly IQuoteSummaryPort _quoteSummaryPort;

  /// <summary>
  /// The output schema caps items at 100, which matches the pageSize upper bound enforced in
  /// TryValidateRequest.
  /// </summary>
  public override CapabilityDescriptor Descriptor { get; } = new(
    Id: "market_query_collection",
    DisplayName: "查询市场集合",
    Category: "market",
    Risk: CapabilityRisk.ReadOnly,
    RequiresConfirmation: false,
    Description:
      "按 market_list_collections 返回的稳定 collectionKey 读取 A 股、指数或板块指数集合的一页实时行情。排序支持代码、涨跌幅、成交量和成交额，返回来源总数、nextPage、行情有效时点及缺失字段；可逐页覆盖完整市场，不接受任意 block ID，也不把单页结果表述为全市场。",
    Examples: ["按成交额列出沪深 A 股第一页", "查询涨幅最高的行业指数", "逐页读取概念指数行情"],
    OutputSchema:
      @"{""type"":""object"",""additionalProperties"":false,""required"":[""status"",""source"",""collection"",""sortBy"",""order"",""page"",""quoteCoverage"",""items"",""warnings""],""properties"":{""status"":{""type"":""string"",""enum"":[""complete"",""partial""]},""source"":{""type"":""string""},""collection"":{""type"":""object""},""sortBy"":{""type"":""string""},""order"":{""type"":""string"",""enum"":[""asc"",""desc""]},""page"":{""type"":""object""},""quoteCoverage"":{""type"":""object""},""items"":{""type"":""array"",""maxItems"":100},""warnings"":{""type"":""array"",""items"":{""type"":""string""}}}}",
    Evidence: new EvidenceCapabilityDescriptor(
      StateKinds: ["market.collection.quote"],
      PossibleSourceGrades: ["aggregated"],
      PossibleCoverages: ["complete", "partial"],
      SupportedMarkets: ["CN"],
      SupportedInstrumentTypes: ["security", "index"]));

  public MarketQueryCollectionCapability(IMarketCollectionPort marketCollectionPort, IQuoteSummaryPort quoteSummaryPort) {
    _marketCollectionPort = marketCollectionPort;
    _quoteSummaryPort = quoteSummaryPort;
  }

  public override async Task<CapabilityResult> ExecuteAsync(MarketQueryCollectionCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default) {
    // Validation must come first. Later steps call Trim on CollectionKey and SortBy and compare
    // Order, and those calls assume the values are non-blank.
    if (!TryValidateRequest(request, out var errorCode, out var errorMessage)) {
      return CapabilityResult.Fail(errorCode!, errorMessage!);
    }

    // The key is trimmed and compared case-insensitively. If two catalog keys differ only by case,
    // the first one listed wins.
    var collection = _marketCollectionPort.ListCollections()
      .FirstOrDefault(item => string.Equals(item.Key, request.CollectionKey.Trim(), StringComparison.OrdinalIgnoreCase));
    if (collection is null) {
      return CapabilityResult.Fail("market_collection_not_found", "collectionKey 不在受控市场集合目录中");
    }

    // The sort field is matched case-insensitively against the catalog entry. The trimmed request
    // text, not the catalog's spelling, is what is passed on to the query.
    if (!collection.SupportedSortFields.Contains(request.SortBy.Trim(), StringComparer.OrdinalIgnoreCase)) {
      return CapabilityResult.Fail("market_collection_sort_unsupported", "该集合不支持请求的 sortBy");
    }

    MarketCollectionPageSnapshot? page;
    try {
      page = await _marketCollectionPort.QueryAsync(
        collection.Key,
        request.Page,
        request.PageSize,
        request.SortBy.Trim(),
        string.Equals(request.Order, "asc", StringComparison.OrdinalIgnoreCase),
        cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException) {
      // Cancellation is rethrown so that a caller's cancel is not reported as
      // market_collection_unavailable.
      throw;
    }
    catch (Exception) {
      // Any other failure from the page query becomes a failed result instead of propagating.
      return CapabilityResult.Fail("market_collection_unavailable", "市场集合当前不可用");
    }

    // A null page is treated exactly like a thrown query failure.
    if (page is null) {
      return CapabilityResult.Fail("market_collection_unavailable", "市场集合当前不可用");
    }

    IReadOnlyDictionary<Security, QuoteSummarySnapshot> summaries;
    try {
      summaries = await _quoteSummaryPort.GetSummariesAsync(page.Securities, cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException) {
      throw;
    }
    catch (Exception) {
      // A failed summary lookup does not fail the call. With an empty dictionary, every item
      // reports all of its quote fields missing, and the status becomes partial.
      summaries = new Dictionary<Security, QuoteSummarySnapshot>();
    }

    // Items keep the page's sort order. GetValueOrDefault yields a null summary for any security
    // the quote port did not return.
    var items = page.Securities.Select(security => CreateItem(page.Collection, security, summaries.GetValueOrDefault(security)))
      .ToArray();
    var unavailableItemCount = page.Securities.Count(security => !summaries.ContainsKey(security));
    var availableItemCount = page.Securities.Count - unavailableItemCount;
    // This is the count of members through the end of this page. For example, page 3 with pageSize
    // 50 and 50 returned gives 100 + 50 = 150. If TotalCount is 150, this is the last page; if it
    // is 151, nextPage is 4. The validated ranges keep the checked product at most 999,900.
    var globalIndex = checked((request.Page - 1) * request.PageSize) + page.Securities.Count;
    var isLastPage = globalIndex >= page.TotalCount;
    // The continuation holds only a marker string. The numeric next page is carried separately in
    // NextPage.
    var nextPage = isLastPage
      ? Array.Empty<string>() as IReadOnlyList<string>
      : ["next_page"];
    // The unnamed third argument is !isLastPage, which is true whenever more members remain beyond
    // this page.
    var coverage = new CapabilityCollectionInfo(
      TotalCount: page.TotalCount,
      ReturnedCount: page.Securities.Count,
      !isLastPage,
      Continuation: nextPage,
      Page: request.Page,
      PageSize: request.PageSize,
      NextPage: isLastPage ? null : request.Page + 1);
    var warnings = new List<string>();
    // Members without quotes stay in the list. The warning tells readers not to treat missing
    // values as zero.
    if (unavailableItemCount > 0) {
      warnings.Add("部分集合成员没有当前行情；成员仍保留，缺失字段不得按零值补齐。");
    }

    if (!isLastPage) {
      warnings.Add("当前只返回集合的一页；使用 nextPage 继续读取，不能把本页表述为全市场。");
    }

    // The status is complete only when every member on this page has a summary and this is the
    // last page.
    var query = new MarketCollectionQueryResult(
      Status: unavailableItemCount > 0 || !isLastPage ? "partial" : "complete",
      Source: "galvaria-market-collection",
      Collection: page.Collection,
      SortBy: request.SortBy.Trim(),
      Order: request.Order.Trim().ToLowerInvariant(),
      Page: coverage,
      QuoteCoverage: new CapabilityCollectionCoverage(
        page.Securities.Count,
        page.Securities.Count,
        availableItemCount,
        unavailableItemCount,
        0),
      Items: items,
      Warnings: warnings);
    var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    // Max over nullable DateTimeOffset skips nulls. It returns null when no item has an effective
    // time or when the page is empty.
    var collectionEffectiveAt = items.Select(item => item.EffectiveAt).Max();
    // The scope id is built from the uppercase hex SHA-256 of the page's collection key, not the
    // raw key text.
    var collectionScopeHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
      System.Text.Encoding.UTF8.GetBytes(page.Collection.Key)));
    // SourceRevision is "collection:" followed by the latest effective time in Unix milliseconds.
    // ExpiresAtMs is 300,000 ms, which is five minutes after ObservedAtMs.
    var response = CapabilityResult.Ok(
      $"已读取 {page.Collection.Name} 第 {page.Page} 页，共 {page.TotalCount} 项",
      query,
      new CapabilityContextMetadata {
        ResultClass = "volatile_state",
        StateKind = "market.collection.quote",
        ScopeId = CapabilityScopeIds.Collection("market", collectionScopeHash),
        Source = "origin_query",
        ObservedAtMs = observedAtMs,
        EffectiveAtMs = collectionEffectiveAt?.ToUnixTimeMilliseconds(),
        Freshness = "fresh",
        Coverage = query.Status == "complete" ? "complete" : "partial",
        ReturnedCount = (ulong)items.Length,
        TotalCount = (ulong)page.TotalCount,
        SourceId = "galvaria.quote",
        ProvenanceKind = "licensed_aggregator",
        SourceRevision = collectionEffectiveAt is null ? null : "collection:" + collectionEffectiveAt.Value.ToUnixTimeMilliseconds().ToString(),
        ExpiresAtMs = observedAtMs + 300_000
      });
    return response;
  }

  /// <summary>
  /// The checks run in a fixed order and the first failure wins. Both out values stay null when the
  /// method returns true.
  /// </summary>
  private static bool TryValidateRequest(MarketQueryCollectionCapabilityRequest request, out string? errorCode, out string? errorMessage) {
    errorCode = null;
    errorMessage = null;
    if (string.IsNullOrWhiteSpace(request.CollectionKey)) {
      errorCode = "market_collection_key_required";
      errorMessage = "collectionKey 不能为空";
      return false;
    }

    // Both bounds are inclusive: page must be 1 to 10000 and pageSize 1 to 100.
    if (request.Page is < 1 or > 10_000 || request.PageSize is < 1 or > 100) {
      errorCode = "market_collection_page_invalid";
      errorMessage = "page 必须在 1..10000，pageSize 必须在 1..100";
      return false;
    }

    if (string.IsNullOrWhiteSpace(request.SortBy)) {
      errorCode = "market_collection_sort_required";
      errorMessage = "sortBy 不能为空";
      return false;
    }

    // A null Order matches neither comparison and is rejected here.
    if (!string.Equals(request.Order, "asc", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(request.Order, "desc", StringComparison.OrdinalIgnoreCase)) {
      errorCode = "market_collection_order_invalid";
      errorMessage = "order 只支持 asc 或 desc";
      return false;
    }

    return true;
  }

  /// <summary>
  /// A null summary makes every quote field null and lists all 17 field names in MissingFields. The
  /// security identity is still filled in from the page.
  /// </summary>
  private static MarketCollectionQuoteItem CreateItem(
    MarketCollectionDescriptorSnapshot collection,
    Security security,
    QuoteSummarySnapshot? summary) {
    var code = security.Code.ToString();
    var market = security.Market.ToString();
    // The identifier combines the security's market, the collection's instrument type and the
    // code. So the same code can map to different ids in different collections.
    var id = CapabilitySecurityIds.FromResolved(market, collection.InstrumentType, code);
    var lastPrice = NormalizeFinite(summary?.LastPrice);
    var changeAmount = NormalizeFinite(summary?.ChangeAmount);
    var changePercent = NormalizeFinite(summary?.ChangePercent);
    var open = NormalizeFinite(summary?.Open);
    var high = NormalizeFinite(summary?.High);
    var low = NormalizeFinite(summary?.Low);
    var volume = NormalizeFinite(summary?.Volume);
    var amount = NormalizeFinite(summary?.Amount);
    var previousClose = NormalizeFinite(summary?.PreviousClose);
    var previousSettlement = NormalizeFinite(summary?.PreviousSettlement);
    var changeReferencePrice = NormalizeFinite(summary?.ChangeReferencePrice);
    var upperLimit = NormalizeFinite(summary?.UpperLimit);
    var lowerLimit = NormalizeFinite(summary?.LowerLimit);
    // The missing checks use the normalized values, so NaN or infinity from the provider is
    // reported as missing.
    var missing = new List<string>();
    AddMissing(missing, "name", summary?.Name);
    AddMissing(missing, "lastPrice", lastPrice);
    AddMissing(missing, "changeAmount", changeAmount);
    AddMissing(missing, "changePercent", changePercent);
    AddMissing(missing, "open", open);
    AddMissing(missing, "high", high);
    AddMissing(missing, "low", low);
    AddMissing(missing, "volume", volume);
    AddMissing(missing, "amount", amount);
    AddMissing(missing, "previousClose", previousClose);
    AddMissing(missing, "previousSettlement", previousSettlement);
    AddMissing(missing, "changeReferencePrice", changeReferencePrice);
    AddMissing(missing, "changeReferenceKind", summary?.ChangeReferenceKind);
    AddMissing(missing, "effectiveAt", summary?.EffectiveAt);
    AddMissing(missing, "upperLimit", upperLimit);
    AddMissing(missing, "lowerLimit", lowerLimit);
    AddMissing(missing, "priceLimitStatus", summary?.PriceLimitStatus);
    return new MarketCollectionQuoteItem(
      Security: new CapabilityCollectionSecurity(code, market, id),
      Name: summary?.Name,
      LastPrice: lastPrice,
      ChangeAmount: changeAmount,
      ChangePercent: changePercent,
      Open: open,
      High: high,
      Low: low,
      Volume: volume,
      Amount: amount,
      PreviousClose: previousClose,
      PreviousSettlement: previousSettlement,
      ChangeReferencePrice: changeReferencePrice,
      ChangeReferenceKind: summary?.ChangeReferenceKind,
      EffectiveAt: summary?.EffectiveAt,
      UpperLimit: upperLimit,
      LowerLimit: lowerLimit,
      PriceLimitStatus: summary?.PriceLimitStatus,
      MissingFields: missing);
  }

  /// <summary>
  /// Only null counts as missing. An empty name string is kept as present.
  /// </summary>
  private static void AddMissing(List<string> missing, string field, object? value) {
    if (value is null) {
      missing.Add(field);
    }
  }

  /// <summary>
  /// Only finite values pass through. For example, 12.5 stays 12.5, while NaN, positive infinity
  /// and negative infinity all become null.
  /// </summary>
  private static double? NormalizeFinite(double? value) => value.HasValue && double.IsFinite(value.Value) ? value.Value : null;
}
