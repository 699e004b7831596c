/*
 * Checks the storage scope set by Configure. Paths under the shared folder move to the scoped
 * folder and other roots are left alone. The log root is renamed only for the configured product
 * name.
 */
using GalvaRia.Util.Paths;
using Xunit;

namespace GalvaRia.Tests.Util;

public class ProductStorageScopeTests
{
    [Fact]
    public void ConfiguredScopeMovesOnlyTheSharedFolderAndItsLogs()
    {
        // The AI terminal's Main configures the scope this way; the futures terminal never does.
        ProductStorageScope.Configure("GalvaRia", "GalvaRiaAi", "GalvaRiaAI");
        var support = Path.Combine("/home/u", "Application Support");

        Assert.Equal(Path.Combine(support, "GalvaRiaAi", "config", "auth"),
            ProductStorageScope.Combine(Path.Combine(support, "GalvaRia"), "config", "auth"));
        // A trailing separator on the base path still maps to the scoped folder.
        Assert.Equal(Path.Combine(support, "GalvaRiaAi", "users"),
            ProductStorageScope.Combine(Path.Combine(support, "GalvaRia") + Path.DirectorySeparatorChar, "users"));
        // A root outside the shared folder passes through unchanged.
        Assert.Equal(Path.Combine("/tmp/inst", "config"), ProductStorageScope.Combine("/tmp/inst", "config"));
        Assert.EndsWith(Path.Combine("Library", "Logs", "GalvaRiaAI"), ProductStorageScope.GetLogRoot("GalvaRia"));
        // Any other product name keeps its own log folder.
        Assert.EndsWith(Path.Combine("Library", "Logs", "Other"), ProductStorageScope.GetLogRoot("Other"));
    }
}
