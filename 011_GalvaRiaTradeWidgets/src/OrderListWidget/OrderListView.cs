/*
 * Runs continuous price following on a resting order: it cancels the order and resubmits the
 * unfilled remainder as a limit order at a price moved further toward the market each round.
 * ContinuousFollowPriceRunner holds all of the decision logic and reaches quotes, price steps,
 * orders, cancel, send and waiting only through IContinuousFollowPriceGateway.
 * OrderListContinuousFollowPriceGateway implements that gateway on the trade, trade-caller and
 * quote services. Each round reads back the order list to learn filled quantity and find the new
 * order. FuturesOrderListModule is the module that creates the order list widget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using Avalonia;
using GalvaRia.Business;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.OrderListWidget;

/// <summary>
/// Outcome of one run. Failure and stop results keep the defaults: an empty OrderId, a NaN Price
/// and a Quantity of 0.
/// </summary>
internal readonly record struct ContinuousFollowPriceResult(
    ContinuousFollowPriceOutcome Outcome,
    string Message,
    string OrderId = "",
    double Price = double.NaN,
    int Quantity = 0);

internal sealed class ContinuousFollowPriceRunner
{
    /// <summary>
    /// Caps the number of replace-and-check rounds in limit mode, so the loop always ends.
    /// </summary>
    internal const int MaximumFollowAttempts = 100;
    private readonly IContinuousFollowPriceGateway _gateway;

    internal ContinuousFollowPriceRunner(IContinuousFollowPriceGateway gateway)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
    }

    internal async Task<ContinuousFollowPriceResult> RunAsync(
        BrokerAccount account,
        OrderInfo baseOrder,
        ContinuousFollowPriceSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(baseOrder);

        // Market mode skips the tick loop and makes exactly one replacement at the market
        // reference price.
        if (settings.UseMarketPrice)
        {
            return await RunMarketFollowAsync(account, baseOrder, cancellationToken);
        }

        // Option quotes may be zero or negative and still count as valid. For all other products
        // the quote must be strictly positive.
        var isOptionOrder = baseOrder.ProductClass == ProductClass.Option;
        if (!_gateway.TryGetOrderQuote(baseOrder, OrderType.Limit, out var followPrice) ||
            !IsValidFollowPrice(followPrice, isOptionOrder))
        {
            return Failed($"{baseOrder.Symbol} 行情获取失败，连续追价停止");
        }

        // A missing step comes back as NaN and fails here, because every tick calculation below
        // divides or multiplies by it.
        var priceStep = _gateway.ResolvePriceStep(baseOrder);
        if (!IsValidPrice(priceStep))
        {
            return Failed($"{baseOrder.Symbol} 缺少最小变动价位，连续追价停止");
        }

        // A buy moves its price up each round and a sell moves it down.
        var direction = baseOrder.OrderSide == OrderSide.Buy ? 1 : -1;
        // Counts the ticks already between the original order price and the current quote. For
        // example, a price of 100, a quote of 101.5 and a step of 0.5 give 3 ticks.
        var accumulatedTicks = (int)Math.Floor(Math.Abs((followPrice - baseOrder.Price) / priceStep));
        var currentOrder = baseOrder;
        var attempt = 0;

        while (attempt < MaximumFollowAttempts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Adds 1 tick, then 2, then 3 for every later round. A StopAfterTicks of 0 or less
            // never triggers the stop check below.
            var addedTicks = ResolveAddedTicks(attempt);
            accumulatedTicks += addedTicks;
            // The check runs before any order is sent. Starting at 3 ticks with StopAfterTicks 8,
            // the counts go 4, 6, then 9, so the run stops after two replacements.
            if (settings.StopAfterTicks > 0 && accumulatedTicks >= settings.StopAfterTicks)
            {
                return Stopped("当前价格达到追价终止价位，连续追价已停止");
            }

            // The price builds on the previous follow price, not on the order price. A buy quote
            // of 101.5 with a step of 0.5 becomes 102.0, then 103.0, then 104.5.
            followPrice = MathHelper.CustomRound(followPrice + direction * addedTicks * priceStep, priceStep);
            // Failed and Filled results from the replacement end the run unchanged. Only Submitted
            // continues.
            var replacementResult = await ReplaceOrderAsync(account, currentOrder, followPrice, cancellationToken);
            if (replacementResult.Outcome != ContinuousFollowPriceOutcome.Submitted)
            {
                return replacementResult;
            }

            // Waits the trigger interval so the new order has time to trade before it is looked
            // up.
            await _gateway.DelayAsync(settings.TriggerIntervalSeconds, cancellationToken);
            var submittedOrder = FindSubmittedOrder(account, currentOrder, replacementResult.OrderId, followPrice, replacementResult.Quantity, priceStep);
            if (submittedOrder == null)
            {
                return Failed("未找到新委托，连续追价停止");
            }

            // A partial fill also ends the run. The reported Quantity is the submitted quantity,
            // not the filled amount.
            if (submittedOrder.Status is OrderStatus.Filled or OrderStatus.PartialFilled)
            {
                return new ContinuousFollowPriceResult(ContinuousFollowPriceOutcome.Filled, "追价委托已成交", Price: followPrice, Quantity: replacementResult.Quantity);
            }

            if (!submittedOrder.IsOpen())
            {
                return Stopped("新委托已结束且不可撤，连续追价已停止");
            }

            // The next round cancels this new order and resubmits what is left of it.
            currentOrder = submittedOrder;
            attempt++;
        }

        return Stopped($"连续追价已达到 {MaximumFollowAttempts} 次上限");
    }

    /// <summary>
    /// The resent order is still a limit order, priced at the market reference quote.
    /// </summary>
    private async Task<ContinuousFollowPriceResult> RunMarketFollowAsync(
        BrokerAccount account,
        OrderInfo baseOrder,
        CancellationToken cancellationToken)
    {
        var isOptionOrder = baseOrder.ProductClass == ProductClass.Option;
        if (!_gateway.TryGetOrderQuote(baseOrder, OrderType.Market, out var followPrice) ||
            !IsValidFollowPrice(followPrice, isOptionOrder))
        {
            return Failed($"{baseOrder.Symbol} 市价参考价获取失败，连续追价停止");
        }

        return await ReplaceOrderAsync(account, baseOrder, followPrice, cancellationToken);
    }

    private async Task<ContinuousFollowPriceResult> ReplaceOrderAsync(
        BrokerAccount account,
        OrderInfo currentOrder,
        double price,
        CancellationToken cancellationToken)
    {
        // The token is checked only here. The gateway's cancel and send calls do not take it.
        cancellationToken.ThrowIfCancellationRequested();
        var cancelResult = await _gateway.CancelAndAwaitAsync(account, currentOrder);
        if (cancelResult == null || cancelResult.IsError)
        {
            return Failed($"撤单失败，连续追价停止：{NormalizeError(cancelResult?.ErrorMsg)}");
        }

        // Reads the cancelled order back from the order list, because its Filled value is needed
        // to size the replacement.
        var canceledOrder = _gateway.GetOrders(account).FirstOrDefault(order => string.Equals(order.OrderID, currentOrder.OrderID, StringComparison.Ordinal));
        if (canceledOrder == null)
        {
            return Failed("查询已撤委托失败，连续追价停止");
        }

        // For example, Quantity 10 with Filled 4 leaves 6. Max keeps the result at 0 if Filled
        // exceeds Quantity.
        var remainingQuantity = Math.Max(0, canceledOrder.Quantity - canceledOrder.Filled);
        if (remainingQuantity == 0)
        {
            // A fully filled original counts as Filled, with no price or quantity attached.
            return new ContinuousFollowPriceResult(ContinuousFollowPriceOutcome.Filled, "原委托已全部成交，连续追价结束");
        }

        // Copies the side, offsets and hedge flags from the current order, so only the price, the
        // quantity and the limit type change.
        var orderArg = new SendOrderArg
        {
            Symbol = currentOrder.Symbol,
            Exchange = currentOrder.Exchange,
            OrderSide = currentOrder.OrderSide,
            Offset = currentOrder.Offset,
            LegSecondOffset = currentOrder.LegSecondOffset,
            Price = price,
            Quantity = remainingQuantity,
            OrderType = OrderType.Limit,
            HedgeFlag = currentOrder.HedgeFlag,
            LegSecondHedgeFlag = currentOrder.LegSecondHedgeFlag
        };

        var sendResult = await _gateway.SendOrderAsync(account, orderArg);
        if (sendResult == null || sendResult.IsError)
        {
            return Failed($"重新委托失败，连续追价停止：{NormalizeError(sendResult?.ErrorMsg)}");
        }

        // A null order id from the send becomes empty, which makes FindSubmittedOrder fall back to
        // matching by fields.
        return new ContinuousFollowPriceResult(
            ContinuousFollowPriceOutcome.Submitted,
            "追价委托已提交",
            sendResult.Data ?? string.Empty,
            price,
            remainingQuantity);
    }

    /// <summary>
    /// Looks the order up by id first. Otherwise it takes the newest order, other than the previous
    /// one, that matches the previous order's fields, the sent quantity and the sent price.
    /// </summary>
    private OrderInfo? FindSubmittedOrder(
        BrokerAccount account,
        OrderInfo previousOrder,
        string orderId,
        double price,
        int quantity,
        double priceStep)
    {
        var orders = _gateway.GetOrders(account);
        if (!string.IsNullOrWhiteSpace(orderId))
        {
            var orderById = orders.FirstOrDefault(order => string.Equals(order.OrderID, orderId, StringComparison.Ordinal));
            if (orderById != null)
            {
                return orderById;
            }
        }

        // 委托回报可能晚于SendOrderAsync返回。因此追价确认同样使用委托中心，避免返回值时机不一致导致验证失败。
        var tolerance = priceStep / 2d;
        // The price must fall strictly within half a step: with a step of 0.5, a price of 102.0
        // matches anything from 101.75 up to 102.25, exclusive.
        return orders
            .Where(order => !string.Equals(order.OrderID, previousOrder.OrderID, StringComparison.Ordinal) &&
                            string.Equals(order.Symbol, previousOrder.Symbol, StringComparison.Ordinal) &&
                            order.Exchange == previousOrder.Exchange &&
                            order.Offset == previousOrder.Offset &&
                            order.LegSecondOffset == previousOrder.LegSecondOffset &&
                            order.OrderSide == previousOrder.OrderSide &&
                            order.HedgeFlag == previousOrder.HedgeFlag &&
                            order.LegSecondHedgeFlag == previousOrder.LegSecondHedgeFlag &&
                            order.Quantity == quantity &&
                            Math.Abs(order.Price - price) < tolerance)
            .OrderByDescending(order => order.OrderTime)
            .FirstOrDefault();
    }

    private static int ResolveAddedTicks(int attempt) => attempt switch
    {
        0 => 1,
        1 => 2,
        _ => 3
    };

    private static bool IsValidPrice(double price) => price > 0d && !double.IsNaN(price) && !double.IsInfinity(price);

    /// <summary>
    /// Passing true accepts zero and negative prices as well. NaN and infinity are always rejected.
    /// </summary>
    private static bool IsValidFollowPrice(double price, bool allowNegativePrice)
    {
        if (double.IsNaN(price) || double.IsInfinity(price))
        {
            return false;
        }

        return price > 0d || allowNegativePrice;
    }

    /// <summary>
    /// Replaces a blank error from the trade service with a generic reason.
    /// </summary>
    private static string NormalizeError(string? errorMessage) =>
        string.IsNullOrWhiteSpace(errorMessage) ? "交易服务未返回明确原因" : errorMessage;

    /// <summary>
    /// Failed marks an error from quotes, cancel, send or lookup. Stopped marks a reached limit or
    /// an order that cannot be replaced.
    /// </summary>
    private static ContinuousFollowPriceResult Failed(string message) =>
        new(ContinuousFollowPriceOutcome.Failed, message);

    private static ContinuousFollowPriceResult Stopped(string message) =>
        new(ContinuousFollowPriceOutcome.Stopped, message);
}

/// <summary>
/// Adapts the trade services to the runner's gateway interface.
/// </summary>
internal sealed class OrderListContinuousFollowPriceGateway : IContinuousFollowPriceGateway
{
    /// <summary>
    /// Limits each Task.Delay call to one day, which keeps it far below the largest span Task.Delay
    /// accepts.
    /// </summary>
    private const int MaximumDelaySliceSeconds = 86400;
    private readonly ITrade _trade;
    private readonly ITradeCallerService _tradeCallerService;
    private readonly ITradeQuoteService _quoteService;

    internal OrderListContinuousFollowPriceGateway(
        ITrade trade,
        ITradeCallerService tradeCallerService,
        ITradeQuoteService quoteService)
    {
        _trade = trade ?? throw new ArgumentNullException(nameof(trade));
        _tradeCallerService = tradeCallerService ?? throw new ArgumentNullException(nameof(tradeCallerService));
        _quoteService = quoteService ?? throw new ArgumentNullException(nameof(quoteService));
    }

    bool IContinuousFollowPriceGateway.TryGetOrderQuote(OrderInfo order, OrderType orderType, out double price) =>
        _quoteService.GetOrderQuote(order.Symbol, order.Exchange, orderType, order.OrderSide, out price);

    /// <summary>
    /// Looks up the step by the variety code built from the symbol and exchange. A missing variety
    /// or any exception returns NaN, and the runner treats NaN as failure.
    /// </summary>
    double IContinuousFollowPriceGateway.ResolvePriceStep(OrderInfo order)
    {
        try
        {
            var futuresCode = new ServiceBase.Instruments.Code_F(order.Symbol, order.Exchange);
            return ServiceBase.Instruments.VarietyManager.VarietyInfos.TryGetValue(futuresCode.GetVarietyCode(), out var varietyInfo)
                ? varietyInfo.PriceStep
                : double.NaN;
        }
        catch (Exception exception)
        {
            // 只记录异常类型，避免把交易标识写入日志。
            LogHelper.Trade.LogWarn($"[ContinuousFollowPrice] Resolve price step failed. exceptionType={exception.GetType().Name}");
            return double.NaN;
        }
    }

    Task<ResultInfo> IContinuousFollowPriceGateway.CancelAndAwaitAsync(BrokerAccount account, OrderInfo order) =>
        _trade.CancelOrderService.CancelAndAwaitAsync(account, order);

    Task<ResultInfo<string>> IContinuousFollowPriceGateway.SendOrderAsync(BrokerAccount account, SendOrderArg orderArg) =>
        _tradeCallerService.SendOrder(account, orderArg);

    /// <summary>
    /// Copies the order list into a list, so each runner query works on its own snapshot.
    /// </summary>
    IReadOnlyList<OrderInfo> IContinuousFollowPriceGateway.GetOrders(BrokerAccount account) =>
        _trade.OrderDataCenter.Get(account).ToList();

    /// <summary>
    /// Waits at least 1 second even for zero or negative input. For example, 200000 seconds is
    /// split into waits of 86400, 86400 and 27200 seconds.
    /// </summary>
    async Task IContinuousFollowPriceGateway.DelayAsync(int seconds, CancellationToken cancellationToken)
    {
        var remainingSeconds = Math.Max(1, seconds);
        while (remainingSeconds > 0)
        {
            var sliceSeconds = Math.Min(remainingSeconds, MaximumDelaySliceSeconds);
            await Task.Delay(TimeSpan.FromSeconds(sliceSeconds), cancellationToken);
            remainingSeconds -= sliceSeconds;
        }
    }
}

/// <summary>
/// Registers the futures order list widget key and builds the widget with the ITrade instance taken
/// from the service locator.
/// </summary>
public sealed class FuturesOrderListModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FuturesOrderList;

    public override Widget CreateWidget() =>
        new OrderListWidget(ServiceLocator.GetService<ITrade>());
}
