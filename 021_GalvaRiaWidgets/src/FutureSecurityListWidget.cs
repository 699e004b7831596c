/*
 * Runs a futures quote list that shows either a managed source loaded through
 * FutureSecurityListDataController or an external list pushed in by another widget, kept in two
 * slots that reuse the AllMain and CzceNight selector entries. Source switches, external pushes
 * and watch-list, mark and recent-list events end in a reload or a targeted refresh. After that a
 * selection is restored or chosen and sent through the selection dispatcher. Resizing uses a cheap
 * layout path while sizes move and a full resize once they settle. External block loads carry a
 * token object so superseded results are dropped. Field order and slots persist as JSON.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Arbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.WatchList;
using GalvaRia.Logging;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Quote;
using GalvaRia.CompositeControl.QuoteMark;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.Model.Note;
using GalvaRia.Widgets.FieldSettings;
using GalvaRia.Widgets.FutureSecurityList;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 期货合约行情列表 Widget。
    /// 展示自选、最近浏览或外部传入来源的合约行情，支持来源切换、字段配置、
    /// 右键菜单（下单、自选增删、替换合约、置顶/置底、标记）以及与其他模块的选中联动。
    /// 来源切换、数据刷新完成、外部焦点选择与当前合约查询统一通过
    /// ISecuritySelectionContextSource / ISecuritySelectionDispatcher 协调。
    /// </summary>
    public sealed class FutureSecurityListWidget : StreamingListWidgetBase,
                                                   IAICapableWidget,
                                                   IWidgetPersistentConfigurable,
                                                   IExternalSecurityListReceiver,
                                                   ISecuritySelectionClearable,
                                                   IInitialSecuritySource,
                                                   ICurrentSecuritySelectionSource,
                                                   ISecuritySelectionContextSource
    {
        // 应用语言变更由 GalvaRiaWindow 统一处理，控件不再订阅全局 RxBus 的 AppBagChanged。
        // 这里仅保留当前列表刷新依赖的订阅。
        private IDisposable? _riseTypeSubscription;

        /// <summary>
        /// Debug timing lines from FlushInteractiveResize and ApplyColumnLayout are written when a
        /// pass takes at least this many milliseconds, or when it changed the row count, slot count
        /// or trend width. For example, a 9 ms pass with no change is still logged, while a 3 ms
        /// pass with no change is not.
        /// </summary>
        private const double PerfLogThresholdMs = 8;
        /// <summary>
        /// Measured from the moment StopDataFeed ended an active feed. A pause of 90 seconds makes
        /// the next StartDataFeed rebuild trend snapshots instead of reusing minute data frozen
        /// while stopped. A pause of 45 seconds keeps them, unless another trigger applies.
        /// </summary>
        private static readonly TimeSpan TrendSnapshotRefreshStopGap = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Wait before the single timed retry of an external block load that failed with a
        /// transport error. ResetExternalBlockLoad disposes the timer if any other load, stop or
        /// source switch happens first.
        /// </summary>
        private static readonly TimeSpan ExternalBlockRetryDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Column order used when there is no saved configuration, when restored JSON is blank or
        /// fails to parse, and as the FieldKeys default of the persisted config. Every key here is
        /// also in FieldCatalog, so NormalizeFieldKeys keeps all of them.
        /// </summary>
        internal static readonly string[] DefaultFieldKeys =
        [
            "Chart",
            "Rise",
            "RiseSpeed",
            "Volumn",
            "Position",
            "Amount",
            "PositionIncrease",
            "Amplitude",
            "PreClose",
            "PreSettle"
        ];

        /// <summary>
        /// Every column the list can show, in the order NormalizeFieldKeys appends keys that a
        /// selection left out. Each entry gives the key, header text, width, a flag, value format
        /// and the quote field. The field is given as a delegate rather than a fixed value.
        /// </summary>
        internal static readonly IReadOnlyList<SecurityListFieldDefinition> FieldCatalog =
        [
            new SecurityListFieldDefinition(
                "Chart",
                "趋势",
                112,
                true,
                FieldValueFormat.text,
                () => QuoteFields.zero),
            new SecurityListFieldDefinition(
                "Rise",
                "涨跌",
                72,
                false,
                FieldValueFormat.market_precise,
                () => RiseFallReferenceResolver.GetDefaultRiseAmountField()),
            new SecurityListFieldDefinition(
                "RiseSpeed",
                "涨速",
                72,
                false,
                FieldValueFormat.percentage,
                () => QuoteFields.futures_rise_one_minutes),
            new SecurityListFieldDefinition(
                "Volumn",
                "成交量",
                72,
                false,
                FieldValueFormat.volume,
                () => QuoteFields.transaction_volume),
            new SecurityListFieldDefinition(
                "Position",
                "持仓量",
                72,
                false,
                FieldValueFormat.volume,
                () => QuoteFields.position),
            new SecurityListFieldDefinition(
                "Amount",
                "成交额",
                72,
                false,
                FieldValueFormat.money,
                () => QuoteFields.transaction_amount),
            new SecurityListFieldDefinition(
                "PositionIncrease",
                "增仓量",
                72,
                false,
                FieldValueFormat.volume,
                () => QuoteFields.position_increase_daily),
            new SecurityListFieldDefinition(
                "Amplitude",
                "振幅%",
                72,
                false,
                FieldValueFormat.percentage,
                () => QuoteFields.amplitude),
            new SecurityListFieldDefinition(
                "PreClose",
                "昨收",
                72,
                false,
                FieldValueFormat.market_precise,
                () => QuoteFields.prev_close),
            new SecurityListFieldDefinition(
                "PreSettle",
                "昨结",
                72,
                false,
                FieldValueFormat.market_precise,
                () => QuoteFields.pre_settlement)
        ];

        /// <summary>
        /// Case-insensitive key lookup used to validate and canonicalise saved, typed or
        /// AI-supplied keys. ToDictionary throws on duplicate keys, so two catalog entries that
        /// differ only in letter case would make type initialization fail.
        /// </summary>
        private static readonly System.Collections.Frozen.FrozenDictionary<string, SecurityListFieldDefinition>
            FieldCatalogByKey = FieldCatalog.ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Raised after source, external-list and field changes so a host can capture the config
        /// again. Field changes raise it only when they come with notifyConfigChanged, so restoring
        /// config does not raise it.
        /// </summary>
        public event EventHandler? WidgetConfigChanged;
        /// <summary>
        /// Page and menu-root names attached to every context-menu action report through Cbas, plus
        /// the name of the mark group. The Replace* texts label the replacement submenu built in
        /// AddReplaceSubmenu.
        /// </summary>
        private const string CbasPageName = "自选列表";
        private const string CbasMenuRoot = "右键菜单";
        private const string CbasMarkMenuGroup = "标记";
        private const string ReplaceMenuText = "替换为";
        private const string ReplaceMainContractText = "主力合约";
        private const string ReplaceWeightedContractText = "加权合约";
        private const string ReplaceMainContinuousContractText = "主连合约";
        private const string ReplaceContinuousContractText = "连续合约";

        /// <summary>
        /// 列表选中时的品种角色类型。
        /// </summary>
        public override SecuritySelectionRole SecuritySelectionRole => SecuritySelectionRole.Sender;

        /// <summary>
        /// 是否接收外部选择，统一走基类的接收开关。
        /// </summary>
        public override bool CanApplySecuritySelection(SecuritySelectionSource selectionSource)
        {
            // The selection source is not looked at. Any incoming selection is accepted or refused
            // only by the base class receive switch.
            return CanReceiveSecuritySelection;
        }

        /// <summary>
        /// 自选列表字段类型。
        /// 设置后将对应字段排到字段列表首位。
        /// </summary>
        public LeftItemFieldType ItemFieldType
        {
            get => _fieldType;
            set
            {
                _fieldType = value;
                var key = value.ToString();
                // The enum name is used as a column key, and that key is moved to the front while
                // the rest keep their order. For example, Amount turns [Chart, Rise, …, Amount, …]
                // into [Amount, Chart, Rise, …]. A name with no catalog entry, such as None, is
                // dropped by NormalizeFieldKeys, so the order stays as it was and no save happens.
                ApplyFieldSelection([key, .. _selectedFieldKeys.Where(item => !string.Equals(item, key, StringComparison.OrdinalIgnoreCase))], notifyConfigChanged: true);
            }
        }

        // 数据服务为全局服务，访问时直接通过 ServiceLocator 获取

        #region UI 组件初始化
        private readonly IQuoteReconnectNotificationService? _quoteRecovery =
            ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();

        /// <summary>
        /// _rootGrid holds the selector bar in an auto-height row and _listHost in the star row.
        /// _listHost stacks the list view and the status overlay in the same cell, so the overlay
        /// floats centred over the rows.
        /// </summary>
        private readonly Grid _rootGrid = new();
        private readonly Grid _listHost = new();
        private readonly WatchListSelectorBar _selectorBar = new();
        private readonly FutureSecurityListView _listView = new();
        private readonly Border _statusHost = new();
        private readonly FxTextBlock _statusText = new();

        #endregion

        #region 成员变量初始化
        // 数据仓储
        private readonly FutureSecurityListDataController _dataController;
        /// <summary>
        /// Receives both user and initial selections from this list. A false return means no host
        /// took the selection, and the list only writes a debug log.
        /// </summary>
        private readonly ISecuritySelectionDispatcher _securitySelectionDispatcher;
        private readonly IWatchListService _watchListService;
        private readonly IQuoteMarkService? _quoteMarkService;

        /// <summary>
        /// Holds the single open entry-manager window. Its Closed handler clears the field, so the
        /// next click builds a fresh window.
        /// </summary>
        private Window? _manageEntriesWindow;
        /// <summary>
        /// Makes sure saved pinned sources are read once, by whichever of the constructor,
        /// StartDataFeed, TriggerReload or the manager window runs first.
        /// </summary>
        private bool _managedEntriesLoaded;
        private bool _disposed;
        /// <summary>
        /// True while the list shows one of the two external slots rather than a managed source.
        /// ReloadAsync then reapplies filters to the held external data instead of loading a
        /// source.
        /// </summary>
        private bool _isExternalSecuritySource;
        /// <summary>
        /// Set only inside ApplyWindowStateGuarded, so range callbacks raised while ApplyWindow
        /// repaints do not loop back into UpdateVisibleRange.
        /// </summary>
        private bool _isApplyingWindowState;
        /// <summary>
        /// Together with _dataFeedStoppedSinceUtc, decides whether StartDataFeed must rebuild trend
        /// snapshots. The stop time is set only on the active-to-stopped edge and cleared on start.
        /// </summary>
        private bool _isDataFeedActive;
        private DateTime? _dataFeedStoppedSinceUtc;
        /// <summary>
        /// Set by MarketInitial while hidden or stopped, so the next StartDataFeed refreshes trend
        /// snapshots. StartDataFeed clears it again.
        /// </summary>
        private bool _pendingTrendSnapshotRefresh;
        /// <summary>
        /// The two external slots. The current list is shown under AllMain, and the list it
        /// displaced when a different source arrived is shown under CzceNight.
        /// </summary>
        private ExternalSecurityListSnapshot? _currentExternalList;
        private ExternalSecurityListSnapshot? _previousExternalList;
        /// <summary>
        /// Token of the external block load in flight. Completions, retry timers and route
        /// callbacks compare against it by reference and stop once it has been replaced or cleared.
        /// It is volatile because route notifications read it before posting to the UI thread.
        /// </summary>
        private volatile ExternalBlockLoad? _externalBlockLoad;
        private IDisposable? _externalBlockRetryTimer;
        /// <summary>
        /// An external selection waiting for its row. It is kept while the list is still empty,
        /// retried each time a window state is applied with pending selection, and dropped once a
        /// non-empty list lacks it.
        /// </summary>
        private GalvaRia.Model.Security? _pendingExternalSelectedSecurity;
        /// <summary>
        /// Last security the list selected or was told to select. Reloads and watch-list mutations
        /// look it up by identity before falling back to an index or row 0.
        /// </summary>
        private GalvaRia.Model.Security? _lastSelectedSecurity;
        /// <summary>
        /// Set by ClearSecuritySelection so the next reload leaves the list unselected instead of
        /// picking row 0. Any explicit selection clears it.
        /// </summary>
        private bool _suppressDefaultSelectionUntilExplicitSelection;
        /// <summary>
        /// Whether the pending external selection should raise a selection-changed event when it
        /// lands. It is cleared after the first successful apply, so the event is raised at most
        /// once.
        /// </summary>
        private bool _pendingExternalSelectionShouldNotify;
        /// <summary>
        /// Set while a render-priority re-selection is queued, so repeated window states do not
        /// queue more than one.
        /// </summary>
        private bool _externalSelectionFinalizeScheduled;
        /// <summary>
        /// When true, the selection restored by the next reload raises a selection-changed event.
        /// TryRestoreSelectionAfterReload or ApplyInitialSelectionAfterReload consumes it.
        /// </summary>
        private bool _notifySelectionAfterNextReload;
        /// <summary>
        /// Scroll offset to reapply after the next successful reload of a managed source. It is set
        /// when an external push matched a managed source by title, and ReloadAsync takes it even
        /// if the load fails.
        /// </summary>
        private double? _managedSourceVerticalOffset;
        /// <summary>
        /// Set when another list handed over its JalsavanWatchList snapshot while this feed was
        /// stopped. The next StartDataFeed consumes it and skips the reload.
        /// </summary>
        private bool _resumeStockWatchListSnapshot;
        /// <summary>
        /// External snapshot restored from config. It is kept until StartDataFeed so no load begins
        /// before the feed runs.
        /// </summary>
        private ExternalSecurityListSnapshot? _pendingRestoredExternalSnapshot;

        private GalvaRia.CompositeControl.KeyboardElf.LeftItemFieldType _fieldType = GalvaRia.CompositeControl.KeyboardElf.LeftItemFieldType.None;
        /// <summary>
        /// After the first normalisation this holds every catalog key exactly once, in display
        /// order.
        /// </summary>
        private List<string> _selectedFieldKeys = [.. DefaultFieldKeys];

        // 尺寸调整中标志，用于防止递归触发LayoutUpdated事件
        private bool _isSizeChanging;
        /// <summary>
        /// Panel 自身正在调尺寸时为 true。
        /// 用于把高频 SizeChanged 收口为本地即时布局，并在拖动结束后做一次落定。
        /// </summary>
        private bool _isResizing;
        /// <summary>
        /// True between BeginInteractiveResize and EndInteractiveResize. In that span, sizes go to
        /// _pendingInteractiveResizeSize and are flushed once per dispatcher pass through
        /// _interactiveResizeOp, and window states are held in _pendingWindowState.
        /// </summary>
        private bool _isInteractiveResizeActive;
        /// <summary>
        /// Records which side of zero size the base class last saw, so base.Widget_SizeChanged is
        /// called only on transitions between an empty and a valid size.
        /// </summary>
        private bool _hasReportedValidSizeToBase;
        private bool _hasPendingInteractiveResize;
        private bool _hasPendingWindowState;
        private Size _pendingInteractiveResizeSize;
        private DispatcherOperation? _interactiveResizeOp;
        /// <summary>
        /// Coalesces viewport width changes into one ApplyColumnLayout at render priority.
        /// </summary>
        private DispatcherOperation? _viewportLayoutOp;
        private SecurityListVisibleWindowState _pendingWindowState = SecurityListVisibleWindowState.Empty;

        // 拖拽结束后的防抖计时器：SizeChanged 后延迟 150ms 强制做一次 ApplyFullResize。
        private readonly DispatcherTimer _resizeDebounceTimer;

        // 布局状态缓存
        private int _lastVisibleRowCount = -1;
        /// <summary>
        /// Lets ApplyColumnLayout skip changes smaller than half a pixel and detect when the number
        /// of field slots changes. A slot-count change forces the visible window to be rebuilt.
        /// </summary>
        private double _lastAppliedViewportWidth = -1;
        private int _lastAppliedFieldSlotCount = -1;

        #endregion

        #region 构造函数

        public FutureSecurityListWidget()
        {
            GalvaRiaAutomation.SetControl(this, "行情列表", "展示自选、最近或外部来源的合约行情",
                AutomationControlType.List);

            // The watch-list and quote-data services are required. The quote-mark service is
            // optional, so its two handlers are attached only when it exists and detached the same
            // way in Dispose.
            _watchListService = ServiceLocator.GetService<IWatchListService>();
            _quoteMarkService = ServiceLocator.TryGetService<IQuoteMarkService>();
            _dataController = new FutureSecurityListDataController(
                ServiceLocator.GetService<IQuoteDataCore>(),
                _watchListService);

            // 订阅自选与标记变更，刷新列表。
            _watchListService.WatchListChanged += OnWatchListChanged;
            if (_quoteMarkService != null)
            {
                _quoteMarkService.QuoteMarkChanged += OnQuoteMarkChanged;
                _quoteMarkService.QuoteMarksReloaded += QueueSecurityNameAppearanceRefresh;
            }

            // RecentSecuritiesManager and FieldConfigProviders.LeftList are reached statically, so
            // their handler lists keep this instance referenced until Dispose removes the
            // handlers.
            RecentSecuritiesManager.RecentSecuritiesChanged += OnRecentSecuritiesChanged;
            _securitySelectionDispatcher = ServiceLocator.GetService<ISecuritySelectionDispatcher>();
            // 订阅涨跌方式切换事件，用于仅刷新显示。
            _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(
                _ => OnRiseTypeChanged());
            FieldConfigProviders.LeftList.CurrentKeysChanged += OnLeftListFieldsChanged;

            // Window-state updates from the view model come through this single delegate slot.
            // Dispose sets it to null so late updates no longer reach the view.
            _dataController.ViewModel.WindowStateChanged = OnWindowStateChanged;

            // Each SizeChanged outside an interactive resize restarts this timer. Only the tick
            // after the last change does the full resize.
            _resizeDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            _resizeDebounceTimer.Tick += OnResizeDebounceTimerTick;

            // InitLayout runs before persisted entries are applied, so the selector bar already
            // has its handlers wired when SetManagedSources runs on it.
            InitLayout();
            EnsureManagedEntriesLoaded();
            SizeChanged += OnWidgetSizeChanged;
            PropertyChanged += OnWidgetPropertyChanged;
            MinHeight = 44;
            MinWidth = 0;
        }
        /// <summary>
        /// 初始化控件布局：顶部来源选择栏 + 列表区（列表视图与状态浮层）。
        /// </summary>
        private void InitLayout()
        {
            // 主背景层 + 内容切换层
            _rootGrid.SetBackgroundKey("Brush.SurfaceSecondary");
            _listHost.SetBackgroundKey("Brush.SurfaceSecondary");

            // Row 0 takes the selector bar's height and row 1 takes the rest. ComputeVisibleRows
            // estimates row 1 by subtracting the bar's height and a fixed amount.
            _rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _rootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, Avalonia.Controls.GridUnitType.Star)));

            _selectorBar.SourceChanged += OnSelectorSourceChanged;
            // A filter change reloads the current source. For an external slot, ReloadAsync only
            // reapplies the filters to the held data.
            _selectorBar.FilterChanged += _ =>
                TriggerReload();
            _selectorBar.ManageEntriesClicked += OpenManageEntriesWindow;
            GalvaRiaAutomation.SetControl(_selectorBar, "行情来源选择", "切换自选、最近或外部合约来源",
                AutomationControlType.Tab);

            _rootGrid.AddElement(_selectorBar, 0, 0);

            _listView.VisibleRangeChanged += OnVisibleRangeChanged;
            _listView.ViewportWidthChanged += OnListViewportWidthChanged;
            _listView.FieldSettingsRequested += ShowFieldSettings;
            _listView.SelectedIndexChanged += OnSelectedIndexChanged;
            _listView.RowContextMenuProviderAsync = BuildRowContextMenuAsync;
            // Drag reordering is allowed or refused for the whole current source. The row index
            // argument is ignored.
            _listView.RowDragAllowedProvider = _ => _dataController.CanReorderCurrentSource;
            _listView.RowReorderRequestedAsync = OnRowReorderRequestedAsync;

            ConfigureStatusOverlay();

            _listHost.Children.Add(_listView);
            _listHost.Children.Add(_statusHost);

            _rootGrid.AddElement(_listHost, 0, 1);

            Content = _rootGrid;
        }

        private void OnListViewportWidthChanged(double _)
        {
            // 推迟到渲染优先级执行列布局，合并同一帧内的多次宽度变化。
            if (_viewportLayoutOp != null)
            {
                return;
            }

            // While an operation is queued, further width changes return early. The queued
            // operation reads ViewportWidth when it runs, so the last width in the frame wins.
            _viewportLayoutOp = Dispatcher.UIThread.InvokeAsync(() =>
            {
                _viewportLayoutOp = null;
                ApplyColumnLayout();
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// 配置加载/错误状态浮层，默认隐藏。
        /// </summary>
        private void ConfigureStatusOverlay()
        {
            _statusText.TextWrapping = TextWrapping.Wrap;
            _statusText.TextAlignment = TextAlignment.Center;
            _statusText.SetForegroundKey("Brush.TextSecondary");
            GalvaRiaAutomation.SetContent(_statusHost, "行情列表状态", "展示行情列表加载、空数据或错误状态",
                AutomationControlType.Text);

            // Hidden until UpdateLoadStatus reports a failure. Successful loads, watch-list
            // mutations, recent-list updates and external first pages hide it again.
            _statusHost.IsVisible = false;
            _statusHost.Padding = new Thickness(14, 10);
            _statusHost.CornerRadius = new CornerRadius(6);
            _statusHost.HorizontalAlignment = HorizontalAlignment.Center;
            _statusHost.VerticalAlignment = VerticalAlignment.Center;
            // MaxWidth together with wrapping keeps long error details appended by
            // UpdateLoadStatus inside a narrow box.
            _statusHost.MaxWidth = 260;
            _statusHost.SetBackgroundKey("Brush.SurfaceSecondary");
            _statusHost.SetBorderBrushKey("Brush.Border12");
            _statusHost.BorderThickness = new Thickness(1);
            _statusHost.Child = _statusText;
        }

        /// <summary>
        /// 挂载到视觉树时订阅行情辅助请求通道恢复通知，卸载时取消订阅。
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Subscribes on every attach, and OnDetachedFromVisualTree unsubscribes, so there is
            // one handler per attached period. A disposed widget does not subscribe again.
            if (!_disposed && _quoteRecovery is not null)
            {
                _quoteRecovery.AuxiliaryRequestRouteAvailable += OnAuxiliaryRequestRouteAvailable;
            }

            base.OnAttachedToVisualTree(e);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            UnsubscribeAuxiliaryRequestRecovery();
            base.OnDetachedFromVisualTree(e);
        }

        private void UnsubscribeAuxiliaryRequestRecovery()
        {
            if (_quoteRecovery is not null)
            {
                // Removing a delegate that was never added does nothing, so detach and Dispose can
                // both call this whether or not an attach happened.
                _quoteRecovery.AuxiliaryRequestRouteAvailable -= OnAuxiliaryRequestRouteAvailable;
            }
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 启动数据刷新。
        /// 优先恢复待应用的外部列表，其次重新应用当前外部来源，
        /// 自选来源可复用已交接的快照，否则按当前来源重新加载。
        /// </summary>
        public override void StartDataFeed()
        {
            // Order matters here. The resume flag is read and cleared so it applies to this start
            // only. The trend-refresh decision is taken before _isDataFeedActive becomes true,
            // because ShouldRefreshTrendSnapshotsOnStart relies on the stopped state.
            EnsureManagedEntriesLoaded();
            var resumeStockWatchListSnapshot = _resumeStockWatchListSnapshot;
            _resumeStockWatchListSnapshot = false;
            var refreshTrendSnapshots = ShouldRefreshTrendSnapshotsOnStart();
            _isDataFeedActive = true;
            _dataFeedStoppedSinceUtc = null;
            _pendingTrendSnapshotRefresh = false;
            if (refreshTrendSnapshots)
            {
                // 重启时显式刷新分时快照，不能直接复用停止期间冻结的旧分钟快照。
                _dataController.ViewModel.PrepareTrendSnapshotsForDataFeedRestart();
            }

            // A snapshot restored from config wins over every other path. It is loaded with both
            // retry kinds allowed and then forgotten.
            if (_pendingRestoredExternalSnapshot is not null)
            {
                var pendingSnapshot = _pendingRestoredExternalSnapshot;
                _pendingRestoredExternalSnapshot = null;
                _isExternalSecuritySource = true;
                _ = ApplyExternalSnapshotAsync(
                    pendingSnapshot,
                    retryOnRouteRecovery: true,
                    retryAfterDelay: true
                );
                return;
            }

            // Restarting on an external slot reloads its snapshot in place, keeping scroll and
            // selection and leaving the existing rows if the load fails. If the selected slot is
            // empty, control falls through to the managed paths.
            if (_isExternalSecuritySource)
            {
                var revived = SelectedExternalSnapshot;

                if (revived != null)
                {
                    _ = ApplyExternalSnapshotAsync(
                        revived,
                        verticalOffset: _listView.VerticalOffset,
                        preserveSelection: true,
                        preserveCurrentSourceOnFailure: true
                    );
                    return;
                }
            }

            // The handed-over snapshot is reused only if it was handed over while stopped, this is
            // not a quote-recovery restart, and the selector still shows JalsavanWatchList. Otherwise a
            // normal reload follows.
            if (resumeStockWatchListSnapshot &&
                !IsRestartingForQuoteRecovery &&
                _selectorBar.CurrentSource == WatchListSource.JalsavanWatchList)
            {
                // The handed-over rows are already in the controller, so only selection, session
                // state and viewport activation are settled. The remembered security is restored
                // without raising an event.
                _managedSourceVerticalOffset = null;
                _notifySelectionAfterNextReload = false;
                TryRestoreSelectionAfterReload();
                ClearSessionChanged();
                QueueViewportActivation();
                return;
            }

            // Default path: reload the selected source. After a quote-recovery restart the
            // controller is asked to retry.
            TriggerReload(retryAfterQuoteRecovery: IsRestartingForQuoteRecovery);
        }

        /// <summary>
        /// 行情恢复重启、存在待刷新标记或停止超过阈值时，启动需要刷新分时快照。
        /// </summary>
        private bool ShouldRefreshTrendSnapshotsOnStart()
        {
            // A quote-recovery restart or a pending MarketInitial always refreshes. Otherwise the
            // answer depends on how long the feed was stopped.
            if (IsRestartingForQuoteRecovery || _pendingTrendSnapshotRefresh)
            {
                return true;
            }

            // Example: stopped 90 seconds ago gives true and stopped 20 seconds ago gives false. A
            // widget that was never stopped has no stop time, so it gives false.
            return !_isDataFeedActive &&
                   _dataFeedStoppedSinceUtc is { } stoppedSinceUtc &&
                   DateTime.UtcNow - stoppedSinceUtc >= TrendSnapshotRefreshStopGap;
        }

        /// <summary>
        /// 停止数据刷新，记录停止时间并取消挂起的布局操作。
        /// </summary>
        public override void StopDataFeed()
        {
            // Dropping the load token first makes an in-flight block load ignore its completion,
            // and it disposes any delayed retry timer.
            ResetExternalBlockLoad();

            // The stop time is recorded only on the active-to-inactive edge, so a second call
            // while stopped keeps the first stop time.
            if (_isDataFeedActive)
            {
                _isDataFeedActive = false;
                _dataFeedStoppedSinceUtc = DateTime.UtcNow;
            }

            // The debounce timer and the queued interactive flush are cancelled. _viewportLayoutOp
            // stays queued and is aborted only in Dispose.
            _resizeDebounceTimer.Stop();
            _dataController.Stop();
            _interactiveResizeOp?.Abort();
            _interactiveResizeOp = null;
        }

        /// <summary>
        /// 市场初始化通知：刷新该市场的快照，必要时重新加载当前来源。
        /// </summary>
        public override void MarketInitial(string market)
        {
            if (_disposed)
            {
                return;
            }

            // When hidden or stopped, nothing is refreshed now. The flag makes the next
            // StartDataFeed rebuild trend snapshots instead.
            if (!_isDataFeedActive || !IsVisible)
            {
                // 不可见或已停止时只记下待刷新标记，下次启动时再刷新分时快照。
                _pendingTrendSnapshotRefresh = true;
                return;
            }

            // Snapshots and realtime data for the market are refreshed in place first. A reload
            // follows only for a block-backed external slot, or for the AllMain and CzceNight
            // sources when no external slot is showing.
            var viewModel = _dataController.ViewModel;
            viewModel.RefreshMarketSnapshots(market);
            viewModel.RecoverRealtimeMarket(market);

            if (_isExternalSecuritySource)
            {
                var current = SelectedExternalSnapshot;

                // Only block-backed external lists are reloaded here. A fixed external list keeps
                // just the in-place refresh above.
                if (current?.SourceBlock != null)
                {
                    _ = ApplyExternalSnapshotAsync(
                        current,
                        verticalOffset: _listView.VerticalOffset,
                        preserveSelection: true,
                        preserveCurrentSourceOnFailure: true
                    );
                    return;
                }
            }

            if (!_isExternalSecuritySource &&
                _dataController.CurrentSource is WatchListSource.AllMain or WatchListSource.CzceNight)
            {
                TriggerReload(preserveCurrentSourceOnFailure: true);
            }
        }


        public override void Dispose()
        {
            // _disposed is set first so handlers already posted to the dispatcher return early,
            // and a later attach does not subscribe again.
            _disposed = true;
            UnsubscribeAuxiliaryRequestRecovery();
            _dataController.ViewModel.WindowStateChanged = null;
            FieldConfigProviders.LeftList.CurrentKeysChanged -= OnLeftListFieldsChanged;

            _listView.ViewportWidthChanged -= OnListViewportWidthChanged;

            _watchListService.WatchListChanged -= OnWatchListChanged;
            if (_quoteMarkService != null)
            {
                _quoteMarkService.QuoteMarkChanged -= OnQuoteMarkChanged;
                _quoteMarkService.QuoteMarksReloaded -= QueueSecurityNameAppearanceRefresh;
            }

            // 取消最近合约变化订阅
            RecentSecuritiesManager.RecentSecuritiesChanged -= OnRecentSecuritiesChanged;

            _riseTypeSubscription?.Dispose();
            // StopDataFeed runs after the handlers are removed. It also drops the external load
            // token and stops timers before the controller is disposed.
            StopDataFeed();
            _viewportLayoutOp?.Abort();
            _viewportLayoutOp = null;
            _dataController.Dispose();

            base.Dispose();
        }

        #endregion

        #region widget关联事件

        private void OnRiseTypeChanged()
        {
            // 涨跌方式切换只需要刷新涨跌值的显示方式，不需要重新 reload。
            Dispatcher.UIThread.Post(
                () => _dataController.ViewModel.RefreshRiseFallModeDisplay(),
                DispatcherPriority.Background);
        }

        private void OnLeftListFieldsChanged(IReadOnlyList<string> keys)
        {
            // ApplyFieldSelection returns early when the normalised order equals the current one,
            // so repeated notifications with the same keys cause no save and no relayout.
            ApplyFieldSelection(keys, notifyConfigChanged: true);
        }

        #endregion

        #region 拖拽/调尺寸系统事件

        /// <summary>
        /// 交互式调尺寸开始。
        /// </summary>
        public override void BeginInteractiveResize()
        {
            // The debounce timer is stopped because EndInteractiveResize does the final layout
            // itself. Setting _isResizing also holds back ConfiguredSlots commits until then.
            _resizeDebounceTimer.Stop();
            _isInteractiveResizeActive = true;
            _hasPendingInteractiveResize = false;
            _isResizing = true;
        }

        /// <summary>
        /// Widget 尺寸变化回调。
        /// 尺寸为零时停止数据刷新并标记延迟加载；恢复为有效尺寸后排队激活视口。
        /// </summary>
        public override void Widget_SizeChanged(object sender, Avalonia.Controls.SizeChangedEventArgs e)
        {
            var newSize = e.NewSize;

            // A zero width or height counts as hidden. The base class hears it once, the debounce
            // stops, the initial load is marked deferred and the data feed stops.
            if (newSize.Width <= 0 || newSize.Height <= 0)
            {
                if (_hasReportedValidSizeToBase)
                {
                    _hasReportedValidSizeToBase = false;
                    base.Widget_SizeChanged(sender, e);
                }

                _resizeDebounceTimer.Stop();
                MarkDeferredInitialLoad();
                StopDataFeed();
                return;
            }

            // The first valid size after an empty one is forwarded to the base once. Later valid
            // sizes are handled locally.
            if (!_hasReportedValidSizeToBase)
            {
                _hasReportedValidSizeToBase = true;
                base.Widget_SizeChanged(sender, e);
            }

            // During an interactive resize, activation waits for EndInteractiveResize.
            if (!_isInteractiveResizeActive)
            {
                QueueViewportActivation();
            }
        }

        /// <summary>
        /// 交互式调尺寸结束：落定最终布局并应用交互期间暂存的可见窗口态。
        /// </summary>
        public override void EndInteractiveResize()
        {
            if (!_isInteractiveResizeActive)
            {
                return;
            }

            // The queued flush is aborted because the full resize below supersedes it.
            _interactiveResizeOp?.Abort();
            _interactiveResizeOp = null;
            _isInteractiveResizeActive = false;
            _isResizing = false;

            // 结束交互后统一落成最终布局。
            if (_hasPendingInteractiveResize)
            {
                // Runs only if a valid size arrived during the interaction. A drag that never
                // produced one leaves the layout as it was.
                ApplyFullResize();
            }

            // 应用交互期间暂存的可见窗口态
            ApplyPendingWindowStateIfNeeded();
        }

        /// <summary>
        /// 控件自身尺寸变化：交互中只做轻量布局，否则即时布局并启动防抖计时器。
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">尺寸变化参数</param>
        private void OnWidgetSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
        {
            // 防止递归
            if (_isSizeChanging)
            {
                // ApplyFullResize sets _isSizeChanging, so size changes caused by its own layout
                // are ignored here.
                return;
            }

            _isResizing = true;

            if (_isInteractiveResizeActive)
            {
                HandleInteractiveResize(e.NewSize);
                return;
            }

            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
            {
                return;
            }

            // Each change gets an immediate cheap layout, and the restarted timer runs the full
            // resize 150 ms after the last one. For example, three changes 50 ms apart give three
            // cheap layouts and one full resize.
            ApplyLayoutOnly(e.NewSize);

            _resizeDebounceTimer.Stop();
            _resizeDebounceTimer.Start();
        }

        private void OnWidgetPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == IsVisibleProperty && e.NewValue is true)
            {
                QueueViewportActivation();
                return;
            }

            // Bounds changes queue activation only when the base allows it for the current row
            // count.
            if (e.Property == BoundsProperty &&
                ShouldQueueActivation(_dataController.ViewModel.SourceCount > 0))
            {
                QueueViewportActivation();
            }
        }

        private void OnResizeDebounceTimerTick(object? sender, EventArgs e)
        {
            _resizeDebounceTimer.Stop();
            _isResizing = false;
            ApplyFullResize();

            ApplyPendingWindowStateIfNeeded();
        }

        private void QueueViewportActivation()
        {
            QueueDeferredActivation(ActivateViewportIfNeeded);
        }

        private void ActivateViewportIfNeeded()
        {
            if (!IsVisible || Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            // If the session's securities changed while the widget was inactive, activation
            // reloads the source and then does a full resize.
            if (SessionState.SecurityChanged)
            {
                ActivateVisibleSession(() =>
                    _ = ReloadAndApplyAsync());
                return;
            }

            // 交互调尺寸或防抖等待期间，由后续流程落定布局。
            if (_isInteractiveResizeActive || _resizeDebounceTimer.IsEnabled)
            {
                return;
            }

            ApplyFullResize();
        }

        private async Task ReloadAndApplyAsync()
        {
            await ReloadAsync();
            ApplyFullResize();
        }

        /// <summary>
        /// 交互调尺寸中记录最新尺寸，并合并为一次异步刷新。
        /// </summary>
        private void HandleInteractiveResize(Size size)
        {
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            // Only the newest size is kept. Several sizes in one dispatcher pass lead to one
            // flush.
            _hasPendingInteractiveResize = true;
            _pendingInteractiveResizeSize = size;

            if (_interactiveResizeOp == null)
            {
                _interactiveResizeOp = Dispatcher.UIThread.InvokeAsync(FlushInteractiveResize);
            }
        }

        /// <summary>
        /// 按最新交互尺寸更新可见行数与列布局。
        /// </summary>
        private void FlushInteractiveResize()
        {
            long perfStart = System.Diagnostics.Stopwatch.GetTimestamp();

            // Clearing the operation first lets a size change that arrives during this flush queue
            // a new one.
            _interactiveResizeOp = null;

            var size = _pendingInteractiveResizeSize;
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            // The row count is compared with the controller's value. The controller is updated and
            // redrawn from cached data only when the count changes.
            var visibleRowCount = ComputeVisibleRows(size);
            var rowCountChanged = visibleRowCount != _dataController.VisibleRowCount;
            if (rowCountChanged)
            {
                _dataController.VisibleRowCount = visibleRowCount;
                _lastVisibleRowCount = visibleRowCount;

                _dataController.RefreshLayoutFromCache();
            }

            // Width-only changes go through ApplyColumnLayout, which skips widths that moved less
            // than half a pixel.
            var columnLayoutChanged = ApplyColumnLayout();
            double elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds;
            if (rowCountChanged || columnLayoutChanged || elapsedMs >= PerfLogThresholdMs)
            {
                LogHelper.Quote.LogDebug($"[FutureSecurityListPerf] FlushInteractiveResize elapsedMs={elapsedMs:F2}, width={size.Width:F1}, height={size.Height:F1}, " +
                                  $"rowCountChanged={rowCountChanged}, columnLayoutChanged={columnLayoutChanged}, notifyVisibleRange=false, " +
                                  $"visibleRows={visibleRowCount}, sourceCount={_dataController.ViewModel.SourceCount}");
            }
        }

        /// <summary>
        /// 按当前尺寸完整刷新行数、列布局与可见范围。
        /// </summary>
        private void ApplyFullResize()
        {
            try
            {
                // _isSizeChanging stays true across ApplyResizeCore, so layout-triggered
                // SizeChanged events are ignored and view-model window states are held. The
                // finally block clears it even if layout throws.
                _isSizeChanging = true;
                var size = Bounds.Size;
                if (size.Height > 0 && size.Width > 0)
                {
                    ApplyResizeCore(size);
                    // Cleared only when a real size was applied. A zero size leaves the flag set
                    // for EndInteractiveResize.
                    _hasPendingInteractiveResize = false;
                }
            }
            finally
            {
                _isSizeChanging = false;
            }
        }

        /// <summary>
        /// 仅更新可见行数与列布局，行数变化时从缓存刷新布局。
        /// </summary>
        private void ApplyLayoutOnly(Size size)
        {
            // The column layout is applied before the cache refresh, so redrawn rows already use
            // the new slots.
            var visibleRowCount = ComputeVisibleRows(size);
            var rowCountChanged = visibleRowCount != _lastVisibleRowCount;
            if (rowCountChanged)
            {
                _lastVisibleRowCount = visibleRowCount;
                _dataController.VisibleRowCount = visibleRowCount;
            }

            ApplyColumnLayout();

            if (rowCountChanged)
            {
                _dataController.RefreshLayoutFromCache();
            }
        }

        private void ApplyResizeCore(Size size)
        {
            // Unlike ApplyLayoutOnly, this always pushes the row count, forces the column layout,
            // reports the visible range and completes the session activation.
            var visibleRowCount = ComputeVisibleRows(size);
            _lastVisibleRowCount = visibleRowCount;
            _dataController.VisibleRowCount = visibleRowCount;
            ApplyColumnLayout(force: true);
            _listView.NotifyVisibleRange();
            CompleteSessionActivation();
        }

        /// <summary>
        /// 按视口宽度计算并应用列布局，返回是否实际应用。
        /// </summary>
        private bool ApplyColumnLayout(
            bool force = false,
            double? handoffViewportWidth = null)
        {
            long perfStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // A handoff width lets the layout be computed for another list's viewport before this
            // view has a usable width of its own.
            var viewportWidth = handoffViewportWidth ?? _listView.ViewportWidth;
            if (viewportWidth <= 0)
            {
                return false;
            }

            // Example: with 300.0 last applied, a width of 300.3 is skipped and 300.6 is applied.
            // force bypasses the check, and nothing is skipped before the first layout.
            if (!force &&
                _lastAppliedViewportWidth > 0 &&
                Math.Abs(viewportWidth - _lastAppliedViewportWidth) < 0.5)
            {
                return false;
            }

            _lastAppliedViewportWidth = viewportWidth;
            var selectedFieldDefinitions = ResolveSelectedFieldDefinitions();
            var layout = new SecurityListColumnLayout(viewportWidth, selectedFieldDefinitions);
            // Compared before _lastAppliedFieldSlotCount is updated at the end. A change here
            // triggers the rebuild below.
            var slotCountChanged = _lastAppliedFieldSlotCount != layout.FieldSlots.Count;

            _listView.SetLayout(layout);
            // Handoff layouts never commit ConfiguredSlots. Only layouts for this view's own width
            // do.
            if (handoffViewportWidth is null)
            {
                CommitOrDeferConfiguredSlots(layout.FieldSlots, force);
            }

            // CenterSlots always follows the newest layout, even mid-resize, while ConfiguredSlots
            // may lag until the resize settles.
            _dataController.ViewModel.CenterSlots = layout.FieldSlots;

            // 分时列宽度变化时同步分时线目标宽度，列数或宽度变化后重建可见窗口。
            double trendPlotWidth = 0;
            // The target width is set only when a trend slot exists. The rebuild below runs only
            // if that setter reports a change.
            var trendPlotWidthChanged = TryResolveTrendSparklinePlotWidth(layout, out trendPlotWidth) &&
                                        _dataController.ViewModel.SetTrendSparklineTargetWidth(trendPlotWidth);
            if (slotCountChanged || trendPlotWidthChanged)
            {
                // Rebuilt without pending-selection handling, because only the columns changed and
                // the rows are the same.
                ApplyWindowStateGuarded(_dataController.ViewModel.BuildVisibleWindow(), applyPendingSelection: false);
            }

            _lastAppliedFieldSlotCount = layout.FieldSlots.Count;
            double elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds;
            if (slotCountChanged || trendPlotWidthChanged || elapsedMs >= PerfLogThresholdMs)
            {
                LogHelper.Quote.LogDebug($"[FutureSecurityListPerf] ApplyColumnLayout elapsedMs={elapsedMs:F2}, force={force}, interactive={_isInteractiveResizeActive}, " +
                                  $"vpWidth={viewportWidth:F1}, selected={selectedFieldDefinitions.Count}, slots={layout.FieldSlots.Count}, slotCountChanged={slotCountChanged}, " +
                                  $"trendPlotWidth={trendPlotWidth:F1}, trendPointCountChanged={trendPlotWidthChanged}, " +
                                  $"visibleRows={_dataController.VisibleRowCount}, sourceCount={_dataController.ViewModel.SourceCount}");
            }

            return true;
        }

        private static bool TryResolveTrendSparklinePlotWidth(
            SecurityListColumnLayout layout,
            out double plotWidth)
        {
            // Only the first trend slot is used. For example, a 112-wide slot with a padding
            // metric of 6 gives 112 − 12 = 100, and a 30-wide slot gives 18, which is raised to
            // the floor of 24.
            foreach (var slot in layout.FieldSlots)
            {
                if (!slot.IsTrend)
                {
                    continue;
                }

                var horizontalPadding = ThemeMetricExtension.EvaluateMetricExpression(
                    ComponentMetricKeys.PaddingSm) * 2;
                plotWidth = Math.Max(24, slot.Width - horizontalPadding);
                return true;
            }

            plotWidth = 0;
            return false;
        }

        private void CommitOrDeferConfiguredSlots(
            IReadOnlyList<SecurityListFieldSlot> slots,
            bool force)
        {
            // During a resize, a non-forced layout leaves ConfiguredSlots unchanged. The forced
            // layout in ApplyResizeCore after the resize commits them.
            if (force || !_isResizing)
            {
                _dataController.ViewModel.ConfiguredSlots = slots;
                return;
            }
        }

        private int ComputeVisibleRows(Size size)
        {
            // 计算可视行数（含一行余量）。
            var availableHeight = Math.Max(0, size.Height - 34 - _selectorBar.Bounds.Height);
            var rowsInView = (int)Math.Ceiling(availableHeight / FutureSecurityListView.ROW_HEIGHT) + 1;

            return rowsInView;
        }

        private void OnVisibleRangeChanged(int firstIndex, int lastIndex)
        {
            // Ignored while stopped and while a window state is being applied, since ApplyWindow
            // itself moves the visible range.
            if (!_isDataFeedActive || _isApplyingWindowState)
            {
                return;
            }

            _dataController.UpdateVisibleRange(firstIndex, lastIndex, _dataController.VisibleRowCount);
        }

        private void OnSelectedIndexChanged(int rowIndex)
        {
            // Rows without a valid security are ignored, so no selection is sent for them.
            if (!_dataController.ViewModel.TryGetSecurityAt(rowIndex, out var security) ||
                security == null || !Security.IsGood(security))
            {
                return;
            }

            // The selection is remembered even when sending is switched off, so later reloads can
            // restore it.
            _lastSelectedSecurity = security;
            _suppressDefaultSelectionUntilExplicitSelection = false;
            if (!CanSendSecuritySelection)
                return;
            if (_securitySelectionDispatcher.Dispatch(
                    this,
                    security,
                    SecuritySelectionScopeKind.Auto,
                    SecuritySelectionSource.UserInteraction))
            {
                // Only selections that a host handled are added to the recent list.
                RecordRecentSecuritySelection(security);
                return;
            }

            LogSelectionDebug($"List selection not handled by any host, security={DescribeSecurity(security)}");
        }

        public override bool TryApplySecuritySelection(Security security, SecuritySelectionSource selectionSource)
        {
            if (!CanApplySecuritySelection(selectionSource) || Security.IsNullOrBad(security))
                return false;
            // Also reports success when the security is not among the rows yet but the next reload
            // will restore it as the last selection and announce it.
            return TrySelectSecurityInCurrentSource(security, false) ||
                   (_notifySelectionAfterNextReload && _lastSelectedSecurity == security);
        }

        public void ClearSecuritySelection()
        {
            // Every piece of pending selection state is dropped, and the suppress flag keeps the
            // next reload from selecting row 0.
            _lastSelectedSecurity = null;
            _pendingExternalSelectedSecurity = null;
            _pendingExternalSelectionShouldNotify = false;
            _notifySelectionAfterNextReload = false;
            _suppressDefaultSelectionUntilExplicitSelection = true;
            _listView.SetSelectedIndex(-1, notifySelectionChanged: false);
            _listView.NotifyVisibleRange();
        }

        /// <summary>
        /// 记录最近浏览合约；当前来源就是最近浏览时不记录。
        /// </summary>
        private void RecordRecentSecuritySelection(Security security)
        {
            // Skipped when the recent list itself is shown, so selecting there does not feed back
            // into it.
            if (_dataController.CurrentSource == WatchListSource.RecentlyViewed)
            {
                return;
            }

            RecentSecuritiesManager.AddSecurity(security);
        }

        /// <summary>
        /// 构建行右键菜单。
        /// </summary>
        private async Task<FxContextMenu?> BuildRowContextMenuAsync(int rowIndex, Action closeMenu)
        {
            // The row is resolved when the menu opens. Each action reads its row index again when
            // clicked.
            if (!_dataController.TryGetSecurityAt(rowIndex, out var security) || security == null)
            {
                return null;
            }

            var isReadOnlySource = _dataController.IsExternalReadOnlySource;
            // The watch-list type comes from the current source when it maps to one, and otherwise
            // from the security. Add or remove is offered only when that list may be changed.
            var hasSourceWatchListType = WatchListActionHelper.TryGetSourceWatchListType(
                _dataController.CurrentSource,
                out var sourceWatchListType);

            WatchListType effectiveWatchListType = default;
            var hasWatchListType = hasSourceWatchListType ||
                                   WatchListActionHelper.TryGetEffectiveWatchListType(security, out effectiveWatchListType);
            var watchListType = hasSourceWatchListType
                ? sourceWatchListType
                : effectiveWatchListType;
            var canMutateWatchList = hasWatchListType && _watchListService.CanMutate(watchListType);

            // Because of short-circuit evaluation, the membership query is not awaited when
            // mutation is not allowed.
            var isInWatchList = canMutateWatchList && await _watchListService.ContainsAsync(security, watchListType);

            // Pinning is always allowed on a writable custom arbitrage source. The check below
            // also enables it when the source's own watch-list type equals the resolved one.
            var isPinnableSource = !isReadOnlySource &&
                                  _dataController.CurrentSource == WatchListSource.CustomArbitrage;

            bool showReplaceMenu = ShouldShowReplaceMenu(
                security,
                watchListType,
                hasSourceWatchListType,
                isReadOnlySource);

            // Ordering needs a menu policy that shows order actions, a non-equity market and a
            // security not barred from futures orders. InvokeRowOrder checks the last two again at
            // click time.
            bool canPlaceOrder = ServiceLocator.TryGetService<IQuoteListMenuPolicy>()?.ShowOrderActions == true
                                 && !MarketTypeExtension.IsEquityStockMarket(security.Market)
                                 && !SecurityHelper.IsForbidFutOrder(security, out _);

            if (!isReadOnlySource &&
                !isPinnableSource &&
                hasWatchListType &&
                WatchListActionHelper.TryGetSourceWatchListType(_dataController.CurrentSource, out var currentSourceWatchListType) &&
                currentSourceWatchListType == watchListType)
            {
                isPinnableSource = true;
            }

            // Missing marks, or a missing service, read as -1 for both the number mark and the
            // colour mark.
            var markService = ServiceLocator.GetService<IQuoteMarkService>();
            var numberMark = markService?.GetNumberMark(security) ?? -1;
            var colorMark = markService?.GetColorMark(security) ?? -1;

            var noteService = ServiceLocator.GetService<INoteService>();
            var latestNote = noteService?.GetLatestNote(security);
            // Only a latest note flagged as a spare title is passed to the mark menu as text.
            string? spareTitle = latestNote?.IsSpareTitle == true ? latestNote.Title : null;

            var builder = new FxContextMenuBuilder(FxContextMenuVariant.Default);
            builder.MenuClosed += closeMenu;
            // The helper inserts a separator before each group after the first, so the menu never
            // starts with a separator.
            var anyAdded = false;

            void AddSepIfNeeded()
            {
                if (anyAdded)
                {
                    builder.AddSeparator();
                }
            }

            if (canPlaceOrder)
            {
                builder.AddItem("下单", () => InvokeRowOrder(rowIndex));
                anyAdded = true;
            }

            if (canMutateWatchList)
            {
                AddSepIfNeeded();
                if (isInWatchList)
                {
                    builder.AddItem("删除自选", () => _ = AddOrRemoveWatchListAsync(rowIndex, add: false));
                }
                else
                {
                    builder.AddItem("加入自选", () => _ = AddOrRemoveWatchListAsync(rowIndex, add: true));
                }

                anyAdded = true;
            }

            if (showReplaceMenu)
            {
                AddSepIfNeeded();
                AddReplaceSubmenu(builder, rowIndex, security);
                anyAdded = true;
            }

            if (isPinnableSource)
            {
                AddSepIfNeeded();
                builder.AddItem("置顶", () => _ = PinRowAsync(rowIndex, top: true),
                    isEnabled: _dataController.CanMoveToTop(rowIndex));
                builder.AddItem("置底", () => _ = PinRowAsync(rowIndex, top: false),
                    isEnabled: _dataController.CanMoveToBottom(rowIndex));
                anyAdded = true;
            }

            // The mark group is always present. It gets a leading separator only when another
            // group was added.
            AddSepIfNeeded();
            builder.AddCustomItem(QuoteMarkMenuBuilder.Build(
                numberMark,
                colorMark,
                spareTitle,
                idx =>
                {
                    // Indices are reported one-based, so index 2 is reported as "3".
                    ReportFutureSecurityListMenuAction(CbasMarkMenuGroup, "数字标记", (idx + 1).ToString());
                    // With no mark service the call yields a null task, and
                    // ObserveQuoteMarkActionAsync returns at once.
                    _ = ObserveQuoteMarkActionAsync(
                        markService?.SetNumberMarkAsync([security], idx),
                        "NumberMark");
                },
                idx =>
                {
                    ReportFutureSecurityListMenuAction(CbasMarkMenuGroup, "颜色标记", (idx + 1).ToString());
                    _ = ObserveQuoteMarkActionAsync(
                        markService?.SetColorMarkAsync([security], idx),
                        "ColorMark");
                },
                () =>
                {
                    ReportFutureSecurityListMenuAction(CbasMarkMenuGroup, "文字标记");
                    ServiceLocator.GetService<ISecurityNoteWindowService>()
                        ?.Show(TopLevel.GetTopLevel(this) as Window, security);
                },
                () =>
                {
                    ReportFutureSecurityListMenuAction(CbasMarkMenuGroup, "删除文字标记");
                    _ = ClearSpareTitleAsync(noteService, security);
                },
                () =>
                {
                    ReportFutureSecurityListMenuAction(CbasMarkMenuGroup, "取消标记");
                    _ = ClearAllMarksAsync(markService, noteService, security);
                },
                closeMenu));

            var menu = builder.Build();
            // The built menu is wrapped so its clicks are reported under the page and root names.
            return CbasMenuActionTracker.Attach(menu, CbasPageName, CbasMenuRoot);
        }

        private static async Task ClearSpareTitleAsync(INoteService? noteService, Security security)
        {
            // Called without awaiting from a menu item, so failures are logged here rather than
            // lost on an unobserved task.
            try
            {
                if (noteService != null)
                {
                    await noteService.ClearSpareTitleAsync([security]);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] ClearSpareTitle failed: {ex}");
            }
        }

        private static async Task ObserveQuoteMarkActionAsync(Task? action, string actionName)
        {
            // A null task means the mark service was absent, so there is nothing to wait for.
            if (action == null)
            {
                return;
            }

            try
            {
                await action;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] {actionName} failed: {ex}");
            }
        }

        private static async Task ClearAllMarksAsync(
            IQuoteMarkService? markService,
            INoteService? noteService,
            Security security)
        {
            try
            {
                // Both clears run together, and a missing service contributes a completed task. If
                // either one throws, the exception from WhenAll is logged.
                await Task.WhenAll([
                    markService?.ClearMarkAsync([security]) ?? Task.CompletedTask,
                    noteService?.ClearSpareTitleAsync([security]) ?? Task.CompletedTask
                ]);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] ClearAllMarks failed: {ex}");
            }
        }

        private bool ShouldShowReplaceMenu(Security security, WatchListType watchListType, bool hasSourceWatchListType,
            bool isReadOnlySource)
        {
            // Replacement is offered only when the shown source itself maps to the futures watch
            // list. A type taken from the security alone is not enough.
            if (isReadOnlySource ||
                !hasSourceWatchListType ||
                watchListType != WatchListType.FuturesWatchList ||
                !_watchListService.CanMutate(watchListType))
            {
                return false;
            }

            return FuturesContractReplacementResolver.CanReplaceFuturesSecurity(security);
        }

        private void AddReplaceSubmenu(FxContextMenuBuilder builder, int rowIndex, Security security)
        {
            var code = security.Code.ToString();
            // Each item passes a replace-type string to ReplaceRowSecurityAsync. An item is
            // disabled when the row already is that kind of contract.
            var isMainContract = MainContractClass.Getinstance().IsMainContract(security);

            builder.AddSubmenu(ReplaceMenuText, submenu =>
            {
                submenu.AddItem(ReplaceMainContractText,
                    () => _ = ReplaceRowSecurityAsync(rowIndex, "main"),
                    isEnabled: !isMainContract);
                submenu.AddItem(ReplaceWeightedContractText,
                    () => _ = ReplaceRowSecurityAsync(rowIndex, "8888"),
                    isEnabled: !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "8888"));
                submenu.AddItem(ReplaceMainContinuousContractText,
                    () => _ = ReplaceRowSecurityAsync(rowIndex, "9999"),
                    isEnabled: !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "9999"));
                // The last item is left out for index-future markets.
                if (!MarketTypeExtension.IsIndexFuture(security.Market))
                {
                    submenu.AddItem(ReplaceContinuousContractText,
                        () => _ = ReplaceRowSecurityAsync(rowIndex, "7777"),
                        isEnabled: !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "7777"));
                }
            });
        }

        private static void ReportFutureSecurityListMenuAction(params string[] actionPath)
        {
            // Prefixes the menu root. For example, ("标记", "数字标记", "3") is reported as [右键菜单, 标记,
            // 数字标记, 3] under 自选列表.
            Cbas.ReportAction(CbasPageName, [CbasMenuRoot, .. actionPath]);
        }

        private async Task ReplaceRowSecurityAsync(int rowIndex, string replaceType)
        {
            try
            {
                // Every condition is checked again at click time, because the list may have
                // changed since the menu was built.
                if (!_dataController.TryGetSecurityAt(rowIndex, out var oldSecurity) ||
                    oldSecurity == null ||
                    !FuturesContractReplacementResolver.CanReplaceFuturesSecurity(oldSecurity) ||
                    !WatchListActionHelper.TryGetSourceWatchListType(_dataController.CurrentSource, out var watchListType) ||
                    watchListType != WatchListType.FuturesWatchList ||
                    !_watchListService.CanMutate(watchListType))
                {
                    return;
                }

                var newSecurity = await FuturesContractReplacementResolver.ResolveReplacementSecurityAsync(oldSecurity, replaceType);

                // A null, invalid or identical replacement changes nothing.
                if (Security.IsNullOrBad(newSecurity) || newSecurity == oldSecurity)
                {
                    return;
                }

                var result = await _watchListService.ReplaceAsync(oldSecurity, newSecurity, watchListType);
                if (!result.IsSuccess)
                {
                    // A failure is logged with its status and message, and the list is left as it
                    // was.
                    LogHelper.Quote.LogWarn($"[FutureSecurityListWidget] ReplaceSecurity failed: old={oldSecurity}, new={newSecurity}, type={replaceType}, status={result.Status}, message={result.ErrorMessage}");
                    return;
                }

                if (!result.HasChanges)
                {
                    return;
                }

                // The new security becomes the last selection before the mutation is applied, so
                // any restore it triggers looks for the new row.
                _lastSelectedSecurity = newSecurity;

                // The result is applied locally at once. If the current source took it, the new
                // row is selected and announced.
                if (_dataController.ApplyExternalWatchListMutation(result, watchListType))
                {
                    TrySelectSecurityInCurrentSource(newSecurity, notifySelectionChanged: true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] ReplaceSecurity failed: rowIndex={rowIndex}, type={replaceType}, ex={ex}");
            }
        }

        private async Task AddOrRemoveWatchListAsync(int rowIndex, bool add)
        {
            try
            {
                var changed = add
                    ? await _dataController.AddToWatchListAsync(rowIndex)
                    : await _dataController.RemoveFromWatchListAsync(rowIndex);

                // The visible range is refreshed only when the controller reports a change.
                if (changed)
                {
                    _listView.NotifyVisibleRange();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] AddOrRemoveWatchListAsync failed: {ex}");
            }
        }

        private async Task PinRowAsync(int rowIndex, bool top)
        {
            try
            {
                // Move-to-top and move-to-bottom both go through the controller. The visible range
                // is refreshed only on a reported change.
                var changed = top
                    ? await _dataController.MoveToTopAsync(rowIndex)
                    : await _dataController.MoveToBottomAsync(rowIndex);

                if (changed)
                {
                    _listView.NotifyVisibleRange();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] PinRowAsync failed: {ex}");
            }
        }

        private void InvokeRowOrder(int rowIndex)
        {
            if (!_dataController.TryGetSecurityAt(rowIndex, out var security) || security == null)
            {
                return;
            }

            if (MarketTypeExtension.IsEquityStockMarket(security.Market))
            {
                return;
            }

            // The order message uses the security returned by IsForbidFutOrder, not the row's own
            // security.
            if (SecurityHelper.IsForbidFutOrder(security, out var sec))
            {
                return;
            }

            var arg = new FutureHelperCommandArg
            {
                CommandType = FutureCommandType.SendMessage,
                MessageType = CommandMessageType.ShowFutureOrder,
                MessageArg = new object?[] { sec.Market.ToString(), sec.Code.ToString() }
            };
            ConsoleEvents.InvokeFutureHelper(arg);
        }

        private async Task<bool> OnRowReorderRequestedAsync(int sourceIndex, int targetIndex)
        {
            // The controller returns whether the move happened, and the view uses that result.
            return await _dataController.MoveToIndexAsync(sourceIndex, targetIndex);
        }

        private void OnWindowStateChanged(SecurityListVisibleWindowState window)
        {
            // 数据加载成功但可视窗口仍为空（数据滞后通知），避免覆盖已有可见行；
            // 等后续包含真实数据的正常通知再刷新，防止列表出现短暂的空黑区。
            if (window.SourceCount == 0 && _dataController.ViewModel.SourceCount > 0)
            {
                return;
            }

            // 交互中只保留最新窗口态，等交互结束后统一落成最终可见结果。
            if (_isInteractiveResizeActive || _isSizeChanging)
            {
                _pendingWindowState = window;
                _hasPendingWindowState = true;
                return;
            }

            ApplyWindowStateGuarded(window, applyPendingSelection: true);
        }

        /// <summary>
        /// 唯一可见窗口态应用入口。应用期间屏蔽可见范围回调，
        /// 需要时随后应用待定的外部选中。
        /// </summary>
        private void ApplyWindowStateGuarded(SecurityListVisibleWindowState window, bool applyPendingSelection)
        {
            _isApplyingWindowState = true;
            try
            {
                _listView.ApplyWindow(window);
                if (applyPendingSelection)
                {
                    // Runs inside the guard, so selecting a row here does not send range callbacks
                    // to the controller.
                    TryApplyPendingExternalSelection();
                }
            }
            finally
            {
                _isApplyingWindowState = false;
            }
        }

        /// <summary>
        /// 仅在交互结束后应用暂存的可见窗口态。
        /// </summary>
        private void ApplyPendingWindowStateIfNeeded()
        {
            // _isResizing is cleared only by the debounce tick or EndInteractiveResize, and both
            // call this method afterwards.
            if (_isResizing || !_hasPendingWindowState)
            {
                return;
            }

            _hasPendingWindowState = false;

            // The empty-window rule from OnWindowStateChanged is checked again, since rows may
            // have arrived while the state was held.
            if (_pendingWindowState.SourceCount == 0 &&
                _dataController.ViewModel.SourceCount > 0)
            {
                _pendingWindowState = SecurityListVisibleWindowState.Empty;
                return;
            }

            ApplyWindowStateGuarded(_pendingWindowState, applyPendingSelection: true);
            _pendingWindowState = SecurityListVisibleWindowState.Empty;
        }

        /// <summary>
        /// 顶栏来源切换：外部来源槽位直接重新应用外部列表，其余来源重新加载。
        /// </summary>
        private void OnSelectorSourceChanged(WatchListSource source)
        {
            // External loading, handover and saved scroll belong to the old source, so they are
            // cleared before the change is announced.
            ResetExternalBlockLoad();
            _resumeStockWatchListSnapshot = false;
            _managedSourceVerticalOffset = null;
            NotifyWidgetConfigChanged();
            if (TryApplyExternalSourceSlot(source))
            {
                return;
            }

            // Leaving an external slot clears the controller's external data. The stored snapshots
            // remain for switching back.
            if (_isExternalSecuritySource)
            {
                _isExternalSecuritySource = false;
                _dataController.ClearExternalSecurities();
            }

            // A user-driven switch announces the restored or first selection once the reload
            // finishes.
            _notifySelectionAfterNextReload = true;
            TriggerReload();
        }

        private bool TryApplyExternalSourceSlot(WatchListSource source)
        {
            // AllMain and CzceNight act as external slots only when the matching snapshot is
            // filled. When empty they are ordinary sources and the caller reloads.
            if (source == WatchListSource.AllMain && _currentExternalList != null)
            {
                _isExternalSecuritySource = true;
                _ = ApplyExternalSnapshotAsync(_currentExternalList);
                return true;
            }

            if (source == WatchListSource.CzceNight && _previousExternalList != null)
            {
                _isExternalSecuritySource = true;
                _ = ApplyExternalSnapshotAsync(_previousExternalList);
                return true;
            }

            return false;
        }

        private ExternalSecurityListSnapshot? SelectedExternalSnapshot =>
            _selectorBar.CurrentSource switch
            {
                WatchListSource.AllMain => _currentExternalList,
                WatchListSource.CzceNight => _previousExternalList,
                _ => null
            };

        private void TriggerReload(bool preserveCurrentSourceOnFailure = false,
            bool retryAfterQuoteRecovery = false)
        {
            EnsureManagedEntriesLoaded();

            // ExecuteSessionSwitchFlow is told whether the widget can show rows now. The reload
            // runs without being awaited.
            ExecuteSessionSwitchFlow(
                IsVisible && Bounds.Height > 0,
                () => _ = ReloadAsync(
                    preserveCurrentSourceOnFailure: preserveCurrentSourceOnFailure,
                    retryAfterQuoteRecovery: retryAfterQuoteRecovery));
        }

        /// <summary>
        /// 自选变更：应用到当前列表并恢复选中；未命中当前来源时仅刷新名称外观。
        /// </summary>
        private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
        {
            // Only futures watch-list changes concern this list.
            if (watchListType != WatchListType.FuturesWatchList)
            {
                return;
            }

            // Handled on the UI thread at background priority, and skipped after Dispose.
            Dispatcher.UIThread.Post(
                () =>
                {
                    if (_disposed)
                    {
                        return;
                    }

                    // When the current source did not take the mutation, only the appearance of
                    // security names is refreshed.
                    if (!_dataController.ApplyExternalWatchListMutation(result, watchListType))
                    {
                        _dataController.ViewModel.RefreshSecurityNameAppearance();
                        return;
                    }

                    _statusText.Text = string.Empty;
                    _statusHost.IsVisible = false;
                    RestoreSelectionAfterWatchListMutation();
                    _listView.NotifyVisibleRange();
                },
                DispatcherPriority.Background);
        }

        private void OnQuoteMarkChanged(Security security)
        {
            QueueSecurityNameAppearanceRefresh();
        }

        private void QueueSecurityNameAppearanceRefresh()
        {
            // Posted to the UI thread, and skipped after Dispose.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed)
                {
                    return;
                }

                _dataController.ViewModel.RefreshSecurityNameAppearance();
            });
        }

        private void RestoreSelectionAfterWatchListMutation()
        {
            var count = _dataController.ViewModel.SourceCount;
            if (count <= 0)
            {
                return;
            }

            var hasUsefulLastSelectedSecurity = _lastSelectedSecurity != null && !Security.IsNullOrBad(_lastSelectedSecurity);
            if (!hasUsefulLastSelectedSecurity &&
                _listView.SelectedIndex < 0)
            {
                return;
            }

            // First choice is the remembered security at its new index, selected without an event.
            if (hasUsefulLastSelectedSecurity &&
                _dataController.TryGetSecurityIndex(_lastSelectedSecurity!, out var lastSelectedSecurityIndex))
            {
                _listView.SetSelectedIndex(lastSelectedSecurityIndex, notifySelectionChanged: false);
                return;
            }

            // Otherwise the old index is clamped and the move is announced. With 5 rows, index 7
            // and the remembered row removed, selection goes to 4. With no selection and a stale
            // remembered security, it goes to 0.
            var targetIndex = _listView.SelectedIndex;
            var fallbackIndex = Math.Min(targetIndex < 0 ? 0 : targetIndex, count - 1);
            _listView.SetSelectedIndex(fallbackIndex, notifySelectionChanged: true);
        }

        /// <summary>
        /// 最近浏览合约变化时刷新最近浏览来源的列表。
        /// </summary>
        private void OnRecentSecuritiesChanged()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The controller applies the new recent list. A false return leaves the overlay
                // and view untouched.
                if (!_dataController.ApplyManagedSourceSnapshot(
                        WatchListSource.RecentlyViewed,
                        RecentSecuritiesManager.GetSecurities()))
                {
                    return;
                }

                _statusText.Text = string.Empty;
                _statusHost.IsVisible = false;
                _listView.NotifyVisibleRange();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// 按当前来源重新加载数据，更新状态、选中与滚动位置。
        /// </summary>
        private async Task ReloadAsync(bool preserveCurrentSourceOnFailure = false, bool retryAfterQuoteRecovery = false)
        {
            ClearDeferredInitialLoad();
            WatchListQueryResult result;

            // External slots only refilter data already held, synchronously. Managed sources are
            // loaded from the controller.
            if (_isExternalSecuritySource)
            {
                result = _dataController.RefreshExternalFilter(_selectorBar.ActiveFilters);
            }
            else
            {
                result = await _dataController.LoadAsync(
                    _selectorBar.CurrentSource,
                    _selectorBar.ActiveFilters,
                    preserveCurrentSourceOnFailure,
                    retryAfterQuoteRecovery);
            }

            // A stale result means a newer load replaced this one. Status, selection and scroll
            // are left to that load.
            if (result.IsStale)
            {
                return;
            }

            UpdateLoadStatus(result);
            // The saved offset is taken and cleared before selection, so a failed load discards it
            // too.
            var restoredVerticalOffset = _managedSourceVerticalOffset;
            _managedSourceVerticalOffset = null;
            ApplyInitialSelectionAfterReload(result);
            if (result.IsSuccess)
            {
                RestoreSourceVerticalOffset(restoredVerticalOffset);
            }

            _listView.NotifyVisibleRange();

            // The full resize is posted at render priority so it measures after the new rows have
            // been laid out.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible && Bounds.Width > 0 && Bounds.Height > 0)
                {
                    ApplyFullResize();
                }
            }, DispatcherPriority.Render);
        }

        private void ApplyInitialSelectionAfterReload(WatchListQueryResult result)
        {
            // Order of preference: restore the remembered security, leave nothing selected if
            // suppressed, otherwise select row 0. Every path clears the notify flag.
            if (!result.IsSuccess)
            {
                _notifySelectionAfterNextReload = false;
                return;
            }

            if (TryRestoreSelectionAfterReload())
            {
                return;
            }

            if (_suppressDefaultSelectionUntilExplicitSelection)
            {
                _notifySelectionAfterNextReload = false;
                _listView.SetSelectedIndex(-1, notifySelectionChanged: false);
                return;
            }

            // An empty list, or an invalid first row, leaves the selection as it is.
            if (!_dataController.TryGetSecurityAt(0, out var security) ||
                security == null || !Security.IsGood(security))
            {
                _notifySelectionAfterNextReload = false;
                return;
            }

            // Row 0 is selected in the view without an event and then announced through the
            // dispatcher with InitialSelection as the source.
            _listView.SetSelectedIndex(0, notifySelectionChanged: false);
            _lastSelectedSecurity = security;
            _suppressDefaultSelectionUntilExplicitSelection = false;
            _notifySelectionAfterNextReload = false;
            if (_securitySelectionDispatcher.Dispatch(
                    this,
                    security,
                    SecuritySelectionScopeKind.Auto,
                    SecuritySelectionSource.InitialSelection))
            {
                return;
            }

            LogSelectionDebug($"Initial selection not handled by any host, security={DescribeSecurity(security)}");
        }

        public bool TryGetFirstAvailableSecurity(out Security? security)
        {
            // Scans the rows in order and returns the first valid security. On failure the out
            // value is BadSecurity, not null.
            for (var index = 0; index < _dataController.ViewModel.SourceCount; index++)
            {
                if (_dataController.TryGetSecurityAt(index, out var candidate) &&
                    candidate != null &&
                    Security.IsGood(candidate))
                {
                    security = candidate;
                    return true;
                }
            }

            security = Security.BadSecurity;
            return false;
        }
        public bool TryGetCurrentSecurity(out GalvaRia.Model.Security? security)
        {
            // Succeeds only when a row is selected and holds a valid security. Otherwise the out
            // value is BadSecurity.
            var idx = _listView.SelectedIndex;
            if (idx >= 0 && _dataController.TryGetSecurityAt(idx, out var candidate) &&
                candidate != null && GalvaRia.Model.Security.IsGood(candidate))
            {
                security = candidate;
                return true;
            }
            security = GalvaRia.Model.Security.BadSecurity;
            return false;
        }


        /// <summary>
        /// 重新加载后恢复上次选中的合约；未找到时清空选中并返回 false。
        /// </summary>
        private bool TryRestoreSelectionAfterReload()
        {
            if (_lastSelectedSecurity == null || Security.IsNullOrBad(_lastSelectedSecurity))
            {
                return false;
            }

            // When the remembered security is found, a pending notify request decides whether the
            // restore raises an event.
            if (_dataController.TryGetSecurityIndex(_lastSelectedSecurity, out var lastSelectedSecurityIndex))
            {
                var notifySelectionChanged = _notifySelectionAfterNextReload;
                _notifySelectionAfterNextReload = false;
                _suppressDefaultSelectionUntilExplicitSelection = false;
                _listView.SetSelectedIndex(lastSelectedSecurityIndex, notifySelectionChanged);
                return true;
            }

            // A remembered security missing from the new rows clears the selection, and the caller
            // then picks a default.
            _listView.SetSelectedIndex(-1, notifySelectionChanged: false);
            _notifySelectionAfterNextReload = false;
            return false;
        }

        /// <summary>
        /// 按加载结果显示或隐藏状态浮层。
        /// </summary>
        private void UpdateLoadStatus(WatchListQueryResult result)
        {
            if (result.IsSuccess)
            {
                _statusText.Text = string.Empty;
                _statusHost.IsVisible = false;
                return;
            }

            _statusText.Text = result.Status switch
            {
                WatchListQueryStatus.MissingCredential => "当前账号不可用，无法加载自选。",
                WatchListQueryStatus.TransportError => "自选加载失败，请稍后重试。",
                WatchListQueryStatus.InvalidResponse => "自选数据异常，请稍后重试。",
                _ => "自选加载失败。"
            };

            // Extra detail is appended on a new line only for transport and invalid-response
            // failures. A missing credential shows the fixed text alone.
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage) &&
                result.Status is WatchListQueryStatus.TransportError or WatchListQueryStatus.InvalidResponse)
            {
                _statusText.Text = _statusText.Text + Environment.NewLine + result.ErrorMessage;
            }

            _statusHost.IsVisible = true;
        }

        // 仅当列表存在待恢复的实时市场或包含该市场的主力合约时处理全局市场初始化。
        protected override bool ShouldHandleGlobalMarketInitial(string market)
        {
            // Ignored until the UI is ready. After that, it handles only markets awaiting realtime
            // recovery or present among the main contracts.
            return IsUIStatusReady() && (_dataController.ViewModel.HasPendingRealtimeMarket(market) ||
                                         _dataController.ContainsMainMarket(market));
        }

        /// <summary>
        /// 打开字段设置窗口。
        /// </summary>
        private void ShowFieldSettings(Avalonia.Controls.Control anchor)
        {
            try
            {
                // The shared provider is first synced with this widget's keys, so the settings
                // window starts from what this list shows.
                if (FieldConfigProviders.LeftList is LeftListFieldConfigProvider currentLeftListProvider)
                {
                    currentLeftListProvider.SyncCurrentKeys(_selectedFieldKeys);
                }

                var window = new SecurityListFieldSettingsWindow(FieldConfigProviders.All, 9);
                window.ShowDetachedModeless(anchor);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] ShowFieldSettings failed: {ex}");
            }
        }

        /// <summary>
        /// 应用字段选择，必要时保存配置并通知配置变更。
        /// </summary>
        private void ApplyFieldSelection(IReadOnlyList<string>? keys, bool notifyConfigChanged)
        {
            var normalizedKeys = NormalizeFieldKeys(keys);
            // An unchanged normalised order returns before any save, relayout or event.
            if (_selectedFieldKeys.SequenceEqual(normalizedKeys, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            _selectedFieldKeys = normalizedKeys;
            // Saved to the shared left-list provider only for user-driven changes. Config restores
            // pass false.
            if (notifyConfigChanged)
                FieldConfigProviders.LeftList.Save(_selectedFieldKeys);
            // force is needed because the width is unchanged while the columns differ.
            ApplyColumnLayout(force: true);
            _listView.NotifyVisibleRange();

            if (notifyConfigChanged)
            {
                NotifyWidgetConfigChanged();
            }
        }

        private void NotifyWidgetConfigChanged()
        {
            WidgetConfigChanged?.Invoke(this, EventArgs.Empty);
        }

        private static List<string> NormalizeFieldKeys(IReadOnlyList<string>? keys)
        {
            var normalized = new List<string>();
            if (keys != null)
            {
                // Unknown keys and case-insensitive duplicates are dropped, keeping the catalog
                // spelling. Every catalog key not yet listed is then appended in catalog order.
                // For example, ["rise", "Chart", "RISE", "Foo"] becomes [Rise, Chart, RiseSpeed,
                // Volumn, …]. Null input gives plain catalog order.
                foreach (var key in keys)
                {
                    if (FieldCatalogByKey.TryGetValue(key, out var definition) &&
                        !normalized.Contains(key, StringComparer.OrdinalIgnoreCase))
                    {
                        normalized.Add(definition.Key);
                    }
                }
            }

            foreach (var definition in FieldCatalog)
            {
                if (!normalized.Contains(definition.Key, StringComparer.OrdinalIgnoreCase))
                {
                    normalized.Add(definition.Key);
                }
            }

            return normalized.Count == 0 ? [.. DefaultFieldKeys] : normalized;
        }

        private IReadOnlyList<SecurityListFieldDefinition> ResolveSelectedFieldDefinitions()
        {
            // Maps keys to catalog definitions in the selected order, skipping any key the catalog
            // lacks.
            return _selectedFieldKeys
                .Select(key => FieldCatalogByKey.TryGetValue(key, out var definition) ? definition : null)
                .Where(definition => definition != null)
                .Cast<SecurityListFieldDefinition>()
                .ToArray();
        }

        #endregion

        // 本地编辑常驻来源窗口

        private void OpenManageEntriesWindow()
        {
            EnsureManagedEntriesLoaded();
            // A second click brings the open window forward instead of opening another one.
            if (_manageEntriesWindow != null)
            {
                _manageEntriesWindow.Activate();
                return;
            }

            // The picker works on copies of the selector bar's nodes. Only a save passes the
            // result back.
            var pickerView = new ListManagementView
            {
                AvailableItemsSource = new ObservableCollection<ListItemNode>(
                    _selectorBar.CreateManagedAvailableItems().Select(CloneNode)),
                DisplayedItemsSource = new ObservableCollection<ListItemNode>(
                    _selectorBar.CreateManagedDisplayedItems().Select(CloneNode))
            };

            var window = new GalvaRiaWindow(
                "选择常驻展示合约",
                pickerView,
                width: 400,
                height: 396,
                closeMode: GalvaRiaWindowCloseMode.Hide
            );
            window.ShowCloseButton = false;
            window.MinWidth = 400;
            window.MinHeight = 396;
            window.ShowMinimizeButton  = false;
            window.ShowMaximizeButton  = false;
            window.TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
            window.TitleBarBottomBorderThickness = 0;
            window.SetWindowBackgroundKey("Brush.SurfaceTertiary");

            // Saving applies the displayed entries and closes the window. Cancelling just closes
            // it.
            pickerView.SaveRequested += (_, e) =>
            {
                ApplyManagedEntriesSnapshot(e.Snapshot);
                window.Close();
            };
            pickerView.CancelRequested += (_, _) =>
            {
                window.Close();
            };

            window.Closed += (_, _) => _manageEntriesWindow = null;
            _manageEntriesWindow = window;

            // Shown modal over the owning window when there is one, otherwise as a plain window.
            if (TopLevel.GetTopLevel(this) is Window parentWindow)
            {
                window.ShowDialog(parentWindow);
            }
            else
            {
                window.Show();
            }
        }

        private void ApplyManagedEntriesSnapshot(ListManagementSnapshot snapshot)
        {
            var previousSource = _selectorBar.CurrentSource;
            // Only RecentlyViewed and JalsavanWatchList entries are kept. Other keys are skipped.
            var pinnedSources = snapshot.DisplayedItems
                .Select(item => TryParseManagedSource(item.Key))
                .Where(source => source.HasValue)
                .Select(source => source!.Value)
                .ToList();

            // The filtered list is applied to the bar and saved as enum names. A reload follows
            // only if the bar's current source changed as a result.
            _selectorBar.SetManagedSources(pinnedSources);
            FutureSecurityListConfigManager.Instance.SavePinnedSources(pinnedSources.Select(source => source.ToString()));
            if (_selectorBar.CurrentSource != previousSource)
            {
                NotifyWidgetConfigChanged();
                TriggerReload();
            }
        }

        private void LoadPersistedManagedEntries()
        {
            var persistedSources = FutureSecurityListConfigManager.Instance.GetPinnedSources()
                .Select(TryParseManagedSource)
                .Where(source => source.HasValue)
                .Select(source => source!.Value)
                .ToList();

            // An empty saved list leaves the bar's own defaults in place.
            if (persistedSources.Count == 0)
            {
                return;
            }

            _selectorBar.SetManagedSources(persistedSources);
        }

        private void EnsureManagedEntriesLoaded()
        {
            if (_managedEntriesLoaded)
            {
                return;
            }

            LoadPersistedManagedEntries();
            _managedEntriesLoaded = true;
        }

        private static WatchListSource? TryParseManagedSource(string key)
        {
            // Enum.TryParse also accepts numeric text, so a saved number that names an allowed
            // value passes. For example, "RecentlyViewed" returns that value and "AllMain" returns
            // null.
            if (!Enum.TryParse<WatchListSource>(key, out var source))
                return null;
            return source is WatchListSource.RecentlyViewed
                or WatchListSource.JalsavanWatchList
                ? source
                : null;
        }

        /// <summary>
        /// 输出选中相关的调试日志。
        /// </summary>
        private static void LogSelectionDebug(string message)
        {
            // Skips building the log line when debug logging is off.
            if (!LogHelper.Quote.EnableDebugLog)
            {
                return;
            }

            LogHelper.Quote.LogDebug($"[FutureSecurityListWidget] {message}");
        }

        private static string DescribeSecurity(Security? security)
        {
            // Null or invalid securities are printed as "<invalid>", so log lines never fail on
            // them.
            if (security == null || Security.IsNullOrBad(security))
            {
                return "<invalid>";
            }

            return $"{security.Code}({security.Market})";
        }

        private static ListItemNode CloneNode(ListItemNode item) => new()
        {
            Key = item.Key,
            Name = item.Name,
            IsDisplayed = item.IsDisplayed
        };

        #region IAICapableWidget 实现

        /// <summary>
        /// Widget 类型标识。
        /// </summary>
        public string WidgetTypeKey => "SecurityList";

        /// <summary>
        /// 返回当前列表 widget 状态 JSON：来源、字段以及可配置项。
        /// </summary>
        public string GetAIStateJson()
        {
            // source_values lists four names, while TryApplyAIConfig accepts any WatchListSource
            // name apart from a disabled custom arbitrage entry.
            var state = new
            {
                widget_type = WidgetTypeKey,
                source = _selectorBar.CurrentSource.ToString(),
                fields = _selectedFieldKeys.ToArray(),
                config_keys = new[] { "source", "fields" },
                source_values = new[] { "AllMain", "CzceNight", "RecentlyViewed", "JalsavanWatchList" }
            };
            return JsonHelper.SerializeObjectByModel(state)!;
        }

        /// <summary>
        /// 按 key + value 应用配置项。
        /// source 对应 WatchListSource 枚举名；fields 为逗号分隔的字段名。
        /// </summary>
        public bool TryApplyAIConfig(string key, string value, out string message)
        {
            if (string.Equals(key, "source", StringComparison.OrdinalIgnoreCase))
            {
                // Parsing ignores case, so "allmain" selects AllMain.
                if (!Enum.TryParse<WatchListSource>(value, ignoreCase: true, out var src))
                {
                    message = $"不支持的数据源 \"{value}\"，SecurityList 支持：AllMain/CzceNight/RecentlyViewed/JalsavanWatchList";
                    return false;
                }

                if (src == WatchListSource.CustomArbitrage && !ArbitrageFeatureHelper.DiyArbitrageEntryVisible)
                {
                    message = "自定义套利入口当前已关闭。";
                    return false;
                }

                // Leaving an external slot clears the controller's external data, but the stored
                // snapshots stay.
                if (_isExternalSecuritySource)
                {
                    _isExternalSecuritySource = false;
                    _dataController.ClearExternalSecurities();
                }

                _selectorBar.CurrentSource = src;
                TriggerReload();
                message = $"合约列表已切换到 {src}";
                return true;
            }

            if (string.Equals(key, "fields", StringComparison.OrdinalIgnoreCase))
            {
                // Entries are split on commas with blanks removed and trimmed. ApplyFieldSelection
                // then drops unknown names, so "Rise, Foo,,Amount" puts Rise and Amount first and
                // still reports success.
                var cols = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                ApplyFieldSelection(cols, notifyConfigChanged: true);
                message = "列表字段已更新";
                return true;
            }

            message = $"不支持的配置项 \"{key}\"，SecurityList 当前支持：source, fields";
            return false;
        }

        #endregion

        public SecuritySelectionRequest CaptureSelectionContext(
            Security? selected,
            SecuritySelectionSource source)
        {
            // For a block-backed external list the receiver gets the block and sort instead of
            // rows. Otherwise the valid rows are copied in order, and the scroll offset is passed
            // only for user selections.
            var externalSnapshot = _isExternalSecuritySource ? SelectedExternalSnapshot : null;
            List<Security>? sourceSecurities = null;
            if (externalSnapshot?.SourceBlock == null)
            {
                sourceSecurities = new List<Security>(_dataController.ViewModel.SourceCount);
                for (var index = 0; index < _dataController.ViewModel.SourceCount; index++)
                {
                    if (_dataController.ViewModel.TryGetSecurityAt(index, out var security) &&
                        security != null &&
                        Security.IsGood(security))
                    {
                        sourceSecurities.Add(security);
                    }
                }
            }

            return new SecuritySelectionRequest
            {
                Security = selected,
                SourceControl = this,
                SourceBlock = externalSnapshot?.SourceBlock,
                SourceSort = externalSnapshot?.Sort,
                SourceSecurities = sourceSecurities,
                SourceTitle = _selectorBar.CurrentSourceTitle,
                SelectionSource = source,
                SourceVerticalOffset = source == SecuritySelectionSource.UserInteraction
                    ? _listView.VerticalOffset
                    : null,
                PreferredScope = SecuritySelectionScopeKind.Auto
            };
        }

        bool ISecuritySelectionContextSource.TryFocusList()
        {
            // Returns the focus result of the inner list view.
            return _listView.Focus();
        }

        public string? CaptureWidgetConfigJson()
        {
            // Both external slots are saved together with the selected source name, so a restore
            // can reopen an external slot.
            var config = new FutureSecurityListWidgetConfig
            {
                FieldKeys = _selectedFieldKeys.ToArray(),
                SelectedSource = _selectorBar.CurrentSource.ToString(),
                CurrentExternalSnapshot = _currentExternalList?.ToConfig(),
                PreviousExternalSnapshot = _previousExternalList?.ToConfig()
            };
            return JsonHelper.SerializeObjectByModel(config);
        }

        public void RestoreWidgetConfigJson(string? json)
        {
            // A blank config still resets the fields to the defaults without announcing a change.
            if (string.IsNullOrWhiteSpace(json))
            {
                ApplyFieldSelection(DefaultFieldKeys, notifyConfigChanged: false);
                return;
            }

            try
            {
                var config = JsonHelper.DeserializeObjectByString<FutureSecurityListWidgetConfig>(json);
                // Fields come first, then the external slots, then the source. The source step
                // needs the slots filled to tell whether AllMain or CzceNight is external.
                ApplyFieldSelection(config?.FieldKeys ?? DefaultFieldKeys, notifyConfigChanged: false);
                RestorePersistedExternalBrowsingState(config);
                RestorePersistedSelection(config);
            }
            catch (Exception ex)
            {
                // A parse failure falls back to the default fields. Slots and source keep whatever
                // state they had.
                LogHelper.Quote.LogError($"[{nameof(FutureSecurityListWidget)}] RestoreWidgetConfigJson failed: {ex}");
                ApplyFieldSelection(DefaultFieldKeys, notifyConfigChanged: false);
            }
        }

        private void RestorePersistedExternalBrowsingState(FutureSecurityListWidgetConfig? config)
        {
            if (config == null)
            {
                return;
            }

            var currentSnapshot = ExternalSecurityListSnapshot.FromConfig(config.CurrentExternalSnapshot);
            var previousSnapshot = ExternalSecurityListSnapshot.FromConfig(config.PreviousExternalSnapshot);
            // If only a previous slot was saved, it is promoted to current.
            if (currentSnapshot == null)
            {
                if (previousSnapshot == null)
                {
                    return;
                }

                currentSnapshot = previousSnapshot;
                previousSnapshot = null;
            }

            // A previous slot with the same source as the current one is dropped, so the two slots
            // never duplicate.
            if (previousSnapshot != null &&
                ExternalSecurityListSnapshot.IsSameSource(currentSnapshot, previousSnapshot))
            {
                previousSnapshot = null;
            }

            _currentExternalList = currentSnapshot;
            _previousExternalList = previousSnapshot;
            _selectorBar.SetExternalSourceLabels(currentSnapshot.Title, previousSnapshot?.Title);
            // Left false here. RestorePersistedSelection sets it only when the saved source is a
            // filled external slot.
            _isExternalSecuritySource = false;
        }

        private void RestorePersistedSelection(FutureSecurityListWidgetConfig? config)
        {
            if (config == null ||
                string.IsNullOrWhiteSpace(config.SelectedSource) ||
                !Enum.TryParse<WatchListSource>(config.SelectedSource, out var selectedSource))
            {
                _selectorBar.SelectDefaultManagedSource();
                return;
            }

            // A saved external slot is reopened only if the matching snapshot was restored.
            // Otherwise the later checks apply.
            if (selectedSource == WatchListSource.AllMain && _currentExternalList != null)
            {
                RestoreExternalSelection(WatchListSource.AllMain, _currentExternalList);
                return;
            }

            if (selectedSource == WatchListSource.CzceNight && _previousExternalList != null)
            {
                RestoreExternalSelection(WatchListSource.CzceNight, _previousExternalList);
                return;
            }

            // Only RecentlyViewed and JalsavanWatchList are restored. Any other saved source falls back
            // to the default managed source.
            if (TryParseManagedSource(selectedSource.ToString()).HasValue)
            {
                _selectorBar.CurrentSource = selectedSource;
                return;
            }

            _selectorBar.SelectDefaultManagedSource();
        }

        private void RestoreExternalSelection(WatchListSource slot, ExternalSecurityListSnapshot snapshot)
        {
            _isExternalSecuritySource = true;
            // The snapshot is not loaded now. StartDataFeed picks it up later.
            _pendingRestoredExternalSnapshot = snapshot;
            _selectorBar.CurrentSource = slot;
        }

        public void SetExternalSecurities(
            IReadOnlyList<Security> securities,
            string title,
            Security? selectedSecurity = null,
            double? verticalOffset = null,
            Control? sourceControl = null)
        {
            // Create filters out invalid securities. A list with none left is ignored, and the
            // view stays as it is.
            var snapshot = ExternalSecurityListSnapshot.Create(securities, title, selectedSecurity);
            if (snapshot.Securities.Count == 0)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] {nameof(SetExternalSecurities)} ignored empty external source");
                return;
            }

            ApplyNewExternalSnapshot(snapshot, verticalOffset: verticalOffset, sourceControl: sourceControl);
        }

        public void SetExternalSecuritySource(
            Block block,
            string title,
            Security? selectedSecurity = null,
            bool selectFirstIfEmpty = false,
            (QuoteField Field, SortOrder SortType)? sort = null,
            double? verticalOffset = null)
        {
            // An invalid block is logged and ignored, and the current source stays.
            if (!Block.IsGood(block))
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] {nameof(SetExternalSecuritySource)} ignored invalid block");
                return;
            }

            ApplyNewExternalSnapshot(
                ExternalSecurityListSnapshot.Create(block, title, selectedSecurity, sort),
                selectFirstIfEmpty,
                verticalOffset);
        }

        private void ApplyNewExternalSnapshot(
            ExternalSecurityListSnapshot snapshot,
            bool selectFirstIfEmpty = false,
            double? verticalOffset = null,
            Control? sourceControl = null)
        {
            // Any pending handover, saved offset or restored snapshot belongs to the old source
            // and is discarded.
            _resumeStockWatchListSnapshot = false;
            _managedSourceVerticalOffset = null;
            _pendingRestoredExternalSnapshot = null;
            _notifySelectionAfterNextReload = false;
            // A valid selected security becomes the remembered selection and is announced after
            // the next load.
            if (snapshot.SelectedSecurity != null && Security.IsGood(snapshot.SelectedSecurity))
            {
                _lastSelectedSecurity = snapshot.SelectedSecurity;
                _suppressDefaultSelectionUntilExplicitSelection = false;
                _notifySelectionAfterNextReload = true;
            }

            // The offset is applied at once only when the bar already shows this title, meaning
            // the same list is being sent again.
            if (verticalOffset is { } preservedOffset &&
                double.IsFinite(preservedOffset) && preservedOffset >= 0 &&
                string.Equals(_selectorBar.CurrentSourceTitle, snapshot.Title, StringComparison.Ordinal))
            {
                _listView.RestoreVerticalOffset(preservedOffset, -1);
            }

            // An unsorted push whose title matches a displayed managed source switches to that
            // source instead of filling an external slot.
            if (!snapshot.Sort.HasValue &&
                _selectorBar.TryMatchDisplayedManagedSource(snapshot.Title, out var managedSource))
            {
                if (_isExternalSecuritySource)
                {
                    _isExternalSecuritySource = false;
                    ResetExternalBlockLoad();
                    _dataController.ClearExternalSecurities();
                }

                _selectorBar.CurrentSource = managedSource;
                NotifyWidgetConfigChanged();
                if (snapshot.SelectedSecurity != null && Security.IsGood(snapshot.SelectedSecurity))
                {
                    _managedSourceVerticalOffset = verticalOffset;
                    _lastSelectedSecurity = snapshot.SelectedSecurity;
                    // With an explicit offset, a remembered security that is not found leaves the
                    // list unselected instead of falling back to row 0.
                    _suppressDefaultSelectionUntilExplicitSelection = verticalOffset.HasValue;
                    _notifySelectionAfterNextReload = true;
                }

                // The snapshot is reused only when another widget showing JalsavanWatchList handed it
                // over. The resume flag is set only while this feed is inactive, and the next
                // StartDataFeed consumes it.
                if (managedSource == WatchListSource.JalsavanWatchList &&
                    sourceControl is FutureSecurityListWidget source &&
                    !ReferenceEquals(source, this) &&
                    source._selectorBar.CurrentSource == managedSource &&
                    source._dataController.CurrentSource == managedSource &&
                    TryReuseWatchListSnapshot(source, verticalOffset ?? source._listView.VerticalOffset) &&
                    !_isDataFeedActive)
                {
                    _resumeStockWatchListSnapshot = true;
                    return;
                }

                // When the feed is active the reuse above may still run, but this normal reload
                // follows it.
                TriggerReload();
                return;
            }

            // Sending the same source again replaces the current slot without touching the
            // previous one, so previous never becomes a copy of current.
            if (_currentExternalList != null && !ExternalSecurityListSnapshot.IsSameSource(_currentExternalList, snapshot))
            {
                // 来源变化时，原外部列表转为上一来源。
                _previousExternalList = _currentExternalList;
            }

            _currentExternalList = snapshot;
            _isExternalSecuritySource = true;
            _selectorBar.SetExternalSourceLabels(snapshot.Title, _previousExternalList?.Title);
            // New external lists always open in the AllMain slot.
            _selectorBar.CurrentSource = WatchListSource.AllMain;
            NotifyWidgetConfigChanged();
            _ = ApplyExternalSnapshotAsync(
                snapshot,
                selectFirstIfEmpty,
                verticalOffset: verticalOffset);
        }

        private bool TryReuseWatchListSnapshot(
            FutureSecurityListWidget source,
            double verticalOffset)
        {
            // Uses the watch-list snapshot the service already holds. A failed or empty snapshot
            // cancels the handover, and the caller reloads.
            var result = _watchListService.GetLoadedSnapshot();
            if (!result.IsSuccess || result.Securities.Count == 0)
            {
                return false;
            }

            // 按发送方视口宽度计算列布局，保证两个列表使用相同的列。
            ApplyColumnLayout(
                force: true,
                handoffViewportWidth: source._listView.ViewportWidth);
            // The sender's row count is copied so both lists request the same window.
            _dataController.VisibleRowCount = source._dataController.VisibleRowCount;
            // The first row is the offset in whole rows, truncated: an offset of 2.7 row heights
            // starts at row 2.
            var firstRow = (int)(verticalOffset / FutureSecurityListView.ROW_HEIGHT);
            _dataController.RestoreStockWatchListSnapshot(
                result.Securities,
                _selectorBar.ActiveFilters,
                source._dataController.ViewModel,
                firstRow);
            // The scroll is prepared together with the remembered security's new index, or -1 when
            // it is absent.
            var restoredIndex = _lastSelectedSecurity != null &&
                                _dataController.TryGetSecurityIndex(_lastSelectedSecurity, out var recoveredIndex)
                ? recoveredIndex
                : -1;
            _listView.PrepareHandoffScroll(verticalOffset, restoredIndex);
            _statusText.Text = string.Empty;
            _statusHost.IsVisible = false;
            return true;
        }

        private async Task ApplyExternalSnapshotAsync(
            ExternalSecurityListSnapshot snapshot,
            bool selectFirstIfEmpty = false,
            double? verticalOffset = null,
            bool preserveSelection = false,
            bool preserveCurrentSourceOnFailure = false,
            bool retryOnRouteRecovery = true,
            bool retryAfterDelay = true)
        {
            // Every call creates a new token. Only block-backed snapshots get one, so a fixed list
            // leaves the token null.
            ResetExternalBlockLoad();
            var load = snapshot.SourceBlock is { } ? new ExternalBlockLoad(
                snapshot,
                retryOnRouteRecovery,
                retryAfterDelay) : null;
            _externalBlockLoad = load;
            WatchListQueryResult result;
            try
            {
                // The first-page callback is passed only when no selected security has to be found
                // and selectFirstIfEmpty is off.
                var deferFirstPageRender = !selectFirstIfEmpty &&
                                           (snapshot.SelectedSecurity == null ||
                                            Security.IsNullOrBad(snapshot.SelectedSecurity));
                // Route tracking is requested only when route retry is allowed for this load and a
                // reconnect service exists.
                result = snapshot.SourceBlock is { } externalBlock
                    ? await _dataController.LoadExternalBlockSourceAsync(
                        externalBlock,
                        _selectorBar.ActiveFilters,
                        deferFirstPageRender ? ShowExternalFirstPage : null,
                        snapshot.Sort,
                        preserveCurrentSourceOnFailure,
                        (load?.CanRetryOnRoute ?? false) && _quoteRecovery is not null
                            ? load!.TrackRoutes
                            : null)
                    : _dataController.SetExternalSecurities(
                        snapshot.Securities,
                        _selectorBar.ActiveFilters);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] {nameof(ApplyExternalSnapshotAsync)} failed: {ex}");
                result = WatchListQueryResult.Failure(
                    WatchListQueryStatus.TransportError,
                    "列表加载失败");
            }

            // If another load, StopDataFeed or a source switch replaced or cleared the token
            // meanwhile, this result is dropped. For fixed lists both sides can be null, which
            // still counts as current.
            if (!ReferenceEquals(_externalBlockLoad, load))
            {
                return;
            }

            if (result.IsStale)
            {
                ResetExternalBlockLoad();
                return;
            }

            UpdateLoadStatus(result);
            if (!result.IsSuccess)
            {
                // Retry budget: an initial load may retry once after the delay and once on route
                // recovery. A delayed retry keeps only the route option and a route retry keeps
                // only the delayed one, so a chain makes at most three attempts.
                if (load is not null && result.Status == WatchListQueryStatus.TransportError)
                {
                    load.Failed = true;
                    if (TryRetryExternalBlock(load))
                    {
                        return;
                    }

                    if (load.CanRetryAfterDelay && CanRetryExternalBlock(load))
                    {
                        // The timer callback checks the token again, then retries with afterDelay,
                        // which rechecks every condition in CanRetryExternalBlock.
                        _externalBlockRetryTimer = DispatcherTimer.RunOnce(() =>
                        {
                            if (!ReferenceEquals(_externalBlockLoad, load))
                            {
                                return;
                            }

                            _externalBlockRetryTimer = null;
                            TryRetryExternalBlock(load, afterDelay: true);
                        }, ExternalBlockRetryDelay, DispatcherPriority.Background);
                    }
                }

                // On a failed refresh the existing rows stay, and their visible range is
                // refreshed.
                if (preserveCurrentSourceOnFailure && _isDataFeedActive && _dataController.ViewModel.SourceCount > 0)
                {
                    _listView.NotifyVisibleRange();
                }

                return;
            }

            // Success clears the token and any timer before the layout and selection work.
            ResetExternalBlockLoad();
            ApplyFullResize();
            // A preserving reload restores selection and scroll. A new list selects its given
            // security. Row 0 is picked only when selectFirstIfEmpty is set and nothing else
            // applies.
            if (preserveSelection)
            {
                ApplyInitialSelectionAfterReload(result);
                RestoreSourceVerticalOffset(verticalOffset);
            }
            else if (!selectFirstIfEmpty ||
                     snapshot.SelectedSecurity != null ||
                     (_lastSelectedSecurity != null &&
                      Security.IsGood(_lastSelectedSecurity))
                     || _suppressDefaultSelectionUntilExplicitSelection ||
                     !ReferenceEquals(_currentExternalList, snapshot))
            {
                _notifySelectionAfterNextReload = false;
                QueueExternalSelection(snapshot.SelectedSecurity, notifySelectionChanged: true);
                RestoreSourceVerticalOffset(verticalOffset);
            }
            else
            {
                ApplyInitialSelectionAfterReload(result);
            }

            _listView.NotifyVisibleRange();
        }

        private void OnAuxiliaryRequestRouteAvailable(string sessionKey)
        {
            // The load and its route capture are read once here. The posted retry runs only if
            // both are still current on the UI thread.
            var load = _externalBlockLoad;
            var routes = load?.Routes;
            if (routes is null || !routes.Contains(sessionKey))
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(_externalBlockLoad, load) ||
                    !ReferenceEquals(load!.Routes, routes))
                {
                    return;
                }

                load.RouteRecovered = true;
                TryRetryExternalBlock(load);
            });
        }

        private void ResetExternalBlockLoad()
        {
            // Clearing the token invalidates every pending completion, callback and timer tied to
            // the old load.
            _externalBlockLoad = null;
            _externalBlockRetryTimer?.Dispose();
            _externalBlockRetryTimer = null;
        }

        private bool CanRetryExternalBlock(ExternalBlockLoad load)
        {
            // A retry needs this load to be current and failed, and the widget to be live, fed,
            // connected, ready and visible. The selector must still be on the slot that holds this
            // snapshot.
            return ReferenceEquals(_externalBlockLoad, load) &&
                   load.Failed &&
                   !_disposed &&
                   _isDataFeedActive &&
                   _quoteRecovery?.IsQuoteConnected == true &&
                   IsUIStatusReady() &&
                   IsEffectivelyVisible &&
                   _isExternalSecuritySource &&
                   ReferenceEquals(SelectedExternalSnapshot, load.Snapshot);
        }

        private bool TryRetryExternalBlock(
            ExternalBlockLoad load,
            bool afterDelay = false)
        {
            // A delayed retry needs CanRetryAfterDelay, and a route retry needs RouteRecovered.
            if (!CanRetryExternalBlock(load) ||
                !(afterDelay ? load.CanRetryAfterDelay : load.RouteRecovered))
            {
                return false;
            }

            _ = ApplyExternalSnapshotAsync(
                load.Snapshot,
                verticalOffset: _listView.VerticalOffset,
                preserveSelection: true,
                preserveCurrentSourceOnFailure: true,
                retryOnRouteRecovery: afterDelay && load.CanRetryOnRoute,
                retryAfterDelay: !afterDelay && load.CanRetryAfterDelay);
            return true;
        }

        private void RestoreSourceVerticalOffset(double? offset)
        {
            // Null, infinite, NaN or negative offsets are ignored.
            if (offset is not { } position || !double.IsFinite(position) || position < 0)
            {
                return;
            }

            // The state captured here is compared after layout. A different source, snapshot or
            // selection by then cancels the restore.
            var source = _selectorBar.CurrentSource;
            var snapshot = _currentExternalList;
            var selectedSecurity = _lastSelectedSecurity;
            // 布局完成后再恢复滚动位置；期间来源或选中变化则放弃。
            Dispatcher.UIThread.Post(() =>
            {
                if (this.IsAttachedToVisualTree() &&
                    _selectorBar.CurrentSource == source &&
                    ReferenceEquals(_currentExternalList, snapshot) &&
                    _lastSelectedSecurity == selectedSecurity)
                {
                    var selectedIndex = selectedSecurity != null &&
                                        _dataController.TryGetSecurityIndex(selectedSecurity, out var recoveredIndex)
                        ? recoveredIndex
                        : -1;
                    _listView.RestoreVerticalOffset(position, selectedIndex);
                }
            }, DispatcherPriority.Loaded);
        }

        private void ShowExternalFirstPage()
        {
            // Skipped when the widget is not visible or not attached.
            if (!IsEffectivelyVisible || !this.IsAttachedToVisualTree())
            {
                return;
            }

            _statusText.Text = string.Empty;
            _statusHost.IsVisible = false;
            ApplyFullResize();
        }

        /// <summary>
        /// 记录待应用的外部选中合约并尝试立即选中。
        /// </summary>
        private void QueueExternalSelection(Security? selectedSecurity, bool notifySelectionChanged)
        {
            // A null or invalid target clears any pending selection. A valid target resets the
            // finalize flag and is tried at once.
            if (selectedSecurity == null || Security.IsNullOrBad(selectedSecurity))
            {
                _pendingExternalSelectedSecurity = null;
                _pendingExternalSelectionShouldNotify = false;
                _externalSelectionFinalizeScheduled = false;
                return;
            }

            _pendingExternalSelectedSecurity = selectedSecurity;
            _pendingExternalSelectionShouldNotify = notifySelectionChanged;
            _externalSelectionFinalizeScheduled = false;
            TryApplyPendingExternalSelection();
        }


        private void TryApplyPendingExternalSelection()
        {
            var pendingSecurity = _pendingExternalSelectedSecurity;
            if (pendingSecurity == null || Security.IsNullOrBad(pendingSecurity))
            {
                return;
            }

            // Not found in a non-empty list means the security is absent, so the request is
            // dropped. In an empty list it is kept for the next window state.
            if (!TrySelectSecurityInCurrentSource(pendingSecurity, _pendingExternalSelectionShouldNotify))
            {
                if (_dataController.ViewModel.SourceCount > 0)
                {
                    _pendingExternalSelectedSecurity = null;
                    _pendingExternalSelectionShouldNotify = false;
                }

                return;
            }

            // Found: the event is raised at most once, and a render-priority pass selects again
            // without an event after layout, then clears the request.
            _pendingExternalSelectionShouldNotify = false;
            if (_externalSelectionFinalizeScheduled)
            {
                return;
            }

            _externalSelectionFinalizeScheduled = true;
            Dispatcher.UIThread.Post(() =>
            {
                _externalSelectionFinalizeScheduled = false;
                if (_pendingExternalSelectedSecurity != null &&
                    !Security.IsNullOrBad(_pendingExternalSelectedSecurity))
                {
                    TrySelectSecurityInCurrentSource(_pendingExternalSelectedSecurity, notifySelectionChanged: false);
                }

                _pendingExternalSelectedSecurity = null;
            }, DispatcherPriority.Render);
        }

        private bool TrySelectSecurityInCurrentSource(Security security, bool notifySelectionChanged)
        {
            if (!_dataController.TryGetSecurityIndex(security, out var rowIndex))
            {
                return false;
            }

            // Selecting a row also scrolls it into view and clears the suppress flag.
            _listView.SetSelectedIndex(rowIndex, notifySelectionChanged);
            _lastSelectedSecurity = security;
            _suppressDefaultSelectionUntilExplicitSelection = false;
            _listView.ScrollIntoView(rowIndex);
            _listView.NotifyVisibleRange();
            return true;
        }

        public void ClearExternalSecurities()
        {
            // Does nothing unless an external slot is showing. Otherwise both slots and all
            // pending external state are erased and the current managed source reloads.
            if (!_isExternalSecuritySource)
            {
                return;
            }

            _isExternalSecuritySource = false;
            ResetExternalBlockLoad();
            _currentExternalList = null;
            _previousExternalList = null;
            _pendingExternalSelectedSecurity = null;
            _pendingExternalSelectionShouldNotify = false;
            _externalSelectionFinalizeScheduled = false;
            _pendingRestoredExternalSnapshot = null;
            _selectorBar.ClearExternalSourceLabels();
            _dataController.ClearExternalSecurities();
            NotifyWidgetConfigChanged();
            TriggerReload();
        }

        /// <summary>
        /// Token and retry state for one external block load. Identity, not contents, decides
        /// whether it is current.
        /// </summary>
        private sealed class ExternalBlockLoad
        {
            /// <summary>
            /// Written by TrackRoutes and read from route notifications on other threads, hence
            /// volatile.
            /// </summary>
            private volatile QuoteRequestRouteCapture? _routes;

            public ExternalBlockLoad(
                ExternalSecurityListSnapshot snapshot,
                bool canRetryOnRoute,
                bool canRetryAfterDelay)
            {
                Snapshot = snapshot;
                CanRetryOnRoute = canRetryOnRoute;
                CanRetryAfterDelay = canRetryAfterDelay;
            }

            public ExternalSecurityListSnapshot Snapshot { get; }
            public bool CanRetryOnRoute { get; }
            public bool CanRetryAfterDelay { get; }
            public QuoteRequestRouteCapture? Routes => _routes;
            public bool RouteRecovered { get; set; }
            public bool Failed { get; set; }

            /// <summary>
            /// A new route capture resets the recovery flag, so only a recovery seen after tracking
            /// can trigger a retry.
            /// </summary>
            public void TrackRoutes(QuoteRequestRouteCapture routes)
            {
                RouteRecovered = false;
                _routes = routes;
            }
        }
        #region 配置与外部列表快照

        /// <summary>持久化的 Widget 配置。</summary>
        private sealed class FutureSecurityListWidgetConfig
        {
            /// <summary>
            /// Starts with the default keys, so a config lacking FieldKeys restores the default
            /// order.
            /// </summary>
            public string[] FieldKeys { get; set; } = [.. DefaultFieldKeys];
            public string? SelectedSource { get; set; }
            public ExternalSnapshotConfig? CurrentExternalSnapshot { get; set; }
            public ExternalSnapshotConfig? PreviousExternalSnapshot { get; set; }
        }

        private sealed class ExternalSnapshotConfig
        {
            /// <summary>
            /// Block fields are filled for block-backed lists and SecurityKeys for fixed lists.
            /// Sort is stored as field id, trade class and order.
            /// </summary>
            public int? BlockId { get; set; }
            public string? BlockName { get; set; }
            public string? BlockShowKey { get; set; }
            public string Title { get; set; } = string.Empty;
            public string[] SecurityKeys { get; set; } = [];
            public uint? SortFieldId { get; set; }
            public int? SortFieldTradeClass { get; set; }
            public SortOrder? Order { get; set; }
            public string? SelectedSecurityKey { get; set; }
        }

        private sealed class ExternalSecurityListSnapshot
        {
            /// <summary>
            /// Title used when a caller passes a blank one.
            /// </summary>
            private const string DefaultTitle = "当前列表";

            private ExternalSecurityListSnapshot(
                Block? sourceBlock,
                List<Security> securities,
                string title,
                Security? selectedSecurity,
                (QuoteField field, SortOrder order)? sort = null)
            {
                SourceBlock = sourceBlock;
                Securities = securities;
                Title = title;
                SelectedSecurity = selectedSecurity;
                Sort = sort;
            }

            public Block? SourceBlock { get; }
            public List<Security> Securities { get; }
            public string Title { get; }
            public Security? SelectedSecurity { get; }
            public (QuoteField field, SortOrder order)? Sort { get; }

            public ExternalSnapshotConfig ToConfig()
            {
                // Security keys are written only for fixed lists, and only for valid securities.
                // The selected security is kept only when valid.
                return new ExternalSnapshotConfig
                {
                    Title = Title,
                    BlockId = SourceBlock?.id,
                    BlockName = SourceBlock?.name,
                    BlockShowKey = SourceBlock?.ShowKey,
                    SortFieldId = Sort?.field.FieldID,
                    SortFieldTradeClass = Sort?.field.FieldTradeClass,
                    Order = Sort?.order,
                    SecurityKeys = SourceBlock is null
                        ? Securities
                            .Where(Security.IsGood)
                            .Select(security => security.ToString())
                            .ToArray()
                        : [],
                    SelectedSecurityKey = SelectedSecurity != null && Security.IsGood(SelectedSecurity)
                        ? SelectedSecurity.ToString()
                        : null
                };
            }

            public static ExternalSecurityListSnapshot Create(
                IReadOnlyList<Security>? securities,
                string title,
                Security? selectedSecurity)
            {
                // Invalid entries are dropped and the title is trimmed, so a blank title becomes
                // 当前列表.
                var validSecurities = securities?.Where(Security.IsGood).ToList() ?? [];
                var normalizedTitle = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim();
                return new ExternalSecurityListSnapshot(null, validSecurities, normalizedTitle, selectedSecurity);
            }

            public static ExternalSecurityListSnapshot Create(
                Block block,
                string title,
                Security? selectedSecurity,
                (QuoteField field, SortOrder order)? sort)
            {
                var normalizedTitle = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim();
                // Block snapshots carry no security list. Their rows come from loading the block.
                return new ExternalSecurityListSnapshot(block, [], normalizedTitle, selectedSecurity, sort);
            }

            public static ExternalSecurityListSnapshot? FromConfig(ExternalSnapshotConfig? config)
            {
                if (config == null)
                {
                    return null;
                }

                // An unreadable selected key simply gives no selection.
                var selectedSecurity = DeserializeSecurity(config.SelectedSecurityKey);
                if (config.BlockId is { } blockId)
                {
                    // With a show key the three-argument Block constructor is used. Otherwise only
                    // id and name are passed.
                    var block = !string.IsNullOrWhiteSpace(config.BlockShowKey)
                        ? new Block(blockId, config.BlockShowKey, config.BlockName ?? string.Empty)
                        : new Block(blockId, config.BlockName ?? string.Empty);
                    (QuoteField field, SortOrder order)? sort = null;
                    // Sort is restored only when the field id is positive, the trade class is 0 to
                    // 2 and the order is ascending or descending. Anything else loads unsorted.
                    if (config.SortFieldId is { } sortFieldId and > 0 &&
                        config.SortFieldTradeClass is { } sortFieldTradeClass and >= 0 and <= 2 &&
                        config.Order is { } sortOrder &&
                        sortOrder is SortOrder.Ascending or SortOrder.Descending)
                    {
                        sort = (DataModelConstants.GetQuoteField(sortFieldId, sortFieldTradeClass), sortOrder);
                    }

                    // An invalid block gives null, which leaves the slot empty.
                    return Block.IsGood(block) ? Create(block, config.Title, selectedSecurity, sort) : null;
                }

                // Keys that fail to parse are skipped. A list with no valid keys restores as null.
                var securities = new List<Security>();
                if (config.SecurityKeys != null)
                {
                    foreach (var securityKey in config.SecurityKeys)
                    {
                        var security = DeserializeSecurity(securityKey);
                        if (security != null)
                        {
                            securities.Add(security);
                        }
                    }
                }

                return securities.Count == 0 ? null : Create(securities, config.Title, selectedSecurity);
            }

            public static bool IsSameSource(ExternalSecurityListSnapshot left, ExternalSecurityListSnapshot right)
            {
                // Block sources match on block and title, and a block never matches a fixed list.
                if (left.SourceBlock is not null || right.SourceBlock is not null)
                {
                    return Block.Equals(left.SourceBlock, right.SourceBlock) &&
                           string.Equals(left.Title, right.Title, StringComparison.Ordinal);
                }

                // Fixed lists match only with the same title and the same securities in the same
                // order, so [A, B] and [B, A] differ.
                if (!string.Equals(left.Title, right.Title, StringComparison.Ordinal) ||
                    left.Securities.Count != right.Securities.Count)
                {
                    return false;
                }

                for (var i = 0; i < left.Securities.Count; i++)
                {
                    if (left.Securities[i] != right.Securities[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            private static Security? DeserializeSecurity(string? securityKey)
            {
                // Blank keys give null. Other keys are trimmed, parsed and kept only if the result
                // is valid.
                if (string.IsNullOrWhiteSpace(securityKey))
                {
                    return null;
                }

                var security = Security.FromString(securityKey.Trim());
                return Security.IsGood(security) ? security : null;
            }
        }
        #endregion
    }
}
