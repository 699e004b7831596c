/*
 * Computes the chart tab bar height for a component key by adding the theme's tab height to its
 * top and bottom content margins.
 */
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 图表顶栏 Tab 尺寸（由组件主题度量计算标签栏高度）。
/// </summary>
internal static class ChartChromeTabMetrics
{
    /// <summary>
    /// 标签栏高度：Height + ContentMargin 上下边距（未单独指定时取 ContentMargin.Y）。
    /// </summary>
    internal static double ResolveBarHeight(string componentKey)
    {
        var height = ResolveMetric(componentKey, "Height", 0);
        var contentMarginY = ResolveMetric(componentKey, "ContentMargin.Y", 0);
        // Top and Bottom fall back to ContentMargin.Y. With Height 28 and only ContentMargin.Y 4
        // set, the bar is 28 + 4 + 4 = 36.
        var contentMarginTop = ResolveMetric(
            componentKey,
            "ContentMargin.Top",
            contentMarginY);
        var contentMarginBottom = ResolveMetric(
            componentKey,
            "ContentMargin.Bottom",
            contentMarginY);

        return height + contentMarginTop + contentMarginBottom;
    }

    private static double ResolveMetric(string componentKey, string propertyName, double fallback)
    {
        var value = ThemeMetricExtension.EvaluateMetricExpression(
            FxComponentThemeTokens.MetricKey(componentKey, propertyName));
        // Any result not above zero counts as unset and yields the fallback.
        return value > 0 ? value : fallback;
    }
}
