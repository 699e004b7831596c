/*
 * Tracks tool calls awaiting execution, keyed by server id when one exists and otherwise by
 * session and tool call id. Streamed events add entries, an authoritative list replaces them and
 * marks unlisted pending ones as orphaned, resolutions update status, and Snapshot gives a sorted
 * list. The dictionary tolerates concurrent callers, but stored action objects are shared and
 * changed in place.
 */
using GalvaRia.Interface.AI;
using GalvaRia.Interface.AI.CallaTro;
using GalvaRia.Interface.AI.CallaTro.Models;
using System.Collections.Concurrent;

namespace GalvaRia.Business.AI.CallaTro
{
    /// <summary>
    /// Keep pending action execution state in memory.
    /// </summary>
    public sealed class CallaTroPendingActionStore
    {
        private readonly ConcurrentDictionary<string, CallaTroPendingAction> _actionsByKey =
            new(StringComparer.Ordinal);

        public void UpsertFromEvent(CallaTroAgentEvent evt)
        {
            // Only tool_pending events with a tool call id are kept, and a missing status defaults
            // to pending.
            if (!string.Equals(evt.Type, "tool_pending", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(evt.ToolCallId))
                return;

            var action = new CallaTroPendingAction
            {
                SessionId = evt.SessionId,
                ToolCallId = evt.ToolCallId,
                ConnectorId = evt.ConnectorId,
                ToolName = evt.ToolName,
                Args = evt.Args,
                Status = string.IsNullOrWhiteSpace(evt.Status) ? "pending" : evt.Status,
                Provenance = evt.Provenance
            };

            _actionsByKey[BuildKey(action)] = action;
        }

        public IReadOnlyList<CallaTroPendingAction> MergeAuthoritative(
            IReadOnlyList<CallaTroPendingAction> authoritativePending)
        {
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);

            foreach (var action in authoritativePending)
            {
                // The event copy sets no Id, so it sits under its call key; once the authoritative
                // copy carries an Id, e.g. call:s1:c1 becoming id:42, the old entry is dropped to
                // avoid a duplicate.
                var previousKey = BuildEventKey(action);
                if (!string.Equals(previousKey, BuildKey(action), StringComparison.Ordinal))
                {
                    _actionsByKey.TryRemove(previousKey, out _);
                }

                var key = BuildKey(action);
                seenKeys.Add(key);
                _actionsByKey[key] = action;
            }

            // ToArray iterates a fixed copy; unlisted entries stay, but a pending one turns
            // orphaned while other statuses are left alone.
            foreach (var item in _actionsByKey.ToArray())
            {
                if (seenKeys.Contains(item.Key))
                    continue;

                if (string.Equals(item.Value.Status, "pending", StringComparison.OrdinalIgnoreCase))
                    item.Value.Status = "orphaned";
            }

            return Snapshot();
        }

        public void MarkResolved(CallaTroPendingAction action, string status)
        {
            var key = BuildKey(action);
            // Updating the stored instance keeps objects already handed out in step; an unknown
            // action is stored as given.
            if (_actionsByKey.TryGetValue(key, out var existing))
            {
                existing.Status = status;
                return;
            }

            action.Status = status;
            _actionsByKey[key] = action;
        }

        public IReadOnlyList<CallaTroPendingAction> Snapshot()
        {
            // Pending entries come first because the bool key is sorted descending; ties go by
            // tool name ignoring case, then by call id.
            return _actionsByKey.Values
                .OrderByDescending(item => string.Equals(item.Status, "pending", StringComparison.OrdinalIgnoreCase))
                .ThenBy(item => item.ToolName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.ToolCallId, StringComparer.Ordinal)
                .ToList();
        }

        private static string BuildKey(CallaTroPendingAction action)
        {
            if (!string.IsNullOrWhiteSpace(action.Id))
                return $"id:{action.Id}";

            return BuildEventKey(action);
        }

        private static string BuildEventKey(CallaTroPendingAction action)
        {
            return $"call:{action.SessionId ?? string.Empty}:{action.ToolCallId ?? string.Empty}";
        }
    }
}
