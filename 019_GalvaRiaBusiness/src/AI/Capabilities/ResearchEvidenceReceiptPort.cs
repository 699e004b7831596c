/*
 * Keeps research evidence receipts in memory under random identifiers. Each receipt expires thirty
 * minutes after it is issued, and at most sixteen are held at once. Issue copies the leaves list,
 * creates a kind-prefixed id, prunes expired entries, evicts by insertion order to make room, and
 * then stores the receipt. Find also prunes first and hands back the receipt only when the
 * caller's owner matches. One lock guards both the dictionary and the queue so the two stay in
 * step.
 */
using System.Collections.Generic;

using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>Process-local, immutable evidence receipt store.</summary>
public sealed class ResearchEvidenceReceiptPort : IResearchEvidenceReceiptPort
{
    internal static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(30);
    internal const int MaxReceipts = 16;
    internal const int MaxLeavesPerReceipt = 12_000;

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();
    private readonly TimeProvider _timeProvider;

    public ResearchEvidenceReceiptPort()
        : this(TimeProvider.System)
    {
    }

    internal ResearchEvidenceReceiptPort(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public string? Issue(ResearchEvidenceReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // A receipt with no leaves, more than 12,000 leaves, or a blank kind is refused with null
        // rather than an exception.
        if (receipt.Leaves.Count == 0
            || receipt.Leaves.Count > MaxLeavesPerReceipt
            || string.IsNullOrWhiteSpace(receipt.Kind))
        {
            return null;
        }

        var immutable = receipt with { Leaves = [.. receipt.Leaves] };
        // MaxReceipts also sets the random byte count here. The 16 bytes become 32 lowercase hex
        // characters after the prefix.
        var id = PrefixFor(receipt.Kind) + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(MaxReceipts)).ToLowerInvariant();
        lock (_gate)
        {
            // Expired entries are removed first, then the earliest-issued ids are dropped until
            // there is room, so the count never exceeds MaxReceipts.
            Prune(_timeProvider.GetUtcNow());
            while (_entries.Count >= MaxReceipts && _order.TryDequeue(out var oldest)) _entries.Remove(oldest);
            _entries[id] = new Entry(immutable, _timeProvider.GetUtcNow().Add(TimeToLive));
            _order.Enqueue(id);
        }
        return id;
    }

    public ResearchEvidenceLookup Find(string evidenceId, string owner)
    {
        lock (_gate)
        {
            Prune(_timeProvider.GetUtcNow());
            if (string.IsNullOrWhiteSpace(evidenceId) || !_entries.TryGetValue(evidenceId, out var entry))
            {
                // Unknown and expired ids give the same reason, because pruning has already
                // removed expired entries.
                return new ResearchEvidenceLookup(null, "trusted_evidence_id_unknown_or_expired");
            }
            // Null owners on either side are treated as empty. A receipt with no owner therefore
            // matches only a caller whose owner is null or empty.
            return string.Equals(entry.Receipt.Owner ?? string.Empty, owner ?? string.Empty, StringComparison.Ordinal)
                ? new ResearchEvidenceLookup(entry.Receipt, null)
                : new ResearchEvidenceLookup(null, "trusted_evidence_scope_mismatch");
        }
    }

    private void Prune(DateTimeOffset now)
    {
        // Stops at the first live head entry, since later ids were issued later and got the same
        // time to live. Ids already missing from the dictionary are also dequeued.
        while (_order.TryPeek(out var id) && (!_entries.TryGetValue(id, out var entry) || entry.ExpiresAt <= now))
        {
            _order.Dequeue();
            _entries.Remove(id);
        }
    }

    /// <summary>
    /// Any kind not listed gets the generic prefix.
    /// </summary>
    private static string PrefixFor(string kind) => kind switch
    {
        "futures_market" => "fme_",
        "equity_deep_research" => "edr_",
        _ => "evd_",
    };

    private sealed record Entry(ResearchEvidenceReceipt Receipt, DateTimeOffset ExpiresAt);
}
