/*
 * Keeps every drawing for the current security and period in one list, tagging each item with a
 * sub-chart index and an indicator scope through its extra attributes. Adds, removals and
 * modifications are recorded on an undo stack and a redo stack. Each committed change
 * re-normalizes the touched items, hands deep-copied snapshots of their scopes to the XML store,
 * and raises LocalMutationsCommitted with cloned items. ApplyCloudSnapshot merges remote lines
 * into the same list while keeping lines whose local writes are still pending. SetCurrentSecurity
 * must run before anything loads or saves, because both paths return early until a security and a
 * period are set.
 */
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Widgets.Component.Chart.Drawing.Persistence;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction
{
    /// <summary>
    /// 绘图工具管理器：负责绘图状态、图形内存管理、以及基线不可变模型下的撤销重做。
    /// </summary>
    internal class DrawingToolManager
    {
        /// <summary>
        /// A capture taking at least this many milliseconds is logged as slow. For example, a
        /// capture measured at 63 ms over two scopes logs a warning, while one at 12 ms logs
        /// nothing.
        /// </summary>
        private const long SlowPersistenceSnapshotThresholdMilliseconds = 50;

        /// <summary>
        /// This is null when the parameterless constructor is used. In that case candle and trend
        /// anchor mapping is skipped, and free-hand paths get no candle scale.
        /// </summary>
        private readonly Func<IChartDataProvider?>? _dataProviderAccessor;
        /// <summary>
        /// The accessor is invoked on each use, so the context that is current at save time decides
        /// free-hand scaling and trend anchor mapping.
        /// </summary>
        private readonly Func<IChartViewContext?>? _viewContextAccessor;
        // 容器级只保存一份全量绘图，并按子图索引做筛选。
        private readonly List<DrawingItem> _items = [];
        /// <summary>
        /// Both stacks reference live list items rather than copies, so undo and redo locate them
        /// by reference first and by Id second. Any new recorded operation clears the redo stack.
        /// </summary>
        private readonly Stack<DrawingOperation> _undoStack = [];
        private readonly Stack<DrawingOperation> _redoStack = [];
        /// <summary>
        /// There is one store per manager, and its account scope is switched whenever the user
        /// storage identity changes.
        /// </summary>
        private readonly DrawLineXmlStore _store = new();
        private Security? _currentSecurity;
        private Period? _currentPeriod;
        /// <summary>
        /// The adjustment state is captured at SetCurrentSecurity. Candle anchors are mapped only
        /// while the provider still reports this same value.
        /// </summary>
        private RightStatus _currentRightStatus;
        /// <summary>
        /// Holds the normalized indicator keys whose stored lines are already in _items; the empty
        /// key stands for ordinary drawings. Save writes every key in this set, even when no item
        /// remains in that scope.
        /// </summary>
        private readonly HashSet<string> _loadedIndicatorKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// These are the id and key stamped onto items that lack scope attributes.
        /// SetCurrentSecurity resets the id to empty, and SetActiveIndicatorScope sets both.
        /// </summary>
        private string _currentIndicatorId = string.Empty;
        private string _currentIndicatorKey = string.Empty;
        /// <summary>
        /// Holds the account storage identity the store is currently scoped to.
        /// EnsureCurrentAccountScope compares against it to detect an account switch.
        /// </summary>
        private string _currentAccountScope = string.Empty;

        /// <summary>
        /// 结构化子图索引属性名（与指标系统的 SubPanelIndex 共用命名）。
        /// </summary>
        public const string SubChartIndexAttribute = "SubChartIndex";
        /// <summary>
        /// Both scope tags live in ExtraAttributes, so they travel with every clone and are carried
        /// over when edited state is copied onto a stored item.
        /// </summary>
        public const string DrawingIndicatorIdAttribute = "__DrawingIndicatorId";
        public const string DrawingIndicatorKeyAttribute = "__DrawingIndicatorKey";

        /// <summary>
        /// 返回当前容器中全部绘图项（只读）。
        /// </summary>
        public IReadOnlyList<DrawingItem> Items => _items;

        /// <summary>
        /// 当前激活的绘图工具（null 表示未激活）。
        /// </summary>
        public DrawingToolType? ActiveToolType { get; private set; }

        /// <summary>
        /// 是否显示已有绘图（全局开关）。
        /// </summary>
        public bool DrawingsVisible { get; private set; } = true;

        /// <summary>
        /// 是否默认跨周期绘制。
        /// </summary>
        public bool DefaultIsCrossPeriod { get; private set; }

        /// <summary>
        /// 图形新增事件（在真正加入集合前触发）。
        /// </summary>
        public event Action<DrawingItem>? ItemAdding;

        /// <summary>
        /// 图形新增完成事件（触发后图形已经加入集合）。
        /// </summary>
        public event Action<DrawingItem>? ItemAdded;

        /// <summary>
        /// 图形修改完成事件（before 为修改前快照，after 为修改后图形）。
        /// </summary>
        public event Action<DrawingItem, DrawingItem>? ItemModified;

        /// <summary>
        /// 图形删除事件（在真正从集合移除前触发）。
        /// </summary>
        public event Action<DrawingItem>? ItemRemoving;

        /// <summary>
        /// Handlers receive batches whose items are clones, so they can keep them without seeing
        /// later edits made to the live list.
        /// </summary>
        internal event Action<IReadOnlyList<DrawingLocalMutationCommit>>? LocalMutationsCommitted;

        public DrawingToolManager()
        {
        }

        /// <summary>
        /// Only this constructor supplies the data and view accessors. Without them, persistence
        /// still normalizes items but skips protocol anchor mapping.
        /// </summary>
        internal DrawingToolManager(
            Func<IChartDataProvider?> dataProviderAccessor,
            Func<IChartViewContext?>? viewContextAccessor = null)
        {
            _dataProviderAccessor = dataProviderAccessor;
            _viewContextAccessor = viewContextAccessor;
        }

        // ──────────────── 绘图项按子图索引获取 ────────────────

        /// <summary>
        /// 获取指定子图索引对应的绘图列表。
        /// </summary>
        public IReadOnlyList<DrawingItem> GetItemsForSubChart(int subChartIndex)
        {
            // Builds a new list on every call by filtering the whole collection, so the result
            // does not follow later changes. Main-chart drawings are requested with -1.
            return _items.Where(item => IsInSubChart(item, subChartIndex)).ToList();
        }

        /// <summary>
        /// 读取绘图项的子图索引。
        /// </summary>
        /// <param name="item">目标绘图项。</param>
        /// <returns>主图返回 -1，子图返回 0/1/2 的结构化索引。</returns>
        public static int GetSubChartIndex(DrawingItem item)
        {
            // A missing attribute and text that is not an integer both fall back to -1. For
            // example, "2" yields 2 while "abc" yields -1, so a damaged tag places the line on the
            // main chart.
            if (item.ExtraAttributes.TryGetValue(SubChartIndexAttribute, out var value)
                && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
            {
                return index;
            }

            // 不含 SubChartIndex 属性 → 主图绘图
            return -1;
        }

        /// <summary>
        /// 写入绘图项的子图索引。
        /// </summary>
        /// <param name="item">目标绘图项。</param>
        /// <param name="subChartIndex">主图传 -1，子图传结构化索引。</param>
        public static void SetSubChartIndex(DrawingItem item, int subChartIndex)
        {
            // The value is written as invariant-culture text, so it round-trips through
            // GetSubChartIndex whatever the current culture is.
            item.ExtraAttributes[SubChartIndexAttribute] = subChartIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 判断绘图项是否属于指定子图索引。
        /// </summary>
        /// <param name="item">目标绘图项。</param>
        /// <param name="subChartIndex">目标子图索引。</param>
        public static bool IsInSubChart(DrawingItem item, int subChartIndex)
        {
            return GetSubChartIndex(item) == subChartIndex;
        }

        /// <summary>读取绘图项所属指标实例 ID；普通绘图返回空字符串。</summary>
        public static string GetDrawingIndicatorId(DrawingItem item)
        {
            // The stored value is normalized again on read, so a stored " Ind1 " reads back as
            // "Ind1".
            return item.ExtraAttributes.TryGetValue(DrawingIndicatorIdAttribute, out var value)
                ? NormalizeIndicatorId(value)
                : string.Empty;
        }

        /// <summary>写入绘图项所属指标实例 ID。</summary>
        public static void SetDrawingIndicatorId(DrawingItem item, string indicatorId)
        {
            item.ExtraAttributes[DrawingIndicatorIdAttribute] = NormalizeIndicatorId(indicatorId);
        }

        /// <summary>读取绘图项所属本地指标绘图层；普通绘图返回空字符串。</summary>
        public static string GetDrawingIndicatorKey(DrawingItem item)
        {
            // Keys are lower-cased both on write and on read, so "RSI" and "rsi" address the same
            // scope.
            return item.ExtraAttributes.TryGetValue(DrawingIndicatorKeyAttribute, out var value)
                ? NormalizeIndicatorKey(value)
                : string.Empty;
        }

        /// <summary>写入绘图项所属本地指标绘图层。</summary>
        public static void SetDrawingIndicatorKey(DrawingItem item, string indicatorKey)
        {
            item.ExtraAttributes[DrawingIndicatorKeyAttribute] = NormalizeIndicatorKey(indicatorKey);
        }

        /// <summary>判断绘图项是否属于指定本地指标绘图层。</summary>
        public static bool IsInIndicatorScope(DrawingItem item, string? indicatorId)
        {
            // Ids are trimmed and then compared ignoring case, whereas scope keys are stored
            // lower-cased and compared ordinally. A null or blank id matches only items whose
            // indicator id is empty.
            return string.Equals(
                GetDrawingIndicatorId(item),
                NormalizeIndicatorId(indicatorId),
                StringComparison.OrdinalIgnoreCase);
        }

        // ──────────────── 绘图工具操作 ────────────────

        /// <summary>
        /// 激活指定绘图工具。
        /// </summary>
        /// <param name="toolType">目标绘图工具类型；传 null 表示退出绘图模式。</param>
        public void ActivateTool(DrawingToolType? toolType)
        {
            // This only records the choice; nothing here validates the tool or touches existing
            // items.
            ActiveToolType = toolType;
        }

        /// <summary>
        /// 更新默认跨周期开关状态（仅影响绘图管理器默认值）。
        /// </summary>
        public void SetDefaultCrossPeriod(bool enabled)
        {
            DefaultIsCrossPeriod = enabled;
        }

        // ──────────────── 内存操作 ────────────────

        /// <summary>
        /// 添加一个绘图项到内存集合，并记录为可撤销操作。
        /// </summary>
        public void AddItem(DrawingItem item)
        {
            // ItemAdding fires before normalization and metadata filling, so handlers see the item
            // as the caller built it and can still change it.
            ItemAdding?.Invoke(item);

            // Period and scope are filled only where they are missing. An item that already
            // carries an indicator key therefore keeps it, even while another scope is active.
            DrawingLegacyAnchorRules.Normalize(item);
            FillPeriodMetadata(item);
            FillIndicatorScopeMetadata(item);
            _items.Add(item);
            // The undo entry holds the live item itself, so later in-place edits also change what
            // a redo would re-add.
            _undoStack.Push(new DrawingOperation
            {
                Type = DrawingOperationType.Add,
                After = item
            });
            // A new action invalidates the undone branch. Without this, redo could re-apply
            // operations on top of unrelated later changes.
            _redoStack.Clear();
            // Only the added item's scope is written, not every loaded scope.
            SaveScopes([GetDrawingIndicatorKey(item)]);
            // The mutation commit is raised after the save is queued and before ItemAdded, so
            // ItemAdded handlers run after mutation listeners have seen the new line.
            RaiseLocalMutation(DrawLineCloudMutationKind.Create, item);

            ItemAdded?.Invoke(item);
        }

        /// <summary>
        /// 从内存集合删除指定绘图项（如果存在），并记录为可撤销操作。
        /// </summary>
        public void RemoveItem(DrawingItem item)
        {
            // Matching is by reference first and then by Id. A copy with the same Id therefore
            // removes the stored instance, and that stored instance is what the event, the undo
            // entry and the commit receive.
            var index = IndexOf(item);
            if (index < 0)
            {
                // An item not found in the list is ignored without an event, an undo entry or a
                // save.
                return;
            }

            var removed = _items[index];
            ItemRemoving?.Invoke(removed);

            // The key is read from the removed item before RemoveAt, and the scope is then saved
            // without that line.
            var removedScopeKey = GetDrawingIndicatorKey(removed);
            _items.RemoveAt(index);
            _undoStack.Push(new DrawingOperation
            {
                Type = DrawingOperationType.Remove,
                Before = removed
            });
            _redoStack.Clear();
            SaveScopes([removedScopeKey]);
            RaiseLocalMutation(DrawLineCloudMutationKind.Delete, removed);
        }

        /// <summary>
        /// 清空当前周期绘图层中的所有非锁定图线，并保留已锁定图线。
        /// 清空后撤销/重做栈一并清空。
        /// </summary>
        public ClearAllResult ClearAll()
        {
            // An empty list yields (false, false), and a list where every line is locked yields
            // (false, true). Otherwise the unlocked lines are removed, and the second flag still
            // reports whether locked lines remain.
            if (_items.Count == 0)
            {
                return new ClearAllResult(false, false);
            }

            var hasLockedItems = _items.Any(item => item.IsLocked);
            var removedItems = _items.Where(item => !item.IsLocked).ToList();
            if (removedItems.Count == 0)
            {
                return new ClearAllResult(false, hasLockedItems);
            }

            // Keys are made distinct so that each affected scope is saved once, even when many
            // removed lines share it.
            var removedScopeKeys = removedItems
                .Select(GetDrawingIndicatorKey)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            foreach (var item in removedItems)
            {
                // ItemRemoving fires for each line right before its removal. List.Remove matches
                // by reference here, unlike IndexOf.
                ItemRemoving?.Invoke(item);
                _items.Remove(item);
            }
            // Clearing cannot be undone: both stacks are emptied, so earlier operations cannot
            // bring the removed objects back.
            _undoStack.Clear();
            _redoStack.Clear();
            SaveScopes(removedScopeKeys);
            // 清空为用户显式批量删除：每条被移除的图线都提交一次删除。
            RaiseLocalMutations(removedItems
                .Select(item => new DrawingLocalMutationCommit(
                    DrawLineCloudMutationKind.Delete,
                    CloneItem(item)))
                .ToArray());
            return new ClearAllResult(true, hasLockedItems);
        }

        /// <summary>
        /// 用修改后的图形替换原图形（按引用定位），并记录为可撤销操作。
        /// </summary>
        /// <param name="before">修改前快照或原引用。</param>
        /// <param name="after">修改后的图形对象。</param>
        public void ModifyItem(DrawingItem before, DrawingItem after)
        {
            // The slot is found through before and then filled with after. The undo entry later
            // restores before into whatever slot after occupies.
            var index = IndexOf(before);
            if (index < 0)
            {
                return;
            }

            DrawingLegacyAnchorRules.Normalize(after);
            // Metadata is also filled on the before snapshot, so undo restores an item carrying
            // the same period and scope tags as its replacement.
            FillPeriodMetadata(before);
            FillPeriodMetadata(after);
            FillIndicatorScopeMetadata(before);
            FillIndicatorScopeMetadata(after);

            _items[index] = after;
            _undoStack.Push(new DrawingOperation
            {
                Type = DrawingOperationType.Modify,
                Before = before,
                After = after
            });
            _redoStack.Clear();
            // Both scopes are saved because the edit may have moved the line from one indicator
            // scope to another.
            SaveScopes([
                GetDrawingIndicatorKey(before),
                GetDrawingIndicatorKey(after),
            ]);
            RaiseLocalMutation(DrawLineCloudMutationKind.Update, after);

            ItemModified?.Invoke(before, after);
        }

        /// <summary>
        /// 记录就地修改后的绘图项，避免直接修改对象导致撤销失效。
        /// </summary>
        public DrawingItem? RecordCurrentItemModified(DrawingItem before, DrawingItem current)
        {
            // The slot is found through current, which the caller has already edited in place.
            // before must therefore be a snapshot taken earlier, or undo would restore the edited
            // state.
            var index = IndexOf(current);
            if (index < 0)
            {
                return null;
            }

            // The slot receives a fresh clone, so the undo entry's After is a different object
            // from the one the caller keeps editing. Callers should continue working with the
            // returned replacement.
            var replacement = CloneItem(current);
            DrawingLegacyAnchorRules.Normalize(replacement);
            FillPeriodMetadata(before);
            FillPeriodMetadata(replacement);
            FillIndicatorScopeMetadata(before);
            FillIndicatorScopeMetadata(replacement);
            _items[index] = replacement;
            _undoStack.Push(new DrawingOperation
            {
                Type = DrawingOperationType.Modify,
                Before = before,
                After = replacement
            });
            _redoStack.Clear();
            SaveScopes([
                GetDrawingIndicatorKey(before),
                GetDrawingIndicatorKey(replacement),
            ]);
            RaiseLocalMutation(DrawLineCloudMutationKind.Update, replacement);

            ItemModified?.Invoke(before, replacement);
            // A null return means current was not in the list and nothing was recorded.
            return replacement;
        }

        /// <summary>
        /// 控制已有绘图是否显示。
        /// </summary>
        /// <param name="visible">是否显示已有绘图。</param>
        public void SetDrawingsVisible(bool visible)
        {
            DrawingsVisible = visible;
        }

        /// <summary>
        /// 切换图形锁定状态（图层绘图线右键"锁定/解锁"操作入口）。
        /// </summary>
        /// <param name="item">目标绘图项。</param>
        public void ToggleLock(DrawingItem item)
        {
            // The lock flag is toggled in place with no undo entry; only a save and an update
            // commit follow.
            item.IsLocked = !item.IsLocked;
            CommitItemModified(item);
        }

        /// <summary>
        /// Persists an in-place edit without an undo entry. It normalizes the stored instance,
        /// saves that instance's scope and raises one update.
        /// </summary>
        internal void CommitItemModified(DrawingItem item)
        {
            var index = IndexOf(item);
            if (index < 0)
            {
                return;
            }

            // Uses the stored instance, which may be a different object from item when only the Id
            // matched.
            var persisted = _items[index];
            DrawingLegacyAnchorRules.Normalize(persisted);
            FillPeriodMetadata(persisted);
            FillIndicatorScopeMetadata(persisted);
            SaveScopes([GetDrawingIndicatorKey(persisted)]);
            RaiseLocalMutation(DrawLineCloudMutationKind.Update, persisted);
        }

        /// <summary>
        /// Call this after an item's cross-period flag may have changed in place;
        /// previousIsCrossPeriod is the value the flag had before the edit.
        /// </summary>
        internal void CommitItemCrossPeriodChanged(DrawingItem item, bool previousIsCrossPeriod)
        {
            var index = IndexOf(item);
            if (index < 0)
            {
                return;
            }

            var current = _items[index];
            DrawingLegacyAnchorRules.Normalize(current);
            FillPeriodMetadata(current);
            FillIndicatorScopeMetadata(current);
            // When the flag did not actually change, this behaves like CommitItemModified.
            if (current.IsCrossPeriod == previousIsCrossPeriod)
            {
                SaveScopes([GetDrawingIndicatorKey(current)]);
                RaiseLocalMutation(DrawLineCloudMutationKind.Update, current);
                return;
            }

            // 跨周期状态切换后原线按删除提交，当前线以新身份重新创建。
            var deletedPrevious = CloneItem(current);
            // The delete commit is a clone that keeps the old Id and cloud id together with the
            // previous flag, so listeners can address the line as it was stored.
            deletedPrevious.IsCrossPeriod = previousIsCrossPeriod;
            // A new 32-character hex Id and a cleared cloud id give the flipped line a new
            // identity. For example, a line switched from false to true yields a Delete for the
            // old identity followed by a Create for the new one.
            current.Id = Guid.NewGuid().ToString("N");
            current.CloudLineId = default;
            // No undo entry is pushed for a cross-period switch.
            SaveScopes([GetDrawingIndicatorKey(current)]);
            RaiseLocalMutations(
            [
                new DrawingLocalMutationCommit(
                    DrawLineCloudMutationKind.Delete,
                    deletedPrevious),
                new DrawingLocalMutationCommit(
                    DrawLineCloudMutationKind.Create,
                    CloneItem(current))
            ]);
        }

        /// <summary>
        /// 将编辑后的图形（样式、多线、双点配置、锁定、跨周期、延长线、名称、关键点与扩展属性）
        /// 应用到集合中对应的已存在绘图项上；目标项独有的扩展属性保留。
        /// 勾选应用到新线条时同时保存为该工具的默认样式。
        /// </summary>
        public void ApplyStyleFrom(DrawingItem source, bool applyToNewLines = true)
        {
            // Keeps the extra attributes that only the target has and overwrites overlapping ones
            // with the source's values. Neither this path nor the live preview saves, pushes an
            // undo entry or raises a mutation.
            var target = CopyEditedStateToCurrentItem(source, preserveTargetOnlyAttributes: true);
            if (target is null)
            {
                return;
            }

            // 勾选【应用到新线条】仅保存样式默认值，不应控制当前已绘图形是否应用样式。
            DrawingLegacyDefaults.SetApplyToNewLines(target.ToolType, applyToNewLines);

            // Only a set flag stores the edited line as that tool's default. The flag itself was
            // recorded for the tool type in either case.
            if (applyToNewLines)
            {
                DrawingLegacyDefaults.SaveDefault(target);
            }
        }

        internal void ApplyLivePreviewFrom(DrawingItem source)
        {
            // The preview replaces the target's attributes with the source's, dropping any
            // attributes that only the target has.
            CopyEditedStateToCurrentItem(source, preserveTargetOnlyAttributes: false);
        }

        private DrawingItem? CopyEditedStateToCurrentItem(DrawingItem source, bool preserveTargetOnlyAttributes)
        {
            // The source is usually an edited copy and is matched to the stored line by reference
            // or by Id.
            var index = IndexOf(source);
            if (index < 0)
            {
                return null;
            }

            var target = _items[index];
            // When the caller edited the stored instance directly there is nothing to copy, and
            // metadata filling is skipped as well.
            if (ReferenceEquals(target, source))
            {
                return target;
            }

            // Style and configuration objects are cloned, so the stored line shares no mutable
            // objects with the editor's copy.
            target.Style = CloneStyle(source.Style);
            target.MultiLines = CloneMultiLines(source.MultiLines);
            target.TwoConfig = CloneTwoConfig(source.TwoConfig);
            target.IsLocked = source.IsLocked;
            target.IsCrossPeriod = source.IsCrossPeriod;
            target.ExtendLine = source.ExtendLine;
            target.LineName = source.LineName;
            // The points are copied into a list before Clear, so they survive even if source and
            // target share one key-point list.
            var sourceKeyPoints = source.KeyPoints.Select(CloneAnchor).ToList();
            target.KeyPoints.Clear();
            foreach (var point in sourceKeyPoints)
            {
                target.KeyPoints.Add(point);
            }

            // For example, a target with {A=1, B=2} and a source with {B=3, C=4} give {A=1, B=3,
            // C=4} when preserving, and {B=3, C=4} for the live preview.
            var mergedAttributes = preserveTargetOnlyAttributes
                ? new Dictionary<string, string>(target.ExtraAttributes)
                : [];
            foreach (var attribute in source.ExtraAttributes)
            {
                mergedAttributes[attribute.Key] = attribute.Value;
            }

            // The existing dictionary is cleared and refilled rather than replaced, so it keeps
            // its identity.
            target.ExtraAttributes.Clear();
            foreach (var attribute in mergedAttributes)
            {
                target.ExtraAttributes[attribute.Key] = attribute.Value;
            }

            // Period and scope tags are refilled if the copied attributes lacked them.
            FillPeriodMetadata(target);
            FillIndicatorScopeMetadata(target);
            return target;
        }

        /// <summary>
        /// 撤销上一次操作。
        /// </summary>
        public void Undo()
        {
            // With an empty undo stack, Undo does nothing, and no save or mutation follows.
            if (_undoStack.Count == 0)
            {
                return;
            }

            // The entry is popped and reverted, then moved to the redo stack. The scopes of both
            // Before and After are saved, and the reverted state is committed.
            var op = _undoStack.Pop();
            // If the referenced item is no longer found, the reversal changes nothing. The entry
            // still moves to the redo stack, and the save and commit still happen.
            ApplyReverse(op);
            _redoStack.Push(op);
            SaveOperationScopes(op);
            RaiseUndoRedoMutation(op, isUndo: true);
        }

        /// <summary>
        /// 重做上一次被撤销的操作。
        /// </summary>
        public void Redo()
        {
            if (_redoStack.Count == 0)
            {
                return;
            }

            // This mirrors Undo: the operation is applied forward and returned to the undo stack.
            var op = _redoStack.Pop();
            ApplyForward(op);
            _undoStack.Push(op);
            SaveOperationScopes(op);
            RaiseUndoRedoMutation(op, isUndo: false);
        }

        /// <summary>
        /// 切换证券/周期，持久化旧数据并加载新数据。
        /// </summary>
        public void SetCurrentSecurity(Security security, Period period)
        {
            // The empty key selects ordinary drawings only.
            SetCurrentSecurity(security, period, indicatorKey: string.Empty);
        }

        /// <summary>
        /// 切换证券/周期并加载普通绘图及指定指标层绘图。
        /// </summary>
        public void SetCurrentSecurity(Security security, Period period, string? indicatorKey)
        {
            // Saves under the previous security, period and account before any of them change. On
            // first use Save returns early, because nothing is set yet.
            Save();
            _currentAccountScope = CurrentUserStorageIdentity.Require("DrawingToolManager");
            _store.SetAccountScope(_currentAccountScope);
            _currentSecurity = security;
            _currentPeriod = period;
            // The adjustment state is captured once here. Candle mapping is later refused whenever
            // the provider reports a different adjustment state.
            _currentRightStatus = ResolveCurrentRightStatus();
            // The id is reset while the key comes from the caller, so newly loaded lines are
            // stamped with this key and an empty id.
            _currentIndicatorId = string.Empty;
            _currentIndicatorKey = NormalizeIndicatorKey(indicatorKey);
            // Load discards all in-memory drawings and both stacks.
            Load();
        }

        /// <summary>
        /// 从文件加载当前证券+周期的绘图数据。
        /// </summary>
        public void Load()
        {
            // Without a security and a period, the current list is left untouched.
            if (_currentSecurity is null || _currentPeriod is null)
            {
                return;
            }

            _items.Clear();
            _undoStack.Clear();
            _redoStack.Clear();
            // Forgetting the loaded keys forces every other indicator scope to be reloaded lazily
            // through EnsureIndicatorScopeLoaded.
            _loadedIndicatorKeys.Clear();
            LoadIndicatorScope(_currentIndicatorId, _currentIndicatorKey);
        }

        internal void EnsureCurrentAccountScope()
        {
            // The identity is compared ordinally; an unchanged identity returns without touching
            // memory or storage.
            var scope = CurrentUserStorageIdentity.Require("DrawingToolManager");
            if (string.Equals(_currentAccountScope, scope, StringComparison.Ordinal))
            {
                return;
            }

            // Pending edits are written under the old account before the store switches scope. The
            // new account's drawings then replace the list.
            Save();
            _currentAccountScope = scope;
            _store.SetAccountScope(scope);
            Load();
        }

        /// <summary>
        /// 惰性加载指定本地指标绘图层。已加载层的图形不会被重复读取。
        /// </summary>
        public void EnsureIndicatorScopeLoaded(string? indicatorId, string? indicatorKey)
        {
            var normalizedIndicatorId = NormalizeIndicatorId(indicatorId);
            var normalizedIndicatorKey = NormalizeIndicatorKey(indicatorKey);
            // Keys are compared after normalization, so "RSI" and " rsi " count as one loaded
            // scope. The id plays no part in this check.
            if (_loadedIndicatorKeys.Contains(normalizedIndicatorKey))
            {
                return;
            }

            LoadIndicatorScope(normalizedIndicatorId, normalizedIndicatorKey);
        }

        /// <summary>记录当前正在交互/编辑的本地指标绘图层，旧数据校验会继承它。</summary>
        public void SetActiveIndicatorScope(string? indicatorId, string? indicatorKey)
        {
            // Only records the values used to tag items that lack scope attributes; nothing is
            // loaded here.
            _currentIndicatorId = NormalizeIndicatorId(indicatorId);
            _currentIndicatorKey = NormalizeIndicatorKey(indicatorKey);
        }

        private void LoadIndicatorScope(string indicatorId, string indicatorKey)
        {
            // Returns before the key is marked as loaded, so a later call retries the load.
            if (_currentSecurity is null || _currentPeriod is null)
            {
                return;
            }

            foreach (var lineData in _store.Load(_currentSecurity, _currentPeriod, indicatorKey))
            {
                DrawingItem item;
                try
                {
                    // Records whose conversion throws InvalidDataException are skipped, and the
                    // rest of the scope still loads. Other exceptions propagate.
                    item = DrawLineLegacyNodeAdapter.ToDrawingItem(lineData);
                }
                catch (InvalidDataException)
                {
                    continue;
                }

                DrawingLegacyAnchorRules.Normalize(item);
                FillPeriodMetadata(item);
                TryHydrateProtocolAnchors(item);
                // The loading scope overrides whatever scope tags the stored record carried.
                SetDrawingIndicatorId(item, indicatorId);
                SetDrawingIndicatorKey(item, indicatorKey);
                // A line already in memory with the same Id is skipped, so reloading or
                // overlapping scopes do not add duplicates.
                if (IndexOf(item) < 0)
                {
                    _items.Add(item);
                }
            }

            // The key is marked as loaded even when the store returned nothing, so an empty scope
            // is not read again.
            _loadedIndicatorKeys.Add(indicatorKey);
        }

        /// <summary>
        /// 将当前内存中的绘图数据持久化到文件。
        /// </summary>
        public void Save()
        {
            if (_currentSecurity is null || _currentPeriod is null)
            {
                return;
            }

            // Every item is normalized first, including tool types that SaveScopes will not write.
            foreach (var item in _items)
            {
                DrawingLegacyAnchorRules.Normalize(item);
                FillPeriodMetadata(item);
                FillIndicatorScopeMetadata(item);
            }

            // The set is the union of loaded keys and item keys. A loaded scope whose lines were
            // all removed therefore still gets a save with an empty snapshot.
            var scopes = new HashSet<string>(_loadedIndicatorKeys, StringComparer.Ordinal);
            foreach (var item in _items)
            {
                scopes.Add(GetDrawingIndicatorKey(item));
            }

            // 显式保存批量落盘所有已加载层，避免后续操作丢失先前修改。
            SaveScopes(scopes);
        }

        private void SaveScopes(IEnumerable<string> scopes)
        {
            if (_currentSecurity is null || _currentPeriod is null)
            {
                return;
            }

            // Duplicate keys collapse, so each scope is queued once. An empty sequence queues
            // nothing but is still timed.
            var normalizedScopes = scopes.Distinct(StringComparer.Ordinal).ToArray();
            var linesToSave = 0;
            var startedAt = Stopwatch.GetTimestamp();
            foreach (var scope in normalizedScopes)
            {
                // Lines whose tool type DrawLineCloudProtocol.IsSupportedLineType rejects never
                // reach the store.
                var scopeItems = _items
                    .Where(item => DrawLineCloudProtocol.IsSupportedLineType(item.ToolType)
                        && string.Equals(GetDrawingIndicatorKey(item), scope, StringComparison.Ordinal))
                    .ToArray();
                linesToSave += scopeItems.Length;
                foreach (var item in scopeItems)
                {
                    DrawingLegacyAnchorRules.Normalize(item);
                    FillPeriodMetadata(item);
                    FillIndicatorScopeMetadata(item);
                    // Anchors are prepared on the live items before the snapshot is cloned, so the
                    // prepared values also remain in memory.
                    PrepareProtocolAnchorsForPersistence(item);
                }

                // Cloning decouples the queued data from later edits to the live items.
                var snapshot = scopeItems
                    .Select(CloneItem)
                    .ToArray();
                _store.QueueSave(_currentSecurity, _currentPeriod, snapshot, scope);
            }

            // The timing covers only preparing, cloning and queuing the snapshots, not any work
            // the store does afterwards.
            var captureMilliseconds = (long)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
            if (captureMilliseconds >= SlowPersistenceSnapshotThresholdMilliseconds)
            {
                LogHelper.Quote.LogWarn(
                    $"[DrawLineSync][SlowLocalSaveCapture] scopes={normalizedScopes.Length}, lines={linesToSave}, elapsedMs={captureMilliseconds}");
            }
        }

        /// <summary>
        /// 等待后台正式保存队列落盘；远程快照恢复前用来保留刚确认的本地草稿。
        /// </summary>
        internal void FlushPendingPersistence()
        {
            _store.FlushPendingSaves();
        }

        internal Task FlushPendingPersistenceAsync()
        {
            return _store.FlushPendingSavesAsync();
        }

        /// <summary>
        /// Returns the default result without calling the store when no security or period is set.
        /// </summary>
        internal Task<ClearStoredDrawingScopesResult> ClearStoredScopesAsync()
        {
            if (_currentSecurity is null || _currentPeriod is null)
            {
                return Task.FromResult(default(ClearStoredDrawingScopesResult));
            }

            return _store.QueueClearAllScopes(_currentSecurity, _currentPeriod);
        }

        /// <summary>
        /// The out values come from the manager's own fields, not from the data provider.
        /// </summary>
        internal bool TryGetCurrentScope(out Security? security, out Period? period)
        {
            security = _currentSecurity;
            period = _currentPeriod;
            return security is not null && period is not null;
        }

        /// <summary>
        /// Merges one scope of a remote snapshot into the list. A full snapshot replaces the
        /// scope's cloud-backed lines, while a delta applies deletions and identity updates. The
        /// result reports whether the view changed, only storage changed, or nothing changed.
        /// </summary>
        internal CloudSnapshotApplyResult ApplyCloudSnapshot(
            string? indicatorId,
            string? indicatorKey,
            bool isCrossPeriod,
            IReadOnlyList<DrawingItem> remoteItems,
            IReadOnlySet<string> deletedLocalIds,
            IReadOnlySet<string> pendingLocalIds,
            bool isFullSnapshot,
            Action? beforeApply = null)
        {
            var normalizedIndicatorId = NormalizeIndicatorId(indicatorId);
            var normalizedIndicatorKey = NormalizeIndicatorKey(indicatorKey);
            // Targets are items with the snapshot's cross-period flag and indicator id. The key is
            // not compared, so the id alone decides membership.
            bool IsTarget(DrawingItem item) => item.IsCrossPeriod == isCrossPeriod
                && IsInIndicatorScope(item, normalizedIndicatorId);

            // Remote lines are stamped before any comparison, so they count as targets and carry
            // this scope when saved.
            foreach (var item in remoteItems)
            {
                item.IsCrossPeriod = isCrossPeriod;
                TryHydrateProtocolAnchors(item);
                SetDrawingIndicatorId(item, normalizedIndicatorId);
                SetDrawingIndicatorKey(item, normalizedIndicatorKey);
            }

            // This loop is diagnostic only. A full-snapshot line that matches a local line with
            // the other cross-period flag is logged with a hashed identifier, and the list is not
            // changed here.
            if (isFullSnapshot)
            {
                foreach (var remoteItem in remoteItems)
                {
                    var current = _items.FirstOrDefault(item =>
                        string.Equals(item.Id, remoteItem.Id, StringComparison.Ordinal)
                        || (item.CloudLineId.HasValue
                            && item.CloudLineId == remoteItem.CloudLineId));
                    if (current is null || current.IsCrossPeriod == remoteItem.IsCrossPeriod)
                    {
                        continue;
                    }

                    // The logged action is "ignored" when either identity has a pending local
                    // write, and "replace" otherwise.
                    var hasPendingIdentity = pendingLocalIds.Contains(remoteItem.Id)
                        || pendingLocalIds.Contains(current.Id);
                    LogHelper.Quote.LogInfo(
                        $"[DrawLineSync][CrossPeriodSnapshotConflict] line={CreateDiagnosticHash(current.CloudLineId?.ToString(CultureInfo.InvariantCulture) ?? current.Id)}, current={current.IsCrossPeriod}, incoming={remoteItem.IsCrossPeriod}, pending={hasPendingIdentity}, action={(hasPendingIdentity ? "ignored" : "replace")}");
                }
            }

            // A delta carrying only deletions, none of which hit a local target, needs no work
            // beyond marking the scope as loaded.
            if (!isFullSnapshot && remoteItems.Count == 0 && deletedLocalIds.Count > 0
                && !_items.Any(item => IsTarget(item) && deletedLocalIds.Contains(item.Id)))
            {
                _loadedIndicatorKeys.Add(normalizedIndicatorKey);
                return CloudSnapshotApplyResult.Unchanged;
            }

            // A full snapshot that matches the non-pending cloud-backed targets changes nothing,
            // and the undo and redo stacks are kept.
            if (isFullSnapshot && IsFullSnapshotSemanticallyUnchanged(
                    IsTarget,
                    remoteItems,
                    pendingLocalIds))
            {
                _loadedIndicatorKeys.Add(normalizedIndicatorKey);
                return CloudSnapshotApplyResult.Unchanged;
            }

            var hasRemoteDelete = !isFullSnapshot
                && deletedLocalIds.Count > 0
                && _items.Any(item => IsTarget(item) && deletedLocalIds.Contains(item.Id));
            // A full snapshot or a real deletion always counts as a visual change; appended lines
            // set this flag later.
            var visualChanged = isFullSnapshot || hasRemoteDelete;
            var persistenceChanged = false;
            // The order is: beforeApply runs, then targets are removed, then remote lines are
            // merged. A call that has neither a full snapshot nor a matching deletion skips
            // beforeApply.
            if ((isFullSnapshot || hasRemoteDelete) && beforeApply is not null)
            {
                // 必须在当前目标集合被替换/删除之前抓取待写队列快照；之后传入的
                // pendingLocalIds 只作为“本地写先于远端鉴权赢得并发”的判据。
                beforeApply();
            }
            if (isFullSnapshot)
            {
                // A full snapshot drops every target that has a cloud id and no pending write.
                // Targets without a cloud id survive this step.
                _items.RemoveAll(item => IsTarget(item)
                    && item.CloudLineId.HasValue
                    && !pendingLocalIds.Contains(item.Id));
            }
            else if (deletedLocalIds.Count > 0)
            {
                // A delta removes only targets whose Id is in the deleted set.
                _items.RemoveAll(item => IsTarget(item) && deletedLocalIds.Contains(item.Id));
            }

            foreach (var remoteItem in remoteItems)
            {
                // 远端快照可能在用户继续编辑本地草稿时返回；最后应用的用户意图必须
                // 覆盖旧快照里的同一条线，否则撤消/继续编辑会被远端回包回退。
                if (pendingLocalIds.Contains(remoteItem.Id))
                {
                    continue;
                }

                // Matching is by local Id or by cloud id, so a line created locally and later
                // assigned a cloud id is found either way.
                var index = _items.FindIndex(item =>
                    string.Equals(item.Id, remoteItem.Id, StringComparison.Ordinal)
                    || (item.CloudLineId.HasValue && item.CloudLineId == remoteItem.CloudLineId));
                if (index >= 0)
                {
                    // In a delta, a match only rewrites the local line's identity to the
                    // cloud-backed form; its geometry and style are kept.
                    if (!isFullSnapshot)
                    {
                        var local = _items[index];
                        var expectedCloudId = DrawLineCloudProtocol.CreateCloudBackedLocalId(remoteItem.CloudLineId!.Value);
                        // A line already in cloud-backed form needs no change.
                        if (string.Equals(local.Id, expectedCloudId, StringComparison.Ordinal)
                            && local.CloudLineId == remoteItem.CloudLineId)
                        {
                            continue;
                        }
                        local.Id = expectedCloudId;
                        local.CloudLineId = remoteItem.CloudLineId;
                        // The identity changed, so the scope must be saved, even though the
                        // drawing looks the same.
                        persistenceChanged = true;
                    }
                    else if (!pendingLocalIds.Contains(_items[index].Id))
                    {
                        // In a full snapshot, a match that survived removal is replaced by the
                        // remote line. Examples are a line without a cloud id that shares the Id,
                        // or a line outside the target. Selection and hover state are carried
                        // over.
                        remoteItem.IsSelected = _items[index].IsSelected;
                        remoteItem.HoveredAnchorIndex = _items[index].HoveredAnchorIndex;
                        _items[index] = remoteItem;
                    }
                }
                else
                {
                    // Remote lines with no local match are appended.
                    _items.Add(remoteItem);
                    visualChanged = true;
                }
            }

            // The scope counts as loaded, so EnsureIndicatorScopeLoaded will not read stored lines
            // over the merged result.
            _loadedIndicatorKeys.Add(normalizedIndicatorKey);
            if (isFullSnapshot)
            {
                // 远端快照已成为新基线；若用户之后失败的本地保存回滚，长期栈不能继续指向
                // 被远端替换掉的对象引用。
                _undoStack.Clear();
                _redoStack.Clear();
            }

            // A delta whose lines all matched existing cloud-backed identities, with no deletions,
            // returns Unchanged without saving.
            if (!visualChanged && !persistenceChanged)
            {
                return CloudSnapshotApplyResult.Unchanged;
            }

            // Only this snapshot's scope is saved.
            SaveScopes([normalizedIndicatorKey]);
            return visualChanged
                ? CloudSnapshotApplyResult.VisualChanged
                : CloudSnapshotApplyResult.PersistenceOnly;
        }

        /// <summary>
        /// Decides whether applying a full snapshot would leave the non-pending cloud-backed
        /// targets exactly as they are.
        /// </summary>
        private bool IsFullSnapshotSemanticallyUnchanged(
            Func<DrawingItem, bool> isTarget,
            IReadOnlyList<DrawingItem> remoteItems,
            IReadOnlySet<string> pendingLocalIds)
        {
            // The local side is the set of non-pending cloud-backed targets, which is exactly what
            // the full-snapshot removal would drop.
            var localTargets = _items
                .Where(item => isTarget(item)
                    && item.CloudLineId.HasValue
                    && !pendingLocalIds.Contains(item.Id))
                .ToArray();
            var comparableRemoteItems = remoteItems
                .Where(item => !pendingLocalIds.Contains(item.Id))
                .ToArray();
            // Different counts mean a change; for example, three local lines against two remote
            // lines.
            if (localTargets.Length != comparableRemoteItems.Length)
            {
                return false;
            }

            var remainingLocalItems = new Dictionary<string, DrawingItem>(StringComparer.Ordinal);
            foreach (var local in localTargets)
            {
                // Two local lines that share one identity cannot be paired one-to-one, so the
                // snapshot is treated as changed.
                if (!remainingLocalItems.TryAdd(GetCloudSnapshotIdentity(local), local))
                {
                    return false;
                }
            }

            foreach (var remote in comparableRemoteItems)
            {
                // Each remote line must consume a distinct local line with the same identity and
                // the same persistent semantics. For example, locals cloud:5 and cloud:7 against
                // remotes cloud:5 and cloud:8 fail on cloud:8.
                if (!remainingLocalItems.Remove(GetCloudSnapshotIdentity(remote), out var local)
                    || !DrawLineLegacyNodeAdapter.HasSamePersistentSemantics(local, remote))
                {
                    return false;
                }
            }

            // With equal counts and every remote line consuming one local line, the dictionary
            // ends empty; this check is the final guard.
            return remainingLocalItems.Count == 0;
        }

        private static string GetCloudSnapshotIdentity(DrawingItem item)
        {
            // The prefixes keep a cloud id of 5 ("cloud:5") apart from a local Id that happens to
            // be "5" ("local:5").
            return item.CloudLineId.HasValue
                ? "cloud:" + item.CloudLineId.Value.ToString(CultureInfo.InvariantCulture)
                : "local:" + item.Id;
        }

        private static string CreateDiagnosticHash(string value)
        {
            // Logs carry the first 6 bytes of the SHA-256 hash of the UTF-8 text, as 12 uppercase
            // hex characters, instead of the raw identifier.
            var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
            return Convert.ToHexString(bytes.AsSpan(0, 6));
        }

        private void FillPeriodMetadata(DrawingItem item)
        {
            // Without a current period, nothing is filled.
            if (_currentPeriod is null)
            {
                return;
            }

            var currentLegacyPeriod = DrawLineXmlStore.GetLegacyPeriodId(_currentPeriod);
            // For example, an empty SourcePeriod with Period "P" becomes "P". When both are empty,
            // both take the current legacy period id. A SourcePeriod that is already set is never
            // overwritten.
            if (string.IsNullOrWhiteSpace(item.SourcePeriod))
            {
                item.SourcePeriod = string.IsNullOrWhiteSpace(item.Period) ? currentLegacyPeriod : item.Period;
            }

            if (string.IsNullOrWhiteSpace(item.Period))
            {
                item.Period = item.SourcePeriod;
            }
        }

        private void FillIndicatorScopeMetadata(DrawingItem item)
        {
            // Only missing attributes are filled; a present but empty value is kept.
            if (!item.ExtraAttributes.ContainsKey(DrawingIndicatorIdAttribute))
            {
                SetDrawingIndicatorId(item, _currentIndicatorId);
            }

            if (!item.ExtraAttributes.ContainsKey(DrawingIndicatorKeyAttribute))
            {
                SetDrawingIndicatorKey(item, _currentIndicatorKey);
            }
        }

        internal bool TryHydrateProtocolAnchors(DrawingItem item)
        {
            // Candle mapping takes precedence, and trend mapping is tried only when the candle
            // context is unavailable. A false result means neither mapping reported success.
            if (TryGetCurrentCandleProtocolContext(out var candleProvider, out var rightStatus))
            {
                return DrawingProtocolAnchorMapper.TryHydrateForRuntime(
                    item,
                    candleProvider,
                    rightStatus);
            }

            return TryGetCurrentTrendProtocolContext(out var trendProvider, out var viewContext)
                   && DrawingProtocolAnchorMapper.TryHydrateTrendForRuntime(item, viewContext);
        }

        /// <summary>
        /// Runs on live items right before their snapshot is cloned for the store.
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

            // Free-hand path encoding runs even when neither anchor context is available.
            PrepareGraffitiPathForPersistence(item);
        }

        private void PrepareGraffitiPathForPersistence(DrawingItem item)
        {
            // Only free-hand drawings that have a view context are encoded.
            if (item.ToolType != DrawingToolType.FreeHand ||
                _viewContextAccessor?.Invoke() is not { } viewContext)
            {
                return;
            }

            // Lines without an indicator id are treated as main-chart drawings.
            var isCandlePanel = string.IsNullOrEmpty(GetDrawingIndicatorId(item));
            var panelScale = 1d;
            // Indicator panels and non-candle providers keep a scale of 1.
            if (isCandlePanel && _dataProviderAccessor?.Invoke() is ICandleDataProvider)
            {
                // K线的逻辑几何以主图与底部坐标区高度之比为基准；高度无效时不写协议，避免编造比例 1。
                var mainHeight = viewContext.MainPlotArea.Height;
                var bottomHeight = viewContext.BottomAxisArea.Height;
                if (!double.IsFinite(mainHeight)
                    || !double.IsFinite(bottomHeight)
                    || mainHeight <= 0
                    || bottomHeight <= 0)
                {
                    return;
                }

                // For example, a main area 400 high and a bottom axis 40 high give a scale of 10.
                panelScale = mainHeight / bottomHeight;
            }

            var isPriceAxisInverted = false;
            // For example, YToPrice(0)=10 and YToPrice(height)=20 mean the top shows the lower
            // price, so the axis counts as inverted. Non-finite prices leave the flag false.
            if (isCandlePanel && viewContext.MainPlotArea.Height > 0)
            {
                // Avalonia 坐标的 Y 向下增长，价格轴自身的反转状态无法从中导出；
                // 需要单独读取 price→Y 映射，顶部更低才表示该坐标系已反转。
                var topPrice = viewContext.YToPrice(0);
                var bottomPrice = viewContext.YToPrice(viewContext.MainPlotArea.Height);
                isPriceAxisInverted = double.IsFinite(topPrice)
                    && double.IsFinite(bottomPrice)
                    && topPrice < bottomPrice;
            }

            GraffitiPathProtocolCodec.PrepareForPersistence(item, panelScale, isPriceAxisInverted);
        }

        private bool TryGetCurrentCandleProtocolContext(
            out ICandleDataProvider candleProvider,
            out RightStatus rightStatus)
        {
            var accessedProvider = _dataProviderAccessor?.Invoke();
            // The right status is set even when the method returns false; a provider without
            // adjustment support reports None.
            rightStatus = accessedProvider is ICandleAdjustmentDataProvider adjustmentProvider
                ? adjustmentProvider.CurrentRightStatus
                : RightStatus.None;
            var currentSecurity = accessedProvider?.CurrentSecurity;
            var currentPeriod = accessedProvider?.CurrentPeriod;
            // The provider must be a candle provider showing the same security and period the
            // manager holds, with the adjustment state captured at SetCurrentSecurity. Any
            // mismatch, such as the provider already showing another period, returns false.
            if (accessedProvider is not ICandleDataProvider candleSource ||
                _currentSecurity is null ||
                _currentPeriod is null ||
                currentSecurity is null ||
                currentPeriod is null ||
                !Security.Equals(_currentSecurity, currentSecurity) ||
                !_currentPeriod.Equals(currentPeriod) ||
                rightStatus != _currentRightStatus)
            {
                // The out values are null on failure, so callers must check the return value
                // before using them.
                candleProvider = null!;
                return false;
            }

            candleProvider = candleSource;
            return true;
        }

        private bool TryGetCurrentTrendProtocolContext(
            out ITrendDataProvider trendProvider,
            out IChartViewContext viewContext)
        {
            var accessedProvider = _dataProviderAccessor?.Invoke();
            var accessedViewContext = _viewContextAccessor?.Invoke();
            var currentSecurity = accessedProvider?.CurrentSecurity;
            var currentPeriod = accessedProvider?.CurrentPeriod;
            // Applies the same checks as the candle context, without the adjustment state, and
            // additionally requires a view context.
            if (accessedProvider is not ITrendDataProvider trendSource ||
                accessedViewContext is null ||
                _currentSecurity is null ||
                _currentPeriod is null ||
                currentSecurity is null ||
                currentPeriod is null ||
                !Security.Equals(_currentSecurity, currentSecurity) ||
                !_currentPeriod.Equals(currentPeriod))
            {
                trendProvider = null!;
                viewContext = null!;
                return false;
            }

            trendProvider = trendSource;
            viewContext = accessedViewContext;
            return true;
        }

        private RightStatus ResolveCurrentRightStatus()
        {
            // Reports None when no provider is available or the provider does not support
            // adjustment.
            return _dataProviderAccessor?.Invoke() is ICandleAdjustmentDataProvider adjustmentProvider
                ? adjustmentProvider.CurrentRightStatus
                : RightStatus.None;
        }

        private static string NormalizeIndicatorKey(string? indicatorKey)
        {
            // For example, "  RSI " becomes "rsi", while null or whitespace becomes the empty key
            // of ordinary drawings.
            return string.IsNullOrWhiteSpace(indicatorKey)
                ? string.Empty
                : indicatorKey.Trim().ToLowerInvariant();
        }

        private static string NormalizeIndicatorId(string? indicatorId)
        {
            // Trims but keeps case; for example, " Ind1 " becomes "Ind1".
            return string.IsNullOrWhiteSpace(indicatorId) ? string.Empty : indicatorId.Trim();
        }

        private void SaveOperationScopes(DrawingOperation operation)
        {
            // Add and Remove operations have one null side. A Modify saves both scopes when they
            // differ.
            var scopes = new[] { operation.Before, operation.After }
                .Where(item => item is not null)
                .Select(item => GetDrawingIndicatorKey(item!))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            SaveScopes(scopes);
        }

        private void ApplyReverse(DrawingOperation op)
        {
            switch (op.Type)
            {
                case DrawingOperationType.Add:
                    if (op.After is not null)
                    {
                        // Undoing an add removes the item if it is still found; otherwise nothing
                        // happens.
                        var index = IndexOf(op.After);
                        if (index >= 0)
                        {
                            _items.RemoveAt(index);
                            return;
                        }
                    }
                    break;
                case DrawingOperationType.Remove:
                    if (op.Before is not null)
                    {
                        // Undoing a removal appends the item at the end of the list rather than at
                        // its old position.
                        _items.Add(op.Before);
                        return;
                    }
                    break;
                case DrawingOperationType.Modify:
                    // The Before item takes the slot where After is found.
                    var modifyIndex = op.After is null ? -1 : IndexOf(op.After);
                    if (modifyIndex >= 0 && op.Before is not null)
                    {
                        _items[modifyIndex] = op.Before;
                    }
                    break;
            }
        }

        private void ApplyForward(DrawingOperation op)
        {
            switch (op.Type)
            {
                case DrawingOperationType.Add:
                    if (op.After is not null)
                    {
                        // Redoing an add appends the item again.
                        _items.Add(op.After);
                        return;
                    }
                    break;
                case DrawingOperationType.Remove:
                    if (op.Before is not null)
                    {
                        var index = IndexOf(op.Before);
                        if (index >= 0)
                        {
                            _items.RemoveAt(index);
                            return;
                        }
                    }
                    break;
                case DrawingOperationType.Modify:
                    // Redo finds Before, which undo put back, and swaps After into its slot.
                    var modifyIndex = op.Before is null ? -1 : IndexOf(op.Before);
                    if (modifyIndex >= 0 && op.After is not null)
                    {
                        _items[modifyIndex] = op.After;
                    }
                    break;
            }
        }

        private void RaiseUndoRedoMutation(DrawingOperation operation, bool isUndo)
        {
            switch (operation.Type)
            {
                // Undoing an add commits a Delete and redoing it commits a Create; an operation
                // without its item raises nothing.
                case DrawingOperationType.Add when operation.After is not null:
                    // 撤销新增相当于删除；重做则重新创建。
                    RaiseLocalMutation(isUndo
                        ? DrawLineCloudMutationKind.Delete
                        : DrawLineCloudMutationKind.Create,
                        operation.After);
                    break;
                case DrawingOperationType.Remove when operation.Before is not null:
                    // 撤销删除重新创建；重做删除再次删除。
                    RaiseLocalMutation(isUndo
                        ? DrawLineCloudMutationKind.Create
                        : DrawLineCloudMutationKind.Delete,
                        operation.Before);
                    break;
                case DrawingOperationType.Modify:
                    // Undo commits the restored Before, and redo commits the After.
                    var mutated = isUndo ? operation.Before : operation.After;
                    if (mutated is not null)
                    {
                        RaiseLocalMutation(DrawLineCloudMutationKind.Update, mutated);
                    }
                    break;
            }
        }

        private void RaiseLocalMutation(DrawLineCloudMutationKind kind, DrawingItem item)
        {
            // Each single commit carries a clone made at raise time.
            RaiseLocalMutations([new DrawingLocalMutationCommit(kind, CloneItem(item))]);
        }

        private void RaiseLocalMutations(IReadOnlyList<DrawingLocalMutationCommit> mutations)
        {
            // Handlers run synchronously on the calling thread, and with no subscribers the
            // commits are dropped.
            LocalMutationsCommitted?.Invoke(mutations);
        }

        /// <summary>
        /// 深拷贝一个绘图项（样式/配置/关键点/扩展属性全部独立），用于撤销/重做与持久化快照。
        /// </summary>
        public static DrawingItem CloneItem(DrawingItem source)
        {
            // Selection and hover state are copied as well, so a clone put back into the list
            // keeps its interaction state.
            var cloned = new DrawingItem
            {
                Id = source.Id,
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
                BasePoint = source.BasePoint is null ? null : CloneAnchor(source.BasePoint)
            };
            foreach (var item in source.KeyPoints)
            {
                cloned.KeyPoints.Add(CloneAnchor(item));
            }
            foreach (var pair in source.ExtraAttributes)
            {
                cloned.ExtraAttributes[pair.Key] = pair.Value;
            }
            // The adapter copies the persistence payload that is not covered by the properties
            // above.
            DrawLineLegacyNodeAdapter.CopyPersistencePayload(source, cloned);
            return cloned;
        }

        private int IndexOf(DrawingItem item)
        {
            // A reference match is tried first, then the first item with an equal Id.
            var index = _items.IndexOf(item);
            if (index >= 0)
            {
                return index;
            }

            return _items.FindIndex(candidate => candidate.Id == item.Id);
        }

        private static DrawingStyle CloneStyle(DrawingStyle source)
        {
            // Every style field is copied one by one. A field later added to DrawingStyle must be
            // added here, or clones will hold its default value.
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
            // ExtraProperty is copied key by key, so the clone does not share the dictionary with
            // its source.
            var cloned = new DrawingAnchor(source.Distance, source.RealTime, source.Price, source.OpenPrice)
            {
                CurrentDisplayTime = source.CurrentDisplayTime,
                ProtocolDistance = source.ProtocolDistance
            };
            foreach (var pair in source.ExtraProperty)
            {
                cloned.ExtraProperty[pair.Key] = pair.Value;
            }

            return cloned;
        }
    }
}
