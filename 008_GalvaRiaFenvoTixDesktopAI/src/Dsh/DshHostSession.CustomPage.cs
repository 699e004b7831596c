/*
 * Extends a DSH host session with request handlers for custom pages, favorites and information
 * search, plus draw-line push subscriptions over a framed connection. Each Initialize method
 * appends handlers to the shared _requests array, pairing an API name with an availability
 * predicate, an async handler and an unsupported error code. Handlers validate the JSON parameters
 * first and then run the provider call through RunHostOperationAsync with a timeout and fixed
 * failure codes. Draw-line subscriptions are DrawLease objects kept in _drawLeases under
 * _drawGate, whose snapshots are pumped to the connection by tasks tracked in _drawPumps, and
 * StopAllDrawLines closes the registry for good.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.UI;

/// <summary>DSH 宿主操作：自定义页面、画线推送、收藏与信息管理。</summary>
internal sealed partial class DshHostSession
{
    /// <summary>在原请求集后追加页面操作。</summary>
    private void InitializeCustomPage()
    {
        // The spread rebuilds _requests from its current contents, so this must run after the base
        // handler set exists or the earlier handlers would be lost; deletion alone uses the
        // stricter IsCustomPageDeletable predicate.
        _requests = [.. _requests,
            new RequestHandler("Dsh.Host.ListCustomPages", IsCustomPageAvailable,
                ListCustomPagesAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.CreateCustomPage", IsCustomPageAvailable,
                CreateCustomPageAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.RenameCustomPage", IsCustomPageAvailable,
                RenameCustomPageAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.DeleteCustomPage", IsCustomPageDeletable,
                DeleteCustomPageAsync, "host_api_not_supported")];
    }

    /// <summary>页面提供者缺席或不可用即不可用。</summary>
    private bool IsCustomPageAvailable() => _sources.CustomPage is { IsAvailable: true };

    /// <summary>删除还要求宿主提供确认闸门，缺一不可绕过。</summary>
    private bool IsCustomPageDeletable() => IsCustomPageAvailable() &&
        _sources.ActionConfirmation is { IsAvailable: true };

    /// <summary>查询全部自定义页面及其成员；提供者无结果时返回结构化错误。</summary>
    private Task<object> ListCustomPagesAsync(JsonElement parameters, CancellationToken token)
    {
        // The provider is read into a local once, so the lambda below keeps using the same
        // instance even if _sources.CustomPage changes while the call is pending.
        var source = _sources.CustomPage;
        if (source is null) return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        // The two empty field lists mean the only parameters accepted here are an object with no
        // required and no optional members.
        if (!IsObjectOf(parameters, [], []))
            return Task.FromResult<object>(OperationFailure("Dsh.Host.ListCustomPages", "host_page_invalid_request"));
        return RunHostOperationAsync("Dsh.Host.ListCustomPages", TimeSpan.FromSeconds(10), "host_page_timeout",
            "host_page_failed", async deadline =>
            {
                // IsIdentityCurrent is passed as a delegate so the provider can check the session
                // identity itself during the call; a null list is reported as
                // host_page_unavailable rather than as an empty result.
                var pages = await source.ListAsync(IsIdentityCurrent, deadline).ConfigureAwait(false);
                return pages is null
                    ? OperationFailure("Dsh.Host.ListCustomPages", "host_page_unavailable")
                    : DshHostApi.Ok(new { pages = pages.Select(page => new
                    {
                        id = page.Id,
                        name = page.Name,
                        components = page.Components,
                    }).ToList() });
            }, token);
    }

    /// <summary>校验页面名：非空去首尾空白且至多 16 字符。</summary>
    private static bool TryReadPageTitle(JsonElement parameters, out string title)
    {
        // Leaving title empty keeps the out parameter defined on every failed path.
        title = string.Empty;
        // The raw string is bounded at 64 before trimming, and the trimmed result must then hold 1
        // to 16 characters: "  Alpha  " becomes "Alpha" (5) and passes, while a 20-character name
        // or a string of blanks fails.
        if (!DshHostApi.TryReadString(parameters, "name", 64, out var raw)) return false;
        var value = raw.Trim();
        if (value.Length == 0 || value.Length > 16) return false;
        title = value;
        return true;
    }

    /// <summary>按给定名称创建页面。</summary>
    private Task<object> CreateCustomPageAsync(JsonElement parameters, CancellationToken token)
    {
        var source = _sources.CustomPage;
        if (source is null) return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        // The name check runs only after IsObjectOf accepts the parameter set, so a missing or
        // extra member fails before TryReadPageTitle runs.
        if (!IsObjectOf(parameters, ["name"], []) || !TryReadPageTitle(parameters, out var title))
            return Task.FromResult<object>(OperationFailure("Dsh.Host.CreateCustomPage", "host_page_invalid_request"));
        return RunHostOperationAsync("Dsh.Host.CreateCustomPage", TimeSpan.FromSeconds(10), "host_page_timeout",
            "host_page_failed", async deadline =>
            {
                var result = await source.CreateAsync(title, IsIdentityCurrent, deadline).ConfigureAwait(false);
                // Success needs both a null Error and a returned Id; an Error-free result with no
                // Id still fails, falling back to host_page_failed.
                return result.Error is null && result.Id is { } newId
                    ? DshHostApi.Ok(new { id = newId, name = title })
                    : OperationFailure("Dsh.Host.CreateCustomPage", result.Error ?? "host_page_failed");
            }, token);
    }

    /// <summary>按页面 ID 重命名，ID 须为 GUID。</summary>
    private Task<object> RenameCustomPageAsync(JsonElement parameters, CancellationToken token)
    {
        var source = _sources.CustomPage;
        if (source is null) return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        // Because || short-circuits, the title is checked before the id; the id must parse as a
        // GUID, but the original string, not a normalized GUID, is what reaches RenameAsync and
        // the reply.
        if (!IsObjectOf(parameters, ["id", "name"], []) || !TryReadPageTitle(parameters, out var title) ||
            !DshHostApi.TryReadString(parameters, "id", 64, out var id) || !Guid.TryParse(id, out _))
            return Task.FromResult<object>(OperationFailure("Dsh.Host.RenameCustomPage", "host_page_invalid_request"));
        return RunHostOperationAsync("Dsh.Host.RenameCustomPage", TimeSpan.FromSeconds(10), "host_page_timeout",
            "host_page_failed", async deadline =>
            {
                var result = await source.RenameAsync(id, title, IsIdentityCurrent, deadline).ConfigureAwait(false);
                return result.Error is null
                    ? DshHostApi.Ok(new { id, name = title })
                    : OperationFailure("Dsh.Host.RenameCustomPage", result.Error);
            }, token);
    }

    /// <summary>删除前列出页面及其组件交由用户确认；同一时刻只处理一个确认操作。</summary>
    private async Task<object> DeleteCustomPageAsync(JsonElement parameters, CancellationToken token)
    {
        // The deletable predicate is rechecked and both providers are captured as locals, so a
        // provider that disappears after dispatch yields host_api_not_supported instead of a null
        // dereference.
        if (!IsCustomPageDeletable() || _sources.CustomPage is not { } source ||
            _sources.ActionConfirmation is not { } confirmation)
            return DshHostApi.Fail("host_api_not_supported");
        if (!IsObjectOf(parameters, ["id"], []) || !DshHostApi.TryReadString(parameters, "id", 64, out var id) ||
            !Guid.TryParse(id, out _))
            return OperationFailure("Dsh.Host.DeleteCustomPage", "host_page_invalid_request");
        // _actionSerial allows only one confirmation-driven action at a time; waiting honours the
        // token, and the finally block releases it on every exit once acquired.
        await _actionSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The identity check runs after the wait, because the session identity may have
            // changed while this request was queued behind another action.
            CheckIdentity(token);
            var found = await RunHostOperationAsync("Dsh.Host.DeleteCustomPage", TimeSpan.FromSeconds(10),
                "host_page_timeout", "host_page_failed", async deadline =>
                {
                    var pages = await source.ListAsync(IsIdentityCurrent, deadline).ConfigureAwait(false);
                    if (pages is null) return OperationFailure("Dsh.Host.DeleteCustomPage", "host_page_unavailable");
                    // The lookup lambda returns either the matching DshCustomPage or a failure
                    // object, so the result is typed as object and told apart by the pattern test
                    // below.
                    return pages.FirstOrDefault(page => page.Id == id) ??
                        OperationFailure("Dsh.Host.DeleteCustomPage", "host_page_not_found");
                }, token).ConfigureAwait(false);
            // Any non-page result, whether not found, unavailable, timeout or failure, is returned
            // as-is without asking the user anything.
            if (found is not DshCustomPage page) return found;
            // The confirmation lists the page name and then one line per component; for a page
            // with components ["A", "B"] the list is the name line plus two component lines, and
            // an empty page gets a single blank-page line instead.
            List<string> lines = ["页面：" + page.Name];
            lines.AddRange(page.Components.Count != 0
                ? page.Components.Select(name => "组件：" + name)
                : ["（空白页面）"]);
            var refusal = await ConfirmActionAsync(confirmation, "删除自定义页面",
                "确认删除以下自定义页面及其全部组件布局？", lines, token, GalvaRiaOverlayTone.Error).ConfigureAwait(false);
            // A non-null refusal is the reason the user or host declined, and it becomes the error
            // code of the reply.
            if (refusal is not null) return OperationFailure("Dsh.Host.DeleteCustomPage", refusal);
            // The page removed is the one the user confirmed, identified by id, and the reply
            // echoes the name captured before confirmation.
            return await RunHostOperationAsync("Dsh.Host.DeleteCustomPage", TimeSpan.FromSeconds(10),
                "host_page_timeout", "host_page_failed", async deadline =>
                {
                    var result = await source.DeleteAsync(id, IsIdentityCurrent, deadline).ConfigureAwait(false);
                    return result.Error is null
                        ? DshHostApi.Ok(new { id, name = page.Name })
                        : OperationFailure("Dsh.Host.DeleteCustomPage", result.Error);
                }, token).ConfigureAwait(false);
        }
        finally
        {
            _actionSerial.Release();
        }
    }

    /// <summary>解析并校验推送目标的市场、代码、周期与非空云端 ID。</summary>
    private static bool TryReadDrawTarget(JsonElement root, out DrawLineCloudScope scope, out long cloudId,
        out string indicator)
    {
        // Defaults are set first so every false return leaves the out values defined.
        scope = default;
        cloudId = 0;
        indicator = "";
        // Exactly one target is accepted; an empty array or two targets fail.
        if (!root.TryGetProperty("parameters", out var parameters) ||
            parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("targets", out var targets) ||
            targets.ValueKind != JsonValueKind.Array || targets.GetArrayLength() != 1) return false;
        var target = targets[0];
        if (target.ValueKind != JsonValueKind.Object) return false;
        // Market and code are trimmed and upper-cased, so " sh " and "SH" give the same scope; the
        // period is only trimmed.
        var market = TextOf(target, "market")?.Trim().ToUpperInvariant();
        var code = TextOf(target, "code")?.Trim().ToUpperInvariant();
        var period = TextOf(target, "period")?.Trim();
        var text = TextOf(target, "cloud_id");
        indicator = TextOf(target, "indicator_key")?.Trim() ?? "";
        // cloud_id must be all ASCII digits, no longer than 19 and without a leading zero, so
        // "123" yields 123 while "0123" and "0" fail; a 19-digit value above long.MaxValue fails
        // the TryParse, and NumberStyles.None rejects signs and spaces.
        if (string.IsNullOrEmpty(market) || market.Length > 64 || string.IsNullOrEmpty(code) ||
            code.Length > 128 || string.IsNullOrEmpty(period) || period.Length > 10 ||
            !period.All(char.IsAsciiDigit) ||
            string.IsNullOrEmpty(text) || text.Length > 19 || text[0] == '0' ||
            !text.All(char.IsAsciiDigit) || !long.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out cloudId) || cloudId <= 0 ||
            indicator.Length > 128 ||
            !DrawLineCloudProtocol.TryResolvePage(period == "8192" ? Periods.trend : Periods.day, indicator,
                out var page)) return false;
        scope = new DrawLineCloudScope(market, code, period, page);
        return true;
    }

    private async Task SubscribeDrawLineAsync(DshFramedConnection connection, string id, JsonElement root,
        CancellationToken token)
    {
        // Every rejection is reported as a subscribe_result with ok false and returns, so the
        // client always receives an answer for its id.
        if (id.Length > 128 || !TryReadDrawTarget(root, out var scope, out var cloudId, out var indicator))
        {
            await SendAsync(connection, new { type = "subscribe_result", id, ok = false,
                error = "host_draw_line_invalid_request" }, token).ConfigureAwait(false);
            return;
        }
        var service = _sources.DrawLineCloud?.Invoke();
        if (service is null)
        {
            await SendAsync(connection, new { type = "subscribe_result", id, ok = false,
                error = "host_api_not_supported" }, token).ConfigureAwait(false);
            return;
        }
        // Any realtime, push-topic or draw-line stream already running under this id is stopped
        // first, so one id maps to at most one active stream.
        StopRealtime(id);
        StopPushTopic(id);
        StopDrawLine(id);
        DrawLease lease;
        lock (_drawGate)
        {
            // Registration is refused once the registry is closed, when 64 leases are already
            // held, or if the id reappeared between the stop above and this lock; all three cases
            // report the same limit error.
            lease = _drawClosed || _drawLeases.Count >= 64 || _drawLeases.ContainsKey(id)
                ? null! : new DrawLease(id, scope, cloudId, indicator);
            if (lease is not null) _drawLeases.Add(id, lease);
        }
        if (lease is null)
        {
            await SendAsync(connection, new { type = "subscribe_result", id, ok = false,
                error = "host_draw_line_limit_exceeded" }, token).ConfigureAwait(false);
            return;
        }
        try
        {
            // The callback writes each snapshot into the lease queue; Stopped is checked again
            // after a failed write, so the overflow failure on _requestFailure is raised only if
            // the lease is still live.
            lease.Attach(service.Subscribe(scope, snapshot =>
            {
                if (!lease.Stopped && !lease.Queue.Writer.TryWrite(snapshot) && !lease.Stopped)
                    _requestFailure.TrySetException(new InvalidOperationException(
                        "Draw line subscription overflow"));
            }));
            lock (_drawGate)
            {
                // Finished pump tasks are pruned on each subscribe so the list grows only with
                // live pumps; Task.Run gets CancellationToken.None so the pump always starts and
                // observes the token itself.
                _drawPumps.RemoveAll(task => task.IsCompleted);
                _drawPumps.Add(Task.Run(() => PumpDrawLineAsync(connection, lease, token), CancellationToken.None));
            }
        }
        catch (Exception)
        {
            // Passing the lease as expected removes only this registration, not a newer one that
            // reused the id.
            StopDrawLine(id, lease);
            lease.StopSource.Dispose();
            await SendAsync(connection, new { type = "subscribe_result", id, ok = false,
                error = "host_draw_line_subscribe_failed" }, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the identity check first, then reports whether the lease is unstopped and still the
    /// exact object registered for its id, so a replaced subscription with the same id stops
    /// writing.
    /// </summary>
    private bool CanWriteDrawLine(DrawLease lease, CancellationToken token)
    {
        CheckIdentity(token);
        lock (_drawGate)
            return !lease.Stopped && _drawLeases.TryGetValue(lease.Id, out var active) && ReferenceEquals(lease, active);
    }

    private void StopDrawLine(string id, DrawLease expected = null)
    {
        DrawLease lease;
        lock (_drawGate)
        {
            // With an expected lease, a different lease registered under the same id is left
            // untouched; without one, whatever is registered is removed.
            if (!_drawLeases.TryGetValue(id, out lease) || expected is not null && !ReferenceEquals(lease, expected))
                return;
            _drawLeases.Remove(id);
        }
        // Stop is called outside the lock, after the entry is gone, so lease shutdown never runs
        // while _drawGate is held.
        lease.Stop();
    }

    private void StopAllDrawLines()
    {
        DrawLease[] active;
        lock (_drawGate)
        {
            // Setting _drawClosed makes every later SubscribeDrawLineAsync fail its registration,
            // and the leases are copied out so they can be stopped after the lock is released.
            _drawClosed = true;
            active = _drawLeases.Values.ToArray();
            _drawLeases.Clear();
        }
        foreach (var lease in active) lease.Stop();
    }

    private void InitializeFavorites()
    {
        // Each favorite handler passes its required fields to FavoriteCall, which validates them
        // before the call lambda reads them; the create handler replies with the directory id it
        // was given, not one returned by the provider.
        _requests = [.. _requests,
            new RequestHandler("Dsh.Host.ListFavoriteDirectories", IsFavoriteAvailable,
                (parameters, token) => FavoriteCall(token, "Dsh.Host.ListFavoriteDirectories",
                    parameters, ["artifactId"], (source, _) =>
                        source.ListDirectories(ReadFavoriteString(parameters, "artifactId")),
                    result => new { directories = result.Directories.Select(item => new
                    {
                        id = item.Id, name = item.Name, selected = item.IsSelected,
                        canCreateChild = item.CanCreateChild,
                    }).ToList() }), "host_api_not_supported"),
            new RequestHandler("Dsh.Host.IsFavoritePage", IsFavoriteAvailable,
                (parameters, token) => FavoriteCall(token, "Dsh.Host.IsFavoritePage", parameters,
                    ["artifactId"], (source, _) => source.IsFavorite(ReadFavoriteString(parameters, "artifactId")),
                    result => new { favorite = result.Flag }), "host_api_not_supported"),
            new RequestHandler("Dsh.Host.CreateFavoriteDirectory", IsFavoriteAvailable,
                (parameters, token) => FavoriteCall(token, "Dsh.Host.CreateFavoriteDirectory",
                    parameters, ["id", "name"], (source, _) => source.CreateDirectory(
                        ReadFavoriteString(parameters, "id"), ReadFavoriteString(parameters, "name")),
                    _ => new { saved = true, directoryId = ReadFavoriteString(parameters, "id") }),
                "host_api_not_supported"),
            new RequestHandler("Dsh.Host.SaveFavorite", IsFavoriteAvailable,
                (parameters, token) => FavoriteCall(token, "Dsh.Host.SaveFavorite", parameters,
                    ["targetId", "title", "directoryId"], (source, _) => source.Save(
                        ReadFavoriteString(parameters, "targetId"), ReadFavoriteString(parameters, "title"),
                        ReadFavoriteString(parameters, "directoryId")), _ => new { saved = true }),
                "host_api_not_supported"),
            new RequestHandler("Dsh.Host.RemoveFavorite", IsFavoriteAvailable,
                (parameters, token) => FavoriteCall(token, "Dsh.Host.RemoveFavorite",
                    parameters, ["targetId"], (source, _) => source.Remove(
                        ReadFavoriteString(parameters, "targetId")),
                    result => new { removed = result.Flag }), "host_api_not_supported")];
    }

    private bool IsFavoriteAvailable() => _sources.Favorites is { IsAvailable: true };

    /// <summary>
    /// GetProperty throws when the member is absent, so this is only safe after FavoriteCall has
    /// confirmed each field is present as a string.
    /// </summary>
    private static string ReadFavoriteString(JsonElement parameters, string name) =>
        parameters.GetProperty(name).GetString();

    private Task<object> FavoriteCall(CancellationToken token, string api, JsonElement parameters,
        string[] fields, Func<IDshFavoriteSource, CancellationToken, DshFavoriteResult> call,
        Func<DshFavoriteResult, object> body)
    {
        var source = _sources.Favorites;
        if (source is null) return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        // Every listed field must be present and readable as a string within 1024, and no other
        // members are allowed.
        if (!IsObjectOf(parameters, fields, []) || fields.Any(field =>
                !DshHostApi.TryReadString(parameters, field, 1024, out _)))
            return Task.FromResult<object>(OperationFailure(api, "host_favorite_invalid_request"));
        return RunHostOperationAsync(api, TimeSpan.FromSeconds(5), "host_favorite_timeout", "host_favorite_failed",
            _ =>
            {
                // The favorite call is synchronous and receives CancellationToken.None, so the
                // 5-second operation deadline is not passed on to the provider.
                var result = call(source, CancellationToken.None);
                return Task.FromResult<object>(result.Error is null ? DshHostApi.Ok(body(result))
                    : OperationFailure(api, result.Error));
            }, token);
    }

    private void StartFavoriteOpenNotifications(DshFramedConnection connection, CancellationToken token)
    {
        var source = _sources.Favorites;
        if (source is null) return;
        // The handler is detached when the connection token is cancelled, so later open requests
        // are not forwarded to a closed connection.
        source.OpenRequested += Notify;
        token.Register(() => source.OpenRequested -= Notify);

        void Notify(string artifactId, string parameterSet)
        {
            if (token.IsCancellationRequested) return;
            // Each notification is sent on the thread pool without awaiting, so the raising event
            // is not blocked by the socket write.
            _ = Task.Run(
                () => SendAsync(connection, new
                {
                    type = "favorite_open_requested",
                    artifactId,
                    parameterSet,
                }, token),
                CancellationToken.None);
        }
    }

    private void InitializeInformation()
    {
        // Search and open share one availability predicate; both are appended after whatever
        // handlers are already registered.
        _requests = [.. _requests,
            new RequestHandler("Dsh.Host.SearchInformation", IsInformationAvailable,
                SearchInformationAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.OpenInformation", IsInformationAvailable,
                OpenInformationAsync, "host_api_not_supported")];
    }

    /// <summary>`IsInformationAvailable` 只返回 `_sources.Information is { IsAvailable: true }`：没有提供者即不支持。</summary>
    private bool IsInformationAvailable() =>
        _sources.Information is { IsAvailable: true };

    /// <summary>
    /// Searches pages and components. Keywords are restricted to one to three
    /// non-blank strings up to 64 characters; maxCount defaults to twenty and
    /// cannot exceed one hundred.
    /// </summary>
    private Task<object> SearchInformationAsync(JsonElement parameters, CancellationToken token)
    {
        JsonElement keywordsElement = default;
        var source = _sources.Information;
        // Availability is checked again here because the provider can change between dispatch and
        // handling.
        if (source is not { IsAvailable: true })
        {
            return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        }

        if (!IsObjectOf(parameters, ["keywords"], ["types", "maxCount"]) ||
            !parameters.TryGetProperty("keywords", out keywordsElement) ||
            keywordsElement.ValueKind != JsonValueKind.Array ||
            keywordsElement.GetArrayLength() is < 1 or > 3)
        {
            return Task.FromResult<object>(
                OperationFailure("Dsh.Host.SearchInformation", "host_information_invalid_request"));
        }

        var keywords = new System.Collections.Generic.List<string>();
        foreach (var element in keywordsElement.EnumerateArray())
        {
            // Length 1 to 64 is checked on the raw string before trimming, so "  x  " passes and
            // is stored as "x", while an all-blank keyword is rejected by the whitespace test.
            if (element.ValueKind != JsonValueKind.String ||
                element.GetString() is not { Length: > 0 and <= 64 } keyword ||
                string.IsNullOrWhiteSpace(keyword))
            {
                return Task.FromResult<object>(
                    OperationFailure("Dsh.Host.SearchInformation", "host_information_invalid_request"));
            }
            keywords.Add(keyword.Trim());
        }

        var type = "all";
        if (parameters.TryGetProperty("types", out var typeElement))
        {
            if (typeElement.ValueKind != JsonValueKind.String ||
                typeElement.GetString() is not ("pages" or "components" or "all"))
            {
                return Task.FromResult<object>(
                    OperationFailure("Dsh.Host.SearchInformation", "host_information_invalid_request"));
            }
            // Only the three literal values are accepted, case-sensitive; when types is omitted
            // the search covers "all".
            type = typeElement.GetString()!;
        }

        // limit starts at MinimumSearchCandidates and is overwritten only when maxCount is
        // present; a value such as 2.5 or 101 fails, 100 passes.
        var limit = MinimumSearchCandidates;
        if (parameters.TryGetProperty("maxCount", out var limitElement) &&
            (limitElement.ValueKind != JsonValueKind.Number ||
                !limitElement.TryGetInt32(out limit) || limit is < 1 or > 100))
        {
            return Task.FromResult<object>(
                OperationFailure("Dsh.Host.SearchInformation", "host_information_invalid_request"));
        }

        // Search runs synchronously inside the operation delegate, and its results are mapped to
        // type, parent category and name before the reply is built.
        return RunHostOperationAsync(
            "Dsh.Host.SearchInformation",
            TimeSpan.FromSeconds(5),
            "host_information_timeout",
            "host_information_failed",
            _ => Task.FromResult<object>(DshHostApi.Ok(new
            {
                items = source.Search(keywords, type, limit)
                    .Select(item => new
                    {
                        type = item.Type,
                        parentCategory = item.ParentCategory,
                        name = item.Name,
                    })
                    .ToList(),
            })),
            token);
    }
}
