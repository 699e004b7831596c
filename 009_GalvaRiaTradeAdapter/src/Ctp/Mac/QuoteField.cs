using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 报价
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct QuoteField
{
    /// <summary>
    /// 经纪公司代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerID;

    /// <summary>
    /// 投资者代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorID;

    /// <summary>
    /// 保留的无效字段
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;

    /// <summary>
    /// 报单引用
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] quoteRef;

    /// <summary>
    /// 用户代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userID;

    /// <summary>
    /// 卖价格
    /// </summary>
    public double AskPrice;

    /// <summary>
    /// 买价格
    /// </summary>
    public double BidPrice;

    /// <summary>
    /// 卖数量
    /// </summary>
    public int AskVolume;

    /// <summary>
    /// 买数量
    /// </summary>
    public int BidVolume;

    /// <summary>
    /// 请求编号
    /// </summary>
    public int RequestID;

    /// <summary>
    /// 业务单元
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] businessUnit;
    /// <summary>
    /// 		卖开平标志: 开仓 ，平仓，平今，平昨，强平，平仓并且反向开仓
    /// </summary>
    public byte AskOffsetFlag;

    /// <summary>
    /// 买开平标志: 开仓 ，平仓，平今，平昨，强平，平仓并且反向开仓
    /// </summary>
    public byte BidOffsetFlag;

    /// <summary>
    /// 卖投机套保标志
    /// </summary>
    public byte AskHedgeFlag;

    /// <summary>
    /// 买投机套保标志
    /// </summary>
    public byte BidHedgeFlag;

    /// <summary>
    /// 本地报价编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] quoteLocalID;

    /// <summary>
    /// 交易所代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeID;

    /// <summary>
    /// 会员代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] participantID;

    /// <summary>
    /// 客户代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] clientID;

    /// <summary>
    /// 保留的无效字段
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve2;

    /// <summary>
    /// 交易用户代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] traderID;

    /// <summary>
    /// 安装编号
    /// </summary>
    public int InstallID;

    /// <summary>
    /// 报单提示序号
    /// </summary>
    public int NotifySequence;

    /// <summary>
    /// 报价提交状态
    /// </summary>
    public byte OrderSubmitStatus;

    /// <summary>
    /// 交易日
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;

    /// <summary>
    /// 结算编号
    /// </summary>
    public int SettlementID;

    /// <summary>
    /// 报价编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] quoteSysID;

    /// <summary>
    /// 报单日期
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertDate;

    /// <summary>
    /// 插入时间
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertTime;

    /// <summary>
    /// 撤销时间
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] cancelTime;

    /// <summary>
    /// 报价状态
    /// </summary>
    public byte QuoteStatus;

    /// <summary>
    /// 结算会员编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] clearingPartID;
    /// <summary>
    /// 序号
    /// </summary>
    public int SequenceNo;

    /// <summary>
    /// 卖方报单编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] askOrderSysID;

    /// <summary>
    /// 买方报单编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] bidOrderSysID;

    /// <summary>
    /// 前置编号
    /// </summary>
    public int FrontID;

    /// <summary>
    /// 会话编号
    /// </summary>
    public int SessionID;

    /// <summary>
    /// 用户端产品信息
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] userProductInfo;

    /// <summary>
    /// 状态信息
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] statusMsg;

    /// <summary>
    /// 操作用户代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] activeUserID;

    /// <summary>
    /// 经纪公司报价编号
    /// </summary>
    public int BrokerQuoteSeq;

    /// <summary>
    /// 卖方报单引用
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] askOrderRef;

    /// <summary>
    /// 买方报单引用
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] bidOrderRef;

    /// <summary>
    /// 对应的询价编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] forQuoteSysID;

    /// <summary>
    /// 营业部编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] branchID;

    /// <summary>
    /// 投资单元代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitID;

    /// <summary>
    /// 资金账号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountID;

    /// <summary>
    /// 币种代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyID;

    /// <summary>
    /// 保留的无效字段
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] reserve3;

    /// <summary>
    /// Mac地址
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] macAddress;

    /// <summary>
    /// 合约代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] instrumentID;

    /// <summary>
    /// 交易所合约代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] exchangeInstID;

    /// <summary>
    /// 终端IP地址
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
    private byte[] iPAddress;

    /// <summary>
    /// 被顶单编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] replaceSysID;

    /// <summary>
    /// 报单的时间属性
    /// </summary>
    public byte TimeCondition;

    /// <summary>
    /// 备注
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] orderMemo;
    /// <summary>
    /// 请求的序列
    /// </summary>
    public int SessionReqSeq;

    /// <summary>
    /// 经纪公司代码
    /// </summary>
    public string BrokerID { get { return StringHelper.GetString(brokerID); } set { brokerID = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// 投资者代码
    /// </summary>
    public string InvestorID { get { return StringHelper.GetString(investorID); } set { investorID = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 保留的无效字段
    /// </summary>
    public string Reserve1 { get { return StringHelper.GetString(reserve1); } set { reserve1 = StringHelper.ToBytes(value, 31); } }
    /// <summary>
    /// 报单引用
    /// </summary>
    public string QuoteRef { get { return StringHelper.GetString(quoteRef); } set { quoteRef = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 用户代码
    /// </summary>
    public string UserID { get { return StringHelper.GetString(userID); } set { userID = StringHelper.ToBytes(value, 16); } }
    /// <summary>
    /// 业务单元
    /// </summary>
    public string BusinessUnit { get { return StringHelper.GetString(businessUnit); } set { businessUnit = StringHelper.ToBytes(value, 21); } }
    /// <summary>
    /// 本地报价编号
    /// </summary>
    public string QuoteLocalID { get { return StringHelper.GetString(quoteLocalID); } set { quoteLocalID = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 交易所代码
    /// </summary>
    public string ExchangeID { get { return StringHelper.GetString(exchangeID); } set { exchangeID = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 会员代码
    /// </summary>
    public string ParticipantID { get { return StringHelper.GetString(participantID); } set { participantID = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// 客户代码
    /// </summary>
    public string ClientID { get { return StringHelper.GetString(clientID); } set { clientID = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// 保留的无效字段
    /// </summary>
    public string Reserve2 { get { return StringHelper.GetString(reserve2); } set { reserve2 = StringHelper.ToBytes(value, 31); } }
    /// <summary>
    /// 交易用户代码
    /// </summary>
    public string TraderID { get { return StringHelper.GetString(traderID); } set { traderID = StringHelper.ToBytes(value, 21); } }
    /// <summary>
    /// 交易日
    /// </summary>
    public string TradingDay { get { return StringHelper.GetString(tradingDay); } set { tradingDay = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 报价编号
    /// </summary>
    public string QuoteSysID { get { return StringHelper.GetString(quoteSysID); } set { quoteSysID = StringHelper.ToBytes(value, 21); } }
    /// <summary>
    /// 报单日期
    /// </summary>
    public string InsertDate { get { return StringHelper.GetString(insertDate); } set { insertDate = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 插入时间
    /// </summary>
    public string InsertTime { get { return StringHelper.GetString(insertTime); } set { insertTime = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 撤销时间
    /// </summary>
    public string CancelTime { get { return StringHelper.GetString(cancelTime); } set { cancelTime = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 结算会员编号
    /// </summary>
    public string ClearingPartID { get { return StringHelper.GetString(clearingPartID); } set { clearingPartID = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// 卖方报单编号
    /// </summary>
    public string AskOrderSysID { get { return StringHelper.GetString(askOrderSysID); } set { askOrderSysID = StringHelper.ToBytes(value, 21); } }
    /// <summary>
    /// 买方报单编号
    /// </summary>
    public string BidOrderSysID { get { return StringHelper.GetString(bidOrderSysID); } set { bidOrderSysID = StringHelper.ToBytes(value, 21); } }
    /// <summary>
    /// 用户端产品信息
    /// </summary>
    public string UserProductInfo { get { return StringHelper.GetString(userProductInfo); } set { userProductInfo = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// 状态信息
    /// </summary>
    public string StatusMsg { get { return StringHelper.GetString(statusMsg); } set { statusMsg = StringHelper.ToBytes(value, 81); } }
    /// <summary>
    /// 操作用户代码
    /// </summary>
    public string ActiveUserID { get { return StringHelper.GetString(activeUserID); } set { activeUserID = StringHelper.ToBytes(value, 16); } }
    /// <summary>
    /// 卖方报单引用
    /// </summary>
    public string AskOrderRef { get { return StringHelper.GetString(askOrderRef); } set { askOrderRef = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 买方报单引用
    /// </summary>
    public string BidOrderRef { get { return StringHelper.GetString(bidOrderRef); } set { bidOrderRef = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 对应的询价编号
    /// </summary>
    public string ForQuoteSysID { get { return StringHelper.GetString(forQuoteSysID); } set { forQuoteSysID = StringHelper.ToBytes(value, 21); } }
    /// <summary>
    /// 营业部编号
    /// </summary>
    public string BranchID { get { return StringHelper.GetString(branchID); } set { branchID = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 投资单元代码
    /// </summary>
    public string InvestUnitID { get { return StringHelper.GetString(investUnitID); } set { investUnitID = StringHelper.ToBytes(value, 17); } }
    /// <summary>
    /// 资金账号
    /// </summary>
    public string AccountID { get { return StringHelper.GetString(accountID); } set { accountID = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 币种代码
    /// </summary>
    public string CurrencyID { get { return StringHelper.GetString(currencyID); } set { currencyID = StringHelper.ToBytes(value, 4); } }
    /// <summary>
    /// 保留的无效字段
    /// </summary>
    public string Reserve3 { get { return StringHelper.GetString(reserve3); } set { reserve3 = StringHelper.ToBytes(value, 16); } }
    /// <summary>
    /// Mac地址
    /// </summary>
    public string MacAddress { get { return StringHelper.GetString(macAddress); } set { macAddress = StringHelper.ToBytes(value, 21); } }
    /// <summary>
    /// 合约代码
    /// </summary>
    public string InstrumentID { get { return StringHelper.GetString(instrumentID); } set { instrumentID = StringHelper.ToBytes(value, 81); } }
    /// <summary>
    /// 交易所合约代码
    /// </summary>
    public string ExchangeInstID { get { return StringHelper.GetString(exchangeInstID); } set { exchangeInstID = StringHelper.ToBytes(value, 81); } }
    /// <summary>
    /// 终端IP地址
    /// </summary>
    public string IPAddress { get { return StringHelper.GetString(iPAddress); } set { iPAddress = StringHelper.ToBytes(value, 33); } }
    /// <summary>
    /// 被顶单编号
    /// </summary>
    public string ReplaceSysID { get { return StringHelper.GetString(replaceSysID); } set { replaceSysID = StringHelper.ToBytes(value, 21); } }
    /// <summary>
    /// 备注
    /// </summary>
    public string OrderMemo { get { return StringHelper.GetString(orderMemo); } set { orderMemo = StringHelper.ToBytes(value, 13); } }
}
