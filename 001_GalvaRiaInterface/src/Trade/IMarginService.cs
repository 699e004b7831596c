using GalvaRia.Model;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade
{
    /// <summary>
    /// 交易保证金和手续费计算服务接口
    /// </summary>
    public interface IMarginService
    {
        /// <summary>
        /// 获取保证金信息（完整版，包含占用和冻结）
        /// </summary>
        /// <param name="account">交易账号</param>
        /// <param name="symbol">交易代码</param>
        /// <param name="exchange">交易所</param>
        /// <param name="price">交易价格</param>
        /// <param name="volume">交易张数</param>
        /// <param name="hedgeFlag">投机套保标志</param>
        Task<MarginInfo> GetMarginAsync(BrokerAccount account, string symbol,
            Exchange_F exchange, double price, int volume = 1,
            HedgeFlag hedgeFlag = HedgeFlag.Speculation);

        /// <summary>
        /// 获取指定方向的保证金（简化版）
        /// </summary>
        /// <param name="account">交易账号</param>
        /// <param name="symbol">交易代码</param>
        /// <param name="exchange">交易所</param>
        /// <param name="price">交易价格</param>
        /// <param name="volume">交易张数</param>
        /// <param name="side">交易方向（买开/卖开）</param>
        Task<double> GetMarginForSideAsync(BrokerAccount account, string symbol,
            Exchange_F exchange, double price, int volume, OrderSide side);

        /// <summary>
        /// 获取订单期望的手续费
        /// </summary>
        /// <param name="account">交易账号</param>
        /// <param name="order">订单信息</param>
        Task<double> GetCommissionAsync(BrokerAccount account, OrderInfo order);

        /// <summary>
        /// 获取成交的实际手续费
        /// </summary>
        /// <param name="account">交易账号</param>
        /// <param name="transaction">成交信息</param>
        /// <param name="isCloseToday">是否平今（仅对上海期货/能源交易所的平仓成交有效，其他交易所传null）</param>
        Task<double> GetCommissionAsync(BrokerAccount account, TransactionInfo transaction, bool? isCloseToday);

        /// <summary>
        /// 获取期权的期权类型
        /// </summary>
        OptionMoneyType GetOptionMoneyType(string symbol, Exchange_F exchange, double price);
    }
}
