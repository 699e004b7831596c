/*
 * Serves a host session's Pine indicator writes, push topic subscriptions, queued notifications
 * and quote table and header requests. Pine writes validate the JSON parameters, then hold
 * `_actionSerial`, recheck identity, ask the user to confirm and run the source call under a
 * 30-second deadline through `RunHostOperationAsync`. Push subscriptions share one `PushLease` per
 * topic name across subscribe ids; the maps, leases and `_pushClosed` are guarded by `_pushGate`,
 * and one pump task is started per lease after its first subscribe result is written.
 * `QueueNotification` feeds the `_notifications` channel, which `PumpNotificationsAsync` drains
 * into the matching registered `NotifyHandler`. Topics and handlers must be registered before
 * `_registrationClosed` is set.
 */
using System.Text.Json;
using GalvaRia.Logging;
using GalvaRia.UI;
using static GalvaRia.FenvoTix.Desktop.AI.Dsh.DshHostApi;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    /// <summary>
    /// Creates an indicator when no id is given and overwrites the one named by id otherwise.
    /// Validation failures return before `_actionSerial` is taken, so a bad request never waits
    /// behind another action.
    /// </summary>
    private async Task<object> GeneratePineIndicatorAsync(
        JsonElement parameters, CancellationToken token)
    {
        if (!IsPineWritable()
            || _sources.Pine is not { } source
            || _sources.ActionConfirmation is not { } confirmation)
            return Fail("host_api_not_supported");
        string name;
        // The name is read with a 64-character cap and then trimmed, and must end up 1 to 32
        // characters: "  MA  " becomes "MA" and passes, while "   " trims to empty and is
        // rejected. The script must be a non-blank string no longer than `MaxPineSource`.
        if (!IsObjectOf(parameters, [ "name", "source" ], [ "id", "overlay" ])
            || !TryReadString(parameters, "name", 64, out string rawName)
            || (name = rawName.Trim()) is not { Length: > 0 and <= 32 }
            || !parameters.TryGetProperty("source", out JsonElement rawSource)
            || rawSource.ValueKind is not JsonValueKind.String
            || rawSource.GetString() is not { } scriptText
            || string.IsNullOrWhiteSpace(scriptText)
            || scriptText.Length > MaxPineSource)
            return OperationFailure("Dsh.Host.GeneratePineIndicator", "host_pine_invalid_request");
        string id = null;
        // Unlike the name, the optional id is not trimmed: it must already equal its trimmed form
        // and be non-empty, so " abc" is rejected instead of becoming "abc".
        if (parameters.TryGetProperty("id", out JsonElement rawId)
            && (!TryReadString(parameters, "id", 64, out string text)
                || text != text.Trim() || (id = text).Length == 0))
            return OperationFailure("Dsh.Host.GeneratePineIndicator", "host_pine_invalid_request");
        if (parameters.TryGetProperty("overlay", out JsonElement rawOverlay)
            && rawOverlay.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return OperationFailure("Dsh.Host.GeneratePineIndicator", "host_pine_invalid_request");
        // An explicit boolean overlay wins. When the property is absent, `rawOverlay` is the
        // default element, which is neither True nor False, so the value comes from
        // `DeclaredPineOverlay` on the script, falling back to false when that returns null.
        bool overlay = rawOverlay.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? rawOverlay.GetBoolean() : DeclaredPineOverlay(scriptText) ?? false;
        // Only one confirmable action runs at a time. The semaphore is released in the finally
        // block, including when confirmation is refused or the operation fails.
        await _actionSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Identity is checked again after the wait, because the wait may be long.
            CheckIdentity(token);
            // Preflight runs before the confirmation dialog, so the user is never asked to confirm
            // a script the source already rejects. Its message is wrapped in an outcome with code
            // host_pine_rejected.
            if (source.Preflight(id, name, scriptText, overlay) is { } rejected)
                return PineFailure("Dsh.Host.GeneratePineIndicator", new DshPineOutcome(
                    "host_pine_rejected", rejected, null, null));
            string[] preview = [
                (id is null ? "新建" : "修改") + " Pine 指标：" + name,
                "脚本：",
                PreviewScript(scriptText)
            ];
            // `ConfirmActionAsync` yields a non-null code when the action must not proceed; that
            // code becomes the failure result. Null means continue.
            if (await ConfirmActionAsync(confirmation,
                    id is null ? "新建 Pine 指标" : "修改 Pine 指标",
                    id is null
                        ? "确认保存以下 Pine 指标并添加到当前 K 线图？"
                        : "确认用以下脚本覆盖该 Pine 指标？",
                    preview, token, GalvaRiaOverlayTone.Neutral).ConfigureAwait(false)
                is { } blockedCode)
                return OperationFailure("Dsh.Host.GeneratePineIndicator", blockedCode);
            return await RunHostOperationAsync("Dsh.Host.GeneratePineIndicator",
                TimeSpan.FromSeconds(30), "host_pine_timeout", "host_pine_failed",
                async deadline =>
                {
                    // `IsIdentityCurrent` is passed down so the source can recheck identity while
                    // it works inside the deadline.
                    DshPineOutcome outcome = await source.GenerateAsync(
                        id, name, scriptText, overlay, IsIdentityCurrent, deadline)
                        .ConfigureAwait(false);
                    // Success needs both no error and a returned id. An activation error still
                    // counts as success, with activated false and the error passed through.
                    // created is true only when the request carried no id.
                    return outcome.Error is null && outcome.Id is { } createdId
                        ? Ok(new
                        {
                            id = createdId,
                            name,
                            created = id is null,
                            activated = outcome.ActivationError is null,
                            activationError = outcome.ActivationError
                        })
                        : PineFailure("Dsh.Host.GeneratePineIndicator", outcome);
                }, token).ConfigureAwait(false);
        }
        finally
        {
            _actionSerial.Release();
        }
    }

    /// <summary>
    /// Deletes a Pine indicator after confirmation. id is the only allowed property, up to 64
    /// characters, and must already be trimmed.
    /// </summary>
    private async Task<object> DeletePineIndicatorAsync(
        JsonElement parameters, CancellationToken token)
    {
        if (!IsPineWritable()
            || _sources.Pine is not { } source
            || _sources.ActionConfirmation is not { } confirmation)
            return Fail("host_api_not_supported");
        if (!IsObjectOf(parameters, ["id"], [])
            || !TryReadString(parameters, "id", 64, out string id)
            || id != id.Trim())
            return OperationFailure("Dsh.Host.DeletePineIndicator", "host_pine_invalid_request");
        await _actionSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            CheckIdentity(token);
            // The description only labels the dialog. For example, description "RSI" with id "x1"
            // shows "RSI（x1）", and an empty description shows just "x1".
            string description = await source.DescribeAsync(id, IsIdentityCurrent, token)
                .ConfigureAwait(false);
            string display = string.IsNullOrEmpty(description) ? id : $"{description}（{id}）";
            // Error tone is used because the delete is permanent.
            if (await ConfirmActionAsync(confirmation, "卸载 Pine 指标",
                    "确认从图表移除并永久删除以下本机 Pine 指标？",
                    [display], token, GalvaRiaOverlayTone.Error).ConfigureAwait(false)
                is { } blockedCode)
                return OperationFailure("Dsh.Host.DeletePineIndicator", blockedCode);
            return await RunHostOperationAsync("Dsh.Host.DeletePineIndicator",
                TimeSpan.FromSeconds(30), "host_pine_timeout", "host_pine_failed",
                async deadline =>
                {
                    // A delete with no error reports deleted true. Any error goes through
                    // `PineFailure` with the full outcome.
                    DshPineOutcome outcome = await source.DeleteAsync(id, IsIdentityCurrent, deadline)
                        .ConfigureAwait(false);
                    return outcome.Error is null
                        ? Ok(new { id, deleted = true })
                        : PineFailure("Dsh.Host.DeletePineIndicator", outcome);
                }, token).ConfigureAwait(false);
        }
        finally
        {
            _actionSerial.Release();
        }
    }

    /// <summary>
    /// Throws once registration is closed. Also rejects the four reserved subscribe names, a
    /// duplicate name, a negative debounce, and any topic once 28 are held, so the 29th throws.
    /// </summary>
    internal void RegisterPushTopic(PushTopic topic)
    {
        if (_registrationClosed)
            throw new InvalidOperationException("Dsh registration is closed.");
        ValidateRegistration(topic.Name);
        if (topic.Name is "SubscribeRealtime" or "SubscribeIntradayTrend" or "SubscribeTrend"
            or "SubscribeDrawLine"
            || _pushTopics.Any(item => item.Name == topic.Name)
            || _pushTopics.Count >= 28
            || topic.Debounce < TimeSpan.Zero)
            throw new ArgumentException("Invalid Dsh push registration.", nameof(topic));
        _pushTopics.Add(topic);
    }

    internal void RegisterNotifyHandler(NotifyHandler handler)
    {
        if (_registrationClosed)
            throw new InvalidOperationException("Dsh registration is closed.");
        ValidateRegistration(handler.Name);
        // Handler names must be unique, and at most 64 handlers are accepted.
        if (_notifyHandlers.Any(item => item.Name == handler.Name)
            || _notifyHandlers.Count >= 64)
            throw new ArgumentException("Invalid Dsh notify registration.", nameof(handler));
        _notifyHandlers.Add(handler);
    }

    private static void ValidateRegistration(string name)
    {
        // The name length limit reuses `MaxPushSubscriptions`.
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxPushSubscriptions)
            throw new ArgumentException("Invalid Dsh capability name.", nameof(name));
    }

    /// <summary>
    /// Binds subscribeId to the shared lease for topic and writes one subscribe_result. After the
    /// first successful result is written for a lease, it starts that lease's pump.
    /// </summary>
    private async Task SubscribePushTopicAsync(
        DshFramedConnection connection, PushTopic topic,
        string subscribeId, CancellationToken token)
    {
        // An over-long subscribeId is answered with a failure right away and never touches the
        // lease tables.
        if (subscribeId.Length > MaxPushSubscriptions)
        {
            await SendAsync(connection, new
            {
                type = "subscribe_result",
                subscribeId,
                success = false,
                error = "host_push_invalid_request"
            }, token).ConfigureAwait(false);
            return;
        }
        // Any realtime or draw-line stream running under the same id is stopped first, so a reused
        // id does not keep an earlier stream alive.
        StopRealtime(subscribeId, null);
        StopDrawLine(subscribeId, null);
        long version = 0;
        string rejection = null;
        PushLease lease = null;
        lock (_pushGate)
        {
            // After `StopAllPushTopics`, no result is sent at all.
            if (_pushClosed)
                return;
            // The limit counts only new ids. Resubscribing an id that already holds a lease is
            // allowed even when the table is full.
            if (!_pushLeases.ContainsKey(subscribeId)
                && _pushLeases.Count >= MaxPushSubscriptions)
                rejection = "host_push_limit_exceeded";
            else
            {
                if (!_activePushTopics.TryGetValue(topic.Name, out lease))
                {
                    PushLease created = new(topic, token);
                    try
                    {
                        // `ObserveChanges` receives the lease's Signal as its callback. A null
                        // observer throws inside the lambda, so `ReadPushSource` wraps it, and it
                        // is handled like any other source failure by the catch below.
                        created.Observer = ReadPushSource(() =>
                            topic.ObserveChanges(created.Signal) ??
                            throw new InvalidOperationException(
                                "Dsh push source did not provide an observer."));
                        _activePushTopics.Add(topic.Name, created);
                        lease = created;
                    }
                    catch (PushSourceException)
                    {
                        LogHostError("host_push_failed");
                        // The failed lease was never added to the maps and has no pump, so
                        // stopping it disposes its observer and Lifetime at once.
                        StopPushLease(created);
                        lease = null;
                        rejection = "host_push_unavailable";
                    }
                }
                if (lease is not null)
                {
                    // If this id was bound to a different topic's lease, it is detached first.
                    // That stops the old lease when this was its last id.
                    if (_pushLeases.TryGetValue(subscribeId, out PushLease
                        previous) && !ReferenceEquals(previous, lease))
                        RemovePushSubscription(subscribeId, previous);
                    lease.SubscriptionIds.Add(subscribeId);
                    _pushLeases[subscribeId] = lease;
                    // Each subscribe bumps FullVersion, and the new value is remembered as this
                    // call's acknowledgement. For example, two ids joining one topic leave
                    // FullVersion at 2.
                    version = ++lease.FullVersion;
                }
            }
        }
        object result = lease is not null
            ? new
            {
                type = "subscribe_result",
                subscribeId,
                success = true
            }
            : new
            {
                type = "subscribe_result",
                subscribeId,
                success = false,
                error = rejection
            };
        // The result is written only if the identity check passes; `CheckIdentity` throwing
        // prevents the write.
        await connection.WriteIfAsync(JsonSerializer.SerializeToElement<object>(result), token,
            () =>
            {
                CheckIdentity(token);
                return true;
            }).ConfigureAwait(false);
        if (lease is null)
            return;
        // Recording the acknowledgement after the write keeps pushes behind the subscribe result.
        // `CanWritePush` requires FullVersion, `AcknowledgedVersion` and the pump's version to
        // match, so with FullVersion 2 and acknowledged 1, pushes wait for the second result.
        // `Math.Max` stops a slower earlier subscribe from lowering the value.
        lock (_pushGate)
        {
            if (lease.Stopped)
                return;
            lease.AcknowledgedVersion = Math.Max(lease.AcknowledgedVersion, version);
            // Signal wakes the pump so the newly acknowledged subscriber gets data.
            lease.Signal();
            if (lease.PumpStarted)
                return;
            lease.PumpStarted = true;
            // Finished pump tasks are pruned before adding one, so the list does not keep growing.
            // `PumpStarted` ensures one pump per lease.
            _pushPumps.RemoveAll(task => task.IsCompleted);
            _pushPumps.Add(Task.Run(() => PumpPushTopicAsync(connection, lease, token)));
        }
    }

    /// <summary>
    /// Returns true only while the lease is live, still the active lease for its topic, fully
    /// acknowledged at the given version, and the topic reports itself available. The check runs
    /// under `_pushGate` so it is consistent with subscribes and stops.
    /// </summary>
    private bool CanWritePush(PushLease lease, long version, CancellationToken token)
    {
        CheckIdentity(token);
        lock (_pushGate)
            return !lease.Stopped && lease.FullVersion == version &&
                lease.AcknowledgedVersion == version &&
                ReadPushSource(lease.Topic.IsAvailable)
                && _activePushTopics.TryGetValue(lease.Topic.Name, out PushLease active)
                && ReferenceEquals(active, lease);
    }

    /// <summary>
    /// Wraps any exception from a push source call in `PushSourceException`, so callers can tell
    /// source failures apart from their own.
    /// </summary>
    private static T ReadPushSource<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception error)
        {
            throw new PushSourceException(error);
        }
    }

    /// <summary>
    /// Cancellation caused by this token passes through unchanged. Any other exception, including
    /// cancellation from elsewhere, is wrapped.
    /// </summary>
    private static async ValueTask<T> ReadPushSourceAsync<T>(
        Func<ValueTask<T>> read, CancellationToken token)
    {
        try { return await read().ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) { throw new PushSourceException(error); }
    }

    /// <summary>
    /// Callers hold `_pushGate`. Repeated calls do nothing because of `Stopped`. Completing the
    /// channel and cancelling Lifetime end a running pump. The observer and Lifetime are disposed
    /// here only when no pump was started.
    /// </summary>
    private void StopPushLease(PushLease lease)
    {
        if (lease.Stopped) return;
        lease.Stopped = true;
        foreach (string subscriptionId in lease.SubscriptionIds)
            _pushLeases.Remove(subscriptionId);
        lease.SubscriptionIds.Clear();
        if (_activePushTopics.TryGetValue(lease.Topic.Name, out PushLease active)
            && ReferenceEquals(active, lease))
            _activePushTopics.Remove(lease.Topic.Name);
        lease.Changes.Writer.TryComplete();
        lease.Lifetime.Cancel();
        if (!lease.PumpStarted)
        {
            DisposePushObserver(lease);
            lease.Lifetime.Dispose();
        }
    }

    /// <summary>
    /// The observer field is cleared before disposal, so a second call finds null. A failing
    /// Dispose is logged, not thrown.
    /// </summary>
    private static void DisposePushObserver(PushLease lease)
    {
        IDisposable observer = lease.Observer;
        lease.Observer = null;
        try { observer?.Dispose(); }
        catch (Exception) { LogHostError("host_push_detach_failed"); }
    }

    private void StopPushTopic(string subscribeId)
    {
        lock (_pushGate)
            if (_pushLeases.TryGetValue(subscribeId, out PushLease lease))
                RemovePushSubscription(subscribeId, lease);
    }

    /// <summary>
    /// Callers hold `_pushGate`. Removing a lease's last subscribe id stops the whole lease.
    /// </summary>
    private void RemovePushSubscription(string subscribeId, PushLease lease)
    {
        _pushLeases.Remove(subscribeId);
        lease.SubscriptionIds.Remove(subscribeId);
        if (lease.SubscriptionIds.Count == 0)
            StopPushLease(lease);
    }

    /// <summary>
    /// Setting `_pushClosed` makes later subscribes return early. The values are copied with
    /// ToArray because `StopPushLease` removes entries from `_activePushTopics` during the loop.
    /// </summary>
    private void StopAllPushTopics()
    {
        lock (_pushGate)
        {
            _pushClosed = true;
            foreach (PushLease lease in _activePushTopics.Values.ToArray())
                StopPushLease(lease);
        }
    }

    /// <summary>
    /// Only notifications whose command matches an available handler are queued; others are dropped
    /// silently. The element is cloned so it stays valid after the caller's document is released.
    /// When the channel refuses the write, an overflow flag is set and an IOException is thrown.
    /// </summary>
    private void QueueNotification(JsonElement root)
    {
        if (!root.TryGetProperty("command", out JsonElement command)
            || command.ValueKind is not JsonValueKind.String)
        {
            LogHostError("host_notify_invalid_payload");
            return;
        }
        NotifyHandler handler = _notifyHandlers.FirstOrDefault(
            item => item.Name == command.GetString());
        if (handler is null || !handler.IsAvailable())
            return;
        if (_notifications.Writer.TryWrite(root.Clone()))
            return;
        Volatile.Write(ref _notifyOverflowed, true);
        LogHostError("host_notify_queue_full");
        throw new IOException("host_notify_queue_full");
    }

    /// <summary>
    /// Drains the channel until it completes or the token is cancelled. Once the overflow flag is
    /// seen, the pump throws and stops delivering, including items still queued.
    /// </summary>
    private async Task PumpNotificationsAsync(CancellationToken token)
    {
        while (await _notifications.Reader.WaitToReadAsync(token).ConfigureAwait(false))
        {
            while (_notifications.Reader.TryRead(out JsonElement root))
            {
                token.ThrowIfCancellationRequested();
                if (Volatile.Read(ref _notifyOverflowed))
                    throw new IOException("host_notify_queue_full");
                CheckIdentity(token);
                await HandleNotifyAsync(root, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The command and handler availability are checked again, because availability may change
    /// between queueing and handling. Exceptions other than cancellation by this token are logged
    /// and swallowed, so one failing notification does not end the pump.
    /// </summary>
    private async Task HandleNotifyAsync(JsonElement root, CancellationToken token)
    {
        try
        {
            if (!root.TryGetProperty("command", out JsonElement command)
                || command.ValueKind is not JsonValueKind.String)
            {
                LogHostError("host_notify_invalid_payload");
                return;
            }
            NotifyHandler handler = _notifyHandlers.FirstOrDefault(
                item => item.Name == command.GetString());
            if (handler is null || !handler.IsAvailable()) return;
            CheckIdentity(token);
            await handler.Handle(root, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception)
        {
            LogHostError("host_notify_invalid_payload");
        }
    }

    /// <summary>
    /// Warnings go to the quote log with a "[Dsh] " prefix.
    /// </summary>
    private static void LogHostError(string code)
    {
        LogHelper.Quote.LogWarn("[Dsh] " + code);
    }

    /// <summary>
    /// Appends three request handlers to the existing array, each gated by a predicate that falls
    /// back to host_api_not_supported. Header writes also need an available action confirmation.
    /// </summary>
    private void InitializeQuoteTables()
    {
        _requests = [.. _requests,
            new RequestHandler(TableActionApi, () => IsUiAutomationAvailable()
                    && _sources.UiAutomation is IDshQuoteTableSource,
                ExecuteQuoteTableActionAsync, "host_api_not_supported"),
            new RequestHandler(HeaderReadApi, () => _sources.QuoteHeader is not null,
                ReadQuoteHeaderAsync, "host_api_not_supported"),
            new RequestHandler(HeaderWriteApi, () => _sources.QuoteHeader is not null
                    && _sources.ActionConfirmation is { } confirmation
                    && confirmation.IsAvailable,
                UpdateQuoteHeaderAsync, "host_api_not_supported")];
    }

    /// <summary>
    /// Requires an action string of up to 24 characters, an optional componentId, and a parameters
    /// element that `ParseTableAction` accepts. The action is applied under a 10-second deadline,
    /// and the result reports firstRow.
    /// </summary>
    private Task<object> ExecuteQuoteTableActionAsync(
        JsonElement input, CancellationToken token)
    {
        if (_sources.UiAutomation is not IDshQuoteTableSource source)
            return Task.FromResult<object>(Fail("host_api_not_supported"));
        if (!IsObjectOf(input, ["action"], ["componentId", "parameters"])
            || !TryReadString(input, "action", 24, out string action))
            return Task.FromResult<object>(Fail("host_table_invalid_request"));
        string component = null;
        // A present componentId must parse through `TryReadComponentId` and must not come back
        // null. An absent one leaves component null.
        if (input.TryGetProperty("componentId", out _)
            && (!TryReadComponentId(input, "componentId", out string componentText)
                || (component = componentText) is null))
            return Task.FromResult<object>(Fail("host_table_invalid_request"));
        if (!input.TryGetProperty("parameters", out JsonElement values)
            || ParseTableAction(action, component, values) is not { } request)
            return Task.FromResult<object>(Fail("host_table_invalid_request"));
        return RunHostOperationAsync(TableActionApi, TimeSpan.FromSeconds(10),
            "host_table_timeout", "host_table_failed",
            async deadline =>
            {
                DshTableResult result = await source.ApplyTableActionAsync(
                    request, IsIdentityCurrent, deadline).ConfigureAwait(false);
                return result.Error is null
                    ? Ok(new { applied = true, action, firstRow = result.FirstRow })
                    : OperationFailure(TableActionApi, result.Error);
            }, token);
    }

    /// <summary>
    /// Maps an action name and its parameters to a `DshTableAction`, returning null for any unknown
    /// action or invalid parameter.
    /// </summary>
    private static DshTableAction ParseTableAction(
        string action, string component, JsonElement p)
    {
        if (action is "focusRow" or "scrollToStock")
        {
            if (!IsObjectOf(p, ["code"], ["market"])
                || !TryReadString(p, "code", 32, out string code))
                return null;
            string market = null;
            if (p.TryGetProperty("market", out _)
                && (!TryReadString(p, "market", 32, out string value)
                    || (market = value) is null))
                return null;
            // focusRow accepts a missing market, while scrollToStock requires one.
            return action == "scrollToStock" && market is null
                ? null
                : new DshTableAction(action, component, code, market, null, 0, false, 0);
        }
        if (action == "scrollPage")
        {
            // count defaults to 1 and must lie between 1 and `MinimumSearchCandidates`. direction
            // becomes the sign: "up" with count 3 gives -3, and "down" gives 3.
            if (!IsObjectOf(p, ["direction"], ["count"])
                || !TryReadString(p, "direction", 4, out string direction)
                || direction is not ("up" or "down")
                || !TryReadOptionalInt(p, "count", 1, out int count)
                || count is < 1 or > MinimumSearchCandidates)
                return null;
            return new DshTableAction(action, component, null, null, null,
                direction == "up" ? -count : count, false, 0);
        }
        if (action == "sortBy"
            && IsObjectOf(p, ["fieldId"], ["order"])
            && TryReadString(p, "fieldId", MaxPushSubscriptions, out string field))
        {
            // order defaults to "desc"; the ascending flag is true only for "asc".
            string order = "desc";
            if (p.TryGetProperty("order", out _)
                && (!TryReadString(p, "order", 4, out order)
                    || order is not ("asc" or "desc")))
                return null;
            return new DshTableAction(action, component, null, null, field, 0, order == "asc", 0);
        }
        // Both properties are required, and pixels must lie between `MinimumSearchCandidates` and
        // 1000. The `width` variable carries the fieldId string.
        if (action == "setColumnWidth"
            && IsObjectOf(p, ["fieldId", "width"], [])
            && TryReadString(p, "fieldId", MaxPushSubscriptions, out string width)
            && TryReadOptionalInt(p, "width", 0, out int pixels)
            && pixels is >= MinimumSearchCandidates and <= 1000)
            return new DshTableAction(action, component, null, null, width, 0, false, pixels);
        return null;
    }

    /// <summary>
    /// Accepts only an empty object. A null snapshot from the source becomes
    /// host_quote_header_unavailable.
    /// </summary>
    private Task<object> ReadQuoteHeaderAsync(JsonElement input, CancellationToken token)
    {
        if (_sources.QuoteHeader is not { } source || !IsObjectOf(input, [], []))
            return Task.FromResult<object>(Fail("host_quote_header_invalid_request"));
        return RunHostOperationAsync(HeaderReadApi, TimeSpan.FromSeconds(10),
            "host_quote_header_timeout", "host_quote_header_failed",
            async deadline =>
            {
                DshHeaderSnapshot snapshot = await source.ReadAsync(IsIdentityCurrent, deadline)
                    .ConfigureAwait(false);
                return snapshot is null
                    ? Fail("host_quote_header_unavailable")
                    : Ok(new
                    {
                        fields = snapshot.Fields.Select(HeaderFieldBody),
                        catalog = snapshot.Catalog.Select(HeaderFieldBody)
                    });
            }, token);
    }

    /// <summary>
    /// Projects a header field to the id, key, name and width shape used for both the fields and
    /// catalog lists.
    /// </summary>
    private static object HeaderFieldBody(DshHeaderField field)
    {
        return new
        {
            id = field.Id,
            key = field.Key,
            name = field.Name,
            width = field.Width
        };
    }
}
