/*
 * Creates standalone search controllers that all share one RecentSearchStore. Each call builds a
 * new controller scoped to the given history id, with optional presentation settings.
 */
using System;
using GalvaRia.Interface.Selection;

namespace GalvaRia.CompositeControl.KeyboardElf;

public sealed class SecuritySearchControllerFactory : ISecuritySearchControllerFactory
{
    private readonly RecentSearchStore _recentSearchStore;

    public SecuritySearchControllerFactory()
        : this(RecentSearchStore.Shared)
    {
    }

    internal SecuritySearchControllerFactory(RecentSearchStore recentSearchStore)
    {
        _recentSearchStore = recentSearchStore;
    }

    public ISecuritySearchController Create(
        Guid historyScopeId,
        SecuritySearchPopupPresentation? presentation = null)
    {
        return new SecuritySearchController(historyScopeId, _recentSearchStore, presentation);
    }
}
