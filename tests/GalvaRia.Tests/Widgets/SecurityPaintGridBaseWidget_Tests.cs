using GalvaRia.Business.Paths;
using GalvaRia.Model;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets.SecurityPaintGrid;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Widgets;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class SecurityPaintGridBaseWidget_Tests
{
    /// <summary>
    /// When the option grid switches from one exchange's markets to another's, the new source it
    /// announces no longer carries the full list loaded for the previous markets.
    /// </summary>
    [Fact]
    public void LocalMarketsChange_announcesTheNewSourceWithoutThePreviousFullList()
    {
        HeadlessSession.Run(() =>
        {
            GalvaRia.UI.ThemeManager.Current.Initialize(Avalonia.Application.Current!);
            GalvaRia.Desktop.Startup.RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
            using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(provider.GetRequiredService<IQuoteAuthRuntime>());
            var grid = new SecurityPaintGridBaseWidget();
            try
            {
                grid.LocalMarkets = [Markets.SHOption];
                grid.CachedFullSecurityList = [new Security("SH", "10000001")];
                List<Security>? announcedFullList = [];
                grid.SecuritiesStateChanged += (_, _) => announcedFullList = grid.CachedFullSecurityList;

                grid.LocalMarkets = [Markets.SHENFOption];

                Assert.Null(announcedFullList);
            }
            finally
            {
                grid.Dispose();
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }
}
