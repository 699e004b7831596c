namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 行情表格控件事件通知接口
    /// </summary>
    public interface ISecurityGridEventNotifier
    {
        /// <summary>
        /// 自定义抛出的事件
        /// </summary>
        /// <param name="type">自定义枚举类型</param>
        /// <param name="e">事件回调类型</param>
        void RaiseNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e);
    }
}
