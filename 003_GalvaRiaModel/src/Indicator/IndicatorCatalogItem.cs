/*
 * Immutable catalog entry for one indicator: its identity, category, origin and kind, plus flags
 * and metadata for its install, edit, sync and upload state.
 */
namespace GalvaRia.Model.Indicator;

/// <summary>
/// Only the first six values must be passed; the rest default to false, empty strings, zero or
/// Unknown, except IsInstalled, which defaults to true.
/// </summary>
public sealed record IndicatorCatalogItem(
    string IndicatorId,
    string Name,
    string Category,
    bool IsMain,
    IndicatorCatalogSource Source,
    IndicatorCatalogKind Kind,
    bool IsFavorite = false,
    bool IsInstalled = true,
    bool IsEditable = false,
    bool IsLocked = false,
    bool IsDraft = false,
    string Description = "",
    bool IsCloudSynced = false,
    IndicatorCatalogModelState ModelState = IndicatorCatalogModelState.Unknown,
    string IndicatorType = "",
    int Version = 0,
    string SourceCodeLanguage = "",
    bool IsRemoteCatalog = false,
    bool IsUploadedToSquare = false);
