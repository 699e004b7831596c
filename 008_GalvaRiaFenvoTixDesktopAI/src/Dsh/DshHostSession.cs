/*
 * Runs one host-side session for a framed connection. It reads messages, checks for each that the
 * signed-in identity still holds, and answers requests, subscriptions, cancellations and
 * notifications, running up to 16 request or subscribe messages at once. Request handlers are
 * looked up by name in `_requests`, while `_inFlight` maps request ids to cancellation sources so
 * that a later "cancel" message can stop them. Capability changes are merged through a one-slot
 * channel and debounced before the peer is notified. The `_capabilitiesGate` semaphore keeps that
 * notification from interleaving with a direct capabilities reply.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Util;
using System.Net.Http.Headers;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    /// <summary>
    /// Reads or switches the chart period. A read must carry an empty parameters object, while a
    /// switch must carry exactly one property, "period", holding a non-blank string of 1 to 32
    /// characters. The source call gets its own 10-second deadline linked to the caller's token.
    /// </summary>
    private async Task<object> ChartPeriodAsync(JsonElement parameters, bool change, CancellationToken token)
    {
        var source = _sources.ChartPeriod;
        if (source is null) return DshHostApi.Fail("host_api_not_supported");
        if (parameters.ValueKind != JsonValueKind.Object || parameters.EnumerateObject().Count() != (change ? 1 : 0))
            return DshHostApi.Fail("host_chart_invalid_request");
        if (change && !(parameters.TryGetProperty("period", out var period) && period.ValueKind == JsonValueKind.String
            && period.GetString() is { Length: > 0 and <= 32 } text && !string.IsNullOrWhiteSpace(text)))
            return DshHostApi.Fail("host_chart_invalid_request");
        string? requested = change ? parameters.GetProperty("period").GetString() : null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            CheckIdentity(token);
            // The source receives IsIdentityCurrent so it can check the login itself during its
            // work.
            var pending = source.ExecuteAsync(requested, IsIdentityCurrent, deadline.Token);
            // If WaitAsync gives up on the deadline, the source task may fault later with no one
            // awaiting it. This continuation reads its Exception so the fault still counts as
            // observed.
            pending.ContinueWith(task => _ = task.Exception, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            var result = await pending.WaitAsync(deadline.Token).ConfigureAwait(false);
            CheckIdentity(token);
            // A deadline that fired just as the result arrived still counts as a timeout and is
            // caught below.
            deadline.Token.ThrowIfCancellationRequested();
            return result.Error is null
                ? DshHostApi.Ok(new { current = result.Current, periods = result.Periods, market = result.Market, security = result.Security })
                : DshHostApi.Fail(result.Error);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_timeout");
        }
        catch (Exception)
        {
            // Rethrows when the token is cancelled or the identity is gone, so only other failures
            // become host_chart_failed.
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_failed");
        }
    }

    /// <summary>
    /// Appends the handler that receives cloud-warning analysis results. It is advertised only
    /// while `_sources.CloudWarnAnalysis` exists.
    /// </summary>
    private void InitializeCloudWarnAnalysis()
    {
        _requests =
        [
            .. _requests,
            new RequestHandler("Dsh.Host.CloudWarnAnalysisResult", () => _sources.CloudWarnAnalysis is not null, (p, _) =>
            {
                string? requestId = null;
                // The payload must be an object with requestId (a string read with a limit of 32)
                // and ok, which must be a JSON true or false.
                var valid = IsObjectOf(p, ["requestId", "ok"], []) && DshHostApi.TryReadString(p, "requestId", 32, out requestId)
                    && p.GetProperty("ok").ValueKind is JsonValueKind.True or JsonValueKind.False;
                return Task.FromResult<object>(valid
                    ? DshHostApi.Ok(new { accepted = _sources.CloudWarnAnalysis!.Complete(requestId!, p.GetProperty("ok").GetBoolean()) })
                    : DshHostApi.Fail("host_invalid_request"));
            }, "host_api_not_supported")
        ];
    }

    /// <summary>
    /// Only assigns state. Every channel, gate and map is created here, and the built-in handlers
    /// in `_requests` start out empty.
    /// </summary>
    public DshHostSession(string userId, Func<bool> isIdentityCurrent, Func<CancellationToken, Task<string?>> getCookie,
        IDshRealtimeFeed? realtime = null, Func<IWorkspaceReferenceNavigationPort?>? navigation = null,
        IReadOnlyList<IDshHostRequestApi>? apis = null, DshHostSources? sources = null,
        Func<IToolInvoker>? resolveCapabilities = null, TimeSpan? searchTimeout = null,
        IDshHostHttpTransport? httpTransport = null)
    {
        _sessionKey = userId; _isActive = isIdentityCurrent; _resolveIdentity = getCookie; _realtimeFeed = realtime; _resolveNavigationPort = navigation;
        // RunContinuationsAsynchronously keeps TrySetException in DispatchRequestAsync from
        // running awaiting code inline on the failing request's thread.
        _requestFailure = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _httpProxy = new DshHostHttpProxy(_sessionKey, getCookie, isIdentityCurrent, httpTransport ?? new DshHostHttpTransport());
        // Checks caller-supplied APIs against the reserved names and each other before the session
        // takes them.
        _additionalRequests = ValidateApis(apis); _requests = [];
        _inFlight = new(StringComparer.Ordinal);
        _subscriptions = [];
        _capabilitiesGate = new(1, 1);
        // With capacity 1, SignalCapabilitiesChanged's TryWrite fails while a signal is already
        // queued, so bursts of changes merge into one pending signal.
        _capabilityChanges = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true
        });
        _pendingRequests = Task.CompletedTask;
        _drawGate = new();
        _drawLeases = new(StringComparer.Ordinal);
        _drawPumps = [];
        _actionSerial = new(1, 1);
        _pushTopics = [];
        _notifyHandlers = [];
        _pushGate = new();
        _pushLeases = new(StringComparer.Ordinal);
        _activePushTopics = new(StringComparer.Ordinal);
        _pushPumps = [];
        _notifications = Channel.CreateBounded<JsonElement>(new BoundedChannelOptions(NotifyQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true
        });
        _realtimeGate = new();
        _realtime = new(StringComparer.Ordinal);
        _realtimePumps = [];
        _runtimeSnapshotGate = new();
        _resolveCapabilities = resolveCapabilities ?? HostToolInvoker; _searchTimeout = searchTimeout ?? TimeSpan.FromSeconds(10);
        _sources = sources ?? new DshHostSources();
        _watchlistSerial = new(1, 1);
        _watchlistSubscriptions = [];
    }

    /// <summary>
    /// Copies the extra request APIs, throwing ArgumentException for a null entry, a blank name, a
    /// built-in name or a repeated name. For example, two entries both named "Foo" pass the first
    /// Add, but the second Add returns false and throws.
    /// </summary>
    private static IDshHostRequestApi[] ValidateApis(IReadOnlyList<IDshHostRequestApi>? apis)
    {
        if (apis is null) return [];
        var names = new HashSet<string>(StringComparer.Ordinal)
        {
            "GetCookie", "HttpGetAsync", "HttpPostAsync", "SearchSecuritiesAsync", "RequestRealtimeDataAsync",
            "Dsh.Host.NavigateSecurity", "Dsh.Host.OpenSecurityPage", "Dsh.Host.UpdateSecurityPageSource",
            "Dsh.Host.Capabilities", "Dsh.Host.ChartPeriods", "Dsh.Host.SwitchChartPeriod", "Dsh.Host.ReorderWatchlist"
        };
        var result = new IDshHostRequestApi[apis.Count];
        for (var i = 0; i < apis.Count; i++)
        {
            var api = apis[i];
            if (api is null || string.IsNullOrWhiteSpace(api.Name) || !names.Add(api.Name))
                throw new ArgumentException("Host request API names must be nonempty and unique.", nameof(apis));
            result[i] = api;
        }
        return result;
    }

    /// <summary>
    /// Registers a linked cancellation source under requestId so a "cancel" message can stop this
    /// one call. A repeated requestId replaces the earlier entry in the map.
    /// </summary>
    private async Task<object> InvokeCancellableRequestAsync(string requestId, IDshHostRequestApi handler, JsonElement parameters, CancellationToken token)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        _inFlight[requestId] = lifetime;
        try
        {
            return await InvokeRequestAsync(handler, parameters, lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested && !token.IsCancellationRequested)
        {
            return DshHostApi.Fail("host_request_cancelled");
        }
        finally
        {
            // Removes the entry only if it still maps to this source, so an entry added later
            // under the same id is left in place.
            _inFlight.TryRemove(new KeyValuePair<string, CancellationTokenSource>(requestId, lifetime));
        }
    }

    private async Task<object> InvokeRequestAsync(IDshHostRequestApi handler, JsonElement parameters, CancellationToken token)
    {
        try
        {
            return await handler.HandleAsync(parameters, token).ConfigureAwait(false);
        }
        catch (Exception) when (handler is not RequestHandler)
        {
            // Failures of caller-supplied APIs become host_api_failed once cancellation and
            // identity are checked. Exceptions from built-in RequestHandler instances pass through
            // unchanged.
            CheckIdentity(token);
            DshHostApi.LogFailure(handler.Name, "host_api_failed");
            return DshHostApi.Fail("host_api_failed");
        }
    }

    /// <summary>
    /// A blank key or "0" never counts as a signed-in identity, whatever the callback returns.
    /// </summary>
    private bool IsIdentityCurrent() => !string.IsNullOrWhiteSpace(_sessionKey) && _sessionKey != "0" && _isActive();

    private bool IsInitialized() => IsIdentityCurrent() && (_realtimeFeed is null || _realtimeFeed.IsOnline);

    /// <summary>
    /// Builds the advertised API lists from handlers whose IsAvailable returns true.
    /// SubscribeRealtime is listed only when RequestRealtimeDataAsync is itself available, and
    /// declared push topics are added as subscriptions.
    /// </summary>
    private DshHostCapabilities GetCapabilities()
    {
        var requests = _requests.Where(handler => handler.IsAvailable()).Select(handler => handler.Name).ToArray();
        var subscriptions = _subscriptions
            .Where(handler => handler.Name == "SubscribeRealtime" ? requests.Contains("RequestRealtimeDataAsync") : handler.IsAvailable())
            .Select(handler => handler.Name)
            .Concat(_pushTopics.Where(IsTopicDeclared).Select(topic => topic.Name))
            .ToArray();
        var notifications = _notifyHandlers.Where(handler => handler.IsAvailable()).Select(handler => handler.Name).ToArray();
        // The delivery mode is "generation-sequence-v1" only when SubscribeRealtime is advertised,
        // otherwise "none".
        return new DshHostCapabilities(DshHostCapabilities.GetHostVersion(), requests, subscriptions, notifications,
            subscriptions.Contains("SubscribeRealtime") ? "generation-sequence-v1" : "none");
    }

    private CapabilitySnapshot GetCapabilitySnapshot() => GetCapabilitySnapshot(GetCapabilities());

    /// <summary>
    /// Joins each name list with newlines into one string, so the pump below can compare snapshots
    /// with ==.
    /// </summary>
    private CapabilitySnapshot GetCapabilitySnapshot(DshHostCapabilities capabilities)
    {
        // Realtime counts as ready with no feed configured, or when the realtime request API is
        // currently advertised.
        var realtimeReady = IsIdentityCurrent() && (_realtimeFeed is null || capabilities.Requests.Contains("RequestRealtimeDataAsync"));
        return new CapabilitySnapshot(string.Join('\n', capabilities.Requests), string.Join('\n', capabilities.Subscriptions),
            string.Join('\n', capabilities.Notifications), capabilities.RealtimeDelivery, realtimeReady);
    }

    internal void SignalCapabilitiesChanged() => _capabilityChanges.Writer.TryWrite(true);

    private void SignalWatchlistChanged()
    {
        // The flag is set before signalling, so the pump that wakes on the signal sees it.
        Interlocked.Exchange(ref _watchlistDirty, 1);
        SignalCapabilitiesChanged();
    }

    /// <summary>
    /// Waits for a change signal, then debounces. For example, signals at 0s, 0.5s and 1.2s are
    /// drained after the delays ending at 1s and 2s, the delay ending at 3s finds none, and one
    /// round of notifications goes out at about 3s.
    /// </summary>
    private async Task PumpCapabilitiesChangedAsync(DshFramedConnection connection, CancellationToken token)
    {
        while (await _capabilityChanges.Reader.WaitToReadAsync(token).ConfigureAwait(false))
        {
            while (_capabilityChanges.Reader.TryRead(out _)) { }
            // Wait until a full second passes without another change.
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                if (!_capabilityChanges.Reader.TryRead(out _)) break;
                while (_capabilityChanges.Reader.TryRead(out _)) { }
            }
            CheckIdentity(token);
            // Holds the same gate as a direct Capabilities reply, so `_lastCapabilitiesSnapshot`
            // and what the peer last received cannot diverge.
            await _capabilitiesGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var current = GetCapabilitySnapshot();
                // WatchlistChanged is sent whenever the flag was set, even when the capability
                // snapshot is unchanged.
                if (Interlocked.Exchange(ref _watchlistDirty, 0) != 0)
                    await SendAsync(connection, new { type = "notify", api = "Dsh.Host.WatchlistChanged", parameters = new { } }, token).ConfigureAwait(false);
                // Leaving here still releases the gate in finally. The next signal starts a new
                // debounce.
                if (current == _lastCapabilitiesSnapshot) continue;
                await SendAsync(connection, new { type = "notify", api = "Dsh.Host.CapabilitiesChanged", parameters = new { } }, token).ConfigureAwait(false);
                _lastCapabilitiesSnapshot = current;
            }
            finally
            {
                _capabilitiesGate.Release();
            }
        }
    }

    /// <summary>
    /// Fetches the cookie with a 2-second deadline. WaitAsync bounds the wait even if the resolver
    /// ignores its token, and the cookie is returned only if it belongs to this session's user.
    /// </summary>
    private async Task<object> GetCookieAsync(JsonElement root, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            var cookie = await _resolveIdentity(deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
            CheckIdentity(token);
            return IsCookieForUser(cookie, _sessionKey) ? new { ok = true, value = cookie } : DshHostApi.Fail("host_cookie_identity_unavailable");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return DshHostApi.Fail("host_cookie_timeout");
        }
    }

    private Task<object> HttpGetAsync(JsonElement parameters, CancellationToken token) => _httpProxy.GetAsync(parameters, token);

    private Task<object> HttpPostAsync(JsonElement parameters, CancellationToken token) => _httpProxy.PostAsync(parameters, token);

    private void CheckIdentity(CancellationToken token)
    {
        // Cancellation is checked first, so a cancelled session reports cancellation rather than a
        // lost login.
        token.ThrowIfCancellationRequested();
        if (!IsIdentityCurrent())
            throw new UnauthorizedAccessException("Dsh host login lifetime is no longer valid.");
    }

    /// <summary>
    /// Reads messages until ReadAsync returns null. A missing or invalid envelope field throws
    /// InvalidDataException and ends the loop.
    /// </summary>
    private async Task ReadRequestsAsync(DshFramedConnection connection, CancellationToken token)
    {
        var pending = new List<Task>();
        try
        {
            while (true)
            {
                using var message = await connection.ReadAsync(token).ConfigureAwait(false);
                if (message is null) return;
                CheckIdentity(token);
                var root = message.RootElement;
                var type = RequiredString(root, "type");
                pending.RemoveAll(task => task.IsCompleted);
                // Capabilities requests, and types other than request, McpCall and subscribe, are
                // handled inline in arrival order.
                var concurrent = (type == "request" && RequiredString(root, "api") != "Dsh.Host.Capabilities") || type is "McpCall" or "subscribe";
                if (concurrent)
                {
                    // At most 16 concurrent dispatches. Clone is needed because the message is
                    // disposed when this iteration ends.
                    if (pending.Count < 16)
                    {
                        pending.Add(DispatchRequestAsync(connection, root.Clone(), token));
                        continue;
                    }
                    // With no spare slot the message runs inline with no capacity, so it gets an
                    // immediate host_request_busy reply instead of running the handler. An McpCall
                    // gets its usual reply.
                    await HandleMessageAsync(connection, root, token, false).ConfigureAwait(false);
                    continue;
                }
                await HandleMessageAsync(connection, root, token, true).ConfigureAwait(false);
            }
        }
        finally
        {
            // Publishes the outstanding dispatches so they can be awaited after the read loop
            // stops for any reason.
            _pendingRequests = Task.WhenAll(pending);
        }
    }

    private async Task DispatchRequestAsync(DshFramedConnection connection, JsonElement root, CancellationToken token)
    {
        try
        {
            await HandleMessageAsync(connection, root, token, true).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Only the first failure is kept, since later TrySetException calls return false.
            _requestFailure.TrySetException(ex);
        }
    }

    /// <summary>
    /// Routes one message by its "type". Unknown types throw InvalidDataException. When hasCapacity
    /// is false, request and subscribe messages are refused as busy.
    /// </summary>
    private async Task HandleMessageAsync(DshFramedConnection connection, JsonElement root, CancellationToken token, bool hasCapacity = true)
    {
        var type = RequiredString(root, "type");
        var announcesCapabilities = type == "request" && RequiredString(root, "api") == "Dsh.Host.Capabilities";
        // A Capabilities request holds the gate through its reply, so the snapshot recorded below
        // is exactly what the peer received.
        if (announcesCapabilities) await _capabilitiesGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            switch (type)
            {
                case "request":
                {
                    var id = RequiredString(root, "requestId");
                    var api = RequiredString(root, "api");
                    object response;
                    if (api == "Dsh.Host.Capabilities")
                    {
                        var capabilities = GetCapabilities();
                        _lastCapabilitiesSnapshot = GetCapabilitySnapshot(capabilities);
                        response = new { ok = true, value = capabilities };
                    }
                    else
                    {
                        // The first handler with the matching name is used. A missing or
                        // unavailable one gets that handler's own unavailable error.
                        var handler = _requests.FirstOrDefault(item => item.Name == api);
                        if (handler is null || !handler.IsAvailable())
                            response = DshHostApi.Fail(UnavailableError(handler));
                        else if (!hasCapacity)
                            response = DshHostApi.Fail("host_request_busy");
                        else
                            response = await InvokeCancellableRequestAsync(id, handler,
                                DshHostApi.TryReadProperty(root, "parameters", out var parameters) ? parameters : default, token).ConfigureAwait(false);
                    }
                    CheckIdentity(token);
                    await SendReplyAsync(connection, new { type = "response", requestId = id, result = response },
                        () => new { type = "response", requestId = id, result = DshHostApi.Fail("host_response_too_large") }, token).ConfigureAwait(false);
                    return;
                }
                case "McpCall":
                    // Tool calls are never executed here. Every McpCall gets a
                    // host_tool_not_supported result, and the oversize fallback leaves the tool
                    // name blank.
                    await SendReplyAsync(connection,
                        new { type = "McpCallResult", requestId = RequiredString(root, "requestId"), result = new { ok = false, tool = RequiredString(root, "api"), content = "", error = "host_tool_not_supported" } },
                        () => new { type = "McpCallResult", requestId = RequiredString(root, "requestId"), result = new { ok = false, tool = "", content = "", error = "host_response_too_large" } },
                        token).ConfigureAwait(false);
                    return;
                case "subscribe":
                {
                    var subscribeId = RequiredString(root, "subscribeId");
                    var api = RequiredString(root, "api");
                    var subscription = _subscriptions.FirstOrDefault(item => item.Name == api);
                    var topic = _pushTopics.FirstOrDefault(item => item.Name == api);
                    // Refused when neither an available subscription nor a declared topic matches
                    // the name, or when there is no capacity.
                    if (((subscription is null || !subscription.IsAvailable()) && (topic is null || !IsTopicDeclared(topic))) || !hasCapacity)
                    {
                        CheckIdentity(token);
                        await SendAsync(connection, new { type = "subscribe_result", subscribeId, ok = false, error = hasCapacity ? "host_api_not_supported" : "host_request_busy" }, token).ConfigureAwait(false);
                        return;
                    }
                    // When a push topic has this name, the topic path is taken even if a
                    // subscription with the same name exists.
                    if (topic is not null)
                    {
                        await SubscribePushTopicAsync(connection, topic, subscribeId, token).ConfigureAwait(false);
                        return;
                    }
                    await subscription!.HandleAsync(connection, subscribeId, root, token).ConfigureAwait(false);
                    return;
                }
                case "unsubscribe":
                    // The id may belong to any of the three subscription kinds, so each one is
                    // asked to stop it.
                    StopRealtime(RequiredString(root, "subscribeId"), null);
                    StopPushTopic(RequiredString(root, "subscribeId"));
                    StopDrawLine(RequiredString(root, "subscribeId"), null);
                    return;
                case "notify":
                    QueueNotification(root);
                    return;
                case "cancel":
                    if (_inFlight.TryGetValue(RequiredString(root, "targetRequestId"), out var inFlight))
                    {
                        // The source may have been disposed because the request just finished and
                        // left its using scope, so ObjectDisposedException is ignored.
                        try { inFlight.Cancel(); }
                        catch (ObjectDisposedException) { }
                    }
                    return;
                default:
                    throw new InvalidDataException("Unsupported Dsh host message type.");
            }
        }
        finally
        {
            if (announcesCapabilities) _capabilitiesGate.Release();
        }
    }

    private static string UnavailableError(IDshHostRequestApi? handler) =>
        handler is RequestHandler request ? request.UnavailableError : "host_api_not_supported";

    /// <summary>
    /// Returns a string property of length 1 up to RealtimeQueueCapacity characters. Anything else
    /// throws InvalidDataException, which ends the read loop when it happens inline.
    /// </summary>
    private static string RequiredString(JsonElement value, string name)
    {
        if (value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            && property.GetString() is { Length: > 0 and <= RealtimeQueueCapacity } text)
            return text;
        throw new InvalidDataException("Invalid Dsh host envelope.");
    }

    /// <summary>
    /// Accepts the cookie only if its userid value equals expectedUserId and user_status is "0".
    /// For example, "a=1; userid=ab_1; user_status=0" matches "ab_1".
    /// </summary>
    internal static bool IsCookieForUser(string? cookie, string? expectedUserId)
    {
        if (string.IsNullOrWhiteSpace(cookie) || string.IsNullOrWhiteSpace(expectedUserId) || expectedUserId == "0") return false;
        foreach (var ch in expectedUserId)
        {
            // The expected id may contain only ASCII letters, digits, '-' and '_'.
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '_')) return false;
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in cookie.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf('=');
            // Entries with no '=' or an empty name are skipped.
            if (separator <= 0) continue;
            var key = part.Substring(0, separator).Trim();
            // A repeated userid or user_status entry rejects the whole cookie, so "userid=x;
            // userid=y" is never accepted.
            if (key is "userid" or "user_status" && !values.TryAdd(key, part.Substring(separator + 1).Trim())) return false;
        }
        return values.TryGetValue("userid", out var userId) && userId == expectedUserId
            && values.TryGetValue("user_status", out var status) && status == "0";
    }

    /// <summary>
    /// The fallback reply is built only after a DshFrameTooLargeException. A failure while sending
    /// the fallback propagates.
    /// </summary>
    private static async ValueTask SendReplyAsync(DshFramedConnection connection, object reply, Func<object> tooLarge, CancellationToken token)
    {
        try
        {
            await SendAsync(connection, reply, token).ConfigureAwait(false);
        }
        catch (DshFrameTooLargeException)
        {
            await SendAsync(connection, tooLarge(), token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Serializing as object writes the runtime type's properties, which covers the anonymous
    /// message objects used above.
    /// </summary>
    private static ValueTask SendAsync(DshFramedConnection connection, object message, CancellationToken token) =>
        connection.WriteAsync(JsonSerializer.SerializeToElement<object>(message), token);
}
