using Avalonia.Controls;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 表示可向外部宿主提供周期切换工具栏的图表插件。
/// </summary>
public interface IChartPeriodToolbarProvider
{
    /// <summary>
    /// 取出插件内部创建的周期工具栏；调用后插件保留并复用该唯一实例。
    /// </summary>
    Control TakePeriodToolbar();
}
