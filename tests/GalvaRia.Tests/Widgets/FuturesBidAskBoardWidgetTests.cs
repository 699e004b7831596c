/*
 * Builds the futures terminal's theme and services in the headless session, then shows a bid-ask
 * board for a security before any quote arrives. The test checks that the rendered text holds the
 * total-buy label and no NaN. The service locator is replaced with an empty provider in finally,
 * so later tests do not resolve this test's services.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Paths;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Widgets;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class FuturesBidAskBoardWidgetTests
{
    /// <summary>
    /// Before any quote the board shows placeholder levels, whose counts are NaN; the 总买/总卖
    /// summary then reads "--", never "NaN%".
    /// </summary>
    [Fact]
    public void SummaryOfEmptyLevels_holdsNoNaN()
    {
        HeadlessSession.Run(() =>
        {
            GalvaRia.UI.ThemeManager.Current.Initialize(Avalonia.Application.Current!);
            // Runtime config is synced into the config folder before the services are created.
            GalvaRia.Desktop.Startup.RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
            using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            // Protocol host services get this provider's auth runtime before the board is made.
            QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(provider.GetRequiredService<IQuoteAuthRuntime>());
            var board = new FuturesBidAskBoardWidget();
            var window = new Window { Content = board, Width = 300, Height = 400 };
            window.Show();
            try
            {
                // The security is set on the field, then a rise-type event is published and the UI
                // dispatcher's queued jobs run, so work the event queued finishes before the text
                // is read.
                board.security = new Security("SH", "600000");
                GalvaRiaEventBus.Shared.Publish(new RiseTypeChangedEvent());
                Dispatcher.UIThread.RunJobs();

                // Null texts become empty strings so the NaN check never meets null.
                var texts = board.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
                Assert.Contains("总买", texts);
                Assert.DoesNotContain(texts, text => text.Contains("NaN"));
            }
            finally
            {
                window.Close();
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }
}
