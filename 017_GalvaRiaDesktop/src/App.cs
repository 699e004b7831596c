using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using GalvaRia.Business.Paths;
using GalvaRia.Desktop.Startup;
using GalvaRia.Desktop.Views;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Interface.Events;
using GalvaRia.Interface.Gms;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Interface.Push;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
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

    private static ServiceCollection CreateServices()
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
        // The catalog lives in GalvaRia.Widgets, which this program loads by name.
        services.AddSingleton(_ => (IIndicatorCatalogService)Activator.CreateInstance(
            Type.GetType("GalvaRia.Widgets.Chart.IndicatorCatalogService, GalvaRia.Widgets", throwOnError: true)!)!);
        return services;
    }
}
