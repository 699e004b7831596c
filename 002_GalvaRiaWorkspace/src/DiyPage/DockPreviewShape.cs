namespace GalvaRia.Workspace.DiyPage;
public enum DockPreviewShape
{
    /// <summary>
    /// Default is zero and has no stated size; top/bottom previews swap the 0.9 and 0.45 factors of
    /// left/right ones.
    /// </summary>
    Default,

    /// <summary>
    /// Requested tab: centered preview for a stack header.
    /// </summary>
    HeaderCenter,

    /// <summary>
    /// Requested tab: 0.9 by 0.45 preview for the content-area top edge.
    /// </summary>
    ContentTop,

    /// <summary>
    /// Requested tab: 0.9 by 0.45 preview for the content-area bottom edge.
    /// </summary>
    ContentBottom,

    /// <summary>
    /// Requested tab: 0.45 by 0.9 preview for the content-area left edge.
    /// </summary>
    ContentLeft,

    /// <summary>
    /// Requested tab: 0.45 by 0.9 preview for the content-area right edge.
    /// </summary>
    ContentRight
}
