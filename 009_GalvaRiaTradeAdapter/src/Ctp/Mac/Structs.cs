/*
 * Managed mirrors of fixed-size native records passed across interop. Each struct keeps its text
 * fields as private byte arrays that are marshaled inline at a set length, and keeps its numeric
 * fields as plain public members. Public string properties convert between those arrays and
 * strings through StringHelper. Each setter passes the same length as its field's SizeConst, so
 * the array it stores matches the native slot. No StructLayout attribute is given, so C# lays
 * these structs out sequentially: declaration order and alignment padding decide each field's
 * native offset.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// Every field here is a byte array, so the native layout has no padding: 11+13+41+41+4 gives 110
/// bytes in declaration order. A struct made with default holds null arrays until each property is
/// set.
/// </summary>
public struct TradingAccountPasswordUpdateField
{
    /// <summary>
    /// Reordering or resizing any of these declarations shifts every later offset, and the record
    /// would no longer match its native counterpart.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] accountId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)] private byte[] oldPassword;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)] private byte[] newPassword;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] private byte[] currencyId;
    /// <summary>
    /// The length passed to ToBytes must equal the field's SizeConst. If a setter used 12 while the
    /// attribute says 11, the stored array and the marshaled slot would disagree.
    /// </summary>
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
    public string OldPassword { get => StringHelper.GetString(oldPassword); set => oldPassword = StringHelper.ToBytes(value, 41); }
    public string NewPassword { get => StringHelper.GetString(newPassword); set => newPassword = StringHelper.ToBytes(value, 41); }
    public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
}

/// <summary>
/// This struct has the same shape as the account variant above, but uses a 16-byte user slot and
/// has no currency field. That makes 11+16+41+41, or 109 bytes, all byte arrays with no padding.
/// </summary>
public struct UserPasswordUpdateField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] userId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)] private byte[] oldPassword;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)] private byte[] newPassword;
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    public string OldPassword { get => StringHelper.GetString(oldPassword); set => oldPassword = StringHelper.ToBytes(value, 41); }
    public string NewPassword { get => StringHelper.GetString(newPassword); set => newPassword = StringHelper.ToBytes(value, 41); }
}

/// <summary>
/// The byte-array fields are followed by a short and an int, so alignment matters from the middle
/// of this struct onward.
/// </summary>
public struct TradingNoticeInfoField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] brokerID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] investorID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] sendTime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 501)] private byte[] fieldContent;
    /// <summary>
    /// The four arrays end at offset 11+13+9+501 = 534. The short fits at 534 because that offset
    /// is even, and it ends at 536. SequenceNo then starts at 536, which is already 4-aligned.
    /// Because of that alignment, inserting a field before these changes where both land.
    /// </summary>
    public short SequenceSeries;
    public int SequenceNo;
    /// <summary>
    /// This field follows the int at offset 540 and ends at 557, which makes it the last member.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] private byte[] investUnitID;
    public string BrokerID { get => StringHelper.GetString(brokerID); set => brokerID = StringHelper.ToBytes(value, 11); }
    public string InvestorID { get => StringHelper.GetString(investorID); set => investorID = StringHelper.ToBytes(value, 13); }
    public string SendTime { get => StringHelper.GetString(sendTime); set => sendTime = StringHelper.ToBytes(value, 9); }
    public string FieldContent { get => StringHelper.GetString(fieldContent); set => fieldContent = StringHelper.ToBytes(value, 501); }
    public string InvestUnitID { get => StringHelper.GetString(investUnitID); set => investUnitID = StringHelper.ToBytes(value, 17); }
}

/// <summary>
/// The two integer members split the text arrays, so padding appears before each of them.
/// </summary>
public struct UserSystemInfoField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] userId;
    /// <summary>
    /// The first two arrays end at 27, so one padding byte puts this int at 28. The
    /// ClientSystemInfo setter does not touch this field. A caller that sets the text and relies on
    /// the length must set this value as well.
    /// </summary>
    public int ClientSystemInfoLen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 273)] private byte[] clientSystemInfo;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] reserve1;
    /// <summary>
    /// The arrays before this field end at 28+4+273+16 = 321. Three padding bytes then put
    /// ClientIpPort at 324.
    /// </summary>
    public int ClientIpPort;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] clientLoginTime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] private byte[] clientAppId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] private byte[] clientPublicIp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 151)] private byte[] clientLoginRemark;
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    public string ClientSystemInfo { get => StringHelper.GetString(clientSystemInfo); set => clientSystemInfo = StringHelper.ToBytes(value, 273); }
    /// <summary>
    /// This property round-trips its 16-byte slot like any other text field, so the declared size
    /// is kept even where the content is not otherwise used here.
    /// </summary>
    public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 16); }
    public string ClientLoginTime { get => StringHelper.GetString(clientLoginTime); set => clientLoginTime = StringHelper.ToBytes(value, 9); }
    public string ClientAppId { get => StringHelper.GetString(clientAppId); set => clientAppId = StringHelper.ToBytes(value, 33); }
    public string ClientPublicIp { get => StringHelper.GetString(clientPublicIp); set => clientPublicIp = StringHelper.ToBytes(value, 33); }
    public string ClientLoginRemark { get => StringHelper.GetString(clientLoginRemark); set => clientLoginRemark = StringHelper.ToBytes(value, 151); }
}

/// <summary>
/// This is the largest record in the file. It mixes text arrays, single bytes, ints and doubles,
/// and it ends with a nested RspInfoField embedded by value.
/// </summary>
public struct TransferSerialField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] private byte[] tradeCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] private byte[] bankId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] private byte[] bankBranchId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)] private byte[] brokerBranchId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] tradeDate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] tradeTime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] bankSerial;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] private byte[] tradingDay;
    /// <summary>
    /// The nine leading arrays total 7+4+5+11+31+9+9+13+9 = 98 bytes. Two padding bytes put
    /// PlateSerial at 100, and it ends at 104.
    /// </summary>
    public int PlateSerial;
    /// <summary>
    /// This is a single raw byte at 104, with no string property wrapping it. SessionId that
    /// follows is padded up to 108.
    /// </summary>
    public byte LastFragment;
    public int SessionId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] accountId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)] private byte[] bankAccount;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] private byte[] investorId;
    /// <summary>
    /// These type and flag members stay as raw bytes. Callers read and write the byte value
    /// directly, with no conversion here.
    /// </summary>
    public byte BankAccType;
    public byte FutureAccType;
    public int FutureSerial;
    public byte IdCardType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)] private byte[] identifiedCardNo;
    /// <summary>
    /// By the running count, identifiedCardNo ends at 240, which is a multiple of 8. The three
    /// doubles therefore need no padding and occupy 240 to 264.
    /// </summary>
    public double TradeAmount;
    public double CustFee;
    public double BrokerFee;
    public byte AvailabilityFlag;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] private byte[] operatorCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)] private byte[] bankNewAccount;
    public int ErrorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] private byte[] errorMsg;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] private byte[] currencyId;
    /// <summary>
    /// The nested struct is marshaled inline as part of this record, so its own size and alignment
    /// set the total length. Its layout must stay in step with how the native side defines it.
    /// </summary>
    public RspInfoField RspInfo;
    public string TradeCode { get => StringHelper.GetString(tradeCode); set => tradeCode = StringHelper.ToBytes(value, 7); }
    public string BankId { get => StringHelper.GetString(bankId); set => bankId = StringHelper.ToBytes(value, 4); }
    public string BankBranchId { get => StringHelper.GetString(bankBranchId); set => bankBranchId = StringHelper.ToBytes(value, 5); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string BrokerBranchId { get => StringHelper.GetString(brokerBranchId); set => brokerBranchId = StringHelper.ToBytes(value, 31); }
    public string TradeDate { get => StringHelper.GetString(tradeDate); set => tradeDate = StringHelper.ToBytes(value, 9); }
    public string TradeTime { get => StringHelper.GetString(tradeTime); set => tradeTime = StringHelper.ToBytes(value, 9); }
    public string BankSerial { get => StringHelper.GetString(bankSerial); set => bankSerial = StringHelper.ToBytes(value, 13); }
    public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
    public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
    public string BankAccount { get => StringHelper.GetString(bankAccount); set => bankAccount = StringHelper.ToBytes(value, 41); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string IdentifiedCardNo { get => StringHelper.GetString(identifiedCardNo); set => identifiedCardNo = StringHelper.ToBytes(value, 51); }
    public string OperatorCode { get => StringHelper.GetString(operatorCode); set => operatorCode = StringHelper.ToBytes(value, 17); }
    public string BankNewAccount { get => StringHelper.GetString(bankNewAccount); set => bankNewAccount = StringHelper.ToBytes(value, 41); }
    /// <summary>
    /// The error text is stored separately from the ErrorId number. Setting one does not change the
    /// other, so callers keep the two consistent themselves.
    /// </summary>
    public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }
    public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
}
