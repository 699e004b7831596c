/*
 * Runs a topmost, borderless, transparent Avalonia window in one of two modes. In floating mode it
 * shows a collapsed quote capsule that expands into a quote-list panel. In menu-bar mode it shows
 * only the panel, placed under a menu-bar anchor. The constructor builds the whole visual tree in
 * code, hooks view-model, collection, trend and account events, then calls RefreshAll; later state
 * changes come back through those handlers. The list is virtualized: only rows in the visible
 * range plus a buffer are built, with spacers standing in for the rest, and each rebuild disposes
 * the previous rows' bindings and deferred trend registrations. Row drag-to-reorder moves from
 * pending to dragging, draws a ghost on an overlay canvas, and defers row refreshes until the drag
 * ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Reactive;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.CompositeControl;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Workspace.MiniAssist.Settings;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using Path = Avalonia.Controls.Shapes.Path;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>小窗助手透明窗口与用户交互。</summary>
public sealed class MiniAssistWindow : GalvaRiaWindow
{
    /// <summary>折叠态胶囊最小宽度。</summary>
    private const double MinCapsuleWidth = 140;
    /// <summary>折叠态胶囊最大宽度。</summary>
    private const double MaxCapsuleWidth = 280;
    /// <summary>胶囊高度固定 34，避免随内容改变。</summary>
    private const double CapsuleHeight = 34;
    /// <summary>
    /// The popup shell stacks the arrow row on the body row, so PanelPopupHeight must equal
    /// PanelArrowHeight + PanelHeight (8 + 411 = 419). BuildPanel sizes its two grid rows from
    /// these values, and RefreshWindowState sizes the window from PanelPopupHeight, so changing one
    /// means changing the others.
    /// </summary>
    private const double PanelWidth = 340;
    private const double PanelHeight = 411;
    private const double PanelArrowWidth = 16;
    private const double PanelArrowHeight = 8;
    private const double PanelOutlineThickness = 1;
    /// <summary>
    /// Used for the window height in both modes: menu-bar mode makes the window exactly 340 x 419,
    /// and floating expanded mode adds the capsule and gap on top of it.
    /// </summary>
    private const double PanelPopupHeight = 419;
    private const double PanelGap = 8;
    /// <summary>
    /// Both the segment bar and the search bar are placed in the same 44-pixel grid cell of the
    /// filter host. RefreshSearchState keeps exactly one of them visible.
    /// </summary>
    private const double SegmentBarHeight = 44;
    private const double PanelDividerHeight = 8;
    private const double SearchPopupHeight = 367;
    private const double SegmentItemHeight = 24;
    private const double ListHeaderHeight = 28;
    /// <summary>
    /// The body holds the scroll viewer, the drag overlay and the empty-state host, all kept at the
    /// same height. In the positions segment the 32-pixel account bar takes space from the body,
    /// giving 327 - 32 = 295 (PositionBodyViewportHeight). RefreshPositionAccountSwitcherVisibility
    /// switches between these two heights.
    /// </summary>
    private const double BodyViewportHeight = 327;
    private const double PositionAccountBarHeight = 32;
    private const double PositionBodyViewportHeight = BodyViewportHeight - PositionAccountBarHeight;
    /// <summary>
    /// RowPitch (40 + 4 = 44) is the distance between row tops. Virtualization, spacer heights,
    /// keyboard scrolling and drag insert-index math all assume rows repeat every RowPitch pixels.
    /// If the rows panel spacing or the row height changes, these constants must follow.
    /// </summary>
    private const double RowHeight = 40;
    private const double RowContentHeight = 32;
    private const double LimitPriceUnderlineHeight = 1;
    private const double RowGap = 4;
    private const double RowPitch = RowHeight + RowGap;
    /// <summary>
    /// The four data columns add up to 112 + 76 + 56 + 72 = 316, which is PanelWidth 340 minus two
    /// 12-pixel content insets. BuildListHeader repeats the same widths as literals so the header
    /// lines up with the rows.
    /// </summary>
    private const double NameColumnWidth = 112;
    private const double TrendColumnWidth = 76;
    /// <summary>
    /// 76 - 8 = 68, leaving room for the trend cell's 4-pixel padding on each side.
    /// </summary>
    private const double TrendContentWidth = TrendColumnWidth - 8;
    private const double PriceColumnWidth = 56;
    private const double RiseColumnWidth = 72;
    private const double ContentHorizontalInset = 12;
    private const double SearchInputWidth = 280;
    private const double SearchCancelButtonWidth = 24;
    private const double PositionAccountHostOuterInset = 4;
    private const double PositionAccountHostVerticalInset = 3;
    private const double EmptyStateTopInset = 60;
    /// <summary>
    /// 72 + 88 = 160 pixels. This fixed width makes the disconnected-account message wrap under the
    /// empty-state icon instead of spanning the whole body.
    /// </summary>
    private const double PositionEmptyStateTextWidth = RiseColumnWidth + 88;
    private const double EmptyStateActionButtonHeight = 32;
    private const double RiseBadgeWidth = 52;
    private const double RiseBadgeTrailingInset = 2;
    /// <summary>
    /// The pointer must move at least 6 pixels on X or Y from the press point before a pending drag
    /// becomes a real drag. Smaller moves leave the press as a plain selection click.
    /// </summary>
    private const double RowDragStartThreshold = 6;
    private const double RowDragOpacity = 0.92;
    private const int RowDragZIndex = 100;
    /// <summary>
    /// Extra rows passed to the range calculator so that rows just outside the viewport are already
    /// built when scrolling begins.
    /// </summary>
    private const int RowVirtualizationBuffer = 4;
    /// <summary>
    /// Each flash overlay animates its opacity from 1 to 0 over 520 ms. A newer flash cancels and
    /// restarts the animation.
    /// </summary>
    private static readonly TimeSpan FlashFadeDuration = TimeSpan.FromMilliseconds(520);
    /// <summary>
    /// The cursors are static and shared by every row and the drag overlay: the hand cursor marks
    /// reorderable rows and active drags, and the arrow cursor marks everything else.
    /// </summary>
    private static readonly Cursor DefaultCursor = new(StandardCursorType.Arrow);
    private static readonly Cursor RowDragCursor = new(StandardCursorType.Hand);
    /// <summary>搜索面板专属 PanelId，避免与行为助手/全局快速搜索冲突。</summary>
    private static readonly Guid MiniAssistSearchPanelId = new("7C2A1F5E-3B48-4D6A-9E1B-2F5A8C3D7B04");
    /// <summary>
    /// These property names are looked up by reflection on the trend widget's runtime type. When
    /// the property is missing, not writable or not a bool, nothing is set.
    /// </summary>
    private const string MiniTrendReusePropertyName = "ReuseLoadedDataOnStart";
    private const string MiniTrendCurrentPeriodOnlyPropertyName = "ShowCurrentTradingPeriodOnly";
    /// <summary>
    /// The native menu-bar helpers are called only when the platform handle reports this descriptor
    /// and the handle is non-zero. Otherwise the Avalonia fallback paths are used.
    /// </summary>
    private const string MacWindowHandleDescriptor = "NSWindow";
    /// <summary>
    /// After showing the menu-bar panel, VerifyMenuBarPanelActivationAsync waits this long and then
    /// makes one more activation attempt if the window is still not active.
    /// </summary>
    private const int MenuBarActivationRetryDelayMilliseconds = 120;

    private readonly MiniAssistViewModel _viewModel;
    private readonly FxBorder _capsuleSurface;
    private readonly FxGrid _panelSurface;
    /// <summary>
    /// Assigned inside BuildPanel during construction. ConfigureNativeGlass runs after BuildPanel,
    /// so its first ApplyGlassMaterials call finds this field set.
    /// </summary>
    private FxBorder _panelBodySurface = null!;
    /// <summary>
    /// Assigned by BuildBodyHost, which BuildPanel calls. RefreshPositionAccountSwitcherVisibility
    /// and ResolveRowsViewportHeight read it, so both must run only after construction has built
    /// the panel.
    /// </summary>
    private FxGrid _bodyHost = null!;
    private readonly FxGrid _filterBarHost;
    private readonly FxBorder _positionAccountHost;
    private readonly FxGrid _segmentBar;
    private readonly FxGrid _searchBar;
    private readonly FxStackPanel _rowsPanel;
    private readonly Canvas _rowDragOverlay;
    private readonly FxScrollViewer _rowsScrollViewer;
    private readonly FxBorder _rowsTopSpacer;
    private readonly FxBorder _rowsBottomSpacer;
    private readonly FxTextBlock _capsuleName;
    private readonly FxTextBlock _capsulePrice;
    private readonly FxTextBlock _capsuleRise;
    private readonly FxTextBlock _capsuleNightText;
    /// <summary>
    /// Assigned by BuildCapsule, which runs before RefreshAll first calls RefreshCapsule.
    /// </summary>
    private FxBorder _capsuleNightBadge = null!;
    private readonly FxTextBlock _statusText;
    private readonly GalvaRiaIcon _emptyStateIcon;
    private readonly FxTextBlock _emptyStateText;
    private readonly FxGrid _emptyStateHost;
    /// <summary>
    /// Assigned by BuildEmptyStateHost. ApplyEmptyStatePresentation later changes its text and
    /// visibility for each segment and account state.
    /// </summary>
    private FxButton _emptyStateActionButton = null!;
    /// <summary>小窗自绘搜索输入框（复用 KeyboardElf 体系，允许自绘 visual）。</summary>
    private readonly SecuritySearchInput _searchBox;
    private readonly FxButton _searchToggleButton;
    private readonly FxButton _searchCancelButton;
    private readonly TradeAccountSwitcherControl _positionAccountSwitcher;
    private readonly FxButton _positionAddAccountButton;
    /// <summary>
    /// Holds only real segments, because null-segment buttons are never registered. RefreshSegments
    /// walks this map to mark the active segment.
    /// </summary>
    private readonly Dictionary<MiniAssistSegment, SegmentVisual> _segmentButtons = new();
    /// <summary>
    /// One binding per interactive row currently built. Ghost rows have no binding.
    /// DisposeRowBindings clears the list on every rebuild so that old rows stop listening to their
    /// items.
    /// </summary>
    private readonly List<RowBinding> _rowBindings = [];
    /// <summary>
    /// Holds the deferred mini-trend registrations of the built rows. Disposing one detaches its
    /// widget and stops a pending attach.
    /// </summary>
    private readonly List<IDisposable> _rowDisposables = [];
    /// <summary>
    /// Widgets currently attached to built rows. Start, stop and tick fan-out iterate this list. A
    /// registration's Dispose removes its own widget from it.
    /// </summary>
    private readonly List<Widget> _miniTrendWidgets = [];
    /// <summary>
    /// Keyed by the security's string form, so a row rebuilt for the same security reuses its
    /// widget instead of creating a new one. OnClosed disposes the cache.
    /// </summary>
    private readonly MiniAssistTrendWidgetCache<Widget> _miniTrendWidgetCache = new();
    private IDisposable? _transparencySubscription;
    /// <summary>
    /// The drag fields are set together in OnRowPointerPressed and cleared together by
    /// ResetRowDragState or CommitRowDragReorder.
    /// </summary>
    private MiniAssistQuoteItem? _dragItem;
    private FxBorder? _dragRow;
    private IPointer? _dragPointer;
    private Control? _dragCaptureControl;
    private Point _dragStartPoint;
    private double _dragPointerOffsetInRow;
    /// <summary>
    /// The source and insert indexes are positions in the full item list, not in the visible rows.
    /// Both are -1 while no drag is armed.
    /// </summary>
    private int _dragSourceIndex = -1;
    private int _dragInsertIndex = -1;
    /// <summary>
    /// The insert index for which peer row offsets were last applied. ApplyRowDragPeerTransforms
    /// uses it to skip repeat passes when the pointer moves within the same slot.
    /// </summary>
    private int _lastShiftedInsertIndex = -1;
    private bool _isDragPending;
    private bool _isDraggingRow;
    /// <summary>
    /// True while the release handler runs. It releases pointer capture itself, and this flag stops
    /// the resulting capture-lost event from resetting drag state mid-commit.
    /// </summary>
    private bool _isHandlingRowPointerRelease;
    private FxBorder? _dragGhostRow;
    /// <summary>
    /// These record a refresh, and whether to reset the scroll, requested while a drag was pending
    /// or active. FlushDeferredRowsRefresh replays them once the drag ends, so the rows being
    /// dragged are not rebuilt underneath the pointer.
    /// </summary>
    private bool _dragDeferredRowsRefresh;
    private bool _dragDeferredResetScroll;
    /// <summary>
    /// Makes OnOpened place the window only once. It also stops OnPositionChanged from saving a
    /// dock position before the initial placement is applied.
    /// </summary>
    private bool _hasAppliedInitialPosition;
    private bool _isSearchActive;
    private bool _isClosed;
    /// <summary>
    /// These coalesce several collection changes into one posted rebuild. The scroll-reset requests
    /// are OR-ed together until the posted callback runs.
    /// </summary>
    private bool _isRowsRefreshQueued;
    private bool _pendingRowsScrollReset;
    /// <summary>
    /// The range of item indexes currently built, end exclusive. -1 means nothing is built, which
    /// makes the next RefreshRows rebuild even without force.
    /// </summary>
    private int _visibleRowsStartIndex = -1;
    private int _visibleRowsEndIndex = -1;
    private readonly ISecuritySearchController _searchController;
    private readonly MiniAssistConfiguration _configuration;
    private readonly bool _menuBarMode;
    private readonly Func<MiniAssistMenuBarAnchor?>? _menuBarAnchorProvider;
    private readonly Func<nint, double, double, double, bool>? _menuBarWindowPositioner;
    private readonly Func<nint, bool>? _menuBarWindowActivator;
    /// <summary>
    /// Incremented on every menu-bar show and hide. A delayed activation retry compares its
    /// captured value and gives up when the window has been shown again or hidden since.
    /// </summary>
    private int _menuBarActivationSequence;
    /// <summary>
    /// Set only while HidePanel is inside Hide(). It blocks nested calls and is exposed through
    /// IsHidingPanel.
    /// </summary>
    private bool _isHidingPanel;
    private Func<nint, bool>? _menuBarPanelSpaceConfigurator;

    /// <summary>
    /// Delegates to the account switcher. HandleDeactivatedAsync uses the same flag to avoid
    /// collapsing the panel while a trade login or account interaction is in progress.
    /// </summary>
    internal bool IsTradeInteractionActive => _positionAccountSwitcher.IsTradeInteractionActive;

    public MiniAssistWindow(
        MiniAssistViewModel viewModel,
        MiniAssistConfiguration configuration,
        bool menuBarMode = false,
        Func<MiniAssistMenuBarAnchor?>? menuBarAnchorProvider = null,
        Func<nint, double, double, double, bool>? menuBarWindowPositioner = null,
        Func<nint, bool>? menuBarWindowActivator = null)
        : base(string.Empty, null, MinCapsuleWidth, CapsuleHeight)
    {
        // The construction order matters: each Build method places fields that earlier lines
        // create, and RefreshAll runs last, once every control exists.
        _viewModel = viewModel;
        _configuration = configuration;
        _menuBarMode = menuBarMode;
        _menuBarAnchorProvider = menuBarAnchorProvider;
        _menuBarWindowPositioner = menuBarWindowPositioner;
        _menuBarWindowActivator = menuBarWindowActivator;
        DataContext = viewModel;
        CanResize = false;
        ShowInTaskbar = false;
        // Only the menu-bar panel takes activation when shown, because it relies on activation and
        // deactivation. The floating capsule appears without taking focus from other windows.
        ShowActivated = menuBarMode;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        // This is the starting capsule size. RefreshWindowState replaces it with the measured
        // width or the panel size as soon as RefreshAll runs.
        Width = MinCapsuleWidth;
        Height = CapsuleHeight;

        _capsuleName = CreateText(FxTextBlockVariant.Description, "Brush.TextActive");
        _capsuleName.SetFontSizeKey(FontKeys.Small);
        _capsuleName.BindThemeTokens(
            () => _capsuleName.LineHeight = Themes.Fonts[LineHeightKeys.Height20],
            LineHeightKeys.Height20);
        _capsulePrice = CreateNumberText("Brush.TextSecondary", LineHeightKeys.Height20);
        _capsulePrice.SetFontSizeKey(FontKeys.Small);
        _capsuleRise = CreateNumberText("Brush.TextSecondary", LineHeightKeys.Height20);
        _capsuleRise.SetFontSizeKey(FontKeys.Small);
        _capsuleNightText = CreateText(FxTextBlockVariant.Description, "Brush.Black1", isBold: true);
        _capsuleNightText.Text = "夜盘";
        _capsuleNightText.FontStyle = FontStyle.Italic;
        _capsuleNightText.SetFontSizeKey(FontKeys.Xxs);
        _statusText = CreateText(FxTextBlockVariant.Description, "Brush.TextSecondary");
        _emptyStateIcon = new GalvaRiaIcon(FigmaIconKeys.SpecialSearchHistoryEmptyState80)
        {
            SizePattern = IconSizePattern.Control,
            Width = 80,
            Height = 80,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _emptyStateText = CreateText(FxTextBlockVariant.Description, "Brush.TextSecondary");
        _emptyStateText.SetFontSizeKey(FontKeys.Smallest);
        _emptyStateText.TextAlignment = TextAlignment.Center;
        _emptyStateText.HorizontalAlignment = HorizontalAlignment.Center;
        _emptyStateText.TextWrapping = TextWrapping.Wrap;
        _emptyStateText.BindThemeTokens(
            () => _emptyStateText.LineHeight = Themes.Fonts[LineHeightKeys.Height15],
            LineHeightKeys.Height15);
        // Built here because BuildEmptyStateHost uses the icon and text created just above, and it
        // also assigns _emptyStateActionButton.
        _emptyStateHost = BuildEmptyStateHost();
        _searchBox = BuildSearchBox();

        // 通过 service locator 拿控制器工厂，生成小窗专属的 popup 控制器。
        _searchController = ServiceLocator
            .GetService<ISecuritySearchControllerFactory>()
            .Create(
                MiniAssistSearchPanelId,
                new SecuritySearchPopupPresentation
                {
                    MatchPlacementTargetWidth = true,
                    SeamlessWithPlacementTarget = true,
                    FixedHeight = SearchPopupHeight,
                    ResultRowHorizontalInset = ContentHorizontalInset
                });
        // The controller is created with the fixed panel id and a popup that matches the width of
        // its placement target, is 367 pixels tall and insets result rows by 12 pixels.
        // HandleSearchSelection receives the picks.
        _searchController.SetSelectionHandler(HandleSearchSelection);

        // These controls must exist before BuildSegmentBar, BuildSearchBar and
        // BuildPositionAccountHost, which insert them into their layouts. _filterBarHost must
        // exist before BuildPanel adds it.
        _searchToggleButton = BuildSearchToggleButton();
        _searchCancelButton = BuildSearchCancelButton();
        _positionAccountSwitcher = BuildPositionAccountSwitcher();
        _positionAddAccountButton = BuildPositionAddAccountButton();
        _positionAccountHost = BuildPositionAccountHost();
        _segmentBar = BuildSegmentBar();
        _searchBar = BuildSearchBar();
        _filterBarHost = BuildFilterBarHost();
        // The rows panel, drag overlay, spacers and scroll viewer are created before BuildPanel,
        // because BuildPanel calls BuildBodyHost, which places them. GapXs spacing between rows is
        // what RowGap assumes.
        _rowsPanel = new FxStackPanel { Orientation = Orientation.Vertical };
        _rowsPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        _rowDragOverlay = BuildRowDragOverlay();
        _rowsTopSpacer = BuildVirtualRowsSpacer();
        _rowsBottomSpacer = BuildVirtualRowsSpacer();
        _rowsScrollViewer = BuildRowsScrollViewer();
        // The capsule is built first so that BuildRoot can stack it above the panel.
        _capsuleSurface = BuildCapsule();
        _panelSurface = BuildPanel();
        Content = BuildRoot();
        // Called after BuildPanel because ApplyGlassMaterials writes to _panelBodySurface.
        ConfigureNativeGlass();
        // Every subscription made here is undone in OnClosed, so the view model and the static
        // account manager do not keep the closed window alive.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.Items.CollectionChanged += OnItemsCollectionChanged;
        _viewModel.TrendTicked += OnTrendTicked;
        TradeAccountSelectManager.IsChangedEvent += OnTradeAccountHistoryChanged;
        _rowsScrollViewer.ScrollChanged += OnRowsScrollChanged;
        PositionChanged += OnPositionChanged;
        Deactivated += OnDeactivated;
        Opened += OnOpened;
        Closed += OnClosed;
        // Tunnel routing lets the window see Escape and navigation keys before the focused child
        // does. OnWindowKeyDown still leaves keys alone while search is active.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        // Pushes the initial view-model state into every part of the UI at once.
        RefreshAll();
    }

    /// <summary>
    /// Requests a transparent window level with a transparent fallback. The subscription re-applies
    /// the surface brushes whenever the platform reports a different actual level. OnClosed
    /// disposes the subscription.
    /// </summary>
    private void ConfigureNativeGlass()
    {
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        TransparencyBackgroundFallback = Brushes.Transparent;
        _transparencySubscription = this
            .GetObservable(ActualTransparencyLevelProperty)
            .Subscribe(new AnonymousObserver<WindowTransparencyLevel>(_ => ApplyGlassMaterials()));
        ApplyGlassMaterials();
    }

    /// <summary>
    /// The capsule stays fully transparent in every transparency level. The panel body is reset to
    /// its tertiary surface brush so that it stays opaque.
    /// </summary>
    private void ApplyGlassMaterials()
    {
        _capsuleSurface.SetBackgroundKey("Brush.Transparent");
        _capsuleSurface.SetBorderBrushKey("Brush.Transparent");
        _panelBodySurface.SetBackgroundKey("Brush.SurfaceTertiary");
    }

    /// <summary>
    /// The stack is right-aligned, so the capsule and the panel keep to the window's right edge
    /// while RefreshWindowState changes the window width. The GapSm spacing corresponds to the
    /// PanelGap the window height allows for.
    /// </summary>
    private Control BuildRoot()
    {
        var root = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        root.SetSpacingMetric(ComponentMetricKeys.GapSm);
        root.Children.Add(_capsuleSurface);
        root.Children.Add(_panelSurface);
        return root;
    }

    /// <summary>
    /// The capsule icon comes from the host's menu-bar icon file; a missing file leaves the image empty.
    /// </summary>
    private Image CreateMiniAssistIcon(double width, double height)
    {
        var iconPath = _configuration.GetMenuBarIconPath();
        return new Image
        {
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = System.IO.File.Exists(iconPath) ? new Avalonia.Media.Imaging.Bitmap(iconPath) : null
        };
    }

    private FxBorder BuildCapsule()
    {
        var icon = CreateMiniAssistIcon(18, 18);
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        // A left press on the icon starts a native window move. Marking the event handled stops it
        // from bubbling to the shell, whose press handler would otherwise also toggle the panel.
        icon.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            BeginMoveDrag(e);
            e.Handled = true;
        };
        ToolTip.SetTip(icon, "拖动");

        // The name sits in the star column and is right-aligned and trimmed, so a long name
        // shrinks before the auto-sized price and change columns do.
        var content = new FxGrid
        {
            Height = 24,
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        content.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);
        _capsuleName.HorizontalAlignment = HorizontalAlignment.Right;
        _capsuleName.TextAlignment = TextAlignment.Right;
        _capsuleName.TextTrimming = TextTrimming.CharacterEllipsis;
        content.Children.Add(_capsuleName);
        Grid.SetColumn(_capsulePrice, 1);
        content.Children.Add(_capsulePrice);
        Grid.SetColumn(_capsuleRise, 2);
        content.Children.Add(_capsuleRise);

        _capsuleNightBadge = BuildNightSessionBadge();

        // Outer capsule columns: an 18-pixel drag icon, the flexible quote content, and a 26-pixel
        // slot for the night-session badge.
        var layout = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("18,*,26"),
            Height = CapsuleHeight
        };
        layout.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        layout.Children.Add(icon);
        Grid.SetColumn(content, 1);
        layout.Children.Add(content);
        Grid.SetColumn(_capsuleNightBadge, 2);
        layout.Children.Add(_capsuleNightBadge);

        // The shell's width is bounded to 140–280. ResolveCollapsedCapsuleWidth measures this
        // shell to size the collapsed window.
        var shell = new FxBorder
        {
            MinWidth = MinCapsuleWidth,
            MaxWidth = MaxCapsuleWidth,
            Height = CapsuleHeight,
            Child = layout,
            HorizontalAlignment = HorizontalAlignment.Right,
            ClipToBounds = true
        };
        shell.SetBackgroundKey("Brush.Transparent");
        shell.SetBorderBrushKey("Brush.Transparent");
        shell.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone);
        shell.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // The toggle runs only on a press with ClickCount 1, so a double click toggles once,
            // on its first press, and its second press does nothing.
            if (e.ClickCount == 1)
            {
                RunUiAction(_viewModel.ToggleExpandedAsync, nameof(_viewModel.ToggleExpandedAsync));
            }
        };
        return shell;
    }

    /// <summary>
    /// Configures the shared night-session text and wraps it in a 26-pixel badge. The badge's
    /// height reuses ContentHorizontalInset (12).
    /// </summary>
    private FxBorder BuildNightSessionBadge()
    {
        _capsuleNightText.HorizontalAlignment = HorizontalAlignment.Center;
        _capsuleNightText.VerticalAlignment = VerticalAlignment.Center;
        _capsuleNightText.TextAlignment = TextAlignment.Center;
        _capsuleNightText.BindThemeTokens(
            () => _capsuleNightText.LineHeight = Themes.Fonts[LineHeightKeys.Height12],
            LineHeightKeys.Height12);
        // The badge is not hit-testable, so a click on it reaches the capsule shell and toggles
        // the panel.
        var badge = new FxBorder
        {
            Width = 26,
            Height = ContentHorizontalInset,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            ClipToBounds = true,
            Child = _capsuleNightText
        };
        badge.SetBackgroundKey("Brush.NightSessionBadgeBackground");
        badge.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        return badge;
    }

    /// <summary>
    /// The panel body stacks the filter bar, the optional account bar, a divider, the list header
    /// and the scrolling body. The outer shell adds the pointer arrow above the body and draws the
    /// outlines over it. The shell starts hidden until RefreshWindowState shows it.
    /// </summary>
    private FxGrid BuildPanel()
    {
        var body = new FxStackPanel { Orientation = Orientation.Vertical };
        body.SetSpacingMetric(ComponentMetricKeys.GapXs);
        body.Children.Add(BuildListHeader());
        body.Children.Add(BuildBodyHost());

        var contentHost = new FxStackPanel { Orientation = Orientation.Vertical };
        contentHost.Children.Add(_filterBarHost);
        contentHost.Children.Add(_positionAccountHost);
        contentHost.Children.Add(BuildPanelDivider());
        contentHost.Children.Add(body);

        _panelBodySurface = new FxBorder
        {
            Width = PanelWidth,
            Height = PanelHeight,
            Child = contentHost,
            ClipToBounds = true
        };
        _panelBodySurface.SetBackgroundKey("Brush.SurfaceTertiary");
        _panelBodySurface.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        _panelBodySurface.SetShadowMetrics(
            "ShadowMdColor",
            ComponentMetricKeys.ShadowMdOffsetY,
            ComponentMetricKeys.ShadowMdBlur);

        // The shell has two rows: 8 pixels for the arrow and 411 for the body. ClipToBounds is off
        // so the arrow's 1-pixel downward offset and the body shadow are not cut off.
        var shell = new FxGrid
        {
            Width = PanelWidth,
            Height = PanelPopupHeight,
            ClipToBounds = false,
            IsVisible = false
        };
        shell.RowDefinitions.Add(new RowDefinition(new GridLength(PanelArrowHeight)));
        shell.RowDefinitions.Add(new RowDefinition(new GridLength(PanelHeight)));
        var arrow = BuildPanelArrow();
        Grid.SetRow(arrow, 0);
        shell.Children.Add(arrow);
        Grid.SetRow(_panelBodySurface, 1);
        shell.Children.Add(_panelBodySurface);
        // This outline draws only the left, right and bottom edges. BuildPanelTopOutline draws the
        // top edge separately so it can leave a gap where the arrow joins the body.
        var panelOutline = new FxBorder
        {
            Width = PanelWidth,
            Height = PanelHeight,
            IsHitTestVisible = false
        };
        panelOutline.SetBackgroundKey("Brush.Transparent");
        panelOutline.SetBorderBrushKey("Brush.Border04");
        panelOutline.BorderThickness = new Thickness(
            PanelOutlineThickness,
            0,
            PanelOutlineThickness,
            PanelOutlineThickness);
        panelOutline.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        Grid.SetRow(panelOutline, 1);
        shell.Children.Add(panelOutline);
        var topOutline = BuildPanelTopOutline();
        Grid.SetRow(topOutline, 1);
        shell.Children.Add(topOutline);
        return shell;
    }

    /// <summary>
    /// The top edge uses three columns: a star column, a 16-pixel column and another star column.
    /// The middle column is left empty so the arrow's stroke forms that part of the edge. The side
    /// segments are inset by RadiusLg so they begin where the rounded corners end.
    /// </summary>
    private static Control BuildPanelTopOutline()
    {
        var layout = new FxGrid
        {
            Width = PanelWidth,
            Height = PanelOutlineThickness,
            ColumnDefinitions = new ColumnDefinitions("*," + PanelArrowWidth + ",*"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        // The left segment is inset from the left by the corner radius, and the theme binding
        // re-applies the inset when RadiusLg changes.
        var left = new FxBorder
        {
            Height = PanelOutlineThickness
        };
        left.SetBackgroundKey("Brush.Border04");
        left.BindThemeTokens(
            () => left.Margin = new Thickness(Themes.Doubles[ComponentMetricKeys.RadiusLg], 0, 0, 0),
            ComponentMetricKeys.RadiusLg);
        layout.Children.Add(left);
        var right = new FxBorder
        {
            Height = PanelOutlineThickness
        };
        right.SetBackgroundKey("Brush.Border04");
        right.BindThemeTokens(
            () => right.Margin = new Thickness(0, 0, Themes.Doubles[ComponentMetricKeys.RadiusLg], 0),
            ComponentMetricKeys.RadiusLg);
        Grid.SetColumn(right, 2);
        layout.Children.Add(right);
        return layout;
    }

    /// <summary>
    /// Draws a 16 x 8 triangle with the path M 0 8 L 8 0 L 16 8. The apex x reuses PanelArrowHeight
    /// (8), which is the midpoint only because 8 equals 16 / 2. The fill path is closed and the
    /// stroke path is open, so no line is drawn along the base.
    /// </summary>
    private Control BuildPanelArrow()
    {
        // Both paths are moved down by the outline thickness so that they overlap the body's top
        // edge and join it without a seam.
        var fill = new Path
        {
            Width = PanelArrowWidth,
            Height = PanelArrowHeight,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Data = Geometry.Parse($"M 0 {PanelArrowHeight} L {PanelArrowHeight} 0 L {PanelArrowWidth} {PanelArrowHeight} Z"),
            Margin = new Thickness(0, 0, 0, -PanelOutlineThickness),
            IsHitTestVisible = false
        };
        fill.Bind(Shape.FillProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceTertiary"));
        // The stroke uses the same border brush as the panel outlines, so the arrow edge matches
        // the body's outline.
        var stroke = new Path
        {
            Width = PanelArrowWidth,
            Height = PanelArrowHeight,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Data = Geometry.Parse($"M 0 {PanelArrowHeight} L {PanelArrowHeight} 0 L {PanelArrowWidth} {PanelArrowHeight}"),
            StrokeThickness = PanelOutlineThickness,
            Margin = new Thickness(0, 0, 0, -PanelOutlineThickness),
            IsHitTestVisible = false
        };
        stroke.Bind(Shape.StrokeProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Border04"));
        var layout = new FxGrid
        {
            Width = PanelArrowWidth,
            Height = PanelArrowHeight
        };
        layout.Children.Add(fill);
        layout.Children.Add(stroke);
        return layout;
    }

    /// <summary>
    /// Produces an 8-pixel band containing a 1-pixel line inset 12 pixels at each side, with a
    /// 3-pixel top margin and a 4-pixel bottom margin.
    /// </summary>
    private static Control BuildPanelDivider()
    {
        var line = new FxBorder
        {
            Height = 1,
            Margin = new Thickness(
                ContentHorizontalInset,
                3,
                ContentHorizontalInset,
                PanelDividerHeight / 2),
            IsHitTestVisible = false
        };
        line.SetBackgroundKey("Brush.Divider04");

        return new FxBorder
        {
            Height = PanelDividerHeight,
            Child = line
        };
    }

    /// <summary>
    /// The switcher starts on the view model's position account. Its switch and remove events write
    /// back to the view model, and SyncPositionAccountSwitcher pushes view-model changes the other
    /// way.
    /// </summary>
    private TradeAccountSwitcherControl BuildPositionAccountSwitcher()
    {
        var switcher = new TradeAccountSwitcherControl
        {
            IsStandaloneMode = true,
            HeaderBackgroundKey = "Brush.Transparent",
            HeaderBorderThickness = new Thickness(0),
            HeaderMinWidth = 0,
            HeaderLabelMaxWidth = 220,
            CurrentAccount = _viewModel.PositionAccount,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The login-state handler re-reads the account from the trade center and re-runs the
        // deactivation check once a login interaction ends.
        switcher.AccountSwitched += OnPositionAccountSwitched;
        switcher.AccountRemoved += OnPositionAccountRemoved;
        switcher.TradeLoginStateChanged += OnTradeLoginStateChanged;
        return switcher;
    }

    /// <summary>
    /// Starts hidden. RefreshPositionAccountSwitcherVisibility shows it in place of the switcher
    /// only when the positions segment has no account at all.
    /// </summary>
    private FxButton BuildPositionAddAccountButton()
    {
        var button = new FxButton
        {
            Content = "添加期货账户",
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Medium,
            LeadingIconKey = FigmaIconKeys.CommonAdd24,
            IconFillColorKey = "Brush.IconSecondary",
            Height = SegmentItemHeight,
            Padding = new Thickness(ContentHorizontalInset - 4, 0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };
        button.SetBackgroundKey("Brush.SurfaceButtonBase");
        button.SetForegroundKey("Brush.TextPrimary");
        button.SetFontSizeKey(FontKeys.Smallest);
        // Logs in the selected account, or opens the add-account flow, through the same path as
        // the empty-state button.
        button.Click += (_, _) => RunUiAction(OpenPositionAccountAction, nameof(OpenPositionAccountAction));
        return button;
    }

    /// <summary>
    /// A 32-pixel bar holding the switcher and the add button in the same grid cell, so only one of
    /// them occupies the slot at a time. It is hidden outside the positions segment.
    /// </summary>
    private FxBorder BuildPositionAccountHost()
    {
        var accountControl = new FxGrid
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        accountControl.Children.Add(_positionAccountSwitcher);
        accountControl.Children.Add(_positionAddAccountButton);

        var account = new FxBorder
        {
            Height = PositionAccountBarHeight,
            Padding = new Thickness(
                PositionAccountHostOuterInset,
                PositionAccountHostVerticalInset,
                ContentHorizontalInset,
                PositionAccountHostVerticalInset),
            Child = accountControl,
            IsVisible = false
        };
        account.SetBackgroundKey("Brush.Transparent");
        return account;
    }

    /// <summary>
    /// The segment bar and the search bar share one grid cell, and RefreshSearchState decides which
    /// one is visible.
    /// </summary>
    private FxGrid BuildFilterBarHost()
    {
        var host = new FxGrid { Height = SegmentBarHeight };
        host.Children.Add(_segmentBar);
        host.Children.Add(_searchBar);
        return host;
    }

    /// <summary>
    /// Adds the three segment buttons and a 20-pixel search toggle column. The outer grid gives the
    /// row the full 44-pixel bar height.
    /// </summary>
    private FxGrid BuildSegmentBar()
    {
        var segments = new FxStackPanel { Orientation = Orientation.Horizontal, Height = SegmentItemHeight, VerticalAlignment = VerticalAlignment.Center };
        segments.SetSpacingMetric(ComponentMetricKeys.GapXs);
        AddSegmentButton(segments, MiniAssistSegment.FuturesWatchList, "期货通自选");
        AddSegmentButton(segments, MiniAssistSegment.StockWatchList, "同花顺自选");
        AddSegmentButton(segments, MiniAssistSegment.Positions, "持仓");

        var host = new FxGrid
        {
            Height = SegmentItemHeight,
            Margin = new Thickness(ContentHorizontalInset, ContentHorizontalInset, ContentHorizontalInset, 8),
            ColumnDefinitions = new ColumnDefinitions("*,20")
        };
        host.Children.Add(segments);
        // The click is wired here rather than in BuildSearchToggleButton because this is where the
        // toggle joins the bar.
        _searchToggleButton.Click += (_, _) => ActivateSearch();
        Grid.SetColumn(_searchToggleButton, 1);
        host.Children.Add(_searchToggleButton);

        var outerHost = new FxGrid
        {
            Height = SegmentBarHeight
        };
        outerHost.Children.Add(host);
        return outerHost;
    }

    /// <summary>
    /// Two fixed columns, 280 for the input and 24 for the cancel button. The bar is hidden until
    /// ActivateSearch.
    /// </summary>
    private FxGrid BuildSearchBar()
    {
        var inputHost = new FxGrid
        {
            Height = SegmentItemHeight,
            Margin = new Thickness(ContentHorizontalInset, ContentHorizontalInset, ContentHorizontalInset, 8),
            ColumnDefinitions = new ColumnDefinitions($"{SearchInputWidth},{SearchCancelButtonWidth}")
        };
        inputHost.SetColumnSpacingMetric(ComponentMetricKeys.GapMd);
        Grid.SetColumn(_searchBox, 0);
        inputHost.Children.Add(_searchBox);
        Grid.SetColumn(_searchCancelButton, 1);
        inputHost.Children.Add(_searchCancelButton);

        var outerHost = new FxGrid
        {
            Height = SegmentBarHeight,
            IsVisible = false
        };
        outerHost.Children.Add(inputHost);
        return outerHost;
    }

    /// <summary>
    /// The literal column widths 112, 76, 56 and 72 must match the row column constants so that the
    /// titles line up with their columns.
    /// </summary>
    private Control BuildListHeader()
    {
        var header = new FxGrid
        {
            Height = 16,
            ColumnDefinitions = new ColumnDefinitions("112,76,56,72")
        };
        AddHeaderText(header, "名称/代码", 0, HorizontalAlignment.Left);
        AddHeaderText(header, "分时", 1, HorizontalAlignment.Center);
        AddHeaderText(header, "最新", 2, HorizontalAlignment.Right);
        AddHeaderText(header, "涨跌幅", 3, HorizontalAlignment.Right);

        return new FxBorder
        {
            Height = ListHeaderHeight,
            Padding = new Thickness(ContentHorizontalInset, 8, ContentHorizontalInset, 4),
            Child = header
        };
    }

    /// <summary>
    /// The stack puts the rows panel between two spacers that stand in for unbuilt rows above and
    /// below, followed by the status text. The grid layers the scroll viewer, the drag overlay and
    /// the empty state in one cell.
    /// </summary>
    private Control BuildBodyHost()
    {
        var rows = new FxStackPanel { Orientation = Orientation.Vertical };
        rows.Children.Add(_rowsTopSpacer);
        rows.Children.Add(_rowsPanel);
        rows.Children.Add(_rowsBottomSpacer);
        rows.Children.Add(_statusText);

        _rowsScrollViewer.Content = rows;
        _bodyHost = new FxGrid { Height = BodyViewportHeight, ClipToBounds = true };
        _bodyHost.SetBackgroundKey("Brush.SurfaceTertiary");
        _bodyHost.Children.Add(_rowsScrollViewer);
        _bodyHost.Children.Add(_rowDragOverlay);
        _bodyHost.Children.Add(_emptyStateHost);
        return _bodyHost;
    }

    /// <summary>
    /// The icon and the text sit 60 pixels below the top, with the action button under them. The
    /// host starts hidden, and RefreshStatus and ApplyEmptyStatePresentation control it.
    /// </summary>
    private FxGrid BuildEmptyStateHost()
    {
        var content = new FxStackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center };
        content.SetSpacingMetric(ComponentMetricKeys.GapXs);
        content.Children.Add(_emptyStateIcon);
        content.Children.Add(_emptyStateText);

        var actionHost = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, EmptyStateTopInset, 0, 0)
        };
        actionHost.SetSpacingMetric(ComponentMetricKeys.GapMd);
        actionHost.Children.Add(content);
        // The label and visibility of this button change per segment and account state in
        // ApplyEmptyStatePresentation. The click runs OpenEmptyStateAction.
        _emptyStateActionButton = new FxButton
        {
            Content = "添加自选",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            Height = EmptyStateActionButtonHeight,
            Padding = new Thickness(16, 4),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _emptyStateActionButton.SetFontSizeKey(FontKeys.Small);
        _emptyStateActionButton.Click += (_, _) => RunUiAction(OpenEmptyStateAction, nameof(OpenEmptyStateAction));
        actionHost.Children.Add(_emptyStateActionButton);

        var host = new FxGrid
        {
            Height = BodyViewportHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsVisible = false
        };
        host.SetBackgroundKey("Brush.Transparent");
        host.Children.Add(actionHost);
        return host;
    }

    private static FxScrollViewer BuildRowsScrollViewer()
    {
        var viewer = new FxScrollViewer
        {
            Height = BodyViewportHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        viewer.SetBackgroundKey("Brush.SurfaceTertiary");
        return viewer;
    }

    /// <summary>
    /// The overlay shares the body cell with the scroll viewer and only carries the ghost row. It
    /// is not hit-testable, so pointer events keep reaching the captured source row.
    /// </summary>
    private static Canvas BuildRowDragOverlay()
    {
        return new Canvas
        {
            Height = BodyViewportHeight,
            ClipToBounds = true,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Spacers start at zero height and hidden. SetVirtualSpacerHeight resizes them on every
    /// rebuild.
    /// </summary>
    private static FxBorder BuildVirtualRowsSpacer()
    {
        var spacer = new FxBorder
        {
            Height = 0,
            IsHitTestVisible = false,
            IsVisible = false
        };
        spacer.SetBackgroundKey("Brush.Transparent");
        return spacer;
    }

    /// <summary>
    /// All four event handlers first check _isSearchActive, so the input is ignored unless search
    /// mode is on.
    /// </summary>
    private SecuritySearchInput BuildSearchBox()
    {
        var input = new SecuritySearchInput
        {
            Size = GalvaRiaControlSize.Medium,
            PlaceholderText = "搜索合约名称 / 代码"
        };
        input.Width = SearchInputWidth;
        input.Height = SegmentItemHeight;
        input.SetFontSizeKey(FontKeys.Smaller);
        input.GotFocus += OnSearchBoxGotFocus;
        input.LostFocus += OnSearchBoxLostFocus;
        input.KeyDown += OnSearchBoxKeyDown;
        input.TextChanged += OnSearchBoxTextChanged;
        return input;
    }

    /// <summary>添加一个模式按钮。</summary>
    private void AddSegmentButton(Panel bar, MiniAssistSegment? segment, string text)
    {
        // A null segment produces a static label-style button: default cursor, no handlers and no
        // entry in _segmentButtons.
        var label = CreateText(FxTextBlockVariant.Description, "Brush.TextPrimary", isBold: false);
        label.Text = text;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.SetFontSizeKey(FontKeys.Smallest);
        label.BindThemeTokens(
            () => label.LineHeight = Themes.Fonts[LineHeightKeys.Height12],
            LineHeightKeys.Height12);
        var button = new FxBorder
        {
            Child = label,
            Height = SegmentItemHeight,
            Cursor = segment is null ? Cursor.Default : new Cursor(StandardCursorType.Hand)
        };
        button.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone);
        button.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        button.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        // Every button starts in the unselected style. RefreshSegments then marks the active one.
        ApplySegmentVisualState(new SegmentVisual(button, label), isSelected: false);
        if (segment is not null)
        {
            var targetSegment = segment.Value;
            var visual = new SegmentVisual(button, label);
            // The hover background is applied only to inactive segments, so hovering never hides
            // the active segment's selected style.
            button.PointerEntered += (_, _) =>
            {
                if (_viewModel.ActiveSegment != targetSegment)
                {
                    button.SetBackgroundKey("Brush.SurfaceHover");
                }
            };
            // Leaving re-applies the full selected or unselected style, which also undoes the
            // hover brush.
            button.PointerExited += (_, _) => ApplySegmentVisualState(visual, targetSegment == _viewModel.ActiveSegment);
            // A left press loads the segment at once, before the click completes, and marks the
            // event handled.
            button.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
                {
                    return;
                }

                RunUiAction(() => _viewModel.LoadSegmentAsync(targetSegment), nameof(_viewModel.LoadSegmentAsync));
                e.Handled = true;
            };
            _segmentButtons[targetSegment] = visual;
        }

        bar.Children.Add(button);
    }

    private FxButton BuildSearchCancelButton()
    {
        var button = new FxButton
        {
            Content = "取消",
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Medium,
            Width = SearchCancelButtonWidth,
            Height = SegmentItemHeight
        };
        button.SetFontSizeKey(FontKeys.Smaller);
        // Clearing the search flag and hiding the popup already on press means any search-box
        // focus or text events that fire before Click see search as inactive and return early.
        // Click then runs the full collapse.
        button.PointerPressed += (_, _) =>
        {
            _isSearchActive = false;
            _searchController.Hide();
        };
        button.Click += (_, _) => RunUiAction(CollapseSearchAsync, "CancelSearch");
        return button;
    }

    private void AddHeaderText(Grid header, string text, int column, HorizontalAlignment alignment)
    {
        var label = CreateText(FxTextBlockVariant.Description, "Brush.TextTertiary");
        label.Text = text;
        label.HorizontalAlignment = alignment;
        label.SetFontSizeKey(FontKeys.Smallest);
        label.BindThemeTokens(
            () => label.LineHeight = Themes.Fonts[LineHeightKeys.Height15],
            LineHeightKeys.Height15);
        // The price column gets 4-pixel side margins to match the row's price content margin. The
        // change column gets a 2-pixel right margin to match RiseBadgeTrailingInset.
        label.Margin = column switch
        {
            2 => new Thickness(4, 0, 4, 0),
            3 => new Thickness(0, 0, 2, 0),
            _ => new Thickness(0)
        };
        Grid.SetColumn(label, column);
        header.Children.Add(label);
    }

    /// <summary>
    /// The icon size reuses PanelArrowWidth (16) inside a 20 x 20 ghost button.
    /// </summary>
    private FxButton BuildSearchToggleButton()
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Medium,
            IconKey = FigmaIconKeys.CommonSearch24,
            IconFillColorKey = "Brush.IconPrimary",
            IconSize = PanelArrowWidth,
            Width = 20,
            Height = 20
        };
        ToolTip.SetTip(button, "搜索");
        return button;
    }

    /// <summary>
    /// Every text block created here trims with an ellipsis and is vertically centred. Callers set
    /// the font size and the line-height token afterwards.
    /// </summary>
    private FxTextBlock CreateText(FxTextBlockVariant variant, string foregroundKey, bool isBold = false)
    {
        var textBlock = new FxTextBlock
        {
            Variant = variant,
            IsBold = isBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetForegroundKey(foregroundKey);
        return textBlock;
    }

    /// <summary>
    /// Uses the 18-pixel line-height token by default, which the row price and change texts rely
    /// on.
    /// </summary>
    private FxNumberTextBlock CreateNumberText(string foregroundKey)
    {
        return CreateNumberText(foregroundKey, LineHeightKeys.Height18);
    }

    /// <summary>
    /// A null lineHeightKey leaves the line height unbound. Otherwise the line height follows the
    /// theme token.
    /// </summary>
    private FxNumberTextBlock CreateNumberText(string foregroundKey, string? lineHeightKey)
    {
        var textBlock = new FxNumberTextBlock
        {
            Variant = FxTextBlockVariant.Description,
            IsBold = true,
            BoldFontWeightKey = FontWeightKeys.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetForegroundKey(foregroundKey);
        if (lineHeightKey is not null)
        {
            textBlock.BindThemeTokens(() => textBlock.LineHeight = Themes.Fonts[lineHeightKey], lineHeightKey);
        }

        return textBlock;
    }

    /// <summary>
    /// The window state is refreshed first so that the size and panel visibility are settled before
    /// rows, capsule width and status are computed.
    /// </summary>
    private void RefreshAll()
    {
        RefreshWindowState();
        RefreshSearchState();
        RefreshCapsule();
        RefreshSegments();
        RefreshPositionAccountSwitcherVisibility();
        RefreshRows();
        RefreshStatus();
    }

    /// <summary>
    /// Collapsing while search is open also collapses the search. Menu-bar mode keeps the window at
    /// panel size and only shows or hides it. Floating mode resizes the window between the capsule
    /// alone and capsule, gap and panel.
    /// </summary>
    private void RefreshWindowState()
    {
        var expanded = _viewModel.IsExpanded;
        // The panel can be collapsed by other paths, such as Escape, deactivation or a selection,
        // while search is active. This check makes sure the search state does not survive the
        // collapse.
        if (!expanded && _isSearchActive)
        {
            RunUiAction(CollapseSearchAsync, "CollapsePanelSearchReset");
        }

        // In menu-bar mode the capsule is never shown, because the menu-bar item replaces it. The
        // window is always 340 x 419 and is hidden or shown as a whole.
        if (_menuBarMode)
        {
            _capsuleSurface.IsVisible = false;
            _panelSurface.IsVisible = expanded;
            Width = PanelWidth;
            Height = PanelPopupHeight;
            SyncMenuBarPanelVisibility(expanded);
            HandleMiniTrendDataFeed(expanded);
            return;
        }

        _capsuleSurface.IsVisible = true;
        _panelSurface.IsVisible = expanded;
        Width = expanded ? PanelWidth : ResolveCollapsedCapsuleWidth();
        // Expanded height is 34 + 8 + 419 = 461, which is the capsule, the gap and the popup
        // shell. Collapsed height is the 34-pixel capsule only.
        Height = expanded ? CapsuleHeight + PanelGap + PanelPopupHeight : CapsuleHeight;
        HandleMiniTrendDataFeed(expanded);
    }

    /// <summary>
    /// Measures the capsule with unlimited space and clamps the result to 140–280. For example, a
    /// desired width of 310 becomes 280, and 96 becomes 140.
    /// </summary>
    private double ResolveCollapsedCapsuleWidth()
    {
        _capsuleSurface.Measure(Size.Infinity);
        return Math.Clamp(_capsuleSurface.DesiredSize.Width, MinCapsuleWidth, MaxCapsuleWidth);
    }

    /// <summary>
    /// Starting is posted at render priority so that it runs after the panel visibility change has
    /// taken effect, because StartAllMiniTrends does nothing while the panel is hidden. Stopping
    /// happens at once.
    /// </summary>
    private void HandleMiniTrendDataFeed(bool expanded)
    {
        if (expanded)
        {
            Dispatcher.UIThread.Post(StartAllMiniTrends, DispatcherPriority.Render);
            return;
        }

        StopAllMiniTrends();
    }

    /// <summary>
    /// When expanding, a hidden window is first placed by the fallback and shown. The native
    /// helpers then configure spaces and position the panel, with the fallback used again if native
    /// positioning fails. Activation is attempted natively and through Avalonia, and a delayed
    /// check retries it once.
    /// </summary>
    private void SyncMenuBarPanelVisibility(bool expanded)
    {
        if (expanded)
        {
            // Positioning before Show means the window first appears near the anchor instead of at
            // a default spot.
            if (!IsVisible)
            {
                PositionUnderMenuBarFallback();
                Show();
            }

            TryConfigureMenuBarPanelSpaces();
            if (!TryPositionUnderMenuBarNatively())
            {
                PositionUnderMenuBarFallback();
            }

            // This show's sequence number is captured so that a later hide or re-show cancels this
            // show's delayed activation retry.
            var activationSequence = ++_menuBarActivationSequence;
            TryActivateMenuBarWindowNatively();
            Activate();
            _ = VerifyMenuBarPanelActivationAsync(activationSequence);
            return;
        }

        // Incrementing before hiding cancels any pending activation retry from the last show.
        if (IsVisible)
        {
            ++_menuBarActivationSequence;
            HidePanel();
        }
    }

    /// <summary>Hide the panel with re-entrancy protection.</summary>
    internal void HidePanel()
    {
        if (_isHidingPanel)
        {
            return;
        }

        // The flag is set for the duration of Hide, so nested HidePanel calls return at once and
        // IsHidingPanel reports true while the hide is in progress. The finally block clears it
        // even if Hide throws.
        _isHidingPanel = true;
        try
        {
            Hide();
        }
        finally
        {
            _isHidingPanel = false;
        }
    }

    internal bool IsHidingPanel => _isHidingPanel;

    /// <summary>
    /// Can be set after construction. It is read each time the panel is shown, and a null value
    /// skips space configuration.
    /// </summary>
    internal Func<nint, bool>? MenuBarPanelSpaceConfigurator
    {
        get => _menuBarPanelSpaceConfigurator;
        set => _menuBarPanelSpaceConfigurator = value;
    }

    /// <summary>
    /// Waits 120 ms and then, on the UI thread, tries activation one more time. Exceptions from the
    /// wait or the retry are logged instead of escaping the fire-and-forget task.
    /// </summary>
    private async Task VerifyMenuBarPanelActivationAsync(int activationSequence)
    {
        try
        {
            await Task.Delay(MenuBarActivationRetryDelayMilliseconds);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The retry is skipped when the window has closed, has been shown or hidden again
                // since, has collapsed, is hidden, or already became active.
                if (_isClosed
                    || activationSequence != _menuBarActivationSequence
                    || !_viewModel.IsExpanded
                    || !IsVisible
                    || IsActive)
                {
                    return;
                }

                TryActivateMenuBarWindowNatively();
                Activate();
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MiniAssist.Activation] panel activation retry failed: {ex}");
        }
    }

    /// <summary>
    /// Avalonia public fallback only: place under the menu-bar anchor, because
    /// Avalonia Screens do not expose a public NSScreen.frame. Native
    /// positioning supersedes this when a menu-bar window positioner exists.
    /// </summary>
    private void PositionUnderMenuBarFallback()
    {
        // With no screen resolved, this uses an 80, 80, 1280 x 800 working area and a scaling of
        // 1. The 2 passed to the placement helper is the same value the native positioner
        // receives.
        var anchor = _menuBarAnchorProvider?.Invoke();
        var screen = ResolveMenuBarScreen(anchor);
        var workingArea = screen?.WorkingArea ?? new PixelRect(80, 80, 1280, 800);
        var scaling = screen?.Scaling ?? 1;
        Position = MiniAssistPanelPlacement.ResolveMenuBarPanelPosition(
            workingArea,
            scaling,
            PanelWidth,
            PanelPopupHeight,
            2,
            anchor);
    }

    /// <summary>
    /// A negative index from the placement helper means no usable screen, and the fallback then
    /// uses its default working area.
    /// </summary>
    private Avalonia.Platform.Screen? ResolveMenuBarScreen(MiniAssistMenuBarAnchor? anchor)
    {
        var screens = Screens.All;
        var index = MiniAssistPanelPlacement.ResolveMenuBarScreenIndex(anchor, screens.Count, ResolvePrimaryScreenIndex(screens));
        return index < 0 ? null : screens[index];
    }

    /// <summary>
    /// Returns the index of the first screen flagged as primary, or -1 when none is flagged.
    /// </summary>
    private static int ResolvePrimaryScreenIndex(IReadOnlyList<Avalonia.Platform.Screen> screens)
    {
        for (var index = 0; index < screens.Count; index++)
        {
            if (screens[index].IsPrimary)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the positioner's own result. It returns false when no positioner was supplied or the
    /// handle is not a usable native window, and the caller then places the panel through the
    /// fallback.
    /// </summary>
    private bool TryPositionUnderMenuBarNatively()
    {
        if (_menuBarWindowPositioner is { } positioner
            && TryGetPlatformHandle() is { HandleDescriptor: MacWindowHandleDescriptor } handle
            && handle.Handle != nint.Zero)
        {
            return positioner(handle.Handle, PanelWidth, PanelPopupHeight, 2);
        }

        return false;
    }

    private bool TryConfigureMenuBarPanelSpaces()
    {
        if (_menuBarPanelSpaceConfigurator is { } configurator
            && TryGetPlatformHandle() is { HandleDescriptor: MacWindowHandleDescriptor } handle
            && handle.Handle != nint.Zero)
        {
            return configurator(handle.Handle);
        }

        return false;
    }

    private bool TryActivateMenuBarWindowNatively()
    {
        if (_menuBarWindowActivator is { } activator
            && TryGetPlatformHandle() is { HandleDescriptor: MacWindowHandleDescriptor } handle
            && handle.Handle != nint.Zero)
        {
            return activator(handle.Handle);
        }

        return false;
    }

    /// <summary>
    /// Keys are ignored while collapsed. Escape collapses the panel unless search is active, in
    /// which case the search box's handler deals with Escape. Other keys drive list navigation only
    /// when search is inactive, so the search popup keeps its arrow keys.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_viewModel.IsExpanded)
        {
            return;
        }

        // Escape is left unhandled during search so that it reaches the search box, whose handler
        // collapses the search instead of the whole panel.
        if (e.Key == Key.Escape)
        {
            if (_isSearchActive)
            {
                return;
            }

            e.Handled = true;
            RunUiAction(() => _viewModel.SetExpandedAsync(false), "EscCollapse");
            return;
        }

        // While searching, navigation keys belong to the search input and its popup.
        if (_isSearchActive)
        {
            return;
        }

        if (TryHandleListNavigationKey(e.Key))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns false for an empty list, for keys the navigation helper maps to a negative index, or
    /// when selection fails. On success it scrolls the target row into view before restyling the
    /// selection, so the target row is built when its background is refreshed.
    /// </summary>
    private bool TryHandleListNavigationKey(Key key)
    {
        if (_viewModel.Items.Count == 0)
        {
            return false;
        }

        var selectedIndex = ResolveSelectedItemIndex();
        var targetIndex = MiniAssistListKeyboardNavigation.ResolveTargetIndex(
            key,
            selectedIndex,
            _viewModel.Items.Count,
            ResolvePageStep());
        if (targetIndex < 0)
        {
            return false;
        }

        if (_viewModel.SelectItemAt(targetIndex) is not null)
        {
            EnsureRowIndexVisible(targetIndex);
            RefreshRowSelection();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Matches by reference, so an equal but distinct item does not count as selected. Returns -1
    /// when nothing is selected or the selected item is no longer in the list.
    /// </summary>
    private int ResolveSelectedItemIndex()
    {
        var selectedItem = _viewModel.SelectedItem;
        if (selectedItem is null)
        {
            return -1;
        }

        for (var index = 0; index < _viewModel.Items.Count; index++)
        {
            if (ReferenceEquals(_viewModel.Items[index], selectedItem))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Counts whole rows per viewport. With the default 327-pixel body, floor(327 / 44) = 7 rows
    /// per page. The result is never less than 1.
    /// </summary>
    private int ResolvePageStep()
    {
        return Math.Max(1, (int)Math.Floor(ResolveRowsViewportHeight() / RowPitch));
    }

    /// <summary>
    /// Scrolls the least distance that shows the whole row. Example with a 327-pixel viewport and
    /// an offset of 0: for index 10, rowTop = 440 and rowBottom = 480, so the target offset is 480
    /// - 327 = 153. The forced refresh builds the newly exposed rows right away.
    /// </summary>
    private void EnsureRowIndexVisible(int index)
    {
        var viewportHeight = ResolveRowsViewportHeight();
        var rowTop = index * RowPitch;
        var rowBottom = rowTop + RowHeight;
        var currentOffset = _rowsScrollViewer.Offset.Y;
        var targetOffset = currentOffset;
        if (rowTop < currentOffset)
        {
            targetOffset = rowTop;
        }
        else if (rowBottom > currentOffset + viewportHeight)
        {
            targetOffset = rowBottom - viewportHeight;
        }

        // The last row has no trailing gap, so content height is count × 44 − 4. With 20 items,
        // the maximum offset is 880 − 4 − 327 = 549. Short lists clamp to 0.
        var maxOffset = Math.Max(0, (_viewModel.Items.Count * RowPitch) - RowGap - viewportHeight);
        targetOffset = Math.Clamp(targetOffset, 0, maxOffset);
        // Unchanged offsets skip the scroll and the forced rebuild.
        if (Math.Abs(targetOffset - currentOffset) > double.Epsilon)
        {
            _rowsScrollViewer.Offset = _rowsScrollViewer.Offset.WithY(targetOffset);
            RefreshRows(force: true);
        }
    }

    /// <summary>
    /// Switches the filter bar to the search input right away. Focusing is posted at background
    /// priority so that the newly visible input has been laid out, and the callback re-checks that
    /// search is still active and the panel still expanded.
    /// </summary>
    private void ActivateSearch()
    {
        _isSearchActive = true;
        RefreshSearchState();
        // A cancel, collapse or Escape can happen before this callback runs, which is why the
        // state is checked again inside it.
        Dispatcher.UIThread.Post(() =>
        {
            if (!_isSearchActive || !_viewModel.IsExpanded)
            {
                return;
            }

            _searchBox.Focus();
            // 显式同步一次聚焦状态，确保弹出层按筛选栏定位并保持可见。
            _searchController.HandleFocused(_filterBarHost, _searchBox.Text ?? string.Empty);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Clearing the flag before clearing the text makes the resulting TextChanged event return
    /// early instead of starting another collapse. The rows and status are then refreshed so that
    /// the list shown before the search comes back.
    /// </summary>
    private Task CollapseSearchAsync()
    {
        _isSearchActive = false;
        if (!string.IsNullOrEmpty(_searchBox.Text))
        {
            _searchBox.Text = string.Empty;
        }

        _searchController.Hide();
        RefreshSearchState();
        RefreshRows();
        RefreshStatus();
        return Task.CompletedTask;
    }

    private void OnSearchBoxGotFocus(object? sender, RoutedEventArgs e)
    {
        if (!_isSearchActive)
        {
            return;
        }

        // 筛选栏是小窗的自绘栏，不是真实 TextBox；把它传给 popup 的相对宿主。
        _searchController.HandleFocused(_filterBarHost, _searchBox.Text ?? string.Empty);
    }

    private void OnSearchBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_isSearchActive)
        {
            return;
        }

        _searchController.HandleLostFocus();
    }

    /// <summary>
    /// Only runs in search mode. Clearing the input collapses search completely. Any other text is
    /// handed to the controller with the filter bar as popup anchor, and the status is refreshed so
    /// that the list's status line hides while a query is typed.
    /// </summary>
    private void OnSearchBoxTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        if (!_isSearchActive)
        {
            return;
        }

        var input = _searchBox.Text ?? string.Empty;
        // An empty input has no popup state to keep, so search is collapsed instead of left open
        // over an empty result.
        if (string.IsNullOrEmpty(input))
        {
            RunUiAction(CollapseSearchAsync, "EmptySearchCollapse");
            return;
        }

        _searchController.HandleTextChanged(_filterBarHost, input);
        RefreshStatus();
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_isSearchActive)
        {
            return;
        }

        // The controller decides which keys it consumes. Only consumed keys are marked handled,
        // and a consumed Escape also collapses the search bar.
        if (_searchController.HandleKeyDown(_filterBarHost, _searchBox.Text ?? string.Empty, e))
        {
            e.Handled = true;

            // Esc 由控制器处理后收回搜索栏。
            if (e.Key == Key.Escape)
            {
                RunUiAction(CollapseSearchAsync, "EscCollapseSearch");
            }
        }
    }

    /// <summary>小窗搜索命中的回调：交给视图模型处理，置顶主窗并收起面板。</summary>
    private bool HandleSearchSelection(SecuritySearchSelection selection)
    {
        // Returning false tells the controller that the pick was not accepted. For a usable
        // security, the view model applies it, the main window comes to the front and the panel
        // collapses.
        if (Security.IsNullOrBad(selection.Security))
        {
            return false;
        }

        _viewModel.ApplySearchSelection(selection, this);

        BringMainWindowToFront();
        RunUiAction(CollapseAfterSearchSelectionAsync, "SearchSelectionCollapse");
        return true;
    }

    /// <summary>双击/菜单打开证券，并将主窗置顶。</summary>
    private void OpenItemInMainWindow(MiniAssistQuoteItem item)
    {
        _viewModel.OpenInMainWindow(item, this);
        BringMainWindowToFront();
    }

    /// <summary>Bring MainWindow to the foreground so code-driven switches are visible.</summary>
    private static void BringMainWindowToFront()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            WindowActivationHelper.BringToFront(lifetime.MainWindow);
        }
    }

    /// <summary>
    /// Delegates to the switcher, which logs in the selected account or starts adding one.
    /// </summary>
    private void OpenPositionAccountAction()
    {
        _positionAccountSwitcher.LoginSelectedAccountOrAdd();
    }

    /// <summary>
    /// In the positions segment the button logs in or adds an account. In any other segment it
    /// opens the add-to-watch-list dialog.
    /// </summary>
    private Task OpenEmptyStateAction()
    {
        if (_viewModel.ActiveSegment == MiniAssistSegment.Positions)
        {
            OpenPositionAccountAction();
            return Task.CompletedTask;
        }

        return OpenAddWatchListWindowAsync();
    }

    /// <summary>
    /// Does nothing without a desktop lifetime or a main window. Otherwise it brings the main
    /// window forward, collapses the panel, creates the add-to-watch-list window by reflection and
    /// shows it as a dialog owned by the main window.
    /// </summary>
    private async Task OpenAddWatchListWindowAsync()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktopLifetime
            || desktopLifetime.MainWindow is null)
        {
            return;
        }

        BringMainWindowToFront();
        await _viewModel.SetExpandedAsync(false);
        // The assembly is taken from those already loaded when one matches the name, or else
        // loaded from the application base directory. throwOnError makes a missing type throw, and
        // RunUiActionAsync logs the exception.
        var windowType = (AppDomain.CurrentDomain.GetAssemblies()
                             .FirstOrDefault(candidate => string.Equals(candidate.GetName().Name, "GalvaRia.Widgets.Component", StringComparison.Ordinal))
                         ?? Assembly.LoadFrom(System.IO.Path.Combine(AppContext.BaseDirectory, "GalvaRia.Widgets.Component.dll")))
                         .GetType("GalvaRia.Widgets.Component.WatchList.AddStockToWatchListWindow", throwOnError: true)!;
        // Takes the first constructor, of any visibility, that has exactly two parameters. It is
        // invoked with the board type and an empty string.
        var constructor = windowType
            .GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .First(candidate => candidate.GetParameters().Length == 2);
        // The stock watch-list segment opens the stock board. Every other segment, including
        // positions if reached, opens the futures watch-list board.
        var board = _viewModel.ActiveSegment == MiniAssistSegment.StockWatchList
            ? board_type.selfstock_type
            : board_type.futureswatchlist;
        if (constructor.Invoke([board, string.Empty]) is not Window watchListWindow)
        {
            return;
        }

        await GalvaRiaWindow.ShowOwnedDialogAsync(watchListWindow, desktopLifetime.MainWindow);
    }

    /// <summary>
    /// Marks search inactive before awaiting the collapse, then restores the segment bar once the
    /// collapse completes.
    /// </summary>
    private async Task CollapseAfterSearchSelectionAsync()
    {
        _isSearchActive = false;
        await _viewModel.SetExpandedAsync(false);
        RefreshSearchState();
    }

    private void RefreshSearchState()
    {
        _segmentBar.IsVisible = !_isSearchActive;
        _searchBar.IsVisible = _isSearchActive;
    }

    /// <summary>
    /// The capsule shows the capsule item, or the selected item if there is none. With neither, it
    /// shows a placeholder name, "--" values in the secondary brush and no night badge. The width
    /// is re-synced afterwards because the text length changes the measured capsule width.
    /// </summary>
    private void RefreshCapsule()
    {
        var item = _viewModel.CapsuleItem ?? _viewModel.SelectedItem;
        if (item is null)
        {
            _capsuleName.Text = "小窗助手";
            _capsulePrice.Text = "--";
            _capsuleRise.Text = "--";
            _capsulePrice.SetForegroundKey("Brush.TextSecondary");
            _capsuleRise.SetForegroundKey("Brush.TextSecondary");
            _capsuleNightBadge.IsVisible = false;
            SyncCollapsedCapsuleWidth();
            return;
        }

        _capsuleName.Text = item.NameText;
        _capsulePrice.Text = item.PriceText;
        _capsulePrice.SetForegroundKey(item.PriceBrushKey);
        _capsuleRise.Text = item.RiseText;
        _capsuleRise.SetForegroundKey(item.RiseBrushKey);
        _capsuleNightText.Text = item.NightSessionText;
        // The badge shows only when the item has night-session text, and that text is copied into
        // the badge just above.
        _capsuleNightBadge.IsVisible = !string.IsNullOrEmpty(item.NightSessionText);
        SyncCollapsedCapsuleWidth();
    }

    /// <summary>Menu-bar collapsed mode is a restored status item; capsule width is only for the floating panel.</summary>
    private void SyncCollapsedCapsuleWidth()
    {
        if (_menuBarMode || _viewModel.IsExpanded)
        {
            return;
        }

        Width = ResolveCollapsedCapsuleWidth();
    }

    /// <summary>
    /// Restyles every registered segment button, then updates the account bar, whose visibility
    /// depends on the active segment.
    /// </summary>
    private void RefreshSegments()
    {
        foreach (var pair in _segmentButtons)
        {
            ApplySegmentVisualState(pair.Value, isSelected: pair.Key == _viewModel.ActiveSegment);
        }

        RefreshPositionAccountSwitcherVisibility();
    }

    /// <summary>
    /// Segments other than positions are treated as connected, so neither the account bar nor the
    /// add button shows. In positions, the add button replaces the switcher only in the NoAccount
    /// state.
    /// </summary>
    private void RefreshPositionAccountSwitcherVisibility()
    {
        var isPositionsSegment = _viewModel.ActiveSegment == MiniAssistSegment.Positions;
        var positionState = isPositionsSegment
            ? ResolvePositionAccountState()
            : MiniAssistPositionAccountState.Connected;
        var showAddAccount = isPositionsSegment && positionState == MiniAssistPositionAccountState.NoAccount;
        _positionAccountHost.IsVisible = isPositionsSegment;
        _positionAccountSwitcher.IsVisible = isPositionsSegment && !showAddAccount;
        _positionAddAccountButton.IsVisible = showAddAccount;
        // The four body layers must share one height so that they stay stacked: 295 pixels with
        // the account bar and 327 without it.
        var bodyHeight = isPositionsSegment ? PositionBodyViewportHeight : BodyViewportHeight;
        _bodyHost.Height = bodyHeight;
        _rowsScrollViewer.Height = bodyHeight;
        _rowDragOverlay.Height = bodyHeight;
        _emptyStateHost.Height = bodyHeight;
    }

    private MiniAssistPositionAccountState ResolvePositionAccountState()
    {
        // A missing history config or account list yields null, and null > 0 evaluates to false,
        // so there are no history accounts in that case.
        var hasHistoryAccounts = TradeAccountSelectManager.HistroyLoginConfig?.SettingAccounts?.Count > 0;
        return MiniAssistPositionAccountStatePolicy.Resolve(
            _viewModel.PositionAccount is not null,
            hasHistoryAccounts);
    }

    /// <summary>
    /// Selected segments use the active surface, a stronger border and bold text. Unselected ones
    /// use the quaternary surface and a light border.
    /// </summary>
    private void ApplySegmentVisualState(SegmentVisual visual, bool isSelected)
    {
        visual.Container.SetBackgroundKey(isSelected ? "Brush.SurfaceActive" : "Brush.SurfaceQuaternary");
        visual.Container.SetBorderBrushKey(isSelected ? "Brush.Border12" : "Brush.Border04");
        visual.Label.SetForegroundKey("Brush.TextPrimary");
        visual.Label.IsBold = isSelected;
    }

    /// <summary>
    /// Rebuilds the visible slice of rows. The rebuild is deferred during a drag, hidden while a
    /// search query is shown, and cleared for an empty list. Otherwise it is skipped when the
    /// computed range has not changed, unless force is set.
    /// </summary>
    private void RefreshRows(bool force = false, bool resetScroll = false)
    {
        // Rebuilding now would replace the row that holds pointer capture. The request is recorded
        // and replayed when the drag ends.
        if (_isDraggingRow || _isDragPending)
        {
            _dragDeferredRowsRefresh = true;
            _dragDeferredResetScroll |= resetScroll;
            return;
        }

        if (resetScroll)
        {
            _rowsScrollViewer.Offset = _rowsScrollViewer.Offset.WithY(0);
        }

        // A non-blank query hides the list, because the search popup covers this area.
        if (_isSearchActive && !string.IsNullOrWhiteSpace(_searchBox.Text))
        {
            ClearVirtualRows();
            _rowsPanel.IsVisible = false;
            SetVirtualSpacerHeight(_rowsTopSpacer, 0);
            SetVirtualSpacerHeight(_rowsBottomSpacer, 0);
            return;
        }

        _rowsPanel.IsVisible = true;
        var itemCount = _viewModel.Items.Count;
        if (itemCount == 0)
        {
            ClearVirtualRows();
            SetVirtualSpacerHeight(_rowsTopSpacer, 0);
            SetVirtualSpacerHeight(_rowsBottomSpacer, 0);
            return;
        }

        // The range's EndIndex is exclusive, as the loop below and the bottom spacer both show.
        var visibleRange = MiniAssistVisibleRowRangeCalculator.Resolve(
            itemCount,
            _rowsScrollViewer.Offset.Y,
            ResolveRowsViewportHeight(),
            RowPitch,
            RowVirtualizationBuffer);
        // Scroll events fire often. Skipping unchanged ranges keeps existing rows and their
        // running trend widgets instead of recreating them on every scroll step.
        if (!force && visibleRange.StartIndex == _visibleRowsStartIndex && visibleRange.EndIndex == _visibleRowsEndIndex)
        {
            return;
        }

        DisposeRowBindings();
        _rowsPanel.Children.Clear();
        _visibleRowsStartIndex = visibleRange.StartIndex;
        _visibleRowsEndIndex = visibleRange.EndIndex;
        // Example with 50 items and range 3–15: the top spacer is 3 × 44 = 132 pixels, the bottom
        // spacer is (50 − 15) × 44 = 1540, and 12 rows are built between them, so the scroll
        // extent matches a full list.
        SetVirtualSpacerHeight(_rowsTopSpacer, visibleRange.StartIndex * RowPitch);
        SetVirtualSpacerHeight(_rowsBottomSpacer, (itemCount - visibleRange.EndIndex) * RowPitch);

        for (var itemIndex = visibleRange.StartIndex; itemIndex < visibleRange.EndIndex; itemIndex++)
        {
            _rowsPanel.Children.Add(CreateQuoteRow(_viewModel.Items[itemIndex], itemIndex));
        }

        // New rows get new trend widget attachments, so data feeds are started again after
        // rendering, but only while the panel is expanded.
        if (_viewModel.IsExpanded)
        {
            Dispatcher.UIThread.Post(StartAllMiniTrends, DispatcherPriority.Render);
        }
    }

    private void ClearVirtualRows()
    {
        DisposeRowBindings();
        _rowsPanel.Children.Clear();
    }

    /// <summary>
    /// Negative heights are clamped to 0, and zero-height spacers are hidden so they take no stack
    /// spacing.
    /// </summary>
    private static void SetVirtualSpacerHeight(FxBorder spacer, double height)
    {
        spacer.Height = Math.Max(0, height);
        spacer.IsVisible = spacer.Height > 0;
    }

    /// <summary>
    /// Before the first layout the viewport reports 0 or NaN. In that case the body host's fixed
    /// height is used, so virtualization and paging still have a size to work with.
    /// </summary>
    private double ResolveRowsViewportHeight()
    {
        var viewportHeight = _rowsScrollViewer.Viewport.Height;
        return viewportHeight > 0 && !double.IsNaN(viewportHeight) ? viewportHeight : _bodyHost.Height;
    }

    /// <summary>
    /// Builds one list row from its item. registerInteractions = false produces the drag ghost: no
    /// context menu, no hit testing, no binding, and values copied once. includeMiniTrend = false
    /// puts an empty placeholder in the trend cell instead of a deferred widget.
    /// </summary>
    private FxBorder CreateQuoteRow(MiniAssistQuoteItem item, int itemIndex, bool registerInteractions = true, bool includeMiniTrend = true)
    {
        var name = CreateText(FxTextBlockVariant.Description, "Brush.TextPrimary");
        var code = CreateText(FxTextBlockVariant.Description, "Brush.TextTertiary");
        name.SetFontSizeKey(FontKeys.Smaller);
        code.SetFontSizeKey(FontKeys.Smallest);
        name.BindThemeTokens(
            () => name.LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            LineHeightKeys.Height18);
        code.BindThemeTokens(
            () => code.LineHeight = Themes.Fonts[LineHeightKeys.Height15],
            LineHeightKeys.Height15);
        var namePanel = new FxStackPanel { Orientation = Orientation.Vertical, Width = NameColumnWidth, Height = 32, VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
        namePanel.Children.Add(name);
        namePanel.Children.Add(code);
        var nameCell = namePanel;

        // Only interactive rows get real trend widgets. The ghost uses a placeholder so it does
        // not take a cached widget away from the source row.
        var miniTrendHost = includeMiniTrend ? CreateDeferredMiniTrend(item.Security) : BuildMiniTrendPlaceholder();
        var trendCell = new FxBorder { Width = TrendColumnWidth, Height = 32, Padding = new Thickness(4, 0), Child = miniTrendHost, ClipToBounds = true };
        trendCell.SetBackgroundKey("Brush.Transparent");
        Grid.SetColumn(trendCell, 1);

        var price = CreateNumberText(item.PriceBrushKey);
        price.HorizontalAlignment = HorizontalAlignment.Right;
        price.SetFontSizeKey(FontKeys.Smaller);
        var priceUnderline = new FxBorder
        {
            Height = LimitPriceUnderlineHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            IsVisible = false
        };
        priceUnderline.SetBackgroundKey("Brush.Transparent");
        var priceContent = new FxGrid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0)
        };
        priceContent.Children.Add(price);
        priceContent.Children.Add(priceUnderline);
        // Wraps the price in a cell with a flash overlay underneath it. The overlay is handed to
        // the row binding, which animates it on ticks.
        var (priceCell, priceFlashOverlay) = BuildFlashCell(priceContent);
        Grid.SetColumn(priceCell, 2);

        var rise = CreateNumberText(item.RiseBadgeTextBrushKey);
        rise.HorizontalAlignment = HorizontalAlignment.Center;
        rise.SetFontSizeKey(FontKeys.Smaller);
        var riseBadge = new FxBorder
        {
            Child = rise,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, RiseBadgeTrailingInset, 0)
        };
        riseBadge.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        var riseAmount = CreateNumberText(item.RiseAmountBrushKey, LineHeightKeys.Height15);
        riseAmount.HorizontalAlignment = HorizontalAlignment.Right;
        riseAmount.SetFontSizeKey(FontKeys.Smallest);
        riseAmount.IsBold = false;
        ApplyRiseColumnVisual(item, riseBadge, riseAmount);

        var riseContent = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            Width = RiseColumnWidth,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            ClipToBounds = true
        };
        riseContent.Children.Add(riseBadge);
        riseContent.Children.Add(riseAmount);
        var (riseCell, riseFlashOverlay) = BuildFlashCell(riseContent);
        Grid.SetColumn(riseCell, 3);

        var grid = new FxGrid
        {
            Height = 32,
            ColumnDefinitions = new ColumnDefinitions(
                $"{NameColumnWidth},{TrendColumnWidth},{PriceColumnWidth},{RiseColumnWidth}")
        };
        grid.Children.Add(nameCell);
        grid.Children.Add(trendCell);
        Grid.SetColumn(priceCell, 2);
        grid.Children.Add(priceCell);
        Grid.SetColumn(riseCell, 3);
        grid.Children.Add(riseCell);

        var row = new FxBorder
        {
            Height = RowHeight,
            Child = grid,
            ClipToBounds = true
        };
        if (registerInteractions)
        {
            row.ContextMenu = BuildRowContextMenu(item);
        }
        row.CornerRadius = new CornerRadius(0);
        row.Padding = new Thickness(ContentHorizontalInset, 4);
        row.SetBorderBrushKey("Brush.BorderActive");
        // Only reorderable items get the hand cursor, which signals that the row can be dragged.
        row.Cursor = registerInteractions && _viewModel.CanReorder(item)
            ? RowDragCursor
            : DefaultCursor;
        row.IsHitTestVisible = registerInteractions;
        // Re-applies the row background whenever the hover or transparent brush tokens change with
        // the theme.
        row.BindThemeTokens(() => ApplyRowBackground(row, item), "Brush.Transparent", "Brush.SurfaceHover");
        ApplyRowBackground(row, item);
        if (registerInteractions)
        {
            row.PointerEntered += (_, _) =>
            {
                if (!ReferenceEquals(_viewModel.SelectedItem, item))
                {
                    ApplyRowBackground(row, item);
                }
            };
            row.PointerExited += (_, _) => ApplyRowBackground(row, item);
            // itemIndex is the item's position in the full list when the row was built. Item
            // collection changes queue a forced rebuild, which keeps this index in step with the
            // list.
            row.PointerPressed += (_, e) => OnRowPointerPressed(row, item, itemIndex, e);
            row.PointerMoved += (_, e) => OnRowPointerMoved(row, item, e);
            row.PointerReleased += (_, e) => RunUiAction(() => OnRowPointerReleasedAsync(row, item, e), nameof(OnRowPointerReleasedAsync));
            row.PointerCaptureLost += (_, _) => OnRowPointerCaptureLost();
            // The binding keeps the row's cells updated from the item's property changes until the
            // next rebuild disposes it.
            var binding = new RowBinding(itemIndex, item, row, name, code, price, priceUnderline, rise, riseBadge, riseAmount, priceFlashOverlay, riseFlashOverlay, ApplyRowBackground);
            binding.Apply();
            _rowBindings.Add(binding);
        }
        else
        {
            // The ghost has no binding, so it copies the current values once and does not follow
            // later ticks.
            ApplyQuoteRowValues(item, name, code, price, priceUnderline, rise, riseBadge, riseAmount);
        }

        return row;
    }

    /// <summary>
    /// Copies item text and brushes into a row's cells. Both RowBinding and ghost rows use this, so
    /// both render the same way.
    /// </summary>
    private static void ApplyQuoteRowValues(
        MiniAssistQuoteItem item,
        FxTextBlock name,
        FxTextBlock code,
        FxTextBlock price,
        FxBorder priceUnderline,
        FxTextBlock rise,
        FxBorder riseBadge,
        FxTextBlock riseAmount)
    {
        name.Text = item.NameText;
        code.Text = item.CodeText;
        price.Text = item.PriceText;
        // When the item has a limit-price underline, the price text and the underline share the
        // limit brush. Otherwise the price uses its normal brush and the underline is transparent
        // and hidden.
        price.SetForegroundKey(item.HasLimitPriceUnderline
            ? item.LimitPriceUnderlineBrushKey
            : item.PriceBrushKey);
        priceUnderline.SetBackgroundKey(item.HasLimitPriceUnderline
            ? item.LimitPriceUnderlineBrushKey
            : "Brush.Transparent");
        priceUnderline.IsVisible = item.HasLimitPriceUnderline;
        rise.Text = item.RiseText;
        rise.SetForegroundKey(item.RiseBadgeTextBrushKey);
        ApplyRiseColumnVisual(item, riseBadge, riseAmount);
        riseAmount.Text = item.RiseAmountText;
        riseAmount.SetForegroundKey(item.RiseAmountBrushKey);
    }

    /// <summary>
    /// With change data the badge has a fixed 52-pixel width and a 2-pixel right inset, and the
    /// amount below shares the inset. Without data the badge sizes to its content with no inset.
    /// </summary>
    private static void ApplyRiseColumnVisual(MiniAssistQuoteItem item, FxBorder riseBadge, FxTextBlock riseAmount)
    {
        riseBadge.SetBackgroundKey(item.RiseBackgroundBrushKey);
        riseBadge.Width = item.HasRiseData ? RiseBadgeWidth : double.NaN;
        riseBadge.Margin = item.HasRiseData ? new Thickness(0, 0, RiseBadgeTrailingInset, 0) : new Thickness(0);
        riseBadge.Padding = new Thickness(0);
        riseAmount.Margin = item.HasRiseData ? new Thickness(0, 0, RiseBadgeTrailingInset, 0) : new Thickness(0);
    }

    /// <summary>包一层带涨跌闪烁叠加层的行情单元格，闪烁层不参与命中测试。</summary>
    private (FxGrid Container, FxBorder FlashOverlay) BuildFlashCell(Control content)
    {
        var flashOverlay = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false,
            Opacity = 0
        };
        flashOverlay.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        flashOverlay.SetBackgroundKey("Brush.Transparent");
        var container = new FxGrid
        {
            Height = 32,
            ClipToBounds = true
        };
        // The overlay is added before the content, so it is drawn behind the text and tints the
        // cell without covering the numbers.
        container.Children.Add(flashOverlay);
        container.Children.Add(content);
        return (container, flashOverlay);
    }

    /// <summary>
    /// Opening the menu first selects its row, so the menu actions and the selection highlight
    /// refer to the same item. Watch-list items also get pin-to-top and remove entries, and every
    /// item can be opened in the main window.
    /// </summary>
    private ContextMenu BuildRowContextMenu(MiniAssistQuoteItem item)
    {
        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Default };
        menu.Opening += (_, _) => SelectContextMenuRow(item);
        if (item.SourceSegment is MiniAssistSegment.FuturesWatchList or MiniAssistSegment.StockWatchList)
        {
            menu.Items.Add(CreateMenuItem("置顶", async () => await MoveRowToTopAsync(item)));
            menu.Items.Add(CreateMenuItem("移出自选", async () => await _viewModel.RemoveAsync(item)));
        }

        menu.Items.Add(CreateMenuItem("在主窗打开", () => OpenItemInMainWindow(item)));
        return menu;
    }

    /// <summary>
    /// The Action overload runs synchronously and the Func&lt;Task&gt; overload is fire-and-forget.
    /// Both log failures under the menu header's name.
    /// </summary>
    private FxMenuItem CreateMenuItem(string header, Action action)
    {
        var item = new FxMenuItem { Header = header };
        item.Click += (_, _) => RunUiAction(action, $"Menu:{header}");
        return item;
    }

    /// <summary>
    /// The selection styles are refreshed after the move so the visible rows show the current
    /// selection.
    /// </summary>
    private async Task MoveRowToTopAsync(MiniAssistQuoteItem item)
    {
        await _viewModel.MoveToTopAsync(item);
        RefreshRowSelection();
    }

    private void SelectContextMenuRow(MiniAssistQuoteItem item)
    {
        _viewModel.SelectItem(item);
        RefreshRowSelection();
    }

    private FxMenuItem CreateMenuItem(string header, Func<Task> action)
    {
        var item = new FxMenuItem
        {
            Header = header
        };
        item.Click += (_, _) => RunUiAction(action, $"Menu:{header}");
        return item;
    }

    /// <summary>
    /// 行缩略趋势延后挂载：先放占位符，再以后台优先级挂载 widget，
    /// 面板可见时于渲染后调用 <see cref="Widget.StartDataFeed"/>。
    /// </summary>
    private Control CreateDeferredMiniTrend(Security security)
    {
        var host = new FxContentControl
        {
            Width = TrendContentWidth,
            MinWidth = TrendContentWidth,
            Height = 24,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Content = BuildMiniTrendPlaceholder()
        };
        host.SetBackgroundKey("Brush.Transparent");
        host.SetBorderBrushKey("Brush.Transparent");
        // The registration is tracked with the row. If a rebuild disposes it before the posted
        // attach runs, AttachMiniTrend sees it disposed and does not attach the widget.
        var registration = new DeferredMiniTrendRegistration(host, ReleaseVisibleMiniTrend);
        _rowDisposables.Add(registration);
        Dispatcher.UIThread.Post(() => AttachMiniTrend(host, security, registration), DispatcherPriority.Background);
        return host;
    }

    private Control BuildMiniTrendPlaceholder()
    {
        var placeholder = new FxBorder
        {
            Width = TrendContentWidth,
            Height = 24
        };
        placeholder.SetBackgroundKey("Brush.Transparent");
        return placeholder;
    }

    /// <summary>
    /// Attaches a cached or new trend widget to the row host, registers it as visible and seeds it
    /// with the row's latest value. It starts the data feed only while the panel is visible. Any
    /// failure is logged and the row keeps its placeholder.
    /// </summary>
    private void AttachMiniTrend(
        FxContentControl host,
        Security security,
        DeferredMiniTrendRegistration registration)
    {
        if (registration.IsDisposed)
        {
            return;
        }

        try
        {
            // Rows for the same security share one cached widget across rebuilds.
            var miniTrendWidget = _miniTrendWidgetCache.GetOrCreate(
                security.ToString(),
                () => CreateMiniTrendWidget(security));
            registration.Attach(miniTrendWidget);
            _miniTrendWidgets.Add(miniTrendWidget);
            host.Content = miniTrendWidget;
            // The match is on security key, ignoring case. Seeding from it lets a reused widget
            // show the current price before the next tick arrives.
            var initialRowItem = _viewModel.Items.FirstOrDefault(item =>
                string.Equals(item.SecurityKey, security.ToString(), StringComparison.OrdinalIgnoreCase));
            if (initialRowItem is not null && miniTrendWidget is IRealtimeTrendSink initialTrendSink)
            {
                initialTrendSink.OnRealtimeTick(initialRowItem.LatestValue, initialRowItem.DisplayReferenceValue);
            }

            // Hidden panels do not start feeds here. StartAllMiniTrends starts them when the panel
            // opens. The posted start checks the registration again in case the row was rebuilt
            // meanwhile.
            if (_panelSurface.IsVisible)
            {
                Dispatcher.UIThread.Post(
                    () =>
                    {
                        if (!registration.IsDisposed)
                        {
                            miniTrendWidget.StartDataFeed();
                        }
                    },
                    DispatcherPriority.Render);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistWindow.AttachMiniTrend failed: {ex}");
        }
    }

    /// <summary>
    /// Creates the widget through the module host, sizes it to the 68 x 24 trend slot, makes it
    /// non-interactive, turns on data reuse where supported and assigns the security when the
    /// widget accepts one.
    /// </summary>
    private static Widget CreateMiniTrendWidget(Security security)
    {
        var miniTrendWidget = ModuleHost.CreateWidget(WidgetKeys.FuturesMiniTrend);
        miniTrendWidget.SetBackgroundKey("Brush.Transparent");
        miniTrendWidget.IsHitTestVisible = false;
        miniTrendWidget.Width = TrendContentWidth;
        miniTrendWidget.MinWidth = TrendContentWidth;
        miniTrendWidget.Height = 24;
        miniTrendWidget.HorizontalAlignment = HorizontalAlignment.Stretch;
        miniTrendWidget.VerticalAlignment = VerticalAlignment.Center;
        TryEnableMiniTrendReuse(miniTrendWidget);

        if (miniTrendWidget is ISecuritySettable settable)
        {
            settable.security = security;
        }

        return miniTrendWidget;
    }

    /// <summary>
    /// Sets the reuse flag to true only when the widget's runtime type has a writable bool property
    /// with that name.
    /// </summary>
    private static void TryEnableMiniTrendReuse(Widget widget)
    {
        var reuseProperty = widget.GetType().GetProperty(MiniTrendReusePropertyName);
        if (reuseProperty is { CanWrite: true, PropertyType: { } propertyType }
            && propertyType == typeof(bool))
        {
            reuseProperty.SetValue(widget, true);
        }
    }

    private static void TryShowMiniTrendCurrentTradingPeriodOnly(Widget widget)
    {
        var currentPeriodOnlyProperty = widget.GetType().GetProperty(MiniTrendCurrentPeriodOnlyPropertyName);
        if (currentPeriodOnlyProperty is { CanWrite: true, PropertyType: { } propertyType }
            && propertyType == typeof(bool))
        {
            currentPeriodOnlyProperty.SetValue(widget, true);
        }
    }

    /// <summary>
    /// Registrations call this on dispose, so a disposed row's widget stops receiving ticks and
    /// start or stop calls.
    /// </summary>
    private void ReleaseVisibleMiniTrend(Widget widget)
    {
        _miniTrendWidgets.Remove(widget);
    }

    /// <summary>
    /// Forwards ticks to the attached widgets whose security is among the ticked keys, ignoring
    /// case. The forwarded values come from the matching list item, or from the capsule item when
    /// the list has none, and are NaN when neither matches. Nothing runs while collapsed.
    /// </summary>
    private void OnTrendTicked(IReadOnlyCollection<string> tickedSecurityKeys)
    {
        if (!_viewModel.IsExpanded || _miniTrendWidgets.Count == 0 || tickedSecurityKeys.Count == 0)
        {
            return;
        }

        var tickedSecuritySet = new HashSet<string>(tickedSecurityKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var widget in _miniTrendWidgets)
        {
            if (widget is not IRealtimeTrendSink trendSink
                || widget is not ISecuritySettable settable
                || !tickedSecuritySet.Contains(settable.security.ToString()))
            {
                continue;
            }

            // Items are searched in list order, and the first match by security key wins.
            var rowItem = _viewModel.Items.FirstOrDefault(item =>
                string.Equals(item.SecurityKey, settable.security.ToString(), StringComparison.OrdinalIgnoreCase));
            rowItem ??= _viewModel.CapsuleItem?.SecurityKey.Equals(settable.security.ToString(), StringComparison.OrdinalIgnoreCase) == true
                ? _viewModel.CapsuleItem
                : null;
            // NaN values reach the widget when no item matches the security.
            trendSink.OnRealtimeTick(rowItem?.LatestValue ?? double.NaN, rowItem?.DisplayReferenceValue ?? double.NaN);
        }
    }

    /// <summary>
    /// Each widget is started in its own try block, so one failing widget does not keep the others
    /// from starting. Nothing starts while the panel is hidden.
    /// </summary>
    private void StartAllMiniTrends()
    {
        if (!_panelSurface.IsVisible)
        {
            return;
        }

        foreach (var widget in _miniTrendWidgets)
        {
            try
            {
                widget.StartDataFeed();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"MiniAssistWindow.StartAllMiniTrends failed: {ex}");
            }
        }
    }

    private void StopAllMiniTrends()
    {
        foreach (var widget in _miniTrendWidgets)
        {
            try
            {
                widget.StopDataFeed();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"MiniAssistWindow.StopAllMiniTrends failed: {ex}");
            }
        }
    }

    /// <summary>
    /// Any earlier drag is cleared first. A double left click opens the item in the main window and
    /// collapses the panel. A single click selects the item and, when it can be reordered, arms a
    /// pending drag and captures the pointer to the row.
    /// </summary>
    private void OnRowPointerPressed(FxBorder row, MiniAssistQuoteItem item, int itemIndex, PointerPressedEventArgs e)
    {
        CancelRowDrag();
        if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Both the open and the collapse run in one logged async action, so the collapse waits for
        // the open call to return.
        if (e.ClickCount >= 2)
        {
            RunUiAction(async () =>
            {
                OpenItemInMainWindow(item);
                await _viewModel.SetExpandedAsync(false);
            }, "DoubleClickRow");
            e.Handled = true;
            return;
        }

        // Selection happens on every single left press, including on rows that cannot be
        // reordered.
        _viewModel.SelectItem(item);
        if (!_viewModel.CanReorder(item))
        {
            return;
        }

        // The start point is taken in rows-panel coordinates so it can be compared with later
        // moves. The offset within the row keeps the ghost under the grab point.
        _dragItem = item;
        _dragRow = row;
        _dragStartPoint = e.GetPosition(_rowsPanel);
        _dragPointerOffsetInRow = e.GetPosition(row).Y;
        _dragSourceIndex = itemIndex;
        _dragInsertIndex = itemIndex;
        _dragPointer = e.Pointer;
        _dragCaptureControl = row;
        _isDragPending = true;
        e.Pointer.Capture(row);
        e.Handled = true;
    }

    /// <summary>
    /// Only the captured row, for the dragged item and the same pointer, takes part. A release that
    /// this handler sees as a move cancels the drag. The pending state becomes a real drag after
    /// the pointer travels 6 pixels, and each later move updates the insert slot and the ghost.
    /// </summary>
    private void OnRowPointerMoved(FxBorder row, MiniAssistQuoteItem item, PointerEventArgs e)
    {
        if (!_isDragPending && !_isDraggingRow)
        {
            return;
        }

        var point = e.GetPosition(_rowsPanel);
        if (!ReferenceEquals(_dragItem, item) || !ReferenceEquals(row, _dragCaptureControl))
        {
            return;
        }

        // Other pointers, such as a second touch, are ignored so they cannot steer this drag.
        if (_dragPointer is not null && !ReferenceEquals(e.Pointer, _dragPointer))
        {
            return;
        }

        if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
        {
            CancelRowDrag();
            return;
        }

        // Crossing the threshold switches from pending to dragging exactly once, and
        // BeginRowDragVisual creates the ghost at that moment.
        if (!_isDraggingRow)
        {
            var delta = point - _dragStartPoint;
            if (Math.Abs(delta.X) < RowDragStartThreshold && Math.Abs(delta.Y) < RowDragStartThreshold)
            {
                return;
            }

            _isDragPending = false;
            _isDraggingRow = true;
            BeginRowDragVisual(row, item);
        }

        UpdateRowDragVisual(point, e.GetPosition(_rowDragOverlay));
        e.Handled = true;
    }

    /// <summary>
    /// Commits a drag that changed position, or otherwise restores the list. Releases for a
    /// different item are ignored, and releases from another pointer cancel the drag.
    /// </summary>
    private Task OnRowPointerReleasedAsync(FxBorder row, MiniAssistQuoteItem item, PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(_dragItem, item))
        {
            return Task.CompletedTask;
        }

        if (_dragPointer is not null && !ReferenceEquals(e.Pointer, _dragPointer))
        {
            CancelRowDrag();
            return Task.CompletedTask;
        }

        // ReleaseDragPointer below drops capture, which raises capture-lost. This flag makes that
        // handler skip the reset while the release is still being processed.
        _isHandlingRowPointerRelease = true;
        try
        {
            // The drag state is read before capture is released, because the rest of the method
            // decides from these values.
            var wasDragging = _isDraggingRow;
            var oldIndex = _dragSourceIndex;
            var newIndex = _dragInsertIndex;
            ReleaseDragPointer(e.Pointer);
            // The view model reorders its list optimistically and returns a rollback value, which
            // the fire-and-forget save receives. Commit then rebuilds the rows in the new order.
            if (wasDragging
                && MiniAssistRowReorderCalculator.IsMeaningfulReorder(oldIndex, newIndex)
                && _viewModel.TryApplyOptimisticReorder(item, newIndex, out var rollback))
            {
                CommitRowDragReorder();
                RunUiAction(() => _viewModel.SaveReorderAsync(item, rollback), nameof(_viewModel.SaveReorderAsync));
                e.Handled = true;
                return Task.CompletedTask;
            }

            // No reorder: the ghost and the offsets are cleared and the source row is restored.
            // After a real drag the item is selected again so it stays highlighted.
            ResetRowDragState();
            if (wasDragging)
            {
                _viewModel.SelectItem(item);
                RefreshRowSelection();
            }

            e.Handled = true;
        }
        finally
        {
            _isHandlingRowPointerRelease = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>Cancel the drag; list order unchanged.</summary>
    private void CancelRowDrag()
    {
        ReleaseDragPointer(_dragPointer);
        ResetRowDragState();
    }

    /// <summary>
    /// Commit after a real reorder: drop the ghost, reset drag state and rebuild the visible rows.
    /// </summary>
    private void CommitRowDragReorder()
    {
        if (_dragGhostRow is not null)
        {
            _rowDragOverlay.Children.Remove(_dragGhostRow);
            _dragGhostRow = null;
        }

        _dragItem = null;
        _dragRow = null;
        _dragPointer = null;
        _dragCaptureControl = null;
        _dragSourceIndex = -1;
        _dragInsertIndex = -1;
        _lastShiftedInsertIndex = -1;
        _dragPointerOffsetInRow = 0;
        _isDragPending = false;
        _isDraggingRow = false;
        // Deferred refresh requests are dropped because the forced RefreshRows below replaces
        // every row anyway, including the hidden source row and the shifted peers.
        _dragDeferredRowsRefresh = false;
        _dragDeferredResetScroll = false;
        _rowDragOverlay.Cursor = DefaultCursor;
        RefreshRows(force: true);
        RefreshCapsule();
        RefreshStatus();
    }

    /// <summary>
    /// The source row keeps its slot but becomes invisible. A non-interactive copy, as wide as the
    /// wider of the rows panel and the viewer, follows the pointer on the overlay above the peers.
    /// </summary>
    private void BeginRowDragVisual(FxBorder row, MiniAssistQuoteItem item)
    {
        // Opacity 0 rather than hiding keeps the row in layout and keeps its pointer capture, so
        // move and release events still arrive.
        row.Opacity = 0;
        row.Cursor = RowDragCursor;
        _rowDragOverlay.Cursor = RowDragCursor;
        // The ghost is built without a trend widget so it does not take a cached widget away from
        // the source row.
        _dragGhostRow = CreateQuoteRow(item, _dragSourceIndex, registerInteractions: false, includeMiniTrend: false);
        _dragGhostRow.Width = Math.Max(_rowsPanel.Bounds.Width, _rowsScrollViewer.Bounds.Width);
        _dragGhostRow.Opacity = RowDragOpacity;
        _dragGhostRow.ZIndex = RowDragZIndex;
        Canvas.SetLeft(_dragGhostRow, 0);
        _rowDragOverlay.Children.Add(_dragGhostRow);
    }

    private void UpdateRowDragVisual(Point currentPointInRowsPanel, Point currentPointInOverlay)
    {
        UpdateDragInsertIndex(currentPointInRowsPanel.Y);
        UpdateGhostPosition(currentPointInOverlay.Y);
    }

    /// <summary>
    /// The pointer Y is relative to the rows panel, which starts after the top spacer, so the first
    /// visible index is passed to map it to a full-list index. Peers are re-shifted only when the
    /// slot changes.
    /// </summary>
    private void UpdateDragInsertIndex(double pointerYInRowsPanel)
    {
        var newIndex = MiniAssistRowReorderCalculator.ResolveInsertIndex(
            Math.Max(0, _visibleRowsStartIndex),
            pointerYInRowsPanel,
            RowPitch,
            _viewModel.Items.Count);
        if (_dragInsertIndex == newIndex)
        {
            return;
        }

        _dragInsertIndex = newIndex;
        ApplyRowDragPeerTransforms();
    }

    /// <summary>
    /// The ghost stays inside the overlay.
    /// </summary>
    private void UpdateGhostPosition(double pointerYInOverlay)
    {
        if (_dragGhostRow is null)
        {
            return;
        }

        // The ghost's top is the pointer position minus the grab offset, clamped to 0 through
        // viewport − 40. Example: with the pointer at 100 and a grab offset of 15, the top is 85.
        // With a 327-pixel viewport the top is capped at 287.
        var ghostTop = pointerYInOverlay - _dragPointerOffsetInRow;
        var maxTop = Math.Max(0, ResolveRowsViewportHeight() - RowHeight);
        Canvas.SetTop(_dragGhostRow, Math.Clamp(ghostTop, 0, maxTop));
    }

    /// <summary>
    /// Each built peer is shifted by an offset from the reorder calculator, so the list shows where
    /// the dragged row would land. The dragged row itself is skipped. Outside a drag, all peer
    /// offsets are cleared.
    /// </summary>
    private void ApplyRowDragPeerTransforms()
    {
        if (!_isDraggingRow || _dragSourceIndex < 0)
        {
            ResetRowDragPeerTransforms();
            return;
        }

        // The same insert slot gives the same offsets, so the pass is skipped.
        if (_lastShiftedInsertIndex == _dragInsertIndex)
        {
            return;
        }

        _lastShiftedInsertIndex = _dragInsertIndex;
        foreach (var binding in _rowBindings)
        {
            if (ReferenceEquals(binding.Row, _dragRow))
            {
                continue;
            }

            var offsetY = MiniAssistRowReorderCalculator.ResolvePeerOffset(
                binding.ItemIndex,
                _dragSourceIndex,
                _dragInsertIndex,
                RowPitch);
            SetRowTranslation(binding.Row, offsetY);
        }
    }

    private void ResetRowDragPeerTransforms()
    {
        foreach (var binding in _rowBindings)
        {
            if (ReferenceEquals(binding.Row, _dragRow))
            {
                continue;
            }

            binding.Row.RenderTransform = null;
        }
    }

    /// <summary>
    /// An existing transform is reused, so a new offset animates from the current one through its
    /// 120 ms transition.
    /// </summary>
    private static void SetRowTranslation(FxBorder row, double offsetY)
    {
        if (row.RenderTransform is TranslateTransform transform)
        {
            transform.X = 0;
            transform.Y = offsetY;
            return;
        }

        // A new transform is created at 0 with the transition attached and then given the offset,
        // so the first shift also goes through the transition.
        transform = new TranslateTransform(0, 0)
        {
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = TranslateTransform.YProperty,
                    Duration = TimeSpan.FromMilliseconds(120),
                    Easing = new CubicEaseOut()
                }
            }
        };
        row.RenderTransform = transform;
        transform.Y = offsetY;
    }

    /// <summary>
    /// Releases capture only when the given pointer still holds the drag's capture control, so
    /// capture taken by another control is left alone. Failures are swallowed because the pointer
    /// may already have lost capture.
    /// </summary>
    private void ReleaseDragPointer(IPointer? pointer)
    {
        if (pointer is null || _dragCaptureControl is null)
        {
            return;
        }

        try
        {
            if (ReferenceEquals(pointer.Captured, _dragCaptureControl))
            {
                pointer.Capture(null);
            }
        }
        catch
        {
            // 指针可能已经离开捕获控件，忽略释放失败即可。
        }
    }

    /// <summary>
    /// Clears the ghost, the peer offsets and all drag fields, then replays any refresh deferred
    /// during the drag. The source row is restored afterwards: visible, no transform, and its
    /// cursor recomputed from whether the item can still be reordered.
    /// </summary>
    private void ResetRowDragState()
    {
        if (_dragGhostRow is not null)
        {
            _rowDragOverlay.Children.Remove(_dragGhostRow);
            _dragGhostRow = null;
        }

        ResetRowDragPeerTransforms();

        // The row and item are kept because the fields are cleared before the row is restored
        // below.
        var draggingRow = _dragRow;
        var draggingItem = _dragItem;
        _dragItem = null;
        _dragRow = null;
        _dragPointer = null;
        _dragCaptureControl = null;
        _dragSourceIndex = -1;
        _dragInsertIndex = -1;
        _lastShiftedInsertIndex = -1;
        _dragPointerOffsetInRow = 0;
        _isDragPending = false;
        _isDraggingRow = false;
        _rowDragOverlay.Cursor = DefaultCursor;
        // The deferred refresh is queued, not run, so the row restore below still acts on the
        // current row controls.
        FlushDeferredRowsRefresh();
        if (draggingRow is null)
        {
            return;
        }

        draggingRow.RenderTransform = null;
        draggingRow.Opacity = 1;
        draggingRow.ZIndex = 0;
        draggingRow.Cursor = draggingItem is not null && _viewModel.CanReorder(draggingItem)
            ? RowDragCursor
            : DefaultCursor;
        if (draggingItem is not null)
        {
            RefreshRowSelection();
        }
    }

    /// <summary>
    /// Losing capture for any reason other than the release handler's own release, such as the
    /// window losing the pointer, resets the drag without reordering.
    /// </summary>
    private void OnRowPointerCaptureLost()
    {
        if (_isHandlingRowPointerRelease)
        {
            return;
        }

        ResetRowDragState();
    }

    /// <summary>
    /// Replays one queued rebuild carrying the deferred scroll-reset flag, and clears both flags
    /// first so the replay is not recorded again.
    /// </summary>
    private void FlushDeferredRowsRefresh()
    {
        if (!_dragDeferredRowsRefresh)
        {
            return;
        }

        var deferredResetScroll = _dragDeferredResetScroll;
        _dragDeferredRowsRefresh = false;
        _dragDeferredResetScroll = false;
        QueueRowsRefresh(deferredResetScroll);
    }

    /// <summary>
    /// Chooses between the list, the empty state and the status line. A typed query hides both the
    /// empty state and the status line, and loading shows the status line with a loading message.
    /// </summary>
    private void RefreshStatus()
    {
        var hasSearchText = _isSearchActive && !string.IsNullOrWhiteSpace(_searchBox.Text);
        var positionState = _viewModel.ActiveSegment == MiniAssistSegment.Positions
            ? ResolvePositionAccountState()
            : MiniAssistPositionAccountState.Connected;
        var showPositionAccountGate = _viewModel.ActiveSegment == MiniAssistSegment.Positions
            && positionState != MiniAssistPositionAccountState.Connected;
        // The empty state shows for the account gate, or for an empty list whose status text is
        // exactly the segment's empty text. Any other status, such as an error, stays in the
        // status line instead.
        var isEmpty = !hasSearchText
            && !_viewModel.IsLoading
            && (
                showPositionAccountGate
                || (_viewModel.Items.Count == 0
                    && string.Equals(_viewModel.StatusText, MiniAssistViewModel.ResolveEmptyText(_viewModel.ActiveSegment), StringComparison.Ordinal)));
        ApplyEmptyStatePresentation(positionState);

        _emptyStateHost.IsVisible = isEmpty;
        _rowsScrollViewer.IsVisible = !isEmpty;
        _statusText.IsVisible = !hasSearchText
            && !isEmpty
            && (_viewModel.IsLoading || !string.IsNullOrWhiteSpace(_viewModel.StatusText));
        _statusText.Text = _viewModel.IsLoading ? "加载中..." : _viewModel.StatusText;
    }

    /// <summary>
    /// Starts from the watch-list defaults: search-history icon, segment empty text and an add
    /// button shown only for watch lists. In the positions segment it then switches to the
    /// NoAccount or Disconnected variant. A connected positions segment keeps the defaults with the
    /// button hidden.
    /// </summary>
    private void ApplyEmptyStatePresentation(MiniAssistPositionAccountState positionAccountState)
    {
        _emptyStateIcon.IconKey = FigmaIconKeys.SpecialSearchHistoryEmptyState80;
        _emptyStateText.Width = double.NaN;
        _emptyStateText.Text = MiniAssistViewModel.ResolveEmptyText(_viewModel.ActiveSegment);
        _emptyStateActionButton.Content = "添加自选";
        _emptyStateActionButton.IsVisible = _viewModel.ActiveSegment is
            MiniAssistSegment.FuturesWatchList or
            MiniAssistSegment.StockWatchList;
        if (_viewModel.ActiveSegment != MiniAssistSegment.Positions)
        {
            return;
        }

        // Only these two states change the presentation. The disconnected text gets the fixed
        // 160-pixel width so it wraps.
        switch (positionAccountState)
        {
            case MiniAssistPositionAccountState.NoAccount:
                _emptyStateText.Text = "您还未添加期货账户";
                _emptyStateActionButton.Content = "立即添加";
                _emptyStateActionButton.IsVisible = true;
                break;
            case MiniAssistPositionAccountState.Disconnected:
                _emptyStateIcon.IconKey = FigmaIconKeys.SpecialNoNetworkEmptyState80;
                _emptyStateText.Width = PositionEmptyStateTextWidth;
                _emptyStateText.Text = "您和当前期货账户的连接已断开，请重新登录";
                _emptyStateActionButton.Content = "立即登录";
                _emptyStateActionButton.IsVisible = true;
                break;
        }
    }

    /// <summary>
    /// Runs a synchronous UI action and logs any exception under the given name instead of letting
    /// it escape an event handler.
    /// </summary>
    private void RunUiAction(Action action, string actionName)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistWindow.{actionName} failed: {ex}");
        }
    }

    /// <summary>
    /// Fire-and-forget: the task is discarded, and RunUiActionAsync logs any exception, so a
    /// faulted action never goes unobserved.
    /// </summary>
    private void RunUiAction(Func<Task> action, string actionName)
    {
        _ = RunUiActionAsync(action, actionName);
    }

    private static async Task RunUiActionAsync(Func<Task> action, string actionName)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistWindow.{actionName} failed: {ex}");
        }
    }

    /// <summary>
    /// The hover brush marks the selected item, the dragged item or a row under the pointer. Only
    /// the dragged row gets a 1-pixel active border.
    /// </summary>
    private void ApplyRowBackground(FxBorder row, MiniAssistQuoteItem item)
    {
        var isDragging = _isDraggingRow && ReferenceEquals(_dragItem, item);
        row.SetBackgroundKey(ReferenceEquals(_viewModel.SelectedItem, item) || isDragging || row.IsPointerOver
            ? "Brush.SurfaceHover"
            : "Brush.Transparent");
        row.BorderThickness = isDragging ? new Thickness(1) : new Thickness(0);
    }

    /// <summary>
    /// Only built rows have bindings, so rows scrolled out of range pick up the selection when they
    /// are rebuilt.
    /// </summary>
    private void RefreshRowSelection()
    {
        foreach (var binding in _rowBindings)
        {
            binding.RefreshBackground();
        }
    }

    /// <summary>
    /// Cancels any drag first, because the captured row is about to go. It then disposes bindings
    /// and trend registrations, clears the visible-widget list and resets the visible range so the
    /// next RefreshRows rebuilds.
    /// </summary>
    private void DisposeRowBindings()
    {
        CancelRowDrag();
        foreach (var binding in _rowBindings)
        {
            binding.Dispose();
        }

        _rowBindings.Clear();
        foreach (var disposable in _rowDisposables)
        {
            disposable.Dispose();
        }

        _rowDisposables.Clear();
        _miniTrendWidgets.Clear();
        _visibleRowsStartIndex = -1;
        _visibleRowsEndIndex = -1;
    }

    /// <summary>
    /// Several collection changes in a row cause one background-priority rebuild of the rows,
    /// capsule and status. During a drag the request is deferred instead.
    /// </summary>
    private void QueueRowsRefresh(bool resetScroll)
    {
        if (_isDraggingRow || _isDragPending)
        {
            _dragDeferredRowsRefresh = true;
            _dragDeferredResetScroll |= resetScroll;
            return;
        }

        // The reset request is OR-ed in before the queued check, so a reset asked for after the
        // post is still applied.
        _pendingRowsScrollReset |= resetScroll;
        if (_isRowsRefreshQueued)
        {
            return;
        }

        _isRowsRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            var pendingResetScroll = _pendingRowsScrollReset;
            _pendingRowsScrollReset = false;
            _isRowsRefreshQueued = false;
            RefreshRows(force: true, resetScroll: pendingResetScroll);
            RefreshCapsule();
            RefreshStatus();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Routes each view-model property to the refreshes that depend on it. Properties not listed
    /// here are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(_viewModel.IsExpanded):
                RefreshWindowState();
                break;
            case nameof(_viewModel.CapsuleItem):
                RefreshCapsule();
                break;
            case nameof(_viewModel.SelectedItem):
                RefreshCapsule();
                RefreshRowSelection();
                break;
            case nameof(_viewModel.ActiveSegment):
                RefreshSegments();
                RefreshStatus();
                break;
            case nameof(_viewModel.PositionAccount):
                SyncPositionAccountSwitcher();
                RefreshStatus();
                break;
            case nameof(_viewModel.StatusText):
            case nameof(_viewModel.IsLoading):
                RefreshStatus();
                break;
        }
    }

    /// <summary>
    /// Only a Reset action scrolls back to the top. Adds, removes and moves keep the current
    /// offset.
    /// </summary>
    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        QueueRowsRefresh(e.Action == NotifyCollectionChangedAction.Reset);
    }

    /// <summary>
    /// Non-forced refresh, so scrolling rebuilds rows only when the visible range changes.
    /// </summary>
    private void OnRowsScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        RefreshRows();
    }

    private void OnPositionAccountSwitched(BrokerAccount account)
    {
        _viewModel.SetPositionAccount(account);
    }

    private void OnPositionAccountRemoved(BrokerAccount account)
    {
        _viewModel.ClearPositionAccountIfMatches(account);
    }

    /// <summary>
    /// The handler work is posted to the UI thread, and it is skipped once the window has closed.
    /// </summary>
    private void OnTradeAccountHistoryChanged(bool _)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosed)
            {
                return;
            }

            RefreshPositionAccountSwitcherVisibility();
            RefreshStatus();
        });
    }

    /// <summary>
    /// Ignored while a trade login is still in progress. When it ends, the account is re-read from
    /// the trade center, the account bar and status refresh, and the deactivation check runs again
    /// so the panel can collapse if it lost focus during the login.
    /// </summary>
    private void OnTradeLoginStateChanged(object? sender, EventArgs e)
    {
        if (_isClosed || _positionAccountSwitcher.IsTradeLoginActive)
        {
            return;
        }

        _viewModel.RefreshPositionAccountFromTradeCenter();
        RefreshPositionAccountSwitcherVisibility();
        RefreshStatus();
        RunUiAction(HandleDeactivatedAsync, nameof(OnTradeLoginStateChanged));
    }

    private void SyncPositionAccountSwitcher()
    {
        RefreshPositionAccountSwitcherVisibility();
        if (!ReferenceEquals(_positionAccountSwitcher.CurrentAccount, _viewModel.PositionAccount))
        {
            _positionAccountSwitcher.CurrentAccount = _viewModel.PositionAccount;
        }
    }

    /// <summary>
    /// In menu-bar mode, deactivation never collapses the panel from here. The floating window
    /// collapses through HandleDeactivatedAsync.
    /// </summary>
    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (_menuBarMode)
        {
            return;
        }

        RunUiAction(HandleDeactivatedAsync, nameof(OnDeactivated));
    }

    /// <summary>
    /// Does nothing after close or during a trade interaction. Otherwise the visibility policy
    /// decides from the expanded state whether to collapse.
    /// </summary>
    private async Task HandleDeactivatedAsync()
    {
        if (_isClosed)
        {
            return;
        }

        if (_positionAccountSwitcher.IsTradeInteractionActive)
        {
            return;
        }

        if (MiniAssistVisibilityPolicy.ShouldCollapseAfterDeactivated(_viewModel.IsExpanded))
        {
            await _viewModel.SetExpandedAsync(false);
        }
    }

    /// <summary>
    /// Runs its placement only once. Floating mode restores the saved dock position or a default.
    /// In either mode, setting the flag enables position saving afterwards.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        if (_hasAppliedInitialPosition)
        {
            return;
        }

        // In menu-bar mode the owning app applies an anchored initial position instead.
        if (!_menuBarMode)
        {
            ApplyInitialPosition();
        }

        _hasAppliedInitialPosition = true;
    }

    /// <summary>
    /// Floating positions are saved only after initial placement, so the placement itself is not
    /// written back as a user move.
    /// </summary>
    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        if (_menuBarMode)
        {
            return;
        }

        if (_hasAppliedInitialPosition)
        {
            _viewModel.SaveDockPosition(e.Point.X, e.Point.Y);
        }
    }

    /// <summary>
    /// Marks the window closed so pending posted callbacks return early, disposes the search
    /// controller, the transparency subscription, the rows and the trend cache, and removes every
    /// handler added in the constructor and the builders.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _isClosed = true;
        _searchController.Hide();
        _searchController.Dispose();
        _transparencySubscription?.Dispose();
        _transparencySubscription = null;
        DisposeRowBindings();
        _miniTrendWidgetCache.Dispose();
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.Items.CollectionChanged -= OnItemsCollectionChanged;
        _viewModel.TrendTicked -= OnTrendTicked;
        TradeAccountSelectManager.IsChangedEvent -= OnTradeAccountHistoryChanged;
        _rowsScrollViewer.ScrollChanged -= OnRowsScrollChanged;
        PositionChanged -= OnPositionChanged;
        Deactivated -= OnDeactivated;
        Opened -= OnOpened;
        Closed -= OnClosed;
        RemoveHandler(KeyDownEvent, OnWindowKeyDown);
        _searchBox.GotFocus -= OnSearchBoxGotFocus;
        _searchBox.LostFocus -= OnSearchBoxLostFocus;
        _searchBox.KeyDown -= OnSearchBoxKeyDown;
        _searchBox.TextChanged -= OnSearchBoxTextChanged;
        _positionAccountSwitcher.AccountSwitched -= OnPositionAccountSwitched;
        _positionAccountSwitcher.AccountRemoved -= OnPositionAccountRemoved;
        _positionAccountSwitcher.TradeLoginStateChanged -= OnTradeLoginStateChanged;
    }

    /// <summary>默认停靠：优先使用保存的位置，否则放在主屏右上方。</summary>
    private void ApplyInitialPosition()
    {
        var savedPosition = _viewModel.GetDockPosition();
        if (savedPosition is not null)
        {
            Position = new PixelPoint(savedPosition.X, savedPosition.Y);
            return;
        }

        // Without a saved position the window goes 24 pixels in from the right and 72 down.
        // Example: a 0, 0, 1920 x 1080 working area and a 140-pixel width give x = 1920 − 140 − 24
        // = 1756 and y = 72.
        var workingArea = Screens.Primary?.WorkingArea ?? new PixelRect(80, 80, 1280, 800);
        var x = workingArea.X + Math.Max(0, workingArea.Width - (int)Width - 24);
        var y = workingArea.Y + 72;
        Position = new PixelPoint(x, y);
    }

    /// <summary>
    /// Pairs a segment button's border with its label, so that style changes can reach both.
    /// </summary>
    private sealed record SegmentVisual(FxBorder Container, FxTextBlock Label);

    /// <summary>
    /// Ties one built row to its item: it listens for item property changes, re-applies values and
    /// background, and plays the flash animation on each flash revision. Dispose stops the flash
    /// and unsubscribes from the item.
    /// </summary>
    private sealed class RowBinding : IDisposable
    {
        private readonly int _itemIndex;
        private readonly MiniAssistQuoteItem _item;
        private readonly FxBorder _row;
        private readonly FxTextBlock _name;
        private readonly FxTextBlock _code;
        private readonly FxTextBlock _price;
        private readonly FxBorder _priceUnderline;
        private readonly FxTextBlock _rise;
        private readonly FxBorder _riseBadge;
        private readonly FxTextBlock _riseAmount;
        private readonly FxBorder _priceFlashOverlay;
        private readonly FxBorder _riseFlashOverlay;
        private readonly Action<FxBorder, MiniAssistQuoteItem> _applyRowBackground;
        /// <summary>
        /// The current flash fade's token source. It is replaced on each flash and cancelled on
        /// dispose.
        /// </summary>
        private CancellationTokenSource? _flashAnimationCts;

        public RowBinding(
            int itemIndex,
            MiniAssistQuoteItem item,
            FxBorder row,
            FxTextBlock name,
            FxTextBlock code,
            FxTextBlock price,
            FxBorder priceUnderline,
            FxTextBlock rise,
            FxBorder riseBadge,
            FxTextBlock riseAmount,
            FxBorder priceFlashOverlay,
            FxBorder riseFlashOverlay,
            Action<FxBorder, MiniAssistQuoteItem> applyRowBackground)
        {
            _itemIndex = itemIndex;
            _item = item;
            _row = row;
            _name = name;
            _code = code;
            _price = price;
            _priceUnderline = priceUnderline;
            _rise = rise;
            _riseBadge = riseBadge;
            _riseAmount = riseAmount;
            _priceFlashOverlay = priceFlashOverlay;
            _riseFlashOverlay = riseFlashOverlay;
            _applyRowBackground = applyRowBackground;
            _item.PropertyChanged += OnItemPropertyChanged;
        }

        /// <summary>
        /// The full-list index of the row when it was built, used for drag offsets.
        /// </summary>
        public int ItemIndex => _itemIndex;

        public FxBorder Row => _row;

        public void Apply()
        {
            ApplyQuoteRowValues(_item, _name, _code, _price, _priceUnderline, _rise, _riseBadge, _riseAmount);
        }

        public void RefreshBackground()
        {
            _applyRowBackground(_row, _item);
        }

        public void Dispose()
        {
            CancelFlashAnimation();
            _item.PropertyChanged -= OnItemPropertyChanged;
        }

        /// <summary>
        /// Value and brush changes re-apply every cell and the background. A FlashRevision change
        /// only plays the flash. Other property names are ignored.
        /// </summary>
        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(_item.NameText):
                case nameof(_item.RiseText):
                case nameof(_item.PriceText):
                case nameof(_item.PriceBrushKey):
                case nameof(_item.RiseBrushKey):
                case nameof(_item.RiseBackgroundBrushKey):
                case nameof(_item.HasRiseData):
                case nameof(_item.RiseBadgeTextBrushKey):
                case nameof(_item.RiseAmountText):
                case nameof(_item.RiseAmountBrushKey):
                case nameof(_item.LimitPriceUnderlineBrushKey):
                    Apply();
                    RefreshBackground();
                    break;
                case nameof(_item.FlashRevision):
                    FlashChangedCells();
                    break;
            }
        }

        /// <summary>
        /// Both overlays get the brush derived from the item's flash brush and jump to full
        /// opacity, then fade out together.
        /// </summary>
        private void FlashChangedCells()
        {
            var overlayBrushKey = MiniAssistQuoteFlash.ResolveOverlayBrushKey(_item.FlashBrushKey);
            _priceFlashOverlay.SetBackgroundKey(overlayBrushKey);
            _riseFlashOverlay.SetBackgroundKey(overlayBrushKey);
            _priceFlashOverlay.Opacity = 1;
            _riseFlashOverlay.Opacity = 1;
            RestartFlashAnimation();
        }

        /// <summary>
        /// The earlier fade is cancelled first, so back-to-back ticks restart the fade instead of
        /// running two at once.
        /// </summary>
        private void RestartFlashAnimation()
        {
            CancelFlashAnimation();
            var animationCts = new CancellationTokenSource();
            _flashAnimationCts = animationCts;
            _ = RunFlashFadeAsync(animationCts);
        }

        private void CancelFlashAnimation()
        {
            _flashAnimationCts?.Cancel();
            _flashAnimationCts = null;
        }

        /// <summary>
        /// Runs both fades and then sets the overlays to 0 explicitly. On cancellation a newer
        /// flash has taken over, so the opacity is left to it. Other failures are logged.
        /// </summary>
        private async Task RunFlashFadeAsync(CancellationTokenSource animationCts)
        {
            try
            {
                var cancellationToken = animationCts.Token;
                var priceAnimation = CreateFlashFadeAnimation().RunAsync(_priceFlashOverlay, cancellationToken);
                var riseAnimation = CreateFlashFadeAnimation().RunAsync(_riseFlashOverlay, cancellationToken);
                await Task.WhenAll(priceAnimation, riseAnimation);
                _priceFlashOverlay.Opacity = 0;
                _riseFlashOverlay.Opacity = 0;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"MiniAssistWindow.RunFlashFadeAsync failed: {ex}");
            }
            finally
            {
                // A newer flash may already have replaced the field, so it is cleared only if it
                // still holds this run's token source.
                if (ReferenceEquals(_flashAnimationCts, animationCts))
                {
                    _flashAnimationCts = null;
                }

                animationCts.Dispose();
            }
        }

        /// <summary>
        /// The animation goes from opacity 1 at cue 0 to 0 at cue 1 over FlashFadeDuration.
        /// FillMode.None keeps no end value, which is why RunFlashFadeAsync sets opacity 0
        /// afterwards.
        /// </summary>
        private static Avalonia.Animation.Animation CreateFlashFadeAnimation()
        {
            var animation = new Avalonia.Animation.Animation
            {
                Duration = FlashFadeDuration,
                FillMode = FillMode.None
            };
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0),
                Setters =
                {
                    new Setter(OpacityProperty, 1d)
                }
            });
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(1),
                Setters =
                {
                    new Setter(OpacityProperty, 0d)
                }
            });
            return animation;
        }
    }

    /// <summary>延后挂载注册令牌：释放后不再挂载尚未执行的行情趋势。</summary>
    private sealed class DeferredMiniTrendRegistration(FxContentControl host, Action<Widget> releaseVisibleWidget)
        : IDisposable
    {
        /// <summary>
        /// Null until the posted attach runs, and null again after dispose.
        /// </summary>
        private Widget? _widget;

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Ignored once disposed, so a widget attached late is never tracked by a row that no
        /// longer exists.
        /// </summary>
        public void Attach(Widget widget)
        {
            if (IsDisposed)
            {
                return;
            }

            _widget = widget;
        }

        /// <summary>
        /// Removes the widget from the visible list, and empties the host only if it still shows
        /// this widget. The widget stays in the cache for reuse.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            if (_widget is not null)
            {
                releaseVisibleWidget(_widget);
                if (ReferenceEquals(host.Content, _widget))
                {
                    host.Content = null;
                }
            }

            _widget = null;
        }
    }
}
