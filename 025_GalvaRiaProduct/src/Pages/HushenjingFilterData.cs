/*
 * Builds the filter options of the Hushenjing list and resolves each option to its set of member
 * securities. CatalogAsync makes the options from the fixed index-stock blocks, or from a
 * taxonomy's sector categories that have an index security. MembersAsync first takes explicit
 * members, then a block, then the item's index. Block reads page through MarketBoardProbe via
 * HushenjingListModel.ReadCatalogAsync. Settle then turns the outcome into a list or an exception,
 * so an incomplete read never comes back as a member set.
 */
using GalvaRia.Model;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using System.Threading;

namespace GalvaRia.Product.Pages;

internal static class HushenjingFilterData
{
    public static async Task<IReadOnlyList<HushenjingFilterItem>> CatalogAsync(HushenjingFilter filter)
    {
        // With no taxonomy, each fixed index-stock block becomes an item that carries its block
        // and no index security.
        if (filter.Taxonomy is null) return Blocks.index_stocks_list.Select(block => new HushenjingFilterItem(block.name, null, block)).ToList();
        // Once a taxonomy is given, the sector service is required; if it is missing, this throws
        // rather than returning an empty list.
        var sectors = ServiceLocator.TryGetService<ISectorQueryPort>() ?? throw new InvalidOperationException("板块分类服务不可用");
        // Categories without an index security are dropped, because MembersAsync reads item.Index
        // for any item without a block; DistinctBy keeps the first category of each name.
        return (await sectors.ListCategoriesAsync(filter.Taxonomy, null))
            .Where(category => category.IndexSecurity is not null)
            .Select(category => new HushenjingFilterItem(category.Name, category.IndexSecurity, null))
            .DistinctBy(item => item.Name)
            .ToList();
    }

    /// <summary>
    /// Reads the whole board in the given sort order, asking for pageSize rows per probe at the
    /// begin offset the reader supplies.
    /// </summary>
    public static async Task<IReadOnlyList<Security>> BlockSecuritiesAsync(Block block, QuoteField field, SortOrder order, int pageSize = 2_000)
    {
        var (outcome, securities, complete) = await HushenjingListModel.ReadCatalogAsync((begin, count) =>
            MarketBoardProbe.RunAsync(block, count, field, order, begin), pageSize);
        return Settle(block.name, outcome, securities, complete);
    }

    public static async Task<IReadOnlySet<Security>> MembersAsync(IQuoteDataCore quote, HushenjingFilterItem item, CancellationToken cancellationToken = default)
    {
        if (item.Members is { } members) return new HashSet<Security>(members);
        var block = item.Block;
        if (block is not null)
        {
            // This one block id is read through the index constituent service instead of board
            // paging. Any reply count other than exactly 300 throws, so a short list is never
            // taken as the full set.
            if (block.id == 61322)
            {
                var constituents = await ServiceLocator.GetService<IStockIndexConstituentService>()
                    .GetConstituentsAsync(new Security(Markets.ShanghaiIndex, "1B0300"), cancellationToken);
                if (constituents.Count != 300) throw new InvalidOperationException("沪深300成分名单未完整返回，请重试");
                return new HashSet<Security>(constituents);
            }
            // Other blocks are paged in ascending full-code order with BlockPageSize rows per
            // request.
            var (outcome, securities, complete) = await HushenjingListModel.ReadCatalogAsync((begin, count) =>
                MarketBoardProbe.RunAsync(block, count, QuoteFields.full_code, SortOrder.Ascending, begin), BlockPageSize);
            return new HashSet<Security>(Settle(item.Name, outcome, securities, complete));
        }
        // An item without members or block must carry an index security; a null reply or a null
        // list throws with the item's name.
        var related = await quote.RequestRelatedSecuritiesV2(item.Index!, 0, 0, QuoteFields.full_code, SortOrder.Ascending);
        var loaded = related?.securities ?? throw new InvalidOperationException($"“{item.Name}”成分读取失败，请稍后重试");
        return new HashSet<Security>(loaded);
    }

    /// <summary>
    /// EmptyBoard yields an empty list, and HasData is returned only when the read is complete.
    /// Every other case throws, including HasData with complete false and Unavailable, TimedOut or
    /// Failed.
    /// </summary>
    private static IReadOnlyList<Security> Settle(string name, BoardProbeOutcome outcome, IReadOnlyList<Security> securities, bool complete) => outcome switch
    {
        BoardProbeOutcome.EmptyBoard => Array.Empty<Security>(),
        BoardProbeOutcome.HasData when complete => securities,
        _ => throw new InvalidOperationException($"“{name}”成分未能完整读取，请稍后重试")
    };

    private const int BlockPageSize = 2_000;
}

/// <summary>
/// One table of a list page: an optional block with its board type, the sort field and order, and
/// the column names.
/// </summary>
public sealed record HushenjingTableSpec(
    Block? Block,
    board_type BoardType,
    QuoteField SortField,
    SortOrder SortOrder,
    IReadOnlyList<string> Columns)
{
    /// <summary>
    /// False unless set in an object initializer.
    /// </summary>
    public bool UseLocalQuoteSnapshot { get; init; }
}

/// <summary>
/// A list page's layout with up to two tables and an optional reason text; each part is nullable.
/// </summary>
public sealed record HushenjingListSpec(
    HushenjingListLayout Layout,
    HushenjingTableSpec? Primary,
    HushenjingTableSpec? Secondary,
    string? UnavailableReason);
