using System;
using System.Runtime.InteropServices;
using GalvaRia.UI;

namespace GalvaRia.Product.Login;

public sealed partial class AiLoginWindow : GalvaRiaWindow
{
    private const string MacObjCLibrary = "/usr/lib/libobjc.A.dylib";

    [DllImport(MacObjCLibrary, EntryPoint = "sel_registerName")]
    private static extern IntPtr MacGetSelector(string name);

    [DllImport(MacObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr MacSendIntPtr(IntPtr receiver, IntPtr selector);

    [DllImport(MacObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void MacSendBool(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool value);

    /// <summary>
    /// Turns the NSWindow's own shadow on or off on macOS; does nothing on other systems or before
    /// the native window exists. The platform handle is either the NSWindow or its content NSView.
    /// </summary>
    private void SetMacNativeWindowShadow(bool hasShadow)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        var handle = TryGetPlatformHandle();
        if (handle is null || handle.Handle == IntPtr.Zero)
        {
            return;
        }

        IntPtr nsWindow = string.Equals(handle.HandleDescriptor, "NSWindow", StringComparison.Ordinal)
            ? handle.Handle
            : MacSendIntPtr(handle.Handle, MacGetSelector("window"));
        if (nsWindow != IntPtr.Zero)
        {
            MacSendBool(nsWindow, MacGetSelector("setHasShadow:"), hasShadow);
        }
    }
}
