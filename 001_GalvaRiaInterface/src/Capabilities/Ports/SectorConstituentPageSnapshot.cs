using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>分页证券快照。</summary>
public sealed record SectorConstituentPageSnapshot(
    int TotalCount,
    IReadOnlyList<MarketSecuritySnapshot> Items);
