/*
 * Keeps two watch lists, one for futures and one for stocks, each backed by a store that can
 * download and upload the list. Queries download straight from the store and refresh an in-memory
 * snapshot together with a set of market-qualified alias keys. Mutations take a per-account async
 * lock, download the latest list, apply a caller-supplied edit and upload it, with one retry on a
 * version conflict. Two timers start background syncs at different intervals, and these share a
 * one-slot semaphore with SyncNowAsync. A sync raises WatchListChanged when the downloaded list
 * differs from the cached one.
 */
using System.Collections.Concurrent;
using System.Linq;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business;

public sealed class FuturesWatchListService : IWatchListService, IDisposable
{
    /// <summary>
    /// Total download-edit-upload rounds in MutateWithRetryAsync, so a version conflict gets
    /// exactly one retry.
    /// </summary>
    private const int MaxUploadAttempts = 2;
    /// <summary>
    /// AddAsync refuses to insert once the normalized list already holds this many entries.
    /// </summary>
    private const int MaxWatchListCount = 600;
    private static readonly TimeSpan FuturesSyncInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan StockSyncInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Static, so every instance in the process serializes mutations and syncs for the same account
    /// key. Keys compare case-insensitively, and entries are created on demand and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AsyncLock> AccountWriteLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyDictionary<WatchListType, IWatchListStore> _stores;
    private readonly Timer _futuresSyncTimer;
    private readonly Timer _stockSyncTimer;
    /// <summary>
    /// Last normalized list per type; UpdateCachedSnapshot uses it as the baseline for change
    /// detection.
    /// </summary>
    private readonly ConcurrentDictionary<WatchListType, IReadOnlyList<Security>> _lastSnapshots = new();
    /// <summary>
    /// Alias key sets of each cached snapshot, read by ContainsInLoadedSnapshot without any
    /// download.
    /// </summary>
    private readonly ConcurrentDictionary<WatchListType, IReadOnlySet<string>> _lastSnapshotAliasKeys = new();
    /// <summary>
    /// Alias arrays keyed by security.ToString(), built once per distinct string and kept for the
    /// life of the instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, string[]> _securityAliasCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One slot shared by SyncNowAsync and the timer-driven syncs, so two syncs from this instance
    /// never run at once.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// 0 while live and 1 after Dispose; written through Interlocked and read through Volatile.
    /// </summary>
    private int _disposed;

    public FuturesWatchListService()
    {
        // Only these two types have stores, so TryGetStore fails for any other type, such as None
        // or All.
        _stores = new Dictionary<WatchListType, IWatchListStore>
        {
            [WatchListType.Futures] = new FuturesCloudWatchListStore(),
            [WatchListType.Stock] = new StockSelfStockWatchListStore()
        };

        // The callback is static and receives the instance as state. The first tick comes one
        // interval after construction, not immediately.
        _futuresSyncTimer = new Timer(
            static state => ((FuturesWatchListService)state!).QueuePeriodicSync(WatchListType.Futures),
            this,
            FuturesSyncInterval,
            FuturesSyncInterval);
        _stockSyncTimer = new Timer(
            static state => ((FuturesWatchListService)state!).QueuePeriodicSync(WatchListType.Stock),
            this,
            StockSyncInterval,
            StockSyncInterval);
    }

    public event Action<WatchListType, WatchListMutationResult>? WatchListChanged;

    /// <summary>
    /// A null argument merges both lists, true queries only futures, and false queries only stocks.
    /// </summary>
    public async Task<WatchListQueryResult> QueryAsync(bool? futuresOnly = null)
    {
        if (futuresOnly == null)
        {
            return await QueryAllAsync();
        }

        var watchListType = futuresOnly.Value ? WatchListType.Futures : WatchListType.Stock;
        return await QuerySingleSourceAsync(watchListType);
    }

