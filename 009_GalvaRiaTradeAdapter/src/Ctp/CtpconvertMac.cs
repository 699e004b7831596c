/*
 * Converts between the broker's native trading records and codes and the application's model
 * types, in both directions. Inbound, converters turn order, trade, position, account and
 * instrument records into model objects, using the small code-mapping methods for sides, offsets,
 * hedge flags, statuses and exchanges. Outbound, the orderhandler methods turn model enums back
 * into the broker's single-character codes. The class holds no state, and no call order is
 * required. Several pairs of methods map the same codes differently, so which method a caller
 * picks decides how unknown or rare codes come out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Helpers;

namespace GalvaRia.TradeAdapter.Ctp
{
    public static class CtpconvertMac
    {
        /// <summary>
        /// Builds a new list with a per-item copy made by the single-item Clone below. The items
        /// are new objects, but any reference-typed property values are shared with the source. A
        /// null list throws when the foreach starts.
        /// </summary>
        public static List<InvestorPositionDetailField> Clone(this List<InvestorPositionDetailField> data)
        {
            List<InvestorPositionDetailField> result = new List<InvestorPositionDetailField>();
            foreach (var item in data)
            {
                InvestorPositionDetailField filed = Clone(item);
                result.Add(filed);
            }
            return result;
        }

        /// <summary>
        /// Copies the listed properties into a fresh record. Any property not named in the
        /// initializer is not carried over from the source.
        /// </summary>
        public static InvestorPositionDetailField Clone(this InvestorPositionDetailField item)
        {
            var data = new InvestorPositionDetailField
            {
                InstrumentId = item.InstrumentId,
                Direction = item.Direction,
                CloseVolume = item.CloseVolume,
                Volume = item.Volume,
                OpenDate = item.OpenDate,
                OpenPrice = item.OpenPrice,
                CloseProfitByDate = item.CloseProfitByDate,
                CloseProfitByTrade = item.CloseProfitByTrade,
                TradeId = item.TradeId,
                TradingDay = item.TradingDay,
                TimeFirstVolume = item.TimeFirstVolume,
                TradeType = item.TradeType,
                TimeFirstCloseVolume = item.TimeFirstCloseVolume,
                HedgeFlag = item.HedgeFlag,

            };
            return data;
        }

        /// <summary>
        /// Copies each transaction inline, property by property. HedgeFlag, which
        /// ConvertToTransactionInfo sets, is not among the copied properties.
        /// </summary>
        public static List<TransactionInfo> Clone(this List<TransactionInfo> data)
        {
            List<TransactionInfo> result = new List<TransactionInfo>();
            foreach (var item in data)
            {
                var trans = new TransactionInfo
                {
                    Symbol = item.Symbol,
                    Exchange = item.Exchange,
                    Offset = item.Offset,
                    OrderSide = item.OrderSide,
                    Price = item.Price,
                    Volume = item.Volume,
                    ExecutionID = item.ExecutionID,
                    ExecutionTime = item.ExecutionTime,
                    OrderID = item.OrderID,
                    ConfirmID = item.ConfirmID,
                    Fee = item.Fee,
                    CloseProfit = item.CloseProfit,
                    ProductClass = item.ProductClass
                };
                result.Add(trans);
            }

            return result;
        }

        /// <summary>
        /// Trims the exchange order ID. Passing the result of ToOrderSysID back in returns the
        /// original ID, minus any surrounding whitespace.
        /// </summary>
        public static string GetOrderID(string orderSysID)
        {
            return orderSysID.Trim();
        }

        /// <summary>
        /// Right-aligns the ID in a 12-character field with leading spaces. For example, "123"
        /// becomes nine spaces followed by "123". An ID of 12 or more characters is returned
        /// unchanged.
        /// </summary>
        public static string ToOrderSysID(string orderID)
        {
            return orderID.PadLeft(12);
        }

        /// <summary>
        /// Joins the three session identifiers with '|'. For example, front 1, session 2345 and ref
        /// "17" give "1|2345|17". ToOrderIDs splits this form back apart.
        /// </summary>
        public static string GetOrderID(int frontID, int sessionID, string orderRef)
        {
            return $"{frontID}|{sessionID}|{orderRef}";
        }

        /// <summary>
        /// Reverses GetOrderID(int, int, string). Any exception, such as a null input, a
        /// non-numeric part or fewer than three parts, gives false. The out values are assigned one
        /// by one, so a failure can leave some already set. For example, "1|abc|5" returns false
        /// with frontID 1, sessionID 0 and orderRef "". Parts after the third are ignored, so an
        /// orderRef that itself contains '|' comes back cut short.
        /// </summary>
        public static bool ToOrderIDs(string orderID, out int frontID, out int sessionID, out string orderRef)
        {
            frontID = 0;
            sessionID = 0;
            orderRef = "";
            try
            {
                var strs = orderID.Split('|');
                frontID = System.Convert.ToInt32(strs[0]);
                sessionID = System.Convert.ToInt32(strs[1]);
                orderRef = strs[2];
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// The success flag of TryParseExact is ignored. Input that is not exactly eight digits in
        /// yyyyMMdd form returns default(DateTime), which is DateTime.MinValue. This differs from
        /// ParseDateTime, which falls back to the current time.
        /// </summary>
        public static DateTime ConvertDateTime(string date)
        {
            DateTime.TryParseExact(
                          date,
                          "yyyyMMdd",
                          CultureInfo.CurrentCulture,
                          DateTimeStyles.None,
                          out DateTime dt);
            return dt;
        }

        public static PosSide GetDetailPosSide(EnumPosDetailDirectionType arg)
        {
            // Any direction other than Long or Short falls through as Long.
            PosSide value = PosSide.Long;
            switch (arg)
            {
                case EnumPosDetailDirectionType.Long:
                    value = PosSide.Long;
                    break;
                case EnumPosDetailDirectionType.Short:
                    value = PosSide.Short;
                    break;
            }
            return value;
        }

        public static PosSide GetPosSide(EnumPosiDirectionType arg)
        {
            // Unlisted directions fall back to Long. Unlike ParsePosSide, this method keeps Net as
            // its own side.
            PosSide value = PosSide.Long;
            switch (arg)
            {
                case EnumPosiDirectionType.Net:
                    value = PosSide.Net;
                    break;
                case EnumPosiDirectionType.Long:
                    value = PosSide.Long;
                    break;
                case EnumPosiDirectionType.Short:
                    value = PosSide.Short;
                    break;
            }
            return value;
        }

        public static EnumPosiDirectionType ToPosSide(PosSide arg)
        {
            // Inverse of GetPosSide. Any PosSide value outside the three arms maps to Long.
            EnumPosiDirectionType value = EnumPosiDirectionType.Long;
            switch (arg)
            {
                case PosSide.Net:
                    value = EnumPosiDirectionType.Net;
                    break;
                case PosSide.Long:
                    value = EnumPosiDirectionType.Long;
                    break;
                case PosSide.Short:
                    value = EnumPosiDirectionType.Short;
                    break;
            }
            return value;
        }

        public static EnumOffsetFlagType ToOffset(Offset offset)
        {
            // Any Offset without an arm maps to Open.
            EnumOffsetFlagType value = EnumOffsetFlagType.Open;
            switch (offset)
            {
                case Offset.Open:
                    value = EnumOffsetFlagType.Open;
                    break;
                case Offset.Close:
                    value = EnumOffsetFlagType.Close;
                    break;
                case Offset.CloseToday:
                    value = EnumOffsetFlagType.CloseToday;
                    break;
                case Offset.CloseYesterday:
                    value = EnumOffsetFlagType.CloseYesterday;
                    break;
                case Offset.ForceClose:
                    value = EnumOffsetFlagType.ForceClose;
                    break;
                case Offset.ForceOff:
                    value = EnumOffsetFlagType.ForceOff;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Codes '6' and '7' fold into Option and Futures. Any unlisted code, including a
        /// combination of the two, gives None.
        /// </summary>
        public static ProductClass GetProductClass(sbyte arg)
        {
            // ParseProductClass reads the same codes but has no '6' or '7' arm, so those codes
            // give None there and Option or Futures here.
            ProductClass value = ProductClass.None;
            switch (arg)
            {
                case (sbyte)'1':
                    value = ProductClass.Futures;
                    break;
                case (sbyte)'2':
                    value = ProductClass.Option;
                    break;
                case (sbyte)'3':
                    value = ProductClass.Arbitrage;
                    break;
                case (sbyte)'6':
                    value = ProductClass.Option;
                    break;
                case (sbyte)'7':
                    value = ProductClass.Futures;
                    break;
            }
            return value;
        }

        public static EnumHedgeFlagType ToHedgeFlag(HedgeFlag arg)
        {
            // Values without an arm map to Speculation. This covers all four named flags, while
            // ConvertHedgeFlag lacks a MarketMaker arm and sends that flag out as "1".
            EnumHedgeFlagType value = EnumHedgeFlagType.Speculation;
            switch (arg)
            {
                case HedgeFlag.Speculation:
                    value = EnumHedgeFlagType.Speculation;
                    break;
                case HedgeFlag.Arbitrage:
                    value = EnumHedgeFlagType.Arbitrage;
                    break;
                case HedgeFlag.Hedge:
                    value = EnumHedgeFlagType.Hedge;
                    break;
                case HedgeFlag.MarketMaker:
                    value = EnumHedgeFlagType.MarketMaker;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Only the first character is used. Null, empty or all-whitespace input gives Speculation.
        /// The char is narrowed to sbyte, so a character outside 0–127 wraps before the switch and
        /// falls to the default.
        /// </summary>
        public static HedgeFlag GetHedgeFlag(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
                return HedgeFlag.Speculation;
            return GetHedgeFlag((sbyte)arg.First());
        }

        public static HedgeFlag GetHedgeFlag(sbyte arg)
        {
            // Codes '1', '2', '3' and '5' are recognised, and every other code, '4' included,
            // stays Speculation. ParseHedgeFlag has no '5' arm, so it reads MarketMaker as
            // Speculation.
            var value = HedgeFlag.Speculation;
            switch (arg)
            {
                case (sbyte)'1':
                    value = HedgeFlag.Speculation;
                    break;
                case (sbyte)'2':
                    value = HedgeFlag.Arbitrage;
                    break;
                case (sbyte)'3':
                    value = HedgeFlag.Hedge;
                    break;
                case (sbyte)'5':
                    value = HedgeFlag.MarketMaker;
                    break;
            }
            return value;
        }

        public static EnumActionType ToActionType(ActionType actionType)
        {
            // Only Execute maps to Exex. Every other ActionType becomes Abandon, and GetActionType
            // mirrors this.
            if (actionType == ActionType.Execute)
            {
                return EnumActionType.Exex;
            }
            return EnumActionType.Abandon;
        }

        public static ActionType GetActionType(EnumActionType actionType)
        {
            if (actionType == EnumActionType.Exex)
            {
                return ActionType.Execute;
            }
            return ActionType.Abandon;
        }

        public static ExecOrderStatus ConvertExecOrderStatus(EnumOrderSubmitStatusType submit, EnumExecResult result)
        {
            // Combines the execution result with the submit status. Worked cases: NoExec with
            // Accepted gives Accepted; NoExec with any other submit status falls to New. Canceled
            // with Accepted gives Canceled, and otherwise gives Rejected. OK gives Filled whatever
            // the submit status. Unknown with InsertSubmitted gives Submitted, and otherwise New.
            // Each rejection-reason code gives Rejected, and any result without an arm stays New.
            ExecOrderStatus value = ExecOrderStatus.New;
            switch (result)
            {
                case EnumExecResult.NoExec:
                    if (submit == EnumOrderSubmitStatusType.Accepted)
                    {
                        return ExecOrderStatus.Accepted;
                    }
                    break;
                case EnumExecResult.Canceled:
                    if (submit == EnumOrderSubmitStatusType.Accepted)
                    {
                        return ExecOrderStatus.Canceled;
                    }
                    return ExecOrderStatus.Rejected;
                case EnumExecResult.OK:
                    return ExecOrderStatus.Filled;
                case EnumExecResult.Unknown:
                    if (submit == EnumOrderSubmitStatusType.InsertSubmitted)
                    {
                        return ExecOrderStatus.Submitted;
                    }
                    break;
                case EnumExecResult.NoPosition:
                case EnumExecResult.NoDeposit:
                case EnumExecResult.NoParticipant:
                case EnumExecResult.NoClient:
                // The raw code '5' is cast directly and grouped with the named rejection reasons.
                case (EnumExecResult)'5':
                case EnumExecResult.NoInstrument:
                case EnumExecResult.NoRight:
                case EnumExecResult.InvalidVolume:
                case EnumExecResult.NoEnoughHistoryTrade:
                    value = ExecOrderStatus.Rejected;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Maps the broker order status to the app status. The submit status is also needed because
        /// a Canceled status caused by a rejected insert, cancel or modify is reported as Rejected.
        /// A queued order with a pending cancel is reported as Canceling. An unknown status
        /// while the insert is still pending is Submitting.
        /// </summary>
        public static OrderStatus ConvertOrderStatus(EnumOrderStatusType arg, EnumOrderSubmitStatusType submit)
        {
            // Statuses without an arm keep the initial Submitted.
            OrderStatus value = OrderStatus.Submitted;
            switch (arg)
            {
                case EnumOrderStatusType.AllTraded:
                    value = OrderStatus.Filled;
                    break;
                case EnumOrderStatusType.Canceled:
                    // For example, Canceled with CancelRejected as the submit status reports
                    // Rejected, while Canceled with Accepted reports Canceled.
                    value = (submit == EnumOrderSubmitStatusType.InsertRejected
                        || submit == EnumOrderSubmitStatusType.CancelRejected
                        || submit == EnumOrderSubmitStatusType.ModifyRejected) ? OrderStatus.Rejected : OrderStatus.Canceled;
                    break;
                case EnumOrderStatusType.NoTradeNotQueueing:
                    value = OrderStatus.Rejected;
                    break;
                case EnumOrderStatusType.Touched:
                    value = OrderStatus.Submitting;
                    break;
                case EnumOrderStatusType.NoTradeQueueing:
                    value = (submit == EnumOrderSubmitStatusType.CancelSubmitted) ? OrderStatus.Canceling : OrderStatus.Submitted;
                    break;
                case EnumOrderStatusType.NotTouched:
                    // NotTouched is given the enum's default value, whichever member that is.
                    value = default(OrderStatus);
                    break;
                case EnumOrderStatusType.PartTradedNotQueueing:
                    // An order that has partly traded and is no longer queued is reported as
                    // Canceled, not PartialFilled. The traded part stays visible through the
                    // Filled volume.
                    value = OrderStatus.Canceled;
                    break;
                case EnumOrderStatusType.PartTradedQueueing:
                    value = OrderStatus.PartialFilled;
                    break;
                case EnumOrderStatusType.Unknown:
                    value = (submit == EnumOrderSubmitStatusType.InsertSubmitted) ? OrderStatus.Submitting : OrderStatus.Unknown;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Only the first character counts, so a combined flag string is read by its first leg.
        /// Null or whitespace gives default(Offset), while ParseOffset returns Open for null or
        /// empty input.
        /// </summary>
        public static Offset GetOffset(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
                return default(Offset);
            return GetOffset((sbyte)arg.First());
        }

        public static Offset GetOffset(sbyte arg)
        {
            // Unlike ParseOffset, this method keeps '2' and '5' as ForceClose and ForceOff.
            // ParseOffset turns them into Open. Unlisted codes give default(Offset).
            var value = default(Offset);
            switch (arg)
            {
                case (sbyte)'1':
                    value = Offset.Close;
                    break;
                case (sbyte)'3':
                    value = Offset.CloseToday;
                    break;
                case (sbyte)'4':
                    value = Offset.CloseYesterday;
                    break;
                case (sbyte)'0':
                    value = Offset.Open;
                    break;
                case (sbyte)'2':
                    value = Offset.ForceClose;
                    break;
                case (sbyte)'5':
                    value = Offset.ForceOff;
                    break;
            }
            return value;
        }

        public static OrderSide GetOrderSide(EnumDirectionType arg)
        {
            // Anything other than Sell, unknown values included, is treated as Buy.
            OrderSide value = OrderSide.Buy;
            switch (arg)
            {
                case EnumDirectionType.Buy:
                    value = OrderSide.Buy;
                    break;
                case EnumDirectionType.Sell:
                    value = OrderSide.Sell;
                    break;
            }
            return value;
        }

        public static OrderType GetOrderType(EnumOrderPriceTypeType arg)
        {
            // Every price type except LimitPrice is treated as Market. ParseOrderType goes the
            // other way, defaulting unknown codes to Limit.
            if (arg == EnumOrderPriceTypeType.LimitPrice)
            {
                return OrderType.Limit;
            }
            return OrderType.Market;
        }

        public static ProfitAlgorithm GetAlgorithmType(EnumAlgorithmType algorithmType)
        {
            // Algorithm types without an arm fall back to OnlyLost, not None.
            var result = ProfitAlgorithm.OnlyLost;
            switch (algorithmType)
            {
                case EnumAlgorithmType.None:
                    result = ProfitAlgorithm.None;
                    break;
                case EnumAlgorithmType.All:
                    result = ProfitAlgorithm.All;
                    break;
                case EnumAlgorithmType.OnlyLost:
                    result = ProfitAlgorithm.OnlyLost;
                    break;
                default:
                    break;
            }
            return result;
        }

        public static TradeStatus GetContractStatus(EnumInstrumentStatus instrumentStatus)
        {
            // Instrument statuses without an arm are reported as Unknown.
            var result = TradeStatus.Unknown;
            switch (instrumentStatus)
            {
                case EnumInstrumentStatus.BeforeTrading:
                    result = TradeStatus.BeforeTrading;
                    break;
                case EnumInstrumentStatus.NoTrading:
                    result = TradeStatus.NoTrading;
                    break;
                case EnumInstrumentStatus.Continous:
                    result = TradeStatus.Continuous;
                    break;
                case EnumInstrumentStatus.AuctionOrdering:
                    result = TradeStatus.AuctionOrdering;
                    break;
                case EnumInstrumentStatus.AuctionBalance:
                    result = TradeStatus.AuctionBalance;
                    break;
                case EnumInstrumentStatus.AuctionMatch:
                    result = TradeStatus.AuctionMatch;
                    break;
                case EnumInstrumentStatus.Closed:
                    result = TradeStatus.Closed;
                    break;
            }
            return result;
        }

        internal static ForQuoteStatus GetForQuoteStatus(sbyte forQuoteStatus)
        {
            // Only 'a', 'b' and 'c' are recognised. Any other code keeps Submitted rather than a
            // distinct unknown state.
            var result = ForQuoteStatus.Submitted;
            switch (forQuoteStatus)
            {
                case (sbyte)'a':
                    result = ForQuoteStatus.Submitted;
                    break;
                case (sbyte)'b':
                    result = ForQuoteStatus.Accepted;
                    break;
                case (sbyte)'c':
                    result = ForQuoteStatus.Rejected;
                    break;
                default:
                    break;
            }
            return result;
        }

        public static AssetInfo ConvertToAssetInfo(TradingAccountField account)
        {
            // Several names differ between the two sides: Withdraw takes WithdrawQuota and
            // OutBalance takes Withdraw, InBalance takes Deposit, DropIncome takes PositionProfit
            // and Premium takes CashIn. Currency is always set to CNY, whatever the account.
            return new AssetInfo
            {
                AccountID = account.AccountId,
                Available = account.Available,
                Withdraw = account.WithdrawQuota,
                CurrentBalance = account.Balance,
                Margin = account.CurrMargin,
                PreBalance = account.PreBalance,
                InBalance = account.Deposit,
                OutBalance = account.Withdraw,
                FrozenBalance = account.FrozenCash,
                FrozenMargin = account.FrozenMargin,
                FrozenCommission = account.FrozenCommission,
                Commission = account.Commission,
                CloseProfit = account.CloseProfit,
                DropIncome = account.PositionProfit,
                Currency = Currency.CNY,
                Premium = account.CashIn
            };
        }

        public static OrderInfo ConvertToOrderInfo(OrderField order)
        {
            // Assembles the order view from the raw record. OrderID starts empty and is filled
            // below only when the exchange ID is present. Offset and HedgeFlag read the first
            // character of the combined flag strings. OrderTime falls back to the current time
            // when InsertDate or InsertTime is missing or malformed.
            var ctpOrder = new OrderInfo
            {
                OrderID = string.Empty,  // 不要只设置 OrderSysID，因为第一次提交得时候也会收到包含 OrderSysID 的回报
                Symbol = order.InstrumentId,
                Exchange = ParseExchange(order.ExchangeId),
                Price = order.LimitPrice,
                Quantity = order.VolumeTotalOriginal,
                Filled = order.VolumeTraded,
                Offset = GetOffset(order.CombOffsetFlag),
                LegSecondOffset = CTPConvert.GetLegSecondOffset(order.CombOffsetFlag),
                OrderSide = GetOrderSide((EnumDirectionType)order.Direction),
                OrderTime = ParseDateTime(order.InsertDate, order.InsertTime),
                OrderType = GetOrderType((EnumOrderPriceTypeType)order.OrderPriceType),
                Status = ConvertOrderStatus((EnumOrderStatusType)order.OrderStatus, (EnumOrderSubmitStatusType)order.OrderSubmitStatus),
                Note = order.StatusMsg,
                ReportID = order.FrontId.ToString() + order.SessionId + order.OrderRef,
                ConfirmID = order.OrderSysId,
                SessionID = order.SessionId.ToString(),
                FrontID = order.FrontId,
                OrderRef = order.OrderRef,
                HedgeFlag = GetHedgeFlag(order.CombHedgeFlag),
                LegSecondHedgeFlag = CTPConvert.GetLegSecondHedgeFlag(order.CombHedgeFlag)
            };

            // An empty, whitespace or "0" system ID leaves OrderID empty, which also keeps the
            // Submitting status below unchanged.
            var orderSysId = order.OrderSysId;
            if (!string.IsNullOrWhiteSpace(orderSysId) && orderSysId != "0")
            {
                // For example, sys ID "123456" on exchange "DCE" gives "123456-DCE".
                // ConvertToTransactionInfo builds trade OrderIDs the same way, so orders and
                // trades match when their OrderSysId strings are identical. The ID is not trimmed
                // here.
                ctpOrder.OrderID = $"{orderSysId}-{order.ExchangeId}";
            }

            // Once the exchange has assigned an ID, the order is past transmission, so
            // Submitting is raised to Submitted.
            if (ctpOrder.Status == OrderStatus.Submitting && !string.IsNullOrEmpty(ctpOrder.OrderID))
            {
                ctpOrder.Status = OrderStatus.Submitted; // 应用程序引入延时
            }

            // A failed parse leaves TradingDay at the OrderInfo's own default instead of
            // substituting a value.
            var ok = DateTime.TryParseExact(
                           order.TradingDay,
                           "yyyyMMdd",
                           CultureInfo.CurrentCulture,
                           DateTimeStyles.None,
                           out DateTime dt);
            if (ok)
            {
                ctpOrder.TradingDay = dt;
            }

            // Time condition '1' with volume condition '3' maps to FOK, and any other volume
            // condition maps to FAK. Time condition '2' maps to GIS. Any other code leaves
            // Command at its default.
            if (order.TimeCondition == '1')
            {
                ctpOrder.Command = (order.VolumeCondition != '3') ? OrderCommand.FAK : OrderCommand.FOK;
            }
            if (order.TimeCondition == '2')
            {
                ctpOrder.Command = OrderCommand.GIS;
            }
            return ctpOrder;
        }

        public static TransactionInfo ConvertToTransactionInfo(TradeField trade)
        {
            // OrderID follows the same "sysId-exchange" pattern as ConvertToOrderInfo, but is
            // built unconditionally. An empty OrderSysId gives "-" followed by the exchange code.
            // ExecutionID and ConfirmID both carry TradeId.
            var ctpTrade = new TransactionInfo
            {
                ExecutionID = trade.TradeId,
                OrderID = trade.OrderSysId + "-" + trade.ExchangeId,
                Symbol = trade.InstrumentId,
                Exchange = ParseExchange(trade.ExchangeId),
                OrderSide = GetOrderSide((EnumDirectionType)trade.Direction),
                Offset = GetOffset((sbyte)trade.OffsetFlag),
                HedgeFlag = GetHedgeFlag((sbyte)trade.HedgeFlag),
                Price = trade.Price,
                Volume = trade.Volume,
                ExecutionTime = ParseDateTime(trade.TradingDay, trade.TradeTime),
                ConfirmID = trade.TradeId
            };
            return ctpTrade;
        }

        /// <summary>
        /// Builds a position from a broker position record. The contract is optional: without it,
        /// short options keep a positive market value, average prices and option premium stay
        /// unset, and an unrecognised exchange code is kept as SHFE. With it, a
        /// NONE result is replaced by the contract's exchange.
        /// </summary>
        public static PositionInfo ConvertToPositionInfo(InvestorPositionField position, ContractInfo contract = null)
        {
            // Position comes straight from the record, while Frozen, the available today volume,
            // market value and averages are derived below. TAS fields are copied at the end
            // whether or not a contract is given.
            var positionInfo = new PositionInfo
            {
                Symbol = position.InstrumentId,
                Exchange = ParseExchange(position.ExchangeId),
                PosSide = GetPosSide((EnumPosiDirectionType)position.PosiDirection),
                Position = position.Position,
                HedgeFlag = GetHedgeFlag((sbyte)position.HedgeFlag),
                Margin = position.UseMargin,
            };

            // ParseExchange never returns NONE, so this branch depends on the
            // enum or the parser changing.
            if (contract != null && positionInfo.Exchange == Exchange_F.NONE)
            {
                positionInfo.Exchange = contract.Exchange;
            }

            // Rounded to six decimal places to trim floating-point noise from the raw profit.
            positionInfo.DropIncome = Math.Round(position.PositionProfit, 6) ;
            
            //计算冻结持仓
            if (position.PosiDirection == '2')
            {
                positionInfo.Frozen = position.ShortFrozen;
            }
            else if (position.PosiDirection == '3')
            {
                positionInfo.Frozen = position.LongFrozen;
            }
            positionInfo.Frozen += (position.StrikeFrozen + position.AbandonFrozen); //+行权冻结数+放弃行权冻结 

            // TodayPositon also receives today's volume through the chained assignment.
            var today = positionInfo.TodayPositon = position.TodayPosition;
            // SHFE and INE subtract the frozen volume from today's volume, clamped at zero. For
            // example, today 5 and frozen 2 give 3, while frozen 7 gives 0.
            if (positionInfo.Exchange == Exchange_F.SHFE || positionInfo.Exchange == Exchange_F.INE)
            {
                positionInfo.TodayEnablePosition = Math.Max(0, today - positionInfo.Frozen);
            }
            else
            {
                // Other exchanges use yesterday's volume (Position minus today) first. For
                // example, position 10 and today 4 give yesterday 6. Frozen 3 fits in yesterday's
                // 6, so all 4 are available; frozen 8 does not, giving 10 − 8 = 2. This branch is
                // not clamped: frozen 12 gives −2.
                positionInfo.TodayEnablePosition = positionInfo.Frozen > position.Position - today ? position.Position - positionInfo.Frozen : today;
            }

            var cost = position.PositionCost;
            // On DCE and GFEX, PositionCostOffset is subtracted from the position cost before it
            // is used for market value and the hold average price.
            if (positionInfo.Exchange == Exchange_F.DCE || positionInfo.Exchange == Exchange_F.GFEX)
            {
                cost = position.PositionCost - position.PositionCostOffset;
            }
            // Example: cost 10000 and profit 200 give a market value of 10200. With an open cost
            // of 9800, DropIncomeFloat is 400, and a short position flips it to −400. The
            // subtraction happens before the option sign flip below, so that flip does not affect
            // DropIncomeFloat.
            positionInfo.MarketValue = Math.Round((cost)  + position.PositionProfit,  6);
            positionInfo.DropIncomeFloat = positionInfo.MarketValue - Math.Round(position.OpenCost, 6);
            if (positionInfo.PosSide == PosSide.Short)
            {
                positionInfo.DropIncomeFloat *= -1;
            }
            if (contract != null)
            {
                if (contract.ProductClass == ProductClass.Option && positionInfo.PosSide == PosSide.Short)
                {
                    positionInfo.MarketValue *= -1;
                }
                // TAS volume and cost are removed before averaging. For example, with OpenCost
                // 50000, TasPositionCost 0, Lots 10, Position 5 and TasPosition 0, the numerator
                // 50000 goes to Divide against 10 × 5 = 50.
                var openPositionNum = positionInfo.Position - position.TasPosition;
                positionInfo.OpenAvgPrice = Math.Round(position.OpenCost - position.TasPositionCost, 6)
                    .Divide(contract.Lots * openPositionNum, 0);
                // The hold average uses the exchange-adjusted cost from above, so on DCE and GFEX
                // it excludes PositionCostOffset.
                positionInfo.HoldAvgPrice = Math.Round(cost - position.TasPositionCost, 6)
                    .Divide(contract.Lots * openPositionNum , 0);

                if (contract.ProductClass == ProductClass.Option)
                {
                    // Premium is the open average times the full Position, not the non-TAS count,
                    // times Lots. It is negative for a long option. For example, 1000 × 5 × 10
                    // gives 50000, which a long position turns into −50000.
                    positionInfo.OptionInfo.Rolty = positionInfo.OpenAvgPrice * positionInfo.Position * contract.Lots;
                    if (positionInfo.PosSide == PosSide.Long)
                    {
                        positionInfo.OptionInfo.Rolty *= -1;
                    }
                }
            }

            positionInfo.TasPosition = position.TasPosition;
            positionInfo.TasPositionCost = Math.Round(position.TasPositionCost, 6);

            return positionInfo;
        }

        public static ContractInfo ConvertToContractInfo(InstrumentField instrument)
        {
            // ProductClass goes through GetProductClass, so codes '6' and '7' fold into Option and
            // Futures here. An unrecognised exchange code becomes SHFE through ParseExchange.
            return new ContractInfo
            {
                Symbol = instrument.InstrumentId,
                Exchange = ParseExchange(instrument.ExchangeId),
                ContractName = instrument.InstrumentName,
                ProductClass = GetProductClass((sbyte)instrument.ProductClass),
                Lots = instrument.VolumeMultiple,
                PricStep = instrument.PriceTick,
                CreateDate = instrument.CreateDate.ToInt(),
                OpenDate = instrument.OpenDate.ToInt(),
                ExpireDate = instrument.ExpireDate.ToInt(),
                StartDelivDate = instrument.StartDelivDate.ToInt(),
                EndDelivDate = instrument.EndDelivDate.ToInt(),
                IsTrading = instrument.IsTrading,
                MaxLimitOrderVolume = instrument.MaxLimitOrderVolume,
                MinLimitOrderVolume = instrument.MinLimitOrderVolume
            };
        }

        #region orderhandler convert

        /// <summary>
        /// 将OrderSide转换为CTP的买卖方向
        /// </summary>
        public static sbyte ConvertDirection(OrderSide orderSide)
        {
            // Any side other than Buy or Sell is sent as the buy code '0'.
            return orderSide switch
            {
                OrderSide.Buy => (sbyte)'0',
                OrderSide.Sell => (sbyte)'1',
                _ => (sbyte)'0'
            };
        }

        /// <summary>
        /// 将Offset转换为CTP的开平标志
        /// </summary>
        public static string ConvertOffset(Offset offset)
        {
            // Mirror of GetOffset(sbyte): each of the six named offsets survives a round trip
            // through both methods. Unnamed values go out as "0", the open code.
            return offset switch
            {
                Offset.Open => "0",
                Offset.Close => "1",
                Offset.CloseToday => "3",
                Offset.CloseYesterday => "4",
                Offset.ForceClose => "2",
                Offset.ForceOff => "5",
                _ => "0"
            };
        }

        /// <summary>
        /// 将HedgeFlag转换为CTP的投机套保标志
        /// </summary>
        public static string ConvertHedgeFlag(HedgeFlag hedgeFlag)
        {
            // MarketMaker has no arm and goes out as "1", even though GetHedgeFlag reads '5' back
            // as MarketMaker.
            return hedgeFlag switch
            {
                HedgeFlag.Speculation => "1",
                HedgeFlag.Arbitrage => "2",
                HedgeFlag.Hedge => "3",
                _ => "1"
            };
        }

        /// <summary>
        /// 将OrderType转换为CTP的委托价格类型
        /// </summary>
        public static string ConvertOrderType(OrderType orderType)
        {
            // Counterpart of ParseOrderType. Unlisted order types are sent as the limit code "2".
            return orderType switch
            {
                OrderType.Limit => "2",
                OrderType.Market => "1",
                _ => "2"
            };
        }

        /// <summary>
        /// 将Exchange_F转换为CTP的交易所代码
        /// </summary>
        public static string ConvertExchangeToCode(Exchange_F exchange)
        {
            // NONE and any other unlisted exchange give an empty string. For each of the six named
            // exchanges, passing the result to ParseExchange returns the same value.
            return exchange switch
            {
                Exchange_F.SHFE => "SHFE",
                Exchange_F.DCE => "DCE",
                Exchange_F.CZCE => "CZCE",
                Exchange_F.CFFEX => "CFFEX",
                Exchange_F.INE => "INE",
                Exchange_F.GFEX => "GFEX",
                _ => ""
            };
        }
        #endregion
        #region query convert

        /// <summary>
        /// 将交易所代码转换为Exchange_F枚举
        /// </summary>
        public static Exchange_F ParseExchange(string exchangeId)
        {
            // The match is exact and case-sensitive. Null, empty and unknown codes such as "dce"
            // all fall to SHFE, so this method never yields NONE and an unknown exchange cannot be
            // told apart from SHFE.
            return exchangeId switch
            {
                "SHFE" => Exchange_F.SHFE,
                "DCE" => Exchange_F.DCE,
                "CZCE" => Exchange_F.CZCE,
                "CFFEX" => Exchange_F.CFFEX,
                "INE" => Exchange_F.INE,
                "GFEX" => Exchange_F.GFEX,
                _ => Exchange_F.SHFE
            };
        }

        /// <summary>
        /// 将CTP的买卖方向转换为OrderSide
        /// </summary>
        public static OrderSide ParseOrderSide(byte direction)
        {
            // Takes a byte where GetOrderSide takes the typed enum. Any code other than '1' is
            // read as Buy.
            return direction switch
            {
                (byte)'0' => OrderSide.Buy,
                (byte)'1' => OrderSide.Sell,
                _ => OrderSide.Buy
            };
        }

        /// <summary>
        /// 将CTP的开平标志转换为Offset
        /// </summary>
        public static Offset ParseOffset(string combOffsetFlag)
        {
            // Empty input returns Open. Unlike GetOffset, the codes '2' and '5' also fall to Open
            // here rather than to ForceClose or ForceOff.
            if (string.IsNullOrEmpty(combOffsetFlag))
                return Offset.Open;

            char flag = combOffsetFlag[0];
            return flag switch
            {
                '0' => Offset.Open,
                '1' => Offset.Close,
                '3' => Offset.CloseToday,
                '4' => Offset.CloseYesterday,
                _ => Offset.Open
            };
        }

        /// <summary>
        /// 将CTP的投机套保标志转换为HedgeFlag
        /// </summary>
        public static HedgeFlag ParseHedgeFlag(string combHedgeFlag)
        {
            // Unknown first characters, including '5', give Speculation, whereas GetHedgeFlag maps
            // '5' to MarketMaker.
            if (string.IsNullOrEmpty(combHedgeFlag))
                return HedgeFlag.Speculation;

            char flag = combHedgeFlag[0];
            return flag switch
            {
                '1' => HedgeFlag.Speculation,
                '2' => HedgeFlag.Arbitrage,
                '3' => HedgeFlag.Hedge,
                _ => HedgeFlag.Speculation
            };
        }

        /// <summary>
        /// 将CTP的委托价格类型转换为OrderType
        /// </summary>
        public static OrderType ParseOrderType(byte orderPriceType)
        {
            // Unknown price-type codes are read as Limit, the opposite fallback to GetOrderType.
            return orderPriceType switch
            {
                (byte)'1' => OrderType.Market,
                (byte)'2' => OrderType.Limit,
                _ => OrderType.Limit
            };
        }

        /// <summary>
        /// 将CTP的持仓方向转换为PosSide
        /// </summary>
        public static PosSide ParsePosSide(byte posiDirection)
        {
            // There is no Net arm: '2' is Long, '3' is Short, and every other code, a net
            // direction included, becomes Long.
            return posiDirection switch
            {
                (byte)'2' => PosSide.Long,
                (byte)'3' => PosSide.Short,
                _ => PosSide.Long
            };
        }

        /// <summary>
        /// 将CTP的委托状态转换为OrderStatus
        /// </summary>
        public static OrderStatus ParseOrderStatus(byte status)
        {
            // Reads the status byte alone, without the submit status. It therefore never yields
            // Rejected, Canceling or Submitting the way ConvertOrderStatus can, and any unlisted
            // code becomes Unknown.
            return status switch
            {
                (byte)'0' => OrderStatus.Filled,
                (byte)'1' => OrderStatus.PartialFilled,
                (byte)'2' => OrderStatus.PartialFilled,
                (byte)'3' => OrderStatus.Submitted,
                (byte)'4' => OrderStatus.Canceled,
                (byte)'5' => OrderStatus.Canceled,
                _ => OrderStatus.Unknown
            };
        }

        /// <summary>
        /// 将CTP的产品类别转换为ProductClass
        /// </summary>
        public static ProductClass ParseProductClass(byte productClass)
        {
            // Only codes '1' to '3' are recognised. Codes '6' and '7', which GetProductClass folds
            // into Option and Futures, give None here.
            return productClass switch
            {
                (byte)'1' => ProductClass.Futures,
                (byte)'2' => ProductClass.Option,
                (byte)'3' => ProductClass.Arbitrage,
                _ => ProductClass.None
            };
        }

        /// <summary>
        /// 拼接日期和时间字符串并解析为DateTime
        /// </summary>
        public static DateTime ParseDateTime(string date, string time)
        {
            try
            {
                // Blank parts, and any parse failure in the catch below, give the current local
                // time instead of a sentinel value. A missing or malformed timestamp therefore
                // cannot be told apart from a fresh one.
                if (string.IsNullOrWhiteSpace(date) || string.IsNullOrWhiteSpace(time))
                    return DateTime.Now;

                // 格式：yyyyMMdd HH:mm:ss
                string dateTimeStr = $"{date} {time}";
                // The date must be exactly eight digits and the time exactly two-digit hours,
                // minutes and seconds. For example, a time of "9:05:00" fails and returns the
                // current time. A null provider means the current culture is used.
                return DateTime.ParseExact(dateTimeStr, "yyyyMMdd HH:mm:ss", null);
            }
            catch
            {
                return DateTime.Now;
            }
        }
        #endregion
    }
}
