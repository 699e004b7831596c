/*
 * Shows futures quotes in a list whose rows come from the source picked in the selector bar:
 * managed sources such as watch lists or recently viewed contracts, or up to two external lists
 * pushed in by other code. A data controller loads and filters the rows, its view model reports
 * visible windows, and the list view draws them. Size changes take one of three paths: a
 * layout-only update, a coalesced per-frame update during interactive drags, or a debounced full
 * resize. Window updates that arrive mid-resize are held and replayed afterwards. The selected
 * security is restored across reloads and edits, and the columns, source and external lists
 * round-trip through JSON config.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Business;
using GalvaRia.Business.Arbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.WatchList;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.CompositeControl.QuoteMark;
using GalvaRia.CompositeControl.Security;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.Replay;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Enum;
using GalvaRia.Model.Note;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Ipc.Desktop;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using GalvaRia.UI.WindowHost;
using GalvaRia.Util;
using GalvaRia.Widgets.FieldSettings;
using GalvaRia.Widgets.FutureSecurityList;
using GalvaRia.Widgets.FutureSecurityList.SecurityDiffPanel;
using GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;
using GalvaRia.Widgets.Utility;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 商品期货行情列表 Widget。
    /// 当前负责左侧主页列表的主力数据加载、挂载管理和数据源选择。
    /// </summary>
    public sealed class FutureSecurityListWidget : StreamingListWidgetBase, IAICapableWidget, IWidgetPersistentConfigurable, IExternalSecurityListReceiver, ISecuritySelectionClearable
    {
        /// <summary>
        /// Column keys used when no config is stored or a restore fails; their order here is the
        /// default column order.
        /// </summary>
        internal static readonly string[] DefaultFieldKeys = {
            "Chart", "Rise", "RiseSpeed", "Volumn", "Position", "Amount", "PositionIncrease", "Amplitude", "PreClose", "PreSettle"
        };

        /// <summary>
        /// Every column the list can show, one definition per key. Each quote field is produced by
        /// a delegate, so it is resolved when called rather than when the catalog is built; this
        /// matters for Rise, whose field comes from the rise/fall reference resolver.
        /// NormalizeFieldKeys appends missing keys in this order.
        /// </summary>
        internal static readonly IReadOnlyList<SecurityListFieldDefinition> FieldCatalog = new[]
        {
            new SecurityListFieldDefinition("Chart", "趋势", 112, true, FieldValueFormat.Plain, () => QuoteFields.zero),
            new SecurityListFieldDefinition("Rise", "涨跌", 72, false, FieldValueFormat.Ratio, () => RiseFallReferenceResolver.GetDefaultRiseAmountField()),
            new SecurityListFieldDefinition("RiseSpeed", "涨速", 72, false, FieldValueFormat.Speed, () => QuoteFields.futures_rise_one_minutes),
            new SecurityListFieldDefinition("Volumn", "成交量", 72, false, FieldValueFormat.InteractiveInteger, () => QuoteFields.transaction_volume),
            new SecurityListFieldDefinition("Position", "持仓量", 72, false, FieldValueFormat.InteractiveInteger, () => QuoteFields.position),
            new SecurityListFieldDefinition("Amount", "成交额", 72, false, FieldValueFormat.Amount, () => QuoteFields.transaction_amount),
            new SecurityListFieldDefinition("PositionIncrease", "增仓量", 72, false, FieldValueFormat.InteractiveInteger, () => QuoteFields.position_increase_daily),
            new SecurityListFieldDefinition("Amplitude", "振幅%", 72, false, FieldValueFormat.Percent, () => QuoteFields.amplitude),
            new SecurityListFieldDefinition("PreClose", "昨收", 72, false, FieldValueFormat.Ratio, () => QuoteFields.prev_close),
            new SecurityListFieldDefinition("PreSettle", "昨结", 72, false, FieldValueFormat.Ratio, () => QuoteFields.pre_settlement)
        };

        /// <summary>
        /// Case-insensitive, so persisted or AI-supplied keys such as "rise" still match;
        /// NormalizeFieldKeys maps them back to the catalog's spelling.
        /// </summary>
        private static readonly Dictionary<string, SecurityListFieldDefinition> FieldCatalogByKey =
            FieldCatalog.ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// JSON shape written by CaptureWidgetConfigJson and read back by RestoreWidgetConfigJson.
        /// </summary>
        private sealed class FutureSecurityListWidgetConfig
        {
            /// <summary>
            /// Starts as a copy of the defaults, so a config without FieldKeys still yields the
            /// default columns.
            /// </summary>
            public string[] FieldKeys { get; set; } = DefaultFieldKeys.ToArray();
            public string SelectedSource { get; set; }
            public ExternalSnapshotConfig CurrentExternalSnapshot { get; set; }
            public ExternalSnapshotConfig PreviousExternalSnapshot { get; set; }
        }

        /// <summary>
        /// Persisted form of one external list. As written by ToConfig, it holds either a block
        /// reference (BlockId with name and show key) or an explicit SecurityKeys array, not both.
        /// </summary>
        private sealed class ExternalSnapshotConfig
        {
            public string Title { get; set; } = string.Empty;
            public string[] SecurityKeys { get; set; } = Array.Empty<string>();
            public int? BlockId { get; set; }
            public string BlockName { get; set; }
            public string BlockShowKey { get; set; }
            public string SelectedSecurityKey { get; set; }
        }

        /// <summary>
        /// Immutable description of a list pushed in from outside. It is either a source block
        /// whose members the controller loads, or a fixed list of securities, together with a
        /// display title and the security to select once loaded.
        /// </summary>
        private sealed class ExternalSecurityListSnapshot
        {
            private const string DefaultTitle = "当前列表";

            private ExternalSecurityListSnapshot(Block sourceBlock, List<Security> securities, string title,
                Security selectedSecurity)
            {
                SourceBlock = sourceBlock;
                Securities = securities;
                Title = title;
                SelectedSecurity = selectedSecurity;
            }

            public Block SourceBlock { get; }

            public List<Security> Securities { get; }

            public string Title { get; }

            public Security SelectedSecurity { get; }

            /// <summary>
            /// Security keys are stored only for list-based snapshots, because a block-based one is
            /// reloaded from its block. Invalid securities are filtered out, and an invalid
            /// selected security is stored as null.
            /// </summary>
            public ExternalSnapshotConfig ToConfig()
            {
                return new ExternalSnapshotConfig
                {
                    Title = Title,
                    BlockId = SourceBlock?.id,
                    BlockName = SourceBlock?.name,
                    BlockShowKey = SourceBlock?.ShowKey,
                    SecurityKeys = SourceBlock == null
                    ? Securities.Where(Security.IsGood).Select(security => security.ToString()).ToArray()
                    : Array.Empty<string>(),
                    SelectedSecurityKey = SelectedSecurity != null && Security.IsGood(SelectedSecurity)
                        ? SelectedSecurity.ToString()
                        : null
                };
            }

            /// <summary>
            /// Drops invalid entries and treats a null list as empty; a blank title becomes the
            /// default title. An all-invalid input gives an empty snapshot rather than null, so
            /// callers check Securities.Count.
            /// </summary>
            public static ExternalSecurityListSnapshot Create(IReadOnlyList<Security> securities, string title, Security selectedSecurity)
            {
                var validSecurities = securities?.Where(Security.IsGood).ToList() ?? new List<Security>();
                var normalizedTitle = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim();
                return new ExternalSecurityListSnapshot(null, validSecurities, normalizedTitle, selectedSecurity);
            }

            /// <summary>
            /// Block snapshots keep an empty security list. The block is not checked here;
            /// SetExternalSecuritySource and FromConfig validate it before calling.
            /// </summary>
            public static ExternalSecurityListSnapshot Create(Block block, string title, Security selectedSecurity)
            {
                var normalizedTitle = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim();
                return new ExternalSecurityListSnapshot(block, new List<Security>(), normalizedTitle, selectedSecurity);
            }

            /// <summary>
            /// Returns null for anything that cannot be rebuilt: a missing config, an invalid
            /// block, or a key list in which no key parses. One good key out of three gives a
            /// one-item list.
            /// </summary>
            public static ExternalSecurityListSnapshot FromConfig(ExternalSnapshotConfig config)
            {
                if (config == null)
                {
                    return null;
                }

                var selectedSecurity = DeserializeSecurity(config.SelectedSecurityKey);
                // A BlockId takes precedence and any SecurityKeys are ignored. The three-argument
                // Block constructor is used only when a show key was saved.
                if (config.BlockId.HasValue)
                {
                    var block = string.IsNullOrWhiteSpace(config.BlockShowKey)
                        ? new Block(config.BlockId.Value, config.BlockName ?? string.Empty)
                        : new Block(config.BlockId.Value, config.BlockShowKey, config.BlockName ?? string.Empty);
                    if (!Block.IsGood(block))
                    {
                        return null;
                    }

                    return Create(block, config.Title, selectedSecurity);
                }

                var securities = new List<Security>();
                if (config.SecurityKeys != null)
                {
                    foreach (var key in config.SecurityKeys)
                    {
                        var security = DeserializeSecurity(key);
                        if (security != null)
                        {
                            securities.Add(security);
                        }
                    }
                }
                return securities.Count == 0 ? null : Create(securities, config.Title, selectedSecurity);
            }

            /// <summary>
            /// Two snapshots are the same source when their titles match exactly and either the
            /// blocks are equal (if either side has a block) or both security lists match element
            /// by element. The same securities in a different order therefore count as a different
            /// source.
            /// </summary>
            public static bool IsSameSource(ExternalSecurityListSnapshot left, ExternalSecurityListSnapshot right)
            {
                if (left.SourceBlock != null || right.SourceBlock != null)
                {
                    return Block.Equals(left.SourceBlock, right.SourceBlock)
                        && string.Equals(left.Title, right.Title, StringComparison.Ordinal);
                }

                if (!string.Equals(left.Title, right.Title, StringComparison.Ordinal)
                    || left.Securities.Count != right.Securities.Count)
                {
                    return false;
                }

                // Order-sensitive check that uses the Security != operator at each index.
                for (var index = 0; index < left.Securities.Count; index++)
                {
                    if (left.Securities[index] != right.Securities[index])
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Trims the key before parsing. Blank keys and keys that do not parse to a valid
            /// security give null, so callers can simply skip them.
            /// </summary>
            private static Security DeserializeSecurity(string securityKey)
            {
                if (string.IsNullOrWhiteSpace(securityKey))
                {
                    return null;
                }

                var security = Security.FromString(securityKey.Trim());
                if (!Security.IsGood(security))
                {
                    return null;
                }

                return security;
            }
        }

        private readonly Grid _rootGrid = new();
        private readonly Grid _listHost = new();
        private readonly WatchListSelectorBar _selectorBar = new();
        private readonly FutureSecurityListView _listView = new();
        private readonly FutureSecurityListDataController _dataController;
        private readonly ISecuritySelectionDispatcher _securitySelectionDispatcher;
        private readonly IWatchListService _watchListService;
        private readonly Border _statusHost = new();
        private readonly FxTextBlock _statusText = new();
        /// <summary>
        /// Rise-type event-bus subscription; disposed in Dispose.
        /// </summary>
        private IDisposable _riseTypeSubscription;
        /// <summary>
        /// The manage-entries window while it exists; its Closed handler resets this to null, so
        /// the next request builds a new window.
        /// </summary>
        private Window _manageEntriesWindow;
        /// <summary>
        /// Set once the pinned sources have been read, so EnsureManagedEntriesLoaded reads them at
        /// most once.
        /// </summary>
        private bool _managedEntriesLoaded;
        /// <summary>
        /// True while the controller shows an external list rather than a managed source;
        /// ReloadAsync then only refilters the held rows instead of querying.
        /// </summary>
        private bool _isExternalSecuritySource;
        /// <summary>
        /// Set around ApplyWindow so that the VisibleRangeChanged events it causes are not sent
        /// back to the controller.
        /// </summary>
        private bool _isApplyingWindowState;
        /// <summary>
        /// Security requested with an external list; it waits here until the loaded rows contain
        /// it.
        /// </summary>
        private Security _pendingExternalSelectedSecurity;
        /// <summary>
        /// Last security selected by the user or by code; used to put the selection back after
        /// reloads, replacements and watch-list mutations.
        /// </summary>
        private Security _lastSelectedSecurity;
        /// <summary>
        /// Set by ClearSecuritySelection so later reloads do not auto-select the first row; any
        /// explicit selection clears it.
        /// </summary>
        private bool _suppressDefaultSelectionUntilExplicitSelection;
        private bool _pendingExternalSelectionShouldNotify;
        /// <summary>
        /// Keeps at most one Render-priority finalize post pending for an external selection.
        /// </summary>
        private bool _externalSelectionFinalizeScheduled;
        /// <summary>
        /// Whether the selection restored after the next reload raises a selection-changed
        /// notification; set when the source is switched through the selector bar.
        /// </summary>
        private bool _notifySelectionAfterNextReload;
        /// <summary>
        /// Snapshot restored from config that StartDataFeed loads instead of a normal reload, then
        /// clears.
        /// </summary>
        private ExternalSecurityListSnapshot _pendingRestoredExternalSnapshot;
        /// <summary>
        /// External list shown under the AllMain slot of the selector bar.
        /// </summary>
        private ExternalSecurityListSnapshot _currentExternalList;
        /// <summary>
        /// External list displaced by a newer, different one; shown under the CzceNight slot.
        /// </summary>
        private ExternalSecurityListSnapshot _previousExternalList;
        /// <summary>
        /// True while ApplyFullResize runs. Size events raised meanwhile are ignored and
        /// window-state updates are deferred.
        /// </summary>
        private bool _isSizeChanging;
        /// <summary>
        /// True from any size change until the debounce tick or the end of an interactive resize.
        /// While it is set, non-forced layouts leave ConfiguredSlots alone and pending window
        /// states stay queued.
        /// </summary>
        private bool _isResizing;
        /// <summary>
        /// True between BeginInteractiveResize and EndInteractiveResize; size changes then go
        /// through the coalesced per-frame flush.
        /// </summary>
        private bool _isInteractiveResizeActive;
        /// <summary>
        /// Collapses several MarketInitial calls made before the posted restart runs into one
        /// restart.
        /// </summary>
        private bool _marketInitialRestartScheduled;
        /// <summary>
        /// Records which side of the zero-size boundary the base class last saw, so the base is
        /// told only about transitions.
        /// </summary>
        private bool _hasReportedValidSizeToBase;
        /// <summary>
        /// Latest size received during an interactive resize; the next field says whether it still
        /// needs a full resize when the drag ends.
        /// </summary>
        private Avalonia.Size _pendingInteractiveResizeSize;
        private bool _hasPendingInteractiveResize;
        /// <summary>
        /// Set when a window-state update arrived during a resize and is waiting in
        /// _pendingWindowState.
        /// </summary>
        private bool _hasPendingWindowState;
        /// <summary>
        /// Timings at or above this many milliseconds are logged even when nothing changed.
        /// </summary>
        private const double PerfLogThresholdMs = 8.0;
        /// <summary>
        /// Page name and menu root under which context-menu actions are reported.
        /// </summary>
        private const string CbasPageName = "自选列表";
        private const string CbasMenuRoot = "右键菜单";
        private const string CbasMarkMenuGroup = "标记";
        private const string ReplaceMenuText = "替换为";
        private const string ReplaceMainContractText = "主力合约";
        private const string ReplaceWeightedContractText = "加权合约";
        private const string ReplaceMainContinuousContractText = "主连合约";
        private const string ReplaceContinuousContractText = "连续合约";
        private LeftItemFieldType _fieldType = LeftItemFieldType.Normal;
        /// <summary>
        /// Ordered column keys in effect; ApplyFieldSelection keeps them normalized.
        /// </summary>
        private List<string> _selectedFieldKeys = new(DefaultFieldKeys);
        /// <summary>
        /// Queued dispatcher operation that flushes an interactive resize; non-null means a flush
        /// is already pending.
        /// </summary>
        private DispatcherOperation _interactiveResizeOp;
        /// <summary>
        /// Restarted on every non-interactive size change, so a full resize runs 150 ms after the
        /// last change.
        /// </summary>
        private readonly DispatcherTimer _resizeDebounceTimer;
        private SecurityListVisibleWindowState _pendingWindowState = SecurityListVisibleWindowState.Empty;
        /// <summary>
        /// These three start at -1, so the first layout pass always sees a change and the width
        /// check in ApplyColumnLayout cannot skip it.
        /// </summary>
        private int _lastVisibleRowCount = -1;
        private double _lastAppliedViewportWidth = -1;
        private int _lastAppliedFieldSlotCount = -1;

        /// <summary>
        /// Raised through NotifyWidgetConfigChanged when the columns, the source or the external
        /// lists change.
        /// </summary>
        public event EventHandler WidgetConfigChanged;
        public override SecuritySelectionRole SecuritySelectionRole => SecuritySelectionRole.Primary;

        /// <summary>
        /// Any selection source is accepted as long as the base class reports that the widget can
        /// receive selections.
        /// </summary>
        public override bool CanApplySecuritySelection(SecuritySelectionSource selectionSource)
        {
            return CanReceiveSecuritySelection;
        }

        /// <summary>
        /// Moves the key named by the enum value to the front of the column order and saves the
        /// result. Normalization drops the key if it is not a catalog key; the order is then
        /// unchanged and ApplyFieldSelection returns early.
        /// </summary>
        public LeftItemFieldType ItemFieldType
        {
            get => _fieldType;
            set
            {
                _fieldType = value;
                var key = value.ToString();
                ApplyFieldSelection(new[] { key }
                    .Concat(_selectedFieldKeys.Where(item => !string.Equals(item, key, StringComparison.OrdinalIgnoreCase)))
                    .ToArray(), true);
            }
        }

        /// <summary>
        /// Fetches services and subscribes to events before InitLayout; Dispose undoes each
        /// subscription. WindowStateChanged is a single delegate slot, so this assignment replaces
        /// any earlier handler. Pinned sources are loaded here so the selector bar has its entries
        /// before the first reload.
        /// </summary>
        public FutureSecurityListWidget()
        {
            GalvaRiaAutomation.SetControl(this, "行情列表", "展示自选、最近或外部来源的合约行情", AutomationControlType.List);
            _watchListService = ServiceLocator.GetService<IWatchListService>();
            _dataController = new FutureSecurityListDataController(ServiceLocator.GetService<IQuoteDataCore>(), _watchListService);
            _securitySelectionDispatcher = ServiceLocator.GetService<ISecuritySelectionDispatcher>();
            _watchListService.WatchListChanged += OnWatchListChanged;
            RecentSecuritiesManager.RecentSecuritiesChanged += OnRecentSecuritiesChanged;
            _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Quote.RiseTypeChangedEvent>(_ => OnRiseTypeChanged());
            FieldConfigProviders.LeftList.CurrentKeysChanged += OnLeftListFieldsChanged;
            _dataController.ViewModel.WindowStateChanged = OnWindowStateChanged;
            _resizeDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _resizeDebounceTimer.Tick += OnResizeDebounceTimerTick;

            InitLayout();
            EnsureManagedEntriesLoaded();

            SizeChanged += OnWidgetSizeChanged;
            PropertyChanged += OnWidgetPropertyChanged;
            MinHeight = 44;
            MinWidth = 0;
        }

        /// <summary>
        /// Row 0 sizes to the selector bar and row 1 takes the rest. The status overlay is added
        /// after the list view into the same cell, so it draws on top of the list.
        /// </summary>
        private void InitLayout()
        {
            _rootGrid.SetBackgroundKey("Brush.SurfaceSecondary");
            _listHost.SetBackgroundKey("Brush.SurfaceSecondary");
            _rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _rootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));

            _selectorBar.SourceChanged += OnSelectorSourceChanged;
            // Filter changes reload the list; in external mode ReloadAsync only refilters.
            _selectorBar.FilterChanged += _ => TriggerReload();
            _selectorBar.ManageEntriesClicked += OpenManageEntriesWindow;
            GalvaRiaAutomation.SetControl(_selectorBar, "行情来源选择", "切换自选、最近或外部合约来源", AutomationControlType.Tab);
            _rootGrid.AddChild(_selectorBar, row: 0);

            _listView.VisibleRangeChanged += OnVisibleRangeChanged;
            _listView.FieldSettingsRequested += ShowFieldSettings;
            _listView.SelectedIndexChanged += OnSelectedIndexChanged;
            _listView.RowContextMenuProviderAsync = BuildRowContextMenuAsync;
            // Whether a row can be dragged depends only on whether the current source can be
            // reordered, not on the row.
            _listView.RowDragAllowedProvider = _ => _dataController.CanReorderCurrentSource;
            _listView.RowReorderRequestedAsync = OnRowReorderRequestedAsync;
            ConfigureStatusOverlay();
            _listHost.Children.Add(_listView);
            _listHost.Children.Add(_statusHost);
            _rootGrid.AddChild(_listHost, row: 1);
            Content = _rootGrid;
        }

        /// <summary>
        /// The overlay stays hidden until UpdateLoadStatus shows an error. It is centered and
        /// capped at 260 wide, so long messages wrap.
        /// </summary>
        private void ConfigureStatusOverlay()
        {
            _statusText.TextWrapping = TextWrapping.Wrap;
            _statusText.TextAlignment = TextAlignment.Center;
            _statusText.SetForegroundKey("Brush.TextSecondary");
            GalvaRiaAutomation.SetContent(_statusHost, "行情列表状态", "展示行情列表加载、空数据或错误状态", AutomationControlType.Text);
            _statusHost.IsVisible = false;
            _statusHost.Padding = new Thickness(14, 10);
            _statusHost.CornerRadius = new CornerRadius(6);
            _statusHost.HorizontalAlignment = HorizontalAlignment.Center;
            _statusHost.VerticalAlignment = VerticalAlignment.Center;
            _statusHost.MaxWidth = 260;
            _statusHost.SetBackgroundKey("Brush.SurfaceSecondary");
            _statusHost.SetBorderBrushKey("Brush.Border12");
            _statusHost.BorderThickness = new Thickness(1);
            _statusHost.Child = _statusText;
        }

        /// <summary>
        /// Prepares trend snapshots first. A snapshot restored from config is then loaded once
        /// instead of a normal reload; the field is cleared beforehand, so a later restart takes
        /// the regular path.
        /// </summary>
        public override void StartDataFeed()
        {
            EnsureManagedEntriesLoaded();
            _dataController.ViewModel.PrepareTrendSnapshotsForDataFeedRestart();
            if (_pendingRestoredExternalSnapshot != null)
            {
                var snapshot = _pendingRestoredExternalSnapshot;
                _pendingRestoredExternalSnapshot = null;
                _isExternalSecuritySource = true;
                ApplyExternalSnapshotAsync(snapshot);
                return;
            }

            TriggerReload();
        }

        /// <summary>
        /// Stops the debounce timer and aborts any queued interactive flush, so no resize step runs
        /// after the controller stops.
        /// </summary>
        public override void StopDataFeed()
        {
            _resizeDebounceTimer.Stop();
            _dataController.Stop();
            _interactiveResizeOp?.Abort();
            _interactiveResizeOp = null;
        }

        /// <summary>
        /// Several market-initial calls made before the posted Background work runs collapse into a
        /// single RestartDataFeed.
        /// </summary>
        public override void MarketInitial(string market)
        {
            if (_marketInitialRestartScheduled)
            {
                return;
            }

            _marketInitialRestartScheduled = true;
            Dispatcher.UIThread.Post(() =>
            {
                _marketInitialRestartScheduled = false;
                RestartDataFeed();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Handlers are detached and the feed is stopped before the controller is disposed, so no
        /// callback reaches a disposed controller.
        /// </summary>
        public override void Dispose()
        {
            _dataController.ViewModel.WindowStateChanged = null;
            FieldConfigProviders.LeftList.CurrentKeysChanged -= OnLeftListFieldsChanged;
            _watchListService.WatchListChanged -= OnWatchListChanged;
            RecentSecuritiesManager.RecentSecuritiesChanged -= OnRecentSecuritiesChanged;
            _riseTypeSubscription?.Dispose();
            StopDataFeed();
            _dataController.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Refreshes the rise/fall display on the UI thread at Background priority.
        /// </summary>
        private void OnRiseTypeChanged() =>
            Dispatcher.UIThread.Post(() => _dataController.ViewModel.RefreshRiseFallModeDisplay(), DispatcherPriority.Background);

        /// <summary>
        /// Applies and saves keys changed through the shared left-list field settings.
        /// ApplyFieldSelection returns early when the normalized keys are unchanged.
        /// </summary>
        private void OnLeftListFieldsChanged(IReadOnlyList<string> keys)
        {
            ApplyFieldSelection(keys, notifyConfigChanged: true);
        }

        /// <summary>
        /// Enters per-frame resize mode. The debounce timer is stopped so it cannot fire mid-drag,
        /// and any stale pending size is discarded.
        /// </summary>
        public override void BeginInteractiveResize()
        {
            _resizeDebounceTimer.Stop();
            _isInteractiveResizeActive = true;
            _hasPendingInteractiveResize = false;
            _isResizing = true;
        }

        /// <summary>
        /// A zero or negative size stops the feed and marks the initial load as deferred; the base
        /// is told once. A valid size is reported to the base only on the first valid size after a
        /// zero one: 0x0 to 300x200 reports, 300x200 to 320x200 does not. During an interactive
        /// resize, activation is left to EndInteractiveResize.
        /// </summary>
        public override void Widget_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var size = e.NewSize;
            if (size.Width <= 0 || size.Height <= 0)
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

            if (!_hasReportedValidSizeToBase)
            {
                _hasReportedValidSizeToBase = true;
                base.Widget_SizeChanged(sender, e);
            }

            if (_isInteractiveResizeActive)
            {
                return;
            }

            QueueViewportActivation();
        }

        /// <summary>
        /// Aborts any queued flush and clears both flags first, so ApplyPendingWindowStateIfNeeded
        /// is not blocked by _isResizing. It then runs one full resize if a size arrived during the
        /// drag and replays any held window state.
        /// </summary>
        public override void EndInteractiveResize()
        {
            if (!_isInteractiveResizeActive)
            {
                return;
            }

            _interactiveResizeOp?.Abort();
            _interactiveResizeOp = null;
            _isInteractiveResizeActive = false;
            _isResizing = false;

            if (_hasPendingInteractiveResize)
            {
                ApplyFullResize();
            }

            ApplyPendingWindowStateIfNeeded();
        }

        /// <summary>
        /// Ignored while ApplyFullResize runs. Otherwise each change updates rows and columns at
        /// once without a forced slot commit and restarts the 150 ms debounce, so a run of changes
        /// ends in one full resize.
        /// </summary>
        private void OnWidgetSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_isSizeChanging)
            {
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

            // Layout-only: update row count and column layout immediately, skip expensive store transitions
            ApplyLayoutOnly(e.NewSize);
            _resizeDebounceTimer.Stop();
            _resizeDebounceTimer.Start();
        }

        /// <summary>
        /// Becoming visible schedules a viewport activation. A bounds change also does so when
        /// ShouldQueueActivation allows it for a non-empty source.
        /// </summary>
        private void OnWidgetPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == IsVisibleProperty
                && e.NewValue is bool isVisible
                && isVisible)
            {
                QueueViewportActivation();
                return;
            }

            if (e.Property == BoundsProperty
                && ShouldQueueActivation(_dataController.ViewModel.SourceCount > 0))
            {
                QueueViewportActivation();
            }
        }

        /// <summary>
        /// The debounce has ended. _isResizing is cleared before the full resize so that
        /// ApplyPendingWindowStateIfNeeded can replay a held window state.
        /// </summary>
        private void OnResizeDebounceTimerTick(object sender, EventArgs e)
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

        /// <summary>
        /// Does nothing while hidden or zero-sized. If the session's security changed, the list is
        /// reloaded and then fully resized. Otherwise a full resize runs unless an interactive
        /// resize or the debounce is still pending, since each of those ends in one anyway.
        /// </summary>
        private void ActivateViewportIfNeeded()
        {
            if (!IsVisible || Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            var securityChanged = SessionState.SecurityChanged;
            if (securityChanged)
            {
                ActivateVisibleSession(() => _ = ReloadAndApplyAsync());
                return;
            }

            if (_isInteractiveResizeActive || _resizeDebounceTimer.IsEnabled)
            {
                return;
            }

            ApplyFullResize();
        }

        /// <summary>
        /// The full resize waits for the reload, so the row count and slots are applied to the new
        /// rows.
        /// </summary>
        private async Task ReloadAndApplyAsync()
        {
            await ReloadAsync();
            ApplyFullResize();
        }

        /// <summary>
        /// Keeps only the latest size. While a flush is queued, further sizes overwrite it, so a
        /// burst of drag events costs a single flush.
        /// </summary>
        private void HandleInteractiveResize(Avalonia.Size size)
        {
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            _hasPendingInteractiveResize = true;
            _pendingInteractiveResizeSize = size;

            if (_interactiveResizeOp == null)
            {
                _interactiveResizeOp = Dispatcher.UIThread.InvokeAsync(FlushInteractiveResize);
            }
        }

        /// <summary>
        /// Cheap path during a drag. It updates the row count and refreshes from cached data only
        /// when the count changed, and lays out columns only on a width change. The visible range
        /// is not notified here; that waits for the full resize.
        /// </summary>
        private void FlushInteractiveResize()
        {
            var sw = Stopwatch.GetTimestamp();
            _interactiveResizeOp = null;
            var size = _pendingInteractiveResizeSize;
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            var rowCount = ComputeVisibleRows(size);
            var rowCountChanged = rowCount != _dataController.VisibleRowCount;

            if (rowCountChanged)
            {
                _dataController.VisibleRowCount = rowCount;
                _lastVisibleRowCount = rowCount;
                _dataController.RefreshLayoutFromCache();
            }

            var layoutChanged = ApplyColumnLayout(force: false);

            var elapsed = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
            if (rowCountChanged || layoutChanged || elapsed >= PerfLogThresholdMs)
            {
                LogHelper.Quote.LogDebug($"[FutureSecurityListPerf] FlushInteractiveResize elapsedMs={elapsed:F2}, " +
                    $"width={size.Width:F1}, height={size.Height:F1}, " +
                    $"rowCountChanged={rowCountChanged}, columnLayoutChanged={layoutChanged}, " +
                    $"notifyVisibleRange=false, visibleRows={rowCount}, sourceCount={_dataController.ViewModel.SourceCount}");
            }
        }

        /// <summary>
        /// Resizes to the widget's current Bounds rather than an event's size. _isSizeChanging
        /// stays set for the whole call, even if an exception escapes, so nested size and
        /// window-state events are ignored or deferred.
        /// </summary>
        private void ApplyFullResize()
        {
            try
            {
                _isSizeChanging = true;
                var size = Bounds.Size;
                if (size.Height > 0 && size.Width > 0)
                {
                    ApplyResizeCore(size);
                    _hasPendingInteractiveResize = false;
                }
            }
            finally
            {
                _isSizeChanging = false;
            }
        }

        /// <summary>
        /// Compares with _lastVisibleRowCount, the count last applied here or by a full resize. The
        /// cache refresh comes after the column layout, so it sees the new slots.
        /// </summary>
        private void ApplyLayoutOnly(Avalonia.Size size)
        {
            var rowCount = ComputeVisibleRows(size);
            var rowCountChanged = rowCount != _lastVisibleRowCount;

            if (rowCountChanged)
            {
                _lastVisibleRowCount = rowCount;
                _dataController.VisibleRowCount = rowCount;
            }

            ApplyColumnLayout(force: false);

            if (rowCountChanged)
            {
                _dataController.RefreshLayoutFromCache();
            }
        }

        /// <summary>
        /// Unlike the layout-only paths, it always writes the row count, forces the column layout,
        /// asks the view for its visible range and completes session activation.
        /// </summary>
        private void ApplyResizeCore(Avalonia.Size size)
        {
            var rowCount = ComputeVisibleRows(size);
            _lastVisibleRowCount = rowCount;
            _dataController.VisibleRowCount = rowCount;

            ApplyColumnLayout(force: true);

            _listView.NotifyVisibleRange();
            CompleteSessionActivation();
        }

        /// <summary>
        /// Returns false without work when the viewport has no width yet, or when it is not forced
        /// and the width moved by less than half a pixel (400.2 to 400.6 is skipped, 400.2 to 401.0
        /// is not). Otherwise it lays out the selected fields, pushes the layout to the view, and
        /// rebuilds the visible window if the slot count or the trend point count changed.
        /// </summary>
        private bool ApplyColumnLayout(bool force)
        {
            var swTotal = Stopwatch.GetTimestamp();

            var viewportWidth = _listView.ViewportWidth;
            if (viewportWidth <= 0)
            {
                return false;
            }

            if (!force && _lastAppliedViewportWidth > 0
                && Math.Abs(viewportWidth - _lastAppliedViewportWidth) < 0.5)
            {
                return false;
            }

            _lastAppliedViewportWidth = viewportWidth;

            var definitions = ResolveSelectedFieldDefinitions();
            var layout = new SecurityListColumnLayout(viewportWidth, definitions);

            var slotCountChanged = _lastAppliedFieldSlotCount != layout.FieldSlots.Count;

            _listView.SetLayout(layout);

            // CenterSlots always follow the layout; ConfiguredSlots change only on forced layouts
            // or outside a resize.
            CommitOrDeferConfiguredSlots(layout.FieldSlots, force);

            _dataController.ViewModel.CenterSlots = layout.FieldSlots;

            // 更新 Trend sparkline 的目标宽度
            var trendPlotWidth = 0d;
            // Short-circuits, so the sparkline target width is set only when the layout contains a
            // trend slot.
            var trendPointCountChanged = TryResolveTrendSparklinePlotWidth(layout, out trendPlotWidth)
                && _dataController.ViewModel.SetTrendSparklineTargetWidth(trendPlotWidth);

            if (slotCountChanged || trendPointCountChanged)
            {
                ApplyWindowStateGuarded(_dataController.ViewModel.BuildVisibleWindow());
            }

            // Recorded after the comparison, so the next call compares against this layout.
            _lastAppliedFieldSlotCount = layout.FieldSlots.Count;

            var elapsed = Stopwatch.GetElapsedTime(swTotal).TotalMilliseconds;
            if (slotCountChanged || trendPointCountChanged || elapsed >= PerfLogThresholdMs)
            {
                LogHelper.Quote.LogDebug($"[FutureSecurityListPerf] ApplyColumnLayout elapsedMs={elapsed:F2}, " +
                    $"force={force}, interactive={_isInteractiveResizeActive}, " +
                    $"vpWidth={viewportWidth:F1}, selected={definitions.Count}, " +
                    $"slots={layout.FieldSlots.Count}, slotCountChanged={slotCountChanged}, " +
                    $"trendPlotWidth={trendPlotWidth:F1}, trendPointCountChanged={trendPointCountChanged}, " +
                    $"visibleRows={_dataController.VisibleRowCount}, sourceCount={_dataController.ViewModel.SourceCount}");
            }

            return true;
        }

        /// <summary>
        /// 从布局结果中提取趋势列（Chart）的绘图宽度，用于对齐 sparkline 目标点数。
        /// 这样数据源填充后的首点数已经接近最终可见点数，避免后续列宽按 slot 数量跳变。
        /// </summary>
        private static bool TryResolveTrendSparklinePlotWidth(SecurityListColumnLayout layout, out double plotWidth)
        {
            foreach (var slot in layout.FieldSlots)
            {
                if (!slot.IsTrend)
                {
                    continue;
                }

                // 趋势列绘图宽度 = 列宽 - 左右 PaddingSm
                var contentPadding = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingSm) * 2;
                // Only the first trend slot is used. With a slot width of 112 and a padding of 8
                // per side the plot is 96; a 30-wide slot gives 14, which is raised to the minimum
                // of 24.
                plotWidth = Math.Max(24, slot.Width - contentPadding);
                return true;
            }

            plotWidth = 0;
            return false;
        }

        /// <summary>
        /// During a resize, only forced layouts commit ConfiguredSlots; non-forced ones keep the
        /// previous slots until the full resize.
        /// </summary>
        private void CommitOrDeferConfiguredSlots(IReadOnlyList<SecurityListFieldSlot> slots, bool force)
        {
            if (force || !_isResizing)
            {
                _dataController.ViewModel.ConfiguredSlots = slots;
            }
        }

        /// <summary>
        /// Subtracts a fixed 34 and the selector bar's actual height, counts a partial row as
        /// whole, then adds one more row. With height 300 and a 30-high bar, 236 pixels remain and
        /// the count is ceil(236 / ROW_HEIGHT) + 1. Heights at or below 34 plus the bar give 0
        /// pixels and a count of 1.
        /// </summary>
        private int ComputeVisibleRows(Avalonia.Size size)
        {
            var availableHeight = Math.Max(0, size.Height - 34 - _selectorBar.Bounds.Height);
            return (int)Math.Ceiling(availableHeight / FutureSecurityListView.ROW_HEIGHT) + 1;
        }

        /// <summary>
        /// Range changes caused by ApplyWindow itself are dropped. Scrolling passes the
        /// controller's current visible row count along with the new range.
        /// </summary>
        private void OnVisibleRangeChanged(int firstIndex, int lastIndex)
        {
            if (_isApplyingWindowState)
            {
                return;
            }

            _dataController.UpdateVisibleRange(firstIndex, lastIndex, _dataController.VisibleRowCount);
        }

        /// <summary>
        /// Rows without a valid security are ignored. The selection is remembered even when the
        /// widget may not send selections. A handled dispatch adds the security to the recent list;
        /// an unhandled one is only logged.
        /// </summary>
        private void OnSelectedIndexChanged(int rowIndex)
        {
            if (!_dataController.ViewModel.TryGetSecurityAt(rowIndex, out var security)
                || security == null
                || !Security.IsGood(security))
            {
                return;
            }

            _lastSelectedSecurity = security;
            _suppressDefaultSelectionUntilExplicitSelection = false;
            if (!CanSendSecuritySelection)
            {
                return;
            }

            if (_securitySelectionDispatcher.Dispatch(
                    this,
                    security,
                    SecuritySelectionScopeKind.DataGrid,
                    SecuritySelectionSource.List))
            {
                RecordRecentSecuritySelection(security);
            }
            else
            {
                LogSelectionDebug($"List selection not handled by any host, security={DescribeSecurity(security)}");
            }
        }

        /// <summary>
        /// Returns false for unusable input or when the current rows do not hold the security;
        /// otherwise it selects the row with notifySelectionChanged false.
        /// </summary>
        public override bool TryApplySecuritySelection(Security security, SecuritySelectionSource selectionSource)
        {
            if (!CanApplySecuritySelection(selectionSource) || Security.IsNullOrBad(security))
            {
                return false;
            }

            return TrySelectSecurityInCurrentSource(security, notifySelectionChanged: false);
        }

        /// <summary>
        /// Drops every remembered and pending selection and deselects the row. Default first-row
        /// selection is then suppressed on later reloads until a row is chosen explicitly.
        /// </summary>
        public void ClearSecuritySelection()
        {
            _lastSelectedSecurity = null;
            _pendingExternalSelectedSecurity = null;
            _pendingExternalSelectionShouldNotify = false;
            _notifySelectionAfterNextReload = false;
            _suppressDefaultSelectionUntilExplicitSelection = true;
            _listView.SetSelectedIndex(-1, notifySelectionChanged: false);
            _listView.NotifyVisibleRange();
        }

        /// <summary>
        /// Selections made while viewing the recently viewed source are not added back to that
        /// source.
        /// </summary>
        private void RecordRecentSecuritySelection(Security security)
        {
            if (_dataController.CurrentSource == WatchListSource.RecentlyViewed)
            {
                return;
            }

            RecentSecuritiesManager.AddSecurity(security);
        }

        /// <summary>
        /// Builds the row menu as groups: order, add or remove from a watch list, replace, pin, and
        /// the mark group, which is always present. Separators go only between groups that were
        /// added. The watch-list type is the source's own type if it has one, else the security's
        /// effective type; add/remove needs that type to be mutable and awaits a membership check.
        /// Returns null for a row without a security.
        /// </summary>
        private async Task<FxContextMenu> BuildRowContextMenuAsync(int rowIndex, Action closeMenu)
        {
            if (!_dataController.TryGetSecurityAt(rowIndex, out var security) || security == null)
            {
                return null;
            }

            var isReadOnlySource = _dataController.IsExternalReadOnlySource;
            var hasSourceWatchListType = WatchListActionHelper.TryGetSourceWatchListType(_dataController.CurrentSource, out var sourceWatchListType);
            WatchListType effectiveWatchListType = default;
            var hasWatchListType = hasSourceWatchListType || WatchListActionHelper.TryGetEffectiveWatchListType(security, out effectiveWatchListType);
            var watchListType = hasSourceWatchListType ? sourceWatchListType : effectiveWatchListType;
            var canMutateWatchList = hasWatchListType && _watchListService.CanMutate(watchListType);

            var inWatchList = false;
            if (canMutateWatchList)
            {
                inWatchList = await _watchListService.ContainsAsync(security, watchListType);
            }

            // Pin items appear for an editable custom-arbitrage source, or (set below) when the
            // source's own watch-list type matches the row's type.
            var showPinItems = !isReadOnlySource
                && _dataController.CurrentSource == WatchListSource.CustomArbitrage;
            var showReplaceMenu = ShouldShowReplaceMenu(security, watchListType, hasSourceWatchListType, isReadOnlySource);

            Security forbidRedirectedSecurity;
            // The redirect result only decides whether the order item appears; InvokeRowOrder
            // works it out again when clicked.
            var canPlaceOrder = !SecurityHelper.IsForbidFutOrder(security, out forbidRedirectedSecurity);

            // 当前来源即该合约所属的自选列表时，允许置顶/置底。
            if (!isReadOnlySource && !showPinItems
                && hasWatchListType
                && WatchListActionHelper.TryGetSourceWatchListType(_dataController.CurrentSource, out var sourceWatchListTypeForPin)
                && sourceWatchListTypeForPin == watchListType)
            {
                showPinItems = true;
            }

            var markService = ServiceLocator.GetService<IQuoteMarkService>();
            var numberIdx = markService?.GetNumberMark(security);
            var colorIdx = markService?.GetColorMark(security);
            var noteService = ServiceLocator.GetService<INoteService>();
            var note = noteService?.GetLatestNote(security);
            var spareTitle = note?.IsSpareTitle == true ? note.Title : null;

            var builder = new FxContextMenuBuilder(GalvaRia.UI.FxContextMenuVariant.CleanSquare);
            builder.MenuClosed += closeMenu;
            var anyAdded = false;

            void AddSeparatorIfNeeded()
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
                AddSeparatorIfNeeded();
                if (inWatchList)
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
                AddSeparatorIfNeeded();
                AddReplaceSubmenu(builder, rowIndex, security);
                anyAdded = true;
            }

            if (showPinItems)
            {
                AddSeparatorIfNeeded();
                builder.AddItem("置顶", () => _ = PinRowAsync(rowIndex, top: true), _dataController.CanMoveToTop(rowIndex));
                builder.AddItem("置底", () => _ = PinRowAsync(rowIndex, top: false), _dataController.CanMoveToBottom(rowIndex));
                anyAdded = true;
            }

            AddSeparatorIfNeeded();
            // Each mark action reports the click and then runs its service task through
            // ObserveQuoteMarkActionAsync, which logs failures. A missing mark service yields a
            // null task, which is skipped. Indices are 0-based here and reported 1-based.
            builder.AddCustomItem(QuoteMarkMenuBuilder.Build(
                numberIdx ?? -1,
                colorIdx ?? -1,
                spareTitle,
                idx =>
                {
                    ReportFutureSecurityListMenuAction(CbasMarkMenuGroup, "数字标记", (idx + 1).ToString());
                    _ = ObserveQuoteMarkActionAsync(
                        markService?.SetNumberMarkAsync(new[] { security }, idx),
                        "NumberMark");
                },
                idx =>
                {
                    ReportFutureSecurityListMenuAction(CbasMarkMenuGroup, "颜色标记", (idx + 1).ToString());
                    _ = ObserveQuoteMarkActionAsync(
                        markService?.SetColorMarkAsync(new[] { security }, idx),
                        "ColorMark");
                },
                () =>
                {
                    ReportFutureSecurityListMenuAction(CbasMarkMenuGroup, "文字标记");
                    var noteWindowService = ServiceLocator.GetService<ISecurityNoteWindowService>();
                    noteWindowService?.Show(TopLevel.GetTopLevel(this) as Window, security);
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

            // Wraps the built menu so its actions are tracked under the page name and menu root.
            return CbasMenuActionTracker.Attach(builder.Build(), CbasPageName, new[] { CbasMenuRoot });
        }

        /// <summary>
        /// The caller discards this task, so failures are logged here rather than thrown.
        /// </summary>
        private static async Task ClearSpareTitleAsync(INoteService noteService, Security security)
        {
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

        /// <summary>
        /// A null task means the mark service was missing. Any other task is awaited so its
        /// exception is logged instead of going unobserved.
        /// </summary>
        private static async Task ObserveQuoteMarkActionAsync(Task action, string actionName)
        {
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

        /// <summary>
        /// Clears marks and the spare title concurrently; a missing service contributes an already
        /// completed task. Task.WhenAll rethrows a failure, which is logged once.
        /// </summary>
        private static async Task ClearAllMarksAsync(IQuoteMarkService markService, INoteService noteService, Security security)
        {
            try
            {
                var tasks = new[]
                {
                    markService?.ClearMarkAsync(new[] { security }) ?? Task.CompletedTask,
                    noteService?.ClearSpareTitleAsync(new[] { security }) ?? Task.CompletedTask
                };

                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] ClearAllMarks failed: {ex}");
            }
        }

        /// <summary>
        /// Replace is offered only when the current source is itself a futures or custom-arbitrage
        /// watch list that can be changed, and the security is replaceable. A type derived from the
        /// security alone does not qualify.
        /// </summary>
        private bool ShouldShowReplaceMenu(Security security, WatchListType watchListType, bool hasSourceWatchListType, bool isReadOnlySource)
        {
            if (isReadOnlySource || !hasSourceWatchListType || watchListType is not (WatchListType.FuturesWatchList or WatchListType.DiyArbitrageList))
            {
                return false;
            }

            if (!_watchListService.CanMutate(watchListType))
            {
                return false;
            }

            return FuturesContractReplacementResolver.CanReplaceFuturesSecurity(security);
        }

        /// <summary>
        /// Each item is disabled when the security already is that kind of contract. The continuous
        /// item is left out for index-future markets. The kind strings go unchanged to
        /// ReplaceRowSecurityAsync.
        /// </summary>
        private void AddReplaceSubmenu(FxContextMenuBuilder builder, int rowIndex, Security security)
        {
            var code = security.Code.ToString();
            var isMainContract = MainContractClass.Getinstance().IsMainContract(security);
            builder.AddSubmenu(ReplaceMenuText, submenu =>
            {
                submenu.AddItem(ReplaceMainContractText, () => _ = ReplaceRowSecurityAsync(rowIndex, "main"), !isMainContract);
                submenu.AddItem(ReplaceWeightedContractText, () => _ = ReplaceRowSecurityAsync(rowIndex, "8888"), !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "8888"));
                submenu.AddItem(ReplaceMainContinuousContractText, () => _ = ReplaceRowSecurityAsync(rowIndex, "9999"), !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "9999"));
                if (!security.Market.IsIndexFuture())
                {
                    submenu.AddItem(ReplaceContinuousContractText, () => _ = ReplaceRowSecurityAsync(rowIndex, "7777"), !FuturesContractReplacementResolver.IsSyntheticContractCode(code, "7777"));
                }
            });
        }

        /// <summary>
        /// Prefixes the menu root, so every reported path starts at the context menu.
        /// </summary>
        private static void ReportFutureSecurityListMenuAction(params string[] actionPath)
        {
            Cbas.ReportAction(
                CbasPageName,
                new[] { CbasMenuRoot }.Concat(actionPath).ToArray());
        }

        /// <summary>
        /// Rechecks every condition at click time, since the row index may now hold a different
        /// security. Failures are logged as warnings. Results with no change, or the same security,
        /// end quietly. A change selects the new security, with notification, once the controller
        /// has applied the mutation.
        /// </summary>
        private async Task ReplaceRowSecurityAsync(int rowIndex, string replaceType)
        {
            try
            {
                if (!_dataController.TryGetSecurityAt(rowIndex, out var oldSecurity)
                    || oldSecurity == null
                    || !FuturesContractReplacementResolver.CanReplaceFuturesSecurity(oldSecurity)
                    || !WatchListActionHelper.TryGetSourceWatchListType(_dataController.CurrentSource, out var watchListType)
                    || watchListType is not (WatchListType.FuturesWatchList or WatchListType.DiyArbitrageList)
                    || !_watchListService.CanMutate(watchListType))
                {
                    return;
                }

                var newSecurity = await FuturesContractReplacementResolver.ResolveReplacementSecurityAsync(oldSecurity, replaceType);
                if (Security.IsNullOrBad(newSecurity) || newSecurity == oldSecurity)
                {
                    return;
                }

                var result = await _watchListService.ReplaceAsync(oldSecurity, newSecurity, watchListType);
                if (!result.IsSuccess)
                {
                    LogHelper.Quote.LogWarn($"[FutureSecurityListWidget] ReplaceSecurity failed: old={oldSecurity}, new={newSecurity}, type={replaceType}, status={result.Status}, message={result.ErrorMessage}");
                    return;
                }

                if (!result.HasChanges)
                {
                    return;
                }

                _lastSelectedSecurity = newSecurity;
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

        /// <summary>
        /// Refreshes the visible range only when the controller reports a change. Exceptions are
        /// logged because the menu discards the task.
        /// </summary>
        private async Task AddOrRemoveWatchListAsync(int rowIndex, bool add)
        {
            try
            {
                var changed = add
                    ? await _dataController.AddToWatchListAsync(rowIndex)
                    : await _dataController.RemoveFromWatchListAsync(rowIndex);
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

        /// <summary>
        /// Same pattern as add/remove: refresh on change, and log exceptions because the task is
        /// discarded.
        /// </summary>
        private async Task PinRowAsync(int rowIndex, bool top)
        {
            try
            {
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

        /// <summary>
        /// Orders the security returned by IsForbidFutOrder, passed as market and code strings;
        /// forbidden rows do nothing.
        /// </summary>
        private void InvokeRowOrder(int rowIndex)
        {
            if (!_dataController.TryGetSecurityAt(rowIndex, out var security) || security == null)
            {
                return;
            }

            if (SecurityHelper.IsForbidFutOrder(security, out var orderSecurity))
            {
                return;
            }

            var arg = new FutureHelperCommandArg
            {
                CommandType = FutureCommandType.Order,
                MessageType = CommandMessageType.Market,
                MessageArg = new string[] { orderSecurity.Market.ToString(), orderSecurity.Code.ToString() }
            };
            ConsoleEvents.InvokeFutureHelper(arg);
        }

        private async Task<bool> OnRowReorderRequestedAsync(int sourceIndex, int targetIndex)
        {
            return await _dataController.MoveToIndexAsync(sourceIndex, targetIndex);
        }

        /// <summary>
        /// An empty window is dropped while the source still has rows. During an interactive or
        /// full resize, the latest window replaces any earlier pending one and is replayed when the
        /// resize ends.
        /// </summary>
        private void OnWindowStateChanged(SecurityListVisibleWindowState window)
        {
            // Ignore empty source window updates when data source exists
            if (window.SourceCount == 0 && _dataController.ViewModel.SourceCount > 0)
            {
                return;
            }

            if (_isInteractiveResizeActive || _isSizeChanging)
            {
                _pendingWindowState = window;
                _hasPendingWindowState = true;
                return;
            }

            ApplyWindowStateGuarded(window, applyPendingSelection: true);
        }

        /// <summary>
        /// Range callbacks are muted while ApplyWindow runs. A pending external selection is tried
        /// after the new rows are in place.
        /// </summary>
        private void ApplyWindowStateGuarded(SecurityListVisibleWindowState window, bool applyPendingSelection = false)
        {
            _isApplyingWindowState = true;
            try
            {
                _listView.ApplyWindow(window);
                if (applyPendingSelection)
                {
                    TryApplyPendingExternalSelection();
                }
            }
            finally
            {
                _isApplyingWindowState = false;
            }
        }

        /// <summary>
        /// Waits until no resize is active. It repeats the empty-window check from
        /// OnWindowStateChanged, since the source may have filled in the meantime, and resets the
        /// pending state to Empty either way.
        /// </summary>
        private void ApplyPendingWindowStateIfNeeded()
        {
            if (_isResizing || !_hasPendingWindowState)
            {
                return;
            }

            _hasPendingWindowState = false;
            if (_pendingWindowState.SourceCount == 0 && _dataController.ViewModel.SourceCount > 0)
            {
                _pendingWindowState = SecurityListVisibleWindowState.Empty;
                return;
            }

            ApplyWindowStateGuarded(_pendingWindowState, applyPendingSelection: true);
            _pendingWindowState = SecurityListVisibleWindowState.Empty;
        }

        /// <summary>
        /// Announces the config change first. The AllMain and CzceNight slots show the current and
        /// previous external lists when those exist. Any other choice leaves external mode, clears
        /// the controller's external rows, and reloads with notification of the restored selection.
        /// </summary>
        private void OnSelectorSourceChanged(WatchListSource source)
        {
            NotifyWidgetConfigChanged();
            if (TryApplyExternalSourceSlot(source))
            {
                return;
            }

            if (_isExternalSecuritySource)
            {
                _isExternalSecuritySource = false;
                _dataController.ClearExternalSecurities();
            }

            _notifySelectionAfterNextReload = true;
            TriggerReload();
        }

        private bool TryApplyExternalSourceSlot(WatchListSource source)
        {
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

        /// <summary>
        /// Passes along whether the widget is visible with positive height, together with the
        /// reload action.
        /// </summary>
        private void TriggerReload()
        {
            EnsureManagedEntriesLoaded();

            ExecuteSessionSwitchFlow(IsVisible && Bounds.Height > 0, () => _ = ReloadAsync());
        }

        /// <summary>
        /// Handles the service event on the UI thread at Background priority. When the mutation
        /// changes the shown rows, the error overlay is hidden and the selection restored.
        /// </summary>
        private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_dataController.ApplyExternalWatchListMutation(result, watchListType))
                {
                    return;
                }

                _statusText.Text = string.Empty;
                _statusHost.IsVisible = false;
                RestoreSelectionAfterWatchListMutation();
                _listView.NotifyVisibleRange();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Prefers the remembered security's new index, selected without notification. If that
        /// security is gone, the old index is clamped to the new length and selected with
        /// notification: row 7 in a list shrunk to 5 rows becomes row 4. Does nothing on an empty
        /// list or when nothing was selected.
        /// </summary>
        private void RestoreSelectionAfterWatchListMutation()
        {
            var sourceCount = _dataController.ViewModel.SourceCount;
            if (sourceCount <= 0)
            {
                return;
            }

            var hasSelectedSecurity = _lastSelectedSecurity is not null && !Security.IsNullOrBad(_lastSelectedSecurity);
            var currentSelectedIndex = _listView.SelectedIndex;
            if (!hasSelectedSecurity && currentSelectedIndex < 0)
            {
                return;
            }

            if (hasSelectedSecurity && _dataController.TryGetSecurityIndex(_lastSelectedSecurity!, out var selectedIndex))
            {
                _listView.SetSelectedIndex(selectedIndex, notifySelectionChanged: false);
                return;
            }

            var fallbackBase = currentSelectedIndex < 0 ? 0 : currentSelectedIndex;
            var fallbackIndex = Math.Min(fallbackBase, sourceCount - 1);
            _listView.SetSelectedIndex(fallbackIndex, notifySelectionChanged: true);
        }

        /// <summary>
        /// Pushes the new recent list into the controller on the UI thread. The overlay is hidden
        /// and the range refreshed only when the controller reports that the shown rows changed.
        /// </summary>
        private void OnRecentSecuritiesChanged()
        {
            Dispatcher.UIThread.Post(() =>
            {
                var securities = RecentSecuritiesManager.GetSecurities();
                if (!_dataController.ApplyManagedSourceSnapshot(WatchListSource.RecentlyViewed, securities))
                {
                    return;
                }

                _statusText.Text = string.Empty;
                _statusHost.IsVisible = false;
                _listView.NotifyVisibleRange();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// External mode refilters the held rows synchronously; otherwise the current source is
        /// loaded. Stale results are dropped before status or selection is touched. After the
        /// selection and range updates, a full resize is posted at Render priority if the widget is
        /// visible.
        /// </summary>
        private async Task ReloadAsync()
        {
            ClearDeferredInitialLoad();
            var result = _isExternalSecuritySource
                ? _dataController.RefreshExternalFilter(_selectorBar.ActiveFilters)
                : await _dataController.LoadAsync(_selectorBar.CurrentSource, _selectorBar.ActiveFilters);

            if (result.IsStale)
            {
                return;
            }

            UpdateLoadStatus(result);
            ApplyInitialSelectionAfterReload(result);
            _listView.NotifyVisibleRange();

            Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible && Bounds.Width > 0 && Bounds.Height > 0)
                {
                    ApplyFullResize();
                }
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Chooses in this order: restore the remembered security; leave nothing selected if
        /// default selection is suppressed; otherwise select row 0 without list notification and
        /// dispatch it directly as an Initial selection. Every exit clears
        /// _notifySelectionAfterNextReload.
        /// </summary>
        private void ApplyInitialSelectionAfterReload(WatchListQueryResult result)
        {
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

            if (!_dataController.TryGetSecurityAt(0, out var initialSecurity)
                || initialSecurity == null
                || !Security.IsGood(initialSecurity))
            {
                _notifySelectionAfterNextReload = false;
                return;
            }

            _listView.SetSelectedIndex(0, notifySelectionChanged: false);
            _lastSelectedSecurity = initialSecurity;
            _suppressDefaultSelectionUntilExplicitSelection = false;
            _notifySelectionAfterNextReload = false;

            if (!_securitySelectionDispatcher.Dispatch(
                    this,
                    initialSecurity,
                    SecuritySelectionScopeKind.DataGrid,
                    SecuritySelectionSource.Initial))
            {
                LogSelectionDebug($"Initial selection not handled by any host, security={DescribeSecurity(initialSecurity)}");
            }
        }

        /// <summary>
        /// If the remembered security is missing from the new rows, the list is deselected but
        /// _lastSelectedSecurity is kept, so a later reload can still find it.
        /// </summary>
        private bool TryRestoreSelectionAfterReload()
        {
            if (_lastSelectedSecurity is null || Security.IsNullOrBad(_lastSelectedSecurity))
            {
                return false;
            }

            if (_dataController.TryGetSecurityIndex(_lastSelectedSecurity, out var index))
            {
                var notifySelectionChanged = _notifySelectionAfterNextReload;
                _notifySelectionAfterNextReload = false;
                _suppressDefaultSelectionUntilExplicitSelection = false;
                _listView.SetSelectedIndex(index, notifySelectionChanged);
                return true;
            }

            _listView.SetSelectedIndex(-1, notifySelectionChanged: false);
            _notifySelectionAfterNextReload = false;
            return false;
        }

        /// <summary>
        /// Picks a message by status; the raw error text is appended on a new line only for
        /// QueryFailed and DataCorrupted.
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
                WatchListQueryStatus.AccountUnavailable => "当前账号不可用，无法加载自选。",
                WatchListQueryStatus.QueryFailed => "自选加载失败，请稍后重试。",
                WatchListQueryStatus.DataCorrupted => "自选数据异常，请稍后重试。",
                _ => "自选加载失败。"
            };

            if (!string.IsNullOrWhiteSpace(result.ErrorMessage)
                && result.Status is WatchListQueryStatus.QueryFailed or WatchListQueryStatus.DataCorrupted)
            {
                _statusText.Text = _statusText.Text + Environment.NewLine + result.ErrorMessage;
            }

            _statusHost.IsVisible = true;
        }

        /// <summary>
        /// Handles a global market-initial only when the UI is ready and the loaded rows include
        /// that main market.
        /// </summary>
        protected override bool ShouldHandleGlobalMarketInitial(string market)
        {
            return IsUIStatusReady() && _dataController.ContainsMainMarket(market);
        }

        /// <summary>
        /// Syncs the shared provider to this widget's keys first, so the settings window opens
        /// showing them.
        /// </summary>
        private void ShowFieldSettings(Control anchor)
        {
            try
            {
                if (FieldConfigProviders.LeftList is LeftListFieldConfigProvider leftListProvider)
                {
                    leftListProvider.SyncCurrentKeys(_selectedFieldKeys);
                }

                var window = new SecurityListFieldSettingsWindow(FieldConfigProviders.All, 10);
                window.ShowDetachedModeless(anchor);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] ShowFieldSettings failed: {ex}");
            }
        }

        /// <summary>
        /// Does nothing when the normalized keys equal the current ones, ignoring case. Saving to
        /// the shared provider and raising WidgetConfigChanged happen only when notifyConfigChanged
        /// is set, and restores pass false. The layout is forced because the slot set changes even
        /// at the same width.
        /// </summary>
        private void ApplyFieldSelection(IReadOnlyList<string> keys, bool notifyConfigChanged)
        {
            var normalizedKeys = NormalizeFieldKeys(keys);
            if (_selectedFieldKeys.SequenceEqual(normalizedKeys, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            _selectedFieldKeys = normalizedKeys;
            if (notifyConfigChanged)
            {
                FieldConfigProviders.LeftList.Save(_selectedFieldKeys);
            }

            ApplyColumnLayout(force: true);
            _listView.NotifyVisibleRange();
            if (notifyConfigChanged)
            {
                NotifyWidgetConfigChanged();
            }
        }

        private void NotifyWidgetConfigChanged() => WidgetConfigChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Keeps known keys in the given order with the catalog's spelling and drops unknown and
        /// duplicate keys. It then appends every catalog key not yet present, in catalog order. For
        /// example, ["amount", "Rise", "rise", "x"] gives Amount, Rise, then the other eight
        /// catalog keys. The result therefore lists each catalog column exactly once.
        /// </summary>
        private static List<string> NormalizeFieldKeys(IReadOnlyList<string> keys)
        {
            var normalized = new List<string>();
            foreach (var key in keys ?? Array.Empty<string>())
            {
                if (FieldCatalogByKey.ContainsKey(key)
                    && !normalized.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    normalized.Add(FieldCatalogByKey[key].Key);
                }
            }

            foreach (var definition in FieldCatalog)
            {
                if (!normalized.Contains(definition.Key, StringComparer.OrdinalIgnoreCase))
                {
                    normalized.Add(definition.Key);
                }
            }

            return normalized.Count == 0 ? new List<string>(DefaultFieldKeys) : normalized;
        }

        /// <summary>
        /// Maps keys to definitions in selection order, skipping keys not in the catalog.
        /// </summary>
        private IReadOnlyList<SecurityListFieldDefinition> ResolveSelectedFieldDefinitions()
        {
            return _selectedFieldKeys
                .Select(key => FieldCatalogByKey.TryGetValue(key, out var definition) ? definition : null)
                .Where(definition => definition != null)
                .Cast<SecurityListFieldDefinition>()
                .ToArray();
        }

        /// <summary>
        /// Only one window exists at a time, and a second request activates it. The view receives
        /// cloned nodes, not the selector bar's items. Save applies the snapshot and closes;
        /// closing by any route clears the field. The window opens as a dialog of the owning window
        /// when there is one.
        /// </summary>
        private void OpenManageEntriesWindow()
        {
            EnsureManagedEntriesLoaded();

            if (_manageEntriesWindow is not null)
            {
                _manageEntriesWindow.Activate();
                return;
            }

            var managementView = new ListManagementView
            {
                AvailableItemsSource = new System.Collections.ObjectModel.ObservableCollection<ListItemNode>(
                    _selectorBar.CreateManagedAvailableItems().Select(CloneNode)),
                DisplayedItemsSource = new System.Collections.ObjectModel.ObservableCollection<ListItemNode>(
                    _selectorBar.CreateManagedDisplayedItems().Select(CloneNode))
            };

            var window = new GalvaRiaWindow(
                title: "选择常驻展示合约",
                content: managementView,
                width: 400,
                height: 396,
                resizable: false,
                closeMode: GalvaRiaWindowCloseMode.Hide,
                showInTaskbar: false,
                dragMoveEnabled: true)
            {
                MinWidth = 400,
                MinHeight = 396,
                ShowMinimizeButton = false,
                ShowMaximizeButton = false,
                TitleAlignment = GalvaRiaWindowTitleAlignment.Left,
                TitleBarBottomBorderThickness = 0
            };
            window.SetWindowBackgroundKey("Brush.SurfaceTertiary");

            managementView.SaveRequested += (_, e) =>
            {
                ApplyManagedEntriesSnapshot(e.Snapshot);
                window.Close();
            };
            managementView.CancelRequested += (_, _) => window.Close();

            window.Closed += (_, _) => _manageEntriesWindow = null;
            _manageEntriesWindow = window;

            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                window.ShowDialog(owner);
            }
            else
            {
                window.Show();
            }
        }

        /// <summary>
        /// Keeps only keys that parse to a manageable source, sets them on the selector bar and
        /// persists them. A config notification and reload follow only if the selector bar's
        /// current source changed as a result.
        /// </summary>
        private void ApplyManagedEntriesSnapshot(ListManagementSnapshot snapshot)
        {
            var previousSource = _selectorBar.CurrentSource;
            var displayed = snapshot.DisplayedItems
                .Select(item => TryParseManagedSource(item.Key))
                .Where(source => source.HasValue)
                .Select(source => source!.Value)
                .ToList();

            _selectorBar.SetManagedSources(displayed);

            FutureSecurityListConfigManager.Instance.SavePinnedSources(
                displayed.Select(source => source.ToString()));

            if (_selectorBar.CurrentSource != previousSource)
            {
                NotifyWidgetConfigChanged();
                TriggerReload();
            }
        }

        /// <summary>
        /// An empty or wholly invalid persisted list leaves the selector bar's own entries in
        /// place.
        /// </summary>
        private void LoadPersistedManagedEntries()
        {
            var displayed = FutureSecurityListConfigManager.Instance.GetPinnedSources()
                .Select(TryParseManagedSource)
                .Where(source => source.HasValue)
                .Select(source => source!.Value)
                .ToList();

            if (displayed.Count == 0)
            {
                return;
            }

            _selectorBar.SetManagedSources(displayed);
        }

        /// <summary>
        /// Called before reloads, data-feed starts and the management window; the flag limits the
        /// read to once per widget.
        /// </summary>
        private void EnsureManagedEntriesLoaded()
        {
            if (_managedEntriesLoaded)
            {
                return;
            }

            LoadPersistedManagedEntries();
            _managedEntriesLoaded = true;
        }

        /// <summary>
        /// Parses case-sensitively and accepts only RecentlyViewed, FuturesWatchList and
        /// JalsavanWatchList. Other names, including AllMain and CzceNight, give null.
        /// </summary>
        private static WatchListSource? TryParseManagedSource(string key)
        {
            if (!Enum.TryParse<WatchListSource>(key, out var source))
            {
                return null;
            }

            if (source is WatchListSource.RecentlyViewed or
                WatchListSource.FuturesWatchList or
                WatchListSource.JalsavanWatchList)
            {
                return source;
            }

            return null;
        }

        private static void LogSelectionDebug(string message)
        {
            if (!LogHelper.Quote.EnableDebugLog)
            {
                return;
            }

            LogHelper.Quote.LogDebug("[FutureSecurityListWidget] " + message);
        }

        private static string DescribeSecurity(Security security) =>
            security is null || Security.IsNullOrBad(security)
                ? "<invalid>"
                : $"{security.Code}({security.Market})";

        private static ListItemNode CloneNode(ListItemNode item)
        {
            return new ListItemNode
            {
                Key = item.Key,
                Name = item.Name,
                IsDisplayed = item.IsDisplayed
            };
        }

        public string WidgetTypeKey => "SecurityList";

        /// <summary>
        /// State for AI callers: the current source, the column keys, and the attributes and source
        /// values TryApplyAIConfig accepts.
        /// </summary>
        public string GetAIStateJson()
        {
            var state = new
            {
                Widget = WidgetTypeKey,
                CurrentSource = _selectorBar.CurrentSource.ToString(),
                FieldKeys = _selectedFieldKeys.ToArray(),
                AISupportedAttributes = new[] { "source", "fields" },
                SupportedSourceValues = new[] { "AllMain", "CzceNight", "RecentlyViewed", "FuturesWatchList", "JalsavanWatchList" }
            };
            return JsonHelper.SerializeObjectByModel(state);
        }

        /// <summary>
        /// Source names parse ignoring case, and custom arbitrage is refused while its entry is
        /// hidden. A switch leaves external mode first, then sets the source and reloads. The
        /// fields value is split on commas, with entries trimmed and empties dropped; normalization
        /// removes unknown keys and appends missing catalog keys.
        /// </summary>
        public bool TryApplyAIConfig(string key, string value, out string message)
        {
            if (string.Equals(key, "source", StringComparison.OrdinalIgnoreCase))
            {
                if (!Enum.TryParse<WatchListSource>(value, ignoreCase: true, out var source))
                {
                    message = $"不支持的数据源 \"{value}\"，SecurityList 支持：AllMain/CzceNight/RecentlyViewed/FuturesWatchList/JalsavanWatchList";
                    return false;
                }

                if (source == WatchListSource.CustomArbitrage && !ArbitrageFeatureHelper.DiyArbitrageEntryVisible)
                {
                    message = "自定义套利入口当前已关闭。";
                    return false;
                }

                if (_isExternalSecuritySource)
                {
                    _isExternalSecuritySource = false;
                    _dataController.ClearExternalSecurities();
                }

                _selectorBar.CurrentSource = source;
                TriggerReload();
                message = $"合约列表已切换到 {source}";
                return true;
            }

            if (string.Equals(key, "fields", StringComparison.OrdinalIgnoreCase))
            {
                var fieldKeys = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                ApplyFieldSelection(fieldKeys, notifyConfigChanged: true);
                message = "列表字段已更新";
                return true;
            }

            message = $"不支持的配置项 \"{key}\"，SecurityList 当前支持：source, fields";
            return false;
        }

        /// <summary>
        /// Both external lists are saved through ToConfig, so block lists keep their block and
        /// other lists their security keys.
        /// </summary>
        public string CaptureWidgetConfigJson()
        {
            var config = new FutureSecurityListWidgetConfig
            {
                FieldKeys = _selectedFieldKeys.ToArray(),
                SelectedSource = _selectorBar.CurrentSource.ToString(),
                CurrentExternalSnapshot = _currentExternalList?.ToConfig(),
                PreviousExternalSnapshot = _previousExternalList?.ToConfig()
            };
            return JsonHelper.SerializeObjectByModel(config);
        }

        /// <summary>
        /// Order matters: fields first, then the external lists so RestorePersistedSelection can
        /// see them, then the selected source. Empty input or a failed parse falls back to the
        /// default columns without saving them.
        /// </summary>
        public void RestoreWidgetConfigJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                ApplyFieldSelection(DefaultFieldKeys, notifyConfigChanged: false);
                return;
            }

            try
            {
                var config = JsonHelper.DeserializeObjectByString<FutureSecurityListWidgetConfig>(json);
                ApplyFieldSelection(config?.FieldKeys ?? DefaultFieldKeys, notifyConfigChanged: false);
                RestorePersistedExternalBrowsingState(config);
                RestorePersistedSelection(config);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] RestoreWidgetConfigJson failed: {ex}");
                ApplyFieldSelection(DefaultFieldKeys, notifyConfigChanged: false);
            }
        }

        /// <summary>
        /// A missing current list promotes the saved previous list, and a previous list from the
        /// same source as the current one is dropped. External mode stays off here;
        /// RestorePersistedSelection turns it on only when the saved source was an external slot.
        /// </summary>
        private void RestorePersistedExternalBrowsingState(FutureSecurityListWidgetConfig config)
        {
            if (config == null)
            {
                return;
            }

            var currentSnapshot = ExternalSecurityListSnapshot.FromConfig(config.CurrentExternalSnapshot);
            var previousSnapshot = ExternalSecurityListSnapshot.FromConfig(config.PreviousExternalSnapshot);
            if (currentSnapshot == null)
            {
                if (previousSnapshot == null)
                {
                    return;
                }

                currentSnapshot = previousSnapshot;
                previousSnapshot = null;
            }

            if (previousSnapshot != null && ExternalSecurityListSnapshot.IsSameSource(currentSnapshot, previousSnapshot))
            {
                previousSnapshot = null;
            }

            _currentExternalList = currentSnapshot;
            _previousExternalList = previousSnapshot;
            _selectorBar.SetExternalSourceLabels(currentSnapshot.Title, previousSnapshot?.Title);
            _isExternalSecuritySource = false;
        }

        /// <summary>
        /// A saved AllMain or CzceNight reopens the matching external list if it was restored, and
        /// a pinnable source is selected directly. Anything else, including a missing or unparsable
        /// value, selects the selector bar's default.
        /// </summary>
        private void RestorePersistedSelection(FutureSecurityListWidgetConfig config)
        {
            if (config == null
                || string.IsNullOrWhiteSpace(config.SelectedSource)
                || !Enum.TryParse<WatchListSource>(config.SelectedSource, out var selectedSource))
            {
                _selectorBar.SelectDefaultManagedSource();
                return;
            }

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

            if (TryParseManagedSource(selectedSource.ToString()) != null)
            {
                _selectorBar.CurrentSource = selectedSource;
                return;
            }

            _selectorBar.SelectDefaultManagedSource();
        }

        /// <summary>
        /// Only records the snapshot and marks external mode; the load happens when StartDataFeed
        /// takes _pendingRestoredExternalSnapshot.
        /// </summary>
        private void RestoreExternalSelection(WatchListSource slot, ExternalSecurityListSnapshot snapshot)
        {
            _isExternalSecuritySource = true;
            _pendingRestoredExternalSnapshot = snapshot;
            _selectorBar.CurrentSource = slot;
        }

        /// <summary>
        /// A list with no valid securities is logged and ignored.
        /// </summary>
        public void SetExternalSecurities(IReadOnlyList<Security> securities, string title, Security selectedSecurity = null)
        {
            var snapshot = ExternalSecurityListSnapshot.Create(securities, title, selectedSecurity);
            if (snapshot.Securities.Count == 0)
            {
                LogHelper.Quote.LogError("[FutureSecurityListWidget] SetExternalSecurities ignored empty external source");
                return;
            }

            ApplyNewExternalSnapshot(snapshot);
        }

        /// <summary>
        /// Invalid blocks are logged and ignored. A valid block becomes a block-based snapshot
        /// whose rows the controller loads.
        /// </summary>
        public void SetExternalSecuritySource(Block block, string title, Security selectedSecurity = null)
        {
            if (!Block.IsGood(block))
            {
                LogHelper.Quote.LogError("[FutureSecurityListWidget] SetExternalSecuritySource ignored invalid block");
                return;
            }

            ApplyNewExternalSnapshot(ExternalSecurityListSnapshot.Create(block, title, selectedSecurity));
        }

        /// <summary>
        /// If the title matches a displayed managed source, the widget switches to that source and
        /// carries the requested selection into the next reload with notification. Otherwise the
        /// current list moves to the previous slot only when its source differs, and the new list
        /// becomes current under AllMain and is loaded. Pushing the same source twice keeps the
        /// older previous list.
        /// </summary>
        private void ApplyNewExternalSnapshot(ExternalSecurityListSnapshot snapshot)
        {
            if (_selectorBar.TryMatchDisplayedManagedSource(snapshot.Title, out var managedSource))
            {
                if (_isExternalSecuritySource)
                {
                    _isExternalSecuritySource = false;
                    _dataController.ClearExternalSecurities();
                }

                _selectorBar.CurrentSource = managedSource;
                NotifyWidgetConfigChanged();
                if (snapshot.SelectedSecurity != null && Security.IsGood(snapshot.SelectedSecurity))
                {
                    _lastSelectedSecurity = snapshot.SelectedSecurity;
                    _suppressDefaultSelectionUntilExplicitSelection = false;
                    _notifySelectionAfterNextReload = true;
                }
                TriggerReload();
                return;
            }

            if (_currentExternalList != null
                && !ExternalSecurityListSnapshot.IsSameSource(_currentExternalList, snapshot))
            {
                _previousExternalList = _currentExternalList;
            }

            _currentExternalList = snapshot;
            _isExternalSecuritySource = true;
            _selectorBar.SetExternalSourceLabels(snapshot.Title, _previousExternalList?.Title);
            _selectorBar.CurrentSource = WatchListSource.AllMain;
            NotifyWidgetConfigChanged();
            _ = ApplyExternalSnapshotAsync(snapshot);
        }

        /// <summary>
        /// Block lists load asynchronously through the controller; explicit lists are set
        /// synchronously. An exception becomes a QueryFailed result, so the overlay shows it. On
        /// success, the full resize runs before the requested security is queued for selection.
        /// </summary>
        private async Task ApplyExternalSnapshotAsync(ExternalSecurityListSnapshot snapshot)
        {
            WatchListQueryResult result;
            try
            {
                result = snapshot.SourceBlock != null
                    ? await _dataController.LoadExternalBlockSourceAsync(snapshot.SourceBlock, _selectorBar.ActiveFilters)
                    : _dataController.SetExternalSecurities(snapshot.Securities, _selectorBar.ActiveFilters);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[FutureSecurityListWidget] ApplyExternalSnapshotAsync failed: {ex}");
                result = WatchListQueryResult.Failure(WatchListQueryStatus.QueryFailed, "列表加载失败");
            }

            if (result.IsStale)
            {
                return;
            }

            UpdateLoadStatus(result);
            if (!result.IsSuccess)
            {
                return;
            }

            _statusText.Text = string.Empty;
            _statusHost.IsVisible = false;
            ApplyFullResize();
            QueueExternalSelection(snapshot.SelectedSecurity, notifySelectionChanged: true);
            _listView.NotifyVisibleRange();
        }

        /// <summary>
        /// A null or invalid security clears any pending external selection; any other security
        /// replaces the pending one and is tried at once.
        /// </summary>
        private void QueueExternalSelection(Security selectedSecurity, bool notifySelectionChanged)
        {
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

        /// <summary>
        /// If the rows lack the security, it stays pending only while the source is empty, so a
        /// later window-state update can retry; a non-empty source without it drops the request.
        /// After a hit, further attempts skip notification, and one Render-priority post selects it
        /// once more and then clears it.
        /// </summary>
        private void TryApplyPendingExternalSelection()
        {
            var selectedSecurity = _pendingExternalSelectedSecurity;
            if (selectedSecurity == null || Security.IsNullOrBad(selectedSecurity))
            {
                return;
            }

            if (!TrySelectSecurityInCurrentSource(selectedSecurity, _pendingExternalSelectionShouldNotify))
            {
                if (_dataController.ViewModel.SourceCount > 0)
                {
                    _pendingExternalSelectedSecurity = null;
                    _pendingExternalSelectionShouldNotify = false;
                }
                return;
            }

            _pendingExternalSelectionShouldNotify = false;
            if (_externalSelectionFinalizeScheduled)
            {
                return;
            }

            _externalSelectionFinalizeScheduled = true;
            Dispatcher.UIThread.Post(() =>
            {
                _externalSelectionFinalizeScheduled = false;
                if (_pendingExternalSelectedSecurity != null && !Security.IsNullOrBad(_pendingExternalSelectedSecurity))
                {
                    TrySelectSecurityInCurrentSource(_pendingExternalSelectedSecurity, false);
                }
                _pendingExternalSelectedSecurity = null;
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Selects the row, scrolls to it, refreshes the range and remembers the security. Returns
        /// false, changing nothing, when the security is not in the current rows.
        /// </summary>
        private bool TrySelectSecurityInCurrentSource(Security security, bool notifySelectionChanged)
        {
            if (!_dataController.TryGetSecurityIndex(security, out var index))
            {
                return false;
            }

            _listView.SetSelectedIndex(index, notifySelectionChanged);
            _lastSelectedSecurity = security;
            _suppressDefaultSelectionUntilExplicitSelection = false;
            _listView.ScrollIntoView(index);
            _listView.NotifyVisibleRange();
            return true;
        }

        /// <summary>
        /// Does nothing unless an external list is shown. Otherwise it drops both external slots
        /// and every pending external selection, clears the labels, and reloads the managed source.
        /// </summary>
        public void ClearExternalSecurities()
        {
            if (!_isExternalSecuritySource)
            {
                return;
            }

            _isExternalSecuritySource = false;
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
    }
}
