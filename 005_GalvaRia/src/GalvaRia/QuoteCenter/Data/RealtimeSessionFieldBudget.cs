/*
 * Spreads realtime field subscriptions over at most four sessions. Each field is owned by one
 * session and counted once per reservation that holds it. Reserve places new fields, and Release,
 * given Reserve's result, lowers the counts and frees a field when its last reference goes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalvaRia.QuoteCenter.Data;

/// <summary>系统级 realtime 会话字段预算：最多四个会话，每个会话的字段数有上限。</summary>
internal sealed class RealtimeSessionFieldBudget
{
    internal const int MaximumSessionCount = 4;
    private const int MaximumFieldCount = 50;
    private const uint FullCode = 5;

    private readonly Lock _gate = new();
    private readonly Dictionary<uint, (int SessionIndex, int Count)> _owners = [];

    /// <summary>为一次客户端订阅保留字段；容量不足时返回 null。</summary>
    internal IReadOnlyDictionary<int, uint[]>? Reserve(IEnumerable<uint> fields)
    {
        using Lock.Scope _ = _gate.EnterScope();
        // FullCode uses no budget slot; it is put back at the head of each session's list.
        var requested = fields.Where(field => field != FullCode).Distinct().ToArray();
        // Reserve works on a copy, so returning null on lack of capacity leaves the stored owners
        // unchanged.
        var owners = new Dictionary<uint, (int SessionIndex, int Count)>(_owners);
        var counts = new int[MaximumSessionCount];
        foreach (var value in owners.Values)
        {
            counts[value.SessionIndex]++;
        }

        var assignments = new Dictionary<int, List<uint>>();
        foreach (uint field in requested)
        {
            if (!owners.TryGetValue(field, out var owner))
            {
                // A session takes new fields while it owns fewer than 49, so with FullCode a list
                // holds at most 50 entries. Across four sessions that allows at most 196 distinct
                // fields.
                int session = Array.FindIndex(counts, count => count < MaximumFieldCount - 1);
                if (session < 0)
                {
                    return null;
                }

                counts[session]++;
                owner = (session, 0);
            }

            owners[field] = (owner.SessionIndex, owner.Count + 1);
            if (!assignments.TryGetValue(owner.SessionIndex, out List<uint>? sessionFields))
            {
                sessionFields = [FullCode];
                assignments[owner.SessionIndex] = sessionFields;
            }

            sessionFields.Add(field);
        }

        // Example: an empty request yields {0: [FullCode]}. Request [10, 11, 10] on an empty
        // budget yields {0: [FullCode, 10, 11]} with each count at 1.
        if (assignments.Count == 0)
        {
            assignments[0] = [FullCode];
        }

        _owners.Clear();
        foreach (var owner in owners)
        {
            _owners.Add(owner.Key, owner.Value);
        }

        return assignments.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
    }

    /// <summary>释放一次订阅保留的字段引用。</summary>
    internal void Release(IReadOnlyDictionary<int, uint[]> reservation)
    {
        using Lock.Scope _ = _gate.EnterScope();
        foreach (uint field in reservation.Values.SelectMany(fields => fields))
        {
            if (field == FullCode || !_owners.TryGetValue(field, out var owner))
            {
                continue;
            }

            // A count of 1 removes the field, freeing its slot in its session.
            if (owner.Count == 1)
            {
                _owners.Remove(field);
            }
            else
            {
                _owners[field] = (owner.SessionIndex, owner.Count - 1);
            }
        }
    }
}
