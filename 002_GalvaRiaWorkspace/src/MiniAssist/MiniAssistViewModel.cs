/*
 * Drives a compact quote panel with three segments: futures watch list, stock watch list and
 * positions. Segment lists come from the watch-list service or the trade position data. They are
 * cached per segment, and one of them is shown in Items together with a separate capsule item.
 * Realtime quotes are subscribed for the capsule alone when collapsed and for a wider target set
 * when expanded. Pushes are buffered under a lock and applied on the UI thread by a one-second
 * flush timer. Three version counters let newer calls discard older async results. Trade events
 * and a one-second reconcile timer keep PositionAccount pointing at a live account.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.Workspace.MiniAssist.Settings;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Workspace.MiniAssist;

public sealed class MiniAssistViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Operations taking this long or longer are logged at info level by LogIfSlow; faster ones
    /// leave no log line.
    /// </summary>
    private static readonly TimeSpan SlowOperationLogThreshold = TimeSpan.FromMilliseconds(1000);
    /// <summary>
    /// Each tick re-runs QueueNightSessionRefresh, so the capsule's night-session flag is
    /// re-evaluated once a minute while a capsule exists.
    /// </summary>
    private static readonly TimeSpan NightSessionRefreshInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The same field list goes to the one-shot RequestRealtimeV2 snapshot and to
    /// SubscribeRealtimeV2, so initial values and later pushes cover the same fields.
    /// </summary>
    private static readonly QuoteField[] QuoteRequestFields =
    [
        QuoteFields.security_name,
        QuoteFields.latest,
        QuoteFields.rise_amount,
        QuoteFields.futures_rise_amount,
        QuoteFields.rise_amount_byPreClose,
        QuoteFields.rise_amount_byOpen,
        QuoteFields.rise_percentage,
        QuoteFields.rise_percentage_byPreClose,
        QuoteFields.rise_percentage_byOpen,
        QuoteFields.futures_rise_percentage,
        QuoteFields.prev_close,
        QuoteFields.pre_settlement,
        QuoteFields.open,
        QuoteFields.upperlim,
        QuoteFields.lowerlim,
        QuoteFields.full_code
    ];

    private readonly MiniAssistSettingsStore _settingsStore;
    private readonly IWatchListService _watchListService;
    private readonly IQuoteDataCore _quoteDataCore;
    private readonly ISecuritySelectionDispatcher _securitySelectionDispatcher;
    /// <summary>
    /// Started from OnRealtimePushed and stopped by FlushPendingQuoteFields itself once a tick
    /// finds nothing pending, so it only runs while pushes arrive.
    /// </summary>
    private readonly DispatcherTimer _quoteFlushTimer;
    private readonly DispatcherTimer _nightSessionRefreshTimer;
    /// <summary>
    /// Started in the constructor and never stopped until Dispose; its handler returns early unless
    /// the panel is enabled and expanded.
    /// </summary>
    private readonly DispatcherTimer _positionReconcileTimer;
    /// <summary>
    /// Guards _subscribedSecurities and _pendingPushFields, which push threads write and the
    /// UI-thread flush reads and clears.
    /// </summary>
    private readonly object _pushLock = new();
    /// <summary>
    /// Guards _pushJobs only; the jobs themselves are detached and stopped outside this lock.
    /// </summary>
    private readonly object _subscriptionLock = new();
    /// <summary>
    /// Keyed by Security.ToString() case-insensitively, matching the SecurityKey lookups in
    /// FlushPendingQuoteFields. Later pushes overwrite earlier values per field, so several pushes
    /// within one flush interval collapse into one bag per security.
    /// </summary>
    private readonly Dictionary<string, Dictionary<QuoteField, object>> _pendingPushFields =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IPushJob<IRealTimePushData>> _pushJobs = new();
    private readonly List<Security> _subscribedSecurities = new();
    private readonly object _segmentCacheLock = new();
    /// <summary>
    /// Lists are stored and replaced whole rather than edited in place here, so a caller holding a
    /// list returned under _segmentCacheLock can enumerate it after the lock is released.
    /// </summary>
    private readonly Dictionary<MiniAssistSegment, IReadOnlyList<MiniAssistQuoteItem>> _segmentItemsCache = new();
    private MiniAssistSettings _settings;
    private ITrade? _trade;
    private IDisposable? _riseTypeSubscription;
    /// <summary>
    /// Each of the three counters is bumped with Interlocked when work starts and compared after
    /// every await; a mismatch means a newer call began and the older result is dropped.
    /// </summary>
    private int _loadVersion;
    private int _quoteSubscriptionVersion;
    private int _nightSessionRefreshVersion;
    private bool _isEnabled;
    private bool _isExpanded;
    private bool _hasDisplayContent;
    private bool _isLoading;
    private string _statusText = string.Empty;
    /// <summary>
    /// HookTradeEvents is called from many entry points; this flag keeps the handlers attached at
    /// most once.
    /// </summary>
    private bool _tradeEventsHooked;
    private bool _disposed;
    private MiniAssistSegment _activeSegment;
    private MiniAssistQuoteItem? _selectedItem;
    private MiniAssistQuoteItem? _capsuleItem;
    private BrokerAccount? _positionAccount;

    /// <summary>
    /// Only the reconcile timer starts here; the flush timer waits for the first push and the
    /// night-session timer for the first capsule.
    /// </summary>
    public MiniAssistViewModel(
        MiniAssistSettingsStore settingsStore,
        IWatchListService watchListService,
        IQuoteDataCore quoteDataCore,
        ISecuritySelectionDispatcher securitySelectionDispatcher)
    {
        _settingsStore = settingsStore;
        _watchListService = watchListService;
        _quoteDataCore = quoteDataCore;
        _securitySelectionDispatcher = securitySelectionDispatcher;
        _settings = _settingsStore.Load();
        _isEnabled = _settings.Enabled;
        _activeSegment = _settings.ActiveSegment;
        _quoteFlushTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // The flush is driven by the timer instead of by each push, which caps UI updates at about
        // one per second however fast pushes arrive.
        _quoteFlushTimer.Tick += (_, _) => FlushPendingQuoteFields();
        _nightSessionRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = NightSessionRefreshInterval
        };
        _nightSessionRefreshTimer.Tick += (_, _) => QueueNightSessionRefresh();
        _positionReconcileTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _positionReconcileTimer.Tick += (_, _) => ReconcilePositionAccountWhileExpanded();
        _positionReconcileTimer.Start();

        _watchListService.WatchListChanged += OnWatchListChanged;
        _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnRiseTypeChanged());
        // If the trade service is not registered yet, nothing is hooked and the flag stays false,
        // so later calls to HookTradeEvents try again.
        HookTradeEvents();
    }

    /// <summary>
    /// The list shown by the panel; ReplaceItems and ClearCollections replace its whole contents.
    /// </summary>
    public ObservableCollection<MiniAssistQuoteItem> Items { get; } = new();

    /// <summary>三态趋势灯跳动通知：参数是本次刷新到行情的 SecurityKey。</summary>
    public event Action<IReadOnlyCollection<string>>? TrendTicked;

    public bool IsEnabled
    {
        get => _isEnabled;
        private set => SetProperty(ref _isEnabled, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        private set => SetProperty(ref _isExpanded, value);
    }

    public bool HasDisplayContent
    {
        get => _hasDisplayContent;
        private set => SetProperty(ref _hasDisplayContent, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public MiniAssistSegment ActiveSegment
    {
        get => _activeSegment;
        private set => SetProperty(ref _activeSegment, value);
    }

    public MiniAssistQuoteItem? SelectedItem
    {
        get => _selectedItem;
        private set => SetProperty(ref _selectedItem, value);
    }

    public MiniAssistQuoteItem? CapsuleItem
    {
        get => _capsuleItem;
        private set
        {
            // SetProperty returns false for the same reference, so reassigning the current capsule
            // neither resets its night flag nor queues another check.
            if (!SetProperty(ref _capsuleItem, value))
            {
                return;
            }

            // The flag is cleared at once so a new capsule never shows the previous capsule's
            // night state while the async check runs. Setting null reaches
            // QueueNightSessionRefresh, which then stops the timer.
            value?.SetNightSession(false);
            QueueNightSessionRefresh();
        }
    }

    public BrokerAccount? PositionAccount
    {
        get => _positionAccount;
        private set => SetProperty(ref _positionAccount, value);
    }

    public async Task InitializeAsync()
    {
        HookTradeEvents();
        // The account is settled on the UI thread before loading, because LoadPositionItems reads
        // PositionAccount to build the positions segment.
        await Dispatcher.UIThread.InvokeAsync(EnsurePositionAccountInitialized);
        if (IsEnabled)
        {
            await LoadInitialSegmentsAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An unchanged value returns early, so nothing is saved or reloaded. A real change is
    /// persisted with HasUserConfiguredEnabled set to true.
    /// </summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        if (IsEnabled == enabled)
        {
            return;
        }

        IsEnabled = enabled;
        _settings.Enabled = enabled;
        _settings.HasUserConfiguredEnabled = true;
        _settingsStore.Save(_settings);

        if (!enabled)
        {
            // Disabling stops quotes and clears the list, the caches and the capsule, so a later
            // enable starts from a full reload rather than from stale caches.
            StopQuoteSubscription();
            ClearCollections();
            IsExpanded = false;
            return;
        }

        HookTradeEvents();
        await Dispatcher.UIThread.InvokeAsync(EnsurePositionAccountInitialized);
        await LoadInitialSegmentsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Re-reads settings from the store because the store may hold different values after login.
    /// isEnabled is taken from those settings up front, so the branch below follows them and not
    /// the current property.
    /// </summary>
    public async Task ReloadAfterLoginAsync()
    {
        HookTradeEvents();
        var latestSettings = _settingsStore.Load();
        var isEnabled = latestSettings.Enabled;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _settings = latestSettings;
            IsEnabled = latestSettings.Enabled;
            ActiveSegment = latestSettings.ActiveSegment;
            if (!latestSettings.Enabled)
            {
                StopQuoteSubscription();
                ClearCollections();
                IsExpanded = false;
            }
        });

        if (!isEnabled)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(EnsurePositionAccountInitialized);
        await LoadInitialSegmentsAsync().ConfigureAwait(false);
    }

    public void SetPositionAccount(BrokerAccount? account)
    {
        // An account the trade caller manager does not report as existing resolves to null, which
        // clears the positions segment instead of showing an unknown account.
        ApplyPositionAccountAndRefresh(ResolveLiveAccount(account));
    }

    internal void RefreshPositionAccountFromTradeCenter()
    {
        ApplyPositionAccountAndRefresh(ResolveDefaultPositionAccount());
    }

    /// <summary>
    /// Keeps the current account while the manager still reports it. Otherwise it falls back to the
    /// current trading account or the first listed one. ApplyPositionAccountAndRefresh ignores an
    /// unchanged value, so calling this every second is cheap.
    /// </summary>
    internal void EnsurePositionAccountSynchronized()
    {
        if (_disposed)
        {
            return;
        }

        HookTradeEvents();
        var account = PositionAccount;
        if (account != null && ResolveLiveAccount(account) != null)
        {
            return;
        }

        ApplyPositionAccountAndRefresh(ResolveDefaultPositionAccount());
    }

    private void ReconcilePositionAccountWhileExpanded()
    {
        if (_disposed || !IsEnabled || !IsExpanded)
        {
            return;
        }

        EnsurePositionAccountSynchronized();
    }

    public void ClearPositionAccountIfMatches(BrokerAccount account)
    {
        // The same policy used for login changes decides here, with isAdd false, whether the given
        // account is the one in use. If it is, positions are cleared.
        if (MiniAssistPositionRefreshPolicy.ShouldClearAfterAccountLoginChanged(account, PositionAccount, isAdd: false))
        {
            ApplyPositionAccountAndRefresh(null);
        }
    }

    public async Task ToggleExpandedAsync()
    {
        await SetExpandedAsync(!IsExpanded).ConfigureAwait(false);
    }

    /// <summary>
    /// Expanding first syncs the account on the UI thread. An empty list then triggers a full
    /// segment load. Otherwise only the subscription is rebuilt, because the expanded and collapsed
    /// states subscribe different targets.
    /// </summary>
    public async Task SetExpandedAsync(bool expanded)
    {
        if (!MiniAssistVisibilityPolicy.CanChangeExpanded(IsEnabled, IsExpanded, expanded))
        {
            return;
        }

        if (expanded)
        {
            await Dispatcher.UIThread.InvokeAsync(EnsurePositionAccountSynchronized);
        }

        IsExpanded = expanded;
        if (expanded && Items.Count == 0)
        {
            await LoadSegmentAsync(ActiveSegment).ConfigureAwait(false);
        }
        else
        {
            await RefreshQuoteSubscriptionAsync().ConfigureAwait(false);
        }
    }

    public void SaveDockPosition(int x, int y)
    {
        _settings.DockPosition = new MiniAssistDockPosition { X = x, Y = y };
        _settingsStore.Save(_settings);
    }

    public MiniAssistDockPosition GetDockPosition()
    {
        return _settings.DockPosition;
    }

    public async Task LoadSegmentAsync(
        MiniAssistSegment segment,
        bool forceRefresh = false,
        string? preferredSelectionKey = null)
    {
        if (!IsEnabled)
        {
            return;
        }

        // The preferred key is read on the UI thread before the version bump, so the current
        // selection can survive the reload.
        preferredSelectionKey ??= await Dispatcher.UIThread.InvokeAsync(() => ResolveCurrentSelectionKey(segment));

        var stopwatch = Stopwatch.StartNew();
        // The version is bumped before the cache check, so even a cache hit supersedes an older
        // query still in flight. That query's result is then dropped at its version check.
        var version = Interlocked.Increment(ref _loadVersion);
        if (!forceRefresh && TryGetCachedSegmentItems(segment, out var cachedItems))
        {
            await Dispatcher.UIThread.InvokeAsync(() => ApplySegmentItems(segment, cachedItems, preferredSelectionKey));
            QueueQuoteSubscriptionRefresh();
            LogIfSlow($"LoadSegmentAsync(cache:{segment}, count={cachedItems.Count})", stopwatch);
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsLoading = true;
            StatusText = "加载中...";
            ActiveSegment = segment;
        });

        try
        {
            IReadOnlyList<MiniAssistQuoteItem> nextItems = segment switch
            {
                MiniAssistSegment.FuturesWatchList => await LoadWatchListItemsAsync(futuresOnly: true).ConfigureAwait(false),
                MiniAssistSegment.StockWatchList => await LoadWatchListItemsAsync(futuresOnly: false).ConfigureAwait(false),
                MiniAssistSegment.Positions => LoadPositionItems(),
                _ => Array.Empty<MiniAssistQuoteItem>()
            };

            // A newer load started meanwhile: this result touches neither cache nor Items, and the
            // newer load sets the loading and status state.
            if (version != _loadVersion)
            {
                return;
            }

            UpdateSegmentCache(segment, nextItems);

            await Dispatcher.UIThread.InvokeAsync(() =>
                ApplySegmentItems(segment, nextItems, preferredSelectionKey));

            QueueQuoteSubscriptionRefresh();
            LogIfSlow($"LoadSegmentAsync(query:{segment}, count={nextItems.Count})", stopwatch);
        }
        catch (Exception ex)
        {
            // Failed loads are not cached, so the next visit queries again. ApplySegmentItems
            // first sets the empty-list text, and the failure text then replaces it.
            LogHelper.Quote.LogError($"MiniAssistViewModel.LoadSegmentAsync failed: {ex}");
            if (version == _loadVersion)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ApplySegmentItems(segment, Array.Empty<MiniAssistQuoteItem>(), preferredSelectionKey);
                    StatusText = "加载失败";
                });
            }
        }
    }

    /// <summary>
    /// A list click sets both the list selection and the capsule and saves it as non-transient,
    /// because the item came from a segment list.
    /// </summary>
    public void SelectItem(MiniAssistQuoteItem item)
    {
        SelectedItem = item;
        CapsuleItem = item;
        SaveCapsuleSelection(item, isTransientSearchSelection: false);
    }

    public MiniAssistQuoteItem? SelectItemAt(int index)
    {
        // Out-of-range indexes, including any index on an empty list, return null and leave the
        // selection unchanged.
        if (index < 0 || index >= Items.Count)
        {
            return null;
        }

        var item = Items[index];
        SelectItem(item);
        return item;
    }

    public bool CanReorder(MiniAssistQuoteItem item)
    {
        // An item may be dragged only if it belongs to the active segment, that segment is a watch
        // list, and the service allows changes to that list type.
        var isSupportedSegment = item.SourceSegment == ActiveSegment
            && ActiveSegment is MiniAssistSegment.FuturesWatchList or MiniAssistSegment.StockWatchList;
        return isSupportedSegment && CanReorderCurrentSegment();
    }

    public void OpenInMainWindow(MiniAssistQuoteItem item, Control sourceControl)
    {
        // Items with a null or bad security are not dispatched to the main page.
        if (Security.IsNullOrBad(item.Security))
        {
            return;
        }

        _securitySelectionDispatcher.Dispatch(
            sourceControl,
            item.Security,
            SecuritySelectionScopeKind.MainPage,
            SecuritySelectionSource.UserInteraction);
    }

    public void ApplySearchSelection(SecuritySearchSelection selection, Control sourceControl)
    {
        if (Security.IsNullOrBad(selection.Security))
        {
            return;
        }

        // The capsule is resolved against both the visible items and every cached segment, so an
        // existing item instance with its quote state can be reused.
        var cachedItemsSnapshot = GetCachedItemsSnapshot();
        CapsuleItem = MiniAssistSelectionResolver.ResolveSearchCapsule(
            selection,
            Items,
            cachedItemsSnapshot);

        // It is transient when it matches no visible or cached item. On startup only transient
        // selections are rebuilt from the saved key alone.
        var isTransientSearchSelection = !Items.Contains(CapsuleItem) && !cachedItemsSnapshot.Contains(CapsuleItem);
        SaveCapsuleSelection(CapsuleItem, isTransientSearchSelection);
        // Fire-and-forget, so a capsule that came from search gets quotes even while collapsed and
        // not listed.
        _ = RefreshQuoteSubscriptionAsync();
        _securitySelectionDispatcher.Dispatch(
            sourceControl,
            selection.Security,
            SecuritySelectionScopeKind.MainPage,
            SecuritySelectionSource.SearchSelection);
    }

    public async Task RemoveAsync(MiniAssistQuoteItem item)
    {
        // Only watch-list segments can be changed; positions and bad securities are ignored
        // without a status message.
        if (!CanMutateCurrentSegment() || Security.IsNullOrBad(item.Security))
        {
            return;
        }

        var result = await _watchListService.RemoveAsync(item.Security).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
                StatusText = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "移出失败" : result.ErrorMessage);
            return;
        }

        // On success the segment cache is dropped and reloaded with forceRefresh, so the list
        // follows the service's new contents.
        RemoveSegmentCache(ActiveSegment);
        await LoadSegmentAsync(ActiveSegment, forceRefresh: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Two steps: the reorder is shown at once on the calling thread, and then it is saved. A
    /// failed save restores the snapshot taken in the first step.
    /// </summary>
    public async Task MoveToIndexAsync(MiniAssistQuoteItem item, int targetIndex)
    {
        if (!TryApplyOptimisticReorder(item, targetIndex, out var rollback))
        {
            return;
        }

        await SaveReorderAsync(item, rollback);
    }

    public Task MoveToTopAsync(MiniAssistQuoteItem item)
    {
        return MoveToIndexAsync(item, 0);
    }

    public bool TryApplyOptimisticReorder(
        MiniAssistQuoteItem item,
        int targetIndex,
        out ReorderRollback rollback)
    {
        rollback = default;
        if (!CanReorder(item) || Security.IsNullOrBad(item.Security))
        {
            return false;
        }

        var segment = ActiveSegment;
        var currentItems = Items.ToList();
        // Clamped to [0, Count]; for example a drop at index 9 in a five-item list becomes 5.
        targetIndex = Math.Clamp(targetIndex, 0, currentItems.Count);
        var nextItems = ReorderWatchListItems(currentItems, item.SecurityKey, targetIndex);
        // A move that leaves the order unchanged returns false, so no service call and no rollback
        // are needed.
        if (HasSameSecurityOrder(currentItems, nextItems))
        {
            return false;
        }

        // The rollback holds a copy of the list taken before the move, the list type and target
        // index for the service call, and the dragged key for re-selection.
        rollback = new ReorderRollback(
            segment,
            currentItems,
            ResolveCurrentWatchListType(),
            targetIndex,
            item.SecurityKey);
        // Items and cache are both updated, so a cache hit during the save shows the new order.
        ApplySegmentItems(segment, nextItems, preferredSelectionKey: item.SecurityKey);
        UpdateSegmentCache(segment, nextItems);
        return true;
    }

    public async Task SaveReorderAsync(MiniAssistQuoteItem item, ReorderRollback rollback)
    {
        var segment = rollback.Segment;
        // The service takes the clamped target index from the optimistic step, not an index from
        // the rebuilt local list.
        var result = await _watchListService
            .MoveToIndexAsync(item.Security, rollback.WatchListType, rollback.TargetIndex)
            .ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // On failure the previous list goes back into Items and the cache, and the service
            // error text, or a default text, is shown.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ApplySegmentItems(segment, rollback.PreviousItems, rollback.PreferredSelectionKey);
                UpdateSegmentCache(segment, rollback.PreviousItems);
                StatusText = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "排序失败" : result.ErrorMessage;
            });
            return;
        }

        // The list is rebuilt in the order the service returned, reusing existing item instances
        // by key so their quote values carry over.
        var reorderedItems = BuildWatchListItems(
            result.Securities,
            segment,
            rollback.PreviousItems);
        // The cache takes the confirmed order even when the user has since switched segments.
        // Items change only when that segment is still active and the order differs.
        UpdateSegmentCache(segment, reorderedItems);

        var applied = false;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ActiveSegment != segment)
            {
                return;
            }

            if (!HasSameSecurityOrder(Items, reorderedItems))
            {
                ApplySegmentItems(segment, reorderedItems, rollback.PreferredSelectionKey);
            }

            applied = true;
        });

        // The subscription is refreshed only when the confirmed list is still on screen.
        if (applied)
        {
            QueueQuoteSubscriptionRefresh();
        }
    }

    /// <summary>
    /// Repeated calls do nothing. The flag is set first, so HookTradeEvents and queued trade
    /// callbacks that check it return early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _watchListService.WatchListChanged -= OnWatchListChanged;
        _riseTypeSubscription?.Dispose();
        UnhookTradeEvents();
        StopQuoteSubscription();
        _quoteFlushTimer.Stop();
        _positionReconcileTimer.Stop();
        StopNightSessionRefresh();
    }

    private async Task<IReadOnlyList<MiniAssistQuoteItem>> LoadWatchListItemsAsync(bool futuresOnly)
    {
        try
        {
            var result = await _watchListService.QueryAsync(futuresOnly).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                // The status is set here before the throw. Callers that swallow the exception,
                // such as LoadWatchListItemsOrNullAsync, still leave this message visible.
                var message = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "自选加载失败" : result.ErrorMessage;
                await Dispatcher.UIThread.InvokeAsync(() =>
                    StatusText = message);
                throw new InvalidOperationException(message);
            }

            var segment = futuresOnly ? MiniAssistSegment.FuturesWatchList : MiniAssistSegment.StockWatchList;
            // Bad securities are filtered out and duplicates removed case-insensitively by key,
            // keeping the first; for example [A, a, B] becomes [A, B]. The code serves as the
            // initial display name.
            return result.Securities
                .Where(Security.IsGood)
                .GroupBy(security => security.ToString(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(security => new MiniAssistQuoteItem(security, security.Code.ToString(), segment))
                .ToList();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistViewModel.LoadWatchListItemsAsync failed: futuresOnly={futuresOnly}, ex={ex}");
            throw;
        }
    }

    /// <summary>
    /// Null marks a failed query, as opposed to an empty list, so UpdateAllSegmentCaches can leave
    /// that segment uncached.
    /// </summary>
    private async Task<IReadOnlyList<MiniAssistQuoteItem>?> LoadWatchListItemsOrNullAsync(bool futuresOnly)
    {
        try
        {
            return await LoadWatchListItemsAsync(futuresOnly).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs synchronously on the caller's thread. A missing trade service or account yields an
    /// empty list, and exceptions are logged and also yield an empty list. A positions failure is
    /// therefore cached as empty, unlike a failed watch-list query.
    /// </summary>
    private IReadOnlyList<MiniAssistQuoteItem> LoadPositionItems()
    {
        try
        {
            var trade = ResolveTrade();
            var account = PositionAccount;
            if (trade == null || account == null)
            {
                return Array.Empty<MiniAssistQuoteItem>();
            }

            return MiniAssistPositionItemFactory.Create(trade.PositionDataCenter.Get(account));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistViewModel.LoadPositionItems failed: {ex}");
            return Array.Empty<MiniAssistQuoteItem>();
        }
    }

    private void ReplaceItems(
        MiniAssistSegment segment,
        IReadOnlyList<MiniAssistQuoteItem> nextItems,
        string? preferredSelectionKey = null)
    {
        // Items are added one at a time into the existing observable collection, so bound views
        // keep the same collection instance.
        Items.Clear();
        foreach (var item in nextItems)
        {
            Items.Add(item);
        }

        if (MiniAssistSelectionResolver.ShouldPreserveCapsuleAcrossSegmentChange(CapsuleItem, segment))
        {
            // 悬浮胶囊不随分段切换替换：保留当前胶囊，清空列表选中。
            SelectedItem = null;
        }
        else
        {
            // 优先级：当前胶囊 > 首选键 > 首条 > 缓存首条。
            var capsuleKey = CapsuleItem?.SecurityKey ?? preferredSelectionKey;
            SelectedItem = MiniAssistSelectionResolver.Resolve(Items, capsuleKey);
            CapsuleItem = SelectedItem
                ?? Items.FirstOrDefault()
                ?? GetCachedItemsSnapshot().FirstOrDefault();
        }
        // Display content follows the capsule, not the list: an empty segment can still show a
        // capsule kept from another segment.
        HasDisplayContent = CapsuleItem != null;
    }

    private async Task RefreshQuoteSubscriptionAsync()
    {
        // 先取消旧订阅，再用新标的订阅，保证切换合约不会重叠接收。
        var stopwatch = Stopwatch.StartNew();
        // The version is taken before the first await, so any later refresh or
        // StopQuoteSubscription invalidates this one at the next check.
        var subscriptionVersion = Interlocked.Increment(ref _quoteSubscriptionVersion);
        try
        {
            var targets = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsExpanded)
                {
                    return CapsuleItem != null
                        ? (IReadOnlyList<MiniAssistQuoteItem>)[CapsuleItem]
                        : Array.Empty<MiniAssistQuoteItem>();
                }

                return MiniAssistSelectionResolver.ResolveExpandedSubscriptionTargets(Items, CapsuleItem);
            });

            if (subscriptionVersion != Volatile.Read(ref _quoteSubscriptionVersion))
            {
                return;
            }

            // Stops the previous jobs without bumping the version again, because this call owns
            // the current version.
            StopQuoteSubscription(invalidateVersion: false);
            if (targets.Count == 0)
            {
                return;
            }

            var securities = targets
                .Select(item => item.Security)
                .Where(Security.IsGood)
                .ToList();
            if (securities.Count == 0)
            {
                return;
            }

            // Rechecked under the lock, because a stop on another thread may have cleared the list
            // after the earlier check.
            lock (_pushLock)
            {
                if (subscriptionVersion != Volatile.Read(ref _quoteSubscriptionVersion))
                {
                    return;
                }

                _subscribedSecurities.Clear();
                _subscribedSecurities.AddRange(securities);
            }

            // A one-shot snapshot fills the targets with current values before any push arrives.
            // The reply is keyed by Security and applied on the UI thread.
            var reply = await _quoteDataCore
                .RequestRealtimeV2(securities, QuoteRequestFields)
                .ConfigureAwait(false);
            if (subscriptionVersion != Volatile.Read(ref _quoteSubscriptionVersion))
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (subscriptionVersion != Volatile.Read(ref _quoteSubscriptionVersion))
                {
                    return;
                }

                foreach (var item in targets)
                {
                    if (reply.data.TryGetValue(item.Security, out var fields))
                    {
                        item.ApplyQuoteFields(fields);
                    }
                }
            });

            // Push jobs are created after the snapshot. The version is checked twice, once outside
            // and once inside the lock, before the jobs are attached.
            var pushJobs = _quoteDataCore
                .SubscribeRealtimeV2(securities, QuoteRequestFields)
                .ToList();
            var subscribed = false;
            if (subscriptionVersion == Volatile.Read(ref _quoteSubscriptionVersion))
            {
                lock (_subscriptionLock)
                {
                    if (subscriptionVersion == Volatile.Read(ref _quoteSubscriptionVersion))
                    {
                        foreach (var pushJob in pushJobs)
                        {
                            pushJob.Pushed += OnRealtimePushed;
                            _pushJobs.Add(pushJob);
                        }

                        subscribed = true;
                    }
                }
            }

            // Superseded during subscribing: the fresh jobs are stopped at once, so no unattached
            // job keeps pushing.
            if (!subscribed)
            {
                foreach (var pushJob in pushJobs)
                {
                    pushJob.Stop();
                }

                return;
            }

            LogIfSlow($"RefreshQuoteSubscriptionAsync(targets={securities.Count})", stopwatch);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistViewModel.RefreshQuoteSubscriptionAsync failed: {ex}");
        }
    }

    /// <summary>
    /// Runs on the push source's thread. Only securities currently in _subscribedSecurities are
    /// read from the push, so data for a replaced subscription is not buffered.
    /// </summary>
    private void OnRealtimePushed(
        IPushJob<IRealTimePushData> pushJob,
        IRealTimePushData pushData)
    {
        try
        {
            lock (_pushLock)
            {
                foreach (var security in _subscribedSecurities)
                {
                    var fields = pushData.FindDataBySecurity(security);
                    if (fields == null || fields.Count == 0)
                    {
                        continue;
                    }

                    var key = security.ToString();
                    if (!_pendingPushFields.TryGetValue(key, out var bag))
                    {
                        bag = new Dictionary<QuoteField, object>();
                        _pendingPushFields[key] = bag;
                    }

                    foreach (var field in fields)
                    {
                        bag[field.Key] = field.Value;
                    }
                }
            }

            // DispatcherTimer has to be started on the UI thread, so the start is posted. An
            // already running timer is left alone.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_quoteFlushTimer.IsEnabled)
                {
                    _quoteFlushTimer.Start();
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistViewModel.OnRealtimePushed failed: {ex}");
        }
    }

    private void FlushPendingQuoteFields()
    {
        // The pending fields are copied and cleared under the lock and then applied outside it, so
        // push threads are not blocked while UI items update.
        Dictionary<string, Dictionary<QuoteField, object>> snapshot;
        lock (_pushLock)
        {
            if (_pendingPushFields.Count == 0)
            {
                // An empty tick stops the timer, so it stops one interval after the last push and
                // restarts on the next one.
                _quoteFlushTimer.Stop();
                return;
            }

            snapshot = _pendingPushFields.ToDictionary(
                pair => pair.Key,
                pair => new Dictionary<QuoteField, object>(pair.Value),
                StringComparer.OrdinalIgnoreCase);
            _pendingPushFields.Clear();
        }

        foreach (var item in Items)
        {
            if (snapshot.TryGetValue(item.SecurityKey, out var fields))
            {
                item.ApplyQuoteFields(fields);
            }
        }

        // 胶囊合约可能来自搜索选择，不在列表中，也需要刷新
        if (CapsuleItem != null && snapshot.TryGetValue(CapsuleItem.SecurityKey, out var capsuleFields))
        {
            CapsuleItem.ApplyQuoteFields(capsuleFields);
        }

        // 通知趋势灯：所有本次刷新到的标的（快照）
        TrendTicked?.Invoke(snapshot.Keys.ToList());
    }

    /// <summary>
    /// By default the version is bumped so any refresh in flight drops its result. Jobs are copied
    /// and cleared under the lock, then detached and stopped outside it. Pending fields are cleared
    /// so old values are not flushed onto new targets.
    /// </summary>
    private void StopQuoteSubscription(bool invalidateVersion = true)
    {
        if (invalidateVersion)
        {
            _ = Interlocked.Increment(ref _quoteSubscriptionVersion);
        }

        List<IPushJob<IRealTimePushData>> pushJobs;
        lock (_subscriptionLock)
        {
            pushJobs = _pushJobs.ToList();
            _pushJobs.Clear();
        }

        foreach (var pushJob in pushJobs)
        {
            pushJob.Pushed -= OnRealtimePushed;
            pushJob.Stop();
        }

        lock (_pushLock)
        {
            _subscribedSecurities.Clear();
            _pendingPushFields.Clear();
        }
    }

    /// <summary>
    /// Called by each timer tick and each capsule change. Without an enabled panel and a capsule
    /// the timer stops; otherwise each call bumps the version, so only the newest check can apply.
    /// </summary>
    private void QueueNightSessionRefresh()
    {
        if (!IsEnabled || CapsuleItem == null)
        {
            StopNightSessionRefresh();
            return;
        }

        if (!_nightSessionRefreshTimer.IsEnabled)
        {
            _nightSessionRefreshTimer.Start();
        }

        var version = Interlocked.Increment(ref _nightSessionRefreshVersion);
        var item = CapsuleItem;
        _ = RefreshNightSessionAsync(item, version);
    }

    private async Task RefreshNightSessionAsync(MiniAssistQuoteItem item, int version)
    {
        try
        {
            var isNightSession = await MiniAssistNightSessionPolicy
                .IsNightSessionAsync(item.Security, DateTime.Now)
                .ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The result applies only if no newer check started and the capsule is still the
                // same instance it was computed for.
                if (version != Volatile.Read(ref _nightSessionRefreshVersion) || !ReferenceEquals(CapsuleItem, item))
                {
                    return;
                }

                item.SetNightSession(isNightSession);
                // The capsule reference has not changed, so the change is raised by hand for
                // bindings to re-read the item's night state.
                OnPropertyChanged(nameof(CapsuleItem));
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistViewModel.RefreshNightSessionAsync failed: {ex}");
        }
    }

    private void StopNightSessionRefresh()
    {
        // Bumping the version discards any check still running.
        _ = Interlocked.Increment(ref _nightSessionRefreshVersion);
        _nightSessionRefreshTimer.Stop();
    }

    private void ClearCollections()
    {
        Items.Clear();
        ClearSegmentCache();
        SelectedItem = null;
        // Setting null goes through the setter, which reaches QueueNightSessionRefresh and stops
        // the night-session timer.
        CapsuleItem = null;
        HasDisplayContent = false;
        StatusText = string.Empty;
    }

    private bool CanMutateCurrentSegment()
    {
        return ActiveSegment is MiniAssistSegment.FuturesWatchList or MiniAssistSegment.StockWatchList;
    }

    private bool CanReorderCurrentSegment()
    {
        // Both checks are needed: the segment must be a watch list, and the service must allow
        // changes to that watch-list type.
        return CanMutateCurrentSegment() && _watchListService.CanMutate(ResolveCurrentWatchListType());
    }

    private WatchListType ResolveCurrentWatchListType()
    {
        // Every segment other than stock maps to the futures list, including positions. Callers
        // check CanMutateCurrentSegment first.
        return ActiveSegment == MiniAssistSegment.StockWatchList
            ? WatchListType.StockWatchList
            : WatchListType.FuturesWatchList;
    }

    internal static string ResolveEmptyText(MiniAssistSegment segment)
    {
        return segment switch
        {
            MiniAssistSegment.FuturesWatchList => "暂无自选合约",
            MiniAssistSegment.StockWatchList => "暂无自选合约",
            MiniAssistSegment.Positions => "暂无持仓",
            _ => "暂无数据"
        };
    }

    private string? ResolveCurrentSelectionKey(MiniAssistSegment segment)
    {
        return MiniAssistSelectionResolver.ResolvePreferredKey(SelectedItem, segment);
    }

    private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
    {
        if (!IsEnabled)
        {
            return;
        }

        // The changed list type is mapped to a segment. A notification whose list already matches
        // the cached order of the active segment causes no reload.
        var segment = watchListType == WatchListType.StockWatchList
            ? MiniAssistSegment.StockWatchList
            : MiniAssistSegment.FuturesWatchList;
        if (segment == ActiveSegment
            && TryGetCachedSegmentItems(segment, out var cachedItems)
            && SecurityOrderMatches(cachedItems, result.Securities))
        {
            return;
        }

        // Otherwise the stale cache is dropped. The segment is reloaded now only if it is on
        // screen or nothing is displayed; other segments are queried on their next visit.
        RemoveSegmentCache(segment);
        if (ActiveSegment == segment || !HasDisplayContent)
        {
            _ = LoadSegmentAsync(segment, forceRefresh: true);
        }
    }

    private void OnRiseTypeChanged()
    {
        // Posted to the UI thread because items are bound. Every cached item, every visible item
        // and the capsule are refreshed, and Distinct drops repeats so shared instances are
        // refreshed once.
        Dispatcher.UIThread.Post(() =>
        {
            IEnumerable<MiniAssistQuoteItem> itemsToRefresh = GetCachedItemsSnapshot().Concat(Items);
            if (CapsuleItem != null)
            {
                itemsToRefresh = itemsToRefresh.Append(CapsuleItem);
            }

            foreach (var item in itemsToRefresh.Distinct())
            {
                item.RefreshRiseFallDisplay();
            }
        }, DispatcherPriority.Render);
    }

    private static bool SecurityOrderMatches(
        IReadOnlyList<MiniAssistQuoteItem> items,
        IReadOnlyList<Security> securities)
    {
        // A null list or a count mismatch means no match. Otherwise positions are compared one by
        // one with the Security inequality operator.
        if (securities == null || items.Count != securities.Count)
        {
            return false;
        }

        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].Security != securities[i])
            {
                return false;
            }
        }

        return true;
    }

    private ITrade? ResolveTrade()
    {
        if (_trade != null)
        {
            return _trade;
        }

        // Only a found service is kept. A null result is looked up again on the next call, so
        // trade features turn on once the service is registered.
        _trade = ServiceLocator.TryGetService<ITrade>();
        return _trade;
    }

    private BrokerAccount? ResolveLiveAccount(BrokerAccount? account)
    {
        if (account == null)
        {
            return null;
        }

        // Without a trade service every account resolves to null.
        return ResolveTrade()?.TradeCallerManagerService.Exists(account) == true
            ? account
            : null;
    }

    private BrokerAccount? ResolveDefaultPositionAccount()
    {
        var manager = ResolveTrade()?.TradeCallerManagerService;
        var currentAccount = manager?.CurrentAccount;
        if (currentAccount != null)
        {
            return currentAccount;
        }

        // Prefers the current trading account, then the first non-null listed account. The result
        // is null when neither exists.
        return manager?.GetAccounts()?.FirstOrDefault(account => account != null);
    }

    /// <summary>
    /// Sets the account without loading positions, because the callers load all segments right
    /// after.
    /// </summary>
    private void EnsurePositionAccountInitialized()
    {
        if (PositionAccount != null && ResolveLiveAccount(PositionAccount) != null)
        {
            return;
        }

        PositionAccount = ResolveDefaultPositionAccount();
    }

    private void ApplyPositionAccountAndRefresh(BrokerAccount? account)
    {
        // Calls from other threads are re-posted to the UI thread and then run this same method
        // there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyPositionAccountAndRefresh(account));
            return;
        }

        // An unchanged account returns at once, which keeps the one-second reconcile from
        // reloading positions each tick.
        if (PositionAccount == account)
        {
            return;
        }

        try
        {
            PositionAccount = account;
            if (IsEnabled)
            {
                RefreshPositionSegment(LoadPositionItems());
            }
            else
            {
                // While disabled only the positions cache is emptied, so positions of the previous
                // account are not shown after enabling.
                UpdateSegmentCache(MiniAssistSegment.Positions, Array.Empty<MiniAssistQuoteItem>());
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[MiniAssist.TradeState] apply position account failed: {ex}");
        }
    }

    private void HookTradeEvents()
    {
        if (_disposed)
        {
            return;
        }

        var trade = ResolveTrade();
        if (trade == null || _tradeEventsHooked)
        {
            return;
        }

        trade.PositionDataCenter.PositionUpdatedNotify += OnPositionUpdated;
        trade.TradeCallerManagerService.CurrentAccountChanged += OnCurrentTradeAccountChanged;
        trade.TradeCallerManagerService.AccountLoginChanged += OnTradeAccountChanged;
        trade.TradeCallerManagerService.OnConnected += OnTradeCallerConnected;
        _tradeEventsHooked = true;
    }

    private void UnhookTradeEvents()
    {
        // Unhooks from the cached _trade instance, the one HookTradeEvents subscribed to.
        if (!_tradeEventsHooked || _trade == null)
        {
            return;
        }

        _trade.PositionDataCenter.PositionUpdatedNotify -= OnPositionUpdated;
        _trade.TradeCallerManagerService.CurrentAccountChanged -= OnCurrentTradeAccountChanged;
        _trade.TradeCallerManagerService.AccountLoginChanged -= OnTradeAccountChanged;
        _trade.TradeCallerManagerService.OnConnected -= OnTradeCallerConnected;
        _tradeEventsHooked = false;
    }

    /// <summary>
    /// A push for the account in use refreshes positions straight from the pushed list. A push for
    /// another account may instead trigger an account reconcile on the UI thread.
    /// </summary>
    private void OnPositionUpdated(BrokerAccount account, List<PositionInfo> positions)
    {
        if (!IsEnabled)
        {
            return;
        }

        if (MiniAssistPositionRefreshPolicy.ShouldApplyPositionUpdate(account, PositionAccount))
        {
            RefreshPositionSegment(MiniAssistPositionItemFactory.Create(positions));
            return;
        }

        if (MiniAssistPositionRefreshPolicy.ShouldReconcileAfterForeignPositionUpdate(account, PositionAccount))
        {
            PostPositionAccountReconcile("position-update");
        }
    }

    private void OnCurrentTradeAccountChanged(BrokerAccount? account)
    {
        PostPositionAccountReconcile("current-caller-changed");
    }

    private void OnTradeAccountChanged(BrokerAccount account, bool isAdd)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_disposed || !IsEnabled)
                {
                    return;
                }

                var currentAccount = PositionAccount;
                if (MiniAssistPositionRefreshPolicy.ShouldClearAfterAccountLoginChanged(account, currentAccount, isAdd))
                {
                    ApplyPositionAccountAndRefresh(null);
                    return;
                }

                if (MiniAssistPositionRefreshPolicy.ShouldAutoSelectAfterAccountLoginChanged(currentAccount, account, isAdd))
                {
                    EnsurePositionAccountSynchronized();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[MiniAssist.TradeState] trader changed apply failed: {ex}");
            }
        });
    }

    private void OnTradeCallerConnected(BrokerAccount account, string message)
    {
        PostPositionAccountReconcile("caller-connected");
    }

    /// <summary>
    /// The reason is used only in the error log.
    /// </summary>
    private void PostPositionAccountReconcile(string reason)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_disposed || !IsEnabled)
                {
                    return;
                }

                EnsurePositionAccountSynchronized();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[MiniAssist.TradeState] reconcile failed, reason={reason}: {ex}");
            }
        });
    }

    private void RefreshPositionSegment(IReadOnlyList<MiniAssistQuoteItem> positionItems)
    {
        // The cache is written on the caller's thread under its lock. The UI work is posted at
        // background priority.
        UpdateSegmentCache(MiniAssistSegment.Positions, positionItems);
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                // Positions replace the list only when that segment is active, or when nothing is
                // displayed and there are positions. Otherwise only the capsule fallback is
                // recomputed.
                var shouldApplyPositionSegment = ActiveSegment == MiniAssistSegment.Positions
                    || (!HasDisplayContent && positionItems.Count > 0);
                if (!shouldApplyPositionSegment)
                {
                    CapsuleItem = SelectedItem
                        ?? Items.FirstOrDefault()
                        ?? GetCachedItemsSnapshot().FirstOrDefault();
                    HasDisplayContent = CapsuleItem != null;
                    return;
                }

                ApplySegmentItems(MiniAssistSegment.Positions, positionItems);
                QueueQuoteSubscriptionRefresh();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"MiniAssistViewModel.RefreshPositionSegment failed: {ex}");
            }
        }, DispatcherPriority.Background);
    }

    private async Task LoadInitialSegmentsAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        // This bump also supersedes any LoadSegmentAsync still in flight.
        var version = Interlocked.Increment(ref _loadVersion);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsLoading = true;
            StatusText = "加载中...";
        });

        // Both watch-list queries run at once, and positions are read synchronously meanwhile. A
        // failed query yields null instead of throwing.
        var futuresTask = LoadWatchListItemsOrNullAsync(futuresOnly: true);
        var stockTask = LoadWatchListItemsOrNullAsync(futuresOnly: false);
        var positionItems = LoadPositionItems();
        await Task.WhenAll(futuresTask, stockTask).ConfigureAwait(false);

        var futuresItems = futuresTask.Result;
        var stockItems = stockTask.Result;
        // The caches are written before the version check. A superseded startup still leaves fresh
        // data for later cache hits. A failed watch-list query is not cached, so its segment is
        // queried again on its next load.
        UpdateAllSegmentCaches(futuresItems, stockItems, positionItems);
        // The initial segment is chosen from the saved segment and the counts of each list, with a
        // failed query counted as zero.
        var initialSegment = MiniAssistStartupDataSelector.ResolveInitialSegment(
            ActiveSegment,
            futuresItems?.Count ?? 0,
            stockItems?.Count ?? 0,
            positionItems.Count);
        var initialItems = GetCachedSegmentItemsOrEmpty(initialSegment);
        // A segment with no cache entry means its query failed, which shows the failure text
        // instead of the empty-list text.
        var initialFailed = !TryGetCachedSegmentItems(initialSegment, out _);
        if (version != Volatile.Read(ref _loadVersion))
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ApplySegmentItems(initialSegment, initialItems);
            if (initialFailed)
            {
                StatusText = "加载失败";
            }

            // The saved capsule is restored after the list is applied, so it can override the
            // capsule chosen by ReplaceItems.
            RestoreSavedCapsuleSelection();
        });

        QueueQuoteSubscriptionRefresh();

        LogHelper.Quote.LogInfo(
            $"[MiniAssist] LoadInitialSegmentsAsync completed: futures={futuresItems?.Count}, stock={stockItems?.Count}, " +
            $"positions={positionItems.Count}, selected={initialSegment}, elapsedMs={stopwatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Every call saves settings, including each position refresh that replaces the list.
    /// </summary>
    private void ApplySegmentItems(
        MiniAssistSegment segment,
        IReadOnlyList<MiniAssistQuoteItem> nextItems,
        string? preferredSelectionKey = null)
    {
        ReplaceItems(segment, nextItems, preferredSelectionKey);
        ActiveSegment = segment;
        _settings.ActiveSegment = segment;
        _settingsStore.Save(_settings);
        IsLoading = false;
        StatusText = Items.Count == 0 ? ResolveEmptyText(segment) : string.Empty;
    }

    private void QueueQuoteSubscriptionRefresh()
    {
        _ = RefreshQuoteSubscriptionAsync();
    }

    private void SaveCapsuleSelection(MiniAssistQuoteItem item, bool isTransientSearchSelection)
    {
        // Key, name, source segment and transient flag are saved together so
        // RestoreSavedCapsuleSelection can rebuild or replace the capsule on startup.
        _settings.CapsuleSecurityKey = item.SecurityKey;
        _settings.CapsuleDisplayName = item.NameText;
        _settings.CapsuleSourceSegment = item.SourceSegment;
        _settings.CapsuleIsTransientSearchSelection = isTransientSearchSelection;
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Order of attempts: a cached item with the saved key, then a rebuilt item for a transient
    /// search selection, then the first item of the saved source segment or the first visible item.
    /// Only that last fallback is saved back as the new capsule.
    /// </summary>
    private void RestoreSavedCapsuleSelection()
    {
        if (string.IsNullOrWhiteSpace(_settings.CapsuleSecurityKey))
        {
            return;
        }

        var cachedItems = GetCachedItemsSnapshot();
        var restored = cachedItems.FirstOrDefault(item =>
            string.Equals(item.SecurityKey, _settings.CapsuleSecurityKey, StringComparison.OrdinalIgnoreCase));
        var shouldRepair = false;
        if (restored == null
            && _settings.CapsuleIsTransientSearchSelection
            && TryParseSavedSecurity(_settings.CapsuleSecurityKey, out var savedSecurity))
        {
            // The rebuilt item uses the saved name, or the code when no name was saved, and is
            // tagged with the active segment.
            restored = new MiniAssistQuoteItem(
                savedSecurity,
                string.IsNullOrWhiteSpace(_settings.CapsuleDisplayName) ? savedSecurity.Code.ToString() : _settings.CapsuleDisplayName,
                ActiveSegment);
        }
        if (restored == null)
        {
            var sourceItems = _settings.CapsuleSourceSegment is { } sourceSegment
                ? GetCachedSegmentItemsOrEmpty(sourceSegment)
                : Array.Empty<MiniAssistQuoteItem>();
            restored = sourceItems.FirstOrDefault() ?? Items.FirstOrDefault();
            shouldRepair = restored != null;
        }

        if (restored == null)
        {
            return;
        }

        CapsuleItem = restored;
        // The list selection is set only when the restored capsule is in the visible list;
        // otherwise it is null.
        SelectedItem = Items.FirstOrDefault(item =>
            string.Equals(item.SecurityKey, restored.SecurityKey, StringComparison.OrdinalIgnoreCase));
        HasDisplayContent = true;
        if (shouldRepair)
        {
            SaveCapsuleSelection(restored, isTransientSearchSelection: false);
        }
    }

    private static bool TryParseSavedSecurity(string securityKey, out Security security)
    {
        security = Security.BadSecurity;
        try
        {
            // The constructor may throw on a malformed key; the failure is logged as a warning and
            // the restore skips this step.
            security = new Security(securityKey);
            return !Security.IsNullOrBad(security);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[MiniAssist] Ignore invalid saved capsule security: {ex.Message}");
            return false;
        }
    }

    private bool TryGetCachedSegmentItems(
        MiniAssistSegment segment,
        out IReadOnlyList<MiniAssistQuoteItem> items)
    {
        lock (_segmentCacheLock)
        {
            // The null-forgiving operator covers the default value TryGetValue leaves on a miss;
            // callers read items only when true is returned.
            return _segmentItemsCache.TryGetValue(segment, out items!);
        }
    }

    private IReadOnlyList<MiniAssistQuoteItem> GetCachedSegmentItemsOrEmpty(MiniAssistSegment segment)
    {
        return TryGetCachedSegmentItems(segment, out var items)
            ? items
            : Array.Empty<MiniAssistQuoteItem>();
    }

    private void UpdateSegmentCache(
        MiniAssistSegment segment,
        IReadOnlyList<MiniAssistQuoteItem> items)
    {
        lock (_segmentCacheLock)
        {
            _segmentItemsCache[segment] = items;
        }
    }

    private static IReadOnlyList<MiniAssistQuoteItem> BuildWatchListItems(
        IReadOnlyList<Security> securities,
        MiniAssistSegment segment,
        IReadOnlyList<MiniAssistQuoteItem> existingItemsSnapshot)
    {
        // Existing items are indexed by key case-insensitively, first one winning; for example,
        // service order [B, A, C] with previous [A, B] gives the existing B and A instances plus a
        // new item for C.
        var existingBySecurityKey = existingItemsSnapshot
            .GroupBy(item => item.SecurityKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var items = new List<MiniAssistQuoteItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var security in securities)
        {
            if (Security.IsNullOrBad(security) || !seen.Add(security.ToString()))
            {
                continue;
            }

            if (existingBySecurityKey.TryGetValue(security.ToString(), out var existingItem))
            {
                items.Add(existingItem);
                continue;
            }

            items.Add(new MiniAssistQuoteItem(security, security.Code.ToString(), segment));
        }

        return items;
    }

    private static IReadOnlyList<MiniAssistQuoteItem> ReorderWatchListItems(
        IReadOnlyList<MiniAssistQuoteItem> currentItems,
        string draggedSecurityKey,
        int targetIndex)
    {
        var items = currentItems.ToList();
        var sourceIndex = items.FindIndex(item => string.Equals(
            item.SecurityKey,
            draggedSecurityKey,
            StringComparison.OrdinalIgnoreCase));
        if (!MiniAssistRowReorderCalculator.IsMeaningfulReorder(sourceIndex, targetIndex))
        {
            return items;
        }

        var dragged = items[sourceIndex];
        items.RemoveAt(sourceIndex);
        // The source item is removed first and the drop index then comes from the calculator. The
        // clamp uses the shortened list, so the insert stays in range.
        var insertIndex = MiniAssistRowReorderCalculator.ResolveDroppedIndex(sourceIndex, targetIndex);
        insertIndex = Math.Clamp(insertIndex, 0, items.Count);
        items.Insert(insertIndex, dragged);
        return items;
    }

    private static bool HasSameSecurityOrder(
        IReadOnlyList<MiniAssistQuoteItem> currentItems,
        IReadOnlyList<MiniAssistQuoteItem> nextItems)
    {
        // Lists of different length never match. Equal lengths are compared key by key, ignoring
        // case.
        if (currentItems.Count != nextItems.Count)
        {
            return false;
        }

        for (var i = 0; i < currentItems.Count; i++)
        {
            if (!string.Equals(
                currentItems[i].SecurityKey,
                nextItems[i].SecurityKey,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private void UpdateAllSegmentCaches(
        IReadOnlyList<MiniAssistQuoteItem>? futuresItems,
        IReadOnlyList<MiniAssistQuoteItem>? stockItems,
        IReadOnlyList<MiniAssistQuoteItem> positionItems)
    {
        // All three segments are written under one lock, so readers see the startup results as a
        // whole. Positions are always cached, even when empty.
        lock (_segmentCacheLock)
        {
            // A null list is a failed query; its segment is left uncached.
            SetOrRemoveSegmentCache(MiniAssistSegment.FuturesWatchList, futuresItems);
            SetOrRemoveSegmentCache(MiniAssistSegment.StockWatchList, stockItems);
            _segmentItemsCache[MiniAssistSegment.Positions] = positionItems;
        }
    }

    /// <summary>
    /// Callers hold _segmentCacheLock; the dictionary is written directly here.
    /// </summary>
    private void SetOrRemoveSegmentCache(MiniAssistSegment segment, IReadOnlyList<MiniAssistQuoteItem>? items)
    {
        if (items is null)
        {
            _segmentItemsCache.Remove(segment);
        }
        else
        {
            _segmentItemsCache[segment] = items;
        }
    }

    private void RemoveSegmentCache(MiniAssistSegment segment)
    {
        lock (_segmentCacheLock)
        {
            _segmentItemsCache.Remove(segment);
        }
    }

    private void ClearSegmentCache()
    {
        lock (_segmentCacheLock)
        {
            _segmentItemsCache.Clear();
        }
    }

    private IReadOnlyList<MiniAssistQuoteItem> GetCachedItemsSnapshot()
    {
        lock (_segmentCacheLock)
        {
            // Flattens every cached segment into a new list in the dictionary's enumeration order,
            // so the same security may appear once for each segment that lists it.
            return _segmentItemsCache.Values.SelectMany(items => items).ToList();
        }
    }

    private static void LogIfSlow(string operationName, Stopwatch stopwatch)
    {
        if (stopwatch.Elapsed >= SlowOperationLogThreshold)
        {
            LogHelper.Quote.LogInfo($"[MiniAssist] {operationName} slow: elapsedMs={stopwatch.ElapsedMilliseconds}");
        }
    }

    /// <summary>
    /// Carries the state from TryApplyOptimisticReorder to SaveReorderAsync: the list before the
    /// move, the list type and index sent to the service, and the key to re-select.
    /// </summary>
    public readonly record struct ReorderRollback(
        MiniAssistSegment Segment,
        IReadOnlyList<MiniAssistQuoteItem> PreviousItems,
        WatchListType WatchListType,
        int TargetIndex,
        string PreferredSelectionKey);
}
