/*
 * Takes PNG snapshots of the WKWebView hosted under an Avalonia control by calling the Objective-C
 * runtime directly, and validates, copies or saves QR-code PNGs sent in JSON requests; a separate
 * class maps theme ids. CaptureAsync and CaptureViewportAsync retain the native view and call
 * Start. Start parks a TaskCompletionSource in Pending under a fresh id, and ScheduleSnapshot
 * passes that id inside a block literal to WebKit. Completed later looks the id up, encodes the
 * image and finishes the task. Pending and s_next are shared by every capture, so concurrent
 * snapshots are told apart only by their ids.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using GalvaRia.Ai.Runtime;
using GalvaRia.CompositeControl;
using Control = Avalonia.Controls.Control;
using Rect = Avalonia.Rect;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh {
using Window = Avalonia.Controls.Window;

internal static partial class HostControlSharePreview {
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string SystemLibrary = "/usr/lib/libSystem.B.dylib";
    /// <summary>
    /// Upper bound on encoded snapshot size, 3 MiB (3,145,728 bytes); EncodePng returns null above
    /// it.
    /// </summary>
    private const int MaxCaptureBytes = 3 * 1024 * 1024;
    /// <summary>
    /// Upper bound on an accepted QR PNG in bytes; IsQrPng rejects larger input before any header
    /// check.
    /// </summary>
    private const int MaxQrBytes = 180_000;
    private static long s_next;
    /// <summary>
    /// Captures waiting for the native callback, keyed by id; an entry exists only while Start is
    /// awaiting it.
    /// </summary>
    private static readonly ConcurrentDictionary<long, TaskCompletionSource<byte[]?>> Pending = new();
    /// <summary>
    /// The handle -2 is the default dlsym search handle on macOS, so the block class is found
    /// without opening a library.
    /// </summary>
    private static readonly Lazy<nint> StackBlock = new(() => dlsym(new(-2), "_NSConcreteStackBlock"));
    /// <summary>
    /// Block descriptor with a zero reserved word and the full literal size, so _Block_copy also
    /// copies the trailing Id field; it is allocated once and never freed.
    /// </summary>
    private static readonly Lazy<nint> Descriptor = new(() => {
		nint d = Marshal.AllocHGlobal(2 * nint.Size);
		Marshal.WriteIntPtr(d, nint.Zero);
		Marshal.WriteIntPtr(d, nint.Size, new(Marshal.SizeOf<SnapshotBlock>()));
		return d;
	});
    /// <summary>
    /// Follows the Blocks ABI header layout (isa, flags, reserved, invoke, descriptor), with Id as
    /// captured data; Flags stays zero, so there are no copy or dispose helpers and Id is copied
    /// bitwise.
    /// </summary>
    private struct SnapshotBlock {
        public nint Isa;
        public int Flags;
        public int Reserved;
		public nint Invoke;
		public nint Descriptor;
        public long Id;
    }
    private readonly record struct NativeRect(double X, double Y, double Width, double Height);
    [DllImport(SystemLibrary, EntryPoint = "dlsym")] private static extern nint dlsym(nint handle, string symbol);
    [DllImport(SystemLibrary, EntryPoint = "_Block_copy")] private static extern nint CopyBlock(nint block);
    [DllImport(SystemLibrary, EntryPoint = "_Block_release")] private static extern void ReleaseBlock(nint block);
    [DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern nint Sel(string name);
    [DllImport(ObjC, EntryPoint = "objc_release")] private static extern void Release(nint value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint obj, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendPointer(nint obj, nint selector, nint value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendDouble(nint obj, nint selector, double value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SetRect(nint obj, nint selector, NativeRect rect);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void TakeSnapshot(nint obj, nint selector, nint config, nint block);
    /// <summary>
    /// Same objc_msgSend entry point with a different native signature per call shape; each
    /// overload must match the argument types of the selector it is used with.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Encode(nint obj, nint selector, nuint type, nint properties);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint String(nint obj, nint selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Data(nint obj, nint selector, nint bytes, nuint length);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern byte SetPasteboard(nint obj, nint selector, nint data, nint type);

    /// <summary>
    /// Returns a data URL for a requested rectangle of the web view, or an error code when the view
    /// is no longer current, hidden or out of bounds.
    /// </summary>
    internal static async Task<HostControlDataResult> CaptureAsync(
        Control control,
        HostControlAuxiliaryRoot root,
        JsonElement request,
        Func<bool> ownsView,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit,
        CancellationToken token) {
        Dispatcher.UIThread.VerifyAccess();
        if (!Current(control, root, ownsView))
            return new(null, HostControlErrorCode.Unavailable);
        var native = FindNativeWebView(control);
        if (native?.TryGetPlatformHandle() is not Avalonia.Platform.IAppleWKWebViewPlatformHandle handle
            || handle.WKWebView == nint.Zero)
            return new(null, HostControlErrorCode.CaptureFailed);

        // Example: with the native view 800 wide, x 100 and width 800 give Right 900, which fails
        // the bounds check below with Unavailable.
        var rect = new Avalonia.Rect(
            request.GetProperty("x").GetInt32(),
            request.GetProperty("y").GetInt32(),
            request.GetProperty("width").GetInt32(),
            request.GetProperty("height").GetInt32());
        if (!native.IsEffectivelyVisible || rect.Right > native.Bounds.Width || rect.Bottom > native.Bounds.Height)
            return new(null, HostControlErrorCode.Unavailable);
        // Retained so the pointer stays valid across the await; the finally releases it on every
        // path after this line.
        nint view = handle.GetWKWebViewRetained();
        if (view == nint.Zero) return new(null, HostControlErrorCode.CaptureFailed);
        try {
            var active = commit(() => new(Start(view, rect, token), null));
            if (active.Error is not null) return active;
            // Payload is the Task<byte[]?> that Start returned inside commit.
            var bytes = await (Task<byte[]?>)active.Payload!;
            token.ThrowIfCancellationRequested();
            // The view may have been replaced or hidden during the await, so ownership, visibility
            // and the very same WKWebView pointer are checked again.
            if (bytes is null || !Current(control, root, ownsView) || !native.IsEffectivelyVisible
                || native.TryGetPlatformHandle() is not Avalonia.Platform.IAppleWKWebViewPlatformHandle current
                || current.WKWebView != view)
                return new(null, HostControlErrorCode.CaptureFailed);
            string dataUrl = $"data:image/png;base64,{Convert.ToBase64String(bytes)}";
            return commit(()
                => new(new { dataUrl }, null));
        }
        finally { Release(view); }
    }
    /// <summary>
    /// Either copies the PNG to the pasteboard when action is "copy", or otherwise asks for a save
    /// location and writes the file there.
    /// </summary>
    internal static async Task<HostControlDataResult> QrAsync(
        Window owner, JsonElement request,
        Func<bool> current,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit,
        CancellationToken token) {
        if (!current()) return new(null, HostControlErrorCode.Unavailable);
        byte[] bytes;
        // Malformed base64 becomes BadRequest rather than an exception.
        try { bytes = Convert.FromBase64String(request.GetProperty("png").GetString()!); }
        catch (FormatException) { return new(null, HostControlErrorCode.BadRequest); }
        if (!IsQrPng(bytes))
            return new(null, HostControlErrorCode.BadRequest);
        if (request.GetProperty("action").GetString() == "copy")
            return commit(() => CopyPng(bytes)
                ? new(new { ok = true }, null)
                : new(null, HostControlErrorCode.CaptureFailed));

        var selected = commit(() => {
            var options = new FilePickerSaveOptions {
                Title = "保存分享二维码",
                SuggestedFileName = "lumi-share-qrcode.png",
                DefaultExtension = "png",
                ShowOverwritePrompt = true };
            return new(owner.StorageProvider.SaveFilePickerAsync(options), null);
        });
        if (selected.Error is not null) return selected;
        // A null file means the picker was dismissed, reported as ok false rather than an error.
        var target = await (Task<IStorageFile?>)selected.Payload!;
        try {
            token.ThrowIfCancellationRequested();
            if (target is null) return new(new { ok = false }, null);
            // A local path and its folder are needed because the file is written beside the target
            // and then moved over it.
            if (!current() || target.TryGetLocalPath() is not { } location
                || Path.GetDirectoryName(location) is not { } folder)
                return new(null, HostControlErrorCode.Unavailable);
            return await Task.Run(async () => {
                // The temporary name sits in the target's folder, so the final move stays on one
                // volume.
                string temporary = Path.Combine(
                    folder, $".galvaria-share-{Guid.NewGuid():N}");
                bool created = false;
                try {
                    // CreateNew fails if the name already exists, and the mode limits the file to
                    // the owner.
                    await using (var output = new FileStream(
                        temporary,
                        new FileStreamOptions {
                            Mode = FileMode.CreateNew, Access = FileAccess.Write,
                            Options = FileOptions.Asynchronous,
                            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })) {
                        created = true;
                        await output.WriteAsync(bytes, token);
                    }
                    // The move runs inside commit, replacing any existing file; after it succeeds
                    // the finally's delete finds nothing to remove.
                    return commit(() => {
                        File.Move(temporary, location, true);
                        return new(new { ok = true }, null);
                    });
                }
                finally { if (created) File.Delete(temporary); }
            }, token);
        }
        finally { target?.Dispose(); }
    }
    internal static bool Current(Control control,
        HostControlAuxiliaryRoot root, Func<bool> ownsView)
        => ownsView() && root.IsLive() && control.IsEffectivelyVisible
            && control is GalvaRiaBrowserView browser
            && Uri.TryCreate(browser.CurrentUrl, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttp
            && uri.Host == root.Ready.Url.Host
            && uri.Port == root.Ready.Url.Port
            && uri.UserInfo.Length == 0;

    /// <summary>
    /// Snapshots the whole visible web view, returning null instead of an error code on any
    /// failure.
    /// </summary>
    internal static async Task<byte[]?> CaptureViewportAsync(
        GalvaRiaBrowserView browser, CancellationToken token) {
        Dispatcher.UIThread.VerifyAccess();
        if (FindNativeWebView(browser) is not { IsEffectivelyVisible: true } native
            || native.Bounds.Width <= 0 || native.Bounds.Height <= 0
            || native.TryGetPlatformHandle() is not Avalonia.Platform.IAppleWKWebViewPlatformHandle handle)
            return null;
        nint view = handle.GetWKWebViewRetained();
        if (view == nint.Zero) return null;
        try {
            // The rect starts at the origin with the view's size; output width is capped, so 2400
            // wide yields 1600 and 900 stays 900.
            var bytes = await Start(view, new(native.Bounds.Size), token,
                Math.Min(native.Bounds.Width, 1600));
            return native.IsEffectivelyVisible
                && native.TryGetPlatformHandle() is Avalonia.Platform.IAppleWKWebViewPlatformHandle current
                && current.WKWebView == view ? bytes : null;
        } finally { Release(view); }
    }

    /// <summary>
    /// Returns the first NativeWebView among the control's visual descendants, or null if none
    /// exists.
    /// </summary>
    private static NativeWebView? FindNativeWebView(Control control) {
        foreach (var visual in control.GetVisualDescendants())
            if (visual is NativeWebView web) return web;
        return null;
    }
    private static async Task<byte[]?> Start(
        nint view, Rect rect, CancellationToken token, double? width = null) {
        // Ids come from a shared counter, so overlapping captures each get their own Pending
        // entry.
        long id = Interlocked.Increment(ref s_next);
        // Continuations run asynchronously so awaiting code does not run inline on the native
        // callback thread.
        var completion = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Pending.TryAdd(id, completion)) return null;
        try {
			ScheduleSnapshot(view, rect, width ?? rect.Width, id);
            // Cancellation ends only this wait; the finally removes the entry, so a late native
            // callback finds no id and is ignored.
            return await completion.Task.WaitAsync(token);
        } finally { Pending.TryRemove(id, out var _); }
    }
    /// <summary>
    /// Starts WKWebView's snapshot of rect at the given output width. The block literal is copied
    /// to the heap for WebKit, which keeps its own reference, and Completed receives it back with
    /// the image or the error.
    /// </summary>
    private static unsafe void ScheduleSnapshot(nint view, Rect rect, double width, long id) {
        // The configuration is owned here and released in the outer finally after the snapshot
        // call has taken it.
        nint config = Send(Send(objc_getClass("WKSnapshotConfiguration"), Sel("alloc")), Sel("init"));
        if (config == nint.Zero) throw new InvalidOperationException("WKSnapshotConfiguration is unavailable.");
        try {
            SetRect(config, Sel("setRect:"), new NativeRect(rect.X, rect.Y, rect.Width, rect.Height));
            // setSnapshotWidth: takes an NSNumber, so the width is boxed first.
            SendPointer(config, Sel("setSnapshotWidth:"), SendDouble(objc_getClass("NSNumber"), Sel("numberWithDouble:"), width));
            // The literal lives on this stack frame, so only its heap copy may outlive the method.
            var literal = new SnapshotBlock {
                Isa = StackBlock.Value,
                Invoke = (nint)(delegate* unmanaged[Cdecl]<SnapshotBlock*, nint, nint, void>)&Completed,
                Descriptor = Descriptor.Value,
                Id = id,
            };
            nint block = CopyBlock((nint)(&literal));
            if (block == nint.Zero) throw new InvalidOperationException("The snapshot block could not be copied.");
            // Releasing right after the call drops only this method's reference to the copy.
            try { TakeSnapshot(view, Sel("takeSnapshotWithConfiguration:completionHandler:"), config, block); }
            finally { ReleaseBlock(block); }
        } finally { Release(config); }
    }
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void Completed(SnapshotBlock* block, nint image, nint error) {
        // TryRemove makes the first callback for an id the only one to complete its task, and
        // drops callbacks for abandoned waits.
        if (!Pending.TryRemove(block->Id, out var completion)) return;
		// An error or a missing image completes with null; an exception from encoding faults the
		// task instead of leaving it pending.
		try { completion.TrySetResult(error == nint.Zero && image != nint.Zero ? EncodePng(image) : null); }
		catch (Exception exception) { completion.TrySetException(exception); }
    }
    /// <summary>
    /// Converts the NSImage through its TIFF data into a bitmap representation, then into PNG bytes
    /// copied into a managed array.
    /// </summary>
    private static byte[]? EncodePng(nint image) {
        nint tiff = Send(image, Sel("TIFFRepresentation"));
        if (tiff == nint.Zero) return null;
        nint representation = SendPointer(objc_getClass("NSBitmapImageRep"), Sel("imageRepWithData:"), tiff);
        if (representation == nint.Zero) return null;
        nint propertyClass = objc_getClass("NSDictionary");
        nint properties = Send(propertyClass, Sel("dictionary"));
        // 4 is AppKit's PNG value of NSBitmapImageFileType; properties is an empty dictionary.
        nint encoded = Encode(representation, Sel("representationUsingType:properties:"), 4, properties);
        if (encoded == nint.Zero) return null;
        long length = Send(encoded, Sel("length"));
        if (length is <= 0 or > MaxCaptureBytes) return null;
        var result = new byte[(int)length];
        Marshal.Copy(Send(encoded, Sel("bytes")), result, 0, result.Length);
        return result;
    }
    /// <summary>
    /// Reads only the PNG header; the first 8 bytes must be the PNG signature, and the next 8 an
    /// IHDR chunk with length 13.
    /// </summary>
    internal static bool IsQrPng(ReadOnlySpan<byte> bytes) {
        int length = bytes.Length;
        if (length is < 45 or > MaxQrBytes
            || !bytes[..8].SequenceEqual<byte>([137, 80, 78, 71, 13, 10, 26, 10])
            || !bytes.Slice(8, 8)
                .SequenceEqual<byte>([0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R']))
            return false;
        // IHDR stores width and height as big-endian 32-bit values at offsets 16 and 20.
        uint width = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16, 4));
        uint height = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20, 4));
        // Example: 512 by 512 passes, 512 by 513 fails, and 2048 by 2048 fails the 1024 limit.
        return width == height && width is >= 1 and <= 1024;
    }
    /// <summary>
    /// Puts the bytes on the general pasteboard as the public.png type and reports whether AppKit
    /// accepted them.
    /// </summary>
    private static unsafe bool CopyPng(byte[] bytes) {
        nint pasteboard = Send(objc_getClass("NSPasteboard"), Sel("generalPasteboard"));
        nint type = String(objc_getClass("NSString"), Sel("stringWithUTF8String:"), "public.png");
        if (pasteboard == nint.Zero || type == nint.Zero) return false;
        // The array stays pinned only while NSData is built from it.
        fixed (byte* pointer = bytes) {
            nint data = Data(objc_getClass("NSData"), Sel("dataWithBytes:length:"),
                (nint)pointer, (nuint)bytes.Length);
            if (data == nint.Zero) return false;
            // Contents are cleared before writing, as the general pasteboard requires before new
            // data is set.
            Send(pasteboard, Sel("clearContents"));
            return SetPasteboard(pasteboard, Sel("setData:forType:"), data, type) != 0;
        }
    }
}

/// <summary>
/// Maps the app's theme ids to a light or dark flag and to the entry ids used by the hosted
/// content, and maps entry ids back.
/// </summary>
internal static class HostControlTheme {
    internal static (string Supported, string Product, string Entry) Current() {
        var manager = GalvaRia.UI.ThemeManager.Current;
        string product = manager.CurrentThemeId;
        // Ids in neither list fall to ResolveUnknown, which also logs them.
        string supported = product switch {
            "ThemeClassic" or "ThemeDark" or "ThemeBlueBlack" or "ThemeNeutralGray" => "dark",
            "ThemeSkyBlue" or "ThemeLight" or "ThemeFresh" or "ThemeTradingGreen" => "light",
            _ => ResolveUnknown(manager, product),
        };
        // Unknown ids choose the entry from the resolved flag, so an unlisted light theme gets
        // "ifind-light".
        string entry = product switch {
            "ThemeLight" or "ThemeFresh" or "ThemeTradingGreen" => "ifind-light",
            "ThemeDark" or "ThemeClassic" => "dark",
            "ThemeNeutralGray" => "grey",
            "ThemeSkyBlue" => "white",
            "ThemeBlueBlack" => "deep-blue",
            _ => supported == "light" ? "ifind-light" : "dark",
        };
        return (supported, product, entry);
    }
    /// <summary>
    /// Inverse of the entry mapping, but several themes share an entry, so "dark" returns ThemeDark
    /// even when ThemeClassic produced it; unknown ids give null.
    /// </summary>
    internal static string? NativeId(string id) => id switch {
        "ifind-light" => "ThemeLight",
        "dark" => "ThemeDark",
        "grey" => "ThemeNeutralGray",
        "white" => "ThemeSkyBlue",
        "deep-blue" => "ThemeBlueBlack",
        _ => null,
    };
    /// <summary>
    /// Uses the registered theme's requested variant; an unregistered id compares as not Light and
    /// so resolves to "dark".
    /// </summary>
    private static string ResolveUnknown(GalvaRia.UI.ThemeManager manager, string id) {
        string supported = manager.RegisteredThemes.FirstOrDefault(t => t.Id == id)
            ?.RequestedThemeVariant == Avalonia.Styling.ThemeVariant.Light ? "light" : "dark";
        GalvaRia.Logging.LogHelper.Quote.LogError($"[SuperCode] unmapped native theme: {id}, mapped={supported}");
        return supported;
    }
}
}
