using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    // --- Auth & Login ---

#if CTP_MAC_REPEATS // repeat of RspAuthenticateField; the copy built is the one in TraderApi.cs
    /// <summary>
    /// 客户端认证信息
    /// 用于客户端向交易服务器进行身份认证和鉴权操作
    /// </summary>
    public struct RspAuthenticateField
    {
        /// <summary>
        /// Native layout follows the order in which the fields are declared, because a struct
        /// without an explicit layout attribute defaults to sequential layout. Reordering,
        /// inserting or removing any field here shifts every later offset on the native side.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// SizeConst fixes the number of bytes the marshaller copies for this field. The setter
        /// below must pass the same length, here 16, so both views of the buffer agree.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// This buffer is 11 bytes and the matching setter also passes 11. The two numbers have to
        /// change together.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] userProductInfo;

        /// <summary>
        /// The authentication code travels in a 16-byte slot. A longer code cannot fit in the
        /// buffer that the native side reads.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] authInfo;

        /// <summary>
        /// Properties declared after this field have no storage, so they do not count toward the
        /// native layout. Only the private byte arrays and the public value fields take up space.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] appId;
        /// <summary>
        /// 代理经纪公司代码(银期转账业务) (String)
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 用户代码 (String)
        /// </summary>
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// 用户端产品信息 (String)
        /// </summary>
        public string UserProductInfo { get => StringHelper.GetString(userProductInfo); set => userProductInfo = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 认证信息
        /// 客户端认证码。客户端开发人员请申请，必须通过AppID和AuthCode。UserId、AppID、AuthCode必须匹配
        /// (String)
        /// </summary>
        public string AuthInfo { get => StringHelper.GetString(authInfo); set => authInfo = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// App代码 (String)
        /// </summary>
        public string AppId { get => StringHelper.GetString(appId); set => appId = StringHelper.ToBytes(value, 16); }
    }
#endif


#if CTP_MAC_REPEATS // repeat of RspUserLogoutField; the copy built is the one in CtpStructsMac.cs
    /// <summary>
    /// 用户登出请求
    /// </summary>
    public struct RspUserLogoutField
    {
        /// <summary>
        /// This struct has the same two fields and sizes as UserLogoutField, so both records have
        /// the same native shape.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// The user code slot is 16 bytes here, matching the setter length passed below.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;
        /// <summary>
        /// 经纪公司代码 (String)
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 用户代码 (String)
        /// </summary>
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    }
#endif


    /// <summary>
    /// 用户登出请求
    /// </summary>
    public struct UserLogoutField
    {
        /// <summary>
        /// Each private buffer stays null on a default-constructed struct until its property setter
        /// runs.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// This 16-byte user buffer matches every other UserId in this file, so values can be
        /// copied between records without resizing.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;
        /// <summary>
        /// 经纪公司代码 (String)
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 用户代码 (String)
        /// </summary>
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    }


    /// <summary>
    /// 资金账户口令域
    /// </summary>
    public struct TradingAccountPasswordField
    {
        /// <summary>
        /// This buffer is part of the native layout and is read and written through BrokerId.
        /// Removing it would shift every field that follows.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// Account codes use 13 bytes here and in the other account-bearing records in this file.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

        /// <summary>
        /// The password slot is 41 bytes, and the setter passes the same length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] password;

        /// <summary>
        /// Currency codes take 4 bytes, and the setter passes 4 to match.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 投资者帐号
        /// </summary>
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 资金账户口令
        /// </summary>
        public string Password { get => StringHelper.GetString(password); set => password = StringHelper.ToBytes(value, 41); }

        /// <summary>
        /// 币种代码
        /// </summary>
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
    }


    /// <summary>
    /// 输入的开户信息
    /// </summary>
    public struct InputOpenAccountField
    {
        /// <summary>
        /// 业务代码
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
        /// 会话编号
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
        /// 性别
        /// </summary>
        public byte Gender;

        /// <summary>
        /// 国家代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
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
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        private byte[] telephone;

        /// <summary>
        /// 手机号码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] mobilePhone;

        /// <summary>
        /// 传真号码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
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
        /// IP地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] ipAddress;

        /// <summary>
        /// mac地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] macAddress;

        /// <summary>
        /// 银行密码标志
        /// </summary>
        public byte PwdFlag;

        /// <summary>
        /// 期货密码标志
        /// </summary>
        public byte SecuPwdFlag;

        /// <summary>
        /// 期货公司交易柜员号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] operNo;

        /// <summary>
        /// 投资单元代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// 工商银行二级机构号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        private byte[] icbcAreaCode;

        /// <summary>
        /// 与银行签约关系
        /// </summary>
        public byte Contract;

        /// <summary>
        /// 银行指定签约关系
        /// </summary>
        public byte SelectCid;

        /// <summary>
        /// 与银行签约的账户
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] signedAccountId;

        /// <summary>
        /// 同步预约送生效标记
        /// </summary>
        public byte InstallEffectFlag;

        /// <summary>
        /// 交易群组
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] tradingGroup;

        /// <summary>
        /// All string properties of this struct are grouped here, after the fields. Their position
        /// does not affect layout, but each length argument must equal the SizeConst of the field
        /// it wraps.
        /// </summary>
        public string TradeCode { get => StringHelper.GetString(tradeCode); set => tradeCode = StringHelper.ToBytes(value, 7); }
        /// <summary>
        /// The bank code is a 4-byte buffer, and the setter passes 4.
        /// </summary>
        public string BankId { get => StringHelper.GetString(bankId); set => bankId = StringHelper.ToBytes(value, 4); }
        /// <summary>
        /// The bank branch code is a 5-byte buffer, and the setter passes 5.
        /// </summary>
        public string BankBranchId { get => StringHelper.GetString(bankBranchId); set => bankBranchId = StringHelper.ToBytes(value, 5); }
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        /// <summary>
        /// The broker branch code takes 31 bytes, unlike the 11-byte broker code just above.
        /// </summary>
        public string BrokerBranchId { get => StringHelper.GetString(brokerBranchId); set => brokerBranchId = StringHelper.ToBytes(value, 31); }
        /// <summary>
        /// Dates and times in this struct each use 9-byte buffers.
        /// </summary>
        public string TradeDate { get => StringHelper.GetString(tradeDate); set => tradeDate = StringHelper.ToBytes(value, 9); }
        public string TradeTime { get => StringHelper.GetString(tradeTime); set => tradeTime = StringHelper.ToBytes(value, 9); }
        public string BankSerial { get => StringHelper.GetString(bankSerial); set => bankSerial = StringHelper.ToBytes(value, 13); }
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
        /// <summary>
        /// Customer name and card number each take 51 bytes.
        /// </summary>
        public string CustomerName { get => StringHelper.GetString(customerName); set => customerName = StringHelper.ToBytes(value, 51); }
        public string IdentifiedCardNo { get => StringHelper.GetString(identifiedCardNo); set => identifiedCardNo = StringHelper.ToBytes(value, 51); }
        public string CountryCode { get => StringHelper.GetString(countryCode); set => countryCode = StringHelper.ToBytes(value, 11); }
        /// <summary>
        /// Address is the largest text buffer in this struct, at 101 bytes.
        /// </summary>
        public string Address { get => StringHelper.GetString(address); set => address = StringHelper.ToBytes(value, 101); }
        public string ZipCode { get => StringHelper.GetString(zipCode); set => zipCode = StringHelper.ToBytes(value, 7); }
        /// <summary>
        /// Telephone and fax share a 33-byte width, while the mobile number below gets 21 bytes.
        /// </summary>
        public string Telephone { get => StringHelper.GetString(telephone); set => telephone = StringHelper.ToBytes(value, 33); }
        public string MobilePhone { get => StringHelper.GetString(mobilePhone); set => mobilePhone = StringHelper.ToBytes(value, 21); }
        public string Fax { get => StringHelper.GetString(fax); set => fax = StringHelper.ToBytes(value, 33); }
        public string EMail { get => StringHelper.GetString(eMail); set => eMail = StringHelper.ToBytes(value, 41); }
        /// <summary>
        /// The bank account and bank password each take 41 bytes.
        /// </summary>
        public string BankAccount { get => StringHelper.GetString(bankAccount); set => bankAccount = StringHelper.ToBytes(value, 41); }
        public string BankPassWord { get => StringHelper.GetString(bankPassWord); set => bankPassWord = StringHelper.ToBytes(value, 41); }
        /// <summary>
        /// In this struct the IP address slot is 13 bytes, which is narrower than the 16 and 33
        /// bytes used in other records here. Values should not be assumed to fit across records.
        /// </summary>
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 13); }
        /// <summary>
        /// The MAC address takes 31 bytes here, compared with 17 or 21 bytes in other records.
        /// </summary>
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 31); }
        public string OperNo { get => StringHelper.GetString(operNo); set => operNo = StringHelper.ToBytes(value, 13); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string IcbcAreaCode { get => StringHelper.GetString(icbcAreaCode); set => icbcAreaCode = StringHelper.ToBytes(value, 7); }
        public string SignedAccountId { get => StringHelper.GetString(signedAccountId); set => signedAccountId = StringHelper.ToBytes(value, 13); }
        /// <summary>
        /// The trading group buffer is 21 bytes. It is the last field in this struct's layout.
        /// </summary>
        public string TradingGroup { get => StringHelper.GetString(tradingGroup); set => tradingGroup = StringHelper.ToBytes(value, 21); }
    }

    // --- Trading ---

    /// <summary>
    /// 用户注销请求
    /// </summary>
    public struct UserDeleteField
    {
        /// <summary>
        /// This record has the same broker and user pair, with the same sizes, as the logout
        /// records.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// The user code is 16 bytes, matching the setter below.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;
        /// <summary>
        /// 经纪公司代码 (String)
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 用户代码 (String)
        /// </summary>
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    }


