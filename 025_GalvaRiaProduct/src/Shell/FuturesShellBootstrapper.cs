/*
 * Takes the desktop client from a successful quote login to the running main window, then keeps
 * the shell reacting to runtime events until that window closes. The constructor wires the login
 * box and the account-switch requests. HandleLoginSuccess waits for the quote connection, starts
 * per-user services, builds or reuses the shell window, attaches a fresh workspace view, and then
 * closes the login window. Later, reconnect, kick, trade-login, cloud-warning, push-activation and
 * console events are posted to the Avalonia UI dispatcher, and certain title-bar search strings
 * work as hidden commands that open diagnostic windows. Account switching and a confirmed
 * downgrade kick both end by launching a new process and shutting down this one, and
 * OnMainWindowClosed detaches what the login path attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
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
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Trade.PostLogin;
using GalvaRia.CompositeControl.TradeLogin;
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
using GalvaRia.Product.LoginBox;
using GalvaRia.Workspace.MiniAssist;
using GalvaRia.Product.Shell.CloudWarn;
using GalvaRia.Product.TitleBarMenu;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell
{
    /// <summary>
    /// Holds the shell state for one process: the login box, the shell window and workspace view,
    /// one field per auxiliary window, cached notification-service references, and flags that make
    /// every Ensure* subscription run at most once. Most members run on the UI thread. The two int
    /// gates are tested and set with Interlocked.CompareExchange, so a trigger that repeats while
    /// its work is still running returns early.
    /// </summary>
    public class FuturesShellBootstrapper
    {
        /// <summary>
        /// Hidden commands for the title search box. InterceptTitleSearchDebugCode compares them
        /// case-insensitively with the trimmed search text, and a match runs a diagnostic action
        /// instead of a normal search.
        /// </summary>
        private const string QuotePacketCaptureDebugCode = "FINNEXDEBUGCODE1";
        private const string TradePacketCaptureDebugCode = "FINNEXDEBUGCODE2";
        private const string ComponentLibraryDebugCode = "FINNEXDEBUGCODEUI";
        private const string HttpReplaceDebugCode = "FINNEXHTTPREPLACE";
        private const string DialogPreviewDebugCode = "FINNEXDEBUGCODEPREVIEW";
        /// <summary>
        /// Also serves as the shell window's minimum width, and as both the size and the minimum
        /// size of the cloud-warning browser window, so that window cannot be made smaller than it
        /// opens.
        /// </summary>
        private const double CloudWarnWindowWidth = 800;
        private const double CloudWarnWindowHeight = 560;
        /// <summary>
        /// LogReconnectTipDecision drops a log line when an identical one was written less than
        /// this long ago.
        /// </summary>
        private static readonly TimeSpan ReconnectTipDecisionLogWindow = TimeSpan.FromSeconds(10);
        private const string RenderDiagnosticsDebugCode = "FINNEXDEBUGCODERENDER";
        private const string LogDirectoryDebugCode = "FINNEXLOGFILE";
        private const string CurrentUserDirectoryDebugCode = "FINNEXUSERCONFIG";
        private const string PassportDebugCode = "FINNEXPASSPORT";
        private const string MarketIniDebugCode = "FINNEXMARKETINI";
        private const string StockLinkDebugCode = "FINNEXSTOCKLINK";
        private const string MarketSessionSimDebugCode = "FINNEXDEBUGCODESERVERSIM";
        /// <summary>
        /// These two are written in lower case, but the interceptor compares ignoring case, so any
        /// casing typed in the search box matches.
        /// </summary>
        private const string CloudWarnMockPushDebugCode = "finnexdebugcloudwarnpush";
        private const string CloudWarnBatchMockPushDebugCode = "finnexdebugcloudwarnbatch";
        /// <summary>
        /// Fixed market code and alert type written into the payload of every mock cloud-warning
        /// push.
        /// </summary>
        private const string CloudWarnMockMarketCode = "UCFZ";
        private const string CloudWarnMockAlertType = "BASIC";
        private const double UserFeedbackWindowWidth = 450;
        private const double UserFeedbackWindowHeight = 500;
        private const double UserFeedbackMinWindowWidth = 420;
        private const double UserFeedbackMinWindowHeight = 460;
        private const double UserFeedbackDetailWindowWidth = 452;
        private const double UserFeedbackDetailWindowHeight = 585;
        private const double UserFeedbackDetailMinWindowWidth = 420;
        private const double UserFeedbackDetailMinWindowHeight = 520;
        private const double CommunityMessageWindowWidth = 390;
        private const double CommunityMessageWindowHeight = 692;
        private const double CommunityMessageMinWindowWidth = 390;
        private const double CommunityMessageMinWindowHeight = 560;
        private const double CircleForumWindowWidth = 1100;
        private const double CircleForumWindowHeight = 760;
        private const double CircleForumMinWindowWidth = 960;
        private const double CircleForumMinWindowHeight = 640;
        private const string UserAvatarResourceDirectoryName = "res";
        private const string UserAvatarImageResourceDirectoryName = "img";
        private const string UserAvatarFallbackFileName = "user_avatar.png";
        private const string UserAvatarFallbackLegacyFileName = "user_avator.png";
        /// <summary>
        /// Labels passed to Cbas reporting: the page label for title-bar actions, and the page and
        /// dimension under which the theme label is reported after login.
        /// </summary>
        private const string AboutCbasPageName = "标题栏";
        private const string ThemeStatusCbasPageName = "客户端设置";
        private const string ThemeStatusCbasDimension = "主题";
        /// <summary>
        /// Timeout for the shared avatar client. A download that runs longer throws, and
        /// LoadMainWindowUserAvatarAsync catches that and shows the bundled fallback image.
        /// </summary>
        private static readonly TimeSpan UserAvatarRequestTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Market ids, after conversion by MarketEx.GetOldIdOrNewMarket, that the web warning page
        /// accepts, compared ignoring case. A security whose converted id is not in this set gets a
        /// warning prompt instead of the browser window.
        /// </summary>
        private static readonly HashSet<string> CloudWarnWebSupportedMarketIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "66", "67", "65", "UGFF", "129", "UDEF", "68", "69", "70", "130", "UGFO"
        };
        /// <summary>
        /// Two-level action path reported to Cbas each time the about window is requested.
        /// </summary>
        private static readonly string[] AboutCbasActionPath = new[] { "关于", "关于" };
        private const bool SuppressRecoveryTipAfterManualDismiss = true;
        /// <summary>
        /// ScheduleReconnectToastShow drops a show request that has the same state key as the last
        /// show, arrives within this window, and finds the reconnect window still visible.
        /// </summary>
        private static readonly TimeSpan ReconnectToastShowCoalesceWindow = TimeSpan.FromSeconds(8);
        /// <summary>
        /// The shell window must stay inactive at least this long before reactivation asks the
        /// quote reconnect service for a foreground-resume notification.
        /// </summary>
        private static readonly TimeSpan MainWindowForegroundResumeThreshold = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Login waits at most this long for the market decimal rules. A slower refresh keeps
        /// running in the background and only its failure is logged.
        /// </summary>
        private static readonly TimeSpan MarketDecimalLoginWaitBudget = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Delays of the post-login stages: GMS starts 3 s after the shell appears, and reporting
        /// and cache prewarming follow 5 s after that, about 8 s in total.
        /// </summary>
        private static readonly TimeSpan DelayedPostLoginGmsDelay = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan DelayedPostLoginOtherDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A single client shared by all avatar downloads for the life of the process, created once
        /// by the static field initializer.
        /// </summary>
        private static readonly HttpClient UserAvatarHttpClient = CreateUserAvatarHttpClient();
        /// <summary>
        /// Pause in milliseconds between recognising a downgrade kick and showing its dialog.
        /// </summary>
        private const int RightDownDialogDelayMs = 3000;
        /// <summary>
        /// 0 while idle and 1 while an account switch runs. It is reset to 0 only when
        /// HandleSwitchAccountRequestedAsync catches an exception, because a normal switch ends in
        /// a process restart.
        /// </summary>
        private int _switchAccountGate;
        public static System.Threading.Mutex exeStartMutex;
        /// <summary>
        /// Created in the constructor. Its LoginSuccess event drives HandleLoginSuccess.
        /// </summary>
        public LoginBoxWidget loginBox;
        private MainShellWindow _mainWindow;
        private MainWorkspaceView _mainPage;
        private GalvaRiaWindow _systemSettingsWindow;
        private QuotePacketCaptureWindow _quotePacketCaptureWindow;
        private TradePacketCaptureWindow _tradePacketCaptureWindow;
        private ComponentLibraryWindow _componentLibraryWindow;
        private HttpReplaceDebugWindow _httpReplaceDebugWindow;
        private DialogPreviewWindow _dialogPreviewWindow;
        private MarketSessionSimulatorWindow _marketSessionSimulatorWindow;
        private MainPageAboutWindow _aboutWindow;
        private MainPageUserAgreementWindow _userAgreementWindow;
        private IQuoteReconnectNotificationService _quoteReconnectNotificationService;
        private ITradeReconnectNotificationService _tradeReconnectNotificationService;
        private IQuoteKickUserNotificationService _quoteKickUserNotificationService;
        private CloudWarnTriggerPresenter _cloudWarnTriggerPresenter;
        private ICloudWarnService _cloudWarnService;
        /// <summary>
        /// Created on first use by EnsureReconnectWindow and reused for both the quote and the
        /// trade connection tips. OnMainWindowClosed disposes it.
        /// </summary>
        private ReConnectWindow _reconnectWindow;
        /// <summary>
        /// A kick counts as a downgrade only when its parsed ACTION and ERRORMSG fields equal these
        /// two constants, ignoring case.
        /// </summary>
        private const string RightDownKickAction = "KICK";
        private const string RightDownKickErrorMessage = "HQUSERONLINE";
        /// <summary>
        /// True while OpenUserAgreementWindowAsync is loading the agreement text, when no window
        /// exists yet to be activated.
        /// </summary>
        private bool _isOpeningUserAgreementWindow;
        /// <summary>
        /// Each flag records that its Ensure* method has attached a handler. OnMainWindowClosed
        /// clears a flag only after detaching that handler, so a later Ensure* call can attach
        /// again.
        /// </summary>
        private bool _isReconnectTipSubscribed;
        private bool _isMainWindowActivationSubscribed;
        private bool _isTradeReconnectSubscribed;
        private bool _isKickUserSubscribed;
        private bool _isCloudWarnRuntimeSubscribed;
        /// <summary>
        /// Token from the event-bus subscription for indicator custom pushes. It is disposed
        /// together with the other cloud-warning runtime handlers.
        /// </summary>
        private IDisposable _indicatorCustomPushSubscription;
        private bool _isPostTradeLoginFlowSubscribed;
        /// <summary>
        /// 0 while idle and 1 while a downgrade kick is being handled. The finally block in
        /// HandleKickUsersAsync resets it, so a declined dialog does not block a later kick.
        /// </summary>
        private int _rightDownDialogGate;
        /// <summary>
        /// Event-bus token for push-activation requests. Its presence marks the subscription as
        /// made.
        /// </summary>
        private IDisposable _applePushCloudWarnHistorySubscription;
        /// <summary>
        /// Set when the user closes the reconnect tip while quotes are still disconnected. Further
        /// disconnect tips are then skipped until a tip arrives that reports quotes connected.
        /// </summary>
        private bool _suppressReconnectTipUntilRecovered;
        /// <summary>
        /// Key and time of the last written reconnect decision, used by LogReconnectTipDecision to
        /// drop repeats.
        /// </summary>
        private string _lastReconnectTipDecisionLogKey;
        private DateTime _lastReconnectTipDecisionLogUtc;
        /// <summary>
        /// State key and time of the last real reconnect-window show, used by
        /// ScheduleReconnectToastShow to merge repeats.
        /// </summary>
        private string _lastReconnectToastShowKey;
        private DateTime _lastReconnectToastShowUtc;
        /// <summary>
        /// UTC time of the last shell deactivation, or null when none is pending.
        /// OnMainWindowActivated reads it and clears it.
        /// </summary>
        private DateTime? _mainWindowDeactivatedUtc;
        /// <summary>
        /// Raised by one for each avatar load request. A finished load applies its bitmap only if
        /// its version is still the latest, so a slow earlier download cannot replace a newer
        /// avatar.
        /// </summary>
        private int _titleUserAvatarLoadVersion;

        /// <summary>
        /// Builds the login box and subscribes to the static community events. Removing the handler
        /// before adding it means this instance's handler is attached at most once to each event.
        /// </summary>
        public FuturesShellBootstrapper()
        {
            loginBox = new LoginBoxWidget();
            GalvaRiaCommunityManager.SwitchAccountRequested -= HandleSwitchAccountRequested;
            GalvaRiaCommunityManager.SwitchAccountRequested += HandleSwitchAccountRequested;
            GalvaRiaCommunityManager.SmsReLoginRequested -= HandleSwitchAccountRequested;
            GalvaRiaCommunityManager.SmsReLoginRequested += HandleSwitchAccountRequested;
            // DNS host setup runs on the thread pool and is not awaited, so construction does not
            // block on it. An empty host request is made here before any user is known.
            // HandleLoginSuccess repeats the request with the user id.
            _ = Task.Run(() =>
            {
                DnsManager.Instance.SetHostOverrideEnabledState(HostOverrideEnabledState.EnabledManual);
                DnsManager.Instance.RequestSDKHost(string.Empty);
            });
            // HandleLoginSuccess unsubscribes itself only after the shell setup has passed its
            // awaits. A login whose quote connection reports false leaves the handler attached for
            // the next success event.
            loginBox.LoginSuccess += HandleLoginSuccess;
            loginBox.QuotePacketCaptureRequested += OpenQuotePacketCaptureWindow;
        }

        /// <summary>
        /// Runs on each login-box success. Grid header config and operation URLs start before the
        /// quote-connection wait, so they overlap with it. Kick and post-trade-login subscriptions
        /// are attached even if the connection then fails. When isquoteConnectOk yields false or
        /// throws, the method returns and the login window stays. Otherwise it initialises per-user
        /// services, waits for four startup tasks, and moves the desktop lifetime from the login
        /// window to the shell window.
        /// </summary>
        private async Task HandleLoginSuccess(CancellationToken token, Task<bool> isquoteConnectOk, object extend = null)
        {
            Task taskBaseSetting = GridHeaderSchemeManager.Instance.InitConfigAsync();
            Task taskOperationConfig = OperationManager.Getinstance().InitOperationUrl();
            EnsureKickUserSubscription();
            EnsurePostTradeLoginFlowSubscription();
            try
            {
                // A false result means the quote connection failed. The method stops before any
                // per-user service starts, and the login window stays in place.
                if (!await isquoteConnectOk)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"HandleLoginSuccess 等待行情连接任务异常: {ex}");
                return;
            }
            // Wrapped so the WhenAll below waits at most MarketDecimalLoginWaitBudget for the
            // decimal rules. Example: a refresh that ends in 100 ms is awaited normally, while one
            // that takes 2 s lets login continue after 300 ms.
            Task taskMarketDecimalRefresh = WaitForMarketDecimalRefreshForLoginAsync(
                CodeDecimalHelper.RefreshDynamicRulesAsync(token),
                token);


            // Runs before the later steps that read CurrentUser.UserId: the DNS host request, the
            // avatar load and the delayed post-login tasks.
            CurrentUser.Init();
            ServiceLocator.GetService<IApplePushRegistrar>().Start();
            ServiceLocator.GetService<IConfigService>().Initialize();
            // The draw-line sync service is optional. TryGetService may return null, and the
            // session start is not awaited.
            var drawLineCloudSyncService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<IDrawLineCloudSyncService>();
            if (drawLineCloudSyncService != null)
            {
                _ = drawLineCloudSyncService.StartSessionAsync(token);
            }
            // The indicator catalog refresh is tagged with the reason "login-success" and is one
            // of the four tasks the WhenAll below waits for.
            Task taskIndicatorCatalog = ServiceLocator.GetService<IIndicatorCatalogService>().RefreshAsync("login-success", token);
            ServiceLocator.GetService<IRiseFallModeService>().Initialize();
            _ = Task.Run(() => DnsManager.Instance.RequestSDKHost(CurrentUser.UserId));
            // Waits for the header config, indicator catalog, bounded decimal refresh and
            // operation config. If one of them throws, the exception leaves HandleLoginSuccess
            // here and the window swap below does not happen.
            await Task.WhenAll(taskBaseSetting, taskIndicatorCatalog, taskMarketDecimalRefresh, taskOperationConfig);
            loginBox.LoginSuccess -= HandleLoginSuccess;
            // The shell window is built and shown only under the classic desktop lifetime.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // The login window is kept so it can be closed only after the shell window has
                // become the lifetime's MainWindow and is showing, so closing it does not close
                // the lifetime's main window.
                var loginWindow = lifetime.MainWindow;
                lifetime.MainWindow = _mainWindow;
                // The shell window is created once per bootstrapper. A later login reuses it and
                // only replaces the workspace view.
                if (_mainWindow == null)
                {
                    _mainWindow = new MainShellWindow
                    {
                        Title = "Orbit Trader",
                    };
                    // Minimum size is 800 by 600 (the width reuses CloudWarnWindowWidth), and the
                    // window opens maximized.
                    _mainWindow.MinWidth = CloudWarnWindowWidth;
                    _mainWindow.MinHeight = 600;
                    _mainWindow.WindowState = WindowState.Maximized;
                    _mainWindow.TitleSearchTextInterceptor = InterceptTitleSearchDebugCode;
                    _mainWindow.OpenSystemSettingsAction = OpenSystemSettingsWindow;
                    _mainWindow.OpenComponentToolboxAction = OpenComponentToolbox;
                    _mainWindow.OpenUserFeedbackAction = OpenUserFeedbackWindow;
                    _mainWindow.OpenMessageCenterMessageAction = OpenMessageCenterMessage;
                    _mainWindow.OpenAboutAction = OpenAboutWindow;
                    _mainWindow.OpenUserAgreementAction = OpenUserAgreementWindow;
                    _mainWindow.OpenCircleForumAction = OpenCircleForumWindow;
                    _mainWindow.SwitchAccountAction = HandleSwitchAccountRequested;
                    // The Closed handler and the console FutureHelper subscription are attached
                    // only when the window is created. OnMainWindowClosed removes both.
                    _mainWindow.Closed += OnMainWindowClosed;
                    ConsoleEvents.FutureHelper += OnFutureHelperCommand;
                }

                // Each Ensure* call returns early when its work is already done, so repeating them
                // on a later login adds no duplicate handlers.
                EnsureCloudWarnTriggerPresenter();
                EnsureApplePushActivationSubscription();
                EnsureMainWindowActivationSubscription();
                // A previous workspace view is detached first: its title-search handlers, its
                // navigation and selection handlers, and its selection-host registration. This
                // stops the old view from getting input from the reused shell window and stops the
                // registry from holding it.
                if (_mainPage != null)
                {
                    _mainWindow.TitleSearchFocused -= _mainPage.HandleTitleSearchFocused;
                    _mainWindow.TitleSearchLostFocus -= _mainPage.HandleTitleSearchLostFocus;
                    _mainWindow.TitleSearchTextChanged -= _mainPage.HandleTitleSearchTextChanged;
                    _mainWindow.TitleSearchKeyDown -= _mainPage.HandleTitleSearchKeyDown;
                    _mainPage.NavigationStateChanged -= OnMainPageNavigationStateChanged;
                    _mainPage.SecuritySelectionChanged -= OnMainPageSecuritySelectionChanged;
                    var previousSelectionHostRegistry = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<MainPageSecuritySelectionHostRegistry>();
                    previousSelectionHostRegistry?.Detach(_mainPage);
                }
                _mainPage = new MainWorkspaceView();
                _mainPage.OpenSystemSettingsAction = OpenSystemSettingsWindow;
                _mainPage.OpenUserFeedbackAction = OpenUserFeedbackWindow;
                // The AI workspace host and the selection registry are optional services. When
                // present, the new view is attached to them.
                var mainPageAiWorkspaceHost = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<MainPageAiWorkspaceHost>();
                mainPageAiWorkspaceHost?.Attach(_mainPage);
                var selectionHostRegistry = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<MainPageSecuritySelectionHostRegistry>();
                selectionHostRegistry?.Attach(_mainPage);
                // Title-bar search input goes to the new view, while the back and forward buttons
                // go through the bootstrapper so they always target the current _mainPage.
                _mainWindow.TitleSearchFocused += _mainPage.HandleTitleSearchFocused;
                _mainWindow.TitleSearchLostFocus += _mainPage.HandleTitleSearchLostFocus;
                _mainWindow.TitleSearchTextChanged += _mainPage.HandleTitleSearchTextChanged;
                _mainWindow.TitleSearchKeyDown += _mainPage.HandleTitleSearchKeyDown;
                _mainWindow.NavigateBackAction = NavigateMainPageBack;
                _mainWindow.NavigateForwardAction = NavigateMainPageForward;
                _mainPage.NavigationStateChanged += OnMainPageNavigationStateChanged;
                _mainPage.SecuritySelectionChanged += OnMainPageSecuritySelectionChanged;
                // The user name and the cleared avatar are set before the view becomes window
                // content. The avatar itself loads without being awaited.
                ApplyMainWindowUserState();
                _mainWindow.MainContent = _mainPage;
                // Pushes the new view's current back and forward state to the title bar.
                // NavigationStateChanged updates the bar after this.
                ApplyMainPageNavigationState(_mainPage.NavigationState);
                lifetime.MainWindow = _mainWindow;
                _mainWindow.Show();
                // Reconnect handlers are attached once the shell window exists and is shown,
                // because both handlers return early without it.
                EnsureReconnectTipSubscription();
                EnsureTradeReconnectSubscription();
                loginWindow.Close();
                WindowActivationHelper.BringToFront(_mainWindow);
                // Opens a pending push-activation request for the warning history that arrived
                // before the shell was visible. The same method runs again whenever an activation
                // event is published.
                TryOpenPendingApplePushCloudWarnHistory();
                MiniAssistStartupCoordinator.RequestPostLoginInitialization();
                // The theme label is read here on the UI thread and passed in, so the delayed
                // work, which continues off the captured context, does not read the theme itself.
                ScheduleDelayedPostLoginTasks(token, CurrentUser.UserId, ResolveCurrentThemeCbasLabel());
                ScheduleAutoUpdateCheck();
            }
        }



        /// <summary>
        /// Not awaited. It waits 4 s on the thread pool, then asks the optional update coordinator
        /// for a background check triggered as Auto. A missing coordinator or any exception is only
        /// logged.
        /// </summary>
        private void ScheduleAutoUpdateCheck()
        {
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(4)).ConfigureAwait(false);
                    var coordinator = ServiceLocator.TryGetService<IUpdateFlowCoordinator>();
                    if (coordinator is null)
                    {
                        LogHelper.Quote.LogWarn("ScheduleAutoUpdateCheck: IUpdateFlowCoordinator 未注册，跳过。");
                        return;
                    }

                    LogHelper.Quote.LogInfo($"ScheduleAutoUpdateCheck: 触发自动升级检查 supported={coordinator.IsSupported}");
                    coordinator.CheckAndPromptInBackground(UpdateTriggerType.Auto);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"ScheduleAutoUpdateCheck 异常: {ex}");
                }
            });
        }

        /// <summary>
        /// Called when the login window opens. It does nothing unless the log manager's auto-open
        /// switch is set and the capture service resolves. Capture starts before the window opens.
        /// </summary>
        public void TryAutoOpenQuotePacketCaptureOnLoginWindowOpened()
        {
            if (!LogManager.AutoOpenQuotePacketCaptureOnLogin)
            {
                return;
            }

            var quotePacketCaptureService = GetQuotePacketCaptureService();
            if (quotePacketCaptureService == null)
            {
                return;
            }

            quotePacketCaptureService.Start();
            OpenQuotePacketCaptureWindow();
        }

        private void ScheduleDelayedPostLoginTasks(CancellationToken token, string userId, string themeLabel)
        {
            // The task is discarded. RunDelayedPostLoginTasksAsync catches its own exceptions, so
            // none escapes unobserved.
            _ = RunDelayedPostLoginTasksAsync(token, userId, themeLabel);
        }

        /// <summary>
        /// Runs two stages. Each stage first waits, then stops if the token is cancelled or the
        /// signed-in user id no longer equals the id captured at login (ignoring case), so work
        /// scheduled for one user does not run after a switch. Stage one resolves the message
        /// center service and then starts GMS. Stage two flushes cached Cbas data, reports the
        /// theme and prewarms the option link cache.
        /// </summary>
        private async Task RunDelayedPostLoginTasksAsync(CancellationToken token, string userId, string themeLabel)
        {
            try
            {
                // A cancellation during the delay throws OperationCanceledException, which ends
                // the method silently. The explicit check covers cancellation that lands just
                // after the delay completes.
                await Task.Delay(DelayedPostLoginGmsDelay, token).ConfigureAwait(false);
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // A blank captured user id also stops the first stage. The second stage only
                // compares the two ids.
                if (string.IsNullOrWhiteSpace(userId)
                    || !string.Equals(CurrentUser.UserId, userId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // 先初始化消息中心服务，注册 GMS 推送 handler；之后再启动 GMS 通道。
                ServiceLocator.GetService<IMessageCenterService>();
                await StartGmsChannelAsync(token).ConfigureAwait(false);

                await Task.Delay(DelayedPostLoginOtherDelay, token).ConfigureAwait(false);
                if (token.IsCancellationRequested)
                {
                    return;
                }
                if (!string.Equals(CurrentUser.UserId, userId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Cached Cbas reports are flushed before the theme status is reported.
                Cbas.FlushCached();
                Cbas.ReportStatus(ThemeStatusCbasPageName, ThemeStatusCbasDimension, themeLabel);
                await OptionTMetadataPrewarmCoordinator.PrewarmAndSaveStockLinkCacheAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"RunDelayedPostLoginTasksAsync 异常: {ex}");
            }
        }

        /// <summary>
        /// Races the refresh against the budget delay. Example: a refresh that finishes in 120 ms
        /// wins WhenAny and is awaited, so its exception reaches HandleLoginSuccess. One that takes
        /// 2 s loses, the method returns after 300 ms, and ObserveMarketDecimalRefreshAsync logs
        /// any later failure. A cancelled token completes the delay at once, so the method returns
        /// and the refresh is left running in the same way.
        /// </summary>
        private static async Task WaitForMarketDecimalRefreshForLoginAsync(Task refreshTask, CancellationToken token)
        {
            Task delayTask = Task.Delay(MarketDecimalLoginWaitBudget, token);
            // ReferenceEquals tells which task finished first, because WhenAny returns the
            // completed task itself.
            if (ReferenceEquals(await Task.WhenAny(refreshTask, delayTask), refreshTask))
            {
                await refreshTask;
                return;
            }

            _ = ObserveMarketDecimalRefreshAsync(refreshTask);
        }

        /// <summary>
        /// Awaits the late refresh only so that its exception is caught and logged rather than left
        /// unobserved.
        /// </summary>
        private static async Task ObserveMarketDecimalRefreshAsync(Task refreshTask)
        {
            try
            {
                await refreshTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"HandleLoginSuccess market.ini 小数位后台刷新异常: {ex}");
            }
        }

        private void NavigateMainPageBack()
        {
            // The navigation result is discarded, and a missing workspace view makes these calls
            // do nothing.
            _ = _mainPage?.TryNavigateBack();
        }

        private void NavigateMainPageForward()
        {
            _ = _mainPage?.TryNavigateForward();
        }

        private void OpenComponentToolbox()
        {
            _mainPage?.OpenCustomPageToolbox(_mainWindow, true);
        }

        private void OnMainPageNavigationStateChanged(MainPageNavigationState state)
        {
            ApplyMainPageNavigationState(state);
        }

        /// <summary>
        /// Copies the view's CanGoBack and CanGoForward into the title-bar buttons. The call does
        /// nothing before the shell window exists.
        /// </summary>
        private void ApplyMainPageNavigationState(MainPageNavigationState state)
        {
            _mainWindow?.SetTitleNavigationState(state.CanGoBack, state.CanGoForward);
        }

        /// <summary>
        /// A visible settings window is activated rather than duplicated. The layout-reset callback
        /// points back at the current workspace view and is cleared in Closed, together with the
        /// field, so the next call builds a fresh window.
        /// </summary>
        private void OpenSystemSettingsWindow()
        {
            if (_systemSettingsWindow != null && _systemSettingsWindow.IsVisible)
            {
                _systemSettingsWindow.Activate();
                return;
            }

            _systemSettingsWindow = new SystemSettingsWindow(null);
            _systemSettingsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (_systemSettingsWindow is SystemSettingsWindow systemSettingsWindow)
            {
                systemSettingsWindow.ContractPageLayoutResetRequested = () => _mainPage?.ResetStockDetailLayout();
            }

            _systemSettingsWindow.Closed += (_, _) =>
            {
                if (_systemSettingsWindow is SystemSettingsWindow closedWindow)
                {
                    closedWindow.ContractPageLayoutResetRequested = null;
                }

                _systemSettingsWindow = null;
            };
            // Shown as a modeless window owned by the shell window.
            _systemSettingsWindow.ShowDetachedModeless(_mainWindow);
        }

        /// <summary>
        /// Also reached from the login box through QuotePacketCaptureRequested, so it does not need
        /// the shell window and shows the capture window without an owner. EnsureCapturing runs on
        /// both the reuse path and the create path, so reopening always resumes capture.
        /// </summary>
        private void OpenQuotePacketCaptureWindow()
        {
            var quotePacketCaptureService = GetQuotePacketCaptureService();
            if (quotePacketCaptureService == null)
            {
                return;
            }

            if (_quotePacketCaptureWindow != null && _quotePacketCaptureWindow.IsVisible)
            {
                _quotePacketCaptureWindow.EnsureCapturing();
                _quotePacketCaptureWindow.Activate();
                return;
            }

            _quotePacketCaptureWindow = new QuotePacketCaptureWindow(quotePacketCaptureService);
            _quotePacketCaptureWindow.EnsureCapturing();
            // Clearing the field on close makes the next request create a new window instead of
            // activating a closed one.
            _quotePacketCaptureWindow.Closed += (_, _) => _quotePacketCaptureWindow = null;
            _quotePacketCaptureWindow.Show();
        }

        /// <summary>
        /// Returns null and logs when the capture service is not registered. Both callers then
        /// return without opening anything.
        /// </summary>
        private static IQuotePacketCaptureService GetQuotePacketCaptureService()
        {
            var service = ServiceLocator.GetService<IQuotePacketCaptureService>();
            if (service == null)
            {
                LogHelper.Quote.LogError("OpenQuotePacketCaptureWindow: IQuotePacketCaptureService 未注册");
                return null;
            }

            return service;
        }

        /// <summary>
        /// Maps theme ids to the labels reported to Cbas. Any id not listed, including null, maps
        /// to the default label at the end.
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
                _ => "经典黑"
            };
        }

        /// <summary>
        /// Same single-window pattern as the quote capture window, but without EnsureCapturing, so
        /// the capture state is left to the window itself.
        /// </summary>
        private void OpenTradePacketCaptureWindow()
        {
            var tradePacketCaptureService = GetTradePacketCaptureService();
            if (tradePacketCaptureService == null)
            {
                return;
            }

            if (_tradePacketCaptureWindow != null && _tradePacketCaptureWindow.IsVisible)
            {
                _tradePacketCaptureWindow.Activate();
                return;
            }

            _tradePacketCaptureWindow = new TradePacketCaptureWindow(tradePacketCaptureService);
            _tradePacketCaptureWindow.Closed += (_, _) => _tradePacketCaptureWindow = null;
            _tradePacketCaptureWindow.Show();
        }

        private static ITradePacketCaptureService GetTradePacketCaptureService()
        {
            var service = ServiceLocator.GetService<ITradePacketCaptureService>();
            if (service == null)
            {
                LogHelper.Trade.LogError("OpenTradePacketCaptureWindow: ITradePacketCaptureService 未注册");
                return null;
            }

            return service;
        }

        /// <summary>
        /// Single-window pattern shared by the debug windows below: a visible instance is
        /// activated, and otherwise a new one is created whose Closed handler clears the field.
        /// </summary>
        private void OpenComponentLibraryWindow()
        {
            if (_componentLibraryWindow != null && _componentLibraryWindow.IsVisible)
            {
                _componentLibraryWindow.Activate();
                return;
            }

            _componentLibraryWindow = new ComponentLibraryWindow();
            _componentLibraryWindow.Closed += (_, _) => _componentLibraryWindow = null;
            _componentLibraryWindow.Show();
        }

        private void OpenHttpReplaceDebugWindow()
        {
            // Checks the inner-user flag itself, in addition to the interceptor's check, so no
            // other caller can open this window for another user.
            if (!CurrentUser.IsInnerUser)
            {
                return;
            }

            if (_httpReplaceDebugWindow != null && _httpReplaceDebugWindow.IsVisible)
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
            if (_marketSessionSimulatorWindow != null && _marketSessionSimulatorWindow.IsVisible)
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
            if (_dialogPreviewWindow != null && _dialogPreviewWindow.IsVisible)
            {
                _dialogPreviewWindow.Activate();
                return;
            }

            _dialogPreviewWindow = new DialogPreviewWindow();
            _dialogPreviewWindow.Closed += (_, _) => _dialogPreviewWindow = null;
            _dialogPreviewWindow.Show();
        }

        /// <summary>
        /// Opens the log directory in the system file browser. The result, success or the error
        /// text, is only logged.
        /// </summary>
        private void OpenLogDirectory()
        {
            var logDirectoryPath = AppPaths.LogDir;
            if (ExplorerHelper.TryOpenDirectory(logDirectoryPath, out var errorMessage))
            {
                LogHelper.Quote.LogInfo($"OpenLogDirectory: opened log directory. path={logDirectoryPath}");
                return;
            }

            LogHelper.Quote.LogError($"OpenLogDirectory: failed to open log directory. path={logDirectoryPath}, error={errorMessage}");
        }

        private void OpenCurrentUserDirectory()
        {
            // Uses the descriptive storage identity, not the user id. An empty identity is logged
            // as a warning and nothing opens.
            var account = ResolveCurrentUserStorageIdentity();
            if (string.IsNullOrWhiteSpace(account))
            {
                LogHelper.Quote.LogWarn("OpenCurrentUserDirectory: current user account and user name are both empty.");
                return;
            }

            var userDirectoryPath = AppPaths.GetUserRootDir(account);
            if (ExplorerHelper.TryOpenDirectory(userDirectoryPath, out var errorMessage))
            {
                LogHelper.Quote.LogInfo($"OpenCurrentUserDirectory: opened current user directory. account={account}, path={userDirectoryPath}");
                return;
            }

            LogHelper.Quote.LogError($"OpenCurrentUserDirectory: failed to open current user directory. account={account}, path={userDirectoryPath}, error={errorMessage}");
        }

        /// <summary>
        /// Writes the current authentication snapshot's passport to a per-account preview file and
        /// opens it in the text viewer. It stops with a log at the first missing piece: storage
        /// identity, authentication service, snapshot, or non-blank passport. Only access and IO
        /// errors from writing are caught here.
        /// </summary>
        private void OpenPassportPreview()
        {
            var account = ResolveCurrentUserStorageIdentity();
            if (string.IsNullOrWhiteSpace(account))
            {
                LogHelper.Quote.LogWarn("OpenPassportPreview: current user account and user name are both empty.");
                return;
            }

            var authCenter = ServiceLocator.TryGetService<IAuthenticationService>();
            if (authCenter == null)
            {
                LogHelper.Quote.LogError("OpenPassportPreview: IAuthenticationService 未注册。");
                return;
            }

            if (!authCenter.TryGetCurrentGmsAuthSnapshot(out GmsAuthSnapshot snapshot, out string snapshotError))
            {
                LogHelper.Quote.LogError("OpenPassportPreview: failed to load current auth snapshot. error=" + snapshotError);
                return;
            }

            var passport = snapshot.Passport;
            if (string.IsNullOrWhiteSpace(passport))
            {
                LogHelper.Quote.LogWarn("OpenPassportPreview: current auth snapshot passport is empty.");
                return;
            }

            var passportPath = AppPaths.GetPassportPreviewPath(account);
            try
            {
                // WriteAllText replaces any earlier preview file. UTF8Encoding(false) writes no
                // byte order mark.
                File.WriteAllText(passportPath, passport, new UTF8Encoding(false));
                if (ExplorerHelper.TryOpenTextFile(passportPath, out var errorMessage))
                {
                    LogHelper.Quote.LogInfo($"OpenPassportPreview: opened passport preview. account={account}, path={passportPath}");
                    return;
                }

                LogHelper.Quote.LogError($"OpenPassportPreview: failed to open passport preview. account={account}, path={passportPath}, error={errorMessage}");
            }
            catch (UnauthorizedAccessException ex)
            {
                LogHelper.Quote.LogError($"OpenPassportPreview: access denied when writing passport preview. account={account}, path={passportPath}, error={ex}");
            }
            catch (IOException ex)
            {
                LogHelper.Quote.LogError($"OpenPassportPreview: io failure when writing passport preview. account={account}, path={passportPath}, error={ex}");
            }
        }

        /// <summary>
        /// A missing file returns silently without a log. Only a failure to open an existing file
        /// is logged.
        /// </summary>
        private static void OpenDiagnosticCacheFileIfExists(string cachePath, string debugCode)
        {
            if (!File.Exists(cachePath))
            {
                return;
            }

            if (ExplorerHelper.TryOpenTextFile(cachePath, out var errorMessage))
            {
                LogHelper.Quote.LogInfo($"OpenDiagnosticCacheFileIfExists: opened diagnostic cache. debugCode={debugCode}, path={cachePath}");
                return;
            }

            LogHelper.Quote.LogError($"OpenDiagnosticCacheFileIfExists: failed to open diagnostic cache. debugCode={debugCode}, path={cachePath}, error={errorMessage}");
        }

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
        /// Ignored when the message, its action URL or the shell window is missing. Feedback
        /// actions reuse the feedback browser at the detail-size constants. Browser-URL actions
        /// open a community-bridged window titled with the message title. Any other action kind
        /// matches no case and does nothing.
        /// </summary>
        private void OpenMessageCenterMessage(MessageCenterMessage message)
        {
            if (message == null || string.IsNullOrWhiteSpace(message.ActionUrl) || _mainWindow == null)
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
                        UserFeedbackDetailMinWindowWidth,
                        UserFeedbackDetailMinWindowHeight);
                    break;
                case MessageCenterActionKind.BrowserUrl:
                    GalvaRiaBrowserService.Open(
                        _mainWindow,
                        new GalvaRiaBrowserOptions(
                            message.ActionUrl,
                            message.Title,
                            "MessageCenter",
                            "Community",
                            CommunityMessageWindowWidth,
                            CommunityMessageWindowHeight,
                            CommunityMessageMinWindowWidth,
                            CommunityMessageMinWindowHeight,
                            GalvaRiaBrowserSurfaceStyle.White,
                            GalvaRiaDiscoverySkinMode.Auto,
                            GalvaRiaWebBridgeMode.Community));
                    break;
            }
        }

        /// <summary>
        /// Shared by the menu feedback entry and message-center feedback links. Only the URL and
        /// the size constants differ between the two, and a missing window or blank URL does
        /// nothing.
        /// </summary>
        private void OpenFeedbackBrowserWindow(string feedbackUrl, string title, double windowWidth, double windowHeight, double minWindowWidth, double minWindowHeight)
        {
            if (_mainWindow == null || string.IsNullOrWhiteSpace(feedbackUrl))
            {
                return;
            }

            GalvaRiaBrowserService.Open(_mainWindow, new GalvaRiaBrowserOptions(feedbackUrl, title, nameof(MainShellWindow), "UserFeedback", windowWidth, windowHeight, minWindowWidth, minWindowHeight, GalvaRiaBrowserSurfaceStyle.White, GalvaRiaDiscoverySkinMode.Auto, GalvaRiaWebBridgeMode.Feedback));
        }

        /// <summary>
        /// Sets the display name and clears the avatar, so the previous picture is not shown while
        /// loading. It then raises the version and starts the load without awaiting; the captured
        /// version lets ApplyMainWindowUserAvatarAsync drop results from older requests.
        /// </summary>
        private void ApplyMainWindowUserState()
        {
            if (_mainWindow == null)
            {
                return;
            }

            _mainWindow.TitleUserDisplayName = ResolveMainWindowUserDisplayName();
            _mainWindow.TitleUserAvatar = null;
            var requestVersion = Interlocked.Increment(ref _titleUserAvatarLoadVersion);
            _ = LoadMainWindowUserAvatarAsync(CurrentUser.UserId, requestVersion);
        }

        /// <summary>
        /// Precedence is account, then user name, then a fixed guest label, each taken only when it
        /// is not blank.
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
        /// 头像用户目录只允许使用描述性标识，禁止 userId 兜底。
        /// </summary>
        private static string ResolveCurrentUserStorageIdentity()
        {
            // Returns an empty string when no identity resolves. Callers treat an empty or blank
            // result as nothing to open.
            if (!CurrentUserStorageIdentity.TryResolve(out string userStorageIdentity))
            {
                return string.Empty;
            }

            return userStorageIdentity;
        }

        /// <summary>
        /// 创建用户头像下载客户端，请求头由 HttpCaptureDiagnostics 统一注入。
        /// </summary>
        private static HttpClient CreateUserAvatarHttpClient()
        {
            // Called once, from the static field initializer of UserAvatarHttpClient.
            return HttpCaptureDiagnostics.CreateClient("主窗口头像", UserAvatarRequestTimeout);
        }

        /// <summary>
        /// Every failure path ends in the bundled fallback image: an empty URL, a failed or empty
        /// download, and any exception, including the 5 s timeout and a decoding error. The chosen
        /// bitmap is applied through the UI dispatcher together with the request version.
        /// </summary>
        private async Task LoadMainWindowUserAvatarAsync(string userId, int requestVersion)
        {
            try
            {
                var avatarUrl = BuildUserAvatarUrl(userId);
                if (string.IsNullOrWhiteSpace(avatarUrl))
                {
                    await ApplyMainWindowFallbackAvatarAsync(userId, requestVersion, "头像地址为空");
                    return;
                }

                // After ConfigureAwait(false) the rest runs on the thread pool, which is why
                // applying the bitmap goes back through the UI dispatcher.
                var avatarBitmap = await DownloadUserAvatarBitmapAsync(avatarUrl).ConfigureAwait(false);
                if (avatarBitmap == null)
                {
                    await ApplyMainWindowFallbackAvatarAsync(userId, requestVersion, "远程头像为空");
                    return;
                }

                await ApplyMainWindowUserAvatarAsync(avatarBitmap, requestVersion);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.LoadMainWindowUserAvatarAsync: 加载头像失败: {ex}");
                await ApplyMainWindowFallbackAvatarAsync(userId, requestVersion, "头像下载异常");
            }
        }

        /// <summary>
        /// The folder part is the numeric user id modulo 10000, padded to four digits: 12345678
        /// gives "5678" and 42 gives "0042". The original id string, not the parsed number, fills
        /// the second slot. A non-numeric id is logged and yields an empty URL, which leads to the
        /// fallback image.
        /// </summary>
        private static string BuildUserAvatarUrl(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return string.Empty;
            }

            if (!long.TryParse(userId, out var parsedUserId))
            {
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.BuildUserAvatarUrl: 非法 userId，无法拼接头像地址。userId={userId}");
                return string.Empty;
            }

            var folderSuffix = $"{parsedUserId % 10000:0000}";
            return HttpEndpoints.Resolve(UrlType.UserAvatarUrl, folderSuffix, userId);
        }

        /// <summary>
        /// Returns once headers arrive, then reads the whole body as bytes. A non-success status or
        /// an empty body returns null, so the caller uses the fallback. A body that cannot be
        /// decoded throws from the Bitmap constructor into the caller's catch.
        /// </summary>
        private static async Task<Bitmap> DownloadUserAvatarBitmapAsync(string avatarUrl)
        {
            using var response = await UserAvatarHttpClient.GetAsync(avatarUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.DownloadUserAvatarBitmapAsync: 请求头像失败。status={(int)response.StatusCode}, url={avatarUrl}");
                return null;
            }

            var imageData = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (imageData.Length == 0)
            {
                LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.DownloadUserAvatarBitmapAsync: 头像响应为空。url={avatarUrl}");
                return null;
            }

            using var imageStream = new MemoryStream(imageData);
            return new Bitmap(imageStream);
        }

        /// <summary>
        /// Looks for the primary file name first and the legacy spelling second. It returns null,
        /// with a log, only when neither file exists.
        /// </summary>
        private static Bitmap LoadDefaultUserAvatarBitmap()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var primaryAvatarPath = Path.Combine(baseDirectory, UserAvatarResourceDirectoryName, UserAvatarImageResourceDirectoryName, UserAvatarFallbackFileName);
            var legacyAvatarPath = Path.Combine(baseDirectory, UserAvatarResourceDirectoryName, UserAvatarImageResourceDirectoryName, UserAvatarFallbackLegacyFileName);
            var avatarPath = File.Exists(primaryAvatarPath) ? primaryAvatarPath : legacyAvatarPath;
            if (!File.Exists(avatarPath))
            {
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.LoadDefaultUserAvatarBitmap: 默认头像文件不存在。primary={primaryAvatarPath}, fallback={legacyAvatarPath}");
                return null;
            }

            using var fileStream = File.OpenRead(avatarPath);
            return new Bitmap(fileStream);
        }

        private async Task ApplyMainWindowFallbackAvatarAsync(string userId, int requestVersion, string reason)
        {
            // The file is read on the thread pool. When no fallback file exists the avatar stays
            // cleared, as set by ApplyMainWindowUserState.
            var fallbackAvatarBitmap = await Task.Run(LoadDefaultUserAvatarBitmap).ConfigureAwait(false);
            if (fallbackAvatarBitmap == null)
            {
                LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.ApplyMainWindowFallbackAvatarAsync: 兜底头像为空，保持空头像。userId={userId}, reason={reason}");
                return;
            }

            LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.ApplyMainWindowFallbackAvatarAsync: 使用兜底头像。userId={userId}, reason={reason}");
            await ApplyMainWindowUserAvatarAsync(fallbackAvatarBitmap, requestVersion);
        }

        /// <summary>
        /// Runs on the UI thread. It skips a null window and any request whose version is no longer
        /// the latest, so only the newest load can set the title avatar.
        /// </summary>
        private async Task ApplyMainWindowUserAvatarAsync(Bitmap avatarBitmap, int requestVersion)
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_mainWindow == null || requestVersion != _titleUserAvatarLoadVersion)
                {
                    return;
                }

                _mainWindow.TitleUserAvatar = avatarBitmap;
            });
        }

        /// <summary>
        /// The Cbas action is reported before the URL check, so it is recorded even when no forum
        /// URL resolves.
        /// </summary>
        private void OpenCircleForumWindow()
        {
            if (_mainWindow == null)
            {
                return;
            }

            Cbas.ReportAction(AboutCbasPageName, "用户菜单", "圈子论坛");

            var circleUrl = HttpEndpoints.Resolve(UrlType.CircleUrl);
            if (string.IsNullOrWhiteSpace(circleUrl))
            {
                LogHelper.Quote.LogError("FuturesShellBootstrapper.OpenCircleForumWindow: CircleUrl 为空，无法打开圈子论坛。");
                return;
            }

            GalvaRiaBrowserService.Open(
                _mainWindow,
                new GalvaRiaBrowserOptions(
                    circleUrl,
                    "圈子论坛",
                    nameof(MainShellWindow),
                    "CircleForum",
                    CircleForumWindowWidth,
                    CircleForumWindowHeight,
                    CircleForumMinWindowWidth,
                    CircleForumMinWindowHeight,
                    GalvaRiaBrowserSurfaceStyle.White,
                    GalvaRiaDiscoverySkinMode.Auto,
                    GalvaRiaWebBridgeMode.None));
        }

        /// <summary>
        /// 统一处理行情账号切换。
        /// </summary>
        private void HandleSwitchAccountRequested()
        {
            // CompareExchange stores 1 only if the gate was 0 and returns the old value, so one
            // caller proceeds among simultaneous triggers from the community manager, SMS re-login
            // or the title menu. Every other caller is logged and ignored.
            if (Interlocked.CompareExchange(ref _switchAccountGate, 1, 0) != 0)
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper.HandleSwitchAccountRequested: 切换账号已在处理中，忽略重复触发。");
                return;
            }

            Cbas.ReportAction(AboutCbasPageName, "用户菜单", "切换账号");
            _ = HandleSwitchAccountRequestedAsync();
        }

        /// <summary>
        /// Turns off auto login so the new process opens at the login window, ends the draw-line
        /// sync session (a failure there logs only the exception type name), stops the GMS channel,
        /// and restarts on the UI thread. Only an exception caught here reopens the gate.
        /// </summary>
        private async Task HandleSwitchAccountRequestedAsync()
        {
            try
            {
                LoginManager.instance.SetAutoValue(false);
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper.HandleSwitchAccountRequestedAsync: 已关闭自动登录配置，准备重启返回登录窗。");
                var drawSync = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Chart.IDrawLineCloudSyncService>();
                if (drawSync != null)
                {
                    try { await drawSync.EndSessionAsync(); }
                    catch (Exception syncEx) { GalvaRia.Logging.LogHelper.Quote.LogError("[DrawLineSync][SessionEndFailed] reason=switch-account, error=" + syncEx.GetType().Name); }
                }
                await StopGmsChannelAsync("switch-account");
                await RestartApplicationOnUiThreadAsync();
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _switchAccountGate, 0);
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.HandleSwitchAccountRequestedAsync: 切换账号失败: {ex}");
            }
        }

        /// <summary>
        /// The Cbas report comes first and the whole body sits in try, so a failure to build or
        /// show the window is only logged.
        /// </summary>
        private void OpenAboutWindow()
        {
            try
            {
                Cbas.ReportAction(AboutCbasPageName, AboutCbasActionPath);

                if (_aboutWindow != null && _aboutWindow.IsVisible)
                {
                    _aboutWindow.Activate();
                    return;
                }

                _aboutWindow = new MainPageAboutWindow();
                _aboutWindow.Closed += (_, _) => _aboutWindow = null;
                _aboutWindow.ShowDetachedModeless(_mainWindow);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.OpenAboutWindow: 打开关于弹窗失败: {ex}");
            }
        }

        /// <summary>
        /// Reports the menu action at once and loads the agreement window without awaiting it.
        /// </summary>
        private void OpenUserAgreementWindow()
        {
            Cbas.ReportAction(AboutCbasPageName, "帮助", "用户协议");
            _ = OpenUserAgreementWindowAsync();
        }

        /// <summary>
        /// The opening flag blocks a second request while the text is still loading, before any
        /// window exists to activate. The finally block clears the flag on success and on failure.
        /// </summary>
        private async Task OpenUserAgreementWindowAsync()
        {
            if (_isOpeningUserAgreementWindow)
            {
                return;
            }

            if (_userAgreementWindow != null && _userAgreementWindow.IsVisible)
            {
                _userAgreementWindow.Activate();
                return;
            }

            _isOpeningUserAgreementWindow = true;
            try
            {
                var agreementText = await MainPageUserAgreementWindow.LoadAgreementTextAsync();
                _userAgreementWindow = new MainPageUserAgreementWindow(agreementText);
                _userAgreementWindow.Closed += (_, _) => _userAgreementWindow = null;
                _userAgreementWindow.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.OpenUserAgreementWindowAsync: 打开用户协议窗口失败: {ex}");
            }
            finally
            {
                _isOpeningUserAgreementWindow = false;
            }
        }

        /// <summary>
        /// Returns true when the trimmed text equals a debug code (ignoring case) and its action
        /// ran. A false return lets the text be handled as an ordinary search. Every match hides
        /// the search popup, clears and blurs the search box, runs its action, then posts one more
        /// hide at Background priority, which the UI dispatcher runs after higher-priority work
        /// already queued.
        /// </summary>
        private bool InterceptTitleSearchDebugCode(Control placementTarget, string searchText)
        {
            if (_mainWindow == null)
            {
                return false;
            }

            // Null search text becomes empty, which matches no code.
            var trimmedSearchText = searchText?.Trim() ?? string.Empty;
            // Codes restricted to inner users return false for other users, so the typed text
            // falls through to a normal search.
            if (RequiresInnerUserForDebugCode(trimmedSearchText) && !CurrentUser.IsInnerUser)
            {
                return false;
            }

            if (string.Equals(trimmedSearchText, QuotePacketCaptureDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenQuotePacketCaptureWindow();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, TradePacketCaptureDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Trade.LogInfo("FuturesShellBootstrapper: FINNEXDEBUGCODE2 matched, opening trade packet capture window.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenTradePacketCaptureWindow();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, ComponentLibraryDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXDEBUGCODEUI matched, opening component library window.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenComponentLibraryWindow();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, HttpReplaceDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXHTTPREPLACE matched, opening http replace debug window.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenHttpReplaceDebugWindow();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, DialogPreviewDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXDEBUGCODEPREVIEW matched, opening product theme visual gallery window.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenDialogPreviewWindow();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, RenderDiagnosticsDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXDEBUGCODERENDER matched, toggling render diagnostics overlay.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                // Toggles the render overlay inside the shell window rather than opening a
                // separate window. This code is not restricted to inner users.
                _mainWindow.ToggleRenderDiagnostics();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, LogDirectoryDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXLOGFILE matched, opening log directory.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenLogDirectory();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, CurrentUserDirectoryDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXUSERCONFIG matched, opening current user directory.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenCurrentUserDirectory();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, PassportDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXPASSPORT matched, opening passport preview.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenPassportPreview();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, MarketIniDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXMARKETINI matched, opening market decimal cache.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                // The market decimal rules cache opens only if the file exists. Otherwise nothing
                // happens and nothing is logged.
                OpenDiagnosticCacheFileIfExists(AppPaths.GetMarketDecimalRulesPath(), MarketIniDebugCode);
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, StockLinkDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXSTOCKLINK matched, opening StockLink cache.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenDiagnosticCacheFileIfExists(AppPaths.GetOptionTStockLinkPath(), StockLinkDebugCode);
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, MarketSessionSimDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: FINNEXDEBUGCODESERVERSIM matched, opening market session simulator window.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                OpenMarketSessionSimulatorWindow();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, CloudWarnMockPushDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: finnexdebugcloudwarnpush matched, dispatching mock cloud warn push.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                // Feeds a fabricated push into the GMS dispatcher, so the cloud-warning trigger
                // path runs without a server push.
                DispatchMockCloudWarnPush();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            if (string.Equals(trimmedSearchText, CloudWarnBatchMockPushDebugCode, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: finnexdebugcloudwarnbatch matched, dispatching batch mock cloud warn pushes.");
                _mainPage?.HideTitleSearchPopup();
                _mainWindow.TitleSearchText = string.Empty;
                _mainWindow.BlurTitleSearch();
                DispatchMockCloudWarnBatchPush();
                Dispatcher.UIThread.Post(() =>
                {
                    _mainPage?.HideTitleSearchPopup();
                }, DispatcherPriority.Background);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one mock envelope stamped with the current time and hands it to the GMS push
        /// dispatcher. A missing dispatcher is logged and nothing is sent.
        /// </summary>
        private void DispatchMockCloudWarnPush()
        {
            var pushDispatcher = ServiceLocator.TryGetService<IGmsPushDispatcher>();
            if (pushDispatcher == null)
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
        /// Sends three distinct envelopes with a shared trigger time, then sends pushA a second
        /// time with identical ids. The final log line records 3 unique pushes and 1 duplicate.
        /// </summary>
        private void DispatchMockCloudWarnBatchPush()
        {
            var pushDispatcher = ServiceLocator.TryGetService<IGmsPushDispatcher>();
            if (pushDispatcher == null)
            {
                LogHelper.Quote.LogError("[CloudWarn] Batch mock push skipped: IGmsPushDispatcher not registered.");
                return;
            }

            var triggerTime = DateTimeOffset.Now;
            var pushA = BuildMockCloudWarnPush(
                "68156802",
                "FG2601",
                BuildMockCloudWarnAlert("玻璃2601", "Crossing Up782.8"),
                triggerTime);
            var pushB = BuildMockCloudWarnPush(
                "68156803",
                "AG2608",
                BuildMockCloudWarnAlert("沪银2608", "Crossing Down8200"),
                triggerTime);
            var pushC = BuildMockCloudWarnPush(
                "68156804",
                "AU2608",
                BuildMockCloudWarnAlert("沪金2608", "Crossing Up790"),
                triggerTime);

            pushDispatcher.Dispatch(pushA);
            pushDispatcher.Dispatch(pushB);
            pushDispatcher.Dispatch(pushC);
            pushDispatcher.Dispatch(pushA);
            LogHelper.Quote.LogInfo("[CloudWarn] Batch mock push dispatched: uniqueCount=3, duplicateCount=1, duplicateNotifyId=68156802.");
        }

        /// <summary>
        /// Builds the envelope as JSON nested inside JSON: the alert fields are serialized into
        /// pushData, that string goes into the notification body, and the serialized body becomes
        /// the envelope's data. A receiver therefore parses each layer separately. The same body
        /// string fills Data, the serialized raw envelope fills RawBody, and the scalar properties
        /// repeat the raw envelope's values.
        /// </summary>
        private static GmsPushEnvelope BuildMockCloudWarnPush(
            string notifyId,
            string securityCode,
            string alert,
            DateTimeOffset triggerTime)
        {
            var pushData = new
            {
                alertType = 12.ToString(System.Globalization.CultureInfo.InvariantCulture),
                alertTime = triggerTime.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                marketCode = CloudWarnMockMarketCode,
                securityCode,
                alertTyp = CloudWarnMockAlertType
            };
            // SerializeObjectByModelOrThrow throws on failure, and nothing in the mock path
            // catches it.
            var pushDataJson = JsonHelper.SerializeObjectByModelOrThrow(pushData);
            var notifyBody = new
            {
                title = "预警通知",
                content = alert,
                notifyId,
                ajson = string.Empty,
                aurl = string.Empty,
                eventData = new { },
                pushData = pushDataJson,
                android = new
                {
                    channel_id = string.Empty,
                    sound_name = "pn.caf"
                },
                style = 1
            };
            var notifyBodyJson = JsonHelper.SerializeObjectByModelOrThrow(notifyBody);

            // The push id is a fixed prefix, the trigger time in Unix milliseconds, and the last
            // character of the notify id. Example: notify id 68156803 at time T gives prefix + T +
            // "3". Pushes in one batch share T, so only that last character tells their ids apart.
            var mockPushId = $"721773{triggerTime.ToUnixTimeMilliseconds()}{notifyId[^1]}";
            // The envelope's end time is 600 s after the trigger, in Unix seconds.
            var endTime = triggerTime.ToUnixTimeSeconds() + 600;
            var rawEnvelope = new
            {
                appId = GmsProtocolDefaults.AppId,
                packet = new { },
                clientUploadCustomize = new { offLineMsgFlag = "false" },
                data = notifyBodyJson,
                endTime,
                id = mockPushId,
                key = "999695",
                logType = 1,
                priority = 10,
                pushType = 1
            };
            var rawEnvelopeJson = JsonHelper.SerializeObjectByModelOrThrow(rawEnvelope);

            return new GmsPushEnvelope
            {
                AppId = GmsProtocolDefaults.AppId,
                PushType = 1,
                LogType = 1,
                Key = "999695",
                Id = mockPushId,
                EndTime = endTime,
                Priority = 10,
                Data = notifyBodyJson,
                RawBody = rawEnvelopeJson,
                ClientUploadCustomize = new Dictionary<string, string>
                {
                    ["offLineMsgFlag"] = "false"
                }
            };
        }

        /// <summary>
        /// The alert text is the security name followed by the condition. The mock builders pass it
        /// as the notification content.
        /// </summary>
        private static string BuildMockCloudWarnAlert(string securityName, string condition)
        {
            return $"Alert: {securityName}  价格{condition}";
        }

        /// <summary>
        /// Stores the service and ensures the runtime subscription before the presenter check, so
        /// both run even when the presenter already exists. The presenter is created once and reads
        /// _mainWindow through a lambda, so it always sees the current window.
        /// </summary>
        private void EnsureCloudWarnTriggerPresenter()
        {
            var cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
            if (cloudWarnService == null)
            {
                LogHelper.Quote.LogError("[CloudWarn] Trigger presenter skipped: ICloudWarnService not registered.");
                return;
            }

            _cloudWarnService = cloudWarnService;
            EnsureCloudWarnRuntimeSubscription(cloudWarnService);

            if (_cloudWarnTriggerPresenter != null)
            {
                return;
            }

            _cloudWarnTriggerPresenter = new CloudWarnTriggerPresenter(
                cloudWarnService,
                () => _mainWindow,
                OpenCloudWarnTriggeredResult);
        }

        private void EnsureApplePushActivationSubscription()
        {
            if (_applePushCloudWarnHistorySubscription != null)
            {
                return;
            }

            // A missing event bus is logged and the token stays null, so a later login tries to
            // subscribe again.
            var eventBus = ServiceLocator.TryGetService<CalreVioEventBus>();
            if (eventBus == null)
            {
                LogHelper.Quote.LogError("[ApplePush] 预警历史跳转订阅失败：CalreVioEventBus 未注册。");
                return;
            }

            _applePushCloudWarnHistorySubscription = eventBus.Subscribe<ApplePushCloudWarnHistoryRequestedEvent>(_ =>
            {
                OnApplePushCloudWarnHistoryRequested();
            });
        }

        /// <summary>
        /// Posting moves the work onto the UI thread, whichever thread published the event.
        /// </summary>
        private void OnApplePushCloudWarnHistoryRequested()
        {
            Dispatcher.UIThread.Post(TryOpenPendingApplePushCloudWarnHistory);
        }

        /// <summary>
        /// Acts only when the shell window is visible. It runs both after login and on each
        /// activation event, and opens the history only when the store hands out a non-null
        /// request.
        /// </summary>
        private void TryOpenPendingApplePushCloudWarnHistory()
        {
            if (_mainWindow == null || !_mainWindow.IsVisible)
            {
                return;
            }

            var activationStore = ServiceLocator.TryGetService<IApplePushActivationStore>();
            if (activationStore == null)
            {
                LogHelper.Quote.LogError("[ApplePush] 无法打开预警历史：IApplePushActivationStore 未注册。");
                return;
            }

            if (!activationStore.TryTakeCloudWarnHistoryRequest(out var notification)
                || notification is null)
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
        /// 预警运行时事件订阅只在本地预警服务可用时建立一次，
        /// 确保 H5 保持常驻时，创建 / 修改 / 删除 / 画线预警查询等事件能收到原生刷新通知。
        /// </summary>
        private void EnsureCloudWarnRuntimeSubscription(ICloudWarnService cloudWarnService)
        {
            // The flag prevents double subscription. DisposeCloudWarnRuntimeSubscription clears it
            // only while detaching from the stored service.
            if (_isCloudWarnRuntimeSubscribed)
            {
                return;
            }

            cloudWarnService.CloudWarnTriggered += OnCloudWarnTriggeredForWeb;
            cloudWarnService.CloudWarnDataAltered += OnCloudWarnDataAlteredForWeb;
            cloudWarnService.LocalDrawingPriceWarnsChanged += OnCloudWarnDrawingPriceWarnsChangedForWeb;
            // The subscription token is kept so disposal can end the indicator push subscription
            // along with the service events.
            _indicatorCustomPushSubscription = GalvaRiaEventBus.Shared.Subscribe<IndicatorCustomPushedEvent>(eventData =>
            {
                OnIndicatorCustomPushForWeb(eventData.Data);
            });
            _isCloudWarnRuntimeSubscribed = true;
        }

        /// <summary>
        /// Detaches from _cloudWarnService, the instance stored just before the attach in
        /// EnsureCloudWarnTriggerPresenter, so the handlers leave the same service they were added
        /// to.
        /// </summary>
        private void DisposeCloudWarnRuntimeSubscription()
        {
            if (!_isCloudWarnRuntimeSubscribed || _cloudWarnService == null)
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
        /// Each handler ending in ForWeb sends a native event as a script to the reusable browser
        /// window keyed by the CloudWarn name. The returned flag, logged at debug level, shows
        /// whether such a window took the script. Exceptions are caught and logged, so none
        /// propagates into the service that raised the event.
        /// </summary>
        private void OnCloudWarnTriggeredForWeb(CloudWarnTriggerNotification notification)
        {
            try
            {
                // The trigger type is converted to its protocol value before being placed in the
                // script and its argument object.
                var triggerType = CloudWarnTriggerTypeProtocol.ToProtocolValue(notification.TriggerType);
                var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                    nameof(CloudWarn),
                    GalvaRiaCloudWarnRuntimeProtocol.BuildTriggerMessageScript(triggerType),
                    "triggerMessage",
                    new { triggerType });
                LogHelper.Quote.LogDebug($"[CloudWarn] H5 triggerMessage dispatched={dispatched}, type={triggerType}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CloudWarn] H5 triggerMessage dispatch failed: error={ex}");
            }
        }

        private void OnCloudWarnDataAlteredForWeb()
        {
            try
            {
                var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                    nameof(CloudWarn),
                    GalvaRiaCloudWarnRuntimeProtocol.BuildAlterMessageScript(),
                    "alterMessage");
                LogHelper.Quote.LogDebug($"[CloudWarn] H5 alterMessage dispatched={dispatched}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CloudWarn] H5 alterMessage dispatch failed: error={ex}");
            }
        }

        private void OnCloudWarnDrawingPriceWarnsChangedForWeb(Security security)
        {
            try
            {
                var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                    nameof(CloudWarn),
                    GalvaRiaCloudWarnRuntimeProtocol.BuildUpdateDrawLineWarningScript(),
                    "updateDrawLineWarning",
                    new { security = security.ToString() });
                LogHelper.Quote.LogDebug($"[CloudWarn] H5 updateDrawLineWarning dispatched={dispatched}, security={security}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CloudWarn] H5 updateDrawLineWarning dispatch failed: security={security}, error={ex}");
            }
        }

        /// <summary>
        /// The pushed data is not read. Any indicator custom push sends the close-alert-dialog
        /// script.
        /// </summary>
        private void OnIndicatorCustomPushForWeb(string data)
        {
            try
            {
                var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                    nameof(CloudWarn),
                    GalvaRiaCloudWarnRuntimeProtocol.BuildCloseAlertDialogScript(),
                    "closeAlertDialog");
                LogHelper.Quote.LogDebug($"[CloudWarn] H5 closeAlertDialog dispatched={dispatched}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CloudWarn] H5 closeAlertDialog dispatch failed: error={ex}");
            }
        }

        /// <summary>
        /// Keeps an open warning page on the security selected in the workspace. An invalid
        /// security is ignored, the code stands in for a missing display name, and both the
        /// converted market id and the raw market string are sent.
        /// </summary>
        private void OnMainPageSecuritySelectionChanged(Security security)
        {
            try
            {
                if (Security.IsNullOrBad(security))
                {
                    return;
                }

                var code = security.Code.ToString();
                var displayName = CodeDBManager.GetSecurityName(code, security.Market);
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = code;
                }

                var webMarketId = MarketEx.GetOldIdOrNewMarket(security.Market);
                var webMarketCode = security.Market.ToString();
                var dispatched = GalvaRiaBrowserService.TryExecuteScriptOnReusableWindow(
                    nameof(CloudWarn),
                    GalvaRiaCloudWarnRuntimeProtocol.BuildSwitchContractScript(code, webMarketId, displayName, webMarketCode),
                    "switchContract",
                    new { code, marketId = webMarketId, name = displayName, marketCode = webMarketCode });
                LogHelper.Quote.LogDebug($"[CloudWarn] H5 switchContract dispatched={dispatched}, code={code}, marketId={webMarketId}, marketCode={webMarketCode}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CloudWarn] H5 switchContract dispatch failed: security={security}, error={ex}");
            }
        }

        /// <summary>
        /// Opens the warning page on its history route for a triggered notification. It needs the
        /// shell window, the service, a valid security built from the notification, and a market in
        /// the supported set; an unsupported market shows a warning prompt instead. The
        /// notification code, when not blank, is the display name. The ready script switches
        /// contract and route, without add-warn and without a trigger message.
        /// </summary>
        private void OpenCloudWarnTriggeredResult(CloudWarnTriggerNotification notification)
        {
            if (_mainWindow == null)
            {
                return;
            }

            var cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
            if (cloudWarnService == null)
            {
                LogHelper.Quote.LogError("[CloudWarn] Open trigger result failed: service not registered, warnId=" + notification.WarnId);
                return;
            }

            if (!TryCreateCloudWarnTriggerSecurity(notification, out var security))
            {
                LogHelper.Quote.LogWarn($"[CloudWarn] Open trigger result skipped: missing security, warnId={notification.WarnId}, market={notification.MarketId}, code={notification.Code}");
                return;
            }

            if (!TryGetCloudWarnWebMarketId(security, out var webMarketId))
            {
                LogHelper.Quote.LogWarn($"[CloudWarn] Open trigger result skipped: unsupported H5 market, warnId={notification.WarnId}, security={security}, marketCode={security.Market}");
                GalvaRiaGlobalPromptService.ShowWarning("当前合约暂不支持云端预警", $"网页预警暂不支持市场 {security.Market}", null, null, null, _mainWindow);
                return;
            }

            WindowActivationHelper.BringToFront(_mainWindow);

            const string route = "history";
            var displayName = string.IsNullOrWhiteSpace(notification.Code)
                ? security.Code.ToString()
                : notification.Code;
            var url = cloudWarnService.BuildManageUrl(security, displayName, false, ResolveCloudWarnThemeMode());
            // The security state refresh is started without awaiting it, before the browser window
            // opens.
            _ = cloudWarnService.RefreshSecurityStateAsync(security);
            var readyScript = ResolveCloudWarnNavigationScript(
                security,
                displayName,
                webMarketId,
                openAddWarn: false,
                routePath: route,
                triggerType: null);
            LogHelper.Quote.LogInfo($"[CloudWarn] Open trigger result: warnId={notification.WarnId}, security={security}, webMarketId={webMarketId}, marketCode={security.Market}, route={route}");
            GalvaRiaBrowserService.Open(
                _mainWindow,
                new GalvaRiaBrowserOptions(
                    url,
                    "云端预警",
                    nameof(CloudWarn),
                    nameof(CloudWarn),
                    CloudWarnWindowWidth,
                    CloudWarnWindowHeight,
                    CloudWarnWindowWidth,
                    CloudWarnWindowHeight,
                    ResolveBrowserSurfaceStyle(),
                    GalvaRiaDiscoverySkinMode.Auto,
                    GalvaRiaWebBridgeMode.CloudWarn,
                    WindowChromeStyle: GalvaRiaBrowserWindowChromeStyle.Standard,
                    InitialNavigationCompletedScript: readyScript));
        }

        /// <summary>
        /// Both fields are trimmed before building the security. A blank market id or code yields
        /// BadSecurity and false.
        /// </summary>
        private static bool TryCreateCloudWarnTriggerSecurity(CloudWarnTriggerNotification notification, out Security security)
        {
            if (!string.IsNullOrWhiteSpace(notification.MarketId) && !string.IsNullOrWhiteSpace(notification.Code))
            {
                security = new Security(notification.MarketId.Trim(), notification.Code.Trim());
                return !Security.IsNullOrBad(security);
            }

            security = Security.BadSecurity;
            return false;
        }

        /// <summary>
        /// These five codes need an inner user. All other debug codes run for any user.
        /// </summary>
        private static bool RequiresInnerUserForDebugCode(string searchText)
        {
            return string.Equals(searchText, PassportDebugCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(searchText, HttpReplaceDebugCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(searchText, MarketSessionSimDebugCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(searchText, QuotePacketCaptureDebugCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(searchText, TradePacketCaptureDebugCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ??= keeps a reference resolved earlier. If the service is missing the flag stays false,
        /// so the next call tries again.
        /// </summary>
        private void EnsureReconnectTipSubscription()
        {
            if (_isReconnectTipSubscribed)
            {
                return;
            }

            _quoteReconnectNotificationService ??= ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
            if (_quoteReconnectNotificationService == null)
            {
                LogHelper.Quote.LogError("EnsureReconnectTipSubscription: IQuoteReconnectNotificationService 未注册");
                return;
            }

            _quoteReconnectNotificationService.ReconnectTipRequested += OnQuoteReconnectTipRequested;
            _isReconnectTipSubscribed = true;
        }

        /// <summary>
        /// Attaches activation tracking once per shell window. OnMainWindowClosed detaches it and
        /// clears the pending deactivation time.
        /// </summary>
        private void EnsureMainWindowActivationSubscription()
        {
            if (_isMainWindowActivationSubscribed || _mainWindow == null)
            {
                return;
            }

            _mainWindow.Activated += OnMainWindowActivated;
            _mainWindow.Deactivated += OnMainWindowDeactivated;
            _isMainWindowActivationSubscribed = true;
        }

        private void OnMainWindowDeactivated(object sender, EventArgs e)
        {
            try
            {
                _mainWindowDeactivatedUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.OnMainWindowDeactivated failed: {ex}");
            }
        }

        /// <summary>
        /// Example: deactivated at T and activated at T plus 45 min gives 45 min, which is at least
        /// the 30 min threshold, so the service is asked to notify; after only 10 min nothing
        /// happens. The stored time is cleared first, so a second Activated with no Deactivated in
        /// between is ignored.
        /// </summary>
        private void OnMainWindowActivated(object sender, EventArgs e)
        {
            try
            {
                if (!_mainWindowDeactivatedUtc.HasValue)
                {
                    return;
                }

                var deactivatedUtc = _mainWindowDeactivatedUtc.Value;
                _mainWindowDeactivatedUtc = null;
                var activatedUtc = DateTime.UtcNow;
                var inactiveDuration = activatedUtc - deactivatedUtc;
                if (inactiveDuration < MainWindowForegroundResumeThreshold)
                {
                    return;
                }

                _quoteReconnectNotificationService ??= ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
                if (_quoteReconnectNotificationService == null)
                {
                    LogHelper.Quote.LogError($"FuturesShellBootstrapper.OnMainWindowActivated: IQuoteReconnectNotificationService 未注册, inactiveMs={(long)inactiveDuration.TotalMilliseconds}, thresholdMs={(long)MainWindowForegroundResumeThreshold.TotalMilliseconds}");
                    return;
                }

                var notified = _quoteReconnectNotificationService.TryNotifyForegroundResumeRecovered(inactiveDuration);
                LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.OnMainWindowActivated: inactiveMs={(long)inactiveDuration.TotalMilliseconds}, thresholdMs={(long)MainWindowForegroundResumeThreshold.TotalMilliseconds}, deactivatedUtc={deactivatedUtc:O}, activatedUtc={activatedUtc:O}, foregroundResumeNotified={notified}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.OnMainWindowActivated failed: {ex}");
            }
        }

        private void EnsureTradeReconnectSubscription()
        {
            if (_isTradeReconnectSubscribed)
            {
                return;
            }

            // Unlike the quote services, this one is looked up again on every attempt rather than
            // kept with ??=.
            _tradeReconnectNotificationService = ServiceLocator.TryGetService<ITradeReconnectNotificationService>();
            if (_tradeReconnectNotificationService == null)
            {
                LogHelper.Trade.LogError("EnsureTradeReconnectSubscription: ITradeReconnectNotificationService 未注册");
                return;
            }

            _tradeReconnectNotificationService.TradeConnectionStateChanged += OnTradeConnectionStateChanged;
            _isTradeReconnectSubscribed = true;
        }

        /// <summary>
        /// Attached from HandleLoginSuccess before the quote connection is confirmed, so kicks are
        /// handled even while the login window is still shown.
        /// </summary>
        private void EnsureKickUserSubscription()
        {
            if (_isKickUserSubscribed)
            {
                return;
            }

            _quoteKickUserNotificationService ??= ServiceLocator.TryGetService<IQuoteKickUserNotificationService>();
            if (_quoteKickUserNotificationService == null)
            {
                LogHelper.Quote.LogError("EnsureKickUserSubscription: IQuoteKickUserNotificationService 未注册");
                return;
            }

            _quoteKickUserNotificationService.KickUsers += OnKickUsersReceived;
            _isKickUserSubscribed = true;
        }

        private void EnsurePostTradeLoginFlowSubscription()
        {
            if (_isPostTradeLoginFlowSubscribed)
            {
                return;
            }

            // Hooks the trade manager's current-account change. A missing trade service is logged
            // and the flag stays false, so a later login retries.
            var tradeCallerManager = ServiceLocator.TryGetService<ITrade>()?.TradeCallerManagerService;
            if (tradeCallerManager == null)
            {
                LogHelper.Trade.LogError("EnsurePostTradeLoginFlowSubscription: ITrade/TradeCallerManager 未就绪，post-login 流程未挂载");
                return;
            }

            tradeCallerManager.CurrentAccountChanged += OnCurrentAccountChangedRunPostLoginFlow;
            _isPostTradeLoginFlowSubscribed = true;
        }

        /// <summary>
        /// async void because it is an event handler. The whole body is inside try/catch, since an
        /// exception escaping an async void method cannot be caught by the code that raised the
        /// event. The argument is only checked for null; the account actually used is read again
        /// from the trade manager.
        /// </summary>
        private async void OnCurrentAccountChangedRunPostLoginFlow(BrokerAccount account)
        {
            try
            {
                if (account == null)
                {
                    return;
                }

                var trade = ServiceLocator.TryGetService<ITrade>();
                var tradeCallerManager = trade?.TradeCallerManagerService;
                var currentAccount = tradeCallerManager?.CurrentAccount;
                var tradeHelper = trade?.TradeHelperService;
                if (currentAccount == null || tradeHelper == null)
                {
                    return;
                }

                // A null user id is passed on as an empty string.
                var currentUserIdForPostLogin = CurrentUser.UserId ?? string.Empty;

                await TradePostLoginFlow.RunAsync(
                    currentAccount,
                    tradeHelper,
                    currentUserIdForPostLogin,
                    () => _mainWindow,
                    onBlockingDialogRejected: () =>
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
                    })
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"OnCurrentAccountChangedRunPostLoginFlow exception: {ex}");
            }
        }

        /// <summary>
        /// The replacement account is chosen from the list before logout: the first non-null
        /// account other than the current one. Example: with A current and B, C also signed in, A
        /// is logged out and B becomes current. If logout returns false, nothing is switched.
        /// </summary>
        private void ExitCurrentTradeAccountAfterSettlementRejected()
        {
            var tradeCallerManager = ServiceLocator.TryGetService<ITrade>()?.TradeCallerManagerService;
            var currentAccount = tradeCallerManager?.CurrentAccount;
            if (tradeCallerManager == null || currentAccount == null)
            {
                LogHelper.Trade.LogWarn("ExitCurrentTradeAccountAfterSettlementRejected: 当前交易账户为空，忽略退出请求。");
                return;
            }

            var fallbackAccount = tradeCallerManager.GetAccounts()?.FirstOrDefault(item => item != null && item != currentAccount);
            if (!tradeCallerManager.Logout(currentAccount, false))
            {
                LogHelper.Trade.LogWarn($"ExitCurrentTradeAccountAfterSettlementRejected: 移除当前交易账户失败，account={currentAccount}");
                return;
            }

            if (fallbackAccount != null)
            {
                tradeCallerManager.SetCurrentAccount(fallbackAccount, true);
                LogHelper.Trade.LogInfo($"ExitCurrentTradeAccountAfterSettlementRejected: 已退出当前交易账户并切换到新的当前账户，from={currentAccount}, to={fallbackAccount}");
                return;
            }

            LogHelper.Trade.LogInfo($"ExitCurrentTradeAccountAfterSettlementRejected: 已退出当前交易账户，当前无其它已登录交易账户。account={currentAccount}");
        }

        /// <summary>
        /// Logs the raw kick and hands it to HandleKickUsersAsync without awaiting; that method
        /// catches its own errors.
        /// </summary>
        private void OnKickUsersReceived(string kickInfo, string sessionTag)
        {
            LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.OnKickUsersReceived: kickInfo={kickInfo}, sessionTag={sessionTag}");
            _ = HandleKickUsersAsync(kickInfo, sessionTag);
        }

        /// <summary>
        /// Continues only for a kick whose parsed ACTION and ERRORMSG match the downgrade
        /// constants, one kick at a time through the gate. It stops auto reconnect, builds the
        /// downgrade details and stores them in RightDownManager, waits 3 s, and shows the dialog.
        /// Only a confirmation saves the reduced level and restarts. A decline, an empty detail
        /// list or an exception leaves the process running, and finally always reopens the gate.
        /// </summary>
        private async Task HandleKickUsersAsync(string kickInfo, string sessionTag)
        {
            if (!TryParseKickInfo(kickInfo, out var action, out var errorMessage))
            {
                return;
            }

            if (!string.Equals(action, RightDownKickAction, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(errorMessage, RightDownKickErrorMessage, StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Quote.LogInfo($"FuturesShellBootstrapper: 忽略非降权 Kick 消息。action={action}, errorMessage={errorMessage}, kickInfo={kickInfo}");
                return;
            }

            if (Interlocked.CompareExchange(ref _rightDownDialogGate, 1, 0) != 0)
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper: 降权弹窗已在处理中，忽略重复 Kick 消息。");
                return;
            }

            try
            {
                _quoteKickUserNotificationService ??= ServiceLocator.TryGetService<IQuoteKickUserNotificationService>();
                if (_quoteKickUserNotificationService != null)
                {
                    // Auto reconnect is stopped before the details are built, so it stays stopped
                    // even if a later step fails or the dialog is declined.
                    _quoteKickUserNotificationService.IsStopAutoConnected = true;
                    LogHelper.Quote.LogInfo("FuturesShellBootstrapper.HandleKickUsersAsync: 已设置 IsStopAutoConnected=true，阻止后续自动重连。");
                }

                var rightDownInfo = await BuildRightDownInfoAsync(sessionTag);
                // Only the list of downgrade codes decides whether details exist. The message map
                // is not checked here.
                if (rightDownInfo == null || rightDownInfo.RightDownInfo.Count == 0)
                {
                    LogHelper.Quote.LogError($"FuturesShellBootstrapper: 降权 Kick 已识别，但未能构造降权明细。tag={sessionTag}");
                    return;
                }

                RightDownManager.Instance.ReduceLevelToWrite = rightDownInfo;
                LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.HandleKickUsersAsync: 收到 Level 2 降权通知。user={rightDownInfo.Account}, rights={string.Join(",", rightDownInfo.RightDownInfo)}, messages={string.Join(" | ", rightDownInfo.RightDownMessage.Select(item => item.Key + "->" + item.Value))}");

                await Task.Delay(RightDownDialogDelayMs);
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper.HandleKickUsersAsync: 延时结束，准备展示降权弹窗。");
                var confirmed = await ShowRightDownDialogAsync(rightDownInfo);
                if (!confirmed)
                {
                    LogHelper.Quote.LogInfo("FuturesShellBootstrapper: 降权弹窗未确认，已放弃本轮重启。");
                    return;
                }

                LogHelper.Quote.LogInfo("FuturesShellBootstrapper.HandleKickUsersAsync: 用户已确认降权弹窗，准备落盘并重启。");

                RightDownManager.Instance.SaveReduceLevel();
                await RestartApplicationOnUiThreadAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"FuturesShellBootstrapper.HandleKickUsersAsync: 处理降权 Kick 失败: {ex}");
            }
            finally
            {
                Interlocked.Exchange(ref _rightDownDialogGate, 0);
            }
        }

        /// <summary>
        /// Needs the authentication service and a non-blank user name; otherwise it returns null.
        /// The session tag is a comma list. Both "16" and "32" add the fixed HS entry, and both
        /// "64" and "128" mark a futures downgrade that reads remote operation config. Example:
        /// "16, 32,64" adds HS only, "64,128" adds futures codes only, and "8" returns an object
        /// with empty lists, which the caller treats as failure.
        /// </summary>
        private static async Task<RightDown> BuildRightDownInfoAsync(string sessionTag)
        {
            var authCenter = ServiceLocator.TryGetService<IAuthenticationService>();
            if (authCenter == null)
            {
                LogHelper.Quote.LogError("BuildRightDownInfoAsync: IAuthenticationService 未注册");
                return null;
            }

            if (string.IsNullOrWhiteSpace(authCenter.UserName))
            {
                LogHelper.Quote.LogError("BuildRightDownInfoAsync: 当前用户为空，无法构造降权信息");
                return null;
            }

            var normalizedTags = string.IsNullOrWhiteSpace(sessionTag)
                ? Array.Empty<string>()
                : sessionTag.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var isHsRightDown = normalizedTags.Contains("16") && normalizedTags.Contains("32");
            var isFutureRightDown = normalizedTags.Contains("64") && normalizedTags.Contains("128");
            LogHelper.Quote.LogInfo($"BuildRightDownInfoAsync: user={authCenter.UserName}, sessionTag={sessionTag}, parsedTags={string.Join(",", normalizedTags)}, isHsRightDown={isHsRightDown}, isFutureRightDown={isFutureRightDown}");

            var rightDownInfo = new RightDown
            {
                Account = authCenter.UserName
            };

            if (isHsRightDown)
            {
                rightDownInfo.RightDownInfo.Add("HS_L2");
                rightDownInfo.RightDownMessage["沪深Level-2"] = "沪深Level-1";
                LogHelper.Quote.LogInfo("BuildRightDownInfoAsync: 命中沪深 L2 降权。");
            }

            // Without the futures pair the method returns here, carrying at most the HS entry.
            if (!isFutureRightDown)
            {
                if (rightDownInfo.RightDownInfo.Count == 0)
                {
                    LogHelper.Quote.LogInfo("BuildRightDownInfoAsync: 当前 Kick tag 不匹配已知降权市场。tag=" + sessionTag);
                }

                return rightDownInfo;
            }

            await OperationManager.Getinstance().InitOperationUrl();

            var futureRightDownConfig = await OperationManager.Getinstance().GetOperationConfig(FutureOperationType.FutureRightDown);
            // The config must exist, have IsAvailable equal to 1, and hold a non-blank value.
            // Otherwise the method returns what it has, which may be the HS entry only.
            if (futureRightDownConfig == null || futureRightDownConfig.IsAvailable != 1 || string.IsNullOrWhiteSpace(futureRightDownConfig.Value))
            {
                LogHelper.Quote.LogError("BuildRightDownInfoAsync: FutureRightDown 配置缺失，无法确认期货降权市场。");
                return rightDownInfo;
            }

            // The comma-separated codes are trimmed, empty entries dropped, and duplicates removed
            // ignoring case: "A_L2, a_l2,B_L2" gives A_L2 and B_L2.
            var rightDownCodes = futureRightDownConfig.Value
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            rightDownInfo.RightDownInfo.AddRange(rightDownCodes);
            LogHelper.Quote.LogInfo("BuildRightDownInfoAsync: FutureRightDown value=" + futureRightDownConfig.Value + ", parsedCodes=" + string.Join(",", rightDownCodes));

            // The info value is a semicolon list of four comma fields: two integers, a from-label
            // and a to-label. An entry is used only if it has exactly four fields, both integers
            // parse, and the user holds that permission pair. A later entry with the same
            // from-label overwrites an earlier one.
            var futureRightDownInfoConfig = await OperationManager.Getinstance().GetOperationConfig(FutureOperationType.FutureRightDownInfo);
            if (!string.IsNullOrWhiteSpace(futureRightDownInfoConfig?.Value))
            {
                LogHelper.Quote.LogInfo("BuildRightDownInfoAsync: FutureRightDownInfo rawValue=" + futureRightDownInfoConfig.Value);
                foreach (var item in futureRightDownInfoConfig.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var fields = item.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (fields.Length != 4 || !int.TryParse(fields[0], out var fTypeId) || !int.TryParse(fields[1], out var authTypeId))
                    {
                        continue;
                    }

                    if (!authCenter.UserPermission.HasPermission(fTypeId, authTypeId))
                    {
                        continue;
                    }

                    rightDownInfo.RightDownMessage[fields[2]] = fields[3];
                    LogHelper.Quote.LogInfo($"BuildRightDownInfoAsync: matchedPermission={fTypeId}-{authTypeId}, message={fields[2]}->{fields[3]}");
                }
            }

            // Generated labels fill the message map only when it is still empty. An HS message
            // added earlier therefore also prevents them.
            if (rightDownInfo.RightDownMessage.Count == 0)
            {
                foreach (var rightDownCode in rightDownCodes)
                {
                    var fromLabel = FormatRightDownLabel(rightDownCode, false);
                    var toLabel = FormatRightDownLabel(rightDownCode, true);
                    rightDownInfo.RightDownMessage[fromLabel] = toLabel;
                }
            }

            LogHelper.Quote.LogInfo($"BuildRightDownInfoAsync: finalRightDownList={string.Join(",", rightDownInfo.RightDownInfo)}, messageCount={rightDownInfo.RightDownMessage.Count}");

            return rightDownInfo;
        }

        /// <summary>
        /// HS_L2 maps to the fixed HS labels. Any other code loses a trailing _L2, has underscores
        /// turned into spaces, and gets a level suffix: "AB_CD_L2" gives "AB CD Level-2" and "AB CD
        /// Level-1". A code that is only "_L2" or null becomes "Level 2" plus the suffix.
        /// </summary>
        private static string FormatRightDownLabel(string rightDownCode, bool isLevel1)
        {
            if (string.Equals(rightDownCode, "HS_L2", StringComparison.OrdinalIgnoreCase))
            {
                return isLevel1 ? "沪深Level-1" : "沪深Level-2";
            }

            var baseName = rightDownCode ?? string.Empty;
            if (baseName.EndsWith("_L2", StringComparison.OrdinalIgnoreCase))
            {
                baseName = baseName[..^3];
            }

            baseName = baseName.Replace('_', ' ').Trim();
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = "Level 2";
            }

            return $"{baseName} {(isLevel1 ? "Level-1" : "Level-2")}";
        }

        /// <summary>
        /// Prefers the shell window when it is visible, otherwise the lifetime's current main
        /// window, such as the login window, and otherwise null.
        /// </summary>
        private Window GetRightDownOwnerWindow()
        {
            if (_mainWindow != null && _mainWindow.IsVisible)
            {
                return _mainWindow;
            }

            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                return lifetime.MainWindow;
            }

            return null;
        }

        /// <summary>
        /// The dialog is created on the UI thread, but its task is awaited outside InvokeAsync, so
        /// the UI call returns as soon as the dialog is shown rather than when it closes.
        /// </summary>
        private async Task<bool> ShowRightDownDialogAsync(RightDown rightDownInfo)
        {
            Task<bool> dialogTask = null;
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                LogHelper.Quote.LogInfo("FuturesShellBootstrapper.ShowRightDownDialogAsync: owner=" + (GetRightDownOwnerWindow()?.GetType().Name ?? "null") + ", rightDownList=" + string.Join(",", rightDownInfo.RightDownInfo));
                dialogTask = RightDownDialog.ShowAsync(GetRightDownOwnerWindow(), rightDownInfo);
            });
            var result = await dialogTask;
            LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.ShowRightDownDialogAsync: confirmed={result}");
            return result;
        }

        /// <summary>
        /// Marshalled to the UI thread because restarting shuts down the Avalonia desktop lifetime.
        /// </summary>
        private static async Task RestartApplicationOnUiThreadAsync()
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                RestartApplication();
            });
        }

        /// <summary>
        /// The new process is started before the current one shuts down, and shutdown happens only
        /// when Start returns a process. A blank ProcessPath or a null process leaves this instance
        /// running. Any exception is logged here and not rethrown to the caller.
        /// </summary>
        private static void RestartApplication()
        {
            try
            {
                var processPath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(processPath))
                {
                    LogHelper.Quote.LogError("RestartApplication: Environment.ProcessPath 为空，无法重启客户端。");
                    return;
                }

                // The first element of GetCommandLineArgs is the program itself, so only the
                // elements after it are forwarded as arguments.
                var currentArgs = Environment.GetCommandLineArgs();
                var startInfo = CreateRestartStartInfo(processPath, currentArgs);

                LogHelper.Quote.LogInfo($"RestartApplication: fileName={startInfo.FileName}, processPath={processPath}, restartArgs={string.Join(" ", startInfo.ArgumentList)}, originalArgs={string.Join(" ", currentArgs.Skip(1))}, debuggerAttached={Debugger.IsAttached}");
                // The using statement disposes only this Process object; the new process keeps
                // running.
                using var startedProcess = Process.Start(startInfo);
                if (startedProcess == null)
                {
                    LogHelper.Quote.LogError("RestartApplication: Process.Start 返回 null，已取消关闭当前客户端。");
                    return;
                }

                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    LogHelper.Quote.LogInfo("RestartApplication: 新进程已拉起，准备关闭当前桌面生命周期。");
                    // ShutdownMode=OnMainWindowClose 只会向已打开主窗口投递 Close。
                    // 重启前仍需显式完成生命周期关闭，避免旧进程因 Shutdown 请求未传递而残留。
                    lifetime.Shutdown();
                    return;
                }

                // Reached only when no classic desktop lifetime exists, so the process exits
                // directly.
                LogHelper.Quote.LogInfo("RestartApplication: 未获取到桌面生命周期，直接退出当前进程。");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"RestartApplication: 重启客户端失败: {ex}");
            }
        }

        /// <summary>
        /// Picks one of three launch forms. On Windows under the dotnet host it runs dotnet with
        /// the managed dll and the original arguments. On macOS inside a bundle it runs "open -n
        /// &lt;bundle&gt; --args ...", so a new instance starts even though this one is running.
        /// Otherwise it starts the executable itself with shell execute.
        /// </summary>
        private static ProcessStartInfo CreateRestartStartInfo(string processPath, string[] currentArgs)
        {
            if (OperatingSystem.IsWindows() && IsDotnetHostLaunch(processPath, currentArgs, out var managedDllPath))
            {
                var windowsDotnetStartInfo = new ProcessStartInfo
                {
                    FileName = processPath,
                    WorkingDirectory = AppContext.BaseDirectory,
                    UseShellExecute = false
                };

                windowsDotnetStartInfo.ArgumentList.Add(managedDllPath);
                // Starts at 1 because element 0 is the dll path, which was already added.
                for (var i = 1; i < currentArgs.Length; i++)
                {
                    windowsDotnetStartInfo.ArgumentList.Add(currentArgs[i]);
                }

                return windowsDotnetStartInfo;
            }

            if (OperatingSystem.IsMacOS())
            {
                var appBundlePath = TryGetMacAppBundlePath(processPath);
                if (!string.IsNullOrEmpty(appBundlePath))
                {
                    var bundleStartInfo = new ProcessStartInfo
                    {
                        FileName = "open",
                        WorkingDirectory = AppContext.BaseDirectory,
                        UseShellExecute = false
                    };

                    bundleStartInfo.ArgumentList.Add("-n");
                    bundleStartInfo.ArgumentList.Add(appBundlePath);
                    // "--args" is added only when there are arguments to pass. Example: args [X,
                    // --a] gives "open -n /Apps/X.app --args --a".
                    if (currentArgs.Length > 1)
                    {
                        bundleStartInfo.ArgumentList.Add("--args");
                        for (var i = 1; i < currentArgs.Length; i++)
                        {
                            bundleStartInfo.ArgumentList.Add(currentArgs[i]);
                        }
                    }

                    LogHelper.Quote.LogInfo($"RestartApplication: 使用 macOS app bundle 重启。bundle={appBundlePath}");
                    return bundleStartInfo;
                }
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = processPath,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true
            };

            for (var i = 1; i < currentArgs.Length; i++)
            {
                startInfo.ArgumentList.Add(currentArgs[i]);
            }

            return startInfo;
        }

        /// <summary>
        /// True only when the host file is named dotnet and the first command-line element is an
        /// existing .dll file. That path is returned for the restart.
        /// </summary>
        private static bool IsDotnetHostLaunch(string processPath, string[] currentArgs, out string managedDllPath)
        {
            managedDllPath = string.Empty;
            if (!IsDotnetHostExecutable(processPath) || currentArgs.Length == 0)
            {
                return false;
            }

            var firstArgument = currentArgs[0];
            if (!firstArgument.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(firstArgument))
            {
                return false;
            }

            managedDllPath = firstArgument;
            return true;
        }

        private static bool IsDotnetHostExecutable(string processPath)
        {
            var fileName = Path.GetFileNameWithoutExtension(processPath);
            return string.Equals(fileName, "dotnet", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cuts the path just after the first ".app" (ignoring case) and returns it only if that
        /// directory exists. Example: "/Apps/X.app/Contents/MacOS/X" gives "/Apps/X.app", and a
        /// path without ".app" gives an empty string.
        /// </summary>
        private static string TryGetMacAppBundlePath(string processPath)
        {
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return string.Empty;
            }

            var appBundleMarker = ".app";
            var markerIndex = processPath.IndexOf(appBundleMarker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return string.Empty;
            }

            var appBundlePath = processPath[..(markerIndex + appBundleMarker.Length)];
            if (!Directory.Exists(appBundlePath))
            {
                return string.Empty;
            }

            return appBundlePath;
        }

        /// <summary>
        /// Parses text shaped like a query string: items split on '&amp;', each split at its first
        /// '=', keys and values URL-decoded, keys compared ignoring case, and later duplicates
        /// overwrite earlier ones. Items with no '=' or a leading '=' are skipped. Example:
        /// "action=KICK&amp;x" gives action KICK and no error field. Only a non-empty action
        /// returns true, and a missing field leaves its out value null.
        /// </summary>
        private static bool TryParseKickInfo(string kickInfo, out string action, out string errorMessage)
        {
            action = string.Empty;
            errorMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(kickInfo))
            {
                return false;
            }

            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in kickInfo.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separatorIndex = item.IndexOf('=');
                if (separatorIndex <= 0)
                {
                    continue;
                }

                var key = WebUtility.UrlDecode(item[..separatorIndex]) ?? string.Empty;
                var value = WebUtility.UrlDecode(item[(separatorIndex + 1)..]) ?? string.Empty;
                fields[key] = value;
            }

            fields.TryGetValue("ACTION", out action);
            fields.TryGetValue("ERRORMSG", out errorMessage);
            LogHelper.Quote.LogInfo($"FuturesShellBootstrapper.TryParseKickInfo: action={action}, errorMessage={errorMessage}, raw={kickInfo}");
            return !string.IsNullOrEmpty(action);
        }

        /// <summary>
        /// Posted at Background priority on the UI thread. Exceptions are logged inside the posted
        /// callback, where nothing else would catch them.
        /// </summary>
        private void OnQuoteReconnectTipRequested(bool isOnlyHideWindow)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    HandleQuoteReconnectTipRequested(isOnlyHideWindow);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[FuturesShellBootstrapper] HandleQuoteReconnectTipRequested failed: {ex}");
                }
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        private void OnTradeConnectionStateChanged(bool isAllConnected)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    HandleTradeConnectionStateChanged(isAllConnected);
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError($"[FuturesShellBootstrapper] HandleTradeConnectionStateChanged failed: {ex}");
                }
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Skipped while the shell window is null or minimized. The quote state is null when its
        /// service is not cached, and the trade state is null when no trade account is signed in.
        /// Recovery and disconnect both show the same window and differ only in state key and
        /// operation name, so a recovery show is never merged with a disconnect show.
        /// </summary>
        private void HandleTradeConnectionStateChanged(bool isAllConnected)
        {
            if (_mainWindow == null)
            {
                return;
            }

            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                return;
            }

            bool? quoteConnected = _quoteReconnectNotificationService?.IsQuoteConnected;
            bool? tradeConnected = ResolveTradeReconnectToastState(isAllConnected);
            var disconnectedAccountLabels = _tradeReconnectNotificationService?.DisconnectedAccountLabels;
            var reconnectWindow = EnsureReconnectWindow();
            reconnectWindow.UpdateConnectionState(quoteConnected, tradeConnected, disconnectedAccountLabels);
            // Treated as recovery when every trade account is connected and quotes are not known
            // to be down; an unknown (null) quote state counts as not down.
            if (isAllConnected && quoteConnected != false)
            {
                LogHelper.Trade.LogInfo("[FuturesShellBootstrapper] All trade accounts reconnected, showing recovery window.");
                ScheduleReconnectToastShow(reconnectWindow, $"trade-recovered:{quoteConnected}:{tradeConnected}", "TradeReconnected-" + nameof(ReConnectWindow.ShowNetStateWindowAsync));
                return;
            }

            LogHelper.Trade.LogInfo($"[FuturesShellBootstrapper] Trade disconnected, allConnected={isAllConnected}, showing reconnect window.");
            ScheduleReconnectToastShow(reconnectWindow, $"trade:{quoteConnected}:{tradeConnected}", "TradeDisconnected-" + nameof(ReConnectWindow.ShowNetStateWindowAsync));
        }

        /// <summary>
        /// The window's connection data is updated before any branch, even when nothing is shown.
        /// Order of decisions: a hide-only request clears suppression and shows the recovered
        /// state. Otherwise, if suppressed and quotes are back, suppression clears and the window
        /// only hides. Otherwise it clears suppression when connected, skips when minimized, skips
        /// while suppressed and still down, and else shows.
        /// </summary>
        private void HandleQuoteReconnectTipRequested(bool isOnlyHideWindow)
        {
            if (_mainWindow == null || _quoteReconnectNotificationService == null)
            {
                LogReconnectTipDecision("ignored-missing-context", isOnlyHideWindow, null);
                return;
            }

            var isQuoteConnected = _quoteReconnectNotificationService.IsQuoteConnected;
            var tradeConnected = _tradeReconnectNotificationService == null
                ? (bool?)null
                : ResolveTradeReconnectToastState(_tradeReconnectNotificationService.IsAllTradeConnected);
            var disconnectedAccountLabels = _tradeReconnectNotificationService?.DisconnectedAccountLabels;
            var reconnectWindow = EnsureReconnectWindow();
            reconnectWindow.UpdateConnectionState(isQuoteConnected, tradeConnected, disconnectedAccountLabels);
            if (isOnlyHideWindow)
            {
                _suppressReconnectTipUntilRecovered = false;
                LogReconnectTipDecision("schedule-recovery-show", isOnlyHideWindow, isQuoteConnected);
                ScheduleReconnectToastShow(reconnectWindow, $"quote-recovered:{isQuoteConnected}:{tradeConnected}", "QuoteReconnected-" + nameof(ReConnectWindow.ShowNetStateWindowAsync));
                return;
            }

            // Example: the user closes the tip during an outage, so suppression is on; later
            // disconnect tips are ignored, and the first tip reporting quotes connected only hides
            // the window.
            if (_suppressReconnectTipUntilRecovered && isQuoteConnected)
            {
                _suppressReconnectTipUntilRecovered = false;
                LogReconnectTipDecision("hide-manual-dismissed-recovered", isOnlyHideWindow, isQuoteConnected);
                RunReconnectWindowTask(
                    reconnectWindow.OnlyHideNetStateWindowAsync(_mainWindow),
                    nameof(ReConnectWindow.OnlyHideNetStateWindowAsync));
                return;
            }

            if (isQuoteConnected)
            {
                _suppressReconnectTipUntilRecovered = false;
            }

            // The minimized check comes after the suppression updates, so state is kept current
            // even while no tip can be shown.
            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                LogReconnectTipDecision("ignored-main-window-minimized", isOnlyHideWindow, isQuoteConnected);
                return;
            }

            if (_suppressReconnectTipUntilRecovered && !isQuoteConnected)
            {
                LogReconnectTipDecision("ignored-suppressed-until-recovered", isOnlyHideWindow, isQuoteConnected);
                return;
            }

            LogReconnectTipDecision("schedule-show", isOnlyHideWindow, isQuoteConnected);
            ScheduleReconnectToastShow(reconnectWindow, $"quote:{isQuoteConnected}:{tradeConnected}", nameof(ReConnectWindow.ShowNetStateWindowAsync));
        }

        /// <summary>
        /// Null tells the window that no trade account is signed in, as opposed to a false
        /// disconnected state.
        /// </summary>
        private static bool? ResolveTradeReconnectToastState(bool isAllConnected)
        {
            return HasLoggedInTradeAccount() ? isAllConnected : null;
        }

        /// <summary>
        /// A null manager or null account list makes the comparison with 0 false, so missing
        /// services count as no signed-in account.
        /// </summary>
        private static bool HasLoggedInTradeAccount()
        {
            var tradeCallerManager = ServiceLocator.TryGetService<ITrade>()?.TradeCallerManagerService;
            return tradeCallerManager?.GetAccounts()?.Count > 0;
        }

        /// <summary>
        /// Example: key "quote:False:True" shown at 0 s; the same key at 5 s while the window is
        /// still visible is dropped, and at 9 s it shows again. A different key, or a hidden
        /// window, always shows. A dropped request does not move the stored time, so the 8 s window
        /// counts from the last real show.
        /// </summary>
        private void ScheduleReconnectToastShow(ReConnectWindow reconnectWindow, string stateKey, string operation)
        {
            var nowUtc = DateTime.UtcNow;
            if (reconnectWindow.IsVisible
                && string.Equals(_lastReconnectToastShowKey, stateKey, StringComparison.Ordinal)
                && nowUtc - _lastReconnectToastShowUtc < ReconnectToastShowCoalesceWindow)
            {
                LogReconnectTipDecision("coalesced-show", false, _quoteReconnectNotificationService?.IsQuoteConnected);
                return;
            }

            _lastReconnectToastShowKey = stateKey;
            _lastReconnectToastShowUtc = nowUtc;
            RunReconnectWindowTask(reconnectWindow.ShowNetStateWindowAsync(_mainWindow), operation);
        }

        /// <summary>
        /// Created on first use, with its dismiss handler attached once. OnMainWindowClosed
        /// detaches that handler and disposes the window.
        /// </summary>
        private ReConnectWindow EnsureReconnectWindow()
        {
            if (_reconnectWindow != null)
            {
                return _reconnectWindow;
            }

            _reconnectWindow = new ReConnectWindow();
            _reconnectWindow.ManuallyDismissed += OnReconnectWindowManuallyDismissed;
            return _reconnectWindow;
        }

        private void OnReconnectWindowManuallyDismissed()
        {
            // A null quote state (service not cached) does not count as disconnected, so it does
            // not turn suppression on.
            var isQuoteConnected = _quoteReconnectNotificationService?.IsQuoteConnected;
            // 这里记录的是“用户关掉了当前断联提示窗口”这一动作，而不是行情已经恢复。
            // 需要屏蔽同一轮断联期间后续自动重连触发的重复断联提示；若再次弹开新的断联提示，则表示这是另一轮断联。
            _suppressReconnectTipUntilRecovered = isQuoteConnected == false;
            LogReconnectTipDecision(_suppressReconnectTipUntilRecovered
                    ? "manual-dismissed-suppress-until-recovered"
                    : "manual-dismissed-no-suppress",
                false,
                isQuoteConnected);
        }

        /// <summary>
        /// Null command arguments are ignored. Handling is posted to the UI thread because it opens
        /// windows.
        /// </summary>
        private void OnFutureHelperCommand(FutureHelperCommandArg arg)
        {
            if (arg == null)
            {
                return;
            }

            Dispatcher.UIThread.Post(() => HandleFutureHelperCommand(arg));
        }

        /// <summary>
        /// Only order and cloud-warning commands are handled. Any other message type is ignored.
        /// </summary>
        private void HandleFutureHelperCommand(FutureHelperCommandArg arg)
        {
            switch (arg.MessageType)
            {
                case CommandMessageType.ShowFutureOrder:
                    HandleShowFutureOrder(arg);
                    return;
                case CommandMessageType.ShowCloudWarnWindow:
                    HandleShowCloudWarnWindow(arg);
                    return;
            }
        }

        /// <summary>
        /// Argument layout: [0] market id, [1] code, then optional [2] display name, [3] open
        /// add-warn, [4] route (default "manage"), [5] trigger type. Element [3] counts only when
        /// it is a bool true, so the string "true" leaves add-warn off. Fewer than two arguments,
        /// or an invalid security, does nothing.
        /// </summary>
        private void HandleShowCloudWarnWindow(FutureHelperCommandArg arg)
        {
            if (_mainWindow == null || arg.MessageArg == null || arg.MessageArg.Length < 2)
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
            if (cloudWarnService == null)
            {
                LogHelper.Quote.LogError($"[CloudWarn] Open window failed: service not registered, security={security}");
                return;
            }

            var displayName = arg.MessageArg.Length > 2 ? arg.MessageArg[2]?.ToString() : null;
            var openAddWarn = arg.MessageArg.Length > 3 && arg.MessageArg[3] is bool shouldOpenAddWarn && shouldOpenAddWarn;
            var route = arg.MessageArg.Length > 4 ? arg.MessageArg[4]?.ToString() ?? "manage" : "manage";
            var triggerType = arg.MessageArg.Length > 5 ? arg.MessageArg[5]?.ToString() : null;
            if (!TryGetCloudWarnWebMarketId(security, out var webMarketId))
            {
                LogHelper.Quote.LogWarn($"[CloudWarn] Open window skipped: unsupported H5 market, security={security}, marketCode={security.Market}, openAddWarn={openAddWarn}, route={route}");
                GalvaRiaGlobalPromptService.ShowWarning("当前合约暂不支持云端预警", $"网页预警暂不支持市场 {security.Market}", null, null, null, _mainWindow);
                return;
            }

            // A blank display name falls back to the security code; any other name is trimmed.
            displayName = string.IsNullOrWhiteSpace(displayName) ? security.Code.ToString() : displayName.Trim();

            var url = cloudWarnService.BuildManageUrl(security, displayName, openAddWarn, ResolveCloudWarnThemeMode());
            _ = cloudWarnService.RefreshSecurityStateAsync(security);
            var readyScript = ResolveCloudWarnNavigationScript(security, displayName, webMarketId, openAddWarn, route, triggerType);
            LogHelper.Quote.LogInfo(
                $"[CloudWarn] Open window: security={security}, code={security.Code}, name={displayName}, " +
                $"webMarketId={webMarketId}, marketCode={security.Market}, openAddWarn={openAddWarn}, route={route}");
            GalvaRiaBrowserService.Open(
                _mainWindow,
                new GalvaRiaBrowserOptions(
                    url,
                    "云端预警",
                    nameof(CloudWarn),
                    nameof(CloudWarn),
                    CloudWarnWindowWidth,
                    CloudWarnWindowHeight,
                    CloudWarnWindowWidth,
                    CloudWarnWindowHeight,
                    ResolveBrowserSurfaceStyle(),
                    GalvaRiaDiscoverySkinMode.Auto,
                    GalvaRiaWebBridgeMode.CloudWarn,
                    WindowChromeStyle: GalvaRiaBrowserWindowChromeStyle.Standard,
                    InitialNavigationCompletedScript: readyScript));
        }

        /// <summary>
        /// Joins the scripts with newlines, always starting with the switch-contract-when-ready
        /// script and then the route change. With add-warn it appends the open-add script and
        /// ignores the trigger type. Otherwise the trigger script is added only for a history route
        /// with a non-blank trigger type. Example: route "history" and trigger "T" give three
        /// scripts, while openAddWarn true gives switch, route and open-add.
        /// </summary>
        private static string ResolveCloudWarnNavigationScript(
            Security security,
            string displayName,
            string webMarketId,
            bool openAddWarn,
            string routePath,
            string triggerType)
        {
            var scripts = new List<string>
            {
                GalvaRiaCloudWarnRuntimeProtocol.BuildSwitchContractWhenReadyScript(
                    security.Code.ToString(),
                    webMarketId,
                    displayName,
                    security.Market.ToString()),
                GalvaRiaCloudWarnRuntimeProtocol.BuildChangePageRouterScript(routePath)
            };

            if (openAddWarn)
            {
                scripts.Add(GalvaRiaCloudWarnRuntimeProtocol.BuildOpenAddWarnScript());
                return string.Join(Environment.NewLine, scripts);
            }

            if (!GalvaRiaCloudWarnRuntimeProtocol.IsHistoryRoute(routePath))
            {
                return string.Join(Environment.NewLine, scripts);
            }

            if (!string.IsNullOrWhiteSpace(triggerType))
            {
                scripts.Add(GalvaRiaCloudWarnRuntimeProtocol.BuildTriggerMessageScript(triggerType));
            }

            return string.Join(Environment.NewLine, scripts);
        }

        /// <summary>
        /// The converted id is returned even when the market is unsupported, so callers can log it.
        /// </summary>
        private static bool TryGetCloudWarnWebMarketId(Security security, out string webMarketId)
        {
            webMarketId = MarketEx.GetOldIdOrNewMarket(security.Market);
            return CloudWarnWebSupportedMarketIds.Contains(webMarketId);
        }

        /// <summary>
        /// Light themes map to the web page's white mode and every other theme to dark; the same
        /// check picks the browser surface style below.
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
        /// With a current trade account the order panel opens at once. Otherwise the trade login
        /// window opens first and the order panel follows a successful login.
        /// </summary>
        private void HandleShowFutureOrder(FutureHelperCommandArg arg)
        {
            if (_mainPage == null || arg.MessageArg == null || arg.MessageArg.Length < 2)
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
            if (tradeService?.TradeCallerManagerService?.CurrentAccount != null)
            {
                _mainPage.ShowFutureOrder(security);
                return;
            }

            ShowTradeLoginThenOrder(tradeService, security);
        }

        /// <summary>
        /// The local handler removes itself on the first success, so a later login event from the
        /// same window does not open the order panel again. It makes the new account current with
        /// the flag false, and resolves the trade service again if none was passed in.
        /// </summary>
        private void ShowTradeLoginThenOrder(ITrade tradeService, Security security)
        {
            var loginWindow = new FuturesLoginWindow();
            loginWindow.LoginSuccess += OnTradeLoginSuccess;
            loginWindow.ShowDetachedModeless(_mainWindow);

            void OnTradeLoginSuccess(BrokerAccount account)
            {
                loginWindow.LoginSuccess -= OnTradeLoginSuccess;

                var resolvedTradeService = tradeService ?? ServiceLocator.TryGetService<ITrade>();
                resolvedTradeService?.TradeCallerManagerService?.SetCurrentAccount(account, false);

                _mainPage?.ShowFutureOrder(security);
            }
        }

        /// <summary>
        /// Reverses what login and the Ensure* methods attached: the console command, push
        /// activation, cloud-warning runtime and presenter, the GMS channel, window activation and
        /// callbacks, workspace view handlers, child windows, notification handlers, community
        /// events and the reconnect window. Each flag is cleared only where its handler was
        /// detached, and the cached services are nulled last so later lookups resolve them again.
        /// </summary>
        private void OnMainWindowClosed(object sender, EventArgs e)
        {
            ConsoleEvents.FutureHelper -= OnFutureHelperCommand;
            _applePushCloudWarnHistorySubscription?.Dispose();
            _applePushCloudWarnHistorySubscription = null;
            DisposeCloudWarnRuntimeSubscription();
            _cloudWarnTriggerPresenter?.Dispose();
            _cloudWarnTriggerPresenter = null;
            // The GMS stop is started without awaiting it; StopGmsChannelAsync catches and logs
            // its own failures.
            _ = StopGmsChannelAsync("main-window-closed");
            if (_mainWindow != null)
            {
                if (_isMainWindowActivationSubscribed)
                {
                    _mainWindow.Activated -= OnMainWindowActivated;
                    _mainWindow.Deactivated -= OnMainWindowDeactivated;
                    _isMainWindowActivationSubscribed = false;
                    _mainWindowDeactivatedUtc = null;
                }
                _mainWindow.TitleSearchTextInterceptor = null;
                _mainWindow.OpenSystemSettingsAction = null;
                _mainWindow.OpenComponentToolboxAction = null;
                _mainWindow.OpenUserFeedbackAction = null;
                _mainWindow.OpenMessageCenterMessageAction = null;
                _mainWindow.OpenAboutAction = null;
                _mainWindow.OpenUserAgreementAction = null;
                _mainWindow.OpenCircleForumAction = null;
                _mainWindow.SwitchAccountAction = null;
                _mainWindow.NavigateBackAction = null;
                _mainWindow.NavigateForwardAction = null;
            }

            if (_mainPage != null)
            {
                var selectionHostRegistry = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<MainPageSecuritySelectionHostRegistry>();
                selectionHostRegistry?.Detach(_mainPage);
                _mainPage.NavigationStateChanged -= OnMainPageNavigationStateChanged;
                _mainPage.SecuritySelectionChanged -= OnMainPageSecuritySelectionChanged;
            }

            if (_aboutWindow != null)
            {
                _aboutWindow.Close();
                _aboutWindow = null;
            }

            if (_userAgreementWindow != null)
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

            // Removes the community handlers the constructor attached, so account-switch requests
            // are no longer handled by this instance.
            GalvaRiaCommunityManager.SwitchAccountRequested -= HandleSwitchAccountRequested;
            GalvaRiaCommunityManager.SmsReLoginRequested -= HandleSwitchAccountRequested;

            if (_reconnectWindow != null)
            {
                _reconnectWindow.ManuallyDismissed -= OnReconnectWindowManuallyDismissed;
                _reconnectWindow.DisposeWindow();
                _reconnectWindow = null;
            }

            _quoteReconnectNotificationService = null;
            _tradeReconnectNotificationService = null;
            _quoteKickUserNotificationService = null;
        }

        /// <summary>
        /// The continuation runs only when the task faults and logs its exception. Successful or
        /// cancelled tasks are not observed further.
        /// </summary>
        private static void RunReconnectWindowTask(Task task, string operation)
        {
            _ = task.ContinueWith(t =>
            {
                LogHelper.Quote.LogError($"[FuturesShellBootstrapper] {operation} failed: {t.Exception}");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Builds a key from every logged field and skips writing when the same key was written
        /// less than 10 s ago. Example: two identical "schedule-show" decisions 3 s apart log once,
        /// while a change in suppression or window state makes a new key and logs at once.
        /// </summary>
        private void LogReconnectTipDecision(string decision, bool isOnlyHideWindow, bool? quoteConnected)
        {
            var quoteState = quoteConnected == null
                ? "unknown"
                : quoteConnected.Value ? "connected" : "disconnected";
            var mainWindowState = _mainWindow?.WindowState.ToString() ?? string.Empty;
            var logKey = $"{decision}|hideOnly={isOnlyHideWindow}|quote={quoteState}|suppressed={_suppressReconnectTipUntilRecovered}|windowState={mainWindowState}";
            var nowUtc = DateTime.UtcNow;
            if (string.Equals(_lastReconnectTipDecisionLogKey, logKey, StringComparison.Ordinal)
                && nowUtc - _lastReconnectTipDecisionLogUtc < ReconnectTipDecisionLogWindow)
            {
                return;
            }

            _lastReconnectTipDecisionLogKey = logKey;
            _lastReconnectTipDecisionLogUtc = nowUtc;
            LogHelper.Quote.LogInfo($"[FuturesShellBootstrapper] Reconnect tip decision={decision}, hideOnly={isOnlyHideWindow}, quote={quoteState}, suppressed={_suppressReconnectTipUntilRecovered}, windowState={mainWindowState}");
        }

        /// <summary>
        /// A missing service or any exception, including cancellation through the token, is only
        /// logged, so RunDelayedPostLoginTasksAsync continues to its next stage.
        /// </summary>
        private async Task StartGmsChannelAsync(CancellationToken cancellationToken)
        {
            var gmsChannelService = ServiceLocator.TryGetService<IGmsChannelService>();
            if (gmsChannelService == null)
            {
                LogHelper.Quote.LogError("[GMS] IGmsChannelService 未注册，无法启动通道。");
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
        /// Uses CancellationToken.None so the stop cannot be cancelled. A missing service returns
        /// silently, and exceptions are logged with the reason.
        /// </summary>
        private async Task StopGmsChannelAsync(string reason)
        {
            var gmsChannelService = ServiceLocator.TryGetService<IGmsChannelService>();
            if (gmsChannelService == null)
            {
                return;
            }

            try
            {
                await gmsChannelService.StopAsync(CancellationToken.None);
                LogHelper.Quote.LogInfo($"[GMS] StopAsync finished. reason={reason}, state={gmsChannelService.CurrentState}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[GMS] StopAsync failed. reason={reason}, error={ex}");
            }
        }
    }
}
