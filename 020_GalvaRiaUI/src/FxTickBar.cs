using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia tick bar — 自定义样式（结构增强）。
/// </summary>
public class FxTickBar : TickBar
{
    public FxTickBar()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.range");
    }

    /// <summary>
    /// Reuses the stock TickBar style template instead of looking up a style keyed on FxTickBar.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TickBar);
}
