/*
 * Holds the commands that change the DIY panel layout tree in place and report the tree's current
 * root after each change. Each Apply overload reads its command, mutates the nodes it names, and
 * wraps the outcome in a result whose success flag tells callers whether the tree changed. Tab
 * commands only touch one node's tab list and active index. Dock, insert and move commands
 * restructure the tree through the node's own InsertAt, InsertNodeAt and Remove. The three
 * splitter commands share InsertNodeAtSplitter, which wraps an existing split in a new pair of
 * splits.
 */
using System;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Util;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// DIY 布局变更服务，集中维护 Panel 树的纯数据变化，避免 UI 层直接散写结构细节。
/// </summary>
public sealed class DiyLayoutCommandService
{
    /// <summary>
    /// Fraction of a split's whole extent taken by a node inserted at its divider; the other two
    /// sides shrink to make room.
    /// </summary>
    private const double SplitterInsertShare = 0.22;

    /// <summary>
    /// 执行切换活动 Tab 命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMutationResult Apply(SetActivePanelTabCommand command)
    {
        // An out-of-range index leaves the node untouched and reports failure with the current
        // root.
        if (command.TabIndex < 0 || command.TabIndex >= command.Node.Tabs.Count)
            return new DiyLayoutMutationResult(false, command.Node.GetRoot());

        command.Node.ActiveTabIndex = command.TabIndex;
        return new DiyLayoutMutationResult(true, command.Node.GetRoot());
    }

    /// <summary>
    /// 执行原地关闭 Tab 命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMutationResult Apply(ClosePanelTabCommand command)
    {
        if (command.TabIndex < 0 || command.TabIndex >= command.Node.Tabs.Count)
            return new DiyLayoutMutationResult(false, command.Node.GetRoot());
        // A tab marked as not closable is refused rather than removed.
        if (!command.Node.Tabs[command.TabIndex].CanClose)
            return new DiyLayoutMutationResult(false, command.Node.GetRoot());

        command.Node.Tabs.RemoveAt(command.TabIndex);
        // Closing a tab before the active one shifts the active tab left by one, so the same tab
        // stays active: closing index 0 with active 2 gives active 1.
        if (command.TabIndex < command.Node.ActiveTabIndex)
            command.Node.ActiveTabIndex--;
        // Closing the active last tab leaves the index past the end; it is pulled back to the new
        // last tab, or to 0 when no tabs remain. With 3 tabs and active 2, closing 2 gives active
        // 1.
        if (command.Node.ActiveTabIndex >= command.Node.Tabs.Count)
            command.Node.ActiveTabIndex = Math.Max(0, command.Node.Tabs.Count - 1);
        return new DiyLayoutMutationResult(true, command.Node.GetRoot());
    }

    /// <summary>
    /// 执行组件停靠命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMutationResult Apply(DockWidgetCommand command)
    {
        // InsertAt may hand back a node other than the top of the tree, so GetRoot is taken before
        // building the result.
        var root = command.TargetNode.InsertAt(command.Position, command.WidgetKey, command.Title, out var insertedNode);
        return new DiyLayoutMutationResult(true, root.GetRoot(), insertedNode);
    }

    /// <summary>
    /// 执行面板删除命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMutationResult Apply(RemovePanelCommand command)
    {
        var root = command.Node.Remove();
        // Remove can return null, and the result still reports success with a null root.
        return new DiyLayoutMutationResult(true, root?.GetRoot());
    }

    /// <summary>
    /// 执行子树插入命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMutationResult Apply(InsertNodeCommand command)
    {
        var root = command.TargetNode.InsertNodeAt(command.Position, command.NodeToInsert);
        return new DiyLayoutMutationResult(true, root.GetRoot(), command.NodeToInsert);
    }

    /// <summary>
    /// 执行已有面板移动命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMoveResult Apply(MovePanelCommand command)
    {
        // The source is detached before being placed, so a null from Remove aborts the move with
        // nothing inserted.
        var oldRoot = command.SourceNode.Remove();
        if (oldRoot == null)
            return new DiyLayoutMoveResult(false, null, null);

        if (command.Position == DockPosition.Center)
        {
            // 中心位置：源节点的 Tab 合并到目标节点，不生成额外 Container
            foreach (var tab in command.SourceNode.Tabs)
                command.TargetNode.Tabs.Add(tab);

            // The last merged tab becomes active; with no tabs on either side the index is left as
            // it was.
            if (command.TargetNode.Tabs.Count > 0)
                command.TargetNode.ActiveTabIndex = command.TargetNode.Tabs.Count - 1;

            // Clearing the cached widget makes the target's content be rebuilt for its new tab
            // list.
            command.TargetNode.CachedWidget = null;
        }
        else
        {
            command.TargetNode.InsertNodeAt(command.Position, command.SourceNode);
        }

        // The result carries both the root left after removal and the target's root.
        return new DiyLayoutMoveResult(true, oldRoot.GetRoot(), command.TargetNode.GetRoot());
    }

