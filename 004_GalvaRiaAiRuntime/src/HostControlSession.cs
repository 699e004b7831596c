/*
 * Bridges a frontend and the host through a versioned request/response protocol plus a sequenced
 * event stream, keyed by a process identifier and a per-account epoch. All mutable state sits
 * behind one lock. Non-hello requests must carry the current ProcessId and epoch and a request id
 * not yet used in that epoch; they are then served synchronously, by the data, HTTP or cookie
 * providers, by the secret store, or by the platform. Theme, window, shell and route changes are
 * published as events into a bounded replay buffer and into bounded per-subscriber channels.
 * Account switches, a repeated Supervisor launch and disposal go through RevokeLocked, which
 * issues a new epoch, cancels in-flight work, drops subscribers and resets route, revisions and
 * window grants. The async handlers copy the account and epoch under the lock, await outside it,
 * then check them again under the lock before they answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// Controlled bridge for the bundled workspace frontend.
/// The process identifier is an instance play token. Account epoch is scoped
/// to one shared Util process and, together with the Util account key, forms
/// the credential owner identity.
/// </summary>
public sealed class HostControlSession : IDisposable
{
    /// <summary>
    /// Cap on the _requestIds set. Ids are removed only by RevokeLocked, so once 65536 distinct ids
    /// have been accepted in one epoch, every further non-hello request fails Unavailable until the
    /// next account transition.
    /// </summary>
    internal const int MaxRequestIds = 65536;
    /// <summary>
    /// Upper bound on cancellable requests registered at once through TryRegisterRequest.
    /// Registration beyond 16 returns false instead of throwing.
    /// </summary>
    internal const int MaxActiveRequests = 16;
    /// <summary>
    /// Subscribe throws HostControlCapacityException when this many subscribers are already
    /// attached.
    /// </summary>
    public const int MaxEventStreams = 4;
    /// <summary>
    /// 256 serves several purposes: the replay queue length, the capacity of each subscriber
    /// channel, and the maximum length of nativeThemeId in SetTheme and of sessionId in
    /// RequestRoute.
    /// </summary>
    internal const int EventBufferCapacity = 256;
    /// <summary>
    /// PublishLocked serializes every event. If the result exceeds 16 KiB, the event is replaced by
    /// a payloadless resync event that keeps the same sequence number.
    /// </summary>
    internal const int MaxEventBytes = 16 * 1024;
    internal const int EventBufferBudgetBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Static, so it is shared by every session in the process. NextEpoch advances it with
    /// compare-exchange, which makes epochs strictly increasing across all instances and across
    /// every revoke.
    /// </summary>
    private static long _lastProcessEpoch;

    /// <summary>
    /// Guards every instance field below, including all collections. Methods whose names end in
    /// Locked assume the caller already holds it.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Replay buffer for Subscribe, trimmed to the newest EventBufferCapacity events by
    /// EnqueueLocked. RevokeLocked clears it, so events from an old epoch are never replayed.
    /// </summary>
    private readonly Queue<HostControlEvent> _events = new();
    /// <summary>
    /// Holds every non-hello request id accepted in the current epoch. A repeated id is answered
    /// with BadRequest, which makes each id single-use until revoke.
    /// </summary>
    private readonly HashSet<string> _requestIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancellation sources for in-flight requests, keyed by request id. HandleCancel and
    /// RevokeLocked cancel and dispose them; CompleteRequest only disposes them.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _requests = new(StringComparer.Ordinal);
    /// <summary>
    /// Bounded channels, one per Subscribe call. A subscriber whose channel is full is completed
    /// and removed by PublishLocked rather than awaited.
    /// </summary>
    private readonly List<Channel<HostControlEvent>> _subscribers = [];
    /// <summary>
    /// Window state per surface id. "main" is the primary surface; other ids come from
    /// SetMainPanelState, SetEmbeddedPanelState or SetStandaloneWindowState.
    /// </summary>
    private readonly Dictionary<string, HostControlWindowState> _windowStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept apart from _windowStates so that a shell state set before the surface has a window
    /// state is still picked up when SetMainPanelState creates that state.
    /// </summary>
    private readonly Dictionary<string, HostControlShellState> _shellStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Successful window.create results keyed by the creating request id. Each entry stays until it
    /// is cancelled, discarded through DiscardImport, its window is removed, or a revoke clears the
    /// map.
    /// </summary>
    private readonly Dictionary<string, HostControlWindowCreated> _windowCreates = new(
        StringComparer.Ordinal);
    private readonly IHostControlData? _data;
    private readonly IHostControlHttp? _http;
    private readonly IHostControlCookie? _cookie;
    private readonly IHostControlPlatform? _platform;
    private readonly HostControlSecretKeys? _secrets;
    private readonly Action<string, string>? _previewAudit;
    /// <summary>
    /// Every outbound attempt (HTTP, cookie, secret, platform, TryBeginAccountOperation) links to
    /// this token. RevokeLocked swaps in a fresh source and cancels this one, which aborts all work
    /// from the old epoch at once.
    /// </summary>
    private CancellationTokenSource _httpEpoch = new();
    /// <summary>
    /// Optional third theme id; it is copied into every window state so window events carry it.
    /// </summary>
    private string? _jalsavanThemeId;
    /// <summary>
    /// Incremented once for each effective SetTheme. theme.select compares the payload's
    /// expectedRevision with it, and RevokeLocked resets it to 0.
    /// </summary>
    private long _themeRevision;
    private string _route = "home";
    private string _themeId = "dark";
    private string _nativeThemeId = "dark";
    /// <summary>
    /// Starts at -1 so that the first route.changed of an epoch is accepted even with revision 0.
    /// HandleRoute rejects any revision lower than this value.
    /// </summary>
    private long _routeReported = -1;
    private string? _accountKey;
    /// <summary>
    /// Each new session gets a fresh epoch from the shared static counter, so two sessions never
    /// start with the same epoch.
    /// </summary>
    private long _epoch = NextEpoch();
    /// <summary>
    /// Incremented by RequestRoute, whose value becomes the route.request revision, and by every
    /// RevokeLocked.
    /// </summary>
    private long _outboundRevision;
    /// <summary>
    /// Id of the latest route request that expects a reply. A route.changed that names another id
    /// is answered StaleRevision.
    /// </summary>
    private string? _routeRequestId;
    /// <summary>
    /// Set only by a hello that sends routeAcks: true. It stays set for the rest of the epoch and
    /// is reset by RevokeLocked.
    /// </summary>
    private bool _routeAcknowledgements;
    /// <summary>
    /// Set by NegotiatePluginExternalSitesLocked after a signed-in hello asks for plugin external
    /// sites. It gates the "external-site.plugin" capability on the main surface.
    /// </summary>
    private bool _pluginExternalSitesNegotiated;
    /// <summary>
    /// One counter shared by all surfaces, so window revisions are unique across surfaces within an
    /// epoch. RevokeLocked resets it to 0.
    /// </summary>
    private long _windowRevision;
    /// <summary>
    /// Event sequence number. RevokeLocked does not reset it, so event ids keep increasing across
    /// epochs and a subscriber's lastEventId stays comparable.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Set by the first PrepareSupervisorLaunch and not cleared by RevokeLocked, so every later
    /// launch revokes before it returns an identity.
    /// </summary>
    private bool _supervisorLaunchStarted;
    private bool _disposed;

    public HostControlSession(
        string? processId = null,
        IHostControlData? data = null,
        IHostControlHttp? http = null,
        IHostControlCookie? cookie = null,
        IHostControlPlatform? platform = null,
        Action<string, string>? previewAudit = null,
        IHostControlSecretStore? secrets = null)
    {
        // With no id supplied, a random GUID in "N" format (32 hex digits, no hyphens) is used.
        ProcessId = processId ?? Guid.NewGuid().ToString("N");
        _data = data;
        _http = http;
        _cookie = cookie;
        _platform = platform;
        _previewAudit = previewAudit;
        // The store is wrapped in HostControlSecretKeys. A null store leaves _secrets null, which
        // removes "secret.key" from hello and makes secret requests Unsupported.
        _secrets = secrets is null ? null : new HostControlSecretKeys(secrets);
    }

    public string ProcessId { get; }
    /// <summary>
    /// Each public getter takes the lock, so a reader never sees a half-applied revoke.
    /// </summary>
    public long AccountEpoch { get { lock (_sync) return _epoch; } }
    public long Revision { get { lock (_sync) return _outboundRevision; } }
    public string Route { get { lock (_sync) return _route; } }
    public bool RouteAcknowledgements { get { lock (_sync) return _routeAcknowledgements; } }

    public string? JalsavanThemeId { get { lock (_sync) return _jalsavanThemeId; } }
    /// <summary>
    /// An empty list when no platform is supplied, which makes every platform request Unsupported
    /// in CheckPlatformAccessLocked.
    /// </summary>
    private IReadOnlyList<string> PlatformCapabilities =>
        _platform?.Capabilities ?? [];

    /// <summary>
    /// Passes every platform capability through, except that "external-site.plugin" is kept only
    /// when pluginSites is true.
    /// </summary>
    private IEnumerable<string> AdvertisedPlatformCapabilities(bool pluginSites) =>
        PlatformCapabilities.Where(type => type != "external-site.plugin" || pluginSites);

    /// <summary>
    /// Only the surface "main" with role "main" may hold "article.open". It also gets
    /// "external-site.plugin" when signed in and negotiated. For example, surface "side" with role
    /// "main" receives neither, and "main" while signed out receives article.open but not the
    /// plugin capability.
    /// </summary>
    private string[] WindowCapabilitiesLocked(string surfaceId, string role) => AdvertisedPlatformCapabilities(
            surfaceId == "main" && role == "main" && _accountKey is not null &&
            _pluginExternalSitesNegotiated)
        .Where(type => type != "article.open" || surfaceId == "main" && role == "main")
        .ToArray();

    /// <summary>
    /// Reads fields without locking; every caller already holds _sync. The anonymous object is the
    /// payload of both theme.changed and theme.snapshot.
    /// </summary>
    private object ThemeSnapshot() =>
        new { themeId = _themeId, nativeThemeId = _nativeThemeId,
            jalsavanThemeId = _jalsavanThemeId, revision = _themeRevision };

    public string ThemeId { get { lock (_sync) return _themeId; } }
    /// <summary>
    /// Number of attached event streams.
    /// </summary>
    internal int SubscriberCount { get { lock (_sync) return _subscribers.Count; } }

    /// <summary>
    /// Owns one Supervisor launch. A bridge already negotiated for an account
    /// must detach before the Supervisor first reads that account's server
    /// entry; otherwise a stale frontend could join the next worker.
    /// </summary>
    public HostControlLaunchIdentity PrepareSupervisorLaunch()
    {
        // The check and the flag update share one lock, so two concurrent launches cannot both
        // skip the revoke.
        lock (_sync)
        {
            // Throws ObjectDisposedException after Dispose.
            EnsureActive();
            // The first launch of a session that has not negotiated plugin sites keeps the current
            // epoch. A second launch, or one after plugin negotiation, first revokes with
            // "shutdown", which moves to a new epoch and detaches existing bridges.
            if (_supervisorLaunchStarted || _pluginExternalSitesNegotiated)
                RevokeLocked("shutdown");
            _supervisorLaunchStarted = true;
            // Captures process id, epoch and account key. Any later RevokeLocked changes the
            // epoch, so IsCurrentLaunch then returns false for this identity.
            return new HostControlLaunchIdentity(ProcessId, _epoch, _accountKey);
        }
    }

    public bool IsCurrentLaunch(HostControlLaunchIdentity identity)
    {
        lock (_sync) return IsCurrentLaunchLocked(identity);
    }

    /// <summary>
    /// All three parts must match and the session must not be disposed. A null account key matches
    /// only while the session is still signed out.
    /// </summary>
    private bool IsCurrentLaunchLocked(HostControlLaunchIdentity identity) =>
        !_disposed
        && identity.ProcessId == ProcessId
        && identity.AccountEpoch == _epoch
        && identity.AccountKey == _accountKey;

    public CancellationTokenSource? TryBeginAccountOperation(
        HostControlLaunchIdentity identity,
        CancellationToken token)
    {
        lock (_sync)
        {
            // Returns null when signed out, when the identity is stale, or when the caller's token
            // is already cancelled. Otherwise the caller owns the linked source and must dispose
            // it; a later revoke cancels it through _httpEpoch.
            return _accountKey is not null
                && IsCurrentLaunchLocked(identity)
                && !token.IsCancellationRequested
                ? CancellationTokenSource.CreateLinkedTokenSource(token, _httpEpoch.Token)
                : null;
        }
    }

    public void SetAccount(string? accountKey, string reason = "switch")
    {
        lock (_sync)
        {
            // Setting the same key again, including null to null, does nothing. Any real change
            // revokes the old epoch before the new key is stored, so no request from the old epoch
            // can run under the new account.
            if (_disposed || _accountKey == accountKey) return;
            // RevokeLocked validates the reason first. An unknown reason throws before _accountKey
            // changes.
            RevokeLocked(reason);
            _accountKey = accountKey;
        }
    }

    public void SetTheme(string themeId, string nativeThemeId, string? jalsavanThemeId = null)
    {
        // Validation happens before the lock: themeId must be "light" or "dark", and nativeThemeId
        // must be non-blank and at most 256 characters. A violation throws without changing any
        // state.
        if (themeId is not ("light" or "dark")
            || string.IsNullOrWhiteSpace(nativeThemeId)
            || nativeThemeId.Length > EventBufferCapacity)
            throw new ArgumentException("A mapped native theme is required.");
        lock (_sync)
        {
            // Does nothing when disposed or when all three ids are unchanged, so an unchanged
            // SetTheme neither bumps the revision nor publishes an event.
            if (_disposed || (_themeId == themeId && _nativeThemeId == nativeThemeId && _jalsavanThemeId == jalsavanThemeId)) return;
            // Checked before the increment, so the theme revision never exceeds the JSON-safe
            // integer limit.
            if (_themeRevision == HostControlProtocol.MaxJsonSafeInteger)
                throw new InvalidOperationException("Theme revision exceeds JSON safe integer range.");
            _themeId = themeId;
            _nativeThemeId = nativeThemeId;
            _jalsavanThemeId = jalsavanThemeId;
            _themeRevision++;
            // Iterates a copy of the keys while it rewrites the values. Only the copied theme id
            // changes; window revisions stay the same and no window.state.changed event is
            // published, because theme.changed carries the new id.
            foreach (string surfaceId in _windowStates.Keys.ToArray())
                _windowStates[surfaceId] = _windowStates[surfaceId] with
                {
                    JalsavanThemeId = jalsavanThemeId
                };
            // One theme.changed event, whose event revision is the new theme revision.
            PublishLocked("theme.changed", ThemeSnapshot(), _themeRevision);
        }
    }

    /// <summary>
    /// An embedded panel is never standalone or fullscreen, and it always reports the "normal"
    /// native state.
    /// </summary>
    public void SetEmbeddedPanelState(string surfaceId, string role) =>
        SetMainPanelState(surfaceId, role, standalone: false, fullscreen: false);

    public void SetMainPanelState(string surfaceId, string role, bool standalone,
        bool fullscreen, string? nativeState = null, bool topmost = false,
        HostControlWorkspaceSnapshot? workspace = null)
    {
        // Both surface id and role must pass IsSurfaceIdentifier; otherwise the method throws
        // before taking the lock.
        if (!HostControlProtocol.IsSurfaceIdentifier(surfaceId)
            || !HostControlProtocol.IsSurfaceIdentifier(role))
            throw new ArgumentException("A surface identifier and host role of at most 64 characters are required.");
        // Fullscreen presentation exists only for a standalone window.
        if (fullscreen && !standalone)
            throw new ArgumentException("An embedded panel cannot be fullscreen.");
        // When nativeState is omitted it follows fullscreen: true gives "fullscreen", false gives
        // "normal".
        nativeState ??= fullscreen ? "fullscreen" : "normal";
        // nativeState must be one of four values and must agree with fullscreen. For example,
        // fullscreen true with "maximized" throws, and fullscreen false with "fullscreen" also
        // throws.
        if (nativeState is not ("normal" or "minimized" or "maximized" or "fullscreen")
            || fullscreen != (nativeState == "fullscreen"))
            throw new ArgumentException("The native window state must match fullscreen presentation.");
        lock (_sync)
        {
            if (_disposed) return;
            string mode = standalone ? "standalone" : "embedded-panel";
            // Capabilities are recomputed on every call, so a change in sign-in or plugin
            // negotiation is reflected the next time the panel state is set.
            string[] capabilities = WindowCapabilitiesLocked(surfaceId, role);
            // Skips publishing when nothing visible changed. Capabilities and workspace entries
            // are compared element by element, and workspaces match only if both are null or both
            // have the same CurrentId and entries.
            if (_windowStates.TryGetValue(surfaceId, out HostControlWindowState? current)
                && current.Role == role && current.Mode == mode
                && current.Fullscreen == fullscreen && current.NativeState == nativeState
                && current.Topmost == topmost
                && current.Capabilities.SequenceEqual(capabilities)
                && current.Workspace?.CurrentId == workspace?.CurrentId
                && ((current.Workspace is null && workspace is null)
                    || (current.Workspace is not null && workspace is not null
                        && current.Workspace.Entries.SequenceEqual(workspace.Entries))))
            {
                return;
            }
            // Checked before ++_windowRevision, as in every path that consumes a window revision.
            if (_windowRevision == HostControlProtocol.MaxJsonSafeInteger)
                throw new InvalidOperationException("Window state revision exceeds JSON safe integer range.");
            // A new state takes the next shared window revision, the current theme id, and any
            // shell state already stored for this surface.
            HostControlWindowState state = new(
                mode,
                role,
                capabilities,
                ++_windowRevision,
                _jalsavanThemeId,
                fullscreen,
                nativeState,
                topmost,
                workspace,
                _shellStates.GetValueOrDefault(surfaceId));
            // Overwrites any previous state for the surface, including one that was standalone.
            _windowStates[surfaceId] = state;
            PublishWindowStateLocked(surfaceId, state);
        }
    }

    public void SetShellState(string surfaceId, HostControlShellState? shell)
    {
        // A non-null shell needs a known layout, a finite sidebar width of 0 to 8192, a revision
        // within the JSON-safe range, a dock side that is null, "left" or "right", and
        // WorkspaceCopilotVisible true only with the "ai-expanded" layout. Null clears the stored
        // shell.
        if (shell is not null &&
            (!HostControlShellContract.Layouts.Contains(shell.Layout) ||
             !double.IsFinite(shell.SidebarWidthDip) ||
             shell.SidebarWidthDip is < 0 or > 8192 ||
             shell.Revision is < 0 or > HostControlProtocol.MaxJsonSafeInteger ||
             shell.DockSide is not null and not ("left" or "right") ||
             (shell.WorkspaceCopilotVisible == true && shell.Layout != "ai-expanded")))
            throw new ArgumentException("Invalid shell state.", nameof(shell));
        lock (_sync)
        {
            if (_disposed) return;
            // The shell is stored even when the surface has no window state yet, so a later
            // SetMainPanelState includes it.
            if (shell is null) _shellStates.Remove(surfaceId);
            else _shellStates[surfaceId] = shell;
            // No event is published when the surface has no window state or when the new shell
            // compares equal to the current one under ==.
            if (!_windowStates.TryGetValue(surfaceId, out HostControlWindowState? state)
                || state.Shell == shell) return;
            if (_windowRevision == HostControlProtocol.MaxJsonSafeInteger)
                throw new InvalidOperationException("Window state revision exceeds JSON safe integer range.");
            // Bumps only the shell, the window revision and the theme id; mode, role and
            // capabilities stay as they were.
            HostControlWindowState updated = state with
            {
                Shell = shell,
                Revision = ++_windowRevision,
                JalsavanThemeId = _jalsavanThemeId
            };
            _windowStates[surfaceId] = updated;
            PublishWindowStateLocked(surfaceId, updated);
        }
    }

    /// <summary>
    /// The payload uses the key surfaceId and includes workspace and shell. Standalone creation in
    /// SetStandaloneWindowState publishes the same event type keyed by windowId instead.
    /// </summary>
    private void PublishWindowStateLocked(string surfaceId, HostControlWindowState state)
    {
        PublishLocked("window.state.changed", new
        {
            surfaceId,
            mode = state.Mode,
            role = state.Role,
            capabilities = state.Capabilities,
            revision = state.Revision,
            jalsavanThemeId = state.JalsavanThemeId,
            fullscreen = state.Fullscreen,
            nativeState = state.NativeState,
            topmost = state.Topmost,
            workspace = state.Workspace,
            shell = state.Shell
        }, state.Revision);
    }

    /// <summary>
    /// Runs at most once per epoch because the flag short-circuits it. If a main-role "main" window
    /// exists, its capabilities are recomputed (now with the plugin capability) and published with
    /// a new revision.
    /// </summary>
    private void NegotiatePluginExternalSitesLocked()
    {
        if (_pluginExternalSitesNegotiated) return;
        HostControlWindowState? main =
            _windowStates.GetValueOrDefault("main");
        // The overflow check applies only when a revision will actually be consumed, that is, when
        // a main-role main window exists.
        if (main?.Role == "main" &&
            _windowRevision == HostControlProtocol.MaxJsonSafeInteger)
            throw new InvalidOperationException(
                "Window state revision exceeds JSON safe integer range.");
        // Set even when no main window exists yet, so a later SetMainPanelState for "main" picks
        // up the plugin capability through WindowCapabilitiesLocked.
        _pluginExternalSitesNegotiated = true;
        if (main is null || main.Role != "main") return;
        HostControlWindowState updated = main with
        {
            Capabilities = WindowCapabilitiesLocked("main", main.Role),
            Revision = ++_windowRevision
        };
        _windowStates["main"] = updated;
        PublishWindowStateLocked("main", updated);
    }

    public bool SetStandaloneWindowState(
        string windowId,
        string role,
        long epoch,
        IReadOnlyList<string> capabilities)
    {
        // "main" is reserved for the primary surface and can never be created as a standalone
        // window here.
        if (windowId == "main"
            || !HostControlProtocol.IsSurfaceIdentifier(windowId)
            || !HostControlProtocol.IsSurfaceIdentifier(role))
            throw new ArgumentException("Invalid window identifier or role.");
        lock (_sync)
        {
            // Stale or unusable conditions return false rather than throwing: disposed, another
            // epoch, signed out, or an id that already has a window state.
            if (_disposed || epoch != _epoch
                || _accountKey is null || _windowStates.ContainsKey(windowId))
                return false;
            if (_windowRevision == HostControlProtocol.MaxJsonSafeInteger)
                throw new InvalidOperationException(
                    "Window state revision exceeds JSON safe integer range.");
            // Each requested capability must be offered by the platform and must be neither
            // "external-site.plugin" nor "article.open". For example, ["share.qr", "share.qr"]
            // passes when the platform offers share.qr and is stored as one entry after Distinct.
            if (capabilities.Any(capability => capability is "external-site.plugin"
                    or "article.open"
                || !PlatformCapabilities.Contains(capability)))
                throw new ArgumentException(
                    "Capabilities must be provided by the platform and allowed on a standalone surface.",
                    nameof(capabilities));
            // A standalone window starts non-fullscreen, "normal", not topmost, and with no
            // workspace or shell.
            var state = new HostControlWindowState("standalone", role,
                capabilities.Distinct(StringComparer.Ordinal).ToArray(),
                ++_windowRevision, _jalsavanThemeId, false, "normal", false, null, null);
            // Add cannot collide here because ContainsKey was checked under the same lock.
            _windowStates.Add(windowId, state);
            PublishLocked("window.state.changed", new
            {
                windowId, mode = state.Mode, role = state.Role,
                capabilities = state.Capabilities, revision = state.Revision,
                jalsavanThemeId = state.JalsavanThemeId, fullscreen = state.Fullscreen,
                nativeState = state.NativeState, topmost = state.Topmost
            }, state.Revision);
            return true;
        }
    }

    public bool RequestSurfaceClose(string windowId, long epoch)
    {
        lock (_sync)
        {
            // Only publishes window.closeRequested and leaves the state in place; RemoveSurface
            // deletes it. Any surface in standalone mode qualifies, including "main" if it was
            // made standalone through SetMainPanelState.
            if (_disposed || epoch != _epoch
                || !_windowStates.TryGetValue(windowId, out var state)
                || state.Mode != "standalone") return false;
            PublishLocked("window.closeRequested",
                new { windowId, role = state.Role });
            return true;
        }
    }

    public bool RemoveSurface(string windowId, long epoch)
    {
        lock (_sync)
        {
            // Removal is limited to standalone surfaces other than "main" in the current epoch.
            // Anything else returns false.
            if (_disposed || epoch != _epoch || windowId == "main"
                || !_windowStates.TryGetValue(windowId, out var state)
                || state.Mode != "standalone") return false;
            _windowStates.Remove(windowId);
            // Pending window.create records for this window are dropped from the map; they are not
            // passed to the platform's Discard here.
            foreach (var item in _windowCreates.Where(pair =>
                pair.Value.WindowId == windowId).ToArray())
                _windowCreates.Remove(item.Key);
            PublishLocked("window.closed", new { windowId, role = state.Role });
            return true;
        }
    }

    public string RequestRoute(string route, string? sessionId = null,
        string? targetId = null, long? acknowledgedAccountEpoch = null)
    {
        // The route must be "assistant", "history-search" or one accepted by IsRoute. targetId is
        // not allowed for those two routes, sessionId is allowed only with "chat" and at most 256
        // characters, and targetId must be 1 to 64 characters. For example, ("chat", "s1") is
        // valid and ("assistant", targetId: "x") throws.
        bool valid = (route is "assistant" or "history-search"
                || HostControlProtocol.IsRoute(route))
            && (route is not ("assistant" or "history-search") || targetId is null)
            && (sessionId is null || route == "chat")
            && (sessionId is null || sessionId.Length <= EventBufferCapacity)
            && (targetId is null || targetId.Length is > 0 and <= 64);
        if (!valid)
            throw new ArgumentException("Route is not allowed.", nameof(route));
        lock (_sync)
        {
            EnsureActive();
            // When the caller names the epoch it acknowledged, the request needs that same epoch,
            // a signed-in account and a frontend that negotiated routeAcks; otherwise it throws
            // instead of publishing.
            if (acknowledgedAccountEpoch is { } acknowledgedEpoch)
            {
                if (_epoch != acknowledgedEpoch || _accountKey is null
                    || !_routeAcknowledgements)
                    throw new InvalidOperationException(
                        "The signed-in route owner is no longer available.");
            }
            // The returned id is what the frontend echoes back as routeRequestId in route.changed.
            string requestId = Guid.NewGuid().ToString("N");
            // The route.request event carries the new outbound revision as both its payload
            // revision and its event revision.
            long revision = ++_outboundRevision;
            Dictionary<string, object> payload = new()
            {
                ["route"] = route,
                ["revision"] = revision,
                ["requestId"] = requestId
            };
            if (sessionId is not null) payload["sessionId"] = sessionId;
            if (targetId is not null) payload["targetId"] = targetId;
            // A history-search request does not replace the tracked id, so an earlier outstanding
            // route request can still be acknowledged.
            if (route != "history-search") _routeRequestId = requestId;
            PublishLocked("route.request", payload, revision);
            return requestId;
        }
    }

    public void ExpireRouteRequest(string requestId)
    {
        lock (_sync)
        {
            // Clears the tracked id only if it is still this request, so expiring an older id
            // cannot cancel tracking of a newer request.
            if (_routeRequestId == requestId) _routeRequestId = null;
        }
    }

    /// <summary>
    /// All four events are raised while _sync is held: the route events from HandleRoute inside
    /// HandleCore, and AccountRevoked from RevokeLocked.
    /// </summary>
    public event Action<string, string?>? RouteChanged;
    public event Action<string, string?, string?>? RouteTargetChanged;
    public event Action<string, string?, string?, string?, bool>? RouteReported;
    public event Action? AccountRevoked;

    /// <summary>
    /// Synchronous entry without the launch gate. Data, HTTP, cookie, secret and platform types are
    /// not served here; HandleAsync dispatches those.
    /// </summary>
    public HostControlResponse Handle(HostControlRequest request,
        CancellationToken cancellationToken = default) =>
        HandleCore(request, cancellationToken, null);

    /// <summary>
    /// Validates a standard Hello against the first Supervisor's account
    /// epoch. Production startup uses this exact process/account gate in its
    /// Hello transaction, preventing a stale client from consuming identifiers.
    /// </summary>
    public HostControlResponse HandleLaunchHello(
        HostControlRequest request,
        HostControlLaunchIdentity launch,
        CancellationToken cancellationToken = default) =>
        HandleCore(request, cancellationToken, launch);

    /// <summary>
    /// Checks run in this order: disposal, the launch gate, process id, epoch, then request-id
    /// consumption. A request rejected at any earlier step does not use up its id.
    /// </summary>
    private HostControlResponse HandleCore(
        HostControlRequest request,
        CancellationToken cancellationToken,
        HostControlLaunchIdentity? launch)
    {
        lock (_sync)
        {
            if (_disposed) return Fail(request, HostControlErrorCode.Unavailable);
            // The launch path accepts only hello; any other type is BadRequest before anything
            // else is checked.
            if (launch is not null && request.Type != "hello")
                return Fail(request, HostControlErrorCode.BadRequest);
            if (launch is not null && !IsCurrentLaunchLocked(launch))
                return Fail(request, HostControlErrorCode.StaleEpoch);
            // Hello is exempt from the process, epoch and request-id checks, because it is how the
            // frontend learns those values.
            if (request.Type != "hello" && request.ProcessId != ProcessId)
                return Fail(request, HostControlErrorCode.BadRequest);
            if (request.Type != "hello" && request.AccountEpoch != _epoch)
                return Fail(request, HostControlErrorCode.StaleEpoch);
            if (request.Type != "hello")
            {
                // Ids are consumed before dispatch, so even a request that later fails cannot
                // reuse its id in this epoch.
                if (_requestIds.Contains(request.RequestId))
                    return Fail(request, HostControlErrorCode.BadRequest);
                if (_requestIds.Count >= MaxRequestIds)
                    return Fail(request, HostControlErrorCode.Unavailable);
                _requestIds.Add(request.RequestId);
            }
            // route.changed from a signed-out session is Revoked; its id has already been consumed
            // at this point.
            if (_accountKey is null && request.Type == "route.changed")
                return Fail(request, HostControlErrorCode.Revoked);
            if (request.Type == "hello")
            {
                if (cancellationToken.IsCancellationRequested)
                    return Fail(request, HostControlErrorCode.Cancelled);
                // Only a literal JSON true for routeAcks counts. Any other value leaves
                // acknowledgements off for this reply, and |= keeps an earlier true in effect.
                bool routeAcknowledgements = request.Payload.TryGetProperty("routeAcks", out JsonElement routeAcks)
                    && routeAcks.ValueKind == JsonValueKind.True;
                _routeAcknowledgements |= routeAcknowledgements;
                // Plugin sites are negotiated only when signed in, the payload sends
                // pluginExternalSites: true, and the platform offers the capability.
                bool pluginSites = _accountKey is not null &&
                    request.Payload.TryGetProperty("pluginExternalSites", out JsonElement acknowledgement) &&
                    acknowledgement.ValueKind == JsonValueKind.True &&
                    PlatformCapabilities.Contains("external-site.plugin");
                if (pluginSites) NegotiatePluginExternalSitesLocked();
                // The reply carries the process id and epoch the frontend must echo, plus the
                // capability list. The list lists store and attachment types only when a data
                // provider exists, route.ack only if this hello asked for it, and http, cookie and
                // secret types only for providers that are present.
                return Success(request, new
                {
                    processId = ProcessId,
                    accountEpoch = _epoch,
                    capabilities = (_data is null
                            ? new[] { "hello", "route.targets", "route.changed",
                                "theme.snapshot", "window.state", "cancel" }
                            : new[] { "hello", "route.targets", "route.changed",
                                "theme.snapshot", "window.state", "store.read",
                                "store.writeCAS", "attachment.import",
                                "attachment.read", "attachment.revoke", "cancel" })
                        .Concat(routeAcknowledgements ? ["route.ack"] : [])
                        .Concat(_http is null ? [] : new[] { "http.request" })
                        .Concat(_data?.Capabilities ?? [])
                        .Concat(_cookie is null ? [] : new[] { "cookie.get" })
                        .Concat(_secrets is null ? [] : new[] { "secret.key" })
                        .Concat(AdvertisedPlatformCapabilities(pluginSites)).ToArray(),
                    launchOwner = _accountKey is null
                        ? new
                        {
                            type = "signedOut",
                            key = (string?)null
                        }
                        : (object)new
                        {
                            type = "signedIn",
                            key = _accountKey
                        }
                });
            }

            // Cancellation is checked once, before dispatch. Data types that reach this switch
            // answer Unavailable, because HandleDataAsync handles them and never passes them here.
            return cancellationToken.IsCancellationRequested
                ? Fail(request, HostControlErrorCode.Cancelled)
                : request.Type switch
                {
                    "route.changed" => HandleRoute(request),
                    "theme.snapshot" => Success(request, ThemeSnapshot(), _themeRevision),
                    "window.state" => _windowStates.TryGetValue(
                        request.Payload.GetProperty("surfaceId").GetString()!,
                        out HostControlWindowState? state)
                        ? Success(request, state, state.Revision)
                        : Fail(request, HostControlErrorCode.NotFound),
                    "cancel" => HandleCancel(request),
                    "store.writeCAS" or "store.read" or "attachment.import"
                        or "attachment.revoke" or "attachment.read" =>
                        Fail(request, HostControlErrorCode.Unavailable),
                    _ => Fail(request, HostControlErrorCode.Unsupported),
                };
        }
    }

    /// <summary>
    /// The async entry point, which serves every request type. Types it does not treat as async
    /// fall through to Handle.
    /// </summary>
    public Task<HostControlResponse> HandleAsync(HostControlRequest request,
        CancellationToken cancellationToken = default) =>
        HandleDataAsync(request, null, false, cancellationToken);

    /// <summary>
    /// Binary bodies need an HTTP provider that also implements IHostControlBinaryHttp.
    /// </summary>
    public bool SupportsBinaryHttp => _http is IHostControlBinaryHttp;

    public Task<HostControlResponse> HandleBinaryHttpAsync(HostControlRequest request,
        byte[] body, CancellationToken cancellationToken = default)
    {
        // Only http.request may carry a binary body. Anything else is Unsupported without
        // consuming its request id.
        if (request.Type != "http.request" || _http is not IHostControlBinaryHttp)
            return Task.FromResult(Fail(request, HostControlErrorCode.Unsupported));
        return HandleDataAsync(request, body, true, cancellationToken);
    }

    private async Task<HostControlResponse> HandleDataAsync(HostControlRequest request,
        byte[]? binaryBody, bool binary, CancellationToken cancellationToken)
    {
        // Dispatch order is platform types, then secret.key, then data, cookie, HTTP and
        // controlled CSV types; everything else goes to synchronous Handle.
        if (HostControlPlatformContract.IsRequest(request.Type))
            return await HandlePlatformAsync(request, cancellationToken).ConfigureAwait(false);
        if (request.Type == "secret.key")
            return await HandleSecretAsync(request, cancellationToken).ConfigureAwait(false);
        if (request.Type is not ("store.read" or "cookie.get" or "store.writeCAS"
            or "attachment.import" or "attachment.revoke" or "attachment.read" or "http.request")
            && !HostControlProtocol.IsControlledCsvRequest(request.Type))
            return Handle(request, cancellationToken);
        // A controlled CSV request must have no revision and a payload that passes the CSV
        // validator. It is rejected before its request id is consumed.
        if (HostControlProtocol.IsControlledCsvRequest(request.Type) &&
            (request.Revision is not null || !HostControlProtocol.ValidateControlledCsvPayload(
                request.Type, request.Payload)))
            return Fail(request, HostControlErrorCode.BadRequest);
        CancellationTokenSource? httpAttempt = null;
        bool cookieRequest = request.Type == "cookie.get";
        string account;
        long epoch;
        IHostControlData? data;
        lock (_sync)
        {
            // Same gate as HandleCore: disposal, process id, epoch, duplicate id and id capacity,
            // in that order.
            if (_disposed) return Fail(request, HostControlErrorCode.Unavailable);
            if (request.ProcessId != ProcessId)
                return Fail(request, HostControlErrorCode.BadRequest);
            if (request.AccountEpoch != _epoch)
                return Fail(request, HostControlErrorCode.StaleEpoch);
            if (_requestIds.Contains(request.RequestId))
                return Fail(request, HostControlErrorCode.BadRequest);
            if (_requestIds.Count >= MaxRequestIds)
                return Fail(request, HostControlErrorCode.Unavailable);
            _requestIds.Add(request.RequestId);
            if (cancellationToken.IsCancellationRequested)
                return Fail(request, HostControlErrorCode.Cancelled);
            if (cookieRequest && _cookie is null)
                return Fail(request, HostControlErrorCode.Unsupported);
            // Signed out, a cookie request gets AuthUnavailable with the SignedOut reason; every
            // other data request gets Revoked.
            if (_accountKey is null)
            {
                return cookieRequest
                    ? Fail(request, HostControlErrorCode.AuthUnavailable,
                        HostControlCookieReason.SignedOut)
                    : Fail(request, HostControlErrorCode.Revoked);
            }
            // When a cookie request names a surfaceId, that surface must have a window state.
            if (cookieRequest && request.Payload.TryGetProperty("surfaceId", out JsonElement surface) &&
                !_windowStates.ContainsKey(surface.GetString()!))
                return Fail(request, HostControlErrorCode.NotFound);
            // HTTP and cookie attempts link to _httpEpoch so a revoke cancels them. Data and CSV
            // requests keep httpAttempt null and pass only the caller's token.
            if (request.Type is "http.request" || cookieRequest)
            {
                if (!cookieRequest && _http is null)
                    return Fail(request, HostControlErrorCode.Unavailable);
                httpAttempt = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, _httpEpoch.Token);
            }
            else if (_data is null) return Fail(request, HostControlErrorCode.Unavailable);
            // Account and epoch are copied while locked and used outside the lock. The final block
            // compares the epoch again before answering.
            data = _data;
            account = _accountKey;
            epoch = _epoch;
        }
        // Binary Supervisor transport validation completes before public Task
        // cancellation. A disconnected external caller MUST NOT leave the worker
        // awaiting an uncancelled outbound operation and pin this one-request
        // session indefinitely.
        HostControlDataResult result;
        HostControlCookieReason? cookieReason = null;
        try
        {
            // The cookie result's error and reason are kept separately; the reason becomes the
            // error detail in Fail.
            if (cookieRequest)
            {
                HostControlCookieResult value = await _cookie!.GetAsync(account,
                        httpAttempt!.Token)
                    .ConfigureAwait(false);
                result = new HostControlDataResult(value.Payload, value.Error);
                cookieReason = value.Reason;
            }
            else result = binary
                ? await ((IHostControlBinaryHttp)_http!).ExecuteBinaryAsync(
                    request.Payload, binaryBody!, httpAttempt!.Token).ConfigureAwait(false)
                : httpAttempt is null
                    ? await data!.ExecuteAsync(request.Type, request.Payload, account,
                        epoch, cancellationToken).ConfigureAwait(false)
                    : await _http!.ExecuteAsync(request.Payload,
                        httpAttempt.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes Cancelled and any other exception becomes Unavailable, so
            // provider failures never escape as exceptions.
            result = new HostControlDataResult(null, HostControlErrorCode.Cancelled);
        }
        catch (Exception)
        {
            result = new HostControlDataResult(null, HostControlErrorCode.Unavailable);
        }
        finally { httpAttempt?.Dispose(); }
        // An import that finished after the caller cancelled is released through the data provider
        // with the copied account and epoch, and the reply becomes Cancelled.
        if (cancellationToken.IsCancellationRequested &&
            result.Payload is HostControlImportPayload staleImport)
        {
            data.DiscardImport(account, epoch, staleImport.ImportId);
            result = new HostControlDataResult(null, HostControlErrorCode.Cancelled);
        }
        lock (_sync)
        {
            // Attempts are intentionally not entered into the shared inbound
            // cancellation map below. Require both identifier owners to remain
            // current, but let disconnect rather than cancellation choose
            // whether a late filesystem mutation may still run to completion.
            if (_epoch != epoch || _disposed)
            {
                // A revoke or dispose during the await turns even a successful result into
                // StaleEpoch.
                return Fail(request, HostControlErrorCode.StaleEpoch);
            }
            // Only cookie requests check cancellation again here. Data and HTTP results that
            // completed are returned as they are.
            if (cookieRequest && cancellationToken.IsCancellationRequested)
                return Fail(request, HostControlErrorCode.Cancelled);
            // A data error keeps its own reason as the detail. A successful null payload is sent
            // as an empty object.
            return result.Error is { } errorCode
                ? Fail(request, errorCode, cookieReason, result.Reason)
                : Success(request, result.Payload ?? new { });
        }
    }

    private async Task<HostControlResponse> HandleSecretAsync(
        HostControlRequest request, CancellationToken token)
    {
        HostControlSecretKeys secrets;
        string @namespace;
        string account;
        CancellationTokenSource attempt;
        lock (_sync)
        {
            if (_disposed) return Fail(request, HostControlErrorCode.Unavailable);
            if (request.ProcessId != ProcessId)
                return Fail(request, HostControlErrorCode.BadRequest);
            if (request.AccountEpoch != _epoch)
                return Fail(request, HostControlErrorCode.StaleEpoch);
            if (_requestIds.Contains(request.RequestId))
                return Fail(request, HostControlErrorCode.BadRequest);
            if (_requestIds.Count >= MaxRequestIds)
                return Fail(request, HostControlErrorCode.Unavailable);
            _requestIds.Add(request.RequestId);
            // Validation of the revision and payload happens after the id is consumed, unlike the
            // CSV check in HandleDataAsync.
            if (request.Revision is not null ||
                !HostControlSecretContract.Validate(request.Payload))
                return Fail(request, HostControlErrorCode.BadRequest);
            if (_secrets is null) return Fail(request, HostControlErrorCode.Unsupported);
            secrets = _secrets;
            if (token.IsCancellationRequested)
                return Fail(request, HostControlErrorCode.Cancelled);
            // Signed out, a secret request is AuthUnavailable.
            if (_accountKey is null)
                return Fail(request, HostControlErrorCode.AuthUnavailable);
            @namespace = request.Payload.GetProperty("namespace").GetString()!;
            account = _accountKey;
            attempt = CancellationTokenSource.CreateLinkedTokenSource(
                token, _httpEpoch.Token);
        }
        HostControlDataResult result;
        using (attempt)
        {
            try
            {
                // GetOrCreate is synchronous and runs on the thread pool. The token can stop it
                // only before it starts; once it is running it completes.
                result = await Task.Run(() => secrets.GetOrCreate(@namespace, account),
                    attempt.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                result = new HostControlDataResult(
                    null, HostControlErrorCode.Cancelled);
            }
            catch (Exception)
            {
                result = new HostControlDataResult(
                    null, HostControlErrorCode.Unavailable);
            }
        }
        lock (_sync)
        {
            if (_disposed) return Fail(request, HostControlErrorCode.Unavailable);
            // A bridge for another process may not revive this account's
            // server entry. Return only a typed failure, never ciphertext or
            // plaintext converted into an ownerless value.
            if (_epoch != request.AccountEpoch || _accountKey != account)
                return Fail(request, HostControlErrorCode.AuthUnavailable);
            // Cancellation is checked after the ownership check, so a change of owner always wins
            // over Cancelled.
            if (token.IsCancellationRequested)
                return Fail(request, HostControlErrorCode.Cancelled);
            // Success assumes the secret result carries a payload whenever it has no error.
            return result.Error is { } error
                ? Fail(request, error)
                : Success(request, result.Payload!);
        }
    }

    private async Task<HostControlResponse> HandlePlatformAsync(
        HostControlRequest request, CancellationToken token)
    {
        HostControlResponse response = await HandlePlatformCoreAsync(
            request, token).ConfigureAwait(false);
        // After the call completes, whatever its outcome, preview.openSystem reports the result
        // code ("ok" on success) and an audit extension derived from the path, or "none" when no
        // path string is present.
        if (request.Type == "preview.openSystem")
        {
            string extension = HostControlProtocol.String(request.Payload, "path", out string? path)
                ? HostControlPreviewContract.AuditExtension(path!)
                : "none";
            _previewAudit?.Invoke(response.Error?.Code ?? "ok", extension);
        }
        return response;
    }

    private async Task<HostControlResponse> HandlePlatformCoreAsync(
        HostControlRequest request, CancellationToken token)
    {
        CancellationTokenSource attempt;
        // Plugin requests get extra error mapping and receipt checking when the result comes back.
        bool pluginSites = request.Type == "external-site.plugin";
        lock (_sync)
        {
            if (_disposed) return Fail(request, HostControlErrorCode.Unavailable);
            if (request.ProcessId != ProcessId)
                return Fail(request, HostControlErrorCode.BadRequest);
            if (request.AccountEpoch != _epoch)
                return Fail(request, HostControlErrorCode.StaleEpoch);
            if (_requestIds.Contains(request.RequestId))
                return Fail(request, HostControlErrorCode.BadRequest);
            if (_requestIds.Count >= MaxRequestIds)
                return Fail(request, HostControlErrorCode.Unavailable);
            _requestIds.Add(request.RequestId);
            // Platform requests must not carry a revision.
            if (request.Revision is not null)
                return Fail(request, HostControlErrorCode.BadRequest);
            // A payload that fails validation returns the specific error chosen by the validator.
            if (!HostControlPlatformContract.Validate(request.Type,
                    request.Payload, out HostControlErrorCode payloadError))
                return Fail(request, payloadError);
            // The preflight access check happens before the attempt starts; the callback passed to
            // ExecuteAsync repeats part of it at commit time.
            if (CheckPlatformAccessLocked(request) is { } preflightError)
                return Fail(request, preflightError);
            attempt = CancellationTokenSource.CreateLinkedTokenSource(
                token, _httpEpoch.Token);
        }
        HostControlDataResult result;
        using (attempt)
        {
            try
            {
                // Stops at once when the caller or the epoch is already cancelled, without calling
                // the platform.
                attempt.Token.ThrowIfCancellationRequested();
                // The platform receives a gate callback. Before it runs the committing action, it
                // checks again under the lock: the epoch, cancellation, plugin and article access,
                // and for theme.select the expected revision. For example, expectedRevision 3
                // while _themeRevision is 4 gives StaleRevision and the action never runs.
                Task<HostControlDataResult> operation = _platform!.ExecuteAsync(
                    request.Type, request.Payload, request.AccountEpoch,
                    action =>
                    {
                        lock (_sync)
                        {
                            if (_disposed || _epoch != request.AccountEpoch)
                                return new HostControlDataResult(null,
                                    HostControlErrorCode.StaleEpoch);
                            if (attempt.IsCancellationRequested)
                                return new HostControlDataResult(null,
                                    HostControlErrorCode.Cancelled);
                            if ((pluginSites || request.Type == "article.open") &&
                                CheckPlatformAccessLocked(request) is { } accessError)
                                return new HostControlDataResult(null, accessError);
                            if (request.Type == "theme.select" &&
                                request.Payload.GetProperty("expectedRevision").GetInt64()
                                != _themeRevision)
                                return new HostControlDataResult(null,
                                    HostControlErrorCode.StaleRevision);
                            return action();
                        }
                    }, attempt.Token);
                try
                {
                    result = await operation.WaitAsync(attempt.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // An external task cancellation MUST NOT declare a
                    // filesystem platform operation finished while its
                    // transaction is still running. Abandoned work completes
                    // independently; any returned object is an ownerless
                    // pending value and must be disposed.
                    operation.ContinueWith(task =>
                    {
                        // A late successful result has its payload passed to Discard. Reading
                        // Exception on a faulted or cancelled task marks the exception as
                        // observed.
                        if (task.Status == TaskStatus.RanToCompletion)
                            _platform!.Discard(task.Result.Payload);
                        else
                            _ = task.Exception;
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                    // The rethrow reaches the outer catch, which turns it into a Cancelled result.
                    throw;
                }
            }
            catch (OperationCanceledException)
            {
                result = new HostControlDataResult(null, HostControlErrorCode.Cancelled);
            }
            catch (Exception)
            {
                result = new HostControlDataResult(null, HostControlErrorCode.Unavailable);
            }
        }
        lock (_sync)
        {
            // A result that arrives after a revoke, dispose or cancellation is discarded.
            // StaleEpoch takes precedence over Cancelled.
            if (_disposed || _epoch != request.AccountEpoch || attempt.IsCancellationRequested)
            {
                _platform!.Discard(result.Payload);
                return Fail(request, _disposed || _epoch != request.AccountEpoch
                    ? HostControlErrorCode.StaleEpoch : HostControlErrorCode.Cancelled);
            }
            if (result.Error is { } error)
            {
                // Map platform errors outside the wire contract's error domain
                // onto unavailable without touching other request methods.
                return Fail(request, pluginSites && error
                    is not (HostControlErrorCode.Unsupported or HostControlErrorCode.BadRequest
                    or HostControlErrorCode.StaleEpoch or HostControlErrorCode.StaleRevision
                    or HostControlErrorCode.NotFound or HostControlErrorCode.Conflict
                    or HostControlErrorCode.Cancelled or HostControlErrorCode.Unavailable
                    or HostControlErrorCode.Revoked or HostControlErrorCode.Denied)
                    ? HostControlErrorCode.Unavailable : error);
            }
            // A plugin result must match its receipt against the request payload; a mismatch is
            // reported as Unavailable.
            if (pluginSites && !HostControlExternalSiteContract.MatchesPluginReceipt(
                    request.Payload, result.Payload))
                return Fail(request, HostControlErrorCode.Unavailable);
            // A window.create result is recorded only if it belongs to the current epoch and names
            // an existing standalone window other than main. Recording lets cancel and
            // DiscardImport release it later.
            if (request.Type == "window.create" &&
                result.Payload is HostControlWindowCreated created &&
                created.AccountEpoch == _epoch &&
                _windowStates.TryGetValue(created.WindowId, out var state) &&
                state.Mode == "standalone" &&
                created.WindowId != "main")
                _windowCreates.Add(request.RequestId, created);
            // theme.select answers with a fresh snapshot and the current theme revision rather
            // than the platform payload.
            return request.Type == "theme.select"
                ? Success(request, ThemeSnapshot(), _themeRevision)
                : Success(request, result.Payload ?? new { });
        }
    }

    /// <summary>
    /// Checks run in order: platform support, sign-in (Revoked for window, external-site, shell and
    /// article types), plugin negotiation, sign-in for preview and share (Denied), surface
    /// existence, role restrictions, and finally the surface's own capability list.
    /// </summary>
    private HostControlErrorCode? CheckPlatformAccessLocked(
        HostControlRequest request)
    {
        string type = request.Type;
        if (!PlatformCapabilities.Contains(type))
            return HostControlErrorCode.Unsupported;
        if (_accountKey is null && (HostControlWindowContract.IsRequest(type) ||
            type is "external-site.request" or "external-site.plugin" or "shell.panel" or "article.open"))
            return HostControlErrorCode.Revoked;
        if (type == "external-site.plugin" && !_pluginExternalSitesNegotiated)
            return HostControlErrorCode.Unsupported;
        // For example, a signed-out "share.qr" request is Denied, while a signed-out "shell.panel"
        // request has already returned Revoked above.
        if (_accountKey is null && type is "preview.openSystem" or "preview.saveAs"
            or "share.capturePreview" or "share.qr")
            return HostControlErrorCode.Denied;
        // Every platform payload is expected to name a surfaceId. An unknown surface is NotFound.
        if (!_windowStates.TryGetValue(
                request.Payload.GetProperty("surfaceId").GetString()!, out HostControlWindowState? state))
            return HostControlErrorCode.NotFound;
        // Only main-role surfaces may use the window, panel, plugin and article types. A
        // standalone role asking for window.panel gets Denied.
        if (state.Role != "main" && type is
            "window.panel" or "window.control" or "window.personal-center"
            or "shell.panel" or "external-site.plugin" or "article.open")
            return HostControlErrorCode.Denied;
        // The surface's own capability list decides last, so a capability the platform offers but
        // the surface was not granted is Unsupported.
        return state.Capabilities.Contains(type) ? null : HostControlErrorCode.Unsupported;
    }

    public void DiscardImport(HostControlResponse response)
    {
        // A created window is released only if it is still pending in this epoch under the same
        // request id with an equal record. Removing it first means a later cancel or revoke cannot
        // release it a second time.
        if (response.Payload is HostControlWindowCreated created)
        {
            bool pending;
            lock (_sync)
            {
                pending = response.AccountEpoch == _epoch && _windowCreates.TryGetValue(
                    response.RequestId, out HostControlWindowCreated? stored) && stored == created;
                if (pending)
                {
                    _windowCreates.Remove(response.RequestId);
                    _platform?.Discard(created);
                }
            }
            return;
        }
        // Other payloads go to the platform's Discard. Import payloads are also released from the
        // data provider under the current account, using the response's epoch.
        _platform?.Discard(response.Payload);
        if (response.Payload is not HostControlImportPayload import) return;
        lock (_sync)
        {
            if (_accountKey is null) return;
            _data?.DiscardImport(_accountKey, response.AccountEpoch, import.ImportId);
        }
    }

    /// <summary>
    /// Runs under the lock from HandleCore, after the account check. It updates route state and
    /// then raises the route events.
    /// </summary>
    private HostControlResponse HandleRoute(HostControlRequest request)
    {
        string route = request.Payload.GetProperty("route").GetString()!;
        long revision = request.Payload.GetProperty("revision").GetInt64();
        string? routeRequestId = request.Payload.TryGetProperty("routeRequestId", out JsonElement requestElement)
            ? requestElement.GetString()
            : null;
        bool rejected = request.Payload.TryGetProperty("rejected", out _);
        // An echoed routeRequestId must match the tracked request; a reply to an expired or
        // replaced request is StaleRevision.
        if (routeRequestId is not null && routeRequestId != _routeRequestId)
            return Fail(request, HostControlErrorCode.StaleRevision);
        // Equal revisions are accepted and lower ones are rejected. With 5 last reported, another
        // 5 succeeds and 4 fails.
        if (revision < _routeReported) return Fail(request, HostControlErrorCode.StaleRevision);
        // The tracked request is cleared once it has been answered, so a second reply quoting the
        // same id is stale.
        if (routeRequestId is not null) _routeRequestId = null;
        _routeReported = revision;
        _route = route;
        string? sessionId = request.Payload.TryGetProperty("sessionId", out JsonElement s) ? s.GetString() : null;
        string? targetId = request.Payload.TryGetProperty("targetId", out JsonElement t) ? t.GetString() : null;
        // RouteReported receives the most detail and is raised first, followed by
        // RouteTargetChanged and RouteChanged.
        RouteReported?.Invoke(route, sessionId, targetId, routeRequestId, rejected);
        RouteTargetChanged?.Invoke(route, sessionId, targetId);
        RouteChanged?.Invoke(route, sessionId);
        return Success(request, new { }, revision);
    }

    private HostControlResponse HandleCancel(HostControlRequest request)
    {
        string target = request.Payload.GetProperty("targetRequestId").GetString()!;
        // A request cannot cancel itself.
        if (target == request.RequestId) return Fail(request, HostControlErrorCode.BadRequest);
        // Both maps are searched. A match in either one succeeds; only when neither matches is the
        // reply NotFound.
        bool requestFound = _requests.Remove(target, out CancellationTokenSource? source);
        bool createFound = _windowCreates.Remove(target, out var pending);
        if (!requestFound && !createFound) return Fail(request, HostControlErrorCode.NotFound);
        // The source is cancelled and disposed here, so the owner's later CompleteRequest finds
        // nothing to remove.
        if (source is not null) { source.Cancel(); source.Dispose(); }
        if (createFound) _platform?.Discard(pending);
        return Success(request, new { });
    }

    /// <summary>
    /// Returns false when 16 requests are already active or the id is registered. The caller must
    /// end a successful registration with CompleteRequest.
    /// </summary>
    public bool TryRegisterRequest(string requestId, out CancellationToken token)
    {
        lock (_sync)
        {
            EnsureActive();
            token = default;
            if (_requests.Count >= MaxActiveRequests || _requests.ContainsKey(requestId)) return false;
            CancellationTokenSource source = new();
            _requests.Add(requestId, source);
            token = source.Token;
            return true;
        }
    }

    public void CompleteRequest(string requestId, CancellationToken? expectedToken = null)
    {
        lock (_sync)
        {
            // When expectedToken is given, the entry is removed only if it holds that token, so a
            // newer registration under the same id is left alone.
            if (_requests.TryGetValue(requestId, out CancellationTokenSource? source)
                && (expectedToken is null || expectedToken.Value == source.Token))
            {
                _requests.Remove(requestId);
                source.Dispose();
            }
        }
    }

    public HostControlEvent PublishResync()
    {
        // Publishes an empty resync event to every subscriber and returns it.
        lock (_sync) return PublishLocked("resync", new { });
    }

    public HostControlEventStream Subscribe(long? lastEventId)
    {
        Channel<HostControlEvent> channel;
        lock (_sync)
        {
            EnsureActive();
            if (_subscribers.Count >= MaxEventStreams) throw new HostControlCapacityException();
            // Only one reader is allowed, and several writers may write because both PublishLocked
            // and the replay below use the channel. The capacity equals the replay buffer size, so
            // a full replay always fits.
            channel = Channel.CreateBounded<HostControlEvent>(new BoundedChannelOptions(EventBufferCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
            // Replay is impossible when the buffer is empty, when lastEventId is older than the
            // event just before the oldest buffered one, or when it is ahead of _sequence. For
            // example, with buffered seq 100 to 355, 98 forces a resync, 99 replays 100 to 355,
            // and 360 forces a resync.
            if (lastEventId.HasValue && (_events.Count == 0
                || lastEventId.Value < _events.Peek().Seq - 1 || lastEventId.Value > _sequence))
            {
                HostControlEvent resync = new("galvaria.host-control.v1", ProcessId, _epoch,
                    ++_sequence, "resync", null, new { });
                // The resync event is also buffered, so it consumes a sequence number that later
                // replays include.
                EnqueueLocked(resync);
                channel.Writer.TryWrite(resync);
            }
            else if (lastEventId.HasValue)
            {
                foreach (HostControlEvent item in _events)
                {
                    // Only events newer than lastEventId are sent, in buffer order. Without a
                    // lastEventId nothing is replayed.
                    if (item.Seq > lastEventId.Value) channel.Writer.TryWrite(item);
                }
            }
            _subscribers.Add(channel);
        }
        // Disposing the returned stream runs Unsubscribe, which frees the slot counted against
        // MaxEventStreams.
        return new HostControlEventStream(channel.Reader, () => Unsubscribe(channel));
    }

    private void Unsubscribe(Channel<HostControlEvent> channel)
    {
        lock (_sync)
        {
            _subscribers.Remove(channel);
            // Completing the writer ends the reader's enumeration after it has drained what is
            // left.
            channel.Writer.TryComplete();
        }
    }

    private HostControlEvent PublishLocked(string type, object payload, long? revision = null)
    {
        // Each event carries the current process id and epoch and the next sequence number.
        HostControlEvent evt = new("galvaria.host-control.v1", ProcessId, _epoch,
            ++_sequence, type, revision, payload);
        // An oversized event keeps its sequence number but carries no payload as a resync, telling
        // subscribers to reload state.
        if (JsonSerializer.SerializeToUtf8Bytes(evt, HostControlProtocol.JsonOptions).Length > MaxEventBytes)
            evt = evt with { Type = "resync", Revision = null, Payload = new { } };
        EnqueueLocked(evt);
        foreach (Channel<HostControlEvent> subscriber in _subscribers.ToArray())
        {
            // A subscriber with 256 unread events is dropped and completed instead of blocking the
            // publisher while the lock is held.
            if (!subscriber.Writer.TryWrite(evt))
            {
                _subscribers.Remove(subscriber);
                subscriber.Writer.TryComplete();
            }
        }
        return evt;
    }

    private void EnqueueLocked(HostControlEvent item)
    {
        // Oldest events are dropped first, keeping at most EventBufferCapacity for replay.
        _events.Enqueue(item);
        while (_events.Count > EventBufferCapacity) _events.Dequeue();
    }

    private void RevokeLocked(string reason)
    {
        // Only "switch", "signOut" and "shutdown" are accepted. The check comes before any state
        // changes.
        if (reason is not ( "switch" or "signOut" or "shutdown"))
            throw new ArgumentException("Invalid revoke reason.");
        string? previousAccount = _accountKey;
        // The data provider revokes the outgoing account under the old epoch.
        if (previousAccount is not null)
            _data?.RevokeEpoch(previousAccount, _epoch);
        // Published under the old epoch and delivered before the subscribers are completed, so
        // every attached stream ends with account.revoked.
        PublishLocked("account.revoked", new { reason });
        foreach (Channel<HostControlEvent> subscriber in _subscribers)
            subscriber.Writer.TryComplete();
        _subscribers.Clear();
        // Clearing the buffer prevents a subscriber from replaying events of the old epoch.
        _events.Clear();
        long previousEpoch = _epoch;
        _epoch = NextEpoch();
        _pluginExternalSitesNegotiated = false;
        _windowRevision = 0;
        // Destroy every standalone-process surface grant during the account
        // transition. The account attachment below deliberately remains
        // process-scoped and returns to its embedded authority.
        foreach (string windowId in _windowStates.Keys.ToArray())
        {
            // Standalone surfaces other than main are deleted. Main returns to embedded-panel, and
            // any other surface keeps its mode. All of them lose the plugin capability, revision,
            // workspace and fullscreen, topmost and native state, but keep their shell.
            HostControlWindowState state = _windowStates[windowId];
            if (windowId != "main" && state.Mode == "standalone")
                _windowStates.Remove(windowId);
            else
                _windowStates[windowId] = state with
                {
                    Capabilities = state.Capabilities
                        .Where(type => type != "external-site.plugin").ToArray(),
                    Mode = windowId == "main" ? "embedded-panel" : state.Mode,
                    Fullscreen = false,
                    NativeState = "normal",
                    Topmost = false,
                    Revision = 0,
                    Workspace = null
                };
        }
        // Pending window.create records are dropped without being passed to Discard here; the
        // platform's RevokeEpoch below receives the old epoch.
        _windowCreates.Clear();
        _platform?.RevokeEpoch(previousEpoch);
        // The source is replaced before the old one is cancelled and disposed. Every attempt
        // linked to the old source then sees cancellation, while new attempts link to the fresh
        // one.
        CancellationTokenSource httpEpoch = _httpEpoch;
        _httpEpoch = new CancellationTokenSource();
        // Registered requests are cancelled after the maps are cleared, so their owners'
        // CompleteRequest calls find no entry.
        CancellationTokenSource[] requests = _requests.Values.ToArray();
        _requests.Clear();
        // Request ids become reusable in the new epoch.
        _requestIds.Clear();
        httpEpoch.Cancel();
        httpEpoch.Dispose();
        foreach (CancellationTokenSource source in requests)
        {
            source.Cancel();
            source.Dispose();
        }
        // Route state returns to "home" with no tracked request, and route acknowledgements must
        // be negotiated again by a new hello.
        _route = "home";
        _routeReported = -1;
        _routeRequestId = null;
        _routeAcknowledgements = false;
        // Theme ids stay, but the revision restarts at 0, so a theme.select with an older
        // expectedRevision fails.
        _themeRevision = 0;
        // Bumped so the outbound revision changes on every revoke.
        _outboundRevision++;
        // Raised while the lock is still held, after all state has been reset.
        AccountRevoked?.Invoke();
    }

    private void EnsureActive()
    {
        // Used by the public operations that must fail loudly after Dispose, whereas most setters
        // return quietly instead.
        if (_disposed) throw new ObjectDisposedException(nameof(HostControlSession));
    }

    private static long NextEpoch()
    {
        while (true)
        {
            long previous = Interlocked.Read(ref _lastProcessEpoch);
            // Takes the larger of the last epoch plus one and the current Unix time in
            // milliseconds. For example, with a last value of 1000 and a clock of 900 the result
            // is 1001; with a clock of 5000 it is 5000.
            long next = Math.Max(previous + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (next > HostControlProtocol.MaxJsonSafeInteger)
                throw new InvalidOperationException("Host control epoch exceeds JSON safe integer range.");
            // If another thread changed the value between the read and the swap, the loop retries
            // with the newer value.
            if (Interlocked.CompareExchange(ref _lastProcessEpoch, next, previous) == previous)
                return next;
        }
    }

    /// <summary>
    /// Responses carry the current epoch, which can differ from the request's epoch when the reply
    /// is sent after a revoke.
    /// </summary>
    private HostControlResponse Success(HostControlRequest request, object payload, long? revision = null) =>
        new("galvaria.host-control.v1", ProcessId, _epoch, request.RequestId, true, revision, payload,
            null);

    /// <summary>
    /// The wire code string fills both error fields. The detail is the cookie reason code if one is
    /// present, otherwise the data reason.
    /// </summary>
    private HostControlResponse Fail(HostControlRequest request, HostControlErrorCode code,
        HostControlCookieReason? reason = null, string? dataReason = null) =>
        new("galvaria.host-control.v1", ProcessId, _epoch, request.RequestId,
            false, null, null,
            new HostControlError(HostControlProtocol.Code(code),
                HostControlProtocol.Code(code),
                reason is { } value ? HostControlCookieReader.ReasonCode(value)
                    : dataReason));

    public void Dispose()
    {
        lock (_sync)
        {
            // A repeated Dispose does nothing.
            if (_disposed) return;
            // Revokes with "shutdown" before the disposed flag is set, so the account.revoked
            // event, provider revokes and cancellations all happen as for any transition.
            RevokeLocked("shutdown");
            _disposed = true;
            // Also cancels the fresh source RevokeLocked just created, so nothing can link to a
            // live epoch token after disposal.
            _httpEpoch.Cancel();
            _httpEpoch.Dispose();
            foreach (Channel<HostControlEvent> subscriber in _subscribers)
                subscriber.Writer.TryComplete();
            _subscribers.Clear();
        }
    }
}
