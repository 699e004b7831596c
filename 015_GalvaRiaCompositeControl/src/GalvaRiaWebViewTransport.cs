/*
 * Keeps mounted browser views that have a DoH adapter pointed at the current private proxy port.
 * On macOS, the interop class writes that port into the WKWebView website data store through
 * Objective-C and Network framework calls. The coordinator holds views weakly and subscribes once,
 * to the first service it is given. On each route change it marshals Switch onto the UI thread,
 * which re-applies the port when any view's applied port or proxy type differs. ApplyMac replaces
 * the store's proxy list with one loopback HTTP CONNECT proxy, or with none when the port is not
 * positive, and confirms the result by re-reading the count. ApplyPublicMac additionally turns off
 * peer connections and media devices.
 */
using Avalonia.Platform;
using GalvaRia.Http;
using GalvaRia.Http.Proxy;
using GalvaRia.Interface.Network;
using GalvaRia.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Coordinates WebView DoH across actual mounted browser views. When the DoH
/// route changes, live adapters are switched to the current private proxy port.
/// </summary>
internal static class GalvaRiaWebViewDohCoordinator
{
    /// <summary>
    /// Weak references keep the coordinator from holding views alive; Register and Unregister prune
    /// dead entries.
    /// </summary>
    private static readonly List<WeakReference<GalvaRiaBrowserView>> Views = [];
    /// <summary>
    /// Only the first service passed to Register is stored and subscribed; later services are not
    /// used.
    /// </summary>
    private static IWebViewDohService? _service;
    /// <summary>
    /// Proxy port of the first configured browser environment; 0 until one is configured.
    /// </summary>
    private static int _environmentProxyPort;

    /// <summary>
    /// Completes when environments may read the proxy port. The port is fixed synchronously by
    /// GetEnvironmentProxyPort, so nothing is pending.
    /// </summary>
    internal static Task Ready => Task.CompletedTask;

    /// <summary>
    /// WebView2 environments of one process share one browser process, whose proxy arguments are
    /// fixed when the first environment starts. The first non-zero target port is therefore kept
    /// and returned to every later environment.
    /// </summary>
    internal static int GetEnvironmentProxyPort(int targetPort)
    {
        // Example: a first call with 8080 stores it, and a later call with 9090 still returns
        // 8080. A call with 0 before any port is stored returns 0.
        if (_environmentProxyPort == 0 && targetPort > 0)
        {
            _environmentProxyPort = targetPort;
        }

        return _environmentProxyPort > 0 ? _environmentProxyPort : targetPort;
    }

    internal static void Register(GalvaRiaBrowserView view, IWebViewDohService service)
    {
        // Views is a plain List with no locking, so Register must run on the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        Views.RemoveAll(reference => !reference.TryGetTarget(out _));
        // A view that registers twice is kept only once.
        if (!Views.Any(reference => reference.TryGetTarget(out var registered) && ReferenceEquals(view, registered)))
            Views.Add(new(view));
        if (_service is null)
        {
            _service = service;
            service.RouteChanged += OnRouteChanged;
        }
        // Switch runs right away, so a newly registered view picks up the current port.
        Switch();
    }

    internal static void Unregister(GalvaRiaBrowserView view)
    {
        // Removes this view along with any entries whose targets were collected.
        Views.RemoveAll(reference => !reference.TryGetTarget(out var registered) || ReferenceEquals(view, registered));
    }

    /// <summary>
    /// RouteChanged may be raised on any thread, so Switch is posted to the UI thread, where Views
    /// is used.
    /// </summary>
    private static void OnRouteChanged() => Dispatcher.UIThread.Post(Switch);

