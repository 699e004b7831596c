/*
 * Models a docking layout as a binary tree: Container leaves hold a list of tabs, each naming a
 * widget, and Split nodes divide space between a first and second child at a ratio. Insert methods
 * either append tabs to a container or wrap the target and a new node in a fresh Split that takes
 * the target's old slot under its parent. Remove collapses a Split by promoting the surviving
 * sibling. Group-linking properties read and write the active tab, falling back to node-level
 * backing fields when there is none. Newly inserted content inherits the target's grouping and
 * runtime layout scope, and callers must keep the node each tree operation returns, since the root
 * can change.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using GalvaRia.Interface.DiyPage;

namespace GalvaRia.Workspace.DiyPage;

public class DiyLayoutNode
{
	public enum NodeType
	{
		Container,
		Split
	}

	/// <summary>
	/// Horizontal places the children side by side with the first on the left, and Vertical stacks
	/// them with the first on top, matching how InsertAt maps dock positions.
	/// </summary>
	public enum SplitDirection
	{
		Horizontal,
		Vertical
	}

	/// <summary>
	/// Node-level copies of the grouping settings: the matching properties fall back to these when
	/// the container has no tabs, and their setters keep them in step with the active tab.
	/// </summary>
	private string _groupName = string.Empty;
	private bool _isLinkSecurity = true;
	private bool _isLinkTime;
	internal const string DefaultInsertedGroupName = "1";
	private WidgetGroupType _groupType;

	public Guid PanelId { get; set; } = Guid.NewGuid();

	public NodeType Type { get; private set; }

	/// <summary>
	/// 面板内的 Tab 列表，每个 Tab 对应一个 widget
	/// </summary>
	public List<DiyPanelTabEntry> Tabs { get; } = [];

	/// <summary>
	/// 当前激活的 Tab 索引
	/// </summary>
	public int ActiveTabIndex { get; set; }

	/// <summary>
	/// -1 marks a node with no runtime layout scope; CreateSplit, InsertNodeAt and
	/// ApplyInsertedNodeRuntimeScope test for it before propagating a scope.
	/// </summary>
	[JsonIgnore]
	public int RuntimeLayoutScopeHashCode { get; private set; } = -1;

	/// <summary>
	/// 引用父节点（构建时是树状结构）
	/// </summary>
	public DiyLayoutNode? Parent { get; internal set; }

	/// <summary>
	/// 当前激活的 Tab（Container 类型）
	/// </summary>
	private DiyPanelTabEntry? ActiveTab =>
		Tabs.Count > 0 ? Tabs[Math.Clamp(ActiveTabIndex, 0, Tabs.Count - 1)] : null;

	// ===== Container 属性 =====

	/// <summary>
	/// Widget 键名（对应布局文件中的 key 属性），从 ActiveTab 派生
	/// </summary>
	public string? WidgetKey => ActiveTab?.WidgetKey;

	/// <summary>
	/// 用户自定义的面板标题，从 ActiveTab 派生
	/// </summary>
	public string Title => ActiveTab?.Title ?? "面板";

	/// <summary>
	/// 面板是否固定，禁止拖动
	/// </summary>
	[JsonIgnore]
	public bool IsPinned
	{
		// A container with no tabs is never pinned, and a single movable tab is enough to leave
		// the panel draggable.
		get
		{
			// 只有容器类型且所有 Tab 都不可移动时视为固定
			return Type == NodeType.Container &&
			       Tabs.Count > 0 &&
			       Tabs.TrueForAll(static tab => !tab.CanMove);
		}
	}

	/// <summary>
	/// 缓存的 widget 实例，用于撕下后重新嵌入时保持内容不丢失
	/// </summary>
	[JsonIgnore]
	public Control? CachedWidget { get; set; }

	/// <summary>
	/// 当前面板中 ViewportPanel 的最小宽度约束
	/// </summary>
	[JsonIgnore]
	public double MinPanelContentWidth { get; set; }

	// ===== Split 属性 =====

	/// <summary>
	/// 分割方向
	/// </summary>
	public SplitDirection Direction { get; private set; }

	/// <summary>
	/// 第一个子节点（左/上）
	/// </summary>
	public DiyLayoutNode? FirstChild { get; internal set; }

	/// <summary>
	/// 第二个子节点（右/下）
	/// </summary>
	public DiyLayoutNode? SecondChild { get; internal set; }

	/// <summary>
	/// 分割比例（第一个子节点占比）：用于保存布局比例
	/// </summary>
	public double SplitRatio { get; set; } = 0.5;

	/// <summary>
	/// DIY 界面联动分组名。
	/// 该属性映射到当前激活 Tab，旧布局仍可直接从容器节点读到原值。
	/// </summary>
	public string GroupName
	{
		// The active tab's name wins over the backing field. ActiveTab clamps the index, so an
		// ActiveTabIndex of 5 with three tabs reads the third tab, and -1 reads the first.
		get => NormalizeGroupName(ActiveTab?.GroupName ?? _groupName);
		set
		{
			_groupName = NormalizeGroupName(value);
			if (ActiveTab is not null)
				ActiveTab.GroupName = _groupName;
		}
	}

	public WidgetGroupType GroupType
	{
		// The stored type is passed through NormalizeGroupType, so this yields Group whenever
		// GroupName is non-empty and None otherwise, whatever was stored.
		get => NormalizeGroupType(ActiveTab?.GroupType ?? _groupType, GroupName);
		set
		{
			// Normalized against the current GroupName, so setting None while the name is "1"
			// still stores Group; set the name first when changing both.
			var normalizedGroupType = NormalizeGroupType(value, GroupName);
			_groupType = normalizedGroupType;
			if (ActiveTab is not null)
				ActiveTab.GroupType = normalizedGroupType;
		}
	}

	/// <summary>
	/// 当前面板是否参与证券动态联动
	/// </summary>
	public bool IsLinkSecurity
	{
		// With no active tab the node field is used; it starts true, so an empty container reports
		// security linking on, while IsLinkTime starts false.
		get => ActiveTab?.IsLinkSecurity ?? _isLinkSecurity;
		set
		{
			_isLinkSecurity = value;
			if (ActiveTab is not null)
				ActiveTab.IsLinkSecurity = value;
		}
	}

	public bool IsLinkTime
	{
		get => ActiveTab?.IsLinkTime ?? _isLinkTime;
		set
		{
			_isLinkTime = value;
			if (ActiveTab is not null)
				ActiveTab.IsLinkTime = value;
		}
	}

	/// <summary>
	/// 构造函数：创建一个容器节点
	/// </summary>
	public static DiyLayoutNode CreateContainer(string? widgetKey = null, string title = "面板")
	{
		// Without a widget key the container starts with no tabs, so Title falls back to its
		// default and the grouping properties read the backing fields.
		var node = new DiyLayoutNode { Type = NodeType.Container };
		if (widgetKey is not null)
			node.Tabs.Add(new DiyPanelTabEntry(widgetKey, title));
		return node;
	}

	/// <summary>
	/// 创建一个分割节点
	/// </summary>
	private static DiyLayoutNode CreateSplit(SplitDirection dir, DiyLayoutNode first, DiyLayoutNode second,
		double ratio = 0.5)
	{
		// The split takes the first child's scope if it has one, else the second's, which may
		// still be -1.
		var split = new DiyLayoutNode
		{
			Type = NodeType.Split,
			Direction = dir,
			SplitRatio = ratio,
			FirstChild = first,
			SecondChild = second,
			RuntimeLayoutScopeHashCode = first.RuntimeLayoutScopeHashCode != -1
				? first.RuntimeLayoutScopeHashCode
				: second.RuntimeLayoutScopeHashCode
		};

		// This overwrites the children's Parent links, which is why InsertAt and InsertNodeAt read
		// Parent before calling in here.
		first.Parent = split;
		second.Parent = split;

		return split;
	}

	/// <summary>
	/// 直接基于两个子节点创建一个新的分割节点
	/// </summary>
	/// <param name="dir">水平分割 (Horizontal) 或是 垂直分割 (Vertical)</param>
	/// <param name="first">左或者上面的子节点</param>
	/// <param name="second">右或者下面的子节点</param>
	/// <param name="ratio">初始比例 (0~1)</param>
	/// <returns>新的 Split 容器节点</returns>
	public static DiyLayoutNode CreateSplitFromChildren(SplitDirection dir,
		DiyLayoutNode first,
		DiyLayoutNode second,
		double ratio = 0.5)
	{
		return CreateSplit(dir, first, second, ratio);
	}

	// ===== 树操作方法 =====

	/// <summary>
	/// 在当前 Container 节点的指定方向插入新组件。
	/// 返回新的分割节点，或返回当前节点（若只在内部插入）。
	/// </summary>
	public DiyLayoutNode InsertAt(DockPosition pos, string widgetKey, string title)
	{
		return InsertAt(pos, widgetKey, title, out _);
	}

	public DiyLayoutNode InsertAt(DockPosition pos, string widgetKey, string title, out DiyLayoutNode insertedContainer)
	{
		// 若是插入 Center（直接作为 tab），只需添加到当前 Tabs
		if (pos == DockPosition.Center)
		{
			// The new tab copies this container's grouping through ResolveInsertedGroupSettings,
			// so it joins the same link group as its neighbouring tabs.
			Tabs.Add(CreateInsertedTabEntry(widgetKey, title, this));
			ActiveTabIndex = Tabs.Count - 1;
			// The new tab becomes the active one, so the cached widget no longer matches and is
			// cleared.
			CachedWidget = null;
			insertedContainer = this;
			return this;
		}

		// 创建新容器
		var newNode = CreateContainer(widgetKey, title);
		insertedContainer = newNode;
		ApplyInsertedNodeGroupSettings(newNode, this);
		ApplyInsertedNodeRuntimeScope(newNode, this);
		// Captured before CreateSplit, which reassigns this node's Parent to the new split;
		// reading it afterwards would lose the slot that has to be replaced.
		var oldParent = Parent;

		DiyLayoutNode splitNode;
		switch (pos)
		{
			case DockPosition.Left:
				splitNode = CreateSplit(SplitDirection.Horizontal, newNode, this, 0.5);
				break;
			case DockPosition.Right:
				splitNode = CreateSplit(SplitDirection.Horizontal, this, newNode, 0.5);
				break;
			case DockPosition.Top:
				splitNode = CreateSplit(SplitDirection.Vertical, newNode, this, 0.5);
				break;
			case DockPosition.Bottom:
				splitNode = CreateSplit(SplitDirection.Vertical, this, newNode, 0.5);
				break;
			// Any other position leaves the tree untouched and returns this node.
			default:
				return this;
		}

		// 将新的 split 节点挂到原来的父节点上
		if (oldParent is not null)
		{
			// The split takes over exactly the slot this node occupied; when oldParent is null the
			// split becomes the new root and is reachable only through the returned value.
			if (ReferenceEquals(oldParent.FirstChild, this))
				oldParent.FirstChild = splitNode;
			else
				oldParent.SecondChild = splitNode;
			splitNode.Parent = oldParent;
		}

		return splitNode;
	}

	/// <summary>
	/// 在当前 Container 节点的指定方向插入一个已有的节点（或节点树）。
	/// </summary>
	public DiyLayoutNode InsertNodeAt(DockPosition pos, DiyLayoutNode nodeToInsert)
	{
		// The inserted subtree is moved into this node's scope first, recursively, so both Center
		// merging and split insertion share it.
		if (RuntimeLayoutScopeHashCode != -1)
			nodeToInsert.ApplyRuntimeLayoutScope(RuntimeLayoutScopeHashCode);

		if (pos == DockPosition.Center)
		{
			// Center merges only the inserted node's tabs into this container; its children and
			// node-level fields are not carried over, and the last merged tab becomes active.
			foreach (var tab in nodeToInsert.Tabs)
			{
				Tabs.Add(tab);
			}
			if (Tabs.Count > 0) ActiveTabIndex = Tabs.Count - 1;
			CachedWidget = null;
			return this;
		}

		var oldParent = Parent;

		DiyLayoutNode newSplitNode;
		switch (pos)
		{
			case DockPosition.Left:
				newSplitNode = CreateSplit(SplitDirection.Horizontal, nodeToInsert, this, 0.5);
				break;
			case DockPosition.Right:
				newSplitNode = CreateSplit(SplitDirection.Horizontal, this, nodeToInsert, 0.5);
				break;
			case DockPosition.Top:
				newSplitNode = CreateSplit(SplitDirection.Vertical, nodeToInsert, this, 0.5);
				break;
			// Bottom and any other non-Center position stack the inserted node below this one.
			default:
				newSplitNode = CreateSplit(SplitDirection.Vertical, this, nodeToInsert, 0.5);
				break;
		}

		if (oldParent is not null)
		{
			if (ReferenceEquals(oldParent.FirstChild, this))
				oldParent.FirstChild = newSplitNode;
			else
				oldParent.SecondChild = newSplitNode;
			newSplitNode.Parent = oldParent;
		}

		return newSplitNode;
	}

	public void ApplyRuntimeLayoutScope(int layoutScopeHashCode)
	{
		// Sets the scope on this node and then on every descendant, depth-first.
		RuntimeLayoutScopeHashCode = layoutScopeHashCode;
		FirstChild?.ApplyRuntimeLayoutScope(layoutScopeHashCode);
		SecondChild?.ApplyRuntimeLayoutScope(layoutScopeHashCode);
	}

	/// <summary>
	/// 从树中移除此节点（自动折叠父级）。返回被提升的兄弟节点，供重建视图。
	/// </summary>
	public DiyLayoutNode? Remove()
	{
		// A root has no split above it to collapse, so null tells the caller the tree is
		// unchanged.
		if (Parent is null)
			return null;

		var parent = Parent;
		var sibling = ReferenceEquals(parent.FirstChild, this) ? parent.SecondChild : parent.FirstChild;

		// When the parent lacks another child, this node is only detached and no collapse happens.
		if (sibling is null)
		{
			Parent = null;
			return null;
		}

		// 将兄弟节点提升到祖父
		sibling.Parent = parent.Parent;
		// The split parent is discarded and the sibling takes its slot under the grandparent, or
		// becomes the root with a null Parent. Example: removing A from Split(A, B) that sits
		// under R leaves R pointing directly at B.
		if (parent.Parent is not null)
		{
			if (ReferenceEquals(parent.Parent.FirstChild, parent))
				parent.Parent.FirstChild = sibling;
			else
				parent.Parent.SecondChild = sibling;
		}

		Parent = null;
		return sibling;
	}

	/// <summary>
	/// 遍历所有叶子 Container 节点
	/// </summary>
	public IEnumerable<DiyLayoutNode> EnumerateContainers()
	{
		// Depth-first with the first child before the second: a Vertical split whose top is a
		// Horizontal split of L and R, over B, yields L, R, B.
		if (Type == NodeType.Container)
		{
			yield return this;
			yield break;
		}

		if (FirstChild is not null)
			foreach (var c in FirstChild.EnumerateContainers())
				yield return c;

		if (SecondChild is not null)
			foreach (var c in SecondChild.EnumerateContainers())
				yield return c;
	}

	/// <summary>
	/// 找到从当前节点向上的根
	/// </summary>
	public DiyLayoutNode GetRoot()
	{
		// Walks Parent links upward; a detached node is its own root.
		var node = this;
		while (node.Parent is not null)
			node = node.Parent;
		return node;
	}

	/// <summary>
	/// 将同一面板上所有 tab 统一设置为指定分组（供 DIY Window 的"分组组件"菜单使用）
	/// </summary>
	public void ApplyGroupSettingsToAllTabs(string groupName, WidgetGroupType groupType, bool isLinkSecurity,
		bool isLinkTime)
	{
		// Backing fields are set as well as each tab, so a container with no tabs still reports
		// these values through its properties.
		_groupName = NormalizeGroupName(groupName);
		_groupType = NormalizeGroupType(groupType, _groupName);
		_isLinkSecurity = isLinkSecurity;
		_isLinkTime = isLinkTime;
		foreach (var tab in Tabs)
		{
			tab.GroupName = _groupName;
			tab.GroupType = _groupType;
			tab.IsLinkSecurity = _isLinkSecurity;
			tab.IsLinkTime = _isLinkTime;
		}
	}

	/// <summary>
	/// 将布局加载时尚未配置 UI SyncGroup 的容器统一归入 1 组。
	/// </summary>
	internal void ApplyDefaultGroupSettingsToUngroupedContainers()
	{
		foreach (var container in EnumerateContainers())
		{
			// GroupName is already normalized here; each blank container is assigned group "1"
			// with security linking on and time linking off.
			if (string.IsNullOrWhiteSpace(container.GroupName))
			{
				container.ApplyGroupSettingsToAllTabs(
					DefaultInsertedGroupName,
					WidgetGroupType.Group,
					isLinkSecurity: true,
					isLinkTime: false);
			}
		}
	}

	private static DiyPanelTabEntry CreateInsertedTabEntry(string widgetKey, string title, DiyLayoutNode targetNode)
	{
		// A Center insert resolves the grouping from the target container and stamps it onto the
		// new tab before it is added.
		ResolveInsertedGroupSettings(targetNode, out var groupName, out var groupType, out var isLinkSecurity,
			out var isLinkTime);
		return new DiyPanelTabEntry(widgetKey, title)
		{
			GroupName = groupName,
			GroupType = groupType,
			IsLinkSecurity = isLinkSecurity,
			IsLinkTime = isLinkTime
		};
	}

	private static void ApplyInsertedNodeGroupSettings(DiyLayoutNode insertedNode, DiyLayoutNode targetNode)
	{
		ResolveInsertedGroupSettings(targetNode, out var groupName, out var groupType, out var isLinkSecurity,
			out var isLinkTime);
		// The new container gets the target's settings on its tabs and on its backing fields
		// alike.
		insertedNode.ApplyGroupSettingsToAllTabs(groupName, groupType, isLinkSecurity, isLinkTime);
	}

	private static void ApplyInsertedNodeRuntimeScope(DiyLayoutNode insertedNode, DiyLayoutNode targetNode)
	{
		// A target without a scope (-1) leaves the inserted node's scope as it was.
		if (targetNode?.RuntimeLayoutScopeHashCode != -1)
			insertedNode.ApplyRuntimeLayoutScope(targetNode!.RuntimeLayoutScopeHashCode);
	}

	private static void ResolveInsertedGroupSettings(
		DiyLayoutNode? targetNode,
		out string groupName,
		out WidgetGroupType groupType,
		out bool isLinkSecurity,
		out bool isLinkTime)
	{
		// Settings are inherited only when the target has a non-blank group name; otherwise the
		// defaults match ApplyDefaultGroupSettingsToUngroupedContainers: "1", Group, security
		// linked, time unlinked.
		if (targetNode is not null && !string.IsNullOrWhiteSpace(targetNode.GroupName))
		{
			groupName = NormalizeGroupName(targetNode.GroupName);
			groupType = NormalizeGroupType(targetNode.GroupType, groupName);
			isLinkSecurity = targetNode.IsLinkSecurity;
			isLinkTime = targetNode.IsLinkTime;
			return;
		}

		groupName = DefaultInsertedGroupName;
		groupType = NormalizeGroupType(WidgetGroupType.Group, groupName);
		isLinkSecurity = true;
		isLinkTime = false;
	}

	private static string NormalizeGroupName(string? groupName)
	{
		// Getters, setters and both insertion paths all route names through this one helper, so
		// stored and inherited names share the same form.
		return DiyGroupNameHelper.NormalizeUsualGroupName(groupName);
	}

	/// <summary>
	/// The groupType argument is ignored: the result depends only on the name, None when the
	/// name is null or empty and Group otherwise.
	/// </summary>
	private static WidgetGroupType NormalizeGroupType(WidgetGroupType groupType, string? groupName)
	{
		return string.IsNullOrEmpty(groupName) ? WidgetGroupType.None : WidgetGroupType.Group;
	}
}
