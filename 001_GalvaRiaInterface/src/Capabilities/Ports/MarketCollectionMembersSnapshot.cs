using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>按当前页权威计数返回的证券集合成员。</summary>
public sealed record MarketCollectionMembersSnapshot(
    MarketCollectionDescriptorSnapshot Collection,
    int TotalCount,
    IReadOnlyList<Security> Securities);
