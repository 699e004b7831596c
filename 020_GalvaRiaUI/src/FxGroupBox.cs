using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 分组框控件封装。
/// </summary>
public class FxGroupBox : Avalonia.Controls.Primitives.HeaderedContentControl
{
    public FxGroupBox()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.GroupBox);
    }

    /// <summary>
    /// Keeps the stock HeaderedContentControl template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Primitives.HeaderedContentControl);
}
