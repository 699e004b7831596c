/*
 * Shows one cloud warning trigger toast at a time, at the top right of an anchor window. Show
 * builds the toast on the UI thread, swaps it into a static active slot under a lock and dismisses
 * whichever toast held the slot before. After the show animation completes, a five-second
 * auto-close countdown starts. The close button, a click anywhere else on the card and the
 * countdown all go through Dismiss, which acts once per toast and ends in a hide animation
 * followed by Close. OnClosed releases the countdown and frees the active slot only if this toast
 * still holds it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell.CloudWarn
{
    /// <summary>
    /// 预警触发通知窗口。复用通知 toast 组件结构，支持自动关闭、关闭按钮和点击跳转。
    /// </summary>
    internal sealed class CloudWarnTriggerToastWindow : GalvaRiaFloatingToastWindow
    {
        /// <summary>
        /// Guards ActiveToast, since Show and OnClosed both read and replace it.
        /// </summary>
        private static readonly object SyncRoot = new();

        private const int ToastWindowWidth = 320;
        private const int ToastWindowMinHeight = 72;
        private const int ToastRightMargin = 8;
        private const int ToastTopMargin = 44;
        private const string DefaultNotificationTitle = "预警通知";
        private const string DefaultNotificationMessage = "收到一条预警触发通知。";
        private const int AutoCloseMs = 5000;

        /// <summary>
        /// The newest toast; a superseded toast is dismissed but may still be animating out while a
        /// newer one is shown.
        /// </summary>
        private static CloudWarnTriggerToastWindow? ActiveToast;

        private readonly Avalonia.Controls.Window _anchorWindow;
        private readonly Action _openTriggeredResult;

        private CancellationTokenSource? _closeCts;
        /// <summary>
        /// Set by Dismiss so later dismiss requests are ignored; _isClosed is set only once the
        /// window has really closed.
        /// </summary>
        private bool _isClosing;
        private bool _isClosed;

        private CloudWarnTriggerToastWindow(
            IReadOnlyList<CloudWarnTriggerNotification> notifications,
            Action openTriggeredResult,
            Avalonia.Controls.Window anchorWindow)
        {
            _anchorWindow = GalvaRiaFloatingToastWindow.ResolvePreferredToastAnchor(anchorWindow);
            _openTriggeredResult = openTriggeredResult;
            SetToastContent(BuildContent(notifications));
        }

        /// <summary>
        /// Layout values read by the base window: 320 wide, at least 72 high, anchored to the top
        /// of the owner's bounds with an 8 right margin and a 44 top margin.
        /// </summary>
        protected override int ToastWidth => ToastWindowWidth;

        protected override int MinToastHeight => ToastWindowMinHeight;

        protected override bool AnchorToTop => true;

        protected override bool AnchorToOwnerBounds => true;

        protected override int RightMargin => ToastRightMargin;

        protected override int TopMargin => ToastTopMargin;

        public static void Show(
            IReadOnlyList<CloudWarnTriggerNotification> notifications,
            Action openTriggeredResult,
            Avalonia.Controls.Window anchorWindow)
        {
            // Null or empty input shows nothing, so BuildContent can always read the first
            // element.
            if (notifications is null || notifications.Count == 0)
            {
                return;
            }

            Dispatcher.UIThread.Post(
                () =>
                {
                    // Everything in this callback runs on the UI thread, because Avalonia windows
                    // must be created and shown there.
                    CloudWarnTriggerToastWindow next = new(notifications, openTriggeredResult, anchorWindow);
                    CloudWarnTriggerToastWindow? previous;
                    lock (SyncRoot)
                    {
                        previous = ActiveToast;
                        ActiveToast = next;
                    }

                    // Dismissing outside the lock keeps the hide animation from starting while
                    // SyncRoot is held.
                    previous?.Dismiss("superseded");
                    _ = next.ShowAndStartAsync();
                });
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _isClosed = true;
            _closeCts?.Cancel();
            _closeCts?.Dispose();
            _closeCts = null;
            lock (SyncRoot)
            {
                // A superseded toast closes after its replacement has taken the slot; this check
                // keeps it from clearing the newer toast.
                if (ReferenceEquals(ActiveToast, this))
                {
                    ActiveToast = null;
                }
            }
        }

        private async Task ShowAndStartAsync()
        {
            try
            {
                await ShowToastWindowAsync(_anchorWindow);
                // Dismiss can run while the show animation is awaited, for example when another
                // toast supersedes this one; the toast then closes instead of starting its
                // countdown.
                if (_isClosing)
                {
                    await CloseWithAnimationAsync("superseded-before-ready");
                    return;
                }

                RestartAutoCloseTimer();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CloudWarn] Show trigger toast failed: {ex}");
            }
        }

        private Control BuildContent(IReadOnlyList<CloudWarnTriggerNotification> notifications)
        {
            // A single notification shows its own title and message; two or more show a count
            // title and a count message built from the list size, and the first item's text is
            // then unused.
            CloudWarnTriggerNotification notification = notifications[0];
            bool isBatch = notifications.Count > 1;

            FxBorder cardBorder = new()
            {
                MinHeight = 72,
                ClipToBounds = true,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            cardBorder.SetBackgroundKey("Brush.SurfaceTertiary");
            cardBorder.SetBorderBrushKey("Brush.Border04");
            cardBorder.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
            cardBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
            cardBorder.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);
            cardBorder.SetShadowMetrics("ShadowMdColor", ComponentMetricKeys.ShadowMdOffsetY, ComponentMetricKeys.ShadowMdBlur, 0, 0);
            // Pointer presses anywhere on the card open the result, except presses that start
            // inside a button, which the handler filters out.
            cardBorder.PointerPressed += OnToastPointerPressed;

            FxGrid rootGrid = new()
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            FxGrid topGrid = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,20"),
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            FxBorder topBorder = new()
            {
                Child = topGrid,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            topBorder.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);

            FxTextBlock titleText = new()
            {
                Text = BuildTitle(notification, isBatch, notifications.Count),
                Variant = FxTextBlockVariant.Small,
                IsBold = true,
                BoldFontWeightKey = FontWeightKeys.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            titleText.SetFontSizeKey(FontKeys.Small);
            titleText.BindThemeTokens(() => titleText.LineHeight = Themes.Fonts[LineHeightKeys.Height20], LineHeightKeys.Height20);
            titleText.SetForegroundKey("Brush.TextPrimary");
            Grid.SetColumn(titleText, 0);
            Grid.SetRow(titleText, 0);

            FxButton closeButton = new()
            {
                Width = 20,
                Height = 20,
                MinWidth = 20,
                MinHeight = 20,
                IconSize = 16,
                Variant = GalvaRiaButtonVariant.GhostIcon,
                IconKey = FigmaIconKeys.CommonClose24,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // The close button dismisses the toast without invoking the open callback.
            closeButton.Click += (_, _) => Dismiss("close-button");
            Grid.SetColumn(closeButton, 1);
            Grid.SetRow(closeButton, 0);

            topGrid.Children.Add(titleText);
            topGrid.Children.Add(closeButton);

            Grid.SetRow(topBorder, 0);

            FxTextBlock messageText = new()
            {
                Text = isBatch
                    ? $"本次共有 {notifications.Count} 个预警已触发，点击查看触发记录。"
                    : string.IsNullOrWhiteSpace(notification.Message)
                        ? DefaultNotificationMessage
                        : notification.Message,
                Variant = FxTextBlockVariant.Caption,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            messageText.SetForegroundKey("Brush.TextSecondary");
            messageText.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);
            Grid.SetRow(messageText, 1);

            rootGrid.Children.Add(topBorder);
            rootGrid.Children.Add(messageText);
            cardBorder.Child = rootGrid;
            return cardBorder;
        }

        private static string BuildTitle(CloudWarnTriggerNotification notification, bool isBatch, int notificationCount)
        {
            if (isBatch)
            {
                return $"共有{notificationCount}个预警已触发";
            }

            // Null or whitespace titles fall back to the default title; other titles are trimmed,
            // so "  Price alert " becomes "Price alert".
            return string.IsNullOrWhiteSpace(notification.Title)
                ? DefaultNotificationTitle
                : notification.Title.Trim();
        }

        private void OnToastPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Walking up from the pressed element to any Button ancestor lets the close button
            // handle its own click without also opening the result.
            if (e.Source is Visual visual && IsToastButton(visual))
            {
                return;
            }

            // Marking the press handled keeps it from bubbling to handlers above the card.
            e.Handled = true;
            OpenTriggeredResult();
        }

        private static bool IsToastButton(Visual visual)
        {
            // Starts at the pressed visual itself and climbs through its parents until
            // GetVisualParent returns null above the root.
            Visual? current = visual;
            while (current is not null)
            {
                if (current is Button)
                {
                    return true;
                }

                current = current.GetVisualParent();
            }

            return false;
        }

        private void OpenTriggeredResult()
        {
            // A failing open callback is logged, and the toast still closes.
            try
            {
                _openTriggeredResult();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CloudWarn] Open trigger result from toast failed: {ex}");
            }

            Dismiss("open-trigger-result");
        }

        private void RestartAutoCloseTimer()
        {
            // Cancelling the previous source stops any earlier countdown, so only one auto-close
            // is pending at a time.
            _closeCts?.Cancel();
            _closeCts?.Dispose();
            _closeCts = new CancellationTokenSource();
            _ = AutoCloseAsync(_closeCts.Token);
        }

        private async Task AutoCloseAsync(CancellationToken token)
        {
            // Cancellation during the delay throws TaskCanceledException, which is caught below as
            // the normal way the countdown stops.
            try
            {
                // With ConfigureAwait(false) the continuation may run off the UI thread, so
                // Dismiss is posted back to the dispatcher.
                await Task.Delay(AutoCloseMs, token).ConfigureAwait(false);
                // Catches a cancellation that lands after the delay has finished but before the
                // post.
                if (!token.IsCancellationRequested)
                {
                    Dispatcher.UIThread.Post(() => Dismiss("auto-close"));
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        private void Dismiss(string reason)
        {
            // Repeat calls from the button, the card click, the countdown or a superseding toast
            // are ignored once closing has started.
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            // Cancelling ends any pending auto-close countdown.
            _closeCts?.Cancel();
            _ = CloseWithAnimationAsync(reason);
        }

        private async Task CloseWithAnimationAsync(string reason)
        {
            try
            {
                await HideToastWindowAsync(reason);
                // Close even when the hide left the window hidden, unless it is already closed,
                // so the window is disposed and OnClosed runs.
                if (!_isClosed)
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CloudWarn] Close trigger toast failed: reason={reason}, error={ex}");
            }
        }
    }
}
