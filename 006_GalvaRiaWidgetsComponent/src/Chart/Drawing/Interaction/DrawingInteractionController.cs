/*
 * Turns pointer input on the chart's drawing layer into drawing-tool actions: creating new items
 * through the active tool, selecting existing items, dragging whole items, anchors or extra
 * handles, and opening text editors for items that carry text. While a tool is active, clicks go
 * to the pending draft and its context (_ctx), and the draft is added to the manager once the
 * context reaches OverAndSelected. With no tool active, clicks drive hit testing and selection,
 * and the _dragging* fields hold the drag until mouse up, which records an undo entry from a
 * press-time snapshot. Text editing opens through the Text tool for both new drafts and existing
 * items, and an async sensitive-word callback checks the text. Each handler returns whether it
 * consumed the event and sets RequestedCursorType for the host to apply.
 */
using Avalonia;
using GalvaRia.Business.SensitiveWords;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AvaloniaCursorType = Avalonia.Input.StandardCursorType;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction
{
	/// <summary>
	/// 画线工具交互控制器，管理创建/编辑状态与鼠标事件（对齐光标 StandardCursorType）。
	/// </summary>
	internal class DrawingInteractionController
	{
		/// <summary>
		/// Extra editor width added only for the three arrow-mark tool types in
		/// ShowTextEditOverlay, so their padding is 85 instead of 80.
		/// </summary>
		private const double ArrowTextEditorExtraWidth = 5d;
		private const double LockedDragIntentThreshold = 4d;
		/// <summary>
		/// Returned by the validators when the item an editor was opened for is no longer the
		/// current draft or current edit, so the text is not accepted against a changed item.
		/// </summary>
		private const string TextEditConflictMessage = "当前画线已发生变化，请取消编辑后重试。";
		/// <summary>
		/// Returned when the sensitive-word check throws instead of producing a result.
		/// </summary>
		private const string TextValidationUnavailableMessage = "文字校验暂时失败，请检查网络后重试。";
		private readonly DrawingToolManager _manager;
		/// <summary>
		/// Async check from input text to a warning string; the validators skip it for blank text,
		/// and for existing items also for unchanged text.
		/// </summary>
		private readonly Func<string, Task<string>> _checkSensitiveWordAsync;
		/// <summary>
		/// Maps each existing item with an open editor to the session number it was opened with;
		/// callbacks from an older editor carry a different number and are ignored. A non-empty map
		/// also makes IsTextInputActive true, which blocks mouse move and mouse up handling.
		/// </summary>
		private readonly Dictionary<DrawingItem, long> _existingTextEditSessions = new Dictionary<DrawingItem, long>();
		/// <summary>
		/// Pre-incremented in ShowTextEditOverlay, so the first session number is 1.
		/// </summary>
		private long _nextExistingTextEditSession;
		private IOverlayUIContainer? _overlayContainer;
		/// <summary>
		/// Optional snapping callback; when null, ResolveSnappedPoint returns the raw point
		/// unchanged.
		/// </summary>
		private Func<Point, Point>? _pointSnapper;
		/// <summary>
		/// Optional filter; HitTestSelectedControlPoint and ResolveAndSetPointerCursor treat only
		/// an explicit false as hidden, so a null filter lets every item through.
		/// </summary>
		private Func<DrawingItem, bool>? _itemVisibilityFilter;
		/// <summary>
		/// _pendingItem, _ctx and _proj are set together on a tool's first click and cleared
		/// together on commit, cancel or transient completion; a non-null _ctx marks drawing in
		/// progress.
		/// </summary>
		private DrawingItem? _pendingItem;
		private DrawingToolContextWithProjection? _ctx;
		private IDrawingProjection? _proj;

		/// <summary>
		/// _draggingItem is the live item being changed; _draggingSnapshot is a clone taken at
		/// press time, used both as the base for whole-item offsets and as the before state of the
		/// undo record.
		/// </summary>
		private DrawingItem? _draggingItem;
		private DrawingItem? _draggingSnapshot;
		private int _draggingAnchorIndex = -1;
		/// <summary>
		/// Trimmed indicator ID used to scope hit tests and stamped onto new drafts; empty when
		/// unset.
		/// </summary>
		private string _activeIndicatorId = string.Empty;
		private Point _draggingStartPosition;
		private bool _isDraggingWholeItem;
		/// <summary>
		/// Set by MarkDraggingPositionChanged once the pointer leaves the press point by more than
		/// 0.01 on either axis; a click without movement therefore records nothing on release.
		/// </summary>
		private bool _hasDraggingPositionChanged;
		private int _draggingExtraHandleIndex = -1;

		/// <summary>
		/// 当前悬浮的附加控制点索引（-1 表示无）。
		/// </summary>
		public int HoveredExtraHandleIndex { get; private set; } = -1;
		/// <summary>
		/// Locked item whose control point was pressed; while set, moves show the No cursor and may
		/// raise LockedInteractionRequested instead of dragging.
		/// </summary>
		private DrawingItem? _lockedControlPointDragCandidate;
		private Point _lockedControlPointPressPosition;
		/// <summary>
		/// Keeps LockedInteractionRequested to at most one raise per press.
		/// </summary>
		private bool _lockedInteractionNotified;
		/// <summary>
		/// Pointer positions before and after snapping; cleared on commit and cancel.
		/// </summary>
		private Point? _lastRawPoint;
		private Point? _lastSnappedPoint;

		/// <summary>当前待确认的草图项（计算预览用）。</summary>
		public DrawingItem? PendingItem => _pendingItem;

		/// <summary>最近一次反投影后的鼠标坐标（无磁吸时为真实坐标）。</summary>
		public Point? LastRawPointerPosition => _lastRawPoint;

		/// <summary>最近一次参与绘图计算的光标坐标（磁吸生效时为吸附点）。</summary>
		public Point? LastSnappedPointerPosition => _lastSnappedPoint;

		/// <summary>当前绘制状态（用于外部判断是否正在绘制）。</summary>
		public DrawingToolState? ActiveDrawingState => _ctx?.State;

		/// <summary>当前选中的栏项。</summary>
		public DrawingItem? SelectedItem { get; private set; }

		/// <summary>是否正在进行中的绘制或编辑。</summary>
		public bool IsActive => _ctx != null || SelectedItem != null;

		/// <summary>当前是否正在输入或编辑画线文字（含主文字工具与标注文字）。</summary>
		private bool IsTextInputActive => (_pendingItem?.IsTextEditing ?? false) || _existingTextEditSessions.Count > 0;

		/// <summary>
		/// 外部点击时先提交当前文字输入，不依赖输入框的下一次 TextChanged 触发（调用方负责判断是否命中该画线）。
		/// </summary>
		/// <returns>true 表示已命中文字输入草稿并提交；调用方应视为视图内交互、不关闭指标插窗。</returns>
		internal bool TrySubmitTextInputFromOutsideClick()
		{
			// Every editing path here opens its editor through the Text tool, so its TextEditItem
			// tells which item is currently being typed into.
			var textTool = DrawingToolRegistry.Get(DrawingToolType.Text) as TextTool;
			var editingItem = textTool?.TextEditItem;
			if (textTool == null || editingItem == null || !editingItem.IsTextEditing)
				return false;

			// Only an editor belonging to this controller is submitted, either for its pending
			// draft or for one of its open existing-item sessions.
			if (!ReferenceEquals(_pendingItem, editingItem) && !_existingTextEditSessions.ContainsKey(editingItem))
				return false;

			return textTool.SubmitCurrentTextInput(editingItem);
		}

		/// <summary>当前应请求的光标类型。</summary>
		public AvaloniaCursorType RequestedCursorType { get; private set; }

		/// <summary>重置为默认光标（离开画布时调用）。</summary>
		public void ResetRequestedCursor()
		{
			// Clears hover marks so no anchor or handle stays highlighted after the pointer
			// leaves.
			if (SelectedItem != null)
			{
				SelectedItem.HoveredAnchorIndex = -1;
			}
			HoveredExtraHandleIndex = -1;
			RequestedCursorType = AvaloniaCursorType.Arrow;
		}

		/// <summary>连续绘制模式（工具栏锁定态下为 true）。</summary>
		public bool IsContinuousMode { get; set; }

		/// <summary>更新当前绘图面板所属指标 ID（供图元可见性判定）。</summary>
		public void SetActiveIndicatorId(string indicatorId)
		{
			// A null ID becomes empty and surrounding whitespace is trimmed, so " A " and "A"
			// select the same scope.
			_activeIndicatorId = indicatorId?.Trim() ?? string.Empty;
		}

		/// <summary>锁定栏拖选点请求解锁时触发（参数：按下落点）。</summary>
		public event Action<Point>? LockedInteractionRequested;

		/// <summary>工具切换通知（用于同步工具栏状态机）。</summary>
		public event Action<DrawingToolType?>? ActiveToolChanged;

		/// <summary>一次文本编辑会话结束，需要请求核心层完整失效后重绘。</summary>
		internal event Action? TextEditingCompleted;

		/// <summary>
		/// 构造画线工具交互控制器。
		/// </summary>
		/// <param name="manager">画线工具管理器。</param>
		public DrawingInteractionController(
			DrawingToolManager manager,
			Func<string, Task<string>>? checkSensitiveWordAsync = null)
		{
			_manager = manager;
			// With no callback supplied, the default calls the sensitive-word client with the
			// drawing-line-text app ID.
			_checkSensitiveWordAsync = checkSensitiveWordAsync
				?? (text => SensitiveWordCheckClient.CheckAsync(SensitiveWordCheckAppId.DrawLineText, text));
		}

		/// <summary>
		/// 设置文本输入覆盖层容器。
		/// </summary>
		/// <param name="container">覆盖层容器。</param>
		public void SetOverlayContainer(IOverlayUIContainer container)
		{
			_overlayContainer = container;
		}

		/// <summary>设置点位磁吸回调（输入光标点 -> 吸附后点）。</summary>
		public void SetPointSnapper(Func<Point, Point>? pointSnapper)
		{
			_pointSnapper = pointSnapper;
		}

		/// <summary>设置图元可见性过滤（仅用于阻断当前指标作用域外的画线交互）。</summary>
		public void SetItemVisibilityFilter(Func<DrawingItem, bool>? visibilityFilter)
		{
			_itemVisibilityFilter = visibilityFilter;
		}

		/// <summary>
		/// 处理鼠标按下事件。
		/// </summary>
		/// <param name="pos">鼠标位置。</param>
		/// <param name="proj">坐标投影。</param>
		/// <returns>是否已处理。</returns>
		public bool OnMouseDown(Point pos, IDrawingProjection proj)
		{
			// A click first submits an open editor owned by this controller and stops there, so
			// one click ends editing and does nothing else.
			if (TrySubmitTextInputFromOutsideClick())
				return true;

			ClearLockedControlPointDragCandidate();

			// While a new draft's text is being typed, clicks are swallowed so the draft is not
			// altered or committed underneath the editor.
			if (_ctx?.State == DrawingToolState.WaitingForTextInput)
				return true;

			// With a tool active every click goes to that tool; selecting and dragging existing
			// items happens only when no tool is active.
			if (_manager.ActiveToolType.HasValue)
			{
				RequestedCursorType = AvaloniaCursorType.Cross;

				var activeToolType = _manager.ActiveToolType.Value;
				var tool = DrawingToolRegistry.Get(activeToolType);
				if (tool == null)
					return false;

				// 开始绘制（首次点击）。
				if (_ctx == null)
				{
					// The projection is captured on the first click and kept until commit or
					// cancel; the text overlay placement later uses it.
					_proj = proj;
					_pendingItem = new DrawingItem
					{
						ToolType = _manager.ActiveToolType.Value,
						IsCrossPeriod = _manager.DefaultIsCrossPeriod,
					};

					// 旧产品同款新建画线语言默认（先设默认，用户悬浮菜单再改）。
					DrawingLegacyDefaults.ApplyToNewItem(_pendingItem);
					// Stamps the active indicator ID so the new item belongs to the current
					// indicator's scope.
					DrawingToolManager.SetDrawingIndicatorId(_pendingItem, _activeIndicatorId);

					_ctx = new DrawingToolContextWithProjection
					{
						PendingItem = _pendingItem,
						Projection = _proj,
					};
				}

				// 统一交由 Tool 插件处理（Callout/Text 等无额外注入分支）。
				var snappedPos = ResolveSnappedPoint(pos);
				// The tool receives the snapped point and advances _ctx.State; the checks below
				// react to the state it leaves.
				var handled = tool.OnMouseDown(_ctx, snappedPos);

				// A tool that needs text has moved to WaitingForTextInput: open the overlay and
				// keep the draft pending until the editor submits or cancels.
				if (_ctx.State == DrawingToolState.WaitingForTextInput)
				{
					ShowTextInputOverlay(pos);
					return true;
				}

				// 单机态（如 TipsToolTransient）在 OnMouseDown 内已推进到 OverAndSelected。
				if (_ctx.State == DrawingToolState.OverAndSelected && _pendingItem?.ToolType == DrawingToolType.Callout)
				{
					// A Callout finished by this click still needs its text, so its state is moved
					// back to WaitingForTextInput before the overlay opens;
					// CompletePendingTextInput then commits it.
					_ctx.State = DrawingToolState.WaitingForTextInput;
					ShowTextInputOverlay(pos);
					return true;
				}

				if (_ctx.State == DrawingToolState.OverAndSelected && _pendingItem != null)
				{
					// Transient tools leave nothing behind: the draft is dropped rather than added
					// to the manager, and the active tool stays as it is.
					if (tool.IsTransient)
					{
						CompleteTransientTool();
						return true;
					}

					// Any other finished draft is added to the manager; CommitPendingItem decides
					// whether the tool stays active.
					CommitPendingItem();
				}

				// Otherwise the draft needs more anchors and the tool's own handled flag is
				// returned.
				return handled;
			}

			// No tool active: a control point of the item already selected wins over any item
			// underneath, locked or not.
			if (HitTestSelectedControlPoint(pos, proj, includeLocked: true) is { } selectedControlHit)
			{
				// Locked items never start a real drag; the press only arms a candidate that can
				// raise LockedInteractionRequested.
				if (selectedControlHit.Item.IsLocked)
					BeginLockedControlPointDragCandidate(selectedControlHit.Item, pos);
				else
					BeginControlPointDrag(selectedControlHit, pos, proj);
				return true;
			}

			// 命中就是命中，不再依赖锁定状态判断：未选中但锁定 → 单击选中；
			// 已选中未锁定 → 命中内部则进入拖动分支；已选中且锁定 → 命中内部走既有 return true。
			// 视觉高亮(IsSelected)与拖动管线(_draggingItem)保持解耦：拖动只在未锁定时注入，
			// 但锁定图元仍然进入 SelectedItem 而得到一致的高亮反馈。
			var hitItem = DrawingHitTester.HitTest(pos, _manager.Items, proj, _activeIndicatorId, _itemVisibilityFilter);
			if (hitItem != null)
			{
				// Switching selection clears the previous item's IsSelected first so only one item
				// is highlighted.
				if (SelectedItem != null && !ReferenceEquals(SelectedItem, hitItem))
					DeselectCurrentItem();

				SelectedItem = hitItem;
				hitItem.IsSelected = true;

				if (!hitItem.IsLocked)
				{
					// A press on a control point of an unlocked item starts a point drag at once,
					// without a separate selecting click.
					if (HitTestControlPoint(hitItem, pos, proj) is { } controlHit)
					{
						BeginControlPointDrag(controlHit, pos, proj);
					}
					else
					{
						// 未锁定图元：保存拖动开始位置与整体平移前的副本快照，
						// 等到 MouseUp 时通过 RecordCurrentItemModified 入栈一条 ItemUpdateEntry。
						_draggingItem = hitItem;
						_draggingSnapshot = DrawingToolManager.CloneItem(hitItem);
						_isDraggingWholeItem = true;
						_draggingStartPosition = pos;
						_hasDraggingPositionChanged = false;
						RequestedCursorType = AvaloniaCursorType.SizeAll;
					}
				}
				else
				{
					// Locked item: a press on a control point arms the locked candidate, while a
					// press on its body only selects it.
					if (HitTestControlPoint(hitItem, pos, proj) is { } lockedControlHit)
					{
						BeginLockedControlPointDragCandidate(hitItem, pos);
					}
				}
				return true;
			}

			// An empty-space click with something selected deselects it and is consumed; with
			// nothing selected the click is reported as unhandled.
			if (SelectedItem != null)
			{
				DeselectCurrentItem();
				RequestedCursorType = AvaloniaCursorType.Arrow;
				return true;
			}

			RequestedCursorType = AvaloniaCursorType.Arrow;
			return false;
		}

		/// <summary>
		/// 处理双击请求（目前用于点击编辑文本）。
		/// </summary>
		/// <param name="pos">双击位置。</param>
		/// <param name="proj">投影接口。</param>
		/// <returns>是否已处理双击。</returns>
		public bool OnDoubleClick(Point pos, IDrawingProjection proj)
		{
			// As in OnMouseDown, an open editor is submitted and the double click ends there.
			if (TrySubmitTextInputFromOutsideClick())
				return true;

			// 正在编辑文本时忽略双击，避免再次进入编辑态。
			if (_ctx?.State == DrawingToolState.WaitingForTextInput)
				return true;

			// 绘制中：允许不定锚工具（如计算向导）用双击结束还原。
			if (_ctx != null && _manager.ActiveToolType.HasValue)
			{
				var activeTool = DrawingToolRegistry.Get(_manager.ActiveToolType.Value);
				var snappedPos = ResolveSnappedPoint(pos);
				// Only tools with a negative RequiredAnchorCount may finish on double click, and
				// the draft is committed only if the tool handled it and reached OverAndSelected.
				if (activeTool != null
					&& activeTool.RequiredAnchorCount < 0
					&& activeTool.OnDoubleClick(_ctx, snappedPos)
					&& _ctx.State == DrawingToolState.OverAndSelected
					&& _pendingItem != null)
				{
					CommitPendingItem();
					return true;
				}
			}

			// Opening text editing by double click is offered only when no tool is active.
			if (!_manager.ActiveToolType.HasValue)
			{
				DrawingItem? hit = null;

				// 先判断当前选中的锚点文本
				if (SelectedItem != null)
				{
					// The selected item gets the first try, with a 5-unit hit tolerance, but only
					// if it passes the visibility filter, lies in the current indicator scope and
					// carries editable text.
					if ((_itemVisibilityFilter?.Invoke(SelectedItem) ?? true) &&
						IsItemInCurrentIndicatorScope(SelectedItem) &&
						IsEditableTextItem(SelectedItem))
					{
						var tool = DrawingToolRegistry.Get(SelectedItem.ToolType);
						if (tool?.HitTest(SelectedItem, pos, 5, proj) == true)
						{
							hit = SelectedItem;
						}
					}
				}

				// 如果当前选中项无命中，则在所有绘制项中按反向顺序逐一命中（后绘制的在上层）
				if (hit == null)
				{
					// Falls back to the general hit test; a hit on an item without editable text
					// leaves hit null and the double click unhandled.
					var hitItem = DrawingHitTester.HitTest(pos, _manager.Items, proj, _activeIndicatorId, _itemVisibilityFilter);
					if (hitItem != null && IsItemInCurrentIndicatorScope(hitItem) && IsEditableTextItem(hitItem))
					{
						hit = hitItem;
					}
				}

				if (hit != null)
				{
					// Double-clicking the selected item keeps it selected; a different hit
					// replaces the selection.
					if (!ReferenceEquals(SelectedItem, hit))
					{
						DeselectCurrentItem();
						SelectedItem = hit;
					}

					SelectedItem.IsSelected = true;

					var placement = ResolveTextEditOverlayPlacement(SelectedItem, proj);
					ShowTextEditOverlay(SelectedItem, placement);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Item types whose LineName is edited through the text overlay; this set gates both
		/// double-click editing and overlay cancellation.
		/// </summary>
		private static bool IsEditableTextItem(DrawingItem item)
		{
			return item.ToolType is DrawingToolType.Text or DrawingToolType.Callout
				or DrawingToolType.ArrowMarkUp or DrawingToolType.ArrowMarkDown
				or DrawingToolType.ArrowMarker;
		}

		/// <summary>
		/// Computes where the editor opens, in screen coordinates from the projection; KeyPoints[0]
		/// must exist because it is projected first. Position is the text box's top-left,
		/// HorizontalCenterX is the anchor's screen x for every type except Callout and Text, and
		/// no branch sets a preferred size or auto wrap.
		/// </summary>
		private static TextEditOverlayPlacement ResolveTextEditOverlayPlacement(DrawingItem item, IDrawingProjection proj)
		{
			var anchor = proj.Project(item.KeyPoints[0]);
			if (item.ToolType == DrawingToolType.Callout && item.KeyPoints.Count >= 2)
			{
				// A Callout with two points edits inside its text box rectangle; a Callout with
				// one point falls through to the default placement at the end.
				var textBoxRect = CalloutTool.ResolveTextBoxRect(item, proj);
				return new TextEditOverlayPlacement(
					textBoxRect.TopLeft,
					null,
					null,
					"Brush.TextPrimary",
					false);
			}

			if (item.ToolType == DrawingToolType.Text)
			{
				return new TextEditOverlayPlacement(
					anchor,
					null,
					null,
					"Brush.TextPrimary",
					false);
			}

			if (item.ToolType == DrawingToolType.ArrowMarkUp)
			{
				var textRect = ArrowMarkToolLayout.ResolveTextRect(item, anchor, true);
				return new TextEditOverlayPlacement(
					textRect.TopLeft,
					null,
					anchor.X,
					"Brush.TextPrimary",
					false);
			}

			if (item.ToolType == DrawingToolType.ArrowMarkDown)
			{
				var textRect = ArrowMarkToolLayout.ResolveTextRect(item, anchor, false);
				return new TextEditOverlayPlacement(
					textRect.TopLeft,
					null,
					anchor.X,
					"Brush.TextPrimary",
					false);
			}

			// ArrowMarker needs its second point to compute the text rectangle and uses its own
			// brush key; with fewer points it falls through to the default.
			if (item.ToolType == DrawingToolType.ArrowMarker && item.KeyPoints.Count >= 2)
			{
				var end = proj.Project(item.KeyPoints[1]);
				var textRect = ArrowMarkerTool.ResolveTextRect(item, anchor, end);
				return new TextEditOverlayPlacement(
					textRect.TopLeft,
					null,
					anchor.X,
					"Brush.Primary5",
					false);
			}

			return new TextEditOverlayPlacement(
				anchor,
				null,
				anchor.X,
				"Brush.TextPrimary",
				false);
		}

		/// <summary>
		/// 清除当前选中项。
		/// </summary>
		/// <param name="reason">清空原因（调用方方法名）。</param>
		public void ClearSelection([CallerMemberName] string reason = "")
		{
			// Logs only when an edit is open, naming the caller that CallerMemberName supplied.
			if (IsTextInputActive)
				LogHelper.Quote.LogInfo($"[Drawing.TextEdit] action=clear-selection, reason={reason}, pending={_pendingItem?.IsTextEditing ?? false}, existingSessions={_existingTextEditSessions.Count}");
			// Every open editor, for the draft, the selection or an existing-item session, is
			// cancelled before any state is dropped.
			CancelTextInputOverlayIfNeeded(_pendingItem);
			CancelTextInputOverlayIfNeeded(SelectedItem);
			// The keys are copied with ToArray because each cancellation removes its entry from
			// the dictionary being looped over.
			foreach (var editingItem in _existingTextEditSessions.Keys.ToArray())
				CancelTextInputOverlayIfNeeded(editingItem);
			// Then selection, draft, drag and pointer state are all reset; unlike CancelPending,
			// the active tool is left as it is.
			DeselectCurrentItem();
			_pendingItem = null;
			_ctx = null;
			_proj = null;
			_draggingSnapshot = null;
			_draggingItem = null;
			_draggingAnchorIndex = -1;
			_isDraggingWholeItem = false;
			_draggingExtraHandleIndex = -1;
			ClearLockedControlPointDragCandidate();
			_draggingStartPosition = default;
			_hasDraggingPositionChanged = false;
			_lastRawPoint = null;
			_lastSnappedPoint = null;
		}

		private void ShowTextInputOverlay(Point screenPos)
		{
			// Requires a draft in progress, and only Text and Callout drafts get an overlay.
			if (_ctx == null || _pendingItem == null)
				return;

			var editingTool = _pendingItem.ToolType;
			if (editingTool != DrawingToolType.Text && editingTool != DrawingToolType.Callout)
				return;

			var textTool = DrawingToolRegistry.Get(DrawingToolType.Text) as TextTool;
			if (textTool == null)
				return;

			// With a stored projection the editor follows the item's own layout; otherwise it
			// opens at the click position.
			var placement = _proj is { } proj
				? ResolveTextEditOverlayPlacement(_pendingItem, proj)
				: new TextEditOverlayPlacement(screenPos, null, null, "Brush.TextPrimary", false);

			// The draft and tool type are captured in locals so the callbacks refer to this draft
			// even after _pendingItem changes; CompletePendingTextInput compares against
			// _pendingItem to detect that.
			var editingItem = _pendingItem;
			// Flagged before the editor opens so IsTextInputActive blocks mouse move and up from
			// the start.
			editingItem.IsTextEditing = true;
			try
			{
				textTool.ShowTextInput(
					_ctx,
					placement.Position,
					string.Empty,
					_overlayContainer,
					text =>
					{
						CompletePendingTextInput(editingItem, editingTool, text);
					},
					80,
					placement.PreferredSize,
					placement.HorizontalCenterX,
					placement.ForegroundBrushKey,
					placement.AutoWrap,
					() =>
					{
						// Cancelling the editor discards the whole draft and deactivates the tool;
						// the flag is cleared first so CancelPending does not try to cancel this
						// editor again.
						editingItem.IsTextEditing = false;
						CancelPending();
						TextEditingCompleted?.Invoke();
					},
					text => ValidatePendingTextInputAsync(editingItem, text),
					ShowTextValidationWarning);
			}
			catch
			{
				// If opening the editor throws, the flag is undone so pointer handling is not left
				// blocked, then the exception propagates.
				editingItem.IsTextEditing = false;
				throw;
			}
		}

		/// <summary>
		/// 为已存在的画线项打开文字编辑覆盖层。
		/// </summary>
		/// <param name="item">已存在的画线项。</param>
		/// <param name="placement">文本编辑覆盖层定位。</param>
		private void ShowTextEditOverlay(DrawingItem item, TextEditOverlayPlacement placement)
		{
			var textTool = DrawingToolRegistry.Get(DrawingToolType.Text) as TextTool;
			if (textTool == null)
				return;

			// 进入编辑态前，取消可能进行的拖拽（避免编辑时误拖动）。
			_draggingSnapshot = null;
			_draggingItem = null;
			_draggingAnchorIndex = -1;
			_draggingExtraHandleIndex = -1;
			_isDraggingWholeItem = false;
			_hasDraggingPositionChanged = false;
			ClearLockedControlPointDragCandidate();

			// Editor padding; the arrow-mark types get ArrowTextEditorExtraWidth on top, giving
			// 85.
			const double placeholderPadding = 80d;
			var textBoxPlaceholderPadding = item.ToolType switch
			{
				DrawingToolType.ArrowMarkUp or DrawingToolType.ArrowMarkDown or DrawingToolType.ArrowMarker => placeholderPadding + ArrowTextEditorExtraWidth,
				_ => placeholderPadding,
			};

			// A separate context in EditingText state targets the existing item; it is not stored
			// in _ctx, so drawing state and ActiveDrawingState are unaffected.
			var context = new DrawingToolContextWithProjection
			{
				PendingItem = item,
				Projection = _proj,
				State = DrawingToolState.EditingText,
			};

			item.IsTextEditing = true;
			// The text at open time is kept to detect, at validation and commit, whether LineName
			// was changed by something else meanwhile.
			var originalText = item.LineName ?? string.Empty;
			// A new number replaces any earlier session for this item, so callbacks from an editor
			// opened before carry a stale number and are ignored.
			var editSession = ++_nextExistingTextEditSession;
			_existingTextEditSessions[item] = editSession;
			try
			{
				textTool.ShowTextInput(
					context,
					placement.Position,
					originalText,
					_overlayContainer,
					text =>
					{
						CompleteExistingTextInput(item, originalText, text, editSession);
					},
					textBoxPlaceholderPadding,
					placement.PreferredSize,
					placement.HorizontalCenterX,
					placement.ForegroundBrushKey,
					placement.AutoWrap,
					() =>
					{
						// Cancelling removes only this session's entry, leaving a later session on
						// the same item intact.
						TryRemoveExistingTextEditSession(item, editSession);
						item.IsTextEditing = false;
						TextEditingCompleted?.Invoke();
					},
					text => ValidateExistingTextInputAsync(item, originalText, text, editSession),
					ShowTextValidationWarning);
			}
			catch
			{
				// On failure to open, this session is removed and the flag undone before the
				// exception propagates.
				TryRemoveExistingTextEditSession(item, editSession);
				item.IsTextEditing = false;
				throw;
			}
		}

		private async Task<string> ValidatePendingTextInputAsync(DrawingItem editingItem, string text)
		{
			// An editor whose draft is no longer pending gets the conflict message.
			if (!ReferenceEquals(_pendingItem, editingItem))
				return TextEditConflictMessage;

			// Blank text needs no remote check.
			if (string.IsNullOrWhiteSpace(text))
				return string.Empty;

			try
			{
				var warningText = await _checkSensitiveWordAsync(text);
				// The draft is compared again after the await, since it may have been committed or
				// cancelled while the check ran.
				return ReferenceEquals(_pendingItem, editingItem) ? warningText : TextEditConflictMessage;
			}
			catch (Exception ex)
			{
				LogHelper.Quote.LogError($"[DrawingInteractionController] 新建画线文字校验失败: {ex}");
				return TextValidationUnavailableMessage;
			}
		}

		/// <summary>
		/// 完成新建画线项文字输入：将草稿提交为正式画线项。
		/// </summary>
		/// <param name="editingItem">正在编辑的画线项。</param>
		/// <param name="tool">画线项工具类型。</param>
		/// <param name="text">输入文本。</param>
		private void CompletePendingTextInput(DrawingItem editingItem, DrawingToolType tool, string text)
		{
			LogHelper.Quote.LogInfo($"[Drawing.TextEdit] action=commit-new, current={ReferenceEquals(_pendingItem, editingItem)}, length={text.Length}");
			// Stale editor: only clear its flag and raise TextEditingCompleted so the host
			// redraws; nothing is committed.
			if (!ReferenceEquals(_pendingItem, editingItem))
			{
				editingItem.IsTextEditing = false;
				TextEditingCompleted?.Invoke();
				return;
			}

			editingItem.IsTextEditing = false;
			// A Callout is committed even with empty text; a Text draft with empty text is
			// discarded as if cancelled.
			if (tool == DrawingToolType.Callout || !string.IsNullOrEmpty(text))
			{
				editingItem.LineName = text;
				CommitPendingItem();
				// After commit the item is deselected, so a text draft does not remain selected
				// even outside continuous mode where CommitPendingItem selects it.
				editingItem.IsSelected = false;
				if (ReferenceEquals(SelectedItem, editingItem))
					SelectedItem = null;
			}
			else
			{
				CancelPending();
			}

			TextEditingCompleted?.Invoke();
		}

		/// <summary>
		/// Same flow as ValidatePendingTextInputAsync, but staleness is judged by
		/// IsCurrentExistingTextEdit and unchanged text also skips the check.
		/// </summary>
		private async Task<string> ValidateExistingTextInputAsync(DrawingItem item, string originalText, string text, long editSession)
		{
			if (!IsCurrentExistingTextEdit(item, originalText, editSession))
				return TextEditConflictMessage;

			if (string.IsNullOrWhiteSpace(text) || string.Equals(text, originalText, StringComparison.Ordinal))
				return string.Empty;

			try
			{
				var warningText = await _checkSensitiveWordAsync(text);
				// Checked again after the await, because the session may have been replaced,
				// cancelled or committed while the check ran.
				return IsCurrentExistingTextEdit(item, originalText, editSession)
					? warningText
					: TextEditConflictMessage;
			}
			catch (Exception ex)
			{
				LogHelper.Quote.LogError($"[DrawingInteractionController] 编辑画线文字校验失败: {ex}");
				// On a check failure the conflict message still takes precedence if the session
				// went stale meanwhile.
				return IsCurrentExistingTextEdit(item, originalText, editSession)
					? TextValidationUnavailableMessage
					: TextEditConflictMessage;
			}
		}

		/// <summary>
		/// An existing-item edit is current only if the item is still in the manager, this session
		/// is its latest, the item is still flagged as editing and its LineName still equals the
		/// text it had when the editor opened.
		/// </summary>
		private bool IsCurrentExistingTextEdit(DrawingItem item, string originalText, long editSession)
		{
			return _manager.Items.Contains(item)
				&& _existingTextEditSessions.TryGetValue(item, out var currentSession)
				&& currentSession == editSession
				&& item.IsTextEditing
				&& string.Equals(item.LineName ?? string.Empty, originalText, StringComparison.Ordinal);
		}

		/// <summary>
		/// Removes the entry only while it still holds this session number; returns false for a
		/// stale or already removed session, which makes a second completion of the same session do
		/// nothing.
		/// </summary>
		private bool TryRemoveExistingTextEditSession(DrawingItem item, long editSession)
		{
			if (!_existingTextEditSessions.TryGetValue(item, out var currentSession)
				|| currentSession != editSession)
			{
				return false;
			}

			return _existingTextEditSessions.Remove(item);
		}

		private void CompleteExistingTextInput(DrawingItem item, string originalText, string text, long editSession)
		{
			LogHelper.Quote.LogInfo($"[Drawing.TextEdit] action=commit-existing, editSession={editSession}, current={IsCurrentExistingTextEdit(item, originalText, editSession)}, length={text.Length}");
			// The session is removed before anything else; when that fails, a newer session or a
			// cancellation owns the item and this callback returns without notifying.
			if (!TryRemoveExistingTextEditSession(item, editSession))
				return;

			// The item was deleted, stopped editing or had its text changed elsewhere: drop the
			// typed text and only notify.
			if (!_manager.Items.Contains(item)
				|| !item.IsTextEditing
				|| !string.Equals(item.LineName ?? string.Empty, originalText, StringComparison.Ordinal))
			{
				item.IsTextEditing = false;
				TextEditingCompleted?.Invoke();
				return;
			}

			// Text is written and the editing flag cleared before the manager's CommitItemModified
			// is called.
			item.LineName = text;
			item.IsTextEditing = false;
			_manager.CommitItemModified(item);
			LogHelper.Quote.LogInfo($"[Drawing.TextEdit] action=commit-existing-saved, editSession={editSession}");
			TextEditingCompleted?.Invoke();
		}

		/// <summary>
		/// Shows the warning for three seconds, anchored to the window that holds the overlay
		/// canvas when one is found; any display failure is only logged and does not reach the
		/// caller.
		/// </summary>
		private void ShowTextValidationWarning(string message)
		{
			try
			{
				var ownerWindow = _overlayContainer == null
					? null
					: Avalonia.Controls.TopLevel.GetTopLevel(_overlayContainer.GetCanvas()) as Avalonia.Controls.Window;
				GalvaRiaGlobalPromptService.ShowWarning(
					"内容校验",
					message,
					autoCloseAfter: TimeSpan.FromSeconds(3),
					anchorWindow: ownerWindow);
			}
			catch (Exception ex)
			{
				LogHelper.Quote.LogError($"[DrawingInteractionController] 展示画线文字校验提示失败: {ex}");
			}
		}

		/// <summary>在文本编辑态刷新当前文字输入器字号。</summary>
		internal void RefreshTextEditStyle(DrawingItem item)
		{
			// No-op when the Text tool is not registered.
			if (DrawingToolRegistry.Get(DrawingToolType.Text) is TextTool textTool)
				textTool.UpdateTextInputFontSize(item);
		}

		/// <summary>
		/// 取消当前选中的图元标记（一次调用只清一次，不向下走）。
		/// </summary>
		private void DeselectCurrentItem()
		{
			// No-op when nothing is selected.
			var prev = SelectedItem;
			if (prev == null)
				return;

			SelectedItem = null;
			prev.IsSelected = false;
		}

		/// <summary>
		/// 处理鼠标移动事件。
		/// </summary>
		/// <param name="pos">鼠标位置。</param>
		/// <param name="proj">坐标投影。</param>
		/// <param name="isPrimaryButtonPressed">平台报告的主键是否仍处于按下状态。</param>
		/// <returns>是否已处理。</returns>
		public bool OnMouseMove(Point pos, IDrawingProjection proj, bool isPrimaryButtonPressed = true)
		{
			// Moves are ignored while any editor is open, so neither the draft nor an edited item
			// changes under it.
			if (IsTextInputActive)
				return false;

			if (_ctx != null && _manager.ActiveToolType.HasValue)
			{
				RequestedCursorType = AvaloniaCursorType.Cross;

				var tool = DrawingToolRegistry.Get(_manager.ActiveToolType.Value);
				if (tool == null)
					return false;

				// In Drawing state the tool receives the raw position while the snapped one is
				// only recorded; in other states the tool receives the snapped point.
				var snappedPos = pos;
				if (_ctx.State == DrawingToolState.Drawing)
				{
					// 落点后进入跟随阶段：只允许吸附层改写光标坐标，不得反写已落锚点。
					RecordPointerPosition(pos);
				}
				else
				{
					snappedPos = ResolveSnappedPoint(pos);
				}

				return tool.OnMouseMove(_ctx, snappedPos);
			}

			// 工具已激活但尚未落下首个锚点：仅更新吸附后的光标位置。
			if (_manager.ActiveToolType.HasValue)
			{
				RequestedCursorType = AvaloniaCursorType.Cross;
				ResolveSnappedPoint(pos);
				return true;
			}

			if (_lockedControlPointDragCandidate != null)
			{
				// If the button is already up while the candidate is armed, the candidate is
				// dropped and the hover cursor restored.
				if (!isPrimaryButtonPressed)
				{
					ClearLockedControlPointDragCandidate();
					ResolveAndSetPointerCursor(pos, proj);
					return false;
				}

				RequestedCursorType = AvaloniaCursorType.No;
				// Needs at least 4 units of travel from the press point; see IsDragIntent.
				if (!_lockedInteractionNotified && IsDragIntent(_lockedControlPointPressPosition, pos))
				{
					_lockedInteractionNotified = true;
					LockedInteractionRequested?.Invoke(pos);
				}
				return true;
			}

			// Hover is resolved first; it returns early during a drag, so the cursor chosen at
			// press time remains.
			ResolveAndSetPointerCursor(pos, proj);

			if (_draggingItem != null)
			{
				// 附加控制点拖动优先级最高（特化工具专属控制块）。
				if (_draggingExtraHandleIndex >= 0)
				{
					var tool = DrawingToolRegistry.Get(_draggingItem.ToolType);
					if (tool != null)
					{
						// Handle drags are not snapped; the tool maps the raw position itself.
						MarkDraggingPositionChanged(pos);
						tool.DragExtraHandle(_draggingItem, _draggingExtraHandleIndex, pos, proj);
						return true;
					}
				}

				// 优先处理整体拖动（保存的拖动起始状态）。
				if (_isDraggingWholeItem)
				{
					// 整体平移不做磁吸：偏移量以图元局部坐标系为准。
					MarkDraggingPositionChanged(pos);
					DragWholeItem(pos, proj);
					return true;
				}

				// 其次处理单点锚点拖动。
				if (_draggingAnchorIndex >= 0)
				{
					// Anchor drags use the snapped point, unprojected to chart coordinates.
					var snappedLogicalPoint = ResolveSnappedPoint(pos);
					var targetAnchor = proj.Unproject(snappedLogicalPoint);
					// An index at or beyond the current key point count is not moved and the move
					// falls through as unhandled.
					if (_draggingAnchorIndex < _draggingItem.KeyPoints.Count)
					{
						MarkDraggingPositionChanged(pos);
						// Profit/loss lines move anchors through their helper; other types first
						// try the legacy second-anchor rule and assign the point directly only
						// when that rule does not apply.
						if (_draggingItem.ToolType is DrawingToolType.BullProfitLine or DrawingToolType.BearProfitLine)
						{
							ProfitLossLineRenderHelper.TryDragAnchor(_draggingItem, _draggingAnchorIndex, targetAnchor, proj);
						}
						else if (!DrawingLegacyAnchorRules.TryMoveLangSecondAnchor(_draggingItem, _draggingAnchorIndex, targetAnchor))
						{
							_draggingItem.KeyPoints[_draggingAnchorIndex] = targetAnchor;
						}
						return true;
					}
				}
			}

			// 绘制中由 Tool.OnMouseMove 接管预览。
			return false;
		}

		/// <summary>
		/// 处理鼠标松开事件。
		/// </summary>
		/// <param name="pos">鼠标位置。</param>
		/// <param name="proj">坐标投影。</param>
		/// <returns>是否已处理。</returns>
		public bool OnMouseUp(Point pos, IDrawingProjection proj)
		{
			// Releases are ignored while any editor is open, matching OnMouseMove.
			if (IsTextInputActive)
				return false;

			// Releasing a locked candidate only ends it; the item is never changed.
			if (_lockedControlPointDragCandidate != null)
			{
				ClearLockedControlPointDragCandidate();
				ResolveAndSetPointerCursor(pos, proj);
				return true;
			}

			// Release is resolved in the order extra handle, anchor, whole item.
			if (_draggingExtraHandleIndex >= 0)
			{
				// 先给工具一次 OnExtraHandleDragComplete 钩子，让它可以最终校准派生量
				var changed = false;
				// The tool's completion hook runs only when the pointer actually moved.
				if (_hasDraggingPositionChanged && _draggingItem != null)
				{
					var callChanged = DrawingToolRegistry.Get(_draggingItem.ToolType)?.OnExtraHandleDragComplete(_draggingItem) ?? false;
					changed |= callChanged;
				}

				_draggingExtraHandleIndex = -1;
				// When moved, the snapshot and live item form one undo record; if
				// RecordCurrentItemModified returns an item, that item becomes the selection.
				if (_hasDraggingPositionChanged && _draggingSnapshot != null && _draggingItem != null)
				{
					var modified = _manager.RecordCurrentItemModified(_draggingSnapshot, _draggingItem);
					if (modified != null)
					{
						SelectedItem = modified;
					}
				}
				else if (changed && _draggingItem != null)
				{
					_manager.CommitItemModified(_draggingItem);
				}

				_draggingSnapshot = null;
				_draggingItem = null;
				_hasDraggingPositionChanged = false;
				ResolveAndSetPointerCursor(pos, proj);
				return true;
			}

			if (_draggingAnchorIndex >= 0)
			{
				_draggingAnchorIndex = -1;
				// Same recording rule as for handle drags: undo record with a snapshot, direct
				// commit without one, nothing if the pointer never moved.
				if (_hasDraggingPositionChanged && _draggingSnapshot != null && _draggingItem != null)
				{
					var modified = _manager.RecordCurrentItemModified(_draggingSnapshot, _draggingItem);
					if (modified != null)
					{
						SelectedItem = modified;
					}
				}
				else if (_hasDraggingPositionChanged && _draggingItem != null)
				{
					_manager.CommitItemModified(_draggingItem);
				}
				_draggingSnapshot = null;
				_draggingItem = null;
				_hasDraggingPositionChanged = false;
				ResolveAndSetPointerCursor(pos, proj);
				return true;
			}

			if (_isDraggingWholeItem)
			{
				_isDraggingWholeItem = false;
				// Same recording rule as for anchor drags; the start position is also cleared here
				// because only whole-item drags read it as an offset base.
				if (_hasDraggingPositionChanged && _draggingSnapshot != null && _draggingItem != null)
				{
					var modified = _manager.RecordCurrentItemModified(_draggingSnapshot, _draggingItem);
					if (modified != null)
					{
						SelectedItem = modified;
					}
				}
				else if (_hasDraggingPositionChanged && _draggingItem != null)
				{
					_manager.CommitItemModified(_draggingItem);
				}
				_draggingSnapshot = null;
				_draggingItem = null;
				_draggingStartPosition = default;
				_hasDraggingPositionChanged = false;
				ResolveAndSetPointerCursor(pos, proj);
				return true;
			}

			// A tool may finish its draft on release; transient tools are discarded and finished
			// drafts committed, as on press.
			if (_ctx != null && _manager.ActiveToolType.HasValue)
			{
				var activeToolType = _manager.ActiveToolType.Value;
				var tool = DrawingToolRegistry.Get(activeToolType);
				var snappedPos = ResolveSnappedPoint(pos);
				if (tool != null && tool.OnMouseUp(_ctx, snappedPos))
				{

					if (tool.IsTransient)
					{
						CompleteTransientTool();
						return true;
					}

					if (_ctx.State == DrawingToolState.OverAndSelected && _pendingItem != null)
					{
						CommitPendingItem();
						return true;
					}
					// A handled release that leaves the draft unfinished is still consumed.
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Records the raw and snapped positions and returns the snapped one; without a snapper
		/// they are equal.
		/// </summary>
		private Point ResolveSnappedPoint(Point pos)
		{
			_lastRawPoint = pos;
			_lastSnappedPoint = _pointSnapper?.Invoke(pos) ?? pos;
			return _lastSnappedPoint.Value;
		}

		/// <summary>
		/// Same recording as ResolveSnappedPoint, for callers that keep using the raw point.
		/// </summary>
		private void RecordPointerPosition(Point pos)
		{
			_lastRawPoint = pos;
			_lastSnappedPoint = _pointSnapper?.Invoke(pos) ?? pos;
		}

		/// <summary>
		/// Hit-tests control points only on the current selection, and only while it is flagged
		/// selected, not filtered out, inside the indicator scope and, unless includeLocked,
		/// unlocked.
		/// </summary>
		private SelectedControlPointHit? HitTestSelectedControlPoint(Point pos, IDrawingProjection proj, bool includeLocked = false)
		{
			var item = SelectedItem;
			if (item == null || !item.IsSelected || (!includeLocked && item.IsLocked))
				return null;

			if (_itemVisibilityFilter?.Invoke(item) == false || !IsItemInCurrentIndicatorScope(item))
				return null;

			return HitTestControlPoint(item, pos, proj);
		}

		/// <summary>
		/// Extra handles take priority over anchors; a hit carries a non-negative index for one of
		/// them and -1 for the other.
		/// </summary>
		private static SelectedControlPointHit? HitTestControlPoint(DrawingItem item, Point pos, IDrawingProjection proj)
		{
			var tool = DrawingToolRegistry.Get(item.ToolType);

			var serverHandle = tool?.HitTestExtraHandle(pos, item, proj) ?? -1;
			if (serverHandle >= 0)
				return new SelectedControlPointHit(item, tool!, serverHandle, -1);

			var anchorIndex = FindNearestAnchorIndex(item, pos, proj);
			if (anchorIndex < 0)
				return null;

			return new SelectedControlPointHit(item, tool, -1, anchorIndex);
		}

		/// <summary>
		/// Arms a handle or anchor drag with a snapshot for undo, the start point for movement
		/// detection, and the cursor the tool asks for, or SizeWestEast when it gives none.
		/// </summary>
		private void BeginControlPointDrag(SelectedControlPointHit hit, Point position, IDrawingProjection proj)
		{
			_draggingItem = hit.Item;
			_draggingSnapshot = DrawingToolManager.CloneItem(hit.Item);
			_draggingStartPosition = position;
			_draggingExtraHandleIndex = hit.ExtraHandleIndex;
			_draggingAnchorIndex = hit.AnchorIndex;
			_isDraggingWholeItem = false;
			_hasDraggingPositionChanged = false;
			RequestedCursorType = hit.ExtraHandleIndex < 0
				? hit.Tool?.GetAnchorCursor(hit.Item, hit.AnchorIndex, proj) ?? AvaloniaCursorType.SizeWestEast
				: hit.Tool?.GetExtraHandleCursor(hit.Item, hit.ExtraHandleIndex, proj) ?? AvaloniaCursorType.SizeWestEast;
		}

		/// <summary>
		/// Clears hover marks and shows the No cursor so a locked point gives no edit feedback.
		/// </summary>
		private void BeginLockedControlPointDragCandidate(DrawingItem item, Point position)
		{
			_lockedControlPointDragCandidate = item;
			_lockedControlPointPressPosition = position;
			_lockedInteractionNotified = false;
			item.HoveredAnchorIndex = -1;
			HoveredExtraHandleIndex = -1;
			RequestedCursorType = AvaloniaCursorType.No;
		}

		private void ClearLockedControlPointDragCandidate()
		{
			_lockedControlPointDragCandidate = null;
			_lockedControlPointPressPosition = default;
			_lockedInteractionNotified = false;
		}

		private static bool IsDragIntent(Point start, Point current)
		{
			var delta = current - start;
			// Compares squared distance against 16, a 4-unit radius: from (10,10) to (13,12) gives
			// 9+4=13, not a drag; to (14,10) gives 16, a drag.
			return delta.X * delta.X + delta.Y * delta.Y >= 16;
		}

		/// <summary>
		/// Nothing changes during a drag; a filtered-out selection gives Arrow; a control point of
		/// the selection sets hover indices and a resize or No cursor; otherwise an unlocked item
		/// under the pointer gives Hand and anything else Arrow.
		/// </summary>
		private void ResolveAndSetPointerCursor(Point pos, IDrawingProjection proj)
		{
			if (_draggingItem != null)
			{
				return;
			}

			if (SelectedItem != null && _itemVisibilityFilter?.Invoke(SelectedItem) == false)
			{
				SelectedItem.HoveredAnchorIndex = -1;
				HoveredExtraHandleIndex = -1;
				RequestedCursorType = AvaloniaCursorType.Arrow;
				return;
			}

			var selectedControlHit = HitTestSelectedControlPoint(pos, proj, includeLocked: true);
			// HoveredAnchorIndex is written on the item and HoveredExtraHandleIndex on this
			// controller, both -1 when nothing is hovered.
			if (SelectedItem != null)
				SelectedItem.HoveredAnchorIndex = selectedControlHit?.AnchorIndex ?? -1;
			HoveredExtraHandleIndex = selectedControlHit?.ExtraHandleIndex ?? -1;

			if (selectedControlHit is { } controlHit)
			{
				if (controlHit.Item.IsLocked)
				{
					RequestedCursorType = AvaloniaCursorType.No;
					return;
				}

				RequestedCursorType = controlHit.ExtraHandleIndex < 0
					? controlHit.Tool?.GetAnchorCursor(controlHit.Item, controlHit.AnchorIndex, proj) ?? AvaloniaCursorType.SizeWestEast
					: controlHit.Tool?.GetExtraHandleCursor(controlHit.Item, controlHit.ExtraHandleIndex, proj) ?? AvaloniaCursorType.SizeWestEast;
				return;
			}

			var hitItem = DrawingHitTester.HitTest(pos, _manager.Items, proj, _activeIndicatorId, _itemVisibilityFilter);
			RequestedCursorType = hitItem != null && !hitItem.IsLocked
				? AvaloniaCursorType.Hand
				: AvaloniaCursorType.Arrow;
		}

		private void MarkDraggingPositionChanged(Point position)
		{
			// 0.01 tolerance on each axis: a move from x 100 to 100.005 does not count, to 100.02
			// does; once set the flag stays set for the rest of the drag even if the pointer
			// returns.
			if (Math.Abs(position.X - _draggingStartPosition.X) > 0.01
				|| Math.Abs(position.Y - _draggingStartPosition.Y) > 0.01)
			{
				_hasDraggingPositionChanged = true;
			}
		}

		/// <summary>
		/// Adds the draft, clears drawing state, then either keeps the tool active with nothing
		/// selected and a Cross cursor (continuous mode) or deactivates the tool and leaves the new
		/// item selected.
		/// </summary>
		private void CommitPendingItem()
		{
			if (_pendingItem == null)
				return;

			_manager.AddItem(_pendingItem);
			SelectedItem = _pendingItem;
			_pendingItem = null;
			_ctx = null;
			_proj = null;
			_lastRawPoint = null;
			_lastSnappedPoint = null;

			// 连续绘制模式下，保持工具激活等待下一点；否则清选退出绘制态
			if (IsContinuousMode)
			{
				// 仅清除视觉选中态，保留工具激活
				if (SelectedItem != null)
				{
					SelectedItem.IsSelected = false;
					SelectedItem = null;
				}
				RequestedCursorType = AvaloniaCursorType.Cross;
			}
			else
			{
				// SetActiveTool also raises ActiveToolChanged so the toolbar follows.
				SetActiveTool(null);
				RequestedCursorType = AvaloniaCursorType.Arrow;
			}
		}

		private void CompleteTransientTool()
		{
			// Drops draft and drag state without adding anything to the manager and without
			// touching the active tool or the selection.
			_pendingItem = null;
			_ctx = null;
			_proj = null;
			_draggingSnapshot = null;
			_draggingItem = null;
			_draggingAnchorIndex = -1;
			_isDraggingWholeItem = false;
			_draggingExtraHandleIndex = -1;
			_draggingStartPosition = default;
			_hasDraggingPositionChanged = false;
			_lastRawPoint = null;
			_lastSnappedPoint = null;
		}

		/// <summary>
		/// 取消未完成的草稿（保留已选中画线项）。
		/// </summary>
		public void CancelPending()
		{
			// Unlike CompleteTransientTool, this also closes a draft's editor and deactivates the
			// tool.
			CancelTextInputOverlayIfNeeded(_pendingItem);
			_pendingItem = null;
			_ctx = null;
			_proj = null;
			_draggingSnapshot = null;
			_draggingItem = null;
			_draggingAnchorIndex = -1;
			_isDraggingWholeItem = false;
			_draggingExtraHandleIndex = -1;
			_draggingStartPosition = default;
			_hasDraggingPositionChanged = false;
			_lastRawPoint = null;
			_lastSnappedPoint = null;
			SetActiveTool(null);
		}

		/// <summary>
		/// 切换工具/模式前：若正有草图则取消，但保留当前激活工具（如计算向导）。
		/// </summary>
		/// <returns>是否实际取消了草图。</returns>
		public bool CancelPendingButKeepActiveTool()
		{
			// 尚未落下首锚时，exclusive 切换不应把幂等设置输入框当作画线草图取消。
			var hasActiveSketch = _pendingItem != null || _ctx != null;
			// Nothing to cancel: returns false and changes no state.
			if (!hasActiveSketch)
				return false;

			// Same reset as CancelPending, except the active tool stays on.
			CancelTextInputOverlayIfNeeded(_pendingItem);
			_pendingItem = null;
			_ctx = null;
			_proj = null;
			_draggingSnapshot = null;
			_draggingItem = null;
			_draggingAnchorIndex = -1;
			_isDraggingWholeItem = false;
			_draggingExtraHandleIndex = -1;
			_draggingStartPosition = default;
			_hasDraggingPositionChanged = false;
			_lastRawPoint = null;
			_lastSnappedPoint = null;
			return true;
		}

		private void SetActiveTool(DrawingToolType? toolType)
		{
			_manager.ActivateTool(toolType);
			ActiveToolChanged?.Invoke(toolType);
		}

		private void CancelTextInputOverlayIfNeeded(DrawingItem? item)
		{
			// Acts only on an item currently editing editable text: clears its flag, removes any
			// session entry whatever its number, and asks the Text tool to close that item's
			// input.
			if (item == null || !item.IsTextEditing || !IsEditableTextItem(item))
				return;

			item.IsTextEditing = false;
			_existingTextEditSessions.Remove(item);
			if (DrawingToolRegistry.Get(DrawingToolType.Text) is TextTool textTool)
				textTool.CancelTextInput(item);
		}

		/// <summary>
		/// 切换当前选中项的锁定状态。
		/// </summary>
		/// <returns>是否执行了状态切换。</returns>
		public bool ToggleSelectedLock()
		{
			if (SelectedItem == null)
				return false;

			_manager.ToggleLock(SelectedItem);
			return true;
		}

		/// <summary>
		/// 删除当前选中项。
		/// </summary>
		/// <returns>是否执行了删除。</returns>
		public bool DeleteSelected()
		{
			if (SelectedItem == null)
				return false;

			var toDelete = SelectedItem;
			// An open editor on the item is closed first, then the item is deselected and removed
			// from the manager.
			CancelTextInputOverlayIfNeeded(toDelete);
			SelectedItem = null;
			toDelete.IsSelected = false;
			_manager.RemoveItem(toDelete);
			return true;
		}

		/// <summary>
		/// 清空当前绘图面板的所有画线栏。
		/// </summary>
		/// <returns>当前指标实际删除的栏数量。</returns>
		public ClearAllResult DeleteAll()
		{
			var clearResult = _manager.ClearAll();
			// Local state counts even when nothing was deleted, since a draft or drag may still
			// need clearing.
			var hasLocalInteractionState = _pendingItem != null
				|| _ctx != null
				|| _draggingItem != null
				|| _draggingSnapshot != null;

			// ClearSelection is skipped only when nothing was deleted, no local state exists and
			// nothing is selected.
			if (!clearResult.HasDeletedItems && !hasLocalInteractionState && SelectedItem == null)
				return clearResult;

			ClearSelection();
			return clearResult;
		}

		/// <summary>
		/// 查找鼠标位置附近的锚点索引。
		/// </summary>
		/// <param name="item">画线栏。</param>
		/// <param name="pos">鼠标位置。</param>
		/// <param name="proj">投影。</param>
		/// <returns>锚点索引；无命中返回 -1。</returns>
		internal static int FindNearestAnchorIndex(DrawingItem item, Point pos, IDrawingProjection proj)
		{
			// Only indices the tool marks editable are candidates, and out-of-range ones are
			// skipped. The closest anchor within 8 units wins; on equal distance the index met
			// first in the reverse loop, the later one in the list, is kept because a replacement
			// must be strictly closer.
			var nearestIndex = -1;
			var nearestDistance = double.PositiveInfinity;

			var editableAnchorIndices = DrawingToolRegistry.Get(item.ToolType)?.GetEditableAnchorIndices(item);
			if (editableAnchorIndices == null || editableAnchorIndices.Count == 0)
				return -1;

			for (var i = editableAnchorIndices.Count - 1; i >= 0; i--)
			{
				var keyPointIndex = editableAnchorIndices[i];
				if (keyPointIndex < 0 || keyPointIndex >= item.KeyPoints.Count)
					continue;

				var anchor = item.KeyPoints[keyPointIndex];
				var screenPos = proj.Project(anchor);
				var dist = DrawingToolHelper.Distance(screenPos, pos);
				if (dist is <= 8 && dist < nearestDistance)
				{
					nearestDistance = dist;
					nearestIndex = keyPointIndex;
				}
			}

			return nearestIndex;
		}

		/// <summary>
		/// Each key point is rebuilt from the snapshot, not from the previous move: projected,
		/// shifted by the total pointer delta since the press, and unprojected. A press at (100,50)
		/// and pointer at (130,40) give a delta of (30,-10) applied to every snapshot point, so
		/// repeated moves do not build on earlier rounding.
		/// </summary>
		private void DragWholeItem(Point currentPosition, IDrawingProjection proj)
		{
			if (_draggingItem == null || _draggingSnapshot == null)
				return;

			var delta = currentPosition - _draggingStartPosition;
			var count = Math.Min(_draggingItem.KeyPoints.Count, _draggingSnapshot.KeyPoints.Count);
			for (var i = 0; i < count; i++)
			{
				var screenPos = proj.Project(_draggingSnapshot.KeyPoints[i]);
				_draggingItem.KeyPoints[i] =
					proj.Unproject(screenPos + delta);
			}

			ShiftProfitLossConfiguredPrices(_draggingItem, _draggingSnapshot);
		}

		/// <summary>
		/// For profit/loss lines, configured profit and loss prices follow the first anchor's price
		/// change; a snapshot anchor at 10.0 moved to 10.5 turns a profit price of 12.0 into 12.5.
		/// Missing or NaN prices are left alone.
		/// </summary>
		private static void ShiftProfitLossConfiguredPrices(DrawingItem current, DrawingItem snapshot)
		{
			if (current.ToolType is not (DrawingToolType.BullProfitLine or DrawingToolType.BearProfitLine)
				|| current.KeyPoints.Count == 0
				|| snapshot.KeyPoints.Count == 0
				|| current.TwoConfig == null
				|| snapshot.TwoConfig == null)
			{
				return;
			}

			var priceDelta = current.KeyPoints[0].Price - snapshot.KeyPoints[0].Price;
			if (snapshot.TwoConfig.ProfitLine.Price is { } profitPrice && !double.IsNaN(profitPrice))
				current.TwoConfig.ProfitLine.Price = profitPrice + priceDelta;
			if (snapshot.TwoConfig.LossLine.Price is { } lossPrice && !double.IsNaN(lossPrice))
				current.TwoConfig.LossLine.Price = lossPrice + priceDelta;
		}

		private bool IsItemInCurrentIndicatorScope(DrawingItem item)
		{
			return DrawingToolManager.IsInIndicatorScope(item, _activeIndicatorId);
		}

		/// <summary>
		/// Where and how the text editor opens; in this file only Position, HorizontalCenterX and
		/// the brush key vary between item types.
		/// </summary>
		private readonly record struct TextEditOverlayPlacement(
			Point Position,
			Size? PreferredSize,
			double? HorizontalCenterX,
			string ForegroundBrushKey,
			bool AutoWrap)
		{
			public Point Position { get; init; } = Position;
			public Size? PreferredSize { get; init; } = PreferredSize;
			public double? HorizontalCenterX { get; init; } = HorizontalCenterX;
			public string ForegroundBrushKey { get; init; } = ForegroundBrushKey;
			public bool AutoWrap { get; init; } = AutoWrap;
		}

		/// <summary>
		/// Result of a control-point hit: the item, its tool, and either a handle index or an
		/// anchor index, the other being -1.
		/// </summary>
		private readonly record struct SelectedControlPointHit(
			DrawingItem Item,
			IDrawingTool Tool,
			int ExtraHandleIndex,
			int AnchorIndex)
		{
			public DrawingItem Item { get; init; } = Item;
			public IDrawingTool Tool { get; init; } = Tool;
			public int ExtraHandleIndex { get; init; } = ExtraHandleIndex;
			public int AnchorIndex { get; init; } = AnchorIndex;
		}
	}
}
