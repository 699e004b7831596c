using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Paths;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets.FieldSettings;
using GalvaRia.Widgets.FutureSecurityList;
using GalvaRia.Widgets.SecurityPaintGrid;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Widgets;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class GridHeaderSettingsDialogService_Tests
{
    /// <summary>
    /// A quote grid that supports header settings shows the gear once its header settings function
    /// registers; the gear's 表头设置 opens the settings window owned by the grid's window.
    /// </summary>
    [Fact]
    public void HeaderSettingsButton_opensTheSettingsWindow()
    {
        HeadlessSession.Run(() =>
        {
            // The futures terminal's theme and services, as its App sets them up.
            GalvaRia.UI.ThemeManager.Current.Initialize(Avalonia.Application.Current!);
            GalvaRia.Desktop.Startup.RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
            using var provider = GalvaRia.Desktop.App.CreateServices().BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(provider.GetRequiredService<IQuoteAuthRuntime>());
            var grid = new SecurityPaintGridBaseWidget { CurrentSecurityGridConfig = new PaintGridConfig { IsSupportColumnHeaderSetting = true } };
            grid.SetBoardType(board_type.futures_stock_type);
            var owner = new Window { Content = grid };
            owner.Show();
            try
            {
                grid.RegisterFunction(new GalvaRia.Widgets.Component.ColumnHeaderSettingFunction());
                Dispatcher.UIThread.RunJobs();

                var gear = grid.GetVisualDescendants().OfType<Button>().Single(b => Equals(ToolTip.GetTip(b), "表头设置"));
                gear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Dispatcher.UIThread.RunJobs();

                Assert.IsType<SecurityListFieldSettingsWindow>(Assert.Single(owner.OwnedWindows));
            }
            finally
            {
                foreach (var window in owner.OwnedWindows.ToList()) window.Close();
                owner.Close();
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }

    /// <summary>
    /// A grid's own board picks its tab before a tab that edits the same scheme (板块 and 股票 both
    /// edit default_type); a board with no tab of its own takes its scheme's tab; an unknown key
    /// opens the first tab.
    /// </summary>
    [Fact]
    public void ResolveProviderIndex_picksTheGridsTab()
    {
        Assert.Equal(FieldConfigProviders.MarketSectorTabIndex, GridHeaderSettingsDialogService.ResolveProviderIndex("Industry_block_type"));
        Assert.Equal(FieldConfigProviders.MarketFuturesTabIndex, GridHeaderSettingsDialogService.ResolveProviderIndex("index_futures"));
        Assert.Equal(0, GridHeaderSettingsDialogService.ResolveProviderIndex("not_a_board"));
    }
}
