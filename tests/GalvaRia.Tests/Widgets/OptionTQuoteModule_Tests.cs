using Avalonia;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using GalvaRia.Widgets.OptionT;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Widgets;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class OptionTQuoteModule_Tests
{
    [Fact]
    public void OptionTQuoteKeyMakesTheOptionBoardWidget()
    {
        HeadlessSession.Run(() =>
        {
            // The board looks up the quote services as the futures terminal sets them up.
            GalvaRia.Desktop.Startup.RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
            using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            try
            {
                QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(provider.GetRequiredService<IQuoteAuthRuntime>());
                // The board reads the program's theme metrics as it is built.
                ThemeManager.Current.Initialize(Application.Current!);
                var widget = ModuleHost.CreateWidget(WidgetKeys.OptionTQuote);
                Assert.IsType<OptionTQuoteView>(widget.Content);

                // As the market page's 期权 board restores it.
                ((IWidgetPersistentConfigurable)widget).RestoreWidgetConfigJson("{\"SelectionRole\":1}");
                Assert.Equal(SecuritySelectionRole.Sender, widget.SecuritySelectionRole);
            }
            finally
            {
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }
}