    /// <summary>
    /// NotLoggedIn from futures is returned at once without trying stocks; other futures failures
    /// are logged and stocks are still loaded. If stocks fail, a successful futures result is
    /// returned as is.
    /// </summary>
    public async Task<WatchListQueryResult> QueryAllAsync()
    {
        var futuresResult = await QuerySingleSourceAsync(WatchListType.Futures);
        if (!futuresResult.IsSuccess)
        {
            if (futuresResult.Status == WatchListQueryStatus.NotLoggedIn)
            {
                return futuresResult;
            }

            LogHelper.Quote.LogWarn($"[FuturesWatchListService] 期货通自选加载失败，继续加载同花顺自选: " +
                                    $"futuresStatus={futuresResult.Status}, error={futuresResult.ErrorMessage}");
        }

        var stockResult = await QuerySingleSourceAsync(WatchListType.Stock);
        if (!stockResult.IsSuccess)
        {
            if (futuresResult.IsSuccess)
            {
                return futuresResult;
            }

            LogHelper.Quote.LogWarn($"[FuturesWatchListService] 同花顺自选加载失败，期货通与同花顺均不可用，返回空列表: " +
                                    $"stockStatus={stockResult.Status}, futuresStatus={futuresResult.Status}, error={stockResult.ErrorMessage}");
            // When both sources fail, the caller gets an empty successful list rather than an
            // error.
            return WatchListQueryResult.Success([]);
        }

        // Futures come first, so Distinct keeps their order: futures [A,B] and stocks [B,C] give
        // [A,B,C], with bad securities dropped.
        var merged = (futuresResult.IsSuccess ? futuresResult.Securities : Array.Empty<Security>())
            .Concat(stockResult.Securities)
            .Where(Security.IsGood)
            .Distinct()
            .ToList();

        return WatchListQueryResult.Success(merged);
    }

    public bool CanMutate(WatchListType watchListType)
    {
        return TryGetStore(watchListType, out var store) && store.CanMutate;
    }

