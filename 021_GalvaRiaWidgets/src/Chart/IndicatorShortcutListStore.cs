/*
 * Keeps the current account's ordered list of indicator shortcut Ids in memory and saves it to a
 * per-account JSON file. On first load, when no JSON file exists, it falls back to a legacy WPF
 * INI shortcut entry. Each edit runs under one lock, takes the next number from a shared counter,
 * records a per-account snapshot and returns a save request. PersistAsync then writes one request
 * at a time, skips versions already written and loops to catch up with newer snapshots. Dispose
 * stops new work, waits for in-flight writes to finish, then clears state.
 */
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 当前账号的自定义指标快捷按钮列表存储。
/// </summary>
internal sealed class IndicatorShortcutListStore : IDisposable
{
    /// <summary>
    /// Stamped into each file that PersistFileAsync writes; LoadFromDisk reads only the Id list and
    /// ignores this field.
    /// </summary>
    private const int CurrentFileVersion = 1;
    /// <summary>
    /// INI section searched first; "Default" and then "IndexFuture" are tried if this section or
    /// its key is missing.
    /// </summary>
    private const string WpfShortcutPageName = "MultiStockPage";
    private const string ShortcutValueName = "Candle";
    /// <summary>
    /// Guards every mutable field below, including the dispose flags and the persistence counter.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Single-slot semaphore, so only one file write runs at a time across all accounts.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    /// <summary>
    /// Latest snapshot per account; PersistAsync reads it to replace an older request with a newer
    /// one.
    /// </summary>
    private readonly Dictionary<string, ShortcutListState> _statesByAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest version written to disk per account; a missing entry counts as 0.
    /// </summary>
    private readonly Dictionary<string, long> _persistedVersionsByAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// Working list for _loadedAccountOrUserName only; it is replaced when EnsureLoadedLocked
    /// switches accounts.
    /// </summary>
    private List<string> _indicatorIds = [];
    private string? _loadedAccountOrUserName;
    private bool _isLoaded;
    private long _stateVersion;
    /// <summary>
    /// One counter for all accounts, so versions keep rising: an edit for account A gets 1 and a
    /// later edit for B gets 2.
    /// </summary>
    private long _nextStateVersion;
    /// <summary>
    /// Counts PersistAsync calls between EnterPersistence and ExitPersistence, including calls
    /// still waiting on _persistGate.
    /// </summary>
    private int _activePersistOperations;
    private bool _disposeRequested;
    private bool _disposed;
    /// <summary>
    /// Created only when Dispose finds writes in flight; ExitPersistence completes it when the
    /// count reaches zero.
    /// </summary>
    private TaskCompletionSource<bool>? _persistenceDrained;

