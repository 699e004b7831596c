/*
 * Lets the user drag list items between list boxes with the mouse and drop them at a computed
 * position, handing the actual move to ListManagementViewModel. IsDragSource attaches pointer
 * handlers to an item control. A left press arms it, and moving past a small threshold starts
 * DoDragDropAsync with a marker-only payload. List boxes marked with IsDropTarget react to drag
 * events carrying that marker: they draw an insert indicator and a ghost on an overlay canvas, and
 * on drop call MoveItem with the target's displayed state and index. The dragged node and weak
 * references to the controls involved live in static fields, so one drag at a time is tracked;
 * they are reset in the finally block after the drag ends.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.UI;

namespace GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;

/// <summary>
/// マウスドラッグ＆ドロップでリスト項目を移動する添付プロパティ。
/// 左右のリストボックスに IsDragSource / IsDropTarget を付与して使用する。
///
/// ドロップ先決定ルール:
///   - ドロップ先 ListBox が属する表示状態（表示中／非表示）へ移動する
///   - ドロップ位置から挿入位置インデックスを計算して指定する
/// </summary>
public static class DragDropBehavior
{
    /// <summary>
    /// OnIsDragSourceChanged is passed in the coerce-callback slot, so it runs when a value is set
    /// and returns that value unchanged; setting true subscribes the pointer handlers on any
    /// Control.
    /// </summary>
    public static readonly AttachedProperty<bool> IsDragSourceProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "IsDragSource", typeof(DragDropBehavior), false, false, BindingMode.OneWay,
            null, OnIsDragSourceChanged);

    /// <summary>
    /// Same pattern as IsDragSource, but for ListBox targets: setting true subscribes the four
    /// DragDrop routed events through OnIsDropTargetChanged.
    /// </summary>
    public static readonly AttachedProperty<bool> IsDropTargetProperty =
        AvaloniaProperty.RegisterAttached<ListBox, bool>(
            "IsDropTarget", typeof(DragDropBehavior), false, false, BindingMode.OneWay,
            null, OnIsDropTargetChanged);

    public static readonly AttachedProperty<ListManagementViewModel?> ViewModelProperty =
        AvaloniaProperty.RegisterAttached<ListBox, ListManagementViewModel?>(
            "ViewModel", typeof(DragDropBehavior), null, false, BindingMode.OneWay);

    /// <summary>
    /// Border supplied by the view and positioned on the DragOverlay canvas as the insertion line;
    /// ShowInsertIndicator does nothing unless both this and DragOverlay are set.
    /// </summary>
    public static readonly AttachedProperty<Border?> InsertIndicatorProperty =
        AvaloniaProperty.RegisterAttached<ListBox, Border?>(
            "InsertIndicator", typeof(DragDropBehavior), null, false, BindingMode.OneWay);

    /// <summary>
    /// Canvas that hosts the indicator and the ghost and supplies the coordinate space for drop
    /// index math; without it GetDropIndex measures in the list box's own coordinates and the ghost
    /// is removed.
    /// </summary>
    public static readonly AttachedProperty<Canvas?> DragOverlayProperty =
        AvaloniaProperty.RegisterAttached<ListBox, Canvas?>(
            "DragOverlay", typeof(DragDropBehavior), null, false, BindingMode.OneWay);

    /// <summary>
    /// Drop handlers accept a drag only if its data holds DragMarkerKey under this format, so drags
    /// from elsewhere are ignored. The payload carries no item identity; the dragged item is read
    /// from _currentDraggedNode instead.
    /// </summary>
    private static readonly DataFormat<string> DragMarkerFormat = DataFormat.CreateStringApplicationFormat("GalvaRia.ListManagementView.DragItem");

    /// <summary>
    /// Non-null means the control has been armed by a left press on a non-pinned item; cleared by
    /// ClearDragState.
    /// </summary>
    private static readonly AttachedProperty<Point?> DragStartPointProperty =
        AvaloniaProperty.RegisterAttached<Control, Point?>(
            "DragStartPoint", typeof(DragDropBehavior), null, false, BindingMode.OneWay);

    /// <summary>
    /// The pressed event is kept because it is passed as the trigger event to DoDragDropAsync once
    /// the threshold is crossed.
    /// </summary>
    private static readonly AttachedProperty<PointerPressedEventArgs?> DragStartEventProperty =
        AvaloniaProperty.RegisterAttached<Control, PointerPressedEventArgs?>(
            "DragStartEvent", typeof(DragDropBehavior), null, false, BindingMode.OneWay);

    /// <summary>
    /// Stops further PointerMoved events from starting a second drag while the awaited drag is
    /// still running.
    /// </summary>
    private static readonly AttachedProperty<bool> IsDragInProgressProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "IsDragInProgress", typeof(DragDropBehavior), false, false, BindingMode.OneWay);

    /// <summary>
    /// Stored on the overlay canvas so RemoveDragGhost knows which Border it added; each overlay
    /// holds at most one ghost.
    /// </summary>
    private static readonly AttachedProperty<Border?> ActiveDragGhostProperty =
        AvaloniaProperty.RegisterAttached<Canvas, Border?>(
            "ActiveDragGhost", typeof(DragDropBehavior), null, false, BindingMode.OneWay);

    private const string DragMarkerKey = "GalvaRia.ListManagementView.DragItem";

    /// <summary>
    /// Shared by all list boxes using this behavior; set when a drag starts and nulled in
    /// ResetDragVisualState, which OnDrop relies on to reject drops with no active drag.
    /// </summary>
    private static ListItemNode? _currentDraggedNode;
    /// <summary>
    /// Weak references avoid keeping list boxes and controls alive through these static fields.
    /// </summary>
    private static WeakReference<ListBox>? _currentSourceListBox;
    private static WeakReference<Control>? _currentDragControl;
    private static WeakReference<ListBox>? _currentDropTargetListBox;
    private static WeakReference<Canvas>? _dragGhostOverlay;

    /// <summary>
    /// Checked per axis: a move of (5, 7) starts a drag because Y reaches 6, while (5, 5) does not.
    /// </summary>
    private const double DragStartThreshold = 6;
    private const double DraggingSourceOpacity = 0.35;
    private const double DragGhostOpacity = 0.9;
    /// <summary>
    /// Also used as the assumed row height when item containers cannot be measured, e.g. index 3
    /// falls back to 96.
    /// </summary>
    private const double DragGhostHeight = 32;
    /// <summary>
    /// Half of this is subtracted so the line is centred on the boundary between rows.
    /// </summary>
    private const double InsertIndicatorHeight = 2;

    public static bool GetIsDragSource(Control obj) => obj.GetValue(IsDragSourceProperty);

    public static void SetIsDragSource(Control obj, bool value) => obj.SetValue(IsDragSourceProperty, value);

    public static bool GetIsDropTarget(ListBox obj) => obj.GetValue(IsDropTargetProperty);

    public static void SetIsDropTarget(ListBox obj, bool value) => obj.SetValue(IsDropTargetProperty, value);

    public static ListManagementViewModel? GetViewModel(ListBox obj) => obj.GetValue(ViewModelProperty);

    public static void SetViewModel(ListBox obj, ListManagementViewModel? value) => obj.SetValue(ViewModelProperty, value);

    public static Border? GetInsertIndicator(ListBox obj) => obj.GetValue(InsertIndicatorProperty);

    public static void SetInsertIndicator(ListBox obj, Border? value) => obj.SetValue(InsertIndicatorProperty, value);

    public static Canvas? GetDragOverlay(ListBox obj) => obj.GetValue(DragOverlayProperty);

    public static void SetDragOverlay(ListBox obj, Canvas? value) => obj.SetValue(DragOverlayProperty, value);

    /// <summary>
    /// IsDragSource プロパティが変更されたとき、ドラッグハンドラを登録/解除する。
    /// </summary>
    private static bool OnIsDragSourceChanged(AvaloniaObject obj, bool value)
    {
        // Handlers are removed before being added so setting true twice does not subscribe them
        // twice.
        if (value)
        {
            if (obj is Control control)
            {
                control.PointerPressed -= OnItemPointerPressed;
                control.PointerMoved -= OnItemPointerMoved;
                control.PointerReleased -= OnItemPointerReleased;
                control.PointerCaptureLost -= OnItemPointerCaptureLost;

                control.PointerPressed += OnItemPointerPressed;
                control.PointerMoved += OnItemPointerMoved;
                control.PointerReleased += OnItemPointerReleased;
                control.PointerCaptureLost += OnItemPointerCaptureLost;
            }
        }
        else
        {
            if (obj is Control control)
            {
                control.PointerPressed -= OnItemPointerPressed;
                control.PointerMoved -= OnItemPointerMoved;
                control.PointerReleased -= OnItemPointerReleased;
                control.PointerCaptureLost -= OnItemPointerCaptureLost;
            }
        }
        return value;
    }

    /// <summary>
    /// IsDropTarget プロパティが変更されたとき、ドロップハンドラを登録/解除する。
    /// </summary>
    private static bool OnIsDropTargetChanged(AvaloniaObject obj, bool value)
    {
        if (value)
        {
            if (obj is ListBox listBox)
            {
                // Removal first prevents duplicate subscriptions; handledEventsToo lets drag
                // events already marked handled inside the ListBox still reach these handlers.
                listBox.RemoveHandler(DragDrop.DragEnterEvent, OnDragEnter);
                listBox.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
                listBox.RemoveHandler(DragDrop.DragLeaveEvent, OnDragLeave);
                listBox.RemoveHandler(DragDrop.DropEvent, OnDrop);

                listBox.AddHandler(DragDrop.DragEnterEvent, OnDragEnter, handledEventsToo: true);
                listBox.AddHandler(DragDrop.DragOverEvent, OnDragOver, handledEventsToo: true);
                listBox.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, handledEventsToo: true);
                listBox.AddHandler(DragDrop.DropEvent, OnDrop, handledEventsToo: true);
            }
        }
        else
        {
            if (obj is ListBox listBox)
            {
                listBox.RemoveHandler(DragDrop.DragEnterEvent, OnDragEnter);
                listBox.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
                listBox.RemoveHandler(DragDrop.DragLeaveEvent, OnDragLeave);
                listBox.RemoveHandler(DragDrop.DropEvent, OnDrop);
            }
        }
        return value;
    }

    /// <summary>
    /// ドラッグ対象要素のポインターが押下されたとき、開始地点を記録する。
    /// </summary>
    private static void OnItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // Only a left press arms a drag; other buttons leave the control untouched.
        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // 固定項目（IsPinned）はドラッグ開始対象としない
        if (control.DataContext is ListItemNode itemNode && itemNode.IsPinned)
        {
            return;
        }

        // ドラッグ開始地点を記録
        control.SetValue(DragStartPointProperty, e.GetPosition(control));
        // Together with the start point this arms the control; the capture below keeps
        // PointerMoved arriving even if the pointer leaves the control.
        control.SetValue(DragStartEventProperty, e);

        // ポインターをキャプチャ（移動中もイベントを受信できるようにする）
        e.Pointer.Capture(control);
    }

    /// <summary>
    /// ドラッグ対象要素のポインターが移動したとき、閾値を超えたらドラッグ操作を開始する。
    /// </summary>
    private static async void OnItemPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        try
        {
            // A drag is already in DoDragDropAsync for this control, so further moves are ignored.
            if (control.GetValue(IsDragInProgressProperty))
            {
                return;
            }

            var startPoint = control.GetValue(DragStartPointProperty);
            var startEvent = control.GetValue(DragStartEventProperty);
            // Nothing is armed, for example after a pinned press, a non-left press, or a release
            // that cleared the state.
            if (startPoint == null || startEvent == null)
            {
                return;
            }

            // 左ボタンが押されていない場合は操作をキャンセル
            if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
            {
                // The button was released without PointerReleased arriving here, so the press is
                // disarmed and capture released.
                ClearDragState(control, e.Pointer);
                return;
            }

            var delta = e.GetPosition(control) - startPoint.Value;
            // Until the pointer moves at least DragStartThreshold on one axis the press stays
            // armed and nothing else happens.
            if (Math.Abs(delta.X) < DragStartThreshold && Math.Abs(delta.Y) < DragStartThreshold)
            {
                return;
            }

            // The dragged node and the source list come from the visual ancestors, not from the
            // control itself.
            var listBoxItem = control.FindAncestorOfType<ListBoxItem>();
            var listBox = control.FindAncestorOfType<ListBox>();

            if (listBoxItem?.DataContext is not ListItemNode itemNode || listBox is null)
            {
                return;
            }

            // 固定項目（IsPinned）はドラッグできない
            if (itemNode.IsPinned)
            {
                // The press-time check read the control's own DataContext; this one checks the
                // ListBoxItem's node, which is what gets moved.
                return;
            }

            // ドラッグ操作を開始済みとしてマーク
            control.SetValue(IsDragInProgressProperty, true);

            // ドラッグ対象のノードとソース ListBox を記録
            _currentDraggedNode = itemNode;
            // Recorded before the drag starts because drop handlers on any target list box read
            // them during the await below.
            SetWeakReference<ListBox>(ref _currentSourceListBox, listBox);
            SetWeakReference<Control>(ref _currentDragControl, control);

            // ドラッグ元要素の視覚的フィードバック
            control.Opacity = DraggingSourceOpacity;
            // The "dragging" class lets styles react alongside the reduced opacity; both are
            // undone in ResetDragVisualState.
            control.Classes.Set("dragging", true);

            // The data carries only the marker string; HasDragMarker checks it on the target side.
            var dataTransfer = new DataTransfer();
            dataTransfer.Add(DataTransferItem.Create(DragMarkerFormat, DragMarkerKey));

            try
            {
                // The await lasts until the drag finishes, and OnDrop on a target runs during it;
                // the finally block then disarms the control and resets all shared state whether
                // or not a drop happened.
                await DragDrop.DoDragDropAsync(
                    startEvent,
                    dataTransfer,
                    DragDropEffects.Move);
            }
            finally
            {
                // ドラッグ終了後の視覚的クリーンアップ
                ClearDragState(control, e.Pointer);
                ResetDragVisualState();
            }
        }
        catch (Exception exception)
        {
            // Because the handler is async void, an exception here would otherwise escape to the
            // dispatcher; instead the state is reset and the error is logged.
            ClearDragState(control, e.Pointer);
            ResetDragVisualState();
            GalvaRia.Logging.LogHelper.Quote.LogError($"ListManagementView drag failed: {exception}");
        }
    }

    /// <summary>
    /// ドラッグ対象要素のポインターが解放されたとき、ドラッグ状態をクリアする。
    /// </summary>
    private static void OnItemPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // A release before the threshold, or after a drag, disarms the control and gives up its
        // capture.
        ClearDragState(control, e.Pointer);
    }

    /// <summary>
    /// ドラッグ対象要素のポインターキャプチャが失われたとき、ドラッグ状態をクリアする。
    /// </summary>
    private static void OnItemPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // No pointer is passed because capture is already gone, so ClearDragState only resets the
        // attached properties.
        ClearDragState(control, null);
    }

    /// <summary>
    /// ドロップ受け口の ListBox にドラッグが進入したとき、視覚フィードバックを更新する。
    /// </summary>
    private static void OnDragEnter(object? sender, DragEventArgs e)
    {
        // Only drags carrying the marker are accepted; Move is advertised and the event is marked
        // handled.
        if (sender is ListBox listBox && HasDragMarker(e))
        {
            listBox.Classes.Set("drag-over", true);
            UpdateDropVisuals(listBox, e);
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
        }
    }

    /// <summary>
    /// ドラッグ中にドロップ受け口の ListBox 上でポインター移動が続いているとき、視覚フィードバックを更新する。
    /// </summary>
    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        // Runs on every pointer move over the target, so the indicator and ghost follow the
        // pointer.
        if (sender is ListBox listBox && HasDragMarker(e))
        {
            listBox.Classes.Set("drag-over", true);
            UpdateDropVisuals(listBox, e);
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
        }
    }

    /// <summary>
    /// ドロップ受け口の ListBox からドラッグが退出したとき、視覚フィードバックを解除する。
    /// </summary>
    private static void OnDragLeave(object? sender, DragEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        // Runs for any drag, marker or not; the ghost stays on its overlay until it moves to
        // another overlay or the drag ends.
        listBox.Classes.Set("drag-over", false);
        HideInsertIndicator(listBox);
    }

    /// <summary>
    /// ドラッグ操作が完了したとき、ViewModel の移動処理に委譲する。
    /// ドロップ先 ListBox の表示状態と挿入位置インデックスを指定して移動する。
    /// </summary>
    private static void OnDrop(object? sender, DragEventArgs e)
    {
        if (sender is not ListBox targetListBox)
        {
            return;
        }

        // Visuals are cleared before any checks so they reset even when the drop is rejected.
        targetListBox.Classes.Set("drag-over", false);
        HideInsertIndicator(targetListBox);

        if (!HasDragMarker(e))
        {
            return;
        }

        // The node comes from the static state set by the source handler, not from the drag data.
        var draggedNode = _currentDraggedNode;
        if (draggedNode == null)
        {
            return;
        }

        // DropTarget が属する VM（移動先パネル）
        var viewModel = targetListBox.DataContext as ListManagementViewModel;
        // The view model is taken from the target's DataContext.
        if (viewModel == null)
        {
            return;
        }

        // ドロップ先パネルの表示状態を決定
        var targetDisplayedState = GetTargetDisplayedState(targetListBox, viewModel);
        // The target is bound to neither collection, so the drop is refused with no effect.
        if (targetDisplayedState == null)
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // For example, dropping above the middle of the third row in the list bound to
        // DisplayedItems calls MoveItem(node, true, 2).
        var targetIndex = GetDropIndex(targetListBox, e, draggedNode);
        var success = viewModel.MoveItem(draggedNode, targetDisplayedState.Value, targetIndex);

        // The result of MoveItem decides whether Move or None is reported back to the drag source.
        e.DragEffects = success ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// ドラッグデータトランスファーに ListManagementView 用のマーカーが含まれているか判定する。
    /// </summary>
    private static bool HasDragMarker(DragEventArgs e)
    {
        // A null DataTransfer or a missing format gives null, which fails the ordinal comparison.
        var value = e.DataTransfer?.TryGetValue(DragMarkerFormat);
        return string.Equals(value, DragMarkerKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// ドラッグ状態をクリアする（添付プロパティと一時変数を初期化）。
    /// </summary>
    private static void ClearDragState(Control? control, IPointer? pointer)
    {
        // Disarms the control so later moves do nothing until a new press.
        control?.SetValue(DragStartPointProperty, (Point?)null);
        control?.SetValue(DragStartEventProperty, (PointerPressedEventArgs?)null);
        control?.SetValue(IsDragInProgressProperty, false);

        // Capture is released only if this control holds it.
        if (pointer?.Captured == control)
        {
            pointer.Capture(null);
        }
    }

    /// <summary>
    /// ドラッグ操作完了後の視覚的フィードバックをリセットする。
    /// </summary>
    private static void ResetDragVisualState()
    {
        // ドラッグ元要素の見た目をリセット
        var dragControl = TryGetWeakReference(_currentDragControl);
        // Weak targets may already be collected, in which case the step is skipped.
        if (dragControl != null)
        {
            dragControl.Opacity = 1.0;
            dragControl.Classes.Set("dragging", false);
        }

        // ドラッグ元 ListBox のクラスをリセット
        var sourceListBox = TryGetWeakReference(_currentSourceListBox);
        if (sourceListBox != null)
        {
            // The source list is reset too, since it may also have been the drop target.
            sourceListBox.Classes.Set("drag-over", false);
            HideInsertIndicator(sourceListBox);
        }

        // ドロップ先 ListBox のクラスをリセット
        var dropTargetListBox = TryGetWeakReference(_currentDropTargetListBox);
        if (dropTargetListBox != null)
        {
            dropTargetListBox.Classes.Set("drag-over", false);
            HideInsertIndicator(dropTargetListBox);
        }

        // Removes the ghost from whichever overlay last held it.
        RemoveDragGhost();

        // 状態変数をクリア
        _currentDraggedNode = null;
        // Clearing these makes a later OnDrop with no active drag stop at the null-node check.
        _currentSourceListBox = null;
        _currentDropTargetListBox = null;
        _currentDragControl = null;
    }

    /// <summary>
    /// ドロップ先 ListBox が DisplayedItems に属するか AvailableItems に属するかを判定する。
    /// </summary>
    private static bool? GetTargetDisplayedState(ListBox listBox, ListManagementViewModel viewModel)
    {
        // Uses reference identity with the bound collection instances: true for DisplayedItems,
        // false for AvailableItems, null if ItemsSource is neither.
        if (ReferenceEquals(listBox.ItemsSource, viewModel.DisplayedItems))
        {
            return true;
        }

        if (ReferenceEquals(listBox.ItemsSource, viewModel.AvailableItems))
        {
            return false;
        }

        return null;
    }

    /// <summary>
    /// ドラッグポインター位置に基づいて挿入位置インジケーターとゴーストを更新する。
    /// </summary>
    private static void UpdateDropVisuals(ListBox targetListBox, DragEventArgs e)
    {
        // No drag started by this behavior is active, so nothing is drawn.
        if (_currentDraggedNode == null)
        {
            return;
        }

        // 前回のドロップ先をクリア
        var previousTarget = TryGetWeakReference(_currentDropTargetListBox);
        // When the pointer moves from one list to another, the old list's indicator is hidden.
        if (previousTarget != null && previousTarget != targetListBox)
        {
            HideInsertIndicator(previousTarget);
        }

        SetWeakReference(ref _currentDropTargetListBox, targetListBox);

        // Uses the same index rule as OnDrop, so the line shows where the drop would land.
        var dropIndex = GetDropIndex(targetListBox, e, _currentDraggedNode);
        ShowInsertIndicator(targetListBox, dropIndex);
        UpdateDragGhost(targetListBox, e);
    }

    /// <summary>
    /// 挿入位置インジケーター（水平線）を表示する。
    /// </summary>
    private static void ShowInsertIndicator(ListBox listBox, int targetIndex)
    {
        var indicator = GetInsertIndicator(listBox);
        var overlay = GetDragOverlay(listBox);
        if (indicator == null || overlay == null)
        {
            return;
        }

        // Width comes from the first container, or from the list when that width is not positive;
        // for example an unmeasured container of width 0 falls back to the list width.
        var firstItemContainer = listBox.ContainerFromIndex(0);
        var itemWidth = firstItemContainer?.Bounds.Width > 0
            ? firstItemContainer.Bounds.Width
            : Math.Max(0, listBox.Bounds.Width);
        // The line is left-aligned with the first container in overlay coordinates, or placed at 0
        // when there is no container or no shared visual tree.
        var listBoxOriginInOverlay = firstItemContainer?.TranslatePoint(new Point(), overlay);
        indicator.Width = itemWidth;
        Canvas.SetLeft(indicator, listBoxOriginInOverlay?.X ?? 0);
        Canvas.SetTop(indicator, GetInsertIndicatorTop(listBox, overlay, targetIndex));
        indicator.IsVisible = true;
    }

    /// <summary>
    /// 挿入位置インジケーターを非表示にする。
    /// </summary>
    private static void HideInsertIndicator(ListBox listBox)
    {
        var indicator = GetInsertIndicator(listBox);
        if (indicator != null)
        {
            indicator.IsVisible = false;
        }
    }

    /// <summary>
    /// 挿入位置インジケーターの Y 位置（挿入位置が 0〜全アイテム数のどの境界か）をオーバーレイ座標で計算する。
    /// </summary>
    private static double GetInsertIndicatorTop(ListBox listBox, Canvas overlay, int targetIndex)
    {
        // With an empty list the line sits at the top of the overlay.
        var itemCount = listBox.ItemCount;
        if (itemCount <= 0)
        {
            return 0;
        }

        // Keeps the line inside the overlay; for a 300-high overlay the top is capped at 298.
        var maxTop = Math.Max(0, overlay.Bounds.Height - InsertIndicatorHeight);
        // Insertion before the first item uses the top edge of item 0.
        if (targetIndex <= 0)
        {
            var top = TryGetItemBoundaryTop(listBox, overlay, 0);
            return Math.Clamp(top ?? 0, 0, maxTop);
        }

        // Insertion after the last item uses its bottom edge, or itemCount × 32 when it cannot be
        // measured (5 items gives 160).
        if (targetIndex >= itemCount)
        {
            var bottom = TryGetItemBoundaryBottom(listBox, overlay, itemCount - 1);
            return Math.Clamp(bottom ?? itemCount * DragGhostHeight, 0, maxTop);
        }

        var previousBottom = TryGetItemBoundaryBottom(listBox, overlay, targetIndex - 1);
        var nextTop = TryGetItemBoundaryTop(listBox, overlay, targetIndex);
        // Between items the line sits at the midpoint of the previous bottom and the next top:
        // bottoms at 64 and tops at 68 give 66, and subtracting 1 gives a top of 65. Fallbacks are
        // the next top, the previous bottom, then index × 32.
        var boundaryTop = previousBottom is { } bottomValue && nextTop is { } topValue
            ? (bottomValue + topValue) / 2
            : nextTop ?? previousBottom ?? targetIndex * DragGhostHeight;
        return Math.Clamp(boundaryTop - InsertIndicatorHeight / 2, 0, maxTop);
    }

    /// <summary>
    /// ListBox アイテムの上端 Y 座標（オーバーレイ座標系）をコンテナ実測値から取得する。
    /// </summary>
    private static double? TryGetItemBoundaryTop(ListBox listBox, Visual referenceVisual, int itemIndex)
    {
        // ContainerFromIndex yields null when no container exists for that index, so callers use
        // their fallbacks.
        var container = listBox.ContainerFromIndex(itemIndex);
        if (container is null)
        {
            return null;
        }

        // TranslatePoint returns null when the two visuals do not share a tree, and that null is
        // returned as is.
        var containerOrigin = container.TranslatePoint(new Point(0, 0), referenceVisual);
        return containerOrigin?.Y;
    }

    /// <summary>
    /// ListBox アイテムの下端 Y 座標（オーバーレイ座標系）をコンテナ実測値から取得する。
    /// </summary>
    private static double? TryGetItemBoundaryBottom(ListBox listBox, Visual referenceVisual, int itemIndex)
    {
        var container = listBox.ContainerFromIndex(itemIndex);
        if (container is null)
        {
            return null;
        }

        var containerOrigin = container.TranslatePoint(new Point(0, 0), referenceVisual);
        var containerHeight = container.Bounds.Height;
        // A null origin makes the sum null as well.
        return containerOrigin?.Y + containerHeight;
    }

    /// <summary>
    /// ドラッグ中のポインター位置に追随するゴーストを更新する。
    /// </summary>
    private static void UpdateDragGhost(ListBox listBox, DragEventArgs e)
    {
        if (_currentDraggedNode == null)
        {
            return;
        }

        var overlay = GetDragOverlay(listBox);
        // Without an overlay there is nowhere to draw, so any existing ghost is removed.
        if (overlay == null)
        {
            RemoveDragGhost();
            return;
        }

        var previousOverlay = TryGetWeakReference(_dragGhostOverlay);
        // When the drag moves to a list with a different overlay, the ghost is removed from the
        // old one.
        if (previousOverlay != null && previousOverlay != overlay)
        {
            RemoveDragGhost(previousOverlay);
        }
        SetWeakReference(ref _dragGhostOverlay, overlay);

        // The ghost is created once per overlay and reused on later DragOver events.
        var ghost = overlay.GetValue(ActiveDragGhostProperty);
        if (ghost == null)
        {
            ghost = CreateDragGhost(_currentDraggedNode);
            overlay.SetValue(ActiveDragGhostProperty, ghost);
            overlay.Children.Add(ghost);
        }

        var firstItemContainer = listBox.ContainerFromIndex(0);
        var itemWidth = firstItemContainer?.Bounds.Width > 0
            ? firstItemContainer.Bounds.Width
            : Math.Max(0, listBox.Bounds.Width);

        ghost.Width = itemWidth;

        var pointerInOverlay = e.GetPosition(overlay);
        var itemOriginInOverlay = firstItemContainer?.TranslatePoint(new Point(0, 0), overlay);
        // The ghost is centred vertically on the pointer and clamped: pointer Y 100 gives top 84,
        // and on a 300-high overlay the top never exceeds 268.
        var maxTop = Math.Max(0, overlay.Bounds.Height - DragGhostHeight);

        // Horizontally the ghost lines up with the item column rather than following the pointer.
        Canvas.SetLeft(ghost, itemOriginInOverlay?.X ?? 0);
        Canvas.SetTop(ghost, Math.Clamp(pointerInOverlay.Y - DragGhostHeight / 2, 0, maxTop));
    }

    /// <summary>
    /// ドラッグゴーストをオーバーレイから削除する。
    /// </summary>
    private static void RemoveDragGhost()
    {
        var overlay = TryGetWeakReference(_dragGhostOverlay);
        if (overlay != null)
        {
            RemoveDragGhost(overlay);
        }

        // Cleared even if the overlay was already collected.
        _dragGhostOverlay = null;
    }

    /// <summary>
    /// 指定された Canvas オーバーレイからドラッグゴーストを削除する。
    /// </summary>
    private static void RemoveDragGhost(Canvas overlay)
    {
        // The ghost tracked on this overlay is the one removed; an overlay without one is left
        // unchanged.
        var ghost = overlay.GetValue(ActiveDragGhostProperty);
        if (ghost == null)
        {
            return;
        }

        overlay.Children.Remove(ghost);
        overlay.SetValue(ActiveDragGhostProperty, null);
    }

    /// <summary>
    /// ドラッグ中のアイテムを示す半透明のゴーストを生成する。
    /// </summary>
    private static Border CreateDragGhost(ListItemNode node)
    {
        // The ghost copies a row's layout: state icon, trimmed name, and drag handle in three
        // columns.
        var container = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        container.SetColumnSpacingMetric(ComponentMetricKeys.MarginSm);

        // The icon reflects whether the node is currently displayed.
        var stateIcon = new GalvaRiaIcon
        {
            IconKey = node.IsDisplayed ? FigmaIconKeys.FillMinusCircle24 : FigmaIconKeys.FillAddSquare24,
            FillColorKey = "Brush.IconSecondary",
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(stateIcon, 0);
        container.Children.Add(stateIcon);

        var text = new FxTextBlock
        {
            Text = node.Name,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.SetForegroundKey("Brush.TextPrimary");
        FxComponentThemeBinder.SetPreserveFontSizeBinding(text, true);
        text.SetFontSizeKey(FontKeys.Smallest);
        Grid.SetColumn(text, 1);
        container.Children.Add(text);

        var dragHandle = new GalvaRiaIcon
        {
            IconKey = FigmaIconKeys.CommonDragHandle24,
            FillColorKey = "Brush.IconSecondary",
            SizePattern = IconSizePattern.Large,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dragHandle, 2);
        container.Children.Add(dragHandle);

        // Hit testing is off so the ghost does not become the element under the pointer, and
        // ZIndex 100 draws it above siblings with lower ZIndex.
        var border = new Border
        {
            Height = DragGhostHeight,
            Opacity = DragGhostOpacity,
            IsHitTestVisible = false,
            Child = container,
            ZIndex = 100
        };
        border.SetBackgroundKey("Brush.SurfaceQuaternary2");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        border.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone);

        return border;
    }

    private static void SetWeakReference<T>(ref WeakReference<T>? reference, T? value) where T : class
    {
        // A null value clears the reference instead of wrapping null.
        reference = value is null ? null : new WeakReference<T>(value);
    }

    private static T? TryGetWeakReference<T>(WeakReference<T>? reference) where T : class
    {
        // Returns null both when no reference is stored and when its target has been collected.
        return reference is not null && reference.TryGetTarget(out var value)
            ? value
            : null;
    }

    /// <summary>
    /// ドロップ座標から挿入位置インデックスを算出する。
    /// 各アイテムの上端と下端の中点を境界として判定する。
    /// </summary>
    private static int GetDropIndex(ListBox targetListBox, DragEventArgs e, ListItemNode draggedNode)
    {
        // An empty list always yields index 0.
        var itemCount = targetListBox.ItemCount;
        if (itemCount <= 0)
        {
            return 0;
        }

        // The overlay, or else the list box, is the shared coordinate space for both the pointer
        // and the container bounds, so they can be compared directly.
        var coordinateVisual = GetDragOverlay(targetListBox) as Visual ?? targetListBox;
        var dropY = e.GetPosition(coordinateVisual).Y;

        // Returns the first item whose midpoint lies below the pointer. With rows 0–32, 32–64 and
        // 64–96, Y 40 gives 1 and Y 90 gives 3, which means insertion at the end; unmeasurable
        // items are skipped.
        for (var index = 0; index < itemCount; index++)
        {
            var itemTop = TryGetItemBoundaryTop(targetListBox, coordinateVisual, index);
            var itemBottom = TryGetItemBoundaryBottom(targetListBox, coordinateVisual, index);
            if (itemTop.HasValue && itemBottom.HasValue && dropY < (itemTop.Value + itemBottom.Value) / 2)
            {
                return index;
            }
        }

        return itemCount;
    }
}
