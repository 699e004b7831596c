/*
 * Hosts an options T-quote board in which each expiry month gets a panel with call and put grids
 * on either side of a fixed middle column. The constructor builds the visual tree: a summary bar
 * and shared column headers docked at the top, two horizontal scroll bars docked at the bottom,
 * and a vertical scroll area with a sticky section header; an empty-state hint sits over all of
 * it. Attaching to the visual tree subscribes to field-configuration and rise-type events, and
 * detaching unsubscribes and bumps version counters. Debounced async refreshes capture those
 * counters and abandon their work once a newer request or load has moved them on. The horizontal
 * scroll bars stay transparent until the pointer enters or a drag starts.
 */
using GalvaRia.Business.Options;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Widgets.FieldSettings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.OptionT
{
    public sealed partial class OptionTBoard : UserControl
    {
        /// <summary>
        /// Setting the value it already holds does nothing; any new value is stored and then pushed
        /// to the month panels through ApplyRowDoubleClickBehaviorToPanels.
        /// </summary>
        public GalvaRia.Interface.Selection.GridRowActivateBehavior RowDoubleClickBehavior
        {
            get => _rowDoubleClickBehavior;
            set
            {
                if (_rowDoubleClickBehavior == value) { return; }
                _rowDoubleClickBehavior = value;
                ApplyRowDoubleClickBehaviorToPanels();
            }
        }

        /// <summary>
        /// Starts from four fixed underlying fields, then appends whatever the rise/fall resolver
        /// reports for the current display mode, in the order it reports them.
        /// </summary>
        private static List<QuoteField> BuildUnderlyingFields()
        {
            var fields = new List<QuoteField>
            {
                QuoteFields.latest,
                QuoteFields.prev_close,
                QuoteFields.pre_settlement,
                QuoteFields.open
            };

            // The Contains check keeps each field once: if the resolver reports prev_close, the
            // list stays at its first position and is not duplicated, so callers never request the
            // same field twice.
            RiseFallReferenceResolver.AppendRiseFallModeDisplayFields(field =>
            {
                if (!fields.Contains(field))
                {
                    fields.Add(field);
                }
            });

            return fields;
        }

        public const string AllMonthsLabel = "所有月份";
        public const string MainMonthLabel = "主力";
        public const string MainMonthBadgeText = "主";
        public const string SerialMonthText = "系列";
        public const string SerialMonthBadgeText = "系";
        public const string SerialMonthSuffix = " 系列";
        public const int TemporaryOptionLeftDays = 10;

        private IDisposable? _riseTypeSubscription;
        private const double UnderlyingPriceEpsilon = 1e-9;
        private const int ToolbarRefreshDebounceMs = 80;
        /// <summary>
        /// A header refresh waits this long before running; another request inside the window bumps
        /// _headerRefreshVersion, and the earlier request exits at its version check.
        /// </summary>
        private const int HeaderRefreshDebounceMs = 120;
        private const string CommodityFuturesMarketInitial = "CM";
        private const string FinancialFuturesMarketInitial = "FI";
        private const double HorizontalPinnedTolerance = 0.5;
        private const double MiddleColumnWidth = 80.0;

        private readonly StackPanel _monthsHost;
        private readonly ScrollViewer _scroll;
        private readonly GalvaRiaEmptyStatePanel _emptyHint;
        private readonly List<ExpiryGroup> _groups;
        private readonly List<MonthGroupPanel> _monthPanels;
        /// <summary>
        /// Quote values keyed first by security and then by field; a field's value may be null.
        /// </summary>
        private readonly Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object?>> _dataCache;
        private readonly Dictionary<GalvaRia.Model.Security, OptionChainContext> _chainContextBySecurity;
        private readonly Dictionary<ExpiryGroup, double> _lastUnderlyingPriceByGroup;
        private readonly Dictionary<ExpiryGroup, UnderlyingQuoteSnapshot> _lastUnderlyingQuoteByGroup;
        private readonly Dictionary<ExpiryGroup, MonthGroupPanel> _monthPanelByGroup;
        private readonly Dictionary<Control, ExpiryGroup> _temporaryPlaceholderGroups;
        private readonly HashSet<ExpiryGroup> _underlyingSubscribedGroups;
        private const string UnderlyingFeedKeyPrefix = "option-t:underlying";
        private readonly GalvaRia.Business.Layout.WidgetFeedScope _underlyingFeedScope;
        private readonly object _underlyingQuoteCacheLock;
        private Dictionary<string, string> _codeDbExpiryMap;
        private List<string> _cachedMonthList;
        private Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object?>>? _temporaryInitialRows;
        private GalvaRia.ServiceBase.SecurityData.OptionKind _currentKind;
        private string _selectedExpiry;
        private string? _pendingSelectedExpiryRestore;
        private string _mainMonthExpiry;
        private double _underlyingPrice;
        private string _underlyingCode;
        private string _underlyingName;
        /// <summary>
        /// Async work copies this value when it starts and compares it again later; a mismatch
        /// means the board has moved on, and that work is dropped.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Incremented on every rise-type change and handed to RestartUnderlyingQuoteAsync together
        /// with the load version at that moment.
        /// </summary>
        private int _underlyingQuoteRestartVersion;
        private bool _isTemporaryMode;
        private DateTime _temporaryTradeDate;
        private bool _suppressTemporaryBuildVisual;
        private bool _suppressTemporarySelectionPublish;
        private GalvaRia.Interface.Selection.GridRowActivateBehavior _rowDoubleClickBehavior;

        private DateTime _temporarySourceCacheUtc;
        private Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object?>>? _temporarySourceRowsCache;
        private List<GalvaRia.ServiceBase.SecurityData.OptionKind>? _temporaryOptionKindsCache;
        private readonly object _temporaryCacheLock;
        private const int TemporarySourceFetchCap = -1;
        private readonly Dictionary<GalvaRia.Model.Security, GalvaRia.Model.Security> _temporaryTargetCache;
        private int _visibleDataRefreshVersion;
        /// <summary>
        /// These two counters are also incremented on detach, so a debounced request already in
        /// flight finds its version stale and returns without touching the UI.
        /// </summary>
        private int _topFilterRequestVersion;
        private int _headerRefreshVersion;
        /// <summary>
        /// Guards subscribe and unsubscribe so each happens at most once per attach and detach
        /// cycle, and the event handlers are never added twice.
        /// </summary>
        private bool _optionFieldsSubscribed;
        private bool _isInteractiveResizeActive;
        /// <summary>
        /// Declared with null! but set to Security.BadSecurity in the constructor, so the field is
        /// never null in practice.
        /// </summary>
        private GalvaRia.Model.Security _externalFocusSecurity = null!;
        private const double TemporaryDeferredViewportBufferFactor = 0.15;
        private const int TemporaryDeferredInitialFallbackCount = 8;
        private const int TemporaryDeferredMaxHydratePerFlush = 8;
        private const int InitialSnapshotPairWindow = 48;

        private const double HorizontalScrollHiddenOpacity = 0.0;
        private const double HorizontalScrollVisibleOpacity = 1.0;

        private readonly ScrollBar _callHScrollBar;
        private readonly ScrollBar _putHScrollBar;
        private readonly Grid _horizontalScrollHost;
        private bool _hScrollSyncing;
        private bool _isHorizontalScrollDragging;
        private bool _pendingInitialHorizontalSync;
        private bool _pendingInitialReferenceCenter;

        private int _lastHorizontalTotalWidth = -1;
        private double _lastHorizontalViewportWidth = -1;
        private double _lastHorizontalMax = -1;

        private readonly OptionPcrSummaryBar _summaryBar;
        private bool _hideCallSide;
        private bool _hidePutSide;

        private readonly GalvaRia.Widgets.SecurityPaintGrid.CallOptionTGridWidget _sharedCallHeader;
        private readonly GalvaRia.Widgets.SecurityPaintGrid.PutOptionTGridWidget _sharedPutHeader;
        private readonly OptionMiddlePanel _sharedMiddleHeader;
        private readonly Grid _sharedColumnHeaderHost;
        private readonly StickySectionHeader _stickySectionHeader;
        private bool _columnWidthSyncing;

        private OptionMoneynessFilter _moneynessFilter;
        /// <summary>
        /// Uses the BadSecurity sentinel instead of null to mean "nothing selected".
        /// </summary>
        private GalvaRia.Model.Security _selectedSecurity = GalvaRia.Model.Security.BadSecurity;
        private bool _autoSelectOnLoad = true;
        private bool _publishInitialSelectionAfterNavigation;
        private bool _initialAutoSelectionPending;
        private bool _applyingGlobalSelection;
        /// <summary>
        /// Resolved from the service locator once, when the board is constructed.
        /// </summary>
        private readonly GalvaRia.Interface.Selection.ISecuritySelectionDispatcher _securitySelectionDispatcher =
            GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.Interface.Selection.ISecuritySelectionDispatcher>();
        private MonthGroupPanel? _selectedPanel;
        private OptionTopFilter _topFilter = OptionTopFilter.None;
        private int _atmWindow = int.MaxValue;

        /// <summary>
        /// Maps straight onto the summary bar's IsVisible; the constructor sets it to true.
        /// </summary>
        public bool ShowSummaryBar
        {
            get => _summaryBar.IsVisible;
            set => _summaryBar.IsVisible = value;
        }

        public GalvaRia.Model.Security SelectedSecurity => _selectedSecurity;

        public bool AutoSelectOnLoad
        {
            get => _autoSelectOnLoad;
            set => _autoSelectOnLoad = value;
        }

        public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;
        public event Action<GalvaRia.Model.Security>? InitialSecuritySelectionReady;

        /// <summary>
        /// Builds every child control, wires the events, and assembles the layout; none of these
        /// steps depend on data being loaded.
        /// </summary>
        public OptionTBoard()
        {
            _underlyingFeedScope = new GalvaRia.Business.Layout.WidgetFeedScope(this);

            _monthsHost = new StackPanel
            {
                Orientation = Orientation.Vertical
            };
            // Horizontal scrolling is disabled here; sideways movement of the call and put grids
            // goes through the two separate scroll bars at the bottom.
            _scroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = _monthsHost
            };
            _emptyHint = new GalvaRiaEmptyStatePanel
            {
                IsVisible = false
            };
            _groups = new List<ExpiryGroup>();
            _monthPanels = new List<MonthGroupPanel>();
            _dataCache = new Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object?>>();
            _chainContextBySecurity = new Dictionary<GalvaRia.Model.Security, OptionChainContext>();
            _lastUnderlyingPriceByGroup = new Dictionary<ExpiryGroup, double>();
            _lastUnderlyingQuoteByGroup = new Dictionary<ExpiryGroup, UnderlyingQuoteSnapshot>();
            _monthPanelByGroup = new Dictionary<ExpiryGroup, MonthGroupPanel>();
            _temporaryPlaceholderGroups = new Dictionary<Control, ExpiryGroup>();
            _underlyingSubscribedGroups = new HashSet<ExpiryGroup>();
            _underlyingQuoteCacheLock = new object();
            _codeDbExpiryMap = new Dictionary<string, string>();
            _cachedMonthList = new List<string>();
            _selectedExpiry = MainMonthLabel;
            _pendingSelectedExpiryRestore = string.Empty;
            _mainMonthExpiry = string.Empty;
            _underlyingCode = string.Empty;
            _underlyingName = string.Empty;
            _temporaryTradeDate = DateTime.Today;
            _temporarySourceCacheUtc = DateTime.MinValue;
            _temporaryCacheLock = new object();
            _temporaryTargetCache = new Dictionary<GalvaRia.Model.Security, GalvaRia.Model.Security>();
            _externalFocusSecurity = GalvaRia.Model.Security.BadSecurity;

            // Both bars share the same settings and start at opacity 0 while staying Visible, so
            // they keep their layout space and only fade in when hover or drag logic raises the
            // opacity.
            _callHScrollBar = new ScrollBar
            {
                Orientation = Orientation.Horizontal,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                SmallChange = 30,
                LargeChange = 200,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = ScrollBarVisibility.Visible,
                AllowAutoHide = false,
                Opacity = HorizontalScrollHiddenOpacity
            };
            _putHScrollBar = new ScrollBar
            {
                Orientation = Orientation.Horizontal,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                SmallChange = 30,
                LargeChange = 200,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = ScrollBarVisibility.Visible,
                AllowAutoHide = false,
                Opacity = HorizontalScrollHiddenOpacity
            };
            _horizontalScrollHost = new Grid();
            _lastHorizontalTotalWidth = -1;
            _lastHorizontalViewportWidth = -1;
            _lastHorizontalMax = -1;

            _summaryBar = new OptionPcrSummaryBar();

            _sharedCallHeader = new GalvaRia.Widgets.SecurityPaintGrid.CallOptionTGridWidget();
            _sharedPutHeader = new GalvaRia.Widgets.SecurityPaintGrid.PutOptionTGridWidget();
            _sharedMiddleHeader = new OptionMiddlePanel();
            // The "*, 80, *" layout puts calls on the left, an 80-pixel middle column (matching
            // MiddleColumnWidth) in the centre, and puts on the right.
            _sharedColumnHeaderHost = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*, 80, *")
            };
            _stickySectionHeader = new StickySectionHeader();

            // Uses the same three-column layout as the header host, so each scroll bar sits
            // directly under its own side of the grid.
            _horizontalScrollHost.ColumnDefinitions = new ColumnDefinitions("*, 80, *");
            _horizontalScrollHost.Height = 18;
            _horizontalScrollHost.Background = Brushes.Transparent;
            // Whenever the host resizes, the columns are recomputed so the two star columns stay
            // symmetric around the middle.
            _horizontalScrollHost.SizeChanged += (_, _) => ApplySymmetricHorizontalColumns(_horizontalScrollHost);

            Grid.SetColumn(_callHScrollBar, 0);
            Grid.SetColumn(_putHScrollBar, 2);

            _horizontalScrollHost.Children.Add(_callHScrollBar);
            _horizontalScrollHost.Children.Add(_putHScrollBar);

            // The shared header row starts hidden.
            _sharedColumnHeaderHost.IsVisible = false;

            // Matches the middle header's height to the call grid header's height so the three
            // headers line up in one row.
            _sharedMiddleHeader.SetGridHeaderHeight(_sharedCallHeader.GridHeaderHeight);
            Grid.SetColumn(_sharedCallHeader, 0);
            Grid.SetColumn(_sharedMiddleHeader, 1);
            Grid.SetColumn(_sharedPutHeader, 2);
            _sharedColumnHeaderHost.Children.Add(_sharedCallHeader);
            _sharedColumnHeaderHost.Children.Add(_sharedMiddleHeader);
            _sharedColumnHeaderHost.Children.Add(_sharedPutHeader);

            _sharedColumnHeaderHost.SizeChanged += (_, _) =>
                ApplySymmetricHorizontalColumns(_sharedColumnHeaderHost);

            RefreshSharedColumnHeaders();

            // The scroll viewer and the sticky header share a single grid cell, so the sticky
            // header draws over the top of the scrolling content.
            var scrollHost = new Grid();
            scrollHost.Children.Add(_scroll);
            scrollHost.Children.Add(_stickySectionHeader);

            // The dock order matters: summary bar first and column headers below it at the top,
            // scroll bars at the bottom, and scrollHost is added last so LastChildFill gives it
            // the remaining space.
            var host = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(_summaryBar, Dock.Top);
            DockPanel.SetDock(_sharedColumnHeaderHost, Dock.Top);
            DockPanel.SetDock(_horizontalScrollHost, Dock.Bottom);
            host.Children.Add(_summaryBar);
            host.Children.Add(_sharedColumnHeaderHost);
            host.Children.Add(_horizontalScrollHost);
            host.Children.Add(scrollHost);

            // The empty hint shares the root cell with the whole layout and overlays it when it is
            // made visible.
            var rootHost = new Grid();
            rootHost.Children.Add(host);
            rootHost.Children.Add(_emptyHint);

            Content = rootHost;

            _callHScrollBar.PropertyChanged += OnCallHScrollChanged;
            _putHScrollBar.PropertyChanged += OnPutHScrollChanged;
            // Each vertical scroll first hydrates any deferred panels that have come into the
            // viewport, then updates the sticky header to match the new position.
            _scroll.ScrollChanged += (_, _) =>
            {
                FlushTemporaryDeferredPanelsInViewport("scroll");
                UpdateStickyHeader();
            };
            _sharedCallHeader.ColumnWidthChanged += OnAnyCallColumnWidthChanged;
            _sharedPutHeader.ColumnWidthChanged += OnAnyPutColumnWidthChanged;

            // The sort direction goes to every month panel, visible or not, so panels expanded
            // later already use it; afterwards the first visible reference row is re-centred.
            _sharedMiddleHeader.StrikeSortDirectionChanged += ascending =>
            {
                foreach (var panel in _monthPanels)
                {
                    panel.SetStrikeSortAscending(ascending);
                }
                CenterFirstVisibleReferenceRowAsync();
            };

            ShowSummaryBar = true;
            SyncExpandedStateAcrossBars();
            // Tunnel routing lets the board see the wheel event before its children; events
            // already marked handled are ignored.
            this.AddHandler(PointerWheelChangedEvent, OnBoardPointerWheel, RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        /// <summary>
        /// On re-attach, an active top filter is rescheduled when panels exist, because the detach
        /// bumped _topFilterRequestVersion and so discarded any pending filter refresh.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            SubscribeOptionFieldChanges();

            if (_topFilter != OptionTopFilter.None && _monthPanels.Count > 0)
            {
                ScheduleTopFilterRefresh();
            }
        }

        /// <summary>
        /// Unsubscribes first, then bumps the top-filter and header versions so pending debounced
        /// work exits at its next check.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            UnsubscribeOptionFieldChanges();
            Interlocked.Increment(ref _topFilterRequestVersion);
            Interlocked.Increment(ref _headerRefreshVersion);
            base.OnDetachedFromVisualTree(e);
        }

        private void SubscribeOptionFieldChanges()
        {
            if (_optionFieldsSubscribed)
            {
                return;
            }

            FieldConfigProviders.OptionT.CurrentKeysChanged += OnOptionFieldsChanged;
            // The returned subscription is kept so the unsubscribe step can dispose it.
            _riseTypeSubscription = GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnRiseTypeChanged());
            _optionFieldsSubscribed = true;
        }

        private void UnsubscribeOptionFieldChanges()
        {
            if (!_optionFieldsSubscribed)
            {
                return;
            }

            FieldConfigProviders.OptionT.CurrentKeysChanged -= OnOptionFieldsChanged;
            _riseTypeSubscription?.Dispose();
            _riseTypeSubscription = null;
            _optionFieldsSubscribed = false;
        }

        private void OnOptionFieldsChanged(IReadOnlyList<string> keys)
        {
            ScheduleOptionHeaderRefresh(keys);
        }

        /// <summary>
        /// Captures the current load version and a fresh restart version and fires the restart
        /// without awaiting it; a later rise-type change produces a higher restart version.
        /// </summary>
        private void OnRiseTypeChanged()
        {
            int expectedLoadVersion = _loadVersion;
            int restartVersion = Interlocked.Increment(ref _underlyingQuoteRestartVersion);
            _ = RestartUnderlyingQuoteAsync(expectedLoadVersion, restartVersion);
        }

        /// <summary>
        /// Copies the keys with ToList so changes to the caller's list during the debounce delay
        /// cannot alter this request.
        /// </summary>
        private void ScheduleOptionHeaderRefresh(IReadOnlyList<string>? keys = null)
        {
            int requestVersion = Interlocked.Increment(ref _headerRefreshVersion);
            int loadVersion = _loadVersion;
            IReadOnlyList<string>? copiedKeys = keys != null
                ? keys.ToList()
                : null;
            _ = RefreshOptionHeaderAfterConfigChangeAsync(requestVersion, loadVersion, copiedKeys);
        }

        /// <summary>
        /// Waits out the debounce, then checks both versions again after each await before the next
        /// UI step. Empty resolved fields abort the refresh; otherwise it refreshes the shared
        /// headers and then the visible panels in parallel. It finishes by reapplying the
        /// horizontal offsets, and any exception is logged because callers do not await this task.
        /// </summary>
        private async Task RefreshOptionHeaderAfterConfigChangeAsync(
            int requestVersion,
            int loadVersion,
            IReadOnlyList<string>? headerKeys)
        {
            try
            {
                await Task.Delay(HeaderRefreshDebounceMs);

                // Example: two config changes 50 ms apart yield request versions 1 and 2; the
                // first wakes at 120 ms, reads 2, and returns, so only the second refresh runs.
                if (requestVersion != Volatile.Read(ref _headerRefreshVersion) ||
                    loadVersion != _loadVersion)
                {
                    return;
                }

                var headerFields = ResolveOptionTHeaderFields(headerKeys);

                if (headerFields.Count == 0)
                {
                    return;
                }

                RefreshSharedColumnHeaders(headerFields);

                if (requestVersion != Volatile.Read(ref _headerRefreshVersion) ||
                    loadVersion != _loadVersion)
                {
                    return;
                }

                // Only visible panels get the new fields and reload their data here; hidden panels
                // are left as they are.
                var visiblePanels = _monthPanels
                    .Where(panel => panel.IsVisible)
                    .ToList();

                if (visiblePanels.Count > 0)
                {
                    await Task.WhenAll(visiblePanels.Select(panel =>
                        panel.ApplyHeaderFieldsAsync(headerFields, refreshData: true)));
                }

                if (requestVersion != Volatile.Read(ref _headerRefreshVersion) ||
                    loadVersion != _loadVersion)
                {
                    return;
                }

                // The new columns can change the panels' widths, so the current scroll bar values
                // are pushed back to the visible panels; the int cast truncates, for example 123.7
                // becomes 123.
                ApplyHorizontalOffsetsToVisiblePanels((int)_callHScrollBar.Value,
                                                      (int)_putHScrollBar.Value);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTBoard] header refresh after config change failed: {ex}");
            }
        }

        /// <summary>
        /// Only sets the flag; any code that behaves differently during a resize reads it
        /// elsewhere.
        /// </summary>
        public void BeginInteractiveResize()
        {
            _isInteractiveResizeActive = true;
        }

        /// <summary>
        /// Calling End without a matching Begin has no effect.
        /// </summary>
        public void EndInteractiveResize()
        {
            if (!_isInteractiveResizeActive)
            {
                return;
            }

            _isInteractiveResizeActive = false;
        }

        /// <summary>两端滚动条悬停/拖动时同步三态样式。</summary>
        private void SyncExpandedStateAcrossBars()
        {
            // These handlers are attached once from the constructor; entering the board, the host
            // or either bar shows both bars, and leaving any of them hides both only when nothing
            // else still keeps them visible.
            PointerEntered += (_, _) => SetBothHorizontalScrollVisible(true);
            PointerExited += (_, _) => SetBothHorizontalScrollVisible(ShouldKeepHorizontalScrollVisible());

            _horizontalScrollHost.PointerEntered += (_, _) => SetBothHorizontalScrollVisible(true);
            _horizontalScrollHost.PointerExited += (_, _) => SetBothHorizontalScrollVisible(ShouldKeepHorizontalScrollVisible());

            _callHScrollBar.PointerEntered += (_, _) => SetBothHorizontalScrollVisible(true);
            _callHScrollBar.PointerExited += (_, _) => SetBothHorizontalScrollVisible(ShouldKeepHorizontalScrollVisible());
            // Pressing either bar marks a drag and expands both bars, so dragging one side styles
            // the two sides alike.
            _callHScrollBar.PointerPressed += (_, _) => { _isHorizontalScrollDragging = true; SetBothHorizontalScrollVisible(true); SetBothExpanded(true); };
            // The drag flag is cleared before ShouldKeepHorizontalScrollVisible runs, so the
            // finished drag no longer holds the bars visible; only the pointer position decides.
            _callHScrollBar.PointerReleased += (_, _) => { _isHorizontalScrollDragging = false; SetBothExpanded(false); SetBothHorizontalScrollVisible(ShouldKeepHorizontalScrollVisible()); };

            _putHScrollBar.PointerEntered += (_, _) => SetBothHorizontalScrollVisible(true);
            _putHScrollBar.PointerExited += (_, _) => SetBothHorizontalScrollVisible(ShouldKeepHorizontalScrollVisible());
            _putHScrollBar.PointerPressed += (_, _) => { _isHorizontalScrollDragging = true; SetBothHorizontalScrollVisible(true); SetBothExpanded(true); };
            _putHScrollBar.PointerReleased += (_, _) => { _isHorizontalScrollDragging = false; SetBothExpanded(false); SetBothHorizontalScrollVisible(ShouldKeepHorizontalScrollVisible()); };

            // The bars start collapsed and transparent.
            SetBothExpanded(false);
            SetBothHorizontalScrollVisible(false);
        }

        /// <summary>
        /// Returns true while a drag is in progress or while the pointer is over the board, the bar
        /// host, or either bar.
        /// </summary>
        private bool ShouldKeepHorizontalScrollVisible()
        {
            return _isHorizontalScrollDragging ||
                   IsPointerOver ||
                   _horizontalScrollHost.IsPointerOver ||
                   _callHScrollBar.IsPointerOver ||
                   _putHScrollBar.IsPointerOver;
        }

        private void SetBothExpanded(bool expanded)
        {
            ApplyExpandedClass(_callHScrollBar, expanded);
            ApplyExpandedClass(_putHScrollBar, expanded);
        }

        private void SetBothHorizontalScrollVisible(bool visible)
        {
            ApplyHorizontalScrollVisible(_callHScrollBar, visible);
            ApplyHorizontalScrollVisible(_putHScrollBar, visible);
        }

        /// <summary>
        /// The class is added or removed only when its current state differs, so "expanded" never
        /// appears twice and an unchanged state causes no class change.
        /// </summary>
        private static void ApplyExpandedClass(ScrollBar bar, bool expanded)
        {
            var has = bar.Classes.Contains("expanded");
            if (expanded && !has)
            {
                bar.Classes.Add("expanded");
            }
            else if (!expanded && has)
            {
                bar.Classes.Remove("expanded");
            }
        }

        /// <summary>
        /// Changes opacity only; the bar keeps its size and place in the layout whether it is shown
        /// or hidden.
        /// </summary>
        private static void ApplyHorizontalScrollVisible(ScrollBar bar, bool visible)
        {
            bar.Opacity = visible
                ? HorizontalScrollVisibleOpacity
                : HorizontalScrollHiddenOpacity;
        }

        private void OnBoardPointerWheel(object? sender, PointerWheelEventArgs e)
        {
            // Only the call scroll bar is passed to the wheel helper; that helper decides whether
            // the event is a horizontal wheel and whether to handle it.
            HorizontalWheelScrollBehavior.TryHandleHorizontalWheel(_callHScrollBar, e);
        }
    }
}
