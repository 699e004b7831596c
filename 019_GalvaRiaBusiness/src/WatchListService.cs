/*
 * Keeps an account's stock watch list in step with a remote store and caches the last list it saw.
 * Queries download a snapshot, normalize it (good securities only, first copy of each kept) and
 * cache it together with a set of alias keys. Mutations download again, let a delegate edit a list
 * copy, and upload the result, retrying once on a version conflict. Every download, mutation and
 * sync for one account runs under a static async lock keyed by the store's write-lock key. After
 * each await the code re-checks that key, so data from a switched account never reaches the cache.
 * A timer starts a background sync every 10 seconds, and changes found by queries, syncs or
 * uploads are raised through WatchListChanged.
 */
using System.Collections.Concurrent;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business;

public sealed class WatchListService : IWatchListService, IDisposable
{
    /// <summary>
    /// One upload plus one retry after a version conflict; a second conflict ends as UploadFailed.
    /// </summary>
    private const int MaxUploadAttempts = 2;
    /// <summary>
    /// Only AddAsync checks this limit, against the freshly downloaded list; the other mutations
    /// never compare against it.
    /// </summary>
    private const int MaxWatchListCount = 600;
    /// <summary>
    /// Upper bound on the number of pairs in one ReplaceManyAsync call.
    /// </summary>
    private const int MaxWatchListReplacementCount = 64;
    private static readonly TimeSpan StockSyncInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Static, so every service instance that works on the same account waits on the same lock.
    /// Keys ignore case, matching the comparison in IsCurrentAccount.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AsyncLock> AccountWriteLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Last normalized list per type, valid only for the account in _snapshotLockKey; every entry
    /// is cleared when a snapshot for another account is cached.
    /// </summary>
    private readonly ConcurrentDictionary<WatchListType, IReadOnlyList<Security>> _lastSnapshots = new();
    /// <summary>
    /// Alias-key sets built from _lastSnapshots and kept in step with it, so
    /// ContainsInLoadedSnapshot can answer with set lookups.
    /// </summary>
    private readonly ConcurrentDictionary<WatchListType, IReadOnlySet<string>> _lastSnapshotAliasKeys = new();
    /// <summary>
    /// Keyed by the security's ToString text, so the code-database lookups in
    /// BuildSecurityAliasKeys run once per distinct text.
    /// </summary>
    private readonly ConcurrentDictionary<string, string[]> _securityAliasCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _freshReadSync = new();
    /// <summary>
    /// In-flight fresh reads per account key, so concurrent QueryStockFreshAsync callers share one
    /// task; only touched while holding _freshReadSync.
    /// </summary>
    private readonly Dictionary<string, Task<WatchListQueryResult>> _freshStockReads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One sync at a time: SyncNowAsync waits for it, while a periodic tick that finds it taken is
    /// dropped.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly IReadOnlyDictionary<WatchListType, IWatchListStore> _stores;
    private readonly Timer _stockSyncTimer;
    private int _disposed;
    /// <summary>
    /// Account key whose data currently fills the snapshot caches; it stays null until the first
    /// snapshot is cached.
    /// </summary>
    private string? _snapshotLockKey;

    public event Action<WatchListType, WatchListMutationResult>? WatchListChanged;

    public WatchListService()
        : this(new StockSelfStockWatchListStore())
    {
    }

    /// <summary>
    /// Registers only the stock list, so TryGetStore fails for every other WatchListType. The timer
    /// first fires after 10 seconds and then every 10 seconds; the static lambda gets the instance
    /// back through the state argument.
    /// </summary>
    internal WatchListService(IFreshWatchListStore store)
    {
        _stores = new Dictionary<WatchListType, IWatchListStore>
        {
            [WatchListType.StockWatchList] = store,
        };
        _stockSyncTimer = new Timer(
            static state => ((WatchListService)state!).QueuePeriodicSync(WatchListType.StockWatchList),
            this,
            StockSyncInterval,
            StockSyncInterval);
    }

    public Task<WatchListQueryResult> QueryAsync()
    {
        return QuerySingleSourceAsync(WatchListType.StockWatchList);
    }

    /// <summary>
    /// With a single registered store, querying all lists is the same as querying the stock list.
    /// </summary>
    public Task<WatchListQueryResult> QueryAllAsync()
    {
        return QueryAsync();
    }