    /// <summary>
    /// Unlike the timer path, this waits for the gate instead of skipping. Stores are synced one
    /// after another with notification on; cancellation is checked only between stores.
    /// </summary>
    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var watchListType in _stores.Keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await SyncSingleSourceAsync(watchListType, true).ConfigureAwait(false);
            }
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Each call downloads a fresh list, which also refreshes the cache. A download failure gives
    /// false. Matching is by alias keys, so a security stored under its display or trade code still
    /// matches.
    /// </summary>
    public async Task<bool> ContainsAsync(Security security, WatchListType watchListType)
    {
        var result = await QuerySingleSourceAsync(watchListType);
        return result.IsSuccess && ContainsSecurityByAlias(result.Securities, security);
    }

    /// <summary>
    /// Uses only cached alias sets, so it returns false until some download, sync or mutation has
    /// succeeded. A hit in either type's snapshot counts.
    /// </summary>
    public bool ContainsInLoadedSnapshot(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        var aliases = GetSecurityAliasKeys(security);
        if (aliases.Length == 0)
        {
            return false;
        }

        return _lastSnapshotAliasKeys.Values.Any(snapshotKeys => aliases.Any(snapshotKeys.Contains));
    }

    /// <summary>
    /// The security's market must map to watchListType. An equal entry already present yields
    /// NoChange. A full list also ends the edit with no change, which is then reported as
    /// CapacityExceeded.
    /// </summary>
    public async Task<WatchListMutationResult> AddAsync(Security security, WatchListType watchListType, bool addToBegin = true)
    {
        if (!CanOperateWatchList(security, watchListType))
        {
            return WatchListMutationResult.Failure(WatchListMutationStatus.InvalidWatchListType, "自选类型不匹配");
        }
        
        // Set only in the branch that returns false, and that return ends MutateWithRetryAsync
        // without a retry, so the flag reflects the last run of the lambda.
        var capacityExceeded = false;
        var result = await MutateAsync(watchListType, securities =>
        {
            if (securities.Contains(security))
            {
                return false;
            }

            if (securities.Count >= MaxWatchListCount)
            {
                capacityExceeded = true;
                return false;
            }

            // With addToBegin false the security is appended at the end.
            securities.Insert(addToBegin ? 0 : securities.Count, security);
            return true;
        });
        return capacityExceeded
            ? WatchListMutationResult.Failure(WatchListMutationStatus.CapacityExceeded,
                $"自选数量已达上限 {MaxWatchListCount} 条")
            : result;
    }

    /// <summary>
    /// The list type comes from the security's market rather than from the caller. Matching is by
    /// equality, not by alias, and every equal entry is removed.
    /// </summary>
    public Task<WatchListMutationResult> RemoveAsync(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return Task.FromResult(WatchListMutationResult.Failure(WatchListMutationStatus.InvalidWatchListType, "证券无效"));
        }

        var watchListType = ResolveWatchListType(security);
        return MutateAsync(watchListType, securities => securities.RemoveAll(item => item == security) > 0);
    }

    /// <summary>
    /// An index of 0 (already on top) or -1 (absent) yields NoChange.
    /// </summary>
    public Task<WatchListMutationResult> MoveToTopAsync(Security security, WatchListType watchListType)
    {
        return ReorderAsync(security, watchListType, securities =>
        {
            var currentIndex = securities.FindIndex(item => item == security);
            if (currentIndex <= 0)
            {
                return false;
            }

            securities.RemoveAt(currentIndex);
            securities.Insert(0, security);
            return true;
        });
    }

    public Task<WatchListMutationResult> MoveToBottomAsync(Security security, WatchListType watchListType)
    {
        return ReorderAsync(security, watchListType, securities =>
        {
            var currentIndex = securities.FindIndex(item => item == security);
            // No change when the security is absent or already last.
            if (currentIndex < 0 || currentIndex == securities.Count - 1)
            {
                return false;
            }

            securities.RemoveAt(currentIndex);
            securities.Add(security);
            return true;
        });
    }

    /// <summary>
    /// targetIndex is an insertion point counted before removal. Example: [A,B,C,D], moving A to 3:
    /// the clamp keeps 3, removal gives [B,C,D], the index drops to 2 because 0 &lt; 3, and the
    /// result is [B,C,A,D].
    /// </summary>
    public Task<WatchListMutationResult> MoveToIndexAsync(Security security, WatchListType watchListType, int targetIndex)
    {
        return ReorderAsync(security, watchListType, securities =>
        {
            var currentIndex = securities.FindIndex(item => item == security);
            if (currentIndex < 0)
            {
                return false;
            }

            // The upper bound is Count so that moving to the very end is allowed, and negative
            // values become 0. A target of currentIndex or currentIndex+1 would leave the item
            // where it is.
            var safeTargetIndex = Math.Clamp(targetIndex, 0, securities.Count);
            if (safeTargetIndex == currentIndex || safeTargetIndex == currentIndex + 1)
            {
                return false;
            }

            securities.RemoveAt(currentIndex);
            if (currentIndex < safeTargetIndex)
            {
                safeTargetIndex--;
            }

            // Keeps the index within the list, which is one shorter after the removal.
            safeTargetIndex = Math.Clamp(safeTargetIndex, 0, securities.Count);
            securities.Insert(safeTargetIndex, security);
            return true;
        });
    }

    /// <summary>
    /// Both securities must belong to watchListType. The new one takes the old one's slot. If the
    /// new one is already elsewhere in the list, it is removed first. Example: [N,X,O] with old O
    /// and new N becomes [X,O], then oldIndex moves from 2 to 1, giving [X,N].
    /// </summary>
    public Task<WatchListMutationResult> ReplaceAsync(Security oldSecurity, Security newSecurity, WatchListType watchListType)
    {
        if (!CanOperateWatchList(oldSecurity, watchListType) || !CanOperateWatchList(newSecurity, watchListType))
        {
            return Task.FromResult(WatchListMutationResult.Failure(WatchListMutationStatus.InvalidWatchListType, "自选类型不匹配"));
        }

        return MutateAsync(watchListType, securities =>
        {
            // Equal securities are left alone; otherwise the search for the new one would find and
            // remove the old one.
            if (oldSecurity == newSecurity)
            {
                return false;
            }

            var oldIndex = securities.FindIndex(item => item == oldSecurity);
            if (oldIndex < 0)
            {
                return false;
            }

            var newIndex = securities.FindIndex(item => item == newSecurity);
            if (newIndex >= 0)
            {
                securities.RemoveAt(newIndex);
                if (newIndex < oldIndex)
                {
                    oldIndex--;
                }
            }

            securities[oldIndex] = newSecurity;
            return true;
        });
    }

    /// <summary>
    /// Only a successful download updates the cache, and it never raises WatchListChanged.
    /// </summary>
    private async Task<WatchListQueryResult> QuerySingleSourceAsync(WatchListType watchListType)
    {
        if (!TryGetStore(watchListType, out var store))
        {
            return WatchListQueryResult.Failure(WatchListQueryStatus.RequestFailed, "不支持的自选类型");
        }

        var snapshot = await store.DownloadAsync();
        if (snapshot.IsSuccess)
        {
            UpdateCachedSnapshot(watchListType, snapshot.Securities, false);
        }

        return snapshot.ToQueryResult();
    }

    private Task<WatchListMutationResult> ReorderAsync(
        Security security,
        WatchListType watchListType,
        Func<List<Security>, bool> mutateSecurities)
    {
        if (!CanOperateWatchList(security, watchListType))
        {
            return Task.FromResult(WatchListMutationResult.Failure(WatchListMutationStatus.InvalidWatchListType, "自选类型不匹配"));
        }

        return MutateAsync(watchListType, mutateSecurities);
    }

    /// <summary>
    /// An unknown or read-only store gives InvalidWatchListType. A missing account key gives
    /// NotLoggedIn with the store's reason. The lock is held across every retry, so syncs and edits
    /// for one account run one at a time.
    /// </summary>
    private async Task<WatchListMutationResult> MutateAsync(
        WatchListType watchListType,
        Func<List<Security>, bool> mutateSecurities)
    {
        if (!TryGetStore(watchListType, out var store) || !store.CanMutate)
        {
            return CreateUnsupportedMutationResult();
        }

        if (!store.TryGetWriteLockKey(out var accountKey, out var reason))
        {
            return WatchListMutationResult.Failure(WatchListMutationStatus.NotLoggedIn, reason);
        }

        using (await AccountWriteLocks.GetOrAdd(accountKey, _ => new AsyncLock()).LockAsync())
        {
            return await MutateWithRetryAsync(store, mutateSecurities);
        }
    }

    private async Task<WatchListMutationResult> MutateWithRetryAsync(
        IWatchListStore store,
        Func<List<Security>, bool> mutateSecurities)
    {
        // Each attempt downloads again, so the edit is applied to the latest stored list.
        for (var attempt = 1; attempt <= MaxUploadAttempts; attempt++)
        {
            var snapshot = await store.DownloadAsync();
            if (!snapshot.IsSuccess)
            {
                return WatchListMutationResult.Failure(
                    MapQueryFailureToMutationFailure(snapshot.Status),
                    snapshot.ErrorMessage);
            }

            // The list is normalized before the edit, so the callbacks never see bad or duplicate
            // entries.
            var securities = snapshot.Securities.Where(Security.IsGood).Distinct().ToList();
            var beforeSet = new HashSet<Security>(securities);
            var changed = mutateSecurities(securities);
            if (!changed)
            {
                // A rejected edit still refreshes the cache with the downloaded list, but raises
                // no event.
                UpdateCachedSnapshot(store.WatchListType, securities, false);
                return WatchListMutationResult.NoChange(securities);
            }

            var upload = await store.UploadAsync(snapshot, securities);
            if (upload.IsSuccess)
            {
                // The cache is updated before the event fires, so handlers that query the loaded
                // snapshot see the new list. Added and removed are set differences of the lists
                // before and after the edit.
                UpdateCachedSnapshot(store.WatchListType, securities, false);
                var afterSet = new HashSet<Security>(securities);
                var added = securities.Where(s => !beforeSet.Contains(s)).ToList();
                var removed = beforeSet.Where(s => !afterSet.Contains(s)).ToList();
                var result = WatchListMutationResult.Success(securities, added, removed);
                NotifyWatchListChanged(store.WatchListType, result);
                return result;
            }

            // Only a version conflict with an attempt left goes around again; every other upload
            // failure returns at once.
            if (!upload.IsVersionConflict || attempt >= MaxUploadAttempts)
            {
                return WatchListMutationResult.Failure(WatchListMutationStatus.RequestFailed, upload.ErrorMessage);
            }

            LogHelper.Quote.LogWarn($"[FuturesWatchListService] {store.WatchListType} 写回版本冲突，重新拉取后重试");
        }

        return WatchListMutationResult.Failure(WatchListMutationStatus.RequestFailed, "自选写回失败");
    }

    /// <summary>
    /// Timer callback. It does nothing after Dispose and starts the sync without awaiting it;
    /// RunPeriodicSyncAsync catches and logs its own errors.
    /// </summary>
    private void QueuePeriodicSync(WatchListType watchListType)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _ = RunPeriodicSyncAsync(watchListType);
    }

    private async Task RunPeriodicSyncAsync(WatchListType watchListType)
    {
        // A zero timeout means a tick that finds another sync running is dropped, not queued.
        if (!await _syncGate.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            await SyncSingleSourceAsync(watchListType, true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[FuturesWatchListService] {watchListType} 定时同步失败: {ex}");
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// It returns silently for an unknown type. A missing account key or a failed download is
    /// logged and skipped. It takes the same per-account lock as mutations, so it never reads a
    /// list that this process is between downloading and uploading.
    /// </summary>
    private async Task SyncSingleSourceAsync(WatchListType watchListType, bool notifyIfChanged)
    {
        if (!TryGetStore(watchListType, out var store))
        {
            return;
        }

        if (!store.TryGetWriteLockKey(out var accountKey, out var reason))
        {
            LogHelper.Quote.LogWarn($"[FuturesWatchListService] {watchListType} 同步跳过: {reason}");
            return;
        }

        using var _ = await AccountWriteLocks.GetOrAdd(accountKey, _ => new AsyncLock()).LockAsync().ConfigureAwait(false);
        var snapshot = await store.DownloadAsync().ConfigureAwait(false);
        if (!snapshot.IsSuccess)
        {
            LogHelper.Quote.LogWarn($"[FuturesWatchListService] {watchListType} 同步跳过: status={snapshot.Status}, error={snapshot.ErrorMessage}");
            return;
        }

        UpdateCachedSnapshot(watchListType, snapshot.Securities, notifyIfChanged);
    }

    /// <summary>
    /// Bad and duplicate entries are removed first. The cache and alias set are always replaced. An
    /// event fires only when notification is requested, an earlier snapshot exists and the
    /// order-sensitive comparison differs, so the first load never notifies.
    /// </summary>
    private void UpdateCachedSnapshot(WatchListType watchListType, IReadOnlyList<Security> securities, bool notifyIfChanged)
    {
        var normalized = securities.Where(Security.IsGood).Distinct().ToList();
        _lastSnapshots.TryGetValue(watchListType, out var previous);
        _lastSnapshots[watchListType] = normalized;
        _lastSnapshotAliasKeys[watchListType] = BuildSnapshotAliasKeys(normalized);
        if (!notifyIfChanged || previous == null || AreSameSecurityList(previous, normalized))
        {
            return;
        }

        var result = CreateExternalSyncResult(previous, normalized);
        NotifyWatchListChanged(watchListType, result);
    }

    /// <summary>
    /// Builds a fresh key set from the given list on every call instead of using the cache.
    /// </summary>
    private bool ContainsSecurityByAlias(IReadOnlyList<Security> securities, Security security)
    {
        if (securities.Count == 0 || Security.IsNullOrBad(security))
        {
            return false;
        }

        var aliases = GetSecurityAliasKeys(security);
        if (aliases.Length == 0)
        {
            return false;
        }

        var snapshotKeys = BuildSnapshotAliasKeys(securities);
        return aliases.Any(snapshotKeys.Contains);
    }

    private IReadOnlySet<string> BuildSnapshotAliasKeys(IReadOnlyList<Security> securities)
    {
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var security in securities)
        {
            foreach (var key in GetSecurityAliasKeys(security))
            {
                aliases.Add(key);
            }
        }

        return aliases;
    }

    /// <summary>
    /// Cached by ToString, so securities that format to the same string share one alias array.
    /// </summary>
    private string[] GetSecurityAliasKeys(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return [];
        }

        var cacheKey = security.ToString();
        return _securityAliasCache.GetOrAdd(cacheKey, _ => BuildSecurityAliasKeys(security));
    }

    /// <summary>
    /// Keys have the form Market:code, always using the security's own market. They come from the
    /// raw code, from the code model (looked up by code and market, falling back to code alone) and
    /// from option codes for option markets.
    /// </summary>
    private static string[] BuildSecurityAliasKeys(Security security)
    {
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddSecurityAliasKey(aliases, security.Market, security.Code.ToString());

        var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market)
                        ?? CodeDBManager.GetCodeModelByCode(security.Code.ToString());
        if (codeModel != null)
        {
            AddSecurityAliasKey(aliases, security.Market, codeModel.Code);
            AddSecurityAliasKey(aliases, security.Market, codeModel.DisplayCode);
            AddSecurityAliasKey(aliases, security.Market, codeModel.TradeCode);
        }

        if (security.Market.IsOption())
        {
            AddSecurityAliasKey(aliases, security.Market, CodeDBManager.GetOptionDisplayCode(security));
            AddSecurityAliasKey(aliases, security.Market, CodeDBManager.GetOptionTradeCode(security));
        }

        return aliases.ToArray();
    }

    /// <summary>
    /// Null or whitespace-only codes add nothing; other codes are trimmed before being added.
    /// </summary>
    private static void AddSecurityAliasKey(HashSet<string> aliases, Market market, string code)
    {
        var normalized = code?.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        aliases.Add(market + ":" + normalized);
    }

    /// <summary>
    /// Added keeps the order of current and removed keeps the order of previous; a pure reorder
    /// leaves both empty.
    /// </summary>
    private static WatchListMutationResult CreateExternalSyncResult(IReadOnlyList<Security> previous, IReadOnlyList<Security> current)
    {
        var previousSet = new HashSet<Security>(previous);
        var currentSet = new HashSet<Security>(current);
        var added = current.Where(security => !previousSet.Contains(security)).ToList();
        var removed = previous.Where(security => !currentSet.Contains(security)).ToList();
        return WatchListMutationResult.Success(current, added, removed);
    }

    /// <summary>
    /// Comparison is order-sensitive, so a list with the same members in a new order counts as
    /// changed.
    /// </summary>
    private static bool AreSameSecurityList(IReadOnlyList<Security> left, IReadOnlyList<Security> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var i = 0; i < left.Count; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the first call does anything. The timers are stopped before being disposed, and
    /// QueuePeriodicSync checks the flag for any callback that is already in flight.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _futuresSyncTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _stockSyncTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _futuresSyncTimer.Dispose();
        _stockSyncTimer.Dispose();
    }

    private bool TryGetStore(WatchListType watchListType, out IWatchListStore store)
    {
        return _stores.TryGetValue(watchListType, out store!);
    }

    /// <summary>
    /// Results without changes and the None type are never published.
    /// </summary>
    private void NotifyWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
    {
        if (!result.HasChanges || watchListType == WatchListType.None)
        {
            return;
        }

        WatchListChanged?.Invoke(watchListType, result);
    }

    /// <summary>
    /// Markets for which IsFuturesSelf is true map to futures, and every other market maps to
    /// stock.
    /// </summary>
    private static WatchListType ResolveWatchListType(Security security)
    {
        return security.Market.IsFuturesSelf()
            ? WatchListType.Futures
            : WatchListType.Stock;
    }

    /// <summary>
    /// None and All are rejected; any other type must equal the one derived from the security's
    /// market.
    /// </summary>
    private static bool CanOperateWatchList(Security security, WatchListType watchListType)
    {
        if (Security.IsNullOrBad(security) || watchListType == WatchListType.None || watchListType == WatchListType.All)
        {
            return false;
        }

        return TryGetEffectiveWatchListType(security, out var effectiveType) && effectiveType == watchListType;
    }

    private static bool TryGetEffectiveWatchListType(Security security, out WatchListType watchListType)
    {
        if (Security.IsNullOrBad(security))
        {
            watchListType = WatchListType.None;
            return false;
        }

        watchListType = security.Market.IsFuturesSelf()
            ? WatchListType.Futures
            : WatchListType.Stock;
        return true;
    }

    /// <summary>
    /// NotLoggedIn passes through, and every other download failure becomes LoadFailed.
    /// </summary>
    private static WatchListMutationStatus MapQueryFailureToMutationFailure(WatchListQueryStatus status)
    {
        return status == WatchListQueryStatus.NotLoggedIn
            ? WatchListMutationStatus.NotLoggedIn
            : WatchListMutationStatus.LoadFailed;
    }

    private static WatchListMutationResult CreateUnsupportedMutationResult()
    {
        return WatchListMutationResult.Failure(WatchListMutationStatus.InvalidWatchListType, "当前自选类型不支持写回");
    }
}
