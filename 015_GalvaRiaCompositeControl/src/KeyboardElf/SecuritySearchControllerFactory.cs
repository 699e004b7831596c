/*
 * Creates search controllers that share one recent-search store: by default the shared store, or
 * one injected internally.
 */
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

    /// <summary>
    /// Each call returns a new controller, and the scope id is passed through to key the history it
    /// records.
    /// </summary>
    public ISecuritySearchController Create(
        Guid historyScopeId,
        SecuritySearchPopupPresentation? presentation = null,
        KeyboardElfSearchSourceMode sourceMode = default)
    {
        return new SecuritySearchController(historyScopeId, _recentSearchStore, presentation, sourceMode);
    }
}
