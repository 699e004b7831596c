/*
 * Wraps another tool invoker to run a stateful equity research workflow. A collect call gathers
 * baseline, Datahub and technical evidence into an in-memory snapshot of flattened leaf fields.
 * Later calls read that snapshot in pages, ask up to two rounds of follow-up questions that can
 * fetch more data, and freeze it under a SHA-256 hash, while a separate validation tool checks
 * claims against stored field locators. Activate must run first: it binds the current account and
 * issues the connection id that each research call's session id must match, and Revoke, Dispose or
 * an account change clears all evidence and cancels in-flight work. A lock guards shared state and
 * a one-slot semaphore runs research and validation calls one at a time, while tools outside the
 * research catalog pass straight through.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalvaRia.Ai.Runtime;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class SuperCodeEquityResearchInvoker : IToolInvoker, IDisposable
{
    /// <summary>
    /// The wrapped invoker serves both passthrough tools and every source call made during
    /// collection; the account delegate is queried again at each check, so an account switch is
    /// noticed mid-request.
    /// </summary>
    private IToolInvoker inner; private Func<string> account;
    /// <summary>
    /// Per snapshot, MaxReaderCalls caps read calls and MaxRounds caps follow-up rounds; both are
    /// reported back as remaining counts.
    /// </summary>
    internal const int MaxReaderCalls = 8, MaxRounds = 2;
    /// <summary>
    /// Byte budgets are UTF-8 sizes of serialized JSON: 2 MiB per snapshot, 48 KiB per ordinary
    /// response, 24 KiB per reader page or leaf; MaxSnapshots counts equity and futures evidence
    /// together.
    /// </summary>
    private const int MaxSnapshots = 8, MaxSnapshotBytes = 2_097_152, MaxResponseBytes = 49_152, MaxReaderPageBytes = 24_576, MaxFields = 12_000;
    /// <summary>
    /// Guards the account, connection, disposed flag and both evidence maps; no await happens while
    /// it is held.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Admits one research or validation call at a time; each caller releases it in finally only if
    /// it actually acquired it.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Equity snapshots keyed by their eqr_ id, added only after a successful collect.
    /// </summary>
    private readonly Dictionary<string, Snapshot> _snapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Futures evidence fields keyed by the fmr_ id minted in InvokeAsync; ValidateResearch matches
    /// claim locators against these arrays.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _futures = new(StringComparer.Ordinal);
    /// <summary>
    /// Linked into every research attempt; Reset cancels and replaces it, so work started under an
    /// old account or connection is aborted.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Both are null until Activate and after Reset; a research call proceeds only while both are
    /// set and match.
    /// </summary>
    private string _account, _connection;
    /// <summary>
    /// Written once per request after the semaphore is taken, so only the running request's Source
    /// calls read it.
    /// </summary>
    private DateTimeOffset _sourceDeadline;
    private bool _disposed;

    public SuperCodeEquityResearchInvoker(IToolInvoker inner, Func<string> currentAccount) { this.inner = inner; account = currentAccount; }
    /// <summary>
    /// Accepts ids of the form CN:XSHG:SECURITY:600000, with exchange XSHG or XSHE followed by
    /// exactly six digits.
    /// </summary>
    [GeneratedRegex("^CN:(XSHG|XSHE):SECURITY:[0-9]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex CanonicalSecurityId();
    /// <summary>
    /// Matches quarter-end dates in years 1000 to 2999, such as YYYY-06-30; Financial fetches only
    /// for periods that pass.
    /// </summary>
    [GeneratedRegex("^[12][0-9]{3}-(03-31|06-30|09-30|12-31)$", RegexOptions.CultureInvariant)]
    private static partial Regex QuarterEnd();

    /// <summary>
    /// Starts a fresh session for the account the delegate reports now, discarding all earlier
    /// evidence, and returns the 32-character hex connection id that callers must send as their
    /// session id.
    /// </summary>
    public string Activate()
    {
        using var transition = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var current = account();
        // An empty or whitespace account means no login, so no session is created and existing
        // state is left as it was.
        if (string.IsNullOrWhiteSpace(current)) throw new InvalidOperationException("原生登录态尚未建立。");
        // Reset runs before the new account is stored, because Reset nulls both fields and cancels
        // in-flight attempts of the previous session.
        Reset(); _account = current; return _connection = Guid.NewGuid().ToString("N");
    }
    /// <summary>
    /// Called only with the gate held; clearing the maps invalidates every evidence id, so later
    /// reads or validations of those ids fail as unknown.
    /// </summary>
    private void Reset()
    {
        _account = null; _connection = null; _snapshots.Clear(); _futures.Clear();
        // Cancelling the old source fires the linked tokens of running attempts; the new source
        // serves attempts started after this point.
        _lifetime.Cancel(); _lifetime.Dispose(); _lifetime = new();
    }
    /// <summary>
    /// Drops the session without disposing, so a later Activate can start a new one.
    /// </summary>
    public void Revoke() { using var transition = _gate.EnterScope(); if (!_disposed) Reset(); }
    /// <summary>
    /// After disposal Activate throws ObjectDisposedException and research calls fail with
    /// authentication.
    /// </summary>
    public void Dispose() { using var transition = _gate.EnterScope(); if (_disposed) return; Reset(); _disposed = true; _lifetime.Cancel(); _lifetime.Dispose(); }
    /// <summary>
    /// Validation goes to ValidateResearch and unknown tools pass through with no session check;
    /// research tools go through size, session, schema and budget checks, run under the semaphore,
    /// and are checked again before their result is stored or returned.
    /// </summary>
    public async Task<AICommandResult> InvokeAsync(string toolName, string argumentsJson, AIExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Validation skips the session gate here; ValidateResearch turns a stale session into
        // per-claim errors instead of failing the call.
        if (toolName == "galvaria_research_validate") return await ValidateResearch(argumentsJson, context, cancellationToken).ConfigureAwait(false);
        if (!SuperCodeEquityResearchCatalog.Contains(toolName) && toolName != "futures_collect_market_evidence")
            return await inner.InvokeAsync(toolName, argumentsJson, context, cancellationToken).ConfigureAwait(false);
        // Futures arguments are limited to 64 KiB of UTF-8; other research tools to 16384 UTF-16
        // characters, so non-ASCII arguments can be larger than 16 KiB in bytes and still pass.
        if ((toolName == "futures_collect_market_evidence"
            ? Encoding.UTF8.GetByteCount(argumentsJson ?? "{}") > 64 * 1024
            : argumentsJson is { Length: > 16384 }))
            return Fail("invalid_request");
        CancellationTokenSource attempt;
        string account, connection;
        lock (_gate)
        {
            // No active session: Activate has not run, or Reset or Dispose has run since.
            if (_disposed || _account is null || _connection is null) return Fail("authentication");
            // The host account changed since Activate, so every stored snapshot belongs to the old
            // account and is discarded at once.
            if (this.account() != _account) { Reset(); return Fail("authentication"); }
            // The session id must equal the connection id Activate returned; a mismatch fails
            // without touching state.
            if (context.SessionId != _connection) return Fail("research_scope_mismatch");
            account = _account; connection = _connection;
            // The copied account and connection let later checks detect a Reset that happens while
            // this call awaits; the attempt token fires on caller cancellation or on Reset.
            attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        }
        using var _ = attempt;
        // Taken before waiting for the semaphore, so time spent queued behind another call counts
        // against this request.
        var requestDeadline = DateTimeOffset.UtcNow.AddSeconds(90);
        // Futures calls are cancelled after 45 seconds, others after 90 seconds, the same span as
        // requestDeadline.
        attempt.CancelAfter(TimeSpan.FromSeconds(toolName == "futures_collect_market_evidence" ? 45 : 90));
        var serial = false;
        Snapshot activeSnapshot = null;
        try
        {
            // Null arguments are read as an empty object; malformed JSON reaches the JsonException
            // handler as invalid_request.
            using var perCallDocument = JsonHelper.ParseDocument(argumentsJson ?? "{}");
            var args = perCallDocument.RootElement;
            // Futures arguments are checked by the runtime contract parser, whose exceptions map
            // through the handlers below; other tools are checked against the input schema of the
            // single catalog descriptor with this name.
            if (toolName == "futures_collect_market_evidence")
                GalvaRia.Ai.Runtime.EvidenceToolContracts.ParseFutures(args);
            else if (SuperCodeEquityResearchCatalog.Validate(SuperCodeEquityResearchCatalog.Descriptors.Single(d => d.Name == toolName).InputSchema, args) is not null)
                return Fail("invalid_request");
            // serial is set right after the wait, so finally releases only a slot this call
            // actually holds.
            await _serial.WaitAsync(attempt.Token).ConfigureAwait(false); serial = true;
            // Source calls must end 15 seconds before the 90-second request deadline, at most 75
            // seconds after the call began, leaving time to build and check the response.
            _sourceDeadline = requestDeadline.AddSeconds(-15);
            // Checked again after the wait, since a Reset or account switch may have happened
            // while queued.
            lock (_gate) if (!IsCurrent(account, connection, attempt.Token)) return Fail("cancelled");
            AICommandResult result;
            if (toolName == "futures_collect_market_evidence")
            {
                // Futures evidence shares the eight-slot budget with equity snapshots.
                lock (_gate) if (_snapshots.Count + _futures.Count >= MaxSnapshots) return Fail("snapshot_budget_exceeded");
                // WaitAsync ends the await on cancellation even if the inner invoker ignores its
                // token.
                result = await inner.InvokeAsync(toolName, argumentsJson, context, attempt.Token).WaitAsync(attempt.Token).ConfigureAwait(false);
            }
            else if (toolName == "equity_collect_deep_research_evidence") result = await Collect(args, context, attempt.Token).ConfigureAwait(false);
            else
            {
                // Read, finalize and follow-up tools name the snapshot by sourceEvidenceId;
                // futures ids are not in this map, so they are rejected here.
                var referenceId = args.GetProperty("sourceEvidenceId").GetString();
                Snapshot snapshot; lock (_gate) _snapshots.TryGetValue(referenceId, out snapshot);
                if (snapshot is null) return Fail("invalid_source_evidence_reference");
                // Kept so the cancellation handler can record the failure on this snapshot.
                activeSnapshot = snapshot;
                result = toolName switch
                {
                    "equity_read_research_evidence" => Read(snapshot, args),
                    "equity_finalize_research" => Finalize(snapshot, args),
                    _ => await Advance(snapshot, args, context, attempt.Token).ConfigureAwait(false),
                };
            }
            // Last gate: a result produced after Reset, an account change or cancellation is
            // discarded instead of being stored or returned.
            lock (_gate)
            {
                if (!IsCurrent(account, connection, attempt.Token)) return Fail("cancelled");
                // Collect hands back the raw Snapshot as Data; it is registered only here, under
                // the lock, and the caller receives the bounded receipt instead of the full
                // object.
                if (result.Data is Snapshot created) { _snapshots.Add(created.Id, created); result = Receipt(created); }
                if (toolName == "futures_collect_market_evidence" && result.Success)
                {
                    // Round-tripping through JSON gives a mutable JsonObject built from the inner
                    // result, so the minted id can be added to the response.
                    var observed = JsonSerializer.Serialize(result.Data);
                    JsonObject copy = JsonNode.Parse(observed)!.AsObject();
                    // 24 random bytes give a 48-hex-character id; the fmr_ prefix sets futures
                    // evidence apart from eqr_ snapshots.
                    string sourceEvidenceId = "fmr_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                    copy["sourceEvidenceId"] = sourceEvidenceId;
                    if (Encoding.UTF8.GetByteCount(copy.ToJsonString()) > 256 * 1024) return Fail("response_budget_exceeded");
                    // Only the evidenceFields array is kept, which is what ValidateResearch
                    // filters by locator.
                    _futures.Add(sourceEvidenceId, Json(copy["evidenceFields"]!));
                    result.Data = copy;
                }
                // Every response is measured again before return: futures results may reach 256
                // KiB, all others 48 KiB.
                if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(result.Data)) > (toolName == "futures_collect_market_evidence" ? 256 * 1024 : MaxResponseBytes)) return Fail("response_budget_exceeded");
                return result;
            }
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                // A Reset, an account change or the caller's own token gives cancelled; otherwise
                // the 45- or 90-second CancelAfter fired and the reason is deadline.
                var stillOwned = !_disposed && _account == account && _connection == connection && this.account() == account;
                var reason = !stillOwned || cancellationToken.IsCancellationRequested ? "cancelled" : "deadline";
                // Recorded only while the semaphore is held and never on a frozen snapshot, so the
                // frozen hash keeps matching; Advance later refuses snapshots stopped by deadline
                // or cancelled.
                if (serial && stillOwned && activeSnapshot is { Frozen: false })
                {
                    activeSnapshot.Failures.Add(new { domain = "research", tool = toolName, reason });
                    activeSnapshot.StopReason = reason;
                }
                return Fail(reason, new { reason });
            }
        }
        catch (JsonException) { return Fail("invalid_request"); }
        catch (ArgumentException) { return Fail("invalid_request"); }
        catch (InvalidOperationException) { return Fail("source_contract_invalid"); }
        finally { if (serial) _serial.Release(); }
    }

    /// <summary>
    /// Claims are grouped by evidence id, the fields whose locators the claims cite are looked up
    /// in the equity or futures store, and the rules engine receives one receipt per id holding
    /// either the selected fields or an error.
    /// </summary>
    private async Task<AICommandResult> ValidateResearch(string argumentsJson, AIExecutionContext context, CancellationToken token)
    {
        // Linked to the caller only, not to the session lifetime, so Reset does not abort
        // validation; a stale session is reported per claim instead.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
        attempt.CancelAfter(TimeSpan.FromSeconds(45));
        var serial = false;
        try
        {
            // The size limit is checked inside try so both oversized and malformed input return
            // invalid_request.
            if (Encoding.UTF8.GetByteCount(argumentsJson ?? "{}") > 64 * 1024) return Fail("invalid_request");
            using var document = JsonHelper.ParseDocument(argumentsJson ?? "{}");
            var claims = EvidenceToolContracts.ParseClaims(document.RootElement);
            // Taken after parsing so a malformed request never queues; validation still waits for
            // any running research call.
            await _serial.WaitAsync(attempt.Token).ConfigureAwait(false); serial = true;
            lock (_gate)
            {
                // The wait may have used up the 45 seconds; cancellation here reports timeout or
                // cancelled.
                attempt.Token.ThrowIfCancellationRequested();
                // Account problems take precedence over a session id mismatch; either one gives
                // every group the same error without any lookup.
                var stale = _disposed || _account is null || account() != _account ? "trusted_evidence_account_epoch_invalid" :
                    context.SessionId != _connection ? "trusted_evidence_client_lease_mismatch" : null;
                List<ResearchEvidenceReceipt> receipts = [];
                // Claims citing the same evidence id share one receipt; repeated locators collapse
                // in the set.
                foreach (var group in claims.GroupBy(c => c.GetProperty("reference").GetProperty("evidenceId").GetString()))
                {
                    var error = stale; var locators = group.Select(c => c.GetProperty("reference").GetProperty("locator").GetString()).ToHashSet(StringComparer.Ordinal);
                    // An empty array is sent when the id is stale or unknown.
                    JsonElement selected = Json(Array.Empty<object>());
                    if (error is null)
                    {
                        // Equity snapshots are searched before futures evidence; futures entries
                        // without a string locator never match.
                        if (_snapshots.TryGetValue(group.Key, out var snapshot)) selected = Json(snapshot.Fields.Where(f => locators.Contains(f.locator)));
                        else if (_futures.TryGetValue(group.Key, out var future)) selected = Json(future.EnumerateArray().Where(f => locators.Contains(Text(f, "locator"))));
                        else error = "trusted_evidence_id_unknown_or_invalidated";
                    }
                    // When no session is active the connection is written as revoked, in both the
                    // receipt and the rules call.
                    receipts.Add(new(group.Key, _connection ?? "revoked", "data", Json(new { value = selected }), null, false, error, true));
                }
                var validation = ResearchValidationRules.Validate(document.RootElement, _connection ?? "revoked", receipts, attempt.Token);
                // If the account changed while the rules ran, the result is recomputed with no
                // connection and no receipts, so no evidence of the old account is confirmed.
                if (stale is null && account() != _account)
                    validation = ResearchValidationRules.Validate(document.RootElement, null, [], attempt.Token);
                return AICommandResult.Ok(data: validation);
            }
        }
        catch (OperationCanceledException) { return Fail(token.IsCancellationRequested ? "cancelled" : "timeout"); }
        catch (JsonException) { return Fail("invalid_request"); }
        catch (ArgumentException) { return Fail("invalid_request"); }
        finally { if (serial) _serial.Release(); }
    }

    /// <summary>
    /// Called with the gate held; the account delegate is queried directly, so an account switch
    /// invalidates the call even before Reset has run.
    /// </summary>
    private bool IsCurrent(string account, string connection, CancellationToken token) =>
        !_disposed && !token.IsCancellationRequested && _account == account && this.account() == account && _connection == connection;
    /// <summary>
    /// The code serves both as the error code and as the suffix of the message.
    /// </summary>
    private static AICommandResult Fail(string code, object data = null) => AICommandResult.Fail(code, "研究请求未完成：" + code, data);
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Returns null instead of throwing when the value is not an object or the property is missing
    /// or not a string.
    /// </summary>
    private static string Text(JsonElement value, string key) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Unlike Text this throws when the property exists but is not a number; that
    /// InvalidOperationException is reported by InvokeAsync as source_contract_invalid.
    /// </summary>
    private static int Number(JsonElement args, string key, int fallback) => args.TryGetProperty(key, out var value) ? value.GetInt32() : fallback;
    /// <summary>
    /// A missing property gives an empty array; a non-array property throws.
    /// </summary>
    private static string[] Strings(JsonElement args, string key) => args.TryGetProperty(key, out var value) ? value.EnumerateArray().Select(v => v.GetString()).ToArray() : [];

    /// <summary>
    /// Builds a new snapshot from one baseline source call, a fixed set of Datahub requests and a
    /// technical call, and returns the unregistered Snapshot as Data, or evidence_unavailable when
    /// no field at all was gathered.
    /// </summary>
    private async Task<AICommandResult> Collect(JsonElement args, AIExecutionContext context, CancellationToken token)
    {
        // Checked before any source call so a full store costs no requests.
        lock (_gate) if (_snapshots.Count + _futures.Count >= MaxSnapshots) return Fail("snapshot_budget_exceeded");
        var baselineArgs = JsonNode.Parse(args.GetRawText())!.AsObject();
        var requestedMarket = Text(args, "market");
        if (requestedMarket is not null)
            baselineArgs["market"] = requestedMarket is "SH" or "SSE" or "XSHG" or "USHA" ? "USHA" : "USZA";
        var baseline = await Source("equity_get_deep_research_evidence", Json(baselineArgs), context, token).ConfigureAwait(false);
        // Without a baseline there is no security identity, so collection stops and reports only
        // the baseline error code.
        if (!baseline.Success || baseline.Data is null) return Fail("baseline_source_failed", new { failures = new[] { new { domain = "galvaria", reason = "unavailable", code = baseline.ErrorCode } } });
        var root = Json(baseline.Data); var id = Text(root, "canonicalSecurityId");
        // Every later request and identity check is keyed on this id, so it must come from the
        // source in the canonical form.
        if (id is null || !CanonicalSecurityId().IsMatch(id)) return Fail("security_identity_invalid");
        // For example CN:XSHE:SECURITY:000001 splits into four parts and gives ticker 000001.SZ;
        // XSHG gives the .SH suffix.
        var identity = id.Split(':'); var ticker = (identity[1] == "XSHG" ? identity[3] + ".SH" : identity[3] + ".SZ");
        var snapshot = new Snapshot { Id = "eqr_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(), CanonicalSecurityId = id, Ticker = ticker };
        // Measured on the whole baseline before any field is added; AddLeaf applies the same cap
        // again field by field.
        if (Encoding.UTF8.GetByteCount(root.GetRawText()) > MaxSnapshotBytes) return Fail("snapshot_budget_exceeded");
        // status defaults to partial when the baseline omits it.
        snapshot.Sources.Add(new { domain = "galvaria", tool = "equity_get_deep_research_evidence", status = Text(root, "status") ?? "partial", observedAtMs = snapshot.ObservedAt.ToUnixTimeMilliseconds() });
        if (root.TryGetProperty("attempts", out var attempts)) snapshot.Sources.AddRange(attempts.EnumerateArray().Select(a => (object)a.Clone()));
        AddNative(snapshot, root);
        if (root.TryGetProperty("itemFailures", out var failures)) snapshot.Failures.AddRange(failures.EnumerateArray().Select(f => (object)f.Clone()));
        if (root.TryGetProperty("warnings", out var warnings)) snapshot.Failures.AddRange(warnings.EnumerateArray().Select(f => (object)new { domain = "galvaria", reason = "source_warning", detail = f.Clone() }));
        // Defaults to ten years; every year adds one indicator request counted against the
        // 40-request cap.
        int years = Number(args, "fullYears", 10);
        // Three annual statement series, each asking for up to years rows.
        foreach (var (path, category, prefix) in new[]
        { ("income-statements", "long_term_financials", "income"), ("balance-sheets", "long_term_financials", "balance"), ("cash-flow-statements", "long_term_financials", "cashflow") })
            await Datahub(snapshot, "/api/a-share/financials/" + path, new { securityId = snapshot.Ticker, periodType = "annual", limit = years }, category, "datahub." + prefix, null, context, token).ConfigureAwait(false);
        // One indicator request per completed year: for each year N from the current year minus
        // years up to last year, period N-4 tagged with report period N-12-31; with the defaults
        // this plus three statements and three snapshots makes 16 requests.
        for (var year = DateTimeOffset.UtcNow.Year - years; year < DateTimeOffset.UtcNow.Year; year++)
            await Datahub(snapshot, "/api/a-share/financials/indicators", new { securityId = snapshot.Ticker, period = year + "-4" }, "long_term_financials", "datahub.indicator", year + "-12-31", context, token).ConfigureAwait(false);
        await Datahub(snapshot, "/api/a-share/prices/snapshot", new { securityId = snapshot.Ticker }, "market_history", "datahub.price", null, context, token).ConfigureAwait(false);
        await Datahub(snapshot, "/api/a-share/capital-flow/snapshot", new { securityId = snapshot.Ticker }, "capital_flow", "datahub.capital_flow", null, context, token).ConfigureAwait(false);
        await Datahub(snapshot, "/api/a-share/valuations/snapshot", new { securityId = snapshot.Ticker }, "valuation", "valuation", "latest", context, token).ConfigureAwait(false);
        // The technical source takes the bare six-digit code and a market of USHA or USZA derived
        // from the exchange.
        var technical = await Source("equity_get_technical_evidence", Json(new { code = identity[3], market = identity[1] == "XSHG" ? "USHA" : "USZA" }), context, token).ConfigureAwait(false);
        // A technical failure is recorded but does not fail the collect.
        if (technical.Success && technical.Data is not null) AddRaw(snapshot, Json(technical.Data), "technical", "technical", "galvaria-technical", null);
        else snapshot.Failures.Add(new { domain = "galvaria-technical", reason = technical.ErrorCode ?? "unavailable" });
        // Sources and failures are returned even on failure so the caller sees which calls were
        // tried.
        return snapshot.Fields.Count == 0 ? Fail("evidence_unavailable", new { snapshot.Sources, snapshot.Failures }) : AICommandResult.Ok(data: snapshot);
    }
    /// <summary>
    /// WaitAsync ends the await when the token fires, whether or not the invoker honours it.
    /// </summary>
    private static async Task<AICommandResult> InvokeSource(IToolInvoker invoker, string tool, JsonElement args, AIExecutionContext context, CancellationToken token) =>
        await invoker.InvokeAsync(tool, args.GetRawText(), context, token).WaitAsync(token).ConfigureAwait(false);
    /// <summary>
    /// The timeout is the lesser of the time left before the request-wide source deadline and a
    /// per-tool cap of 45 seconds for the baseline and 15 for others; with 20 seconds left a
    /// Datahub call gets 15, with 5 left it gets 5.
    /// </summary>
    private async Task<AICommandResult> Source(string tool, JsonElement args, AIExecutionContext context, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        var deadline = (_sourceDeadline - DateTimeOffset.UtcNow).TotalMilliseconds;
        // Once the source deadline has passed no further calls are made; callers record the
        // failure and continue.
        if (deadline <= 0) return Fail("source_time_budget");
        timeout.CancelAfter(TimeSpan.FromMilliseconds(Math.Min(deadline, tool == "equity_get_deep_research_evidence" ? 45_000 : 15_000)));
        try { return await InvokeSource(inner, tool, args, context, timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return Fail("source_timeout"); }
        catch (Exception) when (!token.IsCancellationRequested) { return Fail("source_failed"); }
    }
    /// <summary>
    /// Calls the datahub_http_get tool for one path, logs the attempt in Sources, and flattens the
    /// response's data member into leaves through AddRaw; each outcome that adds nothing is logged
    /// in Failures.
    /// </summary>
    private async Task Datahub(Snapshot snapshot, string path, object query, string category, string prefix, string period, AIExecutionContext context, CancellationToken token, string securityId = null)
    {
        // Each snapshot may make at most 40 Datahub requests across collection and all rounds; the
        // counter rises before the call, so failed requests count too.
        if (snapshot.ExternalRequests >= 40) { snapshot.Failures.Add(new { domain = "datahub", path, period, reason = "source_request_budget" }); return; }
        snapshot.ExternalRequests++;
        var result = await Source("datahub_http_get", Json(new { path, query }), context, token).ConfigureAwait(false);
        // A response is usable only when it succeeded and carries a data member that is an object
        // or an array.
        var body = Json(result.Data); var usable = result.Success && body.ValueKind == JsonValueKind.Object && body.TryGetProperty("data", out var data) &&
            data.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
        // observedAtMs comes from the response when present, otherwise from the local clock.
        snapshot.Sources.Add(new { domain = "datahub", path, period, status = usable ? "partial" : "unavailable", code = result.ErrorCode, observedAtMs = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("observedAtMs", out var at) ? at : Json(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) });
        if (!usable) { snapshot.Failures.Add(new { domain = "datahub", path, period, reason = result.ErrorCode ?? "source_empty" }); return; }
        var before = snapshot.Fields.Count;
        // The locator prefix is the first 16 lowercase hex characters of SHA-256 over path, query
        // and data, so an identical response yields identical locators and AddLeaf drops it as
        // duplicate.
        var sourceLocator = "datahub-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path + JsonSerializer.Serialize(query) + body.GetProperty("data").GetRawText()))).AsSpan(0, 16).ToString().ToLowerInvariant();
        AddRaw(snapshot, body.GetProperty("data"), category, prefix, sourceLocator, period, securityId);
        // No new leaf means every value was a duplicate, too large, over budget or dropped by the
        // identity check.
        if (snapshot.Fields.Count == before) snapshot.Failures.Add(new { domain = "datahub", path, period, reason = "no_information_gain" });
    }
    /// <summary>
    /// Copies the baseline datasets into leaves, keeping each field's own locator, key, value and
    /// unit, with the record's period as fallback; records or fields lacking the needed members are
    /// skipped.
    /// </summary>
    private static void AddNative(Snapshot snapshot, JsonElement baseline)
    {
        if (!baseline.TryGetProperty("datasets", out var datasets) || datasets.ValueKind != JsonValueKind.Array) return;
        foreach (var dataset in datasets.EnumerateArray())
        {
            var category = Text(dataset, "category") ?? "unknown";
            // EnumerateArray below throws InvalidOperationException when records or fields is not
            // an array, which InvokeAsync reports as source_contract_invalid.
            if (!dataset.TryGetProperty("records", out var records)) continue;
            foreach (var record in records.EnumerateArray())
            {
                if (!record.TryGetProperty("fields", out var fields)) continue;
                var recordSecurity = snapshot.CanonicalSecurityId;
                // Peer rows get their own canonical id so their fields are not attributed to the
                // researched security.
                if (category == "comparable_companies")
                {
                    var code = fields.EnumerateArray().Where(f => Text(f, "key") == "valuation.code").Select(f => Text(f, "value")).FirstOrDefault();
                    var market = fields.EnumerateArray().Where(f => Text(f, "key") == "valuation.market").Select(f => Text(f, "value")).FirstOrDefault();
                    // SH, SSE, XSHG or USHA map to XSHG and SZ, XSHE, SZSE or USZA to XSHE;
                    // anything else leaves the peer unidentified.
                    var exchange = market switch { "SH" or "SSE" or "XSHG" or "USHA" => "XSHG", "SZ" or "XSHE" or "SZSE" or "USZA" => "XSHE", _ => null };
                    // Only a six-digit ASCII code with a known exchange and a string record id
                    // yields an identity; otherwise the peer's fields keep the main security id.
                    if (code is { Length: 6 } && code.All(char.IsAsciiDigit) && exchange is not null && Text(record, "id") is { } peerId)
                    {
                        var id = "CN:" + exchange + ":SECURITY:" + code;
                        recordSecurity = id;
                        // This string leaf is what Advance searches when it checks that requested
                        // peer ids came from the evidence.
                        AddLeaf(snapshot, new("datasets.comparable_companies.records." + peerId + ".fields.canonicalSecurityId", "canonicalSecurityId", category, Json(id), null, "galvaria-identity", null, id));
                    }
                }
                foreach (var field in fields.EnumerateArray())
                {
                    if (Text(field, "locator") is not { } locator) continue;
                    if (Text(field, "key") is not { } key || !field.TryGetProperty("value", out var value)) continue;
                    AddLeaf(snapshot, new(locator, key, category, value.Clone(), Text(field, "period") ?? Text(record, "period"), "galvaria", Text(field, "unit"), recordSecurity));
                }
            }
        }
    }
    /// <summary>
    /// Appends a leaf unless its locator already exists, the first one winning, or it would break a
    /// budget: one leaf over 24 KiB, 12,000 fields, or 2 MiB of total serialized bytes; each budget
    /// failure is logged once as a plain string, hence the OfType&lt;string&gt; check.
    /// </summary>
    private static void AddLeaf(Snapshot snapshot, Leaf leaf)
    {
        // A leaf with no security id belongs to the snapshot's own security.
        leaf = leaf with { canonicalSecurityId = leaf.canonicalSecurityId ?? snapshot.CanonicalSecurityId };
        // The duplicate check is a linear scan over all fields.
        if (snapshot.Fields.Any(f => f.locator == leaf.locator)) return;
        var bytes = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(leaf));
        if (bytes > MaxReaderPageBytes) { if (!snapshot.Failures.OfType<string>().Contains("snapshot_field_too_large")) snapshot.Failures.Add("snapshot_field_too_large"); return; }
        if (snapshot.Fields.Count >= MaxFields || snapshot.Bytes + bytes > MaxSnapshotBytes) { if (!snapshot.Failures.OfType<string>().Contains("snapshot_budget_exceeded")) snapshot.Failures.Add("snapshot_budget_exceeded"); return; }
        snapshot.Bytes += bytes; snapshot.Fields.Add(leaf);
    }
    /// <summary>
    /// Turns any JSON tree into leaves, one per string, number or boolean, with a locator of
    /// sources.&lt;source&gt;# plus a JSON Pointer style path and a dotted key starting at prefix;
    /// null values add nothing.
    /// </summary>
    private static void AddRaw(Snapshot snapshot, JsonElement root, string category, string prefix, string source, string period, string securityId = null)
    {
        Walk(root, "", prefix, period, null);

        void Walk(JsonElement node, string path, string key, string reportPeriod, string unit)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                var expectedSecurity = securityId ?? snapshot.CanonicalSecurityId;
                // The expected code has the ticker form, six digits plus .SH or .SZ, built from
                // securityId when one is given.
                var jalsavanCode = expectedSecurity.Split(':')[3] + (expectedSecurity.Split(':')[1] == "XSHG" ? ".SH" : ".SZ");
                var declared = Text(node, "thscode");
                // An object declaring a different thscode is skipped together with all its
                // children, so a wrong-security answer adds nothing.
                if (declared is not null && declared != jalsavanCode)
                {
                    snapshot.Failures.Add(new { domain = source, reason = "source_identity_mismatch" });
                    return;
                }
                // period, report_period and a valid period_end_ms set the period for this object
                // and its children, period_end_ms taking precedence.
                reportPeriod = Text(node, "period") ?? Text(node, "report_period") ?? reportPeriod;
                if (node.TryGetProperty("period_end_ms", out var periodMs) && periodMs.ValueKind == JsonValueKind.Number
                    && periodMs.TryGetInt64(out var millis) && millis is >= 0 and < 253402214400000)
                    reportPeriod = DateTimeOffset.FromUnixTimeMilliseconds(millis).ToOffset(TimeSpan.FromHours(8))
                        .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                unit = Text(node, "unit") ?? Text(node, "currency") ?? unit;
                // When an object names its metric through index_id or key, its value property
                // takes that name in the dotted key.
                var business = Text(node, "index_id") ?? Text(node, "key");
                foreach (var property in node.EnumerateObject())
                {
                    // For technical data, the root calculationBars and the bars and indicators
                    // under /daily and /weekly are not stored.
                    if (category == "technical" && ((path.Length == 0 && property.NameEquals("calculationBars")) || (path is "/daily" or "/weekly" && property.Name is "bars" or "indicators")))
                        continue;
                    // Names escape ~ first, then /, as in JSON Pointer, so a name containing /
                    // cannot be mistaken for a path step.
                    Walk(property.Value, path + "/" + property.Name.Replace("~", "~0").Replace("/", "~1"),
                        key + "." + (property.Name == "value" && business is not null ? business : property.Name), reportPeriod, unit);
                }
                return;
            }
            // Array items take their index as the path step but keep the parent's key, so items
            // share one key and differ only by locator.
            if (node.ValueKind == JsonValueKind.Array) { var index = 0; foreach (var item in node.EnumerateArray()) Walk(item, path + "/" + index++, key, reportPeriod, unit); return; }
            // Example with prefix datahub.indicator and data {"items":[{"key":"roe","value":12}]}:
            // the number 12 becomes key datahub.indicator.items.roe at locator
            // sources.<source>#/items/0/value, and the string roe itself becomes key
            // datahub.indicator.items.key.
            if (node.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                AddLeaf(snapshot, new("sources." + source + "#" + path, key, category, node.Clone(), reportPeriod, source, unit, securityId));
        }
    }
    /// <summary>
    /// fields picks given keys in a category and optional periods, document_chunks picks
    /// primary_sources leaves whose locator contains documentId and whose value contains a term,
    /// and any other mode lists by category, directory omitting values; each call spends one of
    /// eight reader calls even if it returns nothing.
    /// </summary>
    private static AICommandResult Read(Snapshot snapshot, JsonElement args)
    {
        if (snapshot.ReaderCalls >= MaxReaderCalls) return Fail("reader_budget_exceeded", new { reason = "reader_budget", remainingReaderCalls = 0 });
        var mode = Text(args, "mode"); var category = Text(args, "category"); var keys = Strings(args, "fieldKeys"); var periods = Strings(args, "periods"); var terms = Strings(args, "terms");
        if (mode == "fields" && (category is null || keys.Length == 0)) return Fail("invalid_request");
        if (mode == "document_chunks" && Text(args, "documentId") is null) return Fail("invalid_request");
        var query = snapshot.Fields.Where(f => category is null || f.category == category);
        if (mode == "fields") query = query.Where(f => keys.Contains(f.key, StringComparer.Ordinal) && (periods.Length == 0 || periods.Contains(f.period, StringComparer.Ordinal)));
        if (mode == "document_chunks") query = query.Where(f => f.category == "primary_sources" && f.locator.Contains(Text(args, "documentId"), StringComparison.Ordinal) && (terms.Length == 0 || terms.Any(t => f.value.ToString().Contains(t, StringComparison.OrdinalIgnoreCase))));
        var rows = query.ToArray();
        // The cursor key is the request without its offset, so continuation only works with
        // identical arguments; it records the raw limit, not the clamped one.
        var page = JsonSerializer.Serialize(new { mode, category, keys, periods, terms, documentId = Text(args, "documentId"), limit = Number(args, "limit", 12) });
        // Limit defaults to 12 and is clamped to 4 for document chunks and 30 otherwise.
        var offset = Number(args, "offset", 0); var limit = Math.Min(Number(args, "limit", 12), mode == "document_chunks" ? 4 : 30);
        // A non-zero offset must equal the nextOffset handed out for this exact query, so pages
        // cannot be skipped or repeated; offset 0 always restarts.
        if (offset != 0 && (!snapshot.Pages.TryGetValue(page, out var expected) || expected != offset)) return Fail("invalid_page_cursor");
        snapshot.ReaderCalls++; List<object> results = []; var returned = 0; var returnedBytes = 0;
        // Rows stop at the count limit or when the next row would push the page past 24 KiB.
        foreach (var f in rows.Skip(offset).Take(limit))
        {
            var row = mode == "directory" ? new { f.key, f.category, f.period, f.locator, f.unit } : (object)f;
            var bytes = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(row));
            if (returnedBytes + bytes > MaxReaderPageBytes) break;
            returnedBytes += bytes; results.Add(row); returned++;
        }
        // More pages are offered only if rows remain, reader calls remain and this page made
        // progress; with 50 matching rows and limit 30 the first call returns rows 0 to 29 with
        // offset 30 in nextArguments, the second returns the last 20 and reports end_of_evidence.
        var nextOffset = offset + returned; var hasMore = nextOffset < rows.Length && snapshot.ReaderCalls < MaxReaderCalls && returned > 0;
        snapshot.Pages[page] = nextOffset;
        JsonObject next = hasMore ? JsonNode.Parse(args.GetRawText())!.AsObject() : null;
        if (next is not null) next["offset"] = nextOffset;
        // Only reading actual values satisfies the read-before-finalize rule; directory listings
        // and empty pages do not.
        if (mode != "directory" && results.Count > 0) snapshot.EvidenceRead = true;
        // stopReason is reader_budget when rows remain but calls are spent or the page was empty,
        // and end_of_evidence when all rows were returned.
        return AICommandResult.Ok(data: new { snapshotId = snapshot.Id, mode, results, matchedFields = rows.Length, nextArguments = next, remainingReaderCalls = MaxReaderCalls - snapshot.ReaderCalls, stopReason = hasMore ? null : nextOffset < rows.Length ? "reader_budget" : "end_of_evidence" });
    }
    /// <summary>
    /// Freezes a snapshot after at least one value-returning read, choosing a stop reason and
    /// hashing its content; a later call returns the receipt without hashing again.
    /// </summary>
    private static AICommandResult Finalize(Snapshot snapshot, JsonElement args)
    {
        if (snapshot.Frozen) return Receipt(snapshot);
        if (!snapshot.EvidenceRead) return Fail("research_evidence_not_read", new { requiredRead = "equity_read_research_evidence" });
        // round_limit outranks deadline, which outranks the caller's stopReason; the snapshot
        // deadline is eight minutes after creation.
        snapshot.Frozen = true; snapshot.StopReason = snapshot.Rounds >= MaxRounds ? "round_limit" : DateTimeOffset.UtcNow >= snapshot.Deadline ? "deadline" :
            Text(args, "stopReason");
        // The hash covers identity, fields, sources, failures and answered questions; Advance and
        // the cancellation handler leave frozen snapshots alone, so it keeps matching.
        var payload = JsonSerializer.Serialize(new { snapshot.CanonicalSecurityId, snapshot.Fields, snapshot.Sources, snapshot.Failures, snapshot.Questions });
        snapshot.FrozenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        return Receipt(snapshot);
    }
    /// <summary>
    /// All questions are checked first so a bad locator or peer id costs no round; then the round
    /// is counted, each question is answered from existing leaves or by fetching more, and a stop
    /// reason is set.
    /// </summary>
    private async Task<AICommandResult> Advance(Snapshot snapshot, JsonElement args, AIExecutionContext context, CancellationToken token)
    {
        if (snapshot.Frozen) return Fail("snapshot_frozen", new { reason = "frozen" });
        if (snapshot.Rounds >= MaxRounds) return Fail("round_limit", new { reason = "round_limit" });
        // A round that added nothing, or a stop by deadline or cancellation, ends follow-up rounds
        // for this snapshot.
        if (snapshot.StopReason == "no_information_gain") return Fail("no_information_gain", new { reason = snapshot.StopReason });
        if (snapshot.StopReason is "deadline" or "cancelled") return Fail(snapshot.StopReason, new { reason = snapshot.StopReason });
        if (DateTimeOffset.UtcNow >= snapshot.Deadline) return Fail("deadline", new { reason = "deadline" });
        var questions = args.GetProperty("questions").EnumerateArray().ToArray();
        foreach (var q in questions)
        {
            var existing = Strings(q, "existingLocators");
            // Every cited locator must already be in the snapshot.
            if (existing.Any(l => !snapshot.Fields.Any(f => f.locator == l))) return Fail("invalid_locator");
            var action = q.GetProperty("action");
            if (Text(action, "kind") == "peer_comparison")
            {
                var peerIds = Strings(action, "peerSecurityIds");
                // Each peer id must equal some string value among comparable_companies leaves,
                // such as the identity leaves AddNative adds.
                if (peerIds.Any(id => !snapshot.Fields.Any(f => f.category == "comparable_companies" &&
                    f.value.ValueKind == JsonValueKind.String && f.value.GetString() == id)))
                    return Fail("peer_identity_not_in_evidence");
            }
        }
        // Counted before any fetch, so a round that fails or is cancelled midway is still used.
        snapshot.Rounds++;
        var initial = snapshot.Fields.Count; List<object> answers = [];
        foreach (var question in questions)
        {
            token.ThrowIfCancellationRequested();
            var action = question.GetProperty("action"); var kind = Text(action, "kind"); var keys = Strings(action, "fieldKeys");
            var before = snapshot.Fields.Count; string reason = null; Leaf[] found = [];
            // No source is called for official documents, so this kind always answers unavailable.
            if (kind == "official_documents") reason = "official_document_channel_unavailable";
            else if (kind == "peer_comparison")
            {
                var reportPeriod = Text(action, "reportPeriod");
                foreach (var peerId in Strings(action, "peerSecurityIds"))
                {
                    // Converts a peer id such as CN:XSHG:SECURITY:600000 into the ticker 600000.SH
                    // for Datahub.
                    var peerCode = peerId.Split(':')[3] + (peerId.Split(':')[1] == "XSHG" ? ".SH" : ".SZ");
                    // latest fetches the peer's valuation snapshot; another period is fetched only
                    // if the researched security already has a CNY or USD field for that period,
                    // giving peer figures something to compare with.
                    if (reportPeriod == "latest")
                        await Datahub(snapshot, "/api/a-share/valuations/snapshot", new { securityId = peerCode }, "comparable_companies", "valuation", "latest", context, token, peerId).ConfigureAwait(false);
                    else if (snapshot.Fields.Any(f => f.canonicalSecurityId == snapshot.CanonicalSecurityId
                        && f.period == reportPeriod && f.unit is "CNY" or "USD"))
                        await Financial(snapshot, keys, [reportPeriod], "comparable_companies", peerCode, peerId, context, token).ConfigureAwait(false);
                    else reason = "peer_financial_comparability_unavailable";
                }
                // Only leaves added during this question count; for a dated period each must share
                // the period and a CNY or USD unit with a leaf of the researched security.
                found = snapshot.Fields.Skip(before)
                    .Where(f => keys.Contains(f.key, StringComparer.Ordinal) && (reportPeriod == "latest" ||
                        (f.period == reportPeriod && snapshot.Fields.Any(root =>
                            root.canonicalSecurityId == snapshot.CanonicalSecurityId && root.period == reportPeriod &&
                            root.unit == f.unit && root.unit is "CNY" or "USD"))))
                    .ToArray();
            }
            else
            {
                // technical_detail reads the technical category for one period, and a requested
                // key may omit the technical. text in the field key.
                var category = kind == "technical_detail" ? "technical" : Text(action, "category"); var periods = kind == "technical_detail" ? [Text(action, "period")] : Strings(action, "periods");
                found = snapshot.Fields.Where(f => f.category == category && (keys.Contains(f.key, StringComparer.Ordinal) ||
                    (kind == "technical_detail" && keys.Contains(f.key.Replace("technical.", "", StringComparison.Ordinal), StringComparer.Ordinal))) && periods.Contains(f.period, StringComparer.Ordinal)).ToArray();
                // Only financial_fields falls back to a Datahub fetch when nothing is stored yet;
                // the search then runs again.
                if (found.Length == 0 && kind == "financial_fields")
                {
                    await Financial(snapshot, keys, periods, category!, snapshot.Ticker, snapshot.CanonicalSecurityId, context, token).ConfigureAwait(false);
                    found = snapshot.Fields.Where(f => f.category == category && keys.Contains(f.key, StringComparer.Ordinal) && periods.Contains(f.period, StringComparer.Ordinal)).ToArray();
                }
                if (found.Length == 0 && reason is null) reason = "requested_fields_unavailable";
            }
            // A question with no found leaves and no specific reason reports no_information_gain.
            if (found.Length == 0 && reason is null) reason = "no_information_gain";
            // Up to eight locators of the found leaves are returned; the answer is also kept on
            // the snapshot for later receipts and the frozen hash.
            var answer = new { question = question.GetProperty("question").Clone(), whyItMatters = question.GetProperty("whyItMatters").Clone(), actionKind = kind, status = found.Length > 0 ? "found_evidence" : "unavailable", unavailableReason = reason, discoveredLocators = found.Take(8).Select(f => f.locator).ToArray() };
            answers.Add(answer); snapshot.Questions.Add(answer); reason = null;
        }
        // The deadline here is the current request's source deadline, not the snapshot's
        // eight-minute deadline; a round that added no field ends further rounds with
        // no_information_gain.
        snapshot.StopReason = snapshot.Rounds >= MaxRounds ? "round_limit" : DateTimeOffset.UtcNow >= _sourceDeadline ? "deadline" : snapshot.Fields.Count == initial ? "no_information_gain" : null;
        return Receipt(snapshot, answers);
    }
    /// <summary>
    /// Datasets come from requested keys of exactly three parts shaped
    /// datahub.&lt;dataset&gt;.&lt;name&gt;; non-quarter-end periods, other keys and unknown
    /// datasets add no request.
    /// </summary>
    private async Task Financial(Snapshot snapshot, string[] keys, string[] periods, string category, string ticker, string securityId, AIExecutionContext context, CancellationToken token)
    {
        foreach (var period in periods)
            if (QuarterEnd().IsMatch(period))
                foreach (var dataset in keys.Select(k => k.Split('.')).Where(k => k.Length == 3 && k[0] == "datahub").Select(k => k[1]).Distinct())
                {
                    var path = dataset switch { "income" => "income-statements", "balance" => "balance-sheets", "cashflow" => "cash-flow-statements", "indicator" => "indicators", _ => null };
                    if (path is null) continue;
                    // Indicators are fetched per quarter, YYYY-09-30 becoming period YYYY-3 (month
                    // / 3); statements fetch the last 20 quarterly rows untagged, so an identical
                    // statement response repeated for another period is dropped by locator.
                    object query = dataset == "indicator" ? new { securityId = ticker, period = period[..4] + "-" + (int.Parse(period.AsSpan(5, 2), CultureInfo.InvariantCulture) / 3) } : new { securityId = ticker, periodType = "quarterly", limit = 20 };
                    await Datahub(snapshot, "/api/a-share/financials/" + path, query, category, "datahub." + dataset, dataset == "indicator" ? period : null, context, token, securityId).ConfigureAwait(false);
                }
    }
    /// <summary>
    /// Builds the size-bounded summary returned by collect, advance and finalize: a sample of
    /// fields, a key directory, per-category coverage, bounded sources, failures and answers, and
    /// the remaining budgets.
    /// </summary>
    private static AICommandResult Receipt(Snapshot snapshot, object answers = null)
    {
        string[] required = ["instrument", "market_history", "long_term_financials", "latest_period", "business_segments", "valuation", "comparable_companies", "industry_drivers", "ownership_and_capital_actions", "primary_sources"];
        // At most six leaves of up to 4 KiB from each of twelve categories, in category order,
        // within 12 KiB in total.
        var fields = Bounded(required.Append("technical").Append("capital_flow").SelectMany(c => snapshot.Fields.Where(f => f.category == c && Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(f)) <= 4096).Take(6)), 12288);
        var sources = Bounded(snapshot.Sources, 8192); var failures = Bounded(snapshot.Failures, 4096);
        // categoryCoverage reports only the ten required categories, one leaf marking a category
        // partial; the truncation flags show when sources or failures were cut.
        return AICommandResult.Ok(data: new { contractVersion = "galvaria.equity_research_snapshot.v1", snapshotId = snapshot.Id, evidenceId = snapshot.Id, canonicalSecurityId = snapshot.CanonicalSecurityId, round = snapshot.Rounds, status = snapshot.Frozen ? "frozen" : "collecting", frozenHash = snapshot.FrozenHash, observedAtMs = snapshot.ObservedAt.ToUnixTimeMilliseconds(), freshness = snapshot.Failures.Count > 0 ? "partial" : "collected", consistency = "native_process_account_epoch_client_connection", fieldCoverage = new { fieldsIncluded = fields, fieldDirectory = Bounded(snapshot.Fields.Select(f => new { f.category, f.key }).Distinct().Take(100), 8192), fieldCount = snapshot.Fields.Count }, categoryCoverage = required.Select(c => new { category = c, status = snapshot.Fields.Any(f => f.category == c) ? "partial" : "unavailable" }).ToArray(), sourcesIncluded = sources, sourceCount = snapshot.Sources.Count, sourceCoverageTruncated = sources.Length < snapshot.Sources.Count, failuresIncluded = failures, failureCount = snapshot.Failures.Count, failureCoverageTruncated = failures.Length < snapshot.Failures.Count, questionResults = Bounded(snapshot.Questions, 8192), roundsUsed = snapshot.Rounds, remainingRounds = MaxRounds - snapshot.Rounds, remainingReaderCalls = MaxReaderCalls - snapshot.ReaderCalls, stopReason = snapshot.StopReason }, metadata: new CapabilityContextMetadata { StateKind = "galvaria.equity_research_snapshot", Source = "local_snapshot", Freshness = "fresh", ObservedAtMs = snapshot.ObservedAt.ToUnixTimeMilliseconds() });
    }
    /// <summary>
    /// Takes items in order until the next would exceed the byte budget, then stops, so a later
    /// smaller item is not considered; empty input or an oversized first item gives an empty array.
    /// </summary>
    private static T[] Bounded<T>(IEnumerable<T> items, int budget)
    {
        List<T> selected = []; var used = 0;
        foreach (var item in items)
        {
            var bytes = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(item)); if (used + bytes > budget) break;
            selected.Add(item); used += bytes;
        }
        return selected.ToArray();
    }
    /// <summary>
    /// One flattened value; lowercase member names are the JSON names callers see, and locator is
    /// unique within a snapshot.
    /// </summary>
    private sealed record Leaf(string locator, string key, string category, JsonElement value, string period, string source, string unit, string canonicalSecurityId = null);
    /// <summary>
    /// Mutable research state, changed only while the semaphore is held; the map holding it is
    /// guarded by the gate.
    /// </summary>
    private sealed class Snapshot
    {
        public required string Id, CanonicalSecurityId, Ticker;
        /// <summary>
        /// Deadline is fixed eight minutes after creation and checked by Advance and Finalize.
        /// </summary>
        public DateTimeOffset ObservedAt = DateTimeOffset.UtcNow, Deadline = DateTimeOffset.UtcNow.AddMinutes(8);
        /// <summary>
        /// Bytes sums serialized leaf sizes for the 2 MiB cap; ExternalRequests counts Datahub
        /// calls against the cap of 40.
        /// </summary>
        public int Bytes, ReaderCalls, Rounds, ExternalRequests;
        public bool EvidenceRead, Frozen; public string StopReason, FrozenHash;
        public readonly List<Leaf> Fields = []; public readonly List<object> Sources = [], Failures = [], Questions = [];
        /// <summary>
        /// Maps a serialized read query to the offset its next page must use.
        /// </summary>
        public readonly Dictionary<string, int> Pages = new(StringComparer.Ordinal);
    }
}
