/*
 * Creates panel search controllers that all share one RecentSearchStore. By default this is
 * RecentSearchStore.Shared; the internal constructor lets another store be injected.
 */
using GalvaRia.Interface.Selection;

namespace GalvaRia.CompositeControl.KeyboardElf;

public sealed class PanelSecuritySearchControllerFactory : IPanelSecuritySearchControllerFactory
{
    private readonly RecentSearchStore _recentSearchStore;

    public PanelSecuritySearchControllerFactory()
        : this(RecentSearchStore.Shared)
    {
    }

    internal PanelSecuritySearchControllerFactory(RecentSearchStore recentSearchStore)
    {
        _recentSearchStore = recentSearchStore;
    }

    public IPanelSecuritySearchController Create(IPanelSecuritySearchSelectionHandler selectionHandler)
    {
        return new PanelSecuritySearchController(_recentSearchStore, selectionHandler);
    }
}
