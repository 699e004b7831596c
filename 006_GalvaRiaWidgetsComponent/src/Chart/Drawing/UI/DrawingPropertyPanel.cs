/*
 * Shows a floating toolbar on a Canvas overlay that edits the style of one selected chart drawing.
 * Bind or RefreshBoundItem sets the single bound DrawingItem, and every control reads that item's
 * Style fields and writes them back in place. Each change runs RefreshVisualState and then raises
 * StyleChanged with the item. PlaceInOverlay remembers a reference point and moves the panel to
 * the bottom-right corner, or to the bottom-left when that point lies near the bottom-right.
 * Dragging the handle sets HasUserMoved, after which EnsureVisibleInOverlay only clamps the panel
 * to the canvas. Popups are closed against each other and opened on the next dispatcher turn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;
using Border = GalvaRia.UI.FxBorder;
using ListBox = GalvaRia.UI.FxListBox;
using StackPanel = GalvaRia.UI.FxStackPanel;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

/// <summary>
/// The panel is itself the rounded, shadowed border, and it starts hidden. Its single child is a
/// grid holding the horizontal button row and both popups. Canvas.Left and Canvas.Top on the panel
/// are its only position state.
/// </summary>
internal sealed class DrawingPropertyPanel : Border
{
    /// <summary>
    /// Minimum gap kept between the panel and every canvas edge by MoveWithinOverlayBounds. Its
    /// negative is also the popups' horizontal offset.
    /// </summary>
    private const double PanelEdgeMargin = 4;
    /// <summary>
    /// Gap from the canvas right and bottom edges used when the panel is placed automatically.
    /// </summary>
    private const double PreferredCornerInset = 12;
    /// <summary>
    /// Extra margin added on each side of the preferred corner rectangle. A drawing reference point
    /// inside this enlarged area pushes the panel to the left corner.
    /// </summary>
    private const double DrawingAvoidancePadding = 48;
    /// <summary>
    /// Floors for the measured panel size, so placement math still has a usable size when the
    /// measured size is smaller.
    /// </summary>
    private const double MinimumPanelWidth = 150;
    private const double MinimumPanelHeight = 28;
    /// <summary>
    /// Each button has a 38 px square hit area. The 29 px square inside it is the visible hover or
    /// active surface.
    /// </summary>
    private const double ActionButtonSide = 38;
    private const double ActionVisualSide = 29;
    private const double ToolbarIconSide = 20;
    private const double ColorStripWidth = 19;
    private const double ColorStripHeight = 3;
    private const double DragHandleWidth = 24;
    private const double DragHandleCanvasWidth = 9;
    private const double DragHandleCanvasHeight = 15;
    private const double DragHandleDotSide = 2;
    private const double LineStylePreviewHeight = 9;
    private const double StyleSeparatorHeight = 17;
    private const double StyleSeparatorHostWidth = 8;
    private const double FontSizePreviewWidth = 22;

    /// <summary>
    /// Passed to every popup's ShouldUseOverlayLayer in CreatePopup.
    /// </summary>
    private const bool ToolbarPopupUsesOverlayLayer = false;

    private readonly GalvaRiaIcon _primaryColorIcon = new GalvaRiaIcon(FigmaIconKeys.DrawLinePropertyStroke24);
    private readonly GalvaRiaIcon _backgroundColorIcon = new GalvaRiaIcon(FigmaIconKeys.DrawLinePropertyFill24);
    private readonly GalvaRiaIcon _textColorIcon = new GalvaRiaIcon(FigmaIconKeys.DrawLinePropertyText24);
    /// <summary>
    /// The thin strips under the three color icons show the current colour and opacity of each
    /// property.
    /// </summary>
    private readonly Border _primaryColorStrip = new();
    private readonly Border _backgroundColorStrip = new();
    private readonly Border _textColorStrip = new();
    /// <summary>
    /// Created in the constructor before BuildContent, because BuildContent adds these controls to
    /// the button row.
    /// </summary>
    private readonly Control _colorSelector;
    private readonly Control _backgroundColorSelector;
    private readonly Control _textColorSelector;
    private readonly Border _lineStylePreview = new();
    private readonly FxTextBlock _fontSizePreview = new();
    private readonly GalvaRiaIcon _lockIcon = new(FigmaIconKeys.StatusUnlocked24);
    /// <summary>
    /// Captured through WrapButton's callback, so RefreshVisualState can repaint the lock button
    /// when the item's lock state changes from outside a click.
    /// </summary>
    private Border? _lockButtonSurface;
    private Border? _lockButtonHoverOverlay;
    private readonly Popup _lineStylePopup;
    private readonly Popup _fontSizePopup;
    private Border? _lineStyleButton;
    private Border? _fontSizeButton;
    private Border? _styleSeparator;
    private StackPanel? _contentPanel;
    /// <summary>
    /// The first Canvas parent found is cached and never cleared.
    /// </summary>
    private Canvas? _overlayCanvas;
    private DrawingItem? _item;
    /// <summary>
    /// Stored by PlaceInOverlay, so EnsureVisibleInOverlay can recompute the corner after the
    /// canvas or panel size changes.
    /// </summary>
    private Point? _drawingReferencePoint;
    /// <summary>
    /// Drag state is recorded on press: the pointer position in canvas coordinates and the panel's
    /// Left and Top at that moment.
    /// </summary>
    private bool _isDragging;
    private Point _dragStartPoint;
    private double _dragStartLeft;
    private double _dragStartTop;

    public DrawingPropertyPanel()
    {
        IsVisible = false;
        ClipToBounds = true;
        this.SetBackgroundKey("Brush.SurfaceTertiary");
        this.SetBorderBrushKey("Brush.Divider12");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        this.SetShadowMetrics("ShadowMdColor", ComponentMetricKeys.ShadowMdOffsetY, ComponentMetricKeys.ShadowMdBlur);
        Padding = new Thickness(0);

        // The getter lambdas fall back to fixed keys and an opacity of 1 when no item is bound, so
        // the selectors can be built before any Bind call.
        _colorSelector = CreateColorSelector(_primaryColorIcon, _primaryColorStrip, "边框颜色", () => _item is null ? "Brush.DataTrendLine" : GetActiveColorKey(), () => _item is null ? 1 : GetActiveOpacity(), ApplyPrimaryColorSelection);
        _backgroundColorSelector = CreateColorSelector(_backgroundColorIcon, _backgroundColorStrip, "背景颜色", () => _item?.Style.BackgroundColor ?? "Brush.DataTrendLine", () => _item?.Style.BackgroundOpacity ?? 1, ApplyBackgroundColorSelection);
        _textColorSelector = CreateColorSelector(_textColorIcon, _textColorStrip, "文本颜色", () => _item?.Style.TextColor ?? _item?.Style.LineColor ?? "Brush.TextPrimary", () => _item?.Style.TextOpacity ?? _item?.Style.LineOpacity ?? 1, ApplyTextColorSelection);
        // Both popups must exist before BuildContent, which sets their PlacementTarget and adds
        // them to the host grid.
        _lineStylePopup = CreatePopup();
        _fontSizePopup = CreatePopup();

        Child = BuildContent();
    }

    public event Action? DeleteRequested;
    public event Action<DrawingItem, bool>? StyleChanged;
    /// <summary>
    /// The item currently edited, or null while the panel is hidden.
    /// </summary>
    public DrawingItem? BoundItem => _item;

    /// <summary>面板被用户拖拽过则为 true，此时 EnsureVisibleInOverlay 只做边界钳位，不自动归位。</summary>
    public bool HasUserMoved { get; private set; }

    /// <summary>点击“设置”时发出，携带当前图形和悬停的锚点索引。</summary>
    public event Action<DrawingItem, int>? SettingsRequested;

    /// <summary>
    /// Wraps a factory colour/opacity item in a fixed 38 px square. A pick is ignored while no item
    /// is bound or when the colour string is blank. Otherwise it goes to applySelection, which
    /// writes into the Style, and then the toolbar refreshes and raises StyleChanged.
    /// </summary>
    private Control CreateColorSelector(GalvaRiaIcon icon, Border colorStrip, string tooltip, Func<string> getColor, Func<double> getOpacity, Action<string, double> applySelection)
    {
        var selector = SettingsControlFactory.CreateColorOpacitySettingItem(getColor, getOpacity, (color, opacity) =>
        {
            if (_item is null || string.IsNullOrWhiteSpace(color))
            {
                return;
            }

            applySelection(color, opacity);
            RefreshVisualState();
            StyleChanged?.Invoke(_item, true);
        }, false);
        // Width, Min and Max are all pinned, so the selector cannot stretch or shrink inside the
        // horizontal stack.
        selector.Width = ActionButtonSide;
        selector.Height = ActionButtonSide;
        selector.MinWidth = ActionButtonSide;
        selector.MinHeight = ActionButtonSide;
        selector.MaxWidth = ActionButtonSide;
        selector.MaxHeight = ActionButtonSide;

        var hoverSurface = CreateColorSelectorContent(icon, colorStrip);
        // The custom icon surface replaces the selector's content only when the factory returns a
        // Border. Any other control keeps its own content.
        if (selector is Border selectorBorder)
        {
            selectorBorder.Padding = new Thickness(0);
            selectorBorder.Child = hoverSurface;
        }

        // Hover is shown on the inner 29 px surface, not on the 38 px selector.
        selector.PointerEntered += (_, _) => hoverSurface.SetBackgroundKey("Brush.SurfaceHover");
        selector.PointerExited += (_, _) => hoverSurface.SetBackgroundKey("Brush.Transparent");
        ToolTip.SetTip(selector, tooltip);
        return selector;
    }

    /// <summary>
    /// Builds the 29 px visual square: a 20 px icon with the colour strip overlaid on the same grid
    /// cell. The strip's -3 bottom margin and the unclipped host let it sit slightly below the
    /// icon. Neither element takes hit tests, so clicks reach the selector.
    /// </summary>
    private static Border CreateColorSelectorContent(GalvaRiaIcon icon, Border colorStrip)
    {
        icon.SizePattern = IconSizePattern.Standard;
        icon.Width = ToolbarIconSide;
        icon.Height = ToolbarIconSide;
        icon.FillColorKey = "Brush.IconSecondary";
        icon.HoverFillResourceKey = "Brush.IconActive";
        icon.IsHitTestVisible = false;

        colorStrip.Width = ColorStripWidth;
        colorStrip.Height = ColorStripHeight;
        colorStrip.Margin = new Thickness(0, 0, 0, -3);
        colorStrip.HorizontalAlignment = HorizontalAlignment.Center;
        colorStrip.VerticalAlignment = VerticalAlignment.Bottom;
        colorStrip.IsHitTestVisible = false;
        colorStrip.SetBackgroundKey("Brush.Transparent");

        var iconHost = new FxGrid
        {
            Width = ToolbarIconSide,
            Height = ToolbarIconSide,
            ClipToBounds = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconHost.Children.Add(icon);
        iconHost.Children.Add(colorStrip);

        var surface = new Border
        {
            Width = ActionVisualSide,
            Height = ActionVisualSide,
            BorderThickness = new Thickness(0),
            Child = iconHost,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        surface.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        surface.SetBackgroundKey("Brush.Transparent");
        return surface;
    }

    /// <summary>
    /// Binding closes all popups every time, even when the same item is bound again. Passing null
    /// hides the panel and also closes any open tooltips.
    /// </summary>
    public void Bind(DrawingItem? item)
    {
        _item = item;
        IsVisible = item is not null;
        ClosePopups();
        if (item is null)
        {
            DismissTooltips();
            return;
        }

        RefreshVisualState();
    }

    /// <summary>
    /// Does nothing until the panel's visual parent is a Canvas. Canvas.GetLeft returns NaN while
    /// no position is set, and MoveWithinOverlayBounds turns NaN into the edge margin.
    /// </summary>
    public void EnsureVisibleInOverlay()
    {
        var overlayCanvas = GetOverlayCanvas();
        if (overlayCanvas is null)
        {
            return;
        }

        var (panelWidth, panelHeight) = ResolvePanelSize();
        // Auto placement applies only while the user has not dragged the panel and a reference
        // point was stored earlier.
        if (!HasUserMoved && _drawingReferencePoint is { } cr)
        {
            PlaceAtPreferredCorner(overlayCanvas, cr, panelWidth, panelHeight);
        }
        else
        {
            MoveWithinOverlayBounds(overlayCanvas, Canvas.GetLeft(this), Canvas.GetTop(this), panelWidth, panelHeight);
        }
    }

    /// <summary>
    /// The reference point is stored only after a canvas is found. A call made before the panel is
    /// attached leaves no point behind, so EnsureVisibleInOverlay falls back to clamping.
    /// </summary>
    public void PlaceInOverlay(Point drawingReferencePoint)
    {
        var overlayCanvas = GetOverlayCanvas();
        if (overlayCanvas is null)
        {
            return;
        }

        _drawingReferencePoint = drawingReferencePoint;
        var (panelWidth, panelHeight) = ResolvePanelSize();
        PlaceAtPreferredCorner(overlayCanvas, drawingReferencePoint, panelWidth, panelHeight);
    }

    // 以属性栏及其弹出层判断指针命中：面板内部的按钮、色块和弹出层都属于同一个 UI 树，
    // 但不一定在同一水平线上。
    public bool ContainsPointer(PointerEventArgs e) =>
        IsVisible && (IsPointerInsideControl(e, this) ||
                      IsPointerInsidePopup(e, _lineStylePopup) ||
                      IsPointerInsidePopup(e, _fontSizePopup));

    /// <summary>
    /// Swaps in a new instance only when it has the same Id as the bound item. Other items, or
    /// calls made while nothing is bound, are ignored.
    /// </summary>
    public void RefreshBoundItem(DrawingItem item)
    {
        if (_item is not null && _item.Id == item.Id)
        {
            _item = item;
            RefreshVisualState();
        }
    }

    /// <summary>
    /// Closes the tooltip on the panel and on every control in its visual subtree.
    /// </summary>
    public void DismissTooltips()
    {
        DismissToolTip(this);
        foreach (var visual in this.GetVisualDescendants())
        {
            if (visual is Control control)
            {
                DismissToolTip(control);
            }
        }
    }

    private static void DismissToolTip(Control control) => ToolTip.SetIsOpen(control, false);

    /// <summary>
    /// Only a direct visual parent that is a Canvas counts. Any other parent yields null, and the
    /// placement and drag code then do nothing.
    /// </summary>
    private Canvas? GetOverlayCanvas()
    {
        if (_overlayCanvas is not null)
        {
            return _overlayCanvas;
        }

        if (this.GetVisualParent() is Canvas canvas)
        {
            _overlayCanvas = canvas;
            return canvas;
        }

        return null;
    }

    /// <summary>
    /// Button order from left to right: drag handle, primary, background and text colour, line
    /// style, separator, font size, settings, lock, delete. RefreshVisualState later hides slots
    /// per tool, but the order stays the same.
    /// </summary>
    private Control BuildContent()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        _contentPanel = panel;
        panel.Children.Add(CreateDragHandle());

        _lineStyleButton = CreateLineStyleButton();
        _fontSizeButton = CreateFontSizeButton();

        panel.Children.Add(_colorSelector);
        panel.Children.Add(_backgroundColorSelector);
        panel.Children.Add(_textColorSelector);
        panel.Children.Add(_lineStyleButton);
        _styleSeparator = CreateStyleSeparator();
        panel.Children.Add(_styleSeparator);
        panel.Children.Add(_fontSizeButton);
        // Settings passes the item together with its HoveredAnchorIndex taken at click time.
        panel.Children.Add(CreateIconButton(FigmaIconKeys.CommonSetting24, "设置", () =>
        {
            if (_item is not null)
            {
                SettingsRequested?.Invoke(_item, _item.HoveredAnchorIndex);
            }
        }));
        panel.Children.Add(CreateLockButton());
        panel.Children.Add(CreateIconButton(FigmaIconKeys.CommonDelete24, "删除", () => DeleteRequested?.Invoke()));

        // Each popup opens below its own button.
        _lineStylePopup.PlacementTarget = _lineStyleButton;
        _fontSizePopup.PlacementTarget = _fontSizeButton;

        // Putting the popups in the same grid as the button row makes them part of this panel's
        // tree.
        var host = new FxGrid();
        host.Children.Add(panel);
        host.Children.Add(_lineStylePopup);
        host.Children.Add(_fontSizePopup);
        return host;
    }

    /// <summary>
    /// A 24 by 38 transparent grab area. The transparent background makes the whole area
    /// hit-testable, not only the dots.
    /// </summary>
    private Control CreateDragHandle()
    {
        var handle = new Border
        {
            Width = DragHandleWidth,
            Height = ActionButtonSide,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        handle.SetBackgroundKey("Brush.Transparent");

        var dotCanvas = new Canvas
        {
            Width = DragHandleCanvasWidth,
            Height = DragHandleCanvasHeight
        };
        dotCanvas.Children.AddRange(CreateDragHandleDots());

        handle.Child = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                dotCanvas
            }
        };

        handle.PointerPressed += OnDragHandlePointerPressed;
        handle.PointerMoved += OnDragHandlePointerMoved;
        handle.PointerReleased += OnDragHandlePointerReleased;
        return handle;
    }

    /// <summary>
    /// Lays out a 2 by 3 grid of 2 px dots with a 4 px pitch. Columns sit at x = 1 and 5 and rows
    /// at y = 2, 6 and 10, so the last dot ends at (7, 12), inside the 9 by 15 canvas.
    /// </summary>
    private List<Control> CreateDragHandleDots()
    {
        var dots = new List<Control>();
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 2; column++)
            {
                var dot = new Border
                {
                    Width = DragHandleDotSide,
                    Height = DragHandleDotSide,
                    CornerRadius = new CornerRadius(1)
                };
                dot.SetBackgroundKey("Brush.IconSecondary");
                Canvas.SetLeft(dot, column * 4 + 1);
                Canvas.SetTop(dot, row * 4 + 2);
                dots.Add(dot);
            }
        }

        return dots;
    }

    /// <summary>
    /// Needs a Canvas parent. Capturing the pointer on the handle keeps move and release events
    /// coming when the pointer leaves the handle during the drag.
    /// </summary>
    private void OnDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control handle)
        {
            return;
        }

        var overlayCanvas = GetOverlayCanvas();
        if (overlayCanvas is null)
        {
            return;
        }

        _isDragging = true;
        // The start position is measured in canvas coordinates, so moving the panel does not shift
        // the frame of reference.
        _dragStartPoint = e.GetPosition(overlayCanvas);
        _dragStartLeft = Canvas.GetLeft(this);
        _dragStartTop = Canvas.GetTop(this);
        e.Pointer.Capture(handle);
        e.Handled = true;
    }

    private void OnDragHandlePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        var overlayCanvas = GetOverlayCanvas();
        if (overlayCanvas is null)
        {
            return;
        }

        // The offset is measured from the original press point rather than from the previous move.
        // For example, press at (100,50) with the panel at (200,300); the pointer now at (130,40)
        // targets (230,290) before clamping. Any move event during a drag sets HasUserMoved, even
        // one with zero offset.
        var position = e.GetPosition(overlayCanvas);
        var deltaX = position.X - _dragStartPoint.X;
        var deltaY = position.Y - _dragStartPoint.Y;
        var (panelWidth, panelHeight) = ResolvePanelSize();
        MoveWithinOverlayBounds(overlayCanvas, _dragStartLeft + deltaX, _dragStartTop + deltaY, panelWidth, panelHeight);
        HasUserMoved = true;  // 用户亲自拖过 → 之后的 EnsureVisibleInOverlay 不会自动归位
    }

    /// <summary>
    /// Release only ends a drag that this handle started, then frees the capture.
    /// </summary>
    private void OnDragHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        _isDragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Measures with unbounded space to get the panel's natural size, even before any layout pass,
    /// then applies the 150 by 28 floor.
    /// </summary>
    private (double Width, double Height) ResolvePanelSize()
    {
        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var panelWidth = Math.Max(MinimumPanelWidth, DesiredSize.Width);
        var panelHeight = Math.Max(MinimumPanelHeight, DesiredSize.Height);
        return (panelWidth, panelHeight);
    }

    /// <summary>
    /// Targets the bottom-right corner. Example: canvas 800x600 and panel 300x40 give left 488 and
    /// top 548; the avoidance rectangle spans x 440 to 836 and y 500 to 636. A reference point of
    /// (700,550) is inside it, so left becomes 12. A point of (300,550) is outside, so left stays
    /// 488. The top stays at the bottom target either way.
    /// </summary>
    private void PlaceAtPreferredCorner(Canvas canvas, Point drawingReferencePoint, double panelWidth, double panelHeight)
    {
        var rightTargetLeft = canvas.Bounds.Width - panelWidth - PreferredCornerInset;
        var bottomTargetTop = canvas.Bounds.Height - panelHeight - PreferredCornerInset;
        var avoidanceRect = new Rect(
            rightTargetLeft - DrawingAvoidancePadding,
            bottomTargetTop - DrawingAvoidancePadding,
            panelWidth + DrawingAvoidancePadding * 2,
            panelHeight + DrawingAvoidancePadding * 2);
        var panelLeft = avoidanceRect.Contains(drawingReferencePoint)
            ? PreferredCornerInset
            : rightTargetLeft;
        var panelTop = bottomTargetTop;

        MoveWithinOverlayBounds(canvas, panelLeft, panelTop, panelWidth, panelHeight);
    }

    /// <summary>
    /// Keeps the panel at least 4 px inside the canvas. The maximum is raised to at least the
    /// minimum so Math.Clamp always gets a valid range. Example: a 100 px wide canvas and a 150 px
    /// panel give 100-150-4 = -54, so maxX becomes 4 and the panel is pinned at left 4.
    /// </summary>
    private void MoveWithinOverlayBounds(Canvas canvas, double left, double top, double panelWidth, double panelHeight)
    {
        const double minX = PanelEdgeMargin;
        const double minY = PanelEdgeMargin;
        var maxX = Math.Max(minX, canvas.Bounds.Width - panelWidth - PanelEdgeMargin);
        var maxY = Math.Max(minY, canvas.Bounds.Height - panelHeight - PanelEdgeMargin);

        // A NaN position means no position has been set yet. It is treated as the top-left margin.
        var normalizedLeft = double.IsNaN(left) ? minX : left;
        var normalizedTop = double.IsNaN(top) ? minY : top;
        Canvas.SetLeft(this, Math.Clamp(normalizedLeft, minX, maxX));
        Canvas.SetTop(this, Math.Clamp(normalizedTop, minY, maxY));
    }

    /// <summary>
    /// The button content is a 20 by 9 preview. RefreshVisualState replaces its child with a new
    /// line preview on every refresh.
    /// </summary>
    private Border CreateLineStyleButton()
    {
        _lineStylePreview.Width = ToolbarIconSide;
        _lineStylePreview.Height = LineStylePreviewHeight;
        return WrapButton(_lineStylePreview, "边框", ToggleLineStylePopup);
    }

    /// <summary>
    /// A 1 px divider centred in an 8 px wide, 38 px tall host. RefreshVisualState shows it
    /// together with the line-style button.
    /// </summary>
    private static Border CreateStyleSeparator()
    {
        var line = new Border
        {
            Width = 1,
            Height = StyleSeparatorHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        line.SetBackgroundKey("Brush.Divider12");

        var host = new Border
        {
            Width = StyleSeparatorHostWidth,
            Height = ActionButtonSide,
            Child = line
        };
        host.SetBackgroundKey("Brush.Transparent");
        return host;
    }

    /// <summary>
    /// The button content is the current font size as text. RefreshVisualState sets that text.
    /// </summary>
    private Border CreateFontSizeButton()
    {
        _fontSizePreview.BindFontSize(FontKeys.Big);
        _fontSizePreview.SetForegroundKey("Brush.IconSecondary");
        _fontSizePreview.VerticalAlignment = VerticalAlignment.Center;
        _fontSizePreview.HorizontalAlignment = HorizontalAlignment.Center;
        _fontSizePreview.Width = FontSizePreviewWidth;
        _fontSizePreview.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingXs);
        return WrapButton(_fontSizePreview, "字号", ToggleFontSizePopup);
    }

    /// <summary>
    /// The lock button is the only one built in toggle mode. Its active state reads IsLocked from
    /// the bound item, and its two visual layers are stored in fields for later repainting.
    /// </summary>
    private Border CreateLockButton()
    {
        _lockIcon.SizePattern = IconSizePattern.Standard;
        _lockIcon.Width = ToolbarIconSide;
        _lockIcon.Height = ToolbarIconSide;
        return WrapButton(_lockIcon, "锁定", ToggleLock, () => _item?.IsLocked == true, (surface, hoverOverlay) =>
        {
            _lockButtonSurface = surface;
            _lockButtonHoverOverlay = hoverOverlay;
        });
    }

    private Border CreateIconButton(string iconKey, string tooltip, Action action)
    {
        var icon = new GalvaRiaIcon(iconKey)
        {
            SizePattern = IconSizePattern.Standard,
            Width = ToolbarIconSide,
            Height = ToolbarIconSide,
            FillColorKey = "Brush.IconSecondary",
            HoverFillResourceKey = "Brush.IconActive"
        };

        return WrapButton(icon, tooltip, action);
    }

    /// <summary>
    /// Wraps content as a 38 px hit area around a 29 px visual square. When isActive is given, the
    /// square holds a hover overlay under the content. A pointer click and a Tapped both lead to
    /// one guarded entry point, and the action then runs on the next dispatcher turn.
    /// </summary>
    private static Border WrapButton(Control child, string tooltip, Action action,
                                     Func<bool>? isActive = null,
                                     Action<Border, Border>? captureToggleVisuals = null)
    {
        // 切换按钮复用通用组件的两层表现：透明常驻底、SurfaceHover 悬停覆盖层，
        // 激活底色 hover 后仍然显示。
        var visual = new Border
        {
            Width = ActionVisualSide,
            Height = ActionVisualSide,
            BorderThickness = new Thickness(0),
            Child = isActive is null ? child : null,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        visual.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        visual.SetBackgroundKey("Brush.Transparent");

        Border? hoverOverlay = null;
        if (isActive is not null)
        {
            hoverOverlay = new Border { IsHitTestVisible = false };
            hoverOverlay.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            hoverOverlay.SetBackgroundKey("Brush.Transparent");
            visual.Child = new FxGrid
            {
                Children =
                {
                    hoverOverlay,
                    child
                }
            };

            captureToggleVisuals?.Invoke(visual, hoverOverlay);
        }

        var button = new Border
        {
            Width = ActionButtonSide,
            Height = ActionButtonSide,
            BorderThickness = new Thickness(0),
            Child = visual,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.SetBackgroundKey("Brush.Transparent");
        button.SetBorderBrushKey("Brush.Transparent");
        ToolTip.SetTip(button, tooltip);
        // Active takes priority over hover on the base surface. The overlay shows the active
        // colour only while the button is both hovered and active.
        void RefreshToggleState(bool hovered)
        {
            var active = isActive?.Invoke() == true;
            visual.SetBackgroundKey(active ? "Brush.SurfaceActive" : hovered ? "Brush.SurfaceHover" : "Brush.Transparent");
            if (hoverOverlay is not null)
            {
                hoverOverlay.SetBackgroundKey(hovered && active ? "Brush.SurfaceActive" : "Brush.Transparent");
            }
        }

        button.PointerEntered += (_, _) => RefreshToggleState(true);
        button.PointerExited += (_, _) => RefreshToggleState(false);

        // 按下只记录左键，松手时触发目标动作并关闭 Tooltip。
        var actionInvoked = false;
        var invokeFromPointer = false;
        void InvokeActionFromPointerDown()
        {
            if (actionInvoked)
            {
                return;
            }

            actionInvoked = true;
            RefreshToggleState(false);
            ToolTip.SetIsOpen(button, false);
            // 点击瞬间马上重建或替换图标几何，立刻同步重绘会遍历图标通道路径。
            // 下传图标状态放到下一轮 UI 事件，指针按下后当前帧就能画出目标形状。
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                actionInvoked = false;
                action();
                RefreshToggleState(button.IsPointerOver);
            });
        }

        button.PointerExited += (_, _) => RefreshToggleState(false);
        button.PointerExited += (_, _) => button.SetBorderBrushKey("Brush.Transparent");
        // Non-left presses return without handling, so they keep routing to other handlers.
        button.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
            {
                return;
            }

            invokeFromPointer = true;
            e.Handled = true;
        };
        button.PointerReleased += (_, e) =>
        {
            if (!invokeFromPointer)
            {
                return;
            }

            invokeFromPointer = false;
            InvokeActionFromPointerDown();
            e.Handled = true;
        };
        // Losing capture cancels a pending press, so a later release without a new press does
        // nothing.
        button.PointerCaptureLost += (_, _) =>
        {
            invokeFromPointer = false;
            RefreshToggleState(button.IsPointerOver);
        };
        // Tapped 复用同一幂等入口，防止与松手事件重复触发。
        button.Tapped += (_, e) =>
        {
            InvokeActionFromPointerDown();
            e.Handled = true;
        };
        return button;
    }

    /// <summary>
    /// Popups open below their target. Light dismiss is on, and the dismissing click is also passed
    /// through to what lies under it.
    /// </summary>
    private static Popup CreatePopup() => new FxPopup
    {
        Placement = PlacementMode.Bottom,
        IsLightDismissEnabled = true,
        OverlayDismissEventPassThrough = true,
        ShouldUseOverlayLayer = ToolbarPopupUsesOverlayLayer,
        HorizontalOffset = -PanelEdgeMargin,
        VerticalOffset = 2
    };

    /// <summary>
    /// The popup toggles do nothing while no item is bound.
    /// </summary>
    private void ToggleLineStylePopup()
    {
        if (_item is null)
        {
            return;
        }

        TogglePopup(_lineStylePopup, BuildLineStylePopup);
    }

    private void ToggleFontSizePopup()
    {
        if (_item is null)
        {
            return;
        }

        TogglePopup(_fontSizePopup, BuildFontSizePopup);
    }

    /// <summary>
    /// Reads the open state before ClosePopups, which closes the colour popups and the other popup
    /// but leaves this one alone. An open popup is therefore closed, and a closed one is reopened
    /// with fresh content built from the current item.
    /// </summary>
    private void TogglePopup(Popup popup, Func<Control> buildContent)
    {
        // 工具条自行作为浮层渲染，必须先关闭兄弟 Popup；颜色选择器本身就是 Popup，
        // 漏关时会重叠到属性设置弹层。
        var shouldOpen = !popup.IsOpen;
        ClosePopups(popup);

        if (!shouldOpen)
        {
            popup.IsOpen = false;
            return;
        }

        popup.Child = buildContent();
        // 属性栏重绘在多数情况下是同步完成的。立即打开 Popup 可能让 Overlay 层先于属性栏刷新，
        // 出现“第一次点击无反应、第二次才显示”的现象。这里等到下一帧布局/重绘已经稳定后再打开。
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Opening is skipped if the item was unbound or the panel hidden before the posted
            // callback ran.
            if (_item is not null && IsVisible)
            {
                popup.IsOpen = true;
            }
        });
    }

    /// <summary>
    /// Closes the three colour selectors' popups through the factory and both toolbar popups,
    /// except the one passed in.
    /// </summary>
    private void ClosePopups(Popup? except = null)
    {
        SettingsControlFactory.CloseStyleSettingPopup(_colorSelector);
        SettingsControlFactory.CloseStyleSettingPopup(_backgroundColorSelector);
        SettingsControlFactory.CloseStyleSettingPopup(_textColorSelector);
        if (!ReferenceEquals(_lineStylePopup, except))
        {
            _lineStylePopup.IsOpen = false;
        }

        if (!ReferenceEquals(_fontSizePopup, except))
        {
            _fontSizePopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Width, dash and colour are read and written through the active helpers. For up and down
    /// arrow marks they edit the Border fields instead of the Line fields. The dash option is
    /// enabled when no item is bound or the tool supports configurable dashes.
    /// </summary>
    private Control BuildLineStylePopup()
    {
        var popupSurface = CreateLineStylePopupSurface();
        popupSurface.Child = SettingsControlFactory.CreateLineStrokeOptionsPanel(
            GetActiveLineWidth,
            ApplyLineWidth,
            GetActiveDashStyle,
            ApplyDashStyle,
            _item is null || DrawingToolHelper.SupportsConfigurableDashStyle(_item.ToolType),
            GetActiveColorKey,
            GetActiveOpacity,
            showColorSection: true);
        return popupSurface;
    }

    /// <summary>
    /// A 72 px wide list of the catalog font sizes, with the one nearest the item's current size
    /// selected.
    /// </summary>
    private Control BuildFontSizePopup()
    {
        var popupSurface = CreatePopupSurface(72);
        var currentSize = _item?.Style.FontSize ?? PreferredCornerInset;
        var sizes = DrawingTextStyleCatalog.FontSizes;
        // SelectedIndex is set in the initializer, before the SelectionChanged handler is
        // attached, so opening the list does not write a font size.
        var list = new ListBox
        {
            ItemsSource = sizes,
            SelectedIndex = DrawingTextStyleCatalog.FindNearestFontSizeIndex(currentSize),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            ItemVariant = FxItemVariant.Default,
            ItemConfig = new FxItemConfig
            {
                FontSizeKey = FontKeys.Smaller,
                PaddingXKey = ComponentMetricKeys.PaddingMd,
                PaddingYKey = ComponentMetricKeys.PaddingMd,
                SelectedBackgroundKey = "Brush.Transparent",
                SelectedHoverBackgroundKey = "Brush.SurfaceHover",
                SelectedForegroundKey = "Brush.TextPrimary",
                ActiveIconForegroundKey = "Brush.IconPrimary"
            }
        };
        // 面板身份色只属于工具条按钮本体；容器必须回到正常工具条表面。
        list.SetBackgroundKey("Brush.Transparent");
        list.SelectionChanged += (_, _) =>
        {
            // Only double items are applied.
            if (list.SelectedItem is double fontSize)
            {
                ApplyFontSizeValue(fontSize);
            }
        };

        popupSurface.Child = list;
        return popupSurface;
    }

    /// <summary>
    /// Writes the size in place, refreshes the preview text and raises StyleChanged.
    /// </summary>
    private void ApplyFontSizeValue(double fontSize)
    {
        if (_item is null)
        {
            return;
        }

        _item.Style.FontSize = fontSize;
        RefreshVisualState();
        NotifyStyleChanged();
    }

    /// <summary>
    /// Fixed-width surface used by the font-size popup.
    /// </summary>
    private static Border CreatePopupSurface(double width)
    {
        var border = new Border
        {
            Width = width,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true
        };
        border.SetBackgroundKey("Brush.Chart.FloatBackground");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }

    /// <summary>
    /// The line-style popup surface sizes to its content and uses the menu background, border and
    /// large shadow.
    /// </summary>
    private static Border CreateLineStylePopupSurface()
    {
        var border = new Border
        {
            ClipToBounds = true
        };
        border.SetBackgroundKey("Brush.Menu.Background");
        border.SetBorderBrushKey("Brush.Border12");
        border.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        border.Padding = new Thickness(11);
        border.SetShadowMetrics("ShadowLgColor", ComponentMetricKeys.ShadowLgOffsetY, ComponentMetricKeys.ShadowLgBlur);
        return border;
    }

    /// <summary>
    /// Up and down arrow marks store the width as their text border width. All other tools store it
    /// as their line width.
    /// </summary>
    private void ApplyLineWidth(double width)
    {
        if (_item is null)
        {
            return;
        }

        if (UsesTextBorderStyle())
        {
            _item.Style.BorderWidth = width;
        }
        else
        {
            _item.Style.LineWidth = width;
        }

        RefreshVisualState();
        NotifyStyleChanged();
    }

    /// <summary>
    /// The dash change is dropped for tools that are neither arrow marks nor support configurable
    /// dashes. This matches the disabled dash section in the popup.
    /// </summary>
    private void ApplyDashStyle(DrawingDashStyle dashStyle)
    {
        if (_item is null)
        {
            return;
        }

        if (!UsesTextBorderStyle() && !DrawingToolHelper.SupportsConfigurableDashStyle(_item.ToolType))
        {
            return;
        }

        if (UsesTextBorderStyle())
        {
            _item.Style.BorderDashStyle = dashStyle;
        }
        else
        {
            _item.Style.DashStyle = dashStyle;
        }
        RefreshVisualState();
        NotifyStyleChanged();
    }

    /// <summary>
    /// Flipping the lock state also refreshes the lock icon and active background, and raises
    /// StyleChanged like any style edit.
    /// </summary>
    private void ToggleLock()
    {
        if (_item is null)
        {
            return;
        }

        _item.IsLocked = !_item.IsLocked;
        RefreshVisualState();
        NotifyStyleChanged();
    }

    /// <summary>
    /// Always reports the change with true, the same value the colour selectors pass.
    /// </summary>
    private void NotifyStyleChanged()
    {
        if (_item is null)
        {
            return;
        }

        StyleChanged?.Invoke(_item, true);
    }


    /// <summary>
    /// Rebuilds every visual from the bound item: colour strips, text icon, line preview, lock icon
    /// and surfaces, font-size text and slot visibility. Layout is invalidated only when slot
    /// visibility actually changes.
    /// </summary>
    private void RefreshVisualState()
    {
        if (_item is null)
        {
            return;
        }

        RefreshColorActionVisual(_primaryColorStrip, GetActiveColorKey(), GetActiveOpacity());
        RefreshColorActionVisual(_backgroundColorStrip, _item.Style.BackgroundColor, _item.Style.BackgroundOpacity);
        // The text colour and opacity fall back to the line values when the text-specific ones are
        // null.
        var textColorKey = _item.Style.TextColor ?? _item.Style.LineColor;
        var textOpacity = _item.Style.TextOpacity ?? _item.Style.LineOpacity;
        RefreshColorActionVisual(_textColorStrip, textColorKey, textOpacity);
        _textColorIcon.FillColorKey = "Brush.IconSecondary";
        _textColorIcon.Opacity = 1;
        // The preview width is clamped to 1 to 4 px: a line width of 6 shows as 4, and 0.5 shows
        // as 1.
        _lineStylePreview.Child = new DrawingLinePreview(
            GetActiveDashStyle(),
            Math.Clamp(GetActiveLineWidth(), 1, 4),
            ToolbarIconSide,
            LineStylePreviewHeight,
            "Brush.IconSecondary");
        _lockIcon.IconKey = _item.IsLocked ? FigmaIconKeys.CommonLock24 : FigmaIconKeys.StatusUnlocked24;
        _lockIcon.FillColorKey = _item.IsLocked ? "Brush.IconPrimary" : "Brush.IconSecondary";
        if (_lockButtonSurface is not null)
        {
            _lockButtonSurface.SetBackgroundKey(_item.IsLocked ? "Brush.SurfaceActive" : "Brush.Transparent");
        }

        if (_lockButtonHoverOverlay is not null)
        {
            // Hover is read from the lock button's outer border, the parent of the stored surface.
            // The overlay then matches what WrapButton shows while that button is hovered.
            var lockHovered = _lockButtonSurface?.Parent is Control parent && parent.IsPointerOver;
            _lockButtonHoverOverlay.SetBackgroundKey(lockHovered && _item.IsLocked ? "Brush.SurfaceActive" : "Brush.Transparent");
        }

        // The cast truncates, so 13.5 shows as 13.
        _fontSizePreview.Text = $"{(int)_item.Style.FontSize}";
        var profile = ResolveToolbarProfile(_item.ToolType);
        // Compares the current visibility with the profile before assigning it, so shouldLayout is
        // true only when at least one slot changes.
        var shouldLayout = _colorSelector.IsVisible != profile.ShowPrimaryColor ||
                           _backgroundColorSelector.IsVisible != profile.ShowBackgroundColor ||
                           _textColorSelector.IsVisible != profile.ShowTextColor ||
                           _lineStyleButton?.IsVisible != profile.ShowLineStyle ||
                           _styleSeparator?.IsVisible != profile.ShowLineStyle ||
                           _fontSizeButton?.IsVisible != profile.ShowFontSize;
        _colorSelector.IsVisible = profile.ShowPrimaryColor;
        _backgroundColorSelector.IsVisible = profile.ShowBackgroundColor;
        _textColorSelector.IsVisible = profile.ShowTextColor;
        if (_lineStyleButton is not null)
        {
            _lineStyleButton.IsVisible = profile.ShowLineStyle;
        }

        if (_styleSeparator is not null)
        {
            _styleSeparator.IsVisible = profile.ShowLineStyle;
        }

        if (_fontSizeButton is not null)
        {
            _fontSizeButton.IsVisible = profile.ShowFontSize;
        }

        if (!shouldLayout)
        {
            // 仅在工具切换改变控件可见性时才重新布局。
            return;
        }

        // The content row, host grid, panel and canvas are all invalidated, so the panel's new
        // width takes effect in the overlay layout.
        _contentPanel?.InvalidateMeasure();
        base.Child?.InvalidateMeasure();
        InvalidateMeasure();
        InvalidateArrange();
        if (GetOverlayCanvas() is { } overlayPanel)
        {
            overlayPanel.InvalidateMeasure();
            overlayPanel.InvalidateArrange();
        }
    }

    // 颜色操作区仍保持 29 px 工具栏视觉方块；真正点击区域始终由 38 px 按钮边框承载。
    private static void RefreshColorActionVisual(FxBorder colorStrip, string brushKey, double opacity)
    {
        if (Avalonia.Media.Color.TryParse(brushKey, out var convertedColor))
        {
            // 调色板传入的是 #RRGGBB/#AARRGGBB 字面值。
            colorStrip.Background = GalvaRia.UI.Themes.SolidColorBrushes.CreateOpacityBrushByColor(
                convertedColor,
                Math.Clamp(opacity, 0, 1));
            colorStrip.Opacity = 1;
            return;
        }

        colorStrip.SetBackgroundKey(brushKey);
        colorStrip.Opacity = Math.Clamp(opacity, 0, 1);
    }

    /// <summary>
    /// These five tool types get the text-oriented toolbar: text colour, background and font size,
    /// and no line style.
    /// </summary>
    private static bool IsTextTool(DrawingToolType toolType) => toolType is DrawingToolType.Text or
        DrawingToolType.ArrowMarker or
        DrawingToolType.ArrowMarkUp or
        DrawingToolType.ArrowMarkDown or
        DrawingToolType.Callout;

    /// <summary>
    /// Only the up and down arrow marks route primary colour, width and dash to the Border fields
    /// of the style.
    /// </summary>
    private bool UsesTextBorderStyle() =>
        _item?.ToolType is DrawingToolType.ArrowMarkUp or
            DrawingToolType.ArrowMarkDown;
    /// <summary>
    /// Choosing a primary colour for an arrow mark also turns its border on, so the picked colour
    /// becomes visible.
    /// </summary>
    private void ApplyPrimaryColorSelection(string selectedColor, double opacity)
    {
        if (_item is null)
        {
            return;
        }

        if (UsesTextBorderStyle())
        {
            _item.Style.BorderColor = selectedColor;
            _item.Style.BorderOpacity = opacity;
            _item.Style.BorderEnabled = true;
        }
        else
        {
            _item.Style.LineColor = selectedColor;
            _item.Style.LineOpacity = opacity;
        }
    }

    /// <summary>
    /// Choosing a background colour also turns the background on.
    /// </summary>
    private void ApplyBackgroundColorSelection(string selectedColor, double opacity)
    {
        if (_item is null)
        {
            return;
        }

        _item.Style.BackgroundColor = selectedColor;
        _item.Style.BackgroundOpacity = opacity;
        _item.Style.BackgroundEnabled = true;
    }

    /// <summary>
    /// The text colour is stored separately, so the fallback to the line colour in
    /// RefreshVisualState no longer applies.
    /// </summary>
    private void ApplyTextColorSelection(string selectedColor, double opacity)
    {
        if (_item is null)
        {
            return;
        }

        _item.Style.TextColor = selectedColor;
        _item.Style.TextOpacity = opacity;
    }

    /// <summary>
    /// Which optional slots appear for the bound tool. The settings, lock and delete buttons are
    /// always shown.
    /// </summary>
    private readonly record struct ToolbarProfile(
        bool ShowPrimaryColor,
        bool ShowBackgroundColor,
        bool ShowTextColor,
        bool ShowLineStyle,
        bool ShowFontSize);

    // 工具栏按语义字段显示固定控件槽位。文本类工具显示文本色、背景与字号，普通图形显示主色和边框，
    // 可填充的图形另外显示背景。
    private static ToolbarProfile ResolveToolbarProfile(DrawingToolType toolType)
        => new(
            ShowPrimaryColor: toolType is not (DrawingToolType.Text or
                DrawingToolType.ArrowMarker or
                DrawingToolType.Callout),
            ShowBackgroundColor: IsTextTool(toolType) || toolType is DrawingToolType.Rectangle or
                DrawingToolType.Ellipse or
                DrawingToolType.Triangle or
                DrawingToolType.TrueCircle or
                DrawingToolType.NewBoxLine or
                DrawingToolType.AndrewPichforkLine or
                DrawingToolType.FlagChannelLine or
                DrawingToolType.ResistanceArchLine,
            ShowTextColor: IsTextTool(toolType),
            ShowLineStyle: !IsTextTool(toolType),
            ShowFontSize: IsTextTool(toolType));

    // 工具条同时绑定主状态和文本状态。当前是文本边框形态时，首色影响文本描边（存储到 Border），
    // 文本色单独控制字形。
    private string GetActiveColorKey()
    {
        // Fallback colour key used when no item is bound.
        if (_item is null)
        {
            return "Brush.Yellow1";
        }

        return UsesTextBorderStyle()
            ? _item.Style.BorderColor
            : _item.Style.LineColor;
    }

    /// <summary>
    /// The opacity comes from the same Border or Line pair as GetActiveColorKey, and is 1 when
    /// nothing is bound.
    /// </summary>
    private double GetActiveOpacity()
    {
        if (_item is null)
        {
            return 1;
        }

        return UsesTextBorderStyle()
            ? _item.Style.BorderOpacity
            : _item.Style.LineOpacity;
    }

    /// <summary>
    /// The width comes from the same Border or Line pair, and is 1 when nothing is bound.
    /// </summary>
    private double GetActiveLineWidth()
    {
        if (_item is null)
        {
            return 1;
        }

        return UsesTextBorderStyle()
            ? _item.Style.BorderWidth
            : _item.Style.LineWidth;
    }

    /// <summary>
    /// The dash style comes from the same Border or Line pair, and is Solid when nothing is bound.
    /// </summary>
    private DrawingDashStyle GetActiveDashStyle()
    {
        if (_item is null)
        {
            return DrawingDashStyle.Solid;
        }

        return UsesTextBorderStyle()
            ? _item.Style.BorderDashStyle
            : _item.Style.DashStyle;
    }

    /// <summary>
    /// A closed popup, or one without content, never counts as containing the pointer.
    /// </summary>
    private static bool IsPointerInsidePopup(PointerEventArgs e, Popup popup)
    {
        if (!popup.IsOpen || popup.Child is not { } child)
        {
            return false;
        }

        return IsPointerInsideControl(e, child);
    }

    /// <summary>
    /// Checks whether the control is on the event source's visual parent chain. If not, it tests
    /// the pointer position against the control's bounds, edges included. For example, on a 150 by
    /// 38 control the point (150,38) counts as inside.
    /// </summary>
    private static bool IsPointerInsideControl(PointerEventArgs e, Control control)
    {
        // Popup 的视觉树位于浮层窗口中；先沿事件源 Visual 的父链判断，再退回坐标判断。
        if (e.Source is Visual sourceVisual)
        {
            for (Visual? current = sourceVisual; current is not null; current = current.GetVisualParent())
            {
                if (ReferenceEquals(current, control))
                {
                    return true;
                }
            }
        }

        var point = e.GetPosition(control);
        return point.X >= 0 && point.Y >= 0 && point.X <= control.Bounds.Width && point.Y <= control.Bounds.Height;
    }

    /// <summary>
    /// 工具条中的线型预览。
    /// </summary>
    private sealed class DrawingLinePreview : Control
    {
        private const double SolidPreviewLength = 20;
        private const double DashedSegmentLength = 4;
        private const double DashedSegmentGap = 3;
        private const int DashedSegmentCount = 3;
        private const double DotLength = 2;
        private const double DotGap = 2;
        private const int DotCount = 5;
        private readonly DrawingDashStyle _dashStyle;
        private readonly double _lineWidth;
        private readonly string _brushKey;

        public DrawingLinePreview(DrawingDashStyle dashStyle, double lineWidth = 2, double width = 24, double height = 10,
            string brushKey = "Brush.IconSecondary")
        {
            _dashStyle = dashStyle;
            _lineWidth = lineWidth;
            _brushKey = brushKey;
            Width = width;
            Height = height;
            this.BindThemeTokens(InvalidateVisual);
        }

        /// <summary>
        /// Each segment is drawn as a filled rectangle with no pen, so the line width is the
        /// rectangle height.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            var brush = GalvaRia.UI.Themes.Brushes[_brushKey];
            foreach (var segment in CreatePreviewSegments(
                         _dashStyle,
                         Bounds.Width,
                         Bounds.Height,
                         _lineWidth))
            {
                context.DrawRectangle(brush, null, segment);
            }
        }

        /// <summary>
        /// Returns an empty list when the width, height or line width is not positive, so nothing
        /// is drawn. The line is centred vertically. Example: height 9 and width 2 give top =
        /// Math.Round(3.5) = 4.
        /// </summary>
        private static IReadOnlyList<Rect> CreatePreviewSegments(
            DrawingDashStyle dashStyle,
            double availableWidth,
            double availableHeight,
            double lineWidth)
        {
            var segments = new List<Rect>(DotCount);
            if (availableWidth <= 0 || availableHeight <= 0 || lineWidth <= 0)
            {
                return segments;
            }

            var lineHeight = Math.Min(lineWidth, availableHeight);
            var top = Math.Round((availableHeight - lineHeight) / 2);
            double segmentLength;
            double gapLength;
            int segmentCount;
            // A solid style draws one bar up to 20 px long, centred horizontally.
            if (dashStyle == DrawingDashStyle.Solid)
            {
                var solidLength = Math.Min(SolidPreviewLength, availableWidth);
                segments.Add(new Rect((availableWidth - solidLength) / 2, top, solidLength, lineHeight));
                return segments;
            }

            // Dotted1 uses three 4 px dashes with 3 px gaps. Every other non-solid style uses five
            // 2 px dots with 2 px gaps.
            if (dashStyle == DrawingDashStyle.Dotted1)
            {
                segmentLength = DashedSegmentLength;
                gapLength = DashedSegmentGap;
                segmentCount = DashedSegmentCount;
            }
            else
            {
                segmentLength = DotLength;
                gapLength = DotGap;
                segmentCount = DotCount;
            }

            // Both patterns are 18 px long. At width 20 the scale is 1 and left is 1, so dashes
            // start at 1, 8 and 15 and dots at 1, 5, 9, 13 and 17. At width 12 the scale is 2/3,
            // so a dash becomes about 2.67 px with 2 px gaps.
            var nominalLength = segmentCount * segmentLength + (segmentCount - 1) * gapLength;
            var scale = Math.Min(1, availableWidth / nominalLength);
            var previewSegmentLength = segmentLength * scale;
            var previewGapLength = gapLength * scale;
            var fittedLength = nominalLength * scale;

            // 预览宽度低于名义宽度时整体等比缩放，避免按钮边界裁切掉虚线/点线后两段。
            var left = (availableWidth - fittedLength) / 2;
            for (var index = 0; index < segmentCount; index++)
            {
                var x = left + index * (previewSegmentLength + previewGapLength);
                segments.Add(new Rect(x, top, previewSegmentLength, lineHeight));
            }

            return segments;
        }
    }
}
