/*
 * Owns one lazily created FxPopup and ties it to a placement target and an owner window, reporting
 * events through the callbacks given to the constructor. Show opens the popup, subscribes to the
 * owner's Deactivated event, adds a tunnelling pointer-press handler, and starts a 150 ms timer
 * that calls the maintain-visible callback on each tick. Hide and Release remove these
 * subscriptions and stop the timer. Release also drops the popup, so the next EnsureCreated builds
 * a new one. The _isHiding flag stops the after-hide callback from running twice when the host
 * closes the popup itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.UI;

#pragma warning disable CS1591
namespace GalvaRia.CompositeControl.KeyboardElf
{
    internal sealed class KeyboardElfPopupHost : IDisposable
    {
        private readonly Func<FxPopup> _createPopup;
        private readonly Action _onOpened;
        private readonly Action _onOwnerDeactivated;
        private readonly Action _onOwnerPointerDismissRequested;
        private readonly Action _onMaintainVisible;
        private readonly Action _onAfterHide;
        private DispatcherTimer _placementTimer;
        /// <summary>
        /// Set while Hide or Release close the popup, so the Closed handler skips _onAfterHide;
        /// Hide calls it directly and Release never calls it.
        /// </summary>
        private bool _isHiding;
        /// <summary>
        /// Stops the dismiss callback from re-entering HandleOwnerPointerPressed while it runs.
        /// </summary>
        private bool _isClosingFromOwnerPointer;
        /// <summary>
        /// Records whether the pointer handler is on _ownerWindow, so the handler is added only
        /// once and removed only if it was added.
        /// </summary>
        private bool _ownerPointerHandlerAttached;
        private Window _ownerWindow;

        public KeyboardElfPopupHost(
            Func<FxPopup> createPopup,
            Action onOpened,
            Action onOwnerDeactivated,
            Action onOwnerPointerDismissRequested,
            Action onMaintainVisible,
            Action onAfterHide)
        {
            _createPopup = createPopup;
            _onOpened = onOpened;
            _onOwnerDeactivated = onOwnerDeactivated;
            _onOwnerPointerDismissRequested = onOwnerPointerDismissRequested;
            _onMaintainVisible = onMaintainVisible;
            _onAfterHide = onAfterHide;
        }

        public FxPopup Popup { get; private set; }

        public Control PlacementTarget { get; private set; }

        public bool IsVisible => Popup?.IsOpen ?? false;

        public bool IsPointerOver => Popup?.IsPointerOverPopup ?? false;

        public void EnsureCreated()
        {
            if (Popup != null)
            {
                return;
            }

            var popup = _createPopup();
            popup.Opened += (_, _) => _onOpened();
            // A close not started by Hide or Release still stops tracking, detaches from the owner
            // and reports through _onAfterHide.
            popup.Closed += (_, _) =>
            {
                StopTracking();
                DetachOwnerWindow();
                if (!_isHiding)
                {
                    _onAfterHide();
                }
            };

            Popup = popup;
        }

        public void Show(Control placementTarget, Window ownerWindow, bool takeFocus)
        {
            EnsureCreated();
            // The target is stored even when it is null; that leaves the popup closed and makes
            // HandleOwnerPointerPressed ignore presses.
            PlacementTarget = placementTarget;

            var popup = Popup;
            if (popup == null || placementTarget == null)
            {
                return;
            }

            popup.PlacementTarget = placementTarget;
            Avalonia.Controls.Primitives.Popup.SetTakesFocusFromNativeControl(popup, takeFocus);
            // Must come before AttachOwnerPointerHandler, which does nothing while _ownerWindow is
            // null.
            UpdateOwnerWindow(ownerWindow);
            AttachOwnerPointerHandler();
            StartTracking();
            popup.IsOpen = true;
        }

        public void Hide(bool notifyHidden, Action hiddenHandler)
        {
            var popup = Popup;
            if (_isHiding)
            {
                return;
            }

            bool wasOpen = popup?.IsOpen == true;
            // A popup that was never created or is already closed still gets its timer and owner
            // subscriptions cleaned up, but no callbacks run.
            if (popup == null || !wasOpen)
            {
                StopTracking();
                DetachOwnerWindow();
                return;
            }

            try
            {
                _isHiding = true;
                StopTracking();
                DetachOwnerWindow();
                popup.IsOpen = false;
                // Called here directly; a Closed event raised inside this block sees _isHiding set
                // and skips its own call.
                _onAfterHide();
            }
            finally
            {
                _isHiding = false;
            }

            // hiddenHandler runs only after the flag is cleared, and only when notifyHidden is
            // set.
            if (notifyHidden && hiddenHandler != null)
            {
                hiddenHandler();
            }
        }

        public void Release()
        {
            StopTracking();
            DetachOwnerWindow();
            PlacementTarget = null;

            var popup = Popup;
            // Popup is cleared before the popup closes, so it is already null in any Closed
            // callback, and the next Show creates a fresh popup.
            Popup = null;
            if (popup != null)
            {
                try
                {
                    _isHiding = true;
                    popup.IsOpen = false;
                    // Clears Child and PlacementTarget, so the dropped popup keeps no reference to
                    // the content or the target.
                    popup.Child = null;
                    popup.PlacementTarget = null;
                }
                finally
                {
                    _isHiding = false;
                }
            }
        }

        public void Dispose()
        {
            Release();
            // Release only stops the timer; Dispose also drops it, so any later StartTracking
            // builds a new one.
            _placementTimer?.Stop();
            _placementTimer = null;
        }

        private void StartTracking()
        {
            // The timer is built once and then reused; Start on a timer that is already running
            // does no harm.
            if (_placementTimer == null)
            {
                _placementTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(150)
                };
                _placementTimer.Tick += (_, _) => _onMaintainVisible();
            }

            _placementTimer.Start();
        }

        private void StopTracking()
        {
            _placementTimer?.Stop();
        }

        private void UpdateOwnerWindow(Window ownerWindow)
        {
            // When the window is unchanged, its existing subscriptions stay, and no second
            // Deactivated handler is added.
            if (ReferenceEquals(_ownerWindow, ownerWindow))
            {
                return;
            }

            DetachOwnerWindow();
            _ownerWindow = ownerWindow;
            if (_ownerWindow != null)
            {
                _ownerWindow.Deactivated += HandleOwnerWindowDeactivated;
            }
        }

        private void AttachOwnerPointerHandler()
        {
            if (_ownerWindow == null || _ownerPointerHandlerAttached)
            {
                return;
            }

            // Tunnel routing lets the window see a press before the pressed element does; presses
            // already marked handled are not delivered.
            _ownerWindow.AddHandler(
                InputElement.PointerPressedEvent,
                HandleOwnerPointerPressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);
            _ownerPointerHandlerAttached = true;
        }

        private void DetachOwnerWindow()
        {
            if (_ownerWindow == null)
            {
                return;
            }

            if (_ownerPointerHandlerAttached)
            {
                _ownerWindow.RemoveHandler(InputElement.PointerPressedEvent, HandleOwnerPointerPressed);
                // Reset so that a later Show can add the handler again to whichever window is the
                // owner then.
                _ownerPointerHandlerAttached = false;
            }

            _ownerWindow.Deactivated -= HandleOwnerWindowDeactivated;
            _ownerWindow = null;
        }

        private void HandleOwnerPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // A press on the placement target or any of its visual descendants keeps the popup
            // open; any other press in the owner window asks for dismissal.
            if (_isClosingFromOwnerPointer ||
                PlacementTarget == null ||
                IsVisualInside(e.Source, PlacementTarget))
            {
                return;
            }

            try
            {
                _isClosingFromOwnerPointer = true;
                _onOwnerPointerDismissRequested();
            }
            finally
            {
                _isClosingFromOwnerPointer = false;
            }
        }

        private void HandleOwnerWindowDeactivated(object sender, EventArgs e)
        {
            _onOwnerDeactivated();
        }

        private static bool IsVisualInside(object source, Control target)
        {
            // Walks up the visual parents of the press source; a source that is not a Visual
            // counts as outside.
            if (!(source is Visual visual))
            {
                return false;
            }

            Visual current = visual;
            while (current != null)
            {
                if (ReferenceEquals(current, target))
                {
                    return true;
                }

                current = current.GetVisualParent();
            }

            return false;
        }
    }
}
