/*
 * Holds a bank–futures account opening record as a sequentially laid out struct. Its text fields
 * are fixed-size inline byte buffers, each wrapped by a string property that converts through
 * StringHelper.GetString and StringHelper.ToBytes. Single-byte codes and int identifiers are
 * public fields placed between the buffers. Declaration order fixes the byte layout, so reordering
 * or resizing a field changes every later offset.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 银期开户信息
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct OpenAccountField
{
    /// <summary>
    /// Each buffer must be exactly its SizeConst long when marshaled out, or the marshaler throws;
    /// the setters below pass that same length.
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
    
    /// <summary>性别</summary>
    public byte Gender;
    
    /// <summary>
    /// The one-byte Gender precedes this 21-byte countryCode, which is followed by the one-byte
    /// CustType. Unlike the account query structs, this record carries contact fields from address
    /// through eMail.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] countryCode;
    
    /// <summary>客户类型</summary>
    public byte CustType;
    
    /// <summary>
    /// address is the widest contact buffer at 101 bytes; zipCode uses 7, mobilePhone 21, and
    /// telephone, fax and eMail 41 each.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 101)]
    private byte[] address;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    private byte[] zipCode;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] telephone;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] mobilePhone;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] fax;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] eMail;
    
    /// <summary>资金账户状态</summary>
    public byte MoneyAccountStatus;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankAccount;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankPassWord;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountID;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] password;
    
    /// <summary>安装编号</summary>
    public int InstallID;
    
    /// <summary>验证客户证件号码标志</summary>
    public byte VerifyCertNoFlag;
    
    /// <summary>
    /// currencyID, the one-byte CashExchangeCode and the 36-byte digest are all byte-aligned, so no
    /// padding appears between them.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyID;
    
    /// <summary>汇钞标志</summary>
    public byte CashExchangeCode;
    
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
    /// TID is an int, so after the 17-byte operNo it is aligned up to a 4-byte boundary. userID
    /// comes after TID here, while the account query structs place it before currencyID.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] operNo;
    
    /// <summary>交易ID</summary>
    public int TID;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userID;
    
    /// <summary>错误代码</summary>
    public int ErrorID;
    
    /// <summary>
    /// errorMsg and longCustomerName end the layout; this struct has no RspInfo member.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] errorMsg;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
    private byte[] longCustomerName;

    /// <summary>
    /// Each property passes its buffer's SizeConst to ToBytes, for example 101 for Address and 7
    /// for ZipCode. A change to one number needs the matching change in the field's attribute.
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
    public string CountryCode { get => StringHelper.GetString(countryCode); set => countryCode = StringHelper.ToBytes(value, 21); }
    public string Address { get => StringHelper.GetString(address); set => address = StringHelper.ToBytes(value, 101); }
    public string ZipCode { get => StringHelper.GetString(zipCode); set => zipCode = StringHelper.ToBytes(value, 7); }
    public string Telephone { get => StringHelper.GetString(telephone); set => telephone = StringHelper.ToBytes(value, 41); }
    public string MobilePhone { get => StringHelper.GetString(mobilePhone); set => mobilePhone = StringHelper.ToBytes(value, 21); }
    public string Fax { get => StringHelper.GetString(fax); set => fax = StringHelper.ToBytes(value, 41); }
    public string EMail { get => StringHelper.GetString(eMail); set => eMail = StringHelper.ToBytes(value, 41); }
    public string BankAccount { get => StringHelper.GetString(bankAccount); set => bankAccount = StringHelper.ToBytes(value, 41); }
    public string BankPassWord { get => StringHelper.GetString(bankPassWord); set => bankPassWord = StringHelper.ToBytes(value, 41); }
    public string AccountID { get => StringHelper.GetString(accountID); set => accountID = StringHelper.ToBytes(value, 13); }
    public string Password { get => StringHelper.GetString(password); set => password = StringHelper.ToBytes(value, 41); }
    public string CurrencyID { get => StringHelper.GetString(currencyID); set => currencyID = StringHelper.ToBytes(value, 4); }
    public string Digest { get => StringHelper.GetString(digest); set => digest = StringHelper.ToBytes(value, 36); }
    public string DeviceID { get => StringHelper.GetString(deviceID); set => deviceID = StringHelper.ToBytes(value, 3); }
    public string BrokerIDByBank { get => StringHelper.GetString(brokerIDByBank); set => brokerIDByBank = StringHelper.ToBytes(value, 33); }
    public string BankSecuAcc { get => StringHelper.GetString(bankSecuAcc); set => bankSecuAcc = StringHelper.ToBytes(value, 41); }
    public string OperNo { get => StringHelper.GetString(operNo); set => operNo = StringHelper.ToBytes(value, 17); }
    /// <summary>
    /// Property order has no effect on the marshaled layout; only the order of the private and
    /// public fields above does.
    /// </summary>
    public string UserID { get => StringHelper.GetString(userID); set => userID = StringHelper.ToBytes(value, 16); }
    public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }
    public string LongCustomerName { get => StringHelper.GetString(longCustomerName); set => longCustomerName = StringHelper.ToBytes(value, 161); }
}
