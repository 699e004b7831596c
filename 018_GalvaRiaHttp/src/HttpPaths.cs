/*
 * Builds the file and directory paths used by the HTTP module under a per-platform config root,
 * creating each directory as a side effect of asking for it. On Windows the root is a config
 * folder beside the executable, and on macOS it is under the user's Application Support. On other
 * platforms it follows XDG_CONFIG_HOME, or falls back to .config in the user profile.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.Http;

/// <summary>
/// Http 模块统一持有的目录/配置路径解析入口。
/// 所有跨平台目录拼装都收口在模块内部，避免继续向 Helper.Util 泄漏 Http 专属路径契约。
/// </summary>
internal static class HttpPaths
{
    private const string AppFolderName = "GalvaRia";

    /// <summary>
    /// Only the containing directory is created; the file itself may not exist yet.
    /// </summary>
    public static string GetHttpReplaceConfigPath()
    {
        return Path.Combine(GetHttpConfigRoot(), "http-replace-config.json");
    }

    public static string GetHttpReplaceVisibleUrlTypesConfigPath()
    {
        return Path.Combine(GetHttpConfigRoot(), "http-replace-visible-url-types.json");
    }

    public static string GetFuturesDnsPath()
    {
        return Path.Combine(GetQuoteConnectivityConfigRoot(), "futures-dns.xml");
    }

    public static string GetDohStateDirectory()
    {
        return EnsureDirectory(Path.Combine(GetConfigRoot(), "doh-state"));
    }

    /// <summary>
    /// Unlike the other getters, this points into the application folder and does not create the
    /// directory.
    /// </summary>
    public static string GetDohPublicDirectory()
    {
        return Path.Combine(AppContext.BaseDirectory, "config", "doh", "public");
    }

    private static string GetConfigRoot()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return EnsureDirectory(Path.Combine(AppContext.BaseDirectory, "config"));
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return EnsureDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName,
                "config"));
        }

        var xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A blank variable is treated as unset.
        if (!string.IsNullOrWhiteSpace(xdgConfigHome))
        {
            return EnsureDirectory(Path.Combine(xdgConfigHome, AppFolderName, "config"));
        }

        return EnsureDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config",
            AppFolderName,
            "config"));
    }

    private static string GetQuoteConnectivityConfigRoot()
    {
        return EnsureDirectory(Path.Combine(GetConfigRoot(), "quote-connectivity"));
    }

    private static string GetHttpConfigRoot()
    {
        return EnsureDirectory(Path.Combine(GetConfigRoot(), "http-replace-test"));
    }

    private static string EnsureDirectory(string path)
    {
        // CreateDirectory does nothing for an existing directory and throws if it cannot create
        // one, so every getter that uses it can fail on an unwritable location.
        Directory.CreateDirectory(path);
        return path;
    }
}
