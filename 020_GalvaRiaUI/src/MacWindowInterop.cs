using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// The few NSWindow calls the GalvaRia windows need on macOS, sent through the Objective-C runtime;
/// every method does nothing on other systems or when the native window is not available yet.
/// </summary>
internal static class MacWindowInterop
{
    private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

    /// <summary>NSWindowAbove: the child is ordered above its parent.</summary>
    private const long NSWindowAbove = 1;

    [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
    private static extern IntPtr GetSelector(string name);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendIntPtr(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendWindowOrdered(IntPtr receiver, IntPtr selector, IntPtr window, long ordered);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendBool(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool value);

    public static void AddChildWindow(Window parent, Window child, bool keepAboveSiblingWindows)
    {
        if (!OperatingSystem.IsMacOS() || ReferenceEquals(parent, child))
        {
            return;
        }

        var parentWindow = GetNSWindow(parent);
        var childWindow = GetNSWindow(child);
        if (parentWindow == IntPtr.Zero || childWindow == IntPtr.Zero)
        {
            return;
        }

        SendWindowOrdered(parentWindow, GetSelector("addChildWindow:ordered:"), childWindow, NSWindowAbove);
        if (keepAboveSiblingWindows)
        {
            SendIntPtr(childWindow, GetSelector("orderFrontRegardless"));
        }
    }

    public static void SetHidesOnDeactivate(Window window, bool value)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        var nsWindow = GetNSWindow(window);
        if (nsWindow != IntPtr.Zero)
        {
            SendBool(nsWindow, GetSelector("setHidesOnDeactivate:"), value);
        }
    }

    /// <summary>
    /// The platform handle is either the NSWindow itself or its content NSView.
    /// </summary>
    /// <summary>
    /// Makes a popup's host window a child of the owner window, so it keeps the owner's window
    /// level and moves with it.
    /// </summary>
    public static void AddChildWindow(Window parent, TopLevel child)
    {
        if (!OperatingSystem.IsMacOS() || ReferenceEquals(parent, child))
        {
            return;
        }

        var parentWindow = GetNSWindow(parent);
        var childWindow = GetNSWindow(child);
        if (parentWindow != IntPtr.Zero && childWindow != IntPtr.Zero)
        {
            SendWindowOrdered(parentWindow, GetSelector("addChildWindow:ordered:"), childWindow, NSWindowAbove);
        }
    }

    private static IntPtr GetNSWindow(TopLevel topLevel)
    {
        var handle = topLevel.TryGetPlatformHandle();
        if (handle is null || handle.Handle == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        return string.Equals(handle.HandleDescriptor, "NSWindow", StringComparison.Ordinal)
            ? handle.Handle
            : SendIntPtr(handle.Handle, GetSelector("window"));
    }

    private static IntPtr GetNSWindow(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle is null || handle.Handle == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        return string.Equals(handle.HandleDescriptor, "NSWindow", StringComparison.Ordinal)
            ? handle.Handle
            : SendIntPtr(handle.Handle, GetSelector("window"));
    }
}
