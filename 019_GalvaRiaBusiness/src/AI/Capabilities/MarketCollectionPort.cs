/*
 * Exposes a fixed catalogue of market collections (A-share boards, index series and sector index
 * blocks) and fetches their members. ListCollections filters the static Definitions table by
 * category. QueryAsync and GetAllMembersAsync look up a definition by key and ask
 * BlockSecurityRequestManager for that block's securities. QueryAsync fetches one sorted page,
 * while GetAllMembersAsync fetches the whole block ordered by code. Invalid arguments, unknown
 * keys or sort fields, and a null backend response all produce null rather than an exception. The
 * exceptions to this are cancellation and page-offset overflow.
 */
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

public sealed class MarketCollectionPort : IMarketCollectionPort
{
    /// <summary>
    /// These are the public sort names advertised in every descriptor. TryResolveSortField
    /// lowercases its input, so "changePercent" matches its "changepercent" case.
    /// </summary>
    private static readonly IReadOnlyList<string> SupportedSortFields =
    [
        "code",
        "changePercent",
        "volume",
        "amount"
    ];

    /// <summary>
    /// Holds thirteen entries. Key is the lookup id, Category is what ListCollections filters on,
    /// and Block is what gets passed to the block request.
    /// </summary>
    private static readonly CollectionDefinition[] Definitions =
    [
        new("cn.stock.a.all", "沪深 A 股", "stock", "security", Blocks.sh_sz_a),
        new("cn.stock.a.shanghai", "沪市 A 股", "stock", "security", Blocks.sh_a),
        new("cn.stock.a.shenzhen", "深市 A 股", "stock", "security", Blocks.sz_a),
        new("cn.stock.a.chinext", "创业板", "stock", "security", Blocks.cyb),
        new("cn.stock.risk-warning", "风险警示", "stock", "security", Blocks.sh_t),
        new("cn.stock.delisting", "退市整理", "stock", "security", Blocks.sz_t),
        new("cn.index.all", "沪深指数", "index", "index", Blocks.sh_sz_index),
        new("cn.index.shanghai-series", "上证系列指数", "index", "index", Blocks.shxl_index),
        new("cn.index.csi-series", "中证系列指数", "index", "index", Blocks.zzxl_index),
        new("cn.index.shenzhen-series", "深证系列指数", "index", "index", Blocks.szxl_index),
        new("cn.sector.industry-index", "行业指数", "sectorIndex", "index", Blocks.hy_index_bk),
        new("cn.sector.concept-index", "概念指数", "sectorIndex", "index", Blocks.gn_index_bk),
        new("cn.sector.region-index", "地域指数", "sectorIndex", "index", Blocks.dy_index_bk)
    ];

    /// <summary>
    /// A null or blank category returns every definition. Otherwise the trimmed value is compared
    /// with each Category, ignoring case.
    /// </summary>
    public IReadOnlyList<MarketCollectionDescriptorSnapshot> ListCollections(string? category = null)
    {
        var normalizedCategory = string.IsNullOrWhiteSpace(category) ? null : category.Trim();
        return Definitions
               .Where(item => normalizedCategory is null ||
                              string.Equals(item.Category, normalizedCategory, StringComparison.OrdinalIgnoreCase))
               .Select(ToSnapshot)
               .ToArray();
    }

    public async Task<MarketCollectionPageSnapshot?> QueryAsync(string collectionKey, int page, int pageSize, string? sortBy, bool ascending,
                                                                CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Pages are 1-based, and page size is limited to 1 through 100 items.
        if (page < 1 || pageSize < 1 || pageSize > 100)
            return null;

        var definition = FindDefinition(collectionKey);
        if (definition is null || TryResolveSortField(sortBy, out var sortField) == false)
            return null;

        // Computes the zero-based start offset; for example, page 3 with pageSize 20 starts at 40.
        // The checked block throws OverflowException instead of wrapping when the page number is
        // very large.
        var index = checked((page - 1) * pageSize);
        var ret = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(definition.Block,
                                                                                new SortArgs(index, pageSize, ascending ? SortOrder.Ascending : SortOrder.Descending, sortField),
                                                                                null)
                                                   .ConfigureAwait(false);
        // Cancellation is checked again after the await, so a result that arrives after
        // cancellation is discarded by throwing.
        cancellationToken.ThrowIfCancellationRequested();
        if (ret is null)
            return null;

        // A negative total is clamped to 0, and a null security list becomes an empty array.
        return new MarketCollectionPageSnapshot(ToSnapshot(definition),
                                                page,
                                                pageSize,
                                                Math.Max(0, ret.total),
                                                ret.securities?.ToArray() ?? Array.Empty<Security>());
    }

    public async Task<MarketCollectionMembersSnapshot?> GetAllMembersAsync(string collectionKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var definition = FindDefinition(collectionKey);
        if (definition is null)
            return null;

        // Unlike the paged query, this passes offset 0 and count 0, ascending by full code.
        var ret = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(definition.Block,
                                                                               new SortArgs(0, 0, SortOrder.Ascending, QuoteFields.full_code),
                                                                               null)
                                                  .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (ret is null)
            return null;

        var securities = ret.securities?.ToArray() ?? Array.Empty<Security>();
        // The reported count is the larger of the clamped total and the number of securities
        // returned. For example, a total of -1 with 50 securities reports 50.
        return new MarketCollectionMembersSnapshot(ToSnapshot(definition),
                                                   Math.Max(Math.Max(0, ret.total), securities.Length),
                                                   securities);
    }

    private static MarketCollectionDescriptorSnapshot ToSnapshot(CollectionDefinition definition)
    {
        return new MarketCollectionDescriptorSnapshot(definition.Key,
                                                      definition.Name,
                                                      definition.Category,
                                                      definition.InstrumentType,
                                                      SupportedSortFields);
    }

    /// <summary>
    /// Trims the key and compares it ignoring case. A null key matches nothing, so callers get
    /// null.
    /// </summary>
    private static CollectionDefinition? FindDefinition(string collectionKey)
    {
        return Definitions.FirstOrDefault(item => string.Equals(item.Key, collectionKey?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps one of four sort names to its quote field. Anything else, including null or empty
    /// input, returns false, which makes QueryAsync return null.
    /// </summary>
    private static bool TryResolveSortField(string? sortBy, out QuoteField? field)
    {
        field = (sortBy ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "code" => QuoteFields.full_code,
            "changepercent" => QuoteFields.rise_percentage_byPreClose,
            "volume" => QuoteFields.transaction_volume,
            "amount" => QuoteFields.transaction_amount,
            _ => null
        };

        return field is not null;
    }

    /// <summary>
    /// Holds the key, display name, category, instrument type and block for one collection.
    /// </summary>
    private sealed record CollectionDefinition(string Key, string Name, string Category, string InstrumentType, Block Block);
}
