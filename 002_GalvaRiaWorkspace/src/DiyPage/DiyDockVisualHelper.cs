/*
 * Applies and removes the docking hint visuals: a brand-colored, thinner line inside a splitter
 * handle, a preview overlay on a panel, and a borderless, transparent, topmost ghost window for
 * the dragged widget. Callers own the lists and splitter reference that record what is hinted, and
 * ClearHints uses them to restore defaults and empty them. Brushes are bound by resource key
 * through DynamicResourceExtension, so they follow resource changes rather than being fixed at
 * assignment time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System.Collections.Generic;

namespace GalvaRia.Workspace.DiyPage;

internal static class DiyDockVisualHelper
{
    /// <summary>
    /// A splitter line is 4 thick normally and 2 while it previews a dock.
    /// </summary>
    private const double SplitterNormalThickness = 4;
    private const double SplitterDockPreviewThickness = 2;

    public const double DragGhostWindowWidth = 140;
    public const double DragGhostWindowHeight = 100;

    public static void ClearHints(
        List<Border> hintedBorders,
        List<DockPreviewOverlay> hintedOverlays,
        ref Border? hintedSplitter)
    {
        foreach (var hintedBorder in hintedBorders)
        {
            // Each recorded border returns to the Brush.Border04 resource and a 1-pixel thickness.
            hintedBorder.Bind(
                Border.BorderBrushProperty,
                new DynamicResourceExtension("Brush.Border04"));
            hintedBorder.BorderThickness = new Thickness(1);
        }

        hintedBorders.Clear();

        foreach (var overlay in hintedOverlays)
        {
            overlay.IsVisible = false;
            overlay.Clear();
        }

        hintedOverlays.Clear();

        if (hintedSplitter != null)
        {
            // The reference is set to null, so a second ClearHints leaves the splitter untouched.
            SetSplitterVisualBrush(hintedSplitter, "Brush.Transparent");
            SetSplitterVisualThickness(hintedSplitter, SplitterNormalThickness);
            hintedSplitter = null;
        }
    }

    public static void ApplySplitterHint(Border handle, ref Border? hintedSplitter)
    {
        // Only one splitter is tracked, so the caller must clear the previous splitter first, as
        // ResetHints does.
        hintedSplitter = handle;
        SetSplitterVisualBrush(handle, "Brush.SurfaceBrand");
        SetSplitterVisualThickness(handle, SplitterDockPreviewThickness);
    }

    private static void SetSplitterVisualBrush(Border handle, string brushKey)
    {
        // Only the child line takes the brush. The handle itself is always bound transparent, so
        // just the line is visible.
        if (handle.Child is Border visualLine)
        {
            visualLine.Bind(
                Border.BackgroundProperty,
                new DynamicResourceExtension(brushKey));
        }

        handle.Bind(
            Border.BackgroundProperty,
            new DynamicResourceExtension("Brush.Transparent"));
    }

    private static void SetSplitterVisualThickness(Border handle, double thickness)
    {
        if (handle.Child is not Border visualLine)
        {
            return;
        }

        // Width is checked first, so a line with both sizes set only changes its Width. A line
        // with neither size set, meaning both are NaN, stays as it is.
        if (!double.IsNaN(visualLine.Width))
        {
            visualLine.Width = thickness;
            return;
        }

        if (!double.IsNaN(visualLine.Height))
        {
            visualLine.Height = thickness;
        }
    }

    public static void ApplyPanelDockHint(
        Border border,
        DockPreviewOverlay? overlay,
        DockPosition dockPosition,
        Rect previewBounds,
        DockPreviewShape previewShape,
        List<Border> hintedBorders,
        List<DockPreviewOverlay> hintedOverlays,
        bool isBlockedCenterMerge = false,
        bool isEmptyTarget = false)
    {
        // Without an overlay nothing is shown or recorded.
        if (overlay == null)
        {
            return;
        }

        overlay.UpdatePreview(
            dockPosition,
            previewBounds,
            previewShape,
            isBlockedCenterMerge,
            isEmptyTarget);
        overlay.IsVisible = true;
        // Recorded so that ClearHints can hide and clear the overlay later.
        hintedOverlays.Add(overlay);
    }

    public static Window CreateDragGhostWindow(string widgetKey)
    {
        var ghost = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = DiyDragGhostLayer.BuildStandaloneGhostCard(widgetKey),
        };

        return new Window
        {
            Width = DragGhostWindowWidth,
            Height = DragGhostWindowHeight,
            CanResize = false,
            WindowDecorations = WindowDecorations.None,
            ShowInTaskbar = false,
            Topmost = true,
            IsHitTestVisible = false,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            Background = Brushes.Transparent,
            Content = ghost,
        };
    }

    public static PixelPoint ResolveDragGhostPosition(PixelPoint cursorScreenPoint)
    {
        // Centers the 140x100 ghost window on the cursor: a cursor at (500,400) places the window
        // at (430,350).
        return new PixelPoint(
            cursorScreenPoint.X - (int)(DragGhostWindowWidth / 2),
            cursorScreenPoint.Y - (int)(DragGhostWindowHeight / 2));
    }
}
