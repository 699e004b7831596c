/*
 * Reaches NativeWebView members by name through reflection, so each call turns into a no-op,
 * false, an empty string or null when a member is absent, and also resynchronizes the native
 * host's position once the web view's adapter exists. NewWindowRequested is subscribed through a
 * dynamic-method shim that forwards the event args to an Action<object>, and the created delegate
 * is stored under its (web view, handler) pair so the same pair can unsubscribe later.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GalvaRia.CompositeControl
{
    internal static class GalvaRiaNativeWebViewHelper
    {
        /// <summary>
        /// One stored delegate per (web view, handler) pair; subscribing the same pair again
        /// replaces the stored entry.
        /// </summary>
        private static readonly ConcurrentDictionary<(NativeWebView WebView, Action<object> Handler), Delegate> _newWindowDelegates = new();

        internal static bool IsSupported => true;

        /// <summary>在 NativeWebView adapter 初次创建后重新同步宿主位置。</summary>
        internal static void SynchronizeLayoutAfterAdapterCreated(NativeWebView webView)
        {
            // The synchronous invalidation handles the current pass; the posted call repeats it at
            // background priority, after the adapter has been created.
            webView.InvalidateMeasure();
            webView.InvalidateArrange();

            // Avalonia 的 adapter 在初始 arrange 后才会创建；补一次布局可避免它停留在窗口底部外侧。
            Dispatcher.UIThread.Post(
                () => SynchronizeNativeHostPosition(webView),
                DispatcherPriority.Background);
        }

        /// <summary>刷新已创建的 NativeControlHost，使原生宿主使用最新的 Avalonia 布局矩形。</summary>
        private static void SynchronizeNativeHostPosition(NativeWebView webView)
        {
            // The posted callback can run after the view has left the visual tree, in which case
            // nothing is done.
            if (!webView.IsAttachedToVisualTree())
            {
                return;
            }

            webView.InvalidateMeasure();
            webView.InvalidateArrange();
            // UpdateLayout forces measure and arrange now, so the native hosts below read the new
            // bounds rather than stale ones.
            webView.UpdateLayout();

            foreach (NativeControlHost host in webView.GetVisualDescendants().OfType<NativeControlHost>())
            {
                host.TryUpdateNativeControlPosition();
            }
        }

        internal static void SetSource(NativeWebView webView, string url)
        {
            PropertyInfo source = typeof(NativeWebView).GetProperty("Source", BindingFlags.Instance | BindingFlags.Public);
            if (source == null)
            {
                return;
            }

            // A Uri-typed Source receives new Uri(url), which throws for a relative or malformed
            // string; any other property type receives the string unchanged.
            object value = source.PropertyType == typeof(Uri)
                ? new Uri(url)
                : url;
            source.SetValue(webView, value);
        }

        internal static bool Navigate(NativeWebView webView, string url)
        {
            // Only a Navigate(Uri) overload qualifies; false lets the caller fall back, for
            // example to SetSource.
            MethodInfo navigate = typeof(NativeWebView).GetMethod("Navigate", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(Uri) }, null);
            if (navigate == null)
            {
                return false;
            }

            navigate.Invoke(webView, new object[] { new Uri(url) });
            return true;
        }

        internal static string ReadStringProperty(NativeWebView webView, string propertyName)
        {
            object value = typeof(NativeWebView).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(webView);
            // A Uri is rendered with ToString and a string returned as is; a missing property, a
            // null value or any other type gives an empty string.
            return value switch
            {
                Uri uriValue => uriValue.ToString(),
                string stringValue => stringValue,
                _ => string.Empty,
            };
        }

        internal static bool ReadBoolProperty(NativeWebView webView, string propertyName)
        {
            object value = typeof(NativeWebView).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(webView);
            // Missing, null or non-bool values all read as false.
            return value is bool boolValue && boolValue;
        }

        internal static bool Invoke(NativeWebView webView, string methodName)
        {
            MethodInfo method = typeof(NativeWebView).GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public);
            if (method == null)
            {
                return false;
            }

            // Called with no arguments, so this suits only parameterless methods.
            method.Invoke(webView, null);
            return true;
        }

        internal static bool TrySubscribeNewWindowRequested(NativeWebView webView, Action<object> handler)
        {
            EventInfo eventInfo = typeof(NativeWebView).GetEvent("NewWindowRequested", BindingFlags.Instance | BindingFlags.Public);
            if (eventInfo?.EventHandlerType == null)
            {
                return false;
            }

            // The args type is the second parameter of the handler delegate's Invoke, the one
            // after the sender.
            Type argsType = eventInfo.EventHandlerType.GetMethod("Invoke")?.GetParameters()[1].ParameterType;
            if (argsType == null)
            {
                return false;
            }

            // Arg 0 is the Action<object> so CreateDelegate can bind the handler as the closed
            // first argument; the remaining two match the event's (sender, args) signature, and
            // the final true skips member-visibility checks.
            DynamicMethod method = new(
                "GalvaRiaNewWindowRequestedShim",
                typeof(void),
                new[] { typeof(Action<object>), typeof(object), argsType },
                typeof(GalvaRiaNativeWebViewHelper).Module,
                true);
            ILGenerator generator = method.GetILGenerator();
            // Loads the bound handler and the event args and calls Invoke; the sender in arg 1 is
            // dropped.
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Ldarg_2);
            generator.Emit(OpCodes.Callvirt, typeof(Action<object>).GetMethod("Invoke"));
            generator.Emit(OpCodes.Ret);

            Delegate callback = method.CreateDelegate(eventInfo.EventHandlerType, handler);
            eventInfo.AddEventHandler(webView, callback);
            _newWindowDelegates[(webView, handler)] = callback;
            return true;
        }

        internal static bool TryUnsubscribeNewWindowRequested(NativeWebView webView, Action<object> handler)
        {
            // False when this pair was never subscribed through this class; the stored delegate is
            // needed because a fresh shim would not match the attached one.
            if (!_newWindowDelegates.TryRemove((webView, handler), out Delegate callback))
            {
                return false;
            }

            EventInfo eventInfo = typeof(NativeWebView).GetEvent("NewWindowRequested", BindingFlags.Instance | BindingFlags.Public);
            if (eventInfo == null)
            {
                return false;
            }

            eventInfo.RemoveEventHandler(webView, callback);
            return true;
        }

        internal static string ReadNewWindowRequestUrl(object args)
        {
            if (args == null)
            {
                return null;
            }

            Type type = args.GetType();
            // Names are tried in order and the first yielding non-blank text wins: args whose
            // RequestUri is null but whose Url holds a string return that string, and an object of
            // another type is rendered with ToString.
            string[] propertyNames = { "RequestUri", "Uri", "Url", "Request" };
            foreach (string propertyName in propertyNames)
            {
                object requestValue = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(args);
                string requestUrl = requestValue switch
                {
                    Uri uriValue => uriValue.ToString(),
                    string stringValue => stringValue,
                    null => null,
                    _ => requestValue.ToString(),
                };
                if (!string.IsNullOrWhiteSpace(requestUrl))
                {
                    return requestUrl;
                }
            }

            return null;
        }

        internal static void SetEventArgsHandled(object args, bool handled)
        {
            if (args == null)
            {
                return;
            }

            PropertyInfo handledProperty = args.GetType().GetProperty("Handled", BindingFlags.Instance | BindingFlags.Public);
            // Set only when a public, writable Handled property exists; otherwise the args are
            // left unchanged.
            if (handledProperty != null && handledProperty.CanWrite)
            {
                handledProperty.SetValue(args, handled);
            }
        }
    }
}
