/*
 * Decides whether the process is restricted by checking for a sandbox container id, and limits
 * remote instruction keys to a fixed allow-list. It also reads the container home directory
 * through the Objective-C runtime.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalvaRia.Util;

public static class HdpDistributionPolicy
{
  public static bool IsRestricted => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID"));

  public static bool IsAppStoreCommandAllowed(string key)
  {
    // Matching is exact and case-sensitive.
    return key is "BASE_DNS_EMERGENCY" or "SHOW_MSG" or "BASE_SHOW_MSG" or "CLEAR_CACHE" or "BASE_CLEAR_CACHE" or "CHANGE_LOGLEVEL" or "client_log_update_level";
  }

  public static string FilterAppInstructions(string instructions)
  {
    // Empty entries are dropped but spacing is not trimmed. "SHOW_MSG,,FOO,CLEAR_CACHE" becomes
    // "SHOW_MSG,CLEAR_CACHE", while " SHOW_MSG" would be removed.
    return string.Join(',', instructions.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(IsAppStoreCommandAllowed));
  }

  public static string GetMacContainerHome()
  {
    // Sends UTF8String to the NSString returned by NSHomeDirectory; a null result pointer becomes
    // an exception.
    return Marshal.PtrToStringUTF8(SendMessage(NSHomeDirectory(), GetSelector("UTF8String"))) ?? throw new InvalidOperationException("Application container home unavailable.");
  }

  [DllImport("/System/Library/Frameworks/Foundation.framework/Foundation", EntryPoint = "NSHomeDirectory")]
  static extern IntPtr NSHomeDirectory();

  [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
  static extern IntPtr GetSelector([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

  [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
  static extern IntPtr SendMessage(IntPtr receiver, IntPtr selector);
}
