/*
 * Layout transform control bound to the avalonia.layout theme tokens on construction.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

public class FxLayoutTransformControl : LayoutTransformControl
{
    public FxLayoutTransformControl()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout");
    }
}
