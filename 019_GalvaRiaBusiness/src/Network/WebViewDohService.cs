/*
 * Keeps a set of time-windowed emergency DNS policies and turns them into routing state; each
 * policy has a command id, hosts, a start and end time and an optional route scope. Policies
 * arrive from the event bus or ApplyAsync, are normalized, written to a JSON state file and
 * reloaded from it on first initialization. Every route change runs through UpdateRouteAsync while
 * the _operations semaphore is held. The one-second timer, policy application, user proxy changes
 * and shutdown all call it to push host lists to the DNS layer, start or stop the local
 * WebViewDohProxy and per-scope HDP proxies, and raise RouteChanged. The _gate lock guards the
 * command data that property getters and proxy host filters read from other threads.
 */
using System.Net;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DnsDohSdk;
using GalvaRia.Http;
using GalvaRia.Http.Proxy;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Events;
using GalvaRia.Interface.Network;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Network;
using GalvaRia.Model.Gms;
using GalvaRia.Util;

namespace GalvaRia.Business.Network;

public sealed partial class WebViewDohService : IWebViewDohService, IDisposable
{
    /// <summary>
    /// Caps both the records restored from the state file and the unexpired commands ApplyAsync
    /// keeps; when 128 unexpired commands are already held, a new one is refused with an exception.
    /// </summary>
    private const int MaxCommands = 128;
    private readonly CalreVioEventBus _eventBus;
    private readonly IDisposable _subscription;
    /// <summary>
    /// Serializes UpdateRouteAsync and GetHdpHttpRouteAsync; _hdpProxies, _proxy,
    /// _sdkEmergencyHosts and the applied-configuration fields are only changed while it is held,
    /// not under _gate.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1);
    /// <summary>
    /// Guards _commands, which property getters and the proxies' host filters read without holding
    /// _operations.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cancelled by Dispose to stop the timer loop and abort pending waits on _operations.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Dictionary<string, WebViewDohPolicyReceivedEvent> _commands = new(StringComparer.Ordinal);
    /// <summary>
    /// Host-to-end-time map last pushed successfully through _setEmergencyHosts; it is replaced as
    /// a whole, never edited, and compared against each freshly computed map.
    /// </summary>
    private Dictionary<string, DateTimeOffset> _sdkEmergencyHosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of active commands whose hosts were already sent to _refreshHttpDns, so each command
    /// triggers one refresh; ids are pruned once their command ends or is gone.
    /// </summary>
    private readonly HashSet<string> _dnsAppliedCommands = new(StringComparer.Ordinal);
    /// <summary>
    /// Last logged lifecycle state per command id, so a policy.state line is written only when a
    /// command moves between pending, active and expired.
    /// </summary>
    private readonly Dictionary<string, string> _loggedCommandStates = new(StringComparer.Ordinal);
    /// <summary>
    /// One HDP proxy per route scope, paired with the random loopback hostname handed out for it.
    /// </summary>
    private readonly Dictionary<string, (WebViewDohProxy Proxy, string LoopbackHostname)> _hdpProxies = new(StringComparer.Ordinal);
    private readonly Func<string>                                                  _statePath;
    private readonly TimeProvider                                          _clock;
    private readonly Func<bool>                                       _canEnableProxy;
    private readonly Func<bool>                                    _requiresNormalProxy;
    private readonly Func<ProxySettings>                                 _proxySettings;
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task>    _refreshHttpDns;
    private readonly Func<IReadOnlyDictionary<string, DateTimeOffset>, CancellationToken, Task> _setEmergencyHosts;
    private readonly Func<bool>                                              _dnsAvailable;
    private readonly Func<string, ushort, bool, CancellationToken, Task<DnsDohAnswer>> _hdpResolver;
    private Task? _initialization, _timerTask;
    private WebViewDohProxy? _proxy;
    /// <summary>
    /// Port of the main proxy, or 0 when none runs; accessed through Volatile because ProxyPort and
    /// Dispose read it outside _operations.
    /// </summary>
    private int _port;
    /// <summary>
    /// _loggedProxyUnavailable limits the proxy.unavailable warning to once per stretch of unmet
    /// emergency; _appliedEmergency and _appliedSettings record the configuration the current proxy
    /// was built for.
    /// </summary>
    private bool _disposed, _loggedProxyUnavailable, _appliedEmergency;
    private ProxySettings? _appliedSettings;
    public event Action? RouteChanged;
    public int ProxyPort
    {
        // Reports 0 after disposal and whenever neither the user's proxy type nor a command active
        // right now needs the local proxy, so a closed window shows before the next tick updates
        // _port.
        get { lock (_gate) return !_disposed && (_requiresNormalProxy() || HasActiveCommandUnsafe()) ? Volatile.Read(ref _port) : 0; }
    }
    public bool IsEmergencyActive
    {
        // True only while a command is inside its window and the platform check passes; unlike
        // ProxyPort it ignores the user's proxy settings.
        get { lock (_gate) return !_disposed && HasActiveCommandUnsafe() && _canEnableProxy(); }
    }

