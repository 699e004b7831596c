/*
 * Gathers the operations the follow-price logic depends on: reading an order's quote, its price
 * step, cancelling and awaiting, sending orders, listing an account's orders, and a cancellable
 * delay in seconds.
 */
using GalvaRia.Model;

namespace GalvaRia.Trade.Widgets.OrderListWidget;

internal interface IContinuousFollowPriceGateway
{
    bool TryGetOrderQuote(OrderInfo order, OrderType orderType, out double price);

    double ResolvePriceStep(OrderInfo order);

    Task<ResultInfo> CancelAndAwaitAsync(BrokerAccount account, OrderInfo order);

    Task<ResultInfo<string>> SendOrderAsync(BrokerAccount account, SendOrderArg orderArg);

    IReadOnlyList<OrderInfo> GetOrders(BrokerAccount account);

    Task DelayAsync(int seconds, CancellationToken cancellationToken);
}
