/*
 * Holds the stages of a group order across several broker accounts. These are a shared request, a
 * plan of per-account order argument lists with any close-quantity shortages, and the per-account
 * results collected after sending.
 */
using GalvaRia.Model;


namespace GalvaRia.Interface.Trade
{
    /// <summary>
    /// 组合下单页面共用的单账户下单请求载体。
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

    /// <summary>
    /// 单账户组合委托在预处理阶段形成的下单计划。
    /// </summary>
    public class TradeGroupAccountOrder
    {
        public BrokerAccount? BrokerAccount { get; set; }

        /// <summary>
        /// 实际参与分片的数量。
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// This starts as an empty list, so an account with nothing to send has no entries rather
        /// than a null list.
        /// </summary>
        public List<SendOrderArg> OrderArgs { get; set; } = new List<SendOrderArg>();
    }

    /// <summary>
    /// 平仓模式下的可平量不足提示记录。
    /// </summary>
    public class TradeGroupCloseShortage
    {
        public BrokerAccount? BrokerAccount { get; set; }

        /// <summary>
        /// Pairs the quantity requested in close mode with the quantity available, so each shortage
        /// record shows both numbers for one account.
        /// </summary>
        public int RequestedQuantity { get; set; }

        public int AvailableQuantity { get; set; }
    }

    /// <summary>
    /// 组合下单在预处理结束后的统一计划对象。
    /// </summary>
    public class TradeGroupOrderPlan
    {
        public string? GroupID { get; set; }

        public List<TradeGroupAccountOrder> AccountOrders { get; set; } = new List<TradeGroupAccountOrder>();

        public List<TradeGroupCloseShortage> CloseShortages { get; set; } = new List<TradeGroupCloseShortage>();

        /// <summary>
        /// True as soon as any account is recorded in CloseShortages; AccountOrders is not
        /// consulted.
        /// </summary>
        public bool HasCloseShortage => CloseShortages.Count > 0;
    }

    /// <summary>
    /// 单账户组合下单结果。
    /// </summary>
    public class TradeGroupOrderAccountResult
    {
        public BrokerAccount? BrokerAccount { get; set; }

        public ResultInfo<string>? Result { get; set; }
    }

    /// <summary>
    /// 组合下单的聚合结果。
    /// 至少有一个结果且没有失败时视为全部成功。
    /// </summary>
    public class TradeGroupOrderResult
    {
        public List<TradeGroupOrderAccountResult> Results { get; set; } = new List<TradeGroupOrderAccountResult>();

        public List<TradeGroupOrderAccountResult> Failures { get; set; } = new List<TradeGroupOrderAccountResult>();

        /// <summary>
        /// An empty Results list gives false even when there are no failures. Failures is a
        /// separate list and is not checked against Results.
        /// </summary>
        public bool AllSucceeded => Results.Count > 0 && Failures.Count == 0;
    }
}
