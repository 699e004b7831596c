/*
 * Turns a left-button press on a toolbox button into either a click or a drag, depending on how
 * far the pointer moves while captured. A press captures the pointer and records its start point.
 * A move of at least DragThreshold on either axis starts a drag, and later moves report screen
 * positions. Release ends with DragCompleted or WidgetClicked, and losing capture during a drag
 * raises DragCanceled.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalvaRia.UI;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// 工具栏上的可拖拽按钮。
/// 小幅移动 → 触发 WidgetClicked；大幅拖拽 → 触发 DragStarted/DragCompleted 事件。
/// </summary>
internal class DraggableToolboxButton : FxButton
{
    public static readonly StyledProperty<string> WidgetTypeProperty =
        AvaloniaProperty.Register<DraggableToolboxButton, string>(nameof(WidgetType), string.Empty);

    public string WidgetType
    {
        get => GetValue(WidgetTypeProperty);
        set => SetValue(WidgetTypeProperty, value);
    }

    public event EventHandler<string>? WidgetClicked;

    /// <summary>
    /// 拖拽开始（鼠标按下并移动超过阈值）。参数：组件 WidgetType, 屏幕坐标
    /// </summary>
    public event Action<string, PixelPoint>? DragStarted;

    /// <summary>
    /// 拖拽移动中。参数：屏幕坐标
    /// </summary>
    public event Action<PixelPoint>? DragDelta;

    /// <summary>
    /// 拖拽结束（鼠标释放）。参数：屏幕坐标
    /// </summary>
    public event Action<PixelPoint>? DragCompleted;

    /// <summary>
    /// 拖拽取消（PointerCaptureLost）
    /// </summary>
    public event Action? DragCanceled;

    private bool _isDown;
    private bool _isDragging;
    private Point _pressPos;
    /// <summary>
    /// The threshold is checked per axis, not as a distance: moving 4 in X and 4 in Y is still a
    /// click, while 5 in X alone starts a drag.
    /// </summary>
    private const double DragThreshold = 5;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _isDown = true;
            _isDragging = false;
            _pressPos = e.GetPosition(this);
            // Capture keeps move and release events arriving even when the pointer leaves the
            // button.
            e.Pointer.Capture(this);
        }
        base.OnPointerPressed(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_isDown)
        {
            var pos = e.GetPosition(this);

            if (!_isDragging)
            {
                if (Math.Abs(pos.X - _pressPos.X) >= DragThreshold ||
                    Math.Abs(pos.Y - _pressPos.Y) >= DragThreshold)
                {
                    _isDragging = true;
                    // The reported start position is where the threshold was crossed, not the
                    // press point.
                    DragStarted?.Invoke(WidgetType, this.PointToScreen(pos));
                }
            }
            else
            {
                DragDelta?.Invoke(this.PointToScreen(pos));
            }

            // Every move is marked handled while the button is held down.
            e.Handled = true;
        }
        base.OnPointerMoved(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_isDown)
        {
            _isDown = false;
            // _isDown is cleared before capture is released, so any capture-lost notification
            // caused by this call is ignored.
            e.Pointer.Capture(null);

            if (_isDragging)
            {
                _isDragging = false;
                var pos = e.GetPosition(this);
                DragCompleted?.Invoke(this.PointToScreen(pos));
            }
            else
            {
                WidgetClicked?.Invoke(this, WidgetType);
            }
        }
        base.OnPointerReleased(e);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        if (_isDown)
        {
            // Losing capture before a drag starts ends the press silently, with no click and no
            // cancel event.
            _isDown = false;
            if (_isDragging)
            {
                _isDragging = false;
                DragCanceled?.Invoke();
            }
        }
        base.OnPointerCaptureLost(e);
    }
}
