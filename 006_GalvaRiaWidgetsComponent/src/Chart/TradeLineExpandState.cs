/*
 * Keeps a process-wide, lock-guarded set of "security|lineKey" strings that records which trade
 * lines are shown expanded. A group of member keys counts as expanded if any one member is in the
 * set. Expand adds every member key and Collapse removes every member key. A null or empty
 * security makes each method return false or do nothing.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// Visual-only expansion marker for trade lines. Holds per-member line-key markers under
/// Security|lineKey pairs for the lifetime of the process; not persisted.
/// Keyed by security + line key only.
/// </summary>
internal static class TradeLineExpandState
{
    /// <summary>
    /// One lock is shared by all three methods, because HashSet is not safe for concurrent reads
    /// and writes.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Ordinal comparison matches keys exactly, character by character, with no culture or case
    /// folding.
    /// </summary>
    private static readonly HashSet<string> ExpandedMembers = new(System.StringComparer.Ordinal);

    internal static bool IsExpanded(string security, IReadOnlyList<string> memberLineKeys)
    {
        if (string.IsNullOrEmpty(security))
        {
            return false;
        }

        lock (Gate)
        {
            for (var i = 0; i < memberLineKeys.Count; i++)
            {
                // One expanded member is enough, so partly collapsed groups still report as
                // expanded.
                if (ExpandedMembers.Contains(Compose(security, memberLineKeys[i])))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static void Expand(string security, IReadOnlyList<string> memberLineKeys)
    {
        if (string.IsNullOrEmpty(security))
        {
            return;
        }

        lock (Gate)
        {
            for (var i = 0; i < memberLineKeys.Count; i++)
            {
                _ = ExpandedMembers.Add(Compose(security, memberLineKeys[i]));
            }
        }
    }

    internal static void Collapse(string security, IReadOnlyList<string> memberLineKeys)
    {
        if (string.IsNullOrEmpty(security))
        {
            return;
        }

        lock (Gate)
        {
            for (var i = 0; i < memberLineKeys.Count; i++)
            {
                _ = ExpandedMembers.Remove(Compose(security, memberLineKeys[i]));
            }
        }
    }

    /// <summary>
    /// For example, security "A" and key "B" become "A|B".
    /// </summary>
    private static string Compose(string security, string lineKey)
    {
        return security + "|" + lineKey;
    }
}
