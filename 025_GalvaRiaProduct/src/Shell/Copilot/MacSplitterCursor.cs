/*
 * macOS-only helper that sets the system left-right resize cursor, and restores the arrow cursor,
 * through direct calls into the Objective-C runtime. The class and selectors are looked up once,
 * when the static fields initialise. objc_msgSend is bound twice, once returning a handle and once
 * returning nothing.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalvaRia.Product.Shell.Copilot;

[SupportedOSPlatform("macos")]
internal static class MacSplitterCursor
{
    private const string LibObjC = "libobjc.A.dylib";

    [DllImport(LibObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(LibObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void(nint receiver, nint selector);

    private static readonly nint CursorClass = objc_getClass("NSCursor");
    private static readonly nint Resize = objc_msgSend(CursorClass, sel_registerName("resizeLeftRightCursor"));
    private static readonly nint CurrentSelector = sel_registerName("currentCursor");
    private static readonly nint SetSelector = sel_registerName("set");

    internal static void ShowResize()
    {
        objc_msgSend_void(Resize, SetSelector);
    }

    internal static void ResetIfResize()
    {
        // The arrow is restored only when the current cursor is the resize cursor, so other
        // cursors set meanwhile are left alone. A zero handle means the lookup failed, and the
        // reset is skipped.
        if (Resize != nint.Zero && objc_msgSend(CursorClass, CurrentSelector) == Resize)
        {
            var arrow = objc_msgSend(CursorClass, sel_registerName("arrowCursor"));
            objc_msgSend_void(arrow, SetSelector);
        }
    }
}
