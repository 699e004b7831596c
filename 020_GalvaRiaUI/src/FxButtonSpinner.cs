/*
 * Wraps the stock button spinner so it takes its look from the shared spinner theme entry while
 * keeping the stock control theme.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 旋转按钮控件封装，统一旋转操作行样式。
/// </summary>
public class FxButtonSpinner : ButtonSpinner
{
    public FxButtonSpinner()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.selection.buttonSpinner");
    }
    protected override Type StyleKeyOverride => typeof(ButtonSpinner);
}