    /// <summary>
    /// Each dependency falls back to the static DohDnsIntegration, ProxyManager or AppPaths
    /// members. The default proxy check needs DoH integration on Windows or macOS 14 and later. The
    /// default normal-proxy check wants the local proxy on macOS 14+ for any user proxy, and on
    /// Windows only for Http or Socks5.
    /// </summary>
    public WebViewDohService(
        CalreVioEventBus eventBus,
        Func<string>? statePath = null,
        TimeProvider? clock = null,
        Func<bool>? canEnableProxy = null,
        Func<bool>? requiresNormalProxy = null,
        Func<ProxySettings>? proxySettings = null,
        Func<IReadOnlyList<string>, CancellationToken, Task>? refreshHttpDns = null,
        Func<bool>? dnsAvailable = null,
        Func<string, ushort, bool, CancellationToken, Task<DnsDohAnswer>>? hdpResolver = null,
        Func<IReadOnlyDictionary<string, DateTimeOffset>, CancellationToken, Task>? setEmergencyHosts = null)
    {
        _eventBus = eventBus;
        _statePath = statePath ?? (() => Path.Combine(AppPaths.GetWebViewDataDir(), "webview-doh-policy.json"));
        _clock = clock ?? TimeProvider.System;
        _canEnableProxy = canEnableProxy ?? (() => DohDnsIntegration.Enabled
            && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOSVersionAtLeast(14)));
        _proxySettings = proxySettings ?? (() => ProxyManager.Current);
        _refreshHttpDns = refreshHttpDns ?? DohDnsIntegration.NotifyEmergencyAsync;
        _setEmergencyHosts = setEmergencyHosts ?? DohDnsIntegration.SetEmergencyHostsAsync;
        _dnsAvailable = dnsAvailable ?? (() => DohDnsIntegration.Enabled);
        // _hdpResolver has no default and may stay null; it is only passed to the per-scope HDP
        // proxies.
        _hdpResolver = hdpResolver;
        _requiresNormalProxy = requiresNormalProxy ?? (() =>
            (OperatingSystem.IsMacOSVersionAtLeast(14) && _proxySettings().Type != ProxyType.None)
            || (OperatingSystem.IsWindows() && _proxySettings().Type is ProxyType.Http or ProxyType.Socks5));
        // Subscribing after every field is set means a handler firing at once finds them assigned;
        // both subscriptions are undone in Dispose.
        _subscription = _eventBus.Subscribe<WebViewDohPolicyReceivedEvent>(OnPolicyReceived);
        ProxyManager.ProxyChanged += OnUserProxyChanged;
        LogHelper.Quote.LogDebug("[WebView.DoH] event=policy.subscribed channel=internal_event_bus");
    }
    /// <summary>
    /// Runs the reconciliation off the event thread; failures are logged by ObserveAsync instead of
    /// being thrown into the ProxyManager event.
    /// </summary>
    void OnUserProxyChanged(ProxySettings settings) => ObserveAsync(Task.Run(ReconcileUserProxyAsync));
    async Task ReconcileUserProxyAsync()
    {
        lock (_gate) if (_disposed) return;
        // Waiting for initialization first keeps a user proxy change from building a route before
        // the stored policies are loaded.
        await InitializeAsync().ConfigureAwait(false);
        await _operations.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try { await UpdateRouteAsync().ConfigureAwait(false); }
        finally { _operations.Release(); }
    }

    public Task InitializeAsync()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The first call starts initialization and later calls share the same task, so the
            // restore and the timer start happen once; after Dispose it throws instead.
            return _initialization ??= Task.Run(InitializeCoreAsync);
        }
    }
    async Task InitializeCoreAsync()
    {
        // The finally block starts the timer even when the restore or the first update fails, so
        // later ticks can still build the route; it is skipped once Dispose has cancelled
        // _lifetime.
        try
        {
            var path = _statePath();
            var existed = File.Exists(path); var restored = 0;
            if (existed && JsonHelper.TryReadJsonFileData<List<WebViewDohPolicyReceivedEvent>>(path, out var stored) && stored != null)
            {
                // Only the first 128 records are read, records failing Normalize are skipped, and
                // a repeated id keeps its first copy. Expired commands are restored too and are
                // dropped on the next successful ApplyAsync.
                foreach (var raw in stored.Take(MaxCommands)) if (Normalize(raw) is { } command) lock (_gate) if (_commands.TryAdd(command.CommandId, command)) restored++;
                LogHelper.Quote.LogDebug($"[WebView.DoH] event=cache.restore status=loaded records={stored.Count} restored={restored}");
            }
            else if (existed) LogHelper.Quote.LogWarn("[WebView.DoH] event=cache.restore status=invalid");
            else LogHelper.Quote.LogDebug("[WebView.DoH] event=cache.restore status=missing");
            await _operations.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            try { await UpdateRouteAsync().ConfigureAwait(false); LogHelper.Quote.LogInfo($"[WebView.DoH] event=service.ready proxyPort={ProxyPort} sdkConfigured={DohDnsIntegration.Enabled} platformSupported={OperatingSystem.IsWindows() || OperatingSystem.IsMacOSVersionAtLeast(14)} sdkOpenMode=lazy"); }
            finally { _operations.Release(); }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { LogHelper.Quote.LogError($"[WebView.DoH] initialize failed: {ex.Message}"); }
        finally { if (!_lifetime.IsCancellationRequested) _timerTask = TickAsync(); }
    }
    void OnPolicyReceived(WebViewDohPolicyReceivedEvent raw)
    {
        var command = Normalize(raw);
        if (command == null) { LogHelper.Quote.LogWarn("[WebView.DoH] event=policy.ignored reason=invalid_fields source=event_bus"); return; }
        LogHelper.Quote.LogInfo($"[WebView.DoH] event=policy.received source=event_bus {CommandLog(command)}");
        // Applied in the background; ApplyAsync ignores duplicate and expired policies, and its
        // exceptions are logged by ObserveAsync rather than reaching the event bus.
        ObserveAsync(Task.Run(() => ApplyAsync(command)));
    }
    /// <summary>
    /// Unlike the event path, an invalid policy throws ArgumentException here. Duplicate and
    /// already expired policies return quietly; otherwise the new set is saved to disk before
    /// memory changes.
    /// </summary>
    public async Task ApplyAsync(WebViewDohPolicyReceivedEvent raw)
    {
        var command = Normalize(raw);
        if (command == null)
        {
            LogHelper.Quote.LogWarn("[WebView.DoH] event=policy.ignored reason=invalid_fields source=apply");
            throw new ArgumentException("Invalid WebView DoH policy", nameof(raw));
        }
        await InitializeAsync().ConfigureAwait(false);
        await _operations.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            List<WebViewDohPolicyReceivedEvent> next;
            lock (_gate)
            {
                if (_disposed) return;
                // A repeated id is ignored even when its earlier command has expired but is still
                // held, so the id stays taken until a later save drops it.
                if (_commands.ContainsKey(command.CommandId)) { LogHelper.Quote.LogDebug($"[WebView.DoH] event=policy.ignored reason=duplicate command={CommandIdLog(command.CommandId)}"); return; }
                if (command.EndTime <= _clock.GetUtcNow()) { LogHelper.Quote.LogDebug($"[WebView.DoH] event=policy.ignored reason=expired {CommandLog(command)}"); return; }
                // The new set is a copy of the unexpired commands plus this one, so _commands
                // stays unchanged if the check or the save below fails.
                next = _commands.Values.Where(c => c.EndTime > _clock.GetUtcNow()).ToList();
                if (next.Count >= MaxCommands) throw new InvalidOperationException("Too many WebView emergency commands");
                next.Add(command);
            }
            // The file is written outside _gate so getters aren't blocked during I/O; _operations
            // still keeps a concurrent apply from building its own copy meanwhile.
            await JsonHelper.SaveJsonFileAsync(next, _statePath(), cancellationToken: _lifetime.Token).ConfigureAwait(false);
            lock (_gate)
            {
                // Replacing the dictionary's contents removes expired commands from memory as they
                // leave the file.
                _commands.Clear();
                foreach (var item in next) _commands.Add(item.CommandId, item);
            }
            LogHelper.Quote.LogDebug($"[WebView.DoH] event=policy.persisted {CommandLog(command)}");
            await UpdateRouteAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logs the id, exception type and HResult, then rethrows so direct callers such as
            // ApplyCommandAsync see the failure.
            LogHelper.Quote.LogError($"[WebView.DoH] event=policy.apply_failed command={CommandIdLog(command.CommandId)} error={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
            throw;
        }
        finally { _operations.Release(); }
    }
    /// <summary>
    /// Returns true only when the command is held, inside its window right now, DNS is available
    /// and its hosts have reached _refreshHttpDns. Example: a valid policy starting an hour from
    /// now is saved but returns false, and a repeated id reports the copy already held.
    /// </summary>
    public async Task<bool> ApplyCommandAsync(WebViewDohPolicyReceivedEvent policy, CancellationToken cancellationToken)
    {
        // The token is checked only around ApplyAsync, which runs with _lifetime's token rather
        // than this one.
        cancellationToken.ThrowIfCancellationRequested();
        await ApplyAsync(policy).ConfigureAwait(false);
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ApplyAsync returns early for duplicates without updating the route, so this pass
            // makes sure the DNS push was attempted before the result is read.
            await UpdateRouteAsync().ConfigureAwait(false);
            lock (_gate)
            {
                return !_disposed
                    && _dnsAvailable()
                    && _commands.TryGetValue(policy.CommandId, out var active)
                    && active.StartTime <= _clock.GetUtcNow()
                    && _clock.GetUtcNow() < active.EndTime
                    && _dnsAppliedCommands.Contains(policy.CommandId);
            }
        }
        finally { _operations.Release(); }
    }
    /// <summary>
    /// Gives the port and loopback hostname of a proxy dedicated to one scope, plus the commands
    /// active in it. Port 0 with an empty hostname means no route: no active command in the scope,
    /// DNS unavailable, or a listener that failed to start.
    /// </summary>
    public async Task<HdpHttpEmergencyRoute> GetHdpHttpRouteAsync(string? scope, CancellationToken cancellationToken)
    {
        await InitializeAsync().ConfigureAwait(false);
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WebViewDohPolicyReceivedEvent[] active;
            lock (_gate)
            {
                var now = _clock.GetUtcNow();
                active = _disposed
                    ? Array.Empty<WebViewDohPolicyReceivedEvent>()
                    : _commands.Values.Where(c => c.HdpRouteScope == scope && scope.Length != 0 && c.StartTime <= now && now < c.EndTime).ToArray();
            }
            if (active.Length == 0 || !_dnsAvailable())
                return new HdpHttpEmergencyRoute(0, "", active);
            // A scope's proxy is rebuilt when missing or when its listener has stopped; on a miss
            // the tuple is default, so the null-conditional Dispose skips it.
            if (!_hdpProxies.TryGetValue(scope!, out var route) || !route.Proxy.IsRunning)
            {
                route.Proxy?.Dispose();
                _hdpProxies.Remove(scope!);
                // The hostname is 64 lower-case hex characters made from 32 random bytes, new for
                // each proxy built.
                var loopback = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                try
                {
                    // Both host predicates call IsHdpEmergencyHost per request, so the proxy stops
                    // matching a host as soon as its command ends, before UpdateRouteAsync
                    // disposes the proxy.
                    route = (new WebViewDohProxy(
                        host => IsHdpEmergencyHost(scope!, host),
                        _hdpResolver,
                        _proxySettings, loopback,
                        host => IsHdpEmergencyHost(scope!, host)), loopback);
                    _hdpProxies.Add(scope!, route);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    LogHelper.Quote.LogWarn("[HdpDaemon] http_route.listener_failed error=" + ex.GetType().Name);
                    return new HdpHttpEmergencyRoute(0, "", active);
                }
            }
            return new HdpHttpEmergencyRoute(route.Proxy.Port, route.LoopbackHostname, active);
        }
        finally { _operations.Release(); }
    }
    /// <summary>
    /// Matches a host against active commands of one scope, trimming trailing dots and ignoring
    /// case, so "Example.com." matches a stored "example.com".
    /// </summary>
    bool IsHdpEmergencyHost(string scope, string host)
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            return !_disposed && _commands.Values.Any(c => c.HdpRouteScope == scope
                && scope.Length != 0 && c.StartTime <= now && now < c.EndTime
                && c.Hosts.Contains(host.TrimEnd('.'), StringComparer.OrdinalIgnoreCase));
        }
    }
    /// <summary>
    /// Running UpdateRouteAsync every second on _clock makes windows open and close without a new
    /// policy; a failed update is logged and the loop continues until _lifetime is cancelled.
    /// </summary>
    async Task TickAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), _clock);
        try
        {
            while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
            {
                await _operations.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                try { await UpdateRouteAsync().ConfigureAwait(false); }
                catch (Exception ex) { LogHelper.Quote.LogError($"[WebView.DoH] route update failed: {ex.Message}"); }
                finally { _operations.Release(); }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }
    /// <summary>
    /// Callers must hold _operations. Each pass works in order: HDP proxies, DNS hosts, state
    /// logging, then the main proxy and RouteChanged.
    /// </summary>
    async Task UpdateRouteAsync()
    {
        if (_hdpProxies.Count != 0)
        {
            HashSet<string> activeScopes;
            // After disposal the active scope set is empty, so every HDP proxy is disposed.
            lock (_gate) { var now = _clock.GetUtcNow(); activeScopes = _disposed ? new() : _commands.Values.Where(c => c.HdpRouteScope.Length != 0 && c.StartTime <= now && now < c.EndTime).Select(c => c.HdpRouteScope).ToHashSet(StringComparer.Ordinal); }
            foreach (var scope in _hdpProxies.Keys.Where(scope => !activeScopes.Contains(scope)).ToArray()) { _hdpProxies[scope].Proxy.Dispose(); _hdpProxies.Remove(scope); }
        }
        GalvaRia.Model.Events.Network.WebViewDohPolicyReceivedEvent[] newlyActive;
        Dictionary<string, DateTimeOffset> activeHosts;
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            // Applied ids are dropped once their command ends or leaves _commands, so the set only
            // holds commands still in their window.
            _dnsAppliedCommands.RemoveWhere(id => !_commands.TryGetValue(id, out var command) || command.EndTime <= now);
            var active = _disposed ? Array.Empty<WebViewDohPolicyReceivedEvent>() : _commands.Values.Where(c => c.StartTime <= now && now < c.EndTime).ToArray();
            newlyActive = active.Where(c => !_dnsAppliedCommands.Contains(c.CommandId)).ToArray();
            // Each host maps to the latest end time among active commands naming it; a host in one
            // command ending in 10 minutes and another ending in 30 maps to the 30-minute end.
            activeHosts = active.SelectMany(c => c.Hosts.Select(host => (host, c.EndTime))).GroupBy(item => item.host, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Max(item => item.EndTime), StringComparer.Ordinal);
        }
        // Compares with the last pushed map by count and per-host end time; swapping one host for
        // another keeps the count but fails the key lookup.
        var hostSetChanged = activeHosts.Count != _sdkEmergencyHosts.Count || activeHosts.Any(item => !_sdkEmergencyHosts.TryGetValue(item.Key, out var current) || item.Value != current);
        if (hostSetChanged || newlyActive.Length != 0)
        {
            var hosts = newlyActive.SelectMany(c => c.Hosts).Distinct(StringComparer.Ordinal).ToArray();
            // A cancellation caused by Dispose ends the pass here, skipping the proxy steps; any
            // other error is only logged and the pass goes on.
            try
            {
                if (hostSetChanged)
                {
                    // After Dispose the computed map is empty and _lifetime is already cancelled,
                    // so CancellationToken.None lets the cleared host set still be pushed.
                    await _setEmergencyHosts(activeHosts, _disposed ? CancellationToken.None : _lifetime.Token).ConfigureAwait(false);
                    // Stored only after a successful push, so a failed push leaves the maps
                    // different and the next pass retries.
                    _sdkEmergencyHosts = activeHosts;
                }
                // Only hosts of commands that have just become active are refreshed; a command
                // ending changes the pushed map but triggers no refresh.
                if (hosts.Length != 0) await _refreshHttpDns(hosts, _lifetime.Token).ConfigureAwait(false);
                // Marked applied only after both calls succeed; if the refresh throws, the
                // commands stay newly active and the refresh is retried next pass.
                foreach (var command in newlyActive) _dnsAppliedCommands.Add(command.CommandId);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
            catch (Exception ex) { LogHelper.Quote.LogError($"[WebView.DoH] event=dns.invalidate_failed hostCount={hosts.Length} error={ex.GetType().Name} sdkCode={(ex as DohSdkException)?.Code.ToString() ?? "none"}"); }
        }
        bool desiredEmergency;
        lock (_gate)
        {
            desiredEmergency = !_disposed && HasActiveCommandUnsafe(); var now = _clock.GetUtcNow();
            // Entries for ids no longer held are removed so the map doesn't outgrow _commands.
            foreach (var id in _loggedCommandStates.Keys.Where(id => !_commands.ContainsKey(id)).ToArray()) _loggedCommandStates.Remove(id);
            foreach (var command in _commands.Values)
            {
                // Pending before StartTime, active until EndTime, expired afterwards; a line is
                // logged on first sight and on each change.
                var state = now < command.StartTime ? "pending" : now < command.EndTime ? "active" : "expired";
                if (!_loggedCommandStates.TryGetValue(command.CommandId, out var previous) || previous != state) { _loggedCommandStates[command.CommandId] = state; LogHelper.Quote.LogInfo($"[WebView.DoH] event=policy.state state={state} now={now:O} {CommandLog(command)}"); }
            }
        }
        var oldPort = Volatile.Read(ref _port);
        // Emergency routing needs an active command and the platform check; without the check the
        // proxy may still run for the user's own proxy.
        var desiredEmergencyReady = desiredEmergency && _canEnableProxy();
        var settings = _proxySettings();
        var requiresNormalProxy = !_disposed && (desiredEmergencyReady || _requiresNormalProxy());
        // A change in emergency readiness or in the user's proxy settings discards the current
        // proxy so the next one is built for the current settings.
        var configChanged = _appliedEmergency != desiredEmergencyReady || _appliedSettings != settings;
        if (configChanged && _proxy != null) { _proxy.Dispose(); _proxy = null; }
        if (requiresNormalProxy)
        {
            // A replaced listener may bind a different port, which the port comparison below
            // reports.
            if (_proxy is { IsRunning: false })
            {
                LogHelper.Quote.LogWarn($"[WebView.DoH] event=proxy.restart reason=listener_stopped oldProxyPort={_proxy.Port}");
                _proxy.Dispose();
                _proxy = null;
            }
            if (_proxy == null)
                _proxy = new WebViewDohProxy(
                    host => _canEnableProxy() && IsEmergencyHost(host), null, _proxySettings);
            Volatile.Write(ref _port, _proxy.Port);
        }
        else
        {
            Volatile.Write(ref _port, 0);
            _proxy?.Dispose();
            _proxy = null;
        }
        // Warns once while an active command can't use the proxy; the flag resets when no command
        // is active or the proxy becomes usable.
        if (desiredEmergency && !desiredEmergencyReady && !_loggedProxyUnavailable)
        {
            _loggedProxyUnavailable = true;
            LogHelper.Quote.LogWarn($"[WebView.DoH] event=proxy.unavailable sdkConfigured={DohDnsIntegration.Enabled} platformSupported={OperatingSystem.IsWindows() || OperatingSystem.IsMacOSVersionAtLeast(14)}");
        }
        if (!desiredEmergency || desiredEmergencyReady) _loggedProxyUnavailable = false;
        _appliedEmergency = desiredEmergencyReady;
        _appliedSettings = settings;
        var newPort = Volatile.Read(ref _port);
        // RouteChanged fires only when the published port or the configuration changed, not on
        // every tick.
        if (oldPort == newPort && !configChanged) return;
        LogHelper.Quote.LogInfo($"[WebView.DoH] event=route.changed route={(desiredEmergencyReady ? "emergency" : "normal")} userProxy={settings.Type} oldProxyPort={oldPort} proxyPort={newPort} reason={(_disposed ? "shutdown" : desiredEmergencyReady ? "active_policy" : "user_network_configuration")}");
        // Each subscriber is called on its own, so one that throws doesn't stop the rest.
        foreach (var subscriber in RouteChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { ((Action)subscriber)(); }
            catch (Exception ex) { LogHelper.Quote.LogError($"[WebView.DoH] route subscriber failed: {ex.Message}"); }
        }
    }
    /// <summary>
    /// Same match as IsHdpEmergencyHost but over every scope; the main proxy's filter uses it.
    /// </summary>
    public bool IsEmergencyHost(string host)
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            return !_disposed && _commands.Values.Any(c => c.StartTime <= now && now < c.EndTime && c.Hosts.Contains(host.TrimEnd('.'), StringComparer.OrdinalIgnoreCase));
        }
    }
    /// <summary>
    /// Reads _commands without locking; every caller already holds _gate.
    /// </summary>
    bool HasActiveCommandUnsafe() { var now = _clock.GetUtcNow(); return _commands.Values.Any(c => c.StartTime <= now && now < c.EndTime); }
    /// <summary>
    /// Accepts IPv4 and IPv6 literals, which Normalize drops from host lists.
    /// </summary>
    static bool IPAddressLike(string host) => IPAddress.TryParse(host, out _);
    /// <summary>
    /// A usable copy of a policy, or null: the id must not be blank and the window must end after
    /// it starts. Hosts are trimmed, lower-cased and stripped of a trailing dot; blanks, IP
    /// addresses and repeats are dropped, and at least one host must remain.
    /// </summary>
    static WebViewDohPolicyReceivedEvent? Normalize(WebViewDohPolicyReceivedEvent? raw)
    {
        if (raw is null || string.IsNullOrWhiteSpace(raw.CommandId) || raw.EndTime <= raw.StartTime) return null;
        var hosts = (raw.Hosts ?? []).Where(host => !string.IsNullOrWhiteSpace(host))
            .Select(host => host.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(host => host.Length > 0 && !IPAddressLike(host))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return hosts.Length == 0
            ? null
            : new WebViewDohPolicyReceivedEvent { CommandId = raw.CommandId.Trim(), Hosts = hosts, StartTime = raw.StartTime, EndTime = raw.EndTime, HdpRouteScope = raw.HdpRouteScope };
    }
    /// <summary>
    /// At most 16 hosts are logged, while hostCount gives the full number.
    /// </summary>
    static string CommandLog(WebViewDohPolicyReceivedEvent command) => $"command={CommandIdLog(command.CommandId)} start={command.StartTime:O} end={command.EndTime:O} hostCount={command.Hosts.Count} hostsSample={string.Join(',', command.Hosts.Take(16))}";
    /// <summary>
    /// Replaces control and whitespace characters with underscores so an id can't split the
    /// key=value log line.
    /// </summary>
    static string CommandIdLog(string id) => new(id.Select(c => char.IsControl(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
    /// <summary>
    /// Swallows cancellation and disposal exceptions silently and logs any other; callers discard
    /// the returned task.
    /// </summary>
    static async Task ObserveAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { LogHelper.Quote.LogError($"[WebView.DoH] command failed: {ex.Message}"); }
    }
    /// <summary>
    /// A second call returns at once. The first unsubscribes, cancels _lifetime and leaves teardown
    /// to FinishAsync in the background, so the method doesn't block.
    /// </summary>
    public void Dispose()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; }
        _subscription.Dispose();
        ProxyManager.ProxyChanged -= OnUserProxyChanged;
        LogHelper.Quote.LogInfo($"[WebView.DoH] event=service.stopping proxyPort={Volatile.Read(ref _port)}");
        _lifetime.Cancel();
        ObserveAsync(FinishAsync());
    }
    /// <summary>
    /// Waits for initialization and the timer loop to end, then runs one last update with _disposed
    /// set; it pushes an empty host map if one was set, disposes the proxies and sets the port to
    /// 0.
    /// </summary>
    async Task FinishAsync()
    {
        if (_initialization != null) await _initialization.ConfigureAwait(false);
        if (_timerTask != null) await _timerTask.ConfigureAwait(false);
        // No token here, because _lifetime is already cancelled and would abort the wait.
        await _operations.WaitAsync().ConfigureAwait(false);
        try { await UpdateRouteAsync().ConfigureAwait(false); }
        finally { _operations.Release(); }
        _lifetime.Dispose();
    }
}
