/*
 * Items control bound to the avalonia.items.list theme tokens and styled with the stock
 * ItemsControl styles.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

public class FxItemsControl : ItemsControl
{
    public FxItemsControl()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.items.list");
    }

    protected override Type StyleKeyOverride => typeof(ItemsControl);
}
