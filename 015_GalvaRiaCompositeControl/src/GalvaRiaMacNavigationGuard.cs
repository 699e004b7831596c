/*
 * Enforces a navigation policy on an Avalonia-hosted WKWebView by switching its existing
 * navigation delegate to a runtime-built subclass. That subclass routes decision, redirect and
 * download callbacks into managed code. Attach first confirms an unshared non-persistent data
 * store, a suitable delegate and no UI delegate. It then retains the delegate, registers this
 * instance and swaps the class. Each decision callback finds its guard by delegate pointer and
 * denies when there is no match or an error occurs. RevokeAndStop makes later decisions deny, and
 * Dispose restores the class and releases what was retained. Every entry point requires the UI
 * thread.
 */
using System.Runtime.InteropServices;
using Avalonia.Platform;
using Avalonia.Threading;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 将现成 WKWebView 的导航代理包在独立子类中。所有授权必须是主线程上的实时判断。
/// </summary>
internal sealed partial class GalvaRiaMacNavigationGuard : IDisposable
{
    /// <summary>
    /// _webView and _delegate are retained by Attach and released in Dispose. _store is not
    /// retained; it only serves as the key claimed in s_liveStores.
    /// </summary>
    private GalvaRiaBrowserNavigationPolicy _policy;
    private Func<bool> _canNavigate;
    private Func<bool> _canInitialize;
    private nint _webView;
    private nint _delegate;
    private nint _store;
    private nint _originalClass;
    private nint _guardClass;
    /// <summary>
    /// Attach fails if the delegate's class has no implementation for the action selector.
    /// </summary>
    private nint _originalAction;
    /// <summary>
    /// _registered means the delegate pointer is in s_instances. _revoked makes IsInstalled false,
    /// so every callback that goes through Find denies.
    /// </summary>
    private bool _registered;
    private bool _revoked;
    /// <summary>
    /// Delegates are kept in static fields so the function pointers handed to the Objective-C
    /// runtime stay valid. One download callback serves both download selectors.
    /// </summary>
    private static readonly DecisionCallback s_action = OnAction;
    private static readonly DecisionCallback s_response = OnResponse;
    private static readonly RedirectCallback s_redirect = OnRedirect;
    private static readonly DownloadCallback s_download = OnDownload;
    /// <summary>
    /// s_classes caches one guard subclass per original delegate class. s_instances maps a retained
    /// delegate pointer to its guard weakly, so a collected guard just stops matching. s_liveStores
    /// holds the data stores claimed by guards. All three are plain collections touched only on the
    /// UI thread.
    /// </summary>
    private static readonly Dictionary<nint, nint> s_classes = [];
    private static readonly Dictionary<nint, WeakReference<GalvaRiaMacNavigationGuard>> s_instances = [];
    private static readonly HashSet<nint> s_liveStores = [];
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string ActionSelector = "webView:decidePolicyForNavigationAction:decisionHandler:";
    private const string PreferencesActionSelector = "webView:decidePolicyForNavigationAction:preferences:decisionHandler:";
    private const string ResponseSelector = "webView:decidePolicyForNavigationResponse:decisionHandler:";
    private const string RedirectSelector = "webView:didReceiveServerRedirectForProvisionalNavigation:";
    private const string ActionDownloadSelector = "webView:navigationAction:didBecomeDownload:";
    private const string ResponseDownloadSelector = "webView:navigationResponse:didBecomeDownload:";
    [DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "object_getClass")] private static extern nint object_getClass(nint obj);
    [DllImport(ObjC, EntryPoint = "object_setClass")] private static extern nint object_setClass(nint obj, nint cls);
    [DllImport(ObjC, EntryPoint = "objc_allocateClassPair")] private static extern nint objc_allocateClassPair(nint superclass, string name, nuint bytes);
    [DllImport(ObjC, EntryPoint = "objc_disposeClassPair")] private static extern void objc_disposeClassPair(nint cls);
    [DllImport(ObjC, EntryPoint = "objc_registerClassPair")] private static extern void objc_registerClassPair(nint cls);
    [DllImport(ObjC, EntryPoint = "class_addMethod")][return: MarshalAs(UnmanagedType.I1)] private static extern bool class_addMethod(nint cls, nint selector, nint implementation, string types);
    [DllImport(ObjC, EntryPoint = "class_getInstanceMethod")] private static extern nint class_getInstanceMethod(nint cls, nint selector);
    [DllImport(ObjC, EntryPoint = "method_getImplementation")] private static extern nint method_getImplementation(nint method);
    [DllImport(ObjC, EntryPoint = "objc_retain")] private static extern nint objc_retain(nint obj);
    [DllImport(ObjC, EntryPoint = "objc_release")] private static extern void objc_release(nint obj);
    /// <summary>
    /// objc_msgSend is bound with several signatures. Each overload must match the argument and
    /// return types of the selector it is used with.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendArg(nint receiver, nint selector, nint argument);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendString(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string argument);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector, nint argument);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")][return: MarshalAs(UnmanagedType.I1)] private static extern bool SendBool(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")][return: MarshalAs(UnmanagedType.I1)] private static extern bool SendBoolArg(nint receiver, nint selector, nint argument);
    /// <summary>
    /// The callback shapes follow the added methods' type encodings: self, selector, then the
    /// Objective-C arguments. decision is the handler block that receives the verdict.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DecisionCallback(nint self, nint selector, nint webView, nint info, nint decision);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void RedirectCallback(nint self, nint selector, nint webView, nint navigation);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DownloadCallback(nint self, nint selector, nint webView, nint navigation, nint download);

    public GalvaRiaMacNavigationGuard(
        GalvaRiaBrowserNavigationPolicy policy, Func<bool> canNavigate, Func<bool> canInitialize)
    { _policy = policy; _canNavigate = canNavigate; _canInitialize = canInitialize; }

    internal static GalvaRiaMacNavigationGuard Attach(IPlatformHandle platformHandle, GalvaRiaBrowserNavigationPolicy policy, Func<bool> canNavigate, Func<bool> canInitialize)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Only a macOS WKWebView handle with a non-zero view pointer is accepted.
        if (!OperatingSystem.IsMacOS() || platformHandle is not IAppleWKWebViewPlatformHandle wk || wk.WKWebView == nint.Zero)
            throw new InvalidOperationException("WKWebView is unavailable.");
        var guard = new GalvaRiaMacNavigationGuard(policy, canNavigate, canInitialize);
        try
        {
            guard._webView = wk.GetWKWebViewRetained();
            // The data store must answer isPersistent with false and must not already be claimed.
            // If Add returns false, another live guard owns the store and this one is refused.
            var store = Send(Send(guard._webView, "configuration"), "websiteDataStore");
            if (store == nint.Zero || !Responds(store, "isPersistent") || ReadBool(store, "isPersistent") || !s_liveStores.Add(store))
                throw new InvalidOperationException("An exclusive non-persistent WKWebsiteDataStore could not be confirmed.");
            guard._store = store;
            var original = Send(guard._webView, "navigationDelegate");
            // The guard subclass overrides only the action callback without preferences. A
            // delegate that implements the preferences variant is therefore refused, and so is any
            // web view that has a UI delegate.
            if (original == nint.Zero || Responds(original, PreferencesActionSelector) || Send(guard._webView, "UIDelegate") != nint.Zero)
                throw new InvalidOperationException("This WKWebView delegate configuration cannot enforce strict navigation.");
            guard._originalClass = object_getClass(original);
            var method = class_getInstanceMethod(guard._originalClass, sel_registerName(ActionSelector));
            if (method == nint.Zero || (guard._originalAction = method_getImplementation(method)) == nint.Zero)
                throw new InvalidOperationException("The SDK navigation action callback is unavailable.");
            // The delegate is retained and registered in s_instances before its class is switched,
            // so Find can resolve it as soon as the class changes.
            guard._guardClass = GetGuardClass(guard._originalClass);
            guard._delegate = objc_retain(original);
            s_instances.Add(guard._delegate, new WeakReference<GalvaRiaMacNavigationGuard>(guard));
            guard._registered = true;
            object_setClass(guard._delegate, guard._guardClass);
            // Re-assigning the delegate makes the web view look at it afresh. The check afterwards
            // confirms both the class swap and that this delegate is still the installed one.
            guard.RefreshDelegate();
            if (object_getClass(guard._delegate) != guard._guardClass || !guard.IsInstalled)
                throw new InvalidOperationException("WKWebView navigation guard could not be installed.");
            return guard;
        }
        catch { guard.Dispose(); throw; }
    }
    /// <summary>
    /// Returns false after revocation, before registration, or once another object has become the
    /// web view's navigation delegate.
    /// </summary>
    internal bool IsInstalled => !_revoked && _registered && Send(_webView, "navigationDelegate") == _delegate;
    private static nint GetGuardClass(nint originalClass)
    {
        // Subclasses are reused per original class. The random suffix keeps each runtime class
        // name unique.
        if (s_classes.TryGetValue(originalClass, out var cached)) return cached;
        var subclass = objc_allocateClassPair(originalClass, "GalvaRiaWKNavigationGuard_" + Guid.NewGuid().ToString("N"), default);
        if (subclass == nint.Zero)
            throw new InvalidOperationException("Could not allocate a WKNavigationDelegate subclass.");
        // In the encodings, v is a void return, @ an object, : the selector and @? a block (the
        // decision handler). If any method fails to be added, the unregistered pair is disposed
        // and nothing is cached.
        if (!AddMethod(subclass, ActionSelector, s_action, "v@:@@@?")
            || !AddMethod(subclass, ResponseSelector, s_response, "v@:@@@?")
            || !AddMethod(subclass, RedirectSelector, s_redirect, "v@:@@")
            || !AddMethod(subclass, ActionDownloadSelector, s_download, "v@:@@@")
            || !AddMethod(subclass, ResponseDownloadSelector, s_download, "v@:@@@"))
        {
            objc_disposeClassPair(subclass);
            throw new InvalidOperationException("Could not register WKNavigationDelegate policy callbacks.");
        }
        objc_registerClassPair(subclass);
        s_classes.Add(originalClass, subclass);
        return subclass;
    }
    private static bool AddMethod<T>(nint subclass, string selector, T callback, string types) where T : Delegate
        => class_addMethod(subclass, sel_registerName(selector), Marshal.GetFunctionPointerForDelegate(callback), types);
    /// <summary>
    /// Does nothing unless this guard's delegate is still current, so it never replaces a delegate
    /// set by other code. Setting nil and then the delegate again forces a fresh assignment.
    /// </summary>
    private void RefreshDelegate()
    {
        if (Send(_webView, "navigationDelegate") != _delegate) return;
        var selector = sel_registerName("setNavigationDelegate:");
        SendVoid(_webView, selector, nint.Zero);
        SendVoid(_webView, selector, _delegate);
    }
    /// <summary>
    /// Returns a guard only when the pointer is registered, the guard is still alive, the callback
    /// came from the guard's own web view and it is still installed. Every other case gives null.
    /// </summary>
    private static GalvaRiaMacNavigationGuard? Find(nint self, nint webView)
    {
        Dispatcher.UIThread.VerifyAccess();
        return s_instances.TryGetValue(self, out var reference) && reference.TryGetTarget(out var guard) && guard._webView == webView && guard.IsInstalled ? guard : null;
    }
    /// <summary>
    /// A main-frame about:blank is judged with the initialize flag when canInitialize allows it.
    /// Otherwise canNavigate must hold and the policy decides, with the last flag marking a
    /// subframe. For example, an about:blank subframe skips the first branch and needs canNavigate.
    /// </summary>
    private bool Allows(string url, bool isMainFrame, bool download = false)
    {
        if (isMainFrame && url == "about:blank" && _canInitialize())
            return _policy.AllowsStrictNavigation(url, false, download, true, false);
        return _canNavigate() && _policy.AllowsStrictNavigation(url, false, download, false, !isMainFrame);
    }
    /// <summary>
    /// Denies when the action has no target frame or does not respond to shouldPerformDownload.
    /// handleSubframe is true only for a subframe under a policy whose ControlsSubframes is set.
    /// </summary>
    private bool AllowsAction(nint action, out bool handleSubframe)
    {
        handleSubframe = false;
        var frame = Send(action, "targetFrame");
        if (frame == nint.Zero || !Responds(action, "shouldPerformDownload")) return false;
        var main = ReadBool(frame, "isMainFrame");
        handleSubframe = !main && _policy.ControlsSubframes;
        return Allows(ReadUrl(Send(action, "request")), main, ReadBool(action, "shouldPerformDownload"));
    }
    /// <summary>
    /// Starts from deny and allows only when a guard matches, the MIME type can be shown and the
    /// checks pass. Exceptions are logged, and Complete(decision, allowed) still runs on every
    /// path.
    /// </summary>
    private static void OnResponse(nint self, nint selector, nint webView, nint navigationResponse, nint decision)
    {
        var allowed = false;
        try
        {
            var guard = Find(self, webView);
            if (guard is not null && ReadBool(navigationResponse, "canShowMIMEType"))
            {
                var response = Send(navigationResponse, "response");
                var url = ReadUrl(response);
                // Apart from the URL check, any response other than about:blank must not be an
                // attachment.
                allowed = guard.Allows(url, ReadBool(navigationResponse, "isForMainFrame")) && (url == "about:blank" || IsDisplayableHttpResponse(response));
            }
        }
        catch (Exception ex) { LogFailure("response", ex); }
        Complete(decision, allowed);
    }
    /// <summary>
    /// Keeps only the Content-Disposition text before the first semicolon. "attachment;
    /// filename=a.pdf" becomes "attachment" and is refused, while "inline" or a missing header
    /// (empty text) counts as displayable. A response without the header accessor, such as a
    /// non-HTTP one, is refused.
    /// </summary>
    private static bool IsDisplayableHttpResponse(nint response)
    {
        if (!Responds(response, "valueForHTTPHeaderField:")) return false;
        var name = SendString(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), "Content-Disposition");
        if (name == nint.Zero) return false;
        var disposition = ReadText(SendArg(response, sel_registerName("valueForHTTPHeaderField:"), name)).AsSpan();
        var semicolon = disposition.IndexOf(';');
        if (semicolon >= 0) disposition = disposition[..semicolon];
        return !disposition.Trim().Equals("attachment".AsSpan(), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// After a server redirect, the web view's current URL is rechecked as a main-frame load and
    /// loading stops if it is refused. A null URL or no matching guard leaves the load running.
    /// </summary>
    private static void OnRedirect(nint self, nint selector, nint webView, nint navigation)
    {
        try
        {
            var guard = Find(self, webView);
            if (guard is null) return;
            var url = ReadAbsoluteUrl(Send(webView, "URL"));
            if (url is not null && !guard.Allows(url, true)) SendVoid(webView, sel_registerName("stopLoading"));
        }
        catch (Exception ex) { LogFailure("redirect", ex); }
    }
    /// <summary>
    /// Every download is cancelled without consulting Find or the policy. cancel: is sent with a
    /// nil completion.
    /// </summary>
    private static void OnDownload(nint self, nint selector, nint webView, nint navigation, nint download)
    {
        try { SendVoid(download, sel_registerName("cancel:"), nint.Zero); }
        catch (Exception ex) { LogFailure("download", ex); }
    }
    /// <summary>
    /// Safe to call repeatedly; only the first call stops the current load. Once revoked,
    /// IsInstalled is false, so all later decisions deny.
    /// </summary>
    internal void RevokeAndStop()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_revoked) return;
        _revoked = true;
        try { if (_webView != nint.Zero) SendVoid(_webView, sel_registerName("stopLoading")); }
        catch (Exception ex) { LogFailure("stop", ex); }
    }
    /// <summary>
    /// Also handles a partly finished Attach, because each step checks its own field. The class is
    /// restored only if it is still the guard class. The finally block releases the delegate and
    /// web view and drops the store claim even if the restore throws, then zeroes the fields so a
    /// second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        try
        {
            RevokeAndStop();
            if (_registered)
            {
                s_instances.Remove(_delegate);
                _registered = false;
                if (object_getClass(_delegate) == _guardClass)
                { object_setClass(_delegate, _originalClass); RefreshDelegate(); }
            }
        }
        finally
        {
            if (_delegate != nint.Zero) objc_release(_delegate);
            _delegate = nint.Zero;
            if (_store != nint.Zero) s_liveStores.Remove(_store);
            _store = nint.Zero;
            if (_webView != nint.Zero) objc_release(_webView);
            _webView = nint.Zero;
        }
    }
    /// <summary>
    /// Logs only the stage and the exception type name. Errors from logging itself are swallowed,
    /// so LogFailure never throws out of a callback's catch block.
    /// </summary>
    private static void LogFailure(string stage, Exception ex)
    {
        try { LogHelper.Quote.LogWarn($"GalvaRiaMacNavigationGuard: stage={stage}, errorType={ex.GetType().Name}"); }
        catch { }
    }
    /// <summary>
    /// These helpers chain messages. A nil receiver makes objc_msgSend return zero, so a missing
    /// URL or text ends up as a null string.
    /// </summary>
    private static string ReadUrl(nint requestOrResponse) => ReadAbsoluteUrl(Send(requestOrResponse, "URL"));
    private static string? ReadAbsoluteUrl(nint url) => ReadText(Send(url, "absoluteString"));
    private static string? ReadText(nint text) => Marshal.PtrToStringUTF8(Send(text, "UTF8String"));
    private static nint Send(nint receiver, string name) => Send(receiver, sel_registerName(name));
    private static bool ReadBool(nint receiver, string name) => SendBool(receiver, sel_registerName(name));
    /// <summary>
    /// Asks respondsToSelector: so optional selectors are checked before they are sent.
    /// </summary>
    private static bool Responds(nint receiver, string name) => SendBoolArg(receiver, sel_registerName("respondsToSelector:"), sel_registerName(name));
}
