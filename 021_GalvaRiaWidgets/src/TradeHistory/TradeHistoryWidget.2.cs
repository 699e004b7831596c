/*
 * Shows a scrolling list of individual trades for one security, keeping fetched rows in a cache
 * owned by TradeHistoryDataController and drawing the slice that starts at FirstIndex. Setting a
 * supported security resets the view and starts a reload under a new request generation.
 * RequestAllStartAsync then fetches the previous close and the newest rows, schedules the first UI
 * state and subscribes to live pushes, which merge into the cache and either follow the newest
 * trade or show a tip. Keys and the wheel move the selection inside the window, scroll the cache,
 * or at the top fetch older pages. The row count derived from the height sets both the window size
 * and how many rows are requested, and generation checks discard replies that belong to an earlier
 * session.
 */
#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Widgets.StreamingListBase;
using System.Diagnostics;

namespace GalvaRia.Widgets.TradeHistory;

public sealed class TradeHistoryWidget : StreamingListWidgetBase, ISecuritySettable, ISecuritySelectionReceiver
{
	private const double DefaultRowHeight = 26;
	private const double DefaultHeaderHeight = 16;
	/// <summary>
	/// Extra rows requested beyond the visible row count, so a window of 7 rows asks for 17 trades.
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
	private bool _isTradeHistorySupported = true;

	private TradeHistoryProfile _profile = new StockTradeHistoryProfile();
	/// <summary>
	/// Previous close passed to the profile when building rows; it stays NaN until
	/// RequestAllStartAsync has fetched it.
	/// </summary>
	private double _preClose = double.NaN;
	/// <summary>
	/// Display format for prices; it is replaced by CodeDecimalHelper.BuildDisplayFormat for each
	/// security once a session load passes its generation check.
	/// </summary>
	private string _priceFormat = "F2";

	private double _rowHeight = DefaultRowHeight;
	/// <summary>
	/// Number of whole rows that fit the body height; zero means no window can be drawn, and most
	/// load and navigation paths stop on it.
	/// </summary>
	private int _rowCount;

	private Security _security = Security.BadSecurity;
	/// <summary>
	/// Set while a history page request from the keyboard or wheel is in flight; Up and wheel-up
	/// skip navigation while it is set, and every exit of RequestHistoryDataAsync clears it.
	/// </summary>
	private bool _isKeyOrPageHold;
	private bool _isSizeChanging;
	private bool _isInteractiveResizeActive;
	private bool _hasPendingInteractiveResize;
	private Size _pendingInteractiveResizeSize;
	private DispatcherOperation? _interactiveResizeOperation;
	/// <summary>
	/// Cache index of the row shown at the top of the window; writing the backing field directly
	/// resets the anchor without redrawing.
	/// </summary>
	private int _firstIndex;
	/// <summary>
	/// Last window handed to the list view, kept so the next build can reuse row states whose
	/// source key and data are unchanged.
	/// </summary>
	private TradeHistoryVisibleWindowState _visibleWindowState = TradeHistoryVisibleWindowState.Empty;
	/// <summary>
	/// Set once an older-page request returns no new rows and nothing older than the current oldest
	/// row; it stops further older requests until a reload clears it.
	/// </summary>
	private bool _hasReachedHistoryStart;
	/// <summary>
	/// Request generation captured when the live subscription was made, so pushes that arrive after
	/// a resubscribe or reload can be told apart; -1 before any subscription.
	/// </summary>
	private volatile int _liveSubscriptionGeneration = -1;

	public bool IsDiyWidget { get; set; }

	public bool IsMultiStockPage { get; set; }

	public WidgetMode mode { get; set; }

	public Security security
	{
		get => _security;
		set
		{
			if (value != _security)
			{
				_security = value;
				SecurityChanged();
			}
		}
	}

	/// <summary>
	/// Each write clamps the index against the cached count and the row count and then redraws the
	/// window from a fresh snapshot of the cache.
	/// </summary>
	private int FirstIndex
	{
		get { return _firstIndex; }
		set
		{
			_firstIndex = _dataController.ClampFirstIndex(value, _rowCount);
			ShowDataToView(_firstIndex, _dataController.GetCachedItemsSnapshot());
		}
	}

	public TradeHistoryWidget()
	{
		_quoteCoreCenter = ServiceLocator.GetService<IQuoteDataCore>();
		_authCenter = ServiceLocator.GetService<IAuthenticationService>();
		_dataController = new TradeHistoryDataController(_quoteCoreCenter);
		_tradeListView = new TradeHistoryListView();
		_viewportController = new TradeHistoryViewportController();

		_tipBlock = new FxTextBlock
		{
			Padding = new Avalonia.Thickness(5, 2, 5, 2),
			Text = "有新的成交信息，点击查看"
		};

		_tipBorder = new FxBorder
		{
			CornerRadius = new CornerRadius(3),
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
			IsVisible = false
		};
		_unsupportedPanel = new GalvaRiaEmptyStatePanel("当前合约暂不支持")
		{
			IsVisible = false,
			IsIconVisible = false
		};

		// The list, the unsupported panel and the tip share one grid cell; the tip is added last
		// so it renders above the list, anchored bottom-centre.
		FxGrid grid = new();
		grid.Children.Add(_tradeListView);
		grid.Children.Add(_unsupportedPanel);
		grid.Children.Add(_tipBorder);
		Content = grid;

		_tipBorder.SetBackgroundKey("Brush.BorderActive");
		_tipBlock.SetForegroundKey("Brush.TextSecondary");
		GalvaRiaAutomation.SetControl(_tipBorder, "新成交提示", "点击查看最新成交信息", Avalonia.Automation.Peers.AutomationControlType.Button);

		_tipBorder.Child = _tipBlock;
		_tipBorder.PointerPressed += Tipborder_PointerPressed;

		_tradeListView.RowHeight = DefaultRowHeight;
		_tradeListView.HeaderHeight = DefaultHeaderHeight;

		// Registered for the tunnel phase, so page and arrow keys reach this handler and are
		// marked handled before the list view can act on them in the bubble phase.
		_tradeListView.AddHandler(InputElement.KeyDownEvent, GridHotKeyHandle, RoutingStrategies.Tunnel);
		_tradeListView.PointerWheelChanged += OnMouseWheel;
		SizeChanged += TradeHistoryWidget_SizeChanged;
		PropertyChanged += TradeHistoryWidget_PropertyChanged;
		Loaded += TradeHistoryWidget_Loaded;
		MinHeight = 22;
		MinWidth = 120;
	}

