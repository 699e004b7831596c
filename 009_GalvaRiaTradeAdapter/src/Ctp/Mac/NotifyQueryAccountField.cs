/*
 * Defines two sequentially laid out structs for the same bank account query notification. Each
 * struct stores text in fixed-size inline byte buffers and exposes each buffer as a string
 * property whose getter calls StringHelper.GetString and whose setter calls StringHelper.ToBytes
 * with that buffer's SizeConst. The two do not share a byte layout: NotifyQueryAccountField has a
 * verifyCode buffer where NotifyQueryAccountFieldNative has a VerifyCertNoFlag byte, places
 * longCustomerName earlier, and appends an RspInfo member. Because of this, data moves between
 * them field by field, not by copying memory.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 查询银行账户系统通知结构体
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NotifyQueryAccountField
{
    /// <summary>
    /// Each ByValArray buffer is stored inline at exactly SizeConst bytes. When the struct is
    /// marshaled to unmanaged memory and an array's length differs from its SizeConst, the
    /// marshaler throws, which is why the setters below pass the same length.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    private byte[] tradeCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] bankId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    private byte[] bankBranchId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] brokerBranchId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradeDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradeTime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] bankSerial;
    /// <summary>
    /// The nine leading buffers total 98 bytes (7+4+5+11+31+9+9+13+9). With default sequential
    /// packing, PlateSerial is aligned up to offset 100, LastFragment sits at 104, and SessionId
    /// sits at 108 after three padding bytes. Inserting or resizing any earlier field moves every
    /// later offset.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;
    
    /// <summary>平台流水号</summary>
    public int PlateSerial;
    
    /// <summary>最后分片标志</summary>
    public byte LastFragment;
    
    /// <summary>会话号</summary>
    public int SessionId;
    
    /// <summary>
    /// Single-byte codes such as IdCardType and CustType need no alignment. Each int or double that
    /// follows a buffer may be preceded by padding up to a 4- or 8-byte boundary.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    private byte[] customerName;
    
    /// <summary>证件类型</summary>
    public byte IdCardType;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    private byte[] identifiedCardNo;
    
    /// <summary>客户类型</summary>
    public byte CustType;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankAccount;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankPassWord;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountId;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] password;
    
    /// <summary>期货公司流水号</summary>
    public int FutureSerial;
    
    /// <summary>安装编号</summary>
    public int InstallId;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userId;
    
    /// <summary>
    /// This 17-byte verifyCode buffer occupies the slot where NotifyQueryAccountFieldNative
    /// declares a one-byte VerifyCertNoFlag, so every later field sits at a different offset in the
    /// two structs.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] verifyCode;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyId;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
    private byte[] digest;
    
    /// <summary>银行账户类型</summary>
    public byte BankAccType;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    private byte[] deviceId;
    
    /// <summary>期货单位账号类型</summary>
    public byte BankSecuAccType;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
    private byte[] brokerIdByBank;
    
    /// <summary>
    /// bankSecuAcc is followed by two one-byte flags and then operNo and longCustomerName, all
    /// byte-aligned, so no padding falls in this run until the int RequestId.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankSecuAcc;
    
    /// <summary>银行密码标志</summary>
    public byte BankPwdFlag;
    
    /// <summary>期货资金密码核对标志</summary>
    public byte SecuPwdFlag;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] operNo;
    
    /// <summary>
    /// longCustomerName comes before RequestId here, whereas the native struct declares it last,
    /// after errorMsg.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
    private byte[] longCustomerName;
    
    /// <summary>请求编号</summary>
    public int RequestId;
    
    /// <summary>交易ID</summary>
    public int Tid;
    
    /// <summary>银行可用金额</summary>
    public double BankUseAmount;
    
    /// <summary>银行可取金额</summary>
    public double BankFetchAmount;
    
    /// <summary>错误代码</summary>
    public int ErrorCode;
    
    /// <summary>
    /// errorMsg is followed by an embedded RspInfoField. The native struct ends without one, so
    /// RspInfo exists only on this struct.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] errorMsg;

    /// <summary>响应信息</summary>
    public RspInfoField RspInfo;

    /// <summary>
    /// Every setter passes the same length as its buffer's SizeConst, for example 7 for TradeCode,
    /// which keeps the array at the size the marshaler expects. Changing a SizeConst means changing
    /// the matching number here as well.
    /// </summary>
    public string TradeCode { get => StringHelper.GetString(tradeCode); set => tradeCode = StringHelper.ToBytes(value, 7); }
    public string BankId { get => StringHelper.GetString(bankId); set => bankId = StringHelper.ToBytes(value, 4); }
    public string BankBranchId { get => StringHelper.GetString(bankBranchId); set => bankBranchId = StringHelper.ToBytes(value, 5); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string BrokerBranchId { get => StringHelper.GetString(brokerBranchId); set => brokerBranchId = StringHelper.ToBytes(value, 31); }
    public string TradeDate { get => StringHelper.GetString(tradeDate); set => tradeDate = StringHelper.ToBytes(value, 9); }
    public string TradeTime { get => StringHelper.GetString(tradeTime); set => tradeTime = StringHelper.ToBytes(value, 9); }
    public string BankSerial { get => StringHelper.GetString(bankSerial); set => bankSerial = StringHelper.ToBytes(value, 13); }
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string CustomerName { get => StringHelper.GetString(customerName); set => customerName = StringHelper.ToBytes(value, 51); }
    public string IdentifiedCardNo { get => StringHelper.GetString(identifiedCardNo); set => identifiedCardNo = StringHelper.ToBytes(value, 51); }
    public string BankAccount { get => StringHelper.GetString(bankAccount); set => bankAccount = StringHelper.ToBytes(value, 41); }
    public string BankPassWord { get => StringHelper.GetString(bankPassWord); set => bankPassWord = StringHelper.ToBytes(value, 41); }
    public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
    public string Password { get => StringHelper.GetString(password); set => password = StringHelper.ToBytes(value, 41); }
    public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    public string VerifyCode { get => StringHelper.GetString(verifyCode); set => verifyCode = StringHelper.ToBytes(value, 17); }
    public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
    public string Digest { get => StringHelper.GetString(digest); set => digest = StringHelper.ToBytes(value, 36); }
    public string DeviceId { get => StringHelper.GetString(deviceId); set => deviceId = StringHelper.ToBytes(value, 3); }
    public string BrokerIdByBank { get => StringHelper.GetString(brokerIdByBank); set => brokerIdByBank = StringHelper.ToBytes(value, 33); }
    public string BankSecuAcc { get => StringHelper.GetString(bankSecuAcc); set => bankSecuAcc = StringHelper.ToBytes(value, 41); }
    public string OperNo { get => StringHelper.GetString(operNo); set => operNo = StringHelper.ToBytes(value, 17); }
    public string LongCustomerName { get => StringHelper.GetString(longCustomerName); set => longCustomerName = StringHelper.ToBytes(value, 161); }
    /// <summary>
    /// ErrorMsg reads the 81-byte buffer declared right after the integer ErrorCode, which the
    /// native struct names ErrorID.
    /// </summary>
    public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }
}

/// <summary>
/// 查询银行账户系统通知结构体
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NotifyQueryAccountFieldNative
{
    /// <summary>
    /// Fields follow the same order and sizes as NotifyQueryAccountField up to userID and then
    /// diverge. The ID-cased names have no effect on layout, because sequential marshaling goes by
    /// declaration order, not by names.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    private byte[] tradeCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] bankID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    private byte[] bankBranchID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] brokerBranchID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradeDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradeTime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] bankSerial;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;
    
    /// <summary>平台流水号</summary>
    public int PlateSerial;
    
    /// <summary>最后分片标志</summary>
    public byte LastFragment;
    
    /// <summary>会话号</summary>
    public int SessionID;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    private byte[] customerName;
    
    /// <summary>证件类型</summary>
    public byte IdCardType;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    private byte[] identifiedCardNo;
    
    /// <summary>客户类型</summary>
    public byte CustType;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankAccount;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankPassWord;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountID;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] password;
    
    /// <summary>期货公司流水号</summary>
    public int FutureSerial;
    
    /// <summary>安装编号</summary>
    public int InstallID;
    
    /// <summary>
    /// userID is followed here by the one-byte VerifyCertNoFlag, where the other struct has a
    /// 17-byte buffer. currencyID through operNo then match that struct in order and size but sit
    /// at different offsets.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userID;
    
    /// <summary>验证客户证件号码标志</summary>
    public byte VerifyCertNoFlag;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyID;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
    private byte[] digest;
    
    /// <summary>银行账户类型</summary>
    public byte BankAccType;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    private byte[] deviceID;
    
    /// <summary>期货单位账号类型</summary>
    public byte BankSecuAccType;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
    private byte[] brokerIDByBank;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankSecuAcc;
    
    /// <summary>银行密码标志</summary>
    public byte BankPwdFlag;
    
    /// <summary>期货资金密码核对标志</summary>
    public byte SecuPwdFlag;
    
    /// <summary>
    /// After operNo come RequestID, TID, both amounts and ErrorID, with no longCustomerName between
    /// them as there is in NotifyQueryAccountField.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] operNo;
    
    /// <summary>请求编号</summary>
    public int RequestID;
    
    /// <summary>交易ID</summary>
    public int TID;
    
    /// <summary>银行可用金额</summary>
    public double BankUseAmount;
    
    /// <summary>银行可取金额</summary>
    public double BankFetchAmount;
    
    /// <summary>错误代码</summary>
    public int ErrorID;
    
    /// <summary>
    /// errorMsg and then longCustomerName close the layout; there is no RspInfo member here.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] errorMsg;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
    private byte[] longCustomerName;

    /// <summary>
    /// These use the same conversions as in NotifyQueryAccountField, with ID-cased property names.
    /// There is no VerifyCode property; VerifyCertNoFlag is read and written directly as a byte
    /// field.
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
    public string Digest { get => StringHelper.GetString(digest); set => digest = StringHelper.ToBytes(value, 36); }
    public string DeviceID { get => StringHelper.GetString(deviceID); set => deviceID = StringHelper.ToBytes(value, 3); }
    public string BrokerIDByBank { get => StringHelper.GetString(brokerIDByBank); set => brokerIDByBank = StringHelper.ToBytes(value, 33); }
    public string BankSecuAcc { get => StringHelper.GetString(bankSecuAcc); set => bankSecuAcc = StringHelper.ToBytes(value, 41); }
    public string OperNo { get => StringHelper.GetString(operNo); set => operNo = StringHelper.ToBytes(value, 17); }
    public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }
    /// <summary>
    /// LongCustomerName passes 161, matching the largest buffer in this struct.
    /// </summary>
    public string LongCustomerName { get => StringHelper.GetString(longCustomerName); set => longCustomerName = StringHelper.ToBytes(value, 161); }
}
