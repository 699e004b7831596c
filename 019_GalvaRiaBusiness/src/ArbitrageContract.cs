/*
 * Holds a user-defined arbitrage contract: its identity (Name, Code, the Detail expression,
 * CreateTime, SortOrder) and the trade settings used to send its legs. InitSendOrderList turns the
 * Detail expression into one order argument per distinct security. CopyTradeArgs carries settings
 * over from another contract. GetOrderedList gives the legs to send, with the initiative leg
 * first. Equality and hashing rest on Code alone, so two contracts with the same Code count as one
 * in comparisons, dictionaries and sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GalvaRia.Model;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Business;

/// <summary>
/// 自定义合约
/// </summary>
public class ArbitrageContract
{
    /// <summary>
    /// 合约名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 合约代码
    /// </summary>
    public string Code { get; set; }

    /// <summary>
    /// 自定义合约计算表达式
    /// </summary>
    public string Detail { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public string CreateTime { get; set; }

    /// <summary>
    /// ArbitrageContractComparer reads this and places higher values first.
    /// </summary>
    public int SortOrder { get; set; }

    #region 交易参数

    /// <summary>
    /// 小数点
    /// </summary>
    public uint Digits { set; get; }

    public ArbitrageTradeStrategy TradeStrategy { set; get; }

    public OrderType AllOrderType { get; set; } = OrderType.Market;

    /// <summary>
    /// 主动腿
    /// </summary>
    public DiyLeg InitiativeLeg { set; get; }

    public OrderType InitiativeOrderType { get; set; } = OrderType.Market;

    /// <summary>
    /// 跟价模式
    /// </summary>
    public InitiativeFollowType InitiativeFollowType { set; get; }

    /// <summary>
    /// 被动腿跟单方式
    /// </summary>
    public UnInitiativeFollowType UnInitiativeFollowType { set; get; }

    /// <summary>
    /// 风控管理
    /// </summary>
    public bool IsRiskManagementOpen { set; get; }

    /// <summary>
    /// 超价Tick数
    /// </summary>
    public int FollowTickAmount { get; set; } = 1;

    /// <summary>
    /// 跟单持续时间
    /// </summary>
    public int FollowCount { get; set; } = 10;

    /// <summary>
    /// 发单参数
    /// </summary>
    public List<DiyArbitrageLegArg> SendOrderArgList { set; get; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Rebuilds SendOrderArgList from Detail and resets the strategy to Concurrent and the order
    /// type to Market; with an empty Detail nothing changes and any existing list stays. A ratio of
    /// -2 gives a Sell leg of quantity 2 and a ratio of 3 gives a Buy of 3; a ratio of 0 falls to
    /// Sell with quantity 0. Every leg starts as non-initiative, and InitiativeLeg is left as it
    /// is.
    /// </summary>
    public void InitSendOrderList()
    {
        if (!string.IsNullOrEmpty(Detail))
        {
            this.TradeStrategy = ArbitrageTradeStrategy.Concurrent;
            this.AllOrderType = OrderType.Market;
            this.SendOrderArgList = new List<DiyArbitrageLegArg>();
            var parseObj = new DiyArbitrage.DiyArbitrageParseInfo(this.Detail);
            var securityList = parseObj.GetDistinctSecurities();
            var dic = parseObj.GetPeibiDic();
            for (int i = 0; i < securityList.Count; i++)
            {
                var sec = securityList[i];
                var arg = new DiyArbitrageLegArg
                {
                    Leg = new DiyLeg(sec.Market.ToString(), sec.Code.ToString()),
                    OrderSide = dic[sec] > 0 ? OrderSide.Buy : OrderSide.Sell,
                    Quantity = Math.Abs(dic[sec]),
                    HedgeFlag = HedgeFlag.Speculation,
                    OrderCommand = Offset.CombPosition,
                    IsCalculate = SecurityHelper.IsNeedFilterSecurity(sec),
                    IsInitiative = false
                };
                this.SendOrderArgList.Add(arg);
            }
        }
    }

    /// <summary>
    /// Copies trade settings only; Name, Code, Detail, CreateTime, SortOrder and Digits stay
    /// unchanged, and a null source leaves everything as it is.
    /// </summary>
    public void CopyTradeArgs(ArbitrageContract srcContract)
    {
        if (srcContract == null)
        {
            return;
        }

        this.TradeStrategy = srcContract.TradeStrategy;
        this.AllOrderType = srcContract.AllOrderType;
        // The initiative leg is rebuilt from market and code, so DisplayStr is not carried over; a
        // null source leg keeps this contract's own.
        if (srcContract.InitiativeLeg != null)
        {
            this.InitiativeLeg = new DiyLeg
            {
                MarketStr = srcContract.InitiativeLeg.MarketStr,
                CodeStr = srcContract.InitiativeLeg.CodeStr
            };
        }

        this.InitiativeOrderType = srcContract.InitiativeOrderType;
        this.InitiativeFollowType = srcContract.InitiativeFollowType;
        this.UnInitiativeFollowType = srcContract.UnInitiativeFollowType;
        this.IsRiskManagementOpen = srcContract.IsRiskManagementOpen;
        this.FollowTickAmount = srcContract.FollowTickAmount;
        this.FollowCount = srcContract.FollowCount;
        // An empty or missing source list returns here, so this contract keeps whatever legs it
        // already had.
        if (srcContract.SendOrderArgList == null || srcContract.SendOrderArgList.Count == 0)
        {
            return;
        }

        this.SendOrderArgList = new List<DiyArbitrageLegArg>();
        foreach (var srcArg in srcContract.SendOrderArgList)
        {
            // Args without a leg are dropped, so the copy can hold fewer entries than the source.
            if (srcArg?.Leg == null)
            {
                continue;
            }

            var destArg = new DiyArbitrageLegArg
            {
                Leg = new DiyLeg(srcArg.Leg.MarketStr, srcArg.Leg.CodeStr),
                OrderSide = srcArg.OrderSide,
                Quantity = srcArg.Quantity,
                HedgeFlag = srcArg.HedgeFlag,
                OrderCommand = srcArg.OrderCommand,
                IsCalculate = srcArg.IsCalculate,
                IsInitiative = srcArg.IsInitiative,
            };
            this.SendOrderArgList.Add(destArg);
        }
    }

    /// <summary>
    /// Drops legs marked IsCalculate, then sorts by IsInitiative descending, which puts true first;
    /// OrderByDescending is stable, so the other legs keep their list order. It always returns a
    /// new list, which is empty when SendOrderArgList is null.
    /// </summary>
    public List<DiyArbitrageLegArg> GetOrderedList()
    {
        return SendOrderArgList != null
            ? SendOrderArgList.FindAll(r => !r.IsCalculate).OrderByDescending(r => r.IsInitiative).ToList()
            : new List<DiyArbitrageLegArg>();
    }

    /// <summary>
    /// True when Name, Code or Detail is null or empty.
    /// </summary>
    public bool IsBad()
    {
        return string.IsNullOrEmpty(this.Name) || string.IsNullOrEmpty(this.Code) ||
               string.IsNullOrEmpty(this.Detail);
    }

    /// <summary>
    /// Equal when Code matches, whatever the other fields hold; two contracts that both have a null
    /// Code are equal too.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (obj is not ArbitrageContract other)
        {
            return false;
        }

        return this.Code == other.Code;
    }

    /// <summary>
    /// Hashes Code only, to match Equals; a null Code hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
        return Code?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// The reference check runs first and covers the case where both sides are null; if only one
    /// side is null the result is false before Code is read.
    /// </summary>
    public static bool operator ==(ArbitrageContract lhs, ArbitrageContract rhs)
    {
        if (ReferenceEquals(lhs, rhs))
            return true;

        if (lhs is null || rhs is null)
            return false;

        return lhs.Code == rhs.Code;
    }

    public static bool operator !=(ArbitrageContract lhs, ArbitrageContract rhs) => !(lhs == rhs);

    #endregion
}
