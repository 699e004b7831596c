namespace GalvaRia.Logging
{
    /// <summary>
    /// 分析 P层的P_TradeCore初始化及数据交互埋点是一个重要数据指标，需要在P层的数据交互埋点;
    /// </summary>
    public enum TradeLoginStep
    {
        /// <summary>
        /// 登录
        /// </summary>
        DoLogin,
        /// <summary>
        /// 柜台初始化完成
        /// </summary>
        CounterInited,
        /// <summary>
        /// 合约同步完成
        /// </summary>
        ContractInited,
        /// <summary>
        /// 交易界面展示
        /// </summary>
        MainWindowShown,
    }

    /// <summary>
    /// 行情初始化埋点
    /// </summary>
    public enum QuoteLoginStep
    {
        /// <summary>
        /// 登陆
        /// </summary>
        DoLogin,
        /// <summary>
        /// 认证结束
        /// </summary>
        AuthEnd,
        /// <summary>
        /// 服务器链接正常
        /// </summary>
        ServerConnected,
        /// <summary>
        /// 主界面弹出
        /// </summary>
        MainWindowShown,
    }
}
