/*
 * Exposes the indicator selector drawer as a library page, passing the optional settings predicate
 * through unchanged.
 */
using System;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 指标库页面。
/// 直接复用现有交易图表的指标选择模板，避免行情主页面维护第二套指标浏览壳。
/// </summary>
public sealed class IndicatorLibraryView : IndicatorSelectorDrawer
{
    public IndicatorLibraryView(Func<string, IndicatorModel, bool>? canOpenSettings = null)
        : base(canOpenSettings)
    {
    }
}
