/*
 * Hosts a loopback HTTP listener that checks each incoming request before handing it to a
 * LocalMcpEndpoint. StartCore builds one run from a cancellation source, a concurrency semaphore
 * and the configured bearer token, and the request callback captures all three; the stop methods
 * cancel and dispose that run under the same lock. Each request passes through
 * ProcessRequestAsync, which turns cancellations and failures into status codes, and then
 * HandleRequestAsync. HandleRequestAsync checks host and Origin, then the bearer token, then the
 * /mcp path, then a free slot, in that order. The listener and token are published with volatile
 * writes so the lock-free properties read consistent values.
 */
using System;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.AI;
using GalvaRia.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace GalvaRia.Business.AI.Mcp;

public sealed class LocalMcpAdapterServer : IDisposable
{
    private readonly LocalMcpEndpoint _endpoint;
    private readonly IAIAuditTrail _auditTrail;
    /// <summary>
    /// Non-null only while a run is active; it is written only inside _gate and read without the
    /// lock through Volatile.Read.
    /// </summary>
    private LoopbackHttpServer? _listener;
    private CancellationTokenSource? _listenerStop;
    private string? _accessToken;
    /// <summary>
    /// Serializes start and stop so a run's listener, stop source and token are set or cleared
    /// together.
    /// </summary>
    private readonly object _gate = new();

    public LocalMcpAdapterServer(IAICommandCatalog commandCatalog, IAIResourceService resourceService, IToolInvoker toolInvoker, IAIAuditTrail auditTrail)
    {
        _endpoint = new LocalMcpEndpoint(commandCatalog, resourceService, toolInvoker, auditTrail);
        _auditTrail = auditTrail;
    }

    public bool IsListening => Volatile.Read(ref _listener) is not null;

    public string? CurrentUrl
    {
        get
        {
            var listener = Volatile.Read(ref _listener);
            return listener is null ? null : $"http://127.0.0.1:{listener.Port}/mcp";
        }
    }

    public string? AccessToken => Volatile.Read(ref _accessToken);

    /// <summary>
    /// Throws for any option set that is disabled, has no token, or enables mutating tools or
    /// sensitive reads; for example, Enabled with a token but AllowSensitiveReads true throws
    /// ArgumentException before any listener exists.
    /// </summary>
    public void StartForEmbeddedHost(LocalMcpAdapterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!options.Enabled
            || string.IsNullOrWhiteSpace(options.ConfiguredToken)
            || options.AllowMutatingTools
            || options.AllowSensitiveReads)
        {
            throw new ArgumentException(
                "嵌入式 MCP adapter 必须使用宿主 Bearer token，并保持修改类与敏感读取关闭。",
                nameof(options));
        }

