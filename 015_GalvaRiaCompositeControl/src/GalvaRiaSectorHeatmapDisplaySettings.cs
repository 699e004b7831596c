/*
 * Immutable record pairing a heatmap rise/fall mode with a revision.
 */
namespace GalvaRia.CompositeControl;

public sealed record GalvaRiaSectorHeatmapDisplaySettings(
    string RiseFallMode,
    long Revision);
