using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Capabilities.Generated;
using GalvaRia.Capabilities.Internal;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// Client-facing capability request for reading page-sized facts from a
/// server-curated market collection. Callers provide only a stable collection
/// key plus the small query controls the public catalog declares; they cannot
/// supply internal block IDs, provider symbol IDs, or custom ranking
/// expressions as inputs to this capability.
/// </summary>
public sealed record MarketQueryCollectionCapabilityRequest
{
    /// <summary>
    /// Stable collection identifier that must be discovered through
    /// <c>market_list_collections</c>. The pattern is intentionally limited to
    /// a bounded set of dot-separated lowercase identifiers; arbitrary paths,
    /// URLs, ZIP paths, and block IDs are rejected during decoding.
    /// </summary>
    [Required]
    [RegularExpression(@"^[a-z0-9](?:[a-z0-9_-]{0,63})(?:\.[a-z0-9](?:[a-z0-9_-]{0,63})){0,15}$")]
    [JsonPropertyName("collectionKey")]
    [GeneratedDescription(GalvaRia.Capabilities.Generated.CapabilitySchemaFields.MarketQueryCollection.CollectionKeyKey)]
    public string? CollectionKey { get; init; }

    /// <summary>
    /// Optional stable field key returned by the catalog, for example
    /// <c>metric.changeRate</c>. When omitted Agent services use the catalog's
    /// declared default sort field while the capability keeps the value
    /// nullable so callers can distinguish "use default" from an explicit
    /// choice.
    /// </summary>
    [RegularExpression(@"^(?:value|signed)\.[a-z0-9](?:[a-z0-9_-]{0,63})(?:\.[a-z0-9](?:[a-z0-9_-]{0,63}))*$")]
    [JsonPropertyName("sortField")]
    [GeneratedDescription(GalvaRia.Capabilities.Generated.CapabilitySchemaFields.MarketQueryCollection.SortFieldKey)]
    public string? SortField { get; init; }

    /// <summary>
    /// Optional sort direction when <see cref="SortField"/> is supplied. When
    /// omitted the copied capability-owned catalog may declare an intrinsic
    /// default direction; otherwise the server will use descending order.
    /// </summary>
    [RegularExpression("^(?i)(?:asc|desc)$")]
    [JsonPropertyName("sortOrder")]
    [GeneratedDescription(GalvaRia.Capabilities.Generated.CapabilitySchemaFields.MarketQueryCollection.SortOrderKey)]
    public string? SortOrder { get; init; }

    /// <summary>
    /// Opaque cursor returned by a previous <c>market_query_collection</c> run
    /// with the same collection/sort binding. The server validates the cursor
    /// before using it and never treats it as a row number or block ID.
    /// </summary>
    [StringLength(256, MinimumLength = 1)]
    [JsonPropertyName("cursor")]
    [GeneratedDescription(GalvaRia.Capabilities.Generated.CapabilitySchemaFields.MarketQueryCollection.CursorKey)]
    public string? Cursor { get; init; }

    /// <summary>
    /// Maximum rows for this page. Services should keep this bounded (<=100
    /// for the current catalog) so large collections continue through cursor
    /// pages instead of returning an unbounded table in one response.
    /// </summary>
    [Range(1, 100)]
    [JsonPropertyName("limit")]
    [GeneratedDescription(GalvaRia.Capabilities.Generated.CapabilitySchemaFields.MarketQueryCollection.LimitKey)]
    public int? Limit { get; init; }
}

