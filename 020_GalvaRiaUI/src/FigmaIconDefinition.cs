namespace GalvaRia.UI;

/// <summary>
/// Source metadata for a Figma component and its renderable StreamGeometry resource.
/// </summary>
/// <param name="ResourceKey">StreamGeometry resource key.</param>
/// <param name="FigmaName">Maintained Figma component name.</param>
/// <param name="NodeId">Figma component node ID.</param>
/// <param name="PageNodeId">Top-level page node containing the component.</param>
/// <param name="FileKey">Figma file key.</param>
/// <param name="Size">Nominal icon size in device-independent pixels.</param>
/// <param name="IsSingleColor">True when the path uses the single-color themed brush.</param>
public sealed record FigmaIconDefinition(
    string ResourceKey,
    string FigmaName,
    string NodeId,
    string PageNodeId,
    string FileKey,
    double Size,
    bool IsSingleColor,
    double FrameSize = 0.0);
