namespace GalvaRia.Logging
{
    /// <summary>
    /// 用于定义业务过程中需要向腾讯障碍平台(APM)提交的错误日志类型名称
    /// APM平台上展示错误信息类别：模块名.错误信息类别
    /// </summary>
    internal class APMBusinessType
    {
        /// <summary>
        /// 期货行情Web请求失败
        /// </summary>
        public const string FuturesWebRequestFailed = nameof(FuturesWebRequestFailed);

        /// <summary>
        /// 实时盘口请求后台推送延迟
        /// </summary>
        public const string BlockDelay = nameof(BlockDelay);

        /// <summary>
        /// 日K线请求返回为空
        /// </summary>
        public const string KLineDelayEmpty = nameof(KLineDelayEmpty);

        /// <summary>
        /// 分时请求返回为空
        /// </summary>
        public const string TrendDelayEmpty = nameof(TrendDelayEmpty);

        /// <summary>
        /// 交易链接非正常断开
        /// </summary>
        public const string TradeDisconnect = nameof(TradeDisconnect);

        /// <summary>
        /// 保证金查询失败
        /// </summary>
        public const string MarginQueryingFailed = nameof(MarginQueryingFailed);

        /// <summary>
        /// 异常队列已满
        /// </summary>
        public const string APMExceptionQueueFull = nameof(APMExceptionQueueFull);
        /// <summary>
        /// 日志过大不可上传
        /// </summary>
        public const string LogsOutOfMaxSize = nameof(LogsOutOfMaxSize);
    }

    /// <summary>
    /// 如果异常信息过大，则写日志
    /// </summary>
    internal static class TraceCodeType
    {
        /// <summary>
        /// 默认
        /// </summary>
        public static string Default = $"Default";

        /// <summary>
        /// 请求耗时
        /// </summary>
        public static string RequestDelay = "RequestDelay";

        /// <summary>
        /// 请求数据为空
        /// </summary>
        public static string RequestEmpty = "RequestEmpty";

        /// <summary>
        /// 异常信息过大，超过
        /// </summary>
        public static string OutMemory = "OutMemory";
    }

    /// <summary>
    /// Holds an exception together with the business location where it happened and any extra text
    /// to report with it.
    /// </summary>
    internal class ExceptionInformation
    {
        /// <summary>
        /// <inheritdoc cref="ExceptionInformation"/>
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// 对应的业务执行位置
        /// </summary>
        public string Subname { get; set; }

        /// <summary>
        /// 额外日志信息
        /// </summary>
        public string AuxiliaryInfo { get; set; }
    }
}
