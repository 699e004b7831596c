/*
 * Serves one plugin connection's market-data and host-context requests: editing the watchlist
 * header, realtime and trend subscriptions, one-shot realtime reads, the runtime-context push
 * topic and security search. A header edit takes `_actionSerial`, reads a snapshot, plans the new
 * field order with PlanHeaderFields, asks the user to confirm, then saves with a 10-second limit.
 * A subscription is checked by TryReadRealtimeRequest and registered as a RealtimeLease in
 * `_realtime` under `_realtimeGate`. A background pump per lease then writes the snapshot,
 * subscribe result, delta and gap frames, and StopRealtime or StopAllRealtime end leases. The
 * runtime topic builds a snapshot whose revision is held in `_frameCheck` and compared with the
 * live source before each write.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using GalvaRia.Interface.AI;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

// ─────────────────────────── session ───────────────────────────

/// <summary>
/// 单个插件连接的会话。连接级只读流内部建租约；写操作经
/// <c>actionConfirmation</c> 确认。会话关闭时撤租所有 stream 并停止推送。
/// </summary>
internal sealed partial class DshHostSession
{
    /// <summary>
    /// Any missing header source, unavailable confirmation, key outside
    /// `action`/`fieldId`/`fieldIds`/`position` or unknown action ends here with one generic
    /// failure, before the serial lock is taken.
    /// </summary>
    private async Task<object?> UpdateQuoteHeaderAsync(JsonElement input, CancellationToken token)
    {
        if (_sources.QuoteHeader is not { } source
            || _sources.ActionConfirmation is not { IsAvailable: true } confirmation
            || !IsObjectOf(input, ["action"], ["fieldId", "fieldIds", "position"])
            || !DshHostApi.TryReadString(input, "action", 24, out var action)
            || action is not ("update" or "reorder" or "addField" or "removeField"))
            return DshHostApi.Fail("host_quote_header_invalid_request");

        // The wait sits before the try, so a cancelled wait never releases a slot it did not get.
        // Holding the slot keeps this read, plan, confirm and save sequence from interleaving with
        // another action on this session.
        await _actionSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var snapshot = await source.ReadAsync(IsIdentityCurrent, token).ConfigureAwait(false);
            if (snapshot is null) return DshHostApi.Fail("host_quote_header_unavailable");
            var current = snapshot.Fields.Select(static field => field.Id).ToArray();
            // Ids must be unique to plan by id: a current header of [3,5,3] gives 2 distinct ids
            // against length 3 and is rejected.
            if (current.Distinct().Count() != current.Length)
                return DshHostApi.Fail("host_quote_header_ambiguous_fields");

            var desired = PlanHeaderFields(input, action, current, snapshot.Catalog);
            // The planned fields plus the snapshot's structural count must exceed one; for
            // example, one desired field with a structural count of 0 is refused.
            if (desired is null || desired.Count + snapshot.StructuralCount <= 1)
                return DshHostApi.Fail("host_quote_header_invalid_fields");
            // An unchanged order returns success with `changed = false` and never shows the
            // confirmation prompt.
            if (current.SequenceEqual(desired)) return DshHostApi.Ok(new { success = true, changed = false });

            // Every desired id comes from the catalog or the current fields, so the `labels[id]`
            // lookup below finds a key; when an id appears twice, the first name wins.
            var labels = snapshot.Fields.Concat(snapshot.Catalog)
                .GroupBy(field => field.Id)
                .ToDictionary(fields => fields.Key, fields => fields.First().Name);
            var confirmed = await ConfirmActionAsync(
                confirmation, "修改自选表头",
                "确认将自选表头保存为以下字段顺序？",
                [.. desired.Select(id => labels[id])], token,
                GalvaRiaOverlayTone.Neutral).ConfigureAwait(false);
            // A non-null result from the confirmation step means the user did not approve, and it
            // is reported as a failure of the header write.
            if (confirmed is not null) return OperationFailure(HeaderWriteApi, confirmed);

            // A false result from SaveAsync is reported as `host_quote_header_changed`; any
            // timeout or fault becomes `host_quote_header_timeout` or `host_quote_header_failed`
            // through RunHostOperationAsync.
            return await RunHostOperationAsync(HeaderWriteApi, TimeSpan.FromSeconds(10),
                "host_quote_header_timeout", "host_quote_header_failed",
                async deadline => await source.SaveAsync(
                        snapshot, desired, IsIdentityCurrent, deadline).ConfigureAwait(false)
                    ? DshHostApi.Ok(new { success = true, changed = true, fieldIds = desired })
                    : DshHostApi.Fail("host_quote_header_changed"),
                token).ConfigureAwait(false);
        }
        finally
        {
            _actionSerial.Release();
        }
    }

    /// <summary>
    /// Returns the full new id order, or null for any rule break. Ids are valid only if they appear
    /// in the catalog or the current header.
    /// </summary>
    private static List<int>? PlanHeaderFields(JsonElement input, string action, int[] current,
        IReadOnlyList<DshHeaderField> catalog)
    {
        var next = current.ToList();
        var knownIds = catalog.Select(field => field.Id).Concat(current).ToHashSet();
        if (action is "update" or "reorder")
        {
            // `update` and `reorder` accept only `action` and `fieldIds`, and the array must hold
            // 1 to 100 entries.
            if (!IsObjectOf(input, ["action", "fieldIds"], []) || !input.TryGetProperty("fieldIds", out var values)
                || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() is > 100 or 0) return null;
            next.Clear();
            foreach (var value in values.EnumerateArray())
            {
                // Each entry must be an Int32, a known id and not yet listed; one bad entry
                // rejects the whole request.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var id)
                    || !knownIds.Contains(id) || next.Contains(id)) return null;
                next.Add(id);
            }
            // reorder 只转排已有字段：增删必须经 addField/removeField 的稳定语义。
            return action == "reorder" && !current.ToHashSet().SetEquals(next) ? null : next;
        }

        // `addField` may also carry `position`, while `removeField` takes no other key. The
        // default 0 makes a missing `fieldId` fail the positive check.
        if ((action == "addField"
                ? !IsObjectOf(input, ["action", "fieldId"], ["position"])
                : !IsObjectOf(input, ["action", "fieldId"], []))
            || !DshHostApi.TryReadOptionalInt(input, "fieldId", 0, out var fieldId) || fieldId <= 0)
            return null;
        if (action == "removeField")
        {
            // Removal needs at least two fields and the id present: removing 7 from [7] returns
            // null, and removing it from [4,7] gives [4].
            return next.Count > 1 && next.Remove(fieldId) ? next : null;
        }
        // Adding is capped at 100 fields and needs a known, absent id. `position` runs from -1 to
        // Count: with [1,2,3], 0 puts the id first, 3 or the default -1 appends, and 4 is refused.
        if (next.Count >= 100 || !knownIds.Contains(fieldId) || next.Contains(fieldId)
            || !DshHostApi.TryReadOptionalInt(input, "position", -1, out var position)
            || position < -1 || position > next.Count) return null;
        next.Insert(position < 0 ? next.Count : position, fieldId);
        return next;
    }

    /// <summary>
    /// Securities and fields are read from one parameters object. `error` starts as the generic
    /// invalid code and changes only for limits or a message from TryReadSecurities.
    /// </summary>
    private static bool TryReadRealtimeRequest(JsonElement parameters,
        out List<DshRealtimeSecurity> securities, out List<uint> fields, out string error)
    {
        securities = [];
        fields = [];
        error = "host_realtime_invalid_request";
        if (parameters.ValueKind != JsonValueKind.Object
            || !parameters.TryGetProperty("securities", out var rawSecurities)
            || rawSecurities.ValueKind != JsonValueKind.Array
            || !parameters.TryGetProperty("fields", out var rawFields)
            || rawFields.ValueKind != JsonValueKind.Array) return false;
        // Size limits are checked before emptiness, so 101 securities report
        // `host_realtime_limit_exceeded` rather than invalid.
        if (rawSecurities.GetArrayLength() > 100 || rawFields.GetArrayLength() > 32)
        {
            error = "host_realtime_limit_exceeded";
            return false;
        }
        // Empty arrays are invalid requests, not limit errors.
        if (rawSecurities.GetArrayLength() == 0 || rawFields.GetArrayLength() == 0) return false;
        if (!DshHostApi.TryReadSecurities(rawSecurities, 100, "host_realtime",
                out securities, out error)) return false;
        // Field codes must be nonzero UInt32 values; duplicates are dropped and the order of first
        // appearance kept, so [5,9,5] becomes [5,9].
        foreach (var item in rawFields.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetUInt32(out var field)
                || field == 0) return false;
            if (!fields.Contains(field)) fields.Add(field);
        }
        // Securities with the same Key collapse to the first one after TryReadSecurities has
        // checked them.
        securities = securities.DistinctBy(item => item.Key).ToList();
        return true;
    }

    private Task SubscribeRealtimeAsync(DshFramedConnection connection, string subscribeId,
        JsonElement root, CancellationToken token) =>
        SubscribeMarketAsync(connection, subscribeId, root, token, isTrend: false);

    private Task SubscribeTrendAsync(DshFramedConnection connection, string subscribeId,
        JsonElement root, CancellationToken token) =>
        SubscribeMarketAsync(connection, subscribeId, root, token, isTrend: true);

    /// <summary>
    /// Shared by realtime and trend subscriptions. Every refusal is sent as a `subscribe_result`
    /// frame rather than thrown.
    /// </summary>
    private async Task SubscribeMarketAsync(DshFramedConnection connection, string subscribeId,
        JsonElement root, CancellationToken token, bool isTrend)
    {
        // A missing `parameters` leaves a default element whose kind is Undefined, so
        // TryReadRealtimeRequest fails before the GetProperty call below can run.
        var rawParameters = DshHostApi.TryReadProperty(root, "parameters", out var parameters)
            ? parameters
            : default;
        // For trend, exactly one raw security entry is needed and `tradeClass` must be 1. The
        // default is 1 except when `api` is `SubscribeTrend`, where it is 0, so that api must send
        // `tradeClass: 1` explicitly. A failed trend request always reports
        // `host_trend_invalid_request`.
        if (TryReadRealtimeRequest(rawParameters, out var securities, out var fields, out var error)
            && subscribeId.Length <= MaxPushSubscriptions
            && (!isTrend || (rawParameters.GetProperty("securities").GetArrayLength() == 1
                && DshHostApi.TryReadOptionalInt(rawParameters, "tradeClass",
                    RequiredString(root, "api") != "SubscribeTrend" ? 1 : 0, out var tradeClass)
                && tradeClass == 1)))
        { }
        else
        {
            await SendAsync(connection, new
            {
                type = "subscribe_result",
                subscribeId,
                success = false,
                errorMsg = isTrend ? "host_trend_invalid_request" : error
            }, token).ConfigureAwait(false);
            return;
        }
        // Reusing an id replaces whatever ran under it: the old realtime lease, push topic and
        // draw-line stream are all stopped first.
        StopRealtime(subscribeId);
        // 复用同一 requestId 同样撤销旧推送路径的租约，不能只撤旧 Pull 流。
        StopPushTopic(subscribeId);
        StopDrawLine(subscribeId);
        RealtimeLease? lease;
        // A closed session, a missing scope or 64 active leases refuses the new lease. The check
        // and the insert share one lock, so the cap cannot be overshot.
        lock (_realtimeGate)
        {
            if (_realtimeClosed || _realtimeScope is null || _realtime.Count >= 64)
                lease = null;
            else _realtime.Add(subscribeId, lease = new(subscribeId, securities, fields));
        }
        if (lease is null)
        {
            await SendAsync(connection, new
            {
                type = "subscribe_result", subscribeId, success = false,
                errorMsg = "host_realtime_limit_exceeded"
            }, token).ConfigureAwait(false);
            return;
        }

        // stream 名带代号：旧流被丢弃的异步清理不会触碰本订阅名下的新流。
        var streamId = subscribeId + "/" + lease.Generation;
        try
        {
            // A subscription error or a thrown Subscribe call only interrupts the lease, and the
            // pump turns that into a failure or gap frame for the plugin.
            var subscription = isTrend
                ? _realtimeScope!.SubscribeTrend(streamId, securities[0], fields,
                    lease.Push, _ => lease.Interrupt())
                : _realtimeScope!.Subscribe(streamId, securities, fields, lease.Push,
                    _ => lease.Interrupt());
            lease.Attach(subscription);
        }
        catch (Exception)
        {
            lease.Interrupt();
        }

        // Finished pump tasks are pruned while the new one is added. Task.Run gets
        // CancellationToken.None so the pump always starts and its finally block always runs.
        lock (_realtimeGate)
        {
            _realtimePumps.RemoveAll(task => task.IsCompleted);
            _realtimePumps.Add(Task.Run(() => PumpRealtimeLeaseAsync(
                connection, lease, token, isTrend), CancellationToken.None));
        }
        // The pump's finally calls TrySetResult on Started, so this await ends even when the pump
        // fails or the lease stops early.
        await lease.Started.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// CheckIdentity runs before the lock. A write is allowed only while the lease is not stopped,
    /// has no gap unless the frame is terminal, and is still the registered lease for its id.
    /// </summary>
    private bool CanWriteRealtime(RealtimeLease lease, CancellationToken token,
        bool terminal)
    {
        CheckIdentity(token);
        lock (_realtimeGate) return !lease.Stopped && (terminal || !lease.HasGap)
            && _realtime.TryGetValue(lease.SubscribeId, out var current)
            && ReferenceEquals(current, lease);
    }

    /// <summary>
    /// `sequence` is local to one pump, so each subscription numbers its own frames from 0.
    /// </summary>
    private async Task PumpRealtimeLeaseAsync(DshFramedConnection connection,
        RealtimeLease lease, CancellationToken token, bool isTrend)
    {
        long sequence = 0;
        try
        {
            try
            {
                // Trend leases hand the whole stream to PumpPushAsync and skip the baseline and
                // queue loop below.
                if (isTrend) { await WriteThreadTrendAsync(connection, lease, token).ConfigureAwait(false); return; }
                // 租约已有间隙或已停止则不再读基线。
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lease.StopToken);
                // The baseline read ends at 10 seconds, at session cancellation or when the lease
                // stops, whichever comes first.
                deadline.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    if (!lease.HasGap && !lease.Stopped)
                    {
                        // WaitAsync on the same token makes the await end at the deadline even if
                        // the feed call ignores its token.
                        var baselineRead = _realtimeFeed.RequestAsync(
                            lease.Securities, lease.Fields, deadline.Token).WaitAsync(deadline.Token);
                        // 撤流会让底层请求永不完成，悬垂读取必须自己撞死线、让 Task 侧观察异常。
                        if (await Task.WhenAny(baselineRead, lease.Interrupted.Task).ConfigureAwait(false) == baselineRead)
                        {
                            var snapshot = await baselineRead.ConfigureAwait(false);
                            // The checks are repeated because a gap or stop can arrive while the
                            // read is in flight, and a snapshot must not follow either.
                            if (!lease.HasGap && !lease.Stopped)
                                await WriteTopicAsync(connection, "snapshot", DshRealtimeFeed.Complete(
                                    lease.Securities, lease.Fields, snapshot)).ConfigureAwait(false);
                        }
                        else
                        {
                            // The interrupt won the race, so the pending read is cancelled.
                            await deadline.CancelAsync().ConfigureAwait(false);
                            // 取消后等待底层读取结束再返回，不留下无人观察的请求。
                            try { await baselineRead.ConfigureAwait(false); }
                            catch (OperationCanceledException) when (deadline.IsCancellationRequested) { }
                        }
                    }
                }
                catch (DshFrameTooLargeException) { throw; }
                catch (OperationCanceledException)
                    when (token.IsCancellationRequested || lease.Stopped) { throw; }
                catch (Exception)
                {
                    lease.Interrupt();
                }

                // A stopped lease writes nothing more; the finally block below does the cleanup.
                if (lease.Stopped) return;
                // A successful subscribe result goes out only after the baseline snapshot, so the
                // plugin sees the snapshot first.
                if (!lease.HasGap)
                    await WriteSubscribeResultAsync(connection, lease, token, success: true).ConfigureAwait(false);
                // WaitToReadAsync throws when StopToken fires, and the outer filter swallows that
                // because the lease is then stopped.
                while (!lease.HasGap && await lease.Queue.Reader.WaitToReadAsync(lease.StopToken).ConfigureAwait(false))
                {
                    while (!lease.HasGap && lease.Queue.Reader.TryRead(out var payload))
                    {
                        // Deltas are trimmed to the lease's securities and fields; an empty result
                        // writes no frame and leaves the sequence unchanged.
                        var delta = DshRealtimeFeed.Filter(lease.Securities, lease.Fields,
                            (IReadOnlyDictionary<string, Dictionary<string, object?>>)payload);
                        if (delta.Count == 0) continue;
                        // At 9007199254740990 the lease is interrupted instead of writing, which
                        // ends both loops and leads to a gap frame.
                        if (sequence >= 9007199254740990L) lease.Interrupt();
                        else await WriteTopicAsync(connection, "delta", delta).ConfigureAwait(false);
                    }
                }
                if (lease.HasGap && !lease.Stopped)
                {
                    // 先撤信号再写 gap。
                    lease.ReleaseHandle();
                    await WriteTopicAsync(connection, "gap", new Dictionary<string, Dictionary<string, object?>>()).ConfigureAwait(false);
                    // If Started has not completed yet, a failure result follows the gap.
                    if (!lease.Started.Task.IsCompleted)
                        await WriteSubscribeResultAsync(connection, lease, token, success: false).ConfigureAwait(false);
                }
            }
            catch (DshFrameTooLargeException sized)
            {
                // An oversized frame is logged with its length and subscription id, then handled
                // below.
                LogOversizedPush(sized.Length, lease.SubscribeId);
                try
                {
                    // 单帧超限按 gap 处置。
                    if (lease.Started.Task.IsCompleted && !lease.Stopped)
                    {
                        lease.Interrupt();
                        lease.ReleaseHandle();
                        await WriteGapAsync(connection, token).ConfigureAwait(false);
                    }
                    else if (!lease.Started.Task.IsCompleted)
                        await WriteSubscribeResultAsync(connection, lease, token, success: false).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (token.IsCancellationRequested || lease.Stopped) { }
                catch (Exception writeError) { _requestFailure.TrySetException(writeError); }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || lease.Stopped) { }
            catch (Exception error)
            {
                // Unexpected pump errors are recorded rather than rethrown, because nothing awaits
                // this task's result.
                _requestFailure.TrySetException(error);
            }
        }
        finally
        {
            // The removal passes this lease as the expected instance, so an old pump finishing
            // late cannot remove a newer lease registered under the same id.
            StopRealtime(lease.SubscribeId, lease);
            lease.Stop();
            lease.DisposeWaiting();
            lease.Started.TrySetResult();
        }

        // The frame writers share this pump's sequence counter, which moves only when a numbered
        // frame was written.
        async Task WriteTopicAsync(DshFramedConnection target, string kind,
            IReadOnlyDictionary<string, Dictionary<string, object?>> quotes)
        {
            // Each frame gets a fresh push scope seeded with the current sequence.
            var push = new QuotePushScope { sequence = sequence, realtime = Scope(target) };
            await push.DeliverQuotePushAsync(kind, quotes!).ConfigureAwait(false);
            // The advanced sequence is copied back so the next frame continues the count.
            sequence = push.sequence;
        }

        // A gap frame carries an empty quote map.
        Task WriteGapAsync(DshFramedConnection target, CancellationToken _) =>
            WriteTopicAsync(target, "gap", new Dictionary<string, Dictionary<string, object?>>());

        Task WriteSubscribeResultAsync(DshFramedConnection target, RealtimeLease _, CancellationToken __, bool success) =>
            Scope(target).StartPushAsync(success);

        Task WriteThreadTrendAsync(DshFramedConnection target, RealtimeLease _, CancellationToken __) =>
            new QuotePushScope { realtime = Scope(target) }.PumpPushAsync();

        // Every scope captures this pump's lease, token and trend flag.
        RealtimePushScope Scope(DshFramedConnection target) =>
            new() { connection = target, lease = lease, token = token, host = this, isTrend = isTrend };
    }

    /// <summary>
    /// With `expected` set, the entry is removed only if it is that exact instance. The lease is
    /// stopped outside the lock.
    /// </summary>
    private void StopRealtime(string subscribeId, RealtimeLease? expected = null)
    {
        RealtimeLease? lease;
        lock (_realtimeGate)
        {
            if (!_realtime.TryGetValue(subscribeId, out lease)
                || (expected is not null && !ReferenceEquals(expected, lease))) return;
            _realtime.Remove(subscribeId);
        }
        lease.Stop();
    }

    private void StopAllRealtime()
    {
        // The exchange lets only the first caller tear down; later calls return at once.
        if (Interlocked.Exchange(ref _realtimeTeardownStarted, 1) != 0) return;
        List<RealtimeLease> leases;
        lock (_realtimeGate)
        {
            // Setting `_realtimeClosed` under the lock makes later SubscribeMarketAsync calls
            // refuse new leases.
            _realtimeClosed = true;
            leases = [.. _realtime.Values];
            _realtime.Clear();
        }
        foreach (var lease in leases)
        {
            lease.Stop();
        }
    }

    private void DisposeRealtimeScope() => _realtimeScope?.Dispose();

    /// <summary>
    /// One-shot read with the same checks as a subscription but no lease; it has a 10-second limit.
    /// </summary>
    private async Task<object?> RequestRealtimeAsync(JsonElement parameters,
        CancellationToken token)
    {
        if (!TryReadRealtimeRequest(parameters, out var securities, out var fields, out var error))
            return DshHostApi.Fail(error);
        // The feed check comes after validation, so malformed input reports its own error even
        // when realtime is unsupported.
        if (_realtimeFeed is null) return DshHostApi.Fail("host_api_not_supported");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            var snapshot = await _realtimeFeed.RequestAsync(
                securities, fields, deadline.Token).ConfigureAwait(false);
            // Identity is checked again after the await, on both the success and failure paths,
            // before any result is returned.
            CheckIdentity(token);
            return DshHostApi.Ok(DshRealtimeFeed.Complete(securities, fields, snapshot));
        }
        catch (Exception)
        {
            CheckIdentity(token);
            // Every failure, timeout included, is logged and returned as `host_realtime_failed`.
            DshHostApi.LogFailure("RequestRealtimeDataAsync", "host_realtime_failed");
            return DshHostApi.Fail("host_realtime_failed");
        }
    }


    private static void LogOversizedPush(int length, string subscribeId)
        => LogHelper.Quote.LogWarn($"[Dsh] push too large: length={length}, subscribeId={subscribeId}");

    // ── 运行上下文推送（Master 订阅）──

    private void RegisterRuntimeSnapshotTopic()
    {
        // Without a runtime context source, the topic is never registered.
        var source = _sources.RuntimeContext;
        if (source is null) return;
        // The topic's builder refreshes the source before building. Its observer stores the change
        // callback in `_runtimeSnapshotSignal` so IsRuntimeSnapshotWritable can call it later.
        RegisterPushTopic(new(RuntimeSnapshotTopic,
            () => IsRuntimeSnapshotWritable(source),
            RuntimeSnapshotDebounce,
            async token =>
            {
                await source.RefreshAsync(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                return BuildRuntimeSnapshot(source);
            },
            changed => { lock (_runtimeSnapshotGate) _runtimeSnapshotSignal = changed; return source.Observe(changed); },
            PrepareRuntimeSnapshotDelivery));
    }

    /// <summary>把宿主快照改写为 <c>context</c> 请求；<c>_revision</c> 留在
    /// 帧校验侧、不进载荷。改写发生在写前检查里，<c>RefreshAsync</c> 异步间隙另行核验。</summary>
    private static PushDelivery PrepareRuntimeSnapshotDelivery(PushContext context)
    {
        // The revision is kept in `_frameCheck` for the write check and removed from the payload.
        // A missing or null revision leaves no check.
        var root = JsonNode.Parse(context.Snapshot.GetRawText())!.AsObject();
        _frameCheck.Value = root.TryGetPropertyValue(RevisionKey, out var node) && node is not null
            ? new(node.GetValue<long>()) : null;
        root.Remove(RevisionKey);
        return new(root, context.Snapshot);
    }

    /// <summary>
    /// The runtime topic is declared from the source's own availability; every other topic uses its
    /// IsAvailable delegate.
    /// </summary>
    private bool IsTopicDeclared(PushTopic topic) => topic.Name switch
    {
        RuntimeSnapshotTopic => _sources.RuntimeContext?.IsAvailable == true,
        _ => topic.IsAvailable()
    };

    /// <summary>
    /// The staged check is used at most once. With a staged revision of 5 and a live revision of 6,
    /// the callback runs to request a refresh and the write is refused.
    /// </summary>
    private bool IsRuntimeSnapshotWritable(IDshRuntimeContextSource source)
    {
        if (!source.IsAvailable) return false;
        var check = _frameCheck.Value;
        if (check is null || check.Consumed) return true;
        check.Consumed = true;
        if (check.Revision == source.Read().Revision) return true;
        // 预读陈旧：主动发起刷新，下一窗口发新修订。
        Action? signal;
        lock (_runtimeSnapshotGate) signal = _runtimeSnapshotSignal;
        signal?.Invoke();
        return false;
    }

    /// <summary>
    /// The revision is read before and after each payload build and the payload is returned once
    /// both match. With before 4 and after 5, it rebuilds from the revision-5 state, and throws
    /// after RuntimeSnapshotMaxRereads tries.
    /// </summary>
    internal static object BuildRuntimeSnapshot(IDshRuntimeContextSource source)
    {
        // 保守发布：水位确认只会把推送判陈旧，绝不把陈旧构造判新。
        var before = source.Read();
        for (int i = 0; i < RuntimeSnapshotMaxRereads; i++)
        {
            var payload = ToRuntimeSnapshotPayload(before);
            var after = source.Read();
            if (after.Revision == before.Revision) return payload;
            before = after;
        }
        throw new InvalidOperationException("Runtime context did not settle.");
    }

    /// <summary>
    /// Builds the nested payload; each section appears only when it has content.
    /// </summary>
    private static object ToRuntimeSnapshotPayload(DshRuntimeContext context)
    {
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (context.Security is { } security)
        {
            var field = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["code"] = security.Code,
                ["market"] = security.Market
            };
            // Name and security type are added only when not blank.
            if (!string.IsNullOrWhiteSpace(security.Name)) field["name"] = security.Name;
            if (!string.IsNullOrWhiteSpace(security.AssetType)) field["securityType"] = security.AssetType;
            fields["SecurityRuntimeContext"] = new Dictionary<string, object?>
            {
                ["ActivateSecurity"] = field
            };
        }

        var view = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Blank path entries are dropped and the rest joined, so ["Market", "", "Detail"] gives
        // "Market->Detail". An empty path falls back to PageKey alone.
        var route = context.PagePath.Where(item => !string.IsNullOrWhiteSpace(item)).ToArray();
        if (route.Length == 0 && !string.IsNullOrWhiteSpace(context.PageKey)) route = [context.PageKey];
        if (route.Length > 0) view["PageRoute"] = string.Join("->", route);
        if (context.Widgets.Count > 0)
            view["PageLayout"] = context.Widgets.Select(widget => new Dictionary<string, object?>
            {
                ["ComponentName"] = widget
            }).ToArray();
        // `ViewRuntimeContext` is omitted when it has neither a route nor a layout.
        if (view.Count > 0) fields["ViewRuntimeContext"] = view;

        // The timestamp is UTC in round-trip ("O") format. The revision is included here and
        // removed again by PrepareRuntimeSnapshotDelivery.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["type"] = "clientRuntime.snapshot",
            ["timestamp"] = context.ChangedAt.UtcDateTime.ToString("O"),
            [RevisionKey] = context.Revision,
            ["context"] = fields
        };
    }

    // ── AI 工具能力（AI.Tool）──

    private static IToolInvoker? HostToolInvoker()
        => GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetServiceProvider()
            ?.GetService(typeof(IToolInvoker)) as IToolInvoker;

    /// <summary>
    /// The keyword must be a non-blank string of at most 64 characters; anything else fails before
    /// the host search runs.
    /// </summary>
    private async Task<object?> SearchSecuritiesAsync(JsonElement parameters,
        CancellationToken token)
    {
        var keyword = parameters.ValueKind == JsonValueKind.Object
            && parameters.TryGetProperty("keyword", out var text)
            && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
        if (string.IsNullOrWhiteSpace(keyword) || keyword.Length > 64)
            return DshHostApi.Fail("host_search_keyword_invalid");
        // Non-object parameters already failed on the keyword, so this lookup only runs on
        // objects. `limit` is clamped to 1..MaxSearchResults and defaults to 10 if absent or not
        // an Int32.
        var requested = parameters.TryGetProperty("limit", out var limitValue) && limitValue.TryGetInt32(out var number)
            ? Math.Clamp(number, 1, MaxSearchResults) : 10;
        var (error, matches) = await SearchHostSecurityMatchesAsync(keyword, requested, token).ConfigureAwait(false);
        // Each result's `id` joins market and code with no separator.
        return error is not null ? DshHostApi.Fail(error)
            : DshHostApi.Ok(matches.Select(m => new
            {
                id = m.Market + m.Code,
                market = m.Market,
                code = m.Code,
                name = m.Name,
                codeName = m.DisplayCode,
                securityType = m.AssetType
            }).ToList());
    }
}
