/*
 * Declares managed mirrors of native trading-API records for sequential marshaling: broker trading
 * parameters, an exchange bulletin, account-cancellation and bank-account-change records, and an
 * account token. Each struct keeps text as private fixed-length byte arrays sized by MarshalAs
 * ByValArray, and one-character codes and integers as public byte and int fields. Because the
 * layout is sequential, the declared field order alone fixes each native byte offset. Public
 * string properties have no backing fields of their own. Every read goes through
 * StringHelper.GetString and every write through StringHelper.ToBytes, using the same length as
 * that array's SizeConst, so property values and marshaled bytes share the same arrays.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 经纪公司交易参数
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct BrokerTradingParamsFieldMac
{
    /// <summary>
    /// 经纪公司代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;

    /// <summary>
    /// 投资者代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;

    /// <summary>
    /// 保证金价格类型 (THOST_FTDC_MPT_PreSettlementPrice='1' 等)
    /// </summary>
    public byte MarginPriceType;

    /// <summary>
    /// 盈亏算法 (THOST_FTDC_AG_All='1' 等)
    /// </summary>
    public byte Algorithm;

    /// <summary>
    /// 可用是否包含平仓盈利 (THOST_FTDC_AIC_NotInclude='0' 等)
    /// </summary>
    public byte AvailIncludeCloseProfit;

    /// <summary>
    /// 币种代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyId;

    /// <summary>
    /// 权力金价格类型 (THOST_FTDC_TPT_PreSettlementPrice='1' 等)
    /// </summary>
    public byte OptionRoyaltyPriceType;

    /// <summary>
    /// 投资者帐号（资金帐号）
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountId;

    /// <summary>
    /// 响应信息
    /// </summary>
    public RspInfoField RspInfo;

    /// <summary>
    /// Adding or moving these properties never shifts the native layout, because only fields count
    /// toward it. Before RspInfo the fields occupy 45 bytes (11+13+1+1+1+4+1+13), plus whatever
    /// padding RspInfoField's alignment requires.
    /// </summary>
    public string BrokerId 
    { 
        // In a default instance brokerId is still null, because default(struct) leaves array
        // fields unset until a setter or the marshaler fills them. The result then depends on how
        // GetString treats null.
        get => StringHelper.GetString(brokerId);
        // The length 11 repeats the field's SizeConst, and the two must change together, because
        // the marshaler rejects an embedded ByValArray shorter than its declared size.
        set => brokerId = StringHelper.ToBytes(value, 11);
    }

    /// <summary>
    /// The investor code has a 13-byte buffer, the same width the account buffer uses.
    /// </summary>
    public string InvestorId 
    { 
        get => StringHelper.GetString(investorId);
        // This is a struct, so the assignment reaches only the instance it runs on. Setting it
        // through a temporary, such as a value returned from a method, leaves the caller's copy
        // unchanged.
        set => investorId = StringHelper.ToBytes(value, 13);
    }

    /// <summary>
    /// The currency buffer is only 4 bytes and sits between AvailIncludeCloseProfit and
    /// OptionRoyaltyPriceType, at offset 27 through 30.
    /// </summary>
    public string CurrencyId 
    { 
        get => StringHelper.GetString(currencyId);
        set => currencyId = StringHelper.ToBytes(value, 4);
    }

    /// <summary>
    /// The account buffer is the last array before the embedded RspInfo struct. It starts at offset
    /// 32, after the one-byte OptionRoyaltyPriceType, and ends at 45.
    /// </summary>
    public string AccountId 
    { 
        get => StringHelper.GetString(accountId);
        set => accountId = StringHelper.ToBytes(value, 13);
    }
}

/// <summary>
/// 交易所公告格式化为Mac平台的C结构体
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct BulletinField
{
    /// <summary>
    /// 交易所代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeID;

    /// <summary>
    /// 交易日
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;

    /// <summary>
    /// 公告ID
    /// </summary>
    public int BulletinID;

    /// <summary>
    /// 序列号
    /// </summary>
    public int SequenceNo;

    /// <summary>
    /// 新闻类型
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    private byte[] newsType;

    /// <summary>
    /// 新闻紧急度
    /// </summary>
    public byte NewsUrgency;

    /// <summary>
    /// 发送时间
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] sendTime;

    /// <summary>
    /// 消息摘要
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] @abstract;

    /// <summary>
    /// 消息发送者
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] comeFrom;

    /// <summary>
    /// 消息内容
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 501)]
    private byte[] content;

    /// <summary>
    /// WEB地址
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 201)]
    private byte[] uRLLink;

    /// <summary>
    /// 市场ID
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] marketID;

    /// <summary>
    /// Traced layout: the two 9-byte text fields end at offset 18, so BulletinID aligns up to 20
    /// and SequenceNo takes 24 through 27. The int fields force padding that a byte-by-byte sum
    /// would miss.
    /// </summary>
    public string ExchangeID 
    { 
        get => StringHelper.GetString(exchangeID);
        set => exchangeID = StringHelper.ToBytes(value, 9);
    }

    /// <summary>
    /// This buffer shares the 9-byte width used for trading days in the other structs in this file.
    /// </summary>
    public string TradingDay 
    { 
        get => StringHelper.GetString(tradingDay);
        set => tradingDay = StringHelper.ToBytes(value, 9);
    }

    /// <summary>
    /// The 3-byte news type buffer sits at offset 28 through 30. The one-byte NewsUrgency at 31
    /// then makes sendTime start exactly at 32.
    /// </summary>
    public string NewsType 
    { 
        get => StringHelper.GetString(newsType);
        set => newsType = StringHelper.ToBytes(value, 3);
    }

    public string SendTime 
    { 
        get => StringHelper.GetString(sendTime);
        set => sendTime = StringHelper.ToBytes(value, 9);
    }

    public string Abstract 
    { 
        get => StringHelper.GetString(@abstract);
        set => @abstract = StringHelper.ToBytes(value, 81);
    }

    public string ComeFrom 
    { 
        get => StringHelper.GetString(comeFrom);
        set => comeFrom = StringHelper.ToBytes(value, 21);
    }

    /// <summary>
    /// The content buffer, at 501 bytes, is the largest in this struct. It runs from offset 143 to
    /// 643, right after the 81-byte abstract and the 21-byte sender.
    /// </summary>
    public string Content 
    { 
        get => StringHelper.GetString(content);
        set => content = StringHelper.ToBytes(value, 501);
    }

    /// <summary>
    /// The 201-byte buffer starts at offset 644, right after content, so it ends at 844.
    /// </summary>
    public string URLLink 
    { 
        get => StringHelper.GetString(uRLLink);
        set => uRLLink = StringHelper.ToBytes(value, 201);
    }

    /// <summary>
    /// The market buffer is the struct's final field. It runs from 845 to 875, giving a native size
    /// of 876, which is already a multiple of the 4-byte int alignment.
    /// </summary>
    public string MarketID 
    { 
        get => StringHelper.GetString(marketID);
        set => marketID = StringHelper.ToBytes(value, 31);
    }
}

/// <summary>
/// 账户销户结构体格式化为Mac平台的C结构体
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct CancelAccountField
{
    /// <summary>
    /// 交易代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    private byte[] tradeCode;

    /// <summary>
    /// 银行代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] bankID;

    /// <summary>
    /// 银行分支代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    private byte[] bankBranchID;

    /// <summary>
    /// 期货公司代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerID;

    /// <summary>
    /// 期货公司分支机构代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] brokerBranchID;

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
    public int SessionID;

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
    /// 性别
    /// </summary>
    public byte Gender;

    /// <summary>
    /// 国家代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] countryCode;

    /// <summary>
    /// 客户类型
    /// </summary>
    public byte CustType;

    /// <summary>
    /// 地址
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 101)]
    private byte[] address;

    /// <summary>
    /// 邮编
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    private byte[] zipCode;

    /// <summary>
    /// 电话号码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] telephone;

    /// <summary>
    /// 手机
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] mobilePhone;

    /// <summary>
    /// 传真
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] fax;

    /// <summary>
    /// 电子邮件
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] eMail;

    /// <summary>
    /// 资金账户状态
    /// </summary>
    public byte MoneyAccountStatus;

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
    /// 投资者帐号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountID;

    /// <summary>
    /// 期货密码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] password;

    /// <summary>
    /// 期货公司安装编码
    /// </summary>
    public int InstallID;

    /// <summary>
    /// 验证客户证件号码标志
    /// </summary>
    public byte VerifyCertNoFlag;

    /// <summary>
    /// 币种代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyID;

    /// <summary>
    /// 汇钞标志
    /// </summary>
    public byte CashExchangeCode;

    /// <summary>
    /// This 36-byte buffer has no doc comment and is exposed through the Digest property. It sits
    /// between CashExchangeCode and BankAccType, and in ChangeAccountField the same-named buffer
    /// follows TID instead.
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
    private byte[] deviceID;

    /// <summary>
    /// 证券资金账号类型
    /// </summary>
    public byte BankSecuAccType;

    /// <summary>
    /// 期货公司银行编码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
    private byte[] brokerIDByBank;

    /// <summary>
    /// 证券资金账号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] bankSecuAcc;

    /// <summary>
    /// 银行密码标志
    /// </summary>
    public byte BankPwdFlag;

    /// <summary>
    /// 证券资金密码标志
    /// </summary>
    public byte SecuPwdFlag;

    /// <summary>
    /// 交易柜员
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] operNo;

    /// <summary>
    /// 交易ID
    /// </summary>
    public int TID;

    /// <summary>
    /// 用户标识
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userID;

    /// <summary>
    /// 错误代码
    /// </summary>
    public int ErrorID;

    /// <summary>
    /// 错误信息
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] errorMsg;

    /// <summary>
    /// 长客户名
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
    private byte[] longCustomerName;

    // Properties to handle byte array conversions
    public string TradeCode 
    { 
        // Traced layout for this struct: the first nine text buffers (7+4+5+11+31+9+9+13+9) fill
        // 98 bytes, so PlateSerial aligns to 100. LastFragment then takes 104, and SessionID
        // aligns to 108.
        get => StringHelper.GetString(tradeCode);
        set => tradeCode = StringHelper.ToBytes(value, 7);
    }

    public string BankID 
    { 
        get => StringHelper.GetString(bankID);
        set => bankID = StringHelper.ToBytes(value, 4);
    }

    public string BankBranchID 
    { 
        get => StringHelper.GetString(bankBranchID);
        set => bankBranchID = StringHelper.ToBytes(value, 5);
    }

    /// <summary>
    /// In this struct the broker code is 11 bytes, as it is in every other struct in this file.
    /// </summary>
    public string BrokerID 
    { 
        get => StringHelper.GetString(brokerID);
        set => brokerID = StringHelper.ToBytes(value, 11);
    }

    public string BrokerBranchID 
    { 
        get => StringHelper.GetString(brokerBranchID);
        set => brokerBranchID = StringHelper.ToBytes(value, 31);
    }

    public string TradeDate 
    { 
        get => StringHelper.GetString(tradeDate);
        set => tradeDate = StringHelper.ToBytes(value, 9);
    }

    public string TradeTime 
    { 
        get => StringHelper.GetString(tradeTime);
        set => tradeTime = StringHelper.ToBytes(value, 9);
    }

    public string BankSerial 
    { 
        get => StringHelper.GetString(bankSerial);
        set => bankSerial = StringHelper.ToBytes(value, 13);
    }

    public string TradingDay 
    { 
        get => StringHelper.GetString(tradingDay);
        set => tradingDay = StringHelper.ToBytes(value, 9);
    }

    /// <summary>
    /// The 51-byte customer name and the 161-byte LongCustomerName are independent buffers. Writing
    /// one never updates the other, so callers must set each one they need.
    /// </summary>
    public string CustomerName 
    { 
        get => StringHelper.GetString(customerName);
        set => customerName = StringHelper.ToBytes(value, 51);
    }

    /// <summary>
    /// The identity number is held as text in its own 51-byte buffer, separate from the one-byte
    /// IdCardType field.
    /// </summary>
    public string IdentifiedCardNo 
    { 
        get => StringHelper.GetString(identifiedCardNo);
        set => identifiedCardNo = StringHelper.ToBytes(value, 51);
    }

    public string CountryCode 
    { 
        get => StringHelper.GetString(countryCode);
        set => countryCode = StringHelper.ToBytes(value, 21);
    }

    public string Address 
    { 
        get => StringHelper.GetString(address);
        set => address = StringHelper.ToBytes(value, 101);
    }

    public string ZipCode 
    { 
        get => StringHelper.GetString(zipCode);
        set => zipCode = StringHelper.ToBytes(value, 7);
    }

    public string Telephone 
    { 
        get => StringHelper.GetString(telephone);
        set => telephone = StringHelper.ToBytes(value, 41);
    }

    public string MobilePhone 
    { 
        get => StringHelper.GetString(mobilePhone);
        set => mobilePhone = StringHelper.ToBytes(value, 21);
    }

    public string Fax 
    { 
        get => StringHelper.GetString(fax);
        set => fax = StringHelper.ToBytes(value, 41);
    }

    public string EMail 
    { 
        get => StringHelper.GetString(eMail);
        set => eMail = StringHelper.ToBytes(value, 41);
    }

    /// <summary>
    /// The bank account and the two bank and futures passwords each use 41-byte buffers, while
    /// AccountID uses only 13.
    /// </summary>
    public string BankAccount 
    { 
        get => StringHelper.GetString(bankAccount);
        set => bankAccount = StringHelper.ToBytes(value, 41);
    }

    /// <summary>
    /// The property keeps the field's PassWord spelling. It reads and writes the same 41-byte
    /// buffer the marshaler copies, with no other handling in this struct.
    /// </summary>
    public string BankPassWord 
    { 
        get => StringHelper.GetString(bankPassWord);
        set => bankPassWord = StringHelper.ToBytes(value, 41);
    }

    public string AccountID 
    { 
        get => StringHelper.GetString(accountID);
        set => accountID = StringHelper.ToBytes(value, 13);
    }

    public string Password 
    { 
        get => StringHelper.GetString(password);
        set => password = StringHelper.ToBytes(value, 41);
    }

    public string CurrencyID 
    { 
        get => StringHelper.GetString(currencyID);
        set => currencyID = StringHelper.ToBytes(value, 4);
    }

    /// <summary>
    /// The Digest property reads and writes the buffer that carries no doc comment. Its length of
    /// 36 must stay equal to that field's SizeConst.
    /// </summary>
    public string Digest 
    { 
        get => StringHelper.GetString(digest);
        set => digest = StringHelper.ToBytes(value, 36);
    }

    /// <summary>
    /// The channel buffer is only 3 bytes wide, and the one-byte BankSecuAccType field follows it
    /// directly.
    /// </summary>
    public string DeviceID 
    { 
        get => StringHelper.GetString(deviceID);
        set => deviceID = StringHelper.ToBytes(value, 3);
    }

    public string BrokerIDByBank 
    { 
        get => StringHelper.GetString(brokerIDByBank);
        set => brokerIDByBank = StringHelper.ToBytes(value, 33);
    }

    public string BankSecuAcc 
    { 
        get => StringHelper.GetString(bankSecuAcc);
        set => bankSecuAcc = StringHelper.ToBytes(value, 41);
    }

    /// <summary>
    /// The operator buffer is 17 bytes and is followed by the int TID, so the layout may insert
    /// padding before that field.
    /// </summary>
    public string OperNo 
    { 
        get => StringHelper.GetString(operNo);
        set => operNo = StringHelper.ToBytes(value, 17);
    }

    /// <summary>
    /// The user buffer is 16 bytes wide, and the int ErrorID field comes right after it.
    /// </summary>
    public string UserID 
    { 
        get => StringHelper.GetString(userID);
        set => userID = StringHelper.ToBytes(value, 16);
    }

    public string ErrorMsg 
    { 
        get => StringHelper.GetString(errorMsg);
        set => errorMsg = StringHelper.ToBytes(value, 81);
    }

    /// <summary>
    /// This is the last field of CancelAccountField. Its 161 must stay in step with its SizeConst,
    /// like every other buffer.
    /// </summary>
    public string LongCustomerName 
    { 
        get => StringHelper.GetString(longCustomerName);
        set => longCustomerName = StringHelper.ToBytes(value, 161);
    }
}

/// <summary>
/// 保证金监控中心资金账户令牌格式化为Mac平台的C结构体
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct CFMMCTradingAccountTokenField
{
    /// <summary>
    /// 经纪公司代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerID;

    /// <summary>
    /// 参与者代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] participantID;

    /// <summary>
    /// 投资者帐号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountID;

    /// <summary>
    /// 密钥编号
    /// </summary>
    public int KeyID;

    /// <summary>
    /// 动态密钥
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] token;

    /// <summary>
    /// Traced layout: brokerID, participantID and accountID take 11+11+13 = 35 bytes, so KeyID
    /// aligns to offset 36 after one padding byte. The token then occupies 40 through 60, and the
    /// total size rounds up to 64.
    /// </summary>
    public string BrokerID 
    { 
        get => StringHelper.GetString(brokerID);
        set => brokerID = StringHelper.ToBytes(value, 11);
    }

    /// <summary>
    /// The participant code uses the same 11-byte width as the broker code that comes before it.
    /// </summary>
    public string ParticipantID 
    { 
        get => StringHelper.GetString(participantID);
        set => participantID = StringHelper.ToBytes(value, 11);
    }

    public string AccountID 
    { 
        get => StringHelper.GetString(accountID);
        set => accountID = StringHelper.ToBytes(value, 13);
    }

    /// <summary>
    /// The token buffer is the last field, 21 bytes wide, placed after the int KeyID.
    /// </summary>
    public string Token 
    { 
        get => StringHelper.GetString(token);
        set => token = StringHelper.ToBytes(value, 21);
    }
}

/// <summary>
/// 银期变更银行账户信息格式化为Mac平台的C结构体
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct ChangeAccountField
{
    /// <summary>
    /// 交易代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    private byte[] tradeCode;

    /// <summary>
    /// 银行代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] bankID;

    /// <summary>
    /// 银行分支代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    private byte[] bankBranchID;

    /// <summary>
    /// 期货经纪公司代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerID;

    /// <summary>
    /// 期货经纪公司分支机构代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] brokerBranchID;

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
    public int SessionID;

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
    /// 性别
    /// </summary>
    public byte Gender;

    /// <summary>
    /// 国家代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] countryCode;

    /// <summary>
    /// 客户类型
    /// </summary>
    public byte CustType;

    /// <summary>
    /// 地址
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 101)]
    private byte[] address;

    /// <summary>
    /// 邮编
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    private byte[] zipCode;

    /// <summary>
    /// 电话号码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] telephone;

    /// <summary>
    /// 手机
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] mobilePhone;

    /// <summary>
    /// 传真
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] fax;

    /// <summary>
    /// 电子邮件
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] eMail;

    /// <summary>
    /// 资金账户状态
    /// </summary>
    public byte MoneyAccountStatus;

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
    /// 新银行帐号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] newBankAccount;

    /// <summary>
    /// 新银行密码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] newBankPassWord;

    /// <summary>
    /// 投资者帐号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] accountID;

    /// <summary>
    /// 期货密码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] password;

    /// <summary>
    /// 银行帐号类型
    /// </summary>
    public byte BankAccType;

    /// <summary>
    /// 期货公司安装编码
    /// </summary>
    public int InstallID;

    /// <summary>
    /// 验证客户证件号码标志
    /// </summary>
    public byte VerifyCertNoFlag;

    /// <summary>
    /// 币种代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] currencyID;

    /// <summary>
    /// 期货公司银行编码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
    private byte[] brokerIDByBank;

    /// <summary>
    /// 银行密码标志
    /// </summary>
    public byte BankPwdFlag;

    /// <summary>
    /// 证券资金密码标志
    /// </summary>
    public byte SecuPwdFlag;

    /// <summary>
    /// 交易ID
    /// </summary>
    public int TID;

    /// <summary>
    /// 摘要
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
    private byte[] digest;

    /// <summary>
    /// 错误代码
    /// </summary>
    public int ErrorID;

    /// <summary>
    /// 错误信息
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] errorMsg;

    /// <summary>
    /// 长客户名
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
    private byte[] longCustomerName;

    /// <summary>
    /// This struct matches CancelAccountField field for field through bankPassWord, so offsets
    /// agree up to that point, with SessionID at 108. After that the two diverge, so fields or
    /// offsets cannot be copied between them.
    /// </summary>
    public string TradeCode 
    { 
        get => StringHelper.GetString(tradeCode);
        set => tradeCode = StringHelper.ToBytes(value, 7);
    }

    public string BankID 
    { 
        get => StringHelper.GetString(bankID);
        set => bankID = StringHelper.ToBytes(value, 4);
    }

    public string BankBranchID 
    { 
        get => StringHelper.GetString(bankBranchID);
        set => bankBranchID = StringHelper.ToBytes(value, 5);
    }

    /// <summary>
    /// In this struct, as in the others in this file, the broker code buffer is 11 bytes.
    /// </summary>
    public string BrokerID 
    { 
        get => StringHelper.GetString(brokerID);
        set => brokerID = StringHelper.ToBytes(value, 11);
    }

    public string BrokerBranchID 
    { 
        get => StringHelper.GetString(brokerBranchID);
        set => brokerBranchID = StringHelper.ToBytes(value, 31);
    }

    public string TradeDate 
    { 
        get => StringHelper.GetString(tradeDate);
        set => tradeDate = StringHelper.ToBytes(value, 9);
    }

    public string TradeTime 
    { 
        get => StringHelper.GetString(tradeTime);
        set => tradeTime = StringHelper.ToBytes(value, 9);
    }

    public string BankSerial 
    { 
        get => StringHelper.GetString(bankSerial);
        set => bankSerial = StringHelper.ToBytes(value, 13);
    }

    public string TradingDay 
    { 
        get => StringHelper.GetString(tradingDay);
        set => tradingDay = StringHelper.ToBytes(value, 9);
    }

    public string CustomerName 
    { 
        get => StringHelper.GetString(customerName);
        set => customerName = StringHelper.ToBytes(value, 51);
    }

    public string IdentifiedCardNo 
    { 
        get => StringHelper.GetString(identifiedCardNo);
        set => identifiedCardNo = StringHelper.ToBytes(value, 51);
    }

    public string CountryCode 
    { 
        get => StringHelper.GetString(countryCode);
        set => countryCode = StringHelper.ToBytes(value, 21);
    }

    public string Address 
    { 
        get => StringHelper.GetString(address);
        set => address = StringHelper.ToBytes(value, 101);
    }

    public string ZipCode 
    { 
        get => StringHelper.GetString(zipCode);
        set => zipCode = StringHelper.ToBytes(value, 7);
    }

    public string Telephone 
    { 
        get => StringHelper.GetString(telephone);
        set => telephone = StringHelper.ToBytes(value, 41);
    }

    public string MobilePhone 
    { 
        get => StringHelper.GetString(mobilePhone);
        set => mobilePhone = StringHelper.ToBytes(value, 21);
    }

    public string Fax 
    { 
        get => StringHelper.GetString(fax);
        set => fax = StringHelper.ToBytes(value, 41);
    }

    public string EMail 
    { 
        get => StringHelper.GetString(eMail);
        set => eMail = StringHelper.ToBytes(value, 41);
    }

    /// <summary>
    /// The old account and password buffers stay separate from the NewBankAccount and
    /// NewBankPassWord buffers that follow them.
    /// </summary>
    public string BankAccount 
    { 
        get => StringHelper.GetString(bankAccount);
        set => bankAccount = StringHelper.ToBytes(value, 41);
    }

    public string BankPassWord 
    { 
        get => StringHelper.GetString(bankPassWord);
        set => bankPassWord = StringHelper.ToBytes(value, 41);
    }

    /// <summary>
    /// The new-account buffer is 41 bytes wide and sits right after bankPassWord. Its presence is
    /// the first point where this struct's layout departs from CancelAccountField.
    /// </summary>
    public string NewBankAccount 
    { 
        get => StringHelper.GetString(newBankAccount);
        set => newBankAccount = StringHelper.ToBytes(value, 41);
    }

    /// <summary>
    /// The new-password buffer is also 41 bytes. Writing it leaves BankPassWord unchanged, so
    /// setting one never clears the other.
    /// </summary>
    public string NewBankPassWord 
    { 
        get => StringHelper.GetString(newBankPassWord);
        set => newBankPassWord = StringHelper.ToBytes(value, 41);
    }

    public string AccountID 
    { 
        get => StringHelper.GetString(accountID);
        set => accountID = StringHelper.ToBytes(value, 13);
    }

    /// <summary>
    /// The futures password buffer is 41 bytes. The one-byte BankAccType follows it here, while in
    /// CancelAccountField it comes after digest.
    /// </summary>
    public string Password 
    { 
        get => StringHelper.GetString(password);
        set => password = StringHelper.ToBytes(value, 41);
    }

    public string CurrencyID 
    { 
        get => StringHelper.GetString(currencyID);
        set => currencyID = StringHelper.ToBytes(value, 4);
    }

    public string BrokerIDByBank 
    { 
        get => StringHelper.GetString(brokerIDByBank);
        set => brokerIDByBank = StringHelper.ToBytes(value, 33);
    }

    /// <summary>
    /// Here the digest buffer sits after TID and before ErrorID, unlike its place in
    /// CancelAccountField, and it keeps the same 36-byte length.
    /// </summary>
    public string Digest 
    { 
        get => StringHelper.GetString(digest);
        set => digest = StringHelper.ToBytes(value, 36);
    }

    /// <summary>
    /// The error message buffer is 81 bytes and follows the int ErrorID field, just as in
    /// CancelAccountField.
    /// </summary>
    public string ErrorMsg 
    { 
        get => StringHelper.GetString(errorMsg);
        set => errorMsg = StringHelper.ToBytes(value, 81);
    }

    /// <summary>
    /// LongCustomerName is again the final field. Changing its 161 without changing the SizeConst
    /// would break the marshaling of this struct.
    /// </summary>
    public string LongCustomerName 
    { 
        get => StringHelper.GetString(longCustomerName);
        set => longCustomerName = StringHelper.ToBytes(value, 161);
    }
}
