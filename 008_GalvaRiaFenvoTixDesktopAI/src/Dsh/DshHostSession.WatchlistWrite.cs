/*
 * Handles host requests that add, remove or reorder watchlist securities. Each request is strictly
 * validated, each security is resolved through a host search with bounded parallelism, and the
 * user must confirm before anything is written. Confirmation and writing run under
 * _watchlistSerial, and CheckIdentity is called between the awaited steps. Add and remove report a
 * failure per security next to their counts, while reorder fails the whole request if any item
 * does not resolve. Each timeout is applied through a linked CancellationTokenSource: a deadline
 * becomes host_watchlist_timeout, while cancellation by the caller propagates as an exception.
 */
using System.Text.Json;
using GalvaRia.Business;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    private static readonly string[] LayoutPositions = ["top", "bottom", "left", "right"];
    /// <summary>
    /// Pairs each wire color name with a numeric index.
    /// </summary>
    private static readonly (string Wire, int Index)[] MarkColors =
    [
        ("red", 0), ("orange", 1), ("yellow", 2), ("cyan", 3), ("blue", 4), ("darkblue", 5),
        ("purple", 6), ("green", 7), ("emerald", 8)
    ];
    /// <summary>
    /// Holds five of the names in MarkColors.
    /// </summary>
    private static readonly string[] WritableMarkColors = ["red", "orange", "blue", "green", "purple"];

    /// <summary>
    /// Internal and not readonly, so code in the same assembly can replace this value.
    /// </summary>
    internal static TimeSpan ActionConfirmTimeout = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan RuntimeSnapshotDebounce = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// An AsyncLocal value flows with the current async execution context rather than with the
    /// thread.
    /// </summary>
    private static readonly AsyncLocal<FrameCheck> _frameCheck = new();

    internal static TimeSpan WatchlistReadTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Bounds the whole resolution phase for a request, not each single search.
    /// </summary>
    internal static TimeSpan WatchlistSearchPhaseTimeout = TimeSpan.FromSeconds(30);
    internal static TimeSpan WatchlistConfirmTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Bounds each single add or remove, and the whole reorder call.
    /// </summary>
    internal static TimeSpan WatchlistWriteTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Returns null when the property is missing or is not a string; for example, {"a":1} with name
    /// "a" gives null.
    /// </summary>
    internal static string? ReadStringProperty(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Adapts delegates to IDshHostRequestApi. UnavailableError defaults to host_api_not_supported.
    /// </summary>
    private sealed record RequestHandler(
        string Name,
        Func<bool> Available,
        Func<JsonElement, CancellationToken, Task<object>> Handle,
        string UnavailableError = "host_api_not_supported")
        : IDshHostRequestApi
    {
        public bool IsAvailable() => Available();

        public Task<object> HandleAsync(JsonElement parameters, CancellationToken token) => Handle(parameters, token);
    }
    private sealed partial record SubscriptionHandler(
        string Name,
        Func<bool> IsAvailable,
        Func<DshFramedConnection, string, JsonElement, CancellationToken, Task> HandleAsync);

    /// <summary>
    /// When removing is true this removes securities, otherwise it adds them. A security that fails
    /// to resolve or write goes to the failed list without stopping the others.
    /// </summary>
    private async Task<object> MutateWatchlistAsync(JsonElement parameters, bool removing, CancellationToken token)
    {
        if (!IsWatchlistWriteAvailable() || _sources.WatchlistWrite is not { } write || _sources.WatchlistConfirmation is not { } confirmation)
            return DshHostApi.Fail("host_api_not_supported");
        // The parameters must be an object whose only property is securities.
        if (!IsExactObject(parameters, "securities") || !parameters.TryGetProperty("securities", out var values) ||
            values.ValueKind is not JsonValueKind.Array)
            return WatchlistFail("host_watchlist_invalid_request");
        // The size limit is checked before the empty check, and both run before any element is
        // parsed.
        if (values.GetArrayLength() > MaxWatchlistSecurities)
            return WatchlistFail("host_watchlist_limit_exceeded");
        if (values.GetArrayLength() == 0)
            return WatchlistFail("host_watchlist_invalid_request");

        var requested = new List<DshRealtimeSecurity>();
        var seen = new HashSet<(string Market, string Code)>();
        foreach (var value in values.EnumerateArray())
        {
            // One malformed element rejects the whole request. Duplicates are dropped silently, so
            // [A, A] asks for A once.
            if (!IsExactObject(value, "market", "code") || !DshHostApi.TryReadSecurity(value, out var security))
                return WatchlistFail("host_watchlist_invalid_request");
            if (seen.Add((security.Market, security.Code)))
                requested.Add(security);
        }

        var failed = new List<object>();
        var logged = new HashSet<string>(StringComparer.Ordinal);
        var resolved = new List<DshWatchlistCandidate>();
        // The outcomes array lines up index by index with requested.
        var outcomes = await ResolveWatchlistTargetsAsync(requested, token).ConfigureAwait(false);
        for (var index = 0; index < requested.Count; index++)
            if (outcomes[index].Candidate is { } candidate) resolved.Add(candidate);
            else Fail(FailureCode(requested[index].Market, requested[index].Code), outcomes[index].Error);
        // When nothing resolves, the result is a success with zero counts and the failures,
        // without confirming or taking the lock.
        if (resolved.Count == 0)
            return removing
                ? DshHostApi.Ok(new { removed = 0, absent = 0, failed })
                : DshHostApi.Ok(new { added = 0, existed = 0, failed });

        // Serializes this request against other watchlist writes; the lock is released in the
        // finally block.
        await _watchlistSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            CheckIdentity(token);
            using var confirmDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            confirmDeadline.CancelAfter(WatchlistConfirmTimeout);
            DshWatchlistConfirmResult result;
            try
            {
                // WaitAsync on the same token stops waiting at the deadline even if the confirmer
                // ignores its token.
                result = await confirmation.ConfirmAsync(resolved, IsIdentityCurrent, confirmDeadline.Token, removing)
                    .WaitAsync(confirmDeadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Reached only while the caller's token is not cancelled, so the confirm deadline
                // fired.
                return WatchlistFail("host_watchlist_timeout");
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // Any other error from the confirmer counts as missing confirmation.
                return WatchlistFail("host_watchlist_confirmation_required");
            }
            // A result that arrives as the deadline fires still counts as a timeout.
            if (confirmDeadline.IsCancellationRequested)
                return WatchlistFail("host_watchlist_timeout");
            CheckIdentity(token);
            if (result == DshWatchlistConfirmResult.Cancelled)
                return WatchlistFail("host_watchlist_cancelled");
            if (result != DshWatchlistConfirmResult.Confirmed)
                return WatchlistFail("host_watchlist_confirmation_required");

            // When removing, added counts removed entries and existed counts absent ones; both are
            // renamed in the result.
            var added = 0; var existed = 0;
            var stopped = false;
            foreach (var candidate in resolved)
            {
                // After one write times out, the remaining candidates are reported as timeouts
                // without being tried. With three candidates and a timeout on the second, the
                // first is counted and the second and third fail.
                if (stopped) { Fail(FailureCode(candidate.Market, candidate.Code), "host_watchlist_timeout"); continue; }
                CheckIdentity(token);
                // Each candidate gets its own WatchlistWriteTimeout.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(WatchlistWriteTimeout);
                try
                {
                    if (removing)
                    {
                        switch (await write.RemoveAsync(candidate, true, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false))
                        {
                            case DshWatchlistRemoveOutcome.Removed: added++; break;
                            case DshWatchlistRemoveOutcome.NotInWatchlist: existed++; break;
                            default: Fail(FailureCode(candidate.Market, candidate.Code), "host_watchlist_remove_failed"); break;
                        }
                    }
                    else
                    {
                        switch (await write.AddAsync(candidate, true, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false))
                        {
                            case DshWatchlistAddOutcome.Added: added++; break;
                            case DshWatchlistAddOutcome.AlreadyExists: existed++; break;
                            case DshWatchlistAddOutcome.CapacityExceeded:
                                Fail(FailureCode(candidate.Market, candidate.Code), "host_watchlist_capacity_exceeded"); break;
                            default: Fail(FailureCode(candidate.Market, candidate.Code), "host_watchlist_add_failed"); break;
                        }
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // Stops further writes only on a per-write deadline, never on caller
                    // cancellation, which propagates.
                    stopped = true;
                    Fail(FailureCode(candidate.Market, candidate.Code), "host_watchlist_timeout");
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // Other write errors record a failure, and the loop goes on with the next
                    // candidate.
                    Fail(FailureCode(candidate.Market, candidate.Code), removing ? "host_watchlist_remove_failed" : "host_watchlist_add_failed");
                }
                CheckIdentity(token);
            }
            return removing ? DshHostApi.Ok(new { removed = added, absent = existed, failed }) : DshHostApi.Ok(new { added, existed, failed });
        }
        finally { _watchlistSerial.Release(); }

        // Every failure is recorded, but each distinct error code is logged once per request, so
        // five not-found securities give five entries and one log line.
        void Fail(string code, string error)
        {
            failed.Add(new { code, error });
            if (logged.Add(error))
                LogHostError(error);
        }
    }

    /// <summary>
    /// Moves the given securities to first or last place, or before or after an anchor. Unlike add
    /// and remove, duplicates are rejected, and any resolution failure fails the whole request.
    /// </summary>
    private async Task<object> ReorderWatchlistAsync(JsonElement parameters, CancellationToken token)
    {
        if (!IsWatchlistReorderAvailable() || _sources.WatchlistWrite is not { } write || _sources.WatchlistConfirmation is not { } confirmer)
            return DshHostApi.Fail("host_api_not_supported");
        if (parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("position", out var positionValue) ||
            positionValue.ValueKind != JsonValueKind.String)
            return WatchlistFail("host_watchlist_invalid_request");
        var position = positionValue.GetString();
        WatchListPlacement? placement = position switch
        {
            "first" => WatchListPlacement.First,
            "last" => WatchListPlacement.Last,
            "before" => WatchListPlacement.Before,
            "after" => WatchListPlacement.After,
            _ => null
        };
        // The anchor property is required for before and after and forbidden for first and last.
        // The array must hold between one and MaxWatchlistSecurities items.
        var anchored = placement is WatchListPlacement.Before or WatchListPlacement.After;
        if (placement is null ||
            !IsExactObject(parameters, anchored ? ["securities", "position", "anchor"] : ["securities", "position"]) ||
            !parameters.TryGetProperty("securities", out var values) ||
            values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() is < 1 or > MaxWatchlistSecurities)
            return WatchlistFail("host_watchlist_invalid_request");

        var requested = new List<DshRealtimeSecurity>();
        var seen = new HashSet<(string Market, string Code)>();
        foreach (var value in values.EnumerateArray())
        {
            // A repeated security rejects the request here rather than being dropped.
            if (!IsExactObject(value, "market", "code") || !DshHostApi.TryReadSecurity(value, out var security) ||
                !seen.Add((security.Market, security.Code)))
                return WatchlistFail("host_watchlist_invalid_request");
            requested.Add(security);
        }
        // Anchor is part of the same resolution and identity-confirmation phase as the moved
        // securities.
        if (anchored)
        {
            // GetProperty cannot miss here because the exact-object check above required anchor.
            // The seen check also rejects an anchor that is one of the moved securities.
            var anchorValue = parameters.GetProperty("anchor");
            if (!IsExactObject(anchorValue, "market", "code") || !DshHostApi.TryReadSecurity(anchorValue, out var anchor) ||
                !seen.Add((anchor.Market, anchor.Code)))
                return WatchlistFail("host_watchlist_invalid_request");
            // The anchor is appended last, so its resolution sits at index ^1.
            requested.Add(anchor);
        }
        var resolved = await ResolveWatchlistTargetsAsync(requested, token).ConfigureAwait(false);
        // Reports the error of the first failed item in request order.
        if (resolved.Any(item => item.Candidate is null))
            return WatchlistFail(resolved.First(item => item.Candidate is null).Error);
        // Taking the first array-length entries leaves out the anchor. With two securities and an
        // anchor, resolved has three entries: candidates is the first two and the anchor is
        // resolved[2].
        var candidates = resolved.Take(values.GetArrayLength()).Select(item => item.Candidate!).ToArray();
        var anchorCandidate = anchored ? resolved[^1].Candidate : null;

        await _watchlistSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            CheckIdentity(token);
            using var confirmDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            confirmDeadline.CancelAfter(WatchlistConfirmTimeout);
            DshWatchlistConfirmResult confirmation;
            try
            {
                confirmation = await confirmer.ConfirmReorderAsync(
                        candidates, placement.Value, anchorCandidate, IsIdentityCurrent, confirmDeadline.Token)
                    .WaitAsync(confirmDeadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                return WatchlistFail("host_watchlist_timeout");
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                return WatchlistFail("host_watchlist_confirmation_required");
            }
            CheckIdentity(token);
            // A confirmation task observing its internal deadline cannot represent user cancellation
            // and the caller-granted reorder authorization simultaneously after nondeterministic races.
            if (confirmDeadline.IsCancellationRequested)
                return WatchlistFail("host_watchlist_timeout");
            if (confirmation == DshWatchlistConfirmResult.Cancelled)
                return WatchlistFail("host_watchlist_cancelled");
            if (confirmation != DshWatchlistConfirmResult.Confirmed)
                return WatchlistFail("host_watchlist_confirmation_required");

            // One deadline covers the whole reorder call.
            using var writeDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            writeDeadline.CancelAfter(WatchlistWriteTimeout);
            try
            {
                var reorder = write.ReorderAsync(
                    candidates, placement.Value, anchorCandidate, IsIdentityCurrent, writeDeadline.Token);
                // Runs only when the reorder task faults and reads its exception. If the WaitAsync
                // below stops waiting at the deadline, a later fault is then still observed.
                _ = reorder.ContinueWith(task => _ = task.Exception, CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                var result = await reorder.WaitAsync(writeDeadline.Token).ConfigureAwait(false);
                CheckIdentity(token);
                // A write that completes just as the deadline fires throws here and is reported as
                // a timeout.
                writeDeadline.Token.ThrowIfCancellationRequested();
                // An invalid anchor gets its own error code; every other failed status becomes
                // reorder_failed.
                if (!result.IsSuccess)
                    return WatchlistFail(result.Status == WatchListMutationStatus.InvalidAnchor
                        ? "host_watchlist_invalid_anchor"
                        : "host_watchlist_reorder_failed");

                // Positions are 1-based and follow the order of the returned list.
                var securities = result.Securities.Select((item, index) => new
                {
                    position = index + 1,
                    market = item.Market.ToString(),
                    code = item.Code.ToString()
                }).ToArray();
                var present = result.Securities.ToHashSet();
                // Candidates missing from the returned list go to absent. Without changes, the
                // candidates found in it go to unchanged; with changes they were moved and go to
                // neither. Membership follows Security's equality.
                var unchanged = candidates
                    .Where(item => !result.HasChanges && present.Contains(new Security(Market.Parse(item.Market), item.Code)))
                    .Select(item => new { item.Market, item.Code })
                    .ToArray();
                var absent = candidates
                    .Where(item => !present.Contains(new Security(Market.Parse(item.Market), item.Code)))
                    .Select(item => new { item.Market, item.Code })
                    .ToArray();
                return DshHostApi.Ok(new { securities, unchanged, absent });
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Identity is still checked before the timeout is reported.
                CheckIdentity(token);
                return WatchlistFail("host_watchlist_timeout");
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                CheckIdentity(token);
                return WatchlistFail("host_watchlist_reorder_failed");
            }
        }
        finally { _watchlistSerial.Release(); }
    }

    /// <summary>
    /// True only for an object whose property names are exactly the given set, with none missing,
    /// extra or repeated. For names market and code, {"market","code"} passes, while {"market"},
    /// {"market","code","x"} and a repeated code all fail.
    /// </summary>
    private static bool IsExactObject(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
            if (!names.Contains(property.Name) || !seen.Add(property.Name)) return false;
        return seen.Count == names.Length;
    }

    /// <summary>
    /// For example, market "M" and code "C1" give "M:C1".
    /// </summary>
    private static string FailureCode(string market, string code) => market + ":" + code;

    /// <summary>
    /// Resolves every security, with at most WatchlistSearchParallelism searches at a time. Results
    /// keep the input order.
    /// </summary>
    private async Task<WatchlistResolution[]> ResolveWatchlistTargetsAsync(
        IReadOnlyList<DshRealtimeSecurity> requested, CancellationToken token)
    {
        var resolutions = new WatchlistResolution[requested.Count];
        // Every slot starts as a timeout, so items the phase deadline cuts off keep this error.
        Array.Fill(resolutions, new WatchlistResolution(null, "host_watchlist_timeout"));
        using var phase = CancellationTokenSource.CreateLinkedTokenSource(token);
        phase.CancelAfter(WatchlistSearchPhaseTimeout);
        using var slots = new SemaphoreSlim(WatchlistSearchParallelism);
        // A bounded partition preserves input order and write behavior while avoiding a blocking
        // external search for every item or serializing an otherwise independent candidate set.
        await Task.WhenAll(requested.Select(async (security, index) =>
        {
            // A security whose slot wait or search the phase deadline, not the caller, stops keeps
            // its prefilled timeout.
            try
            {
                await slots.WaitAsync(phase.Token).ConfigureAwait(false);
                try { resolutions[index] = await ResolveWatchlistTargetAsync(security, phase.Token).ConfigureAwait(false); }
                finally { slots.Release(); }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        })).ConfigureAwait(false);
        // Makes caller cancellation surface as an exception even when every search had already
        // finished.
        token.ThrowIfCancellationRequested();
        return resolutions;
    }

    /// <summary>
    /// Looks up one security by its code and accepts it only when exactly one match has the same
    /// market and code.
    /// </summary>
    private async Task<WatchlistResolution> ResolveWatchlistTargetAsync(
        DshRealtimeSecurity security, CancellationToken token)
    {
        var (error, matches) = await SearchHostSecurityMatchesAsync(security.Code, MinimumSearchCandidates, token)
            .ConfigureAwait(false);
        // Any search error maps to search_failed, whatever matches came back.
        if (error is not null) return new WatchlistResolution(null, "host_watchlist_search_failed");
        // Distinct collapses equal matches. One exact match becomes a candidate with an empty
        // error, and two distinct exact matches are reported as ambiguous.
        var exactMatches = matches.Where(m => m.Market == security.Market && m.Code == security.Code)
            .Distinct().ToArray();
        return exactMatches.Length switch
        {
            0 => new WatchlistResolution(null, "host_watchlist_security_not_found"),
            1 => new WatchlistResolution(new DshWatchlistCandidate(
                exactMatches[0].Market, exactMatches[0].Code, exactMatches[0].Name, exactMatches[0].AssetType), ""),
            _ => new WatchlistResolution(null, "host_watchlist_security_ambiguous")
        };
    }
}
