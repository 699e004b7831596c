/*
 * Builds per-user file and directory paths under a platform-specific data root. Every directory is
 * created as its path is built, so callers can write at once. Each public method goes from the
 * root, to the sanitized user folder, to "multi", and optionally to "td", repeating the
 * CreateDirectory calls on every call.
 */
namespace App.ConditionalOrder;

internal static class UserDataPaths
{
    private const string AppName = "GalvaRia";

    public static string GetMultiDirectory(string userOrAccount)
    {
        return Ensure(Path.Combine(ZuHuData(userOrAccount), "multi"));
    }

    public static string GetMultiFilePath(string userOrAccount)
    {
        return Path.Combine(GetMultiDirectory(userOrAccount), "multi.json");
    }

    public static string GetGroupFilePath(string userOrAccount)
    {
        return Path.Combine(GetMultiDirectory(userOrAccount), "group.json");
    }

    public static string GetTdDirectory(string userOrAccount)
    {
        return Ensure(Path.Combine(GetMultiDirectory(userOrAccount), "td"));
    }

    public static string GetTdDayFilePath(string userOrAccount, DateTime time)
    {
        // One file per calendar day, named from the given time as yyyyMMdd.json.
        return Path.Combine(GetTdDirectory(userOrAccount), time.ToString("yyyyMMdd") + ".json");
    }

    public static string GetConditionParentOrdersPath(string userOrAccount)
    {
        return Path.Combine(GetMultiDirectory(userOrAccount), "condition-parent-orders.json");
    }

    private static string AppDataRoot()
    {
        // On Windows the data sits beside the executable. macOS uses Library/Application Support
        // under the home folder, and other systems use XDG_DATA_HOME or ~/.local/share.
        if (OperatingSystem.IsWindows())
        {
            return Ensure(Path.Combine(AppContext.BaseDirectory, "users"));
        }

        if (OperatingSystem.IsMacOS())
        {
            return Ensure(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppName,
                "users"));
        }

        var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An unset or blank XDG_DATA_HOME falls through to the home-folder default.
        if (!string.IsNullOrWhiteSpace(xdgDataHome))
        {
            return Ensure(Path.Combine(xdgDataHome, AppName, "users"));
        }

        return Ensure(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local",
            "share",
            AppName,
            "users"));
    }

    private static string ZuHuData(string userOrAccount)
    {
        return Ensure(Path.Combine(AppDataRoot(), SafeName(userOrAccount)));
    }

    private static string Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    private static string SafeName(string value)
    {
        // Blank names throw, so user data never lands directly in the shared users folder.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("User scoped paths require a real account or user name.", nameof(value));
        }

        // Each character invalid in a file name becomes '-', so "a/b" gives the folder "a-b". Two
        // different names can map to the same folder.
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '-');
        }

        return value.Trim();
    }
}
