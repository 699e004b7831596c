/*
 * Models for placing one order across an account group: the request draft; a plan holding each
 * account's prepared SendOrderArg list and any accounts whose closable quantity falls short; and
 * per-account results collected into a group result.
 */
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 合单下单草稿：组 ID、合约、方向、价格、手数、平仓意图。
/// </summary>
public class TradeGroupOrderRequest
{
    public string? GroupID { get; set; }

    public string? Symbol { get; set; }

    public Exchange_F Exchange { get; set; }

    public OrderSide OrderSide { get; set; }

    public double Price { get; set; }

    public OrderType OrderType { get; set; }

    public int Volume { get; set; }

    public bool IsClose { get; set; }

    public HedgeFlag HedgeFlag { get; set; }
}

/// <summary>单账户在合单计划里的一笔待下单（携带已组装好的报单 SendOrderArg）。</summary>
public class TradeGroupAccountOrder
{
    public BrokerAccount? BrokerAccount { get; set; }

    public int Quantity { get; set; }

    /// <summary>
    /// Starts empty; each SendOrderArg is one assembled order for this account.
    /// </summary>
    public List<SendOrderArg> OrderArgs { get; set; } = [];
}

/// <summary>合单平仓：单账户可平数量少于请求数量。</summary>
public class TradeGroupCloseShortage
{
    public BrokerAccount? BrokerAccount { get; set; }

    public int RequestedQuantity { get; set; }

    public int AvailableQuantity { get; set; }
}

/// <summary>合单下单的完整计划：按账户分组的下单参数与可平数量不足的账户。</summary>
public class TradeGroupOrderPlan
{
    public string? GroupID { get; set; }

    public List<TradeGroupAccountOrder> AccountOrders { get; set; } = [];

    /// <summary>
    /// Derived from CloseShortages, so it always matches that list.
    /// </summary>
    public bool HasCloseShortage => CloseShortages.Count > 0;

    public List<TradeGroupCloseShortage> CloseShortages { get; set; } = [];
}

public class TradeGroupOrderAccountResult
{
    public BrokerAccount? BrokerAccount { get; set; }

    /// <summary>
    /// Nullable, so an account entry can exist without a result.
    /// </summary>
    public ResultInfo<string>? Result { get; set; }
}

public class TradeGroupOrderResult
{
    /// <summary>
    /// False when no account result was recorded, even though there are no failures.
    /// </summary>
    public bool AllSucceeded => Results.Count > 0 && Failures.Count == 0;

    public List<TradeGroupOrderAccountResult> Results { get; set; } = [];

    public List<TradeGroupOrderAccountResult> Failures { get; set; } = [];
}
