/*
 * Lists market collection descriptors, optionally filtered by category. It can then page through
 * one collection by key with a sort column and direction, or fetch all of its members in one call.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMarketCollectionPort
{
    IReadOnlyList<MarketCollectionDescriptorSnapshot> ListCollections(string? category = null);

    Task<MarketCollectionPageSnapshot> QueryAsync(
        string collectionKey,
        int page,
        int pageSize,
        string sortBy,
        bool ascending,
        CancellationToken cancellationToken = default);

    Task<MarketCollectionMembersSnapshot> GetAllMembersAsync(
        string collectionKey,
        CancellationToken cancellationToken = default);
}
