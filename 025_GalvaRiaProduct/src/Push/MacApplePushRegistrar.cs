/*
 * Registers the macOS app for Apple remote notifications by calling the Objective-C runtime,
 * Security and Core Foundation directly, and hands each device token to the registration service.
 * Start runs on the UI thread and installs notification click handling. It then adds token
 * callbacks to the class of the existing NSApplication delegate and asks for notification
 * authorization. registerForRemoteNotifications is sent either from the authorization completion
 * or straight away if the request could not be made. The native callbacks are static and reach the
 * live instance through s_current, which the setup methods assign and Dispose clears. Interlocked
 * flags allow one attempt at a time and reset on failure so a later call can retry.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Interface.Push;
using GalvaRia.Logging;

namespace GalvaRia.Product.Push;

/// <summary>
/// macOS APNs 注册器：通过 Objective-C runtime 向 NSApplication 注入 UIApplicationDelegate 回调，
/// 触发系统远程通知注册，并把 device token 交给 ApplePushRegistrationService 上报服务器。
/// </summary>
public sealed partial class MacApplePushRegistrar : IApplePushRegistrar, IDisposable
{
    private const string LibObjC = "libobjc.A.dylib";
    private const string LibSystem = "libSystem.dylib";
    private const string UserNotificationsFrameworkPath = "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";
    private const int RtldLazy = 0x1;
    private const int RtldLocal = 0x4;
    private const int BlockIsGlobal = 1 << 28;
    private const string SecurityFrameworkPath = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundationFrameworkPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint CFStringEncodingUtf8 = 0x08000100;
    /// <summary>
    /// Passed unchanged as the options bitmask of
    /// requestAuthorizationWithOptions:completionHandler:.
    /// </summary>
    private const ulong NotificationAuthorizationOptions = 0x7;
    /// <summary>
    /// Tried in this order; the first key that yields a string value decides the environment.
    /// </summary>
    private static readonly string[] ApsEnvironmentEntitlementKeys =
    {
        "com.apple.developer.aps-environment",
        "aps-environment"
    };
    private static readonly object AuthorizationBlockLock = new();
    /// <summary>
    /// Native callbacks cannot capture an instance, so they forward through this field. The most
    /// recent successful setup call wins.
    /// </summary>
    private static MacApplePushRegistrar? s_current;
    private static nint s_registrationDelegateClass;
    private static nint s_notificationResponseDelegateClass;
    /// <summary>
    /// dlopen handle, loaded on the first GetNotificationCenter call and retried on later calls
    /// while it is still zero.
    /// </summary>
    private static nint s_userNotificationsFramework;
    private static nint s_authorizationCompletionBlock;
    private static nint s_authorizationBlockDescriptor;

    private readonly IApplePushRegistrationService _registrationService;
    private readonly IApplePushActivationStore _activationStore;
    /// <summary>
    /// 0 or 1, switched with Interlocked; every failure path in Start writes 0 back so Start can
    /// run again.
    /// </summary>
    private int _started;
    private int _notificationResponseHandlingInitialized;
    /// <summary>
    /// Guards registerForRemoteNotifications so it is sent once; reset to 0 when sending fails.
    /// </summary>
    private int _remoteRegistrationRequested;
    private bool _disposed;
    /// <summary>
    /// Lowercase hex token from the last successful callback; a repeated Start uploads it again.
    /// </summary>
    private string? _deviceToken;

    /// <summary>创建 macOS APNs 注册器。</summary>
    public MacApplePushRegistrar(
        IApplePushRegistrationService registrationService,
        IApplePushActivationStore activationStore)
    {
        _registrationService = registrationService ?? throw new ArgumentNullException(nameof(registrationService));
        _activationStore = activationStore ?? throw new ArgumentNullException(nameof(activationStore));
    }

    /// <summary>安装 macOS 系统通知点击回调；应用启动和 APNs 注册解耦。</summary>
    public void InitializeNotificationResponseHandling()
    {
        if (_disposed)
        {
            return;
        }

        // Checked before the thread hop, so a run outside an .app bundle logs once and posts
        // nothing to the UI thread.
        if (!IsRunningFromMacAppBundle())
        {
            LogHelper.Quote.LogWarn("[ApplePush] 当前不是 macOS .app Bundle 启动，跳过系统通知初始化；请使用 GalvaRiaDebug.app 验证推送。");
            return;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Reposts this same method; the checks above run again on the UI thread.
            Dispatcher.UIThread.Post(InitializeNotificationResponseHandling);
            return;
        }

        if (Volatile.Read(ref _notificationResponseHandlingInitialized) != 0)
        {
            return;
        }

        try
        {
            nint applicationDelegate = GetApplicationDelegate();
            if (applicationDelegate == nint.Zero)
            {
                LogHelper.Quote.LogWarn("[ApplePush] NSApplication delegate 为空，暂时无法安装系统通知点击回调。");
                return;
            }

            nint applicationDelegateClass = object_getClass(applicationDelegate);
            if (applicationDelegateClass == nint.Zero || !InstallNotificationResponseCallback(applicationDelegateClass))
            {
                LogHelper.Quote.LogWarn("[ApplePush] 无法安装系统通知点击回调。");
                return;
            }

            nint notificationCenter = GetNotificationCenter();
            if (notificationCenter == nint.Zero)
            {
                LogHelper.Quote.LogWarn("[ApplePush] 无法获取 UNUserNotificationCenter，系统通知点击回调未安装。");
                return;
            }

            nint currentDelegate = objc_msgSend(notificationCenter, Sel("delegate"));
            // An existing delegate that is the app delegate itself counts as installed; any other
            // delegate is left in place.
            if (currentDelegate != nint.Zero && currentDelegate != applicationDelegate)
            {
                LogHelper.Quote.LogWarn("[ApplePush] UNUserNotificationCenter 已存在其他 delegate，跳过系统通知点击回调安装。");
                return;
            }

            // Assigned before setDelegate: so that a click delivered right after the delegate
            // change already finds this instance.
            s_current = this;
            objc_msgSend_void_object(notificationCenter, Sel("setDelegate:"), applicationDelegate);
            // Set only after every step has succeeded, so an early return leaves the flag 0 and a
            // later call tries again.
            Volatile.Write(ref _notificationResponseHandlingInitialized, 1);
            LogHelper.Quote.LogInfo("[ApplePush] macOS 系统通知点击回调已安装。");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ApplePush] 安装系统通知点击回调失败：{ex}");
        }
    }

    /// <summary>在主线程安装 macOS APNs 回调，并请求系统 device token。</summary>
    public void Start()
    {
        if (_disposed || !IsRunningFromMacAppBundle())
        {
            return;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Start);
            return;
        }

        // A second Start does not reinstall anything; it only uploads the cached token again, and
        // does nothing if no token has arrived yet.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
        {
            string? cachedToken = Volatile.Read(ref _deviceToken);
            if (!string.IsNullOrWhiteSpace(cachedToken))
            {
                _ = RegisterTokenAsync(cachedToken);
            }

            return;
        }

        try
        {
            // Already on the UI thread here, so this runs inline; its own flag makes it a no-op if
            // it was installed earlier.
            InitializeNotificationResponseHandling();

            nint applicationDelegate = GetApplicationDelegate();
            if (applicationDelegate == nint.Zero)
            {
                Volatile.Write(ref _started, 0);
                LogHelper.Quote.LogWarn("[ApplePush] NSApplication delegate 为空，跳过 APNs 注册。");
                return;
            }

            nint applicationDelegateClass = object_getClass(applicationDelegate);
            if (applicationDelegateClass == nint.Zero || !InstallRegistrationCallbacks(applicationDelegateClass))
            {
                Volatile.Write(ref _started, 0);
                LogHelper.Quote.LogWarn("[ApplePush] 无法安装 APNs token delegate 回调，跳过远程通知注册。");
                return;
            }

            // Set before the authorization request so the completion callback can reach this
            // instance.
            s_current = this;
            // When the request was sent, HandleAuthorizationCompleted performs the registration
            // later; otherwise it is done here directly.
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

    private static bool IsRunningFromMacAppBundle()
    {
        // For /Applications/X.app/Contents/MacOS/, trimming the separator gives the names MacOS,
        // Contents and X.app, so the result is true. The .app suffix is compared without case; the
        // other names must match exactly.
        DirectoryInfo? macOsDirectory = new DirectoryInfo(
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        DirectoryInfo? contentsDirectory = macOsDirectory.Parent;
        DirectoryInfo? bundleDirectory = contentsDirectory?.Parent;

        return string.Equals(macOsDirectory.Name, "MacOS", StringComparison.Ordinal)
               && string.Equals(contentsDirectory?.Name, "Contents", StringComparison.Ordinal)
               && bundleDirectory is not null
               && bundleDirectory.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true once the request has been sent; the user's answer arrives later through the
    /// completion block.
    /// </summary>
    private static bool TryRequestNotificationAuthorization()
    {
        try
        {
            nint notificationCenter = GetNotificationCenter();
            nint completionBlock = EnsureAuthorizationCompletionBlock();
            if (notificationCenter == nint.Zero || completionBlock == nint.Zero)
            {
                LogHelper.Quote.LogWarn("[ApplePush] 无法创建通知授权请求。");
                return false;
            }

            objc_msgSend_requestAuthorization(
                notificationCenter,
                Sel("requestAuthorizationWithOptions:completionHandler:"),
                (nuint)NotificationAuthorizationOptions,
                completionBlock);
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
    /// Entry point for the completion block: the first argument is the block itself, then granted
    /// as a one-byte BOOL, then the NSError pointer.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnAuthorizationCompletedNative(nint block, byte granted, nint error)
    {
        // Managed exceptions must not escape an UnmanagedCallersOnly method into native code, so
        // each one is caught and logged here.
        try
        {
            s_current?.HandleAuthorizationCompleted(granted != 0, error);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ApplePush] 处理通知授权结果失败：{ex}");
        }
    }

    private void HandleAuthorizationCompleted(bool granted, nint error)
    {
        if (error != nint.Zero)
        {
            string errorDescription = ReadNativeDescription(error);
            LogHelper.Quote.LogWarn($"[ApplePush] macOS 通知授权请求失败：{errorDescription}");
        }
        else if (granted)
        {
            LogHelper.Quote.LogInfo("[ApplePush] macOS 通知展示授权已允许。");
        }
        else
        {
            LogHelper.Quote.LogWarn("[ApplePush] macOS 通知展示授权未允许，远程通知可能只会静默投递。");
        }

        // Remote registration goes ahead whatever the outcome, because refusal only limits how
        // notifications are shown.
        RegisterForRemoteNotifications();
    }

    private void RegisterForRemoteNotifications()
    {
        if (_disposed)
        {
            return;
        }

        // Reposts itself when called from another thread, such as the authorization completion.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RegisterForRemoteNotifications);
            return;
        }

        // Any second request is dropped while the first is pending or has been sent.
        if (Interlocked.CompareExchange(ref _remoteRegistrationRequested, 1, 0) != 0)
        {
            return;
        }

        try
        {
            nint applicationClass = objc_getClass("NSApplication");
            nint application = objc_msgSend(applicationClass, Sel("sharedApplication"));
            if (application == nint.Zero)
            {
                Volatile.Write(ref _remoteRegistrationRequested, 0);
                LogHelper.Quote.LogWarn("[ApplePush] NSApplication 为空，无法注册远程通知。");
                return;
            }

            objc_msgSend(application, Sel("registerForRemoteNotifications"));
            LogHelper.Quote.LogInfo("[ApplePush] 已向 macOS 请求注册远程通知。");
        }
        catch (Exception ex)
        {
            Volatile.Write(ref _remoteRegistrationRequested, 0);
            LogHelper.Quote.LogError($"[ApplePush] 注册远程通知失败：{ex}");
        }
    }

    /// <summary>UIApplicationDelegate.application(_:didRegisterForRemoteNotificationsWithDeviceToken:)。</summary>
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

    /// <summary>UIApplicationDelegate.application(_:didFailToRegisterForRemoteNotificationsWithError:)。</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnRegistrationErrorNative(nint self, nint command, nint application, nint error)
    {
        try
        {
            string errorDescription = ReadNativeDescription(error);
            LogHelper.Quote.LogWarn($"[ApplePush] macOS APNs 注册失败：{errorDescription}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ApplePush] 处理 APNs 注册失败回调时出错：{ex}");
        }
    }

    /// <summary>UNUserNotificationCenterDelegate.userNotificationCenter(_:didReceive:withCompletionHandler:)。</summary>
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
            // Runs in finally so the system's completion handler is called even when reading the
            // response fails.
            InvokeCompletionHandler(completionHandler);
        }
    }

    private void HandleNotificationResponse(nint response)
    {
        if (response == nint.Zero)
        {
            LogHelper.Quote.LogWarn("[ApplePush] macOS 返回了空通知点击响应。");
            return;
        }

        nint notification = objc_msgSend(response, Sel("notification"));
        // Sending a message to a zero receiver returns zero in Objective-C, and ReadNativeString
        // maps zero to an empty string. A missing link in this chain therefore yields empty fields
        // rather than an error.
        nint request = notification == nint.Zero
            ? nint.Zero
            : objc_msgSend(notification, Sel("request"));
        nint content = request == nint.Zero
            ? nint.Zero
            : objc_msgSend(request, Sel("content"));

        string actionIdentifier = ReadNativeString(objc_msgSend(response, Sel("actionIdentifier")));
        string requestIdentifier = ReadNativeString(objc_msgSend(request, Sel("identifier")));
        string title = ReadNativeString(objc_msgSend(content, Sel("title")));
        string subtitle = ReadNativeString(objc_msgSend(content, Sel("subtitle")));
        string body = ReadNativeString(objc_msgSend(content, Sel("body")));
        string categoryIdentifier = ReadNativeString(objc_msgSend(content, Sel("categoryIdentifier")));
        string threadIdentifier = ReadNativeString(objc_msgSend(content, Sel("threadIdentifier")));
        string targetContentIdentifier = ReadNativeString(objc_msgSend(content, Sel("targetContentIdentifier")));
        string badge = ReadObjectDescription(objc_msgSend(content, Sel("badge")));
        string sound = ReadObjectDescription(objc_msgSend(content, Sel("sound")));
        string userInfo = SerializeUserInfo(objc_msgSend(content, Sel("userInfo")));

        // Logs only presence flags and lengths, never the notification text itself.
        LogHelper.Quote.LogInfo(
            $"[ApplePush] macOS 通知已点击：actionPresent={!string.IsNullOrWhiteSpace(actionIdentifier)}, " +
            $"requestIdPresent={!string.IsNullOrWhiteSpace(requestIdentifier)}, titleLength={title.Length}, " +
            $"bodyLength={body.Length}, userInfoLength={userInfo.Length}");
        // Passes the userInfo JSON, or its description text, to the activation store, which
        // decides what to record.
        _activationStore.TryRecordCloudWarnHistoryRequest(userInfo);
    }

    private static nint GetApplicationDelegate()
    {
        nint applicationClass = objc_getClass("NSApplication");
        nint application = objc_msgSend(applicationClass, Sel("sharedApplication"));
        return application == nint.Zero
            ? nint.Zero
            : objc_msgSend(application, Sel("delegate"));
    }

    private static nint GetNotificationCenter()
    {
        if (s_userNotificationsFramework == nint.Zero)
        {
            // Loading the framework registers its classes, so objc_getClass below can find
            // UNUserNotificationCenter.
            s_userNotificationsFramework = dlopen(UserNotificationsFrameworkPath, RtldLazy | RtldLocal);
        }

        if (s_userNotificationsFramework == nint.Zero)
        {
            return nint.Zero;
        }

        nint notificationCenterClass = objc_getClass("UNUserNotificationCenter");
        return notificationCenterClass == nint.Zero
            ? nint.Zero
            : objc_msgSend(notificationCenterClass, Sel("currentNotificationCenter"));
    }

    private static string SerializeUserInfo(nint userInfo)
    {
        if (userInfo == nint.Zero)
        {
            return string.Empty;
        }

        nint jsonSerializationClass = objc_getClass("NSJSONSerialization");
        // The fallbacks run in order: non-JSON input uses the description text, a failed
        // serialization also uses the description, and empty data or unreadable bytes give an
        // empty string.
        if (jsonSerializationClass == nint.Zero ||
            !objc_msgSend_bool_object(jsonSerializationClass, Sel("isValidJSONObject:"), userInfo))
        {
            return ReadObjectDescription(userInfo);
        }

        nint jsonData = objc_msgSend_json_data(
            jsonSerializationClass,
            Sel("dataWithJSONObject:options:error:"),
            userInfo,
            options: 0,
            error: nint.Zero);
        if (jsonData == nint.Zero)
        {
            return ReadObjectDescription(userInfo);
        }

        nuint length = objc_msgSend_nuint(jsonData, Sel("length"));
        nint bytes = objc_msgSend(jsonData, Sel("bytes"));
        // The int.MaxValue limit keeps the cast to an array length below from overflowing.
        if (length == 0 || bytes == nint.Zero || length > int.MaxValue)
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
        {
            return string.Empty;
        }

        // The UTF8String buffer belongs to the native string, so it is copied into a managed
        // string at once.
        nint utf8 = objc_msgSend(value, Sel("UTF8String"));
        return utf8 == nint.Zero
            ? string.Empty
            : Marshal.PtrToStringUTF8(utf8) ?? string.Empty;
    }

    private static string ReadObjectDescription(nint value)
    {
        return value == nint.Zero
            ? string.Empty
            : ReadNativeString(objc_msgSend(value, Sel("description")));
    }

    private void HandleDeviceToken(nint deviceTokenData)
    {
        try
        {
            if (deviceTokenData == nint.Zero)
            {
                LogHelper.Quote.LogWarn("[ApplePush] macOS 返回了空 device token。");
                return;
            }

            // Reads the NSData length and byte pointer; empty data or a length that does not fit
            // an int is rejected.
            nuint tokenLength = objc_msgSend_nuint(deviceTokenData, Sel("length"));
            nint tokenBytes = objc_msgSend(deviceTokenData, Sel("bytes"));
            if (tokenLength == 0 || tokenBytes == nint.Zero || tokenLength > int.MaxValue)
            {
                LogHelper.Quote.LogWarn("[ApplePush] macOS 返回的 device token 数据无效。");
                return;
            }

            byte[] tokenBuffer = new byte[(int)tokenLength];
            Marshal.Copy(tokenBytes, tokenBuffer, 0, tokenBuffer.Length);
            // Bytes 0xAB 0x01 become "AB01" and then "ab01".
            string deviceToken = Convert.ToHexString(tokenBuffer).ToLowerInvariant();
            // Stored before the upload so a later Start can resend it even if this upload fails.
            Volatile.Write(ref _deviceToken, deviceToken);
            _ = RegisterTokenAsync(deviceToken);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ApplePush] 读取 device token 失败：{ex}");
        }
    }

    /// <summary>
    /// Callers discard the returned task, so every failure is caught and logged here rather than
    /// lost.
    /// </summary>
    private async Task RegisterTokenAsync(string deviceToken)
    {
        try
        {
            string environment = ResolveDeviceEnvironment();
            await _registrationService.RegisterDeviceTokenAsync(deviceToken, environment).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ApplePush] 上报 device token 失败：{ex}");
        }
    }

    /// <summary>
    /// 决定 APNs 推送环境（'dev' 开发证书 / 'prod' 生产证书）。
    /// 优先取自签名权限（com.apple.developer.aps-environment），它表示 App 构建时
    /// 授权的推送证书环境；取不到或值无法识别时回退为 prod。
    /// </summary>
    private static string ResolveDeviceEnvironment()
    {
        const string releaseConfiguration = "prod";

        // The entitlement value "foo" matches neither branch and leaves signingFailure null. The
        // warning then reports "unrecognized value" and prod is returned.
        string? signingEnvironment = TryReadApsEnvironmentEntitlement(out string? signingFailure);
        if (string.Equals(signingEnvironment, "development", StringComparison.Ordinal))
        {
            LogHelper.Quote.LogInfo("[ApplePush] APNs 环境取自签名 entitlement：development。");
            return "dev";
        }
        if (string.Equals(signingEnvironment, "production", StringComparison.Ordinal))
        {
            LogHelper.Quote.LogInfo("[ApplePush] APNs 环境取自签名 entitlement：production。");
            return "prod";
        }

        LogHelper.Quote.LogWarn(
            $"[ApplePush] 未能从签名读取有效的 aps-environment（value={signingEnvironment ?? "<null>"}, reason={signingFailure ?? "unrecognized value"}），按编译配置回退为 {releaseConfiguration}。");
        return releaseConfiguration;
    }

    /// <summary>
    /// 通过 Security.framework 的 SecTaskCopyValueForEntitlement 读取当前进程权限，
    /// 返回 'development'/'production'；签名无此权限或无法读取时返回 null。
    /// </summary>
    private static string? TryReadApsEnvironmentEntitlement(out string? failure)
    {
        failure = null;
        nint task = nint.Zero;
        try
        {
            task = SecTaskCreateFromSelf(nint.Zero);
            if (task == nint.Zero)
            {
                failure = "SecTaskCreateFromSelf returned null";
                return null;
            }

            // The task handle is shared by every key lookup and released once in finally.
            foreach (string entitlementKey in ApsEnvironmentEntitlementKeys)
            {
                string? value = CopyStringEntitlement(task, entitlementKey);
                if (value is not null)
                {
                    return value;
                }
            }

            failure = "entitlement missing";
            return null;
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            return null;
        }
        finally
        {
            if (task != nint.Zero)
            {
                CFRelease(task);
            }
        }
    }

    private static string? CopyStringEntitlement(nint task, string key)
    {
        // Every object created or copied here is released in finally, matching Core Foundation's
        // Create/Copy ownership rule.
        nint cfKey = CFStringCreateWithCString(nint.Zero, key, CFStringEncodingUtf8);
        if (cfKey == nint.Zero)
        {
            return null;
        }

        nint value = nint.Zero;
        nint error = nint.Zero;
        try
        {
            value = SecTaskCopyValueForEntitlement(task, cfKey, out error);
            // A missing entitlement or a value that is not a string gives null, so the caller
            // moves on to the next key.
            if (value == nint.Zero || CFGetTypeID(value) != CFStringGetTypeID())
            {
                return null;
            }

            // CFStringGetCString returns false when the value plus its terminator does not fit 64
            // bytes, and that case also gives null. IndexOf finds the terminator, and Math.Max
            // turns a missing one (-1) into length 0.
            byte[] buffer = new byte[64];
            return CFStringGetCString(value, buffer, buffer.Length, CFStringEncodingUtf8)
                ? Encoding.UTF8.GetString(buffer, 0, Math.Max(0, Array.IndexOf(buffer, (byte)0)))
                : null;
        }
        finally
        {
            if (value != nint.Zero)
            {
                CFRelease(value);
            }

            if (error != nint.Zero)
            {
                CFRelease(error);
            }

            CFRelease(cfKey);
        }
    }
    private static string ReadNativeDescription(nint error)
    {
        if (error == nint.Zero)
        {
            return "unknown error";
        }

        // Falls back to "unknown error" when the error pointer, its description or its UTF-8
        // buffer is zero.
        nint description = objc_msgSend(error, Sel("localizedDescription"));
        nint utf8 = description == nint.Zero
            ? nint.Zero
            : objc_msgSend(description, Sel("UTF8String"));
        return utf8 == nint.Zero
            ? "unknown error"
            : Marshal.PtrToStringUTF8(utf8) ?? "unknown error";
    }

    private static nint Sel(string name) => sel_registerName(name);

    /// <summary>释放注册器。</summary>
    public void Dispose()
    {
        // Installed methods and the notification center delegate stay in place. After this call
        // the callbacks find s_current null and do nothing, except that the completion handler is
        // still called.
        _disposed = true;
        // Clears the static reference only when it points here, so a newer instance stays
        // connected.
        if (ReferenceEquals(s_current, this))
        {
            s_current = null;
        }
    }

    /// <summary>
    /// Descriptor in the Objective-C block layout: a reserved word followed by the block size.
    /// </summary>
    private struct BlockDescriptor
    {
        public nuint Reserved;
        public nuint Size;
    }

    /// <summary>
    /// Field order follows the Objective-C block layout: isa, flags, reserved, invoke function
    /// pointer, descriptor.
    /// </summary>
    private struct BlockLiteral
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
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
    /// The objc_msgSend variants bind the same entry point with different signatures, because each
    /// call must use the exact argument and return types of the target method.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nuint objc_msgSend_nuint(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_object(nint receiver, nint selector, nint value);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool_object(nint receiver, nint selector, nint value);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_json_data(nint receiver, nint selector, nint value, nuint options, nint error);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_requestAuthorization(
        nint receiver,
        nint selector,
        nuint options,
        nint completionHandler);

    [DllImport(SecurityFrameworkPath, EntryPoint = "SecTaskCreateFromSelf")]
    private static extern nint SecTaskCreateFromSelf(nint allocator);

    [DllImport(SecurityFrameworkPath, EntryPoint = "SecTaskCopyValueForEntitlement")]
    private static extern nint SecTaskCopyValueForEntitlement(nint task, nint entitlement, out nint error);

    [DllImport(CoreFoundationFrameworkPath, EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);

    [DllImport(CoreFoundationFrameworkPath, EntryPoint = "CFStringGetCString")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(nint value, byte[] buffer, nint bufferSize, uint encoding);

    [DllImport(CoreFoundationFrameworkPath, EntryPoint = "CFGetTypeID")]
    private static extern nuint CFGetTypeID(nint value);

    [DllImport(CoreFoundationFrameworkPath, EntryPoint = "CFStringGetTypeID")]
    private static extern nuint CFStringGetTypeID();

    [DllImport(CoreFoundationFrameworkPath, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint value);

    [DllImport(LibSystem, EntryPoint = "dlopen")]
    private static extern nint dlopen(string path, int mode);

    [DllImport(LibSystem, EntryPoint = "dlsym")]
    private static extern nint dlsym(nint handle, string symbol);
}
