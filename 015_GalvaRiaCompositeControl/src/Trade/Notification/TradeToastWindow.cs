/*
 * Shows stacked, auto-closing trade result notifications, each in its own small window near the
 * bottom-right of the working area. Show posts to the UI thread, drops repeats and bursts, and
 * queues the rest; the queue drain then creates one window every 120 ms. Once a window opens it
 * joins a shared list capped at five, evicting the oldest, and ReflowToasts restacks every toast
 * from the bottom up and animates each one to its slot. Windows slide in from the right while
 * fading in, then close after five seconds or on the close button, sliding out while the others
 * move to fill the gap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Trade.Notification;

public sealed class TradeToastWindow : GalvaRiaFloatingToastWindow
{
    private const int ToastWindowWidth = 288;
    /// <summary>
    /// Limits are at most 5 toasts on screen, at most 3 accepted in any 3-second window, and 10
    /// waiting in the queue with the newest kept.
    /// </summary>
    private const int MaxToastCount = 5;
    private const int AutoCloseMs = 5000;
    private const int DuplicateSuppressMs = 1500;
    private const int BurstSuppressWindowMs = 3000;
    private const int MaxToastCreatesPerBurst = 3;
    private const int MaxPendingToastCount = 10;
    private const int ToastCreateIntervalMs = 120;


    private const int TradeRightMargin = 16;
    private const int TradeBottomMargin = 16;
    /// <summary>
    /// Gap between stacked toasts, converted to screen units in ReflowToasts.
    /// </summary>
    private const int VerticalSpacing = 6;
    private const int TradeSlideDistance = 40;


    /// <summary>
    /// SyncRoot guards ActiveToasts, RecentToastTimes and RecentToastCreateTimes. ActiveToasts is
    /// ordered oldest first, which is both the eviction order and the bottom-up stacking order.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static readonly List<TradeToastWindow> ActiveToasts = new();
    /// <summary>
    /// Maps the key (account, outcome, title, detail) to the last time it was requested, for the
    /// 1.5-second duplicate check.
    /// </summary>
    private static readonly Dictionary<string, DateTime> RecentToastTimes = new();

    private static readonly TimeSpan TradeEnterDuration = TimeSpan.FromMilliseconds(280);
    private static readonly TimeSpan TradeExitDuration = TimeSpan.FromMilliseconds(240);
    private static readonly TimeSpan TradeMoveDuration = TimeSpan.FromMilliseconds(220);

    /// <summary>
    /// Holds timestamps of accepted requests from the last 3 seconds, oldest at the front, for the
    /// burst limit.
    /// </summary>
    private static readonly Queue<DateTime> RecentToastCreateTimes = new();
    private static readonly Queue<PendingTradeToast> PendingToasts = new();

    /// <summary>
    /// Set while a drain loop runs, so EnqueueToast starts at most one loop at a time.
    /// </summary>
    private static bool IsToastQueueDraining;
    private readonly Border _contentRoot;
    private readonly Window _anchorWindow;
    private CancellationTokenSource _closeCts;
    private bool _isClosing;
    private bool _isRegistered;
    /// <summary>
    /// False until the first reflow, which places the window just past the right edge instead of
    /// animating it.
    /// </summary>
    private bool _hasInitialPlacement;
    /// <summary>
    /// The latest slot assigned by ReflowToasts. A move animation stops once this no longer matches
    /// its target, so newer moves replace older ones.
    /// </summary>
    private PixelPoint _targetPosition;

    private TradeToastWindow(string title, string detail, bool isSuccess, string accountTag, Window anchorWindow)
    {
        _anchorWindow = GalvaRiaFloatingToastWindow.ResolvePreferredToastAnchor(anchorWindow);
        _contentRoot = BuildContent(title, detail, isSuccess, accountTag);
        // Content starts invisible so the enter fade begins from zero.
        _contentRoot.Opacity = 0;
        SetToastContent(_contentRoot);
    }

    protected override int ToastWidth => ToastWindowWidth;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Posting at Loaded priority runs registration after the window's pending layout work. The
        // enter animation then moves the window to the slot that reflow picked, and only after it
        // finishes does the five-second timer start.
        Dispatcher.UIThread.Post(async () =>
        {
            RegisterToast(this);
            await PlayEnterAnimationAsync();
            RestartAutoCloseTimer();
        }, DispatcherPriority.Loaded);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Stops a pending auto-close and removes the window from the shared list, which covers
        // windows closed without going through Dismiss.
        try
        {
            _closeCts?.Cancel();
            _closeCts?.Dispose();
            _closeCts = null;
        }
        catch
        {
            // ignore
        }

        lock (SyncRoot)
        {
            ActiveToasts.Remove(this);
        }
    }

    private static void RegisterToast(TradeToastWindow toast)
    {
        List<TradeToastWindow> snapshot;
        TradeToastWindow overflowToast = null;
        lock (SyncRoot)
        {
            // A second registration of the same window is ignored.
            if (toast._isRegistered)
            {
                return;
            }

            toast._isRegistered = true;
            // At the cap, the oldest toast (index 0) is taken out under the lock but animated away
            // outside it. For example, a sixth toast evicts the first, and the remaining five are
            // restacked.
            if (ActiveToasts.Count >= MaxToastCount)
            {
                overflowToast = ActiveToasts[0];
                ActiveToasts.RemoveAt(0);
                overflowToast._isRegistered = false;
            }

            ActiveToasts.Add(toast);
            snapshot = new List<TradeToastWindow>(ActiveToasts);
        }

        if (overflowToast != null)
        {
            _ = overflowToast.CloseWithAnimationAsync(true);
        }

        ReflowToasts(snapshot);
    }

    /// <summary>
    /// All measurements come from the first toast, so every toast shares one work area, width and
    /// margin set. Snapshot order is oldest first, so the oldest sits at the bottom and each newer
    /// one goes above it.
    /// </summary>
    private static void ReflowToasts(List<TradeToastWindow> toasts = null)
    {
        var snapshot = toasts;
        if (snapshot == null)
        {
            lock (SyncRoot)
            {
                snapshot = new List<TradeToastWindow>(ActiveToasts);
            }
        }

        if (snapshot.Count == 0)
        {
            return;
        }

        var first = snapshot[0];
        var workArea = first.ResolveToastWorkingArea(first._anchorWindow);
        var coordinateReference = GalvaRiaFloatingToastWindow.ResolvePreferredToastAnchor(first._anchorWindow) ?? first;
        var toastWidth = first.GetToastScreenWidth(coordinateReference);
        var rightMargin = first.GetToastScreenRightMargin(coordinateReference);
        var bottomMargin = first.GetToastScreenBottomMargin(coordinateReference);
        var slideDistance = first.GetToastScreenSlideDistance(coordinateReference);
        var spacing = first.ConvertToastDipToScreenUnits(VerticalSpacing, coordinateReference);
        // Example: for a work area at 0 with width 1920 and height 1040, a toast width of 288 and
        // margins of 16, x is 1616 and bottomY starts at 1024. A toast 72 high gets y 952, and
        // with spacing 6 the next toast's bottom is 946.
        var x = workArea.X + workArea.Width - toastWidth - rightMargin;
        var bottomY = workArea.Y + workArea.Height - bottomMargin;

        foreach (var toast in snapshot)
        {
            var toastHeight = toast.GetToastCurrentHeight(coordinateReference);
            var y = bottomY - toastHeight;

            // A new window is put one slide distance past the right edge at its final y and given
            // its slot as target, and the enter animation slides it in. Windows already placed
            // animate to their new slot instead.
            if (!toast._hasInitialPlacement)
            {
                toast.Position = new PixelPoint(workArea.X + workArea.Width + slideDistance, y);
                toast._hasInitialPlacement = true;
                toast._targetPosition = new PixelPoint(x, y);
            }
            else
            {
                toast.ScheduleMove(new PixelPoint(x, y));
            }

            bottomY = y - spacing;
        }
    }

    /// <summary>
    /// Setting the target first makes any move still heading to an older slot stop on its next
    /// frame. Closing windows are not moved, so their exit slide is not interrupted.
    /// </summary>
    private void ScheduleMove(PixelPoint target)
    {
        if (_isClosing)
        {
            return;
        }

        _targetPosition = target;
        _ = AnimateWindowMoveAsync(target, TradeMoveDuration);
    }

    private Border BuildContent(string title, string detail, bool isSuccess, string accountTag)
    {
        // Success uses the fall colour and failure the rise colour, for both the icon circle and
        // the mark.
        var accent = isSuccess ? Themes.Brushes["Brush.DataFall"] : Themes.Brushes["Brush.DataRise"];

        var root = new FxBorder
        {
            Background = Themes.Brushes["Brush.SurfaceSecondary"],
            BorderBrush = Themes.Brushes["Brush.Border04"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Padding = new Thickness(12, 10)
        };

        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("38,*,20")
        };

        var iconWrap = new FxBorder
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = accent,
            Opacity = 0.1568627450980392,
            IsHitTestVisible = false
        };

        Avalonia.Controls.Control iconMark;
        // Failure shows a bold "!" and success a check icon, both centred over the tinted circle,
        // which has hit testing off.
        if (!isSuccess)
        {
            iconMark = new FxTextBlock
            {
                Text = "!",
                FontWeight = FontWeight.Bold,
                Foreground = accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            iconMark = new GalvaRiaIcon(FigmaIconKeys.CommonChecked24, "Brush.DataFall", "Brush.DataFall")
            {
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        var iconArea = new FxGrid
        {
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Top
        };
        iconArea.Children.Add(iconWrap);
        iconArea.Children.Add(iconMark);
        Grid.SetColumn(iconArea, 0);

        var header = new FxStackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        var titleLine = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        titleLine.Children.Add(new FxTextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            Foreground = Themes.Brushes["Brush.TextPrimary"],
            VerticalAlignment = VerticalAlignment.Center
        });

        // The account chip and the detail line are added only for non-empty text; the detail wraps
        // within 200 wide.
        if (!string.IsNullOrEmpty(accountTag))
        {
            titleLine.Children.Add(new FxBorder
            {
                Background = Themes.Brushes["Brush.SurfaceHover"],
                Padding = new Thickness(5, 1),
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new FxTextBlock
                {
                    Text = accountTag,
                    Foreground = Themes.Brushes["Brush.TextSecondary"]
                }
            });
        }

        header.Children.Add(titleLine);

        if (!string.IsNullOrEmpty(detail))
        {
            header.Children.Add(new FxTextBlock
            {
                Text = detail,
                Foreground = Themes.Brushes["Brush.TextSecondary"],
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 200
            });
        }

        Grid.SetColumn(header, 1);

        var closeButton = new FxButton
        {
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20,
            IconSize = 16,
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = FigmaIconKeys.CommonClose24,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The close button goes through Dismiss, the same path as the timer, so the remaining
        // toasts are reflowed.
        closeButton.Click += (_, _) => Dismiss();
        Grid.SetColumn(closeButton, 2);

        grid.Children.Add(iconArea);
        grid.Children.Add(header);
        grid.Children.Add(closeButton);
        root.Child = grid;
        return root;
    }

    /// <summary>
    /// Any earlier timer is cancelled and disposed before a new one starts, so only the latest
    /// token can dismiss the toast. Errors from cancel or dispose are ignored.
    /// </summary>
    private void RestartAutoCloseTimer()
    {
        try
        {
            _closeCts?.Cancel();
            _closeCts?.Dispose();
        }
        catch
        {
            // ignore
        }

        _closeCts = new CancellationTokenSource();
        var token = _closeCts.Token;
        _ = AutoCloseAsync(token);
    }

    private async Task AutoCloseAsync(CancellationToken token)
    {
        try
        {
            // ConfigureAwait(false) lets the delay resume off the UI thread, so Dismiss is posted
            // back to it. Cancellation surfaces as TaskCanceledException and ends the method
            // quietly.
            await Task.Delay(AutoCloseMs, token).ConfigureAwait(false);
            if (!token.IsCancellationRequested)
            {
                Dispatcher.UIThread.Post(Dismiss);
            }
        }
        catch (TaskCanceledException)
        {
            // normal
        }
    }

    /// <summary>
    /// _isClosing is checked before the lock and again inside it, so a timer and a click racing
    /// each other close the window only once. The window leaves the list first, and the others
    /// reflow into its slot while its own exit animation runs.
    /// </summary>
    private void Dismiss()
    {
        if (_isClosing)
        {
            return;
        }

        List<TradeToastWindow> snapshot;
        lock (SyncRoot)
        {
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            if (_isRegistered)
            {
                ActiveToasts.Remove(this);
                _isRegistered = false;
            }

            snapshot = new List<TradeToastWindow>(ActiveToasts);
        }

        ReflowToasts(snapshot);
        _ = CloseWithAnimationAsync(true);
    }

    /// <summary>
    /// Cancels the auto-close timer, optionally plays the exit, then closes only if the window is
    /// still visible. All errors are swallowed, so fire-and-forget callers never see an exception.
    /// </summary>
    private async Task CloseWithAnimationAsync(bool playAnimation)
    {
        try
        {
            try
            {
                _closeCts?.Cancel();
            }
            catch
            {
                // ignore
            }

            if (playAnimation)
            {
                await PlayExitAnimationAsync();
            }

            try
            {
                if (IsVisible)
                {
                    Close();
                }
            }
            catch
            {
                // ignore
            }
        }
        catch
        {
            // ignore
        }
    }

    private async Task PlayEnterAnimationAsync()
    {
        // Targets the slot set by the first reflow. If a later reflow changes it, this move stops
        // and the scheduled move continues from the current position.
        var targetPosition = _targetPosition;

        await Task.WhenAll(
            AnimateWindowMoveAsync(targetPosition, TradeEnterDuration),
            AnimateOpacityAsync(0, 1, TradeEnterDuration));

        _contentRoot.Opacity = 1;
    }

    /// <summary>
    /// Slides 64 units to the right of the current position while fading out. Passing false for
    /// keepTarget keeps this move running even though the window is closing.
    /// </summary>
    private async Task PlayExitAnimationAsync()
    {
        var current = Position;
        var slideDistance = ConvertToastDipToScreenUnits(64);
        var exitTarget = new PixelPoint(current.X + slideDistance, current.Y);

        await Task.WhenAll(
            AnimateWindowMoveAsync(exitTarget, TradeExitDuration, false),
            AnimateOpacityAsync(1, 0, TradeExitDuration));

        _contentRoot.Opacity = 0;
    }

    /// <summary>
    /// Runs 16 steps of duration/16 each, so the 280 ms enter fade waits 17.5 ms per step. Each
    /// step sets the eased value and reaches toOpacity on the last one.
    /// </summary>
    private async Task AnimateOpacityAsync(double fromOpacity, double toOpacity, TimeSpan duration)
    {
        const int frameCount = 16;
        for (var i = 1; i <= frameCount; i++)
        {
            var progress = EaseInOutCubic(i / (double)frameCount);
            _contentRoot.Opacity = fromOpacity + ((toOpacity - fromOpacity) * progress);
            await Task.Delay(duration / frameCount);
        }
    }

    /// <summary>
    /// With keepTarget true, the move is abandoned when the window starts closing or its target
    /// changes, and it snaps exactly to the target only if that target is still current. With
    /// false, it always finishes. It uses 14 steps of duration/14, and a window already at the
    /// target returns at once.
    /// </summary>
    private async Task AnimateWindowMoveAsync(PixelPoint target, TimeSpan duration, bool keepTarget = true)
    {
        if (_isClosing && keepTarget)
        {
            return;
        }

        var start = Position;
        if (start == target)
        {
            return;
        }

        const int frameCount = 14;
        for (var i = 1; i <= frameCount; i++)
        {
            if (keepTarget && (_isClosing || _targetPosition != target))
            {
                return;
            }

            var progress = EaseInOutCubic(i / (double)frameCount);
            var x = Lerp(start.X, target.X, progress);
            var y = Lerp(start.Y, target.Y, progress);
            Position = new PixelPoint(x, y);
            await Task.Delay(duration / frameCount);
        }

        if (!keepTarget || (!_isClosing && _targetPosition == target))
        {
            Position = target;
        }
    }

    /// <summary>
    /// Rounds to the nearest pixel: Lerp(100, 200, 0.5) gives 150.
    /// </summary>
    private static int Lerp(int from, int to, double progress)
    {
        return (int)Math.Round(from + ((to - from) * progress));
    }

    /// <summary>
    /// Slow at both ends and fast in the middle: 0.25 gives 0.0625, 0.5 gives 0.5, 0.75 gives
    /// 0.9375, and 1 gives 1.
    /// </summary>
    private static double EaseInOutCubic(double value)
    {
        return value < 0.5
            ? 4 * value * value * value
            : 1 - (Math.Pow((-2 * value) + 2, 3) / 2);
    }

    /// <summary>
    /// All work is posted to the UI thread. Suppressed requests are dropped; the others resolve
    /// their anchor now and are queued.
    /// </summary>
    public static void Show(string title, string detail, bool isSuccess, string accountTag = null, Window anchorWindow = null)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (ShouldSuppressDuplicate(title, detail, isSuccess, accountTag))
            {
                return;
            }

            EnqueueToast(new PendingTradeToast(title, detail, isSuccess, accountTag, GalvaRiaFloatingToastWindow.ResolvePreferredToastAnchor(anchorWindow)));
        });
    }

    /// <summary>
    /// While ten requests are waiting, the oldest are dropped so the newest is kept. A drain loop
    /// starts only if none is running.
    /// </summary>
    private static void EnqueueToast(PendingTradeToast toast)
    {
        while (PendingToasts.Count >= MaxPendingToastCount)
        {
            PendingToasts.Dequeue();
        }

        PendingToasts.Enqueue(toast);
        if (!IsToastQueueDraining)
        {
            IsToastQueueDraining = true;
            _ = DrainToastQueueAsync();
        }
    }

    /// <summary>
    /// Creates and shows one window per queued request, pausing 120 ms between windows while more
    /// remain. If the loop stops on an exception, anything still queued starts a new drain after
    /// the flag is cleared.
    /// </summary>
    private static async Task DrainToastQueueAsync()
    {
        try
        {
            while (PendingToasts.Count > 0)
            {
                var toast = PendingToasts.Dequeue();
                var window = new TradeToastWindow(toast.Title, toast.Detail, toast.IsSuccess, toast.AccountTag, toast.AnchorWindow);
                window.Show();

                if (PendingToasts.Count > 0)
                {
                    await Task.Delay(ToastCreateIntervalMs);
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[TradeToastWindow] Drain toast queue failed: {ex}");
        }
        finally
        {
            IsToastQueueDraining = false;
        }

        if (PendingToasts.Count > 0)
        {
            IsToastQueueDraining = true;
            _ = DrainToastQueueAsync();
        }
    }

    private sealed class PendingTradeToast
    {
        public PendingTradeToast(string title, string detail, bool isSuccess, string accountTag, Window anchorWindow)
        {
            Title = title;
            Detail = detail;
            IsSuccess = isSuccess;
            AccountTag = accountTag;
            AnchorWindow = anchorWindow;
        }

        public string Title { get; }
        public string Detail { get; }
        public bool IsSuccess { get; }
        public string AccountTag { get; }
        public Window AnchorWindow { get; }
    }

    /// <summary>
    /// Returns true to drop a request. Keys older than 1.5 s are removed first, and the same key
    /// within 1.5 s is dropped. Otherwise, if three requests were accepted in the last 3 s, the
    /// request is dropped but its key time is still recorded, so an immediate repeat is dropped
    /// too. Example: requests at 0, 100 and 200 ms pass, one at 500 ms is dropped, and one at 3100
    /// ms passes because the 0 ms entry has been pruned.
    /// </summary>
    private static bool ShouldSuppressDuplicate(string title, string detail, bool isSuccess, string accountTag)
    {
        lock (SyncRoot)
        {
            var now = DateTime.UtcNow;
            var key = $"{accountTag}|{isSuccess}|{title}|{detail}";
            PruneRecentToastCreateTimes(now);
            List<string> removedKeys = null;
            foreach (var recent in RecentToastTimes)
            {
                if ((now - recent.Value).TotalMilliseconds <= DuplicateSuppressMs)
                {
                    continue;
                }

                removedKeys ??= new List<string>();
                removedKeys.Add(recent.Key);
            }

            if (removedKeys != null)
            {
                foreach (var removedKey in removedKeys)
                {
                    RecentToastTimes.Remove(removedKey);
                }
            }
            if (RecentToastTimes.TryGetValue(key, out var lastAt))
            {
                if ((now - lastAt).TotalMilliseconds < DuplicateSuppressMs)
                {
                    return true;
                }
            }

            if (RecentToastCreateTimes.Count >= MaxToastCreatesPerBurst)
            {
                RecentToastTimes[key] = now;
                return true;
            }

            RecentToastTimes[key] = now;
            RecentToastCreateTimes.Enqueue(now);
            return false;
        }
    }

    /// <summary>
    /// Removes create times more than 3 seconds old from the front. The queue is in time order, so
    /// it stops at the first recent entry.
    /// </summary>
    private static void PruneRecentToastCreateTimes(DateTime now)
    {
        while (RecentToastCreateTimes.Count > 0 &&
               (now - RecentToastCreateTimes.Peek()).TotalMilliseconds > BurstSuppressWindowMs)
        {
            RecentToastCreateTimes.Dequeue();
        }
    }

    private void OnCloseButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Dismiss();
    }
}
