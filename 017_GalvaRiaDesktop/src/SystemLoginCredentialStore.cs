/*
 * Saves, reads and deletes one credential per scope and user name through the operating system.
 * Each public method normalizes its inputs and chooses the Windows or macOS branch at run time.
 * Any exception is logged and turned into false, so callers only ever see a success flag. Other
 * platforms are logged and get false. On Windows the credential is a DPAPI-encrypted file named by
 * a hash of the user name. On macOS it is a keychain generic password, with the scope as service
 * name and the user name as account name.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Logging;

namespace GalvaRia.Desktop
{
    /// <summary>
    /// Desktop 登录凭证安全存储实现：Windows 上使用账号级 DPAPI 文件，macOS 上使用钥匙串。
    /// </summary>
    internal sealed class SystemLoginCredentialStore : ILoginCredentialStore
    {
        /// <summary>
        /// Windows credential files live at
        /// AuthConfigDir/credentials/&lt;scope&gt;/&lt;hash&gt;.bin.
        /// </summary>
        private const string WindowsCredentialDirectoryName = "credentials";
        private const string WindowsCredentialFileExtension = ".bin";
        /// <summary>
        /// Passed as dwFlags to both DPAPI calls, so they fail rather than show any prompt.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;
        /// <summary>
        /// Keychain status treated as "no such item". Reads return false without logging, deletes
        /// count it as success, and saves take it as the cue to add a new item.
        /// </summary>
        private const int MacItemNotFound = -25300;

        /// <summary>
        /// Extra entropy passed to both protect and unprotect. Data protected with these bytes can
        /// only be decrypted with the same bytes, so changing them leaves existing files
        /// unreadable.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("GalvaRia.LoginCredentialStore.v1");

        /// <summary>
        /// Returns true only when a non-empty credential is found. On every false result, including
        /// invalid input, an unsupported platform or a caught exception, credential stays empty.
        /// </summary>
        public bool TryGetCredential(string scope, string userName, out string credential)
        {
            credential = string.Empty;

            if (!TryNormalizeInput(scope, userName, out string normalizedScope, out string normalizedUserName))
            {
                return false;
            }

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return TryGetWindowsCredential(normalizedScope, normalizedUserName, out credential);
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return TryGetMacCredential(normalizedScope, normalizedUserName, out credential);
                }

                LogHelper.Quote.LogInfo("SystemLoginCredentialStore.TryGetCredential: unsupported platform, scope=" + normalizedScope + ", user=" + normalizedUserName);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"SystemLoginCredentialStore.TryGetCredential failed: scope={normalizedScope}, user={normalizedUserName}, exception={ex}");
                return false;
            }
        }

        /// <summary>
        /// A null or empty credential is rejected before storage is touched. A whitespace-only
        /// credential is accepted.
        /// </summary>
        public bool SaveCredential(string scope, string userName, string credential)
        {
            if (!TryNormalizeInput(scope, userName, out string normalizedScope, out string normalizedUserName) || string.IsNullOrEmpty(credential))
            {
                return false;
            }

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return SaveWindowsCredential(normalizedScope, normalizedUserName, credential);
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return SaveMacCredential(normalizedScope, normalizedUserName, credential);
                }

                LogHelper.Quote.LogInfo("SystemLoginCredentialStore.SaveCredential: unsupported platform, scope=" + normalizedScope + ", user=" + normalizedUserName);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"SystemLoginCredentialStore.SaveCredential failed: scope={normalizedScope}, user={normalizedUserName}, exception={ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns true when nothing is stored to delete, on either platform, so deleting the same
        /// entry twice succeeds.
        /// </summary>
        public bool DeleteCredential(string scope, string userName)
        {
            if (!TryNormalizeInput(scope, userName, out string normalizedScope, out string normalizedUserName))
            {
                return false;
            }

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return DeleteWindowsCredential(normalizedScope, normalizedUserName);
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return DeleteMacCredential(normalizedScope, normalizedUserName);
                }

                LogHelper.Quote.LogInfo("SystemLoginCredentialStore.DeleteCredential: unsupported platform, scope=" + normalizedScope + ", user=" + normalizedUserName);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"SystemLoginCredentialStore.DeleteCredential failed: scope={normalizedScope}, user={normalizedUserName}, exception={ex}");
                return false;
            }
        }

        /// <summary>
        /// The scope is trimmed at both ends, but the user name only at the end. So " alice" and
        /// "alice" are different keys, while "alice " and "alice" share one. Null becomes empty,
        /// and empty or whitespace-only values fail.
        /// </summary>
        private static bool TryNormalizeInput(string scope, string userName, out string normalizedScope, out string normalizedUserName)
        {
            normalizedScope = scope?.Trim() ?? string.Empty;
            normalizedUserName = userName?.TrimEnd() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(normalizedScope) && !string.IsNullOrWhiteSpace(normalizedUserName);
        }

        private static bool TryGetWindowsCredential(string scope, string userName, out string credential)
        {
            credential = string.Empty;

            string filePath = GetWindowsCredentialPath(scope, userName, ensureScopeDirectory: false);
            if (!File.Exists(filePath))
            {
                return false;
            }

            // A file that DPAPI cannot decrypt for this user makes UnprotectForCurrentUser throw.
            // TryGetCredential catches that and returns false.
            byte[] encryptedBytes = File.ReadAllBytes(filePath);
            byte[] plaintextBytes = UnprotectForCurrentUser(encryptedBytes);
            credential = Encoding.UTF8.GetString(plaintextBytes);
            // A file that decrypts to empty text counts as no credential.
            return !string.IsNullOrEmpty(credential);
        }

        private static bool SaveWindowsCredential(string scope, string userName, string credential)
        {
            string filePath = GetWindowsCredentialPath(scope, userName, ensureScopeDirectory: true);
            byte[] plaintextBytes = Encoding.UTF8.GetBytes(credential);
            byte[] encryptedBytes = ProtectForCurrentUser(plaintextBytes);

            // Replaces any existing file for the same scope and user.
            File.WriteAllBytes(filePath, encryptedBytes);
            return true;
        }

        private static bool DeleteWindowsCredential(string scope, string userName)
        {
            string filePath = GetWindowsCredentialPath(scope, userName, ensureScopeDirectory: false);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // Returns true whether or not a file existed.
            return true;
        }

        private static string GetWindowsCredentialPath(string scope, string userName, bool ensureScopeDirectory)
        {
            // Only saving creates the scope folder. Reads and deletes just compute the path, and
            // File.Exists returns false when the folder is absent.
            string scopeDirectoryPath = ensureScopeDirectory ? EnsureWindowsScopeDirectory(scope) : GetWindowsScopeDirectory(scope);
            // Hashing maps any user name, including characters not allowed in file names, to a
            // fixed 64-character lowercase hex name plus .bin.
            string fileName = ComputeHash(userName) + WindowsCredentialFileExtension;
            return Path.Combine(scopeDirectoryPath, fileName);
        }

        private static string EnsureWindowsScopeDirectory(string scope)
        {
            string directoryPath = GetWindowsScopeDirectory(scope);
            return Directory.CreateDirectory(directoryPath).FullName;
        }

        private static string GetWindowsScopeDirectory(string scope)
        {
            string safeScope = MakeSafeSegment(scope);
            return Path.Combine(AppPaths.AuthConfigDir, WindowsCredentialDirectoryName, safeScope);
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_'. For example, a scope
        /// containing '/' or ':' gets '_' in that position, giving a usable single folder name.
        /// </summary>
        private static string MakeSafeSegment(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch);
            }

            return sb.ToString();
        }

        private static string ComputeHash(string value)
        {
            // Hashes the UTF-8 bytes of the value. Each of the 32 hash bytes becomes two lowercase
            // hex digits.
            byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
            var sb = new StringBuilder(hashBytes.Length * 2);
            foreach (byte chunk in hashBytes)
            {
                sb.Append(chunk.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Managed layout of the native blob that DPAPI reads and writes: a byte count followed by
        /// a pointer, in sequential order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn,
            string szDataDescr,
            ref DataBlob pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn,
            string? ppszDataDescr,
            ref DataBlob pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DataBlob pDataOut);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Copies the plaintext and the entropy into unmanaged buffers, asks DPAPI to encrypt for
        /// the current Windows user, and copies the result into a managed array. The finally block
        /// frees all three buffers on success and on failure. The inputs are released with
        /// FreeHGlobal because CreateBlob allocated them; the output is released with LocalFree
        /// because DPAPI allocated it.
        /// </summary>
        private static byte[] ProtectForCurrentUser(byte[] plaintextBytes)
        {
            DataBlob inBlob = CreateBlob(plaintextBytes);
            DataBlob entropyBlob = CreateBlob(DpapiEntropy);
            DataBlob outBlob = default;

            try
            {
                bool success = CryptProtectData(
                    ref inBlob,
                    null,
                    ref entropyBlob,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CryptProtectUiForbidden,
                    out outBlob);
                // A false return becomes an exception that carries the Win32 error code. The
                // public methods catch and log it.
                if (!success)
                {
                    throw new InvalidOperationException($"CryptProtectData failed. win32={Marshal.GetLastWin32Error()}");
                }

                return CopyFromBlob(outBlob);
            }
            finally
            {
                FreeAllocatedBlob(ref inBlob);
                FreeAllocatedBlob(ref entropyBlob);
                FreeLocalBlob(ref outBlob);
            }
        }

        /// <summary>
        /// Mirror of ProtectForCurrentUser, with the same entropy and the same buffer ownership.
        /// Decryption fails when the entropy or the user differs from when the data was protected.
        /// </summary>
        private static byte[] UnprotectForCurrentUser(byte[] encryptedBytes)
        {
            DataBlob inBlob = CreateBlob(encryptedBytes);
            DataBlob entropyBlob = CreateBlob(DpapiEntropy);
            DataBlob outBlob = default;

            try
            {
                bool success = CryptUnprotectData(
                    ref inBlob,
                    null,
                    ref entropyBlob,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CryptProtectUiForbidden,
                    out outBlob);
                if (!success)
                {
                    throw new InvalidOperationException($"CryptUnprotectData failed. win32={Marshal.GetLastWin32Error()}");
                }

                return CopyFromBlob(outBlob);
            }
            finally
            {
                FreeAllocatedBlob(ref inBlob);
                FreeAllocatedBlob(ref entropyBlob);
                FreeLocalBlob(ref outBlob);
            }
        }

        /// <summary>
        /// Allocates unmanaged memory of the array's length and copies the bytes in. The caller
        /// must release it with FreeAllocatedBlob.
        /// </summary>
        private static DataBlob CreateBlob(byte[] bytes)
        {
            var blob = new DataBlob
            {
                cbData = bytes.Length,
                pbData = Marshal.AllocHGlobal(bytes.Length)
            };
            Marshal.Copy(bytes, 0, blob.pbData, bytes.Length);
            return blob;
        }

        /// <summary>
        /// Copies cbData bytes out of the native buffer into a new array. The native buffer itself
        /// is not freed here.
        /// </summary>
        private static byte[] CopyFromBlob(DataBlob blob)
        {
            byte[] bytes = new byte[blob.cbData];
            Marshal.Copy(blob.pbData, bytes, 0, blob.cbData);
            return bytes;
        }

        /// <summary>
        /// Clears the pointer after freeing, so calling this twice on the same blob does nothing.
        /// </summary>
        private static void FreeAllocatedBlob(ref DataBlob blob)
        {
            if (blob.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(blob.pbData);
                blob.pbData = IntPtr.Zero;
            }

            blob.cbData = 0;
        }

        /// <summary>
        /// Used for the output buffers that DPAPI fills, which are released with LocalFree. A blob
        /// still holding a zero pointer, as when the call failed, is skipped.
        /// </summary>
        private static void FreeLocalBlob(ref DataBlob blob)
        {
            if (blob.pbData != IntPtr.Zero)
            {
                LocalFree(blob.pbData);
                blob.pbData = IntPtr.Zero;
            }

            blob.cbData = 0;
        }

        /// <summary>
        /// Keychain functions from the Security framework. In the calls below, a zero keychain
        /// argument lets the system use its default keychain.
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

        [DllImport("/System/Library/Frameworks/Security.framework/Security")]
        private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern void CFRelease(IntPtr cf);

        /// <summary>
        /// Looks up the item by service (the scope) and account (the user name). Both are passed as
        /// UTF-8 bytes with explicit lengths.
        /// </summary>
        private static bool TryGetMacCredential(string scope, string userName, out string credential)
        {
            credential = string.Empty;

            byte[] serviceNameBytes = Encoding.UTF8.GetBytes(scope);
            byte[] accountNameBytes = Encoding.UTF8.GetBytes(userName);

            IntPtr passwordPtr = IntPtr.Zero;
            IntPtr itemRef = IntPtr.Zero;
            int status = SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)serviceNameBytes.Length,
                serviceNameBytes,
                (uint)accountNameBytes.Length,
                accountNameBytes,
                out uint passwordLength,
                out passwordPtr,
                out itemRef);

            // The try block starts after the lookup, so the finally frees the returned password
            // buffer and releases the item reference on every outcome.
            try
            {
                // A missing item is an ordinary miss and is not logged. Any other non-zero status
                // is logged as an error.
                if (status == MacItemNotFound)
                {
                    return false;
                }

                if (status != 0)
                {
                    LogHelper.Quote.LogError($"SystemLoginCredentialStore.TryGetMacCredential failed: scope={scope}, user={userName}, status={status}");
                    return false;
                }

                // Copies passwordLength bytes out of the keychain buffer before the finally block
                // frees it.
                byte[] passwordBytes = new byte[passwordLength];
                Marshal.Copy(passwordPtr, passwordBytes, 0, (int)passwordLength);
                credential = Encoding.UTF8.GetString(passwordBytes);
                return !string.IsNullOrEmpty(credential);
            }
            finally
            {
                if (passwordPtr != IntPtr.Zero)
                {
                    SecKeychainItemFreeContent(IntPtr.Zero, passwordPtr);
                }

                if (itemRef != IntPtr.Zero)
                {
                    CFRelease(itemRef);
                }
            }
        }

        /// <summary>
        /// Updates the item in place when one already exists for this service and account;
        /// otherwise adds a new one. A lookup failure other than not-found stops the save.
        /// </summary>
        private static bool SaveMacCredential(string scope, string userName, string credential)
        {
            byte[] serviceNameBytes = Encoding.UTF8.GetBytes(scope);
            byte[] accountNameBytes = Encoding.UTF8.GetBytes(userName);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(credential);

            IntPtr existingPassword = IntPtr.Zero;
            IntPtr existingItemRef = IntPtr.Zero;
            int findStatus = SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)serviceNameBytes.Length,
                serviceNameBytes,
                (uint)accountNameBytes.Length,
                accountNameBytes,
                out _,
                out existingPassword,
                out existingItemRef);

            try
            {
                // Only the password data is replaced. A zero attribute list leaves the item's
                // attributes unchanged.
                if (findStatus == 0)
                {
                    int modifyStatus = SecKeychainItemModifyAttributesAndData(
                        existingItemRef,
                        IntPtr.Zero,
                        (uint)passwordBytes.Length,
                        passwordBytes);
                    if (modifyStatus != 0)
                    {
                        LogHelper.Quote.LogError($"SystemLoginCredentialStore.SaveMacCredential update failed: scope={scope}, user={userName}, status={modifyStatus}");
                        return false;
                    }

                    return true;
                }

                // Passing this check means the item was not found. The finally block frees the
                // lookup results, and control then continues to the add below.
                if (findStatus != MacItemNotFound)
                {
                    LogHelper.Quote.LogError($"SystemLoginCredentialStore.SaveMacCredential lookup failed: scope={scope}, user={userName}, status={findStatus}");
                    return false;
                }
            }
            finally
            {
                if (existingPassword != IntPtr.Zero)
                {
                    SecKeychainItemFreeContent(IntPtr.Zero, existingPassword);
                }

                if (existingItemRef != IntPtr.Zero)
                {
                    CFRelease(existingItemRef);
                }
            }

            // Reached only after the lookup reported not-found.
            int addStatus = SecKeychainAddGenericPassword(
                IntPtr.Zero,
                (uint)serviceNameBytes.Length,
                serviceNameBytes,
                (uint)accountNameBytes.Length,
                accountNameBytes,
                (uint)passwordBytes.Length,
                passwordBytes,
                out IntPtr itemRef);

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
                // The new item's reference is released whether or not the add succeeded.
                if (itemRef != IntPtr.Zero)
                {
                    CFRelease(itemRef);
                }
            }
        }

        /// <summary>
        /// Deleting needs an item reference, so the item is looked up first. A missing item counts
        /// as already deleted.
        /// </summary>
        private static bool DeleteMacCredential(string scope, string userName)
        {
            byte[] serviceNameBytes = Encoding.UTF8.GetBytes(scope);
            byte[] accountNameBytes = Encoding.UTF8.GetBytes(userName);

            IntPtr passwordPtr = IntPtr.Zero;
            IntPtr itemRef = IntPtr.Zero;
            int findStatus = SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)serviceNameBytes.Length,
                serviceNameBytes,
                (uint)accountNameBytes.Length,
                accountNameBytes,
                out _,
                out passwordPtr,
                out itemRef);

            try
            {
                if (findStatus == MacItemNotFound)
                {
                    return true;
                }

                if (findStatus != 0)
                {
                    LogHelper.Quote.LogError($"SystemLoginCredentialStore.DeleteMacCredential lookup failed: scope={scope}, user={userName}, status={findStatus}");
                    return false;
                }

                // Removes the item from the keychain. Its reference is still released in the
                // finally block.
                int deleteStatus = SecKeychainItemDelete(itemRef);
                if (deleteStatus != 0)
                {
                    LogHelper.Quote.LogError($"SystemLoginCredentialStore.DeleteMacCredential delete failed: scope={scope}, user={userName}, status={deleteStatus}");
                    return false;
                }

                return true;
            }
            finally
            {
                if (passwordPtr != IntPtr.Zero)
                {
                    SecKeychainItemFreeContent(IntPtr.Zero, passwordPtr);
                }

                if (itemRef != IntPtr.Zero)
                {
                    CFRelease(itemRef);
                }
            }
        }
    }
}
