/*
 * Boots the desktop client and tears it down again. Initialize sets process-wide HTTP, encoding,
 * config, proxy, encryption, logging and theme state, and starts the HDP command daemon before any
 * service container exists. OnFrameworkInitializationCompleted builds one DI container and
 * publishes it through ServiceLocator. It then warms several singletons, creates the AI runtime
 * host and opens the login window with that host's shell and stop delegates. The static fields for
 * the AI host, its preparation, the HDP client and its monitor token are shared by startup, a
 * background 15-second monitor loop and exit cleanup. Both desktop Exit and ProcessExit feed one
 * gated, time-bounded cleanup, and on macOS a shutdown request is first held back so WebView hosts
 * can finish their teardown.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Business;
using GalvaRia.Business.AccountAnalysis;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.AI.Capabilities;
using GalvaRia.Business.Chart.DrawingSync;
using GalvaRia.Business.CloudWarn;
using GalvaRia.Business.Gms;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Business.MessageCenter;
using GalvaRia.Business.Network;
using GalvaRia.Business.Paths;
using GalvaRia.Business.Push;
using GalvaRia.Business.Quote;
using GalvaRia.Business.QuoteMark;
using GalvaRia.Business.Selection;
using GalvaRia.Business.StockAnalysis;
using GalvaRia.Business.StockConnect;
using GalvaRia.Business.TradeLines;
using GalvaRia.Capabilities;
using GalvaRia.Interface.AccountAnalysis;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.GridHeader;
using GalvaRia.Interface.Network;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Interface.Events;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Push;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.Update;
using GalvaRia.Interface.Gms;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.WatchList;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.Business.Update;
using GalvaRia.Workspace.MiniAssist;
using GalvaRia.Workspace.MiniAssist.Settings;
using GalvaRia.Product;
using GalvaRia.Product.Login;
using GalvaRia.Product.Shell;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Gms;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.FenvoTix.Desktop.MiniAssist;
using GalvaRia.Model;
using GalvaRia.Model.Events.Instrument;
using GalvaRia.Model.Events;
using GalvaRia.Http.Proxy;
using GalvaRia.Product.Pages;
using GalvaRia.QuoteCenter;
using GalvaRia.QuoteCenter.Data;
using GalvaRia.Logging;
using GalvaRia.TradeCore;
using GalvaRia.TradeCore.TradeLines;
using GalvaRia.CompositeControl.Trade.Notification;
using GalvaRia.TradeCenter.ConditionOrders;
using GalvaRia.TradeCenter.Operate;
using GalvaRia.TradeCenter.StopOrders;
using GalvaRia.TradeCenter;
using GalvaRia.Util;
using GalvaRia.FenvoTix.Desktop.AI;
using GalvaRia.FenvoTix.Desktop.Startup;
using GalvaRia.UI;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Diagnostics;


using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable IL3050, IL2026
namespace GalvaRia.FenvoTix.Desktop;

/// <summary>
/// AI App 主程序
/// </summary>
public class App : Application
{
    /// <summary>
    /// Created by CreateDshHost just before the login window. Its CreateShell and RequestStop go to
    /// that window; the macOS shutdown hook uses it for WebView teardown, and exit cleanup disposes
    /// it. It stays null until OnFrameworkInitializationCompleted reaches that step, so the
    /// quick-hide menu and cleanup reach it through null-conditional access.
    /// </summary>
    private static global::GalvaRia.FenvoTix.Desktop.AI.IAiRuntimeHost? _aiHost;
    /// <summary>
    /// Assigned with ??= both in the constructor and in CreateDshHost, so a single instance is
    /// shared. ConfirmUpdateStartupAsync awaits its Ready task before confirming an update, and
    /// CleanupAgentRuntime disposes it after the host.
    /// </summary>
    private static global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeStartupPreparation? _dshPreparation;
    /// <summary>
    /// Used as Application.Name, the tray tooltip, the update notification branding and the
    /// fallback product name for the login window.
    /// </summary>
    private const string ProductDisplayName = "星衍AI";
    /// <summary>
    /// Assigned once in StartHdpCommandDaemon during Initialize and set to null by
    /// CleanupHdpCommandDaemon. The DI factories read it through closures rather than copying it,
    /// so they see the current value, including null after exit cleanup.
    /// </summary>
    private static HdpCommandDaemonClient? _hdpDaemonClient;
    /// <summary>
    /// Cancels the HDP monitor loop. The loop's finally clears it with CompareExchange only if it
    /// still holds that loop's source. Exit cleanup takes it with Exchange, so at most one caller
    /// cancels it.
    /// </summary>
    private static CancellationTokenSource? _hdpMonitorCts;
    /// <summary>
    /// Created only when not running as a background acceptance launch; stays null otherwise.
    /// </summary>
    private TrayIcon? _trayIcon;
    /// <summary>
    /// Created lazily with ??= in InitializeTrayIcon, so a repeated call reuses the same command
    /// objects that the tray icon and menu already reference.
    /// </summary>
    private RelayCommand? _showMainWindowFromTrayCommand;
    private RelayCommand? _exitApplicationFromTrayCommand;
    private RelayCommand? _toggleMiniAssistFromTrayCommand;
    /// <summary>
    /// Null until BuildTrayMenu runs; UpdateMiniAssistTrayMenuItem returns early while it is null,
    /// so mini-assist state changes before the tray exists are ignored.
    /// </summary>
    private NativeMenuItem? _miniAssistTrayMenuItem;
    /// <summary>
    /// Becomes true only after the first InitializeAsync succeeds. Later logins then call
    /// RefreshAfterLoginAsync instead, and the tray item stays hidden while this is false.
    /// </summary>
    private bool _miniAssistControllerReady;
    /// <summary>
    /// Keeps the EnabledChanged handler from being attached again on every later login, since
    /// initialization runs once per login request.
    /// </summary>
    private bool _miniAssistControllerEventSubscribed;
    /// <summary>
    /// A 0/1 gate taken with Interlocked.Exchange. A post-login request that arrives while one is
    /// running is dropped, not queued, and the finally block reopens it.
    /// </summary>
    private int _miniAssistInitializationGate;
    /// <summary>
    /// A 0/1 gate, because both desktop Exit and AppDomain ProcessExit call cleanup; only the first
    /// caller runs it.
    /// </summary>
    private int _exitCleanupGate;
    /// <summary>
    /// Set when the first intercepted macOS shutdown request schedules teardown; later requests are
    /// still cancelled but schedule nothing more.
    /// </summary>
    private bool _webViewShutdownStarted;
    /// <summary>
    /// Set once WebView teardown has finished or given up; after that, OnDesktopShutdownRequested
    /// lets shutdown requests through.
    /// </summary>
    private bool _webViewShutdownPrepared;
    /// <summary>
    /// A 0/1 flag so APMImport.InitMonitor runs at most once, whether started at launch because
    /// consent was already given or later from the login window's consent callback.
    /// </summary>
    private static int _apmMonitorStarted;
    /// <summary>
    /// Outer bound on the whole exit cleanup. The inner waits add up to 8000 ms: 800 draw-line
    /// drain, 1200 watch-list sync, 2000 GMS stop, 2000 log flush and 2000 APM stop. Steps such as
    /// session end, HDP cleanup and DSH disposal have no bound of their own and count against what
    /// remains of this 10000 ms.
    /// </summary>
    private const int ExitCleanupTimeoutMilliseconds = 10000;
    private const int DrawLineBackgroundDrainTimeoutMilliseconds = 800;
    /// <summary>
    /// Used as a CancellationTokenSource timeout, so it limits the sync only as far as SyncNowAsync
    /// observes its token.
    /// </summary>
    private const int WatchListExitSyncTimeoutMilliseconds = 1200;
    private const int GmsStopTimeoutMilliseconds = 2000;
    private const int ApmStopTimeoutMilliseconds = 2000;

    /// <summary>
    /// Storage is configured first, ahead of Initialize and every AppPaths access in this class.
    /// The shared preparation object is created here so it exists before both the update
    /// confirmation and CreateDshHost use it.
    /// </summary>
    public App()
    {
        Program.ConfigureProductStorage();
        Name = ProductDisplayName;
        _dshPreparation ??= new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeStartupPreparation();
    }

    /// <summary>
    /// Runs once, fired from the login window's first Opened event. It acts only when an update
    /// storage key is configured and the process runs from inside a macOS bundle's Contents/MacOS
    /// folder. In that case it begins an update handshake, starts the recovery monitor, waits for
    /// DSH preparation and one UI-thread turn, then confirms readiness. Any failure before that
    /// last stage is reported and ends the process with exit code 1.
    /// </summary>
    private static async Task ConfirmUpdateStartupAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        UpdateStartupHandshake? handshake = null;
        // Set just before the final UI round-trip. Once it is true, an exception is only logged:
        // no failure receipt is sent and no shutdown is forced.
        var postReadyScheduled = false;

        try
        {
            // Confirm the execution identity only after a release bootstrapper has finished
            // preparing the complete candidate application. A production apphost must run
            // directly; a second relocated instance is not a recognized candidate.
            var storageKey = ServiceLocator.TryGetService<IUpdateProductConfiguration>()?.StorageKey;
            // Both conditions must hold. An empty key, or a build not launched from inside a
            // bundle, skips the handshake entirely and the method ends without logging.
            if (storageKey is { Length: > 0 }
                && AppContext.BaseDirectory.Contains(".app/Contents/MacOS", StringComparison.Ordinal))
            {
                // The bundle root is two levels above the executable folder: a base directory of
                // /Apps/X.app/Contents/MacOS/ resolves to /Apps/X.app. The version comes from the
                // entry assembly; if it is null the ! dereference throws while handshake is still
                // null, so the catch logs only.
                handshake = new UpdateStartupHandshake(
                    Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..")),
                    AppPaths.GetUpdateDownloadsDir(storageKey),
                    Assembly.GetEntryAssembly()!.GetName().Version!.ToString());
                // TryBegin runs on the thread pool. A false result means no handshake is in
                // progress, and the method returns without confirming or reporting anything.
                if (await Task.Run(handshake.TryBegin).ConfigureAwait(false))
                {
                    await handshake.EnsureRecoveryMonitorAsync(
                        Path.Combine(AppPaths.LogDir, "updater.log")).ConfigureAwait(false);
                    // Pre-login candidates intentionally defer product preparation until the
                    // main window is shown. Waiting first prevents the replacement from
                    // blocking window creation and outlasting the previous apphost.
                    if (_dshPreparation is not null)
                    {
                        // If Ready faults, control goes to the catch while postReadyScheduled is
                        // still false, so failure is reported and the process shuts down with code
                        // 1.
                        await _dshPreparation.Ready.ConfigureAwait(false);
                    }

                    postReadyScheduled = true;
                    // An empty UI-thread invocation completes only after the dispatcher has worked
                    // through what was queued ahead of it. Readiness is therefore confirmed only
                    // once the UI thread is known to be responsive.
                    await Dispatcher.UIThread.InvokeAsync(static () => { });
                    handshake.ConfirmReady();
                }
            }
        }
        catch (Exception ex)
        {
            Logging.LogHelper.Quote.LogError($"[Update] startup confirmation failed: {ex}");
            try
            {
                // The receipt has its own try so that an error while reporting cannot skip the
                // shutdown decision below.
                if (!postReadyScheduled) handshake?.ReportFailure("新版本初始化失败");
            }
            catch (Exception receiptEx)
            {
                GalvaRia.Logging.LogHelper.Quote.LogError($"[Update] startup failure receipt unavailable: {receiptEx}");
            }

            // The shutdown is posted to the UI thread because, after the ConfigureAwait(false)
            // awaits, this catch can run on a thread-pool thread.
            if (handshake is not null && !postReadyScheduled)
                Dispatcher.UIThread.Post(() =>
                    desktop.Shutdown(1));
        }
    }

    /// <summary>
    /// Order matters here. The global exception handler comes first, then process-wide HTTP,
    /// encoding, runtime config and proxy settings. KC9 routing is set up before any encrypted log
    /// or HTTPS POST, and the HDP daemon starts next. Resources, themes and styles are installed
    /// only after that, and before any window is built.
    /// </summary>
    public override void Initialize()
    {
        // 全局异常处理
        GlobalExceptionHandler.Register();

        // Clears the process-wide default proxy for WebRequest-based APIs, so those callers
        // connect directly unless a proxy is set explicitly. Proxy choices such as the DSH catalog
        // route go through ProxyManager instead.
        WebRequest.DefaultWebProxy = null;
        // Registers the legacy code-page encodings that .NET does not include by default; without
        // it, Encoding.GetEncoding for such code pages throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // 按构建代次将运行时配置与远程产品配置带入当前发布通道。
        RuntimeConfigSynchronizer.SyncRuntimeConfig(
            System.AppContext.BaseDirectory,
            AppPaths.ConfigDir);

        // Runs after SyncRuntimeConfig has written into the same config directory, so the proxy
        // settings are read from the synchronized files.
        var proxyConfig = AppPaths.ConfigDir;
        ProxyManager.Initialize(proxyConfig);

        // KC9 加解密路由表初始化
        // 必须在 Initialize() 阶段完成，保证主站 HTTPS POST 加解密对首个请求可用
        global::GalvaRia.ServiceBase.Kc9Routing.Kc9Router.Initialize();

        // The encryptor closure calls into Kc9Router on each encrypted log write, so it depends on
        // the Initialize call just above having run.
        LogHelper.ConfigureEncryptedLogEncryptor(plain => global::GalvaRia.ServiceBase.Kc9Routing.Kc9Router.AesEncrypt(2, plain));
        GalvaRiaGlobalPromptService.ConfigureDiagnosticLogSink(message => global::GalvaRia.Logging.LogHelper.Quote.LogInfo(message));
        try
        {
            // A failed preload is logged and startup continues; this covers both an unresolvable
            // type and a static constructor that throws.
            EnsureSimTradeNativePreloaded();
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Trade.LogError($"[App.Initialize] SimTrade native preload failed: {ex}");
        }
        // HDP 命令守护连接:仅在真实产品路径启动(GMS SDK 固化该路径)。交易连接
        // 此时尚未建立,守护连接完成注册后会与其他启动连接共享,不阻塞登录流程。
        StartHdpCommandDaemon();
        XmlFileHelper.ConfigureErrorLogger(msg => GalvaRia.Logging.LogHelper.Quote.LogError(msg));

        // Makes sure a resource dictionary exists before the theme manager and the UI installer
        // below run.
        if (Resources == null)
        {
            Resources = new ResourceDictionary();
        }

        // 注册 ViewModel <-> View 映射 (DataTemplate)
        this.DataTemplates.Add(new ViewLocator());

        // 默认深色主题(防止 Styles 解析任何 DynamicResource 时 Token 未注入)
        GalvaRia.UI.ThemeManager.Current.Initialize(this, "ThemeDark");
        // Appearance settings initialize after the default dark theme, so theme tokens are already
        // present when they are applied.
        GalvaRia.Business.Appearance.AppearanceSettingsManager.Instance.Initialize();

        // Avalonia 11 移除了 ResourceDictionary.IsProvideDefaultFluentTheme,
        // Fluent 主题必须以 IStyle 元素进入 Styles 集合
        this.Styles.Add(new global::Avalonia.Themes.Fluent.FluentTheme());

        // ColorPicker/DataGrid 调色板是主样式里直接按类型选择的旧样式(Avalonia 12 中同样生效),
        // 而主程序加载时 TWAIN/二维码产品 DLL 尚未注册。之后经普通 StyleInclude 加载这些定义,
        // 可让只引用同名 BasedOn key 的主题变体 DLL 维持和产品 DLL 相同的加载顺序。
        TryAddStyle("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml");
        // Each include gets its own try, so failing to load one palette leaves the other style and
        // the rest of Initialize unaffected.
        TryAddStyle("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml");

        // Theme 安装在 Window 构造之前, 覆盖控件主题优先级 (Less.)
        GalvaRia.UI.GalvaRiaUiInstaller.Install(this, new GalvaRia.UI.GalvaRiaUiInstallOptions
        {
        });
        // Runs after the UI installer, so component-library tokens start up over the installed
        // theme.
        GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryTokenRuntimeInitializer.Initialize();

        // In background acceptance launches, a type-wide style gives every Window ShowActivated =
        // false, so windows open without taking focus.
        if (AiLoginPreferences.IsBackgroundAcceptance)
        {
            Styles.Add(new Style(selector => selector.Is<Window>())
            {
                Setters = { new Setter(Window.ShowActivatedProperty, false) },
            });
        }

        // macOS 应用菜单：提供“关于”
        ConfigureMacApplicationMenu();

        // The StyleInclude gets no base URI because each source is an absolute avares URI. Errors
        // from Uri parsing or Styles.Add are logged and skipped.
        void TryAddStyle(string uri)
        {
            try
            {
                Styles.Add(new StyleInclude((Uri?)null) { Source = new Uri(uri) });
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Quote.LogError($"[App.Initialize] 样式加载失败: {uri}, {ex}");
            }
        }
    }

    /// <summary>
    /// Builds the native application menu and attaches it to the Application object. It holds an
    /// About entry, a show-main-window entry and a quick-hide entry. It is called on every
    /// platform; the entries resolve their targets only when clicked.
    /// </summary>
    private void ConfigureMacApplicationMenu()
    {
        var aboutMenuItem = new NativeMenuItem($"关于{Name}");
        aboutMenuItem.Click += (_, _) => ShowMacAboutDialog();

        var appMenu = new NativeMenu
        {
            aboutMenuItem,
        };

        // The lifetime is checked on each click, so the entry does nothing under a non-desktop
        // lifetime.
        var showMainWindowMenuItem = new NativeMenuItem("显示主窗口");
        showMainWindowMenuItem.Click += (_, _) =>
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                RestoreMainWindow(desktop);
            }
        };

        var quickHideMenuItem = new NativeMenuItem("快速隐藏");
        // Quick hide works only when the AI host is a SuperCodeDesktopHost. Before the host
        // exists, or for another host type, the null-conditional call makes the click do nothing.
        quickHideMenuItem.Click += (_, _) => (_aiHost as global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeDesktopHost)?.ToggleQuickHide();

        appMenu.Add(showMainWindowMenuItem);
        appMenu.Add(quickHideMenuItem);

        NativeMenu.SetMenu(this, appMenu);
    }

    /// <summary>
    /// Each click builds a new, non-modal About window, so repeated clicks open several windows.
    /// The year comes from the server clock rather than the local one. The build line appears only
    /// in background acceptance launches, and any construction error is logged rather than thrown.
    /// </summary>
    private void ShowMacAboutDialog()
    {
        try
        {
            var aboutPanel = new StackPanel
            {
                Margin = new Thickness(28, 24, 28, 24),
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            aboutPanel.Children.Add(new TextBlock
            {
                Text = Name,
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            aboutPanel.Children.Add(new TextBlock
            {
                Text = $"版本 {ApplicationHelper.GetExeVersion()}",
                HorizontalAlignment = HorizontalAlignment.Center
            });

            aboutPanel.Children.Add(new TextBlock
            {
                Text = $"Copyright © {DateTimeService.ServerTime.Year}. All rights reserved.",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            if (AiLoginPreferences.IsBackgroundAcceptance)
            {
                aboutPanel.Children.Add(new TextBlock
                {
                    Text = AiAppVersionInfo.Current().FormatBuildLine(),
                });
            }

            var aboutWindow = new Window
            {
                Title = $"关于{Name}",
                Width = 320,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = aboutPanel
            };

            aboutWindow.Show();
        }
        catch (Exception ex)
        {
            Logging.LogHelper.Quote.LogError($"[App] macOS 关于弹窗打开失败: {ex}");
        }
    }

    /// <summary>
    /// Interlocked.Exchange returns the previous value. Only the first caller sees 0 and starts the
    /// monitor; a later call, such as the consent callback after startup already started it, does
    /// nothing.
    /// </summary>
    private static void StartApmMonitorOnce()
    {
        if (Interlocked.Exchange(ref _apmMonitorStarted, 1) == 0)
        {
            APMImport.InitMonitor();
        }
    }

    /// <summary>
    /// All container setup and window creation happen only under the classic desktop lifetime. Any
    /// other lifetime gets just the background-launch check and the base call. Inside, the
    /// container is fully built and published before any window exists, because the login window
    /// and the AI host resolve their services through ServiceLocator.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // --- 1. 先绑定生命周期 ---
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();
            // The app exits when whichever window is desktop.MainWindow at that moment closes; at
            // startup that is the login window.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // With consent already recorded, APM starts now. Otherwise the login window starts it
            // later through the privacyConsented callback, and the once-gate prevents a second
            // start.
            if (AiPrivacyConsent.IsAccepted())
            {
                StartApmMonitorOnce();
            }

            // 3. 依赖注入 (DI)
            var services = new ServiceCollection();
            // 先注册事件总线(避免 QuoteCenter 静态缓存抢跑创建独立 EventBus 实例)
            services.AddSingleton<CalreVioEventBus>(_ => GalvaRiaEventBus.Shared);
            services.AddSingleton<IWebViewDohService>(sp =>
                new WebViewDohService(sp.GetRequiredService<CalreVioEventBus>()));
            // The local whitelist flag is read once here and copied into AuthCenter, so changing
            // that configuration takes effect only on the next launch.
            var loginOverride = new LocalWhitelistOverride(AppPaths.GetLocalWhitelistConfigDir());
            bool localLoginEnabled = loginOverride.IsEnabled;
            services.AddSingleton(_ => new AuthCenter(localLoginEnabled));
            // IAuthenticationService and, further down, IQuoteAuthRuntime both forward to the one
            // AuthCenter singleton, so they share its login state.
            services.AddSingleton<IAuthenticationService>(sp => sp.GetRequiredService<AuthCenter>());
            services.AddSingleton<IAccountAnalysisService, AccountAnalysisService>();

            // 行情协议注册(NetTransport + LoginHandler + 字段级协议 + 三轮协议 + 编解码编排层)
            services.AddSingleton<IQuoteAuthRuntime>(sp => sp.GetRequiredService<AuthCenter>());
            // DataCenter is registered once and several quote interfaces below forward to it: data
            // core, connection site, reconnect, kick-user, market initialization, cache
            // invalidation and diagnostics. They all share one instance and its state.
            services.AddSingleton<GalvaRia.QuoteCenter.Data.DataCenter>();
            services.AddSingleton<GalvaRia.Interface.Quote.IQuoteDataCore>(sp => sp.GetRequiredService<GalvaRia.QuoteCenter.Data.DataCenter>());
            services.AddSingleton<GalvaRia.Interface.Quote.IQuoteListMenuPolicy, AI.QuoteListMenuPolicy>();
            services.AddSingleton<IStockConnectFundService, StockConnectFundService>();
            services.AddSingleton<IStockAnalysisService, StockAnalysisService>();
            services.AddSingleton<IStockIndexConstituentService, StockIndexConstituentService>();
            services.AddSingleton<GalvaRia.Interface.Quote.IFundStockHoldingsService,
                GalvaRia.Business.StockAnalysis.FundStockHoldingsService>();
            services.AddSingleton<GalvaRia.Interface.Quote.IStockFinancialReportLauncher, StockFinancialReportLauncher>();
            services.AddSingleton<ISecurityHistorySnapshotService, SecurityHistorySnapshotService>();
            services.AddSingleton<IDailySignService, DailySignService>();
            services.AddSingleton<IMarketChangeService, MarketChangeService>();
            // The same CbasReporter instance serves both ICbasReporter and
            // ITradeOrderReportReporter.
            services.AddSingleton<GalvaRia.Business.CbasReporter>();
            services.AddSingleton<GalvaRia.Business.ICbasReporter>(sp => sp.GetRequiredService<GalvaRia.Business.CbasReporter>());
            services.AddSingleton<GalvaRia.Interface.Trade.ITradeOrderReportReporter>(sp => sp.GetRequiredService<GalvaRia.Business.CbasReporter>());
            services.AddSingleton<GalvaRia.Interface.Quote.IQuoteConnectionSiteService>(sp => sp.GetRequiredService<GalvaRia.QuoteCenter.Data.DataCenter>());
            services.AddSingleton<GalvaRia.Interface.Quote.IQuoteReconnectNotificationService>(sp => sp.GetRequiredService<GalvaRia.QuoteCenter.Data.DataCenter>());
            services.AddSingleton<GalvaRia.Interface.Quote.IQuoteKickUserNotificationService>(sp => sp.GetRequiredService<GalvaRia.QuoteCenter.Data.DataCenter>());
            services.AddSingleton<GalvaRia.Interface.Quote.IQuoteMarketInitializationNotificationService>(sp => sp.GetRequiredService<GalvaRia.QuoteCenter.Data.DataCenter>());
            services.AddSingleton<GalvaRia.Interface.Quote.IQuoteMarketCacheInvalidationService>(sp => sp.GetRequiredService<GalvaRia.QuoteCenter.Data.DataCenter>());
            services.AddSingleton<GalvaRia.Interface.Quote.IQuoteMarketInitialNotificationService, GalvaRia.Business.MarketInitialNotify.QuoteMarketInitialNotificationService>();
            services.AddSingleton<GalvaRia.QuoteCenter.Diagnostics.IQuoteDiagnosticsSource>(sp =>
                sp.GetRequiredService<GalvaRia.QuoteCenter.Data.DataCenter>());
            // The quote capture service wraps the DataCenter diagnostics source, so capture sees
            // the same quote traffic that DataCenter handles.
            services.AddSingleton<GalvaRia.Interface.Diagnostics.IQuotePacketCaptureService>(sp =>
                new GalvaRia.QuoteCenter.Diagnostics.QuotePacketCaptureService(
                    sp.GetRequiredService<GalvaRia.QuoteCenter.Diagnostics.IQuoteDiagnosticsSource>()));
            services.AddSingleton<GalvaRia.Interface.Diagnostics.ITradePacketCaptureService>(_ =>
                new global::GalvaRia.TradeCenter.Diagnostics.TradePacketCaptureService());
            services.AddSingleton<IHttpPacketCaptureService, GalvaRia.Business.Diagnostics.HttpPacketCaptureService>();
            services.AddSingleton<GalvaRia.ServiceBase.MarketData.ITradeQuoteService, global::GalvaRia.TradeCenter.TradeQuoteService>();
            services.AddSingleton<IRiseFallModeSettingsStore, GalvaRia.CompositeControl.Settings.Chart.ChartDisplayRiseFallModeSettingsStore>();
            services.AddSingleton<IRiseFallModeService, GalvaRia.Business.RiseFallMode.RiseFallModeService>();

            // ConfigPersisterRegistry — 先于 ConfigService 注册，确保 load 回调生效
            services.AddSingleton(_ => global::GalvaRia.FenvoTix.Desktop.Startup.ConfigPersisterBootstrap.CreateRegistry());
            services.AddSingleton<IConfigService, ConfigService>();
            services.AddSingleton<IConfigAccessor, ConfigAccessor>();
            // ITrade comes from RegisterTradeCoreServices. The trade-line registrations and the
            // reconnect service below reach into it, and they resolve it lazily, so the order of
            // registration does not matter.
            RegisterTradeCoreServices(services);
            RegisterTradeLineServices(services);
            services.AddSingleton<GalvaRia.Interface.Trade.IUserTradeLogService, GalvaRia.TradeCenter.Trade.UserTradeLogService>();

            // These trade services expose existing static Instance singletons, so the container
            // hands out objects it did not construct.
            services.AddSingleton<GalvaRia.Interface.Trade.ITradeCallerService>(_ =>
                global::GalvaRia.TradeCenter.TradeCallerService.Instance);
            services.AddSingleton<GalvaRia.Interface.Trade.ITradeLoginService>(_ =>
                global::GalvaRia.TradeCenter.TradeLoginService.Instance);
            services.AddSingleton<GalvaRia.Interface.Trade.ITradeAccountService>(_ =>
                global::GalvaRia.TradeCenter.TradeAccountManager.Instance);
            services.AddSingleton<GalvaRia.Interface.Trade.ITradeGroupService>(_ =>
                global::GalvaRia.TradeCenter.TradeGroupManager.Instance);
            services.AddSingleton<GalvaRia.Interface.Trade.IOrderParentService>(_ =>
                OrderParentManager.Instance);
            services.AddSingleton<GalvaRia.Interface.Trade.ITradeGroupOrderService>(_ =>
                global::GalvaRia.TradeCenter.Operate.TradeGroupOrderOperate.Instance);
            services.AddSingleton<GalvaRia.Interface.Trade.IConditionSwitchService, ConditionSwitchService>();
            // The capture sink is set only when the trade packet capture service also implements
            // ITradeCaptureSink; otherwise it stays null and condition requests go uncaptured.
            services.AddSingleton<GalvaRia.Interface.Trade.IConditionRequestService>(sp =>
            {
                var request = ConditionRequestService.CreateDefault();
                request.CaptureSink = sp.GetService<GalvaRia.Interface.Diagnostics.ITradePacketCaptureService>()
                    as GalvaRia.Interface.Diagnostics.ITradeCaptureSink;
                return request;
            });
            services.AddSingleton<GalvaRia.Interface.Trade.IConditionSignStateStore,
                GalvaRia.Business.TradeSettings.ConditionSignStateStore>();
            services.AddSingleton<GalvaRia.Interface.Trade.IConditionSignPrompt,
                GalvaRia.CompositeControl.Trade.ConditionOrders.ConditionSignPrompt>();
            // The sign prompt is resolved with GetService, so the sign service is still created
            // when no prompt is registered.
            services.AddSingleton<GalvaRia.Interface.Trade.IConditionSignService>(sp =>
                new ConditionSignService(
                    sp.GetRequiredService<IAuthenticationService>(),
                    sp.GetRequiredService<GalvaRia.Interface.Trade.IConditionSignStateStore>(),
                    sp.GetService<GalvaRia.Interface.Trade.IConditionSignPrompt>()));
            services.AddSingleton<GalvaRia.Interface.Trade.ICondiOrderOpService>(sp =>
                CondiOrderOp.CreateDefault(sp.GetRequiredService<GalvaRia.Interface.Trade.IConditionRequestService>()));
            services.AddSingleton<GalvaRia.Interface.Trade.IStopOrderOpService>(sp =>
                StopOrderOp.CreateDefault(sp.GetRequiredService<GalvaRia.Interface.Trade.IConditionRequestService>()));
            services.AddSingleton<GalvaRia.Interface.Trade.IMultiCondiOrderManagerService>(sp =>
                new MultiCondiOrderManager(
                    sp.GetRequiredService<GalvaRia.Interface.Trade.ICondiOrderOpService>(),
                    sp.GetRequiredService<GalvaRia.Interface.Trade.IConditionSwitchService>()));
            // Casts ITrade's caller manager to the reconnect interface; if it does not implement
            // that interface, resolving this service throws InvalidCastException.
            services.AddSingleton<GalvaRia.Interface.TradeConnect.ITradeReconnectNotificationService>(sp =>
                (GalvaRia.Interface.TradeConnect.ITradeReconnectNotificationService)sp.GetRequiredService<GalvaRia.Interface.Trade.ITrade>().TradeCallerManagerService);
            services.AddSingleton<GalvaRia.Interface.TradeConnect.ILoginCredentialStore, SystemLoginCredentialStore>();
            // GMS 运行环境（必须在 ChannelService 之前注册）
            services.AddSingleton<GalvaRia.Interface.Gms.IGmsRuntimeEnvironment, DesktopGmsRuntimeEnvironment>();
            // 推送分发器（GMS SDK 使用）
            services.AddSingleton<GalvaRia.Interface.Gms.IGmsPushDispatcher, global::GalvaRia.Business.Gms.GmsPushDispatcher>();
            // GMS 配置服务（必须在 ChannelService 之前注册）
            services.AddSingleton<GalvaRia.Interface.Gms.IGmsEnvironmentSettingsService, GalvaRia.ServiceBase.Gms.GmsEnvironmentSettingsService>();
            services.AddSingleton<GalvaRia.Interface.Gms.IGmsChannelService, GalvaRia.ServiceBase.Gms.GmsChannelService>();
            services.AddSingleton<GalvaRia.Interface.Chart.IDrawLineCloudSyncService, DrawLineCloudSyncService>();
            services.AddSingleton<IMessageCenterService, MessageCenterService>();
            services.AddSingleton<IApplePushRegistrationService, ApplePushRegistrationService>();
            services.AddSingleton<IApplePushActivationStore, ApplePushActivationStore>();
            services.AddSingleton<IApplePushRegistrar, GalvaRia.Product.Push.MacApplePushRegistrar>();
            services.AddSingleton<ICloudWarnService, CloudWarnService>();
            services.AddSingleton<GalvaRia.Interface.Trade.IMarginService, GalvaRia.TradeCenter.Trade.MarginService>();
            services.AddSingleton<GalvaRia.Interface.Trade.ITradeGatewaySpeedTestService, GalvaRia.TradeCenter.TradeGatewaySpeedTestService>();
            services.AddSingleton<IWatchListService, WatchListService>();
            services.AddSingleton<GalvaRia.Interface.WatchList.IRecentSecuritiesService, GalvaRia.Business.WatchList.RecentSecuritiesService>();
            services.AddSingleton<INoteService, GalvaRia.Business.Note.LocalNoteService>();
            services.AddSingleton<IQuoteMarkService, QuoteMarkService>();
            services.AddSingleton<IQuoteHeaderPreferences, QuoteHeaderPreferences>();
            services.AddSingleton<GalvaRia.Interface.Update.IDistributionChannelService, DistributionChannelService>();
            // The release configuration is loaded eagerly during startup; the factory below
            // captures the loaded object.
            var updateRelease = AiUpdateReleaseConfiguration.Load(AppContext.BaseDirectory);
            // The second argument uses the same ordinal, case-sensitive bundle-path test as
            // ConfirmUpdateStartupAsync, so both agree on whether this is a bundled build.
            services.AddSingleton<IUpdatePolicy>(sp =>
                new AiProductUpdatePolicy(
                    sp.GetRequiredService<GalvaRia.Interface.Update.IDistributionChannelService>(),
                    AppContext.BaseDirectory.Contains(".app/Contents/MacOS", StringComparison.Ordinal)));
            services.AddSingleton<GalvaRia.Interface.Update.IUpdateProductConfiguration>(_ =>
                updateRelease.CreateProductConfiguration(ProductDisplayName));
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<GalvaRia.Business.Update.MacUpdateInstaller>();
            services.AddSingleton<GalvaRia.Business.Update.UnsupportedUpdateInstaller>();
            // Chooses the installer from the policy: MacUpdateInstaller when SupportsSelfUpdate is
            // true, otherwise UnsupportedUpdateInstaller. Both concrete types are registered so
            // either branch can resolve.
            services.AddSingleton<GalvaRia.Interface.Update.IUpdateInstaller>(sp =>
                sp.GetRequiredService<GalvaRia.Interface.Update.IUpdatePolicy>().SupportsSelfUpdate
                    ? sp.GetRequiredService<GalvaRia.Business.Update.MacUpdateInstaller>()
                    : sp.GetRequiredService<GalvaRia.Business.Update.UnsupportedUpdateInstaller>());
            // The coordinator shares the same update service, installer and policy singletons, and
            // is branded with the product display name and title-bar icon factory.
            services.AddSingleton<GalvaRia.Interface.Update.IUpdateFlowCoordinator>(sp =>
                new global::GalvaRia.CompositeControl.Update.UpdateFlowCoordinator(
                    sp.GetRequiredService<IUpdateService>(),
                    sp.GetRequiredService<GalvaRia.Interface.Update.IUpdateInstaller>(),
                    sp.GetRequiredService<GalvaRia.Interface.Update.IUpdatePolicy>(),
                    true,
                    new global::GalvaRia.CompositeControl.Update.UpdateNotificationBranding(
                        ProductDisplayName,
                        AppIconProvider.CreateTitleBarImage)));

            // HDP 幂等命令执行器:守护连接命令栈与模块功能入口共用同一条处理路径
            services.AddSingleton<GalvaRia.Interface.Gms.IHdpDaemonEnvironmentService>(_ => new GalvaRia.ServiceBase.Gms.HdpDaemonEnvironmentService(
                () => _hdpDaemonClient));
            // The handler's message callback hops to the UI thread and returns false when no main
            // window exists, or true once the prompt is shown. The log-collection callback returns
            // false when the daemon client is null.
            services.AddSingleton<GalvaRia.Interface.Gms.IHdpCommandHandler>(sp =>
                new global::GalvaRia.Business.Gms.HdpCommandHandler(
                    sp.GetRequiredService<GalvaRia.Interface.Update.IUpdateFlowCoordinator>(),
                    sp.GetRequiredService<GalvaRia.Interface.Quote.IQuoteMarketCacheInvalidationService>(),
                    async (message, token) => await Dispatcher.UIThread.InvokeAsync(
                        () =>
                        {
                            // Cancellation is checked after the hop to the UI thread, so a token
                            // cancelled while the work was queued throws instead of showing the
                            // prompt.
                            token.ThrowIfCancellationRequested();
                            if (Current?.ApplicationLifetime
                                    is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
                            {
                                return false;
                            }

                            GalvaRiaGlobalPromptService.ShowInfo("远程指令消息", message, anchorWindow: owner);
                            return true;
                        }),
                    (extra, token) => _hdpDaemonClient?.CollectLogsAsync(extra, token)
                        ?? Task.FromResult(false),
                    sp.GetRequiredService<IWebViewDohService>()));

            // 跨窗口服务(通过接口注入)
            services.AddSingleton<GalvaRia.Interface.Notes.ISecurityNoteWindowService>(_ =>
                CreateSecurityNoteWindowService());
            // These plugin-backed services are created by reflection from the Widgets assembly on
            // first resolve, not here; a missing type surfaces as InvalidOperationException at
            // that first resolve.
            services.AddSingleton<GalvaRia.Interface.Chart.IIndicatorCatalogService>(_ =>
                CreateIndicatorCatalogService());
            services.AddSingleton<GalvaRia.Interface.Chart.IIndicatorWorkspaceService>(_ =>
                CreateIndicatorWorkspaceService());
            // The direct cast means a type that exists but does not implement the interface throws
            // InvalidCastException; a missing type throws InvalidOperationException.
            services.AddSingleton<IGridHeaderSettingsDialogService>(_ =>
                (IGridHeaderSettingsDialogService)Activator.CreateInstance(
                    GetPluginType("GalvaRia.Widgets", "GalvaRia.Widgets.FieldSettings.GridHeaderSettingsDialogService")
                    ?? throw new InvalidOperationException("未能加载表头设置弹窗类型：GalvaRia.Widgets.FieldSettings.GridHeaderSettingsDialogService。"))!);
            services.AddGalvaRiaTradeServices();

            // One MainPageAiWorkspaceHost instance backs IAIWorkspaceHost and every workspace port
            // registered below, so navigation, layout, widget and page calls all reach the same
            // object.
            services.AddSingleton<GalvaRia.Product.AI.MainPageAiWorkspaceHost>();
            services.AddSingleton<IAIWorkspaceHost>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceNavigationPort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceSecuritySelectionPort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceReferenceNavigationPort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceWidgetPort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceChartInsertionPort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceLayoutPort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceLayoutPagePort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceCustomPagePort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkbenchPageHost>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceCompositionPort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IWorkspaceWidgetDragPort>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Product.AI.MainPageAiWorkspaceHost>());
            services.AddSingleton<IUiThreadDispatchPort, GalvaRia.Product.AI.AvaloniaUiThreadDispatchPort>();
            services.AddSingleton<IMainContractResolverPort, GalvaRia.Business.AI.Capabilities.Ports.MainContractResolverPort>();
            services.AddSingleton<ISecurityResolverPort, GalvaRia.Capabilities.Security.SecurityResolverPort>();
            services.AddSingleton<IStudioSecuritySearchPort, GalvaRia.Capabilities.Studio.StudioSecuritySearchPort>();
            services.AddSingleton<IF10QueryPort, F10QueryPort>();
            services.AddSingleton<IFuturesMarketStructurePort, FuturesMarketStructurePort>();
            services.AddSingleton<IFuturesFundamentalPort, FuturesFundamentalPort>();
            services.AddSingleton<IFuturesMemberPositionPort, FuturesMemberPositionPort>();
            services.AddSingleton<GalvaRia.Business.AI.EquityTechnicalFacts>();
            services.AddSingleton<IEquityTechnicalAnalysisPort, EquityTechnicalAnalysisPort>();
            services.AddSingleton<IMarketCollectionPort, MarketCollectionPort>();
            services.AddSingleton<ISectorQueryPort, SectorQueryPort>();
            services.AddSingleton<IQuoteSummaryPort, QuoteSummaryPort>();
            services.AddSingleton<IQuoteMicrostructurePort, QuoteMicrostructurePort>();
            services.AddSingleton<IOptionAnalysisPort, OptionAnalysisPort>();
            services.AddSingleton<INewsQueryPort, NewsQueryPort>();
            services.AddSingleton<INewsSearchPort, NewsSearchPort>();
            services.AddSingleton<IMarketDataQueryPort, GalvaRia.Business.AI.Capabilities.Ports.MarketDataQueryPort>();
            services.AddSingleton<IMarketUniversePort, MarketUniversePort>();
            services.AddSingleton<IMarketRealtimeQuotePort, MarketRealtimeQuotePort>();
            services.AddSingleton<IMarketBuyingPowerPort, MarketBuyingPowerPort>();
            services.AddSingleton<IIndicatorCalculationPort, GalvaRia.Business.AI.Capabilities.Ports.IndicatorCalculationPort>();
            services.AddSingleton<ITradeReadPort, TradeReadPort>();
            services.AddSingleton<IMarketDatasetPort, MarketDatasetPort>();
            services.AddSingleton<IResearchEvidenceReceiptPort, ResearchEvidenceReceiptPort>();
            // Scans the assembly that holds CapabilityRegistry. Each public, non-abstract type
            // assignable to IClientCapability is registered as a singleton under that interface.
            // Interfaces are abstract and are skipped, and a new public capability class in that
            // assembly is picked up without further registration.
            foreach (var capabilityType in typeof(GalvaRia.Capabilities.CapabilityRegistry).Assembly
                         .GetTypes()
                         .Where(t => t.IsPublic && !t.IsAbstract
                             && typeof(GalvaRia.Interface.Capabilities.IClientCapability).IsAssignableFrom(t)))
            {
                services.AddSingleton(typeof(GalvaRia.Interface.Capabilities.IClientCapability), capabilityType);
            }
            services.AddSingleton<GalvaRia.Interface.Capabilities.ICapabilityRegistry,
                GalvaRia.Capabilities.CapabilityRegistry>();
            services.AddSingleton<GalvaRia.Interface.Capabilities.ICapabilityEventBus,
                GalvaRia.Capabilities.InMemoryCapabilityEventBus>();
            services.AddSingleton<GalvaRia.Interface.Capabilities.ICapabilityInvoker,
                GalvaRia.Capabilities.CapabilityInvoker>();
            // The DSH registrations supply IToolInvoker and IAICommandCatalog; the default AI
            // context, audit and resource services follow.
            RegisterDshServices(services);
            services.AddSingleton<GalvaRia.Interface.AI.IAIContextProvider, GalvaRia.Business.AI.DefaultAIContextProvider>();
            services.AddSingleton<GalvaRia.Interface.AI.IAIAuditTrail, GalvaRia.Business.AI.InMemoryAIAuditTrail>();
            services.AddSingleton<GalvaRia.Interface.AI.IAIResourceService, GalvaRia.Business.AI.DefaultAIResourceService>();
            services.AddSingleton<GalvaRia.Business.AI.Mcp.LocalMcpAdapterServer>();
            services.AddSingleton<GalvaRia.Business.AI.IndicatorCalculationService>();
            services.AddSingleton<GalvaRia.Business.Selection.MainPageSecuritySelectionHostRegistry>();
            services.AddSingleton<IMainPageSecuritySelectionHostProvider>(serviceProvider =>
                serviceProvider.GetRequiredService<GalvaRia.Business.Selection.MainPageSecuritySelectionHostRegistry>());
            services.AddSingleton<ISecuritySelectionDispatcher, GalvaRia.Business.Selection.SecuritySelectionDispatcher>();
            services.AddSingleton<ISecuritySearchControllerFactory, GalvaRia.CompositeControl.KeyboardElf.SecuritySearchControllerFactory>();
            services.AddSingleton<IPanelSecuritySearchControllerFactory, GalvaRia.CompositeControl.KeyboardElf.PanelSecuritySearchControllerFactory>();
            // The mini-assist configuration object is created now and registered as an instance,
            // bound to the add-to-watch-list host action.
            services.AddSingleton(ProductMiniAssist.CreateConfiguration(MiniAssistHostActions.OpenAddWatchListAsync));
            services.AddSingleton<MiniAssistSettingsStore>();
            services.AddSingleton<MiniAssistViewModel>();
            services.AddSingleton<MiniAssistController>();

            // From here on, code resolves services through ServiceLocator. The delegates captured
            // earlier, such as the HDP command handler, depend on this provider being set.
            var provider = services.BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            // Not awaited. The method catches its own exceptions, so startup continues while DoH
            // initializes in the background.
            InitializeWebViewDohAsync(provider.GetRequiredService<IWebViewDohService>());

            // --- 跨窗口预热 ---
            // 指标目录需要在 MainPage 指标弹窗和 QuoteListPage 表头创建前就绪，
            // 否则表头 ICS 会因为目录服务尚未初始化而落到硬编码回退列表。
            ServiceLocator.GetService<IIndicatorCatalogService>();

            // 主线程预热(不依赖登录订阅)
            ServiceLocator.GetService<IApplePushRegistrar>()
                .InitializeNotificationResponseHandling();

            // 协议宿主补齐常规登录服务。
            QuoteCenter.QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(
                ServiceLocator.GetService<IQuoteAuthRuntime>());

            // 涨跌显示模式
            ServiceLocator.GetService<IRiseFallModeService>().Initialize();

            // 行情推送集中处理服务
            _ = ServiceLocator.GetService<IQuoteMarketInitialNotificationService>();

            // 交易提示通知服务
            ServiceLocator.GetService<ITradeToastNotificationService>()?.EnsureInitialized();

            // 云预警服务：订阅行情价格更新事件
            ServiceLocator.GetService<ICloudWarnService>();

            // 用户交易日志服务：订阅 TradeCaller 事件并附加到全局日志系统
            ServiceLocator.GetService<GalvaRia.Interface.Trade.IUserTradeLogService>()?.EnsureInitialized();

            // If the log setting does not ask for capture on login but the service already reports
            // capturing, capture is paused and its buffer cleared before any login traffic.
            var packetCaptureService = ServiceLocator.GetService<GalvaRia.Interface.Diagnostics.IQuotePacketCaptureService>();
            if (!LogManager.AutoOpenQuotePacketCaptureOnLogin && packetCaptureService.IsCapturing)
            {
                packetCaptureService.Pause();
                packetCaptureService.Clear();
            }

            // 交易数据抓取 sink（独立于行情通道，由 TradeCaller 发送/接收主路径处调用）。
            if (ServiceLocator.GetService<GalvaRia.Interface.Diagnostics.ITradePacketCaptureService>()
                is GalvaRia.Interface.Diagnostics.ITradeCaptureSink tradeSink)
            {
                // A static, process-wide sink, so all TradeCaller instances report to this one
                // capture service.
                GalvaRia.TradeCenter.TradeCaller.CaptureSink = tradeSink;
            }

            GalvaRia.Business.Arbitrage.ArbitrageQuoteGateProbe.StartIfRequested();

            // Exit and ProcessExit both call the same cleanup, and the cleanup gate makes the
            // second call return at once. The shutdown-request hook exists only on macOS.
            desktop.Exit += (_, _) => CleanupApplicationServices("desktop-exit");
            if (OperatingSystem.IsMacOS())
            {
                desktop.ShutdownRequested += OnDesktopShutdownRequested;
            }

            AppDomain.CurrentDomain.ProcessExit += (_, _) => CleanupApplicationServices("process-exit");

            // 订阅代码数据库推送事件
            GalvaRiaEventBus.Shared.Subscribe<CodeDbUpdatePushedEvent>(e =>
            {
                CodeDBManager.OnCodeUpdatePushed(e.Data);
            });

            // The host is created after the container is published and before the window, because
            // the window takes its CreateShell and RequestStop delegates.
            _aiHost = CreateDshHost();
            // --- 2. 最后创建窗口 ---
            desktop.MainWindow = new AiLoginWindow(
                ServiceLocator.GetService<IAuthenticationService>(),
                ServiceLocator.GetService<IQuoteDataCore>(),
                ServiceLocator.GetService<ILoginCredentialStore>(),
                _aiHost.CreateShell,
                _aiHost.RequestStop,
                privacyConsented: StartApmMonitorOnce,
                productName: Name ?? ProductDisplayName);

            // A one-shot Opened handler: it removes itself before starting update confirmation, so
            // reopening or re-showing the window cannot start a second confirmation.
            if (desktop.MainWindow is { } startupWindow)
            {
                EventHandler? opened = null;
                opened = (_, _) =>
                {
                    startupWindow.Opened -= opened;
                    _ = ConfirmUpdateStartupAsync(desktop);
                };
                startupWindow.Opened += opened;
            }

            // The mini-assist post-login handler and the tray exist only outside background
            // acceptance. The HDP authentication handler is attached in every mode, and both
            // handlers are detached on Exit.
            EventHandler miniAssistPostLoginHandler = (_, _) => _ = InitializeMiniAssistControllerAfterLoginAsync(desktop);
            if (!AiLoginPreferences.IsBackgroundAcceptance)
            {
                InitializeTrayIcon(desktop);
                MiniAssistStartupCoordinator.PostLoginInitializationRequested += miniAssistPostLoginHandler;
            }
            // Pushes fresh authentication to the HDP daemon on each login instead of waiting up to
            // 15 seconds for the monitor loop.
            EventHandler hdpPostLoginHandler = (_, _) => _ = UpdateHdpDaemonAuthenticationAsync();
            MiniAssistStartupCoordinator.PostLoginInitializationRequested += hdpPostLoginHandler;
            desktop.Exit += (_, _) =>
            {
                MiniAssistStartupCoordinator.PostLoginInitializationRequested -= miniAssistPostLoginHandler;
                MiniAssistStartupCoordinator.PostLoginInitializationRequested -= hdpPostLoginHandler;
            };
        }

        // Checked outside the desktop branch, so a background acceptance launch is kept in the
        // background under any lifetime.
        if (AiLoginPreferences.IsBackgroundAcceptance)
        {
            MacAcceptanceLaunch.KeepLaunchInBackground();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the AI runtime host from container services plus this class's MCP start, stop and
    /// revoke delegates. The secret store is fetched with TryGetService, while the other services
    /// use GetService. The realtime quote sessions are built separately by CreateDshHostSessions.
    /// </summary>
    private static global::GalvaRia.FenvoTix.Desktop.AI.IAiRuntimeHost CreateDshHost()
    {
        var marketService = ServiceLocator.GetService<IQuoteMarketInitialNotificationService>();
        var reconnectService = ServiceLocator.GetService<IQuoteReconnectNotificationService>();
        // Reuses the preparation object created in the constructor, so the host and
        // ConfirmUpdateStartupAsync await and dispose the same instance.
        var preparation = _dshPreparation ??= new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeStartupPreparation();
        return new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeDesktopHost(
            ServiceLocator.GetService<IAuthenticationService>(),
            marketService,
            reconnectService,
            preparation,
            StartDshMcpEndpoint,
            StopDshMcpEndpoint,
            ServiceLocator.GetService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.HostControlAccountData>(),
            RevokeDshReadTools,
            ServiceLocator.GetService<GalvaRia.Ai.Runtime.IHostControlHttpTransport>(),
            ServiceLocator.GetService<GalvaRia.Ai.Runtime.IHostControlCookie>(),
            null,
            ServiceLocator.TryGetService<GalvaRia.Ai.Runtime.IHostControlSecretStore>(),
            CreateDshHostSessions());
    }

    /// <summary>
    /// One DshQuoteRealtimeFeed is shared by the host sessions and the quote host APIs. The cookie
    /// delegate forces a fresh cookie; WaitAsync cancels only the wait for it, not the underlying
    /// fetch.
    /// </summary>
    private static global::GalvaRia.FenvoTix.Desktop.AI.Dsh.DshHostSessions CreateDshHostSessions()
    {
        var quoteData = ServiceLocator.GetService<IQuoteDataCore>();
        var quoteFeed = new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.DshQuoteRealtimeFeed(
            quoteData,
            ServiceLocator.GetService<IQuoteMarketInitialNotificationService>());
        return new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.DshHostSessions(
            quoteFeed,
            AI.Dsh.DshQuoteHostApis.Create(
                quoteData, quoteFeed),
            async token => await CookieManager.ForceGetCookie().WaitAsync(token));
    }

    /// <summary>
    /// Matches the catalog host exactly and a path that is either the resources root or below it,
    /// compared ordinally. A path ending in resources or resources/abc matches, while resourcesX
    /// does not, thanks to the trailing slash in the prefix test.
    /// </summary>
    private static bool IsDshCatalogUrl(Uri destination) =>
        destination.Host == "apigate.example"
        && (destination.AbsolutePath == "/d/platform/agent_config/api/v1/square/resources"
            || destination.AbsolutePath.StartsWith(
                "/d/platform/agent_config/api/v1/square/resources/",
                StringComparison.Ordinal));

    /// <summary>
    /// Returns null, meaning a direct connection, unless the proxy mode is System and the URL is
    /// the catalog. Even then it returns null when the system proxy bypasses the destination, or
    /// when GetProxy returns the destination itself, which is how the system proxy signals no
    /// proxy. Otherwise it builds a WebProxy that carries the system proxy's credentials.
    /// </summary>
    private static WebProxy? ResolveDshCatalogProxy(Uri destination)
    {
        // APIGate registered this catalog path for the resolved gateway IP.
        // Desktop curl and other DSH flows use the same managed direct route; only the
        // selected catalog request follows the host-resolved system proxy route.
        if (ProxyManager.Current.Type != ProxyType.System || !IsDshCatalogUrl(destination))
        {
            return null;
        }

        var proxy = WebRequest.GetSystemWebProxy();
        if (proxy.IsBypassed(destination))
        {
            return null;
        }

        var proxyUri = proxy.GetProxy(destination);
        return proxyUri is not null && proxyUri != destination
            ? new WebProxy(proxyUri) { Credentials = proxy.Credentials }
            : null;
    }

    /// <summary>
    /// Registers the DSH pieces as layered decorators. The tool invoker chain is DefaultToolInvoker
    /// inside SuperCodeDatahubInvoker inside SuperCodeEquityResearchInvoker, and the outermost one
    /// is exposed as IToolInvoker. The command catalog wraps DefaultAICommandCatalog three times in
    /// the same way.
    /// </summary>
    private static void RegisterDshServices(IServiceCollection services)
    {
        services.AddSingleton<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.IHostFilePicker>(_ =>
            new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.AvaloniaHostFilePicker());
        services.AddSingleton<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.HostControlAccountData>(sp =>
            new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.HostControlAccountData(
                sp.GetRequiredService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.IHostFilePicker>()));
        services.AddSingleton<GalvaRia.Ai.Runtime.IHostControlData>(sp =>
            sp.GetRequiredService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.HostControlAccountData>());
        services.AddSingleton<global::GalvaRia.Business.AI.DefaultToolInvoker>();
        services.AddSingleton<GalvaRia.Ai.Runtime.DatahubTransport>();
        services.AddSingleton<GalvaRia.Ai.Runtime.HostControlHttpOptions>();
        // All HTTP callers here take a freshly forced cookie. Proxy choice comes from
        // ResolveDshCatalogProxy, catalog calls are tagged for diagnostics, and DNS goes through
        // the managed DSH resolver.
        services.AddSingleton<GalvaRia.Ai.Runtime.IHostControlHttpTransport>(sp =>
            new GalvaRia.Ai.Runtime.HostControlHttpTransport(
                async token => await CookieManager.ForceGetCookie().WaitAsync(token),
                sp.GetRequiredService<GalvaRia.Ai.Runtime.HostControlHttpOptions>(),
                diagnostics: code => GalvaRia.Logging.LogHelper.Quote.LogError($"[HostControl.Http] {code}"),
                resolveProxy: ResolveDshCatalogProxy,
                describeOperation: uri => IsDshCatalogUrl(uri) ? "mall_catalog" : null,
                resolveManaged: global::GalvaRia.FenvoTix.Desktop.AI.Dsh.DshManagedDnsResolver.ResolveAsync,
                onUnauthorizedCookie: (uri, cookie) =>
                {
                    // Only the HDP upload host and path prove that this exact
                    // WebView cookie x3 value is stale. Other AI callers already
                    // bypass WebView and must not disturb CookieManager.
                    if (uri.Host == "agent.example"
                        && uri.Port == 8443
                        && uri.AbsolutePath.StartsWith("/dialog_storage/v1/", StringComparison.Ordinal))
                    {
                        CookieManager.InvalidateRejectedCookie(cookie);
                    }
                }));
        // The identity is the SHA-256 of the UTF-8 user id, hex-encoded by Convert.ToHexString
        // into 64 upper-case characters from 32 bytes. A null or whitespace user id yields no
        // identity. The user id is read at each call, so it follows login changes.
        services.AddSingleton<GalvaRia.Ai.Runtime.IHostControlCookie>(sp =>
            new GalvaRia.Ai.Runtime.HostControlCookieReader(
                () =>
                {
                    // HDP uses the authenticated numeric user id as its stable Base scope.
                    // Hashing it in this host adapter preserves the existing 64-hex path.
                    var userId = sp.GetRequiredService<GalvaRia.Interface.Auth.IAuthenticationService>().UserId;
                    return string.IsNullOrWhiteSpace(userId)
                        ? null
                        : new GalvaRia.Ai.Runtime.HostControlCookieIdentity(
                            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId))),
                            userId);
                },
                async token => await CookieManager.ForceGetCookie().WaitAsync(token),
                diagnostics: code => GalvaRia.Logging.LogHelper.Quote.LogError($"[HostControl.Cookie] {code}")));
        services.AddSingleton<GalvaRia.Ai.Runtime.IHostControlSecretStore,
            global::GalvaRia.FenvoTix.Desktop.AI.Dsh.HostControlKeychainSecretStore>();
        // The account and cookie delegates resolve at call time, so the invoker always uses the
        // currently signed-in user.
        services.AddSingleton(sp =>
            new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeDatahubInvoker(
                sp.GetRequiredService<global::GalvaRia.Business.AI.DefaultToolInvoker>(),
                sp.GetRequiredService<GalvaRia.Ai.Runtime.DatahubTransport>(),
                currentAccount: () => sp.GetRequiredService<IAuthenticationService>().UserId,
                getCookie: async token => await CookieManager.ForceGetCookie().WaitAsync(token)));
        services.AddSingleton(sp =>
            new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeEquityResearchInvoker(
                sp.GetRequiredService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeDatahubInvoker>(),
                () => sp.GetRequiredService<IAuthenticationService>().UserId));
        // IToolInvoker resolves to the outermost invoker, so every tool call passes through the
        // equity research layer first.
        services.AddSingleton<GalvaRia.Interface.AI.IToolInvoker>(
            sp => sp.GetRequiredService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeEquityResearchInvoker>());
        services.AddSingleton<GalvaRia.Business.AI.DefaultAICommandCatalog>();
        // Layering from the inside out: DefaultAICommandCatalog, then the Datahub catalog, then
        // the evidence catalog, then the equity research catalog, which is the object returned.
        services.AddSingleton<GalvaRia.Interface.AI.IAICommandCatalog>(sp =>
            new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeEquityResearchCatalog(
                new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeEvidenceCatalog(
                    new global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeDatahubCatalog(
                        sp.GetRequiredService<GalvaRia.Business.AI.DefaultAICommandCatalog>()))));
    }

    /// <summary>
    /// Locks on the server so concurrent starts run one at a time. The server is stopped first,
    /// both invokers are activated and it is restarted on port 0, so the OS picks a free port. Each
    /// start uses a new random 32-byte token encoded as 64 hex characters, so every restart rotates
    /// the token. A missing URL or token after the start throws.
    /// </summary>
    private static GalvaRia.Ai.Runtime.SuperCodeMcpEndpoint StartDshMcpEndpoint()
    {
        var server = ServiceLocator.GetService<GalvaRia.Business.AI.Mcp.LocalMcpAdapterServer>();
        lock (server)
        {
            server.Stop();
            ServiceLocator.GetService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeDatahubInvoker>().Activate();
            var evidencePath = ServiceLocator.GetService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeEquityResearchInvoker>().Activate();
            server.StartForEmbeddedHost(AI.Dsh.SuperCodeMcpCatalog.CreateEndpointOptions(
                port: 0, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), evidencePath));
            if (server.CurrentUrl is not { } url || server.AccessToken is not { } token)
                throw new InvalidOperationException("DSH read-only MCP endpoint did not start.");
            return new GalvaRia.Ai.Runtime.SuperCodeMcpEndpoint(new Uri(url), token);
        }
    }

    private static void StopDshMcpEndpoint()
    {
        // Revoke the enabled toggle before clearing access policies; the
        // authenticated stale-tool fence then cannot retain an old channel.
        RevokeDshReadTools();
        ServiceLocator.TryGetService<GalvaRia.Business.AI.Mcp.LocalMcpAdapterServer>()?.Stop();
    }

    /// <summary>
    /// Revokes the outer equity research invoker before the inner Datahub invoker, the reverse of
    /// the wrapping order.
    /// </summary>
    private static void RevokeDshReadTools()
    {
        ServiceLocator.TryGetService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeEquityResearchInvoker>()?.Revoke();
        ServiceLocator.TryGetService<global::GalvaRia.FenvoTix.Desktop.AI.Dsh.SuperCodeDatahubInvoker>()?.Revoke();
    }

    /// <summary>
    /// Prefers an already-loaded assembly whose simple name matches ordinally, and otherwise loads
    /// the DLL from the base directory, which throws if the file is absent. A type that is missing
    /// from the assembly yields null.
    /// </summary>
    private static Type? GetPluginType(string assemblyName, string typeName)
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(candidate => string.Equals(candidate.GetName().Name, assemblyName, StringComparison.Ordinal))
            ?? Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, $"{assemblyName}.dll"));
        return assembly.GetType(typeName, throwOnError: false);
    }

    private static GalvaRia.Interface.Notes.ISecurityNoteWindowService CreateSecurityNoteWindowService()
    {
        var type = GetPluginType("GalvaRia.Widgets", "GalvaRia.Widgets.Chart.Controls.SecurityNoteWindowService");
        if (type == null)
        {
            throw new InvalidOperationException("未能加载统一便签窗口服务类型：GalvaRia.Widgets.Chart.Controls.SecurityNoteWindowService。");
        }

        // The as-cast turns a wrong type into null, which is then thrown as a clear
        // InvalidOperationException instead of an InvalidCastException.
        return Activator.CreateInstance(type) as GalvaRia.Interface.Notes.ISecurityNoteWindowService
            ?? throw new InvalidOperationException("类型 GalvaRia.Widgets.Chart.Controls.SecurityNoteWindowService 未正确实现 ISecurityNoteWindowService。");
    }

    private static GalvaRia.Interface.Chart.IIndicatorCatalogService CreateIndicatorCatalogService()
    {
        var type = GetPluginType("GalvaRia.Widgets", "GalvaRia.Widgets.Chart.IndicatorCatalogService");
        return type != null && Activator.CreateInstance(type) is GalvaRia.Interface.Chart.IIndicatorCatalogService instance
            ? instance
            : throw new InvalidOperationException("类型 GalvaRia.Widgets.Chart.IndicatorCatalogService 未正确实现 IIndicatorCatalogService。");
    }

    private static GalvaRia.Interface.Chart.IIndicatorWorkspaceService CreateIndicatorWorkspaceService()
    {
        var type = GetPluginType("GalvaRia.Widgets", "GalvaRia.Widgets.Chart.IndicatorEditor.IndicatorWorkspaceService");
        return type != null && Activator.CreateInstance(type) is GalvaRia.Interface.Chart.IIndicatorWorkspaceService instance
            ? instance
            : throw new InvalidOperationException("类型 GalvaRia.Widgets.Chart.IndicatorEditor.IndicatorWorkspaceService 未正确实现 IIndicatorWorkspaceService。");
    }

    /// <summary>
    /// Lets the request through when another handler already cancelled it, when teardown has
    /// finished, when no host exists, or when the sender is not a desktop lifetime. Otherwise it
    /// cancels the request. The first cancelled request schedules teardown; later ones, such as a
    /// second quit while teardown runs, are only cancelled.
    /// </summary>
    private void OnDesktopShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        if (e.Cancel || _webViewShutdownPrepared || _aiHost is not { } host
            || sender is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return;
        }

        e.Cancel = true;
        if (_webViewShutdownStarted)
        {
            return;
        }

        _webViewShutdownStarted = true;
        // Give AppKit a run-loop turn to finish unwinding the current main-window
        // close before the WebView hosts run their own teardown paths.
        Dispatcher.UIThread.Post(() => _ = FinishDesktopShutdownAsync(desktop, host));
    }

    /// <summary>
    /// Waits at most 3 seconds for WebView teardown; a timeout throws from WaitAsync and is logged
    /// as incomplete. The prepared flag is set either way, so the TryShutdown call that follows
    /// raises a new request that OnDesktopShutdownRequested lets through.
    /// </summary>
    private async Task FinishDesktopShutdownAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        global::GalvaRia.FenvoTix.Desktop.AI.IAiRuntimeHost host)
    {
        try
        {
            Logging.LogHelper.Quote.LogInfo("[App.WebViewShutdown] event=begin");
            await host.PrepareWebViewShutdownAsync().WaitAsync(TimeSpan.FromSeconds(3));
            Logging.LogHelper.Quote.LogInfo("[App.WebViewShutdown] event=callbacks-finished");
        }
        catch (Exception ex)
        {
            Logging.LogHelper.Quote.LogWarn($"[App.WebViewShutdown] event=cleanup-incomplete error={ex.GetType().Name}");
        }

        _webViewShutdownPrepared = true;
        try
        {
            desktop.TryShutdown();
        }
        catch (Exception ex)
        {
            Logging.LogHelper.Quote.LogError($"[App.WebViewShutdown] 退出失败: {ex}");
        }
    }

    // Exit and ProcessExit can both be raised. Run the bounded cleanup once,
    // and do not block the UI thread indefinitely if a native callback wedges.
    private void CleanupApplicationServices(string reason)
    {
        // Runs RunExitCleanup on the thread pool and blocks the calling thread for at most 10000
        // ms. On timeout it logs and returns so the process can exit, while the cleanup task keeps
        // running until the process ends.
        if (Interlocked.Exchange(ref _exitCleanupGate, 1) != 0)
            return;
        if (!Task.Run(() => RunExitCleanup(reason)).Wait(ExitCleanupTimeoutMilliseconds))
        {
            GalvaRia.Logging.LogHelper.Quote.LogError(
                $"[App.ExitCleanup] 退出清理超过 {ExitCleanupTimeoutMilliseconds}ms 仍未完成，强制退出。reason={reason}");
        }
    }
    /// <summary>
    /// The DoH SDK initializes before the WebView DoH service. An SDK failure is logged by
    /// exception type only and does not stop the service from initializing.
    /// </summary>
    private static async Task InitializeWebViewDohAsync(IWebViewDohService service)
    {
        try
        {
            await GalvaRia.Http.DohDnsIntegration.InitializeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.LogHelper.Quote.LogError(
                $"[DoH.SDK] event=sdk.startup_failed error={ex.GetType().Name}");
        }

        try
        {
            await service.InitializeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.LogHelper.Quote.LogError($"[WebView.DoH] startup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The exiting event is published first so subscribers can react while services still exist.
    /// The order after that is DoH service, pending draw-line work, the draw-line session, the GMS
    /// channel, the HDP daemon, the watch list and the agent runtime. The action log is flushed
    /// near the end and APM stops last, behind its own bounded wait.
    /// </summary>
    private static void RunExitCleanup(string reason)
    {
        GalvaRiaEventBus.Shared.Publish(new ApplicationExitingEvent());
        ServiceLocator.TryGetService<IWebViewDohService>()?.Dispose();

        // Pending background drawing work is drained before the sync session ends, so queued work
        // can still use the session.
        CleanupDrawLineBackgroundWork(reason);
        CleanupDrawLineSync(reason);
        CleanupGmsChannel(reason);
        CleanupHdpCommandDaemon(reason);
        CleanupWatchList(reason);
        CleanupAgentRuntime(reason);
        try
        {
            // Flush returns false when it times out after 2 seconds; that case is logged as a
            // warning and cleanup continues.
            if (!GalvaRia.Logging.LogHelper.GalvaRiaAction.Flush(TimeSpan.FromSeconds(2)))
            {
                GalvaRia.Logging.LogHelper.Quote.LogWarn($"[App.ExitCleanup] GalvaRiaAction flush timed out. reason={reason}");
            }
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[App.ExitCleanup] GalvaRiaAction flush failed. reason={reason}, error={ex}");
        }

        try
        {
            // APM stop runs on its own task so a stalled native stop cannot take more than 2000 ms
            // of the exit; after that the wait gives up and the task is left running.
            var apmStopTask = Task.Run(() =>
            {
                try
                {
                    APMImport.ApmStop();
                }
                catch (Exception ex)
                {
                    GalvaRia.Logging.LogHelper.Quote.LogError($"[App.ExitCleanup] APM stop failed. reason={reason}, error={ex}");
                }
            });

            if (!apmStopTask.Wait(ApmStopTimeoutMilliseconds))
            {
                GalvaRia.Logging.LogHelper.Quote.LogWarn($"[App.ExitCleanup] APM stop 超过 {ApmStopTimeoutMilliseconds}ms 未完成，放弃等待并退出。reason={reason}");
            }
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[App.ExitCleanup] APM stop dispatch failed. reason={reason}, error={ex}");
        }
    }

    /// <summary>
    /// Returns without logging when nothing is pending. Otherwise it blocks on a drain of up to 800
    /// ms and logs the counts: three pending items that finish in time log ExitDrainCompleted with
    /// pendingBefore=3, while a timeout also logs how many remain.
    /// </summary>
    private static void CleanupDrawLineBackgroundWork(string reason)
    {
        var pendingBefore = DrawLineBackgroundWorkRegistry.PendingCount;
        if (pendingBefore == 0)
        {
            return;
        }

        var startedAt = Stopwatch.GetTimestamp();
        var drained = DrawLineBackgroundWorkRegistry.DrainAsync(
                TimeSpan.FromMilliseconds(DrawLineBackgroundDrainTimeoutMilliseconds))
            .GetAwaiter()
            .GetResult();
        var elapsedMs = (long)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
        var pendingAfter = DrawLineBackgroundWorkRegistry.PendingCount;

        if (drained)
        {
            LogHelper.Quote.LogInfo($"[DrawLineSync][ExitDrainCompleted] pendingBefore={pendingBefore}, elapsedMs={elapsedMs}, reason={reason}");
            return;
        }

        LogHelper.Quote.LogWarn($"[DrawLineSync][ExitDrainTimedOut] pendingBefore={pendingBefore}, pendingAfter={pendingAfter}, elapsedMs={elapsedMs}, reason={reason}");
    }

    private static void CleanupDrawLineSync(string reason)
    {
        try
        {
            var drawLineSync = ServiceLocator.TryGetService<IDrawLineCloudSyncService>();
            // Blocks on the session end with no timeout of its own; only the outer 10-second bound
            // limits it.
            drawLineSync?.EndSessionAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[DrawLineSync][SessionEndFailed] reason={reason}, error={ex.GetType().Name}");
        }
    }
    /// <summary>
    /// Called from Initialize, before the service container exists. The command handler and the DoH
    /// route are therefore looked up through ServiceLocator inside delegates at command time, not
    /// here. The client receives the log, downloads and config/hdp directories, the comma-joined
    /// list of command keys it accepts, and a logger.
    /// </summary>
    private static void StartHdpCommandDaemon()
    {
        try
        {
            var appDir = AppContext.BaseDirectory;
            var (readFifo, writeFifo) = HdpCommandDaemonClient.ResolveDefaultPaths(appDir);
            _hdpDaemonClient = new HdpCommandDaemonClient(
                readFifo, writeFifo,
                GalvaRia.Model.Gms.GmsProtocolDefaults.AppId,
                GalvaRia.Model.Gms.GmsProtocolDefaults.AppId,
                Environment.ProcessPath ?? appDir,
                [AppPaths.LogDir, AppPaths.DownloadsDir,
                    Path.Combine(AppPaths.ConfigDir, "hdp")],
                (key, extra, token) => ServiceLocator
                    .GetService<IHdpCommandHandler>()
                    .ExecuteAsync(key, extra, token),
                message => LogHelper.Quote.LogInfo(message),
                "BASE_DNS_EMERGENCY,SHOW_MSG,BASE_SHOW_MSG,CLEAR_CACHE,BASE_CLEAR_CACHE," +
                    "RUN_BAT,BASE_RUN_BAT,SALVAGE_LOG,UPDATE_VERSION,BASE_UPDATE_VERSION," +
                    "BACK_VERSION,BASE_BACK_VERSION",
                (scope, token) => ServiceLocator.GetService<IWebViewDohService>()
                    .GetHdpHttpRouteAsync(scope, token));
            // Local copies keep the loop bound to this client and token even after cleanup nulls
            // or swaps the static fields.
            var client = _hdpDaemonClient;
            var monitor = new CancellationTokenSource();
            _hdpMonitorCts = monitor;
            // Registration and global GMS calls remain fully asynchronous and
            // off the UI thread. GMS user identity starts first and is observable
            // while the HDP socket reconnects independently.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A false start is only logged; the loop below still runs, and registration is
                    // retried in the background by the client.
                    if (!await client.StartAsync(monitor.Token).ConfigureAwait(false))
                    {
                        LogHelper.Quote.LogWarn("[HdpDaemon] registration pending; background reconnect remains active");
                    }

                    // Each 15-second pass pushes current authentication and, once registered,
                    // tries to settle a pending update result. Cancelling the token ends the delay
                    // at once with OperationCanceledException.
                    while (!monitor.IsCancellationRequested)
                    {
                        // GmsSDK initializes its process-global Start state off the UI
                        // thread. Retry until login succeeds instead of depending on
                        // whether that async setup finished before this client started.
                        await UpdateHdpDaemonAuthenticationAsync().ConfigureAwait(false);
                        if (client.IsRegistered)
                        {
                            try
                            {
                                await RecoverHdpUpdateResultAsync(client).ConfigureAwait(false);
                            }
                            catch (Exception ex) when (!monitor.IsCancellationRequested)
                            {
                                LogHelper.Quote.LogError($"[HdpDaemon] update result recovery: {ex.GetType().Name}");
                            }
                        }

                        await Task.Delay(TimeSpan.FromSeconds(15), monitor.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (monitor.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[HdpDaemon] monitor: {ex.GetType().Name}");
                }
                finally
                {
                    // Clears the static field only if it still holds this monitor, then disposes
                    // it, so a newer token stored there is left alone.
                    Interlocked.CompareExchange(ref _hdpMonitorCts, null, monitor);
                    monitor.Dispose();
                }
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HdpDaemon] start failed: {ex}");
        }
    }

    /// <summary>
    /// Called by the monitor loop every 15 seconds and by every post-login event. With no daemon
    /// client or no auth service it does nothing. With no user id, or no GMS snapshot available, it
    /// sends the snapshot as the check left it together with an empty cookie, so the daemon still
    /// gets unauthenticated registration.
    /// </summary>
    private static async Task UpdateHdpDaemonAuthenticationAsync()
    {
        try
        {
            var auth = ServiceLocator.TryGetService<IAuthenticationService>();
            if (_hdpDaemonClient is null || auth is null)
            {
                return;
            }

            // An HDP socket registration cannot be inferred from pre-login GMS
            // global state. Treat authentication as required; signed-in identity
            // remains optional and must never prevent remote control.
            GalvaRia.Interface.Auth.GmsAuthSnapshot? gmsSnapshot = null;
            var cookie = string.Empty;
            if (string.IsNullOrWhiteSpace(auth.UserId)
                || !auth.TryGetCurrentGmsAuthSnapshot(out gmsSnapshot, out _))
            {
                await _hdpDaemonClient.UpdateAuthenticationAsync(gmsSnapshot, cookie).ConfigureAwait(false);
                return;
            }

            // The user id is remembered before the cookie refresh so the result can be checked
            // against it after the await.
            var requestedUserId = gmsSnapshot.UserId;
            // HDP trusts the terminal UserId normally while its x3/digest never expires.
            // Refresh it before sending, and never pair an HDP UserId with an old cookie.
            cookie = await CookieManager.ForceGetCookie().ConfigureAwait(false);
            // The fresh cookie is rejected if it is empty, if it no longer equals the cached
            // cookie, if the snapshot is gone, or if the user changed. If user A signs out and B
            // signs in during the await, the ids differ, so both values are cleared and the next
            // pass retries.
            if (string.IsNullOrEmpty(cookie)
                || !string.Equals(cookie, CookieManager.GetCachedCookie(), StringComparison.Ordinal)
                || !auth.TryGetCurrentGmsAuthSnapshot(out gmsSnapshot, out _)
                || !string.Equals(requestedUserId, gmsSnapshot.UserId, StringComparison.Ordinal))
            {
                gmsSnapshot = null;
                cookie = string.Empty;
                // HTTP authorization is independent from GMS identity. Keep
                // registered HDP receive/possess file operations available.
                LogHelper.Quote.LogWarn("[HdpDaemon] HTTP cookie unavailable or identity changed; authenticated registration deferred");
            }

            await _hdpDaemonClient.UpdateAuthenticationAsync(gmsSnapshot, cookie).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HdpDaemon] update userid failed: {ex}");
        }
    }

    /// <summary>
    /// Settles an update recorded by the HDP handler, checking in order. A current version equal to
    /// the target is a success. A result file written at or after the pending record, naming the
    /// same version with success false, is a failure. A record older than one day is cancelled.
    /// With no outcome the record stays for the next pass; once an outcome is sent, the pending
    /// file is deleted.
    /// </summary>
    private static async Task RecoverHdpUpdateResultAsync(HdpCommandDaemonClient client)
    {
        var pending = JsonHelper.ReadJsonFileData<HdpCommandHandler.PendingUpdate>(
            HdpCommandHandler.PendingUpdatePath, out var pendingExists);
        if (!(pendingExists is true) || pending is null)
        {
            return;
        }

        global::GalvaRia.Model.Gms.HdpCommandOutcome? outcome = null;
        // If the entry assembly version is unavailable, current stays null and never equals a
        // parsed target. Version equality compares every component, so a target of 1.2.3 does not
        // match a running 1.2.3.0.
        _ = Version.TryParse(Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? string.Empty, out var current);
        if (Version.TryParse(pending.Version, out var target) && current == target)
        {
            outcome = new global::GalvaRia.Model.Gms.HdpCommandOutcome("success",
                "GalvaRia target version confirmed after restart");
        }

        var storageKey = ServiceLocator
            .TryGetService<GalvaRia.Interface.Update.IUpdateProductConfiguration>()?.StorageKey;
        // The result file is read from the keyed downloads directory when a storage key is
        // configured, otherwise from the default one.
        var resultPath = Path.Combine(
            string.IsNullOrWhiteSpace(storageKey)
                ? AppPaths.UpdateDownloadsDir : AppPaths.GetUpdateDownloadsDir(storageKey),
            "update-result.json");
        if (outcome is null && File.Exists(resultPath) &&
            File.GetLastWriteTimeUtc(resultPath) >= pending.CreatedAt.UtcDateTime)
        {
            using var json = JsonHelper.ParseDocument(
                await File.ReadAllTextAsync(resultPath).ConfigureAwait(false));
            // Only an explicit success of false counts as failure; true or a missing property
            // leaves the outcome undecided. A non-boolean value makes GetBoolean throw, which the
            // monitor loop logs.
            if (json.RootElement.TryGetProperty("version", out var recordedVersion)
                && recordedVersion.GetString() == pending.Version
                && json.RootElement.TryGetProperty("success", out var success)
                && !success.GetBoolean())
            {
                outcome = new global::GalvaRia.Model.Gms.HdpCommandOutcome("failed",
                    "GalvaRia installer reported failure; existing rollback policy applied");
            }
        }

        // Example: a record created 30 hours ago, with no version match and no failure result, is
        // reported as cancelled.
        if (outcome is null && DateTimeOffset.UtcNow - pending.CreatedAt > TimeSpan.FromDays(1))
        {
            outcome = new global::GalvaRia.Model.Gms.HdpCommandOutcome("cancelled",
                "update was not confirmed within 24 hours");
        }

        if (outcome is not null)
        {
            // The pending file is deleted only after completion is sent, so a failed send leaves
            // it for the next 15-second pass.
            await client.CompletePendingAsync(pending.UserId, pending.CommandId, outcome)
                .ConfigureAwait(false);
            File.Delete(HdpCommandHandler.PendingUpdatePath);
        }
    }

    /// <summary>
    /// Cancels the monitor through Exchange, so it is cancelled at most once. The client is then
    /// disposed and the static is cleared, so the closure-based getters in the DI factories see
    /// null afterwards.
    /// </summary>
    private static void CleanupHdpCommandDaemon(string reason)
    {
        try
        {
            Interlocked.Exchange(ref _hdpMonitorCts, null)?.Cancel();
            _hdpDaemonClient?.Dispose();
            _hdpDaemonClient = null;
            LogHelper.Quote.LogInfo($"[HdpDaemon] cleaned up, reason={reason}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HdpDaemon] cleanup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// StopAsync gets a 2000 ms token. A cancellation is logged and the service is still disposed.
    /// Any other error skips disposal and is logged by the outer catch.
    /// </summary>
    private static void CleanupGmsChannel(string reason)
    {
        try
        {
            var gmsService = ServiceLocator.TryGetService<IGmsChannelService>();
            if (gmsService != null)
            {
                LogHelper.Quote.LogInfo($"[App.ExitCleanup] GMS cleanup starting. reason={reason}");
                using var stopCts = new CancellationTokenSource(GmsStopTimeoutMilliseconds);
                try
                {
                    gmsService.StopAsync(stopCts.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    LogHelper.Quote.LogWarn($"[App.ExitCleanup] GMS StopAsync 超时取消，继续释放 SDK。reason={reason}");
                }

                (gmsService as IDisposable)?.Dispose();
                LogHelper.Quote.LogInfo($"[App.ExitCleanup] GMS cleanup finished. reason={reason}");
            }
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[App.ExitCleanup] GMS cleanup failed. reason={reason}, error={ex}");
        }
    }

    /// <summary>
    /// Runs one last sync bounded by a 1200 ms token, then disposes the service. Cancellation is
    /// only a warning; other errors skip disposal and are logged.
    /// </summary>
    private static void CleanupWatchList(string reason)
    {
        try
        {
            var watchListService = ServiceLocator.TryGetService<IWatchListService>();
            if (watchListService != null)
            {
                using var syncCts = new CancellationTokenSource(WatchListExitSyncTimeoutMilliseconds);
                try
                {
                    watchListService.SyncNowAsync(syncCts.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    LogHelper.Quote.LogWarn($"[App.ExitCleanup] WatchList sync 超时取消，继续退出。reason={reason}");
                }

                (watchListService as IDisposable)?.Dispose();
            }
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[App.ExitCleanup] WatchList sync failed. reason={reason}, error={ex}");
        }
    }
    /// <summary>
    /// Each step has its own try, so a failing host disposal does not skip disposing the
    /// preparation object or stopping the local MCP server. The order is host, then preparation,
    /// then server.
    /// </summary>
    private static void CleanupAgentRuntime(string reason)
    {
        RunBestEffortExitCleanup(
            () => _aiHost?.DisposeAsync().AsTask().GetAwaiter().GetResult(),
            "DSH host",
            reason);
        RunBestEffortExitCleanup(
            () => _dshPreparation?.DisposeAsync().AsTask().GetAwaiter().GetResult(),
            "DSH installation preparation",
            reason);

        RunBestEffortExitCleanup(() =>
        {
            ServiceLocator.TryGetService<GalvaRia.Business.AI.Mcp.LocalMcpAdapterServer>()?.Stop();
        }, "local MCP adapter", reason);
    }

    private static void RunBestEffortExitCleanup(Action cleanupAction, string component, string reason)
    {
        try
        {
            cleanupAction();
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError(
                $"[App.ExitCleanup] {component} cleanup failed. reason={reason}, error={ex}");
        }
    }

    /// <summary>
    /// Tries an assembly-qualified Type.GetType first and then loads the assembly by name, which
    /// throws if it cannot be found; Initialize catches either failure. RunClassConstructor runs
    /// the static constructor at most once, so repeated calls have no further effect.
    /// </summary>
    private static void EnsureSimTradeNativePreloaded()
    {
        var type = Type.GetType("GalvaRia.TradeAdapter.Simulation.SimTradeImport, GalvaRia.TradeAdapter", throwOnError: false)
            ?? Assembly.Load("GalvaRia.TradeAdapter")
                .GetType("GalvaRia.TradeAdapter.Simulation.SimTradeImport", throwOnError: false);
        if (type == null)
        {
            throw new InvalidOperationException("未能加载模拟交易预加载类型：GalvaRia.TradeAdapter.Simulation.SimTradeImport。");
        }

        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
    }

    /// <summary>
    /// Clicking the tray icon itself restores the main window. On macOS the exit entry uses
    /// TryShutdown, which raises ShutdownRequested and passes through OnDesktopShutdownRequested.
    /// On other platforms it calls Shutdown directly; that intercepting hook is attached only on
    /// macOS anyway.
    /// </summary>
    private void InitializeTrayIcon(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _showMainWindowFromTrayCommand ??= new RelayCommand(() => RestoreMainWindow(desktop));
        _exitApplicationFromTrayCommand ??= new RelayCommand(() =>
        {
            if (OperatingSystem.IsMacOS())
            {
                // macOS tray covers both login and main windows. TryShutdown re-enters
                // the guarded WebView host cleanup instead of bypassing it.
                desktop.TryShutdown();
            }
            else
            {
                desktop.Shutdown();
            }
        });
        _toggleMiniAssistFromTrayCommand ??= new RelayCommand(() => _ = ToggleMiniAssistFromTrayAsync());

        _trayIcon = new TrayIcon
        {
            Icon = AppIconProvider.GetWindowIcon(),
            ToolTipText = ProductDisplayName,
            Command = _showMainWindowFromTrayCommand,
            Menu = BuildTrayMenu()
        };

        // Replaces the application's tray icon collection with this single icon.
        TrayIcon.SetIcons(this, new TrayIcons { _trayIcon });
    }
    /// <summary>
    /// The mini-assist entry is a checkbox that starts hidden, disabled and unchecked through
    /// UpdateMiniAssistTrayMenuItem until the controller is ready.
    /// </summary>
    private NativeMenu BuildTrayMenu()
    {
        var menu = new NativeMenu();
        menu.Add(new NativeMenuItem("显示主窗口")
        {
            Command = _showMainWindowFromTrayCommand
        });
        _miniAssistTrayMenuItem = new NativeMenuItem("小窗助手")
        {
            Command = _toggleMiniAssistFromTrayCommand,
            ToggleType = MenuItemToggleType.CheckBox
        };
        UpdateMiniAssistTrayMenuItem();
        menu.Add(_miniAssistTrayMenuItem);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(new NativeMenuItem("退出")
        {
            Command = _exitApplicationFromTrayCommand
        });
        return menu;
    }

    /// <summary>
    /// Runs on each login request while not already running. The first success calls
    /// InitializeAsync and marks the controller ready; later logins call RefreshAfterLoginAsync. If
    /// InitializeAsync throws, ready stays false, so the next login tries full initialization
    /// again.
    /// </summary>
    private async Task InitializeMiniAssistControllerAfterLoginAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (Interlocked.Exchange(ref _miniAssistInitializationGate, 1) != 0)
        {
            return;
        }

        try
        {
            var controller = ServiceLocator.GetService<MiniAssistController>();
            if (!_miniAssistControllerEventSubscribed)
            {
                controller.EnabledChanged += OnMiniAssistControllerEnabledChanged;
                // The handler is detached on Exit so the controller singleton no longer calls back
                // into this App.
                desktop.Exit += (_, _) => controller.EnabledChanged -= OnMiniAssistControllerEnabledChanged;
                _miniAssistControllerEventSubscribed = true;
            }

            if (_miniAssistControllerReady)
            {
                await controller.RefreshAfterLoginAsync();
            }
            else
            {
                await controller.InitializeAsync(desktop);
                _miniAssistControllerReady = true;
            }
            UpdateMiniAssistTrayMenuItem();
        }
        catch (Exception ex)
        {
            Logging.LogHelper.Quote.LogError($"[MiniAssist] 初始化失败: {ex}");
        }
        finally
        {
            Volatile.Write(ref _miniAssistInitializationGate, 0);
        }
    }

    private void OnMiniAssistControllerEnabledChanged(object? sender, EventArgs e)
    {
        UpdateMiniAssistTrayMenuItem();
    }

    /// <summary>
    /// Before the controller is ready, or while it is missing or uninitialized, the click only
    /// refreshes the menu item, which hides it. After a toggle, and after an error, the item is
    /// refreshed so its check mark matches the controller.
    /// </summary>
    private async Task ToggleMiniAssistFromTrayAsync()
    {
        try
        {
            if (!_miniAssistControllerReady)
            {
                UpdateMiniAssistTrayMenuItem();
                return;
            }

            var controller = ServiceLocator.TryGetService<MiniAssistController>();
            if (controller is null || !controller.IsInitialized)
            {
                UpdateMiniAssistTrayMenuItem();
                return;
            }

            await controller.ToggleAsync();
            UpdateMiniAssistTrayMenuItem();
        }
        catch (Exception ex)
        {
            Logging.LogHelper.Quote.LogError($"[MiniAssist] 托盘切换失败: {ex}");
            UpdateMiniAssistTrayMenuItem();
        }
    }

    /// <summary>
    /// Not ready: the item is hidden, disabled and unchecked. Ready: it is visible and enabled only
    /// while the controller reports IsInitialized, and checked only while IsEnabled is true.
    /// </summary>
    private void UpdateMiniAssistTrayMenuItem()
    {
        if (_miniAssistTrayMenuItem is null)
        {
            return;
        }

        if (!_miniAssistControllerReady)
        {
            _miniAssistTrayMenuItem.IsVisible = false;
            _miniAssistTrayMenuItem.IsEnabled = false;
            _miniAssistTrayMenuItem.IsChecked = false;
            return;
        }

        var controller = ServiceLocator.TryGetService<MiniAssistController>();
        var isInitialized = controller?.IsInitialized == true;
        _miniAssistTrayMenuItem.IsVisible = isInitialized;
        _miniAssistTrayMenuItem.IsEnabled = isInitialized;
        _miniAssistTrayMenuItem.IsChecked = controller?.IsEnabled == true;
    }

    /// <summary>
    /// Acts on whatever desktop.MainWindow is at call time, which is the login window until another
    /// window replaces it.
    /// </summary>
    private static void RestoreMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // README无hide原则: 不使用 Show/Hide, 使用 WindowState/IsVisible 控制主窗显示
        WindowActivationHelper.BringToFront(desktop.MainWindow);
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
    }

    /// <summary>
    /// ITradeCallerManager and the order and position data centers are read from ITrade properties,
    /// so they share ITrade's state. The trade-line data source requires those services plus the
    /// reconnect notification service, while the condition and stop order services are optional
    /// through GetService. ITrade itself must be registered by RegisterTradeCoreServices.
    /// </summary>
    internal static void RegisterTradeLineServices(IServiceCollection services)
    {
        services.AddSingleton<global::GalvaRia.Interface.TradeLines.ITradeLineStyleService, TradeLineStyleService>();
        services.AddSingleton<global::GalvaRia.Interface.TradeLines.ITradeOrderPreviewState, TradeOrderPreviewState>();
        services.AddSingleton<GalvaRia.Interface.Trade.ITradeCallerManager>(sp =>
            sp.GetRequiredService<GalvaRia.Interface.Trade.ITrade>().TradeCallerManagerService);
        services.AddSingleton<GalvaRia.Interface.Trade.IOrderDataCenter>(sp =>
            sp.GetRequiredService<GalvaRia.Interface.Trade.ITrade>().OrderDataCenter);
        services.AddSingleton<GalvaRia.Interface.Trade.IPositionDataCenter>(sp =>
            sp.GetRequiredService<GalvaRia.Interface.Trade.ITrade>().PositionDataCenter);
        services.AddSingleton<GalvaRia.Interface.TradeLines.ITradeLoginStateService, TradeLoginStateService>();
        services.AddSingleton<GalvaRia.Interface.TradeLines.ITradeLineDataSource>(sp =>
            new TradeLineDataSource(
                sp.GetRequiredService<GalvaRia.Interface.Trade.IOrderDataCenter>(),
                sp.GetRequiredService<GalvaRia.Interface.Trade.IPositionDataCenter>(),
                sp.GetRequiredService<GalvaRia.Interface.Trade.ITradeCallerManager>(),
                sp.GetRequiredService<global::GalvaRia.Interface.TradeLines.ITradeOrderPreviewState>(),
                sp.GetRequiredService<GalvaRia.Interface.TradeConnect.ITradeReconnectNotificationService>(),
                sp.GetService<GalvaRia.Interface.Trade.ICondiOrderOpService>(),
                sp.GetService<GalvaRia.Interface.Trade.IStopOrderOpService>()));
        services.AddSingleton<GalvaRia.Interface.TradeLines.ITradeLineAccountScope, TradeLineAccountScope>();
    }

    /// <summary>
    /// Registers the TradeCenter singleton as ITrade; several other registrations resolve their
    /// services from its properties.
    /// </summary>
    internal static void RegisterTradeCoreServices(IServiceCollection services)
    {
        services.AddSingleton<GalvaRia.Interface.Trade.ITrade, TradeCenter.TradeCenter>();
    }
}
