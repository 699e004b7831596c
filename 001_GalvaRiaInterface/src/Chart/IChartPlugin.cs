using System.Collections.Generic;
using Avalonia.Media;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 插件契约。
/// 通过 IChartDataProvider 获取数据，通过 IChartViewContext 获取坐标映射。
/// </summary>
public interface IChartPlugin
{
    /// <summary>
    /// Identifies the kind of plugin to the host.
    /// </summary>
    ChartPluginType PluginType { get; }

    // ========== 节点 1：生命周期（挂载 + 卸载）==========

    /// <summary>数据提供器。</summary>
    IChartDataProvider? DataProvider { get; set; }

    /// <summary>视图上下文。</summary>
    IChartViewContext? ViewContext { get; set; }

    /// <summary>
    /// Container for the plugin's overlay UI.
    /// </summary>
    IOverlayUIContainer? OverlayUIContainer { get; set; }

    /// <summary>声明需要订阅的事件。</summary>
    IReadOnlyList<ChartEventType> NeededEvents { get; }

    /// <summary>向宿主请求动作。</summary>
    event ChartNotifyHostHandler NotifyHost;

    /// <summary>挂载完成后调用。</summary>
    void OnAttached();

    /// <summary>卸载时调用。</summary>
    void OnDetached();

    // ========== 节点 2：事件 ==========

    /// <summary>接收宿主事件。</summary>
    void ReceiveHostEvent(ChartEventType type, ChartEventArgs args);

    // ========== 节点 3：Render ==========

    /// <summary>在指定 dc 上绘制插件内容。</summary>
    void Render(DrawingContext dc, ChartRenderContext ctx);

    /// <summary>Render layer of the plugin; defaults to annotation.</summary>
    ChartRenderLayer RenderLayer => ChartRenderLayer.Annotation;

    /// <summary>Render scope of the plugin; defaults to all panels.</summary>
    ChartRenderScope RenderScope => ChartRenderScope.AllPanels;
}
