/*
 * Holds a market snapshot in a sequential struct matching a native layout. Four fixed-width text
 * buffers come first, then prices as doubles, volumes as ints, and five levels of bid and ask
 * price and volume. Text goes through StringHelper-backed properties, while numeric fields are
 * copied directly by the marshaler. Their order and types therefore fix every byte offset,
 * assuming default packing, under which doubles align to 8 bytes.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct DepthMarketDataField
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] tradingDay;

	public string TradingDay
	{
		get { return StringHelper.GetString(tradingDay); }
		set { tradingDay = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
	private byte[] instrumentId;

	public string InstrumentId
	{
		get { return StringHelper.GetString(instrumentId); }
		set { instrumentId = StringHelper.ToBytes(value, 31); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] exchangeId;

	public string ExchangeId
	{
		get { return StringHelper.GetString(exchangeId); }
		set { exchangeId = StringHelper.ToBytes(value, 9); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
	private byte[] exchangeInstId;

	public string ExchangeInstId
	{
		get { return StringHelper.GetString(exchangeInstId); }
		set { exchangeInstId = StringHelper.ToBytes(value, 31); }
	}

	/// <summary>
	/// The four text buffers total 9+31+9+31 = 80 bytes, a multiple of 8, so LastPrice starts at
	/// offset 80 with no padding.
	/// </summary>
	public double LastPrice;

	public double PreSettlementPrice;

	public double PreClosePrice;

	public double PreOpenInterest;

	public double OpenPrice;

	public double HighestPrice;

	public double LowestPrice;

	public int Volume;

	/// <summary>
	/// Volume is a 4-byte int at offset 136 between doubles, so 4 padding bytes go before Turnover
	/// to put it at 144.
	/// </summary>
	public double Turnover;

	public double OpenInterest;

	public double ClosePrice;

	public double SettlementPrice;

	public double UpperLimitPrice;

	public double LowerLimitPrice;

	public double PreDelta;

	public double CurrDelta;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] updateTime;

	public string UpdateTime
	{
		get { return StringHelper.GetString(updateTime); }
		set { updateTime = StringHelper.ToBytes(value, 9); }
	}

	/// <summary>
	/// UpdateTime spans offsets 208 to 216 and ends unaligned at 217, so 3 padding bytes place
	/// UpdateMillisec at 220.
	/// </summary>
	public int UpdateMillisec;

	/// <summary>
	/// Each price-and-volume pair from here to AskVolume5 takes 16 bytes, including 4 padding bytes
	/// after the int. Inserting or removing a field here shifts every later offset.
	/// </summary>
	public double BidPrice1;

	public int BidVolume1;

	public double AskPrice1;

	public int AskVolume1;

	public double BidPrice2;

	public int BidVolume2;

	public double AskPrice2;

	public int AskVolume2;

	public double BidPrice3;

	public int BidVolume3;

	public double AskPrice3;

	public int AskVolume3;

	public double BidPrice4;

	public int BidVolume4;

	public double AskPrice4;

	public int AskVolume4;

	public double BidPrice5;

	public int BidVolume5;

	public double AskPrice5;

	public int AskVolume5;

	public double AveragePrice;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
	private byte[] actionDay;

	public string ActionDay
	{
		get { return StringHelper.GetString(actionDay); }
		set { actionDay = StringHelper.ToBytes(value, 9); }
	}

	public double BandingUpperPrice;

	public double BandingLowerPrice;
}
