/*
 * Declares the Objective-C runtime functions, objc_msgSend and dlsym as P/Invoke entry points for
 * the other partial. objc_msgSend has no fixed signature, so it is declared many times under
 * different C# names. Each overload marshals the arguments and return value the way the specific
 * AppKit method expects.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GalvaRia.Workspace.MiniAssist.Native
{
    /// <summary>
    /// Objective-C 运行时与 AppKit 消息发送的 P/Invoke 声明。
    /// </summary>
    public sealed partial class MacMenuBarStatusItem
    {
        /// <summary>
        /// Returns zero when no class has the name, which lets EnsureTargetClass tell whether it
        /// must register the class.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_getClass")]
        private static extern nint objc_getClass(string name);

        [DllImport(LibObjC, EntryPoint = "sel_registerName")]
        private static extern nint sel_registerName(string name);

        /// <summary>
        /// Creates an unregistered subclass. Methods are added with class_addMethod before
        /// objc_registerClassPair makes it usable.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_allocateClassPair")]
        private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

        [DllImport(LibObjC, EntryPoint = "objc_registerClassPair")]
        private static extern void objc_registerClassPair(nint cls);

        /// <summary>
        /// The runtime returns a one-byte BOOL, hence the single-byte marshalling of the result.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "class_addMethod")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool class_addMethod(nint cls, nint name, nint imp, string types);

        /// <summary>
        /// Pointer-only overloads for object and selector arguments. The four-argument form serves
        /// addObserver:selector:name:object:.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1, nint arg2);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1, nint arg2, nint arg3, nint arg4);

        /// <summary>
        /// For methods returning a rectangle by value, such as frame and visibleFrame.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern NSRect objc_msgSend_rect(nint receiver, nint selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern NSRect objc_msgSend_rect_arg(nint receiver, nint selector, NSRect arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_rect_arg(nint receiver, nint selector, NSRect arg1);

        /// <summary>
        /// Reads a size by value, as used for the width of an attributed string.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern NSSize objc_msgSend_size_ret(nint receiver, nint selector);

        /// <summary>
        /// Two object arguments followed by a by-value range, matching addAttribute:value:range:.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_attr_range(nint receiver, nint selector, nint arg1, nint arg2, NSRange arg3);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_point_arg(nint receiver, nint selector, NSPoint arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_size_arg(nint receiver, nint selector, NSSize arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_size_object(nint receiver, nint selector, NSSize arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_rect_double_double(nint receiver, nint selector, NSRect arg1, double arg2, double arg3);

        /// <summary>
        /// Sends a single integer argument, for enum and bitmask setters such as setLineBreakMode:
        /// and setCollectionBehavior:.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_nint(nint receiver, nint selector, nint arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_ret_nint(nint receiver, nint selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_ret_nint(nint receiver, nint selector, nint arg1);

        /// <summary>
        /// Despite the name, this returns an object pointer; it is used for factories and setters
        /// that take one double.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_double(nint receiver, nint selector, double arg1);

        /// <summary>
        /// For setters with one double argument and no result, such as setLength:.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_double(nint receiver, nint selector, double arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_double_double(nint receiver, nint selector, double arg1, double arg2);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_object_double(nint receiver, nint selector, nint arg1, double arg2);

        /// <summary>
        /// For methods returning a double, such as a font's ascender and descender.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern double objc_msgSend_ret_double(nint receiver, nint selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend_ret_bool(nint receiver, nint selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend_ret_bool_arg(nint receiver, nint selector, nint arg1);

        /// <summary>
        /// Passes a C# bool as a single byte to match an Objective-C BOOL parameter.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_bool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool arg1);

        /// <summary>
        /// Four double components, matching colorWithSRGBRed:green:blue:alpha:.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_color(
            nint receiver,
            nint selector,
            double red,
            double green,
            double blue,
            double alpha);

        /// <summary>
        /// The string is marshalled as a temporary UTF-8 buffer for the call. stringWithUTF8String:
        /// copies the bytes into the new NSString.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_utf8(
            nint receiver,
            nint selector,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1);

        /// <summary>
        /// Looks up exported data symbols by name; TryGet…Key methods use it to read the AppKit
        /// attribute-name constants.
        /// </summary>
        [DllImport(LibSystem, EntryPoint = "dlsym")]
        private static extern nint dlsym(nint handle, string symbol);
    }
}
