/*
 * Defines fixed-layout value types that are copied field by field to and from native memory when
 * requests go to a native trading library and responses come back from it. Each text value is
 * stored in a private byte array whose MarshalAs SizeConst gives its fixed length in the native
 * record. A public string property converts between that array and .NET text through StringHelper,
 * and the setter passes the same length the attribute declares. Numeric and single-byte code
 * fields are public and marshalled directly. The two response types end with an inline
 * RspInfoField that carries the error code and message.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// Request record for a transfer. None of these structs carries a StructLayout attribute, so C#
    /// gives them sequential layout, and the marshaller writes the fields in declaration order
    /// using default alignment. Reordering, inserting or resizing any field moves every offset
    /// after it and stops the record from matching the native layout. Only fields are marshalled;
    /// the string properties take no space in the native record.
    /// </summary>
    public struct ReqTransferField
    {
        /// <summary>
        /// This SizeConst and the length passed to ToBytes in the setter below must stay equal. If
        /// only one changes, the managed array and the native slot disagree in size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        byte[] tradeCode;
        /// <summary>
        /// Reading and writing both go through StringHelper, so the text encoding and how short or
        /// long values are fitted to the 7 bytes depend on that helper. Callers should not assume
        /// that a value longer than the slot round-trips intact.
        /// </summary>
        public string TradeCode {
            get{ return StringHelper.GetString(tradeCode); }
            set{ tradeCode = StringHelper.ToBytes(value,7); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        byte[] bankId;
        public string BankId {
            get{ return StringHelper.GetString(bankId); }
            set{ bankId = StringHelper.ToBytes(value,4); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        byte[] bankBranchId;
        public string BankBranchId {
            get{ return StringHelper.GetString(bankBranchId); }
            set{ bankBranchId = StringHelper.ToBytes(value,5); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] brokerId;
        public string BrokerId {
            get{ return StringHelper.GetString(brokerId); }
            set{ brokerId = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        byte[] brokerBranchId;
        public string BrokerBranchId {
            get{ return StringHelper.GetString(brokerBranchId); }
            set{ brokerBranchId = StringHelper.ToBytes(value,31); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        byte[] tradeDate;
        public string TradeDate {
            get{ return StringHelper.GetString(tradeDate); }
            set{ tradeDate = StringHelper.ToBytes(value,9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        byte[] tradeTime;
        public string TradeTime {
            get{ return StringHelper.GetString(tradeTime); }
            set{ tradeTime = StringHelper.ToBytes(value,9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        byte[] bankSerial;
        public string BankSerial {
            get{ return StringHelper.GetString(bankSerial); }
            set{ bankSerial = StringHelper.ToBytes(value,13); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        byte[] tradingDay;
        public string TradingDay {
            get{ return StringHelper.GetString(tradingDay); }
            set{ tradingDay = StringHelper.ToBytes(value,9); }
        }
        /// <summary>
        /// All the byte arrays before this field add up to 98 bytes (7+4+5+11+31+9+9+13+9). Because
        /// an int aligns to 4, the marshaller adds two padding bytes and places PlateSerial at
        /// offset 100.
        /// </summary>
        public int PlateSerial;
        /// <summary>
        /// Single raw byte; its meaning comes from the native side. With the usual 4-byte int
        /// alignment, it sits at offset 104, and SessionId after it is moved to offset 108 by three
        /// padding bytes.
        /// </summary>
        public byte LastFragment;
        public int SessionId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        byte[] customerName;
        public string CustomerName {
            get{ return StringHelper.GetString(customerName); }
            set{ customerName = StringHelper.ToBytes(value,51); }
        }
        /// <summary>
        /// Raw one-byte code passed through unchanged. Its values are defined by the native
        /// interface, not by anything checked here.
        /// </summary>
        public byte IdCardType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        byte[] identifiedCardNo;
        public string IdentifiedCardNo {
            get{ return StringHelper.GetString(identifiedCardNo); }
            set{ identifiedCardNo = StringHelper.ToBytes(value,51); }
        }
        public byte CustType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] bankAccount;
        public string BankAccount {
            get{ return StringHelper.GetString(bankAccount); }
            set{ bankAccount = StringHelper.ToBytes(value,41); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] bankPassWord;
        public string BankPassWord {
            get{ return StringHelper.GetString(bankPassWord); }
            set{ bankPassWord = StringHelper.ToBytes(value,41); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        byte[] accountId;
        public string AccountId {
            get{ return StringHelper.GetString(accountId); }
            set{ accountId = StringHelper.ToBytes(value,13); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] password;
        public string Password {
            get{ return StringHelper.GetString(password); }
            set{ password = StringHelper.ToBytes(value,41); }
        }
        public int InstallId;
        public int FutureSerial;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] userId;
        public string UserId {
            get{ return StringHelper.GetString(userId); }
            set{ userId = StringHelper.ToBytes(value,16); }
        }
        public byte VerifyCertNoFlag;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        byte[] currencyId;
        public string CurrencyId {
            get{ return StringHelper.GetString(currencyId); }
            set{ currencyId = StringHelper.ToBytes(value,4); }
        }
        /// <summary>
        /// Doubles are 8 bytes wide, and with the default packing they are aligned to an 8-byte
        /// boundary, so the marshaller may insert padding before TradeAmount. That padding depends
        /// on the exact sizes of every field declared before it.
        /// </summary>
        public double TradeAmount;
        public double FutureFetchAmount;
        /// <summary>
        /// A one-byte flag set between two doubles, so up to seven padding bytes follow it before
        /// CustFee.
        /// </summary>
        public byte FeePayFlag;
        public double CustFee;
        public double BrokerFee;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
        byte[] message;
        public string Message {
            get{ return StringHelper.GetString(message); }
            set{ message = StringHelper.ToBytes(value,129); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        byte[] digest;
        public string Digest {
            get{ return StringHelper.GetString(digest); }
            set{ digest = StringHelper.ToBytes(value,36); }
        }
        public byte BankAccType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        byte[] deviceId;
        public string DeviceId {
            get{ return StringHelper.GetString(deviceId); }
            set{ deviceId = StringHelper.ToBytes(value,3); }
        }
        public byte BankSecuAccType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        byte[] brokerIdByBank;
        public string BrokerIdByBank {
            get{ return StringHelper.GetString(brokerIdByBank); }
            set{ brokerIdByBank = StringHelper.ToBytes(value,33); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] bankSecuAcc;
        public string BankSecuAcc {
            get{ return StringHelper.GetString(bankSecuAcc); }
            set{ bankSecuAcc = StringHelper.ToBytes(value,41); }
        }
        public byte BankPwdFlag;
        public byte SecuPwdFlag;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        byte[] operNo;
        public string OperNo {
            get{ return StringHelper.GetString(operNo); }
            set{ operNo = StringHelper.ToBytes(value,17); }
        }
        /// <summary>
        /// These trailing ints and the status byte are written straight into the native record.
        /// Nothing in this struct checks or derives them.
        /// </summary>
        public int RequestId;
        public int TId;
        public byte TransferStatus;
        /// <summary>
        /// This is the largest text slot in the record, at 161 bytes, and it is the last field. Any
        /// trailing padding follows it up to the struct's alignment.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
        byte[] longCustomerName;
        public string LongCustomerName {
            get{ return StringHelper.GetString(longCustomerName); }
            set{ longCustomerName = StringHelper.ToBytes(value,161); }
        }
    }

    /// <summary>
    /// Request record made only of three byte arrays, 9, 11 and 16 bytes long. Every field aligns
    /// to 1, so there is no padding, and the native record is exactly 36 bytes.
    /// </summary>
    public struct ReqUserAuthMethodField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        byte[] tradingDay;
        public string TradingDay {
            get{ return StringHelper.GetString(tradingDay); }
            set{ tradingDay = StringHelper.ToBytes(value,9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] brokerId;
        public string BrokerId {
            get{ return StringHelper.GetString(brokerId); }
            set{ brokerId = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] userId;
        public string UserId {
            get{ return StringHelper.GetString(userId); }
            set{ userId = StringHelper.ToBytes(value,16); }
        }
    }

    /// <summary>
    /// Login request that carries a captcha answer. The text fields before ClientIpPort add up to
    /// 224 bytes (9+11+16+41+11+11+11+21+16+36+41). That total is already a multiple of 4, so the
    /// int needs no padding. The 33-byte address after it brings the size to 261, which the
    /// marshaller rounds up to 264.
    /// </summary>
    public struct ReqUserLoginWithCaptchaField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        byte[] tradingDay;
        public string TradingDay {
            get{ return StringHelper.GetString(tradingDay); }
            set{ tradingDay = StringHelper.ToBytes(value,9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] brokerId;
        public string BrokerId {
            get{ return StringHelper.GetString(brokerId); }
            set{ brokerId = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] userId;
        public string UserId {
            get{ return StringHelper.GetString(userId); }
            set{ userId = StringHelper.ToBytes(value,16); }
        }
        /// <summary>
        /// The 41-byte slot is a fixed width; the shape is shared with Captcha below and with the
        /// same-named slot in the two sibling login structs.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] password;
        public string Password {
            get{ return StringHelper.GetString(password); }
            set{ password = StringHelper.ToBytes(value,41); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] userProductInfo;
        public string UserProductInfo {
            get{ return StringHelper.GetString(userProductInfo); }
            set{ userProductInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] interfaceProductInfo;
        public string InterfaceProductInfo {
            get{ return StringHelper.GetString(interfaceProductInfo); }
            set{ interfaceProductInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] protocolInfo;
        public string ProtocolInfo {
            get{ return StringHelper.GetString(protocolInfo); }
            set{ protocolInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        byte[] macAddress;
        public string MacAddress {
            get{ return StringHelper.GetString(macAddress); }
            set{ macAddress = StringHelper.ToBytes(value,21); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] reserve1;
        public string Reserve1 {
            get{ return StringHelper.GetString(reserve1); }
            set{ reserve1 = StringHelper.ToBytes(value,16); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        byte[] loginRemark;
        public string LoginRemark {
            get{ return StringHelper.GetString(loginRemark); }
            set{ loginRemark = StringHelper.ToBytes(value,36); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] captcha;
        public string Captcha {
            get{ return StringHelper.GetString(captcha); }
            set{ captcha = StringHelper.ToBytes(value,41); }
        }
        /// <summary>
        /// This is the only numeric field in the struct, so its offset depends entirely on the text
        /// slots declared before it.
        /// </summary>
        public int ClientIpPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        byte[] clientIpAddress;
        public string ClientIpAddress {
            get{ return StringHelper.GetString(clientIpAddress); }
            set{ clientIpAddress = StringHelper.ToBytes(value,33); }
        }
    }

    /// <summary>
    /// Has the same layout as the captcha login record, except that the second 41-byte slot holds
    /// the one-time password. Both therefore marshal to the same 264 bytes. Keeping the three login
    /// structs in step matters if code treats them as interchangeable.
    /// </summary>
    public struct ReqUserLoginWithOTPField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        byte[] tradingDay;
        public string TradingDay {
            get{ return StringHelper.GetString(tradingDay); }
            set{ tradingDay = StringHelper.ToBytes(value,9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] brokerId;
        public string BrokerId {
            get{ return StringHelper.GetString(brokerId); }
            set{ brokerId = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] userId;
        public string UserId {
            get{ return StringHelper.GetString(userId); }
            set{ userId = StringHelper.ToBytes(value,16); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] password;
        public string Password {
            get{ return StringHelper.GetString(password); }
            set{ password = StringHelper.ToBytes(value,41); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] userProductInfo;
        public string UserProductInfo {
            get{ return StringHelper.GetString(userProductInfo); }
            set{ userProductInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] interfaceProductInfo;
        public string InterfaceProductInfo {
            get{ return StringHelper.GetString(interfaceProductInfo); }
            set{ interfaceProductInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] protocolInfo;
        public string ProtocolInfo {
            get{ return StringHelper.GetString(protocolInfo); }
            set{ protocolInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        byte[] macAddress;
        public string MacAddress {
            get{ return StringHelper.GetString(macAddress); }
            set{ macAddress = StringHelper.ToBytes(value,21); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] reserve1;
        public string Reserve1 {
            get{ return StringHelper.GetString(reserve1); }
            set{ reserve1 = StringHelper.ToBytes(value,16); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        byte[] loginRemark;
        public string LoginRemark {
            get{ return StringHelper.GetString(loginRemark); }
            set{ loginRemark = StringHelper.ToBytes(value,36); }
        }
        /// <summary>
        /// Takes the place Captcha has in ReqUserLoginWithCaptchaField, with the same 41-byte
        /// width, so every later offset matches that struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] otpPassword;
        public string OtpPassword {
            get{ return StringHelper.GetString(otpPassword); }
            set{ otpPassword = StringHelper.ToBytes(value,41); }
        }
        public int ClientIpPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        byte[] clientIpAddress;
        public string ClientIpAddress {
            get{ return StringHelper.GetString(clientIpAddress); }
            set{ clientIpAddress = StringHelper.ToBytes(value,33); }
        }
    }

    /// <summary>
    /// Third login variant, whose second 41-byte slot is named Text. Its field sizes and order are
    /// the same as the other two login structs, so its marshalled size is also 264 bytes.
    /// </summary>
    public struct ReqUserLoginWithTextField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        byte[] tradingDay;
        public string TradingDay {
            get{ return StringHelper.GetString(tradingDay); }
            set{ tradingDay = StringHelper.ToBytes(value,9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] brokerId;
        public string BrokerId {
            get{ return StringHelper.GetString(brokerId); }
            set{ brokerId = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] userId;
        public string UserId {
            get{ return StringHelper.GetString(userId); }
            set{ userId = StringHelper.ToBytes(value,16); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] password;
        public string Password {
            get{ return StringHelper.GetString(password); }
            set{ password = StringHelper.ToBytes(value,41); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] userProductInfo;
        public string UserProductInfo {
            get{ return StringHelper.GetString(userProductInfo); }
            set{ userProductInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] interfaceProductInfo;
        public string InterfaceProductInfo {
            get{ return StringHelper.GetString(interfaceProductInfo); }
            set{ interfaceProductInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] protocolInfo;
        public string ProtocolInfo {
            get{ return StringHelper.GetString(protocolInfo); }
            set{ protocolInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        byte[] macAddress;
        public string MacAddress {
            get{ return StringHelper.GetString(macAddress); }
            set{ macAddress = StringHelper.ToBytes(value,21); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] reserve1;
        public string Reserve1 {
            get{ return StringHelper.GetString(reserve1); }
            set{ reserve1 = StringHelper.ToBytes(value,16); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        byte[] loginRemark;
        public string LoginRemark {
            get{ return StringHelper.GetString(loginRemark); }
            set{ loginRemark = StringHelper.ToBytes(value,36); }
        }
        /// <summary>
        /// The field name shadows nothing, but its property is also named Text. Both stay private
        /// and public respectively, as in the other fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        byte[] text;
        public string Text {
            get{ return StringHelper.GetString(text); }
            set{ text = StringHelper.ToBytes(value,41); }
        }
        public int ClientIpPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        byte[] clientIpAddress;
        public string ClientIpAddress {
            get{ return StringHelper.GetString(clientIpAddress); }
            set{ clientIpAddress = StringHelper.ToBytes(value,33); }
        }
    }

    /// <summary>
    /// Authenticate response record. Its four text slots total 71 bytes (11+16+11+33) and AppType
    /// takes byte 71. The nested RspInfoField, which aligns to 4 because of its ints, therefore
    /// begins at offset 72 with no extra padding.
    /// </summary>
    public struct RspAuthenticateField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] brokerId;
        public string BrokerId {
            get{ return StringHelper.GetString(brokerId); }
            set{ brokerId = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] userId;
        public string UserId {
            get{ return StringHelper.GetString(userId); }
            set{ userId = StringHelper.ToBytes(value,16); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] userProductInfo;
        public string UserProductInfo {
            get{ return StringHelper.GetString(userProductInfo); }
            set{ userProductInfo = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        byte[] appId;
        public string AppId {
            get{ return StringHelper.GetString(appId); }
            set{ appId = StringHelper.ToBytes(value,33); }
        }
        public byte AppType;
        /// <summary>
        /// Embedded by value, not as a pointer, so the marshaller copies the error block inline as
        /// part of the same native record. That works only if the native response also places this
        /// block at the end of the record.
        /// </summary>
        public RspInfoField RspInfo;
    }

    /// <summary>
    /// Error and status block embedded in every response struct here. It holds a 4-byte int, a
    /// 128-byte message, another int and a one-byte flag, totalling 137 bytes. Because the struct
    /// aligns to 4, the marshaller pads it to 140 bytes.
    /// </summary>
    public struct RspInfoField
    {
        /// <summary>
        /// Numeric error code copied straight from native memory. This struct does not treat zero,
        /// or any other value, as success.
        /// </summary>
        public int ErrorCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        byte[] errorMsg;
        public string ErrorMsg {
            get{ return StringHelper.GetString(errorMsg); }
            set{ errorMsg = StringHelper.ToBytes(value,128); }
        }
        /// <summary>
        /// Set at offset 132, because the 4-byte ErrorCode plus the 128-byte message already end on
        /// a 4-byte boundary.
        /// </summary>
        public int RequestId;
        /// <summary>
        /// Without this attribute, the marshaller would treat a bool field as a 4-byte Win32 BOOL.
        /// I1 makes IsLast occupy a single byte, so the record stays 137 bytes before padding
        /// rather than 140.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool IsLast;
    }

    /// <summary>
    /// Order-action response record with an embedded error block. A worked offset: 11+13 bytes of
    /// text put OrderActionRef at 24. The 13-byte orderRef ends at 41, so RequestId is aligned
    /// forward to 44, and FrontId and SessionId follow at 48 and 52.
    /// </summary>
    public struct RspOrderActionField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        byte[] brokerId;
        public string BrokerId {
            get{ return StringHelper.GetString(brokerId); }
            set{ brokerId = StringHelper.ToBytes(value,11); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        byte[] investorId;
        public string InvestorId {
            get{ return StringHelper.GetString(investorId); }
            set{ investorId = StringHelper.ToBytes(value,13); }
        }
        public int OrderActionRef;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        byte[] orderRef;
        public string OrderRef {
            get{ return StringHelper.GetString(orderRef); }
            set{ orderRef = StringHelper.ToBytes(value,13); }
        }
        public int RequestId;
        public int FrontId;
        public int SessionId;
        /// <summary>
        /// Starts at offset 56 with the usual 4-byte int alignment. This slot and the 21-byte
        /// OrderSysId end at 86, leaving ActionFlag at byte 86.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        byte[] exchangeId;
        public string ExchangeId {
            get{ return StringHelper.GetString(exchangeId); }
            set{ exchangeId = StringHelper.ToBytes(value,9); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        byte[] orderSysId;
        public string OrderSysId {
            get{ return StringHelper.GetString(orderSysId); }
            set{ orderSysId = StringHelper.ToBytes(value,21); }
        }
        /// <summary>
        /// One raw byte passed through unchanged. Its value is not checked against any set of codes
        /// here.
        /// </summary>
        public byte ActionFlag;
        /// <summary>
        /// After ActionFlag ends at 87, default packing places this double at the next 8-byte
        /// boundary, offset 88. VolumeChange then follows at 96.
        /// </summary>
        public double LimitPrice;
        public int VolumeChange;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] userId;
        public string UserId {
            get{ return StringHelper.GetString(userId); }
            set{ userId = StringHelper.ToBytes(value,16); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        byte[] investUnitId;
        public string InvestUnitId {
            get{ return StringHelper.GetString(investUnitId); }
            set{ investUnitId = StringHelper.ToBytes(value,17); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        byte[] macAddress;
        public string MacAddress {
            get{ return StringHelper.GetString(macAddress); }
            set{ macAddress = StringHelper.ToBytes(value,21); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        byte[] instrumentId;
        public string InstrumentId {
            get{ return StringHelper.GetString(instrumentId); }
            set{ instrumentId = StringHelper.ToBytes(value,31); }
        }
        /// <summary>
        /// 16-byte address slot. It is narrower than the 33-byte ClientIpAddress slots in the login
        /// requests, so the same text may fit one and not the other.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] ipAddress;
        public string IpAddress {
            get{ return StringHelper.GetString(ipAddress); }
            set{ ipAddress = StringHelper.ToBytes(value,16); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        byte[] orderMemo;
        public string OrderMemo {
            get{ return StringHelper.GetString(orderMemo); }
            set{ orderMemo = StringHelper.ToBytes(value,13); }
        }
        /// <summary>
        /// The text slots after VolumeChange run to offset 214, so SessionReqSeq is padded forward
        /// to 216. That puts the embedded RspInfo at 220.
        /// </summary>
        public int SessionReqSeq;
        /// <summary>
        /// Inline error block at the end, as in RspAuthenticateField. Its position follows from
        /// every field above it, so changing any earlier size also moves where the error code is
        /// read from.
        /// </summary>
        public RspInfoField RspInfo;
    }
}
