using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// Grid that applies the grid layout theme key and the shared layout defaults.
/// </summary>
public class FxGrid : Grid
{
    public FxGrid()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.LayoutGrid);
        FxLayoutControlDefaults.Apply(this);
    }
}
