/*
 * Copies shipped configuration files from the app's config folder into a runtime config directory
 * for four named subfolders. Each subfolder is walked recursively, and a file is copied only when
 * its target is missing or its bytes differ. Unchanged targets are left alone, while edited ones
 * are overwritten with the shipped version. Source subfolders that do not exist are skipped.
 */
using System.IO;

namespace GalvaRia.FenvoTix.Desktop.Startup;

internal static class RuntimeConfigSynchronizer
{
    private static readonly string[] ShippedRuntimeConfigDirectories =
    {
        "quote-connectivity",
        "logging",
        "default-layouts",
        "gms",
    };

    public static void SyncRuntimeConfig(string baseDirectory, string runtimeConfigDirectory)
    {
        foreach (var directoryName in ShippedRuntimeConfigDirectories)
            SyncConfigDirectory(baseDirectory, runtimeConfigDirectory, directoryName);
    }

    private static void SyncConfigDirectory(string baseDirectory, string runtimeConfigDirectory, string directoryName)
    {
        var sourceDirectory = Path.Combine(baseDirectory, "config", directoryName);
        var targetDirectory = Path.Combine(runtimeConfigDirectory, directoryName);
        if (!Directory.Exists(sourceDirectory))
            return;

        foreach (var sourceFile in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps the layout: base/config/logging/a/b.json lands at
            // runtime/logging/a/b.json.
            var relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
            var targetFile = Path.Combine(targetDirectory, relativePath);
            var targetParent = Path.GetDirectoryName(targetFile);
            Directory.CreateDirectory(targetParent!);

            SyncFileIfNeeded(sourceFile, targetFile);
        }
    }

    private static void SyncFileIfNeeded(string sourceFile, string targetFile)
    {
        // When source and target resolve to the same path (compared case-insensitively), nothing
        // is copied.
        if (string.Equals(Path.GetFullPath(sourceFile), Path.GetFullPath(targetFile), StringComparison.OrdinalIgnoreCase))
            return;

        if (!File.Exists(targetFile) || !FileContentEquals(sourceFile, targetFile))
            File.Copy(sourceFile, targetFile, overwrite: true);
    }

    private static bool FileContentEquals(string leftFile, string rightFile)
    {
        var leftInfo = new FileInfo(leftFile);
        var rightInfo = new FileInfo(rightFile);
        if (!leftInfo.Exists || !rightInfo.Exists)
            return false;

        // The lengths are compared first, so most changed files are caught without reading any
        // bytes.
        if (leftInfo.Length != rightInfo.Length)
            return false;

        using var leftStream = File.OpenRead(leftFile);
        using var rightStream = File.OpenRead(rightFile);
        while (true)
        {
            var leftByte = leftStream.ReadByte();
            var rightByte = rightStream.ReadByte();
            if (leftByte != rightByte)
                return false;

            // Because the lengths match, both streams reach -1 together; getting there with no
            // mismatch means the contents are identical.
            if (leftByte < 0)
                return true;
        }
    }
}
