/*
 * Wraps Avalonia's NativeWebView for the composite control. Members that may or may not exist are
 * reached by reflection, so a missing property, method or event gives false, empty or no action
 * instead of failing to compile. On macOS, Objective-C messages go straight to the underlying
 * WKWebView to hide it, redraw it or restack it among sibling views. GalvaRiaMacWebViewHandlerName
 * replaces the adapter's native script-handler name with one it builds, so the name can be
 * unregistered later. GalvaRiaMacWebViewRelease takes a retained WKWebView pointer and releases it
 * once, on a delayed callback after teardown; both apply only to adapter assembly versions 12.0
 * and 12.1.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Avalonia.Controls.WebView 封装。
/// </summary>
internal static class GalvaRiaNativeWebViewHelper
{
    /// <summary>
    /// Maps each web view to the shim delegate that was actually attached for each caller handler,
    /// so TryUnsubscribeNewWindowRequested can remove that exact delegate. The weak table lets
    /// entries disappear with the web view. Subscribing the same handler twice overwrites the
    /// stored delegate, so only the later shim can be removed through this table.
    /// </summary>
    private static readonly ConditionalWeakTable<NativeWebView, ConcurrentDictionary<Action<object>, Delegate>> _newWindowDelegates = new();

    internal static bool IsSupported => true;

    /// <summary>
    /// Invalidates layout at once and then posts a second pass at Background priority. That pass
    /// runs after pending higher-priority dispatcher work and also pushes native host positions.
    /// </summary>
    internal static void SynchronizeLayoutAfterAdapterCreated(NativeWebView webView)
    {
        webView.InvalidateMeasure();
        webView.InvalidateArrange();

        var dispatcher = Dispatcher.UIThread;
        dispatcher.Post(() => SynchronizeNativeHostPosition(webView), DispatcherPriority.Background);
    }

    internal static void RequestNativeRedraw(NativeWebView webView)
    {
        // Any handle that is not an Apple WKWebView handle, or a zero view pointer, makes this a
        // no-op, so other platforms can call it freely.
        if (webView.TryGetPlatformHandle() is not IAppleWKWebViewPlatformHandle appleHandle
            || appleHandle.WKWebView == nint.Zero)
            return;

        MacRedraw.SetNeedsDisplay(appleHandle.WKWebView);
    }

    internal static void SetNativeViewVisible(NativeWebView webView, bool visible)
    {
        if (webView.TryGetPlatformHandle() is not IAppleWKWebViewPlatformHandle appleHandle
            || appleHandle.WKWebView == nint.Zero)
            return;

        // The native hidden flag is the inverse of visible. A view being shown is also marked for
        // display and layout so it repaints at once.
        MacRedraw.SetHidden(appleHandle.WKWebView, !visible);
        if (visible)
            MacRedraw.SetNeedsDisplay(appleHandle.WKWebView);
    }

    /// <summary>
    /// Off macOS this reports success, so callers treat stacking as satisfied. On macOS it is true
    /// only when both handles are WKWebView handles and the native reorder succeeded or the order
    /// was already correct.
    /// </summary>
    internal static bool TryPlaceAbove(NativeWebView webView, NativeWebView main)
    {
        // This is the AppKit NSWindow.orderFront equivalent for a native
        // subview, not a cross-platform window ordering abstraction.
        if (!OperatingSystem.IsMacOS())
            return true;
        return webView.TryGetPlatformHandle() is IAppleWKWebViewPlatformHandle plugin
            && main.TryGetPlatformHandle() is IAppleWKWebViewPlatformHandle mainHandle
            && MacRedraw.TryPlaceAbove(plugin.WKWebView, mainHandle.WKWebView);
    }

    private static void SynchronizeNativeHostPosition(NativeWebView webView)
    {
        // A view that has been detached by the time the posted work runs has no host to position,
        // so the deferred pass drops it.
        if (!webView.IsAttachedToVisualTree())
            return;

        webView.InvalidateMeasure();
        webView.InvalidateArrange();
        // UpdateLayout runs measure and arrange synchronously, so the host positions pushed below
        // reflect current bounds.
        webView.UpdateLayout();

        // NativeControlHost 的位置同步是在布局渲染阶段触发的；
        // 这里直接驱动子树内宿主同步，避免 macOS 首屏 WKWebView 持续隐藏。
        foreach (var host in webView.GetVisualDescendants().OfType<NativeControlHost>())
            host.TryUpdateNativeControlPosition();
    }

    /// <summary>
    /// When Source is typed Uri, the string is parsed with new Uri, which throws on relative or
    /// malformed text. Otherwise the raw string is assigned. If there is no public Source property,
    /// nothing happens.
    /// </summary>
    internal static void SetSource(NativeWebView webView, string url)
    {
        var property = typeof(NativeWebView).GetProperty("Source", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (property is null)
            return;

        object value = property.PropertyType == typeof(Uri) ? new Uri(url) : url;
        property.SetValue(webView, value);
    }

    internal static bool Navigate(NativeWebView webView, string url)
    {
        // Only a public Navigate overload taking a single Uri matches. False means no such
        // overload exists, while a malformed url still throws from new Uri.
        var method = typeof(NativeWebView).GetMethod("Navigate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new[] { typeof(Uri) }, null);
        if (method is null)
            return false;

        method.Invoke(webView, new object[] { new Uri(url) });
        return true;
    }

    internal static string ReadStringProperty(NativeWebView webView, string propertyName)
    {
        var value = typeof(NativeWebView).GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(webView);
        // A Uri becomes its ToString text and a string passes through. A missing property, null or
        // any other type yields an empty string.
        return value switch
        {
            Uri uri => uri.ToString(),
            string text => text,
            _ => string.Empty
        };
    }

    internal static bool ReadBoolProperty(NativeWebView webView, string propertyName)
    {
        // Gives false both when the property is missing and when its value is not a bool.
        return typeof(NativeWebView).GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(webView) is bool value && value;
    }

    internal static bool Invoke(NativeWebView webView, string methodName)
    {
        // Looked up by name only and invoked with no arguments, so it fits parameterless public
        // methods. False means the name was not found.
        var method = typeof(NativeWebView).GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (method is null)
            return false;

        method.Invoke(webView, null);
        return true;
    }

    internal static bool TrySubscribeNewWindowRequested(NativeWebView webView, Action<object> handler)
    {
        var eventInfo = typeof(NativeWebView).GetEvent("NewWindowRequested", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (eventInfo?.EventHandlerType is null)
            return false;

        var invoke = eventInfo.EventHandlerType.GetMethod("Invoke");
        // The event-args type is taken from the second parameter of the event delegate's Invoke,
        // the usual (sender, args) shape.
        var eventArgsType = invoke?.GetParameters()[1].ParameterType;
        if (eventArgsType is null)
            return false;

        // The handler is the leading parameter so CreateDelegate can close over it, which leaves
        // (sender, args) to match the event delegate exactly. skipVisibility lets the IL bind no
        // matter how visible the args type is.
        var method = new DynamicMethod(
            "GalvaRiaNewWindowRequestedShim",
            typeof(void),
            new[] { typeof(Action<object>), typeof(object), eventArgsType },
            typeof(GalvaRiaNativeWebViewHelper).Module,
            skipVisibility: true);
        var il = method.GetILGenerator();
        // Loads the bound handler (arg 0) and the event args (arg 2), then calls
        // handler.Invoke(args). The sender (arg 1) is dropped.
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_2);
        il.Emit(OpCodes.Callvirt, typeof(Action<object>).GetMethod("Invoke")!);
        il.Emit(OpCodes.Ret);

        // Binding the handler as the closed first argument yields a delegate of the event's own
        // handler type, which AddEventHandler requires.
        var handlerDelegate = method.CreateDelegate(eventInfo.EventHandlerType, handler);
        eventInfo.AddEventHandler(webView, handlerDelegate);
        _newWindowDelegates.GetOrCreateValue(webView)[handler] = handlerDelegate;
        return true;
    }

    internal static bool TryUnsubscribeNewWindowRequested(NativeWebView webView, Action<object> handler)
    {
        // False when this handler was never subscribed for this view through the helper, or was
        // already removed.
        if (!_newWindowDelegates.TryGetValue(webView, out var delegates)
            || !delegates.TryRemove(handler, out var handlerDelegate))
            return false;

        var eventInfo = typeof(NativeWebView).GetEvent("NewWindowRequested", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (eventInfo is null)
            return false;

        eventInfo.RemoveEventHandler(webView, handlerDelegate);
        return true;
    }

    /// <summary>
    /// Tries RequestUri, Uri, Url and Request in that order and returns the first non-blank text.
    /// For example, if RequestUri is null and Uri holds a Uri, that Uri's string is returned. Other
    /// objects go through ToString, and null means nothing usable was found.
    /// </summary>
    internal static string? ReadNewWindowRequestUrl(object? args)
    {
        if (args is null)
            return null;

        var type = args.GetType();
        string? value = null;
        foreach (var propertyName in new[] { "RequestUri", "Uri", "Url", "Request" })
        {
            var candidate = type.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(args);
            value = candidate switch
            {
                Uri uri => uri.ToString(),
                string text => text,
                null => null,
                _ => candidate.ToString()
            };
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    internal static void SetEventArgsHandled(object? args, bool handled)
    {
        if (args is null)
            return;

        // Handled is set only when it is a public, writable instance property. Otherwise the args
        // are left unchanged.
        var property = args.GetType().GetProperty("Handled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (property is not null && property.CanWrite)
            property.SetValue(args, handled);
    }

    /// <summary>
    /// Bindings to the Objective-C runtime. Each objc_msgSend import is declared with the argument
    /// shape of one message, because the runtime entry must be called with a signature matching the
    /// target method.
    /// </summary>
    private static class MacRedraw
    {
        private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern nint SendNoArgs(nint receiver, nint selector);
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern nint SendObject(nint receiver, nint selector, nint value);
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void SetSubviews(nint receiver, nint selector, nint subviews);
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void SendIndex(nint receiver, nint selector, nint index);
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void SendObjectIndex(nint receiver, nint selector, nint value, nint index);
        [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
        private static extern nint sel_registerName(string name);
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_Bool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool value);

        internal static void SetNeedsDisplay(nint view)
        {
            // Sends setNeedsDisplay: and setNeedsLayout: with YES. sel_registerName returns the
            // same selector for the same name, so registering it on each call is harmless.
            var redraw = sel_registerName("setNeedsDisplay:");
            var layout = sel_registerName("setNeedsLayout:");
            objc_msgSend_Bool(view, redraw, true);
            objc_msgSend_Bool(view, layout, true);
        }

        internal static void SetHidden(nint view, bool hidden)
        {
            var selector = sel_registerName("setHidden:");
            objc_msgSend_Bool(view, selector, hidden);
        }

        internal static bool TryPlaceAbove(nint foreground, nint background)
        {
            // A zero pointer, or asking a view to sit above itself, cannot be reordered.
            if (foreground == nint.Zero || background == nint.Zero || foreground == background)
                return false;

            // ancestorSharedWithView: gives the nearest common superview. If that ancestor is one
            // of the two views, one contains the other and there is no sibling pair to swap.
            var ancestor = SendObject(foreground, sel_registerName("ancestorSharedWithView:"), background);
            if (ancestor == nint.Zero || ancestor == foreground || ancestor == background)
                return false;

            // Each view is replaced by its ancestor-side child sitting directly under the common
            // ancestor, so the compared views are siblings in one subviews array.
            foreground = ChildOf(foreground, ancestor);
            background = ChildOf(background, ancestor);
            if (foreground == nint.Zero || background == nint.Zero || foreground == background)
                return false;

            var children = Send(ancestor, "subviews");
            if (children == nint.Zero)
                return false;

            // indexOfObjectIdenticalTo: compares pointers. It returns NSNotFound, which equals
            // nint.MaxValue on 64-bit, when the object is absent.
            var indexOf = sel_registerName("indexOfObjectIdenticalTo:");
            var foregroundIndex = SendObject(children, indexOf, foreground);
            var backgroundIndex = SendObject(children, indexOf, background);
            if (foregroundIndex == nint.MaxValue || backgroundIndex == nint.MaxValue)
                return false;
            // In back-to-front order, a higher index already draws in front, so nothing changes.
            if (foregroundIndex > backgroundIndex)
                return true;

            // AppKit order is back-to-front; final index wins for overlapping siblings.
            var mutable = Send(children, "mutableCopy");
            if (mutable == nint.Zero)
                return false;
            try
            {
                // Example: the subviews are [fg, X, bg], with fg at 0 and bg at 2. Removing index
                // 0 gives [X, bg], and inserting at 2 gives [X, bg, fg]. Because fg's index was
                // lower, the removal shifts bg down one, and the old bg index lands fg directly
                // after it.
                SendIndex(mutable, sel_registerName("removeObjectAtIndex:"), foregroundIndex);
                SendObjectIndex(mutable, sel_registerName("insertObject:atIndex:"), foreground, backgroundIndex);
                // setSubviews: applies the new order to the ancestor in one message.
                SetSubviews(ancestor, sel_registerName("setSubviews:"), mutable);
                Logging.LogHelper.Quote.LogInfo("GalvaRiaBrowserView: restored native plugin stacking above main browser.");
                return true;
            }
            finally
            {
                // mutableCopy returns an owned object, so it is released on every exit path of the
                // reorder.
                Send(mutable, "release");
            }
        }

        /// <summary>
        /// Walks superview links upward. It returns the view whose superview is the ancestor, or
        /// zero if the ancestor is never reached.
        /// </summary>
        private static nint ChildOf(nint view, nint ancestor)
        {
            var superview = Send(view, "superview");
            while (superview != nint.Zero)
            {
                if (superview == ancestor)
                    return view;
                view = superview;
                superview = Send(view, "superview");
            }
            return nint.Zero;
        }

        private static nint Send(nint receiver, string selector)
            => SendNoArgs(receiver, sel_registerName(selector));
    }
}

/// <summary>
/// Avalonia macOS adapter 保留 handler message name 的引用契约。
/// </summary>
internal static class GalvaRiaMacWebViewHandlerName
{
    /// <summary>
    /// Exact type and private member names read by reflection. The adapter must match
    /// AdapterTypeName exactly for any retention to be tried.
    /// </summary>
    internal const string AdapterTypeName = "Avalonia.Controls.Macios.MaciosWebViewAdapter";
    internal const string NameField = "_scriptHandlerMessageName";
    internal const string NativeNameField = "_scriptHandlerMessageNameNative";
    internal const string ConfigurationField = "_config";
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;
    private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// One record per adapter. It lets TryRetain run its work once per adapter and gives
    /// TryUnregister what it needs; weak keys let the record go with the adapter.
    /// </summary>
    private static readonly ConditionalWeakTable<object, HandlerName> Names = new();
    /// <summary>
    /// Makes the unsupported warning appear once instead of on every call.
    /// </summary>
    private static bool s_reportedUnsupported;

    [DllImport(ObjCLibrary, EntryPoint = "objc_getClass")] private static extern nint objc_getClass(string name);
    [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")] private static extern nint sel_registerName(string name);
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern nint objc_msgSend(nint receiver, nint selector);
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern nint objc_msgSend_IntPtr(nint receiver, nint selector, nint value);

    internal static bool TryRetain(object adapter)
    {
        // A null adapter or any other type returns false here without the unsupported warning. The
        // version comes from the adapter's own assembly.
        if (adapter?.GetType().FullName != AdapterTypeName)
            return false;
        return TryRetain(adapter, adapter.GetType().Assembly.GetName().Version!);
    }

    internal static bool TryRetain([NotNullWhen(true)] object? adapter, Version? libraryVersion)
    {
        // Only major 12 with minor 0 or 1 proceeds; any other or unknown version warns once and
        // returns false.
        if (libraryVersion is null || libraryVersion.Major != 12 || libraryVersion.Minor is < 0 or > 1)
            return Unsupported();
        // An adapter already handled returns true without touching its fields again.
        if (Names.TryGetValue(adapter, out _))
            return true;

        var type = adapter.GetType();
        var managedField = type.GetField(NameField, Instance);
        var nativeField = type.GetField(NativeNameField, Instance);
        // The native-name field type must have a non-public (nint, bool) instance constructor, and
        // the configuration must have a RemoveScriptMessageHandler taking that type. Any missing
        // piece counts as unsupported.
        var constructor = nativeField?.FieldType.GetConstructor(Instance, new[] { typeof(nint), typeof(bool) });
        var configuration = type.GetField(ConfigurationField, Instance)?.GetValue(adapter);
        var remove = nativeField is null ? null : configuration?.GetType().GetMethod(
            "RemoveScriptMessageHandler", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
            new[] { nativeField.FieldType }, null);
        var name = managedField?.GetValue(adapter) as string;
        if (name is null || nativeField is null || constructor is null || configuration is null || remove is null)
            return Unsupported();

        // CreateString returns an NSString created by alloc/init. Zero means creation failed,
        // which returns false without logging.
        var string_ = CreateString(name);
        if (string_ == nint.Zero)
            return false;
        try
        {
            // Builds a new native-name object from the NSString pointer and true, stores it in the
            // adapter's field, and records it for later removal.
            var retained = constructor.Invoke(new object[] { string_, true });
            nativeField.SetValue(adapter, retained);
            Names.Add(adapter, new HandlerName(configuration, retained, remove));
            return true;
        }
        finally
        {
            // The alloc reference taken by CreateString is released here whether or not the
            // construction and store succeeded.
            objc_msgSend(string_, sel_registerName("release"));
        }
    }

    internal static bool TryUnregister(object? adapter)
    {
        if (adapter is null || !Names.TryGetValue(adapter, out var name))
            return false;
        // Unregister is guarded by its Removed flag, so later calls still return true but invoke
        // the removal only once.
        name.Unregister();
        return true;
    }

    private static bool Unsupported()
    {
        if (!s_reportedUnsupported)
        {
            s_reportedUnsupported = true;
            Logging.LogHelper.Quote.LogWarn("GalvaRiaBrowserView: unsupported handler name retention contract.");
        }
        return false;
    }

    private static nint CreateString(string value)
    {
        // The UTF-8 copy exists only for initWithUTF8String: and is freed after that call returns
        // or throws.
        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return objc_msgSend_IntPtr(objc_msgSend(objc_getClass("NSString"), sel_registerName("alloc")), sel_registerName("initWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>
    /// Keeps the configuration, the native name object and the removal method, so the handler can
    /// be removed after setup.
    /// </summary>
    private sealed class HandlerName
    {
        private readonly object _configuration;
        private readonly object _nativeName;
        private readonly MethodInfo _remove;
        internal bool Removed;
        public HandlerName(object configuration, object nativeName, MethodInfo remove)
        {
            _configuration = configuration;
            _nativeName = nativeName;
            _remove = remove;
        }
        internal void Unregister()
        {
            if (Removed)
                return;
            // Removed is set only after the removal returns, so if it throws, a later Unregister
            // tries again.
            _remove.Invoke(_configuration, new[] { _nativeName });
            Removed = true;
        }
    }
}

/// <summary>
/// macOS 原生 WKWebView 释放协调：保持引用到 detach 之后释放。
/// </summary>
internal sealed class GalvaRiaMacWebViewRelease
{
    internal const long AdapterLeakedReferences = 3;
    private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// Holds the retained pointer until ReleaseAfterTeardown takes it; zero afterwards marks the
    /// release as already scheduled.
    /// </summary>
    private nint _webView;
    private Task _completion = Task.CompletedTask;

    internal GalvaRiaMacWebViewRelease(nint retained)
    {
        _webView = retained;
    }

    internal static GalvaRiaMacWebViewRelease? Track(IPlatformHandle? handle)
    {
        // Tracking starts only for the exact adapter type at assembly 12.0 or 12.1 with a nonzero
        // WKWebView. Anything else returns null and nothing is released later.
        if (handle is not IAppleWKWebViewPlatformHandle appleHandle
            || appleHandle.WKWebView == nint.Zero
            || handle.GetType().FullName != GalvaRiaMacWebViewHandlerName.AdapterTypeName
            || handle.GetType().Assembly.GetName().Version is not { Major: 12, Minor: >= 0 and <= 1 })
        {
            return null;
        }
        // GetWKWebViewRetained 会用 handle 保活 NativeWebView；不要保存 handle。
        return new(appleHandle.GetWKWebViewRetained());
    }

    internal Task ReleaseAfterTeardown(
        Action<nint>? settle = null,
        Action<Action>? schedule = null,
        Action<bool>? onCompleted = null)
    {
        // Calls after the first return the first call's task without scheduling anything again.
        if (_webView == nint.Zero)
            return _completion;

        var webView = _webView;
        _webView = nint.Zero;
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the timer
        // callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = completion.Task;
        // By default the release uses Settle and runs once after one second on a DispatcherTimer.
        // Both can be replaced, for example to run synchronously.
        settle ??= pointer => Settle(pointer);
        schedule ??= action => Avalonia.Threading.DispatcherTimer.RunOnce(action, TimeSpan.FromSeconds(1));
        schedule(() =>
        {
            var released = false;
            try
            {
                settle(webView);
                released = true;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.Quote.LogWarn("GalvaRiaBrowserView: native reference release failed: " + ex.GetType().Name);
            }
            finally
            {
                // onCompleted receives whether settle returned without throwing. The nested
                // finally completes the task even if onCompleted throws.
                try { onCompleted?.Invoke(released); } finally { completion.TrySetResult(); }
            }
        });
        return _completion;
    }

    /// <summary>
    /// Releases four times when the view has no superview and its retain count is exactly 4, and
    /// once in every other case; it returns the number of releases. Examples: detached at 4 gives 4
    /// releases, attached at 4 gives 1, and detached at 5 gives 1. All three native operations can
    /// be injected.
    /// </summary>
    internal static long Settle(nint webView, Func<nint, long>? retainCount = null,
        Func<nint, bool>? isDetached = null, Action<nint>? release = null)
    {
        retainCount ??= pointer => (long)Send(pointer, "retainCount");
        isDetached ??= pointer => Send(pointer, "superview") == nint.Zero;
        release ??= pointer => Send(pointer, "release");
        var count = retainCount(webView);
        var releases = isDetached(webView) && count == 4 ? 4 : 1;
        for (var i = 0; i < releases; i++)
            release(webView);
        return releases;
    }

    private static nint Send(nint receiver, string selector)
        => objc_msgSend(receiver, sel_registerName(selector));

    [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);
}
