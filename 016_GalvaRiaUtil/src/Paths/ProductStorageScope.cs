namespace GalvaRia.Util.Paths;

/// <summary>
/// Keeps the storage of one product apart from another that shares the same libraries. The AI
/// terminal calls Configure("GalvaRia", "GalvaRiaAi", "GalvaRiaAI") first thing in Main, so every
/// path that the shared code builds under the ".../GalvaRia" folder goes to ".../GalvaRiaAi" and
/// its logs go to ~/Library/Logs/GalvaRiaAI. Without Configure (the futures terminal) every path
/// stays as the caller gives it.
/// </summary>
public static class ProductStorageScope
{
    private sealed record Scope(string DefaultFolderName, string StorageFolderName, string LogFolderName);

    private static volatile Scope? _scope;

    /// <summary>
    /// Maps the shared folder name <paramref name="defaultFolderName"/> to this product's
    /// <paramref name="storageFolderName"/> for storage and <paramref name="logFolderName"/> for logs.
    /// Call it before anything reads a storage path.
    /// </summary>
    public static void Configure(string defaultFolderName, string storageFolderName, string logFolderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultFolderName);
        ArgumentException.ThrowIfNullOrWhiteSpace(storageFolderName);
        ArgumentException.ThrowIfNullOrWhiteSpace(logFolderName);
        _scope = new Scope(defaultFolderName, storageFolderName, logFolderName);
    }

    /// <summary>
    /// Joins <paramref name="segments"/> under <paramref name="root"/>. When a scope is configured
    /// and the root's last folder is the shared folder name, that folder is swapped for the
    /// product's: "/Users/a/Library/Application Support/GalvaRia" + "config" gives
    /// ".../Application Support/GalvaRiaAi/config". Any other root, such as an instance root, is
    /// kept as it is.
    /// </summary>
    public static string Combine(string root, params string[] segments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var scope = _scope;
        if (scope != null)
        {
            var trimmed = Path.TrimEndingDirectorySeparator(root);
            if (string.Equals(Path.GetFileName(trimmed), scope.DefaultFolderName, StringComparison.Ordinal))
            {
                root = Path.Combine(Path.GetDirectoryName(trimmed) ?? string.Empty, scope.StorageFolderName);
            }
        }

        var parts = new string[segments.Length + 1];
        parts[0] = root;
        segments.CopyTo(parts, 1);
        return Path.Combine(parts);
    }

    /// <summary>
    /// The per-user log folder, ~/Library/Logs/&lt;name&gt;. The name is the configured log folder
    /// when <paramref name="appFolderName"/> is the shared folder name, else the name given.
    /// The folder is not created here.
    /// </summary>
    public static string GetLogRoot(string appFolderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appFolderName);
        var scope = _scope;
        var folderName = scope != null && string.Equals(appFolderName, scope.DefaultFolderName, StringComparison.Ordinal)
            ? scope.LogFolderName
            : appFolderName;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library",
            "Logs",
            folderName);
    }
}
