/*
 * Shows a scrolling, live-updating list of individual trades for the current security, and pages
 * older trades in on demand. Rows live in a cache owned by TradeHistoryDataController. The widget
 * keeps a window into that cache: _firstIndex plus _rowCount rows derived from its height, placed
 * by TradeHistoryViewportController. Setting security, starting the data feed or a matching market
 * initial resets the view, fetches a reference price and a first batch sized to the visible rows,
 * then subscribes to pushes that are merged into the cache on the UI thread. Each asynchronous
 * reply and push is checked against a request generation captured when its work began, so results
 * from an earlier session are dropped. Keyboard and wheel navigation move the selection inside the
 * window first, then the window, and only request older history when the very first cached row is
 * selected.
 */
#nullable enable
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Widgets.StreamingListBase;

namespace GalvaRia.Widgets.TradeHistory
{
    public sealed class TradeHistoryWidget : StreamingListWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelTitleProvider
    {
        /// <summary>
        /// Starting row height until ResizeRowHeight replaces it with one derived from the theme's
        /// line height.
        /// </summary>
        private const double DefaultRowHeight = 20;
        private const double DefaultHeaderHeight = 16;
        /// <summary>
        /// Extra rows requested on top of the visible row count. With 9 visible rows, the first
        /// fetch and the backfill aim for 19 cached rows (see GetVisibleRequestBudget).
        /// </summary>
        private const int HistoryRequestPaddingCount = 10;

        private readonly IQuoteDataCore _quoteCoreCenter;
        private readonly IAuthenticationService _authCenter;

        private readonly TradeHistoryDataController _dataController;
        private readonly TradeHistoryListView _tradeListView;
        private readonly TradeHistoryViewportController _viewportController;
        private readonly FxTextBlock _tipBlock;
        private readonly Border _tipBorder;
        private readonly GalvaRiaEmptyStatePanel _unsupportedPanel;

        /// <summary>
        /// Cleared by SecurityChanged for markets this widget cannot show. CanActivateViewport and
        /// CanStartSessionReload both refuse to load while it is false.
        /// </summary>
        private bool _isTradeHistorySupported = true;
        private bool _isStockDetailHost;
        /// <summary>
        /// Compact state that is actually applied. ApplyCompactPresentation compares against it, so
        /// a repeated request does not trigger another layout pass.
        /// </summary>
        private bool _isCompactPresentationActive;
        /// <summary>
        /// Explicit request from SetCompactPresentation. UpdatePresentation combines it with the
        /// stock-detail-host rule to decide what is applied.
        /// </summary>
        private bool _compactPresentation;
        /// <summary>
        /// Decides the columns, the requested fields and how replies become rows.
        /// CreateProfileForSecurity replaces it whenever the security changes.
        /// </summary>
        private TradeHistoryProfile _profile = new StockTradeHistoryProfile();
        /// <summary>
        /// NaN until RequestAllStartAsync fetches the display reference price for the session. It
        /// is passed to every row the profile creates.
        /// </summary>
        private double _referencePrice = double.NaN;
        private IDisposable? _riseTypeSubscription;
        /// <summary>
        /// Default format, used until RequestAllStartAsync builds one from the security's decimal
        /// settings.
        /// </summary>
        private string _priceFormat = "F2";
        private double _rowHeight = DefaultRowHeight;
        /// <summary>
        /// Number of whole rows that fit in the body below the header. A value of 0 means there is
        /// no usable height, and most loading and navigation paths return early on it.
        /// </summary>
        private int _rowCount;

        private Security _security = Security.BadSecurity;
        /// <summary>
        /// True while an older-history request started by navigation is in flight. It suppresses
        /// further upward steps and is cleared by CompleteHistoryNavigation.
        /// </summary>
        private bool _isKeyOrPageHold;
        /// <summary>
        /// Re-entrancy guard: TradeHistoryWidget_SizeChanged ignores size changes raised while
        /// ApplyResizeWithinGuard is running.
        /// </summary>
        private bool _isSizeChanging;
        private bool _isInteractiveResizeActive;
        /// <summary>
        /// Set when a size change arrives during an interactive resize. Only a completed
        /// ApplyResizeWithinGuard clears it, not FlushInteractiveResize, so EndInteractiveResize
        /// still performs one full resize with data fetch after a flush has applied the layout.
        /// </summary>
        private bool _hasPendingInteractiveResize;
        private Size _pendingInteractiveResizeSize;
        private DispatcherOperation? _interactiveResizeOperation;
        /// <summary>
        /// Cache index of the top visible row. Assigning through FirstIndex clamps it and redraws;
        /// assigning the field directly only resets it, without a redraw.
        /// </summary>
        private int _firstIndex;
        /// <summary>
        /// Last window pushed to the list view. BuildVisibleWindowState reuses its row states when
        /// the same data sits at the same source index.
        /// </summary>
        private TradeHistoryVisibleWindowState _visibleWindowState = TradeHistoryVisibleWindowState.Empty;
        /// <summary>
        /// Becomes true when a history request inserts nothing and its reply holds no row older
        /// than the current oldest one. While it is true, no further older-history requests are
        /// made; ResetViewportForReload clears it.
        /// </summary>
        private bool _hasReachedHistoryStart;
        /// <summary>
        /// Request generation captured when the live subscription was made, or -1 before any
        /// subscription. It is volatile because HistoryPushJob_Pushed reads it before marshaling to
        /// the UI thread, where the two values are compared again.
        /// </summary>
        private volatile int _liveSubscriptionGeneration = -1;

        public bool IsDiyWidget { get; set; }

        /// <summary>
        /// Index markets get one title and all other markets get the other. The security setter
        /// raises TitleChanged with it after each change.
        /// </summary>
        public string CurrentTitle =>
            _security.Market.IsIndexMarket() ? "行情明细" : "成交明细";

        public event Action<string>? TitleChanged;

        public bool IsMultiStockPage { get; set; }

        public WidgetMode mode { get; set; }

        public Security security
        {
            get => _security;
            set
            {
                // Only a different security triggers work. SecurityChanged resets the session or
                // shows the unsupported state, UpdatePresentation re-evaluates compact mode for
                // the new market, and the title is raised last.
                if (value != _security)
                {
                    _security = value;
                    SecurityChanged();
                    UpdatePresentation();
                    TitleChanged?.Invoke(CurrentTitle);
                }
            }
        }

        private int FirstIndex
        {
            get => _firstIndex;
            set
            {
                // The data controller bounds the index against the cached count and row count, so
                // callers may pass unclamped results. Every assignment redraws the window from a
                // fresh cache snapshot.
                _firstIndex = _dataController.ClampFirstIndex(value, _rowCount);
                ShowDataToView(_firstIndex, _dataController.GetCachedItemsSnapshot());
            }
        }

