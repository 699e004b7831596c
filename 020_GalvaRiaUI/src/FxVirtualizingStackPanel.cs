/*
 * Binds a virtualizing stack panel to the generic layout component key.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的虚拟化堆叠面板</summary>
public class FxVirtualizingStackPanel : VirtualizingStackPanel
{
    public FxVirtualizingStackPanel()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout");
    }
}
