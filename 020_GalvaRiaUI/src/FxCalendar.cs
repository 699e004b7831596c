/*
 * Wraps the stock calendar so it binds to the shared date theme entry and keeps the stock
 * template.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 日历控件封装，统一日期分区样式。
/// </summary>
public class FxCalendar : Calendar
{
    public FxCalendar()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.datetime.date");
    }
    protected override Type StyleKeyOverride => typeof(Calendar);
}
