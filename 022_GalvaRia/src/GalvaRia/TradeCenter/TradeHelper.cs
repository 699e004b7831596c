/*
 * Provides trading helpers through one shared static instance. It maps order-type labels, rounds
 * and checks prices against each variety's price step from VarietyManager, tests channel
 * capabilities and works out trade days. Its largest job is turning a holding into close-order
 * arguments. On exchanges other than INE and CZCE a single close order is built. On INE and CZCE
 * the volume is split between today's and older holdings, in the order set by the ShouldCloseToday
 * setting. Arbitrage combinations on those exchanges look up each leg's position, cap the volume
 * by the scarcer leg, and emit combo orders that carry a separate offset for each leg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter
{
    public class TradeHelper : ITradeHelper
    {
        public static TradeHelper Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Created during type initialization and handed out by Instance; it holds no state of its
        /// own.
        /// </summary>
        private static readonly TradeHelper _instance = new TradeHelper();

        public OrderType GetOrderType(string type)
        {
            // Starts at Limit, so a null or unrecognised label also yields a limit order; two of
            // the labels map explicitly to Limit as well.
            OrderType rtn = OrderType.Limit;
            if (type != null)
            {
                switch (type)
                {
                    case "限价":
                        rtn = OrderType.Limit;
                        break;
                    case "市价":
                        rtn = OrderType.Market;
                        break;
                    case "对手价":
                        rtn = OrderType.CounterParty;
                        break;
                    case "排队价":
                        rtn = OrderType.LineUp;
                        break;
                    case "超价":
                        rtn = OrderType.OverPrice;
                        break;
                    case "中间价":
                        rtn = OrderType.Middle;
                        break;
                    case "最新价":
                        rtn = OrderType.Last;
                        break;
                    case "指定价":
                        rtn = OrderType.Limit;
                        break;
                    default:
                        break;
                }
            }
            return rtn;
        }

        /// <summary>
        /// 获取账户登录状态
        /// </summary>
        /// <returns></returns>
        public bool GetLoginStatus(BrokerAccount brokerAccount)
        {
            // Only checks that TradeCallerManager has a caller registered for the account; nothing
            // about the caller's connection is inspected.
            return TradeCallerManager.Instance.Get(brokerAccount) != null;
        }

        /// <summary>
        /// 根据合约最小变动价，获取合约正确价格
        /// </summary>
        /// <param name="price"></param>
        /// <returns></returns>
        public double GetPriceValue(string symbol, Exchange_F exchange, double price)
        {
            Code_F code_F = new Code_F(symbol, exchange);
            // Looks up the variety derived from symbol and exchange; a known variety snaps the
            // price to its PriceStep via MathHelper.CustomRound, and an unknown one just rounds to
            // 4 decimals, e.g. 3.141592 becomes 3.1416.
            if (VarietyManager.VarietyInfos.TryGetValue(code_F.GetVarietyCode(), out VarietyInfo varietyInfo))
            {
                return MathHelper.CustomRound(price, varietyInfo.PriceStep);
            }
            else
            {
                return Math.Round(price, 4);
            }
        }

        /// <summary>
        /// 股指期权通道是否支持交易
        /// </summary>
        /// <param name="tradeCaller"></param>
        /// <returns></returns>
        public bool SupportStockOption(ITradeCaller tradeCaller, List<CounterType> counterTypes = null)
        {
            // An explicit non-empty counterTypes list wins and tradeCaller is then ignored; the
            // caller's own CounterType is used only when the list is null or empty.
            if (counterTypes == null || counterTypes.Count == 0)
            {
                if (tradeCaller == null) return false;
                counterTypes = [tradeCaller.CounterType];
            }            
            return counterTypes.Any(r => r == CounterType.GOptionO || r == CounterType.GOption);
        }

        /// <summary>
        /// 股指组合通道是否支持交易
        /// </summary>
        /// <returns></returns>
        public bool SupportArbitrage(List<CounterType> counterTypes = null)
        {
            if (counterTypes == null || counterTypes.Count == 0)
            {
                // With no list supplied, the decision falls back to TradeCallerManager's current
                // caller, and with no current caller the answer is false.
                if(TradeCallerManager.Instance.CurrentCaller == null) return false;
                counterTypes = [TradeCallerManager.Instance.CurrentCaller.CounterType];
            }
            // CTP is the only counter type that counts as supporting combination trading.
            List<CounterType> CounterTypes = new() { CounterType.CTP };
            return counterTypes.Any(r => CounterTypes.Contains(r));
        }

        /// <summary>
        /// 通道是否为国密通道
        /// </summary>
        /// <returns></returns>
        public bool IsGuoMiCounter(Counter counter)
        {
            if (counter == null || counter.ApiInfos == null || counter.ApiInfos.Count == 0) return false;
            else
            {
                // Returns true as soon as any API entry's TradeIP begins with "sm"; a null,
                // missing or empty ApiInfos list gives false.
                var counterApiInfo = counter.ApiInfos.Find(x => x.TradeIP.StartsWith("sm"));
                if (counterApiInfo != null) return true;
            }
            return false;
        }

        public bool IsXJYXone(string companyID, int counterID)
        {
            var mCompany = CompanyCollection.Companies.Find(r => r.CompanyID == companyID);
            var counter = mCompany?.CounterList?.Find(o => o.CounterID == counterID);
            // True only for one hard-coded company ID whose matching counter has CounterType SM;
            // an unknown company or counter yields false.
            if (mCompany != null && mCompany.CompanyID == "XJYqh" && counter != null && counter.CounterType == CounterType.SM)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        ///  按持仓平仓
        /// </summary>
        /// <param name="position"></param>
        /// <param name="volume"></param>
        /// <param name="price"></param>
        /// <returns></returns>
        public List<SendOrderArg> CloseOrderArgs(PositionInfo position, int volume, double price, OrderType orderType = OrderType.Limit)
        {
            var orderArgs = new List<SendOrderArg>();
            // Invalid input gives an empty list rather than null, so callers can iterate the
            // result directly.
            if (position == null || volume <= 0)
                return orderArgs;

            Code_F code = new(position.Symbol, position.Exchange);
            // Closing a long position needs a sell and closing a short position needs a buy.
            var side = position.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;

            // Outside INE and CZCE the whole requested volume goes out as one Offset.Close order,
            // with no today/yesterday split and no cap against the held volume.
            if (position.Exchange != Exchange_F.INE && position.Exchange != Exchange_F.CZCE)
            {
                var arg = new SendOrderArg
                {
                    Exchange = position.Exchange,
                    Symbol = position.Symbol,
                    Price = price,
                    OrderType = orderType,
                    Offset = Offset.Close,
                    Quantity = volume,
                    OrderSide = side,
                    HedgeFlag = position.HedgeFlag
                };
                orderArgs.Add(arg);
                // For a stock-option subject the order built above is rewritten as a buy-to-open,
                // whatever side the position is on.
                if (code.IsStockOptionSubject())
                {
                    orderArgs?.ForEach(o => o.Offset = Offset.Open);
                    orderArgs?.ForEach(o => o.OrderSide = OrderSide.Buy);
                }
                return orderArgs;
            }

            // A false result (legs could not be derived, or neither leg position exists) falls
            // through to the ordinary split below; a true result with an empty list means nothing
            // was available and is returned as is.
            if (position.ProductClass == ProductClass.Arbitrage
                && TryBuildArbitrageCloseOrderArgs(position, code, volume, price, orderType, side, out var arbitrageOrderArgs))
            {
                return arbitrageOrderArgs;
            }

            // Yesterday's part is whatever is neither frozen nor closable today, e.g. Position 10,
            // Frozen 2, TodayEnablePosition 3 gives today 3 and yesterday 5.
            var todayPosition = Math.Max(0, position.TodayEnablePosition);
            var ydPosition = Math.Max(0, position.Position - position.Frozen - todayPosition);

            // Each AddCloseOrderArg call consumes volume, so the preferred bucket is filled first
            // and any volume beyond both buckets is dropped. With the numbers above and volume 6,
            // preferring today yields CloseToday 3 plus Close 3. The older part uses Offset.Close,
            // not CloseYesterday.
            if (ShouldPreferCloseToday(code))
            {
                AddCloseOrderArg(orderArgs, position, ref volume, todayPosition, price, orderType, side, Offset.CloseToday);
                AddCloseOrderArg(orderArgs, position, ref volume, ydPosition, price, orderType, side, Offset.Close);
            }
            else
            {
                AddCloseOrderArg(orderArgs, position, ref volume, ydPosition, price, orderType, side, Offset.Close);
                AddCloseOrderArg(orderArgs, position, ref volume, todayPosition, price, orderType, side, Offset.CloseToday);
            }

            return orderArgs;
        }

        public ResultInfo<PosSide> GetTwoLegArbitrageClosePosSide(BrokerAccount account, string symbol, Exchange_F exchange, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            // Error code -1 covers a missing account, an empty symbol, and a symbol that Code_F
            // cannot split into two legs.
            if (account == null || string.IsNullOrEmpty(symbol) || !new Code_F(symbol, exchange).TryGetLegCodes(out var leftLeg, out var rightRleg))
                return new ResultInfo<PosSide>(-1, "组合合约腿信息获取失败", PosSide.None);

            // A long combination holds the left leg long and the right leg short; the short
            // combination is the mirror image. Each pairing counts only when both of its legs have
            // unfrozen volume.
            var buyLeft = HasEnableLegPosition(account, hedgeFlag, leftLeg, PosSide.Long)
                && HasEnableLegPosition(account, hedgeFlag, rightRleg, PosSide.Short);
            var sellLeft = HasEnableLegPosition(account, hedgeFlag, leftLeg, PosSide.Short)
                && HasEnableLegPosition(account, hedgeFlag, rightRleg, PosSide.Long);
            // Free volume in both pairings makes the direction ambiguous, so no side is chosen.
            if (buyLeft && sellLeft)
                return new ResultInfo<PosSide>(-1, "两腿存在双向持仓，无法判断组合平仓方向", PosSide.None);
            if (buyLeft)
                return new ResultInfo<PosSide>(0, "ok", PosSide.Long);
            if (sellLeft)
                return new ResultInfo<PosSide>(0, "ok", PosSide.Short);

            return new ResultInfo<PosSide>(-1, "该合约未建仓，无法进行平仓操作！", PosSide.None);
        }

        public int GetTwoLegArbitrageEnableVolume(BrokerAccount account, string symbol, Exchange_F exchange, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            // Returns 0 outside INE/CZCE and for every failure, so callers cannot tell "nothing
            // held" apart from an error.
            if (account == null || string.IsNullOrEmpty(symbol) || !IsTwoLegArbitrageExchange(exchange))
                return 0;

            var posSideResult = GetTwoLegArbitrageClosePosSide(account, symbol, exchange, hedgeFlag);
            if (posSideResult.IsError)
                return 0;
            if (!new Code_F(symbol, exchange).TryGetLegCodes(out var leftLeg, out var rightRleg))
                return 0;

            var posSide = posSideResult.Data;
            var rightPosSide = posSide == PosSide.Long ? PosSide.Short : PosSide.Long;
            var leftEnable = GetLegEnableVolume(FindLegPosition(account, hedgeFlag, leftLeg, posSide));
            var rightEnable = GetLegEnableVolume(FindLegPosition(account, hedgeFlag, rightRleg, rightPosSide));
            // The closable volume is limited by the scarcer leg, e.g. left 5 and right 3 gives 3;
            // no combination position is consulted here.
            return Math.Min(leftEnable, rightEnable);
        }

        private static bool HasEnableLegPosition(BrokerAccount account, HedgeFlag hedgeFlag, Code_F leg, PosSide posSide)
        {
            return GetLegEnableVolume(FindLegPosition(account, hedgeFlag, leg, posSide)) > 0;
        }

        public List<SendOrderArg> CloseTwoLegArbitrageOrderArgs(BrokerAccount account, string symbol, Exchange_F exchange,
            PosSide posSide, int volume, double price, OrderType orderType = OrderType.Limit,
            HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            var orderArgs = new List<SendOrderArg>();
            if (account == null || volume <= 0 || string.IsNullOrEmpty(symbol) || !IsTwoLegArbitrageExchange(exchange))
                return orderArgs;

            // Closing a long combination here is a buy and a short one a sell, which is the
            // reverse of the single-position mapping in CloseOrderArgs.
            var side = posSide == PosSide.Long ? OrderSide.Buy : OrderSide.Sell;
            // Passing -1 as comboAvailable turns off the combination-position cap, so only the two
            // legs limit the volume.
            TryBuildArbitrageCloseArgsCore(account, new Code_F(symbol, exchange), posSide, hedgeFlag,
                volume, price, orderType, side, -1, out orderArgs);
            return orderArgs;
        }

        /// <summary>
        /// These two exchanges are the ones given the today/yesterday split and the two-leg close
        /// handling.
        /// </summary>
        internal static bool IsTwoLegArbitrageExchange(Exchange_F exchange)
        {
            return exchange == Exchange_F.INE || exchange == Exchange_F.CZCE;
        }

        private static bool TryBuildArbitrageCloseOrderArgs(PositionInfo position, Code_F code, int volume, double price,
            OrderType orderType, OrderSide orderSide, out List<SendOrderArg> orderArgs)
        {
            // The combination position's own unfrozen volume, clamped at 0, is passed as an extra
            // cap on top of the leg limits.
            return TryBuildArbitrageCloseArgsCore(position.BrokerAccount, code, position.PosSide, position.HedgeFlag,
                volume, price, orderType, orderSide,
                Math.Max(0, position.Position - position.Frozen), out orderArgs);
        }

        private static bool TryBuildArbitrageCloseArgsCore(BrokerAccount account, Code_F code, PosSide posSide,
            HedgeFlag hedgeFlag, int volume, double price, OrderType orderType, OrderSide orderSide,
            int comboAvailable, out List<SendOrderArg> orderArgs)
        {
            // Returns false only when legs cannot be derived or both leg positions are missing,
            // which callers treat as a cue to fall back; every other outcome returns true,
            // possibly with an empty list.
            orderArgs = new List<SendOrderArg>();
            if (code == null || !code.TryGetLegCodes(out var leftLeg, out var rightRleg))
            {
                LogHelper.Trade.LogWarn("TryBuildArbitrageCloseArgsCore 组合合约拆腿失败：" + code?.InstrumentId);
                return false;
            }

            // The left leg is held on the combination's side and the right leg on the opposite
            // side.
            var rightPosSide = posSide == PosSide.Long ? PosSide.Short : PosSide.Long;
            var leftPosition = FindLegPosition(account, hedgeFlag, leftLeg, posSide);
            var rightPosition = FindLegPosition(account, hedgeFlag, rightRleg, rightPosSide);
            if (leftPosition == null && rightPosition == null)
            {
                LogHelper.Trade.LogWarn($"TryBuildArbitrageCloseArgsCore 两腿持仓均缺失，回落普通口径：{code.InstrumentId} posSide={posSide}");
                return false;
            }
            // A missing leg counts as 0, so when only one leg is found legAvailable becomes 0 and
            // no orders are produced.
            var legAvailable = Math.Min(GetLegEnableVolume(leftPosition), GetLegEnableVolume(rightPosition));
            // A negative comboAvailable means no combination cap.
            if (comboAvailable >= 0)
                legAvailable = Math.Min(legAvailable, comboAvailable);
            if (legAvailable <= 0)
            {
                LogHelper.Trade.LogInfo($"TryBuildArbitrageCloseArgsCore 两腿可用仓位不足：{code.InstrumentId} posSide={posSide}");
                return true;
            }
            if (volume > legAvailable)
                volume = legAvailable;

            GetLegCloseOffsets(leftLeg, leftPosition, out var leftPreferOffset, out var leftFallbackOffset, out var leftPreferVolume);
            GetLegCloseOffsets(rightRleg, rightPosition, out var rightPreferOffset, out var rightFallbackOffset, out var rightPreferVolume);

            // The volume is filled in up to three orders. First both legs use their preferred
            // offset, then the leg with more preferred volume keeps it while the other falls back,
            // then both fall back. Example: volume 5, both legs preferring CloseToday, left today
            // 4, right today 1. That gives 1 order with (CloseToday, CloseToday), 3 with
            // (CloseToday, CloseYesterday) and 1 with (CloseYesterday, CloseYesterday).
            var remainingVolume = volume;
            AddArbitrageCloseArg(orderArgs, code, hedgeFlag, price, orderType, orderSide,
                leftPreferOffset, rightPreferOffset, Math.Min(Math.Min(leftPreferVolume, rightPreferVolume), remainingVolume), ref remainingVolume);
            if (remainingVolume > 0 && leftPreferVolume > rightPreferVolume)
            {
                AddArbitrageCloseArg(orderArgs, code, hedgeFlag, price, orderType, orderSide,
                    leftPreferOffset, rightFallbackOffset, Math.Min(leftPreferVolume - rightPreferVolume, remainingVolume), ref remainingVolume);
            }
            else if (remainingVolume > 0 && rightPreferVolume > leftPreferVolume)
            {
                AddArbitrageCloseArg(orderArgs, code, hedgeFlag, price, orderType, orderSide,
                    leftFallbackOffset, rightPreferOffset, Math.Min(rightPreferVolume - leftPreferVolume, remainingVolume), ref remainingVolume);
            }
            // The remainder is not checked against the fallback buckets; it is bounded only by
            // legAvailable above.
            if (remainingVolume > 0)
            {
                AddArbitrageCloseArg(orderArgs, code, hedgeFlag, price, orderType, orderSide,
                    leftFallbackOffset, rightFallbackOffset, remainingVolume, ref remainingVolume);
            }
            return true;
        }

        private static void GetLegCloseOffsets(Code_F legCode, PositionInfo legPosition, out Offset preferOffset,
            out Offset fallbackOffset, out int preferVolume)
        {
            // A missing leg position gives zero for both buckets. Yesterday is position minus
            // frozen minus today's closable volume, clamped at 0.
            var todayPosition = Math.Max(0, legPosition?.TodayEnablePosition ?? 0);
            var ydPosition = legPosition == null
                ? 0
                : Math.Max(0, legPosition.Position - legPosition.Frozen - todayPosition);
            // Unlike CloseOrderArgs, the fallback here is CloseYesterday rather than Close.
            // preferVolume is the size of the preferred bucket only.
            if (ShouldPreferCloseToday(legCode))
            {
                preferOffset = Offset.CloseToday;
                fallbackOffset = Offset.CloseYesterday;
                preferVolume = todayPosition;
            }
            else
            {
                preferOffset = Offset.CloseYesterday;
                fallbackOffset = Offset.CloseToday;
                preferVolume = ydPosition;
            }
        }

        private static void AddArbitrageCloseArg(List<SendOrderArg> orderArgs, Code_F code, HedgeFlag hedgeFlag,
            double price, OrderType orderType, OrderSide orderSide, Offset firstOffset, Offset secondOffset,
            int quantity, ref int remainingVolume)
        {
            // Quantity is clamped to 0 or more and to what remains, so a zero or negative slice
            // adds no order and leaves remainingVolume unchanged.
            var volume = Math.Min(remainingVolume, Math.Max(0, quantity));
            if (volume <= 0)
                return;

            // One combo order carries both leg offsets, and the same hedge flag is used for both
            // legs.
            orderArgs.Add(new SendOrderArg
            {
                Exchange = code.Exchange,
                Symbol = code.InstrumentId,
                Price = price,
                OrderType = orderType,
                Quantity = volume,
                OrderSide = orderSide,
                Offset = firstOffset,
                LegSecondOffset = secondOffset,
                HedgeFlag = hedgeFlag,
                LegSecondHedgeFlag = hedgeFlag
            });
            remainingVolume -= volume;
        }

        private static PositionInfo FindLegPosition(BrokerAccount account, HedgeFlag hedgeFlag, Code_F leg, PosSide posSide)
        {
            // Returns null for a null or bad leg code, a null account, or no matching position.
            if (leg == null || leg.IsBad || account == null)
                return null;

            // Matches on symbol, side and hedge flag only; the exchange is not compared.
            return DataCenterManger.PositionCenter.Get(account)
                ?.Find(o => o.Symbol == leg.InstrumentId && o.PosSide == posSide && o.HedgeFlag == hedgeFlag);
        }

        private static int GetLegEnableVolume(PositionInfo position)
        {
            if (position == null)
                return 0;

            // Free volume is held minus frozen, never below 0; a null position counts as 0.
            return Math.Max(0, position.Position - position.Frozen);
        }

        internal static bool ShouldPreferCloseToday(ICodeF code)
        {
            // Looks up the close-today preference by variety code through the trade settings
            // service.
            return ServiceBase.Infrastructure.ServiceLocator
                .TryGetService<ITradeSettingsAccessor>()
                .ShouldCloseToday(code.GetVarietyCode());
        }

        private static void AddCloseOrderArg(List<SendOrderArg> orderArgs, PositionInfo position, ref int remainingVolume, int availableVolume, double price, OrderType orderType, OrderSide orderSide, Offset offset)
        {
            // Takes no more than remains and no more than the bucket holds, e.g. remaining 3 with
            // a bucket of 5 gives 3 and leaves remaining at 0.
            var volume = Math.Min(remainingVolume, Math.Max(0, availableVolume));
            if (volume <= 0)
                return;

            orderArgs.Add(new SendOrderArg
            {
                Exchange = position.Exchange,
                Symbol = position.Symbol,
                Price = price,
                OrderType = orderType,
                Offset = offset,
                Quantity = volume,
                OrderSide = orderSide,
                HedgeFlag = position.HedgeFlag
            });
            remainingVolume -= volume;
        }

        /// <summary>
        /// 获取指定时间前有交易的最后一天
        /// </summary>
        /// <param name="closeTime"></param>
        /// <returns></returns>
        public async Task<DateTime> GetLastTradeDay(string closeTime = "150000")
        {
            // The HHmmss strings have a fixed width, so comparing them as strings follows time
            // order, e.g. "153000" is after "150000". Past the close on a trade day, today counts
            // as the last trade day.
            if (await TradeDate.IsTradeDay(DateTime.Now))
            {
                if (DateTime.Now.ToString("HHmmss").CompareTo(closeTime) > 0)
                {
                    return DateTime.Now;
                }
            }
            // Otherwise TradeDate supplies the previous trade day; if that lookup fails, the
            // calendar day before today is used.
            var lastTradeDay = await TradeDate.GetLastTradeDay(DateTime.Now);
            if (!lastTradeDay.IsError)
            {
                return lastTradeDay.Data;
            }

            return DateTime.Now.AddDays(-1);
        }

        /// <summary>
        /// 获取指定时间 当前有交易的交易日
        /// </summary>
        /// <param name="openTime"></param>
        /// <returns></returns>
        public async Task<DateTime> GetCurrentTradeDay(string openTime = "210000")
        {
            // On a trade day before openTime, today is the current trade day; at or after openTime
            // the search moves forward.
            if (await TradeDate.IsTradeDay(DateTime.Now))
            {
                if (DateTime.Now.ToString("HHmmss").CompareTo(openTime) < 0)
                {
                    return DateTime.Now;
                }
            }
            // Checks the next 14 calendar days for the first trade day, and falls back to tomorrow
            // if none is found.
            for (int i = 1; i < 15; i++)
            {
                var tempDT = DateTime.Now.AddDays(i);

                if (await TradeDate.IsTradeDay(tempDT))
                {
                    return tempDT;
                }

            }
            return DateTime.Now.AddDays(+1);
        }

        /// <summary>
        /// Snaps an off-step price to the step grid: a sell takes the step at or below the price
        /// and a buy takes the next step above. Example: price 10.23 and step 0.05 gives 204 steps,
        /// so 10.20 for a sell and 10.25 for a buy. A zero step or an exact multiple returns the
        /// price unchanged.
        /// </summary>
        public decimal GetNearestPrice(double price, double priceStep, OrderSide orderSide)
        {
            decimal priceD = price.ToDecimal();
            decimal StepD = priceStep.ToDecimal();

            if (StepD == 0m)
                return priceD;
            if (priceD % StepD == 0m)
                return priceD;
            else
            {
                // Integer conversion drops the fractional part of the step count, which is what
                // puts sells on the lower step.
                int tj = (int)(price / priceStep);
                decimal result = StepD * tj;
                if (orderSide == OrderSide.Buy)
                    return result + StepD;
                return result;
            }
        }

        public double GetOverPrice(ICodeF code, PosSide posSid)
        {
            // A long position maps to Buy and a short one to Sell before the quote service is
            // asked.
            var orderSide = posSid == PosSide.Long ? OrderSide.Buy : OrderSide.Sell;

            return ServiceLocator.GetService<ITradeQuoteService>().GetOverPrice(code as Code_F, orderSide);
        }

        public ResultInfo TryGetOverPrice(ICodeF code, PosSide posSid, out double overPrice)
        {
            var orderSide = posSid == PosSide.Long ? OrderSide.Buy : OrderSide.Sell;
            return TryGetOverPrice(code, orderSide, out overPrice);
        }

        public ResultInfo TryGetOverPrice(ICodeF code, OrderSide orderSide, out double overPrice)
        {
            // The reference price is always the Last quote. With tickCount at 0 the result equals
            // that quote; the formula adds ticks for Sell and subtracts them for Buy.
            var orderType = OrderType.Last;
            overPrice = 0;
            int tickCount = 0;
            // When the quote cannot be obtained, or the variety is unknown, the result is -1 and
            // overPrice stays 0.
            if (!ServiceLocator.GetService<ITradeQuoteService>().GetOrderQuote(code.InstrumentId, code.Exchange, orderType, orderSide, out var price))
            {
                return new ResultInfo(-1, orderType.GetEnumDescription() + "行情获取失败：" + code.InstrumentId);
            }
            string varietyCode = code.GetVarietyCode();
            if (!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo))
            {
                return new ResultInfo(-1, "不支持的合约");
            }
            double priceStep = varietyInfo.PriceStep;
            overPrice = (double)(orderSide == OrderSide.Sell ? price.ToDecimal() + tickCount * priceStep.ToDecimal() : price.ToDecimal() - tickCount * priceStep.ToDecimal());
            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// 获取期权本次委托价是否为平值|实值|虚值
        /// </summary>
        /// <param name="code"></param>
        /// <param name="price"></param>
        /// <returns></returns>
        public OptionMoneyType GetOptionMoneyType(ICodeF code, double price)
        {
            // Non-option codes, NaN and a zero price are Unknown. Otherwise the price is compared
            // exactly with the strike: equal is Flat, and a call is In above the strike while a
            // put is In below it.
            if ((code.ProductClass != ProductClass.Option && code.ProductClass != ProductClass.StockOption) || double.IsNaN(price) || price == 0)
                return OptionMoneyType.Unknown;
            if (code.ExecutePrice == price)
                return OptionMoneyType.Flat;
            if (code.OptionSide == OptionSide.Call)
                return price > code.ExecutePrice ? OptionMoneyType.In : OptionMoneyType.Out;
            if (code.OptionSide == OptionSide.Put)
                return price < code.ExecutePrice ? OptionMoneyType.In : OptionMoneyType.Out;
            return OptionMoneyType.Unknown;
        }

        /// <summary>
        /// 价格是否符合最小变动价
        /// </summary>
        /// <param name="code"></param>
        /// <param name="price"></param>
        /// <returns></returns>
        public bool IsMatchPriceStep(ICodeF code, double price)
        {
            try
            {
                if (code == null || code.IsBad)
                    return false;
                // NaN or a value outside the decimal range skips the check and counts as a match,
                // because the decimal cast below cannot represent it.
                if (double.IsNaN(price) || price > (double)decimal.MaxValue || price < 0 - (double)decimal.MaxValue)
                    return true;

                string varietyCode = code.GetVarietyCode();
                // An unknown variety counts as a match. Decimal modulo avoids binary rounding,
                // e.g. 10.25 % 0.05 is exactly 0.
                if (VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo))
                {
                    double priceStep = varietyInfo.PriceStep;
                    if ((decimal)price % (decimal)priceStep != 0)
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("TradeHelper.IsMatchPriceStep" + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// 通道是否经过测速
        /// </summary>
        /// <param name="cType"></param>
        /// <returns></returns>
        public bool IsNativeTestSpeed(CounterType cType)
        {
            // Only CTP, XTP and SubCTP report true.
            if (cType == CounterType.CTP || cType == CounterType.XTP || cType == CounterType.SubCTP)
                return true;
            return false;
        }

        /// <summary>
        /// 获取商品单位
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="exchange"></param>
        /// <returns></returns>
        public string GetUintName(string symbol, Exchange_F exchange)
        {
            Code_F code_F = new(symbol, exchange);
            // One fixed unit label is used for stock-option subjects and the other for every other
            // contract.
            return code_F.IsStockOptionSubject() ? "份" : "手";
        }

        public string GetBrokerAccountName(BrokerAccount brokerAccount)
        {
            if (brokerAccount == null)
                return string.Empty;
            // When both company and counter are found the name is CounterName, a hyphen and
            // AccountID, e.g. "A-123". Otherwise only AccountID is returned, and a null account
            // gives an empty string.
            var mCompany = CompanyCollection.Companies.Find(r => r.CompanyID == brokerAccount.CompanyID);
            if (mCompany != null)
            {
                var counter = mCompany.CounterList.Find(x => x.CounterID == brokerAccount.CounterID);
                if (counter != null)
                {
                    return counter.CounterName + "-" + brokerAccount.AccountID;
                }
            }
            return brokerAccount.AccountID;
        }
    }
}
