/*
 * Stores and reads small secrets as generic password items in the macOS keychain by calling the
 * Security framework directly. Service and account strings are turned into UTF-8 byte arrays and
 * passed with explicit lengths, because the native calls take counted buffers. Both methods map
 * the native status to HostControlSecretStatus and report a missing library or entry point as
 * Failed instead of throwing. Every native buffer and item reference a call hands back is released
 * in a finally block, whatever the outcome.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using GalvaRia.Ai.Runtime;
using GalvaRia.Logging;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class HostControlKeychainSecretStore : IHostControlSecretStore
{
    /// <summary>
    /// Only these two statuses get their own result; any other nonzero status is logged and
    /// reported as Failed.
    /// </summary>
    private const int ErrSecItemNotFound = -25300;
    private const int ErrSecDuplicateItem = -25299;
    /// <summary>
    /// Absolute paths to the system frameworks mean that, where these libraries do not exist, the
    /// first call throws DllNotFoundException, which both methods catch.
    /// </summary>
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// On success passwordData points to a buffer owned by the Security framework and itemRef holds
    /// an item reference; TryRead must free both itself.
    /// </summary>
    [DllImport(Security)]
    private static extern int SecKeychainFindGenericPassword(
        IntPtr keychainOrArray,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        out uint passwordLength,
        out IntPtr passwordData,
        out IntPtr itemRef);

    [DllImport(Security)]
    private static extern int SecKeychainAddGenericPassword(
        IntPtr keychain,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        uint passwordLength,
        byte[] passwordData,
        out IntPtr itemRef);

    // 引入SecKeychainItemFreeContent API用于释放密钥链返回的内存
    [DllImport(Security)]
    private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);

    // SecKeychainFindGenericPassword返回的密钥上下文是CoreFoundation类型，必须显式释放，不能交给GC
    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cf);

    /// <summary>
    /// The output array is set only on Ok and stays null on every other path, including NotFound.
    /// </summary>
    public HostControlSecretStatus TryRead(string service, string account, out byte[] secret)
    {
        secret = null;
        var serviceUtf8 = Encoding.UTF8.GetBytes(service);
        var accountUtf8 = Encoding.UTF8.GetBytes(account);
        // Both handles start at zero so the finally block frees only what the native call actually
        // filled in.
        var data = IntPtr.Zero;
        var item = IntPtr.Zero;
        try
        {
            var status = SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)serviceUtf8.Length,
                serviceUtf8,
                (uint)accountUtf8.Length,
                accountUtf8,
                out var length,
                out data,
                out item);
            if (status == ErrSecItemNotFound) return HostControlSecretStatus.NotFound;
            // The 4096-byte cap limits the managed allocation: a stored length of 5000 is logged
            // as a failure, and its native buffer is still freed in finally.
            if (status != 0 || data == IntPtr.Zero || length > 4096)
            {
                LogHelper.Quote.LogError("[host-control] secret read failed: status=" + status);
                return HostControlSecretStatus.Failed;
            }

            // The bytes are copied into managed memory before finally frees the native buffer, so
            // the returned array stays valid afterwards.
            secret = new byte[(int)length];
            Marshal.Copy(data, secret, 0, (int)length);
            return HostControlSecretStatus.Ok;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            LogHelper.Quote.LogError("[host-control] secret read unavailable: " + e.GetType().Name);
            return HostControlSecretStatus.Failed;
        }
        finally
        {
            // Both releases run on every path, including NotFound and the caught exceptions,
            // because the handles stay zero unless the call set them.
            if (data != IntPtr.Zero) SecKeychainItemFreeContent(IntPtr.Zero, data);
            if (item != IntPtr.Zero) CFRelease(item);
        }
    }

    /// <summary>
    /// Adds a new item only: if the service and account pair already exists, it returns Duplicate
    /// and does not overwrite the item.
    /// </summary>
    public HostControlSecretStatus TryAdd(string service, string account, ReadOnlySpan<byte> secret)
    {
        var serviceUtf8 = Encoding.UTF8.GetBytes(service);
        var accountUtf8 = Encoding.UTF8.GetBytes(account);
        // The span is copied to an array because the native signature takes byte[]; the copy is
        // wiped in finally whatever the result.
        var copy = secret.ToArray();
        var item = IntPtr.Zero;
        try
        {
            var status = SecKeychainAddGenericPassword(
                IntPtr.Zero,
                (uint)serviceUtf8.Length,
                serviceUtf8,
                (uint)accountUtf8.Length,
                accountUtf8,
                (uint)copy.Length,
                copy,
                out item);
            if (status == 0) return HostControlSecretStatus.Ok;
            if (status == ErrSecDuplicateItem) return HostControlSecretStatus.Duplicate;
            LogHelper.Quote.LogError("[host-control] secret add failed: status=" + status);
            return HostControlSecretStatus.Failed;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            LogHelper.Quote.LogError("[host-control] secret add unavailable: " + e.GetType().Name);
            return HostControlSecretStatus.Failed;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(copy);
            if (item != IntPtr.Zero) CFRelease(item);
        }
    }
}
