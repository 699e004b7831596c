/*
 * Decides whether a position, order or transaction is listed on trade pages: null items and those
 * whose hedge flag is Speculation are hidden, and every other hedge flag is shown.
 */
using GalvaRia.Model;

namespace GalvaRia.Trade.Widgets.Common
{
    /// <summary>
    /// 交易页面展示层过滤规则。
    /// 在交易页面中隐藏投机标志的持仓、委托与成交。
    /// </summary>
    internal static class TradeDisplayFilter
    {
        public static bool ShouldShow(PositionInfo? position)
        {
            return position is not null && position.HedgeFlag != HedgeFlag.Speculation;
        }

        public static bool ShouldShow(OrderInfo? order)
        {
            return order is not null && order.HedgeFlag != HedgeFlag.Speculation;
        }

        public static bool ShouldShow(TransactionInfo? transaction)
        {
            return transaction is not null && transaction.HedgeFlag != HedgeFlag.Speculation;
        }
    }
}
