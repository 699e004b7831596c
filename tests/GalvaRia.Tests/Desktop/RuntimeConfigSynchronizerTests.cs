/*
 * Uses a temp tree to check SyncRuntimeConfig: the shipped quote-connectivity folder under
 * app/config must reach the runtime folder, nested files included. A locally edited copy is
 * overwritten, a runtime-only file stays in place, and no logging folder is created.
 */
using GalvaRia.Desktop.Startup;
using Xunit;

namespace GalvaRia.Tests.Desktop;

public class RuntimeConfigSynchronizerTests
{
    [Fact]
    public void ShippedConfigReachesTheRuntimeFolderAndOverwritesLocalEditsButOtherFilesStay()
    {
        var root = Directory.CreateTempSubdirectory("galvaria-sync-").FullName;
        try
        {
            // shipped is the nested subfolder. data-center.xml is written one level up, directly
            // in quote-connectivity.
            var shipped = Path.Combine(root, "app", "config", "quote-connectivity", "nested");
            Directory.CreateDirectory(shipped);
            File.WriteAllText(Path.Combine(shipped, "..", "data-center.xml"), "<DataCenter />");
            File.WriteAllText(Path.Combine(shipped, "extra.xml"), "<Extra />");
            var runtime = Path.Combine(root, "user");
            // The runtime copy of data-center.xml starts with different content, so the assertion
            // below shows that the shipped file overwrote it.
            var edited = Path.Combine(runtime, "quote-connectivity", "data-center.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(edited)!);
            File.WriteAllText(edited, "<Edited />");
            var ownFile = Path.Combine(runtime, "quote-connectivity", "own.xml");
            File.WriteAllText(ownFile, "<Own />");

            RuntimeConfigSynchronizer.SyncRuntimeConfig(Path.Combine(root, "app"), runtime);

            Assert.Equal("<DataCenter />", File.ReadAllText(edited));
            Assert.Equal("<Extra />", File.ReadAllText(Path.Combine(runtime, "quote-connectivity", "nested", "extra.xml")));
            Assert.Equal("<Own />", File.ReadAllText(ownFile));
            Assert.False(Directory.Exists(Path.Combine(runtime, "logging")));
        }
        finally
        {
            // Removes the whole temp tree even when an assertion fails.
            Directory.Delete(root, recursive: true);
        }
    }
}
