/*
 * Validates and carries out a host API request to add, update or delete a sticky note on a
 * security, or to set that security's short text title. Parameters are checked for shape, length
 * and per-action combination before the security is resolved. Then, while holding the action
 * serial lock, update and delete look up the existing notes. The user sees a confirmation card
 * with a preview, and only a confirmed request reaches ApplyStickyNoteAsync. Refusals come back as
 * failure objects carrying host_note_* codes.
 */
using System.Text.Json;
using GalvaRia.Interface;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    internal async Task<object> WriteStickyNoteAsync(JsonElement parameters, CancellationToken token)
    {
        const string operation = "Dsh.Host.WriteStickyNote";
        // Both the note source and the confirmation service are required; without either the whole
        // call reports host_note_not_supported.
        if (!IsMarkNoteWritable() || _sources.MarkNote is not { } source || _sources.ActionConfirmation is not { } confirmation)
            return DshHostApi.Fail("host_api_not_supported");
        if (!IsObjectOf(parameters, ["market", "code", "action"], ["content", "noteId", "timeStamp", "title", "all"])
            || !DshHostApi.TryReadString(parameters, "action", 16, out var action) || action is not ("add" or "update" or "delete" or "setTitle"))
            return OperationFailure(operation, "host_note_invalid_request");
        string? content = null, title = null, noteId = null, timeStamp = null;
        var all = false;
        // An absent property leaves content0 as default, whose ValueKind is Undefined, so neither
        // branch assigns and content stays null; a present non-string, or text over 2000
        // characters, fails.
        if (parameters.TryGetProperty("content", out var content0) && (content0.ValueKind != JsonValueKind.String || content0.GetString() is not { Length: <= 2000 })) return OperationFailure(operation, "host_note_invalid_request"); else if (content0.ValueKind == JsonValueKind.String) content = content0.GetString();
        // The title is trimmed before its length check, so at most 4 characters remain; an empty
        // title such as "   " passes and is previewed as a return to the default.
        if (parameters.TryGetProperty("title", out var title0) && (title0.ValueKind != JsonValueKind.String || title0.GetString()?.Trim() is not { Length: <= 4 })) return OperationFailure(operation, "host_note_invalid_request"); else if (title0.ValueKind == JsonValueKind.String) title = title0.GetString()!.Trim();
        if (parameters.TryGetProperty("noteId", out var id0) && (id0.ValueKind != JsonValueKind.String || id0.GetString() is not { Length: > 0 and <= 64 })) return OperationFailure(operation, "host_note_invalid_request"); else if (id0.ValueKind == JsonValueKind.String) noteId = id0.GetString();
        if (parameters.TryGetProperty("timeStamp", out var ts0) && (ts0.ValueKind != JsonValueKind.String || ts0.GetString() is not { Length: > 0 and <= 64 })) return OperationFailure(operation, "host_note_invalid_request"); else if (ts0.ValueKind == JsonValueKind.String) timeStamp = ts0.GetString();
        // Only JSON true or false is accepted; an absent flag keeps all at false.
        if (parameters.TryGetProperty("all", out var all0) && all0.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return OperationFailure(operation, "host_note_invalid_request"); else if (all0.ValueKind != JsonValueKind.Undefined) all = all0.GetBoolean();
        // Add needs non-blank content alone. Update needs content plus exactly one selector,
        // noteId or timeStamp. Delete takes either all with no selector or exactly one selector.
        // setTitle takes only a title. For example, delete with all=true and noteId "x" is
        // rejected.
        if (!(action switch
        {
            "add" => !string.IsNullOrWhiteSpace(content) && title is null && noteId is null && timeStamp is null && !all,
            "update" => !string.IsNullOrWhiteSpace(content) && title is null && (noteId is null) != (timeStamp is null) && !all,
            "delete" => content is null && title is null && (all ? noteId is null && timeStamp is null : (noteId is null) != (timeStamp is null)),
            _ => title is not null && content is null && noteId is null && timeStamp is null && !all,
        }))
            return OperationFailure(operation, "host_note_invalid_request");
        var (security, error) = await ResolveMarkTargetAsync(parameters, operation, token).ConfigureAwait(false);
        if (error is not null) return error;
        // One write at a time: a second card must wait for the first card to settle.
        await _actionSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            CheckIdentity(token);
            IReadOnlyList<DshStickyNote> targets = [];
            if (action is "update" or "delete")
            {
                var notes = await source.GetNotesAsync(security, token).ConfigureAwait(false);
                // A timeStamp selector is compared with FormatNoteTimeStamp(Created), the same
                // formatter add returns, so an add's timeStamp can select that note later.
                targets = all ? notes : [.. notes.Where(n => noteId is not null ? n.NoteId == noteId : FormatNoteTimeStamp(n.Created) == timeStamp)];
                // Even with all=true, a security that has no notes reports not found instead of
                // deleting zero notes.
                if (targets.Count == 0) return OperationFailure(operation, "host_note_not_found");
                // Several notes can share one formatted timestamp, so a selector matching more
                // than one note is refused unless all was set.
                if (!all && targets.Count != 1) return OperationFailure(operation, "host_note_ambiguous");
            }
            var line = DescribeMark(security);
            var (cardTitle, preview) = action switch
            {
                "add" => ("确认为以下证券新增便签？", new[] { $"{line}：{Preview(content!)}" }),
                "update" => ("确认修改以下便签？", new[] { $"{line}：{Preview(targets[0].Content)} → {Preview(content!)}" }),
                "delete" => ($"确认删除以下 {targets.Count} 条便签？", targets.Select(n => $"{line}：{Preview(n.Content)}").ToArray()),
                _ => ("确认修改以下证券的文字标记？", new[] { $"{line}：{(title!.Length == 0 ? "恢复默认" : title)}" }),
            };
            // Delete cards use the error tone. A non-null result is a refusal code that is passed
            // straight back as the failure.
            var result = await ConfirmActionAsync(confirmation, "修改股票便签", cardTitle, preview, token, action == "delete" ? GalvaRiaOverlayTone.Error : GalvaRiaOverlayTone.Info).ConfigureAwait(false);
            if (result is not null) return OperationFailure(operation, result);
            // The write runs with WatchlistWriteTimeout, and the call supplies the codes to report
            // on timeout or failure.
            return await RunHostOperationAsync(operation, WatchlistWriteTimeout, "host_note_timeout", "host_note_failed",
                ct => ApplyStickyNoteAsync(source, security, action, content, title, targets, ct), token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so that an early return or an exception does not block every
            // later write.
            _actionSerial.Release();
        }
    }

    /// <summary>
    /// Runs a confirmed note write. An update whose note has gone in the meantime reports
    /// host_note_not_found instead of success.
    /// </summary>
    private static async Task<object> ApplyStickyNoteAsync(IDshMarkNoteSource source, DshWatchlistCandidate security,
        string action, string? content, string? title, IReadOnlyList<DshStickyNote> targets, CancellationToken token)
    {
        switch (action)
        {
            case "add":
                var note = await source.AddNoteAsync(security, content!, token).ConfigureAwait(false);
                return DshHostApi.Ok(new { noteId = note.NoteId, timeStamp = FormatNoteTimeStamp(note.Created) });
            // targets[0] exists because the caller allowed update only with exactly one match; a
            // false result means the note went missing after confirmation.
            case "update":
                return await source.UpdateNoteAsync(security, targets[0].NoteId, content!, token).ConfigureAwait(false)
                    ? DshHostApi.Ok(new { noteId = targets[0].NoteId })
                    : OperationFailure("Dsh.Host.WriteStickyNote", "host_note_not_found");
            case "delete":
                // Notes are deleted by id alone, collected from the targets confirmed earlier.
                await source.DeleteNotesAsync([.. targets.Select(n => n.NoteId)], token).ConfigureAwait(false);
                return DshHostApi.Ok(new { deleted = targets.Count });
            default:
                // title may be the empty string, which the preview described as restoring the
                // default.
                await source.SetNoteTitleAsync(security, title!, token).ConfigureAwait(false);
                return DshHostApi.Ok(new { title });
        }
    }
}
