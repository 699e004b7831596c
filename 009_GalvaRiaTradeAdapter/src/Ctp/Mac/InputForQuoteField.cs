using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 询价录入
/// //询价
/// </summary>
public struct InputForQuoteField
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
	/// 询价引用
	///
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] forQuoteRef;

	/// <summary>
	/// 用户代码
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] userId;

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
	/// 备用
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
		// Each setter passes the same length as the matching SizeConst. Keep the two in step when
		// a width changes.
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
		// The reserved 31-byte field still counts in the layout and must stay between investorId
		// and forQuoteRef.
		set => reserve1 = StringHelper.ToBytes(value, 31);
	}

	/// <summary>
	/// 询价引用
	///
	/// </summary>
	public string ForQuoteRef
	{
		get => StringHelper.GetString(forQuoteRef);
		// ForQuoteRef is 13 bytes, the same width as the other reference fields in these records.
		set => forQuoteRef = StringHelper.ToBytes(value, 13);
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
	/// 备用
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
		// The instrument width here is 81, matching the width used in the option and quote
		// records.
		set => instrumentId = StringHelper.ToBytes(value, 81);
	}

	/// <summary>
	/// IP地址
	/// </summary>
	public string IpAddress
	{
		get => StringHelper.GetString(ipAddress);
		// The 33 must equal the SizeConst on ipAddress. InputExecOrderField uses the same value.
		set => ipAddress = StringHelper.ToBytes(value, 33);
	}
};
