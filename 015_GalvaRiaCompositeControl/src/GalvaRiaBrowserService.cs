/*
 * Creates embedded browser views and opens, reuses and closes browser windows, always normalizing
 * the options first and logging each request. OpenWindow keeps reusable windows in a locked,
 * case-insensitive registry keyed by ReuseWindowKey. A reused window is navigated to the new URL,
 * and a script can be queued to run after that navigation. OpenOrActivate and CloseReusableWindow
 * move themselves onto the UI thread and use a separate ordinal registry, with a cap on window
 * count. Both registries hold weak references, and each window's Closed handler removes its own
 * entry.
 */
namespace GalvaRia.CompositeControl;

using GalvaRia.Logging;
using GalvaRia.UI;

public static class GalvaRiaBrowserService
{
    /// <summary>
    /// Registry for OpenWindow and TryExecuteScriptOnReusableWindow. Keys differing only in case
    /// map to the same window. Weak references let a closed, unreferenced window be collected even
    /// while its entry remains.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<GalvaRiaWindow>> _reusableWindows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lock taken only around reads and writes of _reusableWindows. ReusableWindows is not guarded
    /// by it.
    /// </summary>
    private static readonly object ReusableWindowsSyncRoot = new();
    /// <summary>
    /// Registry for OpenOrActivate and CloseReusableWindow, separate from _reusableWindows. A key
    /// registered through OpenWindow is never found here, and here keys are compared exactly, with
    /// case and surrounding spaces significant.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<GalvaRiaBrowserWindow>> ReusableWindows = new(StringComparer.Ordinal);

    /// <summary>
    /// 当前系统是否提供平台原生 WebView 能力。
    /// </summary>
    public static bool IsAvailable => GalvaRiaNativeWebViewHelper.IsSupported;

    /// <summary>
    /// 创建一个可嵌入到主界面的浏览器视图，但不打开新窗口。
    /// </summary>
    /// <param name="url">目标地址。</param>
    /// <returns>浏览器视图。</returns>
    public static GalvaRiaBrowserView CreateView(string url)
    {
        return CreateView(new GalvaRiaBrowserOptions(url, null));
    }

    /// <summary>
    /// 创建一个可嵌入到主界面的浏览器视图，但不打开新窗口。
    /// </summary>
    /// <param name="url">目标地址。</param>
    /// <param name="title">窗口标题，仅保留用于日志和开发信息。</param>
    /// <returns>浏览器视图。</returns>
    public static GalvaRiaBrowserView CreateView(string url, string title)
    {
        return CreateView(new GalvaRiaBrowserOptions(url, title));
    }

    /// <summary>
    /// 创建一个可嵌入到主界面的浏览器视图，但不打开新窗口。
    /// </summary>
    /// <param name="options">浏览器打开参数。</param>
    /// <returns>浏览器视图。</returns>
    public static GalvaRiaBrowserView CreateView(GalvaRiaBrowserOptions options)
    {
        // Normalizing before logging means the log shows the defaulted values that the view is
        // actually built with.
        var normalizedOptions = NormalizeOptions(options);
        LogCreateView(normalizedOptions);
        return new GalvaRiaBrowserView(normalizedOptions);
    }

    /// <summary>
    /// 使用指定地址打开一个统一样式的浏览器窗口。
    /// </summary>
    /// <param name="owner">父窗口。</param>
    /// <param name="title">窗口标题。</param>
    /// <param name="url">目标地址。</param>
    public static void Open(Avalonia.Controls.Window? owner, string title, string url)
    {
        Open(owner, new GalvaRiaBrowserOptions(url, title));
    }

    /// <summary>
    /// 使用完整参数打开一个统一样式的浏览器窗口。
    /// </summary>
    /// <param name="owner">父窗口。</param>
    /// <param name="options">浏览器打开参数。</param>
    public static void Open(Avalonia.Controls.Window? owner, GalvaRiaBrowserOptions options)
    {
        OpenWindow(owner, options);
    }

