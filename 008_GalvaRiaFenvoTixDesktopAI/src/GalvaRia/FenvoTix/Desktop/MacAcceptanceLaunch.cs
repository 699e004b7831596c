/*
 * Finishes NSApplication launching through the Objective-C runtime, then installs no-op handlers
 * for the open-application and reopen Apple Events, so those events are acknowledged without
 * Cocoa's default handling. If either install fails, InvalidOperationException is thrown.
 */
using System;
using System.Runtime.InteropServices;

namespace GalvaRia.FenvoTix.Desktop;

/// <summary>
/// Installs the standard open-application and reopen Apple Events for an accessory window
/// before Cocoa can call its default handlers.
/// </summary>
internal static class MacAcceptanceLaunch
{
    private const uint CoreEventClass = 0x61657674; // 'aevt'
    private const uint OpenApplication = 0x6f617070; // 'oapp'
    private const uint ReopenApplication = 0x72617070; // 'rapp'
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Returns 0 (noErr) without touching the event. The static field keeps the delegate reachable
    /// while native code holds its function pointer.
    /// </summary>
    private static readonly EventHandler Acknowledge = static (_, __, ___) => 0;

    internal static void KeepLaunchInBackground()
    {
        IntPtr application = objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
        // finishLaunching runs before the installs, so the handlers installed next replace any
        // that Cocoa registered for these two event IDs.
        SendVoid(application, sel_registerName("finishLaunching"));
        // The last argument, 0, puts the handlers in the application dispatch table rather than
        // the system one.
        if (AEInstallEventHandler(CoreEventClass, OpenApplication, Acknowledge, 0, 0) != 0 ||
            AEInstallEventHandler(CoreEventClass, ReopenApplication, Acknowledge, 0, 0) != 0)
        {
            throw new InvalidOperationException("无法在后台处理 macOS 打开应用事件。");
        }
    }

    [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
    private static extern short AEInstallEventHandler(
        uint eventClass,
        uint eventId,
        EventHandler handler,
        IntPtr context,
        byte systemHandler);

    [DllImport(ObjC, EntryPoint = "objc_getClass", CharSet = CharSet.Ansi)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName", CharSet = CharSet.Ansi)]
    private static extern IntPtr sel_registerName(string name);

    /// <summary>
    /// objc_msgSend is bound twice, once returning IntPtr and once returning void, to match the
    /// selector being sent.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate short EventHandler(IntPtr request, IntPtr reply, IntPtr context);
}
