/*
 * Defines four fixed-layout reply records (order entry, reversal, market-data subscription and
 * bank transfer) that mirror native structures byte for byte, so a block of native memory can be
 * marshaled straight into them. Each struct is declared with sequential layout and Pack = 1, so
 * fields sit back to back in declaration order with no padding. Each text value is stored as a
 * private fixed-length byte array marshaled inline, and a public string property converts it
 * through StringHelper on every read and write. Three of the structs end with an embedded
 * RspInfoField; the reversal record carries its error code and message as plain fields instead.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 报单录入应答
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RspOrderInsertField
    {
        #region 经纪公司代码
        /// <summary>
        /// Text fields follow one pattern: a private byte array marshaled inline as exactly
        /// SizeConst bytes, here the first 11 bytes of the record (offsets 0 to 10), with a public
        /// string property as the only way callers touch it. The marshaler rejects an embedded
        /// array whose length differs from SizeConst, so the array must be created through the
        /// setter.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId
        {
            // Decodes the raw bytes through StringHelper on each read, so every access builds a
            // new string rather than returning a cached one.
            get { return StringHelper.GetString(brokerId); }
            // The length passed to ToBytes is the same 11 as the SizeConst above; if either number
            // changes alone, the array size and the declared size stop matching. Because this is a
            // struct, setting the property on a copy, such as a value read from a collection or
            // returned by a method, leaves the original record unchanged.
            set { brokerId = StringHelper.ToBytes(value, 11); }
        }
        #endregion

        #region 投资者代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        /// <summary>
        /// This property and the ones after it follow the same get and set pattern as BrokerId;
        /// only the byte length differs.
        /// </summary>
        public string InvestorId
        {
            get { return StringHelper.GetString(investorId); }
            set { investorId = StringHelper.ToBytes(value, 13); }
        }
        #endregion

        #region 合约代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] instrumentId;
        public string InstrumentId
        {
            get { return StringHelper.GetString(instrumentId); }
            set { instrumentId = StringHelper.ToBytes(value, 31); }
        }
        #endregion

        #region 报单引用
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] orderRef;
        /// <summary>
        /// 报单引用
        /// </summary>
        public string OrderRef
        {
            get { return StringHelper.GetString(orderRef); }
            set { orderRef = StringHelper.ToBytes(value, 13); }
        }
        #endregion

        #region 用户代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;
        public string UserId
        {
            get { return StringHelper.GetString(userId); }
            set { userId = StringHelper.ToBytes(value, 16); }
        }
        #endregion

        #region 报单价格条件
        /// <summary>
        /// Single-byte code fields occupy exactly one byte in the layout; with Pack = 1 this sits
        /// at offset 84, directly after the 16-byte user field that spans offsets 68 to 83.
        /// </summary>
        public byte OrderPriceType;
        #endregion

        #region 买卖方向
        public byte Direction;
        #endregion

        #region 组合开平标志
        /// <summary>
        /// This 5-byte array starts at offset 86, right after the two single-byte fields at 84 and
        /// 85.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private byte[] combOffsetFlag;
        public string CombOffsetFlag
        {
            get { return StringHelper.GetString(combOffsetFlag); }
            set { combOffsetFlag = StringHelper.ToBytes(value, 5); }
        }
        #endregion

        #region 组合投机套保标志
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private byte[] combHedgeFlag;
        public string CombHedgeFlag
        {
            get { return StringHelper.GetString(combHedgeFlag); }
            set { combHedgeFlag = StringHelper.ToBytes(value, 5); }
        }
        #endregion

        #region 价格
        /// <summary>
        /// The double lands at offset 96 (11+13+31+13+16 bytes of text, two single bytes, then two
        /// 5-byte arrays). That makes it 8-byte aligned here by coincidence, not because the layout
        /// pads for it.
        /// </summary>
        public double LimitPrice;
        #endregion

        #region 数量
        public int VolumeTotalOriginal;
        #endregion

        #region 有效期类型
        public byte TimeCondition;
        #endregion

        #region GTD日期
        /// <summary>
        /// The 9-byte array occupies offsets 109 to 117, following the 4-byte volume at 104 and the
        /// one-byte condition at 108.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] gtdDate;
        public string GtdDate
        {
            get { return StringHelper.GetString(gtdDate); }
            set { gtdDate = StringHelper.ToBytes(value, 9); }
        }
        #endregion

        #region 成交量类型
        public byte VolumeCondition;
        #endregion

        #region 最小成交量
        /// <summary>
        /// Tracing the offsets gives VolumeCondition at 118 and this int at 119. Pack = 1 leaves it
        /// unaligned; default packing would move it to 120 and shift every later field by one byte.
        /// </summary>
        public int MinVolume;
        #endregion

        #region 触发条件
        public byte ContingentCondition;
        #endregion

        #region 止损价
        public double StopPrice;
        #endregion

        #region 强平原因
        public byte ForceCloseReason;
        #endregion

        #region 自动挂起标志
        /// <summary>
        /// Declared as a 4-byte int rather than a byte or bool, so it takes four bytes in the
        /// native layout and is read and written as a number.
        /// </summary>
        public int IsAutoSuspend;
        #endregion

        #region 业务单元
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] businessUnit;
        /// <summary>
        /// 业务单元
        /// </summary>
        public string BusinessUnit
        {
            get { return StringHelper.GetString(businessUnit); }
            set { businessUnit = StringHelper.ToBytes(value, 21); }
        }
        #endregion

        #region 请求编号
        /// <summary>
        /// A 4-byte int placed immediately after the 21-byte business-unit array, with no padding
        /// inserted before it.
        /// </summary>
        public int RequestId;
        #endregion

        #region 用户强平标志
        public int UserForceClose;
        #endregion

        #region 互换单标志
        /// <summary>
        /// Without the I1 marshaling the default bool marshals as a 4-byte value; I1 keeps it to
        /// one byte so the fields after it stay at the expected offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool IsSwapOrder;
        #endregion

        #region 交易所代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        public string ExchangeId
        {
            get { return StringHelper.GetString(exchangeId); }
            set { exchangeId = StringHelper.ToBytes(value, 9); }
        }
        #endregion

        #region 投资单元代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;
        public string InvestUnitId
        {
            get { return StringHelper.GetString(investUnitId); }
            set { investUnitId = StringHelper.ToBytes(value, 17); }
        }
        #endregion

        #region 资金账号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;
        /// <summary>
        /// 资金账号
        /// </summary>
        public string AccountId
        {
            get { return StringHelper.GetString(accountId); }
            set { accountId = StringHelper.ToBytes(value, 13); }
        }
        #endregion

        #region 币种代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;
        public string CurrencyId
        {
            get { return StringHelper.GetString(currencyId); }
            set { currencyId = StringHelper.ToBytes(value, 4); }
        }
        #endregion

        #region 客户代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;
        public string ClientId
        {
            get { return StringHelper.GetString(clientId); }
            set { clientId = StringHelper.ToBytes(value, 11); }
        }
        #endregion

        #region Mac地址
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;
        public string MacAddress
        {
            get { return StringHelper.GetString(macAddress); }
            set { macAddress = StringHelper.ToBytes(value, 21); }
        }
        #endregion

        #region 客户端IP地址
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] ipAddress;
        public string IpAddress
        {
            get { return StringHelper.GetString(ipAddress); }
            set { ipAddress = StringHelper.ToBytes(value, 16); }
        }
        #endregion

        #region 报单备注
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] orderMemo;
        /// <summary>
        /// 报单备注
        /// </summary>
        public string OrderMemo
        {
            get { return StringHelper.GetString(orderMemo); }
            set { orderMemo = StringHelper.ToBytes(value, 13); }
        }
        #endregion

        #region 会话序列号
        /// <summary>
        /// A plain 4-byte int directly before the embedded response block.
        /// </summary>
        public int SessionReqSeq;
        #endregion

        #region 响应信息
        /// <summary>
        /// The nested struct is laid out inline at the end of the record, so the total marshaled
        /// size includes RspInfoField's own fields, and it must stay the last member to keep the
        /// same offsets.
        /// </summary>
        public RspInfoField RspInfo;
        #endregion
    }

    /// <summary>
    /// 冲正应答
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RspRepealField
    {
        /// <summary>
        /// This record has no regions or per-field docs, but the layout rules are the same. Worked
        /// offsets: the two ints fill 0 to 7, the two flags take 8 and 9, and PlateRepealSerial
        /// fills 10 to 13.
        /// </summary>
        public int RepealTimeInterval;
        public int RepealedTimes;
        public byte BankRepealFlag;
        public byte BrokerRepealFlag;
        public int PlateRepealSerial;
        /// <summary>
        /// The 13-byte array spans offsets 14 to 26, so FutureRepealSerial below begins at the
        /// unaligned offset 27.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] bankRepealSerial;
        public string BankRepealSerial
        {
            get { return StringHelper.GetString(bankRepealSerial); }
            set { bankRepealSerial = StringHelper.ToBytes(value, 13); }
        }
        /// <summary>
        /// A 4-byte int at offset 27 to 30 under the packing above.
        /// </summary>
        public int FutureRepealSerial;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        private byte[] tradeCode;
        public string TradeCode
        {
            get { return StringHelper.GetString(tradeCode); }
            set { tradeCode = StringHelper.ToBytes(value, 7); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] bankID;
        public string BankID
        {
            get { return StringHelper.GetString(bankID); }
            set { bankID = StringHelper.ToBytes(value, 4); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private byte[] bankBranchID;
        public string BankBranchID
        {
            get { return StringHelper.GetString(bankBranchID); }
            set { bankBranchID = StringHelper.ToBytes(value, 5); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerID;
        public string BrokerID
        {
            get { return StringHelper.GetString(brokerID); }
            set { brokerID = StringHelper.ToBytes(value, 11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] brokerBranchID;
        public string BrokerBranchID
        {
            get { return StringHelper.GetString(brokerBranchID); }
            set { brokerBranchID = StringHelper.ToBytes(value, 31); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradeDate;
        public string TradeDate
        {
            get { return StringHelper.GetString(tradeDate); }
            set { tradeDate = StringHelper.ToBytes(value, 9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradeTime;
        public string TradeTime
        {
            get { return StringHelper.GetString(tradeTime); }
            set { tradeTime = StringHelper.ToBytes(value, 9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] bankSerial;
        public string BankSerial
        {
            get { return StringHelper.GetString(bankSerial); }
            set { bankSerial = StringHelper.ToBytes(value, 13); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;
        public string TradingDay
        {
            get { return StringHelper.GetString(tradingDay); }
            set { tradingDay = StringHelper.ToBytes(value, 9); }
        }
        /// <summary>
        /// PlateSerial, LastFragment and SessionID appear here in the same order as in
        /// RspTransferField's corresponding block; the one-byte flag between the two ints shifts
        /// SessionID by one byte.
        /// </summary>
        public int PlateSerial;
        public byte LastFragment;
        public int SessionID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        private byte[] customerName;
        public string CustomerName
        {
            get { return StringHelper.GetString(customerName); } 
            set { customerName = StringHelper.ToBytes(value, 51); } 
        }

        /// <summary>
        /// Single-byte type code sitting between the 51-byte name array and the 51-byte card-number
        /// array.
        /// </summary>
        public byte IdCardType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        private byte[] identifiedCardNo;
        public string IdentifiedCardNo
        {
            get { return StringHelper.GetString(identifiedCardNo); }
            set { identifiedCardNo = StringHelper.ToBytes(value, 51); }
        }
        public byte CustType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] bankAccount;
        public string BankAccount
        {
            get { return StringHelper.GetString(bankAccount); }
            set { bankAccount = StringHelper.ToBytes(value, 41); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] bankPassWord;
        public string BankPassWord
        {
            get { return StringHelper.GetString(bankPassWord); }
            set { bankPassWord = StringHelper.ToBytes(value, 41); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountID;
        public string AccountID
        {
            get { return StringHelper.GetString(accountID); }
            set { accountID = StringHelper.ToBytes(value, 13); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] password;
        public string Password
        {
            get { return StringHelper.GetString(password); }
            set { password = StringHelper.ToBytes(value, 41); }
        }
        public int InstallID;
        public int FutureSerial;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userID;
        public string UserID
        {
            get { return StringHelper.GetString(userID); }
            set { userID = StringHelper.ToBytes(value, 16); }
        }
        /// <summary>
        /// Here a single byte follows the user array, whereas RspTransferField has a 17-byte array
        /// at the same point; the two records diverge from this field on, so their later offsets
        /// differ.
        /// </summary>
        public byte VerifyCertNoFlag;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyID;
        public string CurrencyID
        {
            get { return StringHelper.GetString(currencyID); }
            set { currencyID = StringHelper.ToBytes(value, 4); }
        }
        /// <summary>
        /// Doubles after this point are packed without alignment padding, each taking 8 bytes
        /// wherever the preceding field ends.
        /// </summary>
        public double TradeAmount;
        public double FutureFetchAmount;
        /// <summary>
        /// In this record FeePayFlag is followed directly by the two fee doubles; RspTransferField
        /// places its fee doubles much later. Each struct's order must match its own native
        /// counterpart, not the other struct.
        /// </summary>
        public byte FeePayFlag;
        public double CustFee;
        public double BrokerFee;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
        private byte[] message;
        public string Message
        {
            get { return StringHelper.GetString(message); }
            set { message = StringHelper.ToBytes(value, 129); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        private byte[] digest;
        public string Digest
        {
            get { return StringHelper.GetString(digest); }
            set { digest = StringHelper.ToBytes(value, 36); }
        }
        public byte BankAccType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        private byte[] deviceID;
        public string DeviceID
        {
            get { return StringHelper.GetString(deviceID); }
            set { deviceID = StringHelper.ToBytes(value, 3); }
        }
        public byte BankSecuAccType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        private byte[] brokerIDByBank;
        public string BrokerIDByBank
        {
            get { return StringHelper.GetString(brokerIDByBank); }
            set { brokerIDByBank = StringHelper.ToBytes(value, 33); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] bankSecuAcc;
        public string BankSecuAcc
        {
            get { return StringHelper.GetString(bankSecuAcc); }
            set { bankSecuAcc = StringHelper.ToBytes(value, 41); }
        }
        public byte BankPwdFlag;
        public byte SecuPwdFlag;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] operNo;
        public string OperNo
        {
            get { return StringHelper.GetString(operNo); }
            set { operNo = StringHelper.ToBytes(value, 17); }
        }
        /// <summary>
        /// Request number, transfer id, status byte and error code are inline plain fields here;
        /// unlike the order, subscription and transfer records, there is no embedded RspInfoField.
        /// </summary>
        public int RequestID;
        public int TID;
        public byte TransferStatus;
        public int ErrorID;
        /// <summary>
        /// The 81-byte error message follows the 4-byte ErrorID directly; together they are this
        /// record's only error fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] errorMsg;
        public string ErrorMsg
        {
            get { return StringHelper.GetString(errorMsg); }
            set { errorMsg = StringHelper.ToBytes(value, 81); }
        }
        /// <summary>
        /// Last member of the record, so the struct's marshaled size ends with these 161 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
        private byte[] longCustomerName;
        public string LongCustomerName
        {
            get { return StringHelper.GetString(longCustomerName); }
            set { longCustomerName = StringHelper.ToBytes(value, 161); }
        }
    }

    /// <summary>
    /// 订阅行情应答
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RspSubMarketDataField
    {
        #region 合约代码
        /// <summary>
        /// The record is the 31-byte instrument array at offsets 0 to 30 followed by the response
        /// block.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] instrumentId;
        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId
        {
            get { return StringHelper.GetString(instrumentId); }
            set { instrumentId = StringHelper.ToBytes(value, 31); }
        }
        #endregion

        #region 响应信息
        /// <summary>
        /// With Pack = 1 the embedded RspInfoField starts at offset 31, immediately after the
        /// instrument bytes.
        /// </summary>
        public RspInfoField RspInfo;
        #endregion
    }

    /// <summary>
    /// Sequential, 1-byte-packed layout as with the other records; the field order below is what
    /// maps each native byte to its member, so inserting, removing or reordering a member shifts
    /// everything after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RspTransferField
    {
        #region 交易代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        private byte[] tradeCode;
        /// <summary>
        /// 交易代码
        /// </summary>
        public string TradeCode
        {
            get { return StringHelper.GetString(tradeCode); }
            set { tradeCode = StringHelper.ToBytes(value, 7); }
        }
        #endregion

        #region 银行代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] bankId;
        /// <summary>
        /// 银行代码
        /// </summary>
        public string BankId
        {
            get { return StringHelper.GetString(bankId); }
            set { bankId = StringHelper.ToBytes(value, 4); }
        }
        #endregion

        #region 银行分支机构代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private byte[] bankBranchId;
        /// <summary>
        /// 银行分支机构代码
        /// </summary>
        public string BankBranchId
        {
            get { return StringHelper.GetString(bankBranchId); }
            set { bankBranchId = StringHelper.ToBytes(value, 5); }
        }
        #endregion

        #region 期商代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        /// <summary>
        /// 期商代码
        /// </summary>
        public string BrokerId
        {
            get { return StringHelper.GetString(brokerId); }
            set { brokerId = StringHelper.ToBytes(value, 11); }
        }
        #endregion

        #region 期商分支机构代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] brokerBranchId;
        /// <summary>
        /// 期商分支机构代码
        /// </summary>
        public string BrokerBranchId
        {
            get { return StringHelper.GetString(brokerBranchId); }
            set { brokerBranchId = StringHelper.ToBytes(value, 31); }
        }
        #endregion

        #region 交易日期
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradeDate;
        /// <summary>
        /// 交易日期
        /// </summary>
        public string TradeDate
        {
            get { return StringHelper.GetString(tradeDate); }
            set { tradeDate = StringHelper.ToBytes(value, 9); }
        }
        #endregion

        #region 交易时间
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradeTime;
        /// <summary>
        /// 交易时间
        /// </summary>
        public string TradeTime
        {
            get { return StringHelper.GetString(tradeTime); }
            set { tradeTime = StringHelper.ToBytes(value, 9); }
        }
        #endregion

        #region 银行流水号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] bankSerial;
        /// <summary>
        /// 银行流水号
        /// </summary>
        public string BankSerial
        {
            get { return StringHelper.GetString(bankSerial); }
            set { bankSerial = StringHelper.ToBytes(value, 13); }
        }
        #endregion

        #region 交易系统日期
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;
        /// <summary>
        /// 交易系统日期
        /// </summary>
        public string TradingDay
        {
            get { return StringHelper.GetString(tradingDay); }
            set { tradingDay = StringHelper.ToBytes(value, 9); }
        }
        #endregion

        #region 银期平台消息流水号
        /// <summary>
        /// First non-text field, placed after the date, time, serial and trading-day arrays.
        /// </summary>
        public int PlateSerial;
        #endregion

        #region 最后分片标志
        /// <summary>
        /// One byte between two ints, so SessionId starts one byte after PlateSerial ends, with no
        /// padding.
        /// </summary>
        public byte LastFragment;
        #endregion

        #region 会话号
        public int SessionId;
        #endregion

        #region 客户姓名
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        private byte[] customerName;
        /// <summary>
        /// 客户姓名
        /// </summary>
        public string CustomerName
        {
            get { return StringHelper.GetString(customerName); }
            set { customerName = StringHelper.ToBytes(value, 51); }
        }
        #endregion

        #region 证件类型
        /// <summary>
        /// Single-byte code between the two 51-byte arrays.
        /// </summary>
        public byte IdCardType;
        #endregion

        #region 证件号码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        private byte[] identifiedCardNo;
        /// <summary>
        /// 证件号码
        /// </summary>
        public string IdentifiedCardNo
        {
            get { return StringHelper.GetString(identifiedCardNo); }
            set { identifiedCardNo = StringHelper.ToBytes(value, 51); }
        }
        #endregion

        #region 客户类型
        public byte CustType;
        #endregion

        #region 银行帐号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] bankAccount;
        /// <summary>
        /// 银行帐号
        /// </summary>
        public string BankAccount
        {
            get { return StringHelper.GetString(bankAccount); }
            set { bankAccount = StringHelper.ToBytes(value, 41); }
        }
        #endregion

        #region 银行密码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] bankPassWord;
        /// <summary>
        /// 银行密码
        /// </summary>
        public string BankPassWord
        {
            get { return StringHelper.GetString(bankPassWord); }
            set { bankPassWord = StringHelper.ToBytes(value, 41); }
        }
        #endregion

        #region 投资者帐号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;
        /// <summary>
        /// 投资者帐号
        /// </summary>
        public string AccountId
        {
            get { return StringHelper.GetString(accountId); }
            set { accountId = StringHelper.ToBytes(value, 13); }
        }
        #endregion

        #region 期货密码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] password;
        /// <summary>
        /// 期货密码
        /// </summary>
        public string Password
        {
            get { return StringHelper.GetString(password); }
            set { password = StringHelper.ToBytes(value, 41); }
        }
        #endregion

        #region 安装编号
        /// <summary>
        /// Two consecutive 4-byte ints following the 41-byte password array.
        /// </summary>
        public int InstallId;
        #endregion

        #region 期货公司流水号
        public int FutureSerial;
        #endregion

        #region 用户标识
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;
        /// <summary>
        /// 用户标识
        /// </summary>
        public string UserId
        {
            get { return StringHelper.GetString(userId); }
            set { userId = StringHelper.ToBytes(value, 16); }
        }
        #endregion

        #region 验证码
        /// <summary>
        /// A 17-byte array at this position, where RspRepealField has a one-byte flag instead, so
        /// the offsets of later fields differ between the two records.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] verifyCode;
        /// <summary>
        /// 验证码
        /// </summary>
        public string VerifyCode
        {
            get { return StringHelper.GetString(verifyCode); }
            set { verifyCode = StringHelper.ToBytes(value, 17); }
        }
        #endregion

        #region 币种代码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;
        /// <summary>
        /// 币种代码
        /// </summary>
        public string CurrencyId
        {
            get { return StringHelper.GetString(currencyId); }
            set { currencyId = StringHelper.ToBytes(value, 4); }
        }
        #endregion

        #region 转帐金额
        /// <summary>
        /// Two doubles back to back; under Pack = 1 their start depends only on the total size of
        /// everything before them.
        /// </summary>
        public double TradeAmount;
        #endregion

        #region 期商可取金额
        public double FutureAvailable;
        #endregion

        #region 费用支付标志
        /// <summary>
        /// Unlike RspRepealField, this flag is not followed by the fees; the digest array comes
        /// next.
        /// </summary>
        public byte FeePayFlag;
        #endregion

        #region 消息摘要
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        private byte[] digest;
        /// <summary>
        /// 消息摘要
        /// </summary>
        public string Digest
        {
            get { return StringHelper.GetString(digest); }
            set { digest = StringHelper.ToBytes(value, 36); }
        }
        #endregion

        #region 银行帐号类型
        public byte BankAccType;
        #endregion

        #region 渠道标志
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        private byte[] deviceId;
        /// <summary>
        /// 渠道标志
        /// </summary>
        public string DeviceId
        {
            get { return StringHelper.GetString(deviceId); }
            set { deviceId = StringHelper.ToBytes(value, 3); }
        }
        #endregion

        #region 期货单位帐号类型
        public byte BankSecuAccType;
        #endregion

        #region 期货公司银行编码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        private byte[] brokerIdByBank;
        /// <summary>
        /// 期货公司银行编码
        /// </summary>
        public string BrokerIdByBank
        {
            get { return StringHelper.GetString(brokerIdByBank); }
            set { brokerIdByBank = StringHelper.ToBytes(value, 33); }
        }
        #endregion

        #region 期货单位帐号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] bankSecuAcc;
        /// <summary>
        /// 期货单位帐号
        /// </summary>
        public string BankSecuAcc
        {
            get { return StringHelper.GetString(bankSecuAcc); }
            set { bankSecuAcc = StringHelper.ToBytes(value, 41); }
        }
        #endregion

        #region 银行密码标志
        public byte BankPwdFlag;
        #endregion

        #region 期货资金密码核对标志
        public byte SecuPwdFlag;
        #endregion

        #region 交易柜员
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] operNo;
        /// <summary>
        /// 交易柜员
        /// </summary>
        public string OperNo
        {
            get { return StringHelper.GetString(operNo); }
            set { operNo = StringHelper.ToBytes(value, 17); }
        }
        #endregion

        #region 期货公司手续费
        /// <summary>
        /// The two fee doubles sit here, after the operator number, rather than after FeePayFlag.
        /// </summary>
        public double CustFee;
        #endregion

        #region 银行手续费
        public double BrokerFee;
        #endregion

        #region 附加解释
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
        private byte[] message;
        /// <summary>
        /// 附加解释
        /// </summary>
        public string Message
        {
            get { return StringHelper.GetString(message); }
            set { message = StringHelper.ToBytes(value, 129); }
        }
        #endregion

        #region 长客户姓名
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
        private byte[] longCustomerName;
        /// <summary>
        /// 长客户姓名
        /// </summary>
        public string LongCustomerName
        {
            get { return StringHelper.GetString(longCustomerName); }
            set { longCustomerName = StringHelper.ToBytes(value, 161); }
        }
        #endregion

        #region 请求编号
        /// <summary>
        /// Request number, transfer id and status appear after the long customer name here, whereas
        /// RspRepealField places its long name last.
        /// </summary>
        public int RequestId;
        #endregion

        #region 交易ID
        public int Tid;
        #endregion

        #region 事务状态
        public byte TransferStatus;
        #endregion

        #region 错误代码
        /// <summary>
        /// The 4-byte error code precedes the 81-byte message array; this record also embeds
        /// RspInfoField below, so it carries two separate sets of error fields.
        /// </summary>
        public int ErrorCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] errorMsg;
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMsg
        {
            // Same conversion as the single-line getters elsewhere, only written across several
            // lines.
            get
            {
                return StringHelper.GetString(errorMsg);
            }
            set
            {
                errorMsg = StringHelper.ToBytes(value, 81);
            }
        }
        #endregion

        /// <summary>
        /// The embedded response block is inlined as the final member, after the error message
        /// bytes.
        /// </summary>
        public RspInfoField RspInfo;
    }
}
