/*
 * Shows one detached layout node as a borderless, shadowed, resizable window whose content is a
 * widget control and whose top bar is a drag strip of tabs. Pointer handlers on the content, the
 * bar and each tab share one set of drag fields. A press on a tab either switches the active tab
 * on release or, once moved past the threshold, hides the window behind a ghost and ends in a
 * merge, a dock, a detach into a new window, or a cancel. Every change to the node's tabs goes
 * through RemoveTabAt or RebuildActiveContent, followed by a rebuild of the title bar. Open
 * windows are kept in GalvaRiaFloatingWindowRegistry, which is how one window finds another to
 * merge into.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.DiyPage;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GalvaRia.Workspace.DiyPage;

public class DiyFloatingWindow : Window
{
    private const double HeaderlessDragHandleMinWidth = 48.0;
    /// <summary>
    /// Padding kept around the visible surface inside the transparent window, so the shadow drawn
    /// by the shadow surface has room and is not clipped at the window edge.
    /// </summary>
    private const double ShadowHostPadding = 20.0;
    private const double FloatingContentWidth = 420.0;
    private const double FloatingContentHeight = 340.0;
    /// <summary>
    /// Holds the live widget control. Its Child is replaced on each tab switch and disposed when
    /// the window closes.
    /// </summary>
    private readonly Border _contentSlot = new FxBorder();
    private readonly Border _windowShadowSurface = new FxBorder();
    private readonly Border _windowSurface = new FxBorder();
    private readonly Border _windowHost = new FxBorder();
    private readonly Grid _windowResizeGrid = new FxGrid();
    /// <summary>
    /// The layout node this window shows. Its Tabs list and ActiveTabIndex are changed in place by
    /// tab removal, merge and switching.
    /// </summary>
    private readonly DiyLayoutNode _node;
    /// <summary>
    /// Pixel distance, in the dragged control's coordinates, that a pressed pointer must move on
    /// either axis before a tab press becomes a drag instead of a click.
    /// </summary>
    private const double DragThreshold = 5.0;
    private const double ResizeHandleThickness = 6.0;
    /// <summary>
    /// Added to the window's Y position while a tab drag is active. The real position is saved in
    /// _redockRestorePosition and put back when the drag ends.
    /// </summary>
    private const int RedockHiddenOffsetY = 32000;
    /// <summary>
    /// True from a left press on a tab or title until its release. It also stops the bar's own
    /// window-move handlers from acting during that time.
    /// </summary>
    private bool _titlePointerDown;
    private PixelPoint _redockRestorePosition;
    private PixelPoint _lastRedockScreenPoint;
    /// <summary>
    /// Set once a drag has recorded a screen point, and cleared on each new press, so a release
    /// uses a point from the current drag only.
    /// </summary>
    private bool _hasLastRedockScreenPoint;
    private bool _titleDragActive;
    private Point _titlePressPos;
    private Window? _dragGhost;
    /// <summary>
    /// Shared by the content-area move and the bar move. Both start from the same window and
    /// pointer origin fields and update Position the same way.
    /// </summary>
    private bool _contentDragActive;
    private PixelPoint _contentDragStartScreenPoint;
    private PixelPoint _contentDragStartWindowPosition;
    private IDiyPanelTitleProvider? _titleProvider;
    /// <summary>
    /// Kept so the exact delegate that was added to TitleChanged can be removed again when the
    /// provider changes or the window closes.
    /// </summary>
    private Action<string>? _titleChangedHandler;
    /// <summary>
    /// The top row, 32 units high, holds the chrome bar. Row 1 holds the content container.
    /// RefreshTitleBar rebuilds every row-0 child.
    /// </summary>
    private readonly Grid _rootGrid = new FxGrid { RowDefinitions = new RowDefinitions("32,*") };
    private readonly Grid _contentGrid = new FxGrid { RowDefinitions = new RowDefinitions("Auto,*") };
    private readonly Border _contentContainer = new FxBorder();
    /// <summary>
    /// The tab strip built for the current chrome bar. The panel header row reuses it when asking
    /// the owner page for its group button, so the chrome bar must be built before the header.
    /// </summary>
    private Control? _floatingTabStrip;
    private Border? _tabStripHost;
    private Border? _chromeBar;
    /// <summary>
    /// The other floating window whose tab strip is under the pointer during a drag. Only one
    /// window is highlighted at a time.
    /// </summary>
    private DiyFloatingWindow? _mergeHoverTarget;
    /// <summary>
    /// Index of the tab being dragged, or -1 when the press came from the single title text shown
    /// for a node with no tabs.
    /// </summary>
    private int _draggingTabIndex = -1;

    public string WidgetKey { get; set; } = string.Empty;
    public string WidgetTitle { get; set; } = string.Empty;
    public DiyPage? OwnerDiyPage { get; set; }

    /// <summary>The workspace page the window belongs to; a tab detached from it opens on the same page.</summary>
    public Guid? OwnerWorkspacePageId { get; set; }
    public DiyLayoutNode Node => _node;

    /// <summary>Identifies this window instance (not its panel) for as long as it lives.</summary>
    public Guid FloatingInstanceId { get; } = Guid.NewGuid();
    private bool _hasClosed;

    public event EventHandler<DiyLayoutNode>? ReattachRequested;
    public event EventHandler<string>? WindowClosed;

    /// <summary>
    /// Builds the visual nesting from the outside in: host with shadow padding, resize grid (shadow
    /// surface plus eight edge handles), shadow surface, rounded window surface, root grid with
    /// chrome and content rows. OwnerDiyPage cannot be set before the constructor body runs, so the
    /// chrome and header built here always lack the owner's header state.
    /// InitializeOwnerIntegration rebuilds them once the owner is known.
    /// </summary>
    public DiyFloatingWindow(DiyLayoutNode node, Control widgetContent)
    {
        ThemeMetricAutoBinder.EnableFor(this);
        _node = node;
        Title = node.Title;
        UpdateWindowAutomationMetadata();
        Width = 460.0;
        Height = 380.0;
        CanResize = true;
        // The system frame is removed and the client area extends under it. Dragging, resizing and
        // the close/minimize/maximize dots are all provided by this class's own controls.
        ExtendClientAreaToDecorationsHint = true;
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        // Transparent is requested first so the shadow outside the rounded surface shows through.
        // None is listed as the fallback level.
        TransparencyLevelHint = new[]
        {
            WindowTransparencyLevel.Transparent,
            WindowTransparencyLevel.None,
        };

        _windowSurface.SetBackgroundKey("Brush.SurfaceTertiary");
        _windowSurface.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        _windowSurface.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);
        _windowSurface.ClipToBounds = true;

        _windowShadowSurface.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        _windowShadowSurface.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        _windowShadowSurface.SetShadowMetrics("ShadowLgColor", ComponentMetricKeys.ShadowLgOffsetY, ComponentMetricKeys.ShadowLgBlur, 0.0, 0.0);
        _windowShadowSurface.ClipToBounds = false;
        _windowShadowSurface.Child = _windowSurface;

        _windowHost.Padding = new Thickness(ShadowHostPadding);
        _windowHost.ClipToBounds = false;
        _windowResizeGrid.Children.Add(_windowShadowSurface);
        AddResizeHandles(_windowResizeGrid);
        _windowHost.Child = _windowResizeGrid;
        // Starts with the inactive border brush. The Opened and Activated handlers switch it to
        // the active one.
        ApplyWindowSelectionVisual(false);

        _contentSlot.Child = widgetContent;
        _contentContainer.SetBackgroundKey("Brush.SurfaceSecondary");
        _contentContainer.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);
        _contentContainer.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        _contentContainer.ClipToBounds = true;

        _contentGrid.Children.Add(_contentSlot);
        Grid.SetRow(_contentSlot, 1);
        _contentContainer.Child = _contentGrid;

        _windowSurface.Child = _rootGrid;

        var chrome = BuildWindowChromeBar();
        Grid.SetRow(chrome, 0);
        _rootGrid.Children.Add(chrome);
        var panelHeader = BuildPanelHeaderRow();
        Grid.SetRow(panelHeader, 0);
        _contentGrid.Children.Insert(0, panelHeader);

        Grid.SetRow(_contentContainer, 1);
        _rootGrid.Children.Add(_contentContainer);

        Content = _windowHost;
        // Content drag is attached to _contentSlot once here. The slot itself survives tab
        // switches, so only its Child changes.
        AttachContentDrag();

        Opened += OnFloatingWindowOpened;
        Activated += OnFloatingWindowActivated;
        Deactivated += OnFloatingWindowDeactivated;
        Closed += OnFloatingWindowClosed;
    }

    /// <summary>
    /// Adds the four corners and four sides. Corner handles are 6×6 squares. Side handles span
    /// their edge through Stretch alignment and are 6 units thick.
    /// </summary>
    private void AddResizeHandles(Grid rootGrid)
    {
        AddResizeHandle(rootGrid, WindowEdge.NorthWest, StandardCursorType.TopLeftCorner, HorizontalAlignment.Left, VerticalAlignment.Top);
        AddResizeHandle(rootGrid, WindowEdge.North, StandardCursorType.TopSide, HorizontalAlignment.Stretch, VerticalAlignment.Top);
        AddResizeHandle(rootGrid, WindowEdge.NorthEast, StandardCursorType.TopRightCorner, HorizontalAlignment.Right, VerticalAlignment.Top);
        AddResizeHandle(rootGrid, WindowEdge.West, StandardCursorType.LeftSide, HorizontalAlignment.Left, VerticalAlignment.Stretch);
        AddResizeHandle(rootGrid, WindowEdge.East, StandardCursorType.RightSide, HorizontalAlignment.Right, VerticalAlignment.Stretch);
        AddResizeHandle(rootGrid, WindowEdge.SouthWest, StandardCursorType.BottomLeftCorner, HorizontalAlignment.Left, VerticalAlignment.Bottom);
        AddResizeHandle(rootGrid, WindowEdge.South, StandardCursorType.BottomSide, HorizontalAlignment.Stretch, VerticalAlignment.Bottom);
        AddResizeHandle(rootGrid, WindowEdge.SouthEast, StandardCursorType.BottomRightCorner, HorizontalAlignment.Right, VerticalAlignment.Bottom);
    }

    private void AddResizeHandle(
        Grid rootGrid,
        WindowEdge edge,
        StandardCursorType cursorType,
        HorizontalAlignment horizontalAlignment,
        VerticalAlignment verticalAlignment)
    {
        var handle = new FxBorder
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(cursorType),
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = verticalAlignment,
            ZIndex = 1000,
        };
        // A stretched axis takes the full edge length, so the thickness is set only on the axes
        // that are not stretched. That leaves both set for a corner.
        if (horizontalAlignment != HorizontalAlignment.Stretch)
        {
            handle.Width = ResizeHandleThickness;
        }

        if (verticalAlignment != VerticalAlignment.Stretch)
        {
            handle.Height = ResizeHandleThickness;
        }

        // Starts the platform resize drag only for a left press on a resizable, non-maximized
        // window. The event is marked handled so the press does not also reach the content or bar
        // move handlers.
        handle.PointerPressed += (_, e) =>
        {
            if (!CanResize || WindowState == WindowState.Maximized || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            BeginResizeDrag(edge, e);
            e.Handled = true;
        };
        rootGrid.Children.Add(handle);
    }

    private void OnFloatingWindowOpened(object? sender, System.EventArgs e)
    {
        // Registration on open and removal on close keep the registry limited to live windows.
        // FindFloatingMergeTarget relies on this list.
        GalvaRiaFloatingWindowRegistry.Register(this);
        ApplyWindowSelectionVisual(true);
    }

    private void OnFloatingWindowActivated(object? sender, System.EventArgs e) => ApplyWindowSelectionVisual(true);

    private void OnFloatingWindowDeactivated(object? sender, System.EventArgs e) => ApplyWindowSelectionVisual(false);

    private void OnFloatingWindowClosed(object? sender, System.EventArgs e) => GalvaRiaFloatingWindowRegistry.Unregister(this);

    /// <summary>
    /// Swaps the shadow surface's border brush between the active and the regular resource each
    /// time the window gains or loses focus.
    /// </summary>
    private void ApplyWindowSelectionVisual(bool isSelected)
    {
        _windowShadowSurface.Bind(Border.BorderBrushProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(isSelected ? "Brush.BorderActive" : "Brush.Border12"));
    }

    /// <summary>供 DiyPage 在 Show() 前设置资源，避免无主题资源报错。</summary>
    internal void InitializeOwnerIntegration()
    {
        OwnerDiyPage?.ConfigureSurface(this);
        // The widget passed to the constructor is synced with the owner and, if it reports its own
        // title, subscribed to. Then the title bar is rebuilt with the owner's header state.
        var runtimeWidget = _contentSlot.Child;
        if (runtimeWidget is not null)
        {
            OwnerDiyPage?.SyncFloatingPanelRuntime(_node, runtimeWidget);
            BindRuntimeTitleProvider(runtimeWidget);
        }

        RefreshTitleBar();
    }

    /// <summary>
    /// Drops any earlier subscription first, so at most one provider is wired at a time. Controls
    /// that do not report a title leave both fields null.
    /// </summary>
    private void BindRuntimeTitleProvider(Control control)
    {
        UnbindRuntimeTitleProvider();
        if (control is not IDiyPanelTitleProvider provider)
        {
            return;
        }

        _titleProvider = provider;
        _titleChangedHandler = _ => RefreshRuntimeTitleBar();
        provider.TitleChanged += _titleChangedHandler;
    }

    private void UnbindRuntimeTitleProvider()
    {
        if (_titleProvider is not null && _titleChangedHandler is not null)
        {
            _titleProvider.TitleChanged -= _titleChangedHandler;
        }

        _titleProvider = null;
        _titleChangedHandler = null;
    }

    /// <summary>
    /// TitleChanged may be raised off the UI thread. In that case the method posts itself to the
    /// dispatcher and returns, so the title and the controls are only touched on the UI thread.
    /// </summary>
    private void RefreshRuntimeTitleBar()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshRuntimeTitleBar);
            return;
        }

        Title = ResolveWindowTitle();
        UpdateWindowAutomationMetadata();
        RefreshTitleBar();
    }

    /// <summary>
    /// Removes every row-0 child from both grids, in reverse so that indices stay valid while
    /// removing. Then it inserts a fresh chrome bar and panel header. Grid.GetRow defaults to 0,
    /// which is why the content container and content slot are explicitly placed in row 1:
    /// otherwise they would be removed too. The chrome is built before the header because the
    /// header reuses _floatingTabStrip.
    /// </summary>
    private void RefreshTitleBar()
    {
        for (var i = _rootGrid.Children.Count - 1; i >= 0; i--)
        {
            if (Grid.GetRow(_rootGrid.Children[i]) == 0)
            {
                _rootGrid.Children.RemoveAt(i);
            }
        }

        for (var i = _contentGrid.Children.Count - 1; i >= 0; i--)
        {
            if (Grid.GetRow(_contentGrid.Children[i]) == 0)
            {
                _contentGrid.Children.RemoveAt(i);
            }
        }

        var chrome = BuildWindowChromeBar();
        Grid.SetRow(chrome, 0);
        _rootGrid.Children.Insert(0, chrome);

        var panelHeader = BuildPanelHeaderRow();
        Grid.SetRow(panelHeader, 0);
        _contentGrid.Children.Insert(0, panelHeader);
        UpdateWindowAutomationMetadata();
    }

    private void AttachContentDrag()
    {
        // A left press that does not land on an interactive control starts moving the window. The
        // pointer is captured so moves keep arriving even when the pointer leaves the slot.
        _contentSlot.PointerPressed += (_, e) =>
        {
            if (ShouldStartContentDrag(e))
            {
                _contentDragActive = true;
                _contentDragStartScreenPoint = this.PointToScreen(e.GetPosition(this));
                _contentDragStartWindowPosition = Position;
                e.Pointer.Capture(_contentSlot);
            }
        };

        _contentSlot.PointerMoved += (_, e) =>
        {
            if (!_contentDragActive)
            {
                return;
            }

            // The new position is the start position plus the pointer's screen delta. Example:
            // window at (100,200), press at screen (150,220), pointer now at (170,250); the window
            // moves to (120,230).
            var currentScreenPoint = this.PointToScreen(e.GetPosition(this));
            Position = new PixelPoint(
                _contentDragStartWindowPosition.X + currentScreenPoint.X - _contentDragStartScreenPoint.X,
                _contentDragStartWindowPosition.Y + currentScreenPoint.Y - _contentDragStartScreenPoint.Y);
        };

        _contentSlot.PointerReleased += (_, e) =>
        {
            if (!_contentDragActive)
            {
                return;
            }

            _contentDragActive = false;
            e.Pointer.Capture(null);
        };
    }

    private bool ShouldStartContentDrag(Avalonia.Input.PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_contentSlot).Properties.IsLeftButtonPressed)
        {
            return false;
        }

        return !IsInteractiveContentSource(e.Source as Visual);
    }

    /// <summary>
    /// Walks from the event source up the visual tree, stopping at _contentSlot. Any listed control
    /// type, or any focusable or cursor-bearing input element on that path, counts as interactive.
    /// A press there goes to the control instead of moving the window.
    /// </summary>
    private bool IsInteractiveContentSource(Visual? source)
    {
        for (Visual? current = source; current is not null && current != _contentSlot; current = current.GetVisualParent())
        {
            if (current is Button or TextBox or SelectingItemsControl or ScrollBar or ScrollViewer or Slider or Avalonia.Controls.Primitives.Thumb)
            {
                return true;
            }

            if (current is InputElement inputElement && (inputElement.Focusable || inputElement.Cursor is not null))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a three-column bar: window dots, tab strip and overflow menu. The bar is stored in
    /// _chromeBar for merge hit-testing and highlighting, and it receives the bar move handlers.
    /// Each rebuild replaces the stored references and attaches new handlers to the new bar.
    /// </summary>
    private Control BuildWindowChromeBar()
    {
        var bar = new FxBorder
        {
            Cursor = new Cursor(StandardCursorType.SizeAll),
        };
        bar.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone);
        GalvaRiaAutomation.SetControl(
            bar,
            "自定义页面浮窗标题栏：" + ResolveWindowTitle(),
            "拖拽 Tab 可重新停靠或与其它游离窗合并",
            Avalonia.Automation.Peers.AutomationControlType.TitleBar);
        bar.Bind(
            Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceTertiary"));

        var titleRow = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };

        var trafficLights = BuildTrafficLights();
        Grid.SetColumn(trafficLights, 0);
        titleRow.Children.Add(trafficLights);

        var tabStrip = CreateFloatingTabStrip();
        _floatingTabStrip = tabStrip;

        var tabBorder = new FxBorder
        {
            Child = tabStrip,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(2, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        tabBorder.Bind(
            Border.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
        _tabStripHost = tabBorder;
        Grid.SetColumn(tabBorder, 1);
        titleRow.Children.Add(tabBorder);

        var overflowMenuButton = BuildOverflowMenuButton();
        Grid.SetColumn(overflowMenuButton, 2);
        titleRow.Children.Add(overflowMenuButton);

        bar.Child = titleRow;
        _chromeBar = bar;
        AttachBarDrag(bar);
        return bar;
    }

    /// <summary>
    /// The header row asks the owner page for a group button, a search button and an optional
    /// search box. Without owner header state it uses hidden zero-size placeholders, so the column
    /// layout stays the same. The row is shown and hit-testable only if the state shows tabs or
    /// search, or if a search box was returned.
    /// </summary>
    private Control BuildPanelHeaderRow()
    {
        var shell = new FxBorder();
        shell.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone);
        shell.Bind(
            Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));

        var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        var headerState = OwnerDiyPage?.CreateFloatingHeaderState(_node);
        var tabStrip = _floatingTabStrip ?? new FxStackPanel();
        var badge = OwnerDiyPage is not null && headerState is not null
            ? OwnerDiyPage.CreateFloatingGroupButton(_node, tabStrip)
            : BuildHiddenBadge();
        var searchButton = OwnerDiyPage is not null && headerState is not null
            ? OwnerDiyPage.CreateFloatingSearchButton(_node)
            : BuildHiddenButton();
        var searchBox = OwnerDiyPage?.CreateFloatingHeaderSearchBox(_node);
        if (searchBox is not null)
        {
            // A search box, when provided, takes the place of the search button, so the button is
            // kept in the row but hidden.
            searchButton.IsVisible = false;
            Grid.SetColumn(searchBox, 0);
            row.Children.Add(searchBox);
        }

        Grid.SetColumn(badge, 1);
        row.Children.Add(badge);
        Grid.SetColumn(searchButton, 2);
        row.Children.Add(searchButton);

        shell.Child = row;
        var hasTabs = headerState?.ShowGroupButton == true;
        var hasSearch = headerState?.ShowSearchButton == true || searchBox is not null;
        var headerHasContent = hasTabs || hasSearch;
        shell.IsVisible = headerHasContent;
        shell.IsHitTestVisible = headerHasContent;
        return shell;
    }

    private Control BuildTrafficLights()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 8, 0),
        };
        GalvaRiaAutomation.SetControl(
            panel,
            "浮窗窗口控制",
            "关闭、最小化、最大化浮窗",
            Avalonia.Automation.Peers.AutomationControlType.Group);

        var symbols = new List<TextBlock>();
        var (closeDot, closeSymbol) = MakeTrafficLight("Brush.Red1", "✕", "关闭", CloseFloatingWindow);
        var (minDot, minSymbol) = MakeTrafficLight("Brush.Yellow1", "－", "最小化", () => WindowState = WindowState.Minimized);
        var (maxDot, maxSymbol) = MakeTrafficLight("Brush.Green1", "＋", "最大化", ToggleMaximizeState);
        symbols.Add(closeSymbol);
        symbols.Add(minSymbol);
        symbols.Add(maxSymbol);

        panel.Children.Add(closeDot);
        panel.Children.Add(minDot);
        panel.Children.Add(maxDot);

        // All three symbols fade in together while the pointer is over the group of dots and fade
        // out when it leaves. The coloured dots stay visible.
        panel.PointerEntered += (_, _) => { foreach (var s in symbols) s.Opacity = 1; };
        panel.PointerExited += (_, _) => { foreach (var s in symbols) s.Opacity = 0; };

        return panel;
    }

    private (Border Dot, TextBlock Symbol) MakeTrafficLight(string colorKey, string symbol, string label, Action onClick)
    {
        var symbolText = new FxTextBlock
        {
            Text = symbol,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0,
        };
        symbolText.SetFontSizeKey(FontKeys.Smallest);
        symbolText.Bind(TextBlock.ForegroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.IconOnColor"));

        var dot = new FxBorder
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = symbolText,
        };
        dot.Bind(Border.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(colorKey));
        GalvaRiaAutomation.SetControl(
            dot,
            label,
            label + "浮窗",
            Avalonia.Automation.Peers.AutomationControlType.Button);

        // Each dot keeps its own pressed flag. Only a release that follows a left press on the
        // same dot runs the action, and both events are marked handled so they do not start a
        // window move.
        var pressedInside = false;
        dot.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(dot).Properties.IsLeftButtonPressed)
            {
                pressedInside = true;
                e.Handled = true;
            }
        };
        dot.PointerReleased += (_, e) =>
        {
            if (pressedInside)
            {
                pressedInside = false;
                e.Handled = true;
                onClick();
            }
        };

        return (dot, symbolText);
    }

    private FxButton BuildOverflowMenuButton()
    {
        var contextMenu = DiyPanelActionBuilder.CreatePanelContextMenu();
        return PanelHeaderActionButtonFactory.CreateIconButton(
            FigmaIconKeys.CommonEllipsis24,
            16.0,
            true,
            true,
            1.0,
            "更多",
            btn =>
            {
                // The menu items are cleared and rebuilt on every open, so the menu always holds
                // exactly the one reattach item.
                contextMenu.Items.Clear();
                contextMenu.Items.Add(DiyPanelActionBuilder.CreateMenuItem("恢复停靠", RequestReattach, true));
                contextMenu.PlacementTarget = btn;
                contextMenu.Open(btn);
            });
    }

    private void ToggleMaximizeState()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// With tabs, builds one clickable, draggable chip per tab and styles the active one
    /// differently. Without tabs, shows the window title as a single drag handle whose click does
    /// nothing and whose drag index is -1.
    /// </summary>
    private Control CreateFloatingTabStrip()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
        };

        if (_node.Tabs.Count > 0)
        {
            var tabItems = new List<(Border, TextBlock)>();
            // Caps the active index at the last tab. Example: ActiveTabIndex 4 with 3 tabs
            // highlights tab 2.
            var activeIndex = Math.Min(_node.ActiveTabIndex, _node.Tabs.Count - 1);
            for (var i = 0; i < _node.Tabs.Count; i++)
            {
                var index = i;
                var isActive = i == activeIndex;
                var tabTitle = ResolveTabTitle(i);
                var hasVisibleTitle = !string.IsNullOrWhiteSpace(tabTitle);
                var tabLabel = new FxTextBlock
                {
                    Text = hasVisibleTitle ? tabTitle : " ",
                    VerticalAlignment = VerticalAlignment.Center,
                };
                tabLabel.SetFontSizeKey(isActive ? FontKeys.Smaller : FontKeys.Smallest);
                tabLabel.Bind(TextBlock.ForegroundProperty,
                    new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(isActive ? "Brush.TextPrimary" : "Brush.TextTertiary"));

                var tabBorder = new FxBorder
                {
                    Height = 24,
                    MinWidth = hasVisibleTitle ? 0 : HeaderlessDragHandleMinWidth,
                    Padding = new Thickness(8, 0),
                    CornerRadius = new CornerRadius(4),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = tabLabel,
                };
                tabBorder.Bind(Border.BackgroundProperty,
                    new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        isActive ? "Brush.SurfaceQuaternary" : "Brush.Transparent"));
                // Each chip captures its own loop index, so a click switches to that tab and a
                // drag moves that tab.
                AttachTitleInteraction(tabBorder, () => ShowTab(index, tabItems), index);

                tabItems.Add((tabBorder, tabLabel));
                panel.Children.Add(tabBorder);
            }
        }
        else
        {
            var titleText = new FxTextBlock
            {
                Text = ResolveWindowTitle(),
                VerticalAlignment = VerticalAlignment.Center,
            };
            GalvaRiaAutomation.SetContent(
                titleText,
                ResolveWindowTitle(),
                "浮窗标题",
                Avalonia.Automation.Peers.AutomationControlType.Header);
            titleText.Bind(TextBlock.ForegroundProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceHover"));
            AttachTitleInteraction(titleText, () => { /* no tabs to switch */ });
            panel.Children.Add(titleText);
        }

        return panel;
    }

    /// <summary>
    /// Press records the start point and the tab index. Moves below DragThreshold do nothing: a
    /// move of (3,4) is ignored, (6,0) starts the drag. A release before the drag started counts as
    /// a click and runs onClick. A release after a drag completes it at the last recorded screen
    /// point.
    /// </summary>
    private void AttachTitleInteraction(Control dragTarget, System.Action onClick, int tabIndex = -1)
    {
        dragTarget.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(dragTarget).Properties.IsLeftButtonPressed)
            {
                return;
            }

            _titlePointerDown = true;
            _titleDragActive = false;
            _hasLastRedockScreenPoint = false;
            _draggingTabIndex = tabIndex;
            _titlePressPos = e.GetPosition(dragTarget);
            e.Pointer.Capture(dragTarget);
            e.Handled = true;
        };

        dragTarget.PointerMoved += (_, e) =>
        {
            if (!_titlePointerDown)
            {
                return;
            }

            var pos = e.GetPosition(dragTarget);
            if (!_titleDragActive)
            {
                var dx = Math.Abs(pos.X - _titlePressPos.X);
                var dy = Math.Abs(pos.Y - _titlePressPos.Y);
                if (dx < DragThreshold && dy < DragThreshold)
                {
                    return;
                }

                // On the first move past the threshold, the real position is saved and the window
                // is shifted out of place with its content hidden. A ghost window is then shown at
                // the pointer instead. CompleteTitleDrag undoes the shift and restores the
                // content.
                _titleDragActive = true;
                var screenPt = CaptureRedockScreenPoint(e);
                _redockRestorePosition = Position;
                Position = new PixelPoint(Position.X, Position.Y + RedockHiddenOffsetY);
                _contentSlot.IsVisible = false;
                _dragGhost = CreateDragGhost();
                _dragGhost.Position = DiyDockVisualHelper.ResolveDragGhostPosition(screenPt);
                _dragGhost.Show();
                UpdateDragHints(screenPt);
                return;
            }

            var currentScreenPt = CaptureRedockScreenPoint(e);
            if (_dragGhost is not null)
            {
                _dragGhost.Position = DiyDockVisualHelper.ResolveDragGhostPosition(currentScreenPt);
            }
            UpdateDragHints(currentScreenPt);
            // The cursor turns into a "no" sign when the owner reports that the last dock hint is
            // blocked, and returns to default otherwise.
            var blocked = OwnerDiyPage?.IsLastDockHintBlocked ?? false;
            dragTarget.Cursor = blocked ? new Cursor(StandardCursorType.No) : null;
        };

        dragTarget.PointerReleased += (_, e) =>
        {
            if (!_titlePointerDown)
            {
                return;
            }

            _titlePointerDown = false;
            e.Pointer.Capture(null);
            dragTarget.Cursor = null;

            if (!_titleDragActive)
            {
                onClick();
                return;
            }

            _titleDragActive = false;
            _dragGhost?.Close();
            _dragGhost = null;

            // The last screen point recorded during the move sequence is used when one exists. The
            // release event's position is used only when none was recorded.
            var screenPt = _hasLastRedockScreenPoint ? _lastRedockScreenPoint : CaptureRedockScreenPoint(e);
            CompleteTitleDrag(screenPt);
        };
    }

    /// <summary>
    /// Moves the merge highlight only when the target window changes. Over another window's tab
    /// strip, the owner's dock preview is cancelled. Elsewhere, the owner is asked to update its
    /// dock hint for the point.
    /// </summary>
    private void UpdateDragHints(PixelPoint screenPt)
    {
        var target = FindFloatingMergeTarget(screenPt);
        if (target != _mergeHoverTarget)
        {
            _mergeHoverTarget?.SetTabStripMergeHighlight(false);
            _mergeHoverTarget = target;
            _mergeHoverTarget?.SetTabStripMergeHighlight(true);
        }

        if (target is not null)
        {
            OwnerDiyPage?.CancelFloatDock();
        }
        else
        {
            OwnerDiyPage?.UpdateDockedDragHint(screenPt);
        }
    }

    /// <summary>
    /// The window is restored to its saved position and its content shown before deciding the
    /// outcome. Outcomes are tried in order: merge into the highlighted window, dock through the
    /// owner, detach into a new window, or cancel. The merge and detach outcomes need a valid tab
    /// index.
    /// </summary>
    private void CompleteTitleDrag(PixelPoint screenPt)
    {
        var mergeTarget = _mergeHoverTarget;
        _mergeHoverTarget?.SetTabStripMergeHighlight(false);
        _mergeHoverTarget = null;

        Position = _redockRestorePosition;
        _contentSlot.IsVisible = true;

        var tabIndex = _draggingTabIndex;
        var hasValidTab = tabIndex >= 0 && tabIndex < _node.Tabs.Count;

        // 1) 拖到另一个游离窗口标签条 → 合并（标签页内组件）
        if (mergeTarget is not null && hasValidTab)
        {
            var tab = _node.Tabs[tabIndex];
            // Whether the moved tab was active is read before RemoveTabAt shifts the indices.
            // FinalizeAfterTabRemoval needs that value to decide between a full content rebuild
            // and a tab-strip refresh.
            var wasActive = tabIndex == _node.ActiveTabIndex;
            RemoveTabAt(tabIndex);
            mergeTarget.AcceptMergedTab(tab);
            mergeTarget.Activate();
            OwnerDiyPage?.CancelFloatDock();
            FinalizeAfterTabRemoval(wasActive);
            return;
        }

        // 2) 拖到停靠面板 → 停靠
        if (OwnerDiyPage is not null && OwnerDiyPage.UpdateDockedDragHint(screenPt))
        {
            // With zero or one tab, the whole node is docked and this window closes. Caches are
            // cleared first and the title subscription is dropped before Close.
            if (_node.Tabs.Count <= 1)
            {
                PrepareWholeWindowRedock();
                OwnerDiyPage.CommitFloatDock(_node);
                UnbindRuntimeTitleProvider();
                Close();
                return;
            }

            if (hasValidTab)
            {
                var tab = _node.Tabs[tabIndex];
                var wasActive = tabIndex == _node.ActiveTabIndex;
                var dockNode = OwnerDiyPage.CreateDockNodeFromTab(tab);
                RemoveTabAt(tabIndex);
                OwnerDiyPage.CommitFloatDock(dockNode);
                FinalizeAfterTabRemoval(wasActive);
                return;
            }

            OwnerDiyPage.CancelFloatDock();
            return;
        }

        // 3) 拖出本窗口且无合并/停靠目标 → 单标签页剥离为新浮窗
        if (hasValidTab && _node.Tabs.Count > 1 && !IsScreenPointInsideSelf(screenPt))
        {
            var tab = _node.Tabs[tabIndex];
            var wasActive = tabIndex == _node.ActiveTabIndex;
            RemoveTabAt(tabIndex);
            OwnerDiyPage?.SpawnFloatingFromDetachedTab(tab, screenPt, OwnerWorkspacePageId);
            FinalizeAfterTabRemoval(wasActive);
            return;
        }

        OwnerDiyPage?.CancelFloatDock();
    }

    /// <summary>
    /// A window left with no tabs closes. If the active tab was removed, the new active widget is
    /// created. Otherwise only the tab strip changes, so only the title bar is rebuilt.
    /// </summary>
    private void FinalizeAfterTabRemoval(bool wasActiveRemoved)
    {
        if (_node.Tabs.Count == 0)
        {
            UnbindRuntimeTitleProvider();
            Close();
            return;
        }

        if (wasActiveRemoved)
        {
            RebuildActiveContent();
        }
        else
        {
            RefreshTitleBar();
        }
    }

    /// <summary>
    /// Returns the first other registered visible window whose chrome bar contains the point, or
    /// null. The enumeration order of the registry decides the result when windows overlap.
    /// </summary>
    private DiyFloatingWindow? FindFloatingMergeTarget(PixelPoint screenPt)
    {
        foreach (var window in GalvaRiaFloatingWindowRegistry.GetVisibleWindows())
        {
            if (ReferenceEquals(window, this))
            {
                continue;
            }

            if (window is DiyFloatingWindow float_win && float_win.HitTestTabStrip(screenPt))
            {
                return float_win;
            }
        }

        return null;
    }

    /// <summary>命中本窗口 Tab 条，用于游离窗互相合并。</summary>
    internal bool HitTestTabStrip(PixelPoint screenPt)
    {
        // A bar that is missing, hidden, not in a top level or of zero size cannot be hit. This
        // also keeps PointToScreen from being called on a control with no window.
        if (_chromeBar is null || !_chromeBar.IsVisible || TopLevel.GetTopLevel(_chromeBar) is null)
        {
            return false;
        }

        if (_chromeBar.Bounds.Width <= 0 || _chromeBar.Bounds.Height <= 0)
        {
            return false;
        }

        // Converts the bar's two opposite corners to screen pixels and tests the point against
        // that rectangle. The edges count as inside.
        var topLeft = _chromeBar.PointToScreen(new Point(0, 0));
        var bottomRight = _chromeBar.PointToScreen(new Point(_chromeBar.Bounds.Width, _chromeBar.Bounds.Height));
        return screenPt.X >= topLeft.X
               && screenPt.X <= bottomRight.X
               && screenPt.Y >= topLeft.Y
               && screenPt.Y <= bottomRight.Y;
    }

    internal void SetTabStripMergeHighlight(bool on)
    {
        _chromeBar?.Bind(Border.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                on ? "Brush.SurfaceBrand" : "Brush.SurfaceQuaternary"));
    }

    /// <summary>
    /// The incoming tab is appended and made active, and the node's cached widget is dropped, so
    /// RebuildActiveContent creates the control for it.
    /// </summary>
    internal void AcceptMergedTab(DiyPanelTabEntry tab)
    {
        _node.Tabs.Add(tab);
        _node.ActiveTabIndex = _node.Tabs.Count - 1;
        _node.CachedWidget = null;
        RebuildActiveContent();
    }

    /// <summary>单组件按默认标签合并。</summary>
    internal void AcceptMergedWidget(string widgetKey)
    {
        var title = DiyWidgetCatalog.GetDisplayName(widgetKey);
        _node.InsertAt(DockPosition.Center, widgetKey, title);
        RebuildActiveContent();
    }

    /// <summary>
    /// Keeps the same tab active where possible. Example with tabs [A,B,C]: active 2, remove 0,
    /// active becomes 1 (still C). Active 1, remove 1, index stays 1 and now points at C. Active 2,
    /// remove 2, index becomes 1. An emptied list resets to 0.
    /// </summary>
    private void RemoveTabAt(int index)
    {
        _node.Tabs.RemoveAt(index);
        if (_node.Tabs.Count == 0)
        {
            _node.ActiveTabIndex = 0;
            return;
        }

        if (_node.ActiveTabIndex > index)
        {
            _node.ActiveTabIndex--;
        }
        else if (_node.ActiveTabIndex >= _node.Tabs.Count)
        {
            _node.ActiveTabIndex = _node.Tabs.Count - 1;
        }
    }

    /// <summary>
    /// Clamps the active index (5 with 3 tabs gives 2, -1 gives 0) and creates the widget through
    /// the owner page. ModuleHost is used when there is no owner or the owner returns null. The
    /// previous control is disposed unless it is the same instance. The new one is then synced,
    /// subscribed to for titles, and reflected in the title and tab strip.
    /// </summary>
    private void RebuildActiveContent()
    {
        if (_node.Tabs.Count == 0)
        {
            return;
        }

        var activeIndex = Math.Clamp(_node.ActiveTabIndex, 0, _node.Tabs.Count - 1);
        var widget = OwnerDiyPage?.CreateWidgetControl(_node.Tabs[activeIndex].WidgetKey, _node, null)
                     ?? GalvaRia.Business.Layout.ModuleHost.CreateWidget(_node.Tabs[activeIndex].WidgetKey);
        _node.CachedWidget = widget;
        var previousWidget = _contentSlot.Child;
        if (previousWidget is not null && !ReferenceEquals(previousWidget, widget))
        {
            WidgetLifecycleDisposer.DisposeTree(previousWidget);
        }

        _contentSlot.Child = widget;
        OwnerDiyPage?.SyncFloatingPanelRuntime(_node, widget);
        BindRuntimeTitleProvider(widget);
        Title = ResolveWindowTitle();
        UpdateWindowAutomationMetadata();
        RefreshTitleBar();
    }

    /// <summary>判定屏幕点是否仍落在本窗口渲染区域内（屏幕坐标 = _redockRestorePosition + 窗口客户端渲染矩形）。</summary>
    private bool IsScreenPointInsideSelf(PixelPoint screenPt)
    {
        // ClientSize is in device-independent units, so it is scaled to pixels, with a
        // non-positive scale treated as 1. Example: 460×380 at scale 1.5 gives 690×570. The saved
        // restore position is used because the live Position is still shifted during the drag.
        var scale = RenderScaling <= 0 ? 1.0 : RenderScaling;
        var w = (int)(ClientSize.Width * scale);
        var h = (int)(ClientSize.Height * scale);
        if (w <= 0 || h <= 0)
        {
            return false;
        }

        var rect = new PixelRect(_redockRestorePosition.X, _redockRestorePosition.Y, w, h);
        return rect.Contains(screenPt);
    }

    /// <summary>
    /// Stores every converted point, so a release can reuse the most recent point seen during the
    /// move.
    /// </summary>
    private PixelPoint CaptureRedockScreenPoint(Avalonia.Input.PointerEventArgs e)
    {
        var screenPt = this.PointToScreen(e.GetPosition(this));
        _lastRedockScreenPoint = screenPt;
        _hasLastRedockScreenPoint = true;
        return screenPt;
    }

    /// <summary>
    /// Lets a left press on the bar's empty area move the window, using the same fields and delta
    /// formula as the content drag. Each handler is skipped while a tab or title press is in
    /// progress.
    /// </summary>
    private void AttachBarDrag(Border bar)
    {
        bar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(bar).Properties.IsLeftButtonPressed && !_titlePointerDown)
            {
                _contentDragActive = true;
                _contentDragStartScreenPoint = this.PointToScreen(e.GetPosition(this));
                _contentDragStartWindowPosition = Position;
                e.Pointer.Capture(bar);
            }
        };

        bar.PointerMoved += (_, e) =>
        {
            if (_contentDragActive && !_titlePointerDown)
            {
                var currentScreenPoint = this.PointToScreen(e.GetPosition(this));
                Position = new PixelPoint(
                    _contentDragStartWindowPosition.X + currentScreenPoint.X - _contentDragStartScreenPoint.X,
                    _contentDragStartWindowPosition.Y + currentScreenPoint.Y - _contentDragStartScreenPoint.Y);
            }
        };

        bar.PointerReleased += (_, e) =>
        {
            if (_contentDragActive && !_titlePointerDown)
            {
                _contentDragActive = false;
                e.Pointer.Capture(null);
            }
        };
    }

    /// <summary>
    /// Setting the index and rebuilding is the entire switch. The chip list argument plays no part
    /// here.
    /// </summary>
    private void ShowTab(int index, List<(Border, TextBlock)> tabItems)
    {
        _node.ActiveTabIndex = index;
        RebuildActiveContent();
    }

    /// <summary>
    /// Closes the window the way its close button does; true once it has closed, false when it was
    /// already closed or a Closing handler kept it open.
    /// </summary>
    public bool TryCloseFloatingPanel()
    {
        // _hasClosed is set only in OnClosed. So the return value after CloseFloatingWindow shows
        // whether the window really closed.
        if (_hasClosed) return false;
        CloseFloatingWindow();
        return _hasClosed;
    }

    /// <summary>
    /// Before closing, the owner's dock preview is cancelled, the node's runtime state is reset,
    /// the title subscription is dropped, and WindowClosed is raised with WidgetKey.
    /// </summary>
    private void CloseFloatingWindow()
    {
        OwnerDiyPage?.CancelFloatDock();
        OwnerDiyPage?.ResetFloatingPanelRuntime(_node);
        UnbindRuntimeTitleProvider();
        WindowClosed?.Invoke(this, WidgetKey);
        Close();
    }

    private Window CreateDragGhost() =>
        DiyDockVisualHelper.CreateDragGhostWindow(ResolveWindowDragKey());

    /// <summary>
    /// Uses the active tab's widget key, with the index clamped into range, or the node's own key
    /// when there are no tabs. A null key becomes an empty string.
    /// </summary>
    private string ResolveWindowDragKey()
    {
        if (_node.Tabs.Count > 0)
        {
            var index = Math.Clamp(_node.ActiveTabIndex, 0, _node.Tabs.Count - 1);
            return _node.Tabs[index].WidgetKey ?? string.Empty;
        }

        return _node.WidgetKey ?? string.Empty;
    }

    /// <summary>
    /// Prefers the owner page's runtime title, then the node's stored title, then a fixed fallback
    /// label when the stored title is empty.
    /// </summary>
    private string ResolveWindowTitle()
    {
        return OwnerDiyPage?.ResolveRuntimePanelTitle(_node)
               ?? (_node.Title.Length > 0 ? _node.Title : "控件");
    }

    /// <summary>
    /// Prefers the owner page's runtime tab title, then the stored tab title when the index is in
    /// range. Otherwise it falls back to the window title.
    /// </summary>
    private string ResolveTabTitle(int index)
    {
        return OwnerDiyPage?.ResolveRuntimeTabTitle(_node, index)
               ?? (index >= 0 && index < _node.Tabs.Count ? _node.Tabs[index].Title : ResolveWindowTitle());
    }

    private static Border BuildHiddenBadge()
    {
        return new FxBorder
        {
            IsVisible = false,
            Width = 0,
            Height = 0,
        };
    }

    private static FxButton BuildHiddenButton()
    {
        var button = new FxButton
        {
            IsVisible = false,
            Width = 0,
        };
        GalvaRiaAutomation.SetRaw(button);
        return button;
    }

    /// <summary>
    /// Refreshes the window and content-slot automation names from the current resolved title. It
    /// is called after every title change.
    /// </summary>
    private void UpdateWindowAutomationMetadata()
    {
        GalvaRiaAutomation.SetControl(
            this,
            "自定义页面浮窗：" + ResolveWindowTitle(),
            "承载从自定义页面拆出的业务组件",
            Avalonia.Automation.Peers.AutomationControlType.Window);
        GalvaRiaAutomation.SetControl(
            _contentSlot,
            "浮窗内容：" + ResolveWindowTitle(),
            "浮窗内的业务组件区域",
            Avalonia.Automation.Peers.AutomationControlType.Pane);
    }

    /// <summary>
    /// Cancels the dock preview and clears the node's caches before raising ReattachRequested with
    /// the node, then closes the window.
    /// </summary>
    private void RequestReattach()
    {
        OwnerDiyPage?.CancelFloatDock();
        PrepareWholeWindowRedock();
        UnbindRuntimeTitleProvider();
        ReattachRequested?.Invoke(this, _node);
        Close();
    }

    /// <summary>整窗停靠前清空节点及其容器的控件缓存。</summary>
    private void PrepareWholeWindowRedock()
    {
        // Resets the owner's runtime state for the node and clears the cached control on the node
        // and on every container it enumerates, so none of the controls cached from this window is
        // left attached.
        OwnerDiyPage?.ResetFloatingPanelRuntime(_node);
        _node.CachedWidget = null;
        foreach (var container in _node.EnumerateContainers())
        {
            container.CachedWidget = null;
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // The flag is set before anything else, so TryCloseFloatingPanel sees it. The current
        // widget tree is then disposed and detached from the slot.
        _hasClosed = true;
        UnbindRuntimeTitleProvider();
        WidgetLifecycleDisposer.DisposeTree(_contentSlot.Child);
        _contentSlot.Child = null;
        base.OnClosed(e);
    }
}
