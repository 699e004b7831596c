using System.Runtime.InteropServices;
using Avalonia.Platform;
using Avalonia.Threading;
using GalvaRia.Logging;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Objective-C runtime calls shared by the SuperCode WKWebView hooks. A hook turns the web view's
/// existing delegate object into an instance of a runtime subclass that adds one callback, and
/// turns it back on Dispose while that subclass is still in place. All calls run on the UI thread.
/// </summary>
internal static class SuperCodeMacObjC
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjC, EntryPoint = "objc_getClass")] internal static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] internal static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "object_getClass")] internal static extern nint object_getClass(nint obj);
    [DllImport(ObjC, EntryPoint = "object_setClass")] internal static extern nint object_setClass(nint obj, nint cls);
    [DllImport(ObjC, EntryPoint = "objc_allocateClassPair")] private static extern nint objc_allocateClassPair(nint superclass, string name, nuint bytes);
    [DllImport(ObjC, EntryPoint = "objc_disposeClassPair")] private static extern void objc_disposeClassPair(nint cls);
    [DllImport(ObjC, EntryPoint = "objc_registerClassPair")] private static extern void objc_registerClassPair(nint cls);
    [DllImport(ObjC, EntryPoint = "class_addMethod")][return: MarshalAs(UnmanagedType.I1)] private static extern bool class_addMethod(nint cls, nint selector, nint implementation, string types);
    [DllImport(ObjC, EntryPoint = "class_getInstanceMethod")] private static extern nint class_getInstanceMethod(nint cls, nint selector);
    [DllImport(ObjC, EntryPoint = "method_getImplementation")] private static extern nint method_getImplementation(nint method);
    [DllImport(ObjC, EntryPoint = "objc_retain")] internal static extern nint objc_retain(nint obj);
    [DllImport(ObjC, EntryPoint = "objc_release")] internal static extern void objc_release(nint obj);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendPtr(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendPtr(nint receiver, nint selector, nint argument);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] internal static extern long SendLong(nint receiver, nint selector);

    internal static nint Send(nint receiver, string selector) => SendPtr(receiver, sel_registerName(selector));
    internal static void Send(nint receiver, string selector, nint argument) => SendPtr(receiver, sel_registerName(selector), argument);

    /// <summary>The UTF-8 text of an NSString, or null for nil.</summary>
    internal static string? Text(nint value) =>
        value == nint.Zero ? null : Marshal.PtrToStringUTF8(Send(value, "UTF8String"));

    /// <summary>The IMP the class answers for a selector, or zero when it has none.</summary>
    internal static nint Implementation(nint cls, string selector)
    {
        var method = class_getInstanceMethod(cls, sel_registerName(selector));
        return method == nint.Zero ? nint.Zero : method_getImplementation(method);
    }

    /// <summary>Registers a subclass of baseClass that adds one method; null when the runtime refuses.</summary>
    internal static nint Subclass(nint baseClass, string prefix, string selector, Delegate callback, string types)
    {
        var subclass = objc_allocateClassPair(baseClass, prefix + Guid.NewGuid().ToString("N"), 0);
        if (subclass == nint.Zero) return nint.Zero;
        if (!class_addMethod(subclass, sel_registerName(selector), Marshal.GetFunctionPointerForDelegate(callback), types))
        {
            objc_disposeClassPair(subclass);
            return nint.Zero;
        }
        objc_registerClassPair(subclass);
        return subclass;
    }

    /// <summary>Retains the WKWebView behind an Avalonia handle; zero off macOS or for another handle.</summary>
    internal static nint RetainWebView(IPlatformHandle? handle) =>
        OperatingSystem.IsMacOS() && handle is IAppleWKWebViewPlatformHandle wk && wk.WKWebView != nint.Zero
            ? wk.GetWKWebViewRetained()
            : nint.Zero;
}

/// <summary>
/// Reports the end of the web content process of one WKWebView (a crash or a kill by the
/// system), which never reaches Avalonia's navigation events.
/// </summary>
internal sealed class SuperCodeMacWebViewFailures : IDisposable
{
    private const string TerminateSelector = "webViewWebContentProcessDidTerminate:";
    private static readonly TerminateCallback s_terminate = OnTerminate;
    private static readonly Dictionary<nint, nint> s_classes = [];
    private static readonly Dictionary<nint, (nint Original, Action Failed)> s_hooks = [];
    private nint _webView;
    private nint _delegate;
    private nint _subclass;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TerminateCallback(nint self, nint selector, nint webView);

