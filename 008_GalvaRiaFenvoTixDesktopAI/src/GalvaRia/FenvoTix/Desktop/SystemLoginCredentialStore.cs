/*
 * Keeps login credentials in the macOS keychain as generic passwords, using the scope as the
 * service name and the user name as the account. Each public method normalizes its input and, when
 * an instance root is set, adds an instance suffix to the scope before calling the Security
 * framework through P/Invoke. Failures, thrown exceptions included, are logged and returned as
 * false. Each native lookup hands back a buffer and an item reference, and a finally block frees
 * both on every exit path. Save updates an existing item in place or adds a new one, and delete
 * treats a missing item as success.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Logging;
using GalvaRia.Product.Login;
using GalvaRia.Util.Paths;

namespace GalvaRia.FenvoTix.Desktop;

internal sealed class SystemLoginCredentialStore : ILoginCredentialStore
{
    /// <summary>
    /// Keychain status for no matching item: a read returns false, delete returns true, and save
    /// goes on to add.
    /// </summary>
    private const int MacItemNotFound = -25300;

    public bool TryGetCredential(string scope, string userName, out string credential)
    {
        // Set to empty first, so every false return leaves it empty.
        credential = string.Empty;
        if (!TryNormalizeInput(scope, userName, out var normalizedScope, out var normalizedUserName))
            return false;

        try
        {
            // In background acceptance mode this single scope is read under a scope built from the
            // raw scope argument and the default test root, replacing the normalized scope and any
            // instance suffix it carried. Only reads do this; save and delete keep the normalized
            // scope.
            if (AiLoginPreferences.IsBackgroundAcceptance
                && scope == "ai-product.quote-login")
                normalizedScope = InstanceScope(scope, AiLoginPreferences.DefaultTestRoot);

            return TryGetMacCredential(normalizedScope, normalizedUserName, out credential);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"SystemLoginCredentialStore.TryGetCredential failed: scope={normalizedScope}, user={normalizedUserName}, exception={exception}");
            return false;
        }
    }

    public bool SaveCredential(string scope, string userName, string credential)
    {
        // A null or empty credential is rejected, but a whitespace-only one is stored as given.
        if (!TryNormalizeInput(scope, userName, out scope, out userName) || string.IsNullOrEmpty(credential))
            return false;

        try
        {
            return SaveMacCredential(scope, userName, credential);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"SystemLoginCredentialStore.SaveCredential failed: scope={scope}, user={userName}, exception={exception}");
            return false;
        }
    }

    public bool DeleteCredential(string scope, string userName)
    {
        if (!TryNormalizeInput(scope, userName, out scope, out userName))
            return false;

        try
        {
            return DeleteMacCredential(scope, userName);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"SystemLoginCredentialStore.DeleteCredential failed: scope={scope}, user={userName}, exception={exception}");
            return false;
        }
    }

    private static bool TryNormalizeInput(
        string scope,
        string userName,
        out string normalizedScope,
        out string normalizedUserName)
    {
        // The scope is trimmed at both ends and the user name only at the end, so leading spaces
        // stay part of the account; null becomes empty and then fails the blank check.
        normalizedScope = scope?.Trim() ?? string.Empty;
        normalizedUserName = userName?.TrimEnd() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedScope) || string.IsNullOrWhiteSpace(normalizedUserName))
            return false;

        // With an instance root set, each instance gets its own scope, so two instances with the
        // same user keep separate keychain items.
        var root = InstancePaths.Root;
        if (root is not null)
            normalizedScope = InstanceScope(normalizedScope, root);

        return true;
    }

    /// <summary>
    /// The suffix is the 64-character uppercase hex SHA-256 of the root's UTF-8 bytes, so scope 's'
    /// becomes 's.instance-' followed by 64 hex digits.
    /// </summary>
    private static string InstanceScope(string scope, string root) =>
        scope + ".instance-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root)));

    private static bool TryGetMacCredential(string scope, string userName, out string credential)
    {
        credential = string.Empty;
        // Service and account are passed as UTF-8 byte arrays with explicit lengths, so no
        // terminator is needed.
        var serviceName = Encoding.UTF8.GetBytes(scope);
        var accountName = Encoding.UTF8.GetBytes(userName);
        var passwordData = IntPtr.Zero;
        var itemRef = IntPtr.Zero;

        // The call runs before the try, but the finally below frees whatever buffer and reference
        // it returned, on every branch.
        var status = SecKeychainFindGenericPassword(
            IntPtr.Zero,
            (uint)serviceName.Length,
            serviceName,
            (uint)accountName.Length,
            accountName,
            out var passwordLength,
            out passwordData,
            out itemRef);

        try
        {
            if (status == MacItemNotFound)
                return false;

            if (status != 0)
            {
                LogHelper.Quote.LogError($"SystemLoginCredentialStore.TryGetMacCredential failed: scope={scope}, user={userName}, status={status}");
                return false;
            }

            // The returned length is cast to int for the copy, the bytes are decoded as UTF-8, and
            // an item with empty data reads as not found.
            var bytes = new byte[(int)passwordLength];
            Marshal.Copy(passwordData, bytes, 0, (int)passwordLength);
            credential = Encoding.UTF8.GetString(bytes);
            return !string.IsNullOrEmpty(credential);
        }
        finally
        {
            if (passwordData != IntPtr.Zero)
                SecKeychainItemFreeContent(IntPtr.Zero, passwordData);
            if (itemRef != IntPtr.Zero)
                CFRelease(itemRef);
        }
    }

    private static bool SaveMacCredential(string scope, string userName, string credential)
    {
        var serviceName = Encoding.UTF8.GetBytes(scope);
        var accountName = Encoding.UTF8.GetBytes(userName);
        var passwordBytes = Encoding.UTF8.GetBytes(credential);
        var existingPasswordData = IntPtr.Zero;
        var existingItemRef = IntPtr.Zero;
        // This lookup only chooses between updating and adding; the old password is never read.
        var lookupStatus = SecKeychainFindGenericPassword(
            IntPtr.Zero,
            (uint)serviceName.Length,
            serviceName,
            (uint)accountName.Length,
            accountName,
            out _,
            out existingPasswordData,
            out existingItemRef);

        try
        {
            if (lookupStatus == 0)
            {
                // A null attribute list replaces only the found item's password data.
                var updateStatus = SecKeychainItemModifyAttributesAndData(
                    existingItemRef,
                    IntPtr.Zero,
                    (uint)passwordBytes.Length,
                    passwordBytes);
                if (updateStatus != 0)
                {
                    LogHelper.Quote.LogError($"SystemLoginCredentialStore.SaveMacCredential update failed: scope={scope}, user={userName}, status={updateStatus}");
                    return false;
                }

                return true;
            }

            // Any status other than success or not-found ends here; only not-found continues past
            // the finally to the add.
            if (lookupStatus != MacItemNotFound)
            {
                LogHelper.Quote.LogError($"SystemLoginCredentialStore.SaveMacCredential lookup failed: scope={scope}, user={userName}, status={lookupStatus}");
                return false;
            }
        }
        finally
        {
            // The lookup's buffer and reference are released before the add, on every path.
            if (existingPasswordData != IntPtr.Zero)
                SecKeychainItemFreeContent(IntPtr.Zero, existingPasswordData);
            if (existingItemRef != IntPtr.Zero)
                CFRelease(existingItemRef);
        }

        var addStatus = SecKeychainAddGenericPassword(
            IntPtr.Zero,
            (uint)serviceName.Length,
            serviceName,
            (uint)accountName.Length,
            accountName,
            (uint)passwordBytes.Length,
            passwordBytes,
            out var itemRef);

        try
        {
            if (addStatus != 0)
            {
                LogHelper.Quote.LogError($"SystemLoginCredentialStore.SaveMacCredential add failed: scope={scope}, user={userName}, status={addStatus}");
                return false;
            }

            return true;
        }
        finally
        {
            // Releasing the returned reference leaves the new item in the keychain.
            if (itemRef != IntPtr.Zero)
                CFRelease(itemRef);
        }
    }

    private static bool DeleteMacCredential(string scope, string userName)
    {
        var serviceName = Encoding.UTF8.GetBytes(scope);
        var accountName = Encoding.UTF8.GetBytes(userName);
        var passwordData = IntPtr.Zero;
        var itemRef = IntPtr.Zero;

        var status = SecKeychainFindGenericPassword(
            IntPtr.Zero,
            (uint)serviceName.Length,
            serviceName,
            (uint)accountName.Length,
            accountName,
            out _,
            out passwordData,
            out itemRef);

        try
        {
            // Deleting an item that is already absent counts as success, so repeated deletes all
            // return true.
            if (status == MacItemNotFound)
                return true;

            if (status != 0)
            {
                LogHelper.Quote.LogError($"SystemLoginCredentialStore.DeleteMacCredential lookup failed: scope={scope}, user={userName}, status={status}");
                return false;
            }

            // Deletes through the reference from the lookup, which the finally still releases
            // afterwards.
            var deleteStatus = SecKeychainItemDelete(itemRef);
            if (deleteStatus != 0)
            {
                LogHelper.Quote.LogError($"SystemLoginCredentialStore.DeleteMacCredential delete failed: scope={scope}, user={userName}, status={deleteStatus}");
                return false;
            }

            return true;
        }
        finally
        {
            if (passwordData != IntPtr.Zero)
                SecKeychainItemFreeContent(IntPtr.Zero, passwordData);
            if (itemRef != IntPtr.Zero)
                CFRelease(itemRef);
        }
    }

    /// <summary>
    /// The native entry points are bound by absolute framework paths; where those frameworks are
    /// missing the calls throw, and the public methods catch that and return false.
    /// </summary>
    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainAddGenericPassword(
        IntPtr keychain,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        uint passwordLength,
        byte[] passwordData,
        out IntPtr itemRef);

    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainFindGenericPassword(
        IntPtr keychainOrArray,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        out uint passwordLength,
        out IntPtr passwordData,
        out IntPtr itemRef);

    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainItemModifyAttributesAndData(
        IntPtr itemRef,
        IntPtr attrList,
        uint length,
        byte[] data);

    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainItemDelete(IntPtr itemRef);

    /// <summary>
    /// Frees the password buffers returned by the find call; this class always passes a null
    /// attribute list.
    /// </summary>
    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainItemFreeContent(
        IntPtr attrList,
        IntPtr data);

    /// <summary>
    /// Releases the item references returned by the find and add calls.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRelease(IntPtr cf);
}
