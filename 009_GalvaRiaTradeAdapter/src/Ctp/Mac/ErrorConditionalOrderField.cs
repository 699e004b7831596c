/*
 * Describes an order record that also carries an error code and message, laid out sequentially to
 * match a native struct so the marshaler can fill it from unmanaged memory. Every text value lives
 * in a private fixed-width byte array and is converted by StringHelper each time its property is
 * read or written. Codes, counts, prices and int-valued flags are plain public fields. Native
 * offsets follow from field order, SizeConst widths and alignment padding, so no field may be
 * reordered, resized or removed unless the native side matches.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// Sequential layout places fields in declaration order. The public properties add no storage and
/// can be moved freely, but the private arrays and public fields cannot.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ErrorConditionalOrderField
{
	/// <summary>
	/// Each ByValArray inlines exactly SizeConst bytes, and each setter passes the same width to
	/// StringHelper.ToBytes, so a width change must touch both numbers.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] brokerID;

	/// <summary>
	/// Because this is a struct, assigning it to another variable copies the array references. Both
	/// copies read the same bytes until one setter replaces its own array.
	/// </summary>
	public string BrokerID
	{
		get { return StringHelper.GetString(brokerID); }
		set { brokerID = StringHelper.ToBytes(value, 11); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] investorID;

	public string InvestorID
	{
		get { return StringHelper.GetString(investorID); }
		set { investorID = StringHelper.ToBytes(value, 13); }
	}

	/// <summary>
	/// Reserve1 occupies 31 bytes in the layout whether or not it is ever set, so dropping it would
	/// shift all later offsets.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
	private byte[] reserve1;

	public string Reserve1
	{
		get { return StringHelper.GetString(reserve1); }
		set { reserve1 = StringHelper.ToBytes(value, 31); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] orderRef;

	public string OrderRef
	{
		get { return StringHelper.GetString(orderRef); }
		set { orderRef = StringHelper.ToBytes(value, 13); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] userID;

	public string UserID
	{
		get { return StringHelper.GetString(userID); }
		set { userID = StringHelper.ToBytes(value, 16); }
	}

	/// <summary>
	/// OrderPriceType and Direction are single bytes at offsets 84 and 85, after 11+13+31+13+16 =
	/// 84 bytes of text. A char code must be cast explicitly to byte, since a C# char is 2 bytes.
	/// </summary>
	public byte OrderPriceType; // 报单价格条件

	public byte Direction; // 买卖方向

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
	private byte[] combOffsetFlag;

	public string CombOffsetFlag
	{
		get { return StringHelper.GetString(combOffsetFlag); }
		set { combOffsetFlag = StringHelper.ToBytes(value, 5); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
	private byte[] combHedgeFlag;

	public string CombHedgeFlag
	{
		get { return StringHelper.GetString(combHedgeFlag); }
		set { combHedgeFlag = StringHelper.ToBytes(value, 5); }
	}

	/// <summary>
	/// The two 5-byte flag buffers end at 86+5+5 = 96, which is 8-byte aligned, so LimitPrice needs
	/// no padding.
	/// </summary>
	public double LimitPrice; // 价格

	public int VolumeTotalOriginal; // 数量

	public byte TimeCondition; // 有效期类型

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] gTDDate;

	public string GTDDate
	{
		get { return StringHelper.GetString(gTDDate); }
		set { gTDDate = StringHelper.ToBytes(value, 9); }
	}

	public byte VolumeCondition; // 成交量类型

	/// <summary>
	/// TimeCondition, the 9-byte GTDDate and VolumeCondition together end at offset 119, so one
	/// padding byte puts MinVolume at 120.
	/// </summary>
	public int MinVolume; // 最小成交量

	public byte ContingentCondition; // 触发条件

	/// <summary>
	/// ContingentCondition sits at 124, so 3 padding bytes move StopPrice to the 8-byte boundary at
	/// 128.
	/// </summary>
	public double StopPrice; // 止损价

	public byte ForceCloseReason; // 强平原因

	/// <summary>
	/// IsAutoSuspend is an int rather than a bool and marshals as 4 plain bytes, padded to offset
	/// 140 after ForceCloseReason at 136. Nothing here limits its value to 0 or 1.
	/// </summary>
	public int IsAutoSuspend; // 自动挂起标志

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] businessUnit;

	public string BusinessUnit
	{
		get { return StringHelper.GetString(businessUnit); }
		set { businessUnit = StringHelper.ToBytes(value, 21); }
	}

	public int RequestID; // 请求编号

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] orderLocalID;

	public string OrderLocalID
	{
		get { return StringHelper.GetString(orderLocalID); }
		set { orderLocalID = StringHelper.ToBytes(value, 13); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] exchangeID;

	public string ExchangeID
	{
		get { return StringHelper.GetString(exchangeID); }
		set { exchangeID = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] participantID;

	public string ParticipantID
	{
		get { return StringHelper.GetString(participantID); }
		set { participantID = StringHelper.ToBytes(value, 11); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] clientID;

	public string ClientID
	{
		get { return StringHelper.GetString(clientID); }
		set { clientID = StringHelper.ToBytes(value, 11); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
	private byte[] reserve2;

	public string Reserve2
	{
		get { return StringHelper.GetString(reserve2); }
		set { reserve2 = StringHelper.ToBytes(value, 31); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] traderID;

	public string TraderID
	{
		get { return StringHelper.GetString(traderID); }
		set { traderID = StringHelper.ToBytes(value, 21); }
	}

	public int InstallID; // 安装编号

	public byte OrderSubmitStatus; // 委托提交状态

	public int NotifySequence; // 激活序列号

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] tradingDay;

	public string TradingDay
	{
		get { return StringHelper.GetString(tradingDay); }
		set { tradingDay = StringHelper.ToBytes(value, 9); }
	}

	public int SettlementID; // 结算编号

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] orderSysID;

	public string OrderSysID
	{
		get { return StringHelper.GetString(orderSysID); }
		set { orderSysID = StringHelper.ToBytes(value, 21); }
	}

	/// <summary>
	/// OrderSysID ends at offset 317, so OrderSource, OrderStatus and OrderType fill 317 to 319 and
	/// VolumeTraded starts at 320 without padding. Adding or removing one of these bytes would
	/// introduce padding.
	/// </summary>
	public byte OrderSource; // 报单来源

	public byte OrderStatus; // 报单状态

	public byte OrderType; // 报单类型

	public int VolumeTraded; // 今成交数量

	public int VolumeTotal; // 剩余数量

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] insertDate;

	public string InsertDate
	{
		get { return StringHelper.GetString(insertDate); }
		set { insertDate = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] insertTime;

	public string InsertTime
	{
		get { return StringHelper.GetString(insertTime); }
		set { insertTime = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] activeTime;

	public string ActiveTime
	{
		get { return StringHelper.GetString(activeTime); }
		set { activeTime = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] suspendTime;

	public string SuspendTime
	{
		get { return StringHelper.GetString(suspendTime); }
		set { suspendTime = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] updateTime;

	public string UpdateTime
	{
		get { return StringHelper.GetString(updateTime); }
		set { updateTime = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] cancelTime;

	public string CancelTime
	{
		get { return StringHelper.GetString(cancelTime); }
		set { cancelTime = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] activeTraderID;

	public string ActiveTraderID
	{
		get { return StringHelper.GetString(activeTraderID); }
		set { activeTraderID = StringHelper.ToBytes(value, 21); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] clearingPartID;

	public string ClearingPartID
	{
		get { return StringHelper.GetString(clearingPartID); }
		set { clearingPartID = StringHelper.ToBytes(value, 11); }
	}

	/// <summary>
	/// The 11-byte ClearingPartID ends at 414, so 2 padding bytes precede SequenceNo at 416.
	/// FrontID and SessionID follow at 420 and 424.
	/// </summary>
	public int SequenceNo; // 序号

	public int FrontID; // 前置编号

	public int SessionID; // 会话编号

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] userProductInfo;

	public string UserProductInfo
	{
		get { return StringHelper.GetString(userProductInfo); }
		set { userProductInfo = StringHelper.ToBytes(value, 11); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
	private byte[] statusMsg;

	public string StatusMsg
	{
		get { return StringHelper.GetString(statusMsg); }
		set { statusMsg = StringHelper.ToBytes(value, 81); }
	}

	/// <summary>
	/// StatusMsg ends at 439+81 = 520, already 4-byte aligned, so this 4-byte int flag follows with
	/// no padding.
	/// </summary>
	public int UserForceClose; // 用户强平标志

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] activeUserID;

	public string ActiveUserID
	{
		get { return StringHelper.GetString(activeUserID); }
		set { activeUserID = StringHelper.ToBytes(value, 16); }
	}

	/// <summary>
	/// ActiveUserID's 16 bytes end at 540, a 4-byte boundary, so BrokerOrderSeq needs no padding.
	/// </summary>
	public int BrokerOrderSeq; // 经纪公司报单编号

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] relativeOrderSysID;

	public string RelativeOrderSysID
	{
		get { return StringHelper.GetString(relativeOrderSysID); }
		set { relativeOrderSysID = StringHelper.ToBytes(value, 21); }
	}

	public int ZCETotalTradedVolume; // 郑商所成交数量

	public int ErrorID; // 错误代码

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
	private byte[] errorMsg;

	public string ErrorMsg
	{
		get { return StringHelper.GetString(errorMsg); }
		set { errorMsg = StringHelper.ToBytes(value, 81); }
	}

	/// <summary>
	/// ErrorMsg ends at 576+81 = 657, so IsSwapOrder, another int flag, is padded to offset 660.
	/// </summary>
	public int IsSwapOrder; // 互换单标志

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] branchID;

	public string BranchID
	{
		get { return StringHelper.GetString(branchID); }
		set { branchID = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
	private byte[] investUnitID;

	public string InvestUnitID
	{
		get { return StringHelper.GetString(investUnitID); }
		set { investUnitID = StringHelper.ToBytes(value, 17); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] accountID;

	public string AccountID
	{
		get { return StringHelper.GetString(accountID); }
		set { accountID = StringHelper.ToBytes(value, 13); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
	private byte[] currencyID;

	public string CurrencyID
	{
		get { return StringHelper.GetString(currencyID); }
		set { currencyID = StringHelper.ToBytes(value, 4); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] reserve3;

	public string Reserve3
	{
		get { return StringHelper.GetString(reserve3); }
		set { reserve3 = StringHelper.ToBytes(value, 16); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] macAddress;

	public string MacAddress
	{
		get { return StringHelper.GetString(macAddress); }
		set { macAddress = StringHelper.ToBytes(value, 21); }
	}

	/// <summary>
	/// InstrumentID, ExchangeInstID and IPAddress end the struct with text. The marshaler rounds
	/// the total size up to a multiple of the largest field alignment, which is 8 here because of
	/// the doubles.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
	private byte[] instrumentID;

	public string InstrumentID
	{
		get { return StringHelper.GetString(instrumentID); }
		set { instrumentID = StringHelper.ToBytes(value, 81); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
	private byte[] exchangeInstID;

	public string ExchangeInstID
	{
		get { return StringHelper.GetString(exchangeInstID); }
		set { exchangeInstID = StringHelper.ToBytes(value, 81); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
	private byte[] iPAddress;

	public string IPAddress
	{
		get { return StringHelper.GetString(iPAddress); }
		set { iPAddress = StringHelper.ToBytes(value, 33); }
	}
}
