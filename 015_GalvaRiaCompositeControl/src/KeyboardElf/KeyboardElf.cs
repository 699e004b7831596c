/*
 * Drives a keyboard search popup for contracts. The popup tree is built lazily by EnsureHostWindow
 * and shown, positioned and hidden by a KeyboardElfPopupHost. Search text comes from the internal
 * TextBox or, in external-input mode, from the caller through UpdateExternalSearch and
 * HandleKeyDown. It is queued on a KeyboardElfSearchCoordinator, whose updates come back through
 * ApplySearchUpdate into ApplyViewState; that rebuilds the tab strip and rebinds a pool of
 * reusable row Borders that carry their state in Tag. Arrow, Tab and Enter keys move the selection
 * and confirm it through the registered handler, and favorite stars merge keys from visible
 * watch-list grids, the watch-list service and local overrides. A diagnostics session logs popup
 * phases for inner users only.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// Public callers configure this control through the Set* methods, open it with Show and react
/// through OnItemSelected and OnHidden. Show has to run EnsureHostWindow before the popup host
/// creates its popup, because CreateHostPopup throws while the window root is still null.
/// </summary>
public sealed class KeyboardElf : UserControl
{
    /// <summary>
    /// Public width for result popups; it has the same value as PopupWidth, which the sizing code
    /// uses internally.
    /// </summary>
    public const double ResultPopupWidth = 254;
    private const double PopupWidth = 254;
    /// <summary>
    /// Used only as a fallback in ResolvePopupMaxHeight. When no owner height can be found, the
    /// owner is assumed to be 2 × 375.75 = 751.5 high, which the 0.5 ratio turns back into a 375.75
    /// maximum.
    /// </summary>
    private const double PopupDefaultHeight = 375.75;
    private const double PopupMinHeight = 275;
    /// <summary>
    /// The popup may take at most this share of the owner window height; for example, an 800-high
    /// window allows 400.
    /// </summary>
    private const double PopupMaxWindowHeightRatio = 0.5;
    /// <summary>
    /// Added to the measured content height in ResolveDesiredPopupHeight, matching the 1-unit top
    /// and bottom border of the standard surface.
    /// </summary>
    private const double PopupBorderCompensation = 2;
    /// <summary>
    /// Vertical gap between the placement target and the visible border; ResolvePopupVerticalOffset
    /// replaces it with 0 in seamless mode.
    /// </summary>
    private const int PopupOffset = 4;
    /// <summary>
    /// The visible border sits inside a transparent window root with this margin on every side,
    /// leaving room to draw the shadow. Popup sizes add 2 × 20 and popup offsets subtract 20, so a
    /// 254-wide border yields a 294-wide popup whose border still lines up with the requested
    /// offset.
    /// </summary>
    private const double PopupShadowPadding = 20;

    /// <summary>
    /// Delay before a deactivation or focus-loss dismissal is checked again, so a focus change that
    /// lands in the popup or returns to the input can cancel the hide.
    /// </summary>
    private const int DeferredDismissDelayMilliseconds = 60;
    /// <summary>
    /// A pointer press inside the popup keeps it alive for this long, both in MaintainHostWindow
    /// and in ShouldKeepExternalPopupVisible.
    /// </summary>
    private const long PopupInteractionKeepAliveMilliseconds = 500;
    /// <summary>
    /// MaintainHostWindow rescans the favorites at most once per this interval.
    /// </summary>
    private const int FavoriteStateRefreshIntervalMilliseconds = 800;
    /// <summary>
    /// Separate throttle for the watch-list service query in EnsureServiceFavoriteKeysAsync, which
    /// also covers failed queries because its tick is stamped before the call.
    /// </summary>
    private const int FavoriteServiceRefreshIntervalMilliseconds = 3000;
    private const double RowHeight = 36;
    private const double DefaultResultRowHorizontalInset = 8;

    private const double ResultRowVerticalInset = 4;

    /// <summary>
    /// Width of the favorite column in each row grid and of the favorite hit host; the clear button
    /// uses half of it.
    /// </summary>
    private const double ResultIconSlotWidth = 36;
    /// <summary>
    /// Upper bounds for the name text at the default width. They equal 254 minus the matching
    /// reserve below (254 - 96 = 158 and 254 - 48 = 206), so at default width the cap and the
    /// subtraction give the same result.
    /// </summary>
    private const double ResultNameMaxWidthWithFavorite = 158;
    private const double ResultNameMaxWidthWithoutFavorite = 206;
    private const double MatchedWidthNameReserveWithFavorite = 96;
    private const double MatchedWidthNameReserveWithoutFavorite = 48;
    /// <summary>
    /// Floor applied by ResolveResultNameMaxWidth, so wide tags or a narrow target never squeeze
    /// the name below 48.
    /// </summary>
    private const double MatchedWidthMinimumNameWidth = 48;
    private const double SearchBoxHeight = 32;
    /// <summary>
    /// Star colors: the secondary icon brush for a star that is not set, the yellow brush for an
    /// active favorite.
    /// </summary>
    private static readonly string FavoriteIconFillColorKey = BrushKeys.IconSecondary;
    private static readonly string FavoriteActiveIconFillColorKey = BrushKeys.Yellow1;
    /// <summary>
    /// The tab strip gets its own margin, and the content grid is pushed down by 8 only while tabs
    /// are shown (RebuildTabs picks between the two content margins).
    /// </summary>
    private static readonly Thickness ResultTabsMargin = new(8, 8, 10, 0);
    private static readonly Thickness ResultContentMarginWithTabs = new(0, 8, 0, 0);
    private static readonly Thickness ResultContentMarginWithoutTabs = new(0);

    /// <summary>
    /// Row pool. Index i of this list is the i-th child of _resultHost and, while i &lt;
    /// Items.Count, shows _viewState.Items[i]. Rows past the item count are hidden by ResetRow and
    /// kept, never removed; the pool is cleared only in ReleaseHostWindow.
    /// </summary>
    private readonly List<Border> _resultRows = [];
    /// <summary>
    /// Applied to every new row in CreateResultRowBorder and pushed into existing rows by
    /// SetResultRowHorizontalInset.
    /// </summary>
    private double _resultRowHorizontalInset = DefaultResultRowHorizontalInset;

    /// <summary>
    /// The controls from here down to _popupBorder are created by EnsureHostWindow; the
    /// null-forgiving initializers only silence nullability, and the fields stay null until Show
    /// has run once.
    /// </summary>
    private Border _searchChrome = null!;
    private TextBox _searchBox = null!;
    private TextBlock _searchPlaceholder = null!;
    private FxButton _clearButton = null!;
    private TextBlock _statusText = null!;
    private Border _recentHeaderHost = null!;
    private TextBlock _recentHeaderText = null!;
    private FxOverflowTabBar _tabStrip = null!;
    private FxScrollViewer _tabScrollViewer = null!;
    private ScrollViewer _resultScrollViewer = null!;
    private StackPanel _resultHost = null!;
    private Grid _contentGrid = null!;
    private Border _emptyStateHost = null!;
    private TextBlock _emptyTitleText = null!;
    private TextBlock _emptySubtitleText = null!;
    private GalvaRiaIcon _emptyStateIcon = null!;
    private Grid _popupRoot = null!;
    private Grid _popupWindowRoot = null!;
    private Border _popupBorder = null!;
    /// <summary>
    /// Set whenever content that affects height changes, so the next UpdatePopupSize re-measures
    /// the tree instead of reusing _cachedDesiredPopupHeight.
    /// </summary>
    private bool _isPopupSizeDirty = true;
    private double _cachedDesiredPopupHeight = PopupMinHeight;
    /// <summary>
    /// Starts at -1, so the first UpdatePopupSize always reports a change of the maximum height.
    /// </summary>
    private double _lastPopupMaxHeight = -1;
    /// <summary>
    /// Set only by SetSeamlessPlacementSurface; no method in this class clears it. It removes the
    /// top border, squares the top corners and drops the vertical gap.
    /// </summary>
    private bool _useSeamlessPlacementSurface;
    /// <summary>
    /// When set, this height replaces both the measured height and the window-ratio maximum.
    /// </summary>
    private double? _fixedPopupHeight;
    /// <summary>
    /// True while RebuildTabs writes the tab strip's items and selection, so
    /// OnTabStripSelectionChanged ignores those programmatic changes instead of calling SelectTab
    /// again.
    /// </summary>
    private bool _isSyncingTabs;
    /// <summary>
    /// Non-null only when the provider given to SetDataProvider also implements the history
    /// interface; history deletion is a no-op otherwise.
    /// </summary>
    private IKeyboardElfHistoryDataProvider _historyDataProvider;
    /// <summary>
    /// Owns the popup window and its visibility, pointer-over state and placement target; it calls
    /// back into this control through the delegates given in the constructor.
    /// </summary>
    private readonly KeyboardElfPopupHost _popupHost;
    /// <summary>
    /// Holds the current keyword, the cached results and the preferred tab, and produces the view
    /// states applied here.
    /// </summary>
    private readonly KeyboardElfSearchCoordinator _searchCoordinator = new KeyboardElfSearchCoordinator();
    /// <summary>
    /// Tab kinds in the order handed to _tabStrip; a tab strip index maps straight to an entry
    /// here.
    /// </summary>
    private IReadOnlyList<KeyboardElfTabKind> _renderedTabs = [];
    /// <summary>
    /// The last applied view; its Items list is what _selectedIndex and the row bindings refer to.
    /// </summary>
    private KeyboardElfViewState _viewState = KeyboardElfViewState.Empty;
    /// <summary>
    /// Item key that survives view rebuilds, so RestoreSelection can put the selection back on the
    /// same item after new results arrive; null means select the first row.
    /// </summary>
    private string _selectedItemKey;
    /// <summary>
    /// -1 when there are no items; otherwise SetSelectedIndex keeps it within 0..Items.Count-1.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// Row under the pointer, or -1; UpdateRowVisualState gives it the hover background unless it
    /// is also the selected row.
    /// </summary>
    private int _hoveredIndex = -1;
    /// <summary>
    /// Raised only while SetSearchText writes the box, so the TextChanged handler does not queue a
    /// second search for text that was set in code.
    /// </summary>
    private bool _suppressSearchTextChanged;
    /// <summary>
    /// In external-input mode the caller's own control holds the typed text and forwards it through
    /// UpdateExternalSearch and HandleKeyDown; the internal search chrome is hidden, and focus and
    /// dismissal follow the external control.
    /// </summary>
    private bool _useExternalSearchInput;
    private bool _isExternalInputFocused;
    /// <summary>
    /// True while the selection handler runs, so text the handler pushes back through
    /// UpdateExternalSearch does not start a new search.
    /// </summary>
    private bool _isConfirmingSelection;
    /// <summary>
    /// True from QueueSearchAsync until ApplySearchUpdate; meanwhile navigation keys are swallowed
    /// and ConfirmSelection does nothing, so Enter never confirms a row from stale results.
    /// </summary>
    private bool _searchResultsPending;
    /// <summary>
    /// Set when the keyword changes, so the next results drop _selectedItemKey even if the update
    /// itself does not ask for a reset.
    /// </summary>
    private bool _resetSelectionOnSearchResults;
    /// <summary>
    /// Incremented on every external focus change; a deferred blur check acts only if no later
    /// change has happened since it was scheduled.
    /// </summary>
    private int _externalFocusVersion;
    /// <summary>
    /// Stamped on pointer presses in the popup that do not confirm a row; it drives the 500 ms
    /// keep-alive.
    /// </summary>
    private long _lastPopupInteractionTick;
    /// <summary>
    /// Read when rows are built and bound; rows built while this was false have no favorite button,
    /// and flipping it later does not rebuild them.
    /// </summary>
    private bool _showFavoriteButton = true;
    private bool _showHistoryDeleteButton = true;
    /// <summary>
    /// Control whose top level is searched for watch-list grids when the favorite keys are
    /// resolved.
    /// </summary>
    private Control _favoriteContext;
    /// <summary>
    /// Preferred focus target when focus leaves the external placement target; used only while it
    /// is attached to the visual tree, otherwise the target's top level gets focus.
    /// </summary>
    private Control _externalInputFocusSink;
    /// <summary>
    /// Ticks from Environment.TickCount64; a zero value makes the next throttle check pass at once.
    /// </summary>
    private long _lastFavoriteRefreshTick;
    private long _lastFavoriteServiceRefreshTick;
    /// <summary>
    /// Keeps a second service query from starting while one is still waiting.
    /// </summary>
    private bool _favoriteServiceRefreshInFlight;
    /// <summary>
    /// The effective favorite snapshot pushed onto items. It is replaced whole by
    /// ApplyFavoriteSnapshot and also changed directly after a successful toggle.
    /// </summary>
    private readonly HashSet<string> _favoriteKeys = [];
    /// <summary>
    /// Keys from the last successful watch-list query, plus or minus local toggles; it seeds every
    /// later resolve.
    /// </summary>
    private readonly HashSet<string> _serviceFavoriteKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Local toggle results kept until a resolved snapshot agrees with them. Until then they are
    /// forced into each snapshot, so a slow grid or service refresh cannot undo a toggle the user
    /// just made.
    /// </summary>
    private readonly Dictionary<string, bool> _favoriteStateOverrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys with a toggle still awaiting the service; a second click on the same key is refused
    /// until the first one finishes.
    /// </summary>
    private readonly HashSet<string> _favoriteMutationKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds a single handler; OnItemSelected replaces any earlier one. A true return means the
    /// selection was accepted and the popup should close.
    /// </summary>
    private Func<KeyboardElfResultArgs, bool> _selectedHandler;
    private Action _hiddenHandler;
    /// <summary>
    /// Drives only the clear button and the search chrome border; it is recomputed from focus, text
    /// and popup visibility.
    /// </summary>
    private SearchVisualState _searchVisualState = SearchVisualState.Default;
    /// <summary>
    /// Changes must be quiet for this long before FlushPopupDiagnosticSnapshot writes a "settled"
    /// entry.
    /// </summary>
    private const long PopupDiagnosticSettleMilliseconds = 500;
    /// <summary>
    /// Shared by all instances and incremented with Interlocked, so session ids are unique within
    /// the process.
    /// </summary>
    private static long _nextPopupDiagnosticSessionId;
    /// <summary>
    /// Null whenever diagnostics are off or no popup session is open; every diagnostic method
    /// checks it first.
    /// </summary>
    private PopupDiagnosticSession _popupDiagnosticSession;
    /// <summary>
    /// Hides the inherited visibility property with the popup's state, so code holding a
    /// KeyboardElf sees whether the popup is open, not whether this control is visible.
    /// </summary>
    public bool IsVisible => _popupHost.IsVisible;
    public bool IsPopupInteractionActive => _popupHost.IsVisible && _popupHost.IsPointerOver;

    public bool ShowFavoriteButton
    {
        get => this._showFavoriteButton;
        set => this._showFavoriteButton = value;
    }

    public bool ShowHistoryDeleteButton
    {
        get => this._showHistoryDeleteButton;
        set => this._showHistoryDeleteButton = value;
    }

    /// <summary>
    /// Setting this property alone does not resize an open popup; SetMatchPlacementTargetWidth also
    /// invalidates and reapplies the size.
    /// </summary>
    public bool MatchPlacementTargetWidth { get; set; }


    /// <summary>
    /// Also applied to the popup by SetPlacementHorizontalOffset, which subtracts the shadow
    /// padding.
    /// </summary>
    public double PlacementHorizontalOffset { get; set; }

    /// <summary>
    /// When true, a results view that has only one selected category still shows that category as a
    /// lone tab (see ResolveRenderedTabs).
    /// </summary>
    public bool ShowResultTabsWhenSingleCategory { get; set; }

    /// <summary>
    /// Together with external-input mode, it makes ResolvePopupMaxHeight cap the height to the
    /// screen space under the target.
    /// </summary>
    public bool KeepBelowPlacementTarget { get; set; }

    /// <summary>
    /// The host gets the popup factory and, in order, the opened callback (log, then focus the
    /// box), the owner-deactivated callback, the owner-pointer dismiss callback, the maintenance
    /// callback and the closed callback (end diagnostics, refresh visuals).
    /// </summary>
    public KeyboardElf()
    {
        _popupHost = new KeyboardElfPopupHost(
            CreateHostPopup,
            () =>
            {
                WritePopupDiagnostic("opened");
                FocusSearchBox();
            },
            HandleOwnerWindowDeactivated,
            HandleOwnerPointerDismissRequested,
            MaintainHostWindow,
            () =>
            {
                EndPopupDiagnostics("popup-closed");
                UpdateSearchVisualState();
            });

        ThemeMetricAutoBinder.EnableFor(this);
        GalvaRiaAutomation.SetControl(this, "键盘精灵", "搜索合约代码、名称或简称", AutomationControlType.Pane);
        this.SetBackgroundKey(BrushKeys.SurfaceTertiary);
        this.SetBorderBrushKey(BrushKeys.Border12);
        // Initial size of this control only; UpdatePopupSize overwrites it with the resolved width
        // and height every time it runs.
        this.Width = PopupWidth;
        this.Height = PopupMinHeight;
        // This control's own content is just an empty grid; the searchable popup tree is built
        // separately by EnsureHostWindow and hosted in the popup window.
        CreateDefaultLayout();
    }

    public void SetMatchPlacementTargetWidth(bool matchPlacementTargetWidth)
    {
        this.MatchPlacementTargetWidth = matchPlacementTargetWidth;
        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
    }

    /// <summary>
    /// Rejects NaN, infinities and negative values, then updates the existing pooled rows; rows
    /// created later read _resultRowHorizontalInset.
    /// </summary>
    public void SetResultRowHorizontalInset(double horizontalInset)
    {
        if (double.IsNaN(horizontalInset) || double.IsInfinity(horizontalInset) || horizontalInset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(horizontalInset), "搜索结果行横向内边距必须是有限非负数。");
        }

        _resultRowHorizontalInset = horizontalInset;
        foreach (Border row in _resultRows)
        {
            row.Padding = new Thickness(horizontalInset, ResultRowVerticalInset, horizontalInset, ResultRowVerticalInset);
        }
    }

    /// <summary>
    /// Switches to the seamless surface with a fixed height. Only finite positive heights are
    /// accepted, and the fixed height still has to fit under the target when the popup is kept
    /// below it.
    /// </summary>
    public void SetSeamlessPlacementSurface(double fixedHeight)
    {
        if (double.IsNaN(fixedHeight) || double.IsInfinity(fixedHeight) || fixedHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fixedHeight), "无缝搜索弹层高度必须是有限正数。");
        }

        _useSeamlessPlacementSurface = true;
        _fixedPopupHeight = fixedHeight;
        ApplyPopupSurfacePresentation();
        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
    }

    /// <summary>
    /// Applies the offset at once to an existing popup, shifted by the shadow padding, so it does
    /// not wait for the next placement refresh.
    /// </summary>
    public void SetPlacementHorizontalOffset(double horizontalOffset)
    {
        this.PlacementHorizontalOffset = horizontalOffset;
        if (_popupHost.Popup != null)
        {
            _popupHost.Popup.HorizontalOffset = PlacementHorizontalOffset - PopupShadowPadding;
        }

        UpdatePopupSizeAndPosition();
    }

    /// <summary>
    /// Recomputes the tab strip because ResolveRenderedTabs reads this flag, then re-measures since
    /// showing or hiding tabs changes the height.
    /// </summary>
    public void SetShowResultTabsWhenSingleCategory(bool showResultTabsWhenSingleCategory)
    {
        this.ShowResultTabsWhenSingleCategory = showResultTabsWhenSingleCategory;
        RebuildTabs();
        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
    }

    private void CreateDefaultLayout()
    {
        this.Content = new FxGrid();
    }

    /// <summary>
    /// Opens the popup under the target and starts a search for initialKeyword. A detached target
    /// aborts the call. In external-input mode the results of a still-reusable keyword are shown
    /// again instead of being cleared; otherwise the view starts empty until the search answers.
    /// </summary>
    public void Show(Control placementTarget = null, string initialKeyword = "")
    {
        // Any earlier session ends first, so diagnostics always describe a single open request.
        BeginPopupDiagnostics(placementTarget);
        if (placementTarget is not null && !IsPlacementTargetUsable(placementTarget))
        {
            EndPopupDiagnostics("open-skipped-target-detached");
            LogHelper.Trade.LogInfo("KeyboardElf.Show skipped: placementTarget is detached from visual tree.");
            return;
        }

        EnsureHostWindow();
        _popupHost.EnsureCreated();

        // A null keyword becomes empty; the trimmed form is used for reuse and search, while the
        // untrimmed text goes into the box.
        string keyword = initialKeyword?.Trim() ?? string.Empty;
        // Results are reused only in external-input mode, when the coordinator says its cached
        // results still fit this keyword.
        bool reuseExistingSearch = _useExternalSearchInput && _searchCoordinator.HasReusableResults(keyword);
        if (_useExternalSearchInput && placementTarget != null)
        {
            // Makes the resolved focus target focusable, so OnTabStripItemInvoked can later give
            // focus back to it.
            ResolveExternalInputFocusTarget(placementTarget).Focusable = true;
        }
        // Tab preference and remembered selection are reset on every open, so a reused result set
        // still starts on the coordinator's default tab and first row.
        _searchCoordinator.PreferredSearchTab = null;
        _selectedItemKey = null;
        if (!reuseExistingSearch)
        {
            _searchCoordinator.ClearSearchState();
            _viewState = KeyboardElfViewState.Empty;
        }

        // Hides or shows the internal search chrome for the current mode before the text is set,
        // so the first measure sees the right layout.
        ApplySearchChromeMode();
        SetSearchText(initialKeyword);
        UpdateSearchPlaceholderVisibility();
        UpdateSearchVisualState();
        UpdateStatus(string.Empty, false);
        // Refreshes favorite flags without touching rows; ApplyViewState just below applies them
        // while it binds.
        RefreshFavoriteState(false);

        if (reuseExistingSearch)
        {
            ApplySearchViewState();
        }
        else
        {
            ApplyViewState(KeyboardElfViewState.Empty);
        }

        // The host may have failed to create a popup; the session is closed and nothing else is
        // done.
        if (_popupHost.Popup is null)
        {
            EndPopupDiagnostics("open-skipped-no-popup");
            return;
        }

        Window ownerWindow = TopLevel.GetTopLevel(placementTarget) as Window;
        // Keyboard focus is taken by the popup only in internal mode; in external mode the
        // caller's input keeps focus.
        _popupHost.Show(placementTarget, ownerWindow, !_useExternalSearchInput, UseOwnedWindow);
        if (!_popupHost.IsVisible)
        {
            EndPopupDiagnostics("open-not-visible");
        }
        // Sized once now and again after the Loaded pass, when the new tree and the target bounds
        // have settled.
        UpdatePopupSizeAndPosition();
        Dispatcher.UIThread.Post(UpdatePopupSizeAndPosition, DispatcherPriority.Loaded);

        if (!_useExternalSearchInput)
        {
            FocusSearchBox();
        }

        // Not awaited; results arrive later through ApplySearchUpdate.
        _ = QueueSearchAsync(keyword);
    }

    /// <summary>
    /// Cancels the pending search first, so a late result does not refill a popup that is closing.
    /// </summary>
    public void Hide()
    {
        _searchCoordinator.CancelPendingSearch();
        HideHostWindow(notifyHidden: true, reason: "hide-request");
    }

    /// <summary>
    /// Drops the popup window and tree. The next Show rebuilds them, because EnsureHostWindow only
    /// returns early while _popupBorder is set.
    /// </summary>
    public void ReleaseHostWindow()
    {
        EndPopupDiagnostics("release");
        _searchCoordinator.CancelPendingSearch();
        _popupHost.Release();

        _popupWindowRoot = null;
        _popupRoot = null;
        _popupBorder = null;
        // Cached rows belong to the discarded result panel; new rows are built with the new tree.
        _resultRows.Clear();
        _isPopupSizeDirty = true;
    }

    /// <summary>
    /// Passing a provider without history support turns history deletion into a no-op, because
    /// _historyDataProvider becomes null.
    /// </summary>
    public void SetDataProvider(IKeyboardElfDataProvider provider)
    {
        _searchCoordinator.SetDataProvider(provider);
        _historyDataProvider = provider as IKeyboardElfHistoryDataProvider;
    }

    public void SetSearchSourceMode(Interface.Selection.KeyboardElfSearchSourceMode mode)
    {
        _searchCoordinator.SourceMode = mode;
    }

    public void SetServerDataProvider(IServerKeyboardElfDataProvider provider)
    {
        _searchCoordinator.SetServerDataProvider(provider);
    }

    /// <summary>
    /// Zeroing the tick lets the next MaintainHostWindow refresh run at once; visible rows are
    /// updated only if the popup is open.
    /// </summary>
    public void SetFavoriteContext(Control favoriteContext)
    {
        _favoriteContext = favoriteContext;
        _lastFavoriteRefreshTick = 0;
        RefreshFavoriteState(_popupHost.IsVisible);
    }

    /// <summary>
    /// Turning external input off also forgets the external focus state, so later dismissal checks
    /// do not see stale focus.
    /// </summary>
    public void SetUseExternalSearchInput(bool useExternalSearchInput)
    {
        _useExternalSearchInput = useExternalSearchInput;
        if (!useExternalSearchInput)
        {
            _isExternalInputFocused = false;
        }

        ApplySearchChromeMode();
    }

    public void SetExternalInputFocusSink(Control focusSink)
    {
        _externalInputFocusSink = focusSink;
    }

    /// <summary>
    /// Forwards text typed in the external control. It does nothing while a selection is being
    /// confirmed or before the tree exists, and it searches only while the popup is visible, so a
    /// closed popup only stores the text.
    /// </summary>
    public void UpdateExternalSearch(string keyword)
    {
        if (_isConfirmingSelection)
        {
            return;
        }

        if (_searchBox is null)
        {
            return;
        }

        SetSearchText(keyword);
        if (_popupHost.IsVisible)
        {
            _ = QueueSearchAsync(keyword);
        }
    }

    /// <summary>
    /// Entry point for external-input mode: the caller passes its key events here and marks them
    /// handled when this returns true.
    /// </summary>
    public bool HandleKeyDown(KeyEventArgs e)
    {
        return HandleSearchKeyDown(e);
    }

    /// <summary>
    /// Replaces any earlier handler; there is only one subscriber.
    /// </summary>
    public void OnItemSelected(Func<KeyboardElfResultArgs, bool> handler)
    {
        _selectedHandler = handler;
    }

    public void OnHidden(Action handler)
    {
        _hiddenHandler = handler;
    }

    /// <summary>
    /// Builds the popup tree once. Grid rows: 0 search chrome, 1 status text, 2 recent header and
    /// tab strip (the header shows only in Recent mode and the tabs only in Results mode), 3
    /// content. In the content cell the result list and the empty state overlap and are toggled by
    /// ApplyViewState.
    /// </summary>
    private void EnsureHostWindow()
    {
        if (_popupBorder != null)
        {
            return;
        }

        _popupRoot = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
        };
        _isPopupSizeDirty = true;

        _searchChrome = new FxBorder
        {
            Margin = new Thickness(10, 8, 10, 6),
            Height = SearchBoxHeight,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // A press anywhere on the chrome focuses the box in internal mode; in external mode the
        // chrome is hidden anyway.
        _searchChrome.PointerPressed += (_, _) =>
        {
            if (!_useExternalSearchInput)
            {
                FocusSearchBox();
            }
        };

        var searchInputGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };

        // The search icon is created hidden and nothing in this class shows it.
        GalvaRiaIcon searchIcon = new(IconKeys.CommonSearch, BrushKeys.IconSecondary, BrushKeys.IconSecondary)
        {
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            IsHitTestVisible = false,
            IsVisible = false,
        };
        searchInputGrid.Children.Add(searchIcon);

        var searchTextHost = new FxGrid
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(searchTextHost, 1);

        // This TextBlock is shown only for box variants other than Search (see
        // UpdateSearchPlaceholderVisibility); the Search variant uses the PlaceholderText given
        // below.
        _searchPlaceholder = new FxTextBlock
        {
            Text = "请输入代码/名称/简称",
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        _searchPlaceholder.SetForegroundKey(BrushKeys.TextTertiary);
        _searchPlaceholder.Opacity = 0.75;
        searchTextHost.Children.Add(_searchPlaceholder);

        _searchBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Search,
            Width = double.NaN,
            Height = SearchBoxHeight,
            MinHeight = SearchBoxHeight,
            MinWidth = 0,
            PlaceholderText = _searchPlaceholder.Text,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Themes.Brushes[BrushKeys.TextSecondary],
        };
        _searchBox.Classes.Add("KeyboardElfSearch");
        GalvaRiaAutomation.SetControl(_searchBox, "合约搜索", "输入代码、名称或简称搜索合约", AutomationControlType.Edit);
        // Placeholder and visual state follow every text change, while searches start only for
        // user edits. The search runs through RunKeyboardElfOperationAsync, so its exceptions are
        // logged instead of going unobserved.
        _searchBox.TextChanged += (_, _) =>
        {
            UpdateSearchPlaceholderVisibility();
            UpdateSearchVisualState();
            if (!_suppressSearchTextChanged)
            {
                _ = RunKeyboardElfOperationAsync(() => QueueSearchAsync(_searchBox.Text ?? string.Empty), "搜索失败");
            }
        };
        _searchBox.KeyDown += OnSearchBoxKeyDown;
        _searchBox.GotFocus += (_, _) =>
        {
            UpdateSearchVisualState();
            UpdateSearchChromeState(isFocused: true);
        };
        _searchBox.LostFocus += (_, _) =>
        {
            UpdateSearchVisualState();
            UpdateSearchChromeState(isFocused: false);
        };
        searchTextHost.Children.Add(_searchBox);
        searchInputGrid.Children.Add(searchTextHost);

        // The clear button is half the icon slot wide and is shown only when
        // UpdateSearchVisualState finds text in internal mode with a box that is not the Search
        // variant.
        _clearButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            Size = GalvaRiaControlSize.Small,
            Width = ResultIconSlotWidth / 2,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Themes.Brushes[BrushKeys.TextTertiary],
            IsVisible = false,
            IsTabStop = false,
            Content = new FxBorder
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = GetOpacityBrush(BrushKeys.TextPrimary, 0.08, BrushKeys.SurfacePrimary),
                Child = new GalvaRiaIcon(
                    IconKeys.CommonClose,
                    BrushKeys.IconSecondary,
                    BrushKeys.IconPrimary)
                {
                    Width = 12,
                    Height = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        GalvaRiaAutomation.SetControl(_clearButton, "清空搜索", "清空当前搜索关键字", AutomationControlType.Button);
        Grid.SetColumn(_clearButton, 2);
        // SetSearchText suppresses the TextChanged search, so clearing queues the empty search
        // itself.
        _clearButton.Click += (_, _) =>
        {
            SetSearchText(string.Empty);
            _ = QueueSearchAsync(string.Empty);
            FocusSearchBox();
        };
        searchInputGrid.Children.Add(_clearButton);

        _searchChrome.Child = searchInputGrid;
        Grid.SetRow(_searchChrome, 0);
        _popupRoot.Children.Add(_searchChrome);

        // Row 1 holds status text such as the searching message and the blocked-selection notice;
        // UpdateStatus re-measures because showing it changes the height.
        _statusText = new FxTextBlock
        {
            Margin = new Thickness(10, 0, 10, 4),
            IsVisible = false,
        };
        GalvaRiaAutomation.SetContent(_statusText, "搜索状态", "显示搜索、收藏或删除历史记录的操作结果", AutomationControlType.StatusBar);
        _statusText.SetForegroundKey(BrushKeys.TextTertiary);
        Grid.SetRow(_statusText, 1);
        _popupRoot.Children.Add(_statusText);

        _recentHeaderText = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        _recentHeaderText.SetForegroundKey(BrushKeys.TextSecondary);

        _recentHeaderHost = new FxBorder
        {
            Margin = new Thickness(12, 8, 10, 4),
            Padding = new Thickness(0),
            Child = _recentHeaderText,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        GalvaRiaAutomation.SetContent(_recentHeaderHost, "最近搜索", "展示最近搜索过的合约", AutomationControlType.Header);
        _recentHeaderText.Opacity = 0.6;
        Grid.SetRow(_recentHeaderHost, 2);
        _popupRoot.Children.Add(_recentHeaderHost);

        // Overflow is off; the surrounding scroll viewer scrolls the tabs horizontally instead.
        _tabStrip = new FxOverflowTabBar
        {
            IsOverflowEnabled = false,
        };
        _tabStrip.SelectionChanged += OnTabStripSelectionChanged;
        _tabStrip.ItemInvoked += OnTabStripItemInvoked;

        _tabScrollViewer = new FxScrollViewer
        {
            Margin = ResultTabsMargin,
            Content = _tabStrip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            ShowScrollBarsOnPointerOver = false,
            AllowAutoHide = false,
            ClipToBounds = true,
            IsVisible = false,
        };
        _tabScrollViewer.SetBackgroundKey(BrushKeys.Transparent);


        // Shares row 2 with the recent header; RebuildTabs and ApplyViewState keep at most one of
        // them visible.
        Grid.SetRow(_tabScrollViewer, 2);
        _popupRoot.Children.Add(_tabScrollViewer);

        // Clips so the list and the empty state never draw past the height that UpdatePopupSize
        // sets.
        _contentGrid = new FxGrid
        {
            ClipToBounds = true,
        };

        _resultHost = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
        };

        _resultScrollViewer = new FxScrollViewer
        {
            Content = _resultHost,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsVisible = false,
            Background = Brushes.Transparent,
            ClipToBounds = true,
        };
        GalvaRiaAutomation.SetControl(_resultScrollViewer, "搜索结果列表", "使用上下方向键选择，按 Enter 确认", AutomationControlType.List);
        _resultScrollViewer.SetBackgroundKey(BrushKeys.Transparent);
        _contentGrid.Children.Add(_resultScrollViewer);

        var emptyStatePanel = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3.75,
        };

        _emptyStateIcon = CreateEmptyStateGraphic();
        emptyStatePanel.Children.Add(_emptyStateIcon);

        _emptyTitleText = new FxTextBlock()
        {
            MaxWidth = 156, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Variant = FxTextBlockVariant.Description,
            FontWeight = FontWeight.Normal,
            LineHeight = Themes.Fonts[LineHeightKeys.Height12],
        };
        _emptyTitleText.SetForegroundKey(BrushKeys.TextSecondary);
        _emptyTitleText.SetFontSizeKey(FontKeys.Smallest);
        emptyStatePanel.Children.Add(_emptyTitleText);

        _emptySubtitleText = new FxTextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        _emptySubtitleText.SetForegroundKey(BrushKeys.TextTertiary);
        emptyStatePanel.Children.Add(_emptySubtitleText);


        _emptyStateHost = new FxBorder
        {
            Padding = new Thickness(18, 0),
            Child = emptyStatePanel,
            IsVisible = false,
        };
        GalvaRiaAutomation.SetContent(_emptyStateHost, "没有搜索结果", "当前没有可显示的合约", AutomationControlType.Text);
        _contentGrid.Children.Add(_emptyStateHost);
        Grid.SetRow(_contentGrid, 3);
        _popupRoot.Children.Add(_contentGrid);

        // The initial size here is 40 larger than the border in each direction (twice the shadow
        // padding); UpdatePopupSize overwrites it with the resolved size.
        Grid popupWindowRoot = new()
        {
            ClipToBounds = false,
            Width = PopupWidth + 40,
            Height = PopupMinHeight + 40,
            Background = Brushes.Transparent,
        };

        Border popupBorder = new FxBorder
        {
            Width = PopupWidth,
            Height = PopupMinHeight,
            Margin = new Thickness(PopupShadowPadding),
            BorderBrush = Themes.Brushes[BrushKeys.Border04],
            BorderThickness = new Thickness(1),
            ClipToBounds = false,
            Child = _popupRoot,
        };
        _popupBorder = popupBorder;
        // Registers ApplyPopupCornerRadius with the large-radius theme token, so the corners
        // follow that token.
        popupBorder.BindThemeTokens(ApplyPopupCornerRadius, ComponentMetricKeys.RadiusLg);
        ApplyPopupSurfacePresentation();
        popupBorder.SetShadowMetrics(
            "ShadowLgColor",
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur,
            0,
            0);
        // A tunnel handler sees a press before any child does, so a left press on a row confirms
        // it before the row's children react. Presses on the star, hit host or delete button are
        // excluded in TryConfirmResultRowPointerPressed, so those controls still get their own
        // presses.
        popupBorder.AddHandler(
            InputElement.PointerPressedEvent,
            HandlePopupPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);

        popupWindowRoot.Children.Add(popupBorder);

        _popupWindowRoot = popupWindowRoot;
        _popupBorder = popupBorder;
    }

    /// <summary>
    /// Seamless mode draws the tertiary surface with no top border and square top corners;
    /// otherwise the menu background has a full 1-unit border.
    /// </summary>
    private void ApplyPopupSurfacePresentation()
    {
        if (_popupBorder is null)
        {
            return;
        }

        if (_useSeamlessPlacementSurface)
        {
            _popupBorder.SetBackgroundKey(BrushKeys.SurfaceTertiary);
            _popupBorder.SetBorderBrushKey(BrushKeys.Border04);
            _popupBorder.BorderThickness = new Thickness(1, 0, 1, 1);
            ApplyPopupCornerRadius();
            return;
        }

        _popupBorder.SetBackgroundKey(BrushKeys.MenuBackground);
        _popupBorder.SetBorderBrushKey(BrushKeys.Border04);
        _popupBorder.BorderThickness = new Thickness(1);
        ApplyPopupCornerRadius();
    }

    /// <summary>
    /// Rounds only the bottom corners in seamless mode and all four otherwise, using the theme's
    /// large radius.
    /// </summary>
    private void ApplyPopupCornerRadius()
    {
        if (_popupBorder is null)
        {
            return;
        }

        double cornerRadius = Themes.Doubles[ComponentMetricKeys.RadiusLg];
        _popupBorder.CornerRadius = _useSeamlessPlacementSurface
            ? new CornerRadius(0, 0, cornerRadius, cornerRadius)
            : new CornerRadius(cornerRadius);
    }

    /// <summary>
    /// Init-only; passed to the popup host on every Show.
    /// </summary>
    internal bool UseOwnedWindow { get; init; }

    /// <summary>
    /// Factory the popup host calls. Offsets subtract the shadow padding so the visible border
    /// lands at the requested spot: in seamless mode the vertical offset is 0 - 20 = -20, which
    /// puts the border flush under the target. Constraint adjustment may slide horizontally and
    /// resize either way, but it never flips the popup above the target. Light dismiss is off
    /// because dismissal goes through the host callbacks.
    /// </summary>
    private FxPopup CreateHostPopup()
    {
        if (_popupWindowRoot is null)
        {
            throw new InvalidOperationException("KeyboardElf popup root has not been initialized.");
        }

        var popup = new FxPopup
        {
            Width = PopupWidth + 40,
            Height = PopupMinHeight + 40,
            Child = _popupWindowRoot,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            HorizontalOffset = PlacementHorizontalOffset - PopupShadowPadding,
            VerticalOffset = ResolvePopupVerticalOffset() - PopupShadowPadding,
            PlacementConstraintAdjustment =
                PopupPositionerConstraintAdjustment.SlideX |
                PopupPositionerConstraintAdjustment.ResizeX |
                PopupPositionerConstraintAdjustment.ResizeY,
            ShouldUseOverlayLayer = false,
            FollowMacOwnerWindowLevel = true,
            IsLightDismissEnabled = false,
            WindowManagerAddShadowHint = false,
        };
        // In external mode the popup must not take focus from the native control, so typing
        // continues in the caller's input.
        Popup.SetTakesFocusFromNativeControl(popup, !_useExternalSearchInput);
        return popup;
    }

    /// <summary>
    /// Waits 60 ms and hides only if the popup is still shown, the pointer is not over it and the
    /// application as a whole is inactive, so moving activation into the popup window does not
    /// close it.
    /// </summary>
    private void HandleOwnerWindowDeactivated()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            await Task.Delay(DeferredDismissDelayMilliseconds);
            if (_popupHost.IsVisible
                && !_popupHost.IsPointerOver
                && !GalvaRiaWindow.IsApplicationActive())
            {
                HideHostWindow(notifyHidden: true, reason: "owner-deactivated");
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Maintenance callback from the host. It hides the popup when external input has been
    /// abandoned by an inactive application, or when the target is gone, detached or hidden;
    /// otherwise it keeps the size current, flushes settled diagnostics and refreshes favorites at
    /// most every 800 ms.
    /// </summary>
    private void MaintainHostWindow()
    {
        if (!_popupHost.IsVisible)
        {
            return;
        }

        // Interaction counts as recent within 500 ms of the last popup press; for example, a press
        // at 10,000 ms keeps this true until 10,500 ms.
        bool hasRecentInteraction = Environment.TickCount64 - _lastPopupInteractionTick
                                    <= PopupInteractionKeepAliveMilliseconds;
        bool headerInteractive = _isExternalInputFocused || _popupHost.IsPointerOver || hasRecentInteraction;
        if (_useExternalSearchInput
            && !GalvaRiaWindow.IsApplicationActive()
            && !headerInteractive)
        {
            HideHostWindow(notifyHidden: true, reason: "application-inactive");
            return;
        }

        // Each check below returns after hiding, so a popup whose target has vanished never goes
        // on to measure against it.
        Control placementTarget = _popupHost.PlacementTarget;
        if (placementTarget is null)
        {
            HideHostWindow(notifyHidden: true, reason: "target-missing");
            return;
        }

        if (TopLevel.GetTopLevel(placementTarget) == null || !placementTarget.IsVisible)
        {
            HideHostWindow(notifyHidden: true, reason: "target-detached-or-hidden");
            return;
        }

        UpdatePopupSize();
        FlushPopupDiagnosticSnapshot();
        // Rows are updated only when the snapshot actually changes (see ApplyFavoriteSnapshot).
        if (Environment.TickCount64 - _lastFavoriteRefreshTick >= FavoriteStateRefreshIntervalMilliseconds)
        {
            RefreshFavoriteState(updateVisibleRows: true);
        }
    }

    private static bool IsPlacementTargetUsable(Control target)
    {
        return target.IsAttachedToVisualTree();
    }

    /// <summary>
    /// Posted at Input priority so focus moves after the current input has been processed; it
    /// re-checks visibility because the popup may have closed meanwhile. SelectAll makes the next
    /// keystroke replace the old keyword.
    /// </summary>
    private void FocusSearchBox()
    {
        if (_useExternalSearchInput)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (!_popupHost.IsVisible)
            {
                return;
            }
            _searchBox.Focus();
            _searchBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Writes text without starting a search. SelectAll runs only in internal mode, because in
    /// external mode the box is not the one the user types in.
    /// </summary>
    private void SetSearchText(string text)
    {
        _suppressSearchTextChanged = true;
        _searchBox.Text = text ?? string.Empty;
        if (!_useExternalSearchInput)
        {
            _searchBox.SelectAll();
        }
        _suppressSearchTextChanged = false;
        UpdateSearchPlaceholderVisibility();
        UpdateSearchVisualState();
    }

    /// <summary>
    /// A left press on a row confirms it and ends here without stamping the interaction tick. Any
    /// other press stamps it for the keep-alive and, in external mode, moves focus off the
    /// placement target unless the press came from the tab strip.
    /// </summary>
    private void HandlePopupPointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (TryConfirmResultRowPointerPressed(e))
        {
            return;
        }

        _lastPopupInteractionTick = Environment.TickCount64;
        if (_useExternalSearchInput && !IsTabStripPointerSource(e.Source as Visual))
        {
            BlurExternalPlacementTarget();
        }
    }

    /// <summary>
    /// Walks up the visual parents of the press source looking for the tab scroll viewer.
    /// </summary>
    private bool IsTabStripPointerSource(Visual source)
    {
        for (Visual current = source; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, _tabScrollViewer))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true only for a left press inside a bound row (index at least 0, item set) that did
    /// not come from the row's star, hit host or delete button; the selection moves to that row and
    /// it is confirmed.
    /// </summary>
    private bool TryConfirmResultRowPointerPressed(PointerPressedEventArgs e)
    {
        if (_popupBorder is null ||
            !e.GetCurrentPoint(_popupBorder).Properties.IsLeftButtonPressed)
        {
            return false;
        }

        if (e.Source is not Visual source)
        {
            return false;
        }

        // TryGetRowState walks up to the nearest Border whose Tag is a ResultRowState, so a press
        // on the name or a tag still resolves to its row.
        ResultRowState state = TryGetRowState(source);
        if (state is null || state.CurrentIndex < 0 || state.Item is null || IsResultRowActionSource(source, state))
        {
            return false;
        }

        SetSelectedIndex(state.CurrentIndex);
        ConfirmSelection(state.Item);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Prefers the focus sink while it is attached; otherwise it focuses the target's top level.
    /// With no target the conditional call does nothing.
    /// </summary>
    private void BlurExternalPlacementTarget()
    {
        Control target = _popupHost.PlacementTarget;
        if (_externalInputFocusSink != null && _externalInputFocusSink.IsAttachedToVisualTree())
        {
            _externalInputFocusSink.Focus();
            return;
        }

        TopLevel.GetTopLevel(target)?.Focus();
    }

    /// <summary>
    /// Host callback for a press outside the popup. In external mode focus is moved off the target
    /// the same way BlurExternalPlacementTarget does, then the popup hides.
    /// </summary>
    private void HandleOwnerPointerDismissRequested()
    {
        if (_useExternalSearchInput)
        {
            Control target = _popupHost.PlacementTarget;
            if (_externalInputFocusSink != null && _externalInputFocusSink.IsAttachedToVisualTree())
            {
                _externalInputFocusSink.Focus();
            }
            else
            {
                TopLevel.GetTopLevel(target)?.Focus();
            }
        }

        HideHostWindow(notifyHidden: true, reason: "owner-pointer");
    }

    /// <summary>
    /// Picks the control that should take keyboard focus for an external input: the target itself
    /// if it is a TextBox, else a descendant TextBox that already has focus, else the first
    /// descendant TextBox, else the first focusable descendant, else the target.
    /// </summary>
    private static Control ResolveExternalInputFocusTarget(Control placementTarget)
    {
        if (placementTarget is TextBox)
        {
            return placementTarget;
        }

        TextBox firstTextBox = null;
        Control firstFocusableControl = null;
        foreach (Control control in placementTarget.GetVisualDescendants().OfType<Control>())
        {
            if (control is TextBox textBox)
            {
                if (textBox.IsKeyboardFocusWithin)
                {
                    return textBox;
                }
                firstTextBox ??= textBox;
            }

            if (firstFocusableControl is null && control.Focusable)
            {
                firstFocusableControl = control;
            }
        }

        return firstTextBox ?? firstFocusableControl ?? placementTarget;
    }

    /// <summary>
    /// Internal chrome is shown only in internal mode; toggling it changes the height, so the size
    /// is invalidated and reapplied.
    /// </summary>
    private void ApplySearchChromeMode()
    {
        if (_searchChrome != null)
        {
            _searchChrome.IsVisible = !_useExternalSearchInput;
        }

        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
    }

    private void InvalidatePopupSize()
    {
        _isPopupSizeDirty = true;
    }

    /// <summary>
    /// Applies the size first, then the offsets that depend on the seamless flag and
    /// PlacementHorizontalOffset, then lets the host update an owned-window placement.
    /// </summary>
    private void UpdatePopupSizeAndPosition()
    {
        UpdatePopupSize();
        FxPopup popup = _popupHost.Popup;
        if (popup is not null)
        {
            popup.HorizontalOffset = PlacementHorizontalOffset - PopupShadowPadding;
            popup.VerticalOffset = ResolvePopupVerticalOffset() - PopupShadowPadding;
            _popupHost.UpdateOwnedWindowPlacement();
        }
    }

    /// <summary>
    /// Sizes every layer from one height. For example, with max 450 and a cached desired height of
    /// 320.4, min is min(275, 450) = 275, the clamp keeps 320.4, the ceiling gives 321, and the
    /// popup becomes 294 × 361. In a short window where max is 200, min also drops to 200, so the
    /// result is 200 and not 275. Returns whether the popup size or the maximum changed.
    /// </summary>
    private bool UpdatePopupSize()
    {
        FxPopup popup = _popupHost.Popup;
        if (popup is null || _popupBorder is null || _popupWindowRoot is null)
        {
            return false;
        }

        double maxHeight = ResolvePopupMaxHeight();
        double minHeight = Math.Min(PopupMinHeight, maxHeight);
        // Compared before _lastPopupMaxHeight is overwritten; changes of 0.1 or less are ignored
        // as noise.
        bool maxHeightChanged = Math.Abs(maxHeight - _lastPopupMaxHeight) > 0.1;
        // The costly measure runs only after something marked the size dirty; owner resizes alone
        // just re-clamp the cached height.
        if (_isPopupSizeDirty)
        {
            _cachedDesiredPopupHeight = ResolveDesiredPopupHeight();
            _isPopupSizeDirty = false;
        }
        _lastPopupMaxHeight = maxHeight;
        double desiredHeight = Math.Clamp(
            _cachedDesiredPopupHeight,
            minHeight,
            maxHeight);
        desiredHeight = Math.Ceiling(desiredHeight);
        double renderWidth = ResolvePopupWidth();
        double popupWidth = renderWidth + PopupShadowPadding * 2;
        double popupHeight = desiredHeight + PopupShadowPadding * 2;
        bool sizeChanged =
            Math.Abs(popup.Width - popupWidth) > 0.1
            || Math.Abs(popup.Height - popupHeight) > 0.1;

        // This control, the visible border and the window root all get the size, so the popup
        // content and its stand-alone parent stay in step.
        Width = renderWidth;
        Height = desiredHeight;
        _popupBorder.Width = renderWidth;
        _popupBorder.Height = desiredHeight;
        _popupWindowRoot.Width = popupWidth;
        _popupWindowRoot.Height = popupHeight;
        popup.Width = popupWidth;
        popup.Height = popupHeight;

        return sizeChanged || maxHeightChanged;
    }

    /// <summary>
    /// Uses the target width only when matching is on and the target has a positive width; for
    /// example, 300.4 becomes 301, and the result is never below 1.
    /// </summary>
    private double ResolvePopupWidth()
    {
        Control placementTarget = _popupHost.PlacementTarget;
        if (!MatchPlacementTargetWidth || placementTarget is null || placementTarget.Bounds.Width <= 0)
        {
            return PopupWidth;
        }

        return Math.Max(1, Math.Ceiling(placementTarget.Bounds.Width));
    }

    /// <summary>
    /// A fixed height wins. Otherwise the root is measured at the popup width with unlimited
    /// height, 2 is added and the sum rounded up; a non-finite or non-positive result falls back to
    /// the 275 minimum.
    /// </summary>
    private double ResolveDesiredPopupHeight()
    {
        if (_fixedPopupHeight is double fixedPopupHeight)
        {
            return fixedPopupHeight;
        }

        if (_popupRoot is null)
        {
            return PopupMinHeight;
        }

        // The measure is invalidated first so content changes since the last pass are measured
        // again and not taken from a cached DesiredSize.
        _popupRoot.InvalidateMeasure();
        _popupRoot.Measure(new Size(ResolvePopupWidth(), double.PositiveInfinity));
        double desiredHeight = Math.Ceiling(_popupRoot.DesiredSize.Height + PopupBorderCompensation);
        if (double.IsNaN(desiredHeight) || double.IsInfinity(desiredHeight) || desiredHeight <= 0)
        {
            return PopupMinHeight;
        }

        return desiredHeight;
    }

    /// <summary>
    /// Owner height comes from the target's top-level bounds; if that is 0, from the working area
    /// of the screen under the target, converted from pixels by the render scaling. When the popup
    /// must stay below the target, the space from the target's bottom (plus the gap) to the
    /// working-area bottom also caps the result, less the shadow padding. For example, 200 free
    /// units leave 200 - 20 = 180.
    /// </summary>
    private double ResolvePopupMaxHeight()
    {
        Control placementTarget = _popupHost.PlacementTarget;
        bool hasUsablePlacementTarget = placementTarget is not null && IsPlacementTargetUsable(placementTarget);
        TopLevel topLevel = hasUsablePlacementTarget ? TopLevel.GetTopLevel(placementTarget) : null;
        double ownerWindowHeight = topLevel?.Bounds.Height ?? 0;
        double availableHeightBelowTarget = 0;
        // Screen coordinates are in pixels, so the working-area height is divided by the scaling;
        // for example, 1600 pixels at scale 2 gives an owner height of 800.
        if (ownerWindowHeight <= 0 && topLevel?.Screens is { } ownerScreens)
        {
            PixelPoint targetPoint = placementTarget.PointToScreen(default);
            Screen targetScreen = ownerScreens.ScreenFromPoint(targetPoint) ?? ownerScreens.Primary;
            if (targetScreen is not null)
            {
                double ownerScale = ResolveRenderScaling(topLevel);
                ownerWindowHeight = targetScreen.WorkingArea.Height / ownerScale;
            }
        }

        // The probe point is the target's bottom plus the vertical gap, the same spot the popup
        // border starts from.
        if (ShouldKeepPopupBelowPlacementTarget() && hasUsablePlacementTarget)
        {
            if (topLevel?.Screens is { } placementScreens)
            {
                PixelPoint placementBottomPoint = placementTarget.PointToScreen(
                    new Point(0, placementTarget.Bounds.Height + ResolvePopupVerticalOffset()));
                Screen placementScreen = placementScreens.ScreenFromPoint(placementBottomPoint)
                                         ?? placementScreens.Primary;
                if (placementScreen is not null)
                {
                    double placementScale = ResolveRenderScaling(topLevel);
                    availableHeightBelowTarget = Math.Max(
                        1,
                        (placementScreen.WorkingArea.Bottom - placementBottomPoint.Y) / placementScale);
                }
            }
        }

        // With neither bounds nor a screen, the 751.5 fallback gives a 375.75 maximum.
        if (ownerWindowHeight <= 0)
        {
            ownerWindowHeight = PopupDefaultHeight * 2;
        }

        // A fixed height replaces the ratio but is still capped by the space under the target
        // below.
        double maxHeight = _fixedPopupHeight ?? Math.Max(1, ownerWindowHeight * PopupMaxWindowHeightRatio);
        if (ShouldKeepPopupBelowPlacementTarget() && availableHeightBelowTarget > 0)
        {
            maxHeight = Math.Min(maxHeight, Math.Max(1, availableHeightBelowTarget - PopupShadowPadding));
        }

        return maxHeight;
    }

    /// <summary>
    /// External-input popups are always kept under their target; other popups only when
    /// KeepBelowPlacementTarget is set.
    /// </summary>
    private bool ShouldKeepPopupBelowPlacementTarget()
    {
        return _useExternalSearchInput || KeepBelowPlacementTarget;
    }

    private double ResolvePopupVerticalOffset()
    {
        if (_useSeamlessPlacementSurface)
        {
            return 0;
        }

        return PopupOffset;
    }

    /// <summary>
    /// A missing or non-positive scaling is treated as 1, so the divisions above never divide by
    /// zero or flip sign.
    /// </summary>
    private static double ResolveRenderScaling(TopLevel topLevel)
    {
        double scaling = topLevel?.RenderScaling ?? 1;
        return scaling > 0 ? scaling : 1;
    }

    /// <summary>
    /// The separate placeholder shows only for non-Search variants while the box is empty and
    /// unfocused; for the Search variant the box's own PlaceholderText is used and the TextBlock is
    /// left as it is.
    /// </summary>
    private void UpdateSearchPlaceholderVisibility()
    {
        if (_searchPlaceholder != null)
        {
            var desktopSearchBox = _searchBox as FxTextBox;
            if (desktopSearchBox is null || desktopSearchBox.Variant != FxTextBoxVariant.Search)
            {
                _searchPlaceholder.IsVisible =
                    string.IsNullOrWhiteSpace(_searchBox.Text)
                    && _searchBox.IsFocused == false;
            }
        }
    }

    /// <summary>
    /// Called by the caller as its input gains or loses focus. Gaining focus just refreshes
    /// visuals. Losing focus schedules a check after 60 ms that hides the popup only if nothing
    /// refocused in between: a blur sets the version to 5, a refocus within 60 ms makes it 6, and
    /// the pending check for 5 does nothing.
    /// </summary>
    public void HandleExternalInputFocusChanged(bool isFocused)
    {
        if (!_useExternalSearchInput)
        {
            return;
        }

        // The version is incremented for both gains and losses, so any later change invalidates an
        // earlier scheduled check.
        int currentFocusVersion = ++_externalFocusVersion;
        _isExternalInputFocused = isFocused;
        if (isFocused)
        {
            UpdateSearchVisualState();
            return;
        }

        // Posted at Background priority so pending input and focus changes run before the delayed
        // check.
        Dispatcher.UIThread.Post(async () =>
        {
            await Task.Delay(DeferredDismissDelayMilliseconds);
            if (_useExternalSearchInput
                && _popupHost.IsVisible
                && currentFocusVersion == _externalFocusVersion
                && !_isExternalInputFocused
                && !ShouldKeepExternalPopupVisible())
            {
                HideHostWindow(notifyHidden: true, reason: "external-focus-lost");
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps an external popup open while the input is focused, for 500 ms after a popup press,
    /// while the target has keyboard focus within it or the pointer, or while the pointer is over
    /// the popup.
    /// </summary>
    private bool ShouldKeepExternalPopupVisible()
    {
        if (_isExternalInputFocused)
        {
            return true;
        }

        if (Environment.TickCount64 - _lastPopupInteractionTick <= PopupInteractionKeepAliveMilliseconds)
        {
            return true;
        }

        Control target = _popupHost.PlacementTarget;
        return target is not null
               && (target.IsKeyboardFocusWithin || target.IsPointerOver)
               || _popupHost.IsPointerOver;
    }

    /// <summary>
    /// Default when the popup is hidden or the box has neither focus nor text, Typing when there is
    /// text, Awakened when the box is focused and empty. The clear button follows the same text
    /// check.
    /// </summary>
    private void UpdateSearchVisualState()
    {
        bool hasText = !string.IsNullOrWhiteSpace(_searchBox?.Text);
        bool hasFocus = _searchBox?.IsFocused == true;

        if (!_popupHost.IsVisible || (!hasFocus && !hasText))
        {
            _searchVisualState = SearchVisualState.Default;
        }
        else if (hasText)
        {
            _searchVisualState = SearchVisualState.Typing;
        }
        else
        {
            _searchVisualState = SearchVisualState.Awakened;
        }

        if (_clearButton != null)
        {
            _clearButton.IsVisible = hasText && !_useExternalSearchInput
                                     && (_searchBox is not FxTextBox desktopSearchBox
                                         || desktopSearchBox.Variant != FxTextBoxVariant.Search);
        }

        UpdateSearchChromeState(_searchBox?.IsFocused == true);
    }

    /// <summary>
    /// The Search variant draws its own frame, so the chrome becomes transparent and borderless;
    /// other variants get the active border while focused, awakened or typing.
    /// </summary>
    private void UpdateSearchChromeState(bool isFocused)
    {
        if (_searchChrome is not null)
        {
            if (_searchBox is FxTextBox desktopSearchBox && desktopSearchBox.Variant == FxTextBoxVariant.Search)
            {
                _searchChrome.Background = Brushes.Transparent;
                _searchChrome.BorderBrush = Brushes.Transparent;
                _searchChrome.BorderThickness = new Thickness(0);
                return;
            }
            string borderKey = BrushKeys.Border04;
            bool isActive = isFocused || _searchVisualState is SearchVisualState.Awakened or SearchVisualState.Typing;
            if (isActive)
            {
                borderKey = BrushKeys.BorderActive;
            }

            string backgroundKey = BrushKeys.SurfacePrimary;
            _searchChrome.BorderBrush = Themes.Brushes[borderKey];
            _searchChrome.Background = Themes.Brushes[backgroundKey];
        }
    }

    /// <summary>
    /// Tries the opacity-adjusted brush, then the fallback brush, then transparent, so a missing
    /// theme key never yields null.
    /// </summary>
    private static IBrush GetOpacityBrush(string brushKey, double opacity, string fallbackBrushKey)
    {
        string brushKeyWithOpacity = Themes.SolidColorBrushes.MakeOpacityBrushKey(brushKey, opacity);
        if (Themes.Brushes.Contains(brushKeyWithOpacity))
        {
            return Themes.Brushes[brushKeyWithOpacity];
        }

        if (Themes.Brushes.Contains(fallbackBrushKey))
        {
            return Themes.Brushes[fallbackBrushKey];
        }

        return Brushes.Transparent;
    }

    /// <summary>
    /// Ends diagnostics with the reason before hiding. The host decides whether to call the hidden
    /// handler, based on notifyHidden.
    /// </summary>
    private void HideHostWindow(bool notifyHidden, string reason = "hide-request")
    {
        EndPopupDiagnostics(reason);
        _popupHost.Hide(notifyHidden, _hiddenHandler);
    }

    /// <summary>
    /// Status text sits in its own grid row, so every change invalidates the size.
    /// </summary>
    private void UpdateStatus(string text, bool isVisible)
    {
        _statusText.Text = text;
        _statusText.IsVisible = isVisible;
        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
    }

    /// <summary>
    /// Leaves the popup open with a notice when the selection handler refuses the item, and returns
    /// focus to the box.
    /// </summary>
    private void ShowSelectionBlockedStatus()
    {
        UpdateStatus("当前面板暂不支持应用所选合约。", isVisible: true);
        FocusSearchBox();
    }

    /// <summary>
    /// Marks results as pending and shows a searching notice for non-blank keywords, then hands the
    /// keyword to the coordinator, which delivers views through ApplySearchUpdate. The diagnostic
    /// completion is counted in finally, so cancelled or failed searches are still recorded.
    /// </summary>
    private async Task QueueSearchAsync(string keyword)
    {
        string normalizedKeyword = keyword.Trim();
        // A keyword differing from the current one other than by case drops the remembered
        // selection, so the new results start on their first row.
        if (!string.Equals(normalizedKeyword, _searchCoordinator.CurrentKeyword, StringComparison.OrdinalIgnoreCase))
        {
            _selectedItemKey = null;
            _resetSelectionOnSearchResults = true;
        }

        _searchResultsPending = true;
        UpdateStatus(string.IsNullOrWhiteSpace(keyword) ? string.Empty : "正在搜索…", !string.IsNullOrWhiteSpace(keyword));
        UpdateSearchVisualState();
        PopupDiagnosticSession diagnosticSession = NotePopupDiagnosticSearchRequested();
        try
        {
            await _searchCoordinator.QueueSearchAsync(
                keyword,
                ApplySearchUpdate);
        }
        finally
        {
            NotePopupDiagnosticSearchCompleted(diagnosticSession);
        }
    }

    /// <summary>
    /// Wraps fire-and-forget work: exceptions are logged with the given context instead of escaping
    /// into an unobserved task.
    /// </summary>
    private static async Task RunKeyboardElfOperationAsync(Func<Task> action, string failureContext)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"KeyboardElf {failureContext}: {ex}");
        }
    }

    /// <summary>
    /// Rebuilds the view from the coordinator's cached results, for example after a tab change,
    /// without a new search.
    /// </summary>
    private void ApplySearchViewState()
    {
        ApplyViewState(_searchCoordinator.BuildCurrentSearchState());
    }

    /// <summary>
    /// Clears the pending flag and the searching notice before the view is applied, so the rows
    /// bound next are already navigable.
    /// </summary>
    private void ApplySearchUpdate(KeyboardElfSearchUpdate update)
    {
        _searchResultsPending = false;
        UpdateStatus(string.Empty, isVisible: false);
        // Either the coordinator or an earlier keyword change can ask for the selection reset.
        if (update.ResetSelectedItemKey || _resetSelectionOnSearchResults)
        {
            _selectedItemKey = null;
            _resetSelectionOnSearchResults = false;
        }

        ApplyViewState(update.ViewState);
    }

    /// <summary>
    /// Applies a view in a fixed order: favorite flags go onto items before rows bind, because
    /// BindRow reads IsFavorite; tabs and rows are rebuilt; scrolling resets to the top; the list
    /// or the empty state is shown; and the selection is restored after binding, because
    /// SetSelectedIndex restyles rows by index. Size and diagnostics come last.
    /// </summary>
    private void ApplyViewState(KeyboardElfViewState state)
    {
        _viewState = state;
        ApplyFavoriteState(_viewState.Items);
        _recentHeaderHost.IsVisible = _viewState.Mode == KeyboardElfViewMode.Recent && _viewState.ShowHeader;
        _recentHeaderText.Text = _viewState.HeaderText;

        // Tabs are rebuilt before the rows because the tab visibility changes the content margin.
        RebuildTabs();
        RebuildRows();
        // Every new view starts scrolled to the top, so a shorter result set never opens at a
        // stale offset.
        ResetResultScrollOffset();
        bool hasItems = _viewState.Items.Count > 0;
        _resultScrollViewer.IsVisible = hasItems;
        _emptyStateHost.IsVisible = !hasItems;
        _emptyTitleText.Text = _viewState.EmptyTitle;
        _emptySubtitleText.Text = _viewState.EmptySubtitle;
        GalvaRiaAutomation.SetControl(
            _resultScrollViewer,
            "搜索结果列表",
            $"共 {_viewState.Items.Count} 条结果，使用上下方向键选择，按 Enter 确认",
            AutomationControlType.List);
        GalvaRiaAutomation.SetContent(
            _emptyStateHost,
            string.IsNullOrWhiteSpace(_viewState.EmptyTitle) ? "没有搜索结果" : _viewState.EmptyTitle,
            _viewState.EmptySubtitle,
            AutomationControlType.Text);
        _emptySubtitleText.IsVisible = !string.IsNullOrWhiteSpace(_viewState.EmptySubtitle);
        _emptyStateIcon.IconKey = string.IsNullOrWhiteSpace(_viewState.EmptyIconKey)
            ? IconKeys.SpecialEmptyState
            : _viewState.EmptyIconKey;

        // No items means no selection; otherwise RestoreSelection finds the remembered item or
        // falls back to the first row.
        if (!hasItems)
        {
            _selectedIndex = -1;
        }
        else
        {
            RestoreSelection();
        }

        UpdateSearchVisualState();
        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
        NotePopupDiagnosticViewUpdated();
    }

    /// <summary>
    /// Sets the tab strip from ResolveRenderedTabs. Items are replaced only when the tab sequence
    /// changed, and the selection is written under _isSyncingTabs. Bringing the selected tab into
    /// view is posted to the Loaded pass, after layout, and done only if the popup is still visible
    /// and the same tab is still selected.
    /// </summary>
    private void RebuildTabs()
    {
        if (_tabStrip == null)
        {
            return;
        }

        IReadOnlyList<KeyboardElfTabKind> renderedTabs = ResolveRenderedTabs();
        // Compares element by element, so a new list with the same tabs in the same order keeps
        // the existing items.
        bool tabsChanged = !_renderedTabs.SequenceEqual(renderedTabs);
        _renderedTabs = renderedTabs;
        bool visible = renderedTabs.Count > 0;
        int selectedIndex = _viewState.SelectedTab.HasValue ? FindTabIndex(_viewState.SelectedTab.Value) : -1;

        bool selectedIndexChanged = _tabStrip.SelectedIndex != selectedIndex;

        _isSyncingTabs = true;
        try
        {
            if (tabsChanged)
            {
                _tabStrip.ItemsSource = renderedTabs.Select(KeyboardElfPresentation.GetTabText).ToArray();
            }
            _tabStrip.SelectedIndex = selectedIndex;

            if (visible)
            {
                string currentTabText = _viewState.SelectedTab.HasValue
                    ? KeyboardElfPresentation.GetTabText(_viewState.SelectedTab.Value)
                    : "无";
                GalvaRiaAutomation.SetControl(
                    _tabStrip,
                    "结果分类",
                    $"共 {renderedTabs.Count} 个分类，当前 {currentTabText}，可横向滚动或按 Tab 切换",
                    AutomationControlType.Tab);
            }
        }
        finally
        {
            _isSyncingTabs = false;
        }

        _tabScrollViewer.IsVisible = visible;
        _contentGrid.Margin = visible ? ResultContentMarginWithTabs : ResultContentMarginWithoutTabs;

        // Scrolls only when something actually changed, so unchanged rebuilds leave a
        // user-scrolled tab strip alone.
        if (selectedIndex >= 0 && (tabsChanged || selectedIndexChanged))
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_popupHost.IsVisible && _tabStrip.SelectedIndex == selectedIndex)
                {
                    _tabStrip.SelectedItemAnchor?.BringIntoView();
                }
            }, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Only a results view has tabs. It shows the view's own tab list when ShowTabs is set;
    /// otherwise a single selected tab appears alone when ShowResultTabsWhenSingleCategory is on or
    /// the tab is Securities or ForeignExchange. A single Futures tab, for example, stays hidden
    /// unless the flag is set.
    /// </summary>
    private IReadOnlyList<KeyboardElfTabKind> ResolveRenderedTabs()
    {
        if (_viewState.Mode != KeyboardElfViewMode.Results)
        {
            return Array.Empty<KeyboardElfTabKind>();
        }

        if (_viewState.ShowTabs)
        {
            return _viewState.Tabs;
        }

        // Single-category tabs are display only: SelectTab ignores them because ShowTabs is false.
        if (_viewState.SelectedTab is { } selectedTab && (ShowResultTabsWhenSingleCategory ||
                                                          selectedTab is KeyboardElfTabKind.Securities or KeyboardElfTabKind.ForeignExchange))
        {
            return [selectedTab];
        }

        return Array.Empty<KeyboardElfTabKind>();
    }

    /// <summary>
    /// Reacts only to user changes; a changing index outside the rendered range is ignored.
    /// </summary>
    private void OnTabStripSelectionChanged(object sender, EventArgs e)
    {
        if (_isSyncingTabs)
        {
            return;
        }

        int selectedIndex = _tabStrip.SelectedIndex;
        if (selectedIndex < 0 || selectedIndex >= _renderedTabs.Count)
        {
            return;
        }

        SelectTab(_renderedTabs[selectedIndex]);
    }

    /// <summary>
    /// After a tab click in external mode, focus goes back to the caller's input once input has
    /// been processed, as long as the same target is still placed, attached and the application is
    /// active.
    /// </summary>
    private void OnTabStripItemInvoked(object sender, EventArgs e)
    {
        if (!_useExternalSearchInput
            || _popupHost.PlacementTarget is not { } placementTarget)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_popupHost.IsVisible
                && ReferenceEquals(_popupHost.PlacementTarget, placementTarget)
                && IsPlacementTargetUsable(placementTarget)
                && GalvaRiaWindow.IsApplicationActive())
            {
                ResolveExternalInputFocusTarget(placementTarget).Focus();
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Changes the category only in a results view that shows real tabs. Clearing the remembered
    /// key makes the new tab start on its first row, and the view is rebuilt from the cache rather
    /// than by a new search.
    /// </summary>
    private void SelectTab(KeyboardElfTabKind tabKind)
    {
        if (_viewState.Mode == KeyboardElfViewMode.Results && _viewState.ShowTabs)
        {
            _searchCoordinator.PreferredSearchTab = tabKind;
            _selectedItemKey = null;
            ApplySearchViewState();
            FocusSearchBox();
        }
    }

    /// <summary>
    /// Steps through the rendered tabs and wraps around: with 3 tabs and the current one at 0,
    /// delta -1 gives (0 - 1 + 3) % 3 = 2. A selected tab that is missing from the list counts as
    /// index 0.
    /// </summary>
    private void CycleTabSelection(int delta)
    {
        if (_viewState.Mode != KeyboardElfViewMode.Results || _renderedTabs.Count == 0)
        {
            return;
        }

        int currentIndex = _viewState.SelectedTab is { } selectedTab
            ? FindTabIndex(selectedTab)
            : 0;
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        int nextIndex = (currentIndex + delta + _renderedTabs.Count) % _renderedTabs.Count;
        SelectTab(_renderedTabs[nextIndex]);
    }

    /// <summary>
    /// Reuses pooled rows by index and creates them only when the view has more items than ever
    /// before; surplus rows are reset and hidden, not removed, so the pool never shrinks.
    /// </summary>
    private void RebuildRows()
    {
        for (int index = 0; index < _viewState.Items.Count; index++)
        {
            KeyboardElfItem item = _viewState.Items[index];
            Border row;
            if (index < _resultRows.Count)
            {
                row = _resultRows[index];
            }
            else
            {
                row = CreateRow();
                _resultRows.Add(row);
                _resultHost.Children.Add(row);
            }

            BindRow(row, item, index);
        }

        for (int index = _viewState.Items.Count; index < _resultRows.Count; index++)
        {
            ResetRow(_resultRows[index]);
        }
    }

    private void ResetResultScrollOffset()
    {
        _resultScrollViewer.Offset = default;
    }

    /// <summary>
    /// A row is a grid of a content panel (name plus tags) and a trailing panel (optional star host
    /// plus delete button). The controls are kept in a ResultRowState stored in the Border's Tag.
    /// </summary>
    private Border CreateRow()
    {
        Grid rowGrid = CreateResultRowGrid();

        FxTextBlock nameBlock = CreateResultNameBlock();

        StackPanel tagPanel = CreateResultTagPanel();

        StackPanel contentPanel = CreateResultContentPanel(nameBlock, tagPanel);
        rowGrid.Children.Add(contentPanel);

        // The star and its hit host exist only if favorites were enabled when the row was created;
        // the delete button is always created and hidden per binding.
        FxButton favoriteButton = _showFavoriteButton ? CreateFavoriteButton() : null;
        Control favoriteHitHost = favoriteButton is not null ? CreateFavoriteHitHost(favoriteButton) : null;
        FxButton deleteButton = CreateHistoryDeleteButton();
        StackPanel trailingPanel = CreateResultTrailingPanel(favoriteHitHost, deleteButton);
        rowGrid.Children.Add(trailingPanel);

        var rowState = new ResultRowState
        {
            NameBlock = nameBlock,
            TagPanel = tagPanel,
            TrailingPanel = trailingPanel,
            FavoriteButton = favoriteButton,
            FavoriteHitHost = favoriteHitHost,
            DeleteButton = deleteButton,
        };

        Border border = CreateResultRowBorder(rowGrid, rowState);

        WireResultRowHoverHandlers(border, trailingPanel, deleteButton, favoriteHitHost, rowState);

        return border;
    }

    /// <summary>
    /// A favorite row reserves a fixed 36-wide trailing column; without favorites the single star
    /// column holds both panels.
    /// </summary>
    private Grid CreateResultRowGrid()
    {
        return new FxGrid
        {
            ColumnDefinitions = _showFavoriteButton
                ? new ColumnDefinitions($"*,{ResultIconSlotWidth}")
                : new ColumnDefinitions("*"),
            ColumnSpacing = 8,
            Background = Brushes.Transparent,
        };
    }

    /// <summary>
    /// The initial MaxWidth assumes no tags; RefreshResultRowLayout recalculates it once the tags
    /// are known.
    /// </summary>
    private FxTextBlock CreateResultNameBlock()
    {
        return new FxTextBlock
        {
            Variant = FxTextBlockVariant.Description,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = ResolveResultNameMaxWidth(),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
    }

    private static StackPanel CreateResultTagPanel()
    {
        return new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
        };
    }

    /// <summary>
    /// Name and tags sit side by side 2 apart; MeasureResultTagWidth adds the same 2 when reserving
    /// tag space.
    /// </summary>
    private static StackPanel CreateResultContentPanel(FxTextBlock nameBlock, StackPanel tagPanel)
    {
        var contentPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
        };
        contentPanel.Children.Add(nameBlock);
        contentPanel.Children.Add(tagPanel);
        return contentPanel;
    }

    /// <summary>
    /// Always placed in column 1; when the grid has only one column, the panel ends up in the
    /// single column.
    /// </summary>
    private static StackPanel CreateResultTrailingPanel(Control favoriteHitHost, FxButton deleteButton)
    {
        var trailingPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
        };
        if (favoriteHitHost is not null)
        {
            trailingPanel.Children.Add(favoriteHitHost);
        }
        trailingPanel.Children.Add(deleteButton);
        Grid.SetColumn(trailingPanel, 1);
        return trailingPanel;
    }

    /// <summary>
    /// The Tag carries the row state; TryGetRowState and the pointer handlers find a row by walking
    /// up to this Border.
    /// </summary>
    private Border CreateResultRowBorder(Grid rowGrid, ResultRowState rowState)
    {
        var border = new FxBorder
        {
            MinHeight = RowHeight,
            Padding = new Thickness(_resultRowHorizontalInset, ResultRowVerticalInset, _resultRowHorizontalInset, ResultRowVerticalInset),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent,
            Child = rowGrid,
            CornerRadius = new CornerRadius(0),
            Tag = rowState,
        };
        GalvaRiaAutomation.SetControl(border, "搜索结果", "合约搜索结果行", AutomationControlType.ListItem);
        return border;
    }

    /// <summary>
    /// Entering the row, the trailing panel, the delete button or the star host marks the row as
    /// hovered. Leaving any of them clears the hover only if none of the row, trailing panel or
    /// delete button still has the pointer, so moving between them does not flicker.
    /// </summary>
    private void WireResultRowHoverHandlers(
        Border border,
        StackPanel trailingPanel,
        FxButton deleteButton,
        Control favoriteHitHost,
        ResultRowState rowState)
    {
        border.PointerEntered += (_, _) => SetResultRowHover(rowState, deleteButton);
        border.PointerExited += (_, _) => ClearResultRowHover(border, trailingPanel, deleteButton, rowState);
        trailingPanel.PointerEntered += (_, _) => SetResultRowHover(rowState, deleteButton);
        trailingPanel.PointerExited += (_, _) => ClearResultRowHover(border, trailingPanel, deleteButton, rowState);
        deleteButton.PointerEntered += (_, _) => SetResultRowHover(rowState, deleteButton);
        deleteButton.PointerExited += (_, _) => ClearResultRowHover(border, trailingPanel, deleteButton, rowState);

        if (favoriteHitHost is not null)
        {
            favoriteHitHost.PointerEntered += (_, _) => SetResultRowHover(rowState, deleteButton);
            favoriteHitHost.PointerExited += (_, _) => ClearResultRowHover(border, trailingPanel, deleteButton, rowState);
        }
    }

    /// <summary>
    /// True when the press came from the star, its hit host or the delete button, found by walking
    /// up the visual parents.
    /// </summary>
    private static bool IsResultRowActionSource(Visual source, ResultRowState rowState)
    {
        for (Visual current = source; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, rowState.FavoriteButton)
                || ReferenceEquals(current, rowState.FavoriteHitHost)
                || ReferenceEquals(current, rowState.DeleteButton))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recycled rows (index -1) are ignored, and the hovered index is cleared only if it still
    /// points at this row, so a hover that already moved elsewhere is kept.
    /// </summary>
    private void ClearResultRowHover(
        Border border,
        StackPanel trailingPanel,
        FxButton deleteButton,
        ResultRowState rowState)
    {
        if (rowState.CurrentIndex < 0)
        {
            return;
        }

        if (ShouldKeepResultRowHover(border, trailingPanel, deleteButton))
        {
            return;
        }

        if (_hoveredIndex == rowState.CurrentIndex)
        {
            _hoveredIndex = -1;
        }

        SetHistoryDeleteButtonState(deleteButton, false);
        UpdateRowVisualState(rowState.CurrentIndex);
    }

    /// <summary>
    /// Hovering reveals the history delete button by making it opaque and restyles the row.
    /// </summary>
    private void SetResultRowHover(ResultRowState rowState, FxButton deleteButton)
    {
        if (rowState.CurrentIndex < 0)
        {
            return;
        }

        _hoveredIndex = rowState.CurrentIndex;
        SetHistoryDeleteButtonState(deleteButton, true);
        UpdateRowVisualState(rowState.CurrentIndex);
    }

    /// <summary>
    /// The favorite hit host is not part of this check.
    /// </summary>
    private static bool ShouldKeepResultRowHover(
        Border border,
        StackPanel trailingPanel,
        FxButton deleteButton)
    {
        return border.IsPointerOver || trailingPanel.IsPointerOver || deleteButton.IsPointerOver;
    }

    /// <summary>
    /// Binds an item to a pooled row. The name is highlighted against the current keyword; tags are
    /// rebuilt from scratch before the layout is refreshed, because the name width depends on the
    /// tag width. The star shows only for security candidates and the delete button only in Recent
    /// mode when history deletion is enabled; the trailing panel hides when neither is visible.
    /// </summary>
    private void BindRow(Border row, KeyboardElfItem item, int index)
    {
        if (row.Tag is not ResultRowState rowState)
        {
            return;
        }

        row.IsVisible = true;
        rowState.CurrentIndex = index;
        rowState.Item = item;

        string primaryText = GetResultPrimaryDisplayText(item);
        rowState.NameBlock.IsVisible = !string.IsNullOrWhiteSpace(primaryText);
        ConfigureHighlightedRuns(rowState.NameBlock, primaryText, _searchCoordinator.CurrentKeyword);
        // Tags are cleared on every bind, so a reused row never keeps tags from its previous item.
        rowState.TagPanel.Children.Clear();
        if (ShouldShowTypeTag(item))
        {
            rowState.TagPanel.Children.Add(CreateTypeTag(item));
        }

        if (!string.IsNullOrWhiteSpace(item.AuxiliaryTagText))
        {
            rowState.TagPanel.Children.Add(CreateAuxiliaryTag(item.AuxiliaryTagText));
        }

        // Must follow the tag rebuild; the name's maximum width subtracts the measured tag width.
        RefreshResultRowLayout(rowState);

        if (rowState.FavoriteButton is not null)
        {
            rowState.FavoriteButton.IsVisible = _showFavoriteButton
                                                && item.Kind == KeyboardElfCandidateKind.Security;
            SetFavoriteButtonState(rowState.FavoriteButton, item.IsFavorite);
        }
        if (rowState.FavoriteHitHost is not null)
        {
            rowState.FavoriteHitHost.IsVisible = _showFavoriteButton
                                                 && item.Kind == KeyboardElfCandidateKind.Security;
        }

        // Deleting from history makes sense only for the recent-search list.
        bool showDeleteButton = _viewState.Mode == KeyboardElfViewMode.Recent;
        if (rowState.DeleteButton is not null)
        {
            rowState.DeleteButton.IsVisible = showDeleteButton && _showHistoryDeleteButton;
            SetHistoryDeleteButtonState(rowState.DeleteButton, false);
            GalvaRiaAutomation.SetControl(
                rowState.DeleteButton,
                $"删除历史记录 {BuildResultAutomationLabel(item)}",
                "从最近搜索中移除该合约",
                AutomationControlType.Button);
        }

        // Hides the whole trailing panel when it would be empty, so the name can use the space.
        rowState.TrailingPanel.IsVisible = rowState.FavoriteButton?.IsVisible == true
                                           || rowState.DeleteButton?.IsVisible == true;
        UpdateResultRowAutomation(row, rowState, isSelected: index == _selectedIndex);
        UpdateRowVisualState(index);
    }

    /// <summary>
    /// Hides a surplus row and clears its binding, text, tags and buttons, so a later bind or
    /// diagnostic never sees the previous item; automation for the row is removed.
    /// </summary>
    private static void ResetRow(Border row)
    {
        row.IsVisible = false;
        GalvaRiaAutomation.SetRaw(row);
        if (row.Tag is not ResultRowState rowState)
        {
            return;
        }

        rowState.CurrentIndex = -1;
        rowState.Item = null;
        rowState.NameBlock.Text = string.Empty;
        rowState.NameBlock.Width = double.NaN;
        rowState.NameBlock.Inlines?.Clear();
        rowState.TagPanel.Children.Clear();
        if (rowState.FavoriteButton is not null)
        {
            rowState.FavoriteButton.IsVisible = false;
        }
        if (rowState.FavoriteHitHost is not null)
        {
            rowState.FavoriteHitHost.IsVisible = false;
        }
        if (rowState.DeleteButton is not null)
        {
            rowState.DeleteButton.IsVisible = false;
            SetHistoryDeleteButtonState(rowState.DeleteButton, false);
        }
    }

    /// <summary>
    /// Splits the text into runs, with every case-insensitive match of the keyword in the brand
    /// color at medium weight. For "abcab" with keyword "AB", matches at 0 and 3 give runs "ab",
    /// "c", "ab", keeping the original casing. The search resumes after each match, so matches
    /// never overlap; a blank keyword gives a single plain run.
    /// </summary>
    private void ConfigureHighlightedRuns(
        TextBlock titleBlock,
        string text,
        string keyword,
        string defaultBrushKey = BrushKeys.TextSecondary)
    {
        titleBlock.Inlines?.Clear();
        if (string.IsNullOrWhiteSpace(text))
        {
            titleBlock.Text = string.Empty;
            return;
        }

        titleBlock.Text = string.Empty;

        // Plain Text is emptied first, so only the runs added below are shown.
        int matchIndex = string.IsNullOrWhiteSpace(keyword)
            ? -1
            : text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
        if (matchIndex < 0)
        {
            titleBlock.Inlines?.Add(new Run(text)
            {
                Foreground = Themes.Brushes[defaultBrushKey],
            });
            return;
        }

        // currentIndex marks the end of the last run written; the plain run between matches covers
        // currentIndex up to matchIndex.
        int currentIndex = 0;
        while (matchIndex >= 0)
        {
            if (matchIndex > currentIndex)
            {
                titleBlock.Inlines?.Add(new Run(text[currentIndex..matchIndex])
                {
                    Foreground = Themes.Brushes[defaultBrushKey],
                });
            }

            titleBlock.Inlines?.Add(new Run(text.Substring(matchIndex, keyword.Length))
            {
                Foreground = Themes.Brushes[BrushKeys.TextBrand],
                FontWeight = FontWeight.Medium,
            });

            currentIndex = matchIndex + keyword.Length;
            matchIndex = text.IndexOf(keyword, currentIndex, StringComparison.OrdinalIgnoreCase);
        }

        if (currentIndex < text.Length)
        {
            titleBlock.Inlines?.Add(new Run(text[currentIndex..])
            {
                Foreground = Themes.Brushes[defaultBrushKey],
            });
        }
    }

    /// <summary>
    /// A null item or null text gives an empty string, which BindRow and RefreshResultRowLayout
    /// treat as "no name".
    /// </summary>
    private static string GetResultPrimaryDisplayText(KeyboardElfItem item)
    {
        return item?.PrimaryText?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Announces the 1-based position, for example "第 3 条结果" for index 2, and adds the selected
    /// prefix only for the selected row; unbound rows lose their automation entry.
    /// </summary>
    private static void UpdateResultRowAutomation(Border row, ResultRowState rowState, bool isSelected)
    {
        if (rowState.Item is null || rowState.CurrentIndex < 0)
        {
            GalvaRiaAutomation.SetRaw(row);
            return;
        }

        string selectionText = isSelected ? "当前选中，" : string.Empty;
        GalvaRiaAutomation.SetControl(
            row,
            $"第 {rowState.CurrentIndex + 1} 条结果，{BuildResultAutomationLabel(rowState.Item)}",
            selectionText + "按 Enter 确认该合约",
            AutomationControlType.ListItem);
    }

    /// <summary>
    /// Joins code, name (only if it differs from the code), category text and a main-contract
    /// marker with Chinese commas; an item with none of these gets the generic "合约".
    /// </summary>
    private static string BuildResultAutomationLabel(KeyboardElfItem item)
    {
        string codeText = item.CodeText?.Trim() ?? string.Empty;
        string primaryText = item.PrimaryText?.Trim() ?? string.Empty;
        string categoryText = KeyboardElfPresentation.GetTabText(item.Category);
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(codeText))
        {
            parts.Add(codeText);
        }

        if (!string.IsNullOrWhiteSpace(primaryText) && !string.Equals(primaryText, codeText, StringComparison.Ordinal))
        {
            parts.Add(primaryText);
        }

        if (!string.IsNullOrWhiteSpace(categoryText))
        {
            parts.Add(categoryText);
        }

        if (item.IsMainContract)
        {
            parts.Add("主力");
        }

        return parts.Count == 0 ? "合约" : string.Join("，", parts);
    }
    private double ResolveResultNameMaxWidth()
    {
        return ResolveResultNameMaxWidth(0);
    }

    /// <summary>
    /// Computes the name's maximum width from the row width less the trailing reserve and the tag
    /// width. At the default width with a star and 40 of tags this is 254 - 96 - 40 = 118, also
    /// under the 158 cap. With a matched 300-wide target it is 300 - 96 - 40 = 164 with no cap. The
    /// result never drops below 48.
    /// </summary>
    private double ResolveResultNameMaxWidth(double reservedTagWidth)
    {
        double renderWidth = MatchPlacementTargetWidth ? ResolvePopupWidth() : PopupWidth;
        double reservedWidth = _showFavoriteButton
            ? MatchedWidthNameReserveWithFavorite
            : MatchedWidthNameReserveWithoutFavorite;
        double matchedWidthMaxWidth = renderWidth - reservedWidth - reservedTagWidth;
        if (!MatchPlacementTargetWidth)
        {
            matchedWidthMaxWidth = Math.Min(
                matchedWidthMaxWidth,
                _showFavoriteButton ? ResultNameMaxWidthWithFavorite : ResultNameMaxWidthWithoutFavorite);
        }
        return Math.Max(MatchedWidthMinimumNameWidth, matchedWidthMaxWidth);
    }
    /// <summary>
    /// Measures the name at unlimited width, then sets Width to the rounded result clamped to the
    /// maximum: short names take exactly their width so the tags follow them closely, and long
    /// names are cut with an ellipsis. An empty name gets width 0. It runs on every bind and
    /// restyle because font weight changes the width.
    /// </summary>
    private void RefreshResultRowLayout(ResultRowState rowState)
    {
        double tagWidth = MeasureResultTagWidth(rowState.TagPanel);
        double maxWidth = ResolveResultNameMaxWidth(tagWidth);
        FxTextBlock nameBlock = rowState.NameBlock;
        nameBlock.MaxWidth = maxWidth;

        if (string.IsNullOrWhiteSpace(GetResultPrimaryDisplayText(rowState.Item)))
        {
            nameBlock.Width = 0;
            return;
        }

        nameBlock.Width = double.NaN;
        nameBlock.MaxWidth = double.PositiveInfinity;
        // MaxWidth is lifted before measuring, so DesiredSize reports the untrimmed width and not
        // the previous cap.
        nameBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        double desiredWidth = Math.Ceiling(nameBlock.DesiredSize.Width);
        nameBlock.MaxWidth = maxWidth;
        nameBlock.Width = Math.Clamp(desiredWidth, 0, maxWidth);
    }

    /// <summary>
    /// Empty panels reserve nothing; otherwise the rounded width plus 2, matching the content
    /// panel's 2-unit spacing.
    /// </summary>
    private static double MeasureResultTagWidth(StackPanel tagPanel)
    {
        if (tagPanel.Children.Count == 0)
        {
            return 0;
        }

        tagPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(tagPanel.DesiredSize.Width) + 2;
    }

    /// <summary>
    /// The category picks the tag palette; any category not listed gets a tertiary foreground with
    /// a 5 % opacity background from the opacity overload.
    /// </summary>
    private FxTag CreateTypeTag(KeyboardElfItem item)
    {
        string tagText = item.TypeTagText;
        double width = MeasureTagWidth(tagText, 24);
        return item.Category switch
        {
            KeyboardElfTabKind.Futures => CreateTag(
                tagText,
                width,
                BrushKeys.Yellow1,
                BrushKeys.Yellow7,
                BrushKeys.Yellow10,
                FontWeight.Normal),
            KeyboardElfTabKind.Options => CreateTag(
                tagText,
                width,
                BrushKeys.Red1,
                BrushKeys.Red7,
                BrushKeys.Red10,
                FontWeight.Normal),
            KeyboardElfTabKind.Arbitrage => CreateTag(
                tagText,
                width,
                BrushKeys.BrandBlue1,
                BrushKeys.BrandBlue7,
                BrushKeys.BrandBlue10,
                FontWeight.Normal),
            KeyboardElfTabKind.Overseas => CreateTag(
                tagText,
                width,
                BrushKeys.Green1,
                BrushKeys.Green7,
                BrushKeys.Green10,
                FontWeight.Normal),
            KeyboardElfTabKind.ForeignExchange => CreateTag(
                tagText,
                width,
                BrushKeys.Cyan1,
                BrushKeys.Cyan7,
                BrushKeys.Cyan10,
                FontWeight.Normal),
            KeyboardElfTabKind.Securities => CreateTag(
                tagText,
                width,
                BrushKeys.Purple1,
                BrushKeys.Purple7,
                BrushKeys.Purple10,
                FontWeight.Normal),
            _ => CreateTag(
                tagText,
                width,
                BrushKeys.TextTertiary,
                BrushKeys.TextTertiary,
                0.05,
                FontWeight.Normal),
        };
    }

    /// <summary>
    /// Auxiliary tags always use the blue palette and a minimum width of 18.
    /// </summary>
    private FxTag CreateAuxiliaryTag(string text)
    {
        return CreateTag(
            text,
            MeasureTagWidth(text, 18),
            BrushKeys.BrandBlue1,
            BrushKeys.BrandBlue7,
            BrushKeys.BrandBlue10,
            FontWeight.Normal);
    }

    /// <summary>
    /// Estimates 10 units per character plus 8 and uses that only as MinWidth: a two-character type
    /// tag gets max(24, 28) = 28, and longer content can still grow the tag.
    /// </summary>
    private static double MeasureTagWidth(string text, double minWidth)
    {
        return Math.Max(minWidth, (text?.Length ?? 0) * 10 + 8);
    }

    /// <summary>
    /// Overload that derives the background from the border key at the given opacity, falling back
    /// to the primary surface.
    /// </summary>
    private FxTag CreateTag(
        string text,
        double width,
        string foregroundBrushKey,
        string borderBrushKey,
        double opacity,
        FontWeight fontWeight)
    {
        var tag = new FxTag
        {
            Variant = FxTagVariant.Label12,
            Content = text,
            MinWidth = width,
            FontWeight = fontWeight,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        tag.SetForegroundKey(foregroundBrushKey);
        tag.SetBorderBrushKey(borderBrushKey);
        tag.Background = GetOpacityBrush(borderBrushKey, opacity, BrushKeys.SurfacePrimary);
        return tag;
    }

    /// <summary>
    /// Overload that binds the background to a theme key directly.
    /// </summary>
    private FxTag CreateTag(
        string text,
        double width,
        string foregroundBrushKey,
        string borderBrushKey,
        string backgroundBrushKey,
        FontWeight fontWeight)
    {
        var tag = new FxTag
        {
            Variant = FxTagVariant.Label12,
            Content = text,
            MinWidth = width,
            FontWeight = fontWeight,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        tag.SetForegroundKey(foregroundBrushKey);
        tag.SetBorderBrushKey(borderBrushKey);
        tag.SetBackgroundKey(backgroundBrushKey);
        return tag;
    }

    /// <summary>
    /// Transparent in every state, so only the star icon changes. It is not focusable, so clicking
    /// it leaves focus in the search box. The press is marked handled so it goes no further, and
    /// the toggle happens on Click.
    /// </summary>
    private FxButton CreateFavoriteButton()
    {
        var button = new FxButton
        {
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20,
            Padding = new Thickness(2),
            Variant = GalvaRiaButtonVariant.Icon,
            BorderThickness = new Thickness(0),
            NormalBackground = Brushes.Transparent,
            HoverBackground = Brushes.Transparent,
            PressedBackground = Brushes.Transparent,
            NormalBorderBrush = Brushes.Transparent,
            HoverBorderBrush = Brushes.Transparent,
            PressedBorderBrush = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsTabStop = false,
            Focusable = false,
            IconKey = IconKeys.CommonStar,
            IconFillColorKey = FavoriteIconFillColorKey,
        };

        // A press marks the row as hovered so it stays highlighted while the click completes.
        button.PointerPressed += (_, e) =>
        {
            ResultRowState rowState = TryGetRowState(button);
            if (rowState is { CurrentIndex: >= 0 })
            {
                _hoveredIndex = rowState.CurrentIndex;
                UpdateRowVisualState(rowState.CurrentIndex);
            }

            e.Handled = true;
        };
        // The toggle runs through RunKeyboardElfOperationAsync, which logs any exception.
        button.Click += (_, _) =>
        {
            ResultRowState rowState = TryGetRowState(button);
            if (rowState is { CurrentIndex: >= 0 } && rowState.Item is not null)
            {
                _ = RunKeyboardElfOperationAsync(() => ToggleFavoriteAsync(rowState.Item, rowState.CurrentIndex), "更新自选失败");
            }
        };
        return button;
    }

    /// <summary>
    /// Widens the star's clickable area to the full 36-unit slot; the negative vertical margin
    /// stretches it through the row's vertical padding. A press on the star itself is handled by
    /// the star and toggles through Click, so this handler toggles only for presses elsewhere in
    /// the slot.
    /// </summary>
    private Control CreateFavoriteHitHost(FxButton favoriteButton)
    {
        var host = new FxGrid
        {
            Width = ResultIconSlotWidth,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, -ResultRowVerticalInset, 0, -ResultRowVerticalInset),
            Background = Brushes.Transparent,
        };
        favoriteButton.HorizontalAlignment = HorizontalAlignment.Right;
        host.Children.Add(favoriteButton);
        // Unlike the star, this toggles on press, not on click.
        host.PointerPressed += (_, e) =>
        {
            ResultRowState rowState = TryGetRowState(host);
            if (rowState is { CurrentIndex: >= 0 }
                && rowState.Item is not null)
            {
                _hoveredIndex = rowState.CurrentIndex;
                UpdateRowVisualState(rowState.CurrentIndex);
                _ = RunKeyboardElfOperationAsync(
                    () => ToggleFavoriteAsync(rowState.Item, rowState.CurrentIndex),
                    "更新自选失败");
            }

            e.Handled = true;
        };
        return host;
    }

    /// <summary>
    /// Updates icon, color, tooltip and automation name from one flag; the name uses the bound
    /// row's item, or "当前合约" when the button is not in a bound row.
    /// </summary>
    private static void SetFavoriteButtonState(FxButton button, bool isFavorite)
    {
        button.IconKey = isFavorite ? IconKeys.FillStar : IconKeys.CommonStar;
        button.IconFillColorKey = isFavorite ? FavoriteActiveIconFillColorKey : FavoriteIconFillColorKey;
        ToolTip.SetTip(button, isFavorite ? "删除自选" : "添加自选");
        string contractLabel = TryGetRowState(button)?.Item is { } item
            ? BuildResultAutomationLabel(item)
            : "当前合约";
        GalvaRiaAutomation.SetControl(
            button,
            isFavorite ? "取消收藏 " + contractLabel : "收藏 " + contractLabel,
            isFavorite ? "从自选列表移除该合约" : "加入自选列表",
            AutomationControlType.Button);
    }

    /// <summary>
    /// Returns null for an index outside the pool or a row built without a star.
    /// </summary>
    private FxButton TryGetFavoriteButton(int index)
    {
        return index >= 0 && index < _resultRows.Count && _resultRows[index].Tag is ResultRowState rowState
            ? rowState.FavoriteButton
            : null;
    }

    /// <summary>
    /// Keys compare normalized items, so different item instances of one contract share a favorite
    /// key.
    /// </summary>
    private static string BuildFavoriteItemKey(KeyboardElfItem item)
    {
        return KeyboardElfPresentation.BuildItemKey(KeyboardElfPresentation.Normalize(item));

    }

    /// <summary>
    /// The flag is the state before the toggle: a current favorite is removed, anything else is
    /// added to the stock watch list.
    /// </summary>
    private static Task<WatchListMutationResult> CommitFavoriteMutationAsync(
        IWatchListService watchListService,
        Model.Security security,
        bool isFavorite)
    {
        return isFavorite
            ? watchListService.RemoveAsync(security)
            : watchListService.AddAsync(security, WatchListType.StockWatchList);
    }

    /// <summary>
    /// Records the new state as an override and writes it into both caches at once, so the next
    /// refresh keeps it even before the grids or the service report it.
    /// </summary>
    private void ApplyFavoriteCacheMutation(string key, bool isFavorite)
    {
        _favoriteStateOverrides[key] = isFavorite;
        if (isFavorite)
        {
            _serviceFavoriteKeys.Add(key);
            _favoriteKeys.Add(key);
            return;
        }

        _serviceFavoriteKeys.Remove(key);
        _favoriteKeys.Remove(key);
    }

    /// <summary>
    /// Returns the stars to a given state; used to roll back after a failed or refused toggle.
    /// </summary>
    private void SetFavoriteVisualState(string key, bool isFavorite, FxButton sourceButton)
    {
        if (sourceButton is not null)
        {
            SetFavoriteButtonState(sourceButton, isFavorite);
        }

        if (!string.IsNullOrWhiteSpace(key))
        {
            SetFavoriteStateByKey(key, isFavorite, sourceButton);
        }
    }

    /// <summary>
    /// Updates every visible item and every row star that shares the key, so the same contract
    /// listed twice stays consistent.
    /// </summary>
    private void SetFavoriteStateByKey(string key, bool isFavorite, FxButton sourceButton)
    {
        foreach (KeyboardElfItem visibleItem in _viewState.Items.Where(visibleItem => BuildFavoriteItemKey(visibleItem) == key))
        {
            visibleItem.IsFavorite = isFavorite;
        }

        foreach (Border row in _resultRows)
        {
            if (row.Tag is ResultRowState rowState
                && rowState.Item is not null
                && rowState.FavoriteButton is not null
                && BuildFavoriteItemKey(rowState.Item) == key)
            {
                SetFavoriteButtonState(rowState.FavoriteButton, isFavorite);
            }
        }

        if (sourceButton is not null)
        {
            SetFavoriteButtonState(sourceButton, isFavorite);
        }
    }

    /// <summary>
    /// A blank key never matches anything.
    /// </summary>
    private int FindVisibleItemIndexByKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return -1;
        }

        return FindItemIndex(currentItem => BuildFavoriteItemKey(currentItem) == key);
    }

    /// <summary>
    /// Starts fully transparent and is revealed by hover through its opacity. It stays
    /// hit-testable, so Click checks the opacity and ignores presses on an invisible button.
    /// </summary>
    private FxButton CreateHistoryDeleteButton()
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            Size = GalvaRiaControlSize.Small,
            Width = 16,
            Height = 16,
            MinWidth = 16,
            MinHeight = 16,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            NormalBackground = Brushes.Transparent,
            HoverBackground = Brushes.Transparent,
            NormalBorderBrush = Brushes.Transparent,
            HoverBorderBrush = Brushes.Transparent,
            Foreground = Themes.Brushes[BrushKeys.TextTertiary],
            Opacity = 0,
            IsTabStop = false,
            Content = new FxBorder
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Background = GetOpacityBrush(BrushKeys.TextPrimary, 0.08, BrushKeys.SurfacePrimary),
                Child = new GalvaRiaIcon(
                    IconKeys.CommonClose,
                    BrushKeys.IconSecondary,
                    BrushKeys.IconPrimary)
                {
                    Width = 12,
                    Height = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // Clicks on a button that is not visible (opacity 0) are dropped, so a history row can be
        // deleted only after hovering it.
        button.Click += (_, _) =>
        {
            if (button.Opacity <= 0)
            {
                return;
            }

            ResultRowState rowState = TryGetRowState(button);
            if (rowState is not null && rowState.Item is not null)
            {
                _ = RunKeyboardElfOperationAsync(() => RemoveHistoryItemAsync(rowState.Item), "删除历史记录失败");
            }
        };
        // Marks the press handled so it goes no further; the row's tunnel handler already skips
        // action controls.
        button.PointerPressed += (_, e) => e.Handled = true;
        return button;
    }

    /// <summary>
    /// Writes opacity only when it differs by 0.001 or more, which avoids needless invalidation
    /// when hover events repeat.
    /// </summary>
    private static void SetHistoryDeleteButtonState(FxButton button, bool isVisible)
    {
        double targetOpacity = isVisible ? 1 : 0;
        if (Math.Abs(button.Opacity - targetOpacity) >= 0.001)
        {
            button.Opacity = targetOpacity;
        }
    }

    /// <summary>
    /// After a deletion the current keyword is searched again, which refreshes the recent list;
    /// nothing happens without a history provider or when the provider reports no removal.
    /// </summary>
    private async Task RemoveHistoryItemAsync(KeyboardElfItem item)
    {
        bool removed = _historyDataProvider != null && await _historyDataProvider.RemoveHistoryAsync(item);
        if (removed)
        {
            await QueueSearchAsync(_searchCoordinator.CurrentKeyword);
        }
    }

    /// <summary>
    /// Toggles a favorite through the watch-list service. A blank key, a toggle already running for
    /// the key, an invalid security or a missing service restores the original star; a failed call
    /// restores it and shows a toast. On success the caches, every matching star and the selection
    /// move to the new state. The key always leaves the in-flight set in finally.
    /// </summary>
    private async Task ToggleFavoriteAsync(KeyboardElfItem item, int index)
    {
        FxButton sourceButton = TryGetFavoriteButton(index);
        string key = BuildFavoriteItemKey(item);
        bool originalIsFavorite = item.IsFavorite;
        // HashSet.Add returns false while an earlier toggle for this key is still running;
        // returning before the try keeps the earlier call's key in the set.
        if (string.IsNullOrWhiteSpace(key) || !_favoriteMutationKeys.Add(key))
        {
            SetFavoriteVisualState(key, originalIsFavorite, sourceButton);
            return;
        }

        // A null security becomes the invalid marker, so the validity check below covers both
        // cases.
        Model.Security security = item.Security ?? Model.Security.BadSecurity;
        try
        {
            if (Model.Security.IsNullOrBad(security))
            {
                SetFavoriteVisualState(key, originalIsFavorite, sourceButton);
                ToastService.ShowError("当前合约无效，无法更新自选。", 3000);
                return;
            }

            IWatchListService watchListService = ServiceLocator.GetService<IWatchListService>();
            if (watchListService is null)
            {
                SetFavoriteVisualState(key, originalIsFavorite, sourceButton);
                ToastService.ShowError("自选服务不可用。", 3000);
                return;
            }

            // The original state is passed so the helper chooses remove or add.
            WatchListMutationResult result = await CommitFavoriteMutationAsync(
                watchListService,
                security,
                originalIsFavorite);
            if (!result.IsSuccess)
            {
                SetFavoriteVisualState(key, originalIsFavorite, sourceButton);
                ToastService.ShowError(
                    originalIsFavorite ? "取消自选失败，请稍后重试。" : "加入自选失败，请稍后重试。",
                    3000);
                FocusSearchBox();
                return;
            }

            // The selection follows the toggled item without scrolling, so the list does not jump
            // under the pointer.
            bool nextIsFavorite = !originalIsFavorite;
            ApplyFavoriteCacheMutation(key, nextIsFavorite);
            _selectedItemKey = key;
            SetFavoriteStateByKey(key, nextIsFavorite, sourceButton);
            int visibleIndex = FindVisibleItemIndexByKey(key);
            if (visibleIndex >= 0)
            {
                SetSelectedIndex(visibleIndex, scrollIntoView: false);
            }

            UpdateStatus(string.Empty, isVisible: false);
            FocusSearchBox();
        }
        finally
        {
            // Removing in finally lets the next click on this contract proceed even after an
            // exception.
            _favoriteMutationKeys.Remove(key);
        }
    }

    private GalvaRiaIcon CreateEmptyStateGraphic()
    {
        return new GalvaRiaIcon(IconKeys.SpecialEmptyState)
        {
            Width = 80,
            Height = 80,
            SizePattern = IconSizePattern.Huge,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    /// <summary>
    /// Items with blank type text get no type tag.
    /// </summary>
    private static bool ShouldShowTypeTag(KeyboardElfItem item)
    {
        return !string.IsNullOrWhiteSpace(item.TypeTagText);
    }

    /// <summary>
    /// Selects the item whose key was remembered, or the first row when there is no key or the item
    /// is gone; it does not scroll, so a refreshed list keeps its position.
    /// </summary>
    private void RestoreSelection()
    {
        if (_viewState.Items.Count == 0)
        {
            _selectedIndex = -1;
            return;
        }

        int targetIndex = 0;
        if (!string.IsNullOrWhiteSpace(_selectedItemKey))
        {
            targetIndex = FindItemIndex(item => KeyboardElfPresentation.BuildItemKey(item) == _selectedItemKey);
            if (targetIndex < 0)
            {
                targetIndex = 0;
            }
        }

        SetSelectedIndex(targetIndex, false);
    }

    /// <summary>
    /// Moves down one row and stops at the last row without wrapping.
    /// </summary>
    private void SelectNext()
    {
        if (_viewState.Items.Count == 0)
        {
            return;
        }

        SetSelectedIndex(Math.Min(_selectedIndex + 1, _viewState.Items.Count - 1));
    }

    /// <summary>
    /// Moves up one row and stops at the first row; from -1 it goes to 0.
    /// </summary>
    private void SelectPrevious()
    {
        if (_viewState.Items.Count == 0)
        {
            return;
        }

        SetSelectedIndex(Math.Max(_selectedIndex - 1, 0));
    }

    /// <summary>
    /// Clamps the index to the item range, remembers the item's key for later rebuilds, restyles
    /// the old and new rows, and scrolls the new one into view unless told not to. An empty list
    /// clears selection, key and hover.
    /// </summary>
    private void SetSelectedIndex(int index, bool scrollIntoView = true)
    {
        if (_viewState.Items.Count == 0)
        {
            _selectedIndex = -1;
            _selectedItemKey = null;
            _hoveredIndex = -1;
            return;
        }

        int previousSelectedIndex = _selectedIndex;
        _selectedIndex = Math.Clamp(index, 0, _viewState.Items.Count - 1);
        _selectedItemKey = KeyboardElfPresentation.BuildItemKey(_viewState.Items[_selectedIndex]);
        // The previous row is restyled only if the index moved; the new row is always restyled
        // because its item may have changed.
        if (previousSelectedIndex != _selectedIndex)
        {
            UpdateRowVisualState(previousSelectedIndex);
        }
        UpdateRowVisualState(_selectedIndex);

        if (scrollIntoView && _selectedIndex >= 0 && _selectedIndex < _resultRows.Count)
        {
            _resultRows[_selectedIndex].BringIntoView();
        }
    }

    /// <summary>
    /// Selected or hovered rows get medium weight, the hover text color and re-highlighted runs;
    /// the background is the active surface when selected, else the hover surface when hovered,
    /// else transparent. Out-of-range indexes, including -1, are ignored.
    /// </summary>
    private void UpdateRowVisualState(int index)
    {
        if (index < 0 || index >= _resultRows.Count)
        {
            return;
        }

        bool isSelected = index == _selectedIndex;
        bool isHovered = index == _hoveredIndex;
        Border row = _resultRows[index];
        if (row.Tag is ResultRowState rowState)
        {
            bool isHighlightActive = isSelected || isHovered;
            string textBrushKey = isHighlightActive ? BrushKeys.TextHover : BrushKeys.TextSecondary;
            rowState.NameBlock.FontWeight = isHighlightActive ? FontWeight.Medium : FontWeight.Normal;
            string primaryText = GetResultPrimaryDisplayText(rowState.Item);
            ConfigureHighlightedRuns(rowState.NameBlock, primaryText, _searchCoordinator.CurrentKeyword, textBrushKey);
            RefreshResultRowLayout(rowState);
            UpdateResultRowAutomation(row, rowState, isSelected);
        }
        // Selection wins over hover for the background.
        if (isSelected)
        {
            row.Background = Themes.Brushes[BrushKeys.SurfaceActive];
            row.BorderBrush = Brushes.Transparent;
            return;
        }

        row.Background = isHovered
            ? Themes.Brushes[BrushKeys.SurfaceHover]
            : Brushes.Transparent;
        row.BorderBrush = Brushes.Transparent;
    }

    /// <summary>
    /// Builds a snapshot from the grids and the cached service keys, forces pending overrides into
    /// it and applies it, then starts a throttled service query that may correct it later.
    /// </summary>
    private void RefreshFavoriteState(bool updateVisibleRows)
    {
        _lastFavoriteRefreshTick = Environment.TickCount64;
        HashSet<string> hashSet = ResolveFavoriteKeys(_favoriteContext, _serviceFavoriteKeys);
        ApplyFavoriteOverrides(hashSet);
        ApplyFavoriteSnapshot(hashSet, updateVisibleRows);
        _ = EnsureServiceFavoriteKeysAsync(updateVisibleRows);
    }

    private void ApplyFavoriteState(IReadOnlyList<KeyboardElfItem> items)
    {
        KeyboardElfPresentation.ApplyFavoriteState(items, _favoriteKeys);
    }

    /// <summary>
    /// An unchanged snapshot is skipped, so repeated refreshes do not rebind stars. Otherwise items
    /// get the new flags, and stars are redrawn only when asked and the popup is open.
    /// </summary>
    private void ApplyFavoriteSnapshot(HashSet<string> hashSet, bool updateVisibleRows)
    {
        if (_favoriteKeys.SetEquals(hashSet))
        {
            return;
        }

        _favoriteKeys.Clear();
        _favoriteKeys.UnionWith(hashSet);
        ApplyFavoriteState(_viewState.Items);
        if (updateVisibleRows && _popupHost.IsVisible)
        {
            ApplyFavoriteButtons();
        }
    }

    private void ApplyFavoriteButtons()
    {
        for (int index = 0; index < _resultRows.Count; index++)
        {
            if (_resultRows[index].Tag is ResultRowState rowState
                && rowState.Item is not null
                && rowState.FavoriteButton is not null)
            {
                SetFavoriteButtonState(rowState.FavoriteButton, rowState.Item.IsFavorite);
            }
        }
    }

    /// <summary>
    /// Forces local toggles into the snapshot until it agrees. For example, override X = true with
    /// X missing from the snapshot adds X and keeps the override; once a snapshot already contains
    /// X, the override is deleted. Resolved keys are collected first because the dictionary cannot
    /// change while being enumerated.
    /// </summary>
    private void ApplyFavoriteOverrides(HashSet<string> favoriteKeys)
    {
        if (_favoriteStateOverrides.Count == 0)
        {
            return;
        }

        var resolvedKeys = new List<string>();
        foreach (KeyValuePair<string, bool> stateOverride in _favoriteStateOverrides)
        {
            if (favoriteKeys.Contains(stateOverride.Key) == stateOverride.Value)
            {
                resolvedKeys.Add(stateOverride.Key);
                continue;
            }

            if (stateOverride.Value)
            {
                favoriteKeys.Add(stateOverride.Key);
            }
            else
            {
                favoriteKeys.Remove(stateOverride.Key);
            }
        }

        foreach (string resolvedKey in resolvedKeys)
        {
            _favoriteStateOverrides.Remove(resolvedKey);
        }
    }

    /// <summary>
    /// Queries the full watch list at most every 3000 ms, one query at a time. It keys valid
    /// securities as market, colon, code and applies them on the UI thread at Background priority.
    /// Unchanged keys and failed queries leave everything as it was.
    /// </summary>
    private async Task EnsureServiceFavoriteKeysAsync(bool updateVisibleRows)
    {
        if (_favoriteServiceRefreshInFlight)
        {
            return;
        }

        // The throttle compares against the tick taken when the last query started, not when it
        // finished.
        if (Environment.TickCount64 - _lastFavoriteServiceRefreshTick < FavoriteServiceRefreshIntervalMilliseconds)
        {
            return;
        }

        IWatchListService service = ServiceLocator.GetService<IWatchListService>();
        if (service is null)
        {
            return;
        }

        // Both are set before the await, so a refresh triggered while this query waits returns
        // early.
        _favoriteServiceRefreshInFlight = true;
        _lastFavoriteServiceRefreshTick = Environment.TickCount64;
        try
        {
            WatchListQueryResult result = await service.QueryAllAsync();
            if (!result.IsSuccess)
            {
                return;
            }

            var serviceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Model.Security security in result.Securities.Where(security => !Model.Security.IsNullOrBad(security)))
            {
                serviceKeys.Add(security.Market + ":" + security.Code);
            }

            // The caches and the visible rows are touched on the UI thread, since this method
            // resumes after an await.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_serviceFavoriteKeys.SetEquals(serviceKeys))
                {
                    return;
                }

                _serviceFavoriteKeys.Clear();
                _serviceFavoriteKeys.UnionWith(serviceKeys);
                HashSet<string> favoriteKeys = ResolveFavoriteKeys(_favoriteContext, _serviceFavoriteKeys);
                ApplyFavoriteOverrides(favoriteKeys);
                ApplyFavoriteSnapshot(favoriteKeys, updateVisibleRows);
            }, DispatcherPriority.Background);
        }
        finally
        {
            _favoriteServiceRefreshInFlight = false;
        }
    }

    /// <summary>
    /// Starts from the extra keys and adds every watch-list grid found as a logical child of the
    /// context's top level; the context itself is searched when it has no top level. With no
    /// context only the extra keys come back.
    /// </summary>
    private static HashSet<string> ResolveFavoriteKeys(Control favoriteContext, IEnumerable<string> extraKeys = null)
    {
        var favoriteKeys = extraKeys is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(extraKeys, StringComparer.OrdinalIgnoreCase);

        Control topLevel = TopLevel.GetTopLevel(favoriteContext) ?? favoriteContext;
        if (topLevel is null)
        {
            return favoriteKeys;
        }

        // The context is checked directly as well, in case it is a grid itself.
        if (favoriteContext is ISecurityGrid currentGrid)
        {
            CollectFavoriteKeys(favoriteKeys, currentGrid);
        }

        foreach (ISecurityGrid securityGrid in LogicTreeHelper.FindLogicalChildren<ISecurityGrid>(topLevel))
        {
            CollectFavoriteKeys(favoriteKeys, securityGrid);
        }

        return favoriteKeys;
    }

    /// <summary>
    /// Only watch-list grids count. Their locally held securities are used, or the displayed
    /// securities when the local list is null or empty; invalid securities are skipped and the rest
    /// are keyed as market, colon, code.
    /// </summary>
    private static void CollectFavoriteKeys(HashSet<string> favoriteKeys, ISecurityGrid securityGrid)
    {
        if (!IsWatchListGrid(securityGrid))
        {
            return;
        }

        List<Model.Security> securities = securityGrid.LocalSecurities;
        if (securities is null || securities.Count == 0)
        {
            if (securityGrid.DisplayedSecurities is not null)
            {
                securities = securityGrid.DisplayedSecurities;
            }
        }

        if (securities is null)
        {
            return;
        }

        foreach (Model.Security security in securities.Where(item => !Model.Security.IsNullOrBad(item)))
        {
            favoriteKeys.Add(security.Market + ":" + security.Code);
        }
    }

    /// <summary>
    /// A grid counts when it is the favourites block or when its business configuration names any
    /// watch-list type other than None.
    /// </summary>
    private static bool IsWatchListGrid(ISecurityGrid securityGrid)
    {
        return securityGrid.GridBlock == Blocks.my_favourite
               || (securityGrid is IPaintGridBusinessConfig businessConfig
                   && businessConfig.CurrentSecurityGridConfig is not null
               && businessConfig.CurrentSecurityGridConfig.CurrentWatchListType != WatchListType.None);
    }

    /// <summary>
    /// Returns the state of the nearest ancestor row Border, or null for controls outside any row.
    /// </summary>
    private static ResultRowState TryGetRowState(Visual control)
    {
        for (Visual current = control; current is not null; current = current.GetVisualParent())
        {
            if (current is Border border && border.Tag is ResultRowState rowState)
            {
                return rowState;
            }
        }

        return null;
    }

    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = HandleSearchKeyDown(e);
    }

    /// <summary>
    /// Returns whether the key was consumed. While results are pending, Up, Down, Tab and Enter are
    /// swallowed. Left and Right switch tabs only with the caret at the matching edge and are
    /// otherwise left to the box. Tab switches tabs only when real tabs exist (Shift goes
    /// backwards), and Escape hides.
    /// </summary>
    private bool HandleSearchKeyDown(KeyEventArgs e)
    {
        if (_searchResultsPending
            && e.Key is Key.Up
                or Key.Down
                or Key.Tab
                or Key.Enter)
        {
            return true;
        }

        switch (e.Key)
        {
            case Key.Down:
                SelectNext();
                return true;
            case Key.Up:
                SelectPrevious();
                return true;
            // Unmatched Left and Right return false so the text box can move its caret.
            case Key.Left when CanCycleTabsByArrow(isLeftArrow: true):
                CycleTabSelection(-1);
                return true;
            case Key.Left:
                return false;
            case Key.Right when CanCycleTabsByArrow(isLeftArrow: false):
                CycleTabSelection(1);
                return true;
            case Key.Right:
                return false;
            case Key.Enter:
                if (_selectedIndex >= 0 && _selectedIndex < _viewState.Items.Count)
                {
                    ConfirmSelection(_viewState.Items[_selectedIndex]);
                }

                return true;
            // Without real tabs, Tab is not consumed and normal focus navigation continues.
            case Key.Tab:
                if (_viewState.ShowTabs)
                {
                    CycleTabSelection(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
                    return true;
                }

                return false;
            case Key.Escape:
                Hide();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Arrow keys cycle tabs only with real tabs, in internal mode, with no selected text and the
    /// caret at the edge: Left at caret 0, Right at caret equal to the text length.
    /// </summary>
    private bool CanCycleTabsByArrow(bool isLeftArrow)
    {
        if (!_viewState.ShowTabs)
        {
            return false;
        }

        if (_useExternalSearchInput)
        {
            return false;
        }

        if (_searchBox.SelectionStart != _searchBox.SelectionEnd)
        {
            return false;
        }

        string text = _searchBox.Text ?? string.Empty;
        if (isLeftArrow)
        {
            return _searchBox.CaretIndex <= 0;
        }

        return _searchBox.CaretIndex >= text.Length;
    }

    /// <summary>
    /// Offers the item to the selection handler with the search text and its index, found by
    /// reference. Acceptance clears the text, hides the popup and in external mode moves focus off
    /// the target; refusal, or no handler at all, keeps the popup open with a notice.
    /// </summary>
    private void ConfirmSelection(KeyboardElfItem item)
    {
        if (_searchResultsPending)
        {
            return;
        }

        // The index is found by reference, so it is -1 if the item no longer belongs to the
        // current view.
        var argument = new KeyboardElfResultArgs
        {
            SelectedItem = item,
            SearchText = _searchBox.Text ?? string.Empty,
            SelectedIndex = FindItemIndex(currentItem => ReferenceEquals(currentItem, item)),
        };

        var handled = false;
        if (_selectedHandler != null)
        {
            // The flag is cleared in finally, so an exception in the handler does not leave
            // UpdateExternalSearch blocked.
            try
            {
                _isConfirmingSelection = true;
                handled = _selectedHandler(argument);
            }
            finally
            {
                _isConfirmingSelection = false;
            }
        }

        // SetSearchText runs before Hide, so the next open does not start from the confirmed
        // keyword.
        if (handled)
        {
            SetSearchText(string.Empty);
            Hide();
            if (_useExternalSearchInput)
            {
                BlurExternalPlacementTarget();
            }

            return;
        }

        ShowSelectionBlockedStatus();
    }

    /// <summary>
    /// Linear search of the rendered tabs; -1 when the kind is not shown.
    /// </summary>
    private int FindTabIndex(KeyboardElfTabKind tabKind)
    {
        for (int index = 0; index < _renderedTabs.Count; index++)
        {
            if (_renderedTabs[index] == tabKind)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the first index in the current view that matches, or -1.
    /// </summary>
    private int FindItemIndex(Func<KeyboardElfItem, bool> predicate)
    {
        for (int index = 0; index < _viewState.Items.Count; index++)
        {
            if (predicate(_viewState.Items[index]))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Default means idle or hidden, Awakened means focused with no text, Typing means there is
    /// text.
    /// </summary>
    private enum SearchVisualState
    {
        Default,
        Awakened,
        Typing,
    }

    /// <summary>
    /// Per-row controls plus the current binding. CurrentIndex is -1 and Item is null while the row
    /// sits unused in the pool. The star and its host are null for rows built without favorites.
    /// </summary>
    private sealed class ResultRowState
    {
        public required FxTextBlock NameBlock { get; init; }
        public required StackPanel TagPanel { get; init; }
        public required StackPanel TrailingPanel { get; init; }
        public FxButton FavoriteButton { get; init; }
        public Control FavoriteHitHost { get; init; }
        public FxButton DeleteButton { get; init; }
        public int CurrentIndex { get; set; } = -1;
        public KeyboardElfItem Item { get; set; }
    }


    /// <summary>
    /// Counters and timestamps for one open-to-close popup span; SnapshotPending marks changes not
    /// yet logged as settled.
    /// </summary>
    private sealed class PopupDiagnosticSession
    {
        public required long Id { get; init; }
        public required long OpenedAt { get; init; }
        public Control Target { get; set; }
        public long LastChangedAt { get; set; }
        public int SearchRequests { get; set; }
        public int SearchCompletions { get; set; }
        public int ViewUpdates { get; set; }
        public bool SnapshotPending { get; set; } = true;
    }

    /// <summary>
    /// Always ends the previous session, then starts a new one only for inner users on the UI
    /// thread and logs the open request with environment details.
    /// </summary>
    private void BeginPopupDiagnostics(Control target)
    {
        EndPopupDiagnostics("show-again");
        if (!CurrentUser.IsInnerUser || !Dispatcher.UIThread.CheckAccess())
        {
            return;
        }

        long now = Environment.TickCount64;
        _popupDiagnosticSession = new PopupDiagnosticSession
        {
            Id = Interlocked.Increment(ref _nextPopupDiagnosticSessionId),
            OpenedAt = now,
            LastChangedAt = now,
            Target = target,
        };
        WritePopupDiagnostic("open-request", includeEnvironment: true);
    }

    /// <summary>
    /// Returns the session so the search's completion is counted only if that session is still
    /// current when the search ends.
    /// </summary>
    private PopupDiagnosticSession NotePopupDiagnosticSearchRequested()
    {
        PopupDiagnosticSession session = _popupDiagnosticSession;
        if (session != null)
        {
            session.SearchRequests++;
            MarkPopupDiagnosticSnapshotPending(session);
        }

        return session;
    }

    /// <summary>
    /// A search that outlives its session is not counted in the newer one.
    /// </summary>
    private void NotePopupDiagnosticSearchCompleted(PopupDiagnosticSession session)
    {
        if (session != null && ReferenceEquals(session, _popupDiagnosticSession))
        {
            session.SearchCompletions++;
            MarkPopupDiagnosticSnapshotPending(session);
        }
    }

    private void NotePopupDiagnosticViewUpdated()
    {
        PopupDiagnosticSession session = _popupDiagnosticSession;
        if (session != null)
        {
            session.ViewUpdates++;
            MarkPopupDiagnosticSnapshotPending(session);
        }
    }

    /// <summary>
    /// Restarts the settle timer on each change and marks the session for a new snapshot.
    /// </summary>
    private static void MarkPopupDiagnosticSnapshotPending(PopupDiagnosticSession session)
    {
        session.LastChangedAt = Environment.TickCount64;
        session.SnapshotPending = true;
    }

    /// <summary>
    /// Writes one "settled" entry after 500 ms without changes; MaintainHostWindow calls it, so
    /// later changes can produce another.
    /// </summary>
    private void FlushPopupDiagnosticSnapshot()
    {
        PopupDiagnosticSession session = _popupDiagnosticSession;
        if (session is null || !session.SnapshotPending
            || Environment.TickCount64 - session.LastChangedAt < PopupDiagnosticSettleMilliseconds)
        {
            return;
        }

        session.SnapshotPending = false;
        WritePopupDiagnostic("settled");
    }

    /// <summary>
    /// Logs the end with its reason, then clears the session and its target reference.
    /// </summary>
    private void EndPopupDiagnostics(string reason)
    {
        PopupDiagnosticSession session = _popupDiagnosticSession;
        if (session is null)
        {
            return;
        }

        WritePopupDiagnostic("end", reason);
        session.Target = null;
        _popupDiagnosticSession = null;
    }

    /// <summary>
    /// Logs one line for the current session. Sessions are dropped when the user is no longer an
    /// inner user or the call is off the UI thread, and when logging throws. A snapshot failure is
    /// logged as its exception type name instead.
    /// </summary>
    private void WritePopupDiagnostic(
        string phase,
        string reason = "none",
        bool includeEnvironment = false)
    {
        PopupDiagnosticSession session = _popupDiagnosticSession;
        if (session is null)
        {
            return;
        }

        // Checked on every write, not only at start, so a session stops as soon as these
        // conditions no longer hold.
        if (!CurrentUser.IsInnerUser || !Dispatcher.UIThread.CheckAccess())
        {
            session.Target = null;
            _popupDiagnosticSession = null;
            return;
        }

        try
        {
            string snapshot;
            try
            {
                snapshot = BuildPopupDiagnosticSnapshot(session);
            }
            catch (Exception ex)
            {
                snapshot = "snapshotError=" + ex.GetType().Name;
            }

            string environment = includeEnvironment
                ? $" osVersion={ApplicationHelper.GetOperatingSystemVersionLabel()}" +
                  $" os=\"{RuntimeInformation.OSDescription}\"" +
                  $" osArch={RuntimeInformation.OSArchitecture}" +
                  $" processArch={RuntimeInformation.ProcessArchitecture}" +
                  $" app={ApplicationHelper.GetExeVersion()}" +
                  $" avalonia={typeof(Control).Assembly.GetName().Version}"
                : string.Empty;
            LogHelper.Quote.LogWhenInnerUser(
                $"[KeyboardElfPopupDiag] session={Environment.ProcessId}.{session.Id} instance={RuntimeHelpers.GetHashCode(this)}" +
                $" phase={phase} reason={reason} ageMs={Environment.TickCount64 - session.OpenedAt}{environment} {snapshot}",
                CurrentUser.IsInnerUser);
        }
        catch
        {
            session.Target = null;
            _popupDiagnosticSession = null;
        }
    }

    /// <summary>
    /// Collects one line of popup state: open and overlay flags, focus and activity, view and
    /// row-pool counts, theme and brushes, screen and size data, and descriptions of the main
    /// controls. Only visible rows are counted, and the first of them is used for the position and
    /// name-brush checks.
    /// </summary>
    private string BuildPopupDiagnosticSnapshot(PopupDiagnosticSession session)
    {
        FxPopup popup = _popupHost.Popup;
        Control target = session.Target;
        Window ownerWindow = target is null ? null : TopLevel.GetTopLevel(target) as Window;
        TopLevel popupRoot = _popupWindowRoot is null ? null : TopLevel.GetTopLevel(_popupWindowRoot);
        Border firstVisibleRow = null;
        int visibleRows = 0;
        int attachedRows = 0;
        // Counts visible rows and how many of them are attached, which shows whether bound rows
        // actually reached the visual tree.
        foreach (Border row in _resultRows)
        {
            if (!row.IsVisible)
            {
                continue;
            }

            firstVisibleRow ??= row;
            visibleRows++;
            if (row.IsAttachedToVisualTree())
            {
                attachedRows++;
            }
        }

        FxTextBlock firstNameBlock = (firstVisibleRow?.Tag as ResultRowState)?.NameBlock;
        Point? firstRowPosition = firstVisibleRow is not null && popupRoot is not null
            ? firstVisibleRow.TranslatePoint(default, popupRoot)
            : null;

        PixelPoint? targetPosition = target?.IsAttachedToVisualTree() == true
            ? target.PointToScreen(default)
            : null;
        Screen screen = targetPosition is null ? null : ownerWindow?.Screens.ScreenFromPoint(targetPosition.Value);

        var builder = new StringBuilder();
        builder.Append(CultureInfo.InvariantCulture,
            $"open={popup?.IsOpen} overlayRequested={popup?.ShouldUseOverlayLayer} overlayActual={popup?.IsUsingOverlayLayer} " +
            $"root={popupRoot?.GetType().Name ?? "none"} externalInput={_useExternalSearchInput} " +
            $"externalFocused={_isExternalInputFocused} targetFocusWithin={target?.IsKeyboardFocusWithin} " +
            $"popupPointer={_popupHost.IsPointerOver} ownerActive={ownerWindow?.IsActive} " +
            $"appActive={GalvaRiaWindow.IsApplicationActive()} ");
        builder.Append(CultureInfo.InvariantCulture,
            $"mode={_viewState.Mode} items={_viewState.Items.Count} rowCache={_resultRows.Count} " +
            $"rowChildren={_resultHost?.Children.Count} visibleRows={visibleRows} attachedRows={attachedRows} " +
            $"requests={session.SearchRequests} completions={session.SearchCompletions} viewUpdates={session.ViewUpdates} ");
        builder.Append(CultureInfo.InvariantCulture,
            $"theme={ThemeManager.Current.CurrentThemeId} rootTheme={popupRoot?.ActualThemeVariant} transparency={popupRoot?.ActualTransparencyLevel} " +
            $"transparencyHint=[{(popupRoot is null ? "" : string.Join(",", popupRoot.TransparencyLevelHint))}] " +
            $"fallback={DescribePopupDiagnosticBrush(popupRoot?.TransparencyBackgroundFallback)} " +
            $"rootBrush={DescribePopupDiagnosticBrush(popupRoot?.Background)} menuBrush={DescribePopupDiagnosticBrush(_popupBorder?.Background)} " +
            $"nameBrush={DescribePopupDiagnosticBrush(firstNameBlock?.Foreground)} ");
        builder.Append(CultureInfo.InvariantCulture,
            $"targetScreen={targetPosition} workArea={screen?.WorkingArea} rootScreen={popupRoot?.PointToScreen(default)} " +
            $"scale={popupRoot?.RenderScaling} client={popupRoot?.ClientSize} popupSize={popup?.Width:F1},{popup?.Height:F1} " +
            $"maxHeight={_lastPopupMaxHeight:F1} rowPosition={firstRowPosition} " +
            $"rowInHost={firstVisibleRow is not null && ReferenceEquals(firstVisibleRow.GetVisualParent(), _resultHost)} " +
            $"rowSameRoot={firstVisibleRow is not null && popupRoot is not null && ReferenceEquals(TopLevel.GetTopLevel(firstVisibleRow), popupRoot)} " +
            $"scrollOffset={_resultScrollViewer?.Offset} viewport={_resultScrollViewer?.Viewport} extent={_resultScrollViewer?.Extent} ");
        builder.Append("target[").Append(DescribePopupDiagnosticControl(target))
            .Append("] owner[").Append(DescribePopupDiagnosticControl(ownerWindow))
            .Append("] content[").Append(DescribePopupDiagnosticControl(_popupWindowRoot))
            .Append("] surface[").Append(DescribePopupDiagnosticControl(_popupBorder))
            .Append("] list[").Append(DescribePopupDiagnosticControl(_resultScrollViewer))
            .Append("] empty[").Append(DescribePopupDiagnosticControl(_emptyStateHost))
            .Append("] firstRow[").Append(DescribePopupDiagnosticControl(firstVisibleRow))
            .Append("] name[").Append(DescribePopupDiagnosticControl(firstNameBlock))
            .Append(']');
        return builder.ToString();
    }

    /// <summary>
    /// Type, attachment, effective visibility, opacity, bounds, desired size, layout validity and
    /// clipping, all formatted with invariant culture.
    /// </summary>
    private static string DescribePopupDiagnosticControl(Control control)
    {
        return control is null
            ? "none"
            : string.Create(CultureInfo.InvariantCulture,
                $"{control.GetType().Name};attached={control.IsAttachedToVisualTree()};" +
                $"visible={control.IsEffectivelyVisible};opacity={control.Opacity:F2};bounds={control.Bounds};" +
                $"desired={control.DesiredSize};measureValid={control.IsMeasureValid};" +
                $"arrangeValid={control.IsArrangeValid};clip={control.ClipToBounds}");
    }

    /// <summary>
    /// Solid brushes show color and opacity; other brushes show their type name, and a null brush
    /// shows "none".
    /// </summary>
    private static string DescribePopupDiagnosticBrush(IBrush brush)
    {
        return brush is ISolidColorBrush solidBrush
            ? FormattableString.Invariant($"{solidBrush.Color}@{solidBrush.Opacity:F2}")
            : brush?.GetType().Name ?? "none";
    }
}
