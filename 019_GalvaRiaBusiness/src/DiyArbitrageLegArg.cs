using GalvaRia.Model;

namespace GalvaRia.Business;

/// <summary>
/// 自定义合约下单腿参数
/// </summary>
public class DiyArbitrageLegArg
{
    /// <summary>
    /// 发单腿
    /// </summary>
    public DiyLeg Leg { set; get; }

    /// <summary>
    /// 买卖方向
    /// </summary>
    public OrderSide OrderSide { set; get; }

    /// <summary>
    /// 数量
    /// </summary>
    public int Quantity { set; get; }

    /// <summary>
    /// 投保标志
    /// </summary>
    public HedgeFlag HedgeFlag { set; get; }

    /// <summary>
    /// 开平方向
    /// </summary>
    public Offset OrderCommand { set; get; }

    /// <summary>
    /// 是否参与计算
    /// </summary>
    public bool IsCalculate { set; get; }

    /// <summary>
    /// 主动腿具体配置
    /// </summary>
    public bool IsInitiative { set; get; }
}
