/*
 * Adds host requests that read and change a security's colour and number marks and read its sticky
 * notes, plus security-page navigation and Pine indicator helpers. Each handler checks the exact
 * shape of its JSON parameters and resolves the security through the watchlist resolution. It then
 * runs the source call through RunHostOperationAsync, which races the call against a deadline and
 * rechecks the session identity on both sides. Writes take _actionSerial and need an inline
 * confirmation first, so only one confirm-and-write runs at a time. Failures are logged and
 * returned as Fail results carrying a stable error code.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh
{
    internal sealed partial class DshHostSession
    {
        /// <summary>
        /// Rebuilds _requests as the existing entries plus four new ones, so handlers registered
        /// earlier are kept. Reads are gated on availability and writes on writability, and each
        /// handler is paired with host_api_not_supported.
        /// </summary>
        private void InitializeMarkNote()
        {
            _requests =
            [
                .. _requests,
                new RequestHandler("Dsh.Host.GetStockMarks", () => IsMarkNoteAvailable(),
                    GetStockMarksAsync, "host_api_not_supported"),
                new RequestHandler("Dsh.Host.SetStockMark", () => IsMarkNoteWritable(),
                    SetStockMarkAsync, "host_api_not_supported"),
                new RequestHandler("Dsh.Host.GetStickyNotes", () => IsMarkNoteAvailable(),
                    GetStickyNotesAsync, "host_api_not_supported"),
                new RequestHandler("Dsh.Host.WriteStickyNote", () => IsMarkNoteWritable(),
                    WriteStickyNoteAsync, "host_api_not_supported"),
            ];
        }

        /// <summary>
        /// True only when the capabilities resolve to a non-null value and the mark/note source
        /// exists and reports itself available.
        /// </summary>
        private bool IsMarkNoteAvailable()
        {
            return _resolveCapabilities() is { } && _sources.MarkNote is { IsAvailable: true };
        }

        /// <summary>
        /// Writing also needs the action-confirmation source, because SetStockMark asks the user
        /// before any write.
        /// </summary>
        private bool IsMarkNoteWritable()
        {
            return IsMarkNoteAvailable() && _sources.ActionConfirmation is { IsAvailable: true };
        }

        // 导出文本备注的时间行（便签行首时间印末尾的目标格式）
        internal static string FormatNoteTimeStamp(DateTime time)
        {
            // InvariantCulture keeps the digits stable. Hours 0–11 get the morning marker and the
            // rest get the afternoon marker, while the clock part stays 24-hour: 14:05:09 becomes
            // the afternoon marker followed by "14:05:09".
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{time:yyyy年MM月dd日} {(time.Hour < 12 ? "上午" : "下午")} {time:HH:mm:ss}");
        }

        // 执行操作只回证券名与代码，不含市场/资产类型字段
        private static string DescribeMark(DshWatchlistCandidate security)
        {
            // Builds "Name（Code）" with full-width parentheses, which appears in the confirmation
            // line.
            return security.Name + "（" + security.Code + "）";
        }

        private async Task<(DshWatchlistCandidate? Candidate, object? Error)> ResolveMarkTargetAsync(
            JsonElement parameters, string api, CancellationToken token)
        {
            // A missing or malformed market/code pair is reported as an invalid mark request
            // before any lookup.
            if (!DshHostApi.TryReadSecurity(parameters, out DshRealtimeSecurity security))
                return (null, OperationFailure(api, "host_mark_invalid_request"));
            // The note APIs reuse this method, so watchlist resolution errors come back renamed
            // into the mark namespace: host_watchlist_X becomes host_mark_X, even for note calls.
            WatchlistResolution resolution = await ResolveWatchlistTargetAsync(security, token)
                .ConfigureAwait(false);
            if (resolution.Candidate is { } candidate)
                return (candidate, null);
            return (null, OperationFailure(
                api, resolution.Error.Replace("host_watchlist_", "host_mark_")));
        }

        // 查询市场与代码；颜色/数字没有标记时返回 null，不创建也不写入
        private async Task<object> GetStockMarksAsync(JsonElement parameters, CancellationToken token)
        {
            // The source is read once into a local so the lambda below uses the same instance that
            // was null-checked here.
            IDshMarkNoteSource? source = _sources.MarkNote;
            if (source is null)
                return DshHostApi.Fail("host_api_not_supported");
            // The parameters must be an object with exactly the keys market and code. Any extra or
            // missing key is rejected.
            if (!IsObjectOf(parameters, ["market", "code"]))
                return OperationFailure("Dsh.Host.GetStockMarks", "host_mark_invalid_request");
            (DshWatchlistCandidate? security, object? error) = await ResolveMarkTargetAsync(
                parameters, "Dsh.Host.GetStockMarks", token).ConfigureAwait(false);
            if (error is not null)
                return error;
            return await RunHostOperationAsync(
                "Dsh.Host.GetStockMarks",
                TimeSpan.FromSeconds(5),
                "host_mark_timeout",
                "host_mark_failed",
                _ =>
                {
                    // A stored colour index is mapped to its wire name through MarkColors. A
                    // stored number index 0–8 becomes 1–9 on the wire; for example, 4 becomes 5.
                    // An index outside that range, or an absent one, yields null.
                    DshStockMarks marks = source.GetMarks(security!);
                    string? color = marks.ColorIndex is { } colorIndex
                        ? MarkColors.FirstOrDefault(item => item.Index == colorIndex).Wire
                        : null;
                    int? number = marks.NumberIndex is { } numberIndex and >= 0 and <= 8
                        ? numberIndex + 1
                        : null;
                    // Both fields are always present, and null means no mark of that kind. Reading
                    // never creates or writes a mark.
                    return Task.FromResult<object>(DshHostApi.Ok(new { color, number }));
                },
                token).ConfigureAwait(false);
        }

        // 修改须内联二次确认，执行与结果仍复核发起时的界面身份；取消/超时一律即时返回，均不写入
        private async Task<object> SetStockMarkAsync(JsonElement parameters, CancellationToken token)
        {
            IDshMarkNoteSource? source = _sources.MarkNote;
            IDshActionConfirmation? confirmation = _sources.ActionConfirmation;
            // Writability is rechecked at call time and both sources are captured, so a source
            // that disappears after registration still yields not-supported.
            if (!IsMarkNoteWritable() || source is null || confirmation is null)
                return DshHostApi.Fail("host_api_not_supported");
            // Exactly the four keys are required, and kind must be a string of at most 8
            // characters equal to "color" or "number".
            if (!IsObjectOf(parameters, ["market", "code", "kind", "value"]) ||
                !DshHostApi.TryReadString(parameters, "kind", 8, out string kind) ||
                kind != "color" && kind != "number")
                return OperationFailure("Dsh.Host.SetStockMark", "host_mark_invalid_request");
            // value is guaranteed present by IsObjectOf. JSON null means clear, which leaves index
            // null and the label set to the clear text.
            JsonElement value = parameters.GetProperty("value");
            int? index = null;
            string valueText = "清除";
            if (value.ValueKind != JsonValueKind.Null)
            {
                if (kind == "color")
                {
                    // Only names listed in WritableMarkColors are accepted. The index then comes
                    // from MarkColors, so every writable name must also appear there, or First
                    // throws.
                    if (value.ValueKind != JsonValueKind.String ||
                        value.GetString() is not { } name ||
                        Array.IndexOf(WritableMarkColors, name) < 0)
                        return OperationFailure("Dsh.Host.SetStockMark", "host_mark_invalid_value");
                    index = MarkColors.First(item => item.Wire == name).Index;
                    // This label is used only in the confirmation line. Any accepted name that
                    // matches none of the first four arms gets the last label.
                    valueText = name switch
                    {
                        "red" => "红色",
                        "orange" => "橙色",
                        "blue" => "蓝色",
                        "green" => "绿色",
                        _ => "紫色"
                    };
                }
                else
                {
                    // The wire range is 1–9 and the stored index is 0–8, the inverse of
                    // GetStockMarks: 3 is stored as 2. Non-integers such as 2.5 fail TryGetInt32.
                    if (value.ValueKind != JsonValueKind.Number ||
                        !value.TryGetInt32(out int number) || number is < 1 or > 9)
                        return OperationFailure("Dsh.Host.SetStockMark", "host_mark_invalid_value");
                    index = number - 1;
                    valueText = number.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            (DshWatchlistCandidate? security, object? error) = await ResolveMarkTargetAsync(
                parameters, "Dsh.Host.SetStockMark", token).ConfigureAwait(false);
            if (error is not null)
                return error;
            // 样式二次确认，明确指明证券与目标状态
            await _actionSerial.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The identity is checked before the dialog is shown, so a session that has
                // changed since the request started never prompts.
                CheckIdentity(token);
                string kindText = kind == "color" ? "颜色标记" : "数字标记";
                // A null result means the user confirmed. Any other string is the error code
                // returned unchanged.
                string? cancellation = await ConfirmActionAsync(
                    confirmation,
                    "修改股票标记",
                    "确认修改以下证券的" + kindText + "？",
                    [DescribeMark(security!) + "：" + kindText + " → " + valueText],
                    token).ConfigureAwait(false);
                if (cancellation is not null)
                    return OperationFailure("Dsh.Host.SetStockMark", cancellation);
                // The write runs while the lock is still held, using WatchlistWriteTimeout. A null
                // index asks the source to clear the mark.
                return await RunHostOperationAsync(
                    "Dsh.Host.SetStockMark",
                    WatchlistWriteTimeout,
                    "host_mark_timeout",
                    "host_mark_failed",
                    async operationToken =>
                    {
                        // The setter is chosen by kind, and both setters receive the
                        // deadline-linked token rather than the caller's token.
                        await (kind == "color"
                            ? source.SetColorMarkAsync(security!, index, operationToken)
                            : source.SetNumberMarkAsync(security!, index, operationToken)).ConfigureAwait(false);
                        return DshHostApi.Ok(new { success = true });
                    },
                    token).ConfigureAwait(false);
            }
            finally
            {
                _actionSerial.Release();
            }
        }

        // 读取证券的文本备注，按创建时间排序；等待超出期限即返回超时
        private async Task<object> GetStickyNotesAsync(JsonElement parameters, CancellationToken token)
        {
            IDshMarkNoteSource? source = _sources.MarkNote;
            if (source is null)
                return DshHostApi.Fail("host_api_not_supported");
            // Same exact two-key shape as GetStockMarks, but the error uses the note namespace.
            if (!IsObjectOf(parameters, ["market", "code"]))
                return OperationFailure("Dsh.Host.GetStickyNotes", "host_note_invalid_request");
            (DshWatchlistCandidate? security, object? error) = await ResolveMarkTargetAsync(
                parameters, "Dsh.Host.GetStickyNotes", token).ConfigureAwait(false);
            if (error is not null)
                return error;
            // Notes get a 10-second limit, twice the limit for reading marks.
            return await RunHostOperationAsync(
                "Dsh.Host.GetStickyNotes",
                TimeSpan.FromSeconds(10),
                "host_note_timeout",
                "host_note_failed",
                async deadline =>
                {
                    // Notes are fetched first and the title second. Each note is then sorted
                    // ascending by Created and mapped to its id, formatted time stamp and content.
                    IReadOnlyList<DshStickyNote> notes = await source.GetNotesAsync(
                        security!, deadline).ConfigureAwait(false);
                    string title = source.GetNoteTitle(security!);
                    return DshHostApi.Ok(new
                    {
                        title,
                        notes = notes.OrderBy(note => note.Created)
                            .Select(note => new
                            {
                                noteId = note.NoteId,
                                timeStamp = FormatNoteTimeStamp(note.Created),
                                content = note.Content
                            }).ToList()
                    });
                },
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Keeps at most 60 characters and appends an ellipsis when cut, so a 75-character text
        /// becomes 61 characters.
        /// </summary>
        private static string Preview(string text)
        {
            return text.Length <= 60 ? text : text[..60] + "…";
        }

        /// <summary>
        /// Plain reference navigation: period and securities are rejected because page is false.
        /// </summary>
        private Task<object?> NavigateSecurityAsync(JsonElement parameters, CancellationToken token)
        {
            return NavigateSecurityCoreAsync(parameters, false, token);
        }

        // 以代码+资产类型+当前或指定周期定向证券页
        private Task<object?> OpenSecurityPageAsync(JsonElement parameters, CancellationToken token)
        {
            // Page navigation: the optional period and the securities list are allowed.
            return NavigateSecurityCoreAsync(parameters, true, token);
        }

        /// <summary>
        /// Source update: this is page mode but requires securities and sourceTicket and rejects
        /// period.
        /// </summary>
        private Task<object?> UpdateSecurityPageSourceAsync(JsonElement parameters, CancellationToken token)
        { return NavigateSecurityCoreAsync(parameters, true, token, true); }

        private async Task<object?> NavigateSecurityCoreAsync(JsonElement parameters, bool page, CancellationToken token, bool updateSource = false)
        {
            // The allowed top-level keys are target, period and securities, plus sourceTicket only
            // when updating. target must have exactly three keys: market (≤32 chars), code (≤64
            // chars) and assetType (≤16 chars), and assetType must be a known type.
            if (parameters.ValueKind != JsonValueKind.Object ||
                parameters.EnumerateObject().Any(p => p.Name is not ("target" or "period" or "securities") &&
                    !(updateSource && p.Name == "sourceTicket")) ||
                !parameters.TryGetProperty("target", out JsonElement target) ||
                target.ValueKind != JsonValueKind.Object ||
                target.EnumerateObject().Count() != 3 ||
                !TryReadNavigationString(target, "market", 32, out string market) ||
                !TryReadNavigationString(target, "code", 64, out string code) ||
                !TryReadNavigationString(target, "assetType", 16, out string assetType) ||
                !DshAssetTypes.IsKnown(assetType))
                return NavigationFailure("host_navigation_invalid_target");
            // The market/code pair must form a valid Security, or the target is rejected.
            GalvaRia.Model.Security security = new(market, code);
            if (GalvaRia.Model.Security.IsNullOrBad(security))
                return NavigationFailure("host_navigation_invalid_target");
            // The given assetType must equal the one resolved from the market alone. A mismatch or
            // a failed resolution gives the unresolved error rather than the invalid-target error.
            if (!DshAssetTypes.TryResolve(market, null, out string resolved) ||
                resolved != assetType)
                return NavigationFailure("host_navigation_asset_type_unresolved");
            string? period = null;
            // period is rejected outright for reference navigation and for source updates.
            // Otherwise it must be a 1–32 character string that PeriodParser accepts, and only the
            // raw string is kept.
            if (parameters.TryGetProperty("period", out JsonElement periodElement))
            {
                // period 可省略（不传即沿用当前周期）；传入时非法即拒
                if (!page || updateSource || periodElement.ValueKind != JsonValueKind.String ||
                    periodElement.GetString() is not { } value || value.Length is < 1 or > 32 ||
                    !GalvaRia.Model.PeriodParser.TryParse(value, out _))
                    return NavigationFailure("host_navigation_invalid_period");
                period = value;
            }
            IReadOnlyList<GalvaRia.Model.Security>? workingSecurities = null;
            if (parameters.TryGetProperty("securities", out JsonElement securities))
            {
                // The list is allowed only in page mode and must hold 1 to 100 entries.
                if (!page ||
                    securities.ValueKind != JsonValueKind.Array ||
                    securities.GetArrayLength() is < 1 or > 100)
                    return NavigationFailure("host_navigation_invalid_list");
                List<GalvaRia.Model.Security> parsedSecurities = [];
                HashSet<GalvaRia.Model.Security> identities = [];
                foreach (JsonElement item in securities.EnumerateArray())
                {
                    // Each entry must have exactly market and code. Duplicates are caught by the
                    // HashSet, and the list keeps the caller's order.
                    if (item.ValueKind != JsonValueKind.Object ||
                        item.EnumerateObject().Count() != 2 ||
                        !TryReadNavigationString(item, "market", 32, out string itemMarket) ||
                        !TryReadNavigationString(item, "code", 64, out string itemCode))
                        return NavigationFailure("host_navigation_invalid_list");
                    GalvaRia.Model.Security parsed = new(itemMarket, itemCode);
                    if (GalvaRia.Model.Security.IsNullOrBad(parsed) || !identities.Add(parsed))
                        return NavigationFailure("host_navigation_invalid_list");
                    parsedSecurities.Add(parsed);
                }
                // The target itself must appear in the list, or the whole request is rejected.
                if (!identities.Contains(security))
                    return NavigationFailure("host_navigation_invalid_list");
                workingSecurities = parsedSecurities;
            }
            Guid sourceTicket = default;
            // sourceTicket must be the 32-hex "N" Guid form and not Guid.Empty, and it is valid
            // only when a securities list was also given.
            if (updateSource)
            {
                // `sourceTicket` 为 32 位十六进制 Guid，须同时提供 `securities`
                if (workingSecurities is null ||
                    !TryReadNavigationString(parameters, "sourceTicket", 32, out string ticketText) ||
                    !Guid.TryParseExact(ticketText, "N", out sourceTicket) || sourceTicket == Guid.Empty)
                    return NavigationFailure("host_navigation_invalid_source_update");
            }
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A 10-second deadline linked to the caller's token lets the catch blocks tell a local
            // timeout apart from cancellation by the caller.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                CheckIdentity(token);
                // The navigation port is resolved on every call. If none is available, the result
                // is unavailable instead of an exception.
                GalvaRia.Interface.Capabilities.Ports.IWorkspaceReferenceNavigationPort? navigation = _resolveNavigationPort?.Invoke();
                if (navigation is null)
                    return NavigationFailure("host_navigation_unavailable");
                if (updateSource)
                {
            // A source update only reports whether it rendered. It does not check the landing
            // target like page navigation does.
            bool rendered = await navigation.TryUpdateSecurityPageSourceAsync(
                        sourceTicket, security, workingSecurities!, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
                    CheckIdentity(token);
                    deadline.Token.ThrowIfCancellationRequested();
                    return DshHostApi.Ok(new { rendered });
                }
                // Page mode passes the period and list. Reference mode passes only the security
                // and asset type.
                Task<GalvaRia.Interface.Capabilities.Ports.WorkspaceReferenceNavigationResult> operation = page
                    ? navigation.NavigateSecurityPageAsync(security, period, workingSecurities, deadline.Token)
                    : navigation.NavigateReferenceAsync(security, assetType, deadline.Token);
                // If the deadline wins the race, this continuation reads a later fault's Exception
                // so that the fault is observed.
                _ = operation.ContinueWith(
                    t => { _ = t.Exception; }, CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion |
                    TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                    // WaitAsync stops waiting at the deadline but does not stop the navigation
                    // itself.
                    GalvaRia.Interface.Capabilities.Ports.WorkspaceReferenceNavigationResult result =
                        await operation.WaitAsync(deadline.Token).ConfigureAwait(false);
                CheckIdentity(token);
                deadline.Token.ThrowIfCancellationRequested();
                // One specific port message maps to unavailable. Every other failure maps to the
                // generic failure code.
                if (!result.Success)
                    return NavigationFailure(result.Message == "主页面尚未初始化"
                        ? "host_navigation_unavailable"
                        : "host_navigation_failed");
                if (!result.Visible)
                    return NavigationFailure("host_navigation_not_visible");
                // Navigation that lands on a different security than the one requested counts as a
                // mismatch, even when it succeeded and is visible.
                if (result.LandedSecurity != security)
                    return NavigationFailure("host_navigation_target_mismatch");
                // Only page navigation that returns a ticket echoes it back in "N" form. All other
                // successes fall through to the inline success object at the end, which has no
                // ticket.
                if (page && result.SourceTicket is Guid ticket)
                    return DshHostApi.Ok(new
                    {
                        navigated = true,
                        landedTarget = new { market, code, assetType },
                        sourceTicket = ticket.ToString("N")
                    });
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested && !token.IsCancellationRequested)
            {
                // Reached only when the local deadline fired and the caller did not cancel. Any
                // other exception, including the caller's own cancellation, ends in the generic
                // failure branch below after the identity check.
                CheckIdentity(token);
                return NavigationFailure("host_navigation_timeout");
            }
            catch (Exception)
            {
                CheckIdentity(token);
                return NavigationFailure("host_navigation_failed");
            }
            return new { success = true, data = new { navigated = true, landedTarget = new { market, code, assetType } } };
        }

        /// <summary>
        /// text stays empty unless every check passes. The final assignment inside the condition
        /// sets it and always evaluates true. Missing, non-string, whitespace-only or too-long
        /// values all fail.
        /// </summary>
        private static bool TryReadNavigationString(JsonElement target, string name, int maximum,
            out string text)
        {
            text = string.Empty;
            return target.TryGetProperty(name, out JsonElement element) &&
                   element.ValueKind == JsonValueKind.String &&
                   element.GetString() is { } value &&
                   !string.IsNullOrWhiteSpace(value) &&
                   value.Length <= maximum &&
                   (text = value) is not null;
        }

        /// <summary>
        /// Every navigation failure is logged under the NavigateSecurity API name, whichever entry
        /// point was called.
        /// </summary>
        private static object NavigationFailure(string error)
        {
            DshHostApi.LogFailure("Dsh.Host.NavigateSecurity", error);
            return DshHostApi.Fail(error);
        }

        /// <summary>
        /// The identity is checked before starting the operation and again after it finishes. A
        /// deadline that fires just after a result arrives still turns that result into the timeout
        /// error. Cancellation by the caller's token is not caught by either filter, so it
        /// propagates.
        /// </summary>
        private async Task<object> RunHostOperationAsync(
            string api,
            TimeSpan timeout,
            string timeoutError,
            string failedError,
            Func<CancellationToken, Task<object>> operation,
            CancellationToken token)
        {
            using CancellationTokenSource deadline =
                CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(timeout);
            try
            {
                CheckIdentity(token);
                Task<object> task = operation(deadline.Token);
                // This continuation runs only when the task faults. Reading Exception observes a
                // fault that lands after WaitAsync has already given up.
                _ = task.ContinueWith(static finished =>
                    { _ = finished.Exception; }, CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion |
                    TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                object result = await task.WaitAsync(deadline.Token).ConfigureAwait(false);
                CheckIdentity(token);
                deadline.Token.ThrowIfCancellationRequested();
                return result;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                CheckIdentity(token);
                return OperationFailure(api, timeoutError);
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                CheckIdentity(token);
                return OperationFailure(api, failedError);
            }
        }

        /// <summary>
        /// Logs the error under the given API name, then returns the standard Fail result.
        /// </summary>
        private static object OperationFailure(string api, string error)
        {
            DshHostApi.LogFailure(api, error);
            return DshHostApi.Fail(error);
        }

        // 执行前内联二次确认，仅运行壳层内部呈现；确认回调复核宿主界面身份，
        // 返回 null 表示已确认，否则返回取消/超时错误
        private async Task<string?> ConfirmActionAsync(
            IDshActionConfirmation confirmation,
            string title,
            string header,
            IReadOnlyList<string> lines,
            CancellationToken token,
            GalvaRia.UI.GalvaRiaOverlayTone tone = default)
        {
            using CancellationTokenSource deadline =
                CancellationTokenSource.CreateLinkedTokenSource(token);
            // The dialog gets its own ActionConfirmTimeout limit. IsIdentityCurrent is passed
            // along so the dialog can recheck the host identity.
            deadline.CancelAfter(ActionConfirmTimeout);
            DshWatchlistConfirmResult result;
            try
            {
                result = await confirmation.ConfirmActionAsync(
                    title, header, lines, tone, IsIdentityCurrent, deadline.Token)
                    .WaitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // A local timeout becomes the timeout code, and any other failure becomes
                // confirmation-required. Cancellation by the caller's token is not caught and
                // propagates.
                return "host_action_timeout";
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                return "host_action_confirmation_required";
            }
            CheckIdentity(token);
            // Even a confirmed result counts as a timeout if the deadline fired by the time the
            // call returned.
            if (deadline.IsCancellationRequested)
                return "host_action_timeout";
            // Only Confirmed yields null. Cancelled maps to the cancelled code, and any other
            // result requires confirmation again.
            return result switch
            {
                DshWatchlistConfirmResult.Confirmed => null,
                DshWatchlistConfirmResult.Cancelled => "host_action_cancelled",
                _ => "host_action_confirmation_required"
            };
        }

        /// <summary>
        /// Every property must be listed in required or optional and may appear only once, which
        /// matters because JSON allows duplicate names. All required names must be present. For
        /// required market and code, {market, code, x} fails and {market} fails.
        /// </summary>
        private static bool IsObjectOf(JsonElement element, string[] required, params string[] optional)
        {
            if (element.ValueKind != JsonValueKind.Object)
                return false;
            HashSet<string> found = new(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if ((!required.Contains(property.Name) && !optional.Contains(property.Name)) ||
                    !found.Add(property.Name))
                    return false;
            }
            return required.All(found.Contains);
        }

        // 仅在 indicator 声明的参数区内读取 overlay 布尔参数。
        [GeneratedRegex(@"\bindicator\s*\((?<args>[^)]*)\)")]
        private static partial Regex PineIndicatorDeclaration();

        /// <summary>
        /// Case-insensitive with word boundaries, and only the first overlay= argument is used.
        /// </summary>
        [GeneratedRegex(@"\boverlay\s*=\s*(?<value>true|false)\b", RegexOptions.IgnoreCase)]
        private static partial Regex PineOverlayArgument();

        /// <summary>
        /// Returns null when there is no indicator(...) declaration or no overlay argument inside
        /// it. The argument capture stops at the first ')', so indicator("X", overlay=true) gives
        /// true and indicator("X") gives null.
        /// </summary>
        internal static bool? DeclaredPineOverlay(string script)
        {
            Match declaration = PineIndicatorDeclaration().Match(script);
            if (!declaration.Success)
                return null;
            Match overlay = PineOverlayArgument().Match(declaration.Groups["args"].Value);
            if (!overlay.Success)
                return null;
            return overlay.Groups["value"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Like InitializeMarkNote, this keeps the earlier handlers and appends both Pine requests,
        /// each gated on IsPineWritable.
        /// </summary>
        private void InitializePine()
        {
            _requests =
            [
                .. _requests,
                new RequestHandler(
                    "Dsh.Host.GeneratePineIndicator", () => IsPineWritable(),
                    GeneratePineIndicatorAsync, "host_api_not_supported"),
                new RequestHandler(
                    "Dsh.Host.DeletePineIndicator", () => IsPineWritable(),
                    DeletePineIndicatorAsync, "host_api_not_supported")
            ];
        }

        /// <summary>
        /// Both the Pine source and the confirmation source must report themselves available.
        /// </summary>
        private bool IsPineWritable()
        {
            return _sources.Pine is { IsAvailable: true } &&
                   _sources.ActionConfirmation is { IsAvailable: true };
        }

        /// <summary>
        /// The error falls back to host_pine_failed when the outcome has none. The detail is cut to
        /// 300 characters without an ellipsis.
        /// </summary>
        private static object PineFailure(string api, DshPineOutcome outcome)
        {
            DshHostApi.LogFailure(api, outcome.Error ?? "host_pine_failed");
            return new
            {
                success = false,
                error = outcome.Error ?? "host_pine_failed",
                detail = outcome.Detail is { Length: > 300 } value
                    ? value[..300]
                    : outcome.Detail
            };
        }

        private static string PreviewScript(string source)
        {
            // Keeps at most 300 characters and appends an ellipsis when the script is longer.
            return source.Length <= 300 ? source : source[..300] + "…";
        }
    }
}
