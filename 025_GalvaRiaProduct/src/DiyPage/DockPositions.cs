/*
 * Dock target positions and preview shapes, plus panel capability flags. Each flag is a distinct
 * power of two, so several can be combined in one value.
 */
namespace GalvaRia.Product.DiyPage
{
    public enum DockPosition
    {
        None,
        Center,
        Top,
        Bottom,
        Left,
        Right
    }

    public enum DockPreviewShape
    {
        Default,
        HeaderCenter,
        ContentTop,
        ContentBottom,
        ContentLeft,
        ContentRight
    }

    [Flags]
    public enum PanelCapabilities
    {
        None = 0,
        SecuritySearch = 1 << 0,
        SecurityLinkage = 1 << 1,
        TimeLinkage = 1 << 2
    }
}
