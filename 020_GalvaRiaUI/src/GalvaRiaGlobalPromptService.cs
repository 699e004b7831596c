/*
 * Static entry point for showing top-level prompt windows from any thread. Show and its
 * tone-specific shorthands move the work onto the Avalonia UI thread. ShowCore then builds a fresh
 * GalvaRiaGlobalPromptWindow and passes it an anchor window chosen by ResolveAnchorWindow. Lines
 * describing the anchor choice go through a process-wide sink that the host registers. The prompt
 * window writes its positioning lines through the same WriteDiagnostic.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace GalvaRia.UI;

public static class GalvaRiaGlobalPromptService
{
    /// <summary>
    /// Process-wide and shared by all threads. While it is null, diagnostic lines are dropped, and
    /// replacing it affects every later WriteDiagnostic call.
    /// </summary>
    private static Action<string>? s_diagnosticLogSink;

    /// <summary>
    /// 设计原理：UI 项目不了解应用日志实现；设计器项目只需要在启动时注册一个轻量日志出口，
    /// 就能把提示弹窗的定位诊断写到统一日志目录，而不把 Avalonia UI 对业务组织日志实现产生反向依赖。
    /// </summary>
    public static void ConfigureDiagnosticLogSink(Action<string>? logSink)
    {
        s_diagnosticLogSink = logSink;
    }

    internal static void WriteDiagnostic(string message)
    {
        // The prefix carries the process id and executable path, with <unknown> when the path is
        // not available.
        var line = $"[GlobalPrompt][pid={Environment.ProcessId}][process={Environment.ProcessPath ?? "<unknown>"}] {message}";
        // Exceptions thrown by the sink are swallowed here, so a failing log outlet cannot
        // interrupt showing or positioning a prompt.
        try
        {
            s_diagnosticLogSink?.Invoke(line);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 设计原理：全局提示本身就是顶层窗口，显示时不能再依赖某个 UserControl 对话框容器；
    /// 因此入口统一走无模态窗口模型。
    /// </summary>
    public static void Show(
        string title,
        GalvaRiaOverlayTone tone = GalvaRiaOverlayTone.Info,
        string? message = null,
        string? actionText = null,
        Action? action = null,
        TimeSpan? autoCloseAfter = null,
        Window? anchorWindow = null,
        bool showClose = false)
    {
        // On the UI thread the window is created synchronously. From any other thread the call is
        // queued and returns before the prompt exists.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ShowCore(title, tone, message, actionText, action, autoCloseAfter, anchorWindow, showClose);
            return;
        }

        Dispatcher.UIThread.Post(
            () => ShowCore(title, tone, message, actionText, action, autoCloseAfter, anchorWindow, showClose));
    }

    /// <summary>
    /// The tone-specific helpers only fix the tone argument and forward every other parameter to
    /// Show unchanged.
    /// </summary>
    public static void ShowInfo(
        string title,
        string? message = null,
        string? actionText = null,
        Action? action = null,
        TimeSpan? autoCloseAfter = null,
        Window? anchorWindow = null,
        bool showClose = false)
    {
        Show(title, GalvaRiaOverlayTone.Info, message, actionText, action, autoCloseAfter, anchorWindow, showClose);
    }

    public static void ShowSuccess(
        string title,
        string? message = null,
        string? actionText = null,
        Action? action = null,
        TimeSpan? autoCloseAfter = null,
        Window? anchorWindow = null,
        bool showClose = false)
    {
        Show(title, GalvaRiaOverlayTone.Success, message, actionText, action, autoCloseAfter, anchorWindow, showClose);
    }

    public static void ShowWarning(
        string title,
        string? message = null,
        string? actionText = null,
        Action? action = null,
        TimeSpan? autoCloseAfter = null,
        Window? anchorWindow = null,
        bool showClose = false)
    {
        Show(title, GalvaRiaOverlayTone.Warning, message, actionText, action, autoCloseAfter, anchorWindow, showClose);
    }

    public static void ShowError(
        string title,
        string? message = null,
        string? actionText = null,
        Action? action = null,
        TimeSpan? autoCloseAfter = null,
        Window? anchorWindow = null,
        bool showClose = false)
    {
        Show(title, GalvaRiaOverlayTone.Error, message, actionText, action, autoCloseAfter, anchorWindow, showClose);
    }

    private static void ShowCore(
        string title,
        GalvaRiaOverlayTone tone,
        string? message,
        string? actionText,
        Action? action,
        TimeSpan? autoCloseAfter,
        Window? anchorWindow,
        bool showClose)
    {
        var resolvedAnchorWindow = ResolveAnchorWindow(anchorWindow);
        // A new window is built for every call. The service passes no icon overrides, so the
        // window derives its icon and color from the tone.
        var promptWindow = new GalvaRiaGlobalPromptWindow(
            title,
            tone,
            message,
            actionText,
            action,
            autoCloseAfter,
            iconKey: null,
            iconBrushKey: null,
            showClose: showClose);
        promptWindow.ShowPrompt(resolvedAnchorWindow);
    }

    /// <summary>
    /// Order of choice: an explicit anchor is used even when hidden, then the main window only when
    /// visible and not minimized, otherwise null, which shows the notice without an anchor.
    /// </summary>
    private static Window? ResolveAnchorWindow(Window? anchorWindow)
    {
        Window? mainWindow = null;
        // Only a classic desktop lifetime exposes a main window. Under any other lifetime
        // mainWindow stays null, so without an explicit anchor the result is null.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            mainWindow = desktop.MainWindow;
        }

        // 设计原理：全局倒计时提示默认附着应用主窗口，而不是按内容区或当前活跃页绝对定位。
        if (anchorWindow is not null)
        {
            WriteDiagnostic(
                $"[GlobalPrompt] resolve-anchor explicit={DescribeWindow(anchorWindow)}, " +
                $"main={DescribeWindow(mainWindow)}, selected={DescribeWindow(anchorWindow)}");
            return anchorWindow;
        }

        // A main window that is hidden or minimized is not used, and the method falls through to
        // returning null.
        if (mainWindow?.IsVisible == true && mainWindow.WindowState != WindowState.Minimized)
        {
            WriteDiagnostic(
                $"[GlobalPrompt] resolve-anchor explicit=<null>, main={DescribeWindow(mainWindow)}, " +
                $"selected={DescribeWindow(mainWindow)}");
            return mainWindow;
        }

        WriteDiagnostic(
            $"[GlobalPrompt] resolve-anchor explicit=<null>, main={DescribeWindow(mainWindow)}, " +
            "selected=<screen-center>");
        return null;
    }

    /// <summary>
    /// Builds the compact window summary used in the diagnostic lines. Bounds are rounded to at
    /// most two decimals, for example 1280x720 or 1280.5x720.25.
    /// </summary>
    private static string DescribeWindow(Window? window)
    {
        if (window is null)
        {
            return "<null>";
        }

        return $"{window.GetType().FullName}(visible={window.IsVisible},state={window.WindowState}," +
               $"position={window.Position},bounds={window.Bounds.Width:0.##}x{window.Bounds.Height:0.##})";
    }
}