        public TradeHistoryWidget()
        {
            _quoteCoreCenter = ServiceLocator.GetService<IQuoteDataCore>();
            _authCenter = ServiceLocator.GetService<IAuthenticationService>();
            _tradeListView = new TradeHistoryListView();
            _viewportController = new TradeHistoryViewportController();
            _tipBlock = new FxTextBlock { Padding = new Thickness(5, 2, 5, 2), Text = "有新的成交信息，点击查看" };
            _tipBorder = new FxBorder { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, IsVisible = false };
            _unsupportedPanel = new GalvaRiaEmptyStatePanel("当前合约暂不支持") { IsVisible = false };
            _unsupportedPanel.IsIconVisible = false;
            // The data controller owns the row cache, the request generations and the live
            // subscription; the widget goes through it for all three.
            _dataController = new TradeHistoryDataController(_quoteCoreCenter);

            // Children are layered in the order they are added, so the tip border draws over both
            // the list and the unsupported panel.
            var grid = new FxGrid();
            grid.Children.Add(_tradeListView);
            grid.Children.Add(_unsupportedPanel);
            grid.Children.Add(_tipBorder);
            Content = grid;

            BorderExtension.SetBackgroundKey(_tipBorder, "Brush.BorderActive");
            TextBlockExtension.SetForegroundKey(_tipBlock, "Brush.TextSecondary");
            GalvaRiaAutomation.SetControl(_tipBorder, "新成交提示", "点击查看最新成交信息", AutomationControlType.Button);
            _tipBorder.Child = _tipBlock;
            // Clicking the tip jumps the viewport to the newest trades, and ShowDataToView then
            // hides the tip.
            _tipBorder.PointerPressed += Tipborder_PointerPressed;
            _tradeListView.RowHeight = DefaultRowHeight;
            _tradeListView.HeaderHeight = DefaultHeaderHeight;
            // Registered as a tunneling handler so page and arrow keys reach GridHotKeyHandle
            // before the list view's own key handling. Marking them handled keeps the list from
            // moving its selection a second time.
            _tradeListView.AddHandler(InputElement.KeyDownEvent, GridHotKeyHandle, RoutingStrategies.Tunnel);
            _tradeListView.PointerWheelChanged += OnMouseWheel;
            SizeChanged += TradeHistoryWidget_SizeChanged;
            PropertyChanged += TradeHistoryWidget_PropertyChanged;
            Loaded += TradeHistoryWidget_Loaded;
            MinHeight = 22;
            MinWidth = 120;
            // Kept so Dispose can release it. A rise-type change restarts the data feed through
            // OnRiseTypeChanged.
            _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnRiseTypeChanged());
        }

        public override void Widget_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            base.Widget_SizeChanged(sender, e);
            // A zero-size layout cannot hold any row, so the initial load is only marked as
            // deferred, to be retried when activation runs later.
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
            {
                MarkDeferredInitialLoad();
                return;
            }

