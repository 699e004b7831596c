namespace GalvaRia.CompositeControl.Trade.ConditionOrders;

/// <summary>
/// Time 对象的段索引。
/// 设计器和桥接层必须把小时、分钟、秒钟视为同一个时间字段的不同段。
/// 返回 pane 只是设计器的展示状态，不能改变该索引的段语义。
/// </summary>
internal enum TimeSegment
{
    /// <summary>
    /// The numeric value is the segment index, starting at 0 for Hour.
    /// </summary>
    Hour,
    Minute,
    Second
}
