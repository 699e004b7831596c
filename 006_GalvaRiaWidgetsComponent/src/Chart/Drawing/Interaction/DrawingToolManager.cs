/*
 * Keeps the in-memory list of chart drawings for one security and period, split into indicator
 * scopes. It records edits on undo and redo stacks and queues each touched scope to the XML store.
 * It also reports every change to subscribers as cloned mutation commits, and merges cloud
 * snapshots into the list. SetCurrentSecurity, or Load, must run first: while no security and
 * period are set, the loading, saving and protocol-anchor steps return without doing anything.
 * Most mutations follow the same order: normalize anchors, fill period and indicator metadata,
 * change the list and stacks, save the affected scopes, then raise events.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Widgets.Component.Chart.Drawing.Persistence;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction;

internal class DrawingToolManager
{
    /// <summary>
    /// Snapshot capture in SaveScopes that takes at least this many whole milliseconds is logged as
    /// a warning.
    /// </summary>
    private const long SlowPersistenceSnapshotThresholdMilliseconds = 50;

    /// <summary>
    /// Supplies the chart's current data provider on each call; it stays null when the
    /// parameterless constructor is used, and every read goes through ?.Invoke.
    /// </summary>
    private readonly System.Func<IChartDataProvider?> _dataProviderAccessor;
    /// <summary>
    /// Optional view context, used by graffiti persistence and by trend-chart protocol mapping;
    /// without it those trend paths are skipped.
    /// </summary>
    private readonly System.Func<IChartViewContext?>? _viewContextAccessor;

    private readonly List<DrawingItem> _items = new();
    private readonly Stack<DrawingOperation> _undoStack = new();
    private readonly Stack<DrawingOperation> _redoStack = new();
    private readonly DrawLineXmlStore _store = new();
    /// <summary>
    /// Normalized indicator keys whose lines have already been read from the store or applied from
    /// a cloud snapshot, so they are not loaded again. Save also uses it to rewrite scopes that no
    /// longer hold any items.
    /// </summary>
    private readonly HashSet<string> _loadedIndicatorKeys = new(StringComparer.Ordinal);

    private global::GalvaRia.Model.Security? _currentSecurity;
    private global::GalvaRia.Model.Period? _currentPeriod;
    /// <summary>
    /// Captured in SetCurrentSecurity; candle protocol mapping is refused while the provider
    /// reports a different right status.
    /// </summary>
    private RightStatus _currentRightStatus;
    private string _currentIndicatorId = string.Empty;
    private string _currentIndicatorKey = string.Empty;
    private string _currentAccountScope = string.Empty;

    public IReadOnlyList<DrawingItem> Items => _items;
    /// <summary>
    /// Stored for callers; nothing in this class reads ActiveToolType, DrawingsVisible or
    /// DefaultIsCrossPeriod.
    /// </summary>
    public DrawingToolType? ActiveToolType { get; private set; }
    public bool DrawingsVisible { get; private set; } = true;
    public bool DefaultIsCrossPeriod { get; private set; }

    /// <summary>
    /// With no accessors, no provider is ever found, so anchor rebasing and protocol-anchor mapping
    /// are skipped and only the legacy rules apply.
    /// </summary>
    public DrawingToolManager()
    {
    }

    internal DrawingToolManager(
        System.Func<IChartDataProvider?> dataProviderAccessor,
        System.Func<IChartViewContext?>? viewContextAccessor = null)
    {
        _dataProviderAccessor = dataProviderAccessor;
        _viewContextAccessor = viewContextAccessor;
    }

    /// <summary>
    /// Receives batches of cloned items, so subscribers never hold the live instances in the list.
    /// </summary>
    internal event Action<IReadOnlyList<DrawingLocalMutationCommit>>? LocalMutationsCommitted;

    public event Action<DrawingItem>? ItemAdding;
    public event Action<DrawingItem>? ItemAdded;
    public event Action<DrawingItem, DrawingItem>? ItemModified;
    public event Action<DrawingItem>? ItemRemoving;

    /// <summary>
    /// 获取指定子图的绘制元素列表
    /// </summary>
    public IReadOnlyList<DrawingItem> GetItemsForSubChart(int subChartIndex)
    {
        // Builds a new list on each call; pass -1 for the main chart.
        return _items.Where(item => IsInSubChart(item, subChartIndex)).ToList();
    }

    /// <summary>
    /// 获取绘制元素的子图索引，-1表示主图
    /// </summary>
    public static int GetSubChartIndex(DrawingItem item)
    {
        // A missing attribute or one that fails to parse as an invariant-culture integer counts as
        // main chart; for example "2" gives 2 and "abc" gives -1.
        if (item.ExtraAttributes.TryGetValue(SubChartIndexAttribute, out var value) &&
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
        {
            return index;
        }
        return -1;
    }

    /// <summary>
    /// 设置绘制元素所属的子图索引，-1表示主图
    /// </summary>
    public static void SetSubChartIndex(DrawingItem item, int subChartIndex)
    {
        item.ExtraAttributes[SubChartIndexAttribute] = subChartIndex.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 判断绘制元素是否属于指定子图
    /// </summary>
    public static bool IsInSubChart(DrawingItem item, int subChartIndex)
    {
        return GetSubChartIndex(item) == subChartIndex;
    }

    public const string SubChartIndexAttribute = "SubChartIndex";
    public const string DrawingIndicatorIdAttribute = "__DrawingIndicatorId";
    public const string DrawingIndicatorKeyAttribute = "__DrawingIndicatorKey";

    /// <summary>
    /// Returns the trimmed stored id, or an empty string when the attribute is absent, which is how
    /// main-chart drawings are scoped.
    /// </summary>
    public static string GetDrawingIndicatorId(DrawingItem item)
    {
        if (!item.ExtraAttributes.TryGetValue(DrawingIndicatorIdAttribute, out var value))
        {
            return string.Empty;
        }

        return NormalizeIndicatorId(value);
    }

    public static void SetDrawingIndicatorId(DrawingItem item, string indicatorId)
    {
        item.ExtraAttributes[DrawingIndicatorIdAttribute] = NormalizeIndicatorId(indicatorId);
    }

    /// <summary>
    /// Keys are trimmed and lowercased, so " MACD " and "macd" name the same scope.
    /// </summary>
    public static string GetDrawingIndicatorKey(DrawingItem item)
    {
        if (!item.ExtraAttributes.TryGetValue(DrawingIndicatorKeyAttribute, out var value))
        {
            return string.Empty;
        }

        return NormalizeIndicatorKey(value);
    }

    public static void SetDrawingIndicatorKey(DrawingItem item, string indicatorKey)
    {
        item.ExtraAttributes[DrawingIndicatorKeyAttribute] = NormalizeIndicatorKey(indicatorKey);
    }

    public static bool IsInIndicatorScope(DrawingItem item, string indicatorId)
    {
        // Both sides are trimmed and compared case-insensitively; an empty id matches only
        // drawings with no id or an empty one.
        return string.Equals(GetDrawingIndicatorId(item), NormalizeIndicatorId(indicatorId), StringComparison.OrdinalIgnoreCase);
    }

    public void ActivateTool(DrawingToolType? toolType)
    {
        ActiveToolType = toolType;
    }

    public void SetDefaultCrossPeriod(bool enabled)
    {
        DefaultIsCrossPeriod = enabled;
    }

    /// <summary>
    /// Rebases every item against the given provider without saving or raising events.
    /// </summary>
    internal void RefreshCandleAnchors(ICandleDataProvider provider)
    {
        foreach (var item in _items)
        {
            DrawingProtocolAnchorMapper.RebaseRuntimeAnchors(item, provider);
        }
    }

    private void NormalizeRuntimeItem(DrawingItem item)
    {
        // Rebasing needs a candle provider; with any other provider, or none, only the legacy
        // normalization below runs.
        var provider = _dataProviderAccessor?.Invoke() as ICandleDataProvider;
        if (provider != null)
        {
            DrawingProtocolAnchorMapper.RebaseRuntimeAnchors(item, provider);
        }

        DrawingLegacyAnchorRules.Normalize(item);
    }

    public void AddItem(DrawingItem item)
    {
        // ItemAdding fires before normalization and metadata filling, so handlers see the item as
        // passed in.
        ItemAdding?.Invoke(item);
        NormalizeRuntimeItem(item);
        FillPeriodMetadata(item);
        FillIndicatorScopeMetadata(item);
        _items.Add(item);
        // A new edit starts a fresh branch of history, so the redo stack is emptied.
        _undoStack.Push(new DrawingOperation { Type = DrawingOperationType.Add, After = item });
        _redoStack.Clear();
        // Only the scope of the added item is rewritten, after its metadata has been filled.
        SaveScopes(new[] { GetDrawingIndicatorKey(item) });
        RaiseLocalMutation(DrawLineCloudMutationKind.Add, item);
        ItemAdded?.Invoke(item);
    }

    public void RemoveItem(DrawingItem item)
    {
        // Lookup is by reference, then by Id, so a clone of a stored item also finds it.
        var index = IndexOf(item);
        if (index < 0)
        {
            return;
        }

        var removed = _items[index];
        ItemRemoving?.Invoke(removed);
        var affectedIndicatorKey = GetDrawingIndicatorKey(removed);
        _items.RemoveAt(index);
        _undoStack.Push(new DrawingOperation { Type = DrawingOperationType.Remove, Before = removed });
        _redoStack.Clear();
        SaveScopes(new[] { affectedIndicatorKey });
        RaiseLocalMutation(DrawLineCloudMutationKind.Delete, removed);
    }

    /// <summary>
    /// Locked drawings survive. The result reports whether anything was deleted and whether locked
    /// items were skipped: an empty list gives (false, false), an all-locked list gives (false,
    /// true).
    /// </summary>
    public ClearAllResult ClearAll()
    {
        if (_items.Count == 0)
        {
            return new ClearAllResult(HasDeletedItems: false, HasLockedItems: false);
        }

        var skippedLocked = _items.Any(item => item.IsLocked);
        var deletableItems = _items.Where(item => !item.IsLocked).ToList();
        if (deletableItems.Count == 0)
        {
            return new ClearAllResult(HasDeletedItems: false, HasLockedItems: skippedLocked);
        }

        // Keys are gathered before removal so that each affected scope is rewritten once,
        // including scopes left empty.
        var affectedIndicatorKeys = deletableItems.Select(GetDrawingIndicatorKey).Distinct(StringComparer.Ordinal).ToArray();
        foreach (var item in deletableItems)
        {
            ItemRemoving?.Invoke(item);
            _items.Remove(item);
        }

        // Bulk clearing is not recorded as an operation, and both stacks are emptied, so it cannot
        // be undone.
        _undoStack.Clear();
        _redoStack.Clear();
        SaveScopes(affectedIndicatorKeys);
        // Each deleted item is sent as its own Delete commit, and all of them go out in a single
        // batch.
        RaiseLocalMutations(deletableItems
            .Select(item => new DrawingLocalMutationCommit(DrawLineCloudMutationKind.Delete, CloneItem(item)))
            .ToArray());
        return new ClearAllResult(HasDeletedItems: true, HasLockedItems: skippedLocked);
    }

    /// <summary>
    /// Replaces the stored instance found for before with after. Both get period and indicator
    /// metadata, so undo can restore a complete item.
    /// </summary>
    public void ModifyItem(DrawingItem before, DrawingItem after)
    {
        var index = IndexOf(before);
        if (index < 0)
        {
            return;
        }

        NormalizeRuntimeItem(after);
        FillPeriodMetadata(before);
        FillPeriodMetadata(after);
        FillIndicatorScopeMetadata(before);
        FillIndicatorScopeMetadata(after);
        _items[index] = after;
        _undoStack.Push(new DrawingOperation { Type = DrawingOperationType.Modify, Before = before, After = after });
        _redoStack.Clear();
        // Both keys are saved, so a drawing that moved between indicator scopes is rewritten in
        // the old scope and the new one; SaveScopes collapses duplicates.
        SaveScopes(new[] { GetDrawingIndicatorKey(before), GetDrawingIndicatorKey(after) });
        RaiseLocalMutation(DrawLineCloudMutationKind.Update, after);
        ItemModified?.Invoke(before, after);
    }

    /// <summary>
    /// Used when the caller has already mutated the stored instance in place. A clone of it becomes
    /// the stored item and the undo After, and the caller should keep using the returned clone.
    /// Returns null when the item is not in the list.
    /// </summary>
    public DrawingItem? RecordCurrentItemModified(DrawingItem before, DrawingItem current)
    {
        var index = IndexOf(current);
        if (index < 0)
        {
            return null;
        }

        var after = CloneItem(current);
        NormalizeRuntimeItem(after);
        FillPeriodMetadata(before);
        FillPeriodMetadata(after);
        FillIndicatorScopeMetadata(before);
        FillIndicatorScopeMetadata(after);
        _items[index] = after;
        _undoStack.Push(new DrawingOperation { Type = DrawingOperationType.Modify, Before = before, After = after });
        _redoStack.Clear();
        SaveScopes(new[] { GetDrawingIndicatorKey(before), GetDrawingIndicatorKey(after) });
        RaiseLocalMutation(DrawLineCloudMutationKind.Update, after);
        ItemModified?.Invoke(before, after);

        return after;
    }

    public void SetDrawingsVisible(bool visible)
    {
        DrawingsVisible = visible;
    }

    /// <summary>
    /// Lock changes are saved and reported but not pushed onto the undo stack.
    /// </summary>
    public void ToggleLock(DrawingItem item)
    {
        item.IsLocked = !item.IsLocked;
        CommitItemModified(item);
    }

    /// <summary>
    /// Saves and reports an in-place change to a stored item without touching either stack.
    /// </summary>
    internal void CommitItemModified(DrawingItem item)
    {
        var index = IndexOf(item);
        if (index < 0)
        {
            return;
        }

        var current = _items[index];
        NormalizeRuntimeItem(current);
        FillPeriodMetadata(current);
        FillIndicatorScopeMetadata(current);
        SaveScopes(new[] { GetDrawingIndicatorKey(current) });
        RaiseLocalMutation(DrawLineCloudMutationKind.Update, current);
    }

    /// <summary>
    /// When the flag really changed, the line gets a new Id and loses its cloud id. The old
    /// identity is then reported as a Delete and the new one as an Add, in that order within one
    /// batch.
    /// </summary>
    internal void CommitItemCrossPeriodChanged(DrawingItem item, bool previousIsCrossPeriod)
    {
        var index = IndexOf(item);
        if (index < 0)
        {
            return;
        }

        var current = _items[index];
        NormalizeRuntimeItem(current);
        FillPeriodMetadata(current);
        FillIndicatorScopeMetadata(current);
        if (current.IsCrossPeriod == previousIsCrossPeriod)
        {
            SaveScopes(new[] { GetDrawingIndicatorKey(current) });
            RaiseLocalMutation(DrawLineCloudMutationKind.Update, current);
            return;
        }

        // The clone is taken before the Id changes, so the Delete commit carries the old Id, the
        // old cloud id and the previous cross-period flag.
        var previousCloudLineId = CloneItem(current);
        previousCloudLineId.IsCrossPeriod = previousIsCrossPeriod;
        // "N" format produces 32 hex digits with no hyphens.
        current.Id = Guid.NewGuid().ToString("N");
        current.CloudLineId = null;
        SaveScopes(new[] { GetDrawingIndicatorKey(current) });
        RaiseLocalMutations(
        [
            new DrawingLocalMutationCommit(DrawLineCloudMutationKind.Delete, previousCloudLineId),
            new DrawingLocalMutationCommit(DrawLineCloudMutationKind.Add, CloneItem(current))
        ]);
    }

    /// <summary>
    /// 将源元素的样式、锁定状态、交叉周期等属性复制到当前对应元素
    /// </summary>
    public void ApplyStyleFrom(DrawingItem source, bool applyToNewLines = true)
    {
        // SetApplyToNewLines is called even when the item is not found by lookup only if current
        // is non-null; when source is the stored instance itself, nothing is copied but the
        // defaults are still updated.
        var current = CopyEditedStateToCurrentItem(source, preserveTargetOnlyAttributes: true);
        if (current == null)
        {
            return;
        }

        DrawingLegacyDefaults.SetApplyToNewLines(current.ToolType, applyToNewLines);
        if (applyToNewLines)
        {
            DrawingLegacyDefaults.SaveDefault(current);
        }
    }

    /// <summary>
    /// Live preview replaces the target's extra attributes entirely with the source's. It does not
    /// save, raise events or push undo.
    /// </summary>
    internal void ApplyLivePreviewFrom(DrawingItem source)
    {
        CopyEditedStateToCurrentItem(source, preserveTargetOnlyAttributes: false);
    }

    /// <summary>
    /// Copies the edited state of a detached copy onto the stored instance with the same Id,
    /// deep-copying style, configs and anchors. Returns null when no stored item matches, and
    /// returns the item unchanged when source is already the stored instance.
    /// </summary>
    private DrawingItem? CopyEditedStateToCurrentItem(DrawingItem source, bool preserveTargetOnlyAttributes)
    {
        var index = IndexOf(source);
        if (index < 0)
        {
            return null;
        }

        var current = _items[index];
        if (ReferenceEquals(current, source))
        {
            return current;
        }

        current.Style = CloneStyle(source.Style);
        current.MultiLines = CloneMultiLines(source.MultiLines);
        current.TwoConfig = CloneTwoConfig(source.TwoConfig);
        current.IsLocked = source.IsLocked;
        current.IsCrossPeriod = source.IsCrossPeriod;
        current.ExtendLine = source.ExtendLine;
        current.LineName = source.LineName;

        // Source anchors are cloned before the target list is cleared, so the target ends up
        // owning separate anchor objects.
        var sourceKeyPoints = source.KeyPoints.Select(CloneAnchor).ToList();
        current.BasePoint = source.BasePoint == null ? null : CloneAnchor(source.BasePoint);

        current.KeyPoints.Clear();
        foreach (var keyPoints in sourceKeyPoints)
        {
            current.KeyPoints.Add(keyPoints);
        }

        // When preserving, attributes found only on the target survive and source values win on
        // shared keys. Otherwise only the source's attributes remain, and
        // FillIndicatorScopeMetadata below restores a missing indicator id or key from the active
        // scope.
        var preservedExtraAttributes = preserveTargetOnlyAttributes
            ? new Dictionary<string, string>(current.ExtraAttributes)
            : new Dictionary<string, string>();
        foreach (var (key, value) in source.ExtraAttributes)
        {
            preservedExtraAttributes[key] = value;
        }

        current.ExtraAttributes.Clear();
        foreach (var (key, value) in preservedExtraAttributes)
        {
            current.ExtraAttributes[key] = value;
        }

        FillPeriodMetadata(current);
        FillIndicatorScopeMetadata(current);
        return current;
    }

    public void Undo()
    {
        if (_undoStack.Count == 0)
        {
            return;
        }

        // The operation moves to the redo stack after it has been reverted, so Redo replays the
        // same object.
        var op = _undoStack.Pop();
        ApplyReverse(op);
        _redoStack.Push(op);
        // Saves the indicator keys of both sides of the operation.
        SaveOperationScopes(op);
        RaiseUndoRedoMutation(op, isUndo: true);
    }

    public void Redo()
    {
        if (_redoStack.Count == 0)
        {
            return;
        }

        var op = _redoStack.Pop();
        ApplyForward(op);
        _undoStack.Push(op);
        SaveOperationScopes(op);
        RaiseUndoRedoMutation(op, isUndo: false);
    }

    public void SetCurrentSecurity(global::GalvaRia.Model.Security security, global::GalvaRia.Model.Period period)
    {
        SetCurrentSecurity(security, period, string.Empty);
    }

    public void SetCurrentSecurity(global::GalvaRia.Model.Security security, global::GalvaRia.Model.Period period, string indicatorKey)
    {
        // The current items are saved under the old security, period and account before any of
        // them change.
        Save();
        _currentAccountScope = CurrentUserStorageIdentity.Require(nameof(DrawingToolManager));
        _store.SetAccountScope(_currentAccountScope);
        _currentSecurity = security;
        _currentPeriod = period;
        // The right status is captured now; later provider changes make the candle protocol
        // context fail until the security is set again.
        _currentRightStatus = ResolveCurrentRightStatus();
        // The indicator id is reset to empty while the key is taken from the argument, so new
        // items default to the main-chart scope under that key.
        _currentIndicatorId = string.Empty;
        _currentIndicatorKey = NormalizeIndicatorKey(indicatorKey);
        Load();
    }

    public void Load()
    {
        if (_currentSecurity == null || _currentPeriod == null)
        {
            return;
        }

        // A reload discards unsaved in-memory items and all undo and redo history, then reads only
        // the active indicator scope.
        _items.Clear();
        _undoStack.Clear();
        _redoStack.Clear();
        _loadedIndicatorKeys.Clear();
        LoadIndicatorScope(_currentIndicatorId, _currentIndicatorKey);
    }

    internal void EnsureCurrentAccountScope()
    {
        var accountScope = CurrentUserStorageIdentity.Require(nameof(DrawingToolManager));
        // Account scopes are compared ordinally; when nothing has changed, nothing is saved or
        // reloaded.
        if (string.Equals(_currentAccountScope, accountScope, StringComparison.Ordinal))
        {
            return;
        }

        // Saving runs while the store still points at the old account, so those lines are written
        // there before switching.
        Save();
        _currentAccountScope = accountScope;
        _store.SetAccountScope(accountScope);
        Load();
    }

    public void EnsureIndicatorScopeLoaded(string indicatorId, string indicatorKey)
    {
        var normalizedIndicatorId = NormalizeIndicatorId(indicatorId);
        var normalizedIndicatorKey = NormalizeIndicatorKey(indicatorKey);
        // Only the normalized key is checked, so a second call with the same key and a different
        // id loads nothing.
        if (_loadedIndicatorKeys.Contains(normalizedIndicatorKey))
        {
            return;
        }

        LoadIndicatorScope(normalizedIndicatorId, normalizedIndicatorKey);
    }

    /// <summary>
    /// Only changes the defaults that FillIndicatorScopeMetadata stamps on items without scope
    /// attributes; it does not load that scope.
    /// </summary>
    public void SetActiveIndicatorScope(string indicatorId, string indicatorKey)
    {
        _currentIndicatorId = NormalizeIndicatorId(indicatorId);
        _currentIndicatorKey = NormalizeIndicatorKey(indicatorKey);
    }

    private void LoadIndicatorScope(string indicatorId, string indicatorKey)
    {
        if (_currentSecurity == null || _currentPeriod == null)
        {
            return;
        }

        foreach (var drawLine in _store.Load(_currentSecurity, _currentPeriod, indicatorKey))
        {
            DrawingItem item;
            try
            {
                // The adapter signals a corrupt row with InvalidDataException; any other exception
                // propagates.
                item = DrawLineLegacyNodeAdapter.ToDrawingItem(drawLine);
            }
            catch (InvalidDataException)
            {
                // Keep other rows usable even if one legacy row is corrupt.
                continue;
            }

            DrawingLegacyAnchorRules.Normalize(item);
            FillPeriodMetadata(item);
            TryHydrateProtocolAnchors(item);
            // Stored rows are stamped with the scope they were loaded under, overriding any id or
            // key they carried.
            SetDrawingIndicatorId(item, indicatorId);
            SetDrawingIndicatorKey(item, indicatorKey);
            // Rows whose Id already exists in the list are skipped, so loading the same scope
            // twice does not duplicate lines.
            if (IndexOf(item) < 0)
            {
                _items.Add(item);
            }
        }

        // The key counts as loaded even when the store returned no rows.
        _loadedIndicatorKeys.Add(indicatorKey);
    }

    public void Save()
    {
        if (_currentSecurity == null || _currentPeriod == null)
        {
            return;
        }

        foreach (var item in _items)
        {
            NormalizeRuntimeItem(item);
            FillPeriodMetadata(item);
            FillIndicatorScopeMetadata(item);
        }

        // Loaded keys are included so that a scope whose items were all removed is still queued,
        // with an empty snapshot.
        var scopes = new HashSet<string>(_loadedIndicatorKeys, StringComparer.Ordinal);
        foreach (var item in _items)
        {
            scopes.Add(GetDrawingIndicatorKey(item));
        }

        SaveScopes(scopes);
    }

    private void SaveScopes(IEnumerable<string> scopes)
    {
        if (_currentSecurity == null || _currentPeriod == null)
        {
            return;
        }

        // Scopes are deduplicated ordinally, and each distinct one is captured and queued
        // separately.
        var distinctScopes = scopes.Distinct(StringComparer.Ordinal).ToArray();
        var lineCount = 0;
        var snapshotStart = Stopwatch.GetTimestamp();
        foreach (var scope in distinctScopes)
        {
            // Only tool types that the cloud protocol supports are written; items of other types
            // stay in memory but are not part of the snapshot.
            var scopeItems = _items
                .Where(item => DrawLineCloudProtocol.IsSupportedLineType(item.ToolType) &&
                               string.Equals(GetDrawingIndicatorKey(item), scope, StringComparison.Ordinal))
                .ToArray();
            lineCount += scopeItems.Length;

            foreach (var item in scopeItems)
            {
                NormalizeRuntimeItem(item);
                FillPeriodMetadata(item);
                FillIndicatorScopeMetadata(item);
                // Protocol anchors are prepared on the live items before cloning, so the snapshot
                // and the live item carry the same persisted form.
                PrepareProtocolAnchorsForPersistence(item);
            }

            // The store receives new instances built by CloneItem, separate from the items later
            // edits will mutate.
            var snapshot = scopeItems.Select(CloneItem).ToArray();
            _store.QueueSave(_currentSecurity, _currentPeriod, snapshot, scope);
        }

        // The measured time covers normalization, cloning and queuing for all scopes. The cast
        // truncates, so 50.9 ms is logged and 49.9 ms is not.
        var captureElapsedMs = (long)Stopwatch
            .GetElapsedTime(snapshotStart)
            .TotalMilliseconds;
        if (captureElapsedMs >= SlowPersistenceSnapshotThresholdMilliseconds)
        {
            LogHelper.Quote.LogWarn(
                $"[DrawLineSync][SlowLocalSaveCapture] scopes={distinctScopes.Length}, lines={lineCount}, elapsedMs={captureElapsedMs}");
        }
    }

    internal void FlushPendingPersistence()
    {
        _store.FlushPendingSaves();
    }

    internal Task FlushPendingPersistenceAsync()
    {
        return _store.FlushPendingSavesAsync();
    }

    internal Task<ClearStoredDrawingScopesResult> ClearStoredScopesAsync()
    {
        if (_currentSecurity == null || _currentPeriod == null)
        {
            // Without a current security and period, this completes immediately with the default
            // result and clears nothing.
            return Task.FromResult(default(ClearStoredDrawingScopesResult));
        }

        return _store.QueueClearAllScopes(_currentSecurity, _currentPeriod);
    }

    internal bool TryGetCurrentScope(out global::GalvaRia.Model.Security? security, out global::GalvaRia.Model.Period? period)
    {
        security = _currentSecurity;
        period = _currentPeriod;
        return security != null && period != null;
    }

    /// <summary>
    /// Merges cloud lines for one indicator scope and one cross-period side into the list. A full
    /// snapshot replaces the cloud-backed lines of that target, while an incremental one applies
    /// deletions and cloud ids. Lines whose Id is in pendingLocalIds keep their local state.
    /// beforeApply runs only when the list is about to be rebuilt. The result tells the caller
    /// whether drawing, persistence only, or nothing changed.
    /// </summary>
    internal CloudSnapshotApplyResult ApplyCloudSnapshot(
        string indicatorId,
        string indicatorKey,
        bool isCrossPeriod,
        IReadOnlyList<DrawingItem> remoteItems,
        IReadOnlySet<string> deletedLocalIds,
        IReadOnlySet<string> pendingLocalIds,
        bool isFullSnapshot,
        Action? beforeApply = null)
    {
        var normalizedIndicatorId = NormalizeIndicatorId(indicatorId);
        var normalizedIndicatorKey = NormalizeIndicatorKey(indicatorKey);
        foreach (var item in remoteItems)
        {
            // Remote items are stamped with the target's flag and scope before any comparison, so
            // the scope filters below also match them.
            item.IsCrossPeriod = isCrossPeriod;
            TryHydrateProtocolAnchors(item);
            SetDrawingIndicatorId(item, normalizedIndicatorId);
            SetDrawingIndicatorKey(item, normalizedIndicatorKey);
        }

        // Built before any removal, so a cloud id keeps the external reference of a local line
        // that is about to be replaced. When several local lines share a cloud id, the first one
        // wins.
        var cloudIdMap = _items
            .Where(item => item.CloudLineId.HasValue && item.ExternalReferenceId != null)
            .GroupBy(item => item.CloudLineId!.Value)
            .ToDictionary(group => group.Key, group => group.First().ExternalReferenceId!);

        if (isFullSnapshot)
        {
            foreach (var remoteItem in remoteItems)
            {
                var existing = _items.FirstOrDefault(item =>
                    string.Equals(item.Id, remoteItem.Id, StringComparison.Ordinal) ||
                    (item.CloudLineId.HasValue && item.CloudLineId == remoteItem.CloudLineId));
                // Only logs a cross-period conflict; the line id is written as a truncated hash of
                // the cloud id, or of the local Id when no cloud id exists.
                if (existing is not null && existing.IsCrossPeriod != remoteItem.IsCrossPeriod)
                {
                    var ignoredByPendingLocal =
                        pendingLocalIds.Contains(remoteItem.Id) ||
                        pendingLocalIds.Contains(existing.Id);
                    LogHelper.Quote.LogInfo(
                        $"[DrawLineSync][CrossPeriodSnapshotConflict] line={CreateDiagnosticHash(existing.CloudLineId?.ToString(CultureInfo.InvariantCulture) ?? existing.Id)}, current={existing.IsCrossPeriod}, incoming={remoteItem.IsCrossPeriod}, pending={ignoredByPendingLocal}, action={(ignoredByPendingLocal ? "ignored" : "replace")}");
                }
            }
        }

        // An incremental update with no remote lines, whose deletions hit nothing in this target,
        // only marks the key as loaded.
        if (!isFullSnapshot && remoteItems.Count == 0 && deletedLocalIds.Count > 0 &&
            !_items.Any(item => item.IsCrossPeriod == isCrossPeriod &&
                                IsInIndicatorScope(item, normalizedIndicatorId) &&
                                deletedLocalIds.Contains(item.Id)))
        {
            _loadedIndicatorKeys.Add(normalizedIndicatorKey);
            return CloudSnapshotApplyResult.Unchanged;
        }

        if (isFullSnapshot && IsFullSnapshotSemanticallyUnchanged(
                item => item.IsCrossPeriod == isCrossPeriod &&
                        IsInIndicatorScope(item, normalizedIndicatorId),
                remoteItems,
                pendingLocalIds))
        {
            _loadedIndicatorKeys.Add(normalizedIndicatorKey);
            return CloudSnapshotApplyResult.Unchanged;
        }

        // An incremental update whose deletions hit at least one in-scope line must rebuild the
        // view.
        var mustRebuildAfterDeletion = !isFullSnapshot &&
                                       deletedLocalIds.Count > 0 &&
                                       _items.Any(item =>
                                           item.IsCrossPeriod == isCrossPeriod &&
                                           IsInIndicatorScope(item, normalizedIndicatorId) &&
                                           deletedLocalIds.Contains(item.Id));
        var visualChanged = isFullSnapshot || mustRebuildAfterDeletion;
        var hasPersistenceSideEffects = false;

        if (isFullSnapshot || mustRebuildAfterDeletion)
        {
            beforeApply?.Invoke();
        }

        if (isFullSnapshot)
        {
            // Removes in-target lines that have a cloud id and are not pending. Local-only and
            // pending lines stay and are matched by the loop below.
            _items.RemoveAll(item =>
                item.IsCrossPeriod == isCrossPeriod &&
                IsInIndicatorScope(item, normalizedIndicatorId) &&
                item.CloudLineId.HasValue &&
                !pendingLocalIds.Contains(item.Id));
        }
        else if (deletedLocalIds.Count > 0)
        {
            _items.RemoveAll(item =>
                item.IsCrossPeriod == isCrossPeriod &&
                IsInIndicatorScope(item, normalizedIndicatorId) &&
                deletedLocalIds.Contains(item.Id));
        }

        foreach (var remoteItem in remoteItems)
        {
            // Carries over the external reference captured before removal, matched by cloud id.
            if (remoteItem.CloudLineId is long remoteCloudLineId &&
                cloudIdMap.TryGetValue(remoteCloudLineId, out var protocolId))
            {
                remoteItem.ExternalReferenceId = protocolId;
            }

            // A pending local edit wins over the remote version of the same Id.
            if (pendingLocalIds.Contains(remoteItem.Id))
            {
                continue;
            }

            var existingIndex = _items.FindIndex(item =>
                string.Equals(item.Id, remoteItem.Id, StringComparison.Ordinal) ||
                (item.CloudLineId.HasValue && item.CloudLineId == remoteItem.CloudLineId));
            if (existingIndex >= 0)
            {
                // An incremental match never replaces the local line; it only rewrites its Id to
                // the cloud-backed form and sets its cloud id. Those changes count as
                // persistence-only, with no redraw.
                if (!isFullSnapshot)
                {
                    var current = _items[existingIndex];
                    // The ! assumes any line that reaches this point carries a cloud id.
                    var localId = DrawLineCloudProtocol.CreateCloudBackedLocalId(remoteItem.CloudLineId!.Value);
                    if (!string.Equals(current.Id, localId, StringComparison.Ordinal) ||
                        current.CloudLineId != remoteItem.CloudLineId)
                    {
                        current.Id = localId;
                        current.CloudLineId = remoteItem.CloudLineId;
                        hasPersistenceSideEffects = true;
                    }

                    continue;
                }

                // A full snapshot replaces the local instance but carries over selection and
                // hover, so the chart does not lose the user's current focus. A pending local
                // line matched by cloud id is kept as it is.
                if (pendingLocalIds.Contains(_items[existingIndex].Id))
                {
                    continue;
                }

                // After the removal above, a match here is a line that was kept: one without a
                // cloud id, or one outside this scope or cross-period side.
                remoteItem.IsSelected = _items[existingIndex].IsSelected;
                remoteItem.HoveredAnchorIndex = _items[existingIndex].HoveredAnchorIndex;
                _items[existingIndex] = remoteItem;
                continue;
            }

            // A remote line with no local counterpart is appended, and that counts as a visual
            // change.
            _items.Add(remoteItem);
            visualChanged = true;
        }

        _loadedIndicatorKeys.Add(normalizedIndicatorKey);
        if (isFullSnapshot)
        {
            // A full snapshot changes the list outside the undo history, so both stacks are
            // dropped.
            _undoStack.Clear();
            _redoStack.Clear();
        }

        if (!visualChanged && !hasPersistenceSideEffects)
        {
            return CloudSnapshotApplyResult.Unchanged;
        }

        // Only this key is rewritten, and only when something changed.
        SaveScopes(new[] { normalizedIndicatorKey });
        return visualChanged ? CloudSnapshotApplyResult.VisualChanged : CloudSnapshotApplyResult.PersistenceOnly;
    }

    // A cloud-backed full snapshot is idempotent only when every non-pending local line has
    // the same cloud identity and every persisted field represented by the protocol matches.
    private bool IsFullSnapshotSemanticallyUnchanged(
        Func<DrawingItem, bool> isTarget,
        IReadOnlyList<DrawingItem> remoteItems,
        IReadOnlySet<string> pendingLocalIds)
    {
        // Local lines are limited to cloud-backed, non-pending ones in the target, so every local
        // identity here starts with "cloud:". A remote item without a cloud id never matches. For
        // example, local {5, 7} against remote {5, 9} fails on 9.
        var localItems = _items
            .Where(item => isTarget(item) &&
                           item.CloudLineId.HasValue &&
                           !pendingLocalIds.Contains(item.Id))
            .ToArray();
        var remoteComparableItems = remoteItems
            .Where(item => !pendingLocalIds.Contains(item.Id))
            .ToArray();
        if (localItems.Length != remoteComparableItems.Length)
        {
            return false;
        }

        var localByCloudIdentity = new Dictionary<string, DrawingItem>(StringComparer.Ordinal);
        foreach (var item in localItems)
        {
            // Two local lines with the same cloud id make the snapshot count as changed.
            if (!localByCloudIdentity.TryAdd(GetCloudSnapshotIdentity(item), item))
            {
                return false;
            }
        }

        foreach (var remoteItem in remoteComparableItems)
        {
            // Each match is removed from the dictionary, so a duplicate remote identity fails on
            // its second occurrence.
            if (!localByCloudIdentity.Remove(GetCloudSnapshotIdentity(remoteItem), out var localItem) ||
                !DrawLineLegacyNodeAdapter.HasSamePersistentSemantics(localItem, remoteItem))
            {
                return false;
            }
        }

        return localByCloudIdentity.Count == 0;
    }

    private static string GetCloudSnapshotIdentity(DrawingItem item)
    {
        // For example, cloud id 42 gives "cloud:42"; with no cloud id, Id "a1" gives "local:a1".
        return item.CloudLineId is { } cloudLineId
            ? "cloud:" + cloudLineId.ToString(CultureInfo.InvariantCulture)
            : "local:" + item.Id;
    }

    private static string CreateDiagnosticHash(string value)
    {
        // Keeps the first 6 bytes of the SHA-256 digest, which gives 12 uppercase hex characters
        // for log lines.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 6));
    }

    /// <summary>
    /// Fills only blank fields. An empty SourcePeriod takes Period, or the legacy id of the current
    /// period when Period is blank too; an empty Period then takes SourcePeriod. Does nothing
    /// before a period is set.
    /// </summary>
    private void FillPeriodMetadata(DrawingItem item)
    {
        if (_currentPeriod == null)
        {
            return;
        }

        var legacyPeriodId = DrawLineXmlStore.GetLegacyPeriodId(_currentPeriod);
        if (string.IsNullOrWhiteSpace(item.SourcePeriod))
        {
            item.SourcePeriod = string.IsNullOrWhiteSpace(item.Period) ? legacyPeriodId : item.Period;
        }

        if (string.IsNullOrWhiteSpace(item.Period))
        {
            item.Period = item.SourcePeriod;
        }
    }

    private void FillIndicatorScopeMetadata(DrawingItem item)
    {
        // Only absent keys are filled; an existing attribute, even an empty one, is kept, so
        // loaded and remote items keep their stamped scope.
        if (!item.ExtraAttributes.ContainsKey(DrawingIndicatorIdAttribute))
        {
            SetDrawingIndicatorId(item, _currentIndicatorId);
        }

        if (!item.ExtraAttributes.ContainsKey(DrawingIndicatorKeyAttribute))
        {
            SetDrawingIndicatorKey(item, _currentIndicatorKey);
        }
    }

    /// <summary>
    /// Tries the candle mapping first and falls back to the trend mapping; returns false when
    /// neither context matches the current security and period.
    /// </summary>
    internal bool TryHydrateProtocolAnchors(DrawingItem item)
    {
        if (TryGetCurrentCandleProtocolContext(out var candleProvider, out var rightStatus))
        {
            return DrawingProtocolAnchorMapper.TryHydrateForRuntime(item, candleProvider, rightStatus);
        }

        return TryGetCurrentTrendProtocolContext(out var trendProvider, out var viewContext) &&
               DrawingProtocolAnchorMapper.TryHydrateTrendForRuntime(item, viewContext);
    }

    /// <summary>
    /// When neither context matches, the anchors are left as they are, but graffiti paths are still
    /// prepared.
    /// </summary>
    private void PrepareProtocolAnchorsForPersistence(DrawingItem item)
    {
        if (TryGetCurrentCandleProtocolContext(out var candleProvider, out var rightStatus))
        {
            DrawingProtocolAnchorMapper.PrepareForPersistence(item, candleProvider, rightStatus);
        }
        else if (TryGetCurrentTrendProtocolContext(out var trendProvider, out var viewContext))
        {
            DrawingProtocolAnchorMapper.PrepareTrendForPersistence(item, trendProvider, viewContext);
        }

        PrepareGraffitiPathForPersistence(item);
    }

    private void PrepareGraffitiPathForPersistence(DrawingItem item)
    {
        // Only graffiti items are affected, and only when a view context is available.
        if (item.ToolType != DrawingToolType.Graffiti || _viewContextAccessor?.Invoke() is not { } viewContext)
        {
            return;
        }

        // Items with no indicator id belong to the main chart.
        var candlesUsePixelYBasis = string.IsNullOrEmpty(GetDrawingIndicatorId(item));
        var y0 = 1.0;
        // On a candle chart, the main-chart scale is the ratio of plot height to bottom-axis
        // height. For example, 400 and 40 give y0 = 10. When either height is non-finite or not
        // positive, the path is left unprepared.
        if (candlesUsePixelYBasis && _dataProviderAccessor?.Invoke() is ICandleDataProvider)
        {
            var mainHeight = viewContext.MainPlotArea.Height;
            var axisHeight = viewContext.BottomAxisArea.Height;
            if (!double.IsFinite(mainHeight) ||
                !double.IsFinite(axisHeight) ||
                mainHeight <= 0 ||
                axisHeight <= 0)
            {
                return;
            }

            y0 = mainHeight / axisHeight;
        }

        var yAxisInverted = false;
        if (candlesUsePixelYBasis)
        {
            var mainHeight = viewContext.MainPlotArea.Height;
            if (mainHeight > 0)
            {
                // Prices are sampled at the top and bottom pixel rows; a lower price at the top
                // means the axis runs upward as pixel y grows.
                var topPrice = viewContext.YToPrice(0);
                var bottomPrice = viewContext.YToPrice(mainHeight);
                yAxisInverted = double.IsFinite(topPrice) &&
                                double.IsFinite(bottomPrice) &&
                                topPrice < bottomPrice;
            }
        }

        GraffitiPathProtocolCodec.PrepareForPersistence(item, y0, yAxisInverted);
    }

    private bool TryGetCurrentCandleProtocolContext(
        out ICandleDataProvider? candleProvider,
        out RightStatus rightStatus)
    {
        var provider = _dataProviderAccessor?.Invoke();
        // Set even on failure; a provider without adjustment data counts as Exclude.
        rightStatus = provider is ICandleAdjustmentDataProvider adjustmentProvider
            ? adjustmentProvider.CurrentRightStatus
            : RightStatus.Exclude;
        var providerSecurity = provider?.CurrentSecurity;
        var providerPeriod = provider?.CurrentPeriod;
        // The provider must be a candle provider showing the same security and period as this
        // manager, and it must report the right status captured at SetCurrentSecurity.
        if (provider is not ICandleDataProvider currentProvider ||
            _currentSecurity == null ||
            _currentPeriod == null ||
            providerSecurity == null ||
            providerPeriod == null ||
            !GalvaRia.Model.Security.Equals(_currentSecurity, providerSecurity) ||
            !_currentPeriod.Equals(providerPeriod) ||
            rightStatus != _currentRightStatus)
        {
            candleProvider = null;
            return false;
        }

        candleProvider = currentProvider;
        return true;
    }

    private bool TryGetCurrentTrendProtocolContext(out ITrendDataProvider? trendProvider, out IChartViewContext? viewContext)
    {
        var provider = _dataProviderAccessor?.Invoke();
        var accessorViewContext = _viewContextAccessor?.Invoke();
        var providerSecurity = provider?.CurrentSecurity;
        var providerPeriod = provider?.CurrentPeriod;
        // The trend path also needs a view context, and it does not compare right status.
        if (provider is not ITrendDataProvider currentTrendProvider ||
            accessorViewContext == null ||
            _currentSecurity == null ||
            _currentPeriod == null ||
            providerSecurity == null ||
            providerPeriod == null ||
            !GalvaRia.Model.Security.Equals(_currentSecurity, providerSecurity) ||
            !_currentPeriod.Equals(providerPeriod))
        {
            trendProvider = null;
            viewContext = null;
            return false;
        }

        trendProvider = currentTrendProvider;
        viewContext = accessorViewContext;
        return true;
    }

    private RightStatus ResolveCurrentRightStatus()
    {
        return _dataProviderAccessor?.Invoke() is ICandleAdjustmentDataProvider provider
            ? provider.CurrentRightStatus
            : RightStatus.Exclude;
    }

    /// <summary>
    /// Trims and lowercases, for example "  Abc " becomes "abc"; null or whitespace becomes empty.
    /// </summary>
    private static string NormalizeIndicatorKey(string indicatorKey)
    {
        return string.IsNullOrWhiteSpace(indicatorKey)
            ? string.Empty
            : indicatorKey.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Trims but keeps case; comparisons of ids are done case-insensitively elsewhere.
    /// </summary>
    private static string NormalizeIndicatorId(string indicatorId)
    {
        return string.IsNullOrWhiteSpace(indicatorId) ? string.Empty : indicatorId.Trim();
    }

    private void SaveOperationScopes(DrawingOperation operation)
    {
        // An Add has only After and a Remove has only Before, so null sides are dropped; a Modify
        // that moved between scopes yields two keys.
        var scopes = new[] { operation.Before, operation.After }
            .Where(item => item != null)
            .Select(item => GetDrawingIndicatorKey(item!))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        SaveScopes(scopes);
    }

    private void ApplyReverse(DrawingOperation op)
    {
        switch (op.Type)
        {
            case DrawingOperationType.Add when op.After != null:
                {
                    var idx = IndexOf(op.After);
                    if (idx >= 0) _items.RemoveAt(idx);
                    break;
                }
            case DrawingOperationType.Remove when op.Before != null:
                // An undone removal is appended at the end, not at its old position.
                _items.Add(op.Before);
                break;
            case DrawingOperationType.Modify when op.After != null && op.Before != null:
                {
                    // The After instance is located by reference or Id, so clones recorded by
                    // RecordCurrentItemModified are still found.
                    var idx = IndexOf(op.After);
                    if (idx >= 0) _items[idx] = op.Before;
                    break;
                }
        }
    }

    private void ApplyForward(DrawingOperation op)
    {
        switch (op.Type)
        {
            case DrawingOperationType.Add when op.After != null:
                _items.Add(op.After);
                break;
            case DrawingOperationType.Remove when op.Before != null:
                {
                    var idx = IndexOf(op.Before);
                    if (idx >= 0) _items.RemoveAt(idx);
                    break;
                }
            case DrawingOperationType.Modify when op.Before != null && op.After != null:
                {
                    var idx = IndexOf(op.Before);
                    if (idx >= 0) _items[idx] = op.After;
                    break;
                }
        }
    }

    private void RaiseUndoRedoMutation(DrawingOperation operation, bool isUndo)
    {
        // Undoing an Add is reported as a Delete and undoing a Remove as an Add; a Modify reports
        // the side that is now in the list.
        switch (operation.Type)
        {
            case DrawingOperationType.Add when operation.After != null:
                RaiseLocalMutation(isUndo ? DrawLineCloudMutationKind.Delete : DrawLineCloudMutationKind.Add, operation.After);
                break;
            case DrawingOperationType.Remove when operation.Before != null:
                RaiseLocalMutation(isUndo ? DrawLineCloudMutationKind.Add : DrawLineCloudMutationKind.Delete, operation.Before);
                break;
            case DrawingOperationType.Modify:
                var current = isUndo ? operation.Before : operation.After;
                if (current != null)
                {
                    RaiseLocalMutation(DrawLineCloudMutationKind.Update, current);
                }
                break;
        }
    }

    private void RaiseLocalMutation(DrawLineCloudMutationKind kind, DrawingItem item)
    {
        // Every commit carries a clone, so later edits to the stored item do not change what
        // subscribers received.
        RaiseLocalMutations([new DrawingLocalMutationCommit(kind, CloneItem(item))]);
    }

    private void RaiseLocalMutations(IReadOnlyList<DrawingLocalMutationCommit> mutations)
    {
        LocalMutationsCommitted?.Invoke(mutations);
    }

    /// <summary>
    /// Deep-copies style, configs, anchors and the attribute dictionary; attribute values are
    /// strings and are shared. The adapter then copies its persistence payload onto the clone.
    /// </summary>
    public static DrawingItem CloneItem(DrawingItem source)
    {
        var clone = new DrawingItem
        {
            Id = source.Id,
            ExternalReferenceId = source.ExternalReferenceId,
            CloudLineId = source.CloudLineId,
            ToolType = source.ToolType,
            LineName = source.LineName,
            IsCrossPeriod = source.IsCrossPeriod,
            SourcePeriod = source.SourcePeriod,
            Period = source.Period,
            IsLocked = source.IsLocked,
            IsVisible = source.IsVisible,
            ExtendLine = source.ExtendLine,
            IsSelected = source.IsSelected,
            HoveredAnchorIndex = source.HoveredAnchorIndex,
            Style = CloneStyle(source.Style),
            MultiLines = CloneMultiLines(source.MultiLines),
            TwoConfig = CloneTwoConfig(source.TwoConfig),
            BasePoint = source.BasePoint == null ? null : CloneAnchor(source.BasePoint)
        };

        foreach (var anchor in source.KeyPoints)
        {
            clone.KeyPoints.Add(CloneAnchor(anchor));
        }

        foreach (var (key, value) in source.ExtraAttributes)
        {
            clone.ExtraAttributes[key] = value;
        }

        DrawLineLegacyNodeAdapter.CopyPersistencePayload(source, clone);
        return clone;
    }

    private int IndexOf(DrawingItem item)
    {
        var index = _items.IndexOf(item);
        if (index >= 0)
        {
            return index;
        }

        // Falls back to Id equality, so a different instance with the same Id counts as the stored
        // item.
        return _items.FindIndex(candidate => candidate.Id == item.Id);
    }

    private static DrawingStyle CloneStyle(DrawingStyle source)
    {
        return new DrawingStyle
        {
            LineColor = source.LineColor,
            LineOpacity = source.LineOpacity,
            LineWidth = source.LineWidth,
            DashStyle = source.DashStyle,
            FontSize = source.FontSize,
            BackgroundEnabled = source.BackgroundEnabled,
            BackgroundColor = source.BackgroundColor,
            BackgroundOpacity = source.BackgroundOpacity,
            TextFontFamilyName = source.TextFontFamilyName,
            TextColor = source.TextColor,
            TextOpacity = source.TextOpacity,
            TextBold = source.TextBold,
            TextUnderline = source.TextUnderline,
            BorderEnabled = source.BorderEnabled,
            BorderColor = source.BorderColor,
            BorderOpacity = source.BorderOpacity,
            BorderWidth = source.BorderWidth,
            BorderDashStyle = source.BorderDashStyle,
            ArrowType = source.ArrowType
        };
    }

    private static MultiLineConfig CloneMultiLines(MultiLineConfig source)
    {
        return DrawingConfigCloneHelper.CloneMultiLines(source);
    }

    private static TwoConfig CloneTwoConfig(TwoConfig source)
    {
        return DrawingConfigCloneHelper.CloneTwoConfig(source);
    }

    private static MultiLineItem CloneMultiLineItem(MultiLineItem source)
    {
        return DrawingConfigCloneHelper.CloneMultiLineItem(source);
    }

    private static DrawingAnchor CloneAnchor(DrawingAnchor source)
    {
        // Position values go through the constructor; display time, protocol distance and extra
        // properties are copied afterward.
        var clone = new DrawingAnchor(source.Distance, source.RealTime, source.Price, source.OpenPrice)
        {
            CurrentDisplayTime = source.CurrentDisplayTime,
            ProtocolDistance = source.ProtocolDistance
        };
        foreach (var (key, value) in source.ExtraProperty)
        {
            clone.ExtraProperty[key] = value;
        }

        return clone;
    }
}
