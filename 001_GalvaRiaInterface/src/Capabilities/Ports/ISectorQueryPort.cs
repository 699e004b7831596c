/*
 * Interface for read-only sector queries: listing categories in a taxonomy filtered by keyword,
 * stock industry valuations, paged constituents of a named sector, and the sectors a given
 * security belongs to.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface ISectorQueryPort
{
    Task<IReadOnlyList<SectorCategorySnapshot>> ListCategoriesAsync(
        string taxonomy,
        string keyword,
        CancellationToken cancellationToken = default);

    Task<SectorValuationCollectionSnapshot> GetStockIndustryValuationsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The constituent list is paged by an offset and a page size rather than by a cursor.
    /// </summary>
    Task<SectorConstituentPageSnapshot> GetConstituentsAsync(
        string sectorName,
        string taxonomy,
        int offset,
        int pageSize,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SectorMembershipSnapshot>> GetMembershipAsync(
        Security security,
        CancellationToken cancellationToken = default);
}
