using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 查资金账户
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ReqQueryAccountField
{
    /// <summary>
    /// 业务功能码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    private byte[] tradeCode;

    /// <summary>
    /// 银行代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] bankId;

    /// <summary>
    /// 银行分支机构代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    private byte[] bankBranchId;

    /// <summary>
    /// 期商代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;

    /// <summary>
    /// 期商分支机构代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] brokerBranchId;

    /// <summary>
    /// 交易日期
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradeDate;

    /// <summary>
    /// 交易时间
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradeTime;

    /// <summary>
    /// 银行流水号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] bankSerial;

    /// <summary>
    /// 交易系统日期
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;

    /// <summary>
    /// 银期平台消息流水号
    /// </summary>
    public int PlateSerial;

    /// <summary>
    /// 最后分片标志
    /// </summary>
    public byte LastFragment;

    /// <summary>
    /// 会话号
    /// </summary>
    public int SessionId;

    /// <summary>
    /// 客户姓名
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    private byte[] customerName;

    /// <summary>
    /// 证件类型
    /// </summary>
    public byte IdCardType;

    /// <summary>
    /// 证件号码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
    private byte[] identifiedCardNo;

    /// <summary>
    /// 客户类型
    /// </summary>
    public byte CustType;

    /// <summary>
    /// 银行帐号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankAccount;

    /// <summary>
    /// 银行密码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankPassWord;

    /// <summary>
    /// 期货帐号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountId;

    /// <summary>
    /// 期货密码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] password;

    /// <summary>
    /// 期货公司流水号
    /// </summary>
    public int FutureSerial;

    /// <summary>
    /// 安装编号
    /// </summary>
    public int InstallId;

    /// <summary>
    /// 用户标识
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userId;

    /// <summary>
    /// 验证客户证件号码标志
    /// </summary>
    public byte VerifyCertNoFlag;

    /// <summary>
    /// 币种代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyId;

    /// <summary>
    /// 摘要信息
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
    private byte[] digest;

    /// <summary>
    /// 银行帐号类型
    /// </summary>
    public byte BankAccType;

    /// <summary>
    /// 渠道标志
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    private byte[] deviceId;

    /// <summary>
    /// 期货单位帐号类型
    /// </summary>
    public byte BankSecuAccType;

    /// <summary>
    /// 期货公司银行编码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
    private byte[] brokerIdByBank;

    /// <summary>
    /// 期货单位帐号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankSecuAcc;

    /// <summary>
    /// 银行密码标志
    /// </summary>
    public byte BankPwdFlag;

    /// <summary>
    /// 期货资金密码核对标志
    /// </summary>
    public byte SecuPwdFlag;

    /// <summary>
    /// 交易柜员
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] operNo;

    /// <summary>
    /// 请求编号
    /// </summary>
    public int RequestId;

    /// <summary>
    /// 交易ID
    /// </summary>
    public int TId;

    /// <summary>
    /// 长客户姓名
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
    private byte[] longCustomerName;

    /// <summary>
    /// 业务功能码
    /// </summary>
    public string TradeCode { get { return StringHelper.GetString(tradeCode); } set { tradeCode = StringHelper.ToBytes(value, 7); } }
    /// <summary>
    /// 银行代码
    /// </summary>
    public string BankId { get { return StringHelper.GetString(bankId); } set { bankId = StringHelper.ToBytes(value, 4); } }
    /// <summary>
    /// 银行分支机构代码
    /// </summary>
    public string BankBranchId { get { return StringHelper.GetString(bankBranchId); } set { bankBranchId = StringHelper.ToBytes(value, 5); } }
    /// <summary>
    /// 期商代码
    /// </summary>
    public string BrokerId { get { return StringHelper.GetString(brokerId); } set { brokerId = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// 期商分支机构代码
    /// </summary>
    public string BrokerBranchId { get { return StringHelper.GetString(brokerBranchId); } set { brokerBranchId = StringHelper.ToBytes(value, 31); } }
    /// <summary>
    /// 交易日期
    /// </summary>
    public string TradeDate { get { return StringHelper.GetString(tradeDate); } set { tradeDate = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 交易时间
    /// </summary>
    public string TradeTime { get { return StringHelper.GetString(tradeTime); } set { tradeTime = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 银行流水号
    /// </summary>
    public string BankSerial { get { return StringHelper.GetString(bankSerial); } set { bankSerial = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 交易系统日期
    /// </summary>
    public string TradingDay { get { return StringHelper.GetString(tradingDay); } set { tradingDay = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 客户姓名
    /// </summary>
    public string CustomerName { get { return StringHelper.GetString(customerName); } set { customerName = StringHelper.ToBytes(value, 51); } }
    /// <summary>
    /// 证件号码
    /// </summary>
    public string IdentifiedCardNo { get { return StringHelper.GetString(identifiedCardNo); } set { identifiedCardNo = StringHelper.ToBytes(value, 51); } }
    /// <summary>
    /// 银行帐号
    /// </summary>
    public string BankAccount { get { return StringHelper.GetString(bankAccount); } set { bankAccount = StringHelper.ToBytes(value, 41); } }
    /// <summary>
    /// 银行密码
    /// </summary>
    public string BankPassWord { get { return StringHelper.GetString(bankPassWord); } set { bankPassWord = StringHelper.ToBytes(value, 41); } }
    /// <summary>
    /// 期货帐号
    /// </summary>
    public string AccountId { get { return StringHelper.GetString(accountId); } set { accountId = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 期货密码
    /// </summary>
    public string Password { get { return StringHelper.GetString(password); } set { password = StringHelper.ToBytes(value, 41); } }
    /// <summary>
    /// 用户标识
    /// </summary>
    public string UserId { get { return StringHelper.GetString(userId); } set { userId = StringHelper.ToBytes(value, 16); } }
    /// <summary>
    /// 币种代码
    /// </summary>
    public string CurrencyId { get { return StringHelper.GetString(currencyId); } set { currencyId = StringHelper.ToBytes(value, 4); } }
    /// <summary>
    /// 摘要信息
    /// </summary>
    public string Digest { get { return StringHelper.GetString(digest); } set { digest = StringHelper.ToBytes(value, 36); } }
    /// <summary>
    /// 渠道标志
    /// </summary>
    public string DeviceId { get { return StringHelper.GetString(deviceId); } set { deviceId = StringHelper.ToBytes(value, 3); } }
    /// <summary>
    /// 期货公司银行编码
    /// </summary>
    public string BrokerIdByBank { get { return StringHelper.GetString(brokerIdByBank); } set { brokerIdByBank = StringHelper.ToBytes(value, 33); } }
    /// <summary>
    /// 期货单位帐号
    /// </summary>
    public string BankSecuAcc { get { return StringHelper.GetString(bankSecuAcc); } set { bankSecuAcc = StringHelper.ToBytes(value, 41); } }
    /// <summary>
    /// 交易柜员
    /// </summary>
    public string OperNo { get { return StringHelper.GetString(operNo); } set { operNo = StringHelper.ToBytes(value, 17); } }
    /// <summary>
    /// 长客户姓名
    /// </summary>
    public string LongCustomerName { get { return StringHelper.GetString(longCustomerName); } set { longCustomerName = StringHelper.ToBytes(value, 161); } }
}
