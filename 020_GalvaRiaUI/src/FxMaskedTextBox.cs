using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 掩码输入框控件封装。
/// </summary>
public class FxMaskedTextBox : MaskedTextBox
{
    public FxMaskedTextBox()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.InputMaskedTextBox);
    }

    /// <summary>
    /// Keeps the stock MaskedTextBox template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(MaskedTextBox);
}
