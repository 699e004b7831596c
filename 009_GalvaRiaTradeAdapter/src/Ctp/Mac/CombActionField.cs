/*
 * Mirrors a native record as a sequentially laid out struct so the interop marshaler can copy it
 * to and from unmanaged memory byte for byte. Text values are stored in private fixed-width byte
 * arrays whose widths come from the SizeConst values. Each public string property converts through
 * StringHelper on every get and set, and nothing is cached. Single-byte codes and int values are
 * plain public fields. Only the fields define the native layout, not the properties, so field
 * order, types and widths must stay as they are.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// Sequential layout makes the marshaler place fields in declaration order with natural alignment.
/// CharSet.Unicode does not touch the byte-array text fields, which are copied as raw bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct CombActionField
{
	/// <summary>
	/// ByValArray with SizeConst 11 inlines exactly 11 bytes into the native layout. The setter
	/// below passes the same 11 to ToBytes, so the two numbers must change together.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] brokerID;

	/// <summary>
	/// Copying this struct copies the array references, so two copies share a buffer until a setter
	/// on one of them assigns a new array.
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
	/// Reserve1's 31 bytes count toward the layout whether set or not, so removing this field would
	/// shift every later field by 31 bytes.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
	private byte[] reserve1;

	public string Reserve1
	{
		get { return StringHelper.GetString(reserve1); }
		set { reserve1 = StringHelper.ToBytes(value, 31); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] combActionRef;

	public string CombActionRef
	{
		get { return StringHelper.GetString(combActionRef); }
		set { combActionRef = StringHelper.ToBytes(value, 13); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	private byte[] userID;

	public string UserID
	{
		get { return StringHelper.GetString(userID); }
		set { userID = StringHelper.ToBytes(value, 16); }
	}

	/// <summary>
	/// The text fields before this total 11+13+31+13+16 = 84 bytes, so Direction sits at offset 84.
	/// The marshaler then adds 3 padding bytes so Volume starts on the 4-byte boundary at 88.
	/// </summary>
	public byte Direction; // 买卖方向

	public int Volume; // 数量

	/// <summary>
	/// CombDirection and HedgeFlag are adjacent single bytes, and the byte arrays after them need
	/// no alignment, so no padding appears here.
	/// </summary>
	public byte CombDirection; // 组合指令方向

	public byte HedgeFlag; // 投机套保标志

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
	private byte[] actionLocalID;

	public string ActionLocalID
	{
		get { return StringHelper.GetString(actionLocalID); }
		set { actionLocalID = StringHelper.ToBytes(value, 13); }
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

	/// <summary>
	/// After TraderID the running size is 190, so InstallID is padded to offset 192. A 3-byte gap
	/// then follows OrderSubmitStatus, at 196, before NotifySequence at 200.
	/// </summary>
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

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
	private byte[] comTradeID;

	public string ComTradeID
	{
		get { return StringHelper.GetString(comTradeID); }
		set { comTradeID = StringHelper.ToBytes(value, 21); }
	}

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