/// <summary>
/// Agent-facing envelope returned by <c>market_query_collection</c>. The
/// result preserves the server-selected collection descriptor (including the
/// copied field catalog), the source label, status, effective snapshot time,
/// rows, and next-page metadata so a model can explain exactly what was
/// queried instead of receiving an unbounded, anonymous payload.
/// </summary>
/// <param name="Status">
/// Evidence status. <c>complete</c> means the bounded page contains rows;
/// <c>no_match</c> means the collection was valid but the page selected no
/// rows.
/// </param>
/// <param name="Source">
/// Human-readable source label for the collection snapshot, usually the
/// public source identifier carried by <paramref name="Collection"/>.
/// </param>
/// <param name="Collection">
/// Capability-owned collection descriptor snapshot selected for this query,
/// including its copied field catalog and sort defaults.
/// </param>
/// <param name="Rows">
/// Bounded rows for this page, ordered by the catalog's declared selection
/// rules.
/// </param>
/// <param name="NextCursor">
/// Opaque cursor for the next page, or <c>null</c> when this page reached
/// the end of the collection.
/// </param>
/// <param name="EffectiveAt">
/// Effective snapshot timestamp returned by the collection port, or
/// <c>null</c> when no market data was available.
/// </param>
/// <param name="Warnings">
/// Non-fatal warnings (for example stale/partial market data) that should
/// be carried with the successful query result.
/// </param>
public sealed record MarketCollectionQueryResult(
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("source")]
    string Source,
    [property: JsonPropertyName("collection")]
    MarketCollectionDescriptorSnapshot Collection,
    [property: JsonPropertyName("rows")]
    IReadOnlyList<MarketCollectionRowDescriptor> Rows,
    [property: JsonPropertyName("nextCursor")]
    string? NextCursor,
    [property: JsonPropertyName("effectiveAt")]
    DateTimeOffset? EffectiveAt,
    [property: JsonPropertyName("warnings")]
    IReadOnlyList<string> Warnings);

/// <summary>
/// One row in a queried market collection page. <c>Values</c> is a flat,
/// ordered list of primitive observations that exactly matches the server-side
/// field catalog for the selected collection; <c>NextCursor</c> is present on
/// rows that the server says are safe split points for an ongoing page.
/// </summary>
public sealed record MarketCollectionRowDescriptor(
    [property: JsonPropertyName("rowIndex")]
    int RowIndex,
    [property: JsonPropertyName("displayText")]
    string DisplayText,
    [property: JsonPropertyName("valueType")]
    string ValueType,
    [property: JsonPropertyName("values")]
    IReadOnlyList<object?> Values,
    [property: JsonPropertyName("nextCursor")]
    string? NextCursor = null);

/// <summary>
/// Capability that lets the model browse server-curated market collections.
/// It first resolves a stable collectionKey advertised by
/// <c>market_list_collections</c>, then queries that collection's construction
/// rule from a capability-owned catalog snapshot. Internal block IDs remain an
/// opaque parameter of the selected collection; callers cannot supply block
/// sets, symbols, URLs, smwinPath or zipPath.
/// </summary>
public sealed class MarketQueryCollectionCapability : ClientCapabilityBase<MarketQueryCollectionCapabilityRequest>
{
    private readonly IMarketCollectionPort _marketCollectionPort;

    public MarketQueryCollectionCapability(IMarketCollectionPort marketCollectionPort)
    {
        _marketCollectionPort = marketCollectionPort;
    }

    /// <inheritdoc />
    public override CapabilityDescriptor Descriptor { get; } = Descriptors.MarketQueryCollectionDescriptor;

