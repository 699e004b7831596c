using Avalonia.Controls;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 图表叠加指标信息视图提供者契约
/// </summary>
public interface IChartIndicatorSummaryProvider
{
    /// <summary>
    /// 构建并获取常驻的指标 UI 视图，挂接到外部容器
    /// </summary>
    Control GetSelectedIndicatorsView();
}
