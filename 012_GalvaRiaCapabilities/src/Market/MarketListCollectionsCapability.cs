using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Capabilities.Generated;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// Client-facing capability request that allows the Agent to enumerate the
/// server-curated market collections it may query. The optional
/// <see cref="Category"/> allows callers to restrict the returned catalog to
/// a single high-level bucket (for example all industry/concept indexes)
/// while the result still explains how each collection was constructed.
/// </summary>
public sealed record MarketListCollectionsCapabilityRequest
{
    /// <summary>
    /// Optional category filter. Callers should reuse the stable category names
    /// returned by the catalog (for example "index" or "market") rather than
    /// inventing free-form labels the Agent cannot interpret.
    /// </summary>
    [StringLength(64, MinimumLength = 1)]
    [JsonPropertyName("category")]
    [GeneratedDescription(GalvaRia.Capabilities.Generated.CapabilitySchemaFields.MarketListCollections.CategoryKey)]
    public string? Category { get; init; }
}

/// <summary>
/// Agent-facing envelope returned by <c>market_list_collections</c>. The
/// capability does not stop at simple labels: each entry already carries the
/// server-owned collection key, human meaning, optional dimension, provider
/// source family, current public collection type, coverage metadata, and
/// whether that collection is currently queryable. Models discover
/// <c>collectionKey</c> first, then use <c>market_query_collection</c> to read
/// page-sized facts only from that declared collection.
/// </summary>
/// <param name="Status">
/// Evidence status. <c>complete</c> means at least one controlled
/// collection was returned; <c>no_match</c> means no collections were
/// selected.
/// </param>
/// <param name="Source">
/// Human-readable source/coverage label for the collection catalog. This
/// can describe a small built-in index snapshot or a server-side
/// market-collection cache without leaking internal block IDs or public
/// source links to the model.
/// </param>
/// <param name="Collections">
/// Ordered list of collections the model may reference.
/// </param>
public sealed record MarketCollectionCatalogResult(
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("source")]
    string Source,
    [property: JsonPropertyName("collections")]
    IReadOnlyList<MarketCollectionDescriptorSnapshot> Collections);

/// <summary>
/// Capability that exposes the controlled market-collection catalog to the
/// Agent. It deliberately does not evaluate formulas, inspect block IDs, touch
/// download sockets, or accept URLs/ZIP paths. Its only job is to make the
/// available collectionKey values discoverable so
/// <c>market_query_collection</c> can then return those collections' defined
/// construction-rule members.
/// </summary>
public sealed class MarketListCollectionsCapability : ClientCapabilityBase<MarketListCollectionsCapabilityRequest>
{
    private readonly IMarketCollectionPort _marketCollectionPort;

    public MarketListCollectionsCapability(IMarketCollectionPort marketCollectionPort)
    {
        _marketCollectionPort = marketCollectionPort;
    }

    /// <inheritdoc />
    public override CapabilityDescriptor Descriptor { get; } = new CapabilityDescriptor(
        "market_list_collections",
        "列出市场集合",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "列出 GalvaRia 当前允许 Agent 查询的 A 股、指数及行业/概念/地域指数集合，并声明稳定 collectionKey 与可排序字段。它不接受内部 block ID；拿到集合键后使用 market_query_collection 查询分页行情。",
        ["列出可分析的 A 股和板块集合", "有哪些行业或概念指数集合可以查询"],
        "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"status\",\"source\",\"collections\"],\"properties\":{\"status\":{\"type\":\"string\",\"enum\":[\"complete\",\"no_match\"]},\"source\":{\"type\":\"string\"},\"collections\":{\"type\":\"array\",\"items\":{\"type\":\"object\"}}}}",
        false,
        CapabilityExposureKind.AtomicTool,
        new EvidenceCapabilityDescriptor(
            ["market.collection.catalog"],
            ["discovery"],
            ["complete", "no_match"],
            ["CN"],
            ["security", "index"]),
        CapabilityDataSensitivity.Public);

    /// <inheritdoc />
    public override Task<CapabilityResult> ExecuteAsync(
        MarketListCollectionsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Checked once up front; the catalog lookup below is synchronous and is not cancelled once
        // started.
        cancellationToken.ThrowIfCancellationRequested();

        // Category is passed through untrimmed, and how null or unknown categories are handled is
        // left to the port.
        var collections = _marketCollectionPort.ListCollections(request.Category);
        // Status depends only on the entry count and stays within the "complete"/"no_match" enum
        // declared in the output schema above.
        var status = collections.Count == 0 ? "no_match" : "complete";
        var message = collections.Count == 0
            ? "没有匹配的受控市场集合"
            : $"已列出 {collections.Count} 个受控市场集合";

        // The source label is fixed for every catalog response and does not depend on the category
        // filter.
        var data = new MarketCollectionCatalogResult(
            status,
            "galvaria-market-collection-catalog",
            collections);

        // Collection directories are discovery facts, not realtime quotes. The
        // coverage value counts returned catalog entries, not collection members.
        var observedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Both counts equal the entry count because the whole catalog is returned in one response
        // with no paging. For example, 12 entries give ReturnedCount 12 and TotalCount 12.
        var metadata = new CapabilityContextMetadata
        {
            ResultClass = "durable_fact",
            StateKind = "market.collection.catalog",
            ObservedAtMs = observedAt,
            Source = "origin_query",
            Freshness = "unknown",
            Coverage = collections.Count == 0 ? "no_match" : "complete",
            ReturnedCount = (ulong)collections.Count,
            TotalCount = (ulong)collections.Count,
            SourceId = "galvaria.market-collection-catalog",
            ProvenanceKind = "coverage_declaration"
        };

        // An empty catalog is still a successful result carrying "no_match", not a failure, unlike
        // the error paths in market_query_collection.
        return Task.FromResult(CapabilityResult.Ok(message, data, metadata));
    }
}