#if CTP_MAC_REPEATS // repeat of UserSystemInfoField; the copy built is the one in Structs.cs
    /// <summary>
    /// 用户系统信息
    /// </summary>
    public struct UserSystemInfoField
    {
        /// <summary>
        /// The broker code is 11 bytes, like every BrokerId in this file.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// The user code is 16 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// The system-info buffer is 8193 bytes. That makes this struct by far the largest here,
        /// and every marshalled copy moves the whole buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8193)]
        private byte[] clientSystemInfo;

        /// <summary>
        /// ClientIPPort is a single byte placed between two buffers. Its position in the sequence
        /// is part of the layout, so it must stay where it is.
        /// </summary>
        public byte ClientIPPort;

        /// <summary>
        /// The client IP, MAC and hard-disk info each use 17 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] clientIPAddress;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] clientMacAddress;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] clientHDInfo;

        /// <summary>
        /// The product code is 16 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] clientProductId;

        /// <summary>
        /// Each length argument below must equal the SizeConst of the field it wraps. For example,
        /// ClientSystemInfo is 8193 and ClientProductId is 16.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        /// <summary>
        /// Setting this property replaces the whole 8193-byte array.
        /// </summary>
        public string ClientSystemInfo { get => StringHelper.GetString(clientSystemInfo); set => clientSystemInfo = StringHelper.ToBytes(value, 8193); }
        public string ClientIPAddress { get => StringHelper.GetString(clientIPAddress); set => clientIPAddress = StringHelper.ToBytes(value, 17); }
        public string ClientMacAddress { get => StringHelper.GetString(clientMacAddress); set => clientMacAddress = StringHelper.ToBytes(value, 17); }
        public string ClientHDInfo { get => StringHelper.GetString(clientHDInfo); set => clientHDInfo = StringHelper.ToBytes(value, 17); }
        public string ClientProductId { get => StringHelper.GetString(clientProductId); set => clientProductId = StringHelper.ToBytes(value, 16); }
    }
