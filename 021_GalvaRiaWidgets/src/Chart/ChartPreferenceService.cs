/*
 * Keeps chart display preferences in one JSON file and returns copies of them to callers. The
 * preferences are profiles per scope and chart kind, the combo period choice, favorite drawing
 * tools, indicator overrides and indicator editor parameters. The file is either the fixed path
 * given to the constructor or a per-account path that is checked again on every call. Each public
 * operation takes _syncRoot, reloads through EnsureLoadedForCurrentUserUnderLock if the account
 * changed, changes _file in memory, and then calls SaveToFile. SaveToFile writes a copied,
 * revision-numbered snapshot through a temp file. QueueCandleViewState instead defers the write to
 * a background worker, and WriteSnapshot drops any snapshot older than the one already written.
 */
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Events;
using GalvaRia.ServiceBase.Events;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// K 线图布局偏好（与 trend 共用）。
/// </summary>
public sealed class ChartPreferenceService : IDrawingFavoritePreferenceStore
{
    /// <summary>
    /// The shared instance uses account mode through the parameterless constructor, so it reads no
    /// file until the first call resolves an account.
    /// </summary>
    public static readonly ChartPreferenceService Shared = new();
    /// <summary>
    /// Created during type initialization together with Shared. On ApplicationExitingEvent it
    /// flushes deferred view state of Shared only. Instances built with a fixed path are not
    /// flushed by this handler. A failed flush is logged as a warning and not thrown.
    /// </summary>
    private static readonly IDisposable ExitSubscription = GalvaRiaEventBus
        .Shared.Subscribe<ApplicationExitingEvent>(_ =>
        {
            if (!Shared.FlushPendingSaves())
            {
                LogHelper.Quote.LogWarn(
                    "[ChartPreferenceService] Exit flush failed."
                );
            }
        });

    /// <summary>
    /// CaptureSnapshot stamps this value on every file it writes, whatever version the loaded file
    /// carried.
    /// </summary>
    private const int CurrentVersion = 3;
    /// <summary>
    /// Used by every overload that takes no scope id, and by NormalizeScopeId for null or blank
    /// scopes.
    /// </summary>
    public const string DefaultScopeId = "global";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// When true, the service reads and writes only the constructor path and never resolves an
    /// account. Only the path constructor sets it.
    /// </summary>
    private readonly bool _useFixedConfigFilePath;
    /// <summary>
    /// The quiet period the worker waits after the most recent queued view change before it writes.
    /// </summary>
    private const int ViewStateSaveDelayMilliseconds = 300;

    /// <summary>
    /// Captures the path when the snapshot is taken, so a write that finishes after an account
    /// switch still goes to the file its data came from. Revision orders the writes.
    /// </summary>
    private sealed record PreferenceSnapshot(
        string Path,
        long Revision,
        ChartPreferenceFile File
    );

    /// <summary>
    /// Serializes disk writes apart from _syncRoot. SaveToFile takes it while holding _syncRoot, so
    /// the lock order is _syncRoot then _writeGate. The worker holds only this lock while it
    /// writes.
    /// </summary>
    private readonly object _writeGate = new();
    /// <summary>
    /// True while memory holds changes that are not yet on disk. A queued view change or a failed
    /// save sets it. A successful SaveToFile clears it, and so does the worker when it captures its
    /// snapshot.
    /// </summary>
    private bool _hasPendingSave;
    /// <summary>
    /// Keeps at most one deferred-save worker alive. QueueCandleViewState sets it before Task.Run,
    /// and only the worker clears it when it exits.
    /// </summary>
    private bool _saveWorkerRunning;
    /// <summary>
    /// Environment.TickCount64 of the latest queued change. Each new queue call moves the end of
    /// the quiet period later.
    /// </summary>
    private long _lastViewStateChangeTick;
    /// <summary>
    /// Incremented by each CaptureSnapshot under _syncRoot, so the highest value always belongs to
    /// the newest captured state.
    /// </summary>
    private long _snapshotRevision;
    /// <summary>
    /// Guarded by _writeGate. Holds the revision of the last snapshot that reached disk.
    /// </summary>
    private long _lastWrittenRevision;

    /// <summary>
    /// Raised outside the lock after SaveDrawingFavoriteTools stores a different list. The explicit
    /// accessors below also expose it as the interface's FavoritesChanged event.
    /// </summary>
    internal event EventHandler? DrawingFavoriteToolsChanged;

    event EventHandler? IDrawingFavoritePreferenceStore.FavoritesChanged
    {
        add => DrawingFavoriteToolsChanged += value;
        remove => DrawingFavoriteToolsChanged -= value;
    }

    /// <summary>
    /// Guards _file, _configFilePath, _loadedAccountKey and the pending and worker flags.
    /// </summary>
    private readonly object _syncRoot = new();
    private string _configFilePath = string.Empty;
    /// <summary>
    /// Starts empty, so the first call in account mode always loads a file. In fixed mode it is set
    /// but never compared.
    /// </summary>
    private string _loadedAccountKey = string.Empty;
    private ChartPreferenceFile _file = new();

    /// <summary>
    /// Account mode. The constructor does no I/O, and the file is loaded lazily for whichever
    /// account is current at the first call.
    /// </summary>
    public ChartPreferenceService() { }

    /// <summary>
    /// Fixed mode. A null or blank path throws at once. The file is read right away, and a missing
    /// or unreadable file gives empty preferences.
    /// </summary>
    public ChartPreferenceService(string configFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configFilePath);

