/*
 * Implements a keyboard-driven contract search popup that builds its floating panel lazily, sends
 * typed or externally supplied keywords to a KeyboardElfSearchCoordinator, and renders each
 * returned view state as tabs, highlighted result rows or an empty state. KeyboardElfPopupHost
 * owns the real popup and calls back into this class for creation, opening, closing, owner
 * deactivation, outside pointer presses and a periodic maintenance tick. That tick resizes the
 * popup, hides it when its target or application goes away, and refreshes favorite stars. Result
 * rows are pooled and rebound per view state, with selection and hover tracked by index and
 * restored by item key. Favorite state merges keys from watch-list grids, a throttled watch-list
 * service query and local overrides that last until a refresh confirms them.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Business;
using GalvaRia.Interface;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// Every member reads or writes Avalonia controls directly, so callers use it from the UI thread.
/// Configuration setters may be called before or between Show calls; each one that affects size
/// re-runs the sizing path at once.
/// </summary>
public sealed class KeyboardElf : UserControl
{
    /// <summary>
    /// Public copy of the 254-pixel default width so hosts can lay out around the popup; the
    /// private PopupWidth below drives the sizing code.
    /// </summary>
    public const double ResultPopupWidth = 254;

    private const double PopupWidth = 254;
    private const double PopupDefaultHeight = 375.75;
    private const double PopupMinHeight = 275;
    /// <summary>
    /// The popup may take at most half of the owning top level's height, for example 400 pixels of
    /// an 800-pixel window, unless a fixed seamless height or the space below the target caps it.
    /// </summary>
    private const double PopupMaxWindowHeightRatio = 0.5;
    /// <summary>
    /// Added to the measured content height in ResolveDesiredPopupHeight to cover the 1-pixel
    /// border drawn above and below the content.
    /// </summary>
    private const double PopupBorderCompensation = 2;
    private const int PopupOffset = 4;
    /// <summary>
    /// The border sits inside a transparent root with this margin on every side, so the popup
    /// window is 40 pixels wider and taller than the visible panel (294 wide for the default 254).
    /// Placement offsets subtract the same 20 so the visible edge still lines up with the target.
    /// </summary>
    private const double PopupShadowPadding = 20;
    private static readonly string FavoriteIconFillColorKey = "Brush.IconSecondary";
    private static readonly string FavoriteActiveIconFillColorKey = "Brush.Yellow1";
    /// <summary>
    /// Both deferred dismiss paths wait this long before re-checking focus and activation, so a
    /// focus hop into the popup or a quick refocus does not close it.
    /// </summary>
    private const int DeferredDismissDelayMilliseconds = 60;
    /// <summary>
    /// A diagnostic "settled" line is written only once the session has seen no change for this
    /// long, measured on the maintenance tick.
    /// </summary>
    private const long PopupDiagnosticSettleMilliseconds = 500;
    /// <summary>
    /// A press inside the popup keeps it alive this long after external input loses focus or the
    /// application goes inactive.
    /// </summary>
    private const long PopupInteractionKeepAliveMilliseconds = 500;
    /// <summary>
    /// Minimum gap between favorite refreshes driven by MaintainHostWindow; the watch-list service
    /// itself is queried at most every FavoriteServiceRefreshIntervalMilliseconds.
    /// </summary>
    private const int FavoriteStateRefreshIntervalMilliseconds = 800;
    private const int FavoriteServiceRefreshIntervalMilliseconds = 3000;
    private const double RowHeight = 36;
    private const double DefaultResultRowHorizontalInset = 8;
    private const double ResultRowVerticalInset = 4;
    private const double ResultIconSlotWidth = 36;
    /// <summary>
    /// Caps for the name text with the default width: 254 minus the 96 reserve is 158, and 254
    /// minus the 48 reserve is 206, so the caps match what ResolveResultNameMaxWidth would compute
    /// with no tags.
    /// </summary>
    private const double ResultNameMaxWidthWithFavorite = 158;
    private const double ResultNameMaxWidthWithoutFavorite = 206;
    private const double MatchedWidthNameReserveWithFavorite = 96;
    private const double MatchedWidthNameReserveWithoutFavorite = 48;
    /// <summary>
    /// Floor for the name column, so long tags can never squeeze the name below 48 pixels.
    /// </summary>
    private const double MatchedWidthMinimumNameWidth = 48;
    private static readonly Thickness ResultTabsMargin = new(8, 8, 10, 0);
    private static readonly Thickness ResultContentMarginWithTabs = new(0, 8, 0, 0);
    private static readonly Thickness ResultContentMarginWithoutTabs = new(0);
    private const double SearchBoxHeight = 32;

    private Border? _searchChrome;
    private TextBox? _searchBox;
    private TextBlock? _searchPlaceholder;
    private FxButton? _clearButton;
    private TextBlock? _statusText;
    private Border? _recentHeaderHost;
    private TextBlock? _recentHeaderText;
    private FxOverflowTabBar? _tabStrip;
    private ScrollViewer? _resultScrollViewer;
    private StackPanel? _resultHost;
    private Grid? _contentGrid;
    private Border? _emptyStateHost;
    private TextBlock? _emptyTitleText;
    private TextBlock? _emptySubtitleText;
    private GalvaRiaIcon? _emptyStateIcon;
    private Grid? _popupRoot;
    private Grid? _popupWindowRoot;
    private Border? _popupBorder;
    /// <summary>
    /// Tabs currently shown in the tab strip, index-aligned with its ItemsSource so a strip index
    /// maps straight back to a tab kind.
    /// </summary>
    private IReadOnlyList<KeyboardElfTabKind> _renderedTabs = [];
    /// <summary>
    /// Pooled result rows; row i shows _viewState.Items[i]. Rows are only ever added, and those
    /// past the item count are hidden by ResetRow rather than removed.
    /// </summary>
    private readonly List<Border> _resultRows = [];
    private KeyboardElfViewState _viewState = KeyboardElfViewState.Empty;
    private bool _useSeamlessPlacementSurface;
    /// <summary>
    /// Set while RebuildTabs writes ItemsSource and SelectedIndex, so the resulting
    /// SelectionChanged events do not start a tab switch.
    /// </summary>
    private bool _isSyncingTabs;
    private IKeyboardElfHistoryDataProvider? _historyDataProvider;
    private readonly KeyboardElfPopupHost _popupHost;
    /// <summary>
    /// -1 means no selection; otherwise an index into _viewState.Items, clamped by
    /// SetSelectedIndex.
    /// </summary>
    private int _selectedIndex = -1;
    private int _hoveredIndex = -1;
    /// <summary>
    /// Merged favorite snapshot applied to items. It uses the default comparer, while the service,
    /// override and mutation sets ignore case.
    /// </summary>
    private readonly HashSet<string> _favoriteKeys = new();
    /// <summary>
    /// Keys from the last successful watch-list service query, in the form market + ":" + code.
    /// </summary>
    private readonly HashSet<string> _serviceFavoriteKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Local results of favorite toggles, kept until a later merged snapshot agrees with them so a
    /// stale grid or service read cannot revert a star.
    /// </summary>
    private readonly Dictionary<string, bool> _favoriteStateOverrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys with a favorite mutation in flight; a second toggle for the same key is refused until
    /// the first finishes.
    /// </summary>
    private readonly HashSet<string> _favoriteMutationKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly KeyboardElfSearchCoordinator _searchCoordinator;
    /// <summary>
    /// Key of the selected item, used by RestoreSelection to find the same item again after the
    /// list is rebuilt.
    /// </summary>
    private string? _selectedItemKey;
    /// <summary>
    /// True while code writes the search box text, so TextChanged does not queue a second search.
    /// </summary>
    private bool _suppressSearchTextChanged;
    private bool _useExternalSearchInput;
    private bool _isExternalInputFocused;
    /// <summary>
    /// True while the item-selected handler runs, so UpdateExternalSearch ignores text the handler
    /// pushes back into the external input.
    /// </summary>
    private bool _isConfirmingSelection;
    /// <summary>
    /// Incremented on each external focus change; a deferred hide only proceeds if no newer change
    /// arrived while it waited.
    /// </summary>
    private int _externalFocusVersion;
    /// <summary>
    /// Tick of the last press inside the popup, compared against
    /// PopupInteractionKeepAliveMilliseconds.
    /// </summary>
    private long _lastPopupInteractionTick;
    private Control? _favoriteContext;
    private Control? _externalInputFocusSink;
    private long _lastFavoriteRefreshTick;
    private long _lastFavoriteServiceRefreshTick;
    private bool _favoriteServiceRefreshInFlight;
    private PopupDiagnosticSession? _popupDiagnosticSession;
    private Func<KeyboardElfResultArgs, bool>? _selectedHandler;
    private Action? _hiddenHandler;
    private SearchVisualState _searchVisualState = SearchVisualState.Default;
    /// <summary>
    /// Shared across instances and incremented with Interlocked, so each diagnostic session id is
    /// unique within the process.
    /// </summary>
    private static long _nextPopupDiagnosticSessionId;

    public bool IsVisible => _popupHost.IsVisible;
    /// <summary>
    /// True only while the popup is shown and the pointer is over it.
    /// </summary>
    public bool IsPopupInteractionActive => _popupHost.IsVisible && _popupHost.IsPointerOver;
    public bool ShowFavoriteButton { get; set; } = true;
    public bool ShowHistoryDeleteButton { get; set; } = true;
    public bool MatchPlacementTargetWidth { get; set; }
    public double PlacementHorizontalOffset { get; set; }
    public bool ShowResultTabsWhenSingleCategory { get; set; }
    public bool KeepBelowPlacementTarget { get; set; }

    /// <summary>
    /// Applied to rows created later and, through SetResultRowHorizontalInset, to rows already
    /// pooled.
    /// </summary>
    private double _resultRowHorizontalInset = DefaultResultRowHorizontalInset;
    /// <summary>
    /// When set, the next UpdatePopupSize re-measures the content; otherwise the cached desired
    /// height is reused.
    /// </summary>
    private bool _isPopupSizeDirty = true;
    private double _cachedDesiredPopupHeight = PopupMinHeight;
    /// <summary>
    /// Starts at -1 so the first UpdatePopupSize always reports a max-height change.
    /// </summary>
    private double _lastPopupMaxHeight = -1;

    /// <summary>
    /// The control's own Content is only an empty grid; the visible UI lives in the popup content
    /// built by EnsureHostWindow and handed to the popup host through CreateHostPopup.
    /// </summary>
    public KeyboardElf()
    {
        _searchCoordinator = new KeyboardElfSearchCoordinator();
        _popupHost = new KeyboardElfPopupHost(
            CreateHostPopup,
            OnPopupOpened,
            HandleOwnerWindowDeactivated,
            HandleOwnerPointerDismissRequested,
            MaintainHostWindow,
            OnPopupClosed);
        ThemeMetricAutoBinder.EnableFor(this);
        GalvaRiaAutomation.SetControl(this, "键盘精灵", "搜索合约代码、名称或简称", AutomationControlType.Pane);
        this.SetBackgroundKey(SemanticKeys.BrushSurfaceTertiary);
        this.SetBorderBrushKey(SemanticKeys.BrushBorder12);
        Width = PopupWidth;
        Height = PopupMinHeight;
        CreateDefaultLayout();
    }

    /// <summary>
    /// Width matching takes the target's rounded-up width, so the cached height is invalidated
    /// because wrapping and row layout can change.
    /// </summary>
    public void SetMatchPlacementTargetWidth(bool matchPlacementTargetWidth)
    {
        MatchPlacementTargetWidth = matchPlacementTargetWidth;
        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
    }

    /// <summary>
    /// Rejects NaN, infinities and negative values before touching any row. Pooled rows get the new
    /// padding at once, and CreateResultRowBorder reads the field for rows made later.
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
    /// Turns the popup into a flush extension of the target: the fixed height becomes both the
    /// desired and the maximum height, the top border and top corners disappear, and the vertical
    /// offset drops to 0. Zero, negative and non-finite heights throw.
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
    /// Null means the height comes from measuring the content; once set by
    /// SetSeamlessPlacementSurface nothing here clears it.
    /// </summary>
    private double? _fixedPopupHeight;

    /// <summary>
    /// The popup's offset is written directly when it already exists, since CreateHostPopup only
    /// reads the property at creation.
    /// </summary>
    public void SetPlacementHorizontalOffset(double horizontalOffset)
    {
        PlacementHorizontalOffset = horizontalOffset;
        if (_popupHost.Popup != null)
        {
            _popupHost.Popup.HorizontalOffset = PlacementHorizontalOffset - PopupShadowPadding;
        }

        UpdatePopupSizeAndPosition();
    }

    /// <summary>
    /// Rebuilds tabs from the current view state so a single-category tab appears or disappears
    /// without a new search.
    /// </summary>
    public void SetShowResultTabsWhenSingleCategory(bool showResultTabsWhenSingleCategory)
    {
        ShowResultTabsWhenSingleCategory = showResultTabsWhenSingleCategory;
        RebuildTabs();
        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
    }

    private void CreateDefaultLayout()
    {
        Content = new FxGrid();
    }

    /// <summary>
    /// Opens the popup under the target and starts a search for the trimmed keyword. A detached
    /// target stops the call before any UI is built or state cleared.
    /// </summary>
    public void Show(Control? placementTarget = null, string initialKeyword = "")
    {
        BeginPopupDiagnostics(placementTarget);
        if (placementTarget is not null && !IsPlacementTargetUsable(placementTarget))
        {
            EndPopupDiagnostics("open-skipped-target-detached");
            LogHelper.Trade.LogInfo("KeyboardElf.Show skipped: placementTarget is detached from visual tree.");
            return;
        }

        // The content must exist before the popup host is created, because CreateHostPopup throws
        // when the window root is missing.
        EnsureHostWindow();
        _popupHost.EnsureCreated();

        string normalizedInitialKeyword = initialKeyword?.Trim() ?? string.Empty;
        // With external input, results for the same keyword are kept, so reopening while typing
        // shows the previous list at once instead of flashing empty.
        bool reusedExistingResults = _useExternalSearchInput
                                     && _searchCoordinator.HasReusableResults(normalizedInitialKeyword);
        if (_useExternalSearchInput && placementTarget is not null)
        {
            // The external input's focus target is made focusable so later focus moves back to it
            // can take effect.
            ResolveExternalInputFocusTarget(placementTarget).Focusable = true;
        }

        // Each open starts with no preferred tab and no remembered selection, even when results
        // are reused.
        _searchCoordinator.PreferredSearchTab = null;
        _selectedItemKey = null;
        if (!reusedExistingResults)
        {
            _searchCoordinator.ClearSearchState();
            _viewState = KeyboardElfViewState.Empty;
        }

        ApplySearchChromeMode();
        // Sets the text with change events suppressed; the search for it is queued explicitly at
        // the end of Show.
        SetSearchText(initialKeyword);
        UpdateSearchPlaceholderVisibility();
        UpdateSearchVisualState();
        UpdateStatus(string.Empty);
        RefreshFavoriteState();
        if (reusedExistingResults)
        {
            ApplySearchViewState();
        }
        else
        {
            ApplyViewState(KeyboardElfViewState.Empty);
        }

        // The popup host may fail to create a popup; the view state above is still applied so a
        // later Show starts clean.
        if (_popupHost.Popup is null)
        {
            EndPopupDiagnostics("open-skipped-no-popup");
            return;
        }

        // With no target, or a target not hosted in a Window, the owner window passed on is null.
        Window? ownerWindow = TopLevel.GetTopLevel(placementTarget) as Window;
        // The last argument is true only when the built-in search box is used.
        _popupHost.Show(placementTarget, ownerWindow, !_useExternalSearchInput);
        if (!_popupHost.IsVisible)
        {
            EndPopupDiagnostics("open-not-visible");
        }

        UpdatePopupSizeAndPosition();
        // Sizing is run now and again at Loaded priority, after layout has measured the freshly
        // shown content.
        Dispatcher.UIThread.Post(UpdatePopupSizeAndPosition, DispatcherPriority.Loaded);
        if (!_useExternalSearchInput)
        {
            FocusSearchBox();
        }

        // The search is queued even when results were reused, so the list is refreshed for the
        // current keyword; the task is not awaited.
        QueueSearchAsync(normalizedInitialKeyword);
    }

    public void Hide()
    {
        _searchCoordinator.CancelPendingSearch();
        HideHostWindow(notifyHidden: true);
    }

    /// <summary>
    /// Drops the popup and the references to its content so the next Show rebuilds everything:
    /// EnsureHostWindow keys off _popupBorder being null, and the row pool is cleared because those
    /// rows belonged to the old result host.
    /// </summary>
    public void ReleaseHostWindow()
    {
        EndPopupDiagnostics("release");
        _searchCoordinator.CancelPendingSearch();
        _popupHost.Release();
        _popupWindowRoot = null;
        _popupRoot = null;
        _popupBorder = null;
        _resultRows.Clear();
        _isPopupSizeDirty = true;
    }

    /// <summary>
    /// History deletion is available only when the provider also implements the history interface;
    /// otherwise RemoveHistoryItemAsync treats every delete as failed.
    /// </summary>
    public void SetDataProvider(IKeyboardElfDataProvider provider)
    {
        _searchCoordinator.SetDataProvider(provider);
        _historyDataProvider = provider as IKeyboardElfHistoryDataProvider;
    }

    public void SetServerDataProvider(IServerKeyboardElfDataProvider provider)
    {
        _searchCoordinator.SetServerDataProvider(provider);
    }

    /// <summary>
    /// Resetting the refresh tick to 0 lets the next maintenance tick refresh again at once; rows
    /// are updated now only if the popup is visible.
    /// </summary>
    public void SetFavoriteContext(Control favoriteContext)
    {
        _favoriteContext = favoriteContext;
        _lastFavoriteRefreshTick = 0;
        RefreshFavoriteState(_popupHost.IsVisible);
    }

    /// <summary>
    /// Turning external input off also clears the remembered focus flag, so stale focus cannot keep
    /// the popup alive later.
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
    /// Mirrors the external input into the internal search box and searches only while visible.
    /// Calls during selection confirmation are dropped, as are calls before the content exists.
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
            QueueSearchAsync(keyword);
        }
    }

    /// <summary>
    /// Lets the host forward keys from its own input; returns true when the key was consumed.
    /// </summary>
    public bool HandleKeyDown(KeyEventArgs e)
    {
        return HandleSearchKeyDown(e);
    }

    /// <summary>
    /// Holds a single handler; each call replaces the previous one. The handler's return value
    /// decides whether the popup closes.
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
    /// Builds the popup content once; the _popupBorder check makes repeat calls no-ops until
    /// ReleaseHostWindow clears it. Grid rows are: search chrome, status text, the recent header
    /// and tab strip sharing row 2, and the result or empty content.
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
        // Clicking anywhere in the chrome focuses the inner box, but only for the built-in input.
        _searchChrome.PointerPressed += (_, _) =>
        {
            if (!_useExternalSearchInput)
            {
                FocusSearchBox();
            }
        };

        var inputGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        // The search glyph is added hidden and never hit-testable, so it takes no space from the
        // text box.
        inputGrid.Children.Add(
            new GalvaRiaIcon(FigmaIconKeys.CommonSearch24, SemanticKeys.BrushIconSecondary, SemanticKeys.BrushIconSecondary)
            {
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                IsHitTestVisible = false,
                IsVisible = false,
            });

        var searchBoxPanel = new FxGrid
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(searchBoxPanel, 1);
        // This placeholder block also supplies the text box's own PlaceholderText; it is shown by
        // UpdateSearchPlaceholderVisibility only when the box is not the Bare variant.
        var placeholder = new FxTextBlock
        {
            Text = "请输入代码/名称/简称",
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        _searchPlaceholder = placeholder;
        _searchPlaceholder.SetForegroundKey(SemanticKeys.BrushTextTertiary);
        _searchPlaceholder.Opacity = 0.75;
        searchBoxPanel.Children.Add(placeholder);
        _searchBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Bare,
            Width = double.NaN,
            Height = SearchBoxHeight,
            MinHeight = SearchBoxHeight,
            MinWidth = 0,
            PlaceholderText = placeholder.Text,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Themes.Brushes[SemanticKeys.BrushTextSecondary],
        };
        _searchBox.Classes.Add("KeyboardElfSearch");
        GalvaRiaAutomation.SetControl(_searchBox, "合约搜索", "输入代码、名称或简称搜索合约", AutomationControlType.Edit);
        // Placeholder and visual state always update, but searches start only for user edits;
        // SetSearchText sets the suppression flag while it writes.
        _searchBox.TextChanged += (_, _) =>
        {
            UpdateSearchPlaceholderVisibility();
            UpdateSearchVisualState();
            if (_suppressSearchTextChanged)
            {
                return;
            }

            // Runs through RunKeyboardElfOperationAsync so a failed search is logged instead of
            // surfacing as an unobserved exception.
            RunKeyboardElfOperationAsync(
                () => QueueSearchAsync(_searchBox!.Text ?? string.Empty),
                "搜索失败");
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
        searchBoxPanel.Children.Add(_searchBox);
        inputGrid.Children.Add(searchBoxPanel);

        // Hidden until UpdateSearchVisualState finds a keyword; kept out of the tab order so Tab
        // stays with the search box.
        _clearButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Normal,
            Width = 18,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Themes.Brushes[SemanticKeys.BrushTextTertiary],
            Content = new FxBorder
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = GetOpacityBrush(SemanticKeys.BrushTextPrimary, 0.08, SemanticKeys.BrushSurfacePrimary),
                Child = new GalvaRiaIcon(
                    FigmaIconKeys.CommonClose24,
                    SemanticKeys.BrushIconSecondary,
                    SemanticKeys.BrushIconPrimary)
                {
                    Width = 12,
                    Height = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
            IsVisible = false,
            IsTabStop = false,
        };
        GalvaRiaAutomation.SetControl(_clearButton, "清空搜索", "清空当前搜索关键字", AutomationControlType.Button);
        Grid.SetColumn(_clearButton, 2);
        // Clearing the text is suppressed as an edit, so the empty search is queued explicitly.
        _clearButton.Click += (_, _) =>
        {
            SetSearchText(string.Empty);
            QueueSearchAsync(string.Empty);
            FocusSearchBox();
        };
        inputGrid.Children.Add(_clearButton);

        _searchChrome.Child = inputGrid;
        Grid.SetRow(_searchChrome, 0);
        _popupRoot.Children.Add(_searchChrome);

        _statusText = new FxTextBlock
        {
            Margin = new Thickness(10, 0, 10, 4),
            IsVisible = false,
        };
        GalvaRiaAutomation.SetContent(_statusText, "搜索状态", "显示搜索、收藏或删除历史记录的操作结果", AutomationControlType.StatusBar);
        _statusText.SetForegroundKey(SemanticKeys.BrushTextTertiary);
        Grid.SetRow(_statusText, 1);
        _popupRoot.Children.Add(_statusText);

        _recentHeaderText = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        _recentHeaderText.SetForegroundKey(SemanticKeys.BrushTextSecondary);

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

        // Starts hidden; RebuildTabs shows it only in results mode with at least one tab.
        _tabStrip = new FxOverflowTabBar
        {
            Margin = ResultTabsMargin,
            OverflowText = "其他",
            UseSelectedOverflowText = true,
            IsVisible = false,
        };
        _tabStrip.SelectionChanged += OnTabStripSelectionChanged;
        Grid.SetRow(_tabStrip, 2);
        _popupRoot.Children.Add(_tabStrip);

        // The scroll viewer and the empty state overlap in one cell; ApplyViewState shows exactly
        // one of them.
        _contentGrid = new FxGrid
        {
            ClipToBounds = true,
        };

        _resultHost = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
        };

        // Horizontal scrolling is disabled so rows are laid out at the popup width and long names
        // are trimmed rather than scrolled.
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
        _resultScrollViewer.SetBackgroundKey(SemanticKeys.BrushTransparent);
        _contentGrid.Children.Add(_resultScrollViewer);

        _emptyStateIcon = CreateEmptyStateGraphic();
        _emptyTitleText = new FxTextBlock
        {
            Variant = FxTextBlockVariant.Smallest,
            FontWeight = FontWeight.Regular,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 156,
            LineHeight = Themes.Fonts[LineHeightKeys.Height12],
        };
        _emptyTitleText.SetForegroundKey(SemanticKeys.BrushTextSecondary);
        _emptyTitleText.SetFontSizeKey(FontKeys.Smallest);
        _emptySubtitleText = new FxTextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _emptySubtitleText.SetForegroundKey(SemanticKeys.BrushTextTertiary);
        _emptyStateHost = new FxBorder
        {
            Padding = new Thickness(18, 0),
            Child = new FxStackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 3.75,
                Children =
                {
                    _emptyStateIcon,
                    _emptyTitleText,
                    _emptySubtitleText,
                },
            },
            IsVisible = false,
        };
        GalvaRiaAutomation.SetContent(_emptyStateHost, "没有搜索结果", "当前没有可显示的合约", AutomationControlType.Text);
        _contentGrid.Children.Add(_emptyStateHost);

        Grid.SetRow(_contentGrid, 3);
        _popupRoot.Children.Add(_contentGrid);

        // Starts at the minimum size; UpdatePopupSize later sets the real width and height on this
        // border, the window root and the popup together.
        _popupBorder = new FxBorder
        {
            Width = PopupWidth,
            Height = PopupMinHeight,
            Margin = new Thickness(PopupShadowPadding),
            BorderBrush = Themes.Brushes[SemanticKeys.BrushBorder04],
            BorderThickness = new Thickness(1),
            ClipToBounds = false,
            Child = _popupRoot,
        };
        // Re-applies the corner radius whenever the theme's large radius token changes.
        _popupBorder.BindThemeTokens(ApplyPopupCornerRadius, ComponentMetricKeys.RadiusLg);
        ApplyPopupSurfacePresentation();
        _popupBorder.SetShadowMetrics(
            ComponentMetricKeys.ShadowLgColor,
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur);
        // Registered for the tunnel phase, so it sees presses before the row's children; this is
        // how row presses are confirmed and popup interaction is timestamped.
        _popupBorder.AddHandler(InputElement.PointerPressedEvent, HandlePopupPointerPressed, RoutingStrategies.Tunnel);

        // Transparent root 40 pixels larger than the border in each direction, leaving room for
        // the shadow around the 20-pixel margin.
        _popupWindowRoot = new Grid
        {
            ClipToBounds = false,
            Width = PopupWidth + PopupShadowPadding * 2,
            Height = PopupMinHeight + PopupShadowPadding * 2,
            Background = Brushes.Transparent,
            Children = { _popupBorder },
        };
    }

    /// <summary>
    /// Seamless mode uses the target's surface color and drops the top border so the popup reads as
    /// part of the target; otherwise a menu background with a full border is used.
    /// </summary>
    private void ApplyPopupSurfacePresentation()
    {
        if (_popupBorder is null)
        {
            return;
        }

        if (_useSeamlessPlacementSurface)
        {
            _popupBorder.SetBackgroundKey(SemanticKeys.BrushSurfaceTertiary);
            _popupBorder.SetBorderBrushKey(SemanticKeys.BrushBorder04);
            _popupBorder.BorderThickness = new Thickness(1, 0, 1, 1);
            ApplyPopupCornerRadius();
            return;
        }

        _popupBorder.SetBackgroundKey(SemanticKeys.BrushMenuBackground);
        _popupBorder.SetBorderBrushKey(SemanticKeys.BrushBorder04);
        _popupBorder.BorderThickness = new Thickness(1);
        ApplyPopupCornerRadius();
    }

    /// <summary>
    /// In seamless mode only the bottom corners are rounded, matching the missing top border.
    /// </summary>
    private void ApplyPopupCornerRadius()
    {
        if (_popupBorder is null)
        {
            return;
        }

        double radius = Themes.Doubles[ComponentMetricKeys.RadiusLg];
        _popupBorder.CornerRadius = _useSeamlessPlacementSurface
            ? new CornerRadius(0, 0, radius, radius)
            : new CornerRadius(radius);
    }

    /// <summary>
    /// Called by the popup host when it needs a popup. Offsets subtract the shadow padding so the
    /// visible panel lands at the requested spot; with the default 4-pixel gap the vertical offset
    /// is 4 − 20 = −16.
    /// </summary>
    private FxPopup CreateHostPopup()
    {
        if (_popupWindowRoot == null)
        {
            throw new InvalidOperationException("KeyboardElf popup root has not been initialized.");
        }

        FxPopup popup = new()
        {
            Width = PopupWidth + PopupShadowPadding * 2,
            Height = PopupMinHeight + PopupShadowPadding * 2,
            Child = _popupWindowRoot,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            HorizontalOffset = PlacementHorizontalOffset - PopupShadowPadding,
            VerticalOffset = ResolvePopupVerticalOffset() - PopupShadowPadding,
            PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX
                                            | PopupPositionerConstraintAdjustment.ResizeX
                                            | PopupPositionerConstraintAdjustment.ResizeY,
            ShouldUseOverlayLayer = false,
            IsLightDismissEnabled = false,
            WindowManagerAddShadowHint = false,
            Topmost = true,
        };
        // When the host's own input keeps focus, the popup must not take focus from the native
        // control.
        Popup.SetTakesFocusFromNativeControl(popup, !_useExternalSearchInput);

        return popup;
    }

    private void OnPopupOpened()
    {
        WritePopupDiagnostic("opened");
        FocusSearchBox();
    }

    private void OnPopupClosed()
    {
        EndPopupDiagnostics("popup-closed");
        UpdateSearchVisualState();
    }

    /// <summary>
    /// Deactivation can come from clicking into the popup itself, so the check waits 60 ms and
    /// hides only if the pointer is not over the popup and the application is still inactive.
    /// </summary>
    private void HandleOwnerWindowDeactivated()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            await Task.Delay(DeferredDismissDelayMilliseconds);
            if (_popupHost.IsVisible && !_popupHost.IsPointerOver && !GalvaRiaWindow.IsApplicationActive())
            {
                HideHostWindow(notifyHidden: true, reason: "owner-deactivated");
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Periodic maintenance from the popup host. Dismiss checks come first; sizing, the diagnostic
    /// flush and the favorite refresh only run while the popup stays open.
    /// </summary>
    private void MaintainHostWindow()
    {
        if (!_popupHost.IsVisible)
        {
            return;
        }

        // Any of these counts as live interaction: external input focused, pointer over the popup,
        // or a popup press within the last 500 ms.
        bool hasRecentExternalInteraction = _isExternalInputFocused
                                            || _popupHost.IsPointerOver
                                            || Environment.TickCount64 - _lastPopupInteractionTick <= PopupInteractionKeepAliveMilliseconds;
        if (_useExternalSearchInput
            && !GalvaRiaWindow.IsApplicationActive()
            && !hasRecentExternalInteraction)
        {
            HideHostWindow(notifyHidden: true, reason: "application-inactive");
            return;
        }

        Control? placementTarget = _popupHost.PlacementTarget;
        if (placementTarget is null)
        {
            HideHostWindow(notifyHidden: true, reason: "target-missing");
            return;
        }

        // A target whose top level is gone, or that is hidden, can no longer anchor the popup.
        if (TopLevel.GetTopLevel(placementTarget) is null || !placementTarget.IsVisible)
        {
            HideHostWindow(notifyHidden: true, reason: "target-detached-or-hidden");
            return;
        }

        UpdatePopupSize();
        FlushPopupDiagnosticSnapshot();

        // Favorite refresh is throttled to once every 800 ms; SetFavoriteContext resets the tick
        // to force the next one.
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
    /// Posted at Input priority so focus is applied after the popup has opened; the visibility
    /// check skips the post if the popup closed in between. External-input mode never steals focus.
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

            _searchBox!.Focus();
            _searchBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// The flag is cleared right after the write, so only the TextChanged raised by this assignment
    /// is ignored. Select-all lets the next keystroke replace the text in built-in mode.
    /// </summary>
    private void SetSearchText(string? text)
    {
        _suppressSearchTextChanged = true;
        _searchBox!.Text = text ?? string.Empty;
        if (!_useExternalSearchInput)
        {
            _searchBox.SelectAll();
        }
        _suppressSearchTextChanged = false;
        UpdateSearchPlaceholderVisibility();
        UpdateSearchVisualState();
    }

    /// <summary>
    /// A confirmed row press ends handling there. Other presses refresh the keep-alive tick and, in
    /// external mode, send focus back to the external input unless the press came from the tab
    /// strip.
    /// </summary>
    private void HandlePopupPointerPressed(object? sender, PointerPressedEventArgs e)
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
    /// Walks up the visual parents from the press source to see whether it lies inside the tab
    /// strip.
    /// </summary>
    private bool IsTabStripPointerSource(Visual? source)
    {
        for (Visual? current = source; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, _tabStrip))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Confirms a row on a left press anywhere in it except the favorite star, its hit host or the
    /// delete button. Rows that are pooled but unbound have index −1 and are ignored.
    /// </summary>
    private bool TryConfirmResultRowPointerPressed(PointerPressedEventArgs e)
    {
        if (_popupBorder == null
            || !e.GetCurrentPoint(_popupBorder).Properties.IsLeftButtonPressed
            || e.Source is not Visual sourceVisual
            || TryGetRowState(sourceVisual) is not { CurrentIndex: >= 0, Item: not null } rowState
            || IsResultRowActionSource(sourceVisual, rowState))
        {
            return false;
        }

        SetSelectedIndex(rowState.CurrentIndex);
        ConfirmSelection(rowState.Item);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Focuses the text input inside the placement target, so typing keeps going to the external
    /// box after a press in the popup.
    /// </summary>
    private void BlurExternalPlacementTarget()
    {
        Control? placementTarget = _popupHost.PlacementTarget;
        if (placementTarget != null)
        {
            ResolveExternalInputFocusTarget(placementTarget).Focus();
        }
    }

    /// <summary>
    /// In external mode focus first moves to the configured sink if it is attached, otherwise to
    /// the target's top level, so the external input loses focus before the popup closes.
    /// </summary>
    private void HandleOwnerPointerDismissRequested()
    {
        if (_useExternalSearchInput)
        {
            Control? placementTarget = _popupHost.PlacementTarget;
            if (_externalInputFocusSink?.IsAttachedToVisualTree() == true)
            {
                _externalInputFocusSink.Focus();
            }
            else
            {
                TopLevel.GetTopLevel(placementTarget)?.Focus();
            }
        }

        HideHostWindow(notifyHidden: true, reason: "owner-pointer");
    }

    /// <summary>
    /// Preference order: the target itself if it is a TextBox, then a descendant TextBox that
    /// already holds focus, then the first TextBox, then the first focusable control, and finally
    /// the target.
    /// </summary>
    private static Control ResolveExternalInputFocusTarget(Control placementTarget)
    {
        if (placementTarget is TextBox)
        {
            return placementTarget;
        }

        TextBox? firstTextBox = null;
        Control? firstFocusableControl = null;
        foreach (Control descendant in placementTarget.GetVisualDescendants().OfType<Control>())
        {
            if (descendant is TextBox textBox)
            {
                if (textBox.IsKeyboardFocusWithin)
                {
                    return textBox;
                }

                firstTextBox ??= textBox;
            }

            if (firstFocusableControl == null && descendant.Focusable)
            {
                firstFocusableControl = descendant;
            }
        }

        return firstTextBox ?? firstFocusableControl ?? placementTarget;
    }

    /// <summary>
    /// The internal search row is hidden in external mode, which changes the content height, so
    /// size is recomputed.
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
    /// Sizes first, then re-applies both offsets, since the vertical offset depends on seamless
    /// mode.
    /// </summary>
    private void UpdatePopupSizeAndPosition()
    {
        UpdatePopupSize();

        var popup = _popupHost.Popup;
        if (popup is null)
        {
            return;
        }

        popup.HorizontalOffset = PlacementHorizontalOffset - PopupShadowPadding;
        popup.VerticalOffset = ResolvePopupVerticalOffset() - PopupShadowPadding;
    }

    /// <summary>
    /// Clamps the cached desired height between the minimum and the maximum and rounds up. With a
    /// desired 500, an 800-pixel window gives max 400 and min 275, so height 400 and a popup of 294
    /// by 440. The minimum is lowered to the maximum when the maximum is smaller. Returns whether
    /// the popup size or the max height changed.
    /// </summary>
    private bool UpdatePopupSize()
    {
        var popup = _popupHost.Popup;
        if (popup is null || _popupBorder is null || _popupWindowRoot is null)
        {
            return false;
        }

        double maxHeight = ResolvePopupMaxHeight();
        double minHeight = Math.Min(PopupMinHeight, maxHeight);
        bool maxHeightChanged = Math.Abs(maxHeight - _lastPopupMaxHeight) > 0.1;

        if (_isPopupSizeDirty)
        {
            _cachedDesiredPopupHeight = ResolveDesiredPopupHeight();
            _isPopupSizeDirty = false;
        }

        _lastPopupMaxHeight = maxHeight;

        double height = Math.Clamp(_cachedDesiredPopupHeight, minHeight, maxHeight);

        height = Math.Ceiling(height);

        double width = ResolvePopupWidth();
        double hostWidth = width + PopupShadowPadding * 2;
        double hostHeight = height + PopupShadowPadding * 2;
        bool sizeChanged = Math.Abs(popup.Width - hostWidth) > 0.1
                           || Math.Abs(popup.Height - hostHeight) > 0.1;

        Width = width;
        Height = height;
        _popupBorder.Width = width;
        _popupBorder.Height = height;
        _popupWindowRoot.Width = hostWidth;
        _popupWindowRoot.Height = hostHeight;
        popup.Width = hostWidth;
        popup.Height = hostHeight;

        return sizeChanged || maxHeightChanged;
    }

    /// <summary>
    /// Falls back to 254 unless width matching is on and the target has a positive width; a matched
    /// width is rounded up and at least 1.
    /// </summary>
    private double ResolvePopupWidth()
    {
        Control? placementTarget = _popupHost.PlacementTarget;
        if (!MatchPlacementTargetWidth
            || placementTarget == null
            || placementTarget.Bounds.Width <= 0)
        {
            return PopupWidth;
        }

        return Math.Max(1, Math.Ceiling(placementTarget.Bounds.Width));
    }

    /// <summary>
    /// A fixed seamless height wins. Otherwise the root is measured at the popup width with
    /// unlimited height and 2 is added for the border; NaN, infinite or non-positive results fall
    /// back to the 275 minimum.
    /// </summary>
    private double ResolveDesiredPopupHeight()
    {
        if (_fixedPopupHeight is { } fixedPopupHeight)
        {
            return fixedPopupHeight;
        }

        if (_popupRoot is null)
        {
            return PopupMinHeight;
        }

        _popupRoot.InvalidateMeasure();
        _popupRoot.Measure(new Size(ResolvePopupWidth(), double.PositiveInfinity));
        double desiredHeight = Math.Ceiling(_popupRoot.DesiredSize.Height + PopupBorderCompensation);
        return double.IsNaN(desiredHeight) || double.IsInfinity(desiredHeight) || desiredHeight <= 0
            ? PopupMinHeight
            : desiredHeight;
    }

    /// <summary>
    /// Starts from half the target's top-level height, or half the screen's working area when that
    /// top level has no height yet. In below-target mode it is further capped by the space from the
    /// popup's top edge to the bottom of the working area.
    /// </summary>
    private double ResolvePopupMaxHeight()
    {
        Control? placementTarget = _popupHost.PlacementTarget;
        bool hasAttachedPlacementTarget = placementTarget != null && IsPlacementTargetUsable(placementTarget);
        TopLevel? topLevel = hasAttachedPlacementTarget ? TopLevel.GetTopLevel(placementTarget) : null;

        double topLevelHeight = topLevel?.Bounds.Height ?? 0;
        double availableScreenHeight = 0;
        // Working-area pixels are divided by the render scaling to get device-independent units,
        // for example 1440 pixels at scaling 1.5 gives 960.
        if (topLevelHeight <= 0 && topLevel?.Screens != null)
        {
            PixelPoint anchorPoint = placementTarget!.PointToScreen(default);
            Screen? screen = topLevel.Screens.ScreenFromPoint(anchorPoint) ?? topLevel.Screens.Primary;
            if (screen != null)
            {
                double screenScaling = ResolveRenderScaling(topLevel);
                topLevelHeight = screen.WorkingArea.Height / screenScaling;
            }
        }

        if (ShouldKeepPopupBelowPlacementTarget() && hasAttachedPlacementTarget && topLevel?.Screens != null)
        {
            PixelPoint popupTopLeftPoint = placementTarget!.PointToScreen(
                new Point(0, placementTarget.Bounds.Height + ResolvePopupVerticalOffset()));
            Screen? screen = topLevel.Screens.ScreenFromPoint(popupTopLeftPoint) ?? topLevel.Screens.Primary;
            if (screen != null)
            {
                double screenScaling = ResolveRenderScaling(topLevel);
                availableScreenHeight = Math.Max(1, (screen.WorkingArea.Bottom - popupTopLeftPoint.Y) / screenScaling);
            }
        }

        // With no usable height at all, 751.5 is assumed, which yields a 375.75 maximum.
        if (topLevelHeight <= 0)
        {
            topLevelHeight = 751.5;
        }

        double maxHeight = _fixedPopupHeight is { } fixedPopupHeight
            ? fixedPopupHeight
            : Math.Max(1, topLevelHeight * PopupMaxWindowHeightRatio);
        // The 20-pixel shadow padding is taken off the space below, so 300 pixels available gives
        // at most 280.
        if (ShouldKeepPopupBelowPlacementTarget() && availableScreenHeight > 0)
        {
            maxHeight = Math.Min(maxHeight, Math.Max(1, availableScreenHeight - PopupShadowPadding));
        }

        return maxHeight;
    }

    /// <summary>
    /// External input always keeps the popup below its target, as does the KeepBelowPlacementTarget
    /// setting.
    /// </summary>
    private bool ShouldKeepPopupBelowPlacementTarget()
    {
        return _useExternalSearchInput || KeepBelowPlacementTarget;
    }

    private double ResolvePopupVerticalOffset()
    {
        return _useSeamlessPlacementSurface ? 0 : PopupOffset;
    }

    /// <summary>
    /// Treats a null top level or a non-positive scaling as 1, so divisions by it stay finite.
    /// </summary>
    private static double ResolveRenderScaling(TopLevel topLevel)
    {
        double renderScaling = topLevel?.RenderScaling ?? 1;
        return renderScaling > 0 ? renderScaling : 1;
    }

    private void UpdateSearchPlaceholderVisibility()
    {
        if (_searchPlaceholder != null && _searchBox is not FxTextBox { Variant: FxTextBoxVariant.Bare })
        {
            _searchPlaceholder.IsVisible = string.IsNullOrWhiteSpace(_searchBox!.Text)
                                           && !_searchBox.IsFocused;
        }
    }

    /// <summary>
    /// Only used in external mode. Gaining focus takes effect at once; losing focus hides only
    /// after 60 ms, and only if no newer focus change came in and nothing else holds the popup
    /// open.
    /// </summary>
    public void HandleExternalInputFocusChanged(bool isFocused)
    {
        if (!_useExternalSearchInput)
        {
            return;
        }

        int currentFocusVersion = ++_externalFocusVersion;
        _isExternalInputFocused = isFocused;
        if (isFocused)
        {
            UpdateSearchVisualState();
            return;
        }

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
    /// The popup stays up while the external input is focused, within 500 ms of a popup press,
    /// while the target has keyboard focus or pointer, or while the pointer is over the popup.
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

        Control? placementTarget = _popupHost.PlacementTarget;
        return (placementTarget is not null && (placementTarget.IsKeyboardFocusWithin || placementTarget.IsPointerOver))
               || _popupHost.IsPointerOver;
    }

    /// <summary>
    /// Default when the popup is closed or the box is neither focused nor filled, Typing when a
    /// keyword is present, and Awakened for a focused empty box.
    /// </summary>
    private void UpdateSearchVisualState()
    {
        bool hasKeyword = !string.IsNullOrWhiteSpace(_searchBox?.Text);
        bool isFocused = _searchBox?.IsFocused ?? false;

        if (!_popupHost.IsVisible || (!isFocused && !hasKeyword))
        {
            _searchVisualState = SearchVisualState.Default;
        }
        else if (hasKeyword)
        {
            _searchVisualState = SearchVisualState.Typing;
        }
        else
        {
            _searchVisualState = SearchVisualState.Awakened;
        }

        if (_clearButton != null)
        {
            _clearButton.IsVisible = hasKeyword && !_useExternalSearchInput && _searchBox is not FxTextBox { Variant: FxTextBoxVariant.Bare };
        }

        UpdateSearchChromeState(_searchBox?.IsFocused ?? false);
    }

    /// <summary>
    /// A Bare search box always gets a transparent, borderless chrome; the other variants get the
    /// active border while focused or in an active visual state.
    /// </summary>
    private void UpdateSearchChromeState(bool isFocused)
    {
        if (_searchChrome != null)
        {
            if (_searchBox is FxTextBox { Variant: FxTextBoxVariant.Bare })
            {
                _searchChrome.Background = Brushes.Transparent;
                _searchChrome.BorderBrush = Brushes.Transparent;
                _searchChrome.BorderThickness = new Thickness(0);
                return;
            }
            string borderBrushKey = SemanticKeys.BrushBorder04;
            if (isFocused || _searchVisualState is SearchVisualState.Awakened or SearchVisualState.Typing)
            {
                borderBrushKey = SemanticKeys.BrushBorderActive;
            }

            string backgroundBrushKey = SemanticKeys.BrushSurfacePrimary;
            _searchChrome.BorderBrush = Themes.Brushes[borderBrushKey];
            _searchChrome.Background = Themes.Brushes[backgroundBrushKey];
        }
    }

    /// <summary>
    /// Tries the theme's opacity variant of a brush, then the fallback brush, and finally
    /// transparent, so a missing theme key never throws here.
    /// </summary>
    private static IBrush GetOpacityBrush(string brushKey, double opacity, string fallbackBrushKey)
    {
        string opacityBrushKey = Themes.SolidColorBrushes.MakeOpacityBrushKey(brushKey, opacity);
        if (Themes.Brushes.Contains(opacityBrushKey))
        {
            return Themes.Brushes[opacityBrushKey];
        }

        return Themes.Brushes.Contains(fallbackBrushKey)
            ? Themes.Brushes[fallbackBrushKey]
            : Brushes.Transparent;
    }

    /// <summary>
    /// The diagnostic session is closed with the reason before the host hides and, when asked,
    /// calls the hidden handler.
    /// </summary>
    private void HideHostWindow(bool notifyHidden, string reason = "hide-request")
    {
        EndPopupDiagnostics(reason);
        _popupHost.Hide(notifyHidden, _hiddenHandler);
    }

    /// <summary>
    /// Status text is hidden unless isVisible is passed; showing or hiding it changes the content
    /// height, so the popup is resized.
    /// </summary>
    private void UpdateStatus(string? text, bool isVisible = false)
    {
        _statusText!.Text = text;
        _statusText.IsVisible = isVisible;
        InvalidatePopupSize();
        UpdatePopupSizeAndPosition();
    }

    private void ShowSelectionBlockedStatus()
    {
        UpdateStatus("当前面板暂不支持应用所选合约。", true);
        FocusSearchBox();
    }

    /// <summary>
    /// Clears the status, then awaits the coordinator, which reports each result through
    /// ApplySearchUpdate. The finally block records completion even when the search fails or is
    /// cancelled.
    /// </summary>
    private async Task QueueSearchAsync(string? keyword)
    {
        UpdateStatus(string.Empty, false);
        UpdateSearchVisualState();
        PopupDiagnosticSession? diagnosticSession = NotePopupDiagnosticSearchRequested();
        try
        {
            await _searchCoordinator.QueueSearchAsync(keyword, ApplySearchUpdate);
        }
        finally
        {
            NotePopupDiagnosticSearchCompleted(diagnosticSession);
        }
    }

    /// <summary>
    /// Logs any exception with its context instead of rethrowing, which lets event handlers start
    /// async work without awaiting it.
    /// </summary>
    private static async Task RunKeyboardElfOperationAsync(Func<Task> action, string failureContext)
    {
        try
        {
            await action();
        }
        catch (Exception error)
        {
            LogHelper.Quote.LogError($"KeyboardElf {failureContext}: {error}");
        }
    }

    private void ApplySearchViewState()
    {
        ApplyViewState(_searchCoordinator.BuildCurrentSearchState());
    }

    /// <summary>
    /// The coordinator decides when the remembered selection no longer applies, for example after
    /// the keyword changes.
    /// </summary>
    private void ApplySearchUpdate(KeyboardElfSearchUpdate update)
    {
        if (update.ResetSelectedItemKey)
        {
            _selectedItemKey = null;
        }

        ApplyViewState(update.ViewState);
    }

    /// <summary>
    /// Favorite flags are applied to the items before rows are bound, tabs are rebuilt before rows,
    /// and selection is restored after rows exist, because each step reads what the previous one
    /// wrote.
    /// </summary>
    private void ApplyViewState(KeyboardElfViewState state)
    {
        _viewState = state;
        ApplyFavoriteState(_viewState.Items);
        _recentHeaderHost!.IsVisible = _viewState.Mode == KeyboardElfViewMode.Recent && _viewState.ShowHeader;
        _recentHeaderText!.Text = _viewState.HeaderText;

        RebuildTabs();
        RebuildRows();
        ResetResultScrollOffset();

        bool hasResults = _viewState.Items.Count > 0;
        _resultScrollViewer!.IsVisible = hasResults;
        _emptyStateHost!.IsVisible = !hasResults;
        _emptyTitleText!.Text = _viewState.EmptyTitle;
        _emptySubtitleText!.Text = _viewState.EmptySubtitle;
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
        // An empty icon key from the view state falls back to the default empty-state graphic.
        _emptyStateIcon!.IconKey = string.IsNullOrWhiteSpace(_viewState.EmptyIconKey)
            ? FigmaIconKeys.SpecialEmptyState80
            : _viewState.EmptyIconKey!;

        if (!hasResults)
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
    /// In recent mode or with no tabs the strip is emptied and hidden, and the content loses its
    /// top margin. Otherwise the strip shows the rendered tabs with the view state's tab selected,
    /// or none when the view state has none.
    /// </summary>
    private void RebuildTabs()
    {
        if (_tabStrip is null)
        {
            return;
        }

        _renderedTabs = ResolveRenderedTabs();
        if (_viewState.Mode != KeyboardElfViewMode.Results || _renderedTabs.Count == 0)
        {
            _isSyncingTabs = true;
            _tabStrip.ItemsSource = Array.Empty<string>();
            _tabStrip.SelectedIndex = -1;
            _isSyncingTabs = false;
            _tabStrip.IsVisible = false;
            _contentGrid!.Margin = ResultContentMarginWithoutTabs;
            return;
        }

        _isSyncingTabs = true;
        _tabStrip.ItemsSource = _renderedTabs.Select(KeyboardElfPresentation.GetTabText).ToArray();
        _tabStrip.SelectedIndex = _viewState.SelectedTab.HasValue
            ? FindTabIndex(_viewState.SelectedTab.Value)
            : -1;
        string selectedTabText = _viewState.SelectedTab.HasValue
            ? KeyboardElfPresentation.GetTabText(_viewState.SelectedTab.Value)
            : "无";
        GalvaRiaAutomation.SetControl(
            _tabStrip,
            "结果分类",
            $"共 {_renderedTabs.Count} 个分类，当前 {selectedTabText}",
            AutomationControlType.Tab);
        _isSyncingTabs = false;
        _tabStrip.IsVisible = true;
        _contentGrid!.Margin = ResultContentMarginWithTabs;
    }

    /// <summary>
    /// Tabs from the view state when it asks for them; otherwise a single tab for the selected
    /// category when that option is on; otherwise none.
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

        if (ShowResultTabsWhenSingleCategory && _viewState.SelectedTab.HasValue)
        {
            return new[] { _viewState.SelectedTab.Value };
        }

        return Array.Empty<KeyboardElfTabKind>();
    }

    /// <summary>
    /// Ignores changes made by RebuildTabs and any index outside the rendered list.
    /// </summary>
    private void OnTabStripSelectionChanged(object? sender, EventArgs e)
    {
        if (_isSyncingTabs)
        {
            return;
        }

        var selectedIndex = _tabStrip!.SelectedIndex;
        if (selectedIndex < 0 || selectedIndex >= _renderedTabs.Count)
        {
            return;
        }

        SelectTab(_renderedTabs[selectedIndex]);
    }

    /// <summary>
    /// Needs the view state's own tabs; a lone tab shown only because of
    /// ShowResultTabsWhenSingleCategory does not switch anything. The tab is stored as the
    /// coordinator's preference and the view is rebuilt from its current results.
    /// </summary>
    private void SelectTab(KeyboardElfTabKind tabKind)
    {
        if (_viewState.Mode != KeyboardElfViewMode.Results || !_viewState.ShowTabs)
        {
            return;
        }

        _searchCoordinator.PreferredSearchTab = tabKind;
        _selectedItemKey = null;
        ApplySearchViewState();
        FocusSearchBox();
    }

    /// <summary>
    /// Wraps around: with 3 tabs and the current one at index 0, a delta of −1 gives (0 − 1 + 3) %
    /// 3 = 2. An unknown current tab counts as index 0.
    /// </summary>
    private void CycleTabSelection(int delta)
    {
        if (_viewState.Mode != KeyboardElfViewMode.Results || _renderedTabs.Count == 0)
        {
            return;
        }

        int currentIndex = _viewState.SelectedTab.HasValue
            ? FindTabIndex(_viewState.SelectedTab.Value)
            : 0;
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        int newIndex = (currentIndex + delta + _renderedTabs.Count) % _renderedTabs.Count;
        SelectTab(_renderedTabs[newIndex]);
    }

    /// <summary>
    /// Reuses pooled rows for the new items, creating and appending only when the pool is short,
    /// then hides the rows past the item count.
    /// </summary>
    private void RebuildRows()
    {
        for (var i = 0; i < _viewState.Items.Count; i++)
        {
            KeyboardElfItem item = _viewState.Items[i];
            Border row = i < _resultRows.Count ? _resultRows[i] : CreateRow();

            if (i >= _resultRows.Count)
            {
                _resultRows.Add(row);
                _resultHost!.Children.Add(row);
            }

            BindRow(row, item, i);
        }

        for (var i = _viewState.Items.Count; i < _resultRows.Count; i++)
        {
            ResetRow(_resultRows[i]);
        }
    }

    private void ResetResultScrollOffset()
    {
        _resultScrollViewer!.Offset = default;
    }

    /// <summary>
    /// Builds the row controls, stores them in a ResultRowState on the border's Tag, and wires
    /// hover. The favorite parts exist only when ShowFavoriteButton is set at creation, so changing
    /// it later does not add stars to pooled rows.
    /// </summary>
    private Border CreateRow()
    {
        var rowGrid = CreateResultRowGrid();

        var nameBlock = CreateResultNameBlock();
        var tagPanel = CreateResultTagPanel();

        var contentPanel = CreateResultContentPanel(nameBlock, tagPanel);
        rowGrid.Children.Add(contentPanel);

        FxToggleButton? favoriteButton = ShowFavoriteButton ? CreateFavoriteButton() : null;
        Control? favoriteHitHost = favoriteButton is null ? null : CreateFavoriteHitHost(favoriteButton);
        FxButton deleteButton = CreateHistoryDeleteButton();
        var trailingPanel = CreateResultTrailingPanel(favoriteHitHost, deleteButton);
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

        var border = CreateResultRowBorder(rowGrid, rowState);
        WireResultRowHoverHandlers(border, trailingPanel, deleteButton, favoriteHitHost, rowState);
        return border;
    }

    /// <summary>
    /// A fixed 36-pixel second column holds the star and delete controls when favorites are shown.
    /// </summary>
    private Grid CreateResultRowGrid()
    {
        return new FxGrid
        {
            ColumnDefinitions = ShowFavoriteButton
                ? new ColumnDefinitions($"*,{ResultIconSlotWidth}")
                : new ColumnDefinitions("*"),
            ColumnSpacing = 8,
            Background = Brushes.Transparent,
        };
    }

    private FxTextBlock CreateResultNameBlock()
    {
        return new FxTextBlock
        {
            Variant = FxTextBlockVariant.Small,
            FontWeight = FontWeight.Regular,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = ResolveResultNameMaxWidth(),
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

    private static StackPanel CreateResultTrailingPanel(
        Control? favoriteHitHost,
        FxButton deleteButton)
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
    /// The Tag carries the row state that TryGetRowState finds by walking up from any element
    /// inside the row.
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
    /// The row, its trailing panel, the delete button and the star host all report enter and exit,
    /// so moving between them keeps the hover on the row.
    /// </summary>
    private void WireResultRowHoverHandlers(
        Border border,
        StackPanel trailingPanel,
        FxButton deleteButton,
        Control? favoriteHitHost,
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
    /// True when the press came from inside the star, its hit host or the delete button, so those
    /// actions do not also confirm the row.
    /// </summary>
    private static bool IsResultRowActionSource(Visual source, ResultRowState rowState)
    {
        for (Visual? current = source; current != null; current = current.GetVisualParent())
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
    /// Hover is dropped only when the pointer has left the row, its trailing panel and the delete
    /// button alike; the hovered index is cleared only if it still points at this row.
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

        bool hasPointerFocus = ShouldKeepResultRowHover(border, trailingPanel, deleteButton);

        if (!hasPointerFocus)
        {
            if (_hoveredIndex == rowState.CurrentIndex)
            {
                _hoveredIndex = -1;
            }

            SetHistoryDeleteButtonState(deleteButton, isVisible: false);
            UpdateRowVisualState(rowState.CurrentIndex);
        }
    }

    /// <summary>
    /// The delete button is shown while the row is hovered; BindRow decides whether it is visible
    /// at all.
    /// </summary>
    private void SetResultRowHover(ResultRowState rowState, FxButton deleteButton)
    {
        if (rowState.CurrentIndex < 0)
        {
            return;
        }

        _hoveredIndex = rowState.CurrentIndex;
        SetHistoryDeleteButtonState(deleteButton, isVisible: true);
        UpdateRowVisualState(rowState.CurrentIndex);
    }

    private static bool ShouldKeepResultRowHover(Border border, StackPanel trailingPanel, FxButton deleteButton)
    {
        return border.IsPointerOver
               || trailingPanel.IsPointerOver
               || deleteButton.IsPointerOver;
    }

    /// <summary>
    /// Binds one item to a pooled row: highlighted name, optional type and auxiliary tags, name
    /// width, star state, and the delete button for recent mode. The trailing panel is hidden when
    /// neither action is visible.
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
        // The keyword comes from the coordinator rather than the text box, so highlights match the
        // keyword the results were built for.
        ConfigureHighlightedRuns(rowState.NameBlock, primaryText, _searchCoordinator.CurrentKeyword, SemanticKeys.BrushTextSecondary);

        rowState.TagPanel.Children.Clear();
        if (ShouldShowTypeTag(item))
        {
            rowState.TagPanel.Children.Add(CreateTypeTag(item));
        }

        if (!string.IsNullOrWhiteSpace(item.AuxiliaryTagText))
        {
            rowState.TagPanel.Children.Add(CreateAuxiliaryTag(item.AuxiliaryTagText));
        }

        RefreshResultRowLayout(rowState);

        if (rowState.FavoriteButton is not null)
        {
            rowState.FavoriteButton.IsVisible = ShowFavoriteButton;
            SetFavoriteButtonState(rowState.FavoriteButton, item.IsFavorite);
        }
        if (rowState.FavoriteHitHost is not null)
        {
            rowState.FavoriteHitHost.IsVisible = ShowFavoriteButton;
        }

        bool isRecentMode = _viewState.Mode == KeyboardElfViewMode.Recent;
        if (rowState.DeleteButton != null)
        {
            rowState.DeleteButton.IsVisible = isRecentMode && ShowHistoryDeleteButton;
            // The delete button starts at opacity 0 and only shows on hover.
            SetHistoryDeleteButtonState(rowState.DeleteButton, isVisible: false);
            GalvaRiaAutomation.SetControl(
                rowState.DeleteButton,
                "删除历史记录 " + BuildResultAutomationLabel(item),
                "从最近搜索中移除该合约",
                AutomationControlType.Button);
        }
        rowState.TrailingPanel.IsVisible = rowState.FavoriteButton?.IsVisible == true || rowState.DeleteButton?.IsVisible == true;

        UpdateResultRowAutomation(row, rowState, isSelected: index == _selectedIndex);
        UpdateRowVisualState(index);
    }

    /// <summary>
    /// Clears a row's content and index so hover, press and favorite handlers ignore it until
    /// BindRow uses it again.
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
            SetHistoryDeleteButtonState(rowState.DeleteButton, isVisible: false);
        }
    }

    /// <summary>
    /// Splits the text into runs with every case-insensitive keyword match in the brand color. For
    /// "AB-ab" with keyword "ab" the runs are "AB" highlighted, "-" plain and "ab" highlighted. A
    /// blank keyword yields one plain run, and matching continues after each match so matches never
    /// overlap.
    /// </summary>
    private void ConfigureHighlightedRuns(TextBlock titleBlock, string text, string keyword, string defaultBrushKey)
    {
        titleBlock.Inlines?.Clear();
        if (string.IsNullOrWhiteSpace(text))
        {
            titleBlock.Text = string.Empty;
            return;
        }

        titleBlock.Text = string.Empty;
        int index = string.IsNullOrWhiteSpace(keyword) ? -1 : text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            titleBlock.Inlines?.Add(new Run(text)
            {
                Foreground = Themes.Brushes[defaultBrushKey],
            });
            return;
        }

        var currentIndex = 0;
        while (index >= 0)
        {
            if (index > currentIndex)
            {
                titleBlock.Inlines?.Add(new Run(text[currentIndex..index])
                {
                    Foreground = Themes.Brushes[defaultBrushKey],
                });
            }

            titleBlock.Inlines?.Add(new Run(text.Substring(index, keyword.Length))
            {
                Foreground = Themes.Brushes[SemanticKeys.BrushTextBrand],
                FontWeight = FontWeight.Medium,
            });
            currentIndex = index + keyword.Length;
            index = text.IndexOf(keyword, currentIndex, StringComparison.OrdinalIgnoreCase);
        }

        if (currentIndex < text.Length)
        {
            titleBlock.Inlines?.Add(new Run(text[currentIndex..])
            {
                Foreground = Themes.Brushes[defaultBrushKey],
            });
        }
    }

    private static string GetResultPrimaryDisplayText(KeyboardElfItem? item)
    {
        return item?.PrimaryText?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Unbound rows lose their automation info; bound rows announce their 1-based position and
    /// whether they are selected.
    /// </summary>
    private static void UpdateResultRowAutomation(Border row, ResultRowState rowState, bool isSelected)
    {
        if (rowState.Item == null || rowState.CurrentIndex < 0)
        {
            GalvaRiaAutomation.SetRaw(row);
            return;
        }

        string selectedText = isSelected ? "当前选中，" : string.Empty;
        GalvaRiaAutomation.SetControl(
            row,
            $"第 {rowState.CurrentIndex + 1} 条结果，{BuildResultAutomationLabel(rowState.Item)}",
            selectedText + "按 Enter 确认该合约",
            AutomationControlType.ListItem);
    }

    /// <summary>
    /// Joins code, the primary text when it differs from the code, the category text and the
    /// main-contract marker; with none of them a generic label is used.
    /// </summary>
    private static string BuildResultAutomationLabel(KeyboardElfItem item)
    {
        string code = item.CodeText?.Trim() ?? string.Empty;
        string primaryText = item.PrimaryText?.Trim() ?? string.Empty;
        string categoryText = KeyboardElfPresentation.GetTabText(item.Category);
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(code))
        {
            parts.Add(code);
        }

        if (!string.IsNullOrWhiteSpace(primaryText)
            && !string.Equals(primaryText, code, StringComparison.Ordinal))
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
    /// Reserves room for the star column and the measured tags. With width matching on a 400-pixel
    /// target, favorites on and 40 pixels of tags: 400 − 96 − 40 = 264. At the default width the
    /// same tags give min(254 − 96 − 40, 158) = 118, and the result never drops below 48.
    /// </summary>
    private double ResolveResultNameMaxWidth(double reservedTagWidth)
    {
        double popupWidth = MatchPlacementTargetWidth ? ResolvePopupWidth() : PopupWidth;
        double reservedWidth = ShowFavoriteButton
            ? MatchedWidthNameReserveWithFavorite
            : MatchedWidthNameReserveWithoutFavorite;
        double matchedWidthMaxWidth = popupWidth - reservedWidth - reservedTagWidth;
        double defaultMaxWidth = MatchPlacementTargetWidth
            ? matchedWidthMaxWidth
            : Math.Min(matchedWidthMaxWidth, ShowFavoriteButton
                ? ResultNameMaxWidthWithFavorite
                : ResultNameMaxWidthWithoutFavorite);

        return Math.Max(MatchedWidthMinimumNameWidth, defaultMaxWidth);
    }

    /// <summary>
    /// Measures the name at its natural width and fixes the width to that, up to the limit, so the
    /// tags sit right after the name instead of at a fixed column. Blank names get width 0.
    /// </summary>
    private void RefreshResultRowLayout(ResultRowState rowState)
    {
        double tagPanelWidth = MeasureResultTagWidth(rowState.TagPanel);
        double nameMaxWidth = ResolveResultNameMaxWidth(tagPanelWidth);
        FxTextBlock nameBlock = rowState.NameBlock;
        nameBlock.MaxWidth = nameMaxWidth;

        if (string.IsNullOrWhiteSpace(GetResultPrimaryDisplayText(rowState.Item)))
        {
            nameBlock.Width = 0;
            return;
        }

        nameBlock.Width = double.NaN;
        nameBlock.MaxWidth = double.PositiveInfinity;
        nameBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double desiredNameWidth = Math.Ceiling(nameBlock.DesiredSize.Width);
        nameBlock.MaxWidth = nameMaxWidth;
        nameBlock.Width = Math.Clamp(desiredNameWidth, 0, nameMaxWidth);
    }

    /// <summary>
    /// Adds half the 4-pixel vertical inset, 2 pixels, to the rounded-up tag width.
    /// </summary>
    private static double MeasureResultTagWidth(StackPanel tagPanel)
    {
        if (tagPanel.Children.Count == 0)
        {
            return 0;
        }

        tagPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(tagPanel.DesiredSize.Width) + ResultRowVerticalInset * 0.5;
    }

    /// <summary>
    /// Each known category gets its own palette; anything else gets a tertiary text color on a 5
    /// percent tint.
    /// </summary>
    private FxTag CreateTypeTag(KeyboardElfItem item)
    {
        string text = item.TypeTagText;
        double width = MeasureTagWidth(text, 24);

        return item.Category switch
        {
            KeyboardElfTabKind.Futures => CreateTag(text, width, SemanticKeys.BrushYellow1, SemanticKeys.BrushYellow7, SemanticKeys.BrushYellow10, FontWeight.Regular),
            KeyboardElfTabKind.Options => CreateTag(text, width, SemanticKeys.BrushRed1, SemanticKeys.BrushRed7, SemanticKeys.BrushRed10, FontWeight.Regular),
            KeyboardElfTabKind.Arbitrage => CreateTag(text, width, SemanticKeys.BrushBrandBlue1, SemanticKeys.BrushBrandBlue7, SemanticKeys.BrushBrandBlue10, FontWeight.Regular),
            KeyboardElfTabKind.Overseas => CreateTag(text, width, SemanticKeys.BrushGreen1, SemanticKeys.BrushGreen7, SemanticKeys.BrushGreen10, FontWeight.Regular),
            KeyboardElfTabKind.ForeignExchange => CreateTag(text, width, SemanticKeys.BrushCyan1, SemanticKeys.BrushCyan7, SemanticKeys.BrushCyan10, FontWeight.Regular),
            KeyboardElfTabKind.Securities => CreateTag(text, width, SemanticKeys.BrushPurple1, SemanticKeys.BrushPurple7, SemanticKeys.BrushPurple10, FontWeight.Regular),
            _ => CreateTag(text, width, SemanticKeys.BrushTextTertiary, SemanticKeys.BrushTextTertiary, 0.05, FontWeight.Regular),
        };
    }

    private FxTag CreateAuxiliaryTag(string text)
    {
        return CreateTag(
            text,
            MeasureTagWidth(text, 18),
            SemanticKeys.BrushBrandBlue1,
            SemanticKeys.BrushBrandBlue7,
            SemanticKeys.BrushBrandBlue10,
            FontWeight.Regular);
    }

    /// <summary>
    /// Estimates 10 pixels per character plus 8, with a floor: a 2-character text gives 28, above
    /// the 24 minimum.
    /// </summary>
    private static double MeasureTagWidth(string? text, double minWidth)
    {
        return Math.Max(minWidth, (text?.Length ?? 0) * 10 + 8);
    }

    /// <summary>
    /// The background is the border color at the given opacity, falling back to the primary surface
    /// if the theme has no such variant.
    /// </summary>
    private FxTag CreateTag(string? text, double width, string foregroundBrushKey, string borderBrushKey, double opacity, FontWeight fontWeight)
    {
        var tag = new FxTag
        {
            Variant = FxTagVariant.Solid,
            Content = text,
            MinWidth = width,
            FontWeight = fontWeight,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        tag.SetForegroundKey(foregroundBrushKey);
        tag.SetBorderBrushKey(borderBrushKey);
        tag.Background = GetOpacityBrush(borderBrushKey, opacity, SemanticKeys.BrushSurfacePrimary);
        return tag;
    }

    private FxTag CreateTag(string? text, double width, string foregroundBrushKey, string borderBrushKey, string backgroundBrushKey,
        FontWeight fontWeight)
    {
        var tag = new FxTag
        {
            Variant = FxTagVariant.Solid,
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
    /// The star is 20 by 20, reusing the shadow padding value, and is never focusable so keys stay
    /// with the search box.
    /// </summary>
    private FxToggleButton CreateFavoriteButton()
    {
        var button = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.NativeResult,
            IconKey = FigmaIconKeys.CommonStar24,
            IconFillColorKey = FavoriteIconFillColorKey,
            ActiveIconFillColorKey = FavoriteActiveIconFillColorKey,
            IsChecked = false,
            Width = PopupShadowPadding,
            Height = PopupShadowPadding,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            NormalBackground = Brushes.Transparent,
            HoverBackground = Brushes.Transparent,
            ActiveBackground = Brushes.Transparent,
            ActiveHoverBackground = Brushes.Transparent,
            NormalBorderBrush = Brushes.Transparent,
            ActiveBorderBrush = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsTabStop = false,
            Focusable = false,
        };
        // Highlights the row and marks the press handled so the enclosing hit host's press
        // handler, which toggles on its own, does not also run for it; the button's Click does the
        // toggle.
        button.PointerPressed += (_, e) =>
        {
            if (TryGetRowState(button) is { CurrentIndex: >= 0 } rowState)
            {
                _hoveredIndex = rowState.CurrentIndex;
                UpdateRowVisualState(rowState.CurrentIndex);
            }
            e.Handled = true;
        };
        button.Click += (_, _) =>
        {
            if (TryGetRowState(button) is { CurrentIndex: >= 0, Item: not null } rowState)
            {
                RunKeyboardElfOperationAsync(
                    () => ToggleFavoriteAsync(rowState.Item, rowState.CurrentIndex),
                    "更新自选失败");
            }
        };

        return button;
    }

    /// <summary>
    /// The 36-pixel host stretches over the row's vertical padding by a −4 margin, so the whole
    /// height of the star column toggles the favorite.
    /// </summary>
    private Control CreateFavoriteHitHost(FxToggleButton favoriteButton)
    {
        favoriteButton.HorizontalAlignment = HorizontalAlignment.Right;

        var host = new FxGrid
        {
            Width = ResultIconSlotWidth,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, -ResultRowVerticalInset, 0, -ResultRowVerticalInset),
            Background = Brushes.Transparent,
            Children = { favoriteButton },
        };
        host.PointerPressed += (_, e) =>
        {
            if (TryGetRowState(host) is { CurrentIndex: >= 0, Item: not null } rowState)
            {
                _hoveredIndex = rowState.CurrentIndex;
                UpdateRowVisualState(rowState.CurrentIndex);
                // Marked handled so the row's bubbling handlers do not treat the press further.
                _ = RunKeyboardElfOperationAsync(
                    () => ToggleFavoriteAsync(rowState.Item, rowState.CurrentIndex),
                    "更新自选失败");
            }
            e.Handled = true;
        };

        return host;
    }

    /// <summary>
    /// Sets check state, tooltip and automation name from the favorite flag; the label falls back
    /// to a generic text when the button is not inside a bound row.
    /// </summary>
    private static void SetFavoriteButtonState(FxToggleButton button, bool isFavorite)
    {
        button.IsChecked = isFavorite;
        ToolTip.SetTip(button, isFavorite ? "删除自选" : "添加自选");
        string itemText = TryGetRowState(button) is { Item: { } item }
            ? BuildResultAutomationLabel(item)
            : "当前合约";
        GalvaRiaAutomation.SetControl(
            button,
            isFavorite ? "取消收藏 " + itemText : "收藏 " + itemText,
            isFavorite ? "从自选列表移除该合约" : "加入自选列表",
            AutomationControlType.Button);
    }

    private FxToggleButton? TryGetFavoriteButton(int index)
    {
        if (index >= 0 && index < _resultRows.Count && _resultRows[index].Tag is ResultRowState rowState)
        {
            return rowState.FavoriteButton;
        }

        return null;
    }

    /// <summary>
    /// Normalizes the item before building its key so favorite lookups agree across item sources.
    /// </summary>
    private static string BuildFavoriteItemKey(KeyboardElfItem item)
    {
        return KeyboardElfPresentation.BuildItemKey(KeyboardElfPresentation.Normalize(item));
    }

    /// <summary>
    /// isFavorite is the state before the toggle: true removes the security, false adds it as
    /// transient, to the financial list for futures markets and the stock list otherwise.
    /// </summary>
    private static Task<WatchListMutationResult> CommitFavoriteMutationAsync(
        IWatchListService watchListService,
        Security security,
        bool isFavorite)
    {
        if (isFavorite)
        {
            return watchListService.RemoveAsync(security);
        }

        WatchListType targetType = security.Market.IsFuturesSelf()
            ? WatchListType.Financial
            : WatchListType.Stock;
        return watchListService.AddAsync(security, targetType, isTransient: true);
    }

    /// <summary>
    /// Records the override and updates both key sets at once, so the star holds before the next
    /// refresh merges grid and service data.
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

    private void SetFavoriteVisualState(string? key, bool isFavorite, FxToggleButton? sourceButton)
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
    /// Updates every visible item and every bound row sharing the key, since the same contract can
    /// appear in more than one row.
    /// </summary>
    private void SetFavoriteStateByKey(string key, bool isFavorite, FxToggleButton? sourceButton)
    {
        foreach (KeyboardElfItem visibleItem in _viewState.Items.Where(visibleItem => BuildFavoriteItemKey(visibleItem) == key))
        {
            visibleItem.IsFavorite = isFavorite;
        }

        foreach (Border row in _resultRows)
        {
            if (row.Tag is not ResultRowState rowState
                || rowState.Item is null
                || rowState.FavoriteButton is null
                || BuildFavoriteItemKey(rowState.Item) != key)
            {
                continue;
            }

            SetFavoriteButtonState(rowState.FavoriteButton, isFavorite);
        }

        if (sourceButton is not null)
        {
            SetFavoriteButtonState(sourceButton, isFavorite);
        }
    }

    private int FindVisibleItemIndexByKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return -1;
        }

        return FindItemIndex(currentItem => BuildFavoriteItemKey(currentItem) == key);
    }

    /// <summary>
    /// Hidden by opacity 0 rather than IsVisible, so it keeps its space in the row and appears on
    /// hover without re-layout.
    /// </summary>
    private FxButton CreateHistoryDeleteButton()
    {
        FxButton button = new()
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Normal,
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
            Foreground = Themes.Brushes[SemanticKeys.BrushTextTertiary],
            Opacity = 0,
            IsTabStop = false,
            Content = new FxBorder
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Background = GetOpacityBrush(SemanticKeys.BrushTextPrimary, 0.08, SemanticKeys.BrushSurfacePrimary),
                Child = new GalvaRiaIcon(
                    FigmaIconKeys.CommonClose24,
                    SemanticKeys.BrushIconSecondary,
                    SemanticKeys.BrushIconPrimary)
                {
                    Width = 12,
                    Height = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        button.Click += (_, _) =>
        {
            // Clicks while it is transparent are ignored.
            if (button.Opacity <= 0)
            {
                return;
            }

            if (TryGetRowState(button) is { Item: { } item })
            {
                RunKeyboardElfOperationAsync(() => RemoveHistoryItemAsync(item), "删除历史记录失败");
            }
        };
        // Marks the press handled so it does not bubble further up the row.
        button.PointerPressed += (_, e) => e.Handled = true;
        return button;
    }

    private static void SetHistoryDeleteButtonState(FxButton button, bool isVisible)
    {
        double targetOpacity = isVisible ? 1 : 0;
        if (Math.Abs(button.Opacity - targetOpacity) < 0.001)
        {
            return;
        }

        button.Opacity = targetOpacity;
    }

    /// <summary>
    /// A removal counts only when a history provider exists and reports success; the current
    /// keyword is then searched again to reload the list.
    /// </summary>
    private async Task RemoveHistoryItemAsync(KeyboardElfItem item)
    {
        bool removed = _historyDataProvider != null;
        if (removed)
        {
            removed = await _historyDataProvider!.RemoveHistoryAsync(item);
        }

        if (removed)
        {
            await QueueSearchAsync(_searchCoordinator.CurrentKeyword);
        }
    }

    /// <summary>
    /// Toggles against the watch-list service. Blank keys, a mutation already running for the key,
    /// invalid securities, a missing service or a failed call all restore the original star state.
    /// Success updates the caches and every row with the key, then keeps that item selected.
    /// </summary>
    private async Task ToggleFavoriteAsync(KeyboardElfItem item, int index)
    {
        FxToggleButton? sourceButton = TryGetFavoriteButton(index);
        string key = BuildFavoriteItemKey(item);
        bool originalIsFavorite = item.IsFavorite;
        // HashSet.Add returns false when the key is already present, which is what refuses a
        // concurrent second toggle.
        if (string.IsNullOrWhiteSpace(key) || !_favoriteMutationKeys.Add(key))
        {
            SetFavoriteVisualState(key, originalIsFavorite, sourceButton);
            return;
        }

        Security security = item.Security ?? Security.BadSecurity;
        try
        {
            if (Security.IsNullOrBad(security))
            {
                SetFavoriteVisualState(key, originalIsFavorite, sourceButton);
                ToastService.ShowError("当前合约无效，无法更新自选。", 3000);
                return;
            }

            IWatchListService? watchListService = ServiceLocator.GetService<IWatchListService>();
            if (watchListService == null)
            {
                SetFavoriteVisualState(key, originalIsFavorite, sourceButton);
                ToastService.ShowError("自选服务不可用。", 3000);
                return;
            }

            WatchListMutationResult mutationResult = await CommitFavoriteMutationAsync(watchListService, security, originalIsFavorite);
            if (!mutationResult.IsSuccess)
            {
                SetFavoriteVisualState(key, originalIsFavorite, sourceButton);
                ToastService.ShowError(originalIsFavorite ? "取消自选失败，请稍后重试。" : "加入自选失败，请稍后重试。", 3000);
                FocusSearchBox();
                return;
            }

            bool isFavorite = !originalIsFavorite;
            ApplyFavoriteCacheMutation(key, isFavorite);

            // Remembering the key keeps the toggled item selected when the list is rebuilt later.
            _selectedItemKey = key;
            SetFavoriteStateByKey(key, isFavorite, sourceButton);
            int visibleItemIndex = FindVisibleItemIndexByKey(key);
            if (visibleItemIndex >= 0)
            {
                SetSelectedIndex(visibleItemIndex, false);
            }

            UpdateStatus(string.Empty);
            FocusSearchBox();
        }
        finally
        {
            // The in-flight marker is released on every exit, including errors and the early
            // returns above.
            _favoriteMutationKeys.Remove(key);
        }
    }

    private GalvaRiaIcon CreateEmptyStateGraphic()
    {
        return new GalvaRiaIcon(FigmaIconKeys.SpecialEmptyState80)
        {
            SizePattern = IconSizePattern.FixedSmall,
            Width = 80,
            Height = 80,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    private static bool ShouldShowTypeTag(KeyboardElfItem item)
    {
        return !string.IsNullOrWhiteSpace(item.TypeTagText);
    }

    /// <summary>
    /// Selects the item with the remembered key if it is still listed, otherwise the first item,
    /// without scrolling.
    /// </summary>
    private void RestoreSelection()
    {
        if (_viewState.Items.Count == 0)
        {
            _selectedIndex = -1;
            return;
        }

        var targetIndex = 0;
        if (!string.IsNullOrWhiteSpace(_selectedItemKey))
        {
            var matchedIndex = FindItemIndex(item => KeyboardElfPresentation.BuildItemKey(item) == _selectedItemKey);
            targetIndex = matchedIndex >= 0 ? matchedIndex : 0;
        }

        SetSelectedIndex(targetIndex, scrollIntoView: false);
    }

    /// <summary>
    /// Stops at the last item; from no selection (−1) it selects index 0.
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
    /// Stops at the first item; from no selection it also selects index 0.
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
    /// Clamps into the item range and records the key. With no items, selection, key and hover are
    /// all cleared. Only the old and new rows are repainted.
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

        var previousIndex = _selectedIndex;
        _selectedIndex = Math.Clamp(index, 0, _viewState.Items.Count - 1);
        _selectedItemKey = KeyboardElfPresentation.BuildItemKey(_viewState.Items[_selectedIndex]);

        if (previousIndex != _selectedIndex)
        {
            UpdateRowVisualState(previousIndex);
        }

        UpdateRowVisualState(_selectedIndex);

        if (scrollIntoView && _selectedIndex >= 0 && _selectedIndex < _resultRows.Count)
        {
            _resultRows[_selectedIndex].BringIntoView();
        }
    }

    /// <summary>
    /// Selected rows get the active background; hovered, unselected rows get the hover background.
    /// Both make the name medium weight, and the runs are rebuilt because the plain color changes
    /// with emphasis.
    /// </summary>
    private void UpdateRowVisualState(int index)
    {
        if (index < 0 || index >= _resultRows.Count)
        {
            return;
        }

        var isSelected = index == _selectedIndex;
        var isHovered = index == _hoveredIndex;
        Border border = _resultRows[index];
        if (border.Tag is ResultRowState rowState)
        {
            const string normalBrushKey = SemanticKeys.BrushTextSecondary;
            const string emphasizedBrushKey = SemanticKeys.BrushTextHover;
            bool emphasized = isSelected || isHovered;
            string nameBrushKey = emphasized ? emphasizedBrushKey : normalBrushKey;
            rowState.NameBlock.FontWeight = emphasized ? FontWeight.Medium : FontWeight.Regular;
            string primaryText = GetResultPrimaryDisplayText(rowState.Item);
            ConfigureHighlightedRuns(rowState.NameBlock, primaryText, _searchCoordinator.CurrentKeyword, nameBrushKey);
            RefreshResultRowLayout(rowState);
            UpdateResultRowAutomation(border, rowState, isSelected);
        }

        if (isSelected)
        {
            border.Background = Themes.Brushes[SemanticKeys.BrushSurfaceActive];
            border.BorderBrush = Brushes.Transparent;
            return;
        }

        border.Background = isHovered
            ? Themes.Brushes[SemanticKeys.BrushSurfaceHover]
            : Brushes.Transparent;
        border.BorderBrush = Brushes.Transparent;
    }

    /// <summary>
    /// Builds keys from grids and the last service set, applies local overrides, swaps the
    /// snapshot, then starts a throttled service query that is not awaited.
    /// </summary>
    private void RefreshFavoriteState(bool updateVisibleRows = false)
    {
        _lastFavoriteRefreshTick = Environment.TickCount64;
        var favoriteKeys = ResolveFavoriteKeys(_favoriteContext, _serviceFavoriteKeys);
        ApplyFavoriteOverrides(favoriteKeys);
        ApplyFavoriteSnapshot(favoriteKeys, updateVisibleRows);
        _ = EnsureServiceFavoriteKeysAsync(updateVisibleRows);
    }

    private void ApplyFavoriteState(IReadOnlyList<KeyboardElfItem> items)
    {
        KeyboardElfPresentation.ApplyFavoriteState(items, _favoriteKeys);
    }

    /// <summary>
    /// Nothing happens when the set is unchanged; otherwise items are re-flagged, and visible rows
    /// only when asked and the popup is open.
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
        for (var i = 0; i < _resultRows.Count; i++)
        {
            if (_resultRows[i].Tag is ResultRowState { Item: not null } rowState
                && rowState.FavoriteButton is not null)
            {
                SetFavoriteButtonState(rowState.FavoriteButton, rowState.Item.IsFavorite);
            }
        }
    }

    /// <summary>
    /// An override that the merged keys already agree with is dropped; one that disagrees is forced
    /// into the set. For example, a just-added key missing from a stale grid read is added back,
    /// and its override stays until a read contains it.
    /// </summary>
    private void ApplyFavoriteOverrides(HashSet<string> favoriteKeys)
    {
        if (_favoriteStateOverrides.Count == 0)
        {
            return;
        }

        var confirmedKeys = new List<string>();
        foreach (KeyValuePair<string, bool> favoriteOverride in _favoriteStateOverrides)
        {
            if (favoriteKeys.Contains(favoriteOverride.Key) == favoriteOverride.Value)
            {
                confirmedKeys.Add(favoriteOverride.Key);
            }
            else if (favoriteOverride.Value)
            {
                favoriteKeys.Add(favoriteOverride.Key);
            }
            else
            {
                favoriteKeys.Remove(favoriteOverride.Key);
            }
        }

        foreach (var key in confirmedKeys)
        {
            _favoriteStateOverrides.Remove(key);
        }
    }

    /// <summary>
    /// At most one query runs at a time and a new one starts at most every 3000 ms; the tick is set
    /// before the await, so a failed query also waits out the interval.
    /// </summary>
    private async Task EnsureServiceFavoriteKeysAsync(bool updateVisibleRows)
    {
        if (_favoriteServiceRefreshInFlight)
        {
            return;
        }

        if (Environment.TickCount64 - _lastFavoriteServiceRefreshTick < FavoriteServiceRefreshIntervalMilliseconds)
        {
            return;
        }

        IWatchListService? watchListService = ServiceLocator.GetService<IWatchListService>();
        if (watchListService == null)
        {
            return;
        }

        _favoriteServiceRefreshInFlight = true;
        _lastFavoriteServiceRefreshTick = Environment.TickCount64;

        try
        {
            WatchListQueryResult queryResult = await watchListService.QueryAllAsync();
            if (!queryResult.IsSuccess)
            {
                return;
            }

            var serviceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Security security in queryResult.Securities.Where(security => !Security.IsNullOrBad(security)))
            {
                serviceKeys.Add(security.Market?.ToString() + ":" + security.Code?.ToString());
            }

            // The new keys are applied on the UI thread, and only when they differ from the last
            // service set.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_serviceFavoriteKeys.SetEquals(serviceKeys))
                {
                    return;
                }

                _serviceFavoriteKeys.Clear();
                _serviceFavoriteKeys.UnionWith(serviceKeys);
                var favoriteKeys = ResolveFavoriteKeys(_favoriteContext, _serviceFavoriteKeys);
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
    /// Starts from the extra keys, then adds keys from the context control if it is a security grid
    /// and from every security grid found under its top level, or under the context itself when it
    /// has none.
    /// </summary>
    private static HashSet<string> ResolveFavoriteKeys(Control? favoriteContext, IEnumerable<string>? extraKeys = null)
    {
        var favoriteKeys = extraKeys != null
            ? new HashSet<string>(extraKeys, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Control? root = TopLevel.GetTopLevel(favoriteContext) ?? favoriteContext;
        if (root == null)
        {
            return favoriteKeys;
        }

        if (favoriteContext is ISecurityGrid contextSecurityGrid)
        {
            CollectFavoriteKeys(favoriteKeys, contextSecurityGrid);
        }

        foreach (ISecurityGrid securityGrid in LogicTreeHelper.FindLogicalChildren<ISecurityGrid>(root))
        {
            CollectFavoriteKeys(favoriteKeys, securityGrid);
        }

        return favoriteKeys;
    }

    /// <summary>
    /// Only watch-list grids count. Their local securities are used, or the displayed ones when the
    /// local list is null or empty.
    /// </summary>
    private static void CollectFavoriteKeys(HashSet<string> favoriteKeys, ISecurityGrid securityGrid)
    {
        if (!IsWatchListGrid(securityGrid))
        {
            return;
        }

        IList<Security>? securities = securityGrid.LocalSecurities;
        if (securities == null || securities.Count <= 0)
        {
            if (securityGrid.DisplayedSecurities != null)
            {
                securities = securityGrid.DisplayedSecurities;
            }
        }

        if (securities == null)
        {
            return;
        }

        foreach (Security item in securities.Where(item => !Security.IsNullOrBad(item)))
        {
            favoriteKeys.Add(item.Market?.ToString() + ":" + item.Code?.ToString());
        }
    }

    /// <summary>
    /// A grid counts when it is the favorites block or its configuration names a known watch-list
    /// type.
    /// </summary>
    private static bool IsWatchListGrid(ISecurityGrid securityGrid)
    {
        if (securityGrid.GridBlock == Blocks.my_favourite)
        {
            return true;
        }

        return securityGrid is IPaintGridBusinessConfig businessConfig &&
               businessConfig.CurrentSecurityGridConfig is { CurrentWatchListType: not WatchListType.Unknown };
    }

    /// <summary>
    /// Walks up the visual parents to the nearest border carrying a ResultRowState, or returns null
    /// when the control is not inside a result row.
    /// </summary>
    private static ResultRowState? TryGetRowState(Visual control)
    {
        for (Visual? current = control; current != null; current = current.GetVisualParent())
        {
            if (current is Border border && border.Tag is ResultRowState rowState)
            {
                return rowState;
            }
        }

        return null;
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        e.Handled = HandleSearchKeyDown(e);
    }

    /// <summary>
    /// Returns whether the key was consumed. Up and Down move the selection, Left and Right switch
    /// tabs only at the caret edges, Tab cycles tabs when shown, Enter confirms and Escape hides.
    /// </summary>
    private bool HandleSearchKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                SelectNext();
                return true;
            case Key.Up:
                SelectPrevious();
                return true;
            case Key.Left when CanCycleTabsByArrow(isLeftArrow: true):
                CycleTabSelection(-1);
                return true;
            case Key.Right when CanCycleTabsByArrow(isLeftArrow: false):
                CycleTabSelection(1);
                return true;
            // Enter is consumed even when nothing is selected, so it never reaches the host.
            case Key.Enter:
                if (_selectedIndex >= 0 && _selectedIndex < _viewState.Items.Count)
                {
                    ConfirmSelection(_viewState.Items[_selectedIndex]);
                }

                return true;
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
        }

        return false;
    }

    /// <summary>
    /// Arrows switch tabs only in built-in mode, with no text selected and the caret at the start
    /// for Left or at the end for Right; otherwise they move the caret as usual.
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

        if (_searchBox!.SelectionStart != _searchBox.SelectionEnd)
        {
            return false;
        }

        var text = _searchBox.Text ?? string.Empty;
        return isLeftArrow
            ? _searchBox.CaretIndex <= 0
            : _searchBox.CaretIndex >= text.Length;
    }

    /// <summary>
    /// The handler's answer decides the outcome: true clears the text, hides the popup and in
    /// external mode refocuses the external input, while false or no handler shows a blocked
    /// status. The index is found by reference, so it is −1 if the item is no longer listed.
    /// </summary>
    private void ConfirmSelection(KeyboardElfItem item)
    {
        KeyboardElfResultArgs result = new()
        {
            SelectedItem = item,
            SearchText = _searchBox?.Text ?? string.Empty,
            SelectedIndex = FindItemIndex(currentItem => ReferenceEquals(currentItem, item)),
        };

        Func<KeyboardElfResultArgs, bool>? selectedHandler = _selectedHandler;
        bool isHandled = false;
        if (selectedHandler != null)
        {
            try
            {
                _isConfirmingSelection = true;
                isHandled = selectedHandler(result);
            }
            finally
            {
                _isConfirmingSelection = false;
            }
        }

        if (isHandled)
        {
            SetSearchText(string.Empty);
            Hide();
            if (_useExternalSearchInput)
            {
                BlurExternalPlacementTarget();
            }
        }
        else
        {
            ShowSelectionBlockedStatus();
        }
    }

    private int FindTabIndex(KeyboardElfTabKind tabKind)
    {
        for (int i = 0; i < _renderedTabs.Count; i++)
        {
            if (_renderedTabs[i] == tabKind)
            {
                return i;
            }
        }

        return -1;
    }

    private int FindItemIndex(Func<KeyboardElfItem, bool> predicate)
    {
        for (int i = 0; i < _viewState.Items.Count; i++)
        {
            if (predicate(_viewState.Items[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Closes any earlier session first, then opens one only for inner users on the UI thread and
    /// logs the environment once.
    /// </summary>
    private void BeginPopupDiagnostics(Control? target)
    {
        EndPopupDiagnostics("show-again");
        if (!Authentication.CurrentUser.IsInnerUser || !Dispatcher.UIThread.CheckAccess())
        {
            return;
        }

        long timestamp = Environment.TickCount64;
        _popupDiagnosticSession = new PopupDiagnosticSession
        {
            Id = Interlocked.Increment(ref _nextPopupDiagnosticSessionId),
            OpenedAt = timestamp,
            LastChangedAt = timestamp,
            Target = target,
        };
        WritePopupDiagnostic("open-request", includeEnvironment: true);
    }

    private PopupDiagnosticSession? NotePopupDiagnosticSearchRequested()
    {
        PopupDiagnosticSession? session = _popupDiagnosticSession;
        if (session == null)
        {
            return null;
        }

        session.SearchRequests++;
        MarkPopupDiagnosticSnapshotPending(session);
        return session;
    }

    /// <summary>
    /// Ignores completions from a session that has since ended or been replaced.
    /// </summary>
    private void NotePopupDiagnosticSearchCompleted(PopupDiagnosticSession? session)
    {
        if (session == null || session != _popupDiagnosticSession)
        {
            return;
        }

        session.SearchCompletions++;
        MarkPopupDiagnosticSnapshotPending(session);
    }

    private void NotePopupDiagnosticViewUpdated()
    {
        PopupDiagnosticSession? session = _popupDiagnosticSession;
        if (session == null)
        {
            return;
        }

        session.ViewUpdates++;
        MarkPopupDiagnosticSnapshotPending(session);
    }

    private static void MarkPopupDiagnosticSnapshotPending(PopupDiagnosticSession session)
    {
        session.LastChangedAt = Environment.TickCount64;
        session.SnapshotPending = true;
    }

    /// <summary>
    /// Writes a "settled" line once the session has been quiet for 500 ms after its last change.
    /// </summary>
    private void FlushPopupDiagnosticSnapshot()
    {
        PopupDiagnosticSession? session = _popupDiagnosticSession;
        if (session == null || !session.SnapshotPending
            || Environment.TickCount64 - session.LastChangedAt < PopupDiagnosticSettleMilliseconds)
        {
            return;
        }

        session.SnapshotPending = false;
        WritePopupDiagnostic("settled");
    }

    /// <summary>
    /// Clears the target reference so the session no longer holds the control after it ends.
    /// </summary>
    private void EndPopupDiagnostics(string reason)
    {
        PopupDiagnosticSession? session = _popupDiagnosticSession;
        if (session == null)
        {
            return;
        }

        WritePopupDiagnostic("end", reason);
        session.Target = null;
        _popupDiagnosticSession = null;
    }

    /// <summary>
    /// Drops the session when the user is not an inner user, when called off the UI thread, or when
    /// writing fails, so diagnostics never throw into popup logic. A failing snapshot is logged as
    /// its error type name.
    /// </summary>
    private void WritePopupDiagnostic(string phase, string reason = "none", bool includeEnvironment = false)
    {
        PopupDiagnosticSession? session = _popupDiagnosticSession;
        if (session == null)
        {
            return;
        }

        if (!Authentication.CurrentUser.IsInnerUser || !Dispatcher.UIThread.CheckAccess())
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
            catch (Exception error)
            {
                snapshot = "snapshotError=" + error.GetType().Name;
            }

            string environment = includeEnvironment
                ? $" osVersion={ApplicationHelper.GetOperatingSystemVersionLabel()} os=\"{RuntimeInformation.OSDescription}\" osArch={RuntimeInformation.OSArchitecture} processArch={RuntimeInformation.ProcessArchitecture} app={ApplicationHelper.GetExeVersion()} avalonia={typeof(Control).Assembly.GetName().Version}"
                : string.Empty;
            LogHelper.Quote.LogWhenInnerUser(
                $"[KeyboardElfPopupDiag] session={Environment.ProcessId}.{session.Id} instance={RuntimeHelpers.GetHashCode(this)} phase={phase} reason={reason} ageMs={Environment.TickCount64 - session.OpenedAt}{environment} {snapshot}"
                , Authentication.CurrentUser.IsInnerUser);
        }
        catch
        {
            session.Target = null;
            _popupDiagnosticSession = null;
        }
    }

    /// <summary>
    /// Collects popup, focus, row, theme, screen and layout state in one invariant-culture line,
    /// counting visible and attached rows and describing the first visible row.
    /// </summary>
    private string BuildPopupDiagnosticSnapshot(PopupDiagnosticSession session)
    {
        FxPopup? popup = _popupHost.Popup;
        Control? target = session.Target;
        Window? ownerWindow = target is null ? null : TopLevel.GetTopLevel(target) as Window;
        TopLevel? rootTopLevel = _popupWindowRoot is null ? null : TopLevel.GetTopLevel(_popupWindowRoot);
        Border? firstRow = null;
        var visibleRows = 0;
        var attachedRows = 0;
        foreach (Border row in _resultRows)
        {
            if (!row.IsVisible)
            {
                continue;
            }

            firstRow ??= row;
            visibleRows++;
            if (row.IsAttachedToVisualTree())
            {
                attachedRows++;
            }
        }

        TextBlock? firstNameBlock = (firstRow?.Tag as ResultRowState)?.NameBlock;
        Point? firstRowPosition = firstRow is null || rootTopLevel is null
            ? null
            : firstRow.TranslatePoint(new Point(), rootTopLevel);

        PixelPoint? targetScreenPosition = target is not null && target.IsAttachedToVisualTree()
            ? target.PointToScreen(default)
            : null;
        Screen? targetScreen = targetScreenPosition.HasValue
            ? ownerWindow?.Screens.ScreenFromPoint(targetScreenPosition.Value)
            : null;

        var builder = new StringBuilder();
        builder.Append(CultureInfo.InvariantCulture, $"open={popup?.IsOpen} overlayRequested={popup?.ShouldUseOverlayLayer} overlayActual={popup?.IsUsingOverlayLayer} root={rootTopLevel?.GetType().Name ?? "none"} externalInput={_useExternalSearchInput} externalFocused={_isExternalInputFocused} targetFocusWithin={target?.IsKeyboardFocusWithin} popupPointer={_popupHost.IsPointerOver} ownerActive={ownerWindow?.IsActive} appActive={GalvaRiaWindow.IsApplicationActive()} ");
        builder.Append(CultureInfo.InvariantCulture, $"mode={_viewState.Mode} items={_viewState.Items.Count} rowCache={_resultRows.Count} rowChildren={_resultHost?.Children.Count} visibleRows={visibleRows} attachedRows={attachedRows} requests={session.SearchRequests} completions={session.SearchCompletions} viewUpdates={session.ViewUpdates} ");
        builder.Append(CultureInfo.InvariantCulture, $"theme={ThemeManager.Current.CurrentThemeId} rootTheme={rootTopLevel?.ActualThemeVariant} transparency={rootTopLevel?.ActualTransparencyLevel} transparencyHint=[{(rootTopLevel is null ? string.Empty : string.Join(",", rootTopLevel.TransparencyLevelHint))}] fallback={DescribePopupDiagnosticBrush(rootTopLevel?.TransparencyBackgroundFallback)} rootBrush={DescribePopupDiagnosticBrush(rootTopLevel?.Background)} menuBrush={DescribePopupDiagnosticBrush(_popupBorder?.Background)} nameBrush={DescribePopupDiagnosticBrush(firstNameBlock?.Foreground)} ");
        builder.Append(CultureInfo.InvariantCulture, $"targetScreen={targetScreenPosition} workArea={targetScreen?.WorkingArea} rootScreen={rootTopLevel?.PointToScreen(default)} scale={rootTopLevel?.RenderScaling} client={rootTopLevel?.ClientSize} popupSize={popup?.Width:F1},{popup?.Height:F1} maxHeight={_lastPopupMaxHeight:F1} rowPosition={firstRowPosition} rowInHost={firstRow is not null && firstRow.GetVisualParent() == _resultHost} rowSameRoot={firstRow is not null && rootTopLevel is not null && TopLevel.GetTopLevel(firstRow) == rootTopLevel} scrollOffset={_resultScrollViewer?.Offset} viewport={_resultScrollViewer?.Viewport} extent={_resultScrollViewer?.Extent} ");
        builder.Append(CultureInfo.InvariantCulture, $"target[{DescribePopupDiagnosticControl(target)}] owner[{DescribePopupDiagnosticControl(ownerWindow)}] content[{DescribePopupDiagnosticControl(_popupWindowRoot)}] surface[{DescribePopupDiagnosticControl(_popupBorder)}] list[{DescribePopupDiagnosticControl(_resultScrollViewer)}] empty[{DescribePopupDiagnosticControl(_emptyStateHost)}] firstRow[{DescribePopupDiagnosticControl(firstRow)}] name[{DescribePopupDiagnosticControl(firstNameBlock)}]");
        return builder.ToString();

    }

    private static string DescribePopupDiagnosticControl(Control? control)
    {
        if (control == null)
        {
            return "none";
        }

        return FormattableString.Invariant(
            $"{control.GetType().Name};attached={control.IsAttachedToVisualTree()};visible={control.IsEffectivelyVisible};opacity={control.Opacity:F2};bounds={control.Bounds};desired={control.DesiredSize};measureValid={control.IsMeasureValid};arrangeValid={control.IsArrangeValid};clip={control.ClipToBounds}");
    }

    /// <summary>
    /// Solid brushes print their color and opacity; other brushes print their type name, and null
    /// prints "none".
    /// </summary>
    private static string DescribePopupDiagnosticBrush(IBrush? brush)
    {
        return brush is ISolidColorBrush solidBrush
            ? FormattableString.Invariant($"{solidBrush.Color}@{solidBrush.Opacity:F2}")
            : brush?.GetType().Name ?? "none";
    }

    private enum SearchVisualState
    {
        Default,
        Awakened,
        Typing,
    }

    /// <summary>
    /// Counters and timestamps for one open-to-close span of the popup, used only for the
    /// diagnostic log.
    /// </summary>
    private sealed class PopupDiagnosticSession
    {
        public required long Id { get; init; }
        public required long OpenedAt { get; init; }
        public Control? Target { get; set; }
        public long LastChangedAt { get; set; }
        /// <summary>
        /// Starts pending so the first quiet maintenance tick always writes a settled line.
        /// </summary>
        public bool SnapshotPending { get; set; } = true;
        public int SearchRequests { get; set; }
        public int SearchCompletions { get; set; }
        public int ViewUpdates { get; set; }
    }

    /// <summary>
    /// Per-row state stored on the row border's Tag. CurrentIndex is −1 and Item is null while the
    /// row is pooled but not bound.
    /// </summary>
    private sealed class ResultRowState
    {
        public KeyboardElfItem? Item { get; set; }
        public required FxTextBlock NameBlock { get; init; }
        public required StackPanel TagPanel { get; init; }
        public required StackPanel TrailingPanel { get; init; }
        public FxToggleButton? FavoriteButton { get; init; }
        public Control? FavoriteHitHost { get; init; }
        public FxButton? DeleteButton { get; init; }
        public int CurrentIndex { get; set; } = -1;
    }
}
