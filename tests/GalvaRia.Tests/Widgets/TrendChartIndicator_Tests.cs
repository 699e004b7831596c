/*
 * Builds a trend chart through its module inside a headless session, with the desktop app's
 * services installed in the process-wide locator and a user name set. It then reads the widget's
 * private activation coordinator through reflection and checks that the default volume indicator
 * runs on the special plug-in runtime. The finally block clears the user name and resets the
 * locator so that later tests in the same collection start without this setup.
 */
using System.Reflection;
using Avalonia;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Widgets;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class TrendChartIndicator_Tests
{
    [Fact]
    public void DefaultVolumeRunsThroughItsPlugInOnceTheModuleHandsTheFactory()
    {
        HeadlessSession.Run(() =>
        {
            GalvaRia.Desktop.Startup.RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
            using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            GalvaRia.Business.Authentication.CurrentUser.UserName = "trader01"; // the chart keeps its preferences per user
            try
            {
                // The quote protocol host gets the auth runtime from this same provider before any
                // widget is created.
                QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(provider.GetRequiredService<IQuoteAuthRuntime>());
                ThemeManager.Current.Initialize(Application.Current!);
                // The widget activates its default 成交量 as it is built, before the module hands it the
                // special factory; the shipped formula line must not keep it from the plug-in.
                var widget = (TrendChartWidget)new GalvaRia.Widgets.TrendChartModule().CreateWidget();
                // The field is private, so reflection is the only way to reach the coordinator. If
                // the field is renamed, this line fails on its null-forgiving access.
                var activation = (ChartIndicatorActivationCoordinator)typeof(TrendChartWidget)
                    .GetField("_indicatorActivation", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(widget)!;
                Assert.True(activation.TryGetRuntime(IndicatorIds.TrendVolumeIndicatorId, out var runtime));
                Assert.True(runtime!.IsSpecialRuntime);
            }
            finally
            {
                GalvaRia.Business.Authentication.CurrentUser.UserName = null;
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }
}
