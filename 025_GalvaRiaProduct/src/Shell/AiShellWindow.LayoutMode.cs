/*
 * Switches the shell window between three layouts, "split", "aiExpanded" and "nativeExpanded", by
 * resizing the chat column, the splitter column and the native column of the body grid and by
 * toggling the web view and native panel. Public requests go through RequestLayoutMode, which
 * records the intent and lets SetLayoutModeCore apply the final state at once; it may then rewind
 * the chat column to its on-screen width and animate it to the target with a timer that ticks
 * every 16 ms. Only one animation is held at a time in _layoutAnimation. StopLayoutAnimation runs
 * its pending completion and raises the settle events, while CancelLayoutAnimation drops it
 * silently and leaves the caller to raise CopilotLayoutSettled. Splitter pointer events feed
 * ResizeMiddlePane in begin, move, end and cancel phases matched by a gesture id, and
 * UpdateSplitConstraints recomputes the column limits after changes.
 */
using System;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Platform;using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.UI;
using System.Diagnostics;
using GalvaRia.Product.Login;
using GalvaRia.Product.Shell.Copilot;
using Avalonia.Media.Immutable;
using System.Linq;
using Avalonia.Interactivity;
using GalvaRia.Util;
using System.Windows.Input;
using GalvaRia.Interface.Settings;
using GalvaRia.Product.Settings;