    /// <summary>
    /// 使用完整参数打开一个统一样式的浏览器窗口，并返回所暴露的浏览器窗口基类。
    /// </summary>
    /// <param name="owner">父窗口。</param>
    /// <param name="options">浏览器打开参数。</param>
    /// <returns>已创建或复用的浏览器窗口。</returns>
    public static Avalonia.Controls.Window? OpenWindow(Avalonia.Controls.Window? owner, GalvaRiaBrowserOptions options)
    {
        var normalizedOptions = NormalizeOptions(options);
        // Only the URL is checked, and it is checked after trimming, so an all-space URL counts as
        // empty. The request is logged as an error and null is returned without touching either
        // registry.
        if (string.IsNullOrWhiteSpace(normalizedOptions.Url))
        {
            LogInvalidRequest(normalizedOptions);
            return null;
        }

        LogOpen(normalizedOptions);

        // A live registered window under the same key wins. In that case no new window is created
        // and the existing one is returned.
        if (TryReuseWindow(owner, normalizedOptions, out var existingWindow))
        {
            return existingWindow;
        }

        // Registration follows creation, so the new window replaces any entry that TryReuseWindow
        // just dropped.
        var window = CreateWindow(normalizedOptions);
        RegisterReusableWindowIfNeeded(window, normalizedOptions);
        // The script is attached to the new window's next NavigationCompleted. The reason string
        // only tags the log line written when it runs.
        RunScriptAfterNextNavigation(window, normalizedOptions.InitialNavigationCompletedScript, normalizedOptions.Scenario ?? normalizedOptions.Source ?? "initial-window");
        ShowWindow(owner, window, normalizedOptions);
        return window;
    }

    /// <summary>
    /// 按自动构建的独立窗口复用键执行业务脚本，避免各调用方重复构建相同的窗口键。
    /// </summary>
    /// <param name="reuseWindowKey">浏览器窗口复用键。</param>
    /// <param name="script">要执行的脚本。</param>
    /// <param name="traceMethod">脚本追踪方法名。</param>
    /// <param name="tracePayload">脚本追踪数据。</param>
    /// <returns>复用窗口存在并已投递脚本返回 true，否则返回 false。</returns>
    public static bool TryExecuteScriptOnReusableWindow(
        string? reuseWindowKey,
        string? script,
        string? traceMethod = null,
        object? tracePayload = null)
    {
        // A blank key, blank script, missing or collected window, or a window that is not
        // CalreVioBrowserWindow all give false.
        var normalizedKey = NormalizeReuseKey(reuseWindowKey);
        if (normalizedKey is null ||
            string.IsNullOrWhiteSpace(script) ||
            !TryGetReusableWindow(normalizedKey, out var window) ||
            window is not CalreVioBrowserWindow browserWindow)
        {
            return false;
        }

