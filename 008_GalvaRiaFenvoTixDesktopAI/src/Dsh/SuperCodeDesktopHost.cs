/*
 * Embeds an AI web runtime in a desktop shell window. CreateShell builds the window and panel for
 * a logged-in user and commits the native session. It then waits on a quote-initialization gate
 * before RestartAsync launches a supervised runtime whose ready URL is loaded into a browser view.
 * Shell navigation becomes host-control route requests, tracked as a single pending ShellRouteWait
 * that later route reports confirm, reject or time out. Callbacks re-check _ending, the user id
 * and the account epoch, so work from an earlier account, browser or supervisor is dropped. A
 * quota-settings flow holds a screenshot of the confirmed page while it routes to settings, then
 * returns to or restores that page.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Ai.Runtime;
using GalvaRia.Business.Paths;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Product;
using GalvaRia.Product.Shell;
using GalvaRia.Product.Shell.Copilot;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Several members call VerifyAccess, and code running on pool threads reaches view state only
/// through Dispatcher.UIThread.Post or InvokeAsync.
/// </summary>
internal sealed class SuperCodeDesktopHost : IAiRuntimeHost, IAsyncDisposable
{
	/// <summary>
	/// Each PrefillCopilotDraftAsync call increments this, so an older call stops retrying as soon
	/// as a newer one has started.
	/// </summary>
	private int _copilotDraftRevision;
	private readonly IAuthenticationService _authentication;
	private readonly Func<SuperCodeMcpEndpoint> _mcp;
	private readonly Action _releaseMcp;
	private readonly Action _revokeDatahub;
	private readonly HostControlAccountData _hostControlData;
	private readonly IHostControlHttpTransport _hostControlHttp;
	private readonly IHostControlCookie _hostControlCookie;
	private readonly HostControlControlledCsvSelection? _controlledCsvSelection;
	private readonly HostControlSession _hostControl;
	private readonly HostControlPlatform _platform;
	private HostControlEndpoint? _hostControlEndpoint;
	private readonly DshHostSessions? _hostSessions;
	private DshHostPipe? _hostPipe;
	private DshLocalChatContexts? _localChat;
	private DshCloudWarnAnalysis? _cloudWarnAnalysis;
	private DshRealtimeFeedLease? _hostPipeFeed;
	private readonly IQuoteMarketInitialNotificationService _quoteInitialization;
	private readonly IQuoteReconnectNotificationService _quoteConnection;
	private readonly SuperCodeStartupPreparation _preparedInstallation;
	/// <summary>
	/// Starts at 0. The first launch swaps in 1 with Interlocked.Exchange and claims the prepared
	/// installation; every later launch sees 1 and passes null instead.
	/// </summary>
	private int _preparationClaimed;
	/// <summary>
	/// Tracks quote readiness per prepared generation and account;
	/// StartAfterQuoteReadyObservedAsync waits on it before the first runtime start.
	/// </summary>
	private readonly SuperCodeQuoteInitializationGate _quoteGate = new();
	/// <summary>
	/// Cancelled in DisposeCoreAsync so a pending quote-gate wait ends without showing a failure.
	/// </summary>
	private readonly CancellationTokenSource _quoteWait = new();
	/// <summary>
	/// Serializes RestartAsync and DisposeCoreAsync, so an attempt is never started while another
	/// is being stopped or disposed.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1);
	private readonly Lock _disposeGate = new();
	private FxBorder? _content;
	private AiShellWindow? _shell;
	private string _userId = string.Empty;
	private DshShellPanel? _panel;
	private DshShellChannel? _shellChannel;
	/// <summary>
	/// Incremented once per route report as the report arrives. Reports whose number is at or below
	/// _supersededShellRouteReportSequence are ignored. Example: if the counter reads 5 when a
	/// superseding request goes out, reports 1 to 5 still queued on the UI thread are dropped and
	/// report 6 is considered.
	/// </summary>
	private long _shellRouteReportSequence;
	private long _supersededShellRouteReportSequence;
	/// <summary>
	/// At most one route request is pending; dispatching a new one expires the previous through
	/// CancelShellRoute.
	/// </summary>
	private ShellRouteWait? _shellRouteWait;
	private DshPluginRouteRecovery? _pluginRouteRecovery;
	private DshPluginRouteRecovery.RouteObservation? _confirmedPluginRoute;
	private IDisposable? _shellRouteDeadline;
	private IDisposable? _browserStartupDeadline;
	/// <summary>
	/// Becomes true only when the startup "assistant" route is confirmed, and is reset by
	/// ClearBrowser; non-startup reports are ignored while it is false.
	/// </summary>
	private bool _browserReady;
	private string? _copilotAccount;
	private Task _saveStartupChatPreference = Task.CompletedTask;
	private CopilotDockSide? _persistedDockSide;
	private Window? _lastPanelOwner;
	/// <summary>
	/// Chains every browser disposal so shutdown can await all releases, including ones started by
	/// earlier ClearBrowser calls.
	/// </summary>
	private Task _pendingBrowserRelease = Task.CompletedTask;
	private GalvaRiaBrowserView? _browser;
	private FxGrid? _browserLayer;
	private FxCanvas? _externalSiteOverlay;
	private SuperCodeBrowserRecoveryView? _browserRecoveryView;
	private SuperCodeWebViewRecovery? _browserRecovery;
	/// <summary>
	/// The host-control account epoch captured when the current browser was created. Comparing it
	/// with AccountEpoch rejects work for a browser from a revoked account.
	/// </summary>
	private long _browserEpoch;
	/// <summary>
	/// These four timestamps come from Stopwatch.GetTimestamp and feed the cold-start intent in
	/// ObserveChatOpening; a _chatDocumentReady of zero means the page has not reported ready.
	/// </summary>
	private long _chatRuntimeStarting;
	private long _chatRuntimeReady;
	private long _chatDocumentReady;
	private long _chatStartupIntentSequence;
	private bool _chatOpeningVisible;
	private volatile bool _chatStartupApmEnabled;
	private volatile bool _chatStartupApmDiagnostics;
	private SuperCodeSupervisor? _supervisor;
	private SuperCodeRuntimeMcpLease? _lease;
	private CancellationTokenSource? _attempt;
	private Task _run = Task.CompletedTask;
	private Task? _disposeTask;
	/// <summary>
	/// Set once shutdown begins and never cleared, so every deferred callback that checks it
	/// becomes a no-op.
	/// </summary>
	private volatile bool _ending;
	/// <summary>
	/// Once true, the quote-initialization state can no longer be cancelled or prepared again.
	/// </summary>
	private bool _sessionCommitted;
	private Action<string>? _quoteHandler;
	private Action? _quoteOnlinedHandler;
	/// <summary>
	/// The generation returned by the gate's latest Prepare, used when the connection is already
	/// up.
	/// </summary>
	private long _quoteGeneration;
	private DshBrowserDestination? _confirmedBrowserDestination;
	/// <summary>
	/// Quota state: _quotaNavigation is the active trip to settings, _quotaHandoff is a
	/// presentation kept after that trip was superseded, and the flag blocks re-entry while a
	/// screenshot is captured.
	/// </summary>
	private QuotaNavigation? _quotaNavigation;
	private DshRoutePresentation? _quotaHandoff;
	private bool _preparingQuotaNavigation;

	/// <summary>
	/// Required dependencies throw ArgumentNullException when null; the CSV selection, secret store
	/// and host sessions are optional and stay null when not given.
	/// </summary>
	internal SuperCodeDesktopHost(IAuthenticationService authentication, IQuoteMarketInitialNotificationService quoteInitialization,
		IQuoteReconnectNotificationService quoteConnection, SuperCodeStartupPreparation preparedInstallation, Func<SuperCodeMcpEndpoint> mcp,
		Action releaseMcp, HostControlAccountData hostControlData, Action revokeDatahub, IHostControlHttpTransport hostControlHttp,
		IHostControlCookie hostControlCookie, HostControlControlledCsvSelection? controlledCsvSelection = null, IHostControlSecretStore? hostControlSecrets = null,
		DshHostSessions? hostSessions = null)
	{
		_hostSessions = hostSessions;
		_authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
		_quoteInitialization = quoteInitialization ?? throw new ArgumentNullException(nameof(quoteInitialization));
		_quoteConnection = quoteConnection ?? throw new ArgumentNullException(nameof(quoteConnection));
		_preparedInstallation = preparedInstallation ?? throw new ArgumentNullException(nameof(preparedInstallation));
		_mcp = mcp ?? throw new ArgumentNullException(nameof(mcp));
		_revokeDatahub = revokeDatahub ?? throw new ArgumentNullException(nameof(revokeDatahub));
		_releaseMcp = releaseMcp ?? throw new ArgumentNullException(nameof(releaseMcp));
		_hostControlData = hostControlData ?? throw new ArgumentNullException(nameof(hostControlData));
		_controlledCsvSelection = controlledCsvSelection;
		_hostControlHttp = hostControlHttp ?? throw new ArgumentNullException(nameof(hostControlHttp));
		_hostControlCookie = hostControlCookie ?? throw new ArgumentNullException(nameof(hostControlCookie));
		// The platform receives closures instead of values, so it always sees the panel, browser
		// and shell that are current when it calls, not those present at construction.
		_platform = new HostControlPlatform(
			() => _panel?.PanelOwner ?? _shell,
			() => _browser,
			readViewport: null,
			() =>
			{
				// Yields the user root and id only while not ending and the authenticated user
				// still matches _userId; otherwise null, so no account directory is exposed after
				// a switch or sign-out.
				var account = _userId;
				return _ending || string.IsNullOrWhiteSpace(account) || _authentication.UserId != account
					? null
					: (AppPaths.GetUserRootDir(account), account);
			},
			null, CurrentAuxiliaryRoot, CurrentExternalSiteRoot, _hostControlCookie, OpenCommunityStockAsync,
			() => _panel, parameters => _shellChannel?.Execute(parameters) ?? new(null, HostControlErrorCode.Denied),
			() => _shell);
		_hostControl = new HostControlSession(
			processId: null,
			_hostControlData,
			_hostControlHttp,
			_hostControlCookie,
			_platform,
			(result, extension) => LogHelper.Quote.LogInfo($"[host-control] type=preview.openSystem result={result} extension={extension}"),
			hostControlSecrets);
		// The session needs the platform and the platform needs the session, so the platform is
		// linked back after both exist.
		_platform.AttachSession(_hostControl);
		_hostControl.SetEmbeddedPanelState("main", "main");
		// Both subscriptions are removed again in DisposeCoreAsync.
		_hostControl.AccountRevoked += OnHostAccountRevoked;
		ThemeManager.Current.ThemeChanged += OnThemeChanged;
	}

	/// <summary>
	/// Hands out a root only when the attempt, shell, browser, ready supervisor, panel, epoch and
	/// user all line up. The IsLive closure re-checks the same conditions against the captured
	/// attempt, supervisor, ready URL, panel and epoch, so a root obtained earlier goes dead when
	/// any of them changes.
	/// </summary>
	private HostControlAuxiliaryRoot? CurrentAuxiliaryRoot()
	{
		Dispatcher.UIThread.VerifyAccess();
		if (_ending || _attempt is not { IsCancellationRequested: false } attempt || _shell is null || _browser is null
			|| _supervisor is not { State: SuperCodeSupervisorState.Ready } supervisor || supervisor.ReadyUrl is not { } ready
			|| _browserEpoch != _hostControl.AccountEpoch || _authentication.UserId != _userId) return null;
		if (_panel is null) return null;
		var epoch = _browserEpoch;
		var panel = _panel;
		return new HostControlAuxiliaryRoot(ready, epoch, panel.Shell,
			() => !_ending && !attempt.IsCancellationRequested && epoch == _hostControl.AccountEpoch && _authentication.UserId == _userId
				&& ReferenceEquals(_supervisor, supervisor) && supervisor.State == SuperCodeSupervisorState.Ready
				&& ReferenceEquals(supervisor.ReadyUrl, ready) && ReferenceEquals(_panel, panel) && _browser is not null && _browserEpoch == epoch);
	}

	/// <summary>
	/// Extends the auxiliary root with the overlay, browser, account key and panel owner. Its
	/// IsLive also fails if the panel moves to another owner window or the overlay or browser is
	/// replaced. _panel is non-null here because CurrentAuxiliaryRoot returns null otherwise.
	/// </summary>
	private HostControlExternalSiteRoot? CurrentExternalSiteRoot()
	{
		var root = CurrentAuxiliaryRoot();
		if (root is null || _externalSiteOverlay is null || _browser is null || _attempt is null) return null;
		var overlay = _externalSiteOverlay;
		var browser = _browser;
		var account = AccountKey();
		var owner = _panel!.PanelOwner;
		return new(root.Epoch, account, owner, browser, overlay, _attempt.Token,
			() => root.IsLive() && ReferenceEquals(_panel?.PanelOwner, owner) && ReferenceEquals(_externalSiteOverlay, overlay)
				&& ReferenceEquals(_browser, browser));
	}

	/// <summary>
	/// Uppercase hex of the SHA-256 of the UTF-8 user id, always 64 characters, so the same user
	/// always gets the same key and the raw id is not handed to host control.
	/// </summary>
	private string AccountKey()
	{
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_userId)));
	}

	/// <summary>
	/// Binds the account menu to a launch identity captured now. IsCurrent checks it again on each
	/// use, so the menu stops working after a restart, a revocation or a browser clear. The quota
	/// entry is offered only when the session supports route acknowledgements. If the identity is
	/// already stale, no access is set.
	/// </summary>
	private void BindNativeAccountMenu(AiShellWindow shell)
	{
		var owner = new HostControlLaunchIdentity(_hostControl.ProcessId, _browserEpoch, AccountKey());
		var ports = new DshAccountMenuPorts(_hostControl, owner, _hostControlHttp, _hostControlCookie);
		bool IsCurrent() => !_ending && _browserReady && _browserEpoch == owner.AccountEpoch
			&& _authentication.UserId == _userId && _hostControl.IsCurrentLaunch(owner);
		async Task OpenRechargeAsync()
		{
			if (!IsCurrent() || !await ports.OpenRechargeAsync())
				throw new InvalidOperationException("The current account's billing window could not be opened.");
		}
		Task OpenQuotaAsync() => OpenNativeQuotaSettingsAsync(shell, owner, IsCurrent);
		if (!IsCurrent()) return;
		shell.SetAccountMenuAccess(new(
			ports.ReadPointsAsync,
			ports.ReadQuotaPercentAsync,
			OpenRechargeAsync,
			_hostControl.RouteAcknowledgements ? OpenQuotaAsync : null,
			IsCurrent));
	}

	/// <summary>
	/// Reacts only when the panel moves to a different owner window. The main browser is detached
	/// from plugin sites, and the external site is reset when a live root still belongs to the
	/// panel's shell.
	/// </summary>
	private void OnPanelPresentationChanged(object? sender, EventArgs e)
	{
		Dispatcher.UIThread.VerifyAccess();
		var panel = _panel;
		if (panel is null || sender != panel) return;
		var owner = panel.PanelOwner;
		if (ReferenceEquals(_lastPanelOwner, owner)) return;
		_lastPanelOwner = owner;
		_platform.PluginSites?.DetachMainBrowser();
		if (CurrentAuxiliaryRoot() is { } root && root.IsLive() && ReferenceEquals(root.Owner, panel.Shell))
			_platform.ExternalSite?.Reset();
	}

	/// <summary>
	/// Resolves the code off the UI thread and accepts only a successful China-stock result. It
	/// then shows the native workspace and navigates on the UI thread. It returns false when either
	/// service is unregistered, when resolution fails or the market differs, or when the host is
	/// ending or has no panel.
	/// </summary>
	private async Task<bool> OpenCommunityStockAsync(string code, CancellationToken token)
	{
		var resolver = ServiceLocator.TryGetService<GalvaRia.Interface.Capabilities.Ports.ISecurityResolverPort>();
		var navigator = ServiceLocator.TryGetService<GalvaRia.Interface.Capabilities.Ports.IWorkspaceReferenceNavigationPort>();
		if (resolver is null || navigator is null) return false;
		var resolved = await resolver.ResolveAsync(new(code, null, null), token);
		token.ThrowIfCancellationRequested();
		if (!resolved.Success || !resolved.Security.Market.IsChinaStock()) return false;
		return await Dispatcher.UIThread.InvokeAsync(async () =>
		{
			token.ThrowIfCancellationRequested();
			if (_ending || _panel is null) return false;
			_panel.ShowNativeWorkspace();
			return (await navigator.NavigateReferenceAsync(resolved.Security, "stock", token)).Success;
		});
	}

	/// <summary>
	/// Handlers are bound to the generation and account captured here, so an event arriving after a
	/// later Prepare marks only the older generation. The final call covers a quote connection that
	/// is already online, since no Onlined event would follow.
	/// </summary>
	private void PrepareQuoteInitialization()
	{
		if (_ending || _sessionCommitted || string.IsNullOrWhiteSpace(_authentication.UserId)) throw new InvalidOperationException("An authenticated login attempt is required.");
		UnsubscribeQuoteInitialization();
		_userId = _authentication.UserId;
		var account = _userId;
		var generation = _quoteGate.Prepare(account, _quoteConnection.IsQuoteConnected);
		_quoteGeneration = generation;
		_quoteHandler = _ => MarkQuoteReady(generation, account);
		_quoteOnlinedHandler = () => MarkQuoteReady(generation, account);
		_quoteInitialization.MarketInitial += _quoteHandler;
		_quoteConnection.Onlined += _quoteOnlinedHandler;
		TryMarkCurrentQuoteReady();
	}

	/// <summary>
	/// After the session is committed the gate must stay armed, so this becomes a no-op.
	/// </summary>
	private void CancelQuoteInitialization()
	{
		if (_sessionCommitted) return;
		UnsubscribeQuoteInitialization();
		_quoteGate.Cancel();
	}

	/// <summary>
	/// Marks the session committed before starting the gate wait, which is fire-and-forget; errors
	/// are handled inside StartAfterQuoteReadyObservedAsync.
	/// </summary>
	private void CommitNativeSession()
	{
		if (_ending || _shell is null || _sessionCommitted || _authentication.UserId != _userId)
			throw new InvalidOperationException("A committed native session is required.");
		_sessionCommitted = true;
		LogHelper.Quote.LogInfo("[SuperCode] native session committed");
		_ = StartAfterQuoteReadyObservedAsync();
	}

	private void UnsubscribeQuoteInitialization()
	{
		if (_quoteHandler is not null) { _quoteInitialization.MarketInitial -= _quoteHandler; _quoteHandler = null; }
		if (_quoteOnlinedHandler is not null) { _quoteConnection.Onlined -= _quoteOnlinedHandler; _quoteOnlinedHandler = null; }
	}

	/// <summary>
	/// Events for an account other than the authenticated one are ignored.
	/// </summary>
	private void MarkQuoteReady(long generation, string account)
	{
		if (_authentication.UserId == account) _quoteGate.MarkReady(generation);
	}

	private void TryMarkCurrentQuoteReady()
	{
		if (_quoteConnection.IsQuoteConnected) MarkQuoteReady(_quoteGeneration, _userId);
	}

	internal void ToggleQuickHide() => _platform.ToggleQuickHide();

	/// <summary>
	/// Runs once per host; it throws on a second call, after shutdown, or without a logged-in user.
	/// Quote initialization is prepared first so no readiness event is missed. Commit comes last,
	/// after every view and handler is attached, and starts the runtime once quotes are ready.
	/// </summary>
	public AiShellWindow CreateShell()
	{
		if (_shell is not null || _ending) throw new InvalidOperationException("AI 产品会话不能重复创建。");
		if (string.IsNullOrWhiteSpace(_authentication.UserId)) throw new InvalidOperationException("请先完成 GalvaRia 原生登录。");
		PrepareQuoteInitialization();
		_content = new FxBorder { Padding = new Thickness(0), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0) };
		_shell = new AiShellWindow(_content, webOwnsNavigation: true) { PrefillCopilotDraftAction = text => _ = PrefillCopilotDraftAsync(text) };
		_panel = new DshShellPanel(_shell, _content, () => _browser);
		_panel.SetContent(Message("正在启动 DSH…"));
		_platform.AttachMainPanel(_panel);
		if (_platform.PluginSites is { } pluginSites)
		{
			// The recovery gets the browser only while it is ready, the user and epochs match, and
			// acknowledgements are on; otherwise it gets null.
			_pluginRouteRecovery = new DshPluginRouteRecovery(_shell, pluginSites, epoch => !_ending
				&& _authentication.UserId == _userId && _browserReady && _browserEpoch == epoch
				&& _hostControl.AccountEpoch == epoch && _hostControl.RouteAcknowledgements
				? _browser : null);
		}
		_lastPanelOwner = _shell;
		_panel.PanelPresentationChanged += OnPanelPresentationChanged;
		_shellChannel = new DshShellChannel(_shell, _panel, _authentication.Account ?? _authentication.UserName,
			state => _hostControl.SetShellState("main", state));
		ProductWorkspace.OpenComponentConversation = OpenComponentConversation;
		AttachShellNavigation();
		AttachCopilotPreferences();
		_shell.SetStartupState(false);
		// Retry repeats the whole quote-gated start, including the account check in RestartAsync.
		_shell.RetryStartupAction = () => _ = StartAfterQuoteReadyObservedAsync();
		_shell.Opened += (_, _) => LogHelper.Quote.LogInfo("[SuperCode] shell opened");
		_shell.Closed += OnShellClosed;
		CommitNativeSession();
		return _shell;
	}

	private void AttachShellNavigation()
	{
		// Only "home" is offered until the web page reports more.
		_shell!.SetWebPageAvailability(["home"]);
		_shell.WebPageRequested += OnShellWebPageRequested;
		_shell.WebTargetRequested += OnShellWebTargetRequested;
		_shell.CopilotConversationRequested += OnCopilotConversationRequested;
		_shell.LayoutChanged += OnChatStartupLayoutChanged;
		_shell.WebWorkspaceCopilotVisibilityChanged += ObserveChatOpening;
		_shell.WebNavigationCancelled += OnShellWebNavigationCancelled;
		_shell.NavigationIntentChanged += OnShellNavigationIntentChanged;
		_shell.TryReturnFromHostWebPage = TryReturnFromQuotaSettings;
		_hostControl.RouteReported += OnHostRouteChanged;
		// Returns false without opening anything while ending, after an account change, or before
		// the host pipe has created the analysis object.
		_shell.OpenCloudWarnAnalysisAsync = notification => _ending || _authentication.UserId != _userId || _cloudWarnAnalysis is null
			? Task.FromResult(false)
			: _cloudWarnAnalysis.OpenAsync(notification);
	}

	/// <summary>
	/// Only contract pages and plugin ids pass. Two pages map to other routes: "home" is sent as
	/// "history" and "settings/general" as "settings/models"; others are sent unchanged.
	/// </summary>
	private void OnShellWebPageRequested(string page)
	{
		if (_ending || (!HostControlShellContract.Pages.Contains(page) && !HostControlShellContract.IsPluginId(page))) return;
		var route = page switch { "home" => "history", "settings/general" => "settings/models", _ => page };
		RequestShellRoute(route, page: page);
	}

	/// <summary>
	/// For "home": with a session id the route is "chat"; with neither id it is "history"; with
	/// only a target id it stays "home". Other routes pass through.
	/// </summary>
	private void OnShellWebTargetRequested(string page, string? sessionId, string? targetId)
	{
		if (_ending || !HostControlProtocol.IsRoute(page)) return;
		var route = page == "home" ? sessionId is not null ? "chat" : targetId is null ? "history" : "home" : page;
		RequestShellRoute(route, sessionId, targetId, page);
	}

	private void OnCopilotConversationRequested()
	{
		if (_ending || _shell?.IsOpeningAssistantPanel == true) return;
		RequestShellRoute("assistant");
	}

	/// <summary>
	/// Replaces any pending request, sends the new one through the quota presentation or host
	/// control, and arms a timeout. Non-quota requests end an active quota navigation first. Errors
	/// during dispatch take the same failure path the route type would take on timeout.
	/// </summary>
	private void RequestShellRoute(string route, string? sessionId = null, string? targetId = null,
		string? page = null, bool startup = false, bool quota = false, bool restoreProtectedPage = false)
	{
		// A plugin selection displaced by this request is completed unless this request carries
		// that same selection.
		var recovery = _pluginRouteRecovery?.DispatchedSelection(route);
		var displaced = _shellRouteWait?.Recovery;
		if (!quota) InvalidateQuotaNavigation();
		CancelShellRoute();
		if (displaced is not null && !ReferenceEquals(displaced, recovery))
			_pluginRouteRecovery?.Complete(displaced);
		try
		{
			// Leaving the current route makes earlier reports stale, except for "assistant" and
			// "history-search". Reports counted before this point are then dropped.
			var superseding = !(route is "assistant" or "history-search") && route != _hostControl.Route;
			var reportSequence = Interlocked.Read(ref _shellRouteReportSequence);
			var plugin = _pluginRouteRecovery?.ObserveRouteRequest(route, _browserEpoch);
			// Quota requests go through the active quota presentation; after a superseded quota
			// trip, through the kept handoff; otherwise straight to host control.
			var handoff = quota ? _quotaNavigation!.Presentation : _quotaHandoff;
			var id = handoff is null
				? _hostControl.RequestRoute(route, sessionId, targetId)
				: handoff.Send(new(route, sessionId, targetId), restoreProtectedPage);
			if (superseding || handoff is not null)
				_supersededShellRouteReportSequence = reportSequence;
			var wait = new ShellRouteWait(id, route, page, sessionId, targetId, startup, quota,
				Stopwatch.GetTimestamp(), plugin, recovery);
			_shellRouteWait = wait;
			LogHelper.Quote.LogInfo($"[SuperCode] route dispatched route={route} request={id} startup={startup}");
			// Startup requests get no timer of their own; the 15-second browser startup deadline
			// covers them. Protected-page restores get 15 seconds, other routes 8.
			if (!startup)
				_shellRouteDeadline = DispatcherTimer.RunOnce(() =>
				{
					// The timer fires only if this exact wait is still pending.
					if (_ending || !ReferenceEquals(_shellRouteWait, wait)) return;
					LogHelper.Quote.LogWarn($"[SuperCode] route timed out route={route} request={id}");
					FailShellRoute(wait);
				}, TimeSpan.FromSeconds(restoreProtectedPage ? 15 : 8));
		}
		catch (Exception ex)
		{
			// Clears any partly registered wait before reporting, so the failure handlers start
			// from no pending request.
			CancelShellRoute();
			if (recovery is not null) _pluginRouteRecovery?.Complete(recovery);
			LogHelper.Quote.LogWarn($"[SuperCode] route dispatch failed route={route} error={ex.GetType().Name}");
			if (startup) FailBrowserStartup();
			else if (quota) HandleQuotaRouteFailure(restoreProtectedPage);
			else if (restoreProtectedPage) FailProtectedRestore();
			else
			{
				ReportShellRouteFailure(route, page);
				RecoverQuotaHandoff();
			}
		}
	}

	/// <summary>
	/// Tells host control the pending request id is expired, then drops the wait and its timer.
	/// Calling it with nothing pending is harmless.
	/// </summary>
	private void CancelShellRoute()
	{
		if (_shellRouteWait is { } wait) _hostControl.ExpireRouteRequest(wait.Id);
		_shellRouteWait = null;
		_shellRouteDeadline?.Dispose();
		_shellRouteDeadline = null;
	}

	/// <summary>
	/// Quota waits resolve their presentation with no destination and go to quota failure handling,
	/// or are dropped when the quota navigation is gone. Other waits complete their plugin
	/// selection. Startup waits fail the browser, and a restoring handoff fails the protected
	/// restore. Only plain requests show user feedback and retry the handoff.
	/// </summary>
	private void FailShellRoute(ShellRouteWait wait)
	{
		if (wait.Quota)
		{
			if (_quotaNavigation is { } quota)
			{
				quota.Presentation.Resolve(wait.Id, null);
				CancelShellRoute();
				HandleQuotaRouteFailure(quota.Presentation.Restoring);
			}
			return;
		}
		CancelShellRoute();
		if (wait.Recovery is { } recovery) _pluginRouteRecovery?.Complete(recovery);
		if (wait.Startup)
		{
			FailBrowserStartup();
			return;
		}
		if (_quotaHandoff?.Restoring == true)
		{
			FailProtectedRestore();
			return;
		}
		ReportShellRouteFailure(wait.Route, wait.Page);
		RecoverQuotaHandoff();
	}

	private void ReportShellRouteFailure(string route, string? page)
	{
		// Assistant failures go to the copilot; market-watch and feedback show toasts; other
		// routes report against the shell page, or show nothing when no page was given.
		if (route == "assistant") _shell?.ReportCopilotNavigationFailure();
		else if (route == "market-watch") ToastService.ShowWarning("走势图加载失败，请稍后重试。", 3_000);
		else if (route == "feedback") ToastService.ShowWarning("操作失败，请重试", 3_000);
		else if (page is not null) _shell?.ReportWebNavigationFailure(page);
	}

	/// <summary>
	/// Any session or target id the wait specified must match. "history" accepts history, home or
	/// chat. "assistant" also accepts market-watch, feedback and file-preview. Other routes need an
	/// exact match, so a wait for "settings/models" is not confirmed by "settings/general".
	/// </summary>
	private static bool ConfirmsRoute(ShellRouteWait wait, string route, string? sessionId, string? targetId)
	{
		if (wait.SessionId is not null && wait.SessionId != sessionId || wait.TargetId is not null && wait.TargetId != targetId) return false;
		return wait.Route switch
		{
			"history" => route is "history" or "home" or "chat",
			"assistant" => route is "history" or "home" or "chat" or "market-watch" or "feedback" or "file-preview",
			_ => route == wait.Route
		};
	}

	private void OnHostRouteChanged(string route, string? sessionId, string? targetId, string? requestId, bool rejected)
	{
		// Numbered on the reporting thread before posting, so the number reflects arrival order.
		// The epoch is captured at that time as well.
		var reportSequence = Interlocked.Increment(ref _shellRouteReportSequence);
		var epoch = _hostControl.AccountEpoch;
		Dispatcher.UIThread.Post(delegate
		{
			if (_ending || _shell is not { } shell || _authentication.UserId != _userId || reportSequence <= _supersededShellRouteReportSequence
				|| epoch != _hostControl.AccountEpoch) return;
			// A report naming a request id other than the pending one is ignored.
			if (requestId is not null && _shellRouteWait?.Id != requestId) return;
			var destination = new DshBrowserDestination(route, sessionId, targetId);
			// Quota handling goes first; either handler may consume the report entirely.
			if (TryHandleQuotaReport(destination, requestId, rejected)) return;
			if (TryHandleQuotaHandoffRecovery(destination, requestId, rejected)) return;
			ShellRouteWait? confirmedWait = null;
			if (_shellRouteWait is { } wait)
			{
				// With acknowledgements on, a report without a request id cannot settle a pending
				// wait.
				if (requestId is null && _hostControl.RouteAcknowledgements) return;
				// If the plugin selection behind this wait can no longer be confirmed, the wait is
				// abandoned without showing failure.
				if (wait.Recovery is { } selection && _pluginRouteRecovery?.CanConfirm(selection) != true)
				{
					CancelShellRoute();
					_pluginRouteRecovery?.Complete(selection);
					RecoverQuotaHandoff();
					return;
				}
				// An acknowledged market-watch or feedback request counts as confirmed whatever
				// route is reported. During a quota handoff the exception is a report of
				// "settings/recharge".
				var resultRecovery = requestId is not null
					&& wait.Route is "market-watch" or "feedback"
					&& (_quotaHandoff is null || route != "settings/recharge");
				var confirmed = !rejected && (ConfirmsRoute(wait, route, sessionId, targetId) || resultRecovery);
				// Mismatched reports without an id are unsolicited and leave the wait pending; a
				// mismatch with an id is a rejection.
				if (!confirmed && requestId is null) return;
				if (!confirmed)
				{
					LogHelper.Quote.LogWarn($"[SuperCode] route rejected route={wait.Route} request={wait.Id}");
					FailShellRoute(wait);
					return;
				}
				var handoff = _quotaHandoff;
				if (handoff is not null && !handoff.AcceptSuccessorReceipt(requestId)) return;
				CancelShellRoute();
				LogHelper.Quote.LogInfo($"[SuperCode] route confirmed route={wait.Route} request={wait.Id} ms={(long)Stopwatch.GetElapsedTime(wait.Started).TotalMilliseconds}");
				// Confirming the startup route ends the 15-second deadline, marks the browser
				// ready, binds the account menu and reveals the shell. Ordinary route handling is
				// skipped for this report.
				if (wait.Startup)
				{
					_browserStartupDeadline?.Dispose();
					_browserStartupDeadline = null;
					_browserReady = true;
					_confirmedBrowserDestination = destination;
					BindNativeAccountMenu(shell);
					LogHelper.Quote.LogInfo("[SuperCode] web shell ready");
					shell.SetStartupState(true);
					_pluginRouteRecovery?.OnDocumentReady();
					ObserveChatOpening(true);
					return;
				}
				confirmedWait = wait;
			}
			// Reports arriving before the startup route is confirmed are not applied to the shell.
			if (!_browserReady) return;
			if (_quotaHandoff is { } presentation)
				PresentQuotaHandoff(presentation, destination, () => ApplyConfirmedBrowserRoute(shell, destination, requestId, confirmedWait));
			else ApplyConfirmedBrowserRoute(shell, destination, requestId, confirmedWait);
		});
	}

	/// <summary>
	/// Market-watch and feedback change only the assistant panel, and only while host control is
	/// still on that route. Other routes map onto shell pages: history and chat become "home", the
	/// settings routes become "settings/general", known web pages pass through, and anything else
	/// becomes null.
	/// </summary>
	private void ApplyConfirmedBrowserRoute(AiShellWindow shell, DshBrowserDestination destination,
		string? requestId, ShellRouteWait? confirmedWait, AiNavEntry? historyOrigin = null)
	{
		_confirmedBrowserDestination = destination;
		if (destination.Route is "market-watch" or "feedback")
		{
			if (_hostControl.Route == destination.Route) shell.ApplyAssistantPanelRoute(destination.Route);
			return;
		}
		shell.ApplyAssistantPanelRoute(confirmedWait?.Route is "feedback" or "market-watch" ? confirmedWait.Route : null);
		shell.ApplyWebRoute(
			destination.Route is "history" or "chat" ? "home"
				: destination.Route is "settings/general" or "settings/models" or "settings/recharge" ? "settings/general"
				: AiShellPages.IsWebPage(destination.Route) ? destination.Route : null,
			destination.SessionId, destination.TargetId, historyOrigin);
		// A plugin route is remembered only when an acknowledged request lands on the active shell
		// page. Otherwise it is cleared, unless an unsolicited report stays on the remembered
		// page.
		if (confirmedWait?.Plugin is { } plugin && requestId is not null && plugin.Page == shell.ActiveShellPage) _confirmedPluginRoute = plugin;
		else if (confirmedWait is not null || _confirmedPluginRoute?.Page != destination.Route) _confirmedPluginRoute = null;
		if (confirmedWait?.Recovery is { } recovery) _pluginRouteRecovery?.Complete(recovery);
		_shellChannel?.Refresh();
		ObserveChatOpening();
	}

	private void AttachCopilotPreferences()
	{
		// Preferences are keyed by account name, falling back to user name; with neither, nothing
		// is loaded or saved.
		var account = _authentication.Account ?? _authentication.UserName ?? string.Empty;
		if (_shell is null || string.IsNullOrWhiteSpace(account)) return;
		_copilotAccount = account;
		_persistedDockSide = CopilotPreferencesStore.LoadDockSide(account);
		_shell.SetCopilotDockSide(_persistedDockSide.Value);
		_shell.DockSideChanged += OnCopilotDockSideChanged;
		_shell.StartupChatHidden = CopilotPreferencesStore.LoadStartupChatHidden(account);
		_shell.StartupChatHiddenChanged += OnStartupChatHiddenChanged;
	}

	/// <summary>
	/// Each save awaits the one before it, so quick toggles are written in order. Example: hiding
	/// and then showing the chat writes "hidden" first and "shown" last.
	/// </summary>
	private void OnStartupChatHiddenChanged(bool hidden)
	{
		if (_ending || _copilotAccount is not { } account) return;
		var previousSave = _saveStartupChatPreference;
		_saveStartupChatPreference = Task.Run(async () =>
		{
			await previousSave.ConfigureAwait(false);
			if (!CopilotPreferencesStore.SaveStartupChatHidden(account, hidden))
				LogHelper.Quote.LogWarn("[SuperCode] 对话栏启动偏好保存失败");
		});
	}

	/// <summary>
	/// The side is recorded as saved only on success, so after a failed save, choosing the same
	/// side again retries the write.
	/// </summary>
	private void OnCopilotDockSideChanged(CopilotDockSide side)
	{
		if (_ending || _copilotAccount is not { } account || _persistedDockSide == side) return;
		if (CopilotPreferencesStore.SaveDockSide(account, side)) _persistedDockSide = side;
		else LogHelper.Quote.LogWarn("[SuperCode] Copilot 停靠侧保存失败");
	}

	/// <summary>
	/// Waits up to 45 seconds for quote readiness for the account captured at commit, then starts
	/// the runtime. A cancellation caused by disposal is silent. Any other error, including the
	/// wait failing or the account changing, is shown as a quote-initialization failure.
	/// </summary>
	private async Task StartAfterQuoteReadyObservedAsync()
	{
		try
		{
			TryMarkCurrentQuoteReady();
			await _quoteGate.WaitAsync(
				_userId,
				() => _authentication.UserId,
				TimeSpan.FromSeconds(45),
				_quoteWait.Token).ConfigureAwait(false);
			if (_ending) return;
			UnsubscribeQuoteInitialization();
			await RestartAsync().ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (_quoteWait.IsCancellationRequested) { }
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[SuperCode] quote initialization gate failed: {ex.GetType().Name}");
			try { await ShowFailureAsync(ex, quoteInitialization: true).ConfigureAwait(false); }
			catch (Exception feedbackError) { LogHelper.Quote.LogError($"[SuperCode] quote failure display failed: {feedbackError.GetType().Name}"); }
		}
	}

	/// <summary>
	/// Under _gate, stops the previous attempt, shows the loading state, checks the account again,
	/// pushes the account key and theme to host control, and builds a supervisor. State is
	/// published only after construction succeeds. Any error stops the partial attempt and shows a
	/// failure.
	/// </summary>
	private async Task RestartAsync()
	{
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			if (_ending) return;
			await StopAttemptAsync().ConfigureAwait(false);
			if (_ending) return;
			Dispatcher.UIThread.Post(delegate
			{
				if (_ending) return;
				try
				{
					_panel?.SetContent(Message("正在启动 DSH…"));
					_shell?.SetStartupState(false);
				}
				catch (Exception feedbackError) { LogHelper.Quote.LogError($"[SuperCode] loading display failed: {feedbackError.GetType().Name}"); }
 			});
			if (_authentication.UserId != _userId) throw new InvalidOperationException("登录账号已改变。");
			_hostControl.SetAccount(AccountKey(), "switch");
			var (themeId, themeModeText, themeColorText) = HostControlTheme.Current();
			_hostControl.SetTheme(themeId, themeModeText, themeColorText);
			Dispatcher.UIThread.Post(() => { if (!_ending) _platform.ExternalSite?.SetTheme(themeId != "light"); });
			// Path resolution for the account runs on a pool thread.
			var options = await Task.Run(() => SuperCodeRuntimePaths.ForAccount(_userId)).ConfigureAwait(false);
			// The supervisor calls this factory with its own token. Only the first call claims the
			// prepared installation, so later calls get null for it.
			var supervisor = new SuperCodeSupervisor(options, async token =>
			{
				var started = Stopwatch.GetTimestamp(); Interlocked.Exchange(ref _chatRuntimeStarting, started);
				var prepared = Interlocked.Exchange(ref _preparationClaimed, 1) == 0 ? await _preparedInstallation.Ready.WaitAsync(token).ConfigureAwait(false) : null;
				// Only the request that claimed the installation may consume its single-use token/CSV.
				var identity = await Dispatcher.UIThread.InvokeAsync(() =>
				{
					token.ThrowIfCancellationRequested();
					if (_ending || _authentication.UserId != _userId)
						throw new InvalidOperationException("登录账号已改变。");
					_pluginRouteRecovery?.CaptureBeforeRestart(_hostControl.AccountEpoch, _hostControl.Route,
						_shellRouteWait is null ? _confirmedPluginRoute : null);
					var launch = _hostControl.PrepareSupervisorLaunch();
					if (launch.AccountKey is null) throw new InvalidOperationException("登录账号已撤销。");
					_pluginRouteRecovery?.StartLaunch(launch);
					_shell?.BeginWebStartup();
					_platform.PluginSites?.PrepareLaunch(launch, () =>
						!_ending && _authentication.UserId == _userId && !token.IsCancellationRequested
						&& _hostControl.IsCurrentLaunch(launch));
					if (_browser is not null) ClearBrowser();
					return launch;
				});
				// The previous endpoint is disposed before a new one is created for this launch.
				if (_hostControlEndpoint is not null) { await _hostControlEndpoint.DisposeAsync().ConfigureAwait(false); _hostControlEndpoint = null; }
				var mcp = _mcp();
				// The pipe is restarted for every launch; its endpoint is null when no host
				// sessions were given or the start failed.
				var hostControlPipe = await StartHostPipeAsync().ConfigureAwait(false);
				var launch = await SuperCodeDesktopLaunch.CreateAsync(() => _authentication.UserId, mcp, token,
					null,
					hostControlHome =>
					{
						token.ThrowIfCancellationRequested();
						if (_ending || _authentication.UserId != _userId) throw new InvalidOperationException("登录账号已改变。");
						_hostControlEndpoint = HostControlLaunch.Create(_hostControl, _hostControlData, identity, hostControlHome,
							_controlledCsvSelection);
						return new SuperCodeHostControlEndpoint(_hostControlEndpoint.Url, _hostControlEndpoint.Token, _hostControl.ThemeId, _hostControl.JalsavanThemeId);
					}, prepared, SuperCodeStartupPreparation.VerificationCachePath, hostControlPipe,
					DshHostCapabilities.GetHostVersion()).ConfigureAwait(false);
				// Chat-startup timing is published only when the launch environment defines these
				// keys.
				_chatStartupApmEnabled = launch.StartInfo.Environment.ContainsKey("SUPER_CODE_GALVARIA_APM_LIBRARY");
				_chatStartupApmDiagnostics = launch.StartInfo.Environment.ContainsKey("SUPER_CODE_GALVARIA_APM_DIAGNOSTICS");
				LogHelper.Quote.LogInfo("[SuperCode] launch preparation ms=" +
					((long)Stopwatch.GetElapsedTime(started).TotalMilliseconds));
				return launch;
			}, null, null, null, 2, message => LogHelper.Quote.LogWarn(message), DshHostOutputLog.Write,
				ReportUnexpectedHostExit);
			_supervisor = supervisor;
			_lease = new SuperCodeRuntimeMcpLease(supervisor, _releaseMcp);
			_attempt = new CancellationTokenSource();
			var token = _attempt.Token;
			// The run loop starts on a pool thread. Its completion is awaited by StopAttemptAsync,
			// not here.
			_run = Task.Run(() => RunObservedAsync(supervisor, token));
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[SuperCode] desktop setup failed: {ex.GetType().Name}");
			try { await StopAttemptAsync().ConfigureAwait(false); }
			catch (Exception cleanupError) { LogHelper.Quote.LogError($"[SuperCode] setup cleanup failed: {cleanupError.GetType().Name}"); }
			try { await ShowFailureAsync(ex).ConfigureAwait(false); }
			catch (Exception feedbackError) { LogHelper.Quote.LogError($"[SuperCode] desktop failure display failed: {feedbackError.GetType().Name}"); }
		}
		finally { _gate.Release(); }
	}

	/// <summary>
	/// Formats the exit code for the log. Example: -9 becomes "signal_9", 1 becomes "exit_1", and
	/// no code becomes "unknown". The extra error report is sent only on macOS, when the variable
	/// is not "0" and privacy consent was accepted.
	/// </summary>
	private static void ReportUnexpectedHostExit(SuperCodeUnexpectedExit observation)
	{
		var phase = observation.WasReady ? "after_ready" : "before_ready";
		var code = observation.ExitCode is { } value
			? value < 0 ? "signal_" + (-value).ToString(CultureInfo.InvariantCulture) : "exit_" + value.ToString(CultureInfo.InvariantCulture)
			: "unknown";
		LogHelper.Quote.LogWarn($"[SuperCode] Host exited unexpectedly phase={phase} code={code}");
		if (OperatingSystem.IsMacOS() && Environment.GetEnvironmentVariable("SUPER_CODE_APM_SDK_ENABLED") != "0"
			&& GalvaRia.Product.Login.AiPrivacyConsent.IsAccepted())
		{
			APMException.AddErrorLog("LumiHost", phase, code, ["appVersion=" + ApplicationHelper.GetExeVersion()]);
		}
	}

	/// <summary>
	/// Failures after the token is cancelled are treated as a normal stop. Any other failure
	/// revokes host-control state first, then stops the lease, endpoint and pipe, each guarded so
	/// one cleanup error does not skip the rest. The failure is shown last.
	/// </summary>
	private async Task RunObservedAsync(SuperCodeSupervisor supervisor, CancellationToken token)
	{
		try { await new SuperCodeDesktopSession(supervisor, ready => ShowReadyAsync(supervisor, ready, token)).RunAsync(token).ConfigureAwait(false); }
		catch (OperationCanceledException) when (token.IsCancellationRequested) { }
		catch (Exception) when (token.IsCancellationRequested) { }
		catch (Exception ex)
		{
			// A marker is attached only for the lease-in-use owner failure or one of the listed
			// supervisor error codes.
			var marker = ex is SuperCodeOwnerException { Failure: SuperCodeOwnerFailure.LeaseInUse } ? "owner-lease-in-use"
				: supervisor.ErrorCode is "cleanup-required" or "ready-timeout" or "supervision-failed" or "restart-exhausted"
					? supervisor.ErrorCode : null;
			LogHelper.Quote.LogError($"[SuperCode] desktop session failed: {SafeExceptionDetails(ex)}"
				+ (ex.InnerException is null ? string.Empty : $" <- {SafeExceptionDetails(ex.InnerException)}")
				+ (marker is null ? string.Empty : $" code={marker}"));
			RevokeHostAccount("shutdown");
			try { await _lease!.StopAsync().ConfigureAwait(false); }
			catch (Exception cleanupError) { LogHelper.Quote.LogError($"[SuperCode] desktop fault cleanup failed: {cleanupError.GetType().Name}"); }
			try { if (_hostControlEndpoint is not null) await _hostControlEndpoint.DisposeAsync().ConfigureAwait(false); }
			catch (Exception hostControlError) { LogHelper.Quote.LogError($"[SuperCode] host control cleanup failed: {hostControlError.GetType().Name}"); }
			await StopHostPipeAsync().ConfigureAwait(false);
			try { await ShowFailureAsync(ex).ConfigureAwait(false); }
			catch (Exception feedbackError) { LogHelper.Quote.LogError($"[SuperCode] desktop failure display failed: {feedbackError.GetType().Name}"); }
		}
	}

	/// <summary>
	/// Logs only the exception type and HRESULT as eight hex digits, never the message. Example:
	/// HResult -2146233088 logs as 0x80131500.
	/// </summary>
	private static string SafeExceptionDetails(Exception error)
	{
		return (error.GetType().FullName ?? nameof(Exception)) + " hresult=0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Returns at once; the browser is built in a posted callback that skips the work when the
	/// supervisor, ready URL, token, panel or shell is no longer current.
	/// </summary>
	private Task ShowReadyAsync(SuperCodeSupervisor supervisor, SuperCodeReadyUrl ready, CancellationToken token)
	{
		var readyAt = Stopwatch.GetTimestamp();
		LogHelper.Quote.LogInfo("[SuperCode] runtime ready");
		Dispatcher.UIThread.Post(delegate
		{
			if (_ending || token.IsCancellationRequested || !ReferenceEquals(_supervisor, supervisor) || supervisor.State != SuperCodeSupervisorState.Ready || !ReferenceEquals(supervisor.ReadyUrl, ready) || _panel is null || _shell is null) return;
			try
			{
				LogHelper.Quote.LogInfo("[SuperCode] ready UI queue ms=" + ((long)Stopwatch.GetElapsedTime(readyAt).TotalMilliseconds));
				var started = Stopwatch.GetTimestamp();
				if (_authentication.UserId != _userId) throw new InvalidOperationException("登录账号已改变。");
				var startupUri = ready.Url;
				var policy = new GalvaRiaBrowserNavigationPolicy(startupUri, uri => ExplorerHelper.OpenUrl(uri.AbsoluteUri));
				// Any previous browser is removed before the new one is created, so only one view
				// is ever attached.
				ClearBrowser();
				var diagnostics = SuperCodeWebViewDiagnostics.Create(Environment.GetEnvironmentVariable("GALVARIA_AI_WEBVIEW_DIAG"),
					File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "galvaria-ai-test-package")),
					text => LogHelper.Quote.LogWarn(text));
				_chatRuntimeReady = readyAt;
				// The document-start script combines window globals, the shell frame palette and
				// optional diagnostics, all computed for this ready URL.
				var scriptDocument = SuperCodeWindowGlobals.Create(startupUri,
					new { role = "main", instance = new { id = 1, kind = "native" } }, true)
					+ new SuperCodeShellFramePatch(startupUri, _shell.ContentCardColors).BuildDocumentStartScript()
					+ (diagnostics?.Script ?? string.Empty);
				var script = new GalvaRiaBrowserUserScript(scriptDocument, "galvariaPageDiagnostics", message => diagnostics?.Receive(message), 16384);
				_browser = GalvaRia.CompositeControl.GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(ready.Url.AbsoluteUri,
					"SuperCode", "SuperCode", "SuperCode", 0, 0, 0, 0, GalvaRiaBrowserSurfaceStyle.Default,
					GalvaRiaDiscoverySkinMode.Auto, GalvaRiaWebBridgeMode.None, NavigationPolicy: policy,
					UserScript: script, AutoOpenDevTools: diagnostics is not null));
				_browser.DocumentReady += OnDocumentReady;
				var browser = _browser;
				var epoch = _hostControl.AccountEpoch;
				// Recording the epoch ties this browser to the current account generation; later
				// callbacks compare it with AccountEpoch.
				_browserEpoch = epoch;
				// The liveness check captures this browser, supervisor, ready URL and epoch, so
				// recovery stops once any of them is replaced.
				_browserRecoveryView = new SuperCodeBrowserRecoveryView(browser, ready.Url, () => !_ending && !token.IsCancellationRequested
					&& epoch == _hostControl.AccountEpoch && _authentication.UserId == _userId && ReferenceEquals(_browser, browser)
					&& ReferenceEquals(_supervisor, supervisor) && supervisor.State == SuperCodeSupervisorState.Ready
					&& ReferenceEquals(supervisor.ReadyUrl, ready));
				// Recovery failure is reported through the UI thread and fails startup only if
				// this browser and supervisor are still current.
				_browserRecovery = new(_browserRecoveryView,
					() => Dispatcher.UIThread.Post(() => { if (_ending || token.IsCancellationRequested || epoch != _hostControl.AccountEpoch || _authentication.UserId != _userId || !ReferenceEquals(_browser, browser) || !ReferenceEquals(_supervisor, supervisor) || supervisor.State != SuperCodeSupervisorState.Ready || !ReferenceEquals(supervisor.ReadyUrl, ready)) return; FailBrowserStartup(); }), ex => LogHelper.Quote.LogError($"[SuperCode] WebView recovery failed: {ex.GetType().Name}"), token);
				// The overlay sits in the same grid cell as the browser and is added after it, so
				// it draws on top; both clip to bounds.
				_externalSiteOverlay = new() { ClipToBounds = true };
				_browserLayer = new FxGrid { ClipToBounds = true };
				_browserLayer.Children.Add(_browser);
				_browserLayer.Children.Add(_externalSiteOverlay);
				_panel.SetContent(_browserLayer);
				// If the startup route is not confirmed within 15 seconds while this browser is
				// still current, startup fails.
				_browserStartupDeadline = DispatcherTimer.RunOnce(() =>
				{
					if (ReferenceEquals(_browser, browser) && !_browserReady) FailBrowserStartup();
				}, TimeSpan.FromSeconds(15));
				LogHelper.Quote.LogInfo("[SuperCode] webview creation ms=" + ((long)Stopwatch.GetElapsedTime(started).TotalMilliseconds));
			}
			catch (Exception ex)
			{
				// Revokes host control and cancels the attempt on the UI thread; stopping the
				// lease is then moved to a pool thread.
				RevokeHostAccount("shutdown");
				try { _attempt?.Cancel(); } catch (ObjectDisposedException) { }
				_ = Task.Run(() => HandleReadyPresentationFailureAsync(supervisor, ex));
			}
		});
		return Task.CompletedTask;
	}

	/// <summary>
	/// Resets every piece of per-browser state. Pending route work is cancelled first, and all
	/// reports counted so far become stale. Plugin and external-site views are detached, and quota
	/// navigation ends. The browser is then unhooked and its disposal added to the pending release
	/// chain.
	/// </summary>
	private void ClearBrowser()
	{
		Dispatcher.UIThread.VerifyAccess();
		_browserStartupDeadline?.Dispose();
		_browserStartupDeadline = null;
		CancelShellRoute();
		_browserReady = false;
		_shell?.SetAccountMenuAccess(null);
		_confirmedPluginRoute = null;
		_supersededShellRouteReportSequence = Interlocked.Read(ref _shellRouteReportSequence);
		_shell?.ApplyAssistantPanelRoute(null);
		_shell?.ClearUnreadState();
		_platform.PluginSites?.DetachMainBrowser();
		_platform.ExternalSite?.Reset();
		if (_browserLayer is not null) _panel?.SetContent(null);
		EndQuotaNavigation();
		_quotaHandoff?.Dispose();
		_quotaHandoff = null;
		_confirmedBrowserDestination = null;
		_browserLayer?.Children.Clear();
		_browserLayer = null;
		_externalSiteOverlay = null;
		_browserRecoveryView?.Dispose();
		_browserRecoveryView = null;
		if (_browserRecovery is { } recovery) { _browserRecovery = null; _ = DisposeBrowserRecoveryObservedAsync(recovery); }
		if (_browser is { } browser)
		{
			_browser = null;
			browser.DocumentReady -= OnDocumentReady;
			// A release chain that completed successfully is replaced. Otherwise the new disposal
			// is joined with it, so a faulted earlier disposal still shows up in the chain
			// shutdown awaits.
			_pendingBrowserRelease = _pendingBrowserRelease.IsCompletedSuccessfully
				? browser.DisposeAsync().AsTask()
				: Task.WhenAll(_pendingBrowserRelease, browser.DisposeAsync().AsTask());
		}
		_chatDocumentReady = 0;
		_chatOpeningVisible = false;
	}

	private void FailBrowserStartup()
	{
		// Revocation comes before clearing, following the order noted in RevokeHostAccount.
		LogHelper.Quote.LogWarn($"[SuperCode] web shell startup failed documentReady={Volatile.Read(ref _chatDocumentReady) != 0L}");
		RevokeHostAccount("shutdown");
		ClearBrowser();
		_shell?.SetStartupState(false, "DSH 页面未响应，请重试。", true);
	}

	private static async Task DisposeBrowserRecoveryObservedAsync(SuperCodeWebViewRecovery recovery)
	{
		try { await recovery.DisposeAsync().ConfigureAwait(false); }
		catch (Exception cleanupError) { LogHelper.Quote.LogError($"[SuperCode] WebView recovery cleanup failed: {cleanupError.GetType().Name}"); }
	}

	/// <summary>
	/// Stops the lease only if this supervisor is still the current one, then shows the failure for
	/// that supervisor.
	/// </summary>
	private async Task HandleReadyPresentationFailureAsync(SuperCodeSupervisor supervisor, Exception ex)
	{
		LogHelper.Quote.LogError($"[SuperCode] ready display failed: {ex.GetType().Name}");
		try
		{
			if (ReferenceEquals(_supervisor, supervisor) && _lease is not null) await _lease.StopAsync().ConfigureAwait(false);
		}
		catch (Exception cleanupError) { LogHelper.Quote.LogError($"[SuperCode] ready display cleanup failed: {cleanupError.GetType().Name}"); }
		try { await ShowFailureAsync(ex, quoteInitialization: false, supervisor: supervisor).ConfigureAwait(false); }
		catch (Exception feedbackError) { LogHelper.Quote.LogError($"[SuperCode] ready failure display failed: {feedbackError.GetType().Name}"); }
	}

	/// <summary>
	/// Acts only for the current browser on a page with the same scheme, host and port as the ready
	/// URL. The frame palette is re-synced on every such load. The startup route is requested only
	/// on the first ready document and only while the startup deadline is pending.
	/// </summary>
	private void OnDocumentReady(object? sender, EventArgs e)
	{
		if (sender == _browser && _supervisor?.State == SuperCodeSupervisorState.Ready
			&& _supervisor.ReadyUrl is { } ready && Uri.TryCreate(_browser?.CurrentUrl, UriKind.Absolute, out var page)
			&& page.Scheme == ready.Url.Scheme && page.IdnHost == ready.Url.IdnHost
			&& page.Port == ready.Url.Port)
		{
			if (_shell is { } shell && _browser is { } browser)
				_ = SyncShellFrameAsync(browser, new SuperCodeShellFramePatch(ready.Url, shell.ContentCardColors));
			// CompareExchange with 0 and 0 is an atomic read; the next call stores the timestamp
			// only if the value is still zero.
			if (Interlocked.CompareExchange(ref _chatDocumentReady, 0, 0) != 0 || _browserStartupDeadline is null) return;
			Interlocked.CompareExchange(ref _chatDocumentReady, Stopwatch.GetTimestamp(), 0);
			LogHelper.Quote.LogInfo("[SuperCode] web document ready");
			RequestShellRoute("assistant", startup: true);
		}
	}
	private void OnChatStartupLayoutChanged((string Mode, double Ratio) _)
	{
		ObserveChatOpening();
	}

	private void ObserveChatOpening()
	{
		ObserveChatOpening(false);
	}

	/// <summary>
	/// Publishes an intent only when chat visibility flips. Because &amp;&amp; binds tighter than
	/// ||, "aiExpanded" counts only on the chat and home routes. The startup is "cold" only on the
	/// startup reveal with ordered timestamps (starting before runtime ready, runtime ready before
	/// document ready). Otherwise it is "warm" with null phase times.
	/// </summary>
	private void ObserveChatOpening(bool coldReveal)
	{
		if (_ending || !_chatStartupApmEnabled || _chatDocumentReady == 0 || _shell is not { } shell
			|| _browser is not { } browser || _browserEpoch != _hostControl.AccountEpoch
			|| _supervisor?.ReadyUrl is not { } ready) return;
		var copilot = shell.CopilotSnapshot;
		var visible = (!copilot.IsDetached && (shell.ProjectedCopilotLayoutMode == "split" || shell.WebWorkspaceCopilotVisible
			|| shell.ProjectedCopilotLayoutMode == "aiExpanded"
				&& _hostControl.Route is "chat" or "home"));
		if (visible == _chatOpeningVisible) return;
		_chatOpeningVisible = visible;
		var origin = ready.Url.GetLeftPart(UriPartial.Authority);
		if (!visible)
		{
			// A hidden chat sends the JavaScript literal null as the intent.
			_ = PublishChatStartupIntentAsync(browser, origin, ++_chatStartupIntentSequence, "null", _chatStartupApmDiagnostics);
			return;
		}
		var now = Stopwatch.GetTimestamp();
		var started = Volatile.Read(ref _chatRuntimeStarting);
		var cold = coldReveal && started > 0 && started <= _chatRuntimeReady && _chatRuntimeReady <= _chatDocumentReady;
		var mode = cold ? "cold" : "warm";
		var runtimeMs = cold ? (long)Stopwatch.GetElapsedTime(started, now).TotalMilliseconds : 0L;
		// For a cold start, wall is the current Unix milliseconds minus the time since the runtime
		// started. Example: if it started 1,200 ms ago, wall points 1,200 ms into the past; for
		// warm it is simply now.
		var wall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - runtimeMs;
		var launchMs = cold ? (long)Stopwatch.GetElapsedTime(started, _chatRuntimeReady).TotalMilliseconds : (long?)null;
		var readyMs = cold ? (long)Stopwatch.GetElapsedTime(_chatRuntimeReady, _chatDocumentReady).TotalMilliseconds : (long?)null;
		var json = JsonSerializer.Serialize(new { mode, wall, launchMs, readyMs });
		if (_chatStartupApmDiagnostics) LogHelper.Quote.LogInfo("[SuperCode] chat startup intent mode=" + mode);
		_ = PublishChatStartupIntentAsync(browser, origin, ++_chatStartupIntentSequence, json, _chatStartupApmDiagnostics);
	}

	/// <summary>
	/// The script runs only in the top window at the expected origin. It is skipped when the page
	/// already holds an equal or newer sequence, so scripts finishing out of order never overwrite
	/// a newer intent. The intent is inserted as raw JSON.
	/// </summary>
	private static async Task PublishChatStartupIntentAsync(GalvaRiaBrowserView browser, string origin, long sequence, string intent, bool diagnostics)
	{
		try
		{
			var diagnosticsScript = diagnostics ? "window.galvariaChatStartupDiagnostics=true;console.warn('[galvaria-apm-startup] intent-dispatched');" : string.Empty;
			var script = "(()=>{const sequence=" + JsonSerializer.Serialize(sequence) +
				";if(window.top!==window||location.origin!==" + JsonSerializer.Serialize(origin) + "||(window.galvariaChatStartupSequence??0)>=sequence)return;" + diagnosticsScript + "window.galvariaChatStartupSequence=sequence;window.galvariaChatStartupIntent=" + intent + ";window.dispatchEvent(new Event('galvaria-chat-startup-intent'));})();";
			await browser.ExecuteScriptAsync(script);
		}
		catch (Exception ex) { LogHelper.Quote.LogWarn($"[SuperCode] chat startup observation unavailable: {ex.GetType().Name}"); }
	}

	/// <summary>
	/// The browser is cleared only if no newer revocation has happened since and the browser
	/// belongs to another epoch.
	/// </summary>
	private void OnHostAccountRevoked()
	{
		_revokeDatahub();
		var epoch = _hostControl.AccountEpoch;
		Dispatcher.UIThread.Post(() => { if (epoch == _hostControl.AccountEpoch && _browserEpoch != epoch) ClearBrowser(); });
	}

	/// <summary>
	/// Host control gets the new theme immediately; the views, article theme and frame palette are
	/// updated on the UI thread.
	/// </summary>
	private void OnThemeChanged(object? sender, EventArgs e)
	{
		if (_ending) return;
		var (themeId, themeModeText, themeColorText) = HostControlTheme.Current();
		_hostControl.SetTheme(themeId, themeModeText, themeColorText);
		Dispatcher.UIThread.Post(() =>
		{
			if (_ending) return;
			_platform.ExternalSite?.SetTheme(themeId != "light");
			_platform.RefreshArticleTheme();
			if (_shell is { } shell && _browser is { } browser
				&& _supervisor?.ReadyUrl is { } ready)
				_ = SyncShellFrameAsync(browser, new SuperCodeShellFramePatch(ready.Url, shell.ContentCardColors));
		});
	}

	/// <summary>
	/// The patch runs only while the browser shows a page the patch matches; script errors are
	/// logged, not thrown.
	/// </summary>
	private static async Task SyncShellFrameAsync(GalvaRiaBrowserView browser, SuperCodeShellFramePatch patch)
	{
		if (!patch.Matches(Uri.TryCreate(browser.CurrentUrl, UriKind.Absolute, out var current) ? current : null)) return;
		try { await browser.ExecuteScriptAsync(patch.BuildNavigationCompletedScript()); }
		catch (Exception ex) { LogHelper.Quote.LogWarn($"[SuperCode] shell frame palette unavailable: {ex.GetType().Name}"); }
	}

	/// <summary>
	/// Shows the failure in a posted callback and returns immediately. When a supervisor is given,
	/// the failure is shown only while that supervisor is still current, so a failure from a
	/// replaced attempt does not replace newer content.
	/// </summary>
	private Task ShowFailureAsync(Exception ex, bool quoteInitialization = false, SuperCodeSupervisor? supervisor = null)
	{
		if (_ending) return Task.CompletedTask;
		Dispatcher.UIThread.Post(delegate
		{
			if (_ending || _panel is null || supervisor is not null && !ReferenceEquals(_supervisor, supervisor)) return;
			try
			{
				var message = SuperCodeStartupFailure.Message(ex, quoteInitialization);
				if (ex is SuperCodeClosureException closure) LogHelper.Quote.LogWarn("[SuperCode] closure rejected reason_code=" + closure.ReasonCode + " relative_path=" + (closure.RelativePath ?? "-"));
				ClearBrowser();
				_panel.SetContent(Message(message));
				_shell?.SetStartupState(false, message, true);
			}
			catch (Exception feedbackError) { LogHelper.Quote.LogError($"[SuperCode] failure display failed: {feedbackError.GetType().Name}"); }
		});
		return Task.CompletedTask;
	}

	private static FxTextBlock Message(string value) => new()
	{
		Text = value,
		TextWrapping = Avalonia.Media.TextWrapping.Wrap,
		Margin = new Thickness(24),
		VerticalAlignment = VerticalAlignment.Center
	};

	/// <summary>
	/// An async void event handler, so every exception is caught here; otherwise it would escape to
	/// the dispatcher.
	/// </summary>
	private async void OnShellClosed(object? sender, EventArgs e)
	{
		try { await DisposeAsync(); }
		catch (Exception ex) { LogHelper.Quote.LogError($"[SuperCode] desktop stop failed: {ex.GetType().Name}"); }
	}

	public void RequestStop() => _ = StopObservedAsync();

	/// <summary>
	/// Must run on the UI thread. Ending is set before the browser is cleared, so callbacks queued
	/// afterwards do nothing. The returned task covers browser disposals and plugin-site shutdown.
	/// </summary>
	public Task PrepareWebViewShutdownAsync()
	{
		Dispatcher.UIThread.VerifyAccess();
		_ending = true;
		_pluginRouteRecovery?.Stop(long.MaxValue);
		var pluginShutdown = _platform.PluginSites?.PrepareShutdownAsync();
		ClearBrowser();
		return pluginShutdown is null ? _pendingBrowserRelease : Task.WhenAll(_pendingBrowserRelease, pluginShutdown);
	}

	private async Task StopObservedAsync()
	{
		try { await DisposeAsync().ConfigureAwait(false); }
		catch (Exception ex) { LogHelper.Quote.LogError($"[SuperCode] desktop stop failed: {ex.GetType().Name}"); }
	}

	internal void RevokeForAccountSwitch() => RevokeHostAccount("switch");

	/// <summary>
	/// The epoch is read before SetAccount, which may advance it. Plugin sites get the epoch read
	/// after the call, while plugin route recovery stops with the one read before. That stop runs
	/// on the UI thread either way.
	/// </summary>
	private void RevokeHostAccount(string reason)
	{
		var epoch = _hostControl.AccountEpoch;
		// Revoke host-control state before WebView, MCP, supervisor, or datahub cleanup.
		_hostControl.SetAccount(null, reason);
		_platform.PluginSites?.EndAccount(_hostControl.AccountEpoch);
		if (Dispatcher.UIThread.CheckAccess()) _pluginRouteRecovery?.Stop(epoch);
		else Dispatcher.UIThread.Post(() => _pluginRouteRecovery?.Stop(epoch));
	}

	/// <summary>
	/// Concurrent and repeated calls share one cleanup task; only a faulted earlier run is replaced
	/// by a fresh attempt.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		lock (_disposeGate)
		{
			_disposeTask = _disposeTask is null || _disposeTask.IsFaulted ? DisposeCoreAsync() : _disposeTask;
			return new(_disposeTask);
		}
	}

	private async Task DisposeCoreAsync()
	{
		_ending = true;
		// No user at all means "signOut", a different user means "switch", and the same user means
		// "shutdown".
		var reason = string.IsNullOrWhiteSpace(_authentication.UserId) ? "signOut" : _authentication.UserId != _userId ? "switch" : "shutdown";
		RevokeHostAccount(reason);
		_platform.PluginSites?.Dispose();
		if (_panel is not null) _panel.PanelPresentationChanged -= OnPanelPresentationChanged;
		_hostControl.RouteReported -= OnHostRouteChanged;
		if (_shell is not null)
		{
			_shell.CopilotConversationRequested -= OnCopilotConversationRequested;
			_shell.LayoutChanged -= OnChatStartupLayoutChanged;
			_shell.WebWorkspaceCopilotVisibilityChanged -= ObserveChatOpening;
		}
		ThemeManager.Current.ThemeChanged -= OnThemeChanged;
		_hostControl.AccountRevoked -= OnHostAccountRevoked;
		_quoteWait.Cancel();
		_quoteGate.Cancel();
		UnsubscribeQuoteInitialization();
		_attempt?.Cancel();
		// The pending preference save and prepared-installation disposal finish before the gate is
		// taken.
		await _saveStartupChatPreference.ConfigureAwait(false);
		await _preparedInstallation.DisposeAsync().ConfigureAwait(false);
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			await StopAttemptAsync().ConfigureAwait(false);
			// View cleanup is posted to the UI thread and not awaited, so the task can complete
			// before these handlers are removed and the views disposed.
			Dispatcher.UIThread.Post(delegate
			{
				try
				{
					if (_shell is not null)
					{
						_shell.Closed -= OnShellClosed;
						_shell.WebPageRequested -= OnShellWebPageRequested;
						_shell.WebTargetRequested -= OnShellWebTargetRequested;
						_shell.WebNavigationCancelled -= OnShellWebNavigationCancelled;
						_shell.NavigationIntentChanged -= OnShellNavigationIntentChanged;
						_shell.TryReturnFromHostWebPage = null;
						_shell.DockSideChanged -= OnCopilotDockSideChanged;
						_shell.StartupChatHiddenChanged -= OnStartupChatHiddenChanged;
					}
					// The workspace hook is cleared only if it still points at this host's
					// handler.
					if (ProductWorkspace.OpenComponentConversation == (Action<WorkspacePanelContext>)OpenComponentConversation)
						ProductWorkspace.OpenComponentConversation = null;
					_pluginRouteRecovery?.Dispose();
					ClearBrowser();
					_shellChannel?.Dispose();
					_panel?.Dispose();
				}
				catch (Exception feedbackError) { LogHelper.Quote.LogError($"[SuperCode] view cleanup failed: {feedbackError.GetType().Name}"); }
			});
			_quoteWait.Dispose();
			_hostControl.Dispose();
			_platform.Dispose();
		}
		finally { _gate.Release(); }
	}

	/// <summary>
	/// Cancels the attempt and revokes host control, then awaits the run loop, stops the lease, and
	/// disposes the token source, endpoint and pipe. Cancellation from the run loop is expected and
	/// swallowed. An epoch of zero means no browser was ever created, so none is revoked.
	/// </summary>
	private async Task StopAttemptAsync()
	{
		_attempt?.Cancel();
		RevokeHostAccount("shutdown");
		if (_browserEpoch != 0) _platform.RevokeEpoch(_browserEpoch);
		try { await _run.ConfigureAwait(false); }
		catch (OperationCanceledException) { }
		if (_lease is { } lease) { await lease.StopAsync().ConfigureAwait(false); _lease = null; _supervisor = null; }
		_attempt?.Dispose();
		_attempt = null;
		if (_hostControlEndpoint is not null) { await _hostControlEndpoint.DisposeAsync().ConfigureAwait(false); _hostControlEndpoint = null; }
		await StopHostPipeAsync().ConfigureAwait(false);
		_run = Task.CompletedTask;
	}

	/// <summary>
	/// Always stops any existing pipe first. It returns null while ending or without host sessions.
	/// Each session the pipe creates checks that the user and account epoch are still the ones
	/// captured here. On a start failure, the drawings and feed lease are disposed and null is
	/// returned.
	/// </summary>
	private async Task<string?> StartHostPipeAsync()
	{
		await StopHostPipeAsync().ConfigureAwait(false);
		if (_hostSessions is not { } sessions || _ending) return null;
		var user = _userId; var epoch = _hostControl.AccountEpoch;
		var feedLease = new DshRealtimeFeedLease(sessions.Feed);
		var pending = new DshPendingDrawings();
		var chatRoutes = new DshLocalChatContexts();
		_localChat = chatRoutes;
		var cloudWarn = new DshCloudWarnAnalysis();
		_cloudWarnAnalysis = cloudWarn;
		try
		{
			_hostPipe = DshHostPipe.Start(() => sessions.Create(
				user, () => !_ending && !string.IsNullOrWhiteSpace(user) && _authentication.UserId == user && _hostControl.AccountEpoch == epoch,
				feedLease, pending, cloudWarn, chatRoutes), pending);
			_hostPipeFeed = feedLease;
			return _hostPipe.Endpoint;
		}
		catch (Exception ex)
		{
			pending.Dispose();
			feedLease.Dispose();
			LogHelper.Quote.LogError($"[SuperCode] host pipe start failed: {ex.GetType().Name}");
			return null;
		}
	}

	/// <summary>
	/// Interlocked.Exchange hands each pipe and lease to one caller only, so overlapping stops
	/// dispose them once.
	/// </summary>
	private async Task StopHostPipeAsync()
	{
		_cloudWarnAnalysis = null;
		var pipe = Interlocked.Exchange(ref _hostPipe, null);
		var lease = Interlocked.Exchange(ref _hostPipeFeed, null);
		try { if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false); }
		catch (Exception ex) { LogHelper.Quote.LogError($"[SuperCode] host pipe stop failed: {ex.GetType().Name}"); }
		lease?.Dispose();
	}

	private void OpenComponentConversation(WorkspacePanelContext target)
	{
		_ = OpenComponentConversationObservedAsync(target);
	}

	/// <summary>
	/// For widgets on the main shell, the workspace page is recorded first, and the state is marked
	/// visible only while that page stays current. The state provider runs on the UI thread on each
	/// request. State JSON over 131072 characters is reported as unavailable. Parsed state is
	/// cloned so the document can be disposed before it is returned.
	/// </summary>
	private async Task OpenComponentConversationObservedAsync(WorkspacePanelContext target)
	{
		try
		{
			if (_ending || _authentication.UserId != _userId || _localChat is not { } localChat) return;
			var mainSurface = TopLevel.GetTopLevel(target.Widget) == _shell;
			var sourcePage = mainSurface ? ((DshDesktopSources.Host() as GalvaRia.Interface.AI.IAIWorkspacePagePathHost)?.CurrentPagePath ?? throw new InvalidOperationException("Component page is unavailable")) : null;
			_shell?.SetLayoutMode("split");
			await localChat.OpenAsync(target.Id, target.Widget, async () => await Dispatcher.UIThread.InvokeAsync(() =>
			{
				if (_ending || _authentication.UserId != _userId || !target.IsAlive()) return (object)new { status = "deleted" };
				if (target.Widget is not GalvaRia.Interface.AI.IAICapableWidget producer) return (object)new { status = "deleted" };
				var json = producer.GetAIStateJson();
				if (json.Length > 131072)
					return (object)new { status = "unavailable" };
				using var document = JsonDocument.Parse(json);
				var page = DshDesktopSources.Host() as GalvaRia.Interface.AI.IAIWorkspacePagePathHost;
				var visible = target.IsVisible() && (!mainSurface || Equals(sourcePage, page?.CurrentPagePath));
				return (object)new { status = "available", visible, id = target.Id, title = target.Title, medium = producer.WidgetTypeKey, state = document.RootElement.Clone() };
			})).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[SuperCode] component conversation failed: {ex.GetType().Name}");
			await Dispatcher.UIThread.InvokeAsync(() => { if (!_ending) ToastService.ShowWarning("当前组件不可进入对话", 3000); });
		}
	}

	/// <summary>
	/// Holds the confirmed page behind a screenshot while the shell moves to settings and host
	/// control routes to recharge. It requires a current owner, a confirmed destination, a captured
	/// origin entry, and no pending wait or handoff. If already on recharge under general settings,
	/// or if the account operation cannot start, it returns quietly.
	/// </summary>
	private async Task OpenNativeQuotaSettingsAsync(AiShellWindow shell, HostControlLaunchIdentity owner, Func<bool> isCurrent)
	{
		if (!isCurrent() || _browser is not { } browser || _browserLayer is not { } layer)
			throw new InvalidOperationException("The current Web page cannot be held for quota navigation.");
		if (_preparingQuotaNavigation) return;
		if (_quotaNavigation is { } active)
		{
			if (active.IsCurrent(browser)) return;
			OnShellNavigationIntentChanged();
		}
		if (_quotaHandoff is not null || _shellRouteWait is not null
			|| _confirmedBrowserDestination is not { } previous || shell.CaptureNavEntry() is not { } origin)
			throw new InvalidOperationException("The current Web page cannot be held for quota navigation.");
		if (previous.Route == "settings/recharge" && origin.Page == "settings/general") return;
		var capture = _hostControl.TryBeginAccountOperation(owner, CancellationToken.None);
		try
		{
		if (capture is null) return;
		// The account operation is cancelled after 2 seconds, which also bounds the screenshot
		// capture.
		capture.CancelAfter(TimeSpan.FromSeconds(2));
		// A screenshot is taken only when the browser is visible with a positive size; otherwise
		// the hold covers nothing.
		var visible = browser.IsEffectivelyVisible && browser.Bounds is { Width: > 0, Height: > 0 };
		var viewportOwner = TopLevel.GetTopLevel(browser);
		var selectionVersion = shell.PluginPageSelectionVersion;
		// These snapshots are compared again after the await; any change in destination, window,
		// origin, selection or report count aborts.
		var reportSequence = Interlocked.Read(ref _shellRouteReportSequence);
		_preparingQuotaNavigation = true;
		try
		{
			var screenshot = visible
				? await HostControlSharePreview.CaptureViewportAsync(browser, capture.Token) : null;
			if (!isCurrent() || !ReferenceEquals(browser, _browser)) return;
			if (visible && screenshot is null || !ReferenceEquals(_confirmedBrowserDestination, previous)
				|| !ReferenceEquals(viewportOwner, TopLevel.GetTopLevel(browser)) || _quotaHandoff is not null
				|| _shellRouteWait is not null || shell.CaptureNavEntry() != origin
				|| selectionVersion != shell.PluginPageSelectionVersion
				|| reportSequence != Interlocked.Read(ref _shellRouteReportSequence))
				throw new InvalidOperationException("The confirmed Web page changed or could not be captured.");
			// Shows the screenshot over the browser and suppresses its native focus and
			// presentation while the route changes.
			var hold = new QuotaViewportHold(layer, browser, screenshot);
			var committed = false;
			try
			{
				hold.Show();
				// Quota state and the route request are created only inside the shell's navigation
				// callback. If the shell declines, the hold is disposed here. Once committed it
				// belongs to the presentation built in the callback.
				committed = shell.TryNavigateWebPage("settings/general", () =>
				{
					_quotaNavigation = new QuotaNavigation(shell, browser, isCurrent, origin,
						shell.PluginPageSelectionVersion, new(_hostControl, owner.AccountEpoch, previous, hold));
					RequestShellRoute("settings/recharge",
						page: "settings/general", quota: true);
				});
			}
			finally { if (!committed) hold.Dispose(); }
			if (!committed) throw new InvalidOperationException("The current account's quota settings could not be requested.");
			return;
		}
		finally { _preparingQuotaNavigation = false; }
		}
		finally { capture?.Dispose(); }
	}

	/// <summary>
	/// A cancelled quota wait ends quota navigation; any pending wait is expired, and a kept
	/// handoff retries its protected restore.
	/// </summary>
	private void OnShellWebNavigationCancelled()
	{
		if (_shellRouteWait?.Quota == true) InvalidateQuotaNavigation();
		CancelShellRoute();
		ScheduleQuotaHandoffRecovery();
	}

	/// <summary>
	/// If the settings page was never reached, the shell's pending navigation to it is cancelled
	/// too.
	/// </summary>
	private void OnShellNavigationIntentChanged()
	{
		if (_quotaNavigation is not { } quota) return;
		InvalidateQuotaNavigation();
		if (quota.SettingsEntry is null)
			quota.Shell.CancelPendingWebNavigation("settings/general");
	}

	/// <summary>
	/// Returns true when the shell's return is taken over here. That happens only after settings
	/// was reached and the trip is still current; a return route is then sent unless another
	/// request is pending. A stale trip is invalidated and the shell handles the return itself.
	/// </summary>
	private bool TryReturnFromQuotaSettings()
	{
		if (_quotaNavigation is not { SettingsEntry: not null } quota) return false;
		if (!quota.IsCurrent(_browser))
		{
			InvalidateQuotaNavigation();
			return false;
		}
		if (_shellRouteWait is null)
		{
			var return1 = quota.Presentation.Previous;
			LogHelper.Quote.LogInfo($"[SuperCode] quota return requested page={quota.Origin.Page} layout={quota.Origin.LayoutMode} route={return1.Route}");
			RequestShellRoute(return1.Route, return1.SessionId, return1.TargetId, quota: true);
		}
		return true;
	}

	/// <summary>
	/// Returns true when the report is consumed by quota handling. On a stale trip, reports with an
	/// id, or any report while a quota wait is pending, are consumed. A quota wait is resolved
	/// through the presentation; reports for settings itself, local closes and target refreshes are
	/// handled. Anything else ends the trip and falls through to normal handling.
	/// </summary>
	private bool TryHandleQuotaReport(DshBrowserDestination destination, string? requestId, bool rejected)
	{
		if (_quotaNavigation is not { } quota) return false;
		var acknowledging = _shellRouteWait?.Quota == true;
		if (!quota.IsCurrent(_browser))
		{
			OnShellNavigationIntentChanged();
			return acknowledging || requestId is not null;
		}
		if (_shellRouteWait is { Quota: true } wait)
		{
			if (requestId is null) return true;
			var outcome = quota.Presentation.Resolve(requestId, rejected ? null : destination);
			if (outcome == DshRoutePresentation.Result.Ignored) return true;
			CancelShellRoute();
			if (outcome is DshRoutePresentation.Result.Restore or DshRoutePresentation.Result.RestoreFailed)
			{
				LogHelper.Quote.LogWarn($"[SuperCode] quota route rejected route={wait.Route} request={wait.Id}");
				HandleQuotaRouteFailure(outcome == DshRoutePresentation.Result.RestoreFailed);
				return true;
			}
			LogHelper.Quote.LogInfo($"[SuperCode] quota route confirmed route={destination.Route} request={wait.Id} ms={(long)Stopwatch.GetElapsedTime(wait.Started).TotalMilliseconds}");
			PresentQuotaRoute(quota, destination, wait, outcome);
			return true;
		}
		if (quota.Presentation.IsLocalClose(destination, requestId))
		{
			LogHelper.Quote.LogInfo($"[SuperCode] quota settings closed locally route={destination.Route}");
			return TryReturnFromQuotaSettings();
		}
		if (destination == quota.Presentation.Settings) return true;
		if (quota.Presentation.TryRefreshSettingsTarget(destination, requestId))
		{
			UpdateQuotaSettingsTarget(quota, destination);
			return true;
		}
		InvalidateQuotaNavigation();
		return false;
	}

	/// <summary>
	/// Without restoring, the failure is shown at the settings page, or as a toast when already
	/// there, and the rolled-back destination is requested as a protected restore. When restoring
	/// already failed, the browser is failed.
	/// </summary>
	private void HandleQuotaRouteFailure(bool restoring)
	{
		if (_quotaNavigation is not { } quota) return;
		if (!quota.IsCurrent(_browser))
		{
			OnShellNavigationIntentChanged();
			return;
		}
		if (restoring) FailProtectedRestore();
		else
		{
			if (quota.SettingsEntry is null) quota.Shell.ReportWebNavigationFailure("settings/general");
			else ToastService.ShowWarning("相关功能暂时不可用，请稍后重试。", 3_000);
			var return1 = quota.Presentation.RollbackDestination;
			RequestShellRoute(return1.Route, return1.SessionId, return1.TargetId, quota: true, restoreProtectedPage: true);
		}
	}

	/// <summary>
	/// There are three cases. Opening settings applies the confirmed route and records the settings
	/// entry. An acknowledged return replays the origin history and ends the trip. Anything else
	/// updates the settings target.
	/// </summary>
	private void PresentQuotaRoute(QuotaNavigation quota, DshBrowserDestination destination,
		ShellRouteWait wait, DshRoutePresentation.Result outcome)
	{
		var opening = quota.SettingsEntry is null;
		var returned = !opening && outcome == DshRoutePresentation.Result.Reveal;
		// The trip is cleared before presenting so a return finishes it, and put back if
		// presenting throws.
		if (returned) _quotaNavigation = null;
		try
		{
			quota.Presentation.Present(destination, () =>
			{
				if (opening) ApplyConfirmedBrowserRoute(quota.Shell, destination, wait.Id, wait, quota.Origin);
				else if (returned)
				{
					_confirmedBrowserDestination = destination;
					quota.Shell.ApplyAssistantPanelRoute(destination.Route is "market-watch" or "feedback" ? destination.Route : null);
					if (!quota.Shell.TryReplayAcknowledgedReturn(quota.Origin, destination.SessionId, destination.TargetId))
						throw new InvalidOperationException("The quota return history is no longer available.");
					LogHelper.Quote.LogInfo($"[SuperCode] quota return committed page={quota.Origin.Page} layout={quota.Origin.LayoutMode}");
					_shellChannel?.Refresh();
					ObserveChatOpening();
				}
				else UpdateQuotaSettingsTarget(quota, destination);
				if (opening) quota.SettingsEntry = quota.Shell.CaptureNavEntry();
			});
			_confirmedBrowserDestination = destination;
			// An opening resolved as "Restored" is ended at once after presenting.
			if (opening && outcome == DshRoutePresentation.Result.Restored) EndQuotaNavigation();
		}
		catch (Exception error)
		{
			_quotaNavigation = quota;
			LogHelper.Quote.LogWarn($"[SuperCode] could not present the acknowledged quota route error={error.GetType().Name}");
			FailProtectedRestore();
		}
	}

	private void UpdateQuotaSettingsTarget(QuotaNavigation quota, DshBrowserDestination destination)
	{
		_confirmedBrowserDestination = destination;
		// The settings entry is captured again after the target changes, so IsCurrent compares
		// against the new entry.
		quota.Shell.ReplaceCurrentWebTarget(destination.SessionId, destination.TargetId);
		quota.SettingsEntry = quota.Shell.CaptureNavEntry();
	}

	/// <summary>
	/// Makes all reports counted so far stale. If the account and browser are still current and the
	/// presentation can supersede its opening, the presentation is kept as a handoff and a restore
	/// is scheduled; otherwise quota navigation ends.
	/// </summary>
	private void InvalidateQuotaNavigation()
	{
		if (_quotaNavigation is not { } quota) return;
		_supersededShellRouteReportSequence = Interlocked.Read(ref _shellRouteReportSequence);
		if (quota.IsAccountCurrent() && ReferenceEquals(quota.Browser, _browser) && quota.Presentation.TrySupersedeOpening())
		{
			_quotaNavigation = null;
			_quotaHandoff = quota.Presentation;
			CancelShellRoute();
			ScheduleQuotaHandoffRecovery();
			return;
		}
		EndQuotaNavigation();
	}

	/// <summary>
	/// Posted so it runs after the current handler and only if no new route request was made
	/// meanwhile.
	/// </summary>
	private void ScheduleQuotaHandoffRecovery()
	{
		if (_quotaHandoff is not { } handoff) return;
		Dispatcher.UIThread.Post(() =>
		{
			if (ReferenceEquals(_quotaHandoff, handoff) && _shellRouteWait is null) RecoverQuotaHandoff();
		});
	}

	/// <summary>
	/// Requests the handoff's previous destination as a protected restore only while the handoff,
	/// browser, user and epoch are all current.
	/// </summary>
	private void RecoverQuotaHandoff()
	{
		if (_quotaHandoff is not { } handoff || !handoff.IsCurrent || _ending || !_browserReady
			|| _authentication.UserId != _userId || _browserEpoch != _hostControl.AccountEpoch) return;
		var destination = handoff.Previous;
		RequestShellRoute(destination.Route, destination.SessionId, destination.TargetId, restoreProtectedPage: true);
	}

	/// <summary>
	/// While a handoff exists, unsolicited reports are always consumed. Reports with an id are
	/// resolved only while restoring: "Restored" presents the destination, "Ignored" leaves the
	/// wait pending, and every other result fails the restore.
	/// </summary>
	private bool TryHandleQuotaHandoffRecovery(DshBrowserDestination destination, string? requestId, bool rejected)
	{
		if (_quotaHandoff is not { } handoff) return false;
		if (requestId is null) return true;
		if (!handoff.Restoring) return false;
		var outcome = handoff.Resolve(requestId, rejected ? null : destination);
		if (outcome == DshRoutePresentation.Result.Ignored) return true;
		CancelShellRoute();
		if (outcome == DshRoutePresentation.Result.Restored)
			PresentQuotaHandoff(handoff, destination, () => { });
		else FailProtectedRestore();
		return true;
	}

	/// <summary>
	/// The handoff is cleared only after it presents without error; a failure there fails the
	/// protected restore.
	/// </summary>
	private void PresentQuotaHandoff(DshRoutePresentation handoff, DshBrowserDestination destination, Action commitShellRoute)
	{
		try
		{
			handoff.Present(destination, commitShellRoute);
			_confirmedBrowserDestination = destination;
			_quotaHandoff = null;
		}
		catch (Exception error)
		{
			LogHelper.Quote.LogWarn($"[SuperCode] could not present the quota navigation successor error={error.GetType().Name}");
			FailProtectedRestore();
		}
	}

	/// <summary>
	/// Clears the trip first, expires a pending quota wait, then disposes the presentation.
	/// </summary>
	private void EndQuotaNavigation()
	{
		var quota = _quotaNavigation; _quotaNavigation = null;
		if (_shellRouteWait?.Quota == true) CancelShellRoute();
		if (quota is null) return;
		quota.Presentation.Dispose();
	}

	/// <summary>
	/// Ignored once ending or after the account or epoch changed; otherwise escalated to a full
	/// browser startup failure.
	/// </summary>
	private void FailProtectedRestore()
	{
		if (_ending || _authentication.UserId != _userId || _browserEpoch != _hostControl.AccountEpoch) return;
		LogHelper.Quote.LogWarn("[SuperCode] could not restore the confirmed Web route");
		FailBrowserStartup();
	}

	/// <summary>
	/// Decodes the screenshot once when created. Show adds it to the browser layer after the
	/// overlay, so it draws above both. Dispose runs only once and undoes every step.
	/// </summary>
	private sealed class QuotaViewportHold(Grid layer, GalvaRiaBrowserView browser, byte[]? screenshot) : IDisposable
	{
		private readonly Bitmap? _bitmap = Decode(screenshot);
		private Image? _image;
		private IDisposable? _focus;
		private bool _disposed;

		internal void Show()
		{
			if (_bitmap is not null)
			{
				_image = new() { Source = _bitmap, Stretch = Stretch.Fill };
				layer.Children.Add(_image);
			}
			_focus = browser.SuppressNativeFocus("quota-route");
			browser.SetNativePresentationSuppressed(true);
		}

		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			if (_image is { } image) { layer.Children.Remove(image); image.Source = null; _image = null; }
			_bitmap?.Dispose();
			_focus?.Dispose();
			_focus = null;
			browser.SetNativePresentationSuppressed(false);
		}

		private static Bitmap? Decode(byte[]? screenshot)
		{
			// No screenshot means no image; the browser is still suppressed while held.
			if (screenshot is null) return null;
			using var input = new MemoryStream(screenshot, writable: false);
			return new Bitmap(input);
		}
	}

	/// <summary>
	/// One pending route request: the dispatch timestamp feeds the timing logs, and the plugin
	/// fields carry recovery state to confirmation or failure.
	/// </summary>
	private sealed record ShellRouteWait(string Id, string Route, string? Page, string? SessionId,
		string? TargetId, bool Startup, bool Quota, long Started,
		DshPluginRouteRecovery.RouteObservation? Plugin, DshPluginRouteRecovery.Selection? Recovery);

	/// <summary>
	/// IsCurrent needs the same browser, a current account and presentation, and an unchanged
	/// plugin selection version. The shell must also still show the settings entry, or the origin
	/// entry before settings was reached.
	/// </summary>
	private sealed record QuotaNavigation(AiShellWindow Shell, GalvaRiaBrowserView Browser, Func<bool> IsAccountCurrent,
		AiNavEntry Origin, long SelectionVersion, DshRoutePresentation Presentation)
	{
		public AiNavEntry? SettingsEntry { get; set; }
		public bool IsCurrent(GalvaRiaBrowserView? browser) => ReferenceEquals(Browser, browser) && IsAccountCurrent()
			&& Presentation.IsCurrent && SelectionVersion == Shell.PluginPageSelectionVersion
			&& Shell.CaptureNavEntry() == (SettingsEntry ?? Origin);
	}

	/// <summary>
	/// Tries the draft script up to 8 times, 150 ms apart, stopping on completion, on a permanent
	/// failure, or when the host, account, browser or a newer draft makes this call stale. Eight
	/// transient failures wait about 1.2 seconds in total. A warning appears only if this call is
	/// still current.
	/// </summary>
	private async Task PrefillCopilotDraftAsync(string text)
	{
		var revision = ++_copilotDraftRevision;
		var browser = _browser;
		var epoch = _hostControl.AccountEpoch;
		bool Current() => !_ending && revision == _copilotDraftRevision && _authentication.UserId == _userId
			&& _hostControl.AccountEpoch == epoch && ReferenceEquals(_browser, browser);
		try
		{
			if (Current() && browser is not null && _supervisor?.ReadyUrl is { } ready)
			{
				var script = new CopilotDraftPatch(ready.Url, text).BuildNavigationCompletedScript();
				for (var attempt = 0; attempt < 8 && Current(); attempt++)
				{
					var outcome = await browser.ExecuteScriptWithResultAsync(script);
					if (outcome.Status == GalvaRiaWebScriptExecutionStatus.Completed) return;
					if (outcome.Status == GalvaRiaWebScriptExecutionStatus.PermanentFailure) break;
					await Task.Delay(150);
				}
			}
		}
		catch (Exception ex) { LogHelper.Quote.LogWarn($"[SuperCode] composer draft unavailable: {ex.GetType().Name}"); }
		if (Current()) ToastService.ShowWarning("插入失败", 3_000);
	}

	/// <summary>
	/// Matches any page with the ready URL's scheme, host and port. The script runs only in the top
	/// main window at that origin. It takes the last visible, editable composer box and appends the
	/// text unless it already ends with it, adding a blank line when any box has text. Input events
	/// are sent around the prototype value setter.
	/// </summary>
	private sealed class CopilotDraftPatch(Uri page, string text) : CalreVioWebPagePatch
	{
		public string Name => "supercode.copilot-draft";
		public bool Matches(Uri? uri) => uri is not null && uri.GetLeftPart(UriPartial.Authority) == page.GetLeftPart(UriPartial.Authority);
		public string BuildNavigationCompletedScript() => $$"""
		(() => {
		    if (window.top !== window || window.galvariaWindowRole !== 'main' ||
		        location.origin !== {{JsonSerializer.Serialize(page.GetLeftPart(UriPartial.Authority))}}) {
		        throw new Error('Unexpected Lumi document');
		    }
		    const boxes = [...document.querySelectorAll(
		        '[data-fusion-composer-region] textarea[data-composer-skill-prompt]')];
		    const input = boxes.filter(box => box.getClientRects().length &&
		        !box.disabled && !box.readOnly && box.getAttribute('aria-busy') !== 'true').at(-1);
		    if (!input) throw new Error('Lumi composer unavailable');

		    const summary = {{JsonSerializer.Serialize(text)}};
		    if (!input.value.endsWith(summary)) {
		        input.setSelectionRange(input.value.length, input.value.length);
		        const addition = (boxes.some(box => box.value) ? '\n\n' : '') + summary;
		        input.dispatchEvent(new InputEvent('beforeinput', {
		            bubbles: true, inputType: 'insertText', data: addition
		        }));
		        Object.getOwnPropertyDescriptor(HTMLTextAreaElement.prototype, 'value').set.call(input, input.value + addition);
		        input.setSelectionRange(input.value.length, input.value.length);
		        input.dispatchEvent(new InputEvent('input', {
		            bubbles: true, inputType: 'insertText', data: addition
		        }));
		    }
		    input.focus();
		    return true;
		})()
		""";
	}
}
