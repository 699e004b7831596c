/*
 * Binds a uniform grid panel to the generic layout component key.
 */
using Avalonia.Controls.Primitives;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的等比网格容器</summary>
public class FxUniformGrid : UniformGrid
{
    public FxUniformGrid()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout");
    }
}
