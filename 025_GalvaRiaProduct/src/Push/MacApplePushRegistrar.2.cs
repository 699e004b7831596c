/*
 * Registers a macOS app for Apple remote notifications by calling the Objective-C runtime through
 * P/Invoke, uploads the resulting hex device token through IApplePushRegistrationService, and
 * passes the userInfo of clicked notifications to IApplePushActivationStore. Start, on the UI
 * thread, sets up click handling, installs token callbacks on the NSApplication delegate's class,
 * then asks UNUserNotificationCenter for display authorization; its completion, or a failed
 * request, leads to registerForRemoteNotifications. Native callbacks are static
 * UnmanagedCallersOnly methods that reach the live instance through s_current. Integer flags
 * changed with Interlocked or Volatile let each setup step succeed once, and failed steps leave or
 * reset them so a later call can retry.
 */
using Avalonia.Threading;
using GalvaRia.Interface.Push;
using GalvaRia.Logging;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Product.Push
{
    public sealed partial class MacApplePushRegistrar : IApplePushRegistrar, IDisposable
    {
        private const string LibObjC = "libobjc.A.dylib";
        private const string LibSystem = "libSystem.dylib";
        /// <summary>
        /// Loaded with dlopen in GetNotificationCenter so the runtime knows the
        /// UNUserNotificationCenter class before objc_getClass looks it up.
        /// </summary>
        private const string UserNotificationsFrameworkPath = "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";
        private const int RtldLazy = 0x1;
        private const int RtldLocal = 0x4;
        /// <summary>
        /// Block ABI flag marking a global block, one the block runtime treats as static and never
        /// copies or frees.
        /// </summary>
        private const int BlockIsGlobal = 1 << 28;
        /// <summary>
        /// UNAuthorizationOptions bits for badge, sound and alert combined.
        /// </summary>
        private const nuint NotificationAuthorizationOptions = 1 | 2 | 4;
        private static readonly object AuthorizationBlockLock = new();
        private readonly IApplePushRegistrationService _registrationService;
        private readonly IApplePushActivationStore _activationStore;
        /// <summary>
        /// This flag and the next two hold 0 or 1; they are ints so Interlocked and Volatile can
        /// act on them.
        /// </summary>
        private int _started;
        private int _notificationResponseHandlingInitialized;
        private int _remoteRegistrationRequested;
        /// <summary>
        /// Set by Dispose and checked at the entry points without a lock, so a call already past
        /// its check still finishes.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Last token read from macOS; a repeated Start uploads it again.
        /// </summary>
        private string? _deviceToken;
        /// <summary>
        /// Native callbacks are static and carry no managed instance, so they use this field;
        /// whichever instance assigned it last receives them.
        /// </summary>
        private static MacApplePushRegistrar? s_current;
        private static nint s_registrationDelegateClass;
        private static nint s_notificationResponseDelegateClass;
        private static nint s_userNotificationsFramework;
        private static nint s_authorizationCompletionBlock;
        private static nint s_authorizationBlockDescriptor;

        public MacApplePushRegistrar(
            IApplePushRegistrationService registrationService,
            IApplePushActivationStore activationStore)
        {
            _registrationService = registrationService
                ?? throw new ArgumentNullException(nameof(registrationService));
            _activationStore = activationStore
                ?? throw new ArgumentNullException(nameof(activationStore));
        }

        /// <summary>
        /// Checks run in order: disposed, platform and bundle first, then a hop to the UI thread,
        /// then the once-only flag. The flag is read and written without compare-exchange, which
        /// holds because after the hop both happen on the UI thread.
        /// </summary>
        public void InitializeNotificationResponseHandling()
        {
            if (_disposed || !OperatingSystem.IsMacOS())
            {
                return;
            }

            if (!IsRunningFromMacAppBundle())
            {
                LogHelper.Quote.LogWarn("[ApplePush] 当前不是 macOS .app Bundle 启动，跳过系统通知初始化；请使用 GalvaRiaDebug.app 验证推送。");
                return;
            }
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // The posted call reenters this method and repeats every check on the UI thread.
                Dispatcher.UIThread.Post(InitializeNotificationResponseHandling);
                return;
            }
            // Set only at the end of a successful install, so an early return below leaves later
            // calls free to try again.
            if (Volatile.Read(ref _notificationResponseHandlingInitialized) != 0)
            {
                return;
            }

            try
            {
                var appDelegate = GetApplicationDelegate();
                if (appDelegate == nint.Zero)
                {
                    LogHelper.Quote.LogWarn("[ApplePush] NSApplication delegate 为空，暂时无法安装系统通知点击回调。");
                    return;
                }

                nint delegateClass = object_getClass(appDelegate);
                if (delegateClass == nint.Zero || !InstallNotificationResponseCallback(delegateClass))
                {
                    LogHelper.Quote.LogWarn("[ApplePush] 无法安装系统通知点击回调。");
                    return;
                }

                var notificationCenter = GetNotificationCenter();
                if (notificationCenter == nint.Zero)
                {
                    LogHelper.Quote.LogWarn("[ApplePush] 无法获取 UNUserNotificationCenter，系统通知点击回调未安装。");
                    return;
                }

                nint currentUserNotificationDelegate = objc_msgSend(notificationCenter, Sel("delegate"));
                // An existing delegate that is the app delegate itself is accepted; any other
                // delegate is left in place and nothing is installed.
                if (currentUserNotificationDelegate != nint.Zero && currentUserNotificationDelegate != appDelegate)
                {
                    LogHelper.Quote.LogWarn("[ApplePush] UNUserNotificationCenter 已存在其他 delegate，跳过系统通知点击回调安装。");
                    return;
                }

                // Assigned before setDelegate so a click delivered right after installation finds
                // the instance.
                s_current = this;
                objc_msgSend_void_object(notificationCenter, Sel("setDelegate:"), appDelegate);
                Volatile.Write(ref _notificationResponseHandlingInitialized, 1);
                LogHelper.Quote.LogInfo("[ApplePush] macOS 系统通知点击回调已安装。");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ApplePush] 安装系统通知点击回调失败：{ex}");
            }
        }

        public void Start()
        {
            if (_disposed || !OperatingSystem.IsMacOS() || !IsRunningFromMacAppBundle())
            {
                return;
            }
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(Start);
                return;
            }
            // Only the first call passes; e.g. a second Start after a token arrived just
            // re-uploads that token and returns.
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            {
                string? deviceToken = Volatile.Read(ref _deviceToken);
                if (!string.IsNullOrWhiteSpace(deviceToken))
                {
                    _ = RegisterTokenAsync(deviceToken);
                }
                return;
            }

            try
            {
                // Its own flag makes it return at once if click handling was already installed.
                InitializeNotificationResponseHandling();
                var appDelegate = GetApplicationDelegate();
                if (appDelegate == nint.Zero)
                {
                    // Resetting _started lets a later Start retry the whole setup.
                    Volatile.Write(ref _started, 0);
                    LogHelper.Quote.LogWarn("[ApplePush] NSApplication delegate 为空，跳过 APNs 注册。");
                    return;
                }

                nint delegateClass = object_getClass(appDelegate);
                if (delegateClass == nint.Zero || !InstallRegistrationCallbacks(delegateClass))
                {
                    Volatile.Write(ref _started, 0);
                    LogHelper.Quote.LogWarn("[ApplePush] 无法安装 APNs token delegate 回调，跳过远程通知注册。");
                    return;
                }

                s_current = this;
                // When the authorization request goes out, remote registration waits for its
                // completion in HandleAuthorizationCompleted; otherwise registration starts right
                // here.
                if (!TryRequestNotificationAuthorization())
                {
                    RegisterForRemoteNotifications();
                }
            }
            catch (Exception ex)
            {
                Volatile.Write(ref _started, 0);
                LogHelper.Quote.LogError($"[ApplePush] 启动 APNs 注册失败：{ex}");
            }
        }

        /// <summary>
        /// Expects the layout Name.app/Contents/MacOS: for a base directory ending in
        /// X.app/Contents/MacOS/, trimming the trailing separator makes the last segment MacOS, its
        /// parent Contents and grandparent X.app, giving true. MacOS and Contents must match case
        /// exactly, .app in any case.
        /// </summary>
        private static bool IsRunningFromMacAppBundle()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var contentsDirectory = directory.Parent;
            var appDirectory = contentsDirectory?.Parent;
            return string.Equals(directory.Name, "MacOS", StringComparison.Ordinal)
                && string.Equals(contentsDirectory?.Name, "Contents", StringComparison.Ordinal)
                && appDirectory?.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Returns true once the request is sent, not when permission is granted; the answer
        /// arrives later through the completion block. Any zero handle or thrown exception gives
        /// false.
        /// </summary>
        private static bool TryRequestNotificationAuthorization()
        {
            try
            {
                var notificationCenter = GetNotificationCenter();
                var completionHandler = EnsureAuthorizationCompletionBlock();
                if (notificationCenter == nint.Zero || completionHandler == nint.Zero)
                {
                    LogHelper.Quote.LogWarn("[ApplePush] 无法创建通知授权请求。");
                    return false;
                }

                objc_msgSend_requestAuthorization(
                    notificationCenter,
                    Sel("requestAuthorizationWithOptions:completionHandler:"),
                    NotificationAuthorizationOptions,
                    completionHandler);
                LogHelper.Quote.LogInfo("[ApplePush] 已向 macOS 请求通知展示授权。");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ApplePush] 请求通知展示授权失败：{ex}");
                return false;
            }
        }

        /// <summary>
        /// Shaped as a block invoke function: the block pointer first, then the Objective-C BOOL as
        /// a byte and the NSError pointer. Every exception is caught because one escaping an
        /// UnmanagedCallersOnly method into native code ends the process.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnAuthorizationCompletedNative(nint block, byte granted, nint error)
        {
            try
            {
                s_current?.HandleAuthorizationCompleted(granted != 0, error);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ApplePush] 处理通知授权结果失败：{ex}");
            }
        }

        /// <summary>
        /// Every outcome, including an error or a denial, continues to
        /// RegisterForRemoteNotifications; the result only changes what is logged.
        /// </summary>
        private void HandleAuthorizationCompleted(bool granted, nint error)
        {
            if (error != nint.Zero)
            {
                LogHelper.Quote.LogWarn($"[ApplePush] macOS 通知授权请求失败：{ReadNativeDescription(error)}");
            }
            else if (granted)
            {
                LogHelper.Quote.LogInfo("[ApplePush] macOS 通知展示授权已允许。");
            }
            else
            {
                LogHelper.Quote.LogWarn("[ApplePush] macOS 通知展示授权未允许，远程通知可能只会静默投递。");
            }
            RegisterForRemoteNotifications();
        }

        /// <summary>
        /// Can be reached from the authorization completion off the UI thread, so it posts itself
        /// there first. The compare-exchange lets one request through, and both failure paths reset
        /// the flag so another attempt can be made.
        /// </summary>
        private void RegisterForRemoteNotifications()
        {
            if (_disposed)
            {
                return;
            }
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(RegisterForRemoteNotifications);
                return;
            }
            if (Interlocked.CompareExchange(ref _remoteRegistrationRequested, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var sharedApplication = objc_msgSend(objc_getClass("NSApplication"), Sel("sharedApplication"));
                if (sharedApplication == nint.Zero)
                {
                    Volatile.Write(ref _remoteRegistrationRequested, 0);
                    LogHelper.Quote.LogWarn("[ApplePush] NSApplication 为空，无法注册远程通知。");
                    return;
                }

                objc_msgSend(sharedApplication, Sel("registerForRemoteNotifications"));
                LogHelper.Quote.LogInfo("[ApplePush] 已向 macOS 请求注册远程通知。");
            }
            catch (Exception ex)
            {
                Volatile.Write(ref _remoteRegistrationRequested, 0);
                LogHelper.Quote.LogError($"[ApplePush] 注册远程通知失败：{ex}");
            }
        }

        /// <summary>
        /// Shaped as an Objective-C method implementation: self and the selector first, then the
        /// application and the NSData token.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnDeviceTokenNative(nint self, nint command, nint application, nint deviceTokenData)
        {
            try
            {
                s_current?.HandleDeviceToken(deviceTokenData);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ApplePush] 处理 APNs device token 回调失败：{ex}");
            }
        }

        /// <summary>
        /// Only logs the error's localized description; the registration flags stay as they are.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnRegistrationErrorNative(nint self, nint command, nint application, nint error)
        {
            try
            {
                LogHelper.Quote.LogWarn($"[ApplePush] macOS APNs 注册失败：{ReadNativeDescription(error)}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ApplePush] 处理 APNs 注册失败回调时出错：{ex}");
            }
        }

        /// <summary>
        /// The completion handler is passed to InvokeCompletionHandler in finally, so it is reached
        /// even when handling throws or no instance is set, including after Dispose.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnNotificationResponseNative(
            nint self,
            nint command,
            nint notificationCenter,
            nint response,
            nint completionHandler)
        {
            try
            {
                s_current?.HandleNotificationResponse(response);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ApplePush] 处理系统通知点击回调失败：{ex}");
            }
            finally
            {
                InvokeCompletionHandler(completionHandler);
            }
        }

        /// <summary>
        /// Walks response, notification, request, content; a zero link yields zero for the next,
        /// and messaging a nil receiver in Objective-C returns nil, so the reads below give empty
        /// strings instead of failing.
        /// </summary>
        private void HandleNotificationResponse(nint response)
        {
            if (response == nint.Zero)
            {
                LogHelper.Quote.LogWarn("[ApplePush] macOS 返回了空通知点击响应。");
                return;
            }

            var notification = objc_msgSend(response, Sel("notification"));
            var request = notification == nint.Zero
                ? nint.Zero
                : objc_msgSend(notification, Sel("request"));
            var content = request == nint.Zero
                ? nint.Zero
                : objc_msgSend(request, Sel("content"));
            string actionIdentifier = ReadNativeString(objc_msgSend(response, Sel("actionIdentifier")));
            string requestIdentifier = ReadNativeString(objc_msgSend(request, Sel("identifier")));
            string title = ReadNativeString(objc_msgSend(content, Sel("title")));
            ReadNativeString(objc_msgSend(content, Sel("subtitle")));
            string body = ReadNativeString(objc_msgSend(content, Sel("body")));
            ReadNativeString(objc_msgSend(content, Sel("categoryIdentifier")));
            ReadNativeString(objc_msgSend(content, Sel("threadIdentifier")));
            ReadNativeString(objc_msgSend(content, Sel("targetContentIdentifier")));
            ReadObjectDescription(objc_msgSend(content, Sel("badge")));
            ReadObjectDescription(objc_msgSend(content, Sel("sound")));
            string userInfo = SerializeUserInfo(objc_msgSend(content, Sel("userInfo")));
            // Logs only presence flags and lengths, not the notification text.
            LogHelper.Quote.LogInfo(
                $"[ApplePush] macOS 通知已点击：actionPresent={!string.IsNullOrWhiteSpace(actionIdentifier)}, " +
                $"requestIdPresent={!string.IsNullOrWhiteSpace(requestIdentifier)}, titleLength={title.Length}, " +
                $"bodyLength={body.Length}, userInfoLength={userInfo.Length}");

            // Receives compact JSON text, or the object's description when it isn't valid JSON, or
            // an empty string; the returned value is not checked.
            _activationStore.TryRecordCloudWarnHistoryRequest(userInfo);
        }

        private static nint GetApplicationDelegate()
        {
            var sharedApplication = objc_msgSend(objc_getClass("NSApplication"), Sel("sharedApplication"));
            return sharedApplication == nint.Zero
                ? nint.Zero
                : objc_msgSend(sharedApplication, Sel("delegate"));
        }

        /// <summary>
        /// The framework handle is cached once dlopen succeeds; after a failure the next call tries
        /// dlopen again and returns zero meanwhile.
        /// </summary>
        private static nint GetNotificationCenter()
        {
            if (s_userNotificationsFramework == nint.Zero)
            {
                s_userNotificationsFramework = dlopen(
                    UserNotificationsFrameworkPath,
                    RtldLocal | RtldLazy);
            }
            if (s_userNotificationsFramework == nint.Zero)
            {
                return nint.Zero;
            }

            nint cls = objc_getClass("UNUserNotificationCenter");
            return cls == nint.Zero
                ? nint.Zero
                : objc_msgSend(cls, Sel("currentNotificationCenter"));
        }

        private static string SerializeUserInfo(nint userInfo)
        {
            if (userInfo == nint.Zero)
            {
                return string.Empty;
            }

            nint jsonSerializationClass = objc_getClass("NSJSONSerialization");
            if (jsonSerializationClass == nint.Zero ||
                !objc_msgSend_bool_object(jsonSerializationClass, Sel("isValidJSONObject:"), userInfo))
            {
                return ReadObjectDescription(userInfo);
            }

            // Options 0 requests compact output, and a zero error pointer asks for no NSError
            // back; a failure shows up only as nil data.
            nint jsonData = objc_msgSend_json_data(
                jsonSerializationClass,
                Sel("dataWithJSONObject:options:error:"),
                userInfo,
                0,
                nint.Zero);
            if (jsonData == nint.Zero)
            {
                return ReadObjectDescription(userInfo);
            }

            nuint length = objc_msgSend_nuint(jsonData, Sel("length"));
            nint bytes = objc_msgSend(jsonData, Sel("bytes"));
            // The int.MaxValue check keeps the length within what a managed array and Marshal.Copy
            // accept; zero length or bytes give an empty string, not the description fallback.
            if ((nint)length == 0 || bytes == nint.Zero || length > int.MaxValue)
            {
                return string.Empty;
            }

            byte[] buffer = new byte[(int)length];
            Marshal.Copy(bytes, buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer);
        }

        private static string ReadNativeString(nint value)
        {
            if (value == nint.Zero)
                return string.Empty;

            // The UTF-8 pointer belongs to the NSString, so PtrToStringUTF8 copies it at once into
            // a managed string.
            var utf8 = objc_msgSend(value, Sel("UTF8String"));
            return utf8 == nint.Zero ? string.Empty : Marshal.PtrToStringUTF8(utf8) ?? string.Empty;
        }

        private static string ReadObjectDescription(nint value)
            => value == nint.Zero ? string.Empty : ReadNativeString(objc_msgSend(value, Sel("description")));

        private void HandleDeviceToken(nint deviceTokenData)
        {
            try
            {
                if (deviceTokenData == nint.Zero)
                {
                    LogHelper.Quote.LogWarn("[ApplePush] macOS 返回了空 device token。");
                    return;
                }

                nuint length = objc_msgSend_nuint(deviceTokenData, Sel("length"));
                nint bytes = objc_msgSend(deviceTokenData, Sel("bytes"));
                if ((nint)length == 0 || bytes == nint.Zero || length > int.MaxValue)
                {
                    LogHelper.Quote.LogWarn("[ApplePush] macOS 返回的 device token 数据无效。");
                    return;
                }

                byte[] tokenBytes = new byte[(int)length];
                Marshal.Copy(bytes, tokenBytes, 0, tokenBytes.Length);
                // Hex-encodes in lower case: bytes 0xAB, 0x01 become "AB01" and then "ab01".
                string deviceToken = Convert.ToHexString(tokenBytes).ToLowerInvariant();
                // Stored before the upload so a later Start can upload the same token again.
                Volatile.Write(ref _deviceToken, deviceToken);
                _ = RegisterTokenAsync(deviceToken);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ApplePush] 读取 device token 失败：{ex}");
            }
        }

        /// <summary>
        /// Started without await by its callers, so every exception is caught and logged here
        /// instead of faulting an unobserved task; the environment string "prod" is fixed, and
        /// ConfigureAwait(false) does not capture the UI context.
        /// </summary>
        private async Task RegisterTokenAsync(string deviceToken)
        {
            try
            {
                await _registrationService.RegisterDeviceTokenAsync(deviceToken, "prod", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ApplePush] 上报 device token 失败：{ex}");
            }
        }

        /// <summary>
        /// Falls back to "unknown error" when the error, its localizedDescription or its UTF-8
        /// pointer is zero.
        /// </summary>
        private static string ReadNativeDescription(nint error)
        {
            if (error == nint.Zero)
                return "unknown error";

            var description = objc_msgSend(error, Sel("localizedDescription"));
            var utf8 = description == nint.Zero ? nint.Zero : objc_msgSend(description, Sel("UTF8String"));
            return utf8 == nint.Zero ? "unknown error" : Marshal.PtrToStringUTF8(utf8) ?? "unknown error";
        }

        /// <summary>
        /// sel_registerName returns the same selector for the same name, so looking it up on each
        /// call gives consistent values.
        /// </summary>
        private static nint Sel(string name)
            => sel_registerName(name);

        /// <summary>
        /// Clears s_current only when it still points here, so a newer instance keeps receiving
        /// callbacks; the native delegate setup stays, and later callbacks find no instance and
        /// skip the instance work.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            if (ReferenceEquals(s_current, this))
            {
                s_current = null;
            }
        }

        [DllImport(LibObjC, EntryPoint = "objc_getClass")]
        private static extern nint objc_getClass(string name);

        [DllImport(LibObjC, EntryPoint = "object_getClass")]
        private static extern nint object_getClass(nint value);

        [DllImport(LibObjC, EntryPoint = "sel_registerName")]
        private static extern nint sel_registerName(string name);

        [DllImport(LibObjC, EntryPoint = "class_addMethod")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool class_addMethod(nint cls, nint name, nint imp, string types);

        /// <summary>
        /// objc_msgSend is declared several times because each call must use the real argument and
        /// return types of the method it sends; the variants below differ only in those signatures.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nuint objc_msgSend_nuint(nint receiver, nint selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_object(nint receiver, nint selector, nint value);

        /// <summary>
        /// Objective-C BOOL is one byte, hence the I1 marshalling.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend_bool_object(nint receiver, nint selector, nint value);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_json_data(
            nint receiver,
            nint selector,
            nint value,
            nuint options,
            nint error);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_requestAuthorization(
            nint receiver,
            nint selector,
            nuint options,
            nint completionHandler);

        [DllImport(LibSystem, EntryPoint = "dlopen")]
        private static extern nint dlopen(string path, int mode);

        [DllImport(LibSystem, EntryPoint = "dlsym")]
        private static extern nint dlsym(nint handle, string symbol);

        /// <summary>
        /// Minimal block descriptor: a reserved word and the size of the block literal, with no
        /// copy or dispose helpers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BlockDescriptor
        {
            public nuint Reserved;

            public nuint Size;
        }

        /// <summary>
        /// Matches the block ABI header: class pointer, 32-bit flags and reserved fields, the
        /// invoke function called with the block as its first argument, and the descriptor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BlockLiteral
        {
            public nint Isa;

            public int Flags;

            public int Reserved;

            public nint Invoke;

            public nint Descriptor;
        }
    }
}
