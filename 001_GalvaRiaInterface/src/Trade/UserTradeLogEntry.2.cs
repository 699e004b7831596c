using GalvaRia.Model;


namespace GalvaRia.Interface.Trade
{
    /// <summary>
    /// 交易日志统一数据
    /// </summary>
    public sealed class UserTradeLogEntry
    {
        /// <summary>
        /// 添加时间
        /// </summary>
        public DateTime AddTime { get; init; }

        /// <summary>
        /// 账户
        /// </summary>
        public BrokerAccount? Account { get; init; }

        /// <summary>
        /// Free-text log content; null is allowed, so readers must handle a missing message.
        /// </summary>
        public string? Message { get; init; }
    }
}
