/*
 * Immutable record with value equality that carries a found flag, component counts, fallback depth
 * and detail text.
 */
namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed record TokenManifestSummary(
    bool Found,
    int ComponentCount,
    int LeafComponentCount,
    int MaxFallbackDepth,
    string Detail);
