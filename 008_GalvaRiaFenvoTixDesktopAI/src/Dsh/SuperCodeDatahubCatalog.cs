/*
 * Extends an inner command catalog with one read-only DataHub descriptor, and runs three tool
 * names through a host invoker while passing all others to an inner invoker unchanged. Catalog
 * validation applies the generic schema first and then tries to build the route URL. The invoker
 * must be activated for the currently observed account before intercepted calls succeed, and
 * Revoke or Dispose withdraws that activation. Each intercepted call captures the account and its
 * lifetime token under a lock and links them with the caller token and a 45-second timer. It
 * rechecks the account around every cookie fetch and before publishing, and caps input and output
 * sizes.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Ai.Runtime;
using GalvaRia.Http;
using GalvaRia.Interface.AI;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Adds the one read-only DataHub MCP tool to an inner catalog.</summary>
internal sealed class SuperCodeDatahubCatalog(IAICommandCatalog inner) : IAICommandCatalog
{
    /// <summary>
    /// Receives every lookup except the bundled name; List puts the bundled descriptor after all
    /// inner entries.
    /// </summary>
    private IAICommandCatalog _inner = inner;

    /// <summary>Read-only core market-data descriptor; non-whitelisted routes are unavailable by construction.</summary>
    public static AICommandDescriptor Descriptor => new()
    {
        Name = "datahub_http_get",
        Title = "DataHub 核心市场数据",
        Category = "market",
        Description = "只读查询核心非敏感 DataHub 市场数据；固定path与逐路由query，不接受URL、Host、Cookie或请求头。失败不返回上游正文。",
        RiskLevel = "ReadOnly",
        IsReadOnly = true,
        IsMutating = false,
        ExternalExposureMode = "RemoteReadOnly",
        RequiredScopes = ["market:read"],
        RecommendedClientProfiles = ["readonly", "market"],
        ComponentTags = ["market-data"],
        InputSchema = DatahubReadRoutes.InputSchema,
        OutputSchema = "{\"type\":\"object\",\"properties\":{}}",
    };

    /// <summary>Lists the inner catalog with one additional bundled read-only descriptor.</summary>
    /// <returns>Catalog.</returns>
    public IReadOnlyList<AICommandDescriptor> List() => _inner.List().Append(Descriptor).ToArray();
    /// <summary>Resolves only the bundled descriptor before delegating every other identity unchanged.</summary>
    /// <param name="name">Requested identity.</param>
    /// <returns>Matching descriptor.</returns>
    public AICommandDescriptor? Find(string name) => name == "datahub_http_get" ? Descriptor : _inner.Find(name);

    /// <summary>Validates arguments against the generic schema, then against the DataHub read routes.</summary>
    /// <param name="source">Endpoint source.</param>
    /// <param name="arguments">Client arguments.</param>
    /// <returns>Error message, or null when valid.</returns>
    public static string? Validate(string source, JsonElement arguments)
    {
        // A schema error is returned unchanged, so route checks only see arguments that already
        // pass the generic schema.
        var generic = SuperCodeMcpSchema.Validate(source, arguments);
        if (generic != null) return generic;
        try
        {
            // Called only to see whether it throws; the built URL is discarded.
            DatahubReadRoutes.BuildUrl(arguments);
            return null;
        }
        catch (ArgumentException)
        {
            // Only ArgumentException becomes this message; any other exception from BuildUrl
            // reaches the caller.
            return "arguments：DataHub path或逐路由query无效。";
        }
    }
}

/// <summary>Host invoker for the DataHub and evidence tools, returning only bounded envelopes.</summary>
internal sealed class SuperCodeDatahubInvoker(IToolInvoker inner, DatahubTransport transport, Func<string?> currentAccount, Func<CancellationToken, Task<string>> getCookie, Func<AIExecutionContext, ResearchValidationContext?>? trustedResearchContext = null) : IToolInvoker, IDisposable
{
    private IToolInvoker _inner = inner;
    private DatahubTransport _transport = transport;
    /// <summary>
    /// Reports the account observed right now; InvokeAsync compares it with _activeAccount, and a
    /// mismatch cancels work in progress.
    /// </summary>
    private Func<string?> _currentAccount = currentAccount;
    private Func<CancellationToken, Task<string>> _getCookie = getCookie;
    private Func<AIExecutionContext, ResearchValidationContext?>? _trustedResearchContext = trustedResearchContext;
    /// <summary>
    /// Guards _disposed, _activeAccount and the replacement of _accountLifetime, so a call reads
    /// them as one consistent set.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Token source for the current activation; Revoke and Dispose cancel it and Activate replaces
    /// it.
    /// </summary>
    private CancellationTokenSource _accountLifetime = new();
    private bool _disposed;
    /// <summary>
    /// Null means not activated; the current account must equal this both when a call starts and
    /// before it publishes.
    /// </summary>
    private string? _activeAccount;

    /// <summary>Binds this host invoker to a successful native account observation.</summary>
    public void Activate()
    {
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var account = _currentAccount();
        // A null or blank account throws and leaves any earlier activation in place.
        if (string.IsNullOrWhiteSpace(account)) throw new InvalidOperationException("原生登录态尚未建立。");
        // Cancelling the old source ends work linked to the previous activation, even when the
        // same account is activated again.
        _accountLifetime.Cancel();
        _accountLifetime.Dispose();
        _accountLifetime = new CancellationTokenSource();
        _activeAccount = account;
    }

    /// <summary>Revokes host activation and cancels lifetime-linked evidence work before publication.</summary>
    public void Revoke()
    {
        using var scope = _gate.EnterScope();
        // Does nothing after Dispose, because the source is already disposed, or when no account
        // is active.
        if (_disposed || _activeAccount is null)
        {
            return;
        }
        _activeAccount = null;
        // The source is cancelled but kept; a later Activate disposes and replaces it.
        _accountLifetime.Cancel();
    }

    /// <summary>Invokes host DataHub transport or delegates all non-evidence identities unchanged.</summary>
    /// <param name="toolName">Requested identity.</param>
    /// <param name="argumentsJson">Client arguments.</param>
    /// <param name="context">Trusted execution context.</param>
    /// <param name="cancellationToken">Caller lifetime.</param>
    /// <returns>Terminal envelope, gated by account revocation and size.</returns>
    public async Task<AICommandResult> InvokeAsync(string toolName, string argumentsJson, AIExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Other names skip the account checks, cancellation linking and size limits entirely.
        if (toolName != "datahub_http_get" && toolName != "futures_collect_market_evidence" && toolName != "galvaria_research_validate") return await _inner.InvokeAsync(toolName, argumentsJson, context, cancellationToken).ConfigureAwait(false);
        string account;
        CancellationToken accountToken;
        // Taking the account check and the token under one lock ties the token to the activation
        // that was just checked.
        using (var scope = _gate.EnterScope())
        {
            if (_disposed)
            {
                return Failure("cancelled", "DataHub 宿主已关闭。");
            }
            account = _currentAccount() ?? "";
            // A null account becomes an empty string and fails here, as does any account other
            // than the activated one.
            if (string.IsNullOrWhiteSpace(account) || account != _activeAccount)
            {
                return Failure("authentication", "DataHub 端点登录态未启用或已撤销。");
            }
            accountToken = _accountLifetime.Token;
        }
        // The attempt cancels on caller cancellation, end of the account lifetime, or after 45
        // seconds; all later work observes attempt.Token.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, accountToken);
        attempt.CancelAfter(TimeSpan.FromSeconds(45));

        try
        {
            // The limit counts UTF-8 bytes, so 30000 CJK characters (90000 bytes) are rejected
            // even though they are under 65536 characters.
            if (Encoding.UTF8.GetByteCount(argumentsJson ?? "{}") > 65536)
            {
                return Failure("invalid_request", "证据入参超出大小上限。");
            }
            using var args = JsonHelper.ParseDocument(argumentsJson ?? "{}");
            object output;
            if (toolName == "futures_collect_market_evidence")
            {
                // A changed account cancels the whole attempt, not just this source call, before
                // the token check throws.
                void EnsureAccount(CancellationToken token)
                {
                    if (_currentAccount() != account) attempt.Cancel();
                    token.ThrowIfCancellationRequested();
                }
                // Callback the collector uses for each named source: DataHub reads use the host
                // transport and other names go through the inner invoker with the same context.
                async Task<FuturesSourceReceipt> Source(string name, JsonElement input, CancellationToken token)
                {
                    EnsureAccount(token);
                    if (name == "datahub_http_get")
                    {
                        // Checks the account before and after the cookie fetch, so a cookie
                        // fetched across an account switch is never returned.
                        Func<CancellationToken, Task<string>> root = async work =>
                        {
                            if (_currentAccount() != account)
                            {
                                attempt.Cancel();
                                work.ThrowIfCancellationRequested();
                            }
                            var cookie = await _getCookie(work).WaitAsync(work).ConfigureAwait(false);
                            if (_currentAccount() != account)
                            {
                                attempt.Cancel();
                                work.ThrowIfCancellationRequested();
                            }
                            return cookie;
                        };
                        // The main-list path takes a fixed GetAsync call; every other path goes
                        // through the read-only route builder.
                        var raw = input.GetProperty("path").GetString() == "/api/futures/contracts/main-list"
                            ? await _transport.GetAsync("https://datahub.market-data.example/api/futures/contracts/main-list", root, token, 30000, true).ConfigureAwait(false)
                            : await _transport.GetReadOnlyAsync(input, root, token).ConfigureAwait(false);
                        EnsureAccount(token);
                        var envelope = JsonSerializer.SerializeToElement(raw);
                        // A null errorCode in the transport result counts as success.
                        int error = envelope.GetProperty("errorCode").ValueKind == JsonValueKind.Null ? 0 : 1;
                        return new(error == 0, envelope.GetProperty("data").Clone(), null, envelope.GetProperty("errorCode").GetString());
                    }
                    var result = await _inner.InvokeAsync(name, input.GetRawText(), context, token).WaitAsync(token).ConfigureAwait(false);
                    EnsureAccount(token);
                    // An inner "cancelled" result cancels the whole attempt, so the next line ends
                    // the collection instead of recording a failed receipt.
                    if (result.ErrorCode == "cancelled") attempt.Cancel();
                    token.ThrowIfCancellationRequested();
                    // EffectiveAtMs is taken from context metadata when it is present.
                    return new(result.Success, JsonSerializer.SerializeToElement(result.Data), result.ContextMetadata?.EffectiveAtMs, result.ErrorCode);
                }
                output = await FuturesMarketEvidenceCollector.CollectAsync(args.RootElement, Source, attempt.Token).ConfigureAwait(false);
            }
            else if (toolName == "galvaria_research_validate")
            {
                // The run id and receipts come from the host callback, never from the arguments;
                // without one, validation gets a null run id and an empty receipt list.
                var trusted = _trustedResearchContext?.Invoke(context);
                output = ResearchValidationRules.Validate(args.RootElement, trusted?.RunId, trusted?.Receipts ?? [], attempt.Token);
            }
            else
                output = await _transport.GetReadOnlyAsync(args.RootElement, async work =>
                {
                    // Same account check as the evidence cookie provider, applied before and after
                    // the cookie fetch.
                    if (_currentAccount() != account)
                    {
                        attempt.Cancel();
                        work.ThrowIfCancellationRequested();
                    }
                    var cookie = await _getCookie(work).WaitAsync(work).ConfigureAwait(false);
                    if (_currentAccount() != account)
                    {
                        attempt.Cancel();
                        work.ThrowIfCancellationRequested();
                    }
                    return cookie;
                }, attempt.Token).ConfigureAwait(false);
            // Under the lock, a Revoke or Activate cannot slip in between this check and the
            // return; late cancellation or any account change discards the result.
            using var scope = _gate.EnterScope();
            if (attempt.IsCancellationRequested || _currentAccount() != account || _activeAccount != account)
            {
                return Failure("cancelled", "DataHub 请求所属登录态已撤销。");
            }
            var serialized = JsonSerializer.SerializeToUtf8Bytes(output);
            // Limits are 1048576 bytes for DataHub output and 262144 bytes for evidence and
            // validation, so a 300000-byte evidence result fails where a DataHub result of the
            // same size passes.
            if (serialized.Length > (toolName == "datahub_http_get" ? 1048576 : 262144)) return Failure("response_too_large", "证据响应超出大小上限。");
            var envelope = JsonSerializer.SerializeToElement(output);
            // Validation always reports success; evidence success and its error code come from its
            // own success and error fields.
            if (toolName != "datahub_http_get") return new() { Success = toolName == "galvaria_research_validate" || envelope.GetProperty("success").GetBoolean(), ErrorCode = toolName == "futures_collect_market_evidence" ? envelope.GetProperty("error").GetString() : null, Data = output };
            // DataHub success means a null errorCode, and the message comes from the error field.
            var error = envelope.GetProperty("errorCode").GetString();
            return new() { Success = error is null, ErrorCode = error, Message = envelope.GetProperty("error").GetString(), Data = output };
        }
        catch (OperationCanceledException)
        {
            // A caller cancellation, changed account or ended lifetime reports cancelled;
            // otherwise only the 45-second timer is left, so the result is timeout.
            return Failure(
                cancellationToken.IsCancellationRequested || _currentAccount() != account || accountToken.IsCancellationRequested ? "cancelled" : "timeout",
                "证据请求已取消或超时。");
        }
        catch (ArgumentException)
        {
            // Raised when the transport, collector or rules reject the arguments or the route.
            return Failure("invalid_request", "证据工具入参无效。");
        }
        catch (JsonException)
        {
            // The argument text could not be parsed as JSON.
            return Failure("invalid_request", "DataHub 入参不是有效JSON。");
        }
        catch (Exception) when (toolName != "datahub_http_get")
        {
            // For evidence and validation tools, any other exception becomes a generic failure;
            // for datahub_http_get it reaches the caller.
            return Failure("evidence_unavailable", "可信证据来源无法读取。");
        }
    }
    /// <summary>Creates a non-success envelope with a fixed error code.</summary>
    /// <param name="code">Fixed error code.</param>
    /// <param name="message">Safe message.</param>
    /// <returns>Failure result.</returns>
    private static AICommandResult Failure(string code, string message) => new()
    {
        Success = false,
        ErrorCode = code,
        Message = message,
        Data = new
        {
            statusCode = (int?)null,
            upstreamStatusCode = (int?)null,
            contentType = (string?)null,
            data = (object?)null,
            errorCode = code,
            error = message,
            durationMs = 0L,
            receivedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }
    };
    /// <summary>Revokes on lifetime disposal and prevents new host account activation.</summary>
    public void Dispose()
    {
        using var scope = _gate.EnterScope();
        if (_disposed)
        {
            return;
        }
        // Afterwards Activate throws ObjectDisposedException, Revoke returns at once, and
        // intercepted calls return cancelled.
        _disposed = true;
        // Cancelled before disposal so attempts still linked to it end.
        _accountLifetime.Cancel();
        _accountLifetime.Dispose();
    }
}

/// <summary>Host-trusted research context for evidence validation.</summary>
/// <param name="RunId">Host-associated active run.</param>
/// <param name="Receipts">Host-held evidence receipts.</param>
internal sealed record ResearchValidationContext(string RunId, IReadOnlyList<ResearchEvidenceReceipt> Receipts);