    /// <summary>
    /// 执行窗口新建组件插入 Splitter 命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMutationResult Apply(InsertWidgetToSplitterCommand command)
    {
        var newNode = DiyLayoutNode.CreateContainer(command.WidgetKey, command.Title);
        // New widgets dropped on a divider start in group "1" (a group), with security linking on and
        // time linking off.
        newNode.ApplyGroupSettingsToAllTabs("1", WidgetGroupType.Group, true, false);
        // The new container takes the split's runtime layout scope, even when that scope is -1.
        newNode.ApplyRuntimeLayoutScope(command.SplitNode.RuntimeLayoutScopeHashCode);
        var root = InsertNodeAtSplitter(command.SplitNode, newNode);
        return new DiyLayoutMutationResult(root != null, root, newNode);
    }

    /// <summary>
    /// 执行默认样式子树插入 Splitter 命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMutationResult Apply(InsertNodeToSplitterCommand command)
    {
        var root = InsertNodeAtSplitter(command.SplitNode, command.NodeToInsert);
        return new DiyLayoutMutationResult(root != null, root, command.NodeToInsert);
    }

    /// <summary>
    /// 执行已有节点移动到 Splitter 命令。
    /// </summary>
    /// <param name="command">命令参数。</param>
    /// <returns>布局变更结果。</returns>
    public DiyLayoutMoveResult Apply(MovePanelToSplitterCommand command)
    {
        // A source that is the split itself or one of its direct children is refused before Remove
        // runs, so the tree is not changed on that path.
        if (ReferenceEquals(command.SourceNode, command.SplitNode) || ReferenceEquals(command.SourceNode.Parent, command.SplitNode))
            return new DiyLayoutMoveResult(false, null, null);

        var oldRoot = command.SourceNode.Remove();
        if (oldRoot == null)
            return new DiyLayoutMoveResult(false, null, null);

        var root = InsertNodeAtSplitter(command.SplitNode, command.SourceNode);
        return new DiyLayoutMoveResult(root != null, oldRoot.GetRoot(), root);
    }

    /// <summary>
    /// Returns null, changing nothing, unless the node is a split with both children; otherwise it
    /// builds two nested splits and returns the new root.
    /// </summary>
    private static DiyLayoutNode InsertNodeAtSplitter(DiyLayoutNode splitNode, DiyLayoutNode nodeToInsert)
    {
        if (splitNode.Type != DiyLayoutNode.NodeType.Split || splitNode.FirstChild == null || splitNode.SecondChild == null)
            return null;
        // A scope of -1 is left off, so the inserted node keeps its own.
        if (splitNode.RuntimeLayoutScopeHashCode != -1)
            nodeToInsert.ApplyRuntimeLayoutScope(splitNode.RuntimeLayoutScopeHashCode);

        var firstChild = splitNode.FirstChild;
        var secondChild = splitNode.SecondChild;
        var direction = splitNode.Direction;
        // Clamping keeps each side at least 5% before redistribution.
        var originalRatio = Math.Clamp(splitNode.SplitRatio, 0.05, 0.95);
        const double insertShare = SplitterInsertShare;
        // With SplitRatio 0.5: remainingShare = 0.78 × 0.5 = 0.39, secondShare = 0.61, firstShare
        // = 0.39 / 0.61 ≈ 0.639. The outer split then gives 0.61 to the inner pair, whose 0.639
        // part is 0.39 of the whole, leaving 0.22 for the inserted node and 0.39 for the second
        // child.
        var remainingShare = (1 - insertShare) * originalRatio;
        // With the clamp the denominator is at least 0.259, so the 0.01 floor only guards the
        // division.
        var firstShare = remainingShare / Math.Max(remainingShare + insertShare, 0.01);
        var secondShare = remainingShare + insertShare;

        var newFirstSplit = DiyLayoutNode.CreateSplitFromChildren(direction, firstChild, nodeToInsert, firstShare);
        var replacement = DiyLayoutNode.CreateSplitFromChildren(direction, newFirstSplit, secondChild, secondShare);

        // The replacement takes the split's slot in its parent; when the split had no parent the
        // replacement becomes the new root.
        var parent = splitNode.Parent;
        if (parent != null)
        {
            if (ReferenceEquals(parent.FirstChild, splitNode))
                parent.FirstChild = replacement;
            else
                parent.SecondChild = replacement;
            replacement.Parent = parent;
        }

        return replacement.GetRoot();
    }
}
