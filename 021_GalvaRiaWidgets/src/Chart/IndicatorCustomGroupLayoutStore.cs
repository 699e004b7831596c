/*
 * Keeps a per-account custom indicator group layout in memory and saves it in the background to a
 * JSON file for each account. Callers read a copy with GetLayout and change the layout with
 * TryUpdateInMemory, which stamps it with a new process-wide version and returns a save request
 * for PersistAsync. PersistAsync runs one write at a time, moves a queued request up to the newest
 * in-memory snapshot for its account, and skips versions already written, so a late, older request
 * does not overwrite a newer layout saved here. Every layout that enters or leaves the store is
 * normalized: names and ids are trimmed, and blanks and duplicates are dropped. Dispose refuses
 * new work and frees the write semaphore once in-flight writes have ended.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.Util;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 自编指标分组布局在当前进程内的运行时单一事实源。
/// 布局磁盘文件只负责冷启动时的持久化映射，禁止绕过该存储直接写入内存视图。
/// </summary>
/// <remarks>
/// 锁协议：
/// 1. _gate 保护内存状态与按账号记录的已持久化版本号，持锁期间不执行磁盘写入。
/// 2. _persistGate 串行化持久化提交。
/// 3. 快照排序只比较版本号：
///    后台写入以操作开始前捕获的版本序列化，且不得将可能更旧的快照覆盖到磁盘。
/// </remarks>
internal sealed class IndicatorCustomGroupLayoutStore : IDisposable
{
    /// <summary>
    /// Guards every mutable field below; PersistAsync takes it only around its version checks,
    /// never across the file write.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A single slot, so at most one file write runs at a time across all accounts.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    /// <summary>
    /// Latest in-memory snapshot and its version for each account; kept across account switches, so
    /// unsaved changes are not replaced by the disk copy when a user switches back.
    /// </summary>
    private readonly Dictionary<string, LayoutState> _statesByAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest version written to disk for each account; a missing entry counts as 0.
    /// </summary>
    private readonly Dictionary<string, long> _persistedVersionsByAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// Layout for the account in _loadedAccountOrUserName.
    /// </summary>
    private IndicatorCustomGroupLayout _layout = IndicatorCustomGroupLayout.Empty;
    private const int CurrentFileVersion = 1;
    private string? _loadedAccountOrUserName;
    private bool _isLoaded;
    /// <summary>
    /// Version of _layout; 0 when the layout came from disk.
    /// </summary>
    private long _stateVersion;
    /// <summary>
    /// One counter shared by all accounts, so each update gets a unique and strictly larger
    /// version; the first update gets 1.
    /// </summary>
    private long _nextStateVersion;
    /// <summary>
    /// Number of PersistAsync calls between EnterPersistence and ExitPersistence; Dispose frees
    /// _persistGate only when this is 0.
    /// </summary>
    private int _activePersistOperations;
    private bool _disposeRequested;
    private bool _disposed;
    /// <summary>
    /// Created by Dispose only while writes are in flight, and completed by the last
    /// ExitPersistence.
    /// </summary>
    private TaskCompletionSource<bool>? _persistenceDrained;

    /// <summary>
    /// 获取当前账号的布局快照，首次访问时会从磁盘完成懒加载。
    /// </summary>
    /// <returns>不可变的布局快照。</returns>
    public IndicatorCustomGroupLayout GetLayout()
    {
        // With no resolvable identity, cached state for every account is dropped, unsaved
        // snapshots included, so the next resolved account is reloaded from disk.
        if (!CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
        {
            lock (_gate)
            {
                ThrowIfDisposingLocked();
                _loadedAccountOrUserName = null;
                _layout = IndicatorCustomGroupLayout.Empty;
                _statesByAccount.Clear();
                _persistedVersionsByAccount.Clear();
                _isLoaded = false;
            }

            return IndicatorCustomGroupLayout.Empty;
        }

        lock (_gate)
        {
            ThrowIfDisposingLocked();
            EnsureLoadedLocked(accountOrUserName);
            // Returns a fresh copy, so callers never share the store's collections.
            return CloneLayout(_layout);
        }
    }

    /// <summary>
    /// 原子更新内存布局并为启动操作捕获版本化写入快照。
    /// </summary>
    public bool TryUpdateInMemory(
        IndicatorCustomGroupLayout layout,
        out IndicatorCustomGroupLayoutSaveRequest request)
    {
        request = default;

        if (!CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
        {
            return false;
        }

        // Normalizes outside the lock to keep the locked section short; the caller's object is not
        // kept.
        var clonedLayout = CloneLayout(layout);

        lock (_gate)
        {
            ThrowIfDisposingLocked();
            // Aligns the loaded account first; otherwise a later GetLayout for the previously
            // loaded account would return this account's layout.
            EnsureLoadedLocked(accountOrUserName);
            _layout = clonedLayout;
            // Example: if the counter is 4, this layout gets version 5.
            _stateVersion = ++_nextStateVersion;
            _statesByAccount[accountOrUserName] = new LayoutState(clonedLayout, _stateVersion);
            // The request carries the account and the snapshot, so PersistAsync writes this
            // account's file even if the current user changes first.
            request = new IndicatorCustomGroupLayoutSaveRequest(
                accountOrUserName,
                clonedLayout,
                _stateVersion);
            return true;
        }
    }

    /// <summary>
    /// 将单个版本化快照写入磁盘，落后快照不会覆盖已持久化与当前内存中的新版本。
    /// </summary>
    public async Task<bool> PersistAsync(
        IndicatorCustomGroupLayoutSaveRequest request,
        CancellationToken cancellationToken)
    {
        // Throws once disposal has started. Otherwise it counts this call before waiting on the
        // semaphore, so Dispose also waits for queued callers.
        EnterPersistence();
        var gateAcquired = false;

        try
        {
            // If cancelled here, gateAcquired is still false, so the finally block does not
            // release a slot it never took.
            await _persistGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateAcquired = true;
            var currentRequest = request;

            while (true)
            {
                lock (_gate)
                {
                    // Moves up to a newer in-memory snapshot, so a stale request writes the latest
                    // layout. Example: a request for version 3 while memory holds 5 writes 5.
                    if (_statesByAccount.TryGetValue(request.AccountOrUserName, out var currentState) &&
                        currentState.Version > currentRequest.Version)
                    {
                        currentRequest = new IndicatorCustomGroupLayoutSaveRequest(
                            request.AccountOrUserName,
                            currentState.Layout,
                            currentState.Version);
                    }

                    // Another call already wrote this version or a newer one; writing again would
                    // repeat that work or put older data over newer.
                    if (GetPersistedVersionLocked(request.AccountOrUserName) >= currentRequest.Version)
                    {
                        return true;
                    }
                }

                // Runs outside _gate, so readers and updaters are not blocked by disk I/O.
                var saved = await PersistFileAsync(
                    currentRequest,
                    cancellationToken).ConfigureAwait(false);
                // The persisted version stays unchanged, so a later call tries again.
                if (!saved)
                {
                    return false;
                }

                lock (_gate)
                {
                    // Max keeps the recorded version from moving backwards.
                    _persistedVersionsByAccount[request.AccountOrUserName] = Math.Max(
                        GetPersistedVersionLocked(request.AccountOrUserName),
                        currentRequest.Version);

                    // An update arrived during the write, so the loop writes it too. Example:
                    // after writing 3, memory holds 6, so 6 is written and the call then returns
                    // true.
                    if (_statesByAccount.TryGetValue(request.AccountOrUserName, out var currentState) &&
                        currentState.Version > currentRequest.Version)
                    {
                        currentRequest = new IndicatorCustomGroupLayoutSaveRequest(
                            request.AccountOrUserName,
                            currentState.Layout,
                            currentState.Version);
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
                // Released before ExitPersistence, so the slot is returned before the drain signal
                // can lead to the semaphore's disposal.
                _persistGate.Release();
            }

            ExitPersistence();
        }
    }

    /// <summary>
    /// 请求释放运行时布局状态。
    /// 无在途写入时立即释放持久化信号量；否则在所有在途写入结束后于后台释放。
    /// </summary>
    public void Dispose()
    {
        var persistenceDrained = false;

        lock (_gate)
        {
            // A second or later call does nothing.
            if (_disposed || _disposeRequested)
            {
                return;
            }

            _disposeRequested = true;
            _disposed = true;
            // With the state cleared, in-flight writes find no newer snapshot and finish with the
            // request they already hold.
            _layout = IndicatorCustomGroupLayout.Empty;
            _statesByAccount.Clear();
            _persistedVersionsByAccount.Clear();
            persistenceDrained = _activePersistOperations == 0;

            if (!persistenceDrained)
            {
                // RunContinuationsAsynchronously keeps the semaphore disposal from running inline
                // inside ExitPersistence while that method still holds _gate.
                _persistenceDrained = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _ = DisposePersistGateWhenDrainedAsync(_persistenceDrained.Task);
            }
        }

        // Runs after the lock is released; ThrowIfDisposingLocked now rejects EnterPersistence, so
        // no new write can start.
        if (persistenceDrained)
        {
            _persistGate.Dispose();
        }
    }

    private void EnsureLoadedLocked(string accountOrUserName)
    {
        // The same account is already loaded, so nothing is read from disk.
        if (_isLoaded && string.Equals(
                _loadedAccountOrUserName,
                accountOrUserName,
                StringComparison.Ordinal))
        {
            return;
        }

        _loadedAccountOrUserName = accountOrUserName;

        // Memory wins over disk because the in-memory snapshot may not have been written yet.
        if (_statesByAccount.TryGetValue(accountOrUserName, out var memoryState))
        {
            _layout = CloneLayout(memoryState.Layout);
            _stateVersion = memoryState.Version;
        }
        else
        {
            _layout = LoadFromDisk(accountOrUserName);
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

    private void ExitPersistence()
    {
        lock (_gate)
        {
            _activePersistOperations--;
            // Signals only when disposal was requested and this was the last in-flight write.
            if (!_disposeRequested || _activePersistOperations != 0)
            {
                return;
            }

            _persistenceDrained?.TrySetResult(true);
        }
    }

    private async Task DisposePersistGateWhenDrainedAsync(Task persistenceDrainedTask)
    {
        await persistenceDrainedTask.ConfigureAwait(false);
        _persistGate.Dispose();
    }

    private long GetPersistedVersionLocked(string accountOrUserName)
    {
        // 0 is below every version handed out, because the counter starts at 1.
        return _persistedVersionsByAccount.TryGetValue(accountOrUserName, out var persistedVersion)
            ? persistedVersion
            : 0;
    }

    private void ThrowIfDisposingLocked()
    {
        if (_disposeRequested || _disposed)
        {
            throw new ObjectDisposedException(nameof(IndicatorCustomGroupLayoutStore));
        }
    }

    private static async Task<bool> PersistFileAsync(
        IndicatorCustomGroupLayoutSaveRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            var path = AppPaths.GetIndicatorGroupLayoutPath(request.AccountOrUserName);
            // Groups are written in GroupNames order; a group with no dictionary entry is written
            // with an empty id list.
            var model = new IndicatorCustomGroupLayoutFile
            {
                Version = CurrentFileVersion,
                Groups = request.Layout.GroupNames.Select(groupName => new IndicatorCustomGroupLayoutFileEntry
                {
                    Name = groupName,
                    IndicatorIds = request.Layout.IndicatorIdsByGroup.TryGetValue(groupName, out var indicatorIds)
                        ? indicatorIds.ToList()
                        : []
                }).ToList()
            };

            await JsonHelper.SaveJsonFileAsync(model, path, null, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches PersistAsync's caller instead of being reported as a failed
            // save.
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are logged and reported as false, which leaves the persisted version
            // unchanged.
            LogHelper.Quote.LogWarn(
                $"[{nameof(IndicatorCustomGroupLayoutStore)}] 保存自编指标分组布局失败: version={request.Version}, error={ex.Message}");
            return false;
        }
    }

    private static IndicatorCustomGroupLayout LoadFromDisk(string accountOrUserName)
    {
        var path = AppPaths.GetIndicatorGroupLayoutPath(accountOrUserName);
        // A missing or unreadable file, or one with no groups list, gives an empty layout.
        if (!JsonHelper.TryReadJsonFileData<IndicatorCustomGroupLayoutFile>(path, out var model) || model?.Groups == null)
        {
            return IndicatorCustomGroupLayout.Empty;
        }

        var groupNames = new List<string>();
        var indicatorIdsByGroup = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        foreach (var entry in model.Groups)
        {
            // Example: entries " A", "A" and "" yield one group "A" holding the first entry's ids.
            var groupName = entry.Name?.Trim() ?? string.Empty;
            if (groupName.Length == 0 || groupNames.Contains(groupName, StringComparer.Ordinal))
            {
                continue;
            }

            groupNames.Add(groupName);
            indicatorIdsByGroup[groupName] = NormalizeIndicatorIds(entry.IndicatorIds);
        }

        return new IndicatorCustomGroupLayout(
            new ReadOnlyCollection<string>(groupNames),
            new ReadOnlyDictionary<string, IReadOnlyList<string>>(indicatorIdsByGroup));
    }

    private static IndicatorCustomGroupLayout CloneLayout(IndicatorCustomGroupLayout? layout)
    {
        if (layout == null)
        {
            return IndicatorCustomGroupLayout.Empty;
        }

        // Names are trimmed and then de-duplicated; dictionary keys not named in GroupNames are
        // dropped.
        var groupNames = layout.GroupNames
            .Where(groupName => !string.IsNullOrWhiteSpace(groupName))
            .Select(groupName => groupName.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var indicatorIdsByGroup = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        foreach (var groupName in groupNames)
        {
            // Ids are looked up under the trimmed name, so a key that differs from it only by
            // whitespace gets an empty list.
            indicatorIdsByGroup[groupName] = layout.IndicatorIdsByGroup.TryGetValue(groupName, out var indicatorIds)
                ? NormalizeIndicatorIds(indicatorIds)
                : Array.Empty<string>();
        }

        return new IndicatorCustomGroupLayout(
            new ReadOnlyCollection<string>(groupNames),
            new ReadOnlyDictionary<string, IReadOnlyList<string>>(indicatorIdsByGroup));
    }

    private static IReadOnlyList<string> NormalizeIndicatorIds(IEnumerable<string>? indicatorIds)
    {
        if (indicatorIds == null)
        {
            return Array.Empty<string>();
        }

        // Keeps the order of first occurrences. Example: [" x", "x", "", "y"] gives ["x", "y"].
        var normalized = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();

        foreach (var indicatorId in indicatorIds)
        {
            var normalizedId = indicatorId?.Trim() ?? string.Empty;
            if (normalizedId.Length == 0 || !normalized.Add(normalizedId))
            {
                continue;
            }

            result.Add(normalizedId);
        }

        return new ReadOnlyCollection<string>(result);
    }

    /// <summary>
    /// Pairs a snapshot with the version TryUpdateInMemory gave it.
    /// </summary>
    private sealed record LayoutState(IndicatorCustomGroupLayout Layout, long Version);

    /// <summary>
    /// Shape of the JSON layout file.
    /// </summary>
    private sealed class IndicatorCustomGroupLayoutFile
    {
        public int Version { get; set; } = CurrentFileVersion;

        public List<IndicatorCustomGroupLayoutFileEntry> Groups { get; set; } = [];
    }

    private sealed class IndicatorCustomGroupLayoutFileEntry
    {
        public string Name { get; set; } = string.Empty;

        public List<string> IndicatorIds { get; set; } = [];
    }

    /// <summary>
    /// Passed from TryUpdateInMemory to PersistAsync; Version decides whether the write still needs
    /// to happen.
    /// </summary>
    internal readonly record struct IndicatorCustomGroupLayoutSaveRequest(
        string AccountOrUserName,
        IndicatorCustomGroupLayout Layout,
        long Version);
}
