/*
 * A Border that applies its component theme and the shared layout defaults when constructed.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

public class FxBorder : Border
{
    public FxBorder()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout.border");
        FxLayoutControlDefaults.Apply(this);
    }
}