    private static void Switch()
    {
        if (_service is null) return;
        try
        {
            var port = _service.ProxyPort;
            var views = Views.Select(reference => reference.TryGetTarget(out var view) ? view : null)
                             .OfType<GalvaRiaBrowserView>()
                             .Where(view => view.HasDohAdapter)
                             .ToArray();
            // Nothing is done when every adapter view already matches both the port and the
            // current user proxy type.
            if (!views.Any(view => view.AppliedDohProxyPort != port || view.AppliedUserProxyType != ProxyManager.Current.Type))
                return;
            LogHelper.Quote.LogDebug($"[WebView.DoH] event=switch.begin platform=WKWebView targetProxyPort={port} viewCount={views.Length} oldProxyPorts={string.Join(',', views.Select(view => view.AppliedDohProxyPort).Distinct())}");
            // Once any view differs, the port is applied to every adapter view, including those
            // already on it.
            foreach (var view in views) view.ApplyDohProxyToLiveAdapter(port, true);
            // appliedCount below viewCount shows which views failed to take the new port.
            LogHelper.Quote.LogInfo($"[WebView.DoH] event=switch.adapters_applied targetProxyPort={port} appliedCount={views.Count(view => view.AppliedDohProxyPort == port)} viewCount={views.Length}");
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, because Switch runs from a posted dispatcher
            // callback.
            LogHelper.Quote.LogError($"[WebView.DoH] proxy switch failed: {ex.Message}");
        }
    }
}

