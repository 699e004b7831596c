/*
 * Builds the body of a modal dialog where the user reorders market names, either by dragging rows
 * or with a per-row "move to top" button. Every committed order is handed straight to a callback,
 * because the dialog has no confirm step. A mutable working copy of the order is the shared state.
 * Drag moves rearrange it live as the pointer crosses row boundaries, and RefreshRows rebuilds
 * every row control from it after each change. Pointer capture on the rows panel sends move,
 * release and capture-lost events to the panel handlers, while a ghost copy of the pressed row
 * follows the pointer on an overlay canvas. The footer's restore-defaults button stays enabled
 * only while the working order differs from the default order.
 */
using GalvaRia.UI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalvaRia.Widgets.OptionT;

/// <summary>
/// 期权行情页面市场排序对话框内容。
/// </summary>
internal sealed class OptionTMarketSortDialogContent : GalvaRiaModalDialogContentBase
{
    private readonly IReadOnlyList<string> _defaultOrder;
    private readonly Action<IEnumerable<string>> _applyOrder;
    private readonly StackPanel _rowsPanel;
    private readonly FxCanvas _dragOverlay;
    private readonly FxButton _restoreDefaultsButton;
    /// <summary>
    /// Rearranged during a drag before the callback runs; the callback only sees it on release,
    /// capture loss, move-to-top or restore.
    /// </summary>
    private List<string> _workingOrder;
    /// <summary>
    /// A non-null value marks a drag in progress; all three panel pointer handlers return early
    /// while it is null.
    /// </summary>
    private string? _draggedMarket;
    /// <summary>
    /// Index of the dragged market when the press began, compared on release to decide whether the
    /// order actually changed; it is only read while a drag is active.
    /// </summary>
    private int _dragOldIndex = -1;
    private Border? _dragGhost;
    /// <summary>
    /// Grab point inside the pressed row, so the ghost keeps the same offset under the pointer
    /// instead of jumping its corner to it.
    /// </summary>
    private Point _dragPointerOffset;
    private const double MarketSortRowHeight = 32;
    private const double MarketSortRowVerticalMargin = 1;

    /// <summary>
    /// 单行排序的稳定占位高度。
    /// </summary>
    private const double MarketSortRowStride = MarketSortRowHeight + MarketSortRowVerticalMargin * 2;
    /// <summary>
    /// 悬停操作按钮尺寸。
    /// </summary>
    private const double HoverActionButtonSize = 20;
    /// <summary>
    /// 悬停操作图标尺寸。
    /// </summary>
    private const double HoverActionGlyphSize = 16;

