/*
 * Configures the product storage scope and checks that the data-center and auth-center config
 * files resolve inside its config folder.
 */
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util.Paths;
using Xunit;

namespace GalvaRia.Tests.ServiceBase;

public class ServiceBaseStorageScopeTests
{
    [Fact]
    public void QuoteAndAuthConfigLieInTheScopedProductFolder()
    {
        // As the AI terminal's Main configures it: its start copies config/ into GalvaRiaAi.
        ProductStorageScope.Configure("GalvaRia", "GalvaRiaAi", "GalvaRiaAI");
        // The expected root is the Library/Application Support folder under the user profile,
        // named by Configure's second argument.
        var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "GalvaRiaAi", "config");

        Assert.Equal(Path.Combine(config, "quote-connectivity", "data-center.xml"), DataCenterWorkspaceConfig.GetConfigPath());
        Assert.Equal(Path.Combine(config, "auth", "auth-center-environment.xml"), AuthCenterEnvironmentConfig.GetConfigPath());
    }
}