#endif


    /// <summary>
    /// 订阅信息
    /// </summary>
    public struct SubscribeInfoField
    {
        /// <summary>
        /// The only field is one byte wide. This record carries a single byte value and no text.
        /// </summary>
        public byte Content;
    }


    /// <summary>
    /// 报单操作错误
    /// </summary>
    public struct OrderActionField
    {
        /// <summary>
        /// The field order of this record is the order the native side expects. ErrOrderActionField
        /// repeats the same sequence and then appends RspInfo.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// OrderActionRef is an int here, while OrderRef just below is a 13-byte text buffer. The
        /// two are not interchangeable.
        /// </summary>
        public int OrderActionRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] orderRef;

        /// <summary>
        /// RequestId, FrontId and SessionId are consecutive ints, each 4 bytes wide.
        /// </summary>
        public int RequestId;

        public int FrontId;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] orderSysId;

        /// <summary>
        /// ActionFlag is one byte. The double that follows may be aligned under sequential layout,
        /// so inserting or removing a byte-sized field before it can change more than one offset.
        /// </summary>
        public byte ActionFlag;

        /// <summary>
        /// The price is stored as an 8-byte double.
        /// </summary>
        public double LimitPrice;

        /// <summary>
        /// VolumeChange is a signed int, so it can hold a negative change.
        /// </summary>
        public int VolumeChange;

        /// <summary>
        /// The action date and time use 9 bytes each, as does the trading day below.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;

        /// <summary>
        /// SettlementId and OrderLocalId are ints. Here the local ID is numeric and has no text
        /// property.
        /// </summary>
        public int SettlementId;

        public int OrderLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// ActionLocalId is an int.
        /// </summary>
        public int ActionLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] participantId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] businessUnit;

        /// <summary>
        /// The status is an int in this record. ExecOrderRspField carries its submit status as a
        /// byte instead.
        /// </summary>
        public int OrderActionStatus;

        /// <summary>
        /// The status message is 81 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] statusMsg;

        /// <summary>
        /// The instrument code is 81 bytes in this record, while ExecOrderRspField, ForQuoteField
        /// and InputExecOrderActionField use 31. Check the width before copying values between
        /// records.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// The branch code is 16 bytes here, but 9 bytes in ExecOrderRspField.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] branchId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// The MAC address is 21 bytes in this record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;
        /// <summary>
        /// The exchange instrument code is 81 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] exchangeInstId;

        /// <summary>
        /// The IP address slot is 16 bytes. It is the last buffer before the properties.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] ipAddress;
        /// <summary>
        /// Every length argument below mirrors the SizeConst of its field. Changing one without the
        /// other makes the property and the marshalled buffer disagree.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string OrderRef { get => StringHelper.GetString(orderRef); set => orderRef = StringHelper.ToBytes(value, 13); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string OrderSysId { get => StringHelper.GetString(orderSysId); set => orderSysId = StringHelper.ToBytes(value, 21); }
        public string ActionDate { get => StringHelper.GetString(actionDate); set => actionDate = StringHelper.ToBytes(value, 9); }
        public string ActionTime { get => StringHelper.GetString(actionTime); set => actionTime = StringHelper.ToBytes(value, 9); }
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }
        /// <summary>
        /// StatusMsg and InstrumentId both pass 81, matching their fields.
        /// </summary>
        public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
        public string BranchId { get => StringHelper.GetString(branchId); set => branchId = StringHelper.ToBytes(value, 16); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 81); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }
    }