        StartCore(options);
    }

    public void Stop()
    {
        StopCore(null);
    }

    /// <summary>
    /// Lets a caller stop only the run it started: if a later start installed another token, the
    /// ordinal comparison fails and the newer run keeps listening.
    /// </summary>
    public void StopIfTokenMatches(string accessToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        StopCore(accessToken);
    }

    private void StopCore(string? expectedToken)
    {
        lock (_gate)
        {
            if (expectedToken is not null
                && !string.Equals(_accessToken, expectedToken, StringComparison.Ordinal))
                return;

            // The fields are cleared first so readers stop seeing the old URL and token at once,
            // while these locals keep the objects that still need teardown.
            var listener = _listener;
            var stop = _listenerStop;
            Volatile.Write(ref _listener, null);
            Volatile.Write(ref _accessToken, null);
            _listenerStop = null;
            try
            {
                stop?.Cancel();
                // Blocks on the async dispose while still holding the lock, so a following
                // StartCore cannot begin until this listener's dispose has finished.
                listener?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or OperationCanceledException or AggregateException)
            {
                LogHelper.Quote.LogWarn($"[LocalMcpAdapterServer] stop ignored: {ex.GetType().Name}");
            }
            finally
            {
                // In finally so the source is disposed even when cancel or dispose threw one of
                // the ignored exceptions.
                stop?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void StartCore(LocalMcpAdapterOptions options)
    {
        lock (_gate)
        {
            // Starting while already running does nothing; the new options, including exports and
            // token, are ignored.
            if (IsListening)
                return;
            _endpoint.ConfigureToolExports(options.ToolExports);

            // Zero or negative means no limit. For example, 0 gives int.MaxValue slots, while 4
            // makes a fifth concurrent request wait up to the acquire timeout.
            var slotLimit = options.MaxConcurrentRequests > 0 ? options.MaxConcurrentRequests : int.MaxValue;
            var requestSlots = new SemaphoreSlim(slotLimit, slotLimit);
            var listenerStop = new CancellationTokenSource();
            var listenerToken = listenerStop.Token;
            // Captured by the callback, so every request in this run is checked against this run's
            // token whatever later happens to the field.
            var accessToken = options.ConfiguredToken;
            LoopbackHttpServer listener;
            try
            {
                listener = LoopbackHttpServer.Start(
                options.Port,
                context => ProcessRequestAsync(context, options, requestSlots, accessToken, listenerToken));
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException)
            {
                // When the start fails, nothing is published: the new source and semaphore are
                // disposed and the failure is audited, not thrown, so callers must check
                // IsListening.
                listenerStop.Dispose();
                requestSlots.Dispose();
                _auditTrail.Write(new AIAuditEntry
                {
                    Timestamp = DateTime.Now,
                    EventName = "ai.mcp_adapter.start_failed",
                    Level = "Warn",
                    Message = "本地 MCP adapter 启动失败：" + ex.Message
                });
                return;
            }
            _listenerStop = listenerStop;
            Volatile.Write(ref _accessToken, accessToken);
            // The listener is written after the token, so IsListening never reports true ahead of
            // AccessToken.
            Volatile.Write(ref _listener, listener);
            _auditTrail.Write(new AIAuditEntry
            {
                Timestamp = DateTime.Now,
                EventName = "ai.mcp_adapter.started",
                Level = "Info",
                Message = $"本地 MCP adapter 已启动：{CurrentUrl}，mutating={options.AllowMutatingTools}，sensitiveReads={options.AllowSensitiveReads}"
            });
        }
    }

    private async Task ProcessRequestAsync(
        HttpContext context,
        LocalMcpAdapterOptions options,
        SemaphoreSlim requestSlots,
        string accessToken,
        CancellationToken listenerStop)
    {
        // Links server stop and client disconnect, so either one cancels the slot wait and the
        // endpoint work.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(listenerStop, context.RequestAborted);
        try
        {
            await HandleRequestAsync(context, options, requestSlots, accessToken, request.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (listenerStop.IsCancellationRequested)
        {
            CloseWithStatus(context, StatusCodes.Status401Unauthorized);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // The client is gone, so the connection is dropped without writing a status.
            context.Abort();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; the client then gets 500, or an abort if the
            // response had already started.
            LogHelper.Quote.LogError($"[LocalMcpAdapterServer] request failed: {ex.GetType().Name}");
            CloseWithStatus(context, StatusCodes.Status500InternalServerError);
        }
    }

    private async Task HandleRequestAsync(HttpContext context, LocalMcpAdapterOptions options, SemaphoreSlim requestSlots, string accessToken, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (context.Request.Host.Host != "127.0.0.1"
            || !HasAllowedLoopbackOrigin(context.Request))
        {
            CloseWithStatus(context, StatusCodes.Status403Forbidden);
            return;
        }

        if (!IsAuthorized(context.Request, accessToken))
        {
            // The challenge header tells clients to retry with a bearer token.
            context.Response.Headers["WWW-Authenticate"] = "Bearer";
            CloseWithStatus(context, StatusCodes.Status401Unauthorized);
            return;
        }

        // The match ignores case and trailing slashes: /MCP/ is accepted and /mcp/x gets 404.
        // Because this runs after the auth check, unauthenticated callers get 401 for any path.
        if (!string.Equals(context.Request.Path.Value?.TrimEnd('/') ?? string.Empty, "/mcp", StringComparison.OrdinalIgnoreCase))
        {
            CloseWithStatus(context, StatusCodes.Status404NotFound);
            return;
        }

        // A timeout gives 429 with Retry-After 1. Cancellation throws before a slot is taken, so
        // the finally Release runs only for acquired slots.
        if (!await requestSlots.WaitAsync(options.RequestSlotAcquireTimeout, cancellationToken).ConfigureAwait(false))
        {
            CloseWithStatus(context, StatusCodes.Status429TooManyRequests, retryAfterSeconds: 1);
            return;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _endpoint.HandleAsync(context, options, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            requestSlots.Release();
        }
    }

    private static bool IsAuthorized(HttpRequest request, string accessToken)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return false;
        // Whitespace around the token is trimmed. FixedTimeEquals returns false when the lengths
        // differ and otherwise compares every byte without exiting early.
        var supplied = System.Text.Encoding.UTF8.GetBytes(authorization["Bearer ".Length..].Trim());
        var expected = System.Text.Encoding.UTF8.GetBytes(accessToken);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(supplied, expected);
    }

    private static bool HasAllowedLoopbackOrigin(HttpRequest request)
    {
        var origin = request.Headers.Origin.ToString();
        // A request with no Origin passes. An Origin that is present must be absolute http or
        // https, with host localhost or a loopback IP such as 127.0.0.5.
        if (string.IsNullOrWhiteSpace(origin))
            return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }
        return string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
    }

    private static void CloseWithStatus(HttpContext context, int statusCode, int? retryAfterSeconds = null)
    {
        if (context.Response.HasStarted)
        {
            // The HTTP protocol cannot replace an already-committed status line;
            // terminate that response instead of starting a corrupt one.
            context.Abort();
            return;
        }

        context.Response.StatusCode = statusCode;
        if (retryAfterSeconds.HasValue)
            context.Response.Headers.RetryAfter = retryAfterSeconds.Value.ToString();
        // Zero content length sends the status with an empty body.
        context.Response.ContentLength = 0;
    }
}