    /// <inheritdoc />
    public override Task<CapabilityResult> ExecuteAsync(
        MarketQueryCollectionCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before any work; the port call below is synchronous, so a
        // token cancelled after this point no longer stops the query.
        cancellationToken.ThrowIfCancellationRequested();

        // Trimming is the only step here. A key that is empty or only whitespace becomes null and
        // is reported as missing rather than passed to the port.
        var collectionKey = NormalizeCollectionKey(request.CollectionKey);
        if (collectionKey is null)
        {
            return Task.FromResult(CapabilityResult.Failed("缺少市场集合键", new
            {
                code = "collection_key_required",
                recoveryHint = "先调用 market_list_collections，返回目录中的 collectionKey 后再查询市场集合"
            }));
        }

        // NormalizeSortOrder returns null both for an absent direction and for an unsupported one.
        // The second check tells them apart: " DESC " becomes "desc", blank falls back to the
        // catalog or server default, and "up" fails here.
        var sortOrder = NormalizeSortOrder(request.SortOrder);
        if (sortOrder is null && NormalizeOptional(request.SortOrder) is not null)
        {
            return Task.FromResult(CapabilityResult.Failed("排序方向不受支持", new
            {
                code = "sort_order_invalid",
                recoveryHint = "sortOrder 只能是 asc 或 desc"
            }));
        }

        // Sort field and cursor are only trimmed, and blank values become null so the port applies
        // its defaults. Limit is forwarded unchanged, and null leaves the page size to the port.
        var query = new MarketCollectionQuery(
            CollectionKey: collectionKey,
            SortField: NormalizeOptional(request.SortField),
            SortOrder: sortOrder,
            Cursor: NormalizeOptional(request.Cursor),
            Limit: request.Limit);

        // Only "complete" and "no_match" (any casing) are accepted from the port. Any other status
        // is turned into a failure so an unrecognised state never reaches the model as a
        // successful page.
        var data = _marketCollectionPort.QueryCollection(query);
        if (!string.Equals(data.Status, "complete", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(data.Status, "no_match", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(CapabilityResult.Failed("市场集合查询返回了未知状态", new
            {
                code = "collection_status_unknown",
                status = data.Status
            }));
        }

        // A "complete" page must carry rows. Zero rows under that status is treated as a
        // contradiction and fails, so later code only sees count 0 together with "no_match".
        if (string.Equals(data.Status, "complete", StringComparison.OrdinalIgnoreCase) && data.Rows.Count == 0)
        {
            return Task.FromResult(CapabilityResult.Failed("市场集合查询声明有数据但返回 0 行", new
            {
                code = "collection_rows_missing",
                status = data.Status
            }));
        }

        // Each row's Values list is copied into a new array, so the result does not hold the
        // port's own list instances.
        var rows = data.Rows
            .Select(row => new MarketCollectionRowDescriptor(
                RowIndex: row.RowIndex,
                DisplayText: row.DisplayText,
                ValueType: row.ValueType,
                Values: row.Values.ToArray(),
                NextCursor: row.NextCursor))
            .ToArray();

        var result = new MarketCollectionQueryResult(
            Status: data.Status,
            Source: data.Source,
            Collection: data.Collection,
            Rows: rows,
            NextCursor: data.NextCursor,
            EffectiveAt: data.EffectiveAt,
            Warnings: data.Warnings);

        // Because of the check above, count is zero here only for a "no_match" page, which gets
        // the no-match message.
        var count = data.Rows.Count;
        var message = count == 0
            ? "没有匹配的市场集合数据"
            : $"已查询市场集合 {data.Collection.CollectionKey}，返回 {count} 行";
        var observedAt = GalvaRia.Interface.Capabilities.CapabilityTime.Resolve(context.NowMs, 0);
        // ReturnedCount is the size of this page, while TotalCount is the collection's estimated
        // member count. For example, a 50-row page of a 4000-member collection reports 50 of 4000.
        return Task.FromResult(CapabilityResult.Ok(message, result, new CapabilityContextMetadata
        {
            ResultClass = "durable_fact",
            StateKind = "market.collection.page",
            ObservedAtMs = observedAt,
            Source = "galvaria_collection_store",
            Freshness = "unknown",
            Coverage = data.Status is "no_match" or "empty" ? "no_match" : "complete",
            ReturnedCount = (ulong)count,
            TotalCount = (ulong)data.Collection.EstimatedMemberCount,
            SourceId = data.Source,
            ProvenanceKind = "view_fact"
        }));
    }

    /// <summary>
    /// No format or pattern check happens here; the key is only trimmed.
    /// </summary>
    private static string? NormalizeCollectionKey(string? value)
    {
        return NormalizeOptional(value);
    }

    /// <summary>
    /// Null, empty and whitespace-only input all map to null. Any other value is returned trimmed,
    /// with its inner text and casing kept.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }

    /// <summary>
    /// Matching ignores case and returns the canonical lowercase form, so "Asc" becomes "asc".
    /// Anything other than asc or desc yields null, the same as no value.
    /// </summary>
    private static string? NormalizeSortOrder(string? value)
    {
        var trimmed = NormalizeOptional(value);
        if (trimmed is null)
        {
            return null;
        }

        return trimmed.Equals("desc", StringComparison.OrdinalIgnoreCase)
            ? "desc"
            : trimmed.Equals("asc", StringComparison.OrdinalIgnoreCase)
                ? "asc"
                : null;
    }
}
