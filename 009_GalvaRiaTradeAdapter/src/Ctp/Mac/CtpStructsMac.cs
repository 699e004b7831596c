/*
 * Mirrors native trading-API records as sequential-layout structs for interop marshalling, and
 * converts their fixed-size text fields to and from .NET strings. Each text field is a private
 * byte array marshalled inline with a fixed SizeConst. A matching public property decodes it with
 * StringHelper.GetString on read and re-encodes it with StringHelper.ToBytes at the same size on
 * write. StringHelper picks one encoding once, in its static constructor, and every struct here
 * shares it, so reading and writing use the same encoding. Numeric and single-byte flag fields are
 * public and marshal directly without conversion.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 结算确认
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SettlementInfoConfirmField
{
    /// <summary>
    /// Sequential layout makes declaration order the native field order, so moving, inserting or
    /// removing a field shifts the offset of every field after it. SizeConst 11 reserves eleven
    /// bytes inline: at most ten bytes of text plus the terminating zero that ToBytes always
    /// leaves.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] brokerId;    // CThostFtdcSettlementInfoConfirmField.BrokerID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] investorId;  // InvestorID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] confirmDate; // ConfirmDate
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] confirmTime; // ConfirmTime
    /// <summary>
    /// Plain int fields sit between the byte arrays and marshal in place as four-byte values; they
    /// have no property wrapper.
    /// </summary>
    public int SettlementId;      // SettlementID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] accountId;   // AccountID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    byte[] currencyId;  // CurrencyID
    /// <summary>
    /// Declared last, so its offset depends on the total size, including alignment padding, of
    /// every field above it.
    /// </summary>
    public RspInfoField RspInfo;  // RspInfoField ErrorID

    /// <summary>
    /// Reading decodes up to the first zero byte, so an 11-byte buffer holding "ABC" followed by
    /// zeros reads back as "ABC". Writing replaces the whole array with a fresh 11-byte buffer.
    /// Because this is a struct, setting a property on a copy, such as a value taken from a list
    /// indexer, changes only that copy.
    /// </summary>
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string ConfirmDate { get => StringHelper.GetString(confirmDate); set => confirmDate = StringHelper.ToBytes(value, 9); }
    public string ConfirmTime { get => StringHelper.GetString(confirmTime); set => confirmTime = StringHelper.ToBytes(value, 9); }
    public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
    public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
}

/// <summary>
/// 结算信息
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SettlementInfoField
{
    /// <summary>
    /// Same pattern as the confirmation struct: each text buffer size here is repeated in the
    /// matching property's ToBytes call, and the two must stay equal.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradingDay;   // TradingDay
    public int SettlementId;      // SettlementID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] brokerId;    // BrokerID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] investorId;  // InvestorID
    public int SequenceNo;        // SequenceNo
    /// <summary>
    /// Content is the largest inline buffer in this struct; text set through the Content property
    /// keeps at most 500 encoded bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 501)]
    byte[] content;     // Content
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] accountId;   // AccountID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    byte[] currencyId;  // CurrencyID
    public RspInfoField RspInfo;  // RspInfoField

    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string Content { get => StringHelper.GetString(content); set => content = StringHelper.ToBytes(value, 501); }
    /// <summary>
    /// Returns the bytes before the first zero as a new array without decoding them, leaving the
    /// choice of encoding to the caller. A null buffer or a leading zero byte gives an empty array.
    /// </summary>
    public byte[] ContentBytes => StringHelper.GetContentBytes(content);
    public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
    public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
}

/// <summary>
/// 成交回报（CThostFtdcTradeField）
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TradeField
{
    /// <summary>
    /// Single-byte flags such as Direction are interleaved between arrays and numbers. Under
    /// sequential layout the marshaller pads before int and double fields to their natural
    /// alignment, so the array sizes alone do not give the native offsets.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] brokerId;    // BrokerID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] investorId;  // InvestorID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    byte[] instrumentId; // InstrumentID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] orderRef;    // OrderRef
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    byte[] userId;      // UserID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] exchangeId;  // ExchangeID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    byte[] tradeId;     // TradeID
    /// <summary>
    /// Flag bytes such as Direction, OffsetFlag and HedgeFlag are kept as raw bytes; no value is
    /// interpreted in this file.
    /// </summary>
    public byte Direction;       // Direction
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    byte[] orderSysId;  // OrderSysID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] participantId; // ParticipantID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] clientId;    // ClientID
    public byte TradingRole;     // TradingRole
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    byte[] exchangeInstId; // ExchangeInstID
    public byte OffsetFlag;      // OffsetFlag
    public byte HedgeFlag;       // HedgeFlag
    /// <summary>
    /// Price and Volume are copied as-is; the double needs eight-byte alignment, so padding may
    /// precede it after the two flag bytes above.
    /// </summary>
    public double Price;         // Price
    public int Volume;           // Volume
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradeDate;   // TradeDate
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradeTime;   // TradeTime
    public byte TradeType;       // TradeType
    public byte PriceSource;     // PriceSource
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    byte[] traderId;    // TraderID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] orderLocalId; // OrderLocalID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] clearingPartID; // ClearingPartID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    byte[] businessUnit; // BusinessUnit
    public int SequenceNo;       // SequenceNo
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradingDay;  // TradingDay
    public int SettlementId;     // SettlementID
    public int BrokerOrderSeq;   // BrokerOrderSeq
    public byte TradeSource;     // TradeSource
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    byte[] investUnitId; // InvestUnitID
    /// <summary>
    /// Declared after every native field, so adding a field above it changes where RspInfo lands in
    /// the layout.
    /// </summary>
    public RspInfoField RspInfo;

    /// <summary>
    /// Each property's size argument equals the SizeConst of its backing array. Changing one
    /// without the other produces a buffer that no longer matches the marshalled field.
    /// </summary>
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    public string OrderRef { get => StringHelper.GetString(orderRef); set => orderRef = StringHelper.ToBytes(value, 13); }
    public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
    public string TradeId { get => StringHelper.GetString(tradeId); set => tradeId = StringHelper.ToBytes(value, 21); }
    public string OrderSysId { get => StringHelper.GetString(orderSysId); set => orderSysId = StringHelper.ToBytes(value, 21); }
    public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }
    public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }
    public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 31); }
    public string TradeDate { get => StringHelper.GetString(tradeDate); set => tradeDate = StringHelper.ToBytes(value, 9); }
    public string TradeTime { get => StringHelper.GetString(tradeTime); set => tradeTime = StringHelper.ToBytes(value, 9); }
    public string TraderId { get => StringHelper.GetString(traderId); set => traderId = StringHelper.ToBytes(value, 21); }
    public string OrderLocalId { get => StringHelper.GetString(orderLocalId); set => orderLocalId = StringHelper.ToBytes(value, 13); }
    public string ClearingPartID { get => StringHelper.GetString(clearingPartID); set => clearingPartID = StringHelper.ToBytes(value, 11); }
    public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
}

/// <summary>
/// 登录回调（仅添加 string 属性）
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RspUserLoginField
{
    /// <summary>
    /// The per-exchange time fields each reserve nine bytes, so at most eight encoded characters
    /// survive ToBytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradingDay;   // TradingDay
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] loginTime;    // LoginTime
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] brokerId;     // BrokerID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    byte[] userId;       // UserID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    byte[] systemName;   // SystemName
    /// <summary>
    /// FrontId and SessionId are raw ints copied straight from the native record.
    /// </summary>
    public int FrontId;           // FrontID
    public int SessionId;         // SessionID
    /// <summary>
    /// MaxOrderRef is carried as text of up to 20 encoded bytes, not as a number; any arithmetic on
    /// it needs parsing first.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    byte[] maxOrderRef;  // MaxOrderRef
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] shfeTime;     // SHFETime
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] dceTime;      // DCETime
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] czceTime;     // CZCETime
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] ffexTime;     // FFEXTime
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] ineTime;      // INETime
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    byte[] sysVersion;   // SystemVersion
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] gfexTime;     // GFEXTime
    public RspInfoField RspInfo;  // RspInfoField ErrorID

    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string LoginTime { get => StringHelper.GetString(loginTime); set => loginTime = StringHelper.ToBytes(value, 9); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    public string SystemName { get => StringHelper.GetString(systemName); set => systemName = StringHelper.ToBytes(value, 41); }
    /// <summary>
    /// The getters allocate a new string on each read, so repeated access in a loop decodes the
    /// buffer every time.
    /// </summary>
    public string MaxOrderRef { get => StringHelper.GetString(maxOrderRef); set => maxOrderRef = StringHelper.ToBytes(value, 21); }
    public string ShfeTime { get => StringHelper.GetString(shfeTime); set => shfeTime = StringHelper.ToBytes(value, 9); }
    public string DceTime { get => StringHelper.GetString(dceTime); set => dceTime = StringHelper.ToBytes(value, 9); }
    public string CzceTime { get => StringHelper.GetString(czceTime); set => czceTime = StringHelper.ToBytes(value, 9); }
    public string FfexTime { get => StringHelper.GetString(ffexTime); set => ffexTime = StringHelper.ToBytes(value, 9); }
    public string IneTime { get => StringHelper.GetString(ineTime); set => ineTime = StringHelper.ToBytes(value, 9); }
    public string SysVersion { get => StringHelper.GetString(sysVersion); set => sysVersion = StringHelper.ToBytes(value, 41); }
    public string GfexTime { get => StringHelper.GetString(gfexTime); set => gfexTime = StringHelper.ToBytes(value, 9); }
}

/// <summary>
/// 登出回调（仅添加 string 属性）
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RspUserLogoutField
{
    /// <summary>
    /// Only two text fields precede RspInfo, so its offset is eleven plus sixteen bytes, followed
    /// by whatever padding RspInfo's own alignment requires.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] brokerId;   // BrokerID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    byte[] userId;     // UserID
    public RspInfoField RspInfo; // RspInfoField ErrorID

    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
}

/// <summary>
/// 期货转帐（CThostFtdcRspTransferField）
/// </summary>
public struct RspTransferFieldNative
{
    /// <summary>
    /// This struct has no StructLayout attribute; C# structs default to sequential layout, so it
    /// still marshals in declaration order like the others.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    byte[] tradeCode;       // TradeCode
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    byte[] bankID;          // BankID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    byte[] bankBranchID;    // BankBranchID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] brokerID;        // BrokerID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    byte[] brokerBranchID;  // BrokerBranchID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradeDate;       // TradeDate
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradeTime;       // TradeTime
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] bankSerial;      // BankSerial
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradingDay;      // TradingDay
    /// <summary>
    /// PlateSerial is followed by the byte LastFragment and then the int SessionID, so default
    /// alignment inserts three padding bytes after LastFragment.
    /// </summary>
    public int PlateSerial;          // PlateSerial
    public byte LastFragment;        // LastFragment
    public int SessionID;            // SessionID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    byte[] customerName;     // CustomerName
    public byte IdCardType;          // IdCardType
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    byte[] identifiedCardNo; // IdentifiedCardNo
    public byte CustType;            // CustType
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    byte[] bankAccount;     // BankAccount
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    byte[] bankPassWord;    // BankPassWord
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] accountID;       // AccountID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    byte[] password;        // Password
    public int InstallID;            // InstallID
    public int FutureSerial;         // FutureSerial
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    byte[] userID;          // UserID
    public byte VerifyCertNoFlag;    // VerifyCertNoFlag
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    byte[] currencyID;      // CurrencyID
    public double TradeAmount;       // TradeAmount
    public double FutureFetchAmount; // FutureFetchAmount
    /// <summary>
    /// The money fields are doubles on eight-byte boundaries, so the single byte FeePayFlag between
    /// FutureFetchAmount and CustFee is followed by seven padding bytes.
    /// </summary>
    public byte FeePayFlag;          // FeePayFlag
    public double CustFee;           // CustFee
    public double BrokerFee;         // BrokerFee
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
    byte[] message;         // Message
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
    byte[] digest;          // Digest
    public byte BankAccType;         // BankAccType
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    byte[] deviceID;        // DeviceID
    public byte BankSecuAccType;     // BankSecuAccType
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
    byte[] brokerIDByBank;  // BrokerIDByBank
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    byte[] bankSecuAcc;     // BankSecuAcc
    public byte BankPwdFlag;         // BankPwdFlag
    public byte SecuPwdFlag;         // SecuPwdFlag
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    byte[] operNo;          // OperNo
    public int RequestID;            // RequestID
    public int TID;                  // TID
    public byte TransferStatus;      // TransferStatus
    /// <summary>
    /// ErrorID and ErrorMsg are declared inline here, unlike the other structs in this file, which
    /// carry a separate RspInfo field instead.
    /// </summary>
    public int ErrorID;              // ErrorID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    byte[] errorMsg;        // ErrorMsg
    /// <summary>
    /// LongCustomerName is the largest buffer here at 161 bytes; its setter keeps at most 160
    /// encoded bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
    byte[] longCustomerName; // LongCustomerName

    /// <summary>
    /// Every text property goes through StringHelper, so error and message text decodes correctly
    /// only if the encoding chosen in the static constructor matches the bytes the native side
    /// wrote.
    /// </summary>
    public string TradeCode { get => StringHelper.GetString(tradeCode); set => tradeCode = StringHelper.ToBytes(value, 7); }
    public string BankID { get => StringHelper.GetString(bankID); set => bankID = StringHelper.ToBytes(value, 4); }
    public string BankBranchID { get => StringHelper.GetString(bankBranchID); set => bankBranchID = StringHelper.ToBytes(value, 5); }
    public string BrokerID { get => StringHelper.GetString(brokerID); set => brokerID = StringHelper.ToBytes(value, 11); }
    public string BrokerBranchID { get => StringHelper.GetString(brokerBranchID); set => brokerBranchID = StringHelper.ToBytes(value, 31); }
    public string TradeDate { get => StringHelper.GetString(tradeDate); set => tradeDate = StringHelper.ToBytes(value, 9); }
    public string TradeTime { get => StringHelper.GetString(tradeTime); set => tradeTime = StringHelper.ToBytes(value, 9); }
    public string BankSerial { get => StringHelper.GetString(bankSerial); set => bankSerial = StringHelper.ToBytes(value, 13); }
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string CustomerName { get => StringHelper.GetString(customerName); set => customerName = StringHelper.ToBytes(value, 51); }
    public string IdentifiedCardNo { get => StringHelper.GetString(identifiedCardNo); set => identifiedCardNo = StringHelper.ToBytes(value, 51); }
    public string BankAccount { get => StringHelper.GetString(bankAccount); set => bankAccount = StringHelper.ToBytes(value, 41); }
    public string BankPassWord { get => StringHelper.GetString(bankPassWord); set => bankPassWord = StringHelper.ToBytes(value, 41); }
    public string AccountID { get => StringHelper.GetString(accountID); set => accountID = StringHelper.ToBytes(value, 13); }
    public string Password { get => StringHelper.GetString(password); set => password = StringHelper.ToBytes(value, 41); }
    public string UserID { get => StringHelper.GetString(userID); set => userID = StringHelper.ToBytes(value, 16); }
    public string CurrencyID { get => StringHelper.GetString(currencyID); set => currencyID = StringHelper.ToBytes(value, 4); }
    public string Message { get => StringHelper.GetString(message); set => message = StringHelper.ToBytes(value, 129); }
    public string Digest { get => StringHelper.GetString(digest); set => digest = StringHelper.ToBytes(value, 36); }
    public string DeviceID { get => StringHelper.GetString(deviceID); set => deviceID = StringHelper.ToBytes(value, 3); }
    public string BrokerIDByBank { get => StringHelper.GetString(brokerIDByBank); set => brokerIDByBank = StringHelper.ToBytes(value, 33); }
    public string BankSecuAcc { get => StringHelper.GetString(bankSecuAcc); set => bankSecuAcc = StringHelper.ToBytes(value, 41); }
    public string OperNo { get => StringHelper.GetString(operNo); set => operNo = StringHelper.ToBytes(value, 17); }
    public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }
    public string LongCustomerName { get => StringHelper.GetString(longCustomerName); set => longCustomerName = StringHelper.ToBytes(value, 161); }
}

/// <summary>
/// 资金账户（CThostFtdcTradingAccountField）
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TradingAccountField
{
    /// <summary>
    /// Almost every member is a double; the four text buffers are short identifiers. Their odd
    /// sizes, 11 and 13 bytes, make the marshaller pad before PreMortgage up to the next eight-byte
    /// boundary.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    byte[] brokerId;   // BrokerID
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    byte[] accountId;  // AccountID
    public double PreMortgage;  // PreMortgage
    public double PreCreditMortgage; // PreCreditMortgage
    public double PreDeposit;   // PreDeposit
    public double PreBalance;   // PreBalance
    public double PreMargin;    // PreMargin
    public double InterestBase; // InterestBase
    public double Interest;     // Interest
    public double Deposit;      // Deposit
    public double Withdraw;     // Withdraw
    public double FrozenMargin; // FrozenMargin
    public double FrozenCash;   // FrozenCash
    public double FrozenCommission; // FrozenCommission
    public double CurrMargin;   // CurrMargin
    public double CashIn;       // CashIn
    public double Commission;   // Commission
    public double CloseProfit;  // CloseProfit
    public double PositionProfit; // PositionProfit
    public double Balance;      // Balance
    public double Available;    // Available
    public double WithdrawQuota; // WithdrawQuota
    public double Reserve;      // Reserve
    /// <summary>
    /// The nine-byte tradingDay sits between doubles, so Credit after it starts at the next
    /// eight-byte boundary.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    byte[] tradingDay; // TradingDay
    public double Credit;       // Credit
    public double Mortgage;     // Mortgage
    public double ExchangeMargin; // ExchangeMargin
    public double DeliveryMargin; // DeliveryMargin
    public double ExchangeDeliveryMargin; // ExchangeDeliveryMargin
    public double ReserveBalance; // ReserveBalance
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    byte[] currencyId; // CurrencyID
    public int SettlementId;    // SettlementID
    public double PreFundMortgageIn;  // PreFundMortgageIn
    public double PreFundMortgageOut; // PreFundMortgageOut
    public double FundMortgageIn;     // FundMortgageIn
    public double FundMortgageOut;    // FundMortgageOut
    public double FundMortgageAvailable; // FundMortgageAvailable
    public double MortgageableFund;     // MortgageableFund
    public double SpecProductMargin;    // SpecProductMargin
    public double SpecProductFrozenMargin; // SpecProductFrozenMargin
    public double SpecProductCommission;   // SpecProductCommission
    public double SpecProductFrozenCommission; // SpecProductFrozenCommission
    public double SpecProductPositionProfit;   // SpecProductPositionProfit
    public double SpecProductCloseProfit;      // SpecProductCloseProfit
    public double SpecProductPositionProfitByAlg; // SpecProductPositionProfitByAlg
    public double SpecProductExchangeMargin;   // SpecProductExchangeMargin
    /// <summary>
    /// BizType is one byte between two doubles, so seven padding bytes follow it before FrozenSwap.
    /// </summary>
    public byte BizType;        // BizType
    public double FrozenSwap;   // FrozenSwap
    public double RemainSwap;   // RemainSwap
    public RspInfoField RspInfo; // RspInfoField（Error）

    /// <summary>
    /// Only the four text fields get properties; all numeric members are read and written directly.
    /// </summary>
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
}

/// <summary>
/// 字符串编码辅助类
/// CTP 使用 GBK/GB2312 编码，C# 默认 UTF-8，需要手动转换
/// </summary>
public static class StringHelper
{
    /// <summary>
    /// Assigned once by the static constructor before any StringHelper member runs, and never
    /// reassigned, so every conversion in this file uses the same encoding.
    /// </summary>
    static readonly System.Text.Encoding CtpEncoding;

    static StringHelper()
    {
        // .NET Core and later ship only a few built-in encodings; registering the code-pages
        // provider makes legacy code pages such as GB2312 available to GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            CtpEncoding = Encoding.GetEncoding("GB2312");
        }
        catch
        {
            // Falling back to UTF-8 instead of letting the exception escape keeps the type
            // initializer from failing, which would otherwise make every later StringHelper call
            // throw TypeInitializationException.
            CtpEncoding = Encoding.UTF8;
        }
    }

    /// <summary>
    /// Treats the array as a zero-terminated buffer. For an 11-byte array holding three text bytes
    /// then zeros, IndexOf returns 3 and three bytes are decoded. If no zero exists, as when all
    /// nine bytes of a time field are filled, the whole array is decoded. A null or empty array
    /// gives an empty string, so a default struct whose arrays were never set reads as empty.
    /// </summary>
    public static string GetString(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return string.Empty;
        int idx = Array.IndexOf(bytes, (byte)0);
        if (idx < 0) idx = bytes.Length;
        return CtpEncoding.GetString(bytes, 0, idx);
    }

    /// <summary>
    /// 获取 CTP 固定长度二进制内容，只保留到第一个 '\0' 前的内容
    /// </summary>
    public static byte[] GetContentBytes(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return Array.Empty<byte>();
        int idx = Array.IndexOf(bytes, (byte)0);
        if (idx < 0) idx = bytes.Length;
        // At this point idx is zero or positive; it is zero only when the first byte is zero,
        // which yields an empty array instead of a zero-length copy.
        if (idx <= 0) return Array.Empty<byte>();

        // The result is a separate array, so changing it never touches the struct's own buffer.
        // For {0x41, 0x42, 0, ...} idx is 2 and a two-byte array is returned.
        var data = new byte[idx];
        Buffer.BlockCopy(bytes, 0, data, 0, idx);
        return data;
    }

    /// <summary>
    /// Unlike the one-argument overload, this one does not stop at a zero byte. It decodes the
    /// first length bytes, capped at the array length, so embedded or trailing zeros become
    /// characters in the result. With a 9-byte array and length 20, nine bytes are decoded; a
    /// length of zero or less returns an empty string.
    /// </summary>
    public static string GetString(byte[] bytes, int length)
    {
        if (bytes == null || length <= 0) return string.Empty;
        int actualLen = Math.Min(length, bytes.Length);
        return CtpEncoding.GetString(bytes, 0, actualLen);
    }

    /// <summary>
    /// Always returns a new array of exactly size bytes, which must equal the field's SizeConst so
    /// the marshalled buffer lines up. A null or empty value gives a buffer of zeros. The size must
    /// be at least 1: with size 0 and a non-empty value, copyLen becomes -1 and BlockCopy throws.
    /// </summary>
    public static byte[] ToBytes(string value, int size)
    {
        var bytes = new byte[size];
        if (!string.IsNullOrEmpty(value))
        {
            var encoded = CtpEncoding.GetBytes(value);
            // Copying at most size - 1 bytes keeps the last byte zero, so the native side always
            // sees a terminated string. With size 9 and a 12-byte encoding, only the first 8 bytes
            // are kept and the rest are dropped silently.
            int copyLen = Math.Min(encoded.Length, size - 1);
            Buffer.BlockCopy(encoded, 0, bytes, 0, copyLen);
        }
        return bytes;
    }
}