    /// <summary>
    /// Updates the shortcut list in memory and returns the versioned file write.
    /// The tab model can then persist the file from one per-account worker.
    /// </summary>
    public bool TryUpdateInMemory(IEnumerable<string> indicatorIds, out IndicatorShortcutListSaveRequest request)
    {
        request = default;
        if (!CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
        {
            return false;
        }

        // Normalizing is pure, so it runs before the lock is taken.
        var normalizedIds = NormalizeIds(indicatorIds);
        lock (_gate)
        {
            ThrowIfDisposingLocked();
            // Load the old on-disk/WPF shortcut list before assigning a new version.
            EnsureLoadedLocked(accountOrUserName);
            _indicatorIds = normalizedIds;
            _stateVersion = ++_nextStateVersion;
            // The snapshot and the request each get their own copy, so later in-place edits such
            // as RemoveAt cannot change a queued save.
            _statesByAccount[accountOrUserName] = new ShortcutListState([.. normalizedIds], _stateVersion);
            request = new IndicatorShortcutListSaveRequest(accountOrUserName, normalizedIds.ToArray(), _stateVersion);
            return true;
        }
    }

    /// <summary>
    /// Applies a directly edited custom indicator Id while the tab model owns
    /// this current-account shortcut store, then persists it from the classic
    /// per-account worker.
    /// </summary>
    internal bool TryUpdateAfterCustomIndicatorIdChanged(
        string indicatorId,
        string previousIndicatorId,
        out bool changed,
        out IndicatorShortcutListSaveRequest request)
    {
        changed = false;
        request = default;
        if (!CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
        {
            return false;
        }

        lock (_gate)
        {
            ThrowIfDisposingLocked();
            EnsureLoadedLocked(accountOrUserName);
            var updatedIds = ResolveAfterCustomIndicatorIdChanged(
                _indicatorIds,
                indicatorId,
                previousIndicatorId);
            // No change: returns true with changed false and a default request, so callers can
            // skip persisting.
            if (_indicatorIds.SequenceEqual(updatedIds, StringComparer.Ordinal))
            {
                return true;
            }

            changed = true;
            _indicatorIds = updatedIds;
            _stateVersion = ++_nextStateVersion;
            _statesByAccount[accountOrUserName] = new ShortcutListState([.. updatedIds], _stateVersion);
            request = new IndicatorShortcutListSaveRequest(accountOrUserName, updatedIds.ToArray(), _stateVersion);
            return true;
        }
    }

    /// <summary>Updates shortcut references to an imported Id before the worker save.</summary>
    internal bool TryMigrateIndicatorId(
        string canonicalIndicatorId,
        string previousIndicatorId,
        out bool changed,
        out IndicatorShortcutListSaveRequest request)
    {
        // Migration to an imported Id uses the same rename or merge rules as a direct Id edit.
        return TryUpdateAfterCustomIndicatorIdChanged(
            canonicalIndicatorId,
            previousIndicatorId,
            out changed,
            out request);
    }

    /// <summary>Gets indicator ids in display order.</summary>
    public IReadOnlyList<string> GetIds()
    {
        // With no resolvable identity, every account's cached state and written versions are
        // discarded and an empty list is returned; _nextStateVersion is not reset.
        if (!CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
        {
            lock (_gate)
            {
                ThrowIfDisposingLocked();
                _loadedAccountOrUserName = null;
                _indicatorIds.Clear();
                _statesByAccount.Clear();
                _persistedVersionsByAccount.Clear();
                _isLoaded = false;
            }
            return [];
        }

        lock (_gate)
        {
            ThrowIfDisposingLocked();
            EnsureLoadedLocked(accountOrUserName);
            // Returns a copy, so callers cannot change the stored list.
            return _indicatorIds.ToArray();
        }
    }

    /// <summary>保存快捷指标按钮列表。</summary>
    /// <param name="indicatorIds">按钮显示顺序对应的指标 Id。</param>
    public bool Save(IEnumerable<string> indicatorIds)
    {
        // Synchronous wrapper: any exception, including ObjectDisposedException, is logged and
        // reported as false.
        try
        {
            if (!TryUpdateInMemory(indicatorIds, out var request))
            {
                return false;
            }

            // Blocks the calling thread until the file write, and any catch-up writes, finish.
            return PersistAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorShortcutListStore] 保存快捷指标列表失败: error={ex.Message}");
            return false;
        }
    }

    public async Task<bool> PersistAsync(IndicatorShortcutListSaveRequest request, CancellationToken cancellationToken)
    {
        // Counted before waiting on the semaphore, so Dispose also waits for queued callers; if
        // this throws, the finally block is never reached and the counter stays unchanged.
        EnterPersistence();
        // Tracks whether WaitAsync succeeded, so a cancelled wait does not release a slot it never
        // took.
        var gateAcquired = false;
        try
        {
            await _persistGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateAcquired = true;
            var currentRequest = request;
            while (true)
            {
                lock (_gate)
                {
                    // Moves to the newest snapshot when an edit happened after this request was
                    // made.
                    if (_statesByAccount.TryGetValue(request.AccountOrUserName, out var latest)
                        && latest.Version > currentRequest.Version)
                    {
                        currentRequest = new IndicatorShortcutListSaveRequest(
                            request.AccountOrUserName,
                            latest.IndicatorIds,
                            latest.Version);
                    }
                    // Already written: if requests v3 and v4 queue and the first one writes v4,
                    // the second finds 4 >= 4 and returns without I/O.
                    if (GetPersistedVersionLocked(request.AccountOrUserName) >= currentRequest.Version)
                    {
                        return true;
                    }
                }

                // The write happens outside the lock; on failure the written version stays
                // unchanged, so a later call writes again.
                if (!await PersistFileAsync(currentRequest, cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }

                lock (_gate)
                {
                    // Max keeps the written version from going backwards.
                    _persistedVersionsByAccount[request.AccountOrUserName] = Math.Max(
                        GetPersistedVersionLocked(request.AccountOrUserName),
                        currentRequest.Version);
                    // An edit made during the write starts another pass with the newer snapshot.
                    if (_statesByAccount.TryGetValue(request.AccountOrUserName, out var latest)
                        && latest.Version > currentRequest.Version)
                    {
                        currentRequest = new IndicatorShortcutListSaveRequest(
                            request.AccountOrUserName,
                            latest.IndicatorIds,
                            latest.Version);
                        continue;
                    }

                    return true;
                }
            }
        }
        finally
        {
            if (gateAcquired)
            {
                _persistGate.Release();
            }

            ExitPersistence();
        }
    }

    public void Dispose()
    {
        Task? drainTask;
        lock (_gate)
        {
            // A second Dispose returns at once, even while the first is still waiting for writes
            // to drain.
            if (_disposed || _disposeRequested)
            {
                return;
            }
            _disposeRequested = true;
            if (_activePersistOperations == 0)
            {
                _disposed = true;
                drainTask = null;
            }
            else
            {
                // RunContinuationsAsynchronously stops continuations from running inline while
                // ExitPersistence still holds _gate.
                _persistenceDrained = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                drainTask = _persistenceDrained.Task;
            }
        }

        // Blocks the disposing thread until the last in-flight PersistAsync has left
        // ExitPersistence.
        drainTask?.GetAwaiter().GetResult();
        lock (_gate)
        {
            _disposed = true;
            _indicatorIds.Clear();
            _statesByAccount.Clear();
            _persistedVersionsByAccount.Clear();
        }
        // The semaphore is disposed only after draining, so no in-flight Release runs against a
        // disposed semaphore.
        _persistGate.Dispose();
    }

    public async Task<bool> RemoveAsync(string indicatorId, CancellationToken cancellationToken)
    {
        // A null or blank Id returns false without resolving an account.
        var normalizedId = indicatorId?.Trim() ?? string.Empty;
        if (normalizedId.Length == 0)
        {
            return false;
        }

        if (!CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
        {
            return false;
        }

        IndicatorShortcutListSaveRequest request;
        lock (_gate)
        {
            ThrowIfDisposingLocked();
            EnsureLoadedLocked(accountOrUserName);
            // Ordinal match on the trimmed Id; stored Ids are already trimmed.
            var index = _indicatorIds.FindIndex(id => string.Equals(id, normalizedId, StringComparison.Ordinal));
            if (index < 0)
            {
                return false;
            }

            _indicatorIds.RemoveAt(index);
            // Custom indicator edits may happen while toolbar shortcuts are being saved.
            // Build the new state snapshot under the same lock so an older snapshot cannot
            // overwrite a newer Id after this edit has been committed.
            _stateVersion = ++_nextStateVersion;
            // One array is shared by the snapshot and the request; neither of them changes it.
            var indicatorIds = _indicatorIds.ToArray();
            _statesByAccount[accountOrUserName] = new ShortcutListState(indicatorIds, _stateVersion);
            request = new IndicatorShortcutListSaveRequest(accountOrUserName, indicatorIds, _stateVersion);
        }

        return await PersistAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames or merges one Id: with ["A","B","C"], new "X" and previous "B", it returns
    /// ["A","X","C"]; with new "C" and previous "B", it drops "B" and returns ["A","C"]. A new Id
    /// with no matching previous Id is not added.
    /// </summary>
    internal static List<string> ResolveAfterCustomIndicatorIdChanged(
        IEnumerable<string> currentIds,
        string indicatorId,
        string previousIndicatorId)
    {
        // Works on a normalized copy, so the caller's list is not changed.
        var ids = NormalizeIds(currentIds);
        var normalizedId = indicatorId?.Trim() ?? string.Empty;
        if (normalizedId.Length == 0)
        {
            return ids;
        }

        var normalizedPreviousId = previousIndicatorId?.Trim() ?? string.Empty;
        var currentIndex = ids.FindIndex(id => string.Equals(id, normalizedId, StringComparison.Ordinal));
        // A blank previous Id, or one equal to the new Id, gives -1, and the list comes back
        // normalized but otherwise unchanged.
        var previousIndex = normalizedPreviousId.Length > 0
                            && !string.Equals(normalizedPreviousId, normalizedId, StringComparison.Ordinal)
            ? ids.FindIndex(id => string.Equals(id, normalizedPreviousId, StringComparison.Ordinal))
            : -1;

        if (previousIndex >= 0)
        {
            if (currentIndex >= 0)
            {
                ids.RemoveAt(previousIndex);
            }
            else
            {
                ids[previousIndex] = normalizedId;
            }

            return ids;
        }

        return ids;
    }

    /// <summary>
    /// Reloads only when the account differs or nothing is loaded. A cached snapshot is preferred
    /// over disk, so unsaved edits survive an account switch. Disk reads happen while _gate is
    /// held.
    /// </summary>
    private void EnsureLoadedLocked(string accountOrUserName)
    {
        if (_isLoaded && string.Equals(_loadedAccountOrUserName, accountOrUserName, StringComparison.Ordinal))
        {
            return;
        }

        _loadedAccountOrUserName = accountOrUserName;
        if (_statesByAccount.TryGetValue(accountOrUserName, out var state))
        {
            _indicatorIds = state.IndicatorIds.ToList();
            _stateVersion = state.Version;
        }
        else
        {
            _indicatorIds = LoadFromDisk(accountOrUserName);
            // Version 0 marks a list read from disk that has not been edited in this session.
            _stateVersion = 0;
        }
        _isLoaded = true;
    }

    private void EnterPersistence()
    {
        lock (_gate)
        {
            ThrowIfDisposingLocked();
            _activePersistOperations++;
        }
    }

    /// <summary>
    /// Uses ?. because _persistenceDrained exists only when Dispose found writes still in flight.
    /// </summary>
    private void ExitPersistence()
    {
        lock (_gate)
        {
            _activePersistOperations--;
            if (_disposeRequested && _activePersistOperations == 0)
            {
                _persistenceDrained?.TrySetResult(true);
            }
        }
    }

    private long GetPersistedVersionLocked(string accountOrUserName)
    {
        return _persistedVersionsByAccount.TryGetValue(accountOrUserName, out var version) ? version : 0;
    }

    /// <summary>
    /// Throws as soon as disposal is requested, not only after it completes, so no new work starts
    /// during draining.
    /// </summary>
    private void ThrowIfDisposingLocked()
    {
        if (_disposeRequested || _disposed)
        {
            throw new ObjectDisposedException(nameof(IndicatorShortcutListStore));
        }
    }

    /// <summary>
    /// Cancellation is rethrown so PersistAsync passes it on; any other failure is logged and
    /// returns false.
    /// </summary>
    private static async Task<bool> PersistFileAsync(
        IndicatorShortcutListSaveRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            var filePath = AppPaths.GetIndicatorShortcutListPath(request.AccountOrUserName);
            await JsonHelper.SaveJsonFileAsync(
                    new IndicatorShortcutListFile
                    {
                        Version = CurrentFileVersion,
                        IndicatorIds = [.. request.IndicatorIds]
                    },
                    filePath,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorShortcutListStore] 后台保存快捷指标列表失败: version={request.Version}, error={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Looks for the JSON file first, then the legacy entry, else returns empty. A migrated list is
    /// not written back until the next edit is persisted.
    /// </summary>
    private static List<string> LoadFromDisk(string accountOrUserName)
    {
        var filePath = AppPaths.GetIndicatorShortcutListPath(accountOrUserName);
        var hasData = JsonHelper.TryReadJsonFileData<IndicatorShortcutListFile>(
            filePath,
            out var file);

        if (hasData && file != null)
        {
            return NormalizeIds(file.IndicatorIds);
        }

        // 只读取 WPF 现有“首页快捷”配置作为迁移来源；WPF 原文件和内存保持不变。
        var wpfIds = TryReadWpfShortcutIds(accountOrUserName);
        if (wpfIds != null)
        {
            return wpfIds;
        }

        return [];
    }

    /// <summary>
    /// Returns null when the file or key is missing or parsing fails. The value is split on commas
    /// with blanks dropped, so "A, B,,A" gives ["A","B"].
    /// </summary>
    private static List<string>? TryReadWpfShortcutIds(string accountOrUserName)
    {
        var filePath = AppPaths.GetWpfIndexShowFuturesConfigPath(accountOrUserName);
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            // The legacy file is read as GBK text.
            var ini = IniHelpers.ParseIniString(
                File.ReadAllText(filePath, EncodingHelper.GbkEncoding),
                ParseIniFlag.UseCommentInSectionNames);
            var rawValue = FindIniValue(ini, WpfShortcutPageName, ShortcutValueName)
                           ?? FindIniValue(ini, "Default", ShortcutValueName)
                           ?? FindIniValue(ini, "IndexFuture", ShortcutValueName);
            if (rawValue == null)
            {
                return null;
            }

            return NormalizeIds(rawValue.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorShortcutListStore] 读取 WPF 快捷指标列表失败: file={Path.GetFileName(filePath)}, error={ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Section and key names match case-insensitively; a missing section or key gives null.
    /// </summary>
    private static string? FindIniValue(IniDictionary ini, string sectionName, string keyName)
    {
        var section = ini.FirstOrDefault(item =>
            string.Equals(item.Key, sectionName, StringComparison.OrdinalIgnoreCase)).Value;
        return section?.FirstOrDefault(item =>
            string.Equals(item.Key, keyName, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// Trims each Id, drops null and empty ones, and keeps the first of any case-sensitive
    /// duplicates: [" a","b","a",null,"A"] gives ["a","b","A"].
    /// </summary>
    private static List<string> NormalizeIds(IEnumerable<string>? indicatorIds)
    {
        if (indicatorIds == null)
        {
            return [];
        }

        var normalizedIds = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var rawId in indicatorIds)
        {
            var id = rawId?.Trim() ?? string.Empty;
            if (id.Length > 0 && normalizedIds.Add(id))
            {
                result.Add(id);
            }
        }

        return result;
    }

    /// <summary>
    /// Shape of the per-account JSON file.
    /// </summary>
    private sealed class IndicatorShortcutListFile
    {
        public int Version { get; set; } = CurrentFileVersion;

        public List<string> IndicatorIds { get; set; } = [];
    }

    private sealed record ShortcutListState(IReadOnlyList<string> IndicatorIds, long Version);

    /// <summary>
    /// Version is the number PersistAsync compares with the account's snapshot and written version.
    /// </summary>
    internal readonly record struct IndicatorShortcutListSaveRequest(
        string AccountOrUserName,
        IReadOnlyList<string> IndicatorIds,
        long Version);
}
