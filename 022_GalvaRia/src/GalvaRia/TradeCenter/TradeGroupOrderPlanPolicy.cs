using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// Pure mapping of (request, checked accounts, per-account quantities, positions) onto a
    /// <see cref="TradeGroupOrderPlan"/>. No account/position/order-terminal access: callers supply the
    /// resolved quantity, position lookup and close-arg builder as delegates.
    /// </summary>
    public static class TradeGroupOrderPlanPolicy
    {
        /// <summary>
        /// Close positions on the opposite side: selling (Out) closes a long (Long); buying (In) closes
        /// a short (Short). Open orders ignore this and always open <see cref="OrderSide"/>.
        /// </summary>
        public static PosSide GetClosePosSide(OrderSide orderSide)
        {
            return orderSide == OrderSide.Buy ? PosSide.Short : PosSide.Long;
        }

        /// <summary>
        /// Builds the per-account plan. <paramref name="getQuantity"/> resolves the strategy-aware order
        /// quantity for an account (may be &lt;= 0, in which case the account is skipped).
        /// <paramref name="getPositions"/> returns an account's positions and
        /// <paramref name="buildCloseArgs"/> converts a matching position into its close arguments.
        /// Both may be null.
        /// </summary>
        public static TradeGroupOrderPlan BuildPlan(
            TradeGroupOrderRequest request,
            List<TradeAccount> checkedAccounts,
            Func<TradeAccount, int> getQuantity,
            Func<BrokerAccount, List<PositionInfo>> getPositions,
            Func<PositionInfo, int, List<SendOrderArg>> buildCloseArgs)
        {
            // GroupID is set even when the plan is returned empty because of null inputs.
            var plan = new TradeGroupOrderPlan { GroupID = request?.GroupID };
            if (request == null || checkedAccounts == null || getQuantity == null)
            {
                return plan;
            }

            var closePosSide = GetClosePosSide(request.OrderSide);

            foreach (var account in checkedAccounts)
            {
                if (account?.BrokerAccount == null) continue;

                var resolvedVol = getQuantity(account);
                // Accounts whose quantity resolves to 0 or less get neither an order nor a
                // shortage entry.
                if (resolvedVol <= 0) continue;

                if (!request.IsClose)
                {
                    plan.AccountOrders.Add(new TradeGroupAccountOrder
                    {
                        BrokerAccount = account.BrokerAccount,
                        Quantity = resolvedVol,
                        OrderArgs = new List<SendOrderArg> { BuildOpenArg(request, resolvedVol) },
                    });
                    continue;
                }

                var position = FindPosition(getPositions, account.BrokerAccount, request, closePosSide);
                // An account with no matching position is skipped without a shortage entry.
                if (position == null)
                {
                    continue;
                }

                // Worked example: with Position 10, Frozen 3 and a request of 8, a shortage of 8
                // against 7 is recorded and 7 is closed.
                var available = position.Position - position.Frozen;
                if (resolvedVol > available)
                {
                    plan.CloseShortages.Add(new TradeGroupCloseShortage
                    {
                        BrokerAccount = account.BrokerAccount,
                        RequestedQuantity = resolvedVol,
                        AvailableQuantity = available,
                    });
                }
                var closeVol = Math.Min(resolvedVol, available);
                // When nothing is available, the shortage is still recorded but no order is built.
                if (closeVol <= 0) continue;

                var args = buildCloseArgs != null ? buildCloseArgs(position, closeVol) : null;
                // If there is no builder or it gives no args, the account is skipped and any
                // shortage entry stays.
                if (args == null || args.Count == 0) continue;

                plan.AccountOrders.Add(new TradeGroupAccountOrder
                {
                    BrokerAccount = account.BrokerAccount,
                    Quantity = closeVol,
                    OrderArgs = args,
                });
            }

            return plan;
        }

        private static PositionInfo FindPosition(
            Func<BrokerAccount, List<PositionInfo>> getPositions,
            BrokerAccount account,
            TradeGroupOrderRequest request,
            PosSide closePosSide)
        {
            var positions = getPositions?.Invoke(account);
            if (positions == null)
            {
                return null;
            }
            // Only the first match counts. Symbol, position side and hedge flag are compared, and
            // Exchange is not.
            return positions.Find(x =>
                x != null
                && x.Symbol == request.Symbol
                && x.PosSide == closePosSide
                && x.HedgeFlag == request.HedgeFlag);
        }

        /// <summary>
        /// Open order arg. Position/close-side only applies to closes, so open orders always use
        /// <see cref="OrderSide"/> with an open offset.
        /// </summary>
        private static SendOrderArg BuildOpenArg(TradeGroupOrderRequest request, int quantity)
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
                HedgeFlag = request.HedgeFlag,
            };
        }
    }
}
