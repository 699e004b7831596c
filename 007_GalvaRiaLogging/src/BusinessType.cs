/*
 * Enumerates the business operations and events that log entries can be tagged with, each carrying
 * a Chinese DescriptionAttribute label for display. Members have no explicit values, so they
 * number from zero in declaration order: Init is 0, GetContractInfo is 1, and so on. Adding a
 * member anywhere but the end shifts the number of every member after it, which matters wherever
 * these values are stored or cast to int.
 */
using System.ComponentModel;

namespace GalvaRia.Logging
{
    public enum BusinessType
    {
        /// <summary>
        /// Requests and queries against the trading counter run from here through
        /// GetCounterTradeConfig, and each label names the query or action that member is used for.
        /// </summary>
        [Description("初始化")]
        Init,
        [Description("查询合约")]
        GetContractInfo,
        [Description("查询期货保证金")]
        GetContractMargin,
        [Description("查询期权交易费用")]
        GetOptionTradeCost,
        [Description("查询手续费")]
        GetContractCommision,
        [Description("查询资金")]
        GetAssestInfo,
        [Description("查询委托")]
        GetOrderInfo,
        [Description("查询持仓")]
        GetPosition,
        [Description("查询持仓明细")]
        GetPositionDetail,
        [Description("查询成交")]
        GetTradeInfo,
        [Description("期货公司通知")]
        GetNoticeInfo,
        [Description("银行余额")]
        GetBankBalance,
        [Description("签约银行")]
        GetContractBanks,
        [Description("银期转账明细")]
        GetTransferSerial,
        [Description("修改资金密码")]
        ModifyFundAccountPassword,
        [Description("修改交易密码")]
        ModifyUserPassword,
        [Description("银转期")]
        ReqBankToBroker,
        [Description("期转银")]
        ReqBrokerToBank,
        [Description("下单")]
        SendOrder,
        [Description("撤单")]
        CancelOrder,
        [Description("查询结算单有无确认")]
        GetSettlementInfoConfirm,
        [Description("查询结算单")]
        GetSettlementInfo,
        [Description("确认结算单")]
        SettlementInfoConfirm,
        [Description("保证金监控中心")]
        GetCFMMCTradingAccountToken,
        [Description("查询行权")]
        GetExecOrder,
        [Description("行权")]
        SendExecOrder,
        [Description("撤销行权")]
        CancelExecOrder,
        [Description("发起询价请求")]
        SendForQuote,
        [Description("查询询价")]
        GetForQuote,
        [Description("连接测速")]
        Connect,
        [Description("查询投资者信息")]
        GetInvestorInfo,
        [Description("查询柜台交易参数")]
        GetCounterTradeConfig,
        /// <summary>
        /// OrderChanged through ExecOrderChanged are labelled as pushed reports and connection
        /// events rather than requests.
        /// </summary>
        [Description("委托回报")]
        OrderChanged,
        [Description("成交回报")]
        TradeChanged,
        [Description("银期转账通知")]
        BankBrokerChanged,
        [Description("交易消息通知")]
        Notify,
        [Description("初始化完成")]
        HasInited,
        [Description("错误通知")]
        OnError,
        [Description("断连")]
        OnDisConnected,
        [Description("创建连接")]
        OnConnected,
        [Description("行权委托回报")]
        ExecOrderChanged,
        /// <summary>
        /// The short names from InitCondition to NestOrderAlterPrice, such as Create, Query and
        /// Cancel, refer to condition orders according to their labels, not to ordinary orders; the
        /// plain order actions are SendOrder and CancelOrder.
        /// </summary>
        [Description("条件单初始化")]
        InitCondition,
        [Description("创建条件单")]
        Create,
        [Description("创建嵌套条件单")]
        CreateNest,
        [Description("查询条件单")]
        Query,
        [Description("取消条件单")]
        Cancel,
        [Description("删除条件单")]
        Delete,
        [Description("修改条件单")]
        Modify,
        [Description("修改嵌套条件单")]
        ModifyNest,
        [Description("暂停条件单")]
        Pause,
        [Description("启动条件单")]
        Start,
        [Description("查询嵌套条件单关联委托")]
        QueryNestOrders,
        [Description("嵌套条件单关联委托改价")]
        NestOrderAlterPrice,

        [Description("条件单初始化完成")]
        CondiInited,
        [Description("条件单更新")]
        CondiOrderChanged,
        [Description("止损止盈更新")]
        StopOrderChanged,
        [Description("触发价更新")]
        TriggerPriceChanged,
        [Description("委托关联条件单创建")]
        OnOrderRelativeConditionCreated,
        /// <summary>
        /// Reposition-order members follow; the blank lines around here carry no meaning, as
        /// numbering continues without a gap.
        /// </summary>
        [Description("创建移仓单")]
        CreateRepositionOrder,

        [Description("查询移仓单")]
        QueryRepositionOrder,
        [Description("取消移仓单")]
        CancelRepositionOrder,
        [Description("移仓单变更")]
        RepositionOrderChanged,
        [Description("获取自定义费率")]
        GetCustomizedRate,
        [Description("设置自定义费率")]
        SetCustomizedRate,
        [Description("批量查询条件单")]
        MultiQuery,
        [Description("查询嵌套条件单")]
        QueryNest,
        [Description("设置条件单自动撤单")]
        SetConditionAutoCancel,
        [Description("查询条件单自动撤单")]
        QueryConditionAutoCancel,
        /// <summary>
        /// The last two members label condition-order disconnection and account logout events.
        /// </summary>
        [Description("条件单断连")]
        ConditionDisconnected,
        [Description("条件单账户被登出")]
        ConditionAccountKilled,
    }
}
