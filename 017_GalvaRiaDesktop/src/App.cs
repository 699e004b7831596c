using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using GalvaRia.Business.Paths;
using GalvaRia.Desktop.Startup;
using GalvaRia.Desktop.Views;
using GalvaRia.CompositeControl.Trade.Notification;
using GalvaRia.Interface.AccountAnalysis;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Interface.Events;
using GalvaRia.Interface.Gms;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Interface.Network;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Push;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Interface.Update;
using GalvaRia.Interface.WatchList;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.QuoteCenter.Data;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using Microsoft.Extensions.DependencyInjection;

namespace GalvaRia.Desktop;

/// <summary>
/// The futures terminal's application. It registers the services that the login window and the
/// futures shell look up through ServiceLocator, then opens the login window.
/// </summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        GlobalExceptionHandler.Register();
        // EncodingHelper reads GBK, a code-page encoding that .NET only has with this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        RuntimeConfigSynchronizer.SyncRuntimeConfig(AppContext.BaseDirectory, AppPaths.ConfigDir);
        DataTemplates.Add(new ViewLocator());
        ThemeManager.Current.Initialize(this);
        Styles.Add(new FluentTheme());
        GalvaRiaUiInstaller.Install(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ServiceLocator.SetServiceProvider(CreateServices().BuildServiceProvider());
            QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(ServiceLocator.GetService<IQuoteAuthRuntime>());
            desktop.MainWindow = new LoginWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    internal static ServiceCollection CreateServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<CalreVioEventBus>(_ => GalvaRiaEventBus.Shared);
        services.AddSingleton(_ => new AuthCenter(false));
        services.AddSingleton<IAuthenticationService>(sp => sp.GetRequiredService<AuthCenter>());
        services.AddSingleton<IQuoteAuthRuntime>(sp => sp.GetRequiredService<AuthCenter>());
        services.AddSingleton<DataCenter>();
        services.AddSingleton<IQuoteDataCore>(sp => sp.GetRequiredService<DataCenter>());
        services.AddSingleton<IQuoteReconnectNotificationService>(sp => sp.GetRequiredService<DataCenter>());
        services.AddSingleton<IQuoteKickUserNotificationService>(sp => sp.GetRequiredService<DataCenter>());
        services.AddSingleton<IQuoteConnectionSiteService>(sp => sp.GetRequiredService<DataCenter>());
        services.AddSingleton<IQuoteMarketInitializationNotificationService>(sp => sp.GetRequiredService<DataCenter>());
        services.AddSingleton<IQuoteMarketCacheInvalidationService>(sp => sp.GetRequiredService<DataCenter>());
        services.AddSingleton<IQuoteMarketInitialNotificationService, GalvaRia.Business.MarketInitialNotify.QuoteMarketInitialNotificationService>();
        services.AddSingleton<IStockConnectFundService, GalvaRia.Business.StockConnect.StockConnectFundService>();
        services.AddSingleton<IStockAnalysisService, GalvaRia.Business.StockAnalysis.StockAnalysisService>();
        services.AddSingleton<IStockIndexConstituentService, GalvaRia.Business.StockAnalysis.StockIndexConstituentService>();
        services.AddSingleton<IFundStockHoldingsService, GalvaRia.Business.StockAnalysis.FundStockHoldingsService>();
        services.AddSingleton<IStockFinancialReportLauncher, GalvaRia.Business.StockAnalysis.StockFinancialReportLauncher>();
        services.AddSingleton<ISecurityHistorySnapshotService, GalvaRia.Business.Quote.SecurityHistorySnapshotService>();
        services.AddSingleton<IDailySignService, GalvaRia.Business.MarketClassification.DailySignService>();
        services.AddSingleton<IMarketChangeService, GalvaRia.Business.MarketClassification.MarketChangeService>();
        // The stock pages of the market tab read dividends and sector lists through these ports.
        services.AddSingleton<IF10QueryPort, GalvaRia.Business.AI.Capabilities.F10QueryPort>();
        services.AddSingleton<ISectorQueryPort, GalvaRia.Business.AI.Capabilities.SectorQueryPort>();
        services.AddSingleton<GalvaRia.Business.CbasReporter>();
        services.AddSingleton<GalvaRia.Business.ICbasReporter>(sp => sp.GetRequiredService<GalvaRia.Business.CbasReporter>());
        services.AddSingleton<ITradeOrderReportReporter>(sp => sp.GetRequiredService<GalvaRia.Business.CbasReporter>());
        services.AddSingleton<IWebViewDohService>(sp =>
            new GalvaRia.Business.Network.WebViewDohService(sp.GetRequiredService<CalreVioEventBus>()));
        services.AddSingleton<IHttpPacketCaptureService, GalvaRia.Business.Diagnostics.HttpPacketCaptureService>();
        services.AddSingleton<IAccountAnalysisService, GalvaRia.Business.AccountAnalysis.AccountAnalysisService>();
        services.AddSingleton<IQuotePacketCaptureService>(sp =>
            new GalvaRia.QuoteCenter.Diagnostics.QuotePacketCaptureService(sp.GetRequiredService<DataCenter>()));
        services.AddSingleton<ITradePacketCaptureService>(_ => new GalvaRia.TradeCenter.Diagnostics.TradePacketCaptureService());
        services.AddSingleton(_ => ConfigPersisterBootstrap.CreateRegistry());
        services.AddSingleton<IConfigService, ConfigService>();
        services.AddSingleton<IConfigAccessor, ConfigAccessor>();
        services.AddSingleton<GalvaRia.ServiceBase.MarketData.ITradeQuoteService, GalvaRia.TradeCenter.TradeQuoteService>();
        services.AddSingleton<ITrade, GalvaRia.TradeCenter.TradeCenter>();
        services.AddSingleton<ITradeReconnectNotificationService>(sp =>
            (ITradeReconnectNotificationService)sp.GetRequiredService<ITrade>().TradeCallerManagerService);
        RegisterTradeServices(services);
        services.AddSingleton<ILoginCredentialStore, SystemLoginCredentialStore>();
        services.AddSingleton<IGmsRuntimeEnvironment, DesktopGmsRuntimeEnvironment>();
        services.AddSingleton<IGmsPushDispatcher, GalvaRia.Business.Gms.GmsPushDispatcher>();
        services.AddSingleton<IGmsEnvironmentSettingsService, GalvaRia.ServiceBase.Gms.GmsEnvironmentSettingsService>();
        services.AddSingleton<IGmsChannelService, GalvaRia.ServiceBase.Gms.GmsChannelService>();
        // This program starts no HDP command daemon, so the environment service has no client.
        services.AddSingleton<IHdpDaemonEnvironmentService>(_ => new GalvaRia.ServiceBase.Gms.HdpDaemonEnvironmentService(() => null));
        services.AddSingleton<IMessageCenterService, GalvaRia.Business.MessageCenter.MessageCenterService>();
        services.AddSingleton<IApplePushRegistrationService, GalvaRia.Business.Push.ApplePushRegistrationService>();
        services.AddSingleton<IApplePushActivationStore, GalvaRia.Business.Push.ApplePushActivationStore>();
        services.AddSingleton<IApplePushRegistrar, GalvaRia.Product.Push.MacApplePushRegistrar>();
        services.AddSingleton<IRiseFallModeSettingsStore, GalvaRia.CompositeControl.Settings.Chart.ChartDisplayRiseFallModeSettingsStore>();
        services.AddSingleton<IRiseFallModeService, GalvaRia.Business.RiseFallMode.RiseFallModeService>();
        services.AddSingleton<IDrawLineCloudSyncService, GalvaRia.Business.Chart.DrawingSync.DrawLineCloudSyncService>();
        services.AddSingleton<ICloudWarnService, GalvaRia.Business.CloudWarn.CloudWarnService>();
        services.AddSingleton<IWatchListService, GalvaRia.Business.WatchListService>();
        services.AddSingleton<INoteService, GalvaRia.Business.Note.LocalNoteService>();
        services.AddSingleton<IQuoteMarkService, GalvaRia.Business.QuoteMark.QuoteMarkService>();
        services.AddSingleton<GalvaRia.Product.Pages.IQuoteHeaderPreferences, GalvaRia.Product.Pages.QuoteHeaderPreferences>();
        services.AddSingleton<IDistributionChannelService, GalvaRia.Business.Update.DistributionChannelService>();
        services.AddSingleton<IUpdatePolicy, GalvaRia.Business.Update.UpdateChannelPolicy>();
        services.AddSingleton<IUpdateService, GalvaRia.Business.Update.UpdateService>();
        // No part holds this terminal's package description, which the macOS installer needs, so
        // updates are offered and not installed by the client.
        services.AddSingleton<IUpdateInstaller, GalvaRia.Business.Update.UnsupportedUpdateInstaller>();
        services.AddSingleton<IUpdateFlowCoordinator>(sp => new GalvaRia.CompositeControl.Update.UpdateFlowCoordinator(
            sp.GetRequiredService<IUpdateService>(), sp.GetRequiredService<IUpdateInstaller>(), sp.GetRequiredService<IUpdatePolicy>()));
        services.AddSingleton<GalvaRia.Business.Selection.MainPageSecuritySelectionHostRegistry>();
        services.AddSingleton<IMainPageSecuritySelectionHostProvider>(sp =>
            sp.GetRequiredService<GalvaRia.Business.Selection.MainPageSecuritySelectionHostRegistry>());
        services.AddSingleton<ISecuritySelectionDispatcher, GalvaRia.Business.Selection.SecuritySelectionDispatcher>();
        services.AddSingleton<ISecuritySearchControllerFactory, GalvaRia.CompositeControl.KeyboardElf.SecuritySearchControllerFactory>();
        services.AddSingleton<IPanelSecuritySearchControllerFactory, GalvaRia.CompositeControl.KeyboardElf.PanelSecuritySearchControllerFactory>();
        // The catalog lives in GalvaRia.Widgets, which this program loads by name.
        services.AddSingleton(_ => (IIndicatorCatalogService)Activator.CreateInstance(
            Type.GetType("GalvaRia.Widgets.Chart.IndicatorCatalogService, GalvaRia.Widgets", throwOnError: true)!)!);
        services.AddSingleton(_ => (IIndicatorWorkspaceService)Activator.CreateInstance(
            Type.GetType("GalvaRia.Widgets.Chart.IndicatorEditor.IndicatorWorkspaceService, GalvaRia.Widgets", throwOnError: true)!)!);
        services.AddSingleton(_ => (ISecurityNoteWindowService)Activator.CreateInstance(
            Type.GetType("GalvaRia.Widgets.Chart.Controls.SecurityNoteWindowService, GalvaRia.Widgets", throwOnError: true)!)!);
        return services;
    }

    /// <summary>
    /// The trade services that the trade login, order, position and condition-order screens look
    /// up, with the implementations that the AI terminal registers too.
    /// </summary>
    private static void RegisterTradeServices(ServiceCollection services)
    {
        services.AddSingleton<IUserTradeLogService, GalvaRia.TradeCenter.Trade.UserTradeLogService>();
        services.AddSingleton<ITradeCallerService>(_ => GalvaRia.TradeCenter.TradeCallerService.Instance);
        services.AddSingleton<ITradeLoginService>(_ => GalvaRia.TradeCenter.TradeLoginService.Instance);
        services.AddSingleton<ITradeAccountService>(_ => GalvaRia.TradeCenter.TradeAccountManager.Instance);
        services.AddSingleton<ITradeGroupService>(_ => GalvaRia.TradeCenter.TradeGroupManager.Instance);
        services.AddSingleton<IOrderParentService>(_ => GalvaRia.TradeCenter.Operate.OrderParentManager.Instance);
        services.AddSingleton<IConditionSwitchService, GalvaRia.TradeCenter.ConditionOrders.ConditionSwitchService>();
        services.AddSingleton<IConditionRequestService>(sp =>
        {
            var request = GalvaRia.TradeCenter.ConditionOrders.ConditionRequestService.CreateDefault();
            request.CaptureSink = sp.GetService<ITradePacketCaptureService>() as ITradeCaptureSink;
            return request;
        });
        services.AddSingleton<IConditionSignStateStore, GalvaRia.Business.TradeSettings.ConditionSignStateStore>();
        services.AddSingleton<IConditionSignPrompt, GalvaRia.CompositeControl.Trade.ConditionOrders.ConditionSignPrompt>();
        services.AddSingleton<IConditionSignService>(sp => new GalvaRia.TradeCenter.ConditionOrders.ConditionSignService(
            sp.GetRequiredService<IAuthenticationService>(),
            sp.GetRequiredService<IConditionSignStateStore>(),
            sp.GetService<IConditionSignPrompt>()));
        services.AddSingleton<ICondiOrderOpService>(sp =>
            GalvaRia.TradeCenter.ConditionOrders.CondiOrderOp.CreateDefault(sp.GetRequiredService<IConditionRequestService>()));
        services.AddSingleton<IStopOrderOpService>(sp =>
            GalvaRia.TradeCenter.StopOrders.StopOrderOp.CreateDefault(sp.GetRequiredService<IConditionRequestService>()));
        services.AddSingleton<IMarginService, GalvaRia.TradeCenter.Trade.MarginService>();
        services.AddSingleton<ITradeGatewaySpeedTestService, GalvaRia.TradeCenter.TradeGatewaySpeedTestService>();
        services.AddGalvaRiaTradeServices();
        // The trade lines that the chart draws, as the AI terminal registers them.
        services.AddSingleton<ITradeLineStyleService, GalvaRia.Business.TradeLines.TradeLineStyleService>();
        services.AddSingleton<ITradeOrderPreviewState, GalvaRia.TradeCore.TradeLines.TradeOrderPreviewState>();
        services.AddSingleton<ITradeCallerManager>(sp => sp.GetRequiredService<ITrade>().TradeCallerManagerService);
        services.AddSingleton<IOrderDataCenter>(sp => sp.GetRequiredService<ITrade>().OrderDataCenter);
        services.AddSingleton<IPositionDataCenter>(sp => sp.GetRequiredService<ITrade>().PositionDataCenter);
        services.AddSingleton<ITradeLoginStateService, GalvaRia.TradeCore.TradeLines.TradeLoginStateService>();
        services.AddSingleton<ITradeLineDataSource>(sp => new GalvaRia.TradeCore.TradeLines.TradeLineDataSource(
            sp.GetRequiredService<IOrderDataCenter>(),
            sp.GetRequiredService<IPositionDataCenter>(),
            sp.GetRequiredService<ITradeCallerManager>(),
            sp.GetRequiredService<ITradeOrderPreviewState>(),
            sp.GetRequiredService<ITradeReconnectNotificationService>(),
            sp.GetService<ICondiOrderOpService>(),
            sp.GetService<IStopOrderOpService>()));
        services.AddSingleton<ITradeLineAccountScope, GalvaRia.TradeCore.TradeLines.TradeLineAccountScope>();
    }
}
