/*
 * Turns a group order request into a per-account plan of order arguments and close shortages. All
 * data comes in through arguments and delegates: getQuantity sizes each account, getPositions
 * supplies positions, and buildCloseArgs turns a position and a volume into close orders. For an
 * opening order, each qualifying account gets one open-offset order. For a closing order, the
 * matching opposite-side position caps the volume, and any shortfall is recorded.
 */
namespace GalvaRia.TradeCenter
{
    using System;
    using System.Collections.Generic;
    using GalvaRia.Interface.Trade;
    using GalvaRia.Model;

    public static class TradeGroupOrderPlanPolicy
    {
        public static PosSide GetClosePosSide(OrderSide orderSide)
        {
            // A buy closes a short position; any other side closes a long one.
            return orderSide == OrderSide.Buy ? PosSide.Short : PosSide.Long;
        }

        public static TradeGroupOrderPlan BuildPlan(
            TradeGroupOrderRequest request,
            List<TradeAccount> checkedAccounts,
            Func<TradeAccount, int> getQuantity,
            Func<BrokerAccount, List<PositionInfo>> getPositions,
            Func<PositionInfo, int, List<SendOrderArg>> buildCloseArgs)
        {
            var plan = new TradeGroupOrderPlan
            {
                GroupID = request?.GroupID
            };

            // Missing inputs give a plan with no orders added, carrying the request's GroupID, or
            // null when the request itself is null.
            if (request == null || checkedAccounts == null || getQuantity == null)
            {
                return plan;
            }

            PosSide closeSide = GetClosePosSide(request.OrderSide);

            foreach (var account in checkedAccounts)
            {
                if (account?.BrokerAccount == null)
                {
                    continue;
                }

                int quantity = getQuantity(account);
                // Accounts sized at zero or below are skipped without any entry, including no
                // shortage.
                if (quantity <= 0)
                {
                    continue;
                }

                if (!request.IsClose)
                {
                    // An opening order is always a single SendOrderArg with Offset.Open for the
                    // full computed quantity.
                    plan.AccountOrders.Add(new TradeGroupAccountOrder
                    {
                        BrokerAccount = account.BrokerAccount,
                        Quantity = quantity,
                        OrderArgs = new List<SendOrderArg>
                        {
                            CreateOrderArg(request, quantity)
                        }
                    });
                    continue;
                }

                var position = FindPosition(getPositions, account.BrokerAccount, request, closeSide);
                // An account with no matching position is skipped without any shortage being
                // recorded.
                if (position == null)
                {
                    continue;
                }

                // For example, Position 10 and Frozen 3 give 7 available. A request of 8 records a
                // shortage of 8 against 7 and then closes 7. If Frozen is at least Position, a
                // shortage is recorded but no order is made.
                int available = position.Position - position.Frozen;
                if (quantity > available)
                {
                    plan.CloseShortages.Add(new TradeGroupCloseShortage
                    {
                        BrokerAccount = account.BrokerAccount,
                        RequestedQuantity = quantity,
                        AvailableQuantity = available
                    });
                }

                int closeQuantity = Math.Min(quantity, available);
                if (closeQuantity <= 0)
                {
                    continue;
                }

                // The callback may return several args for one account. A null callback or an
                // empty result skips the account, though any shortage recorded above stays in the
                // plan.
                var orderArgs = buildCloseArgs != null
                    ? buildCloseArgs(position, closeQuantity)
                    : null;

                if (orderArgs == null || orderArgs.Count == 0)
                {
                    continue;
                }

                plan.AccountOrders.Add(new TradeGroupAccountOrder
                {
                    BrokerAccount = account.BrokerAccount,
                    Quantity = closeQuantity,
                    OrderArgs = orderArgs
                });
            }

            return plan;
        }

        private static PositionInfo FindPosition(
            Func<BrokerAccount, List<PositionInfo>> getPositions,
            BrokerAccount brokerAccount,
            TradeGroupOrderRequest request,
            PosSide closeSide)
        {
            var positions = getPositions?.Invoke(brokerAccount);
            // Takes the first position that matches symbol, close side and hedge flag; Exchange is
            // not compared.
            return positions?.Find(item =>
                item != null &&
                item.Symbol == request.Symbol &&
                item.PosSide == closeSide &&
                item.HedgeFlag == request.HedgeFlag);
        }

        private static SendOrderArg CreateOrderArg(TradeGroupOrderRequest request, int quantity)
        {
            return new SendOrderArg
            {
                Symbol = request.Symbol,
                Exchange = request.Exchange,
                OrderSide = request.OrderSide,
                Price = request.Price,
                Quantity = quantity,
                OrderType = request.OrderType,
                Offset = Offset.Open,
                HedgeFlag = request.HedgeFlag
            };
        }
    }
}
