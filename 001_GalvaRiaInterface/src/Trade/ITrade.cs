namespace GalvaRia.Interface.Trade
{
    /// <summary>
    /// 交易 所有的操作
    /// </summary>
    public interface ITrade
    {
        /// <summary>
        /// 后手数
        /// </summary>
        IBackHandService BackHandOperateService { get; }
        /// <summary>
        /// 委托 操作
        /// </summary>
        IOrderService OrderService { get; }
        /// <summary>
        /// 持仓 操作
        /// </summary>
        IPositionService PositionService { get; }

        /// <summary>
        /// 上期干线双键
        /// </summary>
        ITwoKeyTradeService TwoKeyTradeService { get; }

        /// <summary>
        /// 资金 数据中心
        /// </summary>
        IAssetDataCenter AssetDataCenter { get; }
        /// <summary>
        /// 委托 数据中心
        /// </summary>
        IOrderDataCenter OrderDataCenter { get; }
        /// <summary>
        /// 持仓 数据中心
        /// </summary>
        IPositionDataCenter PositionDataCenter { get; }
        /// <summary>
        /// 成交 数据中心
        /// </summary>
        ITransactionDataCenter TransactionDataCenter { get; }

        /// <summary>
        /// 撤单 服务
        /// </summary>
        ICancelOrderService CancelOrderService { get; }

        /// <summary>
        /// 账户管理 服务
        /// </summary>
        ITradeCallerManager TradeCallerManagerService { get; }
        /// <summary>
        /// 账户基础 服务
        /// </summary>
        ITradeHelper TradeHelperService { get; }

        /// <summary>
        /// Returns the login trader object.
        /// </summary>
        ILoginTrader GetLoginTrader();
    }
}
