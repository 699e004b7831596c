/*
 * Holds the two lists of a column or item manager: items available for selection and items
 * displayed. Items move between the two lists or are reordered within one, and each item's
 * IsDisplayed flag must match the list that holds it, because MoveItem finds an item's source list
 * by that flag. BindSources adopts the caller's collections, gives every item a key, fixes the
 * flags and can store cloned defaults for ResetToDefault. Save and Cancel raise events with cloned
 * snapshots, leaving the live lists as they are.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;

/// <summary>
/// 列表管理视图模型。
/// 功能特性：
/// 1. 维护两个可编辑列表：待选列表 AvailableItems 与展示列表 DisplayedItems；
/// 2. 支持项目在两个列表之间移动，并支持在同一列表内排序；
/// 3. 支持恢复默认与确认返回。
/// </summary>
public partial class ListManagementViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates the public AvailableItems property with change notification from this
    /// field.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ListItemNode> availableItems = new();

    [ObservableProperty]
    private ObservableCollection<ListItemNode> displayedItems = new();

    /// <summary>
    /// Defaults are cloned nodes, so later edits to the live items do not change what
    /// ResetToDefault restores.
    /// </summary>
    private List<ListItemNode> _defaultAvailableSnapshot = new();
    private List<ListItemNode> _defaultDisplayedSnapshot = new();

    /// <summary>
    /// 确认保存请求事件。
    /// </summary>
    public event EventHandler<ListManagementSnapshot>? SaveRequested;

    /// <summary>
    /// 取消返回请求事件。
    /// </summary>
    public event EventHandler<ListManagementSnapshot>? CancelRequested;

    /// <summary>
    /// 绑定两个列表数据源，并更新默认状态。
    /// </summary>
    /// <param name="availableItems">待选列表数据源。</param>
    /// <param name="displayedItems">展示列表数据源。</param>
    /// <param name="captureAsDefault">是否将当前状态记录为默认模板。</param>
    public void BindSources(
        ObservableCollection<ListItemNode>? availableItems,
        ObservableCollection<ListItemNode>? displayedItems,
        bool captureAsDefault = true)
    {
        // The passed collections are used directly rather than copied, so later moves change the
        // caller's collections; a null argument becomes a new empty list.
        AvailableItems = availableItems ?? new ObservableCollection<ListItemNode>();
        DisplayedItems = displayedItems ?? new ObservableCollection<ListItemNode>();

        EnsureKeys(AvailableItems);
        EnsureKeys(DisplayedItems);
        // Flags are set from membership before defaults are captured, so both the live items and
        // the snapshot agree on IsDisplayed.
        NormalizeItemFlags();

        if (captureAsDefault)
        {
            CaptureCurrentStateAsDefault();
        }
    }

    /// <summary>
    /// 将当前两列状态保存为默认模板。
    /// </summary>
    public void CaptureCurrentStateAsDefault()
    {
        _defaultAvailableSnapshot = CloneItems(AvailableItems);
        _defaultDisplayedSnapshot = CloneItems(DisplayedItems);
    }

    /// <summary>
    /// 按目标列表与目标位置移动项目。
    /// </summary>
    /// <param name="item">待移动项目。</param>
    /// <param name="targetDisplayed">目标列表是否为展示列表。</param>
    /// <param name="targetIndex">目标插入索引。</param>
    /// <returns>移动后是否产生列表变化。</returns>
    public bool MoveItem(ListItemNode? item, bool targetDisplayed, int targetIndex)
    {
        if (item is null)
        {
            return false;
        }

        // Pinned items are never moved or reordered.
        if (item.IsPinned)
        {
            return false;
        }

        // The source list comes from the item's flag, not from a search, so a flag that disagrees
        // with membership makes the Remove below fail.
        var sourceCollection = item.IsDisplayed ? DisplayedItems : AvailableItems;
        var targetCollection = targetDisplayed ? DisplayedItems : AvailableItems;

        // Moving within the same list is a reorder and follows the index adjustment in
        // ReorderItemInternal.
        if (ReferenceEquals(sourceCollection, targetCollection))
        {
            return ReorderItemInternal(targetCollection, item, targetIndex, targetDisplayed);
        }

        if (!sourceCollection.Remove(item))
        {
            return false;
        }

        item.IsDisplayed = targetDisplayed;
        // Out-of-range indexes are clamped: -1 inserts at the front, and any index past Count
        // appends.
        var safeTargetIndex = ClampIndex(targetIndex, targetCollection.Count);
        targetCollection.Insert(safeTargetIndex, item);
        return true;
    }

    /// <summary>
    /// 将待选列表项目添加到展示列表。
    /// </summary>
    /// <param name="item">待添加项目。</param>
    [RelayCommand]
    private void AddToDisplay(ListItemNode? item)
    {
        // Appends at the end of the displayed list; the result of MoveItem is ignored.
        MoveItem(item, true, DisplayedItems.Count);
    }

    /// <summary>
    /// 将展示列表项目移回待选列表。
    /// </summary>
    /// <param name="item">待移回项目。</param>
    [RelayCommand]
    private void RemoveFromDisplay(ListItemNode? item)
    {
        MoveItem(item, false, AvailableItems.Count);
    }

    /// <summary>
    /// 恢复两列为默认模板。
    /// </summary>
    [RelayCommand]
    private void ResetToDefault()
    {
        // Both lists get fresh clones of the defaults, so the stored defaults stay intact for
        // later resets.
        ReplaceCollectionContent(AvailableItems, _defaultAvailableSnapshot, false);
        ReplaceCollectionContent(DisplayedItems, _defaultDisplayedSnapshot, true);
    }

    /// <summary>
    /// 请求确认保存并关闭管理器。
    /// </summary>
    [RelayCommand]
    private void Save()
    {
        // The snapshot holds clones, so handlers can keep it while the user goes on editing the
        // live lists.
        SaveRequested?.Invoke(this, CreateSnapshot());
    }

    /// <summary>
    /// 请求取消返回并关闭管理器。
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Cancel sends the current edited state, not the defaults; the handler decides what to do
        // with it.
        CancelRequested?.Invoke(this, CreateSnapshot());
    }

    /// <summary>
    /// 创建当前两列内容快照，供宿主容器执行绑定更新。
    /// </summary>
    /// <returns>当前两列内容快照。</returns>
    public ListManagementSnapshot CreateSnapshot()
    {
        return new ListManagementSnapshot
        {
            AvailableItems = CloneItems(AvailableItems),
            DisplayedItems = CloneItems(DisplayedItems)
        };
    }

    /// <summary>
    /// 在同一集合内部处理拖拽重排。
    /// </summary>
    /// <param name="collection">目标集合。</param>
    /// <param name="item">移动项目。</param>
    /// <param name="targetIndex">目标插入索引。</param>
    /// <param name="targetDisplayed">目标是否展示列表标记。</param>
    /// <returns>是否产生实际顺序变化。</returns>
    private bool ReorderItemInternal(
        ObservableCollection<ListItemNode> collection,
        ListItemNode item,
        int targetIndex,
        bool targetDisplayed)
    {
        var sourceIndex = collection.IndexOf(item);
        if (sourceIndex < 0)
        {
            return false;
        }

        // targetIndex is a drop position counted before the item is taken out. For [A,B,C,D],
        // dropping A at 3 (before D) gives 2 and the list [B,C,A,D]; dropping A at 1 gives 0, its
        // own place, so nothing moves.
        var desiredIndex = ClampIndex(targetIndex, collection.Count);
        if (desiredIndex > sourceIndex)
        {
            desiredIndex--;
        }

        // The flag is set even when the order stays the same.
        item.IsDisplayed = targetDisplayed;
        if (desiredIndex == sourceIndex)
        {
            // A drop right before or right after the item itself counts as no change.
            return false;
        }

        collection.Move(sourceIndex, desiredIndex);
        return true;
    }

    /// <summary>
    /// 统一两个集合下项目的归属标记。
    /// </summary>
    private void NormalizeItemFlags()
    {
        foreach (var item in AvailableItems)
        {
            item.IsDisplayed = false;
        }

        foreach (var item in DisplayedItems)
        {
            item.IsDisplayed = true;
        }
    }

    /// <summary>
    /// 为项目设置稳定键。
    /// </summary>
    /// <param name="items">项目集合。</param>
    private static void EnsureKeys(IEnumerable<ListItemNode> items)
    {
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Key))
            {
                // Blank keys get a new 32-character hex GUID; existing keys are left unchanged.
                item.Key = Guid.NewGuid().ToString("N");
            }
        }
    }

    /// <summary>
    /// 克隆集合中的所有节点。
    /// </summary>
    /// <param name="items">源集合。</param>
    /// <returns>克隆后的列表。</returns>
    private static List<ListItemNode> CloneItems(IEnumerable<ListItemNode> items)
    {
        var result = new List<ListItemNode>();
        foreach (var item in items)
        {
            // Each node is cloned, so the returned list shares no nodes with the source
            // collection.
            result.Add(item.Clone());
        }

        return result;
    }

    /// <summary>
    /// 用给定快照替换目标集合内容。
    /// </summary>
    /// <param name="targetCollection">目标集合。</param>
    /// <param name="items">快照内容。</param>
    /// <param name="isDisplayed">目标列表属性。</param>
    private static void ReplaceCollectionContent(
        ObservableCollection<ListItemNode> targetCollection,
        IEnumerable<ListItemNode> items,
        bool isDisplayed)
    {
        targetCollection.Clear();
        foreach (var item in items)
        {
            var cloned = item.Clone();
            cloned.IsDisplayed = isDisplayed;
            targetCollection.Add(cloned);
        }
    }

    /// <summary>
    /// 限制索引在安全范围内。
    /// </summary>
    /// <param name="index">原始索引。</param>
    /// <param name="count">集合项目数量。</param>
    /// <returns>限制后的索引。</returns>
    private static int ClampIndex(int index, int count)
    {
        return Math.Clamp(index, 0, count);
    }
}
