using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Business;

/// <summary>
/// 添加自定义合约参数
/// </summary>
public class AddArbitrageContractArg
{
    /// <summary>
    /// 合约名称
    /// </summary>
    public string PrefixExpression { get; set; } = null!;

    /// <summary>
    /// 合约名称
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Unsigned, so a negative number of decimal places cannot be stored.
    /// </summary>
    public uint Digits { get; set; }

    public ArbitrageTradeStrategy Strategy { get; set; }

    /// <summary>
    /// 主动腿
    /// </summary>
    public DiyLeg InitiativeLeg { get; set; }

    /// <summary>
    /// Both order types default to market, the same defaults ArbitrageContract uses. An argument
    /// left unset matches a fresh contract.
    /// </summary>
    public OrderType AllOrderType { get; set; } = OrderType.Market;

    public OrderType InitiativeOrderType { get; set; } = OrderType.Market;

    /// <summary>
    /// 主动腿跟单方式
    /// </summary>
    public InitiativeFollowType InitiativeFollowType { get; set; }

    /// <summary>
    /// 被动腿跟单方式
    /// </summary>
    public UnInitiativeFollowType UnInitiativeFollowType { get; set; }
        
    /// <summary>
    /// 风险管理
    /// </summary>
    public bool IsRiskManagementOpen { get; set; }

    /// <summary>
    /// 超价Tick数
    /// </summary>
    public int FollowTickAmount { get; set; } = 1;

    /// <summary>
    /// 跟单持续时间
    /// </summary>
    public int FollowCount { get; set; } = 10;
    
    /// <summary>
    /// 发单参数列表
    /// </summary>
    public List<DiyArbitrageLegArg> SendOrderArgList { get; set; }
}
