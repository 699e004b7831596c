/*
 * Immutable description of a chosen panel dock target: node, zone, owning tab, preview shape and
 * preview screen bounds.
 */
using Avalonia;
using GalvaRia.Model;

namespace GalvaRia.Workspace.DiyPage;

internal sealed record DiyDockPanelTarget(
    DiyLayoutNode Node,
    DockPosition Position,
    DiyPageTabData Tab,
    DockPreviewShape PreviewShape,
    Rect PreviewScreenBounds);
