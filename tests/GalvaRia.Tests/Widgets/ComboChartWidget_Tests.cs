/*
 * Checks that a double-click on a combo chart inside a linked panel group asks for the security's
 * contract page, and not for a selection in the group. The test builds the desktop application's
 * full service set, installs it in the process-wide ServiceLocator, and configures the quote
 * protocol host from it. It then hosts the chart in a recording group and sends two clicks at the
 * centre of the chart area. In finally it resets the user name and installs an empty provider.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets.ComboChart;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Widgets;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class ComboChartWidget_Tests
{
    /// <summary>A linked panel group inside the main page: it takes both kinds of selection and records which one came.</summary>
    private sealed class LinkedPanelGroup : Border, IPanelGroupSecuritySelectionHost, IMainPageSecuritySelectionHost
    {
        /// <summary>
        /// Records each selection the group receives, in order of arrival.
        /// </summary>
        public readonly List<string> Received = [];

        public bool TryApplyCurrentPanelGroupSecuritySelection(SecuritySelectionRequest request)
        {
            Received.Add("panel group");
            return true;
        }

        public bool TryApplyMainPageSecuritySelection(SecuritySelectionRequest request)
        {
            Received.Add("contract page");
            return true;
        }

        /// <summary>
        /// The security overload forwards to the request form, so both forms record "contract
        /// page".
        /// </summary>
        public bool TryApplyMainPageSecuritySelection(Security security) => TryApplyMainPageSecuritySelection(
            new SecuritySelectionRequest { Security = security });
    }

    /// <summary>
    /// A double-click on a chart in a linked panel group opens the security's contract page; the
    /// group itself already shows that security.
    /// </summary>
    [Fact]
    public void DoubleClickInALinkedPanelGroup_opensTheContractPage()
    {
        HeadlessSession.Run(() =>
        {
            GalvaRia.UI.ThemeManager.Current.Initialize(Avalonia.Application.Current!);
            // Brings the runtime configuration into the app's configuration directory before the
            // services are built.
            GalvaRia.Desktop.Startup.RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
            using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(provider.GetRequiredService<IQuoteAuthRuntime>());
            GalvaRia.Business.Authentication.CurrentUser.UserName = "trader01"; // the chart keeps its preferences per user
            var window = new Window { Width = 800, Height = 600 };
            try
            {
                // Navigation to the contract page on double-click is switched on for this chart.
                var chart = new ComboChartWidget(doubleClickNavigateToContractEnabled: true);
                var group = new LinkedPanelGroup { Child = chart };
                window.Content = group;
                window.Show();
                chart.security = new Security("SH", "600000");
                // Runs the queued UI work so the chart is laid out and its area has bounds.
                Dispatcher.UIThread.RunJobs();
                // The private chart area is read by field name, and the centre of its bounds is
                // turned into window coordinates.
                var chartHost = (Control)typeof(ComboChartWidget)
                    .GetField("_chartHost", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(chart)!;
                var point = chartHost.TranslatePoint(new Point(chartHost.Bounds.Width / 2, chartHost.Bounds.Height / 2), window)!.Value;

                // Two press-release pairs at the same point make the double-click.
                window.MouseDown(point, MouseButton.Left);
                window.MouseUp(point, MouseButton.Left);
                window.MouseDown(point, MouseButton.Left);
                window.MouseUp(point, MouseButton.Left);
                Dispatcher.UIThread.RunJobs();

                // Exactly one contract-page request, and none for the panel group.
                Assert.Equal(new[] { "contract page" }, group.Received);
            }
            finally
            {
                window.Close();
                GalvaRia.Business.Authentication.CurrentUser.UserName = null;
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }
}
