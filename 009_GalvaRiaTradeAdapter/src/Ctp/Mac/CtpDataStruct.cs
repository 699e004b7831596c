/*
 * Defines value types whose memory layout is meant to match native records, so the interop
 * marshaller can copy them across the native boundary field by field. Each text field is stored as
 * a private fixed-length byte array marshalled inline. A public string property converts that
 * array through StringHelper on every read and write. Numeric and flag values are plain public
 * fields. Layout is Sequential with Pack = 8 and the Ansi charset, so declaration order, SizeConst
 * values and field types together fix every native offset.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>期权交易成本</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
public struct OptionInstrTradeCostField
{
    /// <summary>
    /// ByValArray inlines exactly SizeConst bytes at this point, here 11 bytes at offset 0. Byte
    /// elements need no alignment, so consecutive text fields pack back to back: brokerId fills
    /// 0–10, investorId 11–23, instrumentId 24–54 and exchangeId 55–63.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    /// <summary>
    /// The setter rebuilds the array using the same count as the SizeConst above, so a size change
    /// must be made in both places. The property has an explicit body, so it adds no hidden field.
    /// An auto-property added here would insert a backing field and shift every later offset.
    /// Setting the property on a struct copy, such as one read out of a list, changes only that
    /// copy.
    /// </summary>
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

    /// <summary>
    /// A single byte sitting at offset 64, right after the four text arrays. Declaring it as char
    /// or int would change its native size and every offset after it.
    /// </summary>
    public byte HedgeFlag;
    /// <summary>
    /// Pack = 8 lets a double align to 8 bytes. After HedgeFlag at 64, the marshaller inserts 7
    /// padding bytes, so Royalty starts at 72. The next four doubles follow at 80, 88, 96 and 104
    /// with no gaps.
    /// </summary>
    public double Royalty;
    public double FixedMargin;
    public double MiniMargin;
    public double ExchFixedMargin;
    public double ExchMiniMargin;

    /// <summary>
    /// Starts at 112, where the five doubles end, and takes 17 bytes up to 128.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }

    /// <summary>
    /// Nested by value, so its fields continue this layout. Its starting offset depends on
    /// RspInfoField's own alignment. Moving it would change the offsets of the fields around its
    /// new position.
    /// </summary>
    public RspInfoField RspInfo;
}

/// <summary>期权自对冲</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
public struct OptionSelfCloseField
{
    /// <summary>
    /// Same inline pattern as the trade-cost record. The byte arrays from here through userID fill
    /// offsets 0–83 with no padding.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerID;
    public string BrokerID { get => StringHelper.GetString(brokerID); set => brokerID = StringHelper.ToBytes(value, 11); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorID;
    public string InvestorID { get => StringHelper.GetString(investorID); set => investorID = StringHelper.ToBytes(value, 13); }

    /// <summary>
    /// Reserve1, Reserve2 and Reserve3 take layout space like any other array (31, 31 and 16
    /// bytes). Removing one would move every field after it.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] optionSelfCloseRef;
    public string OptionSelfCloseRef { get => StringHelper.GetString(optionSelfCloseRef); set => optionSelfCloseRef = StringHelper.ToBytes(value, 13); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userID;
    public string UserID { get => StringHelper.GetString(userID); set => userID = StringHelper.ToBytes(value, 16); }

    /// <summary>
    /// Four-byte ints align to 4. userID ends at 84, so Volume lands at 84 and RequestID at 88 with
    /// no padding. businessUnit's 21 bytes then run from 92 to 112.
    /// </summary>
    public int Volume;
    public int RequestID;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] businessUnit;
    public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }

    /// <summary>
    /// Two one-byte flags sit at 113 and 114. optionSelfCloseLocalID follows directly at 115,
    /// because byte arrays need no alignment.
    /// </summary>
    public byte HedgeFlag;
    public byte OptSelfCloseFlag;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] optionSelfCloseLocalID;
    public string OptionSelfCloseLocalID { get => StringHelper.GetString(optionSelfCloseLocalID); set => optionSelfCloseLocalID = StringHelper.ToBytes(value, 13); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeID;
    public string ExchangeID { get => StringHelper.GetString(exchangeID); set => exchangeID = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] participantID;
    public string ParticipantID { get => StringHelper.GetString(participantID); set => participantID = StringHelper.ToBytes(value, 11); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] clientID;
    public string ClientID { get => StringHelper.GetString(clientID); set => clientID = StringHelper.ToBytes(value, 11); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve2;
    public string Reserve2 { get => StringHelper.GetString(reserve2); set => reserve2 = StringHelper.ToBytes(value, 31); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] traderID;
    public string TraderID { get => StringHelper.GetString(traderID); set => traderID = StringHelper.ToBytes(value, 21); }

    /// <summary>
    /// traderID ends at offset 211, so one padding byte is inserted and InstallID starts at 212.
    /// </summary>
    public int InstallID;
    /// <summary>
    /// OrderSubmitStatus takes offset 216. Three padding bytes then push NotifySequence to 220.
    /// Reordering bytes and ints would change these gaps and break agreement with the native
    /// record.
    /// </summary>
    public byte OrderSubmitStatus;
    public int NotifySequence;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }

    public int SettlementID;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] optionSelfCloseSysID;
    public string OptionSelfCloseSysID { get => StringHelper.GetString(optionSelfCloseSysID); set => optionSelfCloseSysID = StringHelper.ToBytes(value, 21); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertDate;
    public string InsertDate { get => StringHelper.GetString(insertDate); set => insertDate = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertTime;
    public string InsertTime { get => StringHelper.GetString(insertTime); set => insertTime = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] cancelTime;
    public string CancelTime { get => StringHelper.GetString(cancelTime); set => cancelTime = StringHelper.ToBytes(value, 9); }

    public byte ExecResult;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] clearingPartID;
    public string ClearingPartID { get => StringHelper.GetString(clearingPartID); set => clearingPartID = StringHelper.ToBytes(value, 11); }

    public int SequenceNo;
    public int FrontID;
    public int SessionID;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] userProductInfo;
    public string UserProductInfo { get => StringHelper.GetString(userProductInfo); set => userProductInfo = StringHelper.ToBytes(value, 11); }

    /// <summary>
    /// Message text gets 81 bytes, the same as instrumentID and exchangeInstID below.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] statusMsg;
    public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] activeUserID;
    public string ActiveUserID { get => StringHelper.GetString(activeUserID); set => activeUserID = StringHelper.ToBytes(value, 16); }

    public int BrokerOptionSelfCloseSeq;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] branchID;
    public string BranchID { get => StringHelper.GetString(branchID); set => branchID = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitID;
    public string InvestUnitID { get => StringHelper.GetString(investUnitID); set => investUnitID = StringHelper.ToBytes(value, 17); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountID;
    public string AccountID { get => StringHelper.GetString(accountID); set => accountID = StringHelper.ToBytes(value, 13); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyID;
    public string CurrencyID { get => StringHelper.GetString(currencyID); set => currencyID = StringHelper.ToBytes(value, 4); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] reserve3;
    public string Reserve3 { get => StringHelper.GetString(reserve3); set => reserve3 = StringHelper.ToBytes(value, 16); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] macAddress;
    public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }

    /// <summary>
    /// In this struct instrumentID is 81 bytes and sits near the end. In OrderField and the
    /// trade-cost record it is 31 bytes at offset 24. Sizes belong to each struct and cannot be
    /// copied from one to another.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] instrumentID;
    public string InstrumentID { get => StringHelper.GetString(instrumentID); set => instrumentID = StringHelper.ToBytes(value, 81); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] exchangeInstID;
    public string ExchangeInstID { get => StringHelper.GetString(exchangeInstID); set => exchangeInstID = StringHelper.ToBytes(value, 81); }

    /// <summary>
    /// IPAddress is 33 bytes here, but IpAddress in OrderField is 16. Each setter's count follows
    /// its own field's SizeConst.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
    private byte[] iPAddress;
    public string IPAddress { get => StringHelper.GetString(iPAddress); set => iPAddress = StringHelper.ToBytes(value, 33); }
}

/// <summary>报单</summary>
[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
public struct OrderField
{
    /// <summary>
    /// An order record following the same layout rules. Its first five text arrays fill offsets
    /// 0–83.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] orderRef;
    public string OrderRef { get => StringHelper.GetString(orderRef); set => orderRef = StringHelper.ToBytes(value, 13); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userId;
    public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }

    /// <summary>
    /// Two single-byte codes occupy 84 and 85. combOffsetFlag and combHedgeFlag then take 5 bytes
    /// each, ending exactly at 96.
    /// </summary>
    public byte OrderPriceType;
    public byte Direction;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    private byte[] combOffsetFlag;
    public string CombOffsetFlag { get => StringHelper.GetString(combOffsetFlag); set => combOffsetFlag = StringHelper.ToBytes(value, 5); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    private byte[] combHedgeFlag;
    public string CombHedgeFlag { get => StringHelper.GetString(combHedgeFlag); set => combHedgeFlag = StringHelper.ToBytes(value, 5); }

    /// <summary>
    /// The arrays end at 96, which is already a multiple of 8, so LimitPrice starts there with no
    /// padding. VolumeTotalOriginal follows at 104 and TimeCondition at 108.
    /// </summary>
    public double LimitPrice;
    public int VolumeTotalOriginal;
    public byte TimeCondition;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] gtdDate;
    public string GtdDate { get => StringHelper.GetString(gtdDate); set => gtdDate = StringHelper.ToBytes(value, 9); }

    /// <summary>
    /// gtdDate runs from 109 to 117, so VolumeCondition lands at 118. MinVolume is then padded
    /// forward to 120.
    /// </summary>
    public byte VolumeCondition;
    public int MinVolume;
    public byte ContingentCondition;
    /// <summary>
    /// ContingentCondition sits at 124. It is followed by 3 padding bytes so that StopPrice starts
    /// on the 8-aligned offset 128.
    /// </summary>
    public double StopPrice;
    public byte ForceCloseReason;
    /// <summary>
    /// IsAutoSuspend is an int rather than a bool, so it occupies four aligned bytes.
    /// </summary>
    public int IsAutoSuspend;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] businessUnit;
    public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }

    public int RequestId;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] orderLocalId;
    public string OrderLocalId { get => StringHelper.GetString(orderLocalId); set => orderLocalId = StringHelper.ToBytes(value, 13); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] participantId;
    public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] clientId;
    public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] exchangeInstId;
    public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 31); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] traderId;
    public string TraderId { get => StringHelper.GetString(traderId); set => traderId = StringHelper.ToBytes(value, 21); }

    public int InstallId;
    /// <summary>
    /// The same byte-then-int pattern as in the self-close record. The marshaller adds whatever
    /// padding NotifySequence needs to start on a 4-byte boundary.
    /// </summary>
    public byte OrderSubmitStatus;
    public int NotifySequence;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }

    public int SettlementId;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] orderSysId;
    public string OrderSysId { get => StringHelper.GetString(orderSysId); set => orderSysId = StringHelper.ToBytes(value, 21); }

    public byte OrderSource;
    public byte OrderStatus;
    public byte OrderType;
    public int VolumeTraded;
    public int VolumeTotal;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertDate;
    public string InsertDate { get => StringHelper.GetString(insertDate); set => insertDate = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertTime;
    public string InsertTime { get => StringHelper.GetString(insertTime); set => insertTime = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] activeTime;
    public string ActiveTime { get => StringHelper.GetString(activeTime); set => activeTime = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] suspendTime;
    public string SuspendTime { get => StringHelper.GetString(suspendTime); set => suspendTime = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] updateTime;
    public string UpdateTime { get => StringHelper.GetString(updateTime); set => updateTime = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] cancelTime;
    public string CancelTime { get => StringHelper.GetString(cancelTime); set => cancelTime = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] activeTraderID;
    public string ActiveTraderID { get => StringHelper.GetString(activeTraderID); set => activeTraderID = StringHelper.ToBytes(value, 21); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] clearingPartID;
    public string ClearingPartID { get => StringHelper.GetString(clearingPartID); set => clearingPartID = StringHelper.ToBytes(value, 11); }

    public int SequenceNo;
    public int FrontId;
    public int SessionId;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] userProductInfo;
    public string UserProductInfo { get => StringHelper.GetString(userProductInfo); set => userProductInfo = StringHelper.ToBytes(value, 11); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] statusMsg;
    public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }

    /// <summary>
    /// UserForceClose is marshalled as a four-byte int. IsSwapOrder and IsLast are one-byte bools,
    /// so the two kinds cannot be swapped without changing the layout.
    /// </summary>
    public int UserForceClose;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] activeUserID;
    public string ActiveUserID { get => StringHelper.GetString(activeUserID); set => activeUserID = StringHelper.ToBytes(value, 16); }

    public int BrokerOrderSeq;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] relativeOrderSysId;
    public string RelativeOrderSysId { get => StringHelper.GetString(relativeOrderSysId); set => relativeOrderSysId = StringHelper.ToBytes(value, 21); }

    public int ZceTotalTradedVolume;
    public int ErrorCode;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] errorMsg;
    public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }

    /// <summary>
    /// UnmanagedType.I1 marshals the bool as one byte. Without it, the marshaller would use the
    /// 4-byte Win32 BOOL, and every later field would shift by three bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool IsSwapOrder;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] branchId;
    public string BranchId { get => StringHelper.GetString(branchId); set => branchId = StringHelper.ToBytes(value, 9); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountId;
    public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyId;
    public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] ipAddress;
    public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] macAddress;
    public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] orderMemo;
    public string OrderMemo { get => StringHelper.GetString(orderMemo); set => orderMemo = StringHelper.ToBytes(value, 13); }

    public int SessionReqSeq;

    /// <summary>
    /// Uses the same one-byte bool marshalling as IsSwapOrder. It follows the int SessionReqSeq
    /// directly, with no padding.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool IsLast;

    /// <summary>
    /// The same nested record as in the trade-cost struct, placed after IsLast. Any padding before
    /// it depends on RspInfoField's alignment.
    /// </summary>
    public RspInfoField RspInfo;
}
