/*
 * Writes AI audit entries and reads back recent ones, limited by maxCount.
 */
namespace GalvaRia.Interface.AI;

public interface IAIAuditTrail
{
    void Write(AIAuditEntry entry);

    IReadOnlyList<AIAuditEntry> GetRecentEntries(int maxCount);
}
