namespace GalvaRia.Interface.Trade;

/// <summary>
/// 覚書本地签署状态存储。条件单签署成功后记录，下单前据此快速门控。
/// </summary>
public interface IConditionSignStateStore
{
    /// <summary>
    /// 条件单是否已签署（mas008 : 9）。
    /// </summary>
    bool IsCondiOrderSigned { get; }

    /// <summary>
    /// 标记条件单已签署（mas008 : 9）。在本轮覚書流程签署成功后调用。
    /// </summary>
    void MarkCondiOrderSigned();
}
