using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 菜单栏控件封装。
/// </summary>
public class FxMenu : Menu
{
    public FxMenu()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.NavigationMenu);
    }

    /// <summary>
    /// Keeps the stock Menu template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Menu);
}