            // Activation is skipped during an interactive resize; HandleInteractiveResize and
            // EndInteractiveResize handle the layout instead.
            if (!_isInteractiveResizeActive)
            {
                QueueViewportActivation();
            }
        }

        /// <summary>
        /// Returns false for every size pair; this class applies size changes through its own
        /// TradeHistoryWidget_SizeChanged path.
        /// </summary>
        protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize) => false;

        private void TradeHistoryWidget_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Becoming visible always queues activation. A bounds change does so only when
            // ShouldQueueActivation accepts it, given whether cached rows and a visible row count
            // both exist.
            if (e.Property == IsVisibleProperty && e.NewValue is bool isVisible && isVisible)
            {
                QueueViewportActivation();
            }
            else if (e.Property == BoundsProperty && ShouldQueueActivation(GetCachedCount() > 0 && _rowCount > 0))
            {
                QueueViewportActivation();
            }
        }

        private void TradeHistoryWidget_Loaded(object? sender, RoutedEventArgs e) => QueueViewportActivation();

        private void Tipborder_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            MoveViewportToLatest();
        }

        private void TradeHistoryWidget_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (_isSizeChanging)
            {
                return;
            }

            // While the user drags, only the latest size is kept and applied once per dispatcher
            // turn. Otherwise a full resize runs immediately and may fetch data.
            if (_isInteractiveResizeActive)
            {
                HandleInteractiveResize(e.NewSize);
                return;
            }

            ApplyFullResize();
        }

        private void HandleInteractiveResize(Size newSize)
        {
            // Rejects empty and NaN sizes, so a transient layout pass cannot drop _rowCount to 0
            // and make RefreshVisibleWindowFromCache clear the rows.
            if (newSize.Width <= 0 || newSize.Height <= 0 || double.IsNaN(newSize.Width) || double.IsNaN(newSize.Height))
            {
                return;
            }

            _hasPendingInteractiveResize = true;
            _pendingInteractiveResizeSize = newSize;
            // Coalesces bursts: only the first size change queues FlushInteractiveResize, and
            // later ones just overwrite the pending size. Ten size changes before the dispatcher
            // runs therefore produce one layout pass with the last size.
            if (_interactiveResizeOperation == null)
            {
                _interactiveResizeOperation = Dispatcher.UIThread.InvokeAsync(FlushInteractiveResize);
            }
        }

        private void FlushInteractiveResize()
        {
            // The operation is cleared first so the next size change can queue a new flush. The
            // layout is applied without data fetch; fetching is left to EndInteractiveResize.
            _interactiveResizeOperation = null;
            ApplyResizeCore(_pendingInteractiveResizeSize, false);
        }

        private void ApplyFullResize() => ApplyResizeWithinGuard(true);

        private void ApplyLayoutResizeOnly() => ApplyResizeWithinGuard(false);

        /// <summary>
        /// Reads the current Bounds instead of the event size and holds the re-entrancy flag for
        /// the whole call. The pending interactive flag is cleared only after a resize was actually
        /// applied. The finally block releases the guard even on an empty size or an exception.
        /// </summary>
        private void ApplyResizeWithinGuard(bool allowDataFetch)
        {
            try
            {
                _isSizeChanging = true;

                var availableSize = Bounds.Size;
                if (availableSize.Height <= 0 || availableSize.Width <= 0)
                {
                    return;
                }

                ApplyResizeCore(availableSize, allowDataFetch);
                _hasPendingInteractiveResize = false;
            }
            finally
            {
                _isSizeChanging = false;
            }
        }

        public override void BeginInteractiveResize()
        {
            // Clearing the pending flag means EndInteractiveResize does a full resize only if a
            // size change arrives between begin and end.
            _isInteractiveResizeActive = true;
            _hasPendingInteractiveResize = false;
        }

        public override void EndInteractiveResize()
        {
            // An end call without an active interactive resize does nothing.
            if (!_isInteractiveResizeActive)
            {
                return;
            }

            // Any queued flush is dropped, because the full resize below covers the final size and
            // also allows data fetch.
            _interactiveResizeOperation?.Abort();
            _interactiveResizeOperation = null;
            _isInteractiveResizeActive = false;
            if (_hasPendingInteractiveResize)
            {
                ApplyFullResize();
            }
        }

        private void UpdateListViewLayout(Size availableSize)
        {
            // Order matters: ResizeRowHeight sets _rowCount, and both the list view and
            // ResizeColumnWidth read it (the latter compares the cached count against it).
            ResizeRowHeight(availableSize.Height);
            _tradeListView.SetVisibleRowCount(_rowCount);
            ResizeColumnWidth(availableSize.Width);
        }

        private void ApplyResizeCore(Size availableSize, bool allowDataFetch)
        {
            UpdateListViewLayout(availableSize);
            // The window is re-aligned from the cache before any fetch, so cached rows appear at
            // the new size while more data may still be requested.
            RefreshVisibleWindowFromCache();

            if (allowDataFetch)
            {
                EnsureDataCoverageForCurrentSize();
            }
        }

        private void RefreshVisibleWindowFromCache()
        {
            // With rows and cached data, the current anchor is kept. Otherwise the window state is
            // dropped, so stale rows cannot be reused by a later build.
            if (_rowCount > 0 && GetCachedCount() > 0)
            {
                AlignViewportToCurrentAnchor();
                return;
            }

            ResetVisibleWindowState();
            _tradeListView.ClearRows();
        }

        private void EnsureDataCoverageForCurrentSize()
        {
            // Passes four items to the base coverage flow, in order: whether any row fits, the
            // deferral fallback, the cached-data path and the initial-load path.
            ExecuteCoverageFlow(
                _rowCount > 0,
                MarkDeferredInitialLoad,
                TryReuseCachedCoverage,
                EnsureInitialDataForCurrentSize);
        }

        /// <summary>
        /// Succeeds only when the cache already has rows. It then tops the cache up to the visible
        /// budget, makes sure the live subscription exists and clears the deferred-load mark.
        /// </summary>
        private bool TryReuseCachedCoverage()
        {
            if (GetCachedCount() <= 0)
            {
                return false;
            }

            EnsureVisibleDataForCurrentSize();
            EnsureTradeHistorySubscription();
            ClearDeferredInitialLoad();
            return true;
        }

        private bool CanActivateViewport()
        {
            return _isTradeHistorySupported &&
                   _rowCount > 0 &&
                   HasUsableViewport() &&
                   !Security.IsNullOrBad(_security);
        }

        private void ResizeRowHeight(double availableHeight)
        {
            // Row height follows the theme's line height plus 2 pixels, recomputed on every
            // resize. With a line height of 18 the row is 20. A 200-pixel-high widget with a
            // 16-pixel header and, say, 4 pixels of spacing leaves a 180-pixel body, which gives 9
            // rows.
            _rowHeight = Themes.Fonts[LineHeightKeys.Height18] + 2;
            _tradeListView.RowHeight = _rowHeight;
            var bodyHeight = GetBodyHeight(availableHeight);
            if (bodyHeight <= 0)
            {
                _rowCount = 0;
                return;
            }

            // The division truncates, so a partly visible row is never counted: a 179-pixel body
            // at 20 per row yields 8.
            _rowCount = (int)(bodyHeight / _rowHeight);
        }

        private double GetBodyHeight(double availableHeight)
        {
            // NaN, infinite and non-positive heights all give a zero body, so no rows are laid
            // out.
            if (availableHeight <= 0 || double.IsNaN(availableHeight) || double.IsInfinity(availableHeight))
            {
                return 0;
            }

            var bodyHeight = availableHeight;
            if (_tradeListView.IsHeaderVisible)
            {
                bodyHeight -= _tradeListView.HeaderHeight;
                bodyHeight -= _tradeListView.HeaderBodySpacing;
            }

            // Clamped at 0, so a widget shorter than its header yields no rows instead of a
            // negative count.
            return Math.Max(0, bodyHeight);
        }

        private void ResizeColumnWidth(double availableWidth)
        {
            // When the history indicator is shown and the cache holds more rows than fit, 5 pixels
            // are reserved for it. A 300-pixel width then lays out its columns in 295.
            var columnWidth = availableWidth - (_tradeListView.ShowHistoryIndicator && GetCachedCount() > _rowCount ? 5 : 0);
            var columnLayout = _profile.BuildColumnLayout(columnWidth, IsMultiStockPage, mode);
            _tradeListView.SetColumnLayout(columnLayout);
        }

        private IReadOnlyList<QuoteField> GetCurrentTradeFields() => _profile.TradeFields;

        private void EnsureInitialDataForCurrentSize()
        {
            // Hands the base initial-load flow the activation check, whether a full-data request
            // is already running, the deferral test, and three callbacks: defer, reuse the
            // session, or start a reload.
            ExecuteInitialLoadFlow(
                CanActivateViewport(),
                _dataController.IsRequestingFullData,
                ShouldDeferInitialLoad,
                DeferInitialLoad,
                TryReuseExistingSession,
                StartReloadTradeHistorySession);
        }

        /// <summary>
        /// Defers while no row fits or the widget is hidden, since in either case there is no
        /// visible window to fill.
        /// </summary>
        private bool ShouldDeferInitialLoad() => _rowCount <= 0 || !IsVisible;

        private bool TryReuseExistingSession()
        {
            // A session is reused only when cached rows exist and at least one live subscription
            // is active; otherwise the flow starts a fresh reload.
            if (GetCachedCount() <= 0 || _dataController.ActiveSubscriptionCount <= 0)
            {
                return false;
            }

            ClearDeferredInitialLoad();
            return true;
        }

        /// <summary>
        /// Routes ActivateViewportIfNeeded through the base deferred queue, so the load is retried
        /// once the widget can show rows.
        /// </summary>
        private void DeferInitialLoad() => QueueDeferredActivation(ActivateViewportIfNeeded);

        private bool HasUsableViewport()
        {
            var availableSize = Bounds.Size;
            // All four conditions must hold: a loaded widget that is hidden, or has zero width or
            // height, is not usable.
            return IsLoaded &&
                   IsVisible &&
                   availableSize.Width > 0 &&
                   availableSize.Height > 0;
        }

        private void QueueViewportActivation() => QueueActivation(ActivateViewportIfNeeded);

        private void ActivateViewportIfNeeded()
        {
            // A queued activation can run after the widget was unloaded or hidden, so both are
            // checked again here.
            if (!IsLoaded || !IsVisible)
            {
                return;
            }

            ExecuteViewportActivation(false);
        }

        private void ExecuteViewportActivation(bool resetToLatest)
        {
            // resetToLatest is false when called from ActivateViewportIfNeeded. The remaining
            // arguments give the base activation flow the full resize, the activation check, the
            // deferral, the subscription count and the coverage step.
            ExecuteActivationFlow(
                resetToLatest,
                _viewportController.ResetToLatest,
                ApplyFullResize,
                CanActivateViewport,
                DeferViewportActivation,
                _dataController.ActiveSubscriptionCount,
                EnsureDataCoverageForCurrentSize);
        }

        private void DeferViewportActivation() => MarkDeferredInitialLoad();

        /// <summary>
        /// At least one row is assumed, so the budget never falls below the padding: 9 rows give
        /// 19, and 0 rows give 11.
        /// </summary>
        private int GetVisibleRequestBudget() => Math.Max(1, _rowCount) + HistoryRequestPaddingCount;

        private void MoveViewportToLatest()
        {
            // The field is assigned directly, skipping the redraw, since there is nothing to show.
            if (_rowCount <= 0 || GetCachedCount() <= 0)
            {
                _firstIndex = 0;
                return;
            }

            // The viewport controller computes the latest start index. Assigning FirstIndex clamps
            // and redraws, and because the newest rows are now visible, the tip is hidden.
            FirstIndex = _viewportController.MoveToLatest(GetCachedCount(), _rowCount);
        }

        private void AlignViewportToCurrentAnchor()
        {
            var sourceCount = GetCachedCount();
            if (_rowCount <= 0 || sourceCount <= 0)
            {
                _firstIndex = 0;
                return;
            }

            // The viewport controller resolves the index from its current anchor against the new
            // cache count and row count.
            FirstIndex = _viewportController.ResolveFirstIndex(_firstIndex, sourceCount, _rowCount);
        }

        private bool IsViewportShowingLatest(int sourceCount) =>
            _viewportController.IsShowingLatest(_firstIndex, sourceCount, _rowCount);

        private bool HasActiveTradeHistoryContext()
        {
            return _rowCount > 0 &&
                   GetCachedCount() > 0 &&
                   !Security.IsNullOrBad(_security);
        }

        private bool CanRequestVisibleBackfill(int visibleRequestBudget)
        {
            // Backfill runs only when no visible-data request is pending, rows fit, the cache is
            // below the budget and the security is valid. The pending check stops overlapping
            // requests from fetching the same gap twice.
            return !_dataController.IsRequestingVisibleData &&
                   _rowCount > 0 &&
                   GetCachedCount() < visibleRequestBudget &&
                   !Security.IsNullOrBad(_security);
        }

        private async Task RequestAdditionalVisibleDataAsync(DateTime oldestCachedTime, int count)
        {
            if (count <= 0)
            {
                return;
            }

            // The generation is taken before the await. TryBeginVisibleDataRequest refuses while
            // another visible request runs, and the same generation goes to EndVisibleDataRequest
            // in finally, so the request slot is released even on failure.
            var requestGeneration = _dataController.CaptureRequestGeneration();
            if (!_dataController.TryBeginVisibleDataRequest(requestGeneration))
            {
                return;
            }

            try
            {
                // Asks for one row more than the gap, counting back from the oldest cached time.
                // With a budget of 19 and 5 cached rows, the gap is 14 and 15 rows are requested.
                // The reply is loaded as PageUp without clearing the cache.
                var reply = await _dataController.RequestTradeHistoryAsync(_security, oldestCachedTime, count + 1, GetCurrentTradeFields());
                if (TryLoadReplyIntoCache(
                        requestGeneration,
                        reply,
                        KeyAction.PageUp,
                        count + 1,
                        false))
                {
                    // The viewport is re-aligned only if the generation is still active after the
                    // await.
                    await RunReplyUiStateAsync(requestGeneration, ApplyVisibleBackfillUiState);
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced; a later resize or activation can request again.
                Trace.TraceWarning($"TradeHistoryWidget 补充可见区历史数据失败: {ex}");
            }
            finally
            {
                _dataController.EndVisibleDataRequest(requestGeneration);
            }
        }

        private void EnsureVisibleDataForCurrentSize()
        {
            // 打开组件后只预取一小段历史，避免无限扩大订阅窗口。
            var visibleRequestBudget = GetVisibleRequestBudget();
            if (!CanRequestVisibleBackfill(visibleRequestBudget))
            {
                return;
            }

            // The year check skips backfill when the cache yields no real oldest time, for example
            // a default DateTime.
            var oldestCachedTime = GetOldestCachedTime();
            if (oldestCachedTime.Year >= 1970)
            {
                var additionalRows = visibleRequestBudget - GetCachedCount();
                if (additionalRows > 0)
                {
                    // Fire-and-forget: the task handles its own exceptions and its request slot.
                    _ = RequestAdditionalVisibleDataAsync(oldestCachedTime, additionalRows);
                }
            }
        }

        private DateTime GetOldestCachedTime()
        {
            return _dataController.GetOldestCachedTime();
        }

        private void ResetViewportForReload(bool invalidatePending = true)
        {
            // Runs in this order: stop live updates (invalidating pending requests unless told not
            // to), clear the cache and the list, return the viewport anchor to latest, then reset
            // the history boundary, the selection and the tip.
            StopLiveUpdates(invalidatePending);
            ResetCurrentViewState();
            _viewportController.ResetToLatest();
            _hasReachedHistoryStart = false;
            _tradeListView.SelectedIndex = -1;
            _tipBorder.IsVisible = false;
        }

        private void ReloadTradeHistorySession()
        {
            // Only one full-data request runs at a time; a reload requested during one is dropped,
            // not queued.
            if (_dataController.IsRequestingFullData)
            {
                return;
            }

            // The base reload flow receives the start check, the deferral fallback,
            // PrepareReloadSession to create the generation, and a starter that claims the
            // full-data slot for that generation before launching RequestAllStartAsync.
            ExecuteReloadFlow(
                CanStartSessionReload(),
                MarkDeferredInitialLoad,
                PrepareReloadSession,
                requestGeneration =>
                {
                    if (!_dataController.TryBeginFullDataRequest(requestGeneration))
                    {
                        return;
                    }

                    _ = RequestAllStartAsync(requestGeneration);
                });
        }

        private void StartReloadTradeHistorySession()
        {
            ClearDeferredInitialLoad();
            ReloadTradeHistorySession();
        }

        private void RestartTradeHistorySessionOnStart()
        {
            // Lays out rows without fetching first, so the reload's checks see an up-to-date
            // _rowCount.
            ApplyLayoutResizeOnly();
            StartReloadTradeHistorySession();
        }

        private bool CanStartSessionReload()
        {
            // Same conditions as CanActivateViewport: a session is never started for a bad
            // security, an unsupported market or a widget with no room for rows.
            return _isTradeHistorySupported &&
                   HasUsableViewport() &&
                   !Security.IsNullOrBad(_security) &&
                   _rowCount > 0;
        }

        private int PrepareReloadSession()
        {
            // The new generation is what RequestAllStartAsync and every reply of this session are
            // checked against. The anchor returns to latest so the first batch opens on the newest
            // trades.
            var requestGeneration = _dataController.CreateRequestGeneration();
            _viewportController.ResetToLatest();
            return requestGeneration;
        }

        private void SwitchTradeHistorySession(bool recreateProfile, bool resetProfile)
        {
            // recreateProfile replaces the profile to suit the new security's market, and
            // resetProfile re-initialises it with the security and the authentication service.
            // SecurityChanged passes both; MarketInitial passes only the reset.
            ResetViewportForReload();
            if (recreateProfile)
            {
                _profile = CreateProfileForSecurity(_security);
            }

            if (resetProfile)
            {
                _profile.Reset(_security, _authCenter);
            }

            // Passes IsVisible and the activation step to the base session-switch flow.
            ExecuteSessionSwitchFlow(IsVisible, () => ActivateSwitchedSession());
        }

        private void ActivateSwitchedSession()
        {
            // Columns are rebuilt from the current width because the profile may have been
            // replaced.
            ResizeColumnWidth(Bounds.Width);
            ReloadTradeHistorySession();
        }

        private void SecurityChanged()
        {
            // A bad security counts as supported, so clearing the security resets the session
            // instead of showing the unsupported panel.
            _isTradeHistorySupported = IsTradeHistorySupported(_security);
            if (!_isTradeHistorySupported)
            {
                ShowUnsupportedState();
                return;
            }

            SetUnsupportedStateVisible(false);
            SwitchTradeHistorySession(true, true);
        }

        /// <summary>
        /// Only the commodity index and VIX markets are rejected.
        /// </summary>
        private static bool IsTradeHistorySupported(Security security) =>
            Security.IsNullOrBad(security) || (security.Market != Markets.CommodityIndex && security.Market != Markets.VIX);

        private void ShowUnsupportedState()
        {
            // Live updates and cached rows are dropped, so nothing from the previous security
            // stays behind the panel.
            StopLiveUpdates();
            _dataController.ClearCachedRows();
            _tradeListView.ClearRows();
            _tradeListView.SelectedIndex = -1;
            _tipBorder.IsVisible = false;
            SetUnsupportedStateVisible(true);
        }

        private void SetUnsupportedStateVisible(bool visible)
        {
            _unsupportedPanel.IsVisible = visible;
            // The panel and the list are never visible together.
            _tradeListView.IsVisible = !visible;
        }

        private TradeHistoryProfile CreateProfileForSecurity(Security security)
        {
            // The stock profile is also the fallback for a bad security.
            if (Security.IsNullOrBad(security))
            {
                return new StockTradeHistoryProfile();
            }

            return ShouldUseFuturesTradeHistoryProfile(security)
                ? new FuturesTradeHistoryProfile()
                : new StockTradeHistoryProfile();
        }

        private bool ShouldUseFuturesTradeHistoryProfile(Security security)
        {
            // Index markets get the stock profile even if one of the checks below would also match
            // them.
            if (security.Market.IsIndexMarket())
            {
                return false;
            }

            return security.Market.IsFutureOrSpot() ||
                   security.Market.IsOption() ||
                   security.Market.IsArbitrageMarket() ||
                   security.Market.IsDiyArbitrageMarket() ||
                   security.Market.IsFuturesIndex();
        }

        private int GetCachedCount() => _dataController.GetCachedCount();

        private void GridHotKeyHandle(object? sender, KeyEventArgs e)
        {
            // Page keys move by the visible row count. Up is ignored while a history request
            // holds, Down is not, and all four keys are marked handled even when nothing moves.
            if (e.Key == Key.PageUp)
            {
                _ = NavigatePageAsync(true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.PageDown)
            {
                _ = NavigatePageAsync(false);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up)
            {
                if (!_isKeyOrPageHold)
                {
                    _ = NavigateStepAsync(true);
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down)
            {
                _ = NavigateStepAsync(false);
                e.Handled = true;
            }
        }

        private void OnMouseWheel(object? sender, PointerWheelEventArgs e)
        {
            // A positive delta scrolls toward older rows and obeys the same hold as the Up key; a
            // zero or negative delta steps down.
            if (e.Delta.Y > 0)
            {
                if (!_isKeyOrPageHold)
                {
                    _ = NavigateStepAsync(true);
                }
                return;
            }

            _ = NavigateStepAsync(false);
        }

        private Task NavigateAsync(bool isUp, int count)
        {
            // The count is clamped first. Returning a completed task lets callers discard the
            // result.
            count = NormalizeNavigationCount(count);
            if (count <= 0 || !EnsureSelectionForNavigation())
            {
                return Task.CompletedTask;
            }

            return isUp ? DoKeyUpAsync(count) : DoKeyDownAsync(count);
        }

        private Task NavigateStepAsync(bool isUp) => NavigateAsync(isUp, 1);

        private Task NavigatePageAsync(bool isUp) => NavigateAsync(isUp, _tradeListView.VisibleRowCount);

        private bool EnsureSelectionForNavigation()
        {
            if (_rowCount <= 0)
            {
                return false;
            }

            // With no selection, row 0 is selected and focused, and the move still proceeds from
            // there.
            if (_tradeListView.SelectedIndex >= 0)
            {
                return true;
            }

            _tradeListView.SelectedIndex = 0;
            _tradeListView.Focus();
            return true;
        }

        private int NormalizeNavigationCount(int count)
        {
            if (_rowCount <= 0)
            {
                return 0;
            }

            // A page moves at most one fewer than the visible rows, so one row stays on screen:
            // with 9 rows, PageUp moves 8. With a single row the range collapses to exactly 1.
            return Math.Clamp(count, 1, Math.Max(1, _rowCount - 1));
        }

        private async Task DoKeyUpAsync(int count)
        {
            // Selection moves inside the window first. Only when it would leave the top does the
            // window move, and older history is fetched only when the window already starts at the
            // first cached row.
            if (!TryMoveSelectionUpWithinViewport(count))
            {
                if (ShouldRequestOlderHistory())
                {
                    _viewportController.CaptureManualAnchor(_firstIndex, GetCachedCount(), _rowCount);
                    await RequestHistoryDataAsync(KeyAction.KeyUp, count);
                    return;
                }

                MoveViewportUp(count);
            }
        }

        private Task DoKeyDownAsync(int count)
        {
            if (TryMoveSelectionDownWithinViewport(count))
            {
                return Task.CompletedTask;
            }

            // The selection is pinned to the bottom row when it cannot move further down.
            _tradeListView.SelectedIndex = Math.Max(0, _rowCount - 1);
            // At the newest end the viewport re-snaps to latest, which also picks up rows that
            // arrived meanwhile; otherwise it scrolls down by count.
            if (IsViewportShowingLatest(GetCachedCount()))
            {
                MoveViewportToLatest();
            }
            else
            {
                MoveViewportDown(count);
            }

            return Task.CompletedTask;
        }

        private bool TryMoveSelectionUpWithinViewport(int count)
        {
            // Example: selected row 3 moving up 1 lands on row 2. Selected row 0, or a page step
            // larger than the selection, returns false so the window moves instead.
            if (_tradeListView.SelectedIndex < count)
            {
                return false;
            }

            var selectedIndex = _tradeListView.SelectedIndex - count;
            if (selectedIndex >= 0 && selectedIndex <= _tradeListView.VisibleRowCount - 1)
            {
                _tradeListView.SelectedIndex = selectedIndex;
                return true;
            }

            return false;
        }

        private bool TryMoveSelectionDownWithinViewport(int count)
        {
            // Example with 9 rows: selected 7 down 1 gives 8, but selected 8 down 1 reaches 9,
            // which is out of range, so the window scrolls.
            if (_tradeListView.SelectedIndex + count >= _rowCount)
            {
                return false;
            }

            var selectedIndex = _tradeListView.SelectedIndex + count;
            if (selectedIndex >= 0 && selectedIndex <= _tradeListView.VisibleRowCount - 1)
            {
                _tradeListView.SelectedIndex = selectedIndex;
                return true;
            }

            return false;
        }

        private bool ShouldRequestOlderHistory() =>
            _tradeListView.SelectedIndex == 0 && _firstIndex == 0 && !_hasReachedHistoryStart;

        private void MoveViewportUp(int count)
        {
            // The selection sits on the top row while the window shifts up by count; FirstIndex
            // clamps the result.
            _tradeListView.SelectedIndex = 0;
            FirstIndex = _viewportController.MoveManualBy(_firstIndex, -count, GetCachedCount(), _rowCount);
        }

        private void MoveViewportDown(int count)
        {
            FirstIndex = _viewportController.MoveManualBy(_firstIndex, count, GetCachedCount(), _rowCount);
        }

        private async Task RequestAllStartAsync(int requestGeneration)
        {
            try
            {
                // false stops live updates and cancels UI work but leaves the generation created
                // by PrepareReloadSession untouched.
                StopLiveUpdates(false);
                // Conditions are checked again because the widget may have been hidden or resized
                // between queueing and running.
                if (!HasUsableViewport() || Security.IsNullOrBad(_security) || _rowCount <= 0)
                {
                    MarkDeferredInitialLoad();
                    return;
                }

                // If the session changed during this await, the format and the batch are skipped;
                // finally still releases the full-data slot for this generation.
                _referencePrice = await _dataController.RequestDisplayReferencePriceAsync(_security);

                if (_dataController.IsRequestGenerationActive(requestGeneration))
                {
                    _priceFormat = CodeDecimalHelper.BuildDisplayFormat(_security);
                    await RequestTradeHistoryDataAndSubscribeAsync(requestGeneration);
                }
            }
            catch (Exception ex)
            {
                MarkDeferredInitialLoad();
                Trace.TraceWarning($"TradeHistoryWidget 初始化成交明细失败: {ex}");
            }
            finally
            {
                _dataController.EndFullDataRequest(requestGeneration);
            }
        }


        private async Task RequestTradeHistoryDataAndSubscribeAsync(int requestGeneration)
        {
            try
            {
                var requestCount = GetVisibleRequestBudget();
                CancelUiOperation();
                // The first batch is sized to the visible budget and replaces the cache, because
                // clearExistingRows is true.
                var reply = await _dataController.RequestTradeHistoryAsync(_security, 0, requestCount, GetCurrentTradeFields());
                if (TryLoadReplyIntoCache(requestGeneration, reply, KeyAction.None, requestCount, true))
                {
                    // The UI state runs later, and only if the generation is still current: it
                    // clears the deferred mark, jumps to latest, may start backfill and releases
                    // the navigation hold. The list is told a snapshot loaded when the reply was
                    // not null.
                    ScheduleReplyUiState(requestGeneration, generation =>
                    {
                        ApplyInitialLoadUiState(generation);
                        _tradeListView.SetSnapshotLoaded(reply != null);
                    });
                    // The subscription is made after the cache is filled. The generation captured
                    // there is what each push is compared against.
                    EnsureTradeHistorySubscription();
                }
            }
            catch (Exception exc)
            {
                Trace.TraceWarning($"TradeHistoryWidget 请求成交明细并订阅失败: {exc}");
            }
        }

        private async Task RequestHistoryDataAsync(KeyAction action, int count)
        {
            if (!TryPrepareHistoryNavigationRequest(out var requestGeneration, out var curIndexInfo))
            {
                return;
            }

            try
            {
                // 向前翻页时补 2 行，避免新旧数据重叠后视口恰好没有真正跳到新区间。
                var requestCount = count + 2;
                CancelUiOperation();
                // The request counts back from the time of the top visible row and asks for two
                // more rows than the step.
                var reply = await _dataController.RequestTradeHistoryAsync(_security, curIndexInfo.Key, requestCount, GetCurrentTradeFields());
                // A stale reply is dropped, but the hold is still released so upward steps work
                // again.
                if (!_dataController.IsRequestGenerationActive(requestGeneration))
                {
                    CompleteHistoryNavigation();
                    return;
                }

                var insertedAnyRows = LoadReplyIntoCache(reply, action, requestCount, false);
                // Must run before the zero check, because an empty insert is what can mark the
                // history start as reached.
                UpdateHistoryStartBoundary(curIndexInfo.Key, reply, insertedAnyRows);
                if (insertedAnyRows == 0)
                {
                    CompleteHistoryNavigation();
                    return;
                }

                // The viewport shift and the hold release happen in the UI operation, and only
                // while the generation is active.
                ScheduleReplyUiState(requestGeneration, _ => ApplyHistoryNavigationUiState(requestGeneration, action));
            }
            catch (Exception exc)
            {
                CompleteHistoryNavigation();
                Trace.TraceWarning($"TradeHistoryWidget 请求历史成交数据失败: {exc}");
            }
        }

        private void UpdateHistoryStartBoundary(
            DateTime currentOldestTime,
            IHistoryTradeReplyData reply,
            int insertedCount)
        {
            if (insertedCount > 0)
            {
                _hasReachedHistoryStart = false;
                return;
            }

            // Example: the top row is at 09:30:05 and the reply only holds rows at or after it;
            // nothing is inserted and nothing is earlier, so the start is reached. A reply with a
            // 09:30:01 row that still inserted nothing, because the row was already cached, leaves
            // the flag false.
            _hasReachedHistoryStart = !HasEarlierHistoryRow(reply, currentOldestTime);
        }

        private static bool HasEarlierHistoryRow(IHistoryTradeReplyData reply, DateTime currentOldestTime)
        {
            foreach (var item in reply.data)
            {
                if (item.date_time < currentOldestTime)
                {
                    return true;
                }
            }

            return false;
        }

        private void HistoryPushJob_Pushed(IPushJob<IHistoryTradeReplyData> pushjob, IHistoryTradeReplyData pushdata)
        {
            // Pushes for other securities are filtered out before any UI work is queued.
            if (Security.IsNullOrBad(pushdata.Code) || pushdata.Code != _security)
            {
                return;
            }

            // The generation is read on the calling thread and compared again on the UI thread.
            // The security is checked again there too, because it may have changed while the work
            // was queued.
            var subscriptionGeneration = _liveSubscriptionGeneration;
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_liveSubscriptionGeneration != subscriptionGeneration ||
                    !_dataController.IsRequestGenerationActive(subscriptionGeneration) ||
                    Security.IsNullOrBad(pushdata.Code) ||
                    pushdata.Code != _security)
                {
                    return;
                }

                ApplyPushUpdate(pushdata);
            });
        }

        private void ShowTipMessage()
        {
            if (!_tipBorder.IsVisible)
            {
                _tipBorder.IsVisible = true;
                // The alignment is set to bottom each time the tip becomes visible.
                _tipBorder.VerticalAlignment = VerticalAlignment.Bottom;
            }
        }

        private void ShowDataToView(int firstIndex, List<KeyValuePair<DateTime, TradeHistoryRowData>> dataList)
        {
            _tradeListView.SetHistoryWindow(firstIndex, dataList.Count);
            // Column widths are recomputed because the indicator reservation depends on whether
            // the cache now holds more rows than fit.
            ResizeColumnWidth(Bounds.Width);
            var state = BuildVisibleWindowState(firstIndex, dataList);
            _tradeListView.ApplyWindow(state);
            // Stored so the next build can reuse its rows.
            _visibleWindowState = state;

            // Hides the tip once the newest rows are on screen, whatever moved the viewport.
            if (IsViewportShowingLatest(dataList.Count))
            {
                _tipBorder.IsVisible = false;
            }
        }

        private TradeHistoryVisibleWindowState BuildVisibleWindowState(
            int firstIndex,
            List<KeyValuePair<DateTime, TradeHistoryRowData>> dataList)
        {
            // One state per visible row. Example: firstIndex 10, 9 rows and 15 cached items fill
            // rows 0-4 from items 10-14 and leave rows 5-8 empty.
            var rows = new TradeHistoryVisibleRowState[_rowCount];
            // 窗口滚动时 Key 常常只有一格偏移；同时核对数据引用，保证行内图形重算。
            var reusableRows = BuildReusableVisibleRowMap();
            for (var i = 0; i < _rowCount; i++)
            {
                var sourceIndex = i + firstIndex;
                if (sourceIndex < 0 || sourceIndex >= dataList.Count)
                {
                    rows[i] = TradeHistoryVisibleRowState.Empty;
                    continue;
                }

                var item = dataList[sourceIndex];
                // Reuse needs the same source index, the same key and the very same row object.
                if (reusableRows.TryGetValue(sourceIndex, out var reusableRow) &&
                    reusableRow.SourceKey == item.Key &&
                    ReferenceEquals(reusableRow.SourceData, item.Value))
                {
                    rows[i] = reusableRow;
                    continue;
                }

                rows[i] = new TradeHistoryVisibleRowState(sourceIndex, item.Key, item.Value, item.Value.Display);
            }

            return new TradeHistoryVisibleWindowState(firstIndex, dataList.Count, rows);
        }

        private Dictionary<int, TradeHistoryVisibleRowState> BuildReusableVisibleRowMap()
        {
            // Rows with a negative source index are the empty placeholders and are skipped.
            var rows = new Dictionary<int, TradeHistoryVisibleRowState>(_visibleWindowState.VisibleRowCount);
            foreach (var row in _visibleWindowState.Rows)
            {
                if (row.SourceIndex >= 0)
                {
                    rows[row.SourceIndex] = row;
                }
            }

            return rows;
        }

        private KeyValuePair<DateTime, TradeHistoryRowData> GetCurIndexInfo(int index)
        {
            return _dataController.GetCachedItem(index);
        }

        private bool TryUpsertCacheItem(DateTime dateTime, TradeHistoryRowData data)
        {
            return _dataController.TryUpsertCacheItem(dateTime, data);
        }

        private int LoadReplyIntoCache(
            IHistoryTradeReplyData reply,
            KeyAction action,
            int requestCount,
            bool clearExistingRows)
        {
            // The initial load passes true so its first batch replaces the cache.
            if (clearExistingRows)
            {
                ClearCachedRows();
            }

            // The profile's state is captured before the rows are built and handed back to
            // RestoreState afterwards, so changes CreateRow makes during this batch do not outlast
            // the call.
            var state = _profile.CaptureState();
            var insertedCount = 0;
            foreach (var item in _profile.NormalizeReply(reply, action, requestCount))
            {
                var data = _profile.CreateRow(item, action, _priceFormat, _referencePrice);
                // Stock profiles key rows by a trade key built from the item; other profiles key
                // them by trade time alone.
                var wasInserted = _profile is StockTradeHistoryProfile
                        ? _dataController.TryUpsertStockCacheItem(StockTradeKey.From(item), data)
                        : TryUpsertCacheItem(item.date_time, data);
                if (wasInserted)
                {
                    insertedCount++;
                }
            }

            _profile.RestoreState(state);
            // Counts only entries for which the upsert returned true; callers treat 0 as nothing
            // new.
            return insertedCount;
        }

        private bool TryLoadReplyIntoCache(
            int requestGeneration,
            IHistoryTradeReplyData reply,
            KeyAction action,
            int requestCount,
            bool clearExistingRows)
        {
            // A stale generation drops the whole reply. When the generation is active, this
            // returns true even if no row was new.
            if (!_dataController.IsRequestGenerationActive(requestGeneration))
            {
                return false;
            }

            LoadReplyIntoCache(reply, action, requestCount, clearExistingRows);
            return true;
        }

        private void ScheduleReplyUiState(int requestGeneration, Action<int> uiStateAction)
        {
            ScheduleReplyUiFlow(
                requestGeneration,
                _dataController.IsRequestGenerationActive,
                ScheduleUiOperation,
                uiStateAction);
        }

        private Task RunReplyUiStateAsync(int requestGeneration, Action<int> uiStateAction)
        {
            return RunReplyUiFlowAsync(
                requestGeneration,
                _dataController.IsRequestGenerationActive,
                RunUiOperationAsync,
                uiStateAction);
        }

        private bool TryPrepareHistoryNavigationRequest(
            out int requestGeneration,
            out KeyValuePair<DateTime, TradeHistoryRowData> curIndexInfo)
        {
            // Lambdas cannot capture out parameters, so locals collect the values and are copied
            // out after the flow returns.
            var preparedRequestGeneration = 0;
            var preparedCurIndexInfo = default(KeyValuePair<DateTime, TradeHistoryRowData>);
            var canRequest = PrepareNavigationFlow(
                HasActiveTradeHistoryContext(),
                () =>
                {
                    preparedRequestGeneration = _dataController.CaptureRequestGeneration();
                    // The hold is set before the request starts; RequestHistoryDataAsync releases
                    // it on its stale, empty, error and UI-state paths.
                    _isKeyOrPageHold = true;
                    preparedCurIndexInfo = GetCurIndexInfo(FirstIndex);
                },
                () => preparedCurIndexInfo.Key.Year >= 1970,
                CompleteHistoryNavigation);

            requestGeneration = preparedRequestGeneration;
            curIndexInfo = preparedCurIndexInfo;
            return canRequest;
        }

        private void CompleteHistoryNavigation()
        {
            _isKeyOrPageHold = false;
        }

        private void ApplyVisibleBackfillUiState(int requestGeneration)
        {
            // Backfill only re-aligns to the existing anchor, so a user scrolled into older rows
            // is not moved to latest.
            if (_rowCount > 0 && GetCachedCount() > 0)
            {
                AlignViewportToCurrentAnchor();
            }
        }

        private void ApplyInitialLoadUiState(int requestGeneration)
        {
            ClearDeferredInitialLoad();
            MoveViewportToLatest();
            EnsureVisibleDataForCurrentSize();
            CompleteHistoryNavigation();
        }

        private void ApplyHistoryNavigationUiState(int requestGeneration, KeyAction action)
        {
            ApplyReplyActionToFirstIndex(action);
            CompleteHistoryNavigation();
        }

        private void ApplyPushUpdate(IHistoryTradeReplyData pushdata)
        {
            // Whether the viewport shows latest is decided before the push changes the cached
            // count.
            var oldCachedCount = GetCachedCount();
            var viewportShowingLatest = IsViewportShowingLatest(oldCachedCount);
            // A push that adds nothing leaves the viewport and the tip untouched.
            if (LoadReplyIntoCache(pushdata, KeyAction.Subscribe, pushdata.data.Count, false) == 0)
            {
                return;
            }
            // The view follows the newest rows if the user was already there, or if it starts at
            // the top and the old cache fit on screen; otherwise the tip appears instead of moving
            // the user. Example with 9 rows: 6 cached at firstIndex 0 follows, while 50 cached
            // scrolled to 20 shows the tip.
            if (viewportShowingLatest || (FirstIndex == 0 && oldCachedCount <= _rowCount))
            {
                MoveViewportToLatest();
            }
            else
            {
                ShowTipMessage();
            }
        }

        private void ApplyReplyActionToFirstIndex(KeyAction action)
        {
            if (_rowCount <= 0)
            {
                return;
            }

            // KeyUp and KeyDown shift by one row, and PageUp and PageDown by a whole visible page.
            // Any other action, including None and Subscribe, jumps to latest.
            switch (action)
            {
                case KeyAction.KeyUp:
                    FirstIndex = _viewportController.MoveManualBy(_firstIndex, -1, GetCachedCount(), _rowCount);
                    break;
                case KeyAction.KeyDown:
                    FirstIndex = _viewportController.MoveManualBy(_firstIndex, 1, GetCachedCount(), _rowCount);
                    break;
                case KeyAction.PageUp:
                    FirstIndex = _viewportController.MoveManualBy(_firstIndex, -_rowCount, GetCachedCount(), _rowCount);
                    break;
                case KeyAction.PageDown:
                    FirstIndex = _viewportController.MoveManualBy(_firstIndex, _rowCount, GetCachedCount(), _rowCount);
                    break;
                default:
                    MoveViewportToLatest();
                    break;
            }
        }

        private void ClearCachedRows()
        {
            _dataController.ClearCachedRows();
        }

        private void ResetCurrentViewState()
        {
            // Also marks the list snapshot as not loaded, and resets the index without a redraw.
            ClearCachedRows();
            ResetVisibleWindowState();
            _tradeListView.SetSnapshotLoaded(false);
            _tradeListView.ClearRows();
            _firstIndex = 0;
        }

        private void ResetVisibleWindowState()
        {
            _visibleWindowState = TradeHistoryVisibleWindowState.Empty;
        }

        private void EnsureTradeHistorySubscription()
        {
            // No subscription is made while the viewport is unusable or the security is bad.
            // TryReuseCachedCoverage and the initial load call this again later.
            if (!HasUsableViewport() || Security.IsNullOrBad(_security))
            {
                return;
            }

            // The generation is recorded before subscribing, so the first push already has a value
            // to compare against.
            _liveSubscriptionGeneration = _dataController.CaptureRequestGeneration();
            _dataController.EnsureTradeHistorySubscription(_security, GetCurrentTradeFields(), HistoryPushJob_Pushed);
        }

        private void StopLiveUpdates(bool invalidatePending = true)
        {
            if (invalidatePending)
            {
                _dataController.InvalidatePendingRequests();
            }
            // UI operations are cancelled in every case. The data controller is told whether
            // pending requests were invalidated, and the tip is hidden.
            CancelUiOperation();
            _dataController.StopLiveUpdates(invalidatePending);
            _tipBorder.IsVisible = false;
        }

        public override void StartDataFeed()
        {
            RestartTradeHistorySessionOnStart();
        }

        public override void StopDataFeed()
        {
            LogHelper.Quote.LogInfo($"TradeHistoryWidget.StopDataFeed: security={_security}, action=StopLiveUpdates");
            StopLiveUpdates();
        }

        public override void MarketInitial(string market)
        {
            // Initial events for other markets are ignored. A match keeps the profile but resets
            // it, then reloads.
            if (!IsMatchedMarketInitial(market))
            {
                return;
            }

            LogHelper.Quote.LogInfo($"TradeHistoryWidget.MarketInitial: market={market}, security={_security}, action=SwitchTradeHistorySession");
            SwitchTradeHistorySession(false, true);
        }

        public void ShowHeader()
        {
            _tradeListView.SetHeaderVisible(true);
            // With no size, the layout is skipped; the next size change lays out including the
            // header.
            if (Bounds.Height > 0 && Bounds.Width > 0)
            {
                ApplyFullResize();
            }
        }

        internal void SetStockDetailHost(bool enabled)
        {
            _isStockDetailHost = enabled;
            UpdatePresentation();
        }

        private void UpdatePresentation()
        {
            // Compact mode applies when explicitly requested, or when the widget is hosted in
            // stock detail and the security is in an equity stock market.
            ApplyCompactPresentation(_compactPresentation || (_isStockDetailHost && _security.Market.IsEquityStockMarket()));
        }

        internal void SetCompactPresentation(bool enabled)
        {
            _compactPresentation = enabled;
            UpdatePresentation();
        }

        private void ApplyCompactPresentation(bool enabled)
        {
            if (_isCompactPresentationActive == enabled)
            {
                return;
            }

            _isCompactPresentationActive = enabled;
            // The header is kept visible in both modes; only the history indicator follows compact
            // mode.
            _tradeListView.SetHeaderVisible(true);
            _tradeListView.ShowHistoryIndicator = !enabled;

            if (Bounds.Width > 0 && Bounds.Height > 0)
            {
                // Layout only, with no data fetch, because the rows' content is unchanged.
                ApplyLayoutResizeOnly();
            }
        }

        private void OnRiseTypeChanged()
        {
            // The event is ignored while detached. The posted callback checks again because the
            // widget may be detached before it runs.
            if (VisualRoot == null) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (VisualRoot != null) RestartDataFeed();
            });
        }

        public override void Dispose()
        {
            // Teardown undoes the constructor's wiring, aborts a queued resize flush and stops
            // live updates before the data controller and the base are disposed.
            _riseTypeSubscription?.Dispose();
            _riseTypeSubscription = null;
            SizeChanged -= TradeHistoryWidget_SizeChanged;
            PropertyChanged -= TradeHistoryWidget_PropertyChanged;
            Loaded -= TradeHistoryWidget_Loaded;
            _tipBorder.PointerPressed -= Tipborder_PointerPressed;
            _tradeListView.RemoveHandler(InputElement.KeyDownEvent, GridHotKeyHandle);
            _tradeListView.PointerWheelChanged -= OnMouseWheel;
            _interactiveResizeOperation?.Abort();
            _interactiveResizeOperation = null;
            StopLiveUpdates();
            _dataController.Dispose();
            base.Dispose();
        }
    }
}
