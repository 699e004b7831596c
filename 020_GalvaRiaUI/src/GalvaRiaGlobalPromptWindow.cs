/*
 * A borderless window that does not take focus and shows one status line with a tone icon, an
 * optional action button and an optional close button, placed near the top center of an anchor
 * window. The constructor fixes the size limits and calls SetPrompt, which validates the
 * arguments, normalizes the texts, picks the auto-close duration and builds the content.
 * ShowPrompt stores the anchor and opens the window through the base class. The
 * PositionFloatingModelessWindow override computes the spot, and the Opened and SizeChanged
 * handlers call it again once the real size is known. A DispatcherTimer dismisses the prompt when
 * its time runs out. For prompts with an action, hovering pauses the countdown and leaving resumes
 * it with the time that was left.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia 的所有权约定：这个无模态的全局提示窗口拥有自己的显示生命周期，
/// 关闭后即释放，不复用分离窗口，服务于一次性提示覆盖层。
/// </summary>
public sealed class GalvaRiaGlobalPromptWindow : GalvaRiaWindow
{
    /// <summary>
    /// Applied by SetPrompt only when the caller passes no duration and the prompt has no action
    /// text.
    /// </summary>
    private static readonly TimeSpan DefaultTransientPromptDuration = TimeSpan.FromSeconds(3);

    private const double DefaultPromptMinWidth = 160;
    private const double DefaultPromptMinHeight = 36;
    /// <summary>
    /// The icon slot is wider than the icon, which leaves 4 units on each side of the centered
    /// 16-unit icon.
    /// </summary>
    private const double PromptIconSize = 16;
    private const double PromptIconSlotWidth = 24;
    private const double PromptCloseButtonSize = 18;
    private const double PromptCloseIconSize = 12;
    private const double PromptTopContentInset = 24;

    /// <summary>
    /// Behaves as a one-shot timer: the tick handler stops it, and every start sets Interval to the
    /// whole remaining time.
    /// </summary>
    private readonly DispatcherTimer _autoCloseTimer;
    private GalvaRiaOverlayTone _tone;
    private string _message;
    private string _actionText;
    private Action? _action;
    private TimeSpan? _autoCloseAfter;
    private bool _showClose;
    private string? _iconKey;
    private string? _iconBrushKey;
    private Window? _anchorWindow;
    /// <summary>
    /// These two flags limit the position diagnostics to one line before the window is visible and
    /// one line after, even though positioning runs on every size change.
    /// </summary>
    private bool _initialPositionDiagnosticWritten;
    private bool _openedPositionDiagnosticWritten;
    /// <summary>
    /// _autoCloseDeadline is set only while the timer runs. This field holds the time left while
    /// hover has paused the countdown, so resuming continues with the leftover time rather than the
    /// full duration.
    /// </summary>
    private TimeSpan? _remainingAutoCloseAfter;
    private DateTimeOffset? _autoCloseDeadline;
    private bool _isPointerOverPrompt;
    private FxBorder? _promptShell;
    private string _promptTitle = string.Empty;

    public GalvaRiaGlobalPromptWindow(
        string title,
        GalvaRiaOverlayTone tone = GalvaRiaOverlayTone.Info,
        string? message = null,
        string? actionText = null,
        Action? action = null,
        TimeSpan? autoCloseAfter = null,
        string? iconKey = null,
        string? iconBrushKey = null,
        bool showClose = false)
        : base(
            string.Empty,
            null,
            DefaultPromptMinWidth,
            DefaultPromptMinHeight,
            false,
            GalvaRiaWindowCloseMode.Dispose,
            false,
            false)
    {
        _autoCloseTimer = new DispatcherTimer();
        _autoCloseTimer.Tick += OnAutoCloseTimerTick;
        Opened += OnPromptOpened;
        SizeChanged += OnPromptSizeChanged;

        SetWindowBackgroundKey("Brush.Transparent");
        SetWindowBorderBrushKey("Brush.Transparent");
        // The width follows the content up to MaxWidth 480, and setting Width to NaN lets
        // SizeToContent drive it. The height stays fixed at the minimum.
        SizeToContent = SizeToContent.Width;
        Width = double.NaN;
        Height = DefaultPromptMinHeight;
        MinWidth = DefaultPromptMinWidth;
        MinHeight = DefaultPromptMinHeight;
        MaxWidth = 480;
        // The prompt opens without taking focus, so keyboard input stays in the window the user is
        // working in.
        ShowActivated = false;
        HidesOnDeactivateOnMac = true;

        SetPrompt(title, tone, message, actionText, action, autoCloseAfter, iconKey, iconBrushKey, showClose);
    }

    /// <summary>
    /// 暴露提示窗口的短主标题文本，调用方可用它复用现有的覆盖层反馈。
    /// </summary>
    public string PromptTitle => _promptTitle;

    /// <summary>
    /// 暴露当前使用的覆盖层语气，便于调用方复用基于语气的策略。
    /// </summary>
    public GalvaRiaOverlayTone Tone => _tone;

    /// <summary>
    /// 暴露当前覆盖层的详情消息，便于这个可复用的提示窗口保留简洁的调用方消息模型。
    /// </summary>
    public string? Message => _message;

    /// <summary>
    /// 暴露当前覆盖层上配置的操作文本，供仍然复用这个类的调用方继续使用。
    /// </summary>
    public string? ActionText => _actionText;

    /// <summary>
    /// 暴露当覆盖层停留存在时要自动关闭所使用的持续时间。
    /// </summary>
    public TimeSpan? AutoCloseAfter => _autoCloseAfter;

    /// <summary>
    /// 把提示窗口显示为一个贴在锚点窗口顶部居中位置的无模态窗口。
    /// </summary>
    public void ShowPrompt(Window? anchorWindow = null)
    {
        // Both diagnostic flags are reset, so each showing logs its initial position and its
        // opened position once.
        _anchorWindow = anchorWindow;
        _initialPositionDiagnosticWritten = false;
        _openedPositionDiagnosticWritten = false;
        ShowDetachedModeless(anchorWindow);
    }

    protected override void PositionFloatingModelessWindow(Window anchorWindow)
    {
        // Under SizeToContent the width is NaN, and NaN > 0 is false, so the measured bounds are
        // used, never below MinWidth. The height is fixed at 36, so it normally takes the first
        // branch.
        var promptWidth = Width > 0 ? Width : Math.Max(Bounds.Width, MinWidth);
        var promptHeight = Height > 0 ? Height : Math.Max(Bounds.Height, MinHeight);
        var anchorWidth = Math.Max(0, anchorWindow.Bounds.Width);
        var anchorHeight = Math.Max(0, anchorWindow.Bounds.Height);
        // Example: an anchor 1200 wide and a prompt 300 wide give an offset of 450. A prompt wider
        // than the anchor is pinned at 0 instead of going negative.
        var horizontalOffset = Math.Max(0, (anchorWidth - promptWidth) / 2);

        // 设计原理：全局倒计时提示是主窗口的瞬时通告，不是工作区居中的模态对话框。
        // 这里以锚点窗口 Bounds 为定位基准，水平居中并贴在顶部下方固定偏移处；
        // ShowActivated=false 已经保证提示不会激活主窗口。
        var startupLayoutReserve = Math.Max(0, anchorHeight - promptHeight);
        const double topOverlayOffset = 61;
        // Example: an anchor 800 high and a prompt 36 high give a reserve of 764, so the offset is
        // 61. An anchor only 80 high gives a reserve of 44, so the prompt moves up to 44 to stay
        // within the anchor's bounds.
        var verticalOffset = Math.Clamp(topOverlayOffset, 0, startupLayoutReserve);
        // The offsets are in the anchor's device-independent units, and PointToScreen converts
        // them using the anchor. The origin and top-right points feed only the diagnostic line.
        var anchorOrigin = anchorWindow.PointToScreen(new Point(0, 0));
        var anchorTopRight = anchorWindow.PointToScreen(new Point(anchorWidth, 0));
        var targetScreenPosition = anchorWindow.PointToScreen(new Point(horizontalOffset, verticalOffset));
        Position = targetScreenPosition;

        // IsVisible separates the placement made before the window is shown from the repositioning
        // after it opens, and each of the two is logged once.
        var stage = IsVisible ? "opened" : "initial";
        var shouldWriteStage = IsVisible ? !_openedPositionDiagnosticWritten : !_initialPositionDiagnosticWritten;
        if (shouldWriteStage)
        {
            GalvaRiaGlobalPromptService.WriteDiagnostic(
                $"[GlobalPrompt] position stage={stage}, " +
                $"anchor={anchorWindow.GetType().FullName}, anchorPosition={anchorWindow.Position}, " +
                $"anchorBounds={anchorWidth:0.##}x{anchorHeight:0.##}, anchorScaling={anchorWindow.RenderScaling:0.###}, " +
                $"anchorScreenX={anchorOrigin.X}->{anchorTopRight.X}, " +
                $"promptSize={promptWidth:0.##}x{promptHeight:0.##}, " +
                $"offsetDip={horizontalOffset:0.##},{verticalOffset:0.##}, " +
                $"targetScreen={targetScreenPosition}, actualPosition={Position}");
            if (IsVisible)
            {
                _openedPositionDiagnosticWritten = true;
            }
            else
            {
                _initialPositionDiagnosticWritten = true;
            }
        }
    }

    /// <summary>
    /// 关闭并释放当前可见的提示窗口。
    /// </summary>
    public void Dismiss()
    {
        // A prompt that was never shown, or is no longer visible, is not closed or disposed here.
        if (!IsVisible)
        {
            return;
        }

        CloseAndDispose();
    }

    protected override bool UseTransparentChromeHost => true;

    protected override bool AlwaysUseCustomTitleBar => true;

    protected override bool ReuseDetachedModelessWindow => false;

    protected override bool KeepMacChildWindowAboveSiblingWindows => true;

    protected override void OnDisposingWindow()
    {
        // Stops the timer and unhooks every handler this class attached, including the ones on the
        // content shell. It also drops the action and anchor references before the base class
        // finishes disposal.
        _autoCloseTimer.Stop();
        _autoCloseTimer.Tick -= OnAutoCloseTimerTick;
        Opened -= OnPromptOpened;
        SizeChanged -= OnPromptSizeChanged;
        if (_promptShell is not null)
        {
            _promptShell.PointerEntered -= OnPromptPointerEntered;
            _promptShell.PointerExited -= OnPromptPointerExited;
            _promptShell = null;
        }
        _autoCloseDeadline = null;
        _remainingAutoCloseAfter = null;
        _action = null;
        _anchorWindow = null;
        base.OnDisposingWindow();
    }

    private void SetPrompt(
        string title,
        GalvaRiaOverlayTone tone,
        string? message,
        string? actionText,
        Action? action,
        TimeSpan? autoCloseAfter,
        string? iconKey,
        string? iconBrushKey,
        bool showClose)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        // A zero or negative explicit duration is rejected. A null duration falls through to the
        // default rule below.
        if (autoCloseAfter is { } duration && duration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(autoCloseAfter),
                "Auto-close duration must be positive.");
        }

        _promptTitle = title.Trim();
        _tone = tone;
        _message = string.IsNullOrWhiteSpace(message) ? null! : message.Trim();
        _action = action;
        // The action text is kept only when an action exists. Text without an action therefore
        // shows no button and does not block the default auto-close.
        _actionText = action is null || string.IsNullOrWhiteSpace(actionText) ? null! : actionText.Trim();
        _showClose = showClose;
        // 设计原理：未指定时长且没有动作按钮的提示是状态播报，默认 3s 后自然消失；
        // 有动作的提示不自动关闭，给用户留出操作机会。
        _autoCloseAfter = autoCloseAfter ??
                          (_actionText is null ? DefaultTransientPromptDuration : null);
        _remainingAutoCloseAfter = _autoCloseAfter;
        _autoCloseDeadline = null;
        _isPointerOverPrompt = false;
        _iconKey = string.IsNullOrWhiteSpace(iconKey) ? null! : iconKey.Trim();
        _iconBrushKey = string.IsNullOrWhiteSpace(iconBrushKey) ? null! : iconBrushKey.Trim();
        AutomationProperties.SetName(this, _promptTitle);
        AutomationProperties.SetHelpText(this, _showClose ? "全局提示，可关闭" : "全局提示，自动消失");
        // The content is rebuilt on each call, which attaches the hover handlers to the new shell.
        WindowContent = BuildPromptContent();

        // Before the window is visible the timer is not started here; OnPromptOpened starts it
        // instead.
        if (IsVisible)
        {
            RestartAutoCloseTimer();
        }
    }

    private Control BuildPromptContent()
    {
        // A button appears only when both the text and the action exist. The close button takes
        // column 3 after an action button and column 2 otherwise, which matches the column string
        // chosen here.
        var hasAction = _actionText is not null && _action is not null;
        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions(
                hasAction
                    ? (_showClose ? "Auto,*,Auto,Auto" : "Auto,*,Auto")
                    : (_showClose ? "Auto,*,Auto" : "Auto,*")),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);

        var icon = CreateStatusIcon();
        var iconSlot = new FxBorder
        {
            Width = PromptIconSlotWidth,
            Height = PromptIconSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon
        };
        Grid.SetColumn(iconSlot, 0);
        row.Children.Add(iconSlot);

        // The text stays on one line with an ellipsis, so long text is cut at MaxWidth instead of
        // growing past the fixed height.
        var text = new FxTextBlock
        {
            Text = BuildPromptText(),
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.SetFontSizeKey(FontKeys.Smaller);
        text.SetForegroundKey("Brush.TextPrimary");
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        if (hasAction)
        {
            var button = new FxButton
            {
                Content = _actionText,
                Variant = GalvaRiaButtonVariant.TextPrimary,
                Size = GalvaRiaControlSize.Small,
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone);
            AutomationProperties.SetName(button, _actionText);
            button.Click += OnActionButtonClick;
            Grid.SetColumn(button, 2);
            row.Children.Add(button);
        }

        if (_showClose)
        {
            var closeButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Icon,
                Size = GalvaRiaControlSize.Small,
                IconKey = FigmaIconKeys.CommonClose24,
                IconFillColorKey = "Brush.IconSecondary",
                IconSize = PromptCloseIconSize,
                Width = PromptCloseButtonSize,
                Height = PromptCloseButtonSize,
                MinWidth = PromptCloseButtonSize,
                MinHeight = PromptCloseButtonSize,
                VerticalAlignment = VerticalAlignment.Center
            };
            closeButton.SetPaddingMetrics(
                ComponentMetricKeys.PaddingXs,
                ComponentMetricKeys.PaddingXs,
                ComponentMetricKeys.PaddingXs,
                ComponentMetricKeys.PaddingXs);
            AutomationProperties.SetName(closeButton, "关闭");
            AutomationProperties.SetHelpText(closeButton, "关闭当前全局提示");
            // The close button goes through Dismiss, the same path the timer and the action button
            // use.
            closeButton.Click += (_, _) => Dismiss();
            Grid.SetColumn(closeButton, hasAction ? 3 : 2);
            row.Children.Add(closeButton);
        }

        var shell = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = row
        };
        shell.SetBackgroundKey("Brush.SurfaceTertiary");
        shell.SetBorderBrushKey("Brush.Border12");
        shell.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        shell.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        shell.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
        shell.SetShadowMetrics(
            "ShadowMdColor",
            ComponentMetricKeys.ShadowMdOffsetY,
            ComponentMetricKeys.ShadowMdBlur,
            0,
            0);
        // Hover events are bound on the shell rather than the window. The shell is kept so that
        // disposal can unhook them.
        shell.PointerEntered += OnPromptPointerEntered;
        shell.PointerExited += OnPromptPointerExited;
        _promptShell = shell;
        return shell;
    }

    private string BuildPromptText()
    {
        // Example: the title Saved and the message 2 files give "Saved：2 files", joined by a
        // full-width colon.
        return _message is null
            ? _promptTitle
            : _promptTitle + "：" + _message;
    }

    private GalvaRiaIcon CreateStatusIcon()
    {
        var (iconKey, iconBrushKey) = ResolveIconTokens();

        return new GalvaRiaIcon(iconKey, iconBrushKey, iconBrushKey)
        {
            Width = PromptIconSize,
            Height = PromptIconSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SizePattern = IconSizePattern.Control
        };
    }

    private (string IconKey, string IconBrushKey) ResolveIconTokens()
    {
        // Explicit icon and brush keys take priority, and otherwise the tone decides. Neutral has
        // no icon of its own, so it falls back to the info icon, but it uses the secondary icon
        // brush.
        var iconKey = _iconKey ?? _tone switch
        {
            GalvaRiaOverlayTone.Success => FigmaIconKeys.CommonSuccess24,
            GalvaRiaOverlayTone.Warning => FigmaIconKeys.CommonWarning24,
            GalvaRiaOverlayTone.Error => TipIconKeys.Fail,
            _ => FigmaIconKeys.CommonInfo24
        };

        var iconBrushKey = _iconBrushKey ?? _tone switch
        {
            GalvaRiaOverlayTone.Success => "Brush.StatusSuccess100",
            GalvaRiaOverlayTone.Warning => "Brush.StatusWarning100",
            GalvaRiaOverlayTone.Error => "Brush.StatusError100",
            GalvaRiaOverlayTone.Neutral => "Brush.IconSecondary",
            _ => "Brush.StatusInfo100"
        };

        // 设计原理：状态图标必须使用语气对应的填充色渲染，不能退回 Figma 默认填充色。
        return (iconKey, iconBrushKey);
    }

    private void OnActionButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The event is marked handled and the action is captured first. Dismiss runs in finally,
        // so the prompt closes even when the action throws, and the exception still propagates.
        e.Handled = true;
        var action = _action;
        try
        {
            action?.Invoke();
        }
        finally
        {
            Dismiss();
        }
    }

    private void OnPromptOpened(object? sender, EventArgs e)
    {
        // Repositioning is queued at Loaded priority so it runs after layout has given the window
        // its real size. The countdown starts only once the window has opened.
        Dispatcher.UIThread.Post(RepositionAfterPromptLayout, DispatcherPriority.Loaded);
        RestartAutoCloseTimer();
    }

    private void OnPromptSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The width follows the content, so each size change recenters the prompt over the anchor.
        RepositionAfterPromptLayout();
    }

    private void RepositionAfterPromptLayout()
    {
        if (!IsVisible)
        {
            return;
        }

        // When the anchor is hidden or absent, the prompt is left where it is.
        if (_anchorWindow?.IsVisible == true)
        {
            PositionFloatingModelessWindow(_anchorWindow);
        }
    }

    private void RestartAutoCloseTimer()
    {
        // Always resets to the full duration and discards any remainder saved during a pause.
        _autoCloseTimer.Stop();
        _autoCloseDeadline = null;
        _remainingAutoCloseAfter = _autoCloseAfter;

        if (_autoCloseAfter is not { } duration)
        {
            return;
        }

        // If there is action text and the pointer is already over the prompt, the countdown waits.
        // Pointer exit then starts it from _remainingAutoCloseAfter, which is the full duration at
        // this point.
        if (_actionText is not null && _isPointerOverPrompt)
        {
            return;
        }

        StartAutoCloseTimer(duration);
    }

    private void OnPromptPointerEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Hover pausing applies only to prompts that have both action text and a duration. Plain
        // status prompts keep counting down while the pointer is over them.
        if (_actionText is null || _autoCloseAfter is null)
        {
            return;
        }

        _isPointerOverPrompt = true;
        // No deadline means the timer is not running, for example before the window opens, so
        // there is nothing to pause.
        if (_autoCloseDeadline is not { } deadline)
        {
            return;
        }

        _autoCloseTimer.Stop();
        _autoCloseDeadline = null;
        // Example: with a 10 s duration, a pointer entering after 7 s stores 3 s as the remainder.
        // If the deadline has already passed but the tick has not yet run, the prompt closes at
        // once.
        var remaining = deadline - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            _remainingAutoCloseAfter = TimeSpan.Zero;
            Dismiss();
            return;
        }

        _remainingAutoCloseAfter = remaining;
    }

    private void OnPromptPointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (_actionText is null || _autoCloseAfter is null)
        {
            return;
        }

        _isPointerOverPrompt = false;
        // Nothing resumes once the prompt is no longer visible or when no remainder is stored.
        if (!IsVisible || _remainingAutoCloseAfter is not { } remaining)
        {
            return;
        }

        if (remaining <= TimeSpan.Zero)
        {
            Dismiss();
            return;
        }

        StartAutoCloseTimer(remaining);
    }

    private void StartAutoCloseTimer(TimeSpan duration)
    {
        // A span of zero or less closes the prompt immediately instead of starting the timer.
        if (duration <= TimeSpan.Zero)
        {
            Dismiss();
            return;
        }

        _remainingAutoCloseAfter = duration;
        _autoCloseDeadline = DateTimeOffset.UtcNow.Add(duration);
        _autoCloseTimer.Interval = duration;
        _autoCloseTimer.Start();
    }

    private void OnAutoCloseTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped before dismissing so the tick fires only once. Zero remaining time
        // is recorded.
        _autoCloseTimer.Stop();
        _autoCloseDeadline = null;
        _remainingAutoCloseAfter = TimeSpan.Zero;
        Dismiss();
    }
}
