using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 图表内核所暴露的插件接口契约定义
/// </summary>
public interface IChartPluginHost
{
    /// <summary>
    /// 装载一个实时行情底层绘制节点
    /// </summary>
    void Register(IChartPlugin plugin);

    /// <summary>
    /// 卸载并销毁标定的逻辑节点
    /// </summary>
    void Unregister(IChartPlugin plugin);

    /// <summary>
    /// 卸载所有已注册的插件
    /// </summary>
    void UnregisterAll();

    /// <summary>
    /// 查找对应的插件节点内容 
    /// </summary>
    IChartPlugin? GetPlugin(ChartPluginType type);

    /// <summary>
    /// 图表容器当前所有已注册的子图插件列表 (只读集合)
    /// </summary>
    IReadOnlyList<IChartPlugin> Plugins { get; }

    /// <summary>
    /// 装载由 ChartViewModel 提供的浮层顶层消息面板容器
    /// 经由该容器不受底层绘制框裁剪限制，可将任意弹窗/UI直接覆盖叠加至终点渲染
    /// </summary>
    void SetOverlayContainer(IOverlayUIContainer? container);

    /// <summary>
    /// 全局广播事件总线
    /// 主脉冲拨动时使用该API触发通知
    /// </summary>
    void BroadcastEvent(ChartEventType type, string? payload = null);

    /// <summary>
    /// 指定事件的广播总线及数据包挂载 (如画线构造参数包入队)
    /// </summary>
    void BroadcastEvent(ChartEventType type, ChartEventArgs args);

    /// <summary>
    /// 主容器向宿主内所有经过插件分发发信 (ChartPluginHost.ChartEventReceived - 如界面层订阅框更新)
    /// 否则默认走 BroadcastEvent 广播管道 (不经过对象发送者)
    /// </summary>
    void DispatchEvent(ChartEventType type, ChartEventArgs args);

    /// <summary>
    /// 广播图表事件
    /// </summary>
    event Action<ChartEventType, ChartEventArgs>? ChartEventReceived;
}