    private SuperCodeMacWebViewFailures() { }

    /// <summary>Null off macOS, without a navigation delegate, or when the hook cannot be added.</summary>
    internal static SuperCodeMacWebViewFailures? Attach(IPlatformHandle? handle, Action failed)
    {
        Dispatcher.UIThread.VerifyAccess();
        var webView = SuperCodeMacObjC.RetainWebView(handle);
        if (webView == nint.Zero) return null;
        var hook = new SuperCodeMacWebViewFailures { _webView = webView };
        try
        {
            var navigation = SuperCodeMacObjC.Send(webView, "navigationDelegate");
            if (navigation == nint.Zero || s_hooks.ContainsKey(navigation)) { hook.Dispose(); return null; }
            var originalClass = SuperCodeMacObjC.object_getClass(navigation);
            if (!s_classes.TryGetValue(originalClass, out var subclass))
            {
                subclass = SuperCodeMacObjC.Subclass(originalClass, "SuperCodeWKProcessWatch_", TerminateSelector, s_terminate, "v@:@");
                if (subclass == nint.Zero) { hook.Dispose(); return null; }
                s_classes.Add(originalClass, subclass);
            }
            hook._delegate = SuperCodeMacObjC.objc_retain(navigation);
            hook._subclass = subclass;
            s_hooks.Add(hook._delegate, (SuperCodeMacObjC.Implementation(originalClass, TerminateSelector), failed));
            SuperCodeMacObjC.object_setClass(hook._delegate, subclass);
            // Assigning the delegate again makes WebKit look up its optional callbacks anew.
            SuperCodeMacObjC.Send(webView, "setNavigationDelegate:", nint.Zero);
            SuperCodeMacObjC.Send(webView, "setNavigationDelegate:", hook._delegate);
            return hook;
        }
        catch { hook.Dispose(); throw; }
    }

    private static void OnTerminate(nint self, nint selector, nint webView)
    {
        try
        {
            if (!s_hooks.TryGetValue(self, out var hook)) return;
            // The delegate's own handling runs first when its class had one.
            if (hook.Original != nint.Zero)
                Marshal.GetDelegateForFunctionPointer<TerminateCallback>(hook.Original)(self, selector, webView);
            hook.Failed();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[SuperCode] WebView process termination callback failed: " + ex.GetType().Name);
        }
    }

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_delegate != nint.Zero)
        {
            s_hooks.Remove(_delegate);
            if (SuperCodeMacObjC.object_getClass(_delegate) == _subclass)
                SuperCodeMacObjC.object_setClass(_delegate, Superclass(_subclass));
            SuperCodeMacObjC.objc_release(_delegate);
            _delegate = nint.Zero;
        }
        if (_webView != nint.Zero)
        {
            SuperCodeMacObjC.objc_release(_webView);
            _webView = nint.Zero;
        }
    }

    private static nint Superclass(nint subclass) => s_classes.First(pair => pair.Value == subclass).Key;
}

/// <summary>
/// Answers the camera and microphone requests of one WKWebView: pages of the SuperCode origin are
/// granted, every other origin is denied.
/// </summary>
internal sealed class SuperCodeMacMediaPermissions : IDisposable
{
    private const string MediaSelector = "webView:requestMediaCapturePermissionForOrigin:initiatedByFrame:type:decisionHandler:";
    private const long DecisionGrant = 1, DecisionDeny = 2;
    private static readonly MediaCallback s_media = OnMedia;
    private static readonly Dictionary<nint, nint> s_classes = [];
    private static readonly Dictionary<nint, Uri> s_hooks = [];
    private nint _webView;
    private nint _delegate;
    private nint _baseClass;
    private bool _ownsDelegate;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void MediaCallback(nint self, nint selector, nint webView, nint origin, nint frame, long type, nint decisionHandler);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DecisionBlockInvoke(nint block, long decision);

