using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 带标题内容控件封装。
/// </summary>
public class FxHeaderedContentControl : Avalonia.Controls.Primitives.HeaderedContentControl
{
    public FxHeaderedContentControl()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.HeaderedContent);
    }

    /// <summary>
    /// Keeps the stock HeaderedContentControl template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Primitives.HeaderedContentControl);
}
