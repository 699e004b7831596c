/*
 * List box item bound to the list item theme tokens, using the stock ListBoxItem styles.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

public class FxListBoxItem : ListBoxItem
{
    public FxListBoxItem()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.items.list.item");
    }

    protected override Type StyleKeyOverride => typeof(ListBoxItem);
}
