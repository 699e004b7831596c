using System.Runtime.InteropServices;
using Avalonia.Platform;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Adds a script that runs at document start, before any page script, to the native web view.
/// Only macOS WKWebView supports this here (through WKUserScript); elsewhere the call returns
/// false and callers fall back to injecting after navigation.
/// </summary>
internal static class GalvaRiaWebBridgeNativeInjector
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>WKUserScriptInjectionTimeAtDocumentStart.</summary>
    private const long InjectionTimeAtDocumentStart = 0;

    [DllImport(ObjC)] private static extern nint objc_getClass(string name);
    [DllImport(ObjC)] private static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendPointer(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendUtf8(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SendArg(nint receiver, nint selector, nint argument);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendInitUserScript(nint receiver, nint selector, nint source, long injectionTime, [MarshalAs(UnmanagedType.I1)] bool forMainFrameOnly);

    /// <summary>
    /// True when the script was added to the view's user content controller; it then runs on every
    /// later document of that view.
    /// </summary>
    internal static bool TryInjectDocumentStartScript(IPlatformHandle? handle, string? script, string name, bool forMainFrameOnly)
    {
        if (string.IsNullOrWhiteSpace(script)
            || !OperatingSystem.IsMacOS()
            || handle is not IAppleWKWebViewPlatformHandle apple
            || apple.WKWebView == IntPtr.Zero)
        {
            return false;
        }

        var controller = Send(Send(apple.WKWebView, "configuration"), "userContentController");
        if (controller == IntPtr.Zero)
        {
            return false;
        }

        // stringWithUTF8String returns an autoreleased string; the user script copies it.
        var source = SendUtf8(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), script);
        var userScript = SendInitUserScript(
            Send(objc_getClass("WKUserScript"), "alloc"),
            sel_registerName("initWithSource:injectionTime:forMainFrameOnly:"),
            source,
            InjectionTimeAtDocumentStart,
            forMainFrameOnly);
        if (userScript == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            SendArg(controller, sel_registerName("addUserScript:"), userScript);
            LogHelper.Quote.LogDebug($"GalvaRiaWebBridgeNativeInjector: document-start script added, name={name}, mainFrameOnly={forMainFrameOnly}");
            return true;
        }
        finally
        {
            // The controller retains the script it keeps.
            Send(userScript, "release");
        }
    }

    private static nint Send(nint receiver, string selector) =>
        receiver == IntPtr.Zero ? IntPtr.Zero : SendPointer(receiver, sel_registerName(selector));
}

/// <summary>
/// Turns on the Safari Web Inspector for a macOS WKWebView (WKWebView.inspectable, macOS 13.3 and
/// later). Other platforms and older systems are left unchanged.
/// </summary>
internal static class GalvaRiaWebDeveloperToolsInterop
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC)] private static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool Responds(nint receiver, nint selector, nint argument);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SendBool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool value);

    internal static bool TryEnableMacDeveloperInspector(IPlatformHandle? handle)
    {
        if (!OperatingSystem.IsMacOS()
            || handle is not IAppleWKWebViewPlatformHandle apple
            || apple.WKWebView == IntPtr.Zero)
        {
            return false;
        }

        var setter = sel_registerName("setInspectable:");
        // Older WebKit has no inspectable property; sending an unknown selector would raise.
        if (!Responds(apple.WKWebView, sel_registerName("respondsToSelector:"), setter))
        {
            return false;
        }

        SendBool(apple.WKWebView, setter, true);
        return true;
    }
}
