/*
 * Tests the security paint grid widget inside a headless UI session. Each test first prepares the
 * theme and runtime config, builds the desktop app's service container, installs it in the
 * process-wide ServiceLocator and configures the quote-center protocol host services, and only
 * then creates the grid. One test changes LocalMarkets and samples what SecuritiesStateChanged
 * announces. The other reaches the private horizontal scroll bar by reflection and drives the
 * MoveRight hotkey. Both dispose the grid and swap in an empty provider afterwards, so no later
 * test resolves services from this one's container.
 */
using System.Reflection;
using Avalonia.Input;
using GalvaRia.Business.Paths;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets.SecurityPaintGrid;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.Widgets;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so tests sharing the global locator cannot
/// overlap.
/// </summary>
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
                // The variable starts as an empty list, not null, so Assert.Null can pass only if
                // the handler ran and saw a null list.
                List<Security>? announcedFullList = [];
                // The handler reads the list at the moment the event fires, not after the setter
                // returns.
                grid.SecuritiesStateChanged += (_, _) => announcedFullList = grid.CachedFullSecurityList;

                grid.LocalMarkets = [Markets.SHENFOption];

                Assert.Null(announcedFullList);
            }
            finally
            {
                grid.Dispose();
                // The provider is disposed when the lambda ends, so an empty one replaces it
                // before that.
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }

    /// <summary>The move-right hotkey scrolls the columns one viewport to the right, as the Right key does.</summary>
    [Fact]
    public void MoveRightHotkey_scrollsTheColumnsRight()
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
                // The private field is looked up by name, so renaming it makes GetField return
                // null and the test throws before asserting.
                var bar = (Avalonia.Controls.Primitives.ScrollBar)typeof(SecurityPaintGridBaseWidget)
                    .GetField("_horizontalScrollBar", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(grid)!;
                // Maximum 400 with viewport 100 and value 200 means a one-viewport step lands on
                // 300, below the maximum, so no clamping hides the move.
                bar.Maximum = 400;
                bar.ViewportSize = 100;
                bar.Value = 200;

                // The handler is called directly with default key arguments instead of routing a
                // real key event.
                grid.PreviewKeyDownHandler(HotkeyEnum.MoveRight, grid, new KeyEventArgs());

                Assert.Equal(300, bar.Value);
            }
            finally
            {
                grid.Dispose();
                ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
            }
        });
    }
}