        _useFixedConfigFilePath = true;
        _configFilePath = configFilePath;
        _loadedAccountKey = DefaultScopeId;
        _file = LoadFromFile();
    }

    /// <summary>
    /// A null stored list means no favorites were ever saved, so the method returns a copy of the
    /// defaults. A saved empty list returns an empty result. Stored integers that are not defined
    /// DrawingToolType values are dropped, and duplicates keep their first position. For example,
    /// stored [3, 99, 3] with 99 undefined yields [3].
    /// </summary>
    internal IReadOnlyList<DrawingToolType> GetDrawingFavoriteTools(
        IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes
    )
    {
        ArgumentNullException.ThrowIfNull(defaultFavoriteToolTypes);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();

            if (_file.DrawingFavoriteToolTypes is null)
            {
                return defaultFavoriteToolTypes.ToArray();
            }

            return _file.DrawingFavoriteToolTypes
                .Where(value => Enum.IsDefined((DrawingToolType)value))
                .Select(value => (DrawingToolType)value)
                .Distinct()
                .ToArray();
        }
    }

    internal bool TryGetDrawingFavoriteTools(
        IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes,
        out IReadOnlyList<DrawingToolType> favoriteToolTypes
    )
    {
        ArgumentNullException.ThrowIfNull(defaultFavoriteToolTypes);

        // In account mode with no resolvable user, the method returns the defaults and false, and
        // does not load any file.
        if (!_useFixedConfigFilePath
            && !CurrentUserStorageIdentity.TryResolve(out _)
        )
        {
            favoriteToolTypes = defaultFavoriteToolTypes.ToArray();
            return false;
        }

        favoriteToolTypes = GetDrawingFavoriteTools(defaultFavoriteToolTypes);
        return true;
    }

    /// <summary>
    /// Input is deduplicated in first-seen order and stored as integers. Nothing is written and no
    /// event fires when the stored list equals the new one element by element. Because order
    /// matters, a reordering counts as a change.
    /// </summary>
    internal void SaveDrawingFavoriteTools(
        IEnumerable<DrawingToolType> favoriteToolTypes
    )
    {
        ArgumentNullException.ThrowIfNull(favoriteToolTypes);

        // The caller's sequence is enumerated before the lock is taken.
        var nextValues = favoriteToolTypes
            .Distinct()
            .Select(toolType => (int)toolType)
            .ToList();

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();

            // A null stored list never equals the new list, so a first save of an empty list is
            // still written.
            if (_file.DrawingFavoriteToolTypes is not null
                && _file.DrawingFavoriteToolTypes.SequenceEqual(nextValues))
            {
                return;
            }

            _file.DrawingFavoriteToolTypes = nextValues;
            SaveToFile();
        }

        DrawingFavoriteToolsChanged?.Invoke(this, EventArgs.Empty);
    }

    internal bool TrySaveDrawingFavoriteTools(
        IEnumerable<DrawingToolType> favoriteToolTypes
    )
    {
        // Uses the same user guard as TryGetDrawingFavoriteTools. False means nothing was stored.
        if (!_useFixedConfigFilePath
            && !CurrentUserStorageIdentity.TryResolve(out _)
        )
        {
            return false;
        }

        SaveDrawingFavoriteTools(favoriteToolTypes);
        return true;
    }

    bool IDrawingFavoritePreferenceStore.TryRead(
        IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes,
        out IReadOnlyList<DrawingToolType> favoriteToolTypes
    ) => TryGetDrawingFavoriteTools(defaultFavoriteToolTypes, out favoriteToolTypes);

    bool IDrawingFavoritePreferenceStore.TryWrite(
        IEnumerable<DrawingToolType> favoriteToolTypes
    ) => TrySaveDrawingFavoriteTools(favoriteToolTypes);

    public ChartDisplayPreference GetPreference(ChartPreferenceKind kind)
    {
        return GetPreference(DefaultScopeId, kind);
    }

    /// <summary>
    /// If the profile is missing, an empty one is created and kept in memory but not written. The
    /// next save of anything persists it. The clone keeps later caller edits out of the stored
    /// state.
    /// </summary>
    public ChartDisplayPreference GetPreference(
        string scopeId,
        ChartPreferenceKind kind)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var profileKey = GetProfileKey(scopeId, kind);

            if (!_file.Profiles.TryGetValue(profileKey, out var preference))
            {
                preference = new();
                _file.Profiles[profileKey] = preference;
            }

            return preference.Clone();
        }
    }

    public void SaveTrendVisibleDayCount(int visibleDayCount)
    {
        SaveTrendVisibleDayCount(DefaultScopeId, visibleDayCount);
    }

    public void SaveTrendVisibleDayCount(string scopeId, int visibleDayCount)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, ChartPreferenceKind.Trend);
            // Clamps the count into 1..10. For example, 0 is stored as 1 and 25 is stored as 10.
            // The value is written at once.
            preference.VisibleTrendDayCount = Math.Clamp(visibleDayCount, 1, 10);
            SaveToFile();
        }
    }

    public void SaveCandleZoomIndex(int zoomIndex)
    {
        SaveCandleZoomIndex(DefaultScopeId, zoomIndex);
    }

    public void SaveCandleZoomIndex(double zoomLevel)
    {
        SaveCandleZoomIndex(DefaultScopeId, zoomLevel);
    }

    /// <summary>
    /// Converts integer zoom indices to double, so both overload paths store into the same
    /// CandleZoomIndex field.
    /// </summary>
    public void SaveCandleZoomIndex(string scopeId, int zoomIndex)
    {
        SaveCandleZoomIndex(scopeId, (double)zoomIndex);
    }

    public void SaveCandleZoomIndex(
        string scopeId,
        double zoomLevel)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            // A negative zoom is stored as 0. This writes at once, unlike QueueCandleViewState.
            GetOrCreatePreference(scopeId, ChartPreferenceKind.Candle)
                .CandleZoomIndex = Math.Max(0d, zoomLevel);

            SaveToFile();
        }
    }

    public void SaveCandleViewState(
        string scopeId,
        int zoomIndex,
        int firstVisibleInverseIndex)
    {
        SaveCandleViewState(scopeId, (double)zoomIndex, firstVisibleInverseIndex);
    }

    public void SaveCandleViewState(
        string scopeId,
        double zoomLevel,
        int firstVisibleInverseIndex)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(
                scopeId,
                ChartPreferenceKind.Candle);
            preference.CandleZoomIndex = Math.Max(0d, zoomLevel);
            // Any negative index is replaced by ChartHelpers.DefaultFirstKLineIndex. The same
            // normalization is used in QueueCandleViewState, so the two paths store identical
            // values.
            preference.CandleFirstVisibleInverseIndex = firstVisibleInverseIndex < 0
                ? ChartHelpers.DefaultFirstKLineIndex
                : firstVisibleInverseIndex;

            SaveToFile();
        }
    }

    /// <summary>
    /// 记录最新视图并在滚轮连续输入停止后保存，避免每一格都重写偏好文件。
    /// </summary>
    public void QueueCandleViewState(
        string scopeId,
        double zoomLevel,
        int firstVisibleInverseIndex)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(
                scopeId,
                ChartPreferenceKind.Candle);
            // Normalizes exactly as SaveCandleViewState does, so the equality check below compares
            // the values that would be stored.
            var normalizedZoom = Math.Max(0d, zoomLevel);
            var normalizedFirstVisibleInverseIndex =
                firstVisibleInverseIndex < 0
                    ? ChartHelpers.DefaultFirstKLineIndex
                    : firstVisibleInverseIndex;

            // An unchanged value returns early only when nothing is pending or a worker is already
            // running, since that worker will pick up the pending state. If an earlier write
            // failed, pending is true with no worker, so even an identical call falls through and
            // starts a new worker to retry.
            if (preference.CandleZoomIndex.Equals(normalizedZoom) &&
                preference.CandleFirstVisibleInverseIndex ==
                normalizedFirstVisibleInverseIndex &&
                (!_hasPendingSave || _saveWorkerRunning))
            {
                return;
            }

            preference.CandleZoomIndex = normalizedZoom;
            preference.CandleFirstVisibleInverseIndex =
                normalizedFirstVisibleInverseIndex;
            _hasPendingSave = true;
            // Recording the time here restarts the quiet period. A running worker sees the new
            // tick on its next check and keeps waiting.
            _lastViewStateChangeTick = Environment.TickCount64;

            // Only one worker runs at a time. Later calls only update the memory state and the
            // tick.
            if (!_saveWorkerRunning)
            {
                _saveWorkerRunning = true;
                // Fire and forget. The worker catches its own exceptions and resets the flags
                // itself.
                _ = Task.Run(SavePendingViewStatesAsync);
            }
        }
    }

    /// <summary>
    /// 进程退出或主动关闭图表时立即落盘尚未写出的防抖视图状态。
    /// </summary>
    public bool FlushPendingSaves()
    {
        // The && is evaluated before the ||. When nothing is pending and no worker runs, the
        // method returns true with no I/O. Otherwise it writes synchronously with a new revision.
        // A worker snapshot captured earlier is then either written first and superseded, or
        // skipped by WriteSnapshot. After a successful flush, pending is false, so a running
        // worker exits on its next check.
        lock (_syncRoot)
        {
            return !_hasPendingSave && !_saveWorkerRunning
                   || SaveToFile();
        }
    }

    /// <summary>
    /// Each loop pass checks, under the lock, whether a change is pending and how much of the quiet
    /// period is left. If time is left, it sleeps outside the lock. Otherwise it captures a
    /// snapshot and writes it outside _syncRoot. For example, with the last change at tick 1000 and
    /// the check at 1120, elapsed is 120 and remaining is 180. If another change lands at 1250, the
    /// check at 1300 finds 250 left.
    /// </summary>
    private async Task SavePendingViewStatesAsync()
    {
        try
        {
            while (true)
            {
                PreferenceSnapshot? snapshot = null;
                int remaining;

                lock (_syncRoot)
                {
                    if (!_hasPendingSave)
                    {
                        // The flag is cleared in the same lock as the pending check. A queue call
                        // that arrives afterwards therefore sees no worker and starts a new one,
                        // and no change is left behind.
                        _saveWorkerRunning = false;
                        return;
                    }

                    var elapsed = Environment.TickCount64 - _lastViewStateChangeTick;
                    remaining = (int)Math.Max(0L, ViewStateSaveDelayMilliseconds - elapsed);
                    if (remaining == 0)
                    {
                        snapshot = CaptureSnapshot();
                        _hasPendingSave = false;
                    }
                }

                if (snapshot is null)
                {
                    await Task.Delay(remaining)
                        .ConfigureAwait(false);
                    continue;
                }

                // After a successful write the loop runs again. Changes queued during the write
                // have set pending and get their own quiet period.
                if (!WriteSnapshot(snapshot))
                {
                    lock (_syncRoot)
                    {
                        // 若等待 I/O 期间再次产生变更，保留更高 revision，
                        // 避免旧快照覆盖新状态或诱发重试风暴。
                        if (snapshot.Revision == _snapshotRevision)
                        {
                            _hasPendingSave = true;
                        }
                        // The worker stops after a failed write. A later queue call or flush
                        // retries, because pending with no worker bypasses the early return in
                        // QueueCandleViewState.
                        _saveWorkerRunning = false;
                    }

                    return;
                }
            }
        }
        catch (Exception exception)
        {
            // Any unexpected exception marks the state as pending, so a later flush, account
            // switch or queue call retries the write.
            lock (_syncRoot)
            {
                _hasPendingSave = true;
                _saveWorkerRunning = false;
            }

            LogHelper.Quote.LogError(
                $"[ChartPreferenceService] Deferred save failed: {exception}"
            );
        }
    }

    public string? GetComboSelectedPeriodKey(string scopeId)
    {
        // Returns null when no period is stored. The scope is normalized first, so null, blank and
        // "global" all read the same entry.
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var normalizedScopeId = NormalizeScopeId(scopeId);

            return _file.ComboSelectedPeriodKeys.TryGetValue(
                normalizedScopeId,
                out var periodKey)
                ? periodKey
                : null;
        }
    }

    public void SaveComboSelectedPeriodKey(
        string scopeId,
        string? periodKey)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var normalizedScopeId = NormalizeScopeId(scopeId);

            // A blank key removes the entry, and any other key is stored trimmed. The file is
            // written even when nothing changed.
            if (string.IsNullOrWhiteSpace(periodKey))
            {
                _file.ComboSelectedPeriodKeys.Remove(normalizedScopeId);
            }
            else
            {
                _file.ComboSelectedPeriodKeys[normalizedScopeId] = periodKey.Trim();
            }

            SaveToFile();
        }
    }

    /// <summary>
    /// 将源作用域的图表偏好复制到目标作用域。
    /// 只复制目标尚不存在的 K 线/分时偏好与周期选择。
    /// </summary>
    public bool CopyScopeIfMissing(
        string sourceScopeId,
        string targetScopeId)
    {
        // Returns false with no write when both scopes normalize to the same id, such as null and
        // "global". Each kind is copied on its own: if the target has a candle profile but no
        // trend profile, only the trend profile is copied. The file is written only when something
        // was copied.
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();

            var normalizedSourceScopeId = NormalizeScopeId(sourceScopeId);
            var normalizedTargetScopeId = NormalizeScopeId(targetScopeId);
            if (string.Equals(
                    normalizedSourceScopeId,
                    normalizedTargetScopeId,
                    StringComparison.Ordinal))
            {
                return false;
            }

            var changed = false;

            foreach (ChartPreferenceKind kind in Enum.GetValues<ChartPreferenceKind>())
            {
                var sourceProfileKey = GetProfileKey(
                    normalizedSourceScopeId,
                    kind);
                var targetProfileKey = GetProfileKey(
                    normalizedTargetScopeId,
                    kind);

                if (_file.Profiles.ContainsKey(targetProfileKey)
                    || !_file.Profiles.TryGetValue(
                        sourceProfileKey,
                        out var sourcePreference))
                {
                    continue;
                }

                // Cloning keeps the source and target profiles as separate objects, so later edits
                // to one scope do not change the other.
                _file.Profiles[targetProfileKey] = sourcePreference.Clone();
                changed = true;
            }

            if (!_file.ComboSelectedPeriodKeys.ContainsKey(normalizedTargetScopeId)
                && _file.ComboSelectedPeriodKeys.TryGetValue(
                    normalizedSourceScopeId,
                    out var periodKey))
            {
                _file.ComboSelectedPeriodKeys[normalizedTargetScopeId] = periodKey;
                changed = true;
            }

            if (changed)
            {
                SaveToFile();
            }

            return changed;
        }
    }

    public void SaveIndicatorLayout(
        ChartPreferenceKind kind,
        IEnumerable<string> mainIndicatorIds,
        IEnumerable<string> viceIndicatorIds)
    {
        // Saves into the default scope.
        SaveIndicatorLayout(
            DefaultScopeId,
            kind,
            mainIndicatorIds,
            viceIndicatorIds);
    }

    public void SaveIndicatorLayout(
        string scopeId,
        ChartPreferenceKind kind,
        IEnumerable<string> mainIndicatorIds,
        IEnumerable<string> viceIndicatorIds)
    {
        ArgumentNullException.ThrowIfNull(mainIndicatorIds);
        ArgumentNullException.ThrowIfNull(viceIndicatorIds);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();

            var preference = GetOrCreatePreference(scopeId, kind);
            // Blank ids are dropped and duplicates are removed by ordinal comparison, keeping the
            // first position. The flag set below records that even empty lists were saved on
            // purpose.
            preference.ActiveMainIndicatorIds = NormalizeIndicatorIds(mainIndicatorIds);
            preference.ActiveViceIndicatorIds = NormalizeIndicatorIds(viceIndicatorIds);
            preference.HasSavedIndicatorLayout = true;
            SaveToFile();
        }
    }

    /// <summary>
    /// 保存主图/副图指标的排列顺序（去除空白与重复项）。
    /// </summary>
    public void SaveIndicatorOrder(
        string scopeId,
        ChartPreferenceKind kind,
        IEnumerable<string> mainIndicatorOrderIds,
        IEnumerable<string> viceIndicatorOrderIds)
    {
        // Unlike SaveIndicatorLayout, this leaves the active lists and HasSavedIndicatorLayout
        // unchanged.
        ArgumentNullException.ThrowIfNull(mainIndicatorOrderIds);
        ArgumentNullException.ThrowIfNull(viceIndicatorOrderIds);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();

            var preference = GetOrCreatePreference(scopeId, kind);
            preference.MainIndicatorOrderIds = NormalizeIndicatorIds(mainIndicatorOrderIds);
            preference.ViceIndicatorOrderIds = NormalizeIndicatorIds(viceIndicatorOrderIds);
            SaveToFile();
        }
    }

    /// <summary>
    /// 同时保存启用指标与拖拽顺序，保证显示隐藏与位置改变共用一次持久化。
    /// </summary>
    public void SaveIndicatorLayoutAndOrder(
        string scopeId,
        ChartPreferenceKind kind,
        IEnumerable<string> mainIndicatorIds,
        IEnumerable<string> viceIndicatorIds,
        IEnumerable<string> mainIndicatorOrderIds,
        IEnumerable<string> viceIndicatorOrderIds)
    {
        // All four lists are normalized the same way, and one SaveToFile call writes them
        // together.
        ArgumentNullException.ThrowIfNull(mainIndicatorIds);
        ArgumentNullException.ThrowIfNull(viceIndicatorIds);
        ArgumentNullException.ThrowIfNull(mainIndicatorOrderIds);
        ArgumentNullException.ThrowIfNull(viceIndicatorOrderIds);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();

            var preference = GetOrCreatePreference(scopeId, kind);
            preference.ActiveMainIndicatorIds = NormalizeIndicatorIds(mainIndicatorIds);
            preference.ActiveViceIndicatorIds = NormalizeIndicatorIds(viceIndicatorIds);
            preference.MainIndicatorOrderIds = NormalizeIndicatorIds(mainIndicatorOrderIds);
            preference.ViceIndicatorOrderIds = NormalizeIndicatorIds(viceIndicatorOrderIds);
            preference.HasSavedIndicatorLayout = true;
            SaveToFile();
        }
    }

    public IndicatorParamOverride? GetIndicatorOverride(
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId)
    {
        return GetIndicatorOverride(DefaultScopeId, kind, periodKey, indicatorId);
    }

    public IndicatorParamOverride? GetIndicatorOverride(
        string scopeId,
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId)
    {
        // Reads only the exact period entry and never falls back to the all-periods entry. If the
        // profile is missing, an empty one is created in memory. The result is a new object, so
        // callers cannot change the stored entry.
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            // Override keys have the form "<periodKey>:<indicatorId>".
            var key = periodKey + ":" + indicatorId;

            if (!preference.IndicatorOverrides.TryGetValue(
                    key,
                    out var value))
            {
                return null;
            }

            return new IndicatorParamOverride
            {
                ParamsJson = value.ParamsJson,
                LineStylesJson = value.LineStylesJson,
                ExtraYLines = value.ExtraYLines
            };
        }
    }

    /// <summary>
    /// 解析当前 K 线周期真正生效的单指标覆盖。
    /// 参数列表为空数组表示当前周期没有单独参数，继续继承“所有周期”。
    /// </summary>
    public IndicatorParamOverride? GetEffectiveIndicatorOverride(
        string scopeId,
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId)
    {
        // Each field is resolved on its own. Params and line styles come from the period entry
        // when it holds a meaningful value, then from the all-periods entry, and otherwise are
        // empty. Extra lines fall back only on null. For example, period params "[]" with
        // all-periods params "[5,10]" resolve to "[5,10]". The method returns null when nothing
        // resolves.
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            preference.IndicatorOverrides.TryGetValue(
                periodKey + ":" + indicatorId,
                out var periodOverride);
            preference.IndicatorOverrides.TryGetValue(
                "__all__:" + indicatorId,
                out var allPeriodOverride);
            var paramsJson = SelectIndicatorPeriodValue(
                periodOverride?.ParamsJson,
                allPeriodOverride?.ParamsJson);
            var lineStylesJson = SelectIndicatorPeriodValue(
                periodOverride?.LineStylesJson,
                allPeriodOverride?.LineStylesJson);
            var extraYLines = SelectIndicatorPeriodText(
                periodOverride?.ExtraYLines,
                allPeriodOverride?.ExtraYLines);

            return string.IsNullOrEmpty(paramsJson) &&
                   string.IsNullOrEmpty(lineStylesJson) &&
                   extraYLines is null
                ? null
                : new IndicatorParamOverride
                {
                    ParamsJson = paramsJson,
                    LineStylesJson = lineStylesJson,
                    ExtraYLines = extraYLines
                };
        }
    }

    private static string SelectIndicatorPeriodValue(
        string? periodJson,
        string? allPeriodsJson)
    {
        // For example, a null, blank, "null" or "[]" period value lets the all-periods value show
        // through. When both count as empty, the result is string.Empty, never null.
        return HasIndicatorOverrideValue(periodJson)
            ? periodJson!
            : (HasIndicatorOverrideValue(allPeriodsJson)
                ? allPeriodsJson!
                : string.Empty);
    }

    private static bool HasIndicatorOverrideValue(string? json)
    {
        // Counts as empty: null, whitespace, the literal null in any letter case, and a JSON array
        // with zero elements. Any other text counts as a value whenever ParseArray gives null or a
        // non-empty result.
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        var compact = json.Trim();
        if (string.Equals(compact, "null", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var node = JsonHelper.ParseArray(compact);
        return node is not { Count: 0 };
    }

    private static string? SelectIndicatorPeriodText(
        string? periodText,
        string? allPeriodsText)
    {
        // Falls back on null only. An empty string in the period entry counts as set and hides the
        // all-periods text.
        return periodText ?? allPeriodsText;
    }

    public void SaveIndicatorOverride(
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId,
        string paramsJson,
        string lineStylesJson,
        string? extraYLines = null)
    {
        // Writes into the default scope under the exact period key.
        SaveIndicatorOverride(
            DefaultScopeId,
            kind,
            periodKey,
            indicatorId,
            paramsJson,
            lineStylesJson,
            extraYLines);
    }

    public void SaveIndicatorOverride(
        string scopeId,
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId,
        string paramsJson,
        string lineStylesJson,
        string? extraYLines = null)
    {
        lock (_syncRoot)
        {
            // Writes only the exact period key and leaves the all-periods entry untouched.
            EnsureLoadedForCurrentUserUnderLock();

            var preference = GetOrCreatePreference(scopeId, kind);
            var key = periodKey + ":" + indicatorId;
            // The editor params for the indicator are updated when this key had no entry or its
            // params differ by ordinal comparison. Identical params leave a different stored
            // editor value as it is.
            if (!preference.IndicatorOverrides.TryGetValue(key, out var existing) ||
                !string.Equals(
                    existing.ParamsJson,
                    paramsJson,
                    StringComparison.Ordinal))
            {
                _file.IndicatorEditorParams[indicatorId] = paramsJson;
            }

            // A null extraYLines keeps the previous entry's extra lines. After a failed lookup,
            // existing is null and the value stays null.
            preference.IndicatorOverrides[key] = new IndicatorParamOverride
            {
                ParamsJson = paramsJson,
                LineStylesJson = lineStylesJson,
                ExtraYLines = extraYLines ?? existing?.ExtraYLines
            };
            SaveToFile();
        }
    }

    public bool SaveIndicatorSetting(
        string scopeId,
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId,
        string paramsJson,
        string lineStylesJson,
        bool applyToAllPeriods,
        string? extraYLines = null)
    {
        // Both the flag and the special period key send the save down the all-periods path, which
        // also clears per-period entries.
        if (applyToAllPeriods || periodKey == IndicatorParamOverride.AllPeriodsKey)
        {
            return SaveIndicatorOverrideAllPeriods(
                scopeId,
                kind,
                indicatorId,
                paramsJson,
                lineStylesJson,
                extraYLines);
        }

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            var allPeriodsKey = "__all__:" + indicatorId;
            preference.IndicatorOverrides.TryGetValue(allPeriodsKey, out var allPeriodsOverride);
            preference.IndicatorOverrides.TryGetValue(
                periodKey + ":" + indicatorId,
                out var existing);
            // Compares with the value that was visible before, using the period entry and falling
            // back to all-periods. For example, if all-periods params are "[5]" with no period
            // entry, saving "[5]" for one period leaves the editor params unchanged.
            var previousEffectiveParamsJson = SelectIndicatorPeriodValue(
                existing?.ParamsJson,
                allPeriodsOverride?.ParamsJson);
            if (!string.Equals(previousEffectiveParamsJson, paramsJson, StringComparison.Ordinal))
            {
                _file.IndicatorEditorParams[indicatorId] = paramsJson;
            }
            // Extra lines fall back from the argument to the existing period entry, then to the
            // all-periods entry. The method returns the result of the write.
            preference.IndicatorOverrides[periodKey + ":" + indicatorId] =
                new IndicatorParamOverride
                {
                    ParamsJson = paramsJson,
                    LineStylesJson = lineStylesJson,
                    ExtraYLines = extraYLines ??
                        existing?.ExtraYLines ??
                        allPeriodsOverride?.ExtraYLines
                };
            return SaveToFile();
        }
    }

    /// <summary>
    /// 应用到所有周期：写入 "__all__" key，再删除各周期的单独 key。
    /// 这样所有周期都回落到 "__all__:" key。
    /// </summary>
    public bool SaveIndicatorOverrideAllPeriods(
        ChartPreferenceKind kind,
        string indicatorId,
        string paramsJson,
        string lineStylesJson,
        string? extraYLines = null)
    {
        return SaveIndicatorOverrideAllPeriods(
            DefaultScopeId,
            kind,
            indicatorId,
            paramsJson,
            lineStylesJson,
            extraYLines);
    }

    public bool SaveIndicatorOverrideAllPeriods(
        string scopeId,
        ChartPreferenceKind kind,
        string indicatorId,
        string paramsJson,
        string lineStylesJson,
        string? extraYLines = null)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            // The editor params are always replaced. The all-periods entry is replaced whole, so a
            // null extraYLines clears its previous extra lines.
            var preference = GetOrCreatePreference(scopeId, kind);
            var allPeriodsKey = "__all__:" + indicatorId;
            _file.IndicatorEditorParams[indicatorId] = paramsJson;
            preference.IndicatorOverrides[allPeriodsKey] = new IndicatorParamOverride
            {
                ParamsJson = paramsJson,
                LineStylesJson = lineStylesJson,
                ExtraYLines = extraYLines
            };

            var exactSuffix = ":" + indicatorId;
            // Matches keys in this profile only that end with ":<id>", are longer than that
            // suffix, and do not start with the all-periods key. ToList copies the keys before
            // removal, because the dictionary cannot change while it is being enumerated.
            foreach (var key in preference.IndicatorOverrides.Keys
                         .Where(k => !k.StartsWith(IndicatorParamOverride.AllPeriodsKey, StringComparison.Ordinal)
                                  && k.EndsWith(exactSuffix, StringComparison.Ordinal)
                                  && k.Length > exactSuffix.Length)
                         .ToList())
            {
                preference.IndicatorOverrides.Remove(key);
            }

            return SaveToFile();
        }
    }

    /// <summary>
    /// 立即替换某个指标的所有线样式覆盖。
    /// </summary>
    internal void ReplaceIndicatorLineStyles(
        string indicatorId,
        string lineStylesJson)
    {
        // Goes through every profile of every scope and kind, covering both per-period and
        // all-periods entries. Values are changed in place on the override objects, so the
        // dictionaries themselves are not modified during enumeration. The file is written only
        // when at least one entry differed.
        ArgumentException.ThrowIfNullOrWhiteSpace(indicatorId);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            string suffix = $":{indicatorId}";
            bool changed = false;

            foreach (ChartDisplayPreference profile in _file.Profiles.Values)
            {
                foreach ((string key, IndicatorParamOverride value) in profile.IndicatorOverrides)
                {
                    if (key.Length <= suffix.Length ||
                        !key.EndsWith(suffix, StringComparison.Ordinal) ||
                        string.Equals(
                            value.LineStylesJson,
                            lineStylesJson,
                            StringComparison.Ordinal))
                    {
                        continue;
                    }

                    value.LineStylesJson = lineStylesJson;
                    changed = true;
                }
            }

            if (changed)
            {
                SaveToFile();
            }
        }
    }

    internal bool MigrateIndicatorId(
        string previousIndicatorId,
        string canonicalIndicatorId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(previousIndicatorId);
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalIndicatorId);

        // Both ids are trimmed before use. Equal ids after trimming return false with no work.
        var previousId = previousIndicatorId.Trim();
        var canonicalId = canonicalIndicatorId.Trim();
        if (string.Equals(previousId, canonicalId, StringComparison.Ordinal))
        {
            return false;
        }

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            // Deep copies for rollback. If the write below fails, these replace the changed
            // collections, so memory matches disk again.
            var originalProfiles = _file.Profiles.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal);
            var originalEditorParams = new Dictionary<string, string>(
                _file.IndicatorEditorParams,
                StringComparer.Ordinal);
            bool changed = false;

            // Each of the four id lists is rewritten in place through
            // IndicatorRuntimeRefreshPolicy.MigrateOrderedIds. Any change sets changed.
            foreach (ChartDisplayPreference profile in _file.Profiles.Values)
            {
                changed |= TryMigrateIndicatorIdList(
                    profile.ActiveMainIndicatorIds,
                    previousId,
                    canonicalId);
                changed |= TryMigrateIndicatorIdList(
                    profile.ActiveViceIndicatorIds,
                    previousId,
                    canonicalId);
                changed |= TryMigrateIndicatorIdList(
                    profile.MainIndicatorOrderIds,
                    previousId,
                    canonicalId);
                changed |= TryMigrateIndicatorIdList(
                    profile.ViceIndicatorOrderIds,
                    previousId,
                    canonicalId);

                foreach (string key in profile.IndicatorOverrides.Keys
                             .Where(key => key.EndsWith(
                                 ":" + previousId,
                                 StringComparison.Ordinal))
                             .ToArray())
                {
                    // Strips the old id from the end and keeps the period prefix and colon. For
                    // example, "day:A" with previous id "A" becomes "day:" plus the canonical id.
                    // If that key already exists, the existing canonical entry wins and the old
                    // entry is simply dropped.
                    var migratedKey =
                        key[..^previousId.Length] + canonicalId;
                    if (!profile.IndicatorOverrides.ContainsKey(migratedKey))
                    {
                        profile.IndicatorOverrides[migratedKey] =
                            profile.IndicatorOverrides[key];
                    }

                    profile.IndicatorOverrides.Remove(key);
                    changed = true;
                }
            }

            // Editor params move the same way, and an existing canonical value is kept. Removing
            // the old id counts as a change even when nothing was copied.
            if (_file.IndicatorEditorParams.Remove(previousId, out var editorParams))
            {
                if (!_file.IndicatorEditorParams.ContainsKey(canonicalId))
                {
                    _file.IndicatorEditorParams[canonicalId] = editorParams;
                }

                changed = true;
            }

            // With no change there is no write, and the method returns false. A successful write
            // returns true. A failed write restores the copies and returns false.
            if (!changed || SaveToFile())
            {
                return changed;
            }

            _file.Profiles = originalProfiles;
            _file.IndicatorEditorParams = originalEditorParams;
            return false;
        }
    }

    internal string? GetIndicatorEditorParams(string indicatorId)
    {
        lock (_syncRoot)
        {
            // Returns null in account mode with no resolvable user, without loading. Otherwise it
            // returns the stored value or null.
            if (!_useFixedConfigFilePath
                && !CurrentUserStorageIdentity.TryResolve(out _))
            {
                return null;
            }

            EnsureLoadedForCurrentUserUnderLock();
            return _file.IndicatorEditorParams.GetValueOrDefault(indicatorId);
        }
    }

    internal bool SaveIndicatorEditorParams(
        string indicatorId,
        string paramsJson)
    {
        if (string.IsNullOrWhiteSpace(indicatorId))
        {
            return false;
        }

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var existing = _file.IndicatorEditorParams.GetValueOrDefault(indicatorId);
            // An identical value, including null against null, returns true with no write.
            if (string.Equals(existing, paramsJson, StringComparison.Ordinal))
            {
                return true;
            }

            // A blank value removes the entry.
            if (string.IsNullOrWhiteSpace(paramsJson))
            {
                _file.IndicatorEditorParams.Remove(indicatorId);
            }
            else
            {
                _file.IndicatorEditorParams[indicatorId] = paramsJson;
            }

            if (SaveToFile())
            {
                return true;
            }

            // On a failed write, the previous value is put back, or the entry is removed if there
            // was none, so memory matches what is on disk.
            if (existing is null)
            {
                _file.IndicatorEditorParams.Remove(indicatorId);
            }
            else
            {
                _file.IndicatorEditorParams[indicatorId] = existing;
            }

            return false;
        }
    }

    internal bool HasIndicatorOverrides(string indicatorId)
    {
        lock (_syncRoot)
        {
            if (!_useFixedConfigFilePath
                && !CurrentUserStorageIdentity.TryResolve(out _))
            {
                return false;
            }

            EnsureLoadedForCurrentUserUnderLock();
            var suffix = ":" + indicatorId;
            // True if any profile in any scope has a key ending in ":<id>" that is longer than the
            // suffix, so a bare ":<id>" key does not count.
            return _file.Profiles.Values.Any(profile =>
                profile.IndicatorOverrides.Keys.Any(key =>
                    key.Length > suffix.Length
                    && key.EndsWith(suffix, StringComparison.Ordinal)));
        }
    }

    internal bool RemoveIndicatorOverrides(string indicatorId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indicatorId);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var suffix = ":" + indicatorId;
            // Only the profiles and this indicator's editor entry are copied for rollback.
            var originalProfiles = _file.Profiles.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal);
            var originalEditorParams = _file.IndicatorEditorParams
                .GetValueOrDefault(indicatorId);

            // Every override of the indicator is removed from every profile, whether per-period or
            // all-periods. The file is written even when nothing matched.
            foreach (ChartDisplayPreference profile in _file.Profiles.Values)
            {
                foreach (string key in profile.IndicatorOverrides.Keys.Where(key =>
                             key.Length > suffix.Length
                             && key.EndsWith(suffix, StringComparison.Ordinal))
                             .ToArray())
                {
                    profile.IndicatorOverrides.Remove(key);
                }
            }

            _file.IndicatorEditorParams.Remove(indicatorId);
            if (SaveToFile())
            {
                return true;
            }

            // On failure the profiles are restored, and the editor entry is put back only if one
            // existed.
            _file.Profiles = originalProfiles;
            if (originalEditorParams is not null)
            {
                _file.IndicatorEditorParams[indicatorId] = originalEditorParams;
            }

            return false;
        }
    }

    internal bool RemoveIndicatorParameterOverrides(string indicatorId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indicatorId);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var suffix = ":" + indicatorId;
            var originalProfiles = _file.Profiles.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal);
            var originalEditorParams = new Dictionary<string, string>(
                _file.IndicatorEditorParams,
                StringComparer.Ordinal);
            var changed = false;

            // Only the parameter part is cleared. Line styles and extra lines are kept on the
            // entry.
            foreach (ChartDisplayPreference profile in _file.Profiles.Values)
            {
                foreach (string key in profile.IndicatorOverrides.Keys.Where(key =>
                             key.Length > suffix.Length
                             && key.EndsWith(suffix, StringComparison.Ordinal))
                             .ToArray())
                {
                    IndicatorParamOverride value = profile.IndicatorOverrides[key];
                    if (!string.IsNullOrEmpty(value.ParamsJson))
                    {
                        value.ParamsJson = string.Empty;
                        changed = true;
                    }

                    // ParamsJson is always empty at this point, so this test depends only on what
                    // remains. For example, an entry with line styles "[]" and no extra lines is
                    // deleted, while one with non-empty styles stays with empty params.
                    if (string.IsNullOrEmpty(value.ParamsJson) &&
                        !HasIndicatorOverrideValue(value.LineStylesJson) &&
                        value.ExtraYLines is null)
                    {
                        profile.IndicatorOverrides.Remove(key);
                        changed = true;
                    }
                }
            }

            changed |= _file.IndicatorEditorParams.Remove(indicatorId);
            // Returns true both when nothing changed, without a write, and after a successful
            // write. A failed write restores both copies and returns false.
            if (!changed || SaveToFile())
            {
                return true;
            }

            _file.Profiles = originalProfiles;
            _file.IndicatorEditorParams = originalEditorParams;
            return false;
        }
    }

    internal void ClearIndicatorEditorParams(
        string indicatorId,
        string expectedParams)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            // Compare-and-remove. The entry is deleted only if it still holds expectedParams, so a
            // value saved since then is kept. Nothing is written when the values differ or the key
            // is missing.
            if (_file.IndicatorEditorParams.TryGetValue(
                    indicatorId,
                    out var existing)
                && string.Equals(
                    existing,
                    expectedParams,
                    StringComparison.Ordinal))
            {
                _file.IndicatorEditorParams.Remove(indicatorId);
                SaveToFile();
            }
        }
    }

    private static List<string> NormalizeIndicatorIds(IEnumerable<string> indicatorIds)
    {
        // Keeps order, drops null and blank ids, and removes exact ordinal duplicates after the
        // first occurrence. Ids are not trimmed.
        return indicatorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private static bool TryMigrateIndicatorIdList(
        List<string> indicatorIds,
        string previousIndicatorId,
        string canonicalIndicatorId)
    {
        // The list belongs to its profile and is rewritten in place, so callers do not reassign
        // it. The return value tells whether its content changed.
        var migrated = IndicatorRuntimeRefreshPolicy.MigrateOrderedIds(
            indicatorIds,
            previousIndicatorId,
            canonicalIndicatorId);
        if (indicatorIds.SequenceEqual(migrated, StringComparer.Ordinal))
        {
            return false;
        }

        indicatorIds.Clear();
        indicatorIds.AddRange(migrated);
        return true;
    }

    private ChartDisplayPreference GetOrCreatePreference(
        string scopeId,
        ChartPreferenceKind kind)
    {
        var profileKey = GetProfileKey(scopeId, kind);

        // Returns the live stored instance, not a clone, so callers that hold _syncRoot can change
        // it and then save. A missing profile is created in memory without a write.
        if (!_file.Profiles.TryGetValue(profileKey, out var preference))
        {
            preference = new();
            _file.Profiles[profileKey] = preference;
        }

        return preference;
    }

    private static string GetProfileKey(
        string scopeId,
        ChartPreferenceKind kind)
    {
        var normalizedScopeId = NormalizeScopeId(scopeId);
        // Any kind other than Trend maps to "candle". For example, a null scope with Trend gives
        // "global:trend", and scope " s1 " with a candle kind gives "s1:candle".
        var kindValue = kind == ChartPreferenceKind.Trend ? "trend" : "candle";
        return normalizedScopeId + ":" + kindValue;
    }

    public static string NormalizeScopeId(string? scopeId)
    {
        // Trims, and maps null or blank to "global". All later comparisons are ordinal, so scope
        // ids are case-sensitive.
        return string.IsNullOrWhiteSpace(scopeId)
            ? DefaultScopeId
            : scopeId.Trim();
    }

    private void EnsureLoadedForCurrentUserUnderLock()
    {
        // Fixed mode never reloads and never checks the account.
        if (_useFixedConfigFilePath)
        {
            return;
        }

        var accountKey = GetCurrentAccountKey();
        if (string.Equals(_loadedAccountKey, accountKey, StringComparison.Ordinal))
        {
            return;
        }

        // 先完成旧账号落盘再重载目标账号文件，
        // 否则旧账号最后一次防抖写入会随 _file 替换而丢失。
        if (_hasPendingSave || _saveWorkerRunning)
        {
            if (!SaveToFile())
            {
                throw new IOException("切换账号前保存图表偏好失败。");
            }
        }

        // The account key is set before the load. A load that fails still switches accounts, and
        // the new account starts with empty preferences.
        _loadedAccountKey = accountKey;
        _configFilePath = AppPaths.GetChartPreferencePath(accountKey);
        _file = LoadFromFile();
    }

    private static string GetCurrentAccountKey()
    {
        // Callers that must work without a user check CurrentUserStorageIdentity.TryResolve before
        // they reach this.
        return CurrentUserStorageIdentity.Require(nameof(ChartPreferenceService));
    }

    private ChartPreferenceFile LoadFromFile()
    {
        try
        {
            // A missing file, a null result from deserialization, or any read or parse exception
            // all give a fresh empty file object. Only the exception case is logged.
            if (!File.Exists(_configFilePath))
            {
                return new();
            }

            return JsonHelper.DeserializeObjectByString<ChartPreferenceFile>(
                File.ReadAllText(_configFilePath),
                JsonOptions) ?? new();
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[ChartPreferenceService] Load failed: {exception}");
            return new();
        }
    }

    private PreferenceSnapshot CaptureSnapshot()
    {
        // 调用方已持有 _syncRoot；此快照是 I/O 前独立拷贝，worker 写盘期间
        // 不会让主线程看到部分更新的容器。
        return new PreferenceSnapshot(
            _configFilePath,
            ++_snapshotRevision,
            new ChartPreferenceFile
            {
                Version = CurrentVersion,
                Profiles = _file.Profiles.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.Clone(),
                    StringComparer.Ordinal),
                ComboSelectedPeriodKeys = new Dictionary<string, string>(
                    _file.ComboSelectedPeriodKeys,
                    StringComparer.Ordinal),
                DrawingFavoriteToolTypes =
                    _file.DrawingFavoriteToolTypes?.ToList(),
                IndicatorEditorParams = new Dictionary<string, string>(
                    _file.IndicatorEditorParams,
                    StringComparer.Ordinal)
            }
        );
    }

    /// <summary>
    /// Runs under _syncRoot and writes synchronously. Success clears pending and failure sets it,
    /// so a flush or account switch can retry. It never touches _saveWorkerRunning: a running
    /// worker later finds nothing pending and exits, or its older snapshot is skipped.
    /// </summary>
    private bool SaveToFile()
    {
        try
        {
            var saved = WriteSnapshot(CaptureSnapshot());
            _hasPendingSave = !saved;
            return saved;
        }
        catch (Exception exception)
        {
            _hasPendingSave = true;
            LogHelper.Quote.LogError($"[ChartPreferenceService] Save failed: {exception}");
            return false;
        }
    }

    private bool WriteSnapshot(PreferenceSnapshot snapshot)
    {
        lock (_writeGate)
        {
            // 旧快照永远不能覆盖已由较新状态写出的文件。
            if (snapshot.Revision <= _lastWrittenRevision)
            {
                return true;
            }

            var written = WriteSnapshotFile(snapshot);
            if (written)
            {
                _lastWrittenRevision = snapshot.Revision;
            }

            return written;
        }
    }

    /// <summary>
    /// Creates the directory when needed and writes the whole JSON to "&lt;path&gt;.tmp". File.Move
    /// with overwrite then replaces the target in one step, so the real file is never left
    /// half-written. Any exception is logged and returns false.
    /// </summary>
    private static bool WriteSnapshotFile(PreferenceSnapshot snapshot)
    {
        try
        {
            var directory = Path.GetDirectoryName(snapshot.Path);
            if (!string.IsNullOrEmpty(directory) &&
                !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var tempPath = snapshot.Path + ".tmp";
            File.WriteAllText(
                tempPath,
                JsonHelper.SerializeObjectByModel(snapshot.File, JsonOptions)
            );
            File.Move(
                tempPath,
                snapshot.Path,
                true
            );
            return true;
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[ChartPreferenceService] Save failed: {exception}");
            return false;
        }
    }

    /// <summary>
    /// The serialized shape of the file. DrawingFavoriteToolTypes is nullable so that never saved
    /// can be told apart from saved empty. Dictionaries created here use ordinal keys.
    /// </summary>
    private sealed class ChartPreferenceFile
    {
        public int Version { get; set; } = CurrentVersion;

        public Dictionary<string, ChartDisplayPreference> Profiles { get; set; } =
            new Dictionary<string, ChartDisplayPreference>(StringComparer.Ordinal);

        public Dictionary<string, string> ComboSelectedPeriodKeys { get; set; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public List<int>? DrawingFavoriteToolTypes { get; set; }

        public Dictionary<string, string> IndicatorEditorParams { get; set; } =
            new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
