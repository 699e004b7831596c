/*
 * Calls Program's non-public static TryLockTestBundle through reflection and checks when a test
 * bundle may start. With no marker file, it starts without a lock. With the marker text package,
 * it is refused. With the marker text desktop and XDG_DATA_HOME set to a temp folder, the first
 * call gets a lock stream and a second call is refused until that stream is disposed. The
 * environment variable, the marker and an empty Resources folder are restored afterwards.
 */
using System.Reflection;
using GalvaRia.FenvoTix.Desktop;
using Xunit;

namespace GalvaRia.Tests.FenvoTixDesktop;

public class TestBundleLockTests
{
    /// <summary>
    /// The method has an out bool parameter. Invoke writes that value back into arguments[0], which
    /// is read after the call together with the returned stream.
    /// </summary>
    private static (FileStream? Lock, bool CanStart) TryLockTestBundle()
    {
        var method = typeof(Program).GetMethod("TryLockTestBundle", BindingFlags.NonPublic | BindingFlags.Static)!;
        var arguments = new object?[] { null };
        var stream = (FileStream?)method.Invoke(null, arguments);
        return (stream, (bool)arguments[0]!);
    }

    [Fact]
    public void AMarkedTestBundleStartsOnlyWhileNoOtherInstanceHoldsItsLock()
    {
        // Program looks for the marker in a Resources folder beside the executable's folder.
        var resources = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources"));
        var marker = Path.Combine(resources, "galvaria-ai-test-package");
        var dataHome = Directory.CreateTempSubdirectory("galvaria-ai-lock-").FullName;
        var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Assert.False(File.Exists(marker));
            // Without a marker the bundle may start and no lock stream is returned.
            Assert.Equal((null, true), TryLockTestBundle());

            Directory.CreateDirectory(resources);
            // A per-package bundle started without an instance folder is refused.
            File.WriteAllText(marker, "package");
            Assert.Equal((null, false), TryLockTestBundle());

            File.WriteAllText(marker, "desktop");
            // XDG_DATA_HOME is set to the temp folder before the desktop case. The finally block
            // puts back its earlier value, including null.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            var (first, firstCanStart) = TryLockTestBundle();
            using (first)
            {
                Assert.True(firstCanStart);
                Assert.NotNull(first);
                // While first is still open, a second attempt is refused and gets no stream.
                Assert.Equal((null, false), TryLockTestBundle());
            }

            // Disposing first released the lock, so a new attempt may start. Its stream, if any,
            // is disposed at once.
            var (next, nextCanStart) = TryLockTestBundle();
            next?.Dispose();
            Assert.True(nextCanStart);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            File.Delete(marker);
            // Resources is deleted only when it is empty, so a folder that already held other
            // entries survives.
            if (Directory.Exists(resources) && !Directory.EnumerateFileSystemEntries(resources).Any())
                Directory.Delete(resources);
            Directory.Delete(dataHome, recursive: true);
        }
    }
}
