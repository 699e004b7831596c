using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 图表插件接口
/// </summary>
public interface IChartPlugin
{
    /// <summary>
    /// 插件唯一标识符
    /// </summary>
    ChartPluginType Type { get; }

    /// <summary>
    /// 是否激活
    /// </summary>
    bool IsActive { get; set; }

    /// <summary>
    /// 渲染层级
    /// <para>数值越大越靠上层</para>
    /// <para>负责绘制的图表插件将按 ZOrder 顺序依次调度 ctx.DrawingContext.Custom 等底层绘图指令</para>
    /// </summary>
    int ZOrder { get; }

    /// <summary>
    /// 声明该插件拥有的渲染层级
    /// 具体执行绘制调度时，将视情境强制移除本声明的层级所属区间以外的 ZOrder 杂质
    /// </summary>
    ChartRenderLayer RenderLayer { get; }

    /// <summary>
    /// 声明负责绘制的图标容器区域
    /// ViewModel 将根据该字段筛选执行底层绘制资源的绘图引擎（设计为 0，默认绘制所有）
    /// </summary>
    ChartRenderScope RenderOn { get; }

    /// <summary>
    /// 执行绘制
    /// 提供指标物理画笔并根据预设执行绑定区域的绘制。
    /// </summary>
    void Render(ChartRenderContext context);

    /// <summary>
    /// 接收全局主线路广播总线事件
    /// <para>业务层或引擎派发时触发 (如逻辑区域视口整体偏移、缩放)。</para>
    /// </summary>
    void OnEvent(ChartEventType type, string? payload = null);

    /// <summary>
    /// 接收带完整参数和事件对象的广播
    /// <para>诸如 DrawingVisibilityChanged 事件会在读取参数后按某单一画线类型进行隔离渲染</para>
    /// </summary>
    void OnEvent(ChartEventType type, ChartEventArgs args);

    /// <summary>
    /// 接收数据宿主转发的图表事件
    /// 由 ChartPluginHost 在发出广播事件的同时调用
    /// </summary>
    void DispatchEvent(ChartEventType type, ChartEventArgs args);
}
