using Avalonia;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 自定义裁剪控制接口
/// </summary>
public interface IChartCustomClipProvider
{
    /// <summary>
    /// 获取用于遮罩裁剪的几何区域
    /// <para>
    /// 由宿主图表容器自动处理坐标映射。返回 Rect.Empty 或相关值表示本插件不使用自定义裁剪。
    /// </para>
    /// </summary>
    Rect GetClipRect(ChartRenderContext context);
}
