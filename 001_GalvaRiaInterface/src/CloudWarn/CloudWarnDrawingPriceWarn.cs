using GalvaRia.Model;

namespace GalvaRia.Interface.CloudWarn
{
    /// <summary>
    /// 画线价格预警的请求参数
    /// 语义与 CloudProtocol.DrawingPriceWarn 保持一致，Interface 层通过该对象与协议层层解耦
    /// </summary>
    public sealed record CloudWarnDrawingPriceWarn
    {
        /// <summary>
        /// 触发价格
        /// </summary>
        public required double Price { get; init; }

        /// <summary>
        /// 触发方向：向上突破 / 向下跌破
        /// </summary>
        public required CloudWarnPriceDirection Direction { get; init; }

        /// <summary>
        /// 服务端分配的 warn_id；新增画线时为空字符串，更新/删除时需要从响应或本地缓存中收集
        /// </summary>
        public string WarnId { get; init; } = string.Empty;

        /// <summary>
        /// 服务端 warn 总数（来自响应 warn_num），用于本地缓存和冲突检测
        /// </summary>
        public int? ServerVersion { get; init; }

        /// <summary>
        /// 预警当前运行状态，仅发送 Monitoring / Triggered，Unknown 不发送
        /// </summary>
        public CloudWarnRunningState RunningState { get; init; } = CloudWarnRunningState.Unknown;

        /// <summary>
        /// 锁定标记，用于描述服务端语义，JSON 序列化时强制输出 true
        /// </summary>
        public bool IsLocked { get; init; }
    }
}
