/*
 * Writes audit entries and reads back recent ones, up to a requested count.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.AI
{
    public interface IAIAuditTrail
    {
        void Write(AIAuditEntry entry);
        IReadOnlyList<AIAuditEntry> GetRecentEntries(int maxCount);
    }
}
