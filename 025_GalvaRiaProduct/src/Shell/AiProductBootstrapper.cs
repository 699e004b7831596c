/*
 * Runs the product's logged-in session around one shell window. EnterSessionAsync waits for the
 * quote connection and the startup configuration. On its first call it builds and wires the shell,
 * and on every call it attaches a new workspace view, makes the shell the desktop main window and
 * starts background work: catalog refresh, the delayed message channel and the update check.
 * Around the session it handles debug commands typed into the title search, cloud-warn browser
 * windows and their script pushes, quote and trade reconnect toasts, kick-driven rights-downgrade
 * dialogs and the switch-account restart. Boolean flags or held subscription tokens keep repeated
 * sessions from subscribing twice, and OnMainWindowClosed (also reached through AbortLogin) undoes
 * the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.FeatureSwitches;
using GalvaRia.Business.Managers;
using GalvaRia.Business.Options;
using GalvaRia.Business.Paths;
using GalvaRia.Business.Selection;
using GalvaRia.CompositeControl;
using GalvaRia.CompositeControl.Community;
using GalvaRia.CompositeControl.ComponentLibrary;
using GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture;
using GalvaRia.CompositeControl.Diagnostics.TradePacketCapture;
using GalvaRia.CompositeControl.Notifications;
using GalvaRia.CompositeControl.Trade.PostLogin;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.CompositeControl.Update;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Interface.Events;
using GalvaRia.Interface.Gms;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Interface.Push;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Events.Push;
using GalvaRia.Model.Gms;
using GalvaRia.Model.MessageCenter;
using GalvaRia.Product.AI;
using GalvaRia.Product.Diagnostics;
using GalvaRia.Product.Login;
using GalvaRia.Product.Shell.CloudWarn;
using GalvaRia.Product.TitleBarMenu;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Util.Paths;
using GalvaRia.Workspace.MiniAssist;

namespace GalvaRia.Product.Shell;
// The callers pass the stock-quote state, which only the fuller 015 copy of ReConnectWindow takes.
using ReConnectWindow = GalvaRia.CompositeControl.Notifications.ReConnectWindow;

/// <summary>
/// Holds per-instance session state: one shell reused across logins, the current workspace view,
/// tool windows created on demand, subscription flags and throttling timestamps. The switch-account
/// gate, the rights-downgrade gate and the avatar request version use Interlocked. All other fields
/// are plain and unsynchronised.
/// </summary>
public class AiProductBootstrapper
{
    /// <summary>
    /// Debug commands for the title search box. InterceptTitleSearchDebugCode trims the text and
    /// compares it to these ignoring case, so padded or lowercase entries also match. The two
    /// packet-capture codes, together with the passport, HTTP-replace and session-simulator codes,
    /// are refused for users who are not inner users.
    /// </summary>
    private const string QuotePacketCaptureDebugCode = "FINNEXDEBUGCODE1";

    private const string TradePacketCaptureDebugCode = "FINNEXDEBUGCODE2";

    private const string ComponentLibraryDebugCode = "FINNEXDEBUGCODEUI";

    private const string HttpReplaceDebugCode = "FINNEXHTTPREPLACE";

    private const string DialogPreviewDebugCode = "FINNEXDEBUGCODEPREVIEW";

    /// <summary>
    /// The cloud-warn browser window uses these values as both its size and its minimum size. The
    /// width also raises the main window's minimum width when the shell is first built.
    /// </summary>
    private const double CloudWarnWindowWidth = 800d;

    private const double CloudWarnWindowHeight = 560d;

    private const string RenderDiagnosticsDebugCode = "FINNEXDEBUGCODERENDER";

    private const string LogDirectoryDebugCode = "FINNEXLOGFILE";

    private const string CurrentUserDirectoryDebugCode = "FINNEXUSERCONFIG";

    private const string PassportDebugCode = "FINNEXPASSPORT";

    private const string MarketIniDebugCode = "FINNEXMARKETINI";

    private const string StockLinkDebugCode = "FINNEXSTOCKLINK";

    private const string MarketSessionSimDebugCode = "FINNEXDEBUGCODESERVERSIM";

    /// <summary>
    /// The two mock cloud-warn codes are lowercase while the other codes are uppercase. Matching
    /// ignores case, so this makes no difference.
    /// </summary>
    private const string CloudWarnMockPushDebugCode = "finnexdebugcloudwarnpush";

    private const string CloudWarnBatchMockPushDebugCode = "finnexdebugcloudwarnbatch";

    /// <summary>
    /// Every mock push built by BuildMockCloudWarnPush puts this market code and this alert type
    /// into its ext payload.
    /// </summary>
    private const string CloudWarnMockMarketCode = "UCFZ";

    private const string CloudWarnMockAlertType = "BASIC";

    /// <summary>
    /// Sizes for the feedback window opened from the title bar or the workspace. The detail set
    /// below is used when the feedback page comes from a message-center entry.
    /// </summary>
    private const double UserFeedbackWindowWidth = 450d;

    private const double UserFeedbackWindowHeight = 500d;

    private const double UserFeedbackMinWindowWidth = 420d;

    private const double UserFeedbackMinWindowHeight = 460d;

    /// <summary>
    /// Detail-window sizes used by OpenMessageCenterMessage for Feedback messages.
    /// </summary>
    private const double UserFeedbackDetailWindowWidth = 452d;

    private const double UserFeedbackDetailWindowHeight = 585d;

    private const double UserFeedbackDetailMinWindowWidth = 420d;

    private const double UserFeedbackDetailMinWindowHeight = 520d;

    private const double CommunityMessageWindowWidth = 390d;

    private const double CommunityMessageWindowHeight = 692d;

    private const double CommunityMessageMinWindowWidth = 390d;

    private const double CommunityMessageMinWindowHeight = 560d;

    private const double CircleForumWindowWidth = 1100d;

    private const double CircleForumWindowHeight = 760d;

    private const double CircleForumMinWindowWidth = 960d;

    private const double CircleForumMinWindowHeight = 640d;

    /// <summary>
    /// The default avatar is looked up under AppContext.BaseDirectory, then this folder, then the
    /// image folder, then the primary file name. The second spelling is tried when the primary file
    /// is absent.
    /// </summary>
    private const string UserAvatarResourceDirectoryName = "res";

    private const string UserAvatarImageResourceDirectoryName = "img";

    private const string UserAvatarFallbackFileName = "user_avatar.png";

    private const string UserAvatarFallbackLegacyFileName = "user_avator.png";

    /// <summary>
    /// Cbas page name used for the about, user-agreement, circle-forum and switch-account action
    /// reports.
    /// </summary>
    private const string AboutCbasPageName = "标题栏";

    /// <summary>
    /// RunDelayedPostLoginTasksAsync reports the theme label chosen at login under this page and
    /// this dimension.
    /// </summary>
    private const string ThemeStatusCbasPageName = "客户端设置";

    private const string ThemeStatusCbasDimension = "主题";

    private const bool SuppressRecoveryTipAfterManualDismiss = true;

    /// <summary>
    /// 降权 Kick 消息到弹窗之间的延迟，留出 SDK 回调与主线程窗口状态稳定的时间窗口。
    /// </summary>
    private const int RightDownDialogDelayMs = 3000;

    /// <summary>
    /// HandleKickUsersAsync acts only when the parsed ACTION and ERRORMSG equal these two values,
    /// ignoring case. Every other kick message is logged and dropped.
    /// </summary>
    private const string RightDownKickAction = "KICK";

    private const string RightDownKickErrorMessage = "HQUSERONLINE";

    /// <summary>
    /// Span used by LogReconnectTipDecision. A decision key repeated inside this span is not
    /// written again.
    /// </summary>
    private static readonly TimeSpan ReconnectTipDecisionLogWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Markets, in the form returned by MarketEx.GetOldIdOrNewMarket, that the cloud-warn web page
    /// accepts. Lookups ignore case. A market outside the set makes both cloud-warn openers show a
    /// warning prompt instead of a browser window.
    /// </summary>
    private static readonly HashSet<string> CloudWarnWebSupportedMarketIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "66",
        "67",
        "65",
        "UGFF",
        "129",
        "UDEF",
        "68",
        "69",
        "70",
        "130",
        "UGFO",
    };

    /// <summary>
    /// Circle forum address. Its host is also the cookie domain in PrepareLumiForumCookiesAsync.
    /// </summary>
    private static readonly Uri LumiCircleForumUri = new("https://community.example/circle/11889/");

    /// <summary>
    /// Timeout handed to HttpCaptureDiagnostics.CreateClient for the shared avatar client. A
    /// download that throws, for any reason, ends in the fallback avatar.
    /// </summary>
    private static readonly TimeSpan UserAvatarRequestTimeout = TimeSpan.FromSeconds(5);

    private static readonly string[] AboutCbasActionPath = ["关于", "关于"];

    /// <summary>
    /// ScheduleReconnectToastShow skips a show while the toast is visible and the same state key
    /// was shown less than eight seconds earlier. A changed key shows at once.
    /// </summary>
    private static readonly TimeSpan ReconnectToastShowCoalesceWindow = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The main window must stay inactive at least this long before reactivation asks the quote
    /// reconnect service for a foreground-resume check. For example, 45 minutes away triggers the
    /// check and 20 minutes does not.
    /// </summary>
    private static readonly TimeSpan MainWindowForegroundResumeThreshold = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Login waits this long for the market decimal rules refresh. A slower refresh keeps running
    /// in the background and is only watched for errors.
    /// </summary>
    private static readonly TimeSpan MarketDecimalLoginWaitBudget = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// RunDelayedPostLoginTasksAsync waits 3 s before starting the message channel. It then waits
    /// another 5 s before the Cbas reports and the StockLink prewarm, so those run at least 8 s
    /// after the first window shows.
    /// </summary>
    private static readonly TimeSpan DelayedPostLoginGmsDelay = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan DelayedPostLoginOtherDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A single client serves every avatar download for the life of the process. It is created once
    /// through CreateUserAvatarHttpClient.
    /// </summary>
    private static readonly HttpClient UserAvatarHttpClient = CreateUserAvatarHttpClient();

    /// <summary>
    /// Shell factory. EnterSessionAsync calls it only while _mainWindow is still null, so one shell
    /// serves every later session of this instance.
    /// </summary>
    private readonly Func<AiShellWindow> _createShell;

    /// <summary>
    /// Cleanup callback from the caller. NotifyProductSessionEnding runs it at most once and logs
    /// only the exception type if it throws.
    /// </summary>
    private readonly Action _sessionEnding;

    public static Mutex exeStartMutex;

    /// <summary>
    /// Set by the first NotifyProductSessionEnding call and never cleared. AbortLogin reads it to
    /// tell whether teardown already ran through the Closed event.
    /// </summary>
    private bool _productSessionEndingNotified;

    /// <summary>
    /// Once the shell is built, _mainWindow and _shell hold the same object. The shown code assigns
    /// them only in EnterSessionAsync and never back to null, so the is-null checks elsewhere only
    /// matter before the first session shows a window.
    /// </summary>
    private Window _mainWindow = null!;

    private AiShellWindow _shell = null!;

    /// <summary>
    /// Workspace view of the current session. Each EnterSessionAsync call replaces it after
    /// unhooking the previous view from the shell.
    /// </summary>
    private MainWorkspaceView _mainPage = null!;

    /// <summary>
    /// Controller created by the latest ScheduleAutoUpdateCheck. It is disposed before a
    /// replacement is built and when the main window closes.
    /// </summary>
    private AiUpdateController? _updateController;

    /// <summary>
    /// Each tool window is created on demand and reused while it is visible. Its Closed handler
    /// resets the field to null, so a closed window is rebuilt on the next request.
    /// </summary>
    private QuotePacketCaptureWindow? _quotePacketCaptureWindow;

    private TradePacketCaptureWindow? _tradePacketCaptureWindow;

    private ComponentLibraryWindow? _componentLibraryWindow;

    private HttpReplaceDebugWindow? _httpReplaceDebugWindow;

    private DialogPreviewWindow? _dialogPreviewWindow;

    private MarketSessionSimulatorWindow? _marketSessionSimulatorWindow;

    private MainPageAboutWindow? _aboutWindow;

    private MainPageUserAgreementWindow? _userAgreementWindow;

    /// <summary>
    /// Service references are resolved by the Ensure methods and some handlers, kept across calls,
    /// and cleared at the end of OnMainWindowClosed.
    /// </summary>
    private IQuoteReconnectNotificationService? _quoteReconnectNotificationService;

    private ITradeReconnectNotificationService? _tradeReconnectNotificationService;

    private IQuoteKickUserNotificationService? _quoteKickUserNotificationService;

    private CloudWarnTriggerPresenter? _cloudWarnTriggerPresenter;

    private ICloudWarnService? _cloudWarnService;

    private ReConnectWindow? _reconnectWindow;

    /// <summary>
    /// Stops a second user-agreement load from starting while the first is still awaiting its text.
    /// </summary>
    private bool _isOpeningUserAgreementWindow;

    /// <summary>
    /// Each Ensure method subscribes only while its flag is false. OnMainWindowClosed clears the
    /// flag when it unsubscribes, so a later session can attach again.
    /// </summary>
    private bool _isReconnectTipSubscribed;

    private bool _isMainWindowActivationSubscribed;

    private bool _isTradeReconnectSubscribed;

    private bool _isKickUserSubscribed;

    private bool _isCloudWarnRuntimeSubscribed;

    /// <summary>
    /// Tokens returned by event bus subscriptions. Disposing a token ends its subscription.
    /// </summary>
    private IDisposable? _indicatorCustomPushSubscription;

    private IDisposable? _applePushCloudWarnHistorySubscription;

    private bool _isPostTradeLoginFlowSubscribed;

    /// <summary>
    /// True after the user dismissed the reconnect toast while quotes were down. Later disconnected
    /// tips are ignored until a fully connected tip clears the flag.
    /// </summary>
    private bool _suppressReconnectTipUntilRecovered;

    /// <summary>
    /// Key and time of the last logged reconnect decision, used to throttle identical log lines.
    /// </summary>
    private string? _lastReconnectTipDecisionLogKey;

    private DateTime _lastReconnectTipDecisionLogUtc;

    /// <summary>
    /// Key and time of the last toast show, used by ScheduleReconnectToastShow to coalesce repeated
    /// shows.
    /// </summary>
    private string? _lastReconnectToastShowKey;

    private DateTime _lastReconnectToastShowUtc;

    /// <summary>
    /// Time the main window last lost activation. The next activation clears it, so each inactive
    /// period is measured only once.
    /// </summary>
    private DateTime? _mainWindowDeactivatedUtc;

    /// <summary>
    /// Gates that hold 0 or 1 and are switched with Interlocked.CompareExchange. When kick messages
    /// or switch-account requests overlap, only one run starts.
    /// </summary>
    private int _rightDownDialogGate;

    private int _switchAccountGate;

    /// <summary>
    /// Incremented for every avatar load. A finished load applies its bitmap only if its version is
    /// still the latest.
    /// </summary>
    private int _titleUserAvatarLoadVersion;

    /// <summary>
    /// Routes the community manager's static switch-account and SMS re-login requests to the same
    /// handler. It also starts host-override setup on the thread pool.
    /// </summary>
    public AiProductBootstrapper(Func<AiShellWindow> createShell, Action sessionEnding)
    {
        _createShell = createShell;
        _sessionEnding = sessionEnding;
        // Removing the handler before adding it keeps exactly one subscription per instance. The
        // static events keep this instance reachable until OnMainWindowClosed removes the handler.
        GalvaRiaCommunityManager.SwitchAccountRequested -= HandleSwitchAccountRequested;
        GalvaRiaCommunityManager.SwitchAccountRequested += HandleSwitchAccountRequested;
        GalvaRiaCommunityManager.SmsReLoginRequested -= HandleSwitchAccountRequested;
        GalvaRiaCommunityManager.SmsReLoginRequested += HandleSwitchAccountRequested;
        // Enabling the manual override comes before the host request inside the same task. An
        // exception here stays in the discarded task and never reaches the constructor.
        Task.Run(() =>
        {
            DnsManager.Instance.SetHostOverrideEnabledState(HostOverrideEnabledState.EnabledManual);
            
            DnsManager.Instance.RequestSDKHost("");
        });
    }

    /// <summary>
    /// Runs one login session up to the point where the main window is shown. token cancels the
    /// login phase, while sessionToken lives for the whole session and is given to background work.
    /// commitLogin runs after the workspace is attached and before the window becomes main. If the
    /// quote connection fails, nothing is shown; if token is cancelled, the method throws.
    /// </summary>
    public async Task EnterSessionAsync(
        CancellationToken token,
        Task<bool> isquoteConnectOk,
        CancellationToken sessionToken,
        Action commitLogin)
    {
        // The timestamps taken at each stage feed the log after Show: quoteMs, configMs and
        // workspaceMs are the gaps between them.
        var stopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
        // Both config loads start before the quote wait so that they run while the connection is
        // pending.
        var stockConfigTask = GridHeaderSchemeManager.Instance.InitConfigAsync();
        var operationUrlTask = OperationManager.Getinstance().InitOperationUrl();
        var isquoteConnectSuccess = false;
        try
        {
            // A faulted connection task is logged by its exception type only and treated as a
            // failed connection, not rethrown.
            isquoteConnectSuccess = await isquoteConnectOk;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[AiProduct] 行情连接失败: " + ex.GetType().Name);
        }
        if (!isquoteConnectSuccess || token.IsCancellationRequested)
        {
            // The early exit still waits for both config tasks, so their exceptions surface here
            // rather than going unobserved. Cancellation is then rethrown; a plain connection
            // failure returns with no window.
            await Task.WhenAll([stockConfigTask, operationUrlTask]);
            token.ThrowIfCancellationRequested();
            return;
        }

        // Kick and trade-account subscriptions are attached as soon as quotes connect, before any
        // window exists.
        EnsureKickUserSubscription();
        EnsurePostTradeLoginFlowSubscription();
        token.ThrowIfCancellationRequested();
        var afterQuoteConnectTicks = System.Diagnostics.Stopwatch.GetTimestamp();

        // The refresh starts immediately. The wrapper completes after at most
        // MarketDecimalLoginWaitBudget, so a slow refresh does not hold up the WhenAll below.
        var marketDecimalRefreshTask = WaitForMarketDecimalRefreshForLoginAsync(
            CodeDecimalHelper.RefreshDynamicRulesAsync(token),
            token);

        // User initialisation happens before the services below and before the DNS request that
        // reads CurrentUser.UserId.
        CurrentUser.Init();

        ServiceLocator.GetService<IApplePushRegistrar>().Start();

        ServiceLocator.GetService<IConfigService>().Initialize();
        var drawLineCloudSyncService = ServiceLocator.TryGetService<IDrawLineCloudSyncService>();
        // The draw-line sync session starts without being awaited, and its task is not observed
        // here.
        drawLineCloudSyncService?.StartSessionAsync(sessionToken);
        ServiceLocator.GetService<IRiseFallModeService>().Initialize();

        // The host request for the logged-in user runs on the thread pool and is not awaited.
        _ = Task.Run(() =>
        {
            DnsManager.Instance.RequestSDKHost(CurrentUser.UserId);
        });

        var bootstrapTasks = new[]
        {
            stockConfigTask,
            marketDecimalRefreshTask,
            operationUrlTask,
        };
        // A fault from either config load, or from a refresh that finished within its budget, is
        // thrown here and ends the session before any window is built.
        await Task.WhenAll(bootstrapTasks);

        token.ThrowIfCancellationRequested();
        var afterConfigTicks = System.Diagnostics.Stopwatch.GetTimestamp();

        // Without a classic desktop lifetime there is no window to show, so the method returns
        // quietly after the setup above.
        var desktopLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktopLifetime is null)
        {
            return;
        }

        // This window is the main window before this call. It is closed only after the shell has
        // taken over as main.
        var oldMainWindow = desktopLifetime.MainWindow;

        // The shell and its actions are built only on the first call. Later calls reuse them, and
        // the forum lambda keeps the sessionToken of that first call.
        if(_mainWindow == null)
        {
            var updateService = ServiceLocator.TryGetService<IUpdateService>();
            var updateCoordinator = updateService != null
                ? ServiceLocator.TryGetService<IUpdateFlowCoordinator>()
                : null;
            _shell = _createShell();
            _mainWindow = _shell;
            // Raises the minimum size to at least 800 by 600 without lowering a larger minimum
            // already set by the shell.
            _mainWindow.MinWidth = Math.Max(CloudWarnWindowWidth, _mainWindow.MinWidth);
            _mainWindow.MinHeight = Math.Max(600d, _mainWindow.MinHeight);
            _shell.TitleSearchTextInterceptor = InterceptTitleSearchDebugCode;
            _shell.OpenSystemSettingsAction = OpenSystemSettingsWindow;
            _shell.CreateNewPageAction = CreateNewWorkbenchPage;
            _shell.OpenUserFeedbackAction = OpenUserFeedbackWindow;
            _shell.OpenMessageCenterMessageAction = OpenMessageCenterMessage;
            _shell.OpenAboutAction = OpenAboutWindow;
            _shell.OpenUserAgreementAction = OpenUserAgreementWindow;
            _shell.OpenCircleForumAction = () => OpenCircleForumWindow(sessionToken);
            _shell.SwitchAccountAction = HandleSwitchAccountRequested;
            _shell.ExitApplicationAction = () => _mainWindow?.Close();
            // The updates entry is wired only when both update services resolve. Otherwise
            // OpenUpdatesAction stays unset.
            if (updateService != null && updateCoordinator != null)
            {
                _shell.OpenUpdatesAction = () => OpenUpdatesAsync(updateService, updateCoordinator);
            }
            _shell.MessageCenterService = ServiceLocator.TryGetService<IMessageCenterService>();
            // Closed drives the full teardown in OnMainWindowClosed, which also removes this
            // console command hook.
            _mainWindow.Closed += OnMainWindowClosed;
            ConsoleEvents.FutureHelper += OnFutureHelperCommand;
        }
        // All three are guarded against subscribing twice, so repeated sessions keep their
        // existing subscriptions.
        EnsureCloudWarnTriggerPresenter();
        EnsureApplePushActivationSubscription();
        EnsureMainWindowActivationSubscription();

        // The previous session's view is detached from the shell's title-search events, the
        // selection handler and the selection registry before it is replaced, so it stops
        // receiving input.
        if (_mainPage != null)
        {
            _shell.TitleSearchFocused -= _mainPage.HandleTitleSearchFocused;
            _shell.TitleSearchLostFocus -= _mainPage.HandleTitleSearchLostFocus;
            _shell.TitleSearchTextChanged -= _mainPage.HandleTitleSearchTextChanged;
            _shell.TitleSearchKeyDown -= _mainPage.HandleTitleSearchKeyDown;
            _mainPage.SecuritySelectionChanged -= OnMainPageSecuritySelectionChanged;
            ServiceLocator.TryGetService<MainPageSecuritySelectionHostRegistry>()?.Detach(_mainPage);
        }
        // A new view is created for each session and registered with the AI workspace host and the
        // selection registry before the shell events are connected.
        _mainPage = new MainWorkspaceView(true);
        _mainPage.OpenUserFeedbackAction = OpenUserFeedbackWindow;
        ServiceLocator.TryGetService<MainPageAiWorkspaceHost>()?.Attach(_mainPage);
        ServiceLocator.TryGetService<MainPageSecuritySelectionHostRegistry>()?.Attach(_mainPage);
        _shell.TitleSearchFocused += _mainPage.HandleTitleSearchFocused;
        _shell.TitleSearchLostFocus += _mainPage.HandleTitleSearchLostFocus;
        _shell.TitleSearchTextChanged += _mainPage.HandleTitleSearchTextChanged;
        _shell.TitleSearchKeyDown += _mainPage.HandleTitleSearchKeyDown;
        _mainPage.SecuritySelectionChanged += OnMainPageSecuritySelectionChanged;

        // Sets the title name and starts the avatar load before Show. The bitmap arrives later
        // through the UI dispatcher.
        ApplyMainWindowUserState();
        var attachedWorkspace = _mainPage;
        _shell.AttachWorkspace(attachedWorkspace);
        // commitLogin runs after the workspace is attached, but before the lifetime's main window
        // changes and before the window is shown.
        commitLogin();
        // The new window becomes the lifetime's main window before the old one is closed below, so
        // the later close never targets the current main window.
        desktopLifetime.MainWindow = _mainWindow;
        _mainWindow.Show();
        var afterShellTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        LogHelper.Quote.LogInfo(
            $"[AiProduct] 首窗显示 page={attachedWorkspace.CurrentPageKey}, " +
            $"quoteMs={System.Diagnostics.Stopwatch.GetElapsedTime(stopwatch, afterQuoteConnectTicks).TotalMilliseconds:0}, " +
            $"configMs={System.Diagnostics.Stopwatch.GetElapsedTime(afterQuoteConnectTicks, afterConfigTicks).TotalMilliseconds:0}, " +
            $"workspaceMs={System.Diagnostics.Stopwatch.GetElapsedTime(afterConfigTicks, afterShellTicks).TotalMilliseconds:0}");
        // The catalog refresh is posted at background priority so that it does not compete with
        // the first frames of the new window.
        Dispatcher.UIThread.Post(() =>
        {
            _ = RefreshIndicatorCatalogAfterLoginAsync(sessionToken);
        }, DispatcherPriority.Background);
        // Both calls are guarded, so a second session attaches nothing new.
        EnsureReconnectTipSubscription();
        EnsureTradeReconnectSubscription();
        oldMainWindow?.Close();
        // In background-acceptance mode the window is shown but not forced to the foreground.
        if (!AiLoginPreferences.IsBackgroundAcceptance)
        {
            WindowActivationHelper.BringToFront(_mainWindow);
        }

        // A push-history request stored before any window existed is consumed now that the window
        // is visible.
        TryOpenPendingApplePushCloudWarnHistory();
        MiniAssistStartupCoordinator.RequestPostLoginInitialization();
        // The theme label is resolved now, so the delayed report carries the theme in effect at
        // login, not the theme eight seconds later.
        ScheduleDelayedPostLoginTasks(
            sessionToken,
            CurrentUser.UserId,
            ResolveCurrentThemeCbasLabel());
        ScheduleAutoUpdateCheck();
    }

    /// <summary>
    /// Refreshes the indicator catalog with the reason login-success. A cancellation caused by this
    /// session's token ends quietly. Any other exception is logged, including a cancellation that
    /// comes from some other token.
    /// </summary>
    private static async Task RefreshIndicatorCatalogAfterLoginAsync(
        CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            await ServiceLocator.GetService<IIndicatorCatalogService>()
                .RefreshAsync(
                    "login-success",
                    token)
                .ConfigureAwait(false);

            LogHelper.Quote.LogInfo(
                "HandleLoginSuccess 指标目录后台刷新完成。");
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
            // Login session was cancelled; treat background catalog refresh as stopped.
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"HandleLoginSuccess 指标目录后台刷新异常: {ex}");
        }
    }

    /// <summary>
    /// Replaces any existing update controller, so repeated logins keep a single automatic check
    /// running. If either update service is missing, it logs a warning and does not start a new
    /// controller.
    /// </summary>
    private void ScheduleAutoUpdateCheck()
    {
        _updateController?.Dispose();
        var updateService = ServiceLocator.TryGetService<IUpdateService>();
        var flowCoordinator = ServiceLocator.TryGetService<IUpdateFlowCoordinator>();
        if (updateService is null || flowCoordinator is null)
        {
            LogHelper.Quote.LogWarn("ScheduleAutoUpdateCheck: 升级服务未注册，跳过。");
            return;
        }

        _updateController = new AiUpdateController(flowCoordinator);
        LogHelper.Quote.LogInfo(
            $"ScheduleAutoUpdateCheck: 触发 AI 自动升级检查 supported={updateService.IsSupported}");
        _updateController.Start();
    }

    /// <summary>
    /// Hook for the login window. Capture starts and its window opens only when the log manager's
    /// auto-open flag is set and the capture service resolves.
    /// </summary>
    public void TryAutoOpenQuotePacketCaptureOnLoginWindowOpened()
    {
        if (!LogManager.AutoOpenQuotePacketCaptureOnLogin)
        {
            return;
        }

        var quotePacketCaptureService = GetQuotePacketCaptureService();
        if (quotePacketCaptureService is null)
        {
            return;
        }

        quotePacketCaptureService.Start();
        OpenQuotePacketCaptureWindow();
    }

    /// <summary>
    /// Fire-and-forget wrapper. RunDelayedPostLoginTasksAsync catches its own exceptions, so the
    /// discarded task does not fault.
    /// </summary>
    private void ScheduleDelayedPostLoginTasks(
        CancellationToken token,
        string userId,
        string themeLabel)
    {
        _ = RunDelayedPostLoginTasksAsync(
            token,
            userId,
            themeLabel);
    }

    /// <summary>
    /// Each wait is followed by two checks: the token must not be cancelled, and CurrentUser.UserId
    /// must still equal the id captured at login, ignoring case. A blank captured id stops the
    /// chain at the first check. For example, if user 1001 switches to 1002 within three seconds,
    /// the chain exits before starting the channel.
    /// </summary>
    private async Task RunDelayedPostLoginTasksAsync(
        CancellationToken token,
        string userId,
        string themeLabel)
    {
        try
        {
            await Task.Delay(DelayedPostLoginGmsDelay, token)
                .ConfigureAwait(false);
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(userId) ||
                !string.Equals(
                    CurrentUser.UserId,
                    userId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The resolved instance is thrown away; only the resolution itself is wanted before
            // the channel starts.
            _ = ServiceLocator.GetService<IMessageCenterService>();
            await StartGmsChannelAsync(token)
                .ConfigureAwait(false);
            await Task.Delay(DelayedPostLoginOtherDelay, token)
                .ConfigureAwait(false);
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (!string.Equals(
                    CurrentUser.UserId,
                    userId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Cached Cbas entries are flushed before the theme status is reported.
            Cbas.FlushCached();
            Cbas.ReportStatus(
                ThemeStatusCbasPageName,
                [
                    ThemeStatusCbasDimension,
                    themeLabel
                ]);

            // The prewarm runs last and also honours the token. Cancellation falls into the quiet
            // catch below.
            await OptionTMetadataPrewarmCoordinator
                .PrewarmAndSaveStockLinkCacheAsync(token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Session changed after login; the background warm-up should stop quietly.
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"RunDelayedPostLoginTasksAsync 异常: {ex}");
        }
    }

    /// <summary>
    /// Races the refresh against a 300 ms delay tied to the token. If the refresh wins, awaiting it
    /// rethrows any failure to EnterSessionAsync. If the delay wins, or the token cancels the
    /// delay, the refresh is handed to a background observer and this method returns normally.
    /// WhenAny itself never throws, so cancellation is only raised later by the caller's own token
    /// check.
    /// </summary>
    private static async Task WaitForMarketDecimalRefreshForLoginAsync(
        Task refreshTask,
        CancellationToken token)
    {
        var timeoutTask = Task.Delay(
            MarketDecimalLoginWaitBudget,
            token);
        var completedTask = await Task.WhenAny(
            refreshTask,
            timeoutTask);
        if (completedTask == refreshTask)
        {
            await refreshTask;
            return;
        }

        // The late refresh is observed so that its failure is logged instead of being left
        // unobserved.
        _ = ObserveMarketDecimalRefreshAsync(refreshTask);
    }

    private static async Task ObserveMarketDecimalRefreshAsync(Task refreshTask)
    {
        try
        {
            await refreshTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"HandleLoginSuccess market.ini 小数位后台刷新异常: {ex}");
        }
    }

    /// <summary>
    /// Returns the new module id only when the workspace reports success. A missing workspace or a
    /// failed creation gives null.
    /// </summary>
    private Guid? CreateNewWorkbenchPage()
    {
        return _mainPage?.TryCreatePortalModule(out var globalId) == true ? globalId : null;
    }

    private void OpenSystemSettingsWindow()
    {
        _shell?.ShowSystemSettings(null);
    }

    /// <summary>
    /// A visible capture window is brought forward and told to keep capturing. Otherwise a new
    /// window is built with capture switched on, and its Closed handler clears the field.
    /// </summary>
    private void OpenQuotePacketCaptureWindow()
    {
        var quotePacketCaptureService = GetQuotePacketCaptureService();
        if (quotePacketCaptureService is null)
        {
            return;
        }

        // Reuse depends on IsVisible, so a window that still exists but is hidden gets replaced by
        // a new one.
        if (_quotePacketCaptureWindow is not null && _quotePacketCaptureWindow.IsVisible)
        {
            _quotePacketCaptureWindow.EnsureCapturing();
            _quotePacketCaptureWindow.Activate();
            return;
        }

        _quotePacketCaptureWindow = new QuotePacketCaptureWindow(quotePacketCaptureService);
        _quotePacketCaptureWindow.EnsureCapturing();
        _quotePacketCaptureWindow.Closed += (_, _) => _quotePacketCaptureWindow = null;
        _ = _mainWindow;
        _quotePacketCaptureWindow.Show();
    }

    /// <summary>
    /// Logs when the service is not registered. Callers treat null as nothing to do.
    /// </summary>
    private static IQuotePacketCaptureService? GetQuotePacketCaptureService()
    {
        var quotePacketCaptureService = ServiceLocator.GetService<IQuotePacketCaptureService>();
        if (quotePacketCaptureService is null)
        {
            LogHelper.Quote.LogError("OpenQuotePacketCaptureWindow: IQuotePacketCaptureService 未注册");
            return null;
        }

        return quotePacketCaptureService;
    }

    /// <summary>
    /// Maps the current theme id to its Cbas label. Any id not listed, including an unknown one,
    /// reports the default label.
    /// </summary>
    private static string ResolveCurrentThemeCbasLabel()
    {
        return ThemeManager.Current.CurrentThemeId switch
        {
            "ThemeLight" => "简洁白",
            "ThemeSkyBlue" => "晴空蓝",
            "ThemeClassic" => "赤焰黑",
            "ThemeFresh" => "清爽青",
            "ThemeBlueBlack" => "深邃蓝",
            "ThemeTradingGreen" => "活力绿",
            "ThemeNeutralGray" => "石墨灰",
            _ => "经典黑",
        };
    }

    private void OpenTradePacketCaptureWindow()
    {
        var tradePacketCaptureService = GetTradePacketCaptureService();
        if (tradePacketCaptureService is null)
        {
            return;
        }

        if (_tradePacketCaptureWindow is not null && _tradePacketCaptureWindow.IsVisible)
        {
            _tradePacketCaptureWindow.Activate();
            return;
        }

        _tradePacketCaptureWindow = new TradePacketCaptureWindow(tradePacketCaptureService);
        _tradePacketCaptureWindow.Closed += (_, _) => _tradePacketCaptureWindow = null;
        _tradePacketCaptureWindow.Show();
    }

    private static ITradePacketCaptureService? GetTradePacketCaptureService()
    {
        var tradePacketCaptureService = ServiceLocator.GetService<ITradePacketCaptureService>();
        if (tradePacketCaptureService is null)
        {
            LogHelper.Trade.LogError("OpenTradePacketCaptureWindow: ITradePacketCaptureService 未注册");
            return null;
        }

        return tradePacketCaptureService;
    }

    private void OpenComponentLibraryWindow()
    {
        if (_componentLibraryWindow is not null && _componentLibraryWindow.IsVisible)
        {
            _componentLibraryWindow.Activate();
            return;
        }

        _componentLibraryWindow = new ComponentLibraryWindow();
        _componentLibraryWindow.Closed += (_, _) => _componentLibraryWindow = null;
        _componentLibraryWindow.Show();
    }

    /// <summary>
    /// The inner-user check is repeated here, so the window stays closed to other users even when
    /// this method is reached outside the title-search path.
    /// </summary>
    private void OpenHttpReplaceDebugWindow()
    {
        if (!CurrentUser.IsInnerUser)
        {
            return;
        }

        if (_httpReplaceDebugWindow is not null && _httpReplaceDebugWindow.IsVisible)
        {
            _httpReplaceDebugWindow.Activate();
            return;
        }

        _httpReplaceDebugWindow = new HttpReplaceDebugWindow();
        _httpReplaceDebugWindow.Closed += (_, _) => _httpReplaceDebugWindow = null;
        _httpReplaceDebugWindow.Show();
    }

    private void OpenMarketSessionSimulatorWindow()
    {
        if (_marketSessionSimulatorWindow is not null && _marketSessionSimulatorWindow.IsVisible)
        {
            _marketSessionSimulatorWindow.Activate();
            return;
        }

        _marketSessionSimulatorWindow = new MarketSessionSimulatorWindow();
        _marketSessionSimulatorWindow.Closed += (_, _) => _marketSessionSimulatorWindow = null;
        _marketSessionSimulatorWindow.Show();
    }

    private void OpenDialogPreviewWindow()
    {
        if (_dialogPreviewWindow is not null && _dialogPreviewWindow.IsVisible)
        {
            _dialogPreviewWindow.Activate();
            return;
        }

        _dialogPreviewWindow = new DialogPreviewWindow();
        _dialogPreviewWindow.Closed += (_, _) => _dialogPreviewWindow = null;
        _dialogPreviewWindow.Show();
    }

    /// <summary>
    /// Toggles the switch named by key in the config directory on the thread pool and reports the
    /// outcome in a message dialog. Only enableTrajectory selects the Trajectory wording; every
    /// other key uses the plugin-market wording. IO and access errors become a failed result whose
    /// message is shown. Other exceptions skip the dialog and are logged.
    /// </summary>
    private async Task ToggleLumiDebugSwitchAsync(string key)
    {
        // Captured before the await so that the check below can tell whether the main window was
        // replaced during the toggle.
        var owner = _mainWindow;
        var isTrajectory = key == "enableTrajectory";
        var title = isTrajectory ? "Trajectory" : "插件市场";
        var feature = isTrajectory
            ? "对话旁的 Trajectory 标签页"
            : "插件市场";
        try
        {
            LumiDebugSwitchResult result;
            try
            {
                // ConfigureAwait(true) resumes on the UI context, which the dialog shown below
                // needs.
                result = await Task.Run(
                    () => LumiDebugSwitches.Toggle(AppPaths.ConfigDir, key)).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result = new LumiDebugSwitchResult(false, false, ex.Message);
            }

            if (!result.Succeeded)
            {
                LogHelper.Quote.LogError("ToggleLumiDebugSwitch: key=" + key + ", error=" + result.Error);
            }

            // If the main window changed or is missing, the result is only logged and no dialog
            // appears.
            if (owner == null || owner != _mainWindow)
            {
                return;
            }

            var message = !result.Succeeded
                ? "未能修改" + title + "开关：" + result.Error
                : result.Enabled ? "已开启" + feature + "，重启客户端后生效。" : "已关闭" + feature + "，重启客户端后生效。";

            await GalvaRiaDialogService
                .ShowMessageAsync(
                    owner,
                    title,
                    message,
                    "知道了",
                    result.Succeeded ? GalvaRiaOverlayTone.Neutral : GalvaRiaOverlayTone.Error)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"ToggleLumiDebugSwitch: key={key}, error={ex}");
        }
    }

    /// <summary>
    /// Opens the log directory in the system file browser and logs whether that worked.
    /// </summary>
    private void OpenLogDirectory()
    {
        var logDirectory = AppPaths.LogDir;
        if (ExplorerHelper.TryOpenDirectory(logDirectory, out var error))
        {
            LogHelper.Quote.LogInfo($"OpenLogDirectory: opened log directory. path={logDirectory}");
            return;
        }

        LogHelper.Quote.LogError($"OpenLogDirectory: failed to open log directory. path={logDirectory}, error={error}");
    }

    /// <summary>
    /// Needs a storage identity. Without one it logs a warning and opens nothing.
    /// </summary>
    private void OpenCurrentUserDirectory()
    {
        var currentUserIdentity = ResolveCurrentUserStorageIdentity();
        if (string.IsNullOrWhiteSpace(currentUserIdentity))
        {
            LogHelper.Quote.LogWarn("OpenCurrentUserDirectory: current user account and user name are both empty.");
            return;
        }

        var userDirectory = AppPaths.GetUserRootDir(currentUserIdentity);
        if (ExplorerHelper.TryOpenDirectory(userDirectory, out var error))
        {
            LogHelper.Quote.LogInfo(
                $"OpenCurrentUserDirectory: opened current user directory. account={currentUserIdentity}, path={userDirectory}");
            return;
        }

        LogHelper.Quote.LogError(
            $"OpenCurrentUserDirectory: failed to open current user directory. account={currentUserIdentity}, path={userDirectory}, error={error}");
    }

    /// <summary>
    /// Discards the task, because OpenPassportPreviewAsync catches every exception itself.
    /// </summary>
    private void OpenPassportPreview()
    {
        _ = OpenPassportPreviewAsync();
    }

    /// <summary>
    /// Writes the current passport text to the per-user preview path on the thread pool, then opens
    /// that file in a text editor. It stops with a warning if there is no storage identity, no
    /// authentication service, or no non-blank passport in the snapshot. Failures log only the
    /// exception type name.
    /// </summary>
    private async Task OpenPassportPreviewAsync()
    {
        try
        {
            var currentUserIdentity = ResolveCurrentUserStorageIdentity();
            var authenticationService = ServiceLocator.TryGetService<IAuthenticationService>();
            if (string.IsNullOrWhiteSpace(currentUserIdentity) || authenticationService is null)
            {
                LogHelper.Quote.LogWarn("Passport preview requires a logged-in user.");
                return;
            }

            GmsAuthSnapshot snapshot = default;
            string error = string.Empty;
            if (!authenticationService.TryGetCurrentGmsAuthSnapshot(out snapshot, out error) ||
                string.IsNullOrWhiteSpace(snapshot.Passport))
            {
                LogHelper.Quote.LogWarn("Passport preview is unavailable for the current login.");
                return;
            }

            var path = await Task.Run(() =>
            {
                var targetPath = AppPaths.GetPassportPreviewPath(currentUserIdentity);
                PassportPreviewFiles.Write(targetPath, snapshot.Passport);
                return targetPath;
            }).ConfigureAwait(false);

            if (!ExplorerHelper.TryOpenTextFile(path, out error))
            {
                LogHelper.Quote.LogWarn("Passport preview could not be opened by the text editor.");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"Passport preview failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// A missing file returns without any log. An existing file is opened, and the outcome is
    /// logged together with the debug code.
    /// </summary>
    private static void OpenDiagnosticCacheFileIfExists(string cachePath, string debugCode)
    {
        if (!File.Exists(cachePath))
        {
            return;
        }

        if (ExplorerHelper.TryOpenTextFile(cachePath, out var error))
        {
            LogHelper.Quote.LogInfo(
                $"OpenDiagnosticCacheFileIfExists: opened diagnostic cache. debugCode={debugCode}, path={cachePath}");
            return;
        }

        LogHelper.Quote.LogError(
            $"OpenDiagnosticCacheFileIfExists: failed to open diagnostic cache. debugCode={debugCode}, path={cachePath}, error={error}");
    }

    /// <summary>
    /// The feedback URL is resolved on every call. A blank result makes OpenFeedbackBrowserWindow
    /// do nothing.
    /// </summary>
    private void OpenUserFeedbackWindow()
    {
        OpenFeedbackBrowserWindow(
            HttpEndpoints.Resolve(UrlType.FeedBackUrl),
            "用户反馈",
            UserFeedbackWindowWidth,
            UserFeedbackWindowHeight,
            UserFeedbackMinWindowWidth,
            UserFeedbackMinWindowHeight);
    }

    /// <summary>
    /// Feedback messages open the feedback window at the detail sizes. BrowserUrl messages open
    /// with the community bridge at the community sizes. Any other kind is ignored, as are a null
    /// message, a blank ActionUrl and a missing main window.
    /// </summary>
    private void OpenMessageCenterMessage(MessageCenterMessage? message)
    {
        if (message is null || string.IsNullOrWhiteSpace(message.ActionUrl) || _mainWindow is null)
        {
            return;
        }

        switch (message.ActionKind)
        {
            case MessageCenterActionKind.Feedback:
                OpenFeedbackBrowserWindow(
                    message.ActionUrl,
                    "用户反馈",
                    UserFeedbackDetailWindowWidth,
                    UserFeedbackDetailWindowHeight,
                    UserFeedbackMinWindowWidth,
                    UserFeedbackDetailMinWindowHeight);
                break;
            case MessageCenterActionKind.BrowserUrl:
                GalvaRiaBrowserService.Open(
                    _mainWindow,
                    new GalvaRiaBrowserOptions(
                        Url: message.ActionUrl,
                        Title: message.Title,
                        Source: "MessageCenter",
                        Scenario: "Community",
                        WindowWidth: CommunityMessageWindowWidth,
                        WindowHeight: CommunityMessageWindowHeight,
                        MinWindowWidth: CommunityMessageMinWindowWidth,
                        MinWindowHeight: CommunityMessageMinWindowHeight,
                        BridgeMode: GalvaRiaWebBridgeMode.Community));
                break;
        }
    }

    /// <summary>
    /// Shared opener for feedback pages, using the feedback bridge. A blank URL or a missing main
    /// window means no window is opened.
    /// </summary>
    private void OpenFeedbackBrowserWindow(
        string feedbackUrl,
        string title,
        double windowWidth,
        double windowHeight,
        double minWindowWidth,
        double minWindowHeight)
    {
        if (_mainWindow is null || string.IsNullOrWhiteSpace(feedbackUrl))
        {
            return;
        }

        GalvaRiaBrowserService.Open(
            _mainWindow,
            new GalvaRiaBrowserOptions(
                Url: feedbackUrl,
                Title: title,
                Source: nameof(AiShellWindow),
                Scenario: "UserFeedback",
                WindowWidth: windowWidth,
                WindowHeight: windowHeight,
                MinWindowWidth: minWindowWidth,
                MinWindowHeight: minWindowHeight,
                BridgeMode: GalvaRiaWebBridgeMode.Feedback));
    }

    /// <summary>
    /// Sets the title name and clears the old avatar at once, so the previous user's picture is not
    /// left showing. It then starts an avatar load tagged with a fresh version.
    /// </summary>
    private void ApplyMainWindowUserState()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _shell.TitleUserDisplayName = ResolveMainWindowUserDisplayName();
        _shell.TitleUserAvatar = null;
        // The Interlocked increment gives each load its own version, and only the newest load may
        // set the avatar.
        var requestVersion = Interlocked.Increment(ref _titleUserAvatarLoadVersion);
        _ = LoadMainWindowUserAvatarAsync(CurrentUser.UserId, requestVersion);
    }

    /// <summary>
    /// Uses Account first, then UserName, and falls back to a fixed guest label when both are
    /// blank.
    /// </summary>
    private static string ResolveMainWindowUserDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(CurrentUser.Account))
        {
            return CurrentUser.Account;
        }

        if (!string.IsNullOrWhiteSpace(CurrentUser.UserName))
        {
            return CurrentUser.UserName;
        }

        return "游客";
    }

    /// <summary>
    /// Returns an empty string when no storage identity resolves. Callers test the result with
    /// IsNullOrWhiteSpace.
    /// </summary>
    private static string ResolveCurrentUserStorageIdentity()
    {
        return CurrentUserStorageIdentity.TryResolve(out var identity)
            ? identity
            : string.Empty;
    }

    /// <summary>
    /// Called once, by the static field initialiser of UserAvatarHttpClient.
    /// </summary>
    private static HttpClient CreateUserAvatarHttpClient()
    {
        return HttpCaptureDiagnostics.CreateClient(
            "主窗口头像",
            UserAvatarRequestTimeout);
    }

    /// <summary>
    /// Downloads the avatar for userId and applies it only if requestVersion is still current. A
    /// blank URL, a failed or empty response, or any exception switches to the bundled fallback
    /// image, each with its own reason in the log.
    /// </summary>
    private async Task LoadMainWindowUserAvatarAsync(
        string userId,
        int requestVersion)
    {
        try
        {
            var avatarUrl = BuildUserAvatarUrl(userId);
            if (string.IsNullOrWhiteSpace(avatarUrl))
            {
                await ApplyMainWindowFallbackAvatarAsync(
                    userId,
                    requestVersion,
                    "头像地址为空");
                return;
            }

            var avatarBitmap = await DownloadUserAvatarBitmapAsync(avatarUrl)
                .ConfigureAwait(false);
            if (avatarBitmap is null)
            {
                await ApplyMainWindowFallbackAvatarAsync(
                    userId,
                    requestVersion,
                    "远程头像为空");
                return;
            }

            await ApplyMainWindowUserAvatarAsync(
                avatarBitmap,
                requestVersion);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"{nameof(AiProductBootstrapper)}.{nameof(LoadMainWindowUserAvatarAsync)}: 加载头像失败: {ex}");
            await ApplyMainWindowFallbackAvatarAsync(
                userId,
                requestVersion,
                "头像下载异常");
        }
    }

    /// <summary>
    /// Builds the avatar URL from the numeric user id's remainder after division by 10000, padded
    /// to four digits, plus the full id. For example, 123456789 gives 6789, and 42 gives 0042. A
    /// negative id such as -5 formats as -0005. Blank or non-numeric ids return an empty string,
    /// which the caller turns into the fallback avatar.
    /// </summary>
    private static string BuildUserAvatarUrl(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return string.Empty;
        }

        if (!long.TryParse(userId, out var parsedUserId))
        {
            LogHelper.Quote.LogError(
                $"{nameof(AiProductBootstrapper)}.{nameof(BuildUserAvatarUrl)}: 非法 userId，无法拼接头像地址。userId={userId}");
            return string.Empty;
        }

        var shortMark = $"{parsedUserId % 10000:0000}";
        return HttpEndpoints.Resolve(
            UrlType.UserAvatarUrl,
            shortMark,
            userId);
    }

    /// <summary>
    /// Returns null for a non-success status or an empty body, and the caller then uses the
    /// fallback. A body that is not a decodable image makes the Bitmap constructor throw, which the
    /// caller also turns into the fallback.
    /// </summary>
    private static async Task<Bitmap?> DownloadUserAvatarBitmapAsync(string avatarUrl)
    {
        // ResponseHeadersRead lets the status code be checked before the body is read.
        using var response = await UserAvatarHttpClient.GetAsync(
                avatarUrl,
                HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            LogHelper.Quote.LogInfo(
                $"{nameof(AiProductBootstrapper)}.{nameof(DownloadUserAvatarBitmapAsync)}: 请求头像失败。" +
                $"status={(int)response.StatusCode}, url={avatarUrl}");
            return null;
        }

        var avatarBytes = await response.Content.ReadAsByteArrayAsync()
            .ConfigureAwait(false);
        if (avatarBytes.Length == 0)
        {
            LogHelper.Quote.LogInfo(
                $"{nameof(AiProductBootstrapper)}.{nameof(DownloadUserAvatarBitmapAsync)}: 头像响应为空。url={avatarUrl}");
            return null;
        }

        // The bitmap is decoded from an in-memory copy of the bytes, so disposing the stream on
        // return is harmless.
        using var avatarStream = new MemoryStream(avatarBytes);
        return new Bitmap(avatarStream);
    }

    /// <summary>
    /// Loads the bundled default avatar, preferring the primary file name over the second spelling.
    /// Returns null when neither file exists.
    /// </summary>
    private static Bitmap? LoadDefaultUserAvatarBitmap()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var primaryPath = Path.Combine(
            baseDirectory,
            UserAvatarResourceDirectoryName,
            UserAvatarImageResourceDirectoryName,
            UserAvatarFallbackFileName);
        var fallbackPath = Path.Combine(
            baseDirectory,
            UserAvatarResourceDirectoryName,
            UserAvatarImageResourceDirectoryName,
            UserAvatarFallbackLegacyFileName);
        // When the primary file is missing, the second path is chosen without checking it. The
        // existence test below covers that case.
        var resolvedPath = File.Exists(primaryPath) ? primaryPath : fallbackPath;
        if (!File.Exists(resolvedPath))
        {
            LogHelper.Quote.LogError(
                $"{nameof(AiProductBootstrapper)}.{nameof(LoadDefaultUserAvatarBitmap)}: 默认头像文件不存在。" +
                $"primary={primaryPath}, fallback={fallbackPath}");
            return null;
        }

        using var avatarStream = File.OpenRead(resolvedPath);
        return new Bitmap(avatarStream);
    }

    /// <summary>
    /// Loads the default image on the thread pool and applies it under the same version check. If
    /// no default exists, the title keeps the empty avatar set by ApplyMainWindowUserState.
    /// </summary>
    private async Task ApplyMainWindowFallbackAvatarAsync(
        string userId,
        int requestVersion,
        string reason)
    {
        var fallbackBitmap = await Task.Run(
                LoadDefaultUserAvatarBitmap)
            .ConfigureAwait(false);
        if (fallbackBitmap is null)
        {
            LogHelper.Quote.LogInfo(
                $"{nameof(AiProductBootstrapper)}.{nameof(ApplyMainWindowFallbackAvatarAsync)}: 兜底头像为空，保持空头像。" +
                $"userId={userId}, reason={reason}");
            return;
        }

        LogHelper.Quote.LogInfo(
            $"{nameof(AiProductBootstrapper)}.{nameof(ApplyMainWindowFallbackAvatarAsync)}: 使用兜底头像。" +
            $"userId={userId}, reason={reason}");
        await ApplyMainWindowUserAvatarAsync(
            fallbackBitmap,
            requestVersion);
    }

    /// <summary>
    /// Switches to the UI thread and drops the bitmap if a newer load has started. For example,
    /// session A starts version 1 and session B starts version 2 before A's download ends. A's
    /// bitmap then arrives tagged with version 1 and is discarded.
    /// </summary>
    private async Task ApplyMainWindowUserAvatarAsync(
        Bitmap avatarBitmap,
        int requestVersion)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_mainWindow is null)
            {
                return;
            }

            if (requestVersion != _titleUserAvatarLoadVersion)
            {
                return;
            }

            _shell.TitleUserAvatar = avatarBitmap;
        });
    }

    /// <summary>
    /// Opens the update settings dialog modally over the main window, which must be visible. Escape
    /// closes the dialog, and opening it starts a status refresh. Exceptions are logged rather than
    /// passed to the menu.
    /// </summary>
    private async Task OpenUpdatesAsync(
        IUpdateService updateService,
        IUpdateFlowCoordinator updateCoordinator)
    {
        var owner = _mainWindow;
        if (owner is null || !owner.IsVisible)
        {
            return;
        }

        try
        {
            var dialog = new GalvaRiaWindow(
                "检查更新",
                null,
                416d,
                double.NaN,
                false,
                GalvaRiaWindowCloseMode.Dispose,
                false,
                true,
                null)
            {
                Height = double.NaN,
                SizeToContent = SizeToContent.Height,
                ShowMinimizeButton = false,
                ShowMaximizeButton = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var panel = new UpdateSettingsContent(
                updateService,
                updateCoordinator,
                dialog.Close,
                ServiceLocator.TryGetService<IUpdatePolicy>());
            dialog.WindowContent = panel;
            dialog.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape)
                {
                    return;
                }

                e.Handled = true;
                dialog.Close();
            };
            // The task returned by RefreshStatusAsync is not awaited by this handler.
            dialog.Opened += (_, _) => panel.RefreshStatusAsync();

            try
            {
                await dialog.ShowDialog(owner);
            }
            finally
            {
                // Clearing the content in finally detaches the panel whether ShowDialog completes
                // or throws.
                dialog.WindowContent = null;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"{nameof(AiProductBootstrapper)}.{nameof(OpenUpdatesAsync)}: 检查更新窗口打开失败: {ex}");
        }
    }

    /// <summary>
    /// Reports the menu action, then opens the forum in a browser window whose session is seeded
    /// with cookies from PrepareLumiForumCookiesAsync. sessionToken is the owner cancellation of
    /// that session.
    /// </summary>
    private void OpenCircleForumWindow(CancellationToken sessionToken)
    {
        if (_mainWindow is null)
        {
            return;
        }

        Cbas.ReportAction(AboutCbasPageName, ["用户菜单", "圈子论坛"]);
        var sessionPolicy = new GalvaRiaBrowserSessionPolicy(
            GalvaRiaBrowserSessionProfile.CookieSeeded,
            PrepareCookiesAsync: PrepareLumiForumCookiesAsync,
            OwnerCancellation: sessionToken);
        GalvaRiaBrowserService.Open(
            _mainWindow,
            new GalvaRiaBrowserOptions(
                Url: LumiCircleForumUri.AbsoluteUri,
                Title: "圈子论坛",
                Source: nameof(AiShellWindow),
                Scenario: "CircleForum",
                WindowWidth: CircleForumWindowWidth,
                WindowHeight: CircleForumWindowHeight,
                MinWindowWidth: CircleForumMinWindowWidth,
                MinWindowHeight: CircleForumMinWindowHeight,
                BridgeMode: GalvaRiaWebBridgeMode.None,
                SessionPolicy: sessionPolicy));
    }

    /// <summary>
    /// Turns the cookie header from CookieManager into secure cookies for the forum host with path
    /// /. Entries are split on semicolons and trimmed. Only the first equals sign separates name
    /// from value. For example, a=1; b=x=y; c gives a=1 and b=x=y.
    /// </summary>
    private static async Task<IReadOnlyList<Cookie>> PrepareLumiForumCookiesAsync(
        CancellationToken cancellationToken)
    {
        // WaitAsync stops waiting when the token cancels, but it does not cancel the cookie fetch
        // itself.
        var cookieHeader = await CookieManager.ForceGetCookie().WaitAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        var cookies = new List<Cookie>();
        var pairs = cookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var pair in pairs)
        {
            // An entry with no equals sign, or one that starts with it, has no usable name and is
            // skipped.
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            cookies.Add(
                new Cookie(
                    pair[..separatorIndex],
                    pair[(separatorIndex + 1)..],
                    "/",
                    LumiCircleForumUri.Host)
                {
                    Secure = true
                });
        }

        return cookies;
    }

    /// <summary>
    /// Shared entry for the title-bar menu, the community switch request and the SMS re-login
    /// request. The gate lets only the first request through. Only the catch in
    /// HandleSwitchAccountRequestedAsync reopens it.
    /// </summary>
    private void HandleSwitchAccountRequested()
    {
        if (Interlocked.CompareExchange(ref _switchAccountGate, 1, 0) != 0)
        {
            LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(HandleSwitchAccountRequested)}: 切换账号已在处理中，忽略重复触发。");
            return;
        }

        Cbas.ReportAction(AboutCbasPageName, ["用户菜单", "切换账号"]);
        _ = HandleSwitchAccountRequestedAsync();
    }

    /// <summary>
    /// Turns off auto-login, runs session cleanup, ends the draw-line sync session, stops the
    /// message channel and restarts the process on the UI thread, in that order. A draw-line
    /// failure is logged and the rest continues. Any other exception reopens the gate and resets
    /// the shell's switch-account latch, so the user can try again.
    /// </summary>
    private async Task HandleSwitchAccountRequestedAsync()
    {
        try
        {
            // Auto-login is turned off on the thread pool before anything else, so the setting is
            // already stored by the time the restart happens.
            await Task.Run(AiLoginPreferences.DisableAutoLogin);
            NotifyProductSessionEnding();
            LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(HandleSwitchAccountRequestedAsync)}: 已关闭自动登录配置，准备重启返回登录窗。");

            var drawLineSync = ServiceLocator.TryGetService<IDrawLineCloudSyncService>();
            if (drawLineSync is not null)
            {
                try
                {
                    // CancellationToken.None lets the sync session finish ending even though the
                    // login session is going away.
                    await drawLineSync
                        .EndSessionAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError("[DrawLineSync][SessionEndFailed] reason=switch-account, error=" + ex.GetType().Name);
                }
            }

            await StopGmsChannelAsync("switch-account");
            await RestartApplicationOnUiThreadAsync();
        }
        catch (Exception ex)
        {
            // The gate and the shell latch are released together, so both the menu and the
            // community events can trigger a retry.
            Interlocked.Exchange(ref _switchAccountGate, 0);
            _shell?.ResetSwitchAccountLatch();
            LogHelper.Quote.LogError($"{nameof(AiProductBootstrapper)}.{nameof(HandleSwitchAccountRequestedAsync)}: 切换账号失败: {ex}");
        }
    }

    /// <summary>
    /// Reports the action first, then reuses a visible about window or builds a new modeless one
    /// owned by the main window. Errors are logged and never reach the menu.
    /// </summary>
    private void OpenAboutWindow()
    {
        try
        {
            Cbas.ReportAction(AboutCbasPageName, AboutCbasActionPath);
            if (_aboutWindow is not null && _aboutWindow.IsVisible)
            {
                if (!AiLoginPreferences.IsBackgroundAcceptance)
                {
                    _aboutWindow.Activate();
                }
                return;
            }

            _aboutWindow = new MainPageAboutWindow();
            _aboutWindow.Closed += (_, _) => _aboutWindow = null;
            _aboutWindow.ShowDetachedModeless(_mainWindow);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"{nameof(AiProductBootstrapper)}.{nameof(OpenAboutWindow)}: 打开关于弹窗失败: {ex}");
        }
    }

    private void OpenUserAgreementWindow()
    {
        Cbas.ReportAction(AboutCbasPageName, ["帮助", "用户协议"]);
        _ = OpenUserAgreementWindowAsync();
    }

    /// <summary>
    /// Reuses a visible agreement window. Otherwise it loads the agreement text, and the opening
    /// flag blocks a second load until this one finishes or fails.
    /// </summary>
    private async Task OpenUserAgreementWindowAsync()
    {
        if (_isOpeningUserAgreementWindow)
        {
            return;
        }

        if (_userAgreementWindow is not null && _userAgreementWindow.IsVisible)
        {
            _userAgreementWindow.Activate();
            return;
        }

        // The flag is set after the reuse check and cleared in finally, so a failed load never
        // leaves it stuck.
        _isOpeningUserAgreementWindow = true;
        try
        {
            var markdown = await MainPageUserAgreementWindow.LoadAgreementTextAsync();
            _userAgreementWindow = new MainPageUserAgreementWindow(markdown);
            _userAgreementWindow.Closed += (_, _) => _userAgreementWindow = null;
            _userAgreementWindow.Show();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"{nameof(AiProductBootstrapper)}.{nameof(OpenUserAgreementWindowAsync)}: 打开用户协议窗口失败: {ex}");
        }
        finally
        {
            _isOpeningUserAgreementWindow = false;
        }
    }

    /// <summary>
    /// Returns true when the trimmed text is a debug command it handled, and false to let normal
    /// search go ahead. Inner-user-only codes return false for other users, so they fall through to
    /// ordinary search. Every handled branch hides the popup, clears and blurs the box, runs its
    /// command, then posts one more hide.
    /// </summary>
    private bool InterceptTitleSearchDebugCode(Control placementTarget, string searchText)
    {
        if (_mainWindow is null)
        {
            return false;
        }

        // A null search text becomes empty and matches no code.
        var normalizedSearchText = searchText?.Trim() ?? string.Empty;
        // This gate runs before any comparison, so the inner-user-only codes never reach their
        // branches for other users.
        if (RequiresInnerUserForDebugCode(normalizedSearchText) && !CurrentUser.IsInnerUser)
        {
            return false;
        }

        if (string.Equals(normalizedSearchText, QuotePacketCaptureDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenQuotePacketCaptureWindow();
            // The second hide runs at background priority, after work already queued on the
            // dispatcher, in case that work shows the popup again.
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, TradePacketCaptureDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Trade.LogInfo("AiProductBootstrapper: FINNEXDEBUGCODE2 matched, opening trade packet capture window.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenTradePacketCaptureWindow();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, ComponentLibraryDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXDEBUGCODEUI matched, opening component library window.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenComponentLibraryWindow();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, HttpReplaceDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXHTTPREPLACE matched, opening http replace debug window.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenHttpReplaceDebugWindow();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        // The Lumi switch key depends on the text, the inner-user flag and whether the system is
        // macOS. A null key means the text is not a switch command.
        var lumiDebugSwitchKey = LumiDebugTitleCommand.ResolveSwitchKey(
            normalizedSearchText,
            CurrentUser.IsInnerUser,
            OperatingSystem.IsMacOS());
        if (lumiDebugSwitchKey is not null)
        {
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            // The toggle runs without being awaited and reports its own outcome in a dialog.
            _ = ToggleLumiDebugSwitchAsync(lumiDebugSwitchKey);
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, DialogPreviewDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo(
                "AiProductBootstrapper: FINNEXDEBUGCODEPREVIEW matched, opening product theme visual gallery window.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenDialogPreviewWindow();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, RenderDiagnosticsDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXDEBUGCODERENDER matched, toggling render diagnostics overlay.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            _shell.ToggleRenderDiagnostics();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, LogDirectoryDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXLOGFILE matched, opening log directory.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenLogDirectory();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, CurrentUserDirectoryDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXUSERCONFIG matched, opening current user directory.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenCurrentUserDirectory();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, PassportDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXPASSPORT matched, opening passport preview.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenPassportPreview();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, MarketIniDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXMARKETINI matched, opening market decimal cache.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenDiagnosticCacheFileIfExists(AppPaths.GetMarketDecimalRulesPath(), MarketIniDebugCode);
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, StockLinkDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXSTOCKLINK matched, opening StockLink cache.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenDiagnosticCacheFileIfExists(AppPaths.GetOptionTStockLinkPath(), StockLinkDebugCode);
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, MarketSessionSimDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("AiProductBootstrapper: FINNEXDEBUGCODESERVERSIM matched, opening market session simulator window.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            OpenMarketSessionSimulatorWindow();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, CloudWarnMockPushDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("FuturesShellBootstrapper: finnexdebugcloudwarnpush matched, dispatching mock cloud warn push.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            DispatchMockCloudWarnPush();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        if (string.Equals(normalizedSearchText, CloudWarnBatchMockPushDebugCode, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo("FuturesShellBootstrapper: finnexdebugcloudwarnbatch matched, dispatching batch mock cloud warn pushes.");
            _mainPage?.HideTitleSearchPopup();
            _shell.TitleSearchText = string.Empty;
            _shell.BlurTitleSearch();
            DispatchMockCloudWarnBatchPush();
            Dispatcher.UIThread.Post(() =>
            {
                _mainPage?.HideTitleSearchPopup();
            }, DispatcherPriority.Background);
            return true;
        }

        // No code matched, so the text is left for normal search.
        return false;
    }

    /// <summary>
    /// Dispatches one mock cloud-warn push, stamped with the current time, through the registered
    /// push dispatcher.
    /// </summary>
    private void DispatchMockCloudWarnPush()
    {
        if (ServiceLocator.TryGetService<IGmsPushDispatcher>() is not { } pushDispatcher)
        {
            LogHelper.Quote.LogError("[CloudWarn] Mock push skipped: IGmsPushDispatcher not registered.");
            return;
        }

        var triggerTime = DateTimeOffset.Now;
        pushDispatcher.Dispatch(BuildMockCloudWarnPush(
            "68156801",
            "FG2610",
            BuildMockCloudWarnAlert("玻璃2610", "Crossing Up782.8"),
            triggerTime));
    }

    /// <summary>
    /// Dispatches three distinct mock pushes that share one trigger time.
    /// </summary>
    private void DispatchMockCloudWarnBatchPush()
    {
        if (ServiceLocator.TryGetService<IGmsPushDispatcher>() is not { } pushDispatcher)
        {
            LogHelper.Quote.LogError("[CloudWarn] Batch mock push skipped: IGmsPushDispatcher not registered.");
            return;
        }

        var triggerTime = DateTimeOffset.Now;
        var firstEnvelope = BuildMockCloudWarnPush(
            "68156802",
            "FG2601",
            BuildMockCloudWarnAlert("玻璃2601", "Crossing Up782.8"),
            triggerTime);
        pushDispatcher.Dispatch(firstEnvelope);
        pushDispatcher.Dispatch(BuildMockCloudWarnPush(
            "68156803",
            "AG2608",
            BuildMockCloudWarnAlert("沪银2608", "Crossing Down8200"),
            triggerTime));
        pushDispatcher.Dispatch(BuildMockCloudWarnPush(
            "68156804",
            "AU2608",
            BuildMockCloudWarnAlert("沪金2608", "Crossing Up790"),
            triggerTime));
        // Dispatching the first envelope object again gives the receiver one duplicate with the
        // same id, as the log line states.
        pushDispatcher.Dispatch(firstEnvelope);
        LogHelper.Quote.LogInfo(
            "[CloudWarn] Batch mock push dispatched: uniqueCount=3, duplicateCount=1, duplicateNotifyId=68156802.");
    }

    /// <summary>
    /// Builds a mock push in three layers: the ext data, the inner notification JSON that holds it,
    /// and the raw outer body that holds the inner JSON. The envelope copies the outer fields and
    /// carries both the inner data and the raw body.
    /// </summary>
    private static GmsPushEnvelope BuildMockCloudWarnPush(
        string notifyId,
        string securityCode,
        string alert,
        DateTimeOffset triggerTime)
    {
        // Every serialisation in this method uses a method named OrThrow, and none of them is
        // wrapped in a try here.
        var data = JsonHelper.SerializeObjectByModelOrThrow(new
        {
            id = 12.ToString(CultureInfo.InvariantCulture),
            timeValue = triggerTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            markId = CloudWarnMockMarketCode,
            id2 = securityCode,
            alertType = CloudWarnMockAlertType
        }, null);

        var inner = JsonHelper.SerializeObjectByModelOrThrow(new
        {
            title = "\u9884\u8b66\u901a\u77e5",
            alert,
            notifyId,
            type = string.Empty,
            url = string.Empty,
            risk = new { },
            ext = data,
            aps = new
            {
                alert = "",
                sound = "pn.caf"
            },
            content_available = 1
        }, null);

        // The id is a fixed prefix, then the trigger time in Unix milliseconds, then the last
        // character of notifyId. Pushes in one batch share the time, so ids from notifyIds ending
        // in 2, 3 and 4 still differ. notifyId must be non-empty, or the index throws.
        var uniqueId = $"721773{triggerTime.ToUnixTimeMilliseconds()}{notifyId[^1]}";
        // endTime is ten minutes after the trigger, in Unix seconds.
        var endTime = triggerTime.ToUnixTimeSeconds() + 600;
        var raw = JsonHelper.SerializeObjectByModelOrThrow(new
        {
            appId = GmsProtocolDefaults.AppId,
            risk = new { },
            clientUploadCustomize = new { offLineMsgFlag = "false" },
            data = inner,
            endTime,
            id = uniqueId,
            key = "999695",
            logType = 1,
            priority = 10,
            pushType = 1
        }, null);

        return new GmsPushEnvelope
        {
            AppId = GmsProtocolDefaults.AppId,
            PushType = 1,
            LogType = 1,
            Key = "999695",
            Id = uniqueId,
            EndTime = endTime,
            Priority = 10,
            Data = inner,
            RawBody = raw,
            ClientUploadCustomize = new Dictionary<string, string>
            {
                ["offLineMsgFlag"] = "false"
            }
        };
    }

    /// <summary>
    /// The alert text joins a fixed prefix, the security name, a fixed price label and the
    /// condition.
    /// </summary>
    private static string BuildMockCloudWarnAlert(string securityName, string condition)
    {
        return "Alert: " + securityName + "  价格" + condition;
    }

    /// <summary>
    /// Stores the current cloud-warn service, attaches the web runtime handlers once, and creates
    /// the trigger presenter once. The presenter reads the main window through a lambda, so it
    /// always sees the current shell. A missing service is logged and changes nothing.
    /// </summary>
    private void EnsureCloudWarnTriggerPresenter()
    {
        var cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
        if (cloudWarnService is null)
        {
            LogHelper.Quote.LogError("[CloudWarn] Trigger presenter skipped: ICloudWarnService not registered.");
            return;
        }

        _cloudWarnService = cloudWarnService;
        EnsureCloudWarnRuntimeSubscription(cloudWarnService);

        // The runtime subscription above is tried on every call, but the presenter is only ever
        // built once.
        if (_cloudWarnTriggerPresenter is not null)
        {
            return;
        }

        _cloudWarnTriggerPresenter = new CloudWarnTriggerPresenter(
            cloudWarnService,
            () => _mainWindow,
            OpenCloudWarnAnalysis);
    }

    /// <summary>
    /// Subscribes once to push-history requests on the event bus. OnMainWindowClosed disposes the
    /// returned token.
    /// </summary>
    private void EnsureApplePushActivationSubscription()
    {
        if (_applePushCloudWarnHistorySubscription is not null)
        {
            return;
        }

        var eventBus = ServiceLocator.TryGetService<CalreVioEventBus>();
        if (eventBus is null)
        {
            LogHelper.Quote.LogError("[ApplePush] 预警历史跳转订阅失败：CalreVioEventBus 未注册。");
            return;
        }

        _applePushCloudWarnHistorySubscription = eventBus.Subscribe<ApplePushCloudWarnHistoryRequestedEvent>(
            _ => OnApplePushCloudWarnHistoryRequested());
    }

    /// <summary>
    /// The history open is posted to the UI thread instead of running inside the bus callback.
    /// </summary>
    private void OnApplePushCloudWarnHistoryRequested()
    {
        Dispatcher.UIThread.Post(TryOpenPendingApplePushCloudWarnHistory);
    }

    /// <summary>
    /// Consumes a pending history request only while the main window is visible. A request left in
    /// the store is picked up by the call EnterSessionAsync makes after Show.
    /// </summary>
    private void TryOpenPendingApplePushCloudWarnHistory()
    {
        if (_mainWindow is null || !_mainWindow.IsVisible)
        {
            return;
        }

        var store = ServiceLocator.TryGetService<IApplePushActivationStore>();
        if (store is null)
        {
            LogHelper.Quote.LogError("[ApplePush] 无法打开预警历史：IApplePushActivationStore 未注册。");
            return;
        }

        // Taking the request removes it from the store, so one request opens at most one window.
        if (!store.TryTakeCloudWarnHistoryRequest(out var notification) || notification is null)
        {
            return;
        }

        WindowActivationHelper.BringToFront(_mainWindow);
        LogHelper.Quote.LogInfo(
            $"[ApplePush] 消费预警历史跳转：market={notification.MarketId}, code={notification.Code}, " +
            $"alertType={notification.TriggerType}");
        OpenCloudWarnTriggeredResult(notification);
    }

    /// <summary>
    /// Subscribes once per flag. DisposeCloudWarnRuntimeSubscription detaches from the service
    /// stored in _cloudWarnService.
    /// </summary>
    private void EnsureCloudWarnRuntimeSubscription(ICloudWarnService cloudWarnService)
    {
        if (_isCloudWarnRuntimeSubscribed)
        {
            return;
        }

        cloudWarnService.CloudWarnTriggered += OnCloudWarnTriggeredForWeb;
        cloudWarnService.CloudWarnDataAltered += OnCloudWarnDataAlteredForWeb;
        cloudWarnService.LocalDrawingPriceWarnsChanged += OnCloudWarnDrawingPriceWarnsChangedForWeb;
        _indicatorCustomPushSubscription = GalvaRiaEventBus.Shared.Subscribe<IndicatorCustomPushedEvent>(
            eventData => OnIndicatorCustomPushForWeb(eventData.Data));
        _isCloudWarnRuntimeSubscribed = true;
    }

    /// <summary>
    /// Does nothing unless a subscription is recorded and a service is stored. Otherwise it removes
    /// all three handlers and the indicator bus token, then clears the state.
    /// </summary>
    private void DisposeCloudWarnRuntimeSubscription()
    {
        if (!_isCloudWarnRuntimeSubscribed || _cloudWarnService is null)
        {
            return;
        }

        _cloudWarnService.CloudWarnTriggered -= OnCloudWarnTriggeredForWeb;
        _cloudWarnService.CloudWarnDataAltered -= OnCloudWarnDataAlteredForWeb;
        _cloudWarnService.LocalDrawingPriceWarnsChanged -= OnCloudWarnDrawingPriceWarnsChangedForWeb;
        _indicatorCustomPushSubscription?.Dispose();
        _indicatorCustomPushSubscription = null;
        _isCloudWarnRuntimeSubscribed = false;
        _cloudWarnService = null;
    }

    /// <summary>
    /// Sends a trigger to a reusable cloud-warn web window as a triggerMessage script, using the
    /// protocol form of the trigger type. The returned flag is only logged. Errors are logged
    /// because this runs inside the service's event.
    /// </summary>
    private void OnCloudWarnTriggeredForWeb(CloudWarnTriggerNotification notification)
    {
        try
        {
            var triggerTypeProtocol = CloudWarnTriggerTypeProtocol.ToProtocolValue(notification.TriggerType);
            var script = GalvaRiaCloudWarnRuntimeProtocol.BuildTriggerMessageScript(triggerTypeProtocol);
            var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                "CloudWarn",
                script,
                "triggerMessage",
                new { triggerType = triggerTypeProtocol });
            LogHelper.Quote.LogDebug($"[CloudWarn] H5 triggerMessage dispatched={dispatched}, type={triggerTypeProtocol}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] H5 triggerMessage dispatch failed: error={ex}");
        }
    }

    /// <summary>
    /// Tells a reusable cloud-warn window that warning data changed. The alterMessage script
    /// carries no payload.
    /// </summary>
    private void OnCloudWarnDataAlteredForWeb()
    {
        try
        {
            var script = GalvaRiaCloudWarnRuntimeProtocol.BuildAlterMessageScript();
            var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                "CloudWarn",
                script,
                "alterMessage",
                null);
            LogHelper.Quote.LogDebug($"[CloudWarn] H5 alterMessage dispatched={dispatched}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] H5 alterMessage dispatch failed: error={ex}");
        }
    }

    /// <summary>
    /// Tells a reusable cloud-warn window to refresh its draw-line warnings. The security's string
    /// form is sent as the code.
    /// </summary>
    private void OnCloudWarnDrawingPriceWarnsChangedForWeb(Security security)
    {
        try
        {
            var script = GalvaRiaCloudWarnRuntimeProtocol.BuildUpdateDrawLineWarningScript();
            var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                "CloudWarn",
                script,
                "updateDrawLineWarning",
                new { code = $"{security}" });
            LogHelper.Quote.LogDebug($"[CloudWarn] H5 updateDrawLineWarning dispatched={dispatched}, security={security}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] H5 updateDrawLineWarning dispatch failed: security={security}, error={ex}");
        }
    }

    /// <summary>
    /// The pushed data is not read: every custom indicator push just sends the close-dialog script.
    /// </summary>
    private void OnIndicatorCustomPushForWeb(string? data)
    {
        try
        {
            var script = GalvaRiaCloudWarnRuntimeProtocol.BuildCloseAlertDialogScript();
            var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                "CloudWarn",
                script,
                "closeAlertDialog",
                null);
            LogHelper.Quote.LogDebug($"[CloudWarn] H5 closeAlertDialog dispatched={dispatched}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] H5 closeAlertDialog dispatch failed: error={ex}");
        }
    }

    /// <summary>
    /// Tells a reusable cloud-warn window which security is now selected. Bad securities are
    /// ignored. The display name falls back to the contract code when the code database has none.
    /// </summary>
    private void OnMainPageSecuritySelectionChanged(Security security)
    {
        try
        {
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            var contractCode = $"{security.Code}";
            var marketName = CodeDBManager.GetSecurityName(contractCode, security.Market);
            if (string.IsNullOrWhiteSpace(marketName))
            {
                marketName = contractCode;
            }

            // marketId is the old-or-new market id used by the web page, while marketCode is the
            // market's own string form. Both are sent.
            var marketId = MarketEx.GetOldIdOrNewMarket(security.Market);
            var marketCode = $"{security.Market}";

            var script = GalvaRiaCloudWarnRuntimeProtocol.BuildSwitchContractScript(
                contractCode,
                marketId,
                marketName,
                marketCode);
            var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                "CloudWarn",
                script,
                "switchContract",
                new
                {
                    code = contractCode,
                    marketId,
                    marketName,
                    marketCode
                });
            LogHelper.Quote.LogDebug(
                $"[CloudWarn] H5 switchContract dispatched={dispatched}, code={contractCode}, marketId={marketId}, marketCode={marketCode}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] H5 switchContract dispatch failed: security={security}, error={ex}");
        }
    }

    /// <summary>
    /// Brings the shell forward and asks it to open AI analysis for the notification. A missing
    /// OpenCloudWarnAnalysisAsync counts as a refusal. Exceptions return false and log only the
    /// exception type.
    /// </summary>
    private async Task<bool> OpenCloudWarnAnalysis(CloudWarnTriggerNotification notification)
    {
        try
        {
            if (_mainWindow is not AiShellWindow shellWindow)
            {
                return false;
            }

            WindowActivationHelper.BringToFront(shellWindow);
            var requested = shellWindow.OpenCloudWarnAnalysisAsync is { } openAsync
                && await openAsync(notification);
            // After the await, the shell may have been replaced or hidden. In that case the method
            // returns false and shows no prompt.
            if (!ReferenceEquals(shellWindow, _mainWindow) || !shellWindow.IsVisible)
            {
                return false;
            }

            // A refused request shows a warning anchored to the shell, then the method still
            // returns false.
            if (!requested)
            {
                GalvaRiaGlobalPromptService.ShowWarning(
                    "预警分析暂未打开",
                    "AI 服务尚未就绪，请稍后重试；触发记录仍可在系统预警中查看。",
                    anchorWindow: shellWindow);
            }

            return requested;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[CloudWarn] Open AI analysis failed: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Opens the cloud-warn history route for a push-history notification. It needs the main
    /// window, the service, a valid security built from the notification and a supported web
    /// market. An unsupported market shows a warning instead.
    /// </summary>
    private void OpenCloudWarnTriggeredResult(CloudWarnTriggerNotification notification)
    {
        if (_mainWindow is null)
        {
            return;
        }

        var cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
        if (cloudWarnService is null)
        {
            LogHelper.Quote.LogError(
                $"[CloudWarn] Open trigger result failed: service not registered, warnId={notification.WarnId}");
            return;
        }

        if (!TryCreateCloudWarnTriggerSecurity(notification, out var security))
        {
            LogHelper.Quote.LogWarn(
                $"[CloudWarn] Open trigger result skipped: missing security, warnId={notification.WarnId}, market={notification.MarketId}, code={notification.Code}");
            return;
        }

        if (!TryGetCloudWarnWebMarketId(security, out var webMarketId))
        {
            LogHelper.Quote.LogWarn(
                $"[CloudWarn] Open trigger result skipped: unsupported H5 market, warnId={notification.WarnId}, security={security}, marketCode={security.Market}");
            GalvaRiaGlobalPromptService.ShowWarning(
                "当前合约暂不支持云端预警",
                $"网页预警暂不支持市场 {security.Market}",
                anchorWindow: _mainWindow);
            return;
        }

        WindowActivationHelper.BringToFront(_mainWindow);
        var routePath = "history";
        // The notification's code is preferred as the display name, and the security code is used
        // when it is blank.
        var displayName = string.IsNullOrWhiteSpace(notification.Code) ? $"{security.Code}" : notification.Code;
        var url = cloudWarnService.BuildManageUrl(security, displayName, false, ResolveCloudWarnThemeMode());
        // The state refresh starts without being awaited and runs alongside the opening of the
        // window.
        _ = cloudWarnService.RefreshSecurityStateAsync(security);
        // No trigger type is passed, so the history script gets no trigger message. The same
        // script fills both script positions of the options.
        var navigationScript = ResolveCloudWarnNavigationScript(
            security,
            displayName,
            webMarketId,
            false,
            routePath,
            null);
        LogHelper.Quote.LogInfo(
            $"[CloudWarn] Open trigger result: warnId={notification.WarnId}, security={security}, webMarketId={webMarketId}, marketCode={security.Market}, route={routePath}");
        GalvaRiaBrowserService.Open(
            _mainWindow,
            new GalvaRiaBrowserOptions(
                url,
                "云端预警",
                "CloudWarn",
                "CloudWarn",
                CloudWarnWindowWidth,
                CloudWarnWindowHeight,
                CloudWarnWindowWidth,
                CloudWarnWindowHeight,
                ResolveBrowserSurfaceStyle(),
                default(GalvaRiaDiscoverySkinMode),
                GalvaRiaWebBridgeMode.CloudWarn,
                true,
                false,
                null,
                null,
                false,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                null,
                GalvaRiaBrowserWindowChromeStyle.Dialog,
                "CloudWarn",
                navigationScript,
                navigationScript,
                null,
                null,
                null,
                null));
    }

    /// <summary>
    /// Trims the market id and the code. If either is blank, or the built security is bad, it
    /// returns false; the blank case also sets BadSecurity.
    /// </summary>
    private static bool TryCreateCloudWarnTriggerSecurity(
        CloudWarnTriggerNotification notification,
        out Security security)
    {
        if (!string.IsNullOrWhiteSpace(notification.MarketId) &&
            !string.IsNullOrWhiteSpace(notification.Code))
        {
            security = new Security(notification.MarketId.Trim(), notification.Code.Trim());
            return !Security.IsNullOrBad(security);
        }

        security = Security.BadSecurity;
        return false;
    }

    /// <summary>
    /// Only these five codes are limited to inner users. Every other code in
    /// InterceptTitleSearchDebugCode is open to all users.
    /// </summary>
    private static bool RequiresInnerUserForDebugCode(string searchText)
    {
        return string.Equals(searchText, PassportDebugCode, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(searchText, HttpReplaceDebugCode, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(searchText, MarketSessionSimDebugCode, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(searchText, QuotePacketCaptureDebugCode, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(searchText, TradePacketCaptureDebugCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Subscribes the quote reconnect tip once. When the service is missing nothing is attached,
    /// and the next call tries again.
    /// </summary>
    private void EnsureReconnectTipSubscription()
    {
        if (_isReconnectTipSubscribed)
        {
            return;
        }

        // The ??= keeps any reference already stored by the activation or kick paths.
        _quoteReconnectNotificationService ??=
            ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();

        if (_quoteReconnectNotificationService is null)
        {
            LogHelper.Quote.LogError("EnsureReconnectTipSubscription: IQuoteReconnectNotificationService 未注册");
            return;
        }

        _quoteReconnectNotificationService.ReconnectTipRequested += OnQuoteReconnectTipRequested;
        _isReconnectTipSubscribed = true;
    }

    /// <summary>
    /// Subscribes to the main window's activation events once. OnMainWindowClosed removes them and
    /// clears the pending deactivation time.
    /// </summary>
    private void EnsureMainWindowActivationSubscription()
    {
        if (_isMainWindowActivationSubscribed || _mainWindow is null)
        {
            return;
        }

        _mainWindow.Activated += OnMainWindowActivated;
        _mainWindow.Deactivated += OnMainWindowDeactivated;
        _isMainWindowActivationSubscribed = true;
    }

    /// <summary>
    /// Records when focus left. The matching activation consumes this time.
    /// </summary>
    private void OnMainWindowDeactivated(object? sender, EventArgs e)
    {
        try
        {
            _mainWindowDeactivatedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"{nameof(AiProductBootstrapper)}.{nameof(OnMainWindowDeactivated)} failed: {ex}");
        }
    }

    /// <summary>
    /// Logs and asks the quote reconnect service to check recovery when the window comes back after
    /// at least MainWindowForegroundResumeThreshold. An activation without a recorded deactivation
    /// does nothing. For example, 31 minutes inactive triggers the call, while 29 minutes only
    /// clears the timestamp.
    /// </summary>
    private void OnMainWindowActivated(object? sender, EventArgs e)
    {
        try
        {
            if (_mainWindowDeactivatedUtc is not { } deactivatedUtc)
            {
                return;
            }

            _mainWindowDeactivatedUtc = null;
            var activatedUtc = DateTime.UtcNow;
            var inactiveDuration = activatedUtc - deactivatedUtc;
            // Short gaps end here, after the timestamp has already been cleared.
            if (inactiveDuration < MainWindowForegroundResumeThreshold)
            {
                return;
            }

            _quoteReconnectNotificationService ??=
                ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
            if (_quoteReconnectNotificationService is null)
            {
                LogHelper.Quote.LogError(
                    $"{nameof(AiProductBootstrapper)}.{nameof(OnMainWindowActivated)}: IQuoteReconnectNotificationService 未注册, inactiveMs={(long)inactiveDuration.TotalMilliseconds}, thresholdMs={(long)MainWindowForegroundResumeThreshold.TotalMilliseconds}");
                return;
            }

            var foregroundResumeNotified =
                _quoteReconnectNotificationService.TryNotifyForegroundResumeRecovered(inactiveDuration);
            LogHelper.Quote.LogInfo(
                $"{nameof(AiProductBootstrapper)}.{nameof(OnMainWindowActivated)}: inactiveMs={(long)inactiveDuration.TotalMilliseconds}, thresholdMs={(long)MainWindowForegroundResumeThreshold.TotalMilliseconds}, deactivatedUtc={deactivatedUtc:O}, activatedUtc={activatedUtc:O}, foregroundResumeNotified={foregroundResumeNotified}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"{nameof(AiProductBootstrapper)}.{nameof(OnMainWindowActivated)} failed: {ex}");
        }
    }

    /// <summary>
    /// Subscribes to trade connection changes once. If the service is missing, the next call tries
    /// again.
    /// </summary>
    private void EnsureTradeReconnectSubscription()
    {
        if (_isTradeReconnectSubscribed)
        {
            return;
        }

        // Unlike the quote service, this field is overwritten on every attempt, so a missing
        // service leaves it null.
        _tradeReconnectNotificationService = ServiceLocator.TryGetService<ITradeReconnectNotificationService>();
        if (_tradeReconnectNotificationService is null)
        {
            LogHelper.Trade.LogError("EnsureTradeReconnectSubscription: ITradeReconnectNotificationService 未注册");
            return;
        }

        _tradeReconnectNotificationService.TradeConnectionStateChanged += OnTradeConnectionStateChanged;
        _isTradeReconnectSubscribed = true;
    }

    /// <summary>
    /// Subscribes to kick messages once. The service reference is kept for HandleKickUsersAsync.
    /// </summary>
    private void EnsureKickUserSubscription()
    {
        if (_isKickUserSubscribed)
        {
            return;
        }

        _quoteKickUserNotificationService ??=
            ServiceLocator.TryGetService<IQuoteKickUserNotificationService>();

        if (_quoteKickUserNotificationService is null)
        {
            LogHelper.Quote.LogError("EnsureKickUserSubscription: IQuoteKickUserNotificationService 未注册");
            return;
        }

        _quoteKickUserNotificationService.KickUsers += OnKickUsersReceived;
        _isKickUserSubscribed = true;
    }

    /// <summary>
    /// Needs ITrade and its caller manager. If either is missing, the post-login flow is not
    /// attached and the next EnterSessionAsync tries again.
    /// </summary>
    private void EnsurePostTradeLoginFlowSubscription()
    {
        if (_isPostTradeLoginFlowSubscribed)
        {
            return;
        }

        var callerManager = ServiceLocator.TryGetService<ITrade>()?.TradeCallerManagerService;
        if (callerManager is null)
        {
            LogHelper.Trade.LogError("EnsurePostTradeLoginFlowSubscription: ITrade/TradeCallerManager 未就绪，post-login 流程未挂载");
            return;
        }

        callerManager.CurrentAccountChanged += OnCurrentAccountChangedRunPostLoginFlow;
        _isPostTradeLoginFlowSubscribed = true;
    }

    /// <summary>
    /// Declared async void because it is an event handler, so every exception must be caught here.
    /// The event's account is only checked for null; the flow runs for the caller manager's current
    /// account. If the user rejects the blocking confirmation, the current trade account is logged
    /// out.
    /// </summary>
    private async void OnCurrentAccountChangedRunPostLoginFlow(BrokerAccount? account)
    {
        try
        {
            if (account == null)
            {
                return;
            }

            var tradeService = ServiceLocator.TryGetService<ITrade>();
            var callerManager = tradeService?.TradeCallerManagerService;
            var currentAccount = callerManager?.CurrentAccount;
            var tradeHelper = tradeService?.TradeHelperService;
            // The flow needs both a current account and the trade helper, and stops silently
            // without either.
            if (currentAccount == null || tradeHelper == null)
            {
                return;
            }

            var userId = CurrentUser.UserId ?? string.Empty;
            await TradePostLoginFlow.RunAsync(
                currentAccount,
                tradeHelper,
                userId,
                () => _mainWindow,
                () =>
                {
                    LogHelper.Trade.LogInfo("PostLoginFlow: 用户未完成强阻断确认，准备退出当前交易账户。");
                    try
                    {
                        ExitCurrentTradeAccountAfterSettlementRejected();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Trade.LogError($"PostLoginFlow.onBlockingDialogRejected -> ExitCurrentTradeAccountAfterSettlementRejected exception: {ex}");
                    }
                });
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"OnCurrentAccountChangedRunPostLoginFlow exception: {ex}");
        }
    }

    /// <summary>
    /// 交易平台登录后的查结算强阻断页，用户选择不同意时由 host 退出当前交易账户，
    /// 避免账户停在已登录但不可用的状态。
    /// </summary>
    private void ExitCurrentTradeAccountAfterSettlementRejected()
    {
        var callerManager = ServiceLocator.TryGetService<ITrade>()?.TradeCallerManagerService;
        var currentAccount = callerManager?.CurrentAccount;
        if (callerManager == null || currentAccount == null)
        {
            LogHelper.Trade.LogWarn("ExitCurrentTradeAccountAfterSettlementRejected: 当前交易账户为空，忽略退出请求。");
            return;
        }

        // The fallback account is chosen before logout from the accounts other than the current
        // one, so it can become current once the logout succeeds.
        var allAccounts = callerManager.GetAccounts();
        var fallback = allAccounts?.FirstOrDefault(item => item != null && item != currentAccount);

        // A failed logout returns before any account switch, leaving the current account as it
        // was.
        if (!callerManager.Logout(currentAccount, false))
        {
            LogHelper.Trade.LogWarn($"ExitCurrentTradeAccountAfterSettlementRejected: 移除当前交易账户失败，account={currentAccount}");
            return;
        }

        if (fallback != null)
        {
            callerManager.SetCurrentAccount(fallback, true);
            LogHelper.Trade.LogInfo($"ExitCurrentTradeAccountAfterSettlementRejected: 已退出当前交易账户并切换到新的当前账户，from={currentAccount}, to={fallback}");
        }
        else
        {
            LogHelper.Trade.LogInfo($"ExitCurrentTradeAccountAfterSettlementRejected: 已退出当前交易账户，当前无其它已登录交易账户。account={currentAccount}");
        }
    }

    /// <summary>
    /// Logs the raw kick, then handles it without awaiting, because HandleKickUsersAsync catches
    /// its own errors.
    /// </summary>
    private void OnKickUsersReceived(string kickInfo, string sessionTag)
    {
        LogHelper.Quote.LogInfo($"AiProductBootstrapper.OnKickUsersReceived: kickInfo={kickInfo}, sessionTag={sessionTag}");
        _ = HandleKickUsersAsync(kickInfo, sessionTag);
    }

    /// <summary>
    /// Handles a kick that signals a rights downgrade. It stops auto-reconnect, builds the
    /// downgrade details, stores them, waits RightDownDialogDelayMs and restarts only after the
    /// user confirms the dialog. Missing details or no confirmation end the run without a restart.
    /// </summary>
    private async Task HandleKickUsersAsync(string kickInfo, string sessionTag)
    {
        if (!TryParseKickInfo(kickInfo, out var action, out var errorMessage))
        {
            return;
        }

        if (!string.Equals(action, RightDownKickAction, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(errorMessage, RightDownKickErrorMessage, StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}: 忽略非降权 Kick 消息。action={action}, errorMessage={errorMessage}, kickInfo={kickInfo}");
            return;
        }

        // Only one downgrade run passes the gate at a time. The finally below releases the gate on
        // every exit, including early returns.
        if (Interlocked.CompareExchange(ref _rightDownDialogGate, 1, 0) != 0)
        {
            LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}: 降权弹窗已在处理中，忽略重复 Kick 消息。");
            return;
        }

        try
        {
            _quoteKickUserNotificationService ??=
                ServiceLocator.TryGetService<IQuoteKickUserNotificationService>();
            if (_quoteKickUserNotificationService is not null)
            {
                // Auto-reconnect is stopped before the first await, so it stays off while the
                // details are built and the dialog is pending.
                _quoteKickUserNotificationService.IsStopAutoConnected = true;
                LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(HandleKickUsersAsync)}: 已设置 IsStopAutoConnected=true，阻止后续自动重连。");
            }

            var rightDownInfo = await BuildRightDownInfoAsync(sessionTag);

            // A kick whose tags match no known downgrade ends here, with reconnect already
            // stopped.
            if (rightDownInfo is null || rightDownInfo.RightDownInfo.Count == 0)
            {
                LogHelper.Quote.LogError($"{nameof(AiProductBootstrapper)}: 降权 Kick 已识别，但未能构造降权明细。tag={sessionTag}");
                return;
            }

            RightDownManager.Instance.ReduceLevelToWrite = rightDownInfo;
            LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(HandleKickUsersAsync)}: 收到 Level 2 降权通知。user={rightDownInfo.Account}, rights={string.Join(',', rightDownInfo.RightDownInfo)}, messages={string.Join(" | ", rightDownInfo.RightDownMessage.Select(item => item.Key + "->" + item.Value))}");
            // The delay runs after the details are stored and before the dialog is shown.
            await Task.Delay(RightDownDialogDelayMs);
            LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(HandleKickUsersAsync)}: 延时结束，准备展示降权弹窗。");

            if (!await ShowRightDownDialogAsync(rightDownInfo))
            {
                LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}: 降权弹窗未确认，已放弃本轮重启。");
                return;
            }

            LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(HandleKickUsersAsync)}: 用户已确认降权弹窗，准备落盘并重启。");
            // The downgrade is saved to disk before the restart begins.
            RightDownManager.Instance.SaveReduceLevel();
            await RestartApplicationOnUiThreadAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"{nameof(AiProductBootstrapper)}.{nameof(HandleKickUsersAsync)}: 处理降权 Kick 失败: {ex}");
        }
        finally
        {
            Interlocked.Exchange(ref _rightDownDialogGate, 0);
        }
    }

    /// <summary>
    /// Builds downgrade details for the authenticated user from comma-separated session tags.
    /// Returns null when there is no authentication service or no user name. For example, "16, 32"
    /// gives only HS_L2, and "64,128" adds the codes from the FutureRightDown operation config.
    /// </summary>
    private static async Task<RightDown?> BuildRightDownInfoAsync(string sessionTag)
    {
        var authCenter = ServiceLocator.TryGetService<IAuthenticationService>();
        if (authCenter is null)
        {
            LogHelper.Quote.LogError($"{nameof(BuildRightDownInfoAsync)}: IAuthenticationService 未注册");
            return null;
        }

        if (string.IsNullOrWhiteSpace(authCenter.UserName))
        {
            LogHelper.Quote.LogError($"{nameof(BuildRightDownInfoAsync)}: 当前用户为空，无法构造降权信息");
            return null;
        }

        // Tags are trimmed and empty entries dropped, so "16,,32 " parses the same as "16,32".
        var sessionTags = string.IsNullOrWhiteSpace(sessionTag)
            ? Array.Empty<string>()
            : sessionTag.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Each downgrade kind needs both of its tags. A single matching tag adds nothing.
        var isHsRightDown = sessionTags.Contains("16") && sessionTags.Contains("32");
        var isFutureRightDown = sessionTags.Contains("64") && sessionTags.Contains("128");
        LogHelper.Quote.LogInfo($"{nameof(BuildRightDownInfoAsync)}: user={authCenter.UserName}, sessionTag={sessionTag}, parsedTags={string.Join(',', sessionTags)}, isHsRightDown={isHsRightDown}, isFutureRightDown={isFutureRightDown}");

        var rightDownInfo = new RightDown
        {
            Account = authCenter.UserName
        };

        if (isHsRightDown)
        {
            rightDownInfo.RightDownInfo.Add("HS_L2");
            rightDownInfo.RightDownMessage["沪深Level-2"] = "沪深Level-1";
            LogHelper.Quote.LogInfo($"{nameof(BuildRightDownInfoAsync)}: 命中沪深 L2 降权。");
        }

        if (!isFutureRightDown)
        {
            if (rightDownInfo.RightDownInfo.Count == 0)
            {
                LogHelper.Quote.LogInfo($"{nameof(BuildRightDownInfoAsync)}: 当前 Kick tag 不匹配已知降权市场。tag={sessionTag}");
            }

            return rightDownInfo;
        }

        // The operation URLs are initialised before the two config reads below.
        await OperationManager.Getinstance().InitOperationUrl();
        var futureRightDownConfig = await OperationManager.Getinstance()
            .GetOperationConfig(FutureOperationType.FutureRightDown);
        // A missing, unavailable or empty config returns what has been built so far, which may be
        // empty. The caller then gives up.
        if (futureRightDownConfig is null || futureRightDownConfig.IsAvailable != 1 || string.IsNullOrWhiteSpace(futureRightDownConfig.Value))
        {
            LogHelper.Quote.LogError($"{nameof(BuildRightDownInfoAsync)}: FutureRightDown 配置缺失，无法确认期货降权市场。");
            return rightDownInfo;
        }

        // Duplicate codes are removed ignoring case, and the first spelling is kept.
        var rightDownCodes = futureRightDownConfig.Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        rightDownInfo.RightDownInfo.AddRange(rightDownCodes);
        LogHelper.Quote.LogInfo($"{nameof(BuildRightDownInfoAsync)}: FutureRightDown value={futureRightDownConfig.Value}, parsedCodes={string.Join(',', rightDownCodes)}");

        var rightDownMessageConfig = await OperationManager.Getinstance()
            .GetOperationConfig(FutureOperationType.FutureRightDownInfo);
        if (!string.IsNullOrWhiteSpace(rightDownMessageConfig?.Value))
        {
            LogHelper.Quote.LogInfo($"{nameof(BuildRightDownInfoAsync)}: FutureRightDownInfo rawValue={rightDownMessageConfig.Value}");
            // Each entry is kind,code,from,to. Entries with another part count, a non-integer kind
            // or code, or a permission the user lacks are skipped. A later entry with the same
            // from label overwrites an earlier one. For example, 1,2,A,B maps A to B only if the
            // user holds permission 1-2.
            foreach (var item in rightDownMessageConfig.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = item.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length != 4)
                {
                    continue;
                }

                if (!int.TryParse(parts[0], out var permissionKind) ||
                    !int.TryParse(parts[1], out var permissionCode))
                {
                    continue;
                }

                if (!authCenter.UserPermission.HasPermission(permissionKind, permissionCode))
                {
                    continue;
                }

                rightDownInfo.RightDownMessage[parts[2]] = parts[3];
                LogHelper.Quote.LogInfo($"{nameof(BuildRightDownInfoAsync)}: matchedPermission={permissionKind}-{permissionCode}, message={parts[2]}->{parts[3]}");
            }
        }

        // Generated labels are used only when no message exists at all. If HS_L2 already added its
        // message, the future codes get no generated labels.
        if (rightDownInfo.RightDownMessage.Count == 0)
        {
            foreach (var rightDownCode in rightDownCodes)
            {
                var level2Label = FormatRightDownLabel(rightDownCode, false);
                var level1Label = FormatRightDownLabel(rightDownCode, true);
                rightDownInfo.RightDownMessage[level2Label] = level1Label;
            }
        }

        LogHelper.Quote.LogInfo($"{nameof(BuildRightDownInfoAsync)}: finalRightDownList={string.Join(",", rightDownInfo.RightDownInfo)}, messageCount={rightDownInfo.RightDownMessage.Count}");

        return rightDownInfo;
    }

    /// <summary>
    /// Turns a code into a display label. HS_L2 has fixed labels. Otherwise a trailing _L2 is
    /// removed, underscores become spaces, and Level-1 or Level-2 is appended. For example,
    /// ABC_DEF_L2 gives ABC DEF Level-2, and a bare _L2 becomes empty, is replaced, and gives Level
    /// 2 Level-2.
    /// </summary>
    private static string FormatRightDownLabel(string rightDownCode, bool isLevel1)
    {
        if (string.Equals(rightDownCode, "HS_L2", StringComparison.OrdinalIgnoreCase))
        {
            return isLevel1 ? "沪深Level-1" : "沪深Level-2";
        }

        var displayName = rightDownCode ?? string.Empty;
        if (displayName.EndsWith("_L2", StringComparison.OrdinalIgnoreCase))
        {
            displayName = displayName[..^3];
        }

        displayName = displayName.Replace('_', ' ').Trim();
        if (string.IsNullOrEmpty(displayName))
        {
            displayName = "Level 2";
        }

        return displayName + " " + (isLevel1 ? "Level-1" : "Level-2");
    }

    /// <summary>
    /// Prefers the visible shell. Otherwise it uses whatever window the desktop lifetime calls
    /// main, which may be null.
    /// </summary>
    private Window? GetRightDownOwnerWindow()
    {
        if (_mainWindow is not null && _mainWindow.IsVisible)
        {
            return _mainWindow;
        }

        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    /// <summary>
    /// The dialog is started inside the UI-thread invoke but awaited outside it. The dispatcher
    /// call therefore ends once the dialog is up, and the wait for the user's answer happens
    /// outside that call.
    /// </summary>
    private async Task<bool> ShowRightDownDialogAsync(RightDown rightDownInfo)
    {
        Task<bool>? dialogTask = null;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(ShowRightDownDialogAsync)}: owner={GetRightDownOwnerWindow()?.GetType().Name ?? "null"}, rightDownList={string.Join(',', rightDownInfo.RightDownInfo)}");
            dialogTask = global::GalvaRia.Product.RightDownDialog.ShowAsync(GetRightDownOwnerWindow(), rightDownInfo);
        });

        var confirmed = await dialogTask!;
        LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(ShowRightDownDialogAsync)}: confirmed={confirmed}");
        return confirmed;
    }

    /// <summary>
    /// Runs RestartApplicationAsync through the UI dispatcher and waits for it to finish.
    /// </summary>
    private static async Task RestartApplicationOnUiThreadAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(RestartApplicationAsync);
    }

    /// <summary>
    /// Starts a new process, then shuts this one down. If the process path is missing,
    /// Process.Start returns null, the macOS open call fails or any other exception occurs, the
    /// current process keeps running and the error is logged.
    /// </summary>
    private static async Task RestartApplicationAsync()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                LogHelper.Quote.LogError("RestartApplication: Environment.ProcessPath 为空，无法重启客户端。");
                return;
            }

            var currentArgs = Environment.GetCommandLineArgs();
            var startInfo = CreateRestartStartInfo(processPath, currentArgs);

            LogHelper.Quote.LogInfo($"RestartApplication: fileName={startInfo.FileName}, processPath={processPath}, restartArgs={string.Join(' ', startInfo.ArgumentList)}, originalArgs={string.Join(' ', currentArgs.Skip(1))}, debuggerAttached={Debugger.IsAttached}");

            // Disposing the Process object only releases the handle; the relaunched process keeps
            // running.
            using var relaunchedProcess = Process.Start(startInfo);
            if (relaunchedProcess is null)
            {
                LogHelper.Quote.LogError("RestartApplication: Process.Start 返回 null，已取消关闭当前客户端。");
                return;
            }

            // For a bundle launch, the exit code of open shows whether the launch worked. A
            // non-zero code throws into the catch, and the shutdown is skipped.
            if (startInfo.FileName == "open")
            {
                await relaunchedProcess.WaitForExitAsync();
                if (relaunchedProcess.ExitCode != 0)
                {
                    throw new InvalidOperationException($"macOS bundle restart failed: {relaunchedProcess.ExitCode}");
                }
            }

            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
            {
                LogHelper.Quote.LogInfo("RestartApplication: 新进程已拉起，准备关闭当前桌面生命周期。");
                // On macOS TryShutdown is used, which lets the lifetime's shutdown request be
                // declined. Elsewhere Shutdown(0) is called.
                if (OperatingSystem.IsMacOS())
                {
                    desktopLifetime.TryShutdown(0);
                }
                else
                {
                    desktopLifetime.Shutdown(0);
                }
            }
            else
            {
                LogHelper.Quote.LogInfo("RestartApplication: 未获取到桌面生命周期，直接退出当前进程。");
                // Without a desktop lifetime the process exits directly with code 0.
                Environment.Exit(0);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"RestartApplication: 重启客户端失败: {ex}");
        }
    }

    /// <summary>
    /// Builds the relaunch command. Inside a bundle it becomes, for example, open -n --env
    /// GALVARIA_INSTANCE_ROOT=/r /x/App.app --args --foo. Elsewhere it is the executable itself with
    /// the same arguments. Argument 0 of GetCommandLineArgs is the program path and is never
    /// forwarded.
    /// </summary>
    private static ProcessStartInfo CreateRestartStartInfo(string processPath, string[] currentArgs)
    {
        var bundlePath = TryGetMacAppBundlePath(processPath);
        if (!string.IsNullOrEmpty(bundlePath))
        {
            var macStartInfo = new ProcessStartInfo
            {
                FileName = "open",
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
            };
            // A test launch id inherited from this process is removed, so the relaunched instance
            // does not receive it.
            macStartInfo.Environment.Remove("GALVARIA_TEST_LAUNCH_ID");
            // The -n option makes open start a new instance even though this one is still running.
            macStartInfo.ArgumentList.Add("-n");
            // A non-null instance root is forwarded with --env, so the new instance gets the same
            // value in its environment.
            var instanceRoot = InstancePaths.Root;
            if (instanceRoot is not null)
            {
                macStartInfo.ArgumentList.Add("--env");
                macStartInfo.ArgumentList.Add("GALVARIA_INSTANCE_ROOT=" + instanceRoot);
            }
            // When the test-package marker file exists in the bundle's Resources folder, the new
            // instance receives the restart handoff variable.
            if (File.Exists(Path.Combine(
                    AppContext.BaseDirectory,
                    "..",
                    "Resources",
                    "galvaria-ai-test-package")))
            {
                macStartInfo.ArgumentList.Add("--env");
                macStartInfo.ArgumentList.Add("GALVARIA_TEST_RESTART_HANDOFF=1");
            }
            // The bundle path follows the open options. Then --args passes every original argument
            // except argument 0 to the app.
            macStartInfo.ArgumentList.Add(bundlePath);
            if (currentArgs.Length > 1)
            {
                macStartInfo.ArgumentList.Add("--args");
                for (var index = 1; index < currentArgs.Length; index++)
                {
                    macStartInfo.ArgumentList.Add(currentArgs[index]);
                }
            }
            LogHelper.Quote.LogInfo($"RestartApplication: 使用 macOS app bundle 重启。bundle={bundlePath}");
            return macStartInfo;
        }

        // Outside a bundle the executable is started directly through shell execute.
        var startInfo = new ProcessStartInfo
        {
            FileName = processPath,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = true,
        };
        for (var index = 1; index < currentArgs.Length; index++)
        {
            startInfo.ArgumentList.Add(currentArgs[index]);
        }
        return startInfo;
    }

    /// <summary>
    /// Cuts the process path after the first .app, ignoring case, and keeps it only if that
    /// directory exists. For example, /Applications/X.app/Contents/MacOS/X gives
    /// /Applications/X.app. A first match inside a name such as Y.apps gives Y.app, which is used
    /// only if such a directory exists.
    /// </summary>
    private static string TryGetMacAppBundlePath(string processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return string.Empty;
        }

        var appIndex = processPath.IndexOf(".app", StringComparison.OrdinalIgnoreCase);
        if (appIndex < 0)
        {
            return string.Empty;
        }

        var bundlePath = processPath[..(appIndex + ".app".Length)];
        return Directory.Exists(bundlePath) ? bundlePath : string.Empty;
    }

    /// <summary>
    /// Parses an ampersand-separated string of URL-encoded key=value pairs into a case-insensitive
    /// map and reads ACTION and ERRORMSG. Pairs with no name are skipped, and a repeated key keeps
    /// its last value. Returns true only when ACTION is non-empty. For example,
    /// action=KICK&amp;errormsg=x yields both values, while errormsg=x alone returns false.
    /// </summary>
    private static bool TryParseKickInfo(string kickInfo, out string action, out string errorMessage)
    {
        action = string.Empty;
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(kickInfo))
        {
            return false;
        }

        var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in kickInfo.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            // Keys and values are decoded separately, so an encoded equals sign inside a value
            // does not split the pair.
            var key = WebUtility.UrlDecode(pair[..separatorIndex]) ?? string.Empty;
            var value = WebUtility.UrlDecode(pair[(separatorIndex + 1)..]) ?? string.Empty;
            payload[key] = value;
        }

        action = payload.TryGetValue("ACTION", out var actionValue) ? actionValue : string.Empty;
        errorMessage = payload.TryGetValue("ERRORMSG", out var errorValue) ? errorValue : string.Empty;
        LogHelper.Quote.LogInfo($"{nameof(AiProductBootstrapper)}.{nameof(TryParseKickInfo)}: action={action}, errorMessage={errorMessage}, raw={kickInfo}");
        return !string.IsNullOrEmpty(action);
    }

    /// <summary>
    /// Moves the tip to the UI thread at background priority and logs exceptions so they do not
    /// escape the dispatcher.
    /// </summary>
    private void OnQuoteReconnectTipRequested(bool isOnlyHideWindow)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                HandleQuoteReconnectTipRequested(isOnlyHideWindow);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[{nameof(AiProductBootstrapper)}] {nameof(HandleQuoteReconnectTipRequested)} failed: {ex}");
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Moves trade state changes to the UI thread at background priority and logs exceptions so
    /// they do not escape the dispatcher.
    /// </summary>
    private void OnTradeConnectionStateChanged(bool isAllConnected)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                HandleTradeConnectionStateChanged(isAllConnected);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[{nameof(AiProductBootstrapper)}] {nameof(HandleTradeConnectionStateChanged)} failed: {ex}");
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Updates the shared reconnect toast with quote, stock-quote and trade state, then shows it as
    /// recovered or as disconnected. A minimized main window skips everything, including the state
    /// update.
    /// </summary>
    private void HandleTradeConnectionStateChanged(bool isAllConnected)
    {
        if (_mainWindow is null)
        {
            return;
        }

        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            return;
        }

        // Quote flags are null when the quote service was never resolved. The recovery test below
        // treats null as connected.
        var quoteConnected = _quoteReconnectNotificationService?.IsQuoteConnected;
        var stockQuoteConnected = _quoteReconnectNotificationService?.IsStockQuoteConnected;
        var testAllConnected = ResolveTradeReconnectToastState(isAllConnected);
        var disconnectedAccountLabels = _tradeReconnectNotificationService?.DisconnectedAccountLabels;
        ReConnectWindow reconnectWindow = EnsureReconnectWindow();
        reconnectWindow.UpdateConnectionState(
            quoteConnected,
            testAllConnected,
            disconnectedAccountLabels,
            stockQuoteConnected);

        // Recovery needs every trade account connected and neither quote flag false. For example,
        // trade true with quote null shows the recovered toast, while trade true with quote false
        // shows the disconnected one.
        if (isAllConnected &&
            quoteConnected != false &&
            stockQuoteConnected != false)
        {
            LogHelper.Trade.LogInfo(
                $"[{nameof(AiProductBootstrapper)}] All trade accounts reconnected, showing recovery window.");
            var stateKey = $"trade-recovered:{stockQuoteConnected}:{quoteConnected}:{testAllConnected}";
            ScheduleReconnectToastShow(
                reconnectWindow,
                stateKey,
                $"TradeReconnected-{nameof(ReConnectWindow.ShowNetStateWindowAsync)}");
            return;
        }

        LogHelper.Trade.LogInfo(
            $"[{nameof(AiProductBootstrapper)}] Trade disconnected, allConnected={isAllConnected}, showing reconnect window.");
        var disconnectedStateKey = $"trade:{stockQuoteConnected}:{quoteConnected}:{testAllConnected}";
        ScheduleReconnectToastShow(
            reconnectWindow,
            disconnectedStateKey,
            $"TradeDisconnected-{nameof(ReConnectWindow.ShowNetStateWindowAsync)}");
    }

    /// <summary>
    /// Decides what a quote tip does, checking in this order: recovered hide-only request,
    /// suppressed but now connected, minimized window, still suppressed and disconnected, then the
    /// normal show. The first two checks run even when the window is minimized. A hide-only request
    /// while disconnected reaches the normal show path.
    /// </summary>
    private void HandleQuoteReconnectTipRequested(bool isOnlyHideWindow)
    {
        if (_mainWindow is null || _quoteReconnectNotificationService is null)
        {
            LogReconnectTipDecision("ignored-missing-context", isOnlyHideWindow, null);
            return;
        }

        var quoteConnected = _quoteReconnectNotificationService.IsQuoteConnected;
        var stockQuoteConnected = _quoteReconnectNotificationService.IsStockQuoteConnected;
        // allConnected needs both the quote and the stock-quote connection. The trade state is
        // only passed on to the toast.
        var allConnected = quoteConnected && stockQuoteConnected;
        var testAllConnected = _tradeReconnectNotificationService is null
            ? null
            : ResolveTradeReconnectToastState(_tradeReconnectNotificationService.IsAllTradeConnected);
        var disconnectedAccountLabels = _tradeReconnectNotificationService?.DisconnectedAccountLabels;
        var reconnectWindow = EnsureReconnectWindow();
        reconnectWindow.UpdateConnectionState(
            quoteConnected,
            testAllConnected,
            disconnectedAccountLabels,
            stockQuoteConnected);

        // A hide-only request with everything connected shows the recovery toast and lifts any
        // suppression.
        if (isOnlyHideWindow && allConnected)
        {
            _suppressReconnectTipUntilRecovered = false;
            LogReconnectTipDecision("schedule-recovery-show", isOnlyHideWindow, allConnected);
            var recoveredStateKey = $"quote-recovered:{stockQuoteConnected}:{quoteConnected}:{testAllConnected}";
            ScheduleReconnectToastShow(
                reconnectWindow,
                recoveredStateKey,
                $"QuoteReconnected-{nameof(ReConnectWindow.ShowNetStateWindowAsync)}");
            return;
        }

        // After a manual dismissal during an outage, recovery hides the toast instead of showing
        // it again.
        if (_suppressReconnectTipUntilRecovered && allConnected)
        {
            _suppressReconnectTipUntilRecovered = false;
            LogReconnectTipDecision("hide-manual-dismissed-recovered", isOnlyHideWindow, allConnected);
            RunReconnectWindowTask(
                reconnectWindow.OnlyHideNetStateWindowAsync(_mainWindow),
                nameof(ReConnectWindow.OnlyHideNetStateWindowAsync));
            return;
        }

        // A connected tip on the plain show path also lifts suppression.
        if (allConnected)
        {
            _suppressReconnectTipUntilRecovered = false;
        }

        // Disconnected or connected, no toast is shown over a minimized window.
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            LogReconnectTipDecision("ignored-main-window-minimized", isOnlyHideWindow, allConnected);
            return;
        }

        // The user dismissed the toast during this outage, so further disconnected tips stay
        // hidden until recovery.
        if (_suppressReconnectTipUntilRecovered && !allConnected)
        {
            LogReconnectTipDecision("ignored-suppressed-until-recovered", isOnlyHideWindow, allConnected);
            return;
        }

        LogReconnectTipDecision("schedule-show", isOnlyHideWindow, allConnected);
        var stateKey = $"quote:{stockQuoteConnected}:{quoteConnected}:{testAllConnected}";
        ScheduleReconnectToastShow(
            reconnectWindow,
            stateKey,
            nameof(ReConnectWindow.ShowNetStateWindowAsync));
    }

    /// <summary>
    /// Null when no trade account is logged in; otherwise the given flag.
    /// </summary>
    private static bool? ResolveTradeReconnectToastState(bool isAllConnected)
    {
        return HasLoggedInTradeAccount() ? isAllConnected : null;
    }

    /// <summary>
    /// True only when GetAccounts returns a non-empty list. A missing service or a null list gives
    /// false.
    /// </summary>
    private static bool HasLoggedInTradeAccount()
    {
        var callerManager = ServiceLocator.TryGetService<ITrade>()?.TradeCallerManagerService;
        return callerManager?.GetAccounts()?.Count > 0;
    }

    /// <summary>
    /// Skips a show only when the toast is visible, the key equals the last shown key exactly, and
    /// less than eight seconds have passed. For example, the same key 5 s later is coalesced, while
    /// after 9 s, or with the toast hidden, it shows again.
    /// </summary>
    private void ScheduleReconnectToastShow(
        ReConnectWindow reconnectWindow,
        string stateKey,
        string operation)
    {
        var nowUtc = DateTime.UtcNow;
        if (reconnectWindow.IsVisible &&
            string.Equals(_lastReconnectToastShowKey, stateKey, StringComparison.Ordinal) &&
            nowUtc - _lastReconnectToastShowUtc < ReconnectToastShowCoalesceWindow)
        {
            LogReconnectTipDecision(
                "coalesced-show",
                false,
                _quoteReconnectNotificationService?.IsQuoteConnected);
            return;
        }

        // Coalesced calls return before this point, so the eight seconds count from the last real
        // show, not the last request.
        _lastReconnectToastShowKey = stateKey;
        _lastReconnectToastShowUtc = nowUtc;
        RunReconnectWindowTask(
            reconnectWindow.ShowNetStateWindowAsync(_mainWindow),
            operation);
    }

    /// <summary>
    /// One toast window per instance, created on first use and disposed when the main window
    /// closes.
    /// </summary>
    private ReConnectWindow EnsureReconnectWindow()
    {
        if (_reconnectWindow is not null)
        {
            return _reconnectWindow;
        }

        _reconnectWindow = new ReConnectWindow();
        _reconnectWindow.ManuallyDismissed += OnReconnectWindowManuallyDismissed;
        return _reconnectWindow;
    }

    /// <summary>
    /// Suppression is set only when the quote connection is known to be down. A missing service, or
    /// a connected quote, clears it.
    /// </summary>
    private void OnReconnectWindowManuallyDismissed()
    {
        var isQuoteConnected = _quoteReconnectNotificationService?.IsQuoteConnected;
        _suppressReconnectTipUntilRecovered =
            isQuoteConnected == false;
        LogReconnectTipDecision(
            _suppressReconnectTipUntilRecovered ? "manual-dismissed-suppress-until-recovered" : "manual-dismissed-no-suppress",
            false,
            isQuoteConnected);
    }

    /// <summary>
    /// Console helper commands are posted to the UI thread, and null arguments are dropped.
    /// </summary>
    private void OnFutureHelperCommand(FutureHelperCommandArg arg)
    {
        if (arg is null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() => HandleFutureHelperCommand(arg));
    }

    /// <summary>
    /// Only the order and cloud-warn command types are handled. All other types are ignored.
    /// </summary>
    private void HandleFutureHelperCommand(FutureHelperCommandArg arg)
    {
        switch (arg.MessageType)
        {
            case CommandMessageType.ShowFutureOrder:
                HandleShowFutureOrder(arg);
                break;
            case CommandMessageType.ShowCloudWarnWindow:
                HandleShowCloudWarnWindow(arg);
                break;
        }
    }

    /// <summary>
    /// Opens the cloud-warn manage page from a console command. MessageArg holds the market id and
    /// code, then optionally a display name, an open-add-warn flag, a route and a trigger type.
    /// Fewer than two arguments, a bad security or a missing service open nothing.
    /// </summary>
    private void HandleShowCloudWarnWindow(FutureHelperCommandArg arg)
    {
        if (_mainWindow is null || arg.MessageArg is null || arg.MessageArg.Length < 2)
        {
            return;
        }

        var marketId = arg.MessageArg[0]?.ToString() ?? string.Empty;
        var code = arg.MessageArg[1]?.ToString() ?? string.Empty;
        var security = new Security(marketId, code);
        if (Security.IsNullOrBad(security))
        {
            return;
        }

        var cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
        if (cloudWarnService is null)
        {
            LogHelper.Quote.LogError($"[CloudWarn] Open window failed: service not registered, security={security}");
            return;
        }
        var displayName = arg.MessageArg.Length > 2 ? arg.MessageArg[2]?.ToString() : null;
        // The flag is set only when the boxed value is the bool true, so a string "true" leaves it
        // false.
        var openAddWarn = arg.MessageArg.Length > 3 && arg.MessageArg[3] is true;
        // A missing or null route argument falls back to manage.
        var routePath = arg.MessageArg.Length > 4 ? arg.MessageArg[4]?.ToString() ?? "manage" : "manage";
        var triggerType = arg.MessageArg.Length > 5 ? arg.MessageArg[5]?.ToString() : null;
        if (!TryGetCloudWarnWebMarketId(security, out var webMarketId))
        {
            LogHelper.Quote.LogWarn(
                $"[CloudWarn] Open window skipped: unsupported H5 market, security={security}, marketCode={security.Market}, openAddWarn={openAddWarn}, route={routePath}");
            GalvaRiaGlobalPromptService.ShowWarning(
                "当前合约暂不支持云端预警",
                $"网页预警暂不支持市场 {security.Market}",
                anchorWindow: _mainWindow);
            return;
        }

        displayName = string.IsNullOrWhiteSpace(displayName) ? $"{security.Code}" : displayName.Trim();
        var url = cloudWarnService.BuildManageUrl(security, displayName, openAddWarn, ResolveCloudWarnThemeMode());
        _ = cloudWarnService.RefreshSecurityStateAsync(security);
        var navigationScript = ResolveCloudWarnNavigationScript(
            security,
            displayName,
            webMarketId,
            openAddWarn,
            routePath,
            triggerType);
        LogHelper.Quote.LogInfo(
            $"[CloudWarn] Open window: security={security}, code={security.Code}, name={displayName}, webMarketId={webMarketId}, marketCode={security.Market}, openAddWarn={openAddWarn}, route={routePath}");
        GalvaRiaBrowserService.Open(
            _mainWindow,
            new GalvaRiaBrowserOptions(
                url,
                "云端预警",
                "CloudWarn",
                "CloudWarn",
                CloudWarnWindowWidth,
                CloudWarnWindowHeight,
                CloudWarnWindowWidth,
                CloudWarnWindowHeight,
                ResolveBrowserSurfaceStyle(),
                default(GalvaRiaDiscoverySkinMode),
                GalvaRiaWebBridgeMode.CloudWarn,
                true,
                false,
                null,
                null,
                false,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                null,
                GalvaRiaBrowserWindowChromeStyle.Dialog,
                "CloudWarn",
                navigationScript,
                navigationScript,
                null,
                null,
                null,
                null));
    }

    /// <summary>
    /// Builds the navigation script by joining parts with newlines: first the
    /// switch-contract-when-ready script, then the route change. Opening the add-warn dialog
    /// appends one more script and stops. A history route with a trigger type appends the trigger
    /// message. Other routes get only the first two parts.
    /// </summary>
    private static string ResolveCloudWarnNavigationScript(
        Security security,
        string displayName,
        string webMarketId,
        bool openAddWarn,
        string routePath,
        string? triggerType)
    {
        var scriptParts = new List<string>
        {
            GalvaRiaCloudWarnRuntimeProtocol.BuildSwitchContractWhenReadyScript(
                $"{security.Code}",
                webMarketId,
                displayName,
                $"{security.Market}"),
            GalvaRiaCloudWarnRuntimeProtocol.BuildChangePageRouterScript(routePath)
        };

        // With the add-warn dialog requested, the trigger message is never added, even on the
        // history route.
        if (openAddWarn)
        {
            scriptParts.Add(GalvaRiaCloudWarnRuntimeProtocol.BuildOpenAddWarnScript());
            return string.Join(Environment.NewLine, scriptParts);
        }

        // A non-history route never receives a trigger message, so triggerType is ignored there.
        if (!GalvaRiaCloudWarnRuntimeProtocol.IsHistoryRoute(routePath))
        {
            return string.Join(Environment.NewLine, scriptParts);
        }

        if (!string.IsNullOrWhiteSpace(triggerType))
        {
            scriptParts.Add(GalvaRiaCloudWarnRuntimeProtocol.BuildTriggerMessageScript(triggerType));
        }

        return string.Join(Environment.NewLine, scriptParts);
    }

    /// <summary>
    /// webMarketId is filled even when the market is unsupported, so callers can put it in their
    /// logs.
    /// </summary>
    private static bool TryGetCloudWarnWebMarketId(Security security, out string webMarketId)
    {
        webMarketId = MarketEx.GetOldIdOrNewMarket(security.Market);
        return CloudWarnWebSupportedMarketIds.Contains(webMarketId);
    }

    /// <summary>
    /// Light themes map to white and every other theme to dark. ResolveBrowserSurfaceStyle makes
    /// the same split.
    /// </summary>
    private static string ResolveCloudWarnThemeMode()
    {
        return ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId)
            ? "white"
            : "dark";
    }

    private static GalvaRiaBrowserSurfaceStyle ResolveBrowserSurfaceStyle()
    {
        return ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId)
            ? GalvaRiaBrowserSurfaceStyle.White
            : GalvaRiaBrowserSurfaceStyle.Black;
    }

    /// <summary>
    /// Opens the order panel directly when a trade account is current. Otherwise it shows the
    /// futures login first and opens the panel once login succeeds.
    /// </summary>
    private void HandleShowFutureOrder(FutureHelperCommandArg arg)
    {
        if (_mainPage is null || arg.MessageArg is null || arg.MessageArg.Length < 2)
        {
            return;
        }

        var marketId = arg.MessageArg[0]?.ToString() ?? string.Empty;
        var code = arg.MessageArg[1]?.ToString() ?? string.Empty;
        var security = new Security(marketId, code);

        if (Security.IsNullOrBad(security))
        {
            return;
        }

        var tradeService = ServiceLocator.TryGetService<ITrade>();
        var hasCurrentTradeAccount = tradeService?.TradeCallerManagerService?.CurrentAccount != null;
        if (hasCurrentTradeAccount)
        {
            _mainPage.ShowFutureOrder(security);
        }
        else
        {
            ShowTradeLoginThenOrder(tradeService, security);
        }
    }

    /// <summary>
    /// The handler removes itself on the first success, which is why it is declared as null before
    /// being assigned. The account is made current with the second argument false, and then the
    /// order panel opens for the saved security.
    /// </summary>
    private void ShowTradeLoginThenOrder(ITrade? tradeService, Security security)
    {
        var loginWindow = new FuturesLoginWindow();
        Action<BrokerAccount>? onLoginSuccess = null;
        onLoginSuccess = account =>
        {
            loginWindow.LoginSuccess -= onLoginSuccess;
            var service = tradeService ?? ServiceLocator.TryGetService<ITrade>();
            service?.TradeCallerManagerService?.SetCurrentAccount(account, false);
            _mainPage?.ShowFutureOrder(security);
        };
        loginWindow.LoginSuccess += onLoginSuccess;
        loginWindow.ShowDetachedModeless(_mainWindow);
    }

    /// <summary>
    /// Runs the caller's cleanup at most once for this instance. Both the switch-account path and
    /// main window close reach it.
    /// </summary>
    private void NotifyProductSessionEnding()
    {
        if (_productSessionEndingNotified)
        {
            return;
        }

        _productSessionEndingNotified = true;
        try
        {
            _sessionEnding();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[ProductShell] Session cleanup failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Tears down the session. It disposes the update controller, runs session cleanup, stops the
    /// message channel, detaches shell actions, view hooks and service subscriptions, closes
    /// secondary windows and disposes the toast. Flags are cleared as their subscriptions are
    /// removed, so a later EnterSessionAsync can attach them again.
    /// </summary>
    private void OnMainWindowClosed(object? sender, EventArgs e)
    {
        _updateController?.Dispose();
        _updateController = null;
        NotifyProductSessionEnding();
        ConsoleEvents.FutureHelper -= OnFutureHelperCommand;
        _applePushCloudWarnHistorySubscription?.Dispose();
        _applePushCloudWarnHistorySubscription = null;
        DisposeCloudWarnRuntimeSubscription();
        _cloudWarnTriggerPresenter?.Dispose();
        _cloudWarnTriggerPresenter = null;
        // Stopping the channel is fire-and-forget, and StopGmsChannelAsync logs its own failures.
        _ = StopGmsChannelAsync("main-window-closed");
        // The shell keeps its object, so nulling its actions stops further menu and search calls
        // into this instance.
        if (_mainWindow is not null)
        {
            if (_isMainWindowActivationSubscribed)
            {
                _mainWindow.Activated -= OnMainWindowActivated;
                _mainWindow.Deactivated -= OnMainWindowDeactivated;
                _isMainWindowActivationSubscribed = false;
                _mainWindowDeactivatedUtc = null;
            }

            _shell.TitleSearchTextInterceptor = null;
            _shell.OpenSystemSettingsAction = null;
            _shell.CreateNewPageAction = null;
            _shell.OpenUserFeedbackAction = null;
            _shell.OpenMessageCenterMessageAction = null;
            _shell.OpenAboutAction = null;
            _shell.OpenUserAgreementAction = null;
            _shell.OpenCircleForumAction = null;
            _shell.SwitchAccountAction = null;
            _shell.ExitApplicationAction = null;
            _shell.OpenUpdatesAction = null;
            _shell.MessageCenterService = null;
        }
        // The view is detached from both registries before its shell handlers are removed.
        if (_mainPage != null)
        {
            ServiceLocator.TryGetService<MainPageSecuritySelectionHostRegistry>()?.Detach(_mainPage);
            ServiceLocator.TryGetService<MainPageAiWorkspaceHost>()?.Detach(_mainPage);
            _shell.TitleSearchFocused -= _mainPage.HandleTitleSearchFocused;
            _shell.TitleSearchLostFocus -= _mainPage.HandleTitleSearchLostFocus;
            _shell.TitleSearchTextChanged -= _mainPage.HandleTitleSearchTextChanged;
            _shell.TitleSearchKeyDown -= _mainPage.HandleTitleSearchKeyDown;
            _mainPage.SecuritySelectionChanged -= OnMainPageSecuritySelectionChanged;
        }

        // The about and agreement windows are closed here. Other tool windows are left open.
        if (_aboutWindow is not null)
        {
            _aboutWindow.Close();
            _aboutWindow = null;
        }

        if (_userAgreementWindow is not null)
        {
            _userAgreementWindow.Close();
            _userAgreementWindow = null;
        }

        if (_isReconnectTipSubscribed && _quoteReconnectNotificationService != null)
        {
            _quoteReconnectNotificationService.ReconnectTipRequested -= OnQuoteReconnectTipRequested;
            _isReconnectTipSubscribed = false;
        }

        if (_isTradeReconnectSubscribed && _tradeReconnectNotificationService != null)
        {
            _tradeReconnectNotificationService.TradeConnectionStateChanged -= OnTradeConnectionStateChanged;
            _isTradeReconnectSubscribed = false;
        }

        if (_isKickUserSubscribed && _quoteKickUserNotificationService != null)
        {
            _quoteKickUserNotificationService.KickUsers -= OnKickUsersReceived;
            _isKickUserSubscribed = false;
        }

        // Removes the static subscriptions added in the constructor, which otherwise keep this
        // instance reachable.
        GalvaRia.CompositeControl.Community.GalvaRiaCommunityManager.SwitchAccountRequested -= HandleSwitchAccountRequested;
        GalvaRia.CompositeControl.Community.GalvaRiaCommunityManager.SmsReLoginRequested -= HandleSwitchAccountRequested;

        if (_isPostTradeLoginFlowSubscribed)
        {
            // Uses GetService rather than TryGetService, relying on ITrade still being registered,
            // as it was when the flag was set.
            ServiceLocator.GetService<ITrade>().TradeCallerManagerService.CurrentAccountChanged -= OnCurrentAccountChangedRunPostLoginFlow;
            _isPostTradeLoginFlowSubscribed = false;
        }

        // The toast's dismissal handler is removed before the window is disposed.
        if (_reconnectWindow is not null)
        {
            _reconnectWindow.ManuallyDismissed -= OnReconnectWindowManuallyDismissed;
            _reconnectWindow.DisposeWindow();
            _reconnectWindow = null;
        }

        // Clearing the service references makes the next Ensure calls resolve them again.
        _quoteReconnectNotificationService = null;
        _tradeReconnectNotificationService = null;
        _quoteKickUserNotificationService = null;
    }

    /// <summary>
    /// Closing the window normally runs OnMainWindowClosed through the Closed event. The direct
    /// call covers the case where no window raised that event, detected by the cleanup flag still
    /// being false.
    /// </summary>
    public void AbortLogin()
    {
        _mainWindow?.Close();
        if (!_productSessionEndingNotified)
        {
            OnMainWindowClosed(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Attaches a continuation that logs only when the task faulted. Successful and cancelled tasks
    /// produce nothing.
    /// </summary>
    private static void RunReconnectWindowTask(Task task, string operation)
    {
        _ = task.ContinueWith(t =>
        {
            LogHelper.Quote.LogError($"[{nameof(AiProductBootstrapper)}] {operation} failed: {t.Exception}");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Builds a key from the decision and the current state. The throttle below compares it with
    /// the previous key.
    /// </summary>
    private void LogReconnectTipDecision(string decision, bool isOnlyHideWindow, bool? quoteConnected)
    {
        var connectionState = quoteConnected == null
            ? "unknown"
            : quoteConnected.Value ? "connected" : "disconnected";
        var key = $"{decision}|hideOnly={isOnlyHideWindow}|quote={connectionState}|suppressed={_suppressReconnectTipUntilRecovered}|windowState={_mainWindow?.WindowState}";

        var nowUtc = DateTime.UtcNow;
        if (string.Equals(_lastReconnectTipDecisionLogKey, key, StringComparison.Ordinal) &&
            nowUtc - _lastReconnectTipDecisionLogUtc < ReconnectTipDecisionLogWindow)
        {
            // 限流：重复决策日志 10 秒窗口内只输出一次，避免噪音淹没真正的转换事件。
            return;
        }

        _lastReconnectTipDecisionLogKey = key;
        _lastReconnectTipDecisionLogUtc = nowUtc;
        LogHelper.Quote.LogInfo($"[{nameof(AiProductBootstrapper)}] Reconnect tip decision={decision}, hideOnly={isOnlyHideWindow}, quote={connectionState}, suppressed={_suppressReconnectTipUntilRecovered}, windowState={_mainWindow?.WindowState}");
    }

    /// <summary>
    /// Starts the message channel if it is registered and logs the result. Failures are logged
    /// rather than thrown, so the delayed chain carries on.
    /// </summary>
    private async Task StartGmsChannelAsync(CancellationToken cancellationToken)
    {
        var gmsChannelService = ServiceLocator.TryGetService<IGmsChannelService>();
        if (gmsChannelService is null)
        {
            LogHelper.Quote.LogError($"[GMS] IGmsChannelService 未注册，无法启动通道。");
            return;
        }

        try
        {
            var started = await gmsChannelService.StartAsync(cancellationToken);
            LogHelper.Quote.LogInfo($"[GMS] StartAsync finished. started={started}, state={gmsChannelService.CurrentState}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[GMS] StartAsync failed: {ex}");
        }
    }

    /// <summary>
    /// Stops the message channel if it is registered. A missing service returns silently, and
    /// failures are logged with the reason.
    /// </summary>
    private async Task StopGmsChannelAsync(string reason)
    {
        var gmsChannelService = ServiceLocator.TryGetService<IGmsChannelService>();
        if (gmsChannelService is null)
        {
            return;
        }

        try
        {
            await gmsChannelService.StopAsync();
            LogHelper.Quote.LogInfo($"[GMS] StopAsync finished. reason={reason}, state={gmsChannelService.CurrentState}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[GMS] StopAsync failed. reason={reason}, error={ex}");
        }
    }
}
