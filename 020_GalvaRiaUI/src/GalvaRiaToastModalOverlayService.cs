/*
 * Keeps one toast overlay window per visible modal dialog, keyed by the dialog in a static
 * dictionary. TryShow returns false off the UI thread or for a hidden dialog. Otherwise it drops a
 * stale hidden overlay, reuses a live one or creates, fills and shows a new one, and returns true.
 * Each new window removes its own entry when it closes.
 */
using Avalonia;
using Avalonia.Threading;
using System.Collections.Generic;

namespace GalvaRia.UI;

/// <summary>
/// 为正在显示的 GalvaRia 模态对话框管理一个模态中间层 Window 来承载 Toast。
/// </summary>
internal static class GalvaRiaToastModalOverlayService
{
    private static readonly Dictionary<GalvaRiaModalDialogWindow, GalvaRiaToastModalOverlayWindow> s_windows = new();

    internal static bool TryShow(
        GalvaRiaModalDialogWindow modalDialog,
        string text,
        GalvaRiaToastKind kind,
        int durationMs,
        string? iconKey)
    {
        if (!Dispatcher.UIThread.CheckAccess() || !modalDialog.IsVisible)
            return false;

        // An overlay that is no longer visible is closed and forgotten, so a fresh one takes its
        // place.
        if (s_windows.TryGetValue(modalDialog, out var existing) && !existing.IsVisible)
        {
            existing.CloseAndDispose();
            s_windows.Remove(modalDialog);
            existing = null;
        }

        var shouldShow = existing is null;
        var window = existing ?? CreateWindow(modalDialog);
        // The toast is queued before the window is shown, so a new window opens with its content
        // already in place.
        window.Enqueue(text, kind, durationMs, iconKey);

        if (shouldShow)
        {
            s_windows[modalDialog] = window;
            // RemoveWindow checks identity, so a late Closed event from a replaced window does not
            // remove its successor.
            window.Closed += (_, _) => RemoveWindow(modalDialog, window);
            window.ShowAboveModal();
        }

        return true;
    }

    internal static GalvaRiaToastModalOverlayWindow? GetWindowForTest(GalvaRiaModalDialogWindow modalDialog) =>
        s_windows.TryGetValue(modalDialog, out var window) ? window : null;

    private static GalvaRiaToastModalOverlayWindow CreateWindow(GalvaRiaModalDialogWindow modalDialog)
    {
        // The overlay is anchored at the position the dialog reports for toasts.
        return new GalvaRiaToastModalOverlayWindow(modalDialog, modalDialog.GetToastPositionAnchor());
    }

    private static void RemoveWindow(
        GalvaRiaModalDialogWindow modalDialog,
        GalvaRiaToastModalOverlayWindow window)
    {
        if (s_windows.TryGetValue(modalDialog, out var existing) && ReferenceEquals(existing, window))
            s_windows.Remove(modalDialog);
    }
}
