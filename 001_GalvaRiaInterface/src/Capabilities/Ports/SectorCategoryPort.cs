/*
 * Immutable snapshots of sector categories with their variety codes, and of sector price-to-book
 * valuations gathered into a collection.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// BlockId and MemberCount may be null, and IndexSecurity is null unless the caller passes one.
/// </summary>
public sealed record SectorCategorySnapshot(
    string Taxonomy,
    string Name,
    int? BlockId,
    IReadOnlyList<string> VarietyCodes,
    int? MemberCount,
    Security? IndexSecurity = null);

public sealed record SectorValuationSnapshot(
    Security Security,
    string Name,
    double PriceToBookRatio);

public sealed record SectorValuationCollectionSnapshot(
    int CandidateIndustryCount,
    IReadOnlyList<SectorValuationSnapshot> Items);
