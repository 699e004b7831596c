/*
 * Builds and manages one page tab in a tab strip. UpdateTitle constructs the header (a bordered
 * title plus an optional menu button) and stores its state in Tag, where hover, selection and
 * rename code read it back. Theme brushes come from pageTabBar tokens chosen by selection and
 * hover. In hover-menu mode, entering the tab opens a context menu after an optional delay, and
 * leaving both tab and menu closes it after 100 ms. Once ConfigureReorderDrag supplies callbacks,
 * a left press that moves past a threshold becomes a reorder drag reported in screen coordinates;
 * with reorderOnDrop the tab also slides itself and selects itself on a plain click.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal sealed class DiyPageMenuTabItem : FxTabItem
{
    /// <summary>
    /// The fixed tab width is clamped between PageTabMinWidth and this value, so 180 is also the
    /// widest a tab can be.
    /// </summary>
    private const double PageTabPreferredWidth = 180d;
    private const double PageTabMinWidth = 56d;
    private const double PageTabHeaderHeight = 28d;
    private const double PageTabCornerRadius = 4d;
    /// <summary>
    /// Distance in device-independent units on either axis that a pressed pointer must travel
    /// before a press becomes a drag.
    /// </summary>
    private const double ReorderDragThreshold = 5d;
    /// <summary>
    /// Gives the pointer time to travel between the tab and its hover menu before the menu is
    /// closed.
    /// </summary>
    private static readonly TimeSpan HoverMenuCloseDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Returns the menu to show. It is called with the menu button as placement target, or with the
    /// header root in hover mode.
    /// </summary>
    private readonly Func<Control, FxContextMenu> _onOpenMenu;
    private readonly bool _openMenuOnPointerEnter;
    /// <summary>
    /// Never negative; zero means the hover menu opens at once instead of via a timer.
    /// </summary>
    private readonly TimeSpan _hoverMenuOpenDelay;
    /// <summary>
    /// When true, the tab moves itself while dragged and selects on release rather than on press.
    /// </summary>
    private readonly bool _reorderOnDrop;
    private FxContextMenu _hoverMenu;
    private IDisposable _hoverOpenTimer;
    private IDisposable _hoverCloseTimer;
    /// <summary>
    /// Restores ZIndex a short while after a drop so the dropped tab stays on top while the strip
    /// settles.
    /// </summary>
    private IDisposable _settleTimer;
    private Action<PixelPoint> _reorderDragMoved;
    private Action _reorderDragCompleted;
    private Action _reorderDragCancelled;
    /// <summary>
    /// Press point in tab coordinates, used for the drag threshold test.
    /// </summary>
    private Point _reorderPressPosition;
    /// <summary>
    /// Press point in top-level coordinates, used for the horizontal slide offset.
    /// </summary>
    private Point _reorderPressRootPosition;
    private TopLevel _reorderRoot;
    /// <summary>
    /// ZIndex saved before the drag raises it to 3, restored on drop, cancel or detach.
    /// </summary>
    private int _previousZIndex;
    private bool _isReorderPressed;
    private bool _isReorderDragging;
    /// <summary>
    /// True only while the drag-completed callback runs; a detach during that call then leaves
    /// ZIndex for the settle timer path.
    /// </summary>
    private bool _isCompletingReorder;
    /// <summary>
    /// Non-null while a rename editor is shown; it blocks a second rename and makes presses skip
    /// reordering.
    /// </summary>
    private FxTextBox _inlineRenameInput;

    public DiyPageMenuTabItem(Control content, string name,
        Func<Control, FxContextMenu> onOpenMenu,
        bool openMenuOnPointerEnter = false,
        TimeSpan hoverMenuOpenDelay = default,
        bool reorderOnDrop = false)
    {
        _onOpenMenu = onOpenMenu;
        _openMenuOnPointerEnter = openMenuOnPointerEnter;
        // Negative and default values both become zero, for example -50 ms becomes 0.
        _hoverMenuOpenDelay = hoverMenuOpenDelay > TimeSpan.Zero ? hoverMenuOpenDelay : TimeSpan.Zero;
        _reorderOnDrop = reorderOnDrop;
        Content = content;
        Padding = new Thickness(0);
        HorizontalContentAlignment = HorizontalAlignment.Left;
        VerticalContentAlignment = VerticalAlignment.Center;
        ApplyLayoutWidth(PageTabPreferredWidth);
        PropertyChanged += OnTabItemPropertyChanged;
        PointerEntered += OnPointerEntered;
        PointerExited += OnPointerExited;
        UpdateTitle(name);
    }

    internal static double PreferredLayoutWidth => PageTabPreferredWidth;

    internal static double MinimumLayoutWidth => PageTabMinWidth;

    /// <summary>
    /// Stays false until ConfigureReorderDrag runs, so presses never start a drag before callbacks
    /// exist.
    /// </summary>
    internal bool CanReorder { get; private set; }

    internal void ConfigureReorderDrag(Action<PixelPoint> dragMoved,
        Action dragCompleted,
        Action dragCancelled)
    {
        // All three callbacks are required; passing null throws before CanReorder is set.
        _reorderDragMoved = dragMoved ?? throw new ArgumentNullException(nameof(dragMoved));
        _reorderDragCompleted = dragCompleted ?? throw new ArgumentNullException(nameof(dragCompleted));
        _reorderDragCancelled = dragCancelled ?? throw new ArgumentNullException(nameof(dragCancelled));
        CanReorder = true;
    }

    /// <summary>
    /// Pins Width, MinWidth and MaxWidth to one clamped value, so 30 becomes 56, 240 becomes 180
    /// and 100 stays 100.
    /// </summary>
    internal void ApplyLayoutWidth(double width)
    {
        var clampedWidth = Math.Clamp(
            width,
            PageTabMinWidth,
            PageTabPreferredWidth);
        Width = clampedWidth;
        MinWidth = clampedWidth;
        MaxWidth = clampedWidth;
    }

    /// <summary>
    /// Rebuilds the whole header; clearing _inlineRenameInput first makes any pending finish from
    /// an open rename return without touching the new header.
    /// </summary>
    public void UpdateTitle(string name)
    {
        _inlineRenameInput = null;
        PageTabHeaderState headerState = BuildTabHeader(name);
        Tag = headerState;
        Header = headerState.Root;
        ApplySelectionVisual(headerState);
    }

    /// <summary>
    /// Does nothing while a rename is already active or before a header exists in Tag.
    /// </summary>
    internal void BeginInlineRename(string originalName, int maxLength, Func<string, bool> commit)
    {
        if (_inlineRenameInput is not null || Tag is not PageTabHeaderState state)
        {
            return;
        }

        CancelPendingHoverMenuOpen();
        CancelPendingHoverMenuClose();
        // Closes the hover menu so it does not overlap the editor.
        DetachHoverMenu(close: true);

        Control previousContent = state.Root.Child;
        Thickness previousPadding = state.Root.Padding;
        double previousWidth = Width;
        double previousMinWidth = MinWidth;
        double previousMaxWidth = MaxWidth;
        // Freezes the currently rendered width so swapping in the text box cannot resize the tab;
        // skipped when the tab has not been laid out yet.
        if (Bounds.Width > 0)
        {
            Width = Bounds.Width;
            MinWidth = Bounds.Width;
            MaxWidth = Bounds.Width;
        }

        FxTextBox input = new FxTextBox
        {
            Text = originalName,
            MaxLength = maxLength,
            Height = state.Root.Height,
            Padding = new Thickness(4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        input.SetFontSizeKey(FontKeys.Normal);
        _inlineRenameInput = input;
        state.Root.Padding = new Thickness(0);
        state.Root.Child = input;

        // finishing blocks re-entry while a finish is running; focusEstablished ignores LostFocus
        // events raised before the editor ever received focus.
        bool finishing = false;
        bool focusEstablished = false;

        void finish(bool save)
        {
            if (finishing || _inlineRenameInput != input)
            {
                return;
            }

            finishing = true;
            // Text is compared after trimming, so "  Page 1 " against "Page 1" skips commit and
            // just closes the editor.
            if (save
                && !string.Equals(input.Text?.Trim(), originalName, StringComparison.Ordinal))
            {
                // A false result from commit rejects the name: the editor stays open and focus is
                // posted back to it.
                if (!commit(input.Text?.Trim() ?? string.Empty))
                {
                    finishing = false;
                    Dispatcher.UIThread.Post(() => input.Focus(), DispatcherPriority.Loaded);
                    return;
                }
            }

            // Restores the original header child, padding and the three width values saved above.
            _inlineRenameInput = null;
            state.Root.Child = previousContent;
            state.Root.Padding = previousPadding;
            Width = previousWidth;
            MinWidth = previousMinWidth;
            MaxWidth = previousMaxWidth;
        }

        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                finish(true);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                finish(false);
            }
        };
        // Losing focus saves the same way Enter does, but only after focus has been gained once.
        input.GotFocus += (_, _) => focusEstablished = true;
        input.LostFocus += (_, _) =>
        {
            if (focusEstablished)
            {
                finish(true);
            }
        };
        // Focus is posted at Loaded priority so it runs after the text box is in the tree; the
        // check skips it if the rename already ended or the header was rebuilt.
        Dispatcher.UIThread.Post(() =>
        {
            if (_inlineRenameInput != input)
            {
                return;
            }

            input.Focus();
            input.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Lays out the title in a star column and an optional menu button in an Auto column, so the
    /// title is ellipsized rather than pushing the button out.
    /// </summary>
    private PageTabHeaderState BuildTabHeader(string name)
    {
        FxBorder root = new FxBorder
        {
            Height = PageTabHeaderHeight,
            CornerRadius = new CornerRadius(PageTabCornerRadius),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
        };
        root.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone);
        root.SetBorderThicknessMetric(FxComponentThemeTokens.MetricKey(
            "avalonia.navigation.pageTabBar",
            "BorderThickness"));

        FxGrid headerGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        headerGrid.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);

        FxTextBlock title = new FxTextBlock
        {
            Text = name,
            Variant = FxTextBlockVariant.Body,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Left,
        };
        title.SetFontSizeKey(FontKeys.Normal);
        ToolTip.SetTip(title, name);
        Grid.SetColumn(title, 0);
        headerGrid.Children.Add(title);

        // The button appears only when a menu callback exists and hover mode is off; in hover mode
        // the menu opens from the header root instead.
        if (_onOpenMenu is not null && !_openMenuOnPointerEnter)
        {
            FxButton menuButton = PanelHeaderActionButtonFactory.CreateIconButton(
                IconKeys.CommonEllipsis,
                16,
                true,
                true,
                1,
                "页面菜单",
                button => _onOpenMenu(button));
            menuButton.Margin = new Thickness(0);
            Grid.SetColumn(menuButton, 1);
            headerGrid.Children.Add(menuButton);
        }

        root.Child = headerGrid;

        // UpdateTitle stores this object in Tag; other handlers find the header through it.
        PageTabHeaderState headerState = new PageTabHeaderState(root, title);
        // Passes ApplySelectionVisual for this header to BindThemeTokens on the root border.
        root.BindThemeTokens(() => ApplySelectionVisual(headerState));
        return headerState;
    }

    /// <summary>
    /// Cancelling a pending close here keeps an open menu alive when the pointer returns from the
    /// menu to the tab.
    /// </summary>
    private void OnPointerEntered(object sender, PointerEventArgs e)
    {
        if (Tag is not PageTabHeaderState headerState)
        {
            return;
        }

        headerState.IsHovered = true;
        ApplySelectionVisual(headerState);
        CancelPendingHoverMenuClose();
        ScheduleHoverMenuOpen(headerState.Root);
    }

    private void OnPointerExited(object sender, PointerEventArgs e)
    {
        HandlePointerExited(e.GetPosition(this));
    }

    /// <summary>
    /// An exit reported while the pointer is still inside the tab's local rectangle is ignored, so
    /// hover state and the menu are kept.
    /// </summary>
    private void HandlePointerExited(Point pointerPosition)
    {
        if (Tag is not PageTabHeaderState headerState)
        {
            return;
        }

        Rect bounds = new Rect(Bounds.Size);
        if (bounds.Contains(pointerPosition))
        {
            return;
        }

        headerState.IsHovered = false;
        ApplySelectionVisual(headerState);
        CancelPendingHoverMenuOpen();
        ScheduleHoverMenuClose();
    }

    /// <summary>
    /// Runs only in hover mode and when no hover menu is open. The timer re-checks IsHovered before
    /// opening.
    /// </summary>
    private void ScheduleHoverMenuOpen(Control placementTarget)
    {
        if (!_openMenuOnPointerEnter || _hoverMenu?.IsOpen == true)
        {
            return;
        }

        CancelPendingHoverMenuOpen();
        if (_hoverMenuOpenDelay == TimeSpan.Zero)
        {
            OpenMenuFromPointerEnter(placementTarget);
            return;
        }

        _hoverOpenTimer = DispatcherTimer.RunOnce(() =>
        {
            _hoverOpenTimer = null;
            if (Tag is PageTabHeaderState headerState && headerState.IsHovered)
            {
                OpenMenuFromPointerEnter(placementTarget);
            }
        }, _hoverMenuOpenDelay, DispatcherPriority.Input);
    }

    private void CancelPendingHoverMenuOpen()
    {
        _hoverOpenTimer?.Dispose();
        _hoverOpenTimer = null;
    }

    /// <summary>
    /// With no menu callback the invoke yields null, and AttachHoverMenu then only clears the old
    /// menu.
    /// </summary>
    private void OpenMenuFromPointerEnter(Control placementTarget)
    {
        if (!_openMenuOnPointerEnter || _hoverMenu?.IsOpen == true)
        {
            return;
        }

        AttachHoverMenu(_onOpenMenu?.Invoke(placementTarget));
    }

    /// <summary>
    /// The previous menu is released without closing it, then the new one is tracked so pointer
    /// moves between tab and menu can be followed.
    /// </summary>
    private void AttachHoverMenu(FxContextMenu menu)
    {
        DetachHoverMenu(close: false);
        _hoverMenu = menu;
        if (menu is null)
        {
            return;
        }

        menu.PointerEntered += OnHoverMenuPointerEntered;
        menu.PointerExited += OnHoverMenuPointerExited;
        menu.Closed += OnHoverMenuClosed;
    }

    private void OnHoverMenuPointerEntered(object sender, PointerEventArgs e)
    {
        CancelPendingHoverMenuClose();
    }

    private void OnHoverMenuPointerExited(object sender, PointerEventArgs e)
    {
        ScheduleHoverMenuClose();
    }

    /// <summary>
    /// Closes after HoverMenuCloseDelay only if, by then, the pointer is over neither the tab nor
    /// the menu.
    /// </summary>
    private void ScheduleHoverMenuClose()
    {
        if (!_openMenuOnPointerEnter || _hoverMenu?.IsOpen != true)
        {
            return;
        }

        CancelPendingHoverMenuClose();
        _hoverCloseTimer = DispatcherTimer.RunOnce(() =>
        {
            _hoverCloseTimer = null;
            CloseHoverMenuIfPointerOutside();
        }, HoverMenuCloseDelay, DispatcherPriority.Input);
    }

    private void CancelPendingHoverMenuClose()
    {
        _hoverCloseTimer?.Dispose();
        _hoverCloseTimer = null;
    }

    private void CloseHoverMenuIfPointerOutside()
    {
        if (!IsPointerOver && _hoverMenu is { IsOpen: true, IsPointerOver: false } menu)
        {
            menu.Close();
        }
    }

    /// <summary>
    /// Dropping the reference after any close lets the next hover open a fresh menu.
    /// </summary>
    private void OnHoverMenuClosed(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        DetachHoverMenu(close: false);
    }

    /// <summary>
    /// In drop mode, presses on buttons or text boxes, or during a rename, are left entirely to
    /// those controls, without even base handling.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (_reorderOnDrop && (_inlineRenameInput is not null || IsInteractivePointerSource(e.Source)))
        {
            return;
        }

        // Without drop mode, base handling runs before any reorder tracking.
        if (!_reorderOnDrop)
        {
            base.OnPointerPressed(e);
        }

        // In drop mode, base handling runs here only when the press will not be tracked; otherwise
        // selection waits for release.
        if (!CanReorder || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            if (_reorderOnDrop)
            {
                base.OnPointerPressed(e);
            }
            return;
        }

        _reorderPressPosition = e.GetPosition(this);
        // Cancels a pending settle from an earlier drop.
        _settleTimer?.Dispose();
        _settleTimer = null;
        _reorderRoot = TopLevel.GetTopLevel(this);
        _reorderPressRootPosition = _reorderRoot is null
            ? _reorderPressPosition
            : e.GetPosition(_reorderRoot);
        _isReorderPressed = true;
        _isReorderDragging = false;
        // Capture makes later moves and the release arrive here even when the pointer leaves the
        // tab.
        e.Pointer.Capture(this);
        if (_reorderOnDrop)
        {
            // Marking it handled in drop mode keeps the press from selecting the tab immediately.
            e.Handled = true;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // Moves are ignored unless this tab recorded a press and the left button is still down.
        if (!_isReorderPressed || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        Point position = e.GetPosition(this);
        if (!_isReorderDragging)
        {
            // Either axis alone can start the drag: a press at (10,10) moved to (14,16) differs by
            // 6 on Y, which meets the threshold of 5.
            if (Math.Abs(position.X - _reorderPressPosition.X) >= ReorderDragThreshold
                || Math.Abs(position.Y - _reorderPressPosition.Y) >= ReorderDragThreshold)
            {
                _isReorderDragging = true;
                // Drop mode lifts the tab above its neighbours, makes it translucent and gives it
                // a transform to slide with.
                if (_reorderOnDrop)
                {
                    _previousZIndex = ZIndex;
                    ZIndex = 3;
                    RenderTransform = new TranslateTransform();
                    Opacity = 0.85;
                }
                CancelPendingHoverMenuOpen();
                CancelPendingHoverMenuClose();
                // A started drag closes any hover menu and cancels its timers.
                DetachHoverMenu(close: true);
            }
        }

        if (_isReorderDragging)
        {
            PixelPoint pointerScreenPosition = this.PointToScreen(position);
            if (_reorderOnDrop
                && RenderTransform is TranslateTransform transform
                && _reorderRoot is not null)
            {
                // Measured against the top level because the tab's own coordinates shift with its
                // transform; only X is applied, so the tab slides horizontally.
                Point rootPosition = e.GetPosition(_reorderRoot);
                transform.X = rootPosition.X - _reorderPressRootPosition.X;
            }
            _reorderDragMoved?.Invoke(pointerScreenPosition);
            e.Handled = true;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // Mirrors the press filter, but only when this tab has no press in progress, so a drag
        // that ends over a button still completes.
        if (_reorderOnDrop && !_isReorderPressed
            && (_inlineRenameInput is not null || IsInteractivePointerSource(e.Source)))
        {
            return;
        }

        // Flags are snapshotted and cleared before capture is released, so the capture-lost
        // handler does not treat a normal drop as a cancel.
        bool hasDraggedThisPress = _isReorderDragging;
        bool wasPressed = _isReorderPressed;
        _isReorderPressed = false;
        _isReorderDragging = false;
        if (_reorderOnDrop)
        {
            Opacity = 1;
        }

        if (ReferenceEquals(e.Pointer.Captured, this))
        {
            e.Pointer.Capture(null);
        }

        if (!_reorderOnDrop)
        {
            base.OnPointerReleased(e);
        }

        // _isCompletingReorder is set only while the completion callback runs and is cleared even
        // if that callback throws.
        if (hasDraggedThisPress)
        {
            _isCompletingReorder = true;
            try
            {
                _reorderDragCompleted?.Invoke();
            }
            finally
            {
                _isCompletingReorder = false;
            }

            // Uses the "duration.normal" resource, falling back to 150 ms when it is zero or
            // negative.
            TimeSpan settleDuration = ResourceMap.FindResourceAs<TimeSpan>("duration.normal");
            _settleTimer = DispatcherTimer.RunOnce(() =>
            {
                _settleTimer = null;
                ZIndex = _previousZIndex;
            }, settleDuration > TimeSpan.Zero ? settleDuration : TimeSpan.FromMilliseconds(150));
            e.Handled = true;
        }
        else if (_reorderOnDrop && wasPressed)
        {
            Point releasePosition = e.GetPosition(this);
            // A click without a drag selects only when released inside the tab, so releasing at X
            // = -3 does nothing.
            if (releasePosition.X >= 0d
                && releasePosition.X <= Bounds.Width
                && releasePosition.Y >= 0d
                && releasePosition.Y <= Bounds.Height)
            {
                if (ItemsControl.ItemsControlFromItemContainer(this) is TabControl tabControl)
                {
                    tabControl.SelectedItem = this;
                }
            }
            e.Handled = true;
        }
        else if (_reorderOnDrop)
        {
            base.OnPointerReleased(e);
        }
    }

    /// <summary>
    /// True when the source, or any visual ancestor of it, is a Button or TextBox.
    /// </summary>
    private static bool IsInteractivePointerSource(object source)
    {
        return source is Visual visual
            && (visual is Button or TextBox
                || visual.GetVisualAncestors().Any(ancestor =>
                    ancestor is Button or TextBox));
    }

    /// <summary>
    /// Any capture loss during a drag is reported as a cancel and undoes the drag visuals.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        if (_isReorderDragging)
        {
            _reorderDragCancelled?.Invoke();
        }
        if (_reorderOnDrop && _isReorderDragging)
        {
            RenderTransform = null;
            ZIndex = _previousZIndex;
        }
        _isReorderPressed = false;
        _isReorderDragging = false;
        if (_reorderOnDrop)
        {
            Opacity = 1;
        }
        base.OnPointerCaptureLost(e);
    }

    /// <summary>
    /// Handlers are removed before closing, so this menu's Closed event cannot call back into the
    /// detach.
    /// </summary>
    private void DetachHoverMenu(bool close)
    {
        FxContextMenu menu = _hoverMenu;
        _hoverMenu = null;
        if (menu is null)
        {
            return;
        }

        menu.PointerEntered -= OnHoverMenuPointerEntered;
        menu.PointerExited -= OnHoverMenuPointerExited;
        menu.Closed -= OnHoverMenuClosed;
        if (close && menu.IsOpen)
        {
            menu.Close();
        }
    }

    /// <summary>
    /// Removal from the tree ends a press or drag and any hover menu. ZIndex is restored right away
    /// only when no drag is running and no completion is in progress.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _settleTimer?.Dispose();
        _settleTimer = null;
        if (_reorderOnDrop && !_isReorderDragging && !_isCompletingReorder)
        {
            ZIndex = _previousZIndex;
        }
        if (_isReorderDragging)
        {
            _reorderDragCancelled?.Invoke();
        }
        if (_reorderOnDrop && _isReorderDragging)
        {
            RenderTransform = null;
            ZIndex = _previousZIndex;
        }
        _isReorderPressed = false;
        _isReorderDragging = false;
        if (_reorderOnDrop)
        {
            Opacity = 1;
        }
        CancelPendingHoverMenuOpen();
        CancelPendingHoverMenuClose();
        DetachHoverMenu(close: true);
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Reacts only to this tab's own IsSelected changes, and only once a header state exists.
    /// </summary>
    private void OnTabItemPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, this)
            || e.Property?.Name != nameof(IsSelected)
            || Tag is not PageTabHeaderState headerState)
        {
            return;
        }

        ApplySelectionVisual(headerState);
    }

    /// <summary>
    /// Selection overrides hover for the background, while border and foreground depend on
    /// selection alone. A selected title uses medium weight.
    /// </summary>
    private void ApplySelectionVisual(PageTabHeaderState headerState)
    {
        bool isSelected = IsSelected;
        string backgroundKey = isSelected
            ? "activeBackground"
            : headerState.IsHovered
                ? "hoverBackground"
                : "background";
        string borderKey = isSelected ? "activeBorder" : "border";
        string foregroundKey = isSelected ? "activeForeground" : "foreground";

        headerState.Root.SetBackgroundKey(FxComponentThemeTokens.BrushKey(
            "avalonia.navigation.pageTabBar",
            backgroundKey));
        headerState.Root.SetBorderBrushKey(FxComponentThemeTokens.BrushKey(
            "avalonia.navigation.pageTabBar",
            borderKey));
        headerState.Title.SetForegroundKey(FxComponentThemeTokens.BrushKey(
            "avalonia.navigation.pageTabBar",
            foregroundKey));
        headerState.Title.FontWeight = isSelected ? FontWeight.Medium : FontWeight.Normal;
    }

    /// <summary>
    /// A new instance is made on every UpdateTitle, so hover state starts false after each rebuild.
    /// </summary>
    private sealed class PageTabHeaderState
    {
        public PageTabHeaderState(FxBorder root, FxTextBlock title)
        {
            Root = root;
            Title = title;
        }

        public FxBorder Root { get; }

        public FxTextBlock Title { get; }

        public bool IsHovered { get; set; }
    }
}