    /// <summary>
    /// 初始化市场排序对话框内容。
    /// </summary>
    /// <param name="currentOrder">当前完整排序。</param>
    /// <param name="defaultOrder">恢复默认时使用的完整排序。</param>
    /// <param name="applyOrder">排序变化后立即应用的回调。</param>
    public OptionTMarketSortDialogContent(
        IReadOnlyList<string> currentOrder,
        IReadOnlyList<string> defaultOrder,
        Action<IEnumerable<string>> applyOrder)
    {
        _rowsPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical };
        _dragOverlay = new FxCanvas
        {
            IsHitTestVisible = false,
            ZIndex = 10
        };
        // Collection expressions create new lists, so reordering never touches the caller's lists.
        _workingOrder = [.. currentOrder];
        _defaultOrder = [.. defaultOrder];
        _applyOrder = applyOrder;
        _restoreDefaultsButton = CreateRestoreDefaultsButton();
        // Handlers sit on the panel, not the rows, because the press handler captures the pointer
        // to the panel and rows are rebuilt mid-drag.
        _rowsPanel.PointerMoved += OnRowsPanelPointerMoved;
        _rowsPanel.PointerReleased += OnRowsPanelPointerReleased;
        _rowsPanel.PointerCaptureLost += OnRowsPanelPointerCaptureLost;
        Content = BuildContent();
        RefreshRows();
        // Needs _restoreDefaultsButton assigned above, and reads the working order copied earlier.
        UpdateRestoreDefaultsButtonState();
    }

    /// <inheritdoc />
    public override bool CanConfirm => false;

    /// <inheritdoc />
    public override bool CanRestoreDefaults => !_workingOrder.SequenceEqual(_defaultOrder, StringComparer.Ordinal);

    /// <summary>
    /// 创建市场排序弹窗底部左下栏配置。
    /// </summary>
    /// <returns>弹窗底部左下栏配置。</returns>
    public GalvaRiaModalDialogFooterConfig CreateFooterConfig()
        => new(
            [],
            GalvaRiaModalDialogFooterStyle.Inline,
            false,
            40,
            GalvaRiaControlSize.Small,
            MarketSortRowHeight,
            null,
            _restoreDefaultsButton,
            null,
            null,
            null,
            true);

    private Control BuildContent()
    {
        // Rows and overlay share one grid cell, so canvas coordinates on the overlay line up with
        // coordinates relative to _rowsPanel, and both scroll together.
        Grid itemsHost = new();
        itemsHost.Children.Add(_rowsPanel);
        itemsHost.Children.Add(_dragOverlay);

        FxScrollViewer scrollViewer = new()
        {
            Background = Brushes.Transparent,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = itemsHost
        };
        FxBorder viewport = new()
        {
            Padding = new Thickness(4, 3, 4, 4),
            Child = scrollViewer
        };
        viewport.BindBackgroundBrush("Brush.SurfaceTertiary");

        return new DockPanel
        {
            LastChildFill = true,
            Children =
            {
                viewport
            }
        };
    }

    /// <summary>
    /// Discards and recreates every row, so each row's index, top-button state and dragging style
    /// always match the current working order.
    /// </summary>
    private void RefreshRows()
    {
        _rowsPanel.Children.Clear();
        for (int index = 0; index < _workingOrder.Count; index++)
        {
            string marketName = _workingOrder[index];
            _rowsPanel.Children.Add(CreateMarketSortRow(marketName, index, marketName == _draggedMarket));
        }
    }

    /// <summary>
    /// isDragging and index are fixed when the row is built; this stays correct only because every
    /// order change rebuilds all rows.
    /// </summary>
    private Control CreateMarketSortRow(string marketName, int index, bool isDragging)
    {
        Grid content = CreateMarketSortContent(marketName, index, true, out StackPanel actionsHost);
        content.Height = MarketSortRowHeight;
        // The actions host starts with hit testing off, so the top button only becomes clickable
        // after the pointer enters the row.
        actionsHost.Opacity = isDragging ? 1 : 0;
        Border row = new()
        {
            Height = MarketSortRowHeight,
            Margin = new Thickness(0, MarketSortRowVerticalMargin),
            Padding = new Thickness(12, 0),
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            ClipToBounds = true,
            Opacity = isDragging ? 0.35 : 1,
            Child = content
        };
        row.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        row.BindBorderBrush("Brush.Transparent");
        SetRowBackground(row, isDragging ? "Brush.SurfaceHover" : "Brush.SurfaceQuaternary");
        row.PointerEntered += (_, _) =>
        {
            SetRowBackground(row, "Brush.SurfaceHover");
            actionsHost.Opacity = 1;
            actionsHost.IsHitTestVisible = true;
        };
        row.PointerExited += (_, _) =>
        {
            // The dragged row keeps its hover background and visible actions after the pointer
            // leaves it.
            if (!isDragging)
            {
                SetRowBackground(row, "Brush.SurfaceQuaternary");
            }

            actionsHost.Opacity = isDragging ? 1 : 0;
            actionsHost.IsHitTestVisible = isDragging;
        };
        row.PointerPressed += (_, e) =>
        {
            PointerPoint point = e.GetCurrentPoint(row);
            // Only a left-button press starts a drag; other buttons leave all drag state
            // untouched.
            if (!point.Properties.IsLeftButtonPressed)
            {
                return;
            }

            _draggedMarket = marketName;
            _dragOldIndex = _workingOrder.IndexOf(marketName);
            _dragPointerOffset = e.GetPosition(row);
            _dragGhost = CreateDragGhost(marketName, index, row.Bounds.Width, row.Bounds.Height);
            _dragOverlay.Children.Add(_dragGhost);
            UpdateDragGhost(e.GetPosition(_rowsPanel));
            // Capturing to the panel keeps move and release events arriving even when the row
            // under the pointer is replaced by RefreshRows.
            e.Pointer.Capture(_rowsPanel);
            SetRowBackground(row, "Brush.SurfaceHover");
            actionsHost.Opacity = 1;
            actionsHost.IsHitTestVisible = true;
            e.Handled = true;
        };
        return row;
    }

    private void MoveMarketToTop(int index)
    {
        // Index 0 is already first, and out-of-range indexes are ignored. Example: [A, B, C] with
        // index 2 becomes [C, A, B].
        if (index <= 0 || index >= _workingOrder.Count)
        {
            return;
        }

        string marketName = _workingOrder[index];
        _workingOrder.RemoveAt(index);
        _workingOrder.Insert(0, marketName);
        ApplyWorkingOrder();
        RefreshRows();
    }

    private void RestoreDefaultOrder()
    {
        // Takes a fresh copy so later drags cannot alter _defaultOrder.
        _workingOrder = [.. _defaultOrder];
        ApplyWorkingOrder();
        RefreshRows();
    }

    /// <summary>
    /// 恢复默认排序。
    /// </summary>
    public override void RestoreDefaults()
    {
        RestoreDefaultOrder();
    }

    private void OnRowsPanelPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_draggedMarket is null)
        {
            return;
        }

        PointerPoint point = e.GetCurrentPoint(_rowsPanel);
        // With the button no longer down, the move is ignored but the drag stays pending until
        // release or capture loss.
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        UpdateDragGhost(e.GetPosition(_rowsPanel));
        int oldIndex = _workingOrder.IndexOf(_draggedMarket);
        // floor(Y / 34) clamped to a valid row. Example: Y = 75 gives 2.2, so row 2; a Y above the
        // panel clamps to 0.
        int targetIndex = Math.Clamp((int)(e.GetPosition(_rowsPanel).Y / MarketSortRowStride), 0, _workingOrder.Count - 1);
        if (oldIndex < 0 || oldIndex == targetIndex)
        {
            e.Handled = true;
            return;
        }

        // Remove then insert leaves the market at the row under the pointer. Example: dragging A
        // in [A, B, C, D] to target 2 gives [B, C, A, D].
        _workingOrder.RemoveAt(oldIndex);
        _workingOrder.Insert(targetIndex, _draggedMarket);
        // Order changes are shown but not applied to the callback until the drag ends.
        RefreshRows();
        e.Handled = true;
    }

    private void OnRowsPanelPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_draggedMarket is null)
        {
            return;
        }

        string marketName = _draggedMarket;
        int newIndex = _workingOrder.IndexOf(marketName);
        // Cleared before capture is released, so a capture-lost event raised by that release
        // returns early instead of applying a second time.
        _draggedMarket = null;
        e.Pointer.Capture(null);
        ResetDragVisualState();
        // A drag that ends back in its starting slot skips the callback; rows are still rebuilt to
        // clear the dimmed style.
        if (_dragOldIndex != newIndex)
        {
            ApplyWorkingOrder();
        }
        RefreshRows();
        e.Handled = true;
    }

    /// <summary>
    /// Text and actions share one star column, so the right-aligned actions overlay the end of the
    /// name; attachCommands is false for the ghost so its button does nothing.
    /// </summary>
    private Grid CreateMarketSortContent(string marketName, int index, bool attachCommands, out StackPanel actionsHost)
    {
        FxTextBlock textBlock = new()
        {
            Text = marketName,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18]
        };
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        textBlock.SetForegroundKey("Brush.TextPrimary");

        actionsHost = CreateMarketSortActions(index, attachCommands);
        Grid content = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*")
        };
        content.Children.Add(textBlock);
        content.Children.Add(actionsHost);
        return content;
    }

    private StackPanel CreateMarketSortActions(int index, bool attachCommands)
    {
        // The first row gets a disabled, greyed top button.
        bool hasTopAction = index > 0;
        FxButton topButton = new()
        {
            IconKey = FigmaIconKeys.CommonTop24,
            IconSize = HoverActionGlyphSize,
            IconFillColorKey = hasTopAction
                ? "Brush.IconSecondary"
                : "Brush.IconDisable",
            IsIconHighlightEnabled = false,
            Width = HoverActionButtonSize,
            Height = HoverActionButtonSize,
            MinWidth = HoverActionButtonSize,
            MinHeight = HoverActionButtonSize,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Size = GalvaRiaControlSize.Small,
            Variant = GalvaRiaButtonVariant.Ghost,
            Focusable = false,
            IsEnabled = hasTopAction
        };
        ToolTip.SetTip(topButton, "置顶到首位");
        if (attachCommands && hasTopAction)
        {
            // Captures the row's index from build time, which stays current because rows are
            // rebuilt after every change.
            topButton.Click += (_, _) => MoveMarketToTop(index);
        }

        // An icon only; the drag itself starts from a press anywhere on the row.
        GalvaRiaIcon dragHandle = new()
        {
            IconKey = FigmaIconKeys.CommonDragHandle24,
            FillColorKey = "Brush.IconSecondary",
            Width = HoverActionGlyphSize,
            Height = HoverActionGlyphSize,
            VerticalAlignment = VerticalAlignment.Center
        };

        return new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Height = HoverActionButtonSize,
            IsHitTestVisible = false,
            Children =
            {
                topButton,
                dragHandle
            }
        };
    }

    /// <summary>
    /// Ghost width is floored at 0 in case the row has not been measured yet. Its actions stay
    /// visible, and it ignores hit testing so pointer events reach the panel below.
    /// </summary>
    private Border CreateDragGhost(string marketName, int index, double width, double height)
    {
        Grid content = CreateMarketSortContent(marketName, index, false, out StackPanel actionsHost);
        actionsHost.Opacity = 1;
        Border ghost = new()
        {
            Width = Math.Max(0, width),
            Height = height,
            Opacity = 0.8,
            IsHitTestVisible = false,
            Child = content,
            ZIndex = 20
        };
        ghost.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone);
        ghost.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        ghost.SetBackgroundKey("Brush.Menu.Background");
        ghost.SetBorderBrushKey("Brush.Border12");
        return ghost;
    }

    private void UpdateDragGhost(Point pointer)
    {
        if (_dragGhost is null)
        {
            return;
        }

        // Keeps the ghost inside the rows panel. Example: with a panel 200 tall, a ghost 32 tall,
        // pointer Y 300 and offset 10, the top clamps from 290 to 168.
        double maxLeft = Math.Max(0, _rowsPanel.Bounds.Width - _dragGhost.Width);
        double maxTop = Math.Max(0, _rowsPanel.Bounds.Height - _dragGhost.Height);
        Canvas.SetLeft(_dragGhost, Math.Clamp(pointer.X - _dragPointerOffset.X, 0, maxLeft));
        Canvas.SetTop(_dragGhost, Math.Clamp(pointer.Y - _dragPointerOffset.Y, 0, maxTop));
    }

    private void ResetDragVisualState()
    {
        if (_dragGhost is not null)
        {
            _dragOverlay.Children.Remove(_dragGhost);
            _dragGhost = null;
        }
    }

    /// <summary>
    /// Ends the drag like a release, except capture is already gone and the event is not marked
    /// handled.
    /// </summary>
    private void OnRowsPanelPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_draggedMarket is null)
        {
            return;
        }

        string marketName = _draggedMarket;
        int newIndex = _workingOrder.IndexOf(marketName);
        _draggedMarket = null;
        ResetDragVisualState();
        if (_dragOldIndex != newIndex)
        {
            ApplyWorkingOrder();
        }
        RefreshRows();
    }

    /// <summary>
    /// Every committed change passes through here, so the callback and the restore button's enabled
    /// state stay in step.
    /// </summary>
    private void ApplyWorkingOrder()
    {
        _applyOrder(_workingOrder);
        UpdateRestoreDefaultsButtonState();
    }

    private FxButton CreateRestoreDefaultsButton()
    {
        FxButton button = new()
        {
            Content = "恢复默认",
            Variant = GalvaRiaButtonVariant.TextPrimary,
            Size = GalvaRiaControlSize.Small,
            Height = MarketSortRowHeight,
            MinHeight = MarketSortRowHeight,
            MinWidth = 0,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.SetFontSizeKey(FontKeys.Normal);
        // Writes brand-colored foregrounds at strengths 0.88, 1 and 0.72 for the normal, hover and
        // pressed states; the cast assumes the theme's brand brush is a solid color.
        button.BindThemeTokens(
            () =>
            {
                SolidColorBrush brandColor = (SolidColorBrush)Themes.Brushes["Brush.TextBrand"]!;
                button.Resources[FxComponentThemeTokens.BrushKey("button.text.secondary", "foreground")] =
                    brandColor.OfStrength(0.88);
                button.Resources[FxComponentThemeTokens.BrushKey("button.text.secondary", "hoverForeground")] =
                    brandColor.OfStrength(1);
                button.Resources[FxComponentThemeTokens.BrushKey("button.text.secondary", "pressedForeground")] =
                    brandColor.OfStrength(0.72);
                button.Resources[FxComponentThemeTokens.BrushKey("button.text.secondary", "hoverBackground")] =
                    Themes.Brushes["Brush.SurfaceHover"];
                button.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
            },
            "Brush.TextBrand",
            "Brush.SurfaceHover",
            ComponentMetricKeys.RadiusSm);
        button.Click += (_, _) => RestoreDefaultOrder();
        return button;
    }

    private void UpdateRestoreDefaultsButtonState()
    {
        bool enabled = CanRestoreDefaults;
        _restoreDefaultsButton.IsEnabled = enabled;
        // The tooltip appears only while disabled, explaining why the button is unavailable.
        ToolTip.SetTip(_restoreDefaultsButton, enabled ? null : "当前已恢复默认配置");
    }

    private static void SetRowBackground(Border row, string brushKey)
    {
        row.BindBackgroundBrush(brushKey);
    }
}