namespace GalvaRia.Product.Shell
{
    public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
    {
        /// <summary>
        /// Collapses the chat and splitter columns to zero and gives all width to the native
        /// column, which is shown unless the AI dialog is open. Unlike the detached branch of
        /// UpdateSplitConstraints, it also sets the native width to one star and sets native
        /// visibility.
        /// </summary>
        void ApplyDetachedLayout()
        {
            RefreshContentCardFrames();
            _splitterHitArea.IsVisible = false;
            ChatColumnDefinition.MinWidth = 0;
            ChatColumnDefinition.MaxWidth = 0;
            ChatColumnDefinition.Width = new GridLength(0);
            ((Grid)_body).ColumnDefinitions[1].Width = new GridLength(0);
            NativeColumnDefinition.MinWidth = 0;
            NativeColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
            _nativePanel.IsVisible = !_aiDialogOpen;
            _nativeHeader.IsVisible = !_aiDialogOpen;
        }

        public void SetLayoutMode(string mode)
        {
            // Bumping _layoutIntentRevision marks a new layout intent before it is applied, and
            // this entry always asks for a conversation when the result is split.
            _layoutIntentRevision++;
            SetLayoutModeCore(mode, requestConversation: true);
        }

        void SetLayoutModeCore(string mode, bool requestConversation = true)
        {
            if (_closed) return;
            // Any other string throws rather than being ignored, so callers must pass exactly one
            // of the three layout names.
            if (mode != "split" && mode != "aiExpanded" && mode != "nativeExpanded")
                throw new ArgumentException("Unsupported terminal layout.", nameof(mode));
            // Leaving system settings is tried before the mode comparison; if that exit does not
            // complete, the request is dropped.
            if (!CompleteSystemSettingsExit()) return;
            if (mode == _layoutMode) return;
            DismissHomeHistory(false);
            // While startup is pending only nativeExpanded is accepted, and other modes return
            // without changing any state.
            if (_startupPending && mode != "nativeExpanded")
                return;
            // The animation is cancelled rather than stopped, so its completion cannot run against
            // the new mode; the settle event is raised at the end instead.
            bool layoutAnimationCanceled = CancelLayoutAnimation();
            // Before leaving split, the live sidebar width is saved into _chatWidth so a later
            // return to split restores it. This is skipped while floating or dragging.
            if (_layoutMode == "split" && !_assistantFloating && !_splitDragging)
                _chatWidth = SplitSidebarWidth;
            _layoutMode = mode;
            // Any splitter drag in progress is abandoned, because the new mode may not show the
            // splitter at all.
            _resizeGesture = null;
            _splitDragging = false;
            ReleaseSplitterPointer();
            if (_copilotDetached)
                ApplyDetachedLayout();
            else
                ApplyEmbeddedLayoutMode();
            NotifyLayoutChanged();
            if (mode == "split" && requestConversation)
                CopilotConversationRequested?.Invoke();
            // The settle event fires here only if an animation was actually interrupted, so
            // listeners waiting for it still get exactly one signal.
            if (layoutAnimationCanceled)
                CopilotLayoutSettled?.Invoke();
        }

        void ApplyEmbeddedLayoutMode()
        {
            // Uses ProjectedCopilotLayoutMode rather than _layoutMode, so visibility and widths
            // follow the projected layout.
            PlaceWebView();
            // The web view is raised above native content while the AI dialog or the native
            // history overlay covers it.
            _webView.ZIndex = _aiDialogOpen || IsNativeHistoryOverlay ? 200 : 0;
            UpdateSplitConstraints();
            string layout = ProjectedCopilotLayoutMode;
            // The web view stays visible outside nativeExpanded and whenever the dialog or overlay
            // needs it; native parts hide in aiExpanded and under the dialog.
            bool webVisible = layout != "nativeExpanded" || _aiDialogOpen || IsNativeHistoryOverlay;
            bool nativeVisible = layout != "aiExpanded" && !_aiDialogOpen;
            _webView.IsVisible = webVisible;
            _nativePanel.IsVisible = nativeVisible;
            _nativeHeader.IsVisible = nativeVisible;
            if (layout == "aiExpanded")
                ApplyWebWorkspaceColumns();
            else
            {
                // Example: with _chatWidth 420 and a MaxWidth of 360 set by
                // UpdateSplitConstraints, split gets a 360-wide chat column, and nativeExpanded
                // gets 0.
                ChatColumnDefinition.Width = layout == "nativeExpanded"
                    ? new GridLength(0)
                    : new GridLength(Math.Min(_chatWidth, ChatColumnDefinition.MaxWidth));
                ((Grid)_body).ColumnDefinitions[1].Width = new GridLength(layout == "split" ? 8 : 0);
                NativeColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
            }
        }

        public void SetAiDialogOpen(bool open)
        {
            // In the embedded case, opening or closing the dialog changes only visibility and
            // stacking, never column widths. The detached case reapplies the whole detached
            // layout.
            if (_closed || _aiDialogOpen == open) return;
            _layoutIntentRevision++;
            bool layoutAnimationCanceled = CancelLayoutAnimation();
            _aiDialogOpen = open;
            RefreshShellNavigationState();
            if (_copilotDetached)
            {
                ApplyDetachedLayout();
                if (layoutAnimationCanceled)
                    CopilotLayoutSettled?.Invoke();
                return;
            }
            // The splitter can be used only in split with no dialog covering it.
            _splitterHitArea.IsVisible = !open && _layoutMode == "split";
            PlaceWebView();
            _webView.ZIndex = open ? 200 : 0;
            _nativePanel.IsVisible = !open && _layoutMode != "aiExpanded";
            _nativeHeader.IsVisible = !open && _layoutMode != "aiExpanded";
            _webView.IsVisible = open || _layoutMode != "nativeExpanded";
            // Forces the web view to remeasure, since its placement and visibility may have
            // changed without any change in column width.
            _webView.InvalidateMeasure();
            if (layoutAnimationCanceled)
                CopilotLayoutSettled?.Invoke();
        }

        public void RequestLayoutMode(string mode)
        {
            if (_closed) return;
            InvalidatePluginPageSelection();
            _layoutIntentRevision++;
            if (!CompleteSystemSettingsExit()) return;
            // The web workspace copilot flag follows the request even when the mode itself ends up
            // unchanged.
            if (mode == "split") _webWorkspaceCopilotVisible = true;
            else if (mode == "nativeExpanded") _webWorkspaceCopilotVisible = false;
            // Because && binds tighter than ||, the startup check rejects every mode except
            // nativeExpanded while startup is pending. Returning here keeps any animation setup
            // from running.
            if (mode == _layoutMode || _startupPending && mode != "nativeExpanded") return;
            // Detached, floating and dialog states switch at once, without animation.
            if (_copilotDetached || _assistantFloating || _aiDialogOpen)
            {
                SetLayoutModeCore(mode);
                return;
            }

            string startingLayout = _layoutMode;
            // Switching to split while a web frame is docked also skips the animation.
            if (mode == "split" && HasWebDockedFrame)
            {
                SetLayoutModeCore(mode);
                return;
            }
            // Four animated transitions are recognized, each only while the window is visible.
            // From split or aiExpanded to nativeExpanded the chat column shrinks to zero; from
            // nativeExpanded to split it grows to its saved width; from split to aiExpanded it
            // grows to the body width; from aiExpanded to split it returns to the saved width.
            bool revealsChat = mode == "nativeExpanded"
                && (startingLayout == "split" || startingLayout == "aiExpanded")
                && IsVisible;
            bool closesNative = mode == "split"
                && startingLayout == "nativeExpanded"
                && IsVisible;
            bool fillsWindow = mode == "aiExpanded"
                && startingLayout == "split"
                && IsVisible;
            bool restoresSplit = mode == "split"
                && startingLayout == "aiExpanded"
                && IsVisible;
            // The width is read before SetLayoutModeCore applies the final layout, so the
            // animation can start from what was on screen.
            double startWidth = ChatColumnDefinition.ActualWidth;
            SetLayoutModeCore(mode);
            if (closesNative)
            {
                // Example: coming from nativeExpanded, startWidth is 0; with _chatWidth 400 and
                // MaxWidth 500 the column animates from 0 to 400 and is clamped again once the
                // constraints are recomputed on completion.
                double revealTargetWidth = Math.Min(_chatWidth, ChatColumnDefinition.MaxWidth);
                // Minimum widths are cleared so the grid cannot push the column past the
                // interpolated width mid-animation.
                ChatColumnDefinition.MinWidth = 0;
                NativeColumnDefinition.MinWidth = 0;
                ChatColumnDefinition.Width = new GridLength(startWidth);
                StartLayoutAnimation(
                    progress => ChatColumnDefinition.Width = new GridLength(startWidth + (revealTargetWidth - startWidth) * progress),
                    () =>
                    {
                        UpdateSplitConstraints();
                        ChatColumnDefinition.Width = new GridLength(Math.Min(revealTargetWidth, ChatColumnDefinition.MaxWidth));
                    });
            }
            else if (fillsWindow && startWidth > 0)
            {
                // The target is the full body width. The native panel stays visible while the chat
                // column grows over it, and only at completion does chat take one star and native
                // get zero width and hide.
                double fullscreenTargetWidth = _body.Bounds.Width;
                _nativePanel.IsVisible = true;
                _nativeHeader.IsVisible = true;
                ChatColumnDefinition.Width = new GridLength(startWidth);
                NativeColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
                StartLayoutAnimation(
                    progress => ChatColumnDefinition.Width = new GridLength(startWidth + (fullscreenTargetWidth - startWidth) * progress),
                    () =>
                    {
                        ChatColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
                        NativeColumnDefinition.Width = new GridLength(0);
                        _nativePanel.IsVisible = false;
                        _nativeHeader.IsVisible = false;
                    });
            }
            else if (startWidth <= 0)
            {
                return;
            }
            else if (revealsChat)
            {
                // The chat column shrinks linearly in eased progress to zero, and the web view is
                // hidden only when the animation completes.
                ChatColumnDefinition.Width = new GridLength(startWidth);
                StartLayoutAnimation(
                    progress => ChatColumnDefinition.Width = new GridLength(startWidth * (1 - progress)),
                    () =>
                    {
                        ChatColumnDefinition.Width = new GridLength(0);
                        _webView.IsVisible = false;
                    });
            }
            else if (restoresSplit)
            {
                double targetWidth = Math.Min(_chatWidth, ChatColumnDefinition.MaxWidth);
                // MaxWidth is lifted because the column starts at its aiExpanded width, which can
                // exceed the split limit; the completion restores the limits and clamps the width.
                ChatColumnDefinition.MaxWidth = double.PositiveInfinity;
                NativeColumnDefinition.MinWidth = 0;
                ChatColumnDefinition.Width = new GridLength(startWidth);
                StartLayoutAnimation(
                    progress => ChatColumnDefinition.Width = new GridLength(startWidth + (targetWidth - startWidth) * progress),
                    () =>
                    {
                        UpdateSplitConstraints();
                        ChatColumnDefinition.Width = new GridLength(Math.Min(targetWidth, ChatColumnDefinition.MaxWidth));
                    });
            }
        }

        /// <summary>
        /// Calls update with eased progress from 0 to 1 over LayoutAnimationDurationMilliseconds.
        /// CubicEaseOut front-loads motion: at half the duration, raw progress 0.5 eases to 0.875.
        /// </summary>
        void StartLayoutAnimation(Action<double> update, Action complete)
        {
            var stopwatch = Stopwatch.StartNew();
            var easing = new CubicEaseOut();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += (_, _) =>
            {
                // A tick from a timer that has been replaced or cancelled is ignored, so a stale
                // timer cannot overwrite the widths.
                if (!ReferenceEquals(_layoutAnimation, timer))
                    return;
                double progress = Math.Min(1, stopwatch.Elapsed.TotalMilliseconds / LayoutAnimationDurationMilliseconds);
                update(easing.Ease(progress));
                // The last tick applies full progress, and then StopLayoutAnimation runs the
                // completion and raises the settle events.
                if (progress >= 1)
                    StopLayoutAnimation();
            };
            // The completion is stored before the timer starts, so StopLayoutAnimation can find it
            // on the final tick.
            _layoutAnimationCompletion = complete;
            _layoutAnimation = timer;
            timer.Start();
        }

        public void RequestMinimumMiddlePaneWidth()
        {
            // Marks the width as user-chosen and sets it to the minimum. Outside split it goes
            // through RequestLayoutMode, so the chat column animates in toward that width.
            if (_closed) return;
            CancelMiddlePaneResize();
            _embeddedWidthChosen = true;
            _chatWidth = EffectiveMinimumChatWidth;
            if (_layoutMode != "split")
            {
                RequestLayoutMode("split");
                return;
            }
            // A running animation is finished, with its completion run, before the column is set,
            // so that completion cannot override the minimum width.
            StopLayoutAnimation();
            UpdateSplitConstraints();
            if (!_copilotDetached)
                ChatColumnDefinition.Width = new GridLength(EffectiveMinimumChatWidth);
            NotifyLayoutChanged();
        }

        void StopLayoutAnimation()
        {
            // The completion is captured and cleared before it is invoked, so a re-entrant call
            // finds no animation and cannot run it twice.
            if (_layoutAnimation == null) return;
            _layoutAnimation.Stop();
            _layoutAnimation = null;
            var completion = _layoutAnimationCompletion;
            _layoutAnimationCompletion = null;
            completion?.Invoke();
            NotifyLayoutChanged();
            CopilotLayoutSettled?.Invoke();
        }

        bool CancelLayoutAnimation()
        {
            var animation = _layoutAnimation;
            if (animation == null) return false;
            animation.Stop();
            _layoutAnimation = null;
            _layoutAnimationCompletion = null;
            return true;
        }

        public void ResizeMiddlePane(string gesture, string phase, double delta)
        {
            // Malformed input throws, while valid input is silently ignored outside embedded split
            // or during an animation.
            if (string.IsNullOrWhiteSpace(gesture) || gesture.Length > 64 || !double.IsFinite(delta)
                || (phase != "begin" && phase != "move" && phase != "end" && phase != "cancel"))
                throw new ArgumentException("Invalid pane resize gesture.");
            if (_closed || _copilotDetached || _layoutMode != "split" || _layoutAnimation != null) return;
            // Begin cancels any earlier gesture, snapshots the current sidebar width as both start
            // and floor, and sets dragging so UpdateSplitConstraints drops the native minimum.
            if (phase == "begin")
            {
                CancelMiddlePaneResize();
                StopLayoutAnimation();
                _resizeGesture = gesture;
                _resizeStartWidth = _chatWidth = SplitSidebarWidth;
                _resizeFloor = UserWidthFloor(_resizeStartWidth);
                _splitDragging = true;
                UpdateSplitConstraints();
                return;
            }
            // Phases carrying any other gesture id are ignored, so a stale gesture cannot move the
            // column.
            if (_resizeGesture != gesture) return;
            double raw = phase == "cancel" ? _resizeStartWidth : _resizeStartWidth + delta;
            // Dragging past 95% of the body width switches to aiExpanded instead. Example: body
            // 1000, start 400 and delta 560 give 960, which is more than 950.
            bool fillsAiArea = phase != "cancel" && _body.Bounds.Width > 0 && raw > _body.Bounds.Width * 0.95;
            if (fillsAiArea)
            {
                SetLayoutMode("aiExpanded");
                return;
            }
            // End and cancel clear dragging before clamping, so the constraints are recomputed
            // with the native minimum restored and the final width is committed below.
            if (phase == "end" || phase == "cancel")
            {
                _resizeGesture = null;
                _splitDragging = false;
                UpdateSplitConstraints();
            }
            // The lower bound is the floor unless MaxWidth is smaller, which keeps min no greater
            // than max, as Math.Clamp requires.
            raw = Math.Clamp(raw, Math.Min(_resizeFloor, ChatColumnDefinition.MaxWidth), ChatColumnDefinition.MaxWidth);
            ChatColumnDefinition.Width = new GridLength(raw);
            // During move the width is only displayed. It is committed to _chatWidth after end or
            // cancel, and only end marks it as chosen.
            if (!_splitDragging)
            {
                if (phase == "end")
                    _embeddedWidthChosen = true;
                _chatWidth = raw;
                ReleaseSplitterPointer();
                NotifyLayoutChanged();
            }
        }

        public void CancelMiddlePaneResize()
        {
            // Replays the active gesture as a cancel, which restores its start width.
            var gesture = _resizeGesture;
            if (gesture != null)
                ResizeMiddlePane(gesture, "cancel", 0);
            ReleaseSplitterPointer();
        }

        void OnSplitterPointerEntered(object sender, PointerEventArgs e)
        {
            _splitterLine.SetBackgroundKey("Brush.IconSecondary");
            // The cursor change is posted at input priority and checked again, so a pointer that
            // has already left, or a hidden splitter, does not get the resize cursor.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_closed && _splitterHitArea.IsVisible && _splitterHitArea.IsPointerOver)
                    MacSplitterCursor.ShowResize();
            }, DispatcherPriority.Input);
        }

        void OnSplitterPointerExited(object sender, PointerEventArgs e)
        {
            _splitterLine.SetBackgroundKey("Brush.Transparent");
            // While a drag holds the pointer, the resize cursor stays even when the pointer leaves
            // the hit area.
            if (_splitterPointer == null)
                MacSplitterCursor.ResetIfResize();
        }

        void OnSplitterPressed(object sender, PointerPressedEventArgs e)
        {
            // A drag starts only for a left-button press in embedded split with no animation and
            // no dialog.
            if (_closed || _copilotDetached || _layoutMode != "split" || _layoutAnimation != null || _aiDialogOpen
                || !e.GetCurrentPoint(_splitterHitArea).Properties.IsLeftButtonPressed) return;
            if (e.ClickCount == 2)
            {
                ResetEmbeddedWidth();
                e.Handled = true;
                return;
            }
            _splitterHitArea.Focus(NavigationMethod.Pointer);
            // Each press gets a fresh gesture id, and later move and end events must carry that
            // id.
            ResizeMiddlePane(Guid.NewGuid().ToString("N"), "begin", 0);
            _splitterStartX = e.GetPosition(_body).X;
            _splitterPointer = e.Pointer;
            // Capture keeps move and release events arriving after the pointer leaves the narrow
            // hit area.
            e.Pointer.Capture(_splitterHitArea);
            e.Handled = true;
        }

        void OnSplitterMoved(object sender, PointerEventArgs e)
        {
            // Moves from other pointers, or after the gesture has ended, are ignored.
            if (!ReferenceEquals(_splitterPointer, e.Pointer) || _resizeGesture is not { } gesture) return;
            ResizeMiddlePane(gesture, "move", SplitterDelta(e.GetPosition(_body).X));
            e.Handled = true;
        }

        void OnSplitterReleased(object sender, PointerReleasedEventArgs e)
        {
            if (!ReferenceEquals(_splitterPointer, e.Pointer) || e.InitialPressMouseButton != MouseButton.Left) return;
            if (_resizeGesture is { } gesture)
                ResizeMiddlePane(gesture, "end", SplitterDelta(e.GetPosition(_body).X));
            ReleaseSplitterPointer();
            e.Handled = true;
        }

        /// <summary>
        /// Turns horizontal travel into a width change. With chat docked left, moving right widens
        /// it; docked right, moving left widens it. Example: start x 500, current 460, docked right
        /// gives +40.
        /// </summary>
        double SplitterDelta(double x) => (x - _splitterStartX) * (_copilotDockSide == GalvaRia.Product.Shell.Copilot.CopilotDockSide.Left ? 1 : -1);
        /// <summary>
        /// Losing capture cancels the drag, which restores the start width.
        /// </summary>
        void OnSplitterCaptureLost(object sender, PointerCaptureLostEventArgs e) => CancelMiddlePaneResize();

        void ReleaseSplitterPointer()
        {
            // The tracked pointer is cleared first; capture is released only if the hit area still
            // holds it, and the cursor is reset unless the pointer is still over the splitter.
            var pointer = _splitterPointer;
            _splitterPointer = null;
            if (ReferenceEquals(pointer?.Captured, _splitterHitArea)) pointer.Capture(null);
            if (pointer != null && !_splitterHitArea.IsPointerOver)
                MacSplitterCursor.ResetIfResize();
        }

        void UpdateSplitConstraints()
        {
            if (_copilotDetached)
            {
                _splitterHitArea.IsVisible = false;
                ChatColumnDefinition.MinWidth = 0;
                ChatColumnDefinition.MaxWidth = 0;
                ChatColumnDefinition.Width = new GridLength(0);
                ((Grid)_body).ColumnDefinitions[1].Width = new GridLength(0);
                NativeColumnDefinition.MinWidth = 0;
                return;
            }
            // In split, the sidebar width is clamped, the chat minimum comes from
            // ClampSidebarWidth(0), and the native column keeps MinimumNativeWidth except while
            // dragging.
            bool embedded = ProjectedCopilotLayoutMode == "split";
            _chatWidth = ClampSidebarWidth(_chatWidth);
            _splitterHitArea.IsVisible = embedded && !_aiDialogOpen;
            ChatColumnDefinition.MinWidth = embedded ? ClampSidebarWidth(0) : 0;
            // Before the first layout the body width is 0, so no upper limit is applied yet.
            ChatColumnDefinition.MaxWidth = embedded
                ? (_body.Bounds.Width > 0 ? EmbeddedUpperLimit() : double.PositiveInfinity)
                : double.PositiveInfinity;
            NativeColumnDefinition.MinWidth = embedded && !_splitDragging ? MinimumNativeWidth : 0;
        }

        public void SetCopilotEntryAvailable(bool available)
        {
        }

        /// <summary>
        /// Stays in split if already there or if the web workspace copilot is marked visible;
        /// otherwise nativeExpanded.
        /// </summary>
        void SetNativeNavigationLayout() => SetLayoutMode(_layoutMode == "split" || _webWorkspaceCopilotVisible ? "split" : "nativeExpanded");

        public void ToggleCopilotEntry()
        {
            // The toggle does nothing while detached, floating or under the dialog.
            if (_closed || _copilotDetached || _assistantFloating || _aiDialogOpen) return;
            // After a startup failure the toggle flips a queued request and clears any queued
            // draft; the failure is shown when the request is turned on.
            if (_startupFailed)
            {
                _queuedStartupCopilot = !_queuedStartupCopilot;
                _queuedStartupDraft = null;
                if (_queuedStartupCopilot)
                    RevealStartupFailure();
                RefreshShellNavigationState();
                return;
            }
            InvalidatePluginPageSelection();
            // While startup is pending, the toggle only flips the queued intent and replaces any
            // queued web page with a native page selection.
            if (_startupPending)
            {
                _queuedStartupWebPage = null;
                _queuedStartupCopilot = !_queuedStartupCopilot;
                _startupNativePageSelected = true;
                RefreshShellNavigationState();
                return;
            }
            // In the web workspace the native chrome is hidden; the button
            // only switches web content, so neither layout nor settings move.
            if (_layoutMode == "aiExpanded" && IsWebWorkspacePage)
            {
                SetWebWorkspaceCopilotVisible(!WebWorkspaceCopilotVisible);
                return;
            }
            string startingLayout = _layoutMode;
            // Only split and nativeExpanded toggle; from aiExpanded outside the web workspace
            // nothing changes.
            if (startingLayout == "split") RequestLayoutMode("nativeExpanded");
            else if (startingLayout == "nativeExpanded")
            {
                ClearPendingWebPage();
                RequestLayoutMode("split");
            }
            // Chat visibility is remembered for startup only when the mode actually changed and
            // the copilot is embedded.
            if (_layoutMode != startingLayout && !_assistantFloating && !_copilotDetached)
                RememberStartupChatVisibility(_layoutMode == "split");
        }

        public void SetWebWorkspaceCopilotVisible(bool visible)
        {
            // The change event is raised only when the value really changes and changing it is
            // allowed.
            if (!CanChangeWebWorkspaceCopilot || _webWorkspaceCopilotVisible == visible) return;
            _webWorkspaceCopilotVisible = visible;
            RefreshShellNavigationState();
            WebWorkspaceCopilotVisibilityChanged?.Invoke();
        }

        public bool TrySetWebWorkspaceCopilotWidth(double widthDip)
        {
            // Returns true whenever the copilot can be changed and is visible, whatever the width
            // request leads to.
            if (!CanChangeWebWorkspaceCopilot || !_webWorkspaceCopilotVisible) return false;
            TrySetSidebarWidth(widthDip);
            return true;
        }

        public bool TryResetWebWorkspaceCopilotWidth()
        {
            // Needs a laid-out body. Clearing _embeddedWidthChosen lets the default width apply
            // again.
            if (!CanChangeWebWorkspaceCopilot || !_webWorkspaceCopilotVisible || _body.Bounds.Width <= 0) return false;
            _embeddedWidthChosen = false;
            ApplyDefaultEmbeddedWidth();
            NotifyLayoutChanged();
            return true;
        }

        void CloseCopilotLayout()
        {
            // Handlers are cleared before the final StopLayoutAnimation, which still runs any
            // pending completion. CopilotLayoutSettled is not among the cleared events.
            ReleaseSplitterPointer();
            LayoutChanged = null;
            DockSideChanged = null;
            CopilotPresentationChanged = null;
            CopilotConversationRequested = null;
            WebWorkspaceCopilotVisibilityChanged = null;
            StopLayoutAnimation();
        }

        /// <summary>
        /// 打開 Copilot 時一併帶入的草稿文字。
        /// </summary>
        public Action<string> PrefillCopilotDraftAction { get; set; }

        internal void OpenCopilotForDraft(string text)
        {
            // After a startup failure, the request and any non-blank draft are queued and the
            // failure is shown instead of opening anything.
            if (_startupFailed)
            {
                _queuedStartupCopilot = true;
                _queuedStartupDraft = string.IsNullOrWhiteSpace(text) ? null : text;
                RevealStartupFailure();
                RefreshShellNavigationState();
                return;
            }
            // If already in split, only a conversation is requested; otherwise switching to split
            // raises that request itself.
            if (LayoutMode == "split")
                CopilotConversationRequested?.Invoke();
            else
                SetLayoutMode("split");
            // The draft is prefilled only if LayoutMode reports split afterwards, which need not
            // happen, since SetLayoutModeCore rejects split while startup is pending.
            if (LayoutMode == "split" && !string.IsNullOrWhiteSpace(text))
                PrefillCopilotDraftAction?.Invoke(text);
        }

        /// <summary>
        /// True only when background acceptance is on and the environment variable is exactly "1".
        /// </summary>
        static bool IsManualAcceptance => AiLoginPreferences.IsBackgroundAcceptance
            && Environment.GetEnvironmentVariable("GALVARIA_MANUAL_ACCEPTANCE") == "1";
    }
}
