using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 提供功能的组件接口
    /// </summary>
    public interface IPaintGridFunction : IPaintGridDataProvider, IPaintGridContainerProvider, IPaintGridFunctionEventRegister
    {
        /// <summary>
        /// 组件类型
        /// </summary>
        PaintGridComponentType ComponentType { get; }
    }

    /// <summary>
    /// 事件注册接口
    /// </summary>
    public interface IPaintGridFunctionEventRegister
    {
        /// <summary>
        /// 事件来源类型集合
        /// </summary>
        IReadOnlySet<PaintGridEventType> NeededEvents { get; }

        /// <summary>
        /// 是否需要给宿主反向发生入参，默认false
        /// </summary>
        bool IsNeedReverseNotify { get; set; }
        /// <summary>
        /// 事件回调，发送通知宿主
        /// </summary>
        event GridNotifyHostEventHandler NotifyHostEvent;

        /// <summary>
        /// 自定义事件回调
        /// </summary>
        /// <param name="e">事件参数</param>
        /// <param name="type">事件类型</param>
        void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e);

        /// <summary>
        /// 移除功能组件
        /// </summary>
        void RemoveComponent();
    }
}
