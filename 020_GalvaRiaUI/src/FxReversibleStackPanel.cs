/*
 * Reversible stack panel passed to FxComponentThemeBinder.Bind with the "avalonia.layout" key on
 * construction.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia.UI 可反向堆叠面板。
/// </summary>
public class FxReversibleStackPanel : ReversibleStackPanel
{
    public FxReversibleStackPanel()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout");
    }
}