    /// <summary>
    /// Works only when the stock store supports fresh downloads and reports an account key;
    /// otherwise it fails with MissingCredential and leaves the cache untouched.
    /// </summary>
    public Task<WatchListQueryResult> QueryStockFreshAsync()
    {
        if (!TryGetStore(WatchListType.StockWatchList, out var store)
            || store is not IFreshWatchListStore fresh
            || !store.TryGetWriteLockKey(out var lockKey, out _))
        {
            return Task.FromResult(WatchListQueryResult.Failure(WatchListQueryStatus.MissingCredential, "当前账号不可用"));
        }

        // The check and the insert happen under one lock, so two callers for the same account get
        // the same task. The task removes its own entry in its finally block, so a call made after
        // it finishes starts a new read.
        lock (_freshReadSync)
        {
            if (!_freshStockReads.TryGetValue(lockKey, out var read))
            {
                read = Task.Run(() => RunFreshStockReadAsync(store, fresh, lockKey));
                _freshStockReads[lockKey] = read;
            }

            return read;
        }
    }

    private async Task<WatchListQueryResult> RunFreshStockReadAsync(
        IWatchListStore store,
        IFreshWatchListStore fresh,
        string lockKey)
    {
        try
        {
            // Same per-account lock as mutations and syncs, so a fresh read never sees a list
            // while an upload is in progress.
            using (await AccountWriteLocks.GetOrAdd(lockKey, _ => new AsyncLock()).LockAsync().ConfigureAwait(false))
            {
                // The account may have changed while this call waited for the lock.
                if (!IsCurrentAccount(store, lockKey))
                {
                    return WatchListQueryResult.Failure(WatchListQueryStatus.MissingCredential, "账号已变化");
                }

                var snapshot = await fresh.DownloadFreshAsync(lockKey).ConfigureAwait(false);
                // Checked again after the download, so a list fetched for an old account is
                // neither cached nor returned.
                if (!store.TryGetWriteLockKey(out var resultLockKey, out _)
                    || !string.Equals(resultLockKey, lockKey, StringComparison.OrdinalIgnoreCase))
                {
                    return WatchListQueryResult.Failure(WatchListQueryStatus.MissingCredential, "账号已变化");
                }

                // Caches the normalized list and raises WatchListChanged if it differs from the
                // cached one.
                return ApplyQuerySnapshot(WatchListType.StockWatchList, snapshot, lockKey);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[WatchListService] 严格读取同花顺自选失败: {ex.Message}");
            // Any exception, including one from the download, is logged and returned as
            // TransportError rather than thrown to the caller.
            return WatchListQueryResult.Failure(WatchListQueryStatus.TransportError, ex.Message);
        }
        finally
        {
            lock (_freshReadSync)
            {
                _freshStockReads.Remove(lockKey);
            }
        }
    }

    /// <summary>
    /// Answers from the cache without any network call. It returns NotLoaded when the cached
    /// account is no longer current or no type has a snapshot; otherwise it concatenates the lists
    /// in enum order, keeps good securities and removes duplicates.
    /// </summary>
    public WatchListQueryResult GetLoadedSnapshot()
    {
        if (!HasCurrentAccountSnapshot())
        {
            return WatchListQueryResult.Failure(WatchListQueryStatus.NotLoaded, null);
        }

        var found = false;
        var securities = new List<Security>();
        foreach (var watchListType in _stores.Keys.OrderBy(item => item))
        {
            if (!_lastSnapshots.TryGetValue(watchListType, out var snapshot))
            {
                continue;
            }

            found = true;
            securities.AddRange(snapshot);
        }

        return found
            ? WatchListQueryResult.Success(securities.Where(Security.IsGood).Distinct().ToArray())
            : WatchListQueryResult.Failure(WatchListQueryStatus.NotLoaded, null);
    }

    public bool CanMutate(WatchListType watchListType)
    {
        return TryGetStore(watchListType, out var store) && store.CanMutate;
    }

    /// <summary>
    /// Syncs every registered type in turn under _syncGate. Cancellation is checked only between
    /// types, and unlike the periodic sync, exceptions from a sync reach the caller.
    /// </summary>
    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var watchListType in _stores.Keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await SyncSingleSourceAsync(watchListType, notifyIfChanged: true).ConfigureAwait(false);
            }
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Runs a full network query, which also refreshes the cache, and returns false whenever that
    /// query fails.
    /// </summary>
    public async Task<bool> ContainsAsync(Security? security, WatchListType watchListType)
    {
        var result = await QuerySingleSourceAsync(watchListType);
        return result.IsSuccess && ContainsSecurityByAlias(result.Securities, security);
    }

