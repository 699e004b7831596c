using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 拆分按钮控件封装，取次要按钮主题。
/// </summary>
public class FxSplitButton : SplitButton
{
    public FxSplitButton()
    {
        FxComponentThemeBinder.Bind(this, "button.secondary");
    }

    /// <summary>
    /// Keeps the stock SplitButton template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(SplitButton);
}
