/*
 * Hosts a custom-drawn security quote grid: the widget keeps a `DrawingGrid` and two overlaid
 * scroll bars, and mirrors most of its settings into a shared `GridDataProvider`. Size changes are
 * split into two paths. A widget that first becomes renderable outside a drag restarts the data
 * feed. Any other real size change only re-lays out the grid and may issue one initial data
 * request. During an interactive drag, `BeginInteractiveResize` records the start size and
 * `EndInteractiveResize` decides once whether to restart the feed. Assigning displayed or local
 * security lists clears selection, ordering, alias and market caches before requesting data for
 * the new rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Http;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Model.Events.Grid;
using GalvaRia.Model.Events.Quote;
using GalvaRia.Model.Events.Settings;
using GalvaRia.ServiceBase.Events;
using GalvaRia.Util;
using System.ComponentModel;

namespace GalvaRia.Widgets.SecurityPaintGrid;
public partial class SecurityPaintGridBaseWidget :
    Widget,
    ISecurityGrid,
    ISecuritySettable,
    ISecuritySelectionReceiver,
    ISecurityGridSelectionInterface,
    ISecurityGridViewInterface,
    ISecurityGridScrollBar,
    ISecurityGridEventNotifier,
    IDisposable,
    IBoardTypeSettable,
    IPaintGridBusinessConfig
{
    /// <summary>
    /// Both width and height must be at least 10 for the widget to count as renderable; this is
    /// checked in the size-change handler, the restart test and `EndInteractiveResize`.
    /// </summary>
    private const double MinimumRenderableSize = 10d;
    private IDisposable? _riseTypeSubscription;
    private IDisposable? _gridHeaderLayoutSubscription;
    private IDisposable? _settingsAppliedSubscription;
    /// <summary>
    /// The drawing panel must be strictly wider than 100 before request fields are recomputed or an
    /// initial request is triggered; a width of exactly 100 does not qualify.
    /// </summary>
    private const double MinimumRequestableGridWidth = 100d;
    private bool _isGridInteractiveResizeActive;
    private Size _gridInteractiveResizeStartSize;
    /// <summary>
    /// Set when an initial data request is deferred because a drag is in progress;
    /// `EndInteractiveResize` reads it so it still restarts the feed even when the final size
    /// equals the start size.
    /// </summary>
    private bool _hasPendingInitialGridDataRequest;
    /// <summary>
    /// Keeps the initial post-resize request to one firing; it is cleared again only when the panel
    /// shrinks to 100 or narrower.
    /// </summary>
    private bool _hasTriggeredInitialGridDataRequestAfterResize;
    private const int DefaultScrollStepCount = 3;
    /// <summary>
    /// Bounds used to clamp `FrozenColumnCount`.
    /// </summary>
    private const int FrozenColumnCountMinimum = 0;
    private const int FrozenColumnCountMaximum = 10;
    private int _tempFrozenColumnNumber;
    private const int MaxVisibleNoteTitleLength = 4;
    protected System.Timers.Timer? _requestAgaintimer;
    private List<Security>? _subscribedSecurities;
    private DispatcherOperation? _pushUIOperation;
    private const string RealtimeFeedKeyPrefix = "security-paint-grid:realtime";
    private readonly WidgetFeedScope _feedScope;
    private bool _suppressHorizontalScrollValueChanged;
    private bool _suppressVerticalScrollValueChanged;
    private board_type _mBoardType;
    protected int _selectedIndex = 0;
    private const string SAVE_SCHEME_KEY = nameof(SecurityPaintGridBaseWidget) + "_SaveScheme";
    /// <summary>
    /// Tick interval of `_activeScrollSnapshotTimer`, set in the constructor.
    /// </summary>
    internal const int ActiveScrollSnapshotIntervalMilliseconds = 100;
    private bool _activeScrollSnapshotPending;
    private bool _activeScrollSnapshotScheduled;
    private bool _activeScrollSnapshotRequestInFlight;
    private long? _lastActiveScrollSnapshotTick;
    private const string SCROLL_REQUEST_KEY = nameof(SecurityPaintGridBaseWidget) + "_ScrollRequest";
    /// <summary>
    /// Volatile because `OnNoteChanged` reads it before it knows whether it is on the UI thread.
    /// </summary>
    private volatile bool _isDisposing;
    double _wheelDeltaAccumulator;
    private List<RelatedQuotationDefinition>? _outDefineHeaderList;
    bool _gridHeaderIsHide;
    bool _isPointerOverScrollHost;
    bool _isScrollBarPointerPressed;
    bool _verticalScrollBarHasScrollableContent;
    bool _horizontalScrollBarHasScrollableContent;
    private PaintGridConfig? _currentSecurityGridConfig;
    private List<Market>? _localMarkets;
    /// <summary>
    /// Volatile; the `GridBlock` and `LocalMarkets` setters reset it to null.
    /// </summary>
    private volatile List<Security>? _cachedFullSecurityList;
    private Security? _pendingKeyboardScrollSelection;
    public override SecuritySelectionRole SecuritySelectionRole => SecuritySelectionRole.Receiver;
    /// <summary>
    /// Takes the restart decision from the previous and new sizes, then runs the base handler. It
    /// returns early when a restart is due, when either new dimension is below 10, or when both
    /// dimensions moved by less than 0.5 (300×200 to 300.3×200.2 does nothing). Otherwise it
    /// re-lays out the grid and may issue the one-time initial request.
    /// </summary>
    public override void Widget_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var shouldRestartDataFeed = ShouldRestartDataFeedOnSizeChanged(e.PreviousSize, e.NewSize);

        base.Widget_SizeChanged(sender, e);
        if (shouldRestartDataFeed ||
            e.NewSize.Width < MinimumRenderableSize ||
            e.NewSize.Height < MinimumRenderableSize ||
            (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5 &&
             Math.Abs(e.NewSize.Height - e.PreviousSize.Height) < 0.5))
        {
            return;
        }

        RefreshLayoutOnlyAfterSizeChanged();
        EnsureInitialGridDataRequestAfterResize();
    }

    /// <summary>
    /// True only on a transition from non-renderable to renderable while no drag is active. For
    /// example, 0×0 to 400×300 gives true, 5×300 to 400×300 gives true, and 400×300 to 500×300
    /// gives false.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        var oldHasRenderableSize = oldSize.Width >= MinimumRenderableSize &&
                                   oldSize.Height >= MinimumRenderableSize;
        var hasRenderableSize = newSize.Width >= MinimumRenderableSize &&
                                newSize.Height >= MinimumRenderableSize;

        // ResizeSession 진입 직후에는 첫 SizeChanged에서 곧바로 다시 요청하지 않는다.
        // 마우스 확정(EndInteractiveResize)으로 실제 그리드 영역이 확정된 뒤 요청하여,
        // 서버가 이전 폭 기준으로 한 번 더 OnRecv 하는 낭비를 방지한다.
        return !_isGridInteractiveResizeActive && !oldHasRenderableSize && hasRenderableSize;
    }

    /// <summary>
    /// Records the start size and clears any deferred request. If request fields were already
    /// computed, the initial request is marked as done, so
    /// `EnsureInitialGridDataRequestAfterResize` stays quiet during the drag.
    /// </summary>
    public override void BeginInteractiveResize()
    {
        _isGridInteractiveResizeActive = true;
        _gridInteractiveResizeStartSize = Bounds.Size;
        _hasPendingInitialGridDataRequest = false;
        _hasTriggeredInitialGridDataRequestAfterResize = _requestFields.Count > 0;
        
        base.BeginInteractiveResize();
    }

    public override void EndInteractiveResize()
    {
        var finalSize = Bounds.Size;
        // A drag counts as a real resize if the bounds changed since `BeginInteractiveResize` or
        // if an initial request was deferred meanwhile. A restart also needs the widget to be at
        // least 10×10, the panel wider than 100, and the virtual hook to agree.
        var hasActualResize = _isGridInteractiveResizeActive &&
                              (_gridInteractiveResizeStartSize != finalSize || _hasPendingInitialGridDataRequest);
        var shouldRestart = hasActualResize &&
                            Bounds.Width >= MinimumRenderableSize &&
                            Bounds.Height >= MinimumRenderableSize &&
                            _dataGridPanel.Bounds.Width > MinimumRequestableGridWidth &&
                            ShouldRestartDataFeedAfterInteractiveResize();

        // Drag state is cleared before the base call, so the widget is out of resize mode by the
        // time `RestartDataFeed` runs.
        _isGridInteractiveResizeActive = false;
        _gridInteractiveResizeStartSize = default;
        _hasPendingInitialGridDataRequest = false;

        base.EndInteractiveResize();

        if (shouldRestart)
        {
            RestartDataFeed();
        }
    }

    /// <summary>
    /// Called after a layout-only resize. A panel 100 wide or narrower resets both flags, so a
    /// later widening can trigger again. The method does nothing if fields exist or a request
    /// already fired. During a drag it only marks the request as pending for
    /// `EndInteractiveResize`; otherwise it restarts the feed at once.
    /// </summary>
    private void EnsureInitialGridDataRequestAfterResize()
    {
        if (_dataGridPanel.Bounds.Width <= MinimumRequestableGridWidth)
        {
            _hasTriggeredInitialGridDataRequestAfterResize = false;
            _hasPendingInitialGridDataRequest = false;
            return;
        }

        if (_requestFields.Count > 0 || _hasTriggeredInitialGridDataRequestAfterResize)
            return;

        _hasTriggeredInitialGridDataRequestAfterResize = true;

        if (_isGridInteractiveResizeActive)
        {
            _hasPendingInitialGridDataRequest = true;
            return;
        }

        RestartDataFeed();
    }

    /// <summary>
    /// Subclass hook that can veto the restart at the end of a drag; the default always allows it.
    /// </summary>
    protected virtual bool ShouldRestartDataFeedAfterInteractiveResize()
    {
        return true;
    }

    public GridRowActivateBehavior RowDoubleClickBehavior { get; set; }

    /// <summary>
    /// Falls back to the panel's `PreActualWidth`/`PreActualHeight` while the widget's own bounds
    /// are still 0.
    /// </summary>
    double _drawingWidth => Bounds.Width > 0 ? Bounds.Width : _dataGridPanel.PreActualWidth;
    double _drawingHeight => Bounds.Height > 0 ? Bounds.Height : _dataGridPanel.PreActualHeight;

    /// <summary>
    /// The setter refreshes the identity brush source and row-reorder capability on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    public PaintGridConfig? CurrentSecurityGridConfig
    {
        get => _currentSecurityGridConfig;
        set
        {
            _currentSecurityGridConfig = value;
            UpdateIdentityBrushSource();
            UpdateRowReorderCapability();
        }
    }

    public string DisplayName { get; set; }

    /// <summary>
    /// 0~10 : 주식 번호 등 고정될 컬럼 수.
    /// </summary>
    public int FrozenColumnCount
    {
        get => _frozenColumnCount;
        set
        {
            // Clamps into 0..10, so 15 becomes 10 and -2 becomes 0; the clamped value goes to both
            // the field and the provider.
            var realFrozenCount = Math.Clamp(value, FrozenColumnCountMinimum, FrozenColumnCountMaximum);
            _frozenColumnCount = realFrozenCount;
            _dataProvider.FrozenColumnCount = realFrozenCount;
        }
    }

    /// <summary>
    /// Row 0 of the panel is the header row. Hiding it sets that row's height to 0, and showing it
    /// restores `_gridHeaderHeight`; the row is touched only if the panel already has row
    /// definitions. The scroll bar margin is then recomputed.
    /// </summary>
    public bool GridHeaderIsHide
    {
        get => _gridHeaderIsHide;
        set
        {
            _gridHeaderIsHide = value;
            _dataProvider.GridHeaderIsHide = value;

            if (_dataGridPanel?.RowDefinitions.Count > 0)
            {
                var headerHeight = value ? new GridLength(0) : new GridLength(_gridHeaderHeight);
                _dataGridPanel.RowDefinitions[0].Height = headerHeight;
            }

            UpdateVerticalScrollBarMargin();
        }
    }

    public bool IsDrawGridHeaderLines { get; set; }
    public bool IsDrawGridDataLines { get; set; }

    /// <summary>
    /// The header row height is not resized here; the value goes to the provider and the vertical
    /// scroll bar margin.
    /// </summary>
    public int GridHeaderHeight
    {
        get => _gridHeaderHeight;
        set
        {
            _gridHeaderHeight = value;
            _dataProvider.SetGridHeaderHeight(value);
            UpdateVerticalScrollBarMargin();
        }
    }

    /// <summary>
    /// Falls back to 28 when the provider reports zero or a negative row height.
    /// </summary>
    public double DataRowHeight => _dataProvider.RowHeight > 0 ? _dataProvider.RowHeight : 28;

    public bool ColumnWidthChangeable
    {
        get => _columnWidthChangable;
        set
        {
            _columnWidthChangable = value;
            _dataProvider.ColumnWidthChangeable = value;
        }
    }

    public bool ColumnDraggable
    {
        get => _columnDraggable;
        set
        {
            _columnDraggable = value;
            _dataProvider.ColumnDraggable = value;
        }
    }

    public bool ColumnSortable
    {
        get => _columnSortable;
        set
        {
            _columnSortable = value;
            _dataProvider.ColumnSortable = value;
        }
    }

    public List<QuoteField> CanSortFields
    {
        get => _dataProvider.CanSortFileds;
        // A null assignment is stored as an empty list.
        set => _dataProvider.CanSortFileds = value ?? [];
    }

    public bool HeaderSortRestoreEnabled
    {
        get => _dataProvider.HeaderSortRestoreEnabled;
        set => _dataProvider.HeaderSortRestoreEnabled = value;
    }

    /// <summary>
    /// The second argument of `SetScrollBarVisibility` is false for the vertical bar and true for
    /// the horizontal bar.
    /// </summary>
    public bool VerticalScrollbarIsVisible
    {
        get => _verticalScrollbarIsVisible;
        set
        {
            _verticalScrollbarIsVisible = value;
            SetScrollBarVisibility(value, false);
        }
    }

    public bool HorizontalScrollbarIsVisible
    {
        get => _horizontalScrollbarIsVisible;
        set
        {
            _horizontalScrollbarIsVisible = value;
            SetScrollBarVisibility(value, true);
        }
    }

    bool _autoHeightMode = false;

    /// <summary>
    /// AutoHeight 모드 설정. true 설정 시 DataRowCount에 맞게 그리드가 빈 부분 없이 채워진다.
    /// 이 모드에서는 세로 스크롤바는 자동으로 숨겨진다.
    /// </summary>
    public bool AutoHeightMode
    {
        get => _autoHeightMode;
        set
        {
            if (_autoHeightMode == value)
                return;
            _autoHeightMode = value;

            if (value)
            {
                // 스크롤바는 표시하지 않음: RowCount를 TotalCount와 일치시켜 스크롤 없이 전체 행 표시
                VerticalScrollbarIsVisible = false;
                _dataProvider.OrderBegin = 0;
                _dataProvider.RowCount = _dataProvider.TotalCount;
            }

            InvalidateMeasure();
        }
    }

    bool IsAutoHeightMode => _autoHeightMode;

    public bool AutoSelectedOnlyOnce { get; set; }

    public List<Security> SelectedSecurities => _dataProvider.SelectedSecurities;

    public Security security { get; set; }

    /// <summary>
    /// The getter has a side effect: when the panel is wider than 100 it rebuilds `_requestFields`
    /// from the current horizontal offset. Otherwise it returns the last list, which may be empty.
    /// The resize logic tests `_requestFields.Count`, so reading this property changes its
    /// behaviour.
    /// </summary>
    protected List<QuoteField> RequestFields
    {
        get
        {
            if (_dataGridPanel.Bounds.Width > MinimumRequestableGridWidth)
            {
                _requestFields = GetRequestList(_dataProvider.HorizontalOffset);
            }

            return _requestFields;
        }
    }

    public virtual List<Security> DisplayedSecurities
    {
        get => _displayedSecurities;
        set => SetDisplayedSecurities(value, false);
    }

    /// <summary>
    /// The deferral flag is passed twice: a deferred subscription is also treated as a scroll
    /// request.
    /// </summary>
    public void SetDisplayedSecurities(List<Security> securities, bool deferRealtimeSubscription)
    {
        ApplyDisplayedSecurities(securities, deferRealtimeSubscription, deferRealtimeSubscription);
    }

    /// <summary>
    /// Unless subscription is deferred, the realtime push stops first. Selection, display order and
    /// alias map are then cleared, so a null or empty list ends with an emptied grid. A non-empty
    /// list rebuilds order and aliases, requests data with the current request fields, and resolves
    /// a pending keyboard-scroll selection. Auto-selection runs last.
    /// </summary>
    private void ApplyDisplayedSecurities(List<Security> value, bool deferRealtimeSubscription, bool isScrollRequest)
    {
        if (!deferRealtimeSubscription)
        {
            PushStop();
        }

        _displayedSecurities = value;
        RebuildMainMarketCache(value, _displayedMainMarkets);
        _dataProvider.SelectedSecurities.Clear();
        _dataProvider.ClearDisplayedDataOrder();
        _displayedSecurityAliasMap.Clear();

        if (value == null || value.Count == 0)
        {
            EmptyGridData();
            return;
        }

        SetDisplayedDataOrderAndAliases(DisplayedSecurities);
        RequestDisplayedDataAsync(value, RequestFields, false, true, !deferRealtimeSubscription, isScrollRequest);
        TryResolveDeferredKeyboardScrollSelection(value);

        if (!AutoSelectedFirstSecurity && !AutoSelectedOnlyOnce)
            return;

        // Each call replaces the selection token, so a newer list cancels an auto-select still
        // waiting from an older one. `OnlyOnRanToCompletion` skips the continuation when the 300
        // ms delay is cancelled, and the inner check covers a cancellation that arrives after the
        // delay completes.
        ReplaceCancellationTokenSource(ref _selectionCancellationToken);
        var selectionToken = _selectionCancellationToken.Token;
        Task.Delay(300, selectionToken).ContinueWith(_ =>
        {
            if (selectionToken.IsCancellationRequested)
                return;

            // The one-shot flag is cleared whenever the continuation runs, even if a selection
            // already exists and nothing is selected.
            AutoSelectedOnlyOnce = false;
            if (!CheckSelectedSecurity() && value.Count > 0)
            {
                // Picks the position of `_selectedFirstSecurity` when it is valid (`IndexOf` gives
                // -1 if absent), else `_selectedIndex`.
                var rowIndex = Security.IsGood(_selectedFirstSecurity)
                    ? value.IndexOf(_selectedFirstSecurity)
                    : _selectedIndex;
                SetSelectedRowIndexWithSource(rowIndex, true, SecuritySelectionSource.AutoSelect);
            }
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    public virtual List<Security> LocalSecurities
    {
        get => _localSecurities;
        private set => SetLocalSecurities(value, true);
    }

    /// <summary>
    /// A null list becomes a new empty list, and that one list instance becomes both the local and
    /// the displayed list. Push, prefetch state, preview identity, market caches, selection and
    /// grid data are all reset. An empty list returns before the scroll bar maximum is set. In
    /// auto-height mode, total and row counts equal the list length.
    /// </summary>
    private void SetLocalSecurities(List<Security>? value, bool requestImmediately)
    {
        PushStop();
        ResetSnapshotPrefetchState();

        var securities = value ?? new List<Security>();
        _localSecurities = securities;
        _displayedSecurities = securities;
        _dataProvider.ClearPreviewIdentityCache();
        RebuildMainMarketCache(securities, _localMainMarkets);
        RebuildMainMarketCache(securities, _displayedMainMarkets);
        ClearSelection();
        EmptyGridData();

        if (securities.Count <= 0)
            return;

        if (IsAutoHeightMode)
        {
            _dataProvider.OrderBegin = 0;
            _dataProvider.TotalCount = securities.Count;
            _dataProvider.RowCount = securities.Count;
            InvalidateMeasure();
        }

        // The vertical scroll maximum is set from the security count; for example, 250 securities
        // passes 250.
        SetScrollbarMaxValue(securities.Count, false);

        if (requestImmediately)
        {
            // Only the public setter asks for an immediate request; it raises a component request
            // with an unspecified source.
            RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
        }
    }

    /// <summary>
    /// scroll box가 더 이상 스크롤되지 않고, 고정된 열의 수를 나타낸다.
    /// </summary>
    int _frozenColumnCount = 5;
    int _gridHeaderHeight = 23;
    bool _columnWidthChangable = true;
    bool _columnDraggable = true;
    bool _columnSortable = true;
    bool _verticalScrollbarIsVisible = true;
    bool _horizontalScrollbarIsVisible = true;

    /// <summary>
    /// Both bars are `FxScrollBar` instances held through the base `ScrollBar` type.
    /// </summary>
    private readonly Avalonia.Controls.Primitives.ScrollBar _verticalScrollBar = new UI.FxScrollBar();
    private readonly Avalonia.Controls.Primitives.ScrollBar _horizontalScrollBar = new UI.FxScrollBar();

    /// <summary>
    /// Fires every second; no `SynchronizingObject` is set here, so `Elapsed` is raised on a
    /// thread-pool thread, not the UI thread.
    /// </summary>
    System.Timers.Timer _backgroundRefreshTimer { get; } = new()
    {
        Interval = 1000
    };

    private event Func<bool> _backgroundTimerEvent;

    public event EventHandler? SecuritySelectionChanged;
    public event EventHandler? RequestAgaintimerRequest;
    public event Action<ColumnArgs>? ColumnWidthChanged;
    public event Action<int, double>? HorizontalContentSizeChanged;

    protected GridDataProvider _dataProvider = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Security, string[]> _optionCodeAliasCache = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Security, string[]> _securityCodeAliasCache = new();
    private readonly HashSet<string> _displayedMainMarkets = new(StringComparer.Ordinal);
    private readonly HashSet<string> _localMainMarkets = new(StringComparer.Ordinal);
    int _optionKeyFallbackLogCount;
    int _securityKeyFallbackLogCount;
    int _realtimeReplyNormalizationLogCount;
    int _scrollDisplayedDataRequestVersion;
    private readonly object _displayedDataRequestGate = new();
    private readonly HashSet<string> _activeDisplayedDataRequestKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Lookup is case-insensitive and is cleared on every `ApplyDisplayedSecurities` call.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Security> _displayedSecurityAliasMap = new(StringComparer.OrdinalIgnoreCase);
    private readonly ScrollRenderFrameScheduler _scrollRenderFrameScheduler = new();
    private readonly GalvaRia.UI.DeferredUiAction _scrollSettleAction;
    private readonly Avalonia.Threading.DispatcherTimer _activeScrollSnapshotTimer;
    private bool _isScrollGestureActive;
    private DateTime _lastBasisDataRequestUtc = DateTime.MinValue;
    private const int BasisDataRequestThrottleMs = 500;
    protected DrawingGrid _dataGridPanel;

    protected Dictionary<Security, Dictionary<QuoteField, object>> _securityFieldDataCache = new();

    /// <summary>
    /// Services are resolved from the service locator during field initialization; only
    /// `_noteService` is null-checked before use, in the constructor.
    /// </summary>
    private readonly IQuoteDataCore _quoteCoreCenter = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<IQuoteDataCore>();
    private readonly GalvaRia.Interface.QuoteMark.IQuoteMarkService _quoteMarkService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.Interface.QuoteMark.IQuoteMarkService>();
    private readonly INoteService _noteService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<INoteService>();
    private readonly IWatchListService _watchListService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<IWatchListService>();
    private readonly ISecuritySelectionDispatcher _securitySelectionDispatcher = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<ISecuritySelectionDispatcher>();
    protected CancellationTokenSource _requestCancellationToken = new();
    protected CancellationTokenSource _verticalScrollCancellationToken = new();

    /// <summary>
    /// 그리드와 별도로 초기 WebRequest 시에 구독되어야 하는 필드
    /// </summary>
    protected List<QuoteField> _subScribeFields = [];

    protected bool _isNeedCalcRequestList = true;

    private readonly object _uiLock = new object();

    private readonly object _pushStopLocker = new object();

    protected Security _selectedFirstSecurity = Security.BadSecurity;
    private CancellationTokenSource _selectionCancellationToken = new CancellationTokenSource();

    private readonly GalvaRia.Business.Threading.Debouncer _debouncer = new();

    private readonly SemaphoreSlim _requestSemaphore = new SemaphoreSlim(1, 1);

    private readonly ReaderWriterLockSlim _dataUpdateLock = new ReaderWriterLockSlim();

    List<QuoteField> _requestFields = [];
    List<QuoteField> _displayFields = [];
    List<Security> _displayedSecurities = [];
    List<Security> _localSecurities = [];
    public System.Collections.Generic.HashSet<int> CurrentFilterTagIndexSet { get; set; } = new System.Collections.Generic.HashSet<int> { 0 };

    public bool IsLeftRightHotKeyEnable { get; set; } = true;
    public bool AutoSelectedFirstSecurity { get; set; } = true;
    protected int DelayTimeSpan { get; set; } = 200;
    private readonly PaintGridPluginHost _pluginHost = new();

    private readonly object _snapshotPrefetchGate = new();
    private SnapshotPrefetchState _snapshotPrefetchState = new(-1, 1, 1);
    private readonly ActiveScrollSnapshotCoverage _activeScrollSnapshotCoverage = new();
    private int _pendingKeyboardScrollOrderBegin = -1;
    private int _pendingKeyboardScrollVisibleIndex = -1;

    /// <summary>
    /// Assigning the same block is ignored. A new block drops the cached full list, the prefetch
    /// state and the preview identity cache.
    /// </summary>
    public GalvaRia.Model.Block GridBlock
    {
        get => _gridBlock;
        set
        {
            if (_gridBlock == value) return;
            _gridBlock = value;
            _cachedFullSecurityList = null;
            ResetSnapshotPrefetchState();
            _dataProvider.ClearPreviewIdentityCache();
        }
    }
    GalvaRia.Model.Block _gridBlock = GalvaRia.Model.Block.BadBlock;

    /// <summary>
    /// Unlike `GridBlock`, this setter has no equality check, so every assignment resets the same
    /// three caches.
    /// </summary>
    public List<Market>? LocalMarkets
    {
        get => _localMarkets;
        set
        {
            _localMarkets = value;
            _cachedFullSecurityList = null;
            ResetSnapshotPrefetchState();
            _dataProvider.ClearPreviewIdentityCache();
        }
    }

    /// <summary>
    /// Clears only the preview identity cache; prefetch state is kept.
    /// </summary>
    public List<Security>? CachedFullSecurityList
    {
        get => _cachedFullSecurityList;
        set
        {
            _cachedFullSecurityList = value;
            _dataProvider.ClearPreviewIdentityCache();
        }
    }

    public bool isNeedCalcRequestRist { get; set; }

    public QuoteField SortField => _dataProvider.SortField;

    public IRealTimeReplyData ExtraRealtimeData { get; set; }

    /// <summary>
    /// Total content width minus viewport width, floored at 0 and truncated to int; for example,
    /// 1250.7 - 800 gives 450.
    /// </summary>
    public int HorizontalScrollMaximum => (int)Math.Max(0d, (_dataGridPanel?.TotalWidth ?? 0) - GetHorizontalViewportWidth());

    /// <summary>
    /// Tries, in order, the widget drawing width, the panel's `DrawingArea` width, then the panel
    /// bounds width, and returns 0 if there is no panel.
    /// </summary>
    private double GetHorizontalViewportWidth()
    {
        if (_drawingWidth > 0)
        {
            return _drawingWidth;
        }

        var drawingAreaWidth = _dataGridPanel?.DrawingArea.Width ?? 0d;
        return drawingAreaWidth > 0 ? drawingAreaWidth : _dataGridPanel?.Bounds.Width ?? 0d;
    }

    public SecurityPaintGridBaseWidget()
    {
        // Scroll gestures settle 250 ms after the last input by calling
        // `CompleteSettledScrollGesture`; the snapshot timer ticks every 100 ms while scrolling.
        _scrollSettleAction = new GalvaRia.UI.DeferredUiAction(TimeSpan.FromMilliseconds(250), CompleteSettledScrollGesture, (Func<bool>?)null);
        _activeScrollSnapshotTimer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(ActiveScrollSnapshotIntervalMilliseconds)
        };
        _activeScrollSnapshotTimer.Tick += ActiveScrollSnapshotTimer_Tick;
        _feedScope = new WidgetFeedScope(this);
        _dataProvider.StepCount = DefaultScrollStepCount;

        Grid rootGrid = new GalvaRia.UI.FxGrid();
        Content = rootGrid;

        // The panel is built on the shared provider, so settings pushed to `_dataProvider` reach
        // drawing directly; the identity brush source is set once the panel exists.
        _dataGridPanel = new DrawingGrid(_dataProvider);
        UpdateIdentityBrushSource();
        _dataGridPanel.DrawingPanelNotifyHostEvent += OnNotifyHostEvent;
        _dataGridPanel.RowReorderRequested += OnRowReorderRequested;
        rootGrid.Children.Add(_dataGridPanel);
        // Panel and both scroll bars share the root grid cell, and the bars' ZIndex of 99 makes
        // them float above the panel's 1.
        _dataGridPanel.ZIndex = 1;

        _pluginHost.SetProviders(_dataGridPanel, _dataProvider, this);
        _pluginHost.FunctionNotifyHost += OnNotifyHostEvent;

        _horizontalScrollBar.VerticalAlignment = VerticalAlignment.Bottom;
        _horizontalScrollBar.HorizontalAlignment = HorizontalAlignment.Stretch;
        _horizontalScrollBar.ZIndex = 99;
        rootGrid.Children.Add(_horizontalScrollBar);
        RegisterHoverScrollBarInteractions(_horizontalScrollBar);

        _verticalScrollBar.HorizontalAlignment = HorizontalAlignment.Right;
        _verticalScrollBar.VerticalAlignment = VerticalAlignment.Stretch;
        // The vertical bar starts below the header row through its top margin, which is initially
        // the default header height of 23.
        _verticalScrollBar.Margin = new Thickness(0, _gridHeaderHeight, 0, 0);
        _verticalScrollBar.ZIndex = 99;
        rootGrid.Children.Add(_verticalScrollBar);
        RegisterHoverScrollBarInteractions(_verticalScrollBar);

        Focusable = true;
        InitVerticalScrollBar();
        InitHorizontalScrollBar();

        // Registered on the tunnel route, so the widget sees `KeyDown` before its child controls
        // do.
        AddHandler<KeyEventArgs>(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(SecurityPaintGridBaseWidget_PreviewKeyDown), RoutingStrategies.Tunnel, false);
        _dataGridPanel.PointerWheelChanged += _dataGridPanel_PointerWheelChanged;
        PointerPressed += SecurityPaintGridBaseWidget_PointerPressed;
        PointerEntered += SecurityPaintGridBaseWidget_PointerEntered;
        PointerExited += SecurityPaintGridBaseWidget_PointerExited;
        UpdateScrollBarVisibility();

        _backgroundRefreshTimer.Elapsed += BackgroundRefreshTimer_Elapsed;

        // Subscriptions are kept in fields; each bus event only forwards to a handler, and the
        // header layout event passes its scheme key and frozen column count.
        _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ =>
        {
            OnRiseTypeChangedAsync();
        });
        _gridHeaderLayoutSubscription = GalvaRiaEventBus.Shared.Subscribe<GridHeaderLayoutChangedEvent>(e =>
        {
            OnUpdateGridHeaderAsync(e.SchemeKey, e.FrozenColumnCount);
        });
        _settingsAppliedSubscription = GalvaRiaEventBus.Shared.Subscribe<SystemSettingsAppliedEvent>(_ =>
        {
            OnSystemSettingApplied();
        });

        GalvaRia.CompositeControl.Settings.Chart.ChartDisplaySettings.Changed += OnQuoteSettingsChanged;
        if (_noteService != null)
        {
            _noteService.NoteChanged += OnNoteChanged;
        }

        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(this, RefreshThemeBrushes);
    }

    /// <summary>
    /// Ignored while disposing or for a bad security. Off the UI thread, the method reposts itself
    /// to the dispatcher and returns, then repaints that one security's name cell on the UI thread.
    /// </summary>
    private void OnNoteChanged(Security security)
    {
        if (_isDisposing || Security.IsNullOrBad(security))
            return;

        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.InvokeAsync(() => OnNoteChanged(security));
            return;
        }

        RefreshSecurityNameAppearance(new[] { security });
    }

    /// <summary>
    /// Layout-only refresh with no data request: it rebuilds rows, sets the horizontal scroll range
    /// when content width is positive, and replots.
    /// </summary>
    private void RefreshLayoutOnlyAfterSizeChanged()
    {
        UpdateLayoutRows();

        if (_dataGridPanel.TotalWidth > 0)
        {
            SetScrollbarMaxValue(_dataGridPanel.TotalWidth, true);
        }

        ReplotDataGrid();
    }
}
