using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 可选中文本控件封装。
/// </summary>
public class FxSelectableTextBlock : SelectableTextBlock
{
    public FxSelectableTextBlock()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.TextSelectable);
    }

    /// <summary>
    /// Keeps the stock SelectableTextBlock template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(SelectableTextBlock);
}
