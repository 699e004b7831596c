/*
 * Sets up the security grid widget: its shared fields, the constructor that builds the drawing
 * panel, scroll bars and timers, and the handlers that react to source, visibility, market and
 * settings changes. Changes to the block or local markets arrive on any thread, are moved onto the
 * UI thread, and clear cached lists, selection, scroll and prefetch state before the securities
 * source is reset. StartDataFeed and StopDataFeed bracket the feed, and the version counter bumped
 * on stop separates old requests from new ones. Service and event-bus notifications are re-posted
 * to the UI thread and ignored once disposal has begun.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using System.Linq;
using GalvaRia.Model;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Threading;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System.Threading;
using GalvaRia.Logging;
using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 證券列表控件
    /// </summary>
    public partial class SecurityPaintGridBaseWidget : GalvaRia.Business.Layout.Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver,
        ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridFirstRowScroll,
        ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig, IQuoteTableActions
    {
        private void SetGridBlock(Block value)
        {
            // Off the UI thread the call is re-posted and returns at once, so the block changes
            // later and not before this method returns.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => SetGridBlock(value));
                return;
            }
            // Setting the same block again is a no-op, so nothing is cleared and no reload is
            // triggered.
            if (_isDisposing || _gridBlock == value) return;

            _gridBlock = value;
            // The feed is stopped and pending selection work cancelled before any state is
            // cleared, so late work from the old block cannot write into the cleared state.
            PushStop();
            _selectionCancellationToken.Cancel();
            ClearPendingKeyboardScrollSelection();
            ClearSelection();
            ResetScrollViewState();
            // The cached list, display order, alias map and preview identities all come from the
            // old block and are dropped together; the source reset comes last so the new block
            // loads onto empty state.
            _cachedFullSecurityList = null;
            _dataProvider.ClearDisplayedDataOrder();
            _displayedSecurityAliasMap = FrozenDictionary<string, Security>.Empty;
            ResetSnapshotPrefetchState();
            _dataProvider.ClearPreviewIdentityCache();
            ResetSecuritiesSource();
        }

        public List<Market> LocalMarkets
        {
            // The getter returns the field directly, so a set made off the UI thread is not seen
            // until the posted call runs.
            get => _localMarkets;
            set => SetLocalMarkets(value);
        }

        private void SetLocalMarkets(List<Market> value)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => SetLocalMarkets(value));
                return;
            }
            if (_isDisposing) return;
            // An equal sequence of markets is skipped to avoid a reload; a null value, or a first
            // assignment while the field is null, always goes on to reset.
            if (value != null && _localMarkets != null && _localMarkets.SequenceEqual(value)) return;

            _localMarkets = value;
            // The full list and preview identities depend on the markets, so both are cleared
            // before the source is reset.
            _cachedFullSecurityList = null;
            ResetSnapshotPrefetchState();
            _dataProvider.ClearPreviewIdentityCache();
            ResetSecuritiesSource();
        }

        public List<Security> CachedFullSecurityList
        {
            get => _cachedFullSecurityList;
            set
            {
                _cachedFullSecurityList = value;
                // Preview identities are cleared on every assignment, even when the same list is
                // set again.
                _dataProvider.ClearPreviewIdentityCache();
            }
        }

        public bool isNeedCalcRequestRist { get; set; }

        public QuoteField SortField => _dataProvider.SortField;

        public IRealTimeReplyData ExtraRealtimeData { get; set; }

        private event Func<bool> _backgroundTimerEvent;
        public event EventHandler SecuritySelectionChanged;
        public event EventHandler RequestAgaintimerRequest;
        public event Action<ColumnArgs> ColumnWidthChanged;
        public event Action<int, double> HorizontalContentSizeChanged;

        public int HorizontalScrollMaximum
        {
            get
            {
                // Without a panel the total width counts as 0, so the maximum becomes 0.
                int totalWidth = _dataGridPanel?.TotalWidth ?? 0;
                // Scrollable range is content width minus visible width, floored at 0 and
                // truncated to int: 1200 wide content in an 800 wide viewport gives 400, while a
                // 1500 wide viewport gives 0.
                return (int)Math.Max(0d, totalWidth - GetHorizontalViewportWidth());
            }
        }

        private double GetHorizontalViewportWidth()
        {
            // The first positive width wins: the stored drawing width, then the drawing area, then
            // the panel bounds, and 0 when no panel exists.
            if (_drawingWidth > 0) return _drawingWidth;

            double drawingAreaWidth = _dataGridPanel?.DrawingArea.Width ?? 0d;
            if (drawingAreaWidth > 0) return drawingAreaWidth;

            return _dataGridPanel?.Bounds.Width ?? 0d;
        }

        // 滚动条
        private ScrollBar _verticalScrollBar = new FxScrollBar();
        private ScrollBar _horizontalScrollBar = new FxScrollBar();
        protected GridDataProvider _dataProvider = new GridDataProvider();
        /// <summary>
        /// Concurrent dictionaries allow these per-security string arrays to be read and filled
        /// from more than one thread.
        /// </summary>
        private readonly ConcurrentDictionary<Security, string[]> _optionCodeAliasCache = new();
        private readonly ConcurrentDictionary<Security, string[]> _securityCodeAliasCache = new();
        /// <summary>
        /// Two-letter main market codes of displayed and local securities, filled by
        /// RebuildMainMarketCache and checked by ShouldHandleGlobalMarketInitial.
        /// </summary>
        private readonly HashSet<string> _displayedMainMarkets = new(StringComparer.Ordinal);
        private readonly HashSet<string> _localMainMarkets = new(StringComparer.Ordinal);
        private readonly object _displayedDataRequestGate = new();
        /// <summary>
        /// Keys pair a source version with a market, so a key made before SecuritiesSourceVersion
        /// is bumped never equals one made after it.
        /// </summary>
        private readonly HashSet<(long SourceVersion, string Market)> _activeDisplayedDataRequestKeys = new();

        // 显示证券代码注册值到列表字典的缓存
        private volatile IReadOnlyDictionary<string, Security> _displayedSecurityAliasMap = FrozenDictionary<string, Security>.Empty;

        /// <summary>
        /// Volatile lets other threads see each newly assigned map; the map is replaced as a whole,
        /// as SetGridBlock does, rather than changed in place.
        /// </summary>
        private readonly ScrollRenderFrameScheduler _scrollRenderFrameScheduler = new();
        private DateTime _lastBasisDataRequestUtc = DateTime.MinValue;

        /// <summary>依资料类型缓存最新快照值。</summary>
        protected Dictionary<Security, Dictionary<QuoteField, object>> _securityFieldDataCache = [];

        /// <summary>
        /// Services are fetched once when the widget is built; only the note service is
        /// null-checked before use in the constructor.
        /// </summary>
        private readonly IQuoteDataCore _quoteCoreCenter = ServiceLocator.GetService<IQuoteDataCore>();
        private readonly IQuoteMarkService _quoteMarkService = ServiceLocator.GetService<IQuoteMarkService>();
        private readonly INoteService _noteService = ServiceLocator.GetService<INoteService>();
        private readonly IWatchListService _watchListService = ServiceLocator.GetService<IWatchListService>();
        private readonly ISecuritySelectionDispatcher _securitySelectionDispatcher = ServiceLocator.GetService<ISecuritySelectionDispatcher>();
        //请求用CancellationToken
        protected CancellationTokenSource _requestCancellationToken = new CancellationTokenSource();
        protected CancellationTokenSource _verticalScrollCancellationToken = new CancellationTokenSource();
        private readonly object _uiLock = new object();

        ///<summary>判断是否需要重新计算数据请求列表</summary>
        protected bool _isNeedCalcRequestList = true;
        protected Security _selectedFirstSecurity = Security.BadSecurity;
        //選択取消用CancellationToken
        private CancellationTokenSource _selectionCancellationToken = new CancellationTokenSource();
        private readonly Debouncer _debouncer = new();
        /// <summary>
        /// The counts of 1 and 1 allow at most one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _requestSemaphore = new SemaphoreSlim(1, 1);
        //データレース対策用のLock
        private readonly ReaderWriterLockSlim _dataUpdateLock = new ReaderWriterLockSlim();

        // 字段
        private int _frozenColumnCount = 5;
        /// <summary>
        /// The header height is also the top margin of the vertical scroll bar, so the bar starts
        /// below the header, and it is the smallest height used in auto-height mode.
        /// </summary>
        private int _gridHeaderHeight = 23;
        private bool _columnWidthChangable = true; // 是否可以调整列宽
        private bool _columnDraggable = true;      // 列是否可以拖动
        private bool _columnSortable = true;       // 列是否可以排序
        private bool _verticalScrollbarIsVisible = true;
        private bool _horizontalScrollbarIsVisible = true;
        private List<QuoteField> _requestFields = [];
        private List<QuoteField> _displayFields = [];
        private List<Security> _displayedSecurities = [];
        private List<Security> _localSecurities = [];
        private readonly PaintGridPluginHost _pluginHost = new();


        //背景refreshing计时器
        private System.Timers.Timer _backgroundRefreshTimer { get; } = new System.Timers.Timer { Interval = 1000 };

        /// <summary>
        /// 计时器下次引发前延迟时间(单位: ms)
        /// </summary>
        protected int DelayTimeSpan { get; set; } = 200;

        public bool IsLeftRightHotKeyEnable { get; set; } = true;
        public bool AutoSelectedFirstSecurity { get; set; } = true;

        private Block _gridBlock = Block.BadBlock;

        /// <summary>
        /// Starts with only tag index 0 selected.
        /// </summary>
        public HashSet<int> CurrentFilterTagIndexSet { get; set; } = new HashSet<int>() { 0 };

        /// <summary>以本地連線冷卻狀態恢復請求。</summary>
        private readonly IQuoteReconnectNotificationService _quoteRequestRecovery
            = ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
        /// <summary>
        /// Ids of columns that are hidden; empty at start, so every column shows.
        /// </summary>
        private IReadOnlySet<uint> _hiddenColumnFieldIds = new HashSet<uint>();

        // 渐进预取快照值
        private readonly object _snapshotPrefetchGate = new();
        private SnapshotPrefetchState _snapshotPrefetchState = new(-1, 1, 1);
        private readonly ActiveScrollSnapshotCoverage _activeScrollSnapshotCoverage = new();
        private readonly ActiveScrollSnapshotCoverage _activeScrollReplyCoverage = new();
        /// <summary>
        /// Keyed on row dictionary instances, so an entry lives only while its row dictionary is
        /// still referenced elsewhere; each field value carries a version.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            ConcurrentDictionary<uint, CellDataModel>,
            Dictionary<QuoteField, (long Version, object Value)>
        > _quoteFieldsByRow = [];
        /// <summary>
        /// Ordinal comparison, so market keys must match exactly, including case.
        /// </summary>
        private readonly Dictionary<string, long> _marketQuoteVersions = new(StringComparer.Ordinal);
        /// <summary>
        /// -1 in both fields means no keyboard scroll selection is pending.
        /// </summary>
        private int _pendingKeyboardScrollOrderBegin = -1;
        private int _pendingKeyboardScrollVisibleIndex = -1;

        /// <summary>
        /// 构造函数
        /// </summary>
        public SecurityPaintGridBaseWidget()
        {
            // Resize and scroll each settle after 250 ms, and the active-scroll snapshot timer
            // ticks every 100 ms while scrolling.
            _resizeSettleAction = new(TimeSpan.FromMilliseconds(250), RefreshViewportAfterResize);
            _scrollSettleAction = new(TimeSpan.FromMilliseconds(250), CompleteSettledScrollGesture);
            _activeScrollSnapshotTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
            _activeScrollSnapshotTimer.Tick += ActiveScrollSnapshotTimer_Tick;
            // Viewport subscriptions start and stop the background refresh timer, so it runs only
            // while they need it.
            _viewportSubscriptions = new(
                new WidgetFeedScope(this),
                RealtimeFeedKeyPrefix,
                DoSubScribeReply,
                () => _backgroundRefreshTimer.Start(),
                () => _backgroundRefreshTimer.Stop());
            // Default number of rows moved per scroll step until configured settings replace it.
            _dataProvider.StepCount = 3;

            Grid grid = new FxGrid();
            Content = grid;

            // The panel draws from the same data provider the widget fills, so changes to the
            // provider show up on the next replot.
            _dataGridPanel = new DrawingGrid(_dataProvider);
            UpdateIdentityBrushSource();
            _dataGridPanel.DrawingPanelNotifyHostEvent += OnNotifyHostEvent;
            _dataGridPanel.RowReorderRequested += OnRowReorderRequested;
            grid.Children.Add(_dataGridPanel);
            // The panel is at z-index 1 and the scroll bars at 99, so the bars are drawn over the
            // grid.
            _dataGridPanel.ZIndex = 1;
            // Plugins get the panel, provider and host here, before any RegisterFunction call can
            // reach them.
            _pluginHost.SetProviders(_dataGridPanel, _dataProvider, this);
            _pluginHost.FunctionNotifyHost += OnNotifyHostEvent;

            _horizontalScrollBar.VerticalAlignment = VerticalAlignment.Bottom;
            _horizontalScrollBar.HorizontalAlignment = HorizontalAlignment.Stretch;
            _horizontalScrollBar.ZIndex = 99;
            grid.Children.Add(_horizontalScrollBar);
            RegisterHoverScrollBarInteractions(_horizontalScrollBar);

            _verticalScrollBar.HorizontalAlignment = HorizontalAlignment.Right;
            _verticalScrollBar.VerticalAlignment = VerticalAlignment.Stretch;
            // The vertical bar is offset by the header height so it only covers the rows.
            _verticalScrollBar.Margin = new Avalonia.Thickness(0, _gridHeaderHeight, 0, 0);
            _verticalScrollBar.ZIndex = 99;
            grid.Children.Add(_verticalScrollBar);
            RegisterHoverScrollBarInteractions(_verticalScrollBar);

            Focusable = true;
            InitVerticalScrollBar();
            InitHorizontalScrollBar();
            // The tunnel route delivers key presses to the widget before its children, so grid hot
            // keys are seen first.
            AddHandler(KeyDownEvent, SecurityPaintGridBaseWidget_PreviewKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            _dataGridPanel.PointerWheelChanged += _dataGridPanel_PointerWheelChanged;
            PointerPressed += SecurityPaintGridBaseWidget_PointerPressed;
            PointerEntered += SecurityPaintGridBaseWidget_PointerEntered;
            PointerExited += SecurityPaintGridBaseWidget_PointerExited;
            UpdateScrollBarVisibility();

            //透过Timer进行背景修復
            _backgroundRefreshTimer.Elapsed += BackgroundRefreshTimer_Elapsed;

            // Event-bus subscriptions are kept in fields, and the widget also hooks settings,
            // watch-list and note events here.
            _riseTypeSubscription = GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Quote.RiseTypeChangedEvent>(_ => OnRiseTypeChangedAsync());
            _gridHeaderLayoutSubscription = GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Grid.GridHeaderLayoutChangedEvent>(e => OnUpdateGridHeaderAsync(e.SchemeKey, e.FrozenColumnCount));
            _settingsAppliedSubscription = GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Settings.SystemSettingsAppliedEvent>(_ => OnSystemSettingApplied());
            GalvaRia.CompositeControl.Settings.Chart.ChartDisplaySettings.Changed += OnQuoteSettingsChanged;
            _watchListService.WatchListChanged += OnWatchListChanged;
            if (_noteService != null)
            {
                _noteService.NoteChanged += OnNoteChanged;
            }
            ThemeMetricExtension.BindThemeTokens(this, RefreshThemeBrushes);
        }
        #region Note

        private void OnNoteChanged(Security security)
        {
            // Bad securities and calls during disposal are dropped before any thread switch.
            if (_isDisposing || Security.IsNullOrBad(security)) return;
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Re-enters on the UI thread so the name appearance is refreshed where the
                // controls live.
                Dispatcher.UIThread.InvokeAsync(() => OnNoteChanged(security));
                return;
            }
            RefreshSecurityNameAppearance(new[] { security });
        }

        private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
        {
            // Only stock watch-list changes restyle the grid.
            if (watchListType != WatchListType.StockWatchList || _isDisposing) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Disposal may begin between posting and running, so the flag is checked again.
                if (_isDisposing) return;
                RefreshWatchListAppearance();
            });
        }

        #endregion

        private void RefreshLayoutOnlyAfterSizeChanged()
        {
            // The row count is taken before the layout update so a change in visible rows can be
            // detected.
            var currentRowCount = _dataProvider.RowCount;
            UpdateLayoutRows();

            // The vertical range is reset only when the row count changed, the bar is visible,
            // data exists, no local securities are set and a resize refresh is due; in that case
            // the horizontal range is not reset.
            if (currentRowCount != _dataProvider.RowCount && VerticalScrollbarIsVisible && _dataProvider.TotalCount > 0 && LocalSecurities.Count == 0 && ShouldRefreshViewportAfterResize())
            {
                SetScrollbarMaxValue(_dataProvider.TotalCount, false);
            }
            else if (_dataGridPanel.TotalWidth > 0)
            {
                //重设水平滚动条长度
                SetScrollbarMaxValue(_dataGridPanel.TotalWidth, true);
            }

            // The grid is replotted whichever branch ran.
            ReplotDataGrid();
        }

        protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
        {
            // Auto-height mode shows every row from the top, so the widget asks for the height of
            // all of them.
            if (IsAutoHeightMode)
            {
                _dataProvider.OrderBegin = 0;
                _dataProvider.RowCount = _dataProvider.TotalCount;
                // Ten rows of height 24 with a 23 header ask for 263; with no rows and a header
                // height of 20, the result is raised to the 23 floor.
                var desiredHeight = _dataProvider.TotalCount * _dataProvider.RowHeight + _dataProvider.HeaderHeight;
                if (desiredHeight < _gridHeaderHeight) desiredHeight = _gridHeaderHeight;

                base.MeasureOverride(new Avalonia.Size(availableSize.Width, desiredHeight));
                return new Avalonia.Size(availableSize.Width, desiredHeight);
            }
            return base.MeasureOverride(availableSize);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            //只在 IsVisible 有實際變化時處理
            if (e.Property != Visual.IsVisibleProperty)
                return;

            // When shown again, the remembered selection is cast again and rows are rebuilt if the
            // panel had no rows or no recorded size while hidden.
            if ((bool)e.NewValue!)
            {
                if (!Security.IsNullOrBad(_selectedFirstSecurity))
                {
                    CheckCastSecurity(_selectedFirstSecurity, SecuritySelectionSource.VisibilityRestore);
                }

                if (_dataProvider.RowCount == 0)
                {
                    if (Bounds.Height > 0)
                    {
                        UpdateLayoutRows();
                    }
                }
                else if (_dataProvider.RowCount > 0 && (_dataGridPanel.PreActualWidth == 0 || _dataGridPanel.PreActualHeight == 0))
                {
                    UpdateLayoutRows();
                }

                // In auto-height mode an existing data set is laid out and replotted at once,
                // because new data may not arrive to trigger a redraw.
                if (IsAutoHeightMode && _dataProvider.AllDisplayedData.Count > 0)
                {
                    LogHelper.Quote.LogDebug($"[{GetType().Name}] OnPropertyChanged IsVisible=true: 数据已存在({_dataProvider.AllDisplayedData.Count})，主动 ReplotDataGrid");
                    UpdateLayoutRows();
                    ReplotDataGrid();
                }
            }
            else
            {
                // Hiding clears the grid data.
                EmptyGridData();
            }
        }

        public override void MarketInitial(string market)
        {
            // Hidden or disposing widgets ignore market initialisation.
            if (_isDisposing || !IsVisible) return;

            // Cached quote fields for the market are dropped and its subscriptions recovered
            // before any new request, so fresh replies are not mixed with stale values.
            InvalidateMarketQuoteFields(market);
            _viewportSubscriptions.RecoverMarket(market);
            var subscribedSecurities = SelectRealtimeSubscriptionSecurities(DisplayedSecurities, null);
            // A full reload is chosen when the source asks for it or when nothing is subscribed;
            // otherwise only the securities of that market are requested again.
            if (ReloadSecuritiesOnMarketInitial || subscribedSecurities.Count == 0)
            {
                RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
                return;
            }

            var marketSecurities = subscribedSecurities.Where(security => MatchesQuoteMarket(security, market)).ToList();
            if (marketSecurities.Count > 0)
            {
                RequestDisplayedDataAsync(marketSecurities, RequestFields, true, true, false, false);
            }
        }

        protected virtual bool ReloadSecuritiesOnMarketInitial
            => !Block.IsNullOrBad(GridBlock) && GridBlock != Blocks.local_securities;

        protected override bool ShouldHandleGlobalMarketInitial(string market)
        {
            // Only ready widgets handle exact two-character market codes, the same length
            // TryGetMainMarketName produces.
            if (!base.IsUIStatusReady() || string.IsNullOrWhiteSpace(market) || market.Length != 2) return false;

            return _viewportSubscriptions.HasPendingMarket(market)
                || _displayedMainMarkets.Contains(market)
                || _localMainMarkets.Contains(market);
        }

        private static void RebuildMainMarketCache(List<Security> securities, HashSet<string> target)
        {
            // The target is always cleared first, so a null or empty list leaves it empty.
            target.Clear();
            if (securities == null || securities.Count == 0) return;

            foreach (var item in securities)
            {
                if (TryGetMainMarketName(item, out var mainMarket))
                {
                    target.Add(mainMarket);
                }
            }
        }

        private static bool TryGetMainMarketName(Security security, out string mainMarket)
        {
            mainMarket = null;
            if (Security.IsNullOrBad(security)) return false;

            // Market text shorter than three characters has no main market.
            string marketText = security.Market.ToString();
            if (string.IsNullOrWhiteSpace(marketText) || marketText.Length < 3) return false;

            // Takes the characters at positions 1 and 2, so market text "XAB" gives "AB".
            mainMarket = marketText.Substring(1, 2);
            return true;
        }

        public override void StartDataFeed()
        {
            // The feed is stopped and headers and rows rebuilt before the securities request, so
            // replies land in the current layout.
            PushStop();
            SetHeaderList();
            UpdateLayoutRows();
            RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
        }

        /// <summary>
        /// Does the same preparation as StartDataFeed without the request, which
        /// RequestPreparedDataFeed issues later.
        /// </summary>
        internal void PrepareDataFeedWithoutRequest()
        {
            PushStop();
            SetHeaderList();
            UpdateLayoutRows();
        }

        internal void RequestPreparedDataFeed(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
        {
            RaiseComponentRequestSecurities(source);
        }

        public override void StopDataFeed()
        {
            // All pending settle actions, scroll snapshot scheduling and coverage are cleared so
            // no delayed work runs after the feed stops.
            CancelColumnSnapshotRetry();
            _resizeSettleAction.Cancel();
            _viewportResizePending = false;
            _scrollSettleAction.Cancel();
            CancelActiveScrollSnapshotSchedule();
            _activeScrollSnapshotCoverage.Reset();
            _activeScrollReplyCoverage.Reset();
            _isScrollGestureActive = false;
            _isHorizontalOnlyScrollGesture = false;
            _dataProvider.IsScrollPreviewMode = false;
            _displayedSnapshotFields = null;
            _displayedColumnsNeedRetry = false;
            ClearSecuritiesRequestRoutes();
            // Bumping the version makes anything keyed by the old version differ from later work.
            SecuritiesSourceVersion++;
            PushStop();
            if (_requestAgaintimer != null)
            {
                // The retry handler is detached and the reference dropped.
                _requestAgaintimer.Elapsed -= RequestAgaintimer_Request;
                _requestAgaintimer = null;
            }
        }

        public void SetScrollGridProperty(bool isChecked)
        {
            // Forwards the checkbox state to plugins as a grid scroll event.
            RaiseNotifyCustomizedEvent(PaintGridEventType.StartGridScroll, new GridMouseWheelArgs(null, isChecked));
        }

        public void RegisterFunction(IPaintGridFunction value)
        {
            _pluginHost.Register(value);
            // The header settings function adds its button to the header on this event.
            if (CurrentSecurityGridConfig?.IsSupportColumnHeaderSetting == true)
            {
                // Raised after every registration while the current config supports column header
                // settings.
                RaiseNotifyCustomizedEvent(PaintGridEventType.ShowColumnSetting, null);
            }
        }

        private void UnregisterFunction(IPaintGridFunction value)
        {
            _pluginHost.Unregister(value);
        }

        public void RaiseNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
        {
            // All plugin notifications go through the plugin host.
            _pluginHost.DispatchEvent(type, e);
        }

        protected void DismissPointerHoverState()
        {
            // Plugins hear about the pointer leaving before the hover color is cleared and the
            // tooltip closed.
            RaiseNotifyCustomizedEvent(PaintGridEventType.MouseLeave, null);
            _dataGridPanel.ClearMouseOverColor();
            ToolTip.SetIsOpen(this, false);
        }

        private void UnregisterAllFunctions()
        {
            _pluginHost.UnregisterAll();
        }

        private void OnQuoteSettingsChanged()
        {
            if (_isDisposing) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (_isDisposing) return;
                // Scroll step count is recomputed on the UI thread from the current viewport step
                // size, after a second disposal check.
                ApplyConfiguredScrollStepCount(GetViewportStepSize());
            });
        }

        private void OnSystemSettingApplied()
        {
        }
    }
}