	/// <summary>
	/// A zero or negative size cannot hold any row, so the initial load is marked as deferred; a
	/// real size queues activation unless a drag resize is in progress, when EndInteractiveResize
	/// finishes the work.
	/// </summary>
	public override void Widget_SizeChanged(object? sender, SizeChangedEventArgs e)
	{
		base.Widget_SizeChanged(sender, e);
		var size = e.NewSize;
		if (size.Width <= 0 || size.Height <= 0)
		{
			MarkDeferredInitialLoad();
			return;
		}

		if (!_isInteractiveResizeActive)
		{
			QueueViewportActivation();
		}
	}

	/// <summary>
	/// Size changes are handled by the resize handlers in this class, so this override answers
	/// false for every old and new size.
	/// </summary>
	protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
	{
		return false;
	}

	/// <summary>
	/// Becoming visible always queues activation; a bounds change queues it only when
	/// ShouldQueueActivation agrees, given whether both cached rows and a non-zero row count exist.
	/// </summary>
	private void TradeHistoryWidget_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		if (e.Property == IsVisibleProperty
			&& e.NewValue is bool isVisible
			&& isVisible)
		{
			QueueViewportActivation();
		}
		else if (e.Property == BoundsProperty
			&& ShouldQueueActivation(GetCachedCount() > 0 && _rowCount > 0))
		{
			QueueViewportActivation();
		}
	}

	private void TradeHistoryWidget_Loaded(object? sender, RoutedEventArgs e)
	{
		QueueViewportActivation();
	}

	private void Tipborder_PointerPressed(object? sender, PointerPressedEventArgs e)
	{
		MoveViewportToLatest();
	}

	/// <summary>
	/// The _isSizeChanging guard drops SizeChanged raised while a resize is already being applied;
	/// during a drag the size is coalesced, otherwise the full resize, including data fetching,
	/// runs at once.
	/// </summary>
	private void TradeHistoryWidget_SizeChanged(object? sender, SizeChangedEventArgs e)
	{
		if (_isSizeChanging)
		{
			return;
		}

		if (_isInteractiveResizeActive)
		{
			HandleInteractiveResize(e.NewSize);
		}
		else
		{
			ApplyFullResize();
		}
	}

	/// <summary>
	/// Only the latest valid size is kept, and ??= makes sure one dispatcher operation is pending
	/// at a time, so many drag events collapse into one layout pass.
	/// </summary>
	private void HandleInteractiveResize(Size newSize)
	{
		if (newSize.Width <= 0 || newSize.Height <= 0 || double.IsNaN(newSize.Width) || double.IsNaN(newSize.Height))
			return;

		_hasPendingInteractiveResize = true;
		_pendingInteractiveResizeSize = newSize;

		_interactiveResizeOperation ??= Dispatcher.UIThread.InvokeAsync(FlushInteractiveResize);
	}

	/// <summary>
	/// Applies the stored size as layout only, without fetching data; _hasPendingInteractiveResize
	/// stays set so EndInteractiveResize still runs a full resize with data coverage.
	/// </summary>
	private void FlushInteractiveResize()
	{
		_interactiveResizeOperation = null;
		ApplyResizeCore(_pendingInteractiveResizeSize, false);
	}

	private void ApplyFullResize()
	{
		ApplyResizeWithinGuard(true);
	}

	private void ApplyLayoutResizeOnly()
	{
		ApplyResizeWithinGuard(false);
	}

	/// <summary>
	/// Reads the control's current Bounds rather than an event size, and clears the pending drag
	/// flag only after a resize has actually been applied to a positive size.
	/// </summary>
	private void ApplyResizeWithinGuard(bool allowDataFetch)
	{
		try
		{
			_isSizeChanging = true;
			var size = Bounds.Size;
			if (size.Height > 0 && size.Width > 0)
			{
				ApplyResizeCore(size, allowDataFetch);
				_hasPendingInteractiveResize = false;
			}
		}
		finally
		{
			_isSizeChanging = false;
		}
	}

	public override void BeginInteractiveResize()
	{
		_isInteractiveResizeActive = true;
		_hasPendingInteractiveResize = false;
	}

	/// <summary>
	/// Cancels any coalesced layout pass still queued, and runs one full resize only if a size
	/// arrived during the drag.
	/// </summary>
	public override void EndInteractiveResize()
	{
		if (_isInteractiveResizeActive)
		{
			_interactiveResizeOperation?.Abort();
			_interactiveResizeOperation = null;
			_isInteractiveResizeActive = false;

			if (_hasPendingInteractiveResize)
			{
				ApplyFullResize();
			}
		}
	}

	private void UpdateListViewLayout(Size availableSize)
	{
		ResizeRowHeight(availableSize.Height);
		_tradeListView.SetVisibleRowCount(_rowCount);

		ResizeColumnWidth(availableSize.Width);
	}

	/// <summary>
	/// Layout first, so the row count is current before the window is redrawn and before any
	/// backfill budget is worked out from it.
	/// </summary>
	private void ApplyResizeCore(Size availableSize, bool allowDataFetch)
	{
		UpdateListViewLayout(availableSize);
		RefreshVisibleWindowFromCache();

		if (allowDataFetch)
		{
			EnsureDataCoverageForCurrentSize();
		}
	}

	/// <summary>
	/// With no rows to fit or nothing cached, both the stored window and the list are emptied, so
	/// stale rows are not shown at a new size.
	/// </summary>
	private void RefreshVisibleWindowFromCache()
	{
		if (_rowCount > 0 && GetCachedCount() > 0)
		{
			AlignViewportToCurrentAnchor();
		}
		else
		{
			ResetVisibleWindowState();
			_tradeListView.ClearRows();
		}
	}

	/// <summary>
	/// Passes the row-count condition, the deferral callback, the attempt to reuse cached rows and
	/// the initial-load fallback to the base coverage flow.
	/// </summary>
	private void EnsureDataCoverageForCurrentSize()
	{
		ExecuteCoverageFlow(
			_rowCount > 0,
			MarkDeferredInitialLoad,
			TryReuseCachedCoverage,
			EnsureInitialDataForCurrentSize);
	}

	/// <summary>
	/// Cached rows are reused only when there are some; the window is then topped up to the new
	/// budget, the subscription is renewed and the deferred-load mark is cleared.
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
		return _isTradeHistorySupported
			&& _rowCount > 0
			&& HasUsableViewport()
			&& !Security.IsNullOrBad(_security);
	}

	/// <summary>
	/// For example, a 200-pixel body with a 26-pixel target gives 7 rows, and the actual height
	/// becomes floor(200 / 7) = 28 so the rows fill the body; a body under 26 pixels gives 0 rows
	/// and the default height.
	/// </summary>
	private void ResizeRowHeight(double availableHeight)
	{
		var bodyHeight = GetBodyHeight(availableHeight);
		if (bodyHeight <= 0)
		{
			_rowCount = 0;
			_tradeListView.RowHeight = DefaultRowHeight;
			return;
		}

		_rowCount = (int)(bodyHeight / _rowHeight);
		if (_rowCount > 0)
		{
			_tradeListView.RowHeight = Math.Max(1, Math.Floor(bodyHeight / _rowCount));
			return;
		}

		_tradeListView.RowHeight = DefaultRowHeight;
	}

	/// <summary>
	/// NaN, infinite or non-positive heights count as an empty body; with the header shown, its
	/// height and the header-to-body spacing are subtracted and the result floored at zero.
	/// </summary>
	private double GetBodyHeight(double availableHeight)
	{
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

		return Math.Max(0, bodyHeight);
	}

	private void ResizeColumnWidth(double availableWidth)
	{
		_tradeListView.SetColumnLayout(_profile.BuildColumnLayout(availableWidth, IsMultiStockPage, mode));
	}

	private IReadOnlyList<QuoteField> GetCurrentTradeFields()
	{
		return _profile.TradeFields;
	}

	/// <summary>
	/// The base initial-load flow gets the activation check, whether a full request is already
	/// running, the deferral test and action, the reuse attempt and the reload starter.
	/// </summary>
	private void EnsureInitialDataForCurrentSize()
	{
		ExecuteInitialLoadFlow(
			CanActivateViewport(),
			_dataController.IsRequestingFullData,
			ShouldDeferInitialLoad,
			DeferInitialLoad,
			TryReuseExistingSession,
			StartReloadTradeHistorySession);
	}

	private bool ShouldDeferInitialLoad()
	{
		return _rowCount <= 0 || !IsVisible;
	}

	/// <summary>
	/// An existing session counts only when rows are cached and at least one subscription is
	/// active; no reload is needed then.
	/// </summary>
	private bool TryReuseExistingSession()
	{
		if (GetCachedCount() <= 0 || _dataController.ActiveSubscriptionCount <= 0)
		{
			return false;
		}

		ClearDeferredInitialLoad();
		return true;
	}

	private void DeferInitialLoad()
	{
		QueueDeferredActivation(ActivateViewportIfNeeded);
	}

	private bool HasUsableViewport()
	{
		var size = Bounds.Size;
		return IsLoaded && IsVisible && size.Width > 0 && size.Height > 0;
	}

	private void QueueViewportActivation()
	{
		QueueActivation(ActivateViewportIfNeeded);
	}

	private void ActivateViewportIfNeeded()
	{
		if (!IsLoaded || !IsVisible)
		{
			return;
		}

		ExecuteViewportActivation(false);
	}

	private void ExecuteViewportActivation(bool resetToLatest)
	{
		ExecuteActivationFlow(
			resetToLatest,
			_viewportController.ResetToLatest,
			ApplyFullResize,
			CanActivateViewport,
			DeferViewportActivation,
			_dataController.ActiveSubscriptionCount,
			EnsureDataCoverageForCurrentSize);
	}

	private void DeferViewportActivation()
	{
		MarkDeferredInitialLoad();
	}

	/// <summary>
	/// Max keeps the budget above zero when no row fits, so a row count of 0 still yields 11.
	/// </summary>
	private int GetVisibleRequestBudget()
	{
		return Math.Max(1, _rowCount) + HistoryRequestPaddingCount;
	}

	/// <summary>
	/// Without rows or cache the anchor is simply reset to 0; otherwise the viewport controller
	/// picks the index that shows the newest trades.
	/// </summary>
	private void MoveViewportToLatest()
	{
		if (_rowCount <= 0 || GetCachedCount() <= 0)
		{
			_firstIndex = 0;
			return;
		}

		FirstIndex = _viewportController.MoveToLatest(GetCachedCount(), _rowCount);
	}

	/// <summary>
	/// Keeps whatever anchor the viewport controller holds, whether following the latest trade or a
	/// manual position, after the row or cached count has changed.
	/// </summary>
	private void AlignViewportToCurrentAnchor()
	{
		var count = GetCachedCount();
		if (_rowCount <= 0 || count <= 0)
		{
			_firstIndex = 0;
			return;
		}

		FirstIndex = _viewportController.ResolveFirstIndex(_firstIndex, count, _rowCount);
	}

	private bool IsViewportShowingLatest(int sourceCount)
	{
		return _viewportController.IsShowingLatest(_firstIndex, sourceCount, _rowCount);
	}

	private bool HasActiveTradeHistoryContext()
	{
		return _rowCount > 0
			&& GetCachedCount() > 0
			&& !Security.IsNullOrBad(_security);
	}

	private bool CanRequestVisibleBackfill(int visibleRequestBudget)
	{
		return !_dataController.IsRequestingVisibleData
			&& _rowCount > 0
			&& GetCachedCount() < visibleRequestBudget
			&& !Security.IsNullOrBad(_security);
	}

	/// <summary>
	/// Fetches count + 1 rows older than the oldest cached time, under a generation captured now;
	/// TryBeginVisibleDataRequest lets only one such request run, and the finally block releases it
	/// whatever the outcome.
	/// </summary>
	private async Task RequestAdditionalVisibleDataAsync(DateTime oldestCachedTime, int count)
	{
		if (count <= 0)
		{
			return;
		}

		int requestGeneration = _dataController.CaptureRequestGeneration();
		if (!_dataController.TryBeginVisibleDataRequest(requestGeneration))
		{
			return;
		}

		try
		{
			var generation = requestGeneration;
			var reply = await _dataController.RequestTradeHistoryAsync(_security, oldestCachedTime, count + 1, GetCurrentTradeFields());
			if (TryLoadReplyIntoCache(generation, reply, KeyAction.PageUp, count + 1, false))
			{
				await RunReplyUiStateAsync(requestGeneration, ApplyVisibleBackfillUiState);
			}
		}
		catch (Exception ex)
		{
			Trace.TraceWarning($"TradeHistoryWidget 补充可见区历史数据失败: {ex}");
		}
		finally
		{
			_dataController.EndVisibleDataRequest(requestGeneration);
		}
	}

	/// <summary>
	/// For example, a budget of 17 with 5 cached rows asks for 12 more, sent as 13 older rows;
	/// nothing is sent while another backfill runs or once the cache meets the budget.
	/// </summary>
	private void EnsureVisibleDataForCurrentSize()
	{
		var visibleRequestBudget = GetVisibleRequestBudget();
		if (!CanRequestVisibleBackfill(visibleRequestBudget))
		{
			return;
		}

		// A default DateTime has year 1, so the year test skips backfill when no real oldest time
		// is available.
		DateTime oldestCachedTime = GetOldestCachedTime();
		if (oldestCachedTime.Year >= 1970)
		{
			var needCount = visibleRequestBudget - GetCachedCount();
			if (needCount > 0)
			{
				_ = RequestAdditionalVisibleDataAsync(oldestCachedTime, needCount);
			}
		}
	}

	private DateTime GetOldestCachedTime()
	{
		return _dataController.GetOldestCachedTime();
	}

	/// <summary>
	/// Stops updates, clears cache, window and list, and returns the anchor to latest;
	/// invalidatePending decides whether outstanding requests lose their generation.
	/// </summary>
	private void ResetViewportForReload(bool invalidatePending = true)
	{
		StopLiveUpdates(invalidatePending);
		ResetCurrentViewState();
		_viewportController.ResetToLatest();
		_hasReachedHistoryStart = false;
		_tradeListView.SelectedIndex = -1;
		_tipBorder.IsVisible = false;
	}

	/// <summary>
	/// Skipped while a full load runs; otherwise the reload flow prepares a new generation, and the
	/// load starts only if TryBeginFullDataRequest accepts it, with RequestAllStartAsync releasing
	/// it in its finally block.
	/// </summary>
	private void ReloadTradeHistorySession(bool resetProfile = false)
	{
		if (_dataController.IsRequestingFullData)
		{
			return;
		}

		ExecuteReloadFlow(
			CanStartSessionReload(),
			MarkDeferredInitialLoad,
			() => PrepareReloadSession(resetProfile),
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
		ApplyLayoutResizeOnly();
		StartReloadTradeHistorySession();
	}

	private bool CanStartSessionReload()
	{
		return _isTradeHistorySupported
			&& HasUsableViewport()
			&& !Security.IsNullOrBad(_security)
			&& _rowCount > 0;
	}

	/// <summary>
	/// Creating the generation here means replies from an earlier session fail the later
	/// IsRequestGenerationActive checks made against this value.
	/// </summary>
	private int PrepareReloadSession(bool resetProfile)
	{
		if (resetProfile)
		{
			_profile.Reset(_security, _authCenter);
		}

		var requestGeneration = _dataController.CreateRequestGeneration();
		_viewportController.ResetToLatest();
		return requestGeneration;
	}

	/// <summary>
	/// The view is cleared before the profile is replaced so no rows built by the old profile
	/// remain; activation then goes through the base switch flow with the current visibility.
	/// </summary>
	private void SwitchTradeHistorySession(bool recreateProfile, bool resetProfile)
	{
		ResetViewportForReload();
		if (recreateProfile)
		{
			_profile = CreateProfileForSecurity(_security);
		}

		ExecuteSessionSwitchFlow(IsVisible, () => ActivateSwitchedSession(resetProfile));
	}

	private void ActivateSwitchedSession(bool resetProfile)
	{
		ResizeColumnWidth(Bounds.Width);
		ReloadTradeHistorySession(resetProfile);
	}

	/// <summary>
	/// An unsupported market shows the empty panel and stops; a supported one hides it and starts a
	/// fresh session with a new profile.
	/// </summary>
	private void SecurityChanged()
	{
		_isTradeHistorySupported = IsTradeHistorySupported(_security);
		if (!_isTradeHistorySupported)
		{
			ShowUnsupportedState();
			return;
		}

		SetUnsupportedStateVisible(false);
		SwitchTradeHistorySession(recreateProfile: true, resetProfile: true);
	}

	/// <summary>
	/// Null or bad securities count as supported so the list stays visible before a real security
	/// is set; only CommodityIndex and VIX markets are refused.
	/// </summary>
	private static bool IsTradeHistorySupported(Security security)
	{
		return Security.IsNullOrBad(security)
			|| (security.Market != Markets.CommodityIndex && security.Market != Markets.VIX);
	}

	private void ShowUnsupportedState()
	{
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
		_tradeListView.IsVisible = !visible;
	}

	private TradeHistoryProfile CreateProfileForSecurity(Security security)
	{
		if (Security.IsNullOrBad(security))
		{
			return new StockTradeHistoryProfile();
		}

		if (ShouldUseFuturesTradeHistoryProfile(security))
		{
			return new FuturesTradeHistoryProfile();
		}

		return new StockTradeHistoryProfile();
	}

	/// <summary>
	/// Futures, spot, options, arbitrage, custom arbitrage and futures-index markets use the
	/// futures profile; every other market uses the stock profile.
	/// </summary>
	private bool ShouldUseFuturesTradeHistoryProfile(Security security)
	{
		return security.Market.IsFutureOrSpot()
			|| security.Market.IsOption()
			|| security.Market.IsArbitrageMarket()
			|| security.Market.IsDiyArbitrageMarket()
			|| security.Market.IsFuturesIndex();
	}

	private int GetCachedCount()
	{
		return _dataController.GetCachedCount();
	}

	/// <summary>
	/// Page keys move by the visible row count, arrows by one row; Up is ignored while a history
	/// page is pending, but all four keys are marked handled.
	/// </summary>
	private void GridHotKeyHandle(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.PageUp)
		{
			NavigatePageAsync(true);
			e.Handled = true;
		}
		else if (e.Key == Key.PageDown)
		{
			NavigatePageAsync(false);
			e.Handled = true;
		}
		else if (e.Key == Key.Up)
		{
			if (!_isKeyOrPageHold)
			{
				_ = NavigateStepAsync(true);
			}
			e.Handled = true;
		}
		else if (e.Key == Key.Down)
		{
			_ = NavigateStepAsync(false);
			e.Handled = true;
		}
	}

	private void OnMouseWheel(object? sender, PointerWheelEventArgs e)
	{
		// Scrolling up the wheel follows the same guard as Key Up. A wheel-up event during a hold
		// is ignored.
		if (e.Delta.Y > 0)
		{
			if (!_isKeyOrPageHold)
			{
				_ = NavigateStepAsync(true);
			}
		}
		else
		{
			_ = NavigateStepAsync(false);
		}
	}

	/// <summary>
	/// The count is clamped first; zero rows stop navigation, and when nothing is selected the
	/// first row is selected and focused before moving.
	/// </summary>
	private Task NavigateAsync(bool isUp, int count)
	{
		count = NormalizeNavigationCount(count);
		if (count <= 0 || !EnsureSelectionForNavigation())
		{
			return Task.CompletedTask;
		}

		return isUp ? DoKeyUpAsync(count) : DoKeyDownAsync(count);
	}

	private Task NavigateStepAsync(bool isUp)
	{
		return NavigateAsync(isUp, 1);
	}

	private Task NavigatePageAsync(bool isUp)
	{
		return NavigateAsync(isUp, _tradeListView.VisibleRowCount);
	}

	private bool EnsureSelectionForNavigation()
	{
		if (_rowCount <= 0)
		{
			return false;
		}

		if (_tradeListView.SelectedIndex >= 0)
		{
			return true;
		}

		_tradeListView.SelectedIndex = 0;
		_tradeListView.Focus(NavigationMethod.Unspecified);
		return true;
	}

	/// <summary>
	/// A page never moves more than rowCount - 1 rows, so one row from the old window stays in
	/// view: 7 rows give at most 6, and a single row still moves 1.
	/// </summary>
	private int NormalizeNavigationCount(int count)
	{
		if (_rowCount <= 0)
		{
			return 0;
		}

		return Math.Clamp(count, 1, Math.Max(1, _rowCount - 1));
	}

	/// <summary>
	/// When the selection cannot move up inside the window, a top row at index 0 with older history
	/// left triggers a page request anchored at the current position; otherwise the window scrolls
	/// up.
	/// </summary>
	private async Task DoKeyUpAsync(int count)
	{
		if (!TryMoveSelectionUpWithinViewport(count))
		{
			if (ShouldRequestOlderHistory())
			{
				_viewportController.CaptureManualAnchor(_firstIndex, GetCachedCount(), _rowCount);
				await RequestHistoryDataAsync(KeyAction.KeyUp, count);
			}
			else
			{
				MoveViewportUp(count);
			}
		}
	}

	/// <summary>
	/// When the selection would pass the last row, it is pinned to the bottom row and the window
	/// either snaps to latest or scrolls down by count.
	/// </summary>
	private Task DoKeyDownAsync(int count)
	{
		if (TryMoveSelectionDownWithinViewport(count))
		{
			return Task.CompletedTask;
		}

		_tradeListView.SelectedIndex = Math.Max(0, _rowCount - 1);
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

	/// <summary>
	/// For example, selected row 5 and count 2 moves to row 3; selected row 3 with count 6 returns
	/// false, so the caller scrolls instead.
	/// </summary>
	private bool TryMoveSelectionUpWithinViewport(int count)
	{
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

	/// <summary>
	/// For example, with 7 rows, selected row 5 and count 2 reaches 7, which is past the last row,
	/// so the caller scrolls.
	/// </summary>
	private bool TryMoveSelectionDownWithinViewport(int count)
	{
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

	/// <summary>
	/// Older pages are requested only from the very first cached row, selected at the top, and only
	/// until the history start has been found.
	/// </summary>
	private bool ShouldRequestOlderHistory()
	{
		return _tradeListView.SelectedIndex == 0
			&& FirstIndex == 0
			&& !_hasReachedHistoryStart;
	}

	private void MoveViewportUp(int count)
	{
		_tradeListView.SelectedIndex = 0;
		FirstIndex = _viewportController.MoveManualBy(_firstIndex, -count, GetCachedCount(), _rowCount);
	}

	private void MoveViewportDown(int count)
	{
		FirstIndex = _viewportController.MoveManualBy(_firstIndex, count, GetCachedCount(), _rowCount);
	}

	/// <summary>
	/// StopLiveUpdates gets false so InvalidatePendingRequests is not called for the request now
	/// running; the generation is checked again after the previous-close await because a newer
	/// session may have begun.
	/// </summary>
	private async Task RequestAllStartAsync(int requestGeneration)
	{
		try
		{
			StopLiveUpdates(false);
			if (!HasUsableViewport() || Security.IsNullOrBad(_security) || _rowCount <= 0)
			{
				MarkDeferredInitialLoad();
				return;
			}

			_preClose = await _dataController.RequestPrevCloseAsync(_security);

			if (!_dataController.IsRequestGenerationActive(requestGeneration))
			{
				return;
			}

			_priceFormat = CodeDecimalHelper.BuildDisplayFormat(_security);

			await RequestTradeHistoryDataAndSubscribeAsync(requestGeneration);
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

	/// <summary>
	/// The first argument of 0 asks for the newest rows; the cache is cleared in the same step that
	/// loads them, and subscription follows only when the reply still belongs to the active
	/// generation.
	/// </summary>
	private async Task RequestTradeHistoryDataAndSubscribeAsync(int requestGeneration)
	{
		try
		{
			var requestCount = GetVisibleRequestBudget();
			CancelUiOperation();
			var generation = requestGeneration;
			var reply = await _dataController.RequestTradeHistoryAsync(_security, 0, requestCount, GetCurrentTradeFields());
			if (TryLoadReplyIntoCache(generation, reply, KeyAction.None, requestCount, true))
			{
				ScheduleReplyUiState(requestGeneration, ApplyInitialLoadUiState);
				EnsureTradeHistorySubscription();
			}
		}
		catch (Exception ex)
		{
			Trace.TraceWarning($"TradeHistoryWidget 请求成交明细并订阅失败: {ex}");
		}
	}

	/// <summary>
	/// Requests rows older than the top cached row; every exit that schedules no UI state clears
	/// the navigation hold itself.
	/// </summary>
	private async Task RequestHistoryDataAsync(KeyAction action, int count)
	{
		int requestGeneration;
		KeyValuePair<DateTime, TradeHistoryRowData> curIndexInfo;
		if (!TryPrepareHistoryNavigationRequest(out requestGeneration, out curIndexInfo))
		{
			return;
		}

		try
		{
			var requestCount = count + 2; // 有新数据，至少比行高多一行
			CancelUiOperation();
			var reply = await _dataController.RequestTradeHistoryAsync(_security, curIndexInfo.Key, requestCount, GetCurrentTradeFields());

			if (!_dataController.IsRequestGenerationActive(requestGeneration))
			{
				CompleteHistoryNavigation();
				return;
			}

			var insertedCount = LoadReplyIntoCache(reply, action, requestCount, false);
			// Updated before the zero check, so an empty page can still mark the start of history.
			UpdateHistoryStartBoundary(curIndexInfo.Key, reply, insertedCount);

			if (insertedCount == 0)
			{
				CompleteHistoryNavigation();
				return;
			}

			ScheduleReplyUiState(requestGeneration, r => ApplyHistoryNavigationUiState(requestGeneration, action));
		}
		catch (Exception ex)
		{
			CompleteHistoryNavigation();
			Trace.TraceWarning($"TradeHistoryWidget 请求历史成交数据失败: {ex}");
		}
	}

	/// <summary>
	/// New rows mean more may exist; no new rows plus no reply row older than the current oldest
	/// time means the start has been reached.
	/// </summary>
	private void UpdateHistoryStartBoundary(DateTime currentOldestTime, IHistoryTradeReplyData reply, int insertedCount)
	{
		if (insertedCount > 0)
		{
			_hasReachedHistoryStart = false;
			return;
		}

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

	/// <summary>
	/// The security is checked before dispatch to skip foreign pushes cheaply, and again on the UI
	/// thread together with the subscription generation, since either can change between the push
	/// and the dispatched callback.
	/// </summary>
	private void HistoryPushJob_Pushed(IPushJob<IHistoryTradeReplyData> pushjob, IHistoryTradeReplyData pushdata)
	{
		if (Security.IsNullOrBad(pushdata.Code) || pushdata.Code != _security)
			return;

		var subscriptionGeneration = _liveSubscriptionGeneration;
		_ = Dispatcher.UIThread.InvokeAsync(() =>
		{
			if (_liveSubscriptionGeneration != subscriptionGeneration
				|| !_dataController.IsRequestGenerationActive(subscriptionGeneration)
				|| Security.IsNullOrBad(pushdata.Code)
				|| pushdata.Code != _security)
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
			_tipBorder.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
		}
	}

	/// <summary>
	/// The tip is hidden whenever the new window ends at the newest cached row.
	/// </summary>
	private void ShowDataToView(int firstIndex, List<KeyValuePair<DateTime, TradeHistoryRowData>> dataList)
	{
		var visibleWindowState = BuildVisibleWindowState(firstIndex, dataList);
		_tradeListView.ApplyWindow(visibleWindowState);
		_visibleWindowState = visibleWindowState;

		if (IsViewportShowingLatest(dataList.Count))
		{
			_tipBorder.IsVisible = false;
		}
	}

	/// <summary>
	/// For example, with 7 rows, firstIndex 10 and 15 cached rows, view rows 0 to 4 show cache rows
	/// 10 to 14 and view rows 5 and 6 are empty.
	/// </summary>
	private TradeHistoryVisibleWindowState BuildVisibleWindowState(
		int firstIndex,
		IReadOnlyList<KeyValuePair<DateTime, TradeHistoryRowData>> dataList)
	{
		var rows = new TradeHistoryVisibleRowState[_rowCount];
		var reusableRows = BuildReusableVisibleRowMap();

		for (var viewIndex = 0; viewIndex < _rowCount; viewIndex++)
		{
			var sourceIndex = viewIndex + firstIndex;
			if (sourceIndex < 0 || sourceIndex >= dataList.Count)
			{
				rows[viewIndex] = TradeHistoryVisibleRowState.Empty;
				continue;
			}

			var item = dataList[sourceIndex];
			// A previous row state is reused only when its cache index, date key and data object
			// are all unchanged, so unchanged rows are not rebuilt.
			if (reusableRows.TryGetValue(sourceIndex, out var previousRow)
				&& previousRow.SourceKey == item.Key
				&& ReferenceEquals(previousRow.SourceData, item.Value))
			{
				rows[viewIndex] = previousRow;
				continue;
			}

			rows[viewIndex] = new TradeHistoryVisibleRowState(
				sourceIndex,
				item.Key,
				item.Value,
				item.Value.Display);
		}

		return new TradeHistoryVisibleWindowState(firstIndex, dataList.Count, rows);
	}

	/// <summary>
	/// Empty slots carry a negative source index and are left out, so only rows that came from the
	/// cache can be reused.
	/// </summary>
	private Dictionary<int, TradeHistoryVisibleRowState> BuildReusableVisibleRowMap()
	{
		var reusableRows = new Dictionary<int, TradeHistoryVisibleRowState>(_visibleWindowState.VisibleRowCount);
		foreach (var row in _visibleWindowState.Rows)
		{
			if (row.SourceIndex >= 0)
			{
				reusableRows[row.SourceIndex] = row;
			}
		}

		return reusableRows;
	}

	private KeyValuePair<DateTime, TradeHistoryRowData> GetCurIndexInfo(int index)
	{
		return _dataController.GetCachedItem(index);
	}

	private bool TryUpsertCacheItem(DateTime dateTime, TradeHistoryRowData data)
	{
		return _dataController.TryUpsertCacheItem(dateTime, data);
	}

	/// <summary>
	/// The profile state is saved before and restored after building rows, so normalizing a reply
	/// leaves no lasting profile state; only upserts reported as successful are counted.
	/// </summary>
	private int LoadReplyIntoCache(IHistoryTradeReplyData reply, KeyAction action, int requestCount, bool clearExistingRows)
	{
		if (clearExistingRows) // 仅在全量数据订阅中清空缓存
		{
			ClearCachedRows();
		}

		var profileState = _profile.CaptureState();
		var insertedCount = 0;
		foreach (var item in _profile.NormalizeReply(reply, action, requestCount))
		{
			var data = _profile.CreateRow(item, action, _priceFormat, _preClose);
			if (TryUpsertCacheItem(item.date_time, data))
			{
				insertedCount++;
			}
		}

		_profile.RestoreState(profileState);
		return insertedCount;
	}

	private bool TryLoadReplyIntoCache(int requestGeneration, IHistoryTradeReplyData reply, KeyAction action, int requestCount, bool clearExistingRows)
	{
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

	/// <summary>
	/// Runs the base navigation flow with the context check, a preparation step that captures the
	/// generation, sets the hold and reads the top cached row, a key-validity test and the
	/// completion callback.
	/// </summary>
	private bool TryPrepareHistoryNavigationRequest(
		out int requestGeneration,
		out KeyValuePair<DateTime, TradeHistoryRowData> curIndexInfo)
	{
		var preparedRequestGeneration = 0;
		var preparedCurIndexInfo = default(KeyValuePair<DateTime, TradeHistoryRowData>);

		var prepared = PrepareNavigationFlow(
			HasActiveTradeHistoryContext(),
			() =>
			{
				// 键盘/滚轮导航没有下载中对话框，只靠该标记防止上一页历史响应未返回前发起重复请求。
				preparedRequestGeneration = _dataController.CaptureRequestGeneration();
				_isKeyOrPageHold = true;
				preparedCurIndexInfo = GetCurIndexInfo(FirstIndex);
			},
			() => preparedCurIndexInfo.Key.Year >= 1970,
			CompleteHistoryNavigation);

		requestGeneration = preparedRequestGeneration;
		curIndexInfo = preparedCurIndexInfo;
		return prepared;
	}

	private void CompleteHistoryNavigation()
	{
		_isKeyOrPageHold = false;
	}

	private void ApplyVisibleBackfillUiState(int requestGeneration)
	{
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

	/// <summary>
	/// Rows are merged first; a push that adds nothing changes nothing, and one that adds rows
	/// follows the newest trade or shows the tip.
	/// </summary>
	private void ApplyPushUpdate(IHistoryTradeReplyData pushdata)
	{
		var countBeforeLoad = GetCachedCount();
		var wasShowingLatest = IsViewportShowingLatest(countBeforeLoad);
		var insertedCount = LoadReplyIntoCache(pushdata, KeyAction.Subscribe, pushdata.data.Count, false);
		if (insertedCount == 0)
		{
			return;
		}

		// The window also follows when it starts at 0 and the cache held no more than one window:
		// with 7 rows and 5 cached, a push keeps the list on the newest rows.
		if (wasShowingLatest || (FirstIndex == 0 && countBeforeLoad <= _rowCount))
		{
			MoveViewportToLatest();
		}
		else
		{
			ShowTipMessage();
		}
	}

	/// <summary>
	/// KeyUp and KeyDown move the window by one row, page actions by a full window, and any other
	/// action snaps to latest.
	/// </summary>
	private void ApplyReplyActionToFirstIndex(KeyAction action)
	{
		if (_rowCount <= 0)
		{
			return;
		}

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
		ClearCachedRows();
		ResetVisibleWindowState();
		_tradeListView.ClearRows();
		_firstIndex = 0;
	}

	private void ResetVisibleWindowState()
	{
		_visibleWindowState = TradeHistoryVisibleWindowState.Empty;
	}

	/// <summary>
	/// The generation is captured before subscribing so pushes delivered under this subscription
	/// pass the check in HistoryPushJob_Pushed.
	/// </summary>
	private void EnsureTradeHistorySubscription()
	{
		if (!HasUsableViewport() || Security.IsNullOrBad(_security))
		{
			return;
		}

		_liveSubscriptionGeneration = _dataController.CaptureRequestGeneration();
		_dataController.EnsureTradeHistorySubscription(
			_security,
			GetCurrentTradeFields(),
			HistoryPushJob_Pushed);
	}

	/// <summary>
	/// Queued UI work is cancelled and the tip hidden, so no reply scheduled before the stop can
	/// redraw the list afterwards.
	/// </summary>
	private void StopLiveUpdates(bool invalidatePending = true)
	{
		if (invalidatePending)
		{
			_dataController.InvalidatePendingRequests();
		}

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

	/// <summary>
	/// Only a market-initial for a matching market resets the session; the current profile is kept
	/// and reset rather than recreated.
	/// </summary>
	public override void MarketInitial(string? market)
	{
		if (IsMatchedMarketInitial(market))
		{
			LogHelper.Quote.LogInfo($"TradeHistoryWidget.MarketInitial: market={market}, security={_security}, action=SwitchTradeHistorySession");
			SwitchTradeHistorySession(recreateProfile: false, resetProfile: true);
		}
	}

	/// <summary>
	/// Showing the header shrinks the body, so a full resize recomputes the row count, but only
	/// once the control has a real size.
	/// </summary>
	public void ShowHeader()
	{
		_tradeListView.SetHeaderVisible(true);
		if (Bounds.Height > 0 && Bounds.Width > 0)
		{
			ApplyFullResize();
		}
	}

	/// <summary>
	/// Handlers are detached and the queued resize aborted before live updates stop, so no event or
	/// dispatcher callback reaches the disposed data controller.
	/// </summary>
	public override void Dispose()
	{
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
