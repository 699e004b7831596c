/*
 * Lists business operations and events as integer codes, each paired with a Chinese Description
 * label. The members run from trading-counter requests and queries, through pushed callbacks such
 * as order, trade and connection changes, to conditional-order, nested-order and reposition-order
 * operations.
 */
using System.ComponentModel;

namespace GalvaRia.Logging
{
    /// <summary>
    /// Every value is set explicitly, and the values run without gaps from 0 to 69. Reordering
    /// members therefore leaves each integer unchanged, and a new member takes the next free
    /// number, 70.
    /// </summary>
    public enum BusinessType
    {
        /// <summary>
        /// The Description text is only metadata read through reflection or TypeDescriptor.
        /// Renaming a member leaves its label unchanged, and editing a label leaves the member's
        /// value unchanged.
        /// </summary>
        [Description("初始化")]
        Init = 0,
        [Description("查询合约")]
        GetContractInfo = 1,
        [Description("查询期货保证金")]
        GetContractMargin = 2,
        [Description("查询期权交易费用")]
        GetOptionTradeCost = 3,
        [Description("查询手续费")]
        GetContractCommision = 4,
        [Description("查询资金")]
        GetAssestInfo = 5,
        /// <summary>
        /// Members 0 to 31 are labelled as queries, transfers and requests sent to the trading
        /// counter.
        /// </summary>
        [Description("查询委托")]
        GetOrderInfo = 6,
        [Description("查询持仓")]
        GetPosition = 7,
        [Description("查询持仓明细")]
        GetPositionDetail = 8,
        [Description("查询成交")]
        GetTradeInfo = 9,
        [Description("期货公司通知")]
        GetNoticeInfo = 10,
        [Description("银行余额")]
        GetBankBalance = 11,
        [Description("签约银行")]
        GetContractBanks = 12,
        [Description("银期转账明细")]
        GetTransferSerial = 13,
        [Description("修改资金密码")]
        ModifyFundAccountPassword = 14,
        [Description("修改交易密码")]
        ModifyUserPassword = 15,
        [Description("银转期")]
        ReqBankToBroker = 16,
        [Description("期转银")]
        ReqBrokerToBank = 17,
        [Description("下单")]
        SendOrder = 18,
        [Description("撤单")]
        CancelOrder = 19,
        [Description("查询结算单有无确认")]
        GetSettlementInfoConfirm = 20,
        /// <summary>
        /// Members 20 to 22 cover settlement statements: checking whether one is confirmed,
        /// querying it, and confirming it.
        /// </summary>
        [Description("查询结算单")]
        GetSettlementInfo = 21,
        [Description("确认结算单")]
        SettlementInfoConfirm = 22,
        [Description("保证金监控中心")]
        GetCFMMCTradingAccountToken = 23,
        [Description("查询行权")]
        GetExecOrder = 24,
        [Description("行权")]
        SendExecOrder = 25,
        [Description("撤销行权")]
        CancelExecOrder = 26,
        [Description("发起询价请求")]
        SendForQuote = 27,
        [Description("查询询价")]
        GetForQuote = 28,
        /// <summary>
        /// The label describes a connection speed test rather than a plain connect.
        /// </summary>
        [Description("连接测速")]
        Connect = 29,
        [Description("查询投资者信息")]
        GetInvestorInfo = 30,
        [Description("查询柜台交易参数")]
        GetCounterTradeConfig = 31,
        /// <summary>
        /// Members 32 to 40 are labelled as returns, notifications and connection-state changes
        /// rather than requests.
        /// </summary>
        [Description("委托回报")]
        OrderChanged = 32,
        [Description("成交回报")]
        TradeChanged = 33,
        [Description("银期转账通知")]
        BankBrokerChanged = 34,
        [Description("交易消息通知")]
        Notify = 35,
        [Description("初始化完成")]
        HasInited = 36,
        [Description("错误通知")]
        OnError = 37,
        [Description("断连")]
        OnDisConnected = 38,
        [Description("创建连接")]
        OnConnected = 39,
        [Description("行权委托回报")]
        ExecOrderChanged = 40,
        /// <summary>
        /// Members 41 to 57 label conditional-order operations and their updates, including nested
        /// conditional orders and orders they are linked to.
        /// </summary>
        [Description("条件单初始化")]
        InitCondition = 41,
        [Description("创建条件单")]
        Create = 42,
        [Description("创建嵌套条件单")]
        CreateNest = 43,
        [Description("查询条件单")]
        Query = 44,
        [Description("取消条件单")]
        Cancel = 45,
        [Description("删除条件单")]
        Delete = 46,
        [Description("修改条件单")]
        Modify = 47,
        [Description("修改嵌套条件单")]
        ModifyNest = 48,
        [Description("暂停条件单")]
        Pause = 49,
        [Description("启动条件单")]
        Start = 50,
        [Description("查询嵌套条件单关联委托")]
        QueryNestOrders = 51,
        [Description("嵌套条件单关联委托改价")]
        NestOrderAlterPrice = 52,
        [Description("条件单初始化完成")]
        CondiInited = 53,
        [Description("条件单更新")]
        CondiOrderChanged = 54,
        [Description("止损止盈更新")]
        StopOrderChanged = 55,
        [Description("触发价更新")]
        TriggerPriceChanged = 56,
        [Description("委托关联条件单创建")]
        OnOrderRelativeConditionCreated = 57,
        /// <summary>
        /// Members 58 to 61 cover reposition orders and 62 to 63 customized rates.
        /// Conditional-order members resume at 64, so that group is not one contiguous range.
        /// </summary>
        [Description("创建移仓单")]
        CreateRepositionOrder = 58,
        [Description("查询移仓单")]
        QueryRepositionOrder = 59,
        [Description("取消移仓单")]
        CancelRepositionOrder = 60,
        [Description("移仓单变更")]
        RepositionOrderChanged = 61,
        [Description("获取自定义费率")]
        GetCustomizedRate = 62,
        [Description("设置自定义费率")]
        SetCustomizedRate = 63,
        [Description("批量查询条件单")]
        MultiQuery = 64,
        [Description("查询嵌套条件单")]
        QueryNest = 65,
        [Description("设置条件单自动撤单")]
        SetConditionAutoCancel = 66,
        [Description("查询条件单自动撤单")]
        QueryConditionAutoCancel = 67,
        /// <summary>
        /// Members 68 and 69 label the conditional-order connection dropping and the
        /// conditional-order account being logged out.
        /// </summary>
        [Description("条件单断连")]
        ConditionDisconnected = 68,
        [Description("条件单账户被登出")]
        ConditionAccountKilled = 69,
    }
}
