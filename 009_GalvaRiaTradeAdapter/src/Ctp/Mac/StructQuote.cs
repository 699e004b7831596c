using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 报价操作
/// </summary>
public struct InputQuoteActionField
{
	/// <summary>
	/// 经纪公司代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] brokerId;

	/// <summary>
	/// 投资者代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] investorId;

	/// <summary>
	/// 报价操作引用
	/// </summary>
	public int QuoteActionRef;

	/// <summary>
	/// 报价引用
	///
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] quoteRef;

	/// <summary>
	/// 请求编号
	/// </summary>
	public int RequestId;

	/// <summary>
	/// 前置编号
	/// </summary>
	public int FrontId;

	/// <summary>
	/// 会话编号
	/// </summary>
	public int SessionId;

	/// <summary>
	/// 交易所代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] exchangeId;

	/// <summary>
	/// 报价操作编号
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] quoteSysId;

	/// <summary>
	/// 操作标志
	///
	/// </summary>
	public byte ActionFlag;

	/// <summary>
	/// 用户代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] userId;

	/// <summary>
	/// 保留的无效字段
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
	private byte[] reserve1;

	/// <summary>
	/// 投资单元代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
	private byte[] investUnitId;

	/// <summary>
	/// 交易编码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] clientId;

	/// <summary>
	/// 备用1
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] reserve2;

	/// <summary>
	/// Mac地址
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] macAddress;

	/// <summary>
	/// 合约代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
	private byte[] instrumentId;

	/// <summary>
	/// IP地址
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
	private byte[] ipAddress;

	/// <summary>
	/// 备注
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] orderMemo;

	/// <summary>
	/// 会话号
	/// </summary>
	public int SessionReqSeq;

	/// <summary>
	/// 经纪公司代码
	/// </summary>
	public string BrokerId
	{
		get => StringHelper.GetString(brokerId);
		// Setter widths mirror the SizeConst values above, so change both together.
		set => brokerId = StringHelper.ToBytes(value, 11);
	}

	/// <summary>
	/// 投资者代码
	/// </summary>
	public string InvestorId
	{
		get => StringHelper.GetString(investorId);
		set => investorId = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 报价引用
	///
	/// </summary>
	public string QuoteRef
	{
		get => StringHelper.GetString(quoteRef);
		// QuoteRef identifies the quote that this action targets, and its width is 13 bytes.
		set => quoteRef = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 交易所代码
	/// </summary>
	public string ExchangeId
	{
		get => StringHelper.GetString(exchangeId);
		set => exchangeId = StringHelper.ToBytes(value, 9);
	}

	/// <summary>
	/// 报价操作编号
	/// </summary>
	public string QuoteSysId
	{
		get => StringHelper.GetString(quoteSysId);
		// The QuoteSysId setter must keep its 21 in step with the SizeConst on quoteSysId.
		set => quoteSysId = StringHelper.ToBytes(value, 21);
	}

	/// <summary>
	/// 用户代码
	/// </summary>
	public string UserId
	{
		get => StringHelper.GetString(userId);
		set => userId = StringHelper.ToBytes(value, 16);
	}

	/// <summary>
	/// 保留的无效字段
	/// </summary>
	public string Reserve1
	{
		get => StringHelper.GetString(reserve1);
		// Reserve1 sits after userId in this action record. Moving it would change the offsets of
		// every field after it.
		set => reserve1 = StringHelper.ToBytes(value, 31);
	}

	/// <summary>
	/// 投资单元代码
	/// </summary>
	public string InvestUnitId
	{
		get => StringHelper.GetString(investUnitId);
		set => investUnitId = StringHelper.ToBytes(value, 17);
	}

	/// <summary>
	/// 交易编码
	/// </summary>
	public string ClientId
	{
		get => StringHelper.GetString(clientId);
		set => clientId = StringHelper.ToBytes(value, 11);
	}

	/// <summary>
	/// 备用1
	/// </summary>
	public string Reserve2
	{
		get => StringHelper.GetString(reserve2);
		set => reserve2 = StringHelper.ToBytes(value, 16);
	}

	/// <summary>
	/// Mac地址
	/// </summary>
	public string MacAddress
	{
		get => StringHelper.GetString(macAddress);
		set => macAddress = StringHelper.ToBytes(value, 21);
	}

	/// <summary>
	/// 合约代码
	/// </summary>
	public string InstrumentId
	{
		get => StringHelper.GetString(instrumentId);
		// The instrument field is 81 bytes wide in the quote records.
		set => instrumentId = StringHelper.ToBytes(value, 81);
	}

	/// <summary>
	/// IP地址
	/// </summary>
	public string IpAddress
	{
		get => StringHelper.GetString(ipAddress);
		set => ipAddress = StringHelper.ToBytes(value, 33);
	}

	/// <summary>
	/// 备注
	/// </summary>
	public string OrderMemo
	{
		get => StringHelper.GetString(orderMemo);
		// OrderMemo and the trailing SessionReqSeq come last in the layout. New fields cannot be
		// inserted before them without shifting their offsets.
		set => orderMemo = StringHelper.ToBytes(value, 13);
	}
}

/// <summary>
/// 报价录入
/// //报价
/// </summary>
public struct InputQuoteField
{
	/// <summary>
	/// 经纪公司代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] brokerId;

	/// <summary>
	/// 投资者代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] investorId;

	/// <summary>
	/// 保留的无效字段
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
	private byte[] reserve1;

	/// <summary>
	/// 报价引用
	///
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] quoteRef;

	/// <summary>
	/// 用户代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] userId;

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
	public int RequestId;

	/// <summary>
	/// 业务单元
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] businessUnit;

	/// <summary>
	/// 卖开平标志
	/// </summary>
	public byte AskOffsetFlag;

	/// <summary>
	/// 买开平标志
	///
	/// </summary>
	public byte BidOffsetFlag;

	/// <summary>
	/// 卖投机套保标志
	///
	/// </summary>
	public byte AskHedgeFlag;

	/// <summary>
	/// 买投机套保标志
	///
	/// </summary>
	public byte BidHedgeFlag;

	/// <summary>
	/// 卖报单编号
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] askOrderRef;

	/// <summary>
	/// 买报单编号
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] bidOrderRef;

	/// <summary>
	/// 应价引用编号
	///
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] forQuoteSysId;

	/// <summary>
	/// 交易所代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] exchangeId;

	/// <summary>
	/// 投资单元代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
	private byte[] investUnitId;

	/// <summary>
	/// 交易编码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] clientId;

	/// <summary>
	/// 备用1
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] reserve2;

	/// <summary>
	/// Mac地址
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] macAddress;

	/// <summary>
	/// 合约代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
	private byte[] instrumentId;

	/// <summary>
	/// IP地址
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
	private byte[] ipAddress;

	/// <summary>
	/// 被顶单编号
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] replaceSysId;

	/// <summary>
	/// 有效期类型
	/// </summary>
	public byte TimeCondition;

	/// <summary>
	/// 备注
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] orderMemo;

	/// <summary>
	/// 会话号
	/// </summary>
	public int SessionReqSeq;

	/// <summary>
	/// 经纪公司代码
	/// </summary>
	public string BrokerId
	{
		get => StringHelper.GetString(brokerId);
		// Each setter's length must match its field's SizeConst. A default struct keeps all arrays
		// null until they are set.
		set => brokerId = StringHelper.ToBytes(value, 11);
	}

	/// <summary>
	/// 投资者代码
	/// </summary>
	public string InvestorId
	{
		get => StringHelper.GetString(investorId);
		set => investorId = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 保留的无效字段
	/// </summary>
	public string Reserve1
	{
		get => StringHelper.GetString(reserve1);
		// Reserve1 takes 31 bytes between investorId and quoteRef and has to stay in place.
		set => reserve1 = StringHelper.ToBytes(value, 31);
	}

	/// <summary>
	/// 报价引用
	///
	/// </summary>
	public string QuoteRef
	{
		get => StringHelper.GetString(quoteRef);
		set => quoteRef = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 用户代码
	/// </summary>
	public string UserId
	{
		get => StringHelper.GetString(userId);
		set => userId = StringHelper.ToBytes(value, 16);
	}

	/// <summary>
	/// 业务单元
	/// </summary>
	public string BusinessUnit
	{
		get => StringHelper.GetString(businessUnit);
		// The businessUnit field comes before the four offset and hedge flag bytes, so its width
		// sets their position.
		set => businessUnit = StringHelper.ToBytes(value, 21);
	}

	/// <summary>
	/// 卖报单编号
	/// </summary>
	public string AskOrderRef
	{
		get => StringHelper.GetString(askOrderRef);
		// The ask and bid order refs are each 13 bytes and must stay in ask-then-bid order.
		set => askOrderRef = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 买报单编号
	/// </summary>
	public string BidOrderRef
	{
		get => StringHelper.GetString(bidOrderRef);
		set => bidOrderRef = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 应价引用编号
	///
	/// </summary>
	public string ForQuoteSysId
	{
		get => StringHelper.GetString(forQuoteSysId);
		// ForQuoteSysId holds the system ID of the quote request being answered, 21 bytes wide.
		set => forQuoteSysId = StringHelper.ToBytes(value, 21);
	}

	/// <summary>
	/// 交易所代码
	/// </summary>
	public string ExchangeId
	{
		get => StringHelper.GetString(exchangeId);
		set => exchangeId = StringHelper.ToBytes(value, 9);
	}

	/// <summary>
	/// 投资单元代码
	/// </summary>
	public string InvestUnitId
	{
		get => StringHelper.GetString(investUnitId);
		set => investUnitId = StringHelper.ToBytes(value, 17);
	}

	/// <summary>
	/// 交易编码
	/// </summary>
	public string ClientId
	{
		get => StringHelper.GetString(clientId);
		set => clientId = StringHelper.ToBytes(value, 11);
	}

	/// <summary>
	/// 备用1
	/// </summary>
	public string Reserve2
	{
		get => StringHelper.GetString(reserve2);
		set => reserve2 = StringHelper.ToBytes(value, 16);
	}

	/// <summary>
	/// Mac地址
	/// </summary>
	public string MacAddress
	{
		get => StringHelper.GetString(macAddress);
		set => macAddress = StringHelper.ToBytes(value, 21);
	}

	/// <summary>
	/// 合约代码
	/// </summary>
	public string InstrumentId
	{
		get => StringHelper.GetString(instrumentId);
		// The instrument field is 81 bytes and the IP field is 33, matching InputQuoteActionField.
		set => instrumentId = StringHelper.ToBytes(value, 81);
	}

	/// <summary>
	/// IP地址
	/// </summary>
	public string IpAddress
	{
		get => StringHelper.GetString(ipAddress);
		set => ipAddress = StringHelper.ToBytes(value, 33);
	}

	/// <summary>
	/// 被顶单编号
	/// </summary>
	public string ReplaceSysId
	{
		get => StringHelper.GetString(replaceSysId);
		// ReplaceSysId is 21 bytes and comes before the TimeCondition byte. Its width decides that
		// byte's offset.
		set => replaceSysId = StringHelper.ToBytes(value, 21);
	}

	/// <summary>
	/// 备注
	/// </summary>
	public string OrderMemo
	{
		get => StringHelper.GetString(orderMemo);
		// The memo is 13 bytes wide, and SessionReqSeq follows it as the last field of the record.
		set => orderMemo = StringHelper.ToBytes(value, 13);
	}
};
