/*
 * Serves a macOS WKWebView's file-input open-panel request with a managed file picker, through a
 * WKUIDelegate class built at run time with the Objective-C runtime. TryAttach only attaches when
 * the web view has no UI delegate yet; the constructor retains the web view, creates a delegate
 * object and maps its pointer to this picker. When WebKit sends the open-panel message,
 * OnOpenPanel finds the picker by that pointer, copies the completion block and starts
 * PickFilesAsync, which turns the chosen local files into an NSMutableArray of NSURLs. Each path
 * ends in CompletePending, so a block is completed and released once; Dispose completes any
 * pending request with no files, detaches the delegate and releases both objects, and attach,
 * callback and dispose all require the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Logging;
using static GalvaRia.Logging.LogHelper;

namespace GalvaRia.CompositeControl
{
    internal sealed partial class GalvaRiaMacWebFilePicker : IDisposable
    {
        private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";
        private const string SystemLibrary = "/usr/lib/libSystem.B.dylib";
        private const string OpenPanelSelector = "webView:runOpenPanelWithParameters:initiatedByFrame:completionHandler:";

        /// <summary>
        /// Held in a static field so the delegate is never garbage-collected; the function pointer
        /// given to class_addMethod stays valid only while this delegate is alive.
        /// </summary>
        private static readonly OpenPanelCallback s_openPanelCallback = OnOpenPanel;
        /// <summary>
        /// Keyed by the native delegate object, which arrives as self in the callback; weak
        /// references mean the map never keeps a picker alive. A plain Dictionary, so it relies on
        /// all access being on the UI thread.
        /// </summary>
        private static readonly Dictionary<IntPtr, WeakReference<GalvaRiaMacWebFilePicker>> s_instances = new();
        /// <summary>
        /// Registered once on first use and reused for every later picker.
        /// </summary>
        private static IntPtr s_delegateClass;

        /// <summary>
        /// Receives whether multiple selection is allowed and returns the chosen files.
        /// </summary>
        private readonly Func<bool, Task<IReadOnlyList<IStorageFile>>> _pickFiles;
        /// <summary>
        /// A retained reference, set by the constructor and released and zeroed by Dispose.
        /// </summary>
        private IntPtr _webView;
        private IntPtr _delegate;
        /// <summary>
        /// A block copied with _Block_copy; non-zero means a request is outstanding, and a new
        /// open-panel request is refused while one is pending.
        /// </summary>
        private IntPtr _pendingCompletion;
        private bool _disposed;

        [DllImport(ObjCLibrary)]
        private static extern IntPtr objc_getClass(string name);

        [DllImport(ObjCLibrary)]
        private static extern IntPtr objc_getProtocol(string name);

        [DllImport(ObjCLibrary)]
        private static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, UIntPtr extraBytes);

        [DllImport(ObjCLibrary)]
        private static extern void objc_registerClassPair(IntPtr cls);

        [DllImport(ObjCLibrary)]
        private static extern void objc_disposeClassPair(IntPtr cls);

        [DllImport(ObjCLibrary)]
        private static extern IntPtr sel_registerName(string name);

        [DllImport(ObjCLibrary)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool class_addProtocol(IntPtr cls, IntPtr protocol);

        [DllImport(ObjCLibrary)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool class_addMethod(IntPtr cls, IntPtr selector, IntPtr implementation, string types);

        /// <summary>
        /// objc_msgSend is bound several times with different signatures; each binding must match
        /// the arguments and return type of the selector it is used with.
        /// </summary>
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr Send(IntPtr receiver, IntPtr selector);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr argument);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendString(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string argument);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SendBool(IntPtr receiver, IntPtr selector);

        [DllImport(SystemLibrary)]
        private static extern IntPtr _Block_copy(IntPtr block);

        [DllImport(SystemLibrary)]
        private static extern void _Block_release(IntPtr block);

        /// <summary>
        /// Matches the method type encoding "v@:@@@@": void return, self, the selector, then the
        /// web view, parameters, frame and completion block.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OpenPanelCallback(IntPtr self, IntPtr selector, IntPtr webView, IntPtr parameters, IntPtr frame, IntPtr completion);

        private GalvaRiaMacWebFilePicker(
            IAppleWKWebViewPlatformHandle handle,
            Func<bool, Task<IReadOnlyList<IStorageFile>>> pickFiles)
        {
            _pickFiles = pickFiles;
            // Retained so the pointer stays valid for the picker's lifetime; Dispose releases it,
            // including when the constructor fails below.
            _webView = handle.GetWKWebViewRetained();

            try
            {
                // The object returned by "new" is owned here and released in Dispose.
                _delegate = Send(GetDelegateClass(), "new");
                if (_delegate == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Could not create WKUIDelegate.");
                }

                // Registered before becoming the UI delegate so a callback arriving right
                // afterwards can already find this picker; Dictionary.Add throws on a duplicate
                // key, which also lands in the catch.
                s_instances.Add(_delegate, new WeakReference<GalvaRiaMacWebFilePicker>(this));
                Send(_webView, "setUIDelegate:", _delegate);
            }
            catch
            {
                // Undoes whatever was done so far (map entry, UI delegate, retained web view)
                // before rethrowing.
                Dispose();
                throw;
            }
        }

        internal static GalvaRiaMacWebFilePicker TryAttach(
            IPlatformHandle handle,
            Func<bool, Task<IReadOnlyList<IStorageFile>>> pickFiles)
        {
            // Returns null without touching native code on other systems, for a handle that is not
            // a WKWebView handle, or when the web view pointer is zero.
            if (!OperatingSystem.IsMacOS()
                || handle is not IAppleWKWebViewPlatformHandle webView
                || webView.WKWebView == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // Throws off the UI thread; the exception is logged and attach returns null.
                Dispatcher.UIThread.VerifyAccess();

                IntPtr currentDelegate = Send(webView.WKWebView, "UIDelegate");
                // An existing UI delegate is left in place; in that case no picker is attached.
                if (currentDelegate != IntPtr.Zero)
                {
                    return null;
                }

                return new GalvaRiaMacWebFilePicker(webView, pickFiles);
            }
            catch (Exception ex)
            {
                LogFailure("attach", ex);
                return null;
            }
        }

        private static IntPtr GetDelegateClass()
        {
            if (s_delegateClass != IntPtr.Zero)
            {
                return s_delegateClass;
            }

            // Allocates an NSObject subclass that is not yet registered; it gains the WKUIDelegate
            // protocol and the open-panel method before objc_registerClassPair makes it usable.
            IntPtr delegateClass = objc_allocateClassPair(objc_getClass("NSObject"), "GalvaRiaWKFilePickerDelegate", UIntPtr.Zero);
            if (delegateClass == IntPtr.Zero)
            {
                throw new InvalidOperationException("Could not allocate WKUIDelegate class.");
            }

            if (!class_addProtocol(delegateClass, objc_getProtocol("WKUIDelegate"))
                || !class_addMethod(
                    delegateClass,
                    sel_registerName(OpenPanelSelector),
                    Marshal.GetFunctionPointerForDelegate(s_openPanelCallback),
                    "v@:@@@@"))
            {
                // On failure the unregistered pair is disposed and s_delegateClass stays zero, so
                // the next call tries again.
                objc_disposeClassPair(delegateClass);
                throw new InvalidOperationException("Could not register WKUIDelegate callback.");
            }

            objc_registerClassPair(delegateClass);
            s_delegateClass = delegateClass;
            return delegateClass;
        }

        /// <summary>
        /// A request is taken only when the delegate maps to a live picker that is not disposed and
        /// has nothing pending, and the block copy succeeds; in every other case, including an
        /// exception, the original completion is invoked at once with IntPtr.Zero so the page's
        /// request still finishes.
        /// </summary>
        private static void OnOpenPanel(
            IntPtr self,
            IntPtr selector,
            IntPtr webView,
            IntPtr parameters,
            IntPtr frame,
            IntPtr completion)
        {
            try
            {
                Dispatcher.UIThread.VerifyAccess();

                if (s_instances.TryGetValue(self, out WeakReference<GalvaRiaMacWebFilePicker> reference)
                    && reference.TryGetTarget(out GalvaRiaMacWebFilePicker picker)
                    && !picker._disposed
                    && picker._pendingCompletion == IntPtr.Zero)
                {
                    bool allowMultiple = SendBool(parameters, sel_registerName("allowsMultipleSelection"));
                    // The block must outlive this call because the picker completes it
                    // asynchronously, so it is copied; CompletePending releases the copy.
                    picker._pendingCompletion = _Block_copy(completion);

                    if (picker._pendingCompletion != IntPtr.Zero)
                    {
                        _ = picker.PickFilesAsync(allowMultiple);
                        // Returning here skips the immediate empty completion below; the discarded
                        // task handles its own exceptions.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogFailure("open", ex);
            }

            InvokeCompletion(completion, IntPtr.Zero);
        }

        private async Task PickFilesAsync(bool allowMultiple)
        {
            // The block is captured up front so a later Dispose or completion can be detected by
            // comparing it with _pendingCompletion.
            IntPtr completion = _pendingCompletion;
            IReadOnlyList<IStorageFile> files = Array.Empty<IStorageFile>();
            IntPtr urls = IntPtr.Zero;

            try
            {
                files = await _pickFiles(allowMultiple);
                // An empty selection, or a picker disposed during the await, leaves urls at zero,
                // which completes the request with no files.
                if (!_disposed && files.Count > 0)
                {
                    urls = Send(objc_getClass("NSMutableArray"), "new");
                    if (urls == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Could not create a selected file array.");
                    }

                    foreach (IStorageFile file in files)
                    {
                        // One non-local or relative path aborts the whole selection; the exception
                        // is logged and finally completes the request with no files.
                        if (!file.Path.IsAbsoluteUri || !file.Path.IsFile)
                        {
                            throw new InvalidOperationException("The picker returned a non-local file.");
                        }

                        IntPtr path = SendString(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), file.Path.LocalPath);
                        IntPtr url = Send(objc_getClass("NSURL"), "fileURLWithPath:", path);
                        if (url == IntPtr.Zero)
                        {
                            throw new InvalidOperationException("Could not create a selected file URL.");
                        }

                        Send(urls, "addObject:", url);
                    }
                }

                // On success this completes the request; the call in finally then finds nothing
                // pending and does nothing.
                CompletePending(completion, urls);
            }
            catch (Exception ex)
            {
                LogFailure("select", ex);
            }
            finally
            {
                // Covers the failure paths; sending release to a zero urls pointer is a message to
                // nil and has no effect.
                CompletePending(completion, IntPtr.Zero);
                Send(urls, "release");

                // The picked files are disposed whether or not the selection reached WebKit, and a
                // failure in one does not stop the others.
                foreach (IStorageFile file in files)
                {
                    try
                    {
                        file.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogFailure("release-file", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Completes a block only when it is still the pending one, so each copied block is invoked
        /// and released once: after Dispose has completed it, PickFilesAsync's own calls return
        /// early.
        /// </summary>
        private void CompletePending(IntPtr completion, IntPtr urls)
        {
            if (completion == IntPtr.Zero || completion != _pendingCompletion)
            {
                return;
            }

            // Cleared before invoking so a throwing InvokeCompletion neither leaves it pending nor
            // lets it be completed a second time; the finally still releases it.
            _pendingCompletion = IntPtr.Zero;
            try
            {
                InvokeCompletion(completion, urls);
            }
            finally
            {
                _Block_release(completion);
            }
        }

        /// <summary>
        /// Runs on the UI thread only and repeats as a no-op; any pending request is completed with
        /// no files before the delegate goes away.
        /// </summary>
        public void Dispose()
        {
            Dispatcher.UIThread.VerifyAccess();
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CompletePending(_pendingCompletion, IntPtr.Zero);

            if (_delegate != IntPtr.Zero)
            {
                s_instances.Remove(_delegate);
                // The web view's UI delegate is cleared only if it is still this delegate, so a
                // delegate set by other code is left untouched.
                if (Send(_webView, "UIDelegate") == _delegate)
                {
                    Send(_webView, "setUIDelegate:", IntPtr.Zero);
                }

                Send(_delegate, "release");
                _delegate = IntPtr.Zero;
            }

            Send(_webView, "release");
            _webView = IntPtr.Zero;
        }

        /// <summary>
        /// 记录阶段和异常类型，避免把 Objective-C 指针或用户路径写入普通日志。
        /// </summary>
        private static void LogFailure(string stage, Exception ex)
        {
            // Only the stage name and exception type are logged, never pointers, paths or
            // messages.
            LogHelper.Quote.LogError("GalvaRiaMacWebFilePicker: stage=" + stage + ", errorType=" + ex.GetType().Name);
        }

        /// <summary>
        /// Convenience overloads that resolve the selector name on each call.
        /// </summary>
        private static IntPtr Send(IntPtr receiver, string selector)
        {
            return Send(receiver, sel_registerName(selector));
        }

        private static IntPtr Send(IntPtr receiver, string selector, IntPtr argument)
        {
            return Send(receiver, sel_registerName(selector), argument);
        }
    }
}
