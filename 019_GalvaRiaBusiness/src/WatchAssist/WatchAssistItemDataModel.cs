using GalvaRia.Model;

namespace GalvaRia.Business.WatchAssist;

/// <summary>
/// 异动数据模型
/// </summary>
public class WatchAssistItemDataModel
{
    /// <summary>
    /// 异动时间
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// 时间
    /// </summary>
    public DateTime Time { get; set; }

    /// <summary>
    /// 证券显示名称
    /// </summary>
    public virtual string? Name { get; set; }

    /// <summary>
    /// 异动显示名称
    /// </summary>
    public WatchAssistKey UnusualName { get; set; } = WatchAssistKey.BigBuy;

    /// <summary>
    /// 证券完整编码
    /// </summary>
    public string? FullCode { get; set; }

    /// <summary>
    /// 证券
    /// </summary>
    public Security Security { get; set; } = Security.BadSecurity;

    /// <summary>
    /// 异动类型颜色索引
    /// </summary>
    public int UnusualColor { get; set; }

    /// <summary>
    /// 异动笔数，部分异动类型有该字段
    /// </summary>
    public double TransactionCount { get; set; }

    /// <summary>
    /// 异动净额，部分异动类型有该字段
    /// </summary>
    public double TransactionAmount { get; set; }

    /// <summary>
    /// 异动波动
    /// </summary>
    public double OpenVol { get; set; }

    /// <summary>
    /// 延时状态
    /// </summary>
    public string? DelayedTime { get; set; }
}
