/*
 * Keeps the strip's presenters in spec order for display and indexed by Security for routing
 * quotes. Rebuild must run before Apply can find any item.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Widgets;

internal sealed class BottomIndexPresenterCollection
{
    private readonly List<BottomIndexItemPresenter> _items = new();
    private readonly Dictionary<Security, BottomIndexItemPresenter> _itemsBySecurity = new();

    public IReadOnlyList<BottomIndexItemPresenter> Items => _items;

    public void Rebuild(IReadOnlyList<BottomIndexSpec> specs, BottomIndexPresentationOptions presentation)
    {
        _items.Clear();
        _itemsBySecurity.Clear();
        foreach (var spec in specs)
        {
            var item = new BottomIndexItemPresenter(spec, presentation);
            _items.Add(item);
            // If two specs share a Security, both appear in Items but only the later one receives
            // quotes.
            _itemsBySecurity[spec.Security] = item;
        }
    }

    public void ResetAll()
    {
        foreach (var item in _items)
        {
            item.Reset();
        }
    }

    public bool Apply(Security security, Dictionary<QuoteField, object?> fields)
    {
        // An unknown security returns false without touching any item.
        return _itemsBySecurity.TryGetValue(security, out var item) && item.Apply(fields);
    }
}