#if CTP_MAC_REPEATS // repeat of ErrOrderActionField; the copy built is the one in ThostFtdcUserStructs.cs
    /// <summary>
    /// 错误报单操作的应答
    /// </summary>
    public struct ErrOrderActionField
    {
        /// <summary>
        /// The fields up to IpAddress have the same order and sizes as OrderActionField. The two
        /// records can be filled from the same values.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// OrderActionRef is an int, and OrderRef is 13 bytes.
        /// </summary>
        public int OrderActionRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] orderRef;

        public int RequestId;

        public int FrontId;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] orderSysId;

        /// <summary>
        /// ActionFlag is one byte and is followed by an 8-byte double.
        /// </summary>
        public byte ActionFlag;

        /// <summary>
        /// The limit price is a double, 8 bytes wide.
        /// </summary>
        public double LimitPrice;

        public int VolumeChange;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;

        /// <summary>
        /// SettlementId, OrderLocalId and ActionLocalId are ints.
        /// </summary>
        public int SettlementId;

        public int OrderLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        public int ActionLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] participantId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] businessUnit;

        public int OrderActionStatus;

        /// <summary>
        /// The status message is 81 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] statusMsg;

        /// <summary>
        /// The instrument code is 81 bytes, the same as in OrderActionField.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] branchId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] exchangeInstId;

        /// <summary>
        /// The IP address is 16 bytes. After it comes the embedded response info.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] ipAddress;
        /// <summary>
        /// RspInfo is an embedded struct, so its fields sit inline at the end of this record and
        /// are not reached through a pointer. Its size is added to the size of this record.
        /// </summary>
        public RspInfoField RspInfo;

        /// <summary>
        /// The length arguments match the SizeConst values above, as in OrderActionField.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string OrderRef { get => StringHelper.GetString(orderRef); set => orderRef = StringHelper.ToBytes(value, 13); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string OrderSysId { get => StringHelper.GetString(orderSysId); set => orderSysId = StringHelper.ToBytes(value, 21); }
        public string ActionDate { get => StringHelper.GetString(actionDate); set => actionDate = StringHelper.ToBytes(value, 9); }
        public string ActionTime { get => StringHelper.GetString(actionTime); set => actionTime = StringHelper.ToBytes(value, 9); }
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }
        public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
        public string BranchId { get => StringHelper.GetString(branchId); set => branchId = StringHelper.ToBytes(value, 16); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 81); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }
    }
#endif


#if CTP_MAC_REPEATS // repeat of RspRepealField; the copy built is the one in Structures.cs
    /// <summary>
    /// 期货发起银行资金转期货通知
    /// </summary>
    public struct RspRepealField
    {
        /// <summary>
        /// The repeal interval is stored as 9-byte text, not as a number.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] repealTimeInterval;

        /// <summary>
        /// RepealedTimes is an int count.
        /// </summary>
        public int RepealedTimes;

        /// <summary>
        /// The bank and broker repeal flags are single bytes, placed next to each other.
        /// </summary>
        public byte BankRepealFlag;

        public byte BrokerRepealFlag;

        /// <summary>
        /// The platform and bank repeal serials are 13 bytes each, while the broker serial below is
        /// 11.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] plateRepealSerial;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] bankRepealSerial;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerRepealSerial;

        /// <summary>
        /// FensUserInfo is embedded inline, so its broker code, user code and login mode follow the
        /// serials directly in memory.
        /// </summary>
        public FensUserInfoField FensUserInfo;

        /// <summary>
        /// Each length argument matches the SizeConst of its buffer: 9, 13, 13 and 11.
        /// </summary>
        public string RepealTimeInterval { get => StringHelper.GetString(repealTimeInterval); set => repealTimeInterval = StringHelper.ToBytes(value, 9); }
        public string PlateRepealSerial { get => StringHelper.GetString(plateRepealSerial); set => plateRepealSerial = StringHelper.ToBytes(value, 13); }
        public string BankRepealSerial { get => StringHelper.GetString(bankRepealSerial); set => bankRepealSerial = StringHelper.ToBytes(value, 13); }
        public string BrokerRepealSerial { get => StringHelper.GetString(brokerRepealSerial); set => brokerRepealSerial = StringHelper.ToBytes(value, 11); }
    }
