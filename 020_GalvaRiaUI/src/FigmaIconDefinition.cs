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
    double FrameSize = 0.0)
{
    /// <summary>
    /// Catalog form: <paramref name="rawSize"/> is the frame size and <paramref name="recolorable"/>
    /// tells whether the single-color themed brush applies.
    /// </summary>
    public FigmaIconDefinition(
        string resourceKey,
        string figmaName,
        string nodeId,
        string pageNodeId,
        string fileKey,
        double size,
        double rawSize,
        bool recolorable = true)
        : this(resourceKey, figmaName, nodeId, pageNodeId, fileKey, size, recolorable, rawSize)
    {
    }
}