    /// <summary>
    /// Cache-only check by alias keys of the form market:code, compared ignoring case. A security
    /// counts as present when any of its aliases matches any alias of a cached entry, even if the
    /// entries are not equal.
    /// </summary>
    public bool ContainsInLoadedSnapshot(Security? security)
    {
        if (Security.IsNullOrBad(security) || !HasCurrentAccountSnapshot())
        {
            return false;
        }

        var aliasKeys = GetSecurityAliasKeys(security!);
        if (aliasKeys.Length == 0)
        {
            return false;
        }

        if (!_lastSnapshotAliasKeys.TryGetValue(WatchListType.StockWatchList, out var loadedKeys))
        {
            return false;
        }

        foreach (var key in aliasKeys)
        {
            if (loadedKeys.Contains(key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The closure sets capacityExceeded when the list is full. The delegate then returns false, so
    /// MutateAsync reports NoChange, and that result is replaced here with CapacityExceeded. A
    /// security already present, by equality or by alias, also gives NoChange.
    /// </summary>
    public async Task<WatchListMutationResult> AddAsync(Security security, WatchListType watchListType, bool addToBegin = true)
    {
        if (!CanOperateWatchList(security, watchListType))
        {
            return WatchListMutationResult.Failure(WatchListMutationStatus.InvalidRequest, "自选类型不匹配");
        }

        var capacityExceeded = false;
        var result = await MutateAsync(watchListType, securities =>
        {
            if (securities.Contains(security) || ContainsSecurityByAlias(securities, security))
            {
                return false;
            }

            if (securities.Count >= MaxWatchListCount)
            {
                capacityExceeded = true;
                return false;
            }

            // Inserts at the front when addToBegin is true, otherwise appends.
            securities.Insert(addToBegin ? 0 : securities.Count, security);
            return true;
        });
        return capacityExceeded
            ? WatchListMutationResult.Failure(
                WatchListMutationStatus.CapacityExceeded,
                $"自选数量已达上限 {MaxWatchListCount} 条")
            : result;
    }

    /// <summary>
    /// Removes every entry equal by == (aliases are not used); when none match, the delegate
    /// returns false and the result is NoChange.
    /// </summary>
    public Task<WatchListMutationResult> RemoveAsync(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return Task.FromResult(WatchListMutationResult.Failure(WatchListMutationStatus.InvalidRequest, "证券无效"));
        }

        var watchListType = ResolveWatchListType(security);
        return MutateAsync(watchListType, securities => securities.RemoveAll(item => item == security) > 0);
    }

    public Task<WatchListMutationResult> MoveToTopAsync(Security security, WatchListType watchListType)
    {
        return MoveToIndexAsync(security, watchListType, 0);
    }

    public Task<WatchListMutationResult> MoveToBottomAsync(Security security, WatchListType watchListType)
    {
        // int.MaxValue is the sentinel that MoveToIndexAsync reads as the end of the list.
        return MoveToIndexAsync(security, watchListType, int.MaxValue);
    }

    /// <summary>
    /// Takes every entry equal to the security out, then reinserts them at the target index,
    /// counted in the shortened list. Example: [A,B,C] with A moved to 2 becomes [B,C] and then
    /// [B,C,A]. The delegate always returns true, so the list is uploaded even when the security is
    /// absent or already in place.
    /// </summary>
    public Task<WatchListMutationResult> MoveToIndexAsync(Security security, WatchListType watchListType, int targetIndex)
    {
        if (!CanOperateWatchList(security, watchListType))
        {
            return Task.FromResult(WatchListMutationResult.Failure(WatchListMutationStatus.InvalidRequest, "自选类型不匹配"));
        }

        return MutateAsync(watchListType, current =>
        {
            var moving = current.Where(item => item.Equals(security)).ToList();
            current.RemoveAll(item => moving.Contains(item));
            // Other indexes are clamped to 0..Count, so -5 inserts at the front and 99 appends.
            var insertIndex = targetIndex == int.MaxValue ? current.Count : Math.Clamp(targetIndex, 0, current.Count);
            current.InsertRange(insertIndex, moving);
            return true;
        });
    }

    /// <summary>
    /// Accepts 1 to 100 distinct securities. Before and After need an anchor that is valid and not
    /// among the moved items, while First and Last reject any anchor. Optional canCommit is checked
    /// before the lock, before each download and again before upload.
    /// </summary>
    public async Task<WatchListMutationResult> MoveManyAsync(
        IReadOnlyList<Security> securities,
        WatchListType watchListType,
        WatchListPlacement placement,
        Security? anchor = null,
        CancellationToken cancellationToken = default,
        Func<bool>? canCommit = null)
    {
        var count = securities.Count;
        var needsAnchor = placement is WatchListPlacement.Before or WatchListPlacement.After;

        if (count is < 1 or > 100
            || securities.Any(item => !CanOperateWatchList(item, watchListType))
            || securities.Distinct().Count() != securities.Count
            || !Enum.IsDefined(placement)
            || (needsAnchor && (anchor is null
                || !CanOperateWatchList(anchor, watchListType)
                || securities.Contains(anchor)))
            || (!needsAnchor && anchor is not null))
        {
            return WatchListMutationResult.Failure(WatchListMutationStatus.InvalidRequest, "批量排序参数无效");
        }

        // Copied once so every retry works from the same request.
        var requested = securities.ToArray();
        var missingAnchor = false;
        var result = await MutateAsync(watchListType, current =>
        {
            // Reset on every attempt, because a retry runs this delegate again on a newly
            // downloaded list.
            missingAnchor = needsAnchor && !current.Contains(anchor!);
            if (missingAnchor)
            {
                return false;
            }

            // Moved entries follow the request order, not their current order. Example: current
            // [A,B,C,D], requested [C,A], After D: moving [C,A], ordinary [B,D], index 1+1=2,
            // result [B,D,C,A].
            var moving = requested.SelectMany(item => current.Where(item.Equals)).ToList();
            if (moving.Count == 0)
            {
                // None of the requested securities is in the list, so nothing is uploaded.
                return false;
            }

            var ordinary = current.Where(item => !moving.Contains(item)).ToList();
            var insertIndex = placement switch
            {
                WatchListPlacement.First => 0,
                WatchListPlacement.Last => ordinary.Count,
                WatchListPlacement.Before => ordinary.IndexOf(anchor!),
                WatchListPlacement.After => ordinary.IndexOf(anchor!) + 1,
                _ => throw new InvalidOperationException("无效的排序位置"),
            };
            ordinary.InsertRange(insertIndex, moving);
            // Already in the requested order, so no upload.
            if (ordinary.SequenceEqual(current))
            {
                return false;
            }

            current.Clear();
            current.AddRange(ordinary);
            return true;
        }, cancellationToken, canCommit).ConfigureAwait(false);

        // A missing anchor leaves the delegate at false (NoChange); only when the result reports
        // success is that turned into InvalidRequest.
        return missingAnchor && result.IsSuccess
            ? WatchListMutationResult.Failure(WatchListMutationStatus.InvalidRequest, "锚点不在自选列表中")
            : result;
    }

    /// <summary>
    /// Finds the old entry by ==. If the new security already sits elsewhere, that copy is removed
    /// first, and the old index moves down one when the removed copy was before it. Example:
    /// [N,X,O] with O replaced by N becomes [X,O], oldIndex goes from 2 to 1, and the result is
    /// [X,N].
    /// </summary>
    public Task<WatchListMutationResult> ReplaceAsync(Security oldSecurity, Security newSecurity, WatchListType watchListType)
    {
        if (!CanOperateWatchList(oldSecurity, watchListType) || !CanOperateWatchList(newSecurity, watchListType))
        {
            return Task.FromResult(WatchListMutationResult.Failure(WatchListMutationStatus.InvalidRequest, "自选类型不匹配"));
        }

        return MutateAsync(watchListType, securities =>
        {
            if (oldSecurity == newSecurity)
            {
                return false;
            }

            var oldIndex = securities.FindIndex(item => item == oldSecurity);
            if (oldIndex < 0)
            {
                return false;
            }

            var existingNewIndex = securities.FindIndex(item => item == newSecurity);
            if (existingNewIndex >= 0)
            {
                securities.RemoveAt(existingNewIndex);
                if (existingNewIndex < oldIndex)
                {
                    oldIndex--;
                }
            }

            securities[oldIndex] = newSecurity;
            return true;
        });
    }

    /// <summary>
    /// Requires 1 to 64 pairs, each valid with different old and new securities, and no old or new
    /// security repeated. One pair's target may be another pair's source, so swaps are allowed.
    /// </summary>
    public Task<WatchListMutationResult> ReplaceManyAsync(
        IReadOnlyList<WatchListSecurityReplacement> replacements,
        WatchListType watchListType)
    {
        if (replacements.Count == 0
            || replacements.Count > MaxWatchListReplacementCount
            || replacements.Any(item => !CanOperateWatchList(item.OldSecurity, watchListType)
                || !CanOperateWatchList(item.NewSecurity, watchListType)
                || item.OldSecurity == item.NewSecurity)
            || replacements.Select(item => item.OldSecurity).Distinct().Count() != replacements.Count
            || replacements.Select(item => item.NewSecurity).Distinct().Count() != replacements.Count)
        {
            return Task.FromResult(WatchListMutationResult.Failure(WatchListMutationStatus.InvalidRequest, "批量替换参数无效"));
        }

        // Built once outside the delegate, so every upload retry reuses the same maps.
        var replacementBySource = replacements.ToDictionary(item => item.OldSecurity, item => item.NewSecurity);
        var missingSource = false;
        var targetSecurities = replacements.Select(item => item.NewSecurity).ToHashSet();
        return ReplaceManyCoreAsync();

        async Task<WatchListMutationResult> ReplaceManyCoreAsync()
        {
            var result = await MutateAsync(watchListType, securities =>
            {
                // Every source must still be present; otherwise missingSource is set and nothing
                // is uploaded.
                var currentSecurities = securities.ToHashSet();
                if (replacementBySource.Keys.Any(source => !currentSecurities.Contains(source)))
                {
                    missingSource = true;
                    return false;
                }

                // Each source becomes its target at the source's position, and existing target
                // entries that are not themselves sources are dropped. Example: [A,B,C] with A→C
                // and C→A gives [C,B,A]; [A,B,X] with A→X gives [X,B].
                var changed = new List<Security>(securities.Count);
                var emitted = new HashSet<Security>();
                foreach (var security in securities)
                {
                    if (replacementBySource.TryGetValue(security, out var replacement))
                    {
                        // The downloaded list is filtered but not deduplicated, so a source that
                        // appears twice still yields its target only once.
                        if (emitted.Add(replacement))
                        {
                            changed.Add(replacement);
                        }

                        continue;
                    }

                    if (!targetSecurities.Contains(security))
                    {
                        changed.Add(security);
                    }
                }

                if (changed.SequenceEqual(securities))
                {
                    return false;
                }

                securities.Clear();
                securities.AddRange(changed);
                return true;
            }).ConfigureAwait(false);

            return missingSource
                ? WatchListMutationResult.Failure(
                    WatchListMutationStatus.InvalidRequest,
                    "自选内容已变化，至少一个源合约已不存在")
                : result;
        }
    }

    /// <summary>
    /// Unknown type gives InvalidResponse and no account key gives MissingCredential with the
    /// store's message. Otherwise it downloads under the account lock and checks the account both
    /// before and after the download.
    /// </summary>
    private async Task<WatchListQueryResult> QuerySingleSourceAsync(WatchListType watchListType)
    {
        if (!TryGetStore(watchListType, out var store))
        {
            return WatchListQueryResult.Failure(WatchListQueryStatus.InvalidResponse, "不支持的自选类型");
        }

        if (!store.TryGetWriteLockKey(out var lockKey, out var failureMessage))
        {
            return WatchListQueryResult.Failure(WatchListQueryStatus.MissingCredential, failureMessage);
        }

        using (await AccountWriteLocks.GetOrAdd(lockKey, _ => new AsyncLock()).LockAsync().ConfigureAwait(false))
        {
            if (!IsCurrentAccount(store, lockKey))
            {
                return WatchListQueryResult.Failure(WatchListQueryStatus.MissingCredential, "账号已变化");
            }

            var snapshot = await store.DownloadAsync().ConfigureAwait(false);
            if (!IsCurrentAccount(store, lockKey))
            {
                return WatchListQueryResult.Failure(WatchListQueryStatus.MissingCredential, "账号已变化");
            }

            return ApplyQuerySnapshot(watchListType, snapshot, lockKey);
        }
    }

    /// <summary>
    /// Passes a failed snapshot's status and message through unchanged; a successful one is
    /// normalized, cached with change notification and returned.
    /// </summary>
    private WatchListQueryResult ApplyQuerySnapshot(
        WatchListType watchListType,
        WatchListStoreSnapshot snapshot,
        string lockKey)
    {
        if (!snapshot.IsSuccess)
        {
            return WatchListQueryResult.Failure(snapshot.Status, snapshot.ErrorMessage);
        }

        var normalized = NormalizeSnapshot(snapshot.Securities);
        UpdateCachedSnapshot(watchListType, normalized, lockKey, notifyIfChanged: true);
        return WatchListQueryResult.Success(normalized);
    }

    /// <summary>
    /// Cancellation and canCommit are checked before waiting for the account lock, and then again
    /// inside MutateWithRetryAsync, because the wait can be long.
    /// </summary>
    private async Task<WatchListMutationResult> MutateAsync(
        WatchListType watchListType,
        Func<List<Security>, bool> mutateSecurities,
        CancellationToken cancellationToken = default,
        Func<bool>? canCommit = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (canCommit?.Invoke() == false)
        {
            return WatchListMutationResult.Failure(WatchListMutationStatus.MissingCredential, "会话已失效");
        }

        if (!TryGetStore(watchListType, out var store) || !store.CanMutate)
        {
            return CreateUnsupportedMutationResult();
        }

        if (!store.TryGetWriteLockKey(out var lockKey, out var failureMessage))
        {
            return WatchListMutationResult.Failure(WatchListMutationStatus.MissingCredential, failureMessage);
        }

        using (await AccountWriteLocks.GetOrAdd(lockKey, _ => new AsyncLock()).LockAsync())
        {
            return await MutateWithRetryAsync(store, lockKey, mutateSecurities, cancellationToken, canCommit);
        }
    }

    private async Task<WatchListMutationResult> MutateWithRetryAsync(
        IWatchListStore store,
        string lockKey,
        Func<List<Security>, bool> mutateSecurities,
        CancellationToken cancellationToken,
        Func<bool>? canCommit)
    {
        for (var attempt = 1; attempt <= MaxUploadAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (canCommit?.Invoke() == false)
            {
                return WatchListMutationResult.Failure(WatchListMutationStatus.MissingCredential, "会话已失效");
            }
            // Uses a fresh download when the store offers one, so each edit starts from the latest
            // remote list.
            var snapshot = store is IFreshWatchListStore fresh
                ? await fresh.DownloadFreshAsync(lockKey)
                : await store.DownloadAsync();
            // A changed account key ends the mutation before the delegate runs on the other
            // account's list.
            if (!store.TryGetWriteLockKey(out var resultLockKey, out _)
                || !string.Equals(resultLockKey, lockKey, StringComparison.OrdinalIgnoreCase))
            {
                return WatchListMutationResult.Failure(WatchListMutationStatus.MissingCredential, "账号已变化");
            }

            if (!snapshot.IsSuccess)
            {
                return WatchListMutationResult.Failure(
                    MapQueryFailureToMutationFailure(snapshot.Status),
                    snapshot.ErrorMessage);
            }

            // The delegate edits this filtered list, while before is a normalized copy used for
            // the cache and the change result.
            var securities = snapshot.Securities.Where(Security.IsGood).ToList();
            var before = NormalizeSnapshot(securities);
            if (!mutateSecurities(securities))
            {
                // Even without an upload, the downloaded list refreshes the cache and can raise
                // WatchListChanged if it differs from what was cached.
                UpdateCachedSnapshot(store.WatchListType, before, lockKey, notifyIfChanged: true);
                return WatchListMutationResult.NoChange(before);
            }

            // Checked again just before upload, since the delegate and the download may have taken
            // time.
            cancellationToken.ThrowIfCancellationRequested();
            if (canCommit?.Invoke() == false)
            {
                return WatchListMutationResult.Failure(WatchListMutationStatus.MissingCredential, "会话已失效");
            }

            // The store receives the downloaded snapshot together with the edited list and the
            // account key.
            var result = await store.UploadAsync(snapshot, securities, lockKey);
            if (!IsCurrentAccount(store, lockKey))
            {
                return WatchListMutationResult.Failure(WatchListMutationStatus.MissingCredential, "账号已变化");
            }

            if (result.IsSuccess)
            {
                var normalized = NormalizeSnapshot(securities);
                // Caches without notifying, because the event is raised next with the difference
                // from before, not from the older cache.
                UpdateCachedSnapshot(store.WatchListType, normalized, lockKey, notifyIfChanged: false);
                var mutationResult = CreateSnapshotChangeResult(before, normalized);
                NotifyWatchListChanged(store.WatchListType, mutationResult);
                return mutationResult;
            }

            // On a conflict in attempt 1 the loop downloads again and reapplies the delegate to
            // the new list; a conflict in attempt 2 falls through to UploadFailed.
            if (result.IsVersionConflict && attempt < MaxUploadAttempts)
            {
                LogHelper.Quote.LogWarn($"[WatchListService] {store.WatchListType} 写回版本冲突，重新拉取后重试");
                continue;
            }

            return WatchListMutationResult.Failure(WatchListMutationStatus.UploadFailed, result.ErrorMessage);
        }

        return WatchListMutationResult.Failure(WatchListMutationStatus.UploadFailed, "自选写回失败");
    }

    /// <summary>
    /// Timer callback. It stops once Dispose has set _disposed and otherwise starts the sync
    /// without awaiting it; RunPeriodicSyncAsync catches its own exceptions.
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
        // A zero timeout never waits, so a tick that arrives while another sync holds the gate is
        // skipped.
        if (!await _syncGate.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            await SyncSingleSourceAsync(watchListType, notifyIfChanged: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[WatchListService] {watchListType} 定时同步失败: {ex}");
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Returns silently when there is no store or account key. A failed download is logged and
    /// leaves the cache unchanged, and the cache is only updated if the account is still current
    /// after the download.
    /// </summary>
    private async Task SyncSingleSourceAsync(WatchListType watchListType, bool notifyIfChanged)
    {
        if (!TryGetStore(watchListType, out var store)
            || !store.TryGetWriteLockKey(out var lockKey, out _))
        {
            return;
        }

        using (await AccountWriteLocks.GetOrAdd(lockKey, _ => new AsyncLock()).LockAsync().ConfigureAwait(false))
        {
            if (!IsCurrentAccount(store, lockKey))
            {
                return;
            }

            var snapshot = await store.DownloadAsync().ConfigureAwait(false);
            if (!snapshot.IsSuccess)
            {
                LogHelper.Quote.LogWarn($"[WatchListService] {watchListType} 同步跳过: status={snapshot.Status}, error={snapshot.ErrorMessage}");
                return;
            }

            if (IsCurrentAccount(store, lockKey))
            {
                UpdateCachedSnapshot(watchListType, NormalizeSnapshot(snapshot.Securities), lockKey, notifyIfChanged);
            }
        }
    }

    private static bool IsCurrentAccount(IWatchListStore store, string lockKey)
    {
        return store.TryGetWriteLockKey(out var currentLockKey, out _)
            && string.Equals(currentLockKey, lockKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the field once into a local, so the null check and the account check see the same key.
    /// </summary>
    private bool HasCurrentAccountSnapshot()
    {
        var lockKey = _snapshotLockKey;
        return lockKey is not null
            && TryGetStore(WatchListType.StockWatchList, out var store)
            && IsCurrentAccount(store, lockKey);
    }

    /// <summary>
    /// Drops bad securities and later duplicates and keeps first-seen order. Example: [A, bad, A,
    /// B] gives [A, B].
    /// </summary>
    private static List<Security> NormalizeSnapshot(IEnumerable<Security> securities)
    {
        var seen = new HashSet<Security>();
        return securities.Where(security => Security.IsGood(security) && seen.Add(security)).ToList();
    }

    /// <summary>
    /// Ignored when the account has changed. A snapshot for a new account clears every cached type
    /// first, so previous is null and no event fires for the first snapshot of an account. After
    /// that, the comparison is order-sensitive, so a pure reorder still reaches
    /// NotifyWatchListChanged.
    /// </summary>
    private void UpdateCachedSnapshot(
        WatchListType watchListType,
        IReadOnlyList<Security> normalized,
        string lockKey,
        bool notifyIfChanged)
    {
        if (!TryGetStore(watchListType, out var store) || !IsCurrentAccount(store, lockKey))
        {
            return;
        }

        if (!string.Equals(_snapshotLockKey, lockKey, StringComparison.OrdinalIgnoreCase))
        {
            _lastSnapshots.Clear();
            _lastSnapshotAliasKeys.Clear();
        }

        _snapshotLockKey = lockKey;
        _lastSnapshots.TryGetValue(watchListType, out var previous);
        _lastSnapshots[watchListType] = normalized;
        _lastSnapshotAliasKeys[watchListType] = BuildSnapshotAliasKeys(normalized);
        if (!notifyIfChanged || previous == null || AreSameSecurityList(previous, normalized))
        {
            return;
        }

        var mutationResult = CreateSnapshotChangeResult(previous, normalized);
        NotifyWatchListChanged(watchListType, mutationResult);
    }

    /// <summary>
    /// Builds the alias set of the whole list on every call, then reports a match if any alias of
    /// the target is in it.
    /// </summary>
    private bool ContainsSecurityByAlias(IReadOnlyList<Security> securities, Security? security)
    {
        if (securities.Count == 0 || Security.IsNullOrBad(security))
        {
            return false;
        }

        var targetKeys = GetSecurityAliasKeys(security!);
        if (targetKeys.Length == 0)
        {
            return false;
        }

        var snapshotKeys = BuildSnapshotAliasKeys(securities);
        return targetKeys.Any(snapshotKeys.Contains);
    }

    private IReadOnlySet<string> BuildSnapshotAliasKeys(IReadOnlyList<Security> securities)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var security in securities)
        {
            foreach (var key in GetSecurityAliasKeys(security))
            {
                keys.Add(key);
            }
        }

        return keys;
    }

    /// <summary>
    /// Two securities with the same ToString text share one cached alias array.
    /// </summary>
    private string[] GetSecurityAliasKeys(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return Array.Empty<string>();
        }

        var securityText = security!.ToString();
        return _securityAliasCache.GetOrAdd(securityText, _ => BuildSecurityAliasKeys(security!));
    }

    /// <summary>
    /// Keys are market:code. The code database is tried with market and code, then with code alone,
    /// and its codes are added only when the model's market code matches the security's market,
    /// ignoring case. Option markets also add their display and trade codes.
    /// </summary>
    private static string[] BuildSecurityAliasKeys(Security security)
    {
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddSecurityAliasKey(aliases, security.Market, security.Code.ToString());

        var original = security.Code.ToString();
        var codeModel = CodeDBManager.GetCodeModel(original, security.Market)
            ?? CodeDBManager.GetCodeModelByCode(original);
        if (codeModel != null
            && string.Equals(codeModel.MarketCode, security.Market.ToString(), StringComparison.OrdinalIgnoreCase))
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

    private static void AddSecurityAliasKey(HashSet<string> aliases, Market market, string? code)
    {
        // Trimmed codes that end up empty or null add no key.
        var normalizedCode = code?.Trim();
        if (string.IsNullOrEmpty(normalizedCode))
        {
            return;
        }

        aliases.Add($"{market}:{normalizedCode}");
    }

    /// <summary>
    /// Added keeps current order and removed keeps previous order. Example: previous [A,B], current
    /// [B,C] gives added [C] and removed [A].
    /// </summary>
    private static WatchListMutationResult CreateSnapshotChangeResult(
        IReadOnlyList<Security> previous,
        IReadOnlyList<Security> current)
    {
        var previousSet = new HashSet<Security>(previous);
        var currentSet = new HashSet<Security>(current);
        var added = current.Where(security => !previousSet.Contains(security)).ToList();
        var removed = previous.Where(security => !currentSet.Contains(security)).ToList();
        return WatchListMutationResult.Success(current, added, removed);
    }

    /// <summary>
    /// Compares position by position with !=, so the same items in a different order count as
    /// different.
    /// </summary>
    private static bool AreSameSecurityList(IReadOnlyList<Security> left, IReadOnlyList<Security> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            if (left[index] != right[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Interlocked.Exchange makes only the first call stop the timer. A callback that is already
    /// running sees _disposed and returns before starting a sync.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stockSyncTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _stockSyncTimer.Dispose();
    }

    private bool TryGetStore(WatchListType watchListType, out IWatchListStore store)
    {
        return _stores.TryGetValue(watchListType, out store!);
    }

    /// <summary>
    /// Skips results without changes and the None type. Handlers run on the calling thread, which
    /// may be a timer or thread-pool thread.
    /// </summary>
    private void NotifyWatchListChanged(
        WatchListType watchListType,
        WatchListMutationResult result)
    {
        if (!result.HasChanges || watchListType == WatchListType.None)
        {
            return;
        }

        WatchListChanged?.Invoke(watchListType, result);
    }

    /// <summary>
    /// Every security maps to the stock list.
    /// </summary>
    private static WatchListType ResolveWatchListType(Security security)
    {
        return WatchListType.StockWatchList;
    }

    /// <summary>
    /// True only for a good security and the stock list type, since TryGetEffectiveWatchListType
    /// maps every good security to StockWatchList.
    /// </summary>
    private static bool CanOperateWatchList(Security? security, WatchListType watchListType)
    {
        if (Security.IsNullOrBad(security) || watchListType != WatchListType.StockWatchList)
        {
            return false;
        }

        return TryGetEffectiveWatchListType(security!, out var effectiveType) && effectiveType == watchListType;
    }

    private static bool TryGetEffectiveWatchListType(Security security, out WatchListType watchListType)
    {
        if (Security.IsNullOrBad(security))
        {
            watchListType = WatchListType.None;
            return false;
        }

        watchListType = WatchListType.StockWatchList;
        return true;
    }

    /// <summary>
    /// Only MissingCredential keeps its meaning; every other query failure becomes QueryFailed.
    /// </summary>
    private static WatchListMutationStatus MapQueryFailureToMutationFailure(WatchListQueryStatus status)
    {
        return status == WatchListQueryStatus.MissingCredential
            ? WatchListMutationStatus.MissingCredential
            : WatchListMutationStatus.QueryFailed;
    }

    private static WatchListMutationResult CreateUnsupportedMutationResult()
    {
        return WatchListMutationResult.Failure(
            WatchListMutationStatus.InvalidRequest,
            "当前自选类型不支持写回");
    }
}
