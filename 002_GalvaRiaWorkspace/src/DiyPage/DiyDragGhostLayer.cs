/*
 * Draws a tilted, non-interactive preview card that follows the pointer while a toolbox widget is
 * dragged. ShowAt builds a single ghost subtree through EnsureGhost on first use. It then swaps
 * the card's preview only when the widget key changes, recolors the card through ApplyState, and
 * centers it on the pointer. Hide conceals the ghost, and BuildStandaloneGhostCard reuses the same
 * BuildGhostParts factory to return a detached card. The four part fields are assigned together by
 * EnsureGhost and read by ShowAt and ApplyState.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.CompositeControl.ComponentLibrary;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 卡片拖拽幽灵层：用 Canvas.SetLeft/Top 跟随鼠标。仅负责 UI 渲染，不做任何父级查找。
/// </summary>
public sealed class DiyDragGhostLayer : Canvas
{
    private Border _ghost = null!;
    private Border _card = null!;
    private Border _plusBadge = null!;
    private FxTextBlock _plusBadgeText = null!;
    /// <summary>
    /// Null until the first ShowAt, so the first call always builds a preview.
    /// </summary>
    private string? _currentWidgetKey;

    private const double GhostTiltDegrees = -2.5;

    private const double GhostThumbnailWidth = 86;
    private const double GhostThumbnailHeight = 50;
    private const double GhostBorderThickness = 1;

    private const double GhostOpacity = 0.88;
    private const double InvalidGhostOpacity = 0.52;

    private const double GhostBadgeSize = 12;
    private const double GhostBadgeOffset = -5;
    private static readonly string GhostBadgeFontKey = FontKeys.Smallest;

    public DiyDragGhostLayer()
    {
        // With hit testing off, the layer does not take pointer events meant for the drop targets
        // beneath it.
        IsHitTestVisible = false;
        ZIndex = 1000;
    }

    /// <summary>
    /// 将幽灵卡片显示在屏幕坐标位置（鼠标中心对齐）。
    /// 首次调用时懒初始化内部子树；换组件时重建内容。
    /// </summary>
    public void ShowAt(string widgetKey, string displayName, PixelPoint screenPt, DiyDragGhostState state = DiyDragGhostState.Available)
    {
        EnsureGhost();

        // Rebuilds the preview only when the key changes, not on every pointer move.
        if (_card != null && widgetKey != _currentWidgetKey)
        {
            _currentWidgetKey = widgetKey;
            _card.Child = ToolboxWidgetPreviewFactory.Build(widgetKey, isDisabled: false);
        }

        ApplyState(state);

        // Measuring with unlimited space gives the ghost's natural size before any layout pass.
        // That lets it be centered even on its first appearance.
        _ghost.Measure(Size.Infinity);
        var sz = _ghost.DesiredSize;
        // Converts the screen pixel point into this canvas's coordinates. For example, with a
        // desired size of 86×50 and a local point of (200,100), the left edge lands at 157 and the
        // top at 75.
        var local = this.PointToClient(screenPt);
        _ghost.IsVisible = true;
        Canvas.SetLeft(_ghost, local.X - sz.Width / 2);
        Canvas.SetTop(_ghost, local.Y - sz.Height / 2);
    }

    public void Hide()
    {
        if (_ghost != null)
        {
            _ghost.IsVisible = false;
            // Restores full opacity so the dimming from an invalid state is not kept on the hidden
            // ghost.
            _ghost.Opacity = 1;
        }
    }

    private void ApplyState(DiyDragGhostState state)
    {
        // Returns without changes until EnsureGhost has created all four parts.
        if (_card == null || _plusBadge == null || _plusBadgeText == null || _ghost == null)
            return;

        var colorKey = state == DiyDragGhostState.Invalid
            ? "Brush.StatusError100"
            : "Brush.SurfaceBrand";

        // A dynamic resource binding lets the border track later changes to the themed brush.
        _card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(colorKey));
        _plusBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension(colorKey));
        _plusBadgeText.Text = state == DiyDragGhostState.Invalid ? "!" : "+";
        // Opacity compounds with the card's own 0.88, so an invalid card shows at about 0.52 ×
        // 0.88 ≈ 0.46, while the badge shows at 0.52.
        _ghost.Opacity = state == DiyDragGhostState.Invalid ? InvalidGhostOpacity : 1;
    }

    private void EnsureGhost()
    {
        if (_ghost != null) return;

        (_ghost, _card, _plusBadge, _plusBadgeText) = BuildGhostParts(null);
        // Starts hidden; ShowAt makes it visible once it has been positioned.
        _ghost.IsVisible = false;
        Children.Add(_ghost);
    }

    /// <summary>不挂入可视树的独立幽灵卡片。</summary>
    public static Avalonia.Controls.Control BuildStandaloneGhostCard(string widgetKey)
    {
        // Passing the key fills in the preview at once, and the returned ghost is not added to any
        // canvas.
        var (ghost, _, _, _) = BuildGhostParts(widgetKey);
        ghost.IsVisible = true;
        return ghost;
    }

    private static (Border ghost, Border card, Border plusBadge, FxTextBlock badgeText) BuildGhostParts(string? widgetKey)
    {
        // A fixed 86×50 thumbnail, tilted by -2.5 degrees and clipped so the preview cannot spill
        // past its rounded border.
        var card = new FxBorder
        {
            Width = GhostThumbnailWidth,
            Height = GhostThumbnailHeight,
            BorderThickness = new Thickness(GhostBorderThickness),
            ClipToBounds = true,
            RenderTransform = new RotateTransform(GhostTiltDegrees),
            Opacity = GhostOpacity
        };
        card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        card.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingXs,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingXs);
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceSecondary"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.SurfaceBrand"));
        card.BoxShadow = BuildGlowShadow();

        if (!string.IsNullOrEmpty(widgetKey))
            card.Child = ToolboxWidgetPreviewFactory.Build(widgetKey, isDisabled: false);

        var badgeText = new FxTextBlock
        {
            Text = "+",
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, -1, 0, 0)
        };
        badgeText.SetFontSizeKey(GhostBadgeFontKey);

        // A 12-pixel circle whose -5 margins push it 5 pixels past the card's top-right corner. It
        // shares the grid cell with the card.
        var badge = new FxBorder
        {
            Width = GhostBadgeSize,
            Height = GhostBadgeSize,
            CornerRadius = new CornerRadius(GhostBadgeSize / 2),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, GhostBadgeOffset, GhostBadgeOffset, 0),
            Child = badgeText
        };
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceBrand"));

        var layout = new FxGrid();
        layout.Children.Add(card);
        layout.Children.Add(badge);

        // The transparent outer border is the element that Canvas.SetLeft/Top position.
        var ghost = new Border
        {
            Background = Brushes.Transparent,
            Child      = layout,
            IsHitTestVisible = false,
        };
        return (ghost, card, badge, badgeText);
    }

    private static BoxShadows BuildGlowShadow()
    {
        // The brand color is read once, when the parts are built. It falls back to a fixed blue
        // when the brush is missing or not solid.
        var brandColor = (Themes.Brushes["Brush.SurfaceBrand"] as Avalonia.Media.ISolidColorBrush)?.Color
            ?? Avalonia.Media.Color.FromArgb(255, 52, 120, 246);

        var glow = new BoxShadow
        {
            OffsetX = 0,
            OffsetY = 8,
            Blur = 18,
            Spread = -8,
            Color = Avalonia.Media.Color.FromArgb(48, brandColor.R, brandColor.G, brandColor.B)
        };

        var contact = new BoxShadow
        {
            OffsetX = 0,
            OffsetY = 2,
            Blur = 8,
            Spread = 0,
            Color = Avalonia.Media.Color.FromArgb(82, 0, 0, 0)
        };

        // A faint brand glow, 8 pixels low and narrowed by a spread of -8, sits over a darker,
        // tighter black contact shadow.
        return new BoxShadows(glow, new[] { contact });
    }
}
