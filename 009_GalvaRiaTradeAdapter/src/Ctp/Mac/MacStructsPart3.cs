using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// 输入预埋单操作
    /// </summary>
    public struct ParkedOrderActionField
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
        /// 报单操作引用
        /// </summary>
        public int OrderActionRef;

        /// <summary>
        /// 报单引用
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] orderRef;

        /// <summary>
        /// 请求编号
        /// </summary>
        public int RequestId;

        /// <summary>
        /// 前置编号
        /// </summary>
        public int FrontId;

        /// <summary>
        /// 会话编号
        /// </summary>
        public int SessionId;

        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 报单编号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] orderSysId;

        /// <summary>
        /// 操作标志
        /// </summary>
        public byte ActionFlag;

        /// <summary>
        /// 价格
        /// </summary>
        public double LimitPrice;

        /// <summary>
        /// 数量变化
        /// </summary>
        public int VolumeChange;

        /// <summary>
        /// 用户代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 预埋撤单单编号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] parkedOrderActionId;

        /// <summary>
        /// 用户类型
        /// </summary>
        public byte UserType;

        /// <summary>
        /// 预埋单状态
        /// </summary>
        public byte Status;

        /// <summary>
        /// 错误代码
        /// </summary>
        public int ErrorId;

        /// <summary>
        /// 错误信息
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] errorMsg;

        /// <summary>
        /// 投资单元代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] reserve2;

        /// <summary>
        /// Mac地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// IP地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        private byte[] ipAddress;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 投资者代码
        /// </summary>
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 报单引用
        /// </summary>
        public string OrderRef { get => StringHelper.GetString(orderRef); set => orderRef = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 报单编号
        /// </summary>
        public string OrderSysId { get => StringHelper.GetString(orderSysId); set => orderSysId = StringHelper.ToBytes(value, 21); }

        /// <summary>
        /// 用户代码
        /// </summary>
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

        /// <summary>
        /// 预埋撤单单编号
        /// </summary>
        public string ParkedOrderActionId { get => StringHelper.GetString(parkedOrderActionId); set => parkedOrderActionId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }

        /// <summary>
        /// 投资单元代码
        /// </summary>
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve2 { get => StringHelper.GetString(reserve2); set => reserve2 = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// Mac地址
        /// </summary>
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }

        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

        /// <summary>
        /// IP地址
        /// </summary>
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 33); }

    }

    /// <summary>
    /// 预埋单
    /// </summary>
    public struct ParkedOrderField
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
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 报单引用
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] orderRef;

        /// <summary>
        /// 用户代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] userId;

        /// <summary>
        /// 报单价格条件
        /// </summary>
        public byte OrderPriceType;

        /// <summary>
        /// 买卖方向
        /// </summary>
        public byte Direction;

        /// <summary>
        /// 组合开平标志
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private byte[] combOffsetFlag;

        /// <summary>
        /// 组合投机套保标志
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private byte[] combHedgeFlag;

        /// <summary>
        /// 价格
        /// </summary>
        public double LimitPrice;

        /// <summary>
        /// 数量
        /// </summary>
        public int VolumeTotalOriginal;

        /// <summary>
        /// 有效期类型
        /// </summary>
        public byte TimeCondition;

        /// <summary>
        /// GTD日期
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] gTDDate;

        /// <summary>
        /// 成交量类型
        /// </summary>
        public byte VolumeCondition;

        /// <summary>
        /// 最小成交量
        /// </summary>
        public int MinVolume;

        /// <summary>
        /// 触发条件
        /// </summary>
        public byte ContingentCondition;

        /// <summary>
        /// 止损价
        /// </summary>
        public double StopPrice;

        /// <summary>
        /// 强平原因
        /// </summary>
        public byte ForceCloseReason;

        /// <summary>
        /// 自动挂起标志
        /// </summary>
        public int IsAutoSuspend;

        /// <summary>
        /// 业务单元
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] businessUnit;

        /// <summary>
        /// 请求编号
        /// </summary>
        public int RequestId;

        /// <summary>
        /// 用户强平标志
        /// </summary>
        public int UserForceClose;

        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 预埋报单编号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] parkedOrderId;

        /// <summary>
        /// 用户类型
        /// </summary>
        public byte UserType;

        /// <summary>
        /// 预埋单状态
        /// </summary>
        public byte Status;

        /// <summary>
        /// 错误代码
        /// </summary>
        public int ErrorId;

        /// <summary>
        /// 错误信息
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] errorMsg;

        /// <summary>
        /// 互换单标志
        /// </summary>
        public int IsSwapOrder;

        /// <summary>
        /// 资金账号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

        /// <summary>
        /// 币种代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;

        /// <summary>
        /// 客户代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] clientId;

        /// <summary>
        /// 投资单元代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] reserve2;

        /// <summary>
        /// Mac地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] macAddress;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// IP地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        private byte[] ipAddress;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 投资者代码
        /// </summary>
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

        /// <summary>
        /// 报单引用
        /// </summary>
        public string OrderRef { get => StringHelper.GetString(orderRef); set => orderRef = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 用户代码
        /// </summary>
        public string UserId { get => StringHelper.GetString(userId); set => userId = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// 组合开平标志
        /// </summary>
        public string CombOffsetFlag { get => StringHelper.GetString(combOffsetFlag); set => combOffsetFlag = StringHelper.ToBytes(value, 5); }

        /// <summary>
        /// 组合投机套保标志
        /// </summary>
        public string CombHedgeFlag { get => StringHelper.GetString(combHedgeFlag); set => combHedgeFlag = StringHelper.ToBytes(value, 5); }

        /// <summary>
        /// GTD日期
        /// </summary>
        public string GTDDate { get => StringHelper.GetString(gTDDate); set => gTDDate = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 业务单元
        /// </summary>
        public string BusinessUnit { get => StringHelper.GetString(businessUnit); set => businessUnit = StringHelper.ToBytes(value, 21); }

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 预埋报单编号
        /// </summary>
        public string ParkedOrderId { get => StringHelper.GetString(parkedOrderId); set => parkedOrderId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMsg { get => StringHelper.GetString(errorMsg); set => errorMsg = StringHelper.ToBytes(value, 81); }

        /// <summary>
        /// 资金账号
        /// </summary>
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 币种代码
        /// </summary>
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }

        /// <summary>
        /// 客户代码
        /// </summary>
        public string ClientId { get => StringHelper.GetString(clientId); set => clientId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 投资单元代码
        /// </summary>
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve2 { get => StringHelper.GetString(reserve2); set => reserve2 = StringHelper.ToBytes(value, 16); }

        /// <summary>
        /// Mac地址
        /// </summary>
        public string MacAddress { get => StringHelper.GetString(macAddress); set => macAddress = StringHelper.ToBytes(value, 21); }

        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

        /// <summary>
        /// IP地址
        /// </summary>
        public string IpAddress { get => StringHelper.GetString(ipAddress); set => ipAddress = StringHelper.ToBytes(value, 33); }

    }

    /// <summary>
    /// 查询银期签约关系
    /// </summary>
    public struct QryAccountregisterField
    {
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// 资金账号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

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
        /// 币种代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 资金账号
        /// </summary>
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 银行代码
        /// </summary>
        public string BankId { get => StringHelper.GetString(bankId); set => bankId = StringHelper.ToBytes(value, 4); }

        /// <summary>
        /// 银行分支机构代码
        /// </summary>
        public string BankBranchId { get => StringHelper.GetString(bankBranchId); set => bankBranchId = StringHelper.ToBytes(value, 5); }

        /// <summary>
        /// 币种代码
        /// </summary>
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }

    }

    /// <summary>
    /// 查询经纪公司交易算法
    /// </summary>
    public struct QryBrokerTradingAlgosField
    {
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

    }

    /// <summary>
    /// 查询经纪公司交易参数
    /// </summary>
    public struct QryBrokerTradingParamsField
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
        /// 币种代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] currencyId;

        /// <summary>
        /// 资金账号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] accountId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 投资者代码
        /// </summary>
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 币种代码
        /// </summary>
        public string CurrencyId { get => StringHelper.GetString(currencyId); set => currencyId = StringHelper.ToBytes(value, 4); }

        /// <summary>
        /// 资金账号
        /// </summary>
        public string AccountId { get => StringHelper.GetString(accountId); set => accountId = StringHelper.ToBytes(value, 13); }

    }

    /// <summary>
    /// 查询保证金监控中心资金账户密钥
    /// </summary>
    public struct QryCFMMCTradingAccountKeyField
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
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 投资者代码
        /// </summary>
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

    }

    /// <summary>
    /// 查询分类合约。
    /// </summary>
    public struct QryClassifiedInstrumentField
    {
        /// <summary>
        /// 合约代码
        /// 代码为空在查询时有特殊含义，详见具体接口。
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 合约在交易所的代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] exchangeInstId;

        /// <summary>
        /// 产品代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] productId;

        /// <summary>
        /// 合约交易状态
        /// 这个字段在查询时后面+，表示将>=当前状态的合约返回
        /// </summary>
        public byte TradingType;

        /// <summary>
        /// 合约分类类型
        /// </summary>
        public byte ClassType;

        /// <summary>
        /// 合约代码
        /// 代码为空在查询时有特殊含义，详见具体接口。
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 合约在交易所的代码
        /// </summary>
        public string ExchangeInstId { get => StringHelper.GetString(exchangeInstId); set => exchangeInstId = StringHelper.ToBytes(value, 81); }

        /// <summary>
        /// 产品代码
        /// </summary>
        public string ProductId { get => StringHelper.GetString(productId); set => productId = StringHelper.ToBytes(value, 81); }

    }

    /// <summary>
    /// 查询申请组合
    /// </summary>
    public struct QryCombActionField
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
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 投资单元代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 投资者代码
        /// </summary>
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 投资单元代码
        /// </summary>
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }

        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

    }

    /// <summary>
    /// 查询组合合约安全系数
    /// </summary>
    public struct QryCombInstrumentGuardField
    {
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

    }

    /// <summary>
    /// 组合合约保证金优惠比例查询结构体
    /// </summary>
    public struct QryCombPromotionParamField
    {
        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

    }

    /// <summary>
    /// 查询签约银行
    /// </summary>
    public struct QryContractBankField
    {
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// 银行代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] bankId;

        /// <summary>
        /// 银行分中心代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private byte[] bankBrchId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 银行代码
        /// </summary>
        public string BankId { get => StringHelper.GetString(bankId); set => bankId = StringHelper.ToBytes(value, 4); }

        /// <summary>
        /// 银行分中心代码
        /// </summary>
        public string BankBrchId { get => StringHelper.GetString(bankBrchId); set => bankBrchId = StringHelper.ToBytes(value, 5); }

    }

    /// <summary>
    /// 查询行情
    /// </summary>
    public struct QryDepthMarketDataField
    {
        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 产品类型
        /// </summary>
        public byte ProductClass;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

    }

    /// <summary>
    /// 仓单折抵信息查询
    /// </summary>
    public struct QryEWarrantOffsetField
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
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 投资单元代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }

        /// <summary>
        /// 投资者代码
        /// </summary>
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }

        /// <summary>
        /// 投资单元代码
        /// </summary>
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }

        /// <summary>
        /// 合约代码
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }

    }

    /// <summary>
    /// 查询交易所
    /// </summary>
    public struct QryExchangeField
    {
        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 交易所代码
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }

    }

    /// <summary>
    /// 查询交易所保证金率调整。
    /// </summary>
    public struct QryExchangeMarginRateAdjustField
    {
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 投机套保标志
        /// </summary>
        public byte HedgeFlag;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        /// <summary>
        /// Reserve1 maps onto the 31-byte reserve1 buffer. Every set replaces the whole array with
        /// a new one built for exactly 31 bytes, so the marshalled record keeps its fixed size.
        /// This property can be reordered or removed without moving any bytes, because only field
        /// declaration order affects the native layout.
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        /// <summary>
        /// InstrumentId is backed by an 81-byte buffer. Unlike the margin-rate query below, this
        /// record has no exchange code buffer, so the instrument text and the one-byte HedgeFlag
        /// before it are the only ways to narrow the query. The length passed to ToBytes must stay
        /// equal to the SizeConst of 81 on instrumentId. Otherwise the buffer written here would
        /// disagree with the size the marshaller copies.
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// 查询交易所保证金率。
    /// </summary>
    public struct QryExchangeMarginRateField
    {
        /// <summary>
        /// 经纪公司代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        /// <summary>
        /// 保留的无效字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;

        /// <summary>
        /// 投机套保标志
        /// </summary>
        public byte HedgeFlag;

        /// <summary>
        /// 交易所代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;

        /// <summary>
        /// 合约代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// 经纪公司代码
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        /// <summary>
        /// Reserve1 is a 31-byte slot that stays in the record between brokerId and HedgeFlag. It
        /// keeps the later fields at their native offsets. Dropping the private field would shift
        /// HedgeFlag, exchangeId and instrumentId for the native library.
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        /// <summary>
        /// ExchangeId writes a 9-byte buffer. Its SizeConst and the length given to ToBytes are
        /// both 9, and the two must change together if the native record changes. The buffer comes
        /// after the HedgeFlag byte, and this struct uses the default sequential layout. The
        /// marshaller therefore places it right after that byte, following the native library's own
        /// packing.
        /// </summary>
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        /// <summary>
        /// InstrumentId is the last field of the record and is backed by an 81-byte buffer. Setting
        /// it rebuilds only that array and leaves the other fields untouched. Because the struct is
        /// a value type, the setter changes only the copy it is called on. A copy taken earlier,
        /// for example one already handed to a call, keeps its old buffer.
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

}
