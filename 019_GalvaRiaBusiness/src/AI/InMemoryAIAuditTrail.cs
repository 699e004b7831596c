/*
 * Holds AI audit entries in memory behind one lock, keeping only the 200 most recently written and
 * returning snapshot arrays sorted newest first.
 */
using GalvaRia.Interface.AI;

namespace GalvaRia.Business.AI;

public sealed class InMemoryAIAuditTrail : IAIAuditTrail
{
    private readonly List<AIAuditEntry> _entries = new();
    private readonly object _syncRoot = new();

    public void Write(AIAuditEntry entry)
    {
        lock (_syncRoot)
        {
            _entries.Add(entry);
            if (_entries.Count > 200)
            {
                // Trims by insertion order, not by timestamp: a 201st write removes index 0.
                _entries.RemoveRange(0, _entries.Count - 200);
            }
        }
    }

    public IReadOnlyList<AIAuditEntry> GetRecentEntries(int maxCount)
    {
        lock (_syncRoot)
        {
            // Math.Max makes a zero or negative maxCount still return one entry when any exist.
            return _entries.OrderByDescending(item => item.Timestamp).Take(Math.Max(1, maxCount)).ToArray();
        }
    }
}
