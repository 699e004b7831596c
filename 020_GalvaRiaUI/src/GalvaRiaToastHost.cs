/*
 * Panel that shows toasts in a top-centered vertical stack and removes each one after a timeout
 * with a short fade. Enqueue moves to the UI thread and then adds a new toast, evicting the oldest
 * when five are active. In replace mode it instead rewrites and restarts the single replaceable
 * toast. Each toast is tracked by a ToastEntry, which moves from _entries (active) to
 * _exitingEntries (fading) when its DispatcherTimer fires. It leaves both lists when the fade ends
 * or is cut short, and ActiveStateChanged reports when the host goes from empty to showing toasts
 * and back.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.UI
{
    /// <summary>
    /// GalvaRia Toast 宿主。
    ///
    /// 承载 <see cref="GalvaRiaToast"/> 控件并处理堆栈排列与渐隐式退场动画。
    /// <para />
    /// 常规路径：挂到视口，最多同时保持 5 条 Toast，到时后自动消失。
    /// <para />
    /// API 使用：
    /// <code>
    /// var host = new GalvaRiaToastHost();
    /// host.Enqueue("操作成功", GalvaRiaToastKind.Success, 3000);
    /// </code>
    /// </summary>
    public class GalvaRiaToastHost : Panel
    {
        /// <summary>
        /// The limit counts only active entries; fading ones are not counted, so the stack can
        /// briefly hold more than five children.
        /// </summary>
        private const int MaxSimultaneousToasts = 5;
        private const double ToastSpacing = 8;
        private const double ToastMaxWidth = 320;
        private const double EdgeMargin = 16;
        /// <summary>
        /// Length of the fade-out, which is the whole exit.
        /// </summary>
        private const int ExitDurationMs = 80;

        /// <summary>
        /// Thread-static: a host attached on the UI thread can be seen through Current only from
        /// that thread, and other threads see their own separate value.
        /// </summary>
        [ThreadStatic]
        private static GalvaRiaToastHost? _current;
        private readonly StackPanel _stack;
        private readonly bool _registerAsCurrentHost;
        private readonly bool _replaceExistingOnEnqueue;
        private readonly List<ToastEntry> _entries = new();
        private readonly List<ToastEntry> _exitingEntries = new();
        /// <summary>
        /// Set only in replace mode; points at the toast that the next Enqueue rewrites instead of
        /// adding a new one.
        /// </summary>
        private ToastEntry? _replaceableEntry;
        /// <summary>
        /// Last value reported through ActiveStateChanged, so the event fires only when the value
        /// changes.
        /// </summary>
        private bool _hasVisibleToasts;

        /// <summary>
        /// 当前挂载的宿主。用于在可清理的视口层就地承载 GalvaRia 工具反馈。
        /// </summary>
        public static GalvaRiaToastHost? Current => _current;

        public GalvaRiaToastHost()
            : this(registerAsCurrentHost: true)
        {
        }

        /// <summary>
        /// Passing false for registerAsCurrentHost keeps this host out of Current;
        /// replaceExistingOnEnqueue makes Enqueue reuse one toast.
        /// </summary>
        internal GalvaRiaToastHost(bool registerAsCurrentHost, bool replaceExistingOnEnqueue = false)
        {
            _registerAsCurrentHost = registerAsCurrentHost;
            _replaceExistingOnEnqueue = replaceExistingOnEnqueue;
            // The full-size host ignores hits so input passes through its empty area, while the
            // stack below turns hit testing back on for the toasts.
            IsHitTestVisible = false;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            _stack = new StackPanel
            {
                Spacing = ToastSpacing,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(EdgeMargin),
                MaxWidth = ToastMaxWidth,
                IsHitTestVisible = true,
            };

            Children.Add(_stack);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (_registerAsCurrentHost)
                _current = this;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Cleared only if Current is still this host, so an earlier host detaching does not
            // unregister a host attached later.
            if (_registerAsCurrentHost && ReferenceEquals(_current, this))
                _current = null;
            base.OnDetachedFromVisualTree(e);
        }

        internal event Action<bool>? ActiveStateChanged;
        internal bool HasVisibleToasts => _hasVisibleToasts;

        /// <summary>
        /// 入队 Toast。最多同时保持 5 条；达到上限时先移除最旧项再添加新项。
        /// </summary>
        public void Enqueue(string text, GalvaRiaToastKind kind, int durationMs, string? iconKey = null)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Posting re-runs Enqueue on the UI thread later, so the caller returns before the
                // toast exists.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Enqueue(text, kind, durationMs, iconKey));
                return;
            }

            if (_replaceExistingOnEnqueue)
            {
                EnqueueReplacingCurrent(text, kind, durationMs, iconKey);
                return;
            }

            EnqueueNew(text, kind, durationMs, iconKey);
        }

        private void EnqueueReplacingCurrent(string text, GalvaRiaToastKind kind, int durationMs, string? iconKey)
        {
            // With no replaceable toast yet (first call, or after it was removed), this falls
            // through to EnqueueNew, which records the new entry.
            if (_replaceableEntry is { } replaceable)
            {
                replaceable.Toast.Text = text;
                replaceable.Toast.Kind = kind;
                replaceable.Toast.IconKey = iconKey ?? string.Empty;
                // Stops the old countdown so it cannot fade out the toast that was just updated.
                replaceable.StopTimer();

                // A fading toast is revived: its animation is cancelled, it returns to the active
                // list, and its opacity goes back to 1 in case the fade was partway through.
                if (replaceable.IsExiting)
                {
                    replaceable.CancelExitAnimation();
                    replaceable.IsExiting = false;
                    _exitingEntries.Remove(replaceable);
                    // Appended at the end, so it becomes the newest entry for eviction order,
                    // though its place in the stack does not move.
                    _entries.Add(replaceable);
                    replaceable.Toast.Opacity = 1;

                    // Resets any slide offset, so the revived toast sits at Y=0.
                    if (replaceable.Toast.RenderTransform is TranslateTransform transform)
                        transform.Y = 0;
                }

                StartDismissTimer(replaceable, durationMs);
                RefreshActiveState();
                return;
            }

            EnqueueNew(text, kind, durationMs, iconKey);
        }

        private void EnqueueNew(string text, GalvaRiaToastKind kind, int durationMs, string? iconKey)
        {
            // The oldest entries are removed without a fade until there is room; with five active,
            // one is dropped and the new toast brings the count back to five.
            while (_entries.Count >= MaxSimultaneousToasts)
                DismissImmediate(_entries[0]);

            var toast = new GalvaRiaToast
            {
                Text = text,
                Kind = kind,
                IconKey = iconKey ?? string.Empty,
                Opacity = 1,
                MaxWidth = ToastMaxWidth,
                RenderTransform = new TranslateTransform(0, 0),
            };

            var entry = new ToastEntry(toast);
            _entries.Add(entry);
            if (_replaceExistingOnEnqueue)
                _replaceableEntry = entry;
            _stack.Children.Add(toast);
            RefreshActiveState();

            StartDismissTimer(entry, durationMs);
        }

        /// <summary>
        /// The tick does not stop the timer itself; DismissAnimated calls StopTimer, so each timer
        /// fires once. For example, 3000 starts the fade after three seconds.
        /// </summary>
        private void StartDismissTimer(ToastEntry entry, int durationMs)
        {
            entry.Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(durationMs), DispatcherPriority.Normal, (_, _) =>
            {
                DismissAnimated(entry);
            });
            entry.Timer.Start();
        }

        private void DismissImmediate(ToastEntry entry)
        {
            // Only active entries are handled here; an entry that is fading or already gone is
            // left alone.
            if (!_entries.Remove(entry))
                return;

            entry.Cancel();
            _stack.Children.Remove(entry.Toast);
            if (ReferenceEquals(_replaceableEntry, entry))
                _replaceableEntry = null;
            RefreshActiveState();
        }

        private void DismissAnimated(ToastEntry entry)
        {
            // The same guard stops a second dismissal of an entry that is already fading.
            if (!_entries.Remove(entry))
                return;

            entry.StopTimer();
            entry.IsExiting = true;
            var animationVersion = entry.BeginExitAnimation();
            _exitingEntries.Add(entry);
            // The host stays active here because the entry has just joined _exitingEntries.
            RefreshActiveState();
            // Fire-and-forget: cleanup happens in AnimateExitAsync once the fade finishes.
            _ = AnimateExitAsync(entry, animationVersion);
        }

        internal void DismissAllImmediately()
        {
            // Active entries go first through DismissImmediate; fading entries are not in
            // _entries, so they need the second loop.
            while (_entries.Count > 0)
                DismissImmediate(_entries[0]);

            while (_exitingEntries.Count > 0)
            {
                var entry = _exitingEntries[0];
                _exitingEntries.RemoveAt(0);
                entry.Cancel();
                entry.IsExiting = false;
                _stack.Children.Remove(entry.Toast);
                if (ReferenceEquals(_replaceableEntry, entry))
                    _replaceableEntry = null;
            }

            // Reports the final empty state, since the second loop does not refresh on its own.
            RefreshActiveState();
        }

        private void RefreshActiveState()
        {
            // A fading toast still counts as visible until the cleanup after its animation removes
            // it.
            bool hasVisibleToasts = _entries.Count > 0 || _exitingEntries.Count > 0;
            if (_hasVisibleToasts == hasVisibleToasts)
                return;

            _hasVisibleToasts = hasVisibleToasts;
            ActiveStateChanged?.Invoke(hasVisibleToasts);
        }

        private async Task AnimateExitAsync(ToastEntry entry, int animationVersion)
        {
            // Opacity goes from 1 to 0 over 80 ms with a cubic ease-in; FillMode.Forward holds the
            // last frame until the toast is removed.
            Animation animation = new()
            {
                Duration = TimeSpan.FromMilliseconds(ExitDurationMs),
                Easing = new CubicEaseIn(),
                FillMode = FillMode.Forward,
            };
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0d),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(1d),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0d)
                }
            });

            // The token is read before awaiting, because a revive or a new exit clears or replaces
            // the entry's source.
            var cancellationToken = entry.ExitCancellationToken;
            try
            {
                await animation.RunAsync(entry.Toast, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Whoever cancelled (a revive or DismissAllImmediately) has already set the
                // entry's state, so nothing is cleaned up here.
                return;
            }

            // Cancelling bumps the version. A run that ended normally after being cancelled, or a
            // fade replaced by a newer one, stops here instead of removing a revived toast.
            if (!entry.IsCurrentExitAnimation(animationVersion))
                return;

            _stack.Children.Remove(entry.Toast);
            _exitingEntries.Remove(entry);
            entry.IsExiting = false;
            // Disposes the finished source and bumps the version.
            entry.CancelExitAnimation();
            if (ReferenceEquals(_replaceableEntry, entry))
                _replaceableEntry = null;
            RefreshActiveState();
        }

        /// <summary>
        /// Per-toast state: the toast, its dismiss timer, whether it is fading, and a version
        /// number that ties each exit animation run to its cancellation source.
        /// </summary>
        private sealed class ToastEntry
        {
            private CancellationTokenSource? _exitCts;
            private int _exitAnimationVersion;

            public ToastEntry(GalvaRiaToast toast)
            {
                Toast = toast;
            }

            public GalvaRiaToast Toast { get; }
            public CancellationToken ExitCancellationToken => _exitCts?.Token ?? CancellationToken.None;
            public DispatcherTimer? Timer { get; set; }
            public bool IsExiting { get; set; }

            /// <summary>
            /// Cancels any earlier run first. Starting from version 0, the cancel bumps it to 1 and
            /// this returns 2, so a later cancel (3) makes that run stale.
            /// </summary>
            public int BeginExitAnimation()
            {
                CancelExitAnimation();
                _exitCts = new CancellationTokenSource();
                return ++_exitAnimationVersion;
            }

            /// <summary>
            /// Both conditions matter: a revived entry is no longer exiting, even if nothing else
            /// has bumped the version.
            /// </summary>
            public bool IsCurrentExitAnimation(int version) => IsExiting && _exitAnimationVersion == version;

            public void StopTimer()
            {
                Timer?.Stop();
                Timer = null;
            }

            public void CancelExitAnimation()
            {
                // Bumped even when there is no source, so any pending completion check fails.
                _exitAnimationVersion++;
                var exitCts = _exitCts;
                // The field is cleared before Cancel runs, so code reached during cancellation
                // reads CancellationToken.None rather than a source about to be disposed.
                _exitCts = null;
                if (exitCts is null) return;
                exitCts.Cancel();
                exitCts.Dispose();
            }

            public void Cancel()
            {
                StopTimer();
                CancelExitAnimation();
            }
        }
    }
}