/// <summary>
/// macOS WKWebView backend. Applies the private proxy through explicit
/// WKWebsiteDataStore proxy configurations; the public variant also requires
/// that peer connections and media devices can be disabled.
/// </summary>
internal static class GalvaRiaWebViewDohInterop
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string Network = "/System/Library/Frameworks/Network.framework/Network";
    /// <summary>
    /// -1 means no port has been applied yet. Together with _lastMacStore it lets ApplyMac skip a
    /// store that already holds this port.
    /// </summary>
    private static int _lastMacPort = -1;
    private static nint _lastMacStore;

    [DllImport(ObjC)] private static extern nint objc_getClass(string name);
    [DllImport(ObjC)] private static extern nint sel_registerName(string name);
    /// <summary>
    /// objc_msgSend is bound several times because its native signature depends on the selector's
    /// argument and return types.
    /// </summary>
    [DllImport(ObjC, EntryPoint="objc_msgSend")] private static extern nint SendPointer(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint="objc_msgSend")] private static extern nuint SendCount(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint="objc_msgSend")] private static extern void SendArg(nint receiver, nint selector, nint argument);
    [DllImport(ObjC, EntryPoint="objc_msgSend")] private static extern void SendBool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool value);
    [DllImport(ObjC, EntryPoint="objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool ReadBool(nint receiver, nint selector);
    /// <summary>
    /// Called with the respondsToSelector: selector as selector and the selector being tested as
    /// argument.
    /// </summary>
    [DllImport(ObjC, EntryPoint="objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool Responds(nint receiver, nint selector, nint argument);
    [DllImport(Network)] private static extern nint nw_endpoint_create_host(string hostname, string port);
    [DllImport(Network)] private static extern nint nw_proxy_config_create_http_connect(nint endpoint, nint tlsOptions);
    [DllImport(Network)] private static extern void nw_proxy_config_set_username_and_password(nint proxy, string username, string password);
    [DllImport(Network)] private static extern void nw_proxy_config_set_failover_allowed(nint proxy, [MarshalAs(UnmanagedType.I1)] bool allowed);

    /// <summary>
    /// Process id of the WebView2 browser process behind the handle. The platform handle here does
    /// not expose it, so 0 (unknown) is returned.
    /// </summary>
    internal static int GetWindowsBrowserProcessId(IPlatformHandle? handle) => 0;

    internal static bool ApplyPublicMac(IPlatformHandle? handle, int port)
    {
        // Requires a positive port and a successful ApplyMac before the preferences are touched.
        if (port <= 0 || handle is not IAppleWKWebViewPlatformHandle apple || !ApplyMac(handle, port)) return false;
        var preferences = Send(Send(apple.WKWebView, "configuration"), "preferences");
        // Both preferences must end up disabled. If the first fails, the second is not attempted.
        return DisablePreference(preferences, "_peerConnectionEnabled", "_setPeerConnectionEnabled:") &&
               DisablePreference(preferences, "_mediaDevicesEnabled", "_setMediaDevicesEnabled:");
    }

    private static bool DisablePreference(nint preferences, string getter, string setter)
    {
        var respondsTo = sel_registerName("respondsToSelector:");
        var get = sel_registerName(getter); var set = sel_registerName(setter);
        // Both the getter and the setter must exist, since these selectors may be absent from the
        // preferences object.
        if (preferences == IntPtr.Zero || !Responds(preferences, respondsTo, get) || !Responds(preferences, respondsTo, set)) return false;
        SendBool(preferences, set, false);
        // The value is read back, so success means the preference really is off.
        return !ReadBool(preferences, get);
    }

    internal static bool ApplyMac(IPlatformHandle? handle, int port)
    {
        // Proxy configurations on the data store are only used on macOS 14 or later.
        if (!OperatingSystem.IsMacOSVersionAtLeast(14) ||
            handle is not IAppleWKWebViewPlatformHandle apple ||
            apple.WKWebView == IntPtr.Zero)
            return false;
        Dispatcher.UIThread.VerifyAccess();
        var configuration = Send(apple.WKWebView, "configuration");
        var store = Send(configuration, "websiteDataStore");
        if (store == IntPtr.Zero ||
            !Responds(store, sel_registerName("respondsToSelector:"), sel_registerName("setProxyConfigurations:")))
        {
            return false;
        }
        var current = Send(store, "proxyConfigurations");
        var count = current == IntPtr.Zero ? 0 : SendCount(current, sel_registerName("count"));
        // Example: the same store and port 8080 with one configuration present returns true
        // without rebuilding. With port 0 the expected count is 0.
        if (_lastMacStore == store && _lastMacPort == port && count == (port > 0 ? 1U : 0U)) return true;
        // The array from new is owned here and released in finally.
        var array = Send(objc_getClass("NSMutableArray"), "new");
        if (array == IntPtr.Zero) return false;
        nint endpoint = IntPtr.Zero, proxy = IntPtr.Zero;
        try
        {
            if (port > 0)
            {
                // The proxy endpoint is the loopback address. The port text is formatted with
                // invariant culture.
                endpoint = nw_endpoint_create_host("127.0.0.1", port.ToString(System.Globalization.CultureInfo.InvariantCulture));
                proxy = nw_proxy_config_create_http_connect(endpoint, IntPtr.Zero);
                if (proxy == IntPtr.Zero) return false;
                if (WebViewDohProxy.IsWebViewAuthenticationEnabled)
                    nw_proxy_config_set_username_and_password(proxy, "hdp", WebViewDohProxy.WebViewAccessToken);
                // With failover disallowed, connections are not allowed to fall back past the
                // proxy when it is unreachable.
                nw_proxy_config_set_failover_allowed(proxy, false);
                SendArg(array, sel_registerName("addObject:"), proxy);
            }
            // The whole list is replaced. An empty array, used when the port is not positive,
            // clears all proxies.
            SendArg(store, sel_registerName("setProxyConfigurations:"), array);
            var applied = Send(store, "proxyConfigurations");
            // The count is read back, so a store that ignored the setter is reported as a failure.
            if ((applied == IntPtr.Zero ? 0 : SendCount(applied, sel_registerName("count"))) != (port > 0 ? 1U : 0U)) return false;
            // The cache is updated only after the read-back succeeds.
            _lastMacStore = store;
            _lastMacPort = port;
            return true;
        }
        finally
        {
            // Runs on every path, including the early return when proxy creation fails, releasing
            // the objects created here.
            if (proxy != IntPtr.Zero) Send(proxy, "release");
            if (endpoint != IntPtr.Zero) Send(endpoint, "release");
            Send(array, "release");
        }
    }

    /// <summary>
    /// A zero receiver yields zero, so chained calls such as configuration then preferences carry a
    /// missing object through to the callers' zero checks.
    /// </summary>
    private static nint Send(nint receiver, string name) => receiver == IntPtr.Zero ? IntPtr.Zero : SendPointer(receiver, sel_registerName(name));
}
