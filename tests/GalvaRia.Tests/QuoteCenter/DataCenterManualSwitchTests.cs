/*
 * Builds the desktop application's service container, after syncing the runtime config into the
 * config directory, and installs it as the ServiceLocator provider. The quote protocol host is
 * then configured with the auth runtime. A manual switch to an unknown session tag toward a
 * loopback endpoint must report failure.
 */
using System.Net;
using GalvaRia.Business.Paths;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.QuoteCenter.Data;
using GalvaRia.ServiceBase.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.QuoteCenter;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class DataCenterManualSwitchTests
{
    [Fact]
    public async Task SwitchToUnknownSessionTagGivesFailedLogin()
    {
        GalvaRia.Desktop.Startup.RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
        using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
        ServiceLocator.SetServiceProvider(provider);
        try
        {
            QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(provider.GetRequiredService<IQuoteAuthRuntime>());
            var dataCenter = provider.GetRequiredService<DataCenter>();

            var result = await dataCenter.ManuSwitchSession("NO_SUCH_TAG", new IPEndPoint(IPAddress.Loopback, 9));

            Assert.False(result.IsSuccess);
        }
        finally
        {
            // Installs an empty provider so later tests cannot resolve services from this test's
            // container, which the using block disposes.
            ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
        }
    }
}
