namespace GalvaRia.Interface.AI;

/// <summary>
/// Optional AI/workspace host surface for first-class portal entries.
/// Holds use the same stable identity space as layout management.
/// </summary>
public interface IAIPortalModuleHost
{
    /// <summary>
    /// PageId is the same identity used by layout management.
    /// </summary>
    IReadOnlyList<(Guid PageId, string Title)> GetPortalModules();

    /// <summary>
    /// False when no portal module has that page id.
    /// </summary>
    bool TryActivatePortalModule(Guid pageId);
}
