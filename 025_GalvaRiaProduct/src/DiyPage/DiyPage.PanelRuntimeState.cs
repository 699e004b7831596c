/*
 * Holds the controls of one assembled panel container for later updates. Only Header and Content
 * can be replaced; Border, Grid, Overlay and Tab are fixed at construction.
 */
using Avalonia.Controls;

namespace GalvaRia.Product.DiyPage;

/// <summary>面板容器运行时状态：持有 Border/Grid/Header/Content/Overlay 引用，支持后续替换。</summary>
internal sealed class DiyPagePanelRuntimeState {
    public DiyPagePanelRuntimeState(
        Border border,
        Grid grid,
        Control header,
        Control content,
        DockPreviewOverlay overlay,
        DiyPageTabData tab) {
        Border = border;
        Grid = grid;
        Header = header;
        Content = content;
        Overlay = overlay;
        Tab = tab;
    }

    public Border Border { get; }
    public Grid Grid { get; }
    public Control Header { get; private set; }
    public Control Content { get; private set; }
    public DockPreviewOverlay Overlay { get; }
    public DiyPageTabData Tab { get; }

    /// <summary>
    /// Only the stored reference changes; Grid.Children is not touched, so the caller must swap the
    /// control in the grid itself.
    /// </summary>
    public void UpdateHeader(Control header) => Header = header;
    public void UpdateContent(Control content) => Content = content;
}
