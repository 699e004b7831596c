/*
 * Shows toast messages, posting any call made from another thread onto the UI thread. On the UI
 * thread, the topmost showing modal dialog gets the toast through the modal overlay service if
 * that service accepts it. Otherwise the toast is queued on the current main host, and nothing is
 * shown when there is no host.
 */
using Avalonia.Threading;

namespace GalvaRia.UI;

/// <summary>
/// Toast 通知服务。
/// 非模态模式驱动主窗口顶层 <see cref="GalvaRiaToastHost" />；窗口级模态作用域优先使用 <see cref="GalvaRiaToastModalOverlayService" />。
/// 所有 Show 方法可安全从任意线程调用，内部自动转发到 UI 线程。
/// </summary>
public static class ToastService
{
    public const int DefaultDurationMs = 3000;

    /// <summary>显示默认（Information）Toast。</summary>
    public static void Show(string text, int durationMs = DefaultDurationMs)
        => Show(text, GalvaRiaToastKind.Info, durationMs);

    public static void ShowSuccess(string text, int durationMs = DefaultDurationMs)
        => Show(text, GalvaRiaToastKind.Success, durationMs);

    public static void ShowWarning(string text, int durationMs = DefaultDurationMs)
        => Show(text, GalvaRiaToastKind.Warning, durationMs);

    public static void ShowWarning(string text, string? iconKey, int durationMs = DefaultDurationMs)
        => Show(text, GalvaRiaToastKind.Warning, durationMs, iconKey);

    public static void ShowError(string text, int durationMs = DefaultDurationMs)
        => Show(text, GalvaRiaToastKind.Error, durationMs);

    public static void Show(string text, GalvaRiaToastKind kind, int durationMs = DefaultDurationMs, string? iconKey = null)
    {
        // Calls already on the UI thread show the toast right away. Other calls are posted, so
        // they return before the toast appears.
        if (Dispatcher.UIThread.CheckAccess())
            ShowOnUiThread(text, kind, durationMs, iconKey);
        else
            Dispatcher.UIThread.Post(() => ShowOnUiThread(text, kind, durationMs, iconKey));
    }

    private static void ShowOnUiThread(string text, GalvaRiaToastKind kind, int durationMs, string? iconKey)
    {
        var modalWindow = GalvaRiaModalDialogWindow.GetTopShowingModalDialog();
        if (modalWindow != null &&
            GalvaRiaToastModalOverlayService.TryShow(modalWindow, text, kind, durationMs, iconKey))
        {
            return;
        }

        // Reached when no modal dialog is showing or when TryShow returned false.
        GalvaRiaToastHost.Current?.Enqueue(text, kind, durationMs, iconKey);
    }
}
