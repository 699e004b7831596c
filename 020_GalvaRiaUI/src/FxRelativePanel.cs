/*
 * Relative panel passed to FxComponentThemeBinder.Bind with the "avalonia.layout" key on
 * construction.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia.UI 相对布局面板。
/// </summary>
public class FxRelativePanel : RelativePanel
{
    public FxRelativePanel()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout");
    }
}
