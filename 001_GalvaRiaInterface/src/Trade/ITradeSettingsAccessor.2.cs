namespace GalvaRia.Interface.Trade;

/// <summary>
/// Read-only view of user trade settings; callers read the current values each time rather than
/// caching them.
/// </summary>
public interface ITradeSettingsAccessor
{
    /// <summary>
    /// 成交播报和风险提示开关
    /// </summary>
    bool EnableTradeSound { get; }

    /// <summary>
    /// 在右下角显示交易状态提示
    /// </summary>
    bool ShowTradePromptAtBottomRight { get; }

    /// <summary>
    /// 下单前自动撤单同方向单子
    /// true=自动撤销同一方向报单,false=不自动撤单,保持现有委托单,而不是撤销
    /// </summary>
    bool AutoCancelSameSideOrder { get; }

    /// <summary>
    /// 合约是否平今
    /// </summary>
    /// <param name="varietyCode"></param>
    /// <returns></returns>
    bool ShouldCloseToday(string varietyCode);
}
