/*
 * Declares value types that mirror native records and are exchanged through interop marshaling.
 * Each string is stored as a private byte array that is embedded inline at a fixed size, and each
 * public double, int or byte sits at its declared position. With no explicit layout attribute, C#
 * structs marshal sequentially, so declaration order and padding define the native layout. Public
 * string properties are the managed view of each byte array. Getters call StringHelper.GetString,
 * and setters call StringHelper.ToBytes with the same length as the field's SizeConst. A new or
 * default instance holds null arrays until a setter runs or marshaling fills them.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// Worked layout with default packing: instrumentId takes offsets 0–30, InvestorRange 31, brokerId
/// 32–42 and investorId 43–55, so OpenRatioByMoney starts at 56. That offset is already 8-aligned,
/// so no padding is inserted before the six doubles.
/// </summary>
public struct InstrumentCommissionRateField
{
    /// <summary>
    /// ByValArray with SizeConst places the bytes directly inside the marshaled record rather than
    /// as a pointer. The matching property below passes the same count to StringHelper.ToBytes, so
    /// both numbers must change together.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;
    public byte InvestorRange;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    public double OpenRatioByMoney;
    public double OpenRatioByVolume;
    public double CloseRatioByMoney;
    public double CloseRatioByVolume;
    public double CloseTodayRatioByMoney;
    public double CloseTodayRatioByVolume;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    public byte BizType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    /// <summary>
    /// RspInfo is the last field, so its own layout starts after investUnitId, at offset 131 before
    /// any alignment it needs.
    /// </summary>
    public RspInfoField RspInfo;

    /// <summary>
    /// Each get re-runs the conversion on every read. Each set replaces the whole array. Because
    /// this is a struct, setting a property on a copy, such as a foreach variable or a list
    /// element, leaves the original unchanged.
    /// </summary>
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
}

/// <summary>
/// The fields mix 1-byte, 4-byte and 8-byte members, so their order decides where the marshaler
/// inserts padding. Keep the sequence exactly as declared.
/// </summary>
public struct InstrumentField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] instrumentName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] exchangeInstId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] productId;
    /// <summary>
    /// The five leading arrays total 123 bytes, so ProductClass sits at 123. DeliveryYear then
    /// lands on 124, which is 4-aligned with no gap.
    /// </summary>
    public byte ProductClass;
    public int DeliveryYear;
    public int DeliveryMonth;
    public int MaxMarketOrderVolume;
    public int MinMarketOrderVolume;
    public int MaxLimitOrderVolume;
    public int MinLimitOrderVolume;
    public int VolumeMultiple;
    /// <summary>
    /// The seven ints occupy 124–151, so PriceTick starts at 152, which is already a multiple of 8.
    /// </summary>
    public double PriceTick;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] createDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] openDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] expireDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] startDelivDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] endDelivDate;
    /// <summary>
    /// The five 9-byte dates end at 204. InstLifePhase, IsTrading, PositionType and
    /// PositionDateType then fill 205–208, and 7 padding bytes push LongMarginRatio to 216.
    /// </summary>
    public byte InstLifePhase;
    /// <summary>
    /// UnmanagedType.I1 marshals the bool as a single byte. Without it, the default 4-byte bool
    /// would shift every later offset.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool IsTrading;
    public byte PositionType;
    public byte PositionDateType;
    public double LongMarginRatio;
    public double ShortMarginRatio;
    public byte MaxMarginSideAlgorithm;
    public double StrikePrice;
    public byte OptionsType;
    public double UnderlyingMultiple;
    public byte CombinationType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] underlyingInstrId;
    public RspInfoField RspInfo;

    /// <summary>
    /// InstrumentId has a 31-byte slot here, while InstrumentStatusField uses 81 bytes for its
    /// instrument ID. Values moved between the two go through ToBytes with different lengths.
    /// </summary>
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
    public string InstrumentName { get => StringHelper.GetString(instrumentName); set => instrumentName = StringHelper.ToBytes(value, 21); }
    public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 31); }
    public string ProductId { get => StringHelper.GetString(productId); set => productId = StringHelper.ToBytes(value, 31); }
    public string CreateDate { get => StringHelper.GetString(createDate); set => createDate = StringHelper.ToBytes(value, 9); }
    public string OpenDate { get => StringHelper.GetString(openDate); set => openDate = StringHelper.ToBytes(value, 9); }
    public string ExpireDate { get => StringHelper.GetString(expireDate); set => expireDate = StringHelper.ToBytes(value, 9); }
    public string StartDelivDate { get => StringHelper.GetString(startDelivDate); set => startDelivDate = StringHelper.ToBytes(value, 9); }
    public string EndDelivDate { get => StringHelper.GetString(endDelivDate); set => endDelivDate = StringHelper.ToBytes(value, 9); }
    public string UnderlyingInstrId { get => StringHelper.GetString(underlyingInstrId); set => underlyingInstrId = StringHelper.ToBytes(value, 31); }
}

/// <summary>
/// Shares its first 56 bytes of layout with InstrumentCommissionRateField: instrument,
/// InvestorRange, broker and investor. After that the two records differ.
/// </summary>
public struct InstrumentMarginRateField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;
    public byte InvestorRange;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    /// <summary>
    /// HedgeFlag occupies offset 56, so the marshaler adds 7 padding bytes and
    /// LongMarginRatioByMoney begins at 64.
    /// </summary>
    public byte HedgeFlag;
    public double LongMarginRatioByMoney;
    public double LongMarginRatioByVolume;
    public double ShortMarginRatioByMoney;
    public double ShortMarginRatioByVolume;
    /// <summary>
    /// Marshaled as one byte because of I1, so exchangeId follows directly after it.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool IsRelative;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    public RspInfoField RspInfo;

    /// <summary>
    /// Same property pattern as the commission record. Each length argument repeats the SizeConst
    /// of its array.
    /// </summary>
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
}

/// <summary>
/// Unlike most records here, this one carries no RspInfo. Worked size: 9+31+9+31 = 80, plus
/// InstrumentStatus at 80, then TradingSegmentSN padded to 84–87, enterTime 88–96, EnterReason 97,
/// and the two 81-byte arrays 98–259. That gives 260 bytes, a multiple of the 4-byte maximum
/// alignment.
/// </summary>
public struct InstrumentStatusField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeID;
    /// <summary>
    /// The reserve arrays hold no named data but still occupy bytes. Removing either one would
    /// shift every later field and misread the native record.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] settlementGroupID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve2;
    public byte InstrumentStatus;
    /// <summary>
    /// InstrumentStatus ends at 80, so three padding bytes move this int to offset 84.
    /// </summary>
    public int TradingSegmentSN;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] enterTime;
    public byte EnterReason;
    /// <summary>
    /// The two 81-byte identifiers sit at the end here, after the status fields, rather than at the
    /// front as in InstrumentField.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] exchangeInstID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] instrumentID;

    public string ExchangeID { get => StringHelper.GetString(exchangeID); set => exchangeID = StringHelper.ToBytes(value, 9); }
    /// <summary>
    /// The reserve arrays are also exposed as strings, so callers can read or write them through
    /// the same conversion as the other fields.
    /// </summary>
    public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
    public string SettlementGroupID { get => StringHelper.GetString(settlementGroupID); set => settlementGroupID = StringHelper.ToBytes(value, 9); }
    public string Reserve2 { get => StringHelper.GetString(reserve2); set => reserve2 = StringHelper.ToBytes(value, 31); }
    public string EnterTime { get => StringHelper.GetString(enterTime); set => enterTime = StringHelper.ToBytes(value, 9); }
    public string ExchangeInstID { get => StringHelper.GetString(exchangeInstID); set => exchangeInstID = StringHelper.ToBytes(value, 81); }
    public string InstrumentID { get => StringHelper.GetString(instrumentID); set => instrumentID = StringHelper.ToBytes(value, 81); }
}

/// <summary>
/// Contains only byte arrays, single bytes and one I1 bool, so no padding appears before RspInfo,
/// which starts at offset 391.
/// </summary>
public struct InvestorField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorGroupId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] investorName;
    public byte IdentifiedCardType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    private byte[] identifiedCardNo;
    /// <summary>
    /// With I1, IsActive takes offset 170 and telephone starts at 171. A 4-byte bool would instead
    /// occupy 172–175 after padding and move telephone to 176.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool IsActive;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] telephone;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 101)]
    private byte[] address;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] openDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] mobile;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] commModelId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] marginModelId;
    /// <summary>
    /// These two are plain bytes, not bools, so they carry whatever code value the native side
    /// writes. Reading them as true or false is left to callers.
    /// </summary>
    public byte IsOrderFreq;
    public byte IsOpenVolLimit;
    public RspInfoField RspInfo;

    /// <summary>
    /// Lengths range from 9 to 101. Each must match its array's SizeConst, or the array given to
    /// the marshaler no longer has the declared size.
    /// </summary>
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorGroupId { get => StringHelper.GetString(investorGroupId); set => investorGroupId = StringHelper.ToBytes(value, 13); }
    public string InvestorName { get => StringHelper.GetString(investorName); set => investorName = StringHelper.ToBytes(value, 81); }
    public string IdentifiedCardNo { get => StringHelper.GetString(identifiedCardNo); set => identifiedCardNo = StringHelper.ToBytes(value, 51); }
    public string Telephone { get => StringHelper.GetString(telephone); set => telephone = StringHelper.ToBytes(value, 41); }
    public string Address { get => StringHelper.GetString(address); set => address = StringHelper.ToBytes(value, 101); }
    public string OpenDate { get => StringHelper.GetString(openDate); set => openDate = StringHelper.ToBytes(value, 9); }
    public string Mobile { get => StringHelper.GetString(mobile); set => mobile = StringHelper.ToBytes(value, 41); }
    public string CommModelId { get => StringHelper.GetString(commModelId); set => commModelId = StringHelper.ToBytes(value, 13); }
    public string MarginModelId { get => StringHelper.GetString(marginModelId); set => marginModelId = StringHelper.ToBytes(value, 13); }
}

/// <summary>
/// Worked offsets: three 9-byte arrays end at 26, so SettlementId is padded to 28. The following
/// arrays run to 128, HedgeFlag and Direction take 129–130, and TotalAmt is padded to 132. Margin
/// then falls on 136, already 8-aligned.
/// </summary>
public struct InvestorPositionCombineDetailField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] openDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    public int SettlementId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] comTradeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] tradeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    public byte HedgeFlag;
    public byte Direction;
    public int TotalAmt;
    public double Margin;
    public double ExchMargin;
    public double MarginRateByMoney;
    public double MarginRateByVolume;
    /// <summary>
    /// LegID and LegMultiple follow the four doubles directly, because each int ends on a 4-byte
    /// boundary.
    /// </summary>
    public int LegID;
    public int LegMultiple;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve2;
    public int TradeGroupId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    /// <summary>
    /// Here instrumentId and combInstrumentId come after investUnitId and take 81 bytes each, while
    /// reserve1 and reserve2 hold 31-byte slots earlier in the record.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] instrumentId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] combInstrumentId;
    public RspInfoField RspInfo;

    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string OpenDate { get => StringHelper.GetString(openDate); set => openDate = StringHelper.ToBytes(value, 9); }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string ComTradeId { get => StringHelper.GetString(comTradeId); set => comTradeId = StringHelper.ToBytes(value, 21); }
    public string TradeId { get => StringHelper.GetString(tradeId); set => tradeId = StringHelper.ToBytes(value, 21); }
    public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
    public string Reserve2 { get => StringHelper.GetString(reserve2); set => reserve2 = StringHelper.ToBytes(value, 31); }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    public string CombInstrumentId { get => StringHelper.GetString(combInstrumentId); set => combInstrumentId = StringHelper.ToBytes(value, 81); }
}

/// <summary>
/// Worked offsets: instrument, broker and investor take 0–54, then HedgeFlag 55 and Direction 56.
/// openDate runs 57–65, tradeId 66–86, Volume is padded to 88, and OpenPrice is padded from 92 to
/// 96.
/// </summary>
public struct InvestorPositionDetailField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    public byte HedgeFlag;
    public byte Direction;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] openDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] tradeId;
    public int Volume;
    public double OpenPrice;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;
    public int SettlementId;
    public byte TradeType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] combInstrumentId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    public double CloseProfitByDate;
    public double CloseProfitByTrade;
    public double PositionProfitByDate;
    public double PositionProfitByTrade;
    public double Margin;
    public double ExchMargin;
    public double MarginRateByMoney;
    public double MarginRateByVolume;
    public double LastSettlementPrice;
    public double SettlementPrice;
    public int CloseVolume;
    public double CloseAmount;
    /// <summary>
    /// TimeFirstVolume is an int following CloseAmount. investUnitId and SpecPosiType then lead
    /// into RspInfo.
    /// </summary>
    public int TimeFirstVolume;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    public byte SpecPosiType;
    public RspInfoField RspInfo;
    /// <summary>
    /// An auto-property still stores an instance field in the struct. That field is declared after
    /// RspInfo, so it also takes part in the sequential layout at the end of the record.
    /// </summary>
    public int TimeFirstCloseVolume { get; set; }

    /// <summary>
    /// Unlike the other members, TimeFirstCloseVolume above has no conversion. The string
    /// properties here all wrap byte arrays.
    /// </summary>
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string OpenDate { get => StringHelper.GetString(openDate); set => openDate = StringHelper.ToBytes(value, 9); }
    public string TradeId { get => StringHelper.GetString(tradeId); set => tradeId = StringHelper.ToBytes(value, 21); }
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string CombInstrumentId { get => StringHelper.GetString(combInstrumentId); set => combInstrumentId = StringHelper.ToBytes(value, 31); }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
}

/// <summary>
/// Worked offsets: the three leading arrays end at 54, PosiDirection, HedgeFlag and PositionDate
/// take 55–57, and YdPosition is padded to 60. The four ints then run to 75, and LongFrozenAmount
/// is padded to 80.
/// </summary>
public struct InvestorPositionField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    public byte PosiDirection;
    public byte HedgeFlag;
    public byte PositionDate;
    public int YdPosition;
    public int Position;
    public int LongFrozen;
    public int ShortFrozen;
    public double LongFrozenAmount;
    public double ShortFrozenAmount;
    public int OpenVolume;
    public int CloseVolume;
    public double OpenAmount;
    public double CloseAmount;
    public double PositionCost;
    public double PreMargin;
    public double UseMargin;
    public double FrozenMargin;
    public double FrozenCash;
    public double FrozenCommission;
    public double CashIn;
    public double Commission;
    public double CloseProfit;
    public double PositionProfit;
    public double PreSettlementPrice;
    public double SettlementPrice;
    /// <summary>
    /// tradingDay sits mid-record between doubles and SettlementId. Its 9 bytes plus alignment
    /// decide where SettlementId and OpenCost fall.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;
    public int SettlementId;
    public double OpenCost;
    public double ExchangeMargin;
    public int CombPosition;
    public int CombLongFrozen;
    public int CombShortFrozen;
    public double CloseProfitByDate;
    public double CloseProfitByTrade;
    public int TodayPosition;
    public double MarginRateByMoney;
    public double MarginRateByVolume;
    public int StrikeFrozen;
    public double StrikeFrozenAmount;
    public int AbandonFrozen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    public int YdStrikeFrozen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    public double PositionCostOffset;
    public int TasPosition;
    public double TasPositionCost;
    /// <summary>
    /// RspInfo is the last field, after TasPositionCost.
    /// </summary>
    public RspInfoField RspInfo;

    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
}

/// <summary>
/// Three arrays totalling 11+501+81 = 593 bytes precede RspInfo, with no numeric fields in between.
/// </summary>
public struct NoticeField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 501)]
    private byte[] content;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] sequenceLabel;
    public RspInfoField RspInfo;

    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    /// <summary>
    /// Content has the largest slot in this set of records, 501 bytes. Its setter length must stay
    /// in step with that SizeConst.
    /// </summary>
    public string Content { get => StringHelper.GetString(content); set => content = StringHelper.ToBytes(value, 501); }
    public string SequenceLabel { get => StringHelper.GetString(sequenceLabel); set => sequenceLabel = StringHelper.ToBytes(value, 81); }
}
