using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 执行宣告定义
/// </summary>
public struct InputExecOrderField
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
	/// 执行宣告引用
	///
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] execOrderRef;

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
	/// 开平标志
	///
	/// </summary>
	public byte OffsetFlag;

	/// <summary>
	/// 投机套保标志
	/// </summary>
	public byte HedgeFlag;

	/// <summary>
	/// 操作标志
	///
	/// </summary>
	public byte ActionType;

	/// <summary>
	/// 持仓多空方向
	///
	/// </summary>
	public byte PosiDirection;

	/// <summary>
	/// 期权行权后是否保留期货头寸的标记,
	/// 还是自动对冲的标记
	///
	/// </summary>
	public byte ReservePositionFlag;

	/// <summary>
	/// 期权行权后生成的头寸是否自动平仓
	///
	/// </summary>
	public byte CloseFlag;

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
		// The size passed to ToBytes must match this field's SizeConst of 11. The native record is
		// read at fixed offsets, so a different length would misplace every field after this one.
		get => StringHelper.GetString(brokerId);
		// Until this setter runs, brokerId is null, because a default struct leaves its array
		// fields unassigned. Set every text field before passing the record out.
		set => brokerId = StringHelper.ToBytes(value, 11);
	}

	/// <summary>
	/// 投资者代码
	/// </summary>
	public string InvestorId
	{
		get => StringHelper.GetString(investorId);
		// The 13 here must match the SizeConst on investorId.
		set => investorId = StringHelper.ToBytes(value, 13);
	}

	/// <summary>
	/// 保留的无效字段
	/// </summary>
	public string Reserve1
	{
		get => StringHelper.GetString(reserve1);
		// This reserved field still takes up 31 bytes in the layout. Keep it even if it stays
		// unused, or the later offsets shift.
		set => reserve1 = StringHelper.ToBytes(value, 31);
	}

	/// <summary>
	/// 执行宣告引用
	///
	/// </summary>
	public string ExecOrderRef
	{
		get => StringHelper.GetString(execOrderRef);
		// The ExecOrderRef width of 13 has to stay equal to the SizeConst declared on
		// execOrderRef.
		set => execOrderRef = StringHelper.ToBytes(value, 13);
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
		// The businessUnit field sits between RequestId and the six flag bytes. Its 21-byte width
		// decides where those bytes fall.
		set => businessUnit = StringHelper.ToBytes(value, 21);
	}

	/// <summary>
	/// 交易所代码
	/// </summary>
	public string ExchangeId
	{
		get => StringHelper.GetString(exchangeId);
		// Exchange codes get 9 bytes here, and every record in these files uses the same width.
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
		// The currency code field is only 4 bytes wide, the narrowest text field in this record.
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
		// This record sizes InstrumentId at 81 and IpAddress at 33, after the reserved blocks
		// that keep the older 31 and 16 widths.
		set => instrumentId = StringHelper.ToBytes(value, 81);
	}

	/// <summary>
	/// IP地址
	/// </summary>
	public string IpAddress
	{
		get => StringHelper.GetString(ipAddress);
		// The 33 must equal the SizeConst on ipAddress in this struct, not the 16 used by
		// reserve2.
		set => ipAddress = StringHelper.ToBytes(value, 33);
	}
};
