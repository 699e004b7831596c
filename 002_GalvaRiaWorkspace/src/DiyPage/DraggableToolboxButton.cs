/*
 * Turns a toolbox button into the source of either a click or a drag for its WidgetType string.
 * Pressing the left button captures the pointer and records the press point. Moving 5 px or more
 * on either axis starts a drag, and later moves report screen positions until release completes
 * it. A release without that movement counts as a click, and so does Enter or Space while not
 * pressed. Escape, CancelDrag or lost capture end the gesture, raising DragCanceled only if a drag
 * had started.
 */
using Avalonia;
using Avalonia.Input;
using GalvaRia.UI;
using System;

namespace GalvaRia.Workspace.DiyPage
{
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
        public event Action<string, PixelPoint>? DragStarted;
        public event Action<PixelPoint>? DragDelta;
        public event Action<PixelPoint>? DragCompleted;
        public event Action? DragCanceled;

        /// <summary>
        /// _isDown marks a left press still in progress. _isDragging turns true only after the
        /// threshold is crossed, and every path that clears _isDown clears it too.
        /// </summary>
        private bool _isDown;
        private bool _isDragging;
        private IPointer? _capturedPointer;
        private Point _pressPos;
        private const double DragThreshold = 5; // 拖拽判定阈值（px）

        public void CancelDrag()
        {
            var wasDragging = _isDragging;
            _isDown = false;
            _isDragging = false;
            // Both flags are cleared before capture is released. When Capture(null) triggers
            // OnPointerCaptureLost, it finds _isDown false and does not raise DragCanceled a
            // second time.
            var pointer = _capturedPointer;
            _capturedPointer = null;
            pointer?.Capture(null);
            if (wasDragging)
            {
                DragCanceled?.Invoke();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (_isDown && e.Key == Key.Escape)
            {
                CancelDrag();
                e.Handled = true;
                return;
            }

            // Keyboard activation is ignored while a press is active, so it cannot fire a click in
            // the middle of a drag.
            if (!_isDown && e.Key is Key.Enter or Key.Space)
            {
                WidgetClicked?.Invoke(this, WidgetType);
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                _isDown = true;
                _isDragging = false;
                _pressPos = e.GetPosition(this);
                _capturedPointer = e.Pointer;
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
                    // 按下后移动超过阈值才视为拖拽
                    if (Math.Abs(pos.X - _pressPos.X) >= DragThreshold ||
                        Math.Abs(pos.Y - _pressPos.Y) >= DragThreshold)
                    {
                        // Example: a press at (10,10) followed by a move to (13,15) starts a drag,
                        // because Y moved 5 even though X moved only 3.
                        _isDragging = true;
                        // Positions go out in screen pixels as PixelPoint, not in this control's
                        // coordinates.
                        DragStarted?.Invoke(WidgetType, this.PointToScreen(pos));
                    }
                }
                else
                {
                    DragDelta?.Invoke(this.PointToScreen(pos));
                }
                // Moves are marked handled for the whole press, including those below the
                // threshold.
                e.Handled = true;
            }
            base.OnPointerMoved(e);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            if (_isDown)
            {
                _isDown = false;
                _capturedPointer = null;
                // Capture is released after _isDown is cleared, so the capture-lost handler has
                // nothing left to do.
                e.Pointer.Capture(null);
                if (_isDragging)
                {
                    _isDragging = false;
                    DragCompleted?.Invoke(this.PointToScreen(e.GetPosition(this)));
                }
                else
                {
                    // 未拖拽，视为单击
                    WidgetClicked?.Invoke(this, WidgetType);
                }
            }
            base.OnPointerReleased(e);
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            _capturedPointer = null;
            if (_isDown)
            {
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
}
