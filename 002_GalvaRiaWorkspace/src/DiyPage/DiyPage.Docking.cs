/*
 * Runs the docking side of the DIY page: closing and maximizing panels, live drop previews while a
 * floating window, a docked panel or a single tab is dragged, and committing the drop into a page
 * tab's layout tree. Drags go through _dockInteraction, which holds the current panel or splitter
 * target. Commit methods consume that target, apply a layout command through _layoutCommands, and
 * pass the resulting root to DiyTabTopologyCoordinator together with ApplyPagePolicy. A pointer
 * over the tab strip of another floating window owned by this page takes precedence and merges the
 * content into that window. Tear-off and spawn paths wrap a one-tab container node in a floating
 * window and wire its reattach and close events back into this page.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using GalvaRia.Util;
using GalvaRia.UI;
using GalvaRia.Interface.Selection;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
	/// <summary>
	/// Releases the panel's runtime state and cached widget tree while the node is still in the
	/// layout, then removes it with a command and lets the coordinator install the resulting root
	/// as the tab's new root.
	/// </summary>
	private void ClosePanel(DiyPageTabData tabData, DiyLayoutNode node)
	{
		ReleasePanelRuntimeState(node);
		DisposeCachedWidgetTree(node);
		var mutation = _layoutCommands.Apply(new RemovePanelCommand(node));
		DiyTabTopologyCoordinator.ApplyReplacementRoot(tabData, mutation, ApplyPagePolicy);
	}

	/// <summary>
	/// Closes only the active tab when the panel holds more than one tab and the active index is in
	/// range; otherwise the whole panel goes. Example: three tabs with ActiveTabIndex 1 closes tab
	/// 1, while a single tab or an index of -1 closes the panel.
	/// </summary>
	private void CloseCurrentPanelEntry(DiyPageTabData tabData, DiyLayoutNode node)
	{
		if (node.Tabs.Count > 1 &&
			node.ActiveTabIndex >= 0 &&
			node.ActiveTabIndex < node.Tabs.Count)
		{
			ClosePanelTab(tabData, node, node.ActiveTabIndex);
			return;
		}

		ClosePanel(tabData, node);
	}

	/// <summary>
	/// 把当前激活页里包含指定控件的面板槽最大化。
	/// 首个落在某面板槽 BorderControl / 缓存小部件子树内的面板，就是该控件所属的面板。
	/// 命中则走既有最大化通路，返回 true；未命中或当前无激活页则返回 false。
	/// </summary>
	public bool TryMaximizePanelContaining(Control content)
	{
		// A disposed page or null content never matches, so the caller gets false without any
		// layout change.
		if (_disposed || content == null)
		{
			return false;
		}

		var tabData = GetSelectedTabData();
		if (tabData == null)
		{
			return false;
		}

		// Only panels of the selected page tab are checked, and the first match in dictionary
		// order wins. The cached widget is tested separately from the border because MaximizePanel
		// detaches it from its panel, so while it is maximized it is not a descendant of the
		// border.
		foreach (var pair in _panelControls)
		{
			if (!ReferenceEquals(pair.Value.Tab, tabData))
			{
				continue;
			}

			var isInPanelBorder = ReferenceEquals(pair.Value.Border, content) ||
				pair.Value.Border.IsVisualAncestorOf(content);
			var cached = pair.Key.CachedWidget;
			var isInCachedWidget = cached != null &&
				(ReferenceEquals(cached, content) || cached.IsVisualAncestorOf(content));

			if (isInPanelBorder || isInCachedWidget)
			{
				MaximizePanel(tabData, pair.Key);
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Shows the panel's widget in the maximize overlay and records the node and page tab so
	/// RestorePanel can undo it. A panel without a widget key shows a centered placeholder text
	/// instead of a widget.
	/// </summary>
	private void MaximizePanel(DiyPageTabData tabData, DiyLayoutNode node)
	{
		var key = node.WidgetKey;
		// 面板名喂给最大化条标题（优先运行时标题）。
		var title = ResolveRuntimePanelTitle(node);
		Control widgetControl;
		if (!string.IsNullOrEmpty(key))
		{
			// The widget is built on demand and kept in CachedWidget, so restoring later reuses
			// the same control instead of creating another one.
			if (node.CachedWidget == null)
			{
				node.CachedWidget = CreateWidgetControl(key, node);
			}
			widgetControl = node.CachedWidget;
			// An Avalonia control can have only one parent, so the widget is removed from its
			// current Panel before the overlay takes it.
			if (widgetControl.Parent is Panel oldPanel)
			{
				oldPanel.Children.Remove(widgetControl);
			}
		}
		else
		{
			widgetControl = new FxTextBlock
			{
				Text = "(空)",
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Center,
			};
		}

		// RestorePanel is handed to the coordinator as the restore callback; the maximized fields
		// are set only after Show returns.
		DiyPanelMaximizeCoordinator.Show(_maximizeOverlay, title, widgetControl, RestorePanel);
		_maximizedNode = node;
		_maximizedTab = tabData;
	}

	private void RestorePanel()
	{
		// The cached widget is passed to Hide so the coordinator can take it out of the overlay
		// before RefreshPanel places it back into the panel slot.
		DiyPanelMaximizeCoordinator.Hide(_maximizeOverlay, _maximizedNode?.CachedWidget);

		if (_maximizedNode != null)
		{
			RefreshPanel(_maximizedNode, false, true);
		}

		// Both fields are cleared even when no node was maximized, so a second call only repeats
		// the overlay hide.
		_maximizedNode = null;
		_maximizedTab = null;
	}

	public bool UpdateFloatDockHint(PixelPoint screenPt)
	{
		// Entry point while a floating window is dragged; without a selected page tab no hint is
		// shown and false is returned.
		var tabData = GetSelectedTabData();
		if (tabData == null)
			return false;

		// Floating-over-floating merge: if the screen point lands on a different floating
		// window's tab strip, it wins over the diy dock-preview. Neither the diy per-panel
		// preview nor the splitter tint shows for that case.
		if (UpdateFloatingMergeHighlight(screenPt))
		{
			// On a merge hit, previews are hidden and the pending dock target is cancelled, so a
			// drop there cannot land on a stale panel or splitter target.
			HideAllDockPreviews();
			_dockInteraction.CancelFloatDock();
			return true;
		}

		return UpdateDockHint(screenPt, tabData);
	}

	/// <summary>
	/// 普通停靠面板/标签拖拽期间的命中预览：
	/// 使用按面板独立的预览（与 toolbox 拖拽同款），直接展示命中面板的预览几何。
	/// </summary>
	public bool UpdateDockedDragHint(PixelPoint screenPt)
	{
		var tabData = GetSelectedTabData();
		if (tabData == null)
			return false;

		return UpdateDockHint(screenPt, tabData, usePerPanelPreview: true);
	}

	private bool UpdateDockHint(PixelPoint screenPt, DiyPageTabData tabData, bool usePerPanelPreview = false)
	{
		// Shared hit test for floating and docked drags: the helper receives the tab's splitter
		// entries, all panel controls and ResolveDockZone, and records the panel or splitter
		// target that the commit methods later consume.
		return _dockInteraction.UpdateFloatDockHint(
			screenPt,
			tabData,
			GetSplitterEntries(tabData),
			_panelControls,
			ResolveDockZone,
			usePerPanelPreview);
	}

	/// <summary>命中面板的预览中心是否被挡。</summary>
	public bool IsLastDockHintBlocked => _dockInteraction.LastHintBlockedCenter;

	/// <summary>
	/// 当前停靠预览的可见性几何（屏幕坐标）：面板命中优先，否则分割条命中。
	/// </summary>
	public FloatDockPreviewInfo? CurrentFloatDockPreview
	{
		get
		{
			// A panel target is reported only while its node still has a panel control. Otherwise
			// a splitter target is reported with its handle's screen bounds and the last hit
			// point, and with neither target the result is null.
			var targetNode = _dockInteraction.CurrentPanelTarget;
			if (targetNode != null &&
				_panelControls.ContainsKey(targetNode.Node))
			{
				return new FloatDockPreviewInfo(
					targetNode.Position,
					targetNode.PreviewScreenBounds,
					targetNode.PreviewShape,
					_dockInteraction.LastHintBlockedCenter,
					_dockInteraction.LastHintEmptyTarget,
					false,
					default(global::Avalonia.Point));
			}

			var splitterEntry = _dockInteraction.CurrentSplitterTarget;
			if (splitterEntry != null &&
				TryGetScreenBounds(ResolveSplitterVisual(splitterEntry.State), out var splitterBounds))
			{
				var hit = _dockInteraction.LastSplitterHitScreenPoint;
				return new FloatDockPreviewInfo(
					DockPosition.None,
					splitterBounds,
					DockPreviewShape.Default,
					false,
					false,
					true,
					new global::Avalonia.Point(hit.X, hit.Y));
			}
			return default;
		}
	}

	private static Control ResolveSplitterVisual(DiyLayoutSurface.LayoutSplitterState splitter)
	{
		// Measures the handle's child when there is one, otherwise the handle itself.
		return splitter.Handle.Child ?? splitter.Handle;
	}

	/// <summary>
	/// 控件的屏幕矩形（左上角 + 宽高）；未附着 / 不可见 / 零尺寸返回 false。
	/// </summary>
	private static bool TryGetScreenBounds(Control control, out Rect screenBounds)
	{
		screenBounds = default;
		// A control with no top level has no screen position, and a hidden or zero-sized one gives
		// no usable rectangle, so both are rejected before PointToScreen runs.
		if (TopLevel.GetTopLevel(control) == null || !control.IsVisible)
		{
			return false;
		}

		if (control.Bounds.Width <= 0 || control.Bounds.Height <= 0)
		{
			return false;
		}

		// Both corners are converted to screen pixels, so render scaling carries into the size; a
		// 100 by 50 control at scale 1.5 gives a 150 by 75 screen rect.
		var topLeft = control.PointToScreen(new Point(0, 0));
		var bottomRight = control.PointToScreen(new Point(control.Bounds.Width, control.Bounds.Height));
		screenBounds = new Rect(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
		return screenBounds.Width > 0 && screenBounds.Height > 0;
	}

	public void CommitFloatDock(DiyLayoutNode floatNode)
	{
		// Refuses the whole drop, as a cancel, when any component tab in any container of the
		// floating node fails CanAddWidget. A splitter target is tried before a panel target; with
		// neither target only the previews are hidden.
		HideAllDockPreviews();
		if (floatNode.EnumerateContainers().SelectMany(node => node.Tabs)
			.Any(tab => tab.ContentKind == DiyPanelContentKind.Component && !CanAddWidget(tab.WidgetKey)))
		{
			CancelFloatDock();
			return;
		}
		// A target splitter grabs the dragged node as a new child of the splitter's
		// parent space, inserting the floating content between the splitter's children.
		if (_dockInteraction.TryConsumeSplitterTarget(out var splitterEntry))
		{
			// The floating node is inserted into the splitter's split node, and the landing
			// animation then runs on the node the command reports as inserted.
			var splitMutation = _layoutCommands.Apply(new InsertNodeToSplitterCommand(splitterEntry.State.SplitNode, floatNode));
			DiyTabTopologyCoordinator.TryApplyRootMutation(splitterEntry.Tab, splitMutation, ApplyPagePolicy);
			_dockInteraction.CancelFloatDock();
			// 落地弹跳：floatNode 是落座槽位的新壳，点亮它。
			if (splitMutation.Succeeded && splitMutation.InsertedNode != null)
			{
				ScheduleLandingAnimation(splitMutation.InsertedNode, true);
			}
			return;
		}

		if (_dockInteraction.TryConsumePanelTarget(out var targetNode))
		{
			var mutation = _layoutCommands.Apply(new InsertNodeCommand(targetNode.Node, targetNode.Position, floatNode));
			DiyTabTopologyCoordinator.TryApplyRootMutation(targetNode.Tab, mutation, ApplyPagePolicy);

			// A center drop merges into the existing panel, so that panel's transient state and
			// cached widget are discarded and the panel is rebuilt before the target is cancelled.
			if (targetNode.Position == DockPosition.Center)
			{
				ResetPanelTransientState(targetNode.Node);
				DisposeCachedWidget(targetNode.Node);
				RefreshPanel(targetNode.Node, true, true);
			}

			_dockInteraction.CancelFloatDock();
			// 落地弹跳：非 Center 落座则 floatNode 是槽位新壳；Center 落座点亮槽位原面板。
			if (mutation.Succeeded)
			{
				var isCenter = targetNode.Position == DockPosition.Center;
				var litTarget = isCenter ? targetNode.Node : floatNode;
				ScheduleLandingAnimation(litTarget, !isCenter);
			}
		}
	}

	public void CancelFloatDock()
	{
		// Full reset after an aborted drag: previews, the pending dock target and any floating
		// merge highlight.
		HideAllDockPreviews();
		_dockInteraction.CancelFloatDock();
		ClearFloatingMergeHighlight();
	}

	private void CommitToolboxSplitterDock(DiyPageTabData tabData, DiyLayoutNode splitNode, string widgetKey)
	{
		// Previews and the pending target are cleared before the CanAddWidget check, so a refused
		// widget still removes the drop preview.
		HideAllDockPreviews();
		_dockInteraction.CancelFloatDock();
		if (!CanAddWidget(widgetKey))
		{
			return;
		}

		var title = DiyWidgetCatalog.GetDisplayName(widgetKey);
		var mutation = _layoutCommands.Apply(new InsertWidgetToSplitterCommand(splitNode, widgetKey, title));
		DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, mutation, ApplyPagePolicy);
		// 落地弹跳：新插入的部件节点点亮。
		if (mutation.Succeeded && mutation.InsertedNode != null)
		{
			ScheduleLandingAnimation(mutation.InsertedNode, true);
		}
	}

	/// <summary>
	/// Walks every window currently in the visible-window registry; if any is a
	/// DiyFloatingWindow owned by this page whose tab strip contains
	/// <paramref name="screenPt"/>, returns it; otherwise null.
	/// </summary>
	private DiyFloatingWindow? ResolveFloatingMergeTarget(PixelPoint screenPt)
	{
		// Windows owned by other DIY pages are skipped; the first matching window in registry
		// order is returned.
		foreach (var window in GalvaRiaFloatingWindowRegistry.GetVisibleWindows())
		{
			if (window is DiyFloatingWindow floating &&
				ReferenceEquals(floating.OwnerDiyPage, this) &&
				floating.HitTestTabStrip(screenPt))
			{
				return floating;
			}
		}

		return null;
	}

	/// <summary>
	/// Pushes the merge highlight onto the floating currently under
	/// <paramref name="screenPt"/> (clearing the previous one if it moved off);
	/// returns true when a floating is hit, in which case callers should treat the
	/// pointer as "in merge mode" and skip the diy dock-preview path.
	/// </summary>
	private bool UpdateFloatingMergeHighlight(PixelPoint screenPt)
	{
		var target = ResolveFloatingMergeTarget(screenPt);
		// Highlights are toggled only when the target changes, so moving within one tab strip does
		// not reapply them; leaving all strips turns off the old highlight and leaves the field
		// null.
		if (!ReferenceEquals(target, _dockDragFloatingTarget))
		{
			_dockDragFloatingTarget?.SetTabStripMergeHighlight(false);
			_dockDragFloatingTarget = target;
			_dockDragFloatingTarget?.SetTabStripMergeHighlight(true);
		}

		return target != null;
	}

	private void ClearFloatingMergeHighlight()
	{
		_dockDragFloatingTarget?.SetTabStripMergeHighlight(false);
		_dockDragFloatingTarget = null;
	}

	private void MergeWidgetIntoFloating(DiyFloatingWindow target, string widgetKey)
	{
		// Hands the widget key to the target window and then activates it.
		target.AcceptMergedWidget(widgetKey);
		target.Activate();
	}

	private void MergeDockedDragIntoFloating(DiyDockDragPayload payload, DiyPageTabData tabData, DiyFloatingWindow target)
	{
		// When removal leaves the page tab with no root, a new empty container titled 面板 is
		// installed so the tab still has a root.
		if (payload.Kind == DiyDockDragPayloadKind.Tab)
		{
			// Detach the tab without spawning a new floating window and
			// hand it to the target instead.
			if (!TryDetachTab(payload, out var tab, out _, out var newSourceRoot))
			{
				return;
			}
			DiyTabTopologyCoordinator.ApplyReplacementRoot(
				tabData,
				new DiyLayoutMutationResult(true, newSourceRoot ?? DiyLayoutNode.CreateContainer(null, "面板"), null),
				ApplyPagePolicy);

			// The source panel is rebuilt only when tabs remain; a source emptied by the detach
			// was already removed from the tree.
			if (payload.SourceNode.Tabs.Count > 0)
			{
				RefreshPanel(payload.SourceNode, true, true);
			}

			target.AcceptMergedTab(tab);
		}
		else
		{
			// Whole-panel drag: snapshot its tabs, dispose cached widgets (the
			// diy no longer owns this node after Remove()), then accept
			// each tab into the floating.
			var sourceTabs = new List<DiyPanelTabEntry>(payload.SourceNode.Tabs);
			// Clearing Tabs before Remove leaves the entries only in the snapshot, which the
			// target receives in their original order.
			payload.SourceNode.Tabs.Clear();
			ResetPanelTransientState(payload.SourceNode);
			DisposeCachedWidget(payload.SourceNode);

			var newSourceRoot = payload.SourceNode.Remove();
			DiyTabTopologyCoordinator.ApplyReplacementRoot(
				tabData,
				new DiyLayoutMutationResult(true, newSourceRoot ?? DiyLayoutNode.CreateContainer(null, "面板"), null),
				ApplyPagePolicy);

			foreach (var sourceTab in sourceTabs)
			{
				target.AcceptMergedTab(sourceTab);
			}
		}

		target.Activate();
		// The pending dock target is cancelled after the merge so no later commit acts on it.
		_dockInteraction.CancelFloatDock();
	}

	private void BeginDockedPanelDrag(
		DiyPageTabData tabData,
		DiyDockDragPayload payload,
		Border containerBorder,
		PixelPoint screenPt)
	{
		var dragWidgetKey = ResolveDockDragWidgetKey(payload);
		// The hint callback given here uses per-panel previews without the floating-merge check
		// that UpdateDockedPanelDrag adds.
		_dockInteraction.BeginDockedPanelDrag(
			payload.SourceNode,
			payload.Kind,
			containerBorder,
			dragWidgetKey,
			screenPt,
			point => UpdateDockHint(point, tabData, usePerPanelPreview: true));
	}

	private bool UpdateDockedPanelDrag(DiyPageTabData tabData, PixelPoint screenPt)
	{
		// The callback cancels the dock target on a merge hit and reports false. The method
		// returns whether the last panel hint had a blocked center, read after the update.
		_dockInteraction.UpdateDockedPanelDrag(
			screenPt,
			point =>
			{
				if (UpdateFloatingMergeHighlight(point))
				{
					HideAllDockPreviews();
					_dockInteraction.CancelFloatDock();
					return false;
				}

				return UpdateDockHint(point, tabData, usePerPanelPreview: true);
			});
		return _dockInteraction.LastHintBlockedCenter;
	}

	private void EndDockedPanelDrag(
		DiyPageTabData tabData,
		DiyDockDragPayload payload,
		Border containerBorder,
		PixelPoint screenPt)
	{
		// Floating-over-floating merge takes priority over both the regular diy-target
		// commit and the tear-off outcome: if the pointer ended over a floating
		// tab strip, the panel/tab joins that floating instead.
		var mergeTarget = ResolveFloatingMergeTarget(screenPt);
		if (mergeTarget != null)
		{
			// The helper's drag end still runs on the container border, but its result is not used
			// on the merge path.
			_dockInteraction.EndDockedPanelDrag(containerBorder);
			MergeDockedDragIntoFloating(payload, tabData, mergeTarget);
			ClearFloatingMergeHighlight();
			return;
		}

		// Without a merge target the order is a splitter target, then a panel target, then
		// tear-off; if none applies the drag ends with no layout change.
		ClearFloatingMergeHighlight();
		var endResult = _dockInteraction.EndDockedPanelDrag(containerBorder);
		if (endResult.SplitterTarget != null)
		{
			CommitDockedMoveSplitter(payload, tabData, endResult.SplitterTarget);
			return;
		}
		if (endResult.PanelTarget != null)
		{
			CommitDockedMove(payload, tabData, endResult.PanelTarget.Node, endResult.PanelTarget.Position, endResult.PanelTarget.Tab);
			return;
		}
		if (endResult.TearOff)
		{
			// A whole-panel drag tears off the panel; a tab drag detaches only that tab into its
			// own window.
			if (payload.Kind == DiyDockDragPayloadKind.Panel)
			{
				TearOff(tabData, payload.SourceNode);
				return;
			}

			TearOffTab(tabData, payload);
		}
	}

	private void CommitDockedMove(DiyDockDragPayload payload, DiyPageTabData sourceTab, DiyLayoutNode targetNode, DockPosition position, DiyPageTabData targetTab)
	{
		// A center drop would silently overwrite a pinned slot; reject it here.
		if (position == DockPosition.Center && targetNode.IsPinned)
		{
			// Halt highlighting only: no rebuild/tear-off; the caller releases the drag.
			_dockInteraction.CancelFloatDock();
			return;
		}

		// Both page tabs must still be in _tabs; if either is missing, the method returns without
		// changing the layout and without cancelling the target.
		var sourceTabIndex = _tabs.IndexOf(sourceTab);
		var targetTabIndex = _tabs.IndexOf(targetTab);
		if (sourceTabIndex < 0 || targetTabIndex < 0)
		{
			return;
		}

		// Whole panels move through MovePanelCommand, while a tab is detached by hand and placed
		// by MovePanelTab. The coordinator then applies the source and target roots, which may
		// belong to different page tabs.
		var mutation = payload.Kind == DiyDockDragPayloadKind.Panel
			? _layoutCommands.Apply(new MovePanelCommand(payload.SourceNode, targetNode, position))
			: MovePanelTab(payload, targetNode, position);

		DiyTabTopologyCoordinator.ApplyMoveMutation(sourceTab, targetTab, mutation, ApplyPagePolicy);

		// After a tab move the source panel is rebuilt if it still holds tabs, because it lost one
		// and its cached widget was disposed.
		if (payload.Kind == DiyDockDragPayloadKind.Tab && payload.SourceNode.Tabs.Count > 0)
		{
			RefreshPanel(payload.SourceNode, true, true);
		}

		if (position == DockPosition.Center)
		{
			ResetPanelTransientState(targetNode);
			DisposeCachedWidget(targetNode);
			RefreshPanel(targetNode, true, true);
		}

		_dockInteraction.CancelFloatDock();
	}

	private void CommitDockedMoveSplitter(
		DiyDockDragPayload payload,
		DiyPageTabData sourceTab,
		DiyPageSplitterEntry splitterEntry)
	{
		var sourceNode = payload.SourceNode;
		// A whole panel dropped on a splitter next to itself is ignored; a single tab may still go
		// there because it leaves as a new node.
		if (payload.Kind != DiyDockDragPayloadKind.Tab && (ReferenceEquals(sourceNode, splitterEntry.State.LeftNode) || ReferenceEquals(sourceNode, splitterEntry.State.RightNode)))
		{
			return;
		}

		var sourceTabIndex = _tabs.IndexOf(sourceTab);
		var targetTabIndex = _tabs.IndexOf(splitterEntry.Tab);
		if (sourceTabIndex < 0 || targetTabIndex < 0)
		{
			return;
		}

		var mutation = payload.Kind == DiyDockDragPayloadKind.Panel
			? _layoutCommands.Apply(new MovePanelToSplitterCommand(sourceNode, splitterEntry.State.SplitNode))
			: MovePanelTabToSplitter(payload, splitterEntry.State.SplitNode);

		DiyTabTopologyCoordinator.ApplyMoveMutation(sourceTab, splitterEntry.Tab, mutation, ApplyPagePolicy);
		if (payload.Kind == DiyDockDragPayloadKind.Tab && payload.SourceNode.Tabs.Count > 0)
		{
			RefreshPanel(payload.SourceNode, true, true);
		}

		_dockInteraction.CancelFloatDock();
	}

	private string ResolveDockDragTitle(DiyDockDragPayload payload)
	{
		// Uses the dragged tab when the payload is a tab with a valid index; otherwise it uses the
		// panel's active tab with the index clamped, so ActiveTabIndex 5 on three tabs reads tab
		// 2. A panel without tabs falls back to the node's own title.
		if (payload.Kind == DiyDockDragPayloadKind.Tab &&
			TryGetTab(payload, out var tab))
		{
			return DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey);
		}

		var sourceNode = payload.SourceNode;
		return sourceNode.Tabs.Count > 0
			? sourceNode.Tabs[Math.Clamp(sourceNode.ActiveTabIndex, 0, sourceNode.Tabs.Count - 1)].Title
			: sourceNode.Title;
	}

	private string ResolveDockDragWidgetKey(DiyDockDragPayload payload)
	{
		// Same selection as ResolveDockDragTitle, but for the widget key, where any null key
		// becomes an empty string.
		if (payload.Kind == DiyDockDragPayloadKind.Tab &&
			TryGetTab(payload, out var tab))
		{
			return tab.WidgetKey ?? string.Empty;
		}

		var sourceNode = payload.SourceNode;
		return sourceNode.Tabs.Count > 0
			? sourceNode.Tabs[Math.Clamp(sourceNode.ActiveTabIndex, 0, sourceNode.Tabs.Count - 1)].WidgetKey ?? string.Empty
			: sourceNode.WidgetKey ?? string.Empty;
	}

	private DiyLayoutMoveResult MovePanelTab(DiyDockDragPayload payload, DiyLayoutNode targetNode, DockPosition position)
	{
		// Returns a failed result for a panel payload or an index out of range.
		if (payload.Kind != DiyDockDragPayloadKind.Tab ||
			!TryDetachTab(payload, out var tab, out var tabNode, out var newSourceRoot))
		{
			return new DiyLayoutMoveResult(false, null, null);
		}

		// A center drop appends the tab to the target, makes it active and drops the target's
		// cached widget so the panel is rebuilt with the new tab set. Other positions insert the
		// one-tab container beside the target.
		if (position == DockPosition.Center)
		{
			targetNode.Tabs.Add(tab);
			targetNode.ActiveTabIndex = targetNode.Tabs.Count - 1;
			DisposeCachedWidget(targetNode);
			// The source root is null when the emptied source removal left no root.
			return new DiyLayoutMoveResult(true, newSourceRoot?.GetRoot(), targetNode.GetRoot());
		}

		var insertedNode = targetNode.InsertNodeAt(position, tabNode);
		return new DiyLayoutMoveResult(true, newSourceRoot?.GetRoot(), insertedNode.GetRoot());
	}

	private DiyLayoutMoveResult MovePanelTabToSplitter(DiyDockDragPayload payload, DiyLayoutNode splitNode)
	{
		if (payload.Kind != DiyDockDragPayloadKind.Tab ||
			!TryDetachTab(payload, out var tab, out var tabNode, out var newSourceRoot))
		{
			return new DiyLayoutMoveResult(false, null, null);
		}

		// The insert goes through the splitter command, so success follows that command while the
		// source root comes from the detach.
		var result = _layoutCommands.Apply(new InsertNodeToSplitterCommand(splitNode, tabNode));
		return new DiyLayoutMoveResult(result.Succeeded, newSourceRoot?.GetRoot(), result.Root);
	}

	private bool TryDetachTab(
		DiyDockDragPayload payload,
		out DiyPanelTabEntry tab,
		out DiyLayoutNode tabNode,
		out DiyLayoutNode? sourceRoot)
	{
		tab = null!;
		tabNode = null!;
		sourceRoot = null;
		var sourceNode = payload.SourceNode;
		// An index outside the source's tab list returns false before anything is changed.
		if (payload.TabIndex < 0 || payload.TabIndex >= sourceNode.Tabs.Count)
		{
			return false;
		}

		tab = sourceNode.Tabs[payload.TabIndex];
		sourceNode.Tabs.RemoveAt(payload.TabIndex);
		UpdateActiveTabAfterDetach(sourceNode, payload.TabIndex);
		// Active-index repair runs right after RemoveAt, and the source's cached widget is dropped
		// so it is rebuilt without the removed tab.
		DisposeCachedWidget(sourceNode);

		tabNode = DiyLayoutNode.CreateContainer(null, "面板");
		tabNode.Tabs.Add(tab);
		tabNode.ActiveTabIndex = 0;
		// An emptied source is removed from the tree and sourceRoot becomes the remaining root;
		// otherwise it is the source's current root. The result is false only when sourceRoot is
		// null and the source still has a parent.
		sourceRoot = sourceNode.Tabs.Count == 0 ? sourceNode.Remove() : sourceNode.GetRoot();
		return sourceRoot != null || sourceNode.Parent == null;
	}

	private void TearOffTab(DiyPageTabData tabData, DiyDockDragPayload payload)
	{
		// Only panels whose tabs all hold real widget content can tear off a tab.
		if (payload.SourceNode.Tabs.Any(tab => tab.ContentKind != DiyPanelContentKind.Component))
		{
			return;
		}
		if (!TryDetachTab(payload, out var tab, out var tabNode, out var newSourceRoot))
		{
			return;
		}

		// Transient state is reset before the root is replaced; the source is rebuilt afterwards
		// only if tabs remain.
		ResetPanelTransientState(payload.SourceNode);
		DiyTabTopologyCoordinator.ApplyReplacementRoot(
			tabData,
			new DiyLayoutMutationResult(true, newSourceRoot ?? DiyLayoutNode.CreateContainer(null, "面板"), null),
			ApplyPagePolicy);
		if (payload.SourceNode.Tabs.Count > 0)
		{
			RefreshPanel(payload.SourceNode, true, true);
		}

		// The widget is rebuilt for the floating host from the tab's normalized descriptor, and
		// that configuration is then restored into the new control.
		var normalizedConfig = NormalizeWidgetDescriptorForHost(tab);
		var widgetControl = CreateWidgetControl(tab.WidgetKey, tabNode, normalizedConfig);
		RestoreWidgetConfig(tabNode, widgetControl, normalizedConfig);

		var floatTitle = string.IsNullOrWhiteSpace(tab.RuntimeTitle)
			? DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey)
			: tab.RuntimeTitle;
		var floatingWindow = DiyFloatingWindowFactory.Create(
			tabNode,
			widgetControl,
			this,
			floatTitle,
			tab.WidgetKey,
			tab.Title);
		// Reattach clears the node's cached widget and docks the node at the bottom of the root of
		// the page tab it was torn from.
		floatingWindow.ReattachRequested += (_, reattachNode) =>
		{
			reattachNode.CachedWidget = null;
			var result = _layoutCommands.Apply(new InsertNodeCommand(tabData.Root, DockPosition.Bottom, reattachNode));
			DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, result, ApplyPagePolicy);
		};
		floatingWindow.WindowClosed += (_, _) =>
		{
			// Closing the window resets the runtime state of the one-tab node that the window
			// hosted.
			ResetFloatingPanelRuntime(tabNode);
		};
		floatingWindow.Position = GetTearOffPosition(payload.SourceNode);
		ShowFloatingWindowOwned(floatingWindow, tabData.WorkspacePageId);
	}

	/// <summary>
	/// 把裸标签体包成单面板容器节点，供还原停靠使用。
	/// </summary>
	internal DiyLayoutNode CreateDockNodeFromTab(DiyPanelTabEntry tab)
	{
		var tabNode = DiyLayoutNode.CreateContainer(null, "面板");
		tabNode.Tabs.Add(tab);
		tabNode.ActiveTabIndex = 0;
		return tabNode;
	}

	/// <summary>
	/// 已分离的裸标签体在放下位置滑出为游离浮动窗：标签体包成单面板容器节点后作为浮窗内容。
	/// </summary>
	internal void SpawnFloatingFromDetachedTab(DiyPanelTabEntry tab, PixelPoint dropScreenPoint, Guid? workspacePageId)
	{
		var tabNode = DiyLayoutNode.CreateContainer(null, "面板");
		tabNode.Tabs.Add(tab);
		tabNode.ActiveTabIndex = 0;

		var normalizedConfig = NormalizeWidgetDescriptorForHost(tab);
		var widgetControl = CreateWidgetControl(tab.WidgetKey, tabNode, normalizedConfig);
		RestoreWidgetConfig(tabNode, widgetControl, normalizedConfig);

		var floatTitle = string.IsNullOrWhiteSpace(tab.RuntimeTitle)
			? DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey)
			: tab.RuntimeTitle;
		var floatingWindow = DiyFloatingWindowFactory.Create(
			tabNode,
			widgetControl,
			this,
			floatTitle,
			tab.WidgetKey,
			tab.Title);
		// 弹回镶嵌回创建时的当前页。
		var currentTab = GetSelectedTabData();
		floatingWindow.ReattachRequested += (_, reattachNode) =>
		{
			// With no selected page tab at creation time, reattach is ignored.
			if (currentTab == null) return;
			reattachNode.CachedWidget = null;
			var result = _layoutCommands.Apply(new InsertNodeCommand(currentTab.Root, DockPosition.Bottom, reattachNode));
			DiyTabTopologyCoordinator.TryApplyRootMutation(currentTab, result, ApplyPagePolicy);
		};
		floatingWindow.WindowClosed += (_, _) =>
		{
			// 复用面板关窗的清零链。
			ResetFloatingPanelRuntime(tabNode);
		};
		// Places the window up and left of the drop point; a drop at (500, 300) puts it at (460,
		// 284).
		floatingWindow.Position = new PixelPoint(
			dropScreenPoint.X - 40,
			dropScreenPoint.Y - 16);
		ShowFloatingWindowOwned(floatingWindow, workspacePageId);
	}

	/// <summary>
	/// Keeps ActiveTabIndex on the same tab after the tab at removedIndex is removed. With tabs A,
	/// B, C and C active at 2, removing 0 moves it to 1; removing C itself leaves 2 past the end of
	/// two tabs, so it clamps to 1; an empty list resets it to 0.
	/// </summary>
	private static void UpdateActiveTabAfterDetach(DiyLayoutNode sourceNode, int removedIndex)
	{
		if (sourceNode.Tabs.Count == 0)
		{
			sourceNode.ActiveTabIndex = 0;
			return;
		}

		if (sourceNode.ActiveTabIndex > removedIndex)
		{
			sourceNode.ActiveTabIndex--;
		}
		else if (sourceNode.ActiveTabIndex >= sourceNode.Tabs.Count)
		{
			sourceNode.ActiveTabIndex = sourceNode.Tabs.Count - 1;
		}
	}

	private static bool TryGetTab(DiyDockDragPayload payload, out DiyPanelTabEntry tab)
	{
		// Returns the payload's tab only when its index is within the source's tab list.
		if (payload.TabIndex >= 0 && payload.TabIndex < payload.SourceNode.Tabs.Count)
		{
			tab = payload.SourceNode.Tabs[payload.TabIndex];
			return true;
		}

		tab = null!;
		return false;
	}

	/// <summary>
	/// Spawns the widget <paramref name="key"/> as its own floating window.
	/// Returns the inner widget control so the caller can wire it to its widget type.
	/// </summary>
	public Control? SpawnFloatingWidget(string key, PixelPoint? position = null)
	{
		// A widget that fails CanAddWidget spawns nothing and returns null.
		if (!CanAddWidget(key))
		{
			return null;
		}

		var title = DiyWidgetCatalog.GetDisplayName(key);
		var tabNode = DiyLayoutNode.CreateContainer(key, title);
		// Page policy is applied to the new node before its widget control is created.
		ApplyPagePolicy(tabNode);

		var widgetControl = CreateWidgetControl(key, tabNode);
		var floatingWindow = DiyFloatingWindowFactory.Create(
			tabNode,
			widgetControl,
			this,
			title,
			key,
			title);
		// Reattach clears the cached widget on the node and on every container under it, then
		// docks the whole node at the bottom of the selected page tab, or of tab 0 when none is
		// selected or this is not a DIY page. A node whose active tab and own widget key are both
		// empty is not docked.
		floatingWindow.ReattachRequested += (_, reattachNode) =>
		{
			reattachNode.CachedWidget = null;
			foreach (var reattachedContainer in reattachNode.EnumerateContainers())
			{
				reattachedContainer.CachedWidget = null;
			}

			var currentIndex = _isDiyPage && _tabControl.SelectedIndex >= 0 ? _tabControl.SelectedIndex : 0;
			if (currentIndex < _tabs.Count)
			{
				var tab = _tabs[currentIndex];
				var widgetKeyForDock = reattachNode.Tabs.Count > 0
					? reattachNode.Tabs[reattachNode.ActiveTabIndex].WidgetKey
					: reattachNode.WidgetKey;
				if (!string.IsNullOrEmpty(widgetKeyForDock))
				{
					// The whole floating node is docked, so all its tabs and their configuration
					// come along.
					var dockMutation = _layoutCommands.Apply(new InsertNodeCommand(tab.Root, DockPosition.Bottom, reattachNode));
					DiyTabTopologyCoordinator.TryApplyRootMutation(tab, dockMutation, ApplyPagePolicy);
				}
			}
		};
		// Without an explicit position, the tear-off position is derived from the owner window.
		floatingWindow.Position = position ??
			DiyFloatingWindowFactory.GetTearOffPosition(ResolveFloatingOwnerWindow(floatingWindow));
		ShowFloatingWindowOwned(floatingWindow, CurrentWorkspacePageId);

		return widgetControl;
	}

	/// <summary>
	/// Current workspace's still-visible floating windows: filters the global floating
	/// registry to <c>this diy</c> + <c>this workspace page</c>; minimized floatings
	/// are excluded. Order follows registry order.
	/// </summary>
	public IReadOnlyList<DiyFloatingWindow> GetCurrentFloatingWindows()
	{
		var tab = GetSelectedTabData();
		// No page tab, a template-selector tab or a content-host tab returns an empty array.
		if (tab == null || tab.IsTemplateSelector || tab.IsContentHostTab)
		{
			return Array.Empty<DiyFloatingWindow>();
		}

		return GalvaRiaFloatingWindowRegistry.GetVisibleWindows()
			.OfType<DiyFloatingWindow>()
			.Where(window => ReferenceEquals(window.OwnerDiyPage, this)
				&& window.OwnerWorkspacePageId == tab.WorkspacePageId
				&& window.WindowState != WindowState.Minimized)
			.ToArray();
	}

	/// <summary>
	/// Dock the widget <paramref name="widgetKey"/> into the current active diy tab's
	/// root at the bottom position.
	/// </summary>
	public bool TryDockWidgetToCurrentTab(string widgetKey)
	{
		// Fails without an addable widget or any page tabs; the index follows the same rule as the
		// reattach handler in SpawnFloatingWidget.
		if (!CanAddWidget(widgetKey) || _tabs.Count == 0)
		{
			return false;
		}

		var currentIndex = _isDiyPage && _tabControl.SelectedIndex >= 0 ? _tabControl.SelectedIndex : 0;
		if (currentIndex >= _tabs.Count)
		{
			return false;
		}

		var tab = _tabs[currentIndex];
		var title = DiyWidgetCatalog.GetDisplayName(widgetKey);
		var mutation = _layoutCommands.Apply(new DockWidgetCommand(tab.Root, DockPosition.Bottom, widgetKey, title));
		// A failed dock command leaves the root untouched and reports false.
		if (!mutation.Succeeded)
		{
			return false;
		}
		DiyTabTopologyCoordinator.TryApplyRootMutation(tab, mutation, ApplyPagePolicy);

		return true;
	}

}
