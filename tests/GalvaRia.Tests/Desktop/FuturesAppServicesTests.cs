/*
 * Builds the desktop App's service provider in a headless session and checks that every interface
 * in a fixed list resolves to a non-null service. Setup follows App's order: the shipped config is
 * synced into the config folder, the provider goes to ServiceLocator, and then the quote protocol
 * host is configured from the quote auth runtime. ServiceLocator is process-wide, so the class
 * joins the CurrentUser collection and resets the locator afterwards.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Interface.Update;
using GalvaRia.Interface.WatchList;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Desktop;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class FuturesAppServicesTests
{
    [Fact]
    public void AppResolvesEveryServiceThatTheFuturesScreensLookUp()
    {
        // Every type here must resolve. A new lookup by a futures screen belongs in this list so
        // that a missing registration fails this test.
        Type[] lookedUp =
        {
            typeof(ISecuritySearchControllerFactory), typeof(IPanelSecuritySearchControllerFactory), typeof(IWatchListService),
            typeof(IQuoteMarkService), typeof(INoteService), typeof(ISecuritySelectionDispatcher), typeof(ITradeLoginService),
            typeof(ITradeCallerService), typeof(IUserTradeLogService), typeof(IOrderParentService), typeof(ITradeSettingsAccessor),
            typeof(IQuoteConnectionSiteService), typeof(IQuoteMarketInitialNotificationService), typeof(ICloudWarnService),
            typeof(IDrawLineCloudSyncService), typeof(IUpdateFlowCoordinator), typeof(IUpdatePolicy), typeof(GalvaRia.Business.ICbasReporter),
            typeof(IStockConnectFundService), typeof(GalvaRia.Interface.Network.IWebViewDohService), typeof(ICondiOrderOpService),
            typeof(IConditionSignService), typeof(IMarginService), typeof(ITradeLineDataSource), typeof(ISecurityNoteWindowService),
            typeof(IIndicatorWorkspaceService), typeof(GalvaRia.Interface.GridHeader.IGridHeaderSettingsDialogService),
        };
        HeadlessSession.Run(() =>
        {
            // As App does: the shipped config reaches the config folder, the provider goes to
            // ServiceLocator, then the quote protocol gets its host.
            GalvaRia.Desktop.Startup.RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
            // The provider is disposed when the lambda ends, which is after the finally block has
            // already swapped it out of ServiceLocator.
            using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            try
            {
                // GetRequiredService throws if IQuoteAuthRuntime is not registered, which fails
                // the test before the list is checked.
                QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(provider.GetRequiredService<IQuoteAuthRuntime>());
                // Assert.All checks every type and reports each one that resolves to null, not
                // only the first.
                Assert.All(lookedUp, type => Assert.NotNull(provider.GetService(type)));
            }
            finally
            {
                // An empty provider replaces the real one, so later tests in the collection never
                // resolve from a disposed provider.
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }
}
