/*
 * Panel bound to the layout panel theme with shared layout defaults.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

public class FxPanel : Panel
{
    public FxPanel()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout.panel");
        FxLayoutControlDefaults.Apply(this);
    }
}
