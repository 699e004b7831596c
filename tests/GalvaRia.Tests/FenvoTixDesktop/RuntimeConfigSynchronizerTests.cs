/*
 * Uses a temp tree to check the FenvoTix desktop SyncRuntimeConfig. The shipped gms, logging and
 * default-layouts folders under app/config must reach the user folder. A file that differs is
 * replaced, a byte-equal file keeps its write time, and a user-only file stays. Neither secrets
 * nor quote-connectivity appears. A second call, with the runtime folder pointed at app/config
 * itself, must leave the shipped files intact.
 */
using GalvaRia.FenvoTix.Desktop.Startup;
using Xunit;

namespace GalvaRia.Tests.FenvoTixDesktop;

public class RuntimeConfigSynchronizerTests
{
    /// <summary>
    /// Writes text at root/relativePath, creating any missing parent folders first, and returns the
    /// full path.
    /// </summary>
    private static string Write(string root, string relativePath, string text)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ShippedFoldersReachTheUserFolderChangedFilesAreReplacedAndEqualOrOwnFilesAreLeft()
    {
        var root = Directory.CreateTempSubdirectory("galvaria-ai-sync-").FullName;
        try
        {
            var app = Path.Combine(root, "app");
            Write(app, "config/gms/nested/env.json", "{}");
            Write(app, "config/logging/log.xml", "<Shipped />");
            Write(app, "config/default-layouts/main.json", "[1]");
            Write(app, "config/secrets/key.txt", "not shipped");
            var user = Path.Combine(root, "user");
            // Same length as the shipped file, so only the byte comparison tells them apart.
            var edited = Write(user, "logging/log.xml", "<Changed />");
            var equal = Write(user, "default-layouts/main.json", "[1]");
            // A fixed old timestamp shows whether the byte-equal file was rewritten, since a copy
            // would give it a new write time.
            var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(equal, stamp);
            var own = Write(user, "gms/own.json", "own");

            RuntimeConfigSynchronizer.SyncRuntimeConfig(app, user);

            Assert.Equal("{}", File.ReadAllText(Path.Combine(user, "gms", "nested", "env.json")));
            Assert.Equal("<Shipped />", File.ReadAllText(edited));
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(equal));
            Assert.Equal("own", File.ReadAllText(own));
            // secrets exists under app/config but must not reach the user folder.
            Assert.False(Directory.Exists(Path.Combine(user, "secrets")));
            // quote-connectivity was not shipped in this tree, so the sync must not create it
            // either.
            Assert.False(Directory.Exists(Path.Combine(user, "quote-connectivity")));

            // A runtime folder that is the install's own config folder is never copied onto itself.
            RuntimeConfigSynchronizer.SyncRuntimeConfig(app, Path.Combine(app, "config"));
            Assert.Equal("<Shipped />", File.ReadAllText(Path.Combine(app, "config", "logging", "log.xml")));
        }
        finally
        {
            // The temp tree is removed even if an assertion fails.
            Directory.Delete(root, recursive: true);
        }
    }
}
