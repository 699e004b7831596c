/*
 * Shows a risk-assessment web page in a modal window and reports whether the user completed it,
 * cancelled or failed. RequestAsync checks the URL and WebView support, then moves to the Avalonia
 * UI thread, picks an owner window and shows a ConditionSignPromptWindow. That window hosts a
 * browser view; its bridge callback stores the answer and closes the window, while its Closing
 * handler stops any other close until the user confirms leaving. Once the dialog has closed, the
 * stored result and answer are returned together. A failure at any step returns Failed with a
 * default answer.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.UI;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.Trade.ConditionOrders;

/// <summary>
/// 条件单测评弹窗：Avalonia 实现，承载回调所需的 WebView 化服务层能力。
/// </summary>
public sealed class ConditionSignPrompt : IConditionSignPrompt
{
    /// <summary>
    /// 打开风险测评页并等待完成/放弃/关闭结果。
    /// </summary>
    public async Task<(ConditionSignPromptResult Result, ConditionSignAnswer Answer)> RequestAsync(string url)
    {
        // An empty or whitespace URL fails at once, before any UI work or thread switch.
        if (string.IsNullOrWhiteSpace(url))
        {
            LogHelper.Trade.LogError("条件单测评弹窗未拿到页面地址");
            return (ConditionSignPromptResult.Failed, default);
        }

        if (!GalvaRiaBrowserService.IsAvailable)
        {
            LogHelper.Trade.LogError("条件单测评弹窗不可用：当前平台不支持内嵌 WebView");
            return (ConditionSignPromptResult.Failed, default);
        }

        // The catch also covers exceptions thrown inside ShowAsync and the dialog, since they come
        // back through the awaited InvokeAsync.
        try
        {
            // 回调在 Trade 侧 async 路径执行，窗口必须在 UI 线程打开；
            // Trade.abstractions 不依赖 Avalonia，因此把线程切换放在 Composite 实现中。
            return await Dispatcher.UIThread.InvokeAsync(() => ShowAsync(url));
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"条件单测评弹窗异常：{ex}");
            return (ConditionSignPromptResult.Failed, default);
        }
    }

    /// <summary>
    /// 在当前 UI 线程上下文中创建并等待测评弹窗关闭。
    /// </summary>
    private static async Task<(ConditionSignPromptResult Result, ConditionSignAnswer Answer)> ShowAsync(string url)
    {
        // Null comes back when the app has no desktop lifetime, or when no window is active and
        // visible and MainWindow is also null.
        Window? owner = ResolveOwnerWindow();
        if (owner == null)
        {
            LogHelper.Trade.LogError("条件单测评弹窗未取到宿主窗口");
            return (ConditionSignPromptResult.Failed, default);
        }

        ConditionSignPromptWindow window = new ConditionSignPromptWindow(url);
        // Completes only after the modal window has closed and its result fields are final.
        return await window.ShowPromptAsync(owner);
    }

    /// <summary>
    /// 优先使用当前激活的主窗口作为模态 owner，保证 Windows 前端测评弹窗显示在交易主窗口前面。
    /// 这里只处理 Avalonia 窗口宿主对象，不把 Trade 库直接耦合到 UI 框架类型。
    /// </summary>
    private static Window? ResolveOwnerWindow()
    {
        // Single-view or headless lifetimes have no window list, so no owner is found and the
        // prompt fails.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return null;
        }

        // Takes the first window that is both active and visible and falls back to MainWindow,
        // which may itself be null.
        return desktop.Windows.FirstOrDefault(window => window.IsActive && window.IsVisible)
               ?? desktop.MainWindow;
    }
}

/// <summary>
/// 条件单测评窗口：使用内嵌 WebView 承载用户风险测评页，
/// 并继续通过测评专用 Bridge 接收 H5 返回的测评结果。
/// </summary>
internal sealed class ConditionSignPromptWindow : GalvaRiaWindow
{
    private const double PromptWindowWidth = 900;
    private const double PromptWindowHeight = 730;
    private const double PromptMinWindowWidth = 720;
    private const double PromptMinWindowHeight = 560;
    /// <summary>
    /// Starts as Failed, so the caller gets Failed unless the bridge sets Completed or the user
    /// confirms a cancel.
    /// </summary>
    private ConditionSignPromptResult _result = ConditionSignPromptResult.Failed;
    private ConditionSignAnswer _answer;
    /// <summary>
    /// Once set, the Closing handler lets the window close without asking for confirmation.
    /// </summary>
    private bool _answerReceived;

    /// <summary>
    /// 创建测评弹窗并挂载内嵌 WebView。
    /// Bridge 只使用测评专用通道。
    /// </summary>
    public ConditionSignPromptWindow(string url)
        : base("条件单测评", null, PromptWindowWidth, PromptWindowHeight, true)
    {
        MinWidth = PromptMinWindowWidth;
        MinHeight = PromptMinWindowHeight;
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowContent = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            Url: url,
            Title: "条件单测评",
            Source: nameof(ConditionSignPromptWindow),
            Scenario: "ConditionSign",
            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.Default,
            DiscoverySkinMode: GalvaRiaDiscoverySkinMode.Auto,
            BridgeMode: GalvaRiaWebBridgeMode.ConditionSign,
            BridgeCallbacks: new GalvaRiaBrowserBridgeCallbacks(OnBridgeEvent)));
        Closing += OnPromptClosing;
    }

    /// <summary>
    /// 模态显示测评窗口；回调层使用 Avalonia 弹窗返回的结果结束本轮条件单测评。
    /// </summary>
    public async Task<(ConditionSignPromptResult Result, ConditionSignAnswer Answer)> ShowPromptAsync(Window owner)
    {
        // ConfigureAwait(true) resumes on the UI thread, where the bridge and Closing handlers
        // wrote the fields read next.
        await ShowDialog(owner).ConfigureAwait(true);
        return (_result, _answer);
    }

    /// <summary>
    /// 处理 H5 发回的测评完成事件，并保存结果供回调解析使用。
    /// </summary>
    private void OnBridgeEvent(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        // Any other event name, or a payload of another type, is ignored and leaves the current
        // result unchanged.
        if (!string.Equals(bridgeEvent.EventName, "ConditionSign.Completed", StringComparison.Ordinal) ||
            bridgeEvent.Payload is not GalvaRiaConditionSignPayload payload)
        {
            return;
        }

        // The flag is set before Close so that OnPromptClosing returns early and does not show the
        // exit confirmation.
        _answerReceived = true;
        _result = ConditionSignPromptResult.Completed;
        _answer = new ConditionSignAnswer(payload.Answer, payload.IntervalTime);
        Close();
    }

    /// <summary>
    /// 拦截外部关闭入口；未收到真实测评答案时先确认是否退出测评。
    /// </summary>
    private async void OnPromptClosing(object? sender, CancelEventArgs e)
    {
        try
        {
            // This lets through the Close calls made after a received answer and after a confirmed
            // cancel.
            if (_answerReceived || _result == ConditionSignPromptResult.Canceled)
            {
                return;
            }

            // Because the handler is async void, Cancel must be set before the first await, while
            // the window is still reading the event arguments.
            e.Cancel = true;
            GalvaRiaDialogResult confirmed = await GalvaRiaDialogService.ShowConfirmAsync(
                this,
                "完成测评",
                "风险测评通过才能使用条件单功能，是否退出测评？");
            if (confirmed != GalvaRiaDialogResult.Confirmed)
            {
                return;
            }

            // Canceled is set before Close, so when this handler runs again for that close it
            // passes the first check.
            _result = ConditionSignPromptResult.Canceled;
            Close();
        }
        catch (Exception ex)
        {
            // If an exception occurs, the result becomes Failed and the cancel flag is cleared.
            LogHelper.Trade.LogError($"条件单测评弹窗关闭确认异常：{ex}");
            _result = ConditionSignPromptResult.Failed;
            e.Cancel = false;
        }
    }
}