    private SuperCodeMacMediaPermissions() { }

    /// <summary>
    /// Hooks the web view's UI delegate, or installs one when it has none. Null off macOS or when
    /// the hook cannot be added.
    /// </summary>
    internal static SuperCodeMacMediaPermissions? Attach(IPlatformHandle? handle, Uri url)
    {
        Dispatcher.UIThread.VerifyAccess();
        var webView = SuperCodeMacObjC.RetainWebView(handle);
        if (webView == nint.Zero) return null;
        var hook = new SuperCodeMacMediaPermissions { _webView = webView };
        try
        {
            var ui = SuperCodeMacObjC.Send(webView, "UIDelegate");
            if (ui != nint.Zero && s_hooks.ContainsKey(ui)) { hook.Dispose(); return null; }
            var baseClass = ui == nint.Zero ? SuperCodeMacObjC.objc_getClass("NSObject") : SuperCodeMacObjC.object_getClass(ui);
            if (!s_classes.TryGetValue(baseClass, out var subclass))
            {
                subclass = SuperCodeMacObjC.Subclass(baseClass, "SuperCodeWKMediaPermissions_", MediaSelector, s_media, "v@:@@@q@?");
                if (subclass == nint.Zero) { hook.Dispose(); return null; }
                s_classes.Add(baseClass, subclass);
            }
            hook._baseClass = baseClass;
            if (ui == nint.Zero)
            {
                // WebKit keeps its UI delegate weakly, so the hook owns the one it creates.
                hook._delegate = SuperCodeMacObjC.Send(subclass, "new");
                hook._ownsDelegate = true;
            }
            else
            {
                hook._delegate = SuperCodeMacObjC.objc_retain(ui);
                SuperCodeMacObjC.object_setClass(hook._delegate, subclass);
            }
            s_hooks.Add(hook._delegate, url);
            SuperCodeMacObjC.Send(webView, "setUIDelegate:", nint.Zero);
            SuperCodeMacObjC.Send(webView, "setUIDelegate:", hook._delegate);
            return hook;
        }
        catch { hook.Dispose(); throw; }
    }

    private static void OnMedia(nint self, nint selector, nint webView, nint origin, nint frame, long type, nint decisionHandler)
    {
        long decision = DecisionDeny;
        try
        {
            if (s_hooks.TryGetValue(self, out var url) && origin != nint.Zero
                && SuperCodeMacObjC.Text(SuperCodeMacObjC.Send(origin, "protocol")) == url.Scheme
                && string.Equals(SuperCodeMacObjC.Text(SuperCodeMacObjC.Send(origin, "host")), url.Host, StringComparison.OrdinalIgnoreCase)
                && SuperCodeMacObjC.SendLong(origin, SuperCodeMacObjC.sel_registerName("port")) == (url.IsDefaultPort ? 0 : url.Port))
                decision = DecisionGrant;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[SuperCode] WebView media permission check failed: " + ex.GetType().Name);
        }
        // The handler is answered on every path, denying unless the origin matched.
        if (decisionHandler == nint.Zero) return;
        var invoke = Marshal.ReadIntPtr(decisionHandler, IntPtr.Size + sizeof(int) * 2);
        Marshal.GetDelegateForFunctionPointer<DecisionBlockInvoke>(invoke)(decisionHandler, decision);
    }

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_delegate != nint.Zero)
        {
            s_hooks.Remove(_delegate);
            if (_ownsDelegate)
            {
                if (SuperCodeMacObjC.Send(_webView, "UIDelegate") == _delegate)
                    SuperCodeMacObjC.Send(_webView, "setUIDelegate:", nint.Zero);
            }
            else if (s_classes.TryGetValue(_baseClass, out var subclass)
                     && SuperCodeMacObjC.object_getClass(_delegate) == subclass)
            {
                SuperCodeMacObjC.object_setClass(_delegate, _baseClass);
            }
            SuperCodeMacObjC.objc_release(_delegate);
            _delegate = nint.Zero;
        }
        if (_webView != nint.Zero)
        {
            SuperCodeMacObjC.objc_release(_webView);
            _webView = nint.Zero;
        }
    }
}