#endif


    /// <summary>
    /// This record holds a broker code, a user code and a one-byte login mode. It is embedded
    /// inside RspRepealField and can also be used on its own.
    /// </summary>
    public struct FensUserInfoField
    {
        /// <summary>
        /// The broker code is 11 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// The user code is 16 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// LoginMode is a single byte.
        /// </summary>
        public byte LoginMode;

        /// <summary>
        /// The setter lengths 11 and 16 match the two buffers above.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
    }


    /// <summary>
    /// 执行宣告操作错误
    /// </summary>
    public struct ExecOrderActionField
    {
        /// <summary>
        /// This record follows the order-action shape. It replaces the order references with
        /// exec-order ones, drops the price and volume, and adds account and currency before the
        /// MAC address.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// ExecOrderActionRef is an int, while ExecOrderRef below is 13-byte text.
        /// </summary>
        public int ExecOrderActionRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] execOrderRef;

        public int RequestId;

        public int FrontId;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] execOrderSysId;

        /// <summary>
        /// ActionFlag is one byte and is followed directly by text buffers. This record has no
        /// double after it.
        /// </summary>
        public byte ActionFlag;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;

        public int SettlementId;

        /// <summary>
        /// ExecOrderLocalId is an int here, but it is a 13-byte string in ExecOrderRspField.
        /// </summary>
        public int ExecOrderLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        public int ActionLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] participantId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] businessUnit;

        /// <summary>
        /// The status is an int.
        /// </summary>
        public int OrderActionStatus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] statusMsg;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] branchId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// The account code (13 bytes) and currency code (4 bytes) sit between the invest-unit code
        /// and the MAC address. Their position is fixed by the layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;

        /// <summary>
        /// The MAC address is 21 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] exchangeInstId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] ipAddress;
        /// <summary>
        /// The length arguments below follow the SizeConst values field by field.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string ExecOrderRef { get => StringHelper.GetString(execOrderRef); set => execOrderRef = StringHelper.ToBytes(value, 13); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string ExecOrderSysId { get => StringHelper.GetString(execOrderSysId); set => execOrderSysId = StringHelper.ToBytes(value, 21); }
        public string ActionDate { get => StringHelper.GetString(actionDate); set => actionDate = StringHelper.ToBytes(value, 9); }
        public string ActionTime { get => StringHelper.GetString(actionTime); set => actionTime = StringHelper.ToBytes(value, 9); }
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }
        public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
        public string BranchId { get => StringHelper.GetString(branchId); set => branchId = StringHelper.ToBytes(value, 16); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 81); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }
    }


    /// <summary>
    /// 执行宣告操作失败
    /// </summary>
    public struct ErrExecOrderActionField
    {
        /// <summary>
        /// The fields have the same order and sizes as ExecOrderActionField, with RspInfo appended
        /// at the end.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// ExecOrderActionRef is an int.
        /// </summary>
        public int ExecOrderActionRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] execOrderRef;

        public int RequestId;

        public int FrontId;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] execOrderSysId;

        /// <summary>
        /// ActionFlag is one byte.
        /// </summary>
        public byte ActionFlag;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;

        public int SettlementId;

        /// <summary>
        /// ExecOrderLocalId is an int.
        /// </summary>
        public int ExecOrderLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        public int ActionLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] participantId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] businessUnit;

        /// <summary>
        /// The status is an int.
        /// </summary>
        public int OrderActionStatus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] statusMsg;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] branchId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// The account code is 13 bytes and the currency code below is 4 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] exchangeInstId;

        /// <summary>
        /// The IP address is 16 bytes and comes just before the embedded response info.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] ipAddress;
        /// <summary>
        /// RspInfo is stored inline at the end, so its size counts toward this record.
        /// </summary>
        public RspInfoField RspInfo;

        /// <summary>
        /// The length arguments below mirror the SizeConst values above.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string ExecOrderRef { get => StringHelper.GetString(execOrderRef); set => execOrderRef = StringHelper.ToBytes(value, 13); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string ExecOrderSysId { get => StringHelper.GetString(execOrderSysId); set => execOrderSysId = StringHelper.ToBytes(value, 21); }
        public string ActionDate { get => StringHelper.GetString(actionDate); set => actionDate = StringHelper.ToBytes(value, 9); }
        public string ActionTime { get => StringHelper.GetString(actionTime); set => actionTime = StringHelper.ToBytes(value, 9); }
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }
        public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
        public string BranchId { get => StringHelper.GetString(branchId); set => branchId = StringHelper.ToBytes(value, 16); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 81); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }
    }


    /// <summary>
    /// 执行宣告应答
    /// </summary>
    public struct ExecOrderRspField
    {
        /// <summary>
        /// Fields here are interleaved with single-byte flags and ints. Any reordering shifts
        /// offsets, including any alignment gaps the runtime inserts before the ints.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// The instrument code is 31 bytes in this record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] instrumentId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] execOrderSysId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] execOrderRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// Volume and RequestId are ints.
        /// </summary>
        public int Volume;

        public int RequestId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] businessUnit;

        /// <summary>
        /// Six consecutive one-byte flags follow. Together they take 6 bytes before the next
        /// buffer.
        /// </summary>
        public byte OffsetFlag;

        public byte ActionType;

        public byte PosiDirection;

        public byte HedgeFlag;

        public byte ReservePositionFlag;

        public byte CloseFlag;

        /// <summary>
        /// ExecOrderLocalId is 13-byte text here, unlike the int used by the action records.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] execOrderLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] participantId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] traderId;

        /// <summary>
        /// InstallId is an int.
        /// </summary>
        public int InstallId;

        /// <summary>
        /// OrderSubmitStatus is a single byte, followed by an int.
        /// </summary>
        public byte OrderSubmitStatus;

        /// <summary>
        /// NotifySequence is an int.
        /// </summary>
        public int NotifySequence;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;

        /// <summary>
        /// SettlementId is an int.
        /// </summary>
        public int SettlementId;

        /// <summary>
        /// ExecResult is a single byte, followed by the 9-byte insert date.
        /// </summary>
        public byte ExecResult;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] insertDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] insertTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] cancelTime;

        /// <summary>
        /// The clearing participant code is 11 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clearingPartID;

        /// <summary>
        /// SequenceNo, FrontId and SessionId are consecutive ints.
        /// </summary>
        public int SequenceNo;

        public int FrontId;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] userProductInfo;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] statusMsg;

        /// <summary>
        /// The active user code is 16 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] activeUserID;

        /// <summary>
        /// BrokerExecOrderSeq is an int.
        /// </summary>
        public int BrokerExecOrderSeq;

        /// <summary>
        /// The branch code is 9 bytes here, compared with 16 bytes in the action records.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] branchId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] exchangeInstId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] ipAddress;
        /// <summary>
        /// RspInfo is embedded inline at the end of the record.
        /// </summary>
        public RspInfoField RspInfo;

        /// <summary>
        /// Each length argument matches its field: InstrumentId 31, BranchId 9, ExecOrderLocalId
        /// 13.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string ExecOrderSysId { get => StringHelper.GetString(execOrderSysId); set => execOrderSysId = StringHelper.ToBytes(value, 21); }
        public string ExecOrderRef { get => StringHelper.GetString(execOrderRef); set => execOrderRef = StringHelper.ToBytes(value, 13); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }
        public string ExecOrderLocalId { get => StringHelper.GetString(execOrderLocalId); set => execOrderLocalId = StringHelper.ToBytes(value, 13); }
        public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }
        public string TraderId { get => StringHelper.GetString(traderId); set => traderId = StringHelper.ToBytes(value, 21); }
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
        public string InsertDate { get => StringHelper.GetString(insertDate); set => insertDate = StringHelper.ToBytes(value, 9); }
        public string InsertTime { get => StringHelper.GetString(insertTime); set => insertTime = StringHelper.ToBytes(value, 9); }
        public string CancelTime { get => StringHelper.GetString(cancelTime); set => cancelTime = StringHelper.ToBytes(value, 9); }
        public string ClearingPartID { get => StringHelper.GetString(clearingPartID); set => clearingPartID = StringHelper.ToBytes(value, 11); }
        public string UserProductInfo { get => StringHelper.GetString(userProductInfo); set => userProductInfo = StringHelper.ToBytes(value, 11); }
        public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }
        public string ActiveUserID { get => StringHelper.GetString(activeUserID); set => activeUserID = StringHelper.ToBytes(value, 16); }
        public string BranchId { get => StringHelper.GetString(branchId); set => branchId = StringHelper.ToBytes(value, 9); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 81); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }
    }



    /// <summary>
    /// 资金账户基本准备金
    /// </summary>
    public struct TradingAccountReserveField
    {
        /// <summary>
        /// The broker code is 11 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// The account code is 13 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

        /// <summary>
        /// Reserve is an 8-byte double.
        /// </summary>
        public double Reserve;

        /// <summary>
        /// SettlementId is an int, followed by the 9-byte trading day.
        /// </summary>
        public int SettlementId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// The currency code is 4 bytes and is the last field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;

        /// <summary>
        /// The setter lengths 11, 13, 9, 17 and 4 match the fields above.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
    }


    /// <summary>
    /// 输入的报单操作
    /// </summary>
    public struct InputBatchOrderActionField
    {
        /// <summary>
        /// This record has no per-order references. It carries only the order action reference and
        /// the session identity.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// OrderActionRef, RequestId, FrontId and SessionId are four consecutive ints.
        /// </summary>
        public int OrderActionRef;

        public int RequestId;

        public int FrontId;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// Reserve1 takes 16 bytes of the layout. It has to stay in place so the MAC and IP fields
        /// keep their offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] reserve1;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;

        /// <summary>
        /// The IP address slot is 33 bytes in this record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        private byte[] ipAddress;
        /// <summary>
        /// The length arguments below follow the SizeConst values; IpAddress passes 33.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 16); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 33); }
    }


    /// <summary>
    /// 输入的组合操作
    /// </summary>
    public struct InputCombActionField
    {
        /// <summary>
        /// The broker code is 11 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// Reserve1 holds a 31-byte slot between the investor code and the comb action reference.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// CombActionRef is 13-byte text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] combActionRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// Direction is one byte and is followed by the int Volume.
        /// </summary>
        public byte Direction;

        public int Volume;

        /// <summary>
        /// CombDirection and HedgeFlag are consecutive single bytes.
        /// </summary>
        public byte CombDirection;

        public byte HedgeFlag;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// Reserve2 holds 16 bytes before the MAC address.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] reserve2;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// FrontId and SessionId are ints placed after the invest-unit code.
        /// </summary>
        public int FrontId;

        public int SessionId;

        /// <summary>
        /// The instrument code is 81 bytes here and comes near the end of the layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// The IP address is 33 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        private byte[] ipAddress;
        /// <summary>
        /// The setter lengths below must match the buffer sizes, including both reserve slots.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string CombActionRef { get => StringHelper.GetString(combActionRef); set => combActionRef = StringHelper.ToBytes(value, 13); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string Reserve2 { get => StringHelper.GetString(reserve2); set => reserve2 = StringHelper.ToBytes(value, 16); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 33); }
    }


    /// <summary>
    /// 经纪公司用户口令变更
    /// </summary>
    public struct BrokerUserPasswordField
    {
        /// <summary>
        /// The broker code is 11 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// The user code is 16 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// The password slot is 41 bytes, the same width as the account password record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] password;
        /// <summary>
        /// The length arguments 11, 16 and 41 match the fields above.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// 用户密码
        /// </summary>
        public string Password { get => StringHelper.GetString(password); set => password = StringHelper.ToBytes(value, 41); }
    }


    /// <summary>
    /// 询价
    /// </summary>
    public struct ForQuoteField
    {
        /// <summary>
        /// The broker code is 11 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// The instrument code is 31 bytes in this record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] instrumentId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// ForQuoteRef and ForQuoteLocalId are both 13-byte text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] forQuoteRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] forQuoteLocalId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] participantId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] traderId;

        /// <summary>
        /// InstallId is an int.
        /// </summary>
        public int InstallId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] insertDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] insertTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] statusMsg;

        /// <summary>
        /// ForQuoteStatus is one byte, followed by the FrontId and SessionId ints.
        /// </summary>
        public byte ForQuoteStatus;

        public int FrontId;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] activeUserID;

        /// <summary>
        /// BrokerForQutoSeq is an int. The name is used as it stands.
        /// </summary>
        public int BrokerForQutoSeq;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] exchangeInstId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] ipAddress;
        /// <summary>
        /// RspInfo is embedded inline at the end.
        /// </summary>
        public RspInfoField RspInfo;

        /// <summary>
        /// Each length argument mirrors its SizeConst, with InstrumentId passing 31.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string ForQuoteRef { get => StringHelper.GetString(forQuoteRef); set => forQuoteRef = StringHelper.ToBytes(value, 13); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string ForQuoteLocalId { get => StringHelper.GetString(forQuoteLocalId); set => forQuoteLocalId = StringHelper.ToBytes(value, 13); }
        public string ParticipantId { get => StringHelper.GetString(participantId); set => participantId = StringHelper.ToBytes(value, 11); }
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }
        public string TraderId { get => StringHelper.GetString(traderId); set => traderId = StringHelper.ToBytes(value, 21); }
        public string InsertDate { get => StringHelper.GetString(insertDate); set => insertDate = StringHelper.ToBytes(value, 9); }
        public string InsertTime { get => StringHelper.GetString(insertTime); set => insertTime = StringHelper.ToBytes(value, 9); }
        public string StatusMsg { get => StringHelper.GetString(statusMsg); set => statusMsg = StringHelper.ToBytes(value, 81); }
        public string ActiveUserID { get => StringHelper.GetString(activeUserID); set => activeUserID = StringHelper.ToBytes(value, 16); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 81); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }
    }


    /// <summary>
    /// 询价应答
    /// </summary>
    public struct ForQuoteRspField
    {
        /// <summary>
        /// The trading day is 9 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] tradingDay;

        /// <summary>
        /// Reserve1 holds a 31-byte slot ahead of the system ID. It has to stay to keep the later
        /// offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// The system ID is 21 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] forQuoteSysID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] forQuoteTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] actionDay;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeID;

        /// <summary>
        /// The instrument ID is 81 bytes and is the last field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentID;
        /// <summary>
        /// The setter lengths 9, 31, 21, 9, 9, 9 and 81 follow the field order.
        /// </summary>
        public string TradingDay { get => StringHelper.GetString(tradingDay); set => tradingDay = StringHelper.ToBytes(value, 9); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ForQuoteSysID { get => StringHelper.GetString(forQuoteSysID); set => forQuoteSysID = StringHelper.ToBytes(value, 21); }
        public string ForQuoteTime { get => StringHelper.GetString(forQuoteTime); set => forQuoteTime = StringHelper.ToBytes(value, 9); }
        public string ActionDay { get => StringHelper.GetString(actionDay); set => actionDay = StringHelper.ToBytes(value, 9); }
        public string ExchangeID { get => StringHelper.GetString(exchangeID); set => exchangeID = StringHelper.ToBytes(value, 9); }
        public string InstrumentID { get => StringHelper.GetString(instrumentID); set => instrumentID = StringHelper.ToBytes(value, 81); }
    }


    /// <summary>
    /// 系统信息
    /// </summary>
    public struct SystemInfoField
    {
        /// <summary>
        /// ClientSystemInfoLen is an int that comes first in the layout.
        /// </summary>
        public int ClientSystemInfoLen;

        /// <summary>
        /// ClientSystemInfo is a single byte here, not a buffer, so only one byte of it is
        /// marshalled.
        /// </summary>
        public byte ClientSystemInfo;

        /// <summary>
        /// The public IP and the port are both stored as 17-byte text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] clientPublicIP;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] clientIPPort;

        /// <summary>
        /// ClientLoginTime is an int, placed between the port and the app ID.
        /// </summary>
        public int ClientLoginTime;

        /// <summary>
        /// The app ID is 17 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] clientAppID;

        /// <summary>
        /// The setter lengths pass 17 for each of the three buffers.
        /// </summary>
        public string ClientPublicIP { get => StringHelper.GetString(clientPublicIP); set => clientPublicIP = StringHelper.ToBytes(value, 17); }
        public string ClientIPPort { get => StringHelper.GetString(clientIPPort); set => clientIPPort = StringHelper.ToBytes(value, 17); }
        public string ClientAppID { get => StringHelper.GetString(clientAppID); set => clientAppID = StringHelper.ToBytes(value, 17); }
    }

    /// <summary>
    /// 浮动盈亏算法
    /// </summary>
    public struct PositionProfitAlgorithmField
    {
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// 账号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

        /// <summary>
        /// 浮动盈亏算法
        /// </summary>
        public byte Algorithm;

        /// <summary>
        /// 备注
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
        private byte[] memo;

        /// <summary>
        /// 币种代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;

        /// <summary>
        /// The setter lengths 11, 13, 129 and 4 match the fields above. Memo is the widest at 129
        /// bytes.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }
        public string Memo { get => StringHelper.GetString(memo); set => memo = StringHelper.ToBytes(value, 129); }
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }
    }


    /// <summary>
    /// 前置信息
    /// </summary>
    public struct FrontInfoField
    {
        /// <summary>
        /// The front address is 101 bytes. It comes before the two int settings.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 101)]
        private byte[] frontAddr;

        /// <summary>
        /// 查询频率,单位为毫秒
        /// </summary>
        public int QryFreq;

        /// <summary>
        /// 心跳超时时间,单位为秒
        /// </summary>
        public int FTDPkgFreq;

        /// <summary>
        /// The setter passes 101 to match the buffer.
        /// </summary>
        public string FrontAddr { get => StringHelper.GetString(frontAddr); set => frontAddr = StringHelper.ToBytes(value, 101); }
    }


    /// <summary>
    /// 输入的执行宣告操作
    /// </summary>
    public struct InputExecOrderActionField
    {
        /// <summary>
        /// This record is the input form of an exec-order action. It has the same references as
        /// ExecOrderActionField plus reserve slots.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;

        /// <summary>
        /// ExecOrderActionRef is an int, while ExecOrderRef below is 13-byte text.
        /// </summary>
        public int ExecOrderActionRef;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] execOrderRef;

        /// <summary>
        /// RequestId, FrontId and SessionId are consecutive ints.
        /// </summary>
        public int RequestId;

        public int FrontId;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] execOrderSysId;

        /// <summary>
        /// ActionFlag is one byte, followed by the 16-byte user code.
        /// </summary>
        public byte ActionFlag;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// Reserve1 holds 31 bytes and Reserve2 below holds 16. Both keep the later fields at their
        /// offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] reserve2;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;

        /// <summary>
        /// The instrument code is 31 bytes in this record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] instrumentId;

        /// <summary>
        /// The IP address is 16 bytes and is the last field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] ipAddress;
        /// <summary>
        /// Each length argument matches its SizeConst: reserves 31 and 16, instrument 31, IP 16.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string ExecOrderRef { get => StringHelper.GetString(execOrderRef); set => execOrderRef = StringHelper.ToBytes(value, 13); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string ExecOrderSysId { get => StringHelper.GetString(execOrderSysId); set => execOrderSysId = StringHelper.ToBytes(value, 21); }
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string Reserve2 { get => StringHelper.GetString(reserve2); set => reserve2 = StringHelper.ToBytes(value, 16); }
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 16); }
    }
}
