/*
 * Shows a floating toast with three connection statuses (stock quotes, futures/options quotes,
 * futures/options trading), each tracked as connected, disconnected or unknown.
 * UpdateConnectionState stores these states and refreshes the texts, title and icon. The show and
 * hide entry points run an auto-hide timer that closes the toast only when every required link is
 * up. Closing the window normally just hides it; only DisposeWindow lets a real close happen.
 * Lifecycle events are logged through a filter that drops a repeat of the same key within ten
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.UI;
using IconKeys = GalvaRia.UI.IconKeys;
using FontKeys = GalvaRia.UI.FontKeys;

namespace GalvaRia.CompositeControl.Notifications;

public sealed class ReConnectWindow : GalvaRiaFloatingToastWindow
{
    private const int WindowWidth = 340;
    private const double ContentHorizontalPadding = 12d;
    private const double ContentVerticalPadding = 10d;
    private const double ContentColumnSpacing = 14d;
    private const double StatusColumnSpacing = 16d;
    private const double StatusRowSpacing = 4d;
    private const double TitleBottomSpacing = 6d;
    /// <summary>
    /// Delay in milliseconds between scheduling the auto-hide and posting the hide to the UI
    /// thread.
    /// </summary>
    private const int AutoHideDelayMs = 2000;
    private const string ConnectedText = "正常";
    private const string ReconnectingText = "已断开，正在重连";
    private const string NotLoggedInText = "未登录";
    private const string ConnectedTitle = "服务连接已恢复";
    private const string ReconnectingTitle = "服务连接中断，正在重连";
    private const string TradeReconnectingTitle = "交易连接中断，正在重连";

    private readonly GalvaRiaIcon _stateIcon;
    private readonly TextBlock _titleBlock;
    private readonly TextBlock _quoteStatusText;
    private readonly TextBlock _stockStatusText;
    /// <summary>
    /// Null means unknown and is shown as NotLoggedInText; the same applies to _quoteConnected and
    /// _tradeConnected.
    /// </summary>
    private bool? _stockConnected;
    private readonly TextBlock _tradeStatusText;
    /// <summary>
    /// Owned by RestartAutoHideTimer and CancelAutoHide; when non-null, a timer is pending.
    /// </summary>
    private CancellationTokenSource? _autoHideCts;
    /// <summary>
    /// Set only by DisposeWindow; until then OnWindowClosing turns every close into a hide.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Lets DisposeWindow skip Close() on a window that was never shown.
    /// </summary>
    private bool _hasBeenShown;
    private bool? _quoteConnected;
    private bool? _tradeConnected;
    /// <summary>
    /// Last state key that was logged, so a repeated update with an identical state writes no
    /// "State updated" entry.
    /// </summary>
    private string? _lastLoggedConnectionStateKey;
    /// <summary>
    /// Key and time of the last lifecycle log; LogLifecycleInfo uses them to drop repeats inside
    /// DuplicateLifecycleLogWindow.
    /// </summary>
    private string? _lastLifecycleLogKey;
    private DateTime _lastLifecycleLogUtc;

    public event Action? ManuallyDismissed;

    private static readonly TimeSpan DuplicateLifecycleLogWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Builds the body once and keeps references to the icon, title and status texts, which are
    /// later updated in place.
    /// </summary>
    public ReConnectWindow()
    {
        _stateIcon = new GalvaRiaIcon(IconKeys.CommonSuccess, "Brush.StatusSuccess100", "Brush.StatusSuccess100")
        {
            Width = 24,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Top
        };
        _titleBlock = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        _quoteStatusText = CreateStatusText();
        _stockStatusText = CreateStatusText();
        _tradeStatusText = CreateStatusText();

        _titleBlock.SetFontSizeKey(FontKeys.Big);

        Classes.Set("reconnect-toast", true);
        ((ContentControl)this).SetForegroundKey("Brush.TextPrimary");

        Title = "断线重连提示";
        SetToastContent(BuildToastBody());
        Closing += OnWindowClosing;
        // Starts in a disconnected look: stock unknown, quote disconnected, trade unknown, so
        // ShouldAutoHide is false and the reconnecting title shows.
        UpdateConnectionState(false, null);
    }

    protected override int ToastWidth => WindowWidth;

    /// <summary>
    /// Every call replaces all three states; an argument left out becomes null (unknown), not
    /// "unchanged".
    /// </summary>
    public void UpdateConnectionState(bool? quoteConnected, bool? tradeConnected, IReadOnlyList<string>? disconnectedAccountLabels = null, bool? stockConnected = null)
    {
        _stockConnected = stockConnected;
        ApplyStatus(_stockStatusText, stockConnected);
        _quoteConnected = quoteConnected;
        _tradeConnected = tradeConnected;
        ApplyStatus(_quoteStatusText, quoteConnected);
        ApplyTradeStatus(_tradeStatusText, tradeConnected, disconnectedAccountLabels);
        var isConnected = ShouldAutoHide();
        // The trade-specific title is chosen when only trading is down, e.g. stock=true,
        // quote=true, trade=false; stock=null, quote=true, trade=false also picks it, because
        // unknown is not counted as down.
        _titleBlock.Text = isConnected ? ConnectedTitle :
            tradeConnected == false && quoteConnected != false && stockConnected != false ? TradeReconnectingTitle : ReconnectingTitle;
        _stateIcon.IconKey = isConnected ? IconKeys.CommonSuccess : IconKeys.CommonError;
        _stateIcon.FillColorKey = isConnected ? "Brush.StatusSuccess100" : "Brush.DataRise";
        _stateIcon.HoverFillResourceKey = _stateIcon.FillColorKey;

        // Key looks like "connected|connected|unknown"; it is compared ordinally with the previous
        // one.
        var nextStateKey = BuildConnectionStateKey();
        if (!string.Equals(_lastLoggedConnectionStateKey, nextStateKey, StringComparison.Ordinal))
        {
            _lastLoggedConnectionStateKey = nextStateKey;
            LogLifecycleInfo($"state:{nextStateKey}",
                $"State updated: {DescribeConnectionState()}, autoHide={ShouldAutoHide()}");
        }
    }

    /// <summary>
    /// Cancels any pending hide first so an older timer cannot hide the freshly shown toast, then
    /// awaits the show before marking it shown.
    /// </summary>
    public async Task ShowNetStateWindowAsync(Window anchorWindow)
    {
        CancelAutoHide();
        _ = IsVisible;
        await ShowToastWindowAsync(anchorWindow);
        _hasBeenShown = true;

        if (ShouldAutoHide())
        {
            RestartAutoHideTimer();
        }
    }

    /// <summary>
    /// Never hides immediately: it only schedules the auto-hide, and only if the toast is visible
    /// and all required links are up; otherwise it does nothing.
    /// </summary>
    public Task OnlyHideNetStateWindowAsync(Window anchorWindow)
    {
        CancelAutoHide();
        if (!IsVisible)
        {
            return Task.CompletedTask;
        }

        if (!ShouldAutoHide())
        {
            return Task.CompletedTask;
        }

        // Moves the toast to its target position relative to the anchor before the countdown
        // starts.
        SnapToToastTarget(anchorWindow);
        LogLifecycleInfo($"hide-request:{BuildConnectionStateKey()}",
            $"Hide request accepted: {DescribeConnectionState()}, mode=auto-hide-only");
        RestartAutoHideTimer();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The only path to a real close; it sets _allowClose and detaches the closing handler before
    /// calling Close().
    /// </summary>
    public void DisposeWindow()
    {
        _allowClose = true;
        CancelAutoHide();
        Closing -= OnWindowClosing;

        if (_hasBeenShown)
        {
            LogLifecycleInfo($"dispose:{BuildConnectionStateKey()}",
                $"Dispose window: {DescribeConnectionState()}, hasBeenShown={_hasBeenShown}");
            Close();
        }
    }

    /// <summary>
    /// Raises ManuallyDismissed before the hide starts; the hide runs fire-and-forget, and only a
    /// failure is logged.
    /// </summary>
    private void RequestClose()
    {
        ManuallyDismissed?.Invoke();
        LogLifecycleInfo($"manual-dismiss:{BuildConnectionStateKey()}",
            $"Manual dismiss requested: {DescribeConnectionState()}");
        RunWindowTask(HideWindowAsync("manual-dismiss"), nameof(HideWindowAsync) + "(manual-dismiss)");
    }

    private Border BuildToastBody()
    {
        var body = new FxBorder
        {
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            ClipToBounds = true,
            Padding = new Avalonia.Thickness(ContentHorizontalPadding, ContentVerticalPadding)
        };
        body.SetBackgroundKey("Brush.SurfaceSecondary");
        body.SetBorderBrushKey("Brush.Border04");

        // Columns: 24 for the icon, the rest for text, 20 for the close button. Row 0 holds the
        // title, row 1 the status grid.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*,20"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = ContentColumnSpacing,
            VerticalAlignment = VerticalAlignment.Top
        };

        // The icon spans both rows, so it stays beside the title and the status lines.
        Grid.SetRowSpan(_stateIcon, 2);
        grid.Children.Add(_stateIcon);

        Grid.SetColumn(_titleBlock, 1);
        grid.Children.Add(_titleBlock);

        var closeButton = CreateCloseButton();
        Grid.SetColumn(closeButton, 2);
        grid.Children.Add(closeButton);

        var statusGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = StatusColumnSpacing,
            RowSpacing = StatusRowSpacing,
            Margin = new Avalonia.Thickness(0, TitleBottomSpacing, 0, 0)
        };

        AddStatusRow(statusGrid, 0, "股票行情", _stockStatusText);
        AddStatusRow(statusGrid, 1, "期货、期权行情", _quoteStatusText);
        AddStatusRow(statusGrid, 2, "期货、期权交易", _tradeStatusText);

        Grid.SetColumn(statusGrid, 1);
        Grid.SetRow(statusGrid, 1);
        // The status grid spans the text and close-button columns, so it can use the width under
        // the button.
        Grid.SetColumnSpan(statusGrid, 2);
        grid.Children.Add(statusGrid);

        body.Child = grid;
        return body;
    }

    private static TextBlock CreateStatusText()
    {
        var statusText = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        statusText.SetFontSizeKey(FontKeys.Medium);
        return statusText;
    }

    private Button CreateCloseButton()
    {
        var closeButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = IconKeys.CommonClose,
            IconSize = 14,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(0),
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };

        closeButton.Click += (_, _) => RequestClose();
        return closeButton;
    }

    private static void AddStatusRow(Grid grid, int row, string label, TextBlock valueText)
    {
        var labelText = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelText.SetFontSizeKey(FontKeys.Medium);
        labelText.SetForegroundKey("Brush.TextSecondary");

        Grid.SetRow(labelText, row);
        grid.Children.Add(labelText);

        Grid.SetColumn(valueText, 1);
        Grid.SetRow(valueText, row);
        grid.Children.Add(valueText);
    }

    /// <summary>
    /// Three-way mapping: true shows the normal text in the success brush, false shows the
    /// reconnecting text in the DataRise brush, null shows the not-logged-in text in secondary text
    /// colour.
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

    /// <summary>
    /// Stock and quote must be known and connected; trade only must not be disconnected, so
    /// trade=null (not logged in) still allows auto-hide.
    /// </summary>
    private bool ShouldAutoHide()
    {
        return _stockConnected == true && _quoteConnected == true && _tradeConnected != false;
    }

    /// <summary>
    /// Replaces any pending timer, so the toast stays up for a full AutoHideDelayMs after the
    /// latest request.
    /// </summary>
    private void RestartAutoHideTimer()
    {
        CancelAutoHide();
        _autoHideCts = new CancellationTokenSource();
        var token = _autoHideCts.Token;
        LogLifecycleInfo($"auto-hide-scheduled:{BuildConnectionStateKey()}",
            $"Auto-hide scheduled in {AutoHideDelayMs}ms: {DescribeConnectionState()}");
        RunWindowTask(RunAutoHideTimerAsync(token), nameof(RunAutoHideTimerAsync));
    }

    private void CancelAutoHide()
    {
        _autoHideCts?.Cancel();
        _autoHideCts?.Dispose();
        _autoHideCts = null;
    }

    /// <summary>
    /// The delay runs off the UI thread (ConfigureAwait(false)), so the hide is posted back to the
    /// UI thread at Background priority; cancelling ends the delay quietly through the caught
    /// OperationCanceledException.
    /// </summary>
    private async Task RunAutoHideTimerAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(AutoHideDelayMs, token).ConfigureAwait(false);
            if (!token.IsCancellationRequested)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => RunWindowTask(HideWindowAsync("auto-hide"), nameof(HideWindowAsync) + "(auto-hide)"), Avalonia.Threading.DispatcherPriority.Background);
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
    /// Unless DisposeWindow has run, a close request is cancelled and turned into Hide(), so the
    /// instance can be shown again.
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

    /// <summary>
    /// Fire-and-forget helper: the continuation runs only when the task faults and logs the
    /// exception with the operation name.
    /// </summary>
    private static void RunWindowTask(Task task, string operation)
    {
        _ = task.ContinueWith(t =>
        {
            LogHelper.Quote.LogError($"[{nameof(ReConnectWindow)}] {operation} failed: {t.Exception}");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private string BuildConnectionStateKey()
    {
        return $"{FormatState(_stockConnected)}|{FormatState(_quoteConnected)}|{FormatState(_tradeConnected)}";
    }

    private string DescribeConnectionState()
    {
        return $"stock={FormatState(_stockConnected)}, quote={FormatState(_quoteConnected)}, trade={FormatState(_tradeConnected)}, visible={IsVisible}";
    }

    /// <summary>
    /// Drops a message whose key matches the previous one within DuplicateLifecycleLogWindow; only
    /// the last key is kept, so alternating keys A, B, A are all logged.
    /// </summary>
    private void LogLifecycleInfo(string logKey, string message)
    {
        var now = DateTime.UtcNow;
        if (string.Equals(_lastLifecycleLogKey, logKey, StringComparison.Ordinal) &&
            now - _lastLifecycleLogUtc < DuplicateLifecycleLogWindow)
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
            _ => "unknown"
        };
    }

    protected override void OnToastShowPositionResolved(PixelPoint start, PixelPoint target)
    {
        LogLifecycleInfo($"show:{BuildConnectionStateKey()}",
            $"Show window: {DescribeConnectionState()}, start={start}, target={target}");
    }

    /// <summary>
    /// The reason is part of the key, so an auto-hide and a manual-dismiss with the same state are
    /// both logged.
    /// </summary>
    protected override void OnToastHidden(string reason)
    {
        LogLifecycleInfo($"hidden:{reason}:{BuildConnectionStateKey()}",
            $"Hide window completed: reason={reason}, state={DescribeConnectionState()}");
    }
}
