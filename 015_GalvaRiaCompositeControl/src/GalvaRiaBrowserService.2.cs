/*
 * Opens embedded browser views and windows from caller options, normalizing the options first and
 * logging each request. A window can be tied to a reuse key in one of two registries. One is
 * locked and case-insensitive, used by OpenWindow and the script helpers. The other uses ordinal
 * keys, is used by OpenOrActivate and CloseReusableWindow, and is touched only on the UI thread.
 * Both registries hold weak references and drop an entry when its window closes or is collected.
 * Scripts can be queued to run once after the next completed navigation, or posted to a window
 * that is already registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.UI;
using GalvaRia.Logging;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GalvaRia.CompositeControl;

public static class GalvaRiaBrowserService
{
    /// <summary>
    /// Registry for the OpenWindow path. Keys compare case-insensitively, so "Help" and "help"
    /// share one window. Every access takes ReusableWindowsSyncRoot.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<GalvaRiaWindow>> _reusableWindows = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object ReusableWindowsSyncRoot = new();
    /// <summary>
    /// Registry for OpenOrActivate and CloseReusableWindow. Keys are ordinal and there is no lock;
    /// both methods first marshal themselves onto the UI thread before touching it.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<GalvaRiaBrowserWindow>> ReusableWindows = new(StringComparer.Ordinal);

    /// <summary>
    /// 是否可用（依赖 WebView 插件）
    /// </summary>
    public static bool IsAvailable => GalvaRiaNativeWebViewHelper.IsSupported;

    public static GalvaRiaBrowserView CreateView(string url)
    {
        return CreateView(new GalvaRiaBrowserOptions(url));
    }

    public static GalvaRiaBrowserView CreateView(string url, string title)
    {
        return CreateView(new GalvaRiaBrowserOptions(url, title));
    }

    /// <summary>
    /// Only normalizes and logs, with no URL check, so a blank URL still produces a view with an
    /// empty Url.
    /// </summary>
    public static GalvaRiaBrowserView CreateView(GalvaRiaBrowserOptions options)
    {
        var normalized = NormalizeOptions(options);
        LogCreateView(normalized);
        return new GalvaRiaBrowserView(normalized);
    }

    public static void Open(Window owner, string title, string url)
    {
        Open(owner, new GalvaRiaBrowserOptions(url, title));
    }

    public static void Open(Window owner, GalvaRiaBrowserOptions options)
    {
        OpenWindow(owner, options);
    }

    /// <summary>
    /// Returns null when the trimmed URL is blank, otherwise the reused or newly created window.
    /// The new window is registered and its script hook is attached before ShowWindow, so the first
    /// navigation cannot finish before the hook exists. The script reason is the normalized
    /// scenario, which normalization never leaves blank.
    /// </summary>
    public static Window? OpenWindow(Window owner, GalvaRiaBrowserOptions options)
    {
        var normalized = NormalizeOptions(options);
        if (string.IsNullOrWhiteSpace(normalized.Url))
        {
            LogInvalidRequest(normalized);
            return null;
        }

        LogOpen(normalized);
        if (TryReuseWindow(owner, normalized, out var existingWindow))
        {
            return existingWindow;
        }

        var window = CreateWindow(normalized);

        RegisterReusableWindowIfNeeded(window, normalized);
        RunScriptAfterNextNavigation(window, normalized.InitialNavigationCompletedScript, normalized.Scenario ?? normalized.Source ?? "initial-window");
        ShowWindow(owner, window, normalized);

        return window;
    }

    /// <summary>
    /// Returns true as soon as the script is queued at Background priority, not once it has run.
    /// Returns false for a blank key or script, for a missing or collected entry, or for a window
    /// that is not a CalreVioBrowserWindow. Only windows registered through OpenWindow can be
    /// reached here.
    /// </summary>
    public static bool TryExecuteScriptOnReusableWindow(
        string reuseWindowKey,
        string script,
        string? traceMethod = null,
        object? tracePayload = null)
    {
        if (NormalizeReuseKey(reuseWindowKey) is not { } reuseKey)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(script))
        {
            return false;
        }

        if (!TryGetReusableWindow(reuseKey, out var window))
        {
            return false;
        }

        if (window is not CalreVioBrowserWindow browserWindow)
        {
            return false;
        }

        Dispatcher.UIThread.Post(() => browserWindow.BrowserView.ExecuteScriptAsync(script, traceMethod, tracePayload), DispatcherPriority.Background);
        return true;
    }

    /// <summary>
    /// An entry whose window is not a CalreVioBrowserWindow is treated as unusable and removed,
    /// which lets the caller create a fresh window instead. A usable window is sent to the
    /// requested URL and then shown or brought forward.
    /// </summary>
    private static bool TryReuseWindow(Window owner, GalvaRiaBrowserOptions options, out GalvaRiaWindow? existingWindow)
    {
        existingWindow = null;
        if (NormalizeReuseKey(options.ReuseWindowKey) is not { } reuseKey)
        {
            return false;
        }

        if (!TryGetReusableWindow(reuseKey, out existingWindow))
        {
            return false;
        }

        if (existingWindow is not CalreVioBrowserWindow browserWindow)
        {
            RemoveReusableWindow(reuseKey, existingWindow);
            return false;
        }

        GalvaRia.Logging.LogHelper.Quote.LogInfo($"GalvaRiaBrowserService.ReuseWindow: key={reuseKey}, source={options.Source}, scenario={options.Scenario}, url={GalvaRiaWebLogSanitizer.SafeUrl(options.Url)}");
        if (!string.IsNullOrWhiteSpace(options.Url))
        {
            // The handler is attached before Navigate so that completion of this very navigation
            // fires the reuse script. The reuse key is used as the log reason.
            RunScriptAfterNextNavigation(existingWindow, options.ReuseNavigationCompletedScript, reuseKey);
            browserWindow.BrowserView.Navigate(options.Url);
        }
        else if (!string.IsNullOrWhiteSpace(options.ReuseNavigationCompletedScript))
        {
            browserWindow.BrowserView.ExecuteScriptAsync(options.ReuseNavigationCompletedScript);
        }

        ShowExistingWindow(owner, existingWindow, options);
        return true;
    }

    /// <summary>
    /// Arms a one-shot handler: the script runs on the first NavigationCompleted after this call,
    /// then both subscriptions are removed. A blank script or a non-browser window leaves nothing
    /// attached.
    /// </summary>
    private static void RunScriptAfterNextNavigation(GalvaRiaWindow window, string? script, string scriptReason)
    {
        if (string.IsNullOrWhiteSpace(script) || window is not CalreVioBrowserWindow browserWindow)
        {
            return;
        }

        var browserView = browserWindow.BrowserView;
        var isCleanedUp = false;

        // Both handlers call Cleanup, so the flag keeps unsubscription to a single pass.
        void Cleanup()
        {
            if (isCleanedUp)
            {
                return;
            }

            isCleanedUp = true;
            browserView.NavigationCompleted -= HandleNavigationCompleted;
            window.Closed -= HandleWindowClosed;
        }

        void HandleNavigationCompleted(object? sender, EventArgs args)
        {
            Cleanup();
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"GalvaRiaBrowserService.NavigationCompleted.ExecuteScript: reason={scriptReason}");
            browserView.ExecuteScriptAsync(script);
        }

        void HandleWindowClosed(object? sender, EventArgs args)
        {
            Cleanup();
        }

        browserView.NavigationCompleted += HandleNavigationCompleted;
        // The Closed subscription detaches the navigation handler if the window closes before any
        // navigation completes, so the script never runs on a closed window.
        window.Closed += HandleWindowClosed;
    }

    /// <summary>
    /// A hidden window goes through the full ShowWindow path with its owner. A visible one is only
    /// restored from minimized and then activated.
    /// </summary>
    private static void ShowExistingWindow(Window owner, GalvaRiaWindow window, GalvaRiaBrowserOptions options)
    {
        if (!window.IsVisible)
        {
            ShowWindow(owner, window, options);
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    private static void RegisterReusableWindowIfNeeded(GalvaRiaWindow window, GalvaRiaBrowserOptions options)
    {
        if (NormalizeReuseKey(options.ReuseWindowKey) is not { } reuseKey)
        {
            return;
        }

        lock (ReusableWindowsSyncRoot)
        {
            _reusableWindows[reuseKey] = new WeakReference<GalvaRiaWindow>(window);
        }

        // The closure captures this window, so closing an older window cannot remove a newer
        // window registered later under the same key.
        window.Closed += (_, _) => RemoveReusableWindow(reuseKey, window);
    }

    /// <summary>
    /// Lookup has a side effect: an absent or collected entry is removed, so dead weak references
    /// do not pile up.
    /// </summary>
    private static bool TryGetReusableWindow(string reuseKey, out GalvaRiaWindow? window)
    {
        lock (ReusableWindowsSyncRoot)
        {
            if (!_reusableWindows.TryGetValue(reuseKey, out var reference) || !reference.TryGetTarget(out window))
            {
                _reusableWindows.Remove(reuseKey);
                window = null;
                return false;
            }

            return true;
        }
    }

    private static void RemoveReusableWindow(string reuseKey, GalvaRiaWindow? expectedWindow)
    {
        lock (ReusableWindowsSyncRoot)
        {
            if (!_reusableWindows.TryGetValue(reuseKey, out var reference))
            {
                return;
            }

            // Removes the entry when no window is expected, when its target is already collected,
            // or when it still points at the expected instance. An entry that points at a
            // different live window is kept.
            if (expectedWindow == null || !reference.TryGetTarget(out var currentWindow) || ReferenceEquals(currentWindow, expectedWindow))
            {
                _reusableWindows.Remove(reuseKey);
            }
        }
    }

    /// <summary>
    /// Trims the key, so "  a " becomes "a"; a null or whitespace key becomes null, which callers
    /// read as "no reuse".
    /// </summary>
    private static string? NormalizeReuseKey(string? reuseWindowKey)
    {
        return string.IsNullOrWhiteSpace(reuseWindowKey)
            ? null
            : reuseWindowKey.Trim();
    }

    /// <summary>
    /// Only Dialog chrome gets the dialog window class; every other chrome style gets the regular
    /// browser window.
    /// </summary>
    private static GalvaRiaWindow CreateWindow(GalvaRiaBrowserOptions options)
    {
        return options.WindowChromeStyle == GalvaRiaBrowserWindowChromeStyle.Dialog
            ? new GalvaRiaBrowserDialogWindow(options)
            : new GalvaRiaBrowserWindow(options);
    }

    /// <summary>
    /// 复用同一个 reuseKey 对应的窗口；关闭后会自动清理。
    /// 返回 false 时表示达到数量上限且没有可复用窗口。
    /// </summary>
    public static bool OpenOrActivate(Window owner, GalvaRiaBrowserOptions options, string reuseKey, int maxReusableWindows = 5, string? limitKeyPrefix = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reuseKey);
        // Off the UI thread the call reposts itself and returns true at once, so true here does
        // not mean a window opened or the limit was passed.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OpenOrActivate(owner, options, reuseKey, maxReusableWindows, limitKeyPrefix));
            return true;
        }
        var normalized = NormalizeOptions(options);
        if (string.IsNullOrWhiteSpace(normalized.Url))
        {
            LogInvalidRequest(normalized);
            return false;
        }

        // A live, visible window with compatible options navigates in place. A visible window with
        // incompatible options is closed and replaced. Hidden or collected entries fall through to
        // creating a new window.
        if (ReusableWindows.TryGetValue(reuseKey, out var reference) && reference.TryGetTarget(out var existingWindow))
        {
            if (existingWindow.IsVisible)
            {
                if (CanReuseWindow(existingWindow.Options, normalized))
                {
                    existingWindow.Navigate(normalized.Url);
                    existingWindow.Activate();
                    return true;
                }

                existingWindow.Close();
            }
        }

        // The key's entry is dropped unconditionally; the sweep then removes collected or hidden
        // windows, so the limit below counts only live, visible windows.
        ReusableWindows.Remove(reuseKey);
        var staleKeys = GetStaleReusableWindowKeys();
        foreach (var staleKey in staleKeys)
        {
            ReusableWindows.Remove(staleKey);
        }

        // Example: limitKeyPrefix "chat:", keys "chat:1", "chat:2" and "doc:1", max 2. The count
        // is 2, so the call refuses. Without a prefix, every entry counts.
        var sameScenarioReusableWindowCount = string.IsNullOrWhiteSpace(limitKeyPrefix)
            ? ReusableWindows.Count
            : ReusableWindows.Keys.Count(key => key.StartsWith(limitKeyPrefix, StringComparison.Ordinal));

        // A maxReusableWindows of zero or less turns the limit off.
        if (maxReusableWindows > 0 && sameScenarioReusableWindowCount >= maxReusableWindows)
        {
            GalvaRia.Logging.LogHelper.Quote.LogWarn($"GalvaRiaBrowserService.OpenOrActivate: reusable window limit reached, reuseKey={reuseKey}");
            return false;
        }

        var window = new GalvaRiaBrowserWindow(normalized);
        ReusableWindows[reuseKey] = new WeakReference<GalvaRiaBrowserWindow>(window);
        // The identity check keeps a replacement window registered under the same key from being
        // removed when this window closes.
        window.Closed += (_, _) =>
        {
            if (ReusableWindows.TryGetValue(reuseKey, out var weakReference) && weakReference.TryGetTarget(out var closedWindow) && ReferenceEquals(closedWindow, window))
            {
                ReusableWindows.Remove(reuseKey);
            }
        };

        LogOpen(normalized);
        ShowWindow(owner, window, normalized);
        return true;
    }

    public static bool CloseReusableWindow(string reuseKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reuseKey);
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => CloseReusableWindow(reuseKey));
            return true;
        }
        // The entry is removed before its target is checked. The method returns false when there
        // is no entry or the window was already collected.
        if (!ReusableWindows.Remove(reuseKey, out var reference) || !reference.TryGetTarget(out var window))
        {
            return false;
        }

        window.Close();
        return true;
    }

    /// <summary>
    /// Example: existing has Url A and Title T, requested has Url B and Title T. Existing with Url
    /// B equals requested, so the window is reused. If the titles differ, the records are unequal
    /// and the window is replaced.
    /// </summary>
    internal static bool CanReuseWindow(GalvaRiaBrowserOptions existing, GalvaRiaBrowserOptions requested)
    {
        // 当前只需要 URL 变化就足以给上层菜单或消息弹窗用于路由切换、标签切换等场景。
        // 其他选项（标题等）必须一致，避免共享同一个 key 时出现误复用。
        return existing with { Url = requested.Url } == requested;
    }

    /// <summary>
    /// Keys are gathered into a list first, because removing them during the foreach over the
    /// dictionary would break the enumeration.
    /// </summary>
    private static List<string> GetStaleReusableWindowKeys()
    {
        var keys = new List<string>();
        foreach (var (key, reference) in ReusableWindows)
        {
            if (!reference.TryGetTarget(out var window) || !window.IsVisible)
            {
                keys.Add(key);
            }
        }
        return keys;
    }

    /// <summary>
    /// Dialog chrome is shown detached and modeless. Otherwise the window is shown with its owner,
    /// or centered on screen when the owner is null. Every path ends with Activate.
    /// </summary>
    private static void ShowWindow(Window owner, GalvaRiaWindow window, GalvaRiaBrowserOptions options)
    {
        if (options.WindowChromeStyle == GalvaRiaBrowserWindowChromeStyle.Dialog)
        {
            window.ShowDetachedModeless(owner);
        }
        else if (owner != null)
        {
            window.Show(owner);
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Show();
        }

        window.Activate();
    }

    /// <summary>
    /// Example: Url " x " becomes "x", a null Url becomes "", and a blank Scenario becomes
    /// "Default". The bridge mode is resolved from the already-normalized scenario, so a blank
    /// scenario resolves as "Default".
    /// </summary>
    internal static GalvaRiaBrowserOptions NormalizeOptions(GalvaRiaBrowserOptions options)
    {
        var normalizedScenario = string.IsNullOrWhiteSpace(options.Scenario)
            ? "Default"
            : options.Scenario.Trim();

        return options with
        {
            Url = options.Url?.Trim() ?? string.Empty,
            Title = string.IsNullOrWhiteSpace(options.Title) ? "内嵌浏览器" : options.Title.Trim(),
            Source = string.IsNullOrWhiteSpace(options.Source) ? "Unknown" : options.Source.Trim(),
            Scenario = normalizedScenario,
            BridgeMode = ResolveBridgeMode(normalizedScenario, options.BridgeMode),
            ReuseWindowKey = string.IsNullOrWhiteSpace(options.ReuseWindowKey) ? null : options.ReuseWindowKey.Trim()
        };
    }

    private static void LogCreateView(GalvaRiaBrowserOptions options)
    {
        LogHelper.Quote.LogInfo(BuildLogMessage("CreateView", options));
    }

    private static void LogOpen(GalvaRiaBrowserOptions options)
    {
        LogHelper.Quote.LogInfo(BuildLogMessage("Open", options));
    }

    private static void LogInvalidRequest(GalvaRiaBrowserOptions options)
    {
        LogHelper.Quote.LogError(BuildLogMessage("OpenInvalid", options));
    }

    /// <summary>
    /// Only the URL passes through the log sanitizer; title, source and the other fields are
    /// written as given.
    /// </summary>
    private static string BuildLogMessage(string action, GalvaRiaBrowserOptions options)
    {
        return $"GalvaRiaBrowserService.{action}: source={options.Source}, scenario={options.Scenario}, bridgeMode={options.BridgeMode}, chrome={options.WindowChromeStyle}, reuseKey={options.ReuseWindowKey}, showTitleBar={options.ShowTitleBar}, allowResize={options.AllowResize}, title={options.Title}, url={GalvaRiaWebLogSanitizer.SafeUrl(options.Url)}";
    }

    /// <summary>
    /// Hands the choice to the scenario registry, so the scenario-specific bridge rules live there
    /// and not in this class.
    /// </summary>
    internal static GalvaRiaWebBridgeMode ResolveBridgeMode(string scenario, GalvaRiaWebBridgeMode requestedMode)
    {
        return GalvaRiaWebBridgeScenarioRegistry.ResolveBridgeMode(scenario, requestedMode);
    }

}
