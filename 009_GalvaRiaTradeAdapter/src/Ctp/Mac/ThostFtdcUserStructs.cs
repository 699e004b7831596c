/*
 * Fixed-layout value types that mirror native records so that order-error, order-action-error and
 * exec-order data can be marshalled to and from unmanaged memory field by field. Each text field
 * is a private byte array whose MarshalAs SizeConst fixes its inline width, paired with a public
 * string property that converts through StringHelper using that same width. Numeric and flag
 * fields are plain public fields whose marshalled size comes from their C# type. Because C#
 * structs default to sequential layout, declaration order alone decides every byte offset, so
 * fields must not be reordered, inserted or resized without matching the native side.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// Native record for a failed order action. Its identifying fields come first, the action
    /// details follow, and ErrorCode, ErrorMsg and RspInfo close the record, so the error data sits
    /// after every other field.
    /// </summary>
    public struct ErrOrderActionField
    {
        /// <summary>
        /// ByValArray with SizeConst 11 embeds exactly 11 bytes inline in the marshalled struct
        /// rather than a pointer. When marshalling to native, an array shorter than SizeConst is
        /// rejected, so set it only through the property below.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] brokerId;
        /// <summary>
        /// The getter and the setter both pass the same width as SizeConst, and every property in
        /// this file keeps that pairing. Changing one number without the other makes the array
        /// ToBytes builds disagree with the inline slot. Because the struct is a value type,
        /// setting this on a copy, such as a value read from a collection, leaves the original
        /// unchanged.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] investorId;
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// Starts at offset 24: brokerId fills bytes 0 to 10 and investorId bytes 11 to 23. Offset
        /// 24 is already a multiple of 4, so no padding precedes it.
        /// </summary>
        public int OrderActionRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] orderRef;
        public string OrderRef { get => StringHelper.GetString(orderRef); set => orderRef = StringHelper.ToBytes(value, 13); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] exchangeId;
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// With default packing, int fields align to 4 bytes. orderRef (28 to 40) and exchangeId
        /// (41 to 49) end at byte 49, so two padding bytes are inserted and RequestId starts at 52.
        /// Resizing either array shifts this padding.
        /// </summary>
        public int RequestId;
        public int FrontId;
        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] orderSysId;
        public string OrderSysId { get => StringHelper.GetString(orderSysId); set => orderSysId = StringHelper.ToBytes(value, 21); }

        /// <summary>
        /// Single-byte flag. It takes exactly one byte, so a value read from native arrives
        /// unchanged as a raw byte, not as a char or an enum.
        /// </summary>
        public byte ActionFlag;
        /// <summary>
        /// A double aligns to 8 bytes. orderSysId occupies 64 to 84 and ActionFlag byte 85, so
        /// bytes 86 and 87 are padding and LimitPrice lands at 88.
        /// </summary>
        public double LimitPrice;
        public int VolumeChange;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] actionDate;
        public string ActionDate { get => StringHelper.GetString(actionDate); set => actionDate = StringHelper.ToBytes(value, 9); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] actionTime;
        public string ActionTime { get => StringHelper.GetString(actionTime); set => actionTime = StringHelper.ToBytes(value, 9); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] traderId;
        public string TraderId { get => StringHelper.GetString(traderId); set => traderId = StringHelper.ToBytes(value, 21); }

        public int InstallId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] orderLocalId;
        public string OrderLocalId { get => StringHelper.GetString(orderLocalId); set => orderLocalId = StringHelper.ToBytes(value, 13); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] actionLocalId;
        public string ActionLocalId { get => StringHelper.GetString(actionLocalId); set => actionLocalId = StringHelper.ToBytes(value, 13); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] participantId;
        public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] clientId;
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] businessUnit;
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }

        public byte OrderActionStatus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] userId;
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// Each of the 81-byte message slots here and in the other records is sized by its own
        /// SizeConst. Longer strings go through the same ToBytes call with that width.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] private byte[] statusMsg;
        public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] branchId;
        public string BranchId { get => StringHelper.GetString(branchId); set => branchId = StringHelper.ToBytes(value, 9); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] private byte[] investUnitId;
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] macAddress;
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)] private byte[] instrumentId;
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] ipAddress;
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] orderMemo;
        public string OrderMemo { get => StringHelper.GetString(orderMemo); set => orderMemo = StringHelper.ToBytes(value, 13); }

        public int SessionReqSeq;
        /// <summary>
        /// ErrorCode and ErrorMsg are part of this record's own layout, separate from any code and
        /// message carried inside RspInfo.
        /// </summary>
        public int ErrorCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] private byte[] errorMsg;
        public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }
        /// <summary>
        /// Laid out as the final member, directly after the 81-byte errorMsg slot. Any change to
        /// RspInfoField's own layout therefore changes this struct's total size.
        /// </summary>
        public RspInfoField RspInfo;
    }

    /// <summary>
    /// Native record for a rejected order insert. It carries the full order parameters, including
    /// prices, volumes, conditions and the account and currency fields, and ends with the same
    /// ErrorCode, ErrorMsg and RspInfo tail as ErrOrderActionField.
    /// </summary>
    public struct ErrOrderField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] brokerId;
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] investorId;
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)] private byte[] instrumentId;
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] orderRef;
        public string OrderRef { get => StringHelper.GetString(orderRef); set => orderRef = StringHelper.ToBytes(value, 13); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] userId;
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] exchangeId;
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// OrderPriceType and Direction are one byte each at offsets 93 and 94. They follow
        /// exchangeId, which ends at 92, and need no alignment.
        /// </summary>
        public byte OrderPriceType;
        public byte Direction;

        /// <summary>
        /// The two 5-byte combination slots fill offsets 95 to 99 and 100 to 104. They pass through
        /// StringHelper like the identifier fields rather than as single flag bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] private byte[] combOffsetFlag;
        public string CombOffsetFlag { get => StringHelper.GetString(combOffsetFlag); set => combOffsetFlag = StringHelper.ToBytes(value, 5); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] private byte[] combHedgeFlag;
        public string CombHedgeFlag { get => StringHelper.GetString(combHedgeFlag); set => combHedgeFlag = StringHelper.ToBytes(value, 5); }

        /// <summary>
        /// After combHedgeFlag ends at byte 104, bytes 105 to 111 are padding so that this double
        /// starts at the 8-aligned offset 112. VolumeTotalOriginal then follows at 120 and
        /// TimeCondition at 124.
        /// </summary>
        public double LimitPrice;
        public int VolumeTotalOriginal;
        public byte TimeCondition;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] gtdDate;
        public string GtdDate { get => StringHelper.GetString(gtdDate); set => gtdDate = StringHelper.ToBytes(value, 9); }

        public byte VolumeCondition;
        public int MinVolume;
        public byte ContingentCondition;
        public double StopPrice;
        public byte ForceCloseReason;
        /// <summary>
        /// IsAutoSuspend and UserForceClose are 4-byte ints, while IsSwapOrder below is a 1-byte
        /// bool. The three fields must keep these distinct marshalled widths.
        /// </summary>
        public int IsAutoSuspend;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] businessUnit;
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }

        public int RequestId;
        public int UserForceClose;

        /// <summary>
        /// Without I1, a bool marshals by default as a 4-byte value. I1 makes it occupy a single
        /// byte, so removing the attribute would shift every later field by three bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool IsSwapOrder;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] private byte[] investUnitId;
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] accountId;
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// The narrowest text slot in the file, 4 bytes. Its width is set by the same SizeConst and
        /// ToBytes pairing as the wider fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] private byte[] currencyId;
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] clientId;
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] macAddress;
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] ipAddress;
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] orderMemo;
        public string OrderMemo { get => StringHelper.GetString(orderMemo); set => orderMemo = StringHelper.ToBytes(value, 13); }

        public int SessionReqSeq;
        /// <summary>
        /// The error tail mirrors ErrOrderActionField's. Code reading either record can take
        /// ErrorCode, ErrorMsg and RspInfo from the same-named members.
        /// </summary>
        public int ErrorCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] private byte[] errorMsg;
        public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }
        /// <summary>
        /// Final member of the order-error record, marshalled after errorMsg just as in
        /// ErrOrderActionField.
        /// </summary>
        public RspInfoField RspInfo;
    }

    /// <summary>
    /// Native exec-order record, laid out the same way as the others but with names ending in "ID"
    /// rather than "Id". Code that maps between this struct and the other two must use each
    /// struct's own spelling. It has no ErrorCode, ErrorMsg or RspInfo tail.
    /// </summary>
    public struct ExecOrderField
    {
        /// <summary>
        /// The same 11-byte inline slot and matching ToBytes width pattern as brokerId in the other
        /// records.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] brokerID;
        public string BrokerID { get => StringHelper.GetString(brokerID); set => brokerID = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] investorID;
        public string InvestorID { get => StringHelper.GetString(investorID); set => investorID = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// Reserve1, Reserve2 and Reserve3 are ordinary fixed-width text slots that occupy layout
        /// space like any other field. Removing one would shift every later offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)] private byte[] reserve1;
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] execOrderRef;
        public string ExecOrderRef { get => StringHelper.GetString(execOrderRef); set => execOrderRef = StringHelper.ToBytes(value, 13); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] userID;
        public string UserID { get => StringHelper.GetString(userID); set => userID = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// Starts at offset 84: the preceding arrays span 11, 13, 31, 13 and 16 bytes, ending at
        /// byte 83. Because 84 is 4-aligned, Volume needs no padding.
        /// </summary>
        public int Volume;
        public int RequestID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] businessUnit;
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }

        /// <summary>
        /// Six consecutive one-byte flags, packed next to each other with no alignment gaps between
        /// them.
        /// </summary>
        public byte OffsetFlag;
        public byte HedgeFlag;
        public byte ActionType;
        public byte PosiDirection;
        public byte ReservePositionFlag;
        public byte CloseFlag;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] execOrderLocalID;
        public string ExecOrderLocalID { get => StringHelper.GetString(execOrderLocalID); set => execOrderLocalID = StringHelper.ToBytes(value, 13); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] exchangeID;
        public string ExchangeID { get => StringHelper.GetString(exchangeID); set => exchangeID = StringHelper.ToBytes(value, 9); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] participantID;
        public string ParticipantID { get => StringHelper.GetString(participantID); set => participantID = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] clientID;
        public string ClientID { get => StringHelper.GetString(clientID); set => clientID = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)] private byte[] reserve2;
        public string Reserve2 { get => StringHelper.GetString(reserve2); set => reserve2 = StringHelper.ToBytes(value, 31); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] traderID;
        public string TraderID { get => StringHelper.GetString(traderID); set => traderID = StringHelper.ToBytes(value, 21); }

        /// <summary>
        /// InstallID, OrderSubmitStatus and NotifySequence mix int, byte and int. Under default
        /// packing, NotifySequence gets padding after the single status byte to reach a 4-byte
        /// boundary.
        /// </summary>
        public int InstallID;
        public byte OrderSubmitStatus;
        public int NotifySequence;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] tradingDay;
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// SettlementID, SequenceNo, FrontID, SessionID and BrokerExecOrderSeq are interleaved with
        /// text slots of odd widths. Each int gets whatever alignment padding its position
        /// requires.
        /// </summary>
        public int SettlementID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] execOrderSysID;
        public string ExecOrderSysID { get => StringHelper.GetString(execOrderSysID); set => execOrderSysID = StringHelper.ToBytes(value, 21); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] insertDate;
        public string InsertDate { get => StringHelper.GetString(insertDate); set => insertDate = StringHelper.ToBytes(value, 9); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] insertTime;
        public string InsertTime { get => StringHelper.GetString(insertTime); set => insertTime = StringHelper.ToBytes(value, 9); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] cancelTime;
        public string CancelTime { get => StringHelper.GetString(cancelTime); set => cancelTime = StringHelper.ToBytes(value, 9); }

        public byte ExecResult;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] clearingPartID;
        public string ClearingPartID { get => StringHelper.GetString(clearingPartID); set => clearingPartID = StringHelper.ToBytes(value, 11); }

        public int SequenceNo;
        public int FrontID;
        public int SessionID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] userProductInfo;
        public string UserProductInfo { get => StringHelper.GetString(userProductInfo); set => userProductInfo = StringHelper.ToBytes(value, 11); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] private byte[] statusMsg;
        public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] activeUserID;
        public string ActiveUserID { get => StringHelper.GetString(activeUserID); set => activeUserID = StringHelper.ToBytes(value, 16); }

        public int BrokerExecOrderSeq;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] branchID;
        public string BranchID { get => StringHelper.GetString(branchID); set => branchID = StringHelper.ToBytes(value, 9); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] private byte[] investUnitID;
        public string InvestUnitID { get => StringHelper.GetString(investUnitID); set => investUnitID = StringHelper.ToBytes(value, 17); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] accountID;
        public string AccountID { get => StringHelper.GetString(accountID); set => accountID = StringHelper.ToBytes(value, 13); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] private byte[] currencyID;
        public string CurrencyID { get => StringHelper.GetString(currencyID); set => currencyID = StringHelper.ToBytes(value, 4); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] reserve3;
        public string Reserve3 { get => StringHelper.GetString(reserve3); set => reserve3 = StringHelper.ToBytes(value, 16); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] macAddress;
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }

        /// <summary>
        /// InstrumentID and ExchangeInstID each take 81 bytes, wider than the 31-byte instrumentId
        /// in the two error records. Copying an instrument value from this struct into those
        /// records can exceed their narrower slot.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] private byte[] instrumentID;
        public string InstrumentID { get => StringHelper.GetString(instrumentID); set => instrumentID = StringHelper.ToBytes(value, 81); }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] private byte[] exchangeInstID;
        public string ExchangeInstID { get => StringHelper.GetString(exchangeInstID); set => exchangeInstID = StringHelper.ToBytes(value, 81); }

        /// <summary>
        /// The last field, a 33-byte slot, wider than the 16-byte IpAddress in the error records.
        /// It ends the struct, so the total size covers everything up to here plus any trailing
        /// padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] private byte[] iPAddress;
        public string IPAddress { get => StringHelper.GetString(iPAddress); set => iPAddress = StringHelper.ToBytes(value, 33); }
    }
}
