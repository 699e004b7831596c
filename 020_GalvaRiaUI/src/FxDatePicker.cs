using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 日期选择器控件封装。
/// </summary>
public class FxDatePicker : DatePicker
{
    public FxDatePicker()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.PickerDate);
    }

    /// <summary>
    /// Keeps the stock DatePicker template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(DatePicker);
}
