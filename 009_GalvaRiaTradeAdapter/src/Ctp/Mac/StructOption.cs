using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 期权自对冲操作
/// </summary>
public struct InputOptionSelfCloseActionField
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
	/// 期权自对冲操作引用
	/// </summary>
	public int OptionSelfCloseActionRef;

	/// <summary>
	/// 期权自对冲引用
	///
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] optionSelfCloseRef;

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
	/// 期权自对冲操作编号
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] optionSelfCloseSysId;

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
	/// 经纪公司代码
	/// </summary>
	public string BrokerId
	{
		get => StringHelper.GetString(brokerId);
		// Widths here follow the field declarations above: 11 for the broker code and 13 for the
		// investor code.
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
	/// 期权自对冲引用
	///
	/// </summary>
	public string OptionSelfCloseRef
	{
		get => StringHelper.GetString(optionSelfCloseRef);
		// OptionSelfCloseRef names the self-close request that this action targets. Its 13-byte
		// width matches optionSelfCloseRef.
		set => optionSelfCloseRef = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 交易所代码
	/// </summary>
	public string ExchangeId
	{
		get => StringHelper.GetString(exchangeId);
		// In this action record, ExchangeId and OptionSelfCloseSysId come after FrontId and
		// SessionId, so their offsets depend on those int fields.
		set => exchangeId = StringHelper.ToBytes(value, 9);
	}

	/// <summary>
	/// 期权自对冲操作编号
	/// </summary>
	public string OptionSelfCloseSysId
	{
		get => StringHelper.GetString(optionSelfCloseSysId);
		// The exchange-side ID is 21 bytes wide, not the 13 used by the reference field.
		set => optionSelfCloseSysId = StringHelper.ToBytes(value, 21);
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
		// Reserve1 in this record comes after userId, not after investorId as it does in the input
		// records. Field order is part of the layout.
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
		// Self-close records size InstrumentId at 81, larger than the 31 in the exec-order and
		// quote-request records.
		set => instrumentId = StringHelper.ToBytes(value, 81);
	}

	/// <summary>
	/// IP地址
	/// </summary>
	public string IpAddress
	{
		get => StringHelper.GetString(ipAddress);
		// IpAddress here is 33 bytes, which must match its SizeConst.
		set => ipAddress = StringHelper.ToBytes(value, 33);
	}
};

/// <summary>
/// 期权自对冲录入领域对象
/// //期权自对冲申报
/// </summary>
public struct InputOptionSelfCloseField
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
	/// 期权自对冲引用
	///
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] optionSelfCloseRef;

	/// <summary>
	/// 用户代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] userId;

	/// <summary>
	/// 数量
	/// </summary>
	public int Volume;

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
	/// 投机套保标志
	/// </summary>
	public byte HedgeFlag;

	/// <summary>
	/// 期权行权的头寸是否自对冲
	///
	/// </summary>
	public byte OptSelfCloseFlag;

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
	/// 资金账号
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] accountId;

	/// <summary>
	/// 币种代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
	private byte[] currencyId;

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
	/// 经纪公司代码
	/// </summary>
	public string BrokerId
	{
		get => StringHelper.GetString(brokerId);
		// Every setter length must equal the SizeConst of the field it writes. A mismatch shifts
		// the fields that follow.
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
		set => reserve1 = StringHelper.ToBytes(value, 31);
	}

	/// <summary>
	/// 期权自对冲引用
	///
	/// </summary>
	public string OptionSelfCloseRef
	{
		get => StringHelper.GetString(optionSelfCloseRef);
		// OptionSelfCloseRef uses 13 bytes, the same width as the one in
		// InputOptionSelfCloseActionField.
		set => optionSelfCloseRef = StringHelper.ToBytes(value, 13);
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
		// The businessUnit field is placed before the HedgeFlag and OptSelfCloseFlag bytes, so its
		// width sets their offsets.
		set => businessUnit = StringHelper.ToBytes(value, 21);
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
	/// 资金账号
	/// </summary>
	public string AccountId
	{
		get => StringHelper.GetString(accountId);
		set => accountId = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 币种代码
	/// </summary>
	public string CurrencyId
	{
		get => StringHelper.GetString(currencyId);
		// Currency is 4 bytes, the smallest text field in this record.
		set => currencyId = StringHelper.ToBytes(value, 4);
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
		// The instrument width is 81 here, and the IP width below is 33. Both must match their
		// SizeConst values.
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
};