        // The script is posted to the UI thread at Background priority. True therefore means the
        // script was queued, not that it ran or succeeded.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => browserWindow.BrowserView.ExecuteScriptAsync(script, traceMethod, tracePayload),
            Avalonia.Threading.DispatcherPriority.Background);
        return true;
    }

    private static bool TryReuseWindow(
        Avalonia.Controls.Window? owner,
        GalvaRiaBrowserOptions options,
        out GalvaRiaWindow? existingWindow)
    {
        existingWindow = null;
        // Keys are trimmed here and in RegisterReusableWindowIfNeeded. For example, " report " and
        // "REPORT" reach the same entry.
        var reuseWindowKey = NormalizeReuseKey(options.ReuseWindowKey);
        if (reuseWindowKey is null || !TryGetReusableWindow(reuseWindowKey, out existingWindow))
        {
            return false;
        }

        // A live window of the wrong type is dropped from the registry so that OpenWindow builds a
        // fresh one under the key.
        if (existingWindow is not CalreVioBrowserWindow browserWindow)
        {
            RemoveReusableWindow(reuseWindowKey, existingWindow);
            return false;
        }

        LogHelper.Quote.LogInfo(
            $"GalvaRiaBrowserService.ReuseWindow: key={reuseWindowKey}, source={options.Source}, scenario={options.Scenario}, url={GalvaRiaWebLogSanitizer.SafeUrl(options.Url)}");
        // With a URL, the reuse script waits for the new navigation to finish. The handler is
        // subscribed before Navigate so that completion is not missed.
        if (!string.IsNullOrWhiteSpace(options.Url))
        {
            RunScriptAfterNextNavigation(existingWindow, options.ReuseNavigationCompletedScript, reuseWindowKey);
            browserWindow.BrowserView.Navigate(options.Url);
        }
        else if (!string.IsNullOrWhiteSpace(options.ReuseNavigationCompletedScript))
        {
            // Without a URL, there is no navigation to wait for, so the script runs at once on the
            // current page.
            browserWindow.BrowserView.ExecuteScriptAsync(options.ReuseNavigationCompletedScript);
        }

        ShowExistingWindow(owner, existingWindow, options);
        return true;
    }

    /// <summary>
    /// Attaches a one-shot handler. The script runs on the first NavigationCompleted after this
    /// call, and both subscriptions are then removed. Closing the window first removes them without
    /// running the script.
    /// </summary>
    private static void RunScriptAfterNextNavigation(
        GalvaRiaWindow? window,
        string? script,
        string scriptReason)
    {
        if (string.IsNullOrWhiteSpace(script) || window is not CalreVioBrowserWindow browserWindow)
        {
            return;
        }

        var browserView = browserWindow.BrowserView;
        // Captured by both local functions so that unsubscribing happens at most once, whichever
        // event fires first.
        var isCleanedUp = false;

        // Cleanup runs before the script, so a navigation raised while the script runs does not
        // execute it again.
        void ExecuteScript(object? sender, EventArgs args)
        {
            Cleanup();
            LogHelper.Quote.LogInfo($"GalvaRiaBrowserService.NavigationCompleted.ExecuteScript: reason={scriptReason}");
            browserView.ExecuteScriptAsync(script);
        }

        // The optional parameters let the same method serve as the Closed event handler and as a
        // direct call.
        void Cleanup(object? sender = null, EventArgs? args = null)
        {
            if (isCleanedUp)
            {
                return;
            }

            isCleanedUp = true;
            browserView.NavigationCompleted -= ExecuteScript;
            window.Closed -= Cleanup;
        }

        browserView.NavigationCompleted += ExecuteScript;
        window.Closed += Cleanup;
    }

    private static void ShowExistingWindow(
        Avalonia.Controls.Window? owner,
        GalvaRiaWindow? window,
        GalvaRiaBrowserOptions options)
    {
        // A hidden window goes through the full ShowWindow path again, including owner and dialog
        // handling.
        if (!window.IsVisible)
        {
            ShowWindow(owner, window, options);
            return;
        }

        // A minimized window is restored first, because activating it alone would leave it
        // minimized.
        if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
        {
            window.WindowState = Avalonia.Controls.WindowState.Normal;
        }

        window.Activate();
    }

    private static void RegisterReusableWindowIfNeeded(GalvaRiaWindow? window, GalvaRiaBrowserOptions options)
    {
        // Windows opened without a reuse key are never registered, so each such call creates a new
        // window.
        var reuseKey = NormalizeReuseKey(options.ReuseWindowKey);
        if (reuseKey is null)
        {
            return;
        }

        lock (ReusableWindowsSyncRoot)
        {
            // Overwrites any previous entry for the key. An earlier window still open under that
            // key stays open but is no longer found by key.
            _reusableWindows[reuseKey] = new WeakReference<GalvaRiaWindow>(window);
        }

        // Passing the window lets RemoveReusableWindow skip the entry if a newer window has since
        // taken the key.
        window.Closed += (_, _) => RemoveReusableWindow(reuseKey, window);
    }

    private static bool TryGetReusableWindow(
        string reuseKey,
        out GalvaRiaWindow? window)
    {
        lock (ReusableWindowsSyncRoot)
        {
            // A missing key or a collected target both clear the entry, so dead entries are pruned
            // whenever they are looked up.
            if (!_reusableWindows.TryGetValue(reuseKey, out var weakWindow) ||
                !weakWindow.TryGetTarget(out window))
            {
                _reusableWindows.Remove(reuseKey);
                window = null;
                return false;
            }

            return true;
        }
    }

    private static void RemoveReusableWindow(string reuseKey, GalvaRiaWindow expectedWindow)
    {
        lock (ReusableWindowsSyncRoot)
        {
            if (!_reusableWindows.TryGetValue(reuseKey, out var weakWindow))
            {
                return;
            }

            // The entry is removed when no window is given, when its target is gone, or when it is
            // the same instance. For example, if window A closes after B was registered under A's
            // key, B stays registered.
            if (expectedWindow is null ||
                !weakWindow.TryGetTarget(out var knownWindow) ||
                ReferenceEquals(knownWindow, expectedWindow))
            {
                _reusableWindows.Remove(reuseKey);
            }
        }
    }

    private static string? NormalizeReuseKey(string? reuseWindowKey)
    {
        // Blank keys become null, which callers treat as opting out of reuse.
        return string.IsNullOrWhiteSpace(reuseWindowKey)
                ? null
                : reuseWindowKey.Trim();
    }

    private static GalvaRiaWindow CreateWindow(GalvaRiaBrowserOptions options)
    {
        // Only the Dialog chrome style picks the dialog window class. Every other style uses
        // GalvaRiaBrowserWindow.
        return options.WindowChromeStyle == GalvaRiaBrowserWindowChromeStyle.Dialog
                ? new GalvaRiaBrowserDialogWindow(options)
                : new GalvaRiaBrowserWindow(options);
    }

    /// <summary>
    /// 打开或激活一个可复用的浏览器窗口。
    /// </summary>
    /// <param name="owner">父窗口。</param>
    /// <param name="options">浏览器打开参数。</param>
    /// <param name="reuseKey">复用键。相同键只保留一个窗口。</param>
    /// <param name="maxReusableWindows">当没有匹配 reuseKey 时允许创建的最大可复用窗口数。小于等于 0 表示不限制。</param>
    /// <param name="limitKeyPrefix">可选复用键前缀。设置后，只统计匹配前缀的窗口。</param>
    /// <returns>成功发起打开或激活返回 true；超过最大数量时返回 false。</returns>
    public static bool OpenOrActivate(
        Avalonia.Controls.Window? owner,
        GalvaRiaBrowserOptions options,
        string reuseKey,
        int maxReusableWindows = 5,
        string? limitKeyPrefix = null)
    {
        // Rejects null or blank keys with an exception before any thread check, so that fails on
        // the calling thread.
        ArgumentException.ThrowIfNullOrWhiteSpace(reuseKey);

        // Off the UI thread, the call reposts itself and returns true at once. A later failure,
        // such as a blank URL or a reached limit, is not reported to that caller.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => OpenOrActivate(owner, options, reuseKey, maxReusableWindows, limitKeyPrefix));
            return true;
        }

        var normalizedOptions = NormalizeOptions(options);
        if (string.IsNullOrWhiteSpace(normalizedOptions.Url))
        {
            LogInvalidRequest(normalizedOptions);
            return false;
        }

        // A window counts only if it is still alive and visible. A hidden window under the key is
        // replaced rather than reused.
        if (ReusableWindows.TryGetValue(reuseKey, out var existingReference) &&
            existingReference.TryGetTarget(out var existingWindow) &&
            existingWindow.IsVisible)
        {
            // Reuse needs every option except the URL to match. Otherwise the old window is
            // closed, and a new one with the requested options takes its key.
            if (CanReuseWindow(existingWindow.Options, normalizedOptions))
            {
                existingWindow.Navigate(normalizedOptions.Url);
                existingWindow.Activate();
                return true;
            }

            existingWindow.Close();
        }

        // Removes the current key even if its window was just closed above, so that it does not
        // count against the limit.
        ReusableWindows.Remove(reuseKey);
        foreach (var staleKey in GetStaleReusableWindowKeys())
        {
            ReusableWindows.Remove(staleKey);
        }

        // The limit counts either all entries or only keys with the given prefix. With the prefix
        // "doc:" and the keys "doc:a", "doc:b" and "img:c", the count is 2, so a max of 2 refuses
        // a new window.
        var currentCount = string.IsNullOrWhiteSpace(limitKeyPrefix)
                ? ReusableWindows.Count
                : ReusableWindows.Keys.Count(key => key.StartsWith(limitKeyPrefix, StringComparison.Ordinal));
        if (maxReusableWindows > 0 && currentCount >= maxReusableWindows)
        {
            LogHelper.Quote.LogWarn($"GalvaRiaBrowserService.OpenOrActivate: reusable window limit reached, reuseKey={reuseKey}");
            return false;
        }

        var window = new GalvaRiaBrowserWindow(normalizedOptions);
        // Registered before showing. The Closed handler below removes the entry only while it
        // still points at this window.
        ReusableWindows[reuseKey] = new WeakReference<GalvaRiaBrowserWindow>(window);
        window.Closed += (_, _) =>
        {
            if (ReusableWindows.TryGetValue(reuseKey, out var weakReference) &&
                weakReference.TryGetTarget(out var knownWindow) &&
                ReferenceEquals(knownWindow, window))
            {
                ReusableWindows.Remove(reuseKey);
            }
        };

        LogOpen(normalizedOptions);
        ShowWindow(owner, window, normalizedOptions);
        return true;
    }

    /// <summary>
    /// 关闭并释放指定复用键对应的浏览器窗口。
    /// </summary>
    /// <param name="reuseKey">复用键。</param>
    /// <returns>存在并触发关闭返回 true；不存在返回 false。</returns>
    public static bool CloseReusableWindow(string reuseKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reuseKey);

        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => CloseReusableWindow(reuseKey));
            return true;
        }

        // The entry is removed before Close, so the key is free even before the Closed handler
        // runs.
        if (!ReusableWindows.Remove(reuseKey, out var weakReference) ||
            !weakReference.TryGetTarget(out var window))
        {
            return false;
        }

        window.Close();
        return true;
    }

    internal static bool CanReuseWindow(GalvaRiaBrowserOptions existing, GalvaRiaBrowserOptions requested)
    {
        // Record value equality after copying the requested URL onto the existing options. Any
        // other differing property, such as Title or Scenario, makes this false.
        return existing with { Url = requested.Url } == requested;
    }

    private static List<string> GetStaleReusableWindowKeys()
    {
        var result = new List<string>();
        foreach (var item in ReusableWindows)
        {
            // Entries whose window was collected or is no longer visible count as stale. They are
            // pruned before the window limit is checked.
            if (!item.Value.TryGetTarget(out var window) || !window.IsVisible)
            {
                result.Add(item.Key);
            }
        }

        return result;
    }

    private static void ShowWindow(Avalonia.Controls.Window? owner, GalvaRiaWindow? window, GalvaRiaBrowserOptions options)
    {
        // Dialog chrome is shown detached and modeless even when an owner exists. Otherwise the
        // window is owned by the owner if given, or centered on screen.
        if (options.WindowChromeStyle == GalvaRiaBrowserWindowChromeStyle.Dialog)
        {
            window.ShowDetachedModeless(owner);
        }
        else if (owner is not null)
        {
            window.Show(owner);
        }
        else
        {
            window.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
            window.Show();
        }

        window.Activate();
    }

    internal static GalvaRiaBrowserOptions NormalizeOptions(GalvaRiaBrowserOptions options)
    {
        // Scenario is settled first because the bridge mode is resolved from the normalized value.
        var scenario = string.IsNullOrWhiteSpace(options.Scenario)
                ? "Default"
                : options.Scenario.Trim();

        // Fills defaults for blank text fields ("Default", "内嵌浏览器", "Unknown"), trims set values,
        // and turns a blank reuse key into null. All other option properties are copied unchanged
        // by the with expression.
        return options with
        {
            Url = options.Url?.Trim() ?? string.Empty,
            Title = string.IsNullOrWhiteSpace(options.Title) ? "内嵌浏览器" : options.Title.Trim(),
            Source = string.IsNullOrWhiteSpace(options.Source) ? "Unknown" : options.Source.Trim(),
            Scenario = scenario,
            BridgeMode = ResolveBridgeMode(scenario, options.BridgeMode),
            AutoOpenDevTools = options.AutoOpenDevTools,
            ReuseWindowKey = string.IsNullOrWhiteSpace(options.ReuseWindowKey)
                    ? null
                    : options.ReuseWindowKey.Trim(),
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
    /// The URL passes through GalvaRiaWebLogSanitizer.SafeUrl before it is logged. The other fields
    /// are written as they are.
    /// </summary>
    private static string BuildLogMessage(string action, GalvaRiaBrowserOptions options)
    {
        return
            $"GalvaRiaBrowserService.{action}: source={options.Source}, scenario={options.Scenario}, bridgeMode={options.BridgeMode}, chrome={options.WindowChromeStyle}, reuseKey={options.ReuseWindowKey}, showTitleBar={options.ShowTitleBar}, allowResize={options.AllowResize}, title={options.Title}, url={GalvaRiaWebLogSanitizer.SafeUrl(options.Url)}";
    }

    internal static GalvaRiaWebBridgeMode ResolveBridgeMode(string? scenario, GalvaRiaWebBridgeMode requestedMode)
    {
        // Delegates to the scenario registry, which receives both the scenario and the caller's
        // requested mode.
        return GalvaRiaWebBridgeScenarioRegistry.ResolveBridgeMode(scenario, requestedMode);
    }
}
