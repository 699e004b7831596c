namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// 协议时间轴上下文（对应安卓 ITrendProtocolTimelineContext）。
    /// 分时与分时叠加额图元以协议时间及其索引为绘图语义，同一个
    /// index 仅应出现一次；NullPoint、时间超出窗口或不可解析时返回 false。
    /// </summary>
    public interface ITrendProtocolTimelineContext
    {
        /// <summary>按协议分钟或 15 秒时间解析数组索引</summary>
        bool TryGetProtocolTimelineIndex(System.DateTime time, out int index);

        /// <summary>按数组索引解析协议时间，用于严格校验完整窗口</summary>
        bool TryGetProtocolTimelineTime(int index, out System.DateTime time);
    }
}
