using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 下拉按钮控件封装，取次要按钮主题。
/// </summary>
public class FxDropDownButton : DropDownButton
{
    public FxDropDownButton()
    {
        FxComponentThemeBinder.Bind(this, "button.secondary");
    }

    /// <summary>
    /// Keeps the stock DropDownButton template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(DropDownButton);
}
