/*
 * Gathers stateless trade utilities: it maps Chinese order-type labels to OrderType, rounds and
 * checks prices against a variety's PriceStep, tests counter capabilities, and works out trade
 * days through TradeDate. Its main job is turning a close request into SendOrderArg lists.
 * CloseOrderArgs splits volume across today and yesterday offsets, and for ZCE/INE combination
 * contracts hands off to TryBuildArbitrageCloseArgsCore. That core looks up both legs through
 * GetLegPosition, picks offsets with GetLegCloseOffsets and emits orders through
 * AppendTwoLegArbitrageCloseArgs. All state is read from shared managers (TradeCallerManager,
 * VarietyManager, DataCenterManger.PositionCenter, ServiceLocator), so results follow their
 * current contents.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;


using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// Has no instance fields, so the shared Instance and any other instance give identical
    /// results; everything depends on the static managers it reads.
    /// </summary>
    public class TradeHelper : ITradeHelper
    {
        public static TradeHelper Instance => instance;

        private static readonly TradeHelper instance = new TradeHelper();

        /// <summary>
        /// Dispatches on length and then on the first character, and only then compares the whole
        /// string. Null, any other length and any unmatched text fall back to LimitPrice. For
        /// example, "对手价" has length 3 and starts with '对', giving OppoentPrice. Both "限价" and
        /// "指定价" also yield LimitPrice.
        /// </summary>
        public OrderType GetOrderType(string type)
        {
            OrderType result = OrderType.LimitPrice;
            if (type != null)
            {
                var length = type.Length;
                if (length == 2)
                {
                    switch (type[0])
                    {
                        case '市':
                            if (type == "市价")
                                result = OrderType.MarketPrice;
                            break;
                        case '超':
                            if (type == "超价")
                                result = OrderType.ExceedPrice;
                            break;
                        case '限':
                            if (type == "限价")
                                result = OrderType.LimitPrice;
                            break;
                    }
                }
                else if (length == 3)
                {
                    switch (type[0])
                    {
                        case '中':
                            if (type == "中间价")
                                result = OrderType.OptimalPrice;
                            break;
                        case '对':
                            if (type == "对手价")
                                result = OrderType.OppoentPrice;
                            break;
                        case '排':
                            if (type == "排队价")
                                result = OrderType.QueuePrice;
                            break;
                        case '最':
                            if (type == "最新价")
                                result = OrderType.LatestPrice;
                            break;
                        case '指':
                            if (type == "指定价")
                                result = OrderType.LimitPrice;
                            break;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// The account counts as logged in exactly when the caller manager holds a caller for it;
        /// nothing else is checked.
        /// </summary>
        public bool GetLoginStatus(BrokerAccount brokerAccount)
        {
            return TradeCallerManager.Instance.Get(brokerAccount) != null;
        }


        /// <summary>
        /// A known variety rounds the price to its PriceStep through MathHelper.CustomRound. An
        /// unknown one rounds to 4 decimals instead, so 3.14159265 becomes 3.1416.
        /// </summary>
        public double GetPriceValue(string symbol, Exchange_F exchange, double price)
        {
            Code_F code = new Code_F(symbol, exchange);
            if (VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out VarietyInfo var))
                return MathHelper.CustomRound(price, var.PriceStep);
            return Math.Round(price, 4);
        }

        /// <summary>
        /// 是否支持股票期权专户
        /// </summary>
        /// <param name="tradeCaller"></param>
        /// <returns></returns>
        public bool SupportStockOption(ITradeCaller tradeCaller, List<CounterType> counterTypes = null)
        {
            // A non-empty counterTypes list takes precedence over the caller. Only when the list
            // is null or empty is the caller's own CounterType used, and a null caller then gives
            // false.
            if (counterTypes == null || !counterTypes.Any())
            {
                if (tradeCaller == null)
                    return false;

                counterTypes = new List<CounterType>() { tradeCaller.CounterType };
            }
            // True when any of the collected types is one of these two counter types.
            return counterTypes.Any(n => n == CounterType.ATTC例子 || n == CounterType.IFAST例子);
        }

        /// <summary>
        /// 支持套利专户
        /// </summary>
        /// <param name="counterTypes"></param>
        /// <returns></returns>
        public bool SupportArbitrage(List<CounterType> counterTypes = null)
        {
            // 测试柜台 is the only counter type that qualifies here.
            List<CounterType> types = new List<CounterType> { CounterType.测试柜台 };
            if (counterTypes == null || !counterTypes.Any())
            {
                // With no explicit types, this falls back to the manager's CurrentCaller and
                // returns false when there is none.
                if (TradeCallerManager.Instance.CurrentCaller == null)
                    return false;

                counterTypes = new List<CounterType>() { TradeCallerManager.Instance.CurrentCaller.CounterType };
            }
            return counterTypes.Any(n => types.Contains(n));
        }

        public bool IsGuoMiCounter(Counter counter)
        {
            if (counter == null || counter.ApiInfos == null || counter.ApiInfos.Count == 0)
                return false;

            // Null counters and empty ApiInfos give false up front. Otherwise it is true when any
            // API entry's TradeIP begins with "sm".
            return counter.ApiInfos.Find(n => n.TradeIP.StartsWith("sm")) != null;
        }

        /// <summary>
        /// Needs all three to hold: the company ID equals the literal, the company has a counter
        /// with that ID, and that counter's type is XJY量化CTP.
        /// </summary>
        public bool IsXJYXone(string companyID, int counterID)
        {
            ICompany company = CompanyCollection.Companies.Find(n => n.CompanyID == companyID);
            Counter counter = company?.CounterList?.Find(n => n.CounterID == counterID);
            if (company != null && company.CompanyID == "XJYqh" && counter != null && counter.CounterType == CounterType.XJY量化CTP)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty list for a null position or non-positive volume. Otherwise every
        /// resulting order carries the position's symbol, hedge flag and the given price and order
        /// type.
        /// </summary>
        public List<SendOrderArg> CloseOrderArgs(PositionInfo position, int volume, double price, OrderType orderType = OrderType.LimitPrice)
        {
            List<SendOrderArg> orderArgs = new List<SendOrderArg>();
            if (position == null || volume <= 0)
                return orderArgs;

            Code_F f = new Code_F(position.Symbol, position.Exchange);
            // A long position is closed by selling and a short one by buying.
            OrderSide orderSide = position.PosSide == PosSide.PosLong ? OrderSide.Sold : OrderSide.Bot;
            // On ZCE and INE, volume is split by offset and capped by what is available. Volume
            // beyond the available amount is dropped rather than sent.
            if (position.Exchange == Exchange_F.ZCE || position.Exchange == Exchange_F.INE)
            {
                // Single-leg option positions first try the combination-contract path. Its list is
                // returned whenever the core reports true, even if it is empty because the legs
                // have nothing left. The code falls through only when the symbol cannot be split
                // into legs or both leg positions are missing.
                if (position.ProductClass == ProductClass.单腿期权 && TryBuildArbitrageCloseArgsCore(position, f, volume, price, orderType, orderSide, out var arbitrageOrderArgs))
                    return arbitrageOrderArgs;

                // Yesterday's volume is what is left after frozen and today's volume. For example,
                // Position 10, Frozen 2 and TodayEnablePosition 3 give today 3 and last 5.
                int todayAvailable = Math.Max(0, position.TodayEnablePosition);
                int lastAvailable = Math.Max(0, position.Position - position.Frozen - todayAvailable);
                // The setting decides which bucket is drained first. With the numbers above and
                // volume 6: today-first gives CloseToday 3 then Close 3, and yesterday-first gives
                // Close 5 then CloseToday 1. A volume of 10 yields only 8 in total.
                if (ShouldCloseToday(f))
                {
                    AppendCloseOrderArg(orderArgs, position, ref volume, todayAvailable, price, orderType, orderSide, Offset.CloseToday);
                    AppendCloseOrderArg(orderArgs, position, ref volume, lastAvailable, price, orderType, orderSide, Offset.Close);
                }
                else
                {
                    AppendCloseOrderArg(orderArgs, position, ref volume, lastAvailable, price, orderType, orderSide, Offset.Close);
                    AppendCloseOrderArg(orderArgs, position, ref volume, todayAvailable, price, orderType, orderSide, Offset.CloseToday);
                }
            }
            else
            {
                // Other exchanges get a single Close order for the full requested volume, with no
                // availability check.
                SendOrderArg arg = new SendOrderArg()
                {
                    Exchange = position.Exchange,
                    Symbol = position.Symbol,
                    Price = price,
                    OrderType = orderType,
                    Offset = Offset.Close,
                    Quantity = volume,
                    OrderSide = orderSide,
                    HedgeFlag = position.HedgeFlag
                };

                orderArgs.Add(arg);
                if (f.IsStockOptionSubject())//证券期权平仓需要平买改为卖，平卖改为买
                {
                    // Both loops overwrite every arg regardless of the position's side, so a short
                    // stock-option position is also sent as Sold, with CloseAuto.
                    orderArgs?.ForEach(n => { n.Offset = Offset.CloseAuto; });
                    orderArgs?.ForEach(n => { n.OrderSide = OrderSide.Sold; });
                }
            }
            return orderArgs;
        }

        /// <summary>
        /// 获取组合合约双腿平仓方向（线上口径）
        /// </summary>
        public ResultInfo<PosSide> GetTwoLegArbitrageClosePosSide(BrokerAccount account, string symbol, Exchange_F exchange, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            // A missing account or symbol, or a symbol that does not split into two legs, is
            // reported as code -1 before any position lookup.
            if (account == null || string.IsNullOrEmpty(symbol) || !new Code_F(symbol, exchange).TryGetLegCodes(out Code_F leg1, out Code_F leg2))
                return new ResultInfo<PosSide>(-1, "组合合约腿信息获取失败");

            // A long combination means leg1 is held long and leg2 short; a short combination is
            // the mirror image. Each leg needs Position minus Frozen above zero.
            bool canLong = HasArbitrageCloseVolume(account, hedgeFlag, leg1, PosSide.PosLong)
                && HasArbitrageCloseVolume(account, hedgeFlag, leg2, PosSide.PosShort);
            bool canShort = HasArbitrageCloseVolume(account, hedgeFlag, leg1, PosSide.PosShort)
                && HasArbitrageCloseVolume(account, hedgeFlag, leg2, PosSide.PosLong);

            // If both directions are closable the direction is ambiguous, and if neither is the
            // contract has no position; both cases return -1. Data carries a side only with code
            // 0.
            if (canLong && canShort)
                return new ResultInfo<PosSide>(-1, "两腿存在双向持仓，无法判断组合平仓方向");

            if (canLong)
                return new ResultInfo<PosSide>(0, "ok", PosSide.PosLong);

            if (canShort)
                return new ResultInfo<PosSide>(0, "ok", PosSide.PosShort);

            return new ResultInfo<PosSide>(-1, "该合约未建仓，无法进行平仓操作！");
        }

        /// <summary>
        /// 获取组合合约双边可平手数（以双腿可用仓位最小值为准）
        /// </summary>
        public int GetTwoLegArbitrageEnableVolume(BrokerAccount account, string symbol, Exchange_F exchange, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            // Unlike GetTwoLegArbitrageClosePosSide, this also requires a ZCE or INE exchange, and
            // it returns 0 for every failure.
            if (account == null || string.IsNullOrEmpty(symbol) || !IsArbitrageCloseExchange(exchange))
                return 0;

            var posSideResult = GetTwoLegArbitrageClosePosSide(account, symbol, exchange, hedgeFlag);
            if (posSideResult.IsError)
                return 0;

            if (!new Code_F(symbol, exchange).TryGetLegCodes(out Code_F leg1, out Code_F leg2))
                return 0;

            var posSide = posSideResult.Data;
            var oppositeSide = posSide == PosSide.PosLong ? PosSide.PosShort : PosSide.PosLong;
            int leg1Available = GetPositionAvailableVolume(GetLegPosition(account, hedgeFlag, leg1, posSide));
            int leg2Available = GetPositionAvailableVolume(GetLegPosition(account, hedgeFlag, leg2, oppositeSide));
            // The smaller leg limits the pair. For example, leg1 5 and leg2 3 give 3.
            return Math.Min(leg1Available, leg2Available);
        }

        /// <summary>
        /// Used only to decide direction: a leg counts when Position minus Frozen is positive.
        /// </summary>
        private static bool HasArbitrageCloseVolume(BrokerAccount account, HedgeFlag hedgeFlag, Code_F leg, PosSide posSide)
        {
            return GetPositionAvailableVolume(GetLegPosition(account, hedgeFlag, leg, posSide)) > 0;
        }

        /// <summary>
        /// 构建组合合约双边平仓委托
        /// </summary>
        public List<SendOrderArg> CloseTwoLegArbitrageOrderArgs(BrokerAccount account, string symbol, Exchange_F exchange, PosSide posSide, int volume, double price, OrderType orderType = OrderType.LimitPrice, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            if (account == null || volume <= 0 || string.IsNullOrEmpty(symbol) || !IsArbitrageCloseExchange(exchange))
                return new List<SendOrderArg>();

            var orderSide = posSide == PosSide.PosLong ? OrderSide.Sold : OrderSide.Bot;
            // Passing -1 disables the extra cap, so only the legs' own availability limits volume.
            // The returned bool is ignored, and orderArgs is an empty list whenever nothing was
            // built.
            TryBuildArbitrageCloseArgsCore(
                account,
                new Code_F(symbol, exchange),
                posSide,
                hedgeFlag,
                volume,
                price,
                orderType,
                orderSide,
                -1,
                out var orderArgs);
            return orderArgs;
        }

        /// <summary>
        /// Shared test for which exchanges use the combination-close logic.
        /// </summary>
        internal static bool IsArbitrageCloseExchange(Exchange_F exchange)
        {
            return exchange == Exchange_F.ZCE || exchange == Exchange_F.INE;
        }

        private static bool TryBuildArbitrageCloseArgsCore(PositionInfo position, Code_F code, int volume, double price, OrderType orderType, OrderSide orderSide, out List<SendOrderArg> orderArgs)
        {
            // Caps the combination close at the single-leg position's own Position minus Frozen,
            // never below 0.
            return TryBuildArbitrageCloseArgsCore(position.BrokerAccount, code, position.PosSide, position.HedgeFlag, volume, price, orderType, orderSide, Math.Max(0, position.Position - position.Frozen), out orderArgs);
        }

        /// <summary>
        /// Returns false only when the legs cannot be split or both leg positions are missing,
        /// which lets CloseOrderArgs fall back to per-offset closing. When the legs are found but
        /// have no volume it returns true with an empty list.
        /// </summary>
        private static bool TryBuildArbitrageCloseArgsCore(BrokerAccount account, Code_F code, PosSide posSide, HedgeFlag hedgeFlag, int volume, double price, OrderType orderType, OrderSide orderSide, int enableVolumeLimit, out List<SendOrderArg> orderArgs)
        {
            orderArgs = new List<SendOrderArg>();
            if (code == null || !code.TryGetLegCodes(out Code_F leg1, out Code_F leg2))
            {
                LogHelper.Trade.LogWarn("TryBuildArbitrageCloseArgsCore 组合合约拆腿失败：" + code?.InstrumentId);
                return false;
            }

            // Leg2 is looked up on the opposite side of leg1, matching the long/short pairing used
            // for direction.
            var oppositeSide = posSide == PosSide.PosLong ? PosSide.PosShort : PosSide.PosLong;
            var leg1Position = GetLegPosition(account, hedgeFlag, leg1, posSide);
            var leg2Position = GetLegPosition(account, hedgeFlag, leg2, oppositeSide);
            if (leg1Position == null && leg2Position == null)
            {
                LogHelper.Trade.LogWarn($"TryBuildArbitrageCloseArgsCore 两腿持仓均缺失，回落普通口径：{code.InstrumentId} posSide={posSide}");
                return false;
            }

            int leg1Available = GetPositionAvailableVolume(leg1Position);
            int leg2Available = GetPositionAvailableVolume(leg2Position);
            int enableVolume = Math.Min(leg1Available, leg2Available);
            // A negative limit means no limit; zero or more further caps the volume.
            if (enableVolumeLimit >= 0)
                enableVolume = Math.Min(enableVolume, enableVolumeLimit);
            if (enableVolume <= 0)
            {
                LogHelper.Trade.LogInfo($"TryBuildArbitrageCloseArgsCore 两腿可用仓位不足：{code.InstrumentId} posSide={posSide}");
                return true;
            }

            // The requested volume is cut to what both legs can close together.
            int remaining = Math.Min(volume, enableVolume);
            // For each leg this gives a preferred offset, a fallback offset, and how much that leg
            // can close with the preferred one.
            GetLegCloseOffsets(leg1, leg1Position, out var leg1OpenOffset, out var leg1CloseOffset, out var leg1AvailableVolume);
            GetLegCloseOffsets(leg2, leg2Position, out var leg2OpenOffset, out var leg2CloseOffset, out var leg2AvailableVolume);

            int remainingBeforeTwoLegOrder = remaining;
            // The first order uses each leg's preferred offset, up to the smaller of the two
            // preferred-offset volumes.
            AppendTwoLegArbitrageCloseArgs(
                orderArgs,
                code,
                hedgeFlag,
                price,
                orderType,
                orderSide,
                leg1OpenOffset,
                leg2OpenOffset,
                Math.Min(Math.Min(leg1AvailableVolume, leg2AvailableVolume), remainingBeforeTwoLegOrder),
                ref remaining);

            // When one leg still has preferred-offset volume left, that leg keeps its preferred
            // offset while the other switches to its fallback. For example, remaining 5 with leg1
            // preferred 3 and leg2 preferred 1 gives 1 then 2 here, leaving 2.
            if (remaining > 0 && leg1AvailableVolume > leg2AvailableVolume)
                AppendTwoLegArbitrageCloseArgs(orderArgs, code, hedgeFlag, price, orderType, orderSide, leg1OpenOffset, leg2CloseOffset, Math.Min(leg1AvailableVolume - leg2AvailableVolume, remaining), ref remaining);
            else if (remaining > 0 && leg2AvailableVolume > leg1AvailableVolume)
                AppendTwoLegArbitrageCloseArgs(orderArgs, code, hedgeFlag, price, orderType, orderSide, leg1CloseOffset, leg2OpenOffset, Math.Min(leg2AvailableVolume - leg1AvailableVolume, remaining), ref remaining);

            // Whatever is left, 2 in the example, goes out with both legs on their fallback
            // offsets, so the three orders add up to the capped volume.
            if (remaining > 0)
                AppendTwoLegArbitrageCloseArgs(orderArgs, code, hedgeFlag, price, orderType, orderSide, leg1CloseOffset, leg2CloseOffset, remaining, ref remaining);

            return true;
        }

        private static void GetLegCloseOffsets(Code_F code, PositionInfo legPosition, out Offset firstOffset, out Offset secondOffset, out int shareableVolume)
        {
            // A missing leg position counts as zero for both today and yesterday volume.
            int todayAvailable = Math.Max(0, legPosition?.TodayEnablePosition ?? 0);
            int lastAvailable = legPosition == null ? 0 : Math.Max(0, legPosition.Position - legPosition.Frozen - todayAvailable);
            // When closing today is preferred, CloseToday comes first and only today's volume is
            // shareable. Otherwise CloseYesterday comes first with yesterday's volume (Position
            // minus Frozen minus today).
            if (ShouldCloseToday(code))
            {
                firstOffset = Offset.CloseToday;
                secondOffset = Offset.CloseYesterday;
                shareableVolume = todayAvailable;
            }
            else
            {
                firstOffset = Offset.CloseYesterday;
                secondOffset = Offset.CloseToday;
                shareableVolume = lastAvailable;
            }
        }

        private static void AppendTwoLegArbitrageCloseArgs(List<SendOrderArg> orderArgs, Code_F code, HedgeFlag hedgeFlag, double price, OrderType orderType, OrderSide orderSide, Offset firstOffset, Offset secondOffset, int maxCount, ref int remaining)
        {
            // Negative maxCount is treated as 0, and no order is added when nothing can be sent.
            int actualCount = Math.Min(remaining, Math.Max(0, maxCount));
            if (actualCount <= 0)
                return;

            // One arg covers both legs. It uses the combination symbol, with leg1's offset in
            // Offset and leg2's in LegSecondOffset, and the same hedge flag for both.
            orderArgs.Add(new SendOrderArg()
            {
                Exchange = code.Exchange,
                Symbol = code.InstrumentId,
                Price = price,
                OrderType = orderType,
                Quantity = actualCount,
                OrderSide = orderSide,
                Offset = firstOffset,
                LegSecondOffset = secondOffset,
                HedgeFlag = hedgeFlag,
                LegSecondHedgeFlag = hedgeFlag
            });
            // Reducing remaining through ref lets the caller's later steps see only the volume not
            // yet assigned.
            remaining -= actualCount;
        }

        /// <summary>
        /// Returns the first position for the account that matches the leg's instrument ID, side
        /// and hedge flag. It returns null for a bad or null leg, a null account, or when the
        /// position center has no list for the account.
        /// </summary>
        private static PositionInfo GetLegPosition(BrokerAccount account, HedgeFlag hedgeFlag, Code_F leg, PosSide posSide)
        {
            if (leg == null || leg.IsBad || account == null)
                return null;

            return DataCenterManger.PositionCenter.Get(account)
                ?.Find(n => n.Symbol == leg.InstrumentId
                         && n.PosSide == posSide
                         && n.HedgeFlag == hedgeFlag);
        }

        /// <summary>
        /// Frozen volume is excluded, and the result never goes below 0.
        /// </summary>
        private static int GetPositionAvailableVolume(PositionInfo position)
        {
            if (position == null)
                return 0;

            return Math.Max(0, position.Position - position.Frozen);
        }

        /// <summary>
        /// When the settings service is not registered, or it yields no answer, this defaults to
        /// false, which means yesterday-first ordering.
        /// </summary>
        internal static bool ShouldCloseToday(ICodeF code)
        {
            var varietyCode = code.GetVarietyCode();
            return ServiceLocator.TryGetService<ITradeSettingsAccessor>()?.ShouldCloseToday(varietyCode) ?? false;
        }

        /// <summary>
        /// 追加平仓委托
        /// </summary>
        private static void AppendCloseOrderArg(List<SendOrderArg> orderArgs, PositionInfo position, 
            ref int remainingVolume, int availableVolume, double price, OrderType orderType, 
            OrderSide orderSide, Offset offset)
        {
            // Takes as much as this bucket allows, and the ref decrement passes the remainder on
            // to the next bucket.
            int closeVolume = Math.Min(remainingVolume, Math.Max(0, availableVolume));
            if (closeVolume <= 0)
                return;

            orderArgs.Add(new SendOrderArg()
            {
                Exchange = position.Exchange,
                Symbol = position.Symbol,
                Price = price,
                OrderType = orderType,
                Offset = offset,
                Quantity = closeVolume,
                OrderSide = orderSide,
                HedgeFlag = position.HedgeFlag
            });

            remainingVolume -= closeVolume;
        }

        /// <summary>
        /// If today is a trade day and the clock is past closeTime, today is returned. The
        /// fixed-width HHmmss strings compare correctly as text: "153000" is after "150000", while
        /// exactly "150000" is not.
        /// </summary>
        public async Task<DateTime> GetLastTradeDay(string closeTime = "150000")
        {
            var obj = await TradeDate.IsTradeDay(DateTime.Now);
            if (obj && DateTime.Now.ToString("HHmmss").CompareTo(closeTime) > 0)
                return DateTime.Now;

            // Otherwise TradeDate supplies the previous trade day, and if that lookup fails,
            // calendar yesterday is used.
            var job = await TradeDate.GetLastTradeDay(DateTime.Now);
            if (!job.IsError)
                return job.Data;

            return DateTime.Now.AddDays(-1);
        }

        /// <summary>
        /// Before openTime on a trade day, today is the current trade day. Otherwise the next 14
        /// calendar days are tested in order, falling back to tomorrow.
        /// </summary>
        public async Task<DateTime> GetCurrentTradeDay(string openTime = "210000")
        {
            if ((await TradeDate.IsTradeDay(DateTime.Now)) && DateTime.Now.ToString("HHmmss").CompareTo(openTime) < 0)
                return DateTime.Now;

            for (int i = 1; i < 15; i++)
            {
                var temp = DateTime.Now.AddDays(i);
                if (await TradeDate.IsTradeDay(temp))
                    return temp;
            }

            return DateTime.Now.AddDays(1);
        }


        /// <summary>
        /// Snaps a price to a multiple of priceStep: buys round down and sells round up by one
        /// step. A zero step or a price already on the grid is returned unchanged. For example,
        /// 10.3 with step 0.2 truncates 51.5 to 51, giving 10.2 for Bot and 10.4 for Sold.
        /// </summary>
        public decimal GetNearestPrice(double price, double priceStep, OrderSide orderSide)
        {
            var tempValue = price.ToDecimal();
            var nStep = priceStep.ToDecimal();

            if (nStep == 0)
                return tempValue;

            if (tempValue % nStep == 0)
                return tempValue;

            var count = (int)(price / priceStep);
            decimal result = nStep * count;
            if (orderSide == OrderSide.Sold)
                return result + nStep;

            return result;
        }
        /// <summary>
        /// The position side is turned into its closing order side before the quote service is
        /// asked; the code is passed on as Code_F.
        /// </summary>
        public double GetOverPrice(ICodeF code, PosSide posSid)
        {
            var orderSide = posSid == PosSide.PosLong ? OrderSide.Sold : OrderSide.Bot;
            return ServiceLocator.GetService<ITradeQuoteService>().GetOverPrice(code as Code_F, orderSide);
        }

        /// <summary>
        /// Same long-to-Sold, short-to-Bot mapping, then delegates to the OrderSide overload.
        /// </summary>
        public ResultInfo TryGetOverPrice(ICodeF code, PosSide posSid, out double overPrice)
        {
            var orderSide = posSid == PosSide.PosLong ? OrderSide.Sold : OrderSide.Bot;
            return TryGetOverPrice(code, orderSide, out overPrice);
        }


        /// <summary>
        /// Fetches the latest-price quote. It fails with -1 when the quote is unavailable or the
        /// variety is unknown, leaving overPrice at 0.
        /// </summary>
        public ResultInfo TryGetOverPrice(ICodeF code, OrderSide orderSide, out double overPrice)
        {
            var orderType = OrderType.LatestPrice;
            overPrice = 0;
            int nNum = 0;
            if (!ServiceLocator.GetService<ITradeQuoteService>().GetOrderQuote(code.InstrumentId, code.Exchange, orderType, orderSide, out var price))
                return new ResultInfo(-1, orderType.GetEnumDescription() + "行情获取失败：" + code.InstrumentId);
            var varietyCode = code.GetVarietyCode();
            if (!VarietyManager.VarietyInfos.ContainsKey(varietyCode))
                return new ResultInfo(-1, "不支持的合约");
            var priceStep = VarietyManager.VarietyInfos[varietyCode].PriceStep;
            // Adds nNum steps for buys and subtracts them for sells, working in decimal to avoid
            // float drift; with nNum at 0 the result equals the quote.
            overPrice = (double)(orderSide == OrderSide.Bot ? (price.ToDecimal() + nNum * priceStep.ToDecimal()) : (price.ToDecimal() - nNum * priceStep.ToDecimal()));

            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// Anything that is not an option or option combination, and a NaN or zero price, gives
        /// _none. For a call with strike 3.0, a price of 3.2 gives 实值期权. For a put at the same
        /// price, the result is _none, as is every other case that is neither at nor in the money.
        /// </summary>
        public OptionMoneyType GetOptionMoneyType(ICodeF code, double price)
        {
            if (((code.ProductClass != ProductClass.期权) && (code.ProductClass != ProductClass.期权组合)) || double.IsNaN(price) ||  price == 0)
                return OptionMoneyType._none;

            if (code.ExecutePrice == price)
                return OptionMoneyType.平值期权;

            if (code.OptionSide == OptionSide.认购期权)
            {
                if (price > code.ExecutePrice)
                    return OptionMoneyType.实值期权;
            }
            else if (code.OptionSide == OptionSide.认沽期权)
            {
                if (price < code.ExecutePrice)
                    return OptionMoneyType.实值期权;
            }
            return OptionMoneyType._none;
        }

        /// <summary>
        /// 检查价格是否满足最小变动价位
        /// </summary>
        /// <param name="code"></param>
        /// <param name="price"></param>
        /// <returns></returns>
        public bool IsMatchPriceStep(ICodeF code, double price)
        {
            try
            {
                // A null or bad code never matches.
                if (code == null || code.IsBad)
                    return false;

                // NaN and prices outside decimal's range are accepted without a check, because the
                // decimal cast below could not represent them.
                if (double.IsNaN(price) || price > (double)decimal.MaxValue || price < (double)decimal.MinValue)
                    return true;

                var varietyCode = code.GetVarietyCode();
                // Unknown varieties pass. Known ones need an exact decimal remainder of zero, so
                // 10.3 with step 0.2 leaves 0.1 and fails.
                if (VarietyManager.VarietyInfos.ContainsKey(varietyCode))
                {
                    var temp = VarietyManager.VarietyInfos[varietyCode];
                    if ((decimal)price % (decimal)temp.PriceStep != 0)
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception from the lookup or the decimal arithmetic is logged and then
                // rethrown to the caller.
                LogHelper.Trade.LogError("TradeHelper.IsMatchPriceStep" + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Exactly these three counter types return true.
        /// </summary>
        public bool IsNativeTestSpeed(CounterType cType)
        {
            switch (cType)
            {
                case CounterType.测试柜台: return true;
                case CounterType.数据录制:return true ;
                case CounterType.高性能测试柜台: return true;
            }
            return false;
        }

        /// <summary>
        /// Stock-option subjects are counted in "份" and everything else in "手".
        /// </summary>
        public string GetUintName(string symbol, Exchange_F exchange)
        {
            Code_F code = new Code_F(symbol, exchange);
            if (!code.IsStockOptionSubject())
                return "手";

            return "份";
        }

        /// <summary>
        /// Null gives an empty string. When both the company and the counter are found, the result
        /// is the counter name, a hyphen and the account ID; otherwise it is just the account ID.
        /// </summary>
        public string GetBrokerAccountName(BrokerAccount brokerAccount)
        {
            if (brokerAccount == null)
                return string.Empty;

            ICompany company = CompanyCollection.Companies.Find(n => n.CompanyID == brokerAccount.CompanyID);
            if (company != null)
            {
                Counter counter = company.CounterList.Find(n => n.CounterID == brokerAccount.CounterID);
                if (counter != null)
                {
                    return counter.CounterName + "-" + brokerAccount.AccountID;
                }
            }
            return brokerAccount.AccountID;
        }
    }
}
