/*
 * Assembles the desktop DshHostSources bundle. Most sources get delegates that look services up in
 * ServiceLocator when called, not when the bundle is built, so a missing provider or an
 * unregistered service shows up as null at call time. Single instances are shared where sources
 * depend on each other: the custom page source feeds the widget layout and information sources,
 * the chart period source feeds the Pine source, and UI automation reaches the layout through a
 * closure.
 */
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.WatchList;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// DSH 桌面源装配根。通过 ServiceLocator 及业务端口解析服务。
/// </summary>
internal static class DshDesktopSources
{
    /// <summary>
    /// Returns null when there is no service provider or no IAIWorkspaceHost is registered; the as
    /// cast also turns an object of another type into null.
    /// </summary>
    internal static IAIWorkspaceHost? Host() =>
        ServiceLocator.TryGetServiceProvider()
            ?.GetService(typeof(IAIWorkspaceHost)) as IAIWorkspaceHost;

    private static T? Port<T>() where T : class =>
        ServiceLocator.TryGetServiceProvider()?.GetService(typeof(T)) as T;

    /// <summary>
    /// pendingDrawings goes only to the chart period source.
    /// </summary>
    internal static DshHostSources CreateDesktopSources(DshPendingDrawings pendingDrawings)
    {
        var chartPeriod = new DshChartPeriodSource(
            () =>
                ServiceLocator.TryGetServiceProvider()
                    ?.GetService(typeof(IAIWorkspaceHost)) as IAIWorkspaceHost,
            () =>
                ServiceLocator.TryGetService<IDrawLineCloudSyncService>(),
            pendingDrawings);

        // Passing the method group Port<IWorkspaceCustomPagePort> keeps resolution lazy, so each
        // call of the delegate repeats the lookup.
        var customPage = new DshCustomPageSource(Host, Port<IWorkspaceCustomPagePort>);
        var layout = new DshWidgetLayoutSource(Host, customPage);
        return new DshHostSources
        {
            RuntimeContext = new DshRuntimeContextSource(
                () =>
                    ServiceLocator.TryGetServiceProvider()
                        ?.GetService(typeof(IAIWorkspaceHost)) as IAIWorkspaceHost),
            ChartPeriod = chartPeriod,
            Pine = new DshPineIndicatorSource(
                Port<IIndicatorCatalogService>,
                chartPeriod),
            DrawLineCloud = () => ServiceLocator.TryGetService<IDrawLineCloudSyncService>(),
            WatchlistWrite = new DshWatchlistWriteSource(
                () => ServiceLocator.TryGetServiceProvider()
                    ?.GetService(typeof(IToolInvoker)) as IToolInvoker,
                () => ServiceLocator.TryGetServiceProvider()
                    ?.GetService(typeof(IWatchListService)) as IWatchListService),
            WatchlistConfirmation = new DshWatchlistConfirmation(),
            MarkNote = new DshMarkNoteSource(Port<IQuoteMarkService>, Port<INoteService>),
            WidgetLayout = layout,
            UiAutomation = new DshUiAutomationSource(() => layout),
            QuoteHeader = new DshQuoteHeaderSource(),
            CustomPage = customPage,
            Favorites = DshFavoriteStore.Shared,
            ActionConfirmation = new DshActionConfirmation(),
            Information = new DshInformationSource(
                Host,
                Port<IWorkspaceNavigationPort>,
                Port<IWorkspaceWidgetPort>,
                customPage),
            WatchlistRead = new DshWatchlistReadSource(
                () => ServiceLocator.TryGetServiceProvider()
                    ?.GetService(typeof(IWatchListService)) as IWatchListService)
        };
    }
}
