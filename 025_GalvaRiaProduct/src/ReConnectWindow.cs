/*
 * Shows a floating toast that reports the quote and trade connection status on top of a base toast
 * window. Callers push state through UpdateConnectionState, which repaints the status texts, title
 * and icon. The public show and hide calls start a 2-second auto-hide timer only when quote is
 * connected and trade is not disconnected, and the timer posts the actual hide back to the UI
 * thread. Closing is turned into a hide until DisposeWindow sets the flag that lets Close go
 * through. Lifecycle log lines are dropped when the same key repeats within ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Product
{
    public sealed class ReConnectWindow : GalvaRiaFloatingToastWindow
    {
        /// <summary>
        /// How long a repeated lifecycle log key is suppressed after it was last written; see
        /// LogLifecycleInfo.
        /// </summary>
        private static readonly TimeSpan DuplicateLifecycleLogWindow = TimeSpan.FromSeconds(10);

        private const int WindowWidth = 340;
        private const double ContentHorizontalPadding = 12;
        private const double ContentVerticalPadding = 10;
        private const double ContentColumnSpacing = 14;
        private const double StatusColumnSpacing = 16;
        private const double StatusRowSpacing = 4;
        private const double TitleBottomSpacing = 6;
        private const int AutoHideDelayMs = 2000;
        private const string ConnectedText = "正常";
        private const string ReconnectingText = "已断开，正在重连";
        private const string NotLoggedInText = "未登录";
        private const string ConnectedTitle = "网络已重新连接";
        private const string ReconnectingTitle = "网络中断，请检查网络状态";

        private readonly GalvaRiaIcon _stateIcon;
        private readonly TextBlock _titleBlock;
        private readonly TextBlock _quoteStatusText;
        private readonly TextBlock _tradeStatusText;

        /// <summary>
        /// Owned by RestartAutoHideTimer and CancelAutoHide, and null when no timer is pending;
        /// each restart cancels and disposes the previous source first.
        /// </summary>
        private CancellationTokenSource? _autoHideCts;
        /// <summary>
        /// Set only by DisposeWindow; while false, OnWindowClosing cancels every close and hides
        /// the window instead.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Set after the first completed show; DisposeWindow calls Close only when this is true.
        /// </summary>
        private bool _hasBeenShown;
        /// <summary>
        /// Null means the third, not-logged-in state, shown with secondary text colour and logged
        /// as "unknown".
        /// </summary>
        private bool? _quoteConnected;
        private bool? _tradeConnected;
        /// <summary>
        /// Last quote|trade key logged by UpdateConnectionState, so repeated updates with an
        /// unchanged state log nothing, however much time passes.
        /// </summary>
        private string? _lastLoggedConnectionStateKey;
        /// <summary>
        /// Key and time of the last lifecycle line actually written, used for the ten-second
        /// duplicate check.
        /// </summary>
        private string? _lastLifecycleLogKey;
        private DateTime _lastLifecycleLogUtc;

        /// <summary>
        /// Raised by the close button before the hide starts; auto-hide and window closing do not
        /// raise it.
        /// </summary>
        public event Action? ManuallyDismissed;

        public ReConnectWindow()
        {
            _stateIcon = new GalvaRiaIcon(FigmaIconKeys.CommonSuccess24, "Brush.StatusSuccess100", "Brush.StatusSuccess100")
            {
                Width = 24,
                Height = 24,
                VerticalAlignment = VerticalAlignment.Top,
            };
            _titleBlock = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _quoteStatusText = CreateStatusText();
            _tradeStatusText = CreateStatusText();

            _titleBlock.SetFontSizeKey(FontKeys.Big);

            Classes.Set("reconnect-toast", true);
            this.SetForegroundKey("Brush.TextPrimary");
            Title = "断线重连提示";
            SetToastContent(BuildToastBody());
            Closing += OnWindowClosing;
            // Starts as quote disconnected and trade unknown, so the toast begins with the error
            // title and icon and auto-hide off.
            UpdateConnectionState(false, null);
        }

        protected override int ToastWidth => WindowWidth;

        /// <summary>
        /// Stores both states and then repaints. Fully connected needs quote true and trade not
        /// false, so a null trade still counts: (true, null) gives the connected title and success
        /// icon, while (true, false) or (null, true) give the reconnecting title and error icon.
        /// The account labels are only passed through to ApplyTradeStatus.
        /// </summary>
        public void UpdateConnectionState(
            bool? quoteConnected,
            bool? tradeConnected,
            IReadOnlyList<string>? disconnectedAccountLabels = null)
        {
            _quoteConnected = quoteConnected;
            _tradeConnected = tradeConnected;
            ApplyStatus(_quoteStatusText, quoteConnected);
            ApplyTradeStatus(_tradeStatusText, tradeConnected, disconnectedAccountLabels);
            // Same rule as ShouldAutoHide, so the title shows connected exactly when auto-hide
            // would be allowed.
            bool fullyConnected = quoteConnected == true && tradeConnected != false;
            _titleBlock.Text = fullyConnected ? ConnectedTitle : ReconnectingTitle;
            _stateIcon.IconKey = fullyConnected ? FigmaIconKeys.CommonSuccess24 : FigmaIconKeys.CommonError24;
            _stateIcon.FillColorKey = fullyConnected ? "Brush.StatusSuccess100" : "Brush.DataRise";
            // Hover fill is kept equal to the fill so the icon does not change colour on hover.
            _stateIcon.HoverFillResourceKey = _stateIcon.FillColorKey;

            string connectionStateKey = BuildConnectionStateKey();
            // Compares keys such as "connected|unknown" ordinally; only a real state change
            // produces a log line.
            if (!string.Equals(_lastLoggedConnectionStateKey, connectionStateKey, StringComparison.Ordinal))
            {
                _lastLoggedConnectionStateKey = connectionStateKey;
                LogLifecycleInfo($"state:{connectionStateKey}", $"State updated: {DescribeConnectionState()}, autoHide={ShouldAutoHide()}");
            }
        }

        /// <summary>
        /// The pending timer is cancelled before showing so an older timer cannot hide the newly
        /// shown toast. Auto-hide starts only after the show completes and only when the state
        /// allows it.
        /// </summary>
        public async Task ShowNetStateWindowAsync(Window anchorWindow)
        {
            CancelAutoHide();
            await ShowToastWindowAsync(anchorWindow);
            _hasBeenShown = true;
            if (ShouldAutoHide())
            {
                RestartAutoHideTimer();
            }
        }

        /// <summary>
        /// Does not hide at once. If the window is visible and the state allows auto-hide, it snaps
        /// the toast to its target next to the anchor and restarts the 2-second timer; otherwise it
        /// only cancels any pending timer and leaves the window as it is.
        /// </summary>
        public Task OnlyHideNetStateWindowAsync(Window anchorWindow)
        {
            CancelAutoHide();
            if (!IsVisible || !ShouldAutoHide())
            {
                return Task.CompletedTask;
            }

            SnapToToastTarget(anchorWindow);
            LogLifecycleInfo($"hide-request:{BuildConnectionStateKey()}", $"Hide request accepted: {DescribeConnectionState()}, mode=auto-hide-only");
            RestartAutoHideTimer();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets _allowClose before closing so OnWindowClosing lets the close through, and
        /// unsubscribes that handler. A window that was never shown is not closed.
        /// </summary>
        public void DisposeWindow()
        {
            _allowClose = true;
            CancelAutoHide();
            Closing -= OnWindowClosing;
            if (_hasBeenShown)
            {
                LogLifecycleInfo($"dispose:{BuildConnectionStateKey()}", $"Dispose window: {DescribeConnectionState()}, hasBeenShown={_hasBeenShown}");
                Close();
            }
        }

        private void RequestClose()
        {
            ManuallyDismissed?.Invoke();
            LogLifecycleInfo($"manual-dismiss:{BuildConnectionStateKey()}", $"Manual dismiss requested: {DescribeConnectionState()}");
            // The hide runs unawaited; a failure is logged by RunWindowTask instead of being
            // thrown here.
            RunWindowTask(HideWindowAsync("manual-dismiss"), "HideWindowAsync(manual-dismiss)");
        }

        private Border BuildToastBody()
        {
            FxBorder contentBorder = new FxBorder()
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Padding = new Thickness(ContentHorizontalPadding, ContentVerticalPadding),
            };
            contentBorder.SetBackgroundKey("Brush.SurfaceSecondary");
            contentBorder.SetBorderBrushKey("Brush.Border04");

            // Columns are a 24-wide icon, the star-sized title and status column, and a 20-wide
            // close button; row 0 holds the title and row 1 the status rows.
            Grid contentGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("24,*,20"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = ContentColumnSpacing,
                VerticalAlignment = VerticalAlignment.Top,
            };

            // The icon spans both rows, so the status grid sits beside it rather than below it.
            Grid.SetRowSpan(_stateIcon, 2);
            contentGrid.Children.Add(_stateIcon);

            Grid.SetColumn(_titleBlock, 1);
            contentGrid.Children.Add(_titleBlock);

            Button closeButton = CreateCloseButton();
            Grid.SetColumn(closeButton, 2);
            contentGrid.Children.Add(closeButton);

            Grid statusGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = StatusColumnSpacing,
                RowSpacing = StatusRowSpacing,
                Margin = new Thickness(0, TitleBottomSpacing, 0, 0),
            };
            AddStatusRow(statusGrid, 0, "期货、期权行情", _quoteStatusText);
            AddStatusRow(statusGrid, 1, "期货、期权交易", _tradeStatusText);

            Grid.SetColumn(statusGrid, 1);
            Grid.SetRow(statusGrid, 1);
            // Spanning columns 1 and 2 lets the status rows extend under the close button column.
            Grid.SetColumnSpan(statusGrid, 2);
            contentGrid.Children.Add(statusGrid);

            contentBorder.Child = contentGrid;
            return contentBorder;
        }

        private static TextBlock CreateStatusText()
        {
            return new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
            }.WithFontSizeKey(FontKeys.Medium);
        }

        private Button CreateCloseButton()
        {
            Button closeButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                IconKey = FigmaIconKeys.CommonClose24,
                IconSize = 14,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            closeButton.Click += (_, _) => RequestClose();
            return closeButton;
        }

        private static void AddStatusRow(Grid grid, int row, string label, TextBlock valueText)
        {
            TextBlock labelBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
            }.WithFontSizeKey(FontKeys.Medium)
             .WithForegroundKey("Brush.TextSecondary");

            Grid.SetRow(labelBlock, row);
            grid.Children.Add(labelBlock);

            Grid.SetColumn(valueText, 1);
            Grid.SetRow(valueText, row);
            grid.Children.Add(valueText);
        }

        /// <summary>
        /// True, false and null map to the connected, reconnecting and not-logged-in text with
        /// success, rise and secondary colours.
        /// </summary>
        private static void ApplyStatus(TextBlock textBlock, bool? isConnected)
        {
            if (isConnected == true)
            {
                textBlock.SetForegroundKey("Brush.StatusSuccess100");
                textBlock.Text = ConnectedText;
                return;
            }

            if (isConnected == false)
            {
                textBlock.SetForegroundKey("Brush.DataRise");
                textBlock.Text = ReconnectingText;
                return;
            }

            textBlock.SetForegroundKey("Brush.TextSecondary");
            textBlock.Text = NotLoggedInText;
        }

        private static void ApplyTradeStatus(TextBlock textBlock, bool? isConnected, IReadOnlyList<string>? disconnectedAccounts)
        {
            if (isConnected == true)
            {
                textBlock.SetForegroundKey("Brush.StatusSuccess100");
                textBlock.Text = ConnectedText; // 全部正常
                return;
            }

            if (isConnected == false)
            {
                // 存在断开的账户，提示重连中
                textBlock.SetForegroundKey("Brush.DataRise");
                textBlock.Text = ReconnectingText;
                return;
            }

            textBlock.SetForegroundKey("Brush.TextSecondary");
            textBlock.Text = NotLoggedInText; // 还没有账户登录成功过
        }

        private bool ShouldAutoHide()
        {
            return _quoteConnected == true && _tradeConnected != false;
        }

        /// <summary>
        /// Cancelling first keeps at most one timer pending; the token is captured before the task
        /// starts so a later restart cannot change what this task observes.
        /// </summary>
        private void RestartAutoHideTimer()
        {
            CancelAutoHide();
            _autoHideCts = new CancellationTokenSource();
            CancellationToken token = _autoHideCts.Token;
            LogLifecycleInfo($"auto-hide-scheduled:{BuildConnectionStateKey()}", $"Auto-hide scheduled in {AutoHideDelayMs}ms: {DescribeConnectionState()}");
            RunWindowTask(RunAutoHideTimerAsync(token), nameof(RunAutoHideTimerAsync));
        }

        private void CancelAutoHide()
        {
            // Cancel comes before Dispose so a running delay observes the cancellation and ends.
            _autoHideCts?.Cancel();
            _autoHideCts?.Dispose();
            _autoHideCts = null;
        }

        private async Task RunAutoHideTimerAsync(CancellationToken token)
        {
            try
            {
                // With ConfigureAwait(false) the code after the delay may run off the UI thread,
                // which is why the hide is posted through the dispatcher.
                await Task.Delay(AutoHideDelayMs, token).ConfigureAwait(false);
                // Checked again because cancellation can land after the delay has already
                // finished.
                if (!token.IsCancellationRequested)
                {
                    Dispatcher.UIThread.Post(() => RunWindowTask(HideWindowAsync("auto-hide"), "HideWindowAsync(auto-hide)"), DispatcherPriority.Background);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task HideWindowAsync(string reason)
        {
            CancelAutoHide();
            await HideToastWindowAsync(reason);
        }

        /// <summary>
        /// While the window is not being disposed, every close is cancelled and becomes a hide, so
        /// the same window object can be shown again later.
        /// </summary>
        private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            if (_allowClose)
            {
                return;
            }

            e.Cancel = true;
            CancelAutoHide();
            Hide();
        }

        private static void RunWindowTask(Task task, string operation)
        {
            // Fire-and-forget: the continuation runs only for a faulted task and logs its
            // exception; tasks that succeed or are cancelled produce no output.
            _ = task.ContinueWith(t =>
            {
                LogHelper.Quote.LogError($"[{nameof(ReConnectWindow)}] {operation} failed: {t.Exception}");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private string BuildConnectionStateKey()
        {
            // Produces keys such as "connected|disconnected" or "unknown|unknown".
            return $"{FormatState(_quoteConnected)}|{FormatState(_tradeConnected)}";
        }

        private string DescribeConnectionState()
        {
            return $"quote={FormatState(_quoteConnected)}, trade={FormatState(_tradeConnected)}, visible={IsVisible}";
        }

        /// <summary>
        /// A message is skipped only when its key equals the immediately preceding key and less
        /// than ten seconds have passed. A different key in between resets the check, so keys A, B,
        /// A within two seconds all log.
        /// </summary>
        private void LogLifecycleInfo(string logKey, string message)
        {
            DateTime now = DateTime.UtcNow;
            if (string.Equals(_lastLifecycleLogKey, logKey, StringComparison.Ordinal)
                && now - _lastLifecycleLogUtc < DuplicateLifecycleLogWindow)
            {
                return;
            }

            _lastLifecycleLogKey = logKey;
            _lastLifecycleLogUtc = now;
            LogHelper.Quote.LogInfo($"[{nameof(ReConnectWindow)}] {message}");
        }

        private static string FormatState(bool? connected)
        {
            return connected switch
            {
                true => "connected",
                false => "disconnected",
                _ => "unknown",
            };
        }

        /// <summary>
        /// Called by the base class once the start and target positions are known; here it only
        /// logs them.
        /// </summary>
        protected override void OnToastShowPositionResolved(PixelPoint start, PixelPoint target)
        {
            LogLifecycleInfo($"show:{BuildConnectionStateKey()}", $"Show window: {DescribeConnectionState()}, start={start}, target={target}");
        }

        protected override void OnToastHidden(string reason)
        {
            // The reason is part of the key, so a manual and an auto hide of the same state are
            // logged separately.
            LogLifecycleInfo($"hidden:{reason}:{BuildConnectionStateKey()}", $"Hide window completed: reason={reason}, state={DescribeConnectionState()}");
        }
    }
}
