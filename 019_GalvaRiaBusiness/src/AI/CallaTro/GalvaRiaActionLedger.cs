/*
 * Tracks the approval lifecycle of tool calls so that a write runs only after a matching user
 * decision. A tool_pending event is registered under its session and call id, together with a hash
 * of its canonical arguments. Approval or rejection moves the record out of PendingApproval with a
 * scope-dependent expiry. TryBeginExecutionAsync checks tool name, argument hash, status and
 * expiry before marking the record Executing, and CompleteExecutionAsync records the outcome. Each
 * public method that touches records takes the one-slot gate and loads the ledger file for the
 * current data directory when the path differs from the last one loaded.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.AI.CallaTro.Models;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.CallaTro;

public sealed class GalvaRiaActionLedger
{
    private const string LedgerDirectoryName = "galvaria-action-ledger";
    private const string LedgerFileName = "active-actions.json";
    /// <summary>
    /// Cap on terminal records (Rejected, Failed, Expired, Succeeded) enforced by
    /// TrimTerminalRecordsLocked; pending, approved and executing records are never counted or
    /// removed.
    /// </summary>
    private const int MaxRetainedRecords = 256;

    /// <summary>
    /// GetApprovalTtl picks between these: any scope other than session_all gets the 15-minute
    /// lifetime.
    /// </summary>
    private static readonly TimeSpan OnceApprovalTtl = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan SessionApprovalTtl = TimeSpan.FromHours(24);

    private readonly CallaTroRuntimeSettingsManager _settingsManager;
    private readonly string? _storageDirectoryOverride;
    /// <summary>
    /// Lets one caller in at a time; every method whose name ends in Locked is only called while it
    /// is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by BuildActionKey(sessionId, toolCallId); holds the records read from _loadedPath plus
    /// every later change.
    /// </summary>
    private readonly Dictionary<string, LedgerRecord> _recordsByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-session switches set by SetSessionAllGrantAsync; kept only in memory, never written to
    /// the file, and not cleared when EnsureLoadedLocked reloads.
    /// </summary>
    private readonly Dictionary<string, bool> _sessionGrantOverrides = new(StringComparer.Ordinal);
    /// <summary>
    /// Path whose contents are in _recordsByKey; it is null until the first load, so the first call
    /// always reads the file.
    /// </summary>
    private string? _loadedPath;

    public GalvaRiaActionLedger(CallaTroRuntimeSettingsManager settingsManager, string? storageDirectoryOverride = null)
    {
        _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        _storageDirectoryOverride = storageDirectoryOverride;
    }

    /// <summary>
    /// Returns the action id for a tool_pending event and writes it back onto the event. Returns an
    /// empty string without touching the ledger when the type differs or the session id, tool call
    /// id or tool name is blank.
    /// </summary>
    public async Task<string> RegisterPendingAsync(CallaTroAgentEvent evt, CancellationToken cancellationToken = default)
    {
        if (!string.Equals(evt.Type, "tool_pending", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(evt.SessionId) ||
            string.IsNullOrWhiteSpace(evt.ToolCallId) ||
            string.IsNullOrWhiteSpace(evt.ToolName))
        {
            return string.Empty;
        }

        // Missing args are hashed as {}, the same text ComputeCanonicalHash uses for blank input.
        // An event without args therefore matches a later execution whose argsJson is null or
        // blank.
        var argsJson = evt.Args is { } args ? args.GetRawText() : "{}";
        var key = BuildActionKey(evt.SessionId, evt.ToolCallId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoadedLocked();
            if (_recordsByKey.TryGetValue(key, out var existingRecord))
            {
                // A repeat registration with the same canonical args just returns the existing id.
                // Different args mark the record Failed whatever its status, so approval and
                // execution are refused from then on. The old id is still returned.
                if (!string.Equals(existingRecord.ArgsHash, ComputeCanonicalHash(argsJson), StringComparison.Ordinal))
                {
                    existingRecord.Status = LedgerActionStatus.Failed;
                    existingRecord.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    existingRecord.FailureReason = "同一工具调用的参数快照发生变化。";
                    PersistLocked();
                }
                evt.GalvaRiaActionId = existingRecord.ActionId;
                return existingRecord.ActionId;
            }

            var record = new LedgerRecord
            {
                ActionId = Guid.NewGuid().ToString("N"),
                SessionId = evt.SessionId,
                ToolCallId = evt.ToolCallId,
                ConnectorId = evt.ConnectorId ?? string.Empty,
                ToolName = evt.ToolName,
                ArgsHash = ComputeCanonicalHash(argsJson),
                Status = LedgerActionStatus.PendingApproval,
                CreatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            _recordsByKey[key] = record;
            // Trimming happens only here and in CompleteExecutionAsync, always before the write.
            TrimTerminalRecordsLocked();
            PersistLocked();
            evt.GalvaRiaActionId = record.ActionId;
            return record.ActionId;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Copies the ledger id and status name onto the action. It leaves the action unchanged when no
    /// record matches and never changes or writes the ledger.
    /// </summary>
    public async Task BindPendingActionAsync(CallaTroPendingAction action, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(action.SessionId) || string.IsNullOrWhiteSpace(action.ToolCallId)) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoadedLocked();
            if (_recordsByKey.TryGetValue(BuildActionKey(action.SessionId, action.ToolCallId), out var record))
            {
                action.GalvaRiaActionId = record.ActionId;
                action.GalvaRiaActionStatus = record.Status.ToString();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Both outcomes go through ResolveApprovalAsync; a rejection always stores a null scope and a
    /// zero expiry.
    /// </summary>
    public async Task<ActionLedgerDecision> ApproveAsync(CallaTroPendingAction action, string? approvalScope, CancellationToken cancellationToken = default)
    {
        return await ResolveApprovalAsync(action, approvalScope, approve: true, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ActionLedgerDecision> RejectAsync(CallaTroPendingAction action, CancellationToken cancellationToken = default)
    {
        return await ResolveApprovalAsync(action, approvalScope: null, approve: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// HasSessionAllGrantLocked checks this override before any record. True lets unregistered
    /// calls in the session execute, while false blocks that path even when an unexpired
    /// session_all approval exists. Registered calls are unaffected, and nothing is persisted.
    /// </summary>
    public async Task SetSessionAllGrantAsync(string sessionId, bool allow, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoadedLocked();
            _sessionGrantOverrides[sessionId] = allow;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Gate in front of a write tool. On Allow the record becomes Executing and stays so until
    /// CompleteExecutionAsync, so a second call for the same key is denied as
    /// action_already_consumed.
    /// </summary>
    public async Task<ActionLedgerDecision> TryBeginExecutionAsync(
        string sessionId,
        string toolCallId,
        string toolName,
        string? argsJson,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(toolCallId))
        {
            return ActionLedgerDecision.Deny("action_identity_missing", "写操作缺少会话或调用标识。");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoadedLocked();
            var key = BuildActionKey(sessionId, toolCallId);
            if (!_recordsByKey.TryGetValue(key, out var record))
            {
                // An unregistered call passes only under a session_all grant; it then gets a fresh
                // Approved record built from these very arguments.
                if (!HasSessionAllGrantLocked(sessionId))
                {
                    return ActionLedgerDecision.Deny("action_not_approved", "该写操作没有对应的 GalvaRia 用户授权。");
                }

                // ExpiresAtMs stays 0, which the expiry check below treats as no expiry. Because
                // HasSessionAllGrantLocked requires a future expiry, this record does not itself
                // count as a grant.
                record = new LedgerRecord
                {
                    ActionId = Guid.NewGuid().ToString("N"),
                    SessionId = sessionId,
                    ToolCallId = toolCallId,
                    ToolName = toolName,
                    ArgsHash = ComputeCanonicalHash(argsJson),
                    Status = LedgerActionStatus.Approved,
                    ApprovalScope = "session_all",
                    CreatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                _recordsByKey[key] = record;
            }

            // Checks run in order: snapshot, then status, then expiry. Tool names compare
            // case-insensitively and hashes exactly; reordered properties or whitespace in
            // argsJson do not cause a mismatch.
            if (!string.Equals(record.ToolName, toolName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(record.ArgsHash, ComputeCanonicalHash(argsJson), StringComparison.Ordinal))
            {
                return ActionLedgerDecision.Deny("action_snapshot_mismatch", "待执行动作与用户确认的快照不一致。");
            }
            // Executing and Succeeded give action_already_consumed; PendingApproval, Rejected,
            // Failed and Expired give action_not_approved.
            if (record.Status != LedgerActionStatus.Approved)
            {
                return ActionLedgerDecision.Deny(
                    record.Status is LedgerActionStatus.Executing or LedgerActionStatus.Succeeded ? "action_already_consumed" : "action_not_approved",
                    "该动作当前状态不允许执行：" + record.Status.ToString());
            }
            // Example: a once approval at time T stores T + 900,000 ms. A call at or after that
            // instant sets Expired and persists it, so later attempts fail the status check
            // instead.
            if (record.ExpiresAtMs > 0 && record.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                record.Status = LedgerActionStatus.Expired;
                record.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                PersistLocked();
                return ActionLedgerDecision.Deny("action_expired", "该确认已过期，请重新发起操作。");
            }

            // Executing is persisted before returning, so a reloaded ledger still treats the
            // action as consumed.
            record.Status = LedgerActionStatus.Executing;
            record.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            PersistLocked();
            return ActionLedgerDecision.Allow(record.ActionId);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Finds the record by action id with a linear scan. It does nothing unless the record is
    /// Executing, so repeated or late completions are ignored. Success clears any earlier failure
    /// reason.
    /// </summary>
    public async Task CompleteExecutionAsync(string actionId, bool succeeded, string? failureReason, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(actionId)) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoadedLocked();
            var record = _recordsByKey.Values.FirstOrDefault(item => string.Equals(item.ActionId, actionId, StringComparison.Ordinal));
            if (record is null || record.Status != LedgerActionStatus.Executing) return;
            record.Status = succeeded ? LedgerActionStatus.Succeeded : LedgerActionStatus.Failed;
            record.FailureReason = succeeded ? null : failureReason;
            record.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            TrimTerminalRecordsLocked();
            PersistLocked();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns an Approved or Rejected record to PendingApproval so it can be resolved again;
    /// records in other states are left alone. ExpiresAtMs is kept, and the next approval
    /// overwrites it.
    /// </summary>
    public async Task RevertResolutionAsync(string actionId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(actionId)) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoadedLocked();
            var record = _recordsByKey.Values.FirstOrDefault(item => string.Equals(item.ActionId, actionId, StringComparison.Ordinal));
            if (record is not null && record.Status is LedgerActionStatus.Approved or LedgerActionStatus.Rejected)
            {
                record.Status = LedgerActionStatus.PendingApproval;
                record.ApprovalScope = null;
                record.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                PersistLocked();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Only a PendingApproval record can be resolved, so a second approve or reject returns
    /// action_already_resolved.
    /// </summary>
    private async Task<ActionLedgerDecision> ResolveApprovalAsync(
        CallaTroPendingAction action,
        string? approvalScope,
        bool approve,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(action.SessionId) || string.IsNullOrWhiteSpace(action.ToolCallId))
        {
            return ActionLedgerDecision.Deny("action_identity_missing", "待确认动作缺少会话或调用标识。");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoadedLocked();
            if (!_recordsByKey.TryGetValue(BuildActionKey(action.SessionId, action.ToolCallId), out var record))
            {
                return ActionLedgerDecision.Deny("action_not_found", "待确认动作已失效，请重新发起请求。");
            }
            if (record.Status != LedgerActionStatus.PendingApproval)
            {
                return ActionLedgerDecision.Deny("action_already_resolved", "该动作已经处理：" + record.Status.ToString());
            }

            record.Status = approve ? LedgerActionStatus.Approved : LedgerActionStatus.Rejected;
            // Any scope other than session_all, including null or unknown text, becomes once.
            // Example: a session_all approval at T expires at T plus 24 hours.
            record.ApprovalScope = approve ? NormalizeScope(approvalScope) : null;
            record.ExpiresAtMs = approve ? DateTimeOffset.UtcNow.Add(GetApprovalTtl(record.ApprovalScope)).ToUnixTimeMilliseconds() : 0L;
            record.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            PersistLocked();
            action.GalvaRiaActionId = record.ActionId;
            action.GalvaRiaActionStatus = record.Status.ToString();
            return ActionLedgerDecision.Allow(record.ActionId);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// An explicit override wins outright. Otherwise a grant exists when any record in the session
    /// has scope session_all, a future expiry, and status Approved, Executing or Succeeded.
    /// </summary>
    private bool HasSessionAllGrantLocked(string sessionId)
    {
        if (_sessionGrantOverrides.TryGetValue(sessionId, out var allowed))
        {
            return allowed;
        }

        return _recordsByKey.Values.Any(record =>
            string.Equals(record.SessionId, sessionId, StringComparison.Ordinal) &&
            string.Equals(record.ApprovalScope, "session_all", StringComparison.OrdinalIgnoreCase) &&
            record.ExpiresAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() &&
            record.Status is LedgerActionStatus.Approved or LedgerActionStatus.Executing or LedgerActionStatus.Succeeded);
    }

    /// <summary>
    /// Reloads only when the resolved path differs from _loadedPath, for example after the settings
    /// data directory changes. In-memory records are cleared first and are not written to the old
    /// path.
    /// </summary>
    private void EnsureLoadedLocked()
    {
        var path = GetLedgerFilePath();
        if (string.Equals(path, _loadedPath, StringComparison.Ordinal)) return;
        _recordsByKey.Clear();
        _loadedPath = path;
        try
        {
            // A missing file means an empty ledger. Records lacking a session, call or action id
            // are skipped, and a later duplicate key replaces an earlier one.
            if (!File.Exists(path)) return;
            var json = File.ReadAllText(path, Encoding.UTF8);
            var records = JsonHelper.DeserializeObjectByString<List<LedgerRecord>>(json) ?? new List<LedgerRecord>();
            foreach (var record in records)
            {
                if (string.IsNullOrWhiteSpace(record.SessionId) || string.IsNullOrWhiteSpace(record.ToolCallId) || string.IsNullOrWhiteSpace(record.ActionId))
                {
                    continue;
                }
                _recordsByKey[BuildActionKey(record.SessionId, record.ToolCallId)] = record;
            }
        }
        catch (Exception ex)
        {
            // _loadedPath is already set, so a failed load is not retried, and the next persist
            // overwrites the file with what is in memory.
            LogHelper.Quote.LogWarn("[GalvaRiaActionLedger] load ledger failed; historical grants are ignored: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes every record, oldest CreatedAtMs first, to a .tmp file and moves it over the ledger
    /// file, so the file is replaced in one move rather than written in place. Errors are only
    /// logged, and the in-memory change stands.
    /// </summary>
    private void PersistLocked()
    {
        try
        {
            var path = _loadedPath ?? GetLedgerFilePath();
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var records = _recordsByKey.Values.OrderBy(item => item.CreatedAtMs).ToList();
            var json = JsonHelper.SerializeObjectByModel(records);
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[GalvaRiaActionLedger] persist ledger failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The constructor's override directory, when given, replaces the data directory from settings.
    /// </summary>
    private string GetLedgerFilePath()
    {
        var dataDir = _storageDirectoryOverride ?? CallaTroRuntimePaths.ResolveDataDir(_settingsManager.GetCurrent());
        return Path.Combine(dataDir, LedgerDirectoryName, LedgerFileName);
    }

    /// <summary>
    /// Keeps the 256 most recently updated terminal records. Example: with 300 of them, the 44 with
    /// the oldest UpdatedAtMs are removed.
    /// </summary>
    private void TrimTerminalRecordsLocked()
    {
        var staleKeys = _recordsByKey.Values
            .Where(item => item.Status is LedgerActionStatus.Rejected or LedgerActionStatus.Failed or LedgerActionStatus.Expired or LedgerActionStatus.Succeeded)
            .OrderByDescending(item => item.UpdatedAtMs)
            .Skip(MaxRetainedRecords)
            .ToArray();
        foreach (var stale in staleKeys)
        {
            _recordsByKey.Remove(BuildActionKey(stale.SessionId, stale.ToolCallId));
        }
    }

    private static string NormalizeScope(string? scope)
    {
        return string.Equals(scope, "session_all", StringComparison.OrdinalIgnoreCase) ? "session_all" : "once";
    }

    private static TimeSpan GetApprovalTtl(string? scope)
    {
        return string.Equals(scope, "session_all", StringComparison.OrdinalIgnoreCase)
            ? SessionApprovalTtl
            : OnceApprovalTtl;
    }

    private static string BuildActionKey(string sessionId, string toolCallId) => sessionId + ":" + toolCallId;

    /// <summary>
    /// Blank input hashes as {}. Invalid JSON makes JsonDocument.Parse throw, and the callers'
    /// finally blocks still release the gate. The result is uppercase hex of SHA-256 over the
    /// canonical bytes.
    /// </summary>
    private static string ComputeCanonicalHash(string? json)
    {
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            WriteCanonicalJson(writer, document.RootElement);
        }
        return Convert.ToHexString(SHA256.HashData(buffer.WrittenSpan));
    }

    /// <summary>
    /// Sorts object properties by ordinal name at every depth, keeps array order, and writes
    /// compactly. Example: {"b":1,"a":[2,1]} and {"a":[2,1],"b":1} give identical bytes, while
    /// [1,2] and [2,1] differ.
    /// </summary>
    private static void WriteCanonicalJson(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonicalJson(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) WriteCanonicalJson(writer, item);
                writer.WriteEndArray();
                break;
            // Strings, numbers, booleans and null are written through unchanged.
            default:
                element.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Stored form of one action; timestamps are Unix milliseconds, and an ExpiresAtMs of 0 means
    /// no expiry is set.
    /// </summary>
    private sealed class LedgerRecord
    {
        public string ActionId { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;
        public string ToolCallId { get; set; } = string.Empty;
        public string ConnectorId { get; set; } = string.Empty;
        public string ToolName { get; set; } = string.Empty;
        public string ArgsHash { get; set; } = string.Empty;
        public LedgerActionStatus Status { get; set; }
        public string? ApprovalScope { get; set; }
        public string? FailureReason { get; set; }
        public long ExpiresAtMs { get; set; }
        public long CreatedAtMs { get; set; }
        public long UpdatedAtMs { get; set; }
    }

    private enum LedgerActionStatus
    {
        PendingApproval = 0,
        Approved = 1,
        Rejected = 2,
        Executing = 3,
        Succeeded = 4,
        Failed = 5,
        Expired = 6
    }
}

/// <summary>
/// Allow sets Allowed and ActionId. Deny leaves Allowed false and ActionId null and carries a code
/// plus a user-facing message.
/// </summary>
public sealed class ActionLedgerDecision
{
    public bool Allowed { get; init; }
    public string? ActionId { get; init; }
    public string? ErrorCode { get; init; }
    public string? Message { get; init; }

    public static ActionLedgerDecision Allow(string actionId) => new() { Allowed = true, ActionId = actionId };
    public static ActionLedgerDecision Deny(string errorCode, string message) => new() { ErrorCode = errorCode, Message = message };
}
