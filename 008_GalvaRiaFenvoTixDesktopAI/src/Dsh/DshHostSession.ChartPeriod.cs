/*
 * Exposes chart operations (periods, info, drawings, indicators, price adjustment) as named host
 * requests, each checking its JSON parameters closely before calling the session's chart period
 * source under a short deadline. InitializeChartPeriod adds the handlers to the shared _requests
 * table, and each handler reads _sources.ChartPeriod into a local once. The indicator and adjust
 * handlers hand their work to RunHostOperationAsync with a 10-second limit. The drawing and info
 * handlers build their own linked deadline, call CheckIdentity before the call, after it and in
 * every catch block, and turn a deadline expiry into a result code instead of an exception.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    private string _sessionKey;
    private Func<bool> _isActive;
    private Func<CancellationToken, Task<string>> _resolveIdentity;
    private IDshRealtimeFeed _realtimeFeed;
    private Func<IWorkspaceReferenceNavigationPort> _resolveNavigationPort;
    private static int _realtimeOwnerSequence;
    private IDshRealtimeScope? _realtimeScope;
    internal const int MaxRealtimeSubscriptions = 64;
    internal const int MaxRealtimeSecurities = 100;
    internal const int MaxRealtimeFields = 32;
    internal const int MaxConcurrentRequests = 16;
    private readonly TaskCompletionSource _requestFailure;
    private readonly DshHostHttpProxy _httpProxy;
    private readonly IDshHostRequestApi[] _additionalRequests;
    /// <summary>
    /// Table of named request handlers for this session; InitializeChartPeriod replaces it with a
    /// longer copy instead of changing it in place.
    /// </summary>
    private IDshHostRequestApi[] _requests;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _inFlight;
    private SubscriptionHandler[] _subscriptions;
    private readonly SemaphoreSlim _capabilitiesGate;
    private CapabilitySnapshot? _lastCapabilitiesSnapshot;
    private readonly Channel<bool> _capabilityChanges;
    private int _watchlistDirty;
    private Task _pendingRequests;
    internal const int MaxCustomPageName = 16;
    private readonly Lock _drawGate;
    private readonly Dictionary<string, DrawLease> _drawLeases;
    private readonly List<Task> _drawPumps;
    private bool _drawClosed;
    internal const int MaxInformationKeywords = 3;
    internal const int MaxNoteContent = 2000;
    internal const int MaxNoteTitle = 4;
    private readonly SemaphoreSlim _actionSerial;
    internal const int MaxPineSource = 20000;
    internal const int MaxPineName = 32;
    private readonly List<PushTopic> _pushTopics;
    private readonly List<NotifyHandler> _notifyHandlers;
    private readonly object _pushGate;
    private readonly Dictionary<string, PushLease> _pushLeases;
    private readonly Dictionary<string, PushLease> _activePushTopics;
    private readonly List<Task> _pushPumps;
    /// <summary>
    /// Besides its push role, this value of 128 is also the upper length bound for drawing ids
    /// accepted by RemoveChartDrawingAsync, so changing it changes that limit too.
    /// </summary>
    internal const int MaxPushSubscriptions = 128;
    internal const int NotifyQueueCapacity = 64;
    private readonly Channel<JsonElement> _notifications;
    private bool _notifyOverflowed;
    private bool _pushClosed;
    private bool _registrationClosed;
    private const string TableActionApi = "Dsh.Host.QuoteTableAction";
    private const string HeaderReadApi = "Dsh.Host.ReadQuoteHeader";
    private const string HeaderWriteApi = "Dsh.Host.UpdateQuoteHeader";
    private readonly object _realtimeGate;
    private readonly Dictionary<string, RealtimeLease> _realtime;
    private readonly List<Task> _realtimePumps;
    private bool _realtimeClosed;
    private int _realtimeTeardownStarted;
    private const int RealtimeQueueCapacity = 256;
    private const string RealtimeOfflineError = "host_realtime_offline";
    internal const string RuntimeSnapshotTopic = "RuntimeSnapshot";
    private const int RuntimeSnapshotMaxRereads = 4;
    private const string RevisionKey = "_revision";
    private readonly object _runtimeSnapshotGate;
    private Action? _runtimeSnapshotSignal;
    private const int MaxSearchResults = 100;
    private const int MinimumSearchCandidates = 20;
    private readonly Func<IToolInvoker> _resolveCapabilities;
    private readonly TimeSpan _searchTimeout;
    /// <summary>
    /// Holds the optional sources; every handler in this file checks _sources.ChartPeriod for null
    /// and answers host_api_not_supported when it is absent.
    /// </summary>
    private readonly DshHostSources _sources;
    internal const int MaxUiText = 2000;
    internal const string RequestWatchlistApi = "RequestWatchlistAsync";
    internal const int DefaultWatchlistPageSize = 100;
    private Action? _watchlistReadChanged;
    private IDisposable? _watchlistReadSubscription;
    private IDisposable? _watchlistContentSubscription;
    private Action? _watchlistContentChanged;
    internal const string AddToWatchlistApi = "AddToWatchlistAsync";
    internal const string RemoveFromWatchlistApi = "RemoveFromWatchlistAsync";
    internal const int MaxWatchlistSecurities = 100;
    internal const int WatchlistSearchParallelism = 4;
    private readonly SemaphoreSlim _watchlistSerial;
    private Action? _watchlistChanged;
    private IDisposable[]? _watchlistSubscriptions;

    /// <summary>
    /// Adds eleven chart request handlers to _requests. Each availability lambda reads
    /// _sources.ChartPeriod when it is called, not when it is registered, so whether a handler
    /// counts as supported follows the source's current value.
    /// </summary>
    private void InitializeChartPeriod()
    {
        // The spread copies whatever earlier initializers placed in _requests and appends these
        // entries after them, so those earlier entries stay in place and in order.
        _requests =
        [
            .. _requests,
            new RequestHandler(
                "Dsh.Host.ChartPeriods",
                () => _sources.ChartPeriod is not null,
                ChartPeriodsAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.SwitchChartPeriod",
                () => _sources.ChartPeriod is not null,
                SwitchChartPeriodAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.ChartInfo",
                () => _sources.ChartPeriod is not null,
                ChartInfoAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.ChartDrawings",
                () => _sources.ChartPeriod is not null,
                ChartDrawingsAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.RemoveChartDrawing",
                () => _sources.ChartPeriod is not null,
                RemoveChartDrawingAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.AddChartDrawing",
                () => _sources.ChartPeriod is not null,
                AddChartDrawingAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.WaitChartDrawing",
                () => _sources.ChartPeriod is not null,
                WaitChartDrawingAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.SetAdjustPrice",
                () => _sources.ChartPeriod is not null,
                SetAdjustPriceAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.ChartIndicators",
                () => _sources.ChartPeriod is not null,
                ChartIndicatorsAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.AddChartIndicator",
                () => _sources.ChartPeriod is not null,
                AddChartIndicatorAsync,
                "host_api_not_supported"),
            new RequestHandler(
                "Dsh.Host.RemoveChartIndicator",
                () => _sources.ChartPeriod is not null,
                RemoveChartIndicatorAsync,
                "host_api_not_supported")
        ];
    }

    /// <summary>
    /// Lists the chart's active indicators and the indicator catalog. It accepts only parameters
    /// that pass IsObjectOf with no required and no optional fields, and a bad request returns a
    /// completed task without starting any host operation.
    /// </summary>
    private Task<object?> ChartIndicatorsAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        // Copied into a local so that the null check and the later lambda both use the same source
        // instance, even if _sources.ChartPeriod changes while the operation runs.
        IDshChartPeriodSource? source = _sources.ChartPeriod;
        if (source is null)
        {
            return Task.FromResult<object?>(DshHostApi.Fail("host_api_not_supported"));
        }

        if (!IsObjectOf(parameters, [], []))
        {
            return Task.FromResult<object?>(OperationFailure(
                "Dsh.Host.ChartIndicators",
                "host_chart_invalid_request"));
        }

        // RunHostOperationAsync applies the 10-second limit and maps a timeout or failure to the
        // two codes given here; the lambda gets the deadline token to pass on to the source.
        return RunHostOperationAsync(
            "Dsh.Host.ChartIndicators",
            TimeSpan.FromSeconds(10),
            "host_chart_timeout",
            "host_chart_failed",
            async deadline =>
            {
                // IsIdentityCurrent is passed as a callback so the source can check, while it
                // works, whether the session identity still holds.
                DshChartPeriodResult result = await source.ListIndicatorsAsync(
                    IsIdentityCurrent,
                    deadline).ConfigureAwait(false);
                // Null ActiveIndicators or IndicatorCatalog become empty lists, so a successful
                // reply always has arrays. Each catalog entry is reduced to id, alias and kind.
                return result.Error is null
                    ? DshHostApi.Ok(new
                    {
                        instrument = result.Current,
                        market = result.Market,
                        security = result.Security,
                        activeIndicators = result.ActiveIndicators ?? [],
                        catalog = (result.IndicatorCatalog ?? [])
                            .Select(item => new
                            {
                                id = item.Id,
                                alias = item.Alias,
                                kind = item.Kind
                            })
                            .ToList()
                    })
                    : OperationFailure("Dsh.Host.ChartIndicators", result.Error);
            },
            token);
    }

    /// <summary>
    /// Adds an indicator; the request must contain a single field named "indicator".
    /// </summary>
    private Task<object?> AddChartIndicatorAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        return ChangeChartIndicatorAsync(
            "Dsh.Host.AddChartIndicator",
            "indicator",
            add: true,
            parameters,
            token);
    }

    /// <summary>
    /// Removes an indicator; the request must name it in a single field called "id" rather than
    /// "indicator".
    /// </summary>
    private Task<object?> RemoveChartIndicatorAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        return ChangeChartIndicatorAsync(
            "Dsh.Host.RemoveChartIndicator",
            "id",
            add: false,
            parameters,
            token);
    }

    /// <summary>
    /// Shared path for adding and removing indicators. The field name taken from the caller is both
    /// the required key and the key read as the identifier, and add is passed straight to
    /// SetIndicatorAsync.
    /// </summary>
    private Task<object?> ChangeChartIndicatorAsync(
        string api,
        string field,
        bool add,
        JsonElement parameters,
        CancellationToken token)
    {
        IDshChartPeriodSource? source = _sources.ChartPeriod;
        if (source is null)
        {
            return Task.FromResult<object?>(DshHostApi.Fail("host_api_not_supported"));
        }

        // An identifier with surrounding whitespace is rejected rather than trimmed: for example "
        // MA" fails because it differs from "MA", its trimmed form. 64 is the length limit passed
        // to TryReadString.
        if (!IsObjectOf(parameters, [field], []) ||
            !DshHostApi.TryReadString(parameters, field, 64, out string identifier) ||
            identifier != identifier.Trim())
        {
            return Task.FromResult<object?>(OperationFailure(
                api,
                "host_chart_invalid_request"));
        }

        return RunHostOperationAsync(
            api,
            TimeSpan.FromSeconds(10),
            "host_chart_timeout",
            "host_chart_failed",
            async deadline =>
            {
                // One source call handles both directions; the add flag decides whether the
                // identifier is applied or withdrawn.
                DshChartPeriodResult result = await source.SetIndicatorAsync(
                    add,
                    identifier,
                    IsIdentityCurrent,
                    deadline).ConfigureAwait(false);
                // The reply carries the IndicatorId reported by the source rather than echoing the
                // request's identifier.
                return result.Error is null
                    ? DshHostApi.Ok(new
                    {
                        indicatorId = result.IndicatorId,
                        instrument = result.Current,
                        market = result.Market,
                        security = result.Security
                    })
                    : OperationFailure(api, result.Error);
            },
            token);
    }

    /// <summary>
    /// Sets price adjustment. This handler is async and awaits RunHostOperationAsync itself, unlike
    /// the indicator handlers that return its task directly; the validation and operation settings
    /// are the same.
    /// </summary>
    private async Task<object?> SetAdjustPriceAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        IDshChartPeriodSource? source = _sources.ChartPeriod;
        if (source is null)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }

        // Only the exact lowercase values none, forward and backward pass. "Forward" or "none "
        // are rejected because the pattern match is case-sensitive and nothing is trimmed.
        if (!IsObjectOf(parameters, ["adjustType"], []) ||
            !DshHostApi.TryReadString(parameters, "adjustType", 16, out string adjust) ||
            adjust is not ("none" or "forward" or "backward"))
        {
            return OperationFailure(
                "Dsh.Host.SetAdjustPrice",
                "host_chart_invalid_request");
        }

        return await RunHostOperationAsync(
            "Dsh.Host.SetAdjustPrice",
            TimeSpan.FromSeconds(10),
            "host_chart_timeout",
            "host_chart_failed",
            async deadline =>
            {
                DshChartPeriodResult result = await source.SetAdjustAsync(
                    adjust,
                    IsIdentityCurrent,
                    deadline).ConfigureAwait(false);
                // adjustType in the reply is the value the source reports back, not the requested
                // string.
                return result.Error is null
                    ? DshHostApi.Ok(new
                    {
                        adjustType = result.Adjust,
                        instrument = result.Current,
                        market = result.Market,
                        security = result.Security
                    })
                    : OperationFailure("Dsh.Host.SetAdjustPrice", result.Error);
            },
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds a drawing to a chart. Parameters must be an object with exactly four properties: market
    /// (1–32 chars), security (1–64), period (1–32) and drawing (an object whose raw JSON text is
    /// at most 8192 chars). A fifth property of any name makes the count check fail.
    /// </summary>
    private async Task<object?> AddChartDrawingAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        IDshChartPeriodSource? source = _sources.ChartPeriod;
        if (source is null)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }

        // The 8192 limit counts UTF-16 characters of the raw JSON text, including its whitespace,
        // not bytes.
        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != 4 ||
            !parameters.TryGetProperty("market", out JsonElement rawMarket) ||
            rawMarket.ValueKind != JsonValueKind.String ||
            rawMarket.GetString() is not { Length: > 0 and <= 32 } market ||
            !parameters.TryGetProperty("security", out JsonElement rawSecurity) ||
            rawSecurity.ValueKind != JsonValueKind.String ||
            rawSecurity.GetString() is not { Length: > 0 and <= 64 } security ||
            !parameters.TryGetProperty("period", out JsonElement rawPeriod) ||
            rawPeriod.ValueKind != JsonValueKind.String ||
            rawPeriod.GetString() is not { Length: > 0 and <= 32 } period ||
            !parameters.TryGetProperty("drawing", out JsonElement drawing) ||
            drawing.ValueKind != JsonValueKind.Object ||
            drawing.GetRawText().Length > 8192)
        {
            return DshHostApi.Fail("host_chart_invalid_request");
        }

        // The linked source cancels when either the caller's token or the 10-second timer fires,
        // and the using disposes the timer when the method exits.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // The identity is checked before the source is called, so no drawing is requested for
            // a session whose identity has already changed.
            CheckIdentity(token);
            Task<DshChartPeriodResult> operation = source.AddDrawingAsync(
                market,
                security,
                period,
                drawing.GetRawText(),
                IsIdentityCurrent,
                deadline.Token);
            // If WaitAsync gives up on the deadline first, nothing else awaits operation. This
            // continuation reads Exception whenever the task faults, so the fault is observed and
            // does not surface later as an unobserved task exception.
            _ = operation.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // WaitAsync stops waiting at the deadline even if the source ignores its token; the
            // operation itself may still be running when this method returns.
            DshChartPeriodResult result = await operation
                .WaitAsync(deadline.Token)
                .ConfigureAwait(false);
            CheckIdentity(token);
            // A result that arrives just as the deadline fires is thrown away here and goes to the
            // timeout branch instead of being returned as success.
            deadline.Token.ThrowIfCancellationRequested();
            // Success needs a non-empty AddedId, otherwise host_chart_failed is returned.
            // pendingTicket is the value WaitChartDrawingAsync later takes as its ticket.
            return result.Error is null
                ? string.IsNullOrEmpty(result.AddedId)
                    ? DshHostApi.Fail("host_chart_failed")
                    : DshHostApi.Ok(new
                    {
                        id = result.AddedId,
                        cloudId = result.CloudId,
                        cloudPeriod = result.CloudPeriod,
                        pendingTicket = result.PendingTicket
                    })
                : DshHostApi.Fail(result.Error);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only a cancellation caused by the deadline reaches here. If the caller's own token
            // was canceled the filter is false, and the general catch below handles that
            // OperationCanceledException.
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_timeout");
        }
        catch (Exception)
        {
            // Any other exception, including cancellation by the caller, becomes host_chart_failed
            // once CheckIdentity has run again.
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_failed");
        }
    }

    /// <summary>
    /// Waits up to 8 seconds for a drawing added earlier to be confirmed, identified by a ticket.
    /// The ticket must be exactly 32 characters and parse as a Guid in "N" form, i.e. 32 hex digits
    /// with no hyphens or braces.
    /// </summary>
    private async Task<object?> WaitChartDrawingAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        IDshChartPeriodSource? source = _sources.ChartPeriod;
        if (source is null)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }

        // The single-property check rejects any extra field; a hyphenated Guid fails twice, since
        // at 36 characters it fails the length test and it also fails the "N" parse.
        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != 1 ||
            !parameters.TryGetProperty("ticket", out JsonElement rawTicket) ||
            rawTicket.ValueKind != JsonValueKind.String ||
            rawTicket.GetString() is not { Length: 32 } ticket ||
            !Guid.TryParseExact(ticket, "N", out _))
        {
            return DshHostApi.Fail("host_chart_invalid_request");
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The deadline is 8 seconds here, shorter than the 10 seconds the other chart handlers
        // use.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            CheckIdentity(token);
            Task<DshChartPeriodResult> operation = source.WaitDrawingAsync(
                ticket,
                IsIdentityCurrent,
                deadline.Token);
            _ = operation.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            DshChartPeriodResult result = await operation
                .WaitAsync(deadline.Token)
                .ConfigureAwait(false);
            // Unlike the add, remove, list and info handlers, there is no deadline re-check after
            // the await, so a confirmation that lands at the deadline is still returned.
            CheckIdentity(token);
            return result.Error is null
                ? DshHostApi.Ok(new
                {
                    cloudId = result.CloudId,
                    cloudPeriod = result.CloudPeriod
                })
                : DshHostApi.Fail(result.Error);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Running out of time while waiting is reported as host_chart_confirmation_pending
            // rather than a timeout error, leaving the ticket's outcome open.
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_confirmation_pending");
        }
        catch (Exception)
        {
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_failed");
        }
    }

    /// <summary>
    /// Removes a drawing by id. The id must be 1 to MaxPushSubscriptions (128) characters, not only
    /// whitespace, and without leading or trailing whitespace; "  " and " a1" are both rejected.
    /// </summary>
    private async Task<object?> RemoveChartDrawingAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        IDshChartPeriodSource? source = _sources.ChartPeriod;
        if (source is null)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }

        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != 1 ||
            !parameters.TryGetProperty("id", out JsonElement rawId) ||
            rawId.ValueKind != JsonValueKind.String ||
            rawId.GetString() is not { Length: > 0 and <= MaxPushSubscriptions } id ||
            string.IsNullOrWhiteSpace(id) ||
            id != id.Trim())
        {
            return DshHostApi.Fail("host_chart_invalid_request");
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            CheckIdentity(token);
            Task<DshChartPeriodResult> operation = source.RemoveDrawingAsync(
                id,
                IsIdentityCurrent,
                deadline.Token);
            _ = operation.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // Same deadline, fault-observing and WaitAsync pattern as AddChartDrawingAsync, with a
            // 10-second limit.
            DshChartPeriodResult result = await operation
                .WaitAsync(deadline.Token)
                .ConfigureAwait(false);
            CheckIdentity(token);
            // A late result is turned into the timeout branch, so a removal that finishes right at
            // the deadline is reported as host_chart_timeout.
            deadline.Token.ThrowIfCancellationRequested();
            // On success the reply echoes the requested id and a fixed confirmation message;
            // nothing from the source's result is included apart from the missing error.
            return result.Error is null
                ? DshHostApi.Ok(new
                {
                    id,
                    message = "已删除画线"
                })
                : DshHostApi.Fail(result.Error);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_timeout");
        }
        catch (Exception)
        {
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_failed");
        }
    }

    /// <summary>
    /// Returns the current chart's drawings. It accepts only an empty JSON object and calls
    /// ExecuteAsync with null as its first argument, the same call ChartInfoAsync makes.
    /// </summary>
    private async Task<object?> ChartDrawingsAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        IDshChartPeriodSource? source = _sources.ChartPeriod;
        if (source is null)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }

        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Any())
        {
            return DshHostApi.Fail("host_chart_invalid_request");
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            CheckIdentity(token);
            Task<DshChartPeriodResult> operation = source.ExecuteAsync(
                null,
                IsIdentityCurrent,
                deadline.Token);
            _ = operation.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            DshChartPeriodResult result = await operation
                .WaitAsync(deadline.Token)
                .ConfigureAwait(false);
            CheckIdentity(token);
            deadline.Token.ThrowIfCancellationRequested();
            if (result.Error is not null)
            {
                return DshHostApi.Fail(result.Error);
            }

            // An error-free result is still treated as unavailable when Current is null or
            // Drawings is not a JSON array; the pattern also covers a Drawings value of any other
            // kind.
            if (result.Current is null ||
                result.Drawings is not { ValueKind: JsonValueKind.Array } drawings)
            {
                return DshHostApi.Fail("host_chart_unavailable");
            }

            // The drawings array is passed on as the JsonElement received from the source, without
            // being checked or reshaped.
            return DshHostApi.Ok(new
            {
                instrument = result.Current,
                market = result.Market,
                security = result.Security,
                drawings
            });
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_timeout");
        }
        catch (Exception)
        {
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_failed");
        }
    }

    /// <summary>
    /// Describes the current chart: instrument, time interval and price range. It uses the same
    /// empty-object check, deadline and call as ChartDrawingsAsync, but needs more fields in the
    /// result.
    /// </summary>
    private async Task<object?> ChartInfoAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        IDshChartPeriodSource? source = _sources.ChartPeriod;
        if (source is null)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }

        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Any())
        {
            return DshHostApi.Fail("host_chart_invalid_request");
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            CheckIdentity(token);
            Task<DshChartPeriodResult> operation = source.ExecuteAsync(
                null,
                IsIdentityCurrent,
                deadline.Token);
            _ = operation.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            DshChartPeriodResult result = await operation
                .WaitAsync(deadline.Token)
                .ConfigureAwait(false);
            CheckIdentity(token);
            deadline.Token.ThrowIfCancellationRequested();
            if (result.Error is not null)
            {
                return DshHostApi.Fail(result.Error);
            }

            // Current, Market, Security and Range must all be present; if any one is missing the
            // reply is host_chart_unavailable instead of a partial object.
            if (result.Current is null ||
                result.Market is null ||
                result.Security is null ||
                result.Range is not DshChartRange range)
            {
                return DshHostApi.Fail("host_chart_unavailable");
            }

            // id, value and security all carry result.Security, raw keeps result.Current, and name
            // falls back to Security when SecurityName is null or whitespace. For example,
            // SecurityName "  " with Security "600000" gives name "600000".
            return DshHostApi.Ok(new
            {
                instrument = new
                {
                    id = result.Security,
                    value = result.Security,
                    raw = result.Current,
                    name = string.IsNullOrWhiteSpace(result.SecurityName) ? result.Security : result.SecurityName,
                    security = result.Security,
                    market = result.Market,
                    marketId = result.MarketId
                },
                interval = new
                {
                    begin = range.BeginTime,
                    end = range.EndTime
                },
                range = new
                {
                    y_min = range.LowPrice,
                    y_max = range.HighPrice
                }
            });
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // As in the other handlers, only a deadline expiry becomes host_chart_timeout;
            // cancellation by the caller falls through to the general catch.
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_timeout");
        }
        catch (Exception)
        {
            CheckIdentity(token);
            return DshHostApi.Fail("host_chart_failed");
        }
    }

    /// <summary>
    /// Passes false to ChartPeriodAsync; SwitchChartPeriodAsync passes true, so both requests share
    /// one code path that the boolean tells apart.
    /// </summary>
    private Task<object?> ChartPeriodsAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        return ChartPeriodAsync(parameters, false, token);
    }

    /// <summary>
    /// Same shared path as ChartPeriodsAsync with the flag set to true; validation and execution
    /// live in ChartPeriodAsync.
    /// </summary>
    private Task<object?> SwitchChartPeriodAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        return ChartPeriodAsync(parameters, true, token);
    }
}
